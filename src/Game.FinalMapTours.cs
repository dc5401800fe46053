/*
 * Scripted tour runs that drive the game without a player. Each one resets the UI to exploration,
 * loads a saved game or a map, poses the party, and then polls every second or so. When a script
 * prompt is waiting it logs the prompt text, writes a fixed answer into sh, and calls Release.
 * Results are appended as text lines to the log path passed in, and views are saved as PNG
 * pictures through ShotTo. FilmShot renders the camera off-screen into a picture, and FilmTourRun
 * chains a filmed run with a closing callback.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

namespace DragonWars
{
    public partial class Game : MonoBehaviour
    {
        // ---------------------------------------------------------------- tour mode

        /// <summary>Renders the game camera into a 1280x720 picture and writes it to <paramref name="path"/> as a PNG.</summary>
        void FilmShot(string path)
        {
            // A temporary 24-bit depth target lets the 3D scene render with depth testing at
            // 1280x720, whatever the window size is.
            var target = RenderTexture.GetTemporary(1280, 720, 24);
            // Both the camera's own target and the globally active render texture are saved here,
            // so the game view is left as it was after the capture.
            var previousTarget = cam.targetTexture;
            var previousActive = RenderTexture.active;
            cam.targetTexture = target;
            cam.Render();
            // The camera goes back to its old target straight after Render; the pixels already sit
            // in the temporary texture.
            cam.targetTexture = previousTarget;
            // ReadPixels copies from RenderTexture.active, so the temporary target has to be made
            // active before the read.
            RenderTexture.active = target;
            // The picture's size matches the render size, so the read below fills it exactly from
            // the origin, with no mipmaps.
            var picture = new Texture2D(1280, 720, TextureFormat.RGB24, false);
            picture.ReadPixels(new Rect(0f, 0f, 1280f, 720f), 0, 0);
            picture.Apply();
            RenderTexture.active = previousActive;
            // The temporary texture is released only after ReadPixels has copied it, and after the
            // previous active texture has been restored.
            RenderTexture.ReleaseTemporary(target);
            System.IO.File.WriteAllBytes(path, ImageConversion.EncodeToPNG(picture));
            // Each call creates a new Texture2D, so destroying it here keeps repeated shots from
            // piling up textures.
            Destroy(picture);
        }

        /// <summary>Plays one filmed run, closes the film if one is still rolling, then reports back.</summary>
        IEnumerator FilmTourRun(string id, Action whenDone)
        {
            // The filmed run is looked up by id and run as a nested coroutine, so this waits until
            // that run finishes.
            yield return films[id]();
            // FilmEnd is called only if filmOn is still set after the run, and the callback is
            // always invoked last.
            if (filmOn)
                FilmEnd();
            whenDone();
        }

        /// <summary>Walks the stairs on the final map twice (the second time without any dead bodies carried), then walks the passage there.</summary>
        IEnumerator Stairs88Tour(string logPath)
        {
            // Common reset: exploration state, unpaused, character sheet and places panel closed,
            // HUD visible, before the save is applied.
            state = State.Explore;
            SetPaused(false);
            sheetOpen = false;
            placesOpen = false;
            tourHideHud = false;
            ApplySave(JsonUtility.FromJson<SaveData>(System.IO.File.ReadAllText("E:/Unity/DragonWars/Tour/saves/save9.json")));
            // Realtime waits ignore Time.timeScale, so these pauses last the same whatever the
            // game's time scale is.
            yield return new WaitForSecondsRealtime(4f);
            for (var trial = 0; trial < 2; trial++)
            {
                // Trial 0 keeps the inventory as saved. Before trial 1, every item whose name
                // starts with "Dead Body" is stripped from every hero, and items with a null name
                // are skipped. RemoveAll returns how many were taken, and the sum is logged.
                if (trial == 1)
                {
                    var removed = 0;
                    foreach (var hero in party)
                        removed += hero.items.RemoveAll(it => it.name != null && it.name.StartsWith("Dead Body"));
                    System.IO.File.AppendAllText(logPath, "stairs88 removed dead bodies: " + removed + Environment.NewLine);
                }
                // Each trial first calls AbortScript and forces State.Explore, then poses the
                // party at 19,26 facing direction 2 and steps once in that direction.
                AbortScript();
                state = State.Explore;
                Pose(19, 26, 2);
                yield return new WaitForSecondsRealtime(0.8f);
                // The map id from before the step is kept so the log can show whether the step
                // changed maps.
                var startMap = map.id;
                Step(2);
                // Six polls 0.9 s apart give about 5.4 s for prompts. Pending 2 is answered with
                // YesAnswer, and any other nonzero Pending gets KeyAnswer 141. Release is called
                // after either answer.
                for (var i = 0; i < 6; i++)
                {
                    yield return new WaitForSecondsRealtime(0.9f);
                    if (state == State.Script && sh != null && sh.Pending != 0)
                    {
                        System.IO.File.AppendAllText(logPath, "stairs88 t" + trial + " asks (pending " + sh.Pending + "): " + sh.Snapshot().Replace("\n", " | ") + Environment.NewLine);
                        if (sh.Pending == 2) sh.YesAnswer = true;
                        else sh.KeyAnswer = 141;
                        sh.Release();
                    }
                }
                // The last entry of log is logged, or an empty string when log is empty, so an
                // empty log does not throw.
                System.IO.File.AppendAllText(logPath, "stairs88 trial " + trial + ": map " + map.id + " cell " + gx + "," + gy + " state " + state + " (started on map " + startMap + ") last message: " + (log.Count > 0 ? log[log.Count - 1] : "") + Environment.NewLine);
            }
            AbortScript();
            state = State.Explore;
            // The save is applied again, so the passage walk starts from the saved inventory
            // rather than the stripped one from trial 1.
            ApplySave(JsonUtility.FromJson<SaveData>(System.IO.File.ReadAllText("E:/Unity/DragonWars/Tour/saves/save9.json")));
            yield return new WaitForSecondsRealtime(4f);
            Pose(19, 24, 2);
            yield return new WaitForSecondsRealtime(0.8f);
            Place passage = null;
            // The passage is the kind 1 place at exactly 19,27. If several match, the last one in
            // places wins. If none matches, the walk is skipped but the polling below still runs.
            foreach (var place in places)
                if (place.kind == 1 && place.x == 19 && place.y == 27)
                    passage = place;
            System.IO.File.AppendAllText(logPath, "stairs88 walk: place at 19,27 " + (passage != null ? "found, label " + passage.label : "NOT FOUND") + Environment.NewLine);
            if (passage != null)
                WalkTo(passage, false);
            // Ten polls (about 9 s) during the walk, answered the same way as the stair trials.
            for (var i = 0; i < 10; i++)
            {
                yield return new WaitForSecondsRealtime(0.9f);
                if (state == State.Script && sh != null && sh.Pending != 0)
                {
                    System.IO.File.AppendAllText(logPath, "stairs88 walk asks: " + sh.Snapshot().Replace("\n", " | ") + Environment.NewLine);
                    if (sh.Pending == 2) sh.YesAnswer = true;
                    else sh.KeyAnswer = 141;
                    sh.Release();
                }
            }
            // The final line records map, cell, state and last message after the walk.
            System.IO.File.AppendAllText(logPath, "stairs88 walk end: map " + map.id + " cell " + gx + "," + gy + " state " + state + " last message: " + (log.Count > 0 ? log[log.Count - 1] : "") + Environment.NewLine);
        }

        /// <summary>Puts a dead body into the chest on the final map, counts the bodies still carried, then walks the passage.</summary>
        IEnumerator PutBody88Tour(string logPath)
        {
            state = State.Explore;
            SetPaused(false);
            sheetOpen = false;
            placesOpen = false;
            tourHideHud = false;
            ApplySave(JsonUtility.FromJson<SaveData>(System.IO.File.ReadAllText("E:/Unity/DragonWars/Tour/saves/save9.json")));
            yield return new WaitForSecondsRealtime(4f);
            AbortScript();
            state = State.Explore;
            // The party is posed at 20,11 facing direction 2, and the chest is looked up as the
            // kind 5 place one cell away at 20,12.
            Pose(20, 11, 2);
            yield return new WaitForSecondsRealtime(0.8f);
            Place chest = null;
            foreach (var place in places)
                if (place.kind == 5 && place.x == 20 && place.y == 12)
                    chest = place;
            System.IO.File.AppendAllText(logPath, "putbody88 chest place: " + (chest != null ? chest.label + " sub " + chest.sub : "NOT FOUND") + Environment.NewLine);
            if (chest != null)
                WalkTo(chest, false);
            // put becomes true once the item menu has been answered. Until then, polls with no
            // prompt just keep waiting. After it, the first poll with no prompt ends the loop
            // early, before all 14 polls are used.
            var put = false;
            for (var i = 0; i < 14; i++)
            {
                yield return new WaitForSecondsRealtime(0.9f);
                if (state != State.Script || sh == null || sh.Pending == 0)
                {
                    if (put) break;
                    continue;
                }
                // The prompt text is captured once and used both for logging and to pick an answer
                // by matching text.
                var menu = sh.Snapshot();
                System.IO.File.AppendAllText(logPath, "putbody88 menu: " + menu.Replace("\n", " | ") + Environment.NewLine);
                // For Pending 3 the answer depends on the menu text: a fixed key for "Who puts",
                // the body's letter for "puts in what", 194 or 196 for the chest menu depending on
                // put, and 155 otherwise.
                if (sh.Pending == 3)
                {
                    if (menu.Contains("Who puts"))
                        sh.KeyAnswer = 177;
                    else if (menu.Contains("puts in what"))
                    {
                        // The multiline regex finds a line starting with a letter A to L, then ")
                        // Dead Body". The letter's char code is ORed with 128: for "C) Dead Body",
                        // 'C' is 67 and 128|67 gives 195. If no line matches, 155 is sent instead,
                        // and put is still set.
                        var body = Regex.Match(menu, "(?m)^([A-L])\\) Dead Body");
                        sh.KeyAnswer = body.Success ? 128 | body.Groups[1].Value[0] : 155;
                        put = true;
                    }
                    else if (menu.Contains("A chest") || menu.Contains("An empty chest"))
                        sh.KeyAnswer = put ? 196 : 194;
                    else
                        sh.KeyAnswer = 155;
                }
                else if (sh.Pending == 2)
                    sh.YesAnswer = true;
                else
                    sh.KeyAnswer = 141;
                // Release follows every answered prompt, whichever branch set the answer.
                sh.Release();
            }
            yield return new WaitForSecondsRealtime(1f);
            // Bodies are counted on the game's side after a 1 s settle, so the log shows whether
            // the put removed one from a hero's items.
            var carried = 0;
            foreach (var hero in party)
                carried += hero.items.FindAll(it => it.name != null && it.name.StartsWith("Dead Body")).Count;
            System.IO.File.AppendAllText(logPath, "putbody88 after put: bodies still carried (game side) = " + carried + Environment.NewLine);
            // The passage walk below repeats the search and polling of the stairs tour, but
            // without reloading the save, so the inventory from the put is kept.
            AbortScript();
            state = State.Explore;
            Pose(19, 24, 2);
            yield return new WaitForSecondsRealtime(0.8f);
            Place passage = null;
            foreach (var place in places)
                if (place.kind == 1 && place.x == 19 && place.y == 27)
                    passage = place;
            if (passage != null)
                WalkTo(passage, false);
            for (var i = 0; i < 10; i++)
            {
                yield return new WaitForSecondsRealtime(0.9f);
                if (state == State.Script && sh != null && sh.Pending != 0)
                {
                    System.IO.File.AppendAllText(logPath, "putbody88 passage asks: " + sh.Snapshot().Replace("\n", " | ") + Environment.NewLine);
                    if (sh.Pending == 2) sh.YesAnswer = true;
                    else sh.KeyAnswer = 141;
                    sh.Release();
                }
            }
            System.IO.File.AppendAllText(logPath, "putbody88 end: map " + map.id + " cell " + gx + "," + gy + " state " + state + " last message: " + (log.Count > 0 ? log[log.Count - 1] : "") + Environment.NewLine);
        }

        /// <summary>Counts the cells reachable from 27,17 on the final map, films the hall and the door, then walks north from the hall.</summary>
        IEnumerator Pocket88Tour(string logPath)
        {
            // The final map's index is found by id, and the map is loaded directly instead of from
            // a save.
            var index = Array.FindIndex(file.maps, m => m.id == FinalMapId);
            state = State.Explore;
            SetPaused(false);
            sheetOpen = false;
            placesOpen = false;
            tourHideHud = false;
            LoadMap(index, -1, -1);
            // The beats "ban" and "dilmun" are added to beatsSeen before the tour continues.
            beatsSeen.Add("ban");
            beatsSeen.Add("dilmun");
            // Breadth-first flood fill from cell 27,17. Each cell is one int, y*width+x; with a
            // width of 32, 27,17 is 571, and 571%32=27, 571/32=17 recover it.
            var seen = new HashSet<int>();
            var queue = new Queue<int>();
            seen.Add(17 * map.width + 27);
            queue.Enqueue(17 * map.width + 27);
            while (queue.Count > 0)
            {
                var cell = queue.Dequeue();
                var x = cell % map.width;
                var y = cell / map.width;
                for (var dir = 0; dir < 4; dir++)
                {
                    // A move is skipped when Blocked reports a wall on that side. Otherwise the
                    // neighbour is found with Dx/Dy, must lie inside the map, and is queued only
                    // the first time HashSet.Add accepts it, so each cell is visited once.
                    if (Blocked(x, y, dir)) continue;
                    var nx = x + Dx[dir];
                    var ny = y + Dy[dir];
                    if (nx >= 0 && ny >= 0 && nx < map.width && ny < map.height && seen.Add(ny * map.width + nx))
                        queue.Enqueue(ny * map.width + nx);
                }
            }
            // seen.Count is the number of reachable cells, the start included. The wall test uses
            // direction 0 at 26,16, which the log line calls north.
            System.IO.File.AppendAllText(logPath, "pocket88 reachable from 27,17: " + seen.Count + " cells; north of 26,16 blocked: " + Blocked(26, 16, 0) + Environment.NewLine);
            AbortScript();
            state = State.Explore;
            yield return new WaitForSecondsRealtime(4f);
            Pose(26, 18, 0);
            yield return new WaitForSecondsRealtime(0.8f);
            // Two views are saved, each after 0.8 s to settle: the hall from 26,18 and the door
            // from 26,16, both facing direction 0.
            yield return ShotTo("E:/Unity/DragonWars/Tour/pocket88_hall.png");
            Pose(26, 16, 0);
            yield return new WaitForSecondsRealtime(0.8f);
            yield return ShotTo("E:/Unity/DragonWars/Tour/pocket88_door.png");
            // The player save is applied only if its file exists, and the value ApplySave returns
            // is logged together with the resulting cell and map.
            if (System.IO.File.Exists("E:/Unity/DragonWars/Tour/saves/save9.json"))
            {
                var loaded = ApplySave(JsonUtility.FromJson<SaveData>(System.IO.File.ReadAllText("E:/Unity/DragonWars/Tour/saves/save9.json")));
                System.IO.File.AppendAllText(logPath, "pocket88 loaded player save: " + loaded + " cell " + gx + "," + gy + " map " + map.id + Environment.NewLine);
                yield return new WaitForSecondsRealtime(4f);
            }
            AbortScript();
            state = State.Explore;
            Pose(26, 18, 0);
            yield return new WaitForSecondsRealtime(0.8f);
            // Six rounds: a waiting prompt gets KeyAnswer 141 and YesAnswer set together before
            // Release, so either kind of question has an answer. Otherwise, in Explore state the
            // party steps in direction 0. Every round logs the cell, state and last message.
            for (var i = 0; i < 6; i++)
            {
                if (state == State.Script && sh != null && sh.Pending != 0)
                {
                    sh.KeyAnswer = 141;
                    sh.YesAnswer = true;
                    sh.Release();
                }
                else if (state == State.Explore)
                    Step(0);
                yield return new WaitForSecondsRealtime(0.9f);
                System.IO.File.AppendAllText(logPath, "pocket88 walk " + i + ": cell " + gx + "," + gy + " state " + state + " last '" + (log.Count > 0 ? log[log.Count - 1] : "") + "'" + Environment.NewLine);
            }
        }

        /// <summary>Opens the treasure nearest the party on the final map four times, with registers 16 and 169 flagged in turn, logging every prompt.</summary>
        IEnumerator Chest88Tour(string logPath)
        {
            state = State.Explore;
            SetPaused(false);
            sheetOpen = false;
            placesOpen = false;
            tourHideHud = false;
            // Unlike the other final-map tours, this one applies the save only if the file exists.
            // If the map is not then the final map, it loads the final map at 20,13 and calls
            // vm.LoadMap(18) first.
            if (System.IO.File.Exists("E:/Unity/DragonWars/Tour/saves/save9.json"))
                ApplySave(JsonUtility.FromJson<SaveData>(System.IO.File.ReadAllText("E:/Unity/DragonWars/Tour/saves/save9.json")));
            yield return new WaitForSecondsRealtime(4f);
            if (map.id != FinalMapId)
            {
                var index = Array.FindIndex(file.maps, m => m.id == FinalMapId);
                vm.LoadMap(18);
                LoadMap(index, 20, 13);
                yield return new WaitForSecondsRealtime(1.5f);
            }
            AbortScript();
            state = State.Explore;
            yield return new WaitForSecondsRealtime(1f);
            Place chest = null;
            // The nearest kind 5 place is chosen by Manhattan distance from gx,gy, starting from
            // 99. A place exactly 99 or more cells away is never chosen, and on a tie the earlier
            // place is kept because the test is strict. For example, a place at 22,15 seen from
            // 20,13 scores 2+2=4. Every kind 5 place is logged whether or not it is chosen.
            var nearest = 99f;
            foreach (var place in places)
            {
                if (place.kind != 5) continue;
                float distance = Mathf.Abs(place.x - gx) + Mathf.Abs(place.y - gy);
                System.IO.File.AppendAllText(logPath, "chest88 place " + place.label + " sub " + place.sub + " ev " + place.ev + " at " + place.x + "," + place.y + Environment.NewLine);
                if (distance < nearest)
                {
                    nearest = distance;
                    chest = place;
                }
            }
            // Without a chest the tour logs that and ends, without running any trial.
            if (chest == null)
            {
                System.IO.File.AppendAllText(logPath, "chest88: no treasure place" + Environment.NewLine);
                yield break;
            }
            tourHideHud = false;
            System.IO.File.AppendAllText(logPath, "chest88 flags: R16=" + vm.R[16] + " R169=" + vm.R[169] + " R185=" + vm.R[185] + Environment.NewLine);
            // Trials flip bit value 2 of vm.R entries: trial 0 leaves them as loaded, trial 1 sets
            // it in R[16], trial 2 clears it in R[16] and sets it in R[169], and trial 3 sets it
            // in both. The byte casts are needed because the bitwise operators return int.
            for (var trial = 0; trial < 4; trial++)
            {
                if (trial == 1)
                    vm.R[16] = (byte)(vm.R[16] | 2);
                if (trial == 2)
                {
                    vm.R[16] = (byte)(vm.R[16] & ~2);
                    vm.R[169] = (byte)(vm.R[169] | 2);
                }
                if (trial == 3)
                {
                    vm.R[169] = (byte)(vm.R[169] | 2);
                    vm.R[16] = (byte)(vm.R[16] | 2);
                }
                // Trial 0 starts from where the save left the party. Later trials call AbortScript
                // and re-pose at 20,13 facing direction 1 before walking to the same chest.
                if (trial > 0)
                {
                    AbortScript();
                    state = State.Explore;
                    Pose(20, 13, 1);
                }
                yield return new WaitForSecondsRealtime(0.8f);
                System.IO.File.AppendAllText(logPath, "chest88 trial " + trial + " R16=" + vm.R[16] + " R169=" + vm.R[169] + " R185=" + vm.R[185] + Environment.NewLine);
                WalkTo(chest, false);
                for (var step = 0; step < 8; step++)
                {
                    // Waits in 0.1 s ticks, up to about 4 s, until a prompt is pending. A logged
                    // pending value of -9 means sh was null.
                    for (var t = 0f; t < 4f && (state != State.Script || sh == null || sh.Pending == 0); t += 0.1f)
                        yield return new WaitForSecondsRealtime(0.1f);
                    System.IO.File.AppendAllText(logPath, "chest88 t" + trial + " step " + step + " state " + state + " pending " + (sh != null ? sh.Pending : -9) + " text: " + (sh != null ? sh.Snapshot().Replace("\n", " | ") : "") + Environment.NewLine);
                    // A step with no pending prompt ends the trial early. Otherwise Pending 3 gets
                    // 193, 2 gets yes, and others get 141, for at most 8 prompts per trial.
                    if (sh == null || sh.Pending == 0)
                        break;
                    if (sh.Pending == 3) sh.KeyAnswer = 193;
                    else if (sh.Pending == 2) sh.YesAnswer = true;
                    else sh.KeyAnswer = 141;
                    sh.Release();
                    yield return new WaitForSecondsRealtime(0.8f);
                }
                yield return new WaitForSecondsRealtime(1f);
            }
        }

        /// <summary>Starts a fight at four spots of the forest map and films each, logging how many foes and hidden occluders it had.</summary>
        IEnumerator ForestFightTour(string logPath)
        {
            var index = Array.FindIndex(file.maps, m => m.id == 102);
            state = State.Explore;
            SetPaused(false);
            sheetOpen = false;
            placesOpen = false;
            tourHideHud = false;
            LoadMap(index, -1, -1);
            beatsSeen.Add("ban");
            beatsSeen.Add("dilmun");
            // Each spot holds x, y and the direction passed to Pose. Foes and actors are cleared
            // at every spot, so each fight starts empty.
            var spots = new[] { new[] { 10, 4, 0 }, new[] { 8, 6, 0 }, new[] { 5, 9, 1 }, new[] { 9, 12, 3 } };
            var n = 0;
            foreach (var spot in spots)
            {
                AbortScript();
                state = State.Explore;
                foes.Clear();
                ClearActors();
                Pose(spot[0], spot[1], spot[2]);
                yield return new WaitForSecondsRealtime(0.4f);
                StartCombat();
                yield return new WaitForSecondsRealtime(1f);
                // The foe count and hiddenOccluders count are read 1 s after StartCombat, then the
                // view is saved as forestfight_0 to forestfight_3.
                System.IO.File.AppendAllText(logPath, "forestfight spot " + n + " foes " + foes.Count + " hidden " + hiddenOccluders.Count + Environment.NewLine);
                yield return ShotTo("E:/Unity/DragonWars/Tour/forestfight_" + n + ".png");
                n++;
            }
            foes.Clear();
            ClearActors();
            state = State.Explore;
        }

        /// <summary>Shows each new foe kind in a fight (one, two or three of them by size) and films it idle, attacking and dying.</summary>
        IEnumerator NewFoesTour(string logPath)
        {
            var index = Array.FindIndex(file.maps, m => m.id == 90);
            state = State.Explore;
            SetPaused(false);
            sheetOpen = false;
            placesOpen = false;
            tourHideHud = false;
            LoadMap(index, -1, -1);
            beatsSeen.Add("ban");
            beatsSeen.Add("dilmun");
            AbortScript();
            state = State.Explore;
            foes.Clear();
            ClearActors();
            Pose(8, 5, 3);
            // One fight is started only to set up the combat view. Each foe kind below replaces
            // the foe list and calls SpawnActors again, without starting a new fight.
            StartCombat();
            yield return new WaitForSecondsRealtime(0.5f);
            var types = new[] { Bestiary.Surface[0], Bestiary.ForText("loon"), Bestiary.Surface[2], Bestiary.Underworld[0], Bestiary.DragonWarrior, Bestiary.BroodQueen, Bestiary.GreatDragon };
            // A tour flag containing "dogonly", "ratonly" or "treeonly" narrows the list to one
            // kind, checked in that order. A flag holding both "treeonly" and "dogonly" shows
            // dogs.
            if (System.IO.File.ReadAllText(TourFlag).Contains("treeonly") || System.IO.File.ReadAllText(TourFlag).Contains("dogonly") || System.IO.File.ReadAllText(TourFlag).Contains("ratonly"))
                types = new[] { Bestiary.ForText(System.IO.File.ReadAllText(TourFlag).Contains("dogonly") ? "dogs" : System.IO.File.ReadAllText(TourFlag).Contains("ratonly") ? "vermin" : "trees") };
            var n = 0;
            foreach (var type in types)
            {
                foes.Clear();
                // Bigger kinds appear fewer times: size above 1.5 gives one foe, above 1.3 two,
                // otherwise three. A size of 1.4 gives two.
                var count = type.size > 1.5f ? 1 : type.size > 1.3f ? 2 : 3;
                for (var i = 0; i < count; i++)
                    foes.Add(new Monster(type));
                SpawnActors();
                yield return new WaitForSecondsRealtime(0.8f);
                // Null entries in actors are skipped in all three passes. SoleHeight is logged per
                // actor before the idle shot.
                foreach (var actor in actors)
                    if (actor != null)
                        System.IO.File.AppendAllText(logPath, "newfoes " + type.name + " soles " + actor.SoleHeight().ToString("0.00") + Environment.NewLine);
                yield return ShotTo("E:/Unity/DragonWars/Tour/newfoes_" + n + "_idle.png");
                foreach (var actor in actors)
                    if (actor != null)
                        actor.Lunge();
                // The attack shot is taken 0.25 s after Lunge and the dying shot 0.45 s after Die,
                // then 1.5 s pass before the next kind.
                yield return new WaitForSecondsRealtime(0.25f);
                yield return ShotTo("E:/Unity/DragonWars/Tour/newfoes_" + n + "_attack.png");
                yield return new WaitForSecondsRealtime(0.8f);
                foreach (var actor in actors)
                    if (actor != null)
                        actor.Die();
                yield return new WaitForSecondsRealtime(0.45f);
                yield return ShotTo("E:/Unity/DragonWars/Tour/newfoes_" + n + "_dying.png");
                yield return new WaitForSecondsRealtime(1.5f);
                n++;
            }
            foes.Clear();
            ClearActors();
            state = State.Explore;
        }

        /// <summary>Checks where foes stand against the floor: three fight spots with the ground under each foe logged, then every foe kind that has a model, one at a time.</summary>
        IEnumerator FoeFloorTour(string logPath)
        {
            var index = Array.FindIndex(file.maps, m => m.id == 90);
            state = State.Explore;
            SetPaused(false);
            sheetOpen = false;
            placesOpen = false;
            tourHideHud = false;
            LoadMap(index, -1, -1);
            beatsSeen.Add("ban");
            beatsSeen.Add("dilmun");
            // Three fight spots, each x, y and direction. For every actor, a ray is cast down from
            // 3 units above it over 10 units. If nothing is hit within that reach, the ground
            // stays NaN and is logged as "NaN".
            var spots = new[] { new[] { 2, 14, 3 }, new[] { 13, 3, 1 }, new[] { 8, 5, 3 } };
            var n = 0;
            foreach (var spot in spots)
            {
                AbortScript();
                state = State.Explore;
                foes.Clear();
                ClearActors();
                Pose(spot[0], spot[1], spot[2]);
                yield return new WaitForSecondsRealtime(0.4f);
                StartCombat();
                yield return new WaitForSecondsRealtime(1.2f);
                foreach (var actor in actors)
                {
                    if (actor == null) continue;
                    var ground = float.NaN;
                    RaycastHit hit;
                    if (Physics.Raycast(actor.transform.position + Vector3.up * 3f, Vector3.down, out hit, 10f))
                        ground = hit.point.y;
                    System.IO.File.AppendAllText(logPath, "foefloor spot " + n + " " + actor.foe.type.name + ": " + actor.DebugFloor() + ", ground under it " + ground.ToString("0.00") + ", stageDepth " + stageDepth.ToString("0.00") + ", pitch " + combatPitch.ToString("0.0") + ", cam y " + cam.transform.position.y.ToString("0.00") + "\n");
                }
                yield return ShotTo("E:/Unity/DragonWars/Tour/foefloor_" + n + ".png");
                n++;
            }
            // Every kind from Surface and Underworld, plus any kind that Bestiary.ForText finds in
            // any map's strings. Maps with null strings are skipped, and Contains stops a kind
            // from being added twice.
            var types = new List<MonsterType>();
            types.AddRange(Bestiary.Surface);
            types.AddRange(Bestiary.Underworld);
            foreach (var data in file.maps)
            {
                if (data.strings == null) continue;
                foreach (var text in data.strings)
                {
                    var type = Bestiary.ForText(text);
                    if (type != null && !types.Contains(type))
                        types.Add(type);
                }
            }
            AbortScript();
            state = State.Explore;
            foes.Clear();
            ClearActors();
            Pose(8, 5, 3);
            StartCombat();
            yield return new WaitForSecondsRealtime(0.5f);
            var shown = 0;
            foreach (var type in types)
            {
                float scale;
                // Kinds without a model from Foe3D.ModelFor are skipped silently and do not count
                // toward shown. Only the first actor is measured.
                if (Foe3D.ModelFor(type, out scale) == null) continue;
                foes.Clear();
                foes.Add(new Monster(type));
                SpawnActors();
                yield return new WaitForSecondsRealtime(0.25f);
                var actor = actors.Count > 0 ? actors[0] : null;
                System.IO.File.AppendAllText(logPath, "foeall " + type.name + ": soles above floor " + (actor != null ? actor.SoleHeight().ToString("0.00") : "n/a") + Environment.NewLine);
                // Only every fourth shown kind is filmed: when before is 0, 4, 8 and so on, so the
                // files are foeall_1, foeall_5, foeall_9 and so on.
                var before = shown;
                shown++;
                if (before % 4 == 0)
                    yield return ShotTo("E:/Unity/DragonWars/Tour/foeall_" + shown + ".png");
            }
            foes.Clear();
            ClearActors();
            state = State.Explore;
        }

        /// <summary>Seats a test skeleton in a gibbet in front of the camera for each hip and spine sign and films each pose.</summary>
        IEnumerator SkelCage(string logPath)
        {
            state = State.Explore;
            SetPaused(false);
            // The base save and map 71 are loaded with the HUD hidden, then the party is posed at
            // 19,7 facing direction 0 before the gibbets are placed.
            ApplySave(JsonUtility.FromJson<SaveData>(System.IO.File.ReadAllText("E:/Unity/DragonWars/Tour/saves/base.json")));
            yield return new WaitForSecondsRealtime(3f);
            AbortScript();
            state = State.Explore;
            tourHideHud = true;
            LoadMap(Array.FindIndex(file.maps, m => m.id == 71), 19, 7);
            yield return new WaitForSecondsRealtime(2f);
            AbortScript();
            state = State.Explore;
            Pose(19, 7, 0);
            yield return new WaitForSecondsRealtime(1f);
            var shot = 0;
            // Four poses, with hip and spine each -1 or +1, filmed in the order -1/-1, -1/+1,
            // +1/-1, +1/+1. Scenery.SeatHip and SeatSpine are set before TestGibbet is called.
            foreach (var hip in new[] { -1f, 1f })
            {
                foreach (var spine in new[] { -1f, 1f })
                {
                    Scenery.SeatHip = hip;
                    Scenery.SeatSpine = spine;
                    var holder = new GameObject("SkelTest").transform;
                    var view = Camera.main.transform;
                    // The gibbet anchor is 1.9 units ahead of the main camera and 0.25 below its
                    // eye height, then shifted by 0.85 sideways and 1.7 down when passed to
                    // TestGibbet.
                    var at = view.position + view.forward * 1.9f;
                    at.y = view.position.y - 0.25f;
                    Scenery.TestGibbet(holder, at - new Vector3(0.85f, 1.7f, 0f));
                    yield return new WaitForSecondsRealtime(0.5f);
                    // The shot number is increased after it is used in the name, so the files run
                    // from skelcage_0 to skelcage_3. Each holder is destroyed after its shot, so
                    // poses never overlap.
                    yield return ShotTo("E:/Unity/DragonWars/Tour/skelcage_" + shot++ + "_hip" + hip + "_spine" + spine + ".png");
                    Destroy(holder.gameObject);
                }
            }
        }

        /// <summary>Lines up seven townsfolk far below the map, every other one walking, and films them with a camera and light of their own.</summary>
        IEnumerator IdleView(string logPath)
        {
            state = State.Explore;
            SetPaused(false);
            ApplySave(JsonUtility.FromJson<SaveData>(System.IO.File.ReadAllText("E:/Unity/DragonWars/Tour/saves/base.json")));
            yield return new WaitForSecondsRealtime(3f);
            AbortScript();
            state = State.Explore;
            tourHideHud = true;
            LoadMap(Array.FindIndex(file.maps, m => m.id == 71), 25, 5);
            yield return new WaitForSecondsRealtime(2f);
            AbortScript();
            state = State.Explore;
            Pose(25, 5, 2);
            tourHideHud = true;
            var holder = new GameObject("IdleTest").transform;
            // The line-up stands 400 units below the map origin. The camera's far plane of 30
            // units does not reach the map above.
            var origin = new Vector3(0f, -400f, 0f);
            for (var i = 0; i < 7; i++)
            {
                // Index 6 is a Noble, 5 a Guard, and the rest Commoners. Positions are (i-3)*1.15
                // along x, from -3.45 to 3.45.
                var role = i == 6 ? Scenery.Role.Noble : i == 5 ? Scenery.Role.Guard : Scenery.Role.Commoner;
                var folk = Scenery.Person(holder, origin + new Vector3((i - 3) * 1.15f, 0f, 0f), 0f, i, role, null).GetComponent<Scenery.Folk>();
                // Only people that have a Folk component are changed. Odd indices (1, 3 and 5)
                // walk, and none turns to face the camera.
                if (folk != null)
                {
                    folk.faceCamera = false;
                    folk.walking = i % 2 == 1;
                }
            }
            var main = Camera.main;
            // The old main camera is disabled, and the new one carries the MainCamera tag with
            // depth 50. Camera.main therefore no longer returns the disabled camera.
            if (main != null)
                main.enabled = false;
            var idleCam = new GameObject("IdleCam").AddComponent<Camera>();
            idleCam.gameObject.tag = "MainCamera";
            idleCam.depth = 50f;
            idleCam.clearFlags = CameraClearFlags.SolidColor;
            idleCam.backgroundColor = new Color(0.45f, 0.4f, 0.38f);
            // The camera stands 6.2 units in front of the row at a height of 1.2, and looks at a
            // point 0.95 up at its centre. The 40 degree view spans the line-up.
            idleCam.transform.position = origin + new Vector3(0f, 1.2f, 6.2f);
            idleCam.transform.LookAt(origin + new Vector3(0f, 0.95f, 0f));
            idleCam.fieldOfView = 40f;
            idleCam.nearClipPlane = 0.1f;
            idleCam.farClipPlane = 30f;
            // A directional light of its own lights the row, in case the map's lighting does not
            // reach this far below it.
            var light = new GameObject("IdleLight").AddComponent<Light>();
            light.type = LightType.Directional;
            light.intensity = 1.1f;
            light.transform.rotation = Quaternion.Euler(35f, 200f, 0f);
            yield return new WaitForSecondsRealtime(1.2f);
            yield return ShotTo("E:/Unity/DragonWars/Tour/idle_0.png");
        }
    }
}
