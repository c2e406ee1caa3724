/*
 * Turns a typed chord progression into timed notes and writes them as a single-track MIDI file
 * chosen through a small dialog. Show builds the form; its save button passes the text and the
 * numeric settings to Compose, which returns a flat list of Note objects. Midi converts that list
 * into note-on and note-off events and then into file bytes. Validation and save failures never
 * escape the dialog; their message replaces the status label text.
 */
using System;using System.Collections.Generic;using System.Drawing;using System.IO;using System.Text;using System.Text.RegularExpressions;using System.Windows.Forms;
namespace ArkMelody{static class ChordMaker{
static readonly string[] examples={"Am7 Fmaj7 Cmaj7 G","Cm Abmaj7 Eb Bb","Dm7 G7 Cmaj7 Am7","Em Cmaj7 G Dsus4"};
static readonly Regex token=new Regex("^([A-Ga-g])([#b]?)(maj7|m7|7|m|sus2|sus4|dim|aug)?$",RegexOptions.CultureInvariant);
internal sealed class Note{internal int Pitch,Time,Length,Velocity;internal Note(int p,int t,int l,int v){Pitch=p;Time=t;Length=l;Velocity=v;}}
internal static List<Note> Compose(string text,int beats,int style,int density=2,int swing=0,int octave=0,int phrase=0){
if(beats<1||beats>8||style<0||style>3||density<1||density>4||swing<0||swing>45||octave<-1||octave>2||phrase<0||phrase>7||text==null||text.Length>160)throw new ArgumentException("Confira a duração e a sequência.");
string[] chords=text.Replace('♯','#').Replace('♭','b').Split(new[]{' ','\t','\r','\n',',','|'},StringSplitOptions.RemoveEmptyEntries);if(chords.Length<1||chords.Length>16)throw new ArgumentException("Digite de 1 a 16 acordes, por exemplo: Am F C G.");var notes=new List<Note>();int tick=0;
// The table maps letters A to G onto pitch classes with C as 0. Adding 12 before the modulo keeps
// flats valid: Cb gives (0-1+12)%12 = 11.
foreach(string c in chords){var m=token.Match(c);if(!m.Success)throw new ArgumentException("Acorde não reconhecido: "+c);char letter=char.ToUpperInvariant(m.Groups[1].Value[0]);int root=(new[]{9,11,0,2,4,5,7})[letter-'A'];root=(root+(m.Groups[2].Value=="#"?1:m.Groups[2].Value=="b"?-1:0)+12)%12;
string q=m.Groups[3].Value;int[] intervals=q=="m"?new[]{0,3,7}:q=="m7"?new[]{0,3,7,10}:q=="7"?new[]{0,4,7,10}:q=="maj7"?new[]{0,4,7,11}:q=="sus2"?new[]{0,2,7}:q=="sus4"?new[]{0,5,7}:q=="dim"?new[]{0,3,6}:q=="aug"?new[]{0,4,8}:new[]{0,4,7};
// Ticks run at 480 per beat, matching the division written in the MIDI header. Pitches start from
// 48 plus the root, shifted by whole octaves.
int baseNote=48+root+octave*12;int len=beats*480;
if(style==0||style==2)foreach(int interval in intervals)notes.Add(new Note(baseNote+interval,tick,len,style==0?86:68));
// Each beat is split into density steps. With swing, odd steps are delayed by a share of a step:
// density 3 gives cadence 160, and swing 45 gives off = 72.
if(style!=0)for(int i=0;i<beats*density;i++){int cadence=480/density,off=i%2==1?cadence*swing/100:0;
 // In style 3 some steps are dropped by modular patterns that phrase shifts, so the number of
 // notes per chord varies.
 if(style==3&&((i+phrase*2)%7==3||(i+phrase)%5==4))continue;
 // idx walks the chord tones up and back down over intervals.Length*2-2 positions: a triad gives 0,1,2,1
 // and a seventh chord gives 0,1,2,3,2,1. Style 3 scrambles the start per step and per chord,
 // using tick/len as the chord index.
 int idx=style==3?(i*3+i*i/4+phrase+tick/len)%(intervals.Length*2-2):i%(intervals.Length*2-2);if(idx>=intervals.Length)idx=intervals.Length*2-2-idx;int pitch=baseNote+12+intervals[idx]+(style==3&&(i+phrase)%8==6?12:0);
 // Pitches above 108 are skipped. Length is capped at cadence-off, so a swung note ends by the
 // next step boundary.
 if(pitch<=108)notes.Add(new Note(pitch,tick+i*cadence+off,Math.Min(cadence-off,style==3?cadence*2/3:cadence*9/10),i%2==0?94:76));
}
tick+=len;
} return notes;
}
static void Big(Stream s,int value,int bytes){for(int i=bytes-1;i>=0;i--)s.WriteByte((byte)(value>>(8*i)));}
/// <summary>
/// Writes the MIDI variable-length quantity from the low end into a 4-byte buffer, setting the
/// continuation bit on all but the last byte: 200 becomes 0x81 0x48.
/// </summary>
static void Vlq(Stream s,int v){var b=new byte[4];int i=3;b[i--]=(byte)(v&0x7f);while((v>>=7)>0)b[i--]=(byte)((v&0x7f)|0x80);s.Write(b,i+1,3-i);}
internal static byte[] Midi(List<Note> notes){var events=new List<int[]>();foreach(var n in notes){events.Add(new[]{n.Time,0x90,n.Pitch,n.Velocity});events.Add(new[]{n.Time+n.Length,0x80,n.Pitch,0});}
// At equal times, status 0x80 sorts before 0x90, so a note-off is written before a new note-on at
// the same tick. Delta times are the gaps between consecutive sorted events.
events.Sort(delegate(int[] a,int[] b){return a[0]!=b[0]?a[0].CompareTo(b[0]):a[1]!=b[1]?a[1].CompareTo(b[1]):a[2].CompareTo(b[2]);});using(var track=new MemoryStream()){int time=0;foreach(var e in events){Vlq(track,e[0]-time);time=e[0];for(int k=1;k<4;k++)track.WriteByte((byte)e[k]);}
 // The track closes with an end-of-track meta event. The header declares length 6, format 0, one
 // track and 480 ticks per quarter note, all big-endian.
 byte[] eot={0,0xff,0x2f,0};track.Write(eot,0,4);using(var file=new MemoryStream()){var head=Encoding.ASCII.GetBytes("MThd");file.Write(head,0,4);Big(file,6,4);Big(file,0,2);Big(file,1,2);Big(file,480,2);head=Encoding.ASCII.GetBytes("MTrk");file.Write(head,0,4);Big(file,(int)track.Length,4);track.WriteTo(file);return file.ToArray();}}
}
internal static void Show(IWin32Window owner){using(var form=new Form{Text="Ark Melody · Acordes",ClientSize=new Size(510,382),FormBorderStyle=FormBorderStyle.FixedDialog,MaximizeBox=false,MinimizeBox=false,StartPosition=FormStartPosition.CenterParent,BackColor=Color.FromArgb(27,20,36),ForeColor=Color.WhiteSmoke,Font=new Font("Segoe UI",10F)}){
var title=new Label{Text="Monte uma progressão",Bounds=new Rectangle(17,12,452,34),Font=new Font("Segoe UI",18,FontStyle.Bold)};form.Controls.Add(title);
var examplesBox=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Bounds=new Rectangle(19,58,452,29)};examplesBox.Items.AddRange(examples);form.Controls.Add(examplesBox);
var input=new TextBox{Bounds=new Rectangle(19,98,452,29),MaxLength=160};form.Controls.Add(input);
// Setting SelectedIndex after the handler is attached fills the text box with the first example.
examplesBox.SelectedIndexChanged+=delegate{input.Text=(string)examplesBox.SelectedItem;};examplesBox.SelectedIndex=0;
var style=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Bounds=new Rectangle(19,141,255,28)};style.Items.AddRange(new[]{"Acordes juntos","Melodia arpejada","Acordes + melodia","Motivo sincopado"});style.SelectedIndex=0;form.Controls.Add(style);
form.Controls.Add(new Label{Text="Tempos por acorde",Bounds=new Rectangle(281,145,136,23)});var length=new NumericUpDown{Minimum=1,Maximum=8,Value=4,Bounds=new Rectangle(420,141,51,26),AccessibleName="Tempos por acorde"};form.Controls.Add(length);
// These ranges match the checks in Compose: density, swing percent, octave shift and variation, in
// that order.
var shapingLabels=new[]{"Notas / tempo","Swing (%)","Oitava","Variação"};var shapingX=new[]{19,140,260,380};var shapingMin=new[]{1,0,-1,0};var shapingMax=new[]{4,45,2,7};var shapingDefault=new[]{2,0,0,0};var shapingValues=new NumericUpDown[4];
for(int k=0;k<4;k++){form.Controls.Add(new Label{Text=shapingLabels[k],Bounds=new Rectangle(shapingX[k],185,115,24)});shapingValues[k]=new NumericUpDown{Bounds=new Rectangle(shapingX[k],210,90,25),Minimum=shapingMin[k],Maximum=shapingMax[k],Value=shapingDefault[k],AccessibleName=shapingLabels[k]};form.Controls.Add(shapingValues[k]);}
var status=new Label{Text="Salve o MIDI e importe no Piano Roll do pattern que você quiser.",Bounds=new Rectangle(19,258,465,47)};form.Controls.Add(status);
// An empty note list counts as an error so that no empty file is offered for saving.
var save=new Button{Text="Salvar MIDI",Bounds=new Rectangle(19,322,160,33),ForeColor=Color.Black};save.Click+=delegate{try{var notes=Compose(input.Text,(int)length.Value,style.SelectedIndex,(int)shapingValues[0].Value,(int)shapingValues[1].Value,(int)shapingValues[2].Value,(int)shapingValues[3].Value);if(notes.Count==0)throw new InvalidOperationException("Nenhuma nota com estes ajustes.");using(var dialog=new SaveFileDialog{Filter="Arquivo MIDI (*.mid)|*.mid",FileName="Ark Melody - Progressao.mid",OverwritePrompt=true})if(dialog.ShowDialog(form)==DialogResult.OK)File.WriteAllBytes(dialog.FileName,Midi(notes));}catch(Exception error){status.Text=error.Message;}};form.Controls.Add(save);
form.ShowDialog(owner);}}
}}
