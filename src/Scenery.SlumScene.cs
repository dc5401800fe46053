using System.Collections.Generic;
using UnityEngine;

namespace DragonWars
{
    /// <summary>
    /// Scenery dressing for prepared maps: small staged scenes in cells, a
    /// town silhouette beyond the open edges of the map, and the low-town
    /// floor and wall decals.
    /// </summary>
    public static partial class Scenery
    {
        /// <summary>
        /// Render a stand-in from the bestiary - model, shaders and pose
        /// together, not a primitive - sat on the floor and scaled to a given
        /// height. Mask and hood renderers are hidden. Null when the key is
        /// missing, letting the caller default to a primitive base.
        /// </summary>
        private static GameObject StaticActor(Transform parent, string key,
            Vector3 pos, float yaw, float height)
        {
            // Null when the bestiary is missing or has no prefab for the key, before anything is
            // created, so a miss leaves nothing behind in the scene.
            FoeModels reg = FoeModels.Get();
            FoeModels.Entry e = reg != null ? reg.Find(key) : null;
            if (e == null || e.prefab == null) return null;
            GameObject root = new GameObject("Actor " + key);
            root.transform.SetParent(parent, false);
            root.transform.localPosition = pos;
            root.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
            GameObject body = Object.Instantiate(e.prefab, root.transform);
            body.transform.localRotation = Quaternion.identity;
            body.transform.localPosition = Vector3.zero;
            FoeModels.FixShaders(body, e);
            // Inactive children are included, so a mask or hood under a disabled object is hidden
            // as well.
            foreach (Renderer r in body.GetComponentsInChildren<Renderer>(true))
            {
                string n = r.name.ToLowerInvariant();
                if (n.Contains("mask") || n.Contains("hood")) r.enabled = false;
            }
            // Random.value uses Unity's shared random state, so this value, from 0 to 3, differs
            // between builds.
            FoeModel.Attach(body, e, Random.value * 3f);
            // Scale by the standing bounds, then sit the feet on the floor: a
            // model's origin is not necessarily at its feet.
            bool any = false;
            Bounds b = new Bounds(Vector3.zero, Vector3.zero);
            // Only enabled renderers count, so the hidden masks and hoods do not stretch the
            // bounds that set the scale.
            foreach (Renderer rr in body.GetComponentsInChildren<Renderer>())
            {
                if (!rr.enabled) continue;
                if (!any) { b = rr.bounds; any = true; } else b.Encapsulate(rr.bounds);
            }
            // With no enabled renderer, or bounds under 0.01 tall, a height of 1.8 is assumed. For
            // example, a target of 1.8 on a model measured at 2.4 tall gives a scale of 0.75.
            float current = any && b.size.y > 0.01f ? b.size.y : 1.8f;
            float s = height / current;
            body.transform.localScale = Vector3.one * s;
            // The bounds were taken in world space at scale 1, so the gap from the root down to
            // the lowest point is scaled by s and then added back. A model reaching 0.9 below its
            // root is raised by 0.9 * s.
            body.transform.localPosition = new Vector3(
                0f, -(b.min.y - root.transform.position.y) * s, 0f);
            return root;
        }

        /// <summary>The side on which a cell has open floor past the wall, or
        /// -1. The preferred side is tried first; the rest are a fallback in
        /// case the map does not put floor there.</summary>
        private static int OpenNeighbour(MapData m, int cx, int cy, int pref = -1)
        {
            // Pass 0 tries the preferred side, and passes 1 to 4 try sides 0 to 3. With no
            // preference the first pass is skipped. Side 0 is y - 1, 1 is x + 1, 2 is y + 1 and 3
            // is x - 1.
            for (int k = 0; k < 5; k++)
            {
                int side = k == 0 ? pref : k - 1;
                if (side < 0 || EdgeType(m, cx, cy, side) != 0) continue;
                int nx = cx + (side == 3 ? -1 : side == 1 ? 1 : 0);
                int ny = cy + (side == 2 ? 1 : side == 0 ? -1 : 0);
                if (nx >= 0 && ny >= 0 && nx < m.width && ny < m.height && m.Byte2(nx, ny) == 0)
                    return side;
            }
            return -1;
        }

