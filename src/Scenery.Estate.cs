/*
 * Builds fixed decorative scenery for particular rooms out of Unity primitives: a master's chamber
 * with a chained NPC, an abandoned dining table, a beast's loft, scattered mirror shards, iron
 * gates around the whole map border, a rune-lit stone gate and a flower garden with a statue. Each
 * method takes a parent transform and the map, makes its materials through Lit, and spawns shapes
 * with Prim, often under an empty GameObject so that offsets are local to one piece of furniture.
 * Most rooms sit at hard-coded cells through DungeonBuilder.CellCenter. Random scatter uses
 * System.Random with fixed seeds, so layouts repeat only while the order and number of random
 * draws stay the same.
 */
using System;
using UnityEngine;

namespace DragonWars
{
    public static partial class Scenery
    {
        /// <summary>
        /// Unlike the other rooms, this one is placed at the cell passed in as cx, cy rather than
        /// at hard-coded coordinates.
        /// </summary>
        static void MastersChamber(Transform p, MapData m, int cx, int cy)
        {
            // Master's chamber: a plush chair behind a sculptor's bench.
            Vector3 c = DungeonBuilder.CellCenter(cx, cy);
            // Each material is made once and shared by every primitive in the room that uses it.
            Material wood = Lit(new Color(0.30f, 0.20f, 0.11f), 0.1f);
            Material velvet = Lit(new Color(0.35f, 0.10f, 0.14f), 0.05f);
            Material marble = Lit(new Color(0.86f, 0.85f, 0.80f), 0.4f);
            Material tool = Lit(new Color(0.30f, 0.30f, 0.33f), 0.5f);
            // The chair is an empty parent: SetParent with false keeps its local values, and
            // position is then set in world space, so the parts below use local offsets and turn
            // with the chair.
            Transform chair = new GameObject("Master's armchair").transform;
            chair.SetParent(p, false);
            chair.position = c + new Vector3(0.5f, 0f, 0.5f);
            // LookRotation turns the chair's local +z toward (-1,0,-1), facing the cell centre
            // diagonally from the (+0.5,+0.5) corner, so the back at local z -0.3 lands on the
            // far, corner side.
            chair.rotation = Quaternion.LookRotation(new Vector3(-1, 0, -1));
            Prim(PrimitiveType.Cube, chair, new Vector3(0, 0.25f, 0), new Vector3(0.7f, 0.3f, 0.7f), velvet, "Seat");
            Prim(PrimitiveType.Cube, chair, new Vector3(0, 0.75f, -0.3f), new Vector3(0.7f, 0.9f, 0.14f), velvet, "Back");
            // s takes only -1 and 1, putting the arms at x ±0.38, just outside the 0.7-wide seat's
            // half-width of 0.35.
            for (int s = -1; s <= 1; s += 2)
                Prim(PrimitiveType.Cube, chair, new Vector3(0.38f * s, 0.45f, 0), new Vector3(0.14f, 0.4f, 0.7f), wood, "Arm");
            Transform bench = new GameObject("Sculptor's bench").transform;
            bench.SetParent(p, false);
            bench.position = c + new Vector3(-0.65f, 0, 0.55f);
            Prim(PrimitiveType.Cube, bench, new Vector3(0, 0.45f, 0), new Vector3(0.9f, 0.08f, 0.5f), wood, "Bench top");
            // The four legs stand at (±0.4, ±0.2). A Unity cylinder is 2 units tall, so a y scale
            // of 0.22 centred at 0.22 spans 0 to 0.44, meeting the 0.08-thick top that spans 0.41
            // to 0.49.
            foreach (float lx in new[] { -0.4f, 0.4f }) foreach (float lz in new[] { -0.2f, 0.2f })
                Prim(PrimitiveType.Cylinder, bench, new Vector3(lx, 0.22f, lz), new Vector3(0.07f, 0.22f, 0.07f), wood, "Bench leg");
            Prim(PrimitiveType.Sphere, bench, new Vector3(-0.15f, 0.72f, 0), new Vector3(0.3f, 0.36f, 0.3f), marble, "Marble head");
            Prim(PrimitiveType.Cube, bench, new Vector3(-0.15f, 0.52f, 0), new Vector3(0.34f, 0.08f, 0.34f), marble, "Marble base");
            // Three chisels at x 0.15, 0.25 and 0.35, tipped 80 degrees about x so they nearly lie
            // flat, and fanned 0, 10 and 20 degrees about z.
            for (int t = 0; t < 3; t++)
                Prim(PrimitiveType.Cylinder, bench, new Vector3(0.15f + t * 0.1f, 0.50f, 0.10f), new Vector3(0.02f, 0.10f, 0.02f), tool, "Chisel").transform.localRotation = Quaternion.Euler(80, 0, 10 * t);
            Prim(PrimitiveType.Cube, bench, new Vector3(0.30f, 0.52f, -0.1f), new Vector3(0.12f, 0.10f, 0.09f), wood, "Mallet head");
            // Parented to p and offset from the cell centre c, not from the bench, so it stays put
            // if the bench is moved.
            Prim(PrimitiveType.Cube, p, c + new Vector3(-0.3f, 0.01f, 0.2f), new Vector3(0.7f, 0.01f, 0.5f), Lit(new Color(0.9f, 0.9f, 0.88f), 0.02f), "Marble dust");
            // Mog, the artisan, chained.
            Vector3 mp = c + new Vector3(0.1f, 0, 0.35f);
            // Person can return null, so the naming, label and Folk setup below only run when a
            // character was created.
            var macc = Person(p, mp, 215, 29, Role.Merchant, "artisan");
            if (macc != null)
            {
                macc.name = "Mog";
                Label(macc.transform, new Vector3(0, 2.3f, 0), "Mog", new Color(1f, 0.92f, 0.7f), 0.28f, 5f, 8, false, true);
                // The true argument also searches inactive children. Both flags are set only when
                // a Folk component is found.
                var folk = macc.GetComponentInChildren<Folk>(true);
                if (folk != null) { folk.chained = true; folk.faceCamera = true; }
            }
        }

