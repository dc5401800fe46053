/*
 * Coroutines that stage set-piece scenes and record them: each restores save slot 2, waits in real
 * time, drops any running script, marks every story beat as seen, loads a map and poses the party.
 * A polling loop then takes screenshots, appends one-line state reports to logPath and answers
 * script prompts by setting sh.KeyAnswer before sh.Release. A script flagged as finishing is
 * closed with FinishScript. A marker file named noshots in the tour folder suppresses most
 * screenshots, and other marker files pick variants. Every step reads or forces the shared state
 * field, and several loops end only when play is back in Explore.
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
        /// Read by the tour loops to tell when a hall scene has ended; nothing in this file assigns
        /// it.
        /// </summary>
        bool hallOn;
        /// <summary>
        /// Each tour forces this back to Explore after every restore, load and abort. The loops
        /// then branch on Explore, Script and Combat to choose between answering a prompt, ending a
        /// fight or stopping.
        /// </summary>
        State state;

        /// <summary>
        /// Runs in two phases on map 84. Phase A clears two bits of vm.R[154], runs the step script
        /// at 5,9 and watches 24 ticks. Phase B sets one of those bits, uses a Mushroom at the same
        /// spot and watches up to 90 ticks.
        /// </summary>
        System.Collections.IEnumerator NergalCourtTour(string logPath)
        {
            state = State.Explore;
            SetPaused(false);
            // File.ReadAllText throws if the slot file is absent, which ends the coroutine. Save
            // slot 2 must therefore exist before this tour starts.
            ApplySave(JsonUtility.FromJson<SaveData>(File.ReadAllText(SavePath(2))));
            yield return new WaitForSecondsRealtime(2f);
            // The two-second real-time wait lets the restore run first. The state is then
            // reassigned after AbortScript rather than left to whatever the restore set.
            AbortScript();
            state = State.Explore;
            //  Mark every beat as seen so the picture is the one a returning player has.
            foreach (var b in Beats) beatsSeen.Add(b.id);
            beatOpenFlag = false;
            // FindIndex yields -1 when no map has id 84, and that -1 is passed straight to
            // LoadMap.
            int bi = Array.FindIndex(file.maps, m => m.id == 84);
            // Clears bits 0x20 and 0x10 of register 154 before the load, so the first pass loads
            // with both bits off.
            vm.R[154] &= 0xdf;
            vm.R[154] &= 0xef;
            LoadMap(bi, -1, -1);
            yield return new WaitForSecondsRealtime(1.5f);
            AbortScript();
            state = State.Explore;
            Pose(5, 9, 0);
            tourHideHud = false;
            RunStepScript(5, 9, 0);
            // 24 ticks of 0.7 s real time each, about 17 s plus screenshot time;
            // WaitForSecondsRealtime ignores Time.timeScale.
            for (int k = 0; k < 24; k++)
            {
                yield return new WaitForSecondsRealtime(0.7f);
                if (!File.Exists("E:/Unity/DragonWars/Tour/noshots"))
                    yield return ShotTo("E:/Unity/DragonWars/Tour/nergal_A_" + k.ToString("00") + ".png");
                // On ticks 5 and 8 only, active skinned renderers are measured with
                // NergalTrueBounds. They are logged when their largest side exceeds 2.6 and their
                // centre lies within 25 units of the camera. For example, a size of (1.0, 3.1,
                // 2.0) gives s = 3.1 and is logged.
                if (k == 5 || k == 8) foreach (var sr in FindObjectsOfType<SkinnedMeshRenderer>())
                    if (sr.enabled && sr.gameObject.activeInHierarchy)
                    {
                        var b = NergalTrueBounds(sr.gameObject, out bool skinned);
                        if (skinned)
                        {
                            float s = Mathf.Max(b.size.x, Mathf.Max(b.size.y, b.size.z));
                            string nm = sr.name;
                            Transform tp = sr.transform.parent;
                            // Prepends up to three ancestor names, so a mesh three levels deep is
                            // reported as Grand/Parent/Child/Mesh style path.
                            for (int upi = 0; upi < 3 && tp != null; upi++, tp = tp.parent) nm = tp.name + "/" + nm;
                            if (s > 2.6f)
                            {
                                Vector3 v = b.center - cam.transform.position;
                                if (v.magnitude < 25f)
                                    File.AppendAllText(logPath, "NERGAL skinned BIG: " + nm + " true size " + b.size.ToString("0.0") + " at " + b.center.ToString("0.0") + " cam " + cam.transform.position.ToString("0.0") + Environment.NewLine);
                            }
                        }
                    }
                if (k == 5)
                {
                    foreach (var r in FindObjectsOfType<Renderer>())
                        if (r.enabled && r.gameObject.activeInHierarchy)
                        {
                            // Renderers under hallRoot are skipped here and reported by the next
                            // block, which uses a tighter 9-unit radius.
                            if (hallRoot != null && r.transform.IsChildOf(hallRoot.transform)) continue;
                            var b = r.bounds;
                            Vector3 v = b.center - cam.transform.position;
                            if (v.magnitude < 16f)
                            {
                                string nm = r.name;
                                Transform tp = r.transform.parent;
                                for (int upi = 0; upi < 4 && tp != null; upi++, tp = tp.parent) nm = tp.name + "/" + nm;
                                File.AppendAllText(logPath, "NERGAL other: " + nm + " size " + b.size.ToString("0.0") + " at " + b.center.ToString("0.0") + " " + r.GetType().Name + Environment.NewLine);
                            }
                        }
                }
                //  ...and the hall itself.
                if (k == 5 && hallRoot != null)
                    foreach (var mr in hallRoot.GetComponentsInChildren<Renderer>())
                        if (mr.enabled && mr.gameObject.activeInHierarchy)
                        {
                            var b = mr.bounds;
                            Vector3 v = b.center - cam.transform.position;
                            // Hall parts are logged only when within 9 units and larger than 1.2
                            // on some axis. The line also includes the shared material and shader,
                            // or "none" when no material is set.
                            if (v.magnitude < 9f && Mathf.Max(b.size.x, Mathf.Max(b.size.y, b.size.z)) > 1.2f)
                                File.AppendAllText(logPath, "NERGAL near: " + mr.name + " / " + (mr.transform.parent != null ? mr.transform.parent.name : "") + " size " + b.size.ToString("0.0") + " at " + b.center.ToString("0.0") + " mat " + (mr.sharedMaterial != null ? mr.sharedMaterial.name + " " + mr.sharedMaterial.shader.name : "none") + Environment.NewLine);
                        }
                // A pending value of -9 marks that sh was null, keeping the line's shape the same
                // either way.
                File.AppendAllText(logPath, "NERGAL A " + k + " hallOn " + hallOn + " kind " + hallKind + " cine " + hallCine + " state " + state + " pending " + (sh != null ? sh.Pending : -9) + " text: " + (sh != null ? sh.Snapshot().Replace("\n", " | ") : "") + "\n");
                // Prompts are left open for the first 13 ticks so they get screenshotted. After
                // tick 12, any pending prompt in Script state is answered with 141 and released.
                if (k > 12 && sh != null && sh.Pending != 0 && state == State.Script) { sh.KeyAnswer = 141; sh.Release(); }
                // Combat ends phase A at once, after logging the foe count.
                if (state == State.Combat) { File.AppendAllText(logPath, "NERGAL A combat started, foes " + foes.Count + "\n"); break; }
            }
            foreach (var pl in places) File.AppendAllText(logPath, "NERGAL place " + pl.x + "," + pl.y + " kind " + pl.kind + " " + pl.label + Environment.NewLine);
            AbortScript();
            // LeaveArena runs only when an arena is up, and before the state reset.
            if (arenaOn) LeaveArena();
            state = State.Explore;
            yield return new WaitForSecondsRealtime(1f);
            // Phase B reloads with bit 0x20 set and 0x10 still clear, the opposite of phase A for
            // 0x20.
            vm.R[154] |= 0x20;
            vm.R[154] &= 0xef;
            LoadMap(bi, -1, -1);
            yield return new WaitForSecondsRealtime(1.5f);
            AbortScript();
            state = State.Explore;
            Pose(5, 9, 0);
            //  Use a fresh Mushroom where the party stands.
            string mn = ChainTemplate("Mushroom");
            // Removing first leaves party member 0 with exactly one item of the chained Mushroom
            // name. The new copy is then the last entry, which is why Count - 1 is the index used.
            party[0].items.RemoveAll(it => it.name == mn);
            party[0].items.Add(new Item { name = mn });
            UseItemHere(0, party[0].items.Count - 1);
            // Frames since the last tick divided by 0.5 s gives the rate: 30 frames gives 60. The
            // interval also covers the previous tick's screenshot yield.
            int lastFrame = Time.frameCount;
            for (int k = 0; k < 90; k++)
            {
                yield return new WaitForSecondsRealtime(0.5f);
                if (k % 4 == 0) File.AppendAllText(logPath, "NERGAL fps B " + k + ": " + ((Time.frameCount - lastFrame) / 0.5f).ToString("0") + " (hall " + hallOn + ")" + Environment.NewLine);
                lastFrame = Time.frameCount;
                if (!File.Exists("E:/Unity/DragonWars/Tour/noshots"))
                    yield return ShotTo("E:/Unity/DragonWars/Tour/nergal_B_" + k.ToString("00") + ".png");
                if (k % 4 == 0) File.AppendAllText(logPath, "NERGAL B " + k + " hallOn " + hallOn + " busy " + nergalBusy + " bitten " + nergalBitten + " state " + state + " pending " + (sh != null ? sh.Pending : -9) + " text: " + (sh != null ? sh.Snapshot().Replace("\n", " | ") : "") + "\n");
                // Prompts are only answered, and the loop only ends, while neither nergalBusy nor
                // hallCine is set.
                if (!nergalBusy && !hallCine)
                {
                    if (sh != null && state == State.Script && sh.Pending != 0 && k > 3)
                    {
                        // A prompt with Pending 3 gets 178; any other pending value gets 141.
                        if (sh.Pending == 3) sh.KeyAnswer = 178; else sh.KeyAnswer = 141;
                        sh.Release();
                    }
                    // Stops once play is back in Explore with the hall off, but not before tick
                    // 11, so the hall has time to start.
                    if (state == State.Explore && !hallOn && k > 10) break;
                }
            }
            // Records flag 11 of group 153 from vm.GetFlag, with the final hall and state values.
            File.AppendAllText(logPath, "NERGAL end: bit11 " + vm.GetFlag(11, 153) + " hallOn " + hallOn + " state " + state + "\n");
        }

        /// <summary>
        /// Prepares the lair on map 102 with no Dragon Gem held, bit 0x40 of register 170 cleared
        /// and the two low bits of register 185 cleared. It then walks the party north from 6,8 to
        /// 6,4 with a screenshot at each stop. If the aftermath marker exists, it runs the victory
        /// branch and ends there. Otherwise it steps forward and watches 60 ticks.
        /// </summary>
        System.Collections.IEnumerator QueenLairTour(string logPath)
        {
            state = State.Explore;
            SetPaused(false);
            ApplySave(JsonUtility.FromJson<SaveData>(File.ReadAllText(SavePath(2))));
            yield return new WaitForSecondsRealtime(2f);
            AbortScript();
            state = State.Explore;
            foreach (var b in Beats) beatsSeen.Add(b.id);
            beatOpenFlag = false;
            // The null check comes before StartsWith, and StartsWith also catches chained names
            // that begin with Dragon Gem.
            foreach (var h in party) h.items.RemoveAll(it => it.name != null && it.name.StartsWith("Dragon Gem"));
            vm.R[170] = (byte)(vm.R[170] & ~0x40);
            vm.R[185] = (byte)(vm.R[185] & ~3);
            // With the revisit marker, bit 0 of register 185 is set here. It is set again after
            // the load wait, so it holds regardless of what LoadMap did to it.
            if (File.Exists("E:/Unity/DragonWars/Tour/revisit")) vm.R[185] = (byte)(vm.R[185] | 1);

            int bi = Array.FindIndex(file.maps, m => m.id == 102);
            LoadMap(bi, -1, -1);
            yield return new WaitForSecondsRealtime(1.5f);
            if (File.Exists("E:/Unity/DragonWars/Tour/revisit")) vm.R[185] = (byte)(vm.R[185] | 1);
            AbortScript();
            state = State.Explore;
            Pose(6, 8, 0);
            yield return new WaitForSecondsRealtime(1.2f);
            yield return ShotTo("E:/Unity/DragonWars/Tour/queen_mtn_a.png");
            Pose(6, 6, 0);
            yield return new WaitForSecondsRealtime(1f);
            yield return ShotTo("E:/Unity/DragonWars/Tour/queen_mtn_b.png");
            Pose(6, 5, 0);
            yield return new WaitForSecondsRealtime(1f);
            yield return ShotTo("E:/Unity/DragonWars/Tour/queen_mtn_c.png");
            Pose(6, 4, 0);
            yield return new WaitForSecondsRealtime(0.8f);
            yield return ShotTo("E:/Unity/DragonWars/Tour/queen_mtn_d.png");
            // The aftermath branch poses at 6,3, starts hall kind 5 and calls QueenVictory after
            // 2.5 s. It ends with yield break, so the normal approach below never runs in this
            // variant.
            if (File.Exists("E:/Unity/DragonWars/Tour/aftermath"))
            {
                Pose(6, 3, 0);
                HallBegin(false, 5);
                yield return new WaitForSecondsRealtime(2.5f);
                QueenVictory();
                for (int k = 0; k < 60; k++)
                {
                    yield return new WaitForSecondsRealtime(0.7f);
                    if (!File.Exists("E:/Unity/DragonWars/Tour/noshots"))
                        yield return ShotTo("E:/Unity/DragonWars/Tour/queen_" + k.ToString("00") + ".png");
                    // Reports tooth, gem and gold counts, and whether bit 0x40 of register 170 is
                    // set.
                    File.AppendAllText(logPath, "QUEEN-AFTER " + k + " state " + state + " pending " + (sh != null ? sh.Pending : -9) + " hallOn " + hallOn + " teeth " + CountItem("Dragon Tooth") + " gems " + CountItem("Dragon Gem") + " gold " + gold + " flag137 " + ((vm.R[170] & 0x40) != 0) + " text: " + (sh != null ? sh.Snapshot().Replace("\n", " | ") : "") + Environment.NewLine);
                    // Between ticks 8 and 25, an open quest dialog is closed by taking its first
                    // action. questDlg is cleared before the action runs, so a dialog the action
                    // opens is kept for a later tick.
                    if (questDlg != null && k >= 8 && k < 26)
                    {
                        var act = questDlg.acts != null && questDlg.acts.Length > 0 ? questDlg.acts[0] : null;
                        questDlg = null;
                        act?.Invoke();
                    }
                    // At tick 30 the party is re-posed at 6,4 and stepped forward to trigger the
                    // approach again.
                    if (k == 30) { Pose(6, 4, 0); Step(0); }
                    // After tick 30 dialogs are no longer auto-closed, only logged every tick.
                    if (questDlg != null && k > 30) File.AppendAllText(logPath, "QUEEN-AFTER shut dialog: " + questDlg.title + Environment.NewLine);
                    // Only prompts with Pending exactly 1 are answered here.
                    if (state == State.Script && sh != null && sh.Pending == 1) { sh.KeyAnswer = 141; sh.Release(); }
                    if (scriptFinishing) FinishScript();
                }
                yield break;
            }
            // Normal path: one step forward from 6,4 toward the lair.
            Step(0);
            for (int k = 0; k < 60; k++)
            {
                yield return new WaitForSecondsRealtime(0.7f);
                if (!File.Exists("E:/Unity/DragonWars/Tour/noshots"))
                    yield return ShotTo("E:/Unity/DragonWars/Tour/queen_" + k.ToString("00") + ".png");
                // Real-time frame rate: 1 / unscaledDeltaTime, with the delta clamped at 0.001 s
                // so the figure never exceeds 1000.
                if (k % 3 == 0) File.AppendAllText(logPath, "QUEEN " + k + " hallOn " + hallOn + " kind " + hallKind + " cine " + hallCine + " state " + state + " pending " + (sh != null ? sh.Pending : -9) + " map " + map.id + " at " + gx + "," + gy + " fps " + (1f / Mathf.Max(0.001f, Time.unscaledDeltaTime)).ToString("0") + " text: " + (sh != null ? sh.Snapshot().Replace("\n", " | ") : "") + Environment.NewLine);
                if (!hallCine)
                {
                    // Nothing is advanced during the hall cinematic or before tick 7. A finishing
                    // script takes priority over answering a prompt.
                    if (scriptFinishing && k > 6) FinishScript();
                    else
                    {
                        if (sh != null && state == State.Script && sh.Pending != 0 && k > 6) { sh.KeyAnswer = 141; sh.Release(); }
                        if (state == State.Combat)
                        {
                            File.AppendAllText(logPath, "QUEEN combat, foes " + foes.Count + (foes.Count > 0 ? " " + foes[0].type.name : "") + Environment.NewLine);
                            // Combat before tick 31 is only logged, which gives 30 ticks of fight
                            // screenshots; later combat ends the tour.
                            if (k > 30) break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Places the eight lair dragon models in a hall on map 102 and takes one screenshot from a
        /// fixed camera. HallActor parents each model under hallRoot, so HallBegin must leave
        /// hallRoot set; otherwise hallRoot.transform throws.
        /// </summary>
        System.Collections.IEnumerator DragonSheetTour(string logPath)
        {
            //  The lair dragons side by side in the hall, for the sheet.
            state = State.Explore;
            SetPaused(false);
            ApplySave(JsonUtility.FromJson<SaveData>(File.ReadAllText(SavePath(2))));
            yield return new WaitForSecondsRealtime(2f);
            AbortScript();
            state = State.Explore;
            foreach (var b in Beats) beatsSeen.Add(b.id);
            beatOpenFlag = false;
            int bi = Array.FindIndex(file.maps, m => m.id == 102);
            LoadMap(bi, 6, 5);
            yield return new WaitForSecondsRealtime(1.5f);
            AbortScript();
            state = State.Explore;
            HallBegin(false, 5);
            yield return new WaitForSecondsRealtime(1.5f);
            string[] subs = { "Dragon_TerrorBringer_Blue", "Dragon_TerrorBringer_Green", "Dragon_TerrorBringer_Purple",
                          "Dragon_TerrorBringer_Red", "Dragon_Usurper_Blue", "Dragon_Usurper_Green",
                          "Dragon_Usurper_Purple", "Dragon_Usurper_Red" };
            for (int i = 0; i < subs.Length; i++)
            {
                // Lays the models out in two rows of four. The column is i % 4, giving x values of
                // -12.75, -4.25, 4.25 and 12.75. The row is i / 4, giving z of 3 or 14. For
                // example, i = 5 lands at (-4.25, 0.4, 14).
                float ax = (i % 4 - 1.5f) * 8.5f;
                float az = 3.0f + (i / 4) * 11f;
                var t = HallActor(hallRoot.transform, "D" + i, subs[i], new Vector3(ax, 0.4f, az), 180f, 4.6f);
                // Only models that HallActor actually returned are logged.
                if (t != null) File.AppendAllText(logPath, "DRAGON " + i + " " + subs[i] + Environment.NewLine);
            }

            // The hall's hold and cinematic are cleared, and the camera is placed 12 up and 14
            // back from pitOrigin, pitched down 24 degrees. targetPos and targetYaw get the same
            // values as the camera.
            hallHold = false; hallCine = false;
            targetPos = pitOrigin + new Vector3(0, 12, -14);
            targetYaw = yaw = 0f;
            cam.transform.position = targetPos;
            cam.transform.rotation = Quaternion.Euler(24f, 0, 0);
            yield return new WaitForSecondsRealtime(1.2f);
            // The HUD is hidden half a second before the shot so the frame is clean.
            tourHideHud = true;
            yield return new WaitForSecondsRealtime(0.5f);
            yield return ShotTo("E:/Unity/DragonWars/Tour/dragons_sheet.png");
        }

        /// <summary>
        /// Uses a Dragon Gem at 23,26 on map 97 in three phases. First, up to 150 ticks watch the
        /// call scene. Next, 14 slower ticks step the party onward. Last, up to 150 ticks end each
        /// fight by hand until the remains are found.
        /// </summary>
        System.Collections.IEnumerator GemCallTour(string logPath)
        {
            state = State.Explore;
            SetPaused(false);
            ApplySave(JsonUtility.FromJson<SaveData>(File.ReadAllText(SavePath(2))));
            yield return new WaitForSecondsRealtime(2f);
            AbortScript();
            state = State.Explore;
            foreach (var b in Beats) beatsSeen.Add(b.id);
            beatOpenFlag = false;
            int ei = Array.FindIndex(file.maps, m => m.id == 97);
            LoadMap(ei, 23, 26);
            yield return new WaitForSecondsRealtime(1.5f);
            AbortScript();
            state = State.Explore;
            Pose(23, 26, 2);
            yield return new WaitForSecondsRealtime(0.5f);
            string gem = ChainTemplate("Dragon Gem");
            party[0].items.Add(new Item { name = gem });
            // Index of the gem just appended, passed to UseItemHere.
            int at = party[0].items.Count - 1;
            // Sets bit 64 of register 170 and clears bit 0x80 of register 186 before the gem is
            // used.
            vm.R[170] = (byte)(vm.R[170] | 64);
            vm.R[186] = (byte)(vm.R[186] & ~0x80);
            UseItemHere(0, at);
            for (int k = 0; k < 150; k++)
            {
                yield return new WaitForSecondsRealtime(0.7f);
                if (!File.Exists("E:/Unity/DragonWars/Tour/noshots"))
                    yield return ShotTo("E:/Unity/DragonWars/Tour/gem_" + k.ToString("000") + ".png");
                if (k % 4 == 0) File.AppendAllText(logPath, "GEM " + k + " hallOn " + hallOn + " kind " + hallKind + " beat " + gemBeat + " state " + state + " pending " + (sh != null ? sh.Pending : -9) + Environment.NewLine);
                // Ends the call scene once back in Explore with the hall off, after tick 8.
                if (state == State.Explore && !hallOn && k > 8) break;
                if (state == State.Script && sh != null && sh.Pending != 0)
                {
                    // Prompts are answered only when no hall is up.
                    if (!hallOn) { sh.KeyAnswer = 141; sh.Release(); }
                }
                // A finishing script is closed unless a hall of kind 6 is showing.
                if (scriptFinishing && (!hallOn || hallKind != 6)) FinishScript();
            }
            // The after-phase screenshots every tick regardless of the noshots marker, and stops
            // at the first combat. Otherwise it answers a prompt, finishes a script, or, from the
            // second tick on, steps in direction 2.
            for (int k = 0; k < 14; k++)
            {
                File.AppendAllText(logPath, "GEM-AFTER " + k + " map " + (map != null ? map.id : -1) + " at " + gx + "," + gy + " dir " + dir + " state " + state + " pending " + (sh != null ? sh.Pending : -9) + " slain " + namtarSlain + " remains " + HasRemains() + " final " + QuestStage("final") + " arena " + arenaOn + " hall " + hallOn + " foes " + foes.Count + " text: " + (sh != null ? sh.Snapshot().Replace('\n', ' ') : "") + Environment.NewLine);
                yield return ShotTo("E:/Unity/DragonWars/Tour/gemafter_" + k.ToString("00") + ".png");
                if (state == State.Combat) break;
                if (state == State.Script && sh != null && sh.Pending > 0) { sh.KeyAnswer = 141; sh.Release(); }
                else if (scriptFinishing) FinishScript();
                else if (state == State.Explore && k >= 1) Step(2);
                yield return new WaitForSecondsRealtime(1.5f);
            }
            int fights = 0;
            for (int k = 0; k < 150; k++)
            {
                //  skip the arena prologue beats.
                if (arenaCine) arenaSkip = true;
                // A fight is not played. After a one-second pause the foes and actors are cleared
                // and the fight is reported as won, or the state is simply set to Explore when no
                // script owns the fight.
                if (state == State.Combat)
                {
                    fights++;
                    File.AppendAllText(logPath, "GEM-FIGHT " + fights + " group " + scriptFightGroup + " foes " + foes.Count + Environment.NewLine);
                    yield return new WaitForSecondsRealtime(1.0f);
                    //  Ended by hand: the foes are cleared and the fight reported won.
                    foes.Clear(); ClearActors();
                    if (ScriptRunning) ScriptFightOver(true); else state = State.Explore;
                }
                else if (state == State.Script && sh != null && sh.Pending > 0)
                {
                    File.AppendAllText(logPath, "GEM-PAGE " + sh.Snapshot().Replace('\n', ' ') + Environment.NewLine);
                    sh.KeyAnswer = 141; sh.Release();
                }
                else if (scriptFinishing) FinishScript();
                // Stops when the map is gone or no longer 97. It also stops when play is in
                // Explore after at least one fight, past tick 20, with no arena cinematic or entry
                // and HasRemains true.
                if (map == null || map.id != 97 || (state == State.Explore && fights > 0 && !arenaCine && !arenaEntering && k > 20 && HasRemains())) break;
                yield return new WaitForSecondsRealtime(1.0f);
            }
            File.AppendAllText(logPath, "GEM-END fights " + fights + " map " + (map != null ? map.id : -1) + " state " + state + " remains " + HasRemains() + Environment.NewLine);
        }

        /// <summary>
        /// Plays each film in FilmOrder in turn, optionally narrowed by the flag. Each film runs
        /// through FilmTourRun while this loop screenshots every 0.8 s and gives up after 150 s.
        /// </summary>
        System.Collections.IEnumerator FilmReelTour(string logPath, string flag)
        {
            state = State.Explore;
            SetPaused(false);
            // Unlike the other tours, a missing save slot is tolerated; the films then run from
            // the current state.
            if (File.Exists(SavePath(2))) ApplySave(JsonUtility.FromJson<SaveData>(File.ReadAllText(SavePath(2))));
            yield return new WaitForSecondsRealtime(2f);
            AbortScript();
            state = State.Explore;
            foreach (var b in Beats) beatsSeen.Add(b.id);
            beatOpenFlag = false;
            FilmsPrime();
            string[] doneKeys = { "film_boots", "film_eyes", "film_forge", "film_marrowmeet" };
            foreach (var k in doneKeys) beatsSeen.Add(k);
            //  A 'filmreel:id_a,id_b' flag narrows the reel to those films.
            string only = null;
            int hit = flag.IndexOf("filmreel:");
            // Takes the text after the 9-character prefix up to the first space or line break. For
            // example, "go filmreel:a,b now" gives only = "a,b", and each id is matched against
            // the comma-separated parts.
            if (hit >= 0) only = flag.Substring(hit + 9).Trim().Split(new char[] { ' ', '\n', '\r' })[0];
            FilmsRegister();
            foreach (string id in FilmOrder)
            {
                if (only != null && Array.IndexOf(only.Split(','), id) < 0) continue;
                while (filmOn) yield return null;
                if (arenaOn) LeaveArena();
                AbortScript();
                state = State.Explore;
                beatOpenFlag = false;
                questDlg = null;
                yield return new WaitForSecondsRealtime(0.5f);
                float t0 = Time.unscaledTime;
                int shots = 0;
                bool done = false;
                File.AppendAllText(logPath, "FILM " + id + " start" + Environment.NewLine);
                // The callback flips done when the film ends; the loop below polls it and also
                // enforces the 150 s cap in unscaled time.
                StartCoroutine(FilmTourRun(id, () => done = true));
                while (!done && Time.unscaledTime - t0 < 150f)
                {
                    yield return new WaitForSecondsRealtime(0.8f);
                    if (filmOn && !File.Exists("E:/Unity/DragonWars/Tour/noshots"))
                    {
                        // Capturing waits for the end of the frame so the rendered image is
                        // complete.
                        yield return new WaitForEndOfFrame();
                        FilmShot("E:/Unity/DragonWars/Tour/film_" + id + "_" + (shots++).ToString("00") + ".png");
                    }
                }
                File.AppendAllText(logPath, "FILM " + id + (done ? " done " : " TIMEOUT ") + (Time.unscaledTime - t0).ToString("0.0") + " s, " + shots + " shots, state " + state + " arena " + arenaOn + " map " + (map != null ? map.id : -1) + " at " + gx + "," + gy + Environment.NewLine);
                // On timeout the skip-all flag is raised. If a film is still on two seconds later,
                // FilmEnd closes it before the next id.
                if (!done) { filmSkipAll = true; yield return new WaitForSecondsRealtime(2f); if (filmOn) FilmEnd(); }
            }
        }

        /// <summary>
        /// Loads every map in file.maps order. For each, it logs every place of kind 2 and sub 2
        /// with the text from TavernProbeText, with carriage returns made spaces and line breaks
        /// made '|'.
        /// </summary>
        System.Collections.IEnumerator TavernProbeTour(string logPath)
        {
            state = State.Explore;
            SetPaused(false);
            if (File.Exists(SavePath(2))) ApplySave(JsonUtility.FromJson<SaveData>(File.ReadAllText(SavePath(2))));
            yield return new WaitForSecondsRealtime(1.5f);
            // The loop variable is a local named map, not the field the other tours read.
            foreach (MapData map in file.maps)
            {
                AbortScript();
                state = State.Explore;
                // Array.IndexOf recovers the index LoadMap expects from the map being visited.
                LoadMap(Array.IndexOf(file.maps, map), -1, -1);
                yield return new WaitForSecondsRealtime(0.3f);
                foreach (var pl in places)
                {
                    if (pl.kind != 2 || pl.sub != 2) continue;
                    File.AppendAllText(logPath, "TAVERN map " + map.id + " " + pl.x + "," + pl.y + " ev " + pl.ev + " party " + party.Length + " >>" + TavernProbeText(pl).Replace('\r', ' ').Replace('\n', '|') + "<<" + Environment.NewLine);
                }
            }
        }
    }
}
