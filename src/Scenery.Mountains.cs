/*
 * Builds the mountain scenery out of Unity primitives, lit materials and optional prefabs, each
 * parented under a transform or root that the caller passes in. The hive set piece and the gate
 * are fixed layouts. The hive's scatter comes from one seeded System.Random. Props and fences take
 * their variety from integer hashes of cell and edge coordinates. BareTree serves both the props
 * and the fences; it calls LoadDeadTrees, which fills a static prefab list once, and falls back to
 * primitives when that list is empty. The flake texture is likewise built on first use and kept in
 * a static field for Snowfall.
 */
using System;
using UnityEngine;

namespace DragonWars
{
    public static partial class Scenery
    {
        // The hive mountain at cell (6,3): a ring of boulders and crags round a hollow, an arch
        // with a dark doorway, blue glow lights, a blaze and a shaft, and loose stones.
        static void Hive102(Transform parent, MapData m)
        {
            var t = new GameObject("Hive mountain").transform;
            t.SetParent(parent, false);
            // CaveRockMaterial may return null, so each tint is applied only to a returned
            // material, and a plain lit colour replaces a null one just below.
            var rock = CaveRockMaterial(102, 1.15f, 0.12f);
            if (rock != null) rock.color = new Color(0.72f, 0.64f, 0.58f);
            var rockB = CaveRockMaterial(102, 0.85f, 0.1f);
            if (rockB != null) rockB.color = new Color(0.55f, 0.48f, 0.44f);
            if (rock == null) rock = Lit(new Color(0.46f, 0.40f, 0.36f), 0.08f);
            if (rockB == null) rockB = Lit(new Color(0.34f, 0.30f, 0.28f), 0.08f);
            var c = DungeonBuilder.CellCenter(6, 3);
            // The fixed seed gives the same layout on every build, but every loop below draws from
            // this one stream in order, so adding or removing a draw anywhere shifts every
            // boulder, crag and stone after it.
            var rnd = new System.Random(1026);
            // Main bulk: boulders ringing the hollow, tallest near the middle, the approach kept clear.
            for (int i = 0; i < 70; i++)
            {
                // Angles span about ±112° from +z, so the ring wraps the far side and both flanks
                // and leaves the sector toward -z empty.
                float a = Mathf.Lerp(-Mathf.PI * 0.62f, Mathf.PI * 0.62f, (float)rnd.NextDouble());
                // Raising a 0..1 value to the power 0.8 lifts it, for example 0.5 becomes about
                // 0.57, so boulders lean toward the outer part of the 1.8 to 10.8 band.
                float rad = 1.8f + Mathf.Pow((float)rnd.NextDouble(), 0.8f) * 9f;
                float x = Mathf.Sin(a) * rad * 1.2f, z = Mathf.Cos(a) * rad * 0.95f - 0.8f;
                // The largest radius, 10.8, gives z at most about 10.8 × 0.95 − 0.8 ≈ 9.5, so z <
                // 15 always holds and any boulder with |x| < 3.6 is dropped, leaving a lane about
                // 7.2 wide.
                if (Mathf.Abs(x) < 3.6f && z < 15f) continue;
                // Near the middle, rad 1.8 gives a base of 11.2; at rad 10.8 the floor of 2.5
                // takes over. The base is then scaled by 0.6 to 1.2.
                float h = Mathf.Max(2.5f, 13f - rad * 1f) * (0.6f + (float)rnd.NextDouble() * 0.6f);
                float w = 2.6f + (float)rnd.NextDouble() * 3.4f;
                // A sphere scaled to height h has half-height h/2, so centring it at 0.35h sinks
                // its lower 0.15h below the floor.
                var b = Prim(PrimitiveType.Sphere, t, c + new Vector3(x, h * 0.35f, z),
                    new Vector3(w, h, w * (0.8f + (float)rnd.NextDouble() * 0.5f)), i % 3 == 0 ? rockB : rock, "Rock");
                b.transform.rotation = Quaternion.Euler((float)rnd.NextDouble() * 24 - 12, (float)rnd.NextDouble() * 360, (float)rnd.NextDouble() * 24 - 12);
            }
            // Jagged crags, the smaller teeth.
            for (int i = 0; i < 26; i++)
            {
                float a = Mathf.Lerp(-Mathf.PI * 0.55f, Mathf.PI * 0.55f, (float)rnd.NextDouble());
                float rad = 3f + (float)rnd.NextDouble() * 6.5f;
                float x = Mathf.Sin(a) * rad * 1.1f, z = Mathf.Cos(a) * rad * 0.9f;
                // As with the boulders, z never reaches 15 here, since the radius is at most 9.5,
                // so only |x| < 3.8 decides the skip.
                if (Mathf.Abs(x) < 3.8f && z < 15f) continue;
                float h = 4f + (float)rnd.NextDouble() * 7f;
                // A cube of height h centred at h/2 stands on the floor rather than sinking into
                // it.
                var b = Prim(PrimitiveType.Cube, t, c + new Vector3(x, h * 0.5f, z),
                    new Vector3(1.1f + (float)rnd.NextDouble() * 1.4f, h, 1.1f + (float)rnd.NextDouble() * 1.4f), i % 2 == 0 ? rock : rockB, "Crag");
                b.transform.rotation = Quaternion.Euler((float)rnd.NextDouble() * 14 - 7, (float)rnd.NextDouble() * 90, (float)rnd.NextDouble() * 14 - 7);
            }
            // The arch: two uprights and a lintel.
            foreach (float sx in new[] { -1f, 1f })
            {
                // Each upright spans y 0 to 4.8 at x ±3, leaving an opening about 4.5 wide between
                // their inner faces.
                var st = Prim(PrimitiveType.Cube, t, c + new Vector3(sx * 3f, 2.4f, 2f), new Vector3(1.5f, 4.8f, 2.4f), rock, "ArchLeg");
                st.transform.rotation = Quaternion.Euler(0, sx * 5, sx * 2);
            }
            // The lintel spans y 4.2 to 5.8, so it overlaps the tops of the uprights and hides the
            // join.
            var lin = Prim(PrimitiveType.Cube, t, c + new Vector3(0, 5f, 1.9f), new Vector3(7.4f, 1.6f, 2.6f), rock, "Lintel");
            lin.transform.rotation = Quaternion.Euler(0, 0, 2);
            // A keystone under the lintel and a dark backing in the doorway.
            Prim(PrimitiveType.Cube, t, c + new Vector3(0, 3.6f, 2.2f), new Vector3(4.4f, .4f, 1f), rockB, "Keystone");
            // The dark panel at z 3.4 sits just behind the uprights, whose depth ends at z 3.2,
            // and at 5.2 wide it fills the opening.
            var backMat = new Material(Shader.Find("Sprites/Default")) { color = new Color(0.03f, 0.01f, 0.01f, 1) };
            Prim(PrimitiveType.Cube, t, c + new Vector3(0, 2.0f, 3.4f), new Vector3(5.2f, 4.4f, .2f), backMat, "Dark");
            // Blue glow at the doorway; HiveDim turns it down.
            var glowLt = new GameObject("Hive glow").AddComponent<Light>();
            glowLt.transform.SetParent(t, false);
            glowLt.transform.position = c + new Vector3(0, 1.6f, -.2f);
            glowLt.type = LightType.Point;
            glowLt.range = 14f;
            // HiveDim is a flag defined elsewhere; only this doorway light reads it, and the spill
            // lights below keep their full intensity.
            glowLt.intensity = HiveDim ? 0.15f : 2.2f;
            glowLt.color = new Color(.2f, .75f, 1f);
            // Two blue spill lights further out over the floor in front of the arch.
            foreach (float bb in new[] { -4.5f, -9f })
            {
                var spill = new GameObject("Hive spill").AddComponent<Light>();
                spill.transform.SetParent(t, false);
                spill.transform.position = c + new Vector3(0, 2.2f, bb);
                spill.type = LightType.Point;
                spill.range = 11f;
                spill.intensity = 1.5f;
                spill.color = new Color(.25f, .7f, 1f);
            }
            // A glow quad standing in the doorway.
            var blazeMat = new Material(Shader.Find("Sprites/Default")) { mainTexture = GlowTexture(), color = new Color(.3f, .75f, 1f, .8f) };
            // Destroy takes effect at the end of the frame; removing the collider keeps this glow
            // quad from blocking anything.
            var blaze = GameObject.CreatePrimitive(PrimitiveType.Quad); UnityEngine.Object.Destroy(blaze.GetComponent<Collider>());
            blaze.name = "Hive blaze"; blaze.transform.SetParent(t, false);
            blaze.transform.position = c + new Vector3(0, 2.2f, 1.2f);
            blaze.transform.rotation = Quaternion.LookRotation(Vector3.back);
            blaze.transform.localScale = new Vector3(8, 8, 1);
            blaze.GetComponent<Renderer>().sharedMaterial = blazeMat;
            // A glow quad lying flat on the floor, running out from the arch.
            var shaftMat = new Material(Shader.Find("Sprites/Default")) { mainTexture = GlowTexture(), color = new Color(.3f, .7f, 1f, .45f) };
            var shaft = GameObject.CreatePrimitive(PrimitiveType.Quad); UnityEngine.Object.Destroy(shaft.GetComponent<Collider>());
            shaft.name = "Hive shaft"; shaft.transform.SetParent(t, false);
            shaft.transform.position = c + new Vector3(0, .04f, -5f);
            // A 90° turn about x lays the quad flat with its long local y axis along z, so the 5 ×
            // 14 strip runs from z −12 to +2. Lifting it 0.04 keeps it clear of the floor surface.
            shaft.transform.rotation = Quaternion.Euler(90, 0, 0);
            shaft.transform.localScale = new Vector3(5, 14, 1);
            shaft.GetComponent<Renderer>().sharedMaterial = shaftMat;
            // Loose stones over the floor in front of the arch, kept off the middle line.
            for (int i = 0; i < 10; i++)
            {
                float x = ((float)rnd.NextDouble() - .5f) * 5.5f, z = -.5f - (float)rnd.NextDouble() * 5f;
                // Values within 0.7 of the centre line are pushed out by 0.9, for example 0.3
                // becomes 1.2 and 0 becomes 0.9, so every stone ends up at |x| ≥ 0.7.
                if (Mathf.Abs(x) < .7f) x += x < 0 ? -.9f : .9f;
                KitPiece(t, "stone", i, c + new Vector3(x, 0, z), .25f + (float)rnd.NextDouble() * .2f, false, (float)rnd.NextDouble() * 360, 0f);
            }
        }

