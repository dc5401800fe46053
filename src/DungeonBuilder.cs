/*
 * Builds the 3D scene for one map from its MapData and sets the lighting around it. LookFor sorts
 * a map id into a scene look, and Palette and Atmosphere turn the id into colours, fog, sky and
 * torch strength. Build walks every cell, adds floor, ceiling and edge quads to Batch accumulators
 * grouped by material, then turns each non-empty batch into one mesh object under a single root
 * and hands further dressing to Scenery. In slum towns, Build first sets static state (sl, slW,
 * slH, SlumEdges) so that AddEdge sends edges to SlumEdge; Build clears sl again before it
 * returns.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DragonWars
{
    // Builds one 3D map from the .map data. One cell = 2 world units. Same cell
    // the logic already uses, so what you see is where you are.

    public class DungeonBuilder
    {
        /// <summary>
        /// World units per map cell. CellCenter multiplies by it, and Build's half-cell offset w
        /// comes out as 1.
        /// </summary>
        public const float Cell = 2f;
        /// <summary>
        /// Ceiling height of roofed maps and the default wall height that EdgeH gives the Dungeon
        /// look.
        /// </summary>
        public const float Height = 2.5f;
        public const float WallH = Height;

        /// <summary>
        /// Decides texture, wall height, edge dressing and atmosphere throughout this class.
        /// </summary>
        public enum Look { Dungeon, Town, Wilds, Bridge, Ruins }

        // Map id to the kind of scene it is drawn as.
        public static Look LookFor(int id)
        {
            // Ids not listed fall through to Dungeon. For example 74 gives Wilds, and 86 gives
            // Dungeon.
            switch (id)
            {
                // C# 'or' patterns: any of these ids gives Bridge.
                case 73 or 77 or 81 or 82 or 83: return Look.Bridge;
                case 71 or 72 or 76 or 78 or 79 or 80 or 87 or 90 or 94 or 95 or 96
                    or 98 or 99 or 107 or 108: return Look.Town;
                case 70 or 74 or 93 or 100 or 102: return Look.Wilds;
                case 75 or 84 or 85 or 91: return Look.Ruins;
                default: return Look.Dungeon;
            }
        }

        // A dungeon interior: past the first maps and drawn as a dungeon.
        public static bool Indoor(int id)
            => id > 71 && LookFor(id) == Look.Dungeon;

        // ---- palettes --------------------------------------------------------

        // Base wall tone, floor tone, fog, ambient per map. One row per section,
        // chosen from the map itself, so every dungeon still reads differently
        // instead of all looking like torches in a cave.
        public static void Palette(int id, out Color wall, out Color floor,
                                   out Color fog, out Color ambient)
        {
            // Picks the palette row 0 to 5. Listed ids have a fixed row. Any other id hashes with
            // salt 11 and takes % 6; Hash is never negative, so the row stays in range. Row 0 and
            // any unmatched row use the default branch.
            int k = id switch
            {
                88 => 4,
                86 => 2,
                89 or 97 => 3,
                92 or 104 => 1,
                101 or 105 => 5,
                109 => 2,
                _ => Hash(id, 7, 11) % 6
            };
            // Each row sets all four out colours before it breaks, as out parameters require.
            switch (k)
            {
                case 1: // cold stone / ice
                    wall = new Color(.70f, .80f, 1.00f); floor = new Color(.75f, .82f, 1.00f);
                    fog = new Color(.02f, .03f, .06f); ambient = new Color(.12f, .14f, .20f); break;
                case 2: // bad-gas swamp
                    wall = new Color(.72f, 1.00f, .70f); floor = new Color(.70f, .95f, .70f);
                    fog = new Color(.02f, .05f, .03f); ambient = new Color(.10f, .17f, .12f); break;
                case 3: // cells
                    wall = new Color(.92f, .72f, .66f); floor = new Color(.92f, .78f, .72f);
                    fog = new Color(.05f, .025f, .025f); ambient = new Color(.18f, .12f, .11f); break;
                case 4: // arcane tower
                    wall = new Color(.62f, .62f, .76f); floor = new Color(.55f, .55f, .68f);
                    fog = new Color(.025f, .025f, .06f); ambient = new Color(.13f, .13f, .21f); break;
                case 5: // bright cellar
                    wall = new Color(1f, .97f, .88f); floor = new Color(.95f, .93f, .85f);
                    fog = new Color(.05f, .05f, .05f); ambient = new Color(.17f, .17f, .16f); break;
                default:
                    // White wall and floor tones leave the generated textures in their own colours
                    // when Build multiplies a tint by the tone.
                    wall = Color.white; floor = Color.white;
                    fog = new Color(.03f, .02f, .04f); ambient = new Color(.14f, .13f, .17f); break;
            }
        }

        // Sky, fog colour and density, ambient and torch strength for the scene
        // around a map.
        public static void Atmosphere(int id, Camera cam, Light torch)
        {
            // 'sun' ends up as the fog colour and the camera background colour. It is never used
            // as a light colour.
            var look = LookFor(id);
            Color sun, ambient; float density, torchPower;
            switch (look)
            {
                case Look.Bridge:
                    (sun, ambient) = (new Color(.62f, .74f, .86f), new Color(.62f, .66f, .72f));
                    (density, torchPower) = (.035f, .3f);
                    break;
                case Look.Town:
                    (sun, ambient) = (new Color(.66f, .62f, .55f), new Color(.58f, .55f, .52f));
                    (density, torchPower) = (.03f, .6f);
                    break;
                case Look.Ruins:
                    (sun, ambient) = id == 84
                        ? (new Color(.30f, .32f, .38f), new Color(.28f, .30f, .36f))
                        : (new Color(.55f, .55f, .56f), new Color(.42f, .42f, .44f));
                    (density, torchPower) = (.045f, .8f);
                    break;
                case Look.Wilds:
                    // The snow map is paler and a little clearer.
                    if (id == 74) (sun, ambient, density) = (new Color(.78f, .82f, .88f), new Color(.50f, .53f, .58f), .045f);
                    else (sun, ambient, density) = (new Color(.55f, .66f, .70f), new Color(.38f, .44f, .46f), .05f);
                    torchPower = .5f;
                    break;
                default:
                    // Dungeons start from their palette row: the row's fog colour becomes 'sun'
                    // and its ambient is kept.
                    Palette(id, out _, out _, out sun, out ambient);
                    // Maps 88 and 97 get thinner fog and a stronger torch. For 88 that means
                    // density .04, torch 2.6 and ambient scaled by 1.6. Map 97 then has all four
                    // values replaced on the next lines.
                    bool bright = id == 88 || id == 97;
                    density = bright ? .04f : .075f;
                    torchPower = bright ? 2.6f : 1.6f;
                    if (bright) ambient *= 1.6f;
                    if (id == 97) (sun, ambient, density, torchPower) = (new Color(.05f, .025f, .08f), new Color(.24f, .17f, .32f), .05f, 2.2f);
                    if (id == 92) (sun, ambient, density) = (new Color(.03f, .14f, .16f), new Color(.08f, .22f, .26f), .085f);
                    break;
            }
            // These Skies fields are static, and the wrecked branch below changes them. Resetting
            // them on every call keeps a previous wrecked map's mix from carrying over.
            Skies.FogMix = .85f; Skies.AmbientMix = .65f;
            // A wrecked map overrides whatever its look chose, including the mix fractions used
            // when blending with the sky.
            if (Slum.Wrecked(id))
            {
                (sun, ambient) = (new Color(.30f, .25f, .21f), new Color(.27f, .25f, .24f));
                (density, torchPower, Skies.FogMix, Skies.AmbientMix) = (.082f, 1.2f, .55f, .5f);
            }

            // The unblended fog and ambient colours are stored on Skies before any sky material is
            // chosen or primed.
            var sky = Skies.Pick(look, id);
            Skies.BaseFog = sun;
            Skies.BaseAmbient = ambient;
            // 'ready' decides both the material and whether the sky's Shown colours or its plain
            // horizon and ambient colours are blended in below.
            bool ready = Skies.Available(sky);
            // A blended sky when one is available, else the plain sky, else none.
            Material skyMaterial = ready ? Skies.BlendMaterial()
                : sky != null ? Skies.Load(sky) : null;
            // Only a blended sky is primed; a plain loaded sky is used as it is.
            if (ready) Skies.Prime(sky);
            // The sky is used only when a camera is given; otherwise the skybox is cleared.
            if (skyMaterial != null && cam != null)
            {
                RenderSettings.skybox = skyMaterial;
                cam.clearFlags = CameraClearFlags.Skybox;
                // Let the sky carry part of the fog and ambient tint.
                sun = Color.Lerp(sun, ready ? sky.ShownHorizon : sky.horizon, Skies.FogMix);
                ambient = Color.Lerp(ambient, ready ? sky.ShownAmbient : sky.ambient, Skies.AmbientMix);
            }
            else { RenderSettings.skybox = null; if (cam != null) cam.clearFlags = CameraClearFlags.SolidColor; }
            // Fog is always on, in exponential-squared mode. For example, a plain dungeon has
            // density .075 and a bridge has .035.
            RenderSettings.fog = true;
            RenderSettings.fogMode = FogMode.ExponentialSquared;
            RenderSettings.fogDensity = density;
            RenderSettings.fogColor = sun;
            // Flat ambient: one colour lights every surface alike.
            RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Flat;
            RenderSettings.ambientLight = ambient;
            // The background matches the fog colour, so a solid-colour clear blends into distant
            // fog.
            if (cam != null) cam.backgroundColor = sun;
            if (torch != null) torch.intensity = torchPower;
        }

        // ---- town construction ----------------------------------------------

        public static Vector3 CellCenter(int cx, int cy)
            => new Vector3(cx * Cell, 0f, -cy * Cell);

        /// <summary>
        /// Deterministic integer mix: the same cell, side and salt always give the same value, so a
        /// rebuilt map looks the same. Products overflow and wrap in C#'s default unchecked
        /// context.
        /// </summary>
        internal static int Hash(int x, int y, int salt)
        {
            // Multiplication binds tighter than ^, so each input is scaled by its own constant
            // before they are xored.
            int h = x * 73856093 ^ y * 19349663 ^ salt * 83492791;
            h = (h ^ (h >> 13)) * 1274126177;
            // Masking off the sign bit keeps the result non-negative, so every caller's % n lands
            // in 0..n-1.
            return (h ^ (h >> 16)) & 0x7fffffff;
        }

        // Street walls and the ramparts share this order of heights; Scenery uses
        // it too, so the gate beside a wall is the same size as the wall.
        public static float TownH(int x, int y, int side)
            => 2.75f + Hash(x, y, side) % 4 * 0.35f;

        /// <summary>
        /// Gives 0.9 to 2.15 in steps of .25. Salt side + 9 keeps it independent of TownH for the
        /// same edge.
        /// </summary>
        static float RuinH(int x, int y, int side)
            => 0.9f + Hash(x, y, side + 9) % 6 * 0.25f;

        // Neighbouring pairs of cells along a street share a facade.
        static int FacadeVar(int x, int y, int side)
        {
            // Side 0 is a north edge running along x, so halving x lets cells 2k and 2k+1 share a
            // variant. Side 1 halves y instead. The result, 0 to 5, indexes Build's six facade
            // batches.
            int fx = side == 0 ? x >> 1 : x;
            int fy = side == 0 ? y : y >> 1;
            return Hash(fx, fy, side + 40) % 6;
        }

        // Height of a plain wall by look.
        static float EdgeH(Look look, int x, int y, int side) => look switch
        {
            Look.Town => TownH(x, y, side),
            Look.Ruins => RuinH(x, y, side),
            Look.Wilds => 1.0f,
            Look.Bridge => 0.95f,
            _ => Height
        };

        // Edge value for a cell's side d, read from the map's own edges the
        // same way the logic reads its cell. Out of the map it is solid.
        public static int EdgeType(MapData m, int cx, int cy, int d)
        {
            // d is 0 north, 1 east, 2 south, 3 west. Only north and west walls are stored, so
            // south reads the next row's north wall and east reads the next column's west wall.
            // Off the last row or column the result is 1, meaning solid.
            if (cx < 0 || cy < 0 || cx >= m.width || cy >= m.height) return 1;
            return d switch
            {
                0 => m.NorthWall(cx, cy),
                3 => m.WestWall(cx, cy),
                2 => cy + 1 < m.height ? m.NorthWall(cx, cy + 1) : 1,
                _ => cx + 1 < m.width ? m.WestWall(cx + 1, cy) : 1
            };
        }

        // Door (2) counts as open on foot, like no edge at all (0).
        static bool Passable(MapData m, int cx, int cy, int d)
        {
            // Any value other than 0 or 2 blocks the flood fill and the deck direction test.
            int e = EdgeType(m, cx, cy, d);
            return e == 0 || e == 2;
        }

        /// <summary>
        /// Step tables indexed by the same d as EdgeType. North is y - 1 because rows grow
        /// southward, and CellCenter maps growing y to negative z.
        /// </summary>
        static readonly int[] DX = { 0, 1, 0, -1 };
        static readonly int[] DY = { -1, 0, 1, 0 };

        // The largest component of squares reachable along the map's own
        // edges. The bridge deck stands on that reach only.
        public static bool[,] DeckMask(MapData m)
        {
            // comp holds a component label per square, with 0 meaning unvisited. size[c] counts
            // the squares that carry label c.
            var comp = new int[m.width, m.height];
            var size = new List<int> { 0 };
            var fill = new Queue<Vector2Int>();
            for (int sy = 0; sy < m.height; sy++)
            for (int sx = 0; sx < m.width; sx++)
            {
                // A square already labelled was reached by an earlier fill.
                if (comp[sx, sy] != 0) continue;
                // Labels are handed out in row-major order starting at 1. Every square gets one,
                // so a walled-in square forms its own component of size 1.
                int c = size.Count; size.Add(0); comp[sx, sy] = c;
                fill.Enqueue(new Vector2Int(sx, sy));
                while (fill.Count > 0)
                {
                    var p = fill.Dequeue();
                    size[c]++;
                    for (int d = 0; d < 4; d++)
                    {
                        // Passable can be true on the top row or left column when the border edge
                        // is open, so the bounds check below is still needed.
                        if (!Passable(m, p.x, p.y, d)) continue;
                        int nx = p.x + DX[d], ny = p.y + DY[d];
                        if (nx < 0 || ny < 0 || nx >= m.width || ny >= m.height
                            || comp[nx, ny] != 0) continue;
                        comp[nx, ny] = c; fill.Enqueue(new Vector2Int(nx, ny));
                    }
                }
            }
            int best = 1; // component 0 is unused, it marks an unvisited square
            // Strict > keeps the earliest-found component when sizes tie. If the map has no
            // squares the loop never runs, and the deck array is empty.
            for (int c = 2; c < size.Count; c++) if (size[c] > size[best]) best = c;
            var deck = new bool[m.width, m.height];
            for (int sy = 0; sy < m.height; sy++)
            for (int sx = 0; sx < m.width; sx++)
                deck[sx, sy] = comp[sx, sy] == best;
            return deck;
        }

        // The plank road runs along whichever pair of sides opens onto the
        // deck; where both pairs do, the cell hash picks one.
        public static bool DeckRunsNS(MapData m, bool[,] deck, int cx, int cy)
        {
            // The road runs north–south if the north or south side is open onto a deck square.
            bool runNS = (Passable(m, cx, cy, 0) && cy > 0 && deck[cx, cy - 1])
                      || (Passable(m, cx, cy, 2) && cy + 1 < m.height && deck[cx, cy + 1]);
            bool lapEW = (Passable(m, cx, cy, 1) && cx + 1 < m.width && deck[cx + 1, cy])
                      || (Passable(m, cx, cy, 3) && cx > 0 && deck[cx - 1, cy]);
            // Only north–south opening gives true. Both directions open gives true on an even
            // hash. Only east–west, or no open side at all, gives false, so the road runs
            // east–west.
            return runNS && !lapEW || runNS && lapEW && (Hash(cx, cy, 3) & 1) == 0;
        }

        /// <summary>
        /// Called once per map. It replaces the static slum state and the Scenery fields set below,
        /// so two maps can't be built at once.
        /// </summary>
        public static GameObject Build(MapData m, bool roofed)
        {
            var look = LookFor(m.id);
            // The roof flag comes from Indoor(m.id); whatever the caller passed is replaced here.
            roofed = Indoor(m.id);
            // SiegeMode is set on every build, so a previous map's siege state never carries over.
            Slum.SiegeMode = Slum.Siege(m.id) && look == Look.Town;
            bool slum = (Slum.Is(m.id) || Slum.SiegeMode) && look == Look.Town;
            // Set before any texture or light is chosen below.
            Scenery.Grim = slum;           // texture and light choices below ask once
            // BeginSlum must run before the cell loop, because AddEdge checks sl to decide whether
            // an edge becomes slum geometry.
            if (slum) BeginSlum(m); else sl = null;
            var root = new GameObject("Dungeon");
            Scenery.Map = m;         // the street's facades read its own tile bank

            // Wall batches are indexed by the edge type clamped to 1..3. The six facades match
            // FacadeVar's range. The eight floor kinds match the 3-bit kind read from each square.
            Batch[] walls = new Batch[4];
            for (int s = 0; s < 4; s++) walls[s] = new Batch();
            Batch[] fac = new Batch[6];
            for (int i = 0; i < fac.Length; i++) fac[i] = new Batch();
            var trim = new Batch();
            Batch door = new Batch();
            var floorKinds = new Batch[8];
            for (int t = 0; t < 8; t++) floorKinds[t] = new Batch();
            Batch bridgeDeck = new Batch(), roof = new Batch();
            Batch gables = new Batch(), bridgeRoof = new Batch();

            // Half a cell, 1 unit, the offset from a cell centre to its corners.
            float w = Cell * 0.5f;
            bool[,] deck = (look == Look.Bridge) ? DeckMask(m) : null;

            for (int y = 0; y < m.height; y++)
            for (int x = 0; x < m.width; x++)
            {
                // Corners of the cell: c0 is south-west, c1 north-west, c2 north-east and c3
                // south-east. North has the larger z because rows run toward -z. For cell (3,2)
                // the centre is (6,0,-4), and c1 is (5,0,-3).
                var c = CellCenter(x, y);
                var c0 = new Vector3(c.x - w, 0, c.z - w);
                var c1 = new Vector3(c.x - w, 0, c.z + w);
                var c2 = new Vector3(c.x + w, 0, c.z + w);
                var c3 = new Vector3(c.x + w, 0, c.z - w);

                if (look == Look.Bridge)
                {
                    // Deck squares get planks and a pitched roof. Any other bridge square is
                    // water, with world-space UVs so neighbouring squares join seamlessly.
                    if (deck[x, y])                      // walking island: dry deck
                    {
                        // A north–south deck square uses QuadT's turned UVs in its own batch. An
                        // east–west square goes to floor kind 1, which later gets the same plank
                        // texture.
                        if (DeckRunsNS(m, deck, x, y)) bridgeDeck.QuadT(c0, c1, c2, c3);
                        else floorKinds[1].Quad(c0, c1, c2, c3, 1f, 1f);
                        // The bridge roof ridge follows the road: RoofX puts the ridge along z for
                        // north–south, RoofZ puts it along x for east–west. Eaves are at 2.65, the
                        // rise is .95 and the half-width 1.45.
                        if (DeckRunsNS(m, deck, x, y))
                            RoofX(bridgeRoof, c.x, c.z - w, c.z + w, .95f, 2.65f, 1.45f);
                        else
                            RoofZ(bridgeRoof, c0.x, c0.x + w * 2, c.z, .95f, 2.65f, 1.45f);
                    }
                    else floorKinds[0].QuadWorld(c0, c1, c2, c3, 1f / 14f);  // the water
                }
                else
                {
                    // Each square carries its own floor kind from the map.
                    int k = m.Byte1(x, y) >> 4 & 7;
                    // On map 70, kind 0 squares are water, drawn with world UVs like the bridge
                    // water.
                    bool pier = m.id == 70 && k == 0;
                    if (pier) floorKinds[0].QuadWorld(c0, c1, c2, c3, 1f / 14f);
                    else if (slum) floorKinds[k].QuadWorld(c0, c1, c2, c3, .25f);
                    else floorKinds[k].Quad(c0, c1, c2, c3, 1f, 1f);
                }
                // The ceiling is a flat quad at Height over every square.
                if (roofed)
                    roof.Quad(new Vector3(c0.x, Height, c0.z), new Vector3(c1.x, Height, c1.z),
                              new Vector3(c2.x, Height, c2.z), new Vector3(c3.x, Height, c3.z), 1f, 1f);

                // The bridge is a flat deck over water: no edge runs along it.
                if (look != Look.Bridge)
                {
                    // Each side of a cell is the map's own edge value. Open
                    // sides on the north and west border get a doorway, except
                    // out in the wilds; the south and east border are walled.
                    int north = m.NorthWall(x, y), west = m.WestWall(x, y);
                    if (north != 0) AddEdge(look, walls, fac, trim, door, gables, true, north,
                        c0.x, c2.x, c1.z, x, y, 0);
                    if (west != 0) AddEdge(look, walls, fac, trim, door, gables, false, west,
                        c0.z, c1.z, c0.x, x, y, 1);
                    if (look != Look.Wilds)
                    {
                        // An open edge on the top row or left column becomes a type 2 doorway, so
                        // the map edge shows a way out instead of a gap.
                        if (y == 0 && north == 0)
                            AddEdge(look, walls, fac, trim, door, gables, true, 2,
                                c0.x, c2.x, c1.z, x, y, 0);
                        if (x == 0 && west == 0)
                            AddEdge(look, walls, fac, trim, door, gables, false, 2,
                                c0.z, c1.z, c0.x, x, y, 1);
                    }
                    // The last row and last column close with a solid type 1 wall. It is hashed as
                    // the edge of the cell beyond, so its height and dressing follow the same
                    // rules as any other shared edge.
                    if (y == m.height - 1)   // south: the neighbour's north edge
                        AddEdge(look, walls, fac, trim, door, gables, true, 1,
                            c0.x, c2.x, c0.z, x, y + 1, 0);
                    if (x == m.width - 1)    // east: the neighbour's west edge
                        AddEdge(look, walls, fac, trim, door, gables, false, 1,
                            c0.z, c1.z, c3.x, x + 1, y, 1);
                }
            }

            // Tints for the three wall sets.
            Color[] gritTint = { Color.white, new Color(.85f, .80f, .72f), new Color(.72f, .50f, .30f),
                new Color(.95f, .78f, .40f) };

            // One material per wall type, 1 to 3, matching the clamped index AddEdge writes to.
            // Spawn skips empty batches, so town maps, whose edges go to facades, get no wall
            // objects here.
            for (int s = 1; s < 4; s++)
            {
                Texture2D wallTex;
                switch (look)
                {
                    // A case guarded by 'when' has to come before the plain case for the same
                    // look, or the plain case would catch map 74 first.
                    case Look.Wilds when m.id == 74:
                        wallTex = ProceduralArt.Planks(s == 2
                            ? new Color(.50f, .40f, .30f) : new Color(.46f, .44f, .42f), 3 + s);
                        break;
                    case Look.Wilds:
                        wallTex = s == 2 ? ProceduralArt.Planks(new Color(.55f, .38f, .22f), 3)
                                         : ProceduralArt.Foliage(new Color(.20f, .46f, .20f), 5 * s, false);
                        break;
                    case Look.Ruins:
                        wallTex = ProceduralArt.Bricks(new Color(.50f, .50f, .48f) * (s == 2 ? .8f : 1f), 13 * s);
                        break;
                    case Look.Town:
                        wallTex = ProceduralArt.Planks(new Color(.62f, .40f, .22f), 3);
                        break;
                    case Look.Dungeon when m.id == 97:
                        wallTex = s == 2 ? ProceduralArt.Planks(new Color(.30f, .20f, .14f), 12)
                                         : Scenery.CavernRock(new Color(.75f, .68f, .78f), 3 + s, false);
                        break;
                    default:
                    {
                        // Dungeon and Bridge fall here. The wall tone from Palette scales the tint
                        // chosen for this wall type, and the seed 11 * s varies the brick layout
                        // between types.
                        Palette(m.id, out Color wallTone, out _, out _, out _);
                        wallTex = ProceduralArt.Bricks(gritTint[s] * wallTone, 11 * s);
                        break;
                    }
                }
                Material wmat = null;
                // Cave rock replaces the textured material only on dungeon maps whose rock level
                // is at least 2. Otherwise the texture chosen above is used.
                if (look == Look.Dungeon && Scenery.RockLevel(m.id, out int level) && level >= 2)
                    wmat = Scenery.CaveRockMaterial(m.id, .85f, .15f);
                if (wmat == null) wmat = MakeMaterial(wallTex, 1f);
                Spawn(root, "Walls" + s, walls[s], wmat);
            }
            // Each facade variant gets a seed of m.id * 5 + i, so the six variants differ within a
            // map and between maps.
            for (int i = 0; i < fac.Length; i++)
                if (fac[i].v.Count > 0) Spawn(root, "Facade" + i, fac[i],
                    MakeMaterial(slum ? Facades.MakeSlum(i, m.id * 5 + i)
                                      : Facades.Make(i, m.id * 5 + i), 1f));

            Spawn(root, "Trim", trim, MakeMaterial(ProceduralArt.Bricks(
                slum ? new Color(.40f, .37f, .34f) : new Color(.66f, .64f, .60f), 77), 1f));
            // The door batch is what AddEdge receives as 'leaves', so this plank material covers
            // the door leaves TownDoor adds.
            Spawn(root, "Doors", door, MakeMaterial(ProceduralArt.Planks(slum
                ? new Color(.28f, .18f, .11f) : new Color(.50f, .32f, .18f), 12), 1f));

            // One tint per floor kind.
            Color[] floorTint = { new Color(.55f, .55f, .55f), new Color(.35f, .60f, .30f),
                new Color(.30f, .45f, .75f), new Color(.65f, .55f, .35f), new Color(.70f, .40f, .35f),
                new Color(.55f, .40f, .70f), new Color(.35f, .65f, .65f), new Color(.65f, .65f, .65f) };

            for (int t = 0; t < 8; t++)
            {
                // Floor kinds that no square uses get no texture, material or object.
                if (floorKinds[t].v.Count == 0) continue;
                Texture2D floorTex;
                bool shimmer = false;
                // The slum ground texture is the same for every kind. Slum.GroundTint and
                // GroundGloss below tell the kinds apart.
                if (slum) floorTex = Slum.GroundTexture();
                else if (look == Look.Town)
                {
                    Color street = new Color(.66f, .62f, .56f);
                    Color tone = floorTint[t];
                    // Town kinds 0 and 3 keep the plain street colour. The others move 25% toward
                    // their tint.
                    floorTex = ProceduralArt.Cobbles(Color.Lerp(street, tone,
                        (t == 0 || t == 3) ? 0f : .25f), 5 + t);
                }
                else if (look == Look.Wilds && m.id == 70 && t == 0)
                {
                    floorTex = ProceduralArt.Water(new Color(.05f, .18f, .40f),
                        new Color(.55f, .78f, .95f), 3);
                    shimmer = true;
                }
                else if (look == Look.Wilds && m.id == 70 && t == 2)
                    floorTex = ProceduralArt.Foliage(new Color(.50f, .42f, .30f), 5 + t, true);
                else if (look == Look.Wilds && m.id == 74) // packed snow, not grass
                    floorTex = ProceduralArt.Foliage(t == 3 || t == 4
                        ? new Color(.55f, .55f, .58f) : new Color(.740f, .770f, .840f), 5 + t, true);
                else if (look == Look.Wilds)
                    floorTex = ProceduralArt.Foliage(t == 3 || t == 4
                        ? new Color(.42f, .34f, .22f) : new Color(.20f, .40f, .16f), 5 + t, true);
                else if (look == Look.Ruins)
                    floorTex = (t == 0 || t == 7)
                        ? ProceduralArt.Cobbles(new Color(.50f, .50f, .48f), 5 + t)
                        : ProceduralArt.Foliage(new Color(.24f, .40f, .20f), 5 + t, true);
                else if (look == Look.Bridge)
                {
                    // On a bridge, kind 1 holds only the east–west deck squares and kind 0 only
                    // water, so 1 gets planks and every other kind gets water.
                    if (t == 1) floorTex = ProceduralArt.Planks(new Color(.55f, .38f, .22f), 2);
                    else
                    {
                        floorTex = ProceduralArt.Water(new Color(.05f, .20f, .38f),
                            new Color(.60f, .82f, .95f), 5);
                        shimmer = true;
                    }
                }
                else if (m.id == 97)
                    floorTex = Scenery.CavernRock(new Color(.55f, .52f, .62f), 20 + t, true);
                else
                {
                    Palette(m.id, out _, out Color floorTone, out _, out _);
                    floorTex = ProceduralArt.Flagstones(floorTint[t] * floorTone, 5 + t);
                }
                // Floors take cave rock on any dungeon map that has a rock level, not only level 2
                // and above as walls require. Slums never reach this.
                Material floorMat = look == Look.Dungeon && !slum && Scenery.RockLevel(m.id, out _)
                    ? Scenery.CaveRockMaterial(m.id, .7f, .22f) : null;
                // smooth 9 gives water a glossiness of .72, against .08 for other floors.
                if (floorMat == null) floorMat = MakeMaterial(floorTex, shimmer ? 9f : 1f);
                // In a slum the material colour and gloss come from Slum for each kind, replacing
                // the material's defaults.
                if (slum)   // one scheme across the whole slum: shared plates, tuned wet
                {
                    floorMat.color = Slum.GroundTint(t);
                    if (floorMat.HasProperty("_Glossiness"))
                        floorMat.SetFloat("_Glossiness", Slum.GroundGloss(t));
                }

                var fGo = Spawn(root, "Floor" + t, floorKinds[t], floorMat);
                if (shimmer && fGo != null)   // slow drift reads as moving water
                {
                    // The water plane drifts its own shared material. On a bridge it is lowered
                    // .45 so the deck stands above the water.
                    fGo.AddComponent<WaterScroll>().mat = fGo.GetComponent<MeshRenderer>().sharedMaterial;
                    if (look == Look.Bridge) fGo.transform.position = new Vector3(0, -.45f, 0);
                }
            }

            // The north–south deck uses the same plank colour and seed as the east–west deck
            // squares, so both directions match.
            if (bridgeDeck.v.Count > 0) Spawn(root, "DeckNS", bridgeDeck,
                MakeMaterial(ProceduralArt.Planks(new Color(.55f, .38f, .22f), 2), 1f));
            Material rockRoof = look == Look.Dungeon && Scenery.RockLevel(m.id, out _)
                ? Scenery.CaveRockMaterial(m.id, .55f, .08f) : null;
            // Roofed maps with cave rock use it for the ceiling. Other roofed maps use cavern rock
            // on map 97 and dark flagstones elsewhere.
            if (roofed && rockRoof != null) Spawn(root, "Roof", roof, rockRoof);
            else if (roofed)
                Spawn(root, "Roof", roof, MakeMaterial(
                    m.id == 97 ? Scenery.CavernRock(new Color(.50f, .45f, .55f), 41, false)
                               : ProceduralArt.Flagstones(new Color(.40f, .38f, .42f), 99), 1f));
            if (gables.v.Count > 0) Spawn(root, "Roofs", gables, MakeMaterial(
                    ProceduralArt.Cobbles(new Color(.7f, .30f, .20f), 21), 1f));
            if (bridgeRoof.v.Count > 0) Spawn(root, "BridgeRoof", bridgeRoof, MakeMaterial(
                    ProceduralArt.Planks(new Color(.34f, .22f, .14f), 41), 1f));

            // Must come after the cell loop, which filled the slum batches through SlumEdge.
            if (slum) SpawnSlum(root);

            // Every outdoor look, and dungeon-looking maps with id 71 or lower, get Scenery's sky
            // and sun.
            if (look != Look.Dungeon || m.id <= 71)
                Scenery.SkyAndSun(root, look, m.id);
            if (!slum) Scenery.Props(root, m, look);
            if (m.id == 74) Scenery.Snowfall(root);        // the one snowy scene
            if (m.id == 92) Scenery.Underwater(root);
            Scenery.Nexuses(root, m);

            if (look == Look.Bridge)
            {
                // A river wide enough to cross: one plane under the deck, the same
                // texture and drift as the water squares, broad enough to be seen over.
                var mid = CellCenter(m.width / 2, m.height / 2);
                var river = GameObject.CreatePrimitive(PrimitiveType.Plane);
                // Object.Destroy takes effect later in the frame, but the river is never meant to
                // be walked on, so its collider is removed.
                Object.Destroy(river.GetComponent<Collider>());
                river.name = "River";
                river.transform.SetParent(root.transform, false);
                // At -.47 the river sits .02 below the lowered water squares, so the two planes
                // don't lie at the same height.
                river.transform.position = new Vector3(mid.x, -.47f, mid.z);
                river.transform.localScale = new Vector3(20, 1, 20);
                var water = MakeMaterial(ProceduralArt.Water(new Color(.05f, .20f, .38f),
                    new Color(.60f, .82f, .95f), 5), 9);
                // 14 repeats over 200 units is about one repeat per 14.3 units, close to the water
                // squares' 1/14 world scale.
                water.mainTextureScale = new Vector2(14, 14);
                river.GetComponent<MeshRenderer>().sharedMaterial = water;
                river.AddComponent<WaterScroll>().mat = water;

                AddBridgeDetails(root, m, deck);
            }
            if (look == Look.Town)
            {
                // SlumScene reads SlumEdges, which SlumEdge filled during the cell loop, so this
                // has to run before sl is cleared.
                if (slum) { Scenery.SlumScene(root, m, SlumEdges); }
                else { Scenery.TownExtras(root, m); }
                // One figure per 55 squares, kept between 5 and 18. For example 16 × 16 = 256
                // gives 4, raised to 5; 32 × 32 = 1024 gives 18.
                Scenery.Crowd(root, m, Mathf.Clamp(m.width * m.height / 55, 5, 18));
            }
            // Clearing sl sends any later AddEdge call down the ordinary path.
            if (slum) sl = null;
            if (look == Look.Wilds)
                Scenery.Treeline(root, m);
            // Only dungeon interiors, past map 71, get torches and dressing.
            if (Indoor(m.id))
            {
                Scenery.Torches(root, m);
                Scenery.DungeonDressing(root, m);
            }

            return root;
        }

        // One edge of the map, dressed by what it is: a house front with its
        // gable in town, a wall or doorway elsewhere, rubble on top of ruins.
        static void AddEdge(Look look, Batch[] walls, Batch[] facade, Batch trim, Batch leaves,
                            Batch gables, bool alongX, int type, float a0, float a1, float fix,
                            int hx, int hy, int side)
        {
            // While slum state is set, every town edge is drawn by SlumEdge instead; facade, trim
            // and door batches still receive its geometry.
            if (sl != null && look == Look.Town)
            {
                SlumEdge(facade, trim, leaves, alongX, type, a0, a1, fix, hx, hy, side);
                return;
            }
            // Edges are hashed by hx, hy and side rather than by position, so an edge keeps its
            // height whichever loop step adds it.
            float hh = EdgeH(look, hx, hy, side);
            bool door = type == 2;
            // A wilds doorway stands 2.6 tall against 1.0 hedges, so gates read clearly.
            if (look == Look.Wilds && door) hh = 2.6f;

            if (look == Look.Town)
            {
                int v = FacadeVar(hx, hy, side);
                // A real doorway is a hole, with stone above it and a jamb each side.
                if (door) TownDoor(facade[v], trim, leaves, alongX, a0, a1, fix, hh);
                else if (alongX) facade[v].Quad(new Vector3(a0, 0, fix), new Vector3(a1, 0, fix),
                    new Vector3(a1, hh, fix), new Vector3(a0, hh, fix), 1, 1);
                else facade[v].Quad(new Vector3(fix, 0, a0), new Vector3(fix, 0, a1),
                    new Vector3(fix, hh, a1), new Vector3(fix, hh, a0), 1, 1);
                // Gable rise is .85, 1.03 or 1.21. The roof sits on the facade top with eaves .5
                // either side of the wall line.
                float depth = 0.85f + Hash(hx, hy, side + 5) % 3 * .18f;
                if (alongX) RoofZ(gables, a0, a1, fix, depth, hh, .5f);
                else RoofX(gables, fix, a0, a1, depth, hh, .5f);
                return;
            }
            // The vertical texture scale is half the wall height, so bricks repeat every 2 units.
            // A 2.5 wall gets v from 0 to 1.25.
            float vs = hh * .5f;
            // Type 2, a door, lands in walls[2]. Any type above 3 shares walls[3].
            var batch = walls[Mathf.Clamp(type, 1, 3)];
            if (door)
            {
                // North and south edges use DoorZ, which builds in a fixed z plane; west edges use
                // DoorX.
                if (alongX) DoorZ(batch, a0, a1, fix, hh, vs);
                else DoorX(batch, fix, a0, a1, hh, vs);
            }
            else if (alongX) batch.Quad(new Vector3(a0, 0, fix), new Vector3(a1, 0, fix),
                new Vector3(a1, hh, fix), new Vector3(a0, hh, fix), 1, vs);
            else batch.Quad(new Vector3(fix, 0, a0), new Vector3(fix, 0, a1),
                new Vector3(fix, hh, a1), new Vector3(fix, hh, a0), 1, vs);

            if (look == Look.Ruins && !door)
            {
                // Broken stone on the ruin edges: a low rubble course on top,
                // sometimes a toppled pillar on the ground.
                int hr = Hash(hx, hy, side + 70);
                // One to three rubble blocks. Each block reads its own shifted bits of hr for
                // position, height and width.
                int rubble = 1 + hr % 3;
                for (int ch = 0; ch < rubble; ch++)
                {
                    // Four bits give a position 0 to 1 along the edge. Lerp keeps each block .2
                    // inside the edge ends.
                    float along = (hr >> (3 + ch * 4) & 15) / 15f;
                    // Block heights run .18 to .53 and widths .30 to .58. Each block is centred
                    // half its height above the wall top, so it sits on top of the wall.
                    float blockH = .18f + (hr >> (5 + ch * 3) & 7) * .05f;
                    float blockW = .30f + (hr >> (2 + ch * 5) & 7) * .04f;
                    float ua0 = Mathf.Lerp(a0 + .20f, a1 - .20f, along);
                    Vector3 c = alongX ? new Vector3(ua0, hh + blockH * .5f, fix)
                                       : new Vector3(fix, hh + blockH * .5f, ua0);
                    batch.Box(c, alongX ? new Vector3(blockW, blockH, .34f)
                                        : new Vector3(.34f, blockH, blockW));
                }
                // About one edge in three also gets a fallen pillar. Bit 3 of hr picks which face
                // of the wall it lies against.
                if (hr % 3 == 0)   // a fallen pillar lying against the base
                {
                    float off = (hr & 8) == 0 ? .30f : -.30f;
                    float ua0 = Mathf.Lerp(a0 + .3f, a1 - .3f, (hr >> 9 & 7) / 7f);
                    Vector3 c = alongX ? new Vector3(ua0, .13f, fix + off)
                                       : new Vector3(fix + off, .13f, ua0);
                    batch.Box(c, new Vector3(.45f, .26f, .40f));
                    // A smaller second box, offset up and along, makes the pillar look broken
                    // rather than one block.
                    batch.Box(c + new Vector3(.18f, .20f, .10f), new Vector3(.28f, .24f, .28f));
                }
            }
        }

        // A real doorway: jambs, a lintel, the wall over the opening, and a soft
        // quad of light canted out of the door. u runs along the edge from a0,
        // height up from the floor.
        static void TownDoor(Batch face, Batch trim, Batch leaves, bool alongX,
                             float a0, float a1, float fix, float hh)
        {
            // span is 2 for a cell edge. Jambs take .32 at each end, leaving 1.36 open.
            float span = a1 - a0;
            // Maps a distance along the edge and a height to world space for either orientation.
            Vector3 Pt(float u, float y) => alongX ? new Vector3(a0 + u, y, fix)
                                                   : new Vector3(fix, y, a0 + u);
            trim.Quad(Pt(0, 0), Pt(.32f, 0), Pt(.32f, hh), Pt(0, hh), .16f, hh * .5f);     // jamb 1
            trim.Quad(Pt(span - .32f, 0), Pt(span, 0), Pt(span, hh), Pt(span - .32f, hh),
                      .16f, hh * .5f);
            // TownH is never below 2.75, so the lintel top at 2.68 always stays under the facade
            // top.
            float eave = 2.68f;   // the top of the lintel
            trim.Quad(Pt(.32f, 2.30f), Pt(span - .32f, 2.30f),
                      Pt(span - .32f, eave), Pt(.32f, eave), .7f, .2f);
            // The wall over the door takes the matching slice of the facade texture, so it lines
            // up with neighbouring facades. For span 2 and hh 2.75, u runs .16 to .84 and v runs
            // .975 to 1.
            face.QuadRect(Pt(.32f, eave), Pt(span - .32f, eave), Pt(span - .32f, hh), Pt(.32f, hh),
                          .32f / span, eave / hh, 1 - .32f / span, 1f);                    // wall over the door
            // For a north edge -z points into the cell at hx,hy; for a west edge +x does.
            Vector3 inward = alongX ? new Vector3(0, 0, -1) : new Vector3(1, 0, 0);
            Vector3 doorOut = alongX ? new Vector3(1, 0, 0) : new Vector3(0, 0, 1);         // along the wall
            float tilt = 78f * Mathf.Deg2Rad;
            float drop = 0.66f;
            Vector3 b0 = Pt(.32f, 0f);
            // The leaf swings from the first jamb: cos 78° × .66 ≈ .14 along the wall and sin 78°
            // × .66 ≈ .65 inward.
            Vector3 b1 = b0 + doorOut * Mathf.Cos(tilt) * drop + inward * Mathf.Sin(tilt) * drop;
            // The leaf stands from .03 to 2.25, just below the lintel at 2.30.
            leaves.Quad(b0 + Vector3.up * .03f, b1 + Vector3.up * .03f,
                        b1 + Vector3.up * 2.25f, b0 + Vector3.up * 2.25f, 1, 1);
        }

        // ---- building roofs --------------------------------------------------

        // A pitched roof along the edge: two slopes from the eaves at y, w either
        // side of the ridge line, up to the ridge at y + r, and the two end gables.
        static void RoofZ(Batch b, float x0, float x1, float z, float r, float y, float w)
        {
            // Each slope runs from an eave line, w to one side of the ridge at height y, up to the
            // ridge at y + r. The u scale 2 tiles the roof texture twice along it.
            b.Quad(new Vector3(x0, y, z - w), new Vector3(x1, y, z - w), new Vector3(x1, y + r, z), new Vector3(x0, y + r, z), 2, 1);
            b.Quad(new Vector3(x0, y, z + w), new Vector3(x1, y, z + w), new Vector3(x1, y + r, z), new Vector3(x0, y + r, z), 2, 1);
            // Each gable end is a triangle given as a quad whose last two corners are both the
            // ridge end.
            b.Quad(new Vector3(x0, y, z - w), new Vector3(x0, y, z + w), new Vector3(x0, y + r, z), new Vector3(x0, y + r, z), 1, 1);
            b.Quad(new Vector3(x1, y, z - w), new Vector3(x1, y, z + w), new Vector3(x1, y + r, z), new Vector3(x1, y + r, z), 1, 1);
        }

        static void RoofX(Batch b, float x, float z0, float z1, float r, float y, float w)
        {
            // Same roof as RoofZ, turned so the ridge runs along z at x.
            b.Quad(new Vector3(x - w, y, z0), new Vector3(x - w, y, z1), new Vector3(x, y + r, z1), new Vector3(x, y + r, z0), 2, 1);
            b.Quad(new Vector3(x + w, y, z0), new Vector3(x + w, y, z1), new Vector3(x, y + r, z1), new Vector3(x, y + r, z0), 2, 1);
            b.Quad(new Vector3(x - w, y, z0), new Vector3(x + w, y, z0), new Vector3(x, y + r, z0), new Vector3(x, y + r, z0), 1, 1);
            b.Quad(new Vector3(x - w, y, z1), new Vector3(x + w, y, z1), new Vector3(x, y + r, z1), new Vector3(x, y + r, z1), 1, 1);
        }

        static void DoorZ(Batch b, float x0, float x1, float z, float hh, float vs)
        {
            // Each jamb takes 20% of the edge and the lintel starts at 80% of the height. For span
            // 2 and hh 2.5 that leaves an opening 1.2 wide and 2.0 high.
            float cut = (x1 - x0) * .2f; float top = hh * .8f;
            b.Quad(new Vector3(x0, 0, z), new Vector3(x0 + cut, 0, z), new Vector3(x0 + cut, hh, z), new Vector3(x0, hh, z), .2f, vs);
            b.Quad(new Vector3(x1 - cut, 0, z), new Vector3(x1, 0, z), new Vector3(x1, hh, z), new Vector3(x1 - cut, hh, z), .2f, vs);
            // The lintel's v scale is a fifth of the wall's, since it is a fifth of the wall's
            // height.
            b.Quad(new Vector3(x0 + cut, top, z), new Vector3(x1 - cut, top, z), new Vector3(x1 - cut, hh, z), new Vector3(x0 + cut, hh, z), .6f, vs * .2f);
        }
        static void DoorX(Batch b, float x, float z0, float z1, float hh, float vs)
        {
            // Same doorway as DoorZ, built in a fixed x plane for west edges.
            float cut = (z1 - z0) * .2f; float top = hh * .8f;
            b.Quad(new Vector3(x, 0, z0), new Vector3(x, 0, z0 + cut), new Vector3(x, hh, z0 + cut), new Vector3(x, hh, z0), .2f, vs);
            b.Quad(new Vector3(x, 0, z1 - cut), new Vector3(x, 0, z1), new Vector3(x, hh, z1), new Vector3(x, hh, z1 - cut), .2f, vs);
            b.Quad(new Vector3(x, top, z0 + cut), new Vector3(x, top, z1 - cut), new Vector3(x, hh, z1 - cut), new Vector3(x, hh, z0 + cut), .6f, vs * .2f);
        }

        static Material MakeMaterial(Texture2D tex, float smooth)
        {
            // Falls back to the legacy diffuse shader when Standard isn't found.
            var shader = Shader.Find("Standard") ?? Shader.Find("Legacy Shaders/Diffuse");
            var mat = new Material(shader) { mainTexture = tex };
            // The legacy shader may lack _Glossiness, so it is checked first. smooth 1 gives .08
            // and smooth 9 gives .72.
            if (mat.HasProperty("_Glossiness")) mat.SetFloat("_Glossiness", 0.08f * smooth);
            return mat;
        }

        // Timber piers under every other deck square, set across the plank run.
        static void AddBridgeDetails(GameObject root, MapData m, bool[,] deck)
        {
            var mat = MakeMaterial(ProceduralArt.Planks(new Color(.45f, .30f, .18f), 4), 1f);
            for (int y = 0; y < m.height; y++)
            for (int x = 0; x < m.width; x++)
            {
                // Piers stand only under deck squares whose x + y is even, a checkerboard.
                if (!deck[x, y] || (x + y) % 2 != 0) continue;
                var c = CellCenter(x, y);
                bool ns = DeckRunsNS(m, deck, x, y);
                var pier = GameObject.CreatePrimitive(PrimitiveType.Cube);
                Object.Destroy(pier.GetComponent<Collider>());
                pier.transform.SetParent(root.transform, false);
                // A cube 1.5 tall centred at -.75 spans -1.5 to 0, reaching up to the deck
                // surface.
                pier.transform.position = new Vector3(c.x, -.75f, c.z);
                // The 2.2 length lies across the plank run: wide in x for a north–south deck, wide
                // in z for an east–west one.
                pier.transform.localScale = ns ? new Vector3(2.2f, 1.5f, .45f) : new Vector3(.45f, 1.5f, 2.2f);
                pier.GetComponent<MeshRenderer>().sharedMaterial = mat;
            }
        }

        // One mesh object under root for a batch; nothing when the batch is empty.
        static GameObject Spawn(GameObject root, string name, Batch b, Material mat)
        {
            // Returns null for an empty batch, so callers must check the result before using it,
            // as the water setup does.
            if (b.v.Count == 0) return null;
            var go = new GameObject(name);
            go.transform.SetParent(root.transform, false);
            // Each call builds a new mesh from the batch's current lists.
            go.AddComponent<MeshFilter>().sharedMesh = b.ToMesh();
            go.AddComponent<MeshRenderer>().sharedMaterial = mat;
            return go;
        }

        // ---- slum battleground ----------------------------------------------

        // Progressive destruction: every wall edge carries its own state —
        // rubble beneath it, rafters left standing — and roofs go from whole
        // through holed to iron. Each edge is published for the scene dressing.

        sealed class SlumBatches
        {
            /// <summary>
            /// Filled by SlumEdge and SlumRoof through the static sl. Each batch becomes one mesh
            /// with its own material in SpawnSlum.
            /// </summary>
            public readonly Batch rubble = new Batch();   // bricks: piles and chunks
            public readonly Batch beams = new Batch();    // the standing skeletons
            public readonly Batch metal = new Batch();    // iron roofs
            public readonly Batch roof = new Batch();     // whole and holed roofs
        }
        /// <summary>
        /// Non-null only between BeginSlum and the end of a slum Build; AddEdge tests it to choose
        /// the slum path.
        /// </summary>
        static SlumBatches sl;
        /// <summary>
        /// Map width and height, used by SlumEdge to tell border edges, including the south and
        /// east ones hashed one cell beyond the map.
        /// </summary>
        static int slW, slH;
        /// <summary>
        /// Filled in edge order during Build. Public and static, so it still holds the last slum
        /// map's edges until the next BeginSlum.
        /// </summary>
        public static readonly List<SlumEdgeInfo> SlumEdges = new List<SlumEdgeInfo>();

        public struct SlumEdgeInfo
        {
            public bool alongX; public float a0, a1, fix;
            public int hx, hy, side; public Slum.Kind kind; public bool door;
            /// <summary>
            /// For collapsed walls the tallest remaining piece, for burnt walls the lowest strip,
            /// for others the full town height.
            /// </summary>
            public float height;          // its wall's standing height
        }

        static void BeginSlum(MapData m)
        {
            sl = new SlumBatches(); slW = m.width; slH = m.height;
            // Clears the previous slum map's edges before new ones are recorded.
            SlumEdges.Clear();
        }

        static void SpawnSlum(GameObject root)
        {
            Texture2D brick = null, metal = null;
            // Any exception from loading leaves the texture null, and the procedural texture below
            // is used instead.
            try
            {
                brick = Resources.Load<Texture2D>("DragonWars/slum/brick");
                metal = Resources.Load<Texture2D>("DragonWars/slum/metal");
            }
            catch (System.Exception) { }
            var m1 = MakeMaterial((brick != null) ? brick
                : ProceduralArt.Bricks(new Color(.40f, .33f, .28f), 31), 1f);
            // The material colour multiplies the texture, darkening the bricks.
            m1.color = new Color(.58f, .50f, .45f);    // fire-black and cold
            Spawn(root, "Rubble", sl.rubble, m1);
            Spawn(root, "Beams", sl.beams, MakeMaterial(
                ProceduralArt.Planks(new Color(.19f, .13f, .09f), 14), 1f));
            Spawn(root, "RoofsRotten", sl.roof, MakeMaterial(ProceduralArt.Cobbles(
                new Color(.24f, .19f, .16f), 21), 1f));
            var m2 = MakeMaterial((metal != null) ? metal
                : ProceduralArt.Planks(new Color(.50f, .30f, .20f), 5), 1f);
            m2.color = new Color(.78f, .62f, .50f);    // patina down
            // Iron roofs shine more than the .08 default.
            if (m2.HasProperty("_Glossiness")) m2.SetFloat("_Glossiness", .25f);
            Spawn(root, "RoofsIron", sl.metal, m2);
        }

        // A small tumble of ruin: an oriented box with tilt, cheap and readable.
        static void Chunk(Batch b, Vector3 c, Vector3 size, float yaw, float tilt)
        {
            // A Unity Euler rotation turns around z, then x, then y, so the tilt is applied before
            // the yaw.
            var rot = Quaternion.Euler(tilt, yaw, 0);
            Vector3 h = size * .5f;
            // Corners are the half-size offsets rotated about the centre.
            Vector3 P(float x, float y, float z) => c + rot * new Vector3(x * h.x, y * h.y, z * h.z);
            var p000 = P(-1, -1, -1); var p100 = P(1, -1, -1); var p110 = P(1, 1, -1); var p010 = P(-1, 1, -1);
            var p001 = P(-1, -1, 1); var p101 = P(1, -1, 1); var p111 = P(1, 1, 1); var p011 = P(-1, 1, 1);
            // Six faces. Each face's UV scale is half its size in world units, one texture repeat
            // per 2 units.
            b.Quad(p000, p100, p110, p010, size.x * .5f, size.y * .5f);
            b.Quad(p101, p001, p011, p111, size.x * .5f, size.y * .5f);
            b.Quad(p001, p000, p010, p011, size.z * .5f, size.y * .5f);
            b.Quad(p100, p101, p111, p110, size.z * .5f, size.y * .5f);
            b.Quad(p010, p110, p111, p011, size.x * .5f, size.z * .5f);
            b.Quad(p001, p101, p100, p000, size.x * .5f, size.z * .5f);
        }

        // A beam between two points: a prism as wide as it is thick, so a sloping
        // rafter reads as wood whichever way it is viewed.
        static void Bar(Batch b, Vector3 a, Vector3 c, float thick)
        {
            Vector3 dvec = c - a; float len = dvec.magnitude;
            // Very short bars are skipped, which also avoids dividing by a near-zero length.
            if (len < 0.02f) return;
            dvec /= len;
            // Crossing with up fails for a nearly vertical beam, so right is used when |dvec.y| >
            // .9. 'side' is then perpendicular to the beam.
            Vector3 side = Vector3.Cross(dvec, Mathf.Abs(dvec.y) > .9f ? Vector3.right : Vector3.up).normalized * (thick * .5f);
            // The second axis is perpendicular to both, giving a square cross-section of side
            // 'thick'.
            Vector3 up = Vector3.Cross(dvec, side).normalized * (thick * .5f);
            var a0 = a - side - up; var b0 = a + side - up; var c0 = a + side + up; var d0 = a - side + up;
            var a1 = c - side - up; var b1 = c + side - up; var c1 = c + side + up; var d1 = c - side + up;
            // The texture repeats once per 2 units along the beam. Only the four sides are drawn,
            // not the end caps.
            float span = len * .5f;
            b.Quad(a0, b0, b1, a1, .2f, span);
            b.Quad(b0, c0, c1, b1, .2f, span);
            b.Quad(c0, d0, d1, c1, .2f, span);
            b.Quad(d0, a0, a1, d1, .2f, span);
        }

        // One edge of a slum street side: what stands between the cells,
        // according to the edge's kind and cell hash.
        static void SlumEdge(Batch[] facade, Batch trim, Batch leaves, bool alongX,
            int type, float a0, float a1, float fix, int hx, int hy, int side)
        {
            // Local along the edge (0..d), world height up, for both orientations.
            Vector3 P(float by, float cs) => alongX
                ? new Vector3(a0 + by, cs, fix) : new Vector3(fix, cs, a0 + by);

            bool door = type == 2;
            // Even a damaged wall's texture v is measured against this intact height, so pieces
            // show the right part of the facade.
            float H = TownH(hx, hy, side);   // a building keeps its own intact height
            float d = a1 - a0;
            // Border edges never collapse outright.
            bool br = hx <= 0 || hy <= 0 || hx >= slW || hy >= slH;
            // Doors always stand. Other edges get their kind from Slum.EdgeKind, which is also
            // told whether the edge is on the border.
            var kind = door ? Slum.Kind.Standing : Slum.EdgeKind(hx, hy, side, br);
            if (br && kind == Slum.Kind.Collapsed) kind = Slum.Kind.Holed;
            // The facade variant comes from Slum for this edge and kind, not from FacadeVar.
            int v = Slum.Variant(hx, hy, side, kind);
            int hs = Hash(hx, hy, side + 91);
            // Seeding the random generator with the edge hash gives the same rubble every time
            // this map is built.
            var rng = new System.Random(hs);
            // Bit 0 of hs picks which side of the wall the debris falls on.
            Vector3 outward = alongX ? new Vector3(0, 0, (hs & 1) == 0 ? 1 : -1)
                                     : new Vector3((hs & 1) == 0 ? 1 : -1, 0, 0);
            float topH = H;
            switch (kind)
            {
                case Slum.Kind.Collapsed:
                {
                    // Aimed heights run .85 to 2.05 in steps of .2.
                    float target = .85f + hs % 7 * .20f;   // some stand waist-high, some gone
                    topH = 0f;
                    for (int k = 0; k < 4; k++)
                    {
                        // Four pieces along the edge. For d = 2 each piece is .5 wide.
                        float u0 = d * k / 4f, u1 = d * (k + 1) / 4f;
                        // Three hash bits scale the target by .5 to 1.3. The result is clamped to
                        // at least .3 and at least .4 below the intact height.
                        float kh = Mathf.Clamp(target * (.5f + (hs >> (2 + k * 3) & 7) / 7f * .8f),
                            .3f, H - .4f);
                        // The UVs match the pieces' place in an intact wall, so the texture isn't
                        // squashed. A piece .5 to 1.0 along, 1.2 high on a 3.1 wall, takes u .25
                        // to .5 and v 0 to .39.
                        facade[v].QuadRect(P(u0, 0), P(u1, 0), P(u1, kh), P(u0, kh),
                            u0 / d, 0f, u1 / d, kh / H);
                        topH = Mathf.Max(topH, kh);
                        float mid = (u0 + u1) * .5f;       // the stones that came down
                        // Two pieces in three get a loose stone on top.
                        if (rng.Next(3) != 0)
                            Chunk(sl.rubble, P(mid, kh + .03f),
                                new Vector3(.12f + (float) rng.NextDouble() * .14f,
                                            .06f + (float) rng.NextDouble() * .10f, .20f),
                                (float) rng.NextDouble() * 80f - 40f,
                                (float) rng.NextDouble() * 24f - 12f);
                    }
                    // Five to nine blocks in front of the wall, .1 to .65 out from it.
                    int n = 5 + hs % 5;                 // the pile at its foot
                    for (int k = 0; k < n; k++)
                    {
                        float u = d * (.05f + (float) rng.NextDouble() * .9f);
                        float outwardS = .1f + (float) rng.NextDouble() * .55f;
                        Vector3 size = new Vector3(.18f + (float) rng.NextDouble() * .4f,
                                                    .1f + (float) rng.NextDouble() * .3f,
                                                    .18f + (float) rng.NextDouble() * .35f);
                        Chunk(sl.rubble, P(u, size.y * .5f) + outward * outwardS, size,
                            (float) rng.NextDouble() * 180f, (float) rng.NextDouble() * 30f - 15f);
                    }
                    // About one edge in three gets a rafter lying from low near one end up to .6
                    // high further along.
                    if (hs % 3 == 0)   // a rafter left leaning in the rubble
                        Bar(sl.beams, P(d * .15f, .12f) + outward * .25f,
                                      P(d * .80f, .6f) + outward * .7f, .13f);
                    break;
                }
                case Slum.Kind.Burnt:
                {
                    // The standing height is 80% to 100% of the intact height in steps of 5%.
                    float standH = H * (.8f + hs % 5 * .05f);
                    topH = standH;
                    for (int k = 0; k < 5; k++)        // a good wall with fire up it
                    {
                        float u0 = d * k / 5f, u1 = d * (k + 1) / 5f;
                        // Each of five strips loses up to 28% of the standing height. The lowest
                        // strip becomes the recorded height.
                        float eh = Mathf.Min(H, standH * (.72f + (float) rng.NextDouble() * .28f));
                        facade[v].QuadRect(P(u0, 0), P(u1, 0), P(u1, eh), P(u0, eh),
                            u0 / d, 0f, u1 / d, eh / H);
                        topH = Mathf.Min(topH, eh);
                    }
                    // Two or three bars stand up from the wall top, each leaning a random way.
                    int spars = 2 + hs % 2;            // the roof-trusses left over it
                    for (int k = 0; k < spars; k++)
                    {
                        float u = d * (.12f + (float) rng.NextDouble() * .76f);
                        float lean = ((float) rng.NextDouble() - .5f) * .9f;
                        float rise = .6f + (float) rng.NextDouble() * 1.4f;
                        Vector3 b0 = P(u, standH);
                        Bar(sl.beams, b0, b0 + (alongX ? new Vector3(lean * .4f, rise, lean)
                                                        : new Vector3(lean, rise, lean * .4f)), .1f);
                    }
                    // Four to six flat plank pieces in the beam batch, lying just above the ground
                    // in front of the wall.
                    for (int k = 0; k < 4 + hs % 3; k++) // the burnt roof fallen across the front
                    {
                        float u = d * (.05f + (float) rng.NextDouble() * .9f);
                        float outwardS = .1f + (float) rng.NextDouble() * .5f;
                        var size = new Vector3(.5f + (float) rng.NextDouble() * .5f,
                            .07f + (float) rng.NextDouble() * .10f, .1f + (float) rng.NextDouble() * .1f);
                        Chunk(sl.beams, P(u, size.y * .5f + .02f) + outward * outwardS, size,
                            (float) rng.NextDouble() * 180f, (float) rng.NextDouble() * 10f);
                    }
                    break;
                }
                default:
                    // Standing and Holed edges, and any other kind, keep the full-height wall.
                    // Only Holed gets holes in its roof.
                    if (door) TownDoor(facade[v], trim, leaves, alongX, a0, a1, fix, H);
                    else facade[v].Quad(P(0, 0), P(d, 0), P(d, H), P(0, H), 1, 1);
                    SlumRoof(alongX, a0, a1, fix, H, hs, kind == Slum.Kind.Holed);
                    break;
            }
            // One entry per slum edge, read later by SlumScene.
            SlumEdges.Add(new SlumEdgeInfo { alongX = alongX, a0 = a0, a1 = a1, fix = fix,
                hx = hx, hy = hy, side = side, kind = kind, door = door, height = topH });
        }

        // The roof over a standing wall: its two slopes and ridge, or the same
        // planes gone to skeleton where holes have come through them.
        static void SlumRoof(bool alongX, float a0, float a1, float fix, float y,
                             int hs, bool holed)
        {
            // Ridge rise is .85, 1.03 or 1.21 with eaves .5 either side. L is the edge length.
            float ridge = .85f + hs % 3 * .18f, w = .5f, L = a1 - a0;
            // hs is never negative, so the droop is 0 to .28. It lowers the eaves and ridge
            // linearly, from none at a0 to the full droop at a1.
            float droop = (hs >> 12) % 5 * .07f;    // the eaves sag a touch toward one end
            Vector3 Eave(int slope, float u)        // slope 0 = outside face, 1 = inside
            {
                float h = y - droop * (u / L);
                if (!alongX)
                    return new Vector3(fix + (slope == 0 ? -w : w), h, a0 + u);
                return new Vector3(a0 + u, h, fix + (slope == 0 ? -w : w));
            }
            Vector3 Ridge(float u)
            {
                float h = y + ridge - droop * (u / L);
                return alongX ? new Vector3(a0 + u, h, fix) : new Vector3(fix, h, a0 + u);
            }
            // About 3 roofs in 10 use the iron batch.
            var tile = (hs >> 4) % 10 < 3 ? sl.metal : sl.roof;   // some roofs are iron
            // Which stretches are open: up to three holes per holed roof.
            int holes = 0;
            // Each slope is cut into three stretches, numbered slope × 3 + k in a 6-bit mask. The
            // first hole is always set. A second is set two times in three, a third one time in
            // four, and they may land on the same stretch.
            if (holed) { holes |= 1 << (hs % 6); if ((hs >> 8) % 3 != 0) holes |= 1 << ((hs >> 3) % 6);
                         if ((hs >> 10) % 4 == 0) holes |= 1 << ((hs >> 6) % 6); }
            for (int slope = 0; slope < 2; slope++)
            for (int k = 0; k < 3; k++)
            {
                // For L = 2 the stretches are 0 to .67, .67 to 1.33 and 1.33 to 2.
                float t0 = L * k / 3f, t1 = L * (k + 1) / 3f;
                if ((holes & (1 << (slope * 3 + k))) != 0)   // the skeleton: a rafter
                {                                              // each end of the hole
                    Bar(sl.beams, Eave(slope, t0), Ridge(t0), .08f);
                    Bar(sl.beams, Eave(slope, t1), Ridge(t1), .08f);
                    // A purlin across the hole, 45% of the way up the slope.
                    Bar(sl.beams, Vector3.Lerp(Eave(slope, t0), Ridge(t0), .45f),
                                  Vector3.Lerp(Eave(slope, t1), Ridge(t1), .45f), .06f);
                    continue;
                }
                tile.Quad(Eave(slope, t0), Eave(slope, t1), Ridge(t1), Ridge(t0), 1.4f, 1f);
            }
            // The ridge beam is drawn on whole and holed roofs alike.
            Bar(sl.beams, Ridge(0), Ridge(L), .1f);      // ridge truss
            if (!holed)   // the end gables, so a whole roof isn't a wedge
            {
                // Gable triangles again use a quad with two equal ridge corners.
                tile.Quad(Eave(0, 0), Eave(1, 0), Ridge(0), Ridge(0), 1, 1);
                tile.Quad(Eave(0, L), Eave(1, L), Ridge(L), Ridge(L), 1, 1);
            }
        }

        // ---- mesh batching ----------------------------------------------------

        // Quads gathered into one mesh, each written with both faces so it reads
        // from either side.
        class Batch
        {
            /// <summary>
            /// One entry in uv per vertex in v. tri holds three indices per triangle. Each quad
            /// adds 8 vertices and 12 indices.
            /// </summary>
            public readonly List<Vector3> v = new List<Vector3>();
            public readonly List<Vector2> uv = new List<Vector2>();
            public readonly List<int> tri = new List<int>();

            void Emit(Vector3 a, Vector3 b, Vector3 c, Vector3 d,
                      Vector2 ua, Vector2 ub, Vector2 uc, Vector2 ud)
            {
                // The second face repeats the corners in reverse order, so it faces the other way
                // and the quad shows from both sides.
                for (int face = 0; face < 2; face++)
                {
                    int start = v.Count;
                    // The back face has its own vertices, so RecalculateNormals gives each face
                    // its own normals instead of averaging them to zero.
                    if (face == 0)
                    {
                        v.Add(a); v.Add(b); v.Add(c); v.Add(d);
                        uv.Add(ua); uv.Add(ub); uv.Add(uc); uv.Add(ud);
                    }
                    else
                    {
                        v.Add(d); v.Add(c); v.Add(b); v.Add(a);
                        uv.Add(ud); uv.Add(uc); uv.Add(ub); uv.Add(ua);
                    }
                    // Two triangles per face: a b c and a c d.
                    tri.Add(start); tri.Add(start + 1); tri.Add(start + 2);
                    tri.Add(start); tri.Add(start + 2); tri.Add(start + 3);
                }
            }

            /// <summary>
            /// UVs run from 0 to uScale along a to b and from 0 to vScale along a to d. A larger
            /// scale repeats the texture more.
            /// </summary>
            public void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, float uScale, float vScale)
                => Emit(a, b, c, d, new Vector2(0, 0), new Vector2(uScale, 0),
                        new Vector2(uScale, vScale), new Vector2(0, vScale));

            // UVs from world x/z, so neighbouring squares tile seamlessly.
            public void QuadWorld(Vector3 a, Vector3 b, Vector3 c, Vector3 d, float scale)
                => Emit(a, b, c, d, new Vector2(a.x, a.z) * scale, new Vector2(b.x, b.z) * scale,
                        new Vector2(c.x, c.z) * scale, new Vector2(d.x, d.z) * scale);

            public void QuadRect(Vector3 a, Vector3 b, Vector3 c, Vector3 d,
                                 float u0, float v0, float u1, float v1)
                => Emit(a, b, c, d, new Vector2(u0, v0), new Vector2(u1, v0),
                        new Vector2(u1, v1), new Vector2(u0, v1));

            /// <summary>
            /// Axis-aligned box of size s centred at c. Each face's texture repeats once per 2
            /// units.
            /// </summary>
            public void Box(Vector3 c, Vector3 s)
            {
                Vector3 h = s * .5f;
                var p000 = c + new Vector3(-h.x, -h.y, -h.z); var p100 = c + new Vector3(h.x, -h.y, -h.z);
                var p110 = c + new Vector3(h.x, h.y, -h.z); var p010 = c + new Vector3(-h.x, h.y, -h.z);
                var p001 = c + new Vector3(-h.x, -h.y, h.z); var p101 = c + new Vector3(h.x, -h.y, h.z);
                var p111 = c + new Vector3(h.x, h.y, h.z); var p011 = c + new Vector3(-h.x, h.y, h.z);
                Quad(p000, p100, p110, p010, s.x * .5f, s.y * .5f);
                Quad(p101, p001, p011, p111, s.x * .5f, s.y * .5f);
                Quad(p001, p000, p010, p011, s.z * .5f, s.y * .5f);
                Quad(p100, p101, p111, p110, s.z * .5f, s.y * .5f);
                Quad(p010, p110, p111, p011, s.x * .5f, s.z * .5f);
                Quad(p001, p101, p100, p000, s.x * .5f, s.z * .5f);
            }

            // One texture per square, turned so the planks run along the deck.
            public void QuadT(Vector3 a, Vector3 b, Vector3 c, Vector3 d)
                => Emit(a, b, c, d, new Vector2(0, 0), new Vector2(0, 1),
                        new Vector2(1, 1), new Vector2(1, 0));

            public Mesh ToMesh()
            {
                // 32-bit indices let one mesh go past 65535 vertices, which a large map's floor or
                // wall batch can reach at 8 vertices per quad.
                var mesh = new Mesh { indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
                mesh.SetVertices(v);
                mesh.SetUVs(0, uv);
                mesh.SetTriangles(tri, 0);
                // Normals and bounds are computed after the vertices and triangles are set.
                mesh.RecalculateNormals();
                mesh.RecalculateBounds();
                return mesh;
            }
        }

        // Slow texture drift that reads as moving water.
        public class WaterScroll : MonoBehaviour
        {
            /// <summary>
            /// Set by Build right after the component is added. It is a shared material, so every
            /// renderer using it drifts together.
            /// </summary>
            public Material mat;

            void Update()
            {
                // The offset grows at .012 units per second in u and .007 in v, moving the water
                // diagonally.
                if (mat != null)
                    mat.mainTextureOffset = new Vector2(Time.time * .012f, Time.time * .007f);
            }
        }
    }
}
