/*
 * Drives scripted camera tours that apply a save or load a map, pose the party, photograph the
 * result to PNG files and append progress lines to a log. Each coroutine repeats one settle
 * pattern: load, wait in real time, then AbortScript and force State.Explore so any script started
 * by the load is cancelled before posing. AssetsTour frames furniture through AssetStop, builds a
 * temporary chest row and shoots the chart. The council tours set VM flags, load paired VM and
 * scene maps, and get through engine prompts with ByzAnswer, which reads the speaker window
 * through Snap. assetShot numbers the asset shots, and CouncilDoorForceShut is a static switch
 * that ByzDoor raises around its first five shots.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using DragonWars.Vm;
using UnityEngine;
using UnityEngine.Rendering;


namespace DragonWars
{
    public partial class Game : MonoBehaviour
    {
        /// <summary>
        /// Static, so it is shared by every Game instance; it is set true only inside ByzDoor and
        /// cleared before that method's open-door shots.
        /// </summary>
        static bool CouncilDoorForceShut;
        /// <summary>
        /// Running counter for asset file names: AssetsTour resets it to 0 and each shot
        /// post-increments it, formatted "00", so 3 becomes "03" and the files sort in shooting
        /// order.
        /// </summary>
        int assetShot;

        // one photograph per thing the game knows how to draw as furniture
        IEnumerator AssetStop(string label, int mapId, int x, int y, string[] names,
                              float dist, float height, string logPath)
        {
            // FindIndex gives -1 for an unknown map id, which logs a line and ends this stop
            // without a shot; the rest of the tour goes on.
            int mi = Array.FindIndex(file.maps, m => m.id == mapId);
            if (mi < 0) { File.AppendAllText(logPath, "ASSET " + label + ": no map " + mapId + Environment.NewLine); yield break; }
            // Loads only when a different map, or none, is current, so consecutive stops on the
            // same map skip the 1.5 s settle.
            if (map == null || map.id != mapId) { LoadMap(mi, x, y); yield return new WaitForSecondsRealtime(1.5f); }
            // Cancels any script the load started and drops beat and film state, so the pose and
            // camera below start from plain exploring.
            AbortScript();
            state = State.Explore;
            beatOpenFlag = false;
            if (filmOn) FilmEnd();
            Pose(x, y, 0);
            tourHideHud = true;
            yield return new WaitForSecondsRealtime(0.4f);
            Vector3 c = DungeonBuilder.CellCenter(x, y);
            // nearest thing with the name, not "contains"
            Transform best = null;
            float bd = 1e9f;
            foreach (Transform t in FindObjectsOfType<Transform>())
            {
                // Inactive objects are skipped, so hidden copies of a prop cannot win the distance
                // test.
                if (!t.gameObject.activeInHierarchy) continue;
                bool hit = false;
                // A name matches when it equals an entry or starts with it, so "flower" accepts
                // "flower_03" but not "red_flower".
                foreach (string n in names) if (t.name == n || t.name.StartsWith(n)) hit = true;
                if (!hit) continue;
                // Squared distance is enough because it is only compared. The strict less-than
                // keeps the first object found when two are equally near.
                float d2 = (t.position - c).sqrMagnitude;
                if (d2 < bd) { bd = d2; best = t; }
            }
            // When no object matches, a line listing the names joined by "/" is logged and the
            // stop ends.
            if (best == null)
            {
                File.AppendAllText(logPath, "ASSET " + label + ": nothing named " + string.Join("/", names)
                    + " near " + x + "," + y + Environment.NewLine); yield break;
            }
            Vector3 tp = best.position;
            // The camera sits on the side of the target that faces the cell centre, with the
            // offset flattened to the ground. Below 0.1 units apart (sqrMagnitude 0.01) there is
            // no usable direction, so Vector3.back is used instead of normalizing a near-zero
            // vector.
            Vector3 dirToTarget = (c - tp); dirToTarget.y = 0f;
            if (dirToTarget.sqrMagnitude < 0.01f) dirToTarget = Vector3.back;
            dirToTarget.Normalize();
            // Example: target at (10,0,4), cell centre at (10,0,0), dist 3.5, height 1.4. The
            // direction is (0,0,-1), the camera goes to (10,1.4,0.5), and it looks at (10,0.84,4),
            // because 0.6 × 1.4 = 0.84 is above the 0.4 floor.
            Vector3 pos = tp + dirToTarget * dist + Vector3.up * height;
            Vector3 look = tp + Vector3.up * Mathf.Max(0.4f, height * 0.6f);
            Quaternion rot = Quaternion.LookRotation(look - pos);
            float yf = rot.eulerAngles.y;
            // Movement targets and the camera transform get the same values so they agree during
            // the settle wait.
            targetPos = pos; targetYaw = yf; yaw = yf;
            cam.transform.position = pos; cam.transform.rotation = rot;
            yield return new WaitForSecondsRealtime(1.2f);
            targetPos = pos;                          // hold it still across the shutter
            cam.transform.position = pos; cam.transform.rotation = rot;
            yield return ShotTo(@"E:/Unity/DragonWars/Tour/assets_" + (assetShot++).ToString("00") + "_" + label + ".png");
            // The log records which object was actually chosen and where it stood, since the match
            // was by prefix.
            File.AppendAllText(logPath, "ASSET " + label + " shot of " + best.name + " at " + tp.ToString("0.0") + Environment.NewLine);
        }

        /// <summary>
        /// Every asset, once.
        /// </summary>
        IEnumerator AssetsTour(string logPath)
        {
            // Resets numbering so each run rewrites the same asset file names from 00.
            assetShot = 0;
            state = State.Explore;
            SetPaused(false);
            // Starts from save slot 2. A missing or unreadable file makes ReadAllText throw, which
            // ends the coroutine.
            ApplySave(JsonUtility.FromJson<SaveData>(File.ReadAllText(SavePath(2))));
            yield return new WaitForSecondsRealtime(2.0f);
            AbortScript(); state = State.Explore;

            // Every beat id goes into beatsSeen before the first map load.
            foreach (Beat b in Beats) beatsSeen.Add(b.id);
            beatOpenFlag = false;
            // oi is kept and reused near the end to return to the same map for the chart.
            int oi = Array.FindIndex(file.maps, m => m.id == 70);
            LoadMap(oi, 20, 20);
            yield return new WaitForSecondsRealtime(1.5f);
            AbortScript(); state = State.Explore;
            beatOpenFlag = false;
            if (filmOn) FilmEnd();
            // The rocks stop defaults to cell 20,20 unless the scan below finds a better cell.
            int rx = 20, ry = 20;
            bool gotR = false;
            // Scans row by row for the first cell whose Byte1 bits 4–6 equal 2 and whose Byte2 is
            // 0. For example, Byte1 0x25 gives (0x25 >> 4) & 7 = 2. The !gotR in both loop
            // conditions ends both loops at the first hit.
            for (int y = 0; y < map.height && !gotR; y++)
                for (int x = 0; x < map.width && !gotR; x++)
                    if ((map.Byte1(x, y) >> 4 & 7) == 2 && map.Byte2(x, y) == 0) { rx = x; ry = y; gotR = true; }
            // Map 70 is already loaded here, so AssetStop skips reloading for the three outdoor
            // stops. The first town stop loads map 78 and the later town stops reuse it.
            yield return AssetStop("spruce", 70, 20, 20, new[] { "spruce_02" }, 7.0f, 1.8f, logPath);
            yield return AssetStop("flowers", 70, 20, 20, new[] { "flower" }, 2.5f, 1.0f, logPath);
            yield return AssetStop("rocks", 70, rx, ry,
                new[] { "standard_rock", "tiny_rock" }, 5.0f, 1.6f, logPath);
            // the town
            yield return AssetStop("town_barrels", 78, 5, 5, new[] { "barrel_01" }, 3.5f, 1.4f, logPath);
            yield return AssetStop("town_vases", 78, 5, 5, new[] { "vase_", "clay_pot" }, 2.5f, 1.2f, logPath);
            yield return AssetStop("town_crates", 78, 5, 5, new[] { "wooden_box_01", "crate_0" }, 3.0f, 1.3f, logPath);
            yield return AssetStop("town_cart", 78, 5, 5, new[] { "handcart" }, 5.0f, 1.6f, logPath);
            // the five chests in a row, in front of the party
            {
                // Looks up the static non-public Scenery.Chest by reflection and calls it as
                // (Transform, index). If no such method exists, chestProto is null and Invoke
                // throws.
                var chestProto = typeof(Scenery).GetMethod("Chest",
                    System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
                Transform root = new GameObject("AssetChests").transform;
                // The row is laid out from the camera's current heading, flattened to the ground.
                // right = up × forward is the ground direction across the view.
                Vector3 fwd = cam.transform.forward; fwd.y = 0f; fwd.Normalize();
                Vector3 right = Vector3.Cross(Vector3.up, fwd);
                // gx,gy is the party's current cell, left by the last town stop.
                Vector3 c = DungeonBuilder.CellCenter(gx, gy); c.y = 0f;
                for (int i = 0; i < 5; i++)
                {
                    var row = new GameObject("chest" + i).transform;
                    row.SetParent(root, false);
                    // The chests stand 3.2 ahead, 0.9 apart. i = 0 sits at -1.8, i = 2 is centred
                    // and i = 4 is at +1.8; each is turned to face back toward the camera.
                    row.position = c + fwd * 3.2f + right * (-1.8f + i * 0.9f);
                    row.rotation = Quaternion.LookRotation(-fwd);
                    chestProto.Invoke(null, new object[] { row, i });
                }
                // The camera is 1.5 up and 0.3 behind the cell centre, looking at the middle of
                // the row 0.3 above the ground.
                Vector3 pos = c + Vector3.up * 1.5f - fwd * 0.3f;
                Vector3 look = c + fwd * 3.2f + Vector3.up * 0.3f;
                targetPos = pos;
                cam.transform.position = pos; cam.transform.rotation = Quaternion.LookRotation(look - pos);
                targetYaw = yaw = cam.transform.eulerAngles.y;
                yield return new WaitForSecondsRealtime(1.2f);
                cam.transform.position = pos; cam.transform.rotation = Quaternion.LookRotation(look - pos);
                yield return ShotTo(@"E:/Unity/DragonWars/Tour/assets_" + (assetShot++).ToString("00") + "_chests.png");
                File.AppendAllText(logPath, "ASSET chests shot (five frames: old, old, old, stone, gold)" + Environment.NewLine);
                // Destroying the temporary root also removes the five child rows and what Chest
                // built under them.
                Destroy(root.gameObject);
            }

            int mi2 = Array.FindIndex(file.maps, m => m.id == 86);
            LoadMap(mi2, 5, 8);
            yield return new WaitForSecondsRealtime(1.5f);
            AbortScript(); state = State.Explore;
            beatOpenFlag = false;
            if (filmOn) FilmEnd();
            tourHideHud = true;
            // the blacksmith's own props - if they are not here the pack is missing
            {
                // GameObject.Find matches only active objects with this exact name. When it finds
                // none, the forge is logged as absent and the tour continues.
                GameObject sp = GameObject.Find("Smith props");
                if (sp == null)
                    File.AppendAllText(logPath, "ASSET forge: no Smith props (pack missing?)" + Environment.NewLine);
                else
                {
                    Vector3 look = sp.transform.position + Vector3.up * 0.7f;
                    for (int vi = 0; vi < 2; vi++)
                    {
                        // There are two views. vi 0 stands 1.9 in front and 1.25 up and looks at
                        // 0.7 above the props. vi 1 is closer, 1.0 in front, 1.0 up and 0.3 to the
                        // right, and looks 0.3 to the left at 0.5 up, so the two views cross.
                        Vector3 pos = sp.transform.position + sp.transform.forward * (vi == 0 ? 1.9f : 1.0f)
                                    + Vector3.up * (vi == 0 ? 1.25f : 1.0f) + sp.transform.right * (vi == 0 ? 0f : 0.3f);
                        Quaternion rot = Quaternion.LookRotation((vi == 0 ? look : sp.transform.position + Vector3.up * 0.5f + sp.transform.right * -0.3f) - pos);
                        targetPos = pos;
                        cam.transform.position = pos; cam.transform.rotation = rot;
                        targetYaw = yaw = rot.eulerAngles.y;
                        yield return new WaitForSecondsRealtime(1.2f);
                        cam.transform.position = pos; cam.transform.rotation = rot;
                        yield return ShotTo(@"E:/Unity/DragonWars/Tour/assets_" + (assetShot++).ToString("00")
                            + (vi == 0 ? "_forge" : "_forge_anvil") + ".png");
                    }
                    File.AppendAllText(logPath, "ASSET forge shot" + Environment.NewLine);
                }
            }
            // back to the clearing for the chart
            LoadMap(oi, 20, 20);
            yield return new WaitForSecondsRealtime(1.5f);
            AbortScript(); state = State.Explore;
            beatOpenFlag = false;
            if (filmOn) FilmEnd();
            // The HUD is shown again because the chart shot needs it.
            tourHideHud = false;
            // Every cell of the width × height grid is marked explored before BuildChart, so the
            // chart shows the whole map.
            for (int cx = 0; cx < map.width; cx++) for (int cy = 0; cy < map.height; cy++) explored[cx, cy] = true;
            BuildChart();
            // chartOpen stays true only across the 0.8 s wait and the shot.
            chartOpen = true;
            yield return new WaitForSecondsRealtime(0.8f);
            yield return ShotTo(@"E:/Unity/DragonWars/Tour/assets_" + (assetShot++).ToString("00") + "_chart.png");
            chartOpen = false;
            File.AppendAllText(logPath, "ASSET chart shot" + Environment.NewLine);

            // the battle tracks the picker chooses, and the boss's
            var fights = new List<string>();
            // One entry per call over 10 calls, then a single boss pick.
            for (int i = 0; i < 10; i++) fights.Add(Music.PickFightTrack(false));
            // The boss pick is made while the log line is being built, after the ten ordinary
            // picks.
            File.AppendAllText(logPath, "BATTLE TRACKS: " + string.Join(", ", fights)
                + "; boss: " + Music.PickFightTrack(true) + Environment.NewLine);
        }

        /// <summary>
        /// What the speaker window says right now.
        /// </summary>
        string Snap() { return sh == null ? "" : sh.Snapshot().Replace('\n', '|'); }

        /// <summary>
        /// Answers whatever the engine asks, up to the given number of times: a yes/no by the
        /// given rule, a key prompt with A, anything else with return.
        /// </summary>
        IEnumerator ByzAnswer(string logPath, string tag, Func<string, bool?> yes, int steps)
        {
            for (int i = 0; i < steps; i++)
            {
                // Polls every 0.1 s for up to 4 s, about 40 polls, until the state leaves Script
                // or a prompt is pending.
                for (float w = 0; w < 4f; w += 0.1f)
                    if (state != State.Script || (sh != null && sh.Pending != 0)) break;
                    else yield return new WaitForSecondsRealtime(0.1f);
                // Combat or any state other than Script ends answering. This lets callers see a
                // fight that a reply started.
                if (state == State.Combat) yield break;
                if (state != State.Script || sh == null) yield break;
                // A finished script with nothing pending is closed, and the loop goes on to the
                // next step; that step still counts against the limit.
                if (sh.Pending == 0 && sh.Finished) { FinishScript(); continue; }
                if (sh.Pending == 0) yield break;
                // Pending 0 while the script is unfinished, or -1, means there is nothing this
                // loop answers, so it stops.
                if (sh.Pending == -1) yield break;
                string snap = Snap();
                // While hallOn is true, each prompt is photographed, and the file is numbered by
                // the step index.
                if (hallOn) yield return ShotTo(@"E:/Unity/DragonWars/Tour/hall_dialog_" + i + ".png");
                File.AppendAllText(logPath, tag + " pending " + sh.Pending + " text: " + snap + Environment.NewLine);
                // Pending 2 is the yes/no, decided by the rule from the snapshot text; a null from
                // the rule means yes.
                if (sh.Pending == 2) sh.YesAnswer = yes(snap) ?? true;
                else if (sh.Pending == 3) sh.KeyAnswer = 0xC1;
                else sh.KeyAnswer = 0x8D;
                // Release hands the answer back to the engine, and the 0.6 s pause lets the next
                // prompt appear.
                sh.Release();
                yield return new WaitForSecondsRealtime(0.6f);
            }
        }

        /// <summary>
        /// Runs each spawn cell's event on map 79 from the same save, answers yes to every prompt,
        /// and logs where the party ends up; on map 99 it also tries to walk to 3,6.
        /// </summary>
        IEnumerator ByzRoute(string logPath)
        {
            string tag = "byzroute";
            // three entry cells, each from the same save
            int[][] spawns = { new[] { 6, 6 }, new[] { 13, 11 }, new[] { 9, 8 } };
            foreach (int[] sp in spawns)
            {
            // Each spawn reloads the save, so one run's flags and position never carry into the
            // next.
            state = State.Explore; SetPaused(false); AbortScript();
            ApplySave(JsonUtility.FromJson<SaveData>(File.ReadAllText(@"E:/Unity/DragonWars/Tour/saves/save9.json")));
            yield return new WaitForSecondsRealtime(3.0f);
            AbortScript(); state = State.Explore;
            vm.SetFlag(36, 153, true);
            vm.SetFlag(109, 153, false);
            vm.SetFlag(0x21, 153, false); vm.SetFlag(0x22, 153, false);
            int oi = Array.FindIndex(file.maps, m => m.id == 79);
            // The VM is pointed at its own map 0x09 before the scene loads map id 79; the two
            // numberings differ.
            vm.LoadMap(0x09);
            LoadMap(oi, sp[0], sp[1]);
            yield return new WaitForSecondsRealtime(2.5f);
            AbortScript(); state = State.Explore;
            Pose(sp[0], sp[1], 0);
            // Pose sets the party's position, and SyncToVm gives the VM the same cell and facing
            // before the event slot runs.
            SyncToVm(sp[0], sp[1], 0);
            int ev = map.Byte2(sp[0], sp[1]);
            File.AppendAllText(logPath, tag + " 79 cell " + sp[0] + "," + sp[1] + " ev " + ev + Environment.NewLine);
            // The slot run is the cell's Byte2 event plus one, so ev 4 runs slot 5 and ev 0 runs
            // slot 1.
            int slot = ev + 1;
            StartScript(() => vm.RunSlot(slot));
            yield return ByzAnswer(logPath, tag + " [" + sp[0] + "," + sp[1] + "]", _ => true, 10);
            yield return new WaitForSecondsRealtime(2f);
            File.AppendAllText(logPath, tag + " [" + sp[0] + "," + sp[1] + "] landed: state " + state + " map " + map.id
                + " at " + gx + "," + gy + Environment.NewLine);
            if (map.id == 99)
            {
                // FindPath returns null when no path exists; only the step counts are logged.
                List<int> direct = FindPath(gx, gy, 3, 6);
                List<int> loop = FindPath(gx, gy, 2, 6);
                File.AppendAllText(logPath, tag + "   path to 3,6: " + (direct == null ? "NONE" : direct.Count + " steps")
                    + "  to 2,6: " + (loop == null ? "NONE" : loop.Count + " steps") + Environment.NewLine);
                var crack = places.Find(q => q.x == 3 && q.y == 6);
                // The walk happens only when the place list holds an entry at 3,6 and a path to
                // 3,6 was found.
                if (crack != null && direct != null)
                {
                    WalkTo(crack, false);
                    // A fixed 4 s is allowed for the walk before answering up to eight prompts.
                    yield return new WaitForSecondsRealtime(4f);
                    yield return ByzAnswer(logPath, tag + " crack", _ => true, 8);
                    File.AppendAllText(logPath, tag + "   at crack: state " + state + " map " + map.id
                        + " at " + gx + "," + gy + Environment.NewLine);
                }
            }
            }                                       // foreach spawn
        }

        /// <summary>
        /// The riddle ridge, or the council map at its tunnel or its hall cell as the tour flag says,
        /// set up from the base save with the council flags cleared and written out as the quicksave.
        /// </summary>
        IEnumerator ByzDrop(string logPath)
        {
            state = State.Explore; SetPaused(false);
            ApplySave(JsonUtility.FromJson<SaveData>(File.ReadAllText(@"E:/Unity/DragonWars/Tour/saves/base.json")));
            yield return new WaitForSecondsRealtime(3.0f);
            AbortScript(); state = State.Explore;
            // Clears the council flags before any map load, so the chosen spot starts unvisited.
            vm.SetFlag(0x24, 153, false); vm.SetFlag(109, 153, false); vm.SetFlag(110, 153, false);
            vm.SetFlag(0x23, 153, false);
            vm.SetFlag(0x21, 153, false); vm.SetFlag(0x22, 153, false);
            int oi = Array.FindIndex(file.maps, m => m.id == 105);
            // TourFlag is read twice. "tunnel" picks cell 9,8 facing 3, otherwise 7,4 facing 0;
            // "ridge" overrides both with map 99 at 2,6 facing 1 and sets flag 0x24 back on.
            bool atTunnel = File.ReadAllText(TourFlag).Contains("tunnel");
            int sx = atTunnel ? 9 : 7, sy = atTunnel ? 8 : 4;
            bool atRidge = File.ReadAllText(TourFlag).Contains("ridge");
            if (atRidge)
            {
                vm.SetFlag(0x24, 153, true);
                int ri = Array.FindIndex(file.maps, m => m.id == 99);
                // VM map 29 goes with scene map 99, and VM map 35 with map 105, as in the other
                // council tours.
                vm.LoadMap(29);
                LoadMap(ri, 2, 6);
            }
            else { vm.LoadMap(35); LoadMap(oi, sx, sy); }
            yield return new WaitForSecondsRealtime(3.0f);
            AbortScript(); state = State.Explore;
            if (atRidge) Pose(2, 6, 1);
            else Pose(sx, sy, atTunnel ? 3 : 0);
            yield return new WaitForSecondsRealtime(1f);
            // After a 1 s settle, the captured state overwrites the quicksave file, and the log
            // records the spot and ByzFlags.
            File.WriteAllText(@"E:/Unity/DragonWars/Tour/saves/quicksave.json", JsonUtility.ToJson(Capture()));
            File.AppendAllText(logPath, "byzdrop saved: map " + map.id + " at " + gx + "," + gy + " dir " + dir + " " + ByzFlags() + Environment.NewLine);
        }

        /// <summary>
        /// The council hall from the base save: the entry scene, a photograph per camera cut,
        /// the council's questions, and the fight if one starts.
        /// </summary>
        IEnumerator ByzHall(string logPath)
        {
            state = State.Explore; SetPaused(false);
            ApplySave(JsonUtility.FromJson<SaveData>(File.ReadAllText(@"E:/Unity/DragonWars/Tour/saves/base.json")));
            yield return new WaitForSecondsRealtime(3.0f);
            AbortScript(); state = State.Explore;
            // These are the same flags ByzDrop clears, written in decimal: 36, 35, 33 and 34 are
            // 0x24, 0x23, 0x21 and 0x22.
            vm.SetFlag(36, 153, false); vm.SetFlag(109, 153, false); vm.SetFlag(110, 153, false);
            vm.SetFlag(35, 153, false);
            vm.SetFlag(33, 153, false); vm.SetFlag(34, 153, false);
            int oi = Array.FindIndex(file.maps, m => m.id == 105);
            vm.LoadMap(35);
            LoadMap(oi, 7, 4);
            yield return new WaitForSecondsRealtime(3.0f);
            AbortScript(); state = State.Explore;
            Pose(7, 4, 0);
            yield return new WaitForSecondsRealtime(1f);
            // One Step in direction 0 from the pose at 7,4, followed by photographs while the hall
            // scene plays.
            Step(0);
            // Up to 24 frames 0.55 s apart, stopping once hallCine goes false. The i > 1 test
            // means at least three frames (i = 0, 1, 2) are shot.
            for (int i = 0; i < 24; i++)
            {
                yield return new WaitForSecondsRealtime(0.55f);
                File.AppendAllText(logPath, "byzhall cine " + i + " hallOn " + hallOn + " hallCine " + hallCine
                    + " state " + state + Environment.NewLine);
                // Pads the index to two digits by hand, so 7 becomes "07" and 12 stays "12".
                yield return ShotTo(@"E:/Unity/DragonWars/Tour/hall_cine_" + (i < 10 ? "0" : "") + i + ".png");
                if (!hallCine && i > 1) break;
            }
            yield return new WaitForSecondsRealtime(1.5f);
            yield return ShotTo(@"E:/Unity/DragonWars/Tour/hall_park.png");
            // Clears hallHold and waits one frame before the portraits are written.
            hallHold = false;
            yield return null;
            // Writes each speaker's portrait texture as a PNG named by its key; EncodeToPNG needs
            // a readable texture.
            foreach (var kv in hallSpeakers)
                File.WriteAllBytes(@"E:/Unity/DragonWars/Tour/hall_portrait_" + kv.Key + ".png", kv.Value.art.EncodeToPNG());
            // the reaction positions, framed the way the camera will hold them
            var cuts = new[] {
                ("overview", new Vector3(0f, 3.8f, -13.5f), new Vector3(0f, 3f, 14f), 60f),
                ("table", new Vector3(0f, 2.3f, 9.5f), new Vector3(0f, 1.3f, 16f), 55f),
                ("jordan", new Vector3(0.6f, 1.9f, 12.5f), new Vector3(0f, 1.9f, 17.2f), 42f),
                ("myrilla", new Vector3(1.4f, 1.7f, 13.3f), new Vector3(2.7f, 1.4f, 16.8f), 42f),
                ("dais", new Vector3(0f, 2.8f, 15f), new Vector3(0f, 2.2f, 26f), 62f),
                ("side", new Vector3(-9f, 2.4f, 5f), new Vector3(3f, 2f, 17f), 62f),
                ("torch", new Vector3(-8.8f, 3.4f, 6f), new Vector3(-11.55f, 3.9f, 4f), 40f),
                ("myrilla2", new Vector3(3.5f, 1.9f, 12.2f), new Vector3(2.7f, 1.5f, 16.8f), 38f),
                ("hold", new Vector3(0f, 3f, 6f), new Vector3(0f, 0f, 11.9f), 62f),
                ("wall", new Vector3(5f, 2.6f, 0f), new Vector3(-10f, 3.2f, 10f), 66f),
                ("door", new Vector3(0f, 2.2f, 24f), new Vector3(0f, 3.2f, -10f), 66f),
            };
            hallCine = true; cineRotInit = false;     // adopt, THEN hold
            cineRot = cam.transform.rotation; cineRotInit = true;
            cineFovNow = cam.fieldOfView;
            // No bars, and cineEnding is set while the fixed cuts run.
            arenaBars = 0f; cineEnding = true;
            // Each cut is a name, a camera position, a look point and a field of view. Each is
            // held 1.6 s through CineFor, then shot under its name.
            foreach (var (cname, cpos, clook, cfov) in cuts)
            {
                cineCamPos = cpos; cineCamLook = clook; cineFov = cfov;
                yield return CineFor(1.6f);
                yield return ShotTo(@"E:/Unity/DragonWars/Tour/hall_" + cname + ".png");
            }
            // Turns the cinematic off and returns the camera to targetPos with identity rotation
            // before the questions.
            hallCine = false; cineRotInit = false;
            cam.transform.position = targetPos;       // back to the party
            cam.transform.rotation = Quaternion.identity;
            yield return new WaitForSecondsRealtime(1.0f);
            // Answers no to every yes/no, up to 14 prompts.
            yield return ByzAnswer(logPath, "byzhall", _ => false, 14);
            // Up to 40 frames 0.45 s apart, about 18 s; the loop stops as soon as combat starts.
            for (int i = 0; i < 40 && state != State.Combat; i++)
            {
                yield return new WaitForSecondsRealtime(0.45f);
                File.AppendAllText(logPath, "byzhall threat " + i + " state " + state + " hallCine " + hallCine + " text " + (cineText ?? "-") + Environment.NewLine);
                yield return ShotTo(@"E:/Unity/DragonWars/Tour/hall_threat_" + (i < 10 ? "0" : "") + i + ".png");
            }
            // If a fight began: five rush frames, each actor lunging 0.9 s apart, then every foe's
            // hp is set to 0 and Victory is called.
            if (state == State.Combat)
            {
                for (int i = 0; i < 5; i++)
                {
                    yield return ShotTo(@"E:/Unity/DragonWars/Tour/hall_rush_" + i + ".png");
                    yield return new WaitForSecondsRealtime(0.45f);
                }
                yield return new WaitForSecondsRealtime(1.5f);
                yield return ShotTo(@"E:/Unity/DragonWars/Tour/hall_fight_1.png");
                foreach (FoeActor f in actors)
                {
                    f.Lunge();
                    yield return new WaitForSecondsRealtime(0.9f);
                }
                yield return ShotTo(@"E:/Unity/DragonWars/Tour/hall_fight_2.png");
                foreach (Monster m in foes) m.hp = 0;
                Victory();
                yield return new WaitForSecondsRealtime(1.0f);
            }
            // A second round of answers covers prompts after the fight, or after the threat if no
            // fight started.
            yield return ByzAnswer(logPath, "byzhall", _ => false, 14);
            File.AppendAllText(logPath, "byzhall after: state " + state + " map " + map.id + " pos " + gx + "," + gy
                + " hallOn " + hallOn + " " + ByzFlags() + Environment.NewLine);
        }

        /// <summary>
        /// The council map's inner door: photographed forced shut from five cells, then as the
        /// engine leaves it, with the places the map lists logged.
        /// </summary>
        IEnumerator ByzDoor(string logPath)
        {
            state = State.Explore; SetPaused(false);
            ApplySave(JsonUtility.FromJson<SaveData>(File.ReadAllText(@"E:/Unity/DragonWars/Tour/saves/base.json")));
            yield return new WaitForSecondsRealtime(3.0f);
            AbortScript(); state = State.Explore;
            // Clears only three flags, fewer than ByzHall, before loading VM map 35 with scene map
            // 105 at 9,5.
            vm.SetFlag(36, 153, false); vm.SetFlag(109, 153, false); vm.SetFlag(110, 153, false);
            int oi = Array.FindIndex(file.maps, m => m.id == 105);
            vm.LoadMap(35);
            LoadMap(oi, 9, 5);
            yield return new WaitForSecondsRealtime(3.0f);
            AbortScript(); state = State.Explore;
            tourHideHud = false;
            // force the shut phase first
            CouncilDoorForceShut = true;
            // Each tuple is cell x, cell y, facing and the file suffix; all five shots are taken
            // with the shut switch raised.
            foreach (var (dx, dy, door, name) in new[] {
                    (9, 5, 3, "a"), (8, 5, 3, "b"), (7, 5, 0, "c"),
                    (9, 5, 0, "d"), (9, 4, 3, "e") })
            {
                Pose(dx, dy, door);
                yield return new WaitForSecondsRealtime(1.2f);
                yield return ShotTo(@"E:/Unity/DragonWars/Tour/door_shut_" + name + ".png");
            }
            // From here the engine's own door state is shown; the first open shot is taken after a
            // 1.6 s wait without a new Pose.
            CouncilDoorForceShut = false;
            // now the door as the engine leaves it
            yield return new WaitForSecondsRealtime(1.6f);
            yield return ShotTo(@"E:/Unity/DragonWars/Tour/door_open_c.png");
            Pose(8, 5, 3);
            yield return new WaitForSecondsRealtime(1.2f);
            yield return ShotTo(@"E:/Unity/DragonWars/Tour/door_open_b.png");
            Pose(9, 4, 3);
            yield return new WaitForSecondsRealtime(1.6f);
            yield return ShotTo(@"E:/Unity/DragonWars/Tour/door_open_e.png");
            // Logs every place entry of the map as "x,y kind label", separated by commas.
            File.AppendAllText(logPath, "byzdoor places: " + string.Join(", ",
                places.ConvertAll(q => q.x + "," + q.y + " " + q.kind + " " + q.label).ToArray()) + Environment.NewLine);
        }
    }
}
