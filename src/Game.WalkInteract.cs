using System;
using System.Collections;
using System.Collections.Generic;
#if UNITY_EDITOR
using UnityEditor;
#endif
using UnityEngine;
using DragonWars.Vm;

namespace DragonWars
{
    public partial class Game : MonoBehaviour
    {
        const string IrkallaStageId = "irkalla";
        bool encounterPending;
        Place faceFor;
        Place hot;
        int hotDist;
        bool irkallaScript;
        bool irkallaWalking;
        bool journalOpen;
        Transfer pendingTransfer;
        float pruneTimer;
        Place resumeTarget;
        int resumeTries;
        Place walkTarget;

        /// <summary>Dijkstra from (sx,sy): step cost = 10, plus 250 for entering a marked tile that is not the goal. Also returns the direction used to reach each tile (-1 at the start).</summary>
        void Distances(int sx, int sy, int goalX, int goalY, out int[] dist, out int[] from)
        {
            int w = map.width, h = map.height;
            dist = new int[w * h]; from = new int[w * h];
            for (int i = 0; i < dist.Length; i++) { dist[i] = int.MaxValue; from[i] = -1; }
            var pq = new SortedSet<long>();   // (dist<<32 | tile) as a priority queue
            dist[sy * w + sx] = 0; pq.Add((0L << 32) | (uint)(sy * w + sx));
            while (pq.Count > 0)
            {
                long cur = pq.Min; pq.Remove(cur);
                int d = (int)(cur >> 32), t = (int)(cur & 0xffffffff);
                if (d > dist[t]) continue;
                int x = t % w, y = t / w;
                for (int dir = 0; dir < 4; dir++)
                {
                    if (Blocked(x, y, dir)) continue;
                    int nx = x + Dx[dir], ny = y + Dy[dir];
                    if (nx < 0 || ny < 0 || nx >= w || ny >= h || IsSplash(nx, ny)) continue;
                    int cost = 10 + (map.Byte2(nx, ny) != 0 && !(nx == goalX && ny == goalY) ? 250 : 0);   // stepping onto a marked tile costs +250, unless that is the goal tile
                    int nd = d + cost, nt = ny * w + nx;
                    if (nd < dist[nt]) { dist[nt] = nd; from[nt] = dir; pq.Add(((long)nd << 32) | (uint)nt); }
                }
            }
        }

        List<int> FindPath(int sx, int sy, int tx, int ty)
        {
            if (sx == tx && sy == ty) return new List<int>();
            Distances(sx, sy, tx, ty, out int[] dist, out int[] from);
            int w = map.width;
            if (dist[ty * w + tx] == int.MaxValue) return null;
            var path = new List<int>();
            int px = tx, py = ty;
            while (px != sx || py != sy)
            {
                int dir = from[py * w + px];
                path.Add(dir);
                px -= Dx[dir]; py -= Dy[dir];
            }
            path.Reverse();
            return path;
        }

        void Turn(int d)
        {
            int diff = (d - dir + 4) & 3;
            if (diff == 1) targetYaw += 90; else if (diff == 3) targetYaw -= 90; else if (diff == 2) targetYaw += 180;
            dir = d;
            RebuildMinimap();
        }

        void WalkTo(Place p, bool resume = false)
        {
            if (state != State.Explore || p == null) return;
            if (!resume) { resumeTries = 0; resumeTarget = null; }
            var path = FindPath(gx, gy, p.x, p.y);
            if (path == null) { Say("There is no way through to the " + p.label.ToLowerInvariant() + " from here."); return; }
            sheetOpen = false;   // walking closes the roster sheet
            faceFor = p;
            if (path.Count == 0)
            {
                // F or a click on the party's own tile arrives there again
                lastStepDir = dir;
                if (ScriptsOn && !ScriptRunning) vm.R[62] = 0;
                OnArrive(); return;
            }
            if (ScriptsOn && !ScriptRunning && vm.R[62] != 0 && map.Byte2(p.x, p.y) == vm.R[62]) vm.R[62] = 0;
            walkDirs.Clear();
            walkDirs.AddRange(path);
            walkTarget = p;
            Say(p.kind == 4 ? "You go to speak with the " + p.label.ToLowerInvariant() + "." : "You head for: " + p.label + ".");
        }

