/*
 * Runs a scripted autoplay session as a Unity coroutine. It sends saves and a log file into a
 * folder under persistentDataPath, takes screenshots at set stages, and exercises walking, combat,
 * pausing, map loads, doors, save and load, scripted events, cell changes, levelling, ambushes and
 * sea movement, appending what it sees to the log. AutoWatch runs alongside and writes a status
 * line every three real seconds. AnswerPrompt and ProbeEvent are yielded from AutoPlay; they wait
 * for prompts on sh and answer them with fixed choices. Stages write shared Game fields such as
 * state, gx, gy, dir, yaw, targetYaw and party directly instead of going through input, so most
 * stages first set the fields they depend on.
 */
using System;
using System.Collections;
using System.IO;
using DragonWars.Vm;
using UnityEngine;

namespace DragonWars
{
    public partial class Game : MonoBehaviour
    {
        /// <summary>
        /// The trailing slash lets callers add file names by plain concatenation, as in AutoDir +
        /// "log.txt".
        /// </summary>
        static string AutoDir { get { return Path.Combine(Application.persistentDataPath, "auto") + "/"; } }
        /// <summary>
        /// Facing from 0 to 3, kept in range by "&amp; 3" when turning; this code pairs dir 0, 1,
        /// 2, 3 with yaw 0, 90, 180, 270.
        /// </summary>
        int dir;
        int gold;
        /// <summary>
        /// The camera's goal position; AutoWatch logs how far the camera still is from it.
        /// </summary>
        Vector3 targetPos;
        /// <summary>
        /// Goal heading in degrees; turning adds 90 without wrapping, and AutoWatch compares it to
        /// yaw through Mathf.DeltaAngle, which handles values past 360.
        /// </summary>
        float targetYaw;

