using UnityEngine;

namespace DragonWars
{
    /// <summary>
    /// Window dressing: props and a small cast of wanderers and watchers.
    /// </summary>
    public static partial class Scenery
    {
        /// <summary>Forge: anvil, bellows and furnace against the wall.</summary>
        static void Forge(Transform p, int cx, int cy, int side)
        {
            // The holder is placed on the given side of cell (cx, cy); every part below is
            // positioned in its local space, so the numbers that follow are offsets from it rather
            // than world coordinates.
            Transform h = EdgeHolder(p, cx, cy, side, 0.02f, "Dwarven forge");
            // Squashes every child's local z by 0.68 while x and y stay full size, so the furnace
            // body at z 0.27 with depth 0.54 actually reaches only about 0.37 out.
            h.localScale = new Vector3(1f, 1f, 0.68f);
            // Materials are created once per call and shared by every part that uses them; only
            // the wall blades and the two glow pieces build their own material on the spot.
            Material stone = Lit(new Color(0.24f, 0.23f, 0.23f), 0.1f);
            Material dark = Lit(new Color(0.05f, 0.05f, 0.05f));
            Material iron = Lit(new Color(0.18f, 0.18f, 0.2f), 0.4f);
            Material brass = Lit(new Color(0.5f, 0.34f, 0.12f), 0.4f);
            Material wood = Lit(new Color(0.36f, 0.22f, 0.12f));
            Material wood2 = Lit(new Color(0.4f, 0.27f, 0.15f));

            // Furnace, the firebox mouth, grate and hood.
            Prim(PrimitiveType.Cube, h, new Vector3(0f, 0.45f, 0.27f), new Vector3(1.3f, 0.9f, 0.54f), stone, "Furnace");
            Prim(PrimitiveType.Cube, h, new Vector3(0f, 0.55f, 0.545f), new Vector3(0.62f, 0.4f, 0.04f), dark, "Mouth");
            Prim(PrimitiveType.Cube, h, new Vector3(0f, 0.33f, 0.56f), new Vector3(0.66f, 0.07f, 0.07f), iron, "Grate");
            Prim(PrimitiveType.Cube, h, new Vector3(0f, 1.55f, 0.18f), new Vector3(0.95f, 1.3f, 0.36f), stone, "Hood");
            Prim(PrimitiveType.Cube, h, new Vector3(0f, 0.98f, 0.45f), new Vector3(1.05f, 0.08f, 0.2f), brass, "Hood lip");
            Prim(PrimitiveType.Cube, h, new Vector3(0f, 2.3f, 0.1f), new Vector3(0.45f, 0.5f, 0.2f), stone, "Flue");
            // Runs for s = -1 and s = 1 only, giving two brass posts at x -0.6 and x +0.6 that
            // flank the furnace mouth.
            for (int s = -1; s <= 1; s += 2)
                Prim(PrimitiveType.Cube, h, new Vector3(0.6f * s, 0.45f, 0.55f), new Vector3(0.1f, 0.9f, 0.08f), brass, "Brass post");
            // Fire sprite, billboarded at the mouth, with its own light and smoke.
            GameObject fire = Prim(PrimitiveType.Quad, h, new Vector3(0f, 0.55f, 0.5f), new Vector3(0.55f, 0.5f, 1f), TintedFlame(new Color(1f, 0.62f, 0.22f)), "Forge fire");
            // The fire is a flat quad, so Billboard is what keeps it facing the viewer.
            fire.AddComponent<Billboard>();
            var flameLight = new GameObject("Forge light").AddComponent<Light>();
            // Passing false keeps the new light's values local, so localPosition below is measured
            // in the holder's scaled space, just like the props.
            flameLight.transform.SetParent(h, false);
            flameLight.transform.localPosition = new Vector3(0f, 0.8f, 0.75f);
            flameLight.type = LightType.Point; flameLight.range = 7f; flameLight.intensity = 1.3f;
            flameLight.color = new Color(1f, 0.5f, 0.2f);
            // Flicker lives on the light's own object and is handed the light explicitly.
            flameLight.gameObject.AddComponent<Flicker>().light = flameLight;
            flameLight.gameObject.AddComponent<NearOnly>();
            // TransformPoint converts the local spot to a world point and applies the 0.68 depth
            // scale, so the sparks rise from the squashed mouth position and not from the unscaled
            // local z 0.5; the smoke stream below is placed the same way at the flue.
            Stream(h, h.TransformPoint(new Vector3(0f, 0.85f, 0.5f)), new Color(1f, 0.6f, 0.2f, 0.95f), 12f, new Vector2(0.03f, 0.07f), new Vector2(1.5f, 2.8f), 0.5f, 0.15f, 0.2f);
            Stream(h, h.TransformPoint(new Vector3(0f, 2f, 0.1f)), new Color(0.35f, 0.33f, 0.32f, 0.4f), 3f, new Vector2(0.3f, 0.6f), new Vector2(2.5f, 4f), 0.25f, 0.1f, 0f);
            // Anvil, hammer, hot bar and its water trough, then the bench and
            // what it works. The received forge pieces if they were loaded; else
            // approximate primitives.
            bool received = PackProps.Has("smith/anvil");
            // SmithProps gets its own holder on the same wall instead of h, and this method sets
            // no depth scale on it, so the pack props keep their own proportions.
            if (received) SmithProps(EdgeHolder(p, cx, cy, side, 0.02f, "Smith props"));
            if (!received)
            {
                // Bellows: a frame, a pleated sac, a nozzle into the fire
                Prim(PrimitiveType.Cube, h, new Vector3(0.85f, 0.35f, 0.3f), new Vector3(0.1f, 0.5f, 0.45f), wood2, "Bellows board");
                Prim(PrimitiveType.Sphere, h, new Vector3(0.85f, 0.4f, 0.3f), new Vector3(0.26f, 0.28f, 0.4f), wood, "Bellows bag");
                // The nozzle cylinder is tilted 70 degrees about x and 20 about z so that it leans
                // from the bag toward the firebox.
                Prim(PrimitiveType.Cylinder, h, new Vector3(0.74f, 0.38f, 0.48f), new Vector3(0.05f, 0.12f, 0.05f), iron, "Nozzle").transform.localRotation = Quaternion.Euler(70f, 0f, 20f);
                Prim(PrimitiveType.Cylinder, h, new Vector3(-0.55f, 0.28f, 0.56f), new Vector3(0.36f, 0.28f, 0.36f), wood2, "Anvil stump");
                Prim(PrimitiveType.Cube, h, new Vector3(-0.55f, 0.62f, 0.56f), new Vector3(0.5f, 0.15f, 0.18f), iron, "Anvil face");
                Prim(PrimitiveType.Cube, h, new Vector3(-0.55f, 0.56f, 0.56f), new Vector3(0.18f, 0.12f, 0.14f), iron, "Anvil waist");
                // A cylinder is upright by default, so turning it 90 degrees about x lays the horn
                // flat and points it out from the anvil face.
                Prim(PrimitiveType.Cylinder, h, new Vector3(-0.55f, 0.62f, 0.78f), new Vector3(0.09f, 0.09f, 0.09f), iron, "Anvil horn").transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
                Prim(PrimitiveType.Cube, h, new Vector3(-0.55f, 0.72f, 0.56f), new Vector3(0.34f, 0.04f, 0.05f), Glow(new Color(1f, 0.5f, 0.15f)), "Hot bar");
                // Rolling the haft 90 degrees about z lays it flat on the floor next to the hammer
                // head.
                Prim(PrimitiveType.Cylinder, h, new Vector3(-0.15f, 0.04f, 0.66f), new Vector3(0.04f, 0.28f, 0.04f), wood2, "Hammer haft").transform.localRotation = Quaternion.Euler(0f, 0f, 90f);
                Prim(PrimitiveType.Cube, h, new Vector3(-0.38f, 0.06f, 0.66f), new Vector3(0.12f, 0.12f, 0.1f), iron, "Hammer head");
                Prim(PrimitiveType.Cube, h, new Vector3(-0.88f, 0.22f, 0.3f), new Vector3(0.3f, 0.44f, 0.55f), wood2, "Trough");
                Prim(PrimitiveType.Cube, h, new Vector3(-0.88f, 0.43f, 0.3f), new Vector3(0.24f, 0.02f, 0.48f), Glow(new Color(0.2f, 0.4f, 0.5f)), "Trough water");
                // Blades on the wall, then coal and ingots on the floor
                for (int i = 0; i < 3; i++)
                {
                    // With i = 0, 1, 2 the blades hang at x 0.62, 0.76 and 0.90, tilted -8, 0 and
                    // +8 degrees, so they splay into a small fan; each blade builds its own steel
                    // material.
                    Prim(PrimitiveType.Cube, h, new Vector3(0.62f + i * 0.14f, 1.5f, 0.02f), new Vector3(0.06f, 0.8f, 0.02f), Lit(new Color(0.65f, 0.67f, 0.72f), 0.7f), "Blade on the wall").transform.localRotation = Quaternion.Euler(0f, 0f, -8f + i * 8f);
                    Prim(PrimitiveType.Cube, h, new Vector3(0.62f + i * 0.14f, 1.12f, 0.02f), new Vector3(0.18f, 0.04f, 0.04f), brass, "Guard");
                }
            }
            // The coal is built in both cases. For i = 0 to 4 the lumps step 0.1 along x,
            // alternate between heights 0.06 and 0.09, and cycle their depth through 0.64, 0.59
            // and 0.54.
            for (int i = 0; i < 5; i++)
                Prim(PrimitiveType.Sphere, h, new Vector3(0f + i * 0.1f, 0.06f + (i % 2) * 0.03f, 0.64f - (i % 3) * 0.05f), new Vector3(0.13f, 0.1f, 0.11f), dark, "Coal");
            if (!received)
                for (int i = 0; i < 3; i++)
                    Prim(PrimitiveType.Cube, h, new Vector3(0.62f, 0.04f + i * 0.07f, 0.62f), new Vector3(0.28f, 0.07f, 0.12f), brass, "Ingot");
        }

