/*
 * Runs automated test tours as coroutines that load maps, place the party, drive place scripts by
 * setting answers on sh and releasing it, and append what happened to a log file; it also tracks
 * sensed traps. Each tour follows the same setup order: set State.Explore, unpause, clear
 * sheetOpen and placesOpen, load a map, then wait in real time before reading places or the party.
 * The ship and tavern tours first scan maps into a list of map id and cell, then revisit each
 * entry with a fresh load so every attempt starts from the same setup. SkyTour and StoryTour take
 * screenshots through ShotTo and log sky and story-card behaviour. The trap helpers share
 * sensedTraps, keyed by map id and holding cell keys y*width + x, across the check, the sensing
 * pass and the ring markers.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace DragonWars
{
    public partial class Game
    {
        /// <summary>
        /// Path of the tour options file. ShipBackTour reads it again at several points, so its
        /// "shipback", "only=", "walk" and "round" options are looked up fresh each time rather
        /// than kept.
        /// </summary>
        static string TourFlag { get { return TourDir + "tour.txt"; } }
        /// <summary>
        /// Each tour sets both of these false before loading a map, together with State.Explore and
        /// SetPaused(false).
        /// </summary>
        bool placesOpen;
        bool sheetOpen;

        /// <summary>
        /// Works in two phases: it collects every "Ship" place on maps with id 70 or above, then
        /// for each dock it reloads the map, runs the place's script and answers its menu with one
        /// option per pass, logging the outcome of each option.
        /// </summary>
        IEnumerator ShipAllTour(string logPath)
        {
            // Each entry holds the map id in x and the place's cell in y and z; the second phase
            // matches places by y and z.
            var docks = new List<UnityEngine.Vector3Int>();
            foreach (var mp in file.maps)
            {
                if (mp.id < 70) continue;
                state = State.Explore;
                SetPaused(false);
                sheetOpen = false;
                placesOpen = false;
                LoadMap(System.Array.IndexOf(file.maps, mp), -1, -1);
                yield return new UnityEngine.WaitForSecondsRealtime(0.4f);
                for (int i = 0; i < places.Count; i++)
                    if (places[i].label == "Ship")
                        docks.Add(new UnityEngine.Vector3Int(mp.id, places[i].x, places[i].y));
            }
            File.AppendAllText(logPath, "ship docks found: " + docks.Count + System.Environment.NewLine);
            foreach (var d in docks)
            {
                File.AppendAllText(logPath, "== dock map " + d.x + " at " + d.y + "," + d.z + System.Environment.NewLine);
                var letters = new List<char>();
                // At most eight passes, one per menu option. Each pass rebuilds the scene, so
                // every option is tried from the same start at the dock.
                for (int pass = 0; pass < 8; pass++)
                {
                    state = State.Explore; SetPaused(false);
                    // AbortScript ends any script left running by the previous option before the
                    // 1.2 s settle.
                    sheetOpen = false; placesOpen = false; AbortScript();
                    yield return new UnityEngine.WaitForSecondsRealtime(1.2f);
                    state = State.Explore;
                    LoadMap(System.Array.FindIndex(file.maps, m => m.id == d.x), -1, -1);
                    yield return new UnityEngine.WaitForSecondsRealtime(0.6f);
                    // The place is looked up again after each reload; if no Ship place sits at the
                    // stored cell, the dock's remaining passes are dropped.
                    var dock = places.Find(q => q.x == d.y && q.y == d.z && q.label == "Ship");
                    if (dock == null) break;
                    // Poses at the dock cell facing 0, then SyncToVm passes the same cell and
                    // facing to vm before its script runs.
                    Pose(dock.x, dock.y, 0);
                    yield return new UnityEngine.WaitForSecondsRealtime(0.3f);
                    SyncToVm(dock.x, dock.y, 0);
                    // The slot run is the place's ev plus one, so ev 4 runs slot 5. It is copied
                    // to a local so the lambda does not read dock.
                    int dslot = dock.ev + 1;
                    StartScript(() => vm.RunSlot(dslot));
                    // Polls every 0.1 s for about 6 s (60 polls) until the state is Script and
                    // sh.Pending is 3, and leaves as soon as both hold.
                    for (float t = 0; t < 6f && !(state == State.Script && sh != null && sh.Pending == 3); t += 0.1f)
                        yield return new UnityEngine.WaitForSecondsRealtime(0.1f);
                    // Any Pending other than 3 at timeout ends this dock. The log line records
                    // state, Pending (-9 when sh is null), ScriptRunning and the screen text with
                    // newlines turned into '|'.
                    if (sh == null || sh.Pending != 3)
                    {
                        File.AppendAllText(logPath, "  no menu (state " + state + " pending " + (sh != null ? sh.Pending : -9) + " running " + ScriptRunning + " text: " + (sh != null ? sh.Snapshot().Replace('\n', '|') : "") + ")" + System.Environment.NewLine);
                        break;
                    }
                    string menu = sh.Snapshot();
                    // The option letters are read only from the first pass's menu and reused by
                    // later passes.
                    if (pass == 0)
                    {
                        File.AppendAllText(logPath, "  menu: " + menu.Replace('\n', '|') + System.Environment.NewLine);
                        var lines = menu.Split('\n');
                        bool first = false;
                        // The first non-empty line is skipped as the heading; each later non-empty
                        // line gives its first character, upper-cased. Example: "Sail where?\n a)
                        // North\n\n b) South" yields A and B, so passes 0 and 1 answer and pass 2
                        // stops.
                        foreach (var ln in lines)
                        {
                            string x = ln.Trim();
                            if (x.Length == 0) continue;
                            if (!first) { first = true; continue; }
                            letters.Add(char.ToUpperInvariant(x[0]));
                        }
                        // If no option lines are found, A to H are tried, which matches the
                        // eight-pass bound.
                        if (letters.Count == 0) foreach (char c in "ABCDEFGH") letters.Add(c);
                    }
                    if (pass >= letters.Count) break;
                    char key = letters[pass];
                    // The key is sent with bit 7 set, so 'B' (66) goes out as 194.
                    sh.KeyAnswer = 128 | key;
                    sh.Release();
                    yield return new UnityEngine.WaitForSecondsRealtime(2.5f);
                    // After a 2.5 s wait, up to four more releases with key 141 and YesAnswer true
                    // follow, one second apart, while the state stays Script and something is
                    // still pending.
                    for (int k = 0; k < 4 && state == State.Script && sh != null && sh.Pending != 0; k++)
                    {
                        sh.KeyAnswer = 141; sh.YesAnswer = true; sh.Release();
                        yield return new UnityEngine.WaitForSecondsRealtime(1);
                    }
                    // Logs where the option left the party: state, map id (-1 with no map), cell
                    // gx,gy and dir.
                    File.AppendAllText(logPath, "  option " + key + " -> state " + state + " map " + (map != null ? map.id : -1) + " at " + gx + "," + gy + " dir " + dir + System.Environment.NewLine);
                }
            }
        }

        /// <summary>
        /// Runs the same two-phase dock tour as ShipAllTour, but reads options from the tour file:
        /// the facing used at the dock, a single letter tried on map 80 only, walking onto the dock
        /// instead of starting its script directly, and a walk back to a ship after each landing.
        /// Docks found on landings are appended to the list and toured in turn.
        /// </summary>
        IEnumerator ShipBackTour(string logPath)
        {
            int shipDir = 0;
            // "shipback" followed by whitespace and one digit sets the facing; with no match the
            // facing stays 0.
            var fm = System.Text.RegularExpressions.Regex.Match(File.ReadAllText(TourFlag), @"shipback\s+(\d)");
            if (fm.Success) shipDir = int.Parse(fm.Groups[1].Value);
            File.AppendAllText(logPath, "facing " + shipDir + System.Environment.NewLine);
            var docks = new List<UnityEngine.Vector3Int>();
            foreach (var mp in file.maps)
            {
                if (mp.id < 70) continue;
                state = State.Explore;
                SetPaused(false);
                sheetOpen = false;
                placesOpen = false;
                LoadMap(System.Array.IndexOf(file.maps, mp), -1, -1);
                yield return new UnityEngine.WaitForSecondsRealtime(0.4f);
                for (int i = 0; i < places.Count; i++)
                    if (places[i].label == "Ship")
                        docks.Add(new UnityEngine.Vector3Int(mp.id, places[i].x, places[i].y));
            }
            File.AppendAllText(logPath, "ship docks found: " + docks.Count + System.Environment.NewLine);
            // The indexed loop reads docks.Count again on every round, so docks appended during a
            // landing are visited later. A foreach would throw once the list changed.
            for (int di = 0; di < docks.Count; di++)
            {
                var d = docks[di];
                // only=K answers just that letter, and only on map 80
                var onlyM = System.Text.RegularExpressions.Regex.Match(File.ReadAllText(TourFlag), @"only=([A-Z])");
                // When only= is set, every dock off map 80 is skipped, and on map 80 a single pass
                // answers the given letter instead of the menu's first letter.
                if (onlyM.Success && d.x != 80) continue;
                File.AppendAllText(logPath, "== dock map " + d.x + " at " + d.y + "," + d.z + System.Environment.NewLine);
                var letters = new List<char>();
                for (int pass = 0; pass < 8; pass++)
                {
                    state = State.Explore; SetPaused(false);
                    sheetOpen = false; placesOpen = false; AbortScript();
                    yield return new UnityEngine.WaitForSecondsRealtime(1.2f);
                    state = State.Explore;
                    LoadMap(System.Array.FindIndex(file.maps, m => m.id == d.x), -1, -1);
                    yield return new UnityEngine.WaitForSecondsRealtime(0.6f);
                    var dock = places.Find(q => q.x == d.y && q.y == d.z && q.label == "Ship");
                    if (dock == null) break;
                    Pose(dock.x, dock.y, shipDir);
                    yield return new UnityEngine.WaitForSecondsRealtime(0.3f);
                    // Any occurrence of "walk" in the file uses WalkTo(dock, false) in place of
                    // SyncToVm and StartScript; the menu wait that follows is the same either way.
                    if (File.ReadAllText(TourFlag).Contains("walk"))
                        WalkTo(dock, false);
                    else
                    {
                        SyncToVm(dock.x, dock.y, shipDir);
                        int dslot = dock.ev + 1;
                        StartScript(() => vm.RunSlot(dslot));
                    }
                    for (float t = 0; t < 6f && !(state == State.Script && sh != null && sh.Pending == 3); t += 0.1f)
                        yield return new UnityEngine.WaitForSecondsRealtime(0.1f);
                    if (sh == null || sh.Pending != 3)
                    {
                        File.AppendAllText(logPath, "  no menu (state " + state + " pending " + (sh != null ? sh.Pending : -9) + " running " + ScriptRunning + " text: " + (sh != null ? sh.Snapshot().Replace('\n', '|') : "") + ")" + System.Environment.NewLine);
                        break;
                    }
                    string menu = sh.Snapshot();
                    if (pass == 0)
                    {
                        File.AppendAllText(logPath, "  menu: " + menu.Replace('\n', '|') + System.Environment.NewLine);
                        var lines = menu.Split('\n');
                        bool first = false;
                        foreach (var ln in lines)
                        {
                            string x = ln.Trim();
                            if (x.Length == 0) continue;
                            if (!first) { first = true; continue; }
                            letters.Add(char.ToUpperInvariant(x[0]));
                        }
                        if (letters.Count == 0) foreach (char c in "ABCDEFGH") letters.Add(c);
                    }
                    if (pass >= letters.Count) break;
                    // With only= set the loop ends after pass 0, so the dock gets one answer.
                    if (onlyM.Success && pass > 0) break;
                    char key = letters[pass];
                    if (onlyM.Success) key = onlyM.Groups[1].Value[0];
                    sh.KeyAnswer = 128 | key;
                    sh.Release();
                    yield return new UnityEngine.WaitForSecondsRealtime(2.5f);
                    for (int k = 0; k < 4 && state == State.Script && sh != null && sh.Pending != 0; k++)
                    {
                        sh.KeyAnswer = 141; sh.YesAnswer = true; sh.Release();
                        yield return new UnityEngine.WaitForSecondsRealtime(1);
                    }
                    // a landing can show ship places not listed yet, tour them too
                    if (map != null)
                        for (int pi = 0; pi < places.Count; pi++)
                            if (places[pi].label == "Ship" && !docks.Exists(q => q.x == map.id && q.y == places[pi].x && q.z == places[pi].y))
                            {
                                // The Exists test above checks the current map id and cell, so a
                                // place already listed is not added twice.
                                docks.Add(new UnityEngine.Vector3Int(map.id, places[pi].x, places[pi].y));
                                File.AppendAllText(logPath, "  new dock found on landing: map " + map.id + " at " + places[pi].x + "," + places[pi].y + System.Environment.NewLine);
                            }
                    File.AppendAllText(logPath, "  option " + key + " -> state " + state + " map " + (map != null ? map.id : -1) + " at " + gx + "," + gy + " dir " + dir + System.Environment.NewLine);
                    // With "round" in the file and the party back in Explore after the landing,
                    // the tour tries to walk back to a ship.
                    if (state == State.Explore && File.ReadAllText(TourFlag).Contains("round"))
                    {
                        // walk back onto the nearest ship place of the landing
                        Place back = null;
                        // Picks the nearest ship by Manhattan distance from gx,gy; the strict <
                        // keeps the first of two equally near places. Example: with the party at
                        // 5,5 and ships at 7,5 and 4,4, both are 2 away, so 7,5 is kept if it is
                        // listed first.
                        foreach (var s in places)
                            if (s.label == "Ship" && (back == null || UnityEngine.Mathf.Abs(s.x - gx) + UnityEngine.Mathf.Abs(s.y - gy) <
                                                                      UnityEngine.Mathf.Abs(back.x - gx) + UnityEngine.Mathf.Abs(back.y - gy)))
                                back = s;
                        if (back != null)
                        {
                            // walked, not jumped: going back in must be reachable
                            WalkTo(back, false);
                            // Waits up to 8 s for the state to be Script with anything pending,
                            // then logs what the walk led to.
                            for (float t = 0; t < 8f && !(state == State.Script && sh != null && sh.Pending != 0); t += 0.1f)
                                yield return new UnityEngine.WaitForSecondsRealtime(0.1f);
                            File.AppendAllText(logPath, "    walk back onto ship at " + back.x + "," + back.y + " -> state " + state + " pending " + (sh != null ? sh.Pending : -9) + " text: " + (sh != null ? sh.Snapshot().Replace('\n', '|') : "") + System.Environment.NewLine);
                        }
                        else
                            File.AppendAllText(logPath, "    no ship place near landing" + System.Environment.NewLine);
                    }
                }
            }
        }

        /// <summary>
        /// Scans every map, with no id filter, for places with kind 2 and sub 2. It then enters
        /// each one from a reset roster state, steps through its script's prompts until the
        /// volunteers menu shows or the script ends, and logs which of these happened.
        /// </summary>
        IEnumerator TavernAllTour(string logPath)
        {
            var spots = new List<UnityEngine.Vector3Int>();
            foreach (var m in file.maps)
            {
                state = State.Explore; SetPaused(false);
                sheetOpen = false; placesOpen = false;
                LoadMap(System.Array.IndexOf(file.maps, m), -1, -1);
                yield return new UnityEngine.WaitForSecondsRealtime(0.4f);
                foreach (var pl in places)
                    if (pl.kind == 2 && pl.sub == 2)
                        spots.Add(new UnityEngine.Vector3Int(m.id, pl.x, pl.y));
            }
            File.AppendAllText(logPath, "taverns found: " + spots.Count + System.Environment.NewLine);
            foreach (var spot in spots)
            {
                state = State.Explore; SetPaused(false);
                sheetOpen = false; placesOpen = false; AbortScript();
                // Roster hub, roster mode and tavernMenuSeen are reset so one tavern's result
                // cannot carry into the next.
                rosterHub = false; rosterMode = RosterMode.None;
                tavernMenuSeen = false;
                yield return new UnityEngine.WaitForSecondsRealtime(0.8f);
                state = State.Explore;
                LoadMap(System.Array.FindIndex(file.maps, m => m.id == spot.x), -1, -1);
                yield return new UnityEngine.WaitForSecondsRealtime(0.6f);
                var pl = places.Find(q => q.x == spot.y && q.y == spot.z && q.kind == 2 && q.sub == 2);
                // A spot that is no longer found after the reload is logged as gone, and the next
                // spot is tried.
                if (pl == null) { File.AppendAllText(logPath, "map " + spot.x + " " + spot.y + "," + spot.z + ": place gone" + System.Environment.NewLine); continue; }
                Pose(pl.x, pl.y, 0);
                yield return new UnityEngine.WaitForSecondsRealtime(0.3f);
                SyncToVm(pl.x, pl.y, 0);
                int slot = pl.ev + 1;
                // scriptPlace is set before StartScript.
                scriptPlace = pl;
                StartScript(() => vm.RunSlot(slot));
                string result = "script ended";
                // At most 14 prompts are answered per tavern.
                for (int step = 0; step < 14; step++)
                {
                    // Waits up to 4 s while the state stays Script with nothing pending; it leaves
                    // at once if the state changes or a prompt appears.
                    for (float t = 0; t < 4f && !(state == State.Script && sh != null && sh.Pending != 0) && state == State.Script; t += 0.1f)
                        yield return new UnityEngine.WaitForSecondsRealtime(0.1f);
                    if (state != State.Script || sh == null || sh.Pending == 0) break;
                    // A key menu whose text contains "Ask for volunteers" ends the walk-through;
                    // after 0.3 s the result records TavernMenuUp() and the party size.
                    if (sh.Pending == 3 && sh.Snapshot().Contains("Ask for volunteers"))
                    {
                        yield return new UnityEngine.WaitForSecondsRealtime(0.3f);
                        result = "VOLUNTEER MENU up=" + TavernMenuUp() + " party " + party.Length;
                        break;
                    }
                    // Any other prompt gets a fixed answer chosen by Pending: key 155 for 3, a No
                    // for 2, and key 141 otherwise.
                    if (sh.Pending == 3) sh.KeyAnswer = 155;
                    else if (sh.Pending == 2) sh.YesAnswer = false;
                    else sh.KeyAnswer = 141;
                    sh.Release();
                    yield return new UnityEngine.WaitForSecondsRealtime(0.5f);
                }
                // result keeps its default both when the script ended and when all 14 steps ran
                // without reaching the volunteers menu; in either case the state and rosterHub are
                // logged after a 1 s wait.
                if (result == "script ended")
                {
                    // the hub may open a moment after the script ends
                    yield return new UnityEngine.WaitForSecondsRealtime(1f);
                    result = "ended: state " + state + " hub " + rosterHub;
                }
                File.AppendAllText(logPath, "map " + spot.x + " " + spot.y + "," + spot.z + " '" + pl.label + "': " + result + System.Environment.NewLine);
            }
        }

        // Shoots every sky step of each given map, its fade, and a lightning
        // strike.
        IEnumerator SkyTour(string logPath, List<int> ids)
        {
            // Ids with no map in file.maps are skipped without a log line.
            foreach (var id in ids)
            {
                int idx = System.Array.FindIndex(file.maps, m => m.id == id);
                if (idx < 0) continue;
                state = State.Explore; SetPaused(false);
                sheetOpen = false; placesOpen = false;
                LoadMap(idx, -1, -1);
                // tourHideHud is set here and is still set when the tour finishes.
                tourHideHud = true;
                yield return new UnityEngine.WaitForSecondsRealtime(1.2f);
                var dir = SkyDirector.Active;
                if (dir == null)
                {
                    File.AppendAllText(logPath, "sky " + id + ": no sky director (indoors, or the baked pictures are missing)\n");
                    continue;
                }
                // face the first open side of the arrival cell
                int facing = 0;
                // If all four sides are Blocked, facing stays 0.
                for (int k = 0; k < 4; k++) if (!Blocked(gx, gy, k)) { facing = k; break; }
                Pose(gx, gy, facing);
                // each programme step alone, sky then fade, then a strike
                var prog = dir.Program;
                // t0 is the start of step k on the programme clock: the sum of hold plus fade over
                // all earlier steps.
                float t0 = 0f;
                for (int k = 0; k < prog.steps.Length; k++)
                {
                    var st = prog.steps[k];
                    // Seeks to the middle of the hold, and for the fade shot to the middle of the
                    // fade. Example: steps (hold 10, fade 4) and (hold 6, fade 2) give shots at 5
                    // and 12, then t0 becomes 14 and the shots fall at 17 and 21.
                    dir.Seek(t0 + st.hold * 0.5f);
                    yield return new UnityEngine.WaitForSecondsRealtime(0.5f);
                    yield return ShotTo(TourDir + id + "_sky" + k + "_" + st.sky.key + ".png");
                    // A one-step programme gets no fade shot.
                    if (prog.steps.Length > 1)
                    {
                        dir.Seek(t0 + st.hold + st.fade * 0.5f);
                        yield return new UnityEngine.WaitForSecondsRealtime(0.5f);
                        yield return ShotTo(TourDir + id + "_sky" + k + "_fade.png");
                    }
                    t0 += st.hold + st.fade;
                }
                // The strike is shot from the programme start, 0.05 s after Strike(1.2f).
                dir.Seek(0f);
                yield return new UnityEngine.WaitForSecondsRealtime(0.4f);
                dir.Strike(1.2f);
                yield return new UnityEngine.WaitForSecondsRealtime(0.05f);
                yield return ShotTo(TourDir + id + "_flash.png");
                // Map 71 gets an extra shot from cell 24,8 facing 1, with Strike(1.1f) and a 0.045
                // s delay.
                if (id == 71)
                {
                    Pose(24, 8, 1);
                    dir.Seek(0f);
                    yield return new UnityEngine.WaitForSecondsRealtime(0.4f);
                    dir.Strike(1.1f);
                    yield return new UnityEngine.WaitForSecondsRealtime(0.045f);
                    yield return ShotTo(TourDir + "71_storm.png");
                }
                // The programme length is logged rounded to whole seconds by the "0" format.
                File.AppendAllText(logPath, "sky " + id + ": " + prog.steps.Length + " skies, storm gap " + prog.stormGap + " s, programme " + prog.Length.ToString("0") + " s\n");
            }
        }

        // Walks out of the start into the first map and logs which story
        // cards open, what a save keeps of them, and how they behave around
        // a fight.
        IEnumerator StoryTour(string logPath)
        {
            // beatsSeen and beatOpenFlag are cleared first, so the checks below reflect only what
            // this tour opens.
            beatsSeen.Clear();
            beatOpenFlag = false;
            state = State.Explore; SetPaused(false);
            sheetOpen = false; placesOpen = false; tourHideHud = false;
            // Starts on map index 1 at cell 26,33, facing dir 2 with yaw 180; Step(2) and
            // AnswerPrompt then reach the exit prompt.
            LoadMap(1, 26, 33);
            dir = 2; targetYaw = yaw = 180f;
            yield return new UnityEngine.WaitForSecondsRealtime(0.4f);
            Step(2);
            yield return AnswerPrompt(logPath, "exit prompt", "story_prompt");
            float arrive = 0f;
            // Adds up unscaled frame time until the map id is 70 or 6 s have passed; the log gives
            // the map id reached either way.
            while (map.id != 70 && arrive < 6f) { arrive += UnityEngine.Time.unscaledDeltaTime; yield return null; }
            File.AppendAllText(logPath, "arrived: map " + map.id + " state " + state + " after " + arrive.ToString("0.0") + "s\n");
            yield return new UnityEngine.WaitForSecondsRealtime(1.2f);
            File.AppendAllText(logPath, "beat open after entering map 70: " + beatOpenFlag + " (" + (beat != null ? beat.id : "-") + ")\n");
            yield return new UnityEngine.WaitForSecondsRealtime(1.0f);
            yield return ShotTo("E:/Unity/DragonWars/Tour/story_typing.png");
            yield return new UnityEngine.WaitForSecondsRealtime(6.5f);
            yield return ShotTo("E:/Unity/DragonWars/Tour/story_done.png");
            // Moving beatStart 1000 s into the past and clearing the flag lets the next check show
            // whether a card opens again by itself.
            beatStart = UnityEngine.Time.unscaledTime - 1000f; beatOpenFlag = false;
            yield return new UnityEngine.WaitForSecondsRealtime(0.5f);
            File.AppendAllText(logPath, "beats seen: " + string.Join(",", beatsSeen) + "; reopened: " + beatOpenFlag + "\n");
            // Capture() shows which beats a save keeps.
            var saved = Capture();
            File.AppendAllText(logPath, "saved beats: " + (saved.beats == null ? "none" : string.Join(",", saved.beats)) + "\n");
            // Before map 72 is loaded, "ban" is made unseen and "dilmun" seen; the entry is
            // logged, then any script that started is aborted.
            beatsSeen.Remove("ban"); beatsSeen.Add("dilmun");
            int m2_ = System.Array.FindIndex(file.maps, m => m.id == 72);
            LoadMap(m2_, -1, -1);
            yield return new UnityEngine.WaitForSecondsRealtime(0.5f);
            File.AppendAllText(logPath, "map 72 entry: state " + state + ", script running " + ScriptRunning + "\n");
            AbortScript(); state = State.Explore; SetPaused(false);
            yield return new UnityEngine.WaitForSecondsRealtime(2.5f);
            File.AppendAllText(logPath, "ban card open on map 72: " + beatOpenFlag + " (" + (beat != null ? beat.id : "-") + ")\n");
            // Two fights follow, each ended by clearing foes and actors and forcing Explore. The
            // first logs the card during and after the fight; the second starts while a card may
            // be open.
            StartCombat();
            yield return new UnityEngine.WaitForSecondsRealtime(0.6f);
            File.AppendAllText(logPath, "during the fight: card open " + beatOpenFlag + ", state " + state + ", ban seen " + beatsSeen.Contains("ban") + "\n");
            yield return ShotTo(TourDir + "story_fight.png");
            foes.Clear(); ClearActors();
            state = State.Explore;
            yield return new UnityEngine.WaitForSecondsRealtime(1.0f);
            File.AppendAllText(logPath, "after the fight: card open " + beatOpenFlag + " (" + (beat != null ? beat.id : "-") + "), ban seen " + beatsSeen.Contains("ban") + "\n");
            StartCombat();
            yield return new UnityEngine.WaitForSecondsRealtime(0.6f);
            File.AppendAllText(logPath, "fight under an open card: card open " + beatOpenFlag + ", ban seen " + beatsSeen.Contains("ban") + System.Environment.NewLine);
            foes.Clear(); ClearActors();
            state = State.Explore;
            yield return new UnityEngine.WaitForSecondsRealtime(1.0f);
            File.AppendAllText(logPath, "and after it: card open " + beatOpenFlag + ", ban seen " + beatsSeen.Contains("ban") + System.Environment.NewLine);
        }

        /// <summary>
        /// Sensed traps are stored per map id as cell keys y*width + x; with width 32, cell 3,2 is
        /// key 67. Returns false when the map has no set.
        /// </summary>
        bool TrapSensed(int x, int y)
        {
            return sensedTraps.TryGetValue(map.id, out var s) && s.Contains(y * map.width + x);
        }

        // Marks every trap within r cells of the party as sensed and
        // explored, redraws the marks and the minimap, and returns how many
        // were new.
        int SenseTraps(int r)
        {
            // Creates this map's set on first use, so the Add below always has a set to add to.
            if (!sensedTraps.TryGetValue(map.id, out var found)) sensedTraps[map.id] = found = new HashSet<int>();
            int added = 0;
            foreach (var tc in trapCells)
            {
                // Decodes the key the same way TrapSensed builds it.
                int x = tc.Key % map.width, y = tc.Key / map.width;
                // The range is a square (both axes within r), so r = 1 covers the 3x3 block around
                // the party. A failing found.Add skips traps already sensed, so added counts only
                // new ones.
                if (UnityEngine.Mathf.Abs(x - gx) > r || UnityEngine.Mathf.Abs(y - gy) > r || !found.Add(tc.Key)) continue;
                explored[x, y] = true; added++;
            }
            // Marks and minimap are redrawn even when nothing new was found.
            ShowTrapMarks();
            RebuildMinimap();
            return added;
        }

        // One red ring on the ground under every sensed trap of this map,
        // torn down and rebuilt from scratch.
        void ShowTrapMarks()
        {
            // Null entries are skipped before the list is cleared.
            foreach (var trapMark in trapMarks) if (trapMark != null) Destroy(trapMark);
            trapMarks.Clear();
            // With no dungeon or no set for this map, the list stays empty.
            if (dungeon == null || !sensedTraps.TryGetValue(map.id, out var found)) return;
            foreach (int key in found)
            {
                // Keys that are no longer in trapCells get no ring.
                if (!trapCells.ContainsKey(key)) continue;
                trapMarks.Add(Scenery.GroundRing(dungeon.transform, DungeonBuilder.CellCenter(key % map.width, key / map.width), new UnityEngine.Color(1f, 0.15f, 0.1f)));
            }
        }
    }
}
