using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DragonWars
{
    /// <summary>Builds the descriptive layer — the scenery you walk past.</summary>
    public static partial class Scenery
    {
        /// <summary>Cell sides as EdgeType numbers them: 0 north (y - 1, +z), 1 east, 2 south, 3 west.</summary>
        static class Dir { public const int N = 0, E = 1, S = 2, W = 3; }

        /// <summary>Edge values as EdgeType reads them: 0 is no edge, 2 a door (1 and 3 are walls).</summary>
        static class Edge { public const int Open = 0, Door = 2; }

        // ---- small helpers --------------------------------------------------------------

        /// <summary>
        /// The yaw, in degrees, that turns +z onto the direction on the ground plane. 0 faces +z,
        /// 90 faces +x.
        /// </summary>
        static float YawToward(Vector3 dir)
        {
            return Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg;
        }

        /// <summary>
        /// Keeps a point inside the cell it lies in, at least margin from each side, so a prop
        /// pushed toward a wall does not poke through it. Height is kept.
        /// </summary>
        static Vector3 ClampToCell(Vector3 p, float margin)
        {
            // Cell centres sit at (x * Cell, -y * Cell), so rounding finds the cell holding p.
            float half = DungeonBuilder.Cell * 0.5f - margin;
            float cx = Mathf.Round(p.x / DungeonBuilder.Cell) * DungeonBuilder.Cell;
            float cz = Mathf.Round(p.z / DungeonBuilder.Cell) * DungeonBuilder.Cell;
            return new Vector3(Mathf.Clamp(p.x, cx - half, cx + half), p.y, Mathf.Clamp(p.z, cz - half, cz + half));
        }

        /// <summary>
        /// A direction to fall in that does not put the body through a wall: the one given if it is
        /// clear, else the nearest clear one in turns of 45 degrees, else the one given. Without a
        /// map every way is clear.
        /// </summary>
        public static Vector3 ClearFallDir(Vector3 pos, Vector3 dir)
        {
            if (Map == null) return dir;
            int cx = Mathf.RoundToInt(pos.x / DungeonBuilder.Cell), cy = Mathf.RoundToInt(-pos.z / DungeonBuilder.Cell);
            // Turns of 0, -45, 45, -90, 90, -135, 135 and 180 degrees, in that order.
            for (int k = 0; k < 8; k++)
            {
                float turn = (k + 1) / 2 * 45f * (k % 2 == 0 ? 1f : -1f);
                Vector3 d = Quaternion.Euler(0f, turn, 0f) * dir;
                // The fall slides 0.5 and lays a figure of about 1.7 flat, so the head lands about
                // 2.2 away, in the next cell whenever it starts near the centre.
                Vector3 head = pos + d * 2.2f;
                int hx = Mathf.RoundToInt(head.x / DungeonBuilder.Cell), hy = Mathf.RoundToInt(-head.z / DungeonBuilder.Cell);
                bool clear = true;
                // Every side crossed on the way out of the cell must be open or a doorway. Off the
                // map EdgeType reads solid.
                if (hx != cx)
                {
                    int e = DungeonBuilder.EdgeType(Map, cx, cy, hx > cx ? Dir.E : Dir.W);
                    clear &= e == Edge.Open || e == Edge.Door;
                }
                if (hy != cy)
                {
                    int e = DungeonBuilder.EdgeType(Map, cx, cy, hy > cy ? Dir.S : Dir.N);
                    clear &= e == Edge.Open || e == Edge.Door;
                }
                if (clear) return d;
            }
            return dir;
        }

        // ---- ground marks ---------------------------------------------------------------

        /// <summary>A flat coloured ring on the floor of a cell, marking a place or a sensed trap.</summary>
        public static GameObject GroundRing(Transform parent, Vector3 pos, Color color)
        {
            var mat = new Material(Shader.Find("Sprites/Default")) { mainTexture = RingTexture(), color = color };
            GameObject ring = Prim(PrimitiveType.Quad, parent, Vector3.zero, new Vector3(1.7f, 1.7f, 1f), mat, "Ground ring");
            // pos is a world point. 0.03 up keeps the ring off the floor, and 90 degrees about x
            // turns the quad's face up.
            ring.transform.position = pos + Vector3.up * 0.03f;
            ring.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
            return ring;
        }

        /// <summary>A dark pit in the floor of a cell, its ragged edge ringed by broken flagstones.</summary>
        public static void FloorHole(Transform parent, Vector3 pos, int seed)
        {
            Transform g = new GameObject("Floor hole").transform;
            g.SetParent(parent, false);
            g.position = pos;
            var mat = new Material(Shader.Find("Sprites/Default")) { mainTexture = HoleTexture() };
            // The seed turns the ragged edge, so neighbouring holes do not look alike.
            Prim(PrimitiveType.Quad, g, new Vector3(0f, 0.02f, 0f), new Vector3(1.8f, 1.8f, 1f), mat, "Pit")
                .transform.localRotation = Quaternion.Euler(90f, Mathf.Abs(seed % 360) * 37 % 360, 0f);
            Material stone = Lit(new Color(0.33f, 0.31f, 0.29f), 0.1f);
            System.Random rr = new System.Random(seed);
            // Six broken flags about the rim, 60 degrees apart give or take 15.
            for (int i = 0; i < 6; i++)
            {
                float a = (i * 60f + (float)rr.NextDouble() * 30f - 15f) * Mathf.Deg2Rad;
                float r = 0.8f + (float)rr.NextDouble() * 0.12f;
                Prim(PrimitiveType.Cube, g, new Vector3(Mathf.Cos(a) * r, 0.03f, Mathf.Sin(a) * r),
                    new Vector3(0.22f + (float)rr.NextDouble() * 0.12f, 0.06f, 0.16f + (float)rr.NextDouble() * 0.1f), stone, "Broken flag")
                    .transform.localRotation = Quaternion.Euler(0f, (float)rr.NextDouble() * 180f, (float)rr.NextDouble() * 12f - 6f);
            }
            // Cave props built after this stay out of the pit.
            ClearZone(pos, 1f);
        }

        // A white ring with soft edges, tinted by the material colour.
        static Texture2D RingTexture()
        {
            if (ringTex != null) return ringTex;
            var t = ringTex = new Texture2D(64, 64, TextureFormat.RGBA32, true);
            t.wrapMode = TextureWrapMode.Clamp; t.filterMode = FilterMode.Bilinear;
            Color[] px = new Color[64 * 64];
            for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++)
            {
                float u = (x + 0.5f) / 64f * 2f - 1f, v = (y + 0.5f) / 64f * 2f - 1f;
                float r = Mathf.Sqrt(u * u + v * v);
                // A band from radius 0.78 to 0.94, fading over 0.05 at each edge.
                float a = EdgeStep(0.73f, 0.78f, r) * (1f - EdgeStep(0.94f, 0.99f, r));
                px[y * 64 + x] = new Color(1f, 1f, 1f, a * 0.85f);
            }
            t.SetPixels(px); t.Apply();
            return t;
        }

        // A black disc with a wobbly rim, browner towards the edge, where the floor breaks away.
        static Texture2D HoleTexture()
        {
            if (holeTex != null) return holeTex;
            var t = holeTex = new Texture2D(64, 64, TextureFormat.RGBA32, true);
            t.wrapMode = TextureWrapMode.Clamp; t.filterMode = FilterMode.Bilinear;
            Color[] px = new Color[64 * 64];
            for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++)
            {
                float u = (x + 0.5f) / 64f * 2f - 1f, v = (y + 0.5f) / 64f * 2f - 1f;
                float r = Mathf.Sqrt(u * u + v * v);
                // The rim wanders between 0.78 and 0.94 of the radius.
                float edge = 0.78f + 0.16f * Mathf.PerlinNoise(x * 0.15f + 7f, y * 0.15f + 2f);
                float a = 1f - EdgeStep(edge - 0.06f, edge, r);
                Color c = Color.Lerp(new Color(0.01f, 0.01f, 0.01f), new Color(0.16f, 0.12f, 0.09f), EdgeStep(edge - 0.3f, edge, r));
                px[y * 64 + x] = new Color(c.r, c.g, c.b, a);
            }
            t.SetPixels(px); t.Apply();
            return t;
        }

        // ---- nexuses --------------------------------------------------------------------

        /// <summary>The map's nexus cells, each with a turning ring of runes over a pale beam and a
        /// pulsing light. Maps without nexuses get nothing.</summary>
        public static void Nexuses(GameObject root, MapData m)
        {
            if (!NexusCells.TryGetValue(m.id, out int[][] cells)) return;
            Transform t = new GameObject("Nexuses").transform;
            t.SetParent(root.transform, false);
            foreach (int[] c in cells)
            {
                // A cell off this map's grid is skipped.
                if (c[0] < 0 || c[1] < 0 || c[0] >= m.width || c[1] >= m.height) continue;
                Transform g = new GameObject("Nexus").transform;
                g.SetParent(t, false);
                g.position = DungeonBuilder.CellCenter(c[0], c[1]);
                // NexusFx drives the colours, the spin and the light from here on.
                var ringMat = new Material(Shader.Find("Sprites/Default")) { mainTexture = RuneTexture(), color = new Color(0.75f, 0.92f, 1f, 0.9f) };
                var beamMat = new Material(Shader.Find("Sprites/Default")) { mainTexture = BeamTexture(), color = new Color(0.6f, 0.8f, 1f, 0.55f) };
                GameObject ring = Prim(PrimitiveType.Quad, g, new Vector3(0f, 0.06f, 0f), new Vector3(1.6f, 1.6f, 1f), ringMat, "Nexus ring");
                ring.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
                // A cylinder is 2 units tall, so a y scale of 1.5 centred 1.5 up stands the beam 3
                // tall on the floor.
                Prim(PrimitiveType.Cylinder, g, new Vector3(0f, 1.5f, 0f), new Vector3(0.9f, 1.5f, 0.9f), beamMat, "Nexus beam");
                var lt = new GameObject("Nexus light").AddComponent<Light>();
                lt.transform.SetParent(g, false);
                lt.transform.localPosition = new Vector3(0f, 1.2f, 0f);
                lt.type = LightType.Point; lt.range = 6f; lt.intensity = 1.4f;
                lt.color = new Color(0.6f, 0.85f, 1f);
                lt.gameObject.AddComponent<NearOnly>();
                g.gameObject.AddComponent<NexusFx>().Init(ring.transform, ringMat, beamMat, lt);
            }
        }

        // A ring of twelve rune marks: a thin circle with a short tick or gap in each twelfth.
        static Texture2D RuneTexture()
        {
            if (runeTex != null) return runeTex;
            var t = runeTex = new Texture2D(128, 128, TextureFormat.RGBA32, true);
            t.wrapMode = TextureWrapMode.Clamp; t.filterMode = FilterMode.Bilinear;
            Color[] px = new Color[128 * 128];
            for (int y = 0; y < 128; y++) for (int x = 0; x < 128; x++)
            {
                float u = (x + 0.5f) / 128f * 2f - 1f, v = (y + 0.5f) / 128f * 2f - 1f;
                float r = Mathf.Sqrt(u * u + v * v);
                // Twelfths of the circle, and where in its twelfth this pixel lies (0..1).
                float ang = (Mathf.Atan2(v, u) / (Mathf.PI * 2f) + 1f) * 12f;
                int sector = (int)ang % 12;
                float f = ang - Mathf.Floor(ang);
                // Two thin circles bound the band the runes sit in.
                float a = Mathf.Max(1f - EdgeStep(0f, 0.015f, Mathf.Abs(r - 0.93f)), 1f - EdgeStep(0f, 0.015f, Mathf.Abs(r - 0.7f)));
                // Each rune is a bar across the band, set at a place of its own in the twelfth;
                // odd runes carry a second, shorter bar.
                float at = 0.3f + (sector * 5 % 7) * 0.06f;
                if (r > 0.74f && r < 0.89f && Mathf.Abs(f - at) < 0.07f) a = 1f;
                if (sector % 2 == 1 && r > 0.78f && r < 0.84f && Mathf.Abs(f - at - 0.2f) < 0.05f) a = 1f;
                px[y * 128 + x] = new Color(1f, 1f, 1f, a);
            }
            t.SetPixels(px); t.Apply();
            return t;
        }

        // A column of light: solid at the foot, fading to nothing at the top.
        static Texture2D BeamTexture()
        {
            if (beamTex != null) return beamTex;
            var t = beamTex = new Texture2D(4, 64, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp; t.filterMode = FilterMode.Bilinear;
            for (int y = 0; y < 64; y++)
            {
                // A cylinder's side maps v 0 at the bottom to 1 at the top.
                float k = 1f - y / 63f;
                for (int x = 0; x < 4; x++) t.SetPixel(x, y, new Color(1f, 1f, 1f, k * k));
            }
            t.Apply();
            return t;
        }

        // ---- under water ----------------------------------------------------------------

        /// <summary>The sunken map's water: bubbles rising around the camera and light wavering as if
        /// through the surface, on a holder a SkyFollow keeps on the main camera.</summary>
        public static void Underwater(GameObject root)
        {
            // With no main camera there is nothing to follow.
            var cam = Camera.main; if (cam == null) return;
            var holder = new GameObject("Underwater"); holder.transform.SetParent(root.transform, false);
            holder.AddComponent<SkyFollow>().target = cam.transform;
            var bubbles = new GameObject("Bubbles"); bubbles.transform.SetParent(holder.transform, false);
            bubbles.transform.localPosition = new Vector3(0f, -1.5f, 0f);
            // A Box shape emits along local +z, and -90 about x points that straight up.
            bubbles.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
            var ps = bubbles.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            // World space leaves bubbles behind as the camera moves on.
            main.loop = true; main.playOnAwake = true; main.simulationSpace = ParticleSystemSimulationSpace.World;
            // 20 per second for 5 s keeps about 100 alive; they rise 3 to 5.5 over their life.
            main.maxParticles = 300; main.startLifetime = 5f;
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.6f, 1.1f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.03f, 0.09f);
            main.startColor = new Color(0.8f, 0.95f, 1f, 0.6f); main.gravityModifier = 0f;
            var em = ps.emission; em.rateOverTime = 20f;
            var sh = ps.shape; sh.shapeType = ParticleSystemShapeType.Box; sh.scale = new Vector3(14f, 14f, 0.1f);
            var noise = ps.noise; noise.enabled = true; noise.strength = 0.2f; noise.frequency = 0.5f; noise.scrollSpeed = 0.3f;
            var psr = holder.GetComponentInChildren<ParticleSystemRenderer>();
            psr.sharedMaterial = new Material(Shader.Find("Sprites/Default")) { mainTexture = GlowTexture() };
            psr.renderMode = ParticleSystemRenderMode.Billboard;
            ps.Play();
            // The light drifts above the camera; WaterShimmer moves and dims it.
            var lt = new GameObject("Water light").AddComponent<Light>();
            lt.transform.SetParent(holder.transform, false);
            lt.transform.localPosition = new Vector3(0f, 2.2f, 0f);
            lt.type = LightType.Point; lt.range = 10f; lt.intensity = 1f;
            lt.color = new Color(0.35f, 0.8f, 0.9f);
            holder.AddComponent<WaterShimmer>().light = lt;
        }

        // ---- market and town pieces -----------------------------------------------------

        /// <summary>
        /// Two posts at the front corners of a booth, w either side of the middle and d out from
        /// the wall, h tall.
        /// </summary>
        static void Posts(Transform tr, Material mat, float w, float d, float h)
        {
            // A cylinder is 2 units tall, so a y scale of h / 2 centred h / 2 up stands it on the
            // floor.
            for (int s = -1; s <= 1; s += 2)
                Prim(PrimitiveType.Cylinder, tr, new Vector3(s * w, h * 0.5f, d), new Vector3(0.07f, h * 0.5f, 0.07f), mat, "Post");
        }

        /// <summary>
        /// A cloth awning from the wall out over the posts: its front edge rests at h, d out from
        /// the wall, and it climbs 0.3 toward the wall. A short valance hangs along the front.
        /// </summary>
        static void Awning(Transform tr, Material mat, float w, float d, float h)
        {
            const float rise = 0.3f;
            float len = Mathf.Sqrt(d * d + rise * rise);
            // A positive pitch about x drops the +z end, so the middle sits rise / 2 above h.
            float pitch = Mathf.Atan2(rise, d) * Mathf.Rad2Deg;
            Prim(PrimitiveType.Cube, tr, new Vector3(0f, h + rise * 0.5f, d * 0.5f), new Vector3(w * 2f + 0.2f, 0.03f, len + 0.1f), mat, "Awning")
                .transform.localRotation = Quaternion.Euler(pitch, 0f, 0f);
            Prim(PrimitiveType.Cube, tr, new Vector3(0f, h - 0.09f, d + 0.05f), new Vector3(w * 2f + 0.2f, 0.18f, 0.02f), mat, "Valance");
        }

        /// <summary>A market stall: a counter laid with baskets of goods under a striped awning, the
        /// name above it and the stall-keeper behind it.</summary>
        static void Stall(Transform f, int seed, string label)
        {
            Transform tr = new GameObject("Stall").transform;
            tr.SetParent(f, false);
            Material oak = Lit(new Color(0.42f, 0.30f, 0.18f));
            Material cloth = Lit(new Color(0.85f, 0.80f, 0.68f));
            Material wicker = Lit(new Color(0.62f, 0.48f, 0.28f));
            // The awning takes its colour from the seed, so neighbouring stalls differ.
            Shader sh = Shader.Find("Standard") ?? Shader.Find("Legacy Shaders/Diffuse");
            Material stripes = new Material(sh) { mainTexture = StripeTexture(Cloth[seed % Cloth.Length]) };
            // The same counter as the healer's booth: 1.24 wide, 0.6 out from the wall.
            float w = 0.62f, d = 0.85f;
            Prim(PrimitiveType.Cube, tr, new Vector3(0, 0.46f, 0.6f), new Vector3(w * 2, .07f, .45f), oak, "Counter");
            Prim(PrimitiveType.Cube, tr, new Vector3(0, 0.22f, 0.6f), new Vector3(w * 2 - .1f, .44f, .38f), cloth);
            Posts(tr, oak, w, d, 2.05f);
            Awning(tr, stripes, w, d, 2.08f);
            // Three baskets along the counter, each heaped with goods of one colour.
            Color[] goods = { new Color(0.85f, 0.15f, 0.1f), new Color(0.95f, 0.7f, 0.1f), new Color(0.35f, 0.6f, 0.2f),
                              new Color(0.55f, 0.3f, 0.5f), new Color(0.6f, 0.4f, 0.2f) };
            for (int b = 0; b < 3; b++)
            {
                float x = -0.4f + b * 0.4f;
                Prim(PrimitiveType.Cylinder, tr, new Vector3(x, 0.54f, 0.6f), new Vector3(0.3f, 0.05f, 0.3f), wicker, "Basket");
                Material g = Lit(goods[(seed + b) % goods.Length], 0.3f);
                for (int k = 0; k < 3; k++)
                    Prim(PrimitiveType.Sphere, tr, new Vector3(x - 0.06f + k * 0.06f, 0.62f + (k % 2) * 0.03f, 0.6f + (k - 1) * 0.04f), Vector3.one * 0.1f, g, "Goods");
            }
            if (!string.IsNullOrEmpty(label))
                Label(tr, new Vector3(0, 2.7f, 0.1f), label, new Color(1f, 0.9f, 0.6f), 1.1f, 14f, 14, false, false);
            Person(tr, new Vector3(0, 0, 0.2f), 0, seed, Role.Merchant, "merchant").GetComponent<Folk>().chatter = true;
        }

        /// <summary>
        /// A giant clam from the bestiary that opens when the camera comes near, or null when
        /// there is no model for it.
        /// </summary>
        static GameObject GiantClam(Transform parent, Vector3 pos)
        {
            GameObject clam = StaticActor(parent, "GiantClam", pos, 0f, 1.0f);
            if (clam == null) return null;
            clam.name = "Giant clam";
            clam.AddComponent<ShellClam>().model = clam.GetComponentInChildren<FoeModel>();
            return clam;
        }

        // ---- the mountain -----------------------------------------------------------------

        /// <summary>The temple front at Magan's doorway: a column either side, a beam and a gable with
        /// a gold sun, steps before it and snow on top, the name above.</summary>
        static void MaganTemple(Transform f, string label)
        {
            Transform t = new GameObject("Magan temple").transform;
            t.SetParent(f, false);
            Material stone = Lit(new Color(0.62f, 0.58f, 0.50f), 0.12f);
            Material dark = Lit(new Color(0.30f, 0.28f, 0.25f), 0.1f);
            Material gold = Lit(new Color(0.85f, 0.68f, 0.25f), 0.6f);
            Material snow = Lit(new Color(0.96f, 0.97f, 1f), 0.3f);
            // The columns stand at ±1, clear of a doorway about 1.6 wide.
            foreach (float x in new[] { -1f, 1f })
            {
                Prim(PrimitiveType.Cube, t, new Vector3(x, 0.1f, 0.15f), new Vector3(0.4f, 0.2f, 0.4f), dark, "Column base");
                Prim(PrimitiveType.Cylinder, t, new Vector3(x, 1.35f, 0.15f), new Vector3(0.26f, 1.15f, 0.26f), stone, "Column");
                Prim(PrimitiveType.Cube, t, new Vector3(x, 2.58f, 0.15f), new Vector3(0.38f, 0.16f, 0.38f), dark, "Capital");
            }
            Prim(PrimitiveType.Cube, t, new Vector3(0f, 2.78f, 0.15f), new Vector3(2.5f, 0.24f, 0.45f), stone, "Architrave");
            // Two slabs pitched 22 degrees meet over the middle to make the gable.
            for (int s = -1; s <= 1; s += 2)
                Prim(PrimitiveType.Cube, t, new Vector3(0.6f * s, 3.13f, 0.15f), new Vector3(1.4f, 0.14f, 0.5f), stone, "Gable")
                    .transform.localRotation = Quaternion.Euler(0f, 0f, -22f * s);
            Prim(PrimitiveType.Cylinder, t, new Vector3(0f, 3.12f, 0.38f), new Vector3(0.32f, 0.02f, 0.32f), gold, "Sun disc")
                .transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            Prim(PrimitiveType.Sphere, t, new Vector3(0f, 3.42f, 0.15f), new Vector3(1.3f, 0.18f, 0.5f), snow, "Gable snow");
            // Two low steps up to the threshold.
            Prim(PrimitiveType.Cube, t, new Vector3(0f, 0.05f, 0.6f), new Vector3(2.4f, 0.1f, 0.45f), dark, "Step");
            Prim(PrimitiveType.Cube, t, new Vector3(0f, 0.1f, 0.3f), new Vector3(2.2f, 0.2f, 0.3f), stone, "Step");
            if (!string.IsNullOrEmpty(label))
                Label(t, new Vector3(0f, 3.9f, 0.3f), label, new Color(1f, 0.9f, 0.55f), 1.2f, 10f, 14, false, false);
        }

        /// <summary>The shrine of the Universal God: an altar in a stone niche, his six-armed sign
        /// carved behind it, moss at its foot and a candle either side.</summary>
        static void UniversalShrine(Transform g, Material stone, Material dark, Material green)
        {
            Prim(PrimitiveType.Cube, g, new Vector3(0f, 1.2f, 0.15f), new Vector3(1.5f, 2.4f, 0.3f), dark, "Niche");
            for (int s = -1; s <= 1; s += 2)
                Prim(PrimitiveType.Cube, g, new Vector3(0.68f * s, 1.2f, 0.35f), new Vector3(0.22f, 2.4f, 0.4f), stone, "Jamb");
            Prim(PrimitiveType.Cube, g, new Vector3(0f, 2.52f, 0.35f), new Vector3(1.6f, 0.25f, 0.45f), stone, "Lintel");
            // The sign: a disc on the niche's face with three bars across it, six spokes for his
            // six arms.
            Prim(PrimitiveType.Cylinder, g, new Vector3(0f, 1.75f, 0.31f), new Vector3(0.7f, 0.02f, 0.7f), stone, "Sign")
                .transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            for (int i = 0; i < 3; i++)
                Prim(PrimitiveType.Cube, g, new Vector3(0f, 1.75f, 0.33f), new Vector3(0.05f, 0.62f, 0.02f), dark, "Spoke")
                    .transform.localRotation = Quaternion.Euler(0f, 0f, i * 60f);
            Prim(PrimitiveType.Cube, g, new Vector3(0f, 0.4f, 0.7f), new Vector3(1.0f, 0.8f, 0.5f), stone, "Altar");
            Prim(PrimitiveType.Cube, g, new Vector3(0f, 0.85f, 0.7f), new Vector3(1.15f, 0.1f, 0.6f), dark, "Slab");
            Prim(PrimitiveType.Cube, g, new Vector3(0f, 0.91f, 0.7f), new Vector3(0.5f, 0.02f, 0.62f), green, "Altar cloth");
            for (int i = 0; i < 5; i++)
                Prim(PrimitiveType.Sphere, g, new Vector3(-0.6f + i * 0.3f, 0.04f, 1.0f + (i % 2) * 0.06f), new Vector3(0.26f, 0.08f, 0.18f), green, "Moss");
            for (int s = -1; s <= 1; s += 2)
                Candle(g, new Vector3(0.42f * s, 0.9f, 0.7f), 0.8f);
        }

        // ---- quest maps -------------------------------------------------------------------

        /// <summary>The rise at Nergal's court: two low stone steps against the throne cell's wall,
        /// a ghost-green rune along the upper edge.</summary>
        static void Court84Rise(Transform p, MapData m)
        {
            // The throne cell is (5, 9), the same one Court84 rings with braziers.
            const int cx = 5, cy = 9;
            if (cx >= m.width || cy >= m.height) return;
            Transform h = EdgeHolder(p, cx, cy, WallSide(m, cx, cy), 0.03f, "Throne rise");
            Material stone = Lit(new Color(0.26f, 0.27f, 0.30f), 0.15f);
            Material dark = Lit(new Color(0.14f, 0.15f, 0.17f), 0.1f);
            // Kept low, 0.24 in all, so what stands in the cell is not buried in it.
            Prim(PrimitiveType.Cube, h, new Vector3(0f, 0.06f, 0.55f), new Vector3(1.9f, 0.12f, 1.1f), dark, "Rise step");
            Prim(PrimitiveType.Cube, h, new Vector3(0f, 0.18f, 0.4f), new Vector3(1.6f, 0.12f, 0.8f), stone, "Rise");
            Prim(PrimitiveType.Cube, h, new Vector3(0f, 0.245f, 0.79f), new Vector3(1.5f, 0.01f, 0.03f), Glow(new Color(0.35f, 1f, 0.55f)), "Rise rune");
        }

        /// <summary>A plank shack with a lean-to roof, a door hanging open and a dark window, against
        /// a wall of the cell at (11, 14).</summary>
        static void Shack100(Transform p, MapData m)
        {
            const int cx = 11, cy = 14;
            if (cx >= m.width || cy >= m.height) return;
            Transform h = EdgeHolder(p, cx, cy, WallSide(m, cx, cy), 0.03f, "Shack");
            Material plank = Lit(new Color(0.40f, 0.30f, 0.20f), 0.05f);
            Material board = Lit(new Color(0.30f, 0.22f, 0.15f), 0.05f);
            Material thatch = Lit(new Color(0.45f, 0.38f, 0.22f), 0.05f);
            Material dark = Lit(new Color(0.03f, 0.03f, 0.03f), 0f);
            // The walls stand 1.6 tall and 0.9 deep; their front face is at z 0.9.
            Prim(PrimitiveType.Cube, h, new Vector3(0f, 0.8f, 0.45f), new Vector3(1.6f, 1.6f, 0.9f), plank, "Shack walls");
            for (int i = 0; i < 6; i++)
                Prim(PrimitiveType.Cube, h, new Vector3(-0.7f + i * 0.28f, 0.8f, 0.91f), new Vector3(0.025f, 1.6f - (i % 3) * 0.05f, 0.02f), board, "Board seam");
            // Pitched 14 degrees, the roof's front edge comes down to about the top of the walls.
            Prim(PrimitiveType.Cube, h, new Vector3(0f, 1.78f, 0.5f), new Vector3(1.8f, 0.08f, 1.15f), thatch, "Roof")
                .transform.localRotation = Quaternion.Euler(14f, 0f, 0f);
            Prim(PrimitiveType.Cube, h, new Vector3(-0.35f, 0.7f, 0.92f), new Vector3(0.55f, 1.3f, 0.02f), dark, "Doorway");
            Prim(PrimitiveType.Cube, h, new Vector3(-0.58f, 0.7f, 1.08f), new Vector3(0.5f, 1.25f, 0.04f), board, "Door")
                .transform.localRotation = Quaternion.Euler(0f, -50f, 0f);
            Prim(PrimitiveType.Cube, h, new Vector3(0.4f, 1.0f, 0.92f), new Vector3(0.35f, 0.3f, 0.02f), dark, "Window");
        }

        // ---- the siege --------------------------------------------------------------------

        /// <summary>
        /// The figures of the siege: the town beyond the gate, the spies' post near the north of
        /// the map and the engineers sapping a wall near the south, the side the enemy shoots
        /// from.
        /// </summary>
        static void SiegeCast(Transform parent, MapData m)
        {
            GateBackdrop(parent, m);
            // Rows are scanned from the north for the spies, who want open floor to the west.
            int spyX = -1, spyY = -1;
            for (int y = 0; y < m.height && spyX < 0; y++)
                for (int x = 0; x < m.width && spyX < 0; x++)
                    if (m.Byte2(x, y) == 0 && OpenNeighbour(m, x, y, Dir.W) == Dir.W) { spyX = x; spyY = y; }
            if (spyX >= 0) SpyPost(parent, m, spyX, spyY);
            // From the south for the engineers: an empty cell with a wall to cut and open floor
            // beside it for the crew.
            for (int y = m.height - 1; y >= 0; y--)
                for (int x = 0; x < m.width; x++)
                {
                    if (m.Byte2(x, y) != 0 || (x == spyX && y == spyY) || OpenNeighbour(m, x, y) < 0) continue;
                    bool wall = false;
                    for (int s = 0; s < 4 && !wall; s++) { int t = EdgeType(m, x, y, s); wall = t == 1 || t == 3; }
                    if (!wall) continue;
                    Engineers(parent, m, x, y);
                    return;
                }
        }

        /// <summary>
        /// One figure of the siege: the bestiary's model for the key, posed and standing scale ×
        /// 1.8 tall, or a plain guard of the same size when the model is missing.
        /// </summary>
        static void SiegePerson(Transform parent, Vector3 pos, float yaw, string prefab, int seed, float scale)
        {
            if (StaticActor(parent, prefab, pos, yaw, 1.8f * scale) != null) return;
            GameObject who = Person(parent, pos, yaw, seed, Role.Guard);
            if (who != null) who.transform.localScale *= scale;
        }
    }
}
