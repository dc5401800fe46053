/*
 * Coroutines on the partial Game behaviour that drive the game unattended: they restore a saved
 * JSON state, load maps, pose the party, take screenshots through ShotTo and append findings to
 * text logs. Each one starts the same way: force Explore, unpause, apply a save, wait three real
 * seconds, abort any running script and force Explore again. After every LoadMap they wait and
 * repeat the abort-and-Explore step, because the map's own arrival script could otherwise hold the
 * state. They share the game's fields: state, tourHideHud, map, places, probe, gx/gy and the vm
 * registers. The audits check sign plates against their cell and ceiling, list door and fall
 * events, stage fights and replay arrival scripts, and write every result to a file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using DragonWars.Vm;
using UnityEngine;

namespace DragonWars
{
    /// <summary>
    /// Manages game state, map loading, rendering, and interactions.
    /// </summary>
    public partial class Game : MonoBehaviour
    {
        /// <summary>
        /// Checks every sign board on every map for plates that reach outside their cell or above
        /// the ceiling, then photographs readable signs; the log is appended to through the local L
        /// delegate, one line per call.
        /// </summary>
        private System.Collections.IEnumerator SignAudit(string logPath)
        {
            this.state = DragonWars.Game.State.Explore;
            this.SetPaused(false);
            // The save is read from disk and applied before the first real-time wait, so the scene
            // has three seconds to settle before the first abort; WaitForSecondsRealtime ignores
            // Time.timeScale.
            ApplySave(JsonUtility.FromJson<SaveData>(File.ReadAllText(@"E:\Unity\DragonWars\Tour\saves\base.json")));
            yield return new WaitForSecondsRealtime(3f);
            this.AbortScript();
            // State is set to Explore again after AbortScript, so the steps below start from
            // Explore whatever the aborted script left.
            state = DragonWars.Game.State.Explore;
            this.tourHideHud = true;
            Directory.CreateDirectory(@"E:\Unity\DragonWars\Tour\signs");
            Action<string> L = delegate(string t)
            {
                File.AppendAllText(logPath, t + Environment.NewLine);
            };
            // FindIndex returns the array index of the map whose id is 74, because LoadMap takes
            // an index into file.maps and not an id.
            int m74 = Array.FindIndex(file.maps, (MapData m) => m.id == 74);
            LoadMap(m74, -1, -1);
            yield return new WaitForSecondsRealtime(1.5f);
            AbortScript();
            state = DragonWars.Game.State.Explore;
            tourHideHud = true;
            L("holes on 74: " + holeCells.Count + " places on 74: " + places.Count);
            // up to three holes, each viewed from the first clear direction, looking at it
            int holeN = 0;
            foreach (int c in holeCells)
            {
                // holeCells holds flat cell indexes of the form y * width + x; with width 32, c =
                // 70 gives hx = 6 and hy = 2.
                int hx = c % map.width, hy = c / map.width;
                for (int d = 0; d < 4; d++)
                {
                    // The camera cell is the hole minus (Dx[d], Dy[d]); directions that leave the
                    // grid or are Blocked are skipped, and the first usable one is shot.
                    int ox = hx - Dx[d], oy = hy - Dy[d];
                    if (ox < 0 || oy < 0 || ox >= map.width || oy >= map.height || Blocked(ox, oy, d))
                    {
                        continue;
                    }
                    Pose(ox, oy, d);
                    yield return new WaitForSecondsRealtime(0.6f);
                    yield return ShotTo(@"E:\Unity\DragonWars\Tour\signs\hole_" + hx + "_" + hy + ".png");
                    // The count rises only after a shot, so holes with no usable direction do not
                    // use up any of the three screenshots.
                    holeN++;
                    break;
                }
                // Checked after the direction loop, so at most three hole screenshots are taken
                // even when the map has more holes.
                if (holeN >= 3)
                {
                    break;
                }
            }
            foreach (MapData m in file.maps)
            {
                // IndexOf recovers the position of m so LoadMap gets an index; this assumes each
                // MapData object appears once in the array.
                int mi = Array.IndexOf(file.maps, m);
                LoadMap(mi, -1, -1);
                yield return new WaitForSecondsRealtime(0.7f);
                AbortScript();
                state = DragonWars.Game.State.Explore;
                tourHideHud = true;
                // Indoor maps get a ceiling height of 2.5, and others get 1000, which effectively
                // turns the above-ceiling test off outdoors.
                float ceilTop = DungeonBuilder.Indoor(m.id) ? 2.5f : 1000f;
                int stickN = 0, nBoards = 0;
                foreach (Place pl in new List<Place>(places))
                {
                    if (pl.root == null)
                    {
                        continue;
                    }
                    TextMesh[] ts = pl.root.GetComponentsInChildren<TextMesh>(true);
                    foreach (TextMesh tm in ts)
                    {
                        // Only text meshes that have a child transform named Plate with a
                        // MeshRenderer count as boards; the renderer found first on this line is
                        // not used by the checks.
                        MeshRenderer mr = tm.GetComponentInChildren<MeshRenderer>(true);
                        Transform plate = tm.transform.Find("Plate");
                        MeshRenderer pr = plate != null ? plate.GetComponent<MeshRenderer>() : null;
                        if (pr == null)
                        {
                            continue;
                        }
                        nBoards++;
                        // The plate's world-space renderer bounds are compared with the centre of
                        // the place's cell.
                        Bounds b = pr.bounds;
                        Vector3 cellC = DungeonBuilder.CellCenter(pl.x, pl.y);
                        float half = 1.05f;
                        // A plate counts as sideways when its bounds go more than 1.05 from the
                        // cell centre in x, or more than 1.95 (1.05 plus 0.90) in z; for example,
                        // a plate reaching x = centre + 1.10 is flagged.
                        bool side = b.min.x < cellC.x - half || b.max.x > cellC.x + half
                            || b.min.z < cellC.z - half - 0.90f || b.max.z > cellC.z + half + 0.90f;
                        // The 0.01 margin means that indoors a top of 2.52 is flagged, while a top
                        // of 2.505 passes.
                        bool above = b.max.y > ceilTop + 0.01f;
                        if (side || above)
                        {
                            stickN++;
                            // Newlines in the sign text are flattened so each finding stays on one
                            // log line, and the offsets are printed relative to the cell centre
                            // with two decimals.
                            L("OUT m" + m.id + " " + pl.x + "," + pl.y + " '" + tm.text.Replace("\n", " ") + "' "
                                + (side ? "sideways[dx " + (b.min.x - cellC.x).ToString("0.00") + ".." + (b.max.x - cellC.x).ToString("0.00")
                                + " dz " + (b.min.z - cellC.z).ToString("0.00") + ".." + (b.max.z - cellC.z).ToString("0.00")
                                + " kind " + pl.kind + " rot " + tm.transform.eulerAngles.y.ToString("0") + "] " : "")
                                + (above ? "above-ceiling top=" + b.max.y.ToString("0.00") : ""));
                        }
                    }
                }
                // One summary line per map, written even when the map has no boards (0 checked, 0
                // out).
                L("boards m" + m.id + ": " + nBoards + " checked, " + stickN + " out");
                // shot every readable sign, reading spot facing it
                List<Place> all = new List<Place>(places);
                foreach (Place pl in all)
                {
                    // Only places of kind 1, and kind 6 with sub 1, are treated as readable signs
                    // here.
                    if (pl.kind != 1 && !(pl.kind == 6 && pl.sub == 1))
                    {
                        continue;
                    }
                    if (pl.root == null)
                    {
                        continue;
                    }
                    // approach from in front of the plate
                    Vector3 toward = -pl.root.transform.forward;
                    // The loop keeps the direction whose (Dx[d], -Dy[d]) gives the largest dot
                    // product with the reversed plate forward; bestDot starts at -9, so any larger
                    // product replaces it, and on a tie the lower d wins because the test is
                    // strict.
                    int bestD = 0;
                    float bestDot = -9;
                    for (int d = 0; d < 4; d++)
                    {
                        float dot = toward.x * Dx[d] + toward.z * (-Dy[d]);
                        if (dot > bestDot)
                        {
                            bestDot = dot;
                            bestD = d;
                        }
                    }
                    // The preferred camera spot is one step back from the sign along the chosen
                    // direction; if that cell is off the grid or Blocked, the party stands on the
                    // sign's own cell facing the same way.
                    int x1 = pl.x - Dx[bestD], y1 = pl.y - Dy[bestD];
                    if (x1 >= 0 && y1 >= 0 && x1 < map.width && y1 < map.height && !Blocked(x1, y1, bestD))
                    {
                        Pose(x1, y1, bestD);
                    }
                    else
                    {
                        Pose(pl.x, pl.y, bestD);
                    }
                    // A short real-time pause lets the new pose render before the label is logged
                    // and the screenshot is taken.
                    yield return new WaitForSecondsRealtime(0.35f);
                    L("m" + m.id + " " + pl.x + "," + pl.y + " '" + pl.label + "'");
                    yield return ShotTo(@"E:\Unity\DragonWars\Tour\signs\m" + m.id + "_" + pl.x + "_" + pl.y + ".png");
                }
            }
        }
        /// <summary>
        /// Writes the door info of every kind 1 place on every map to passages.txt,
        /// and every event cell that mentions a fall or teleports to falls.txt.
        /// </summary>
        private System.Collections.IEnumerator PassageAudit(string logPath)
        {
            // Same reset sequence as the other audits; this one keeps the HUD flag as it is,
            // because it takes no screenshots.
            this.state = DragonWars.Game.State.Explore;
            this.SetPaused(false);
            this.ApplySave(JsonUtility.FromJson<SaveData>(File.ReadAllText(@"E:\Unity\DragonWars\Tour\saves\base.json")));
            yield return new WaitForSecondsRealtime(3f);
            this.AbortScript();
            state = DragonWars.Game.State.Explore;
            // Collects one line per kind 1 place across all maps; the file is written once, after
            // the whole first pass.
            StringBuilder all = new StringBuilder();
            foreach (MapData m in file.maps)
            {
                int mi = System.Array.IndexOf(file.maps, m);
                this.LoadMap(mi, -1, -1);
                // One frame is enough here, because only data is read and nothing is photographed.
                yield return null;
                this.AbortScript();
                state = DragonWars.Game.State.Explore;
                foreach (var pl in places)
                {
                    if (pl.kind != 1)
                    {
                        continue;
                    }
                    // DoorInfo is cleared before each ClassifyEvent call, so a place whose
                    // classification writes nothing logs an empty door field instead of the
                    // previous place's text.
                    probe.DoorInfo = "";
                    // ClassifyEvent is given the map id minus 70, the same offset the other audits
                    // pass.
                    ClassifyEvent(pl.ev, pl.x, pl.y, m.id - 70);
                    all.Append("map " + m.id + " " + pl.x + "," + pl.y + " ev " + pl.ev + " label '" + pl.label + "' said '" + (pl.said ?? "").Replace("\n", " ") + "' door: " + probe.DoorInfo + Environment.NewLine);
                }
            }
            File.WriteAllText(@"E:\Unity\DragonWars\Tour\passages.txt", all.ToString());
            // every fall-through event, with where it drops to
            StringBuilder falls = new StringBuilder();
            // The pattern is case-insensitive and matches word fragments: "trap ?door" matches
            // both "trapdoor" and "trap door", and "gives? way" matches "give way" and "gives
            // way"; "collaps" covers "collapse" and "collapsed".
            var death = new Regex("fall|floor|plung|trap ?door|gives? way|collaps|swallow|chute|hole|drop", RegexOptions.IgnoreCase);
            // The second pass reloads every map, because it walks each map's grid and not the
            // places list.
            foreach (MapData m in file.maps)
            {
                int mi = System.Array.IndexOf(file.maps, m);
                this.LoadMap(mi, -1, -1);
                yield return null;
                this.AbortScript();
                state = DragonWars.Game.State.Explore;
                for (int y = 0; y < map.height; y++)
                {
                    for (int x = 0; x < map.width; x++)
                    {
                        // Cells whose Byte2 value is 0 are skipped; every other value is
                        // classified as an event number.
                        int e = map.Byte2(x, y);
                        if (e == 0)
                        {
                            continue;
                        }
                        probe.DoorInfo = "";
                        // The Place returned by ClassifyEvent provides the text said and the
                        // label, and FindCell looks up a transfer for the same map id and event.
                        Place pl = ClassifyEvent(e, x, y, m.id - 70);
                        Transfer tf = FindCell(m.id, e);
                        string t = (pl.said ?? "").Replace("\n", " ");
                        // A cell is kept if its text matches the pattern or its transfer kind is
                        // "teleport"; a cell with no transfer and no matching text is skipped.
                        if ((!death.IsMatch(t) && (tf == null || tf.kind != "teleport")))
                        {
                            continue;
                        }
                        // The said text is cut to its first 90 characters, and a missing transfer
                        // is logged as "-".
                        falls.Append("map " + m.id + " " + x + "," + y + " ev " + e + " kind " + pl.kind + " label '" + pl.label + "' transfer " + (tf == null ? "-" : tf.kind + "->" + tf.to) + " said '" + (t.Length > 90 ? t.Substring(0, 90) : t) + "'" + Environment.NewLine);
                    }
                }
            }
            File.WriteAllText(@"E:\Unity\DragonWars\Tour\falls.txt", falls.ToString());
        }
        /// <summary>
        /// Loads a fixed list of maps and spots and takes a screenshot of each.
        /// </summary>
        private System.Collections.IEnumerator Showcase(string logPath)
        {
            // Same reset sequence; the HUD is hidden below so the screenshots show only the scene.
            this.state = DragonWars.Game.State.Explore;
            this.SetPaused(false);
            this.ApplySave(JsonUtility.FromJson<SaveData>(File.ReadAllText(@"E:\Unity\DragonWars\Tour\saves\base.json")));
            yield return new WaitForSecondsRealtime(3f);
            this.AbortScript();
            state = DragonWars.Game.State.Explore;
            tourHideHud = true;
            Directory.CreateDirectory(@"E:\Unity\DragonWars\Tour\show");
            int n = 0;
            // Each tuple gives a map id, a cell and a facing; a cell of -1, -1 means LoadMap
            // places the party itself and no Pose follows.
            foreach ((int id, int mx, int my, int facing) st in new[] { (71, -1, -1, 0), (71, 12, 3, 1), (71, 29, 6, 0), (70, -1, -1, 0), (72, -1, -1, 0), (73, -1, -1, 0), (74, -1, -1, 0), (93, -1, -1, 0), (84, -1, -1, 0), (102, -1, -1, 0), (85, -1, -1, 0), (86, -1, -1, 0), (88, -1, -1, 0), (79, 6, 15, 0), (79, 6, 12, 0), (105, -1, -1, 0), (99, -1, -1, 0), (97, -1, -1, 0) })
            {
                // Ids that are not in file.maps are skipped, and the shot counter does not advance
                // for them.
                int idx = Array.FindIndex(file.maps, m => m.id == st.id);
                if (idx < 0)
                {
                    continue;
                }
                this.LoadMap(idx, st.mx, st.my);
                // The longer 2.2 second wait gives each freshly loaded map time to build before
                // its script is aborted.
                yield return new WaitForSecondsRealtime(2.2f);
                this.AbortScript();
                state = DragonWars.Game.State.Explore;
                tourHideHud = true;
                if (st.mx >= 0)
                {
                    Pose(st.mx, st.my, st.facing);
                }
                yield return new WaitForSecondsRealtime(0.8f);
                // The logged position comes from gx and gy after posing, so it shows where the
                // party actually stands and not the requested cell.
                File.AppendAllText(logPath, "shot " + n + " map " + map.id + " at " + gx + "," + gy + Environment.NewLine);
                // The counter is zero-padded to two digits: the fourth shot (n = 3) of map 71 is
                // named s03_m71.png.
                yield return ShotTo(@"E:\Unity\DragonWars\Tour\show\s" + n.ToString("00") + "_m" + st.id + ".png");
                n++;
            }
        }
        /// <summary>
        /// Stages fights with groups of small, middle and large monsters on three maps and takes a screenshot of each.
        /// </summary>
        private System.Collections.IEnumerator CrowdView(string logPath)
        {
            this.state = DragonWars.Game.State.Explore;
            this.SetPaused(false);
            this.ApplySave(JsonUtility.FromJson<SaveData>(File.ReadAllText(@"E:\Unity\DragonWars\Tour\saves\base.json")));
            yield return new WaitForSecondsRealtime(3f);
            this.AbortScript();
            state = DragonWars.Game.State.Explore;
            tourHideHud = false; // keep the band and the window visible
            Action<string> L = delegate(string t)
            {
                File.AppendAllText(logPath, t + Environment.NewLine);
            };
            // pick the largest monster, a middle one and the first surface one
            MonsterType big = null;
            foreach (MonsterType t2 in Bestiary.Surface)
            {
                // The null check seeds big with the first surface monster, so the underworld loop
                // always has a size to compare against.
                if (big == null || t2.size > big.size)
                {
                    big = t2;
                }
            }
            foreach (MonsterType u in Bestiary.Underworld)
            {
                if (u.size > big.size)
                {
                    big = u;
                }
            }
            // The middle pick is the surface entry at index Length / 2; with nine surface monsters
            // that is index 4.
            MonsterType mid = Bestiary.Surface[Bestiary.Surface.Length / 2];
            MonsterType small = Bestiary.Surface[0];
            L("big " + big.name + " size " + big.size + "; mid " + mid.name + " " + mid.size + "; small " + small.name + " " + small.size);
            int n = 0;
            // The loop variable is named mid_ so it does not clash with the middle monster
            // variable mid.
            foreach (int mid_ in new[] { 71, 76, 84 })
            {
                this.LoadMap(Array.FindIndex(file.maps, m => m.id == mid_), -1, -1);
                yield return new WaitForSecondsRealtime(1.5f);
                this.AbortScript();
                state = DragonWars.Game.State.Explore;
                foreach (MonsterType[] set in new[]
                {
                    new[] { small, small },
                    new[] { mid, mid, mid },
                    new[] { big, big },
                    new[] { big, big, big },
                    new[] { big, small, mid }
                })
                {
                    // forcedFoes is set before StartCombat, so each staged fight uses exactly this
                    // group.
                    forcedFoes = new List<MonsterType>(set);
                    StartCombat();
                    yield return new WaitForSecondsRealtime(1.2f);
                    // The log puts the number of foes actually placed next to the number asked
                    // for, together with stageCapacity, which shows whether a group was cut down
                    // to fit the stage.
                    L("map " + mid_ + " cell " + gx + "," + gy + " capacity " + stageCapacity + " foes " + foes.Count + " (" + set.Length + " asked) first " + set[0].name);
                    // n is post-incremented inside the file name, so the first shot on map 71 with
                    // two small monsters is crowd_0_m71_2 followed by that monster's name, with
                    // spaces replaced by underscores.
                    yield return ShotTo(@"E:\Unity\DragonWars\Tour\crowd_" + (n++) + "_m" + mid_ + "_" + set.Length + set[0].name.Replace(' ', '_') + ".png");
                    // The fight is torn down by hand: foes and actors are cleared and state goes
                    // back to Explore, so the next set starts on an empty stage on the same map.
                    foes.Clear();
                    ClearActors();
                    state = DragonWars.Game.State.Explore;
                    yield return new WaitForSecondsRealtime(0.3f);
                }
            }
        }
        /// <summary>
        /// Finds the first cell that starts a scripted fight, lets the fight run with auto-fight,
        /// and reports whether an empty script box shows after the battle.
        /// </summary>
        private System.Collections.IEnumerator FightEnd(string logPath)
        {
            // Same reset sequence; the HUD stays visible so an empty script box after the battle
            // would show in the screenshot.
            this.state = DragonWars.Game.State.Explore;
            this.SetPaused(false);
            this.ApplySave(JsonUtility.FromJson<SaveData>(File.ReadAllText(@"E:\Unity\DragonWars\Tour\saves\base.json")));
            yield return new WaitForSecondsRealtime(3f);
            this.AbortScript();
            state = DragonWars.Game.State.Explore;
            tourHideHud = false;
            Action<string> L = delegate(string t)
            {
                File.AppendAllText(logPath, t + Environment.NewLine);
            };
            // find a cell that starts a fight
            foreach (int mid in new[] { 71, 72, 73, 74, 75, 76, 77 })
            {
                this.LoadMap(Array.FindIndex(file.maps, m => m.id == mid), -1, -1);
                yield return new WaitForSecondsRealtime(1.5f);
                this.AbortScript();
                state = DragonWars.Game.State.Explore;
                // Each event cell of each listed map is classified in turn, and probe.Fight after
                // ClassifyEvent decides whether the cell starts a fight.
                for (int y = 0; y < map.height; y++)
                {
                    for (int x = 0; x < map.width; x++)
                    {
                        int e = map.Byte2(x, y);
                        if (e == 0)
                        {
                            continue;
                        }
                        ClassifyEvent(e, x, y, mid - 70);
                        if (!probe.Fight)
                        {
                            continue;
                        }
                        L("fight cell map " + mid + " " + x + "," + y + " ev " + e);
                        // The party is posed on the fight cell itself facing direction 0 before
                        // arrival is triggered.
                        Pose(x, y, 0);
                        yield return new WaitForSecondsRealtime(0.4f);
                        // fight until it is over (or time runs out)
                        vm.R[62] = 0;
                        OnArrive();
                        float t = 0;
                        float emptySeen = 0;
                        bool sawCombat = false;
                        int frames = 0;
                        // The watch runs for at most 40 seconds of unscaled time, measured by
                        // adding each frame's unscaledDeltaTime to t.
                        while (t < 40f)
                        {
                            t += Time.unscaledDeltaTime;
                            frames++;
                            // Auto-fight is switched on every frame combat is seen, so the battle
                            // resolves without input.
                            if (state == DragonWars.Game.State.Combat)
                            {
                                sawCombat = true;
                                autoFight = true; // the demo presses for us
                            }
                            else if (sawCombat && state == DragonWars.Game.State.Script && sh != null
                                && !ScriptWindowHidden() && sh.Title.Length == 0
                                && sh.Snapshot().Trim().Length == 0)
                            {
                                // empty box after battle
                                emptySeen += Time.unscaledDeltaTime;
                                // Only while the empty box has been seen for less than 0.10 s is a
                                // screenshot taken; the time spent inside ShotTo is not added to t
                                // or emptySeen, because only the per-frame delta is summed.
                                if (emptySeen < 0.10f)
                                {
                                    yield return ShotTo(@"E:\Unity\DragonWars\Tour\fightend_empty.png");
                                }
                            }
                            else if (sawCombat && state == DragonWars.Game.State.Explore)
                            {
                                // Leaving the loop needs both a combat seen earlier and a return
                                // to Explore, so an Explore state before the fight begins does not
                                // end the watch.
                                break;
                            }
                            yield return null;
                        }
                        L("result: sawCombat " + sawCombat + " empty box visible for " + emptySeen.ToString("0.00") + "s, final state " + state);
                        // The coroutine stops after the first fight cell found; later maps and
                        // cells are not examined.
                        yield break;
                    }
                }
            }
            // Reached only when no cell on any of the listed maps set probe.Fight.
            L("no scripted fight cell found");
        }
        /// <summary>
        /// Loads the auto save, walks to the ship and logs the state, reruns the arrival script,
        /// then walks to the ship again, taking screenshots along the way.
        /// </summary>
        private System.Collections.IEnumerator ShipUser(string logPath)
        {
            this.state = DragonWars.Game.State.Explore;
            this.SetPaused(false);
            // This routine starts from the auto save file instead of the base save the other
            // routines use.
            this.ApplySave(JsonUtility.FromJson<SaveData>(File.ReadAllText(@"E:\Unity\DragonWars\Tour\saves\user_auto.json")));
            yield return new WaitForSecondsRealtime(3f);
            this.AbortScript();
            state = DragonWars.Game.State.Explore;
            tourHideHud = false;
            Action<string> L = delegate(string t)
            {
                File.AppendAllText(logPath, t + Environment.NewLine);
            };
            // The full place list is logged before any move, so later lines can be compared with
            // what the loaded map contained.
            L("loaded: map " + map.id + " at " + gx + "," + gy + " dir " + dir + " state " + state + " places " + places.Count);
            foreach (var pl in places)
            {
                L("  place " + pl.x + "," + pl.y + " ev " + pl.ev + " kind " + pl.kind + " '" + pl.label + "'");
            }
            L("R189 " + vm.R[189] + " armed " + vm.R[62] + " cur " + vm.R[63] + " vmmap " + vm.R[2] + " loaded " + vm.R[87] + " scriptsOn " + ScriptsOn);
            // Places are matched by the exact label "Ship"; without one the routine logs that and
            // ends before any walk.
            Place ship = places.Find(q => q.label == "Ship");
            if (ship == null)
            {
                L("NO SHIP PLACE");
                yield break;
            }
            this.WalkTo(ship, false);
            // The walk is polled every 0.3 s for at most 40 rounds (about 12 s), ending early once
            // walkDirs is empty and Moving() is false.
            for (int i = 0; i < 40 && (walkDirs.Count > 0 || Moving()); i++)
            {
                yield return new WaitForSecondsRealtime(0.3f);
            }
            yield return new WaitForSecondsRealtime(1.2f);
            L("after walk: at " + gx + "," + gy + " state " + state + " scriptRunning " + ScriptRunning + " pending " + (pendingTransfer != null));
            // The vm registers and the cell event at the party are logged after the walk, to
            // compare with the values logged right after loading.
            L("after walk: armed " + vm.R[62] + " cur " + vm.R[63] + " vmXY " + vm.R[1] + "," + vm.R[0] + " cellEv " + vm.CellEventAtParty());
            yield return ShotTo(@"E:\Unity\DragonWars\Tour\su_0.png");
            // the player presses talk again onto this cell: arrival replays
            vm.R[62] = 0;
            // Arrival is triggered directly, with no movement, after register 62 has been cleared.
            this.OnArrive();
            yield return new WaitForSecondsRealtime(1.5f);
            L("forced rerun: state " + state + " scriptRunning " + ScriptRunning);
            yield return ShotTo(@"E:\Unity\DragonWars\Tour\su_1.png");
            // second part: simulate hot (as if the script has ended) and walk in
            this.AbortScript();
            state = DragonWars.Game.State.Explore;
            yield return new WaitForSecondsRealtime(0.5f);
            L("phase2 start: state " + state + " armed " + vm.R[62] + " hot " + (hot == null ? "none" : hot.label));
            // hot is logged before and after ComputeHot, so the log shows whether recomputing
            // changes which place is hot.
            this.ComputeHot();
            L("phase2 hot after compute: " + (hot == null ? "none" : hot.label));
            // The ship place is looked up again in the current places list for the second walk.
            Place ship2 = places.Find(q => q.label == "Ship");
            this.WalkTo(ship2, false);
            yield return new WaitForSecondsRealtime(1.5f);
            L("phase2 after WalkTo: state " + state + " scriptRunning " + ScriptRunning);
            yield return ShotTo(@"E:\Unity\DragonWars\Tour\su_2.png");
        }
        /// <summary>
        /// Logs part of map 79's grid, then photographs two sample event cells from
        /// several spots, approaching through a free neighbouring cell.
        /// </summary>
        private System.Collections.IEnumerator CastDemo(string logPath)
        {
            this.state = DragonWars.Game.State.Explore;
            this.SetPaused(false);
            ApplySave(JsonUtility.FromJson<SaveData>(System.IO.File.ReadAllText(@"E:\Unity\DragonWars\Tour\saves\base.json")));
            yield return new WaitForSecondsRealtime(3f);
            this.AbortScript();
            state = DragonWars.Game.State.Explore;
            this.tourHideHud = true;
            // Loads map 79 with the party placed at cell 6,15.
            this.LoadMap(System.Array.FindIndex(file.maps, m => m.id == 79), 6, 15);
            yield return new WaitForSecondsRealtime(2.5f);
            this.AbortScript();
            state = DragonWars.Game.State.Explore;
            this.tourHideHud = true;
            int shot = 0;
            // dump rows 11 to 15 of the grid
            for (int y = 11; y <= 15; y++)
            {
                StringBuilder sb = new StringBuilder("row " + y + ": ");
                // For columns 0 to 9 of each row, the log shows NorthWall, WestWall and Byte2 for
                // that cell.
                for (int x = 0; x <= 9; x++)
                {
                    sb.Append("(" + x + " N" + map.NorthWall(x, y) + " W" + map.WestWall(x, y) + " e" + map.Byte2(x, y) + ") ");
                }
                File.AppendAllText(logPath, sb + Environment.NewLine);
            }
            // two sample event cells; find an open edge to a free neighbouring cell
            foreach ((int x, int y, string kind) ev in new[] { (2, 14, "spy"), (7, 12, "eng") })
            {
                int dir = -1;
                for (int d = 0; d < 5; d++)
                {
                    // For the spy cell, d = 0 tries direction 3 first and d = 1..4 then tries
                    // 0..3, so 3 is tested twice; for other kinds d = 0 is skipped and only 0..3
                    // are tried.
                    int dd = d == 0 ? (ev.kind == "spy" ? 3 : -1) : d - 1;
                    if (dd < 0)
                    {
                        continue;
                    }
                    // Only edges whose EdgeType is 0 are tried as a way to the neighbour.
                    if (DungeonBuilder.EdgeType(map, ev.x, ev.y, dd) != 0)
                    {
                        continue;
                    }
                    // Direction 0 is y - 1, 1 is x + 1, 2 is y + 1 and 3 is x - 1; the neighbour
                    // must lie on the grid and have a Byte2 value of 0.
                    int ox = ev.x + (dd == 1 ? 1 : dd == 3 ? -1 : 0), oy = ev.y + (dd == 2 ? 1 : dd == 0 ? -1 : 0);
                    if (ox >= 0 && oy >= 0 && ox < map.width && oy < map.height && map.Byte2(ox, oy) == 0)
                    {
                        dir = dd;
                        break;
                    }
                }
                // When no direction was found, dir stays -1 and dx, dy are both 0; no approach
                // poses are added then, and only the eng branch can still add a pose.
                int dx = dir == 1 ? 1 : dir == 3 ? -1 : 0, dy = dir == 2 ? 1 : dir == 0 ? -1 : 0;
                File.AppendAllText(logPath, ev.kind + " event cell " + ev.x + "," + ev.y + " neighbour dir " + dir + Environment.NewLine);
                var poses = new List<(int x, int y, int f)>();
                if (dir >= 0)
                {
                    // The approach poses run toward the free neighbour through the event cell: for
                    // eng at 7,12 with dir 1 they are 5,12, 6,12 and 7,12 facing 1, plus 9,12
                    // facing 3 from the far side.
                    poses.Add((ev.x - 2 * dx, ev.y - 2 * dy, dir));
                    poses.Add((ev.x - dx, ev.y - dy, dir));
                    poses.Add((ev.x, ev.y, dir));
                    if (ev.kind != "spy")
                    {
                        // (dir + 2) & 3 turns the facing around: 0 becomes 2, 1 becomes 3, and 3
                        // becomes 1.
                        poses.Add((ev.x + 2 * dx, ev.y + 2 * dy, (dir + 2) & 3));
                    }
                }
                if (ev.kind == "eng")
                {
                    // also from the cell itself, facing the first edge of type 1 or 3
                    for (int d = 0; d < 4; d++)
                    {
                        int t = DungeonBuilder.EdgeType(map, ev.x, ev.y, d);
                        // The loop stops at the first edge of type 1 or 3, so the eng cell gets at
                        // most one extra pose from inside it.
                        if (t == 1 || t == 3)
                        {
                            poses.Add((ev.x, ev.y, d));
                            break;
                        }
                    }
                }
                foreach (var p in poses)
                {
                    // Poses that fall off the grid, such as two cells back near an edge, are
                    // skipped without a screenshot, but the shot counter does not advance for
                    // them.
                    if (p.x < 0 || p.y < 0 || p.x >= map.width || p.y >= map.height)
                    {
                        continue;
                    }
                    Pose(p.x, p.y, p.f);
                    yield return new WaitForSecondsRealtime(0.9f);
                    yield return ShotTo(@"E:\Unity\DragonWars\Tour\cast_" + ev.kind + "_" + (shot++) + ".png");
                    // Standing on the spy cell, three more shots are taken 0.6 s apart and named
                    // cast_idle_0 to cast_idle_2.
                    if (ev.kind == "spy" && p.x == ev.x && p.y == ev.y)
                    {
                        for (int i = 0; i < 3; i++)
                        {
                            yield return new WaitForSecondsRealtime(0.6f);
                            yield return ShotTo(@"E:\Unity\DragonWars\Tour\cast_idle_" + i + ".png");
                        }
                    }
                    // The pose is logged after its screenshots, so each "shot from" line follows
                    // the files it describes.
                    File.AppendAllText(logPath, "  shot from " + p.x + "," + p.y + " facing " + p.f + Environment.NewLine);
                }
            }
        }
    }
}