        /// <summary>
        /// The spies' post: four figures standing at ease in the open cell
        /// next to this one, with two crates, a low wall of sandbags, a
        /// striped banner on a pole and a cold fire.
        /// </summary>
        private static void SpyPost(Transform parent, MapData m, int cx, int cy)
        {
            Vector3 c = DungeonBuilder.CellCenter(cx, cy);
            // Side 3 is preferred. With no open side the group stands in this cell and faces +z.
            int open = OpenNeighbour(m, cx, cy, 3);
            Vector3 fwd = open >= 0 ? c + Dir3[open] * 2f : c;
            Vector3 outv = open >= 0 ? Dir3[open] : Vector3.forward;
            // The outward direction turned a quarter turn: (x, z) becomes (z, -x), so an outward
            // +z gives a right of +x.
            Vector3 right = new Vector3(outv.z, 0f, -outv.x);
            Transform g = new GameObject("Spy post").transform; g.SetParent(parent, false);
            Material wood = Lit(new Color(0.30f, 0.20f, 0.12f), 0.1f), cloth = Lit(new Color(0.85f, 0.83f, 0.78f), 0.1f);
            Material band = Lit(new Color(0.65f, 0.12f, 0.10f), 0.1f), coal = Lit(new Color(0.22f, 0.20f, 0.19f), 0.35f);
            float yaw = YawToward(outv);
            // Holds the row of the open neighbour, not a direction. It pairs with backx below.
            int back = cy + (open == 2 ? 1 : open == 0 ? -1 : 0);
            int backx = cx + (open == 3 ? -1 : open == 1 ? 1 : 0);
            // The open test is checked first, so EdgeType is never asked about side -1. When the
            // floor runs straight on past the neighbour, the two rear figures stand 1.9 out
            // instead of 0.9.
            bool backOpen = open >= 0 && EdgeType(m, backx, back, open) == 0;
            float zf = backOpen ? 1.9f : 0.9f;
            SiegePerson(g, fwd + right * 0.5f + outv * 0.15f, yaw + 15f, "Assassin_4", 7901, 1f);
            SiegePerson(g, fwd - right * 0.75f + outv * (zf * 0.55f), yaw - 20f, "WK_Spearman_A_blue", 7902, 1f);
            SiegePerson(g, fwd + right * 0.8f - outv * 0.8f, yaw + 40f, "WK_Light_Infantry_A_blue", 7903, 1f);
            SiegePerson(g, fwd + right * 0.15f + outv * zf, yaw - 45f, "WK_Archer_A_blue", 7904, 1f);
            Prim(PrimitiveType.Cube, g, fwd + outv * 0.85f + right * 0.1f + Vector3.up * 0.22f, new Vector3(0.5f, 0.44f, 0.4f), wood, "Crate").transform.rotation = Quaternion.Euler(0f, 12f, 0f);
            Prim(PrimitiveType.Cube, g, fwd + outv * 0.82f - right * 0.35f + Vector3.up * 0.16f, new Vector3(0.4f, 0.32f, 0.35f), wood, "Crate").transform.rotation = Quaternion.Euler(0f, -20f, 0f);
            Material sack = Lit(new Color(0.5f, 0.44f, 0.32f), 0.1f);
            // The bottom row has five bags 0.28 apart, from -0.6 to 0.52. The top row of three
            // starts at -0.45, so each top bag sits over the gap between two below.
            for (int i = 0; i < 5; i++)
                Prim(PrimitiveType.Sphere, g, fwd + outv * 0.2f + right * (-0.6f + i * 0.28f) + Vector3.up * 0.1f, new Vector3(0.32f, 0.2f, 0.22f), sack, "Sandbag");
            for (int i = 0; i < 3; i++)
                Prim(PrimitiveType.Sphere, g, fwd + outv * 0.2f + right * (-0.45f + i * 0.28f) + Vector3.up * 0.28f, new Vector3(0.32f, 0.2f, 0.22f), sack, "Sandbag");
            Vector3 rp = (fwd + right * 0.92f);
            // A Unity cylinder is two units tall at scale 1, so a y scale of 1.2 centred 1.2 up
            // stands the pole 2.4 tall on the floor.
            Prim(PrimitiveType.Cylinder, g, rp + Vector3.up * 1.2f, new Vector3(0.05f, 1.2f, 0.05f), wood, "Banner pole");
            // With right on an axis, the banner is 0.6 wide along it and 0.02 thin across it.
            Prim(PrimitiveType.Cube, g, rp - right * 0.3f + Vector3.up * 2.0f, new Vector3(Mathf.Abs(right.x) * 0.6f + 0.02f, 0.45f, Mathf.Abs(right.z) * 0.6f + 0.02f), cloth, "Banner");
            // The stripe is 0.025 thick, a little more than the banner's 0.02, so it shows through
            // on both faces.
            Prim(PrimitiveType.Cube, g, rp - right * 0.3f + Vector3.up * 1.88f, new Vector3(Mathf.Abs(right.x) * 0.6f + 0.025f, 0.12f, Mathf.Abs(right.z) * 0.6f + 0.025f), band, "Banner stripe");
            Prim(PrimitiveType.Cylinder, g, fwd - outv * 0.1f + Vector3.up * 0.03f, new Vector3(0.4f, 0.03f, 0.4f), coal, "Cold fire");
        }