        // The bare tree, made out of the pack's own dead trees where they load: tint them ink
        // black, yaw them, and scale them to the wanted height; primitives otherwise.
        static void LoadDeadTrees()
        {
            // The flag is set before loading, so a failed or empty load is never retried and
            // BareTree keeps using primitives.
            if (deadTreesLoaded) return;
            deadTreesLoaded = true;
            try
            {
                // Only prefabs named DeadTree… are kept, and any whose name contains "Collision"
                // is left out; both checks ignore case.
                foreach (var p in Resources.LoadAll<GameObject>("Finale/Nature"))
                    if (p.name.StartsWith("DeadTree", StringComparison.OrdinalIgnoreCase) && p.name.IndexOf("Collision", StringComparison.OrdinalIgnoreCase) < 0)
                        deadTreePrefabs.Add(p);
            }
            catch (Exception e) { Debug.LogWarning("Dead tree pack unavailable: " + e.Message); }
        }
        static void BareTree(Transform parent, Vector3 p, float height, float yaw, int hs)
        {
            // A new ink material is made on each call, on the prefab path as well as the primitive
            // path.
            var ink = Lit(new Color(.07f, .065f, .07f), .05f);
            LoadDeadTrees();
            if (deadTreePrefabs.Count > 0)
            {
                var tr = UnityEngine.Object.Instantiate(deadTreePrefabs[hs % deadTreePrefabs.Count], parent);
                foreach (var c in tr.GetComponentsInChildren<Collider>()) UnityEngine.Object.Destroy(c);
                tr.name = "BareTree";
                var rs = tr.GetComponentsInChildren<Renderer>();
                // Every material slot on every renderer is replaced with ink, so multi-material
                // meshes turn black throughout.
                foreach (var r in rs) { var m = new Material[r.sharedMaterials.Length]; for (int i = 0; i < m.Length; i++) m[i] = ink; r.sharedMaterials = m; }
                // The transform is reset to identity before bounds are read, so the measured
                // height is the prefab's own at unit scale.
                tr.transform.localPosition = Vector3.zero; tr.transform.localRotation = Quaternion.identity; tr.transform.localScale = Vector3.one;
                Bounds b = new Bounds(); bool seeded = false;
                foreach (var r in rs) { if (!seeded) { b = r.bounds; seeded = true; } else b.Encapsulate(r.bounds); }
                // For example, a prefab 6 units tall with height 3 gives s = 0.5. The 0.05 floor
                // avoids dividing by a near-zero height, and with no renderers the scale stays 1.
                float s = seeded ? height / Mathf.Max(.05f, b.size.y) : 1f;
                tr.transform.localScale = Vector3.one * s;
                tr.transform.localPosition = p + Vector3.down * .05f;
                tr.transform.localRotation = Quaternion.Euler(0, yaw, 0);
                return;
            }
            // The fallback is modelled at 3 units tall, so height 3 gives unit scale.
            float s2 = height / 3f;
            // Unity's cylinder is 2 units tall, so a y-scale of 1.2·s2 centred at 1.2·s2 runs the
            // trunk from the ground to 2.4·s2.
            Prim(PrimitiveType.Cylinder, parent, p + Vector3.up * 1.2f * s2, new Vector3(.22f * s2, 1.2f * s2, .22f * s2), ink, "Trunk");
            for (int i = 0; i < 5; i++)
            {
                // The angle is in degrees; 0.0174 below is close to π/180. Shifting the hash by i
                // and adding 70° per branch spreads the five branches around the trunk at heights
                // from 1.5 to 2.9 times s2.
                float a = (hs >> i) % 360 + i * 70;
                float h = 1.5f + i * .35f;
                var b = Prim(PrimitiveType.Cylinder, parent, p + new Vector3(Mathf.Sin(a * 0.0174f) * .3f * s2, h * s2, Mathf.Cos(a * 0.0174f) * .3f * s2),
                    new Vector3(.06f * s2, .55f * s2, .06f * s2), ink, "Branch");
                b.transform.localRotation = Quaternion.Euler(50, a, 0);
            }
        }
        // One mountain prop at cell (cx,cy): mostly snow-capped stone, some bare trees, a few drifts.
        static void MountainProp(Transform parent, Vector3 p, float yaw, int hsh, int cx, int cy)
        {
            // Hash digit r picks the prop: 0 to 5 a snow rock (six in ten), 6 to 8 a bare tree, 9
            // a drift. Each Rand01 call uses its own salt for the size.
            int r = (hsh >> 12) % 10;
            if (r < 6) SnowRock(parent, p, yaw, .5f + Rand01(cx, cy, 6) * .9f);
            else if (r < 9) BareTree(parent, p, 2.6f + Rand01(cx, cy, 5) * 1.6f, yaw, hsh);
            else Drift(parent, p, .7f + Rand01(cx, cy, 8) * .6f);
        }
        // The mountain's gate: two stone posts, a beam between them, and snow on the beam.
        public static void MountainGate(Transform f)
        {
            // Posts at x ±0.82, each 0.2 wide, span up to 2.7. The beam covers y 2.63 to 2.81 and
            // x ±0.95, so it rests on the post tops and reaches their outer faces.
            var stone = Lit(new Color(.3f, .24f, .19f), .08f); var snow = Lit(new Color(.96f, .97f, 1f), .3f);
            foreach (float s in new[] { -.82f, .82f })
                Prim(PrimitiveType.Cube, f, new Vector3(s, 1.35f, .02f), new Vector3(.2f, 2.7f, .2f), stone, "GatePost");
            Prim(PrimitiveType.Cube, f, new Vector3(0, 2.72f, .02f), new Vector3(1.9f, .18f, .26f), stone, "GateBeam");
            Prim(PrimitiveType.Sphere, f, new Vector3(0, 2.88f, .02f), new Vector3(1.6f, .2f, .4f), snow, "GateSnow");
        }

