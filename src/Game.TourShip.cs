/*
 * Runs a coroutine that first loads map 73 and stands the party on the first cell whose Byte2
 * value is 2. There it gives the lead hero one random item and tries using it there, logging
 * whether use is allowed and what state follows. Any script is then aborted. Next, for each
 * character in DW_SHIP_KEYS (default "S"), it reloads map 80 and walks onto the place with event
 * 10. It waits for the script to reach Pending 3, answers with that key, and confirms any later
 * prompts. Register 189, the state, the position and the script text are logged, with captures
 * before and after each answer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;
using Random = UnityEngine.Random;

namespace DragonWars
{
    public partial class Game
    {
        // ------------------- the ship dialogue -------------------
        private IEnumerator Tour_Ship(string logPath)
        {
            var mapNo = Array.FindIndex(file.maps, m => m.id == 73);
            state = State.Explore;
            SetPaused(false);
            sheetOpen = false;
            placesOpen = false;
            LoadMap(mapNo, -1, -1);
            yield return new WaitForSecondsRealtime(1f);
            // Scans row by row; setting y to map.height with break leaves both loops on the first
            // match, and if nothing matches the party stays where LoadMap put it.
            for (int y = 0; y < map.height; y++)
                for (int x = 0; x < map.width; x++)
                    if (map.Byte2(x, y) == 2) { Pose(x, y, 0); y = map.height; break; }
            yield return new WaitForSecondsRealtime(0.4f);
            // Clearing first makes the random item the only one the hero carries.
            party[0].items.Clear();
            party[0].items.Add(Items.Random(0f));
            File.AppendAllText(logPath, "use-here: can " + CanUseHere + " at " + gx + "," + gy + " ev " + map.Byte2(gx, gy) + Environment.NewLine);
            UseItemHere(0, 0);
            yield return new WaitForSecondsRealtime(1f);
            File.AppendAllText(logPath, "use-here: state " + state + " running " + ScriptRunning + " last log: " + (log.Count > 0 ? log[log.Count - 1] : "-") + Environment.NewLine);
            // The script is aborted and exploration restored, so the key runs start with no script
            // running.
            AbortScript();
            state = State.Explore;

            // one run per key, each from a fresh load of the dock
            string keys = Environment.GetEnvironmentVariable("DW_SHIP_KEYS") ?? "S";
            foreach (char key in keys)
            {
                // Each key gets a fresh load of the dock, so every answer starts from the same
                // state.
                var map80 = Array.FindIndex(file.maps, m => m.id == 80);
                state = State.Explore;
                SetPaused(false);
                sheetOpen = false;
                placesOpen = false;
                LoadMap(map80, -1, -1);
                yield return new WaitForSecondsRealtime(1f);
                tourHideHud = false;
                Place door = null;
                foreach (Place q in places)
                    if (q.ev == 10) { door = q; break; }
                // Without an event 10 place this key is logged and skipped.
                if (door == null) { File.AppendAllText(logPath, "no dock event 10 on map 80" + Environment.NewLine); continue; }
                Pose(door.x, door.y, 0);
                yield return new WaitForSecondsRealtime(0.4f);
                WalkTo(door, false);
                // Polls every 0.1 s for up to 4 s until a script is running with a menu pending
                // (Pending 3); after the time is up it goes on anyway.
                for (float t = 0; t < 4f && (state != State.Script || sh == null || sh.Pending != 3); t += 0.1f)
                    yield return new WaitForSecondsRealtime(0.1f);
                string now = sh != null ? sh.Snapshot() : "";
                // -9 is logged in place of Pending when there is no script handler.
                File.AppendAllText(logPath, "state " + state + " pending " + (sh != null ? sh.Pending : -9) + " R189 " + vm.R[189] + Environment.NewLine + now + Environment.NewLine);
                yield return ShotTo("E:/Unity/DragonWars/Tour/80_ship_menu.png");
                var choice = new { Success = true, Groups = new[] { "", key.ToString() } };
                if (!choice.Success) continue;
                // The key is sent with its high bit set, so 'S' (83) becomes 211.
                sh.KeyAnswer = 128 | key;
                sh.Release();
                yield return new WaitForSecondsRealtime(2.5f);
                // Up to eight rounds answer 141 and yes, 1.5 s apart, while the script is still
                // waiting on input.
                for (int w = 0; w < 8 && state == State.Script && sh != null && sh.Pending != 0; w++)
                {
                    sh.KeyAnswer = 141;
                    sh.YesAnswer = true;
                    sh.Release();
                    yield return new WaitForSecondsRealtime(1.5f);
                }
                yield return new WaitForSecondsRealtime(1f);
                File.AppendAllText(logPath, "after choosing " + choice.Groups[1] + ": R189 " + vm.R[189] + " state " + state + " map " + map.id + " at " + gx + "," + gy + " text: " + (sh != null ? sh.Snapshot().Replace("\n", " | ") : "-") + Environment.NewLine);
                yield return ShotTo("E:/Unity/DragonWars/Tour/80_ship_after_" + key + ".png");
            }
        }
    }
}
