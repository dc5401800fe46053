/*
 * Builds the scenery for three particular maps (a court, an isle and a sunken floor) from
 * primitives, lights and particle streams, and sets up the sky and sun for any map. The builders
 * share helpers: Prim for collider-free primitives, Lit for colour-keyed shared materials, and
 * Hash for repeatable per-cell choices. SkyAndSun takes one of two paths. If Skies provides an
 * authored sky, it builds a rig that follows the camera, with tinted hills and the sky's own sun.
 * Otherwise it paints a gradient dome and adds seeded clouds, Horizon hills and a fixed sun.
 * Render queues 1000, 1001 and 1002 order the dome, then the hills, then the clouds.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace DragonWars
{
    /// <summary>Decoration and atmosphere, made of Unity's own primitives: shaded materials, torchlight,
    /// glows, the sky and the sun.</summary>
    public static partial class Scenery
    {
        static void Court84(Transform p, MapData m)
        {
            // The Second Court: up to six greenish braziers around the throne, then skeleton
            // courtiers turned to face it.
            var rim = OpenAround(m, 5, 9, 3, false);
            // Records the cells that got a brazier, so the courtier pass below never puts a figure
            // on the same cell.
            var four = new HashSet<Vector2Int>();
            int b = 0;
            foreach (var c in rim)
            {
                if (b >= 6) break;
                // The first three rim cells always take a brazier; after that, only cells whose
                // x+y is even qualify, which spreads the remaining three around the rim.
                if ((c.x + c.y) % 2 != 0 && b >= 3) continue;
                four.Add(c);
                var at = CornerPos(c.x, c.y, b, 0.7f);
                Brazier(p, at, new Color(0.45f, 1f, 0.6f, 0.95f), new Color(0.35f, 1f, 0.55f), 1.4f);
                Stream(p, at + Vector3.up * 1.5f, new Color(0.5f, 1f, 0.7f, 0.6f), 8f,
                    new Vector2(0.15f, 0.35f), new Vector2(2.5f, 4f), 0.35f, 0.15f, 0f);
                b++;
            }
            int done = 0;
            foreach (var c in rim)
            {
                if (done >= 5) break;
                // (3x+5y) is divisible by 3 exactly when y is, so only cells on rows 0, 3, 6 and
                // so on get a courtier; (4,6) qualifies, (4,7) does not.
                if ((c.x * 3 + c.y * 5) % 3 != 0 || four.Contains(c)) continue;
                // Successive courtiers take corners 2, 3, 0, 1, 2, so neighbours stand in
                // different corners of their cells.
                int corner = (done + 2) % 4;
                var at = CornerPos(c.x, c.y, corner, 0.6f);
                var root = new GameObject("Courtier").transform;
                root.SetParent(p, false);
                root.position = at;
                Vector3 toThrone = DungeonBuilder.CellCenter(5, 9);
                // Atan2(dx, dz) gives the yaw about Y measured from +z; a throne lying straight
                // along +x from the figure gives 90 degrees.
                float yaw = Mathf.Atan2(toThrone.x - at.x, toThrone.z - at.z) * Mathf.Rad2Deg;
                if (StoneStatue.Make(root, Vector3.zero, yaw,
                        new[] { "DungeonSkeleton", "Skeleton_01", "skeleton_01" }, Vector3.one, false) == null)
                {
                    // When no skeleton model loads, the empty root is removed and done stays the
                    // same, so the next candidate cell gets the same corner.
                    UnityEngine.Object.Destroy(root.gameObject);
                    continue;
                }
                root.gameObject.AddComponent<CourtierGrowl>();
                done++;
            }
        }

        static void Isle88(Transform p, MapData m)
        {
            // The Isle: sprays of hot embers and smoke, a flickering glow, and a chained figure.
            foreach (var c in new[] { new Vector2Int(4, 14), new Vector2Int(6, 14), new Vector2Int(5, 13),
                                      new Vector2Int(5, 15), new Vector2Int(4, 15), new Vector2Int(6, 15) })
            {
                var at = DungeonBuilder.CellCenter(c.x, c.y);
                Stream(p, at + new Vector3(0f, 0.1f, 0f), new Color(1f, 0.55f, 0.2f, 0.9f), 10f,
                    new Vector2(0.04f, 0.1f), new Vector2(2.5f, 4.5f), 0.6f, 0.7f, 0.3f);
                Stream(p, at + new Vector3(0f, 0.05f, 0f), new Color(0.8f, 0.8f, 0.85f, 0.35f), 4f,
                    new Vector2(0.5f, 1f), new Vector2(3f, 5f), 0.3f, 0.6f, 0f);
            }
            Vector3 mid = DungeonBuilder.CellCenter(5, 14);
            var glow = new GameObject("Isle glow").AddComponent<Light>();
            glow.transform.SetParent(p, false);
            glow.transform.position = mid + new Vector3(0f, 0.6f, 0f);
            glow.type = LightType.Point; glow.range = 9f; glow.intensity = 2f;
            glow.color = new Color(1f, 0.38f, 0.14f);
            glow.gameObject.AddComponent<Flicker>().light = glow;

            // The chained figure, a model if one is available and a stand-in otherwise.
            Vector3 at2 = mid + new Vector3(0.55f, 0f, 0f);
            // PersonModel is tried first; Person builds the figure only when it returns null.
            var shade = PersonModel(p, at2, -90f, 3, Role.Peasant, "slave woman", "NPC_Character_female_03")
                     ?? Person(p, at2, -90f, 3, Role.Peasant, "slave woman");
            if (shade != null)
            {
                shade.name = "Irkalla";
                // Passing true also searches inactive children, so the flag is set even if the
                // Folk component starts disabled.
                var folk = shade.GetComponentInChildren<Folk>(true);
                if (folk != null) folk.chained = true;
            }
            var iron = Lit(new Color(0.16f, 0.16f, 0.18f), 0.5f);

            // A chain post with two chains ending in cuffs, and a shackle at the feet.
            var hub = at2 + new Vector3(0.55f, 0f, 0f);
            // A Unity cylinder is two units tall, so a y scale of 0.9 centred at 0.9 makes a post
            // 1.8 high that stands on the floor.
            Prim(PrimitiveType.Cylinder, p, hub + new Vector3(0f, 0.9f, 0f),
                new Vector3(0.22f, 0.9f, 0.22f), Lit(new Color(0.07f, 0.06f, 0.07f), 0.2f), "Chain post");
            for (int side = -1; side <= 1; side += 2)
            {
                var from = hub + new Vector3(0f, 1.5f, 0.1f * side);
                var to = at2 + new Vector3(0.05f, 1f, 0.3f * side);
                const int links = 7;
                // l runs from 0 to links inclusive, giving eight spheres per chain; the sine sag
                // is zero at both ends and largest mid-chain (about 0.078 at l=3 or 4), and
                // alternate links turn 90 degrees about z.
                for (int l = 0; l <= links; l++)
                    Prim(PrimitiveType.Sphere, p,
                        Vector3.Lerp(from, to, (float)l / links) + Vector3.down * Mathf.Sin((float)l / links * Mathf.PI) * 0.08f,
                        new Vector3(0.07f, 0.04f, 0.07f), iron, "Chain link").transform.localRotation = Quaternion.Euler(0f, 0f, l % 2 * 90f);
                Prim(PrimitiveType.Cylinder, p, to, new Vector3(0.1f, 0.025f, 0.1f), iron, "Cuff");
            }
            Prim(PrimitiveType.Cylinder, p, at2 + new Vector3(0.08f, 0.05f, 0f),
                new Vector3(0.5f, 0.02f, 0.5f), iron, "Ankle shackle");

            // A warm lamp on the figure.
            var keep = new GameObject("Irkalla light").AddComponent<Light>();
            keep.transform.SetParent(p, false);
            // The two offsets sum to (-0.45, 1.8, 0) from mid, one unit past the figure at +0.55
            // and 1.8 above the floor.
            keep.transform.position = mid + new Vector3(0.55f, 1f, 0f) + new Vector3(-1f, 0.8f, 0f);
            keep.type = LightType.Point; keep.range = 5f; keep.intensity = 1.2f;
            keep.color = new Color(1f, 0.6f, 0.4f);

            // A ring of rusted spikes around the isle, each leaning a little.
            var rust = Lit(new Color(0.08f, 0.07f, 0.08f), 0.25f);
            for (int i = 0; i < 9; i++)
            {
                float ang = i / 9f * Mathf.PI * 2f;
                // Even spikes stand at radius 2.2 and odd ones at 2.5, and each step of i turns 40
                // degrees.
                float r = 2.2f + i % 2 * 0.3f;
                // (i*37)%5 gives heights 0.7, 1.06, 1.42 and 0.88 for i = 0 to 3; a capsule
                // centred at h*0.5 with y scale h runs from 0.5h below the floor to 1.5h above it.
                var h = 0.7f + (i * 37 % 5) * 0.18f;
                var s = Prim(PrimitiveType.Capsule, p,
                    mid + new Vector3(Mathf.Cos(ang) * r, h * 0.5f, Mathf.Sin(ang) * r),
                    new Vector3(0.25f, h, 0.25f), rust, "Spike");
                // The tilt uses unseeded UnityEngine.Random, so spikes lean differently on each
                // build, unlike the hash-driven placements.
                s.transform.localRotation = Quaternion.Euler(UnityEngine.Random.Range(-10f, 10f), 0f,
                    UnityEngine.Random.Range(-10f, 10f));
            }
        }

        static void Sunken92(Transform p, MapData m)
        {
            // Bright teal spray over some of the plain floor.
            int lit = 0;
            for (int y = 0; y < m.height; y++)
                for (int x = 0; x < m.width; x++)
                {
                    if (!PlainOpen(m, x, y)) continue;
                    // The hash is fixed for a given cell and salt, so the same cells get spray and
                    // light on every build.
                    var h = Hash(x, y, SunkenMap);
                    if (h % 3 == 0)
                        Stream(p, CornerPos(x, y, h % 4, 0.5f) + Vector3.up * 0.05f,
                            new Color(0.75f, 0.95f, 1f, 0.8f), 7f,
                            new Vector2(0.06f, 0.16f), new Vector2(3f, 5f), 0.45f, 0.25f, 0.4f);
                    // A few underglow pools for atmosphere, at most twelve.
                    if (h % 7 == 0 && lit < 12)
                    {
                        // Cells are visited row by row, so the first twelve cells whose hash is a
                        // multiple of 7 get the lights; a hash divisible by 21 gives a cell both
                        // spray and light.
                        var lgt = new GameObject("Teal light").AddComponent<Light>();
                        lgt.transform.SetParent(p, false);
                        lgt.transform.position = DungeonBuilder.CellCenter(x, y) + Vector3.up * 1.6f;
                        lgt.type = LightType.Point; lgt.range = 9f; lgt.intensity = 1.8f;
                        lgt.color = new Color(0.3f, 0.85f, 0.9f);
                        lgt.gameObject.AddComponent<Tide>().light = lgt;
                        lgt.gameObject.AddComponent<NearOnly>();
                        lit++;
                    }
                }
        }

        static int Hash(int x, int y, int salt)
        {
            // Each product binds before ^, and int multiplication wraps on overflow in the default
            // unchecked context.
            int h = x * 73856093 ^ y * 19349663 ^ salt * 83492791;
            h = (h ^ (h >> 13)) * 1274126177;
            // The mask clears the sign bit, so the result is never negative and callers can take %
            // directly.
            return (h ^ (h >> 16)) & 0x7fffffff;
        }
        /// <summary>
        /// Gives 0 to 0.999 in steps of 0.001; a hash of 123456 gives 456/1000 = 0.456.
        /// </summary>
        static float Rand01(int x, int y, int salt) => Hash(x, y, salt) % 1000 / 1000f;

        /// <summary>A shaded material keeps walls and stone from reading as flat paint. Materials are
        /// shared per colour and gloss.</summary>
        public static Material Lit(Color c, float gloss = 0.1f)
        {
            // The key is built after this substitution, so the cache is keyed on the colour
            // actually used.
            if (Grim) c = Drab(c);
            // Red, green and blue rounded to 0..255 fill their own byte fields, and gloss is
            // rounded to hundredths at bit 8; gloss 0.25 stores 25 there.
            long key = (long)Mathf.RoundToInt(c.r * 255) << 40 | (long)Mathf.RoundToInt(c.g * 255) << 32
                     | (long)Mathf.RoundToInt(c.b * 255) << 24 | (long)Mathf.RoundToInt(gloss * 100) << 8;
            // A cached material that has been destroyed compares equal to null under Unity's
            // overload, so it is rebuilt and the entry replaced.
            if (litCache.TryGetValue(key, out var hit) && hit != null) return hit;
            var m = LitUnique(c, gloss);
            litCache[key] = m;
            return m;
        }

        /// <summary>A shaded material of one's own — for a face that flickers, or a wall that must not
        /// share a colour.</summary>
        public static Material LitUnique(Color c, float gloss = 0.1f)
        {
            // The shader is looked up once and then reused; Standard is preferred and the legacy
            // diffuse shader is the fallback.
            if (litShader == null) litShader = Shader.Find("Standard") ?? Shader.Find("Legacy Shaders/Diffuse");
            var m = new Material(litShader) { color = c };
            // Only Standard has _Glossiness, so the legacy fallback ignores gloss.
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", gloss);
            return m;
        }

        /// <summary>Statically batches everything under parent at the end of build, so many primitive
        /// faces collapse into a handful of draws.</summary>
        public static void Combine(Transform parent)
        {
            // A failure here only logs a warning, and the build goes on unbatched.
            try { StaticBatchingUtility.Combine(parent.gameObject); }
            catch (Exception e) { Debug.LogWarning("Static batching skipped for " + parent.name + ": " + e.Message); }
        }

        static GameObject Prim(PrimitiveType t, Transform parent, Vector3 pos, Vector3 scale, Material mat,
                               string name = null)
        {
            var g = GameObject.CreatePrimitive(t);
            // Destroy takes effect at the end of the frame, so the collider still exists until
            // then.
            UnityEngine.Object.Destroy(g.GetComponent<Collider>());
            if (name != null) g.name = name;
            g.transform.SetParent(parent, false);
            g.transform.localPosition = pos;
            g.transform.localScale = scale;
            // Assigning sharedMaterial uses the given material directly instead of making a
            // per-object copy, which keeps Lit's sharing intact.
            g.GetComponent<Renderer>().sharedMaterial = mat;
            return g;
        }

        // ------------------------------------------------------------------ Sky and sun

        /// <summary>Either the map's authored sky, or a gradient dome that travels with the camera,
        /// slow clouds, distant hills and a sun.</summary>
        public static void SkyAndSun(GameObject root, DungeonBuilder.Look look, int mapId)
        {
            var cam = Camera.main;
            if (cam == null) return;

            // era is the program's first sky; the authored path is taken when it can be mixed, or
            // at least loaded on its own.
            var program = Skies.ProgramFor(look, mapId);
            var era = program != null ? program.First : null;
            bool mixable = Skies.Available(era);
            if (era != null && (mixable || Skies.Load(era) != null))
            {
                // An authored sky: a rig that follows the camera, hills tinted from the sky's horizon,
                // and the sun the sky defines.
                var rig = new GameObject("SkyRig");
                rig.transform.SetParent(root.transform, false);
                rig.transform.localScale = Vector3.one * 140f;
                rig.AddComponent<SkyFollow>().target = cam.transform;
                // The horizon colour is pulled halfway toward a dark slate; Horizon returns the
                // hills' material so the director can retint it later.
                var hills = Horizon(rig.transform, Color.Lerp(mixable ? era.ShownHorizon : era.horizon,
                    new Color(0.18f, 0.24f, 0.28f), 0.5f), mapId);
                var eraSun = new GameObject("Sun").AddComponent<Light>();
                eraSun.transform.SetParent(root.transform, false);
                eraSun.type = LightType.Directional;
                eraSun.transform.rotation = Quaternion.Euler(era.sunElevation, era.sunYaw, 0f);
                eraSun.color = era.sunColor;
                eraSun.intensity = era.sunIntensity;
                eraSun.shadows = LightShadows.Soft; eraSun.shadowStrength = 0.65f;
                // A mixable program hands the sun, hills material and camera to SkyDirector; a
                // single loaded sky gets SkySpin instead.
                if (mixable)
                {
                    rig.AddComponent<SkyDirector>().Init(program, eraSun, hills, cam);
                    return;
                }
                rig.AddComponent<SkySpin>();
                return;
            }

            Color top, mid, hill;
            switch (look)
            {
                case DungeonBuilder.Look.Wilds:
                    top = new Color(0.32f, 0.5f, 0.8f); mid = new Color(0.72f, 0.82f, 0.86f); hill = new Color(0.5f, 0.62f, 0.55f); break;
                case DungeonBuilder.Look.Ruins:
                    if (mapId == 84)
                    {   // a cold, dim sky over the court
                        top = new Color(0.14f, 0.16f, 0.26f); mid = new Color(0.42f, 0.42f, 0.5f); hill = new Color(0.28f, 0.3f, 0.36f);
                    }
                    else { top = new Color(0.4f, 0.5f, 0.68f); mid = new Color(0.82f, 0.8f, 0.76f); hill = new Color(0.55f, 0.55f, 0.56f); }
                    break;
                case DungeonBuilder.Look.Bridge:
                    top = new Color(0.28f, 0.52f, 0.88f); mid = new Color(0.78f, 0.86f, 0.94f); hill = new Color(0.62f, 0.74f, 0.86f);
                    break;
                default:
                    if (mapId == 71)
                    {
                        top = new Color(0.36f, 0.34f, 0.36f); mid = new Color(0.62f, 0.5f, 0.4f); hill = new Color(0.4f, 0.36f, 0.33f);
                    }
                    else { top = new Color(0.3f, 0.5f, 0.82f); mid = new Color(0.9f, 0.84f, 0.72f); hill = new Color(0.66f, 0.62f, 0.55f); }
                    break;
            }

            // The fallback dome: a four-column gradient from the hills up to the top colour.
            var skyTex = new Texture2D(4, 128, TextureFormat.RGBA32, false);
            skyTex.wrapMode = TextureWrapMode.Clamp; skyTex.filterMode = FilterMode.Bilinear;
            var sky = skyTex;
            var rng = new System.Random(mapId);
            for (int y = 0; y < 128; y++)
            {
                float t = y / 127f;
                // Below t=0.5 the colour is simply hill; from 0.5 to 0.62 it blends to mid, and
                // above that it eases toward top with a 0.7 power that rises fastest just past
                // 0.62; at y=100, t=0.787 gives 0.44^0.7 ≈ 0.56 of the way to top.
                Color c = t < 0.5f ? Color.Lerp(hill, hill, 0f) : t < 0.62f ? Color.Lerp(hill, mid, (t - 0.5f) / 0.12f) : Color.Lerp(mid, top, Mathf.Pow((t - 0.62f) / 0.38f, 0.7f));
                for (int x = 0; x < 4; x++) sky.SetPixel(x, y, c);
            }
            sky.Apply();
            var skyMat = new Material(Shader.Find("Sprites/Default")) { mainTexture = sky };
            // The hills use queue 1001 and the clouds 1002, so they draw over the dome in that
            // order.
            skyMat.renderQueue = 1000; // background — drawn before any ground

            // The Unity sphere has radius 0.5, so at scale 140 the dome's radius is 70;
            // Sprites/Default renders both faces, so it shows from inside.
            var dome = Prim(PrimitiveType.Sphere, root.transform, Vector3.zero, Vector3.one * 140f, skyMat, "Sky");
            dome.AddComponent<SkyFollow>().target = cam.transform;

            // Clouds: quads with a puff texture.
            Material cm = new Material(Shader.Find("Sprites/Default"))
            { mainTexture = CloudTexture(), color = new Color(1f, 1f, 1f, look == DungeonBuilder.Look.Wilds ? 0.25f : 0.8f) };
            cm.renderQueue = 1002;
            for (int i = 0; i < 9; i++)
            {
                var cloud = Prim(PrimitiveType.Quad, dome.transform, Vector3.zero, Vector3.one, cm, "Cloud");
                // rng is seeded with mapId, so each map keeps the same cloud layout between
                // builds.
                float yaw = i * 40f + rng.Next(0, 30);
                // The negative pitch raises the direction between 18 and 57 degrees above the
                // horizon, and yaw steps 40 degrees plus up to 29.
                Vector3 dir = Quaternion.Euler(0f, yaw, 0f) * Quaternion.Euler(-(18f + rng.Next(0, 40)), 0f, 0f) * Vector3.forward;
                // Radius 0.46 keeps the clouds inside the hills at 0.47 and the dome at 0.5, in
                // the dome's unit space.
                cloud.transform.localPosition = dir * 0.46f;
                cloud.transform.localRotation = Quaternion.LookRotation(-dir);
                cloud.transform.localScale = new Vector3(0.28f, 0.1f, 1f);
            }

            // A silhouette of hills in the far distance, tinted to the mood of the place.
            if (look != DungeonBuilder.Look.Wilds || mapId == 71)
                Horizon(dome.transform, look == DungeonBuilder.Look.Bridge
                    ? new Color(0.45f, 0.58f, 0.72f)
                    : look == DungeonBuilder.Look.Wilds ? new Color(0.38f, 0.5f, 0.55f) : new Color(0.5f, 0.45f, 0.45f), mapId);

            var sun = new GameObject("Sun").AddComponent<Light>();
            sun.transform.SetParent(root.transform, false);
            sun.type = LightType.Directional;
            // Map 71 gets a low, warm sun at 28 degrees; every other map gets a pale one at 48
            // degrees.
            sun.transform.rotation = Quaternion.Euler(mapId == 71 ? 28f : 48f, -35f, 0f);
            sun.color = mapId == 71 ? new Color(1f, 0.7f, 0.5f) : new Color(1f, 0.95f, 0.82f);
            // Wilds maps other than 71 get a dim sun of 0.3.
            sun.intensity = look == DungeonBuilder.Look.Wilds && mapId != 71 ? 0.3f : 0.82f;
            sun.shadows = LightShadows.Soft; sun.shadowStrength = 0.65f;
        }

        static Material Horizon(Transform sky, Color color, int seed)
        {
            const int segs = 96;
            const float r = 0.47f; // just inside the dome
            var verts = new List<Vector3>();
            var cols = new List<Color>();
            var tris = new List<int>();
            // i runs to segs inclusive, so the ring has 97 columns and 194 vertices, and the last
            // column repeats the first angle to close it.
            for (int i = 0; i <= segs; i++)
            {
                float a = i / (float)segs * Mathf.PI * 2f;
                // Two octaves: broad ranges and hills, softened so it reads as hazy distance.
                float n = Mathf.PerlinNoise(Mathf.Cos(a) * 2f + seed, Mathf.Sin(a) * 2f) * 0.8f
                        + Mathf.PerlinNoise(Mathf.Cos(a) * 9f, Mathf.Sin(a) * 9f + seed) * 0.2f;
                // Noise is sampled on a circle, so the ridge at 0 and 2π matches with no seam; the
                // seed shifts both octaves so maps differ. With n from 0 to about 1, the top runs
                // from about 0.015 to 0.215, roughly 2 to 30 world units under a parent scaled
                // 140.
                float h = 0.015f + Mathf.Pow(n, 1.6f) * 0.2f;
                var dir = new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a));
                // Each column's base dips just below the dome's equator so the hills leave no gap
                // at the horizon line.
                verts.Add(dir * r + Vector3.down * 0.01f);
                cols.Add(new Color(1f, 1f, 1f, 0.9f));
                verts.Add(dir * r + Vector3.up * h);
                cols.Add(new Color(1f, 1f, 1f, 0.9f));
                if (i < segs)
                {
                    // Columns are vertex pairs (bottom o, top o+1), and each segment joins two
                    // neighbouring columns with two triangles.
                    int o = i * 2;
                    tris.Add(o); tris.Add(o + 1); tris.Add(o + 2);
                    tris.Add(o + 1); tris.Add(o + 3); tris.Add(o + 2);
                }
            }
            var mesh = new Mesh();
            mesh.SetVertices(verts); mesh.SetColors(cols); mesh.SetTriangles(tris, 0);
            var go = new GameObject("Hills");
            go.transform.SetParent(sky, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var m = new Material(Shader.Find("Sprites/Default")) { color = color };
            m.renderQueue = 1001;
            go.AddComponent<MeshRenderer>().sharedMaterial = m;
            // All vertices carry white at 0.9 alpha, so this material's colour alone sets the
            // hills' tint.
            return m;
        }

        static Texture2D CloudTexture()
        {
            // The texture is built once and shared by every later sky.
            if (cloudTex != null) return cloudTex;
            cloudTex = new Texture2D(128, 48, TextureFormat.RGBA32, false);
            cloudTex.wrapMode = TextureWrapMode.Clamp; cloudTex.filterMode = FilterMode.Bilinear;
            for (int y = 0; y < 48; y++)
                for (int x = 0; x < 128; x++)
                {
                    float dx = (x - 64) / 64f, dy = (y - 24) / 24f;
                    float n = Mathf.PerlinNoise(x * 0.09f + 3f, y * 0.14f + 7f) * 0.7f
                            + Mathf.PerlinNoise(x * 0.25f, y * 0.3f) * 0.3f;
                    // An ellipse mask, flatter vertically, fades to 0 at the edges, and noise
                    // below 0.38 is cut; at the centre with n=0.5 the alpha is 0.36, and a corner
                    // pixel gets 0.
                    float a = Mathf.Clamp01((1f - (dx * dx + dy * dy * 1.6f)) * 1.6f) * Mathf.Clamp01((n - 0.38f) * 3f);
                    cloudTex.SetPixel(x, y, new Color(1f, 1f, 1f, a));
                }
            cloudTex.Apply();
            return cloudTex;
        }
    }
}
