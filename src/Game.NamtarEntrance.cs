/*
 * Plays the Namtar entrance cinematic as one coroutine and then hands off to the fight. It first
 * resets the shared cine* camera and effect fields. It then steps through timed acts: a storm
 * build-up, floor cracks, a sky vortex with lightning, Namtar's fall and slam, his spoken lines
 * and a camera descent. Each act runs through a CineFor callback that moves bodies, lights, camera
 * and audio every frame. Act 1 and the body creation always run, and each later act is gated on
 * arenaSkip. The closing block always runs: it destroys the looping sounds and the body, restores
 * saved colors, scales, volumes and the camera, then starts the fight.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace DragonWars
{
    public partial class Game : MonoBehaviour
    {
        /// <summary>
        /// Reset to false at the start and checked before every act after the first, so once it
        /// turns true the rest of the sequence drops straight to the closing restore block.
        /// </summary>
        bool arenaSkip;
        /// <summary>
        /// Point the hover is based on: set to the landing spot after the slam, then to the raised
        /// position h1, and read again as the descent's start.
        /// </summary>
        Vector3 cineHoverBase;
        /// <summary>
        /// True while Namtar holds still at cineHoverBase; cleared during the raise and again after
        /// the last line.
        /// </summary>
        bool cineHovering;
        /// <summary>
        /// Set only during Act 1 and cleared when the sky tears and again in the closing block.
        /// </summary>
        bool cineHush;
        /// <summary>
        /// While true the camera aims at cineLookAt; it is cleared at each new camera setup and in
        /// the closing block.
        /// </summary>
        bool cineLookOverride;
        /// <summary>
        /// Camera roll in degrees; each Namtar line sets its sign by line parity, and the closing
        /// block resets it to 0.
        /// </summary>
        float cineRoll;

        /// <summary>
        /// Yields one act at a time, mostly through CineFor, whose callback gets a progress value
        /// t; every state field it touches is set back at the end so the fight starts from a
        /// neutral camera.
        /// </summary>
        IEnumerator NamtarEntrance()
        {
            // Clears every shared cinematic field first so nothing left over from an earlier run
            // leaks into this one.
            arenaCine = true; cineRotInit = false; cineDark = 0; arenaSkip = false; cineEnding = false; arenaBars = 0; cineText = null;
            cineShake = 0; cineHush = false; cineHovering = false; cineLookOverride = false; cineDim = 1f; cineRoll = 0; cineFov = BaseFov; cineVignette = 0; cineStrobe = 0; cineJitter = 0;
            // cineMats and cineMatOrig are parallel lists, index-matched; the closing block uses
            // them to restore the darkened materials.
            cineMats.Clear(); cineMatOrig.Clear();
            // Camera rest pose, reused as the target the camera drifts back to during the lines
            // and as the descent's start.
            Vector3 eye = new Vector3(0, 1.6f, -6f);
            cineCamPos = eye;
            cineLookOverride = true;
            cineLookAt = new Vector3(0, 13f, 30f);
            Transform root = pitRoot.transform;
            AudioSource heart = null, wind = null, chant = null; GameObject vortex = null; Light vortexLight = null;
            Transform eyeT = root.Find("Eye of Namtar"), coreT = root.Find("Eye core");
            // Null when the child is missing, so every later use is guarded.
            var eyeLight = root.Find("Eye light") ? root.Find("Eye light").GetComponent<Light>() : null;
            // Saved before any act so the closing block can restore the eye and core scales; 10
            // and 3 are fallbacks if the children are missing.
            Vector3 eyeScale = eyeT ? eyeT.localScale : Vector3.one * 10, coreScale = coreT ? coreT.localScale : Vector3.one * 3;
            // One frame passes with the reset state before Act 1 begins.
            yield return null;

            // Act 1 — The Witness (0-5s): the eye watches; the air holds breath.
            cineHush = true;
            pitStorm01 = 0;
            if (pitChant) pitChant.volume = 0;
            // Cuts the furnace to 15% for the hush; the closing block sets it back to an absolute
            // level from the sound settings.
            if (pitFurnace) pitFurnace.volume *= 0.15f;
            heart = PitAudio("Heartbeat_Pulse_04_loop_mono", 0.95f, 0.72f, true, false);
            wind = PitAudio("WIND_Storm_Blowing_Howling_03_loop_mono", 0.05f, 0.8f, true, false);
            // Storm intensity eases from 0 to 0.95 over the five seconds.
            yield return CineFor(5f, t => { pitStorm01 = Mathf.SmoothStep(0, 0.95f, t); });

            // Act 2 — The Opening (5-10s): the floor splits, braziers go purple.
            var cracks = new List<Transform>(); var crackDir = new List<Vector3>(); var crackLen = new List<float>();
            if (!arenaSkip)
            {
                PitAudio("FRICTION_Stone_Slide_Rumble_03_mono", 1f, 0.55f, false, true);
                PitAudio("EXPLOSION_Long_Distant_Impact_Rumble_mono", 0.95f, 0.7f, false, false);
                PitAudio("DESTRUCTION_Rocks_01_mono", 0.85f, 0.65f, false, true);
                var glowM = PitSprite(Texture2D.whiteTexture, new Color(1f, 0.38f, 0.1f, 0.95f), 3002);
                // Eighteen cracks fan across 160 degrees in steps of 160/17, about 9.4 degrees,
                // each jittered by ±4 and turned 180 degrees.
                for (int i = 0; i < 18; i++)
                {
                    float ang = Mathf.Lerp(-80f, 80f, i / 17f) + UnityEngine.Random.Range(-4f, 4f) + 180f;
                    Vector3 d = Quaternion.Euler(0f, ang, 0f) * Vector3.forward;
                    GameObject c = PitBox(root, new Vector3(0, 0.06f, 26f), new Vector3(0.5f, 0.02f, 0.01f), pitStoneMat);
                    c.GetComponent<Renderer>().sharedMaterial = glowM;
                    cracks.Add(c.transform); crackDir.Add(d); crackLen.Add(UnityEngine.Random.Range(26f, 38f));
                }
                // Braziers turn purple here; the closing block sets them back to orange.
                foreach (var l in pitBraziers) if (l) l.color = new Color(0.7f, 0.3f, 1f);
                PitSurge(3.2f);
                yield return CineFor(4.8f, t =>
                {
                    for (int i = 0; i < cracks.Count; i++)
                    {
                        // Each crack grows 14 units per second but is capped at crackLen[i]*t, so
                        // with a length of 30 it can be at most 15 long at t = 0.5.
                        float p = Mathf.Clamp(cracks[i].localScale.y + Time.deltaTime * 14f, 0.02f, crackLen[i] * t);
                        cracks[i].localScale = new Vector3(0.5f, p, 0.01f);
                        // Offsetting by half the length along its direction keeps one end of the
                        // crack fixed at the center.
                        cracks[i].localPosition = new Vector3(0f, 0.06f, 0f) + crackDir[i] * (p / 2);
                    }
                });
            }

            // Act 3 — The Summons (10-16s): the sky tears, Namtar falls.
            GameObject body;
            if (!arenaSkip)
            {
                PitAudio("SPACE_WARP_Complex_01_Deep_mono", 1f, 0.75f, false, true);
                PitAudio("MAGIC_SPELL_Dark_Pulse_Echo_mono", 0.95f, 0.65f, false, true);
                chant = PitAudio("DEMON_Deep_Voice_Chant_03_loop_mono", 0.1f, 0.7f, true, false);
                var vp = Resources.Load<GameObject>("ETFX/Prefabs/Interactive/Portals/VortexPortal/VortexPortalPurple");
                Vector3 vpos = new Vector3(0, 78f, 36f);
                if (vp)
                {
                    vortex = Instantiate(vp, root);
                    vortex.name = "Tear in the sky"; vortex.transform.localPosition = vpos; vortex.transform.localScale = Vector3.one * 0.1f;
                }
                // The light is made even if the portal prefab failed to load, so the sky still
                // glows.
                vortexLight = new GameObject("Vortex light").AddComponent<Light>();
                vortexLight.transform.SetParent(root, false); vortexLight.transform.localPosition = vpos - new Vector3(0, 8f, 4f);
                vortexLight.type = LightType.Point; vortexLight.range = 180f; vortexLight.intensity = 0; vortexLight.color = new Color(0.7f, 0.35f, 1f);
                cineHush = false; pitStorm01 = 0.9f;
                float nextBolt = 0;
                yield return CineFor(5.2f, t =>
                {
                    if (vortex) vortex.transform.localScale = Vector3.one * Mathf.SmoothStep(0.1f, 11f, t);
                    if (vortexLight) vortexLight.intensity = Mathf.SmoothStep(0, 1.6f, t) * (1f + 0.35f * Mathf.Sin(Time.unscaledTime * (8f + 5f * t)));
                    // Chant volume ramps with t up to 0.32 times the player's volume and master,
                    // or 0 when muted.
                    if (pitChant) pitChant.volume = Sfx.Muted ? 0f : Mathf.Clamp01(t) * 0.32f * Sfx.Volume * Sfx.Master;
                    if (t >= nextBolt)
                    {
                        float tt = Time.unscaledTime;
                        float w = UnityEngine.Random.Range(2.2f, 3.6f);
                        // Each bolt runs from a random sky point 100 up toward a jittered point
                        // near the vortex, and gets the current unscaled time and that time plus
                        // w, which is 2.2 to 3.6.
                        PitBolt(pitOrigin + new Vector3(UnityEngine.Random.Range(-60f, 60f), 100f, UnityEngine.Random.Range(12f, 70f)), vpos + new Vector3(UnityEngine.Random.Range(-14f, 14f), -1.5f, UnityEngine.Random.Range(-8f, 8f)), tt, tt + w, Color.white, 2.6f);
                        nextBolt = (t + 0.2f * w) * 5.2f;
                    }
                });
            }

            // The cut: Namtar drops from the sky.
            body = PitMakeBody(out FoeModel namtar, out List<Material> mats, cineBodyH);
            // Created whether or not the acts were skipped, so the closing Destroy(body) always
            // has a target; cineBody exposes it until cleanup nulls it.
            cineBody = body.transform;
            Vector3 landing = new Vector3(0f, 0.2f, 12f);
            body.transform.localPosition = new Vector3(0f, 90f, 36f);
            // Records each material's color before darkening it so the closing block can put it
            // back.
            foreach (var mm in mats) { cineMats.Add(mm); cineMatOrig.Add(mm.color); mm.color = new Color(0.02f, 0.01f, 0.04f); }
            PitEmitter(body.transform, Vector3.zero, 0.8f, 110f, new Vector2(0.8f, 1.8f), new Vector2(0.7f, 1.4f), 1.6f, PitGrad(new Color(0.9f, 0.55f, 1f), new Color(0.6f, 0.15f, 0.8f), new Color(0.2f, 0.02f, 0.3f), 0.9f), -0.05f, false);
            PitEmitter(body.transform, new Vector3(0f, 2.5f, -1f), 1.2f, 60f, new Vector2(2f, 4f), new Vector2(1.2f, 2.2f), -0.5f, PitGrad(new Color(0.05f, 0.03f, 0.08f), new Color(0.04f, 0.02f, 0.06f), new Color(0.02f, 0.01f, 0.03f), 0.7f), 0f, true);
            Light aura = new GameObject("Namtar aura").AddComponent<Light>();
            aura.transform.SetParent(body.transform, false); aura.transform.localPosition = new Vector3(0, 2f, 2f);
            aura.type = LightType.Point; aura.range = 40f; aura.intensity = 5f; aura.color = new Color(0.72f, 0.3f, 1f);
            // Adds two glowing eye spheres at x = ±0.55, 37% up the body; their colliders are
            // removed.
            foreach (float ex in new[] { -0.55f, 0.55f })
            {
                GameObject ey = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                Destroy(ey.GetComponent<Collider>());
                ey.transform.SetParent(body.transform, false);
                ey.transform.localPosition = new Vector3(ex, cineBodyH * 0.37f, cineBodyH * 0.1f);
                ey.transform.localScale = Vector3.one * 1.1f;
                ey.GetComponent<Renderer>().sharedMaterial = PitSprite(PitGlowTex(), new Color(1f, 0.25f, 0.15f, 1f), 3060);
            }
            if (!arenaSkip)
            {
                PitAudio("MAGIC_SPELL_Slow_In_Muffled_Boom_mono", 1f, 0.55f, false, true);
                PitAudio("MONSTER_Growl_Deep_01_Long_mono", 0.95f, 0.42f, false, true);
                cineLookOverride = false; cineCamPos = new Vector3(0, 0.9f, -5f); cineFov = 80f; cineRoll = 0;
                Vector3 top = new Vector3(0f, 78f, 36f), hov = new Vector3(0f, 24f, 15f);
                int lastStep = -1;
                yield return CineFor(5.2f, t =>
                {
                    body.transform.localPosition = Vector3.Lerp(top, hov, Mathf.SmoothStep(0, 1, t));

                    // s flips between 0 and 1 at 5 to 8 times a second of unscaled time; each flip
                    // plays Rumble_03 for 0 or Rumble_04 for 1.
                    int s = (int)Mathf.Floor(Time.unscaledTime * (5f + 3f * t)) % 2;
                    if (s != lastStep) { lastStep = s; PitAudio("FRICTION_Stone_Slide_Rumble_0" + (3 + s) + "_mono", 0.55f, 0.35f, false, true); }
                });

                if (!arenaSkip)
                {
                    PitAudio("IMPACT_Incoming_Reverse_Crackle_Bang_01_mono", 1f, 0.8f, false, false);
                    // Captures where the descent ended so the half-second dash to the landing
                    // starts from there.
                    Vector3 from = body.transform.localPosition;
                    yield return CineFor(0.5f, t => body.transform.localPosition = Vector3.Lerp(from, landing, t));
                }

                if (!arenaSkip)
                {
                    // Slam.
                    body.transform.localPosition = landing;
                    cineShake = 1.5f; cineFov = 56f; cineStrobe = 1f; cineDark = 0.08f; cineRoll = 0f;
                    // Nulled after destroying so the closing block does not destroy it a second
                    // time.
                    if (heart) { Destroy(heart.gameObject); heart = null; }
                    PitAudio("EXPLOSION_Medium_Impact_Rumble_Tail_mono", 1f, 0.7f, false, true);
                    PitAudio("DESTRUCTION_Rocks_01_mono", 1f, 0.55f, false, true);
                    PitAudio("THUNDER_Clap_Rumble_02_stereo", 1f, 0.7f, false, false);
                    // Three overlapping shockwaves, pink, orange and violet, whose first argument
                    // steps 0, 0.35, 0.7 and whose third steps 70, 85, 100.
                    StartCoroutine(PitShockwave(0f, new Color(1f, 0.7f, 0.95f, 0.95f), 70f, 1.9f, 0.4f));
                    StartCoroutine(PitShockwave(0.35f, new Color(1f, 0.4f, 0.2f, 0.8f), 85f, 2.3f, 0.4f));
                    StartCoroutine(PitShockwave(0.7f, new Color(0.7f, 0.3f, 1f, 0.7f), 100f, 2.8f, 0.4f));
                    PitSpawn("Finale/RealFire", "FireExplosionGroundRadialHR", landing + new Vector3(0f, 0.3f, 0f), 3.2f);
                    PitSpawn("Finale/Legacy", "BigExplosionEffect", landing + new Vector3(0f, 0.5f, 0f), 3.5f);
                    Vfx.Spawn("Prefabs/Combat/Explosions/MagicSoftExplosion/MagicSoftExplosionFire", pitOrigin + landing + Vector3.up * 1.5f, cam, 7f, 5f);
                    StartCoroutine(PitSlowMo(1.3f));
                    PitStrike(1.6f);
                    cineHoverBase = landing; cineHovering = true;
                    CineShowLine(NamtarLines[0], 3.5f, new Color(1f, 0.55f, 0.6f));
                    PitAudio("MONSTER_Growl_Deep_01_Long_mono", 1f, 0.5f, false, true);
                    PitAudio("VOICE_Male_B_Haha_Evil_01_mono", 0.9f, 0.5f, false, true);
                    if (namtar) namtar.Attack();
                    cineCamPos = new Vector3(0, 1.2f, -2f); cineLookOverride = false;
                    // Each frame closes 15% of the gap to the pulled-back pose, so this ease
                    // depends on frame rate.
                    yield return CineFor(CineLineTime(NamtarLines[0]), t => { cineCamPos = Vector3.Lerp(cineCamPos, new Vector3(0, 2.2f, -4.5f), 0.15f); });
                }
            }

            // Slowly raise Namtar to the hover height.
            if (!arenaSkip)
            {
                cineText = null;
                PitAudio("DEMON_Deep_Voice_Chant_05_loop_mono", 0f, 0.7f, false, true);
                PitAudio("ANIMAL_Dragon_Growl_03_mono", 0.9f, 0.6f, false, true);
                PitAudio("FRICTION_Stone_Slide_Rumble_03_mono", 0.7f, 0.5f, false, true);
                Vector3 h0 = landing, h1 = new Vector3(0f, 8.2f, 28.2f);
                cineHovering = false;
                // Namtar rises from the landing spot to h1 over 5.5 seconds; hovering is off until
                // he arrives.
                yield return CineFor(5.5f, t => body.transform.localPosition = Vector3.Lerp(h0, h1, Mathf.SmoothStep(0, 1f, t)));
                cineHoverBase = h1; cineHovering = true;
            }
            var ringC = new Color(1f, 0.5f, 0.55f);
            Vector3[] linePos = { new Vector3(4f, 8f, 21f), new Vector3(-4f, 5f, 18f), new Vector3(0f, 10f, 14f), new Vector3(0f, 4.5f, 9f) };
            for (int i = 1; i < NamtarLines.Length && !arenaSkip; i++)
            {
                bool last = i == NamtarLines.Length - 1;
                // The fourth line is the quiet one: it shows for 0.6 in a pale color with a
                // vignette instead of the growl, shake and FOV punch.
                bool arrival = i == 3;
                CineShowLine(NamtarLines[i], arrival ? 0.6f : 3.5f, arrival ? new Color(0.85f, 0.75f, 0.95f) : ringC);
                if (arrival)
                {
                    PitAudio("MONSTER_Breath_03_Slow_mono", 0.9f, 0.5f, false, true);
                    PitAudio("VOICE_Male_B_Haha_Evil_02_mono", 0.8f, 0.45f, false, true);
                    cineVignette = 0.8f;
                }
                else
                {
                    // Odd lines growl and even lines laugh, with a third argument that rises by
                    // 0.03 per line.
                    PitAudio(i % 2 == 1 ? "MONSTER_Growl_Deep_01_Long_mono" : "VOICE_Male_B_Haha_Evil_02_mono", 1f, 0.48f + 0.03f * i, false, true);
                    PitAudio("MAGIC_SPELL_Dark_Pulse_Echo_mono", 0.7f, 0.6f, false, true);
                    cineFov = 58f; cineShake = Mathf.Max(cineShake, 0.45f);
                }
                PitStrike(2f);
                cineStrobe = Mathf.Max(cineStrobe, 0.5f);
                cineRoll = (i % 2 == 0 ? 1f : -1f) * (arrival ? 1.5f : 5f);
                cineDark = arrival ? 0.5f : 0.3f;
                if (eyeLight) eyeLight.intensity = 10f;

                // Talk gesture for Namtar lines.
                if (namtar && !arrival) namtar.Attack();

                GameObject ring = null;
                if (last)
                {
                    PitAudio("THUNDER_Clap_Rumble_03_stereo", 1f, 0.7f, false, false);
                    PitAudio("MONSTER_Cry_mono", 1f, 0.45f, false, true);
                    cineShake = 0.9f;
                    PitSurge(4f);
                    // The final line adds thunder, a bigger surge and pushes the eye light to 14
                    // instead of 10.
                    if (eyeLight) eyeLight.intensity = 14f;
                }
                yield return CineFor(CineLineTime(NamtarLines[i]), t =>
                {
                    // Each frame eases 8% of the way back to the rest pose.
                    cineCamPos = Vector3.Lerp(cineCamPos, eye, 0.08f);
                });
                if (ring) Destroy(ring);
                // Drops the eye light back to its resting 3.2 after each line.
                if (eyeLight) eyeLight.intensity = 3.2f;
                ring = null;
            }
            cineText = null;
            cineHovering = false;

            // Act 4 — Descent: the camera falls.
            if (!arenaSkip)
            {
                PitAudio("MONSTER_Cry_mono", 1f, 0.42f, false, true);
                PitAudio("MONSTER_Growl_Deep_01_Long_mono", 1f, 0.4f, false, true);
                Vector3 d0 = cineHoverBase, d1 = new Vector3(0f, 3f, -2.5f);
                cineCamPos = eye; cineLookOverride = false;
                // SmoothStep to 0.95 means the camera covers 95% of the way toward d1 in one
                // second.
                yield return CineFor(1f, t => cineCamPos = Vector3.Lerp(eye, d1, Mathf.SmoothStep(0, 0.95f, t)));
            }

            finaleFlashAt = Time.unscaledTime; cineStrobe = 1f; cineEnding = true; cineText = null;
            PitAudio("THUNDER_Clap_Rumble_01_stereo", 1f, 0.9f, false, false);
            // Real-time wait, so it lasts 0.2 s whatever time scale the slow-motion left behind.
            yield return new WaitForSecondsRealtime(0.2f);
            if (heart) Destroy(heart.gameObject);
            if (wind) Destroy(wind.gameObject);
            if (chant) Destroy(chant.gameObject);
            Destroy(body);
            cineBody = null;
            // Forces the vortex and its light to the end values of the Act 3 ramps, so a skip
            // leaves the same end state.
            if (vortex) vortex.transform.localScale = Vector3.one * 11f;
            if (vortexLight) vortexLight.intensity = 1.6f;
            foreach (var l in pitBraziers) if (l) l.color = new Color(1f, 0.5f, 0.2f);
            PitSurge(1f);
            if (eyeT) eyeT.localScale = eyeScale;
            if (coreT) coreT.localScale = coreScale;
            if (eyeLight) eyeLight.intensity = 3.2f;
            // Restores the colors saved when the body was darkened; destroyed materials are
            // skipped.
            for (int i = 0; i < cineMats.Count; i++) if (cineMats[i]) cineMats[i].color = cineMatOrig[i];
            cineHush = false; cineDim = 1f; cineRoll = 0; cineVignette = 0; cineDark = 0; cineLookOverride = false; cineJitter = 0;
            pitStorm01 = 0.9f; cineRotInit = false;
            // Both loops are set from the sound settings rather than restored, and go silent when
            // muted.
            if (pitChant) pitChant.volume = Sfx.Muted ? 0f : Mathf.Clamp01(0.32f * Sfx.Volume * Sfx.Master);
            if (pitFurnace) pitFurnace.volume = Sfx.Muted ? 0f : Mathf.Clamp01(0.5f * Sfx.Volume * Sfx.Master);
            // Snaps the camera to targetPos with no rotation, restores the base FOV and normal
            // time, then ends the cinematic and starts the fight.
            cam.transform.position = targetPos;
            cam.transform.rotation = Quaternion.identity;
            cam.fieldOfView = BaseFov; Time.timeScale = 1f; arenaCine = false;
            arenaBars = 0; arenaEntering = false; arenaRiseSkip = true;
            StartFightForScript();
        }
    }
}
