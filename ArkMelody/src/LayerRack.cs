/*
 * Layers two Resonators: the main one plays Preset, and the optional second plays Second, shifted
 * by whole octaves and crossfaded in by a smoothed Mix. An optional resonant lowpass follows.
 * BeginBlock must run before each block of Sample calls, because it copies the parameters and
 * decides whether the layer and filter run. Event always reaches the main engine and reaches the
 * layer only while it is active.
 */
using System;


namespace ArkMelody
{
    sealed class LayerRack
    {
        readonly Resonator main = new Resonator(), layer = new Resonator();
        int previousShift, shift;
        bool active, filter, pedal;
        /// <summary>
        /// mix is the smoothed Mix; g, k and a1–a3 are filter coefficients, and l1, l2, r1, r2 hold
        /// the per-channel filter state.
        /// </summary>
        double mix = 0, g, k = 1, a1, a2, a3, l1, l2, r1, r2;
        double alpha = 1;
        public double Rate = 44100;
        public int Preset, Second = 3;
        public float Gain = .72f, Touch = .5f, Body = .5f, Bright = .5f, Width = .5f, Tail = .5f;
        public float Space, Motion, Drive;
        public float Mix, Cut = 1, Resonance, Octave = .5f;

        public void Reset() { main.Reset(); layer.Reset(); active = pedal = filter = false; l1 = l2 = r1 = r2 = mix = 0; }
        void Set(Resonator r, int preset)
        {
            r.Rate = Rate; r.Preset = preset; r.Gain = Gain; r.Touch = Touch; r.Body = Body;
            r.Bright = Bright; r.Width = Width; r.Space = Space; r.Tail = Tail; r.Motion = Motion; r.Drive = Drive;
        }
        public void BeginBlock()
        {
            Set(main, Preset);
            // Smoothing with a 6 ms time constant, which is about 0.0038 per frame at 44.1 kHz.
            alpha = 1 - Math.Exp(-1 / (Rate * .006));
            // Cinco posições de oitava (-2 a +2); centro = uníssono.
            shift = 12 * (Math.Max(0, Math.Min(4, (int)Math.Round(Octave * 4f))) - 2);
            // The layer stays active until the smoothed mix has faded too, so lowering Mix fades
            // the layer out instead of cutting it.
            bool wantsLayer = Mix > .0001f || mix > .0001;
            if (wantsLayer)
            {
                Set(layer, Second);
                // A new or re-shifted layer is reset so no note lingers at the old shift, and the
                // remembered pedal is sent again. Example: Octave 0.3 gives round(1.2) = 1, a
                // shift of −12.
                if (!active || shift != previousShift) { layer.Reset(); if (pedal) layer.Event(0xb0, 64, 127); }
            }
            else if (active) layer.Reset();
            active = wantsLayer; previousShift = shift;
            bool wantsFilter = Cut < .995f || Resonance > .001f;
            if (wantsFilter)
            {
                if (!filter) l1 = l2 = r1 = r2 = 0;
                // Cutoff runs from 160 Hz at Cut 0 to about 17.2 kHz at Cut 1, capped at
                // 0.43·Rate.
                double pivot = Math.Min(Rate * .43, 160 * Math.Pow(2, 6.75 * Cut));
                g = Math.Tan(Math.PI * pivot / Rate);
                // k falls from 1.45 to 0.39 as Resonance rises, which sharpens the peak.
                k = 1.45 - 1.06 * Resonance; a1 = 1 / (1 + g * (g + k)); a2 = g * a1; a3 = g * a2;
            }
            filter = wantsFilter;
        }
        public void Event(int status, int note, int velocity)
        {
            main.Event(status, note, velocity);
            int type = status & 0xf0;
            if (type == 0xb0 && note == 64) pedal = velocity >= 64;
            // Controllers 120 and 123 reset the engines' pedal, so this copy is cleared to match.
            if (type == 0xb0 && (note == 120 || note == 123)) pedal = false;
            if (!active) return;
            if (type == 0x80 || type == 0x90)
            {
                int actual = note + shift;
                // Notes shifted outside 0–127 are dropped, for both note-on and note-off.
                if (actual >= 0 && actual <= 127) layer.Event(status, actual, velocity);
            }
            else layer.Event(status, note, velocity); // pedal/CC/panic atingem as duas texturas
        }
        /// <summary>
        /// One trapezoidal state-variable step that returns the lowpass output. The states passed
        /// by reference let both channels share it, and tiny states are flushed to zero.
        /// </summary>
        double Low(double x, ref double ic1, ref double ic2)
        {
            double v3 = x - ic2, v1 = a1 * ic1 + a2 * v3, v2 = ic2 + a2 * ic1 + a3 * v3;
            ic1 = 2 * v1 - ic1; ic2 = 2 * v2 - ic2;
            if (Math.Abs(ic1) < 1e-20) ic1 = 0; if (Math.Abs(ic2) < 1e-20) ic2 = 0;
            return v2;
        }
        public void Sample(out float l, out float r)
        {
            main.Sample(out l, out r);
            mix += (Mix - mix) * alpha; double left = l, right = r;
            if (active)
            {
                float ll, rr; layer.Sample(out ll, out rr);
                // At mix 0 only the main engine is heard; at mix 1 only the layer is heard.
                left += (ll - left) * mix; right += (rr - right) * mix;
            }
            if (filter)
            {
                left = Low(left, ref l1, ref l2); right = Low(right, ref r1, ref r2);
                left /= 1 + .22 * Math.Abs(left); right /= 1 + .22 * Math.Abs(right);
            }
            l = (float)left; r = (float)right;
        }
    }
}
