using System;
using UnityEngine;

namespace DragonWars {
    /// Standing monuments and set pieces: the universal statue, the town hall
    /// table, the Irkalla shrine and the Quag bureau.
    public static partial class Scenery {
        /// The universal statue: a faceless robed figure, arms raised.
        static void UniversalStatue(Transform g) {
            var stone = Lit(new Color(0.55f, 0.56f, 0.54f), 0.12f);
            var stone2 = Lit(new Color(0.34f, 0.34f, 0.35f), 0.08f);
            var skin = Lit(new Color(0.62f, 0.63f, 0.6f), 0.12f);
            // Stacked by half-heights: the step reaches 0.2, the plinth 0.2 to 0.9 and the cap 0.9
            // to 1.0.
            Prim(PrimitiveType.Cube, g, new Vector3(0f, 0.1f, 0.55f), new Vector3(1.5f, 0.2f, 1.2f), stone2, "Step");
            Prim(PrimitiveType.Cube, g, new Vector3(0f, 0.55f, 0.55f), new Vector3(1.05f, 0.7f, 0.85f), stone, "Plinth");
            Prim(PrimitiveType.Cube, g, new Vector3(0f, 0.95f, 0.55f), new Vector3(1.2f, 0.1f, 0.98f), stone2, "Plinth cap");
            Prim(PrimitiveType.Capsule, g, new Vector3(0f, 1.7f, 0.55f), new Vector3(0.78f, 0.75f, 0.58f), stone, "Robe");
            Prim(PrimitiveType.Sphere, g, new Vector3(0f, 2.38f, 0.55f), new Vector3(0.82f, 0.5f, 0.5f), stone, "Shoulders");
            Prim(PrimitiveType.Capsule, g, new Vector3(0f, 2.68f, 0.55f), new Vector3(0.15f, 0.08f, 0.15f), skin, "Neck");
            Prim(PrimitiveType.Sphere, g, new Vector3(0f, 2.95f, 0.55f), new Vector3(0.36f, 0.46f, 0.38f), skin, "Faceless head");
            Prim(PrimitiveType.Sphere, g, new Vector3(0f, 2.99f, 0.5f), new Vector3(0.46f, 0.5f, 0.42f), stone, "Hood");
            // Six arms, each an arm, a hand and fingers along its direction.
            Vector3[] dirs = {
                new Vector3(-0.55f, 0.85f, 0.05f), new Vector3(0.55f, 0.85f, 0.05f),
                new Vector3(-0.7f, 0.25f, 0.65f), new Vector3(0.7f, 0.25f, 0.65f),
                new Vector3(-0.3f, -0.92f, 0.1f), new Vector3(0.75f, 0.3f, 0.45f) };
            // The arms come in pairs: top 2.5, middle 2.22, low 1.95. The order matches dirs.
            float[] shoulderY = { 2.5f, 2.5f, 2.22f, 2.22f, 1.95f, 1.95f };
            for (int i = 0; i < 6; i++) {
                // The side is taken before normalising. An x of exactly zero would count as the
                // right shoulder, at +0.42.
                float side = dirs[i].x < 0f ? -1f : 1f;
                // Normalised so that reach is a true length along the arm. A Unity cylinder is 2
                // units tall, so y scale reach*0.5 = 0.31 gives a 0.62 arm, centred 0.31 out from
                // the shoulder.
                Vector3 dir = dirs[i].normalized;
                float reach = 0.62f;
                Vector3 from = new Vector3(side * 0.42f, shoulderY[i], 0.55f);
                var arm = Prim(PrimitiveType.Cylinder, g, from + dir * reach * 0.5f, new Vector3(0.13f, reach * 0.5f, 0.13f), stone, "Arm");
                // The cylinder's axis is its local Y, so up is turned onto the arm direction.
                arm.transform.localRotation = Quaternion.FromToRotation(Vector3.up, dir);
                var hand = Prim(PrimitiveType.Sphere, g, from + dir * (reach + 0.04f), new Vector3(0.15f, 0.19f, 0.07f), skin, "Hand");
                // The tilt comes from the index rather than chance, so each hand differs but the
                // statue is the same on every build. For example, i = 2 gives (62, 94, 46).
                hand.transform.localRotation = Quaternion.Euler(i * 31f, i * 47f, i * 23f);
                var fingers = Prim(PrimitiveType.Cube, g, from + dir * (reach + 0.14f), new Vector3(0.12f, 0.1f, 0.03f), skin, "Fingers");
                // The same tilt as the hand plus 15 degrees of roll, so the fingers sit slightly
                // askew on it.
                fingers.transform.localRotation = Quaternion.Euler(i * 31f, i * 47f, i * 23f + 15f);
            }
        }

