/*
 * Builds the lava pit scene under a given root transform, all at setup time. PitBuildPit lays out
 * the tiered bowl, the lava discs, fire effects, rim braziers and rim rocks. PitBuildStair and
 * PitBuildLedge add the two approaches, which run along negative z. PitScatter and PitPopulate
 * fill the surroundings with rocks, trees and people, and keep a corridor open along that axis.
 * PitRock is the shared placer for every rock and tree, and PitBrazier for every brazier.
 * PitClearRoute then deletes rock and tree children of a root that overlap the path band.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DragonWars
{
    public partial class Game : MonoBehaviour
    {
        /// <summary>
        /// Count of objects PitClearRoute removed in its last run. It is reset to zero at the start
        /// of each run.
        /// </summary>
        int pitCleared;
        /// <summary>
        /// Transform of the base lava disc, set in PitBuildPit so the disc can be reached after the
        /// build.
        /// </summary>
        Transform pitLavaA;
        /// <summary>
        /// Transform of the tinted lava flow disc laid just above the base lava, set in
        /// PitBuildPit.
        /// </summary>
        Transform pitLavaB;
        Material pitLavaMat;

        /// <summary>
        /// Shared floor material for the two upper tiers, every stair step and every ledge step.
        /// </summary>
        private Material pitFloorMat;

        // The descent, built at start only: three tiers down to a rim of
        // stone around the lava shaft.
        private void PitBuildPit(Transform root)
        {
            // The three tier arguments step down in 0.6 units, 0.0 to 0.6, 0.6 to 1.2 and 1.2 to
            // 1.8, while the radii shrink. Each tier's height range starts where the one above
            // ends.
            PitObj("Tier 1", root, PitCone(15.4f, 14.0f, 0.0f, 0.6f, 48, true, false, 8f), pitFloorMat);
            PitObj("Tier 2", root, PitCone(12.4f, 11.0f, 0.6f, 1.2f, 48, true, false, 7f), pitFloorMat);
            PitObj("Tier 3", root, PitCone(9.8f, 8.6f, 1.2f, 1.8f, 48, false, false, 6f), pitStoneMat);
            PitObj("Rim", root, PitRing(6.8f, 8.7f, 1.8f, 48), pitStoneMat);
            // The shaft has equal radii of 6.8 and spans 0.6 to 1.8. This joins the rim's inner
            // edge down to the lava level.
            PitObj("Shaft", root, PitCone(6.8f, 6.8f, 0.6f, 1.8f, 48, false, true, 6f), pitStoneMat);

            // Lava fills the shaft.
            pitLavaMat = PitSprite(PitLavaTex(5, false), Color.white, 2000);
            // Three stacked discs fill the shaft: ash at radius 6.7, lava at 6.85 and the flow at
            // 6.8. Each uses its own texture variant, tint and third PitSprite argument (1999,
            // 2000, 2001).
            GameObject lavaGo = PitObj("Lava", root, PitDisc(6.85f, 0.85f, 40), pitLavaMat);
            pitLavaA = lavaGo.transform;
            GameObject flowGo = PitObj("Lava flow", root, PitDisc(6.8f, 0.9f, 40),
                PitSprite(PitLavaTex(17, true), new Color(1.0f, 0.9f, 0.7f, 0.85f), 2001));
            pitLavaB = flowGo.transform;
            PitObj("Pit ash", root, PitDisc(6.7f, 0.3f, 24), PitSprite(PitLavaTex(31, false), new Color(0.6f, 0.2f, 0.1f, 1f), 1999));

            // Fire: the flames, the sparks and the cloud of smoke.
            PitFlameFx(root, new Vector3(0, 1.0f, 0), 5.8f, 150f * Tune("flames", 1f), 3.2f, 5.5f, true);
            // A second, narrower flame effect sits at the same point as the first. Its rate is 90
            // times the "flames" tune value, against 150 for the first.
            PitFlameFx(root, new Vector3(0, 1.0f, 0), 3.2f, 90f * Tune("flames", 1f), 4.4f, 8.5f, true);
            var emExtra = PitEmitter(root, new Vector3(0, 1.2f, 0), 5.5f, 70f, new Vector2(0.09f, 0.2f),
                new Vector2(3.0f, 6.0f), 8f,
                PitGrad(new Color(1, 0.9f, 0.5f), new Color(1, 0.55f, 0.15f), new Color(0.6f, 0.15f, 0.05f), 1f), -0.02f, false);
            // Each emitter is added to pitFlames together with its base rate in pitFlameRate. This
            // keeps an emitter and its rate at the same index in the two lists.
            pitFlames.Add(emExtra);
            pitFlameRate.Add(70f);
            // This emitter starts higher, at y = 5, with large sizes and a dark grey gradient and
            // a low rate of 9. The last argument is true here, unlike the spark emitter above.
            var fiery = PitEmitter(root, new Vector3(0, 5.0f, 0), 5.0f, 9f, new Vector2(7.0f, 12.0f),
                new Vector2(7.0f, 11.0f), 3f, PitGrad(new Color(0.22f, 0.1f, 0.08f), new Color(0.12f, 0.1f, 0.1f), new Color(0.08f, 0.08f, 0.08f), 0.5f), -0.01f, true);
            pitFlames.Add(fiery);
            pitFlameRate.Add(9f);

            // The Finale's fire assets: a field over the pit, a sphere above
            // it, and the legacy flame and spark effects.
            float big = Tune("fire", 3.2f);
            // The sphere is spawned 0.9 times the field's size. Both sizes come from the "fire"
            // tune value, which defaults to 3.2.
            PitSpawn("Finale/RealFire", "FireFieldHR", new Vector3(0f, 0.95f, 0f), big, null);
            PitSpawn("Finale/RealFire", "FireSphereHR", new Vector3(0f, 2.2f, 0f), big * 0.9f, null);
            PitSpawn("Finale/Legacy", "FlamesParticleEffect", new Vector3(0f, 1.0f, 0f), Tune("legacyfire", 2.2f), null);
            PitSpawn("Finale/Legacy", "SparksEffect", new Vector3(0f, 2.0f, 0f), 2.5f, null);

            // Braziers around the lip.
            for (int i = 0; i < 8; i++)
            {
                // The extra half step offsets the ring by 22.5 degrees. Brazier 0 sits at pi/8
                // rather than on the z axis, so no brazier stands at angle pi, in the line of the
                // path down.
                float a = (i + 0.5f) / 8f * Mathf.PI * 2f;
                Vector3 p = new Vector3(Mathf.Sin(a) * 11.7f, 1.2f, Mathf.Cos(a) * 11.7f);
                PitBrazier(root, p, 2.4f);
            }

            // A ring of rock along the rim.
            for (int i = 0; i < 26; i++)
            {
                // Each rock's radius wobbles by up to 0.25 around 8.0, and sizes cycle 0.9, 1.2,
                // 1.5 by i % 3. The angle is converted to degrees (times 57.29578) so each rock
                // also faces outward along its own bearing.
                float ang = i / 26f * Mathf.PI * 2f + 0.07f;
                float rr = 8.0f + Mathf.Sin(i * 3.1f) * 0.25f;
                PitRock("Rock_Medium", new Vector3(Mathf.Sin(ang) * rr, 1.8f, Mathf.Cos(ang) * rr),
                    0.9f + (i % 3) * 0.3f, ang * 57.29578f, root, 0.1f);
            }
        }

        /// <summary>
        /// Builds one brazier standing on p: a stone post, a shallow bowl, a small flame effect and
        /// an orange point light. The light is recorded in pitBraziers. Colliders are stripped from
        /// both primitives, so the brazier is visual only.
        /// </summary>
        private void PitBrazier(Transform root, Vector3 p, float height)
        {
            var post = GameObject.CreatePrimitive(PrimitiveType.Cube);
            Destroy(post.GetComponent<Collider>());
            post.transform.SetParent(root, false);
            // A unit cube is centred, so lifting it by half its height puts its base at p.y. For
            // example, height 2.4 spans p.y to p.y + 2.4.
            post.transform.localPosition = p + Vector3.up * height * 0.5f;
            post.transform.localScale = new Vector3(0.75f, height, 0.75f);
            post.GetComponent<Renderer>().sharedMaterial = pitStoneMat;
            var bowl = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            Destroy(bowl.GetComponent<Collider>());
            bowl.transform.SetParent(root, false);
            bowl.transform.localPosition = p + Vector3.up * (height + 0.12f);
            bowl.transform.localScale = new Vector3(1.3f, 0.14f, 1.3f);
            bowl.GetComponent<Renderer>().sharedMaterial = pitStoneMat;
            // Flames start 0.3 above the post top, just over the bowl at height + 0.12. The light
            // sits a further 0.8 higher.
            Vector3 fp = p + Vector3.up * (height + 0.3f);
            PitFlameFx(root, fp, 0.35f, 36f, 0.9f, 2.4f, false);
            var light = new GameObject("Brazier light").AddComponent<Light>();
            light.transform.SetParent(root, false);
            light.transform.localPosition = fp + Vector3.up * 0.8f;
            light.type = LightType.Point;
            light.range = 15f;
            light.intensity = 1.5f;
            light.color = new Color(1.0f, 0.6f, 0.3f);
            pitBraziers.Add(light);
        }

        // The stair down, with its cheeks, lintel and the wall behind it.
        private void PitBuildStair(Transform root)
        {
            // Builds 38 steps (i = 0..37), each 1.1 deep and 0.26 lower than the last, heading
            // toward negative z. Step 0 spans z -32.725 to -33.825 with its top at 0. Step 37 has
            // its top at -9.62 and ends at z -74.525.
            for (int i = 0; i <= 37; i++)
            {
                float near = -33f - 1.1f * (i - 0.25f);
                float far = -33f - 1.1f * (i + 0.75f);
                float h = -0.26f * i;
                var box = GameObject.CreatePrimitive(PrimitiveType.Cube);
                Destroy(box.GetComponent<Collider>());
                box.transform.SetParent(root, false);
                box.transform.localScale = new Vector3(8.4f, 0.88f, Mathf.Abs(near - far));
                // Each box is lowered by half its 0.88 thickness, so its top face lies exactly at
                // h.
                box.transform.localPosition = new Vector3(0f, h - box.transform.localScale.y * 0.5f, (near + far) * 0.5f);
                box.GetComponent<Renderer>().sharedMaterial = pitFloorMat;
            }
            for (int side = -1; side <= 1; side += 2)
            {
                var cheek = GameObject.CreatePrimitive(PrimitiveType.Cube);
                Destroy(cheek.GetComponent<Collider>());
                cheek.transform.SetParent(root, false);
                // The two cheek pillars are 7.6 tall and centred at 3.8, so they stand from 0 to
                // 7.6. Each carries a short brazier on its top at y = 7.6.
                cheek.transform.localPosition = new Vector3(5.2f * side, 3.8f, -33.5f);
                cheek.transform.localScale = new Vector3(1.9f, 7.6f, 1.9f);
                cheek.GetComponent<Renderer>().sharedMaterial = pitStoneMat;
                PitBrazier(root, new Vector3(5.2f * side, 7.6f, -33.5f), 0.3f);
            }
            var lintel = GameObject.CreatePrimitive(PrimitiveType.Cube);
            Destroy(lintel.GetComponent<Collider>());
            lintel.transform.SetParent(root, false);
            // The lintel at 8.4, 1.5 thick, spans 12.8 across. That is wide enough to rest on both
            // cheeks, whose outer faces are 5.2 + 0.95 from centre.
            lintel.transform.localPosition = new Vector3(0f, 8.4f, -33.5f);
            lintel.transform.localScale = new Vector3(12.8f, 1.5f, 2.1f);
            lintel.GetComponent<Renderer>().sharedMaterial = pitStoneMat;

            var wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
            Destroy(wall.GetComponent<Collider>());
            wall.transform.SetParent(root, false);
            // A 26 by 50 rock wall stands at z -78, just past the last stair step. A quad set 0.9
            // in front of its face is turned 180 degrees to face back up the stair.
            wall.transform.localPosition = new Vector3(0f, 8f, -78f);
            wall.transform.localScale = new Vector3(26f, 50f, 6f);
            wall.GetComponent<Renderer>().sharedMaterial = pitRockMat;
            var ember = GameObject.CreatePrimitive(PrimitiveType.Quad);
            Destroy(ember.GetComponent<Collider>());
            ember.transform.SetParent(root, false);
            ember.transform.localPosition = new Vector3(0f, -6.4f, -74.9f);
            ember.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
            ember.transform.localScale = new Vector3(7f, 6f, 1f);
            ember.GetComponent<Renderer>().sharedMaterial = PitSprite(PitGlowTex(), Color.black, 1900);
            ember.GetComponent<Renderer>().sharedMaterial = new Material(Shader.Find("Sprites/Default")) { color = Color.black };
        }

        /// <summary>
        /// Static helper for a collider-less cube centred at pos with the given size and material.
        /// The ledge code uses it for every box.
        /// </summary>
        private static GameObject PitBox(Transform root, Vector3 pos, Vector3 size, Material m)
        {
            var g = GameObject.CreatePrimitive(PrimitiveType.Cube);
            Destroy(g.GetComponent<Collider>());
            g.transform.SetParent(root, false);
            g.transform.localPosition = pos;
            g.transform.localScale = size;
            g.GetComponent<Renderer>().sharedMaterial = m;
            return g;
        }

        // The lower mouth: a slope of steps with posts, a landing, and
        // braziers along both sides.
        private void PitBuildLedge(Transform root)
        {
            // Nineteen steps (i = 1..19) climb toward positive z, each 0.75 deep and 0.26 higher.
            // Each box is a solid block from y = -0.3 up to its top h. Its centre is (h - 0.3) / 2
            // and its height h + 0.3.
            for (int i = 1; i < 20; i++)
            {
                float near = -28.3f + 0.75f * (i - 0.25f);
                float far = -28.3f + 0.75f * (i + 0.75f);
                float h = 0.26f * i;
                PitBox(root, new Vector3(0f, (h - 0.3f) * 0.5f, (near + far) * 0.5f), new Vector3(6.2f, h + 0.3f, far - near), pitFloorMat);
                // Posts stand on even steps only, at x = ±3. Each is 1.1 tall and centred h +
                // 0.55, so it rises from the step top.
                if (i % 2 == 0)
                {
                    foreach (float px in new float[] { -3f, 3f })
                    {
                        PitBox(root, new Vector3(px, h + 0.55f, (near + far) * 0.5f), new Vector3(0.35f, 1.1f, 0.35f), pitStoneMat);
                    }
                }
            }
            // The landing.
            float mouth = -13.487499f, edge = -8.6f;
            // The landing block spans y -0.3 to 5.2, the same base as the steps. Its top at 5.2 is
            // the height the side rails and the two landing braziers stand on.
            PitBox(root, new Vector3(0f, 2.45f, (mouth + edge) * 0.5f), new Vector3(6.6f, 5.5f, edge - mouth), pitStoneMat);
            foreach (float px in new float[] { -3.1f, 3.1f })
            {
                PitBox(root, new Vector3(px, 5.45f, (mouth + edge) * 0.5f), new Vector3(0.4f, 0.5f, edge - mouth), pitStoneMat);
            }
            foreach (float px in new float[] { -2.7f, 2.7f })
            {
                PitBrazier(root, new Vector3(px, 5.2f, edge - 0.5f), 1.3f);
            }
            for (int i = 0; i < 3; i++)
            {
                foreach (float px in new float[] { -3.7f, 3.7f })
                {
                    // Side braziers sit at z = -26, -20.5 and -15 on both sides, based at y = 0.
                    // Their posts are made PitLedgeH(z) + 1.7 tall, so the fire clears the ledge
                    // height at that z.
                    float z = -26f + i * 5.5f;
                    PitBrazier(root, new Vector3(px, 0f, z), PitLedgeH(z) + 1.7f);
                }
            }
        }

        // Removes rocks, pebbles and trees that stand on the path down.
        private void PitClearRoute(Transform root)
        {
            // Only direct children of root are checked, and only those whose names start with
            // Rock, Pebble, DeadTree or TwistedTree. PitRock gives each placed object its prefix
            // as its name, so its rocks and trees qualify.
            pitCleared = 0;
            var doomed = new List<GameObject>();
            foreach (Transform child in root)
            {
                string n = child.name;
                if (!(n.StartsWith("Rock") || n.StartsWith("Pebble") || n.StartsWith("DeadTree") || n.StartsWith("TwistedTree")))
                {
                    continue;
                }
                bool any = false;
                // Builds one box around all renderers under the child. The first renderer seeds
                // it, so the default zero-size box at the origin is never merged in. Children with
                // no renderers are skipped.
                Bounds b = new Bounds();
                foreach (var r in child.GetComponentsInChildren<Renderer>())
                {
                    if (!any)
                    {
                        b = r.bounds;
                        any = true;
                    }
                    else
                    {
                        b.Encapsulate(r.bounds);
                    }
                }
                if (!any)
                {
                    continue;
                }
                // The box centre is taken relative to pitOrigin before the band test, so the
                // limits are in pit-local terms.
                Vector3 c = b.center - pitOrigin;
                Vector3 e = b.extents;
                bool inX = c.x + e.x > -3.9f && c.x - e.x < 3.9f;
                // An object is removed if its box overlaps x from -3.9 to 3.9 and z from -75 to
                // -8, even partly. For example, a rock centred at x = 5 with half-width 1.5
                // reaches 3.5 and is removed.
                bool onPath = c.z + e.z > -75.0f && c.z - e.z < -8.0f;
                if (inX && onPath)
                {
                    doomed.Add(child.gameObject);
                }
            }
            // Removal waits until the scan over root's children is finished. pitCleared then
            // counts one per object destroyed.
            foreach (var d in doomed)
            {
                Destroy(d);
                pitCleared++;
            }
        }

        // Place one Finale rock or tree, scaled so its largest side (a
        // tree's height) is the size asked for, and given the hall's stone.
        private GameObject PitRock(string prefix, Vector3 p, float scale, float yaw, Transform parent, float sink)
        {
            var all = new List<GameObject>();
            // Every call reloads all prefabs under Finale/Nature. It keeps those whose names start
            // with the prefix, ignoring case, and drops any with "Desert" in the name.
            foreach (var g in Resources.LoadAll<GameObject>("Finale/Nature"))
            {
                if (g.name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                    && g.name.IndexOf("Desert", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    all.Add(g);
                }
            }
            GameObject go;
            if (all.Count > 0)
            {
                // The prefab is chosen from the position: (int)(|7.3x + 3.1z| + 0.5) mod count.
                // For p = (2, _, 1), 14.6 + 3.1 = 17.7 rounds to 18, giving 18 % count. The same
                // spot always gets the same model.
                go = UnityEngine.Object.Instantiate(all[(int)(Mathf.Abs(p.x * 7.3f + p.z * 3.1f) + 0.5f) % all.Count], parent);
                foreach (var rr in go.GetComponentsInChildren<Renderer>())
                {
                    var mats = new Material[rr.sharedMaterials.Length];
                    for (int i = 0; i < mats.Length; i++)
                    {
                        // Every material slot is replaced. Rock and Pebble prefixes get pitRockMat
                        // and everything else gets pitStoneMat, overriding the prefab's own
                        // materials.
                        mats[i] = prefix.StartsWith("Rock") || prefix.StartsWith("Pebble") ? pitRockMat : pitStoneMat;
                    }
                    rr.sharedMaterials = mats;
                }
            }
            else
            {
                // With no matching prefab, a plain primitive stands in. Rocks get a 2.2 × 1.5 ×
                // 2.0 sphere and trees a 2.2 × 4.0 × 2.0 capsule, with the rock material in both
                // cases.
                go = GameObject.CreatePrimitive(prefix.StartsWith("Rock") || prefix.StartsWith("Pebble") ? PrimitiveType.Sphere : PrimitiveType.Capsule);
                Destroy(go.GetComponent<Collider>());
                go.transform.SetParent(parent, false);
                go.GetComponent<Renderer>().sharedMaterial = pitRockMat;
                go.transform.localScale = new Vector3(2.2f, prefix.StartsWith("Rock") || prefix.StartsWith("Pebble") ? 1.5f : 4.0f, 2.0f);
            }
            go.name = prefix;
            // Position and rotation are reset before measuring. The bounds then reflect the object
            // at the parent's origin with its raw scale.
            go.transform.localPosition = Vector3.zero;
            go.transform.localRotation = Quaternion.identity;

            // An upright grows by its height; a rubble heap by its longest
            // side.
            bool upright = prefix.IndexOf("Tree", StringComparison.OrdinalIgnoreCase) >= 0;
            var rs = go.GetComponentsInChildren<Renderer>();
            Bounds bb = new Bounds();
            bool has = false;
            foreach (var r in rs)
            {
                if (!has) { bb = r.bounds; has = true; } else { bb.Encapsulate(r.bounds); }
            }
            // Trees are measured by height and everything else by its longest side. With no
            // renderers the size counts as 1, and the floor of 0.05 keeps the division bounded.
            float gr = has ? (upright ? bb.size.y : Mathf.Max(bb.size.x, Mathf.Max(bb.size.y, bb.size.z))) : 1f;
            float f = scale / Mathf.Max(0.05f, gr);
            // For example, a rock 2.5 across asked for at size 5 gets f = 2, so its scale doubles.
            // The sink then lowers it by sink × scale, for instance 0.3 × 5 = 1.5 units.
            go.transform.localScale = go.transform.localScale * f;
            go.transform.localPosition = p - Vector3.up * sink * scale;
            // The x and z tilts come from the position, |p| × 13 or × 11, mod 14, minus 7. That
            // falls in -7 to 7 degrees, for example |p.x| = 2 gives 26 % 14 - 7 = 5.
            go.transform.localRotation = Quaternion.Euler(
                Mathf.Abs(p.x) * 13f % 14f - 7f,
                yaw,
                Mathf.Abs(p.z) * 11f % 14f - 7f);
            return go;
        }

        // Rocks and trees scattered around the pit, kept off the path down.
        private void PitScatter(Transform root)
        {
            // Fixed seed 7 makes the scatter the same every run. Every later value depends on how
            // many draws came before, so adding or reordering a draw shifts the layout after it.
            var rng = new System.Random(7);
            float lump = Tune("rocks", 1f);
            for (int i = 0; i < 90; i++)
            {
                // 90 big rocks sit evenly around a ring 37 to 61 out, each with a small random
                // angle jitter. Those landing at z below -26 within 15 of the axis are skipped,
                // which keeps the stair corridor open.
                float ang = i / 90f * Mathf.PI * 2f + (float)rng.NextDouble() * 0.05f;
                float r = 37f + (float)rng.NextDouble() * 24f;
                float rx = Mathf.Sin(ang) * r;
                float rz = Mathf.Cos(ang) * r;
                if (rz < -26f && Mathf.Abs(rx) < 15f)
                {
                    continue;
                }
                PitRock("Rock_Big", new Vector3(rx, PitTerrain(rx, rz), rz),
                    (9f + (float)rng.NextDouble() * 12f) * lump, (float)rng.NextDouble() * 360f, root, 0.3f);
            }
            // 46 rocks line the stair, alternating sides every 0.95 in z from -34 down to -76.75.
            // Each is pushed out by 4.3 plus half its size plus up to 1, so its side sits outside
            // the 4.2 half-width of the steps.
            for (int k = 0; k < 46; k++)
            {
                float zr = -34f - k * 0.95f;
                float o = k % 2 == 0 ? -1f : 1f;
                float size = (5f + (float)rng.NextDouble() * 5f) * lump;
                float xr = o * (4.3f + size * 0.5f + (float)rng.NextDouble());
                PitRock("Rock_Big", new Vector3(xr, PitTerrain(xr, zr), zr),
                    size, (float)rng.NextDouble() * 360f, root, 0.3f);
            }
            for (int j = 0; j < 130; j++)
            {
                float ang = (float)rng.NextDouble() * Mathf.PI * 2f;
                float r = 32f + (float)rng.NextDouble() * 10f;
                float rx = Mathf.Sin(ang) * r;
                float rz = Mathf.Cos(ang) * r;
                if (rz < -26f && Mathf.Abs(rx) < 10f)
                {
                    continue;
                }
                // Every fourth of these small stones is a round pebble. Ground height is clamped
                // at 0, so none is placed below the base level.
                PitRock(j % 4 == 0 ? "Pebble_Round" : "Rock_Medium", new Vector3(rx, Mathf.Max(0f, PitTerrain(rx, rz)), rz),
                    (0.7f + (float)rng.NextDouble() * 2.2f) * lump, (float)rng.NextDouble() * 360f, root, 0.2f);
            }
            // A few dead trunks and twisted trees.
            for (int k = 0; k < 26; k++)
            {
                float ang = (float)rng.NextDouble() * Mathf.PI * 2f;
                float r = 34f + (float)rng.NextDouble() * 14f;
                float rx = Mathf.Sin(ang) * r;
                float rz = Mathf.Cos(ang) * r;
                if (rz < -26f && Mathf.Abs(rx) < 12f)
                {
                    continue;
                }
                // Every third tree is a twisted one. They sink only 0.05 of their size, far less
                // than the rocks' 0.2 to 0.3.
                PitRock(k % 3 == 0 ? "TwistedTree" : "DeadTree", new Vector3(rx, Mathf.Max(0f, PitTerrain(rx, rz)), rz),
                    (6f + (float)rng.NextDouble() * 5f) * lump, (float)rng.NextDouble() * 360f, root, 0.05f);
            }
        }

        // The named figures in the pit, the watchers at the lip and the
        // crowd further out.
        private void PitPopulate(Transform root)
        {
            // Seed 11 fixes the crowd layout. Only the crowd loop draws from it.
            var rng = new System.Random(11);
            var named = new[]
            {
                new PitNpc { name = "Marrow", role = Scenery.Role.Priest },
                new PitNpc { name = "Hollin", role = Scenery.Role.Peasant },
                new PitNpc { name = "Utnapishtim", role = Scenery.Role.Priest },
                new PitNpc { name = "Berengaria", role = Scenery.Role.Priest },
                new PitNpc { name = "Mystalvision", role = Scenery.Role.Priest },
                new PitNpc { name = "Irkalla", role = Scenery.Role.Spirit },
                new PitNpc { name = "Nergal", role = Scenery.Role.Spirit },
                new PitNpc { name = "Prince Jordan", role = Scenery.Role.Guard },
                new PitNpc { name = "The Clerk of Lansk", role = Scenery.Role.Merchant },
                new PitNpc { name = "Captain of the Guard", role = Scenery.Role.Guard },
            };
            for (int i = 0; i < named.Length; i++)
            {
                // Pairs on both sides of the path.
                float sideI = i % 2 == 0 ? -1f : 1f;
                // Figures come in pairs mirrored across x, each pair 26 degrees further around a
                // 15.4 circle from the negative z side. Pair 0 sits at 26 degrees, about (±6.75,
                // -13.84). Pair 4 reaches 130 degrees, at positive z about 9.9.
                float biteA = (26f + (i / 2) * 26f) * Mathf.Deg2Rad;
                float px = sideI * Mathf.Sin(biteA) * 15.4f;
                float pz = -Mathf.Cos(biteA) * 15.4f;
                string n = named[i].name;
                // The model is picked by name. The Clerk of Lansk matches none and gets null, so
                // PitPerson gets no model name for that figure.
                string model = n == "Marrow" || n == "Hollin" ? "BRB_Druid_B_brown"
                    : n == "Utnapishtim" ? "WK_Mage_B_blue"
                    : n == "Berengaria" ? "NPC_Character_female_02"
                    : n == "Mystalvision" ? "WK_Mage_A_white"
                    : n == "Irkalla" ? "NPC_Character_female_03"
                    : n == "Nergal" ? "NPC_King_01"
                    : n == "Prince Jordan" ? "WK_Heavy_Infantry_B_purple"
                    : n == "Captain of the Guard" ? "WK_Heavy_Infantry_A_blue"
                    : null;
                if (n == "Nergal")
                {
                    // Nergal stands 1.16 times further out than its slot, on the ground height
                    // from PitH. Its yaw atan2(-x, -z) in degrees points it at the pit centre.
                    Vector3 nergalAt = new Vector3(px * 1.16f, 0f, pz * 1.16f);
                    nergalAt.y = PitH(nergalAt.x, nergalAt.z);
                    // The dragon, facing the middle of the pit, recoloured
                    // to an untextured stone-like hue.
                    GameObject nergal = HallActor(root, "PitNergal", "Dragon_Usurper_Green", nergalAt,
                        Mathf.Atan2(-nergalAt.x, -nergalAt.z) * 57.29578f, 5.6f);
                    if (nergal != null)
                    {
                        foreach (var rr in nergal.GetComponentsInChildren<Renderer>())
                        {
                            // Reading materials gives this renderer its own copies. The texture
                            // and colour changes then touch only Nergal, and the array is written
                            // back after editing.
                            var smm = rr.materials;
                            foreach (Material m2 in smm)
                            {
                                if (m2 != null && m2.HasProperty("_Color"))
                                {
                                    bool wingish = m2.name.ToLowerInvariant().Contains("wing");
                                    m2.mainTexture = null;
                                    m2.color = wingish ? new Color(0.40f, 0.32f, 0.28f) : new Color(0.46f, 0.45f, 0.37f);
                                    if (m2.HasProperty("_Glossiness")) { m2.SetFloat("_Glossiness", 0.2f); }
                                }
                            }
                            rr.materials = smm;
                        }
                        // The scale is set outright rather than multiplied, stretching the dragon
                        // 1.5 wide and 1.3 long. The label goes on a separate transform at
                        // nergalAt, so the stretch does not reach it.
                        nergal.transform.localScale = new Vector3(1.5f, 1f, 1.3f);
                        var nergalTag = new GameObject("Nergal label").transform;
                        nergalTag.SetParent(root, false);
                        nergalTag.localPosition = nergalAt;
                        Scenery.Label(nergalTag, new Vector3(0, 7.8f, 0), n, new Color(1f, 0.92f, 0.6f), 1.6f, 45f, 14, false, true);
                        pitFolkPos.Add(nergalAt);
                        // A placed dragon skips the person, fallback tint and label below. If
                        // HallActor returned null, Nergal falls through and is built as a person
                        // like the others.
                        continue;
                    }
                }
                // Each named figure gets seed 100 + 7i, so every figure's seed is distinct and
                // fixed by its slot.
                Scenery.Folk fp = PitPerson(root, new Vector3(px, 0f, pz), Vector3.zero, 100 + i * 7, named[i].role, model);
                if (named[i].name == "Nergal" && fp != null && model != null)
                {
                    // Tint the fallback figure green, widen it and give it a
                    // green light.
                    MaterialPropertyBlock mpb = new MaterialPropertyBlock();
                    // The tint goes through a property block. This colours every renderer,
                    // inactive ones included, without editing their shared materials.
                    mpb.SetColor("_Color", new Color(0.78f, 0.9f, 0.8f));
                    foreach (Renderer rr in fp.GetComponentsInChildren<Renderer>(true)) { rr.SetPropertyBlock(mpb); }
                    {
                        Transform dm = fp.transform.Find("Model");
                        if (dm != null) { dm.localScale = new Vector3(dm.localScale.x * 1.4f, dm.localScale.y * 0.96f, dm.localScale.z * 1.4f); }
                        var nl = new GameObject("Nergal glow").AddComponent<Light>();
                        nl.transform.SetParent(fp.transform, false);
                        nl.transform.localPosition = new Vector3(0, 1.4f, 0.8f);
                        nl.type = LightType.Point;
                        nl.range = 5f;
                        nl.intensity = 0.8f;
                        nl.color = new Color(0.55f, 1f, 0.7f);
                    }
                }
                // This block runs only for models whose names start with NPC_, which here are
                // Berengaria, Irkalla and Nergal's fallback.
                if (fp != null && model != null && model.StartsWith("NPC_"))
                {
                    // Replace the NpcHuman with our own posed model and relax
                    // the hands.
                    NpcHuman human = fp.GetComponentInChildren<NpcHuman>(true);
                    FoeModels.Entry feHold = FoeModels.Get() != null ? FoeModels.Get().Find(model) : null;
                    Transform cast = fp.transform.Find("Model");
                    if (human != null && feHold != null && cast != null && cast.childCount > 0)
                    {
                        // The animator is taken before the NpcHuman is destroyed and then
                        // re-enabled. DestroyImmediate removes the component at once, before
                        // FoeModel attaches to the model's first child with a per-figure phase of
                        // i × 0.7.
                        Animator hAnim = human.GetComponent<Animator>();
                        UnityEngine.Object.DestroyImmediate(human);
                        if (hAnim != null) { hAnim.enabled = true; }
                        FoeModel pf = FoeModel.Attach(cast.GetChild(0).gameObject, feHold, i * 0.7f);
                        if (pf != null) { pf.Pose(); }
                    }
                    int relaxed = 0;
                    // Every NpcHands found, inactive ones included, is set relaxed with smile
                    // 0.55. The count is logged with the name and model.
                    foreach (NpcHands nh in fp.GetComponentsInChildren<NpcHands>(true)) { nh.relax = true; nh.smile = 0.55f; relaxed++; }
                    Debug.Log("[Pit] " + n + " " + model + " film figure: " + relaxed);
                }
                Scenery.Label(fp.transform, new Vector3(0f, 2.55f, 0f), named[i].name, new Color(1f, 0.92f, 0.6f), 1.6f, 45f, 14, false, true);
            }
            // Watchers around the lip, leaving the path open.
            for (int k = 0; k < 14; k++)
            {
                // Fourteen watchers stand on a 13.3 ring, offset by half a step. Slots 6 and 7
                // land near (±2.97, -12.97) and are skipped by the path test, leaving 12. Slots 0,
                // 5 and 10 are priests.
                float a = (k + 0.5f) / 14f * Mathf.PI * 2f;
                float r = 13.3f;
                float px = Mathf.Sin(a) * r;
                float pz = Mathf.Cos(a) * r;
                if (pz < -8f && Mathf.Abs(px) < 4f)
                {
                    continue;
                }
                PitPerson(root, new Vector3(px, 0f, pz), Vector3.zero, 300 + k * 5,
                    k % 5 == 0 ? Scenery.Role.Priest : Scenery.Role.Guard, null);
            }

            // A crowd further out.
            int crowd = (int)Tune("crowd", 70f);
            // Peasant fills three of the seven slots, so a random pick gives about 3 in 7 peasants
            // and 1 in 7 for each other role.
            Scenery.Role[] crowdRoles = { Scenery.Role.Peasant, Scenery.Role.Peasant, Scenery.Role.Peasant, Scenery.Role.Merchant, Scenery.Role.Guard, Scenery.Role.Thief, Scenery.Role.Priest };
            for (int t = 0; t < crowd; t++)
            {
                float ang = (float)rng.NextDouble() * Mathf.PI * 2f;
                float r = 17.5f + (float)rng.NextDouble() * 14f;
                float px = Mathf.Sin(ang) * r;
                float pz = Mathf.Cos(ang) * r;
                if (pz < -12f && Mathf.Abs(px) < 8.5f)
                {
                    continue;
                }
                PitPerson(root, new Vector3(px, 0f, pz), Vector3.zero, 500 + t * 3, crowdRoles[rng.Next(crowdRoles.Length)], null);
            }
        }
    }
}
