using System;
using System.Collections.Generic;
using UnityEngine;

namespace DragonWars
{
    // Synthesised ambient scores, one per kind of zone. Every score is built
    // from the same few voices: organ tones for the bed, plucked pings for
    // the movement, soft thumps for footfalls. No samples, no external
    // assets; the rendering is a pure function of the zone.
    public static class ZoneScore
    {
        /// <summary>
        /// Sample rate in Hz for every buffer and for the AudioClip; note times are seconds
        /// multiplied by this.
        /// </summary>
        const int Rate = 16000;

        /// <summary>
        /// Null means no music (the title). Ids not listed take their score from DungeonBuilder's
        /// look, and any look other than Town or Wilds gets "dungeon".
        /// </summary>
        public static string ZoneFor(int id)
        {
            switch (id)
            {
                case 70: return null;             // title
                case 71: return "slum";           // Redlime Slum village
                case 84: case 88: case 97:        // Temple of Light, Volcano, Halls of Vorton
                    return "deep";
                case 85: case 86:                 // Gilius road, Dwarf Tunnel
                    return "dwarf";
                case 91: case 92:                 // Wendel Lake, Lake Cave
                    return "water";
                case 73: case 74: case 77:        // Dragon Nest map + camp, Castle Dragonia
                case 81: case 82: case 83:        // Dragon Neck, Scavenger's Nest, the Black Dragon
                case 93: case 100: case 102:      // Beach Temple, Dragon's Nest, Flame Sanctuary
                    return "wilds";
            }
            var d = DungeonBuilder.LookFor(id);
            return d == DungeonBuilder.Look.Town ? "town"
                 : d == DungeonBuilder.Look.Wilds ? "wilds"
                 : "dungeon";
        }

        public static bool Ready(string zone) { lock (done) return done.ContainsKey(zone); }

        /// <summary>
        /// zone must not be null, since Dictionary and HashSet throw on a null key; the title's
        /// null from ZoneFor has to be filtered out first. The check and the Add share one lock, so
        /// two callers never start two renders of one zone.
        /// </summary>
        public static void Request(string zone)
        {
            lock (done) if (done.ContainsKey(zone) || !started.Add(zone)) return;
            // A zone whose render throws stays in started but never reaches done, so later
            // requests return at once and Ready stays false for it. The thread is background so a
            // render still running does not hold the process open.
            var t = new System.Threading.Thread(() =>
            {
                try
                {
                    var pcm = Render(zone);
                    lock (done) done[zone] = pcm;
                }
                catch (Exception e) { Debug.LogWarning("Zone score " + zone + ": " + e.Message); }
            }) { IsBackground = true };
            t.Start();
        }

        static readonly Dictionary<string, float[]> done = new Dictionary<string, float[]>();
        static readonly HashSet<string> started = new HashSet<string>();
        static readonly Dictionary<string, AudioClip> clips = new Dictionary<string, AudioClip>();

        /// <summary>
        /// Call from Unity's main thread only, since AudioClip.Create is a Unity API; clips itself
        /// is not locked. Returns null until the background render lands, then builds the clip once
        /// and caches it.
        /// </summary>
        public static AudioClip Clip(string zone)
        {
            AudioClip c;
            if (clips.TryGetValue(zone, out c)) return c;
            float[] pcm;
            lock (done) { if (!done.TryGetValue(zone, out pcm)) return null; }
            c = AudioClip.Create("Zone " + zone, pcm.Length, 1, Rate, false);
            c.SetData(pcm, 0);
            return clips[zone] = c;
        }

