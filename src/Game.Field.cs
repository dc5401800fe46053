/*
 * Builds and explores the current map. LoadMap picks a map (wrapping the index), saves the old
 * map's local flags and restores the new one's, rebuilds the 3D dungeon and its extras, restores
 * the per-map explored grid, and places the party. Movement checks go through Edge, which reads
 * each cell's own north and west walls and reaches into the neighbour for south and east; Blocked
 * and KindAt turn those raw edge codes into passability and minimap drawing. Reveal and
 * RevealSecrets mark cells in `explored`, and RebuildMinimap paints the explored cells, places,
 * found hidden doors and the party wedge into `miniTex`.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DragonWars
{
    public partial class Game
    {
        /// <summary>
        /// Cells the party has seen on the current map, indexed [x, y]; the same array is stored in
        /// exploredByMap, so marks survive leaving and returning.
        /// </summary>
        bool[,] explored;
        MapData map;
        /// <summary>
        /// Minimap texture, reused across rebuilds until the map size changes.
        /// </summary>
        Texture2D miniTex;
        /// <summary>
        /// True on dungeon- and ruin-looking maps; there, edge code 3 counts as a passable hidden
        /// door and searches can find it.
        /// </summary>
        bool secretDoors;

        /// <summary>
        /// A negative startX asks FindStart to choose the start cell and BestDirection to choose
        /// the facing. Otherwise the party faces north at (startX, startY).
        /// </summary>
        void LoadMap(int index, int startX, int startY)
        {
            if (arenaOn) ArenaCleanup();
            int leftId = map != null ? map.id : -1;                       // remember to snapshot local flags on exit
            // The respawn map is forgotten when the party moves to a different map that is not the
            // respawn map itself.
            if (index >= 0 && ((index + file.maps.Length) % file.maps.Length) != mapIndex && file.maps[(index + file.maps.Length) % file.maps.Length].id != respawnMapId)
                respawnMapId = -1;
            // Wraps the index both ways: with 5 maps, index -1 gives (-1 + 5) % 5 = 4, and index 5
            // gives 0, so the PageUp/PageDown hops cycle.
            mapIndex = ((index + file.maps.Length) % file.maps.Length);
            map = file.maps[mapIndex];
            FixMapCells();
            if (vm != null)
            {
                if (keepLocalFlags) keepLocalFlags = false;                    // same map, local flags untouched
                else if (leftId != map.id)
                {
                    // The map being left saves its current flags under its own id. The map being
                    // entered gets its saved flags back, or 0 on a first visit.
                    if (leftId >= 0) mapLocalFlags[leftId] = LocalFlagsNow();
                    SetLocalFlags(mapLocalFlags.TryGetValue(map.id, out int f) ? f : 0);
                }
            }
            secretDoors = DungeonBuilder.LookFor(map.id) == DungeonBuilder.Look.Dungeon || DungeonBuilder.LookFor(map.id) == DungeonBuilder.Look.Ruins;
            if (dungeon != null) Destroy(dungeon);
            // Any walk queued on the old map would point at cells that no longer mean the same
            // thing.
            walkDirs.Clear(); walkTarget = null; resumeTarget = null;
            hotDirty = true;
            if (cam != null && !tourHideHud) fade = 1f;
            if (leftId != map.id) BannerFor(map.id);
            bool indoor = DungeonBuilder.Indoor(map.id);
            dungeon = DungeonBuilder.Build(map, indoor);
            CouncilDoorBuild();
            FerryBuild();
            CrackBuild();
            if (map.id != 70 && !indoor) AddSplashWater();          // the open-air swamp map stays dry land
            // A stored grid is kept only while its size still matches the map; otherwise a fresh
            // all-unexplored grid replaces it.
            if (!exploredByMap.TryGetValue(map.id, out explored) || explored.GetLength(0) != map.width || explored.GetLength(1) != map.height)
                exploredByMap[map.id] = explored = new bool[map.width, map.height];
            // Clearing this lets each event cell fire again on every new visit to a map (see
            // OnArrive).
            seenEvents.Clear();
            DungeonBuilder.Atmosphere(map.id, cam, torch);
            Ambience.Set(DungeonBuilder.LookFor(map.id), map.id);
            bool findStart = startX < 0;
            if (findStart) FindStart(out startX, out startY);
            gx = startX; gy = startY;
            // A chosen start faces the longest straight corridor. An explicit start always faces
            // north (0).
            dir = findStart ? BestDirection(gx, gy) : 0;
            steps = stepsSinceFight = 0;
            targetPos = EyePos(gx, gy);
            targetYaw = yaw = dir * 90f;
            // The camera jumps only when the new position is more than 50 units away (50² = 2500).
            // Nearer moves are left for Glide to travel smoothly.
            if (cam != null && (cam.transform.position - targetPos).sqrMagnitude > 2500f)
            {
                cam.transform.position = targetPos;
                cam.transform.rotation = Quaternion.Euler(0, yaw, 0);
                cam.fieldOfView = BaseFov;
            }
            BuildPlaces();
            QuestsOnMap();
            // Reveal runs last because it needs the final gx/gy and rebuilds the minimap with this
            // map's places.
            Reveal();
            Say(indoor ? "You step into the dark." :
                map.id == 71 ? "The stink of Purgatory, and eyes watching from every doorway." :
                DungeonBuilder.LookFor(map.id) == DungeonBuilder.Look.Bridge ? "Boards creak underfoot; water runs far below." : "Open sky above, and the road ahead.");
        }

        // Mapped SPLASH water cells (open-air water tiles) with a calm water plane.
        void AddSplashWater()
        {
            if (!ScriptsOn) return;
            Material mat = null;
            for (int by = 0; by < map.height; by++)
                for (int bx = 0; bx < map.width; bx++)
                    if (IsSplash(bx, by))
                    {
                        // One material is created on the first splash cell and shared by every
                        // water quad, so a single WaterScroll drives all of them.
                        if (mat == null)
                        {
                            mat = new Material(Shader.Find("Standard") ?? Shader.Find("Legacy Shaders/Diffuse"))
                            { mainTexture = ProceduralArt.Water(new Color(0.05f, 0.20f, 0.40f), new Color(0.60f, 0.82f, 0.95f), 5) };
                            if (mat.HasProperty("_Glossiness")) mat.SetFloat("_Glossiness", 0.9f);
                            dungeon.AddComponent<DungeonBuilder.WaterScroll>().mat = mat;
                        }
                        var w = GameObject.CreatePrimitive(PrimitiveType.Quad);
                        // The quad loses its collider so the water never blocks movement or
                        // clicks.
                        Destroy(w.GetComponent<Collider>());
                        w.name = "Water";
                        w.transform.SetParent(dungeon.transform, false);
                        Vector3 c = DungeonBuilder.CellCenter(bx, by);
                        w.transform.position = new Vector3(c.x, 0.04f, c.z);
                        // Rotating 90° about X lays the quad flat, facing up, just above the floor
                        // at height 0.04.
                        w.transform.rotation = Quaternion.Euler(90f, 0, 0);
                        w.transform.localScale = new Vector3(2f, 2f, 1f);
                        w.GetComponent<MeshRenderer>().sharedMaterial = mat;
                    }
        }

        // ---------------- Exploration ----------------
        // 0=north 1=east 2=south 3=west
        int BestDirection(int cx, int cy)
        {
            // Counts open cells in a straight line from (cx, cy) in each direction. The strict >
            // keeps the lower direction on ties, so north wins a draw.
            int best = 0, bestLen = -1;
            for (int d = 0; d < 4; d++)
            {
                int len = 0, x = cx, y = cy;
                while (!Blocked(x, y, d))
                {
                    x += Dx[d]; y += Dy[d];
                    // The step that leaves the map is undone by the break before it is counted.
                    if (x < 0 || y < 0 || x >= map.width || y >= map.height) break;
                    len++;
                }
                if (len > bestLen) { bestLen = len; best = d; }
            }
            return best;
        }

        void FindStart(out int sx, out int sy)
        {
            // Label every open region, then start in the biggest one, at the cell
            // closest to the middle of the map.
            int[,] region = new int[map.width, map.height];
            // Region id 0 means "not yet labelled", so sizes[0] is a placeholder and real ids
            // start at 1.
            var sizes = new List<int> { 0 };
            var q = new Queue<Vector2Int>();
            for (int y = 0; y < map.height; y++)
                for (int x = 0; x < map.width; x++)
                {
                    // Every cell gets a region, even one walled in on all sides (a region of size
                    // 1).
                    if (region[x, y] != 0) continue;
                    int id = sizes.Count;
                    sizes.Add(0);
                    region[x, y] = id;
                    q.Enqueue(new Vector2Int(x, y));
                    while (q.Count > 0)
                    {
                        var c = q.Dequeue();
                        sizes[id]++;
                        for (int d = 0; d < 4; d++)
                        {
                            if (Blocked(c.x, c.y, d)) continue;
                            int nx = c.x + Dx[d], ny = c.y + Dy[d];
                            if (nx < 0 || ny < 0 || nx >= map.width || ny >= map.height) continue;
                            if (region[nx, ny] != 0) continue;
                            region[nx, ny] = id;
                            q.Enqueue(new Vector2Int(nx, ny));
                        }
                    }
                }
            // On a size tie the lower id wins, which is the region first met in the row-by-row
            // scan.
            int best = 1;
            for (int i = 2; i < sizes.Count; i++) if (sizes[i] > sizes[best]) best = i;
            // With an empty map no region 1 exists, so the start stays at (0, 0).
            sx = sy = 0;
            int bd = int.MaxValue;
            for (int y = 0; y < map.height; y++)
                for (int x = 0; x < map.width; x++)
                    if (region[x, y] == best)
                    {
                        // Manhattan distance to the centre: on a 16×16 map, cell (5, 9) scores
                        // |5−8| + |9−8| = 4. Ties keep the first cell in scan order.
                        int d = Mathf.Abs(x - map.width / 2) + Mathf.Abs(y - map.height / 2);
                        if (d < bd) { bd = d; sx = x; sy = y; }
                    }
        }

        /// <summary>
        /// Eye height 1.3 above the cell centre. Both the camera target and the far-jump check use
        /// it.
        /// </summary>
        static Vector3 EyePos(int cx, int cy)
        {
            Vector3 c = DungeonBuilder.CellCenter(cx, cy);
            return new Vector3(c.x, 1.3f, c.z);
        }

        // Edge attribute of the given cell at a compass side (0N 1E 2S 3W).
        // North and west belong to the cell; south/east to the neighbour.
        int Edge(int cx, int cy, int d)
        {
            // Off-map and last-row/column south or east edges return 1, which Blocked treats as a
            // wall.
            if (cx < 0 || cy < 0 || cx >= map.width || cy >= map.height) return 1;
            if (d == 0) return map.NorthWall(cx, cy);
            if (d == 3) return map.WestWall(cx, cy);
            // The south edge of (x, y) is the north wall of (x, y+1), so each shared wall is
            // stored only once.
            if (d == 2) return cy + 1 < map.height ? map.NorthWall(cx, cy + 1) : 1;
            return cx + 1 < map.width ? map.WestWall(cx + 1, cy) : 1;
        }
        bool Blocked(int cx, int cy, int d)
        {
            int e = Edge(cx, cy, d);
            // Codes 0 and 2 are passable. Code 3 is passable only on secret-door maps. Every other
            // code blocks.
            if (e == 0 || e == 2) return false;
            if (e == 3 && secretDoors) return false; // a hidden door still opens for it to be used
            return true;
        }

        /// <summary>
        /// Number of open sides of a cell, from 0 to 4, using the same rules as movement.
        /// </summary>
        int OpenCount(int cx, int cy)
        {
            int n = 0;
            for (int d = 0; d < 4; d++) if (!Blocked(cx, cy, d)) n++;
            return n;
        }

        /// <summary>
        /// Marks the 7×7 square centred on the party, clipped at the map borders, then redraws the
        /// whole minimap.
        /// </summary>
        void Reveal()
        {
            for (int y = -3; y <= 3; y++)
                for (int x = -3; x <= 3; x++)
                {
                    int ix = gx + x, iy = gy + y;
                    if (ix < 0 || iy < 0 || ix >= map.width || iy >= map.height) continue;
                    explored[ix, iy] = true;
                }
            RebuildMinimap();
        }

        // 1 door, 2 wall, 0 open.
        static int Kind(int edge) { return edge == 2 ? 1 : edge == 0 ? 0 : 2; }
        /// <summary>
        /// Found hidden doors are keyed as (cy·width + cx)·4 + d. On a 10-wide map, the east side
        /// of (3, 2) is (2·10 + 3)·4 + 1 = 93. Unfound ones fall through to Kind, which draws code
        /// 3 as wall.
        /// </summary>
        int KindAt(int cx, int cy, int d)
        {
            int e = Edge(cx, cy, d);
            if (e == 3 && shownSecrets.TryGetValue(map.id, out HashSet<int> shown) && shown.Contains((cy * map.width + cx) * 4 + d)) return 1;
            return Kind(e);
        }

        // Hidden doors stay off the map until a search finds them; a found one
        // is then drawn as a door.
        int RevealSecrets(int r)
        {
            // −1 tells the caller this map has no hidden doors, which is different from "searched
            // and found 0".
            if (!secretDoors) return -1;
            if (!shownSecrets.TryGetValue(map.id, out HashSet<int> shown)) shownSecrets[map.id] = shown = new HashSet<int>();
            int n = 0;
            // Searches a square of radius r clipped to the map. HashSet.Add returns false for an
            // edge already found, so repeats are not counted.
            for (int y = Mathf.Max(0, gy - r); y <= Mathf.Min(map.height - 1, gy + r); y++)
                for (int x = Mathf.Max(0, gx - r); x <= Mathf.Min(map.width - 1, gx + r); x++)
                    for (int d = 0; d < 4; d++)
                        if (Edge(x, y, d) == 3 && shown.Add((y * map.width + x) * 4 + d))
                        {
                            explored[x, y] = true;               // a found door shows its whole cell
                            n++;
                        }
            // The newly marked cells appear on the minimap at its next rebuild.
            return n;
        }

        void RebuildMinimap()
        {
            const int s = 9;         // screen pixels per maze cell: doors and walls are readable
            const int margin = 9;    // room around the maze
            // Each cell is 9×9 pixels, with a 9-cell border around the maze: a 20×10 map gives a
            // 342×252 texture.
            int tw = map.width + 2 * margin, th = map.height + 2 * margin;
            int w = tw * s, h = th * s;
            if (miniTex == null || miniTex.width != w || miniTex.height != h)
            {
                miniTex = new Texture2D(w, h, TextureFormat.RGBA32, false);
                // Point filtering keeps the 2-pixel wall and door bands sharp when the texture is
                // scaled on screen.
                miniTex.filterMode = FilterMode.Point;
                miniTex.wrapMode = TextureWrapMode.Clamp;
            }
            var px = new Color32[w * h];
            var wall = new Color32(210, 190, 140, 255);
            var floor = new Color32(52, 46, 62, 255);
            var door = new Color32(196, 118, 52, 255);
            var water = new Color32(46, 98, 170, 255);
            var you = new Color32(230, 40, 30, 255);
            for (int y = 0; y < map.height; y++)
                for (int x = 0; x < map.width; x++)
                {
                    if (!explored[x, y]) continue;
                    // A known trap that the party has sensed gets a 2×2 dot at the cell's centre
                    // (pixels 3–4 on each axis when s is 9).
                    bool trapSeen = trapCells.ContainsKey(y * map.width + x) && TrapSensed(x, y);
                    bool sw = !DungeonBuilder.Indoor(map.id) && IsSplash(x, y);
                    for (int yy = 0; yy < s; yy++)
                        for (int xx = 0; xx < s; xx++)
                        {
                            int k = 0;
                            // The outer two pixels on each side take that side's kind. Max makes a
                            // corner show wall over door over open.
                            if (yy < 2) k = Mathf.Max(k, KindAt(x, y, 0));
                            if (xx < 2) k = Mathf.Max(k, KindAt(x, y, 3));
                            if (yy >= s - 2) k = Mathf.Max(k, KindAt(x, y, 2));
                            if (xx >= s - 2) k = Mathf.Max(k, KindAt(x, y, 1));
                            // Unity texture rows start at the bottom, so map row y is flipped with
                            // h − 1 − … to keep north at the top.
                            px[(h - 1 - ((y + margin) * s + yy)) * w + (x + margin) * s + xx] =
                                trapSeen && xx >= s / 2 - 1 && xx <= s / 2 && yy >= s / 2 - 1 && yy <= s / 2 ? you :
                                k == 2 ? wall : k == 1 ? door : sw && map.id != 70 ? water : floor;
                        }
                }
            // Place markers are 3×3 squares at the cell centre. They are painted after the cells
            // so they sit on top, and only on explored cells.
            foreach (var p in places)
            {
                if (!explored[p.x, p.y]) continue;
                Color32 c = KindColor[p.kind];
                for (int yy = -1; yy <= 1; yy++)
                    for (int xx = -1; xx <= 1; xx++)
                        px[(h - 1 - ((p.y + margin) * s + s / 2 + yy)) * w + (p.x + margin) * s + s / 2 + xx] = c;
            }
            // you: the party's own wedge, pointing the way it is facing
            float fx = Dx[dir], fy = Dy[dir];
            for (int yy = 0; yy < s; yy++)
                for (int xx = 0; xx < s; xx++)
                {
                    // u and v are the pixel's offset from the cell centre, between −0.5 and 0.5.
                    // along runs in the facing direction, and across is the distance from that
                    // axis.
                    float u = (xx + 0.5f) / s - 0.5f, v = (yy + 0.5f) / s - 0.5f;
                    float along = u * fx + v * fy, across = Mathf.Abs(-u * fy + v * fx);
                    if (along < -0.4f || along > 0.46f) continue;
                    // A triangle: the tip is at along 0.46, and the base at along −0.4 has
                    // half-width 0.5·0.86 = 0.43.
                    if (across > (0.5f) * (0.46f - along)) continue;
                    px[(h - 1 - ((gy + margin) * s + yy)) * w + (gx + margin) * s + xx] = new Color32(255, 220, 80, 255);
                }
            // Apply uploads the pixel array to the GPU; without it the minimap would keep showing
            // the old picture.
            miniTex.SetPixels32(px);
            miniTex.Apply();
        }

    }
}
