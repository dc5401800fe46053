/*
 * Stages and plays a short cutscene in which a teacher opens one school of magic to the party,
 * picked by `kind`: 0 is Marrow's cellar, 1 the sun atrium, 2 Utnapishtim's vault and 3 Enkidu's
 * grove. `FilmTeach` runs in three phases. First it builds the room, lights, actors and party
 * under `FR`. Then it runs a dolly and speech, and grows a glowing orb that touches each pupil in
 * turn, starting one `FilmShimmer` coroutine per pupil so their glows overlap. Finally the orb
 * shrinks, pulses, bursts and vanishes before the closing line and `FilmEnd`. `TempleBuild`
 * empties the shared pit, hall and temple collections and makes a fresh root for the Temple of the
 * Sun.
 */
using System.Collections;
using UnityEngine;

namespace DragonWars
{
    public partial class Game
    {
        // The high school. Marrow's cellar (Low Magic), the atrium of the
        // Temple of the Sun (Mystalvision), the grove of the Druids (Enkidu),
        // Utnapishtim's refuge (High Magic).
        private IEnumerator FilmTeach(int kind)
        {
            // The scene name is picked by indexing a four-item array with `kind`, so any value
            // outside 0..3 throws `IndexOutOfRangeException` before anything is built. The third
            // argument is 1 for kinds 1 and 3 and 0 for the other two.
            FilmBegin(new[] { "lowroad", "sunroad", "highroad", "druidroad" }[kind], true, kind == 1 || kind == 3 ? 1 : 0, false);
            // The glow colour tints the orb, its light and halo, the star rings, the beams and the
            // per-pupil shimmer. Kind 2, and any other value that reaches this line, gets the
            // violet last case.
            var glow = kind == 0 ? new Color(1f, 0.78f, 0.4f)
                     : kind == 1 ? new Color(1f, 0.9f, 0.5f)
                     : kind == 3 ? new Color(0.5f, 1f, 0.45f)
                     : new Color(0.7f, 0.5f, 1f);
            // The speaker shown by `FilmSay`; every kind other than 0, 1 and 3 falls through to
            // UTNAPISHTIM.
            string who = kind == 0 ? "MARROW" : kind == 1 ? "MYSTALVISION" : kind == 3 ? "ENKIDU" : "UTNAPISHTIM";
            // `rh` (room height) is read only where walls, roof and ceiling beams are built, which
            // happens for kinds 0 and 2 only.
            float rh = kind == 0 ? 3.8f : 9f;
            // `r` is the room radius. The floor disc is `r + 2` (8.5 in the cellar), and the
            // columns, wall panels and hearth are placed from it.
            float r = kind == 0 ? 6.5f : 10f;
            // Every branch below assigns both materials, which the compiler needs before their use
            // at the floor and wall lines.
            Material floorMt, wallMt;
            if (kind == 0)
            {
                // Marrow's cellar: low, brick, almost black.
                RenderSettings.ambientLight = new Color(0.27f, 0.23f, 0.2f);
                RenderSettings.fogColor = new Color(0.04f, 0.03f, 0.025f);
                RenderSettings.fogDensity = 0.02f;
                // Matching the camera background to the fog colour makes anything beyond the
                // geometry read as fog rather than a different sky colour.
                cam.backgroundColor = RenderSettings.fogColor;
                floorMt = FilmRock(new Color(0.62f, 0.54f, 0.46f), 6, 5f);
                wallMt = new Material(Shader.Find("Standard"))
                    { mainTexture = ProceduralArt.Bricks(new Color(0.36f, 0.3f, 0.26f), 5) };
                wallMt.mainTextureScale = new Vector2(10f, 2f);
            }
            else if (kind == 1)
            {
                // The atrium: open to the sky, cream stone.
                floorMt = new Material(Shader.Find("Standard"))
                    { mainTexture = ProceduralArt.Flagstones(new Color(0.86f, 0.8f, 0.66f), 3) };
                floorMt.mainTextureScale = new Vector2(6f, 6f);
                floorMt.SetFloat("_Glossiness", 0.35f);
                wallMt = FilmStone(new Color(0.95f, 0.9f, 0.78f), 2, 3f, 4f);
            }
            else if (kind == 3)
            {
                // The grove brings its own ground through `FilmGroveSet`, so the floor and wall
                // steps below skip kind 3 and these nulls are never used.
                floorMt = null;
                wallMt = null;
            }
            else
            {
                // High Magic: a tall, dark teaching vault.
                RenderSettings.ambientLight = new Color(0.25f, 0.25f, 0.38f);
                RenderSettings.fogColor = new Color(0.02f, 0.02f, 0.05f);
                RenderSettings.fogDensity = 0.02f;
                cam.backgroundColor = RenderSettings.fogColor;
                floorMt = FilmRock(new Color(0.2f, 0.2f, 0.28f), 14, 4f);
                floorMt.SetFloat("_Glossiness", 0.6f);
                wallMt = new Material(Shader.Find("Standard"))
                    { mainTexture = ProceduralArt.Bricks(new Color(0.24f, 0.24f, 0.33f), 8) };
                wallMt.mainTextureScale = new Vector2(14f, 4f);
            }
            // The floor disc reaches 2 units past the wall radius, so its edge hides under the
            // wall.
            if (kind != 3) PitObj("Floor", FR, FilmDisc(r + 2f, 0f, 40, 4f), floorMt);
            if (kind == 0 || kind == 2)
            {
                // The wall is a cylinder of radius `r` from height 0 to `rh`; only the cellar and
                // the vault get walls and a roof.
                PitObj("Wall", FR, PitCone(r, r, 0f, rh, 40, false, true, 12f), wallMt);
                // The roof disc is lifted to the room height, then flipped 180° about X on the
                // next line so its visible side faces down into the room. That lookup finds the
                // object by the name given here.
                PitObj("Roof", FR, FilmDisc(r + 1f, 0f, 30, 4f), wallMt).transform.localPosition = new Vector3(0, rh, 0);
                FR.Find("Roof").localRotation = Quaternion.Euler(180f, 0f, 0f);
            }

            // These materials are made once and shared by every box that uses them.
            var woodMt = FilmMat(new Color(0.27f, 0.17f, 0.1f), 0.15f);
            var goldMt = FilmMat(new Color(0.85f, 0.66f, 0.22f), 0.6f, 0.7f);
            // The star-ring material starts fully transparent. The first `FilmRun` raises its
            // alpha to 0.85, and only kind 2 builds objects with it here.
            var ringMat = PitSprite(Texture2D.whiteTexture, new Color(glow.r, glow.g, glow.b, 0f), 3020);

            // --- The room's furnishings and light ---
            if (kind == 0)
            {
                // Marrow's cellar: a pantry of barrels and sacks along both walls.
                for (int k = 0; k < 5; k++)
                    FilmBox(new Vector3(-6f + k * 3f, rh - 0.15f, 0f), new Vector3(0.25f, 0.3f, 13f), woodMt);
                // Two walls times three tiers gives six shelves, each holding six jars, for 36
                // jars in all. Jar height cycles 0.14, 0.18, 0.22 with `k % 3`, and every jar gets
                // its own `FilmMat` whose red channel follows `k % 3` and whose blue alternates by
                // tier.
                foreach (float side in new[] { -1f, 1f })
                for (int tier = 0; tier < 3; tier++)
                {
                    FilmBox(new Vector3(side * 5.2f, 0.7f + tier * 0.8f, 2f), new Vector3(0.5f, 0.06f, 4.4f), woodMt);
                    for (int k = 0; k < 6; k++)
                        FilmPrim(PrimitiveType.Cylinder,
                            new Vector3(side * 5.2f, 0.88f + tier * 0.8f, 0.2f + k * 0.7f),
                            new Vector3(0.22f, 0.14f + (k % 3) * 0.04f, 0.22f),
                            FilmMat(new Color(0.3f + 0.1f * (k % 3), 0.35f, 0.25f + 0.1f * (tier % 2)), 0.5f));
                }
                // The mending table, with the candle that runs Marrow's work.
                FilmBox(new Vector3(0, 0.45f, 4.4f), new Vector3(1.6f, 0.1f, 0.8f), woodMt);
                // Legs stand at x = ±0.7 under the 1.6-wide tabletop, each 0.44 tall so it meets
                // the underside at 0.4.
                foreach (float cx in new[] { -0.7f, 0.7f })
                    FilmBox(new Vector3(cx, 0.22f, 4.4f), new Vector3(0.1f, 0.44f, 0.6f), woodMt);
                FilmBox(new Vector3(0, 0.58f, 4.4f), new Vector3(0.07f, 0.16f, 0.07f),
                    FilmMat(new Color(0.9f, 0.86f, 0.7f), 0.1f, 0f));
                // The flame sits at 0.68, just above the candle stub, whose top is at 0.58 + 0.08.
                // The warm light is placed a little above and in front of it.
                HallFlame(FR, new Vector3(0, 0.68f, 4.4f), 0.35f);
                FilmLight(new Vector3(0, 1.4f, 3.6f), glow, 9f, 1.5f, true);
                // The chalk circle on the floor.
                PitObj("Chalk", FR, PitRing(2.9f, 3f, 0.02f, 56), PitSprite(Texture2D.whiteTexture, new Color(0.9f, 0.88f, 0.8f, 0.6f), 3010)).transform.localPosition = new Vector3(0f, 0f, -0.5f);
            }
            else if (kind == 1)
            {
                // The atrium: a ring of columns under the open sky, a sun disc above the altar.
                for (int k = 0; k < 12; k++)
                {
                    // Twelve columns stand 30° apart on a circle of radius `r`. Sine gives x and
                    // cosine gives z, so k = 0 stands at (0, 0, 10) behind the altar.
                    float ang = k / 12f * Mathf.PI * 2f;
                    // Columns are 8.5 tall, which is exactly the height where the lintel starts.
                    FilmColumn(new Vector3(Mathf.Sin(ang) * r, 0f, Mathf.Cos(ang) * r), 8.5f, 0.6f, wallMt);
                }
                // The lintel is a hollow band from 8.5 to 9.4. It has an outer face at `r + 0.8`,
                // an inner face at `r - 0.8` and the flat ring on top closing it, so it straddles
                // the columns at radius `r`.
                PitObj("Lintel", FR, PitCone(r + 0.8f, r + 0.8f, 8.5f, 9.4f, 40, false, false, 10f), wallMt);
                PitObj("Lintel in", FR, PitCone(r - 0.8f, r - 0.8f, 8.5f, 9.4f, 40, false, true, 10f), wallMt);
                PitObj("Lintel top", FR, PitRing(r - 0.8f, r + 0.8f, 9.4f, 40), wallMt);
                // The altar.
                FilmBox(new Vector3(0, 0.3f, 6.2f), new Vector3(5f, 0.6f, 3f), wallMt);
                // The disc is turned -90° about X on the following lines so it stands upright
                // above the altar.
                var disc = PitObj("Sun disc", FR, FilmDisc(1.6f, 0f, 32, 0f), goldMt);
                disc.transform.localPosition = new Vector3(0, 3.6f, 8.6f);
                disc.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
                for (int k = 0; k < 12; k++)
                {
                    // Twelve rays sit on a 2.4 circle around the disc centre in the XY plane. Each
                    // is rolled by `-ang` so its long Y axis points outward. For k = 3, ang = π/2:
                    // the ray sits at (2.4, 3.6, 8.6) and is rolled -90°, so it lies along X.
                    float ang = k / 12f * Mathf.PI * 2f;
                    var ray = FilmBox(new Vector3(Mathf.Sin(ang) * 2.4f,
                        3.6f + Mathf.Cos(ang) * 2.4f, 8.6f), new Vector3(0.16f, 1f, 0.06f), goldMt);
                    ray.transform.localRotation = Quaternion.Euler(0f, 0f, -ang * Mathf.Rad2Deg);
                }
                // The upright slab fills the gap between the altar top (0.6) and the disc,
                // spanning 0.3 to 3.5.
                FilmBox(new Vector3(0, 1.9f, 8.8f), new Vector3(0.5f, 3.2f, 0.4f), wallMt);
                FilmSun(new Vector3(62f, 20f, 0f), new Color(1f, 0.95f, 0.82f), 1.1f);
                FilmLight(new Vector3(0f, 5f, 2f), glow, 16f, 0.4f, false);
            }
            else if (kind == 3)
            {
                // Both values the grove set hands back are discarded here.
                FilmGroveSet(out _, out _);
                FilmLight(new Vector3(0f, 4f, 4f), glow, 18f, 0.8f, false);
            }
            else
            {
                // High Magic's vault: a tall dark teaching room, blue panels along
                // the walls, a bright celestial ring drawn in the floor.
                foreach (float side in new[] { -1f, 1f })
                for (int k = 0; k < 3; k++)
                {
                    // Three panels per side sit at ±0.5, ±1.05 and ±1.6 rad, about 29°, 60° and
                    // 92° either side of the far wall. Each is set 0.15 inside the wall and turned
                    // by the same angle so it lies flat against the wall.
                    float ang = side * (0.5f + k * 0.55f);
                    HallQuad(FR, new Vector3(Mathf.Sin(ang) * (r - 0.15f), 4.6f, Mathf.Cos(ang) * (r - 0.15f)),
                        new Vector3(0, ang * Mathf.Rad2Deg, 0), new Vector2(1.6f, 5.4f),
                        PitSprite(Texture2D.whiteTexture, new Color(0.07f, 0.1f, 0.26f, 1f), 2500));
                }
                // The cold hearth against the far wall.
                FilmBox(new Vector3(0f, 1.2f, r - 0.6f), new Vector3(3.4f, 2.4f, 1f), wallMt);
                // The dark slab sits on the hearth's front face, which is at `r - 1.1`, standing
                // in for the fire opening.
                FilmBox(new Vector3(0f, 0.9f, r - 1.08f), new Vector3(2.2f, 1.5f, 0.1f),
                    FilmMat(new Color(0.02f, 0.02f, 0.03f), 0.1f));
                // The standing stones.
                for (int k = 0; k < 7; k++)
                {
                    // Seven stones stand on a 5.6 circle, offset by 0.2 rad. Each gets its own
                    // rock material seeded 20 + k and is turned to face the centre line.
                    float ang = k / 7f * Mathf.PI * 2f + 0.2f;
                    var stone = FilmBox(new Vector3(Mathf.Sin(ang) * 5.6f, 0.8f,
                        Mathf.Cos(ang) * 5.6f), new Vector3(0.5f, 1.6f, 0.3f),
                        FilmRock(new Color(0.3f, 0.3f, 0.4f), 20 + k, 1f));
                    stone.transform.localRotation = Quaternion.Euler(0, ang * Mathf.Rad2Deg, 0);
                }
                // The celestial chart: rings of stars turning on the floor.
                for (int ring = 0; ring < 3; ring++)
                {
                    // Each ring has its own parent transform so that `PitSpin` turns the ring and
                    // its stars together.
                    var turn = new GameObject("Star ring " + ring).transform;
                    turn.SetParent(FR, false);
                    turn.localPosition = new Vector3(0f, 0.03f + ring * 0.004f, 0.5f);
                    // Even rings turn one way and odd rings the other, at a speed scaled by the
                    // ring index: ring 0 at 14, ring 1 at -20 × 1.3 = -26 and ring 2 at 14 × 1.6 =
                    // 22.4.
                    turn.gameObject.AddComponent<PitSpin>().dps = (ring % 2 == 0 ? 14f : -20f) * (1f + ring * 0.3f);
                    // The ring radii are 1.8, 2.9 and 4.0, each band 0.1 wide. The `stars` count
                    // on the line below gives 6, 9 and 12 stars.
                    float rr = 1.8f + ring * 1.1f;
                    PitObj("ring", turn, PitRing(rr, rr + 0.1f, 0f, 64), ringMat);
                    int stars = 6 + ring * 3;
                    for (int k = 0; k < stars; k++)
                    {
                        float ang = k / (float)stars * Mathf.PI * 2f;
                        // Stars are parented to the spinning transform and centred on the band.
                        // Each is turned by its angle so its long side points outward.
                        var star = FilmBox(new Vector3(Mathf.Sin(ang) * (rr + 0.05f), 0f,
                            Mathf.Cos(ang) * (rr + 0.05f)), new Vector3(0.12f, 0.01f, 0.42f), ringMat, turn);
                        star.transform.localRotation = Quaternion.Euler(0, ang * Mathf.Rad2Deg, 0);
                    }
                }
                FilmLight(new Vector3(0f, 6f, 0f), new Color(0.5f, 0.55f, 0.9f), 24f, 1.8f, false);
                FilmLight(new Vector3(0f, 3f, 6f), new Color(0.7f, 0.6f, 1f), 12f, 1.4f, false);
            }

            // --- Teacher and pupils ---
            FilmActor("Teacher", kind == 0 ? "BRB_Druid_B_brown" : kind == 1 ? "WK_Mage_A_white"
                : kind == 3 ? "BRB_Druid_A_green" : "WK_Mage_B_blue",
                new Vector3(0, kind == 1 ? 0.6f : 0f, kind == 0 ? 3.2f : 5.2f), 180f, kind == 0 ? 1.62f : kind == 1 ? 1.9f : kind == 3 ? 2.5f : 2.05f);
            // The dress is applied only when a Teacher entry exists in `hallCast` and is not null.
            if (kind == 3 && hallCast.TryGetValue("Teacher", out var enkiduT) && enkiduT != null)
                Scenery.EnkiduDress(enkiduT);
            if (kind == 3)
                FilmActor("Hollin", "BRB_Druid_B_brown", new Vector3(-3.2f, 0, 4.4f), 150f, 1.7f);
            // In the atrium the teacher stands at z 5.2 with y 0.6, which puts them on the altar
            // top, since the altar spans z 4.7 to 7.7 and is 0.6 high.
            if (kind == 1)
                FilmActor("Berengaria", "NPC_Character_female_02", new Vector3(3.4f, 0, 4.6f), 215f, 1.75f);
            // The model may be null, which is why the Attack call below checks it. If no Teacher
            // was registered, `tp` falls back to (0, 0, 4).
            var teacher = FilmModel("Teacher");
            var tp = hallCast.ContainsKey("Teacher") ? hallCast["Teacher"].transform.localPosition : new Vector3(0, 0, 4f);
            // The party is placed at the room's near side, closer to the teacher in the smaller
            // cellar.
            var heroes = FilmParty(new Vector3(0f, 0f, kind == 0 ? -0.8f : -1.5f), 0f, kind == 0 ? 0.95f : 1.25f);
            FilmNote(kind == 0 ? "Marrow's cellar, swept clean of vermin. A circle of chalk and a stub of candle: the low arts need nothing more."
                : kind == 1 ? "The atrium of the Temple of the Sun, open to the noon sky. Mystalvision is himself again."
                : kind == 3 ? "The ring of standing stones. The grove is still at last, and something old has come to stand in it."
                : "The hidden house of Utnapishtim the Faraway. The hearth is cold. He has no need of it.");
            // The cellar gets a shorter, closer dolly than the taller rooms.
            if (kind == 0) yield return FilmDolly(5.5f, new Vector3(-4.2f, 2.9f, -4.6f), new Vector3(0f, 1.1f, 2.6f), new Vector3(-2.6f, 1.6f, -2.8f), new Vector3(0.2f, 1.2f, 3.0f), 62f, 54f);
            else yield return FilmDolly(6f, new Vector3(-9f, 7f, -12f), new Vector3(0f, 2f, 4f), new Vector3(-4.6f, 2.4f, -6.2f), new Vector3(0.2f, 1.6f, 4.6f), 60f, 52f);

            // Null replaces the note set before the dolly.
            FilmNote(null);
            // The close-up sits behind and to the left of the teacher and aims at head height,
            // 1.45 above their feet.
            FilmCam(tp + new Vector3(-1.3f, 1.5f, -3.2f), tp + new Vector3(0f, kind == 0 ? 1.45f : 1.45f, 0f), 40f, true);
            yield return FilmSay(who, kind == 0 ? "\"Nothing grand, mind. A little light, a little mending, a little luck. Watch the flame, not me.\""
                : kind == 1 ? "\"The Sun mends and the Sun burns, and it asks only that you stand in it. Lift your faces, children of the walked-out road.\""
                : kind == 3 ? "\"Stand on the moss and listen. The root, the storm and the beast are one road. Walk it gently, and it will carry you.\""
                : "\"Fire. Ice. And the thing between them, which has no name. Take all three, and spend them as if each were your last.\"");

            // --- The working ---
            if (teacher != null) teacher.Attack();
            // The teacher faces 180°, so the negative z offset puts the orb in front of them,
            // toward the party. In the cellar it is 1.5 up and 0.9 out; elsewhere it is 3.2 up and
            // 1.2 out.
            var orbAt = tp + new Vector3(0f, kind == 0 ? 1.5f : kind == 3 ? 3.2f : 3.2f, kind == 0 ? -0.9f : -1.2f);
            var orb = FilmPrim(PrimitiveType.Sphere, orbAt, Vector3.one * 0.1f, FilmGlow(glow, 5f));
            // The light starts at intensity 0 and is parented with `worldPositionStays` false, so
            // its zero position lands at the orb's centre.
            var orbLight = FilmLight(Vector3.zero, glow, 12f, 0f, false);
            orbLight.transform.SetParent(orb.transform, false);
            var halo = FilmHalo(orbAt, new Vector2(0.4f, 0.4f), new Color(glow.r, glow.g, glow.b, 0.7f), Vector3.zero);
            // The halo is kept turned toward the film camera.
            halo.AddComponent<FilmFaceCam>().cam = cam;
            var sparkle = FilmMotes(orbAt, glow, 0f, kind == 0 ? 0.4f : 1.4f, 1.6f, 0.08f, 1.2f, -0.03f);
            // Particle emission is a module handle, so setting `rateOverTime` on this copy, here
            // or inside the lambdas, changes the live system.
            var se = sparkle.emission;
            Sfx.Play(kind == 0 ? "buff" : kind == 1 ? "sun" : kind == 3 ? "druid" : "ice", 0.8f, 0.8f);
            if (kind == 2)
            {
                FilmFx("Prefabs/Combat/Explosions/MagicSoftExplosion/MagicSoftExplosionFire",
                    tp + new Vector3(-1.1f, 1.5f, -0.5f), 0.7f, 4f);
                FilmFx("Prefabs/Combat/Explosions/FrostExplosion/FrostExplosion",
                    tp + new Vector3(1.1f, 1.5f, -0.5f), 0.7f, 4f);
                Sfx.Play("fire", 0.7f, 1.0f);
            }
            FilmSound("MAGIC_SPELL_Slow_In_Muffled_Boom_mono", kind == 0 ? 0.4f : 0.8f, kind == 0 ? 1.3f : 0.9f);
            // `big` is the orb's peak scale, and the halo peaks at five times it: 1.5 gives 7.5 in
            // the atrium, while the cellar stays small at 0.28 and 1.4.
            float big = kind == 0 ? 0.28f : kind == 1 ? 1.5f : 0.9f;
            FilmCam(new Vector3(3.4f, kind == 0 ? 1.3f : 1.6f, -3.6f), orbAt, 55f, true);
            // Over 4.2 s the eased progress `e` grows the orb, halo, light, sparkle rate and
            // star-ring alpha. It also adds a light shake outside the cellar and drifts the camera
            // from (3.4, y, -3.6) to (2.2, y, -4.6).
            yield return FilmRun(4.2f, k =>
            {
                float e = Ease(k);
                orb.transform.localScale = Vector3.one * Mathf.Lerp(0.1f, big, e);
                halo.transform.localScale = Vector3.one * Mathf.Lerp(0.4f, big * 5f, e);
                orbLight.intensity = (kind == 0 ? 2.5f : 6f) * e;
                se.rateOverTime = 150f * e;
                ringMat.color = new Color(glow.r, glow.g, glow.b, 0.85f * e);
                filmShake = kind == 0 ? 0 : 0.012f * e;
                // In the vault, bolts fire while `k * 9` is in the first 4% of each unit, which
                // gives nine short windows. Every frame inside a window fires one bolt, so the
                // count depends on frame rate.
                if (kind == 2 && Mathf.Repeat(k * 9, 1f) < 0.04f)
                {
                    float a = Random.value * 6.28f;
                    FilmBolt(orbAt, new Vector3(Mathf.Sin(a) * 5.6f, 1.6f, Mathf.Cos(a) * 5.6f), 0.14f, 0.5f, 0.3f, 3f, false);
                }
                filmPos = Vector3.Lerp(new Vector3(3.4f, kind == 0 ? 1.3f : 1.6f, -3.6f),
                    new Vector3(2.2f, kind == 0 ? 1.0f : 1.2f, -4.6f), e);
            });
            // Each pupil is touched in turn: motes move from the orb to them.
            FilmCam(new Vector3(-3.6f, kind == 0 ? 1.9f : 2.6f, -4.4f), new Vector3(0.3f, 1.3f, 0.6f), 58f, true);
            // Setting `filmSkipAll` ends the loop early, and the rest of the sequence still runs.
            for (int i = 0; i < heroes.Count && !filmSkipAll; i++)
            {
                var to = heroes[i].transform.localPosition + Vector3.up * 1.25f;
                if (kind == 2)
                    FilmBolt(orbAt, to, 0.2f, 0.6f, 0.6f, 5f, false);
                else
                    FilmBeam(orbAt, to, glow, kind == 0 ? 0.1f : 0.22f, 0.9f);
                // The shimmer runs as its own coroutine, so with 0.42 s between pupils several
                // shimmers overlap.
                StartCoroutine(FilmShimmer(heroes[i], glow));
                FilmFx(kind == 0 ? "Prefabs/Interactive/Healing/HealOnce"
                    : kind == 1 ? "Prefabs/Combat/Explosions/StarIntenseExplosion/StarIntenseExplosionOrange"
                    : kind == 3 ? "Prefabs/Combat/Explosions/MagicSoftExplosion/MagicSoftExplosionGreen"
                    : "Prefabs/Combat/Magic/Buff/MagicBuffBlue",
                    heroes[i].transform.localPosition + Vector3.up * (kind == 1 ? 1.2f : 0.15f),
                    kind == 1 ? 0.6f : 1.1f, 4f);
                // Pitch rises by 0.07 for each pupil, so a four-member party plays at 0.9, 0.97,
                // 1.04 and 1.11.
                Sfx.Play(kind == 0 ? "heal" : kind == 1 ? "sun" : "buff", 0.6f, 0.9f + i * 0.07f);
                var bm = FilmModel(heroes[i].name); if (bm != null) bm.Hit();
                // `Mathf.Max` keeps a brighter flash already in progress from being dimmed by this
                // one.
                filmWhite = Mathf.Max(filmWhite, kind == 0 ? 0.05f : 0.16f);
                yield return FilmWait(0.42f);
            }
            FilmHeroesGlow(glow);
            Sfx.Play("levelup", 0.8f, 1.0f);
            // Over 1.3 s the orb settles to 40% of its peak, the halo to 2× `big` and the light to
            // 1.5.
            yield return FilmRun(1.3f, k =>
            {
                orb.transform.localScale = Vector3.one * Mathf.Lerp(big, big * 0.4f, k);
                halo.transform.localScale = Vector3.one * Mathf.Lerp(big * 5f, big * 2f, k);
                orbLight.intensity = Mathf.Lerp(kind == 0 ? 2.5f : 6f, 1.5f, k);
                se.rateOverTime = Mathf.Lerp(150f, 25f, k);
            });
            // The quick 0.18 s swell back to 75% gives a last pulse just before the burst.
            yield return FilmRun(0.18f, k =>
            {
                orb.transform.localScale = Vector3.one * Mathf.Lerp(big * 0.4f, big * 0.75f, k);
                halo.transform.localScale = Vector3.one * Mathf.Lerp(big * 2f, big * 4f, k);
                orbLight.intensity = Mathf.Lerp(1.5f, kind == 0 ? 3f : 7f, k);
            });
            // The orb and halo are deactivated rather than destroyed.
            orb.SetActive(false); halo.SetActive(false); se.rateOverTime = 0f;
            // The burst is bigger outside the cellar: 90 particles instead of 40.
            FilmBurst(orbAt, glow, kind == 0 ? 1.2f : 2.6f, kind == 0 ? 0.12f : 0.3f, 1.1f, 0.30f)
                .Emit(kind == 0 ? 40 : 90);
            Sfx.Play("buff", 0.55f, 1.7f);
            filmWhite = Mathf.Max(filmWhite, kind == 0 ? 0.04f : 0.10f);
            yield return FilmWait(0.9f);
            yield return FilmSay(null, kind == 0 ? "The flame answers each of you in turn. It is a small magic, and it is the door to all the others. The road of Low Magic is open."
                : kind == 1 ? "Warmth pours into you like water into a cup: the school that mends and shines. The road of the Sun is open."
                : kind == 3 ? "The earth hums up through your feet and into your hands, green and slow. The road of Druid Magic is open."
                : "Power without mercy, the old man called it. It sits in you now like a held breath. The road of High Magic is open.");
            FilmEnd();
        }

