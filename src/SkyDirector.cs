using UnityEngine;

namespace DragonWars
{
    /// <summary>
    /// Runs a place's sky programme: each frame it works out which two skies are showing and how
    /// far the dissolve between them has gone, and grades the blend skybox, the sun, fog, ambient
    /// light, the camera's clear colour and the hills to match. Also draws lightning flashes, on
    /// request and, in a stormy programme, on its own.
    /// </summary>
    public class SkyDirector : MonoBehaviour
    {
        /// <summary>The director of the sky on screen, or null indoors.</summary>
        public static SkyDirector Active;

        /// <summary>Options: lightning brightens the sky. Off, strikes show nothing.</summary>
        public static bool Flashes = true;

        /// <summary>The colour a flash washes the sky and the light towards.</summary>
        static readonly Color FlashColor = new Color(0.85f, 0.9f, 1f);

        /// <summary>Where the hills' colour sits between the horizon and this dark blue-grey,
        /// as Scenery tints them when it builds them.</summary>
        static readonly Color HillShade = new Color(0.18f, 0.24f, 0.28f);

        SkyProgram program;
        Light sun;
        Material hills;
        Camera cam;
        Material blend;

        /// <summary>Seconds into the programme; it wraps at the programme's length.</summary>
        float clock;

        /// <summary>Brightness of the flash now showing; it dies away in a fraction of a second.</summary>
        float flash;

        /// <summary>A strike that came while a flash was still bright, shown as a second flicker.</summary>
        float after;
        float afterIn;

        /// <summary>Seconds to the next strike of its own in a stormy programme.</summary>
        float stormIn;

        /// <summary>The horizon, ambient and flash wash as last applied to the shared fog and ambient.</summary>
        Color lastHorizon, lastAmbient;
        float lastWash;

        public SkyProgram Program { get { return program; } }

        public void Init(SkyProgram program, Light sun, Material hills, Camera cam)
        {
            this.program = program;
            this.sun = sun;
            this.hills = hills;
            this.cam = cam;
            blend = Skies.BlendMaterial();
            clock = 0f;
            stormIn = NextStorm();
            Baseline();
            Apply();
        }

        void OnEnable()
        {
            Active = this;
            // Coming back after a staged film, the place has set its fog for the first sky again.
            if (program != null) { flash = after = 0f; Baseline(); }
        }

        void OnDisable()
        {
            // A newer director may already have taken over.
            if (Active == this) Active = null;
        }

        /// <summary>Jumps the programme's clock to a moment in seconds.</summary>
        public void Seek(float t)
        {
            clock = t;
            Apply();
        }

        /// <summary>A lightning flash of the given brightness (1 is an ordinary strike).</summary>
        public void Strike(float power)
        {
            if (!Flashes) return;
            // A second strike on top of a bright flash comes as a flicker just after it.
            if (flash > 0.3f) { after = Mathf.Max(after, power); afterIn = 0.12f; return; }
            flash = Mathf.Max(flash, power);
        }

        void Update()
        {
            if (program == null) return;
            clock += Time.deltaTime;
            if (program.stormGap > 0f)
            {
                stormIn -= Time.deltaTime;
                if (stormIn <= 0f) { Strike(program.stormPower); stormIn = NextStorm(); }
            }
            // Flashes run on unscaled time, so a slowed scene still gets a quick flash.
            float dt = Time.unscaledDeltaTime;
            if (afterIn > 0f)
            {
                afterIn -= dt;
                if (afterIn <= 0f) { flash = Mathf.Max(flash, after); after = 0f; }
            }
            // 6 a second: a strike of 1 is gone in about a sixth of a second.
            flash = Mathf.MoveTowards(flash, 0f, dt * 6f);
            Apply();
        }

        /// <summary>The gap between strikes varies from half to one and a half times stormGap.</summary>
        float NextStorm()
        {
            return program == null ? 0f : program.stormGap * Random.Range(0.5f, 1.5f);
        }

        /// <summary>Takes the fog and ambient as they stand to be set for the programme's first
        /// sky, as DungeonBuilder and the staged skies set them.</summary>
        void Baseline()
        {
            lastHorizon = program.First.ShownHorizon;
            lastAmbient = program.First.ShownAmbient;
            lastWash = 0f;
        }

        /// <summary>A colour moved by a change, its alpha kept.</summary>
        static Color Shift(Color c, Color by)
        {
            return new Color(c.r + by.r, c.g + by.g, c.b + by.b, c.a);
        }

        /// <summary>Grades everything for the current moment of the programme.</summary>
        void Apply()
        {
            if (program == null || program.steps == null || program.steps.Length == 0) return;
            SkyDef a, b;
            float f;
            program.At(clock, out a, out b, out f);
            // How far the flash washes things towards white, full at a strike of 2.
            float k = Mathf.Clamp01(flash * 0.5f);

            if (blend != null)
            {
                blend.SetTexture("_TexA", Skies.Picture(a.key));
                blend.SetTexture("_TexB", Skies.Picture(b.key));
                blend.SetColor("_TintA", a.Gain);
                blend.SetColor("_TintB", b.Gain);
                blend.SetFloat("_Blend", f);
                blend.SetFloat("_Flash", flash);
                // turn is the sky's slow spin in degrees a second.
                blend.SetFloat("_Rotation", Mathf.Repeat(clock * program.turn, 360f));
            }

            Color horizon = Color.Lerp(a.ShownHorizon, b.ShownHorizon, f);
            Color ambient = Color.Lerp(a.ShownAmbient, b.ShownAmbient, f);
            // Fog, ambient and the clear colour are shared: the place (or a film staged under this
            // sky) sets them for the first sky, so only the change in the sky's part is added, at
            // the mixes DungeonBuilder uses, and whatever else they hold stays.
            Color fogBy = (horizon - lastHorizon) * Skies.FogMix + FlashColor * ((k - lastWash) * 0.6f);
            Color ambientBy = (ambient - lastAmbient) * Skies.AmbientMix + FlashColor * (k - lastWash);
            RenderSettings.fogColor = Shift(RenderSettings.fogColor, fogBy);
            RenderSettings.ambientLight = Shift(RenderSettings.ambientLight, ambientBy);
            if (cam != null) cam.backgroundColor = Shift(cam.backgroundColor, fogBy);
            lastHorizon = horizon;
            lastAmbient = ambient;
            lastWash = k;

            if (sun != null)
            {
                sun.color = Color.Lerp(Color.Lerp(a.sunColor, b.sunColor, f), FlashColor, k);
                sun.intensity = Mathf.Lerp(a.sunIntensity, b.sunIntensity, f) + flash;
                sun.transform.rotation = Quaternion.Euler(Mathf.Lerp(a.sunElevation, b.sunElevation, f),
                                                          Mathf.LerpAngle(a.sunYaw, b.sunYaw, f), 0f);
            }

            if (hills != null)
                hills.color = Color.Lerp(Color.Lerp(horizon, HillShade, 0.5f), FlashColor, k * 0.5f);
        }
    }
}
