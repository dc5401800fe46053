/*
 * Two coroutines each build and play one scripted cutscene. The first is a drowned street that
 * ends at a clam opening in a plaza. The second is a dark vault where a chained dragon is healed,
 * stands, coughs up a gem and flies out through the roof. Both follow the same order: FilmBegin,
 * then lighting and fog, then materials and geometry under FR, then actors and the party, then
 * alternating notes, camera setups and FilmRun stages, and finally FilmEnd. The stage lambdas
 * share state by writing the Game fields filmPos, filmLook, filmShake and filmWhite, and by
 * capturing locals such as lights, the chain and flags.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace DragonWars
{
    public partial class Game : MonoBehaviour
    {
        /// <summary>
        /// Look-at point that the stage lambdas in both films move every frame, together with
        /// filmPos.
        /// </summary>
        Vector3 filmLook;

        IEnumerator FilmSunken()
        {
            FilmBegin("sunken", true, 0, false);
            Color water = new Color(0.03f, 0.2f, 0.24f);
            RenderSettings.ambientLight = new Color(0.16f, 0.4f, 0.44f);
            // The camera background is set to the same water color as the exponential fog, so far
            // geometry fades into the backdrop with no visible edge.
            RenderSettings.fogColor = water; RenderSettings.fogMode = FogMode.Exponential; RenderSettings.fogDensity = 0.06f;
            cam.backgroundColor = water;
            Material sand = FilmRock(new Color(0.55f, 0.6f, 0.5f), 6, 18f);
            Material marble = FilmStone(new Color(0.6f, 0.72f, 0.68f), 3, 2f, 3f);
            Material weedDark = FilmMat(new Color(0.12f, 0.4f, 0.2f), 0.1f, 0f);
            Material weedLight = FilmMat(new Color(0.2f, 0.5f, 0.3f), 0.1f, 0f);
            PitObj("Sea floor", FR, FilmDisc(120f, 0f, 36, 8f), sand);
            // A fixed seed gives the same street layout on every run. The draws are taken in
            // order, so adding or removing a NextDouble call shifts every position after it.
            var rnd = new System.Random(92);
            // the street: columns on both sides, some fallen, some still carrying a lintel
            for (int i = 0; i < 26; i++)
            {
                // Even i goes left and odd i goes right. Integer division in i / 2 makes each pair
                // share a row: i = 0 and 1 sit at z = -8, and i = 24 and 25 sit at -8 + 12 * 4.6 =
                // 47.2, just short of the plaza.
                float side = i % 2 == 0 ? -1f : 1f;
                float z = -8f + i / 2 * 4.6f;
                // Each column stands 5.5 to 7 units off the centre line, which leaves the road
                // clear for the walk.
                float x = side * (5.5f + (float)rnd.NextDouble() * 1.5f);
                // Indices 3, 8, 13, 18 and 23 become fallen columns. The 86° tilt about X lays
                // each one nearly flat on the floor.
                if (i % 5 == 3)
                {
                    GameObject fallen = PitObj("Fallen column", FR, PitCone(0.6f, 0.52f, 0f, 6f, 12, false, false, 3f), marble);
                    fallen.transform.localPosition = new Vector3(x, 0.5f, z);
                    fallen.transform.localRotation = Quaternion.Euler(86f, (float)rnd.NextDouble() * 80f, 0f);
                }
                else
                {
                    FilmColumn(new Vector3(x, 0, z), 5f + (float)rnd.NextDouble() * 3f, 0.6f, marble);
                    // Lintels go on standing columns where i % 4 == 0 (i = 0, 4, 12, 16, 20, 24,
                    // since 8 is fallen). Each is offset 2.3 in z and is 6 long, so it bridges
                    // toward the next column in the row, 4.6 ahead.
                    if (i % 4 == 0) FilmBox(new Vector3(x, 7.6f, z + 2.3f), new Vector3(1.6f, 0.8f, 6f), marble);
                }
                // Every third index adds a wall block at x = ±10.5. Its height is 4 + 2 * (i % 4),
                // and its centre y of 2 + i % 4 is half that height, so the base rests on the
                // floor. Each block leans by up to 9° outward or inward depending on side.
                if (i % 3 == 0)
                    FilmBox(new Vector3(side * 10.5f, 2f + i % 4, z), new Vector3(1f, 4f + i % 4 * 2f, 5f), marble).transform.localRotation = Quaternion.Euler(0, 0, side * (float)rnd.NextDouble() * 9f);
            }
            // seaweed, kept off the middle of the road
            for (int n = 0; n < 70; n++)
            {
                float x = -24f + (float)rnd.NextDouble() * 48f;
                float z = -12f + (float)rnd.NextDouble() * 70f;
                // Blades within 2.2 of the centre line are skipped, so fewer than 70 are placed
                // and the road stays open. The skip also leaves fewer random draws, which shifts
                // the values every later blade receives.
                if (Mathf.Abs(x) < 2.2f) continue;
                float tall = 1.2f + (float)rnd.NextDouble() * 3.4f;
                // Raising the centre by half the height puts each blade's base on the sea floor.
                // It gets a small random tilt of ±7° and a random yaw.
                FilmBox(new Vector3(x, tall * 0.5f, z), new Vector3(0.14f, tall, 0.05f), n % 2 == 0 ? weedDark : weedLight).transform.localRotation = Quaternion.Euler((float)rnd.NextDouble() * 14f - 7f, (float)rnd.NextDouble() * 180f, (float)rnd.NextDouble() * 14f - 7f);
            }
            Material shaft = PitSprite(HallShaftTex(), new Color(0.6f, 1f, 0.95f, 0.22f), 3050); // light from the surface
            // Nine shafts step along z from 4 to 44. Odd r adds 1.5 to x, so the row zigzags
            // instead of forming a straight line.
            for (int r = 0; r < 9; r++)
                HallQuad(FR, new Vector3(-12f + r * 3.2f + r % 2 * 1.5f, 9f, 4f + r * 5f), new Vector3(0, r * 25f, 12f), new Vector2(4f, 20f), shaft);
            FilmMotes(new Vector3(0, 0.5f, 18f), new Color(0.8f, 1f, 1f, 0.7f), 60f, 26f, 1.4f, 0.12f, 6f, -0.12f);
            FilmLight(new Vector3(0, 9f, 6f), new Color(0.5f, 1f, 0.9f), 40f, 1.4f, false);
            FilmLight(new Vector3(0, 7f, 30f), new Color(0.5f, 1f, 0.9f), 40f, 1.2f, false);
            PitObj("Plaza", FR, FilmDisc(9f, 0.12f, 30, 3f), marble).transform.localPosition = new Vector3(0, 0, 48f);
            // Eight columns stand 45° apart on a radius-9 ring, matching the plaza disc. s = 0, 3
            // and 6 are 3 high stumps; the rest are 7 high.
            for (int s = 0; s < 8; s++)
            {
                float t = s / 8f * Mathf.PI * 2f;
                FilmColumn(new Vector3(Mathf.Sin(t) * 9f, 0, 48f + Mathf.Cos(t) * 9f), s % 3 == 0 ? 3f : 7f, 0.55f, marble);
            }
            FilmActor("Clam", "Shellfish_H", new Vector3(0, 0.15f, 50f), 180f, 2.2f);
            FilmLight(new Vector3(0, 2.5f, 45.5f), new Color(0.8f, 1f, 0.95f), 12f, 2.6f, false);
            // The model may be missing, so clam.Open is guarded further down.
            FoeModel clam = FilmModel("Clam");
            // Starts at zero intensity and fades up only when the clam opens.
            Light skullLight = FilmLight(new Vector3(0, 1.6f, 47.6f), new Color(0.9f, 1f, 0.8f), 9f, 0f, false);
            List<GameObject> heroes = FilmParty(new Vector3(0, 0, -6f), 0f, 1f);
            // Start positions for FilmWalk. They are taken again after the first walk so the
            // second walk begins where the first one stopped.
            List<Vector3> from = FilmSpots(heroes);
            FilmSound("MONSTER_Breath_03_Slow_mono", 0.35f, 0.4f, true);
            FilmNote("Irkalla's potion burns going down. Then the sea closes over your heads, and you find you are still breathing.");
            FilmCam(new Vector3(0, 16f, -14f), new Vector3(0, 2f, 10f), 62f, true);
            filmWhite = 0.8f;
            Sfx.Play("splash", 1f, 0.5f);
            // The walk uses raw k while the camera moves on Ease(k), so the party and the camera
            // travel at different rates.
            yield return FilmRun(6.5f, k =>
            {
                float e = Ease(k);
                FilmWalk(heroes, from, new Vector3(0, 0, 6f), k, true);
                filmPos = Vector3.Lerp(new Vector3(0, 16f, -14f), new Vector3(2.2f, 2.2f, -9f), e);
                filmLook = Vector3.Lerp(new Vector3(0, 2f, 10f), new Vector3(0, 2.5f, 30f), e);
            });
            from = FilmSpots(heroes);
            FilmNote("The drowned city: streets no one has walked since the waters came.");
            FilmCam(new Vector3(-3.4f, 1.4f, 4f), new Vector3(0, 3f, 30f), 58f, true);
            yield return FilmRun(8f, k =>
            {
                FilmWalk(heroes, from, new Vector3(0, 0, 30f), k, true);
                filmPos = Vector3.Lerp(new Vector3(-3.4f, 1.4f, 4f), new Vector3(3f, 2.6f, 30f), k);
                filmLook = Vector3.Lerp(new Vector3(0, 3f, 30f), new Vector3(0, 1.6f, 49f), Ease(k));
            });
            FilmNote(null);
            FilmCam(new Vector3(2.8f, 1.5f, 40.5f), new Vector3(0, 1.2f, 50f), 46f, true);
            yield return FilmWait(1.2f);
            // Opened only after the close-up camera has settled for 1.2 s.
            if (clam != null) clam.Open(true);
            Sfx.Play("mgrowl", 0.6f, 0.4f);
            FilmSound("FRICTION_Stone_Slide_Rumble_03_mono", 0.5f, 0.6f, false);
            // Sends a one-off burst of 60 particles from the clam's mouth.
            FilmBurst(new Vector3(0, 1.2f, 48.2f), new Color(0.85f, 1f, 1f, 0.8f), 1.6f, 0.14f, 3f, -0.2f).Emit(60);
            yield return FilmRun(4f, k =>
            {
                // The inner light rises from 0 to 3.2 on the same eased curve as the camera
                // push-in.
                skullLight.intensity = 3.2f * Ease(k);
                filmPos = Vector3.Lerp(new Vector3(2.8f, 1.5f, 40.5f), new Vector3(1.6f, 1.6f, 43.4f), Ease(k));
            });
            yield return FilmSay(null, "In the heart of the ruins a clam the size of a cart opens, slowly, as if it had been expecting you. Something pale lies on its tongue.");
            FilmEnd();
        }

        IEnumerator FilmLansk()
        {
            FilmBegin("lansk", true, 0, false);
            RenderSettings.ambientLight = new Color(0.17f, 0.17f, 0.2f);
            RenderSettings.fogColor = new Color(0.03f, 0.03f, 0.04f); RenderSettings.fogDensity = 0.014f;
            cam.backgroundColor = RenderSettings.fogColor;
            Material stone = FilmStone(new Color(0.4f, 0.4f, 0.43f), 5, 8f, 3f);
            // A texture scale of 10 repeats the flagstones ten times across the 36-unit floor.
            Material tileHall = new Material(Shader.Find("Standard")) { mainTexture = ProceduralArt.Flagstones(new Color(0.34f, 0.34f, 0.36f), 8) }; tileHall.mainTextureScale = new Vector2(10f, 10f);
            Material gate = FilmMat(new Color(0.13f, 0.13f, 0.14f), 0.5f, 0.6f);
            Material dung = FilmRock(new Color(0.6f, 0.52f, 0.28f), 9, 3f);
            // The floor is 36 by 36 and centred at z = 6. The four 14-high walls sit at x = ±18
            // and at z = 24 and -12 (6 ± 18), closing it into a box.
            FilmBox(new Vector3(0, -0.15f, 6), new Vector3(36, 0.3f, 36), tileHall); // the vault floor
            FilmBox(new Vector3(-18, 7, 6), new Vector3(0.8f, 14, 36), stone); FilmBox(new Vector3(18, 7, 6), new Vector3(0.8f, 14, 36), stone);
            FilmBox(new Vector3(0, 7, 24), new Vector3(36, 14, 0.8f), stone); FilmBox(new Vector3(0, 7, -12), new Vector3(36, 14, 0.8f), stone);
            // The ring sits at y = 14, level with the wall tops. After it is found by name, its
            // rotation is reset to identity so the opening faces up.
            PitObj("Vault", FR, PitRing(8.5f, 28, 0, 28), stone).transform.localPosition = new Vector3(0, 14, 8); FR.Find("Vault").localRotation = Quaternion.identity; // opening upward
            Material sun = PitSprite(HallShaftTex(), new Color(0.8f, 0.88f, 1f, 0.3f), 3050); // the one shaft in the dark
            // Two quads crossed at 90° keep the shaft of light visible from any camera angle.
            HallQuad(FR, new Vector3(0, 7, 8), Vector3.zero, new Vector2(15, 15), sun); HallQuad(FR, new Vector3(0, 7, 8), new Vector3(0, 90, 0), new Vector2(15, 15), sun);
            Light skyLight = FilmLight(new Vector3(0, 11, 8), new Color(0.7f, 0.8f, 1f), 26f, 1.6f, false);
            foreach (float sx in new float[] { -1, 1 }) foreach (float sz in new float[] { -4, 6, 16 })
                FilmColumn(new Vector3(sx * 12, 0, sz), 14f, 1.0f, stone);
            PitObj("Straw", FR, FilmDisc(7.5f, 0.05f, 24), dung).transform.localPosition = new Vector3(0, 0, 9);
            foreach (float sx in new float[] { -1, 1 }) FilmBrazier(new Vector3(sx * 8, 0, 1), 1.2f, stone, 1.6f);

            GameObject dragonGo = FilmActor("Dragon", "Dragon_Usurper_Green", new Vector3(0, 0, 10), 180, 7.5f);
            FoeModel dfm = FilmModel("Dragon"); FoeModels.Entry fe = FoeModels.Get() != null ? FoeModels.Get().Find("Dragon_Usurper_Green") : null;
            // Each clip first tries a named clip and then falls back to a field of the FoeModels
            // entry. With no entry, fe?. gives null, so every clip may end up null and every later
            // use is checked.
            AnimationClip cDie = GemClip(fe, "die") ?? fe?.death, cStand = GemClip(fe, "idle01") ?? fe?.idle, cCough = GemClip(fe, "scream") ?? GemClip(fe, "basic attack") ?? fe?.attack, cUp = GemClip(fe, "take off"),
                cFlying = GemClip(fe, "fly forward") ?? GemClip(fe, "fly float");
            float yStand = 0, yLie = 0;
            // Returns how far the lowest bone, ignoring the Root and Dragon bones, sits from the
            // object's origin. It returns 0 when there is no dragon or no bones. Example: lowest
            // bone 0.5 below the origin gives -0.5, so yStand = 0.5 + 0.14 = 0.64.
            System.Func<float> groundOff = () =>
            {
                float lo2 = float.MaxValue;
                if (dragonGo == null) return 0f;
                foreach (var r in dragonGo.GetComponentsInChildren<SkinnedMeshRenderer>()) foreach (var b in r.bones) if (b != null && b.name != "Root" && b.name != "Dragon") lo2 = Mathf.Min(lo2, b.position.y);
                return lo2 == float.MaxValue ? 0f : lo2 - dragonGo.transform.position.y;
            };
            // The sickly green: desaturate every shaded color.
            var dMats = new List<Material>(); var dCols = new List<Color>();
            if (dragonGo != null && dfm != null)
            {
                // Original colors are stored beside their materials so that sick always blends
                // from the originals, and repeated calls never compound.
                foreach (var r in dragonGo.GetComponentsInChildren<Renderer>()) foreach (var m in r.materials) if (m.HasProperty("_Color")) { dMats.Add(m); dCols.Add(m.color); }
                if (dMats.Count > 0) Debug.Log("[Film] lansk dragon shader " + dMats[0].shader.name + " mats " + dMats.Count);
                // Each pose is sampled by seeking its clip and measuring the feet. The standing
                // frame is sampled first and the last frame of the death clip second, so the
                // dragon is left lying down. The model is then disabled, placed at yLie, and
                // re-enabled only once she is awake.
                if (cStand != null) { dfm.PlayClip(cStand, true); dfm.Seek(0); yStand = -groundOff() + 0.14f; }
                if (cDie != null) { dfm.PlayClip(cDie, false); dfm.Seek(cDie.length - 0.02f); yLie = -groundOff() + 0.30f; }
                Debug.Log("[Film] lansk dragon stand " + yStand.ToString("0.00") + " lie " + yLie.ToString("0.00"));
                dfm.enabled = false; dragonGo.transform.localPosition = new Vector3(0, yLie, 10);
            }
            // With w = 0 the original colors return. With w = 1 each color becomes a dim grey at
            // 55% of its mean, with a slight green tint. Example: (0.4, 0.6, 0.2) maps to roughly
            // (0.22, 0.224, 0.209).
            Action<float> sick = w => { for (int i = 0; i < dMats.Count; i++) { var c = dCols[i]; var g = (c.r + c.g + c.b) / 3f * 0.55f; dMats[i].color = Color.Lerp(c, new Color(g, g * 1.02f, g * 0.95f, c.a), w); } };
            sick(0.85f);
            // Her mouth.
            Transform jawLow = null, jawUp = null, headBone = null;
            if (dragonGo != null) foreach (var b in dragonGo.GetComponentsInChildren<Transform>()) { if (b.name == "Jaw02") jawLow = b; else if (b.name == "UpperMouth02") jawUp = b; else if (b.name == "Head") headBone = b; }
            // Gives a point local to FR. It prefers the midpoint between the two jaw bones, then
            // the head bone, then a fixed offset from the dragon, and finally a fixed point when
            // there is no dragon.
            Func<Vector3> snout = () => jawLow != null && jawUp != null ? FR.InverseTransformPoint((jawLow.position + jawUp.position) * 0.5f)
                : headBone != null ? FR.InverseTransformPoint(headBone.position) : dragonGo != null ? dragonGo.transform.localPosition + new Vector3(0, 3f, -2.4f) : new Vector3(0, 2.6f, 7.6f);
            // The chain, from a post on each side; it snaps as she rises.
            var chain = new FilmDebris { floor = 0.08f };
            foreach (float sx in new float[] { -1, 1 })
            {
                FilmPrim(PrimitiveType.Cylinder, new Vector3(sx * 6, 0.4f, 6.5f), new Vector3(0.4f, 0.4f, 0.4f), gate);
                for (int k = 0; k < 14; k++)
                {
                    // Fourteen links per side run from the post to near the dragon's neck.
                    // Dividing by 13 puts the first and last links exactly on the end points, and
                    // the sine term sags the middle by up to 0.5.
                    chain.t.Add(FilmPrim(PrimitiveType.Sphere, Vector3.Lerp(new Vector3(sx * 6, 0.8f, 6.5f), new Vector3(sx * 1.1f, 1.0f, 9), k / 13f) + Vector3.down * Mathf.Sin(k / 13f * Mathf.PI) * 0.5f, Vector3.one * 0.22f, gate).transform);
                    chain.v.Add(Vector3.zero);
                }
            }
            var heroes = FilmParty(new Vector3(0, 0, -2.5f), 0, 1.1f);
            FilmNote("Beneath Lansk they keep an old dragon on a chain. It lies as if dead: its fire has gone out, and its teeth have been pulled.");
            yield return FilmDolly(7, new Vector3(-12, 7, -8), new Vector3(0, 1.6f, 9), new Vector3(-4.5f, 1.8f, 0.5f), new Vector3(0, 1.4f, 8.5f), 58, 50);
            FilmNote(null);
            // The middle party member anchors both the healing beams and the gem's landing spot.
            // With no party, the world origin is used.
            Vector3 lp = heroes.Count > 0 ? heroes[heroes.Count / 2].transform.localPosition : Vector3.zero;
            FilmCam(new Vector3(4f, 1.7f, -4.6f), new Vector3(0, 1.6f, 8), 52, true);
            yield return FilmSay(null, FilmHeroName() + " lays a healing spell on the old dragon.");
            Sfx.Play("heal", 0.9f, 0.8f);
            FilmSound("MAGIC_SPELL_Slow_In_Muffled_Boom_mono", 0.6f, 1.1f);
            Light warm = FilmLight(new Vector3(0, 3.5f, 8), new Color(0.6f, 1, 0.6f), 18, 0, false);
            var beam = FilmMotes(new Vector3(0, 1.6f, 9.5f), new Color(0.6f, 1, 0.65f), 0, 3.2f, 1.2f, 0.12f, 1.8f, -0.06f);
            var em = beam.emission;
            // Three beams and heal effects fire half a second apart, spread across the dragon's
            // body.
            for (int i = 0; i < 3; i++) { FilmBeam(lp + Vector3.up * 1.4f, new Vector3(-1.5f + i * 1.5f, 1.2f + i % 2 * 0.6f, 9), new Color(0.6f, 1, 0.6f), 0.14f, 1.4f); FilmFx("Prefabs/Interactive/Healing/HealOnce", new Vector3(-2 + i * 2, 0.6f + i * 0.4f, 9), 2.2f, 4f); yield return FilmWait(0.5f); }
            yield return FilmRun(3.2f, k =>
            {
                warm.intensity = 3f * Ease(k); em.rateOverTime = 160f * k;
                // Fades the sickly tint from 0.85 down to 0, so the original colors are back by
                // the end of the run.
                sick.Invoke(0.85f * (1 - Ease(k)));
                filmPos = Vector3.Lerp(new Vector3(4f, 1.7f, -4.6f), new Vector3(2.6f, 1.5f, -1f), Ease(k));
            });
            FilmNote("It gets its feet under it. The chain goes first.");
            FilmSound("ANIMAL_Dragon_Growl_03_mono", 0.8f, 0.8f);
            // The flag is captured by the following lambda so the chain breaks only once.
            FilmCam(new Vector3(-3.4f, 1.2f, 0), new Vector3(0, 2.2f, 9), 60, true); bool snapped = false;
            yield return FilmRun(3.2f, k =>
            {
                float e = Ease(k);
                // The death clip plays backward, from its last frame to 0, while the root lifts
                // from yLie to yStand. Together they look like the dragon getting up.
                if (dfm != null && cDie != null) dfm.Seek(Mathf.Max(0, (cDie.length - 0.02f) * (1 - e)));
                if (dragonGo != null) dragonGo.transform.localPosition = new Vector3(0, Mathf.Lerp(yLie, yStand, e), 10);
                // Past 55% of the run, every link is thrown with a random velocity: ±4 sideways, 2
                // to 7 up and 0 to 5 toward -z. The unseeded generator makes the break look
                // different on each run.
                if (!snapped && k > 0.55f)
                {
                    snapped = true; for (int i = 0; i < chain.t.Count; i++) chain.v[i] = new Vector3(UnityEngine.Random.Range(-4f, 4f), UnityEngine.Random.Range(2f, 7f), UnityEngine.Random.Range(-5f, 0)); Sfx.Play("armorhit", 0.9f, 0.5f);
                    filmShake = 0.1f;
                }
                // Unscaled time keeps the links moving even if Time.timeScale changes.
                if (snapped) chain.Step(Time.unscaledDeltaTime);
                filmLook = Vector3.Lerp(new Vector3(0, 2.2f, 9), new Vector3(0, 3.6f, 9), e);
                // The light warms from green to orange while the motes die away to nothing.
                warm.color = Color.Lerp(new Color(0.6f, 1, 0.6f), new Color(1f, 0.7f, 0.35f), k);
                em.rateOverTime = 160f * (1 - k);
            });
            // awake
            if (dfm != null) { dfm.enabled = true; if (cStand != null) dfm.PlayClip(cStand, true); }
            FilmSound("MONSTER_Roar_01_mono", 0.6f, 0.7f);
            filmShake = 0.1f;
            // This run only keeps the loose links falling while the roar plays.
            yield return FilmRun(1.6f, k => { chain.Step(Time.unscaledDeltaTime); });
            FilmNote("Then it coughs, once: smoke, a lick of flame, and something bright comes up with it.");
            if (dfm != null && cCough != null) dfm.PlayClip(cCough, false, 0.35f, 0.7f);
            FilmCam(new Vector3(2.8f, 1.5f, 1.2f), new Vector3(0, 3, 8), 50, true);
            // Each frame the look point moves 8% of the way toward the live snout, so the camera
            // tracks the cough smoothly.
            yield return FilmRun(1.5f, k => { chain.Step(Time.unscaledDeltaTime); filmLook = Vector3.Lerp(filmLook, snout(), 0.08f); });
            // The snout position is frozen at the moment of the cough and used as the gem's start.
            Vector3 m0 = snout();
            FilmFx("Prefabs/Combat/Explosions/MagicSoftExplosion/MagicSoftExplosionFire", m0, 1.1f, 4f);
            Sfx.Play("fire", 0.9f, 0.8f);
            filmWhite = 0.2f;
            FilmSound("MONSTER_Breath_03_Slow_mono", 0.8f, 1.3f);
            GameObject gem = FilmPrim(PrimitiveType.Sphere, m0, new Vector3(0.16f, 0.2f, 0.16f), FilmGlow(new Color(1f, 0.2f, 0.45f), 1.1f));
            FilmLight(Vector3.zero, new Color(1f, 0.3f, 0.5f), 8f, 1.8f, false).transform.SetParent(gem.transform, false);
            // The halo is parented to the gem so it follows the gem, and FilmFaceCam is given the
            // camera to face.
            GameObject dt = FilmHalo(Vector3.zero, new Vector2(3f, 3f), new Color(1f, 0.3f, 0.5f, 0.35f), Vector3.zero); dt.transform.SetParent(gem.transform, false); dt.transform.localPosition = Vector3.zero; dt.AddComponent<FilmFaceCam>().cam = cam;
            Sfx.Play("sun", 0.7f, 0.6f);
            Vector3 gemTo = lp + new Vector3(0.1f, 1.5f, 0.6f);
            yield return FilmRun(5f, k =>
            {
                // For the first 22% of the run the gem only grows (s goes 0 to 1). Over the
                // remaining 78% it travels (e goes 0 to 1). Example: k = 0.61 gives e = Ease(0.5).
                float s = Mathf.Clamp01(k / 0.22f), e = Ease(Mathf.Clamp01((k - 0.22f) / 0.78f));
                Vector3 de = Vector3.Lerp(m0, snout(), 1f - e); // live: her snout moves with the clip
                // The gem starts on the moving snout and blends to the frozen point, while heading
                // to gemTo above the middle hero. It arcs up to 0.8 higher at the midpoint of its
                // flight.
                gem.transform.localPosition = Vector3.Lerp(de, gemTo, e) + Vector3.up * Mathf.Sin(e * Mathf.PI) * 0.8f;
                gem.transform.localScale = new Vector3(0.16f, 0.2f, 0.16f) * Mathf.Lerp(0.4f, 1f, s);
                filmLook = Vector3.Lerp(filmLook, gem.transform.localPosition, 0.2f);
            }); FilmNote(null);
            if (dfm != null && cStand != null) dfm.PlayClip(cStand, true);
            Sfx.Play("found", 0.9f, 1f);
            yield return FilmSay(null, "It has nothing left to give but this: a Dragon Gem, warm as a heartbeat. Dragons do not forget who was kind to them.");
            // She takes off: a rise, then a long wheel up out of the vault
            if (dfm != null && cUp != null) dfm.PlayClip(cUp, false);
            FilmSound("ANIMAL_Dragon_Growl_03_mono", 0.8f, 1.1f);
            Sfx.Play("whoosh", 0.9f, 0.4f);
            FilmCam(new Vector3(-9f, 1.4f, -4f), new Vector3(0, 4f, 9), 64, true);
            yield return FilmRun(1.5f, k =>
            {
                // Height grows with k², so she lifts slowly and then faster, up to 2.2 above
                // standing.
                if (dragonGo != null) dragonGo.transform.localPosition = new Vector3(0, yStand + 2.2f * k * k, 10);
                filmShake = 0.03f;
            });
            if (dfm != null && cFlying != null) dfm.PlayClip(cFlying, true);
            yield return FilmRun(7f, k =>
            {
                if (dragonGo != null)
                {
                    // The angle starts at π and makes 2.25 turns. The radius widens to 3.2 over
                    // the first quarter, then shrinks to 45% by the end. Height adds 21 * k^1.6:
                    // at k = 0.25 the radius is about 2.76 and the height about yStand + 4.48.
                    float a = Mathf.PI + k * Mathf.PI * 2 * 2.25f, R = Mathf.Lerp(0f, 3.2f, Mathf.Clamp01(k * 4f)) * Mathf.Lerp(1f, 0.45f, k), rise = yStand + 2.2f + 21 * Mathf.Pow(k, 1.6f);
                    // At k = 0 the radius is zero and the extra z is 1, so she starts at z = 10,
                    // exactly where the takeoff left her. That extra offset fades out over the
                    // first quarter.
                    dragonGo.transform.localPosition = new Vector3(Mathf.Sin(a) * R, rise, 9 + Mathf.Cos(a) * R + (1 - Mathf.Clamp01(k * 4f)) * 1.0f);
                    // (cos a, -sin a) is the derivative of the circle (sin a, cos a), so this yaw
                    // points her along her direction of travel.
                    float head = Mathf.Atan2(Mathf.Cos(a), -Mathf.Sin(a)) * Mathf.Rad2Deg;
                    // The nose pitches up from 28° to 58° over the flight, with a fixed 22° bank.
                    Quaternion tgt = Quaternion.Euler(-28f - 30f * k, head, 0f) * Quaternion.Euler(0, 0, 22f);
                    // Blending by 5 × frame time each frame eases her into each new heading
                    // instead of snapping to it.
                    dragonGo.transform.localRotation = Quaternion.Slerp(dragonGo.transform.localRotation, tgt, Mathf.Clamp01(Time.unscaledDeltaTime * 5f));
                    filmLook = Vector3.Lerp(filmLook, dragonGo.transform.localPosition + Vector3.up * 2f, 0.12f);
                }
                // About seven whooshes play over the flight, each one higher in pitch than the
                // last.
                if (Mathf.Repeat(k * 7f, 1f) < 0.03f) Sfx.Play("whoosh", 0.5f, 0.5f + k * 0.3f);
                skyLight.intensity = 1.6f + 2f * k;
            });
            // Once the flight ends she is hidden, leaving the vault empty for the closing line.
            if (dragonGo != null) dragonGo.SetActive(false);
            yield return FilmSay(null, "Then it is gone, up through the roof and into a sky it had forgotten. The vault is only a vault.");
            FilmEnd();
        }
    }
}