        /// <summary>
        /// The siege engineers: a tunnel cut into the wall with a post-and-lintel
        /// frame and stakes on either side, one engineer at its mouth, and on
        /// the open side a rubble heap, a cart and three more of the crew.
        /// </summary>
        private static void Engineers(Transform parent, MapData m, int cx, int cy)
        {
            Vector3 c = DungeonBuilder.CellCenter(cx, cy);
            Transform g = new GameObject("Siege engineers").transform; g.SetParent(parent, false);
            Material post = Lit(new Color(0.30f, 0.20f, 0.12f), 0.1f);
            Material stake = Lit(new Color(0.20f, 0.14f, 0.09f), 0.1f);
            Material black = Lit(new Color(0.02f, 0.02f, 0.02f), 0f);
            Material dirt = Lit(new Color(0.42f, 0.27f, 0.20f), 0.1f);
            Material gravel = Lit(new Color(0.5f, 0.46f, 0.4f), 0.1f);
            // the edge: the wall he is cutting
            int esd = 0;
            // The wall being cut is the first side whose edge type is 1 or 3. If no side has one,
            // side 0 is used.
            for (int s = 0; s < 4; s++)
            {
                int t = EdgeType(m, cx, cy, s);
                if (t == 1 || t == 3) { esd = s; break; }
            }
            Vector3 fwd = Dir3[esd], right = Dir3[(esd + 1) & 3];
            // Neighbouring cells are Dir3 * 2 apart, so 0.93 from the centre places the mouth just
            // short of the wall at 1.0.
            Vector3 mouth = c + fwd * 0.93f;
            // the cut in the wall, framed like an archway
            Prim(PrimitiveType.Cube, g, mouth + Vector3.up * 0.8f, new Vector3(Mathf.Abs(right.x) * 1.1f + Mathf.Abs(fwd.x) * 0.06f, 1.6f, Mathf.Abs(right.z) * 1.1f + Mathf.Abs(fwd.z) * 0.06f), black, "Tunnel");
            foreach (float side in new[] { -1f, 1f })
                Prim(PrimitiveType.Cube, g, mouth - fwd * 0.05f + right * (side * 0.6f) + Vector3.up * 0.9f, new Vector3(0.14f, 1.8f, 0.14f), post, "Post");
            // The lintel is 1.4 long, which covers the outer faces of the posts at ±0.67.
            Prim(PrimitiveType.Cube, g, mouth - fwd * 0.05f + Vector3.up * 1.82f, new Vector3(Mathf.Abs(right.x) * 1.4f + Mathf.Abs(fwd.x) * 0.16f, 0.16f, Mathf.Abs(right.z) * 1.4f + Mathf.Abs(fwd.z) * 0.16f), post, "Lintel");
            // a row of stakes either side of the cut, points up
            foreach (float side in new[] { -1f, 1f })
            {
                for (int i = 0; i < 3; i++)
                {
                    Vector3 q = c + fwd * 0.55f + right * (side * (0.7f + 0.13f * i));
                    // The stakes stand 2.1 tall. The 0.24 point centred at 2.15 overlaps the top.
                    Prim(PrimitiveType.Cylinder, g, q + Vector3.up * 1.05f, new Vector3(0.14f, 1.05f, 0.14f), stake, "Stake");
                    Prim(PrimitiveType.Cylinder, g, q + Vector3.up * 2.15f, new Vector3(0.1f, 0.12f, 0.1f), post, "Stake point");
                }
            }
            // ...and the man who made the cut, at the archway
            SiegePerson(g, mouth - fwd * 0.55f + right * 0.2f, YawToward(-fwd - right * 0.3f), "WK_Heavy_Infantry_A_red", 7911, 0.8f);
            // the staging on the open side: rubble, a cart and the crew, in the
            // cell beyond that one when there is open floor there
            int open = OpenNeighbour(m, cx, cy);
            // With no open neighbour, the staging uses the cell straight behind the cut. That cell
            // is not checked for floor.
            Vector3 o = open >= 0 ? c + Dir3[open] * 2f : c - fwd * 2f;
            // Points from the staging cell back toward the cut. When there is no open neighbour it
            // equals fwd.
            Vector3 outv = (c - o).normalized, rt = new Vector3(outv.z, 0f, -outv.x);
            int bx = cx + (open == 3 ? -1 : open == 1 ? 1 : 0);
            int bz = cy + (open == 2 ? 1 : open == 0 ? -1 : 0);
            int side2 = -1;
            // Looks for a further open cell beyond the staging cell. Skipping the step back into
            // the cut cell keeps the crew from being placed there again.
            if (open >= 0)
                for (int s = 0; s < 4 && side2 < 0; s++)
                {
                    if (EdgeType(m, bx, bz, s) != 0) continue;
                    int nx = bx + (s == 3 ? -1 : s == 1 ? 1 : 0), nz = bz + (s == 2 ? 1 : s == 0 ? -1 : 0);
                    if (nx == cx && nz == cy) continue;
                    if (nx >= 0 && nz >= 0 && nx < m.width && nz < m.height && m.Byte2(nx, nz) == 0) side2 = s;
                }
            if (side2 >= 0)
            {
                Vector3 back = o + Dir3[side2] * 2f;
                Vector3 behind = new Vector3(Dir3[side2].z, 0f, -Dir3[side2].x);
                RubbleHeap(g, ClampToCell(back + behind * 0.55f - Dir3[side2] * 0.1f, 0.5f), 3301, dirt, gravel, stake);
                Cart(g, ClampToCell(back - behind * 0.6f + Dir3[side2] * 0.3f, 0.3f), YawToward(behind) + 20f, stake, post);
                SiegePerson(g, back + Dir3[side2] * 0.1f, YawToward(behind), "WK_Spearman_B_red", 7914, 0.8f);
            }
            else
            {
                RubbleHeap(g, ClampToCell(o - outv * 0.5f + rt * 0.6f, 0.5f), 3301, dirt, gravel, stake);
                Cart(g, ClampToCell(o - outv * 0.45f - rt * 0.62f, 0.3f), YawToward(rt) + 20f, stake, post);
                SiegePerson(g, o - outv * 0.1f + rt * 0.1f, YawToward(rt), "WK_Spearman_B_red", 7914, 0.8f);
            }
            SiegePerson(g, o + outv * 0.25f + rt * 0.6f, YawToward(outv - rt * 0.6f), "WK_Light_Infantry_B_red", 7912, 0.78f);
            SiegePerson(g, o - outv * 0.35f - rt * 0.55f, YawToward(outv + rt * 0.6f), "WK_Light_Infantry_A_red", 7913, 0.78f);
        }