        /// <summary>The received kit on the forge table: anvil, hot bar, hammer,
        /// tongs, bellows, quench, rack of blades, ingots, the finished pieces.</summary>
        static void SmithProps(Transform sp)
        {
            // Only the stump is a primitive here; everything else comes from PackProps.Spawn under
            // the keys shown, and Forge calls this only after finding the anvil key.
            Material wood = Lit(new Color(0.40f, 0.27f, 0.15f));
            // stump under the Poly Haven anvil, hot bar laid on its face
            Prim(PrimitiveType.Cylinder, sp, new Vector3(-0.42f, 0.24f, 0.70f),
                new Vector3(0.4f, 0.24f, 0.4f), wood, "Anvil stump");
            // The anvil is spawned at y 0.48 so it rests on the stump, and the glowing bar at y
            // 0.88 is laid across the anvil's face.
            PackProps.Spawn(sp, "smith/anvil", new Vector3(-0.42f, 0.48f, 0.70f), 0f, 0.8f);
            Prim(PrimitiveType.Cube, sp, new Vector3(-0.42f, 0.88f, 0.70f),
                new Vector3(0.30f, 0.035f, 0.05f), Glow(new Color(1f, 0.5f, 0.15f)), "Hot bar");
            PackProps.Spawn(sp, "smith/lump_hammer", new Vector3(-0.05f, 0.02f, 0.80f), 70f, 1f);
            PackProps.Spawn(sp, "smith/tongs", new Vector3(0.20f, 0.01f, 0.82f), 100f, 0.9f);
            PackProps.Spawn(sp, "smith/bellows", new Vector3(0.84f, 0f, 0.40f), 90f, 0.7f);
            PackProps.Spawn(sp, "smith/quenchingbucket", new Vector3(-0.9f, 0f, 0.34f), 0f, 0.65f);
            PackProps.Spawn(sp, "smith/weaponrack", new Vector3(0.86f, 0f, 0.82f), 180f, 0.9f);
            // The three ingots stack in one pile: i = 0, 1, 2 gives heights 0, 0.085 and 0.17, and
            // the fourth argument steps 15, 3 and -9, so each bar is turned a little from the one
            // below it.
            string[] ingots = { "smith/steel_ingot", "smith/bronze_ingot", "smith/gold_ingot" };
            for (int i = 0; i < 3; i++)
                PackProps.Spawn(sp, ingots[i], new Vector3(0.38f, i * 0.085f, 0.78f), 15f - i * 12f, 0.9f);
            // the finished pieces on the wall
            for (int i = 0; i < 3; i++)
                PackProps.Spawn(sp, i == 1 ? "smith/swordvar002" : "smith/swordvar001",
                    new Vector3(0.62f + i * 0.14f, 1.95f, 0.04f), 90f, 0.95f);
        }

