/*
 * Drives scripted camera tours of the game for visual checks: most coroutines restore the party
 * from saves/base.json under TourDir, load a map by its id, place the view with Pose, and write
 * PNG frames through ShotTo plus plain-text notes appended to the file at logPath. All waits use
 * WaitForSecondsRealtime, so the pacing holds whatever Time.timeScale is. The setup order repeats:
 * set Explore, wait, then call AbortScript and set Explore again, so any script running after a
 * load is aborted before posing. FaceView and WalkView build small private scenes at y -400 with
 * their own camera and light, HoundView and FoeView force fights, and HealTour and ShopTour answer
 * the pending prompts of sh step by step.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace DragonWars
{
    public partial class Game : MonoBehaviour
    {
        /// <summary>
        /// Rebuilt on each read: persistentDataPath joined with "tour" plus a trailing slash, so
        /// callers append bare names such as "ap_0.png" or "saves/base.json".
        /// </summary>
        static string TourDir { get { return System.IO.Path.Combine(Application.persistentDataPath, "tour") + "/"; } }
        /// <summary>
        /// Set true by ApproachView, FaceView and WalkView, and false by HoundView, FoeView,
        /// NpcView, HealTourOld and ShopTour; NpcDrop leaves it as it was.
        /// </summary>
        bool tourHideHud;

        /// <summary>
        /// Photographs map 79 from a fixed route, then holds one pose while waiting for any of
        /// Scenery.Walker.All to be dead, and shoots the first such carcass from up to four sides.
        /// The map size and every place are logged first, so frames can be matched to tile
        /// coordinates.
        /// </summary>
        IEnumerator ApproachView(string logPath)
        {
            state = State.Explore;
            SetPaused(false);
            // ReadAllText throws if base.json is missing, and the exception ends this coroutine at
            // this point.
            ApplySave(JsonUtility.FromJson<SaveData>(System.IO.File.ReadAllText(TourDir + "saves/base.json")));
            yield return new WaitForSecondsRealtime(3f);
            // The save gets three seconds to settle; AbortScript then drops any running script and
            // state is forced back to Explore.
            AbortScript();
            state = State.Explore;
            tourHideHud = true;
            // Array.FindIndex turns map id 79 into its index in file.maps; LoadMap takes that
            // index plus the starting tile 6,15.
            LoadMap(Array.FindIndex(file.maps, m => m.id == 79), 6, 15);
            yield return new WaitForSecondsRealtime(2f);
            AbortScript(); state = State.Explore; tourHideHud = true;
            System.IO.File.AppendAllText(logPath, "map " + map.id + " " + map.width + "x" + map.height + Environment.NewLine);
            foreach (var p in places)
                System.IO.File.AppendAllText(logPath, "place " + p.x + "," + p.y + " ev " + p.ev + " kind " + p.kind + " '" + p.label + "'" + Environment.NewLine);
            int n = 0;
            // Eight fixed poses as (x, y, facing); tile 2,14 appears twice, with facings 0 and 1.
            // Each pose gets 0.8 s before its frame, and n numbers the files ap_0 to ap_7 in list
            // order.
            foreach (var (x, y, f) in new[] { (6,15,0), (6,12,0), (5,13,0), (7,12,0), (2,14,0), (2,14,1), (2,1,0), (6,1,0) })
            {
                Pose(x, y, f);
                yield return new WaitForSecondsRealtime(.8f);
                yield return ShotTo(TourDir + "ap_" + n++ + ".png");
            }
            // Back to 6,12 with facing 2 and held there; the frames storm_00 to storm_15 follow
            // 1.1 s apart, about 17.6 s after the first second.
            Pose(6, 12, 2);
            yield return new WaitForSecondsRealtime(1f);
            for (int s = 0; s < 16; s++) { yield return new WaitForSecondsRealtime(1.1f); yield return ShotTo(TourDir + "storm_" + s.ToString("00") + ".png"); }
            // Polls at most 30 times, 2 s apart, and leaves as soon as any walker reports Dead;
            // null entries are skipped. If none dies, the loop runs out and the count below logs
            // zero.
            for (int t = 0; t < 30; t++)
            {
                int deadN = 0;
                foreach (var w in Scenery.Walker.All) if (w != null && w.Dead) deadN++;
                if (deadN > 0) break;
                yield return new WaitForSecondsRealtime(2f);
            }
            // Counts again after the wait and keeps the first dead walker in list order; only that
            // walker is photographed.
            int dead = 0; Scenery.Walker first = null;
            foreach (var w in Scenery.Walker.All) if (w != null && w.Dead) { dead++; if (first == null) first = w; }
            System.IO.File.AppendAllText(logPath, "walkers " + Scenery.Walker.All.Count + " dead " + dead + Environment.NewLine);
            if (first != null)
            {
                // the carcass lies where the man stood; look at it from ahead and from the side
                int cx = Mathf.RoundToInt(first.transform.position.x / 2f);
                // World space maps to tiles at 2 units per tile, with tile y growing toward
                // negative z: a walker at (10.4, 0, -23.6) gives cx = round(5.2) = 5 and cy =
                // round(11.8) = 12.
                int cy = Mathf.RoundToInt(-first.transform.position.z / 2f);
                System.IO.File.AppendAllText(logPath, "first dead at " + cx + "," + cy + Environment.NewLine);
                // Four viewpoints as (x, y, facing): one tile past cy, three tiles before it, and
                // one tile to each side of cx, each with a different facing.
                var angles = new[] { (cx, cy + 1, 0), (cx, cy - 3, 2), (cx + 1, cy, 3), (cx - 1, cy, 1) };
                for (int i = 0; i < 4; i++)
                {
                    var (x, y, f) = angles[i];
                    // Off-map viewpoints are skipped without renumbering, so the dead_ files can
                    // have gaps; a carcass on tile x 0 yields no dead_3, because cx-1 is -1.
                    if (x < 0 || y < 0 || x >= map.width || y >= map.height) continue;
                    Pose(x, y, f);
                    yield return new WaitForSecondsRealtime(.8f);
                    yield return ShotTo(TourDir + "dead_" + i + ".png");
                }
            }
        }

        /// <summary>
        /// Makes one close-up portrait frame, face_0.png. The map load only supplies a running
        /// scene; the figure, camera and light are built at (0, -400, 0), apart from the loaded
        /// map.
        /// </summary>
        IEnumerator FaceView(string logPath)
        {
            state = State.Explore;
            SetPaused(false);
            ApplySave(JsonUtility.FromJson<SaveData>(System.IO.File.ReadAllText(TourDir + "saves/base.json")));
            yield return new WaitForSecondsRealtime(3f);
            AbortScript();
            state = State.Explore;
            tourHideHud = true;
            int id = Array.FindIndex(file.maps, m => m.id == 71);
            LoadMap(id, 25, 5);
            yield return new WaitForSecondsRealtime(2f);
            AbortScript();
            state = State.Explore;
            Pose(25, 5, 2);
            tourHideHud = true;
            // one npc, close, looking straight at the camera, far from any party route
            var go = new GameObject("FaceTest").transform;
            var spot = new Vector3(0f, -400f, 0f);
            // Scenery.Person builds the figure under the FaceTest transform with rotation 0.
            // GetComponent returns null when no Folk is present, so faceCamera is only cleared
            // when the component exists.
            var folk = Scenery.Person(go, spot, 0f, 1, Scenery.Role.Merchant, "barkeep").GetComponent<Scenery.Folk>();
            if (folk != null) folk.faceCamera = false;
            // Depth 50 renders this camera after any camera of lower depth, and the solid clear
            // colour gives a plain backdrop.
            var cam = new GameObject("FaceCam").AddComponent<Camera>();
            cam.depth = 50f; cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = new Color(.45f, .4f, .38f);
            // Placed 0.75 units along +z at height 1.52 and aimed at height 1.47, a slight
            // downward look; the 24-degree view and the 20-unit far plane keep the frame tight on
            // the figure.
            cam.transform.position = spot + new Vector3(0f, 1.52f, 0.75f);
            cam.transform.LookAt(spot + new Vector3(0f, 1.47f, 0f));
            cam.fieldOfView = 24f; cam.nearClipPlane = .05f; cam.farClipPlane = 20f;
            var lt = new GameObject("FaceLight").AddComponent<Light>();
            lt.type = LightType.Point; lt.range = 6f; lt.intensity = 1.4f;
            lt.color = new Color(1f, .85f, .65f);
            lt.transform.position = spot + new Vector3(.6f, 2.1f, 1.2f);
            yield return new WaitForSecondsRealtime(1.5f);
            yield return ShotTo(TourDir + "face_0.png");
        }

        /// <summary>
        /// Films four figures side by side on a floor cube at (0, -400, 0) for ten frames, wv_00 to
        /// wv_09, taken 0.13 s apart so consecutive frames follow their walking.
        /// </summary>
        IEnumerator WalkView(string logPath)
        {
            state = State.Explore;
            SetPaused(false);
            ApplySave(JsonUtility.FromJson<SaveData>(System.IO.File.ReadAllText(TourDir + "saves/base.json")));
            yield return new WaitForSecondsRealtime(3f);
            AbortScript();
            state = State.Explore;
            tourHideHud = true;
            int id = Array.FindIndex(file.maps, m => m.id == 71);
            LoadMap(id, 25, 5);
            yield return new WaitForSecondsRealtime(2f);
            AbortScript();
            state = State.Explore;
            Pose(25, 5, 2);
            tourHideHud = true;
            // a small table-top world of their own, far from the real map
            var root = new GameObject("WalkTest").transform;
            var spot = new Vector3(0f, -400f, 0f);
            // Each tuple is (set name, graph number, role), passed straight to Scenery.Person: two
            // "man" and two "thief" figures, each with a different graph number.
            var who = new[] { ("man", 2, Scenery.Role.Peasant), ("man", 5, Scenery.Role.Peasant), ("thief", 3, Scenery.Role.Thief), ("thief", 4, Scenery.Role.Thief) };
            // x runs -2.25, -0.75, 0.75, 2.25 in steps of 1.5, centring the row of four on spot;
            // each figure is turned 90 degrees and set walking with faceCamera off.
            float x = -2.25f;
            foreach (var (set, graph, role) in who)
            {
                var folk = Scenery.Person(root, spot + new Vector3(x, 0f, 0f), 90f, graph, role, set).GetComponent<Scenery.Folk>();
                if (folk != null) { folk.walking = true; folk.faceCamera = false; }
                x += 1.5f;
            }
            // the main camera wins on top of the depth, so turn it off rather than
            // argue with it
            var maincam = Camera.main;
            // Camera.main returns an enabled camera tagged MainCamera, so disabling the old one
            // and tagging WalkCam below lets Camera.main resolve to WalkCam.
            if (maincam != null) maincam.enabled = false;
            var cam = new GameObject("WalkCam").AddComponent<Camera>();
            cam.gameObject.tag = "MainCamera";
            cam.depth = 50f; cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = new Color(.45f, .4f, .38f);
            // 5.5 units out on -z and 1 unit up, aimed at height 0.9 with a 38-degree view, wide
            // enough for the 4.5-unit row.
            cam.transform.position = spot + new Vector3(0f, 1f, -5.5f);
            cam.transform.LookAt(spot + new Vector3(0f, .9f, 0f));
            cam.fieldOfView = 38f; cam.nearClipPlane = .1f; cam.farClipPlane = 30f;
            var lt = new GameObject("WalkLight").AddComponent<Light>();
            // A directional light's position has no effect on its lighting; only the rotation (35
            // degrees down, -30 around y) sets its direction.
            lt.type = LightType.Directional; lt.intensity = 1.1f;
            lt.transform.position = spot;
            lt.transform.rotation = Quaternion.Euler(35f, -30f, 0f);
            // The cube is 0.1 high and centred 0.05 below spot, so its top face lies exactly at
            // spot.y, where the figures stand; 9 by 4 units covers the row.
            var floor = GameObject.CreatePrimitive(PrimitiveType.Cube);
            floor.transform.position = spot + new Vector3(0f, -.05f, 0f);
            floor.transform.localScale = new Vector3(9f, .1f, 4f);
            for (int f = 0; f < 10; f++)
            {
                yield return new WaitForSecondsRealtime(.13f);
                yield return ShotTo(TourDir + "wv_" + f.ToString("00") + ".png");
            }
        }

        /// <summary>
        /// Forces a fight against two "dogs" monsters on map 71 with the HUD shown: four frames of
        /// the opening at 1.2 s spacing, then autoFight is set and up to twelve more frames follow
        /// at 0.9 s.
        /// </summary>
        IEnumerator HoundView(string logPath)
        {
            state = State.Explore;
            SetPaused(false);
            ApplySave(JsonUtility.FromJson<SaveData>(System.IO.File.ReadAllText(TourDir + "saves/base.json")));
            yield return new WaitForSecondsRealtime(3f);
            AbortScript();
            state = State.Explore;
            tourHideHud = false;
            // Resolved before the map load; the same MonsterType object fills both slots of
            // forcedFoes, which is set just before StartCombat.
            var dogs = Bestiary.ForText("dogs");
            int id = Array.FindIndex(file.maps, m => m.id == 71);
            LoadMap(id, 25, 5);
            yield return new WaitForSecondsRealtime(2f);
            AbortScript();
            state = State.Explore;
            Pose(25, 5, 2);
            forcedFoes = new List<MonsterType> { dogs, dogs };
            StartCombat();
            for (int i = 0; i < 4; i++)
            {
                yield return new WaitForSecondsRealtime(1.2f);
                yield return ShotTo(TourDir + "hound_a" + i + ".png");
            }
            autoFight = true;
            for (int i = 0; i < 12; i++)
            {
                yield return new WaitForSecondsRealtime(.9f);
                yield return ShotTo(TourDir + "hound_b" + i.ToString("00") + ".png");
                // The state is checked after the shot, so the frame in which combat ended is still
                // saved; at most hound_b00 to hound_b11 are written.
                if (state != State.Combat) break;
            }
        }

        /// <summary>
        /// Makes a quicksave instead of frames: base save, then map 71 at 25,5 with facing 2 and a
        /// one-second wait. Capture() is then serialized to saves/quicksave.json, replacing any
        /// earlier file, and the map id and gx,gy are logged.
        /// </summary>
        IEnumerator NpcDrop(string logPath)
        {
            state = State.Explore;
            SetPaused(false);
            ApplySave(JsonUtility.FromJson<SaveData>(System.IO.File.ReadAllText(TourDir + "saves/base.json")));
            yield return new WaitForSecondsRealtime(3f);
            AbortScript();
            state = State.Explore;
            int id = Array.FindIndex(file.maps, m => m.id == 71);
            LoadMap(id, 25, 5);
            yield return new WaitForSecondsRealtime(3f);
            AbortScript();
            state = State.Explore;
            Pose(25, 5, 2);
            yield return new WaitForSecondsRealtime(1f);
            System.IO.File.WriteAllText(TourDir + "saves/quicksave.json", JsonUtility.ToJson(Capture()));
            System.IO.File.AppendAllText(logPath, "npcdrop saved: map " + map.id + " at " + gx + "," + gy + Environment.NewLine);
        }

        /// <summary>
        /// Starts one fight per entry in the foe list, each with three copies of the resolved type,
        /// and grabs a frame four seconds in. A name that Bestiary.ForText cannot resolve is logged
        /// and skipped before any map load.
        /// </summary>
        IEnumerator FoeView(string logPath)
        {
            state = State.Explore;
            SetPaused(false);
            ApplySave(JsonUtility.FromJson<SaveData>(System.IO.File.ReadAllText(TourDir + "saves/base.json")));
            yield return new WaitForSecondsRealtime(3f);
            AbortScript();
            state = State.Explore;
            tourHideHud = false;
            // The list holds "drunk" three times, so the same fight is staged three times, each
            // over a fresh load of map 71.
            foreach (string foe in new[] { "drunk", "drunk", "drunk" })
            {
                var mt = Bestiary.ForText(foe);
                if (mt == null) { System.IO.File.AppendAllText(logPath, "no foe for " + foe + Environment.NewLine); continue; }
                int id = Array.FindIndex(file.maps, m => m.id == 71);
                LoadMap(id, 25, 5);
                yield return new WaitForSecondsRealtime(2f);
                AbortScript();
                state = State.Explore;
                Pose(25, 5, 2);
                forcedFoes = new List<MonsterType> { mt, mt, mt };
                StartCombat();
                yield return new WaitForSecondsRealtime(4f);
                // Time.frameCount in the name keeps the three passes from overwriting each other
                // even though foe is the same; a space in a name becomes an underscore.
                yield return ShotTo(TourDir + "foe_" + foe.Replace(' ', '_') + "_" + Time.frameCount + ".png");
                // The fight is not played out: state is forced to Explore and foes emptied before
                // the next pass reloads the map.
                state = State.Explore; foes.Clear();
            }
        }

        /// <summary>
        /// Runs several NPC checks in sequence: on map 71, nearby figures are set walking and
        /// filmed and a Gap value is logged for each NpcHuman; map 72 gets close shots. Then maps
        /// 71, 72, 76, 78 and 80 each get a log of places, blend shapes and materials, plus four
        /// frames around each place of kind 2 or 4.
        /// </summary>
        IEnumerator NpcView(string logPath)
        {
            state = State.Explore;
            SetPaused(false);
            ApplySave(JsonUtility.FromJson<SaveData>(System.IO.File.ReadAllText(TourDir + "saves/base.json")));
            yield return new WaitForSecondsRealtime(3f);
            AbortScript();
            state = State.Explore;
            tourHideHud = false;
            int street = Array.FindIndex(file.maps, m => m.id == 71);
            LoadMap(street, 19, 7);
            yield return new WaitForSecondsRealtime(3f);
            AbortScript();
            state = State.Explore;
            tourHideHud = false;
            Pose(19, 7, 0);
            yield return new WaitForSecondsRealtime(.8f);
            // the pass is around the camera only, so let the faces walk
            foreach (var folk in UnityEngine.Object.FindObjectsOfType<Scenery.Folk>())
                if ((folk.transform.position - Camera.main.transform.position).sqrMagnitude < 36f)
                {
                    // Only Folk within 6 units of the main camera (squared distance under 36) are
                    // changed; figures farther away keep their state.
                    folk.walking = true;
                    folk.faceCamera = false;
                }
            // The label is the grandparent object's name, so each NpcHuman must sit two levels
            // below another object, or the parent access fails.
            foreach (var npc in UnityEngine.Object.FindObjectsOfType<NpcHuman>())
                System.IO.File.AppendAllText(logPath, "gap walking " + npc.transform.parent.parent.name + ": " + npc.Gap() + Environment.NewLine);
            // Eight frames 0.11 s apart, walk_0 to walk_7.
            for (int f = 0; f < 8; f++)
            {
                yield return new WaitForSecondsRealtime(0.11f);
                yield return ShotTo(TourDir + "walk_" + f + ".png");
            }
            int tav = Array.FindIndex(file.maps, m => m.id == 72);
            LoadMap(tav, 10, 14);
            yield return new WaitForSecondsRealtime(3f);
            AbortScript();
            state = State.Explore;
            // DebugHold is static on NpcHuman and nothing here resets it, so it stays set for the
            // map loop below and afterwards.
            NpcHuman.DebugHold = true;
            // Two facings on the same tile, with the frames named close_0 and close_3 after the
            // facing.
            foreach (int d in new[] { 0, 3 })
            {
                Pose(10, 14, d);
                yield return new WaitForSecondsRealtime(1.2f);
                yield return ShotTo(TourDir + "close_" + d + ".png");
            }
            int seen = 0;
            // Ids missing from file.maps are skipped; each map found is entered at tile 1,1 and
            // given three seconds to settle.
            foreach (int id in new[] { 71, 72, 76, 78, 80 })
            {
                int i = Array.FindIndex(file.maps, m => m.id == id);
                if (i < 0) continue;
                LoadMap(i, 1, 1);
                yield return new WaitForSecondsRealtime(3f);
                AbortScript();
                state = State.Explore;
                // what are these figures made of?
                System.IO.File.AppendAllText(logPath, "map " + id + " places: " + string.Join(", ", places.ConvertAll(q => q.x + "," + q.y + " " + q.kind + " " + q.label)) + Environment.NewLine);
                // FindObjectsOfType returns every active SkinnedMeshRenderer in the loaded scenes;
                // blend shape names are listed only for meshes that have some, capped at the first
                // 60.
                foreach (var skin in UnityEngine.Object.FindObjectsOfType<SkinnedMeshRenderer>())
                {
                    if (skin.sharedMesh != null && skin.sharedMesh.blendShapeCount > 0)
                        System.IO.File.AppendAllText(logPath, "blend " + skin.name + " " + skin.sharedMesh.blendShapeCount + ": " + string.Join(",", System.Linq.Enumerable.Select(System.Linq.Enumerable.Range(0, Math.Min(60, skin.sharedMesh.blendShapeCount)), j => skin.sharedMesh.GetBlendShapeName(j))) + Environment.NewLine);
                    if (seen > 3) break;
                    {
                        // One line per shared material: its name, the shader name and whether that
                        // shader is supported, the main texture's name and width or NULL, and the
                        // colour; an empty slot logs "null". Unity objects test false when missing
                        // or destroyed, which the m ? and mainTexture ? checks rely on.
                        foreach (var m in skin.sharedMaterials)
                            System.IO.File.AppendAllText(logPath, "mat " + skin.name + " | " + (m ? m.name + " shader=" + m.shader.name + " sup=" + m.shader.isSupported + " tex=" + (m.mainTexture ? m.mainTexture.name + " " + m.mainTexture.width : "NULL") + " col=" + m.color : "null") + Environment.NewLine);
                    }
                }
                foreach (var p in places)
                {
                    if (p.kind != 2 && p.kind != 4) continue;
                    // Offsets as (dx, dy, facing), one tile on each side of the place, each with a
                    // different facing; the frames are named tour_id_x_y_facing.
                    var spots = new[] { (0, 1, 0), (0, -1, 2), (-1, 0, 1), (1, 0, 3) };
                    for (int k = 0; k < spots.Length; k++)
                    {
                        var (dx, dy, f) = spots[k];
                        Pose(p.x + dx, p.y + dy, f);
                        yield return new WaitForSecondsRealtime(.9f);
                        yield return ShotTo(TourDir + "tour_" + id + "_" + p.x + "_" + p.y + "_" + f + ".png");
                    }
                }
            }
        }

        /// <summary>
        /// Runs HealTourOld to completion as a nested coroutine.
        /// </summary>
        IEnumerator HealTour(string logPath)
        {
            yield return HealTourOld(logPath);
        }
        /// <summary>
        /// Visits the healer on map 71 (the first place of kind 2 and sub 1) with a wounded party
        /// holding 500 gold. It answers up to nine script prompts, and for each one it logs the
        /// state, the pending kind and the screen text and saves a frame.
        /// </summary>
        IEnumerator HealTourOld(string logPath)
        {
            foreach (int id in new[] { 71 })
            {
                int i = Array.FindIndex(file.maps, m => m.id == id);
                if (i < 0) continue;
                // Unpauses and closes the sheet and places panels before the load, so the walk
                // below starts from plain exploration.
                state = State.Explore; SetPaused(false); sheetOpen = false; placesOpen = false;
                LoadMap(i, -1, -1);
                yield return new WaitForSecondsRealtime(1.2f);
                Place healer = null;
                foreach (var p in places)
                    if (p.kind == 2 && p.sub == 1) { healer = p; break; }
                // A map without such a place is logged and the loop moves on to the next id.
                if (healer == null) { System.IO.File.AppendAllText(logPath, "map " + id + ": no healer" + Environment.NewLine); continue; }
                tourHideHud = false;
                gold = 500;
                // Each member drops to a quarter of max health and stun by integer division, never
                // below 1: a max of 30 gives 7, and a max of 3 gives 0, which is raised to 1.
                foreach (var h in party) { h.health = Mathf.Max(1, h.maxHealth / 4); h.stun = Mathf.Max(1, h.maxStun / 4); }
                System.IO.File.AppendAllText(logPath, "map " + id + " healer '" + healer.label + "' ev " + healer.ev +
                    " hp before " + party[0].health + "/" + party[0].maxHealth + " gold " + gold + Environment.NewLine);
                Pose(healer.x, healer.y, 0);
                yield return new WaitForSecondsRealtime(.4f);
                WalkTo(healer, false);
                for (int step = 0; step < 9; step++)
                {
                    // Polls every 0.1 s for up to 4 s (40 polls) and stops early once state is
                    // Script and sh has a prompt pending.
                    for (float w = 0f; w < 4f && !(state == State.Script && sh != null && sh.Pending != 0); w += .1f)
                        yield return new WaitForSecondsRealtime(.1f);
                    System.IO.File.AppendAllText(logPath, "  step " + step + " state " + state + " pending " + (sh != null ? sh.Pending : -9) + " text: " + (sh != null ? sh.Snapshot().Replace("\n", " | ") : "-") + Environment.NewLine);
                    yield return ShotTo(TourDir + id + "_heal_" + step + ".png");
                    // With no sh, or nothing pending, there is no prompt to answer and the visit
                    // ends; otherwise the answer depends on the Pending kind.
                    if (sh == null || sh.Pending == 0) break;
                    if (sh.Pending == 3)
                    {
                        // the menu of treatments, or its refusals; Esc is always at hand
                        var m = System.Text.RegularExpressions.Regex.Match(sh.Snapshot(), @"(?m)^\s*([A-Za-z0-9])\)\s");
                        var lines = sh.Snapshot().Split('\n');
                        int blank = Array.FindIndex(lines, l => l.Trim().Length == 0);
                        string last = blank >= 0 ? Array.Find(lines, l => Array.IndexOf(lines, l) > blank && l.Trim().Length > 0) : null;
                        // For a Pending 3 menu, from step 4 on the answer is always 0x9b. Before
                        // that, the regex takes the first line shaped like "a) ..." and sends 128
                        // | its uppercased character, so "  a) Cure" gives 128|65 = 193. Failing
                        // that, the first character of the first non-blank line after the first
                        // blank line is used the same way, and if neither is found 141 is sent.
                        sh.KeyAnswer = step >= 4 ? (int)'\x9b' // out of the healer, and stay out
                            : m.Success ? 128 | char.ToUpperInvariant(m.Groups[1].Value[0])
                            : last != null ? 128 | char.ToUpperInvariant(last.Trim()[0]) : 141;
                    }
                    else if (sh.Pending == 2) sh.YesAnswer = true; // "Do you wish to...?"
                    else sh.KeyAnswer = 141;
                    // Every branch above sets KeyAnswer or YesAnswer before Release hands control
                    // back to the script.
                    sh.Release();
                    yield return new WaitForSecondsRealtime(.8f);
                }
                yield return new WaitForSecondsRealtime(1f);
                System.IO.File.AppendAllText(logPath, "  after: state " + state + " hp " + party[0].health + "/" + party[0].maxHealth + " stun " + party[0].stun + " gold " + gold + Environment.NewLine);
                // Leaving after the first healer visited means the foreach never reaches a second
                // map.
                yield break;
            }
        }

        /// <summary>
        /// Visits the first place of kind 2 on map 71, whatever its sub, with 500 gold, and steps
        /// through up to eleven prompts. Each step logs the title, the text, the gold and
        /// party[0]'s item names, and saves 71_shop_0 onward.
        /// </summary>
        IEnumerator ShopTour(string logPath)
        {
            int id = Array.FindIndex(file.maps, m => m.id == 71);
            state = State.Explore; SetPaused(false); sheetOpen = false; placesOpen = false;
            LoadMap(id, -1, -1);
            yield return new WaitForSecondsRealtime(1f);
            tourHideHud = false;
            gold = 500;
            Place shop = null;
            // Only kind is checked, so a kind 2 place with sub 1, the kind HealTourOld looks for,
            // is picked if it comes first in places.
            foreach (var p in places) if (p.kind == 2) { shop = p; break; }
            if (shop == null) { System.IO.File.AppendAllText(logPath, "no shop" + Environment.NewLine); yield break; }
            Pose(shop.x, shop.y, 0);
            yield return new WaitForSecondsRealtime(.4f);
            WalkTo(shop, false);
            for (int step = 0; step < 11; step++)
            {
                // The same wait as in HealTourOld: at most 40 polls of 0.1 s, ending early once a
                // prompt is pending.
                for (float w = 0f; w < 4f && !(state == State.Script && sh != null && sh.Pending != 0); w += .1f)
                    yield return new WaitForSecondsRealtime(.1f);
                System.IO.File.AppendAllText(logPath, "shop step " + step + " pending " + (sh != null ? sh.Pending : -9) +
                    " title '" + (sh != null ? sh.Title : "") + "' text: " + (sh != null ? sh.Snapshot().Replace("\n", " | ") : "-") + Environment.NewLine);
                yield return ShotTo(TourDir + "71_shop_" + step + ".png");
                System.IO.File.AppendAllText(logPath, "  gold " + gold + " T-Rex items: " + string.Join(",", party[0].items.ConvertAll(i => i.name)) + Environment.NewLine);
                // Stops at the first step with nothing pending; otherwise the key follows a fixed
                // schedule: 177 at step 0, 194 at step 1, 193 at steps 2 and 3, and 155 from step
                // 4 on, the value HealTourOld sends to leave.
                if (sh == null || sh.Pending == 0) break;
                // browse, buy a couple, come back to the street
                sh.KeyAnswer = step == 0 ? 177 : step == 1 ? 194 : step <= 3 ? 193 : 155;
                sh.Release();
                yield return new WaitForSecondsRealtime(.6f);
            }
        }
    }
}
