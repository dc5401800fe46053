/*
 * Holds static tuning values for NPC limb poses and reads them once from a plain text file. Every
 * field starts at its default, and Load overwrites only the fields whose keys appear in the file.
 * The loaded flag is set before any reading, so later calls do nothing even if the file was
 * missing, unreadable or has changed since.
 */
using System;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace DragonWars
{
    /// Fine per-bone tuning knobs for NPC arm frames, no editor needed: edit
    /// hand_tune.txt and re-enter the map. Absent keys keep their defaults.
    public static class HandTune
    {
        public static float Fingers = 0.5f, TStretch = 0.55f, TSpread = 0.55f, FSpread = 0f;
        public static float ArmDown = -0.55f, ArmFront = -0.15f, Forearm = 0.95f;
        public static float SwingAmp = 0.3f, SwingBend = 0.2f, ArmTwist = 0f, FTwist = 0f, HandDown = 0f;
        public static float Knee = 0.9f, LegFront = 0.3f, LegOut = 0f;
        /// <summary>
        /// Set on the first Load call whether or not the file exists or parses, so values are never
        /// re-read during a run.
        /// </summary>
        static bool loaded;

        public static void Load()
        {
            if (loaded) return;
            loaded = true;
            try
            {
                // The file is looked for one folder above Application.dataPath, not inside it;
                // without it every default stands.
                string p = Path.Combine(Application.dataPath, "..", "hand_tune.txt");
                if (!File.Exists(p)) return;
                foreach (string line in File.ReadAllLines(p))
                {
                    // Splits on single spaces, so "knee 1.2" gives key "knee" and value 1.2. Two
                    // spaces leave an empty second token, which fails to parse, and the line is
                    // skipped. Tokens after the number are ignored. The invariant culture means a
                    // dot is always the decimal mark.
                    var t = line.Split(' ');
                    if (t.Length < 2 ||
                        !float.TryParse(t[1], NumberStyles.Float,
                            CultureInfo.InvariantCulture, out float v)) continue;
                    // Keys must match exactly in lower case, unknown keys are ignored, and a key
                    // given twice keeps the later line's value.
                    switch (t[0])
                    {
                        case "fingers": Fingers = v; break;
                        case "tstretch": TStretch = v; break;
                        case "tspread": TSpread = v; break;
                        case "fspread": FSpread = v; break;
                        case "armdown": ArmDown = v; break;
                        case "armfront": ArmFront = v; break;
                        case "forearm": Forearm = v; break;
                        case "handdown": HandDown = v; break;
                        case "knee": Knee = v; break;
                        case "swingamp": SwingAmp = v; break;
                        case "swingbend": SwingBend = v; break;
                        case "armtwist": ArmTwist = v; break;
                        case "ftwist": FTwist = v; break;
                        case "legfront": LegFront = v; break;
                        case "legout": LegOut = v; break;
                    }
                }
            }
            catch { }
        }
    }
}
