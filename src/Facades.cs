using UnityEngine;

namespace DragonWars
{
    /// House fronts for the town streets, drawn from code. DungeonBuilder stretches one texture
    /// over a whole wall edge, two units wide and about three high from the ground to the eaves,
    /// so each is 64 by 96: a stone plinth, then a ground floor and an upper floor with two
    /// windows each. The real doorways are holes cut in the wall, so no door is painted.
    public static class Facades
    {
        const int W = 64, H = 96;

        // The two window columns, and the ground and upper floor rows, in pixels.
        static readonly int[] WinX = { 10, 40 };
        static readonly int[] WinY = { 20, 58 };
        const int WinW = 14, WinH = 20;

        // The six town fronts: plaster, ochre, rose, stone, whitewash and weathered timber.
        static readonly Color[] townWalls =
        {
            new Color(.86f, .80f, .68f), new Color(.80f, .66f, .42f), new Color(.80f, .62f, .56f),
            new Color(.62f, .60f, .56f), new Color(.90f, .89f, .84f), new Color(.56f, .44f, .32f)
        };
        static readonly Color[] shutterColours =
        {
            new Color(.22f, .38f, .24f), new Color(.22f, .30f, .46f), new Color(.50f, .20f, .14f),
            new Color(.40f, .28f, .16f)
        };

        /// Town front i (0..5, the six DungeonBuilder spreads along a street): its own wall
        /// colour, half-timbered on the odd ones, with shuttered windows; the seed varies the
        /// shutter colour and the grain.
        public static Texture2D Make(int i, int seed)
        {
            var rng = new System.Random(seed);
            Color wall = townWalls[i];
            Color beam = new Color(.30f, .20f, .12f);
            Color stone = new Color(.50f, .48f, .45f);
            Color shutter = shutterColours[rng.Next(shutterColours.Length)];
            bool timbered = (i & 1) == 1;
            var px = new Color[W * H];
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                {
                    float n = 1f + .05f * ProceduralArt.Jitter(x / 2, y / 2, seed) + .03f * (float) (rng.NextDouble() - .5);
                    Color c = wall * n;
                    if (y < 8) c = stone * (y == 7 ? .6f : n);              // plinth
                    else if (y >= 90) c = beam * .7f;                       // the shadow under the eaves
                    else if (timbered && (x < 3 || x >= W - 3 || (y >= 46 && y < 49)))
                        c = beam * n;
                    px[y * W + x] = c;
                }
            foreach (int wy in WinY)
                foreach (int wx in WinX)
                {
                    Rect(px, wx - 5, wy, 4, WinH, shutter);                 // shutters either side
                    Rect(px, wx + WinW + 1, wy, 4, WinH, shutter);
                    Rect(px, wx, wy, WinW, WinH, new Color(.85f, .82f, .74f)); // frame
                    Rect(px, wx + 1, wy + 1, WinW - 2, WinH - 2, new Color(.10f, .12f, .16f)); // glass
                    Rect(px, wx + WinW / 2, wy + 1, 1, WinH - 2, new Color(.85f, .82f, .74f));
                    Rect(px, wx + 1, wy + WinH / 2, WinW - 2, 1, new Color(.85f, .82f, .74f));
                    Rect(px, wx - 1, wy - 2, WinW + 2, 2, stone);           // sill
                }
            return Finish("Facade" + i, px);
        }

