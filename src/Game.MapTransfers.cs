/*
 * Moves the party between maps using transfer records and keeps the current map, the script vm's
 * memory and the 3D view in step. Transfers loaded from the travel file are matched by map id and
 * cell event. Doors and map edges wait in pendingTransfer and pendingFacing until
 * DrawTransferPrompt or AcceptTransfer settles them, while cell events move the party at once.
 * Item, skill and spell use on a cell all fill vm registers 6, 7, 133 and 136, snapshot register
 * 62, then run the map's triggers. The file also builds and plays the tunnel march, writes paced
 * and video logs from command-line flags, and applies a one-shot warp: WarpFromFile edits the save
 * and sets flags, and WarpAfterVm turns those flags into vm register changes once the vm exists.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using DragonWars.Vm;

namespace DragonWars {
    public partial class Game : MonoBehaviour {
        /// <summary>
        /// Read at most once per load by WarpFromFile, which deletes it after reading.
        /// </summary>
        static string WarpFile { get { return Path.Combine(Application.persistentDataPath, "warp.txt"); } }
        /// <summary>
        /// Stays null unless the game was started with -paced, so ChapterMark writes nothing
        /// otherwise.
        /// </summary>
        string pacedLog;
        /// <summary>
        /// Real-time start of a paced or video run; logged times are seconds since this.
        /// </summary>
        float pacedT0;
        /// <summary>
        /// Kept with pendingTransfer so the facing chosen when the prompt opened is the one used
        /// when it is accepted.
        /// </summary>
        int pendingFacing;
        /// <summary>
        /// Filled by LoadTravel; while it or its list is null, FindCell and FindEdge return null.
        /// </summary>
        TransferFile travel;
        DragonWars.Vm.DwVm vm;
        /// <summary>
        /// These three flags are set by WarpFromFile and each is consumed and cleared once by
        /// WarpAfterVm.
        /// </summary>
        bool warpClearNergal;
        bool warpClearQueen;
        bool warpGem;

        // disarms a known trap on this cell, or on the open cell ahead, in the map and in the vm's copy
        bool DisarmTrapHere() {
            // Cells are numbered row-major: on a 16-wide map, gx 3 and gy 2 give cell 35.
            int here = gy * map.width + gx;
            int ax = gx + Dx[dir], ay = gy + Dy[dir];
            int ahead = ay * map.width + ax;
            // The cell ahead counts only if it lies inside the map and no wall blocks the step, so
            // a trap behind a wall is never disarmed.
            bool aheadOpen = ax >= 0 && ax < map.width && ay >= 0 && ay < map.height && !Blocked(gx, gy, dir);
            // A trap on the party's own cell takes priority over one ahead.
            int cell = trapCells.ContainsKey(here) ? here : aheadOpen && trapCells.ContainsKey(ahead) ? ahead : -1;
            if (cell < 0) return false;
            int cx = cell % map.width;
            // This works out to cell * 3, because each cell has three bytes; cell 35 gives offset
            // 105, and its third byte, 107, is the one cleared.
            int off = (cell / map.width * map.width + cx) * 3;
            map.cells[off + 2] = 0;
            if (vm != null) {
                // The vm indexes maps from map id minus 70 and stores the same three-byte grid at
                // GridOffset, so its copy is cleared too; the bounds check skips the write instead
                // of throwing.
                DwMapInfo info = vm.Data.GetMap(map.id - 70);
                byte[] mem = info != null ? vm.Mem(info.Resource) : null;
                if (mem != null && info.GridOffset + off + 2 < mem.Length) mem[info.GridOffset + off + 2] = 0;
            }
            // The cell also leaves the sensed set for this map, and marks and minimap are redrawn
            // so the trap no longer shows.
            trapCells.Remove(cell);
            if (sensedTraps.TryGetValue(map.id, out var sensed)) sensed.Remove(cell);
            ShowTrapMarks();
            RebuildMinimap();
            return true;
        }

        void LoadTravel() { travel = TransferFile.Load(); }

        /// <summary>
        /// Every transfer leaving mapId with this event number is a candidate, and one is picked
        /// uniformly at random (the int Random.Range excludes its maximum), so duplicate entries
        /// give a random destination.
        /// </summary>
        Transfer FindCell(int mapId, int ev) {
            if (travel == null || travel.transfers == null) return null;
            var hits = new List<Transfer>();
            foreach (var t in travel.transfers) if (t.from == mapId && t.ev == ev) hits.Add(t);
            return hits.Count == 0 ? null : hits[Random.Range(0, hits.Count)];
        }

        /// <summary>
        /// Edge transfers carry a negative event. The first match is kept unless a later match is a
        /// door and the kept one is not, so a door is preferred over a plain edge.
        /// </summary>
        Transfer FindEdge(int mapId) {
            if (travel == null || travel.transfers == null) return null;
            Transfer edge = null;
            foreach (var t in travel.transfers)
                if (t.from == mapId && t.ev < 0 && (edge == null || (t.kind == "door" && edge.kind != "door"))) edge = t;
            return edge;
        }

        /// <summary>
        /// A door or map edge waits in pendingTransfer for the yes/no prompt; any other transfer
        /// goes straight through.
        /// </summary>
        void BeginTransfer(Transfer t, int facing) {
            // doors and map edges ask first; cell events move at once
            if (t.kind == "door" || t.ev < 0) {
                pendingTransfer = t;
                pendingFacing = facing;
                return;
            }
            DoTransfer(t, facing);
        }

        /// <summary>
        /// The pending transfer is cleared before moving, so a second call, or a prompt drawn in
        /// the same frame, does nothing.
        /// </summary>
        void AcceptTransfer() {
            var t = pendingTransfer;
            pendingTransfer = null;
            if (t != null) DoTransfer(t, pendingFacing);
        }

        /// <summary>
        /// The target is looked up by map id; if it is missing the party stays put and only a
        /// message is shown.
        /// </summary>
        void DoTransferNow(Transfer t, int facing) {
            int idx = System.Array.FindIndex(file.maps, m => m.id == t.to);
            if (idx < 0) { Say("The way is blocked."); return; }
            var nm = file.maps[idx];
            // The clamped facing, 0 to 3, picks the arrival column from r1 and the row from r0. r0
            // counts up from the bottom, so on a 16-high map r0 = 2 gives row 13, and both values
            // are clamped into the map.
            int f = Mathf.Clamp(facing, 0, 3);
            int ngx = Mathf.Clamp(t.r1[f], 0, nm.width - 1);
            int ngy = Mathf.Clamp(nm.height - 1 - t.r0[f], 0, nm.height - 1);
            LoadMap(idx, ngx, ngy);
            // Facing is set after LoadMap, yaw snaps to facing * 90 (2 gives 180), and the camera
            // jumps to targetPos instead of easing.
            dir = f;
            targetYaw = yaw = f * 90f;
            cam.transform.rotation = Quaternion.Euler(0, yaw, 0);
            cam.transform.position = targetPos;
            Sfx.Play("whoosh", 0.4f, 0.6f);
            Autosave();
        }

        /// <summary>
        /// Needs pendingTransfer to be non-null, since it reads its prompt text.
        /// </summary>
        void DrawTransferPrompt() {
            var r = new Rect(390, 230, 500, 230);
            Box(r); Box(r); // background drawn twice
            var q = pendingTransfer.prompt.Trim();
            // A prompt with no closing ?, . or ! becomes a question: "Enter the gate" is shown as
            // "Enter the gate?".
            if (!q.EndsWith("?") && !q.EndsWith(".") && !q.EndsWith("!")) q += "?";
            var ts = new GUIStyle(title) { fontSize = 28, wordWrap = true };
            GUI.Label(new Rect(r.x + 24, r.y + 20, r.width - 48, 110), q, ts);
            if (GUI.Button(new Rect(r.x + 50, r.y + 150, 190, 52), "Yes  (Enter)", button)) AcceptTransfer();
            // No only drops the pending transfer, so the party stays on its cell.
            if (GUI.Button(new Rect(r.x + 260, r.y + 150, 190, 52), "No  (Esc)", button)) pendingTransfer = null;
        }

        /// <summary>
        /// True only on map 105 at column 6, rows 4 or 6, outside the arena, and only while none of
        /// the four vm flags is set.
        /// </summary>
        bool TunnelDue(int x, int y) {
            return map != null && map.id == 105 && x == 6 && (y == 4 || y == 6)
                && !arenaOn && !vm.GetFlag(36, 153) && !vm.GetFlag(110, 153)
                && !vm.GetFlag(33, 153) && !vm.GetFlag(34, 153);
        }

        // ---------- the tunnel under Byzanople, on foot ----------
        // A brick passage under a barrel vault, torches along the walls with their
        // own lights, laid flagstones and dark head walls at both ends. The cast is
        // placed, then hidden until the march.
        void TunnelBuild() {
            // These collections are shared with the other hall and pit scenes, so they are emptied
            // first to keep earlier flames, lights and actors out of the tunnel.
            pitFlames.Clear(); pitFlameRate.Clear();
            pitBraziers.Clear();
            pitFolk.Clear(); pitFolkPos.Clear();
            pitAssetFx.Clear();
            hallCast.Clear(); hallModels.Clear();
            hallRoot = new GameObject("Tunnel under Byzanople");
            // Every piece is parented to this root at pitOrigin, so all the positions below are
            // local to it.
            hallRoot.transform.position = pitOrigin;
            Transform w = hallRoot.transform;
            var brick = HallMat(ProceduralArt.Bricks(new Color(0.52f, 0.48f, 0.42f), 9), Color.white, 1, 1f, 0.05f);
            var frame = HallMat(ProceduralArt.Bricks(new Color(0.45f, 0.42f, 0.38f), 4), Color.white, 6, 1.5f, 0.05f);
            var flag = HallMat(HallFloorTex(), new Color(0.75f, 0.72f, 0.68f), 3, 18, 0.15f);
            var resin = HallMat(null, new Color(0.22f, 0.14f, 0.08f), smooth: 0.15f);
            var soot = HallMat(null, new Color(0.12f, 0.12f, 0.13f), smooth: 0.4f);
            // The frame material is also stored in the shared pitStoneMat field.
            pitStoneMat = frame;
            // barrel vault, turned 90 on x so it runs the length of the hall
            var vault = PitObj("Vault", w, PitCone(3.5f, 3.5f, -33, 33, 28, false, true, 10), brick);
            // The vault is centred at z 19, like the 66-long floor, which runs from z -14 to 52,
            // where the two head walls stand at -14.2 and 52.2.
            vault.transform.localPosition = new Vector3(0, 1.3f, 19);
            vault.transform.localRotation = Quaternion.Euler(90, 0, 0);
            PitBox(w, new Vector3(0, -0.15f, 19), new Vector3(8, 0.3f, 66), flag); // flagstones
            foreach (float wside in new[] { -1, 1 })
                PitBox(w, new Vector3(wside * 3.55f, 0.65f, 19), new Vector3(0.5f, 1.3f, 66), frame); // dado walls
            PitBox(w, new Vector3(0, 2.5f, 52.2f), new Vector3(9, 7, 0.4f),
                HallMat(null, new Color(0.01f, 0.01f, 0.01f), smooth: 0)); // the barge arch at the north end
            PitBox(w, new Vector3(0, 2.5f, -14.2f), new Vector3(9, 7, 0.4f),
                HallMat(null, new Color(0.01f, 0.01f, 0.01f), smooth: 0)); // south head wall
            // A timber frame every 8 units from z -8 to 48 gives eight frames, each with two
            // posts, a top beam and two braces tilted 40 degrees each way.
            for (float z = -8; z <= 48; z += 8) {
                foreach (float side in new[] { -1, 1 })
                    PitBox(w, new Vector3(side * 3f, 1.75f, z), new Vector3(0.34f, 3.5f, 0.34f), resin);
                PitBox(w, new Vector3(0, 3.5f, z), new Vector3(6.6f, 0.32f, 0.4f), resin);
                PitBox(w, new Vector3(-2.2f, 3.15f, z), new Vector3(1.4f, 0.14f, 0.2f), resin).transform.localRotation = Quaternion.Euler(0, 0, 40);
                PitBox(w, new Vector3(2.2f, 3.15f, z), new Vector3(1.4f, 0.14f, 0.2f), resin).transform.localRotation = Quaternion.Euler(0, 0, -40);
            }
            // brackets between the posts, and a real light at each one
            foreach (float z in new float[] { -4, 12, 28, 44 })
                foreach (float side in new float[] { -1, 1 }) {
                    // Four z positions on two sides give eight torches. Each light sits 0.7 toward
                    // the middle (-side) and 0.7 up, and all are listed in pitBraziers for shared
                    // code.
                    var at = new Vector3(side * 2.75f, 2.3f, z);
                    PitBox(w, at, new Vector3(0.22f, 0.4f, 0.22f), soot);
                    HallFlame(w, at + Vector3.up * 0.28f, 1f);
                    var tl = new GameObject("Torch light").AddComponent<Light>();
                    tl.transform.SetParent(w, false);
                    tl.transform.localPosition = at + new Vector3(-side * 0.7f, 0.7f, 0);
                    tl.type = LightType.Point; tl.range = 13; tl.intensity = 1.5f;
                    tl.color = new Color(1f, 0.6f, 0.3f);
                    pitBraziers.Add(tl);
                }
            // loose stone scatter
            var rnd = new System.Random(5);
            // The fixed seed 5 gives the same scatter on every build. Stones fall within x of
            // about ±2.8 and z from -12 to 50, sized 0.12 to 0.34, and draws near the centre are
            // dropped.
            for (int i = 0; i < 26; i++) {
                float sx = ((float)rnd.NextDouble() - 0.5f) * 5.6f;
                float sz = -12 + (float)rnd.NextDouble() * 62;
                float sw = 0.12f + (float)rnd.NextDouble() * 0.22f;
                if (Mathf.Abs(sx) < 1.2f && sz > 8 && sz < 22) continue; // leave the tribunal's ground clear
                PitBox(w, new Vector3(sx, sw * 0.5f, sz), new Vector3(sw * 1.6f, sw, sw * 1.2f), frame)
                    .transform.localRotation = Quaternion.Euler(0, (float)rnd.NextDouble() * 180, 0);
            }
            // a cool key light where the princess stands
            var keyLight = new GameObject("Princess light").AddComponent<Light>();
            keyLight.transform.SetParent(w, false);
            keyLight.transform.localPosition = new Vector3(0, 3.2f, 12.5f);
            keyLight.type = LightType.Point; keyLight.range = 9; keyLight.intensity = 0.8f;
            keyLight.color = new Color(0.85f, 0.9f, 1f);
            // These global render settings replace whatever the previous scene set; nothing here
            // restores them.
            RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Flat;
            RenderSettings.ambientLight = new Color(0.17f, 0.15f, 0.14f);
            RenderSettings.fog = true;
            RenderSettings.fogMode = FogMode.Exponential;
            RenderSettings.fogDensity = 0.03f;
            RenderSettings.fogColor = new Color(0.04f, 0.035f, 0.035f);
            cam.backgroundColor = new Color(0.02f, 0.02f, 0.02f);
            // Each formation entry supplies a name, two further values passed through, and an x
            // and z post; everyone faces 180 degrees.
            foreach (var c in TunnelFormation) HallActor(w, c.Item1, c.Item2, new Vector3(c.Item3, 0, c.Item4), 180, c.Item5);
            hallSpeakers.Clear();
            HallPortrait("Myrilla", "Princess Myrilla", 1.62f);
            // The cast is hidden until TunnelEstablish moves each one back and shows them.
            foreach (var c in TunnelFormation)
                if (hallCast.TryGetValue(c.Item1, out var go) && go != null) go.SetActive(false);
        }

        /// <summary>
        /// Resets the cine state, then puts the camera at z -7 looking up the tunnel. Over 7.2 s
        /// the camera dollies in while the cast walks back to its posts. Unless skipped, a 2.6 s
        /// move follows to the hold view, and then HallHoldLoop takes over.
        /// </summary>
        IEnumerator TunnelEstablish() {
            arenaSkip = false; cineRotInit = false; cineRoll = 0;
            cineShake = 0; cineHovering = false; cineLookOverride = false; cineBody = null;
            cineFov = 62f; arenaBars = 0; cineEnding = false;
            hallHoldPos = new Vector3(0, 3.2f, 4); hallHoldLook = new Vector3(0, 0.2f, 12.2f);
            cineCamPos = new Vector3(0, 1.65f, -7); cineCamLook = new Vector3(0, 1.8f, 20);
            cam.transform.position = pitOrigin + cineCamPos;
            cam.transform.rotation = Quaternion.LookRotation(cineCamLook - cineCamPos);
            cineRot = cam.transform.rotation; cineRotInit = true;
            cineFovNow = 62f;
            targetPos = pitOrigin + cineCamPos;
            // Each marcher needs 6.2 s. The princess starts 15 units out rather than 22 and sets
            // off 0.8 s later, so she arrives at 7.0 s, inside the 7.2 s shot.
            float march = 6.2f;
            var marchers = new List<(Transform t, Vector3 a, Vector3 b, float delay)>();
            foreach (var c in TunnelFormation) {
                if (!hallCast.TryGetValue(c.Item1, out var go) || go == null) continue;
                bool princess = c.Item1 == "Myrilla";
                var col = new Vector3(c.Item3, 0, c.Item4);
                var start = col + new Vector3(0, 0, princess ? 15f : 22f);
                go.transform.localPosition = start;
                go.SetActive(true);
                marchers.Add((go.transform, start, col, princess ? 0.8f : 0f));
            }
            yield return new WaitForSecondsRealtime(0.4f);
            float t0 = Time.unscaledTime;
            bool stepSfx = false;
            yield return CineFor(7.2f, t => {
                float k = Ease(t); // heavy start, the camera matches the crawl
                cineCamPos = Vector3.Lerp(new Vector3(0, 1.65f, -7f), new Vector3(0, 1.7f, 1.2f), k);
                cineCamLook = Vector3.Lerp(new Vector3(0, 1.8f, 20f), new Vector3(0, 1.6f, 16f), k);
                float now = Time.unscaledTime - t0;
                foreach (var m in marchers) {
                    // rise runs from 0 to 1 on each marcher's own clock, and e blends 35%
                    // smoothstep with 65% linear: rise 0.25 gives 0.35 * 0.156 + 0.1625 ≈ 0.22 of
                    // the way.
                    float rise = Mathf.Clamp01((now - m.delay) / march);
                    float e = rise * rise * (3f - 2f * rise) * 0.35f + rise * 0.65f; // slow start
                    var p = Vector3.Lerp(m.a, m.b, e);
                    // While walking, each marcher bobs up to 0.04, phased by its start x so the
                    // bobs do not line up; on arrival the bob stops.
                    p.y = rise < 1f ? Mathf.Abs(Mathf.Sin(now * 7 + m.a.x * 3)) * 0.04f : 0f;
                    if (m.t != null) m.t.localPosition = p;
                }
                // The step sound plays once, 1.2 s into the march.
                if (!stepSfx && now > 1.2f) { stepSfx = true; Sfx.Play("armorhit", 0.22f, 0.5f); }
            });
            foreach (var m in marchers) if (m.t != null) m.t.localPosition = m.b; // rounding error never strands one mid-tunnel
            // A skip set during the march drops the settle move and goes straight to the hold.
            if (!arenaSkip)
                yield return CineFor(2.6f, t => {
                    float k = Ease(t); // both ease in: the first frame is unmoved
                    cineCamPos = Vector3.Lerp(new Vector3(0, 1.7f, 1.2f), hallHoldPos, k);
                    cineCamLook = Vector3.Lerp(new Vector3(0, 1.6f, 16f), hallHoldLook, k);
                    cineFov = Mathf.Lerp(62f, 64f, k);
                });
            // The skip flag is cleared again so it cannot carry over into the hold loop.
            cineEnding = true; arenaSkip = false;
            targetPos = pitOrigin + new Vector3(0, 1.65f, 8);
            hallCine = false; hallHold = true;
            StartCoroutine(HallHoldLoop());
        }

        bool CanUseHere {
            // Needs scripts enabled and idle, explore mode, a loaded map and a nonzero second byte
            // on the party's cell.
            get { return ScriptsOn && !ScriptRunning && state == State.Explore && map != null && map.Byte2(gx, gy) != 0; }
        }

        void UseItemHere(int heroIndex, int slot) {
            if (!CanUseHere) { Say("There is nothing here to use it on."); return; }
            // The shrine sword case is handled first and, if it applies, ends the use.
            if (ShrineSwordUse(heroIndex, slot)) return;
            sheetOpen = false;
            SyncToVm(gx, gy, dir);
            // The item case sets register 133 to 0 and register 136 to 255, where skills and
            // spells put their action id in 133 and 0 in 136.
            vm.R[6] = (byte)heroIndex;
            vm.R[7] = (byte)slot;
            vm.R[133] = 0;
            vm.R[136] = 255;
            scriptStepDir = dir;
            scriptPlace = null;
            // Register 62 is saved before the triggers run.
            scriptArmedBefore = vm.R[62];
            // When the feed applies, hall kind 4 is resumed or started before the script; if no
            // script then runs and the hall was started here, LeaveArena undoes it.
            bool feed = NergalFeedDue(heroIndex, slot);
            bool inHall = hallOn && hallKind == 4;
            if (feed) {
                if (inHall) NergalResume();
                else HallBegin(true, 4);
            }
            // Set only on the final map when the hero and slot index a real item whose name starts
            // with "Silver K"; the index checks run before the item is read.
            irkallaScript = map != null && map.id == FinalMapId && heroIndex >= 0 && heroIndex < party.Length
                && slot >= 0 && slot < party[heroIndex].items.Count
                && party[heroIndex].items[slot].name != null && party[heroIndex].items[slot].name.StartsWith("Silver K");
            StartScript(() => vm.RunTriggers());
            // Still exploring with no script running means no trigger took the use.
            if (state == State.Explore && !ScriptRunning) {
                if (feed && !inHall) LeaveArena();
                Say("Nothing happens.");
            }
        }

        /// <summary>
        /// Skill values 32 to 45 map to actions 160 to 173 (40 gives 168); any other skill gives
        /// -1.
        /// </summary>
        static int SkillActionId(Skill s) {
            int n = (int)s;
            if (n < 32 || n > 45) return -1;
            return n + 128;
        }

        void UseSkillHere(Hero h, Skill s) {
            int action = SkillActionId(s);
            if (action < 0 || !ScriptsOn || ScriptRunning || state != State.Explore || map == null) {
                Say("That skill has no use here.");
                return;
            }
            sheetOpen = false;
            SyncToVm(gx, gy, dir);
            vm.R[6] = (byte)System.Array.IndexOf(party, h);
            vm.R[7] = 0;
            vm.R[133] = (byte)action;
            vm.R[136] = 0;
            // The chance is 0.45 plus 0.15 per skill level, capped at 0.95: level 1 gives 0.60,
            // level 3 gives 0.90 and level 4 or more gives 0.95. The roll reaches the script
            // through register 38.
            bool success = Random.value < Mathf.Min(0.95f, 0.45f + 0.15f * h.SkillLv(s));
            vm.R[38] = (byte)(success ? 1 : 0);
            scriptStepDir = dir;
            scriptPlace = null;
            scriptArmedBefore = vm.R[62];
            StartScript(() => vm.RunTriggers());
            // The message depends on the roll, so a failed roll invites another try.
            if (state == State.Explore && !ScriptRunning)
                Say(success
                    ? h.name + " tries " + Rules.SkillName(s) + " here, but it has no effect."
                    : h.name + " tries " + Rules.SkillName(s) + " here, without luck. Try again.");
        }

        // map 85: once its flag is set, or the party stands at the west end of row 3, the west wall at 2,3 opens
        void DynamicWalls() {
            // Acts only on map 85 with a vm present and scripts enabled.
            if (map == null || map.id != 85 || vm == null || !ScriptsOn) return;
            bool opened = (vm.R[154] & 4) != 0;
            bool atWestEnd = gy == 3 && gx <= 1;
            // && binds before ||, so this returns when neither condition holds, or when there is
            // no west wall at 2,3 to open.
            if (!opened && !atWestEnd || map.WestWall(2, 3) == 0) return;
            // Cell 2,3 starts at byte (3 * width + 2) * 3; the low four bits of its first byte are
            // cleared, the high four kept, and the dungeon is rebuilt.
            int off = (3 * map.width + 2) * 3;
            map.cells[off] = (byte)(map.cells[off] & 0xF0);
            RebuildDungeon();
        }

        /// <summary>
        /// Returns false with nothing changed unless the spell's lowercase name maps to an action
        /// and the current map's script holds a trigger for it. On success it stores the hero, cost
        /// and spell for whatever handles the script's result.
        /// </summary>
        bool TrySpellTrigger(Hero h, SpellDef sp, int cost) {
            if (!ScriptsOn || ScriptRunning || state != State.Explore || map == null
                || !spellActionIds.TryGetValue(sp.name.ToLowerInvariant(), out int action)) return false;
            if (!MapHasSpellTrigger(action)) return false;
            sheetOpen = false;
            SyncToVm(gx, gy, dir);
            vm.R[6] = (byte)System.Array.IndexOf(party, h);
            vm.R[7] = 0;
            vm.R[133] = (byte)action;
            vm.R[136] = 0;
            scriptStepDir = dir;
            scriptPlace = null;
            scriptArmedBefore = vm.R[62];
            pendingSpellHero = h;
            pendingSpellCost = cost;
            pendingSpell = sp;
            StartScript(() => vm.RunTriggers());
            return true;
        }

        /// <summary>
        /// Walks the trigger list in slot 1 of the map's memory. Records are 3 bytes, or 4 when the
        /// first byte is 128, and 255 ends the list; at most 256 records are read. With bytes
        /// 12,a,b,128,a,b,c,255, codes 12 and 128 are tested and the scan stops at the 255.
        /// </summary>
        bool MapHasSpellTrigger(int id) {
            byte[] mem = vm.Mem(map.id);
            int p = vm.SlotOffset(map.id, 1);
            if (mem == null || p < 0) return false;
            for (int n = 0; p < mem.Length && n < 256; n++) {
                int code = mem[p];
                if (code == 255) break;
                p += code == 128 ? 4 : 3;
                if (code == id) return true;
            }
            return false;
        }

        static float ReadSecs(string text, float min = 4f, float max = 26f) {
            // 2.5 s plus one second per 16 characters, kept between min and max: 80 characters
            // give 7.5, 10 give 4 and 500 give 26.
            return Mathf.Clamp(2.5f + (text == null ? 0 : text.Length) / 16f, min, max);
        }

        void ChapterMark(string title) {
            VideoRecorder.Mark(title);
            if (pacedLog != null)
                File.AppendAllText(pacedLog, (Time.realtimeSinceStartup - pacedT0).ToString("0.0", CultureInfo.InvariantCulture)
                    + "\t" + title + System.Environment.NewLine);
        }

        /// <summary>
        /// Logs a state line every 20 real seconds and stops at the first check that finds videoRun
        /// false.
        /// </summary>
        IEnumerator PacedWatch() {
            while (true) {
                yield return new WaitForSecondsRealtime(20f);
                if (!videoRun) yield break;
                Debug.Log("[Paced] t=" + (Time.realtimeSinceStartup - pacedT0).ToString("0")
                    + " state=" + state
                    + " map=" + (map != null ? map.id : -1)
                    + " hall=" + hallOn + "/" + hallKind
                    + " arena=" + arenaOn
                    + " cine=" + arenaCine
                    + " film=" + filmOn
                    + " beat=" + beatOpenFlag
                    + " dlg=" + (questDlg != null)
                    + " script=" + (sh != null ? sh.Pending.ToString() : "-")
                    + " pit=" + pitOn
                    + " credits=" + creditsOpen
                    + " foes=" + foes.Count);
            }
        }

        void VideoStart() {
            StartCoroutine(PacedWatch());
            string[] args = System.Environment.GetCommandLineArgs();
            int vi = System.Array.IndexOf(args, "-video");
            // -paced only matters without -video: it writes a chapter log starting with an Intro
            // line at 0.0 and does not record.
            if (vi < 0 && System.Array.IndexOf(args, "-paced") >= 0) {
                videoRun = true;
                pacedT0 = Time.realtimeSinceStartup;
                pacedLog = "E:/Unity/DragonWars/Video/paced_chapters.txt";
                Directory.CreateDirectory(Path.GetDirectoryName(pacedLog));
                File.WriteAllText(pacedLog, "0.0\tIntro" + System.Environment.NewLine);
                return;
            }
            if (vi < 0) return;
            videoRun = true;
            // The output path is the argument after -video unless that argument starts with '-',
            // and otherwise a fixed default.
            string outPath = vi + 1 < args.Length && !args[vi + 1].StartsWith("-") ? args[vi + 1] : "E:/Unity/DragonWars/Video/dragonwars_epics.mp4";
            int fi = System.Array.IndexOf(args, "-ffmpeg");
            string ffmpeg = fi >= 0 && fi + 1 < args.Length ? args[fi + 1] : null;
            VideoRecorder.Begin(outPath, ffmpeg);
            VideoRecorder.Mark("Intro");
        }

        // a one-shot warp file: "map x y dir" plus optional words, read once and deleted
        SaveData WarpFromFile(SaveData s) {
            try {
                // Skipped during self-tests, without heroes or without a file. Any exception is
                // logged and the save is returned with whatever was already changed.
                if (selfTestRun || s == null || s.heroes == null || !File.Exists(WarpFile)) return s;
                // Spaces, newlines, tabs and commas all separate words, so "85 2,3 1 gem" parses
                // as map 85, x 2, y 3, facing 1 plus gem.
                string[] words = File.ReadAllText(WarpFile).Split(new[] { ' ', '\n', '\r', '\t', ',' }, System.StringSplitOptions.RemoveEmptyEntries);
                // The file is deleted before parsing, so a malformed file is not tried again.
                File.Delete(WarpFile);
                // Unless the first four words are integers, the save comes back unchanged.
                if (words.Length < 4 || !int.TryParse(words[0], out int wm) || !int.TryParse(words[1], out int wx)
                    || !int.TryParse(words[2], out int wy) || !int.TryParse(words[3], out int wd)) return s;
                s.map = wm;
                s.gx = wx;
                s.gy = wy;
                s.dir = wd;
                for (int i = 4; i < words.Length; i++) {
                    // Extra words are lowercased and applied in file order, so a film name after
                    // "film:" is lowercased as well.
                    string word = words[i].ToLowerInvariant();
                    if (word == "nergalfresh") warpClearNergal = true;
                    if (word == "reel") warpReel = "";
                    if (word.StartsWith("film:")) warpReel = word.Substring(5);
                    // Removes every item named "Dragon Gem…" from every hero; null entries and
                    // unnamed items are kept.
                    if (word == "queenfresh") {
                        warpClearQueen = true;
                        foreach (SaveHero sh0 in s.heroes)
                            if (sh0.items != null)
                                sh0.items = System.Array.FindAll(sh0.items, it => it == null || it.name == null || !it.name.StartsWith("Dragon Gem"));
                    }
                    // Any item with the same name is removed before one copy is appended to the
                    // first hero, so the hero never holds it twice; mushrooms below follow the
                    // same rule.
                    if (word == "gem" && s.heroes.Length != 0) {
                        warpGem = true;
                        string gm = ChainTemplate("Dragon Gem");
                        if (gm != null) {
                            var items = new List<Item>(s.heroes[0].items ?? new Item[0]);
                            items.RemoveAll(it => it != null && it.name == gm);
                            items.Add(new Item { name = gm });
                            s.heroes[0].items = items.ToArray();
                        }
                    }
                    if (word == "mushrooms" && s.heroes.Length != 0) {
                        string nm = ChainTemplate("Mushroom");
                        if (nm != null) {
                            var items = new List<Item>(s.heroes[0].items ?? new Item[0]);
                            items.RemoveAll(it => it != null && it.name == nm);
                            items.Add(new Item { name = nm });
                            s.heroes[0].items = items.ToArray();
                        }
                    }
                }
                Debug.Log("[Warp] to map " + wm + " at " + wx + "," + wy + " facing " + wd);
            } catch (System.Exception e) {
                Debug.LogWarning("Warp failed: " + e.Message);
            }
            return s;
        }

        /// <summary>
        /// Must run after the vm exists; each flag is cleared when used, so every edit applies
        /// once.
        /// </summary>
        void WarpAfterVm() {
            if (warpGem) {
                warpGem = false;
                // Gem sets bit 64 of register 170 and clears bit 128 of register 186.
                vm.R[170] = (byte)(vm.R[170] | 64);
                vm.R[186] = (byte)(vm.R[186] & 127);
            }
            if (warpClearQueen) {
                warpClearQueen = false;
                // If gem and queenfresh were both given, queenfresh runs second and undoes the gem
                // changes to registers 170 and 186.
                vm.R[185] = (byte)(vm.R[185] & ~3);
                vm.R[170] = (byte)(vm.R[170] & ~64);
                vm.R[186] = 0;
                vm.R[187] = 0;
            }
            if (!warpClearNergal) return;
            warpClearNergal = false;
            // Flag f is a bit in the bytes from register 153, most significant bit first: 10
            // clears 0x20 and 11 clears 0x10 of register 154, and 106 clears 0x20 of register 166.
            foreach (int f in new[] { 10, 11, 106 })
                vm.R[153 + f / 8] &= (byte)(255 ^ (128 >> (f & 7)));
        }
    }
}