        /// <summary>
        /// Always built at cell (10,10) shifted one unit along +x. The table runs along local z:
        /// the top is 4.6 long and 0.75 wide.
        /// </summary>
        static void DiningRoom(Transform p, MapData m)
        {
            // The Dining Room: a long table, abandoned mid-meal.
            Material wood = Lit(new Color(0.33f, 0.21f, 0.11f), 0.1f);
            Material cloth = Lit(new Color(0.80f, 0.78f, 0.70f), 0.05f);
            Material plate = Lit(new Color(0.82f, 0.82f, 0.80f), 0.5f);
            Material rotten = Lit(new Color(0.380f, 0.42f, 0.200f), 0.05f);
            Material mold = Lit(new Color(0.25f, 0.18f, 0.1f), 0.05f);
            Material brass = Lit(new Color(0.7f, 0.55f, 0.18f), 0.7f);
            // Uses the Sprites/Default shader with alpha 0.55 so the cobweb quads are see-through,
            // unlike the Lit materials.
            Material web = new Material(Shader.Find("Sprites/Default")) { color = new Color(0.9f, 0.9f, 0.9f, 0.55f) };
            Vector3 origin = DungeonBuilder.CellCenter(10, 10) + new Vector3(1, 0, 0);
            Transform table = new GameObject("Dining table").transform; table.SetParent(p, false); table.position = origin;
            Prim(PrimitiveType.Cube, table, new Vector3(0, 0.78f, 0), new Vector3(0.75f, 0.07f, 4.6f), wood, "Table top");
            // The cloth is wider (0.8 against 0.75) and shorter (4.1 against 4.6) than the top and
            // sits 0.02 higher, so it hangs past the sides but leaves the ends bare.
            Prim(PrimitiveType.Cube, table, new Vector3(0, 0.8f, 0), new Vector3(0.8f, 0.02f, 4.1f), cloth, "Table cloth");
            // ex is the position along the table and ez across it, hence the swapped order in the
            // Vector3: the legs end up at x ±0.3, z ±2.
            foreach (float ex in new[] { -2f, 2f })
                foreach (float ez in new[] { -0.3f, 0.3f })
                    Prim(PrimitiveType.Cylinder, table, new Vector3(ez, 0.38f, ex), new Vector3(0.1f, 0.38f, 0.1f), wood, "Table leg");
            // Six seats at z -1.75, -1.05, -0.35, 0.35, 1.05 and 1.75 (step 0.7). Even i go on the
            // -x side and odd i on the +x side, so the diners alternate.
            for (int i = 0; i < 6; i++)
            {
                float z = -1.75f + i * 0.7f;
                int side = i % 2 == 0 ? -1 : 1; // seats on either side
                // place setting
                Prim(PrimitiveType.Cylinder, table, new Vector3(0.16f * side, 0.83f, z), new Vector3(0.26f, 0.015f, 0.26f), plate, "Plate");
                // Only i = 0 and i = 3 give moldy food; the other four plates get the rotten
                // colour.
                Prim(PrimitiveType.Sphere, table, new Vector3(0.16f * side, 0.88f, z), new Vector3(0.14f, 0.07f, 0.14f), i % 3 == 0 ? mold : rotten, "Spoiled food");
                // The goblet sits at -0.18*side, across the centreline from its own plate at
                // +0.16*side, and 0.12 further along z.
                Prim(PrimitiveType.Cylinder, table, new Vector3(-0.18f * side, 0.9f, z + 0.12f), new Vector3(0.07f, 0.07f, 0.07f), brass, "Goblet");
                // chair
                Prim(PrimitiveType.Cube, table, new Vector3(0.66f * side, 0.25f, z), new Vector3(0.38f, 0.5f, 0.38f), wood, "Chair seat");
                // The seat spans about 0.47 to 0.85 from the centre, so a back at 0.84*side sits
                // on its outer edge, away from the table.
                Prim(PrimitiveType.Cube, table, new Vector3(0.84f * side, 0.7f, z), new Vector3(0.06f, 0.9f, 0.38f), wood, "Chair back");
            }
            // Centerpiece: a candelabrum.
            Prim(PrimitiveType.Cylinder, table, new Vector3(0, 0.95f, 0), new Vector3(0.05f, 0.16f, 0.05f), brass, "Candelabrum");
            // The candelabrum cylinder is centred at 0.95 with half-height 0.16, so its top is
            // about 1.11, where the candle stands.
            Candle(table, new Vector3(0, 1.1f, 0), 1f);
            // Old cobwebs on the room corners.
            foreach (var corner in new[] { new Vector2Int(10, 9), new Vector2Int(11, 9), new Vector2Int(10, 11), new Vector2Int(11, 11) })
            {
                // Cells at x=10 shift the web toward -x and the others toward +x; row 9 shifts
                // toward +z and row 11 toward -z. Each web sits 0.92 out on both axes, near the
                // cell's outer corner, 2.2 up.
                Vector3 cc = DungeonBuilder.CellCenter(corner.x, corner.y);
                var wdisc = Prim(PrimitiveType.Quad, p, cc + new Vector3((corner.x == 10 ? -1 : 1) * 0.92f, 2.2f, (corner.y == 9 ? 1 : -1) * 0.92f), new Vector3(0.7f, 0.7f, 1f), web, "Cobweb");
                // The facing direction is the reverse of that corner offset, tilted down by the
                // -0.3 y term, so each web looks back into the room and slightly down.
                wdisc.transform.rotation = Quaternion.LookRotation(new Vector3(corner.x == 10 ? 1 : -1, -0.3f, corner.y == 9 ? -1 : 1));
            }
        }

