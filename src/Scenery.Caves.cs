/*
 * Builds cave scenery for dungeon maps. CavePiece instantiates a kit prefab under a named holder,
 * removes its colliders, scales it to a requested height, flips and tints it, then shifts it so
 * its floor or ceiling face meets the anchor. Placement passes such as CaveDress, CaveMushrooms
 * and Cavern97 walk the map's cells and hash each cell and slot to pick pieces, sizes and yaws
 * deterministically, falling back to primitives where the kit lacks a kind. ClearZone keeps
 * circular keep-out zones in shared lists that CavePiece checks before placing, and it also
 * removes pieces already placed, so a zone works whether it is set before or after dressing. Other
 * helpers build a tinted rock material and a tileable procedural rock texture.
 */
using UnityEngine;

namespace DragonWars
{
    public static partial class Scenery
    {
        // Cave-formation kit (from cavegen.zip): assemble 1-4 of a theme's kind, tinted like
        // makeCrystal/makeStalag. Plain props get no collider. maxWidth caps a piece's XZ
        // footprint after the height scale, because the kit's roots/hangs splay far wider than
        // their height — several pieces per face need a clamp.
        static UnityEngine.GameObject CavePiece(UnityEngine.Transform parent, CaveKit.Piece p,
            UnityEngine.Vector3 pos, float height, bool hanging, float yaw, float widthMul = 1f,
            float maxWidth = 0f, UnityEngine.Color? tint = null)
        {
            // Returns null when the piece or its prefab is missing, so callers can pass kit.Pick
            // results straight in without checking them first.
            if (p == null || p.prefab == null) return null;
            // Hanging pieces are tested against the ceiling zones and floor pieces against the
            // floor zones; a hit skips placement and returns null.
            if (hanging ? ClearedHang(pos) : Cleared(pos)) return null;
            // The kit's props ship as flat mid-grey: tint them toward the region colour,
            // unless a caller already picked one. Mushrooms keep their own colours.
            if (tint == null && p.kind != "mushroom") tint = CaveTint(MapId) * 0.85f;
            // The holder carries the "Cave " name prefix that ClearZone searches for and sits at
            // the anchor with only the yaw, so scale, flip and the pivot offset are all applied to
            // the prefab instance below it.
            var t = new GameObject("Cave " + p.name).transform;
            t.SetParent(parent, false);
            t.position = pos; t.rotation = UnityEngine.Quaternion.Euler(0f, yaw, 0f);
            var go = Object.Instantiate(p.prefab, t);
            // The pieces are purely visual; Object.Destroy takes effect at the end of the frame,
            // not immediately.
            foreach (var c in go.GetComponentsInChildren<UnityEngine.Collider>()) Object.Destroy(c);
            // Kit mushrooms ship as a glow variant with baked LODs: the fade flickers out over the
            // slow-mo zoom, and the glow read as camera-dependent. Keep full detail, always visible.
            if (p.kind == "mushroom")
            {
                // Removing the LOD groups stops distance switching; the next loop hides every
                // renderer named as a lower LOD, leaving LOD0 and renderers without "_LOD" in
                // their name visible.
                foreach (var g in go.GetComponentsInChildren<UnityEngine.LODGroup>()) Object.Destroy(g);
                foreach (var r in go.GetComponentsInChildren<UnityEngine.Renderer>())
                    if (r.name.Contains("_LOD") && !r.name.EndsWith("_LOD0")) r.enabled = false;
            }
            // Scale comes from the prefab's measured height: a piece with size.y 2 asked for
            // height 1 gets uniform 0.5. The 0.01 floor keeps a flat or zero-height piece from
            // dividing by zero.
            float uniform = height / Mathf.Max(0.01f, p.size.y);
            float rx = uniform * widthMul;
            // Example: uniform 0.5, widthMul 1, size.x 4 gives a footprint of 2; with maxWidth
            // 0.8, rx becomes 0.5 * 0.4 = 0.2 while the height scale stays 0.5. A maxWidth of 0
            // skips the cap entirely.
            if (maxWidth > 0f)  // cap the footprint, never inflate a small piece toward an absurd ratio
            {
                float fp = Mathf.Max(p.size.x, p.size.z) * rx;
                if (fp > maxWidth) rx *= maxWidth / fp;
            }
            go.transform.localScale = new UnityEngine.Vector3(rx, uniform, rx);
            // Model orientation varies per piece: undo any flip, then flip as this cave shape needs.
            bool flip = hanging ? p.wideAtBottom : !p.wideAtBottom;
            // These kinds ignore wideAtBottom: they stay upright on the floor and are turned over
            // when hung.
            if (p.kind == "rock" || p.kind == "pebble" || p.kind == "cliff" || p.kind == "stone" || p.kind == "mushroom")
                flip = hanging;    // low blobs: base on the floor, wide cap down for a hang
            go.transform.localRotation = flip ? UnityEngine.Quaternion.Euler(180f, 0f, 0f) : UnityEngine.Quaternion.identity;
            var renders = go.GetComponentsInChildren<UnityEngine.Renderer>();
            if (tint != null && tint.HasValue)
            {
                // A property block overrides the colour per renderer without creating material
                // copies, so all pieces keep sharing the prefab's materials.
                var mpb = new UnityEngine.MaterialPropertyBlock();
                mpb.SetColor("_Color", tint.Value);
                foreach (var r in renders) r.SetPropertyBlock(mpb);
            }
            // Bounds are read after the scale and flip are set, so the offset fits the final
            // shape. The union starts from the first renderer's bounds and grows to cover every
            // renderer.
            if (renders.Length > 0)            // wedge the pivot onto the anchor point
            {
                var b = renders[0].bounds;
                
                foreach (var r in renders) b.Encapsulate(r.bounds);
                
                // Example: a hanging piece whose bounds top is at 3.4 with pos.y 3.0 moves down
                // 0.4. X and z are shifted so the bounds centre, not the prefab pivot, sits over
                // the anchor.
                float anchorY = hanging ? b.max.y : b.min.y;
                go.transform.position += new UnityEngine.Vector3(pos.x - b.center.x, pos.y - anchorY, pos.z - b.center.z);
            }
            return t.gameObject;
        }
        /// <summary>
        /// Both zone lists are static and persist until this call, so zones from an earlier build
        /// keep suppressing pieces until they are reset.
        /// </summary>
        public static void ResetClear() { clearZones.Clear(); clearHang.Clear(); }
        /// <summary>
        /// Each zone is packed as (x, z, radius); the test is a strict distance check in the XZ
        /// plane that ignores height, so a zero radius never matches.
        /// </summary>
        static bool ClearedHang(UnityEngine.Vector3 pos) { foreach (var c in clearHang) if (new UnityEngine.Vector2(pos.x - c.x, pos.z - c.y).sqrMagnitude < c.z * c.z) return true; return false; }
        /// <summary>
        /// Records the zone for later placements and also removes matching pieces that already
        /// exist.
        /// </summary>
        public static void ClearZone(UnityEngine.Vector3 p, float r, bool hanging = false)
        {
            (hanging ? clearHang : clearZones).Add(new UnityEngine.Vector3(p.x, p.z, r));
            // Scans every transform in the scene, and keeps only "Cave " holders inside the
            // radius. Since < binds tighter than !=, a floor clear takes holders below y 1.2 and a
            // hanging clear takes those at or above it.
            var all = Object.FindObjectsOfType<Transform>();
            foreach (var t in all)
                if (t != null && t.name.StartsWith("Cave ") && t.position.y < 1.2f != hanging &&
                    new UnityEngine.Vector2(t.position.x - p.x, t.position.z - p.z).sqrMagnitude < r * r)
                    Object.Destroy(t.gameObject);
        }
        /// <summary>
        /// Same test against the floor list; Cavern97 also uses it to keep crystal clusters out of
        /// floor zones.
        /// </summary>
        static bool Cleared(UnityEngine.Vector3 pos) { foreach (var c in clearZones) if (new UnityEngine.Vector2(pos.x - c.x, pos.z - c.y).sqrMagnitude < c.z * c.z) return true; return false; }
        // Per-region rock colour.
        public static UnityEngine.Color CaveTint(int id)
        {
            // The listed ids get their own colour and every other id gets the default.
            switch (id)
            {
                case 97: return new UnityEngine.Color(0.5f, 0.68f, 1.2f);
                case 88: return new UnityEngine.Color(0.62f, 0.68f, 0.74f);
                case 92: return new UnityEngine.Color(0.38f, 0.78f, 0.95f);
                case 106: return new UnityEngine.Color(0.56f, 0.72f, 0.88f);
                case 74: return new UnityEngine.Color(0.6f, 0.7f, 0.85f);
                default: return new UnityEngine.Color(0.55f, 0.72f, 0.88f);
            }
        }
        public static bool RockLevel(int id, out int level)
        {
            // Ids 97, 88 and 106 give level 2; ids 92, 103, 104 and 109 give level 1; every other
            // id gives 0 and a false return.
            level = (id == 97 || id == 88 || id == 106) ? 2 : ((id == 92 || id == 103 || id == 104 || id == 109) ? 1 : 0);
            return level > 0;
        }
        // caverock/: Standard shader with Resources textures, tinted per region; darken/gloss from the caller.
        public static UnityEngine.Material CaveRockMaterial(int id, float darken, float gloss)
        {
            var alb = UnityEngine.Resources.Load<UnityEngine.Texture2D>("DragonWars/caverock/cave_albedo");
            // Without the albedo texture no material is built and callers receive null.
            if (alb == null) return null;
            var nrm = UnityEngine.Resources.Load<UnityEngine.Texture2D>("DragonWars/caverock/cave_normal");
            var mat = new UnityEngine.Material(UnityEngine.Shader.Find("Standard")) { mainTexture = alb };
            // Multiplying a Color by a float also scales its alpha, so alpha is set back to 1
            // afterwards.
            var tint = CaveTint(id) * darken; tint.a = 1f; mat.color = tint;
            // The normal map is optional; the _NORMALMAP keyword is needed for the Standard shader
            // to sample _BumpMap.
            if (nrm != null) { mat.SetTexture("_BumpMap", nrm); mat.SetFloat("_BumpScale", 1.4f); mat.EnableKeyword("_NORMALMAP"); }
            mat.SetFloat("_Glossiness", gloss);
            return mat;
        }