        /// <summary>A town silhouette behind the map, out past the north and
        /// west edges wherever they have an open wall.</summary>
        private static void GateBackdrop(Transform parent, MapData m)
        {
            bool north = false, west = false;
            // A single open wall anywhere along row 0 is enough to raise the north backdrop.
            // Column 0 does the same for the west.
            for (int x = 0; x < m.width; x++) if (m.NorthWall(x, 0) == 0) north = true;
            for (int z = 0; z < m.height; z++) if (m.WestWall(0, z) == 0) west = true;
            float cs = 2f;
            // This is the span between the first and last cell centres. For example, a width of 10
            // gives 18, and adding 60 below lets the town run 30 past each end.
            float sx = (m.width - 1) * cs, sz = (m.height - 1) * cs;
            if (north) Backdrop(parent, new Vector3(sx * 0.5f, 0f, cs * 0.5f), Vector3.forward, sx + 60f, 3501);
            if (west) Backdrop(parent, new Vector3(-cs * 0.5f, 0f, -sz * 0.5f), Vector3.left, sz + 60f, 3502);
        }

        private static void Backdrop(Transform parent, Vector3 origin, Vector3 outward,
            float width, int seed)
        {
            Transform bd = new GameObject("City beyond the gate").transform;
            bd.SetParent(parent, false);
            Quaternion rot = Quaternion.LookRotation(outward);
            Material ground = Lit(new Color(0.24f, 0.20f, 0.16f), 0f);
            // Ground 80 deep, centred 40 out, covers 0 to 80 beyond the edge. The rotation turns
            // its depth to face outward.
            Prim(PrimitiveType.Cube, bd, origin + outward * 40f + Vector3.down * 0.1f,
                new Vector3(width, 0.2f, 80f), ground, "Ground").transform.rotation = rot;
            // A fixed seed rebuilds the same town every time, and 3501 and 3502 keep the two sides
            // different. Every draw below comes from this one stream, so adding or reordering a
            // draw reshuffles all the houses after it.
            System.Random rnd = new System.Random(seed);
            Material[] walls = { Lit(new Color(0.20f, 0.18f, 0.17f), 0.05f),
                                 Lit(new Color(0.26f, 0.22f, 0.19f), 0.05f),
                                 Lit(new Color(0.17f, 0.16f, 0.17f), 0.05f) };
            Material[] thatch = { Lit(new Color(0.22f, 0.12f, 0.09f), 0.1f),
                                  Lit(new Color(0.15f, 0.12f, 0.10f), 0.1f) };
            // five rows of houses, the farther rows taller
            for (int row = 0; row < 5; row++)
            {
                // The rows sit 9, 17, 25, 33 and 41 out, each pushed back by up to 3 more.
                float depth = 9f + row * 8f;
                for (float a = -width * 0.5f; a < width * 0.5f;)
                {
                    float w = 3f + (float)rnd.NextDouble() * 3f;
                    float h = 4f + (float)rnd.NextDouble() * 6f + row * 0.8f;
                    float d = 4f + (float)rnd.NextDouble() * 3f;
                    Vector3 at = origin + outward * (depth + (float)rnd.NextDouble() * 3f)
                               + rot * Vector3.right * a;
                    Prim(PrimitiveType.Cube, bd, at + Vector3.up * (h * 0.5f),
                         new Vector3(w, h, d), walls[rnd.Next(walls.Length)], "House")
                        .transform.rotation = rot;
                    if (rnd.Next(3) > 0)
                        Prim(PrimitiveType.Cube, bd, at + Vector3.up * (h + 0.6f),
                             new Vector3(w * 1.1f, 1.2f, d * 0.55f),
                             thatch[rnd.Next(thatch.Length)], "Roof").transform.rotation = rot;
                    // some houses smoke
                    if (rnd.Next(7) == 0)
                        Smoke(bd, at + Vector3.up * (h + 0.5f), 2.6f, 5.0f,
                            new Color(0.10f, 0.095f, 0.09f), 2.2f, 10f);
                    // Steps of 3.5 to 7 against widths of 3 to 6, so houses sometimes overlap and
                    // sometimes leave gaps.
                    a += 3.5f + (float)rnd.NextDouble() * 3.5f;
                }
            }
            // and one tall keep well out, above everything
            Vector3 keep = origin + outward * 38f;
            // The keep is 22 tall. The tallest house reaches 4 + 6 + 3.2 = 13.2, plus a 1.2 roof,
            // so the keep stands clear above them.
            Prim(PrimitiveType.Cube, bd, keep + Vector3.up * 11f, new Vector3(9f, 22f, 9f),
                walls[1], "Keep").transform.rotation = rot;
            // The battlements are 2 tall and centred at 23, so they sit right on the keep's top at
            // 22. The smoke starts from their top at 24.
            Prim(PrimitiveType.Cube, bd, keep + Vector3.up * 23f, new Vector3(11f, 2f, 11f),
                walls[0], "Keep battlements").transform.rotation = rot;
            Smoke(bd, keep + Vector3.up * 24f, 5f, 7f,
                new Color(0.09f, 0.085f, 0.08f), 2.6f, 12f);
        }