        /// <summary>
        /// Covers the 3x3 block of cells x 9 to 11, y 6 to 8 around cell (10,7).
        /// </summary>
        static void BeastLair(Transform p, MapData m)
        {
            // The beast's loft: heaped hay, a chain on a stake, bones and claw-raked walls.
            Material hay = Lit(new Color(0.78f, 0.64f, 0.28f), 0.02f);
            Material dirty = Lit(new Color(0.6f, 0.46f, 0.2f), 0.02f);
            Material bone = Lit(new Color(0.85f, 0.82f, 0.7f), 0.1f);
            Material chain = Lit(new Color(0.18f, 0.18f, 0.2f), 0.5f);
            Material trough = Lit(new Color(0.3f, 0.2f, 0.1f), 0.1f);
            // Seed 107 feeds every random draw in this method, for hay, straw, bones and claw
            // marks alike. Adding or removing any draw shifts all later placements.
            System.Random hr = new System.Random(107);
            // Hay across the loft.
            foreach (var c in new Vector2Int[] { new Vector2Int(9, 6), new Vector2Int(10, 6), new Vector2Int(11, 6),
                new Vector2Int(9, 7), new Vector2Int(10, 7), new Vector2Int(11, 7), new Vector2Int(9, 8), new Vector2Int(10, 8), new Vector2Int(11, 8) })
            {
                Vector3 cc = DungeonBuilder.CellCenter(c.x, c.y);
                // The corner for each heap comes from parity. For (9,6): x+y is 15, odd, so sx =
                // 1; y is even, so sz = 1, and the heap centres at (+0.55, +0.55). For (10,7): sx
                // = 1 and sz = -1.
                float sx = (c.x + c.y) % 2 == 0 ? -1f : 1f;
                float sz = c.y % 2 == 0 ? 1f : -1f;
                Vector3 o = cc + new Vector3(0.55f * sx, 0, 0.55f * sz);
                // heaps
                for (int i = 0; i < 6; i++)
                {
                    // Each heap is jittered ±0.35 in x and z and lifted 0.12 to 0.27.
                    Vector3 q = o + new Vector3((float)(hr.NextDouble() - 0.5) * 0.7f, 0.12f + (float)hr.NextDouble() * 0.15f, (float)(hr.NextDouble() - 0.5) * 0.7f);
                    // Scale varies from 0.8 to 1.3 times the base. Even i use the hay colour and
                    // odd i the dirtier one.
                    Prim(PrimitiveType.Sphere, p, q, new Vector3(0.55f, 0.32f, 0.5f) * (0.8f + (float)hr.NextDouble() * 0.5f),
                        i % 2 == 0 ? hay : dirty, "Hay");
                }
                // stalks
                for (int i = 0; i < 9; i++)
                    Prim(PrimitiveType.Cylinder, p, o + new Vector3((float)(hr.NextDouble() - 0.5) * 0.9f, 0.35f, (float)(hr.NextDouble() - 0.5) * 0.9f),
                        new Vector3(0.015f, 0.22f, 0.015f), hay, "Straw").transform.rotation = Quaternion.Euler((float)(hr.NextDouble() - 0.5) * 80f, (float)hr.NextDouble() * 360f, (float)(hr.NextDouble() - 0.5) * 80f);
                // 3x+y has the same parity as x+y, so bones go only in (10,6), (9,7), (11,7) and
                // (10,8). There sx is -1, so -0.3*sx moves them toward +x, away from the heap. The
                // random draws here happen only in those cells.
                if ((c.x * 3 + c.y) % 2 == 0)
                    for (int i = 0; i < 3; i++)
                        Prim(PrimitiveType.Cylinder, p, cc + new Vector3(-0.3f * sx + i * 0.12f, 0.04f, -0.5f * sz + i * 0.10f),
                            new Vector3(0.05f, 0.17f, 0.05f), bone, "Bone").transform.rotation = Quaternion.Euler(88, (float)hr.NextDouble() * 180f, 0);
            }
            // The stake, chain, bowl and skull are all placed around the centre cell (10,7).
            Vector3 sp = DungeonBuilder.CellCenter(10, 7);
            Prim(PrimitiveType.Cylinder, p, sp + new Vector3(-0.8f, 0.5f, 0), new Vector3(0.1f, 0.5f, 0.1f), chain, "Chain stake");
            // Nine links run from x -0.8 at the stake to x 0, dropping 0.05 per link from 0.5 to
            // 0.1 at l = 8. Odd links turn 90 degrees about z to look interlocked.
            for (int l = 0; l < 9; l++)
                Prim(PrimitiveType.Sphere, p, sp + new Vector3(-0.8f + l * 0.1f, 0.5f - Mathf.Sin(l / 8f * Mathf.PI) * 0f - l * 0.05f, 0), new Vector3(0.07f, 0.04f, 0.07f), chain, "Chain link").transform.localRotation = Quaternion.Euler(0, 0, (l & 1) * 90);
            Prim(PrimitiveType.Cylinder, p, sp + new Vector3(0.3f, 0.07f, 0.4f), new Vector3(0.32f, 0.07f, 0.32f), trough, "Water bowl");
            Prim(PrimitiveType.Sphere, p, sp + new Vector3(0.1f, 0.08f, -0.45f), new Vector3(0.2f, 0.17f, 0.22f), bone, "Skull");
            // Claw marks on the walls.
            Material gash = Lit(new Color(0.12f, 0.09f, 0.070f), 0.02f);
            Material plast = Lit(new Color(0.75f, 0.68f, 0.520f), 0.02f);
            // Four corner cells and the two middle cells of rows 6 and 8. WallSide picks which
            // wall of each cell gets the marks, and EdgeHolder returns a transform on that edge
            // whose local frame the marks use.
            foreach (var c in new Vector2Int[] { new Vector2Int(9, 6), new Vector2Int(11, 6), new Vector2Int(9, 8), new Vector2Int(11, 8), new Vector2Int(10, 6), new Vector2Int(10, 8) })
            {
                int side = WallSide(m, c.x, c.y);
                Transform wh = EdgeHolder(p, c.x, c.y, side, 0f, "Claw marks");
                // Three rakes centred near x -0.55, 0 and 0.55, each jittered ±0.1, with tops
                // between 0.9 and 1.4.
                for (int bar = 0; bar < 3; bar++)
                {
                    float x0 = (bar - 1) * 0.55f + (float)(hr.NextDouble() - 0.5) * 0.2f;
                    float yTop = 0.9f + (float)hr.NextDouble() * 0.5f;
                    // Four strokes 0.07 apart. Each dark gash is paired with a thinner, lighter
                    // plaster strip offset 0.015 in x, and both lean -12 degrees about z.
                    for (int s = 0; s < 4; s++)
                    {
                        // Gash length varies from 0.7 to 1.0, while the plaster strip is always
                        // 0.68.
                        Prim(PrimitiveType.Cube, wh, new Vector3(x0 + s * 0.07f, yTop, 0.02f), new Vector3(0.025f, 0.7f + (float)hr.NextDouble() * 0.3f, 0.015f), gash, "Claw gash").transform.localRotation = Quaternion.Euler(0, 0, -12);
                        Prim(PrimitiveType.Cube, wh, new Vector3(x0 + s * 0.07f + 0.015f, yTop, 0.016f), new Vector3(0.012f, 0.68f, 0.012f), plast, "Torn plaster").transform.localRotation = Quaternion.Euler(0, 0, -12);
                    }
                }
            }
            // stench wisps
            foreach (var c in new Vector2Int[] { new Vector2Int(10, 7), new Vector2Int(9, 6), new Vector2Int(11, 8) })
                Stream(p, DungeonBuilder.CellCenter(c.x, c.y) + Vector3.up * 0.1f, new Color(0.55f, 0.6f, 0.25f, 0.28f), 3f, new Vector2(0.4f, 0.8f), new Vector2(3, 5), 0.12f, 0.6f, 0f);
        }