        /// <summary>The brass automaton: a big articulated construct.</summary>
        static void Automaton(Transform p, int cx, int cy)
        {
            // Unlike the other builders this one sets the root's world position directly from the
            // cell centre rather than going through EdgeHolder.
            Vector3 c = DungeonBuilder.CellCenter(cx, cy);
            var a = new GameObject("Brass automaton").transform;
            a.SetParent(p, false);
            // Offsetting by (0.7, 0, 0.7) pushes the figure toward the cell's +x +z corner, and
            // the facing set below points back along that same diagonal toward the centre.
            a.position = c + new Vector3(0.7f, 0f, 0.7f); // tucked against the corner
            // The 0.92 uniform scale shrinks the whole construct together, so the part coordinates
            // below can be written at full size.
            a.localScale = Vector3.one * 0.92f;
            // Facing down into the room, set once.
            a.rotation = Quaternion.LookRotation(new Vector3(-0.62f, 0f, -0.62f), Vector3.up);
            Material brass = Lit(new Color(0.50f, 0.34f, 0.11f), 0.5f);
            Material dark = Lit(new Color(0.14f, 0.12f, 0.10f), 0.3f);
            Material iron = Lit(new Color(0.40f, 0.41f, 0.45f), 0.5f);
            // The eye uses the sprite shader with the glow texture rather than a lit material, so
            // it looks self-lit whatever lighting surrounds it.
            Material eye = new Material(Shader.Find("Sprites/Default")) { mainTexture = GlowTexture(), color = new Color(1f, 0.75f, 0.25f) };
            // Legs, hips, feet
            for (int s = -1; s <= 1; s += 2)
            {
                Prim(PrimitiveType.Cylinder, a, new Vector3(0.2f * s, 0.55f, 0f), new Vector3(0.2f, 0.45f, 0.2f), brass, "Leg");
                Prim(PrimitiveType.Sphere, a, new Vector3(0.2f * s, 1f, 0f), new Vector3(0.24f, 0.24f, 0.24f), dark, "Hip joint");
                Prim(PrimitiveType.Cube, a, new Vector3(0.2f * s, 0.07f, 0.06f), new Vector3(0.28f, 0.14f, 0.4f), iron, "Foot");
                Prim(PrimitiveType.Cylinder, a, new Vector3(0.62f * s, 1.4f, 0f), new Vector3(0.16f, 0.4f, 0.16f), brass, "Arm");
                Prim(PrimitiveType.Sphere, a, new Vector3(0.58f * s, 1.78f, 0f), new Vector3(0.34f, 0.3f, 0.34f), brass, "Pauldron");
                Prim(PrimitiveType.Sphere, a, new Vector3(0.62f * s, 0.98f, 0.02f), new Vector3(0.2f, 0.2f, 0.2f), iron, "Fist");
            }
            // Torso and chest gear
            Prim(PrimitiveType.Cube, a, new Vector3(0f, 1.45f, 0f), new Vector3(0.82f, 0.85f, 0.5f), brass, "Torso");
            Prim(PrimitiveType.Cube, a, new Vector3(0f, 1f, 0f), new Vector3(0.62f, 0.12f, 0.4f), dark, "Waist");
            Prim(PrimitiveType.Cylinder, a, new Vector3(0f, 1.5f, 0.26f), new Vector3(0.34f, 0.03f, 0.34f), iron, "Chest gear").transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            // The angle 1.047 radians is about 60 degrees, so the six teeth sit evenly on a circle
            // of radius 0.18 around the gear at (0, 1.5). For example, i = 1 puts a tooth near
            // (0.09, 1.66), turned 60 degrees to match its place on the ring.
            for (int i = 0; i < 6; i++)
                Prim(PrimitiveType.Cube, a, new Vector3(Mathf.Cos(i * 1.047f) * 0.18f, 1.5f + Mathf.Sin(i * 1.047f) * 0.18f, 0.27f), new Vector3(0.07f, 0.07f, 0.03f), iron, "Gear tooth").transform.localRotation = Quaternion.Euler(0f, 0f, i * 60f);
            // Head, visor, eye
            Prim(PrimitiveType.Cylinder, a, new Vector3(0f, 1.92f, 0f), new Vector3(0.18f, 0.05f, 0.18f), dark, "Neck");
            Prim(PrimitiveType.Sphere, a, new Vector3(0f, 2.1f, 0f), new Vector3(0.38f, 0.4f, 0.4f), brass, "Head");
            Prim(PrimitiveType.Cube, a, new Vector3(0f, 2.1f, 0.18f), new Vector3(0.3f, 0.07f, 0.06f), dark, "Visor");
            Prim(PrimitiveType.Quad, a, new Vector3(0f, 2.1f, 0.215f), new Vector3(0.22f, 0.1f, 1f), eye, "Eye glow");
            // Haft and blade, shouldered
            Prim(PrimitiveType.Cylinder, a, new Vector3(0.62f, 1.1f, 0.18f), new Vector3(0.05f, 1.05f, 0.05f), dark, "Haft");
            Prim(PrimitiveType.Cube, a, new Vector3(0.62f, 2.05f, 0.18f), new Vector3(0.06f, 0.4f, 0.5f), iron, "Axe blade");
            Prim(PrimitiveType.Cube, a, new Vector3(0.62f, 2.3f, 0.18f), new Vector3(0.05f, 0.14f, 0.14f), iron, "Axe spike");
            var glow = new GameObject("Eye light").AddComponent<Light>();
            glow.transform.SetParent(a, false);
            // The light sits at z 0.5, well ahead of the eye quad at 0.215, so its glow falls
            // forward onto the floor in front of the figure.
            glow.transform.localPosition = new Vector3(0f, 2.1f, 0.5f);
            glow.type = LightType.Point; glow.range = 3f; glow.intensity = 0.3f;
            glow.color = new Color(1f, 0.7f, 0.3f);
            glow.gameObject.AddComponent<NearOnly>();
        }

