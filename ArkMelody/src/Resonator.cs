/*
 * Synthesizes a polyphonic stereo signal by adding up decaying sine partials. It has a fixed pool
 * of 32 voices, and each voice sums 8 partials whose ratios, levels and timings come from
 * per-preset tables indexed by the preset number. Event turns MIDI note, sustain and reset
 * messages into voice flags. Start claims a voice and fixes its frequencies, decays and stereo
 * placement. Sample advances every active voice by one frame, then sends the mix through a
 * cross-fed stereo echo and a soft saturator. Rate, Preset and Body are read only when a note
 * starts, so they must be set before the note-on.
 */
using System;

namespace ArkMelody
{
    public sealed class Resonator
    {
        /// <summary>
        /// Its length, 36, is the preset count: every per-preset table below has 36 rows, Start
        /// clamps Preset into it, and the sample tool loops over it.
        /// </summary>
        public static readonly string[] Names = new string[]
        {
            "Seda Dedilhada","Prisma de Vidro","Madeira Lunar","Bruma Astral","Sino do Cofre","Corda de Veludo",
            "Oud do Deserto","Koto de Chá","Charango Alto","Nyckelharpa Nórdica","Erhu de Névoa","Flauta de Bambu",
            "Duduk Âmbar","Ocarina de Barro","Kalimba Estelar","Handpan Lunar","Marimba Velada","Taça Harmônica",
            "Cítara de Bronze","Kora do Sahel","Pipa Imperial","Sitar Radiante","Sarangi Noturna","Rebeca Serrana",
            "Rabeca Aveludada","Flauta de Pã","Shakuhachi Neblina","Ney de Areia","Vibrafone Polar","Balafon de Barro",
            "Tongue Drum","Gamelão de Jade","Glockenspiel Boreal","Órgão de Vidro","Nuvem Coral","Fio de Âmbar"
        };
        /// <summary>
        /// The voice pool size and the partials that each voice sums.
        /// </summary>
        const int Voices = 32, Partials = 8; const double TwoPi = 2 * Math.PI;
        /// <summary>
        /// Frequency ratio of each of the 8 partials to the fundamental, with one row per preset.
        /// </summary>
        static readonly double[,] Part = {
            {1,2,3,4,5,6,7,8},{1,2.01,3.88,5.43,7.12,9.2,11.81,14.3},{1,2.756,5.41,8.79,12.22,15.4,18.37,22.21},
            {1,1.0018,2,2.0024,3,4,5,6},{1,1.494,2.004,2.77,3.59,4.11,5.43,6.81},{1,2,3,4,5,6,7,8},{1,2.002,3.006,4,4.994,6,7.02,8},
            {1,2.002,2.999,4.004,5.01,6,7,8},{1,1.0026,2,2.005,3.01,4,5,7},{1,1.0032,2,3,4.013,5,6,8},{1,2,3,4,5.05,6,7,9},
            {1,2,3,4,5,6,7,8},{1,2,3,4,5,6,7,8},{1,2,3,4,5,6,7,8},{1,3.18,5.74,8.9,11.81,15.23,18.5,21.2},{1,2,2.997,4.782,5.482,6.364,8.27,10.76},
            {1,4,9.85,14.04,17.15,21.43,23.7,25.75},{1,2.73,4.07,5.45,6.83,8.22,9.75,11.1},{1,2.012,3.05,4.092,5.22,6.44,7.69,9.01},{1,1.993,3.004,4.01,5.03,6.11,7.2,8.75},
            {1,2.01,3.012,4.075,5.131,6.2,8.15,11.5},{1,1.005,2,2.994,4.04,5.18,6.25,7.35},{1,1.998,3,4.01,5.018,6.27,7.47,10.3},{1,2,3.001,4.003,5.012,6.023,7.07,9.4},
            {1,2.001,3.004,4.006,5.02,6.004,7.003,8.1},{1,2.001,3,4.011,5.017,6.077,7.11,9.31},{1,2.002,3.006,4.014,5.02,6.035,7.5,8.21},{1,2,3.004,4.024,5,6.056,7.05,8.41},
            {1,3.997,9.95,15.32,16.37,19.72,25.24,29.3},{1,3.14,5.3,8.72,10.34,14.67,18.55,21.82},{1,1.998,3.36,4.71,6.3,7.83,9.61,12.1},{1,1.494,2.46,3.89,5.27,7.42,9.38,12.06},
            {1,2.82,5.36,8.43,10.92,14.84,19.4,23.37},{1,1.004,2,3,4,5,6,8},{1,1.002,2,2.998,3.98,5.03,5.99,7.2},{1,1.001,1.998,2.012,3.004,4.5,6.02,8.54}
        };
        /// <summary>
        /// Starting amplitude of each partial, in the same layout as Part.
        /// </summary>
        static readonly double[,] Level = {
            {1,.42,.29,.15,.1,.06,.042,.025},{1,.4,.32,.18,.16,.12,.063,.02},{1,.27,.103,.041,.02,.011,.006,.003},
            {1,.49,.28,.22,.22,.13,.067,.04},{.86,.41,.54,.33,.19,.14,.082,.05},{1,.42,.21,.13,.09,.06,.044,.03},{1,.5,.21,.14,.14,.08,.06,.04},
            {1,.3,.51,.09,.18,.095,.05,.025},{.85,.77,.4,.29,.15,.18,.09,.08},{1,.48,.37,.29,.17,.1,.09,.06},{.92,.22,.75,.24,.12,.06,.055,.04},
            {1,.15,.04,.018,.008,.004,.002,.003},{.9,.83,.56,.32,.17,.13,.09,.05},{1,.035,.015,.003,.002,.002,.001,.001},{1,.33,.16,.053,.018,.009,.005,.002},
            {1,.31,.39,.14,.08,.05,.03,.009},{1,.18,.06,.035,.016,.007,.003,.002},{1,.37,.26,.15,.11,.07,.045,.023},{1,.53,.43,.3,.27,.14,.09,.08},
            {1,.29,.31,.14,.091,.043,.019,.011},{1,.68,.43,.25,.16,.11,.092,.075},{1,.55,.81,.43,.3,.25,.14,.12},{1,.68,.35,.23,.17,.12,.1,.068},
            {1,.37,.57,.33,.28,.12,.11,.074},{1,.47,.41,.19,.074,.049,.034,.021},{1,.09,.07,.027,.013,.025,.014,.011},{1,.15,.09,.034,.016,.019,.009,.006},
            {1,.32,.2,.12,.055,.041,.023,.021},{1,.4,.13,.074,.036,.017,.012,.004},{1,.32,.27,.103,.06,.044,.036,.025},{1,.24,.21,.095,.082,.045,.016,.009},
            {1,.7,.28,.34,.2,.19,.096,.071},{1,.48,.41,.22,.13,.08,.04,.022},{1,.26,.36,.17,.18,.084,.052,.026},{1,.27,.19,.31,.22,.18,.1,.067},{1,.71,.39,.26,.17,.13,.1,.041}
        };
        /// <summary>
        /// Decay time constant in seconds for partial 0 at note 60 with Body 0.5, before the
        /// scaling in Start.
        /// </summary>
        static readonly double[] Decay = {1.55,2.35,.59,18,3.6,11.7,1.2,1.5,1.08,12,15,14,13,12,.93,2.55,.57,4.4,2.31,1.47,
            1.12,2.9,12.9,10.5,10.8,15.4,17.2,13.3,2.7,.65,2.8,4.3,2.37,24,31,21};
        /// <summary>
        /// Length in seconds of the onset ramp at Touch 0.5.
        /// </summary>
        static readonly double[] Attack = {.008,.003,.0035,.29,.006,.14,.009,.005,.006,.12,.18,.095,.16,.045,.003,.011,.004,.24,.008,.009,
            .004,.006,.14,.081,.1,.085,.106,.075,.009,.004,.01,.008,.003,.065,.37,.25};
        /// <summary>
        /// Release time constant in seconds at Tail 0.5.
        /// </summary>
        static readonly double[] Release = {.11,.18,.079,.39,.23,.29,.11,.13,.12,.26,.31,.18,.25,.14,.12,.27,.06,.35,.17,.10,
            .105,.21,.28,.19,.23,.16,.25,.21,.24,.07,.28,.32,.18,.26,.38,.33};
        /// <summary>
        /// Partial m decays 1 + m·Damping times faster than partial 0.
        /// </summary>
        static readonly double[] Damping = {.41,.27,.81,.25,.29,.22,.52,.58,.7,.21,.25,.37,.23,.49,.82,.34,.75,.43,.4,.53,
            .55,.24,.23,.26,.3,.58,.43,.44,.26,.76,.33,.41,.29,.23,.21,.26};
        /// <summary>
        /// Level of the noise burst mixed in at note onset.
        /// </summary>
        static readonly double[] Noise = {.08,.045,.096,.011,.035,.052,.076,.044,.066,.048,.053,.087,.037,.021,.045,.035,.08,.014,.056,.064,
            .075,.051,.048,.043,.032,.072,.105,.089,.034,.086,.052,.045,.033,.013,.016,.015};
        sealed class Voice
        {
            /// <summary>
            /// on marks a sounding voice, release marks a fading one, and hold marks a note-off
            /// deferred by the sustain pedal.
            /// </summary>
            internal bool on, release, hold; internal int note, preset; internal uint rng;
            internal double age, env, vel, noise, pan;
            /// <summary>
            /// Per partial, (re, im) is a rotating phasor advanced each frame by the fixed rotation
            /// (rr, ii); g is the current amplitude, multiplied by fall every frame, and pos is the
            /// stereo offset.
            /// </summary>
            internal readonly double[] re=new double[Partials], im=new double[Partials], rr=new double[Partials], ii=new double[Partials], g=new double[Partials], fall=new double[Partials], pos=new double[Partials];
        }
        readonly Voice[] pool = new Voice[Voices]; bool pedal;
        /// <summary>
        /// The echo line length is a power of two, so positions wrap with a mask. The longer tap,
        /// 0.179 s, fits while Rate·0.179 stays below 32768, which holds up to about 183 kHz.
        /// </summary>
        readonly float[] delayLeft = new float[32768], delayRight = new float[32768];
        int delayPosition;
        public double Rate = 44100.0;
        public float Gain = 0.72f, Touch = 0.5f, Body = 0.5f, Bright = 0.5f, Width = 0.5f, Tail = 0.5f;
        public int Preset; public float Space, Motion, Drive;
        public Resonator() { for (int i = 0; i < Voices; i++) pool[i] = new Voice(); }
        /// <summary>
        /// Cuts every voice at once, with no release, and empties the echo.
        /// </summary>
        public void Reset()
        {
            pedal = false;
            foreach (Voice v in pool) v.on = false;
            Array.Clear(delayLeft, 0, delayLeft.Length); Array.Clear(delayRight, 0, delayRight.Length);
            delayPosition = 0;
        }
        /// <summary>
        /// Only the high nibble of the status byte is read, so all MIDI channels are treated alike.
        /// A note-on with velocity 0 counts as a note-off.
        /// </summary>
        public void Event(int status, int note, int value)
        {
            int t = status & 0xf0;
            if (t == 0x90 && value > 0) Start(note, value);
            else if (t == 0x80 || t == 0x90)
            {
                // Voices already releasing are skipped. With the pedal down, the release is
                // deferred through hold.
                foreach (Voice v in pool) if (v.on && v.note == note && !v.release) { if (pedal) v.hold = true; else v.release = true; }
            }
            else if (t == 0xb0 && note == 64)
            {
                // The pedal counts as down from value 64 upward; lifting it turns every deferred
                // note-off into a real release.
                pedal = value >= 64;
                if (!pedal) foreach (Voice v in pool) if (v.hold) { v.hold = false; v.release = true; }
            }
            else if (t == 0xb0 && (note == 120 || note == 123)) Reset();
        }
        void Start(int note, int velocity)
        {
            Voice v = null;
            foreach (Voice q in pool)
            {
                if (q.on && q.note == note && !q.release) { q.release = true; q.hold = false; }
                // A free voice wins the choice of voice to reuse. Otherwise a releasing voice
                // beats a sustained one, and among equals the oldest wins. An earlier copy of the
                // same note was just put into release on the line above, so it fades unless it is
                // itself the voice chosen for reuse.
                if (v == null || !q.on && v.on || q.on && v.on && (q.release && !v.release || q.release == v.release && q.age > v.age)) v = q;
            }
            int p = Math.Min(Names.Length - 1, Math.Max(0, Preset));
            // Equal temperament with note 69 at 440 Hz, so note 60 gives about 261.6 Hz.
            double fundamental = 440.0 * Math.Pow(2.0, (note - 69.0) / 12.0);
            v.note = note; v.preset = p; v.on = true; v.release = false; v.hold = false; v.age = 0; v.noise = 0; v.env = 1;
            // Velocity curve: a velocity of 104 gives (104/127)^1.3 ≈ 0.77.
            v.vel = Math.Pow(velocity / 127.0, 1.3);
            // The seed depends only on note, velocity and preset, so a repeated note gets the same
            // noise burst.
            v.rng = (uint)(7511 + note * 177 + velocity * 433 + p * 1319);
            // Pan sits at centre for note 63, leans right for higher notes, and is clamped to
            // ±0.19 (reached near notes 87 and 39).
            v.pan = Math.Max(-.19, Math.Min(.19, (note - 63) / 125.0));
            for (int m = 0; m < Partials; m++)
            {
                double w = TwoPi * fundamental * Part[p, m] / Rate;
                // The phasor starts at re = 0, im = 1, so each partial is a sine that begins at
                // zero phase.
                v.re[m] = 0; v.im[m] = 1; v.rr[m] = Math.Cos(w); v.ii[m] = Math.Sin(w);
                // Partials whose step exceeds 0.88π rad, meaning above 0.44·Rate, get zero gain
                // and are never computed. Upper partials scale with velocity from 0.4 to 1.12 of
                // their table level.
                v.g[m] = w > 2.764601535159018 ? 0 : Level[p, m] * (m == 0 ? 1 : .4 + .72 * v.vel);
                // Body 0 halves the decay time and Body 1 doubles it. Higher partials shorten by 1
                // + m·Damping, and each octave lower lengthens by about 1.08. Example for preset
                // 0, note 60, Body 0.5: partial 0 gets 1.55 s and partial 1 gets 1.55/1.41 ≈ 1.10
                // s.
                double d = Decay[p] * Math.Pow(2, 2 * (Body - .5)) / (1 + m * Damping[p]) * Math.Pow(2, (60 - note) / 108.0);
                // Per-frame multiplier that makes the amplitude fall by a factor of e every d
                // seconds.
                v.fall[m] = Math.Exp(-1 / (Rate * d));
                // Even partials lean left and odd ones right, around the voice pan. The offset is
                // 0.24 for preset 3, 0.17 for preset 4 and 0.1 otherwise.
                v.pos[m] = (m % 2 == 0 ? -1 : 1) * (p == 3 ? .24 : p == 4 ? .17 : .1) + v.pan;
            }
        }
        /// <summary>
        /// Each call advances every voice's age by 1/Rate, so it must run exactly once per output
        /// frame.
        /// </summary>
        public void Sample(out float l, out float r)
        {
            double left = 0, right = 0, invRate = 1.0 / Rate;
            foreach (Voice v in pool) if (v.on)
            {
                int p = v.preset; double a = 0, b = 0;
                // Attack length scales with Touch: 0.22× at Touch 0, 1× at 0.5 and 3.34× at 1. The
                // ramp is then shaped as 3t² − 2t³.
                double onset = Math.Min(1, v.age / (Attack[p] * (.22 + 3.12 * Touch * Touch))); onset = onset * onset * (3 - 2 * onset);
                // Gains only ever shrink, so once a partial drops below 1e-6 it stays skipped for
                // the rest of the note.
                for (int m = 0; m < Partials; m++) if (v.g[m] >= 1e-6)
                {
                    // Bright tilts the spectrum by a factor of 1 + (2·Bright − 1)·m/8. At Bright
                    // 1, partial 7 is 1.875× louder; at Bright 0 it falls to 0.125×.
                    double x = v.re[m] * v.rr[m] + v.im[m] * v.ii[m], q = x * v.g[m] * (1 + (2 * Bright - 1) * m * .125);
                    v.im[m] = v.im[m] * v.rr[m] - v.re[m] * v.ii[m]; v.re[m] = x; v.g[m] *= v.fall[m];
                    // Since |pos| is at most 0.43, a Width up to 1 keeps both side gains positive.
                    double stereo = v.pos[m] * Width * 2; a += q * (1 - stereo); b += q * (1 + stereo);
                }
                double transient = p == 5 ? .21 : .035;
                if (v.age < transient)
                {
                    // A 32-bit linear congruential step that wraps through unsigned overflow. Its
                    // top 24 bits map to [−1, 1), and a one-pole smoother then softens the noise.
                    v.rng = v.rng * 1664525u + 1013904223u; double n = (v.rng >> 8) / 8388608.0 - 1; v.noise += .22 * (n - v.noise);
                    // The burst fades linearly to zero over its length, and the right side gets
                    // 0.87 of it.
                    double q = v.noise * Noise[p] * (1 - v.age / transient) * (p == 5 ? 1 : .45 + .55 * v.vel); a += q; b += q * .87;
                }
                // Presets 5 and 3 carry a built-in tremolo: ±4% at 3.35 Hz and ±6% at 0.47 Hz
                // respectively.
                double motion = p == 5 ? .96 + .04 * Math.Sin(1340 * Math.PI / 200 * v.age)
                              : p == 3 ? .94 + .06 * Math.Sin(188 * Math.PI / 200 * v.age) : 1;
                // Motion adds a 4.2 Hz tremolo; at Motion 1 the factor swings between 0.44 and 1.
                double level = .31 * v.vel * v.env * onset * motion * (1 - .28 * Motion + .28 * Motion * Math.Sin(1680 * Math.PI / 200 * v.age));
                left += level * a; right += level * b;
                // The time constant is Release[p]·(0.45 + 2.2·Tail²), which equals the table value
                // at Tail 0.5. env falls only here, so it stays at 1 while a note is held.
                if (v.release) v.env -= v.env * invRate / (Release[p] * (.45 + 2.2 * Tail * Tail));
                v.age += invRate;
                // A voice is freed below 1.3e-4 or after 32 s, so even a held note ends at 32 s.
                if (v.env < .00013 || v.age > 32) v.on = false;
            }
            int delayMask = delayLeft.Length - 1;
            // The taps read 133 ms back on the left and 179 ms back on the right; the mask wraps
            // negative positions.
            int leftTap = (delayPosition - (int)(Rate * .133)) & delayMask, rightTap = (delayPosition - (int)(Rate * .179)) & delayMask;
            double echoLeft = delayLeft[leftTap], echoRight = delayRight[rightTap];
            // Each line is fed the other side's tap, so echoes alternate between channels; the
            // taps are read before this write.
            delayLeft[delayPosition] = (float)(left + Space * .27 * echoRight);
            delayRight[delayPosition] = (float)(right + Space * .27 * echoLeft);
            delayPosition = (delayPosition + 1) & delayMask;
            left = (left + echoLeft * Space * .48) * Gain; right = (right + echoRight * Space * .48) * Gain;
            // Drive boosts the signal up to 5× into x/(1 + 0.85|x|), and loadNormalization divides
            // it back down. At Drive 0, an input of 1 comes out at 0.54.
            double gain = 1 + 4 * Drive; left *= gain; right *= gain;
            double loadNormalization = 1 + Drive * .9;
            l = (float)(left / ((1 + .85 * Math.Abs(left)) * loadNormalization)); r = (float)(right / ((1 + .85 * Math.Abs(right)) * loadNormalization));
        }
    }
}
