/*
 * Builds decorative scene objects from map data: town props (fountains, chimneys, strung
 * pennants), wall torches with point lights, floating text labels on rounded plates, and an armory
 * with sleeping guards and a railed chute exit. Placement is decided per cell from map queries
 * (Byte2, NorthWall, WestWall, EdgeType) combined with Hash values of the cell coordinates and a
 * salt. Label and LabelHeight use the same wrapping and sizing formula, so callers can reserve a
 * plate's height before placing it. Static caches (flameTex, textMat with textFont, plateMat,
 * plateMeshes) are filled on first use and reused by later calls.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace DragonWars
{
    /// <summary>Optional decorations placed while the dungeon is built: labels,
    /// wall ornaments, and props that make the world read as deliberate rather
    /// than generated.</summary>
    public static partial class Scenery
    {
        /// <summary>Town dressing: fountains in open plazas, chimneys on walls,
        /// and lines of pennants strung across straight streets.</summary>
        public static void TownExtras(GameObject root, MapData m)
        {
            // Every town prop is parented under this one holder; SetParent with false keeps its
            // local transform, so it sits at root's origin.
            Transform t = new GameObject("TownExtras").transform;
            t.SetParent(root.transform, false);
            // These materials are made once per call and shared by every chimney and banner rope
            // placed below.
            Material wood = Lit(new Color(0.42f, 0.30f, 0.26f), 0.1f);
            Material metal = Lit(new Color(0.5f, 0.4f, 0.28f), 0.1f);
            Color[] flagColors = { new Color(0.8f, 0.2f, 0.2f), new Color(0.95f, 0.75f, 0.2f),
                                   new Color(0.2f, 0.45f, 0.75f), new Color(0.3f, 0.65f, 0.35f),
                                   new Color(0.95f, 0.95f, 0.9f) };
            // There is one material per pennant colour; each pennant picks one with Hash(x, y, k)
            // % 5. Legacy Diffuse is used when the Standard shader cannot be found.
            Material[] flagMats = new Material[flagColors.Length];
            for (int i = 0; i < flagColors.Length; i++)
                flagMats[i] = new Material(Shader.Find("Standard") ?? Shader.Find("Legacy Shaders/Diffuse"))
                { color = flagColors[i] };

            // Fountains in open plazas.
            const float pace = 1.0f;
            // At most three fountains are placed. Once the count reaches 3 the inner x loop ends
            // at once, so the remaining rows do no work.
            int fountains = 0;
            // The loops skip the outer ring of cells, so the 3x3 neighbour reads below stay within
            // 0..width-1 and 0..height-1.
            for (int y = 1; y < m.height - 1; y++)
                for (int x = 1; x < m.width - 1 && fountains < 3; x++)
                {
                    if (m.Byte2(x, y) != 0) continue;
                    bool bare = true;
                    // A plaza cell needs all four edges of type 0 and Byte2 of 0 on itself and all
                    // eight neighbours; a single failure clears bare.
                    for (int d = 0; d < 4; d++)
                        if (EdgeType(m, x, y, d) != 0) bare = false;
                    for (int dy = -1; dy <= 1 && bare; dy++)
                        for (int dx = -1; dx <= 1; dx++)
                            if (m.Byte2(x + dx, y + dy) != 0) bare = false;
                    // Only bare cells whose Hash(x, y, 313) is a multiple of 4 get a fountain.
                    // Scanning runs row by row from low y, so the first three such cells win.
                    if (bare && Hash(x, y, 313) % 4 == 0)
                    {
                        Fountain(t, DungeonBuilder.CellCenter(x, y));
                        fountains++;
                    }
                }

            // Rooftop chimneys, and bright banners strung along streets.
            for (int y = 0; y < m.height; y++)
                for (int x = 0; x < m.width; x++)
                {
                    Vector3 c = DungeonBuilder.CellCenter(x, y);
                    int n = m.NorthWall(x, y);
                    // A chimney needs a north wall value other than 0 or 2 and Hash(x, y, 77)
                    // divisible by 7.
                    if (n != 0 && n != 2 && Hash(x, y, 77) % 7 == 0)
                    {
                        // Worked example: the 1.1-tall stack is centred at rim + 0.62, so its base
                        // sits at rim + 0.07 and its top at rim + 1.17. The cap centred 0.58
                        // higher, at rim + 1.20, rests just on top. The stack is set 0.4 left or
                        // right of centre and one pace north.
                        float rim = DungeonBuilder.TownH(x, y, 0);
                        Vector3 top = new Vector3(c.x + (Hash(x, y, 5) % 2 == 0 ? 0.4f : -0.4f),
                                                  rim + 0.62f, c.z + pace);
                        Prim(PrimitiveType.Cube, t, top, new Vector3(0.34f, 1.1f, 0.34f), wood, "Chimney");
                        Prim(PrimitiveType.Cube, t, top + Vector3.up * 0.58f,
                             new Vector3(0.42f, 0.08f, 0.42f), wood);
                    }
                    // Edge types 1 and 3 both count as a wall; the indices 3, 1, 0 and 2 are read
                    // as west, east, south and north.
                    bool west = EdgeType(m, x, y, 3) is 1 or 3;
                    bool east = EdgeType(m, x, y, 1) is 1 or 3;
                    bool south = EdgeType(m, x, y, 0) is 1 or 3;
                    bool north = EdgeType(m, x, y, 2) is 1 or 3;
                    // A cell walled on exactly two opposite sides gets a rope strung between those
                    // two walls. Horizontal means walls on west and east, so the rope lies along
                    // x.
                    bool horizontal = west && east && !south && !north;
                    bool vertical = south && north && !west && !east;
                    if ((horizontal || vertical) && Hash(x, y, 91) % 5 == 0 && m.Byte2(x, y) == 0)
                    {
                        // The rope hangs 2.55 above the cell centre and is 2.0 long, spanning from
                        // one wall to the other one pace each side.
                        float span = 2.55f;
                        Vector3 along = horizontal ? Vector3.right : Vector3.forward;
                        Prim(PrimitiveType.Cube, t, c + Vector3.up * span, horizontal
                             ? new Vector3(2.0f, 0.02f, 0.02f) : new Vector3(0.02f, 0.02f, 2.0f),
                             metal, "Banner rope");
                        for (int k = 0; k < 5; k++)
                        {
                            GameObject flag = new GameObject("Pennant");
                            flag.transform.SetParent(t, false);
                            // Five pennants hang at offsets -0.8, -0.4, 0, 0.4 and 0.8 along the
                            // rope, 0.01 below its centre line. For an x-running rope they are
                            // turned 90 degrees about y.
                            flag.transform.position = c + along * (-0.8f + k * 0.4f)
                                                      + Vector3.up * (span - 0.01f);
                            flag.transform.rotation = horizontal ? Quaternion.Euler(0, 90, 0) : Quaternion.identity;
                            flag.AddComponent<MeshFilter>().sharedMesh = Pennant();
                            flag.AddComponent<MeshRenderer>().sharedMaterial =
                                flagMats[Hash(x, y, k) % flagMats.Length];
                        }
                    }
                }
        }

        /// <summary>
        /// Puts a wall torch in cells whose Hash(x, y, 91) is a multiple of 6. It goes on the north
        /// wall when the first test passes, otherwise on the west wall, and the cell is skipped
        /// when it has neither wall.
        /// </summary>
        public static void Torches(GameObject root, MapData m)
        {
            Transform t = new GameObject("Torches").transform;
            t.SetParent(root.transform, false);
            Material iron = Lit(new Color(0.18f, 0.18f, 0.2f), 0.4f);
            // One flame material is shared by every torch, and FlameTexture returns the same
            // cached texture on every call.
            Material flame = new Material(Shader.Find("Sprites/Default")) { mainTexture = FlameTexture() };
            // A wall torch: an iron bracket, a billboarded flame above it, and a
            // flickering warm point light.
            float pace = 1.0f;
            for (int y = 0; y < m.height; y++)
                for (int x = 0; x < m.width; x++)
                {
                    int h = Hash(x, y, 91);
                    if (h % 6 != 0) continue;
                    int n = m.NorthWall(x, y);
                    int w = m.WestWall(x, y);
                    Vector3 c = DungeonBuilder.CellCenter(x, y);
                    Vector3 p;
                    // The torch point sits 1.55 up and 0.12 in from the wall plane, which lies one
                    // pace from the cell centre.
                    if (n != 0 && (w == 0 || h % 2 == 0)) p = new Vector3(c.x, 1.55f, c.z + pace - 0.12f);
                    else if (w != 0) p = new Vector3(c.x - pace + 0.12f, 1.55f, c.z);
                    else continue;

                    // The bracket is centred 0.1 below the torch point and is 0.3 tall, so it
                    // spans from 0.25 below the point to 0.05 above it.
                    Prim(PrimitiveType.Cube, t, p + Vector3.down * 0.1f, new Vector3(0.1f, 0.3f, 0.1f), iron, "Torch bracket");
                    GameObject fl = Prim(PrimitiveType.Quad, t, p + Vector3.up * 0.12f,
                        new Vector3(0.38f, 0.5f, 1f), flame, "Flame");
                    fl.AddComponent<Billboard>();
                    // Each torch carries its own point light: range 6, intensity 1, warm orange.
                    // The light is a child of the flame quad at local zero, and Flicker holds a
                    // reference to it.
                    Light lamp = new GameObject("TorchLight").AddComponent<Light>();
                    lamp.transform.SetParent(fl.transform, false);   // rides with the flame
                    lamp.type = LightType.Point;
                    lamp.range = 6;
                    lamp.intensity = 1.0f;
                    lamp.color = new Color(1.0f, 0.6f, 0.28f);
                    fl.AddComponent<Flicker>().light = lamp;
                    lamp.gameObject.AddComponent<NearOnly>();
                }
        }

        /// <summary>Flame sprite: narrow at the wick and the tip, widest low
        /// down, a pale hot heart turning orange toward the edges and the top,
        /// fading to transparent.</summary>
        private static Texture2D FlameTexture()
        {
            // The texture is built once and stored in flameTex; later calls return that same
            // texture.
            if (flameTex != null) return flameTex;
            const int w = 32, h = 48;
            flameTex = new Texture2D(w, h, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    // u runs from 0 at the bottom row to 47/48 at the top. vv runs from -1 at the
                    // left column to 0.9375 at the right one.
                    float u = y / (float)h;                    // 0 at the wick (bottom)
                    float vv = (x - w * 0.5f) / (w * 0.5f);
                    // The flame's half-width rises from 0 at the wick, is about 0.75 at u = 0.5,
                    // and returns to 0 once u * 1.05 reaches 1, near u = 0.952, which forms the
                    // tip.
                    float width = Mathf.Sin(Mathf.Clamp01(u * 1.05f) * Mathf.PI) * (1 - u * 0.5f);
                    // The 0.05 floor keeps the division finite where width is 0; pixels there get
                    // a huge d and so end up fully transparent.
                    float d = Mathf.Abs(vv) / Mathf.Max(0.05f, width);    // 0 heart, 1 edge
                    // Alpha is 1 while d stays at or below 0.2 and falls to 0 at d = 1.2. It is
                    // also multiplied by 1.4 - u, which starts to dim the flame above u = 0.4.
                    float a = Mathf.Clamp01(1.2f - d) * Mathf.Clamp01(1.4f - u);
                    // The colour blends from pale yellow to orange as 0.8 * d + 0.7 * u rises to
                    // 1, so both the edges and the upper part turn orange.
                    Color c = Color.Lerp(new Color(1f, 0.95f, 0.6f), new Color(1f, 0.35f, 0.05f),
                                          Mathf.Clamp01(d * 0.8f + u * 0.7f));
                    flameTex.SetPixel(x, y, new Color(c.r, c.g, c.b, a));
                }
            flameTex.Apply();
            return flameTex;
        }

        // Height of a label's plate for the given text, sized the same way
        // Label sizes it.
        public static float LabelHeight(string text, float worldWidth = 1.2f, int wrap = 14)
        {
            // Worked example: "Hello world" with width 1.2 stays on one line of 11 characters.
            // charWidth is 1.2 / 38.5 * 7.04, about 0.219, so the height is about 0.379. text must
            // not be null, since Trim is called on it.
            string[] lines = Wrap(text.Trim().TrimEnd('?'), wrap).Split('\n');
            // longest starts at 1, so empty text gives a divisor of 3.5 rather than 0.
            int longest = 1;
            foreach (var l in lines) longest = Mathf.Max(longest, l.Length);
            float charWidth = (worldWidth / (longest * 3.5f)) * 6.4f * 1.1f;
            return charWidth * lines.Length + 0.16f;
        }

        public static GameObject Label(Transform parent, Vector3 pos, string text, Color color,
                                       float worldWidth = 1.2f, float maxDist = 9f, int wrap = 14,
                                       bool tail = false, bool billboard = true)
        {
            // Wrap the text and size the letters so the longest line fits the width.
            text = Wrap(text.Trim().TrimEnd('?'), wrap);
            string[] lines = text.Split('\n');
            int longest = 1;
            foreach (var l in lines) longest = Mathf.Max(longest, l.Length);
            float charWidth = (worldWidth / (longest * 3.5f)) * 6.4f * 1.1f;
            float plateH = charWidth * lines.Length + 0.16f;
            // Never clip the ceiling: slide the plaque down by the amount it would
            // have reached above it.
            float top = parent.TransformPoint(pos).y + plateH * 0.5f;
            // If the plate's top would come within 0.05 of CeilingY, pos.y is lowered by the
            // excess. For example, a top 0.2 past that limit moves the label down 0.2.
            if (top > CeilingY - 0.05f)
                pos.y -= top - (CeilingY - 0.05f);
            GameObject go = new GameObject("Label");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            var tm = go.AddComponent<TextMesh>();
            tm.text = text;
            tm.anchor = TextAnchor.MiddleCenter;
            tm.alignment = TextAlignment.Center;
            // characterSize shrinks as the longest line grows, so longer text gets smaller letters
            // inside the same worldWidth. charWidth above is this value scaled by 6.4 * 1.1.
            tm.characterSize = worldWidth / (longest * 3.5f);
            tm.fontSize = 64;
            tm.color = color;
            // The built-in LegacyRuntime font first, then the older built-in
            // Arial, and an OS font as the last fallback.
            Font serif = null;
            // Any exception from a lookup leaves serif null, and the next option is tried.
            try { serif = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf"); }
            catch (Exception) { }
            if (serif == null)
            {
                try { serif = Resources.GetBuiltinResource<Font>("Arial.ttf"); }
                catch (Exception) { }
            }
            if (serif == null)
                serif = Font.CreateDynamicFontFromOSFont("Arial", 32);
            tm.font = serif;
            Renderer tr = go.GetComponent<Renderer>();
            tr.sharedMaterial = TextMaterial(serif);

            // The backing: a dark rounded plate with a gold rim, and optionally a
            // small tail pointing down from the bottom edge.
            GameObject plate = new GameObject("Plate");
            // The plate is offset 0.02 along local z so it does not share a plane with the text.
            // It is worldWidth + 0.24 wide, a 0.12 margin each side, and matches plateH in height.
            plate.transform.SetParent(go.transform, false);
            plate.transform.localPosition = new Vector3(0, 0, 0.02f);
            plate.AddComponent<MeshFilter>().sharedMesh =
                RoundedPlate(worldWidth + 0.24f, charWidth * lines.Length + 0.16f, tail);
            plate.AddComponent<MeshRenderer>().sharedMaterial = PlateMaterial();

            Billboard bb = go.AddComponent<Billboard>();
            // maxDist is handed to the Billboard component on every label, whether or not it
            // turns.
            bb.maxDist = maxDist;
            if (!billboard)
            {
                // A sign fixed to the wall: it does not turn toward the viewer and
                // is turned round to face back out of the wall.
                bb.rotate = false;
                go.transform.localRotation = Quaternion.Euler(0, 180, 0);
            }
            return go;
        }

        // The project's label text shader when it is available, otherwise the
        // font's own material; the cached material follows font texture rebuilds.
        private static Material TextMaterial(Font f)
        {
            // The cached material is reused only for the same font. When the shader is missing,
            // the font's own material is returned and nothing is cached.
            if (textMat != null && textFont == f) return textMat;
            Shader s = Shader.Find("DragonWars/LabelText");
            if (s == null) return f.material;
            textMat = new Material(s) { mainTexture = f.material.mainTexture };
            textFont = f;
            // A dynamic font can rebuild its atlas texture, so the handler copies the new texture
            // into the cached material whenever the cached font is the one rebuilt.
            Font.textureRebuilt += (fnt) =>
            {
                if (fnt == textFont && textMat != null)
                    textMat.mainTexture = fnt.material.mainTexture;
            };
            return textMat;
        }

        private static Material PlateMaterial()
        {
            // One Sprites/Default material is shared by all plates; the gold and dark colours come
            // from the plate mesh's vertex colours.
            if (plateMat == null)
                plateMat = new Material(Shader.Find("Sprites/Default"));
            return plateMat;
        }

        // Outline of a rounded rectangle: the corner arcs counter-clockwise from
        // the top right, seg steps per corner.
        private static List<Vector3> RoundedRing(float w, float h, float r, int seg)
        {
            // cx and cy are the corner-arc centres, clamped to 0 when r exceeds half the width or
            // height.
            var pts = new List<Vector3>();
            float cx = Mathf.Max(0, w * 0.5f - r), cy = Mathf.Max(0, h * 0.5f - r);
            float[] sx = { 1f, -1f, -1f, 1f }, sy = { 1f, 1f, -1f, -1f };
            // Corners run top right, top left, bottom left, bottom right, each as seg + 1 points
            // over 90 degrees. With seg 8 that makes 36 points. Consecutive corners share an angle
            // but not a centre, which leaves the straight edges between them.
            for (int q = 0; q < 4; q++)
                for (int s = 0; s <= seg; s++)
                {
                    float a = (q * 90f + s * 90f / seg) * Mathf.Deg2Rad;
                    pts.Add(new Vector3(sx[q] * cx + Mathf.Cos(a) * r,
                                        sy[q] * cy + Mathf.Sin(a) * r, 0.0f));
                }
            return pts;
        }

        // A dark rounded plate inside a gold rim band; with a tail, a small gold
        // pointer with a dark inset below the bottom edge. Meshes are cached by size.
        private static Mesh RoundedPlate(float w, float h, bool tail)
        {
            // The key is the size in hundredths, for example w 1.44, h 0.379 with a tail gives
            // "144x38t". Sizes that round alike share one mesh.
            string key = Mathf.RoundToInt(w * 100f) + "x" + Mathf.RoundToInt(h * 100f) + (tail ? "t" : "");
            // The cached != null check rebuilds a mesh whose cached entry has been destroyed.
            if (plateMeshes.TryGetValue(key, out Mesh cached) && cached != null) return cached;
            // The corner radius is at most 0.17 and stays just under half the shorter side, so the
            // corner arcs never cross.
            float r = Mathf.Min(0.17f, h * 0.5f - 0.002f, w * 0.5f - 0.002f);
            List<Vector3> outer = RoundedRing(w, h, r, 8);
            // The inner ring is 0.03 inside the outer one on every side. It uses the same seg, so
            // inner[i] pairs with outer[i] when the band is stitched.
            List<Vector3> inner = RoundedRing(w - 0.06f, h - 0.06f, Mathf.Max(0.01f, r - 0.03f), 8);
            Color gold = new Color(0.92f, 0.74f, 0.36f, 1f);
            Color dark = new Color(0.1f, 0.07f, 0.05f, 0.95f);
            var verts = new List<Vector3>();
            var cols = new List<Color>();
            var tris = new List<int>();
            int count = outer.Count;

            // Rim band between the outer and inner outlines.
            for (int i = 0; i < count; i++) { verts.Add(outer[i]); cols.Add(gold); }
            // Each pair i, j of neighbours gives two triangles joining outer i and j with inner i
            // and j; j wraps to 0 after the last point.
            for (int i = 0; i < count; i++) { verts.Add(inner[i]); cols.Add(gold); }
            for (int i = 0; i < count; i++)
            {
                int j = (i + 1) % count;
                tris.Add(i); tris.Add(j); tris.Add(count + i);
                tris.Add(count + i); tris.Add(j); tris.Add(count + j);
            }

            // Dark face: a fan from the centre out to the inner outline.
            int centre = verts.Count;
            // The face gets its own copies of the inner points so they can carry the dark colour
            // while the rim vertices at the same spots stay gold.
            verts.Add(Vector3.zero);
            cols.Add(dark);
            int face = verts.Count;
            for (int i = 0; i < count; i++) { verts.Add(inner[i]); cols.Add(dark); }
            for (int i = 0; i < count; i++)
            {
                tris.Add(centre); tris.Add(face + i); tris.Add(face + (i + 1) % count);
            }

            if (tail)
            {
                // The gold tip reaches 0.11 below the bottom edge and the dark inset 0.075 below
                // it. Both bases start 0.002 above the edge so they overlap the plate.
                float bottom = -h * 0.5f;
                int rimTip = verts.Count;
                verts.Add(new Vector3(-0.09f, bottom + 0.002f, 0f));
                verts.Add(new Vector3(0.09f, bottom + 0.002f, 0f));
                verts.Add(new Vector3(0f, bottom - 0.11f, 0f));
                for (int i = 0; i < 3; i++) cols.Add(gold);
                tris.Add(rimTip); tris.Add(rimTip + 1); tris.Add(rimTip + 2);
                int faceTip = verts.Count;
                verts.Add(new Vector3(-0.06f, bottom + 0.03f + 0.002f, 0f));
                verts.Add(new Vector3(0.06f, bottom + 0.03f + 0.002f, 0f));
                verts.Add(new Vector3(0f, bottom - 0.075f, 0f));
                for (int i = 0; i < 3; i++) cols.Add(dark);
                tris.Add(faceTip); tris.Add(faceTip + 1); tris.Add(faceTip + 2);
            }

            var mesh = new Mesh { name = "RoundedPlate " + key };
            mesh.SetVertices(verts);
            mesh.SetColors(cols);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateBounds();
            plateMeshes[key] = mesh;
            return mesh;
        }

        // Greedy word wrap at the given line width.
        private static string Wrap(string s, int width)
        {
            // Words are never split, so a word longer than width sits alone on its own line.
            // Repeated spaces produce empty words, which add extra spaces.
            var sb = new StringBuilder();
            int col = 0;
            foreach (string word in s.Split(' '))
            {
                // The joining space is not counted in this test. With width 10, "the old wooden
                // gate" wraps to "the old" and "wooden gate", and the second line has 11
                // characters.
                if (col + word.Length > width && col > 0)
                {
                    sb.Append('\n');
                    col = 0;
                }
                else if (col > 0)
                {
                    sb.Append(' ');
                    col++;
                }
                sb.Append(word);
                col += word.Length;
            }
            return sb.ToString();
        }

        // Two-pixel stripes of the given colour and off-white, drabbed in grim mode.
        private static Texture2D StripeTexture(Color c)
        {
            // When Grim is set, the colour passes through Drab before use. A new texture is built
            // on every call.
            if (Grim) c = Drab(c);
            var tex = new Texture2D(16, 4, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Repeat
            };
            // x / 2 % 2 gives columns 0-1 in colour, 2-3 off-white, and so on. Point filtering
            // keeps the stripe edges hard, and Repeat lets the texture tile.
            for (int x = 0; x < 16; x++)
                for (int y = 0; y < 4; y++)
                    tex.SetPixel(x, y, x / 2 % 2 == 0 ? c : new Color(0.93f, 0.9f, 0.82f));
            tex.Apply();
            return tex;
        }

        // Guards asleep on either side of each marked cell, and the armory.
        private static void Bridge77(Transform p, MapData m)
        {
            // Rows below y = 5 are not scanned. Each cell with Byte2 equal to 5 gets two guards,
            // on sides -1 and +1. n counts guards so they take turns through models and bedroll
            // shades.
            int n = 0;
            for (int y = 5; y < m.height; y++)
                for (int x = 0; x < m.width; x++)
                    if (m.Byte2(x, y) == 5)
                        for (int side = -1; side <= 1; side += 2)
                            SleepingGuard(p, x, y, side, n++);
            // The armory is always placed at cell (4, 0), whatever the map marks.
            Armory(p, 4, 0);
        }

        /// <summary>
        /// The bed sits 0.62 to one side in x, and the guard holder sits 0.95 along z, at the
        /// pillow end. The bedroll and pillow are parented to p, so they remain even when no statue
        /// can be made and only the empty guard holder is destroyed.
        /// </summary>
        private static void SleepingGuard(Transform p, int cx, int cy, int side, int n)
        {
            Vector3 c = DungeonBuilder.CellCenter(cx, cy);
            Material roll = Lit(new Color(0.42f + 0.05f * (n % 3), 0.3f, 0.22f), 0.05f);
            Material linen = Lit(new Color(0.8f, 0.76f, 0.65f), 0.05f);
            Vector3 bed = c + new Vector3(0.62f * side, 0f, 0f);
            Prim(PrimitiveType.Cube, p, bed + new Vector3(0f, 0.04f, 0f), new Vector3(0.62f, 0.08f, 1.85f), roll, "Bedroll");
            Prim(PrimitiveType.Cube, p, bed + new Vector3(0f, 0.1f, 0.78f), new Vector3(0.36f, 0.1f, 0.26f), linen, "Pillow");
            Transform guard = new GameObject("Sleeping guard").transform;
            guard.SetParent(p, false);
            guard.position = bed + new Vector3(0f, 0f, 0.95f);
            StoneStatue body = StoneStatue.Make(guard, Vector3.zero, 0f,
                new[] { GuardModels[n % GuardModels.Length], GuardModels[0] }, Vector3.one * 0.95f, false);
            if (body == null)
            {
                UnityEngine.Object.Destroy(guard.gameObject);
                return;
            }
            // Lying on its back, head on the pillow.
            body.transform.localRotation = Quaternion.Euler(-90f, 180f, 0f);
            body.transform.localPosition = new Vector3(0f, 0.2f, 0f);
            body.Freeze();
            Label(guard, new Vector3(0f, 0.75f, -0.1f), "z z Z", new Color(0.8f, 0.85f, 1f), 0.34f, 6f, 10);
        }

        // Armor stands and a helm shelf on the east wall; a weapon rack, shields
        // and another stand on the west wall.
        private static void Armory(Transform p, int cx, int cy)
        {
            // Sides 1 and 3 each get a holder from EdgeHolder. Its local z is scaled by 0.5, which
            // halves every depth offset below; a stand at z 0.45 ends up 0.225 out.
            foreach (int side in new[] { 1, 3 })
            {
                Transform wall = EdgeHolder(p, cx, cy, side, 0.03f, "Armory wall");
                wall.localScale = new Vector3(1f, 1f, 0.5f);
                // These four materials are made anew for each of the two walls.
                Material steel = Lit(new Color(0.46f, 0.48f, 0.54f), 0.6f);
                Material brass = Lit(new Color(0.6f, 0.42f, 0.14f), 0.5f);
                Material wood = Lit(new Color(0.36f, 0.24f, 0.13f), 0.1f);
                Material dark = Lit(new Color(0.18f, 0.18f, 0.2f), 0.4f);
                if (side == 1)
                {
                    ArmorStand(wall, new Vector3(-0.72f, 0f, 0.45f), steel, brass, dark);
                    ArmorStand(wall, new Vector3(0.72f, 0f, 0.45f), steel, brass, dark);
                    Prim(PrimitiveType.Cube, wall, new Vector3(0f, 1.7f, 0.12f), new Vector3(1.9f, 0.05f, 0.22f), wood, "Helm shelf");
                    // Five helms sit at x = -0.76 to 0.76 in steps of 0.38, centred 1.82 high on
                    // the shelf at 1.7.
                    for (int i = -2; i <= 2; i++)
                        Prim(PrimitiveType.Sphere, wall, new Vector3(0.38f * i, 1.82f, 0.12f), new Vector3(0.2f, 0.22f, 0.2f), steel, "Helm");
                }
                else
                {
                    WeaponRack(wall, new Vector3(-0.3f, 0f, 0.3f), steel, wood, dark);
                    Color[] shieldColors = { new Color(0.55f, 0.12f, 0.1f), new Color(0.15f, 0.25f, 0.5f), new Color(0.5f, 0.4f, 0.1f) };
                    for (int i = 0; i < 3; i++)
                    {
                        // Each disc is turned 90 degrees about x so its flat face points out of
                        // the wall. The brass boss is set 0.05 further out at the same centre.
                        Prim(PrimitiveType.Cylinder, wall, new Vector3(-0.7f + i * 0.7f, 1.75f, 0.08f), new Vector3(0.5f, 0.03f, 0.5f),
                             Lit(shieldColors[i], 0.4f), "Shield").transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
                        Prim(PrimitiveType.Sphere, wall, new Vector3(-0.7f + i * 0.7f, 1.75f, 0.13f), new Vector3(0.14f, 0.14f, 0.1f), brass, "Shield boss");
                    }
                    ArmorStand(wall, new Vector3(0.78f, 0f, 0.45f), steel, brass, dark);
                }
            }
        }

        /// <summary>
        /// Unity's cylinder primitive is two units tall, so the pole's y scale of 0.5 makes it 1
        /// tall from the floor to 1. The stack goes up from there to the crest at 1.76.
        /// </summary>
        private static void ArmorStand(Transform h, Vector3 at, Material steel, Material brass, Material dark)
        {
            Prim(PrimitiveType.Cylinder, h, at + new Vector3(0f, 0.02f, 0f), new Vector3(0.4f, 0.02f, 0.4f), dark, "Stand base");
            Prim(PrimitiveType.Cylinder, h, at + new Vector3(0f, 0.5f, 0f), new Vector3(0.05f, 0.5f, 0.05f), dark, "Stand pole");
            Prim(PrimitiveType.Cube, h, at + new Vector3(0f, 0.72f, 0f), new Vector3(0.36f, 0.3f, 0.2f), steel, "Tassets");
            Prim(PrimitiveType.Cube, h, at + new Vector3(0f, 1.1f, 0f), new Vector3(0.38f, 0.5f, 0.22f), steel, "Breastplate");
            Prim(PrimitiveType.Cube, h, at + new Vector3(0f, 1f, 0.12f), new Vector3(0.3f, 0.05f, 0.03f), brass, "Belt");
            for (int s = -1; s <= 1; s += 2)
            {
                Prim(PrimitiveType.Sphere, h, at + new Vector3(0.26f * s, 1.34f, 0f), new Vector3(0.2f, 0.16f, 0.2f), steel, "Pauldron");
                // The vambraces on the two sides are tilted 8 degrees about z in opposite
                // directions, mirrored by s.
                Prim(PrimitiveType.Cylinder, h, at + new Vector3(0.33f * s, 1.1f, 0f), new Vector3(0.09f, 0.22f, 0.09f), steel, "Vambrace")
                    .transform.localRotation = Quaternion.Euler(0f, 0f, -8 * s);
            }
            Prim(PrimitiveType.Sphere, h, at + new Vector3(0f, 1.58f, 0f), new Vector3(0.24f, 0.26f, 0.26f), steel, "Helm");
            Prim(PrimitiveType.Cube, h, at + new Vector3(0f, 1.58f, 0.12f), new Vector3(0.16f, 0.03f, 0.03f), dark, "Visor slit");
            Prim(PrimitiveType.Cube, h, at + new Vector3(0f, 1.76f, -0.02f), new Vector3(0.04f, 0.14f, 0.2f), brass, "Crest");
        }

        // Two posts and two bars holding spears and swords in turn.
        private static void WeaponRack(Transform h, Vector3 at, Material steel, Material wood, Material dark)
        {
            // The posts have y scale 0.65, so each is 1.3 tall and stands from the floor to 1.3;
            // the bars cross at 0.45 and 1.0.
            foreach (float x in new[] { -0.55f, 0.55f })
                Prim(PrimitiveType.Cylinder, h, at + new Vector3(x, 0.65f, 0f), new Vector3(0.07f, 0.65f, 0.07f), wood, "Rack post");
            foreach (float y in new[] { 0.45f, 1f })
                Prim(PrimitiveType.Cube, h, at + new Vector3(0f, y, 0f), new Vector3(1.2f, 0.06f, 0.1f), wood, "Rack bar");
            for (int i = 0; i < 5; i++)
            {
                // The five slots run from x = -0.45 to 0.45 in steps of 0.225. Even slots (0, 2,
                // 4) hold spears and odd slots (1, 3) hold swords.
                float x = -0.45f + i * 0.225f;
                if (i % 2 == 0)
                {
                    // The shaft spans -0.05 to 1.65 in height, and the 0.2-tall spearhead centred
                    // at 1.72 overlaps its top.
                    Prim(PrimitiveType.Cylinder, h, at + new Vector3(x, 0.8f, 0.04f), new Vector3(0.03f, 0.85f, 0.03f), wood, "Spear shaft");
                    Prim(PrimitiveType.Cube, h, at + new Vector3(x, 1.72f, 0.04f), new Vector3(0.07f, 0.2f, 0.02f), steel, "Spearhead");
                }
                else
                {
                    Prim(PrimitiveType.Cube, h, at + new Vector3(x, 0.78f, 0.04f), new Vector3(0.06f, 0.6f, 0.02f), steel, "Blade");
                    Prim(PrimitiveType.Cube, h, at + new Vector3(x, 1.1f, 0.04f), new Vector3(0.2f, 0.04f, 0.04f), dark, "Crossguard");
                    Prim(PrimitiveType.Cylinder, h, at + new Vector3(x, 1.2f, 0.04f), new Vector3(0.035f, 0.1f, 0.035f), wood, "Grip");
                }
            }
        }

        // A railed chute sloping down and away through a lit gate on side d of the cell.
        private static void BridgeExit(Transform parent, Vector3 c, int d, Material dark, Material wood, Material glow)
        {
            float pace = 1f;
            Vector3 dir = Dir3[d];
            // across is the horizontal direction perpendicular to dir. The gate lies on the cell
            // edge, one pace from the centre in direction d.
            Vector3 across = Vector3.Cross(Vector3.up, dir);
            Vector3 gate = c + dir * pace;
            // Looking along dir plus 0.3 down pitches the chute about 16.7 degrees, a drop of 0.3
            // per unit of distance.
            Quaternion slope = Quaternion.LookRotation(dir + Vector3.down * 0.3f, Vector3.up);
            Prim(PrimitiveType.Cube, parent, gate + dir * 0.95f + Vector3.down * 0.27f, new Vector3(1.3f, 0.08f, 2f),
                 Lit(new Color(0.82f, 0.74f, 0.55f), 0.1f), "Chute").transform.rotation = slope;
            for (int s = -1; s <= 1; s += 2)
            {
                Prim(PrimitiveType.Cube, parent, gate + dir * 0.95f + across * (0.66f * s) + Vector3.down * 0.27f + Vector3.up * 0.55f,
                     new Vector3(0.07f, 0.07f, 2f), dark, "Chute rail").transform.rotation = slope;
                for (int i = 0; i < 4; i++)
                {
                    // The balusters stand at 0.15, 0.7, 1.25 and 1.8 along the chute. Each is
                    // lowered 0.3 times that distance so it follows the slope.
                    float along = 0.15f + i * 0.55f;
                    Prim(PrimitiveType.Cube, parent, gate + dir * along + across * (0.66f * s) + Vector3.down * (0.3f * along) + Vector3.up * 0.28f,
                         new Vector3(0.05f, 0.56f, 0.05f), dark, "Chute baluster");
                }
            }
            for (int s = -1; s <= 1; s += 2)
                Prim(PrimitiveType.Cylinder, parent, gate + across * (0.85f * s) + Vector3.up * 1.3f, new Vector3(0.16f, 1.3f, 0.16f), dark, "Gate post");
            // The beam's long 2-unit extent goes along whichever axis dir does not mainly point
            // along, so it always spans across the gate.
            Prim(PrimitiveType.Cube, parent, gate + Vector3.up * 2.62f,
                 Mathf.Abs(dir.x) > 0.5f ? new Vector3(0.18f, 0.18f, 2f) : new Vector3(2f, 0.18f, 0.18f), dark, "Gate beam");
            for (int s = -1; s <= 1; s += 2)
                Prim(PrimitiveType.Sphere, parent, gate + across * (0.85f * s) + Vector3.up * 2.75f, new Vector3(0.3f, 0.36f, 0.3f), glow, "Gate lamp");
            HangingLantern(parent, gate + Vector3.up * 2.2f, glow);
        }
    }
}
