using System;
using UnityEngine;
using Random = System.Random;

namespace DragonWars {
    /// Procedural looping background score: a slow low drone of harmonic tones,
    /// drum strikes, a tremolo voice line and a few noisy growl sweeps. Mono.
    public static class LairScore {
        const int Rate = 22050;
        const double Beat = 1.15;
        /// <summary>
        /// These are shared by the helpers during Build only, so Build is not reentrant.
        /// </summary>
        static float[] buf; static int len; static Random rng;

        /// <summary>
        /// Converts an equal-tempered MIDI note to Hz with note 69 at 440, so root 26 is about 36.7
        /// Hz.
        /// </summary>
        static double Hz(int midi) { return 440.0 * Math.Pow(2, (midi - 69) / 12.0); }

        static void Tone(double t0, double dur, int midi, double amp, int harm,
                         double attack, double release, double vib, double trem = 0) {
            double f = Hz(midi);
            int i0 = (int)(t0 * Rate);
            int n = (int)((dur + release) * Rate);
            for (int i = 0; i < n; i++) {
                double t = i / (double)Rate;
                // A linear attack holds until dur, then releases linearly. Attack and release must
                // be positive, or the envelope divides by zero.
                double env = Math.Min(1, t / attack) * (t < dur ? 1 : Math.Max(0, 1 - (t - dur) / release));
                if (trem > 0) env *= 0.65 + 0.35 * Math.Sin(2 * Math.PI * trem * t);
                // A 4.6 Hz wobble on the phase; vib scales its depth at 0.3 rad per unit.
                double ph = 2 * Math.PI * f * t + vib * Math.Sin(2 * Math.PI * 4.6 * t) * 0.3;
                double s = 0;
                // Harmonics at 1/k amplitude give a saw-like timbre, and harm sets how many.
                for (int k = 1; k <= harm; k++) s += Math.Sin(ph * k) / k;
                // Indices wrap modulo len, so a tail past the loop end sounds at the start. This
                // is what lets the clip loop without a seam.
                buf[(i0 + i) % len] += (float)(s * env * amp);
            }
        }

        // A drum strike: downward pitch sweep with a decaying body and a thin
        // noise tick.
        static void Drum(double t0, double amp, double f0) {
            int i0 = (int)(t0 * Rate), n = (int)(1.1 * Rate);
            double phase = 0;
            for (int i = 0; i < n; i++) {
                double t = i / (double)Rate;
                // Pitch falls from f0 toward a third of it, so 62 Hz settles near 20.5 Hz.
                double f = f0 * (0.33 + 0.67 * Math.Exp(-t * 9));
                // Phase is accumulated because the frequency changes every sample.
                phase += 2 * Math.PI * f / Rate;
                double s = Math.Sin(phase) * Math.Exp(-t * 4) + (rng.NextDouble() * 2 - 1) * Math.Exp(-t * 70) * 0.25;
                buf[(i0 + i) % len] += (float)(s * amp);
            }
        }

        // A growl: a falling saw tone gated at a wavering rate, mixed with
        // low-passed noise under a swelling envelope.
        static void Growl(double t0, double dur, double f0, double amp) {
            int i0 = (int)(t0 * Rate), n = (int)(dur * Rate);
            double phase = 0, lp = 0;
            for (int i = 0; i < n; i++) {
                double t = i / (double)Rate;
                double u = t / dur;
                // Zero at both ends, peaking at about 37% of dur.
                double env = Math.Sin(Math.PI * Math.Pow(u, 0.7));
                // Sweeps from 1.25 to 0.70 times f0, so 70 Hz goes from 87.5 to 49 Hz.
                double f = f0 * (1.25 - 0.55 * u);
                // Phase here counts cycles, not radians, as the saw below expects.
                phase += f / Rate;
                double tone = 2 * (phase - Math.Floor(phase)) - 1;   // saw
                double gate = 0.55 + 0.45 * Math.Sin(2 * Math.PI * (23 + 9 * Math.Sin(t * 3.1)) * t);
                double noise = rng.NextDouble() * 2 - 1;
                // One-pole low-pass over the noise.
                lp += (noise - lp) * 0.08;
                double sig = (tone * gate * 0.7 + lp * 1.1) * env * amp;
                buf[(i0 + i) % len] += (float)sig;
            }
        }

