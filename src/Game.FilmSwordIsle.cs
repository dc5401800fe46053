/*
 * Builds and plays the Sword Isle cutscene, then supplies a fading beam helper and a check for
 * whether a film may start. FilmSwordIsle runs as a coroutine between FilmBegin and FilmEnd. It
 * lays out sea, isle, crags, emitters, lights and the shrine under FR, then yields a chain of
 * FilmRun and FilmSay steps. Those steps animate the lid, the rising sword, the beam quads and the
 * camera through the shared fields filmPos, filmLook, filmShake and filmWhite. FilmBeamCo draws a
 * two-line beam that narrows to nothing, registers it in filmLoose, and destroys it when its life
 * ends or filmOn goes false.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace DragonWars
{
    public partial class Game : MonoBehaviour
    {
        // ------------------------------------------------------------ film sets

        /// <summary>The Sword Isle: open the stone chest, raise the sword out of it in a
        /// beam of light, and bring it down to the party.</summary>
        private IEnumerator FilmSwordIsle()
        {
            FilmBegin("sword", true, 0, false);
            // Fog and camera background share this colour, so distant geometry fades into the
            // clear colour rather than showing an edge.
            var night = new Color(0.07f, 0.045f, 0.05f);
            // This value is also the start of the ambient lerp while the sword rises; keep the two
            // equal or the ambient light jumps at that step.
            RenderSettings.ambientLight = new Color(0.17f, 0.13f, 0.15f);
            RenderSettings.fogColor = night;
            RenderSettings.fogDensity = 0.014f;
            cam.backgroundColor = night;
            var dark = FilmRock(new Color(0.16f, 0.15f, 0.17f), 4, 5f);
            var stone = FilmRock(new Color(0.3f, 0.29f, 0.33f), 11, 2.0f);
            var metal = FilmMat(new Color(0.12f, 0.12f, 0.13f), 0.45f, 0.5f);
            var ash = new Material(Shader.Find("Standard"))
            {
                mainTexture = PitRockTex(15),
                color = new Color(0.2f, 0.18f, 0.19f),
            };
            // The 40x tiling spreads the pit texture across a disc 420 units in radius;
            // _Glossiness is the Standard shader's smoothness.
            ash.mainTextureScale = new Vector2(40f, 40f);
            ash.SetFloat("_Glossiness", 0.75f);
            // The sea sits at -0.9, below the isle top at 0; the far crags (-0.9) and the ash
            // emitters (-0.8) are placed to match that level.
            PitObj("Ash sea", FR, FilmDisc(420f, -0.9f, 40, 30f), ash);
            PitObj("Isle", FR, FilmDisc(11f, 0f, 30, 4f), dark);
            PitObj("Isle side", FR, PitCone(13f, 11f, -1.2f, 0f, 30, false, false, 4f), dark);
            // Reef of half-sunk crags ringing the isle.
            var rng = new System.Random(88);
            // The rng is seeded with 88, so the reef and the far crags come out the same
            // each time for a given seed. Adding, removing or reordering any NextDouble call here or
            // in the next loop reshuffles every crag after it.
            for (int k = 0; k < 18; k++)
            {
                float a = (float)rng.NextDouble() * Mathf.PI * 2f;
                float d = 9f + (float)rng.NextDouble() * 3f;
                // Crags whose x offset sin(a)*d is small are dropped: a=0 gives sin 0 and is
                // skipped, a=PI/2 gives 1 and is kept. Two draws are already spent before the
                // continue, so fewer than 18 crags appear and the sequence stays fixed.
                if (Mathf.Abs(Mathf.Sin(a)) < 0.4f) continue;    // the promise lane is open
                // C# evaluates arguments left to right, so these four draws always happen in this
                // order.
                var crag = PitObj("Crag", FR, PitCone(1.1f + (float)rng.NextDouble() * 1.4f,
                    0.35f + (float)rng.NextDouble() * 0.5f, -1f, 1.5f + (float)rng.NextDouble() * 3.5f,
                    5, false, false, 2f), dark);
                // Crags sit on a ring 9 to 12 units out, with angle 0 pointing down +z toward the
                // shrine.
                crag.transform.localPosition = new Vector3(Mathf.Sin(a) * d, 0f, Mathf.Cos(a) * d);
                crag.transform.localRotation = Quaternion.Euler(
                    (float)rng.NextDouble() * 20f - 10f, (float)rng.NextDouble() * 360f,
                    (float)rng.NextDouble() * 20f - 10f);
            }
            // Far crags in the haze.
            for (int k = 0; k < 26; k++)
            {
                float a = (float)rng.NextDouble() * Mathf.PI * 2f;
                // Far crags are 40 to 160 units out, with no lane check, so they may stand
                // anywhere around the isle.
                float d = 40f + (float)rng.NextDouble() * 120f;
                var far = PitObj("Far crag", FR, PitCone(
                    7f + (float)rng.NextDouble() * 10f, 2f + (float)rng.NextDouble() * 4f,
                    -2f, 20f + (float)rng.NextDouble() * 60f, 6, false, false, 3f), dark);
                far.transform.localPosition = new Vector3(Mathf.Sin(a) * d, -0.9f, Mathf.Cos(a) * d);
            }
            // Ash drifting over the sea, and far fires on the horizon.
            for (int k = 0; k < 12; k++)
            {
                // Twelve emitters 30 degrees apart, turned by 0.3 rad; k%3 cycles the distance
                // through 16, 23 and 30.
                float a = k / 12f * Mathf.PI * 2f + 0.3f;
                float d = 16f + (k % 3) * 7f;
                PitEmitter(FR, new Vector3(Mathf.Sin(a) * d, -0.8f, Mathf.Cos(a) * d), 2.5f,
                    9f, new Vector2(3f, 6f), new Vector2(5f, 9f), 1.1f,
                    PitGrad(new Color(0.7f, 0.7f, 0.75f), new Color(0.5f, 0.5f, 0.55f),
                        new Color(0.3f, 0.3f, 0.33f), 0.3f), -0.01f, true);
            }
            foreach (var p in new[] { new Vector3(-70f, 2f, 90f), new Vector3(90f, 2f, 60f), new Vector3(20f, 2f, 130f) })
                FilmLight(p, new Color(1f, 0.3f, 0.12f), 120f, 1.6f, true);
            FilmLight(new Vector3(0f, 7f, -6f), new Color(0.5f, 0.45f, 0.6f), 26f, 0.9f, false);

            // The shrine: two steps, the chest, a post each side. Brighter stone than
            // the rock so the eye finds it first when the light gathers on it.
            FilmBox(new Vector3(0f, 0.15f, 5f), new Vector3(6f, 0.3f, 5f), stone, null);
            FilmBox(new Vector3(0f, 0.4f, 5.3f), new Vector3(4.6f, 0.3f, 3.8f), stone, null);
            FilmBox(new Vector3(0f, 0.95f, 5.6f), new Vector3(1.9f, 0.8f, 1.1f), stone, null);
            FilmBox(new Vector3(0f, 0.95f, 5.04f), new Vector3(0.3f, 0.34f, 0.06f), metal, null); // latch
            // The lid pivot is an empty transform at the chest's back top edge: chest top is
            // 0.95+0.4=1.35 and back face is 5.6+0.55=6.15.
            var lid = new GameObject("Lid").transform;
            lid.SetParent(FR, false);
            lid.localPosition = new Vector3(0f, 1.35f, 6.15f);                                   // hinge on the back edge
            // Offset -0.55 in z puts the slab over the chest centre at 5.6, so rotating the pivot
            // swings the lid on its back edge.
            FilmBox(new Vector3(0f, 0.1f, -0.55f), new Vector3(2f, 0.2f, 1.2f), stone, lid);
            foreach (float x in new float[] { -1f, 1f })
            {
                FilmBox(new Vector3(x * 3.4f, 1.3f, 7.2f), new Vector3(0.45f, 2.6f, 0.45f), stone, null);
                FilmBox(new Vector3(x * 3.4f, 2.2f, 6.95f), new Vector3(0.3f, 0.12f, 0.2f), metal, null);
                // Five studs step down 0.16 each, from y 2.1 to 1.46.
                for (int k = 0; k < 5; k++)                                                        // studs on the post face
                    FilmBox(new Vector3(x * 3.4f, 2.1f - k * 0.16f, 6.9f), new Vector3(0.07f, 0.14f, 0.05f), metal, null);
            }
            // Starts at zero intensity; it only glows once the lid opens.
            var chestLight = FilmLight(new Vector3(0f, 1.6f, 5.4f),
                new Color(0.6f, 0.75f, 1f), 9f, 0f, false);

            var heroes = FilmParty(new Vector3(0f, 0f, -6.5f), 0f, 1.15f);
            // These spots are handed to FilmWalk as the heroes' starting points for the approach.
            var from = FilmSpots(heroes);
            FilmSound("MONSTER_Breath_03_Slow_mono", 0.3f, 0.5f, loop: true);

            // The approach: out of the dark, down across the isle to the shine.
            FilmNote("The Isle of Woe: black rock in a sea of ash, where Irkalla wore her chains.");
            FilmCam(new Vector3(-13f, 7f, -16f), new Vector3(0f, 1f, 5f), 55);
            // Each FilmRun step writes filmPos, filmLook and scene values from its progress k;
            // Ease(k) gives the smoothed curve used for most motion.
            yield return FilmRun(7f, k =>
            {
                float e = Ease(k);
                FilmWalk(heroes, from, new Vector3(0f, 0f, 7.6f), k, true);
                filmPos = Vector3.Lerp(new Vector3(-13f, 7f, -16f), new Vector3(-5.5f, 2.2f, -5f), e);
            });

            FilmNote(null);
            FilmCam(new Vector3(1.6f, 1.5f, 1.6f), new Vector3(0f, 1.1f, 5.5f), 44);
            yield return FilmSay(null,
                "A chest of grey stone that was not here before. The smith of the Clanhall has kept his word, and the dead have kept his blade.");

            // The lid opens; the chest lights up under it.
            FilmSound("FRICTION_Stone_Slide_Rumble_03_mono", 0.8f, 1.1f);
            yield return FilmRun(2.8f, k =>
            {
                float e = Ease(k);
                // Rotating 105 degrees about x carries the lid past upright so it leans back.
                lid.localRotation = Quaternion.Euler(105f * e, 0f, 0f);   // swings up and back
                chestLight.intensity = 6f * e;
                // Uses raw k, so the rumble dies out linearly to zero as the lid finishes.
                filmShake = 0.012f * (1f - k);
                filmPos = Vector3.Lerp(new Vector3(1.6f, 1.5f, 1.6f), new Vector3(1.0f, 1.9f, 2.6f), e);
            });

            // The sword rises out of the chest in a beam of pale light.
            var sword = MakeRitualSword(FR);
            var st = sword.transform;
            st.localScale = Vector3.one * 1.45f;
            // The code relies on MakeRitualSword giving the sword a child Light;
            // GetComponentInChildren returns null otherwise.
            var swordLight = sword.GetComponentInChildren<Light>();
            swordLight.range = 14f;
            swordLight.intensity = 2f;
            var motes = FilmMotes(new Vector3(0f, 2f, 5.6f), new Color(0.7f, 0.85f, 1f),
                40f, 0.6f, 1.2f, 0.1f, 1.6f, -0.05f);
            // Particle system modules in Unity act on the system itself, so setting rateOverTime
            // on this copy changes the live emission.
            var me = motes.emission;
            // Two quads crossed at the shrine make the beam.
            var beamMat = PitSprite(PitBeamTex(), new Color(0.6f, 0.8f, 1f, 0f), 3070);
            // Centred at height 14 with height 28, each quad spans the ground to 28 up. The second
            // is turned 90 degrees so the beam reads from any angle. Both share beamMat, so one
            // colour change fades both.
            var beam = HallQuad(FR, new Vector3(0f, 14f, 5.6f), Vector3.zero,
                new Vector2(2.6f, 28f), beamMat);
            var beam2 = HallQuad(FR, new Vector3(0f, 14f, 5.6f), new Vector3(0f, 90f, 0f),
                new Vector2(2.6f, 28f), beamMat);
            FilmSound("MAGIC_SPELL_Slow_In_Muffled_Boom_mono", 0.9f, 0.8f);
            Sfx.Play("sun", 0.7f, 0.7f);
            FilmCam(new Vector3(-2.6f, 0.9f, 0.6f), new Vector3(0f, 2.6f, 5.6f), 52);
            yield return FilmRun(4.5f, k =>
            {
                float e = Ease(k);
                // The sword climbs from 1.2 to 3.6; the last shot starts its descent from that
                // same 3.6.
                st.localPosition = new Vector3(0f, 1.2f + 2.4f * e, 5.6f);
                // Uses raw k, so the blade makes an even 420-degree turn during the rise.
                st.localRotation = Quaternion.Euler(0f, k * 420f, 0f);
                // At the end the light is at 12 intensity and 36 range, with 240 particles per
                // second; the last shot's lerps start from these values.
                swordLight.intensity = 2f + 10f * e;
                swordLight.range = 14f + 22f * e;
                chestLight.intensity = 6f + 4f * e;
                me.rateOverTime = 40f + 200f * e;
                beamMat.color = new Color(0.6f, 0.8f, 1f, 0.5f * e);
                RenderSettings.ambientLight = Color.Lerp(new Color(0.17f, 0.13f, 0.15f), new Color(0.32f, 0.36f, 0.5f), e);
                filmLook = st.localPosition + Vector3.up * 0.8f;
                filmPos = Vector3.Lerp(new Vector3(-2.6f, 0.9f, 0.6f), new Vector3(-3.4f, 1.4f, -0.6f), e);
            });
            filmWhite = 0.6f;
            filmShake = 0.1f;
            // This position has filmBase added, as FilmBeamCo does for its points, unlike the
            // FR-local positions used elsewhere.
            StartCoroutine(ShockRing(filmBase + new Vector3(0f, 0.1f, 5.6f), 30f, 2.2f));
            FilmSound("EXPLOSION_Long_Distant_Impact_Rumble_mono", 0.7f, 1.0f);
            Sfx.Play("levelup", 0.9f, 1.0f);
            for (int k = 0; k < heroes.Count; k++)
                FilmFx("Prefabs/Combat/Magic/Buff/MagicBuffBlue",
                    heroes[k].transform.localPosition + Vector3.up * 0.15f, 1.1f, 4f);

            // The camera pulls back while the blade turns.
            FilmCam(new Vector3(9f, 5f, -9f), new Vector3(0f, 3f, 5.6f), 58);
            yield return FilmRun(3.2f, k =>
            {
                // Adds 90 degrees per second of unscaled time to the current yaw, so the spin
                // carries on from wherever the rise left it.
                st.localRotation = Quaternion.Euler(0f, st.localEulerAngles.y + 90f * Time.unscaledDeltaTime, 0f);
                filmPos = Vector3.Lerp(new Vector3(9f, 5f, -9f), new Vector3(5f, 3.2f, -6f), Ease(k));
            });
            yield return FilmSay(null,
                "The blade is cold as the deep and bright as the day it was promised. In all of Magan there is no other light like it.");

            // And the last shot: the sword comes down to the party, spinning, and the beam
            // fades to nothing behind it.
            int ph = heroes.Count / 2;
            var lp = heroes.Count > 0 ? heroes[ph].transform.localPosition : new Vector3(0f, 0f, 1f);
            FilmCam(new Vector3(lp.x - 2.2f, 1.5f, lp.z - 2.6f), lp + new Vector3(0f, 1.6f, 1.2f), 46);
            yield return FilmRun(3.2f, k =>
            {
                float e = Ease(k);
                st.localPosition = Vector3.Lerp(new Vector3(0f, 3.6f, 5.6f),
                    lp + new Vector3(0.1f, 1.45f, 0.4f), e);
                st.localRotation = Quaternion.Euler(0f, st.localEulerAngles.y + 90f * Time.unscaledDeltaTime, 0f);
                swordLight.intensity = Mathf.Lerp(12f, 3f, e);
                swordLight.range = Mathf.Lerp(36f, 12f, e);
                // The beam alpha runs from 0.5 down to 0 as the sword descends.
                beamMat.color = new Color(0.6f, 0.8f, 1f, 0.5f * (1f - e));
                me.rateOverTime = Mathf.Lerp(240f, 20f, e);
                filmLook = Vector3.Lerp(lp + new Vector3(0f, 2.6f, 2.5f), lp + new Vector3(0f, 1.5f, 0.4f), e);
            });
            // Both quads are hidden once fully faded; they are deactivated here, not destroyed.
            beam.SetActive(false); beam2.SetActive(false);
            Sfx.Play("found", 0.8f, 1.0f);
            yield return FilmSay(null,
                FilmHeroName() + " closes a hand on the hilt. Namtar's doom has a shape now, and you are carrying it.");
            FilmEnd();
        }

        /// <summary>A straight beam with a soft glow around it that thins out over its life.</summary>
        private IEnumerator FilmBeamCo(Vector3 a, Vector3 b, Color c, float width, float life)
        {
            // a and b are offsets from filmBase.
            var pts = new List<Vector3> { filmBase + a, filmBase + b };
            var core = PitBoltLine(pts, width, c, 3215);
            var glow = PitBoltLine(pts, width * 4f, new Color(c.r, c.g, c.b, 0.25f), 3205);
            // A flat width curve leaves widthMultiplier as the only control over thickness.
            core.widthCurve = AnimationCurve.Constant(0f, 1f, 1f);
            glow.widthCurve = AnimationCurve.Constant(0f, 1f, 1f);
            // Registering both lines in filmLoose lets film-level code reach them if the coroutine
            // stops early.
            filmLoose.Add(core.gameObject);
            filmLoose.Add(glow.gameObject);
            // The loop also ends as soon as filmOn turns false, so a stopped film cuts the beam
            // short.
            for (float t = 0f; t < life && filmOn; t += Time.unscaledDeltaTime)
            {
                // With life 2 at t=0.5, e is 0.75: the core is 0.75*width and the glow is 3*width.
                float e = 1f - t / life;
                core.widthMultiplier = width * e;
                glow.widthMultiplier = width * 4f * e;
                yield return null;
            }
            // Unity's null check is also true for an object already destroyed elsewhere, so each
            // Destroy is skipped in that case.
            if (core != null) Destroy(core.gameObject);
            if (glow != null) Destroy(glow.gameObject);
        }

        private void FilmBeam(Vector3 a, Vector3 b, Color c, float width, float life)
        {
            // Lets callers start a beam without handling the coroutine themselves.
            StartCoroutine(FilmBeamCo(a, b, c, width, life));
        }

        private bool FilmsAllowed()
        {
            // Returns false while a film, arena, pit, tour HUD hiding or held-back beats are
            // active.
            return !filmOn && !arenaOn && !pitOn && !tourHideHud && !BeatsHeldBackForTour();
        }
    }
}
