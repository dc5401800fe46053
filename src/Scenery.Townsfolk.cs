/*
 * Builds townsfolk out of Unity primitives when no costume model is returned, choosing scale,
 * colours, garment and accessories from the role and an integer seed, then attaches a Folk
 * component to the finished figure. Panic and Calm sweep the shared allFolk list to send nearby
 * folk fleeing or back to their places, and FleeRoute plans a short grid path away from the party
 * over the current Map. QuestScenery picks per-map dressing by map id, and the helpers below it
 * find open cells, place corners, cache a soft glow texture in glowTex and build rising particle
 * streams and braziers.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DragonWars
{
    /// <summary>Builds townsfolk and per-map set dressing. Folk are colour, not combat.</summary>
    public static partial class Scenery
    {
        /// <summary>
        /// Returns the costume model if PersonModel supplies one; otherwise builds root, then Body,
        /// then arm and leg pivots and a head, so Folk can move those pivots later. The same seed
        /// always gives the same look, except for the random-free parts that depend only on role.
        /// </summary>
        public static GameObject Person(Transform parent, Vector3 pos, float yaw, int seed, Role role, string look = null)
        {
            // Use the exported costume model when there is one.
            GameObject model = PersonModel(parent, pos, yaw, seed, role, look);
            if (model != null) return model;
            var root = new GameObject("Person " + role);
            root.transform.SetParent(parent, false);
            root.transform.localPosition = pos;
            root.transform.localRotation = Quaternion.Euler(0, yaw, 0);
            // For seed % 7 in 0..6 the scale runs from 0.94 to 1.09. For example, seed 10 gives 10
            // % 7 = 3, so 0.94 + 3 * 0.025 = 1.015.
            root.transform.localScale = Vector3.one * (0.94f + (seed % 7) * 0.025f);

            // Spirits, thieves, priests and guards wear a fixed colour. Villagers, merchants and
            // any other role take Cloth[seed % Cloth.Length].
            Color cloth = role == Role.Spirit ? new Color(0.7f, 0.85f, 1f)
                        : role == Role.Thief ? new Color(0.18f, 0.18f, 0.22f)
                        : role == Role.Priest ? new Color(0.4f, 0.12f, 0.5f)
                        : role == Role.Guard ? new Color(0.35f, 0.15f, 0.12f)
                        : Cloth[seed % Cloth.Length];
            // Dividing the seed by 3 for skin and by 5 for hair keeps these picks from moving in
            // step with the cloth pick. For example, seed 17 uses skin index 5 % Skin.Length and
            // hair index 3 % Hair.Length.
            Color skin = Skin[(seed / 3) % Skin.Length];
            // Spirits get Glow materials in place of Lit ones. Their skin is dimmed to 90% and
            // shifted toward blue by adding (0.1, 0.15, 0.2).
            var clothM = role == Role.Spirit ? Glow(cloth) : Lit(cloth, 0.1f);
            var skinM = role == Role.Spirit ? Glow(skin * 0.9f + new Color(0.1f, 0.15f, 0.2f)) : Lit(skin, 0.2f);
            var hairM = Lit(Hair[(seed / 5) % Hair.Length], 0.1f);
            var trouserM = Lit(role == Role.Guard ? new Color(0.22f, 0.22f, 0.28f) : new Color(0.3f, 0.22f, 0.16f), 0.1f);
            var bootM = Lit(new Color(0.22f, 0.14f, 0.09f), 0.15f);
            var steel = Lit(new Color(0.65f, 0.67f, 0.72f), 0.5f);
            var wood = Lit(new Color(0.4f, 0.27f, 0.15f), 0.1f);

            var body = new GameObject("Body").transform; body.SetParent(root.transform, false);
            // Priests and spirits are always robed. Villagers are robed when seed % 3 == 0, and
            // merchants when the seed is even. For example, a villager with seed 6 wears a robe
            // and one with seed 4 wears breeches.
            bool skirted = role == Role.Priest || role == Role.Spirit || (role == Role.Villager && seed % 3 == 0)
                           || (role == Role.Merchant && seed % 2 == 0);
            // These stay null for robed figures and are passed to Folk.Init that way.
            Transform legL = null, legR = null;
            if (skirted)
            {
                // One flowing garment: a robe skirt down to the ground (priests, wraiths, merchants,
                // some townsfolk), legs hidden under it.
                Prim(PrimitiveType.Cylinder, body, new Vector3(0, 0.38f, 0), new Vector3(0.62f, 0.38f, 0.5f), clothM, "Robe skirt");
                // A slightly wider, darker ring at the bottom of the skirt forms the hem.
                Prim(PrimitiveType.Cylinder, body, new Vector3(0, 0.03f, 0), new Vector3(0.64f, 0.03f, 0.52f), Lit(cloth * 0.6f, 0.1f), "Hem");
                Prim(PrimitiveType.Capsule, body, new Vector3(0, 1f, 0), new Vector3(0.44f, 0.36f, 0.3f), clothM, "Robe chest");
                for (int side = -1; side <= 1; side += 2)                // shoes peeping from the hem
                    Prim(PrimitiveType.Cube, body, new Vector3(0.1f * side, 0f, 0.24f), new Vector3(0.11f, 0.05f, 0.18f), bootM, "Shoe");
            }
            else { for (int side = -1; side <= 1; side += 2)                 // breeches
            {
                // Each leg is an empty pivot at hip height 0.8, with the leg and boot hanging
                // below it. Rotating the pivot therefore swings the whole leg about the hip.
                var leg = new GameObject(side < 0 ? "LegL" : "LegR").transform; leg.SetParent(body, false);
                leg.localPosition = new Vector3(0.1f * side, 0.8f, 0);
                Prim(PrimitiveType.Capsule, leg, new Vector3(0, -0.36f, 0), new Vector3(0.16f, 0.37f, 0.16f), trouserM, "Leg");
                Prim(PrimitiveType.Cube, leg, new Vector3(0, -0.74f, 0.04f), new Vector3(0.14f, 0.1f, 0.26f), bootM, "Boot");
                if (side < 0) legL = leg; else legR = leg;
            }
            // Only the breeches branch gets this torso, belt and buckle. The robe chest takes the
            // torso's place on robed figures.
            Prim(PrimitiveType.Capsule, body, new Vector3(0, 1.08f, 0), new Vector3(0.42f, 0.34f, 0.27f), clothM, "Torso");
            Prim(PrimitiveType.Cylinder, body, new Vector3(0, 0.84f, 0), new Vector3(0.4f, 0.03f, 0.28f), bootM, "Belt");
            Prim(PrimitiveType.Cube, body, new Vector3(0, 0.84f, 0.15f), new Vector3(0.07f, 0.06f, 0.02f), Lit(new Color(0.8f, 0.7f, 0.3f), 0.6f), "Buckle");
            }
            // Shoulders and neck are shared by both garment styles.
            Prim(PrimitiveType.Sphere, body, new Vector3(0, 1.3f, 0), new Vector3(0.52f, 0.2f, 0.3f), clothM, "Shoulders");
            Prim(PrimitiveType.Cylinder, body, new Vector3(0, 1.43f, 0), new Vector3(0.1f, 0.05f, 0.1f), skinM, "Neck");

            Transform armL = null, armR = null;
            for (int side = -1; side <= 1; side += 2)
            {
                // Each arm is a pivot at shoulder height 1.3 with the sleeve and hand hanging
                // below it. The 6 degree roll per side tilts the hands slightly outward. The loop
                // always fills both armL and armR, which the role accessories below rely on.
                var arm = new GameObject(side < 0 ? "ArmL" : "ArmR").transform; arm.SetParent(body, false);
                arm.localPosition = new Vector3(0.27f * side, 1.3f, 0);
                Prim(PrimitiveType.Capsule, arm, new Vector3(0, -0.2f, 0), new Vector3(0.1f, 0.2f, 0.1f), clothM, "Arm");
                Prim(PrimitiveType.Sphere, arm, new Vector3(0, -0.43f, 0), Vector3.one * 0.09f, skinM, "Hand");
                arm.localRotation = Quaternion.Euler(0, 0, 6f * side);
                if (side < 0) armL = arm; else armR = arm;
            }

            // Facial parts sit at positive z, the figure's front, so the root's yaw turns the face
            // too.
            var head = new GameObject("Head").transform; head.SetParent(body, false); head.localPosition = new Vector3(0, 1.62f, 0);
            Prim(PrimitiveType.Sphere, head, Vector3.zero, new Vector3(0.25f, 0.28f, 0.26f), skinM, "Head");
            Prim(PrimitiveType.Sphere, head, new Vector3(0, -0.03f, 0.125f), new Vector3(0.05f, 0.06f, 0.06f), Lit(skin * 0.93f, 0.1f), "Nose");
            var white = Lit(new Color(0.95f, 0.95f, 0.92f), 0.1f); var pupil = Lit(Color.black, 0.1f);
            for (int side = -1; side <= 1; side += 2)
            {
                Prim(PrimitiveType.Sphere, head, new Vector3(0.055f * side, 0.03f, 0.105f), new Vector3(0.05f, 0.04f, 0.03f), white, "Eye");
                Prim(PrimitiveType.Sphere, head, new Vector3(0.055f * side, 0.03f, 0.122f), new Vector3(0.022f, 0.022f, 0.012f), pupil, "Pupil");
                Prim(PrimitiveType.Cube, head, new Vector3(0.058f * side, 0.075f, 0.11f), new Vector3(0.065f, 0.012f, 0.01f), hairM, "Brow");
            }
            Prim(PrimitiveType.Cube, head, new Vector3(0, -0.07f, 0.115f), new Vector3(0.06f, 0.012f, 0.01f), Lit(skin * 0.6f, 0.1f), "Mouth");

            // Parts hung on armR or armL move with that arm's pivot. Parts hung on head or body
            // stay with those nodes.
            switch (role)
            {
                case Role.Guard:
                    Prim(PrimitiveType.Sphere, head, new Vector3(0, 0.07f, -0.005f), new Vector3(0.29f, 0.2f, 0.3f), steel, "Helmet");
                    Prim(PrimitiveType.Cube, head, new Vector3(0, 0f, 0.14f), new Vector3(0.025f, 0.14f, 0.015f), steel, "Nasal");
                    // Prim returns the created object, so the rim's position is set afterwards on
                    // that object's transform.
                    Prim(PrimitiveType.Cylinder, head, Vector3.zero, new Vector3(0.3f, 0.015f, 0.31f), steel, "Rim").transform.localPosition = new Vector3(0, 0.04f, 0);
                    Prim(PrimitiveType.Capsule, head, new Vector3(0, 0.22f, -0.04f), new Vector3(0.04f, 0.1f, 0.04f), Lit(new Color(0.75f, 0.1f, 0.1f), 0.1f), "Plume");
                    // Spear, and heater shield + tabard
                    Prim(PrimitiveType.Cylinder, armR, new Vector3(0.05f, -0.2f, 0.06f), new Vector3(0.035f, 1.2f, 0.035f), wood, "Spear");
                    Prim(PrimitiveType.Cube, armR, new Vector3(0.05f, 1f, 0.06f), new Vector3(0.07f, 0.26f, 0.03f), steel, "Spearhead");
                    // The flat cylinder is turned 90 degrees about X so its round face points
                    // forward like a disc shield.
                    Prim(PrimitiveType.Cylinder, armL, new Vector3(-0.1f, -0.2f, 0.1f), new Vector3(0.36f, 0.02f, 0.36f), Lit(new Color(0.6f, 0.12f, 0.1f), 0.1f), "Shield").transform.localRotation = Quaternion.Euler(90, 0, 0);
                    Prim(PrimitiveType.Sphere, armL, new Vector3(-0.1f, -0.2f, 0.13f), Vector3.one * 0.08f, Lit(new Color(0.85f, 0.7f, 0.25f), 0.5f), "Boss");
                    Prim(PrimitiveType.Cube, body, new Vector3(0, 1f, 0.145f), new Vector3(0.2f, 0.3f, 0.02f), Lit(new Color(0.75f, 0.65f, 0.2f), 0.1f), "Tabard");
                    break;
                case Role.Spirit:
                    Prim(PrimitiveType.Sphere, head, new Vector3(0, 0.03f, -0.03f), new Vector3(0.34f, 0.34f, 0.34f), clothM, "Hood");
                    // The lift is added after the root position was set at the top, so a spirit
                    // floats 0.3 above pos.
                    root.transform.localPosition += Vector3.up * 0.3f;     // hovers
                    // The point light is parented to body, so it follows the figure.
                    var cont = new GameObject("SpiritLight").AddComponent<Light>();
                    cont.transform.SetParent(body, false); cont.transform.localPosition = new Vector3(0, 1.2f, 0.3f);
                    cont.type = LightType.Point; cont.range = 4f; cont.intensity = 0.7f; cont.color = new Color(0.5f, 0.7f, 1f);
                    break;
                case Role.Priest:
                    Prim(PrimitiveType.Sphere, head, new Vector3(0, 0.03f, -0.03f), new Vector3(0.34f, 0.34f, 0.34f), clothM, "Hood");
                    Prim(PrimitiveType.Cylinder, armR, new Vector3(0.05f, 0.1f, 0.05f), new Vector3(0.035f, 0.95f, 0.035f), wood, "Staff");
                    // Sprites/Default is unlit, so the orb shows its colour regardless of scene
                    // lighting.
                    Prim(PrimitiveType.Sphere, armR, new Vector3(0.05f, 1.08f, 0.05f), Vector3.one * 0.12f, new Material(Shader.Find("Sprites/Default")) { color = new Color(0.7f, 0.5f, 1f) }, "Orb");
                    Prim(PrimitiveType.Cube, body, new Vector3(0, 1f, 0.15f), new Vector3(0.09f, 0.4f, 0.02f), Lit(new Color(0.9f, 0.8f, 0.3f), 0.5f), "Stole");
                    break;
                case Role.Thief:
                    Prim(PrimitiveType.Sphere, head, new Vector3(0, 0.03f, -0.03f), new Vector3(0.33f, 0.31f, 0.33f), clothM, "Hood");
                    Prim(PrimitiveType.Cube, head, new Vector3(0, -0.06f, 0.11f), new Vector3(0.2f, 0.08f, 0.03f), clothM, "Mask");
                    Prim(PrimitiveType.Cube, armR, new Vector3(0, -0.52f, 0.08f), new Vector3(0.03f, 0.22f, 0.015f), steel, "Dagger");
                    Prim(PrimitiveType.Sphere, body, new Vector3(-0.24f, 0.8f, -0.1f), new Vector3(0.14f, 0.12f, 0.1f), Lit(new Color(0.7f, 0.6f, 0.2f), 0.1f), "Purse");
                    break;
                case Role.Merchant:
                    // This uses the same parity as the robe rule. Even-seeded merchants wear a
                    // robe and a brimmed hat; odd-seeded ones wear breeches and a turban.
                    if (seed % 2 == 0)
                    {
                        Prim(PrimitiveType.Cylinder, head, new Vector3(0, 0.12f, 0), new Vector3(0.4f, 0.015f, 0.4f), clothM, "Brim");
                        Prim(PrimitiveType.Cylinder, head, new Vector3(0, 0.2f, 0), new Vector3(0.24f, 0.08f, 0.24f), clothM, "Hat");
                    }
                    else Prim(PrimitiveType.Sphere, head, new Vector3(0, 0.1f, 0), new Vector3(0.3f, 0.2f, 0.3f), Lit(new Color(0.85f, 0.8f, 0.65f), 0.1f), "Turban");
                    Prim(PrimitiveType.Cube, body, new Vector3(0, 0.62f, 0.16f), new Vector3(0.3f, 0.5f, 0.02f), Lit(new Color(0.9f, 0.88f, 0.8f), 0.1f), "Apron");
                    Prim(PrimitiveType.Sphere, body, new Vector3(0.22f, 0.8f, 0.14f), new Vector3(0.12f, 0.1f, 0.1f), Lit(new Color(0.8f, 0.65f, 0.2f), 0.6f), "Purse");
                    break;
                default:  // Villager: headwear, hair, bag or basket
                {
                    // Style 0 is a straw hat, 1 is hair and beard, 2 is long hair, and 3 is a
                    // cloth cap.
                    int style = seed % 4;
                    if (style == 0) { Prim(PrimitiveType.Cylinder, head, new Vector3(0, 0.1f, 0), new Vector3(0.42f, 0.015f, 0.42f), Lit(new Color(0.8f, 0.7f, 0.4f), 0.1f), "Straw brim"); Prim(PrimitiveType.Sphere, head, new Vector3(0, 0.14f, 0), new Vector3(0.22f, 0.12f, 0.22f), Lit(new Color(0.8f, 0.7f, 0.4f), 0.1f), "Straw hat"); }
                    else if (style == 1) { Prim(PrimitiveType.Sphere, head, new Vector3(0, 0.07f, -0.01f), new Vector3(0.28f, 0.2f, 0.29f), hairM, "Hair"); Prim(PrimitiveType.Sphere, head, new Vector3(0, -0.12f, 0.06f), new Vector3(0.18f, 0.16f, 0.14f), hairM, "Beard"); }
                    else if (style == 2) { Prim(PrimitiveType.Sphere, head, new Vector3(0, 0.05f, -0.02f), new Vector3(0.29f, 0.26f, 0.3f), hairM, "Hair"); Prim(PrimitiveType.Capsule, head, new Vector3(0, -0.15f, -0.1f), new Vector3(0.2f, 0.18f, 0.1f), hairM, "Long hair"); }
                    else Prim(PrimitiveType.Sphere, head, new Vector3(0, 0.06f, -0.01f), new Vector3(0.27f, 0.2f, 0.28f), clothM, "Cap");
                    // This repeats seed % 4, so only bearded villagers carry a sack and only
                    // capped ones hold a basket. For example, seed 7 gives style 3 (cap, basket),
                    // and since 7 % 3 = 1 that villager wears breeches.
                    if (seed % 4 == 1) Prim(PrimitiveType.Sphere, body, new Vector3(0.28f, 0.72f, 0.05f), new Vector3(0.3f, 0.22f, 0.26f), Lit(new Color(0.72f, 0.64f, 0.45f), 0.1f), "Sack");
                    else if (seed % 4 == 3) Prim(PrimitiveType.Cylinder, armR, new Vector3(0, -0.5f, 0.12f), new Vector3(0.26f, 0.1f, 0.26f), Lit(new Color(0.6f, 0.45f, 0.25f), 0.1f), "Basket");
                    break;
                }
            }
            // Folk is added last, once every pivot exists. Robed figures pass null legs.
            var folk = root.AddComponent<Folk>();
            folk.role = role;
            folk.Init(body, head, armL, armR, legL, legR, seed);
            return root;
        }

        /// <summary>
        /// Returns a new array on each call. Villagers and any role not listed get the default
        /// lines.
        /// </summary>
        static string[] PhrasesFor(Role r)
        {
            switch (r)
            {
                case Role.Merchant: return new[] { "Fresh goods, fresh goods!", "The finest wares in Dilmun!", "Step right up, strangers!", "A bargain for you, friend.", "Coin buys more here than anywhere." };
                case Role.Guard: return new[] { "Move along.", "Keep the peace, outlander.", "No drawn blades in the streets.", "Papers, if you please." };
                case Role.Priest: return new[] { "May the gods watch over you.", "Irkalla sees all.", "Mind your soul, traveler." };
                case Role.Thief: return new[] { "Psst... looking for something?", "Nice purse you have there.", "Keep walking, friend." };
                case Role.Spirit: return new[] { "Beware...", "The dead remember." };
                default: return new[] { "Mind the cutpurses.", "Strange folk, these outlanders.", "The dragons are hungry again...", "Keep your head down.", "Is it market day already?" };
            }
        }

        /// <summary>Everyone within radius of a dragon's breath runs from it.</summary>
        public static void Panic(Vector3 from, float radius = 40f)
        {
            // Destroyed Unity objects compare equal to null, so they are pruned before their
            // transforms are read. The test uses squared distance: with the default radius 40,
            // anyone under 1600 squared units away flees.
            allFolk.RemoveAll(f => f == null);
            foreach (var f in allFolk) if ((f.transform.position - from).sqrMagnitude < radius * radius) f.Flee(from);
        }
        /// <summary>All clear: folk resume their places.</summary>
        public static void Calm()
        {
            // The same pruning is done here before every remaining folk is told to return.
            allFolk.RemoveAll(f => f == null);
            foreach (var f in allFolk) f.Return();
        }
        /// <summary>Up to five goal cells for a villager running from (from): each step goes through
        /// an open edge to the neighbour farthest from the party, never straight back.</summary>
        static List<Vector3> FleeRoute(Vector3 from, Vector3 party)
        {
            // An empty route is returned when there is no map.
            var route = new List<Vector3>();
            if (Map == null) return route;
            // Each grid cell is 2 world units, and grid y runs along negative z. For example,
            // world (6, 0, -10) maps to cell (3, 5).
            int x = Mathf.RoundToInt(from.x / 2f), y = Mathf.RoundToInt(-from.z / 2f);
            int px = Mathf.RoundToInt(party.x / 2f), py = Mathf.RoundToInt(-party.z / 2f);
            // The index d selects both the offset here and the edge passed to EdgeType. Only an
            // edge type of 0 can be crossed.
            int[] dx = { 0, 1, 0, -1 }, dy = { -1, 0, 1, 0 };
            // The starting value matches no real cell, so the first step may go any open way.
            int prevX = int.MinValue, prevY = int.MinValue;   // never straight back
            for (int s = 0; s < 5; s++)
            {
                int bestDir = -1; float best = -1e9f;
                for (int d = 0; d < 4; d++)
                {
                    int nx = x + dx[d], ny = y + dy[d];
                    if (nx < 0 || ny < 0 || nx >= Map.width || ny >= Map.height) continue;
                    if (EdgeType(Map, x, y, d) != 0) continue;
                    if (nx == prevX && ny == prevY) continue;
                    // The score is the squared grid distance from the party plus jitter below 1.5.
                    // Since squared distances are integers, the jitter only reorders ties or
                    // neighbours that differ by 1. For example, with the party at (0, 0) and the
                    // folk at (3, 5), the neighbours score 25, 41, 45 and 29, so (3, 6) wins if
                    // its edge is open.
                    float score = (nx - px) * (nx - px) + (ny - py) * (ny - py) + Random.value * 1.5f;
                    if (score > best) { best = score; bestDir = d; }
                }
                // A dead end, where no open neighbour remains apart from the previous cell, ends
                // the route early. The route may then hold fewer than five points, or none.
                if (bestDir < 0) break;
                prevX = x; prevY = y;
                x += dx[bestDir]; y += dy[bestDir];
                // Each goal is jittered up to 0.3 around the cell centre so fleeing folk do not
                // stack on one point.
                route.Add(DungeonBuilder.CellCenter(x, y) + new Vector3(Random.Range(-0.3f, 0.3f), 0, Random.Range(-0.3f, 0.3f)));
            }
            return route;
        }

        // ---------------- puzzle dressing ----------------

        /// <summary>Per-map set dressing, hung under a "Quest dressing" node of root.</summary>
        public static void QuestScenery(GameObject root, MapData m)
        {
            // Nothing is built when root or map is missing.
            if (root == null || m == null) return;
            var dressR = new GameObject("Quest dressing").transform;
            dressR.SetParent(root.transform, false);
            // A map id with no case still gets an empty "Quest dressing" node.
            switch (m.id)
            {
                case 84: Court84(dressR, m); Portal84(dressR, m); Court84Rise(dressR, m); break;
                case 86: Clanhall86(dressR, m); break;
                case 77: Bridge77(dressR, m); break;
                case 107: Estate107(dressR, m); break;
                case 78: Temple78(dressR, m); break;
                case 74:
                    Pilgrims74(dressR, m); Crevice74(dressR, m);
                    Sanctum74(dressR, m); NamtarVista74(dressR);
                    break;
                case 97: Cavern97(dressR, m); break;
                // Several maps share CaveDress with their own number and flag. Maps 88 and 92 add
                // it after their specific dressing.
                case 103: case 104: CaveDress(dressR, m, 0.20f, true); break;
                case 106: CaveDress(dressR, m, 0.28f, false); break;
                case 109: CaveDress(dressR, m, 0.45f, true); break;
                case 100: Shack100(dressR, m); break;
                case 102: Hive102(dressR, m); break;
                case 108: LanskDragon(dressR, m); break;
                case 80: BigDoubleDoors(dressR, 7, 4, 1); break;
                case 88: Isle88(dressR, m); CaveDress(dressR, m, 0.35f, true); break;
                case 92: Sunken92(dressR, m); CaveDress(dressR, m, 0.45f, true); break;
            }
        }
        /// <summary>
        /// A cell counts as plain only if it is inside the map and its own north and west walls are
        /// 0, plus the west wall of the cell at x+1 and the north wall of the cell at y+1. Cells in
        /// the last column or last row therefore never qualify.
        /// </summary>
        static bool PlainOpen(MapData m, int x, int y)
        {
            if (x < 0 || y < 0 || x >= m.width || y >= m.height) return false;
            bool resident = x + 1 < m.width && m.WestWall(x + 1, y) == 0;
            bool ceiled = y + 1 < m.height && m.NorthWall(x, y + 1) == 0;
            return m.NorthWall(x, y) == 0 && m.WestWall(x, y) == 0 && resident && ceiled;     // plain pass-through
        }
        /// <summary>Corner positions inside a cell: 0 NW, 1 NE, 2 SW, 3 SE, r from the centre.</summary>
        static Vector3 CornerPos(int x, int y, int corner, float r = 0.7f)
            => DungeonBuilder.CellCenter(x, y) + new Vector3(((corner & 1) != 0 ? r : -r), 0, ((corner & 2) != 0 ? -r : r));
        /// <summary>
        /// Scans the (2*radius+1) square around the centre, keeps plain cells, and sorts them by
        /// Manhattan distance. For radius 1, the four side cells (distance 1) come before the
        /// diagonals (distance 2). List.Sort is unstable, so cells at equal distance come in no
        /// fixed order. A negative radius yields an empty list.
        /// </summary>
        static List<Vector2Int> OpenAround(MapData m, int cx, int cy, int radius, bool includeCentre = false)
        {
            var cells = new List<Vector2Int>();
            for (int y = cy - radius; y <= cy + radius; y++)
                for (int x = cx - radius; x <= cx + radius; x++)
                {
                    if (!includeCentre && x == cx && y == cy) continue;
                    if (PlainOpen(m, x, y)) cells.Add(new Vector2Int(x, y));
                }
            cells.Sort((a, b) => (Mathf.Abs(a.x - cx) + Mathf.Abs(a.y - cy)).CompareTo(Mathf.Abs(b.x - cx) + Mathf.Abs(b.y - cy)));
            return cells;
        }
        /// <summary>Soft round glow (32px, built once).</summary>
        static Texture2D GlowTexture()
        {
            // The texture is built on the first call and cached in the static glowTex; later calls
            // return the same object.
            if (glowTex != null) return glowTex;
            var g = new Texture2D(32, 32, TextureFormat.RGBA32, false);
            g.wrapMode = TextureWrapMode.Clamp; g.filterMode = FilterMode.Bilinear;
            glowTex = g;
            for (int y = 0; y < 32; y++)
                for (int x = 0; x < 32; x++)
                {
                    // Alpha is (1 - distance/16) squared, clamped at 0. For example, pixel (16, 8)
                    // has r = 0.5, so alpha is 0.25; corner pixels, beyond r = 1, are fully clear.
                    float r = Vector2.Distance(new Vector2(x, y), new Vector2(16f, 16f)) / 16f;
                    float a = Mathf.Clamp01(1f - r);
                    g.SetPixel(x, y, new Color(1f, 1f, 1f, a * a));
                }
            g.Apply();
            return glowTex;
        }
        /// <summary>A steady rising stream — drift-up cones of additive glow particles.</summary>
        static ParticleSystem Stream(Transform parent, Vector3 pos, Color c, float rate, Vector2 size, Vector2 life, float rise, float radius, float drift = 0f)
        {
            // pos is applied as a world position after parenting.
            var go = new GameObject("Stream"); go.transform.SetParent(parent, false); go.transform.position = pos;
            var ps = go.AddComponent<ParticleSystem>();
            var main = ps.main;
            // World simulation keeps emitted particles in place if the parent moves. No more than
            // 200 particles exist at once.
            main.loop = true; main.playOnAwake = true; main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 200;
            main.startLifetime = new ParticleSystem.MinMaxCurve(life.x, life.y);
            // Speed varies 30% either way around rise. For example, rise 1 gives 0.7 to 1.3.
            main.startSpeed = new ParticleSystem.MinMaxCurve(rise * 0.7f, rise * 1.3f);
            main.startSize = new ParticleSystem.MinMaxCurve(size.x, size.y);
            main.startColor = c;
            main.gravityModifier = 0f;
            var em = ps.emission; em.rateOverTime = rate;
            var sh = ps.shape;
            sh.shapeType = ParticleSystemShapeType.Cone;
            // drift widens the cone: drift 0.5 gives 12 + 20 = 32 degrees. The cone emits along
            // its local +Z, so the -90 degree turn about X points it upward.
            sh.angle = 12f + drift * 40f; sh.radius = radius;
            sh.rotation = new Vector3(-90f, 0, 0);
            var col = ps.colorOverLifetime; col.enabled = true;
            var g = new Gradient();
            // Particles fade in to 0.9 alpha by 20% of their life, then fade out to nothing at the
            // end.
            g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                      new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.9f, 0.2f), new GradientAlphaKey(0f, 1f) });
            col.color = new ParticleSystem.MinMaxGradient(g);
            // Each stream gets its own new material carrying the shared glow texture.
            var mat = new Material(Shader.Find("Sprites/Default")) { mainTexture = GlowTexture() };
            go.GetComponent<ParticleSystemRenderer>().material = mat;
            return ps;
        }
        /// <summary>A basin flame in its own colour.</summary>
        static Material TintedFlame(Color c) => new Material(Shader.Find("Sprites/Default")) { mainTexture = FlameTexture(), color = c };
        /// <summary>A big brazier with a flame and light.</summary>
        static void Brazier(Transform parent, Vector3 pos, Color flame, Color light, float scale = 1f)
        {
            var iron = Lit(new Color(0.16f, 0.16f, 0.18f), 0.4f);
            // scale multiplies both the offsets and the sizes, so the stand, bowl and flame stay
            // stacked. For example, at scale 2 the bowl sits at height 1.9 and the flame at 2.6.
            Prim(PrimitiveType.Cylinder, parent, pos + new Vector3(0, 0.45f * scale, 0), new Vector3(0.1f, 0.45f, 0.1f) * scale, iron, "Brazier stand");
            Prim(PrimitiveType.Cylinder, parent, pos + new Vector3(0, 0.95f * scale, 0), new Vector3(0.42f, 0.07f, 0.42f) * scale, iron, "Brazier bowl");
            var fire = Prim(PrimitiveType.Quad, parent, pos + new Vector3(0, 1.3f * scale, 0), new Vector3(0.55f, 0.75f, 1f) * scale, TintedFlame(flame), "Brazier flame");
            fire.AddComponent<Billboard>();
            var lt = new GameObject("BrazierLight").AddComponent<Light>();
            // The light is a child of the flame quad, so it sits at flame height.
            lt.transform.SetParent(fire.transform, false);
            lt.type = LightType.Point; lt.range = 8f; lt.intensity = 2.4f; lt.color = light;
            fire.AddComponent<Flicker>().light = lt;
            lt.gameObject.AddComponent<NearOnly>();
        }
    }
}