        // Shared placement helper for maps whose build is specific.
        public static GameObject KitPiece(UnityEngine.Transform parent, string kind, int hash,
            UnityEngine.Vector3 pos, float height, bool hanging, float yaw, float maxWidth = 0f)
        {
            CaveKit kit = CaveKit.Get();
            // Returns null when the kit is not loaded or has no piece of the requested kind.
            if (kit == null) return null;
            CaveKit.Piece p = kit.Pick(kind, hash);
            if (p == null) return null;
            // A null tint lets CavePiece apply the region tint, except to mushrooms.
            return CavePiece(parent, p, pos, height, hanging, yaw, 1f, maxWidth, (UnityEngine.Color?)null);
        }

        static void CaveMushrooms(Transform parent, CaveKit kit, Vector3 pos, int h, Color glow, bool light)
        {
            // Three mushrooms per cluster, each driven by its own hash so positions, sizes and
            // yaws differ.
            for (int i = 0; i < 3; i++)
            {
                int mh = Hash(h, i, 211);
                // For a non-negative hash, each offset falls in -0.25 to 0.24 and the height in
                // 0.25 to 0.64; a null Pick result is absorbed by CavePiece.
                CavePiece(parent, kit.Pick("mushroom", mh), pos + new Vector3(((mh >> 3) % 50 - 25) / 100f, 0, ((mh >> 9) % 50 - 25) / 100f), 0.25f + ((mh >> 14) % 40) / 100f, false, ((mh >> 4) % 360), maxWidth: 0f, tint: (UnityEngine.Color?)null);
            }
            // Callers choose whether a cluster carries a point light, which limits the number of
            // lights in the scene.
            if (light)
            {
                var lgo = new GameObject("MushroomLight"); lgo.transform.SetParent(parent, false);
                lgo.transform.position = pos + Vector3.up * 0.4f;
                var li = lgo.AddComponent<Light>(); li.type = LightType.Point; li.range = 4.5f; li.intensity = 0.9f; li.color = glow;
            }
        }

