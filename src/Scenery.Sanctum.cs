/*
 * Builds three pieces of scenery at runtime from Unity primitives, point lights and generated
 * materials. The first is a crevice beside grid cell (5,8), with a second crack at (4,7). The
 * second is a sunken sanctum whose floor, corner rocks and walls cover only cells reachable from
 * cell (6,8). The third is a large distant vista of lava, cliffs, a tower and stone masses. Each
 * builder makes its own root GameObject under the given parent. Sizes and tilts come from Rand01
 * and Hash called with loop indices, cell coordinates and constants, and FireBand with its cached
 * texture is shared by all three.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DragonWars
{
    /// <summary>Scene-specific scenery built procedurally from primitives and deterministic seeds; no external
    /// texture travels with the build.</summary>
    public static partial class Scenery
    {
        // ===================== Mountain 74 (old2.csv) =====================

        static void Crevice74(Transform parent, MapData m)
        {
            Vector3 plNow = DungeonBuilder.CellCenter(5, 8);
            // pX is one unit from the center of cell (5,8) along +x, the side whose edge type sets
            // withhold; slabs, ledges, lights and the fissure are all offset from pX and plNow.z.
            float pX = plNow.x + 1f;
            // withhold holds when that edge has type 0 or 2, the types Sanctum74's flood fill also
            // crosses; it switches between a wide fissure with climbing gear and a narrow one with
            // a dark column.
            bool withhold = DungeonBuilder.EdgeType(m, 5, 8, 1) == 0 || DungeonBuilder.EdgeType(m, 5, 8, 1) == 2;

            Transform root = new GameObject("Crevice").transform;
            root.SetParent(parent, false);
            var rockDark = Lit(new Color(0.11f, 0.105f, 0.12f), 0.12f);
            var rockMid = Lit(new Color(0.20f, 0.20f, 0.23f), 0.15f);
            var snow = Lit(new Color(0.75f, 0.88f, 1.00f), 0.6f);
            var gorge = Lit(new Color(0.010f, 0.010f, 0.015f), 0.0f);

            // The fissure and glow strip are both centered at colTop * 0.5, so their bottoms sit
            // on y = 0.
            float colTop = 2.5f;
            // Rock slabs along the lip, each with a frost cap on top.
            for (int o = 0; o < 9; o++)
            {
                // Nine slabs, 0.22 apart and centered on the cell: o = 0 gives z - 0.88 and o = 8
                // gives z + 0.88.
                float z = plNow.z + (o - 4) * 0.22f;
                // With a Rand01 value of 0.5, w = 2.15 and thk = 0.45.
                float w = 1.6f + 1.1f * Rand01(o, 3, 41);
                float thk = 0.34f + 0.22f * Rand01(o, 5, 42);
                // When withheld, slabs o = 2 to 6 are skipped, leaving four and a gap for the
                // 1.2-deep fissure. Otherwise only o = 4 is dropped, leaving eight around the
                // 0.34-deep crack.
                bool abridged = !withhold && Mathf.Abs(o - 4) == 0;
                if (withhold && Mathf.Abs(o - 4) <= 2) continue;
                if (abridged) continue;
                // Each slab is centered at half its height so it stands on the ground, and is
                // pulled back from pX by 0.3 of its thickness. Materials alternate by slab parity.
                var slab = Prim(PrimitiveType.Cube, root, new Vector3(pX - 0.18f - thk * 0.3f, w * 0.5f, z),
                    new Vector3(thk, w, 0.30f), (o % 2 == 0) ? rockDark : rockMid, "Slab");
                // A yaw near 90 degrees (±15) turns each slab along the crack, with small pitch
                // and roll jitter.
                slab.transform.localRotation = Quaternion.Euler(Rand01(o, 7, 43) * 10f - 5f,
                    (Rand01(o, 9, 44) - 0.5f) * 30f + 90f, Rand01(o, 11, 45) * 14f - 7f);
                var cap = Prim(PrimitiveType.Sphere, root, new Vector3(pX - 0.30f, w + 0.02f, z),
                    new Vector3(thk * 1.3f, 0.20f, 0.45f), snow, "FrostCap");
                cap.transform.localRotation = Quaternion.Euler(0, 90f, 0);
            }

            // The crack itself.
            Prim(PrimitiveType.Cube, root, new Vector3(pX + 0.02f, colTop * 0.5f, plNow.z),
                new Vector3(0.10f, colTop, withhold ? 1.2f : 0.34f), gorge, "Fissure");

            // Light at the lip: warm when withheld, blue otherwise.
            var lampGO = new GameObject("FissureLight");
            lampGO.transform.SetParent(root, false);
            // transform.position is in world space, so the light lands on this point whatever the
            // root's offset.
            lampGO.transform.position = new Vector3(pX - 0.4f, 1.2f, plNow.z);
            var lamp = lampGO.AddComponent<Light>();
            lamp.type = LightType.Point;
            lamp.color = withhold ? new Color(0.9f, 0.75f, 0.5f) : new Color(0.5f, 0.75f, 1.0f);
            lamp.range = 3.2f; lamp.intensity = withhold ? 1.1f : 1.6f;

            // Ledges step past one another up the wall.
            for (int t = 0; t < 6; t++)
            {
                // Ledges alternate sides of the crack at z ± 0.34 and climb 0.34 per step, from y
                // = 0.35 to 2.05; roll cycles -8, 0 and 8 degrees.
                float sgn = (t % 2 == 0) ? -0.34f : 0.34f;
                var ledge = Prim(PrimitiveType.Cube, root, new Vector3(pX - 0.20f, 0.35f + t * 0.34f, plNow.z + sgn),
                    new Vector3(0.20f, 0.07f, 0.26f), snow, "Ledge");
                ledge.transform.localRotation = Quaternion.Euler(0, 90f, (t % 3 - 1) * 8f);
            }
            // Pitons and a rope, only when withheld.
            if (withhold)
            {
                var iron = Lit(new Color(0.25f, 0.25f, 0.28f), 0.5f);
                var hemp = Lit(new Color(0.55f, 0.42f, 0.25f), 0.05f);
                for (int r = 0; r < 4; r++)
                {
                    // Pitons sit at y = 0.45 to 1.95, 0.72 along z beside the wide fissure; the
                    // 90-degree roll lays each cylinder flat.
                    var peg = Prim(PrimitiveType.Cylinder, root, new Vector3(pX - 0.26f, 0.45f + r * 0.5f, plNow.z + 0.72f),
                        new Vector3(0.05f, 0.10f, 0.05f), iron, "Piton");
                    peg.transform.localRotation = Quaternion.Euler(0f, 0f, 90f);
                }
                // Unity's cylinder is 2 units tall, so a y-scale of 1.25 centered at 1.25 makes a
                // rope from the ground up to y = 2.5.
                var rope = Prim(PrimitiveType.Cylinder, root, new Vector3(pX - 0.30f, 1.25f, plNow.z + 0.72f),
                    new Vector3(0.05f, 1.25f, 0.05f), hemp, "Rope");
                rope.transform.localRotation = Quaternion.Euler(0f, 0f, 3f);
            }

            // Glowing strip inside the fissure, rock teeth along both lips, fire behind.
            var glowMat = Flat(new Color(1f, 0.30f, 0.10f, 1f));
            // glow is kept because its renderer's material is handed to the RedPulse at the end.
            // It stands 0.34 past pX, behind the fissure cube at pX + 0.02.
            var glow = Prim(PrimitiveType.Cube, root, new Vector3(pX + 0.34f, colTop * 0.5f, plNow.z),
                new Vector3(0.04f, colTop * 0.95f, withhold ? 1.1f : 0.6f), glowMat, "FissureGlow");
            for (int side = -1; side <= 1; side += 2)
            {
                // Each lip gets 14 teeth stacked 0.30 apart, from y = 0.15 to 4.05; side is -1 or
                // +1 and, through side + 3, also changes the Rand01 arguments.
                for (int teeth = 0; teeth < 14; teeth++)
                {
                    float y = 0.15f + teeth * 0.30f;
                    float dep = 0.20f + 0.16f * Rand01(teeth, side + 3, 61);
                    float hgt = 0.5f + 0.5f * Rand01(teeth, side + 3, 62);
                    // Teeth sit at z offset side * (0.51 - dep / 2), so deeper teeth reach further
                    // into the gap; dep = 0.28 puts the tooth 0.37 from the cell center.
                    var tooth = Prim(PrimitiveType.Cube, root,
                        new Vector3(pX - 0.20f - 0.10f * Rand01(teeth, side + 3, 63), y, plNow.z + side * (0.46f - dep * 0.5f + 0.05f)),
                        new Vector3(0.25f + dep, hgt, 0.2f), ((teeth + side) % 2 == 0) ? rockDark : rockMid, "Tooth");
                    // Roll magnitude is 12 + 38 × Rand01, mirrored by side and flipped on odd
                    // teeth so neighbours lean opposite ways.
                    tooth.transform.localRotation = Quaternion.Euler(0f, 90f + (Rand01(teeth, side + 3, 64) - 0.5f) * 20f,
                        side * (12f + 38f * Rand01(teeth, side + 3, 65)) * (teeth % 2 == 0 ? 1f : -1f));
                }
            }
            // FireBand puts the bottom of this 5-tall band at y = 0, just past the glow strip.
            FireBand(root, new Vector3(pX + 0.3f, 0f, plNow.z), withhold ? 1.1f : 1.1f, 5f, 1.00f, "FissureFire");
            if (!withhold)
            {
                // Centered at 2.5, the 5-tall column rests on the ground inside the narrow crack.
                var dark = Prim(PrimitiveType.Cube, root, new Vector3(pX + 0.10f, 2.5f, plNow.z),
                    new Vector3(0.4f, 5f, 0.85f), Flat(new Color(0.010f, 0.008f, 0.010f)), "FissureColumn");
                dark.transform.localRotation = Quaternion.Euler(0, 90f, 1.5f);
            }

            // Second crack at (4,7): a fire band, a dark column and a pulsing red light.
            Vector3 pit = DungeonBuilder.CellCenter(4, 7);
            // The second crack uses the same +1 x offset from its cell center; its fire, column
            // and light are built whether or not withhold holds.
            float pitX = pit.x + 1f;
            FireBand(root, new Vector3(pitX + 1.3f, 0f, pit.z), 2.2f, 6f, 1.00f, "GapFire");
            var dark2 = Prim(PrimitiveType.Cube, root, new Vector3(pitX + 0.8f, 3.5f, pit.z),
                new Vector3(0.5f, 7f, 1.6f), Flat(new Color(0.010f, 0.008f, 0.010f)), "GapColumn");
            dark2.transform.localRotation = Quaternion.Euler(0f, 0f, 1.2f);
            var lamp2Go = new GameObject("GapLight");
            lamp2Go.transform.SetParent(root, false);
            lamp2Go.transform.position = new Vector3(pitX + 1.5f, 1.0f, pit.z);
            var lamp2 = lamp2Go.AddComponent<Light>();
            lamp2.type = LightType.Point;
            lamp2.color = new Color(1f, 0.15f, 0.05f);
            lamp2.range = 3f;
            lamp2.intensity = 4f;
            // This RedPulse is given only a lamp; glow and baseColor are left at whatever it
            // defaults to.
            lamp2Go.AddComponent<RedPulse>().lamp = lamp2;

            var pulseGo = new GameObject("FissurePulse");
            pulseGo.transform.SetParent(root, false);
            pulseGo.transform.position = new Vector3(pX + 0.25f, 0.6f, plNow.z);
            var pulse = pulseGo.AddComponent<Light>();
            pulse.type = LightType.Point;
            pulse.color = new Color(1f, 0.15f, 0.05f);
            pulse.range = 2.2f;
            pulse.intensity = 4.0f;
            var rp = pulseGo.AddComponent<RedPulse>();
            rp.lamp = pulse;
            // Renderer.material returns this renderer's own material instance, so changes made
            // through rp.glow reach this strip only.
            rp.glow = glow.GetComponent<Renderer>().material;
            rp.baseColor = new Color(1f, 0.18f, 0.06f);
        }

        /// <summary>
        /// Creates a new Sprites/Default material on every call. NamtarVista74 keeps its results in
        /// locals and reuses them across many pieces.
        /// </summary>
        static Material Flat(Color c)
        {
            return new Material(Shader.Find("Sprites/Default")) { color = c };
        }

        // One shared vertical alpha-gradient texture, drawn on an upright quad per fire band.
        static Texture2D SkyFireTexture()
        {
            // The texture is built on the first call; later calls return the cached skyFireTex.
            if (skyFireTex != null) return skyFireTex;
            // The texture is 4 pixels wide and 64 tall, and only the vertical gradient matters;
            // Clamp keeps the top and bottom rows from blending into each other under bilinear
            // filtering.
            var t = new Texture2D(4, 64, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Bilinear;
            skyFireTex = t;
            for (int y = 0; y < 64; y++)
            {
                // u runs from 0 on row 0, the bottom in Unity texture coordinates, to 1 on row 63.
                float u = y / 63f;
                // The colour reaches the red end at u = 0.625, because u * 1.6 is clamped at 1
                // from there on.
                var col = Color.Lerp(new Color(1f, 0.78f, 0.35f), new Color(0.85f, 0.12f, 0.05f), Mathf.Clamp01(u * 1.6f));
                // Alpha falls from 0.95 at the bottom to 0 at the top; at row 32, u ≈ 0.508 and
                // alpha ≈ 0.49^1.8 × 0.95 ≈ 0.27.
                col.a = Mathf.Pow(1f - u, 1.8f) * 0.95f;
                for (int x = 0; x < 4; x++) skyFireTex.SetPixel(x, y, col);
            }
            // Apply uploads the SetPixel writes so they are used when the texture is drawn.
            skyFireTex.Apply();
            return skyFireTex;
        }
        /// <summary>
        /// Builds one upright quad whose bottom edge sits at pos.y, with width running along z
        /// after the 90-degree yaw; alpha scales the texture's own alpha through the material
        /// colour.
        /// </summary>
        static GameObject FireBand(Transform parent, Vector3 pos, float width, float height, float alpha, string name)
        {
            var g = GameObject.CreatePrimitive(PrimitiveType.Quad);
            // Object.Destroy removes the collider at the end of the frame, so the band does not
            // block movement or raycasts from then on.
            Object.Destroy(g.GetComponent<Collider>());
            g.name = name;
            g.transform.SetParent(parent, false);
            g.transform.position = pos + Vector3.up * height * 0.5f;
            g.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
            g.transform.localScale = new Vector3(width, height, 1f);
            // Each band gets its own material, while all bands share the one texture.
            g.GetComponent<Renderer>().sharedMaterial = new Material(Shader.Find("Sprites/Default"))
            {
                mainTexture = SkyFireTexture(),
                color = new Color(1f, 1f, 1f, alpha)
            };
            return g;
        }
        // ===================== Sunken Sanctum 92 (old2.csv) =====================

        static void Sanctum74(Transform parent, MapData m)
        {
            // Cells reachable from the spawn through open edges and doors.
            var reach = new HashSet<Vector2Int>();
            // dir 0 steps to (0,-1), 1 to (+1,0), 2 to (0,+1) and 3 to (-1,0); EdgeType(m, x, y,
            // dir) is read with the same dir.
            int[] stepX = { 0, 1, 0, -1 };
            int[] stepY = { -1, 0, 1, 0 };
            var spawn = new Vector2Int(6, 8);
            var opening = new Vector2Int(8, 12);
            var queue = new Queue<Vector2Int>();
            queue.Enqueue(spawn);
            reach.Add(spawn);
            // reach.Add returns false for a cell already seen, so each in-bounds cell is queued at
            // most once and the loop ends.
            while (queue.Count > 0)
            {
                var cur = queue.Dequeue();
                for (int dir = 0; dir < 4; dir++)
                {
                    int edge = DungeonBuilder.EdgeType(m, cur.x, cur.y, dir);
                    if (edge == 0 || edge == 2)
                    {
                        var next = new Vector2Int(cur.x + stepX[dir], cur.y + stepY[dir]);
                        if (next.x >= 0 && next.y >= 0 && next.x < m.width && next.y < m.height && reach.Add(next))
                            queue.Enqueue(next);
                    }
                }
            }

            // Add the shortest path to the opening, also crossing type-3 edges.
            var cameFrom = new Dictionary<Vector2Int, Vector2Int>();
            // A second breadth-first search also crosses type-3 edges and records each cell's
            // predecessor. Breadth-first order finds cells by step count, so the chain back from
            // the opening is a shortest path.
            var seen = new HashSet<Vector2Int> { spawn };
            var search = new Queue<Vector2Int>();
            search.Enqueue(spawn);
            bool found = false;
            // The search stops once the opening is found. If it is never reached, found stays
            // false and reach keeps only the flood-fill cells.
            while (search.Count > 0 && !found)
            {
                var cur = search.Dequeue();
                for (int dir = 0; dir < 4; dir++)
                {
                    int edge = DungeonBuilder.EdgeType(m, cur.x, cur.y, dir);
                    if (edge != 0 && edge != 2 && edge != 3) continue;
                    var next = new Vector2Int(cur.x + stepX[dir], cur.y + stepY[dir]);
                    if (next.x >= 0 && next.y >= 0 && next.x < m.width && next.y < m.height && seen.Add(next))
                    {
                        cameFrom[next] = cur;
                        search.Enqueue(next);
                        if (next == opening) { found = true; break; }
                    }
                }
            }
            if (found)
            {
                // The walk follows predecessors from the opening and stops at spawn. Every seen
                // cell except spawn has a cameFrom entry, so each lookup succeeds.
                var step = opening;
                while (true)
                {
                    reach.Add(step);
                    if (step == spawn) break;
                    step = cameFrom[step];
                }
            }

            Transform root = new GameObject("Sanctum").transform;
            root.SetParent(parent, false);

            var rockA = Lit(new Color(0.085f, 0.08f, 0.09f), 0.18f);
            var rockB = Lit(new Color(0.14f, 0.13f, 0.15f), 0.22f);
            var ground = Lit(new Color(0.06f, 0.055f, 0.06f), 0.1f);
            var snow = Lit(new Color(0.9f, 0.92f, 0.98f), 0.3f);
            // builtWalls holds a key for each wall built, so an edge shared by two reached cells
            // gets a single wall.
            var builtWalls = new HashSet<long>();

            foreach (var cell in reach)
            {
                Vector3 center = DungeonBuilder.CellCenter(cell.x, cell.y);
                Prim(PrimitiveType.Quad, root, new Vector3(center.x, 0.02f, center.z), new Vector3(2f, 2f, 1f), ground, "BlackGround")
                    .transform.rotation = Quaternion.Euler(90f, 0f, 0f);

                // Rocks and spikes in some cell corners.
                CaveKit kit = CaveKit.Get();
                // Corner pieces are skipped when CaveKit.Get() returns null.
                if (kit != null)
                {
                    for (int corner = 0; corner < 4; corner++)
                    {
                        // cell.x * 4 + corner gives each corner of each cell in a row its own Hash
                        // input.
                        int hash = Hash(cell.x * 4 + corner, cell.y, 213);
                        if (hash % 5 > 1) continue;
                        // Corners 0 and 2 go to -x, and 0 and 1 to -z. Different bit ranges of the
                        // hash pick offset, type, scale and yaw. For hash = 1000: 1000 % 5 = 0
                        // keeps the corner, x offset = 0.7 + (125 % 25) / 100 = 0.7, z offset =
                        // 0.77, (1000 >> 11) % 3 = 0 picks a rock, and scale = 0.4.
                        Vector3 pos = center + new Vector3((corner % 2 == 0 ? -1f : 1f) * (0.7f + (hash >> 3) % 25 / 100f), 0f,
                            (corner < 2 ? -1f : 1f) * (0.7f + (hash >> 7) % 25 / 100f));
                        // Rocks use "rock" pieces when the kit has them, else "stone".
                        if ((hash >> 11) % 3 == 0)
                            CavePiece(root, kit.Pick(kit.Has("rock") ? "rock" : "stone", hash >> 5), pos, 0.4f + (hash >> 13) % 70 / 100f,
                                false, (hash >> 5) % 360, 1f, 1.3f, new Color(0.28f, 0.27f, 0.3f));
                        else
                            CavePiece(root, kit.Pick("spike", hash >> 5), pos, 1.2f + (hash >> 13) % 100 / 100f * 2.8f,
                                false, (hash >> 5) % 360, 1f, 0.9f, null);
                    }
                }

                // Solid edges become rock walls with spires and snow, each shared edge once.
                for (int dir = 0; dir < 4; dir++)
                {
                    if (DungeonBuilder.EdgeType(m, cell.x, cell.y, dir) != 1) continue;
                    // wx and wy give each edge its lower grid coordinate, so a neighbour's
                    // matching edge gets the same pair: cell (3,4) dir 2 and cell (3,5) dir 0 both
                    // give (3,5).
                    int wx = dir == 1 ? cell.x + 1 : cell.x;
                    int wy = dir == 2 ? cell.y + 1 : cell.y;
                    bool horiz = dir == 0 || dir == 2;
                    // The key packs the edge with horizontal edges in the low bit, so horizontal
                    // (3,5) gives (3 × 64 + 5) × 2 + 1 = 395. Keys stay distinct while wy is in
                    // 0..63.
                    long key = (wx * 64L + wy) * 2L + (horiz ? 1 : 0);
                    if (!builtWalls.Add(key)) continue;
                    // The wall sits one unit from the cell center, at the rim of the 2 × 2 floor
                    // quad; dir 0 maps to +z and dir 2 to -z.
                    Vector3 edgeMid = horiz
                        ? new Vector3(center.x, 0f, center.z + (dir == 0 ? 1f : -1f))
                        : new Vector3(center.x + (dir == 1 ? 1f : -1f), 0f, center.z);
                    for (int piece = -1; piece <= 1; piece++)
                    {
                        float off = piece * 0.68f;
                        int seed = wx * 131 + wy * 71 + piece * 17 + (horiz ? 7 : 0);
                        // With a Rand01 value of 0.5 a block is 7.75 tall; centering it at half
                        // height stands it on y = 0.
                        float height = 5.5f + 4.5f * Rand01(wx + piece, wy, 91);
                        Vector3 basePos = edgeMid + (horiz ? new Vector3(off, 0f, 0f) : new Vector3(0f, 0f, off));
                        // Blocks are 0.8 along the edge and spaced 0.68 apart, so the three
                        // overlap into one wall; seed parity picks rockA or rockB.
                        var wall = Prim(PrimitiveType.Cube, root, basePos + Vector3.up * height * 0.5f,
                            new Vector3(horiz ? 0.8f : 1.05f, height, horiz ? 1.05f : 0.8f), (seed & 1) == 0 ? rockA : rockB, "RockWall");
                        wall.transform.localRotation = Quaternion.Euler(Rand01(wx, wy + piece, 92) * 4f - 2f,
                            Rand01(wx, wy, 93) * 10f - 5f, Rand01(wx + piece, wy, 94) * 4f - 2f);
                        // Each spire is centered 1.1 above its block top; only the middle block
                        // gets a snow cap.
                        var spire = Prim(PrimitiveType.Cube, root, basePos + Vector3.up * (height + 1.1f),
                            new Vector3(0.5f, 2.6f + 2f * Rand01(wx, wy + piece, 95), 0.5f), rockA, "Spire");
                        spire.transform.localRotation = Quaternion.Euler(Rand01(wx, wy, 96) * 14f - 7f,
                            Rand01(wx + piece, wy, 97) * 90f, Rand01(wx, wy + piece, 98) * 14f - 7f);
                        if (piece == 0)
                            Prim(PrimitiveType.Sphere, root, basePos + Vector3.up * (height + 0.05f), new Vector3(1.1f, 0.35f, 1.1f), snow, "WallSnow");
                    }
                }
            }

            // Pulsing red glow on the floor between (13,12) and (14,13).
            Vector3 glowA = DungeonBuilder.CellCenter(13, 12);
            Vector3 glowB = DungeonBuilder.CellCenter(14, 13);
            Vector3 glowMid = (glowA + glowB) * 0.5f;
            var floorMat = new Material(Shader.Find("Sprites/Default"))
            {
                mainTexture = GlowTexture(),
                color = new Color(1f, 0.2f, 0.05f, 0.9f)
            };
            var floorGlow = GameObject.CreatePrimitive(PrimitiveType.Quad);
            Object.Destroy(floorGlow.GetComponent<Collider>());
            floorGlow.name = "FloorGlow";
            floorGlow.transform.SetParent(root, false);
            // At y = 0.06 the glow lies above the floor quads at 0.02.
            floorGlow.transform.position = new Vector3(glowMid.x, 0.06f, glowMid.z);
            floorGlow.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
            floorGlow.transform.localScale = new Vector3(5.2f, 5.2f, 1f);
            floorGlow.GetComponent<Renderer>().sharedMaterial = floorMat;

            // A range-8 light sits 0.5 above the glow. Its RedPulse gets the light, the floor glow
            // material and pure red.
            var floorLightGo = new GameObject("FloorGlowLight");
            floorLightGo.transform.SetParent(root, false);
            floorLightGo.transform.position = new Vector3(glowMid.x, 0.5f, glowMid.z);
            var floorLight = floorLightGo.AddComponent<Light>();
            floorLight.type = LightType.Point;
            floorLight.color = new Color(1f, 0.15f, 0.05f);
            floorLight.range = 8f;
            floorLight.intensity = 3f;
            var floorPulse = floorLightGo.AddComponent<RedPulse>();
            floorPulse.lamp = floorLight;
            floorPulse.glow = floorMat;
            floorPulse.baseColor = Color.red;

            // These two cells get lights whether or not they are in reach; (8,12) is the opening.
            foreach (var spot in new[] { new Vector2Int(7, 7), new Vector2Int(8, 12) })
            {
                var abyssGo = new GameObject("AbyssLight");
                abyssGo.transform.SetParent(root, false);
                Vector3 spotCenter = DungeonBuilder.CellCenter(spot.x, spot.y);
                abyssGo.transform.position = spotCenter + new Vector3(1.2f, 2.2f, 0f);
                var abyss = abyssGo.AddComponent<Light>();
                abyss.type = LightType.Point;
                abyss.color = new Color(1f, 0.45f, 0.18f);
                abyss.range = 9f;
                abyss.intensity = 1.25f;
            }
        }
        // Distant vista: lava horizon, cliff lip, a tower with ribs, spire and lit windows, stone masses and
        // falling streams, all from fixed seeds and childed to the scene root.
        static void NamtarVista74(Transform parent)
        {
            Transform root = new GameObject("NamtarVista").transform;
            root.SetParent(parent, false);
            float zCenter = -24f;
            Material dark = Flat(new Color(0.015f, 0.012f, 0.016f));
            Material darkRed = Flat(new Color(0.05f, 0.03f, 0.03f));
            Material darkBlue = Flat(new Color(0.03f, 0.025f, 0.035f));

            // Horizon planes: two layered lava fields.
            FireBand(root, new Vector3(190f, -10f, zCenter), 520f, 150f, 0.85f, "AbyssHorizon");
            // Each band's bottom sits at pos.y, so they span y = -10 to 140 and y = -22 to 48.
            FireBand(root, new Vector3(88f, -22f, zCenter), 300f, 70f, 1.00f, "AbyssGlow");

            // The dropoff lip: cliff columns fading into the abyss.
            for (int s = 0; s < 46; s++)
            {
                // 46 shards are spread evenly over 170 units of z, from zCenter - 85 to zCenter +
                // 85.
                float t = s / 45f;
                float z = zCenter + (t - 0.5f) * 170f;
                float x = 70f + Rand01(s, 4, 71) * 14f;
                // The power 1.5 pulls heights toward 5; a Rand01 value of 0.5 gives about 10.7.
                float h = 5f + 16f * Mathf.Pow(Rand01(s, 5, 72), 1.5f);
                float wd = 3f + 5f * Rand01(s, 6, 73);
                // Centered at 0.4 h - 6, each shard's bottom is at -0.1 h - 6, below y = -6.
                var shard = Prim(PrimitiveType.Cube, root,
                    new Vector3(x, h * 0.4f - 6f, z), new Vector3(wd, h, wd * 0.8f), (s % 3 == 0) ? darkRed : dark, "LipShard");
                shard.transform.rotation = Quaternion.Euler(Rand01(s, 7, 74) * 20f - 10f, Rand01(s, 8, 75) * 90f,
                    Rand01(s, 9, 76) * 24f - 12f);
            }

            // The tower: a tapering stack, each block its own tilt.
            var tower = new Vector3(135f, 0f, zCenter + 6f);
            for (int b = 0; b < 70; b++)
            {
                float t = b / 69f;
                // t^0.75 tapers fastest near the base. For b = 35, t ≈ 0.507 and the width before
                // jitter is about 26.2, then scaled by 0.7 + 0.5 × Rand01.
                float w = Mathf.Lerp(52f, 9f, Mathf.Pow(t, 0.75f)) * (0.7f + 0.5f * Rand01(b, 1, 77));
                float y = -25f + t * 135f;
                var block = Prim(PrimitiveType.Cube, root,
                    tower + new Vector3((Rand01(b, 2, 78) - 0.5f) * w * 0.5f, y, (Rand01(b, 3, 79) - 0.5f) * w * 0.5f),
                    new Vector3(w, 5f + 9f * Rand01(b, 4, 80), w * (0.6f + 0.4f * Rand01(b, 5, 81))), (b % 4 == 0) ? darkRed : ((b % 4 == 1) ? darkBlue : dark), "TowerBlock");
                block.transform.rotation = Quaternion.Euler(Rand01(b, 6, 82) * 22f - 11f, Rand01(b, 7, 83) * 90f,
                    Rand01(b, 8, 84) * 22f - 11f);
            }

            // Rib buttresses and the spire.
            for (int r = 0; r < 9; r++)
            {
                // sgn runs from 0 to 1 in eighths. Higher ribs rise 62, shift 6 along x, shorten
                // from 38 to 26 and roll from 38 to 52 degrees.
                float sgn = r / 8f;
                var rib = Prim(PrimitiveType.Cube, root, tower + new Vector3(-26f + sgn * 6f, 20f + sgn * 62f, -16f + sgn * 4f),
                    new Vector3(3.2f, 38f - sgn * 12f, 3.2f), dark, "Rib");
                rib.transform.rotation = Quaternion.Euler(0, 12f, 38f + sgn * 14f);
            }
            // The spire is centered 118 above the tower base, above the top block row at 110.
            Prim(PrimitiveType.Cube, root, tower + new Vector3(0, 118f, 0), new Vector3(7f, 44f, 7f), dark, "TowerSpire").transform.rotation = Quaternion.Euler(4f, 20f, -6f);
            // Scattered lit windows on the tower's near face.
            var vent = Flat(new Color(1f, 0.62f, 0.2f));
            var vip = Flat(new Color(1f, 0.9f, 0.55f));
            for (int v = 0; v < 38; v++)
            {
                float y = -4f + 110f * Rand01(v, 1, 85);
                // The window offset uses the tower's -25 to 110 span and a 26-to-6 taper, so
                // windows follow the narrowing -x face; at y = 50, w ≈ 14.9.
                float w = Mathf.Lerp(26f, 6f, Mathf.Clamp01((y + 25f) / 135f));
                var win = Prim(PrimitiveType.Quad, root,
                    tower + new Vector3(-w - 0.5f, y, (Rand01(v, 2, 86) - 0.5f) * w * 1.6f),
                    new Vector3(0.9f + 1.4f * Rand01(v, 3, 87), 1.8f + 2.6f * Rand01(v, 4, 88), 1f), (v % 5 == 0) ? vip : vent, "TowerWindow");
                win.transform.rotation = Quaternion.Euler(0, 90f, 0);
            }

            // Scattered stone masses out toward the horizon, leaving room around the tower.
            for (int a = 0; a < 170; a++)
            {
                float x = 92f + 340f * Mathf.Pow(Rand01(a, 21, 101), 0.8f);
                // The z spread widens with distance: at x = 200 it is 380 wide, zCenter ± 190.
                float z = zCenter + (Rand01(a, 22, 102) - 0.5f) * (160f + x * 1.1f);
                // Candidates within 34 of the tower on both axes are dropped, so fewer than 170
                // masses may be built.
                if (Mathf.Abs(x - tower.x) < 34f && Mathf.Abs(z - tower.z) < 34f) continue;
                float wd = 6f + 20f * Rand01(a, 23, 103);
                float ht = 6f + 26f * Rand01(a, 24, 104);
                var rock = Prim(PrimitiveType.Cube, root, new Vector3(x, -34f + ht * 0.3f, z),
                    new Vector3(wd, ht, wd * (0.5f + Rand01(a, 25, 105))), (a % 5 == 0) ? darkRed : ((a % 2 == 0) ? dark : darkBlue), "StoneMass");
                rock.transform.rotation = Quaternion.Euler(Rand01(a, 26, 106) * 40f - 20f, Rand01(a, 27, 107) * 180f,
                    Rand01(a, 28, 108) * 40f - 20f);
            }
            // Streams over the lip, with embers and ash below.
            for (int g = 0; g < 3; g++)
                Stream(root, new Vector3(52f, 1.5f + g * 2f, zCenter + (g - 1) * 16f), (g == 1) ? new Color(0.8f, 0.8f, 0.8f, 0.55f) : new Color(1f, 0.50f, 0.18f, 0.9f), 26f, new Vector2(0.08f, 0.30f), new Vector2(4f, 7f), 16f, 9f, 0.1f).transform.rotation = Quaternion.Euler(0, 0, 90f);
            // Each of four z lanes gets an orange stream at x = 74 and a dark one at x = 80.
            for (int e = 0; e < 4; e++)
            {
                Stream(root, new Vector3(74f, -18f, zCenter + (e - 1.5f) * 22f), new Color(1f, 0.55f, 0.20f, 0.9f), 16f, new Vector2(0.35f, 1.10f), new Vector2(7f, 12f), 7f, 12f, 0.3f);
                Stream(root, new Vector3(80f, -14f, zCenter + (e - 1.5f) * 26f), new Color(0.07f, 0.05f, 0.05f, 0.75f), 2.2f, new Vector2(10f, 22f), new Vector2(12f, 18f), 4f, 9f, 0.4f);
            }
        }
    }
}
