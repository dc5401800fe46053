using System;
using System.Collections.Generic;
using UnityEngine;

namespace DragonWars
{
    /// The slum quarters: which maps are drawn as a slum or under siege, how each street wall
    /// has fared, and the textures and decal meshes, made from code, that dress them.
    public static class Slum
    {
        /// The state of one town wall edge.
        public enum Kind { Standing, Collapsed, Holed, Burnt }

        // Purgatory is the slum the story starts in; Byzanople is the city under siege.
        const int SlumMap = 71, SiegeMap = 79;

        /// Whether the map being built is shown under siege. DungeonBuilder.Build sets it before
        /// any edge is made, so EdgeKind and the scene dressing read the map's own value.
        public static bool SiegeMode { get; set; }

        public static bool Siege(int mapId) => mapId == SiegeMap;

        public static bool Is(int mapId) => mapId == SlumMap;

        /// Both battered quarters get the darker, smokier air.
        public static bool Wrecked(int mapId) => Is(mapId) || Siege(mapId);

        // ---- the walls ---------------------------------------------------------

        /// How one wall edge has fared: a fixed pick from the edge's hash, so a map rebuilds the
        /// same. Four in ten slum walls are damaged; under siege the damage grows row by row, from
        /// one in five near the start to four in five from row 13 on, as the wreckage does. Border
        /// edges are hit half as often (and DungeonBuilder turns a collapsed border into a holed one).
        public static Kind EdgeKind(int hx, int hy, int side, bool border)
        {
            int h = DungeonBuilder.Hash(hx, hy, side + 120);
            float hit = SiegeMode ? 20f + 60f * Mathf.Clamp01((hy - 5) / 8f) : 40f;
            if (border) hit *= .5f;
            if (h % 100 >= hit) return Kind.Standing;
            int pick = (h >> 8) % 10;
            return pick < 4 ? Kind.Holed : pick < 7 ? Kind.Collapsed : Kind.Burnt;
        }

        /// The facade batch an edge is drawn with, one of the six that Facades.MakeSlum paints:
        /// burnt walls take the scorched fronts 4 and 5, every other wall one of 0 to 3.
        /// Neighbouring pairs of cells along a street share a front, as in the plain town.
        public static int Variant(int hx, int hy, int side, Kind kind)
        {
            int h = DungeonBuilder.Hash(side == 0 ? hx >> 1 : hx, side == 0 ? hy : hy >> 1, side + 140);
            return kind == Kind.Burnt ? 4 + h % 2 : h % 4;
        }

        // ---- the ground ----------------------------------------------------------

        static Texture2D ground, mud, strip, sludge, smoke;

        /// The slum floor: square paving plates, some gone, sunk in mud. It is pale and nearly
        /// grey so that GroundTint gives the colour, and one texture serves every floor kind.
        public static Texture2D GroundTexture()
        {
            if (ground == null)
                ground = Paint("SlumGround", 64, 64, true, 7101, (x, y, r) =>
                {
                    // Plates are 16 pixels, so the pattern repeats cleanly across 64.
                    int px = x / 16, py = y / 16;
                    float n = (float) (r.NextDouble() - .5) * .10f;
                    bool gap = x % 16 < 2 || y % 16 < 2;
                    bool gone = ProceduralArt.Jitter(px, py, 11) > .5f;
                    float k = gap || gone ? .55f + .12f * ProceduralArt.Jitter(x / 4, y / 4, 12) + n
                                          : .86f + .10f * ProceduralArt.Jitter(px, py, 13) + n;
                    return new Color(k, k * .97f, k * .92f, 1f);
                });
            return ground;
        }

        // Per floor kind: kind 0 the common street muck, the blue and teal kinds (2 and 6)
        // standing wet, the rest drab shades of the plain town's floor tints.
        static readonly Color[] groundTints =
        {
            new Color(.47f, .42f, .36f), new Color(.38f, .40f, .30f), new Color(.33f, .35f, .36f),
            new Color(.48f, .40f, .30f), new Color(.47f, .37f, .32f), new Color(.40f, .36f, .39f),
            new Color(.34f, .38f, .37f), new Color(.45f, .44f, .42f)
        };
        static readonly float[] groundGloss = { .30f, .18f, .55f, .18f, .18f, .18f, .55f, .22f };

        /// The colour of floor kind t (0..7) over the shared ground texture.
        public static Color GroundTint(int t) => groundTints[t];

        /// How wet floor kind t (0..7) looks.
        public static float GroundGloss(int t) => groundGloss[t];