        // Shared: scatter kit formation pairs along every wall face to frame the canvas.
        static void CaveDress(Transform parent, MapData m, float density, bool mushrooms)
        {
            CaveKit kit = CaveKit.Get();
            if (kit == null) return;
            // Every formation goes under one "CaveFormations" holder.
            var root = new GameObject("CaveFormations").transform; root.SetParent(parent, false);
            // Hanging pieces are anchored half a unit below the wall height.
            float ceiling = DungeonBuilder.WallH - 0.5f;
            int mc = 0;
            for (int ry = 0; ry < m.height; ry++)
                for (int rx = 0; rx < m.width; rx++)
                {
                    bool hasWall = false;
                    // A cell qualifies if any of its four edges is a wall or a door; the loop
                    // stops at the first one.
                    for (int s = 0; s < 4 && !hasWall; s++) { int t = DungeonBuilder.EdgeType(m, rx, ry, s); if (t == MapData.Wall || t == MapData.Door) hasWall = true; }
                    if (!hasWall) continue;
                    var center = DungeonBuilder.CellCenter(rx, ry);
                    // Four corner slots per cell: i=0 gives (-x,-z), 1 gives (+x,-z), 2 gives
                    // (-x,+z), 3 gives (+x,+z).
                    for (int i = 0; i < 4; i++)
                    {
                        int h = Hash(rx * 4 + i, ry, 212);
                        // A slot is kept when (h % 100) / 100 is at most density: density 0.3
                        // keeps residues 0–30, density 1 keeps every slot.
                        if ((h % 100) / 100f > density) continue;
                        // Each offset magnitude lies between 0.66 and 0.90 from the cell centre,
                        // which pushes pieces toward the corners.
                        float fx = (i % 2 == 0 ? -1 : 1) * (0.66f + ((h >> 3) % 25) / 100f);
                        float fz = (i < 2 ? -1 : 1) * (0.66f + ((h >> 7) % 25) / 100f);
                        var anchor = center + new Vector3(fx, 0, fz);
                        // Of eight kinds, 0–3 are hanging tites, 4–5 floor spikes, 6 a stone, and
                        // 7 mushrooms, but only when mushrooms are enabled; otherwise the slot
                        // stays empty.
                        int kind = (h >> 11) % 8;
                        if (kind < 4)        // hanging tite
                        {
                            var p = kit.Pick("tite", h >> 5);
                            CavePiece(root, p, new Vector3(anchor.x, ceiling, anchor.z), 0.6f + ((h >> 13) % 100) / 100f * 1f,
                                true, ((h >> 5) % 360), 1f, 0.8f, (UnityEngine.Color?)null);
                        }
                        else if (kind < 6)   // floor spike
                        {
                            var p = kit.Pick("spike", h >> 5);
                            CavePiece(root, p, anchor, 0.4f + ((h >> 13) % 100) / 100f * 0.9f,
                                false, ((h >> 5) % 360), 1f, 0.7f, (UnityEngine.Color?)null);
                        }
                        else if (kind == 6)  // low stone blob
                        {
                            var p = kit.Pick("stone", h >> 5);
                            CavePiece(root, p, anchor, 0.25f + ((h >> 13) % 100) / 100f * 0.35f,
                                false, ((h >> 5) % 360), 1f, 0f, (UnityEngine.Color?)null);
                        }
                        else if (mushrooms)  // kind 7: mushroom cluster
                        {
                            // mc counts clusters, so the first, fourth, seventh and so on get a
                            // light.
                            CaveMushrooms(root, kit, anchor, h, new Color(0.45f, 1f, 0.7f), (mc++ % 3 == 0));
                        }
                    }
                }
        }
        // ---------- Procedural rock material ----------

