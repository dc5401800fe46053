/*
 * Describes each sky as a picture key, a skybox material path and lighting colours, with graded
 * variants made by copying. A SkyProgram loops through SkySteps, holding each sky and then
 * dissolving into the next, and At turns a clock time into the two skies and a dissolve fraction.
 * Skies holds the preset skies, picks a programme for each place from its id and look, and caches
 * loaded pictures, skybox copies and the single blend material. Keep trims the picture cache to
 * one programme's keys, and SkySpin turns whatever skybox is current.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DragonWars
{
    /// <summary>
    /// A sky's picture, skybox material and light settings; tint and exposure grade it, and the
    /// defaults of white and 1 leave the colours as given.
    /// </summary>
    public class SkyDef
    {
        /// <summary>Resources path of the skybox material. Empty for a colour sky.</summary>
        public string material;

        /// <summary>Base name of the picture under Resources/DragonWars/sky.</summary>
        public string key;
        /// <summary>
        /// The constructor never sets tint, exposure or stars, so only With, an object initializer
        /// or direct assignment changes them.
        /// </summary>
        public Color tint = Color.white;
        public float exposure = 1f;

        public Color horizon;
        public Color ambient;
        public Color sunColor;
        public float sunElevation;
        public float sunYaw;
        public float sunIntensity;
        /// <summary>
        /// Set only through object initializers (Night, Planet, Orbit); With copies it, so Moonlit,
        /// PlanetLit and OrbitLit keep their stars.
        /// </summary>
        public bool stars;

        public SkyDef(string key, string material, Color horizon, Color ambient, Color sunColor,
                      float sunElevation, float sunYaw, float sunIntensity)
        {
            this.key = key;
            this.material = material;
            this.horizon = horizon;
            this.ambient = ambient;
            this.sunColor = sunColor;
            this.sunElevation = sunElevation;
            this.sunYaw = sunYaw;
            this.sunIntensity = sunIntensity;
        }

        /// <summary>The horizon and ambient colours graded by the tint and exposure.</summary>
        public Color ShownHorizon { get { return Shown(horizon); } }
        public Color ShownAmbient { get { return Shown(ambient); } }

        /// <summary>The tint scaled by the exposure.</summary>
        public Color Gain
        {
            // Unlike Shown, nothing is clamped. For Day, the tint (1.12, 1.12, 1.18) times 1.5
            // gives (1.68, 1.68, 1.77), well above 1.
            get { return new Color(tint.r * exposure, tint.g * exposure, tint.b * exposure); }
        }

        /// <summary>
        /// Multiplies each channel by tint and exposure, clamps to 0..1 and forces alpha to 1. For
        /// Day's horizon, red 0.588 × 1.12 × 1.5 ≈ 0.988, and blue 0.945 × 1.18 × 1.5 ≈ 1.67 is
        /// clamped to 1.
        /// </summary>
        private Color Shown(Color c)
        {
            return new Color(Mathf.Clamp01(c.r * tint.r * exposure),
                             Mathf.Clamp01(c.g * tint.g * exposure),
                             Mathf.Clamp01(c.b * tint.b * exposure), 1f);
        }

        /// <summary>A copy of this sky with its picture and the directional light graded. A
        /// negative intensity, no colour or an elevation of -900 or below leaves that one as it was.</summary>
        public SkyDef With(Color tint, float exposure, float sunIntensity = -1f,
                           Color? sunColor = null, float sunElevation = -999f)
        {
            // All fields are value types or strings, so the shallow copy can be graded without
            // touching the original.
            SkyDef s = (SkyDef)MemberwiseClone();
            s.tint = tint;
            s.exposure = exposure;
            // The -1 default means keep; zero is accepted and turns the light off.
            if (sunIntensity >= 0f) s.sunIntensity = sunIntensity;
            if (sunColor.HasValue) s.sunColor = sunColor.Value;
            // PitStorm passes -999 on purpose, so it keeps BlueSunset's elevation of 12.
            if (sunElevation > -900f) s.sunElevation = sunElevation;
            return s;
        }
    }

    /// <summary>One leg of a place's sky programme: the sky it holds, how long it holds it,
    /// and how long it takes to dissolve into the next one.</summary>
    public class SkyStep
    {
        public SkyDef sky;
        /// <summary>Seconds held still.</summary>
        public float hold;

        /// <summary>Seconds spent dissolving into what comes next.</summary>
        public float fade;

        public SkyStep(SkyDef sky, float hold, float fade)
        {
            this.sky = sky;
            this.hold = hold;
            this.fade = fade;
        }
    }

    /// <summary>A place's sky as time passes, looping through its steps.</summary>
    public class SkyProgram
    {
        /// <summary>
        /// Must hold at least one step, because First and the fallback in At read steps[0] and
        /// throw on an empty array.
        /// </summary>
        public SkyStep[] steps;
        public float stormGap;
        /// <summary>
        /// The constructor always overwrites this default; stormPower keeps 1 unless it is assigned
        /// elsewhere.
        /// </summary>
        public float turn = 0.25f;
        public float stormPower = 1f;

        public SkyProgram(float turn, float stormGap, params SkyStep[] steps)
        {
            this.turn = turn;
            this.stormGap = stormGap;
            this.steps = steps;
        }

        public SkyDef First { get { return steps[0].sky; } }

        /// <summary>How long it takes to run round once.</summary>
        public float Length
        {
            get
            {
                float t = 0f;
                // Each step adds its hold and its fade. Place 70 gives 350 + 190 + 150 = 690
                // seconds.
                foreach (SkyStep st in steps) t += st.hold + st.fade;
                return t;
            }
        }

        /// <summary>The sky at a moment in seconds, the sky that follows it, and how far the
        /// dissolve towards that one has gone. The clock wraps.</summary>
        public void At(float seconds, out SkyDef a, out SkyDef b, out float f)
        {
            float total = Length;
            // When the total is 0, t becomes 0. A negative time gives a negative remainder, which
            // falls inside the first hold and returns the first sky.
            float t = total > 0f ? seconds % total : 0f;

            for (int i = 0; i < steps.Length; i++)
            {
                SkyStep st = steps[i];
                if (t < st.hold) { a = b = st.sky; f = 0f; return; }
                t -= st.hold;

                // A programme with a single step never dissolves. Its fade time falls through to
                // the fallback, which shows the same sky still.
                if (t < st.fade && steps.Length > 1)
                {
                    a = st.sky;
                    // The last step dissolves into step 0, so the loop has no seam.
                    b = steps[(i + 1) % steps.Length].sky;
                    float x = t / st.fade;
                    // Smoothstep eases the dissolve at both ends. For place 70 at 320 s, t is 20
                    // into Day's 50 s fade, so x = 0.4 and f = 0.16 × 2.2 = 0.352.
                    f = x * x * (3f - 2f * x);
                    return;
                }
                t -= st.fade;
            }
            // Reached when every duration is zero, in a single step's fade, or through float
            // rounding at the very end of the loop.
            a = b = steps[0].sky;
            f = 0f;
        }
    }

    public static class Skies
    {
        private static Material blendMat;

        public static Color BaseFog;
        public static Color BaseAmbient;
        public static float FogMix = 0.85f;
        public static float AmbientMix = 0.65f;

        public static readonly SkyDef Day = new SkyDef("bluesunset",
            "DragonWars/skies/epic_bluesunset/Epic_BlueSunset",
            new Color(0.588f, 0.792f, 0.945f), new Color(0.50f, 0.56f, 0.64f),
            new Color(1f, 0.93f, 0.78f), 24f, 179f, 0.85f).With(new Color(1.12f, 1.12f, 1.18f), 1.5f);

        public static readonly SkyDef BlueSunset = new SkyDef("bluesunset",
            "DragonWars/skies/epic_bluesunset/Epic_BlueSunset",
            new Color(0.451f, 0.522f, 0.635f), new Color(0.40f, 0.45f, 0.58f),
            new Color(1.00f, 0.72f, 0.50f), 12f, 179f, 0.80f);

        public static readonly SkyDef ColdSunset = new SkyDef("coldsunset", "DragonWars/skies/cold_sunset/Cold Sunset",
            new Color(0.643f, 0.655f, 0.682f), new Color(0.45f, 0.47f, 0.52f),
            new Color(1.00f, 0.75f, 0.58f), 15f, 179f, 0.75f);

        public static readonly SkyDef Pink = new SkyDef("pink", "DragonWars/skies/epic_pink/Epic_GloriousPink",
            new Color(0.706f, 0.635f, 0.737f), new Color(0.50f, 0.46f, 0.55f),
            new Color(1.00f, 0.80f, 0.85f), 12f, 182f, 0.75f);

        public static readonly SkyDef Overcast = new SkyDef("overcast", "DragonWars/skies/overcast/AllSky_Overcast4_Low",
            new Color(0.671f, 0.659f, 0.647f), new Color(0.50f, 0.50f, 0.50f),
            new Color(0.85f, 0.87f, 0.90f), 55f, 151f, 0.50f);

        public static readonly SkyDef Night = new SkyDef("night", "DragonWars/skies/night/AllSky_Night_MoonBurst Equirect",
            new Color(0.09f, 0.118f, 0.149f), new Color(0.17f, 0.20f, 0.30f),
            new Color(0.60f, 0.70f, 1.00f), 22f, 271f, 0.6f) { stars = true };

        /// <summary>
        /// The null material makes Load return null, but the key still names a picture, so
        /// Available can still report a picture sky.
        /// </summary>
        public static readonly SkyDef DeepDusk = new SkyDef("deepdusk", null,
            new Color(0.157f, 0.118f, 0.149f), new Color(0.131f, 0.098f, 0.132f),
            new Color(1.00f, 0.50f, 0.30f), 8f, 271f, 0.6f);

        public static readonly SkyDef Planet = new SkyDef("planet", null,
            new Color(0.286f, 0.227f, 0.212f), new Color(0.18f, 0.187f, 0.227f),
            new Color(1.00f, 0.85f, 0.70f), 10f, 269f, 0.65f) { stars = true };

        public static readonly SkyDef Orbit = new SkyDef("orbit", null,
            new Color(0.125f, 0.118f, 0.125f), new Color(0.20f, 0.20f, 0.24f),
            new Color(1.00f, 0.95f, 0.90f), 30f, 345f, 0.6f) { stars = true };

        // --- the places --------------------------------------------------------------

        private static readonly SkyDef Ember = DeepDusk.With(new Color(1.10f, 0.72f, 0.55f), 2.1f,
            0.5f, new Color(1f, 0.44f, 0.22f), 7f);

        /// <summary>
        /// Place skies are graded copies of the presets above, with the sun's intensity, colour and
        /// elevation overridden.
        /// </summary>
        private static readonly SkyDef Smog = Overcast.With(new Color(0.95f, 0.82f, 0.56f), 0.72f, 0.42f,
            new Color(0.95f, 0.66f, 0.40f), 20f);

        private static readonly SkyDef PitStorm = BlueSunset.With(new Color(0.95f, 0.42f, 0.34f), 0.72f, 0.32f,
            new Color(1f, 0.50f, 0.32f), -999f);

        private static readonly SkyDef Moonlit = Night.With(new Color(1.10f, 1.10f, 1.20f), 1.5f);

        private static readonly SkyDef BloodMoon = DeepDusk.With(new Color(1.15f, 0.70f, 0.65f), 2.3f,
            0.5f, new Color(1f, 0.40f, 0.30f), 14f);

        private static readonly SkyDef OrbitLit = Orbit.With(Color.white, 1.6f);
        private static readonly SkyDef PlanetLit = Planet.With(Color.white, 1.5f);

        /// <summary>
        /// Shorthand for a step. The fade defaults to 50 seconds, but every call below passes its
        /// own.
        /// </summary>
        private static SkyStep S(SkyDef d, float hold, float fade = 50f)
        {
            return new SkyStep(d, hold, fade);
        }

        /// <summary>The sky programme of a place, or null for an indoor one.</summary>
        public static SkyProgram ProgramFor(DungeonBuilder.Look look, int id)
        {
            // These two ids are handled before the indoor test, so Indoor is never consulted for
            // them.
            if (id == 9001) return new SkyProgram(0.3f, 7f, S(PitStorm, 3000f, 20f), S(Smog, 100f, 30f));
            if (id == 9002) return new SkyProgram(0.12f, 0f, S(BlueSunset, 3000f, 20f), S(Pink, 100f, 60f));
            // Callers must expect null, as Pick does.
            if (DungeonBuilder.Indoor(id)) return null;

            // Ids that share a case share one programme. Each call builds new programme objects,
            // while the SkyDefs in them are the shared static presets.
            switch (id)
            {
                case 70:
                    return new SkyProgram(0.25f, 0f, S(Day, 300f, 50f), S(BlueSunset, 130f, 60f), S(ColdSunset, 90f, 60f));
                case 71:
                    return new SkyProgram(0.2f, 24f, S(Ember, 240f, 70f), S(Smog, 130f, 60f));
                case 79:
                    return new SkyProgram(0.2f, 0f, S(Overcast, 240f, 50f), S(Smog, 160f, 60f), S(Ember, 90f, 60f));
                case 72:
                case 94:
                case 107:
                    return new SkyProgram(0.2f, 0f, S(Overcast, 240f, 50f), S(ColdSunset, 90f, 60f));
                case 74:
                    return new SkyProgram(0.15f, 0f, S(ColdSunset, 200f, 60f), S(PlanetLit, 80f, 70f));
                case 75:
                case 85:
                    return new SkyProgram(0.2f, 0f, S(Overcast, 200f, 50f), S(BloodMoon, 90f, 60f));
                case 77:
                    return new SkyProgram(0.25f, 0f, S(BlueSunset, 240f, 50f), S(Pink, 90f, 60f));
                case 80:
                case 96:
                case 98:
                    return new SkyProgram(0.25f, 0f, S(BlueSunset, 200f, 50f), S(Pink, 90f, 60f), S(ColdSunset, 60f, 60f));
                case 99:
                    return new SkyProgram(0.25f, 0f, S(BlueSunset, 220f, 50f), S(Overcast, 80f, 60f));
                case 82:
                case 83:
                    return new SkyProgram(0.12f, 0f, S(PlanetLit, 200f, 80f), S(OrbitLit, 120f, 80f));
                case 84:
                    return new SkyProgram(0.1f, 70f, S(Moonlit, 260f, 70f), S(BloodMoon, 90f, 60f));
                case 91:
                    return new SkyProgram(0.2f, 0f, S(BlueSunset, 200f, 50f), S(Overcast, 70f, 60f));
                case 93:
                    return new SkyProgram(0.15f, 0f, S(Pink, 200f, 60f), S(Moonlit, 90f, 70f));
                case 102:
                    return new SkyProgram(0.2f, 0f, S(ColdSunset, 170f, 60f), S(Pink, 80f, 60f));
                default:
                    // Any id not listed falls back on its look. Bridge and Ruins get their own
                    // programmes, and every other look gets Day then BlueSunset.
                    if (look == DungeonBuilder.Look.Bridge)
                        return new SkyProgram(0.25f, 0f, S(Day, 300f, 50f), S(BlueSunset, 100f, 60f));
                    if (look == DungeonBuilder.Look.Ruins)
                        return new SkyProgram(0.2f, 0f, S(Overcast, 240f, 50f), S(ColdSunset, 80f, 60f));
                    return new SkyProgram(0.25f, 0f, S(Day, 300f, 50f), S(BlueSunset, 110f, 60f));
            }
        }

        public static SkyDef Pick(DungeonBuilder.Look look, int id)
        {
            // Builds the whole programme only to return its first sky.
            SkyProgram p = ProgramFor(look, id);
            return p == null ? null : p.First;
        }

        /// <summary>
        /// Loaded pictures by key. Entries stay until Keep removes them.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> pictures = new Dictionary<string, Texture2D>();

        /// <summary>The texture with that name under Resources/DragonWars/sky, loaded once.</summary>
        public static Texture2D Picture(string key)
        {
            if (string.IsNullOrEmpty(key)) return null;
            Texture2D t;
            // A cached texture that Unity has since destroyed compares equal to null, so it is
            // loaded again.
            if (pictures.TryGetValue(key, out t) && t != null) return t;

            // A failed load is not cached, so it is tried again on every call.
            try { t = Resources.Load<Texture2D>("DragonWars/sky/" + key); }
            catch (System.Exception) { t = null; }
            if (t != null)
            {
                // U repeats so the picture wraps around horizontally, while V is clamped so the
                // top and bottom edges do not bleed into each other.
                t.wrapModeU = TextureWrapMode.Repeat;
                t.wrapModeV = TextureWrapMode.Clamp;
                pictures[key] = t;
            }
            return t;
        }

        /// <summary>The material that draws two pictures dissolving into each other, made once.
        /// Null when its shader is missing.</summary>
        public static Material BlendMaterial()
        {
            // While the shader is missing nothing is stored, so Shader.Find runs again on each
            // call.
            if (blendMat != null) return blendMat;

            Shader sh = null;
            try { sh = Shader.Find("DragonWars/SkyBlend"); } catch (System.Exception) { }
            if (sh == null) return null;

            blendMat = new Material(sh) { name = "SkyBlend" };
            return blendMat;
        }

        /// <summary>True when a sky can be drawn as a picture rather than a colour.</summary>
        public static bool Available(SkyDef d)
        {
            // Also loads and caches the picture as a side effect, and creates the blend material
            // the first time.
            return d != null && !string.IsNullOrEmpty(d.key)
                && BlendMaterial() != null && Picture(d.key) != null;
        }

        /// <summary>Let go of every picture this programme does not ask for. Passing null
        /// keeps nothing.</summary>
        public static void Keep(SkyProgram p)
        {
            HashSet<string> keep = new HashSet<string>();
            // Only keys are collected. A null key is allowed in the set and matches no cache
            // entry.
            if (p != null) foreach (SkyStep st in p.steps) keep.Add(st.sky.key);

            // Keys are gathered first, because removing entries while enumerating the dictionary
            // would throw.
            var drop = new List<string>();
            foreach (KeyValuePair<string, Texture2D> kv in pictures)
                if (!keep.Contains(kv.Key)) drop.Add(kv.Key);
            foreach (string key in drop)
            {
                // The asset is unloaded before its entry goes, and a later Picture call loads it
                // again. Skybox copies in the other cache are never trimmed.
                if (pictures[key] != null) Resources.UnloadAsset(pictures[key]);
                pictures.Remove(key);
            }
        }

        /// <summary>Make the next draw this sky's own still picture, not a dissolve
        /// from whichever picture it held last.</summary>
        public static void Prime(SkyDef d)
        {
            Material m = BlendMaterial();
            if (m == null || d == null) return;

            // This may be null for a missing picture, in which case both slots are cleared.
            Texture2D t = Picture(d.key);
            m.SetTexture("_TexA", t);
            m.SetTexture("_TexB", t);
            m.SetColor("_TintA", d.Gain);
            m.SetColor("_TintB", d.Gain);
            // Both slots hold the same texture and tint, so the blend value cannot show a change.
            // Flash and rotation are also reset.
            m.SetFloat("_Blend", 0f);
            m.SetFloat("_Flash", 0f);
            m.SetFloat("_Rotation", 0f);
        }

        /// <summary>A renderable copy of a skybox material, made once per distinct material
        /// and kept.</summary>
        private static Dictionary<string, Material> copies = new Dictionary<string, Material>();

        public static Material Load(SkyDef def)
        {
            if (def == null || string.IsNullOrEmpty(def.material)) return null;

            Material copy;
            // The cache is keyed by material path, so Day and BlueSunset share one copy, and their
            // different grading has to be applied by the caller.
            if (copies.TryGetValue(def.material, out copy) && copy != null) return copy;

            try
            {
                Material src = Resources.Load<Material>(def.material);
                if (src == null) return null;
                // Working on a new instance means later property changes, such as rotation, land
                // on the copy and not on the loaded asset.
                copy = new Material(src) { name = src.name + " (copy)" };
                copies[def.material] = copy;
                return copy;
            }
            catch (System.Exception) { return null; }
        }
    }

    /// <summary>Turns the skybox slowly as time passes.</summary>
    public class SkySpin : MonoBehaviour
    {
        void Update()
        {
            Material ours = RenderSettings.skybox;
            if (ours != null && ours.HasProperty("_Rotation"))
                ours.SetFloat("_Rotation", Time.time * 0.7f % 360f);
        }
    }
}
