/*
 * Runs the final Pit sequence: per-frame scene effects, the overlay HUD, the pit's own audio and
 * the scripted cinematic of casting the body in, all timed on unscaled time so it keeps pace while
 * Time.timeScale is slowed. PitAnimate runs each frame to flicker lights, decay the shake, ease
 * the letterbox bars and update the storm and body. DrawPit paints bars, phase prompts, the talk
 * box and a black fade between the beat and finale overlays. PitThrow is the main coroutine: it
 * moves the view to the rim, hurls and burns the body, fires explosions, shockwaves and slow
 * motion, waits for PitBreak, then switches to the After phase and starts the queen's flight.
 * PitLeave fades out, tears down pit objects and audio and loads the final map; effect coroutines
 * stop when pitRoot is gone or pitOn is false.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
namespace DragonWars
{
    public partial class Game : MonoBehaviour
    {
        const int FerryLandX = 22;
        GameObject pitAudioHost;
        /// <summary>
        /// Letterbox amount from 0 to 1, eased in PitAnimate and drawn by DrawPit as black bars up
        /// to 64 px tall.
        /// </summary>
        float pitBars;
        /// <summary>
        /// Model and tintable materials of the held body, filled by PitMakeBody's out parameters
        /// and consumed by PitThrow.
        /// </summary>
        FoeModel pitBodyFm;
        List<Material> pitBodyMats;
        bool pitNearRim;
        /// <summary>
        /// Parent of the pit scene objects; PitLeave destroys it, and the effect coroutines check
        /// it for null before spawning.
        /// </summary>
        GameObject pitRoot;
        /// <summary>
        /// Shown in the talk box only while pitTalkUntil lies in the future.
        /// </summary>
        string pitTalkText;
        /// <summary>
        /// Set when the throw begins; it hides the walk and ledge prompts from then on.
        /// </summary>
        bool pitThrown;

        private void PitAnimate(float dt)
        {
            // Unscaled time keeps lava and lights moving at normal speed while PitSlowMo has the
            // game at quarter speed.
            float t = Time.unscaledTime;
            // The two lava layers turn in opposite directions, at 3 and 5 degrees per second.
            if (pitLavaA != null) pitLavaA.localRotation = Quaternion.Euler(0, t * 3f, 0);
            if (pitLavaB != null) pitLavaB.localRotation = Quaternion.Euler(0, -t * 5f, 0);
            // Perlin noise in roughly 0..1 makes the flicker factor about 0.88 to 1.18, on top of
            // pitGlowMul, which the throw raises to 3.4.
            if (pitGlow != null)
                pitGlow.intensity = Tune("glow", 1.9f) * pitGlowMul * (0.88f + Mathf.PerlinNoise(t * 3f, 1.7f) * 0.3f);
            for (int i = 0; i < pitBraziers.Count; i++)
            {
                if (pitBraziers[i] == null) continue;
                // Offsetting the noise by i * 3 puts each brazier out of phase; intensity stays
                // near 1.125 to 1.875.
                pitBraziers[i].intensity = 1.5f * (0.75f + Mathf.PerlinNoise(t * 5f + i * 3f, 0.4f) * 0.5f);
            }
            // Shake decays by 0.4 per second, so the 1.9 set by the throw lasts about 4.75
            // seconds.
            if (pitShake > 0) pitShake = Mathf.Max(0f, pitShake - dt * 0.4f);
            // Bars slide in during Ledge and Cinematic and out otherwise, at 1.4 per second, so a
            // full slide takes about 0.71 s.
            pitBars = Mathf.MoveTowards(pitBars, (pitPhase == PitPhase.Ledge || pitPhase == PitPhase.Cinematic) ? 1f : 0f, dt * 1.4f);
            PitStormUpdate(dt);
            PitBodyUpdate();
        }
        private IEnumerator PitLeave()
        {
            // Fades to black over roughly 1.1 real seconds before anything is torn down, so the
            // swap is hidden.
            for (float t = 0; t < 1f; t += Time.unscaledDeltaTime * 0.9f) { pitBlack = t; yield return null; }
            pitBlack = 1f;
            PitAudioStop();
            PitCursor(false);
            // Restores normal time in case slow motion was still in effect.
            Time.timeScale = 1f;
            pitBars = 0;
            pitInLedge = false;
            pitBody = null;
            // Destroying the pit root removes all pit objects, which also ends the coroutines that
            // check pitRoot.
            if (pitRoot != null) Destroy(pitRoot);
            if (pitSkyRoot != null) Destroy(pitSkyRoot);
            if (torch != null) torch.enabled = true;
            cam.farClipPlane = 80f;
            // Looks up the final map by id and enters it at cell 20, 12 facing yaw 180.
            int dest = Array.FindIndex(file.maps, m => m.id == FinalMapId);
            LoadMap(dest, 20, 12);
            dir = 2; targetYaw = yaw = 180f;
            cam.transform.rotation = Quaternion.Euler(0, yaw, 0);
            // Snaps the camera to targetPos and rotation so no glide is seen when the screen
            // clears.
            cam.transform.position = targetPos;
            pitOn = false;
            // Clears the pit's own black overlay and sets fade to 1 in its place.
            pitBlack = 0f;
            fade = 1f;
        }
        private void DrawPit()
        {
            // Beat overlay draws first and the finale overlay last, so the finale sits above the
            // bars, prompts and black fade.
            DrawBeat();
            GUIStyle pitc = new GUIStyle(small) { alignment = TextAnchor.MiddleCenter, fontSize = 17 };
            pitc.normal.textColor = new Color(1f, .93f, .75f);
            GUIStyle pitbig = new GUIStyle(pitc) { fontSize = 22, fontStyle = FontStyle.Bold };
            // Seconds since the pit started; the walk hint is shown only during the first 40.
            float age = Time.unscaledTime - pitStart;
            if (pitBars > 0.001f)
            {
                GUI.color = Color.black;
                // SmoothStep eases bar height; the 720 offset assumes a 720-high GUI space, and
                // the extra-wide rects cover any aspect ratio.
                float h = 64f * Mathf.SmoothStep(0, 1, pitBars);
                GUI.DrawTexture(new Rect(-3000, -10, 7300, h + 10), white);
                GUI.DrawTexture(new Rect(-3000, 720 - h, 7300, h + 10), white);
                GUI.color = Color.white;
            }
            // All prompts and the talk box are hidden while a beat is open.
            if (!beatOpenFlag)
            {
                if (pitPhase == PitPhase.Walk && !pitThrown && age < 40f)
                    GUI.Label(new Rect(140, 664, 1000, 28), "W / S  walk     A / D  turn     Q / E  sidestep     Shift  run        Climb the stair to the ledge above the Pit", pitc);
                if (pitPhase == PitPhase.Ledge && !pitThrown)
                {
                    GUI.color = new Color(0, 0, 0, .55f);
                    GUI.DrawTexture(new Rect(300, 596, 680, 46), white);
                    GUI.color = Color.white;
                    GUI.Label(new Rect(300, 603, 680, 34), "Space: cast Namtar's remains into the Pit", pitbig);
                    GUI.Label(new Rect(300, 648, 680, 24), "move the mouse to look around", pitc);
                }
                // After-phase hints wait until pitEscapeAt, which PitThrow sets 3.5 s after
                // entering After; the > 0 check skips an unset time.
                if (pitPhase == PitPhase.After && pitEscapeAt > 0f && Time.unscaledTime > pitEscapeAt)
                {
                    GUI.Label(new Rect(140, 686, 1000, 26), "walk and look around  (W A S D, mouse)     Enter or click: talk to someone nearby", pitc);
                    // Blinks: visible for 1.15 s of every 1.6 s cycle.
                    if (Mathf.Repeat(Time.unscaledTime, 1.6f) < 1.15f)
                        GUI.Label(new Rect(140, 658, 1000, 26), "press Space to continue", pitbig);
                }
                if (pitTalkUntil > Time.unscaledTime && pitTalkText != null)
                {
                    GUI.color = new Color(0.04f, 0.03f, 0.03f, 0.88f);
                    GUI.DrawTexture(new Rect(190, 520, 900, 110), white);
                    GUI.color = new Color(0.9f, 0.7f, 0.3f);
                    GUI.DrawTexture(new Rect(190, 520, 900, 2), white);
                    GUI.DrawTexture(new Rect(190, 628, 900, 2), white);
                    GUI.color = Color.white;
                    GUIStyle nm = new GUIStyle(title) { fontSize = 22, alignment = TextAnchor.UpperLeft };
                    GUI.Label(new Rect(214, 526, 860, 30), pitTalkName, nm);
                    GUIStyle tx = new GUIStyle(body) { fontSize = 20, wordWrap = true };
                    tx.normal.textColor = new Color(0.95f, 0.92f, 0.84f);
                    GUI.Label(new Rect(214, 556, 852, 70), pitTalkText, tx);
                }
            }
            // Drawn after the prompts so the fade covers them as it darkens.
            if (pitBlack > 0.001f)
            {
                GUI.color = new Color(0, 0, 0, pitBlack);
                GUI.DrawTexture(new Rect(-3000, -10, 7300, 740), white);
                GUI.color = Color.white;
            }
            DrawFinale();
        }
        private void PitAudioStart()
        {
            // Starting pit audio also turns the storm on and resets the glow multiplier to its
            // base.
            pitStorm = true;
            pitGlowMul = 1f;
            // Every pit sound is parented here, so destroying this one object silences them all.
            pitAudioHost = new GameObject("Pit audio");
            pitFurnace = PitAudio("FIRE_Hot_Furnice_Smooth_loop_mono", 0.50f, 0.9f, true, false);
            pitChant = PitAudio("DEMON_Deep_Voice_Chant_01_loop_mono", 0.32f, 0.78f, true, false);
        }
        private void PitAudioStop()
        {
            if (pitAudioHost != null) Destroy(pitAudioHost);
            pitAudioHost = null;
            pitChant = null;
        }
        private AudioSource PitAudio(string clip, float vol, float pitch, bool loop, bool echo = false)
        {
            // Returns null when the clip is missing or no host exists, so callers such as PitThrow
            // must check the result.
            var ac = Resources.Load<AudioClip>("DragonWars/finale/" + clip);
            if (ac == null || pitAudioHost == null) return null;
            var go = new GameObject(clip);
            go.transform.SetParent(pitAudioHost.transform, false);
            var src = go.AddComponent<AudioSource>();
            src.clip = ac;
            // Volume follows the global sound settings at creation time only; later setting
            // changes don't reach a playing source.
            src.volume = Sfx.Muted ? 0f : Mathf.Clamp01(vol * Sfx.Volume * Sfx.Master);
            src.pitch = pitch;
            src.loop = loop;
            // Fully 2D, so position doesn't affect loudness.
            src.spatialBlend = 0f;
            // Echo adds a 430 ms echo and a cave reverb, used for the roars and screams.
            if (echo)
            {
                var ef = go.AddComponent<AudioEchoFilter>();
                ef.delay = 430f; ef.decayRatio = 0.55f; ef.wetMix = 0.9f; ef.dryMix = 1f;
                var rv = go.AddComponent<AudioReverbFilter>();
                rv.reverbPreset = AudioReverbPreset.Cave;
            }
            src.Play();
            // One-shots are destroyed after clip length divided by pitch plus 5 s; a 2 s clip at
            // pitch 0.5 goes after 9 s. The 0.1 floor avoids dividing by zero.
            if (!loop) Destroy(go, ac.length / Mathf.Max(0.1f, pitch) + 5f);
            return src;
        }
        /// <summary>
        /// Scales each flame's emission from its base rate in pitFlameRate, read at the same index,
        /// so a multiplier of 1 restores the resting flames.
        /// </summary>
        private void PitSurge(float mul)
        {
            for (int i = 0; i < pitFlames.Count; i++)
            {
                if (pitFlames[i] == null) continue;
                var em = pitFlames[i].emission;
                em.rateOverTime = pitFlameRate[i] * mul;
            }
        }
        private void PitStrike(float power)
        {
            // Lightning comes from the active SkyDirector; without one this does nothing.
            if (SkyDirector.Active != null) SkyDirector.Active.Strike(power);
        }
        /// <summary>
        /// Builds a wrapper object under the given parent, or pitRoot by default, holding the model
        /// for kind, or Namtar when none is given. fm stays null when the fallback capsule is used.
        /// </summary>
        private GameObject PitMakeBody(out FoeModel fm, out List<Material> mats, float height = 1.5f, MonsterType kind = null, Transform parent = null)
        {
            fm = null;
            mats = new List<Material>();
            float foot;
            var entry = Foe3D.ModelFor(kind ?? Bestiary.Namtar, out foot);
            var body = new GameObject("Namtar's body");
            body.transform.SetParent(parent != null ? parent : pitRoot.transform, false);
            if (entry == null || entry.prefab == null)
            {
                // Fallback when no prefab exists: a purple capsule without collider, whose single
                // material is still returned for tinting.
                var fake = GameObject.CreatePrimitive(PrimitiveType.Capsule);
                Destroy(fake.GetComponent<Collider>());
                fake.transform.SetParent(body.transform, false);
                fake.transform.localScale = new Vector3(0.45f, 0.7f, 0.45f);
                var mm = new Material(Shader.Find("Standard")) { color = new Color(0.30f, 0.15f, 0.35f) };
                fake.GetComponent<Renderer>().sharedMaterial = mm;
                mats.Add(mm);
                return body;
            }
            var go = UnityEngine.Object.Instantiate(entry.prefab, body.transform);
            go.transform.localRotation = Quaternion.identity;
            FoeModels.FixShaders(go, entry);
            fm = FoeModel.Attach(go, entry, 0f);
            if (fm != null) fm.Pose();
            // Combined world bounds of all renderers after posing give the model's raw height, or
            // 1.8 if nothing renders.
            bool any = false; Bounds b = new Bounds();
            foreach (var r in go.GetComponentsInChildren<Renderer>())
                if (!any) { b = r.bounds; any = true; } else b.Encapsulate(r.bounds);
            float rawH = (any && b.size.y > 0.01f) ? b.size.y : 1.8f;
            // Scales to the requested height; a 3 m model asked for 1.5 m gets sc 0.5.
            float sc = height / rawH;
            go.transform.localScale = Vector3.one * sc;
            // Lowers the model by half its scaled height, 0.75 for the default 1.5.
            go.transform.localPosition = new Vector3(0f, -rawH * sc * 0.5f, 0f);
            // Renderer.materials yields per-renderer instances, so later recolouring touches only
            // this body; materials without _Color are skipped.
            foreach (var r in go.GetComponentsInChildren<Renderer>())
                foreach (var mat in r.materials)
                    if (mat.HasProperty("_Color")) mats.Add(mat);
            return body;
        }
        private IEnumerator PitSlowMo(float real)
        {
            // Quarter speed holds for the given real seconds, then eases back to 1 over 0.8 real
            // seconds.
            Time.timeScale = 0.25f;
            yield return new WaitForSecondsRealtime(real);
            for (float u = 0f; u < 1f; u += Time.unscaledDeltaTime / 0.8f)
            {
                Time.timeScale = Mathf.Lerp(0.25f, 1f, u);
                yield return null;
            }
            Time.timeScale = 1f;
        }
        private IEnumerator PitShockwave(float delay, Color col, float maxR, float dur, float y)
        {
            yield return new WaitForSecondsRealtime(delay);
            if (pitRoot == null) yield break;
            // A thin ring mesh with a transparent sprite material, drawn at queue 3100 above the
            // beam at 3050.
            var go = PitObj("Shockwave", pitRoot.transform, PitRing(0.9f, 1f, 0f, 72), PitSprite(Texture2D.whiteTexture, col, 3100));
            go.transform.localPosition = new Vector3(0f, y, 0f);
            var mat = go.GetComponent<Renderer>().sharedMaterial;
            for (float u = 0f; u < 1f; u += Time.unscaledDeltaTime / dur)
            {
                // Ease-out: u = 0.5 gives e = 0.75, so the ring grows fast from radius 2 and slows
                // toward maxR.
                float e = 1f - (1f - u) * (1f - u);
                go.transform.localScale = Vector3.one * Mathf.Lerp(2f, maxR, e);
                // Alpha falls linearly to zero over the duration while the ring expands.
                var c = col; c.a = (1f - u) * col.a;
                mat.color = c;
                yield return null;
            }
            Destroy(go);
        }
        private IEnumerator PitBeam()
        {
            if (pitRoot == null) yield break;
            var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            Destroy(go.GetComponent<Collider>());
            go.name = "Light beam";
            go.transform.SetParent(pitRoot.transform, false);
            // Starts fully transparent and fades in as the beam grows.
            var mat = PitSprite(PitBeamTex(), new Color(1f, .93f, .7f, 0f), 3050);
            go.GetComponent<Renderer>().sharedMaterial = mat;
            const float BW = 14f, BH = 190f;
            for (float u = 0f; u < 1f; u += Time.unscaledDeltaTime / 2.2f)
            {
                float e = 1f - (1f - u) * (1f - u);
                go.transform.localScale = new Vector3(BW, BH * e, 1f);
                // Centre is raised by half the current height, so the beam's base stays at y = 1
                // as it rises to 190.
                go.transform.localPosition = new Vector3(0f, 1f + BH * e * 0.5f, 0f);
                Vector3 d = cam.transform.position - go.transform.position; d.y = 0f;
                // Turned about the vertical axis to face the camera; skipped when the camera is
                // almost on the beam's axis, where the direction would be near zero.
                if (d.sqrMagnitude > 0.01f) go.transform.rotation = Quaternion.LookRotation(-d);
                mat.color = new Color(1f, .93f, .7f, u * 0.55f);
                yield return null;
            }
            float hold = 0f;
            // Holds up to 40 s, or until the pit ends, with width breathing by 6 percent and alpha
            // around 0.5.
            while (hold < 40f && pitOn)
            {
                hold += Time.unscaledDeltaTime;
                Vector3 d2 = cam.transform.position - go.transform.position; d2.y = 0f;
                if (d2.sqrMagnitude > 0.01f) go.transform.rotation = Quaternion.LookRotation(-d2);
                go.transform.localScale = new Vector3(BW * (1f + Mathf.Sin(hold * 1.1f) * 0.06f), BH, 1f);
                mat.color = new Color(1f, .93f, .7f, 0.5f + Mathf.Sin(hold * 1.4f) * 0.07f);
                yield return null;
            }
            // Fades out over 6 s; the go check stops the loop once the object is gone, as when
            // pitRoot is destroyed.
            for (float u = 0f; u < 1f && go != null; u += Time.unscaledDeltaTime / 6f)
            {
                mat.color = new Color(1f, .93f, .7f, (1f - u) * 0.5f);
                yield return null;
            }
            if (go != null) Destroy(go);
        }
        private IEnumerator PitJoy()
        {
            if (pitRoot == null) yield break;
            // A soft-shadowed directional light that rises to 1.2 intensity over 4 s and then
            // stays.
            var l = new GameObject("Joy light").AddComponent<Light>();
            l.transform.SetParent(pitRoot.transform, false);
            l.type = LightType.Directional;
            l.transform.rotation = Quaternion.Euler(52f, 25f, 0f);
            l.color = new Color(1f, .93f, .78f);
            l.intensity = 0f;
            l.shadows = LightShadows.Soft;
            l.shadowStrength = 0.5f;
            for (float u = 0f; u < 1f; u += Time.unscaledDeltaTime / 4f)
            {
                l.intensity = Mathf.Lerp(0f, 1.2f, Mathf.SmoothStep(0, 1, u));
                yield return null;
            }
            l.intensity = 1.2f;
        }
        private IEnumerator PitThrow()
        {
            pitPhase = PitPhase.Cinematic;
            pitThrown = true;
            pitNearRim = false;
            // Reuses the body already held on the ledge, or builds one if there is none.
            if (pitBody == null)
                pitBody = PitMakeBody(out pitBodyFm, out pitBodyMats);
            GameObject body = pitBody;
            FoeModel fm = pitBodyFm;
            List<Material> mats = pitBodyMats;
            Vector3 hold0 = pitPos;
            float yaw0 = pitYaw, pit0 = pitPitch;
            Vector3 hold1 = new Vector3(0f, 6.9f, -10.4f);
            float yaw1 = 0f, pit1 = 21f;
            // DeltaAngle turns the short way: from yaw 350 to 0 it rotates +10, not -350.
            float dyaw = Mathf.DeltaAngle(yaw0, yaw1);
            PitAudio("THUNDER_Clap_Rumble_02_stereo", .9f, .9f, false, false);
            PitStrike(1f);
            // The chant gets louder and deeper for the cinematic.
            if (pitChant != null) { pitChant.volume = Sfx.Muted ? 0f : Mathf.Clamp01(0.7f * Sfx.Volume * Sfx.Master); pitChant.pitch = 0.7f; }
            // Over 1.7 s the view glides to the rim pose while the flames swell to 1.6 times their
            // rate.
            for (float u = 0f; u < 1f; u += Time.unscaledDeltaTime / 1.7f)
            {
                float e = Mathf.SmoothStep(0, 1, u);
                pitPos = Vector3.Lerp(hold0, hold1, e);
                pitYaw = yaw0 + dyaw * e;
                pitPitch = Mathf.Lerp(pit0, pit1, e);
                PitSurge(1f + e * 0.6f);
                yield return null;
            }
            pitPos = hold1; pitYaw = yaw1; pitPitch = pit1;
            pitBodyFree = true;
            // Namtar curls up, rises out of the shove, and plunges.
            Vector3 held = body.transform.localPosition;
            // The lift point is 1.1 up and 1.7 ahead of the view position.
            Vector3 lifted = pitPos + new Vector3(0f, 2f - 0.9f, 1.7f);
            Quaternion r0 = body.transform.localRotation;
            for (float u = 0f; u < 1f; u += Time.unscaledDeltaTime / 1.4f)
            {
                float e = Mathf.SmoothStep(0, 1, u);
                // A small sine tremble of 0.015 rides on the lift.
                body.transform.localPosition = Vector3.Lerp(held, lifted, e) + Vector3.up * Mathf.Sin(u * 12f) * 0.015f;
                body.transform.localRotation = Quaternion.Slerp(r0, Quaternion.Euler(0, -20, -70), e);
                body.transform.localScale = Vector3.one * Mathf.Lerp(0.62f, 1f, e);
                PitSurge(1.6f + e * 0.8f);
                yield return null;
            }
            Vector3 s0 = body.transform.localPosition;
            Vector3 target = new Vector3(0f, 1.3f, 0.3f);
            Vector3 ctrl = new Vector3(0f, 12f, -3.5f);
            PitAudio("MONSTER_Roar_01_mono", .5f, .5f, false, true);
            for (float u = 0f; u < 1f; u += Time.unscaledDeltaTime / 1.5f)
            {
                // Blends 35 percent smoothstep with 65 percent linear so the fall never stalls; u
                // = 0.25 gives e of about 0.22.
                float e = u * u * (3 - 2 * u) * 0.35f + u * 0.65f;
                // Quadratic Bezier from the lift point through a control 12 high, landing at the
                // target over the Pit.
                body.transform.localPosition = ((1 - e) * (1 - e)) * s0 + 2 * (1 - e) * e * ctrl + e * e * target;
                body.transform.localRotation = Quaternion.Euler(e * 640f, 20 + e * 220f, -70 + e * 300f);
                yield return null;
            }
            body.transform.localPosition = target;
            // The remains are consumed.
            foreach (var m in party) m.items.RemoveAll(i => i.name == RemainsName);
            FinalMark(5);
            if (fm != null) fm.Die();
            // Slow motion runs 1.5 real seconds; shockwaves and other effects use unscaled time
            // and stay at full speed.
            StartCoroutine(PitSlowMo(1.5f));
            StartCoroutine(PitShockwave(0f, new Color(1f, .75f, .35f, 0.9f), 55f, 1.7f, 2.2f));
            StartCoroutine(PitShockwave(0.45f, new Color(1f, .45f, .15f, 0.7f), 70f, 2.2f, 1.2f));
            pitShake = 1.9f;
            pitGlowMul = 3.4f;
            PitSurge(3.8f);
            PitSpawn("Finale/RealFire", "FireExplosionBigArcsHR", new Vector3(0f, 1.3f, 0f), 2.8f);
            PitSpawn("Finale/Legacy", "BigExplosionEffect", new Vector3(0f, 1.3f, 0f), 3.2f);
            Vfx.Spawn("Prefabs/Combat/Explosions/MagicSoftExplosion/MagicSoftExplosionFire", pitOrigin + new Vector3(0f, 2.2f, 0f), cam, 6f, 6f);
            Vfx.Spawn("Prefabs/Combat/Death/Souls/SoulEvilDeath", pitOrigin + new Vector3(0f, 2.4f, 0f), cam, 4.5f, 6f);
            PitAudio("MONSTER_Cry_mono", 1f, .52f, false, true);
            PitAudio("ZOMBIE_Scream_01_mono", .85f, .46f, false, true);
            PitAudio("THUNDER_Clap_Rumble_01_stereo", 1f, .8f, false, false);
            PitEmitter(body.transform, Vector3.zero, 0.4f, 60f, new Vector2(0.5f, 1.1f), new Vector2(0.6f, 1.2f), 2.5f, PitGrad(new Color(1f, .95f, .6f), new Color(1f, .5f, .1f), new Color(.3f, .05f, .02f), 0.9f), -0.05f, false);
            // Namtar burns up before the Pit takes him.
            var origCols = new List<Color>();
            foreach (var m in mats) origCols.Add(m.color);
            const float SinkTime = 5.4f;
            float nextBolt = 0.4f;
            bool cleared = false;
            for (float u = 0f; u < 1f; u += Time.unscaledDeltaTime / SinkTime)
            {
                float e = Mathf.SmoothStep(0, 1, u);
                // Sinks from 1.3 to -1.4 while the sideways wobble dies out and the body shrinks
                // to 0.55.
                body.transform.localPosition = new Vector3(Mathf.Sin(u * 9f) * 0.12f * (1 - e), Mathf.Lerp(1.3f, -1.4f, e), 0.3f - 0.3f * e);
                body.transform.localRotation = Quaternion.Euler(640f + e * 40f, 240f + u * 160f, 230 + Mathf.Sin(u * 11f) * 12);
                body.transform.localScale = Vector3.one * Mathf.Lerp(1f, 0.55f, e);
                for (int i = 0; i < mats.Count; i++)
                    if (mats[i] != null) mats[i].color = Color.Lerp(origCols[i], new Color(.08f, .03f, .02f), Mathf.Clamp01(u * 2.2f));
                // Lightning every 0.9 s starting at 0.4 s: 0.4, 1.3, 2.2, 3.1, 4.0 and 4.9, six
                // bolts over the 5.4 s sink.
                if (u * SinkTime > nextBolt)
                {
                    nextBolt += 0.9f;
                    PitStrike(1.1f);
                }
                // In the last 45 percent, flames ease from 3.8 to 1.6 and glow from 3.4 to 1.6.
                if (u > 0.55f)
                {
                    PitSurge(Mathf.Lerp(3.8f, 1.6f, (u - 0.55f) / 0.45f));
                    pitGlowMul = Mathf.Lerp(3.4f, 1.6f, (u - 0.55f) / 0.45f);
                }
                // The cleared flag starts PitBreak only once, at 86 percent of the sink.
                if (u > 0.86f && !cleared) { cleared = true; StartCoroutine(PitBreak()); }
                yield return null;
            }
            // The body is gone after the sink, so pitBody is cleared so that a later throw builds
            // a new one.
            Destroy(body);
            pitBody = null;
            while (!cleared) yield return null;
            yield return new WaitForSecondsRealtime(2.2f);
            pitPhase = PitPhase.After;
            // The After phase's prompts appear 3.5 s later.
            pitEscapeAt = Time.unscaledTime + 3.5f;
            StartCoroutine(PitQueenFlight());
        }
        private IEnumerator PitQueenFlight()
        {
            if (pitRoot == null) yield break;
            // The queen starts at angle -2.2 rad on a circle of radius 28 around the pit, 60 high.
            float ang = -2.2f;
            GameObject q = HallActor(pitRoot.transform, "PitQueen", "DragonQueen_1", new Vector3(Mathf.Sin(ang) * 28f, 60f, Mathf.Cos(ang) * 28f), 0f, 13f);
            if (q == null) yield break;
            FoeModel qm;
            hallModels.TryGetValue("PitQueen", out qm);
            var ent = FoeModels.Get() != null ? FoeModels.Get().Find("DragonQueen_1") : null;
            // Uses the forward flight clip, or hover if the model lacks it.
            AnimationClip fly = GemClip(ent, "flying fwd") ?? GemClip(ent, "hover");
            if (qm != null && fly != null) qm.PlayClip(fly, true, -1f, 1f);
            Sfx.Play("mroar", 0.6f, 0.45f);
            float tt = 0f; bool queenShot = false;
            while (q != null && pitOn)
            {
                float dt = Time.unscaledDeltaTime;
                tt += dt;
                // Circles at 0.3 rad per second, about 21 s per lap.
                ang += dt * 0.3f;
                // Descends from 60 to 12.5 over the first 7 s, with a 1.5 bob.
                float alt = Mathf.Lerp(60f, 12.5f, Mathf.SmoothStep(0f, 1f, tt / 7f)) + Mathf.Sin(ang * 2.3f) * 1.5f;
                // During a self-test run, after 9 s the view is aimed at the queen once and a
                // screenshot is taken.
                if (selfTestRun && !queenShot && tt > 9f)
                {
                    queenShot = true;
                    Vector3 toq = q.transform.localPosition - pitPos;
                    pitYaw = Mathf.Atan2(toq.x, toq.z) * Mathf.Rad2Deg;
                    pitPitch = -Mathf.Atan2(toq.y, new Vector2(toq.x, toq.z).magnitude) * Mathf.Rad2Deg;
                    yield return null;
                    yield return ShotTo("E:/Unity/DragonWars/Tour/pit_queen.png");
                }
                q.transform.localPosition = new Vector3(Mathf.Sin(ang) * 28f, alt, Mathf.Cos(ang) * 28f);
                // Heading follows the circle's tangent, with a 16 degree bank toward the turn.
                q.transform.localRotation = Quaternion.Euler(0, Mathf.Atan2(Mathf.Cos(ang), -Mathf.Sin(ang)) * Mathf.Rad2Deg, 0) * Quaternion.Euler(0f, 0f, -16f);
                yield return null;
            }
        }
    }
}
