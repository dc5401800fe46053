/*
 * Builds the small scene pieces that mark places on a map, each under its own child transform of
 * the given parent. Sight reads the lowercased label and text of a place, tries a few special
 * cases, then walks a keyword chain where the first matching word picks the model. Primitives are
 * made through Prim with materials from Lit, and labels through Label. PortalDoor and DoorSign
 * dress doorways with a portal effect or a sign. RoleFor maps a place's text to a Role by the same
 * word search. Glow hands out an emissive material of its own.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace DragonWars
{
    /// <summary>
    /// Scenery's sight points. The words of a place choose its subject: a
    /// <b>fountain</b>, an <b>altar</b>, a <b>sarcophagus</b>, a <b>statue</b>
    /// of a dwarf. Where no subject is named, a standing stone marks the place.
    /// </summary>
    public static partial class Scenery
    {
        /// <summary>
        /// Builds one sight under f. When plate is false the name is not shown: special builders
        /// get an empty string, and the closing Label call is skipped. Every branch that returns
        /// early also skips that closing label, so those builders draw any name themselves. Seed is
        /// used only when the sight is a notice.
        /// </summary>
        static void Sight(Transform f, int seed, string label, string said, bool plate = true, bool notice = false)
        {
            // All pieces hang from this child, so the sight can be moved or removed as one object,
            // and its local positions are relative to f.
            var row = new GameObject("Sight " + label).transform;
            row.SetParent(f, false);
            // The hall test comes before every word test, so a place it accepts is never built as
            // any other kind of sight.
            if (IsFreeportHall(null, said, label)) { TownHall(row, plate ? label : ""); return; }
            // Quag Keep's visitor information bureau, hung with guides.
            if (MapId == 81 && (label + " " + said).ToLowerInvariant().Contains("information bureau"))
                { QuagBureau(row, plate ? "Quag Visitors Information Bureau" : ""); return; }

            // a notice is a signpost with a board to read
            if (notice) { DoorSign(row, seed, plate ? label : "", false); return; }

            // Label and text are joined with a space and lowercased once, so every test below
            // matches either source regardless of case.
            string w = (label + " " + said).ToLowerInvariant();
            var stone = Lit(new Color(.40f, .39f, .37f));
            var dark = Lit(new Color(.24f, .24f, .25f));
            var green = Lit(new Color(.35f, .45f, .30f));

            // Falls back to the legacy diffuse shader when Standard cannot be found. The texture
            // is a procedural water pattern, scaled 1.5 times so it repeats across the basin.
            var water = new Material(Shader.Find("Standard") ?? Shader.Find("Legacy Shaders/Diffuse"))
            { mainTexture = ProceduralArt.Water(new Color(.06f, .25f, .40f), new Color(.6f, .85f, .95f), 7) };
            // The gloss is set only when the shader exposes it, so the legacy fallback is left as
            // it is.
            if (water.HasProperty("_Glossiness")) water.SetFloat("_Glossiness", .9f);
            water.mainTextureScale = new Vector2(1.5f, 1.5f);

            // the shrine of the Universal God, there in the dwarves' mountain
            if (MapId == MountainMap && w.Contains("universal god")) { UniversalShrine(row, stone, dark, green); return; }

            // a figure of the Universal God, where the wording names his statue
            if (w.Contains("universal god") && w.Contains("statue")) { UniversalStatue(row); return; }

            // The branches form one chain: the first that matches wins. "a statue by the well"
            // becomes a figure, not a well, because statues are tested first.
            if (w.Contains("statue") || w.Contains("image") || w.Contains("idol")
                || w.Contains("pedestal") || w.Contains("totem"))
            {
                // Dwarf and beast come only from the words here. The call to StoneFigure also
                // counts maps 85 and 86 as dwarf, but the hand-built figure below does not.
                bool dwarf = w.Contains("dwarf");
                bool beast = w.Contains("beast") || w.Contains("enkidu") || w.Contains("horn");
                // a statue the place's own words describe, shaped from those words
                if (StoneFigure(row, w, dwarf || MapId == 85 || MapId == 86, beast))
                    return;
                // The hand-built figure is reached only when StoneFigure returns false. It is a
                // stack of primitives at local z .6, standing on the plinth.
                var figMat = Lit(new Color(.44f, .45f, .43f), .15f);
                var darkM = Lit(new Color(.30f, .30f, .30f));
                // Scale shrinks heights and kg widens side offsets and widths. For a dwarf the
                // legs sit at x ±.14·1.35 ≈ ±.19 and y .8+.1 = .9, against ±.14 and 1.1 for a man.
                float scale = dwarf ? .8f : 1f;   // dwarves are small and broad
                float kg = dwarf ? 1.35f : 1f;    // ... and heavy in the legs
                // a plinth the figure stands on, and its cap
                Prim(PrimitiveType.Cube, row, new Vector3(0, .3f, .6f),
                    new Vector3(.95f, .6f, .95f), darkM, "Plinth");
                // The cap sits on the plinth's top face: the plinth is centred at .3 and .6 tall,
                // so its top is at .6, and the cap of .1 is centred at .65.
                Prim(PrimitiveType.Cube, row, new Vector3(0, .65f, .6f),
                    new Vector3(.8f, .1f, .8f), figMat, "Plinth cap");
                // legs, torso, arms, head
                for (int s = -1; s <= 1; s += 2)
                    Prim(PrimitiveType.Capsule, row,
                        new Vector3(.14f * s * kg, 1.0f * scale + .1f, .6f),
                        new Vector3(.2f * kg, .42f * scale, .2f), figMat, "Leg");
                // The torso height is scaled (1.62·.8 ≈ 1.30 for a dwarf), so the body shortens
                // while kg keeps it broad.
                Prim(PrimitiveType.Capsule, row, new Vector3(0, 1.62f * scale, .6f),
                    new Vector3(.56f * kg, .5f * scale, .34f), figMat, "Torso");
                // The belt is a dark band just below the torso's centre, and its width follows kg.
                Prim(PrimitiveType.Cube, row, new Vector3(0, 1.38f * scale, .6f),
                    new Vector3(.5f * kg, .08f, .3f), darkM, "Belt");
                for (int s = -1; s <= 1; s += 2)
                {
                    // s runs over −1 and 1 only, which mirrors each arm to one side, as it does
                    // for the legs above.
                    var arm = Prim(PrimitiveType.Capsule, row,
                        new Vector3(.38f * s * kg, 1.55f * scale, .66f),
                        new Vector3(.14f, .32f * scale, .14f), figMat, "Arm");
                    // Each arm is tipped 25° forward and splayed 12° outward, and the roll is
                    // mirrored by s.
                    arm.transform.localRotation = Quaternion.Euler(-25, 0, 12f * s);
                }
                // The head's position follows scale but its size does not, so a dwarf's head sits
                // at 2.18·.8 ≈ 1.74 and stays full-sized.
                Prim(PrimitiveType.Sphere, row, new Vector3(0, 2.18f * scale, .6f),
                    new Vector3(.3f, .34f, .3f), figMat, "Head");
                if (dwarf)
                {
                    // The beard sits lower and further forward than the head (z .7), and the dark
                    // helm caps it at 2.3·scale.
                    Prim(PrimitiveType.Sphere, row, new Vector3(0, 1.92f * scale, .7f),
                        new Vector3(.28f, .42f, .22f), figMat, "Beard");
                    Prim(PrimitiveType.Sphere, row, new Vector3(0, 2.3f * scale, .6f),
                        new Vector3(.34f, .2f, .34f), darkM, "Helm");
                }
                // Horns rise from 2.45·scale and lean 28° outward on each side, mirrored by s.
                if (beast)
                    for (int s = -1; s <= 1; s += 2)
                    {
                        // The horns use the figure's stone material, not the dark one.
                        var horn = Prim(PrimitiveType.Capsule, row, new Vector3(.15f * s, 2.45f * scale, .6f),
                            new Vector3(.06f, .22f, .06f), figMat, "Horn");
                        horn.transform.localRotation = Quaternion.Euler(0, 0, -28f * s);
                    }
                // The eyes are drawn unless the words say "no eyes". At z .74 they sit on the
                // front of the head, whose sphere of diameter .3 reaches z .75.
                if (!w.Contains("no eyes"))
                    for (int s = -1; s <= 1; s += 2)
                        Prim(PrimitiveType.Sphere, row, new Vector3(.07f * s, 2.2f * scale, .74f),
                            new Vector3(.05f, .04f, .03f), Lit(new Color(.1f, .1f, .1f)), "Eye");
            }
            else if (w.Contains("pond") || w.Contains("pool") || w.Contains("well") || w.Contains("fountain"))
            {
                // The basin is a flat stone disc, and the water quad lies just above it at .2.
                Prim(PrimitiveType.Cylinder, row, new Vector3(0, .09f, .55f),
                    new Vector3(1.45f, .09f, 1.45f), stone, "Basin");
                // A quad faces along its local z. The 90° turn about x below lays it flat, facing
                // up.
                var basin = Prim(PrimitiveType.Quad, row, new Vector3(0, .2f, .55f),
                    new Vector3(1.25f, 1.25f, 1), water, "Water");
                // Without this turn the water would stand upright like a wall.
                basin.transform.localRotation = Quaternion.Euler(90, 0, 0);
                // WaterScroll is handed the same water material the quad draws with.
                basin.AddComponent<DungeonBuilder.WaterScroll>().mat = water;
                // The sound is placed slightly above the sight's world position, not at the
                // basin's offset, so it centres on the sight itself.
                PlaceHum.Add(row, row.position + new Vector3(0, .3f, 0), "trickle",
                    0.26f, 1.5f, 8f);

                // Ponds and pools stay as open water. Only a fountain or a well gets posts, a roof
                // and a bucket on a rope.
                if (w.Contains("fountain") || w.Contains("well"))
                {
                    // posts, roof, and a bucketed rope
                    for (int s = -1; s <= 1; s += 2)
                        Prim(PrimitiveType.Cylinder, row, new Vector3(.5f * s, .9f, .55f),
                            new Vector3(.09f, .7f, .09f), Lit(new Color(.40f, .27f, .15f)), "Post");
                    // The roof sits just above the posts, which are .7 tall and centred at .9, so
                    // their tops reach 1.6.
                    Prim(PrimitiveType.Cube, row, new Vector3(0, 1.75f, .55f),
                        new Vector3(1.3f, .06f, .9f), Lit(new Color(.55f, .25f, .18f)), "Roof");
                    // The rope and the bucket hang down the middle of the roof, at the same x and
                    // z as the basin.
                    Prim(PrimitiveType.Cylinder, row, new Vector3(0, 1.45f, .55f),
                        new Vector3(.02f, .3f, .02f), dark, "Rope");
                    // The bucket hangs below the rope's lower end.
                    Prim(PrimitiveType.Cylinder, row, new Vector3(0, 1.1f, .55f),
                        new Vector3(.2f, .12f, .2f), Lit(new Color(.42f, .28f, .16f)), "Bucket");
                }

                // stones ringing the pool
                for (int i = 0; i < 9; i++)
                {
                    // Nine stones spaced 40° apart (i/9 of a turn) on a radius of .72 around the
                    // basin's centre at z .55. The first stone lies at angle 0, directly to the
                    // side.
                    float a = i / 9f * Mathf.PI * 2;
                    Prim(PrimitiveType.Sphere, row,
                        new Vector3(Mathf.Cos(a) * .72f, .16f, .55f + Mathf.Sin(a) * .72f),
                        new Vector3(.3f, .24f, .3f), stone, "Stone");
                }
            }
            else if (w.Contains("altar") || w.Contains("shrine"))
            {
                // The stone body is .9 tall, so its top at .9 carries the wider dark slab centred
                // at .95.
                Prim(PrimitiveType.Cube, row, new Vector3(0, .45f, .6f),
                    new Vector3(1.2f, .9f, .55f), stone, "Altar");
                Prim(PrimitiveType.Cube, row, new Vector3(0, .95f, .6f),
                    new Vector3(1.35f, .1f, .7f), dark, "Slab");
                // One flame material is shared by both candles.
                var candle = new Material(Shader.Find("Sprites/Default"))
                    { mainTexture = FlameTexture() };
                for (int s = -1; s <= 1; s += 2)
                {
                    // a wax candle and its flame
                    Prim(PrimitiveType.Cylinder, row, new Vector3(.45f * s, 1.15f, .6f),
                        new Vector3(.07f, .15f, .07f), Lit(new Color(.95f, .92f, .8f)), "Candle");
                    // Each flame is a small textured quad above its candle. The Billboard keeps it
                    // turned toward the viewer.
                    var flame = Prim(PrimitiveType.Quad, row, new Vector3(.45f * s, 1.42f, .6f),
                        new Vector3(.14f, .2f, 1), candle, "Flame");
                    flame.AddComponent<Billboard>();
                    // Each flame carries a warm point light as its child, so the light moves with
                    // the flame.
                    var fl = new GameObject("CandleLight").AddComponent<Light>();
                    fl.transform.SetParent(flame.transform, false);
                    fl.type = LightType.Point; fl.range = 4; fl.intensity = .6f;
                    fl.color = new Color(1, .7f, .4f);
                    // The Flicker is given that flame's own light, so each candle flickers apart
                    // from the other.
                    var fz = flame.AddComponent<Flicker>(); fz.light = fl;
                }
            }
            else if (w.Contains("grave") || w.Contains("tomb") || w.Contains("coffin")
                || w.Contains("sarcoph"))
            {
                // The lid is wider and longer than the chest beneath it, so it overhangs on every
                // side.
                Prim(PrimitiveType.Cube, row, new Vector3(0, .3f, .6f),
                    new Vector3(.8f, .6f, 1.5f), stone, "Sarcophagus");
                // the lid, with a cross on it
                Prim(PrimitiveType.Cube, row, new Vector3(0, .66f, .6f),
                    new Vector3(.9f, .14f, 1.6f), dark, "Lid");
                // These two unnamed bars make the cross on the lid: a long bar along z and a short
                // crossbar nearer the head end.
                Prim(PrimitiveType.Cube, row, new Vector3(0, .78f, .9f),
                    new Vector3(.08f, .1f, .5f), stone);
                // The crossbar lies at z .85, inside the long bar, which spans z .65 to 1.15.
                Prim(PrimitiveType.Cube, row, new Vector3(0, .78f, .85f),
                    new Vector3(.4f, .1f, .08f), stone);
            }
            else if (w.Contains("corpse") || w.Contains("skeleton"))
            {
                // The remains lie low on the ground: the skull at one end, the ribs and two long
                // bones toward the other.
                var bone = Lit(new Color(.9f, .88f, .78f));
                Prim(PrimitiveType.Sphere, row, new Vector3(-.3f, .12f, .6f),
                    new Vector3(.24f, .22f, .26f), bone, "Skull");
                // the ribs, crossed bones either side
                for (int i = 0; i < 4; i++)
                {
                    // Each rib steps a little in x and z and turns a further 20° about y. The 90°
                    // roll lays the capsule on its side.
                    var rib = Prim(PrimitiveType.Capsule, row,
                        new Vector3(.05f + i * .04f, .06f, .5f + i * .04f),
                        new Vector3(.04f, .25f, .04f), bone, "Rib");
                    // For i = 3 the yaw is 60°, so the four ribs fan out across the body.
                    rib.transform.localRotation = Quaternion.Euler(0, 20 * i, 90);
                }
                for (int s = -1; s <= 1; s += 2)
                {
                    // The two bones sit at the same x, .2 to either side in z, and are crossed
                    // ±15° by s.
                    var arm = Prim(PrimitiveType.Capsule, row,
                        new Vector3(.5f, .05f, .45f + s * .2f),
                        new Vector3(.06f, .4f, .06f), bone, "Bone");
                    arm.transform.localRotation = Quaternion.Euler(0, 15 * s, 90);
                }
            }
            else if (w.Contains("throne"))
            {
                // Only the crest uses the gold material; the seat and the back are dark stone.
                var gold = Lit(new Color(.8f, .65f, .2f), 0.6f);
                Prim(PrimitiveType.Cube, row, new Vector3(0, .4f, .6f),
                    new Vector3(.8f, .8f, .7f), dark, "Seat");
                // The back stands behind the seat (z .35 against .6) and rises to 2.1. The crest
                // caps it at 2.15.
                Prim(PrimitiveType.Cube, row, new Vector3(0, 1.3f, .35f),
                    new Vector3(.8f, 1.6f, .15f), dark, "Back");
                Prim(PrimitiveType.Cube, row, new Vector3(0, 2.15f, .35f),
                    new Vector3(.9f, .14f, .2f), gold, "Crest");
            }
            else if (w.Contains("mirror"))
            {
                // a frame on a stand, with broken glass still in it
                Prim(PrimitiveType.Cube, row, new Vector3(0, 1.1f, .3f),
                    new Vector3(1, 1.8f, .08f), Lit(new Color(.6f, .5f, .2f), 0.6f), "Frame");
                // The shards are a pale glossy colour drawn over a near-black backing, which shows
                // where glass is missing.
                var glass = Lit(new Color(.75f, .85f, .95f), 1f);
                var back = Lit(new Color(.12f, .10f, .09f));
                Prim(PrimitiveType.Cube, row, new Vector3(0, 1.1f, .31f),
                    new Vector3(.84f, 1.64f, .02f), back, "Backing");
                // The shard pattern comes from the sight's world position, not from seed, so a
                // mirror at the same place breaks the same way every build. For a sight at x 2, z
                // 3: 11.4 + 9.9 = 21.3, which rounds to 21.
                int h = Mathf.Abs(Mathf.RoundToInt(row.position.x * 5.7f + row.position.z * 3.3f));
                for (int i = 0; i < 5; i++)
                {
                    // Bits of h pick each shard's size. With h = 21 and i = 0: 21&3 = 1 gives
                    // width .25, and (21>>2)&3 = 1 gives height .32.
                    float wd = .18f + ((h >> i) & 3) * .07f, hgt = .22f + ((h >> (i + 2)) & 3) * .10f;
                    // Shards are spaced .15 apart in x, and every other one is raised .25. For h =
                    // 21 and i = 0 the height is .55 + 5·.12 = 1.15.
                    var shard = Prim(PrimitiveType.Cube, row,
                        new Vector3(-.3f + i * .15f, .55f + ((h >> i) & 7) * .12f + (i % 2) * .25f, .34f),
                        new Vector3(wd, hgt, .02f), glass, "Shard");
                    // The tilt runs from −25° up to +31° in 8° steps. For h = 21 and i = 0 it is
                    // −25 + 5·8 = 15°.
                    shard.transform.localRotation = Quaternion.Euler(0, 0, -25 + ((h >> i) & 7) * 8f);
                }
                // and the shards that fell to the floor
                for (int i = 0; i < 4; i++)
                {
                    // The fallen shards follow a fixed pattern from i alone. They are thin flakes
                    // .01 high, strewn in front of the frame.
                    var fell = Prim(PrimitiveType.Cube, row,
                        new Vector3(-.35f + i * .25f, .02f, .45f + (i % 2) * .2f),
                        new Vector3(.12f + (i % 3) * .06f, .01f, .10f + (i % 2) * .08f), glass, "Fallen shard");
                    // Each flake turns a further 47°, so no two lie the same way.
                    fell.transform.localRotation = Quaternion.Euler(0, 20f + i * 47, 0);
                }
            }
            else if (w.Contains("pit"))
            {
                // The pit is a near-black disc just above the ground, ringed by eight stones.
                var hole = Lit(new Color(.02f, .02f, .03f));
                var deep = Prim(PrimitiveType.Cylinder, row, new Vector3(0, .02f, .55f),
                    new Vector3(1.3f, .02f, 1.3f), hole, "Pit");
                for (int i = 0; i < 8; i++)
                {
                    // Eight stones 45° apart on the same .72 radius as the pool's ring, placed a
                    // little lower at .12.
                    float a = i / 8f * Mathf.PI * 2;
                    Prim(PrimitiveType.Sphere, row,
                        new Vector3(Mathf.Cos(a) * .72f, .12f, .55f + Mathf.Sin(a) * .72f),
                        new Vector3(.3f, .24f, .3f), stone, "Stone");
                }
            }
            else if (w.Contains("cave"))
            {
                // a cave mouth cut into the hillside
                var rock = Lit(new Color(.32f, .30f, .28f));
                // The hillside is a large squashed sphere set back at z .65. The dark mouth sits
                // in front of it at z 0.
                Prim(PrimitiveType.Sphere, row, new Vector3(0, .9f, .65f),
                    new Vector3(2.2f, 1.9f, 1.4f), rock, "Hillside");
                Prim(PrimitiveType.Sphere, row, new Vector3(0, .7f, 0f),
                    new Vector3(1.0f, 1.3f, .2f), Lit(new Color(.01f, .01f, .02f)), "Mouth");
                // Two jambs, mirrored by s, frame the mouth on either side.
                for (int s = -1; s <= 1; s += 2)
                    Prim(PrimitiveType.Sphere, row, new Vector3(.62f * s, .5f, .12f),
                        new Vector3(.6f, 1.0f, .5f), rock, "Jamb");
            }
            else
            {
                // the default: a leaning standing stone with a rune
                var stele = Prim(PrimitiveType.Cube, row, new Vector3(0, 1.1f, .6f),
                    new Vector3(.55f, 2.2f, .4f), stone, "Standing stone");
                // A yaw of 8° and a tilt of 3° make the stone lean.
                stele.transform.localRotation = Quaternion.Euler(0, 8, 3);
                Prim(PrimitiveType.Cube, row, new Vector3(0, .1f, .6f),
                    new Vector3(.9f, .2f, .7f), dark, "Base");
                // The rune's material is a pale blue colour with no texture.
                var run = new Material(Shader.Find("Sprites/Default"))
                    { color = new Color(.5f, .8f, 1f, .8f) };
                // The rune sits on the stone's front face (z .39, with the face at .6−.2 = .4) and
                // turns toward the viewer by its Billboard.
                var rune = Prim(PrimitiveType.Quad, row, new Vector3(0, 1.4f, .39f),
                    new Vector3(.18f, .5f, 1), run, "Rune");
                rune.AddComponent<Billboard>();
            }
            // Reached only when no earlier return fired. The name floats above the tallest models
            // at 2.7.
            if (plate) Label(row, new Vector3(0, 2.7f, .5f), label,
                new Color(.85f, .8f, 1f), 0.7f, 5, 12, false, true);
        }

        /// <summary>
        /// Dresses a doorway with a portal effect and a light. Namtar picks the purple effect,
        /// otherwise the gold.
        /// </summary>
        static void PortalDoor(Transform f, bool namtar = true)
        {
            // If the gold prefab cannot be loaded, the purple one is loaded instead.
            var ps = Resources.Load<GameObject>("ETFX/Prefabs/Interactive/Portals/VortexPortal/"
                + (namtar ? "VortexPortalPurple" : "VortexPortalGold"))
                ?? Resources.Load<GameObject>("ETFX/Prefabs/Interactive/Portals/VortexPortal/VortexPortalPurple");
            // If neither prefab loads, nothing is added, not even the light.
            if (ps == null) return;
            // The instance is parented to f, so the local placement below is relative to the door.
            var go = Object.Instantiate(ps, f);
            go.name = "Portal";
            go.transform.localPosition = new Vector3(0, 1.25f, .12f);
            // The portal is turned 90° about x, raised to 1.25 and shown at three quarters of its
            // size.
            go.transform.localRotation = Quaternion.Euler(90, 0, 0);
            go.transform.localScale = Vector3.one * .75f;
            // The light is a child of f, not of the portal, and stands .7 in front of the door.
            // Its colour matches the chosen portal.
            var l = new GameObject("Portal light").AddComponent<Light>();
            l.transform.SetParent(f, false);
            l.transform.localPosition = new Vector3(0, 1.3f, .7f);
            l.type = LightType.Point; l.range = 9; l.intensity = 2.2f;
            l.color = namtar ? new Color(.75f, .4f, 1f) : new Color(1f, .78f, .35f);
            l.gameObject.AddComponent<Flicker>().light = l;
        }

        /// <summary>A doorway's name, hung under a bracket on the wall with a
        /// lantern beside it, or on a signpost standing on the ground.</summary>
        static void DoorSign(Transform f, int seed, string label, bool wall)
        {
            // The post branch is reached from Sight with wall false, so a notice is always built
            // as a signpost.
            var row = new GameObject("DoorSign").transform;
            row.SetParent(f, false);
            var wood = Lit(new Color(.34f, .22f, .12f));
            var iron = Lit(new Color(.22f, .22f, .25f), .4f);
            // One glow material colours the lantern, and Grim makes it redder.
            var glow = new Material(Shader.Find("Sprites/Default"))
            { color = Grim ? new Color(.95f, .5f, .22f, 1f) : new Color(1f, .82f, .45f, 1f) };
            if (wall)
            {
                // the sign hangs beneath an iron bracket, kept between the
                // heights that clear the arch's own lintel
                Prim(PrimitiveType.Cube, row, new Vector3(0, 2.75f, .35f), new Vector3(.05f, .05f, .7f), iron, "Bracket");
                // bh is the label's height at size 1.2 with 14 per row. The sign is centred half
                // that height below 2.40 and kept between 1.7 and 2.4. When bh is .6 the sign sits
                // at 2.1; when bh is 2 it would sit at 1.4 and is held at 1.7.
                float bh = LabelHeight(label, 1.2f, 14);
                Label(row, new Vector3(0, Mathf.Clamp(2.40f - bh * .5f, 1.7f, 2.4f), .55f), label,
                    new Color(1f, .9f, .55f), 1.2f, 10f, 14, false, false);
                // The lantern stands .9 to one side of the sign. Its point light is a child of the
                // lantern and flickers through the lantern's Flicker.
                var lamp = Prim(PrimitiveType.Sphere, row, new Vector3(.9f, 2.20f, .12f),
                    new Vector3(.22f, .3f, .22f), glow, "Lantern");
                var lt = new GameObject("DoorLight").AddComponent<Light>();
                lt.transform.SetParent(lamp.transform, false);
                // Under Grim the lantern is dimmer and reaches less far (.6 over 4.2 against .8
                // over 5) and burns more orange.
                lt.type = LightType.Point; lt.range = Grim ? 4.2f : 5f; lt.intensity = Grim ? .6f : .8f;
                lt.color = Grim ? new Color(1f, .5f, .25f) : new Color(1f, .78f, .45f);
                lamp.AddComponent<Flicker>().light = lt;
                // The wall sign stops here, so it never gets the post and block built below.
                return;
            }
            // a post and a block across the top
            Prim(PrimitiveType.Cylinder, row, new Vector3(0, 1.1f, .5f),
                new Vector3(.1f, 1.1f, .1f), wood, "Signpost");
            // The unnamed block is the crosspiece at the post's top. The post is 2.2 tall, so its
            // top is at 2.2.
            Prim(PrimitiveType.Cube, row, new Vector3(0, 1.9f, .5f),
                new Vector3(.22f, .12f, .12f), wood);
            // An empty label leaves a bare post with no board. The wall branch labels even when
            // the name is empty.
            if (!string.IsNullOrEmpty(label))
                // the board follows the text's height, 14 to a row
                Label(row, new Vector3(0, 2.2f + LabelHeight(label, 1f, 14) * .5f + .06f, .5f), label,
                    new Color(1f, .9f, .55f), 1f, 10f, 14, false, true);
        }

        /// <summary>The city function, chosen from the WORDS of the place's own
        /// text. Order matters: a spirit first, then the guard, the priest,
        /// the thief, the trader; a common man is the fallback.</summary>
        public static Role RoleFor(string text)
        {
            // Null text becomes empty, which matches no word and gives Peasant.
            string w = (text ?? "").ToLowerInvariant();
            // The first group that matches wins. "the ghost of a guard" is Spirit, and "a shrine
            // guard" is Guard, because guards are tested before priests.
            if (w.Contains("spirit") || w.Contains("fairy") || w.Contains("ghost")
                || w.Contains("wraith") || w.Contains("specter") || w.Contains("phantom"))
                return Role.Spirit;
            if (w.Contains("guard") || w.Contains("soldier") || w.Contains("militia")
                || w.Contains("official") || w.Contains("captain") || w.Contains("officer"))
                return Role.Guard;
            // "sorcer" matches both sorcerer and sorceress.
            if (w.Contains("priest") || w.Contains("shrine") || w.Contains("cultist")
                || w.Contains("wizard") || w.Contains("mage") || w.Contains("monk")
                || w.Contains("pilgrim") || w.Contains("healer") || w.Contains("nun")
                || w.Contains("sorcer"))
                return Role.Priest;
            if (w.Contains("thief") || w.Contains("rogue") || w.Contains("beggar")
                || w.Contains("urchin") || w.Contains("pickpocket"))
                return Role.Thief;
            if (w.Contains("merchant") || w.Contains("vendor") || w.Contains("trader")
                || w.Contains("shopkeeper") || w.Contains("barkeep") || w.Contains("innkeeper")
                || w.Contains("bartender"))
                return Role.Merchant;
            return Role.Peasant;
        }

        /// <summary>A lit material carrying its OWN emission (the shared lit
        /// keeps the _EMISSION keyword off).</summary>
        static Material Glow(Color c)
        {
            // Emission is 55% of the colour, so (1, .8, .4) glows at (.55, .44, .22). Alpha is
            // scaled by the same factor.
            var m = LitUnique(c, 0.3f);
            m.EnableKeyword("_EMISSION"); m.SetColor("_EmissionColor", c * 0.55f);
            return m;
        }
    }
}