        public static AudioClip Build() {
            // A 4.6 s bar is four beats of 1.15 s. len comes to about 1.217 million samples.
            double loop = 55.2;   // twelve bars of 4.6 s
            len = (int)(loop * Rate);
            buf = new float[len];
            // The fixed seed makes every build yield the same noise, and so the same clip.
            rng = new Random(2087);

            // Twelve bars over a low root progression.
            double bar = 4.6;
            int[] prog = { 26, 26, 26, 26, 27, 27, 26, 26, 29, 27, 26, 26 };
            for (int b = 0; b < 12; b++) {
                double t0 = b * bar;
                int root = prog[b];
                Tone(t0, bar, root, 0.34, 6, 0.9, 0.6, 0.4);
                Tone(t0, bar, root + 12, 0.14, 5, 1.2, 0.6, 0.5);
                Tone(t0, bar, root + 18, 0.1, 4, 1.5, 0.6, 0.6);
                if (b % 2 == 1) Tone(t0 + Beat, bar - Beat, root + 13, 0.09, 4, 1.0, 0.6, 0.5);
                // Four drum strikes per bar, in two heavy-light pairs.
                Drum(t0, 0.85, 62); Drum(t0 + 0.7 * Beat, 0.55, 58);
                Drum(t0 + 2 * Beat, 0.75, 62); Drum(t0 + 2 * Beat + 0.7 * Beat, 0.5, 58);
                // A quick eight-stroke roll of rising weight in most later bars.
                if (b >= 4 && b % 4 != 3)
                    for (int k = 0; k < 8; k++) Drum(t0 + 3 * Beat + k * Beat * 0.125, 0.10 + 0.02 * k, 90);
            }
            // A tremolo voice line above, one note per bar.
            int[] vox = { 62, 63, 65, 63, 62, 63, 67, 65, 69, 68, 63, 62 };
            for (int b = 0; b < 12; b++) {
                double t0 = b * bar + 0.5 * Beat;
                Tone(t0, bar - Beat, vox[b] + 12, 0.075, 4, 1.4, 0.8, 1.0, 7.5 + (b % 3));
            }
            // A higher, softer doubling on every other bar from the fifth.
            for (int b = 4; b < 12; b += 2) {
                double t0 = b * bar + 2 * Beat;
                Tone(t0, bar, vox[b] + 24, 0.045, 3, 1.5, 0.9, 1.4, 6.0);
            }
            Growl(1 * bar + 0.5 * Beat, 3.2, 70, 0.30);
            Growl(5 * bar + 1.5 * Beat, 3.6, 62, 0.38);
            Growl(8 * bar + 0.2 * Beat, 3.4, 78, 0.34);
            Growl(10 * bar + 1.0 * Beat, 4.2, 55, 0.44);

            // Normalise, then soft-clip the whole mono bed a little.
            float peak = 0.001f;
            // The 0.001 floor keeps a silent buffer from dividing by zero.
            for (int i = 0; i < len; i++) peak = Math.Max(peak, Math.Abs(buf[i]));
            // Peaks map to tanh(1.5) * 0.8, about 0.72, so the bed never reaches full scale.
            for (int i = 0; i < len; i++) buf[i] = (float)Math.Tanh(buf[i] / peak * 1.5) * 0.8f;

            var clip = AudioClip.Create("Lair score", len, 1, Rate, false);
            clip.SetData(buf, 0);
            // Drops the large array once it has been handed to the clip.
            buf = null;
            return clip;
        }
    }
}
