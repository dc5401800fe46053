/*
 * Scripted tour coroutines that set up a game situation, play it without input and write what
 * happened to a log file, with screenshots for some steps. Each one loads a save or a map, cancels
 * any script the load started and forces the state back to Explore. It then poses the party,
 * changes flags or registers through vm, and answers script prompts in a loop by reading
 * sh.Pending and calling sh.Release. All of them share the Game fields (state, map, places, party,
 * gx and gy), so each one resets what it needs first and does not rely on an earlier tour's
 * leftovers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using DragonWars.Vm;
using UnityEngine;

namespace DragonWars
{
    public partial class Game : MonoBehaviour
    {
        /// <summary>
        /// Set true by ChartTour only while it takes a chart screenshot, and set false again after
        /// each shot.
        /// </summary>
        bool chartOpen;
        /// <summary>
        /// The column and row written to the logs as the party's position; they are read after Pose
        /// or LoadMap, and Cells24Tour also assigns them directly before it fires a step script.
        /// </summary>
        int gx;
        int gy;

        // ----------------------------------------------------------------
        // The bridge route from a tour save, answering every question yes or every one no.

        private IEnumerator ByzTour(string logPath, bool refuse)
        {
            // Every log line starts with this tag, so join runs and refuse runs can write to the
            // same log and still be told apart.
            string tag = refuse ? "byzrefuse" : "byzjoin";
            state = State.Explore;
            SetPaused(false);
            // WaitForSecondsRealtime ignores Time.timeScale, so this 3 s pause lets the loaded
            // save settle even while the game is paused.
            ApplySave(JsonUtility.FromJson<SaveData>(File.ReadAllText(TourDir + "saves/save9.json")));
            yield return new WaitForSecondsRealtime(3f);
            // The load may start a script, so it is cancelled and Explore is forced again; the
            // same abort-then-reset pair follows every later load in this file.
            AbortScript();
            state = State.Explore;
            // Clears five flags in the 153 block, so the bridge route starts with all of them off;
            // ByzFlags writes their values to the log before and after.
            vm.SetFlag(36, 153, false);
            vm.SetFlag(109, 153, false);
            vm.SetFlag(110, 153, false);
            vm.SetFlag(33, 153, false);
            vm.SetFlag(34, 153, false);
            // Two different numbers are passed: vm.LoadMap gets 35, and the game's LoadMap gets
            // the array index of the map whose id is 105.
            int i = Array.FindIndex(file.maps, m => m.id == 105);
            vm.LoadMap(35);
            LoadMap(i, 7, 4);
            yield return new WaitForSecondsRealtime(3f);
            AbortScript();
            state = State.Explore;
            Pose(7, 4, 0);
            // Lists every place on map 105 with its cell, kind and label, to show what the route
            // offers.
            foreach (Place p in places)
                File.AppendAllText(logPath, tag + " place 105: " + p.x + "," + p.y + " kind " + p.kind + " '" + p.label + "'" + Environment.NewLine);
            File.AppendAllText(logPath, tag + " start " + ByzFlags() + " pos " + gx + "," + gy + Environment.NewLine);
            yield return new WaitForSecondsRealtime(1f);
            Step(0);
            int noCount = 0;
            for (int round = 0; round < 3; round++)
            {
                // The callback answers each yes/no question: join mode always says yes, and refuse
                // mode says no and counts each refusal in noCount.
                yield return ByzAnswer(logPath, tag, text =>
                {
                    if (!refuse) return true;
                    noCount++;
                    return false;
                }, 14);
                // If answering did not lead to a fight, the route is over, so the loop stops
                // before reaching three rounds.
                if (state != State.Combat) break;
                string desc = "";
                foreach (Monster fm in foes) desc += fm.type.name + " hp " + fm.hp + ", ";
                File.AppendAllText(logPath, tag + " FIGHT: " + desc + Environment.NewLine);
                yield return new WaitForSecondsRealtime(3f);
                yield return ShotTo(TourDir + "byz_fight_1.png");
                // Each foe actor lunges 0.9 s after the previous one, so the second shot shows
                // them in the middle of an attack.
                foreach (FoeActor ac in actors) { ac.Lunge(); yield return new WaitForSecondsRealtime(0.9f); }
                yield return ShotTo(TourDir + "byz_fight_2.png");
                // Sets every foe's hp to zero and then calls Victory, which ends the fight without
                // it being played; the next round can then reach the next question.
                foreach (Monster fm in foes) fm.hp = 0;
                Victory();
                yield return new WaitForSecondsRealtime(1f);
            }
            File.AppendAllText(logPath, tag + " after: state " + state + " map " + map.id + " pos " + gx + "," + gy + " " + ByzFlags() + Environment.NewLine);
            yield return new WaitForSecondsRealtime(2f);
            // Runs only in join mode, and only when flag 36 in the 153 block is set after the
            // rounds: it moves to map 99 and checks which cells can be reached from the camp.
            if (!refuse && vm.GetFlag(36, 153))
            {
                AbortScript();
                state = State.Explore;
                int r = Array.FindIndex(file.maps, m => m.id == 99);
                vm.LoadMap(29);
                LoadMap(r, 7, 15);
                yield return new WaitForSecondsRealtime(3f);
                AbortScript();
                state = State.Explore;
                foreach (Place p in places)
                    File.AppendAllText(logPath, tag + " place 99: " + p.x + "," + p.y + " kind " + p.kind + " ev " + p.ev + " '" + p.label + "'" + Environment.NewLine);
                // FindPath returns null when no route exists, which is logged as NONE; otherwise
                // the step count is logged.
                List<int> path = FindPath(gx, gy, 3, 6);
                File.AppendAllText(logPath, tag + " at camp " + gx + "," + gy + " path to 3,6: " + (path != null ? path.Count + " steps" : "NONE") + Environment.NewLine);
                List<int> path2 = FindPath(gx, gy, 2, 6);
                File.AppendAllText(logPath, tag + " path to 2,6: " + (path2 != null ? path2.Count + " steps" : "NONE") + Environment.NewLine);
                // Lists each place whose label contains "crack", in any letter case.
                foreach (Place p in places)
                    if (p.label != null && p.label.ToLowerInvariant().Contains("crack"))
                        File.AppendAllText(logPath, tag + " crack place at " + p.x + "," + p.y + Environment.NewLine);
            }
        }

        // ----------------------------------------------------------------
        // Look at every themed map and say which clip it plays.

        private IEnumerator ZoneTest(string logPath)
        {
            // Appends one line starting with "zone: " to the log; the lines end with "\n", not
            // Environment.NewLine.
            Action<string> L = t => File.AppendAllText(logPath, "zone: " + t + "\n");
            // Each of the seven zones is requested, then polled once per frame for up to 60 s of
            // real time before its clip is checked.
            foreach (string z in new[] { "slum", "town", "wilds", "dungeon", "deep", "water", "dwarf" })
            {
                ZoneScore.Request(z);
                float t0 = Time.realtimeSinceStartup;
                while (!ZoneScore.Ready(z) && Time.realtimeSinceStartup - t0 < 60f)
                    yield return null;
                AudioClip c = ZoneScore.Clip(z);
                // If the wait ran out, or the clip is missing, the zone is logged as NOT RENDERED
                // and no numbers are computed.
                if (c == null) { L(z + " NOT RENDERED"); continue; }
                float[] s = new float[c.samples];
                c.GetData(s, 0);
                double sum = 0; float peak = 0; int bad = 0;
                // NaN and infinite samples are counted in bad and left out of the sum and the
                // peak, but s.Length is still the divisor: for the samples 0.5, -0.5, NaN and 0,
                // sum is 0.5, rms is sqrt(0.5/4) ≈ 0.354, peak is 0.5 and bad is 1.
                for (int j = 0; j < s.Length; j++)
                {
                    float v = s[j];
                    if (float.IsNaN(v) || float.IsInfinity(v)) { bad++; continue; }
                    sum += v * v; peak = Mathf.Max(peak, Mathf.Abs(v));
                }
                double rms = Math.Sqrt(sum / s.Length);
                // The gap between the first and the last sample shows whether the loop point joins
                // smoothly: 0.2 and -0.1 give a seam of 0.3.
                float seam = Mathf.Abs(s[0] - s[s.Length - 1]);
                // Length in seconds is samples divided by the sample rate, for example 1,323,000 /
                // 44,100 = 30.0 s.
                L(z + " ok: " + (s.Length / (float)c.frequency).ToString("0.0") + " s, peak " + peak.ToString("0.00") +
                  ", rms " + rms.ToString("0.000") + ", nan " + bad + ", loop seam jump " + seam.ToString("0.000") +
                  ", rendered in " + (Time.realtimeSinceStartup - t0).ToString("0.0") + " s");
            }
            // A null from ZoneFor means the map keeps its own music, logged as "original theme".
            int[] maps = { 70, 71, 72, 74, 84, 85, 87, FinalMapId, 91, 93, FinalBattleMapId, 102, 75 };
            foreach (int mi in maps)
                L("map " + mi + " -> " + (ZoneScore.ZoneFor(mi) ?? "original theme"));
        }

        /// <summary>
        /// Counts, over every hero's items, those whose name starts with prefix; items with a null
        /// name are skipped.
        /// </summary>
        private int CountNamed(string prefix)
        {
            int n = 0;
            foreach (Hero h in party)
                foreach (Item it in h.items)
                    if (it.name != null && it.name.StartsWith(prefix)) n++;
            return n;
        }

        /// <summary>
        /// Total number of items across the party; Cells24Tour compares this before and after a
        /// cell to log the item change.
        /// </summary>
        private int CountItems()
        {
            int n = 0;
            foreach (Hero h in party) n += h.items.Count;
            return n;
        }

        // ----------------------------------------------------------------
        // The unread script cells: run each exchange with NO then YES, print every window
        // it puts up, and say what it changed.

        private IEnumerator Cells24Tour(string logPath)
        {
            // Each UnreadCells entry holds a map id, x and y; every cell gets two passes, pass 0
            // answering NO and pass 1 answering YES.
            Action<string> L = t => File.AppendAllText(logPath, "cells: " + t + "\n");
            foreach (int[] c in UnreadCells)
            {
                for (int pass = 0; pass < 2; pass++)
                {
                    int id = c[0];
                    int x = c[1];
                    int y = c[2];
                    bool yes = pass == 1;
                    int idx = Array.FindIndex(file.maps, m => m.id == id);
                    // An unknown map id is logged once, and the break skips both passes for that
                    // cell.
                    if (idx < 0) { L("map " + id + " missing"); break; }
                    // A copy of the map's cells is kept so changes made by the script can be
                    // undone; it is copied back before loading and after the pass, so the YES pass
                    // sees the same map as the NO pass.
                    int[] pristine = (int[])file.maps[idx].cells.Clone();
                    // Clears every piece of leftover state (combat, walk queue, transfer,
                    // encounter, running script, vm) so one cell's result does not carry into the
                    // next.
                    state = State.Explore;
                    SetPaused(false);
                    sheetOpen = false;
                    foes.Clear();
                    ClearActors();
                    walkDirs.Clear();
                    pendingTransfer = null;
                    encounterPending = false;
                    if (ScriptRunning) AbortScript();
                    scriptFinishing = false;
                    vm.Reset();
                    Array.Copy(pristine, file.maps[idx].cells, pristine.Length);
                    exploredByMap.Clear(); // each pass starts from a clean map
                    LoadMap(idx, -1, -1);
                    // Full health and stun for every hero, so damage from an earlier cell's fight
                    // has no effect here.
                    foreach (Hero h in party) { h.health = h.maxHealth; h.stun = h.maxStun; }
                    // Special case: only for map 92, cell 7,0, on the YES pass, flag 3 in the 185
                    // block is set before the run.
                    if (yes && id == 92 && x == 7 && y == 0)
                        vm.SetFlag(3, 185, true);
                    yield return null;
                    // The event byte of the cell, or -1 when x or y is past the map's width or
                    // height.
                    int ev = x < map.width && y < map.height ? map.Byte2(x, y) : -1;
                    // Looks for a start cell one Dx/Dy offset back from the target in each of the
                    // four directions, taking the first one in bounds and not Blocked. If none is
                    // found, the start is the target itself with facing 0.
                    int ad = 0, d = x, e = y;
                    for (int dd = 0; dd < 4; dd++)
                    {
                        int nx = x - Dx[dd], ny = y - Dy[dd];
                        if (nx >= 0 && ny >= 0 && nx < map.width && ny < map.height && !Blocked(nx, ny, dd))
                        { d = nx; e = ny; ad = dd; break; }
                    }
                    // Takes a copy of the registers, gold, item count, first hero's xp and log
                    // length, so the report can show the change.
                    byte[] regsBefore = (byte[])vm.R.Clone();
                    int goldB = gold, itemsB = CountItems(), xpB = party[0].xp, logB = log.Count;
                    // The party stands briefly on the start cell, then gx and gy are set and it is
                    // posed on the target with the same facing; RunStepScript then fires the
                    // cell's script as if the party had walked onto it.
                    Pose(d, e, ad);
                    yield return new WaitForSecondsRealtime(0.1f);
                    gx = x; gy = y; Pose(x, y, ad);
                    RunStepScript(x, y, ad);
                    var texts = new List<string>();
                    bool fought = false;
                    int menus = 0;
                    float t = 0f;
                    string last = "";
                    // Keeps answering for up to 12 s of unscaled time while a script is running or
                    // finishing, or a fight is on.
                    while (t < 12f && (ScriptRunning || state == State.Script || scriptFinishing || state == State.Combat))
                    {
                        t += Time.unscaledDeltaTime;
                        yield return null;
                        // A window's text is recorded only when it changes, with newlines shown as
                        // " | " and cut to 90 characters plus "...".
                        string sn = sh.Snapshot().Replace("\n", " | ").Trim();
                        if (sn.Length > 0 && sn != last)
                        {
                            last = sn;
                            if (sn.Length > 90) sn = sn.Substring(0, 90) + "...";
                            texts.Add(sn);
                        }
                        // Fights are noted but not played: foes and actors are cleared, and a
                        // running script is told the fight is over; otherwise the state simply
                        // returns to Explore.
                        if (state == State.Combat)
                        {
                            fought = true;
                            foes.Clear();
                            ClearActors();
                            if (ScriptRunning) ScriptFightOver(true);
                            else state = State.Explore;
                            continue;
                        }
                        if (scriptFinishing) { FinishScript(); continue; }
                        // Pending 2 gets the pass's yes or no. Pending 3 gets 155 on NO; on YES it
                        // cycles with menus++ % 3 == 1, so the keys go '1', 'A', '1', '1', 'A'
                        // with 0x80 set. Once menus passes 9 the answer is 155 again.
                        if (sh.Pending == 2) { sh.YesAnswer = yes; sh.Release(); continue; }
                        if (sh.Pending == 3)
                        {
                            sh.KeyAnswer = yes ? (menus++ % 3 == 1 ? 0x80 | 'A' : 0x80 | '1') : 155;
                            if (menus > 9) sh.KeyAnswer = 155;
                            sh.Release(); continue;
                        }
                        // Pending 1 is answered with 141, and Pending 4 with an empty line.
                        if (sh.Pending == 1) { sh.KeyAnswer = 141; sh.Release(); continue; }
                        if (sh.Pending == 4) { sh.LineAnswer = ""; sh.Release(); continue; }
                    }
                    // A script still running here has hit the 12 s limit; it is aborted and the
                    // pass is marked STUCK.
                    bool stuck = ScriptRunning;
                    if (stuck) AbortScript();
                    int regsChanged = 0;
                    // Counts the register bytes that changed, over the length both copies share.
                    for (int q = 0; q < regsBefore.Length && q < vm.R.Length; q++)
                        if (regsBefore[q] != vm.R[q]) regsChanged++;
                    var logs = new System.Text.StringBuilder();
                    // Log lines added during this pass, joined with " / ".
                    for (int q = logB; q < log.Count; q++) logs.Append(log[q] + " / ");
                    L("map " + id + " (" + x + "," + y + ") ev " + ev + " " + (yes ? "YES" : "NO ") + ": " +
                      (texts.Count > 0 ? texts.Count + " windows [" + string.Join(" >> ", texts) + "]" : "NO TEXT") +
                      " | now map " + map.id + " fight " + fought + " gold " + (gold - goldB) +
                      " items " + (CountItems() - itemsB) + " xp " + (party[0].xp - xpB) +
                      " regsChanged " + regsChanged + (stuck ? " STUCK" : "") + (sh.Error != null ? " ERROR " + sh.Error.Message : "") +
                      (logs.Length > 0 ? " | log " + logs : ""));
                    Array.Copy(pristine, file.maps[idx].cells, pristine.Length);
                    if (state != State.Explore) state = State.Explore;
                }
            }
        }

        /// <summary>
        /// Checks every 0.7 s of real time. The time counted goes up 0.7 per check, whether or not
        /// a prompt was answered, so a limit of 14 gives about 20 checks. It stops early when a
        /// script is finishing (after calling FinishScript) or when no script is running and
        /// nothing is waiting.
        /// </summary>
        private IEnumerator AnswerScript(float maxSeconds)
        {
            float t = 0;
            while (t < maxSeconds)
            {
                yield return new WaitForSecondsRealtime(0.7f);
                if (scriptFinishing) { FinishScript(); yield break; }
                if (state != State.Script || sh == null || sh.Pending == 0)
                {
                    if (!ScriptRunning) yield break;
                    t += 0.7f; continue;
                }
                if (sh.Pending == 3)
                {
                    string snap = sh.Snapshot();
                    // Finds the first line of the form "  B) Buy", a letter or digit followed by
                    // ")" and a space; that key is sent with 0x80 set, so 'B' becomes 0xC2.
                    var m = System.Text.RegularExpressions.Regex.Match(snap, @"(?m)^\s*([A-Za-z0-9])\)\s");
                    string[] lines = snap.Split('\n');
                    string body = null; bool blank = false;
                    // Without such a line, the first non-empty line after the first blank line is
                    // used, and its first character is sent upper-cased; if neither exists, 141 is
                    // sent.
                    foreach (string ln in lines)
                    {
                        string s = ln.Trim();
                        if (s.Length == 0) { blank = true; continue; }
                        if (blank) { body = s; break; }
                    }
                    sh.KeyAnswer = m.Success ? 0x80 | char.ToUpperInvariant(m.Groups[1].Value[0])
                        : body != null ? 0x80 | char.ToUpperInvariant(body[0]) : 141;
                }
                else if (sh.Pending == 2) sh.YesAnswer = true;
                else sh.KeyAnswer = 141;
                sh.Release();
                t += 0.7f;
            }
        }

        private bool ChainBit(int bit) { return QuestBit(vm.R, bit); }

        /// <summary>
        /// Bits are stored high bit first from register 153: bit 11 is byte 153 + 11/8 = 154, mask
        /// 0x80 &gt;&gt; 3 = 0x10.
        /// </summary>
        private void ChainSetBit(int bit) { vm.R[153 + bit / 8] |= (byte)(0x80 >> (bit & 7)); }

        /// <summary>
        /// Returns the first key in itemTemplates that starts with prefix, or null when there is
        /// none.
        /// </summary>
        private string ChainTemplate(string prefix)
        {
            foreach (string k in itemTemplates.Keys)
                if (k.StartsWith(prefix)) return k;
            return null;
        }

        // Put the hero on the cell with the item in his hand and use it there.
        private IEnumerator ChainUse(string logPath, string label, int mapId, int x, int y, int d,
                                     string itemPrefix, Func<bool> pass)
        {
            // Closes the sheet and places panels and any script, so the item is used from a plain
            // explore state.
            state = State.Explore;
            SetPaused(false);
            sheetOpen = false;
            placesOpen = false;
            AbortScript();
            yield return new WaitForSecondsRealtime(0.8f);
            state = State.Explore;
            // Loads the map by id with -1, -1, then poses the party on the given cell and facing
            // after it settles.
            LoadMap(Array.FindIndex(file.maps, m => m.id == mapId), -1, -1);
            yield return new WaitForSecondsRealtime(0.8f);
            Pose(x, y, d);
            yield return new WaitForSecondsRealtime(0.4f);
            string nm = ChainTemplate(itemPrefix);
            // Without a matching template there is nothing to use, so the step is logged as FAIL
            // and ends.
            if (nm == null) { File.AppendAllText(logPath, "CHAIN " + label + ": FAIL (no item template '" + itemPrefix + "')" + Environment.NewLine); yield break; }
            // Removes every copy of the item from every hero and gives exactly one to the first
            // hero as the last item; held is that item's index.
            foreach (Hero h in party)
                h.items.RemoveAll(it => it.name == nm);
            party[0].items.Add(new Item { name = nm });
            int held = party[0].items.Count - 1;
            // Called with the current position and facing right before the item is used.
            SyncToVm(gx, gy, dir);
            File.AppendAllText(logPath, "CHAIN " + label + ": at map " + map.id + " " + gx + "," + gy +
                                        " can use here " + CanUseHere + Environment.NewLine);
            UseItemHere(0, held);
            // Answers for up to 14 s, then up to four more 8 s rounds while the state is still
            // Script, then waits 1.5 s before pass() judges the result.
            yield return AnswerScript(14f);
            for (int again = 0; again < 4 && state == State.Script; again++) yield return AnswerScript(8f);
            yield return new WaitForSecondsRealtime(1.5f);
            bool ok = pass();
            File.AppendAllText(logPath, "CHAIN " + label + ": " + (ok ? "PASS" : "FAIL") +
                                        " (now map " + map.id + " at " + gx + "," + gy +
                                        ", state " + state + ")" + Environment.NewLine);
        }

        private IEnumerator ChainTour(string logPath)
        {
            ApplySave(JsonUtility.FromJson<SaveData>(File.ReadAllText(SavePath(2))));
            yield return new WaitForSecondsRealtime(3f);
            // Marks every beat as seen and lowers beatOpenFlag, so story cards do not interrupt
            // the chain.
            foreach (Beat b in Beats) beatsSeen.Add(b.id);
            beatOpenFlag = false;
            // ---- mushrooms -> Silver Key -> Silver Key used in the lair ----
            foreach (Hero h in party)
                h.items.RemoveAll(it => it.name != null && it.name.StartsWith("Silver K"));
            // In ChainSetBit's layout these two masks clear bit 11 (byte 154, 0x10) and bit 106
            // (byte 166, 0x20), the same bit numbers the two steps later test with ChainBit; the
            // Silver Key items are removed too.
            vm.R[154] &= 0xEF;
            vm.R[166] &= 0xDF;
            yield return ChainUse(logPath, "1 Nergal (Mushrooms at 5,9)", 84, 5, 9, 0, "Mushroom",
                () => ChainBit(11));
            // Waits four more seconds before checking whether any hero now holds a Silver Key.
            for (int i = 0; i < 4; i++) yield return new WaitForSecondsRealtime(1f);
            bool gotKey = party.Any(h => h.items.Any(it => it.name != null && it.name.StartsWith("Silver K")));
            File.AppendAllText(logPath, "CHAIN 1b boon key arrives: " + (gotKey ? "PASS" : "FAIL") + Environment.NewLine);
            // Bit 106 is cleared again just before the key step, so a PASS depends only on what
            // that use sets.
            vm.R[166] &= 0xDF;
            yield return ChainUse(logPath, "2 Irkalla (Silver Key at 5,14)", FinalMapId, 5, 14, 0, "Silver K",
                () => ChainBit(106));
            File.AppendAllText(logPath, "CHAIN done" + Environment.NewLine);
        }

        private IEnumerator ChartTour(string logPath)
        {
            // Gives up silently when map 70 is not in the file.
            int idx = Array.FindIndex(file.maps, m => m.id == 70);
            if (idx < 0) yield break;
            state = State.Explore;
            SetPaused(false);
            sheetOpen = false;
            placesOpen = false;
            LoadMap(idx, -1, -1);
            yield return new WaitForSecondsRealtime(1f);
            // Marks columns 0 to width/2 - 1 as explored; integer division means a width of 33
            // marks 16 columns, the same as a width of 32.
            for (int y = 0; y < map.height; y++)
                for (int x = 0; x < map.width / 2; x++) // the west half
                    explored[x, y] = true;
            tourHideHud = false;
            chartOpen = true;
            BuildChart();
            // chartDist is set to null after each chart opening; the second opening does the same.
            chartDist = null;
            yield return new WaitForSecondsRealtime(0.5f);
            yield return ShotTo(TourDir + "70_chart.png");
            chartOpen = false;
            // The journal, both pages.
            journalOpen = true;
            yield return new WaitForSecondsRealtime(0.3f);
            yield return ShotTo(TourDir + "70_journal.png");
            journalPage = 1;
            yield return new WaitForSecondsRealtime(0.3f);
            yield return ShotTo(TourDir + "70_journal_roads.png");
            journalPage = 0;
            journalOpen = false;
            // Stand at Lansk and open the chart again.
            foreach (Place p in places)
                if (p.label != null && p.label.Contains("Lansk"))
                {
                    Pose(p.x, p.y, 0);
                    break;
                }
            yield return new WaitForSecondsRealtime(0.5f);
            chartOpen = true;
            chartDist = null;
            yield return new WaitForSecondsRealtime(0.4f);
            yield return ShotTo(TourDir + "70_chart_land.png");
            chartOpen = false;
            // Which places does the chart let you walk to from here, and how far.
            foreach (Place p in places)
            {
                List<int> path = FindPath(gx, gy, p.x, p.y);
                File.AppendAllText(logPath, "  reach " + p.label + " (" + p.x + "," + p.y + "): "
                    + (path == null ? "NO" : path.Count + " steps") + "\n");
            }
            // Walk there: long distance travel, one step at a time.
            Place dest = null;
            // Picks the first place of kind 1 that is explored, is not the current cell, and has a
            // path.
            foreach (Place p in places)
            {
                if (p.kind != 1 || !explored[p.x, p.y]) continue;
                if (p.x == gx && p.y == gy) continue;
                List<int> path = FindPath(gx, gy, p.x, p.y);
                if (path != null) { dest = p; break; }
            }
            if (dest != null)
            {
                int sx = gx, sy = gy;
                // Right after WalkTo, logs the walk queue and the flags that could stop a walk.
                WalkTo(dest, false);
                File.AppendAllText(logPath, "  after WalkTo: walkDirs " + walkDirs.Count
                    + " state " + state + " paused " + paused + " enc " + encounterPending
                    + " sheet " + sheetOpen + " pend " + (pendingTransfer != null) + "\n");
                var trace = new System.Text.StringBuilder();
                int lx = -1, ly = -1;
                // Checks every 0.1 s until the party arrives, up to 25 s, and traces each new cell
                // with its event byte; t counts checks, not real elapsed time.
                for (float t = 0; t < 25f && (gx != dest.x || gy != dest.y); t += 0.1f)
                {
                    if (gx != lx || gy != ly) { trace.Append(gx + "," + gy + "(ev" + map.Byte2(gx, gy) + ") "); lx = gx; ly = gy; }
                    yield return new WaitForSecondsRealtime(0.1f);
                }
                File.AppendAllText(logPath, "  trace: " + trace + "\n");
                // The boxed "-" lets the conditional mix a bool from Blocked with a string when
                // the walk queue is empty.
                File.AppendAllText(logPath, "  end: walkDirs " + walkDirs.Count + " moving " + Moving()
                    + " dir " + dir + " first " + (walkDirs.Count > 0 ? walkDirs[0] : -1)
                    + " blocked " + (walkDirs.Count > 0 ? Blocked(gx, gy, walkDirs[0]) : (object)"-")
                    + " map " + map.id + " steps " + steps + " state " + state
                    + " tourHide " + tourHideHud + "\n");
                File.AppendAllText(logPath, "chart travel to " + dest.label + ": " + sx + "," + sy + " -> " + gx + "," + gy
                    + " (wanted " + dest.x + "," + dest.y + ")\n");
            }
            // The sheet with an item being handed over.
            party[0].items.Clear();
            party[0].items.Add(Items.Random(0f));
            party[0].items.Add(Items.Random(0f));
            party[0].weapon = party[0].items[0];
            AbortScript();
            state = State.Explore;
            pendingTransfer = null;
            sheetHero = 0;
            sheetOpen = true;
            giveItem = party[0].items[0];
            yield return new WaitForSecondsRealtime(0.4f);
            yield return ShotTo(TourDir + "70_give.png");
            sheetOpen = false;
            giveItem = null;
            File.AppendAllText(logPath, "chart shot, places " + places.Count + "\n");
        }

        private IEnumerator EpicReview(string logPath)
        {
            state = State.Explore;
            SetPaused(false);
            // Start from a real save so the party has levels, gold and gear.
            ApplySave(JsonUtility.FromJson<SaveData>(File.ReadAllText(SavePath(2))));
            yield return new WaitForSecondsRealtime(2f);
            AbortScript();
            state = State.Explore;
            // The tour opened each beat once; a real playthrough meets each one in story order.
            beatsSeen.Clear();
            beatOpenFlag = false;
            int n = 0;
            // Each EpicStops entry is label, map id, x, y and a note at index 4, which is only
            // logged.
            foreach (object[] st in EpicStops)
            {
                string label = (string)st[0];
                int mapId = (int)st[1];
                int x = (int)st[2];
                int y = (int)st[3];
                int idx = Array.FindIndex(file.maps, m => m.id == mapId);
                // A missing map is logged and skipped without raising n, so the numbers in file
                // names stay in sequence.
                if (idx < 0) { File.AppendAllText(logPath, "EPIC no map " + mapId + "\n"); continue; }
                state = State.Explore;
                sheetOpen = false;
                placesOpen = false;
                AbortScript();
                tourHideHud = false;
                beatOpenFlag = false;
                LoadMap(idx, x, y);
                yield return new WaitForSecondsRealtime(2.5f);
                AbortScript();
                state = State.Explore;
                // A tag such as "epic_03_label" names every shot from this stop.
                string tag = "epic_" + (n).ToString("00") + "_" + label;
                File.AppendAllText(logPath, "EPIC " + n + " " + label + " map " + mapId + " at " +
                                           gx + "," + gy + " : " + st[4] + "\n");
                // Any stop meant to open a story card: shoot each one as it lands, text full.
                for (int card = 0; card < 3; card++)
                {
                    float w = 0;
                    while (!beatOpenFlag && w < 3f) { w += Time.unscaledDeltaTime; yield return null; }
                    if (!beatOpenFlag) break;
                    float ty = 0;
                    while (beat != null && BeatShown() < beat.text.Length && ty < 14f) { ty += Time.unscaledDeltaTime; yield return null; }
                    yield return new WaitForSecondsRealtime(0.8f);
                    File.AppendAllText(logPath, "  card " + (beat != null ? beat.id : "?") + "\n");
                    yield return ShotTo(TourDir + tag + "_card" + card + ".png");
                    beatOpenFlag = false;
                    yield return new WaitForSecondsRealtime(0.6f);
                }
                // look around: four facings and a shot of each
                tourHideHud = true;
                for (int d = 0; d < 4; d++)
                {
                    Pose(gx, gy, d);
                    yield return new WaitForSecondsRealtime(0.9f);
                    yield return ShotTo(TourDir + tag + "_d" + d + ".png");
                }
                n++;
            }
            tourHideHud = false;
        }
    }
}
