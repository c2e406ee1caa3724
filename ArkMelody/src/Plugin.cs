/*
 * The VST2 effect that a host loads. It builds the host's AEffect in unmanaged memory around one
 * LayerRack: the 36 Resonator presets are its programs and the rack's settings its parameters.
 * Process events queues MIDI messages with their frame, and processReplacing plays them inside the
 * next block. The editor is a child of the host's window with one button that opens the chord
 * dialog. The object and its delegates stay alive through a GCHandle until the host closes it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace ArkMelody
{
    sealed class Plugin
    {
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate IntPtr Dispatch(IntPtr effect, int opcode, int index, IntPtr value, IntPtr ptr, float opt);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void Block(IntPtr effect, IntPtr inputs, IntPtr outputs, int frames);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void Setter(IntPtr effect, int index, float value);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate float Getter(IntPtr effect, int index);
        /// <summary>
        /// The host's AEffect, field by field; pointer-sized fields are IntPtr.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct Effect
        {
            public int Magic; public IntPtr Dispatcher, Process, SetParameter, GetParameter;
            public int Programs, Params, Inputs, Outputs, Flags; public IntPtr Reserved1, Reserved2;
            public int InitialDelay, RealQualities, OffQualities; public float IoRatio; public IntPtr Object, User;
            public int UniqueId, Version; public IntPtr ProcessReplacing, ProcessDoubleReplacing;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 56)] public byte[] Future;
        }
        /// <summary>
        /// The rack fields behind parameters 0 to 12; parameter 13 is Second, the layer's preset.
        /// Names and labels are Latin-1, as Windows hosts read them, within 7 characters.
        /// </summary>
        static readonly FieldInfo[] Fields = new[] { "Gain", "Touch", "Body", "Bright", "Width", "Tail", "Space", "Motion", "Drive", "Mix", "Cut", "Resonance", "Octave" }
            .Select(typeof(LayerRack).GetField).ToArray();
        static readonly string[] Labels = { "Ganho", "Toque", "Corpo", "Brilho", "Largura", "Cauda", "Espaço", "Movim.", "Satur.", "Mistura", "Corte", "Resson.", "Oitava", "Camada" };
        const int Octave = 12, Second = 13, EditorWidth = 320, EditorHeight = 120;
        static readonly Encoding Latin1 = Encoding.GetEncoding("iso-8859-1");
        readonly LayerRack rack = new LayerRack();
        readonly List<int[]> pending = new List<int[]>();
        readonly Dispatch dispatcher; readonly Block process, replacing; readonly Setter setter; readonly Getter getter;
        readonly GCHandle handle; readonly IntPtr rect = Marshal.AllocHGlobal(8);
        float[] left = new float[0], right = new float[0];
        Editor editor;
        public readonly IntPtr Ptr;

        public Plugin(Dispatch host)
        {
            dispatcher = Dispatcher; process = Process; replacing = Replacing; setter = Set; getter = Get;
            handle = GCHandle.Alloc(this);
            // The editor rect is top 0, left 0, bottom EditorHeight, right EditorWidth.
            Marshal.WriteInt64(rect, 0); Marshal.WriteInt16(rect, 4, EditorHeight); Marshal.WriteInt16(rect, 6, EditorWidth);
            Effect e = new Effect
            {
                Magic = 0x56737450, Dispatcher = Marshal.GetFunctionPointerForDelegate(dispatcher),
                Process = Marshal.GetFunctionPointerForDelegate(process), SetParameter = Marshal.GetFunctionPointerForDelegate(setter),
                GetParameter = Marshal.GetFunctionPointerForDelegate(getter), Programs = Resonator.Names.Length, Params = Labels.Length,
                Outputs = 2, Flags = 1 | 16 | 256, IoRatio = 1, Object = GCHandle.ToIntPtr(handle), UniqueId = 0x41524D4C,
                Version = 200, ProcessReplacing = Marshal.GetFunctionPointerForDelegate(replacing), Future = new byte[56]
            };
            Ptr = Marshal.AllocHGlobal(Marshal.SizeOf(e)); Marshal.StructureToPtr(e, Ptr, false);
        }
        IntPtr Dispatcher(IntPtr effect, int opcode, int index, IntPtr value, IntPtr ptr, float opt)
        {
            switch (opcode)
            {
                case 1: handle.Free(); Marshal.FreeHGlobal(rect); Marshal.FreeHGlobal(Ptr); break;
                case 2: rack.Preset = (int)value; break;
                case 3: return (IntPtr)rack.Preset;
                case 5: return Text(ptr, Resonator.Names[rack.Preset], 24);
                case 6: return Text(ptr, index == Octave ? "oitava" : index == Second ? "" : "%", 8);
                case 7: return Text(ptr, Display(index), 8);
                case 8: return Text(ptr, Labels[index], 8);
                case 10: rack.Rate = opt; break;
                case 12: if (value != IntPtr.Zero) rack.Reset(); break;
                case 13: Marshal.WriteIntPtr(ptr, rect); return (IntPtr)1;
                case 14: editor = new Editor(ptr); return (IntPtr)1;
                case 15: editor.Dispose(); editor = null; break;
                case 19: if (editor != null) editor.Update(); break;
                case 25: Queue(ptr); return (IntPtr)1;
                case 26: return (IntPtr)1;
                case 29: return Text(ptr, Resonator.Names[index], 24);
                case 35: return (IntPtr)2;
                case 45: case 48: return Text(ptr, "Ark Melody", 32);
                case 47: return Text(ptr, "BRASATO", 64);
                case 49: return (IntPtr)200;
                case 51: string can = Marshal.PtrToStringAnsi(ptr); return (IntPtr)(can == "receiveVstEvents" || can == "receiveVstMidiEvent" ? 1 : 0);
                case 58: return (IntPtr)2400;
            }
            return IntPtr.Zero;
        }
        /// <summary>
        /// Writes text NUL-terminated into a host buffer of size bytes, cut to fit.
        /// </summary>
        static IntPtr Text(IntPtr ptr, string text, int size)
        {
            byte[] bytes = Latin1.GetBytes((text.Length < size ? text : text.Substring(0, size - 1)) + "\0");
            Marshal.Copy(bytes, 0, ptr, bytes.Length);
            return (IntPtr)1;
        }
        string Display(int index)
        {
            if (index == Second) return Resonator.Names[rack.Second];
            // The same five octave steps as LayerRack.BeginBlock.
            if (index == Octave) return ((int)Math.Round(rack.Octave * 4f) - 2).ToString("+0;-0;0");
            return Math.Round(Get(Ptr, index) * 100).ToString();
        }
        void Set(IntPtr effect, int index, float value)
        {
            if (index == Second) rack.Second = (int)Math.Round(value * (Resonator.Names.Length - 1));
            else Fields[index].SetValue(rack, value);
        }
        float Get(IntPtr effect, int index)
        {
            return index == Second ? rack.Second / (Resonator.Names.Length - 1f) : (float)Fields[index].GetValue(rack);
        }
        /// <summary>
        /// Reads VstEvents: the count at 0, the event pointers from 2·IntPtr.Size. A MIDI event
        /// (type 1) keeps its deltaFrames (at 8) and its three data bytes (at 24).
        /// </summary>
        void Queue(IntPtr events)
        {
            for (int i = 0, count = Marshal.ReadInt32(events); i < count; i++)
            {
                IntPtr e = Marshal.ReadIntPtr(events, (2 + i) * IntPtr.Size);
                if (Marshal.ReadInt32(e) == 1) pending.Add(new int[] { Marshal.ReadInt32(e, 8), Marshal.ReadByte(e, 24), Marshal.ReadByte(e, 25), Marshal.ReadByte(e, 26) });
            }
        }
        void Process(IntPtr effect, IntPtr inputs, IntPtr outputs, int frames) { Render(outputs, frames, true); }
        void Replacing(IntPtr effect, IntPtr inputs, IntPtr outputs, int frames) { Render(outputs, frames, false); }
        /// <summary>
        /// Plays each queued event at its frame, then empties the queue. add keeps what the host
        /// already had in the outputs, as process does.
        /// </summary>
        void Render(IntPtr outputs, int frames, bool add)
        {
            if (left.Length < frames) { left = new float[frames]; right = new float[frames]; }
            IntPtr l = Marshal.ReadIntPtr(outputs), r = Marshal.ReadIntPtr(outputs, IntPtr.Size);
            if (add) { Marshal.Copy(l, left, 0, frames); Marshal.Copy(r, right, 0, frames); }
            rack.BeginBlock();
            for (int i = 0, next = 0; i < frames; i++)
            {
                for (; next < pending.Count && pending[next][0] <= i; next++) rack.Event(pending[next][1], pending[next][2], pending[next][3]);
                float a, b; rack.Sample(out a, out b);
                left[i] = (add ? left[i] : 0) + a; right[i] = (add ? right[i] : 0) + b;
            }
            pending.Clear();
            Marshal.Copy(left, 0, l, frames); Marshal.Copy(right, 0, r, frames);
        }
        /// <summary>
        /// A child window of the host's (WS_CHILD, with CreateParams.Parent) holding one button
        /// that opens the chord dialog with the editor as owner.
        /// </summary>
        sealed class Editor : Control
        {
            readonly IntPtr parent;
            public Editor(IntPtr parent)
            {
                this.parent = parent; Size = new Size(EditorWidth, EditorHeight); BackColor = Color.FromArgb(27, 20, 36);
                Button chords = new Button { Text = "Progressão de acordes → MIDI", Bounds = new Rectangle(40, 40, 240, 40), BackColor = Color.WhiteSmoke };
                chords.Click += delegate { ChordMaker.Show(this); };
                Controls.Add(chords); CreateControl();
            }
            protected override CreateParams CreateParams
            {
                get { CreateParams p = base.CreateParams; p.Parent = parent; p.Style |= 0x40000000; return p; }
            }
        }
    }
}