        /// A brown stain, dense in the middle and ragged at its edge.
        public static Texture2D MudTexture()
        {
            if (mud == null)
                mud = Paint("SlumMud", 64, 64, false, 7102, (x, y, r) =>
                    new Color(.22f, .17f, .11f, Blob(x, y, 64, 7102, 2f) * .75f));
            return mud;
        }

        /// Sewage: a greenish band across v, fading out at both banks, rippled along u. It repeats
        /// along u, the way the Creep scrolls it.
        public static Texture2D StripTexture()
        {
            if (strip == null)
                strip = Paint("SlumStrip", 64, 32, true, 7103, (x, y, r) =>
                {
                    float bank = Mathf.Abs(y - 15.5f) / 16f;
                    // A period of 16 pixels divides 64, so the ripples meet at the seam.
                    float ripple = .5f + .5f * Mathf.Sin((x + 3f * Mathf.Sin(y * .4f)) * 2f * Mathf.PI / 16f);
                    Color c = Color.Lerp(new Color(.15f, .16f, .08f), new Color(.33f, .31f, .16f), ripple * .6f);
                    c.a = Mathf.Clamp01((1f - bank) * 1.8f) * .85f;
                    return c;
                });
            return strip;
        }

        /// A puddle of dark slop with a lighter scum at its rim.
        public static Texture2D SludgeTexture()
        {
            if (sludge == null)
                sludge = Paint("SlumSludge", 64, 64, false, 7104, (x, y, r) =>
                {
                    float a = Blob(x, y, 64, 7104, 3f);
                    Color c = Color.Lerp(new Color(.20f, .18f, .13f), new Color(.06f, .07f, .05f), a);
                    c.a = a * .8f;
                    return c;
                });
            return sludge;
        }

        /// A soft white puff for smoke and ash particles; their start colour tints it.
        public static Texture2D SmokeTexture()
        {
            if (smoke == null)
                smoke = Paint("SlumSmoke", 32, 32, false, 7105, (x, y, r) =>
                {
                    float dx = x - 15.5f, dy = y - 15.5f;
                    float a = Mathf.Clamp01(1f - Mathf.Sqrt(dx * dx + dy * dy) / 16f);
                    return new Color(1f, 1f, 1f, a * a * (.85f + .15f * ProceduralArt.Jitter(x / 4, y / 4, 7105)));
                });
            return smoke;
        }

        // ---- the wall decals -------------------------------------------------------

        /// Daubed words, one to a row of an atlas 128 by 256: eight words of two to five made-up
        /// letters, each in one paint, with drips below. glyphRects are their UV rects
        /// (u0, v0, u1, v1) and widths their width over their height.
        public static Texture2D Graffiti(out Vector4[] glyphRects, out float[] widths)
        {
            const int W = 128, H = 256, Row = 32;
            var px = new Color[W * H];
            var rng = new System.Random(7106);
            Color[] paints = { new Color(.70f, .10f, .08f), new Color(.88f, .86f, .80f),
                new Color(.08f, .08f, .08f), new Color(.55f, .62f, .18f) };
            // The letter strokes as (x0, y0, x1, y1) in the letter's box: sides, bars, diagonals
            // and the middle upright.
            float[,] strokes =
            {
                { 0, 0, 0, 1 }, { 1, 0, 1, 1 }, { 0, 1, 1, 1 }, { 0, .5f, 1, .5f },
                { 0, 0, 1, 0 }, { 0, 0, 1, 1 }, { 0, 1, 1, 0 }, { .5f, 0, .5f, 1 }
            };
            glyphRects = new Vector4[H / Row];
            widths = new float[H / Row];
            for (int w = 0; w < glyphRects.Length; w++)
            {
                int letters = 2 + rng.Next(4);
                int wordW = letters * 22 + 6;
                Color paint = paints[rng.Next(paints.Length)];
                int y0 = w * Row;
                for (int l = 0; l < letters; l++)
                {
                    // A box 16 wide and 18 high, its foot 9 pixels up the row to leave room for drips.
                    float bx = 5 + l * 22, by = y0 + 9;
                    int mask = 0;
                    for (int n = 2 + rng.Next(2); n > 0; ) { int b = 1 << rng.Next(8); if ((mask & b) == 0) { mask |= b; n--; } }
                    for (int s = 0; s < 8; s++)
                    {
                        if ((mask & 1 << s) == 0) continue;
                        // A hand-daubed stroke: each end wanders up to a pixel and a half.
                        Line(px, W, H,
                            bx + strokes[s, 0] * 16 + (float) rng.NextDouble() * 3 - 1.5f,
                            by + strokes[s, 1] * 18 + (float) rng.NextDouble() * 3 - 1.5f,
                            bx + strokes[s, 2] * 16 + (float) rng.NextDouble() * 3 - 1.5f,
                            by + strokes[s, 3] * 18 + (float) rng.NextDouble() * 3 - 1.5f, paint);
                    }
                    if (rng.Next(3) == 0)   // paint run down from the letter's foot
                    {
                        int dx = (int) bx + rng.Next(17);
                        for (int dy = (int) by - 7 + rng.Next(5); dy < by; dy++) Put(px, W, H, dx, dy, paint);
                    }
                }
                glyphRects[w] = new Vector4(0f, (float) y0 / H, (float) wordW / W, (float) (y0 + Row) / H);
                widths[w] = (float) wordW / Row;
            }
            return Atlas("SlumGraffiti", W, H, px);
        }