        /// True on the Freeport map when the description or label speaks of a
        /// community meeting place or a minor city official.
        static bool IsFreeportHall(MapData m, string said, string label) {
            // Only map 87 qualifies. The match is a case-insensitive substring over description
            // and label joined by a space; a null string concatenates as empty.
            if (MapId != 87) return false;
            string t = (said + " " + label).ToLowerInvariant();
            return t.Contains("community meeting place") || t.Contains("minor city official");
        }

        /// A clerk's table with a candle, papers, a hanging with an emblem,
        /// banners, and three people: the official, a clerk and a petitioner.
        static Transform TownHall(Transform f, string label) {
            var hall = new GameObject("Town hall").transform;
            // False keeps the local pose, so every offset below is in f's space.
            hall.SetParent(f, false);
            var wood = Lit(new Color(0.36f, 0.23f, 0.13f), 0.25f);
            var dark = Lit(new Color(0.20f, 0.13f, 0.08f), 0.2f);
            var garnet = Lit(new Color(0.55f, 0.10f, 0.12f), 0.05f);
            var gold = Lit(new Color(0.85f, 0.68f, 0.25f), 0.6f);
            var felt = Lit(new Color(0.12f, 0.25f, 0.50f), 0.05f);
            var paper = Lit(new Color(0.9f, 0.86f, 0.72f), 0.02f);
            var silver = Lit(new Color(0.7f, 0.7f, 0.74f), 0.55f);
            // Table: a long top, four legs, a runner, papers, a scroll, goblets and a candle.
            Prim(PrimitiveType.Cube, hall, new Vector3(0f, 0.88f, 0.62f), new Vector3(1.9f, 0.07f, 0.52f), wood, "Table top");
            // The legs are 0.86 tall, centred at 0.43, so they reach just past the underside of
            // the top at 0.845 and leave no gap.
            foreach (float lx in new float[] { -0.84f, 0.84f })
                foreach (float lz in new float[] { 0.4f, 0.84f })
                    Prim(PrimitiveType.Cube, hall, new Vector3(lx, 0.43f, lz), new Vector3(0.07f, 0.86f, 0.07f), dark, "Leg");
            Prim(PrimitiveType.Cube, hall, new Vector3(0f, 0.925f, 0.62f), new Vector3(1.3f, 0.012f, 0.32f), felt, "Runner");
            // The papers fan out: x -0.5, -0.2, 0.1, yaw -12, 0, 12 degrees, with the middle sheet
            // pushed back 0.06.
            for (int i = 0; i < 3; i++)
                Prim(PrimitiveType.Cube, hall, new Vector3(-0.5f + i * 0.3f, 0.94f, 0.62f + (i % 2) * 0.06f), new Vector3(0.2f, 0.01f, 0.27f), paper, "Paper")
                    .transform.localRotation = Quaternion.Euler(0f, 12f * (i - 1), 0f);
            Prim(PrimitiveType.Capsule, hall, new Vector3(0.45f, 0.96f, 0.55f), new Vector3(0.05f, 0.14f, 0.05f), paper, "Scroll").transform.localRotation = Quaternion.Euler(0f, 0f, 90f);
            foreach (float sx in new float[] { 0.7f, -0.78f })
                Prim(PrimitiveType.Capsule, hall, new Vector3(sx, 0.98f, 0.7f), new Vector3(0.07f, 0.06f, 0.07f), silver, "Goblet");
            Prim(PrimitiveType.Capsule, hall, new Vector3(0.1f, 1.0f, 0.74f), new Vector3(0.05f, 0.08f, 0.05f), Lit(new Color(0.95f, 0.92f, 0.80f), 0.1f), "Candle");
            var flame = Prim(PrimitiveType.Quad, hall, new Vector3(0.1f, 1.14f, 0.74f), new Vector3(0.10f, 0.15f, 1f), new Material(Shader.Find("Sprites/Default")) { mainTexture = FlameTexture() }, "Flame");
            flame.AddComponent<Billboard>();
            var candleLight = new GameObject("CandleLight").AddComponent<Light>();
            // False leaves the light at the flame's origin, so it moves with the flame.
            candleLight.transform.SetParent(flame.transform, false);
            candleLight.type = LightType.Point;
            candleLight.range = 4.0f;
            candleLight.intensity = 0.7f;
            candleLight.color = new Color(1f, 0.75f, 0.45f);
            flame.AddComponent<Flicker>().light = candleLight;
            // Hanging behind the table: a gold rod, the cloth, a trim, and an
            // emblem with cross bars.
            Prim(PrimitiveType.Capsule, hall, new Vector3(0f, 2.28f, 0.06f), new Vector3(0.035f, 0.85f, 0.035f), gold, "Rod").transform.localRotation = Quaternion.Euler(0f, 0f, 90f);
            // Layers step forward in z (hanging 0.05, inner 0.065, emblem 0.08, bars 0.10) so
            // their front faces do not overlap. The hanging ends at 1.125, which the trim at 1.145
            // ± 0.02 covers.
            Prim(PrimitiveType.Cube, hall, new Vector3(0f, 1.7f, 0.05f), new Vector3(1.15f, 1.15f, 0.025f), garnet, "Hanging");
            Prim(PrimitiveType.Cube, hall, new Vector3(0f, 1.7f, 0.065f), new Vector3(1.0f, 1.0f, 0.010f), Lit(new Color(0.42f, 0.07f, 0.09f), 0.05f), "Hanging inner");
            Prim(PrimitiveType.Cube, hall, new Vector3(0f, 1.145f, 0.055f), new Vector3(1.15f, 0.04f, 0.03f), gold, "Trim");
            // The capsule is squashed to a disc by its 0.012 y scale, then turned 90 degrees about
            // x to face forward.
            Prim(PrimitiveType.Capsule, hall, new Vector3(0f, 1.72f, 0.08f), new Vector3(0.5f, 0.012f, 0.5f), gold, "Emblem").transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            Prim(PrimitiveType.Cube, hall, new Vector3(0f, 1.72f, 0.10f), new Vector3(0.06f, 0.78f, 0.012f), gold, "Emblem bar V");
            Prim(PrimitiveType.Cube, hall, new Vector3(0f, 1.72f, 0.10f), new Vector3(0.78f, 0.06f, 0.012f), gold, "Emblem bar H");
            // A banner on each side, a gold trim under each.
            foreach (float bx in new float[] { -0.82f, 0.82f }) {
                Prim(PrimitiveType.Cube, hall, new Vector3(bx, 1.75f, 0.05f), new Vector3(0.30f, 1.0f, 0.02f), felt, "Banner");
                Prim(PrimitiveType.Cube, hall, new Vector3(bx, 1.25f, 0.052f), new Vector3(0.30f, 0.03f, 0.022f), gold, "Banner trim");
            }
            // The official behind the table, the clerk and the petitioner at either end.
            var official = Person(hall, new Vector3(0f, 0f, 0.14f), 0f, 31, Role.Priest, "official");
            if (official != null) {
                official.name = "Official";
                if (!string.IsNullOrEmpty(label))
                    Label(official.transform, new Vector3(0f, 2.22f, 0f), label, new Color(0.97f, 0.92f, 0.65f), 0.55f, 3.4f, 12, true, true);
            }
            var clerk = Person(hall, new Vector3(-0.68f, 0f, 0.16f), 8f, 12, Role.Peasant, "clerk");
            if (clerk != null) clerk.name = "Clerk";
            // The petitioner mirrors the clerk: x ±0.68, yaw ±8.
            var worried = Person(hall, new Vector3(0.68f, 0f, 0.16f), -8f, 47, Role.Merchant, "petitioner");
            if (worried != null) worried.name = "Petitioner";
            return hall;
        }

