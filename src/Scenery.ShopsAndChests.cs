/*
 * Builds roadside set pieces under a given parent: a healer's booth, a tavern front, a treasure
 * chest and a stone statue on a plinth. Each piece lays out Unity primitives in local coordinates
 * using the partial class's shared helpers. An integer seed, or for statues the world position,
 * varies colours, model choice and tilt so that neighbouring copies differ. Chest uses a Resources
 * prefab when one loads and otherwise builds a primitive chest. StoneFigure adds its plinth only
 * after a statue has been made.
 */
using UnityEngine;

namespace DragonWars
{
    public static partial class Scenery
    {
        private static void HealerBooth(Transform f, int seed, string label)
        {
            Transform tr = new GameObject("Healer").transform;
            // With worldPositionStays false, the new root takes f's local frame, so every later
            // position in this method is measured from f.
            tr.SetParent(f, false);
            Material oak = Lit(new Color(0.45f, 0.35f, 0.22f));
            Material cream = Lit(new Color(0.93f, 0.93f, 0.9f));
            Material red = Lit(new Color(0.8f, 0.1f, 0.1f));
            // Shader.Find returns null for a missing shader, so the ?? falls back to the legacy
            // diffuse shader.
            Shader sh = Shader.Find("Standard") ?? Shader.Find("Legacy Shaders/Diffuse");
            Material gistripes = new Material(sh) { mainTexture = StripeTexture(new Color(0.3f, 0.6f, 0.4f)) };
            // Counter
            float w = 0.62f, d = 0.85f;
            Prim(PrimitiveType.Cube, tr, new Vector3(0, 0.46f, 0.6f), new Vector3(w * 2, .07f, .45f), oak, "Counter");
            // The cream body spans heights 0 to 0.44, just under the 0.07-thick oak top centred at
            // 0.46. It is 0.1 narrower than the 1.24-wide top, so the top overhangs.
            Prim(PrimitiveType.Cube, tr, new Vector3(0, 0.22f, 0.6f), new Vector3(w * 2 - .1f, .44f, .38f), cream);
            // Posts + awning
            Posts(tr, oak, w, d, 2.05f);
            Awning(tr, gistripes, w, d, 2.08f);
            // Red cross on the counter faces
            Prim(PrimitiveType.Cube, tr, new Vector3(0, .24f, 0.4f), new Vector3(.26f, .07f, .01f), red, "Cross");
            Prim(PrimitiveType.Cube, tr, new Vector3(0, .24f, 0.4f), new Vector3(.07f, .26f, .01f), red);
            // Upright banner of the same cross
            Prim(PrimitiveType.Cube, tr, new Vector3(0, 1.75f, 0.08f), new Vector3(.7f, .7f, .02f), cream, "Banner");
            // The banner plate's front face is at 0.09, and the red bars at 0.095 stay in front of
            // it.
            Prim(PrimitiveType.Cube, tr, new Vector3(0, 1.75f, 0.095f), new Vector3(.44f, .12f, .01f), red);
            Prim(PrimitiveType.Cube, tr, new Vector3(0, 1.75f, 0.095f), new Vector3(.12f, .44f, .01f), red);
            // Shelf of potion bottles and herb bundles
            Color[] liquid = { new Color(0.2f, 0.7f, 0.3f), new Color(0.8f, 0.2f, 0.3f), new Color(0.3f, 0.5f, 0.9f) };
            // Five bottles run from x -0.45 to 0.43 in steps of 0.22. The colour index is (seed +
            // b) % 3; for seed 4 the bottles come out red, blue, green, red, blue.
            for (int b = 0; b < 5; b++)
            {
                Prim(PrimitiveType.Cylinder, tr, new Vector3(-.45f + b * .22f, .57f, 0.6f), new Vector3(.09f, .09f, .09f), Lit(liquid[(seed + b) % 3], .8f), "Bottle");
                // A small sphere of the same colour caps each bottle at 0.7.
                Prim(PrimitiveType.Sphere, tr, new Vector3(-.45f + b * .22f, .7f, 0.6f), new Vector3(.07f, .07f, .07f), Lit(liquid[(seed + b) % 3], .8f));
            }
            // k takes only -1 and 1, giving one herb bundle on each side at x ±0.4.
            for (int k = -1; k <= 1; k += 2)
                Prim(PrimitiveType.Capsule, tr, new Vector3(k * .4f, 1.85f, 0.4f), new Vector3(.07f, .22f, .07f),
                    Lit(new Color(0.3f, 0.5f, 0.2f)), "Herbs");
            Label(tr, new Vector3(0, 2.7f, 0.1f), label, new Color(0.8f, 1f, 0.8f), 1.1f, 14f, 14, false, false);
            // Person's result must carry a Folk component. Setting chatter lets the healer talk.
            Person(tr, new Vector3(0, 0, 0.2f), 0, seed, Role.Priest, "healer").GetComponent<Folk>().chatter = true;
        }