        static float Fbm(float x, float y, float seed)
        {
            // Four octaves with amplitudes 0.5, 0.25, 0.125 and 0.0625, whose sum of 0.9375 is
            // divided out, bring the result back to roughly the 0–1 range of PerlinNoise.
            float v = 0f, amp = 0.5f, f = 1f;
            for (int o = 0; o < 4; o++) { v += amp * Mathf.PerlinNoise(x * f + seed * 17.3f, y * f + seed * 5.1f); amp *= 0.5f; f *= 2.1f; }
            return v / 0.9375f;
        }

        // Procedural texture: horizontal wind-swept sine-strata × noise × rare fissures, tinted. Deterministic.
        public static Texture2D CavernRock(Color tint, int seed, bool wet)
        {
            // The texture is 128 by 128 RGBA with mipmaps; repeat wrapping lets it tile across
            // surfaces.
            int S = 128;
            var tex = new Texture2D(S, S, TextureFormat.RGBA32, true);
            tex.wrapMode = TextureWrapMode.Repeat; tex.filterMode = FilterMode.Bilinear;
            for (int y = 0; y < S; y++)
                for (int x = 0; x < S; x++)
                {
                    float u = x / (float)S, v = y / (float)S;
                    float n = Fbm(u * 5f, v * 5f, seed);                                   // base noise, interpolated by hand
                    // Noise sampled one tile to the left, below, and diagonally; blending toward
                    // these as u and v approach 1 makes the right and top edges match the left and
                    // bottom, so the texture tiles without seams.
                    float n1 = Fbm((u - 1f) * 5f, v * 5f, seed), n2 = Fbm(u * 5f, (v - 1f) * 5f, seed), n3 = Fbm((u - 1f) * 5f, (v - 1f) * 5f, seed);
                    float bn = Mathf.Lerp(Mathf.Lerp(n, n1, u), Mathf.Lerp(n2, n3, u), v);
                    // Nine sine bands run across v, warped by the blended noise; the band count is
                    // whole, so the strata also meet at the tile edges.
                    float band = 0.5f + 0.5f * Mathf.Sin((v * 9f + bn * 2.2f) * Mathf.PI * 2f); // wind-swept strata
                    // rm is near zero only where the noise sits near 0.5, so cr above 0.93 marks
                    // thin crack lines, which are darkened to 35%.
                    float rm = Mathf.Abs(Fbm(u * 8f, v * 8f, seed + 3f) * 2f - 1f);            // rare sharp cracks
                    float cr = 1f - rm;

                    // Example: bn 0.5, band 1 and no crack give (0.45 + 0.25) * 1.0 = 0.7 of the
                    // tint.
                    float val = (0.45f + 0.5f * bn) * (0.82f + 0.18f * band) * (cr > 0.93f ? 0.35f : 1f);
                    // The wet multiplier runs from 0.8 to 1.3, adding sparse bright patches.
                    if (wet) val *= 0.8f + 0.5f * Mathf.Pow(Fbm(u * 3f, v * 3f, seed + 9f), 3f);
                    // Each channel is clamped because val times a bright tint can exceed 1.
                    tex.SetPixel(x, y, new Color(Mathf.Clamp01(tint.r * val), Mathf.Clamp01(tint.g * val), Mathf.Clamp01(tint.b * val), 1f));
                }
            // Apply uploads the pixels written by SetPixel; nothing shows on the GPU until it is
            // called.
            tex.Apply();
            return tex;
        }