        /// Bills pasted on the walls, four to an atlas 128 by 128, one in each quarter: yellowed
        /// paper with a dark headline band, a printed block, lines of small print and a torn
        /// corner. rects are their UV rects (u0, v0, u1, v1) and widths their width over height.
        public static Texture2D Posters(out Vector4[] rects, out float[] widths)
        {
            const int S = 128;
            var px = new Color[S * S];
            var rng = new System.Random(7107);
            int[,] size = { { 44, 60 }, { 52, 62 }, { 60, 44 }, { 48, 60 } };
            Color[] papers = { new Color(.86f, .80f, .62f), new Color(.80f, .76f, .70f),
                new Color(.84f, .66f, .58f), new Color(.74f, .76f, .66f) };
            Color[] inks = { new Color(.12f, .10f, .09f), new Color(.55f, .10f, .08f),
                new Color(.14f, .16f, .34f), new Color(.12f, .10f, .09f) };
            rects = new Vector4[4];
            widths = new float[4];
            for (int p = 0; p < 4; p++)
            {
                int w = size[p, 0], h = size[p, 1];
                int ox = (p & 1) * 64 + 2, oy = (p >> 1) * 64 + 2;
                int tear = 6 + rng.Next(10);
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                    {
                        // The lower right corner is torn away.
                        if ((w - 1 - x) + y < tear) continue;
                        Color c = papers[p] * (.92f + .08f * (float) rng.NextDouble());
                        bool edge = x < 2 || y < 2 || x >= w - 2 || y >= h - 2;
                        bool head = y >= h - 13 && y < h - 4 && x >= 4 && x < w - 4;
                        bool block = y >= h / 2 - 6 && y < h - 17 && x >= 8 && x < w - 8;
                        bool print = y >= 6 && y < h / 2 - 9 && y % 4 == 0 && x >= 5 && x < w - 5
                                     && ProceduralArt.Jitter(x / 5, y, p) > -.4f;
                        if (edge) c *= .8f;
                        else if (head || print) c = inks[p];
                        else if (block) c = Color.Lerp(c, inks[(p + 1) & 3], .55f);
                        // Damp has browned the paper in blotches.
                        if (ProceduralArt.Jitter(x / 6, y / 6, p + 20) > .6f) c *= .78f;
                        c.a = 1f;
                        px[(oy + y) * S + ox + x] = c;
                    }
                rects[p] = new Vector4((float) ox / S, (float) oy / S, (float) (ox + w) / S, (float) (oy + h) / S);
                widths[p] = (float) w / h;
            }
            return Atlas("SlumPosters", S, S, px);
        }

        /// A see-through decal material over tex, tinted, with gloss giving how wet it looks.
        public static Material DecalMaterial(Texture2D tex, Color tint, float gloss)
        {
            var mat = new Material(Shader.Find("Standard")) { mainTexture = tex, color = tint };
            // The Standard shader's Fade mode: blended by alpha, drawn in the transparent queue,
            // and writing no depth, so decals lie over the surface they are pasted on.
            mat.SetFloat("_Mode", 2f);
            mat.SetOverrideTag("RenderType", "Transparent");
            mat.SetFloat("_SrcBlend", 5f);    // SrcAlpha
            mat.SetFloat("_DstBlend", 10f);   // OneMinusSrcAlpha
            mat.SetFloat("_ZWrite", 0f);
            mat.EnableKeyword("_ALPHABLEND_ON");
            mat.SetFloat("_Glossiness", gloss);
            mat.renderQueue = 3000;
            return mat;
        }

        /// Decal quads gathered into one mesh, drawn from one side only, the side the normal
        /// faces.
        public class DecalMesh
        {
            readonly List<Vector3> v = new List<Vector3>();
            readonly List<Vector3> n = new List<Vector3>();
            readonly List<Vector2> uv = new List<Vector2>();
            readonly List<Color> col = new List<Color>();
            readonly List<int> tri = new List<int>();

