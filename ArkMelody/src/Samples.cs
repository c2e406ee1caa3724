/*
 * Command-line tool that renders every preset to a mono 16-bit 44.1 kHz WAV. It plays note 60 at
 * velocity 104, releases it at 2.5 s, records 4 s, checks the peak, and writes the file normalized
 * with a short fade-out. The single argument is the output folder. FileMode.CreateNew makes an
 * existing file of the same name throw.
 */
using System;
using System.IO;
using System.Text;

namespace ArkMelody
{
    public static class Samples
    {
        public static void Main(string[] args)
        {
            if (args.Length != 1) throw new ArgumentException("Pasta de saida");
            foreach (string output in new[] { args[0] })
            {
                Directory.CreateDirectory(output);
                for (int program = 0; program < Resonator.Names.Length; program++)
                {
                    string path = Path.Combine(output, Resonator.Names[program] + " - C4 MIDI60.wav");
                    Resonator r = new Resonator(); r.Preset = program; r.Gain = 1;
                    r.Event(0x90, 60, 104);
                    int frames = 44100 * 4; short[] data = new short[frames];
                    int peak = 0;
                    for (int i = 0; i < frames; i++)
                    {
                        if (i == 44100 * 2 + 44100 / 2) r.Event(0x80, 60, 0);
                        float left, right; r.Sample(out left, out right);
                        // Left and right are averaged into mono.
                        data[i] = (short)(32760 * ((left + right) * .5)); peak = Math.Max(peak, Math.Abs((int)data[i]));
                    }
                    // A peak under 1000 aborts the whole run instead of writing a near-silent
                    // file.
                    if (peak < 1000) throw new Exception("WAV silencioso");
                    using (BinaryWriter w = new BinaryWriter(new FileStream(path, FileMode.CreateNew)))
                    {
                        // The RIFF size counts the 36-byte format header, the data, and the
                        // 68-byte smpl chunk (an 8-byte header plus 60).
                        w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + frames * 2 + 68);
                        w.Write(Encoding.ASCII.GetBytes("WAVEfmt ")); w.Write(16); w.Write((short)1); w.Write((short)1);
                        w.Write(44100); w.Write(88200); w.Write((short)2); w.Write((short)16);
                        w.Write(Encoding.ASCII.GetBytes("smpl")); w.Write(60);
                        // The smpl fields are manufacturer and product 0, a sample period of 22676
                        // ns (1e9/44100) and unity note 60. The zeros that follow declare no
                        // loops.
                        w.Write(0); w.Write(0); w.Write(22676); w.Write(60);
                        for (int i = 0; i < 11; i++) w.Write(0);
                        w.Write(Encoding.ASCII.GetBytes("data")); w.Write(frames * 2);
                        for (int i = 0; i < frames; i++)
                            w.Write((short)(data[i] * (24575.0 / peak) * Math.Min(1, (frames - 1 - i) / 400.0)));
                    }
                    Console.WriteLine(Resonator.Names[program] + " WAV OK");
                }
            }
        }
    }
}