        /// Slum front i (0..5): soot-grimed brick on the even ones, stained plaster with the brick
        /// showing through on the odd ones; windows boarded, broken or bricked up; damp rising
        /// from the ground and soot above the windows. Fronts 4 and 5, which Slum.Variant gives
        /// the burnt walls, are scorched black from the ground up and their windows are empty holes.
        public static Texture2D MakeSlum(int i, int seed)
        {
            var rng = new System.Random(seed);
            bool burnt = i >= 4;
            bool plaster = (i & 1) == 1;
            Color brick = new Color(.46f, .30f, .24f) * (.9f + .2f * (float) rng.NextDouble());
            Color mortar = new Color(.30f, .27f, .24f);
            Color render = new Color(.58f, .54f, .46f);
            var px = new Color[W * H];
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                {
                    float n = (float) (rng.NextDouble() - .5) * .06f;
                    // Courses 6 pixels high, bricks 12 long, every other course offset by half.
                    int row = y / 6, bx = (x + row % 2 * 6) / 12;
                    bool joint = y % 6 == 0 || (x + row % 2 * 6) % 12 == 0;
                    Color c = joint ? mortar : brick * (1f + .12f * ProceduralArt.Jitter(row, bx, seed) + n);
                    // Plaster where it still holds; it has fallen off in patches.
                    if (plaster && ProceduralArt.Jitter(x / 8, y / 8, seed + 1) > -.35f)
                        c = render * (1f + .08f * ProceduralArt.Jitter(x / 3, y / 3, seed + 2) + n);
                    // Damp rising from the ground, ragged at its top.
                    float damp = 24f + 6f * ProceduralArt.Jitter(x / 4, 0, seed + 3);
                    if (y < damp) c *= Mathf.Lerp(.55f, 1f, y / damp);
                    if (burnt)   // scorched most near the ground, where the fire stood
                        c *= Mathf.Lerp(.18f, .55f, y / (float) H) + .10f * ProceduralArt.Jitter(x / 3, y / 5, seed + 4);
                    if (y >= 90) c = new Color(.10f, .08f, .07f);          // the shadow under the eaves
                    c.a = 1f;
                    px[y * W + x] = c;
                }
            foreach (int wy in WinY)
                foreach (int wx in WinX)
                {
                    // Soot above the opening, fading 14 pixels up.
                    for (int y = wy + WinH; y < wy + WinH + 14 && y < 90; y++)
                        for (int x = wx - 1; x < wx + WinW + 1; x++)
                            px[y * W + x] *= Mathf.Lerp(.45f, 1f, (y - wy - WinH) / 14f);
                    Color hole = new Color(.04f, .035f, .03f);
                    int look = burnt ? 1 : rng.Next(3);
                    if (look == 2)   // bricked up: newer, paler brick and no frame
                    {
                        for (int y = wy; y < wy + WinH; y++)
                            for (int x = wx; x < wx + WinW; x++)
                                px[y * W + x] = y % 5 == 0 || x % 7 == 0 ? mortar : new Color(.56f, .40f, .32f);
                        continue;
                    }
                    Rect(px, wx, wy, WinW, WinH, new Color(.22f, .16f, .11f));   // rotten frame
                    Rect(px, wx + 1, wy + 1, WinW - 2, WinH - 2, hole);
                    if (look == 0)   // boarded: three planks nailed across
                        for (int b = 0; b < 3; b++)
                            Rect(px, wx - 1, wy + 3 + b * 6 + rng.Next(2), WinW + 2, 3,
                                new Color(.36f, .27f, .18f) * (.8f + .3f * (float) rng.NextDouble()));
                    else if (!burnt)   // broken: shards of grey glass left in the corners
                        for (int k = 0; k < 4; k++)
                        {
                            int sx = (k & 1) == 0 ? wx + 1 : wx + WinW - 2, sy = k < 2 ? wy + 1 : wy + WinH - 2;
                            int len = 2 + rng.Next(4);
                            for (int s = 0; s < len; s++)   // a small triangle in the corner
                                Rect(px, (k & 1) == 0 ? sx : sx + 1 - (len - s), sy + (k < 2 ? s : -s), len - s, 1,
                                    new Color(.42f, .46f, .48f));
                        }
                }
            // A crack wandering up from the foot of the wall.
            int cx = 4 + rng.Next(W - 8);
            for (int y = 0; y < 60; y++)
            {
                cx = Mathf.Clamp(cx + rng.Next(3) - 1, 0, W - 1);
                px[y * W + cx] *= .4f;
            }
            return Finish("SlumFacade" + i, px);
        }

        // ---- helpers ---------------------------------------------------------------

        /// Fills a w by h block whose lower left pixel is (x, y), clipped to the texture.
        static void Rect(Color[] px, int x, int y, int w, int h, Color c)
        {
            c.a = 1f;
            for (int j = Mathf.Max(0, y); j < Mathf.Min(H, y + h); j++)
                for (int i = Mathf.Max(0, x); i < Mathf.Min(W, x + w); i++) px[j * W + i] = c;
        }

        static Texture2D Finish(string name, Color[] px)
        {
            for (int k = 0; k < px.Length; k++) px[k].a = 1f;
            // Clamped: each front covers its quad once, and repeating would bleed the eaves
            // shadow into the plinth at the quad's edges.
            var t = new Texture2D(W, H) { name = name, wrapMode = TextureWrapMode.Clamp };
            t.SetPixels(px);
            t.Apply();
            return t;
        }
    }
}