        /// <summary>
        /// One mono render buffer. Every voice writes at its index modulo len, so a tail running
        /// past the end wraps onto the start and the loop joins without a gap.
        /// </summary>
        sealed class R
        {
            public float[] buf;
            public int len;
            public System.Random rng;
            public R(double seconds, int seed)
            {
                len = (int)(seconds * Rate);
                buf = new float[len];
                rng = new System.Random(seed);
            }
            // Organ note: summed harmonics with a slight vibrato;
            // attack/release shape the gate.
            public static double Hz(double midi) { return 440.0 * Math.Pow(2.0, (midi - 69) / 12.0); }
            /// <summary>
            /// Linear attack to full level, hold until dur, then a linear fade over release, so the
            /// note lasts dur + release seconds. attack and release must be positive, since both
            /// divide t.
            /// </summary>
            public void Tone(double t0, double dur, double midi, double amp,
                             int harm, double attack, double release, double vib = 0.4)
            {
                // MIDI 69 is 440 Hz and every 12 steps double it: 38 gives about 73.4 Hz, 81 gives
                // 880 Hz.
                double f = Hz(midi);
                int i0 = (int)(t0 * Rate);
                int n = (int)((dur + release) * Rate);
                for (int i = 0; i < n; i++)
                {
                    double t = i / (double)Rate;
                    double a = Math.Min(1, t / attack) * (t < dur ? 1 : Math.Max(0, 1 - (t - dur) / release));
                    // Vibrato is phase modulation at 4.6 Hz with a depth of vib × 0.25 radians;
                    // vib 2.0 gives 0.5 rad.
                    double ph = 2 * Math.PI * f * t + vib * Math.Sin(2 * Math.PI * 4.6 * t) * 0.25;
                    double v = 0;
                    // Harmonic k at weight 1/k gives a saw-like tone; harm sets how bright it is.
                    for (int k = 1; k <= harm; k++) v += Math.Sin(ph * k) / k;
                    buf[(i0 + i) % len] += (float)(v * a * amp);
                }
            }
            // Struck/plucked tone: fast decay, the harmonics fall away.
            public void Ping(double t0, double midi, double amp, double decay,
                             int harm = 2, double detune = 0)
            {
                double f = Hz(midi);
                int i0 = (int)(t0 * Rate);
                // Stops once the decay reaches e^-6, about 0.25% of peak, capped at 5 s: decay 5
                // rings 1.2 s, decay 1.4 about 4.3 s, and any decay under 1.2 runs the full 5 s.
                int n = (int)(Math.Min(6 / decay, 5) * Rate);
                for (int i = 0; i < n; i++)
                {
                    double t = i / (double)Rate;
                    // The 4 ms ramp keeps the onset from clicking.
                    double a = Math.Exp(-t * decay) * Math.Min(1, t / 0.004);
                    double v = 0;
                    // Harmonics fall as 1/k²; detune adds detune × k Hz to every harmonic above
                    // the first.
                    for (int k = 1; k <= harm; k++) v += Math.Sin(2 * Math.PI * (f * k + (k > 1 ? detune * k : 0)) * t) / (k * k);
                    buf[(i0 + i) % len] += (float)(v * a * amp);
                }
            }
            // Footfall/gate thud: a sine drooping in pitch under a fast
            // decay. Cheap, unmistakable.
            public void Thump(double t0, double amp, double f0)
            {
                int i0 = (int)(t0 * Rate);
                int n = (int)(0.6 * Rate);
                // Phase is accumulated per sample because the pitch moves; computing sin(2πft)
                // with a changing f would jump.
                double ph = 0;
                for (int i = 0; i < n; i++)
                {
                    double t = i / (double)Rate;
                    // Pitch falls from f0 toward f0/2 while the level dies at e^-7t over 0.6 s.
                    double f = f0 * (0.5 + 0.5 * Math.Exp(-t * 16));
                    ph += 2 * Math.PI * f / Rate;
                    buf[(i0 + i) % len] += (float)(Math.Sin(ph) * Math.Exp(-t * 7) * amp);
                }
            }
            // Hammer on metal: inharmonic ring over a noise click.
            public void Anvil(double t0, double amp)
            {
                double[] ring = { 523, 1181, 1760, 2640, 3410 };
                int i0 = (int)(t0 * Rate);
                for (int i = 0, n = (int)(1.1 * Rate); i < n; i++)
                {
                    double t = i / (double)Rate, v = 0;
                    // Upper partials decay faster (rate 5 + 3k) and weigh less, so the strike
                    // turns duller as it rings.
                    for (int k = 0; k < ring.Length; k++)
                        v += Math.Sin(2 * Math.PI * ring[k] * t) * Math.Exp(-t * (5 + k * 3)) / (k + 1);
                    // The click consumes rng values, so adding or moving an Anvil shifts every
                    // later random choice in that score.
                    v += (rng.NextDouble() * 2 - 1) * Math.Exp(-t * 120) * 0.6;
                    buf[(i0 + i) % len] += (float)(v * amp);
                }
            }
            // Breath of air: lowpassed noise under a very slow swell.
            public void Wind(double amp, double breathSeconds)
            {
                double lp = 0, lp2 = 0;
                // Fills the whole buffer from index 0 rather than from a start time. Two one-pole
                // lowpasses at 0.04 in series darken the noise, and the × 6 restores the level
                // they take away.
                for (int i = 0; i < len; i++)
                {
                    double w = rng.NextDouble() * 2 - 1;
                    lp += (w - lp) * 0.04;
                    lp2 += (lp - lp2) * 0.04;
                    double t = i / (double)Rate;
                    // The swell runs between 0.1 and 1.0 once per breathSeconds.
                    double swell = 0.55 + 0.45 * Math.Sin(2 * Math.PI * t / breathSeconds);
                    buf[i] += (float)(lp2 * 6 * swell * amp);
                }
            }
            public float[] Finish(float gain)
            {
                // The 0.001 floor keeps a silent buffer from dividing by zero.
                float peak = 0.001f;
                for (int i = 0; i < len; i++) peak = Math.Max(peak, Math.Abs(buf[i]));
                // Normalises to the peak, then soft-clips with tanh: the loudest sample ends at
                // tanh(1.2) × gain, about 0.58 for gain 0.70.
                for (int i = 0; i < len; i++) buf[i] = (float)Math.Tanh(buf[i] / peak * 1.2) * gain;
                return buf;
            }
        }