        /// <summary>
        /// Thirty shards, five in each of the six cells x 9 to 11, y 12 to 13, seeded with 13 so
        /// they land the same way every run. Each lies flat at 0.015 within ±0.8 of the cell
        /// centre, measures 0.05 to 0.14 by 0.04 to 0.12, and gets a yaw of 0 to 180 degrees, which
        /// covers every look of a box.
        /// </summary>
        static void BrokenMirrorShards(Transform p, MapData m)
        {
            Material silver = Lit(new Color(0.55f, 0.62f, 0.68f), 0.5f);
            System.Random gr = new System.Random(13);
            foreach (var c in new Vector2Int[] { new Vector2Int(9, 12), new Vector2Int(10, 12), new Vector2Int(11, 12), new Vector2Int(9, 13), new Vector2Int(10, 13), new Vector2Int(11, 13) })
                for (int k = 0; k < 5; k++)
                    Prim(PrimitiveType.Cube, p, DungeonBuilder.CellCenter(c.x, c.y) + new Vector3((float)(gr.NextDouble() - 0.5) * 1.6f, 0.015f, (float)(gr.NextDouble() - 0.5) * 1.6f),
                        new Vector3(0.05f + (float)gr.NextDouble() * 0.09f, 0.008f, 0.04f + (float)gr.NextDouble() * 0.08f), silver, "Mirror shard")
                        .transform.rotation = Quaternion.Euler(0, (float)gr.NextDouble() * 180f, 0);
        }

