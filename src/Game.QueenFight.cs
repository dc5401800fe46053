/*
 * Stages the Dragon Brood Queen's hall and fight, and runs the map quest-givers and their dialogs.
 * QueenEstablish fades in, builds her portrait and flies the opening camera before handing control
 * back. QueenSettleHive then asks for her fight once, QueenForFight stages it, and QueenHiveTick
 * animates the brood and watches for the fight's end to call QueenVictory. Victory gives the loot
 * and opens a dialog whose button runs QueenPullBack and leaves the hall. The quest half places
 * givers by map id, opens a dialog on stepping onto or beside one, and shares questDlg with the
 * Queen's dialog through the same input and draw code.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace DragonWars
{
    public partial class Game : MonoBehaviour
    {
        /// <summary>
        /// Screen fade amount from 0 (clear) to 1 (fully covered), driven by the fade loops below
        /// with unscaled time so it runs even when game time is paused.
        /// </summary>
        float fadeOut;
        GameObject hallRoot;
        GameObject queenBody;
        /// <summary>
        /// Unscaled time at which her next idle breath may start; QueenHiveTick pushes it 5 to 9
        /// seconds ahead after each one.
        /// </summary>
        float queenBreath;
        /// <summary>
        /// Set before the fight is asked, so QueenSettleHive starts QueenAskFight only while this
        /// is still false.
        /// </summary>
        bool queenFightAsked;
        bool queenFightOn;
        FoeModel queenFm;
        bool queenOwnFight;
        /// <summary>
        /// True once Combat has been seen after her fight began, so the end check does not fire
        /// before combat actually starts.
        /// </summary>
        bool queenSawCombat;
        ParticleSystem queenSmoke;
        Speaker queenSpeaker;
        bool queenWonHandled;

        // The Dragon Brood Queen's dialogue portrait, rendered from the scene itself when no
        // drawn one is found
        void QueenPortrait()
        {
            // Without her hall body there is nothing to render, and no speaker is set here.
            if (queenBody == null) return;
            // prefer a drawn portrait, from disk or from Resources
            try
            {
                Texture2D drawn = null;
                // A file on disk takes precedence over the Resources copy; the Resources lookup
                // runs only when the file is absent.
                if (File.Exists("E:/Unity/DragonWars/queen_portrait.png"))
                {
                    drawn = new Texture2D(2, 2, TextureFormat.RGB24, false);
                    ImageConversion.LoadImage(drawn, File.ReadAllBytes("E:/Unity/DragonWars/queen_portrait.png"));
                }
                else
                {
                    drawn = Resources.Load<Texture2D>("DragonWars/queen_portrait");
                }
                // Any exception in loading falls through to the rendered portrait below, as does a
                // Resources lookup that yields nothing.
                if (drawn != null)
                {
                    queenSpeaker = new Speaker { name = "Dragon Brood Queen", art = drawn };
                    hallSpeakers["Queen"] = queenSpeaker;
                    return;
                }
            }
            catch (Exception) { }
            var camGO = new GameObject("Portrait camera");
            var cc = camGO.AddComponent<Camera>();
            // Disabled so it never renders on its own; it draws once through the explicit Render
            // call below.
            cc.enabled = false;
            cc.clearFlags = CameraClearFlags.SolidColor;
            cc.backgroundColor = new Color(0.12f, 0.05f, 0.04f, 1f);
            cc.nearClipPlane = 0.2f;
            cc.farClipPlane = 60f;
            cc.fieldOfView = 42f;
            var lightGO = new GameObject("Portrait light");
            var pl = lightGO.AddComponent<Light>();
            pl.type = LightType.Point;
            pl.range = 40f;
            pl.intensity = 1.3f;
            pl.color = new Color(1f, 0.7f, 0.5f);
            // a first guess at the head from the model bounds, else her mouth point in the hall
            bool anyB = false;
            Bounds bb = new Bounds();
            // Bounds start empty, so the first renderer seeds them and later ones are merged in;
            // with no renderers the mouth point in the hall is used instead.
            foreach (var r in queenBody.GetComponentsInChildren<Renderer>())
            {
                if (!anyB) { bb = r.bounds; anyB = true; } else bb.Encapsulate(r.bounds);
            }
            Vector3 head = anyB ? new Vector3(bb.center.x, bb.max.y - 0.9f, bb.center.z)
                                : hallRoot.transform.TransformPoint(queenMouth);
            // the highest bone, then the frontmost bone near her centre line within 9 units of it
            float topY = float.MinValue;
            // Keeps the bone with the greatest world y; any null bone entries in a skin are
            // skipped.
            foreach (var s in queenBody.GetComponentsInChildren<SkinnedMeshRenderer>())
                foreach (var bn in s.bones)
                    if (bn != null && bn.position.y > topY) { topY = bn.position.y; head = bn.position; }
            Vector3 headBone = head;
            float backZ = float.MaxValue;
            // Among bones within 9 units below the top one and within 1.6 units sideways of the
            // hall root, keeps the one with the smallest z. For example, with the top at y 20, a
            // bone at y 12, x offset 1.0, z 5 beats one at y 15, z 8.
            foreach (var s in queenBody.GetComponentsInChildren<SkinnedMeshRenderer>())
                foreach (var bn in s.bones)
                    if (bn != null && bn.position.y > topY - 9f
                        && Mathf.Abs(bn.position.x - hallRoot.transform.position.x) < 1.6f
                        && bn.position.z < backZ) { backZ = bn.position.z; headBone = bn.position; }
            Debug.Log("[Queen] head bone guess " + headBone.ToString("0.0") + " top " + topY.ToString("0.0"));
            head = headBone + Vector3.up * 0.3f;
            Debug.Log("[Queen] portrait at " + head.ToString("0.0") + " bounds max " + bb.max.ToString("0.0"));
            // the shot itself is fixed: aim 9.2 up and 22 ahead of the hall root, camera low in front
            head = new Vector3(hallRoot.transform.position.x,
                               hallRoot.transform.position.y + 9.2f, hallRoot.transform.position.z + 22f);
            // Camera sits 4 up and 9 behind the hall root; the aim point is 9.2 up and 22 ahead,
            // so the shot looks up and forward at her.
            camGO.transform.position = new Vector3(hallRoot.transform.position.x,
                                                   hallRoot.transform.position.y + 4f,
                                                   hallRoot.transform.position.z - 9f);
            camGO.transform.LookAt(head);
            cc.fieldOfView = 27f;
            cc.farClipPlane = 90f;
            lightGO.transform.position = camGO.transform.position + new Vector3(2f, 2f, 1f);
            // Poses her model before the single frame is captured.
            if (queenFm != null) queenFm.Pose();
            var rt = new RenderTexture(380, 472, 24);
            cc.targetTexture = rt;
            cc.Render();
            // ReadPixels copies from the active render texture, so it must be made active before
            // the read and cleared afterwards.
            RenderTexture.active = rt;
            var tex = new Texture2D(rt.width, rt.height, TextureFormat.RGB24, false);
            tex.ReadPixels(new Rect(0, 0, rt.width, rt.height), 0, 0);
            tex.Apply();
            RenderTexture.active = null;
            cc.targetTexture = null;
            // The render texture, camera and light exist only for this capture and are destroyed
            // once the pixels are copied into tex.
            Destroy(rt);
            Destroy(camGO);
            Destroy(lightGO.gameObject);
            queenSpeaker = new Speaker { name = "Dragon Brood Queen", art = tex };
            hallSpeakers["Queen"] = queenSpeaker;
        }

        /// <summary>
        /// Chooses her as the speaker for a line when the trimmed text opens with a double quote or
        /// names her; for any other text it returns null.
        /// </summary>
        Speaker QueenSpeaker(string text)
        {
            string t = text.Trim();
            if (!t.StartsWith("\"") && !t.Contains("Dragon Queen") && !t.Contains("Queen recoils")) return null;
            return queenSpeaker;
        }

        IEnumerator QueenRoars()
        {
            // roars over the opening shot, stopping if the hall closes
            Sfx.Play("mroar", 1f, 0.38f); Sfx.Play("mgrowl", 0.9f, 0.45f);
            yield return new WaitForSecondsRealtime(2.4f);
            // After each wait, stops unless the hall is still open and of kind 5, so roars do not
            // play after the hall closes or changes.
            if (!hallOn || hallKind != 5) yield break;
            if (queenFm != null) queenFm.Attack();
            Sfx.Play("mroar", 1f, 0.34f);
            Sfx.Play("deathbig", 0.55f, 0.5f);
            yield return new WaitForSecondsRealtime(2.6f);
            if (!hallOn || hallKind != 5) yield break;
            Sfx.Play("mroar", 1f, 0.30f); Sfx.Play("mgrowl", 1f, 0.40f); Sfx.Play("mroar", 0.7f, 0.5f);
        }
        IEnumerator QueenFadeUp()
        {
            yield return new WaitForSecondsRealtime(0.5f);
            // Counts t down from 1 by unscaled frame time over 1.8, so the fade clears in about
            // 1.8 seconds after a half-second hold.
            for (float t = 1f; t > 0f; t -= Time.unscaledDeltaTime / 1.8f)
            {
                fadeOut = Mathf.Clamp01(t);
                yield return null;
            }
            fadeOut = 0f;
        }

        IEnumerator QueenEstablish()
        {
            // cover the jump from the map to the hall
            fadeOut = 1f;
            // The fade is raised before the first frame and QueenFadeUp holds it for half a
            // second, so the two waiting frames and the portrait render happen under full cover.
            StartCoroutine(QueenFadeUp());
            yield return null; yield return null;
            QueenPortrait();
            arenaSkip = false;
            // Clears cinematic state from any earlier sequence before the camera is placed.
            cineRotInit = false; cineRoll = 0f; cineShake = 0f; cineHovering = false;
            cineLookOverride = false; cineBody = null; cineFov = 62f;
            arenaBars = 0f;
            cineEnding = false;
            // the hold shot the opening ends on
            hallHoldPos = new Vector3(0f, 4f, -8f);
            hallHoldLook = new Vector3(0f, 19.5f, 27f);
            // On a return visit, skips the fly-in and goes straight to a hold shot of her lying
            // dead.
            if (queenRevisit)
            {
                // a re-visit: one settle shot of her dead, then onward
                hallHoldPos = new Vector3(0f, 3.2f, -3f);
                hallHoldLook = new Vector3(0f, 6f, 22f);
                cineFov = 66f;
                cam.transform.position = pitOrigin + hallHoldPos;
                cam.transform.rotation = Quaternion.LookRotation(hallHoldLook - hallHoldPos);
                // Seeding cineRot and cineFovNow with the placed values keeps the cinematic
                // smoothing from swinging in from an old rotation or field of view.
                cineRot = cam.transform.rotation; cineRotInit = true; cineFovNow = cineFov;
                targetPos = pitOrigin + queenPark; hallCine = false;
                cineEnding = true;
                hallHold = true; StartCoroutine(HallHoldLoop());
                Say("The Brood Queen lies dead among her eggs, her guard fallen about her. Your work here is done.");
                Float("Your work here is done.", new Vector2(640, 150), new Color(0.95f, 0.85f, 0.6f), true, 1.3f);
                yield break;
            }
            cineCamPos = new Vector3(0f, 1.6f, -14f);
            cineCamLook = new Vector3(0f, 6f, 12f);
            cam.transform.position = pitOrigin + cineCamPos;
            cam.transform.rotation = Quaternion.LookRotation(cineCamLook - cineCamPos);
            cineRot = cam.transform.rotation; cineRotInit = true; cineFovNow = 62f;
            targetPos = pitOrigin + cineCamPos;
            yield return new WaitForSecondsRealtime(0.4f);
            if (queenFm != null) queenFm.Attack();                    // mouth open
            StartCoroutine(QueenRoars());
            // Each leg is skipped if a skip was requested; both legs then end at the hold shot,
            // since the second one lerps into hallHoldPos and hallHoldLook.
            if (!arenaSkip) yield return CineFor(4.6f, t =>
            {
                float e = Ease(t);
                cineCamPos = Vector3.Lerp(new Vector3(0f, 1.6f, -14f), new Vector3(0f, 1.9f, 2f), e);
                cineCamLook = Vector3.Lerp(new Vector3(0f, 6f, 12f), new Vector3(0f, 9f, 27f), e);
                cineFov = Mathf.Lerp(62f, 58f, e);
            });
            if (!arenaSkip) yield return CineFor(3.2f, t =>
            {
                float e = Ease(t);
                cineCamPos = Vector3.Lerp(new Vector3(0f, 1.9f, 2f), hallHoldPos, e);
                cineCamLook = Vector3.Lerp(new Vector3(0f, 9f, 27f), hallHoldLook, e);
                // Eases the field of view from 58 back to BaseFov over the second leg.
                cineFov = Mathf.Lerp(58f, BaseFov, e);
            });
            cineEnding = true;   // hand it back to the player
            arenaSkip = false;
            // Moves the party to her parking spot and ends the cinematic so the hold loop and
            // player take over.
            targetPos = pitOrigin + queenPark; hallCine = false;
            hallHold = true; StartCoroutine(HallHoldLoop());
        }

        void QueenAfterLoot() { }   // loot is given when she is beaten (QueenVictory)

        IEnumerator QueenAfterLootRoutine()
        {
            // Baseline tooth count; a tooth is announced only once this count rises.
            int before = CountItem("Dragon Tooth");
            bool told = false;
            float closeAt = 0f;
            yield return new WaitForSecondsRealtime(0.5f);
            // Polls every quarter second while away from Explore or while a script is running or
            // finishing; t advances 0.25 per pass, so the loop gives up after 960 passes, about
            // four minutes.
            for (float t = 0f; t < 240f && (state != State.Explore || ScriptRunning || scriptFinishing); t += 0.25f)
            {
                if (!told && CountItem("Dragon Tooth") > before)
                {
                    told = true; closeAt = Time.unscaledTime + 0.9f;
                    string who = "";
                    // Names the first party member holding any item whose name starts with Dragon
                    // Tooth; if none is found the message falls back to the party.
                    foreach (var h in party) if (h.items.Exists(it => it.name != null && it.name.StartsWith("Dragon Tooth"))) { who = h.name; break; }
                    Float("Dragon Tooth received" + (who.Length > 0 ? " by " + who : "") + "!",
                        new Vector2(640, 150), new Color(1f, 0.85f, 0.4f), true, 4.5f);
                    Sfx.Play("found", 0.9f);
                    Say("A Dragon Tooth, torn from the Queen's brood, is given to " + (who.Length > 0 ? who : "the party") + ".");
                }
                // once the tooth is announced, answer the script's loot prompts so they close
                if (told && Time.unscaledTime > closeAt && sh != null && state == State.Script && sh.Pending != 0)
                {
                    string q = sh.Snapshot();
                    if (q.Contains("Which item") || q.Contains("Who will get loot"))
                    {
                        sh.KeyAnswer = 141;
                        sh.Release(); closeAt = Time.unscaledTime + 0.6f;
                    }
                }
                yield return new WaitForSecondsRealtime(0.25f);
            }
            yield return new WaitForSecondsRealtime(0.4f);
            Float("The Dragon Brood Queen yields.", new Vector2(640, 120), new Color(1f, 0.9f, 0.6f), true, 6f);
            Float("Her brood's hoard is yours: " + QueenHoardGold + " gold.", new Vector2(640, 165),
                new Color(1f, 0.85f, 0.35f), true, 6f);
        }

        /// <summary>
        /// Counts items across the whole party, living or not, whose names start with prefix; items
        /// with a null name are skipped.
        /// </summary>
        int CountItem(string prefix)
        {
            int n = 0;
            foreach (var h in party) foreach (var it in h.items) if (it.name != null && it.name.StartsWith(prefix)) n++;
            return n;
        }

        // her fight is won: she dies, her brood lies dead about her, and the party gets a
        // Dragon Tooth and the Dragon Gem if it holds none yet
        void QueenVictory()
        {
            // Marked handled first so the end-of-fight check in QueenHiveTick cannot run this
            // again.
            queenWonHandled = true;
            queenOwnFight = false;
            NoteScriptFightWon(4);
            vm.R[170] |= 64;
            vm.R[186] = 0; vm.R[187] = 0;
            // Her hall body was hidden for the fight, so it is shown again before her death
            // animation plays.
            if (queenBody != null) { queenBody.SetActive(true); if (queenFm != null) queenFm.Die(); }  // she settles to the floor
            QueenLayDead();
            HallHoldEnd();
            // Restarts the hold camera on a higher look point than the opening hold.
            hallHoldPos = new Vector3(0f, 4f, -8f);
            hallHoldLook = new Vector3(0f, 12f, 27f);
            hallHold = true; StartCoroutine(HallHoldLoop());
            string toothHolder = "", gemHolder = "";
            var toothChain = ChainTemplate("Dragon Tooth");
            // A tooth is given only when a template exists and the party holds none; it goes to
            // the first living member with fewer than 12 items. If nobody has room the holder
            // stays empty and the dialog omits that line.
            if (toothChain != null && CountItem("Dragon Tooth") == 0)
                foreach (var h in party) if (h.Alive && h.items.Count < 12) { h.items.Add(new Item { name = toothChain }); toothHolder = h.name; break; }
            var gemChain = ChainTemplate("Dragon Gem");
            if (gemChain != null && CountItem("Dragon Gem") == 0)
                foreach (var h in party) if (h.Alive && h.items.Count < 12) { h.items.Add(new Item { name = gemChain }); gemHolder = h.name; break; }
            Sfx.Play("found", 0.9f);
            // The single button calls QueenLeaveHive, which closes this dialog and starts the
            // pull-back.
            questDlg = new QuestDlg { title = "The Dragon Brood Queen yields",
                text = "The Queen sinks onto her eggs, broken, and her two guards fall beside her. \"I surrender!!\" she hisses. \"If you use the Dragon Gem then I will answer your call... but only in dire need!!\"\n\nHer brood's hoard is yours: " + QueenHoardGold + " gold."
                    + (toothHolder.Length > 0 ? "\n" + toothHolder + " is given a Dragon Tooth, torn from the Queen's brood." : "")
                    + (gemHolder.Length > 0 ? "\n" + gemHolder + " takes the Dragon Gem from her hoard: use it on Namtar's mountain and she will answer." : ""),
                labels = new[] { "Leave the hive" },
                acts = new Action[] { QueenLeaveHive } };
        }

        // a blue puff over every summoned body
        void QueenPoofSummons()
        {
            // Entries whose body is null are skipped, and the puff sits 0.8 above each body's
            // position.
            foreach (var kv in summonBodies)
                if (kv.Value != null) Vfx.Spawn("Prefabs/Combat/Magic/Buff/MagicBuffBlue",
                    kv.Value.transform.position + Vector3.up * 0.8f, cam, 1.2f, 4f);
            Sfx.Play("whoosh", 0.7f, 1.4f);
        }

        void QueenLayDead()
        {
            if (hallRoot == null) return;
            Transform par = hallRoot.transform;
            // the brood goes too
            foreach (var h in queenBrood) if (h.t != null) h.t.gameObject.SetActive(false);
            queenBrood.Clear();
            string[] models = { "Dragon_Usurper_Green", "Dragon_Usurper_Red", "Dragon_Nightmare_Blue",
                "Dragon_SoulEater_Green", "Dragon_Usurper_Purple", "Dragon_Nightmare_Green", "Dragon_SoulEater_Red" };
            Vector3[] ground = { new Vector3(-4.5f,0f,9f), new Vector3(5.2f,0f,12f), new Vector3(-1.5f,0f,5f),
                new Vector3(2.6f,0f,7f), new Vector3(-6.5f,0f,14f), new Vector3(1.2f,0f,16f), new Vector3(7f,0f,6f) };
            // models and ground are parallel arrays of seven entries; each corpse is named Dead
            // plus its index. Yaw is 160 plus 47 per index, so index 2 gets 254, and the first two
            // take 4.2 for the last argument where the rest take 2.4.
            for (int i = 0; i < models.Length; i++)
            {
                var t = HallActor(par, "Dead" + i, models[i], ground[i], 160 + i * 47, i < 2 ? 4.2f : 2.4f);
                // A failed placement is skipped and the remaining corpses are still placed.
                if (t == null) continue;
                FoeModel fm;
                hallModels.TryGetValue("Dead" + i, out fm);
                if (fm != null) fm.Die();
                // Models that cannot play a death clip are tipped 90 degrees onto their fronts and
                // raised 0.22 so they rest on the floor.
                if (fm == null || !fm.HasDeathClip)            // no death clip: lay them face-down
                {
                    t.transform.localRotation = Quaternion.Euler(90f, 160 + i * 47, 0f);
                    t.transform.localPosition += new Vector3(0f, 0.22f, 0f);
                }
            }
        }

        void QueenLeaveHive()
        {
            // The dialog is cleared before the coroutine starts so the pull-back plays without the
            // box drawn over it.
            questDlg = null;
            StartCoroutine(QueenPullBack());
        }

        // the camera pulls back over 7 seconds, the hoard is shown, then a fade out of the
        // hall and back in on the dimmed dungeon
        IEnumerator QueenPullBack()
        {
            queenPulling = true;
            // Starts the hold loop if it is not already running, since the pull-back works by
            // moving the hold targets.
            if (!hallHold) { hallHold = true; StartCoroutine(HallHoldLoop()); }
            Vector3 p0 = hallHoldPos, l0 = hallHoldLook;
            float f0 = cineFov;
            Vector3 p1 = new Vector3(0f, 2.6f, -11.5f), l1 = new Vector3(0f, 2.2f, 19f);
            // Eases the hold camera to a low, distant shot with a field of view of 68 over seven
            // unscaled seconds; the skip key stops it early, leaving the camera where the ease had
            // reached.
            for (float t = 0; t < 7f; t += Time.unscaledDeltaTime)
            {
                if (CineSkipKey()) break;
                float e = Ease(t / 7f);
                hallHoldPos = Vector3.Lerp(p0, p1, e);
                hallHoldLook = Vector3.Lerp(l0, l1, e);
                cineFov = Mathf.Lerp(f0, 68f, e);
                yield return null;
            }
            Float("Her brood's hoard is yours: " + QueenHoardGold + " gold.",
                new Vector2(640, 150), new Color(1f, 0.85f, 0.35f), true, BannerLife);
            yield return new WaitForSecondsRealtime(2.2f);
            // Fades out over 1.3 seconds, leaves the arena and re-poses the party while fully
            // covered, then fades back in over 1.8 seconds.
            for (float t = 0; t < 1f; t += Time.unscaledDeltaTime / 1.3f) { fadeOut = Mathf.Clamp01(t); yield return null; }
            fadeOut = 1f;
            LeaveArena();
            Pose(6, 5, 0);
            // Passes null when no dungeon exists.
            Scenery.DimHive(dungeon != null ? dungeon.transform : null);
            yield return new WaitForSecondsRealtime(0.7f);
            for (float t = 1f; t > 0f; t -= Time.unscaledDeltaTime / 1.8f) { fadeOut = Mathf.Clamp01(t); yield return null; }
            fadeOut = 0f;
            queenPulling = false;
        }

        void QueenSettleHive()
        {
            HallHoldEnd();
            hallCine = false; hallHold = false;
            // Parks the party facing direction 0 with the camera reset to that spot before the
            // fight is offered.
            targetPos = pitOrigin + queenPark; targetYaw = yaw = 0; dir = 0;
            cam.transform.position = targetPos; cam.transform.rotation = Quaternion.identity;
            if (!queenFightAsked)
            {queenFightAsked = true;
                StartCoroutine(QueenAskFight());
            }
        }

        // shortly after she settles, start her fight if the party is free to take it
        IEnumerator QueenAskFight()
        {
            yield return new WaitForSecondsRealtime(1.2f);
            // Starts the fight only if, after 1.2 seconds, the party is still in her hall,
            // exploring and free of scripts; otherwise nothing starts here, and because
            // queenFightAsked is already set, QueenSettleHive will not start this again.
            if (hallOn && hallKind == 5 && state == State.Explore && !ScriptRunning && !scriptFinishing)
            {
                scriptFightGroup = 4;
                // Marks the fight as her own and not yet handled, so QueenHiveTick can detect the
                // win.
                queenOwnFight = true; queenWonHandled = false;
                vm.R[186] = 0; vm.R[187] = 0;
                StartFightForScript();
            }
        }

        // her fight begins: her hall body hides, two spotlights light her stage, and she roars
        void QueenForFight()
        {
            HallHoldEnd();
            // Her hall body is hidden during the fight; QueenVictory shows it again.
            if (queenBody != null) queenBody.SetActive(false);
            queenFightOn = true; queenSawCombat = false; queenTurnsSinceDouble = 0;
            if (hallRoot != null)
            {
                // Two spotlights 5 units to each side and 12 up, both aimed at the point 12 up and
                // 24 ahead of the hall root.
                foreach (var dx in new[] { new Vector3(-5f, 12f, 0f), new Vector3(5f, 12f, 0f) })
                {
                    var g = new GameObject("Queen spot").AddComponent<Light>();
                    g.transform.SetParent(hallRoot.transform, false);
                    g.transform.localPosition = dx;
                    g.transform.LookAt(hallRoot.transform.TransformPoint(new Vector3(0f, 12, 24)));
                    g.type = LightType.Spot; g.spotAngle = 40; g.range = 56f; g.intensity = 8.5f;
                    g.color = new Color(1f, 0.9f, 0.8f);
                }
            }
            Sfx.Play("mroar", 1f, 0.33f); Sfx.Play("deathbig", 0.7f, 0.55f); Sfx.Play("mgrowl", 0.9f, 0.4f);
        }

        // the brood, and her breath
        void QueenHiveTick()
        {
            float now = Time.unscaledTime;
            foreach (var h in queenBrood)
            {
                if (h.t == null) continue;
                // Each brood member orbits its centre on a figure of cos(a) across and sin(1.3a)
                // ahead, the depth scaled to 0.6 of the radius; speed and phase keep members out
                // of step.
                float a = now * h.speed + h.phase;
                float px = Mathf.Cos(a) * h.rad, pz = Mathf.Sin(a * 1.3f) * h.rad * 0.6f;
                h.t.localPosition = h.centre + new Vector3(px, 0, pz);
                h.t.localRotation = Quaternion.Euler(0, 90 - Mathf.Atan2(-Mathf.Sin(a) * h.rad, Mathf.Cos(a * 1.3f) * h.rad) * Mathf.Rad2Deg, 0);
                if (h.fm != null) h.fm.SetWalking(true);
            }
            // Smoke emission swells between 14 and 24 per second following a slow sine, staying at
            // 14 while the sine is negative.
            if (queenSmoke != null) { var em = queenSmoke.emission; em.rateOverTime = 14f + 10f * Mathf.Max(0, Mathf.Sin(now * 0.7f)); }
            // Idle breath plays only while her hall body is shown, which excludes the fight when
            // the body is hidden.
            if (queenFm != null && queenBody != null && queenBody.activeSelf && now > queenBreath)
            {
                queenFm.Attack();
                queenBreath = now + 5f + UnityEngine.Random.value * 4f;
                Sfx.Play("mroar", 0.85f, 0.42f);
                if (UnityEngine.Random.value < 0.6f) Sfx.Play("mgrowl", 0.8f, 0.5f);
            }
            if (queenFightOn)   // watch for the end of her fight
            {
                // The win check waits for a return from Combat: the first leaving after Combat has
                // been seen ends the watch either way.
                if (state == State.Combat) queenSawCombat = true;
                else if (queenSawCombat)
                {
                    queenFightOn = false;
                    if (queenOwnFight && !queenWonHandled)   // every foe dead: she is beaten
                    {
                        // She counts as beaten only if every foe is dead; leaving combat with any
                        // foe alive ends the watch with no victory.
                        if (foes.TrueForAll(f => !f.Alive)) QueenVictory();
                    }
                }
            }
        }

        /// <summary>
        /// Quest ids not in the table read as stage 0.
        /// </summary>
        int QuestStage(string id) { int s; return questStage.TryGetValue(id, out s) ? s : 0; }

        // reset the quest-givers and place this map's
        void QuestsOnMap()
        {
            // Clears the previous map's quest-givers, any open dialog and the last-cell memory
            // before this map's are placed.
            questFolk.Clear();
            questDlg = null;
            questLastCell = -1;
            IrkallaOnMap();
            ClamScratchFlag();
            // Rows are given counted from the far edge and flipped with map.height - 1 - n.
            if (map.id == 71) PlaceFolk("marrow", 3, map.height - 1 - 11, Scenery.Role.Peasant);
            if (map.id == 93) PlaceFolk("hollin", 2, map.height - 1 - 2, Scenery.Role.Peasant);
            if (map.id == 101) PlaceFolk("utnapishtim", 6, map.height - 1 - 4, Scenery.Role.Priest);
            if (map.id == 76) PlaceFolk("berengaria", 8, map.height - 1 - 3, Scenery.Role.Priest);
            EnkiduOnMap();
        }

        // stand a quest-giver on the nearest free cell beside the map mark that has an edge of kind 0 or 2
        void PlaceFolk(string id, int nearX, int nearY, Scenery.Role role)
        {
            int found = -1, fy = -1; int best = int.MaxValue;
            // Searches an 11 by 11 window around the mark, clamped to the map edges.
            for (int y = Mathf.Max(0, nearY - 5); y <= Mathf.Min(map.height - 1, nearY + 5); y++)
                for (int x = Mathf.Max(0, nearX - 5); x <= Mathf.Min(map.width - 1, nearX + 5); x++)
                {
                    if (map.Byte2(x, y) != 0) continue;
                    if (x == nearX && y == nearY) continue;                   // not on the map mark itself
                    bool wall = false;
                    // A cell qualifies only if at least one of its four edges is of kind 0 or 2.
                    for (int d = 0; d < 4; d++) { int e = Edge(x, y, d); if (e == 0 || e == 2) wall = true; }
                    int dist = Mathf.Abs(x - nearX) + Mathf.Abs(y - nearY);
                    // Nearest by Manhattan distance; on a tie the cell found first in the
                    // row-by-row scan is kept, since only a strictly smaller distance replaces it.
                    // With no qualifying cell the giver is not placed.
                    if (wall && dist < best) { best = dist; found = x; fy = y; }
                }
            if (found < 0) return;
            // Keyed by row times width plus column, the same cell key QuestsTick builds from the
            // party position.
            questFolk[fy * map.width + found] = id;
            var t = Scenery.Person(dungeon.transform, DungeonBuilder.CellCenter(found, fy), 180, 4 + id.Length, role);
            t.name = "Quest " + id;
        }

        // stepping onto a quest-giver's cell, or beside one, opens his dialog
        void QuestsTick()
        {
            // Nothing opens while a dialog is showing, while moving, or when the map has no
            // givers.
            if (questDlg != null || questFolk.Count == 0 || map == null || Moving()) return;
            int cell = gy * map.width + gx;
            // Acts only when the party enters a new cell, so standing still after closing a dialog
            // does not reopen it.
            if (cell == questLastCell) return;
            questLastCell = cell;
            string id;
            if (questFolk.TryGetValue(cell, out id))
            {
                OpenQuest(id);
            }
            else
            {
                // a quest-giver across a neighbouring edge: turn to him, he turns to the party, and talk
                for (int d = 0; d < 4; d++)
                {
                    int e = Edge(gx, gy, d);
                    if (e != 0 && e != 2) continue;
                    // Looks one cell across each talkable edge; the first direction with a giver
                    // wins.
                    if (!questFolk.TryGetValue((gy + Dy[d]) * map.width + gx + Dx[d], out id)) continue;
                    if (dir != d) Turn(d);
                    var t = dungeon != null ? dungeon.transform.Find("Quest " + id) : null;
                    // Turns the giver's figure to face the camera on the flat plane; the minimum
                    // distance check avoids a zero look direction.
                    if (t != null) { var to = cam.transform.position - t.position; to.y = 0; if (to.sqrMagnitude > 0.01f) t.rotation = Quaternion.LookRotation(to); }
                    OpenQuest(id); return;
                }
            }
        }

        // number keys pick an answer, Escape closes the dialog
        bool QuestInput()
        {
            if (questDlg == null) return false;
            // Only keys 1 to 3 pick an answer, even if a dialog has more labels.
            for (int i = 0; i < questDlg.labels.Length && i < 3; i++)
                if (Input.GetKeyDown(KeyCode.Alpha1 + i)) { PickQuest(i); break; }
            if (questDlg != null && Input.GetKeyDown(KeyCode.Escape)) questDlg = null;
            // Returns true whenever a dialog was open on entry, including when this call closed
            // it.
            return true;
        }

        void PickQuest(int i)
        {
            // The dialog is cleared before the action runs, so an action that opens a new dialog
            // keeps it.
            var act = questDlg.acts[i];
            questDlg = null;
            if (act != null) act();
        }

        void DrawQuest()
        {
            // Drawn only in Explore; the dialog stays set while hidden in other states.
            if (questDlg == null || state != State.Explore) return;
            Rect box = new Rect(260, 170, 760, 340);
            GUI.color = new Color(0, 0, 0, 0.55f);
            // Darkens the whole 1280 by 720 screen behind the box.
            GUI.DrawTexture(new Rect(0, 0, 1280, 720), white);
            GUI.color = Color.white;
            Box(box);
            GUI.Label(new Rect(box.x + 24, box.y + 14, box.width - 48, 34), questDlg.title, bold);
            var wrap = new GUIStyle(small) { wordWrap = true, fontSize = 17 };
            GUI.Label(new Rect(box.x + 24, box.y + 58, box.width - 48, 190), questDlg.text, wrap);
            for (int i = 0; i < questDlg.labels.Length; i++)
                if (GUI.Button(new Rect(box.x + 24, box.y + 252 + i * 28, box.width - 48, 26), (i + 1) + "   " + questDlg.labels[i], button))
                { PickQuest(i); return; }
        }

        void OpenQuest(string id)
        {
            // Ids without a handler here open nothing.
            if (id == "marrow") { OpenMarrow(); return; }
            if (id == "berengaria") { OpenBerengaria(); return; }
            if (id == "hollin") { OpenHollin(); return; }
            if (id == "utnapishtim") { OpenUtnapishtim(); return; }
        }

        // a scroll goes to the first living caster with room for it; otherwise it is given the usual way
        void GiveScroll(string name)
        {
            var it = new Item { name = name, scroll = name };
            // Goes to the first living member with a LowMagic skill and fewer than 12 items; if
            // none qualifies, GiveItem handles it.
            foreach (var h in party) if (h.Alive && h.SkillLv(Skill.LowMagic) > 0 && h.items.Count < 12)
                { h.items.Add(it); Say(h.name + " gets " + name + "."); Sfx.Play("found", 0.6f); return; }
            GiveItem(it);
        }
    }
}