        /// <summary>
        /// Desaturate a colour part way and give it a warm, dim cast.
        /// </summary>
        public static Color Drab(Color c)
        {
            // Luma weights of 0.3, 0.59 and 0.11. Pure red gives a luma of 0.3, a greyed colour of
            // (0.615, 0.165, 0.165), and after the warm cast (0.49, 0.13, 0.11). Alpha is kept
            // unchanged.
            float lum = c.r * 0.3f + c.g * 0.59f + c.b * 0.11f;
            Color greyed = Color.Lerp(c, new Color(lum, lum, lum), 0.55f);
            return new Color(greyed.r * 0.80f, greyed.g * 0.76f, greyed.b * 0.68f, c.a);
        }

        // === THE SLUM ==========================================================

        /// <summary>Build the low-town dressing for a prepared map: floor and
        /// wall decals outside the siege, the props and falling ash always,
        /// and in the siege the storm and its figures.</summary>
        public static void SlumScene(GameObject root, MapData m,
            List<DungeonBuilder.SlumEdgeInfo> edges)
        {
            Transform parent = new GameObject("Slum").transform;
            parent.SetParent(root.transform, false);
            // During the siege, the floor and wall decals are left out.
            if (!Slum.SiegeMode)
            {
                SlumGround(parent, m);
                SlumDecals(parent, edges);
            }
            SlumProps(parent, m, edges);
            AshFall(parent);
            if (Slum.SiegeMode)
            {
                parent.gameObject.AddComponent<SiegeStorm>().Init(m);
                SiegeCast(parent, m);
            }
        }