        // --- iron gates on every edge of the map ---
        static void EdgeGates(Transform parent, MapData m)
        {
            // Every gate piece is built under this one root so that Combine can run on it at the
            // end.
            Transform root = new GameObject("Edge gates").transform;
            root.SetParent(parent, false);
            Material iron = Lit(new Color(0.42f, 0.40f, 0.38f), 0.15f);
            Material dark = Lit(new Color(0.12f, 0.12f, 0.14f), 0.5f);
            Material lamp = new Material(Shader.Find("Sprites/Default")) { color = new Color(1f, 0.8f, 0.4f, 1f) };
            // Visits every cell in each of four directions: dir 0 is y-1, 1 is x+1, 2 is y+1 and 3
            // is x-1. Only steps that leave the map build a gate, so a w by h map gets 2w+2h
            // gates, with corner cells getting two. Cell contents are not checked.
            for (int y = 0; y < m.height; y++)
                for (int x = 0; x < m.width; x++)
                    for (int dir = 0; dir < 4; dir++)
                    {
                        // only where the neighbouring cell lies off the map
                        int nx = x + (dir == 1 ? 1 : dir == 3 ? -1 : 0);
                        int ny = y + (dir == 2 ? 1 : dir == 0 ? -1 : 0);
                        if (nx < 0 || ny < 0 || nx >= m.width || ny >= m.height)
                        {
                            // Dir3 is indexed with the same dir, so its entries must follow the 0
                            // to 3 order used for nx and ny above.
                            Vector3 d = Dir3[dir];
                            // The cross product gives the horizontal axis across the opening. For
                            // d = (1,0,0), up x d is (0,0,-1).
                            Vector3 across = Vector3.Cross(Vector3.up, d); // along the gate plane
                            // The gate centre sits 0.95 out from the cell centre along d, at the
                            // outer edge of the cell.
                            Vector3 c = DungeonBuilder.CellCenter(x, y) + d * 0.95f;
                            // One post, lamp and leaf for each side: s = -1 and 1 put the posts at
                            // ±0.88 along across. The 2.4-tall posts end at 2.4, just under the
                            // lamps at 2.55.
                            for (int s = -1; s <= 1; s += 2)
                            {   // posts with a lamp
                                Prim(PrimitiveType.Cube, root, c + across * (0.88f * s) + Vector3.up * 1.2f, new Vector3(0.24f, 2.4f, 0.24f), iron, "Gate post");
                                Prim(PrimitiveType.Sphere, root, c + across * (0.88f * s) + Vector3.up * 2.55f, new Vector3(0.3f, 0.34f, 0.3f), lamp, "Gate lamp");
                                // the leaf hinged at the post
                                Transform leaf = new GameObject("Gate leaf").transform;
                                leaf.SetParent(root, false);
                                // Each leaf hinges at 0.76, just inside its post. Its local +z
                                // points 0.9 along its own side and 0.4 back into the map, so the
                                // bars and rails, laid out along local z from 0.1 to 0.85, stand
                                // swung open inward instead of closing the gap.
                                leaf.position = c + across * (0.76f * s);
                                leaf.rotation = Quaternion.LookRotation(-d * 0.4f + across * s * 0.9f);
                                for (int v = 0; v < 4; v++)
                                    Prim(PrimitiveType.Cylinder, leaf, new Vector3(0, 1.0f, 0.10f + v * 0.2f), new Vector3(0.04f, 1.0f, 0.04f), dark, "Bar");
                                Prim(PrimitiveType.Cube, leaf, new Vector3(0, 1.75f, 0.4f), new Vector3(0.05f, 0.05f, 0.9f), dark, "Rail top");
                                Prim(PrimitiveType.Cube, leaf, new Vector3(0, 0.3f, 0.4f), new Vector3(0.05f, 0.05f, 0.9f), dark, "Rail bottom");
                            }
                            // The lintel runs along whichever horizontal axis d does not: 2.1 long
                            // in z for an x-facing gate, and in x otherwise. That spans both
                            // posts, whose outer faces are at ±1.0.
                            Prim(PrimitiveType.Cube, root, c + Vector3.up * 2.5f, Mathf.Abs(d.x) > 0.5f ? new Vector3(0.3f, 0.3f, 2.1f) : new Vector3(2.1f, 0.3f, 0.3f), iron, "Gate lintel");
                        }
                    }
            // Runs only after every gate has been built under root.
            Combine(root);
        }

