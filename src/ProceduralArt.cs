using System;
using UnityEngine;

namespace DragonWars
{
    /// Textures drawn from code: wall, floor and water surfaces, and the monster portraits.
    /// Each is a small tileable image in the given colour; the seed varies the pattern.
    public static class ProceduralArt
    {
        const int Size = 64;

        static Texture2D Make(string name, Func<int, int, System.Random, Color> paint, int seed)
        {
            var rng = new System.Random(seed);
            var t = new Texture2D(Size, Size) { name = name, wrapMode = TextureWrapMode.Repeat };
            var px = new Color[Size * Size];
            for (int y = 0; y < Size; y++)
                for (int x = 0; x < Size; x++) px[y * Size + x] = paint(x, y, rng);
            t.SetPixels(px);
            t.Apply();
            return t;
        }

        static Color Shade(Color c, float k) { return new Color(c.r * k, c.g * k, c.b * k, 1f); }

        /// A value from -1 to 1 that stays the same for the same cell and seed.
        internal static float Jitter(int a, int b, int seed)
        {
            int h = a * 73856093 ^ b * 19349663 ^ seed * 83492791;
            h = (h ^ (h >> 13)) * 1274126177;
            return ((h & 0xffff) / 32767.5f) - 1f;
        }

        /// Courses of bricks, every other course offset by half a brick, with darker mortar.
        public static Texture2D Bricks(Color c, int seed)
        {
            return Make("Bricks", (x, y, r) =>
            {
                int row = y / 8, bx = (x + (row % 2) * 8) / 16;
                bool mortar = y % 8 == 0 || (x + (row % 2) * 8) % 16 == 0;
                return mortar ? Shade(c, 0.55f) : Shade(c, 1f + 0.12f * Jitter(row, bx, seed) + 0.04f * (float)(r.NextDouble() - 0.5));
            }, seed);
        }

        /// Vertical boards with a grain along them and a dark seam between.
        public static Texture2D Planks(Color c, int seed)
        {
            return Make("Planks", (x, y, r) =>
            {
                int board = x / 16;
                if (x % 16 == 0) return Shade(c, 0.5f);
                float grain = 0.06f * Mathf.Sin((x + Jitter(board, 0, seed) * 8f) * 1.7f + y * 0.05f);
                return Shade(c, 1f + 0.1f * Jitter(board, 1, seed) + grain);
            }, seed);
        }

        /// Large square stones with gaps; each stone its own shade.
        public static Texture2D Flagstones(Color c, int seed)
        {
            return Make("Flagstones", (x, y, r) =>
            {
                if (x % 32 < 2 || y % 32 < 2) return Shade(c, 0.45f);
                return Shade(c, 1f + 0.15f * Jitter(x / 32, y / 32, seed) + 0.05f * (float)(r.NextDouble() - 0.5));
            }, seed);
        }

        /// Small rounded stones, lighter at their middle.
        public static Texture2D Cobbles(Color c, int seed)
        {
            return Make("Cobbles", (x, y, r) =>
            {
                float dx = x % 8 - 3.5f, dy = y % 8 - 3.5f;
                float d = Mathf.Sqrt(dx * dx + dy * dy) / 4.95f;
                return d > 0.9f ? Shade(c, 0.5f) : Shade(c, 1.1f - 0.3f * d + 0.1f * Jitter(x / 8, y / 8, seed));
            }, seed);
        }

        /// Leaves or ground cover: fine speckle for the ground, larger clumps for a hedge.
        public static Texture2D Foliage(Color c, int seed, bool ground)
        {
            int clump = ground ? 2 : 6;
            return Make("Foliage", (x, y, r) => Shade(c, 1f + 0.25f * Jitter(x / clump, y / clump, seed) + 0.08f * (float)(r.NextDouble() - 0.5)), seed);
        }

        /// Deep water with light ripples across it.
        public static Texture2D Water(Color deep, Color light, int seed)
        {
            float phase = seed * 0.7f;
            return Make("Water", (x, y, r) =>
            {
                float k = 0.5f + 0.5f * Mathf.Sin((x + 2f * Mathf.Sin(y * 0.2f + phase)) * 2f * Mathf.PI / 16f);
                return Color.Lerp(deep, light, k * k * 0.6f);
            }, seed);
        }

        /// One colour.
        public static Texture2D Solid(Color c)
        {
            return Make("Solid", (x, y, r) => c, 0);
        }

        /// A monster's likeness: its body in its colour against the dark, as large as the
        /// monster, with its horns on top.
        public static Texture2D MonsterPortrait(MonsterType t)
        {
            float radius = Mathf.Clamp(t.size, 0.3f, 1.6f) * 16f;
            var back = new Color(0.08f, 0.07f, 0.09f);
            return Make(t.name, (x, y, r) =>
            {
                float dx = x - Size / 2f, dy = y - Size * 0.42f;
                if (dx * dx + dy * dy < radius * radius) return Shade(t.color, 1f - 0.3f * dy / Size);
                for (int h = 0; h < t.horns; h++)
                {
                    float hx = Size / 2f + (h - (t.horns - 1) / 2f) * radius * 0.8f;
                    float top = Size * 0.42f + radius * 1.5f, baseY = Size * 0.42f + radius * 0.7f;
                    if (y > baseY && y < top && Mathf.Abs(x - hx) < 3f * (top - y) / (top - baseY)) return Shade(t.color, 0.7f);
                }
                return back;
            }, t.hp);
        }
    }
}
