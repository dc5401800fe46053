/*
 * Builds the 3D dressing for a grid map. This covers a crowd of passers-by, floor and wall props,
 * cobwebs and landmark scenes, all laid out from seeded random numbers so a map looks the same on
 * every visit. Crowd fills the shared Walker.All list, and HitWalkers and WalkerNear only search
 * that list, so they see the most recent crowd. DungeonDressing visits every cell and derives one
 * hash per cell, whose bit fields and remainders pick each prop. It gathers all cobweb triangles
 * into lists and builds a single mesh after the loop. Procedural textures are created on first
 * request and kept in static fields for reuse.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DragonWars
{
    public static partial class Scenery
    {
        public static Vector3 PartyPos;

        /// <summary>
        /// Set on the first call to WebTexture or PuddleTexture and returned by every later call.
        /// </summary>
        static Texture2D webTex, puddleTex;

        static readonly string[] Men, Women, Kids;
        static readonly string[] Servants, Doctors, Soldiers, Clergy, WkWorkerColors;

        static readonly Dictionary<Material, Material> plain = new Dictionary<Material, Material>();

        public static float NoseF = 0.55f, NoseU = 0.08f, NoseS = 0.02f, NoseR = -2f;
        static readonly Dictionary<Mesh, Mesh> sunk = new Dictionary<Mesh, Mesh>();
        /// <summary>
        /// Unit steps for directions 0 to 3: +z, +x, -z, -x. Neighbouring indices are 90 degrees
        /// apart, so (a + 1) % 4 gives the adjacent side. DungeonDressing indexes this array and
        /// EdgeType with the same dir value.
        /// </summary>
        static readonly Vector3[] Dir3 = { new Vector3(0f, 0f, 1f), new Vector3(1f, 0f, 0f), new Vector3(0f, 0f, -1f), new Vector3(-1f, 0f, 0f) };

        static Texture2D ringTex, holeTex;

        public static int MapId;
        public static bool PortalDoors;

        // Skin tone, hair colour, robe colour
        static readonly Color[] Skin = new Color[]
        {
            new Color(1.0f, 0.82f, 0.66f),
            new Color(0.88f, 0.66f, 0.48f),
            new Color(0.68f, 0.42f, 0.28f),
            new Color(0.48f, 0.30f, 0.18f)
        };
        static readonly Color[] Cloth = new Color[]
        {
            new Color(0.5f, 0.2f, 0.7f),
            new Color(0.15f, 0.5f, 0.7f),
            new Color(0.1f, 0.55f, 0.25f),
            new Color(0.8f, 0.05f, 0.55f),
            new Color(0.9f, 0.45f, 0.08f),
            new Color(0.88f, 0.72f, 0.05f),
            new Color(0.95f, 0.9f, 0.85f),
            new Color(0.45f, 0.95f, 0.2f)
        };
        static readonly Color[] Hair = new Color[]
        {
            new Color(0.15f, 0.1f, 0.08f),
            new Color(0.45f, 0.28f, 0.12f),
            new Color(0.85f, 0.65f, 0.3f),
            new Color(0.7f, 0.12f, 0.1f),
            new Color(0.7f, 0.7f, 0.65f),
            new Color(0.55f, 0.15f, 0.55f)
        };

        public static int ChatCount;
        public static bool Quiet;
        public static MapData Map;


        static readonly List<Folk> allFolk = new List<Folk>();

        static Texture2D glowTex;
        static Shader litShader;
        static readonly Dictionary<long, Material> litCache = new Dictionary<long, Material>();

        static Texture2D cloudTex;

        /// <summary>
        /// Spawns up to count walking people on free cells. Candidates are collected first, a
        /// seeded generator picks and removes cells one at a time, and each person gets a role, a
        /// facing and a Walker registered in Walker.All.
        /// </summary>
        public static void Crowd(GameObject root, MapData m, int count)
        {
            Transform t = new GameObject("Crowd").transform;
            t.SetParent(root.transform, false);
            // Candidate spots: empty cells with at least one open side.
            List<Vector2Int> spots = new List<Vector2Int>();
            for (int y = 0; y < m.height; y++)
                for (int x = 0; x < m.width; x++)
                    if (m.Byte2(x, y) == 0 && OpenCount(m, x, y) >= 1)
                        spots.Add(new Vector2Int(x, y));
            if (spots.Count == 0) return;
            // At most one person per six candidate cells. With 120 candidates and count 30, count
            // becomes min(30, 20) = 20. Fewer than six candidates gives zero people.
            count = Mathf.Min(count, spots.Count / 6);
            // Seeded from the map id, so the same map with the same candidates gives the same
            // people. Every draw from pr below depends on the draws before it, so adding or
            // reordering a call shifts all later choices.
            System.Random pr = new System.Random(m.id * 977);
            // Emptied before anyone is added, so the list holds only this crowd.
            Walker.All.Clear();
            for (int i = 0; i < count; i++)
            {
                Vector2Int c = spots[pr.Next(spots.Count)];
                // Removing the picked cell keeps two people from starting in the same cell.
                spots.Remove(c);
                int seed = pr.Next(1000, 99999);
                // Roll bands: 0-54 wander, 55-74 chat, 75-87 greet, 88-94 musician, 95-99 sit. For
                // example, a roll of 80 gives Greet.
                int roll = pr.Next(100);
                // Mostly folk who wander; some stop to chat; a few greet, play or sit.
                Role role = roll < 55 ? Role.Wander
                          : roll < 75 ? Role.Chat
                          : roll < 88 ? Role.Greet
                          : roll < 95 ? Role.Musician
                          : Role.Sit;
                Vector3 p = DungeonBuilder.CellCenter(c.x, c.y);
                // The facing is one of 0, 90, 180 or 270 degrees.
                GameObject who = Person(t, p, pr.Next(4) * 90f, seed, role, null);
                Folk f = who.GetComponent<Folk>();
                f.faceCamera = false;
                f.chatter = true;
                Walker w = who.AddComponent<Walker>();
                w.Init(m, c.x, c.y, f, seed);
                Walker.All.Add(w);
                // The Folk's onReturn callback is bound to this walker's ResetHome.
                f.onReturn = w.ResetHome;
            }
        }

        /// <summary>
        /// Reports the first walker in list order whose TryHit succeeds. TryHit sits left of the
        /// victim test in the condition, so it still runs on every non-null walker after a victim
        /// is found. Destroyed walkers compare equal to null and are skipped.
        /// </summary>
        public static bool HitWalkers(Vector3 p, float r, Vector3 dir, out Transform victim)
        {
            victim = null;
            foreach (Walker w in Walker.All)
                if (w != null && w.TryHit(p, r, dir) && victim == null) victim = w.transform;
            return victim != null;
        }

        // A living passer-by within a distance band, picked at random.
        // Distance is measured on the floor plane only.
        public static bool WalkerNear(Vector3 from, float min, float max, System.Random rng, out Vector3 pos)
        {
            pos = Vector3.zero;
            List<Vector3> pick = new List<Vector3>();
            foreach (Walker w in Walker.All)
            {
                if (w == null || !w.Alive) continue;
                Vector3 d = w.transform.position - from; d.y = 0f;
                float dist = d.magnitude;
                if (dist >= min && dist <= max) pick.Add(w.transform.position);
            }
            if (pick.Count == 0) return false;
            pos = pick[rng.Next(pick.Count)];
            return true;
        }

        /// <summary>
        /// Counts the sides of a cell whose EdgeType is 0. Crowd keeps only empty cells with at
        /// least one such side.
        /// </summary>
        static int OpenCount(MapData m, int x, int y)
        {
            int c = 0;
            for (int i = 0; i < 4; i++) if (EdgeType(m, x, y, i) == 0) c++;
            return c;
        }

        // A soft-edged disc of dark water, lighter towards the middle, with a pale highlight.
        static Texture2D PuddleTexture()
        {
            // Builds a 64x64 mipmapped texture once and caches it. Clamp wrapping keeps the disc
            // edge from bleeding across texture borders.
            if (puddleTex != null) return puddleTex;
            Texture2D t = puddleTex = new Texture2D(64, 64, TextureFormat.RGBA32, true);
            t.wrapMode = TextureWrapMode.Clamp; t.filterMode = FilterMode.Bilinear;
            Color[] px = new Color[64 * 64];
            for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++)
            {
                // u and v map pixel centres to the range -1 to 1. Pixel 0 gives 0.5 / 64 * 2 - 1 =
                // -0.984.
                float u = (x + 0.5f) / 64f * 2f - 1f, v = (y + 0.5f) / 64f * 2f - 1f;
                float r = Mathf.Sqrt(u * u + v * v);
                // Perlin noise roughens the rim, with radius between 0.8 and 0.94.
                float edge = 0.8f + 0.14f * Mathf.PerlinNoise(x * 0.18f + 3f, y * 0.18f);
                // Alpha is a constant 0.7 inside edge - 0.28 and falls smoothly to 0 at edge. With
                // edge 0.85 and r 0.5, EdgeStep returns 0, so alpha is 0.7.
                float a = (1f - EdgeStep(edge - 0.28f, edge, r)) * 0.7f;
                Color c = Color.Lerp(new Color(0.05f, 0.08f, 0.12f), new Color(0.2f, 0.28f, 0.36f), Mathf.Clamp01(1f - r) * 0.6f);
                // A pale highlight off to one side.
                float su = u + 0.3f, sv = v - 0.3f;
                // The highlight is centred at u -0.3, v 0.3 with radius 0.28, and is strongest at
                // its centre.
                float star = Mathf.Clamp01(1f - Mathf.Sqrt(su * su + sv * sv) / 0.28f);
                c = Color.Lerp(c, new Color(0.75f, 0.82f, 0.9f), star * 0.55f);
                px[y * 64 + x] = new Color(c.r, c.g, c.b, a);
            }
            t.SetPixels(px); t.Apply();
            return t;
        }

        /// <summary>
        /// Smoothstep between e0 and e1. Callers must pass e1 greater than e0, because the
        /// difference is the divisor. The clamped t of 0.25 becomes 0.0625 * 2.5 = 0.156, and 0.5
        /// stays 0.5.
        /// </summary>
        static float EdgeStep(float e0, float e1, float x)
        {
            // Smooth edge, so the disc has no hard ring.
            float t = Mathf.Clamp01((x - e0) / (e1 - e0));
            return t * t * (3f - 2f * t);
        }

        // A cobweb: radial threads plus faint arcs, white with transparent gaps.
        static Texture2D WebTexture()
        {
            // Builds a 128x128 texture once and caches it. Only the triangle where fx + fy <= 0.98
            // is drawn, with the hub at UV (0, 0). This matches the Corner lambda in
            // DungeonDressing, which gives the wall-corner vertex UV (0, 0) and the far points (1,
            // 0) and (0, 1).
            if (webTex != null) return webTex;
            webTex = new Texture2D(128, 128, TextureFormat.RGBA32, true);
            webTex.wrapMode = TextureWrapMode.Clamp;
            webTex.filterMode = FilterMode.Bilinear;
            Color[] px = new Color[128 * 128];
            for (int y = 0; y < 128; y++) for (int x = 0; x < 128; x++)
            {
                float fx = x / 127f, fy = y / 127f;
                float a = 0f;
                if (fx + fy <= 0.98f)
                {
                    float r = Mathf.Sqrt(fx * fx + fy * fy);
                    float ang = Mathf.Atan2(fy, fx);
                    // The quarter turn maps onto 0 to 6, so spokes lie at whole values, every 15
                    // degrees from 0 to 90.
                    float spoke = (ang / (Mathf.PI * 0.5f)) * 6f;
                    // Angle to the nearest spoke, in units of pi/12, times r approximates the
                    // distance to that spoke. Threads are drawn where this distance is under
                    // 0.014.
                    float d = Mathf.Abs(spoke - Mathf.Round(spoke)) * (Mathf.PI / 12f) * r;
                    a = Mathf.Max(a, (1f - EdgeStep(0f, 0.014f, d)));
                    float shape = 1f + 0.05f * Mathf.Sin(ang * 12f);
                    // Rings repeat 6.5 times per unit of radius and wobble by 5% around the
                    // circle. aa is the distance to the nearest ring.
                    float aa = Mathf.Abs(r * shape * 6.5f - Mathf.Round(r * shape * 6.5f)) / 6.5f;
                    // No rings inside r 0.1, so the hub stays open apart from the spokes.
                    if (r > 0.1f) a = Mathf.Max(a, (1f - EdgeStep(0f, 0.01f, aa)) * 0.8f);
                    // Fades the web out over the last twelfth before the diagonal cut, so the
                    // triangle's long edge is soft.
                    a *= Mathf.Clamp01((0.98f - fx - fy) * 12f);
                }
                px[y * 128 + x] = new Color(0.92f, 0.92f, 0.95f, a * 0.6f);
            }
            webTex.SetPixels(px); webTex.Apply();
            return webTex;
        }

        // A heap of bones: a skull, ribs and long bones.
        static void BonePile(Transform parent, Vector3 p, int seed)
        {
            // The same seed always yields the same bone layout, because every random offset comes
            // from rr.
            Material bone = Lit(new Color(0.86f, 0.84f, 0.74f), 0.1f);
            System.Random rr = new System.Random(seed);
            Prim(PrimitiveType.Sphere, parent, p + new Vector3(0.12f, 0.1f, 0.05f), new Vector3(0.22f, 0.2f, 0.24f), bone, "Skull");
            Prim(PrimitiveType.Sphere, parent, p + new Vector3(0.2f, 0.09f, 0.14f), new Vector3(0.1f, 0.05f, 0.07f), Lit(new Color(0.12f, 0.1f, 0.08f), 0.1f), "Jaw");
            // Long bones lying roughly flat.
            for (int i = 0; i < 6; i++)
            {
                // Bones land between -0.3 and 0.3 in x and -0.1 and 0.4 in z around p, with
                // capsule length scales between 0.2 and 0.35.
                GameObject b = Prim(PrimitiveType.Capsule, parent,
                    p + new Vector3((float)rr.NextDouble() * 0.6f - 0.3f, 0.04f, (float)rr.NextDouble() * 0.5f - 0.1f),
                    new Vector3(0.05f, 0.2f + (float)rr.NextDouble() * 0.15f, 0.05f), bone, "Bone");
                // About 90 degrees on x lays each capsule flat, with plus or minus 10 degrees of
                // tilt and a random heading.
                b.transform.localRotation = Quaternion.Euler(90f + (float)rr.NextDouble() * 20f - 10f,
                    (float)rr.NextDouble() * 180f, 0f);
            }
            for (int i = 0; i < 4; i++) // a rib cage
            {
                GameObject b = Prim(PrimitiveType.Capsule, parent, p + new Vector3(-0.25f + i * 0.07f, 0.1f, -0.15f),
                    new Vector3(0.035f, 0.17f, 0.035f), bone, "Rib");
                // The four ribs step 0.07 apart in x and tilt 70, 76, 82 and 88 degrees.
                b.transform.localRotation = Quaternion.Euler(0f, 0f, 70f + i * 6f);
            }
        }

        // A chain hanging from a ceiling, with a shackle at the end.
        static void HangingChain(Transform parent, Vector3 top, float length)
        {
            Material iron = Lit(new Color(0.2f, 0.2f, 0.23f), 0.5f);
            // One link per 0.09 of length, rounded. A length of 0.7 gives 7.78, rounded to 8
            // links.
            int links = Mathf.RoundToInt(length / 0.09f);
            for (int i = 0; i < links; i++)
                Prim(PrimitiveType.Cube, parent, top + Vector3.down * (i * 0.09f + 0.05f),
                    i % 2 == 0 ? new Vector3(0.055f, 0.1f, 0.018f) : new Vector3(0.018f, 0.1f, 0.055f), iron, "Link");
            // The shackle hangs just below the last link at links * 0.09 + 0.1.
            Prim(PrimitiveType.Cube, parent, top + Vector3.down * (links * 0.09f + 0.1f), new Vector3(0.16f, 0.03f, 0.03f), iron, "Shackle");
            Prim(PrimitiveType.Cylinder, parent, top + Vector3.up * 0.02f, new Vector3(0.1f, 0.025f, 0.1f), iron, "Anchor");
        }

        // A pennant hung from a rod across a wall - flat against the stone.
        static void WallBanner(Transform parent, Vector3 cellCenter, int dirIdx, Color cloth, int seed)
        {
            // Groups the banner parts so they can be placed and turned as one.
            Transform g = new GameObject("Banner").transform;
            g.SetParent(parent, false);
            // 0.95 toward the chosen wall, just short of the wall face at 1.0, and 1.75 up.
            g.position = cellCenter + Dir3[dirIdx] * 0.95f + Vector3.up * 1.75f;
            // Local forward points back into the cell, so the rising local z offsets below layer
            // cloth, emblem and mark in front of each other.
            g.rotation = Quaternion.LookRotation(-Dir3[dirIdx], Vector3.up);
            Material wood = Lit(new Color(0.25f, 0.17f, 0.10f), 0.1f);
            Material fab = Lit(cloth, 0.1f);
            Material gold = Lit(new Color(0.8f, 0.65f, 0.25f), 0.5f);
            Prim(PrimitiveType.Cube, g, new Vector3(0f, 0.62f, 0f), new Vector3(0.7f, 0.045f, 0.05f), wood, "Rod");
            Prim(PrimitiveType.Cube, g, new Vector3(0f, 0f, 0.012f), new Vector3(0.52f, 1.15f, 0.015f), fab, "Cloth");
            Prim(PrimitiveType.Cube, g, new Vector3(0f, -0.66f, 0.012f), new Vector3(0.28f, 0.28f, 0.015f), fab, "Tip")
                .transform.localRotation = Quaternion.Euler(0f, 0f, 45f);
            Prim(PrimitiveType.Cylinder, g, new Vector3(0f, 0.12f, 0.024f), new Vector3(0.2f, 0.006f, 0.2f), gold, "Emblem").transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            Prim(PrimitiveType.Cube, g, new Vector3(0f, 0.12f, 0.03f), new Vector3(0.06f, 0.22f, 0.006f), fab, "Mark");
        }

        /// <summary>
        /// For every cell, decides wall-corner cobwebs from the solid sides and then at most one
        /// floor or wall prop from the cell hash. Props go under a Dressing child, and webs go into
        /// one mesh under root.
        /// </summary>
        public static void DungeonDressing(GameObject root, MapData m)
        {
            Transform t = new GameObject("Dressing").transform;
            t.SetParent(root.transform, false);
            DungeonBuilder.Palette(m.id, out var _, out var _, out var _, out var _);
            Color[] banners = { new Color(0.55f, 0.1f, 0.1f), new Color(0.12f, 0.2f, 0.5f),
                                new Color(0.15f, 0.4f, 0.2f), new Color(0.4f, 0.12f, 0.45f) };
            Material wood = Lit(new Color(0.34f, 0.22f, 0.12f), 0.1f);
            Material steel = Lit(new Color(0.25f, 0.25f, 0.28f), 0.4f);
            Material wood2 = Lit(new Color(0.45f, 0.32f, 0.18f), 0.1f);
            // A new material is created on each call, sharing the cached puddle texture.
            Material water = new Material(Shader.Find("Sprites/Default")) { mainTexture = PuddleTexture() };

            // Cobwebs gather in the corners the way they do: all one, shared material.
            float half = 1f;
            List<Vector3> wv = new List<Vector3>(); List<Vector2> wuv = new List<Vector2>(); List<int> wt = new List<int>();
            // Appends one triangle whose first vertex takes UV (0, 0), where WebTexture draws the
            // hub.
            System.Action<Vector3, Vector3, Vector3> Corner = (a, b, c) =>
            {
                int o = wv.Count; wv.Add(a); wv.Add(b); wv.Add(c);
                wuv.Add(new Vector2(0, 0)); wuv.Add(new Vector2(1, 0)); wuv.Add(new Vector2(0, 1));
                wt.Add(o); wt.Add(o + 1); wt.Add(o + 2);
            };

            // Wall-mounted detail, seeded per cell so it never changes between visits
            for (int cy = 0; cy < m.height; cy++)
            {
                for (int cx = 0; cx < m.width; cx++)
                {
                    Vector3 cc = DungeonBuilder.CellCenter(cx, cy);
                    // One hash per cell. Its remainder and shifted bit fields make the prop
                    // choices below, so the same cell always gets the same dressing.
                    int h = Hash(cx, cy, 505);
                    bool[] solid = new bool[4]; int nSolid = 0;
                    for (int dir = 0; dir < 4; dir++)
                    {
                        int edge = EdgeType(m, cx, cy, dir);
                        // Only edge types 1 and 3 count as solid here, while OpenCount treats type
                        // 0 as open.
                        solid[dir] = edge == 1 || edge == 3;
                        if (solid[dir]) nSolid++;
                    }
                    // Webs where two solid sides meet
                    for (int a = 0; a < 4; a++)
                    {
                        // b is the next side, so a and b meet at a corner. a = 3, b = 0 pairs the
                        // -x and +z sides.
                        int b = (a + 1) % 4;
                        if (solid[a] && solid[b] && Hash(cx, cy, 600 + a) % 3 == 0)
                        {
                            // For hash remainders 0 to 4, web size runs from 0.6 to 1.0 in steps
                            // of 0.1.
                            float len = 0.6f + (Hash(cx, cy, 700 + a) % 5) * 0.1f;
                            Vector3 corner = cc + Dir3[a] * half + Dir3[b] * half + Vector3.up * 2.5f;
                            // Only on the two wall faces at the corner - four points would be a pyramid of triangles
                            Vector3 o1 = corner - Dir3[b] * len, o2 = corner - Dir3[a] * len, zd = corner + Vector3.down * len;
                            Corner(corner - Dir3[a] * 0.02f, o1 - Dir3[a] * 0.02f, zd - Dir3[a] * 0.02f);
                            Corner(corner - Dir3[b] * 0.02f, o2 - Dir3[b] * 0.02f, zd - Dir3[b] * 0.02f);
                        }
                    }
                    // Webs are decided before this check, so cells with a nonzero Byte2 still get
                    // webs but no floor props.
                    if (m.Byte2(cx, cy) != 0) continue;
                    // Cells with three or more solid sides get bones about half the time, by hash
                    // parity.
                    if (nSolid >= 3 && h % 2 == 0)
                    {
                        // A dead end: a pile of bones away from the open side.
                        int open = 0;
                        // Takes the last open side. With all four sides solid, open stays 0 and
                        // the bones shift toward the -z side.
                        for (int j = 0; j < 4; j++) if (!solid[j]) open = j;
                        BonePile(t, cc - Dir3[open] * 0.55f + new Vector3(0.1f, 0, 0.1f), h);
                        continue;
                    }
                    // Bands of pick: 0-3 bones, 4-9 barrels (two when below 7), 10-13 crate
                    // (stacked when below 12), 14-19 rock, 20-24 puddle, 25-27 chain, 28-32
                    // banner. 33-99 leaves the floor bare.
                    int pick = h % 100;
                    if (pick < 4)
                    {
                        // Bits 4-5 pick a side. The prop is placed only if that side is solid,
                        // otherwise the cell stays empty.
                        int d = (h >> 4) & 3;
                        if (solid[d]) BonePile(t, cc + Dir3[d] * 0.7f, h);
                    }
                    else if (pick < 10)
                    {
                        int d = (h >> 4) & 3;
                        if (solid[d])
                        {
                            // (d + 1) & 3 is the neighbouring direction, used to spread the two
                            // barrels along the wall.
                            Barrel(t, cc + Dir3[d] * 0.7f + Dir3[(d + 1) & 3] * 0.2f, wood, steel);
                            if (pick < 7) Barrel(t, cc + Dir3[d] * 0.62f - Dir3[(d + 1) & 3] * 0.35f, wood, steel);
                        }
                    }
                    else if (pick < 14)
                    {
                        int d = (h >> 4) & 3;
                        if (solid[d])
                        {
                            Crate(t, cc + Dir3[d] * 0.7f, (h >> 8) % 90, wood2);
                            if (pick < 12) Prim(PrimitiveType.Cube, t, cc + Dir3[d] * 0.7f + Vector3.up * 0.62f,
                                new Vector3(0.45f, 0.45f, 0.45f), wood2, "Crate").transform.localRotation = Quaternion.Euler(0, (h >> 8) % 60, 0);
                        }
                    }
                    else if (pick < 20)
                    {
                        // For non-negative hashes, each offset steps by 0.12 between -0.48 and
                        // 0.48.
                        Rock(t, cc + new Vector3(((h >> 3) % 9 - 4) * 0.12f, 0, ((h >> 7) % 9 - 4) * 0.12f), h % 360, 0.28f + (h % 4) * 0.06f);
                    }
                    else if (pick < 25)
                    {
                        // A puddle of still water
                        Prim(PrimitiveType.Quad, t, cc + new Vector3(((h >> 3) % 7 - 3) * 0.12f, 0.015f, ((h >> 7) % 7 - 3) * 0.12f),
                             new Vector3(0.9f + (h % 4) * 0.2f, 0.65f + (h % 3) * 0.2f, 1f), water, "Puddle")
                            .transform.localRotation = Quaternion.Euler(90f, h % 180, 0f);
                    }
                    else if (pick < 28)
                    {
                        // The chain starts at 2.5, the height of the web corners, offset in 0.2
                        // steps.
                        HangingChain(t, cc + new Vector3(((h >> 3) % 5 - 2) * 0.2f, 2.5f, ((h >> 7) % 5 - 2) * 0.2f),
                                     0.7f + (h % 4) * 0.15f);
                    }
                    else if (pick < 33)
                    {
                        // Tries the four sides starting from one chosen by bits 5-6 and hangs a
                        // banner on the first solid one. No solid side means no banner.
                        for (int d = 0; d < 4; d++)
                        {
                            int dd = (d + ((h >> 5) & 3)) & 3;
                            if (solid[dd]) { WallBanner(t, cc, dd, banners[(h >> 9) % banners.Length], h); break; }
                        }
                    }
                }
            }

            // Combine the props placed above.
            Combine(t);

            // Cobwebs, one mesh for the lot
            if (wv.Count > 0)
            {
                Mesh mesh = new Mesh { name = "Webs" };
                mesh.SetVertices(wv); mesh.SetUVs(0, wuv); mesh.SetTriangles(wt, 0);
                mesh.RecalculateBounds();
                // Parented to root rather than to t, so the web mesh is kept apart from the props
                // passed to Combine above.
                GameObject go = new GameObject("Cobwebs");
                go.transform.SetParent(root.transform, false);
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Sprites/Default")) { mainTexture = WebTexture() };
            }
        }

        // A landmark near the middle of a cell, chosen by its label.
        public static void Landmark(Transform parent, Vector3 cellCenter, string label, int seed)
        {
            // A null label is treated as empty. Empty labels and "passage" get nothing.
            string s = (label ?? "").ToLowerInvariant();
            if (s == "passage" || s.Length == 0) return;
            Transform g = new GameObject("Landmark " + label).transform;
            g.SetParent(parent, false);
            // Offset diagonally from the cell centre, the corner picked by the seed.
            float ox = (seed & 1) == 0 ? -1f : 1f, oz = (seed & 2) == 0 ? -1f : 1f;
            g.position = cellCenter + new Vector3(ox * 0.6f, 0, oz * 0.6f);
            g.rotation = Quaternion.Euler(0, (seed % 4) * 90f, 0);
            // The first matching substring wins. "ruined camp" builds a Camp, and "woodland
            // bridge" builds a Grove, because those checks come first.
            if (s.Contains("dock") || s.Contains("cove")) Dock(g, seed);
            else if (s.Contains("camp")) Camp(g, seed);
            else if (s.Contains("ruin")) RuinCircle(g, seed);
            else if (s.Contains("forest") || s.Contains("wood") || s.Contains("preserve") || s.Contains("valley"))
                Grove(g, seed);
            else if (s.Contains("nisir") || s.Contains("mountain")) Peak(g, seed);
            else if (s.Contains("bridge") || s.Contains("leave")) UnityEngine.Object.Destroy(g.gameObject);
            else Gatehouse(g, seed);
        }

        // A village gatehouse: a crenellated gate wall with an archway, a stone tower
        // with a roof and a flag, and two houses behind the gate.
        static void Gatehouse(Transform g, int seed)
        {
            // seed % 4 picks the house stone and (seed >> 2) % 4 picks the flag. Seed 6 gives
            // cols[2] and flags[1]. The stone material is only used on the houses.
            Color[] cols = { new Color(0.85f, 0.78f, 0.60f), new Color(0.80f, 0.55f, 0.40f),
                             new Color(0.75f, 0.80f, 0.70f), new Color(0.80f, 0.80f, 0.82f) };
            Material stone = Lit(cols[seed % cols.Length], 0.1f);
            Material plank = Lit(new Color(0.55f, 0.53f, 0.50f), 0.1f);
            Material village = Lit(new Color(0.7f, 0.28f, 0.20f), 0.1f);
            Material iron = Lit(new Color(0.08f, 0.07f, 0.08f), 0.1f);
            Color[] flags = { new Color(0.8f, 0.15f, 0.15f), new Color(0.95f, 0.75f, 0.20f),
                              new Color(0.2f, 0.4f, 0.8f), new Color(0.2f, 0.6f, 0.3f) };

            // Low stone gate wall with crenellations
            Prim(PrimitiveType.Cube, g, new Vector3(0f, 0.7f, 0f), new Vector3(1.7f, 1.4f, 0.6f), plank, "Gate wall");
            // Five merlons spaced 0.36 apart along the wall top, from x -0.72 to 0.72.
            for (int i = -2; i <= 2; i++)
                Prim(PrimitiveType.Cube, g, new Vector3(i * 0.36f, 1.5f, 0f), new Vector3(0.2f, 0.22f, 0.6f), plank, "Merlon");
            Prim(PrimitiveType.Cube, g, new Vector3(0f, 0.45f, -0.31f), new Vector3(0.6f, 0.9f, 0.04f), iron, "Archway"); // Gate arch

            // Stone tower with a flag
            Prim(PrimitiveType.Cylinder, g, new Vector3(1.0f, 1.6f, 0.1f), new Vector3(0.85f, 1.6f, 0.85f), plank, "Tower");
            Cone(g, new Vector3(1.0f, 3.2f, 0.1f), new Vector3(1.05f, 1.2f, 1.05f), village);
            Prim(PrimitiveType.Cylinder, g, new Vector3(1.0f, 4.1f, 0.1f), new Vector3(0.04f, 0.55f, 0.04f), Lit(new Color(0.30f, 0.2f, 0.1f), 0.1f), "Pole");
            GameObject flag = Prim(PrimitiveType.Cube, g, new Vector3(1.30f, 4.35f, 0.1f), new Vector3(0.5f, 0.30f, 0.02f),
                                   Lit(flags[(seed >> 2) % flags.Length], 0.1f), "Flag");
            // Flag flutters
            flag.AddComponent<Scenery.Sway>();

            // Two village houses behind the gate
            for (int h = 0; h < 2; h++)
            {
                // The two houses sit at (-0.9, 0.7) and (-0.7, 1.2), staggered behind the wall.
                float hx = -0.9f + h * 0.2f;
                float hz = 0.7f + h * 0.5f;
                Prim(PrimitiveType.Cube, g, new Vector3(hx, 0.4f, hz), new Vector3(0.9f, 0.8f, 0.8f), stone, "House");
                Cone(g, new Vector3(hx, 1.15f, hz), new Vector3(1.15f, 0.7f, 1.0f), village);
            }
        }

        /// <summary>
        /// Lowers pos by half the height scale before placing the shared cone mesh. Where the mesh
        /// ends up relative to pos depends on how Cone() builds it.
        /// </summary>
        static void Cone(Transform parent, Vector3 pos, Vector3 scale, Material mat)
        {
            GameObject go = new GameObject("Cone");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos - new Vector3(0, scale.y * 0.5f, 0);
            go.transform.localScale = scale;
            go.AddComponent<MeshFilter>().sharedMesh = Cone();
            go.AddComponent<MeshRenderer>().sharedMaterial = mat;
        }

        // A wooden pier on piles, a moored boat with a sail, and a sign.
        static void Dock(Transform g, int seed)
        {
            Material timber = Lit(new Color(0.42f, 0.29f, 0.17f), 0.1f);
            Material plank = Lit(new Color(0.55f, 0.4f, 0.24f), 0.1f);
            Material canvas = Lit(new Color(0.92f, 0.9f, 0.82f), 0.1f);
            Prim(PrimitiveType.Cube, g, new Vector3(0f, 0.22f, 0.6f), new Vector3(0.7f, 0.08f, 2.4f), plank, "Pier");
            for (int i = 0; i < 4; i++)
            {
                // Four pairs of piles at z -0.4, 0.3, 1.0 and 1.7, under the pier's two long edges
                // at x plus and minus 0.3.
                Prim(PrimitiveType.Cylinder, g, new Vector3(-0.3f, 0.1f, -0.4f + i * 0.7f), new Vector3(0.09f, 0.18f, 0.09f), timber, "Pile");
                Prim(PrimitiveType.Cylinder, g, new Vector3(0.3f, 0.1f, -0.4f + i * 0.7f), new Vector3(0.09f, 0.18f, 0.09f), timber, "Pile");
            }
            Prim(PrimitiveType.Sphere, g, new Vector3(0.95f, 0.18f, 0.7f), new Vector3(0.7f, 0.4f, 1.7f), timber, "Hull");
            Prim(PrimitiveType.Cylinder, g, new Vector3(0.95f, 1.4f, 0.75f), new Vector3(0.05f, 1.2f, 0.05f), timber, "Mast");
            // The sail sways
            Prim(PrimitiveType.Cube, g, new Vector3(0.95f, 1.5f, 0.55f), new Vector3(0.03f, 1.3f, 0.9f), canvas, "Sail")
                .AddComponent<Scenery.Sway>();
            Prim(PrimitiveType.Cube, g, new Vector3(-0.3f, 0.7f, -0.6f), new Vector3(0.45f, 0.35f, 0.04f), plank, "Sign")
                .transform.localRotation = Quaternion.Euler(0f, 0f, 4f);
        }

        static Mesh coneMesh;

        static Mesh pennantMesh;

        static Texture2D flameTex;

        /// <summary>
        /// 2.4 + 6.5 + 3.4 = 12.3.
        /// </summary>
        public static float CeilingY = 2.4f + 6.5f + 3.4f;

        static Material textMat;
        static Font textFont;
        static Material plateMat;
        static readonly Dictionary<string, Mesh> plateMeshes = new Dictionary<string, Mesh>();

        static readonly string[] GuardModels =
        {
            "MALETEMP", "HUMAN2", "HUMAN3", "DOCTMALE", "WARRMALE", "LINEMALE", "CITYMALE",
            "CITYFEM", "GLADFEM", "WARRFFEM1", "WARRFFEM2", "DOCTFEM1", "DOCTFEM2",
            "KIDMALE2", "KIDFEM", "BABYFEM", "BABYMALE", "HUMXF1", "NUDE"
        };
        static readonly List<Vector3> clearZones = new List<Vector3>();
        static readonly List<Vector3> clearHang = new List<Vector3>();

        static Material mushGlow;

        public const int SunkenMap = 92;

        public const int MountainMap = 74;
        static readonly List<GameObject> deadTreePrefabs = new List<GameObject>();
        static bool deadTreesLoaded;

        public static bool HiveDim;

        static Texture2D flakeTex;

        static Texture2D skyFireTex;

        /// <summary>
        /// Keyed by an int id. Each value lists { x, y } cell pairs: four for 339 and 334, one for
        /// 331, and two for each of the other five keys.
        /// </summary>
        static readonly Dictionary<int, int[][]> NexusCells = new Dictionary<int, int[][]>
        {
            // id   { x, y }
            { 339, new[] { new[]{ 20, 36 }, new[]{ 20, 38 }, new[]{ 23, 27 }, new[]{ 27, 9 } } },
            { 334, new[] { new[]{ 33, 54 }, new[]{ 34, 40 }, new[]{ 28, 31 }, new[]{ 29, 20 } } },
            { 331, new[] { new[]{ 24, 22 } } },
            { 332, new[] { new[]{ 28, 23 }, new[]{ 39, 28 } } },
            { 333, new[] { new[]{ 22, 34 }, new[]{ 35, 15 } } },
            { 330, new[] { new[]{ 20, 41 }, new[]{ 39, 11 } } },
            { 335, new[] { new[]{ 28, 23 }, new[]{ 33, 23 } } },
            { 341, new[] { new[]{ 24, 20 }, new[]{ 26, 26 } } }
        };
        static Texture2D runeTex;

        static Texture2D beamTex;

        static MapData siegeMap;

        public static bool Grim = true;

        public static float SeatHip = -1f;
        public static float SeatSpine = 11f;

        /// <summary>
        /// Nullable, so null can stand apart from every real position.
        /// </summary>
        public static Vector3? CenterPos;
    }
}