        // --- arcane gate with glowing runes ---
        static void Portal84(Transform p, MapData m)
        {
            // The gate sits at a fixed spot on cell (15,6), at the edge side given by side. Its
            // offsets below are in the holder's local frame.
            int side = 2; // the south wall of (15,6)
            Transform g = EdgeHolder(p, 15, 6, side, 1f, "Arcane gate");
            Material stone = Lit(new Color(0.30f, 0.32f, 0.34f), 0.1f);
            Material glowM = Glow(new Color(0.5f, 0.9f, 1f));
            foreach (float x in new[] { -0.8f, 0.8f })
            {
                // The pillars stand at x ±0.8 and end at 2.5, where the lintel (2.4 to 2.8)
                // starts. The keystone sits on top, from 2.78 to 3.18.
                Prim(PrimitiveType.Cube, g, new Vector3(x, 1.25f, 0), new Vector3(0.28f, 2.5f, 0.3f), stone, "Gate pillar");
                Prim(PrimitiveType.Cube, g, new Vector3(x, 1.0f, 0.33f), new Vector3(0.06f, 0.5f, 0.02f), glowM, "Rune");
                Prim(PrimitiveType.Cube, g, new Vector3(x, 1.7f, 0.33f), new Vector3(0.14f, 0.06f, 0.02f), glowM, "Rune");
            }
            Prim(PrimitiveType.Cube, g, new Vector3(0f, 2.6f, 0.12f), new Vector3(1.9f, 0.4f, 0.34f), stone, "Gate lintel");
            Prim(PrimitiveType.Cube, g, new Vector3(0f, 2.98f, 0.12f), new Vector3(0.7f, 0.4f, 0.4f), stone, "Keystone");
            // The lintel spans z -0.05 to 0.29, so a rune at 0.34 sits just in front of its face.
            Prim(PrimitiveType.Cube, g, new Vector3(0f, 2.6f, 0.34f), new Vector3(1.6f, 0.05f, 0.02f), glowM, "Lintel rune");
            PortalDoor(g, false);
        }