        private static void Tavern(Transform f, int seed, string label)
        {
            Transform tr = new GameObject("Tavern").transform;
            tr.SetParent(f, false);
            Material wood = Lit(new Color(0.4f, 0.27f, 0.15f));
            Material dark = Lit(new Color(0.2f, 0.13f, 0.08f));
            Material iron = Lit(new Color(0.25f, 0.25f, 0.28f), .4f);
            // Hanging sign bracket, jug and mug
            Prim(PrimitiveType.Cube, tr, new Vector3(0.45f, 2.55f, .35f), new Vector3(.06f, .06f, .8f), iron, "Bracket");
            Prim(PrimitiveType.Cube, tr, new Vector3(0.45f, 2.2f, .7f), new Vector3(.03f, .03f, .03f), iron);
            Prim(PrimitiveType.Cube, tr, new Vector3(0.45f, 2.2f, .7f), new Vector3(.02f, .5f, .6f), dark, "Sign");
            // s mirrors each mug onto both faces of the 0.02-thick sign.
            for (int s = -1; s <= 1; s += 2)
            {
                Prim(PrimitiveType.Cylinder, tr, new Vector3(0.45f + .02f * s, 2.18f, .7f), new Vector3(0, 0, 0), dark);
                var m = Prim(PrimitiveType.Cylinder, tr, new Vector3(0.45f + .03f * s, 2.18f, .7f), new Vector3(.2f, .02f, .2f), Lit(new Color(0.9f, 0.7f, 0.2f), .5f), "Mug");
                // Rolling 90° about z lays the cylinder's axis along x, so each mug shows its
                // round face outward from the sign.
                m.transform.localRotation = Quaternion.Euler(0, 0, 90);
            }
            Label(tr, new Vector3(0, 2.85f, .14f), label, new Color(1, .85f, .45f), 1.1f, 14f, 14, false, false);
            // Stacked barrels
            Prim(PrimitiveType.Cylinder, tr, new Vector3(-.65f, .4f, 0.4f), new Vector3(.55f, .4f, .55f), wood, "Barrel");
            // The two thin rings are slightly wider than the barrel (0.58 against 0.55), so they
            // show as hoops at its lower and upper parts.
            Prim(PrimitiveType.Cylinder, tr, new Vector3(-.65f, .27f, 0.4f), new Vector3(.58f, .02f, .58f), iron);
            Prim(PrimitiveType.Cylinder, tr, new Vector3(-.65f, .55f, 0.4f), new Vector3(.58f, .02f, .58f), iron);
            Prim(PrimitiveType.Cylinder, tr, new Vector3(-.3f, .3f, 0.38f), new Vector3(.45f, .3f, .45f), wood, "Barrel");
            // Bench with legs
            Prim(PrimitiveType.Cube, tr, new Vector3(0.55f, .36f, 0.45f), new Vector3(.9f, .06f, .3f), wood, "Bench");
            Prim(PrimitiveType.Cube, tr, new Vector3(0.2f, .18f, 0.45f), new Vector3(.06f, .36f, .26f), wood);
            Prim(PrimitiveType.Cube, tr, new Vector3(0.9f, .18f, 0.45f), new Vector3(.06f, .36f, .26f), wood);
            // A cylinder scaled 0.06 in y is 0.12 tall. Centred at 0.46, it spans 0.40 to 0.52,
            // resting on the bench top at 0.39.
            Prim(PrimitiveType.Cylinder, tr, new Vector3(0.5f, .46f, 0.45f), new Vector3(.1f, .06f, .1f), Lit(new Color(0.8f, .6f, .2f), .5f), "Tankard");
            // Warm hearth glow and a regular to chat with
            var hearth = new GameObject("TavernLight").AddComponent<Light>();
            hearth.transform.SetParent(tr, false); hearth.transform.localPosition = new Vector3(0, 1.8f, .6f);
            hearth.type = LightType.Point; hearth.range = 6; hearth.intensity = .9f;
            hearth.color = new Color(1f, .7f, .35f);
            Person(tr, new Vector3(-.1f, 0, .15f), 0, seed, Role.Merchant, "barkeep").GetComponent<Folk>().chatter = true;
        }