        /// <summary>
        /// Shows a 1.15 s glow around one pupil: a camera-facing halo, a small light and a spray of
        /// sparks, all removed when it ends.
        /// </summary>
        private IEnumerator FilmShimmer(GameObject who, Color c)
        {
            // A missing pupil ends the coroutine before anything is created.
            if (who == null) yield break;
            var at = who.transform.localPosition + Vector3.up * 1f;
            var halo = FilmHalo(at, new Vector2(1.5f, 2.6f), new Color(c.r, c.g, c.b, 0f), Vector3.zero);
            halo.AddComponent<FilmFaceCam>().cam = cam;
            // Reading `Renderer.material` gives this halo its own material instance, so fading its
            // colour does not touch other renderers.
            var hm = halo.GetComponent<Renderer>().material;
            var light = FilmLight(at + Vector3.up * 0.4f, c, 3.5f, 0f, false);
            var sparks = FilmMotes(who.transform.localPosition + Vector3.up * 0.5f,
                Color.Lerp(c, Color.white, 0.5f), 110f, 0.45f, 1.5f, 0.06f, 0.8f, -0.12f);
            var se = sparks.emission;
            // Unscaled time keeps the timing independent of `Time.timeScale`.
            float t0 = Time.unscaledTime;
            const float dur = 1.15f;
            // The loop also stops early if the film ends or the halo is destroyed elsewhere.
            while (filmOn && halo != null && Time.unscaledTime - t0 < dur)
            {
                float t = (Time.unscaledTime - t0) / dur;
                // Alpha rises linearly over the first 18% of the run, about 0.21 s, then falls to
                // 0 at the end. At t = 0.59, a = 1 - 0.41 / 0.82 = 0.5, so the halo alpha is
                // 0.275.
                float a = t < 0.18f ? t / 0.18f : 1f - (t - 0.18f) / 0.82f;
                hm.color = new Color(c.r, c.g, c.b, 0.55f * a);
                // The halo grows from 0.8 to 1.15 times its base size as it fades.
                halo.transform.localScale = new Vector3(1.5f, 2.6f, 1f) * (0.8f + 0.35f * t);
                if (light != null) light.intensity = 2.4f * a;
                // Sparks stop emitting after 45% of the run so the last ones can drift off before
                // cleanup.
                if (t > 0.45f && sparks != null) se.rateOverTime = 0f;
                yield return null;
            }
            if (halo != null) Destroy(halo);
            if (light != null) Destroy(light.gameObject);
            // The spark object is destroyed a second later so particles already emitted can
            // finish.
            if (sparks != null) Destroy(sparks.gameObject, 1f);
        }

        /// <summary>
        /// Resets the state shared by the pit, hall and temple scenes. It clears their collections,
        /// sets both temple flags false, and creates a new root at `pitOrigin` with a 400-unit far
        /// clip plane.
        /// </summary>
        private void TempleBuild()
        {
            pitFlames.Clear(); pitFlameRate.Clear(); pitBraziers.Clear();
            pitFolk.Clear(); pitFolkPos.Clear();
            pitAssetFx.Clear();
            hallCast.Clear();
            hallModels.Clear();
            templePurple.Clear(); templeCandles.Clear();
            // The chained assignment sets both flags to false.
            templeWon = templeFightAsked = false;
            hallRoot = new GameObject("Temple of the Sun");
            hallRoot.transform.position = pitOrigin;
            cam.farClipPlane = 400f;
        }
    }
}
