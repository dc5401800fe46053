/*
 * Builds and animates a glowing crack in the rock on map 99. CrackBuild makes the scenery and
 * keeps its point light in crackLight. CrackDistances does a breadth-first search outward from
 * square (3,6) and caches the result in crackDist, tagged with crackDistMap. Each frame CrackTick
 * rebuilds that grid if it is stale and uses the party's distance to set the light, a one-time
 * warning and timed battle sounds. The rest of the file picks creature hurt and death sounds by
 * name, summons a Dragon Warrior with the Dragon's Eye, places or removes Enkidu on map 93 by
 * quest stage, applies a test start read from a file, and sets up the ferry square on map 70.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DragonWars
{
    public partial class Game
    {
        /// <summary>
        /// Key into questStage; EnkiduLeaves sets it to 1, and any nonzero stage keeps Enkidu off
        /// the map.
        /// </summary>
        const string DruidBye = "druidbye";
        /// <summary>
        /// Rebuilt on every access, under Unity's persistent data folder.
        /// </summary>
        static string FastTestFlag { get { return System.IO.Path.Combine(Application.persistentDataPath, "fasttest.txt"); } }
        /// <summary>
        /// Indexed [x, y]; 99 marks a square the search never reached. It is valid only for the map
        /// whose id is in crackDistMap.
        /// </summary>
        int[,] crackDist;
        /// <summary>
        /// Null unless CrackBuild completed on map 99; CrackTick skips the light while it is null.
        /// </summary>
        Light crackLight;
        /// <summary>
        /// Seconds left until the next burst of battle sounds; counts down in unscaled time.
        /// </summary>
        float crackStep;
        /// <summary>
        /// Set when the warning is shown; cleared when the party leaves the map or the quest
        /// condition turns off, so the warning can fire again.
        /// </summary>
        bool crackWarned;
        GameObject dungeon;
        /// <summary>
        /// Static, so the route is built once and shared by every Game instance.
        /// </summary>
        static Transfer ferryTransfer;

        // ---- crack in the cavern wall ---------------------------------------
        // On the cavern map a crack in the rock looks out on a burning plain and
        // an army's camp. While the quest flag is set, the firelight brightens,
        // a warning is given and battle sounds grow as the party nears the crack.
        // Nothing here changes the quest.

        // The view through the crack: night sky glowing over the fires, a keep's
        // walls and towers against it, and rows of campfires with tents.
        private static Texture2D CrackViewTex()
        {
            // Tall 192×384 texture; the true argument gives it mipmaps.
            const int W = 192, H = 384;
            Texture2D tex = new Texture2D(W, H, TextureFormat.RGBA32, true);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            Color[] px = new Color[W * H];
            for (int j = 0; j < H; j++)
            {
                // v runs from 0 at the bottom row to 1 at the top, because SetPixels fills rows
                // bottom-up. The top 54% (v ≥ 0.46) is sky and the rest is plain.
                float v = j / 383f;
                for (int i = 0; i < W; i++)
                {
                    float u = i / 191f;
                    Color c;
                    if (v >= 0.46f)
                    {
                        // sky, lit from below by the fires
                        float up = Mathf.Clamp01((v - 0.46f) / 0.4f);
                        // Glow falls off with height above the horizon and peaks sideways around u
                        // = 0.42. Example: at up = 0, u = 0.42 it is 1 (full orange); at up = 0.5
                        // it is about 0.105.
                        float glow = Mathf.Exp(-up * 4.5f) * (0.75f + 0.25f * Mathf.Exp(-Mathf.Pow((u - 0.42f) / 0.3f, 2f)));
                        c = Color.Lerp(new Color(0.05f, 0.07f, 0.17f), new Color(1f, 0.42f, 0.13f), glow);
                        float smoke = Mathf.PerlinNoise(u * 5f + 3f, v * 14f) * Mathf.Clamp01(1f - up * 1.3f);
                        c = Color.Lerp(c, new Color(0.12f, 0.09f, 0.1f), smoke * 0.45f);
                        // Dark hill ridge with its top between v 0.495 and about 0.555; sky below
                        // that line is overwritten with near-black.
                        float ridge = 0.495f + 0.06f * Mathf.PerlinNoise(u * 4.2f, 7.7f);
                        if (v < ridge) c = new Color(0.035f, 0.035f, 0.06f);
                        // keep walls and towers
                        bool wall = u > 0.16f && u < 0.72f && v < 0.51f;
                        // Four towers, each 0.044 wide, rise above the wall top (0.51) to 0.545.
                        bool tower = v < 0.545f && (Mathf.Abs(u - 0.2f) < 0.022f || Mathf.Abs(u - 0.37f) < 0.022f
                            || Mathf.Abs(u - 0.53f) < 0.022f || Mathf.Abs(u - 0.68f) < 0.022f);
                        if (wall || tower) c = new Color(0.02f, 0.018f, 0.025f);
                    }
                    else
                    {
                        // the plain
                        float t = v / 0.46f;
                        // t² keeps the plain darkest at the bottom (nearest the viewer) and
                        // warmest near the horizon.
                        c = Color.Lerp(new Color(0.03f, 0.028f, 0.035f), new Color(0.16f, 0.09f, 0.07f), t * t);
                        c *= 0.8f + 0.4f * Mathf.PerlinNoise(u * 9f, v * 30f);
                    }
                    // The multiply above also scales alpha to anywhere from 0.8 to 1.2, so alpha
                    // is set back to 1 here.
                    c.a = 1f;
                    px[j * W + i] = c;
                }
            }
            // rows of campfires, larger and sparser toward the viewer
            System.Random rnd = new System.Random(99);
            // The fixed seed 99 lays out the same camp every time. Rows run from the horizon (row
            // 0) toward the viewer.
            for (int row = 0; row < 11; row++)
            {
                float q = (row + 1) / 11f;
                // q goes from 1/11 to 1, so rows drop from v ≈ 0.442 to 0.045. Spacing grows from
                // about 0.055 to 0.155 and fire size from about 1.5 to 4.6 pixels.
                float rowV = 0.44500002f - 0.4f * q * q;
                float step = 0.045f + 0.11f * q;
                float size = 1.2f + 3.4f * q;
                // The first fire starts at a random offset left of the edge, and the loop runs
                // past 1.05, so fires straddle both edges; pixel bounds checks clip them.
                float fx = -0.05f + (float)rnd.NextDouble() * step;
                while (fx < 1.05f)
                {
                    int cx = Mathf.RoundToInt(fx * 191f);
                    // Vertical jitter of ±0.006 in v, so a row is not a perfectly straight line.
                    int cy = Mathf.RoundToInt((rowV + ((float)rnd.NextDouble() - 0.5f) * 0.012f) * 383f);
                    if (rnd.NextDouble() < 0.5)
                    {
                        // a tent beside the fire
                        int half = Mathf.RoundToInt(size * 2.2f);
                        int tall = Mathf.RoundToInt(size * 2.6f);
                        // The tent is a triangle centred 2.4×size to the right of the fire,
                        // narrowing linearly with height. Example: size 2 gives half 4, tall 5, tx
                        // = cx + 5. The left half (s < 0), facing the fire, is drawn 1.5×
                        // brighter.
                        int tx = cx + Mathf.RoundToInt(size * 2.4f);
                        for (int k = 0; k < tall; k++)
                        {
                            int span = Mathf.RoundToInt(half * (1f - (float)k / tall));
                            for (int s = -span; s <= span; s++)
                            {
                                int x = tx + s, y = cy + k;
                                if (x >= 0 && x < W && y >= 0 && y < H)
                                    px[y * W + x] = new Color(0.2f, 0.05f, 0.04f, 1f) * (s < 0 ? 1.5f : 0.8f);
                            }
                        }
                    }
                    // Radius of 3.2×size, where the halo has faded to about 0.005.
                    int r = Mathf.CeilToInt(size * 3.2f);
                    for (int dy = -r; dy <= r; dy++)
                        for (int dx = -r; dx <= r; dx++)
                        {
                            int x = cx + dx, y = cy + dy;
                            if (x >= 0 && x < W && y >= 0 && y < H)
                            {
                                float dist = Mathf.Sqrt(dx * dx + dy * dy) / size;
                                // Core is full within 0.2×size and gone at 1.2×size; both terms
                                // add onto what is already there, so colours can exceed 1.
                                float core = Mathf.Clamp01(1.2f - dist);
                                float halo = Mathf.Exp(-dist * dist * 0.45f) * 0.5f;
                                Color c = px[y * W + x];
                                // Fires are added after the tent of their own camp, so flames and
                                // halos lie over the tents.
                                c += new Color(1f, 0.55f, 0.18f) * halo + new Color(1f, 0.9f, 0.55f) * core;
                                c.a = 1f;
                                px[y * W + x] = c;
                            }
                        }
                    fx += step * (0.75f + 0.5f * (float)rnd.NextDouble());
                }
            }
            // Apply uploads the pixels and, by default, rebuilds the mipmaps.
            tex.SetPixels(px);
            tex.Apply();
            return tex;
        }

        private void CrackBuild()
        {
            // Cleared first, so a previous map's light is never ticked when nothing is built here.
            crackLight = null;
            if (map == null || map.id != 99 || dungeon == null) return;

            // Same square that CrackDistances uses as the search origin.
            Vector3 tip = DungeonBuilder.CellCenter(3, 6);
            GameObject crackGo = new GameObject("Crack in the rock");
            Transform crackRoot = crackGo.transform;
            crackRoot.SetParent(dungeon.transform, false);
            // The root sits on the ground. All pieces below use local coordinates, with the
            // visible side toward negative x, where the light hangs.
            crackRoot.position = new Vector3(tip.x + 0.96f, 0f, tip.z);

            // rough rock texture
            Texture2D roughTex = new Texture2D(32, 32, TextureFormat.RGBA32, true);
            roughTex.wrapMode = TextureWrapMode.Repeat;
            roughTex.filterMode = FilterMode.Bilinear;
            for (int j = 0; j < 32; j++)
                for (int i = 0; i < 32; i++)
                {
                    // Two noise octaves give brightness from about 0.72 to 1.02; the materials'
                    // colours then darken it.
                    float v = 0.72f + 0.20f * Mathf.PerlinNoise(i * 0.21f + 4f, j * 0.21f + 9f)
                              + 0.10f * Mathf.PerlinNoise(i * 0.7f, j * 0.7f);
                    roughTex.SetPixel(i, j, new Color(v, v, v, 1f));
                }
            roughTex.Apply();
            Material rock = new Material(Shader.Find("Standard"))
            { mainTexture = roughTex, color = new Color(0.36f, 0.36f, 0.39f) };
            rock.SetFloat("_Glossiness", 0.04f);
            Material rockDarkMat = new Material(Shader.Find("Standard"))
            { mainTexture = roughTex, color = new Color(0.20f, 0.20f, 0.23f) };
            rockDarkMat.SetFloat("_Glossiness", 0.04f);
            Material black = new Material(Shader.Find("Sprites/Default"))
            { color = new Color(0.010f, 0.008f, 0.008f, 1f) };
            // One below the 3000 passed for the view sprite.
            black.renderQueue = 2999;

            // H is the crack's height. In the slab loop, zr and zc climb this height (local y),
            // while the variable y is a sideways offset along local z. A quad at x = -0.03 shows
            // the view, with a thin black box just behind it.
            const float H = 2.5f;
            // backdrop: the view through the crack, with a black slab behind the faces
            HallQuad(crackRoot, new Vector3(-0.03f, H * 0.5f, 0f), new Vector3(0f, 90f, 0f),
                new Vector2(1.5f, H), PitSprite(CrackViewTex(), Color.white, 3000));
            PitBox(crackRoot, new Vector3(-0.015f, H * 0.5f, 0f),
                new Vector3(0.02f, H, 2f), black);
            // the crack's two rock faces, traced with irregular slabs
            System.Random rr = new System.Random(31);
            // Seed 31 fixes the shape. zr climbs in slab heights d of 0.26 to 0.56 until it
            // reaches H.
            float zr = 0f;
            int pieceNo = 0;
            while (zr < H)
            {
                float d = 0.26f + (float)rr.NextDouble() * 0.30f;
                float zc = zr + d * 0.5f;
                // t is the fraction of the height at the slab's centre.
                float t = Mathf.Clamp01(zc / H);
                zr += d;
                // Sideways centre line of the gap: a sine sway of ±0.12 plus noise of ±0.11.
                float bow = 0.12f * Mathf.Sin(t * 7.3f) + (Mathf.PerlinNoise(t * 6f, 3.1f) - 0.5f) * 0.22f;
                // Half-width of the gap: 0.035 at the ends, widening to roughly 0.17–0.31 near t ≈
                // 0.46. The clamp zeroes the sine from t ≈ 0.926 upward, so the top pinches shut
                // to 0.035.
                float a = 0.035f + 0.20f * Mathf.Pow(Mathf.Sin(Mathf.Clamp01(t * 1.08f) * Mathf.PI), 0.8f)
                          * (0.65f + 0.7f * Mathf.PerlinNoise(t * 11f, 8.4f));
                foreach (int side in new int[] { -1, 1 })
                {
                    // Each face slab spans from the gap edge y out to a fixed line at ±1.02 and is
                    // centred between them. Example: side 1, y 0.2 gives width 0.82 centred at
                    // 0.61.
                    float y = bow + side * a + ((float)rr.NextDouble() - 0.5f) * 0.05f;
                    float depth = side * 1.02f;
                    float w = Mathf.Abs(depth - y);
                    float th = 0.34f + (float)rr.NextDouble() * 0.30f;
                    // The x centre puts each slab's back face at x = 0.02, just behind the
                    // backdrop, so the view shows only through the gap.
                    GameObject p = PitBox(crackRoot, new Vector3(-th * 0.5f + 0.02f, zc, (y + depth) * 0.5f),
                        new Vector3(th, d * (1.1f + (float)rr.NextDouble() * 0.25f), w),
                        (pieceNo + side) % 3 == 0 ? rockDarkMat : rock);
                    p.transform.localRotation = Quaternion.Euler(
                        ((float)rr.NextDouble() - 0.5f) * 20f, ((float)rr.NextDouble() - 0.5f) * 12f, ((float)rr.NextDouble() - 0.5f) * 6f);
                    // 40% of face slabs get a small rock at the gap edge, tilted outward by side.
                    if (rr.NextDouble() < 0.4)
                    {
                        PitBox(crackRoot, new Vector3(-0.1f - (float)rr.NextDouble() * 0.25f, zc, y - side * 0.02f),
                            new Vector3(0.16f, d * 0.7f, 0.14f), rockDarkMat).transform.localRotation =
                            Quaternion.Euler(side * (25f + (float)rr.NextDouble() * 30f), 0f, ((float)rr.NextDouble() - 0.5f) * 30f);
                    }
                }
                // Feeds the material choice above, so dark slabs fall irregularly between the two
                // faces.
                pieceNo++;
            }
            // boulders fallen from it
            for (int i = 0; i < 11; i++)
            {
                // Eleven boulders in front of the crack: x from -0.45 to -1.05, sideways within
                // ±0.85, sizes 0.1 to 0.3. Each is centred at 0.4×its height, so it sits slightly
                // sunk into the floor.
                float y = ((float)rr.NextDouble() - 0.5f) * 1.7f;
                float x = -0.45f - (float)rr.NextDouble() * 0.6f;
                float s = 0.10f + (float)rr.NextDouble() * 0.20f;
                PitBox(crackRoot, new Vector3(x, s * 0.4f, y), new Vector3(s * 1.5f, s, s * 1.2f), i % 2 == 0 ? rock : rockDarkMat)
                    .transform.localRotation = Quaternion.Euler((float)rr.NextDouble() * 30f,
                        (float)rr.NextDouble() * 180f, (float)rr.NextDouble() * 30f);
            }
            // a glow layered in front of the view
            HallQuad(crackRoot, new Vector3(-0.72f, H * 0.5f, 0f), new Vector3(0f, 90f, 0f),
                new Vector2(1.5f, 3f), PitSprite(PitGlowTex(), new Color(1f, 0.5f, 0.2f, 0.16f), 3001));
            // spray of embers thrown up through the crack
            PitEmitter(crackRoot, new Vector3(-0.30f, H * 0.36f, 0f), 0.3f, 14f,
                new Vector2(0.02f, 0.05f), new Vector2(1.2f, 2.6f), 0.7f,
                PitGrad(new Color(1f, 0.90f, 0.5f), new Color(1f, 0.5f, 0.15f), new Color(0.5f, 0.1f, 0.04f), 1f), -0.01f, false);

            // pit light, hung just this side of the crack
            GameObject lightGo = new GameObject("Crack light");
            // Between the crack and the boulders, above head height.
            lightGo.transform.SetParent(crackRoot, false);
            lightGo.transform.localPosition = new Vector3(-0.85f, 1.3f, 0f);
            // Stored so CrackTick can overwrite the intensity each frame; 0.8 matches CrackTick's
            // base value.
            crackLight = lightGo.AddComponent<Light>();
            crackLight.type = LightType.Point;
            crackLight.range = 7f;
            crackLight.color = new Color(1f, 0.55f, 0.22f);
            crackLight.intensity = 0.8f;
        }

        // Walking distance, in squares, from every square to the crack, through
        // every edge whose type is not 1. Recomputed when the map changes.
        private void CrackDistances()
        {
            // A fresh grid on every call; crackDistMap records which map it belongs to.
            crackDist = new int[map.width, map.height];
            crackDistMap = map.id;
            for (int y = 0; y < map.height; y++)
                for (int x = 0; x < map.width; x++) crackDist[x, y] = 99;
            Queue<Vector2Int> open = new Queue<Vector2Int>();
            crackDist[3, 6] = 0;
            open.Enqueue(new Vector2Int(3, 6));
            // Direction index d: 0 is y−1, 1 is x+1, 2 is y+1, 3 is x−1. The same index is passed
            // to EdgeType.
            int[] dxArr = { 0, 1, 0, -1 };
            int[] dyArr = { -1, 0, 1, 0 };
            while (open.Count > 0)
            {
                Vector2Int c = open.Dequeue();
                for (int d = 0; d < 4; d++)
                {
                    // An edge of type 1 blocks the step; the edge test comes before the bounds
                    // test.
                    if (DungeonBuilder.EdgeType(map, c.x, c.y, d) == 1) continue;
                    int nx = c.x + dxArr[d], ny = c.y + dyArr[d];
                    if (nx < 0 || ny < 0 || nx >= map.width || ny >= map.height) continue;
                    // Each step costs 1, so the first visit in breadth-first order is already the
                    // shortest distance.
                    if (crackDist[nx, ny] != 99) continue;
                    crackDist[nx, ny] = crackDist[c.x, c.y] + 1;
                    open.Enqueue(new Vector2Int(nx, ny));
                }
            }
        }

        // Each frame on the cavern map: the crack's light flickers and, while the
        // quest flag is set, brightens with nearness; a warning is given once and
        // battle sounds come faster and louder as the party closes in.
        private void CrackTick()
        {
            // Leaving the map or losing the scene resets the warning, so it shows again on return.
            if (map == null || map.id != 99 || vm == null || dungeon == null)
            {
                crackWarned = false;
                return;
            }
            // Recomputed lazily, on first use or after a map change.
            if (crackDist == null || crackDistMap != map.id) CrackDistances();
            // Active only while exploring outside the arena, with flag (36,153) set and flags
            // (33,153) and (34,153) both clear.
            bool on = !arenaOn && state == State.Explore
                && vm.GetFlag(36, 153) && !vm.GetFlag(33, 153) && !vm.GetFlag(34, 153);
            // A party square outside the grid counts as unreachable.
            int d = gx >= 0 && gy >= 0 && gx < map.width && gy < map.height ? crackDist[gx, gy] : 99;
            // f is 1 at distance 1 or less and drops by 1/7 per square, reaching 0 at 8. Example:
            // d = 4 gives 1 − 3/7 ≈ 0.57.
            float f = on && d < 99 ? Mathf.Clamp01(1f - (d - 1) / 7f) : 0f;
            // Base 0.8 rises to 3.0 at f = 1, times a flicker factor of about 0.65 to 1.1.
            // Unscaled time keeps it moving when the game's time scale is 0.
            if (crackLight != null)
                crackLight.intensity = (0.8f + 2.2f * f)
                    * (0.75f + 0.25f * Mathf.PerlinNoise(Time.unscaledTime * 6f, 5.3f)
                       + 0.10f * Mathf.Sin(Time.unscaledTime * 15f));
            if (f <= 0f)
            {
                // Far away but still active keeps the warning spent; only the condition turning
                // off resets it.
                if (!on) crackWarned = false;
                return;
            }
            // f > 0.30 means within 5 squares (d = 5 gives 0.43, d = 6 gives 0.29).
            if (!crackWarned && f > 0.30f)
            {
                crackWarned = true;
                Say("Firelight and the roar of an army pour through a crack in the rock ahead.");
                Float("The crack in the rock... and beyond it, the army.", new Vector2(640, 300), new Color(1f, 0.8f, 0.5f), true, 1.3f);
            }
            crackStep -= Time.unscaledDeltaTime;
            if (crackStep <= 0f)
            {
                // Bursts come every 0.45 s far away and every 0.25 s at f = 1. The armour clash's
                // first numeric argument grows with f².
                crackStep = 0.45f - 0.20f * f;
                Sfx.Play("armorhit", 0.05f + 0.30f * f * f, 0.6f + 0.2f * UnityEngine.Random.value);
                if (UnityEngine.Random.value < 0.5f)
                    Sfx.Play("whoosh", 0.06f + 0.18f * f, 0.5f + 0.4f * UnityEngine.Random.value);
                // The roar chance runs from 18% to 33% per burst.
                if (UnityEngine.Random.value < 0.18f + 0.15f * f)
                    Sfx.Play("mroar", 0.10f + 0.35f * f, 0.4f + 0.15f * UnityEngine.Random.value);
            }
        }

        // What a struck creature cries out, guessed from its name.
        private enum Voice { Man, Beast, Serpent, Swarm, Dragon, Undead, Brute, Tree }

        /// <summary>
        /// Tests match anywhere in the lowered name and the first match wins. A name containing
        /// both "dragon" and "snake" is Dragon; a null type or unmatched name is Man.
        /// </summary>
        private static Voice VoiceOf(MonsterType t)
        {
            string n = (t != null ? t.name : "").ToLowerInvariant();
            if (n.Contains("dragon") || n.Contains("wyrm") || n == "namtar") return Voice.Dragon;
            if (n.Contains("serpent") || n.Contains("snake")) return Voice.Serpent;
            if (n.Contains("vermin") || n.Contains("swarm") || n.Contains("rat") || n.Contains("insect")) return Voice.Swarm;
            if (n.Contains("dog") || n.Contains("wolf") || n.Contains("bear") || n.Contains("boar") || n.Contains("beast")
                || n.Contains("spider") || n.Contains("lion")) return Voice.Beast;
            if (n.Contains("tree")) return Voice.Tree;
            if (n.Contains("wraith") || n.Contains("walker") || n.Contains("skeleton") || n.Contains("zombie")
                || n.Contains("ghoul") || n.Contains("ghost") || n.Contains("spirit") || n.Contains("shade")) return Voice.Undead;
            if (n.Contains("ogre") || n.Contains("warden") || n.Contains("spawn") || n.Contains("troll")
                || n.Contains("giant") || n.Contains("demon") || n.Contains("golem")) return Voice.Brute;
            return Voice.Man;
        }

        private void CreatureHurtSound(Monster m)
        {
            // Random factor of ±6% applied to the third argument of every voice except Man.
            float v = UnityEngine.Random.Range(0.94f, 1.06f);
            // m must not be null; a null m.type falls through VoiceOf to Man.
            switch (VoiceOf(m.type))
            {
                case Voice.Dragon: Sfx.Play("mgrowl", 0.90f, 0.55f * v); break;
                case Voice.Beast: Sfx.Play("mgrowl", 0.85f, 1.05f * v); break;
                case Voice.Serpent: Sfx.Play("mgrowl", 0.70f, 1.50f * v); break;
                case Voice.Swarm: Sfx.Play("mgrowl", 0.60f, 1.70f * v); break;
                case Voice.Undead: Sfx.Play("mgrowl", 0.75f, 0.65f * v); break;
                case Voice.Brute: Sfx.Play("mgrowl", 0.90f, 0.75f * v); break;
                case Voice.Tree: Sfx.Play("mgrowl", 0.80f, 0.50f * v); break;
                default: Sfx.Play("mhurt", 0.85f, 1.00f); break;
            }
        }

        private void CreatureDeathSound(Monster m)
        {
            float v = UnityEngine.Random.Range(0.94f, 1.06f);
            switch (VoiceOf(m.type))
            {
                case Voice.Dragon:
                    Sfx.Play("mroar", 0.95f, 0.50f * v);
                    Sfx.Play("deathbig", 0.80f, 0.8f);
                    break;
                case Voice.Beast: Sfx.Play("mgrowl", 0.90f, 0.9f * v); break;
                case Voice.Serpent: Sfx.Play("mgrowl", 0.75f, 1.4f * v); break;
                case Voice.Swarm:
                    Sfx.Play("mgrowl", 0.65f, 1.7f * v);
                    Sfx.Play("splat", 0.5f, 1f);
                    break;
                case Voice.Undead: Sfx.Play("mgrowl", 0.85f, 0.55f * v); break;
                case Voice.Brute:
                    Sfx.Play("mroar", 0.85f, 0.8f * v);
                    Sfx.Play("deathbig", 0.7f, 1f);
                    break;
                case Voice.Tree:
                    Sfx.Play("mroar", 0.7f, 0.42f * v);
                    Sfx.Play("chop", 0.6f, 0.6f);
                    break;
                default:
                    Sfx.Play("mdie", 0.9f, 1f);
                    // Only the Man branch checks size; a null type skips the extra sound.
                    if (m.type != null && m.type.size >= 1.1f) Sfx.Play("deathbig", 0.7f, 1f);
                    break;
            }
        }

        // The Dragon's Eye: one charge summons a Dragon Warrior ally.
        private static bool IsDragonEye(Item it)
        {
            // A prefix match, so any title beginning "Dragon's Eye" qualifies if it is chargeable
            // and not empty.
            return it != null && it.Title != null && it.Title.StartsWith("Dragon's Eye") && it.Chargeable && !it.Empty;
        }

        // Calls the warrior in. Returns false, and the Eye keeps its charge,
        // if one already fights beside the party or the party is full.
        private bool UseDragonEye(Hero h, Item eye)
        {
            // Runs before the scan, so the scan sees the party as pruned.
            PruneSummons();
            foreach (Hero w in party)
            {
                // Only a living summoned member with exactly this name blocks a second summon.
                if (w.summoned && w.Alive && w.name == "Dragon Warrior")
                {
                    Say("A Dragon Warrior is already fighting beside you. The Eye keeps its charge.");
                    Sfx.Play("miss", 0.6f);
                    return false;
                }
            }
            // The cap of 7 counts every member, summons included.
            if (party.Length >= 7)
            {
                Say("There is no room in the party for another ally.");
                Sfx.Play("miss", 0.6f);
                return false;
            }
            // The charge is spent only after both checks pass, and never goes below 0.
            eye.charges = Mathf.Max(0, eye.charges - 1);
            allyName = "dragon warrior";
            allyMax = 20;
            allyFx = "Prefabs/Combat/Explosions/MagicSoftExplosion/MagicSoftExplosionFire";
            Hero w2 = Hero.Make("Dragon Warrior", new Color(0.85f, 0.30f, 0.20f), 14, 10, 4, 4);
            w2.summoned = true;
            w2.companion = true;
            w2.life = DragonWarriorLife;
            w2.health = w2.maxHealth = DragonWarriorHealth;
            // Stun and its maximum are set equal to max health.
            w2.stun = w2.maxStun = w2.maxHealth;
            w2.power = w2.maxPower = 0;
            // The party array grows by one copy with the warrior last, so index party.Length − 1
            // on the spawn line refers to him.
            Hero[] grown = new Hero[party.Length + 1];
            System.Array.Copy(party, grown, party.Length);
            grown[party.Length] = w2;
            party = grown;
            summonBodies[w2] = SummonBody.Create("dragon warrior", cam,
                new Vector3(targetPos.x, 0f, targetPos.z), stageLeft ? 1.05f : 0.5f);
            // charges was already decremented, so the message shows what remains.
            Say(h.name + " holds up the Dragon's Eye (" + eye.charges + " of " + eye.maxCharges
                + " uses left): a Dragon Warrior answers and joins the fight!");
            Vfx.Spawn("Prefabs/Combat/Explosions/MagicSoftExplosion/MagicSoftExplosionFire",
                HeroFxPos(party.Length - 1), cam, 1.2f, 4f);
            Sfx.Play("buff", 0.9f, 1f);
            return true;
        }

        // Enkidu stands among the standing stones on map 93 once the druid
        // quest has reached stage 2, until he has taken his leave.
        private void EnkiduOnMap()
        {
            // Does nothing before druid stage 2. Once DruidBye is set, clears the figures instead
            // of placing them.
            if (map == null || map.id != 93 || dungeon == null || QuestStage("druid") < 2)
                return;
            if (QuestStage(DruidBye) != 0) { RemoveDruidFigures(); return; }
            PlaceEnkidu();
        }

        private void RemoveDruidFigures()
        {
            if (dungeon == null) return;
            // Find looks up a child of the dungeon by name; missing figures are skipped.
            foreach (string n in new[] { "Enkidu", "Quest hollin" })
            {
                Transform old = dungeon.transform.Find(n);
                if (old != null) Destroy(old.gameObject);
            }
            // Keys are collected first and removed after the loop, so questFolk is not changed
            // while it is being enumerated.
            List<int> hollinKeys = new List<int>();
            foreach (KeyValuePair<int, string> kv in questFolk)
                if (kv.Value == "hollin") hollinKeys.Add(kv.Key);
            foreach (int key in hollinKeys) questFolk.Remove(key);
        }

        private void EnkiduLeaves()
        {
            // The stage is set before removal, so a later PlaceEnkidu or EnkiduOnMap will not
            // bring him back.
            questStage[DruidBye] = 1;
            Transform old = dungeon != null ? dungeon.transform.Find("Enkidu") : null;
            // The effect is spawned before RemoveDruidFigures, while the figure's position can
            // still be read.
            if (old != null && cam != null)
                Vfx.Spawn("Prefabs/Combat/Explosions/MagicSoftExplosion/MagicSoftExplosionGreen",
                    old.position + Vector3.up * 1.2f, cam, 1.0f, 4f);
            RemoveDruidFigures();
            Say("Enkidu and the druid are gone from the ring; only the standing stones remain.");
            Sfx.Play("buff", 0.6f);
        }

        private void PlaceEnkidu()
        {
            if (map == null || map.id != 93 || dungeon == null) return;
            // Guards against a second figure and against placing him after he has left.
            if (dungeon.transform.Find("Enkidu") != null || QuestStage(DruidBye) != 0) return;
            // If several entries are "hollin", the last one enumerated wins.
            int at = -1;
            foreach (KeyValuePair<int, string> kv in questFolk)
            {
                if (kv.Value == "hollin") at = kv.Key;
            }
            if (at < 0) return;
            // The key encodes y × map.width + x, the same layout AddFerryPlace uses.
            int x = at % map.width, y = at / map.width;
            Vector3 center = DungeonBuilder.CellCenter(x, y);
            // When the party stands orthogonally next to the square, this is its facing vector;
            // otherwise +z. The yaw below is taken from the opposite vector, so he faces back
            // toward the party; the +z default gives 180°.
            Vector3 face = Mathf.Abs(gx - x) + Mathf.Abs(gy - y) == 1
                ? new Vector3(Dx[dir], 0f, -Dy[dir]) : new Vector3(0f, 0f, 1f);
            Vector3 feet = center;
            Transform old = dungeon.transform.Find("Quest hollin");
            // The hollin figure is only hidden here; RemoveDruidFigures later destroys it.
            if (old != null) old.gameObject.SetActive(false);
            GameObject man = Scenery.Person(dungeon.transform, feet, Mathf.Atan2(-face.x, -face.z) * Mathf.Rad2Deg,
                23, Scenery.Role.Priest, "wizard");
            // If no figure is made, the standing stones are not placed either.
            if (man == null) return;
            man.name = "Enkidu";
            man.transform.localScale *= 1.28f;
            Scenery.EnkiduDress(man);
            Scenery.StandingStones(dungeon.transform, center);
        }

        // Test builds: if the flag file exists, it holds
        // "gold attrPoints extraPoints level", all optional, default "6000 8 25 5",
        // and the party starts with that gold, raised attributes, points and level.
        private void FastTestStart()
        {
            // Any failure (reading, permissions, a level-up step) is logged as a warning and the
            // normal start goes on.
            try
            {
                if (!System.IO.File.Exists(FastTestFlag)) return;
                int[] a = { 6000, 8, 25, 5 };
                string[] parts = System.IO.File.ReadAllText(FastTestFlag)
                    .Split(new[] { ' ', ',', '\n', '\r', '\t' }, System.StringSplitOptions.RemoveEmptyEntries);
                // Extra tokens are ignored. A token that fails to parse sets its slot to 0, since
                // TryParse writes 0 on failure.
                for (int i = 0; i < parts.Length && i < a.Length; i++) int.TryParse(parts[i], out a[i]);
                gold = a[0];
                foreach (Hero h in party)
                {
                    // All four attributes get the same bonus.
                    h.str += a[1]; h.dex += a[1]; h.intel += a[1]; h.spr += a[1];
                    h.charPoints += a[2];
                    // Each level gained adds 2 points. Example: level 1 raised to 5 adds 4 levels
                    // and 8 points; a hero already at or above the target is unchanged.
                    while (h.level < a[3]) { h.level++; h.charPoints += 2; }
                    h.Recompute(true);
                }
                SyncToVm();
                Say("Fast test start: " + a[0] + " gold, +" + a[1] + " to every attribute, " + a[2] + " extra points, level " + a[3] + ".");
            }
            catch (System.Exception e) { Debug.LogWarning("fasttest: " + e.Message); }
        }

        // The ferryman's boat on map 70: stepping onto his square carries the
        // party across to the landing.
        private static Transfer FerryRoute()
        {
            // Built on the first call only; later calls return the same object.
            if (ferryTransfer == null)
            {
                int startX = 11;
                Transfer route = new Transfer();
                route.from = 70;
                route.ev = -2;
                route.to = 70;
                route.kind = "door";
                route.prompt = "Take the ferryman's boat to the mainland";
                // r0 and r1 each hold four copies of a single x value.
                route.r0 = new[] { startX, startX, startX, startX };
                route.r1 = new[] { FerryLandX, FerryLandX, FerryLandX, FerryLandX };
                ferryTransfer = route;
            }
            return ferryTransfer;
        }

        private bool FerryStep(int x, int y, int d)
        {
            // Only square (FerryX, 12) on map 70 triggers; d is not used. Returns true when it has
            // queued the ferry.
            if (map == null || map.id != 70 || x != FerryX || y != 12) return false;
            pendingTransfer = FerryRoute();
            pendingFacing = 2;
            return true;
        }

        private void AddFerryPlace()
        {
            if (map == null || map.id != 70) return;
            // Same y × width + x key layout as questFolk; an existing entry stops duplicates when
            // this is called again.
            int key = 12 * map.width + FerryX;
            if (placeAt.ContainsKey(key)) return;
            Place ferry = new Place
            {
                x = FerryX, y = 12, ev = 0, kind = 1, sub = 0,
                label = "Ferry to the mainland", said = "", info = ""
            };
            places.Add(ferry);
            placeAt[key] = ferry;
        }
    }
}