        void InteractTick()
        {
            if (ritualBusy) return;
            if (FinaleLock) { HidePlacesForFinale(); return; }   // no place is interactive on a final map
            pruneTimer -= Time.deltaTime;
            if (pruneTimer <= 0f) { pruneTimer = 0.6f; PruneSpentPlaces(); }
            if (hotMap != map.id || hotGx != gx || hotGy != gy || hotDir != dir) hotDirty = true;
            if (walkDirs.Count > 0)
            {
                bool canceled = Input.GetKeyDown(KeyCode.W) || Input.GetKeyDown(KeyCode.A) || Input.GetKeyDown(KeyCode.S) || Input.GetKeyDown(KeyCode.D)
                             || Input.GetKeyDown(KeyCode.Q) || Input.GetKeyDown(KeyCode.E)
                             || Input.GetKeyDown(KeyCode.UpArrow) || Input.GetKeyDown(KeyCode.DownArrow) || Input.GetKeyDown(KeyCode.LeftArrow) || Input.GetKeyDown(KeyCode.RightArrow)
                             || Input.GetKeyDown(KeyCode.Escape);
                if (canceled || pendingTransfer != null || encounterPending) { walkDirs.Clear(); walkTarget = null; if (canceled) resumeTarget = null; }   // only a key stops resume; a blocked walk keeps it
                else if (!Moving())
                {
                    int step = walkDirs[0];
                    if (dir != step) { Turn(step); }               // turn to face the route before stepping
                    else { walkDirs.RemoveAt(0); Step(step);        // a step that fought, changed maps, or ended the game cancels the rest
                        if (state != State.Explore || ScriptRunning || pendingTransfer != null || map == null) { if (walkTarget != null && (gx != walkTarget.x || gy != walkTarget.y)) resumeTarget = walkTarget; walkDirs.Clear(); walkTarget = null; }
                    }
                }
                if (walkDirs.Count == 0) { walkTarget = null; hotDirty = true; }   // a walk ends on any stop; the prompt for the new tile is never delayed
                return;
            }
            if (resumeTarget != null)
            {
                if (Input.GetKeyDown(KeyCode.W) || Input.GetKeyDown(KeyCode.A) || Input.GetKeyDown(KeyCode.S) || Input.GetKeyDown(KeyCode.D)
                 || Input.GetKeyDown(KeyCode.Q) || Input.GetKeyDown(KeyCode.E)
                 || Input.GetKeyDown(KeyCode.UpArrow) || Input.GetKeyDown(KeyCode.DownArrow) || Input.GetKeyDown(KeyCode.LeftArrow) || Input.GetKeyDown(KeyCode.RightArrow)) resumeTarget = null;
                else if (!Moving() && !ScriptRunning && !scriptFinishing && pendingTransfer == null && !encounterPending && !sheetOpen)
                {
                    var resume = resumeTarget; resumeTarget = null;
                    if (resumeTries++ < 5) { WalkTo(resume, true); return; }
                }
            }
            if (faceFor != null && !Moving() && !ScriptRunning && !scriptFinishing && pendingTransfer == null && !encounterPending)
            {
                var fp = faceFor; faceFor = null;
                if (fp.root != null && gx == fp.x && gy == fp.y && (fp.kind == 4 || fp.kind == 2))
                {
                    var to = fp.root.transform.position - DungeonBuilder.CellCenter(fp.x, fp.y); to.y = 0f;   // arriving on the place's tile turns the party toward its model
                    if (to.sqrMagnitude > 0.04f)
                    {
                        int bestDir = 0; float bestDot = -2f;
                        for (int d2 = 0; d2 < 4; d2++) { float dot = Vector3.Dot(to.normalized, Dir3[d2]); if (dot > bestDot) { bestDot = dot; bestDir = d2; } }
                        if (bestDir != dir) Turn(bestDir);
                    }
                }
            }
            if (hotDirty) ComputeHot();
            if (Input.GetKeyDown(KeyCode.Space) || Input.GetKeyDown(KeyCode.F))
                if (Time.unscaledTime >= uiBlockedUntil && hot != null && !sheetOpen && !placesOpen && !chartOpen && !journalOpen && pendingTransfer == null)
                    WalkTo(hot);
        }