            /// A w by h quad about centre: u runs along its width and v up its height, as a
            /// viewer facing the normal sees them. uvRect is (u0, v0, u1, v1), with (u0, v0) at
            /// the corner -u, -v.
            public void Quad(Vector3 centre, Vector3 u, Vector3 v, Vector3 normal, float w, float h,
                             Vector4 uvRect, Color tint)
            {
                Vector3 hu = u * (w * .5f), hv = v * (h * .5f);
                int b = this.v.Count;
                this.v.Add(centre - hu - hv); this.v.Add(centre + hu - hv);
                this.v.Add(centre + hu + hv); this.v.Add(centre - hu + hv);
                uv.Add(new Vector2(uvRect.x, uvRect.y)); uv.Add(new Vector2(uvRect.z, uvRect.y));
                uv.Add(new Vector2(uvRect.z, uvRect.w)); uv.Add(new Vector2(uvRect.x, uvRect.w));
                for (int k = 0; k < 4; k++) { n.Add(normal); col.Add(tint); }
                // Clockwise as seen from the normal's side, which is the front in Unity.
                tri.Add(b); tri.Add(b + 3); tri.Add(b + 2);
                tri.Add(b); tri.Add(b + 2); tri.Add(b + 1);
            }

            /// One object under parent that draws every quad with mat, or null when there are none.
            public GameObject Spawn(Transform parent, string name, Material mat)
            {
                if (v.Count == 0) return null;
                var mesh = new Mesh { name = name, indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
                mesh.SetVertices(v);
                mesh.SetUVs(0, uv);
                mesh.SetColors(col);
                mesh.normals = n.ToArray();
                mesh.SetTriangles(tri, 0);
                mesh.RecalculateBounds();
                var go = new GameObject(name);
                go.transform.SetParent(parent, false);
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                var rend = go.AddComponent<MeshRenderer>();
                rend.sharedMaterial = mat;
                rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                return go;
            }
        }

        /// Moves the sewage along its strips: the texture creeps along u.
        public class Creep : MonoBehaviour
        {
            public Material mat;

            void Update()
            {
                // From Time.time, like DungeonBuilder.WaterScroll; one texture length every 25 s.
                if (mat != null) mat.mainTextureOffset = new Vector2(Time.time * .04f, 0f);
            }
        }

        // ---- drawing helpers -------------------------------------------------------

        static Texture2D Paint(string name, int w, int h, bool repeat, int seed,
                               Func<int, int, System.Random, Color> paint)
        {
            var rng = new System.Random(seed);
            var px = new Color[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++) px[y * w + x] = paint(x, y, rng);
            var t = new Texture2D(w, h) { name = name,
                wrapMode = repeat ? TextureWrapMode.Repeat : TextureWrapMode.Clamp };
            t.SetPixels(px);
            t.Apply();
            return t;
        }

        static Texture2D Atlas(string name, int w, int h, Color[] px)
        {
            var t = new Texture2D(w, h) { name = name, wrapMode = TextureWrapMode.Clamp };
            t.SetPixels(px);
            t.Apply();
            return t;
        }

        /// A round patch with a ragged edge: 1 inside, 0 outside, soft over the edge. Higher
        /// sharp makes the edge harder.
        static float Blob(int x, int y, int size, int seed, float sharp)
        {
            float r = size * .5f, dx = x - r + .5f, dy = y - r + .5f;
            float d = Mathf.Sqrt(dx * dx + dy * dy) / r + .2f * ProceduralArt.Jitter(x / 8, y / 8, seed);
            return Mathf.Clamp01((.9f - d) * sharp);
        }

        /// A stroke three pixels wide from (x0, y0) to (x1, y1).
        static void Line(Color[] px, int w, int h, float x0, float y0, float x1, float y1, Color c)
        {
            int steps = Mathf.CeilToInt(Mathf.Max(Mathf.Abs(x1 - x0), Mathf.Abs(y1 - y0)) * 2f) + 1;
            for (int s = 0; s <= steps; s++)
            {
                float t = (float) s / steps;
                int cx = Mathf.RoundToInt(Mathf.Lerp(x0, x1, t)), cy = Mathf.RoundToInt(Mathf.Lerp(y0, y1, t));
                for (int j = -1; j <= 1; j++)
                    for (int i = -1; i <= 1; i++) Put(px, w, h, cx + i, cy + j, c);
            }
        }

        static void Put(Color[] px, int w, int h, int x, int y, Color c)
        {
            if (x < 0 || y < 0 || x >= w || y >= h) return;
            c.a = 1f;
            px[y * w + x] = c;
        }
    }
}