        /// <summary>
        /// Stages run in a fixed order. WaitForSeconds stalls while Time.timeScale is zero, so the
        /// stages that run while paused use WaitForSecondsRealtime instead.
        /// </summary>
        IEnumerator AutoPlay()
        {
            // CreateDirectory does nothing if the folder exists. It must run before the log is
            // written and before any save goes to the overridden directory.
            Directory.CreateDirectory(AutoDir);
            SaveDirOverride = AutoDir + "saves";
            string logPath = AutoDir + "log.txt";
            // WriteAllText truncates, so every run starts a fresh log; all later writes append to
            // it.
            File.WriteAllText(logPath, "autoplay start\n");
            // make sure native errors and warnings land in the log
            Application.logMessageReceived += (msg, stack, type) =>
            {
                // Only errors, exceptions and warnings reach the file; plain log and assert
                // messages are left out. The handler is attached here and not removed in this
                // code.
                if (type == LogType.Error || type == LogType.Exception || type == LogType.Warning)
                    File.AppendAllText(logPath, type + ": " + msg + "\n" + stack + "\n");
            };
            foreach (var b in Beats) beatsSeen.Add(b.id);
            // AutoWatch loops without end, so it keeps logging after AutoPlay finishes.
            StartCoroutine(AutoWatch(logPath));
            yield return new WaitForSeconds(1.5f);
            yield return Shot("01_title");

            // State is forced to Explore directly instead of through title input.
            state = State.Explore;
            yield return new WaitForSeconds(1.0f);
            yield return Shot("02_explore");

            // walk a little, turning when a wall stops us
            for (int i = 0; i < 10 && state == State.Explore; i++)
            {
                while (Moving() && state == State.Explore) yield return null;
                // A blocked step counts as one of the ten tries: dir goes right one quarter,
                // wrapping 3 to 0, and targetYaw grows by 90 to match.
                if (Blocked(gx, gy, dir)) { dir = (dir + 1) & 3; targetYaw += 90f; }
                else Step(dir);
                yield return null;
            }
            // Combat is queued only if the walk did not already leave Explore.
            if (state == State.Explore) QueueCombat(null, null);
            while (Moving() && state == State.Explore) yield return null;
            yield return new WaitForSeconds(0.4f);
            yield return Shot("03_walk");

            // Turns right until the cell ahead is blocked, at most four quarter turns, stopping
            // early if state leaves Explore.
            for (int turn = 0; turn < 4 && state == State.Explore && !Blocked(gx, gy, dir); turn++) { dir = (dir + 1) & 3; targetYaw += 90f; }
            while (Moving() && state == State.Explore) yield return null;
            // Starts combat only if the queued fight has not already begun.
            if (state != State.Combat) StartCombat();
            yield return new WaitForSeconds(0.5f);
            yield return Shot("04_combat");

            pending = Pending.Attack;
            yield return new WaitForSeconds(0.3f);
            yield return Shot("04b_target");
            pending = Pending.Attack;
            // The attack is resolved by hand only if BeginAction left a pending action in combat;
            // the break stops after the first living foe.
            BeginAction(Pending.Attack, 2);
            if (state == State.Combat && pending != Pending.None)
            {
                foreach (var m in foes) if (m.Alive) { Resolve(m); break; }
            }
            yield return new WaitForSeconds(0.5f);
            yield return Shot("05_after_attack");

            // pause pass: the Escape panel, its Quit Game confirm, then a different map so the 3D backdrop changes under it
            SetPaused(true);
            // Realtime waits let these delays pass even if pausing stops scaled time.
            optionsOpen = true;
            yield return new WaitForSecondsRealtime(0.4f);
            yield return Shot("07_options");
            // Swaps the options panel for the quit confirm while staying paused.
            optionsOpen = false; confirmQuit = true;
            yield return new WaitForSecondsRealtime(0.3f);
            yield return Shot("08_quit");
            SetPaused(false);

            // Foes, actors and combat state are cleared before the next load so the other map
            // opens in Explore.
            foes.Clear(); ClearActors(); state = State.Explore;
            LoadMap(mapIndex + 5, -1, -1);
            yield return new WaitForSeconds(1.0f);
            yield return Shot("06_other_map");

            // door test: step into a door facing south and answer its prompt, then do the same on the way back out
            LoadMap(0, 13, 26);
            // Setting yaw and targetYaw to the same value leaves no turn pending, so the step
            // south starts at once.
            dir = 2; yaw = targetYaw = 180f;
            yield return new WaitForSeconds(0.4f);
            Step(2);
            yield return AnswerPrompt(logPath, "door prompt", "09_door_prompt");
            yield return new WaitForSeconds(0.8f);
            // Logging the map and cell after the prompt shows whether the door actually moved the
            // party.
            File.AppendAllText(logPath, "entered: map " + map.id + " cell " + gx + "," + gy + " facing " + dir + "\n");
            yield return Shot("10_inside");
            LoadMap(1, 26, 33);
            dir = 2; yaw = targetYaw = 180f;
            yield return new WaitForSeconds(0.4f);
            Step(2);
            yield return AnswerPrompt(logPath, "exit prompt", "11_leave_prompt");
            yield return new WaitForSeconds(0.8f);
            File.AppendAllText(logPath, "left: map " + map.id + " cell " + gx + "," + gy + " facing " + dir + "\n");

            // save / load test: change the party, save, scramble it, load the slot back and compare
            LoadMap(0, 20, 20); dir = 1; yaw = targetYaw = 90f;
            // Four separate fields are changed so the before and after strings can show which of
            // them the save restores.
            gold = 123; party[0].xp = 7; party[1].name = "Renamed";
            party[2].items.Add(Items.Random(0f)); party[2].weapon = party[2].items[0];
            // With the values above the string holds ",gold123,xp7,Renamed," followed by the item
            // count and the weapon name, or "-" with no weapon.
            string before = map.id + "," + gx + "," + gy + "," + dir + ",gold" + gold + ",xp" + party[0].xp + "," + party[1].name + "," +
                party[2].items.Count + "," + (party[2].weapon != null ? party[2].weapon.name : "-");
            bool wrote = WriteSave(3);
            // Every changed field, and the map, is set to something else so that a matching after
            // string can only come from the load.
            LoadMap(2, -1, -1); gold = 0; party[0].xp = 0; party[1].name = "Mira"; party[2].items.Clear(); party[2].weapon = null;
            bool read = LoadSlot(3);
            string after = map.id + "," + gx + "," + gy + "," + dir + ",gold" + gold + ",xp" + party[0].xp + "," + party[1].name + "," +
                party[2].items.Count + "," + (party[2].weapon != null ? party[2].weapon.name : "-");
            // Equal before and after strings, along with two true flags, show that slot 3
            // round-tripped.
            File.AppendAllText(logPath, "save " + wrote + " load " + read + "\n  before: " + before + "\n  after:  " + after + "\n");
            yield return new WaitForSeconds(0.3f);
            // paused is cleared directly after opening the slot panel; the wait is realtime so the
            // shot is taken either way.
            OpenSlots(false);
            paused = false;
            yield return new WaitForSecondsRealtime(0.3f);
            yield return Shot("12_load_menu");
            slotsOpen = false;

            // shop test: run the scripted event on map 1, answer its prompts, then check the armor record round trip
            foreach (int evId in new[] { 23 })
            {
                if (!ScriptsOn) continue;
                LoadMap(1, -1, -1); state = State.Explore; SetPaused(false);
                int cx = -1, cy = -1;
                // Row-major search for the first cell whose Byte2 equals the event id; the inner
                // break ends a row, and cx < 0 in the outer condition ends the scan.
                for (int y = 0; y < map.height && cx < 0; y++) for (int x = 0; x < map.width; x++) if (map.Byte2(x, y) == evId) { cx = x; cy = y; break; }
                if (cx < 0) { File.AppendAllText(logPath, "no cell for event " + evId + "\n"); continue; }
                placesOpen = true; dir = 0; yaw = targetYaw = 0f;
                // Stands two rows south of the event, clamped to the last row; for example cy 5
                // gives gy 7. Camera position and an identity rotation match dir 0 and yaw 0.
                gx = cx; gy = Mathf.Min(map.height - 1, cy + 2); targetPos = EyePos(gx, gy);
                cam.transform.position = targetPos; cam.transform.rotation = Quaternion.identity;
                Reveal();
                string placeSnap = "";
                // At most eight places are written to the log.
                for (int i = 0; i < places.Count && i < 8; i++) placeSnap += "\n   " + places[i].x + "," + places[i].y + " k" + places[i].kind + " " + places[i].label;
                File.AppendAllText(logPath, "places on map " + map.id + ": " + places.Count + placeSnap + "\n");
                yield return new WaitForSecondsRealtime(0.4f);
                yield return Shot("14_places");
                placesOpen = false;
                int itemsBefore = 0; foreach (var hr in party) itemsBefore += hr.items.Count;
                // Gold is set to 200 and the party is moved onto the event cell itself before the
                // script runs.
                gold = 200; gx = cx; gy = cy;
                File.AppendAllText(logPath, "event " + evId + " cell " + cx + "," + cy + " gold " + gold + " items " + itemsBefore + " templates " + itemTemplates.Count + "\n");
                RunStepScript(cx, cy, 0);
                // A script that ends at once with text only is captured and finished here, before
                // the prompt loop.
                if (scriptFinishing) { yield return new WaitForSecondsRealtime(0.3f);
                    File.AppendAllText(logPath, "text only: " + sh.Snapshot().Replace("\n", " | ") + "\n");
                    yield return Shot("13_text_" + evId); FinishScript(); }
                // Answers up to nine prompts. Each round waits up to three real seconds for one
                // and stops if none comes.
                for (int answered = 0; answered < 9 && (ScriptRunning || sh.Pending > 0); answered++)
                {
                    float wait = 0f;
                    while (wait < 3f && sh.Pending <= 0 && ScriptRunning) { wait += Time.unscaledDeltaTime; yield return null; }
                    if (sh.Pending <= 0) break;
                    yield return new WaitForSecondsRealtime(0.2f);
                    File.AppendAllText(logPath, "prompt " + answered + " type " + sh.Pending + ": " + sh.Snapshot().Replace("\n", " | ") + "\n");
                    yield return Shot("13_shop_" + evId + "_" + answered);
                    // Pending 2 gets yes, 3 a menu key, 4 the line "1", and any other value key
                    // 0x8D.
                    if (sh.Pending == 2) { sh.YesAnswer = true; sh.Release(); }
                    else if (sh.Pending == 3)
                    {
                        // menus get their first key, or the party pick when that comes first
                        int bill = 0x8D;
                        foreach (var e in sh.MenuSpec.Entries)
                            if (e.Kind == DragonWars.Vm.DwMenuKind.Key || e.Kind == DragonWars.Vm.DwMenuKind.Range) { bill = 0x80 | e.Lo; break; }
                            else if (e.Kind == DragonWars.Vm.DwMenuKind.Party) { bill = 0xB1; break; }
                        sh.KeyAnswer = bill;
                        sh.Release();
                    }
                    else if (sh.Pending == 4) { sh.LineAnswer = "1"; sh.Release(); }
                    else { sh.KeyAnswer = 0x8D; sh.Release(); }
                    yield return new WaitForSecondsRealtime(0.2f);
                }
                // Whatever is still running after nine answers, or after the wait ran out, is
                // stopped.
                if (ScriptRunning) AbortScript();
                yield return new WaitForSecondsRealtime(0.5f);
                // Compared with itemsBefore, this shows whether the shop changed what the party
                // carries.
                int itemsAfter = 0; foreach (var hr in party) itemsAfter += hr.items.Count;
                File.AppendAllText(logPath, "after shop: gold " + gold + " items " + itemsAfter + " state " + state + "\n");

                // write an armor record straight into the VM party memory and read the party back
                SyncToVm(0, 0, 0);
                var hero = party[0]; int itemsNow = hero.items.Count;
                byte[] armorRec = RecordFromItem(new Item { name = "Leather Arm." });
                // The record goes in the slot after the last item; with two items that is ItemOff
                // + 2 * ItemSize. Array.Copy throws if armorRec is shorter than ItemSize.
                Array.Copy(armorRec, 0, vm.PartyMem, ItemOff + itemsNow * ItemSize, ItemSize);
                // Hex of the first twelve bytes, dash-separated, for the log; this throws on a
                // shorter record.
                string armorTpl = BitConverter.ToString(armorRec, 0, 12);
                SyncFromVm();
                // party[0] is read again after SyncFromVm in case the sync replaced the Hero
                // objects.
                hero = party[0];
                File.AppendAllText(logPath, "armor test: template " + armorTpl + " items " + hero.items.Count +
                    " armor " + (hero.armor != null ? hero.armor.name + " ac" + hero.armor.ac : "none") + " Ac " + hero.Ac + "\n");
            }

            if (ScriptsOn)
            {
                // ProbeEvent returns at once if no map has the given id. The first probe forces
                // 'A' on its first menu prompt.
                yield return ProbeEvent(logPath, 71, 21, false, 'A');
                yield return ProbeEvent(logPath, 72, 21, false);
                yield return ProbeEvent(logPath, 72, 10, false);
                yield return ProbeEvent(logPath, 74, 6, false);
                yield return ProbeEvent(logPath, 78, 17, false);
                yield return ProbeEvent(logPath, 79, 8, false);

                // cell change test: note a change on the first wall found and see the map rebuild
                int wx = -1, wy = -1;
                // Finds the first cell, from row 1 on, that is blocked facing dir 0.
                for (int y = 1; y < map.height && wx < 0; y++)
                    for (int x = 0; x < map.width; x++)
                        if (Blocked(x, y, 0)) { wx = x; wy = y; break; }
                GameObject oldDungeon = dungeon;
                bool wallBefore = Blocked(wx, wy, 0);
                // Cells hold three bytes each, row-major; for width 32, cell (5,2) starts at (2 *
                // 32 + 5) * 3 = 207.
                int ci = (wy * map.width + wx) * 3;
                // The row is passed counted from the far edge; for height 32, wy 2 becomes 29. The
                // first byte keeps only its low four bits.
                NoteCellChange(map.id - 70, wx, map.height - 1 - wy, (byte)(map.cells[ci] & 15), (byte)map.cells[ci + 1], (byte)map.cells[ci + 2]);
                // A changed dungeon reference means the map was rebuilt; the result of
                // ApplyCellChanges is logged as visible.
                bool visible = ApplyCellChanges();
                File.AppendAllText(logPath, "cell change test: cell " + wx + "," + wy + " wall ahead " + wallBefore + " -> " + Blocked(wx, wy, 0) +
                    ", map rebuilt " + (dungeon != oldDungeon) + ", visible " + visible + "\n");

                // level up test: give the leader experience and list the whole party
                Hero lead = party[0];
                int levelBefore = lead.level;
                // GainXp returns whether a level was gained; the xp left and the points are logged
                // next to it.
                bool levelled = lead.GainXp(450);
                System.Text.StringBuilder roster = new System.Text.StringBuilder();
                foreach (Hero hr in party)
                    roster.Append("\n   " + hr.name + (hr.companion ? " (companion)" : "") + " lv" + hr.level + " hp " + hr.health + "/" + hr.maxHealth +
                        " str" + hr.str + " dex" + hr.dex + " pts " + hr.charPoints + " items " + hr.items.Count);
                File.AppendAllText(logPath, "party now " + party.Length + ": level " + levelBefore + " -> " + lead.level + " (levelled " + levelled +
                    ", xp left " + lead.xp + ", points " + lead.charPoints + ")" + roster + "\n");
                state = State.Explore;
                sheetOpen = false;
                yield return new WaitForSecondsRealtime(0.4f);
                yield return Shot("15_companions");
                sheetOpen = true;
                // Opens the sheet on the fifth party slot for the companion shot.
                sheetHero = 4;
                yield return new WaitForSecondsRealtime(0.3f);
                yield return Shot("16_sheet_companion");
                sheetOpen = false;
            }

            // ambush test: step on event 7 cells, answer everything and let the fight run itself
            for (int i = 0; i < 3 && ScriptsOn; i++)
            {
                state = State.Explore; SetPaused(false); sheetOpen = false;
                LoadMap(1, -1, -1);
                int ax = -1, ay = -1;
                for (int y = 0; y < map.height && ax < 0; y++)
                    for (int x = 0; x < map.width; x++)
                        if (map.Byte2(x, y) == 7) { ax = x; ay = y; break; }
                if (ax < 0) { File.AppendAllText(logPath, "ambush test: no event-7 cell left on this map\n"); break; }
                // Health and stun are refilled so every ambush starts from full.
                foreach (Hero hr in party) { hr.health = hr.maxHealth; hr.stun = hr.maxStun; }
                gx = ax; gy = ay; targetPos = EyePos(gx, gy); cam.transform.position = targetPos;
                RunStepScript(ax, ay, 0);
                float waited = 0f; bool fought = false;
                // Waits up to 90 real seconds while a script, prompt or fight is active. Once
                // combat is seen, autoFight is switched on, and a finishing script is closed
                // before any prompt is answered.
                while ((ScriptRunning || state == State.Script || state == State.Combat || scriptFinishing) && waited < 90f)
                {
                    waited += Time.unscaledDeltaTime;
                    if (state == State.Combat) { fought = true; autoFight = true; }
                    if (scriptFinishing) FinishScript();
                    else if (sh.Pending == 2) { sh.YesAnswer = true; sh.Release(); }
                    else if (sh.Pending == 1 || sh.Pending == 3) { sh.KeyAnswer = 0x8D; sh.Release(); }
                    yield return null;
                }
                File.AppendAllText(logPath, "ambush test " + i + ": cell " + ax + "," + ay + " fought=" + fought + " event byte now " + map.Byte2(ax, ay) +
                    " (0 = used up), state " + state + ", " + waited.ToString("0.0") + "s\n");
            }

            // sea step: face west onto the water from the overworld
            state = State.Explore; SetPaused(false); sheetOpen = false;
            LoadMap(0, 13, 29); dir = 3; yaw = targetYaw = 270f;
            // Rotation Euler(0, 270, 0) matches yaw 270, so the first shot already faces west.
            targetPos = EyePos(gx, gy); cam.transform.position = targetPos; cam.transform.rotation = Quaternion.Euler(0f, 270f, 0f);
            yield return new WaitForSecondsRealtime(0.5f);
            yield return Shot("17_overworld_sea");
            // One step west from 13,29, facing the water.
            Step(3);
            yield return new WaitForSecondsRealtime(0.5f);
            File.AppendAllText(logPath, "sea step: state " + state + ", cell " + gx + "," + gy + "\n");
            yield return Shot("18_after_sea_step");

            // sea watch: two steps west, then log what happens for five seconds
            state = State.Explore; SetPaused(false); sheetOpen = false;
            LoadMap(0, 10, 27);
            dir = 3; yaw = targetYaw = 270f;
            targetPos = EyePos(gx, gy); cam.transform.position = targetPos; cam.transform.rotation = Quaternion.Euler(0f, 270f, 0f);
            yield return new WaitForSecondsRealtime(0.3f);
            while (Moving() && state == State.Explore) yield return null;
            // The two steps are issued in the same frame.
            Step(3); Step(3);
            {
                // Logs every half second for five seconds. nextLog advances by 0.5 instead of
                // jumping to time, so a slow frame still counts each half-second mark once. time
                // grows only by each frame's delta, so the time spent taking the shot is not
                // counted.
                float time = 0f, nextLog = 0f; for (int dialogs = 0; time < 5f; ) { time += Time.unscaledDeltaTime;
                    if (time >= nextLog) { nextLog += 0.5f; int hp = 0; foreach (var h in party) hp += h.health;
                        // Pending is logged as -1 when scripts are off.
                        File.AppendAllText(logPath, "sea watch " + time.ToString("0.0") + "s: state " + state + " pending " + (ScriptsOn ? sh.Pending : -1) + " running " + ScriptRunning + " finishing " + scriptFinishing + " cell " + gx + " partyHP " + hp + " text [" + (ScriptsOn ? sh.Snapshot().Replace("\n", "|") : "") + "]\n"); }
                    if (state == State.Script && dialogs < 1 && time > 1f) { dialogs++; yield return Shot("19_sea_prompt"); }
                    yield return null; }
                File.AppendAllText(logPath, "sea walk end: cell " + gx + "," + gy + " state " + state + "\n"); }
            state = State.Explore; SetPaused(false); sheetOpen = false;
            // Heals, starts a fight at once and lets autoFight run it for up to 90 real seconds.
            foreach (Hero hr in party) { hr.health = hr.maxHealth; hr.stun = hr.maxStun; }
            StartCombat();
            autoFight = true; float fightTime = 0f;
            while (state == State.Combat && fightTime < 90f) { fightTime += Time.unscaledDeltaTime; yield return null; }
            System.Text.StringBuilder hp2 = new System.Text.StringBuilder(); foreach (Hero hr in party) hp2.Append(" " + hr.name + " " + hr.health + "/" + hr.maxHealth);
            File.AppendAllText(logPath, "quick fight: state " + state + " after " + fightTime.ToString("0.0") + "s, autoFight " + autoFight + ";" + hp2 + "\n");
            File.AppendAllText(logPath, "autoplay done; map " + map.id + " cell " + gx + "," + gy + "\n");
        }