        static float[] Render(string zone)
        {
            switch (zone)
            {
                case "slum": return Slum();
                case "town": return Town();
                case "wilds": return Wilds();
                case "deep": return Deep();
                case "water": return Water();
                case "dwarf": return Dwarf();
                // Any unknown name, "dungeon" included, renders the dungeon score.
                default: return Dungeon();
            }
        }

        // Every score is a loop of whole bars of four beats at the given tempo.
        static R Bars(int bars, double bpm, int seed, out double beat)
        {
            // Loop length is bars × 4 × 60 / bpm seconds: 8 bars at 54 bpm is about 35.6 s,
            // 568,888 samples at 16 kHz.
            beat = 60.0 / bpm;
            return new R(bars * 4 * beat, seed);
        }

        // --- The Slum: a slow drone with thumps on beats one and three and
        // a stray plucked note every other bar. 54 bpm.
        static float[] Slum()
        {
            double beat; var r = Bars(8, 54, 71, out beat);
            double bar = 4 * beat;
            int[] voices = { 74, 77, 69, 72, 62, 65 };
            for (int b = 0; b < 8; b++)
            {
                double t0 = b * bar;
                r.Tone(t0, bar, 38, 0.30, 6, 0.8, 0.8, 0.5);      // drone
                // Upper voice alternating 51 on even bars and 50 on odd bars.
                r.Tone(t0, bar, 39 + (b % 2 == 0 ? 0 : -1) + 12, 0.07, 4, 1.4, 1.2, 0.9);
                r.Tone(t0, bar, 45, 0.10, 4, 1.0, 1.0, 0.7);
                // Thump on beats one and three.
                for (int k = 0; k < 4; k += 2) r.Thump(t0 + k * beat, k == 0 ? 0.30 : 0.18, 52);
                // Plucked note on a random beat of every other bar.
                if (b % 2 == 1) r.Ping(t0 + beat * (1 + r.rng.Next(3)), voices[r.rng.Next(voices.Length)], 0.10, 1.4, 3);
            }
            r.Wind(0.05, 9);
            return r.Finish(0.70f);
        }