        /// <summary>Antlers, a fur mantle and a green glow on a figure, sized
        /// to the figure's rendered bounds.</summary>
        public static void EnkiduDress(GameObject figure)
        {
            // The figure's size is taken from every child renderer, so the dress scales to
            // whatever model it wraps.
            Renderer[] rends = figure.GetComponentsInChildren<Renderer>();
            // A figure with no renderers gets nothing: the method returns before creating any
            // objects.
            if (rends.Length == 0) return;
            // Seeding the bounds from the first renderer avoids growing from a default box at the
            // origin; the loop then merges in every renderer, including the first one again, which
            // changes nothing.
            Bounds bounds = rends[0].bounds;
            foreach (Renderer r in rends)
                bounds.Encapsulate(r.bounds);
            float height = bounds.size.y;
            // The head line is set 12% of the height below the top. For a figure 1.8 tall this is
            // 0.216 below the highest point.
            float headY = bounds.max.y - 0.12f * height;
            float x = figure.transform.position.x, z = figure.transform.position.z;
            Material antler = Lit(new Color(0.3f, 0.2f, 0.12f), 0.15f);
            Material fur = Lit(new Color(0.34f, 0.24f, 0.14f), 0.05f);
            var dress = new GameObject("Enkidu dress").transform;
            // Passing true keeps the new holder's world placement, and every point below is built
            // from the figure's world x and z and the world-space bounds.
            dress.SetParent(figure.transform, true);
            for (int s = -1; s <= 1; s += 2)
            {
                // Each side's antler grows from a root 0.1 to the left or right of the figure's
                // centre line, just under the head line.
                Vector3 root = new Vector3(x + 0.1f * s, headY - 0.02f * height, z);
                for (int j = 0; j < 4; j++)
                {
                    // Each of the four segments steps out and up by a share of the height. For a
                    // figure 1.8 tall, segment j = 3 sits about 0.257 sideways and 0.247 higher
                    // than the root.
                    Vector3 at = root + new Vector3(s * (0.05f + j * 0.07f) * height * 0.55f, (0.04f + j * 0.07f) * height * 0.55f, 0f);
                    // The segments lean 35 degrees outward on each side, because the sign of the
                    // roll follows s.
                    Prim(PrimitiveType.Cylinder, dress, at, new Vector3(0.025f * height * 0.6f, 0.05f * height, 0.025f * height * 0.6f), antler, "Antler").transform.rotation = Quaternion.Euler(0f, 0f, -s * 35f);
                    // Skipping j = 0 gives three tines per antler, one on each segment above the
                    // base, angled 12 degrees the other way.
                    if (j > 0)
                        Prim(PrimitiveType.Cylinder, dress, at + new Vector3(0f, 0.05f * height, 0f), new Vector3(0.016f * height * 0.6f, 0.04f * height, 0.016f * height * 0.6f), antler, "Tine").transform.rotation = Quaternion.Euler(0f, 0f, s * 12f);
                }
                // One fur mantle per side, placed below the head line at the shoulders and sized
                // from the figure's height like the antlers.
                Prim(PrimitiveType.Sphere, dress, new Vector3(x + s * 0.2f * height * 0.55f, headY - 0.2f * height, z), new Vector3(0.2f, 0.12f, 0.22f) * height * 0.65f, fur, "Fur mantle");
            }
            var glow = new GameObject("Enkidu glow").AddComponent<Light>();
            glow.transform.SetParent(dress, true);
            // The light is set in world space, 0.35 of the height under the head line and raised
            // by 0.2, so it lights the chest and mantle.
            glow.transform.position = new Vector3(x, headY - 0.35f * height, z) + Vector3.up * 0.2f;
            glow.type = LightType.Point; glow.range = 6f; glow.intensity = 1.1f;
            glow.color = new Color(0.55f, 1f, 0.55f);
            glow.gameObject.AddComponent<Flicker>().light = glow;
            glow.gameObject.AddComponent<NearOnly>();
        }

