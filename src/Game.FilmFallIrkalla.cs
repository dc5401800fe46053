/*
 * Two coroutine cutscenes of the Game partial class, each staging a scene in the same pattern: set
 * fog, ambient light and background colour, build materials and geometry under FR, place lights,
 * actors and props, then yield a chain of FilmRun, FilmWait, FilmSay and FilmDolly steps that move
 * the camera and objects. FilmFall drops the party from a room at height 90 down a crystal shaft
 * to a cavern floor, then pans to a portal. FilmIrkalla frees a chained figure on an island in an
 * ash sea with a key, then she hands over a vial and walks away. Each film opens with FilmBegin
 * and closes with FilmEnd, with every step in between sequenced by yield.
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
        /// Scene timing adds up to about 20.5 seconds of FilmRun and FilmWait before the closing
        /// FilmSay: 4 s of slow approach, 7.5 s of fall, 2.2 s of wait, and 7 s of pan.
        /// </summary>
        IEnumerator FilmFall()
        {
            FilmBegin("fall", true, 0, false);
            // One dark colour serves as both fog and camera background, so the distant geometry
            // fades into the backdrop with no visible seam.
            var red = new Color(0.03f, 0.015f, 0.05f);
            RenderSettings.ambientLight = new Color(0.2f, 0.15f, 0.28f);
            RenderSettings.fogColor = red;
            RenderSettings.fogDensity = 0.012f;
            cam.backgroundColor = red;
            var rock = FilmRock(new Color(0.42f, 0.36f, 0.5f), 7, 9f);
            var floor = FilmRock(new Color(0.3f, 0.27f, 0.38f), 3, 10f);
            floor.SetFloat("_Glossiness", 0.55f);
            var steps = FilmStone(new Color(0.6f, 0.5f, 0.45f), 5, 3f, 3f);
            var gem = FilmGlow(new Color(0.65f, 0.35f, 1f), 1.6f);
            var ember = FilmGlow(new Color(0.8f, 0.25f, 0.1f), 0.7f);

            PitObj("Shaft", FR, PitCone(9f, 6f, 16f, 90f,
                18, false, true, 6f), rock);
            PitObj("Cavern floor", FR, FilmDisc(70f, 0f, 30, 6f), floor);
            PitObj("Cavern wall", FR, PitCone(62f, 30f, 0f, 26f, 22,
                    false, true, 10f), rock);
            // The fixed seed makes the random crystal layout the same on every play. The later
            // shard scatter at 127 uses UnityEngine.Random, so that part varies between runs.
            var g = new System.Random(97);
            for (int i = 0; i < 40; i++)
            {
                float a = (float)g.NextDouble() * Mathf.PI * 2f;
                // Crystals land between 6 and 56 units from the centre. The height h ranges from
                // 0.8 to 4.2, so the base radius 0.25 + h * 0.12 runs from about 0.35 to 0.75, and
                // taller crystals come out thicker.
                float r = 6f + (float)g.NextDouble() * 50f;
                float h = 0.8f + (float)g.NextDouble() * 3.4f;
                var cr = PitObj("Crystal", FR, PitCone(
                    0.25f + h * 0.12f, 0.03f, 0f, h, 5, false, false, 1f), gem);
                cr.transform.localPosition = new Vector3(
                    Mathf.Sin(a) * r, 0f, Mathf.Cos(a) * r);
                // Each crystal gets a random yaw and up to 15 degrees of tilt either way on X and
                // Z.
                cr.transform.localRotation = Quaternion.Euler(
                    (float)g.NextDouble() * 30f - 15f,
                    (float)g.NextDouble() * 360f,
                    (float)g.NextDouble() * 30f - 15f);
                // Only every sixth crystal (i = 0, 6, …, 36) gets a light, which gives 7 lights in
                // total and keeps the count low.
                if (i % 6 == 0)
                    FilmLight(cr.transform.localPosition + Vector3.up * 1.5f,
                        new Color(0.6f, 0.35f, 1f), 14f, 1.4f, true);
            }
            for (int i = 0; i < 14; i++)
            {
                float a = i / 14f * Mathf.PI * 2f + 0.2f;
                // Cycling i % 4 places the 14 stalagmites on four rings of radius 20, 29, 38 and
                // 47. The i % 3 and i % 5 terms vary their width and height independently.
                float r = 20f + (i % 4) * 9f;
                PitObj("Stalagmite", FR, PitCone(1.4f + (i % 3) * 0.6f, 0.2f, -0.5f,
                    4f + (i % 5) * 2.2f, 6, false, false, 2f), rock)
                    .transform.localPosition = new Vector3(
                    Mathf.Sin(a) * r, 0f, Mathf.Cos(a) * r);
            }
            for (int i = 0; i < 16; i++)
            {
                float a = i / 16f * Mathf.PI * 2f;
                // The 16 shaft crystals spiral up from y = 22 to y = 82 on a radius of 6.6. The
                // Euler tilt built from -cos(a) and sin(a) leans each one by 70 degrees according
                // to its angle around the shaft.
                float y = 22f + i * 4f;
                var cr = PitObj("Shaft crystal", FR, PitCone(
                    0.5f, 0.04f, 0f, 2.6f, 5, false, false, 1f), gem);
                cr.transform.localPosition = new Vector3(
                    Mathf.Sin(a) * 6.6f, y, Mathf.Cos(a) * 6.6f);
                cr.transform.localRotation = Quaternion.Euler(
                    Mathf.Cos(a) * -70f, 0f, Mathf.Sin(a) * 70f);
                // Lights sit at i = 0, 3, 6, 9, 12 and 15, on a radius of 4, which places them
                // inside the crystal ring.
                if (i % 3 == 0)
                    FilmLight(new Vector3(
                            Mathf.Sin(a) * 4f, y, Mathf.Cos(a) * 4f),
                        new Color(0.6f, 0.35f, 1f), 12f, 1.3f, false);
            }
            // Two rings make up the room floor at height 90. The second ring is flipped 180
            // degrees about X, which makes its geometry face the other way from the first.
            PitObj("Room floor", FR, PitRing(3.2f, 12f, 90f, 28), steps)
                .transform.localRotation = Quaternion.identity;
            var up = PitObj("Room floor up", FR, PitRing(3.2f, 12f, 0f, 28), steps);
            up.transform.localPosition = new Vector3(0f, 90f, 0f);
            up.transform.localRotation = Quaternion.Euler(180f, 0f, 0f);
            // A shard is added to t and an entry to v for each piece, keeping the two lists the
            // same length. The loop at 127 relies on this because it indexes v by t's count.
            var pieces = new FilmDebris { floor = -200f };
            for (int i = 0; i < 10; i++)
            {
                float a = i / 10f * Mathf.PI * 2f;
                // Ten ember boxes sit at radius 1.9, just under the room floor at y = 89.9,
                // forming the glowing heart the party stands on. Each one is yawed by its own
                // angle a, so it points outward from the centre.
                var sh = FilmBox(new Vector3(Mathf.Sin(a) * 1.9f, 89.9f,
                        Mathf.Cos(a) * 1.9f), new Vector3(1.25f, 0.2f, 2.5f),
                    ember, null);
                sh.transform.localRotation = Quaternion.Euler(0f, a * Mathf.Rad2Deg, 0f);
                pieces.t.Add(sh.transform);
                pieces.v.Add(Vector3.zero);
            }
            FilmLight(new Vector3(0f, 91.5f, 0f), new Color(1f, 0.35f, 0.15f),
                14f, 2.6f, true);
            // Resources.Load returns null when the prefab is absent. In that case portal stays
            // null and both the placement here and the pulse at 184 are skipped, leaving only the
            // stone frame and the light.
            var pf = Resources.Load<GameObject>(
                "ETFX/Prefabs/Interactive/Portals/VortexPortal/VortexPortalPurple");
            GameObject portal = null;
            if (pf != null)
            {
                portal = Instantiate(pf, FR);
                portal.transform.localPosition = new Vector3(0f, 3.4f, 46.9f);
                // The 90-degree yaw is composed with the prefab's own rotation, so any orientation
                // authored in the prefab is kept.
                portal.transform.localRotation = Quaternion.Euler(0f, 90f, 0f)
                    * pf.transform.localRotation;
                portal.transform.localScale = Vector3.one * 3.2f;
            }
            // Two pillars at x = ±4.2 and a lintel at y = 7.6 frame the portal at z = 47.
            FilmBox(new Vector3(-4.2f, 3.5f, 47f), new Vector3(1.4f, 7f, 1.4f), rock,
                null);
            FilmBox(new Vector3(4.2f, 3.5f, 47f), new Vector3(1.4f, 7f, 1.4f), rock,
                null);
            FilmBox(new Vector3(0f, 7.6f, 47f), new Vector3(10f, 1.4f, 1.6f), rock,
                null);
            FilmLight(new Vector3(0f, 3.5f, 43f), new Color(0.7f, 0.3f, 1f),
                30f, 3f, true);
            // FilmParty is placed at y = 90, level with the room floor, and at this point the
            // heroes are standing on the ember shards.
            var heroes = FilmParty(new Vector3(0f, 90f, -0.2f), 0f, 0.55f);
            FilmNote("Deep in Nisir, a room with a red glow at its heart. The floor " +
                "there is not a floor.", null);
            FilmCam(new Vector3(6f, 93.4f, -7f), new Vector3(0f, 90.8f, 0f),
                55f, true);
            // The first four seconds creep the camera toward the room while filmShake grows from 0
            // to 0.02, building tension before the collapse.
            yield return FilmRun(4f, k =>
            {
                filmPos = Vector3.Lerp(
                    new Vector3(6f, 93.4f, -7f), new Vector3(3.6f, 92.4f, -4.6f),
                    Ease(k));
                filmShake = 0.02f * k;
            });
            FilmNote(null, null);
            FilmSound("DESTRUCTION_Rocks_01_mono", 1f, 0.9f, false);
            FilmSound("EXPLOSION_Medium_Impact_Rumble_Tail_mono", 0.7f, 1f, false);
            filmShake = 0.22f;
            filmWhite = 0.3f;
            // The shards get random values here, which is the moment the floor breaks apart. From
            // this point the fall run advances them with pieces.Step.
            for (int i = 0; i < pieces.t.Count; i++)
                pieces.v[i] = new Vector3(
                    UnityEngine.Random.Range(-1.5f, 1.5f),
                    UnityEngine.Random.Range(-1f, 2f),
                    UnityEngine.Random.Range(-1.5f, 1.5f));
            var wind = FilmSound(
                "WIND_Storm_Blowing_Howling_03_loop_mono", 0.7f, 1.5f, true);
            float fallT = 0f;
            yield return FilmRun(7.5f, k =>
            {
                // Time.unscaledDeltaTime drives fallT and the shard step, so the motion does not
                // depend on Time.timeScale.
                float dt = Time.unscaledDeltaTime;
                fallT += dt;
                pieces.Step(dt);
                // The height falls along a curve for the first 80% of the run and then eases onto
                // the floor. At k = 0.4 the pow term is 0.5^1.5 ≈ 0.354, which gives 90 − 81 ×
                // 0.354 ≈ 61.4. At k = 0.8 the height reaches 9, and the eased tail brings it to 0
                // at k = 1.
                float lift = k < 0.8f
                    ? Mathf.Lerp(90f, 9f, Mathf.Pow(k / 0.8f, 1.5f))
                    : Mathf.Lerp(9f, 0f, Ease((k - 0.8f) / 0.2f));
                for (int i = 0; i < heroes.Count; i++)
                {
                    if (heroes[i] == null) continue;
                    var p = heroes[i].transform.localPosition;
                    // Each later hero trails 0.5 units lower than the one before, and this spread
                    // shrinks to zero as k nears 1, so all land together. Mathf.Max keeps every
                    // hero from going below the floor.
                    p.y = Mathf.Max(0f, lift - i * 0.5f * (1f - k));
                    heroes[i].transform.localPosition = p;
                    // The tumble angles are scaled by (1 − k), so the spinning dies out by the
                    // time the party lands.
                    heroes[i].transform.localRotation = Quaternion.Euler(
                        Mathf.Sin(fallT * 2.1f + i) * 40f * (1f - k),
                        i * 60f + fallT * 50f * (1f - k),
                        Mathf.Cos(fallT * 1.7f + i * 2f) * 40f * (1f - k));
                }
                // The camera rides 3.5 units above the falling height at the start. By k = 1 it
                // has settled to y = 1.0, and it always looks at the party 0.6 units above the
                // current height.
                filmPos = new Vector3(
                    3.2f, lift + 3.5f - 2.5f * k, -3.4f);
                filmLook = new Vector3(0f, lift + 0.6f, 0f);
                filmEase = 9f;
                filmShake = 0.03f * (1f - k);
                // The wind fades from 0.7 to 0.2 of the product of the two volume settings.
                // Mathf.Clamp01 keeps the result within the AudioSource range.
                if (wind != null)
                    wind.volume = Mathf.Clamp01(
                        (0.7f - 0.5f * k) * Sfx.Volume * Sfx.Master);
            });
            // filmEase drops back from the 9 used during the fall to 2.2, so the camera follows
            // less tightly again after the landing.
            filmEase = 2.2f;
            Sfx.Play("whoosh", 0.8f, 0.5f);
            filmShake = 0.08f;
            FilmFx("Prefabs/Combat/Magic/Buff/MagicBuffBlue", new Vector3(0f, 0.2f, 0f),
                2f, 4f);
            // The fall loop leaves heroes mid-tumble, so their rotations are reset to upright here
            // once they have landed.
            foreach (var h in heroes)
                if (h != null) h.transform.localRotation = Quaternion.Euler(0f, 0f, 0f);
            FilmNote("Something catches you at the last: the mountain's own breath, " +
                "cold and violet.", null);
            yield return FilmWait(2.2f);
            FilmNote(null, null);

            FilmCam(new Vector3(-7f, 2.2f, -10f), new Vector3(0f, 4f, 30f),
                60f, true);
            yield return FilmRun(7f, k =>
            {
                float e = Ease(k);
                filmPos = Vector3.Lerp(new Vector3(-7f, 2.2f, -10f),
                    new Vector3(-2f, 5.5f, 6f), e);
                filmLook = Vector3.Lerp(new Vector3(0f, 1.5f, 0f),
                    new Vector3(0f, 3.4f, 46f), e);
                // The portal's scale swings 0.25 around 3.2 as sin(k × 20). Over the run that is
                // 20 radians, or roughly three pulses.
                if (portal != null)
                    portal.transform.localScale = Vector3.one *
                        (3.2f + 0.25f * Mathf.Sin(k * 20f));
            });
            yield return FilmSay(null, "Namtar's mountain is hollow. Far off in the " +
                "dark something turns and burns: a door that is not a door, and " +
                "the only way on.");
            FilmEnd();
        }

        IEnumerator FilmIrkalla()
        {
            // FilmIrkalla stages the freeing of a chained figure on a small isle surrounded by a
            // wide ash plane.
            FilmBegin(IrkallaStageId, true, 0, false);
            var ash = new Color(0.07f, 0.045f, 0.05f);
            RenderSettings.ambientLight = new Color(0.22f, 0.17f, 0.19f);
            RenderSettings.fogColor = ash;
            RenderSettings.fogDensity = 0.013f;
            cam.backgroundColor = ash;
            var rock = FilmRock(new Color(0.17f, 0.16f, 0.18f), 4, 6f);
            var iron = FilmStone(new Color(0.32f, 0.31f, 0.35f), 11, 1.5f, 2f);
            var steel = FilmMat(new Color(0.14f, 0.14f, 0.15f), 0.5f, 0.6f);
            // The ash sea uses a plain Standard material. Its texture tiles 60 times across a disc
            // of radius 420, which keeps the grain fine at that size.
            var sea = new Material(Shader.Find("Standard")) {
                mainTexture = PitRockTex(15), color = new Color(0.2f, 0.18f, 0.19f)};
            sea.mainTextureScale = new Vector2(60f, 60f);
            sea.SetFloat("_Glossiness", 0.75f);
            PitObj("Ash sea", FR, FilmDisc(420f, -0.9f, 40, 0f), sea);
            PitObj("Isle", FR, FilmDisc(11f, 0f, 30, 4f), rock);
            PitObj("Isle side", FR, PitCone(13f, 11f, -1.2f, 0f, 30, false,
                false, 4f), rock);
            // A fixed seed again keeps the layout repeatable. Twenty crags are scattered between
            // 34 and 154 units out, each 20 to 70 units tall, and set at the sea level of −0.9.
            var g = new System.Random(106);
            for (int i = 0; i < 20; i++)
            {
                float a = (float)g.NextDouble() * Mathf.PI * 2f;
                float r = 34f + (float)g.NextDouble() * 120f;
                PitObj("Far crag", FR, PitCone(7f + (float)g.NextDouble() * 9f,
                    2f + (float)g.NextDouble() * 3f, -2f,
                    20f + (float)g.NextDouble() * 50f, 6, false, false, 3f), rock)
                    .transform.localPosition = new Vector3(
                    Mathf.Sin(a) * r, -0.9f, Mathf.Cos(a) * r);
            }
            // Twelve emitters sit around the isle on rings of radius 15, 22 and 29, cycling by i %
            // 3.
            for (int i = 0; i < 12; i++)
            {
                float a = i / 12f * Mathf.PI * 2f + 0.3f;
                float r = 15f + (i % 3) * 7f;
                PitEmitter(FR, new Vector3(Mathf.Sin(a) * r, -0.8f, Mathf.Cos(a) * r),
                    2.5f, 9f, new Vector2(3f, 6f), new Vector2(5f, 9f), 1.1f,
                    PitGrad(
                        new Color(0.7f, 0.7f, 0.75f), new Color(0.5f, 0.5f, 0.55f),
                        new Color(0.3f, 0.3f, 0.33f), 0.3f), -0.01f, true);
            }
            // Two distant orange lights with a range of 120 are placed far out across the sea.
            foreach (var fl in new Vector3[] {
                new Vector3(-70f, 2f, 90f), new Vector3(90f, 2f, 60f) })
                FilmLight(fl, new Color(1f, 0.3f, 0.12f), 120f, 1.6f, true);
            FilmLight(new Vector3(0f, 6f, 0f), new Color(0.55f, 0.5f, 0.7f),
                24f, 1.3f, false);
            FilmBox(new Vector3(0f, 0.15f, 5f), new Vector3(7f, 0.3f, 4f),
                iron, null);
            // The chain list is filled side by side. Links 0 to 11 come from side −1 and links 12
            // to 23 from side +1, which is why the impulse at 317 tests i < 12.
            var chain = new FilmDebris { floor = 0.36f };
            foreach (float side in new[] { -1f, 1f })
            {
                var fs = new Vector3(side * 2.6f, 0f, 5.4f);
                FilmBox(fs + Vector3.up * 1.6f, new Vector3(0.5f, 3.2f, 0.5f),
                    iron, null);
                FilmBox(fs + Vector3.up * 3.3f, new Vector3(0.7f, 0.2f, 0.7f),
                    steel, null);
                var top = fs + new Vector3(0f, 2.9f, -0.2f);
                // Each chain runs from near its post top to a point beside the actor at x = ±0.45.
                var bot = new Vector3(Mathf.Sign(side) * 0.45f, 1.55f, 4.9f);
                for (int i = 0; i < 12; i++)
                {
                    // Links are spaced evenly by i / 11 and sag by sin(π × i / 11) × 0.5. The ends
                    // have no sag, and the middle links at i = 5 and 6 drop about 0.49.
                    var link = FilmPrim(PrimitiveType.Sphere,
                        Vector3.Lerp(top, bot, i / 11f) + Vector3.down *
                        Mathf.Sin(i / 11f * Mathf.PI) * 0.5f,
                        new Vector3(0.13f, 0.13f, 0.13f), steel, null);
                    chain.t.Add(link.transform);
                    chain.v.Add(Vector3.zero);
                }
            }
            FilmActor("Irkalla", "NPC_Character_female_03",
                new Vector3(0f, 0.3f, 5f), 180f, 1.82f);
            // TryGetValue leaves irk null if the actor was not registered. iact then becomes null
            // too, and every later use of irk and iact is guarded.
            hallCast.TryGetValue("Irkalla", out var irk);
            var ifm = FilmModel("Irkalla");
            var iact = irk != null
                ? irk.GetComponentInChildren<NpcHands>() : null;
            if (iact != null)
            {
                // The NpcHands flags set her starting pose: bound, fully sad, not smiling.
                iact.bound = 1f;
                iact.sad = 1f;
                iact.smile = 0f;
            }
            var irkLight = FilmLight(new Vector3(0f, 2.6f, 3.6f),
                new Color(1f, 0.75f, 0.6f), 8f, 1.2f, false);
            // The party stands 6.2 units in front of Irkalla's z of 5, facing her.
            var heroes = FilmParty(new Vector3(0f, 0f, 5f - 6.2f), 0f, 1f);
            FilmSound("MONSTER_Breath_03_Slow_mono", 0.3f, 0.5f, true);
            FilmNote("Irkalla, who was Nergal's once, chained on the Isle of " +
                "Woe for longer than the living can count.", null);
            yield return FilmDolly(6f,
                new Vector3(-10f, 5f, -10f), new Vector3(0f, 1.6f, 5f),
                new Vector3(-2.6f, 1.8f, 0.6f), new Vector3(0f, 1.7f, 5f), 55f, 46f);
            FilmNote(null, null);
            // lp is the middle hero's position (heroes[Count / 2]). The key and the vial travel
            // from and to it, and it falls back to the origin when the party is empty.
            var lp = heroes.Count > 0
                ? heroes[heroes.Count / 2].transform.localPosition : Vector3.zero;
            // The key is an empty parent with a ring, a shaft, a bit and a light attached. Scaling
            // the parent by 0.6 shrinks all the parts together, and hiding it at 316 hides them
            // all at once.
            var key = new GameObject("Silver Key").transform;
            key.SetParent(FR, false);
            var silver = FilmGlow(new Color(0.85f, 0.9f, 1f), 0.35f);
            key.localScale = Vector3.one * 0.6f;
            FilmPrim(PrimitiveType.Cylinder, Vector3.zero,
                new Vector3(0.14f, 0.015f, 0.14f), silver, key)
                .transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            FilmBox(new Vector3(0f, -0.2f, 0f), new Vector3(0.035f, 0.3f,
                0.035f), silver, key);
            FilmBox(new Vector3(0.05f, -0.32f, 0f),
                new Vector3(0.09f, 0.04f, 0.03f), silver, key);
            FilmLight(Vector3.zero, new Color(0.8f, 0.88f, 1f),
                5f, 0.9f, false).transform.SetParent(key, false);
            FilmCam(new Vector3(1.9f, 1.6f, 1.2f), new Vector3(0.2f, 1.5f, 4.6f),
                42f, true);
            yield return FilmSay(null, FilmHeroName() + " holds out the Silver Key, the boon " +
                "of the lord of the dead.");
            yield return FilmRun(3f, k =>
            {
                float e = Ease(k);
                // The key flies from beside the hero to the lower end of the right chain at about
                // (0.45, 1.55, 4.9). The sin(kπ) term adds an arc peaking 0.5 higher at
                // mid-flight, while the key spins through 500 degrees of yaw.
                key.localPosition = Vector3.Lerp(
                    lp + new Vector3(0.2f, 1.35f, 0.5f),
                    new Vector3(0.45f, 1.55f, 4.85f), e)
                    + Vector3.up * Mathf.Sin(k * Mathf.PI) * 0.5f;
                key.localRotation = Quaternion.Euler(0f, k * 500f, 20f);
            });
            Sfx.Play("found", 0.9f, 0.6f);
            Sfx.Play("armorhit", 1f, 0.5f);
            FilmSound("MAGIC_SPELL_Dark_Pulse_Echo_mono", 0.8f, 1.2f, false);
            filmWhite = 0.5f;
            filmShake = 0.1f;
            key.gameObject.SetActive(false);
            // Each link gets a random value plus a bias of −2 on X for the left chain and +2 for
            // the right, so the two halves burst apart in opposite directions.
            for (int i = 0; i < chain.t.Count; i++)
                chain.v[i] = new Vector3(
                    UnityEngine.Random.Range(-3f, 3f) +
                    (i < 12 ? -2f : 2f),
                    UnityEngine.Random.Range(2f, 6f),
                    UnityEngine.Random.Range(-3f, 1f));
            // ShockRing is given filmBase plus the local offset of Irkalla's spot, unlike the
            // FR-local positions used elsewhere in the scene.
            StartCoroutine(ShockRing(filmBase + new Vector3(0f, 0.4f, 5f),
                14f, 1.4f));
            FilmCam(new Vector3(-1.4f, 1.3f, 1.6f), new Vector3(0f, 1.6f, 5f),
                50f, true);
            // The flags are eased in stages, being unbound and less sad here, then smiling at 333,
            // so her expression changes across the two runs.
            if (iact != null) { iact.bound = 0f; iact.sad = 0.35f; }
            yield return FilmRun(2.4f, k =>
            {
                // The chain links keep stepping through both runs, 4 seconds in all, while her
                // light brightens from 1.2 to 3.2.
                chain.Step(Time.unscaledDeltaTime);
                irkLight.intensity = 1.2f + 2f * k;
            });
            if (iact != null) { iact.sad = 0f; iact.smile = 0.9f; }
            yield return FilmRun(1.6f, k =>
            {
                chain.Step(Time.unscaledDeltaTime);
                // She steps 1.1 units toward the party. SetWalking turns off once k reaches 0.9,
                // so the walk animation stops just before she arrives.
                if (irk != null)
                    irk.transform.localPosition = Vector3.Lerp(
                        new Vector3(0f, 0.3f, 5f),
                        new Vector3(0f, 0.3f, 5f - 1.1f), Ease(k));
                if (ifm != null) ifm.SetWalking(k < 0.9f);
            });
            FilmCam(new Vector3(0.9f, 1.75f, 1.4f), new Vector3(0f, 1.75f, 3.9f),
                38f, true);
            yield return FilmWait(1.4f);
            if (iact != null) { iact.talk = true; iact.smile = 0.3f; iact.evil = 0.7f; }
            yield return FilmSay("IRKALLA", "\"Free. After an age of his steam and " +
                "his silence: free. Namtar will answer for every hour of it.\"");
            if (iact != null) { iact.talk = false; iact.evil = 0f; iact.smile = 0.6f; }
            // The vial starts in front of Irkalla and arcs 0.3 units up on its way to the middle
            // hero. It is then hidden at 373 once her speech ends.
            var vial = FilmPrim(PrimitiveType.Capsule, new Vector3(0.3f, 1.5f, 3.5f),
                new Vector3(0.05f, 0.08f, 0.05f),
                FilmGlow(new Color(0.3f, 0.7f, 1f), 0.9f), null);
            FilmLight(Vector3.zero, new Color(0.35f, 0.7f, 1f),
                5f, 1.2f, false).transform.SetParent(vial.transform, false);
            Sfx.Play("heal", 0.6f, 1.2f);
            yield return FilmRun(2.6f, k =>
            {
                vial.transform.localPosition = Vector3.Lerp(
                    new Vector3(0.3f, 1.5f, 3.5f), lp + new Vector3(0.1f, 1.4f, 0.5f),
                    Ease(k)) + Vector3.up * Mathf.Sin(k * Mathf.PI) * 0.3f;
            });
            if (iact != null)
                iact.talk = true;
            yield return FilmSay("IRKALLA", "\"Take this. It is the breath of " +
                "the deep: drink it, and the sea will not drown you. Under the " +
                "waves lies a drowned city, and in it the skull of one who loved " +
                "freedom more than life. A smith has been waiting for that skull.\"");
            if (iact != null)
            {
                iact.talk = false;
                iact.smile = 0.35f;
            }
            vial.SetActive(false);
            Sfx.Play("found", 0.7f, 1f);
            FilmCam(new Vector3(6f, 3f, -4f), new Vector3(-4f, 1.4f, 4f),
                55f, true);
            if (ifm != null) ifm.SetWalking(true);
            FilmNote("She walks out over the ash as if it were a road, and does " +
                "not look back.", null);
            // The exit walk is a plain linear Lerp from where the step at 337 left her (z = 3.9)
            // out to (−26, −0.8, 12) on the sea, while she keeps a fixed −72-degree yaw.
            yield return FilmRun(6.5f, k =>
            {
                if (irk != null)
                {
                    irk.transform.localPosition = Vector3.Lerp(
                        new Vector3(0f, 0.3f, 5f - 1.1f),
                        new Vector3(-26f, -0.8f, 12f), k);
                    irk.transform.localRotation = Quaternion.Euler(0f, -72f, 0f);
                }
                filmLook = Vector3.Lerp(new Vector3(-4f, 1.4f, 4f),
                    new Vector3(-20f, 1f, 10f), Ease(k));
                // Her light follows her 2.4 units overhead, or sits at the origin if the actor is
                // missing.
                irkLight.transform.localPosition =
                    (irk != null ? irk.transform.localPosition : Vector3.zero)
                    + Vector3.up * 2.4f;
            });
            FilmNote(null, null);
            FilmEnd();
        }
    }
}