        // --- The Town: four plain chord shapes, twice round, with a bass
        // note and a plucked arpeggio over each. 84 bpm.
        static float[] Town()
        {
            double beat; var r = Bars(8, 84, 72, out beat);
            double bar = 4 * beat;
            int[][] shapes = { new[] { 48, 52, 55 }, new[] { 45, 48, 52 }, // C / Am
                               new[] { 41, 45, 48 }, new[] { 43, 47, 50 } }; // F / G
            for (int b = 0; b < 8; b++)                            // 8 bars: two laps of the four shapes
            {
                var shape = shapes[b % 4];
                double t0 = b * bar;
                foreach (int m in shape) r.Tone(t0, bar, m, 0.11, 3, 0.25, 0.3, 0.2);
                r.Tone(t0, bar, shape[0] - 12, 0.16, 4, 0.10, 0.3, 0.1);
                for (int k = 0; k < 8; k++)
                {
                    // Offsetting the melody index by b starts each bar's arpeggio one step later
                    // than the bar before.
                    int m = shape[0] + 12 + melody[(k + b) % melody.Length];
                    // On odd bars the fourth and eighth eighth-notes drop out.
                    if (k % 4 == 3 && b % 2 == 1) continue;   // the rest
                    r.Ping(t0 + k * beat * 0.5, m, k % 2 == 0 ? 0.13 : 0.08, 5, 3);
                }
            }
            return r.Finish(0.70f);
        }

        // Arpeggio steps above the chord root, an octave up.
        static readonly int[] melody = { 0, 2, 4, 7, 9, 12, 9, 7 };

        // --- The Wilds: drones over eight chords and a slow melodic phrase
        // across all eight bars. 66 bpm.
        static float[] Wilds()
        {
            double beat; var r = Bars(8, 66, 73, out beat);
            double bar = 4 * beat;
            int[][] chords = { new[] { 38, 45 }, new[] { 36, 43 }, // Dsus-ish / C
                               new[] { 34, 41 }, new[] { 36, 43 }, // Bb / C
                               new[] { 38, 45 }, new[] { 41, 48 }, // Dsus / F
                               new[] { 36, 43 }, new[] { 38, 45 } };// C / Dsus
            for (int b = 0; b < 8; b++)
            {
                double t0 = b * bar;
                foreach (int m in chords[b])
                {
                    r.Tone(t0, bar, m, 0.20, 5, 0.9, 0.9, 0.5);
                    r.Tone(t0, bar, m + 12, 0.08, 3, 1.2, 1.0, 0.8);
                }
            }
            // Phrase rows: bar, beat, note, length in beats.
            int[,] phrase = {
                {0,0,74,3},{0,3,72,1},{1,0,69,4},{2,0,70,3},{2,3,72,1},{3,0,67,4},
                {4,0,74,2},{4,2,77,2},{5,0,76,3},{5,3,74,1},{6,0,72,2},{6,2,69,2},{7,0,74,4}};
            // Each note sounds for 92% of its length so repeated pitches stay apart. A row with
            // bar 8 or more would wrap onto the start of the loop.
            for (int i = 0; i < phrase.GetLength(0); i++)
                r.Tone(phrase[i, 0] * bar + phrase[i, 1] * beat, phrase[i, 3] * beat * 0.92, phrase[i, 2], 0.11, 2, 0.12, 0.25, 2.0);
            r.Wind(0.07, 11);
            return r.Finish(0.70f);
        }

        // --- The Dungeon: a low drone, a door thump now and then and a
        // distant bell struck three times, fading. 48 bpm.
        static float[] Dungeon()
        {
            double beat; var r = Bars(8, 48, 74, out beat);
            double bar = 4 * beat;
            for (int b = 0; b < 8; b++)
            {
                double t0 = b * bar;
                r.Tone(t0, bar, 28, 0.34, 5, 1.2, 1.2, 0.3);       // the low drone
                r.Tone(t0, bar, 40, 0.10, 4, 1.5, 1.2, 0.5);
                if (b % 2 == 1) r.Tone(t0 + beat, bar - beat, 34, 0.09, 3, 1.8, 1.4, 0.8);
                // Bars 0, 3 and 6; across the loop join the next door comes two bars after bar 6.
                if (b % 3 == 0) r.Thump(t0 + 3 * beat, 0.22, 46); // somewhere, a door
                if (b % 2 == 0)                                    // distant bell
                {
                    // The bell lands between half a beat and three and a half beats into the bar.
                    double t = t0 + beat * (0.5 + r.rng.NextDouble() * 3);
                    var bell = 86;
                    // Each repeat comes 0.28 s later at half the level.
                    r.Ping(t, bell, 0.10, 6, 2); r.Ping(t + 0.28, bell, 0.05, 6, 2); r.Ping(t + 0.56, bell, 0.025, 6, 2);
                }
            }
            return r.Finish(0.70f);
        }