        // An emissive glow material shared by one cave's gems.
        static Material GemMat(Color c)
        {
            // Base colour is 55% and emission 45% of the gem colour; each call makes one material
            // for a cave's gems to share.
            var m = LitUnique(c * 0.55f, 0.85f);
            m.EnableKeyword("_EMISSION");
            m.SetColor("_EmissionColor", c * 0.45f);
            return m;
        }

        // A big cave: stalactites/stalagmites, rock columns, crystal clusters, mushrooms and
        // pools along the cells that border walls or doors.
        static void Cavern97(Transform parent, MapData m)
        {
            var root = new GameObject("Cavern").transform; root.SetParent(parent, false);
            var rock = Lit(new Color(0.20f, 0.17f, 0.20f), 0.3f);
            var rockDark = Lit(new Color(0.13f, 0.12f, 0.15f), 0.35f);
            var lump = Lit(new Color(0.24f, 0.22f, 0.27f), 0.6f);
            // Three gem colours; each crystal cluster uses one of them, chosen by hash.
            Material[] gems = { GemMat(new Color(0.7f, 0.4f, 1f)), GemMat(new Color(0.45f, 0.7f, 1f)), GemMat(new Color(1f, 0.5f, 0.85f)) };
            // A translucent glow-textured material shared by every pool quad.
            var pool = new Material(Shader.Find("Sprites/Default")) { mainTexture = GlowTexture(), color = new Color(0.25f, 0.4f, 0.7f, 0.55f) };
            float ceil = DungeonBuilder.WallH - 0.5f;
            // Counts crystal clusters so that only every other cluster gets a light.
            int lights = 0;
            // Kit geology where the kit has the pieces, primitive shapes otherwise.
            CaveKit kit = CaveKit.Get();
            // Passed as an explicit tint, so rocks and pebbles skip the region tint.
            Color mauve = new Color(0.62f, 0.58f, 0.7f);  // rock/pebble tint
            for (int y = 0; y < m.height; y++)
                for (int x = 0; x < m.width; x++)
                {
                    // Only cells with at least one wall or door edge are dressed.
                    bool inter = false; for (int s = 0; s < 4 && !inter; s++) { int t = DungeonBuilder.EdgeType(m, x, y, s); if (t == MapData.Wall || t == MapData.Door) inter = true; }
                    if (!inter) continue;
                    // The cells in x 16–18, y 12–16 get no dressing at all.
                    if (x >= 16 && x <= 18 && y >= 12 && y <= 16) continue;
                    var center = DungeonBuilder.CellCenter(x, y);
                    // The cell hash h picks the column, crystal, scatter and pool features; the
                    // edge and corner loops use their own hashes.
                    int h = Hash(x, y, 197);

                    // Wall-face dressing: hanging blobs + floor boulders along the cell's edges.
                    // The stretch test keeps the rougher hang pieces from giant-ratio scaling.
                    for (int s = 0; s < 4; s++)
                    {
                        int ed = DungeonBuilder.EdgeType(m, x, y, s);
                        // Only edges of type 1 get wall-face dressing.
                        if (ed != 1) continue;
                        var outward = Dir3[s];
                        // Swaps the x and z of the outward direction to give the offset axis along
                        // the edge.
                        var along = new UnityEngine.Vector3(Dir3[s].z, 0, Dir3[s].x);
                        for (int j = 0; j < 2; j++)
                        {
                            int hj = Hash(x * 4 + s, y * 2 + j, 198);
                            // About a third of the edge slots are skipped.
                            if (hj % 3 == 0) continue;
                            // off spans -0.75 to 0.735 along the edge.
                            float off = (((hj >> 3) % 100) / 100f - 0.5f) * 1.5f;
                            float size = 0.55f + ((hj >> 9) % 70) / 100f;
                            // Height up the wall, used only by the primitive fallback.
                            float hang = 0.2f + ((hj >> 14) % 100) / 100f * (ceil - 0.5f);
                            // When the kit has hangs, about half the slots use one; the rest use a
                            // kit rock or, failing that, a sphere.
                            bool wantKit = kit != null && kit.Has("hang") && ((hj >> 2) % 2 == 0);
                            if (wantKit)
                                CavePiece(root, kit.Pick("hang", hj >> 5),
                                    center + outward * 0.88f + along * off + Vector3.up * ceil,
                                    1.0f + ((hj >> 9) % 100) / 100f * 1.2f, true, ((hj >> 6) % 360), 1f, 1.3f, (UnityEngine.Color?)null);
                            else if (kit != null && kit.Has("rock"))
                                CavePiece(root, kit.Pick("rock", hj >> 5),
                                    center + outward * 0.9f + along * off,
                                    0.5f + ((hj >> 9) % 100) / 100f * 0.7f, false, ((hj >> 6) % 360), 1f, 1.0f, mauve);
                            else  // kitless fallback: the original blob
                            {
                                var lg = Prim(PrimitiveType.Sphere, root, center + outward * 0.95f + along * off + Vector3.up * hang,
                                    new Vector3(0.9f, 0.7f, 0.9f) * size, (hj & 1) == 0 ? rock : rockDark, "WallLump");
                                lg.transform.rotation = Quaternion.Euler((hj >> 4) % 90, (hj >> 8) % 360, 0);
                            }
                        }
                    }

                    // Stalactites + stalagmites, built from cylinder segments without the kit
                    for (int i = 0; i < 4; i++)
                    {
                        int hq = Hash(x * 4 + i, y, 199);
                        // A quarter of the corner slots are skipped.
                        if (hq % 4 == 0) continue;
                        float fx = (i % 2 == 0 ? -1 : 1) * (0.62f + ((hq >> 3) % 30) / 100f);
                        float fz = (i < 2 ? -1 : 1) * (0.62f + ((hq >> 7) % 30) / 100f);
                        float height = 0.5f + ((hq >> 11) % 100) / 100f * 1.1f;
                        // About a third become stalagmites and the rest stalactites.
                        bool up = ((hq >> 5) % 3 == 0);
                        var anchor = center + new Vector3(fx, 0, fz);
                        // A kit piece is placed only if the kit has the chosen kind; continue then
                        // skips the primitive build.
                        if (kit != null && kit.Has(up ? "spike" : "tite"))
                        {
                            var p = kit.Pick(up ? "spike" : "tite", hq >> 4);
                            CavePiece(root, p, up ? anchor : new Vector3(anchor.x, ceil, anchor.z),
                                up ? (0.5f + ((hq >> 11) % 100) / 100f * 1f) : (0.7f + ((hq >> 11) % 100) / 100f * 1.2f),
                                !up, ((hq >> 6) % 360), 1f, 0.9f, (UnityEngine.Color?)null);
                            continue;
                        }
                        // Three cylinders stacked, each a third of the total height.
                        for (int seg = 0; seg < 3; seg++)
                        {
                            float segH = height / 3;
                            // Radii of 0.2, 0.135 and 0.07 taper the spike toward its tip.
                            float r = 0.20f - seg * 0.065f;
                            // Segment centres sit at half, one and a half, and two and a half
                            // segment heights from the floor, or the same distances down from the
                            // ceiling.
                            float yy = up ? segH * (seg + 0.5f) : ceil - segH * (seg + 0.5f);
                            var seg_pos = anchor + Vector3.up * yy;
                            Prim(PrimitiveType.Cylinder, root, seg_pos, new Vector3(r * 2, segH * 0.5f, r * 2), seg % 2 == 0 ? rock : lump, up ? "Stalagmite" : "Stalactite");
                        }
                    }

                    // Crystal column with breaks — kit column when available, gow cylinders
                    // otherwise (kit column pivot is at its floor anchor, hence the half-height offset).
                    if (h % 11 == 0 && kit != null && kit.Has("pillar"))
                    {
                        // The pillar stands 0.8 out toward one corner and is scaled to full
                        // ceiling height.
                        var cpos = center + new Vector3(((h >> 4) % 2 == 0 ? -0.8f : 0.8f), 0, ((h >> 5) % 2 == 0 ? -0.8f : 0.8f));
                        CavePiece(root, kit.Pick("pillar", h >> 6), cpos, ceil, false, ((h >> 8) % 360), 1f, 1.1f, (UnityEngine.Color?)null);
                    }
                    else if (h % 11 == 0)
                    {
                        // A centre at ceil/2 with a y scale of ceil/2 makes the two-unit Unity
                        // cylinder span floor to ceiling.
                        var c = Prim(PrimitiveType.Cylinder, root, center + new Vector3(((h >> 4) % 2 == 0 ? -0.78f : 0.78f), ceil * 0.5f, ((h >> 5) % 2 == 0 ? -0.78f : 0.78f)), new Vector3(0.7f, ceil * 0.5f, 0.7f), rockDark, "Column");
                        // Resets the scale to 0.55 in z, flattening the column.
                        c.transform.localScale = new Vector3(0.7f, ceil * 0.5f, 0.55f);
                        // Spheres 0.1 inside the top and bottom ends give the column a flared cap
                        // and foot.
                        Prim(PrimitiveType.Sphere, root, c.transform.position + Vector3.up * (ceil * 0.5f - 0.1f), new Vector3(1.1f, 0.6f, 0.95f), rock, "ColumnFlare");
                        Prim(PrimitiveType.Sphere, root, c.transform.position - Vector3.up * (ceil * 0.5f - 0.1f), new Vector3(1.0f, 0.5f, 0.9f), rock, "ColumnFoot");
                    }

                    // Crystal cluster: emissive wedges of mixed sizes, faceted, a glow light on every other cluster.
                    if (h % 5 == 1 && !Cleared(center))
                    {
                        // About one qualifying cell in five gets a cluster, placed 0.8 toward a
                        // hashed corner.
                        var gemmat = gems[(h >> 3) % gems.Length];
                        var cpt = center + new Vector3(((h >> 6) % 2 == 0 ? -0.8f : 0.8f), 0, ((h >> 7) % 2 == 0 ? -0.8f : 0.8f));
                        for (int k = 0; k < 5; k++)
                        {
                            int hk = Hash(x * 7 + k, y, 200);
                            // Shard heights run from 0.30 to 0.89.
                            float hg = 0.30f + (hk % 100) / 100f * 0.6f;
                            // Centring each shard at half its height puts its base on the floor
                            // before the tilt of up to ±15 degrees.
                            var shard = Prim(PrimitiveType.Cube, root, cpt + new Vector3(((hk >> 3) % 40 - 20) / 100f, hg * 0.5f, ((hk >> 9) % 40 - 20) / 100f), new Vector3(0.1f, hg, 0.1f), gemmat, "Crystal");
                            shard.transform.rotation = Quaternion.Euler((hk >> 4) % 30 - 15, (hk >> 8) % 90, (hk >> 12) % 30 - 15);
                            // The tip cube sits at the shard's top along its tilted up axis and is
                            // turned 45 degrees to read as a point.
                            var tip = Prim(PrimitiveType.Cube, root, shard.transform.position + shard.transform.up * (hg * 0.5f), new Vector3(0.1f, 0.1f, 0.1f), gemmat, "CrystalTip");
                            tip.transform.rotation = shard.transform.rotation * Quaternion.Euler(45, 45, 0);
                        }
                        // lights++ % 2 gives lights to the first, third, fifth clusters and so on.
                        if (lights++ % 2 == 0)
                        {
                            var lightGo = new GameObject("CrystalLight"); lightGo.transform.SetParent(root, false);
                            lightGo.transform.position = cpt + Vector3.up * 0.6f;
                            var l = lightGo.AddComponent<Light>(); l.type = LightType.Point; l.range = 5.5f; l.intensity = 1.1f;
                            // The light takes the gem's emission colour.
                            l.color = gemmat.GetColor("_EmissionColor");
                        }
                    }

                    // Scatter: pebbles and low rubble on the floor, a mushroom cluster on selected
                    // cells. The pieces stand off to the side of the cell centre.
                    if (kit != null)
                    {
                        // The pebble and rock tests are independent, so one cell can get both.
                        if (h % 4 == 2 && kit.Has("pebble"))
                            CavePiece(root, kit.Pick("pebble", h >> 5), center + new Vector3((h >> 3) % 2 == 0 ? -0.8f : 0.8f, 0f, (h >> 4) % 2 == 0 ? 0.85f : -0.85f),
                                0.12f + ((h >> 9) % 25) / 100f, false, ((h >> 6) % 360), 1f, 0f, mauve);
                        // With no kit rock the slot falls back to a stone, which takes the region
                        // tint instead of mauve.
                        if (h % 7 == 3 && kit.Has("rock"))
                            CavePiece(root, kit.Pick("rock", h >> 5), center + new Vector3((h >> 3) % 2 == 0 ? -0.85f : 0.85f, 0f, (h >> 4) % 2 == 0 ? -0.8f : 0.8f),
                                0.35f + ((h >> 9) % 50) / 100f, false, ((h >> 6) % 360), 1f, 1.2f, mauve);
                        else if (h % 7 == 3)      // small pieces keep the stone look
                            CavePiece(root, kit.Pick("stone", h >> 5), center + new Vector3((h >> 3) % 2 == 0 ? -0.85f : 0.85f, 0f, (h >> 4) % 2 == 0 ? -0.8f : 0.8f),
                                0.30f + ((h >> 9) % 40) / 100f, false, ((h >> 6) % 360));
                        // These clusters always carry a light.
                        if (h % 13 == 5)
                            CaveMushrooms(root, kit, center + new Vector3((h >> 3) % 2 == 0 ? -0.8f : 0.8f, 0f, (h >> 4) % 2 == 0 ? 0.8f : -0.8f), h, new Color(0.55f, 0.45f, 1f), true);
                    }

                    // Underground pool with a glow
                    if (h % 9 == 4)
                    {
                        // The quad's collider is destroyed so the pool is purely visual.
                        var pr = GameObject.CreatePrimitive(PrimitiveType.Quad); UnityEngine.Object.Destroy(pr.GetComponent<Collider>()); pr.name = "Pool"; pr.transform.SetParent(root, false);
                        pr.transform.position = center + new Vector3(((h >> 4) % 30 - 15) / 100f, 0.03f, ((h >> 8) % 30 - 15) / 100f);
                        // Rotating 90 degrees about x lays the quad flat; the 0.03 lift above it
                        // keeps it from fighting with the floor.
                        pr.transform.rotation = Quaternion.Euler(90, 0, 0);
                        pr.transform.localScale = new Vector3(1.7f, 1.5f, 1f);
                        pr.GetComponent<Renderer>().sharedMaterial = pool;
                        // Even hashes also add a stream over the pool.
                        if ((h % 2 == 0)) Stream(root, center + new Vector3(0, 0.1f, 0), new Color(0.6f, 0.55f, 0.8f, 0.4f), DungeonBuilder.WallH, new Vector2(1.2f, 2.2f), new Vector2(4, 7), 0.25f, 0.7f, 0.5f);
                    }
                }
        }

