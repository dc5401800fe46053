/*
 * Stages the hall and arena scenes that replace the dungeon view. HallBegin saves the outside
 * position, hides the dungeon, builds one of several scene kinds chosen by hallKind, parks the
 * camera and, for a council, starts an establishing shot. That shot hands off to HallHoldLoop,
 * which keeps the camera drifting until HallHoldEnd or HallForFight clears hallHold. HallThreat
 * plays the spoken lines and then starts a fight. The cine fields it sets are read by CineCamStep
 * and DrawHallCine. The same class also detects splash events from map scripts, draws the help
 * panel and replays the campfire slot on a saved machine state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using DragonWars.Vm;

namespace DragonWars
{
    public partial class Game : MonoBehaviour
    {
        /// <summary>
        /// Camera target, yaw and facing saved by HallBegin so the outside view can be put back
        /// after the scene.
        /// </summary>
        int arenaSavedDir;
        Vector3 arenaSavedTarget;
        float arenaSavedYaw;
        /// <summary>
        /// Set once an establishing shot has handed over to the held shot; HallThreat clears it
        /// again while lines are spoken.
        /// </summary>
        bool cineEnding;
        /// <summary>
        /// Shake amount for the named line box; DrawHallCine scales it by 60 pixels, so 0.045 moves
        /// the text up to about 2.7 pixels.
        /// </summary>
        float cineJitter;
        /// <summary>
        /// When null or empty, DrawHallCine shows cineText large and centred instead of in the
        /// named speaker box.
        /// </summary>
        string cineName;
        bool cineRotInit;
        float cineStart;
        string cineText;
        /// <summary>
        /// Keeps HallHoldLoop running; HallHoldEnd clears it to stop the drift.
        /// </summary>
        bool hallHold;
        /// <summary>
        /// Selects the scene builder and per-frame tick: 1 tunnel, 2 cell, 3 ridge, 4 Nergal, 5
        /// queen, 6 gem, 7 temple, 8 tavern, and 0 or any other value the council hall.
        /// </summary>
        int hallKind;
        bool helpOpen;
        int respawnDir;
        /// <summary>
        /// Event numbers on the current map whose scripts match the splash pattern, rebuilt by
        /// IsSplash whenever splashMap differs from the map id.
        /// </summary>
        HashSet<int> splashEvents;
        GUIStyle title;

        /// <summary>
        /// Renders a still portrait of one cast member into a 380 by 472 texture and stores it as
        /// that member's Speaker art; it does nothing if the cast name was never spawned. The
        /// camera sits 2.5 units in front of the face along the model's forward axis and aims 0.12
        /// below eye height. The far clip of 3.3 keeps most of the hall out of the frame, so the
        /// solid background fills it.
        /// </summary>
        private void HallPortrait(string castName, string display, float eye)
        {
            GameObject m;
            if (!hallCast.TryGetValue(castName, out m) || m == null) { return; }
            var go = new GameObject("Portrait camera");
            var cam2 = go.AddComponent<Camera>();
            // Disabled so it draws only on the manual Render call below and never on its own each
            // frame.
            cam2.enabled = false;
            cam2.clearFlags = CameraClearFlags.SolidColor;
            cam2.backgroundColor = new Color(0.20f, 0.12f, 0.10f, 1f);
            cam2.fieldOfView = 27f;
            cam2.nearClipPlane = 0.05f;
            cam2.farClipPlane = 3.3f;
            var lgo = new GameObject("Portrait light");
            var horn = lgo.AddComponent<Light>();
            horn.type = LightType.Point; horn.range = 8f; horn.intensity = 1.6f;
            horn.color = new Color(1f, 0.9f, 0.8f);
            Vector3 face = m.transform.position + Vector3.up * eye;
            go.transform.position = face + m.transform.forward * 2.5f + Vector3.up * 0.0f;
            go.transform.LookAt(face + Vector3.down * 0.12f);
            horn.transform.position = go.transform.position + Vector3.up * 0.8f + m.transform.right * 0.5f;
            var tex = new RenderTexture(380, 472, 24);
            cam2.targetTexture = tex; cam2.Render();
            // ReadPixels copies from whichever RenderTexture is active, so the texture must be
            // active first and is reset afterwards.
            RenderTexture.active = tex;
            var tex2 = new Texture2D(tex.width, tex.height, TextureFormat.RGB24, false);
            tex2.ReadPixels(new Rect(0, 0, tex.width, tex.height), 0, 0); tex2.Apply();
            RenderTexture.active = null; cam2.targetTexture = null;
            // The temporary camera, light and render texture are destroyed; only the Texture2D
            // copy survives as the portrait.
            UnityEngine.Object.Destroy(tex); UnityEngine.Object.Destroy(go); UnityEngine.Object.Destroy(lgo.gameObject);
            hallSpeakers[castName] = new Speaker { name = display, art = tex2 };
        }

        // Who's talking, decided by what the line says.
        private Speaker HallSpeaker(string text)
        {
            string t = text.Trim();
            // Kinds 4 and 5 hand off to their own matchers. Kind 3 gives two fixed phrases to Buck
            // and quoted or announcing lines to Jordan. Kinds 1, 2 and 6 to 8 give Myrilla quoted
            // lines or lines mentioning a woman, and kind 0 gives Jordan quoted lines. Any other
            // line, or a speaker with no stored portrait, yields null.
            if (hallKind == 4) { return NergalSpeaker(t); }
            if (hallKind == 5) { return QueenSpeaker(t); }
            if (hallKind == 3)
            {
                if (t.Contains("cowering in the shadows") || t.Contains("final defeat of Jordan"))
                {
                    Speaker cb; return hallSpeakers.TryGetValue("Buck", out cb) ? cb : null;
                }
                Speaker j;
                return hallSpeakers.TryGetValue("Jordan", out j) && (t.StartsWith("\"") || t.Contains("Prince Jordan is here")) ? j : null;
            }
            if (hallKind >= 1)
            {
                Speaker m0;
                return hallSpeakers.TryGetValue("Myrilla", out m0) && (t.Contains("woman") || t.StartsWith("\"") || t.Contains("Myrolla")) ? m0 : null;
            }
            Speaker jo;
            return (t.StartsWith("\"") || t.Contains("Prince Jordan awaits")) && hallSpeakers.TryGetValue("Jordan", out jo) ? jo : null;
        }

        /// <summary>
        /// Spawns a model from the foe catalogue under a new pivot and scales it so its visible
        /// height equals height, with its lowest point resting on the pivot. Returns null and
        /// registers nothing when the key has no model.
        /// </summary>
        GameObject HallActor(Transform parent, string name, string key, Vector3 pos, float yaw, float height)
        {
            var cat = FoeModels.Get();
            var def = cat != null ? cat.Find(key) : null;
            if (def == null || def.prefab == null) { Debug.Log("Hall: no model " + key); return null; }
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            go.transform.localRotation = Quaternion.Euler(0, yaw, 0);
            var inst = UnityEngine.Object.Instantiate(def.prefab, go.transform);
            inst.transform.localRotation = Quaternion.identity; inst.transform.localPosition = Vector3.zero;
            FoeModels.FixShaders(inst, def);
            // Mask and hood renderers are switched off before measuring, so the bounds loop below,
            // which skips disabled renderers, leaves them out of the height.
            foreach (var mr in inst.GetComponentsInChildren<Renderer>(true))
            {
                string nm = mr.name.ToLowerInvariant();
                if (nm.Contains("mask") || nm.Contains("hood")) { mr.enabled = false; }
            }
            // The model is posed before measuring, so the bounds match the pose that is shown.
            var fm = FoeModel.Attach(inst, def, UnityEngine.Random.value * 3f);
            if (fm != null) { fm.Pose(); }
            bool any = false; Bounds b = default;
            foreach (var r in inst.GetComponentsInChildren<Renderer>())
            {
                if (!r.enabled)
                {
                    continue;
                }
                if (any)
                {
                    b.Encapsulate(r.bounds);
                }
                else
                {
                    b = r.bounds;
                    any = true;
                }
            }
            // Falls back to 1.8 when nothing is visible or the bounds are flat. For example, a
            // model measuring 1.2 high with height 2.15 gets k of about 1.79.
            float mh = any && b.size.y > 0.01f ? b.size.y : 1.8f;
            float k = height / mh;
            inst.transform.localScale = Vector3.one * k;
            // The bounds were taken before scaling, so the gap between the lowest point and the
            // pivot is multiplied by k. A model whose lowest point is 0.1 below the pivot and k of
            // 2 is raised by 0.2, putting its feet on the pivot.
            inst.transform.localPosition = new Vector3(0, -(b.min.y - go.transform.position.y) * k, 0);
            Debug.Log("Hall cast " + name + " " + key + " h " + mh.ToString("0.00") + " k " + k.ToString("0.00") + " renderers " + inst.GetComponentsInChildren<Renderer>().Length.ToString() + " world " + go.transform.position.ToString("0.0"));
            // A second actor with the same name replaces the first in the lookup. hallModels gets
            // an entry only when a FoeModel was attached.
            hallCast[name] = go;
            if (fm != null) { hallModels[name] = fm; }
            return go;
        }

        void HallPeople(Transform root)
        {
            HallActor(root, "Jordan", "WK_Heavy_Infantry_B_purple", new Vector3(0, 0, 17.2f), 180f, 2.15f);
            HallActor(root, "Myrilla", "Assassin_4", new Vector3(2.7f, 0, 16.8f), 205f, 1.80f);
            HallActor(root, "Mage", "WK_Mage_A_blue", new Vector3(-4.1f, 0, 15.4f), 90f, 1.85f);
            HallActor(root, "Priest", "WK_Priest_B_white", new Vector3(4.2f, 0, 14.3f), -90f, 1.85f);
            HallActor(root, "Captain", "WK_Heavy_Infantry_A_blue", new Vector3(-2.4f, 0, 12.8f), 20f, 1.95f);
            // Two guards behind the dais.
            HallActor(root, "DaisGuardL", "WK_Spearman_A_blue", new Vector3(-3.8f, 0.9f, 23.4f), 180, 1.90f);
            HallActor(root, "DaisGuardR", "WK_Spearman_B_blue", new Vector3(3.8f, 0.9f, 23.4f), 180, 1.90f);
            // The hall's own guards, along the walls, facing inward.
            int gi = 0;
            // Three rows of wall guards at z 1, 9 and 17 are named WallGuardL0 to L2 and
            // WallGuardR0 to R2. The parity of gi alternates heavy and light infantry, and the two
            // walls start on opposite types.
            foreach (float gz in new float[] { 1, 9, 17 })
            {
                HallActor(root, "WallGuardL" + gi, gi % 2 == 0 ? "WK_Heavy_Infantry_A_blue" : "WK_Light_Infantry_A_blue", new Vector3(-10.4f, 0, gz), 90, 1.95f);
                HallActor(root, "WallGuardR" + gi, gi % 2 == 0 ? "WK_Light_Infantry_B_blue" : "WK_Heavy_Infantry_A_blue", new Vector3(10.4f, 0, gz), -90, 1.95f);
                gi++;
            }
            // And the two at the way out.
            HallActor(root, "DoorGuardL", "WK_Spearman_A_blue", new Vector3(-2.9f, 0, -13.2f), 0, 1.90f);
            HallActor(root, "DoorGuardR", "WK_Spearman_B_blue", new Vector3(2.9f, 0, -13.2f), 0, 1.90f);
        }

        bool HallCouncilDue(int x, int y)
        {
            // True only on one cell of one map, while no arena is running and both VM flags are
            // still clear.
            return map != null && map.id == 105 && x == 7 && y == 3 && !arenaOn && !vm.GetFlag(36, 153) && !vm.GetFlag(109, 153);
        }

        void HallBegin(bool council, int kind = (0))
        {
            // A second call while a scene is running is ignored, so the saved outside position is
            // never overwritten by the scene's own.
            if (arenaOn) { return; }
            arenaOn = true;
            hallOn = true;
            hallKind = kind;
            // So that where it's outside comes back where it was.
            arenaSavedTarget = targetPos;
            arenaSavedYaw = targetYaw;
            arenaSavedDir = dir;
            // Remember where they are, one step back, to come back to.
            if (kind == 3 && map != null)
            {
                respawnMapId = map.id;
                respawnX = gx - Dx[dir];
                respawnY = gy - Dy[dir];
                respawnDir = dir;
            }
            if (dungeon != null)
            {
                dungeon.SetActive(false);
            }
            if (torch != null)
            {
                torch.enabled = false;
            }
            // The builders must run before the portraits below, because HallPortrait needs the
            // cast that HallBuild spawns.
            if (kind == 1)
            {
                TunnelBuild();
            }
            else if (kind == 2)
            {
                CellBuild();
            }
            else if (kind == 3)
            {
                RidgeBuild();
            }
            else if (kind == 4)
            {
                NergalBuild();
            }
            else if (kind == 5)
            {
                QueenBuild();
            }
            else if (kind == 6)
            {
                GemBuild();
            }
            else if (kind == 7)
            {
                TempleBuild();
            }
            else if (kind == 8)
            {
                TavernBuild();
            }
            else
            {
                HallBuild();
            }
            // The camera is parked at the scene origin plus hallPark, facing yaw 0, whatever the
            // player's facing was outside.
            targetPos = pitOrigin + hallPark;
            targetYaw = yaw = 0f;
            dir = 0;
            cam.transform.position = targetPos;
            cam.transform.rotation = Quaternion.identity;
            // fade starts at full, so the scene comes in from black.
            fade = 1f;
            if (kind == 0)
            {
                // Portraits are captured only for the council hall, after clearing any from an
                // earlier scene.
                hallSpeakers.Clear();
                HallPortrait("Jordan", "Prince Jordan", 1.85f);
                HallPortrait("Myrilla", "Princess Myrilla", 1.62f);
            }
            if (council)
            {
                hallCine = true;
                // Kinds 1 to 5 each have their own establishing shot, and any other kind uses
                // HallEstablish.
                StartCoroutine(kind == 5 ? QueenEstablish() : kind == 4 ? NergalEstablish() : kind == 3 ? RidgeEstablish() : kind == 2 ? CellEstablish() : (kind == 1 ? TunnelEstablish() : HallEstablish()));
            }
        }

        IEnumerator HallEstablish()
        {
            // Resets every cine field another scene may have left set, then puts the camera
            // outside the closed doors.
            arenaSkip = false;
            cineRotInit = false;
            cineRoll = 0; cineShake = 0; cineHovering = false; cineLookOverride = false; cineBody = null; cineFov = 60f; arenaBars = 0f; cineEnding = false;
            hallHoldPos = new Vector3(0f, 3.0f, 6f);
            hallHoldLook = new Vector3(0f, 0f, 11.9f);
            HallDoorAngle(0f);
            cineCamPos = new Vector3(0f, 1.7f, -24f); cineCamLook = new Vector3(0f, 2.5f, -15f);
            cam.transform.position = pitOrigin + cineCamPos; cam.transform.rotation = Quaternion.LookRotation(cineCamLook - cineCamPos);
            cineRot = cam.transform.rotation; cineRotInit = true; cineFovNow = 60f;
            targetPos = pitOrigin + cineCamPos;
            // After a 0.3 second wait come a 1.2 second creep, a 3.2 second door opening, 3.6
            // seconds down the hall and a 3.2 second push to the hold shot. Once arenaSkip is set,
            // every later step is skipped.
            yield return new WaitForSecondsRealtime(0.3f);
            yield return CineFor(1.2f, t => { cineCamPos = new Vector3(0f, 1.7f, -24f + t * 0.8f); });
            if (!arenaSkip) { Sfx.Play("whoosh", 0.7f, 0.45f); yield return CineFor(3.2f, t => { float e = Ease(t); HallDoorAngle(e); cineCamPos = Vector3.Lerp(new Vector3(0f, 1.7f, -23.2f), new Vector3(0f, 1.75f, -19.5f), e); cineCamLook = Vector3.Lerp(new Vector3(0f, 2.5f, -15f), new Vector3(0f, 2.3f, 0f), e * e); }); }
            // The door is forced fully open, so a skip during the opening still leaves it open.
            HallDoorAngle(1.0f);
            // Through the opening, down the hall...
            if (!arenaSkip) { yield return CineFor(3.6f, t => { float e = Ease(t); cineCamPos = Vector3.Lerp(new Vector3(0f, 1.75f, -19.5f), new Vector3(0f, 1.6f, -4.5f), e); cineCamLook = Vector3.Lerp(new Vector3(0f, 2.3f, 0f), new Vector3(0f, 2f, 15f), e); }); }
            // And a slow push in to the holding shot.
            if (!arenaSkip) { yield return CineFor(3.2f, t => { float e = Ease(t); cineCamPos = Vector3.Lerp(new Vector3(0f, 1.6f, -4.5f), hallHoldPos, e); cineCamLook = Vector3.Lerp(new Vector3(0f, 2f, 15f), hallHoldLook, e); cineFov = Mathf.Lerp(60f, 62f, e); }); }
            cineEnding = true;
            // Clearing arenaSkip stops the skip press that cut the intro short from also skipping
            // what follows.
            arenaSkip = false;
            targetPos = pitOrigin + hallPark;
            hallCine = false;
            hallHold = true;
            StartCoroutine(HallHoldLoop());
        }
        // Holds the shot with a slow drift for as long as the hall is held.
        IEnumerator HallHoldLoop()
        {
            // cineRot is seeded from the current camera rotation so smoothing starts where the
            // camera already is, not from a stale rotation.
            cineRotInit = false;
            cineRot = cam.transform.rotation;
            cineRotInit = true;
            cineFovNow = cam.fieldOfView;
            // Target field of view is 80 in the cell, 68 in the tunnel and 62 elsewhere.
            cineFov = hallKind == 2 ? 80f : hallKind == 1 ? 68f : 62f;
            cineEnding = true;
            cineLookOverride = false;
            cineBody = null;
            cineRoll = 0;
            cineShake = 0;
            while (hallOn && hallHold)
            {
                float h = Time.unscaledTime;
                // The drift is 0.35 sideways, 0.05 vertical and 0.4 in depth, with periods of
                // about 27, 37 and 57 seconds. Unscaled time keeps it moving when the time scale
                // changes.
                cineCamPos = hallHoldPos + new Vector3(
                    Mathf.Sin(h * 0.23f) * 0.35f, Mathf.Sin(h * 0.17f) * 0.05f, Mathf.Sin(h * 0.11f) * 0.4f);
                cineCamLook = hallHoldLook + new Vector3(Mathf.Sin(h * 0.19f) * 0.3f, 0, 0);
                CineCamStep(Time.unscaledDeltaTime);
                yield return null;
            }
            // The loop ends as soon as hallOn or hallHold goes false, and leaves smoothing off for
            // the next shot.
            cineRotInit = false;
        }

        void HallHoldEnd()
        {
            // Safe to call repeatedly. The camera snaps back to targetPos with no rotation, and
            // the loop exits on its next frame.
            if (!hallHold) { return; }
            hallHold = false; cineRotInit = false;
            cam.transform.position = targetPos;
            cam.transform.rotation = Quaternion.identity;
        }

        // The speaker and the guards at hand leave the scene before the fight.
        void HallForFight()
        {
            HallHoldEnd();
            // The tunnel removes Myrilla, her captain and four named fighters; every other kind
            // removes Jordan, both dais guards and the captain. Names never spawned are skipped.
            var who = hallKind == 1 ? new[] { "Myrilla", "TCaptain", "TF0", "TF1", "TF2", "TF3" }
                : new[] { "Jordan", "DaisGuardL", "DaisGuardR", "Captain" };
            foreach (var k in who)
            {
                GameObject m;
                if (hallCast.TryGetValue(k, out m) && m != null) { m.SetActive(false); }
            }
        }

        IEnumerator HallThreat()
        {
            // Restarts the hold loop if it was ended, so the close-up below has something to drive
            // it.
            if (!hallHold) { hallHold = true; StartCoroutine(HallHoldLoop()); }
            hallCine = true; cineEnding = false; arenaSkip = false; cineText = null;
            bool tun = hallKind == 1;
            var who = tun ? "Myrilla" : "Jordan";
            // The camera moves close to the speaker with a narrow 40 degree field of view.
            hallHoldPos = tun ? new Vector3(0.5f, 2.0f, 10.8f) : new Vector3(0.5f, 2.15f, 12.3f);
            hallHoldLook = tun ? new Vector3(0f, 1.6f, 15.5f) : new Vector3(0f, 1.95f, 17.2f);
            cineFov = 40f; cineHovering = false; cineLookOverride = false; cineBody = null;
            yield return new WaitForSecondsRealtime(0.9f);
            FoeModel fm;
            // The speaker plays an attack animation if a FoeModel was attached.
            if (hallModels.TryGetValue(who, out fm)) { fm.Attack(); }
            Sfx.Play("mroar", 0.7f, 0.7f);
            var lines = tun
                ? new[] { ("I had hoped to spare you this.", 0f, new Color(0.97f, 0.92f, 0.85f)), ("TAKE THEM!", 0.045f, new Color(1f, 0.8f, 0.5f)) }
                : new[] { ("Very well. If you will not be my ally...", 0f, new Color(0.97f, 0.92f, 0.85f)), ("THEN YOU ARE MY ENEMY!", 0.045f, new Color(1f, 0.8f, 0.5f)) };
            foreach (var (line, jitter, color) in lines)
            {
                cineName = tun ? "PRINCESS MYRILLA" : "PRINCE JORDAN";
                cineText = line; cineStart = Time.unscaledTime; cineJitter = jitter; cineTextColor = color;
                if (jitter > 0) { cineShake = 0.05f; Sfx.Play("mroar", 0.9f, 0.6f); }
                // Each line stays until its reading time minus 0.4 seconds, or until the skip key.
                // The pause after it is 0.5 seconds for the shouted line and 0.35 otherwise.
                for (float e = 0; e < CineLineTime(line) - 0.4f && !CineSkipKey(); e += Time.unscaledDeltaTime) { yield return null; }
                yield return new WaitForSecondsRealtime(jitter > 0 ? 0.5f : 0.35f);
            }
            cineText = null; cineJitter = 0;
            yield return new WaitForSecondsRealtime(0.7f);
            hallCine = false;
            // They are coming down the hall now.
            hallRushPending = true; fade = 0.5f;
            StartFightForScript();
        }

        IEnumerator HallRush()
        {
            // Blocks other actions while every actor walks 9.5 units along the camera's flattened
            // forward over 2.1 seconds.
            busy = true;
            // The vertical part is removed before normalising, so a camera tilted up or down still
            // gives a full 9.5 unit horizontal walk.
            Vector3 d = cam.transform.forward; d.y = 0;
            d = d.normalized * 9.5f;
            foreach (var a in actors)
            {
                if (a != null) { a.WalkIn(d, 2.1f, 0f); }
            }
            Sfx.Play("mroar", 0.9f, 0.8f);
            Sfx.Play("whoosh", 0.6f, 0.9f);
            // Waits up to 2.2 seconds of scaled time, and stops early if combat has ended.
            for (float e = 0; e < 2.2f && state == State.Combat; e += Time.deltaTime) { yield return null; }
            busy = false;
        }

        void HallTick()
        {
            // Runs the per-frame update of the active scene kind; kinds 0 to 2 have none here.
            if (hallKind == 3) { RidgeTick(); }
            if (hallKind == 4) { NergalTick(); }
            if (hallKind == 5) { QueenHiveTick(); }
            if (hallKind == 6) { GemTick(); }
            if (hallKind == 7) { TempleTick(); }
            if (hallKind == 8) { TavernTick(); }
            // Wandering far from the arena leaves it.
            if (hallKind >= 4 && state == State.Explore && !hallCine && (cam.transform.position - pitOrigin).magnitude > 300f) { LeaveArena(); }
            float t = Time.unscaledTime;
            for (int i = 0; i < pitBraziers.Count; i++)
            {
                // Perlin noise keeps intensity between about 0.94 and 1.46. The i * 3 offset gives
                // each brazier its own flicker.
                if (pitBraziers[i] != null) { pitBraziers[i].intensity = 1.2f * (0.78f + Mathf.PerlinNoise(t * 4f + i * 3f, 0.4f) * 0.44f); }
            }
        }

        // The fade to black, the letterbox bars and the speaker's line over the hall scenes.
        void DrawHallCine()
        {
            // Rectangles assume a 1280 by 720 layout. The oversized widths cover wider screens.
            // Letterbox bars grow to 64 pixels as arenaBars eases from 0 to 1.
            if (cineDark > 0.001f) { GUI.color = new Color(0, 0, 0.01f, Mathf.Clamp01(cineDark)); GUI.DrawTexture(new Rect(-3000, -10, 7300, 740), white); GUI.color = Color.white; }
            if (arenaBars > 0.001f) { GUI.color = Color.black; float bh = 64f * Mathf.SmoothStep(0, 1, arenaBars); GUI.DrawTexture(new Rect(-3000, -10, 7300, bh + 10), white); GUI.DrawTexture(new Rect(-3000, 720 - bh, 7300, bh + 10), white); GUI.color = Color.white; }
            if (cineText != null && string.IsNullOrEmpty(cineName))
            {
                // With no name, the line is shown large in the middle.
                int n = Mathf.Min(cineText.Length, (int)((Time.unscaledTime - cineStart) * 30f));
                var st = new GUIStyle(title) { fontSize = 34, alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Italic };
                st.normal.textColor = cineTextColor;
                GUI.color = new Color(0, 0, 0, 0.6f); GUI.Label(new Rect(2, 322, 1280, 70), cineText.Substring(0, n), st);
                GUI.color = Color.white; GUI.Label(new Rect(0, 320, 1280, 70), cineText.Substring(0, n), st);
            }
            else if (cineText != null)
            {
                // The named box types faster, at 44 characters a second, so 0.5 seconds in shows
                // 22 characters.
                int n = Mathf.Min(cineText.Length, (int)((Time.unscaledTime - cineStart) * 44f));
                float jx = cineJitter > 0 ? UnityEngine.Random.Range(-cineJitter, cineJitter) * 60 : 0, jy = cineJitter > 0 ? UnityEngine.Random.Range(-cineJitter, cineJitter) * 60 : 0;
                GUI.color = new Color(0.03f, 0.03f, 0.08f, 0.86f); GUI.DrawTexture(new Rect(170 + jx * 0.4f, 506 + jy * 0.4f, 940, 124), white);
                GUI.color = new Color(0.85f, 0.68f, 0.25f); GUI.DrawTexture(new Rect(170, 506, 940, 2), white); GUI.DrawTexture(new Rect(170, 628, 940, 2), white);
                GUI.color = Color.white;
                // The portrait is chosen by scene kind, Myrilla in the tunnel and Jordan
                // otherwise, not by HallSpeaker. A missing portrait just leaves the box empty.
                Speaker sp; hallSpeakers.TryGetValue(hallKind == 1 ? "Myrilla" : "Jordan", out sp);
                if (sp != null) { GUI.DrawTexture(new Rect(186, 518, 100, 100), sp.art, ScaleMode.ScaleAndCrop, true); }
                var nt = new GUIStyle(title) { fontSize = 22, alignment = TextAnchor.UpperLeft }; nt.normal.textColor = new Color(0.95f, 0.78f, 0.35f);
                GUI.Label(new Rect(306 + jx, 512 + jy, 780, 30), cineName, nt);
                var dt = new GUIStyle(body) { fontSize = 26, wordWrap = true, fontStyle = FontStyle.Bold }; dt.normal.textColor = cineTextColor;
                GUI.Label(new Rect(306 + jx, 548 + jy, 780, 80), cineText.Substring(0, n), dt);
            }
            var sk = new GUIStyle(small) { alignment = TextAnchor.MiddleRight, fontSize = 15 }; sk.normal.textColor = new Color(0.8f, 0.78f, 0.78f);
            // The skip hint is drawn whenever this overlay is drawn, even with no line showing.
            GUI.Label(new Rect(800, 690, 460, 24), "Space: skip", sk);
        }

        // Runs the campfire slot on the saved game, for each facing, unarmed and armed, and logs the party's health before and after.
        IEnumerator FireTestTour(string logPath)
        {
            // The vm field of save1.json is base64 text; the decoded bytes are the machine state
            // that each run starts from.
            byte[] snap = Convert.FromBase64String(UnityEngine.JsonUtility.FromJson<SaveData>(System.IO.File.ReadAllText(System.IO.Path.Combine(Application.persistentDataPath, "save1.json"))).vm);
            var heal = new HealHost();
            var v = new DragonWars.Vm.DwVm(dwData, heal);
            MapData campMap = Array.Find(file.maps, m => m.id == 72);
            // Four facings times two armed states gives eight runs. Each resets the machine,
            // reloads the same snapshot and caps execution at 30000 steps.
            for (int facing = 0; facing < 4; facing++)
            {
                for (int armed = 0; armed < 2; armed++)
                {
                    heal.Mode = 0; heal.Text.Length = 0; heal.Changes.Length = 0;
                    v.Reset(); v.LoadState(snap);
                    v.MaxSteps = 30000;
                    int now = 0, after = 0;
                    // Health is read as a 16-bit value at offset 20 of each of the first four
                    // member records and summed over the party.
                    for (int i = 0; i < 4; i++) { now += U16(v.PartyMem, i * MemberSize + 20); }
                    // With a map height of 16, the row register gets 16 - 1 - 5 = 10.
                    v.R[0] = (byte)(campMap.height - 1 - 5);
                    v.R[1] = 10;
                    v.R[3] = (byte)facing;
                    v.R[62] = (byte)(armed == 1 ? 2 : 0);
                    v.R[63] = 2;
                    string err = "";
                    // An exception from the slot is kept in the log line instead of ending the
                    // tour, and health after is still read.
                    try { v.RunSlot(3); } catch (Exception e) { err = " <" + e.Message + ">"; }
                    for (int i = 0; i < 4; i++) { after += U16(v.PartyMem, i * MemberSize + 20); }
                    File_Append(logPath, "campfire on the real save: facing " + facing + " armed " + armed + ": health " + now + "->" + after + " | " + ((object)heal.Text).ToString().Replace("\r", " ").Replace("\n", " ") + err);
                }
            }
            // All eight runs happen before this first yield, so the whole tour completes in one
            // frame.
            yield return null;
        }

        /// <summary>
        /// Little endian: bytes 0x34 and 0x12 read as 0x1234.
        /// </summary>
        static int U16(byte[] m, int off) { return m[off] | m[off + 1] << 8; }
        /// <summary>
        /// Writes the low byte first. Bits above 16 are lost in the byte cast, so 0x12345 is stored
        /// as 0x2345.
        /// </summary>
        static void SetU16(byte[] m, int off, int v) { m[off] = (byte)(v & 0xFF); m[off + 1] = (byte)(v >> 8); }

        static void File_Append(string path, string line) { System.IO.File.AppendAllText(path, line + System.Environment.NewLine); }
        bool IsSplash(int x, int y)
        {
            // The cell's event number; 0 means the cell has no event.
            int ev = map.Byte2(x, y);
            if (ev == 0 || !ScriptsOn || vm == null) { return false; }
            if (splashMap != map.id)
            {
                splashMap = map.id;
                splashEvents = new HashSet<int>();
                byte[] script = vm.Mem(map.id);
                // Slots 2 to 256 are checked, and event s is tied to slot s + 1. A slot is
                // recorded only when its script has at least four bytes at the offset that equal
                // the fixed pattern.
                for (int s = 1; s < 256; s++)
                {
                    int off = vm.SlotOffset(map.id, s + 1);
                    if (script != null && off >= 0 && off + 3 < script.Length
                        && script[off] == 88 && script[off + 1] == 8
                        && script[off + 2] == 3 && script[off + 3] == 0)
                    {
                        splashEvents.Add(s);
                    }
                }
            }
            return splashEvents.Contains(ev);
        }

        private void HelpInput()
        {
            // F1 toggles help everywhere but the title screen, and not while a GUI control holds
            // keyboard focus. Esc only closes it.
            if (Input.GetKeyDown(KeyCode.F1) && state != State.Title && GUIUtility.keyboardControl == 0) { helpOpen = !helpOpen; }
            else if (helpOpen && Input.GetKeyDown(KeyCode.Escape)) { helpOpen = false; }
        }

        private void DrawHelp()
        {
            if (!helpOpen) { return; }
            // The panel is 80 plus 34 per key row plus 50 high. Ten keys give 420 + 50.
            var panel = new Rect(390f, 110f, 500f, 80f + HelpKeys.Length * 34 + 50);
            // A shade texture over the whole screen dims the game behind the panel.
            GUI.DrawTexture(new Rect(-2000, -10, 5300, 740), shadeTex);
            Box(panel);
            Box(panel);
            GUI.Label(new Rect(panel.x, panel.y + 12, panel.width, 44), "Controls", new GUIStyle(title) { fontSize = 32 });
            var keyStyle = new GUIStyle(bold) { alignment = TextAnchor.MiddleRight };
            keyStyle.normal.textColor = new Color(1f, 0.85f, 0.4f);
            for (int i = 0; i < HelpKeys.Length; i++)
            {
                // Rows start 70 below the panel top at 34 pixels apart. Keys are right aligned in
                // a 170 pixel column, with their description beside them.
                float y = panel.y + 70 + i * 34;
                GUI.Label(new Rect(panel.x + 20, y, 170, 30), HelpKeys[i][0], keyStyle);
                GUI.Label(new Rect(panel.x + 206, y, panel.width - 220, 30), HelpKeys[i][1], small);
            }
            // The hint sits 38 pixels above the bottom, inside the 50 pixels reserved below the
            // key rows.
            GUI.Label(new Rect(panel.x, panel.yMax - 38, panel.width, 28), "F1 or Esc to close", new GUIStyle(small) { alignment = TextAnchor.MiddleCenter });
        }
    }
}