        private static void Chest(Transform f, int seed)
        {
            Transform tr = new GameObject("Chest").transform;
            tr.SetParent(f, false);
            // Prefab chest models, scaled down, with a glint
            string[] prefs = { "Old Chest", "Old Chest", "Old Chest", "Stone Chest", "Gold Chest" };
            var pf = Resources.Load<GameObject>("DragonWars/chests/Prefabs/" + prefs[Mathf.Abs(seed) % prefs.Length]);
            // Resources.Load returns null when no asset is at that path, which sends control to
            // the primitive build below.
            if (pf != null)
            {
                var ch = UnityEngine.Object.Instantiate(pf, tr);
                ch.name = "Chest";
                ch.transform.localPosition = new Vector3(0, 0.3f, 0.4f);
                ch.transform.localScale = Vector3.one * 0.6f;
                // Every collider inside the instantiated model is turned off, so the prop takes no
                // part in physics.
                foreach (var c in ch.GetComponentsInChildren<Collider>()) c.enabled = false;
                var glow = new GameObject("Glint").AddComponent<Light>();
                glow.transform.SetParent(tr, false); glow.transform.localPosition = new Vector3(0, .8f, .6f);
                glow.type = LightType.Point; glow.range = 3.5f; glow.intensity = .6f;
                glow.color = new Color(1f, .85f, .5f);
                // Flicker is handed the light it drives.
                glow.gameObject.AddComponent<Flicker>().light = glow;
                // Returning here skips the primitive build, so each chest gets exactly one body.
                return;
            }
            Material oak = Lit(new Color(0.45f, 0.28f, 0.14f));
            Material band = Lit(new Color(0.55f, 0.5f, 0.2f), .6f);
            Material gold = Lit(new Color(1f, .8f, .2f), .8f);
            // The yaw is (seed % 5 - 2) * 6 degrees. Seed 7 gives 0°, seed 9 gives 12°, and seed
            // -3 gives -30°, because C# % keeps the sign.
            tr.localRotation = Quaternion.Euler(0, (seed % 5 - 2) * 6f, 0);
            // Box with curved lid, bands and a key-hole lock
            Prim(PrimitiveType.Cube, tr, new Vector3(0, .2f, 0.4f), new Vector3(.8f, .4f, .5f), oak, "Chest");
            // Rolled 90° about z, the cylinder's axis lies along x, and its upper half forms the
            // rounded lid above the box.
            var lid = Prim(PrimitiveType.Cylinder, tr, new Vector3(0, .4f, 0.4f), new Vector3(.5f, .4f, .5f), oak, "Lid");
            lid.transform.localRotation = Quaternion.Euler(0, 0, 90);
            lid.transform.localScale = new Vector3(.5f, .4f, .5f);
            // On each side at x ±0.28, a strap wraps the box and a ring, rolled like the lid,
            // wraps the lid.
            for (int h = -1; h <= 1; h += 2)
            {
                Prim(PrimitiveType.Cube, tr, new Vector3(.28f * h, .2f, 0.4f), new Vector3(.07f, .42f, .52f), band, "Band");
                var hb = Prim(PrimitiveType.Cylinder, tr, new Vector3(.28f * h, .4f, 0.4f), new Vector3(.52f, .04f, .52f), band, "Band");
                hb.transform.localRotation = Quaternion.Euler(0, 0, 90);
            }
            // The box's front face is at z 0.65, so the lock at 0.66 sits on it.
            Prim(PrimitiveType.Cube, tr, new Vector3(0, .34f, 0.66f), new Vector3(.1f, .12f, .03f), gold, "Lock");
            // Two flattened spheres lie on the ground in front of the chest as spilt coins.
            Prim(PrimitiveType.Sphere, tr, new Vector3(0.1f, .03f, 0.75f), new Vector3(.1f, .05f, .1f), gold, "Coin");
            Prim(PrimitiveType.Sphere, tr, new Vector3(-0.15f, .03f, 0.8f), new Vector3(.1f, .05f, .1f), gold, "Coin");
            var gl = new GameObject("Glint").AddComponent<Light>();
            gl.transform.SetParent(tr, false); gl.transform.localPosition = new Vector3(0, .8f, .6f);
            gl.type = LightType.Point; gl.range = 3.5f; gl.intensity = .6f;
            gl.color = new Color(1f, .85f, .4f);
            gl.gameObject.AddComponent<Flicker>().light = gl;
        }

