/*
 * Builds the outdoor scenery for dungeon maps out of primitive shapes and optional pack props.
 * Props walks every cell, uses a hash of the cell and map id to decide whether to place something,
 * where in the cell and of what kind, and then branches by map look. Cells that choose a pack prop
 * are queued in a list and spawned only after Combine has run over the primitives under the same
 * parent. Bridge maps are routed to BridgeProps, which reads the deck mask and edge types to build
 * rails, exits and lanterns. Treeline lines walls with trees, and two meshes are built once and
 * cached in static fields.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DragonWars
{
    // Dresses the dungeon maps with props drawn from the map's own edges and cells.
    public static partial class Scenery
    {
        // Trees, bushes, rocks, broken columns or market clutter over the open cells of the
        // outdoor maps, picked on a per-cell hash; bridge maps get rails and lanterns instead.
        public static void Props(GameObject root, MapData m, DungeonBuilder.Look look)
        {
            // A default look gets no props at all, and Bridge uses its own builder, so both return
            // before the shared materials are made.
            if (look == default(DungeonBuilder.Look) || look == DungeonBuilder.Look.Bridge)
            {
                if (look == DungeonBuilder.Look.Bridge) BridgeProps(root, m);
                return;
            }
            // A prop root is created even if no cell ends up qualifying, and Combine later runs
            // over whatever primitives it holds.
            bool ruins = look == DungeonBuilder.Look.Ruins;
            Transform b = new GameObject("Props").transform;
            b.SetParent(root.transform, false);
            Material wood = Lit(new Color(0.42f, 0.28f, 0.16f));
            Material wood2 = Lit(new Color(0.30f, 0.20f, 0.12f));
            Material iron = Lit(new Color(0.25f, 0.25f, 0.28f), 0.4f);
            Material leaf = Lit(new Color(0.22f, 0.50f, 0.20f));
            Material leaf2 = Lit(new Color(0.30f, 0.58f, 0.24f));
            Material bark = Lit(new Color(0.12f, 0.34f, 0.20f));
            var glow = new Material(Shader.Find("Sprites/Default")) { color = new Color(1f, 0.82f, 0.45f) };
            Material strap = Lit(new Color(0.55f, 0.40f, 0.22f));
            Material cloth = Lit(new Color(0.72f, 0.64f, 0.45f));
            // The pack checks are made once per map; when they fail, every cell falls back to
            // primitive shapes.
            bool hasPines = PackProps.Has("nature/spruce_02");
            bool hasBarrel = PackProps.Has("props/barrel_01");
            // Entries queued as (path, position, yaw, scale) and spawned after the loop; the Count
            // caps below limit how many cells use pack art.
            var packSet = new List<(string, Vector3, float, float)>();
            for (int y = 0; y < m.height; y++)
                for (int x = 0; x < m.width; x++)
                {
                    // Only cells whose Byte2 value is zero are dressed.
                    if (m.Byte2(x, y) != 0) continue;
                    if (m.id == 80 && x >= 6 && y >= 3 && y <= 5) continue; // don't plant the doorway hall
                    // The hash depends only on the cell and map id, so the same map gets the same
                    // layout every time it is built.
                    int h = Hash(x, y, m.id);
                    // Bits 4 to 6 of Byte1 give a zone from 0 to 7, used only by maps 70 and 74
                    // below.
                    int zone = (m.Byte1(x, y) >> 4) & 7;
                    // Threshold is a percentage chance: a prop goes in when h % 100 falls below
                    // it, e.g. h = 1234 gives 34, which passes both 40 and 42.
                    int threshold = look == DungeonBuilder.Look.Wilds ? 40 : 42;
                    // On map 70, zone 0 is left bare, zone 1 is thinned to 16 percent and all
                    // other zones use 30.
                    if (m.id == 70)
                    {
                        if (zone == 0) continue;
                        threshold = zone == 1 ? 16 : 30;
                    }
                    else if (m.id == 74) threshold = 55;
                    // Cells that fail the roll get nothing, not even a flower.
                    if (h % 100 >= threshold) continue;
                    Vector3 c = DungeonBuilder.CellCenter(x, y);
                    // Bits 3 and 4 of the hash push the prop toward one of the cell's four
                    // diagonal corners rather than its centre.
                    float jx = ((h >> 3) & 1) == 0 ? -1f : 1f, jz = ((h >> 4) & 1) == 0 ? -1f : 1f;
                    float j = look == DungeonBuilder.Look.Wilds ? 0.8f : 0.68f;
                    Vector3 p = new Vector3(c.x + jx * j, 0, c.z + jz * j);
                    // Kind comes from bits 6 and up: 0 to 3 for Wilds, 0 to 7 otherwise; for h =
                    // 1234, 1234 >> 6 is 19, giving kind 3 in either case.
                    int kind = (h >> 6) % (look == DungeonBuilder.Look.Wilds ? 4 : 8);
                    // Yaw is a whole number of degrees from 0 to 359, taken from bits 9 and up.
                    float yaw = ((h >> 9) % 360);
                    // In Ruins kinds 1, 4 and 7 give a column; all other kinds give a rock.
                    if (ruins)
                    {
                        // broken columns and scattered stone
                        if (kind % 3 == 1)
                            Prim(PrimitiveType.Cylinder, b, p + Vector3.up * 0.7f, new Vector3(0.45f, 0.7f, 0.45f),
                                 Lit(new Color(0.58f, 0.57f, 0.54f)), "Broken column")
                                .transform.localScale = new Vector3(0.45f, 0.5f + Rand01(x, y, 9) * 0.9f, 0.45f);
                        else Rock(b, p, yaw, 0.4f + Rand01(x, y, 6) * 0.4f);
                    }
                    else if (look == DungeonBuilder.Look.Wilds)
                    {
                        // Map 74 only ever gets MountainProp, and only in open areas outside the
                        // rectangle x 1..8, y 5..10; the continue skips all other branches.
                        if (m.id == 74)
                        {
                            if (InOpenArea(m, x, y) && !(x >= 1 && x <= 8 && y >= 5 && y <= 10)) MountainProp(b, p, yaw, h, x, y);
                            continue;
                        }
                        // Zone 2 of map 70 is treated as mountain ground and gets rocks for every
                        // kind except 3.
                        bool mtn = m.id == 74 || (m.id == 70 && zone == 2);
                        // Tree scale ranges from 0.8 to 1.15, shared by pack spruces and primitive
                        // trees.
                        float scale = 0.8f + Rand01(x, y, 5) * 0.35f;
                        // Pack props are used only while fewer than 320 entries are queued; later
                        // cells fall through to the primitive shapes below.
                        if (hasPines && m.id != 74 && packSet.Count < 320)
                        {
                            // The hash is shifted and made non-negative so it can index the rock
                            // list.
                            int hh = Mathf.Abs((int)(h >> 10));
                            string[] rk = new[] { "nature/standard_rock_01", "nature/standard_rock_02", "nature/standard_rock_04", "nature/standard_rock_05" };
                            // A flower is added in zone 1 for two of the eight values of bits 16
                            // to 18, on the corner opposite the main prop, as well as whatever
                            // follows.
                            if (zone == 1 && ((h >> 16) & 7) < 2)
                                packSet.Add(("nature/flower", p + new Vector3(-jx * 0.5f, 0f, -jz * 0.4f), yaw, 0.7f));
                            // Mountain rocks are queued at the primitive rock's size divided by
                            // 2.4.
                            if (mtn && kind != 3) { packSet.Add((rk[hh % rk.Length], p, yaw, (0.5f + Rand01(x, y, 6) * 0.9f) / 2.4f)); continue; }
                            if (kind == 3) { packSet.Add(("nature/tiny_rock_0" + (1 + hh % 3), p, yaw, 1.3f)); continue; }
                            // A pack spruce is used only when bits 14 to 15 are non-zero and bit
                            // 12 is zero; every other case here falls through and is built as a
                            // primitive bush or tree.
                            if (((h >> 14) & 3) != 0 && ((h >> 12) & 1) == 0) { packSet.Add(("nature/spruce_02", p, yaw, scale * 0.9f)); continue; }
                        }
                        // The primitive order mirrors the pack order: mountain rock, small rock
                        // for kind 3, then a bush when bits 14 to 15 are zero, then pine or leafy
                        // tree by bit 12.
                        if (mtn && kind != 3) Rock(b, p, yaw, 0.5f + Rand01(x, y, 6) * 0.9f);
                        else if (kind == 3) Rock(b, p, yaw, 0.35f + Rand01(x, y, 6) * 0.3f);
                        else if (((h >> 14) & 3) == 0) Bush(b, p, leaf2, 0.6f + Rand01(x, y, 8) * 0.5f);
                        else if (m.id == 74 || ((h >> 12) & 1) == 0) Pine(b, p, bark, wood, scale);
                        else Tree(b, p, leaf, leaf2, wood, scale);
                    }
                    else
                    {
                        // Market Town — open ground dressed with market clutter: vases,
                        // barrels, crates and a cart or two
                        if (hasBarrel && look == DungeonBuilder.Look.Town && packSet.Count < 220 && kind != 3 && kind != 5)
                        {
                            // Kinds 3 and 5 are excluded above, so lamps and trees stay primitive
                            // even in a Town with pack props.
                            var vases = new[] { "props/vase_1", "props/vase_2", "props/vase_3", "props/vase_5", "props/clay_pot" };
                            var crates = new[] { "props/wooden_box_01", "props/crate_01", "props/crate_02" };
                            switch (kind)
                            {
                                case 0:
                                case 1:
                                    packSet.Add(("props/barrel_01", p, yaw, 0.85f));
                                    if (kind == 1) packSet.Add(("props/barrel_01", p + new Vector3(-jx * 0.5f, 0f, 0.05f), yaw + 40f, 0.8f));
                                    break;
                                // Crate index comes from bits 12 and up; the first crate model is
                                // queued at 0.6 and the other two at 1.2.
                                case 2: { int c2 = Mathf.Abs((int)(h >> 12)) % crates.Length; packSet.Add((crates[c2], p, yaw, c2 == 0 ? 0.6f : 1.2f)); break; }
                                case 4: packSet.Add((vases[Mathf.Abs((int)(h >> 12)) % vases.Length], p, yaw, 1f)); break;
                                case 6: packSet.Add(("props/handcart", p, yaw, 0.5f)); break;
                                // Kind 7 reaches the default and gets a small wooden box.
                                default: packSet.Add(("props/wooden_box_01", p, yaw, 0.55f)); break;
                            }
                            // The continue skips the primitive switch so a cell never gets both.
                            continue;
                        }
                        // Reached by any look other than Ruins and Wilds, including Town once the
                        // 220 cap is reached or when no barrel pack is present.
                        switch (kind)
                        {
                            case 0: case 1: Barrel(b, p, wood, iron); if (kind == 1) Barrel(b, p + new Vector3(-jx * 0.42f, 0f, 0.05f), wood, iron); break;
                            // Bit 12 stacks a smaller box on half of the crates, turned 25 degrees
                            // further than the crate.
                            case 2: Crate(b, p, yaw, strap); if (((h >> 12) & 1) == 1) Prim(PrimitiveType.Cube, b, p + Vector3.up * 0.55f, new Vector3(0.4f, 0.4f, 0.4f), strap).transform.localRotation = Quaternion.Euler(0, yaw + 25f, 0); break;
                            case 3: Lamp(b, p, wood2, glow); break;
                            case 4: Prim(PrimitiveType.Sphere, b, p + Vector3.up * 0.2f, new Vector3(0.55f, 0.4f, 0.45f), cloth); Prim(PrimitiveType.Sphere, b, p + new Vector3(-jx * 0.3f, 0.15f, 0.2f), new Vector3(0.45f, 0.32f, 0.4f), cloth); break;
                            case 5: Tree(b, p, leaf, leaf2, wood, 0.7f); break;
                            case 6: Cart(b, p, yaw, wood2, wood); break;
                            default: Crate(b, p, yaw, strap); break;
                        }
                    }
                }
            // Combine runs before the queued pack props are spawned under b.
            Combine(b);
            foreach (var sp in packSet) PackProps.Spawn(b, sp.Item1, sp.Item2, sp.Item3, sp.Item4);
        }

        static void Barrel(Transform parent, Vector3 p, Material wood, Material iron)
        {
            // The barrel is a wooden body with two thin iron hoops at heights 0.25 and 0.58.
            Prim(PrimitiveType.Cylinder, parent, p + Vector3.up * 0.4f, new Vector3(0.52f, 0.4f, 0.52f), wood, "Barrel");
            Prim(PrimitiveType.Cylinder, parent, p + Vector3.up * 0.25f, new Vector3(0.55f, 0.025f, 0.55f), iron);
            Prim(PrimitiveType.Cylinder, parent, p + Vector3.up * 0.58f, new Vector3(0.55f, 0.025f, 0.55f), iron);
        }

        static void Crate(Transform parent, Vector3 p, float yaw, Material m)
        {
            // Crate rotation is applied after creation, so Prim's own rotation is overridden.
            var c = Prim(PrimitiveType.Cube, parent, p + Vector3.up * 0.3f, new Vector3(0.62f, 0.6f, 0.62f), m, "Crate");
            c.transform.localRotation = Quaternion.Euler(0, yaw, 0);
        }

        // a lamp post topped with a small glowing lantern
        static void Lamp(Transform parent, Vector3 p, Material post, Material glow)
        {
            // The post is centred 1.2 up, the cap sits at 2.5 and the lantern just below it at
            // 2.3.
            Prim(PrimitiveType.Cylinder, parent, p + Vector3.up * 1.2f, new Vector3(0.09f, 1.2f, 0.09f), post, "Lamp post");
            Prim(PrimitiveType.Cube, parent, p + Vector3.up * 2.5f, new Vector3(0.3f, 0.07f, 0.3f), post);
            var lant = Prim(PrimitiveType.Sphere, parent, p + Vector3.up * 2.3f, new Vector3(0.24f, 0.32f, 0.24f), glow, "Lantern");
            var l = new GameObject("LampLight").AddComponent<Light>();
            // Parented with worldPositionStays false so the light sits at the lantern's centre.
            l.transform.SetParent(lant.transform, false);
            l.type = LightType.Point; l.range = 5f; l.intensity = 0.8f; l.color = new Color(1f, 0.8f, 0.5f);
            l.transform.localScale = Vector3.one;
        }

        /// <summary>
        /// Every offset and size is multiplied by s, so the whole tree scales about its base point
        /// p.
        /// </summary>
        static void Tree(Transform parent, Vector3 p, Material leaf, Material leaf2, Material bark, float s)
        {
            // Trunk plus one large crown and two smaller leaf2 blobs set off to opposite sides.
            Prim(PrimitiveType.Cylinder, parent, p + Vector3.up * 1.0f * s, new Vector3(0.28f * s, 1.0f * s, 0.28f * s), bark, "Trunk");
            Prim(PrimitiveType.Sphere,   parent, p + Vector3.up * 2.6f * s, new Vector3(1.7f, 1.4f, 1.7f) * s, leaf, "Crown");
            Prim(PrimitiveType.Sphere,   parent, p + new Vector3(0.45f * s, 3.2f * s, 0.2f * s), new Vector3(1.2f, 1.0f, 1.2f) * s, leaf2);
            Prim(PrimitiveType.Sphere,   parent, p + new Vector3(-0.4f * s, 2.45f * s, -0.3f * s), new Vector3(1.1f, 0.9f, 1.1f) * s, leaf2);
        }

        // shared unit cone: radius 0.5, apex up, origin at the centre of the base
        static Mesh Cone()
        {
            // The mesh is built once and then shared by every pine's bough tiers.
            if (coneMesh != null) return coneMesh;
            // Vertex 0 is the apex, vertex 1 the base centre, and vertices 2 to 11 the rim.
            var verts = new List<Vector3> { new Vector3(0, 1, 0), new Vector3(0, 0, 0) };
            var tris = new List<int>();
            const int seg = 10;
            for (int i = 0; i < seg; i++)
            {
                float a = i / (float)seg * Mathf.PI * 2f;
                verts.Add(new Vector3(Mathf.Cos(a) * 0.5f, 0, Mathf.Sin(a) * 0.5f));
            }
            for (int i = 0; i < seg; i++)
            {
                // The modulo wraps the last segment back to rim vertex 2, closing the ring.
                int a = 2 + i, b = 2 + (i + 1) % seg;
                tris.Add(0); tris.Add(b); tris.Add(a);
                // The base cap lists the rim pair in the opposite order to the side fan, so it
                // faces the other way.
                tris.Add(1); tris.Add(a); tris.Add(b);
            }
            coneMesh = new Mesh();
            coneMesh.SetVertices(verts);
            coneMesh.SetTriangles(tris, 0);
            coneMesh.RecalculateNormals();
            return coneMesh;
        }

        // four tiers of boughs going up — reads as a pine from the Outer Plains camera
        static void Pine(Transform parent, Vector3 p, Material needles, Material bark, float s)
        {
            // The tiers below are positioned relative to p and s, with the trunk as the base.
            Prim(PrimitiveType.Cylinder, parent, p + Vector3.up * 0.8f * s, new Vector3(0.22f * s, 0.8f * s, 0.22f * s), bark, "Trunk");
            for (int i = 0; i < 4; i++)
            {
                var go = new GameObject("Boughs");
                go.transform.SetParent(parent, false);
                // Each tier is narrower and a little shorter: widths 1.7, 1.32, 0.94 and 0.56
                // times s, heights 1.25 down to 0.95 times s.
                float d = (1.7f - i * 0.38f) * s, h = (1.25f - i * 0.1f) * s;
                // Tier bases rise 0.7 times s apart, starting at 1.15 times s, so each cone
                // overlaps the one below.
                go.transform.localPosition = p + Vector3.up * ((1.15f + i * 0.7f) * s);
                go.transform.localScale = new Vector3(d * 0.9f, h, d * 0.9f);
                // The bough objects are built directly rather than through Prim so they can use
                // the cached cone mesh.
                go.AddComponent<MeshFilter>().sharedMesh = Cone();
                go.AddComponent<MeshRenderer>().sharedMaterial = needles;
            }
        }

        static void Bush(Transform parent, Vector3 p, Material leaf, float s)
        {
            // Three blobs left, middle and right; the middle one is raised 0.1 and pushed back
            // 0.16 times s.
            for (int i = 0; i < 3; i++)
                Prim(PrimitiveType.Sphere, parent, p + new Vector3((i - 1) * 0.28f * s, 0.28f * s + i % 2 * 0.1f, i % 2 * 0.16f * s), new Vector3(0.7f, 0.55f, 0.65f) * s, leaf, "Bush");
        }

        static void Rock(Transform parent, Vector3 p, float yaw, float s)
        {
            // Each rock creates its own material and is flattened and stretched, then turned by
            // yaw.
            var r = Prim(PrimitiveType.Sphere, parent, p + Vector3.up * s * 0.35f, new Vector3(1.4f, 0.8f, 1.1f) * s, Lit(new Color(0.30f, 0.29f, 0.27f)), "Rock");
            r.transform.localRotation = Quaternion.Euler(0, yaw, 0);
        }

        // A supply cart, low-poly: bed + sides on a pair of wheels, tongue reaching back.
        static void Cart(Transform parent, Vector3 p, float yaw, Material dark, Material wood)
        {
            // The cart is built under its own transform so every part below rotates with yaw
            // together.
            Transform c = new GameObject("Cart").transform;
            c.SetParent(parent, false); c.localPosition = p; c.localRotation = Quaternion.Euler(0, yaw, 0);
            Prim(PrimitiveType.Cube, c, new Vector3(0, 0.5f, 0), new Vector3(1.2f, 0.12f, 0.7f), wood);            // bed
            Prim(PrimitiveType.Cube, c, new Vector3(0, 0.75f, 0.33f), new Vector3(1.2f, 0.4f, 0.06f), wood);        // side
            Prim(PrimitiveType.Cube, c, new Vector3(0, 0.75f, -0.33f), new Vector3(1.2f, 0.4f, 0.06f), wood);        // side
            for (int s = -1; s <= 1; s += 2)
                Prim(PrimitiveType.Cylinder, c, new Vector3(0, 0.38f, 0.42f * s), new Vector3(0.7f, 0.04f, 0.7f), dark).transform.localRotation = Quaternion.Euler(90, 0, 0);
            Prim(PrimitiveType.Cube, c, new Vector3(-1.1f, 0.46f, 0f), new Vector3(1f, 0.06f, 0.08f), dark);         // tongue
        }

        // a lantern hung on a short chain, its light flickering
        static void HangingLantern(Transform parent, Vector3 p, Material glow)
        {
            Prim(PrimitiveType.Cylinder, parent, p + Vector3.up * 0.28f, new Vector3(0.02f, 0.25f, 0.02f), Lit(Color.black), "Chain");
            var lant = Prim(PrimitiveType.Sphere, parent, p, new Vector3(0.26f, 0.34f, 0.26f), glow, "Lantern");
            var l = new GameObject("LanternLight").AddComponent<Light>();
            l.transform.SetParent(lant.transform, false);
            l.type = LightType.Point; l.range = 7f; l.intensity = 1.1f; l.color = new Color(1f, 0.78f, 0.45f);
            // The Flicker component is handed the light so it can drive it.
            lant.AddComponent<Flicker>().light = l;
        }

        // Rails, ropes, pillars and eave beams along the open sides of the bridge deck,
        // exits where the deck meets the map's border, and a lantern over every other cell.
        static void BridgeProps(GameObject root, MapData m)
        {
            Transform b = new GameObject("BridgeProps").transform;
            b.SetParent(root.transform, false);
            Material wood = Lit(new Color(0.30f, 0.20f, 0.12f));
            var glow = new Material(Shader.Find("Sprites/Default")) { color = new Color(1f, 0.82f, 0.45f) };
            Material rope = Lit(new Color(0.55f, 0.45f, 0.30f));
            // Only cells marked true in the deck mask get rails, exits or lanterns.
            bool[,] deck = DungeonBuilder.DeckMask(m);
            // Direction d indexes these arrays: 0 is y-1, 1 is x+1, 2 is y+1, 3 is x-1.
            int[] dx = { 0, 1, 0, -1 };
            int[] dy = { -1, 0, 1, 0 };
            // Half of the cell width; rails are set 0.05 inside this so rails built from two
            // adjacent cells don't overlap.
            float half = 1f;
            for (int y = 0; y < m.height; y++)
                for (int x = 0; x < m.width; x++)
                {
                    if (!deck[x, y]) continue;
                    Vector3 c = DungeonBuilder.CellCenter(x, y);
                    for (int d = 0; d < 4; d++)
                    {
                        int nx = x + dx[d], ny = y + dy[d];
                        bool inside = nx >= 0 && ny >= 0 && nx < m.width && ny < m.height;
                        int edge = EdgeType(m, x, y, d);
                        // A side inside the map gets a rail when its edge type is neither 0 nor 2,
                        // or the neighbour is off the deck; sides on the map border are handled by
                        // the exit loop.
                        if (!(inside && ((edge != 0 && edge != 2) || !deck[nx, ny]))) continue;
                        // Directions 0 and 2 face along y, so their rail runs along x.
                        bool alongX = d == 0 || d == 2;
                        Vector3 e = c + Dir3[d] * (half - 0.05f);
                        Vector3 run = alongX ? Vector3.right : Vector3.forward;
                        // Rail, rope and eave beam each span 2 units, the full cell side.
                        Prim(PrimitiveType.Cube, b, e + Vector3.up * 0.98f, alongX ? new Vector3(2f, 0.07f, 0.09f) : new Vector3(0.09f, 0.07f, 2f), wood, "Rail");
                        Prim(PrimitiveType.Cube, b, e + Vector3.up * 0.62f, alongX ? new Vector3(2f, 0.03f, 0.03f) : new Vector3(0.03f, 0.03f, 2f), rope, "Rope");
                        Prim(PrimitiveType.Cube, b, e + Vector3.up * 2.62f, alongX ? new Vector3(2f, 0.16f, 0.16f) : new Vector3(0.16f, 0.16f, 2f), wood, "Eave beam");
                        // Pillars stand at either end of the side, 0.97 out from its middle.
                        for (int s = -1; s <= 1; s += 2)
                            Prim(PrimitiveType.Cylinder, b, e + run * (0.97f * s) + Vector3.up * 1.35f, new Vector3(0.16f, 1.35f, 0.16f), wood, "Pillar");
                        // Four balusters sit 0.5 apart at -0.75, -0.25, 0.25 and 0.75 along the
                        // side.
                        for (int i = 0; i < 4; i++)
                            Prim(PrimitiveType.Cube, b, e + run * (-0.75f + i * 0.5f) + Vector3.up * 0.5f, new Vector3(0.05f, 1f, 0.05f), wood, "Baluster");
                    }
                    for (int d = 0; d < 4; d++)
                    {
                        int nx = x + dx[d], ny = y + dy[d];
                        // This loop looks only at sides facing off the map, where an open edge
                        // type of 0 or 2 becomes an exit.
                        if (nx >= 0 && ny >= 0 && nx < m.width && ny < m.height) continue;
                        int edge = EdgeType(m, x, y, d);
                        if (edge == 0 || edge == 2) BridgeExit(b, c, d, wood, Lit(new Color(0.45f, 0.30f, 0.18f)), glow);
                    }
                    // Lanterns go over cells where x + y is even, a checkerboard over the deck.
                    if ((x + y) % 2 == 0) HangingLantern(b, new Vector3(c.x, 2.35f, c.z), glow);
                }
            Combine(b);
        }

        // Trees along the solid walls of the outdoor maps; the mountain map gets fences instead.
        public static void Treeline(GameObject root, MapData m)
        {
            // The mountain map takes fences here in place of trees.
            if (m.id == MountainMap)
            {
                MountainFences(root, m);
                return;
            }
            Transform t = new GameObject("Treeline").transform;
            t.SetParent(root.transform, false);
            Material leaf = Lit(new Color(0.16f, 0.38f, 0.16f));
            Material leaf2 = Lit(new Color(0.22f, 0.45f, 0.20f));
            Material bark = Lit(new Color(0.34f, 0.23f, 0.14f));
            float half = 1f;
            for (int y = 0; y < m.height; y++)
                for (int x = 0; x < m.width; x++)
                {
                    Vector3 c = DungeonBuilder.CellCenter(x, y);
                    // Each cell checks only its north and west walls.
                    for (int side = 0; side < 2; side++)
                    {
                        int wall = side == 0 ? m.NorthWall(x, y) : m.WestWall(x, y);
                        // Wall types 0 and 2 get no trees.
                        if (wall == 0 || wall == 2) continue;
                        for (int k = 0; k < 2; k++)
                        {
                            // Coordinates are doubled and offset by k and side so every candidate
                            // tree gets its own hash under the seed 313.
                            int h = Hash(x * 2 + k, y * 2 + side, 313);
                            // Values 8 and 9 are skipped, leaving gaps in the line.
                            if (h % 10 > 7) continue;
                            // Base offset is ±0.45 with jitter from -0.12 to +0.108; doubled
                            // below, trees land roughly 0.9 either side of the wall's middle.
                            float o = (k == 0 ? -0.45f : 0.45f) + ((h >> 4) % 20 - 10) * 0.012f;
                            // North-wall trees sit on the cell's +z edge, west-wall trees on its
                            // -x edge.
                            Vector3 p = side == 0 ? new Vector3(c.x + o * 2f, 0, c.z + half) : new Vector3(c.x - half, 0, c.z + o * 2f);
                            // Scale runs from 1 to 1.495 from bits 8 and up of the hash.
                            Tree(t, p, leaf, leaf2, bark, 1f + (h >> 8) % 100 / 100f * 0.5f);
                        }
                    }
                }
            Combine(t);
        }

        // A small stone fountain: basin with scrolling water, central pillar, a bowl with
        // a finial on top and drips round the rim, with a water hum nearby.
        static void Fountain(Transform parent, Vector3 c)
        {
            Material stone = Lit(new Color(0.46f, 0.45f, 0.42f));
            Material stone2 = Lit(new Color(0.32f, 0.31f, 0.30f));
            // Falls back to a legacy diffuse shader when Standard can't be found.
            Material water = new Material(Shader.Find("Standard") ?? Shader.Find("Legacy Shaders/Diffuse"))
            { mainTexture = ProceduralArt.Water(new Color(0.06f, 0.25f, 0.40f), new Color(0.65f, 0.88f, 0.98f), 11) };
            // Glossiness is set only when the chosen shader has that property.
            if (water.HasProperty("_Glossiness")) water.SetFloat("_Glossiness", 0.9f);
            Transform f = new GameObject("Fountain").transform;
            // The fountain is placed by world position, and its parts are offset locally from
            // there.
            f.SetParent(parent, false); f.position = c;

            // Basin (wide low cylinder) + water surface + central pillar + top bowl + finial.
            Prim(PrimitiveType.Cylinder, f, new Vector3(0, 0.22f, 0), new Vector3(1.7f, 0.22f, 1.7f), stone, "Basin");
            var surf = Prim(PrimitiveType.Quad, f, new Vector3(0, 0.45f, 0), new Vector3(1.5f, 1.5f, 1f), water, "Water");
            // The quad is tipped 90 degrees about x so the water surface lies flat.
            surf.transform.localRotation = Quaternion.Euler(90, 0, 0);
            surf.AddComponent<DungeonBuilder.WaterScroll>().mat = water;
            Prim(PrimitiveType.Cylinder, f, new Vector3(0, 0.75f, 0), new Vector3(0.28f, 0.45f, 0.28f), stone2, "Pillar");
            Prim(PrimitiveType.Cylinder, f, new Vector3(0, 1.22f, 0), new Vector3(0.8f, 0.05f, 0.8f), stone, "Bowl");
            Prim(PrimitiveType.Sphere, f, new Vector3(0, 1.45f, 0), new Vector3(0.26f, 0.36f, 0.26f), stone2, "Finial");
            // 8 thin falling droplets round the rim
            Material drop = Lit(new Color(0.75f, 0.9f, 1f), 0.9f);
            for (int i = 0; i < 8; i++)
            {
                // Eight drips 45 degrees apart on a circle of radius 0.5, just below the bowl.
                float a = i / 8f * Mathf.PI * 2f;
                Prim(PrimitiveType.Sphere, f, new Vector3(Mathf.Cos(a) * 0.5f, 0.95f, Mathf.Sin(a) * 0.5f), new Vector3(0.05f, 0.10f, 0.05f), drop, "Drip");
            }
            PlaceHum.Add(f, c + Vector3.up * 0.8f, "fountain", 0.3f, 1.5f, 12f);
        }

        static Mesh Pennant()
        {
            // The pennant triangle is built once and cached like the cone.
            if (pennantMesh != null) return pennantMesh;
            pennantMesh = new Mesh();
            pennantMesh.SetVertices(new List<Vector3> { new Vector3(-0.17f, 0, 0), new Vector3(0.17f, 0, 0), new Vector3(0, -0.4f, 0) });
            // The triangle is listed in both windings so it is visible from either side.
            pennantMesh.SetTriangles(new[] { 0, 1, 2, 2, 1, 0 }, 0);
            pennantMesh.RecalculateNormals();
            return pennantMesh;
        }
    }
}