        /// A small shrine: a bronze statue on a stone plinth, weeds, offering
        /// stones and a lamp. Returns false, leaving nothing behind, when no
        /// statue model can be made.
        static bool IrkallaShrine(Transform f, string label) {
            var shrine = new GameObject("Irkalla shrine").transform;
            shrine.SetParent(f, false);
            var stone = Lit(new Color(0.36f, 0.35f, 0.33f), 0.1f);
            var stoneDk = Lit(new Color(0.22f, 0.22f, 0.23f), 0.1f);
            var weeds = Lit(new Color(0.28f, 0.40f, 0.20f), 0.05f);
            var offering = Lit(new Color(0.40f, 0.38f, 0.35f), 0.05f);
            // The statue, from the first of these models that can be made,
            // turned sideways on top of the plinth.
            if (StoneStatue.MakeBronze(shrine, new Vector3(0f, 0.62f, 0.55f), -90f,
                    new[] { "NPC_Queen_04", "NPC_Queen_01", "NPC_Character_female_01" },
                    Vector3.one * 1.12f) == null) {
                // The statue is tried before any plinth is built, so only the empty root is left
                // to remove. Object.Destroy is deferred to the end of the frame, so the root stays
                // in the hierarchy until then.
                UnityEngine.Object.Destroy(shrine.gameObject);
                return false;
            }
            // Low plinth on the ground.
            Prim(PrimitiveType.Cube, shrine, new Vector3(0f, 0.1f, 0.55f), new Vector3(1.3f, 0.2f, 1.0f), stoneDk, "Plinth base");
            Prim(PrimitiveType.Cube, shrine, new Vector3(0f, 0.4f, 0.55f), new Vector3(0.9f, 0.45f, 0.7f), stone, "Plinth");
            Prim(PrimitiveType.Cube, shrine, new Vector3(0f, 0.65f, 0.55f), new Vector3(1.0f, 0.06f, 0.8f), stoneDk, "Plinth cap");
            // Weeds in front of the base, a few green blades.
            for (int i = 0; i < 7; i++) {
                var lx = -0.35f + i * 0.045f;
                var w = Prim(PrimitiveType.Cylinder, shrine, new Vector3(lx, 0.3f, 1.1f - (i % 2) * 0.05f), new Vector3(0.025f, 0.16f, 0.025f), weeds, "Weed");
                // These are the int overloads of Random.Range, so tilts are whole degrees and the
                // upper bound is excluded: -18 to 17 and -25 to 24. Blades differ on every build.
                w.transform.localRotation = Quaternion.Euler(UnityEngine.Random.Range(-18, 18), 0f, UnityEngine.Random.Range(-25, 25));
            }
            // Offering stones in a row in front.
            for (int i = 0; i < 5; i++)
                Prim(PrimitiveType.Sphere, shrine, new Vector3(0.1f + i * 0.14f, 0.09f, 1.12f + (i % 2) * 0.07f), new Vector3(0.12f, 0.09f, 0.1f), offering, "Offering rock");
            // A warm lamp in front of the shrine.
            var lamp = new GameObject("Shrine light").AddComponent<Light>();
            lamp.transform.SetParent(shrine, false);
            lamp.transform.localPosition = new Vector3(0f, 1.9f, 1.4f);
            lamp.type = LightType.Point; lamp.range = 5.0f; lamp.intensity = 0.9f;
            lamp.color = new Color(1f, 0.75f, 0.50f);
            lamp.gameObject.AddComponent<NearOnly>();
            if (!string.IsNullOrEmpty(label))
                Label(shrine, new Vector3(0f, 2.75f, 0.55f), label, new Color(0.97f, 0.92f, 0.65f), 0.55f, 3.4f, 12, true, true);
            return true;
        }