        // Stone figure on a plinth — always upright so faces and armour read.
        // Returns false when no statue could be made.
        private static bool StoneFigure(Transform g, string t, bool dwarf, bool beast)
        {
            var lib = FoeModels.Get();
            bool foundry = dwarf && lib != null && lib.Find("DWF_Heavy_Infantry_A_tan") != null;
            // "weep" in t switches dwarves to the priest-led candidate list. It has no effect on
            // other figures.
            bool priest = t.Contains("weep");
            string[] abstat = { "WK_Heavy_Infantry_A_blue", "Goblin_5", "BRB_Druid_B_black", "SnakeWarrior", "Assassin_1",
                "BRB_Archer_green", "DungeonSkeleton", "Butcher_Clean", "InfernoDemon_RedV1", "Goblin-Mage_1",
                "BRB_Spearman_brown", "TreeMonster", "Hellhound", "Namtar_1" };
            // mix comes from world position, so the same spot always gets the same pick. For x=2
            // and z=1, 14.6 + 3.1 rounds to 18, which selects abstat[4] and abstat[7]. The last
            // entry is a fixed fallback.
            int mix = Mathf.Abs(Mathf.RoundToInt(g.position.x * 7.3f + g.position.z * 3.1f));
            string[] any = { abstat[mix % abstat.Length], abstat[(mix / 3 + 1) % abstat.Length], "WK_Heavy_Infantry_A_blue" };
            string[] look = dwarf
                ? (priest ? new[] { "DWF_Priest_A_tan", "DWF_Heavy_Infantry_B_tan", "BRB_Heavy_Infantry_A_tan" }
                          : new[] { "DWF_Heavy_Infantry_A_tan", "BRB_Heavy_Infantry_A_tan" })
                : (beast ? new[] { "BRB_Druid_A_green", "BRB_Druid_B_green" }
                         : new[] { "WK_Heavy_Infantry_A_blue", "BRB_Heavy_Infantry_B_tan" });
            if (MapId == 107) look = any;
            // Dwarves without foundry models get a squat, broad scale
            Vector3 scale = dwarf && !foundry ? new Vector3(1.25f, 0.84f, 1.25f) : Vector3.one;
            Material stone = Lit(new Color(0.3f, 0.3f, 0.3f));
            // Face the approaching party, the way a roadside statue watches the path
            float look2 = 180f;
            // For map 107, scale also comes from mix. With mix = 18, x and z become 0.9 + 3 × 0.08
            // = 1.14, and y becomes 0.9 + 3 × 0.1 = 1.2.
            if (MapId == 107) scale = new Vector3(0.9f + mix % 5 * 0.08f, 0.9f + (mix / 5) % 4 * 0.1f, 0.9f + mix % 5 * 0.08f);
            var fa = g.GetComponentInParent<FrameApproach>();
            if (fa != null)
            {
                // The approach direction is flattened and brought into g's local space. Atan2(x,
                // z) gives the yaw, so local (1,0,0) yields 90°. A near-zero vector keeps the 180°
                // default.
                Vector3 tw = g.InverseTransformDirection(new Vector3(fa.dir.x, 0, fa.dir.z));
                if (tw.sqrMagnitude > .01f) look2 = Mathf.Atan2(tw.x, tw.z) * Mathf.Rad2Deg;
            }
            // Make receives the ordered candidate list. A null return means no figure was built,
            // and the method then returns before any plinth is placed.
            bool figure = StoneStatue.Make(g, new Vector3(0, 0.6f, 0.6f), look2, look, scale, true) != null;
            if (!figure) return false;
            // Low plinth under the feet, like a carved base
            Prim(PrimitiveType.Cube, g, new Vector3(0, 0.3f, 0.6f), new Vector3(1.05f, .6f, 1.05f), stone, "Plinth");
            // The plinth fills heights 0 to 0.6, the figure stands at 0.6, and the lighter cap
            // spans 0.59 to 0.65 to mark the base's edge.
            Prim(PrimitiveType.Cube, g, new Vector3(0, 0.62f, 0.6f), new Vector3(.9f, .06f, .9f), Lit(new Color(.44f, .45f, .43f), .15f), "Plinth cap");
            return true;
        }
    }
}
