/*
 * Builds the council hall scene at runtime from generated textures, primitive quads and cylinders,
 * boxes and point lights, all parented under one root placed at pitOrigin. The static Hall*Tex
 * methods paint textures pixel by pixel and HallMat wraps them in Standard-shader materials.
 * HallBuild is the entry point: it empties the shared pit lists, creates hallRoot, lays out the
 * hall, calls HallDoors, HallFlame and HallBrazier, sets global fog and ambient light, and finally
 * calls HallPeople. HallDoors stores the two door leaves in hallDoorL and hallDoorR, and
 * HallDoorAngle does nothing until that has happened. Every light made here except the hall fill
 * is added to pitBraziers.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace DragonWars
{
    public partial class Game : MonoBehaviour
    {
        /// <summary>
        /// Hinge transforms of the two door leaves. HallDoors assigns them, and they stay null
        /// until it has run; HallDoorAngle checks for that.
        /// </summary>
        Transform hallDoorL;
        Transform hallDoorR;

        /// <summary>
        /// Carpet runner tile, 64 wide by 128 long, with mipmaps and Repeat wrap so it can tile
        /// along the aisle. Stripes come from each pixel's distance to the nearer side edge, and a
        /// diamond pattern drawn over the middle repeats every 64 rows. That gives two diamonds per
        /// tile.
        /// </summary>
        static Texture2D HallCarpetTex()
        {
            var t = new Texture2D(64, 128, TextureFormat.RGBA32, true);
            t.wrapMode = TextureWrapMode.Repeat;
            t.filterMode = FilterMode.Bilinear;
            var px = new Color[64 * 128];
            var navy = new Color(0.10f, 0.17f, 0.45f);
            var gold = new Color(0.85f, 0.68f, 0.25f);
            var dark = new Color(0.06f, 0.10f, 0.30f);
            for (int y = 0; y < 128; y++)
                for (int x = 0; x < 64; x++)
                {
                    float u = x / 63f, v = y / 127f;
                    // edge runs from 0 at either side to 0.5 in the middle. For x = 2, u ≈ 0.032,
                    // which falls in the gold band under 0.06. Pixels from 0.06 to 0.10 are dark,
                    // and a thin inner gold line sits at 0.16–0.19.
                    float edge = Mathf.Min(u, 1f - u);
                    // Perlin noise keeps the navy field within 0.9–1.1 of its base brightness.
                    var c = navy * (0.9f + Mathf.PerlinNoise(x * 0.5f, y * 0.5f) * 0.2f);
                    if (edge < 0.06f) c = gold;
                    else if (edge < 0.10f) c = dark;
                    else if (edge > 0.16f && edge < 0.19f) c = gold * 0.9f;
                    // dy folds each 64-row block so its middle row gives 0 and its ends give 1. dx
                    // + dy is then a Manhattan distance, so equal values trace a diamond. The ring
                    // is drawn between 0.42 and 0.55 and a dimmer solid core below 0.20.
                    float dy = Mathf.Abs(y % 64 / 64f - 0.5f) * 2f;
                    float dx = Mathf.Abs(u - 0.5f) * 2f;
                    float diamond = dx + dy;
                    if (diamond < 0.55f && diamond > 0.42f) c = gold;
                    else if (diamond < 0.20f) c = gold * 0.8f;
                    px[y * 64 + x] = c;
                }
            // Apply uploads the pixels and rebuilds the mip chain, because the texture was created
            // with mipmaps.
            t.SetPixels(px); t.Apply();
            return t;
        }

        /// Kingdom map: parchment with sea, a river and the usual marks.
        /// Wide horizontally, thin vertically.
        static Texture2D HallMapTex()
        {
            var t = new Texture2D(256, 160, TextureFormat.RGBA32, true);
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Bilinear;
            var px = new Color[256 * 160];
            var parch = new Color(0.86f, 0.77f, 0.56f);
            for (int y = 0; y < 160; y++)
                for (int x = 0; x < 256; x++)
                {
                    // Dividing by the full size (not size − 1) keeps u and v in [0, 1).
                    float u = x / 256f, v = y / 160f;
                    // A loose "coastline" from noise.
                    float land = Mathf.PerlinNoise(u * 3.2f + 2f, v * 3.2f + 5f)
                                 + 0.5f * (1f - Mathf.Abs(u - 0.5f) * 1.4f) - 0.2f;
                    var c = parch * (0.92f + Mathf.PerlinNoise(u * 30f, v * 30f) * 0.12f);
                    if (land < 0.62f) c = Color.Lerp(c, new Color(0.55f, 0.62f, 0.62f), 0.5f);   // Sea
                    // Coast line.
                    if (Mathf.Abs(land - 0.62f) < 0.012f) c = new Color(0.25f, 0.18f, 0.1f);
                    // Frame.
                    if (Mathf.Min(Mathf.Min(u, 1f - u) * 256f, Mathf.Min(v, 1f - v) * 160f) < 3f)
                        c = new Color(0.3f, 0.2f, 0.1f);
                    px[y * 256 + x] = c;
                }
            // Paints a filled disc into px. The centre is given in 0–1 map coordinates and the
            // radius in pixels, so (0.30, 0.56) is pixel (76.8, 89.6). Each call scans the whole
            // 256×160 array, and later dots overwrite earlier ones.
            void Dot(float cu, float cv, float r, Color col)
            {
                for (int y = 0; y < 160; y++)
                    for (int x = 0; x < 256; x++)
                    {
                        float u = x - cu * 256f, v = y - cv * 160f;
                        if (u * u + v * v < r * r) px[y * 256 + x] = col;
                    }
            }
            Dot(0.30f, 0.56f, 9f, new Color(0.12f, 0.25f, 0.75f));    // Your city
            // Drawn after the 9-pixel blue dot, so it leaves a blue ring about 4 pixels wide
            // around a gold centre.
            Dot(0.30f, 0.56f, 5f, new Color(0.9f, 0.8f, 0.3f));       // King's gold
            // Enemies (east)
            foreach (var p in new[] { new Vector2(0.72f, 0.40f), new Vector2(0.76f, 0.46f), new Vector2(0.69f, 0.47f), new Vector2(0.75f, 0.35f), new Vector2(0.80f, 0.41f) })
                Dot(p.x, p.y, 6f, new Color(0.78f, 0.10f, 0.10f));
            // River
            for (int i = 0; i < 40; i++)
            {
                // Forty dots of radius 1.7 cover about 92 pixels across and 17.6 down, roughly 2.4
                // pixels apart. That is less than their 3.4-pixel diameter, so they merge into a
                // line. The sine adds a wobble of up to 0.015 in v, about 2.4 pixels.
                float u = i / 39f;
                Dot(Mathf.Lerp(0.33f, 0.69f, u), Mathf.Lerp(0.56f, 0.45f, u) + Mathf.Sin(u * 9f) * 0.015f, 1.7f, new Color(0.15f, 0.10f, 0.05f));
            }
            t.SetPixels(px); t.Apply();
            return t;
        }

        /// <summary>
        /// Banner face: a textured field with gold borders, a roundel, a solid disc and a vertical
        /// bar, plus fully transparent pixels that the cutout banner materials below discard at
        /// alpha 0.4.
        /// </summary>
        static Texture2D HallBannerTex(Color field, Color gold)
        {
            var t = new Texture2D(64, 128, TextureFormat.RGBA32, true);
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Bilinear;
            var px = new Color[64 * 128];
            for (int y = 0; y < 128; y++)
                for (int x = 0; x < 64; x++)
                {
                    float u = x / 63f, v = y / 127f;
                    var c = field * (0.9f + Mathf.PerlinNoise(x * 0.3f, y * 0.3f) * 0.2f);
                    // The gold border covers both sides and only the v < 0.04 end of the banner.
                    if (Mathf.Min(u, 1f - u) < 0.07f || v < 0.04f) c = gold;
                    // Roundel with a cross.
                    float cy = 0.42f;
                    // dy is stretched by 1.9 to offset the 1:2 texture aspect, so the roundel
                    // comes out close to circular on the banner quads.
                    float dx = (u - 0.5f) * 2f, dy = (v - cy) * 2f * 1.9f;
                    float r = Mathf.Sqrt(dx * dx + dy * dy);
                    if (r < 0.62f && r > 0.5f) c = gold;
                    else if (r < 0.30f) c = gold;
                    if (Mathf.Abs(dx) < 0.08f && Mathf.Abs(dy) < 0.85f) c = gold;
                    // Bottom points.
                    if (v > 0.9f && Mathf.Abs(u - 0.5f) * 2f < (1f - v) * 10f) c = new Color(0, 0, 0, 0);
                    px[y * 64 + x] = c;
                }
            t.SetPixels(px); t.Apply();
            return t;
        }

        /// <summary>
        /// Alpha-only mask for the moonlight shafts. The colour is white so the material tint
        /// decides the hue, and the texture has no mipmaps.
        /// </summary>
        static Texture2D HallShaftTex()
        {
            var t = new Texture2D(16, 64, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Bilinear;
            var px = new Color[16 * 64];
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 16; x++)
                {
                    float across = Mathf.Abs(x / 15f - 0.5f) * 2f;   // 0 middle, 1 edge
                    float up = y / 63f;                               // 0 low end
                    // Alpha falls off quadratically across the width and ramps up from 0 at the
                    // low end until up reaches about 0.714. It then fades to 0.45 at the top. For
                    // the centre column at up = 0.714: 1 × 1 × 0.607 × 0.9 ≈ 0.55. The edge
                    // columns are always 0.
                    float shape = Mathf.Clamp01(1f - across * across) * Mathf.Clamp01(up * 1.4f) * (1f - up * 0.55f);
                    px[y * 16 + x] = new Color(1, 1, 1, shape * 0.9f);
                }
            t.SetPixels(px); t.Apply();
            return t;
        }

        /// <summary>
        /// Standard-shader material with an optional texture tiled tu × tv. smooth sets the
        /// _Glossiness value and metallic is forced to 0, so callers that want metal must set it
        /// afterwards, as the brass does.
        /// </summary>
        static Material HallMat(Texture2D tex, Color col, float tu = 1f, float tv = 1f, float smooth = 0f)
        {
            var m = new Material(Shader.Find("Standard")) { color = col };
            if (tex != null) { m.mainTexture = tex; m.mainTextureScale = new Vector2(tu, tv); }
            m.SetFloat("_Glossiness", smooth);
            m.SetFloat("_Metallic", 0f);
            return m;
        }

        /// <summary>
        /// Places a collider-free quad under parent at local coordinates, scaled to size. The
        /// material is assigned as sharedMaterial, so every quad given the same material shares one
        /// instance.
        /// </summary>
        static GameObject HallQuad(Transform parent, Vector3 pos, Vector3 euler, Vector2 size, Material m)
        {
            var g = GameObject.CreatePrimitive(PrimitiveType.Quad);
            // Object.Destroy is deferred to the end of the frame, so the collider still exists
            // until then.
            UnityEngine.Object.Destroy(g.GetComponent<Collider>());
            g.transform.SetParent(parent, false);
            g.transform.localPosition = pos;
            g.transform.localEulerAngles = euler;
            g.transform.localScale = new Vector3(size.x, size.y, 1f);
            g.GetComponent<Renderer>().sharedMaterial = m;
            return g;
        }

        /// <summary>
        /// Lays out the whole hall in hallRoot's local space. The hall runs x −12.25…12.25 and z
        /// −15.25…30.25, and the door wall leaves a gap for the passage built by HallDoors.
        /// </summary>
        void HallBuild()
        {
            // The shared lists are emptied first so a rebuild does not keep entries from an
            // earlier build.
            pitFlames.Clear(); pitFlameRate.Clear(); pitBraziers.Clear(); pitFolk.Clear();
            pitFolkPos.Clear(); pitAssetFx.Clear(); hallCast.Clear(); hallModels.Clear();
            hallRoot = new GameObject("Jordan's council hall");
            hallRoot.transform.position = pitOrigin;
            var root = hallRoot.transform;

            // Materials.
            var stone = HallMat(ProceduralArt.Bricks(new Color(0.6f, 0.56f, 0.5f), 7), Color.white, 22f, 4.5f, 0.05f);
            var dressed = HallMat(ProceduralArt.Bricks(new Color(0.55f, 0.52f, 0.48f), 3), Color.white, 1.4f, 3f, 0.08f);
            var floor = HallMat(HallFloorTex(), Color.white, 8f, 15f, 0.28f);
            var wood = HallMat(null, new Color(0.30f, 0.18f, 0.09f), 1f, 1f, 0.30f);
            var darkWood = HallMat(null, new Color(0.14f, 0.09f, 0.06f), 1f, 1f, 0.20f);
            var brass = HallMat(null, new Color(0.8f, 0.62f, 0.2f), 1f, 1f, 0.55f); brass.SetFloat("_Metallic", 0.6f);
            var iron = HallMat(null, new Color(0.12f, 0.12f, 0.13f), 1f, 1f, 0.4f);

            // Floor and ceiling.
            pitStoneMat = dressed;
            PitBox(root, new Vector3(0f, -0.15f, 7.5f), new Vector3(24.5f, 0.3f, 46f), floor);
            PitBox(root, new Vector3(0f, 9.15f, 7.5f), new Vector3(24.5f, 0.3f, 46f), darkWood);
            // East/west walls and the far wall.
            PitBox(root, new Vector3(-12.25f, 4.5f, 7.5f), new Vector3(0.5f, 9f, 46f), stone);
            PitBox(root, new Vector3(12.25f, 4.5f, 7.5f), new Vector3(0.5f, 9f, 46f), stone);
            PitBox(root, new Vector3(0f, 4.5f, 30.25f), new Vector3(24.5f, 9f, 0.5f), stone);
            // Door wall either side of the doorway, and the lintel above it.
            PitBox(root, new Vector3(-7.5f, 4.5f, -15.25f), new Vector3(9f, 9f, 0.5f), stone);
            PitBox(root, new Vector3(7.5f, 4.5f, -15.25f), new Vector3(9f, 9f, 0.5f), stone);
            PitBox(root, new Vector3(0f, 7.2f, -15.25f), new Vector3(6f, 3.6f, 0.5f), stone);

            // The passage and its doors.
            HallDoors(root, dressed, darkWood, iron, brass);

            // Carpet, ceiling beams every four units across and three along, banners.
            HallQuad(root, new Vector3(0f, 0.015f, 2.5f), new Vector3(90f, 0f, 0f), new Vector2(3.6f, 36f), HallMat(HallCarpetTex(), Color.white, 1f, 14f, 0.1f));
            // Eleven cross beams at z −12, −8 … 28, crossed by three lengthwise beams at x −8, 0
            // and 8.
            for (int z = -12; z <= 28; z += 4)
                PitBox(root, new Vector3(0f, 8.5f, z), new Vector3(24f, 0.7f, 0.6f), darkWood);
            foreach (float x in new float[] { -8f, 0f, 8f })
                PitBox(root, new Vector3(x, 8.5f, 7.5f), new Vector3(0.6f, 0.7f, 45f), darkWood);
            var navy = new Color(0.12f, 0.22f, 0.62f);
            var gold = new Color(0.9f, 0.72f, 0.25f);
            // Standard shader set up for cutout from script. A _Mode of 1 alone does not change
            // rendering, so the RenderType tag, the _ALPHATEST_ON keyword and the 2450 alpha-test
            // queue are set as well. The transparent banner notches then clip at _Cutoff 0.4. All
            // eleven hall banners share this one material.
            var bannerMat = new Material(Shader.Find("Standard")) { mainTexture = HallBannerTex(navy, gold) };
            bannerMat.SetFloat("_Glossiness", 0.05f);
            bannerMat.SetFloat("_Mode", 1f);
            bannerMat.SetOverrideTag("RenderType", "TransparentCutout");
            bannerMat.EnableKeyword("_ALPHATEST_ON");
            bannerMat.SetFloat("_Cutoff", 0.4f);
            bannerMat.renderQueue = 2450;
            foreach (float side in new float[] { -1f, 1f })
                foreach (float z in new float[] { -6f, 4f, 14f, 24f })
                {
                    // Eight columns, four per side. Each banner hangs 0.9 toward the aisle from
                    // its column and 0.4 toward the door.
                    var col = new Vector3(side * 7.5f, 0f, z);
                    var g = PitCone(0.62f, 0.55f, 0.4f, 8.2f, 18, true, false, 3f);
                    PitObj("Column", root, g, dressed).transform.localPosition = col;
                    PitBox(root, col + Vector3.up * 0.2f, new Vector3(1.7f, 0.4f, 1.7f), dressed);
                    PitBox(root, col + Vector3.up * 8.4f, new Vector3(1.6f, 0.5f, 1.6f), dressed);
                    HallQuad(root, col + new Vector3(-side * 0.9f, 5.1f, -0.4f), Vector3.zero, new Vector2(1.6f, 4.8f), bannerMat);
                }
            // Large banners over the end walls.
            HallQuad(root, new Vector3(0f, 5.6f, 29.95f), Vector3.zero, new Vector2(4.4f, 8.2f), bannerMat);
            HallQuad(root, new Vector3(-9.4f, 4.6f, 29.95f), Vector3.zero, new Vector2(2.2f, 5.6f), bannerMat);
            HallQuad(root, new Vector3(9.4f, 4.6f, 29.95f), Vector3.zero, new Vector2(2.2f, 5.6f), bannerMat);

            // Night windows in the side walls.
            var glass = PitSprite(Texture2D.whiteTexture, new Color(0.1f, 0.15f, 0.34f, 1f), 2500);
            var shaftMat = PitSprite(HallShaftTex(), new Color(0.65f, 0.78f, 1f, 0.38f), 3050);
            foreach (float side in new float[] { -1f, 1f })
                foreach (float z in new float[] { -1f, 9f, 19f })
                {
                    // The inner face of the side wall is at ±12.0. Frame, glass and mullions step
                    // inward at 11.95, 11.86 and 11.80 so each layer stays visible in front of the
                    // one behind it.
                    PitBox(root, new Vector3(side * 11.95f, 5.2f, z), new Vector3(0.12f, 4.6f, 2.2f), darkWood);
                    // The quad is turned side × 90° about Y so its visible face points into the
                    // hall on both walls.
                    HallQuad(root, new Vector3(side * 11.86f, 5.2f, z), new Vector3(0f, side * 90f, 0f), new Vector2(1.7f, 4.2f), glass);
                    PitBox(root, new Vector3(side * 11.80f, 5.2f, z), new Vector3(0.10f, 4.2f, 0.09f), darkWood);
                    PitBox(root, new Vector3(side * 11.80f, 5.9f, z), new Vector3(0.10f, 0.09f, 1.7f), darkWood);
                    // A broad shaft of moonlight leaning inward over the floor.
                    var sh = HallQuad(root, new Vector3(side * 9.2f, 2.9f, z), new Vector3(0f, 0f, -side * 20f), new Vector2(2.4f, 7.5f), shaftMat);
                    sh.transform.localScale = new Vector3(2.4f, 7.5f, 1f);
                }

            // Torches down both sides.
            foreach (float side in new float[] { -1f, 1f })
                foreach (float z in new float[] { 4f, 14f, 24f })
                {
                    // Six torches at z 4, 14 and 24 on both walls. Each light sits 0.8 toward the
                    // aisle and 0.9 above the bracket.
                    var p = new Vector3(side * 11.55f, 3.4f, z);
                    PitBox(root, p, new Vector3(0.3f, 0.5f, 0.3f), iron);
                    HallFlame(root, p + Vector3.up * 0.3f, 1f);
                    var l = new GameObject("Torch light").AddComponent<Light>();
                    l.transform.SetParent(root, false);
                    l.transform.localPosition = p + new Vector3(-side * 0.8f, 0.9f, 0f);
                    l.type = UnityEngine.LightType.Point; l.range = 13f; l.intensity = 1.1f; l.color = new Color(1f, 0.62f, 0.32f);
                    pitBraziers.Add(l);
                }

            // Table: candles, and a map rolled open over it.
            PitBox(root, new Vector3(0f, 0.92f, 15f), new Vector3(6.6f, 0.18f, 2.5f), wood);
            foreach (float x in new float[] { -2.9f, 2.9f })
                foreach (float z in new float[] { 14f, 16f })
                    PitBox(root, new Vector3(x, 0.45f, z), new Vector3(0.3f, 0.9f, 0.3f), darkWood);
            var mapTex = HallMapTex();
            // The tabletop's upper surface is at 1.01 (0.92 + 0.09), so the map quad at 1.02 lies
            // just above it.
            HallQuad(root, new Vector3(0f, 1.02f, 15f), new Vector3(90f, 0f, 0f), new Vector2(5.8f, 2.1f), HallMat(mapTex, Color.white, 1f, 1f, 0.05f));
            // The candle sticks span y 1.02–1.22, resting on the map, and their flames use a 0.3
            // scale.
            foreach (var p in new[] { new Vector3(-1.5f, 1.12f, 15.4f), new Vector3(1.8f, 1.12f, 14.6f) })
            {
                PitBox(root, p, new Vector3(0.08f, 0.2f, 0.08f), wood);
                HallFlame(root, p + Vector3.up * 0.1f, 0.3f);
            }
            var tableLight = new GameObject("Table light").AddComponent<Light>();
            tableLight.transform.SetParent(root, false);
            tableLight.transform.localPosition = new Vector3(0f, 3.2f, 14f);
            tableLight.type = UnityEngine.LightType.Point; tableLight.range = 14f; tableLight.intensity = 1.5f; tableLight.color = new Color(1f, 0.78f, 0.5f);
            pitBraziers.Add(tableLight);

            // Steps and dais at the far end, with the throne on it.
            PitBox(root, new Vector3(0f, 0.15f, 20f), new Vector3(14f, 0.3f, 2f), dressed);
            PitBox(root, new Vector3(0f, 0.3f, 22f), new Vector3(13f, 0.6f, 2f), dressed);
            PitBox(root, new Vector3(0f, 0.45f, 26f), new Vector3(12f, 0.9f, 6f), dressed);
            // Throne and back.
            PitBox(root, new Vector3(0f, 1.2f, 27.6f), new Vector3(1.9f, 0.6f, 1.7f), wood);
            PitBox(root, new Vector3(0f, 3f, 28.5f), new Vector3(1.9f, 3.6f, 0.35f), wood);
            PitBox(root, new Vector3(0f, 4.95f, 28.5f), new Vector3(2.3f, 0.35f, 0.5f), brass);
            PitBox(root, new Vector3(-1.1f, 1.7f, 27.6f), new Vector3(0.3f, 0.9f, 1.7f), wood);
            PitBox(root, new Vector3(1.1f, 1.7f, 27.6f), new Vector3(0.3f, 0.9f, 1.7f), wood);
            // Braziers either side of the steps.
            foreach (float x in new float[] { -4.2f, 4.2f })
            {
                HallBrazier(root, new Vector3(x, 0.9f, 22.5f), 1.6f, dressed);
            }
            var hallFill = new GameObject("Hall fill").AddComponent<Light>();
            hallFill.transform.SetParent(root, false);
            hallFill.transform.localPosition = new Vector3(0f, 7.5f, 2f);
            hallFill.type = UnityEngine.LightType.Point; hallFill.range = 21f; hallFill.intensity = 0.8f; hallFill.color = new Color(0.55f, 0.65f, 1f);

            // These RenderSettings are global, so they apply to the whole scene while the hall is
            // shown. With exponential fog of density 0.012, something 30 units away keeps about
            // e^−0.36 ≈ 70% of its colour.
            RenderSettings.ambientMode = AmbientMode.Flat;
            RenderSettings.ambientLight = new Color(0.26f, 0.23f, 0.22f);
            RenderSettings.fog = true;
            RenderSettings.fogMode = FogMode.Exponential;
            RenderSettings.fogDensity = 0.012f;
            RenderSettings.fogColor = new Color(0.07f, 0.06f, 0.06f);
            cam.backgroundColor = new Color(0.03f, 0.03f, 0.04f);

            // People are placed last, after all geometry and lights exist.
            HallPeople(root);
        }

        /// <summary>
        /// Builds the entrance passage outside the door wall, its torches and banners, and the two
        /// hinged door leaves. The stone parameter is used for the pillars and lintel, and gold for
        /// the knockers.
        /// </summary>
        void HallDoors(Transform root, Material stone, Material darkWood, Material iron, Material gold)
        {
            var granite = HallMat(ProceduralArt.Bricks(new Color(0.5f, 0.47f, 0.43f), 5), Color.white, 6f, 4.5f, 0.05f);
            // Threshold landing in the passage.
            PitBox(root, new Vector3(0f, -0.15f, -20.6f), new Vector3(8.5f, 0.3f, 11.2f), HallMat(HallFloorTex(), new Color(0.8f, 0.8f, 0.8f), 3f, 4f, 0.2f));
            PitBox(root, new Vector3(0f, 9.15f, -20.6f), new Vector3(8.5f, 0.3f, 11.2f), darkWood);
            PitBox(root, new Vector3(-4.25f, 4.5f, -20.6f), new Vector3(0.5f, 9f, 11.2f), granite);
            PitBox(root, new Vector3(4.25f, 4.5f, -20.6f), new Vector3(0.5f, 9f, 11.2f), granite);
            PitBox(root, new Vector3(0f, 4.5f, -26.25f), new Vector3(9f, 9f, 0.5f), granite);
            // Passage pillars and torches.
            foreach (float x in new float[] { -3.25f, 3.25f })
                PitBox(root, new Vector3(x, 2.7f, -15.1f), new Vector3(0.5f, 5.4f, 0.7f), stone);
            PitBox(root, new Vector3(0f, 5.65f, -15.1f), new Vector3(7f, 0.5f, 0.7f), stone);
            // Four passage torches. Each light is offset 0.8 toward the centre line and added to
            // pitBraziers together with the fill light below.
            foreach (float z in new float[] { -18.5f, -22.5f })
                foreach (float side in new float[] { -1f, 1f })
                {
                    var p = new Vector3(side * 3.85f, 3.2f, z);
                    PitBox(root, p, new Vector3(0.3f, 0.5f, 0.3f), iron);
                    HallFlame(root, p + Vector3.up * 0.3f, 1f);
                    var l = new GameObject("Passage light").AddComponent<Light>();
                    l.transform.SetParent(root, false);
                    l.transform.localPosition = p + new Vector3(-side * 0.8f, 0.9f, 0f);
                    l.type = UnityEngine.LightType.Point; l.range = 12f; l.intensity = 1.7f; l.color = new Color(1f, 0.62f, 0.32f);
                    pitBraziers.Add(l);
                }
            var pl = new GameObject("Passage fill").AddComponent<Light>();
            pl.transform.SetParent(root, false);
            pl.transform.localPosition = new Vector3(0f, 4.5f, -19f);
            pl.type = UnityEngine.LightType.Point; pl.range = 13f; pl.intensity = 0.9f; pl.color = new Color(1f, 0.8f, 0.55f);
            pitBraziers.Add(pl);
            // Banners either side.
            foreach (float side in new float[] { -1f, 1f })
            {
                // A separate cutout banner material is built for each side, with the same settings
                // as the hall's shared banner material.
                var bm = new Material(Shader.Find("Standard")) { mainTexture = HallBannerTex(new Color(0.12f, 0.22f, 0.62f), new Color(0.9f, 0.72f, 0.25f)) };
                bm.SetFloat("_Glossiness", 0.05f);
                bm.SetFloat("_Mode", 1f);
                bm.SetOverrideTag("RenderType", "TransparentCutout");
                bm.EnableKeyword("_ALPHATEST_ON");
                bm.SetFloat("_Cutoff", 0.4f);
                bm.renderQueue = 2450;
                // Turned side × 90° so each banner faces the middle of the passage from just in
                // front of its wall.
                HallQuad(root, new Vector3(side * 3.95f, 4.6f, -20.5f), new Vector3(0f, side * 90f, 0f), new Vector2(1.5f, 4.4f), bm);
            }

            // The doors: each a leaf of planks with iron bands. The leaf's origin is its hinge
            // at the outer edge, and each leaf sits on its own side. A knocker plate on each.
            foreach (float side in new float[] { -1f, 1f })
            {
                var leaf = new GameObject(side < 0f ? "Door L" : "Door R");
                leaf.transform.SetParent(root, false);
                // The leaf origin is the hinge at x = ±3. The planks are centred 1.5 toward the
                // middle, so the two 3-wide leaves meet at x = 0.
                leaf.transform.localPosition = new Vector3(side * 3f, 0f, -15.2f);
                PitBox(leaf.transform, new Vector3(-side * 1.5f, 2.7f, 0f), new Vector3(3f, 5.4f, 0.22f), darkWood);
                foreach (float y in new float[] { 0.7f, 2.7f, 4.7f })
                    PitBox(leaf.transform, new Vector3(-side * 1.5f, y, -0.04f), new Vector3(2.9f, 0.22f, 0.3f), iron);
                for (int i = 0; i < 4; i++)
                    PitBox(leaf.transform, new Vector3(-side * (0.4f + i * 0.7f), 2.7f, -0.12f), new Vector3(0.07f, 5.4f, 0.1f), iron);
                // Knocker plate.
                var head = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                UnityEngine.Object.Destroy(head.GetComponent<Collider>());
                head.transform.SetParent(leaf.transform, false);
                head.transform.localPosition = new Vector3(-side * 2.6f, 2.3f, -0.2f);
                // Turning the cylinder 90° about X points its flat face along z. A Y scale of 0.04
                // on the 2-unit default cylinder gives a plate 0.08 thick.
                head.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
                head.transform.localScale = new Vector3(0.45f, 0.04f, 0.45f);
                head.GetComponent<Renderer>().sharedMaterial = gold;
                if (side < 0f) hallDoorL = leaf.transform; else hallDoorR = leaf.transform;
            }
        }

        /// <summary>
        /// Rotates both leaves about their hinges by 100° × openness, with nothing clamped. For
        /// openness 1 the left leaf's free edge, at (1.5, 0, 0) from its hinge, moves to about
        /// (−0.26, 0, 1.48). Both leaves swing into the hall, slightly past square. Calls made
        /// before HallDoors has run do nothing.
        /// </summary>
        void HallDoorAngle(float openness)
        {
            if (hallDoorL != null) hallDoorL.localRotation = Quaternion.Euler(0f, -100f * openness, 0f);
            if (hallDoorR != null) hallDoorR.localRotation = Quaternion.Euler(0f, 100f * openness, 0f);
        }

        /// <summary>
        /// Adds a flame emitter through PitEmitter. s scales the size-related arguments: 1 for
        /// torches, 0.3 for candles, 2.4 for braziers.
        /// </summary>
        void HallFlame(Transform parent, Vector3 pos, float s)
        {
            // Radius 0.06s, angle 5, rotate -90 x.
            var shape = PitEmitter(parent, pos, 0.06f * s, 34f, new Vector2(0.26f, 0.5f) * s, new Vector2(0.4f, 0.75f), 1.1f * s,
                PitGrad(new Color(1f, 0.95f, 0.6f), new Color(1f, 0.5f, 0.1f), new Color(0.5f, 0.08f, 0.02f), 0.9f), -0.02f, false).shape;
            // The shape module is a struct handle, so assigning through the local copy still
            // changes the emitter's system. A cone emits along its local +Z, so the −90° X
            // rotation points the flame upward.
            shape.shapeType = ParticleSystemShapeType.Cone; shape.angle = 5f; shape.radius = 0.06f * s;
            shape.rotation = new Vector3(-90f, 0f, 0f);
        }

        /// <summary>Free-standing brazier: a stone pedestal with a bowl, flame and light.</summary>
        void HallBrazier(Transform root, Vector3 p, float height, Material stone)
        {
            // The pedestal is centred at half its height, so its base sits at p and its top at p +
            // height.
            PitBox(root, p + Vector3.up * height * 0.5f, new Vector3(0.75f, height, 0.75f), stone);
            var bowl = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            UnityEngine.Object.Destroy(bowl.GetComponent<Collider>());
            bowl.transform.SetParent(root, false);
            // The default cylinder is 2 units tall, so a Y scale of 0.14 makes the bowl 0.28
            // thick, spanning height − 0.02 to height + 0.26. The flame starts at height + 0.25,
            // near the bowl's rim.
            bowl.transform.localPosition = p + Vector3.up * (height + 0.12f);
            bowl.transform.localScale = new Vector3(1.2f, 0.14f, 1.2f);
            bowl.GetComponent<Renderer>().sharedMaterial = stone;
            HallFlame(root, p + Vector3.up * (height + 0.25f), 2.4f);
            var l = new GameObject("Brazier light").AddComponent<Light>();
            l.transform.SetParent(root, false);
            // The light sits 1.3 above the pedestal and, like the torches, is added to
            // pitBraziers.
            l.transform.localPosition = p + Vector3.up * (height + 1.3f);
            l.type = UnityEngine.LightType.Point; l.range = 15f; l.intensity = 1.5f; l.color = new Color(1f, 0.6f, 0.3f);
            pitBraziers.Add(l);
        }
    }
}