        /// <summary>One unit of a cell hash, by a shift: up to 1024 phases, each
        /// cell's own.</summary>
        private static float R01(int h, int shift) => ((h >> shift) & 1023) / 1023f;

        /// <summary>Translucent detail on the floor: stains, strips of sewage
        /// and puddles, placed by a hash of each cell.</summary>
        private static void SlumGround(Transform parent, MapData m)
        {
            var stains = new Slum.DecalMesh();
            var wet = new Slum.DecalMesh();
            var pots = new Slum.DecalMesh();
            Color white = Color.white;
            for (int y = 0; y < m.height; y++)
                for (int x = 0; x < m.width; x++)
                {
                    Vector3 centre = DungeonBuilder.CellCenter(x, y);
                    int h = Hash(x, y, 6100);
                    // Bits 4 to 6 of Byte1, so the value is 0 to 7.
                    int cat = (m.Byte1(x, y) >> 4) & 7;
                    float yawd = R01(h, 3) * 360f;
                    Vector3 fwd = Quaternion.Euler(0f, yawd, 0f) * Vector3.right;
                    Vector3 side = Quaternion.Euler(0f, yawd, 0f) * Vector3.forward;
                    // the big stain, on about a quarter of the cells
                    if (h % 100 < 24)
                        stains.Quad(centre + new Vector3((R01(h, 5) - 0.5f) * 0.9f, 0.006f,
                            (R01(h, 9) - 0.5f) * 0.9f), fwd, side, Vector3.up,
                            2.2f + R01(h, 13) * 1.6f, 2.0f + R01(h, 17) * 1.4f,
                            new Vector4(0f, 0f, 1f, 1f), white);
                    // Stains go on every cell. Sewage and puddles go only on cells whose Byte2 is
                    // 0.
                    if (m.Byte2(x, y) != 0) continue;
                    // the sewage runs along cells walled on two opposite sides;
                    // some other open cells get a fainter strip
                    int et;
                    bool fwA = (et = EdgeType(m, x, y, 0)) == 1 || et == 3,
                         fwB = (et = EdgeType(m, x, y, 1)) == 1 || et == 3,
                         seA = (et = EdgeType(m, x, y, 2)) == 1 || et == 3,
                         seB = (et = EdgeType(m, x, y, 3)) == 1 || et == 3;
                    // latA means walls at y ± 1 and open at x ± 1, so the strip runs along x. latB
                    // is the same turned a quarter turn, running along z.
                    bool latA = fwA && seA && !fwB && !seB, latB = fwB && seB && !fwA && !seA;
                    // Hashing x >> 1 and y >> 1 gives each 2×2 block of cells one value.
                    // Neighbouring corridor cells therefore tend to carry the strip together, and
                    // then 85% of those cells keep it.
                    if ((latA || latB) && Hash(x >> 1, y >> 1, 6200) % 100 < 55 && h % 100 < 85)
                    {
                        Vector3 along = latA ? Vector3.right : Vector3.forward;
                        Vector3 sd = latA ? Vector3.forward : Vector3.right;
                        // each cell's own tile of the scrolling strip, or the
                        // flow would repeat at every stretch
                        float v0 = (h % 8) * 0.37f;
                        float sw = 0.50f + R01(h, 7) * 0.35f;
                        // A length of 2.04, slightly over the two-unit cell, makes neighbouring
                        // strips overlap so no seam shows.
                        wet.Quad(centre + Vector3.up * 0.011f + sd * ((R01(h, 19) - 0.5f) * 0.35f),
                            along, sd, Vector3.up, 2.04f, sw,
                            new Vector4(v0, 0f, v0 + 1f, 1f), white);
                    }
                    else if (cat == 0 && h % 3 == 0)
                        wet.Quad(centre + Vector3.up * 0.011f, fwd, side, Vector3.up,
                            2.1f, 0.7f, new Vector4(0.2f, 0f, 1.2f, 1f), white);
                    // the puddle off to a side
                    if ((h >> 4) % 100 < 22)
                        pots.Quad(centre + new Vector3((R01(h, 21) - 0.5f) * 1.0f, 0.016f,
                            (R01(h, 25) - 0.5f) * 1.0f), fwd, side, Vector3.up,
                            0.8f + R01(h, 11) * 1.1f, 0.7f + R01(h, 15) * 0.8f,
                            new Vector4(0f, 0f, 1f, 1f), white);
                }
            stains.Spawn(parent, "Stains", Slum.DecalMaterial(
                Slum.MudTexture(), white, 0.05f));
            var mat = Slum.DecalMaterial(Slum.StripTexture(), white, 0.40f);
            var sew = wet.Spawn(parent, "Sewage", mat);
            // Spawn may return null, and then no Creep is added. The Creep gets the same material
            // the sewage draws with.
            if (sew != null) sew.AddComponent<Slum.Creep>().mat = mat;
            pots.Spawn(parent, "Puddles", Slum.DecalMaterial(Slum.SludgeTexture(),
                white, 0.42f));
        }