        /// <summary>Picks F's target: a place on the party's own tile first, else the nearest reachable one
        /// within nine steps, with places ahead preferred; unreachable places are marked sealed</summary>
        void ComputeHot()
        {
            hotDirty = false;
            hotMap = map.id; hotGx = gx; hotGy = gy; hotDir = dir;
            hot = null; hotDist = 0;
            sealedPlaces.Clear();
            if (places.Count == 0) return;
            Distances(gx, gy, -1, -1, out int[] dist, out int[] from);
            foreach (var p in places)
                if (dist[p.y * map.width + p.x] == int.MaxValue && (p.x != gx || p.y != gy)) sealedPlaces.Add(p);
            int best = int.MaxValue;
            foreach (var p in places)
            {
                if (p.x == gx && p.y == gy)
                {
                    if (p.kind == 1 || p.kind == 2 || p.kind == 4) { best = -1000; hot = p; hotDist = 0; }
                    continue;
                }
                int d = dist[p.y * map.width + p.x];
                if (d == int.MaxValue) continue;
                int away = (d - 250) / 10;
                if (away > 9 || p.kind == 6) continue;
                bool ahead = (p.x - gx) * Dx[dir] + (p.y - gy) * Dy[dir] > 0;
                int score = away * 10 - (ahead ? 12 : 0);
                if (score < best) { best = score; hot = p; hotDist = away; }
            }
        }

        static Rect Pill(float cx, float y, float w) { return new Rect(cx - w * 0.5f, y, w, 32f); }

        /// <summary>The top-center action bar names F's place, or the walk's destination while walking</summary>
        void DrawInteractHint()
        {
            if (FinaleLock || state != State.Explore || sheetOpen || placesOpen || pendingTransfer != null || rosterHub || rosterMode != RosterMode.None) return;
            bool walking = walkDirs.Count > 0 && walkTarget != null;
            if (!walking && hot == null) return;
            string text = walking ? "Walking to: " + walkTarget.label + "     (any move key stops)"
                                  : VerbFor(hot) + (hotDist > 1 ? "     " + hotDist + " steps" : "");
            Color col = walking ? new Color(0.92f, 0.9f, 0.85f) : KindColor[hot.kind];
            GUIStyle f = bold; Color fc = f.normal.textColor; TextAnchor fa = f.alignment;
            float width = Mathf.Clamp(text.Length * 9.2f + (walking ? 40f : 120f), 280f, 800f);
            Rect bar = Pill(640f, 504f, width); bar.height = 36f;
            GUI.DrawTexture(bar, panel);
            GUI.color = col; GUI.DrawTexture(new Rect(bar.x, bar.y, 4f, bar.height), white); GUI.DrawTexture(new Rect(bar.xMax - 4f, bar.y, 4f, bar.height), white); GUI.color = Color.white;
            float textX = bar.x + 14f;
            if (!walking)
            { Rect key = new Rect(bar.x + 12f, bar.y + 6f, 62f, 24f); GUI.color = new Color(col.r, col.g, col.b, 0.9f); GUI.DrawTexture(key, white); GUI.color = Color.white; f.alignment = TextAnchor.MiddleCenter; f.normal.textColor = new Color(0.08f, 0.07f, 0.09f); GUI.Label(key, "SPACE", f); textX = bar.x + 84f; }
            f.alignment = TextAnchor.MiddleLeft; f.normal.textColor = col; GUI.Label(new Rect(textX, bar.y, bar.xMax - textX - 8f, bar.height), text, f);
            f.normal.textColor = fc; f.alignment = fa;

        }