        // A holder on one edge of a cell, set in by inset and facing back into the cell.
        static Transform EdgeHolder(Transform parent, int cx, int cy, int side, float inset, string name)
        {
            var cc = DungeonBuilder.CellCenter(cx, cy);
            // Side index to direction: 0 is +z, 1 is +x, 2 is -z, 3 is -x.
            var outward = new UnityEngine.Vector3[] { new UnityEngine.Vector3(0, 0, 1), new UnityEngine.Vector3(1, 0, 0), new UnityEngine.Vector3(0, 0, -1), new UnityEngine.Vector3(-1, 0, 0) };
            var rot = Quaternion.LookRotation(-outward[side], Vector3.up);
            var go = new GameObject(name); go.transform.SetParent(parent, false);
            // Example: inset 0.2 puts the holder 0.8 out from the cell centre, facing back toward
            // it.
            go.transform.position = cc + outward[side] * (1f - inset);
            go.transform.rotation = rot;
            return go.transform;
        }

        // --- Map 86 The Clanhall ---
        // Forge on the first side of cell (5,7) that is neither wall nor door, Automaton at (7,4).
        static void Clanhall86(Transform p, MapData m)
        {
            // If all four sides are walls or doors, the forge keeps the west side.
            var forgeSide = 3;                                      // default: the west side
            foreach (int side in new[] { 0, 2, 3, 1 })              // north, south, west, east
            {
                int edge = DungeonBuilder.EdgeType(m, 5, 7, side);
                if (edge != MapData.Wall && edge != MapData.Door) { forgeSide = side; break; }
            }
            // The side search must finish first; Forge then receives the chosen side.
            Forge(p, 5, 7, forgeSide);
            Automaton(p, 7, 4);
        }
    }
}
