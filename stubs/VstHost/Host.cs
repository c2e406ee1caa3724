/*
 * Stand-in for the VST2 host (the DAW that the installer checks for), which is not rebuilt here.
 * It does the host's part and no more: it loads <folder>/Ark Melody.dll, calls Module.VstEntry by
 * reflection (what the exported VSTPluginMain leads to) with a cdecl callback that answers the
 * version query with 2400 and everything else with 0, and prints what the effect says of itself.
 * Then it renders a MIDI file to a 16-bit stereo 44.1 kHz WAV, or shows the effect's editor in a
 * window. No audio device, no mixer.
 *   VstHost <folder>
 *   VstHost <folder> <in.mid> <out.wav> [program] [index=value ...]
 *   VstHost <folder> --editor
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

static class Host
{
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate IntPtr Dispatch(IntPtr effect, int opcode, int index, IntPtr value, IntPtr ptr, float opt);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate void Block(IntPtr effect, IntPtr inputs, IntPtr outputs, int frames);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate void Setter(IntPtr effect, int index, float value);
    /// <summary>
    /// The AEffect up to processReplacing, as the VST2 interface lays it out.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct Effect
    {
        public int Magic; public IntPtr Dispatcher, Process, SetParameter, GetParameter;
        public int Programs, Params, Inputs, Outputs, Flags; public IntPtr Reserved1, Reserved2;
        public int InitialDelay, RealQualities, OffQualities; public float IoRatio; public IntPtr Object, User;
        public int UniqueId, Version; public IntPtr ProcessReplacing;
    }
    const int Rate = 44100, BlockSize = 512;
    static readonly IntPtr text = Marshal.AllocHGlobal(256);
    static IntPtr effect;
    static Delegate callback, dispatcher;

    [STAThread]
    static int Main(string[] args)
    {
        // A managed caller's pointer turns back into its own delegate, not a new one of the type the
        // effect casts it to, so the callback is made of that type, and the effect's entry points
        // are called with DynamicInvoke.
        Type type = Assembly.LoadFrom(Path.Combine(args[0], "ArkMelody.Engine.bin")).GetType("ArkMelody.Plugin+Dispatch", true);
        callback = Delegate.CreateDelegate(type, typeof(Host).GetMethod("Answer", BindingFlags.NonPublic | BindingFlags.Static));
        object entry = Assembly.LoadFrom(Path.Combine(args[0], "Ark Melody.dll")).GetType("Module", true).GetMethod("VstEntry")
            .Invoke(null, new object[] { Marshal.GetFunctionPointerForDelegate(callback) });
        effect = (IntPtr)entry;
        if (effect == IntPtr.Zero || Marshal.ReadInt32(effect) != 0x56737450) { Console.Error.WriteLine("Nenhum efeito VST2."); return 1; }
        Effect fx = (Effect)Marshal.PtrToStructure(effect, typeof(Effect));
        dispatcher = Marshal.GetDelegateForFunctionPointer(fx.Dispatcher, typeof(Dispatch));
        Delegate set = Marshal.GetDelegateForFunctionPointer(fx.SetParameter, typeof(Setter));
        bool editor = args.Length > 1 && args[1] == "--editor", render = !editor && args.Length > 2;
        Call(0); Call(10, 0, IntPtr.Zero, IntPtr.Zero, Rate); Call(11, 0, (IntPtr)BlockSize);
        foreach (string a in args.Skip(editor ? 2 : render ? 3 : 1))
        {
            string[] pair = a.Split('=');
            if (pair.Length == 2) set.DynamicInvoke(effect, int.Parse(pair[0]), float.Parse(pair[1], CultureInfo.InvariantCulture));
            else Call(2, 0, (IntPtr)int.Parse(a));
        }
        Call(12, 0, (IntPtr)1);
        Console.WriteLine("{0} ({1}), {2} programas; programa {3}: {4}", Text(45), Text(47), fx.Programs, (int)Call(3), Text(5));
        for (int i = 0; i < fx.Params; i++) Console.WriteLine("  {0} {1}: {2} {3}", i, Text(8, i), Text(7, i), Text(6, i));
        if (editor) ShowEditor();
        else if (render) Render(Read(args[1]), args[2], Marshal.GetDelegateForFunctionPointer(fx.ProcessReplacing, typeof(Block)));
        Call(12, 0, IntPtr.Zero); Call(1);
        return 0;
    }
    static IntPtr Answer(IntPtr effect, int opcode, int index, IntPtr value, IntPtr ptr, float opt)
    {
        return (IntPtr)(opcode == 1 ? 2400 : 0);
    }
    static IntPtr Call(int opcode, int index = 0, IntPtr value = default(IntPtr), IntPtr ptr = default(IntPtr), float opt = 0)
    {
        return (IntPtr)dispatcher.DynamicInvoke(effect, opcode, index, value, ptr, opt);
    }
    /// <summary>
    /// Asks for a string into a zeroed buffer and reads it as Latin-1, as a Windows host does.
    /// </summary>
    static string Text(int opcode, int index = 0)
    {
        byte[] bytes = new byte[256];
        Marshal.Copy(bytes, 0, text, bytes.Length); Call(opcode, index, IntPtr.Zero, text); Marshal.Copy(text, bytes, 0, bytes.Length);
        return Encoding.GetEncoding("iso-8859-1").GetString(bytes, 0, Array.IndexOf(bytes, (byte)0));
    }
    static int Big(byte[] f, int at, int count)
    {
        int value = 0;
        for (int i = 0; i < count; i++) value = value << 8 | f[at + i];
        return value;
    }
    static int Vlq(byte[] f, ref int p)
    {
        int value = 0;
        do value = value << 7 | f[p] & 0x7f; while (f[p++] >= 0x80);
        return value;
    }
    /// <summary>
    /// Reads the note-ons and note-offs of a standard MIDI file, every track, as {frame, status,
    /// note, velocity}. Ticks become frames by the header's division and the tempo events, at
    /// 120 bpm until one says otherwise.
    /// </summary>
    static List<int[]> Read(string path)
    {
        byte[] f = File.ReadAllBytes(path);
        int division = Big(f, 12, 2);
        List<int[]> events = new List<int[]>();
        for (int chunk = 8 + Big(f, 4, 4); chunk + 8 <= f.Length; chunk += 8 + Big(f, chunk + 4, 4))
        {
            if (Encoding.ASCII.GetString(f, chunk, 4) != "MTrk") continue;
            for (int p = chunk + 8, end = p + Big(f, chunk + 4, 4), tick = 0, status = 0; p < end;)
            {
                tick += Vlq(f, ref p);
                if (f[p] >= 0x80) status = f[p++];
                if (status == 0xff) { int type = f[p++], length = Vlq(f, ref p); if (type == 0x51) events.Add(new[] { tick, -1, Big(f, p, 3), 0 }); p += length; }
                else if (status == 0xf0 || status == 0xf7) p += Vlq(f, ref p);
                else
                {
                    int type = status & 0xf0, note = f[p++], velocity = type == 0xc0 || type == 0xd0 ? 0 : f[p++];
                    if (type == 0x80 || type == 0x90) events.Add(new[] { tick, status, note, velocity });
                }
            }
        }
        List<int[]> notes = new List<int[]>();
        double seconds = 0; int last = 0, tempo = 500000;
        foreach (int[] e in events.OrderBy(e => e[0]))
        {
            seconds += (e[0] - last) * (tempo / 1e6) / division; last = e[0];
            if (e[1] < 0) tempo = e[2]; else notes.Add(new[] { (int)(seconds * Rate), e[1], e[2], e[3] });
        }
        return notes;
    }
    /// <summary>
    /// Hands each block's notes to the effect as VstEvents with their deltaFrames, calls
    /// processReplacing, and writes the two outputs interleaved, two seconds past the last note.
    /// </summary>
    static void Render(List<int[]> notes, string path, Delegate replacing)
    {
        int total = (notes.Count > 0 ? notes[notes.Count - 1][0] : 0) + 2 * Rate, next = 0; float peak = 0;
        IntPtr outputs = Marshal.AllocHGlobal(2 * IntPtr.Size), left = Marshal.AllocHGlobal(4 * BlockSize), right = Marshal.AllocHGlobal(4 * BlockSize);
        Marshal.WriteIntPtr(outputs, left); Marshal.WriteIntPtr(outputs, IntPtr.Size, right);
        float[] l = new float[BlockSize], r = new float[BlockSize];
        using (BinaryWriter w = new BinaryWriter(File.Create(path)))
        {
            w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + total * 4);
            w.Write(Encoding.ASCII.GetBytes("WAVEfmt ")); w.Write(16); w.Write((short)1); w.Write((short)2);
            w.Write(Rate); w.Write(Rate * 4); w.Write((short)4); w.Write((short)16);
            w.Write(Encoding.ASCII.GetBytes("data")); w.Write(total * 4);
            for (int start = 0; start < total; start += BlockSize)
            {
                int frames = Math.Min(BlockSize, total - start), count = 0;
                while (next + count < notes.Count && notes[next + count][0] < start + frames) count++;
                int head = (2 + count) * IntPtr.Size, size = head + 32 * count;
                IntPtr list = Marshal.AllocHGlobal(size);
                Marshal.Copy(new byte[size], 0, list, size); Marshal.WriteInt32(list, count);
                for (int i = 0; i < count; i++, next++)
                {
                    // VstMidiEvent: type 1, byteSize 32, deltaFrames, then midiData at 24.
                    IntPtr e = IntPtr.Add(list, head + 32 * i);
                    Marshal.WriteIntPtr(list, (2 + i) * IntPtr.Size, e);
                    Marshal.WriteInt32(e, 1); Marshal.WriteInt32(e, 4, 32); Marshal.WriteInt32(e, 8, notes[next][0] - start);
                    for (int k = 0; k < 3; k++) Marshal.WriteByte(e, 24 + k, (byte)notes[next][1 + k]);
                }
                Call(25, 0, IntPtr.Zero, list); Marshal.FreeHGlobal(list);
                replacing.DynamicInvoke(effect, IntPtr.Zero, outputs, frames);
                Marshal.Copy(left, l, 0, frames); Marshal.Copy(right, r, 0, frames);
                for (int i = 0; i < frames; i++)
                {
                    peak = Math.Max(peak, Math.Max(Math.Abs(l[i]), Math.Abs(r[i])));
                    w.Write((short)(32767 * Math.Max(-1, Math.Min(1, l[i])))); w.Write((short)(32767 * Math.Max(-1, Math.Min(1, r[i]))));
                }
            }
        }
        Console.WriteLine("{0}: {1} quadros, pico {2:0.000}", path, total, peak);
    }
    /// <summary>
    /// A window sized by the editor rect (top, left, bottom, right), the editor opened into it,
    /// idle on a timer, and the editor closed with the window.
    /// </summary>
    static void ShowEditor()
    {
        IntPtr slot = Marshal.AllocHGlobal(IntPtr.Size);
        Call(13, 0, IntPtr.Zero, slot);
        IntPtr rect = Marshal.ReadIntPtr(slot);
        Size size = new Size(Marshal.ReadInt16(rect, 6) - Marshal.ReadInt16(rect, 2), Marshal.ReadInt16(rect, 4) - Marshal.ReadInt16(rect, 0));
        using (Form form = new Form { Text = Text(45), ClientSize = size, FormBorderStyle = FormBorderStyle.FixedSingle, MaximizeBox = false })
        using (Timer idle = new Timer { Interval = 50 })
        {
            idle.Tick += delegate { Call(19); };
            form.Shown += delegate { Call(14, 0, IntPtr.Zero, form.Handle); idle.Start(); };
            form.FormClosing += delegate { idle.Stop(); Call(15); };
            Application.Run(form);
        }
    }
}