        /// <summary>Clickable spots over the places in view, with a small verb pill on hover</summary>
        void DrawInteractSpots()
        {
            if (FinaleLock || state != State.Explore || sheetOpen || placesOpen || pendingTransfer != null || cam == null || places.Count == 0 || rosterHub || rosterMode != RosterMode.None) return;
            float scale = Screen.height / 720f, ox = (Screen.width - 1280f * scale) * 0.5f;
            Place ptr = null; Rect pr = default;
            foreach (var p in places)
            {
                if (sealedPlaces.Contains(p)) continue;                        // out of reach from here
                Vector3 sp = cam.WorldToScreenPoint(p.anchor);
                if (sp.z < 0.8f || sp.z > 16f) continue;
                float cx = (sp.x - ox) / scale, cy = (Screen.height - sp.y) / scale;
                float size = Mathf.Clamp(230f / sp.z, 44f, 170f);
                Rect r = new Rect(cx - size * 0.5f, cy - size * 0.1f, size, size * 1.3f);
                if (r.center.y < 110f || r.center.y > 540f || r.center.x > 1050f || r.center.x < 5f) continue;   // under the hint pill / out of the map panel
                if (GUI.Button(r, GUIContent.none, GUIStyle.none)) { WalkTo(p); return; }
                if (r.Contains(Event.current.mousePosition)) { ptr = p; pr = r; }
            }
            if (ptr != null)
            {
                GUI.color = KindColor[ptr.kind];
                GUI.DrawTexture(new Rect(pr.x, pr.y, pr.width, 2f), white); GUI.DrawTexture(new Rect(pr.x, pr.yMax - 2f, pr.width, 2f), white);
                GUI.DrawTexture(new Rect(pr.x, pr.y, 2f, pr.height), white); GUI.DrawTexture(new Rect(pr.xMax - 2f, pr.y, 2f, pr.height), white);
                GUI.color = Color.white;
                string hint = "Click: " + VerbFor(ptr);
                Rect pill = Pill(Mathf.Clamp(pr.center.x, 200f, 880f), Mathf.Max(112f, pr.y - 36f), hint.Length * 9f + 30f);
                GUI.DrawTexture(pill, panel);
                var h = small; h.alignment = TextAnchor.MiddleCenter; GUI.Label(pill, hint, h); h.alignment = TextAnchor.MiddleLeft;
            }
        }

        /// <summary>The speaker shown for Irkalla while her scene runs on the first final map</summary>
        Speaker IrkallaSpeaking()
        {
            if (!irkallaScript || map == null || map.id != FinalMapId) return null;
            if (!speakers.TryGetValue(IrkallaStageId, out var sp))
            {
                MonsterType look = Look("Irkalla", new Color(0.85f, 0.45f, 0.3f), 1, 1f);
                sp = new Speaker { name = "Irkalla", look = look, art = ProceduralArt.MonsterPortrait(look) };
                try
                {
                    Texture2D art = Scenery.Portrait(Scenery.Role.Merchant, "", 0, "NPC_Character_female_03");
                    if (art != null) sp.art = art;
                }
                catch (Exception e) { Debug.LogWarning("[Portrait] " + e.Message); }
                speakers[IrkallaStageId] = sp;
            }
            return sp;
        }

        Transform FindIrkalla()
        {
            if (dungeon == null) return null;
            foreach (var t in dungeon.GetComponentsInChildren<Transform>(true))
                if (t.name == "Irkalla") return t;
            return null;
        }

        void DropIrkallaChains()
        {
            if (dungeon == null) return;
            var chains = new List<GameObject>();
            foreach (var t in dungeon.GetComponentsInChildren<Transform>(true))
                if (Array.IndexOf(IrkallaChains, t.name) >= 0) chains.Add(t.gameObject);
            foreach (var c in chains) Destroy(c);
        }

        /// <summary>On entering the first final map after she has left: no chains, no Irkalla, no light</summary>
        void IrkallaOnMap()
        {
            irkallaWalking = false;
            if (map == null || map.id != FinalMapId || QuestStage(IrkallaStageId) == 0) return;
            DropIrkallaChains();
            var who = FindIrkalla();
            if (who != null) Destroy(who.gameObject);
            foreach (var t in dungeon.GetComponentsInChildren<Transform>(true))
                if (t.name == "Irkalla light") Destroy(t.gameObject);
        }

