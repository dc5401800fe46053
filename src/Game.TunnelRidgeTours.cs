/*
 * Scripted walkthroughs of the tunnel and ridge maps that drive the running game from coroutines.
 * Each one loads a saved state, places the party, steps, answers script prompts and ends fights by
 * force, while it appends status lines to a log and takes screenshots at fixed beats. The live
 * sequences share one setup: apply the base save, wait, abort any script, reset VM flags, load the
 * map in both the VM and the scene, then wait and abort again. ByzPath and ByzCrack only read map
 * data and write it to the log, without changing game state. Prompts always go through sh: a
 * Pending of 2 gets YesAnswer, a Pending of 1 gets KeyAnswer 141, then Release is called, and a
 * finished script with Pending 0 is closed by FinishScript.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;
using DragonWars.Vm;

namespace DragonWars
{
    public partial class Game : MonoBehaviour
    {
    /// <summary>
    /// Read by the cinematic loops below as the sign that a hall cinematic is still playing; once
    /// it reads false after the first few frames, they stop taking shots.
    /// </summary>
    bool hallCine;

    /// <summary>
    /// Runs the tunnel hall encounter once; surrender picks the log tag and is the fixed answer
    /// passed to ByzAnswer for both prompts.
    /// </summary>
    IEnumerator ByzTunnel(string logPath, bool surrender)
        {
            state = State.Explore;
            SetPaused(false);
            ApplySave(JsonUtility.FromJson<SaveData>(
                File.ReadAllText("E:/Unity/DragonWars/Tour/saves/base.json")));
            // Every wait here uses real time, so it still elapses while Time.timeScale is changed,
            // for example by pausing.
            yield return new WaitForSecondsRealtime(3f);
            // Whatever script is running three seconds after the save is dropped, and state is
            // forced back to Explore in case the script left it at Script.
            AbortScript();
            state = State.Explore;
            // These five flags under 153 are cleared so the run starts from the same flag state
            // whatever the save held; ByzFlags reports them at the end.
            vm.SetFlag(36, 153, false);
            vm.SetFlag(109, 153, false);
            vm.SetFlag(110, 153, false);
            vm.SetFlag(33, 153, false);
            vm.SetFlag(34, 153, false);
            // LoadMap below takes this index into file.maps, not the map id; Array.FindIndex gives
            // -1 when no map has id 105.
            int m = Array.FindIndex(file.maps, m2 => m2.id == 105);
            vm.LoadMap(35);
            LoadMap(m, 6, 5);
            // A second wait, abort and reset clear whatever is running after the map load, before
            // the party is posed.
            yield return new WaitForSecondsRealtime(3f);
            AbortScript();
            state = State.Explore;
            Pose(6, 5, 0);
            yield return new WaitForSecondsRealtime(1f);
            Step(0);

            // The tag prefixes every log line and screenshot name of this run, so runs with and
            // without surrender can share one log.
            string tag = surrender ? "tunyes" : "tunno";

            // the hall's cinematic, a shot every half second until it ends
            for (int k = 0; k < 26; k++)
            {
                yield return new WaitForSecondsRealtime(0.5f);
                File.AppendAllText(logPath, tag + " cine " + k + " hallOn " + hallOn
                    + " kind " + hallKind + " hallCine " + hallCine + " state " + state
                    + Environment.NewLine);
                // Two-digit padding keeps the files in order: k = 7 gives "07".
                yield return ShotTo("E:/Unity/DragonWars/Tour/tun_cine_" + (k < 10 ? "0" : "") + k + ".png");
                if (!hallCine && k > 1) break;
            }
            yield return new WaitForSecondsRealtime(1.5f);
            yield return ShotTo("E:/Unity/DragonWars/Tour/tun_hold.png");
            // Each speaker's portrait texture is written out as PNG, under a name built from its
            // key.
            foreach (KeyValuePair<string, Speaker> speaker in hallSpeakers)
                File.WriteAllBytes("E:/Unity/DragonWars/Tour/tun_portrait_" + speaker.Key + ".png",
                                   speaker.Value.art.EncodeToPNG());

            // The lambda ignores its text and always returns surrender, so every question in this
            // exchange gets the same answer.
            yield return ByzAnswer(logPath, tag, text => surrender, 14);

            // Polls every 0.45 s while a script is running, at most 40 times; it ends early as
            // soon as state leaves Script, for example when a fight starts.
            for (int k = 0; k < 40 && state == State.Script; k++)
            {
                yield return new WaitForSecondsRealtime(0.45f);
                File.AppendAllText(logPath, tag + " after " + k + " state " + state
                    + " hallCine " + hallCine + " text " + (cineText ?? "-") + Environment.NewLine);
                yield return ShotTo("E:/Unity/DragonWars/Tour/tun_threat_" + (k < 10 ? "0" : "") + k + ".png");
                // Across this file a Pending of -1 is treated as no prompt waiting. The loop stops
                // once the cinematic is over, at least five shots are in (k > 3), and either there
                // is no sh or a prompt is waiting.
                if (!hallCine && k > 3 && (sh == null || sh.Pending != -1)) break;
            }

            // If the exchange led into a fight, it is filmed and then ended by force instead of
            // played out.
            if (state == State.Combat)
            {
                for (int k = 0; k < 5; k++)
                {
                    yield return ShotTo("E:/Unity/DragonWars/Tour/tun_rush_" + k + ".png");
                    yield return new WaitForSecondsRealtime(0.45f);
                }
                yield return new WaitForSecondsRealtime(1.5f);
                yield return ShotTo("E:/Unity/DragonWars/Tour/tun_fight_1.png");
                // The actors lunge one at a time, 0.9 s apart, so each attack lands in its own
                // moment before the second fight shot.
                foreach (FoeActor actor in actors)
                {
                    actor.Lunge();
                    yield return new WaitForSecondsRealtime(0.9f);
                }
                yield return ShotTo("E:/Unity/DragonWars/Tour/tun_fight_2.png");
                // Setting every foe's hp to zero and calling Victory closes the combat without any
                // turns being played.
                foreach (Monster foe in foes) foe.hp = 0;
                Victory();
                yield return new WaitForSecondsRealtime(1f);
            }

            // Answers the prompt that follows the fight, or the same pending prompt if no fight
            // took place.
            yield return ByzAnswer(logPath, tag, text => surrender, 14);

            // follow the whole chain of scripts, answering each prompt
            if (File.ReadAllText(TourFlag).Contains("chain"))
            {
                // Up to 90 polls at 0.6 s each, about 54 seconds in all.
                for (int k = 0; k < 90; k++)
                {
                    yield return new WaitForSecondsRealtime(0.6f);
                    File.AppendAllText(logPath, tag + " chain " + k + " map " + map.id
                        + " at " + gx + "," + gy + " state " + state + " hallOn " + hallOn
                        + " kind " + hallKind + " cine " + hallCine + " R187 " + vm.R[187]
                        + " pending " + (sh != null ? sh.Pending : -9) + Environment.NewLine);
                    // Three-digit padding: k = 5 gives "005" and k = 42 gives "042".
                    yield return ShotTo("E:/Unity/DragonWars/Tour/chain_"
                        + (k < 10 ? "00" : k < 100 ? "0" : "") + k + ".png");
                    // Prompts are touched only when no cinematic is running, so answers do not cut
                    // into one.
                    if (state == State.Script && sh != null && !hallCine)
                    {
                        if (sh.Pending == 2)
                        {
                            // A yes/no prompt at hallKind 0 on cell 7,3 ends the run there with
                            // the prompt left open; yield break also skips the end line written
                            // below.
                            if (hallKind == 0 && gx == 7 && gy == 3)
                            {
                                File.AppendAllText(logPath, tag + " reached Jordan's question"
                                    + Environment.NewLine);
                                yield break;
                            }
                            sh.YesAnswer = true;
                            sh.Release();
                        }
                        else if (sh.Pending == 1)
                        {
                            sh.KeyAnswer = 141;
                            sh.Release();
                        }
                        else if (sh.Pending == 0 && sh.Finished)
                        {
                            FinishScript();
                        }
                    }
                }
            }
            // The closing line records where the run ended, along with the flags from ByzFlags.
            File.AppendAllText(logPath, tag + " end: state " + state + " map " + map.id
                + " pos " + gx + "," + gy + " hallOn " + hallOn + " " + ByzFlags()
                + Environment.NewLine);
        }

    /// <summary>
    /// Lands the party in the tunnel at 6,8, then poses it at four cells up the passage. At each
    /// cell it logs the ambush light's intensity and takes a shot.
    /// </summary>
    IEnumerator ByzOmen(string logPath)
        {
            state = State.Explore;
            SetPaused(false);
            ApplySave(JsonUtility.FromJson<SaveData>(
                File.ReadAllText("E:/Unity/DragonWars/Tour/saves/base.json")));
            yield return new WaitForSecondsRealtime(3f);
            AbortScript();
            state = State.Explore;
            vm.SetFlag(36, 153, false);
            vm.SetFlag(109, 153, false);
            vm.SetFlag(110, 153, false);
            vm.SetFlag(33, 153, false);
            vm.SetFlag(34, 153, false);
            int m = Array.FindIndex(file.maps, m2 => m2.id == 105);
            vm.LoadMap(35);
            LoadMap(m, 6, 8);
            yield return new WaitForSecondsRealtime(3f);
            AbortScript();
            state = State.Explore;
            tourHideHud = false;
            // up the passage, a shot at each cell
            foreach (var cell in new[] { (6, 9, "a"), (6, 8, "b"), (6, 7, "c"),
                                         (6, 5, "d") })
            {
                Pose(cell.Item1, cell.Item2, 0);
                yield return new WaitForSecondsRealtime(1.5f);
                // When ambushLight is null the log shows "-"; otherwise the intensity is written
                // with two decimals.
                File.AppendAllText(logPath, "byzomen " + cell.Item3 + " at " + gx + "," + gy
                    + " light " + (ambushLight != null
                        ? ambushLight.intensity.ToString("0.00") : "-") + Environment.NewLine);
                yield return ShotTo("E:/Unity/DragonWars/Tour/omen_" + cell.Item3 + ".png");
            }
        }

        // the tunnel's walls and events, row by row
        IEnumerator ByzPath(string logPath)
        {
            // Reads map 105 straight from the loaded data; nothing in the game state changes.
            int m = Array.FindIndex(file.maps, m2 => m2.id == 105);
            MapData md = file.maps[m];
            // Each map row gives two log lines: first the side-0 edge of each cell, then its
            // side-3 edge followed by an event mark.
            for (int y = 0; y < md.height; y++)
            {
                var row = new StringBuilder("byzpath " + (y < 10 ? "0" : "") + y + " ");
                for (int x = 0; x < md.width; x++)
                {
                    int n = DungeonBuilder.EdgeType(md, x, y, 0);
                    DungeonBuilder.EdgeType(md, x, y, 3);
                    // Edge code 3 is drawn as "?", 2 as "D" and 0 as open, and every other code is
                    // drawn as a wall.
                    row.Append(n == 3 ? "+? " : n == 2 ? "+D " : n == 0 ? "+  " : "+--");
                }
                File.AppendAllText(logPath, row + Environment.NewLine);
                var line = new StringBuilder("byzpath    ");
                for (int x = 0; x < md.width; x++)
                {
                    int w = DungeonBuilder.EdgeType(md, x, y, 3);
                    line.Append((w == 3 ? "?" : w == 2 ? "D" : w == 0 ? " " : "|")
                        + (md.Byte2(x, y) != 0 ? "e" : ".") + " ");
                }
                File.AppendAllText(logPath, line + Environment.NewLine);
            }
            // a flood from each start, to show where a player gets to
            foreach (var origin in new[] { new Vector2Int(6, 9), new Vector2Int(7, 5),
                                                      new Vector2Int(6, 5) })
            {
                var seen = new HashSet<int>();
                var queue = new Queue<Vector2Int>();
                queue.Enqueue(origin);
                // Cells are keyed as y * 100 + x, so 6,4 is 406; a key is unique only while the
                // map is under 100 cells wide.
                seen.Add(origin.y * 100 + origin.x);
                // Side 0 moves to y - 1, side 1 to x + 1, side 2 to y + 1 and side 3 to x - 1,
                // matching the side numbers passed to EdgeType.
                int[] dx = { 0, 1, 0, -1 }, dy = { -1, 0, 1, 0 };
                while (queue.Count > 0)
                {
                    var c = queue.Dequeue();
                    for (int side = 0; side < 4; side++)
                    {
                        // Only the edge on the current cell's side is checked, not the matching
                        // edge stored on the neighbour.
                        if (DungeonBuilder.EdgeType(md, c.x, c.y, side) == 1) continue;
                        int nx = c.x + dx[side], ny = c.y + dy[side];
                        if (nx < 0 || ny < 0 || nx >= md.width || ny >= md.height) continue;
                        // HashSet.Add returns false for a key already present, so each cell is
                        // queued once and the flood ends.
                        if (!seen.Add(ny * 100 + nx)) continue;
                        queue.Enqueue(new Vector2Int(nx, ny));
                    }
                }
                // The count includes the start itself, so it is at least 1.
                File.AppendAllText(logPath, "byzpath from " + origin.x + "," + origin.y
                    + " reaches " + seen.Count + " cells; includes 6,4: "
                    + seen.Contains(4 * 100 + 6) + " 6,6: " + seen.Contains(6 * 100 + 6)
                    + " 7,3: " + seen.Contains(3 * 100 + 7) + " 6,9: " + seen.Contains(9 * 100 + 6)
                    + Environment.NewLine);
            }
            // and the shortest way from each start to 6,4 or 6,6
            foreach (var origin in new[] { new Vector2Int(9, 13), new Vector2Int(7, 11),
                                                      new Vector2Int(7, 5) })
            {
                var prev = new Dictionary<int, int>();
                var queue = new Queue<Vector2Int>();
                queue.Enqueue(origin);
                // The start's predecessor is -1, which ends the walk back along the path.
                prev[origin.y * 100 + origin.x] = -1;
                int[] dx = { 0, 1, 0, -1 }, dy = { -1, 0, 1, 0 };
                int reached = -1;
                // The inner break leaves only the side loop; reached >= 0 then stops the outer
                // loop.
                while (queue.Count > 0 && reached < 0)
                {
                    var c = queue.Dequeue();
                    for (int side = 0; side < 4; side++)
                    {
                        if (DungeonBuilder.EdgeType(md, c.x, c.y, side) == 1) continue;
                        int nx = c.x + dx[side], ny = c.y + dy[side];
                        if (nx < 0 || ny < 0 || nx >= md.width || ny >= md.height
                            || prev.ContainsKey(ny * 100 + nx)) continue;
                        prev[ny * 100 + nx] = c.y * 100 + c.x;
                        queue.Enqueue(new Vector2Int(nx, ny));
                        // The target is checked when a cell is queued, not when it is taken off
                        // the queue.
                        if (nx == 6 && (ny == 4 || ny == 6)) { reached = ny * 100 + nx; break; }
                    }
                }
                var path = new List<string>();
                // Walks back through prev from the target, inserting at the front so the path
                // reads from the start. Key 406 gives "6,4" (key % 100 is x, key / 100 is y). If
                // the target is never reached, reached stays -1 and the logged path is empty.
                for (int key = reached; key >= 0; key = prev[key])
                    path.Insert(0, (key % 100) + "," + (key / 100));
                File.AppendAllText(logPath, "byzpath way from " + origin.x + "," + origin.y
                    + ": " + string.Join(" -> ", path.ToArray()) + Environment.NewLine);
            }
            // Makes this a coroutine that finishes at once, without waiting.
            yield break;
        }

        // walk the tunnel for real from the landing spot
        IEnumerator ByzWalk(string logPath)
        {
            state = State.Explore;
            SetPaused(false);
            ApplySave(JsonUtility.FromJson<SaveData>(
                File.ReadAllText("E:/Unity/DragonWars/Tour/saves/base.json")));
            yield return new WaitForSecondsRealtime(3f);
            AbortScript();
            state = State.Explore;
            vm.SetFlag(36, 153, false);
            vm.SetFlag(109, 153, false);
            vm.SetFlag(110, 153, false);
            vm.SetFlag(33, 153, false);
            vm.SetFlag(34, 153, false);
            int m = Array.FindIndex(file.maps, m2 => m2.id == 105);
            vm.LoadMap(35);
            LoadMap(m, 10, 6);
            yield return new WaitForSecondsRealtime(3f);
            AbortScript();
            state = State.Explore;
            tourHideHud = false;
            Pose(10, 6, 2);
            yield return new WaitForSecondsRealtime(1f);
            int[] dirs = { 2, 3, 2, 3, 3, 3, 0, 0 };
            for (int s = 0; s < dirs.Length; s++)
            {
                Step(dirs[s]);
                yield return new WaitForSecondsRealtime(1.1f);
                // A random fight met on the way is ended by force. A script that starts afterwards
                // is closed, and state is forced back to Explore so the walk can go on.
                if (state == State.Combat)
                {
                    File.AppendAllText(logPath, "byzwalk random fight at " + gx + "," + gy
                        + " (cleared)" + Environment.NewLine);
                    foreach (Monster foe in foes) foe.hp = 0;
                    Victory();
                    yield return new WaitForSecondsRealtime(1.5f);
                    if (state == State.Script && sh != null) FinishScript();
                    state = State.Explore;
                }
                File.AppendAllText(logPath, "byzwalk step " + s + " now " + gx + "," + gy
                    + " dir " + dir + " state " + state + " hallOn " + hallOn
                    + " light " + (ambushLight != null
                        ? ambushLight.intensity.ToString("0.00") : "-") + Environment.NewLine);
                // The walk stops at the step where the hall starts, before that step's shot.
                if (hallOn) break;
                if (s == 2 || s == 5 || s == 6)
                    yield return ShotTo("E:/Unity/DragonWars/Tour/walk_" + s + ".png");
            }
            yield return new WaitForSecondsRealtime(2f);
            yield return ShotTo("E:/Unity/DragonWars/Tour/walk_end.png");
        }

        // the ridge: its cinematic, then the waves, fought down or fled
        IEnumerator ByzRidge(string logPath)
        {
            state = State.Explore;
            SetPaused(false);
            ApplySave(JsonUtility.FromJson<SaveData>(
                File.ReadAllText("E:/Unity/DragonWars/Tour/saves/base.json")));
            yield return new WaitForSecondsRealtime(3f);
            AbortScript();
            state = State.Explore;
            int m = Array.FindIndex(file.maps, mm => mm.id == 99);
            vm.LoadMap(29);
            LoadMap(m, 2, 6);
            vm.SetFlag(36, 153, true);
            vm.SetFlag(33, 153, false);
            vm.SetFlag(34, 153, false);
            yield return new WaitForSecondsRealtime(3f);
            AbortScript();
            state = State.Explore;
            Pose(2, 6, 1);
            yield return new WaitForSecondsRealtime(1.5f);
            Step(1);
            // Up to 40 cinematic shots 0.6 s apart; as in the tunnel, at least three are taken.
            for (int k = 0; k < 40; k++)
            {
                yield return new WaitForSecondsRealtime(0.6f);
                File.AppendAllText(logPath, "byzridge cine " + k + " hallOn " + hallOn
                    + " kind " + hallKind + " hallCine " + hallCine + " state " + state
                    + Environment.NewLine);
                yield return ShotTo("E:/Unity/DragonWars/Tour/ridge_cine_" + (k < 10 ? "0" : "") + k + ".png");
                if (!hallCine && k > 1) break;
            }
            yield return new WaitForSecondsRealtime(1.5f);
            yield return ShotTo("E:/Unity/DragonWars/Tour/ridge_hold.png");
            foreach (KeyValuePair<string, Speaker> speaker in hallSpeakers)
                File.WriteAllBytes("E:/Unity/DragonWars/Tour/ridge_portrait_" + speaker.Key + ".png",
                                   speaker.Value.art.EncodeToPNG());

            // When TourFlag contains "flee", the first fight is fled instead of fought.
            bool fleeing = File.ReadAllText(TourFlag).Contains("flee");
            int wave = 0;
            // Each pass handles one state, and the loop ends after 60 passes or six waves.
            for (int k = 0; k < 60 && wave < 6; k++)
            {
                if (state == State.Script && sh != null)
                {
                    if (sh.Pending == -1)
                    {
                        yield return new WaitForSecondsRealtime(0.5f);
                    }
                    else
                    {
                        if (sh.Pending == 1)
                        {
                            sh.KeyAnswer = 141;
                            sh.Release();
                        }
                        else if (sh.Pending == 2)
                        {
                            sh.YesAnswer = true;
                            sh.Release();
                        }
                        else if (sh.Pending == 0 && sh.Finished)
                        {
                            FinishScript();
                        }
                        // Every pass that found a prompt or a finished script waits 0.7 s before
                        // checking again.
                        yield return new WaitForSecondsRealtime(0.7f);
                    }
                }
                else if (state == State.Combat && fleeing)
                {
                    // Waits three seconds into the fight, then calls Flee every half second until
                    // combat ends, at most 30 tries.
                    yield return new WaitForSecondsRealtime(3f);
                    for (int fl = 0; fl < 30 && state == State.Combat; fl++)
                    {
                        Flee();
                        yield return new WaitForSecondsRealtime(0.5f);
                    }
                    // the capture that follows the flight
                    for (int fl = 0; fl < 70; fl++)
                    {
                        yield return new WaitForSecondsRealtime(0.7f);
                        File.AppendAllText(logPath, "byzridge capture " + fl + " map " + map.id
                            + " at " + gx + "," + gy + " state " + state + " hallOn " + hallOn
                            + " kind " + hallKind + " cine " + hallCine + " beat " + ridgeBeat
                            + Environment.NewLine);
                        yield return ShotTo("E:/Unity/DragonWars/Tour/capture_" + (fl < 10 ? "0" : "") + fl + ".png");
                        if (state == State.Script && sh != null && !hallCine)
                        {
                            // When the second ridge beat asks for a key, eight extra shots 0.9 s
                            // apart, 7.2 s in all, are taken before it is answered.
                            if (sh.Pending == 1 && ridgeBeat == 2)
                            {
                                for (int a = 0; a < 8; a++)
                                {
                                    yield return new WaitForSecondsRealtime(0.9f);
                                    yield return ShotTo("E:/Unity/DragonWars/Tour/arrive_" + a + ".png");
                                }
                                sh.KeyAnswer = 141;
                                sh.Release();
                            }
                            else if (sh.Pending == 1)
                            {
                                yield return new WaitForSecondsRealtime(2.2f);
                                yield return ShotTo("E:/Unity/DragonWars/Tour/capture_" + (fl < 10 ? "0" : "") + fl + "b.png");
                                sh.KeyAnswer = 141;
                                sh.Release();
                            }
                            else if (sh.Pending == 2)
                            {
                                sh.YesAnswer = true;
                                sh.Release();
                            }
                            else if (sh.Pending == 0 && sh.Finished)
                            {
                                FinishScript();
                            }
                        }
                        // Stops once the party is on map 106 with no hall showing and at least
                        // seven frames taken (fl > 5).
                        if (map.id == 106 && !hallOn && fl > 5) break;
                    }
                    // After a flight the wave loop is always left, so no waves are counted.
                    break;
                }
                else if (state == State.Combat)
                {
                    // Each foe name is followed by ", ", trailing one included; armyWaves is
                    // logged as 0 when it is null.
                    string names = "";
                    foreach (Monster foe in foes) names += foe.type.name + ", ";
                    File.AppendAllText(logPath, "byzridge wave " + wave + ": " + names + "behind "
                        + (armyWaves != null ? armyWaves.Count : 0) + Environment.NewLine);
                    yield return ShotTo("E:/Unity/DragonWars/Tour/ridge_wave" + wave + "_a.png");
                    // Only the first wave is filmed walking in: 14 frames 0.45 s apart, logging
                    // camera and foe positions relative to pitOrigin to one decimal.
                    if (wave == 0)
                    {
                        // the first wave walking in onto the stage
                        for (int fl = 0; fl < 14; fl++)
                        {
                            yield return new WaitForSecondsRealtime(0.45f);
                            string places = "";
                            foreach (FoeActor actor in actors)
                                places += (actor.transform.position - pitOrigin).ToString("0.0") + " ";
                            File.AppendAllText(logPath, "walkin " + fl + " cam "
                                + (cam.transform.position - pitOrigin).ToString("0.0")
                                + " foes " + places + Environment.NewLine);
                            yield return ShotTo("E:/Unity/DragonWars/Tour/walkin_" + (fl < 10 ? "0" : "") + fl + ".png");
                        }
                    }
                    yield return new WaitForSecondsRealtime(1f);
                    yield return ShotTo("E:/Unity/DragonWars/Tour/ridge_wave" + wave + "_b.png");
                    // Here all the actors lunge at once, unlike the one-by-one lunges in the
                    // tunnel fight.
                    foreach (FoeActor actor in actors) actor.Lunge();
                    yield return new WaitForSecondsRealtime(0.9f);
                    foreach (Monster foe in foes) foe.hp = 0;
                    Victory();
                    // wave counts only the fights ended here; six of them end the loop.
                    wave++;
                    yield return new WaitForSecondsRealtime(1.2f);
                }
                else
                {
                    // Back in Explore with no hall showing means the ridge sequence is over; any
                    // other state just waits.
                    if (state == State.Explore && !hallOn) break;
                    yield return new WaitForSecondsRealtime(0.5f);
                }
            }
            yield return new WaitForSecondsRealtime(2f);
            yield return ShotTo("E:/Unity/DragonWars/Tour/ridge_end.png");
            // The end line adds flags 33 and 34, which were cleared at the start.
            File.AppendAllText(logPath, "byzridge end: state " + state + " map " + map.id
                + " pos " + gx + "," + gy + " hallOn " + hallOn
                + " flags33/34 " + vm.GetFlag(33, 153) + "/" + vm.GetFlag(34, 153)
                + Environment.NewLine);
        }

        // the edges and events around the breach on the ridge map
        IEnumerator ByzCrack(string logPath)
        {
            int m = Array.FindIndex(file.maps, m2 => m2.id == 99);
            MapData md = file.maps[m];
            for (int y = 4; y <= 8; y++)
            {
                var row = new StringBuilder("byzcrack row " + y + ": ");
                for (int x = 0; x <= 5; x++)
                    row.Append(x + ":" + DungeonBuilder.EdgeType(md, x, y, 0)
                        + DungeonBuilder.EdgeType(md, x, y, 1)
                        + DungeonBuilder.EdgeType(md, x, y, 2)
                        + DungeonBuilder.EdgeType(md, x, y, 3)
                        + " ev" + md.Byte2(x, y) + "  ");
                File.AppendAllText(logPath, row + Environment.NewLine);
            }
            File.AppendAllText(logPath, "byzcrack look " + DungeonBuilder.LookFor(99)
                + Environment.NewLine);
            yield break;
        }

        /// <summary>
        /// Lands on the ridge map at 2,8 and poses at three cells, turning to face 1 at the last.
        /// It logs the crack light's intensity and takes a shot at each.
        /// </summary>
        IEnumerator ByzCrackView(string logPath)
        {
            state = State.Explore;
            SetPaused(false);
            ApplySave(JsonUtility.FromJson<SaveData>(
                File.ReadAllText("E:/Unity/DragonWars/Tour/saves/base.json")));
            yield return new WaitForSecondsRealtime(3f);
            AbortScript();
            state = State.Explore;
            int m = Array.FindIndex(file.maps, m2 => m2.id == 99);
            // Here the flags are set before either LoadMap call.
            vm.SetFlag(36, 153, true);
            vm.SetFlag(33, 153, false);
            vm.SetFlag(34, 153, false);
            vm.LoadMap(29);
            LoadMap(m, 2, 8);
            yield return new WaitForSecondsRealtime(3f);
            AbortScript();
            state = State.Explore;
            tourHideHud = false;
            foreach (var cell in new[] { (2, 8, 0, "a"), (2, 7, 0, "b"), (2, 6, 1, "c") })
            {
                Pose(cell.Item1, cell.Item2, cell.Item3);
                yield return new WaitForSecondsRealtime(1.6f);
                File.AppendAllText(logPath, "byzcrackview " + cell.Item4 + " at " + gx + "," + gy
                    + " light " + (crackLight != null
                        ? crackLight.intensity.ToString("0.00") : "-") + Environment.NewLine);
                yield return ShotTo("E:/Unity/DragonWars/Tour/crack_" + cell.Item4 + ".png");
            }
        }

        /// <summary>
        /// Reports six flags under 153 in the order 36/109/35/110/33/34; flag 35 is read even
        /// though no sequence here sets it.
        /// </summary>
        string ByzFlags()
        {
            return "flags 36/109/35/110/33/34 = " + vm.GetFlag(36, 153) + "/" + vm.GetFlag(109, 153)
                + "/" + vm.GetFlag(35, 153) + "/" + vm.GetFlag(110, 153)
                + "/" + vm.GetFlag(33, 153) + "/" + vm.GetFlag(34, 153);
        }
    }
}