        /// <summary>Four standing stones with glowing runes around a centre.</summary>
        public static void StandingStones(Transform parent, Vector3 centre)
        {
            var holder = new GameObject("Standing stones").transform;
            holder.SetParent(parent, false);
            Material stone = Lit(new Color(0.30f, 0.30f, 0.32f), 0.15f);
            Material rune = Glow(new Color(0.4f, 1f, 0.5f));
            for (int i = 0; i < 4; i++)
            {
                // Bit 0 of i picks the x side and bit 1 picks the z side, so i = 0, 1, 2, 3 give
                // the corners (-,-), (+,-), (-,+) and (+,+) of a square 0.82 out from the centre.
                float sx = (i & 1) == 0 ? -1f : 1f, sy = (i & 2) == 0 ? -1f : 1f;
                Vector3 pos = centre + new Vector3(0.82f * sx, 0f, 0.82f * sy);
                // Odd stones stand 1.85 tall and even ones 1.5. Each slab is centred at half its
                // height, so every base sits level with the centre's height.
                float h = 1.5f + (i % 2) * 0.35f;
                GameObject rockSlab = Prim(PrimitiveType.Cube, holder, pos + Vector3.up * h * 0.5f,
                    new Vector3(0.36f, h, 0.26f), stone, "Standing stone");
                // The stones turn 20, 90, 160 and 230 degrees around the vertical and lean 3 or -4
                // degrees. This rotation has to be set before the next line, because the rune's
                // offset reads this slab's forward direction.
                rockSlab.transform.rotation = Quaternion.Euler(0f, 20f + i * 70f, (i % 2 == 0 ? 3f : -4f));
                // Moving 0.14 against forward puts the rune just past the slab's back face (half
                // depth 0.13), about 0.01 out, at 55% of its height, and it copies the slab's
                // rotation so it lies flat on that face.
                Prim(PrimitiveType.Cube, holder, pos + Vector3.up * h * 0.55f + rockSlab.transform.forward * -0.14f,
                    new Vector3(0.06f, 0.5f, 0.02f), rune, "Rune").transform.rotation = rockSlab.transform.rotation;
            }
        }