        // Open adjacency only: edge types 0 and 2 count as open.
        static bool OpenEdge(MapData m, int x, int y, int dx, int dy)
        {
            // Any step that is not east, west or dy = 1 is looked up as north, including (0,0).
            int e = dx == 1 ? (int)Dir.E : dx == -1 ? (int)Dir.W : dy == 1 ? (int)Dir.S : (int)Dir.N;
            int t = DungeonBuilder.EdgeType(m, x, y, e); return t == 0 || t == 2;
        }
        // True when the cell and one of its diagonal neighbours close an open 2x2 square.
        static bool InOpenArea(MapData m, int cx, int cy)
        {
            // For each of the four diagonals, the 2×2 block counts as open when all four of its
            // inner edges are open: cell to side neighbour, cell to vertical neighbour, and each
            // of those on to the diagonal cell. Diagonals off the map are skipped.
            for (int sx = -1; sx <= 1; sx += 2) for (int sy = -1; sy <= 1; sy += 2)
            {
                int a = cx + sx, b = cy + sy;
                if (a < 0 || b < 0 || a >= m.width || b >= m.height) continue;
                if (OpenEdge(m, cx, cy, sx, 0) && OpenEdge(m, cx, cy, 0, sy) && OpenEdge(m, a, cy, 0, sy) && OpenEdge(m, cx, b, sx, 0)) return true;
            }
            return false;
        }
        static void SnowRock(Transform parent, Vector3 p, float yaw, float s)
        {
            // The grey body is centred at 0.35s. The flatter white cap sits higher, at 0.58s, and
            // is slightly smaller, so it reads as snow lying on top.
            Prim(PrimitiveType.Sphere, parent, p + Vector3.up * s * .35f, new Vector3(1.4f, .8f, 1.1f) * s, Lit(new Color(.34f, .34f, .37f), .1f), "Rock").transform.localRotation = Quaternion.Euler(0, yaw, 0);
            Prim(PrimitiveType.Sphere, parent, p + Vector3.up * s * .58f, new Vector3(1.15f, .42f, .9f) * s, Lit(new Color(.95f, .96f, 1f), .25f), "RockSnow").transform.localRotation = Quaternion.Euler(0, yaw, 0);
        }
        static void Drift(Transform parent, Vector3 p, float s)
        {
            var snow = Lit(new Color(.95f, .96f, 1f), .25f);
            // A wide low mound and a smaller one offset to one side; both are nearly flat so they
            // read as banked snow.
            Prim(PrimitiveType.Sphere, parent, p + Vector3.up * .05f * s, new Vector3(1.6f, .45f, 1.1f) * s, snow, "Drift");
            Prim(PrimitiveType.Sphere, parent, p + new Vector3(.45f * s, .03f, .2f * s), new Vector3(.9f, .3f, .8f) * s, snow, "Drift");
        }
        // Snow banked along the mountain's closed edges, with bare trees beyond the map's edge.
        public static void MountainFences(GameObject root, MapData m)
        {
            var set = new GameObject("Treeline").transform;
            set.SetParent(root.transform, false);
            var snow = Lit(new Color(.96f, .97f, 1f), .3f);
            // With W = 1 the anchor is the midpoint of the cell's edge.
            float W = 1f;           // cell edge runs from -W to W of the cell centre
            const float gap = 2f;
            // Only north and west walls are read for each cell, so each edge between two cells is
            // handled once, by the cell to its south or east.
            for (int y = 0; y < m.height; y++) for (int x = 0; x < m.width; x++)
            {
                var cc = DungeonBuilder.CellCenter(x, y);
                // north wall (z+), west wall (x-)
                for (int a = 0; a < 2; a++)
                {
                    int t = a == 0 ? m.NorthWall(x, y) : m.WestWall(x, y);
                    if (t == 0 || t == 2) continue;
                    bool n = a == 0;
                    var anchor = n ? new Vector3(cc.x, 0, cc.z + W) : new Vector3(cc.x - W, 0, cc.z);
                    // The per-edge hash mixes a into the coordinates so a cell's north and west
                    // edges vary independently.
                    int hs = Hash(x * 2, y * 2 + a, 417);
                    for (int i = 0; i < 3; i++)
                    {
                        // The pieces are spaced 0.66 apart and each is 0.72 long, so neighbours
                        // overlap slightly into one bank.
                        float off = (i - 1) * gap * .33f;                    // pieces at -1/3, 0, +1/3
                        // Each piece takes its own 3-bit slice of the hash, giving heights 0.14 to
                        // 0.315.
                        float h = .14f + ((hs >> (i * 4)) % 8) * .025f;      // snow heights vary
                        var pos = anchor + (n ? new Vector3(off, 0, 0) : new Vector3(0, 0, off)) + Vector3.up * (1f + h * .35f);
                        Prim(PrimitiveType.Sphere, set, pos,
                            n ? new Vector3(gap * .36f, h * .95f, .26f) : new Vector3(.26f, h * .95f, gap * .36f), snow, "FenceSnow").transform.localRotation = Quaternion.identity;
                    }
                    // About one edge in three also gets a larger drift near the ground, nudged
                    // along the edge by up to ±0.3 and set 0.18 across it.
                    if (hs % 3 == 0) Prim(PrimitiveType.Sphere, set, anchor + Vector3.up * .08f + (n ? new Vector3(((hs >> 5) % 10 - 5) * .06f, 0, .18f) : new Vector3(.18f, 0, ((hs >> 5) % 10 - 5) * .06f)),
                        n ? new Vector3(gap * .5f, .3f, .55f) : new Vector3(.55f, .3f, gap * .5f), snow, "FenceDrift");
                    // a bare tree a step back beyond the edge, only where the neighbour across
                    // it lies off the map, and only on odd hashes.
                    int nx = n ? x : x - 1, ny = n ? y - 1 : y;
                    // Only edges on the top row (north) or left column (west) have a neighbour
                    // index below zero.
                    if ((nx < 0 || ny < 0) && hs % 2 == 1)
                    {
                        // The tree stands 0.7 to 1.18 beyond the edge and is shifted along it by
                        // −1.0 to +0.9.
                        float step = .7f + ((hs >> 9) % 5) * .12f, drift = (((hs >> 13) % 20) - 10) * .05f * gap;
                        var bp = n ? new Vector3(cc.x + drift, 0, cc.z + W + step) : new Vector3(cc.x - W - step, 0, cc.z + drift);
                        BareTree(set, bp, 3f + ((hs >> 17) % 10) * .2f, (hs >> 3) % 360, hs);
                    }
                }
            }
            // Combine is handed the set only after every piece has been placed under it.
            Combine(set);
        }