        /// <summary>Wall decals on both faces of each edge: posters on some,
        /// daubed letters on others.</summary>
        private static void SlumDecals(Transform parent, List<DungeonBuilder.SlumEdgeInfo> edges)
        {
            Texture2D words = Slum.Graffiti(out Vector4[] glyp, out float[] gwid);
            Texture2D bills = Slum.Posters(out Vector4[] ugly, out float[] uwid);
            var paper = new Slum.DecalMesh();
            var scrawl = new Slum.DecalMesh();
            foreach (var e in edges)
            {
                if (e.door || e.height < 1f) continue; // doors and low walls carry nothing
                float span = e.a1 - e.a0;
                for (int face = 0; face < 2; face++)
                {
                    // a different hash per face, or both would paint the same
                    int h = Hash(e.hx * 2 + face, e.hy, e.side + 7100);
                    float sgn = face == 0 ? 1f : -1f;
                    // Face 0 looks toward +z or +x and face 1 the other way. An edge along x has
                    // its normal along z.
                    Vector3 outv = e.alongX ? new Vector3(0, 0, sgn) : new Vector3(sgn, 0, 0);
                    // Left-handed cross product: for an outward +z this gives -x, which is a
                    // viewer's right when facing that side of the wall.
                    Vector3 right = Vector3.Cross(outv, Vector3.up);
                    System.Func<float, float, Vector3> at = (u, y) => e.alongX
                        ? new Vector3(e.a0 + u, y, e.fix) : new Vector3(e.fix, y, e.a0 + u);
                    // posters: none, one or three, never on burnt walls
                    if (e.kind != Slum.Kind.Burnt && ugly != null && ugly.Length > 0)
                    {
                        // About 12% of faces get three posters. Of the rest, about 36% get one.
                        int n = (h >> 8) % 100 < 12 ? 3 : (h % 100 < 36 ? 1 : 0);
                        for (int c = 0; c < n; c++)
                        {
                            int w = Hash(e.hx + c, e.hy, h + 31 * c) % ugly.Length;
                            float dh = 0.5f + R01(h, 3 + c * 3) * 0.32f, dw = dh * uwid[w];
                            // kept within the edge and below the top of the wall
                            float lat = Mathf.Clamp(span * (0.30f + 0.40f * R01(h, 5 + c * 2))
                                + (c - 1) * 0.16f * n, dw * 0.5f + 0.05f, span - dw * 0.5f - 0.05f);
                            // Keeps the bottom at least 0.5 off the floor and the top 0.10 under
                            // the wall top. For example, dh 0.6 on a wall 2.5 high allows 0.8 to
                            // 2.1.
                            float ht = Mathf.Clamp(1.15f + R01(h, 9 + c) * 0.9f + c * 0.06f,
                                0.5f + dh * 0.5f, e.height - dh * 0.5f - 0.10f);
                            var q = Quaternion.AngleAxis((R01(h, 11 + c) - 0.5f) * 14f, outv);
                            float g = 0.36f + R01(h, 13 + c) * 0.26f;
                            // Each poster sits 0.003 further out than the one before, so
                            // overlapping ones do not fight. The graffiti at 0.020 clears the
                            // furthest poster at 0.018.
                            paper.Quad(at(lat, ht) + outv * (0.012f + c * 0.003f), q * right, q * Vector3.up,
                                outv, dw, dh, ugly[w], new Color(g, g * 0.92f, g * 0.80f, 1f));
                        }
                    }
                    // daubed letters: about a quarter of the faces, once
                    if (glyp != null && glyp.Length > 0 && (h >> 4) % 100 < 27)
                    {
                        int w = Hash(e.hx, e.hy + face, h + 77) % glyp.Length;
                        // Height follows from the glyph's aspect. Above 1.15 the height is capped
                        // and the width rescaled to match: dw 1.2 with an aspect of 0.8 gives 1.5,
                        // capped to 1.15 with a width of 0.92.
                        float dw = 0.85f + R01(h, 7) * 0.9f, dh = dw / gwid[w];
                        if (dh > 1.15f) { dh = 1.15f; dw = dh * gwid[w]; }
                        float lat = Mathf.Clamp(span * (0.25f + 0.50f * R01(h, 15)),
                            dw * 0.5f + 0.05f, span - dw * 0.5f - 0.05f);
                        float ht = Mathf.Clamp(0.75f + R01(h, 19) * 1.50f, 0.45f + dh * 0.5f,
                            e.height - dh * 0.5f - 0.08f);
                        // Tilted up to 8° either way. The alpha below ranges from 0.78 to 0.98.
                        var q = Quaternion.AngleAxis((R01(h, 23) - 0.5f) * 16f, outv);
                        float g = 0.78f + R01(h, 27) * 0.20f;
                        scrawl.Quad(at(lat, ht) + outv * 0.020f, q * right, q * Vector3.up,
                            outv, dw, dh, glyp[w], new Color(1f, 1f, 1f, g));
                    }
                }
            }
            paper.Spawn(parent, "Posters", Slum.DecalMaterial(bills, Color.white, 0.12f));
            scrawl.Spawn(parent, "Graffiti", Slum.DecalMaterial(words, Color.white, 0.08f));
        }
    }
}
