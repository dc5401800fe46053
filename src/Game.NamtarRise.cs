/*
 * Plays the scripted cutscene in which the dungeon boss rises in the pit, and watches the hero's
 * position in two cell maps to start escort and prison scenes. NamtarRise is a coroutine that
 * drives shared cinematic fields (camera position, look target, darkness, strobe, shake, field of
 * view) through timed phases run by CineFor, with each phase after the first gated on arenaSkip.
 * It then destroys everything it built, restores pit lighting and audio, sets arenaRiseSkip and
 * calls StartFightForScript. CellTick tests the current map, the hero's grid position and VM flags
 * and registers, and starts at most one scene or step script per call.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using DragonWars.Vm;

namespace DragonWars
{
    public partial class Game : MonoBehaviour
    {
        /// <summary>
        /// When set, the next CellTick that finds the hero exploring on tile (7,3) of map 105
        /// clears it and runs that tile's step script.
        /// </summary>
        bool cellEscort;
        /// <summary>
        /// While true, CellTick starts no further cell scene.
        /// </summary>
        bool cellSceneBusy;
        /// <summary>
        /// Darkness applied over the scene; the phases move it down from 0.5 to 0.1, and teardown
        /// sets it back to 0.
        /// </summary>
        float cineDark;
        /// <summary>
        /// Camera target in pit-local space; bolts add pitOrigin to the same offsets to get world
        /// positions.
        /// </summary>
        Vector3 cineLookAt;
        /// <summary>
        /// Flash strength; strikes raise it with Mathf.Max, so a weaker strike never cuts short a
        /// brighter flash already showing.
        /// </summary>
        float cineStrobe;
        float cineVignette;
        /// <summary>
        /// Furnace loop that the rise turns down to a fifth; teardown sets it to an absolute level
        /// rather than undoing the cut.
        /// </summary>
        AudioSource pitFurnace;
        /// <summary>
        /// Latch so the map 106 scene plays once per visit; it is cleared whenever the map is
        /// neither 105 nor 106.
        /// </summary>
        bool prisonSceneDone;

        // the dungeon's opening: the rise in the dark, then the boss is on you
        System.Collections.IEnumerator NamtarRise()
        {
            // Resets every shared cine field and the material lists so values left by an earlier
            // cutscene don't leak into this one.
            arenaCine = true;
            cineRotInit = false;
            cineDark = 0f; arenaSkip = false; cineEnding = false; arenaBars = 0f;
            cineText = null; cineShake = 0f; cineHush = true; cineHovering = false;
            cineLookOverride = true; cineDim = 1f; cineRoll = 0f;
            cineFov = 64f; cineVignette = 0f; cineStrobe = 0f; cineJitter = 0f;
            cineMats.Clear(); cineMatOrig.Clear(); cineBody = null;

            // riseCount grows on every rise, so each one is stronger: rise 0 gives NamtarEvil 1
            // and scale 1.12, while rise 2 gives 3 and 1.36. Tints cycle by modulo.
            int rise = riseCount++;
            Color tint = RiseTints[rise % RiseTints.Length];
            Bestiary.NamtarTint = tint;
            Bestiary.NamtarEvil = rise + 1;
            float scale = 1f + 0.12f * (rise + 1);
            // Glow is the tint at 55% brightness with alpha 0.9; a tint of (1, 0.5, 0) gives
            // (0.55, 0.275, 0).
            Color glow = new Color(Mathf.Clamp01(tint.r * 0.55f), Mathf.Clamp01(tint.g * 0.55f),
                Mathf.Clamp01(tint.b * 0.55f), 0.9f);

            Transform root = pitRoot.transform;
            Vector3 eye = new Vector3(0, 1.6f, -6f);
            Vector3 spot = new Vector3(0, 0, 9f);
            // Boss height scales with the rise, and standPos lifts the body by half of it.
            float H = 6f * scale;
            cineCamPos = new Vector3(0, 0.7f, -3.5f);
            cineLookAt = spot + new Vector3(0, 0.4f, 0);
            yield return null;

            // — the pit with its crowd gone and the storm at our backs —
            pitStorm01 = 0f;
            if (pitChant != null) pitChant.volume = 0f;
            // A multiplicative cut, so it compounds if the furnace was already lowered; teardown
            // writes a fixed level instead.
            if (pitFurnace != null) pitFurnace.volume *= 0.2f;
            AudioSource heart = PitAudio("Heartbeat_Pulse_04_loop_mono", 0.9f, 0.7f, true, false);
            AudioSource wind = PitAudio("WIND_Storm_Blowing_Howling_03_loop_mono", 0.05f, 0.8f, true, false);

            FoeModel boss;
            List<Material> mats;
            GameObject body = PitMakeBody(out boss, out mats, H, null, null);
            Transform bt = body.transform;
            Quaternion standRot = Quaternion.LookRotation(new Vector3(0, 0, -1));
            // Tipping the standing facing 90° about X lays the body on its back, and lyingPos
            // keeps it just above the floor.
            Quaternion lyingRot = Quaternion.Euler(90, 0, 0) * standRot;   // upright → on its back
            Vector3 lyingPos = spot + new Vector3(0, 0.55f, 0);
            Vector3 standPos = spot + new Vector3(0, H * 0.5f, 0);
            bt.localPosition = lyingPos;
            bt.localRotation = lyingRot;
            // Each material is tinted, and that tinted colour is stored in cineMatOrig at the same
            // index before dimming to 30%. The wake phase lerps from 30% of the stored colour, so
            // the two lists must stay parallel.
            foreach (var m in mats)
            {
                m.color = m.color * tint;
                cineMats.Add(m);
                cineMatOrig.Add(m.color);
                m.color = m.color * 0.3f;   // half-seen in the dark to start
            }

            // a tinted aura that swells, plus glowing motes spiralling into her
            Light aura = new GameObject("Rise aura").AddComponent<Light>();
            aura.transform.SetParent(root, false);
            aura.transform.localPosition = spot + new Vector3(0, 2.5f, 0);
            aura.type = LightType.Point;
            // Range grows 6 per rise (22, 28, 34…). Intensity starts at 0 and swells during the
            // surge.
            aura.range = 22f + 6f * rise;
            aura.intensity = 0f;
            aura.color = glow;

            var motes = new List<Transform>();
            var moteAng = new List<float>();
            var moteRad = new List<float>();
            var moteSpd = new List<float>();
            var moteHigh = new List<float>();
            Material mm = PitSprite(PitGlowTex(), glow, 3050);
            // Builds 70 hidden quads sharing one glow material, with colliders removed. The angle,
            // radius, speed and height lists are indexed the same as motes.
            for (int i = 0; i < 70; i++)
            {
                GameObject q = GameObject.CreatePrimitive(PrimitiveType.Quad);
                Destroy(q.GetComponent<Collider>());
                q.transform.SetParent(root, false);
                q.transform.localScale = Vector3.one * UnityEngine.Random.Range(0.25f, 0.6f);
                q.GetComponent<Renderer>().sharedMaterial = mm;
                q.SetActive(false);
                motes.Add(q.transform);
                moteAng.Add(UnityEngine.Random.value * 360f);
                moteRad.Add(UnityEngine.Random.Range(2f, 9f));
                moteSpd.Add(UnityEngine.Random.Range(60f, 160f));
                moteHigh.Add(UnityEngine.Random.Range(0f, 5f));
            }
            GameObject vortex = null;
            // If the prefab doesn't load, vortex stays null, and every later use checks for that.
            GameObject vortexPrefab = Resources.Load<GameObject>(
                "ETFX/Prefabs/Interactive/Portals/VortexPortal/VortexPortalPurple");
            if (vortexPrefab != null)
            {
                vortex = Instantiate(vortexPrefab, root);
                vortex.name = "Rise swirl";
                vortex.transform.localPosition = spot + new Vector3(0, 0.15f, 0);
                vortex.transform.localRotation = Quaternion.Euler(90f, 0, 0);
                vortex.transform.localScale = Vector3.one * 0.1f;
            }

            // — something stirs —
            cineName = "";
            cineText = "Something is happening...";
            cineStart = Time.unscaledTime;
            cineJitter = 0.3f;
            cineTextColor = new Color(0.85f, 0.8f, 0.95f);
            // The darkening uses Clamp01(t * 3), so it finishes in the first third of the 3.6 s
            // phase, about 1.2 s, while the vignette and dolly run the full length.
            yield return CineFor(3.6f, t =>
            {
                cineDim = Mathf.Lerp(1f, 0.25f, Mathf.Clamp01(t * 3f));
                cineDark = Mathf.Lerp(0f, 0.5f, Mathf.Clamp01(t * 3f));
                cineVignette = Mathf.Lerp(0f, 0.6f, t);
                cineCamPos = new Vector3(0, 0.7f, -3.5f) + new Vector3(0, 0, 0.8f * t);
                // Wind respects mute and the volume settings; at t = 1 with Volume 0.8 and Master
                // 1 it is 0.25 * 0.8 = 0.2.
                if (wind != null) wind.volume = Sfx.Muted ? 0f : Mathf.Clamp01(Mathf.Lerp(0.05f, 0.25f, t) * Sfx.Volume * Sfx.Master);
                if (heart != null) heart.pitch = Mathf.Lerp(0.7f, 0.9f, t);
            });
            // Each later phase checks arenaSkip, so a skip falls through to the final flash and
            // teardown, and no minions are created.
            if (!arenaSkip)
            {
                PitAudio("SPACE_WARP_Complex_01_Deep_mono", 0.9f, 0.8f, false, true);
                PitAudio("MAGIC_SPELL_Dark_Pulse_Echo_mono", 0.85f, 0.7f, false, true);
                cineText = null;
                PitSurge(2.4f);
                foreach (var l in pitBraziers)
                    if (l != null) l.color = glow;
                foreach (Transform mt in motes) mt.gameObject.SetActive(true);
                // nextBolt starts at 0, so a bolt fires on the first frame and then every 0.3 s,
                // about 14 over the phase. Half of them also strike and strobe.
                float nextBolt = 0f;
                yield return CineFor(4.2f, t =>
                {
                    float k = Ease(t);
                    for (int i = 0; i < motes.Count; i++)
                    {
                        // Spin speed scales from 0.6x to 2.4x as k rises. The radius shrinks
                        // toward 0.4 by k * k, so the motes close in slowly and then fast. Copying
                        // the camera rotation keeps the quads facing the viewer.
                        moteAng[i] += moteSpd[i] * Time.unscaledDeltaTime * (0.6f + k * 1.8f);
                        float rad = Mathf.Lerp(moteRad[i], 0.4f, k * k);
                        float a = moteAng[i] * Mathf.Deg2Rad;
                        motes[i].localPosition = spot + new Vector3(Mathf.Sin(a) * rad,
                            0.4f + moteHigh[i] * (1f - k * 0.6f) + k * 1.5f, Mathf.Cos(a) * rad);
                        motes[i].rotation = cam.transform.rotation;
                    }
                    if (vortex != null) vortex.transform.localScale =
                        Vector3.one * Mathf.Lerp(0.1f, 8f, k);
                    // Peak intensity is 9 on the first rise and 13 on the second.
                    aura.intensity = Mathf.Lerp(0f, 9f + 4f * rise, k);
                    // Taking the maximum keeps any larger shake already set.
                    cineShake = Mathf.Max(cineShake, 0.02f + 0.08f * t);
                    cineCamPos = Vector3.Lerp(new Vector3(0, 0.7f, -2.7f),
                        new Vector3(2.5f, 2.2f, -1f), k);
                    cineLookAt = spot + new Vector3(0, 0.8f + 1.2f * k, 0);
                    cineDark = Mathf.Lerp(0.5f, 0.3f, t);
                    cineFov = Mathf.Lerp(64f, 74f, t);
                    if (heart != null) heart.pitch = Mathf.Lerp(0.9f, 1.4f, t);
                    if (Time.unscaledTime > nextBolt)
                    {
                        nextBolt = Time.unscaledTime + 0.3f;
                        StartCoroutine(CineBolt(pitOrigin + spot + new Vector3(0, 1f, 0)));
                        if (UnityEngine.Random.value < 0.5f)
                        {
                            PitStrike(1.5f);
                            cineStrobe = Mathf.Max(cineStrobe, 0.3f);
                        }
                    }
                });
            }

            // — she wakes; the stone lets her go —
            if (!arenaSkip)
            {
                PitAudio("FRICTION_Stone_Slide_Rumble_03_mono", 1f, 0.6f, false, true);
                PitAudio("MONSTER_Growl_Deep_01_Long_mono", 0.9f, 0.5f, false, true);
                cineCamPos = new Vector3(0, 1.6f, -5.5f);
                yield return CineFor(4.2f, t =>
                {
                    float ph = Ease(t);
                    // st reaches 1 at t = 0.8, so she is fully upright before the phase ends while
                    // colour and camera follow ph over the whole phase. Position uses st * st, so
                    // she lifts late in the turn, with a small sideways sway from Sin(t * 13).
                    float st = Ease(Mathf.Clamp01(t * 1.25f));
                    bt.localRotation = Quaternion.Slerp(lyingRot, standRot, st);
                    bt.localPosition = Vector3.Lerp(lyingPos, standPos, st * st)
                                       + new Vector3(Mathf.Sin(t * 13f) * 0.05f, 0, 0);
                    // Materials can be destroyed with their body, so null entries are skipped.
                    for (int i = 0; i < cineMats.Count; i++)
                        if (cineMats[i] != null)
                            cineMats[i].color = Color.Lerp(cineMatOrig[i] * 0.3f,
                                cineMatOrig[i] * 0.75f + new Color(0.08f, 0.02f, 0.1f), ph);
                    cineLookAt = Vector3.Lerp(spot + new Vector3(0, 1.4f, 0),
                        spot + new Vector3(0, H * 0.7f, 0), ph);
                    cineCamPos = Vector3.Lerp(new Vector3(2.5f, 2.2f, -1f), eye, ph);
                    cineShake = Mathf.Max(cineShake, 0.05f + 0.1f * Mathf.Sin(t * Mathf.PI));
                    cineDark = Mathf.Lerp(0.3f, 0.15f, t);
                    cineFov = Mathf.Lerp(74f, 66f, t);
                    cineDim = Mathf.Lerp(0.25f, 0.8f, t);
                    for (int i = 0; i < motes.Count; i++)
                    {
                        moteAng[i] += 120f * Time.unscaledDeltaTime;
                        float a = moteAng[i] * Mathf.Deg2Rad;
                        float rad = Mathf.Lerp(0.4f, 5f, ph);
                        motes[i].localPosition = spot + new Vector3(Mathf.Sin(a) * rad,
                            0.5f + 7f * ph * moteHigh[i] / 5f, Mathf.Cos(a) * rad);
                        motes[i].rotation = cam.transform.rotation;
                    }
                    if (UnityEngine.Random.value < 0.04f)
                    {
                        PitStrike(1.5f);
                        cineStrobe = Mathf.Max(cineStrobe, 0.25f);
                    }
                });
                // The heartbeat stops once she stands; nulling heart makes teardown skip it.
                if (heart != null) { Destroy(heart.gameObject); heart = null; }
                // Snaps to the exact standing pose rather than leaving whatever the last frame's
                // easing reached.
                bt.localRotation = standRot;
                bt.localPosition = standPos;
                // standing now: the shockwave fires and the swirl and motes go out
                PitAudio("EXPLOSION_Medium_Impact_Rumble_Tail_mono", 1f, 0.7f, false, true);
                cineShake = 0.8f;
                cineStrobe = 0.8f;
                StartCoroutine(PitShockwave(0f, new Color(1f, 0.6f, 0.9f, 0.9f), 40f, 1.4f, 0.3f));
                if (vortex != null) Destroy(vortex);
                foreach (Transform mt in motes)
                    if (mt != null) mt.gameObject.SetActive(false);
            }

            // — she says her line —
            if (!arenaSkip)
            {
                // The index is clamped, so rises past the end of RiseCurses repeat its last line;
                // tints cycle instead.
                string lineText = RiseCurses[Mathf.Min(rise, RiseCurses.Length - 1)];
                cineLookOverride = true;
                cineLookAt = spot + new Vector3(0, H * 0.65f, 0);
                CineShowLine(lineText, 3.5f, new Color(1f, 0.55f, 0.6f));
                PitAudio("VOICE_Male_B_Haha_Evil_02_mono", 1f, 0.5f, false, true);
                PitAudio("MONSTER_Growl_Deep_01_Long_mono", 1f, 0.55f, false, true);
                PitAudio("MAGIC_SPELL_Dark_Pulse_Echo_mono", 0.8f, 0.6f, false, true);
                // FoeModel is tested as a Unity object, so a destroyed model is skipped as well as
                // a null one.
                if (boss) boss.Attack();
                PitStrike(2f);
                cineStrobe = 0.5f;
                // The phase lasts CineLineTime for the text, not the 3.5 passed to CineShowLine.
                yield return CineFor(CineLineTime(lineText), t =>
                {
                    cineCamPos = eye + new Vector3(0.6f * Mathf.Sin(t * 2f), 0.25f * t, 1.4f * t);
                    cineFov = Mathf.Lerp(58f, 66f, t);
                    cineVignette = 0.5f;
                    cineDark = 0.15f;
                    if (UnityEngine.Random.value < 0.03f)
                    {
                        PitStrike(1.5f);
                        cineStrobe = Mathf.Max(cineStrobe, 0.25f);
                    }
                });
                cineText = null;
            }

            // — the minions burst up out of the ground —
            var minions = new List<GameObject>();
            var minionRise = new List<Vector3>();
            if (!arenaSkip)
            {
            var pool = Bestiary.NamtarFight(scriptFightGroup);
            var creeps = new List<MonsterType>();
            // Every pool entry whose name matches the boss is dropped, so only her companions
            // rise; repeated types each get their own body.
            foreach (var ty in pool) if (ty.name != Bestiary.Namtar.name) creeps.Add(ty);
            if (boss) boss.Attack();
            PitAudio("MONSTER_Cry_mono", 1f, 0.5f, false, true);
            PitAudio("THUNDER_Clap_Rumble_02_stereo", 1f, 0.7f, false, false);
            PitAudio("DESTRUCTION_Rocks_01_mono", 1f, 0.55f, false, true);
            for (int i = 0; i < creeps.Count; i++)
            {
                // Minions alternate left and right and step 1.5 further out per pair: i = 0 gives
                // -4.2, i = 1 gives 4.2, i = 2 gives -5.7, i = 3 gives 5.7.
                float side = ((i % 2 == 0) ? -1f : 1f) * (4.2f + 1.5f * (i / 2));
                Vector3 at = spot + new Vector3(side, 0, -0.8f);
                GameObject m = PitMakeBody(out FoeModel fm, out List<Material> mtl, 3.2f, creeps[i], null);
                // Starts 2 below the spot; the rise lerps from minionRise minus 3.7, which is 1.7
                // - 3.7 = -2, so there is no jump on the first frame.
                m.transform.localPosition = at + new Vector3(0, -2f, 0);
                m.transform.localRotation = standRot;
                minions.Add(m);
                minionRise.Add(at + new Vector3(0, 1.7f, 0));
                PitSpawn("Finale/RealFire", "FireExplosionGroundRadialHR",
                    at + new Vector3(0, 0.3f, 0), 2.6f, null);
                // Shockwaves are staggered by 0.1 s per minion.
                StartCoroutine(PitShockwave(0.1f * i, new Color(1f, 0.45f, 0.2f, 0.85f),
                    30f, 1.2f, 0.3f));
                Vfx.Spawn("Prefabs/Combat/Explosions/MagicSoftExplosion/MagicSoftExplosionFire",
                    pitOrigin + at + Vector3.up, cam, 3f + rise, 4f);
                if (fm) fm.Attack();
            }
            cineShake = 1f;
            cineStrobe = 0.9f;
            cineCamPos = new Vector3(0, 2.4f, -5f);
            cineLookAt = spot + new Vector3(0, 2.2f, 0);
            yield return CineFor(2.4f, t =>
            {
                // k reaches 1 at t = 0.625, so the minions finish rising with about 0.9 s of the
                // 2.4 s phase left to hold.
                float k = Ease(Mathf.Clamp01(t * 1.6f));
                for (int i = 0; i < minions.Count; i++)
                    minions[i].transform.localPosition =
                        Vector3.Lerp(minionRise[i] + new Vector3(0, -3.7f, 0), minionRise[i], k);
                cineFov = Mathf.Lerp(80f, 70f, t);
                cineShake = Mathf.Max(cineShake, 0.1f * (1f - t));
                cineDark = 0.1f;
            });
            }

            // — the flash that ends the scene —
            finaleFlashAt = Time.unscaledTime;
            cineStrobe = 1f;
            cineEnding = true;
            cineText = null;
            PitAudio("THUNDER_Clap_Rumble_01_stereo", 1f, 0.9f, false, false);
            yield return new WaitForSecondsRealtime(0.2f);

            // — the pit comes back: back to the braziers, back to the chant —
            if (heart != null) Destroy(heart.gameObject);
            if (wind != null) Destroy(wind.gameObject);
            Destroy(body);
            Destroy(aura.gameObject);
            if (vortex != null) Destroy(vortex);
            foreach (Transform mt in motes)
                if (mt != null) Destroy(mt.gameObject);
            foreach (var m in minions) Destroy(m);
            cineBody = null;
            // Braziers go back to orange after wearing the rise glow.
            foreach (var l in pitBraziers)
                if (l != null) l.color = new Color(1f, 0.5f, 0.2f);
            PitSurge(1f);
            cineHush = false;
            cineDim = 1f; cineRoll = 0f; cineVignette = 0f; cineDark = 0f;
            cineLookOverride = false;
            cineJitter = 0f;
            pitStorm01 = 0.9f;
            cineRotInit = false;
            cineMats.Clear(); cineMatOrig.Clear();
            if (pitChant != null) pitChant.volume = Sfx.Muted ? 0f : Mathf.Clamp01(0.32f * Sfx.Volume * Sfx.Master);
            if (pitFurnace != null) pitFurnace.volume = Sfx.Muted ? 0f : Mathf.Clamp01(0.5f * Sfx.Volume * Sfx.Master);
            // Puts the camera back at targetPos with no rotation and the base field of view, and
            // time back at normal speed.
            cam.transform.position = targetPos;
            cam.transform.rotation = Quaternion.identity;
            cam.fieldOfView = BaseFov;
            Time.timeScale = 1f;
            arenaCine = false;
            arenaBars = 0f;
            arenaEntering = false;
            // the rise has played; don't repeat it when the fight starts
            arenaRiseSkip = true;
            // Runs after arenaRiseSkip is set so the fight sees it.
            StartFightForScript();
        }

        void CellTick()
        {
            // Leaving both cell maps re-arms the prison scene for the next visit.
            if (map != null && map.id != 106 && map.id != 105) prisonSceneDone = false;
            // Nothing below runs without a map, VM and camera, or outside maps 105 and 106.
            if (map == null || (map.id != 105 && map.id != 106) || vm == null || cam == null) return;
            // the escort holds until Hero is through both doors and out in the cell
            if (map.id == 105 && cellEscort && !arenaOn && state == State.Explore
                && !ScriptRunning && gx == 7 && gy == 3)
            {
                // Cleared before the step script runs so the escort fires only once; the script is
                // run for the hero's current tile and facing.
                cellEscort = false;
                RunStepScript(gx, gy, dir);
                return;
            }
            // A running cell scene, fight or script, or any state other than exploring, blocks
            // both scenes below.
            if (cellSceneBusy || arenaOn || ScriptRunning || state != State.Explore) return;
            // On map 106 with flag (33, 153) set, the scene fires once the hero is in the corner
            // where gx ≤ 1 and gy ≤ 3. cellMode is set before HallBegin starts it.
            if (map.id == 106 && vm.GetFlag(33, 153) && !prisonSceneDone && gx <= 1 && gy <= 3)
            {
                prisonSceneDone = true;
                cellSceneBusy = true;
                cellMode = 1;
                HallBegin(true, 2);
                return;
            }
            // On map 105 with register 187 above 1 and flag (36, 153) clear, the scene fires when
            // the hero enters the 2×2 block of gx 7–8, gy 6–7. It has no done latch, so only
            // cellSceneBusy keeps it from starting again.
            if (map.id == 105 && vm.R[187] > 1 && gx >= 7 && gx <= 8 && gy >= 6 && gy <= 7
                && !vm.GetFlag(36, 153))
            {
                cellSceneBusy = true;
                HallBegin(true, 2);
            }
        }
    }
}