        // --- The Deep: sparse and bass-heavy, a drifting upper cluster over
        // paired thumps. 60 bpm.
        static float[] Deep()
        {
            double beat; var r = Bars(8, 60, 75, out beat);
            double bar = 4 * beat;
            int[] chord = { 0, 1, 0, 3, 0, 1, 0, -1 };            // per-bar shift of the upper voices
            for (int b = 0; b < 8; b++)
            {
                double t0 = b * bar;
                r.Tone(t0, bar, 24, 0.38, 4, 1.4, 1.4, 0.2);       // low root
                r.Tone(t0, bar, 36, 0.14, 5, 1.6, 1.4, 0.4);       // root an octave up
                r.Tone(t0, bar, 51 + chord[b], 0.08, 3, 1.5, 1.5, 1.0); // upper voices
                r.Tone(t0, bar, 54 + chord[b], 0.07, 3, 1.6, 1.5, 1.2);
                r.Tone(t0, bar, 58, 0.06, 3, 1.8, 1.5, 1.4);
                // Each thump on beats one and three is followed 0.28 beat later by a softer, lower
                // one.
                for (int k = 0; k < 4; k += 2) { r.Thump(t0 + k * beat, 0.34, 48); r.Thump(t0 + k * beat + beat * 0.28, 0.24, 44); }
            }
            r.Wind(0.06, 7);
            return r.Finish(0.75f);
        }

        // --- The Water: a drone and random single plucked notes from a
        // whole-tone set. 50 bpm.
        static float[] Water()
        {
            double beat; var r = Bars(8, 50, 76, out beat);
            double bar = 4 * beat;
            int[] pent = { 0, 2, 4, 6, 8, 10 };
            for (int b = 0; b < 8; b++)
            {
                double t0 = b * bar;
                r.Tone(t0, bar, 36, 0.20, 3, 1.4, 1.3, 0.4);       // root
                r.Tone(t0, bar, 43, 0.12, 3, 1.5, 1.3, 0.5);       // fifth
                for (int k = 0; k < 6; k++)
                {
                    // A missed 60% chance draws nothing more, so the random sequence depends on
                    // every earlier outcome; about 3.6 notes per bar on average. Starts stay at
                    // least 0.5 s before the bar ends, and half the notes go an octave up.
                    if (r.rng.NextDouble() < 0.6)
                        r.Ping(t0 + r.rng.NextDouble() * (bar - 0.5), 72 + pent[r.rng.Next(6)] + 12 * r.rng.Next(2), 0.09, 1.6, 3, 0.7);
                }
            }
            r.Wind(0.04, 8);
            return r.Finish(0.70f);
        }

        // --- The Dwarf Tunnel: an anvil march over an organ drone, thumps
        // on beats one and three, anvils on two and four. 72 bpm.
        static float[] Dwarf()
        {
            double beat; var r = Bars(8, 72, 77, out beat);
            double bar = 4 * beat;
            int[] roots = { 31, 31, 34, 34, 36, 36, 29, 31 };      // G G Bb Bb C C F G
            for (int b = 0; b < 8; b++)
            {
                double t0 = b * bar;
                r.Tone(t0, bar, roots[b], 0.30, 7, 0.4, 0.4, 0.5);  // root
                r.Tone(t0, bar, roots[b] + 7, 0.20, 6, 0.4, 0.4, 0.5);
                r.Tone(t0, bar, roots[b] + 12, 0.12, 5, 0.5, 0.4, 0.6);
                r.Thump(t0 + 0 * beat, 0.50, 60);                  // downbeat hammer
                r.Thump(t0 + 2 * beat, 0.35, 60);                  // backbeat
                r.Anvil(t0 + 1 * beat, 0.22);
                r.Anvil(t0 + 3 * beat, 0.18);                      // off-beat anvils drive the march
                // Odd bars add a light extra anvil half a beat after beat four.
                if (b % 2 == 1) r.Anvil(t0 + 3.5 * beat, 0.10);
            }
            return r.Finish(0.70f);
        }
    }
}