        IEnumerator AutoWatch(string logPath)
        {
            while (true)
            {
                // The distance to targetPos and the gap between yaw and targetYaw are logged
                // beside Moving(), together with pause and script flags.
                yield return new WaitForSecondsRealtime(3f);
                File.AppendAllText(logPath, "watch: state " + state + " map " + map.id + " cell " + gx + "," + gy + " dir " + dir + " moving " + Moving() +
                    " (pos " + (cam.transform.position - targetPos).magnitude.ToString("0.00") + ", yaw " + Mathf.DeltaAngle(yaw, targetYaw).ToString("0.0") + ") encPending " + encounterPending + " paused " + paused + " script " + ScriptRunning + " pending " + (ScriptsOn ? sh.Pending : -1) + "\n");
            }
        }

        // waits up to five seconds for a prompt, logs and shoots it, then says yes
        IEnumerator AnswerPrompt(string logPath, string label, string shot)
        {
            float t = 0f;
            // With scripts on it waits for a pending prompt on sh, otherwise for a
            // pendingTransfer, giving up after five real seconds.
            while (t < 5f && !(ScriptsOn ? sh.Pending > 0 : pendingTransfer != null)) { t += Time.unscaledDeltaTime; yield return null; }
            string text = ScriptsOn ? sh.Snapshot().Replace("\n", " ").Trim() : pendingTransfer != null ? pendingTransfer.prompt : "NONE";
            // -9 marks a run with scripts off.
            File.AppendAllText(logPath, label + ": [" + text + "] pending=" + (ScriptsOn ? sh.Pending : -9) + "\n");
            yield return Shot(shot);
            if (ScriptsOn)
            {
                // Only pending 1, 2 or 3 is answered; after a timeout with nothing pending,
                // nothing is sent.
                if (sh.Pending == 2) { sh.YesAnswer = true; sh.Release(); }
                else if (sh.Pending == 1 || sh.Pending == 3) { sh.KeyAnswer = 0x8D; sh.Release(); }
            }
            else AcceptTransfer();
        }