        /// <summary>
        /// Covers cells x 5 to 8, y 8 to 11. Per-cell choices come from Hash, so they are fixed by
        /// coordinates, while the flower scatter draws from gr in visiting order.
        /// </summary>
        static void Garden107(Transform p, MapData m)
        {
            System.Random gr = new System.Random(1077);
            Material soil = Lit(new Color(0.25f, 0.17f, 0.1f), 0.02f);
            Material stone = Lit(new Color(0.55f, 0.3f, 0.2f), 0.1f);
            Material stem = Lit(new Color(0.20f, 0.45f, 0.20f), 0.05f);
            Material hedge = Lit(new Color(0.16f, 0.36f, 0.16f), 0.05f);
            Material wood = Lit(new Color(0.40f, 0.27f, 0.15f), 0.1f);
            Material gravel = Lit(new Color(0.70f, 0.66f, 0.55f), 0.05f);
            // One of these five colours is picked for each bloom, and Lit is called once per
            // bloom, so every flower gets its own material.
            Color[] flors = { new Color(0.85f, 0.20f, 0.25f), new Color(0.95f, 0.8f, 0.2f), new Color(0.95f, 0.95f, 0.9f), new Color(0.6f, 0.3f, 0.75f), new Color(0.95f, 0.5f, 0.15f) };

            // Flower beds across the garden, a gravel circle at the centre.
            for (int y = 8; y <= 11; y++)
                for (int x = 5; x <= 8; x++)
                {
                    // Cell (7,10) always gets through, whatever Byte2 holds there.
                    if (m.Byte2(x, y) != 0 && !(x == 7 && y == 10)) continue; // floor only (or the statue's cell)
                    Vector3 cw = DungeonBuilder.CellCenter(x, y);
                    // Bits 0 and 1 of r choose the bed's quarter of the tile, and (r >> 3) % 3
                    // chooses the extra piece: 0 is a bench, 1 a hedge, and any other remainder
                    // leaves just the bed.
                    int r = Hash(x, y, 1077);
                    if (x == 7 && y == 10)
                    {   // the statue's cell gets gravel
                        // A cylinder scaled 2 in x and z is 2 units across, filling the tile, and
                        // only 0.02 tall. continue skips the bed, since the statue is added after
                        // the loop.
                        Prim(PrimitiveType.Cylinder, p, cw + new Vector3(0, 0.01f, 0), new Vector3(2f, 0.01f, 2f), gravel, "Gravel circle");
                        continue;
                    }
                    // a raised bed in one quarter of the tile, with flowers and the occasional bench or clipped shrub
                    float ax = (r & 1) == 0 ? -1f : 1f;
                    float az = (r & 2) == 0 ? -1f : 1f;
                    // For example, ax = 1 and az = -1 put the bed at (+0.62, -0.62) from the cell
                    // centre.
                    Vector3 bc = cw + new Vector3(0.62f * ax, 0, 0.62f * az);
                    Prim(PrimitiveType.Cube, p, bc + Vector3.up * 0.08f, new Vector3(0.72f, 0.16f, 0.72f), stone, "Bed frame");
                    Prim(PrimitiveType.Cube, p, bc + Vector3.up * 0.17f, new Vector3(0.62f, 0.04f, 0.62f), soil, "Soil");
                    // Nine flowers per bed, each taking four draws from gr. The stem height h is
                    // 0.18 to 0.40; scaling the 2-unit cylinder to h*0.5 and centring it at h*0.5
                    // makes it run from fp up to fp+h, where the bloom sits.
                    for (int k = 0; k < 9; k++)
                    {
                        Vector3 fp = bc + new Vector3((float)(gr.NextDouble() - 0.5) * 0.55f, 0.2f, (float)(gr.NextDouble() - 0.5) * 0.55f);
                        float h = 0.18f + (float)gr.NextDouble() * 0.22f;
                        Prim(PrimitiveType.Cylinder, p, fp + Vector3.up * h * 0.5f, new Vector3(0.015f, h * 0.5f, 0.015f), stem, "Stem");
                        Prim(PrimitiveType.Sphere, p, fp + Vector3.up * h, new Vector3(0.11f, 0.08f, 0.11f), Lit(flors[gr.Next(flors.Length)], 0.05f), "Bloom");
                    }
                    if (((r >> 3) % 3) == 0)
                    {   // wooden bench
                        // The bench goes on the opposite x side from the bed and the same z side.
                        // Its back, at 0.13*az, is on the edge farther from the tile centre.
                        Vector3 bn = cw + new Vector3(-0.62f * ax, 0, 0.72f * az);
                        Prim(PrimitiveType.Cube, p, bn + Vector3.up * 0.42f, new Vector3(0.8f, 0.06f, 0.3f), wood, "Bench seat");
                        Prim(PrimitiveType.Cube, p, bn + new Vector3(0, 0.66f, 0.13f * az), new Vector3(0.8f, 0.3f, 0.04f), wood, "Bench back");
                        foreach (float lx in new[] { -0.34f, 0.34f })
                            Prim(PrimitiveType.Cube, p, bn + new Vector3(lx, 0.2f, 0), new Vector3(0.06f, 0.4f, 0.28f), wood, "Bench leg");
                    }
                    else if (((r >> 3) % 3) == 1)
                    {   // clipped hedge
                        // The hedge also sits on the x side away from the bed, near the tile's
                        // middle in z.
                        Vector3 hc = cw + new Vector3(-0.7f * ax, 0, 0.15f * az);
                        Prim(PrimitiveType.Cube, p, hc + Vector3.up * 0.3f, new Vector3(0.5f, 0.6f, 0.4f), hedge, "Clipped hedge");
                        Prim(PrimitiveType.Sphere, p, hc + Vector3.up * 0.7f, new Vector3(0.36f, 0.36f, 0.36f), hedge, "Topiary ball");
                    }
                }
            // The frightened man, a stone statue on a plinth at the centre.
            Vector3 sc = DungeonBuilder.CellCenter(7, 10);
            // The statue is parented to this plinth transform at the (7,10) cell centre, the same
            // cell given gravel in the loop.
            Transform plinth = new GameObject("Frightened man statue").transform;
            plinth.SetParent(p, false);
            plinth.position = sc;
            Prim(PrimitiveType.Cube, plinth, new Vector3(0, 0.25f, 0), new Vector3(0.95f, 0.5f, 0.95f), Lit(new Color(0.34f, 0.34f, 0.35f), 0.15f), "Plinth");
            Prim(PrimitiveType.Cube, plinth, new Vector3(0, 0.52f, 0), new Vector3(0.80f, 0.05f, 0.8f), Lit(new Color(0.5f, 0.5f, 0.48f), 0.2f), "Plinth cap");
            // Make can return null, so the lean below is applied only when a statue was created.
            var cowered = StoneStatue.Make(plinth, new Vector3(0, 0.55f, 0), 90f, new[] { "BRB_Worker_white", "BRB_Worker_tan", "Butcher_Clean" }, Vector3.one * 0.95f, true);
            // A yaw of 90 degrees plus a pitch of -9 degrees about x tips the figure backward.
            if (cowered != null) cowered.transform.localRotation = Quaternion.Euler(-9, 90, 0); // leaning back
        }
    }
}