        /// The Quag bureau: a crooked plank house with a patched roof, a leaning
        /// chimney, an open door, a glowing purple window, a sign-board, and the
        /// clerk in front.
        static void QuagBureau(Transform g, string label) {
            var weather = Lit(new Color(0.36f, 0.28f, 0.20f), 0.05f);
            var boardA = Lit(new Color(0.26f, 0.21f, 0.17f), 0.03f);
            var boardB = Lit(new Color(0.30f, 0.20f, 0.16f), 0.03f);
            var roofing = Lit(new Color(0.22f, 0.16f, 0.12f), 0.05f);
            var dark = Lit(new Color(0.02f, 0.02f, 0.03f), 0f);
            // Shader.Find returns null when a shader is not in the build, so the legacy diffuse
            // shader is the fallback.
            var purple = new Material(Shader.Find("Standard") ?? Shader.Find("Legacy Shaders/Diffuse")) { color = new Color(0.55f, 0.25f, 0.75f) };
            // The Standard shader only uses _EmissionColor while this keyword is on; without it
            // the window and beads would not glow.
            purple.EnableKeyword("_EMISSION");
            purple.SetColor("_EmissionColor", new Color(0.6f, 0.2f, 0.85f) * 0.9f);
            // Main body and its uneven plank seams.
            Prim(PrimitiveType.Cube, g, new Vector3(0f, 1.10f, -0.1f), new Vector3(1.9f, 2.2f, 1.3f), weather, "Walls");
            // Seams run from x -0.78 to 0.78, 0.26 apart. The y offset ((i*5)%3-1)*0.03 cycles
            // -0.03, +0.03, 0, and the heights cycle 2.2, 2.15, 2.1. At z 0.56 they sit just in
            // front of the wall face at 0.55.
            for (int i = 0; i < 7; i++)
                Prim(PrimitiveType.Cube, g, new Vector3(-0.78f + i * 0.26f, 1.10f + (((i * 5) % 3) - 1) * 0.03f, 0.56f), new Vector3(0.025f, 2.2f - (i % 3) * 0.05f, 0.02f), boardA, "Board seam");
            Prim(PrimitiveType.Cube, g, new Vector3(0f, 0.08f, -0.1f), new Vector3(2.0f, 0.16f, 1.4f), boardA, "Sill");
            // Two roof slopes, one patch of tarpaulin.
            Prim(PrimitiveType.Cube, g, new Vector3(-0.52f, 2.45f, -0.1f), new Vector3(1.25f, 0.09f, 1.55f), boardB, "Roof L").transform.localRotation = Quaternion.Euler(0f, 0f, 21f);
            Prim(PrimitiveType.Cube, g, new Vector3(0.52f, 2.40f, -0.1f), new Vector3(1.25f, 0.09f, 1.55f), boardB, "Roof R").transform.localRotation = Quaternion.Euler(3f, 0f, -17f);
            Prim(PrimitiveType.Cube, g, new Vector3(0.45f, 2.62f, 0.15f), new Vector3(0.5f, 0.03f, 0.45f), Lit(new Color(0.15f, 0.3f, 0.35f), 0.05f), "Tarp");
            // Leaning chimney at the back.
            Prim(PrimitiveType.Cube, g, new Vector3(-0.55f, 2.95f, -0.45f), new Vector3(0.24f, 0.7f, 0.24f), boardA, "Chimney").transform.localRotation = Quaternion.Euler(0f, 0f, 8f);
            // Doorway with the door standing ajar.
            Prim(PrimitiveType.Cube, g, new Vector3(-0.35f, 0.95f, 0.54f), new Vector3(0.62f, 1.7f, 0.04f), dark, "Doorway");
            // A yaw of -48 degrees swings the door open in front of the dark doorway.
            Prim(PrimitiveType.Cube, g, new Vector3(-0.58f, 0.95f, 0.66f), new Vector3(0.55f, 1.65f, 0.05f), roofing, "Door").transform.localRotation = Quaternion.Euler(0f, -48f, 0f);
            // A purple window with a tilted shutter, and its glow.
            Prim(PrimitiveType.Cube, g, new Vector3(0.50f, 1.35f, 0.56f), new Vector3(0.5f, 0.42f, 0.03f), purple, "Window");
            Prim(PrimitiveType.Cube, g, new Vector3(0.82f, 1.32f, 0.60f), new Vector3(0.22f, 0.44f, 0.03f), roofing, "Shutter").transform.localRotation = Quaternion.Euler(0f, 0f, -9f);
            var lamp = new GameObject("Bureau glow").AddComponent<Light>();
            lamp.transform.SetParent(g, false);
            lamp.transform.localPosition = new Vector3(0.4f, 1.3f, 1.2f);
            lamp.type = LightType.Point; lamp.range = 4.5f; lamp.intensity = 0.9f;
            lamp.color = new Color(0.65f, 0.3f, 0.9f);
            lamp.gameObject.AddComponent<NearOnly>();
            // Sign-board, hung crooked above the door.
            Prim(PrimitiveType.Cube, g, new Vector3(-0.2f, 2.0f, 0.62f), new Vector3(1.2f, 0.28f, 0.04f), Lit(new Color(0.55f, 0.50f, 0.38f), 0.05f), "Sign board").transform.localRotation = Quaternion.Euler(0f, 0f, 5f);
            // The label on the sign, then the clerk: a woman model if one can
            // be made, else a plain figure.
            if (!string.IsNullOrEmpty(label))
                Label(g, new Vector3(-0.15f, 2.0f, 0.7f), label, new Color(0.18f, 0.12f, 0.08f), 0.4f, 3.0f, 10, false, true);
            // The fallback runs when PersonModel returns null. Both calls can fail, so clerk may
            // still be null.
            var clerk = PersonModel(g, new Vector3(0.45f, 0f, 0.8f), 0f, 5, Role.Peasant, "woman", "NPC_Character_female_02") ?? Person(g, new Vector3(0.45f, 0f, 0.8f), 0f, 5, Role.Peasant, "woman");
            if (clerk != null) {
                clerk.name = "Bureau clerk";
                // A little smaller than full size.
                clerk.transform.localScale = Vector3.one * 0.86f;
                // A purple light at her eyes.
                var eyes = new GameObject("Purple eyes").AddComponent<Light>();
                eyes.transform.SetParent(clerk.transform, false);
                eyes.transform.localPosition = new Vector3(0f, 1.35f, 0.25f);
                eyes.type = LightType.Point; eyes.range = 1.6f; eyes.intensity = 1.2f;
                eyes.color = new Color(0.7f, 0.25f, 1f);
                // A row of small glowing purple beads across the face.
                for (int i = 0; i < 5; i++)
                    Prim(PrimitiveType.Sphere, clerk.transform, new Vector3(-0.10f + i * 0.05f + (i % 2) * 0.01f, 1.46f - (i % 2) * 0.03f, 0.115f), Vector3.one * 0.025f, purple, "Eye");
            }
        }
    }
}