        // runs one event on the map with the given id, answers its prompts and logs the wall bytes before and after
        IEnumerator ProbeEvent(string logPath, int mapId, int evId, bool lastKey, char force = '\0')
        {
            // LoadMap takes an index, so the map id is turned into one here; FindIndex gives -1
            // when no map matches.
            int index = Array.FindIndex(@file.maps, m => m.id == mapId);
            if (index < 0 || !ScriptsOn) yield break;
            LoadMap(index, -1, -1); state = State.Explore; SetPaused(false);
            int cx = -1, cy = -1;
            for (int y = 0; y < map.height && cx < 0; y++)
                for (int x = 0; x < map.width; x++)
                    if (map.Byte2(x, y) == evId) { cx = x; cy = y; break; }
            bool noCell = cx < 0;
            if (noCell)
            {
                // no cell carries the event: stand at a wall that is open behind and run its slot directly
                for (int y = 1; y < map.height && cx < 0; y++)
                    for (int x = 0; x < map.width; x++)
                        if (Blocked(x, y, 0) && !Blocked(x, y, 2)) { cx = x; cy = y; break; }
                if (cx < 0) { File.AppendAllText(logPath, "probe " + mapId + ":" + evId + " no cell and no wall\n"); yield break; }
            }
            gx = cx; gy = cy;
            targetPos = EyePos(gx, gy); cam.transform.position = targetPos;
            int wallBytes = 0;
            // Sum of every cell byte, compared after the script to see whether the event changed
            // the map.
            for (int i = 0; i < map.cells.Length; i++) wallBytes += map.cells[i];
            File.AppendAllText(logPath, "probe " + mapId + ":" + evId + " cell " + cx + "," + cy + " lastKey=" + lastKey + "\n");
            if (noCell)
            {
                SyncToVm(cx, cy, 0);
                // The slot run is the event id plus one, so event 21 runs slot 22. The party is
                // synced into the VM first.
                int slotNo = evId + 1;
                StartScript(() => vm.RunSlot(slotNo));
            }
            else RunStepScript(cx, cy, 0);
            if (scriptFinishing)
            {
                yield return new WaitForSecondsRealtime(0.2f);
                File.AppendAllText(logPath, "  text: " + sh.Snapshot().Replace("\n", " | ") + "\n");
                FinishScript();
            }
            // Up to fourteen prompts, each awaited for at most three real seconds.
            for (int answered = 0; answered < 14 && (ScriptRunning || sh.Pending > 0); answered++)
            {
                float wait = 0f;
                while (wait < 3f && sh.Pending <= 0 && ScriptRunning) { wait += Time.unscaledDeltaTime; yield return null; }
                if (sh.Pending <= 0) break;
                yield return new WaitForSecondsRealtime(0.15f);
                File.AppendAllText(logPath, "  prompt " + answered + " type " + sh.Pending + ": " + sh.Snapshot().Replace("\n", " | ") + "\n");
                if (sh.Pending == 2) { sh.YesAnswer = true; sh.Release(); }
                else if (sh.Pending == 3)
                {
                    // the first key by default, the last one when lastKey is set, the forced key on the first prompt
                    int key = 0x8D;
                    foreach (var e in sh.MenuSpec.Entries)
                    {
                        // With lastKey false the first Key, Range or Party entry wins; with
                        // lastKey true the loop runs on and the last matching entry wins.
                        if (e.Kind == DwMenuKind.Key || e.Kind == DwMenuKind.Range) { key = 0x80 | e.Lo; if (!lastKey) break; }
                        if (e.Kind == DwMenuKind.Party) { key = 0xB1; if (!lastKey) break; }
                    }
                    // force applies only to the first prompt: 'A' gives 0x80 | 0x41 = 0xC1.
                    if (force != '\0' && answered == 0) key = 0x80 | force;
                    // Each entry is logged as its kind and Lo as a character; the answer is shown
                    // with the high bit cleared.
                    File.AppendAllText(logPath, "    (menu keys: " + string.Join(",", sh.MenuSpec.Entries.ConvertAll(en => en.Kind + ":" + (char)en.Lo)) +
                        "; answering " + (char)(key & 0x7F) + ")\n");
                    sh.KeyAnswer = key;
                    sh.Release();
                }
                else if (sh.Pending == 4) { sh.LineAnswer = "1"; sh.Release(); }
                else { sh.KeyAnswer = 0x8D; sh.Release(); }
                yield return new WaitForSecondsRealtime(0.15f);
            }
            if (ScriptRunning) AbortScript();
            yield return new WaitForSecondsRealtime(0.4f);
            int wallAfter = 0;
            for (int i = 0; i < map.cells.Length; i++) wallAfter += map.cells[i];
            File.AppendAllText(logPath, "  done: wall-byte sum " + wallBytes + " -> " + wallAfter + ", vm party size " + vm.R[31] + " (game " + party.Length + "), state " + state + "\n");
        }

        /// <summary>
        /// Two bytes joined little-endian: R[185] 0x34 and R[186] 0x12 give 0x1234. Shift binds
        /// tighter than |, so no parentheses are needed.
        /// </summary>
        int LocalFlagsNow() { return vm.R[185] | vm.R[186] << 8; }
        /// <summary>
        /// The inverse of LocalFlagsNow, keeping only the low sixteen bits: 0x1234 stores 0x34 and
        /// 0x12.
        /// </summary>
        void SetLocalFlags(int v) { vm.R[185] = (byte)(v & 0xFF); vm.R[186] = (byte)(v >> 8 & 0xFF); }
    }
}
