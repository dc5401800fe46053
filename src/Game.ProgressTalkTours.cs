/*
 * Test and tour coroutines for the Game class, plus the tavern scene and the screenshot helper.
 * ProgressTest fights a real battle, buys points, and round-trips a save. It checks the result
 * through Snapshot strings and the script VM's saved bytes. TalkTest walks up to each place with
 * VisitPlace, which sorts what happened into talkOutcome, and DismissScript then clears any window
 * or fight before the next visit. TavernEnter films the way into a tavern, while DrawTavernNames
 * and TavernTick run while the tavern hall is up. tavernScriptAsked, set by TavernEnter, shortens
 * how long TavernTick waits before leaving.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using DragonWars.Vm;
using UnityEngine;
using UObject = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace DragonWars
{
    public partial class Game : MonoBehaviour
    {
        /// <summary>
        /// Map data; maps are always looked up here by their id through FindIndex, never by array
        /// position.
        /// </summary>
        MapFile file;
        /// <summary>
        /// Read only as a before/after pair: VisitPlace treats any rise during a visit as a FLASH
        /// outcome.
        /// </summary>
        int flashCount;
        /// <summary>
        /// Written by VisitPlace and read by TalkTest straight after each visit. It starts with
        /// MOVED, FIGHT, WINDOW, FLASH, LOG or SILENT, and the tests match on those prefixes.
        /// </summary>
        string talkOutcome;
        /// <summary>
        /// Seconds spent idle in the tavern; TavernTick resets it to zero whenever a film, script
        /// or non-explore state is running.
        /// </summary>
        float tavernIdle;
        /// <summary>
        /// Set once TavernEnter hands over to its continuation; TavernTick then leaves after 0.6 s
        /// of idleness instead of 3 s.
        /// </summary>
        bool tavernScriptAsked;

        /// <summary>
        /// Sets the party on cell (x, y) facing d with no animation. Target and current values are
        /// set together and the camera is moved directly, so there is nothing left to ease towards.
        /// </summary>
        private void Pose(int x, int y, int d)
        {
            gx = x; gy = y; dir = d;
            targetPos = EyePos(x, y);
            // Direction counts quarter turns: d = 2 gives a yaw of 180 degrees.
            targetYaw = yaw = d * 90f;
            cam.transform.position = targetPos;
            cam.transform.rotation = Quaternion.Euler(0, yaw, 0);
            Reveal();
        }

        // Everything a save carries, in an order a second copy of it must reproduce.
        private string Snapshot()
        {
            StringBuilder b = new StringBuilder();
            b.Append("map" + map.id + "@" + gx + "," + gy + "/" + dir + " gold" + gold + " steps" + steps);
            foreach (Hero h in party)
            {
                // Items and spells are compared by count only, and weapon and armour by name, with
                // "-" standing for none.
                b.Append("\n  " + h.name + " L" + h.level + " xp" + h.xp + " pts" + h.charPoints + " S" + h.str + " D" + h.dex + " I" + h.intel + " P" + h.spr + " HB" + h.healthBonus + " mh" + h.maxHealth + " hp" + h.health + " stun" + h.stun + " items" + h.items.Count + " w:" + (h.weapon != null ? h.weapon.name : "-") + " a:" + (h.armor != null ? h.armor.name : "-") + " spells" + h.spells.Count + " skills:");
                List<int> sk = new List<int>();
                // Each skill is folded into one number, skill * 100 + level (skill 3 at level 2
                // gives 302). Sorting them makes the string independent of the dictionary's
                // enumeration order, so two equal parties give equal strings.
                foreach (KeyValuePair<Skill, int> kv in h.skills) sk.Add((int)kv.Key * 100 + kv.Value);
                sk.Sort();
                b.Append(string.Join(",", sk));
            }
            return b.ToString();
        }

        // End to end through the game's own paths: win a real fight, watch the autosave
        // and the level-up points, then a manual save, a fresh start, and a load brought
        // back field for field.
        private IEnumerator ProgressTest(string logPath)
        {
            // Each report line opens, appends to and closes the log file, so lines survive even if
            // the coroutine stops midway.
            Action<string> L = (r) => File.AppendAllText(logPath, "progress: " + r + "\n");

            yield return new WaitForSecondsRealtime(0.5f);

            // A clean field: the fight then the watched menus, the save and the load,
            // whatever a prior test left running.
            state = State.Explore;
            SetPaused(false);
            sheetOpen = false;
            // Map 71 is the fixed arena for the fight; -1, -1 is passed for the position, as in
            // every LoadMap call here.
            LoadMap(System.Array.FindIndex(file.maps, (m) => m.id == 71), -1, -1);
            yield return new WaitForSecondsRealtime(0.6f);

            // A fight to win with the party at full strength and the first hero three
            // points short of the next level.
            Hero hero = party[0];
            foreach (Hero h in party) { h.health = h.maxHealth; h.stun = h.maxStun; h.power = h.maxPower; }
            int lvBefore = hero.level, ptsBefore = hero.charPoints, logBefore = log.Count;
            // Three short of XpToNext, clamped at zero: with XpToNext 100, xp becomes 97.
            hero.xp = Mathf.Max(0, hero.XpToNext - 3);
            L("level " + hero.level + ", xp " + hero.xp + "/" + hero.XpToNext + ", points " + hero.charPoints + " - starting a fight");
            StartCombat();
            // autoFight is set again every frame in the loop below, so the fight keeps playing
            // itself even if something clears the flag.
            autoFight = true;

            float t = 0;
            // Bounded at 150 real seconds so a stuck fight ends the wait rather than hanging the
            // test.
            while (state == State.Combat && t < 150) { t += Time.unscaledDeltaTime; autoFight = true; yield return null; }
            yield return new WaitForSecondsRealtime(0.8f);
            bool defeated = state == State.Defeat;
            string msgs = "";
            // Only log lines added since the fight began are scanned, so earlier level-up messages
            // cannot leak into this report.
            for (int i = logBefore; i < log.Count; i++)
                if (log[i].Contains("reaches level") || log[i].StartsWith("Victory")) msgs += " [" + log[i] + "]";
            L("fight over after " + t.ToString("0") + "s, state " + state + (defeated ? " (DEFEAT)" : "") + "; level " + lvBefore + " -> " + hero.level + ", points " + ptsBefore + " -> " + hero.charPoints + ", xp " + hero.xp + "/" + hero.XpToNext + "; messages:" + msgs);
            // Passes only if at least one level was gained and the points rose by exactly 2 per
            // level: going from level 4 to 6 with 1 point must end at 5.
            L(hero.level > lvBefore && hero.charPoints == ptsBefore + 2 * (hero.level - lvBefore) ? "PASS level up awards +2 points per level" : "FAIL level up");
            L(File.Exists(SavePath(0)) ? "PASS autosave written after the fight" : "FAIL no autosave after the fight");
            // After a defeat the party is respawned so the rest of the test runs with a living
            // party.
            if (defeated) { Respawn(); state = State.Explore; }

            state = State.Explore; SetPaused(false);
            // Eight points are granted so the three purchases below succeed whatever the fight
            // left over.
            hero.charPoints += 8;
            int beforeStr = hero.str, beforePts = hero.charPoints, beforeLv = hero.SkillLv(Skill.Swords), beforeHB = hero.healthBonus, beforeMax = hero.maxHealth;
            // Attribute index 0 is checked against str and index 4 against healthBonus and
            // maxHealth.
            bool a = BuyAttribute(hero, 0), a2 = BuyAttribute(hero, 4), k = BuySkill(hero, Skill.Swords);
            L((a && hero.str == beforeStr + 1 ? "PASS" : "FAIL") + " +Strength (" + beforeStr + " -> " + hero.str + ")");
            L((a2 && hero.healthBonus == beforeHB + 1 && hero.maxHealth > beforeMax ? "PASS" : "FAIL") + " +Health (max " + beforeMax + " -> " + hero.maxHealth + ")");
            L((k && hero.SkillLv(Skill.Swords) == beforeLv + 1 ? "PASS" : "FAIL") + " +Swords skill (" + beforeLv + " -> " + hero.SkillLv(Skill.Swords) + "), points " + beforePts + " -> " + hero.charPoints);
            // Spend past zero: the points must never go negative.
            BuyAttribute(hero, 1); BuyAttribute(hero, 1); BuyAttribute(hero, 1); BuyAttribute(hero, 1); BuyAttribute(hero, 1); BuyAttribute(hero, 1);
            // Six more purchases of attribute 1 try to spend past what is left; only the sign of
            // the remaining points is checked.
            L((hero.charPoints >= 0 ? "PASS" : "FAIL") + " points never go negative (" + hero.charPoints + " left)");

            // Hero 0's sheet is opened and given 0.4 s to draw before the screenshot.
            sheetOpen = true; sheetHero = 0;
            yield return new WaitForSecondsRealtime(0.4f);
            yield return ShotTo("E:/Unity/DragonWars/Tour/progress_sheet.png");
            sheetOpen = false;

            // Save and load, compared field for field - including the scripts' own
            // registers.
            party[1].items.Add(Items.Dragonstone());
            // Distinctive values in gold, an item and another hero's xp make a lossy round trip
            // show up as a difference.
            gold = 321; party[2].xp = 17;
            string before = Snapshot();
            // The VM's saved bytes are Base64-encoded so the before and after states can be
            // compared as plain strings. The string is empty when there is no VM.
            string vmBefore = vm == null ? "" : System.Convert.ToBase64String(vm.SaveState());
            bool saved = WriteSave(2);
            // Everything Snapshot records is then scrambled, the map is changed, steps are altered
            // and two registers are overwritten. The load only passes if it puts all of it back.
            foreach (Hero h in party) { h.level = 1; h.xp = 0; h.charPoints = 0; h.str = 3; h.skills.Clear(); h.items.Clear(); h.weapon = h.armor = null; h.spells.Clear(); h.healthBonus = 0; h.name = "X"; }
            gold = 0;
            LoadMap(System.Array.FindIndex(file.maps, (m) => m.id == 90), -1, -1);
            steps = 999;
            if (vm != null) { vm.R[2] = 99; vm.R[31] = 1; }
            yield return new WaitForSecondsRealtime(0.3f);
            // Loading happens on a different map with different values in place, so a passing
            // compare proves the load restored them.
            bool loaded = LoadSlot(2);
            yield return new WaitForSecondsRealtime(0.3f);
            string after = Snapshot();
            L("save " + saved + ", load " + loaded);
            if (vm != null) L((System.Convert.ToBase64String(vm.SaveState()) == vmBefore ? "PASS" : "FAIL") + " the original scripts' state (quest flags, registers) came back too");
            L(before == after ? "PASS everything came back exactly: " + before.Replace("\n", " ||") : "FAIL the loaded game differs");
            // On a mismatch both snapshots are logged on one line each, with "||" marking where
            // heroes begin.
            if (before != after) { L("before: " + before.Replace("\n", " ||")); L("after:  " + after.Replace("\n", " ||")); }

            // The autosave loads too, through the same reader.
            bool auto = LoadSlot(0);
            yield return new WaitForSecondsRealtime(0.3f);
            // The autosave was written after the fight, so its first hero must be at least the
            // level held before the fight.
            L((auto && party[0].level >= lvBefore ? "PASS" : "FAIL") + " autosave loads (level " + party[0].level + ")");

            // The slot list is shown only for the screenshot and closed again straight after it.
            OpenSlots(false);
            yield return new WaitForSecondsRealtime(0.4f);
            yield return ShotTo("E:/Unity/DragonWars/Tour/progress_load.png");
            slotsOpen = false;
            L("done");
        }

        // Dismisses whatever script window is standing - refusing where it asks, ending a
        // fight it started - until none is left. Bounded: a window that never closes fails
        // the test, it hangs nothing.
        private IEnumerator DismissScript(float maxSeconds)
        {
            // Real seconds spent, checked against maxSeconds so a window that never closes cannot
            // keep the loop running.
            float t = 0;
            while ((ScriptRunning || state == State.Script || scriptFinishing || state == State.Combat) && t < maxSeconds)
            {
                t += Time.unscaledDeltaTime;
                // A fight is ended by emptying the foes. If a script started it, the script is
                // told the fight is over; otherwise the game simply returns to exploring.
                if (state == State.Combat) { foes.Clear(); ClearActors(); if (ScriptRunning) ScriptFightOver(true); else state = State.Explore; }
                else if (scriptFinishing) FinishScript();
                else if (sh.Pending == 2) { sh.YesAnswer = false; sh.Release(); }
                else if (sh.Pending == 3) { sh.KeyAnswer = 155; sh.Release(); }    // ESC quits the asker
                else if (sh.Pending == 1) { sh.KeyAnswer = 141; sh.Release(); }    // any other key does nothing
                else if (sh.Pending == 4) { sh.LineAnswer = ""; sh.Release(); }    // a prompt left empty
                // One answer per frame, giving the script a frame to react before the next check.
                yield return null;
            }
            // Whatever is still running when time runs out is aborted, and the state is forced
            // back to Explore.
            if (ScriptRunning) AbortScript();
            if (state != State.Explore) state = State.Explore;
            // Roster flags are reset too, since a script window may have left the roster open.
            rosterHub = false; rosterMode = RosterMode.None;
            yield return new WaitForSecondsRealtime(0.1f);
        }

        /// <summary>
        /// Stands beside a place, walks onto it and records what it did in talkOutcome, then clears
        /// anything it opened. The visit is bounded at about 8 s of walking, 1.5 s of settling and
        /// 6 s of dismissing.
        /// </summary>
        private IEnumerator VisitPlace(Place p, int id, int ax, int ay, int ad)
        {
            Pose(ax, ay, ad);
            yield return new WaitForSecondsRealtime(0.15f);
            int logBefore = log.Count, flashBefore = flashCount;
            // The interaction state is refreshed for the new pose before the walk is ordered.
            hotDirty = true;
            InteractTick();
            WalkTo(p, false);
            float t = 0; bool arrived = false;
            // Up to 8 real seconds to reach the place's cell; leaving the Explore state, as when a
            // window opens on the way, ends the walk early.
            while (t < 8)
            {
                t += Time.unscaledDeltaTime;
                yield return null;
                if (gx == p.x && gy == p.y) { arrived = true; break; }
                if (state != State.Explore) break;
            }
            float settle = 0;
            // Waits up to 1.4 s more for something to happen: a window, a finishing script, a
            // fight, a map change or a flash. The first of these ends the wait.
            while (settle < 1.4f && state != State.Script && !scriptFinishing && state != State.Combat
                && map.id == id && flashCount <= flashBefore)
            { settle += Time.unscaledDeltaTime; yield return null; }
            yield return new WaitForSecondsRealtime(0.1f);
            string win = sh.Snapshot().Replace("\n", " | ").Trim();
            StringBuilder msgs = new StringBuilder();
            // Walking messages are left out, so a visit that only produced them still counts as
            // SILENT.
            for (int i = logBefore; i < log.Count; i++) if (!log[i].StartsWith("You head for") && !log[i].StartsWith("You go to speak")) msgs.Append(log[i] + " / ");
            // Checked in this order: map change, fight, open window (first 60 characters), flash
            // (the newest log line), other log lines, and otherwise SILENT.
            talkOutcome = map.id != id ? "MOVED to map " + map.id : state == State.Combat ? "FIGHT" : state == State.Script || scriptFinishing ? "WINDOW [" + (win.Length > 60 ? win.Substring(0, 60) + "..." : win) + "]" : flashCount > flashBefore ? "FLASH [" + (log.Count > logBefore ? log[log.Count - 1] : "?") + "]" : msgs.Length > 0 ? "LOG [" + msgs + "]" : "SILENT";
            // When the cell was never reached, the movement and script state is appended to help
            // explain why.
            if (!arrived) talkOutcome += " (never arrived) {state " + state + ", walk steps left " + walkDirs.Count + ", script running " + ScriptRunning + ", finishing " + scriptFinishing + ", encounter pending " + encounterPending + ", transfer " + (pendingTransfer != null) + ", at " + gx + "," + gy + " wanted " + p.x + "," + p.y + ", moving " + Moving() + ", paused " + paused + ", resume " + (resumeTarget != null) + "}";
            yield return DismissScript(6);
        }

        // Visit each catalogued place in each listed town (or every town, with no list)
        // in its fresh state, then again after a save and a load, and write the report.
        // A place that opens nothing and shows no message is the one thing that cannot
        // be right.
        private IEnumerator TalkTest(string logPath, List<int> ids)
        {
            Action<string> L = (r) => File.AppendAllText(logPath, "talk: " + r + "\n");
            // An empty list is filled with every map's id, so the caller's list is changed.
            if (ids.Count == 0) foreach (MapData m in file.maps) ids.Add(m.id);
            int total = 0, silent = 0, gone = 0, bugs = 0;

            // A person the game offers who says nothing must lose the prompt after one try.
            int fakeMap = System.Array.FindIndex(file.maps, (m) => m.id == 75);
            // The check runs only when map 75 exists.
            if (fakeMap >= 0)
            {
                // A copy of the cells is taken before anything runs, so changes made by scripts
                // during the visit can be copied back afterwards.
                int[] pristine = (int[])file.maps[fakeMap].cells.Clone();
                state = State.Explore; SetPaused(false); sheetOpen = false; tourHideHud = false;
                vm.Reset();
                System.Array.Copy(pristine, file.maps[fakeMap].cells, pristine.Length);
                LoadMap(fakeMap, -1, -1);
                yield return null;
                // A made-up person with no real speech is planted at 15, 9 to check how the game
                // treats a place that says nothing.
                Place fake = new Place { x = 15, y = 9, ev = 18, kind = 4, label = "Man", said = "(a person the game wrongly offers)" };
                places.Add(fake);
                // placeAt is keyed by y * width + x: on a 32-wide map, cell 15, 9 has the key 303.
                placeAt[fake.y * map.width + fake.x] = fake;
                int fd = -1, fx = 0, fy = 0;
                // Looks for the cell one step back along each direction, so that facing d from it
                // leads onto the place. The first open, unblocked direction is used.
                for (int d = 0; d < 4 && fd < 0; d++)
                {
                    int nx = fake.x - Dx[d], ny = fake.y - Dy[d];
                    if (nx >= 0 && ny >= 0 && nx < map.width && ny < map.height && !Blocked(nx, ny, d)) { fx = nx; fy = ny; fd = d; }
                }
                int logBefore = log.Count;
                yield return VisitPlace(fake, 75, fx, fy, fd);
                // The prompt counts as dropped only if the place has gone from both the list and
                // the cell lookup.
                bool dropped = !places.Contains(fake) && !placeAt.ContainsKey(fake.y * map.width + fake.x);
                string seen = "";
                for (int i = logBefore; i < log.Count; i++) seen += log[i] + " / ";
                // Passes only if the prompt was dropped and the visit showed a message rather than
                // staying silent.
                L((dropped && talkOutcome.StartsWith("LOG") ? "PASS" : "FAIL") + " a person who says nothing loses the prompt after one try (visit: " + talkOutcome + ", prompt dropped " + dropped + "; log: " + seen + ")");
                System.Array.Copy(pristine, file.maps[fakeMap].cells, pristine.Length);
            }

            foreach (int id in ids)
            {
                int mi = System.Array.FindIndex(file.maps, (m) => m.id == id);
                if (mi < 0) continue;
                int[] pristine = (int[])file.maps[mi].cells.Clone();
                state = State.Explore; SetPaused(false); sheetOpen = false; tourHideHud = false;
                vm.Reset();
                System.Array.Copy(pristine, file.maps[mi].cells, pristine.Length);
                exploredByMap.Clear();
                LoadMap(mi, -1, -1);
                yield return null;
                List<Vector2Int> spots = new List<Vector2Int>();
                // Kinds 0 and 1 are left out. Places are remembered by coordinates, because
                // LoadMap rebuilds the places list before each visit.
                foreach (Place pl in places) if (pl.kind != 1 && pl.kind != 0) spots.Add(new Vector2Int(pl.x, pl.y));
                L("map " + id + ": " + spots.Count + " places offered in a fresh game, " + quietPlaces.Count + " standing quiet");
                foreach (Vector2Int at in spots)
                {
                    // Each place from the same fresh start: nothing left over from the last one.
                    state = State.Explore; SetPaused(false); sheetOpen = false;
                    // Each visit starts from the same reset state: no fight, walk, transfer,
                    // floaters or script, full health, a fresh VM and the original cells.
                    foes.Clear(); ClearActors(); walkDirs.Clear();
                    resumeTarget = null; pendingTransfer = null; encounterPending = false;
                    floaters.Clear();
                    foreach (Hero h in party) { h.health = h.maxHealth; h.stun = h.maxStun; }
                    if (ScriptRunning) AbortScript();
                    scriptFinishing = false;
                    vm.Reset();
                    System.Array.Copy(pristine, file.maps[mi].cells, pristine.Length);
                    LoadMap(mi, -1, -1);
                    // The place is found again by its coordinates in the rebuilt list; if the
                    // fresh game does not offer it, it is reported and skipped.
                    Place p = places.Find((q) => q.x == at.x && q.y == at.y);
                    if (p == null) { L("map " + id + " (" + at.x + "," + at.y + ") is not offered in a fresh game"); continue; }
                    int ad = -1, ax = 0, ay = 0;
                    for (int d = 0; d < 4 && ad < 0; d++)
                    {
                        int nx = p.x - Dx[d], ny = p.y - Dy[d];
                        if (nx >= 0 && ny >= 0 && nx < map.width && ny < map.height && !Blocked(nx, ny, d)) { ax = nx; ay = ny; ad = d; }
                    }
                    // A place with no open cell beside it cannot be approached and is reported
                    // instead of visited.
                    if (ad < 0) { L("map " + id + " " + p.label + " (" + p.x + "," + p.y + "): no open cell beside it"); continue; }
                    string head = "map " + id + " " + KindName[p.kind] + " '" + p.label + "' at " + p.x + "," + p.y + " ev " + p.ev;
                    string saidProbe = p.said.Length > 60 ? p.said.Substring(0, 60) + "..." : p.said;
                    yield return VisitPlace(p, id, ax, ay, ad);
                    string first = talkOutcome;
                    total++;
                    foreach (Hero h in party) { h.health = h.maxHealth; h.stun = h.maxStun; }
                    if (state == State.Defeat) state = State.Explore;
                    bool silentFirst = first.StartsWith("SILENT");
                    // A silent first visit counts both as silent and as a bug.
                    if (silentFirst) { silent++; bugs++; }
                    // Recorded before the save, so a place lost only through the load can be told
                    // apart.
                    bool offeredNow = places.Exists((q) => q.x == p.x && q.y == p.y);
                    // The save and load use slot 2, overwriting whatever slot 2 held.
                    WriteSave(2);
                    LoadSlot(2);
                    yield return new WaitForSecondsRealtime(0.15f);
                    Place again = places.Find((q) => q.x == p.x && q.y == p.y);
                    string second;
                    if (again == null)
                    {
                        // A place still offered before the save but gone after the load gets an
                        // extra note.
                        second = "not offered any more" + (offeredNow ? " (only after the load)" : "");
                        gone++;
                    }
                    else
                    {
                        vm.R[62] = 0;
                        yield return VisitPlace(again, id, ax, ay, ad);
                        second = "offered again: " + talkOutcome;
                        // A place still offered after a save and load that then does nothing is
                        // the second kind of bug.
                        if (talkOutcome.StartsWith("SILENT")) { bugs++; second += "   <-- BUG: offered, then silent"; }
                    }
                    L(head + ": first " + first + " | " + second + " | probe said: " + saidProbe + (p.info.Length > 0 ? " | " + p.info : ""));
                    // Only silent first visits are photographed, named by map and cell.
                    if (silentFirst) yield return ShotTo("E:/Unity/DragonWars/Tour/silent_" + id + "_" + p.x + "_" + p.y + ".png");
                }
                // The map's cells are put back once all its places are done, so the next map and
                // later tests see it untouched.
                System.Array.Copy(pristine, file.maps[mi].cells, pristine.Length);
            }
            L("TOTAL " + total + " places offered in a fresh game, " + silent + " silent the first time, " + gone + " not offered any more after being used (and a save and load), " + bugs + " BUG lines");
        }

        /// <summary>
        /// Films the way into a tavern. A first visit adds the outside approach and the opening
        /// door, and show adds a slow pan along the bar. The continuation runs last, after
        /// tavernScriptAsked is set.
        /// </summary>
        private IEnumerator TavernEnter(Place p, bool first, List<string> names, Action then, bool show = false)
        {
            HallBegin(false, 8);
            FilmBegin("tavern", true, 0, true);
            RenderSettings.ambientLight = new Color(0.20f, 0.22f, 0.32f);
            RenderSettings.fogColor = new Color(0.030f, 0.035f, 0.060f);
            RenderSettings.fogDensity = 0.012f;
            cam.clearFlags = CameraClearFlags.SolidColor; cam.backgroundColor = RenderSettings.fogColor;
            RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Flat;
            RenderSettings.fog = true; RenderSettings.fogMode = FogMode.Exponential;
            // The second argument combines map and place as map.id * 31 + x + y * 7: map 12 with a
            // place at 3, 4 gives 372 + 3 + 28 = 403. It is 7 with no map.
            TavernSet(names, map != null ? map.id * 31 + (p != null ? p.x + p.y * 7 : 0) : 7);
            // The crowd sounds faint from outside (0.1) on a first visit and is raised to 0.34
            // once inside.
            AudioSource roomTone = FilmSound("CROWD_Cheer_On_01_mono_loop", first ? 0.1f : 0.34f, 0.72f, true);
            if (first)
            {
                FilmNote(map != null && PlaceTitle(map.id) != null ? "A tavern in " + PlaceTitle(map.id) + ". Light in the windows, and voices." : "A tavern. Light in the windows, and voices.");
                yield return FilmDolly(4.5f, new Vector3(6f, 2.6f, -38f), new Vector3(0f, 3f, -21f), new Vector3(1.2f, 1.7f, -27f), new Vector3(0f, 1.9f, -21f), 58, 50);
                Sfx.Play("step_wood", 0.7f, 0.8f);
                yield return FilmRun(1.8f, (k) => {
                    if (tavernDoor != null) tavernDoor.localRotation = Quaternion.Euler(0, 95 * Ease(k), 0);
                    filmPos = Vector3.Lerp(new Vector3(1.2f, 1.7f, -27f), new Vector3(0.2f, 1.7f, -22.2f), Ease(k));
                    // The fade to black starts a third of the way through the door opening and is
                    // complete at its end: k = 2/3 gives 0.5.
                    filmBlack = Mathf.Clamp01(k * 1.5f - 0.5f);
                });
                FilmNote(null);
            }
            TavernInside();
            // Once inside, the crowd is set straight to full room volume, scaled by the effect and
            // master volumes.
            filmBlack = 1; if (roomTone != null) roomTone.volume = Mathf.Clamp01(0.34f * Sfx.Volume * Sfx.Master);
            FilmSound("FIRE_Campfire_Active_Smooth_01_loop_mono", 0.3f, 1, true);
            FilmCam(new Vector3(0f, 1.9f, -3.4f), new Vector3(0f, 1.5f, 8.5f), 66, straight: true);
            // First visits and the show version linger for 4 s inside; a repeat visit takes 1.3 s.
            float settle = first || show ? 4 : 1.3f;
            // The fade from black is over by a third of the run (1 - k * 3).
            yield return FilmRun(settle, (k) => { filmBlack = Mathf.Clamp01(1 - k * 3); filmPos = Vector3.Lerp(new Vector3(0f, 1.9f, -3.4f), new Vector3(0f, 1.65f, 3.5f), Ease(k)); });
            if (show)
            {
                FilmNote(tavernSeats.Count > 0 ? "Whoever would join you tonight sits at the bar." : "Nobody at the bar tonight is looking for work.");
                // The pan sways sideways by up to 1.2 units while moving 1.5 units further in.
                yield return FilmRun(5f, (k) => { filmPos = new Vector3(Mathf.Sin(k * 3f) * 1.2f, 1.65f, 3.5f + k * 1.5f); });
                FilmNote(null);
            }
            FilmEnd();
            if (then != null) { tavernScriptAsked = true; then(); }
        }

        // The way one looks for work: slow in, look around, the glance at the end.
        private IEnumerator FilmTavernShow()
        {
            // The continuation is null, so tavernScriptAsked stays as it was; the arena is left
            // afterwards if it is still on.
            yield return TavernEnter(null, true, new List<string> {"Ulrik", "Halifax", "Valar"}, null, true);
            if (arenaOn) LeaveArena();
        }

        // The tavern visitors' names, over their heads while they sit there.
        private void DrawTavernNames()
        {
            // Draws only while the tavern hall (kind 8, as TavernEnter begins it) is up and
            // someone is seated.
            if (!hallOn || hallKind != 8 || cam == null || tavernSeats.Count == 0) return;
            // The GUI works in a 1280 by 720 space scaled by screen height and centred. At 2560 by
            // 1080, s is 1.5 and ox is (2560 - 1920) / 2 = 320.
            float s = Screen.height / 720f, ox = (Screen.width - 1280f * s) * 0.5f;
            GUIStyle nm = new GUIStyle(bold) { fontSize = 19, alignment = TextAnchor.MiddleCenter };
            GUIStyle shadow = new GUIStyle(nm);
            shadow.normal.textColor = new Color(0, 0, 0, 0.85f);
            nm.normal.textColor = new Color(1f, 0.86f, 0.5f);
            foreach (TavernSeat ts in tavernSeats)
            {
                if (ts.t == null || !ts.t.gameObject.activeInHierarchy) continue;
                // Names are placed 2 units above each seat's transform.
                Vector3 s3 = cam.WorldToScreenPoint(ts.t.position + Vector3.up * 2f);
                // Points behind or almost at the camera are skipped, which also keeps names from
                // showing mirrored.
                if (s3.z <= 0.1f) continue;
                // Screen y counts up from the bottom and GUI y down from the top, so y is flipped
                // before scaling back.
                float x = (s3.x - ox) / s, y = (Screen.height - s3.y) / s;
                Rect r = new Rect(x - 100, y - 14, 200, 28);
                // The shadow is drawn first, 1.5 units down and to the right, so the name sits on
                // top of it.
                GUI.Label(new Rect(r.x + 1.5f, r.y + 1.5f, r.width, r.height), ts.name, shadow);
                GUI.Label(r, ts.name, nm);
            }
        }

        // A visitor who has joined the party leaves the seat; a tavern nobody is using
        // for long enough is left.
        private void TavernTick()
        {
            // A visitor whose name matches a party member is hidden with a sound. activeSelf is
            // false after that, so it happens only once per seat.
            foreach (TavernSeat ts in tavernSeats)
                if (ts.t != null && ts.t.gameObject.activeSelf && Array.Exists(party, (h) => h.name == ts.name)) { ts.t.gameObject.SetActive(false); Sfx.Play("found", 0.5f, 1f); }
            if (filmOn || ScriptRunning || scriptFinishing || state != State.Explore) { tavernIdle = 0; return; }
            tavernIdle += Time.unscaledDeltaTime;
            // Idle time counts only in the plain Explore state.
            if (tavernIdle > (tavernScriptAsked ? 0.6f : 3f)) LeaveArena();
        }

        /// AutoPlay's screenshot: AutoDir + name + ".png".
        private IEnumerator Shot(string name) { return ShotTo(AutoDir + name + ".png"); }

        private IEnumerator ShotTo(string path)
        {
            // Waits for the end of the frame so ReadPixels reads the finished frame rather than
            // one still being drawn.
            yield return new WaitForEndOfFrame();
            Texture2D t = new Texture2D(Screen.width, Screen.height, TextureFormat.RGB24, false);
            t.ReadPixels(new Rect(0, 0, Screen.width, Screen.height), 0, 0);
            t.Apply();
            File.WriteAllBytes(path, t.EncodeToPNG());
            // The texture is destroyed after writing, so repeated shots do not pile up textures.
            Destroy(t);
        }
    }
}