        // ------------------------------------------------------ Number 107

        // The first side of a cell that is neither open nor a door, for
        // furniture to stand against.
        static int WallSide(MapData m, int cx, int cy)
        {
            // Sides are tried in the order west, north, south, east, and the first one that is
            // neither open nor a door wins.
            int[] prefer = { Dir.W, Dir.N, Dir.S, Dir.E };
            foreach (int d in prefer)
                if (DungeonBuilder.EdgeType(m, cx, cy, d) != Edge.Open
                    && DungeonBuilder.EdgeType(m, cx, cy, d) != Edge.Door)
                    return d;
            // If all four sides are open or doors, the method still returns west, so the furniture
            // is placed there even though no wall stands behind it.
            return Dir.W;
        }

        /// <summary>
        /// Runs the room builders for this map in a fixed sequence; only the bedroom and the
        /// master's chamber receive explicit cells, (3, 12) and (4, 13).
        /// </summary>
        static void Estate107(Transform p, MapData m)
        {
            Bedroom(p, m, 3, 12);
            MastersChamber(p, m, 4, 13);
            DiningRoom(p, m);
            BeastLair(p, m);
            BrokenMirrorShards(p, m);
            EdgeGates(p, m);
            Garden107(p, m);
        }

        /// <summary>A bedroom: a broad bed, a night table, a wardrobe, a candle
        /// and a rug, against a solid wall.</summary>
        static void Bedroom(Transform p, MapData m, int cx, int cy)
        {
            // The furniture holder stands against whichever side WallSide picks for this cell, so
            // the bed's local z toward 0 always points at a solid edge whenever the cell has one.
            Transform h = EdgeHolder(p, cx, cy, WallSide(m, cx, cy), 0.03f, "Bedroom furniture");
            // As in the forge, only depth is squashed, by 0.75, so the bed's 0.95 depth ends up
            // about 0.71.
            h.localScale = new Vector3(1f, 1f, 0.75f);
            Material wood = Lit(new Color(0.34f, 0.22f, 0.12f));
            Material sheet = Lit(new Color(0.78f, 0.74f, 0.66f), 0.05f);
            Material quilt = Lit(new Color(0.45f, 0.18f, 0.20f), 0.05f);
            Material iron = Lit(new Color(0.15f, 0.12f, 0.10f));
            // Bed against the wall
            Prim(PrimitiveType.Cube, h, new Vector3(-0.35f, 0.30f, 0.5f), new Vector3(1.3f, 0.30f, 0.95f), wood, "Bed frame");
            Prim(PrimitiveType.Cube, h, new Vector3(-0.35f, 0.50f, 0.5f), new Vector3(1.2f, 0.18f, 0.85f), sheet, "Mattress");
            Prim(PrimitiveType.Cube, h, new Vector3(-0.15f, 0.62f, 0.5f), new Vector3(0.75f, 0.10f, 0.80f), quilt, "Quilt");
            Prim(PrimitiveType.Cube, h, new Vector3(-0.85f, 0.65f, 0.5f), new Vector3(0.30f, 0.12f, 0.50f), sheet, "Pillow");
            // Four posts and a wine-dark canopy over it
            foreach (float hx in new[] { -0.98f, 0.28f })
                foreach (float hz in new[] { 0.1f, 0.9f })
                    Prim(PrimitiveType.Cylinder, h, new Vector3(hx, 0.95f, hz), new Vector3(0.09f, 0.95f, 0.09f), wood, "Bedpost");
            Prim(PrimitiveType.Cube, h, new Vector3(-0.35f, 1.88f, 0.5f), new Vector3(1.35f, 0.06f, 0.9f), Lit(new Color(0.40f, 0.16f, 0.18f)), "Canopy");
            // Night table with a candle on it
            Prim(PrimitiveType.Cube, h, new Vector3(0.62f, 0.30f, 0.3f), new Vector3(0.40f, 0.60f, 0.36f), wood, "Night table");
            // The strength 0.8 gives this candle's light an intensity of 0.6 × 0.8 = 0.48.
            Candle(h, new Vector3(0.62f, 0.66f, 0.3f), 0.8f);
            // Wardrobe at the far end, double doors
            Prim(PrimitiveType.Cube, h, new Vector3(0.78f, 0.95f, 0.85f), new Vector3(0.60f, 1.9f, 0.3f), wood, "Wardrobe");
            Prim(PrimitiveType.Cube, h, new Vector3(0.78f, 0.95f, 1.00f), new Vector3(0.02f, 1.6f, 0.02f), iron, "Wardrobe seam");
            // Rug across the bedroom floor
            Prim(PrimitiveType.Cube, h, new Vector3(0f, 0.015f, 0.95f), new Vector3(1.2f, 0.02f, 0.7f), Lit(new Color(0.35f, 0.15f, 0.12f), 0.02f), "Rug");
        }