        // A small soft-edged flake for the snowfall, drawn once and kept.
        public static Texture2D FlakeTex() { return FlakeTexture(); }
        static Texture2D FlakeTexture()
        {
            // The texture is built on first call; later calls return the same instance.
            if (flakeTex != null) return flakeTex;
            var t = new Texture2D(32, 32, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp; t.filterMode = FilterMode.Bilinear;
            flakeTex = t;
            for (int y = 0; y < 32; y++) for (int x = 0; x < 32; x++)
            {
                // d is the distance from the centre in units of 16 pixels. Alpha is 1 out to d =
                // 1/6 and about 0.04 at an edge midpoint (d ≈ 0.97), and the corners (d ≈ 1.37)
                // clamp to 0.
                float d = Mathf.Sqrt((x - 15.5f) * (x - 15.5f) + (y - 15.5f) * (y - 15.5f)) / 16f;
                t.SetPixel(x, y, new Color(1, 1, 1, Mathf.Clamp01(1.2f - d * 1.2f)));
            }
            t.Apply();
            return t;
        }

        // Snow falling around the camera: an emitter above a holder that a SkyFollow keeps on the
        // main camera, built under the dungeon root.
        public static void Snowfall(GameObject root)
        {
            // Without a main camera nothing is created.
            var cam = Camera.main; if (cam == null) return;
            var holder = new GameObject("Snowfall"); holder.transform.SetParent(root.transform, false);
            holder.AddComponent<SkyFollow>().target = cam.transform;
            var snow = new GameObject("Flakes"); snow.transform.SetParent(holder.transform, false);
            snow.transform.localPosition = new Vector3(0, 7, 0);
            snow.transform.localRotation = Quaternion.Euler(90, 0, 0); // plane horizontal, emitting down
            var ps = snow.AddComponent<ParticleSystem>();
            // Stopping and clearing right after the system is added lets the settings below take
            // effect from an empty start before Play.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = true; main.playOnAwake = true; main.simulationSpace = ParticleSystemSimulationSpace.World;
            // At 150 flakes per second living 7 seconds, about 1050 are alive at once, under the
            // 1400 cap.
            main.maxParticles = 1400; main.startLifetime = 7f;
            // Over 7 seconds a flake travels 6.3 to 10.5 units, so flakes emitted 7 units up reach
            // about the holder's height.
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.9f, 1.5f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.035f, 0.08f);
            main.startColor = new Color(1, 1, 1, .85f); main.gravityModifier = 0f;
            var em = ps.emission; em.rateOverTime = 150f;
            var sh = ps.shape; sh.shapeType = ParticleSystemShapeType.Box; sh.scale = new Vector3(26, 26, .1f);
            var noise = ps.noise; noise.enabled = true; noise.strength = .35f; noise.frequency = .3f; noise.scrollSpeed = .2f;
            // World simulation means flakes already emitted stay put as the holder follows the
            // camera. The world-space drift of 0.35 in x and 0.1 in z stands in for wind, since
            // gravity is off.
            var vel = ps.velocityOverLifetime; vel.enabled = true; vel.space = ParticleSystemSimulationSpace.World;
            vel.x = .35f; vel.y = 0; vel.z = .1f;
            // The renderer comes with the ParticleSystem added above, so it is found on the Flakes
            // child.
            var psr = holder.GetComponentInChildren<ParticleSystemRenderer>();
            psr.sharedMaterial = new Material(Shader.Find("Sprites/Default")) { mainTexture = FlakeTexture() };
            psr.renderMode = ParticleSystemRenderMode.Billboard;
            ps.Play();
        }
    }
}