        void IrkallaGone()
        {
            questStage[IrkallaStageId] = 1;
            irkallaWalking = false;
            if (map == null || map.id != FinalMapId || dungeon == null) return;
            DropIrkallaChains();
            var who = FindIrkalla();
            if (who != null) Destroy(who.gameObject);
            foreach (var t in dungeon.GetComponentsInChildren<Transform>(true))
                if (t.name == "Irkalla light") Destroy(t.gameObject);
            Say("Irkalla has gone out over the ash, and out of the Pit.");
        }

        void IrkallaTick()
        {
            irkallaScript = false;
            ClamGoneTick();
            SmithToldTick();
            ChronicleTick();
            if (vm != null && map != null && QuestStage("irkpotion") == 0 && QuestBit(vm.R, 106) && state == State.Explore)
            {
                questStage["irkpotion"] = 1;
                bool hasPotion = false;
                foreach (var h in party)
                    if (h.items.Exists(it => it.name != null && it.name.StartsWith("Water Pot"))) hasPotion = true;
                string potion = null;
                foreach (var key in itemTemplates.Keys)
                    if (key.StartsWith("Water Pot")) { potion = key; break; }
                if (!hasPotion && potion != null)
                {
                    GiveItem(new Item { name = potion });
                    Say("Irkalla's vial: a Water Potion, to breathe the waters of the surface realm.");
                    Sfx.Play("found", 0.6f, 1f);
                }
            }
            if (irkallaWalking || map == null || map.id != FinalMapId || dungeon == null || vm == null || QuestStage(IrkallaStageId) != 0 || !QuestBit(vm.R, 106)) return;
            if (state != State.Explore || beatOpenFlag || questDlg != null || Moving() || FinaleLock || filmOn) return;
            if (!beatsSeen.Contains("irkallafree") && FilmsAllowed()) return;
            var who = FindIrkalla();
            if (who == null) return;
            StartCoroutine(IrkallaLeaves(who));
        }

        /// <summary>Freed, she turns to the party, then walks out along the path to the map's exit</summary>
        IEnumerator IrkallaLeaves(Transform who)
        {
            irkallaWalking = true;
            questStage[IrkallaStageId] = 1;
            var folk = who.GetComponentInChildren<Scenery.Folk>(true);
            if (folk != null) folk.chained = false;
            if (folk != null) { folk.faceCamera = false; folk.Shout("Namtar will answer for this."); }
            DropIrkallaChains();
            Sfx.Play("buff", 0.6f, 1f);
            float t0 = Time.time;
            while (Time.time - t0 < 2.2f && who != null && cam != null)
            {
                var toCam = cam.transform.position - who.position; toCam.y = 0f;
                if (toCam.sqrMagnitude > 0.01f) who.rotation = Quaternion.Slerp(who.rotation, Quaternion.LookRotation(toCam), 6f * Time.deltaTime);
                yield return null;
            }
            Vector3 start = who.position; start.z -= 1f; start.x -= 0.3f;
            var route = new List<Vector3> { start, DungeonBuilder.CellCenter(3, 14), DungeonBuilder.CellCenter(2, 14) };
            var exit = places.Find(p => p.kind == 1 && p.label != null && p.label.Contains("Mystic Woods"));
            if (exit == null) exit = places.Find(p => p.kind == 1 && FindPath(2, 14, p.x, p.y) != null);
            if (exit != null)
            {
                var path = FindPath(2, 14, exit.x, exit.y);
                if (path != null)
                {
                    int x = 2, y = 14;
                    foreach (int d in path) { x += Dx[d]; y += Dy[d]; route.Add(DungeonBuilder.CellCenter(x, y)); }
                }
            }
            if (folk != null) folk.walking = true;
            foreach (var target in route)
            {
                while (who != null && map != null && map.id == FinalMapId)
                {
                    Vector3 pos = who.position, to = target - pos; to.y = 0f;
                    if (to.sqrMagnitude < 0.01f) break;
                    who.rotation = Quaternion.Slerp(who.rotation, Quaternion.LookRotation(to), 8f * Time.deltaTime);
                    who.position = pos + to.normalized * Mathf.Min(to.magnitude, 1.9f * Time.deltaTime);
                    yield return null;
                }
                if (who == null || map == null || map.id != FinalMapId) break;
            }
            if (who != null && map != null && map.id == FinalMapId)
            {
                Destroy(who.gameObject);
                foreach (var t in dungeon.GetComponentsInChildren<Transform>(true))
                    if (t.name == "Irkalla light") Destroy(t.gameObject);
                Say("Irkalla climbs the stairs out of the Pit and is gone.");
            }
            irkallaWalking = false;
        }