        /// <summary>A candle that gutters: stubby wax and thread, a small warm light.</summary>
        static void Candle(Transform h, Vector3 at, float lightStrength)
        {
            Prim(PrimitiveType.Cylinder, h, at + new Vector3(0f, 0.08f, 0f),
                new Vector3(0.06f, 0.08f, 0.06f), Lit(new Color(0.95f, 0.92f, 0.8f), 0.1f), "Candle");
            GameObject flame = Prim(PrimitiveType.Quad, h, at + new Vector3(0f, 0.26f, 0f),
                new Vector3(0.12f, 0.18f, 1f),
                new Material(Shader.Find("Sprites/Default")) { mainTexture = FlameTexture() }, "Candle flame");
            flame.AddComponent<Billboard>();
            Light l = new GameObject("Candle light").AddComponent<Light>();
            // The light is a child of the flame with no offset, so it sits at the flame's centre
            // and moves along with the billboarded quad.
            l.transform.SetParent(flame.transform, false);
            // The intensity scales linearly with lightStrength, so a strength of 0 leaves the
            // light present but dark, while the range stays at 4.5 whatever the strength.
            l.type = LightType.Point; l.range = 4.5f; l.intensity = 0.6f * lightStrength;
            l.color = new Color(1f, 0.7f, 0.4f);
            // Flicker is added to the flame object rather than the light object, but it is given
            // the light to drive.
            flame.AddComponent<Flicker>().light = l;
            l.gameObject.AddComponent<NearOnly>();
        }
    }
}
