using System;
using UnityEngine;

namespace DragonWars {
//Generated at runtime: a looping war theme. Low voices over
//open fifths, a slow driving beat, a flute above.
public static class WarScore {
 const int Rate = 22050;
 const double Beat = 0.6;
 static float[] buf;
 static int len;
 static System.Random rng;
 /// <summary>
 /// MIDI 69 is 440 Hz, so note 38 is about 73.4 Hz.
 /// </summary>
 static double Hz(int midi) => 440 * Math.Pow(2, (midi - 69) / 12.0);
 //harmonic voice or flute with soft attack/release, writes wrap around so the loop is seamless
 static void Tone(double t0, double dur, int midi, double amp, int harm, double attack, double release, double vib) {
  double f = Hz(midi);
  int s0 = (int)(t0 * Rate);
  int n = (int)((dur + release) * Rate);
  for (int i = 0; i < n; i++) {
   double t = i / (double)Rate;
   // Linear attack, hold until dur, then linear release. attack must be above zero.
   double env = Math.Min(1, t / attack) * (t < dur ? 1 : Math.Max(0, 1 - (t - dur) / release));
   // Vibrato at 5.2 Hz with a depth of vib*0.25 radians.
   double ph = 2 * Math.PI * f * t + vib * Math.Sin(2 * Math.PI * 5.2 * t) * 0.25;
   double v = 0;
   for (int h = 1; h <= harm; h++) v += Math.Sin(ph * h) / h;
   // Wrapping modulo len folds tails that run past the end back to the start.
   buf[(s0 + i) % len] += (float)(v * env * amp);
  }
 }
 //low tom: pitch falls as it decays, a burst of noise on the attack for the hit
 static void Drum(double t0, double amp, double f0) {
  int s0 = (int)(t0 * Rate), n = (int)(0.7 * Rate);
  double ph = 0;
  for (int i = 0; i < n; i++) {
   double t = i / (double)Rate;
   // The pitch glides from f0 down to half of f0, so 72 Hz falls to 36.
   double f = f0 * (0.5 + 0.5 * Math.Exp(-t * 14));
   ph += 2 * Math.PI * f / Rate;
   double v = Math.Sin(ph) * Math.Exp(-t * 6.5) + (rng.NextDouble() * 2 - 1) * Math.Exp(-t * 60) * 0.35;
   buf[(s0 + i) % len] += (float)(v * amp);
  }
 }
 //slow filtered noise swell hanging under a phrase, next = next - coef*prev is the filter
 static void Wash(double t0, double amp, double life) {
  int s0 = (int)(t0 * Rate), n = (int)(life * Rate);
  double prev = 0;
  for (int i = 0; i < n; i++) {
   double t = i / (double)Rate, w = rng.NextDouble() * 2 - 1, outp = w - prev;
   // The filter coefficient reuses Beat (0.6), so changing the tempo also changes the wash colour.
   prev = w * Beat;
   // By the end of life the swell has decayed to e^-3, about 5%.
   buf[(s0 + i) % len] += (float)(outp * Math.Exp(-t * (3 / life)) * amp);
  }
 }
 public static AudioClip Build() {
  // 8 bars * 4 beats * 0.6 s = 19.2 s, or 423360 samples. This must match bar and Beat or the loop
  // drifts.
  len = 8 * 4 * 6 * Rate / 10; //eight bars of four beats, one loop
  buf = new float[len];
  // A fixed seed makes the noise identical on every build.
  rng = new System.Random(1117);
  int[] bass = { 38, 38, 34, 34, 31, 31, 33, 33 }; //two low voices drone an octave apart
  int[] extra = { 3, 3, 4, 4, 3, 3, 4, 4 };        //a third above, bar to bar
  double bar = 2.4;
  for (int b = 0; b < 8; b++) {
   double t0 = b * bar;
   int root = bass[b];
   Tone(t0, bar, root, 0.3, 7, 0.35, 0.35, 0.8);
   // Beat (0.6) serves here as the vibrato depth, not a time.
   Tone(t0, bar, root + 12, 0.16, 6, 0.4, 0.35, Beat);
   Tone(t0, bar, root + 19, 0.12, 5, 0.5, 0.35, Beat);
   Tone(t0, bar, root + 24 + extra[b], 0.07, 3, 0.8, 0.4, 1.2);
   Tone(t0, bar, root + 31, 0.06, 3, 0.8, 0.4, 1.2);
   for (int k = 0; k < 4; k++) {
    double bt = t0 + k * Beat;
    //marching cadence: steady pulse, a second drum on the offbeats
    Drum(bt, k == 0 ? 1.0 : (k == 2 ? 0.8 : 0.55), 72);
    if (k == 1 || k == 3) Drum(bt + Beat / 2, 0.35, 96);
   }
   // From the third bar on, a rising four-hit roll starts at beat 3.5. It spills into the next
   // bar, and the last bar's roll wraps to the loop start.
   if (b >= 2) for (int q = 0; q < 4; q++) Drum(t0 + 3 * Beat + q * Beat / 4 + Beat / 2, 0.18 + q * 0.04, 110);
   if (b % 4 == 0) Wash(t0, 0.1, 1.6);
  }
  //flute phrase over all eight bars
  int[,] notes = { {0,0,62,1},{0,1,65,1},{0,2,69,2},{1,0,67,1},{1,1,65,1},{1,2,62,2},
                   {2,0,70,1},{2,1,69,1},{2,2,65,2},{3,0,62,2},{3,2,65,2},
                   {4,0,67,1},{4,1,70,1},{4,2,74,2},{5,0,72,1},{5,1,70,1},{5,2,67,2},{6,0,69,1},{6,1,73,1},{6,2,76,2},{7,0,74,1},{7,1,73,1},{7,2,69,2} };
  for (int i = 0; i < notes.GetLength(0); i++)
   Tone(notes[i, 0] * bar + notes[i, 1] * Beat, notes[i, 3] * Beat * 0.95, notes[i, 2], 0.2, 8, 0.03, 0.18, 1.5);
  // Starting above zero avoids dividing by zero on a silent buffer.
  float peak = 0.001f;
  for (int i = 0; i < len; i++) peak = Math.Max(peak, Math.Abs(buf[i]));
  // Normalise and soft-clip: the peak lands at tanh(1.4)*0.8, about 0.71.
  for (int i = 0; i < len; i++) buf[i] = (float)Math.Tanh(buf[i] / peak * 1.4) * 0.8f;
  var clip = AudioClip.Create("War score", len, 1, Rate, false);
  clip.SetData(buf, 0);
  buf = null;
  return clip;
 }
}
}