        void ClamScratchFlag()
        {
            if (map == null || map.id != 92 || vm == null) return;
            foreach (var h in party)
                if (h.items.Exists(it => it.name != null && (it.name.StartsWith("Skull") || it.name.StartsWith("Freedom") || it.name.StartsWith("Sword of Fr")))) return;
            vm.SetFlag(1, 185, false);
        }

        void ClamReask(int x, int y)
        {
            if (map == null || map.id != 92 || x != 1 || y != 1 || vm == null) return;
            foreach (var h in party)
                if (h.items.Exists(it => it.name != null && (it.name.StartsWith("Clam") || it.name.StartsWith("Skull") || it.name.StartsWith("Freedom"))))
                { questStage["clamtaken"] = 1; break; }
            if (QuestStage("clamtaken") != 0 || vm.GetFlag(14, 153)) return;
            vm.SetFlag(1, 185, false);
            vm.SetFlag(31, 153, false);
        }

        void ClamGoneTick()
        {
            if (map == null || map.id != 92 || dungeon == null || state != State.Explore) return;
            foreach (var h in party)
                if (h.items.Exists(it => it.name != null && (it.name.StartsWith("Clam") || it.name.StartsWith("Skull") || it.name.StartsWith("Freedom"))))
                { questStage["clamtaken"] = 1; break; }
            if (QuestStage("clamtaken") == 0) return;
            foreach (var t in dungeon.GetComponentsInChildren<Transform>(true))
                if (t != null && t.name == "Giant clam") Destroy(t.gameObject);
        }

        void SmithToldTick()
        {
            if (map == null || map.id != 86 || vm == null || state != State.Explore || QuestStage("smithtold") != 0 || !vm.GetFlag(15, 153)) return;
            questStage["smithtold"] = 1;
            Say("The dwarven smith accepts the Skull of Roba. \"I will do what must be done,\" he says. \"Return to the Island of Woe and your blade will appear.\"");
            Float("The smith takes the skull: your blade waits on the Isle of Woe", new Vector2(640f, 200f), new Color(1f, 0.85f, 0.4f), true, 1.3f);
            Sfx.Play("levelup", 0.7f, 1f);
        }

        /// <summary>Display name for a map id</summary>
        static string LandName(int id)
        {
            if (LandNames.TryGetValue(id, out var n)) return n;
            if (DestNames.TryGetValue(id, out var d)) return char.ToUpperInvariant(d[0]) + d.Substring(1);
            switch (id)
            {
                case 73: return "The bridge at Lansk";
                case 77: return "The Lansk bridge barracks";
                case 81: return "Quag";
                case 82: return "The Quag bridge";
                case 83: return "The far bridge";
                case 92: return "The sunken grotto";
                case 100: return "The gamewarden's ford";
                case 101: return "The Eastern Isles";
                case 106: return "The Slave Estate gate";
                case 107: return "Mog's Slave Estate";
                default: return "Land " + (id - 70);
            }
        }

        // --- Journal: J toggles the journal, Esc closes it ---
        void JournalInput()
        {
            if (state != State.Explore) { journalOpen = false; return; }
            if (Input.GetKeyDown(KeyCode.J)) { journalOpen = !journalOpen; return; }
            if (journalOpen && Input.GetKeyDown(KeyCode.Escape)) journalOpen = false;
        }

        /// <summary>How far the story has come, from the maps explored (maps 70 and 71 are the overland)</summary>
        int StoryStage()
        {
            int cities = 0; bool nonLand = false;
            foreach (var kv in exploredByMap) { cities++; if (kv.Key != 70 && kv.Key != 71) nonLand = true; }
            if (cities <= 1 && !nonLand) return 0;   // nothing witnessed yet
            if (!nonLand) return 1;                  // still only the overland
            if (cities < 6) return 2;                // a few maps beyond the overland
            return 3;                                // six or more maps explored
        }
    }
}
