/*
 * Builds the Temple of the Sun set and plays its two cutscenes: the party reaches the temple doors
 * and descends to the cultists at the black altar, and after the fight the altar is cleared and
 * the sun disc lights up. TempleSet places every piece in FR's local space and keeps handles in
 * the fields below, which the coroutines then animate. FilmTempleEntry runs TempleSet,
 * TempleInside and TempleDoors in order, then queues combat whose callback starts FilmTempleWake.
 * Both films take a show flag; with it set they stop right after FilmEnd and leave quest and
 * combat state alone, which is how FilmTempleShow replays them. FilmPetrify and FilmWake form a
 * separate pair that swaps a cast member's materials to stone and back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace DragonWars
{
    public partial class Game
    {
        /// <summary>
        /// Parent of the altar drape and the dark quad over the sun disc, so one SetActive(false)
        /// in FilmTempleWake uncovers both.
        /// </summary>
        GameObject templeCloth;
        GameObject templeDark;
        /// <summary>
        /// Hinge transforms of the two door leaves; TempleDoors rotates these, not the leaf boxes.
        /// </summary>
        Transform templeDoorL;
        Transform templeDoorR;
        /// <summary>
        /// Set once combat has been queued from the entry film; TempleTick does nothing until it is
        /// true.
        /// </summary>
        bool templeFightAsked;
        /// <summary>
        /// Gold point light before the sun disc, built dark and brought up to intensity 3 by
        /// FilmTempleWake.
        /// </summary>
        Light templeGold;
        /// <summary>
        /// Shared by all seven light-shaft quads, so one alpha change in FilmTempleWake fades them
        /// together.
        /// </summary>
        Material templeShaftMat;
        Light templeSun;
        /// <summary>
        /// Sun disc and ray material; emission starts black so FilmTempleWake can raise it from
        /// zero.
        /// </summary>
        Material templeSunMat;
        /// <summary>
        /// Set only by the post-combat callback, which also stops TempleTick from treating the
        /// party as having fled.
        /// </summary>
        bool templeWon;

        /// <summary>The Temple of the Sun: the square and the porch outside,
        /// the doors, and the hall within with its altar, its black cloth and
        /// the gold sun on the back wall.</summary>
        private void TempleSet()
        {
            Material sand = FilmStone(new Color(0.86f, 0.76f, 0.56f), 2, 3f, 3f);
            Material dim = FilmStone(new Color(0.66f, 0.57f, 0.43f), 5, 9f, 5f);
            Material geo = new Material(Shader.Find("Standard"));
            geo.mainTexture = ProceduralArt.Flagstones(new Color(0.74f, 0.66f, 0.50f), 6);
            geo.mainTextureScale = new Vector2(30f, 30f);
            Material floor = new Material(Shader.Find("Standard"));
            floor.mainTexture = ProceduralArt.Flagstones(new Color(0.62f, 0.56f, 0.46f), 4);
            floor.mainTextureScale = new Vector2(7f, 16f);
            floor.SetFloat("_Glossiness", 0.30f);
            Material gold = FilmMat(new Color(0.85f, 0.66f, 0.22f), 0.6f, 0.7f);
            Material barMat = FilmMat(new Color(0.24f, 0.15f, 0.09f), 0.2f, 0f);
            Material darkMat = FilmMat(new Color(0.03f, 0.03f, 0.04f), 0.3f, 0f);
            Material boss = FilmMat(new Color(0.12f, 0.12f, 0.13f), 0.4f, 0.5f);

            // The floor is flagstones forever.
            GameObject floorGo = PitObj("Square", FR, FilmDisc(160f, 0f, 36, 0f), geo);
            // The disc is centred on the square at z = -70, about 13 units in front of the steps
            // that begin at z = -57.
            floorGo.transform.localPosition = new Vector3(0f, -0.02f, -70f);

            // The approach: six steps up, the porch floor, a row of six
            // columns, the lintel, and the stepped pediment over it.
            for (int s = 0; s < 6; s++)
            {
                // Each step is 0.3 high and 0.9 deep, so the sixth tops out at 1.8, level with the
                // porch box below.
                FilmBox(new Vector3(0f, 0.15f + s * 0.3f, -57f + s * 0.9f), new Vector3(22f, 0.3f, 0.9f), sand, null);
            }
            // The porch box is 1.8 tall centred at 0.9, so its top at y = 1.8 is where the columns
            // and the doors stand.
            FilmBox(new Vector3(0f, 0.9f, -47f), new Vector3(22f, 1.8f, 9f), sand, null);
            for (int l = 0; l < 6; l++)
            {
                // Six columns at x = -8.75 to 8.75, 3.5 apart; 1.8 + 8.6 puts their tops at 10.4,
                // just under the lintel's underside at 10.35.
                FilmColumn(new Vector3(-8.75f + l * 3.5f, 1.8f, -50.5f), 8.6f, 0.62f, sand);
            }
            FilmBox(new Vector3(0f, 11f, -49.5f), new Vector3(22f, 1.3f, 5f), sand, null);
            for (int c = 0; c < 5; c++)
            {
                // Five tiers 0.75 tall, each 4.2 narrower than the one below: widths 20, 15.8,
                // 11.6, 7.4 and 3.2.
                FilmBox(new Vector3(0f, 12.1f + c * 0.75f, -49.5f), new Vector3(20f - c * 4.2f, 0.75f, 4.6f), sand, null);
            }
            // The crest over the door, in gold.
            GameObject crest = PitObj("Crest", FR, FilmDisc(1.5f, 0f, 32, 0f), gold);
            // Sits just in front of the pediment's front face; the -90 degree X rotation turns the
            // flat disc to face the square.
            crest.transform.localPosition = new Vector3(0f, 13.3f, -51.85f);
            crest.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
            // The front wall either side of the doorway and over it, and the
            // dark beyond the doors.
            FilmBox(new Vector3(-7f, 6.4f, -43.2f), new Vector3(8f, 9.2f, 0.8f), sand, null);
            FilmBox(new Vector3(7f, 6.4f, -43.2f), new Vector3(8f, 9.2f, 0.8f), sand, null);
            FilmBox(new Vector3(0f, 9.4f, -43.2f), new Vector3(6f, 3.2f, 0.8f), sand, null);
            // A near-black panel exactly filling the 6 by 6 doorway just behind the doors, so
            // opening them shows darkness and not the empty square behind.
            templeDark = FilmBox(new Vector3(0f, 4.8f, -42.4f), new Vector3(6f, 6f, 0.2f), FilmMat(new Color(0.01f, 0.01f, 0.012f), 0.1f, 0f), null);
            foreach (float side in new float[] { -1f, 1f })
            {
                Transform doorRoot = new GameObject(side < 0f ? "Temple door L" : "Temple door R").transform;
                doorRoot.SetParent(FR, false);
                // The root sits at the doorway edge (x = ±3) and is the hinge; the leaf and its
                // fittings are offset by -side * 1.5 toward the centre, so two 3-wide leaves close
                // the 6-wide gap.
                doorRoot.localPosition = new Vector3(side * 3f, 1.8f, -43.5f);
                FilmBox(new Vector3(-side * 1.5f, 3f, 0f), new Vector3(3f, 6f, 0.25f), barMat, doorRoot);
                // The bars, and the boss: the Sun, in gold.
                foreach (float by in new float[] { 0.8f, 3f, 5.2f })
                {
                    // Three cross bars at heights 0.8, 3 and 5.2 on each leaf, pushed slightly
                    // forward of its face.
                    FilmBox(new Vector3(-side * 1.5f, by, -0.05f), new Vector3(2.9f, 0.24f, 0.32f), boss, doorRoot);
                }
                GameObject bossGo = PitObj("Sun boss", doorRoot, FilmDisc(0.7f, 0f, 24, 0f), gold);
                bossGo.transform.localPosition = new Vector3(-side * 1.5f, 3.6f, -0.16f);
                bossGo.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
                // The loop runs side -1 first, so the left hinge is stored first; TempleDoors
                // reads both fields.
                if (side < 0f) { templeDoorL = doorRoot; } else { templeDoorR = doorRoot; }
            }

            // A ring of tumbled blocks around the square, leaving the way to
            // the doors clear.
            System.Random prng = new System.Random(76);
            // A fixed seed gives the same rubble layout on every build; the random draws come
            // after the skip test, so skipped slots use no numbers.
            for (int i = 0; i < 14; i++)
            {
                // Angles are offset by half a step so no block lies exactly on an axis; block i
                // sits at x = sin(ang) * cd, z = -70 + cos(ang) * cd.
                float ang = (i + 0.5f) / 14f * Mathf.PI * 2f;
                // Cos > 0 faces +z, toward the temple; slots 0 and 13 (sin about ±0.22) fall in
                // that gap, so 12 of the 14 blocks are built.
                if (Mathf.Abs(Mathf.Sin(ang)) < 0.45f && Mathf.Cos(ang) > 0f) { continue; }   // leave the doors
                // Distance 34 to 48 from the square's centre, width 7 to 13 and height 4 to 9; y =
                // ht / 2 stands each block on the ground.
                float cd = 34f + (float)prng.NextDouble() * 14f;
                float sz = 7f + (float)prng.NextDouble() * 6f;
                float ht = 4f + (float)prng.NextDouble() * 5f;
                GameObject blk = FilmBox(new Vector3(Mathf.Sin(ang) * cd, ht * 0.5f, -70f + Mathf.Cos(ang) * cd), new Vector3(sz, ht, sz), (i % 2 == 0) ? sand : dim, null);
                blk.transform.localRotation = Quaternion.Euler(0f, ang * Mathf.Rad2Deg, 0f);
            }
            // Outdoor sun for the approach; TempleInside disables it when the camera goes through
            // the doors.
            templeSun = FilmSun(new Vector3(48f, 150f, 0f), new Color(1f, 0.95f, 0.82f), 1.15f);

            // The hall is a separate box near the origin, z from -18 (front wall) to 28 (back
            // wall), well behind the outside facade.
            FilmBox(new Vector3(0f, -0.15f, 8f), new Vector3(20f, 0.3f, 44f), floor, null);      // the hall floor
            // The hall's ceiling: a continuous stone slab.
            FilmBox(new Vector3(0f, 11.15f, 6f), new Vector3(20f, 0.3f, 48f), dim, null);
            FilmBox(new Vector3(-10f, 5.5f, 6f), new Vector3(0.6f, 11f, 48f), dim, null);       // the side walls
            FilmBox(new Vector3(10f, 5.5f, 6f), new Vector3(0.6f, 11f, 48f), dim, null);
            FilmBox(new Vector3(0f, 5.5f, 28f), new Vector3(20f, 11f, 0.6f), dim, null);        // the back wall
            FilmBox(new Vector3(0f, 5.5f, -18f), new Vector3(20f, 11f, 0.6f), dim, null);       // the front wall
            // A stair of twelve steps climbing from the hall floor back toward
            // the doors.
            for (int st = 0; st < 12; st++)
            {
                // Every step is a solid block from the floor up (centre 0.2 + 0.4st, height 0.4 +
                // 0.8st): step 0 is 0.4 high, step 11 reaches 9.2 at z = -15.3, rising toward the
                // front wall.
                FilmBox(new Vector3(0f, 0.2f + st * 0.4f, -6.5f - st * 0.8f), new Vector3(7f, 0.4f + st * 0.8f, 0.8f), sand, null);
            }
            // Two rows of columns down the hall.
            foreach (float sd in new float[] { -1f, 1f })
            {
                foreach (float cza in new float[] { -2f, 6f, 14f, 22f })
                {
                    // Columns 11 tall run from the floor to the underside of the 0.3-thick ceiling
                    // centred at 11.15.
                    FilmColumn(new Vector3(sd * 6.6f, 0f, cza), 11f, 0.8f, sand);
                }
            }
            templeSunMat = new Material(Shader.Find("Standard"));
            templeSunMat.color = new Color(0.40f, 0.30f, 0.12f);
            templeSunMat.SetFloat("_Glossiness", 0.6f);
            templeSunMat.SetFloat("_Metallic", 0.7f);
            // The emission keyword is on from the start so the emission colour set during the wake
            // film takes effect.
            templeSunMat.EnableKeyword("_EMISSION");
            templeSunMat.SetColor("_EmissionColor", Color.black);
            GameObject temple = PitObj("Sun", FR, FilmDisc(3.1f, 0f, 48, 0f), templeSunMat);
            // Hung at z = 27.6, just in front of the back wall's face at 27.7, centred 6.4 up.
            temple.transform.localPosition = new Vector3(0f, 6.4f, 27.6f);
            temple.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
            // The rays, in the same gold.
            for (int r = 0; r < 16; r++)
            {
                float ra = r / 16f * Mathf.PI * 2f;
                // Even rays sit farther out (4.6) and are longer (2.2) than odd ones (4.2, 1.4),
                // alternating around the disc.
                float rr = (r % 2 == 0) ? 4.6f : 4.2f;
                GameObject ray = FilmBox(new Vector3(Mathf.Sin(ra) * rr, 6.4f + Mathf.Cos(ra) * rr, 27.62f), new Vector3(0.3f, (r % 2 == 0) ? 2.2f : 1.4f, 0.1f), templeSunMat, null);
                // Rotating by -ra about Z turns each ray's long axis outward from the disc centre;
                // ray 0 at ra = 0 sits straight above and needs no turn.
                ray.transform.localRotation = Quaternion.Euler(0f, 0f, -ra * Mathf.Rad2Deg);
            }

            // The altar beneath the sun: its step and table, the black cloth
            // over it and over the sun, the candles around it, and their
            // purple lights.
            FilmBox(new Vector3(0f, 0.2f, 16f), new Vector3(8f, 0.4f, 5f), sand, null);
            // The table top is at 0.95 + 0.55 = 1.5; the cloth slab at 1.53, 0.08 thick, lies on
            // it, and the second piece hangs down its front.
            FilmBox(new Vector3(0f, 0.95f, 16.4f), new Vector3(3.6f, 1.1f, 1.7f), sand, null);
            templeCloth = new GameObject("Black cloth");
            templeCloth.transform.SetParent(FR, false);
            FilmBox(new Vector3(0f, 1.53f, 16.4f), new Vector3(3.9f, 0.08f, 2f), darkMat, templeCloth.transform);
            FilmBox(new Vector3(0f, 0.95f, 15.5f), new Vector3(3.9f, 1.2f, 0.06f), darkMat, templeCloth.transform);

            // This quad, 7 by 7.4, sits just in front of the sun disc (radius 3.1) and belongs to
            // the cloth group, so it vanishes with the altar cloth.
            HallQuad(templeCloth.transform, new Vector3(0f, 6.4f, 27.4f), Vector3.zero, new Vector2(7f, 7.4f), FilmMat(new Color(0.02f, 0.015f, 0.03f), 0.1f, 0f));
            foreach (Vector3 cp in new Vector3[] { new Vector3(-1.4f, 1.6f, 16.2f), new Vector3(1.4f, 1.6f, 16.2f), new Vector3(-3.3f, 0.5f, 14.4f), new Vector3(3.3f, 0.5f, 14.4f) })
            {
                FilmBox(cp + Vector3.down * 0.1f, new Vector3(0.1f, 0.3f, 0.1f), darkMat, null);
                // The emission rate of 30 here is the starting value that FilmTempleWake fades
                // from, 30 * (1 - k).
                ParticleSystem cflame = PitEmitter(FR, cp + Vector3.up * 0.1f, 0.05f, 30f, new Vector2(0.2f, 0.4f), new Vector2(0.4f, 0.8f), 1f, PitGrad(new Color(0.95f, 0.8f, 1f), new Color(0.65f, 0.25f, 0.9f), new Color(0.2f, 0.04f, 0.3f), 0.9f), -0.02f, false);
                templeCandles.Add(cflame);
                // Intensity 1.5 matches FilmTempleWake's fade of 1.5 * (1 - k), so the purple
                // lights fade from their built value down to zero.
                Light pl = FilmLight(cp + Vector3.up * 0.6f, new Color(0.7f, 0.3f, 1f), 9f, 1.5f, true);
                templePurple.Add(pl);
            }
            // Built at 0 where the purple lights use 1.5; it stays dark until FilmTempleWake
            // raises it.
            templeGold = FilmLight(new Vector3(0f, 6.4f, 22f), new Color(1f, 0.85f, 0.5f), 34f, 0f, false);
            // Shafts of light, invisible until the sun wakes.
            templeShaftMat = PitSprite(HallShaftTex(), new Color(1f, 0.88f, 0.55f, 0f), 3050);
            foreach (float sxs in new float[] { -1f, 1f })
            {
                foreach (float szs in new float[] { 2f, 10f, 18f })
                {
                    // Three shafts down each side at z = 2, 10 and 18, each tilted 16 degrees
                    // about Z toward the aisle.
                    HallQuad(FR, new Vector3(sxs * 4.2f, 5f, szs), new Vector3(0f, 0f, -sxs * 16f), new Vector2(3.4f, 11f), templeShaftMat);
                }
            }
            HallQuad(FR, new Vector3(0f, 5.2f, 21f), Vector3.zero, new Vector2(5.4f, 11f), templeShaftMat);
            // Violet fill light for the dark hall.
            FilmLight(new Vector3(0f, 7f, 0f), new Color(0.50f, 0.42f, 0.70f), 26f, 1.3f, false);
            FilmLight(new Vector3(0f, 6f, 14f), new Color(0.60f, 0.35f, 0.90f), 22f, 1.2f, false);
            // The five cultists at the altar, their backs to the door.
            for (int i = 0; i < 5; i++)
            {
                // Spacing of 1.7 places them at x = -3.4 to 3.4; the z term bows the row so the
                // middle one (12.6) stands nearest the altar and the ends at 11.6.
                float wx = (i - 2) * 1.7f;
                // Even indexes get the purple robe model and odd ones the black; yaw 0 faces +z,
                // toward the altar and away from the stair.
                FilmActor(TempleCult[i], (i % 2 == 0) ? "BRB_Druid_A_purple" : "BRB_Druid_B_black", new Vector3(wx, 0f, 12.6f - Mathf.Abs(i - 2) * 0.5f), 0f, 1.8f);
            }
        }

        /// <summary>Inside the temple: the sky and the outdoor sun go, the
        /// dark and the fog come in.</summary>
        private void TempleInside()
        {
            // Removes the sky built by PitSky, which the solid camera background replaces.
            if (pitSkyRoot != null)
            {
                UnityEngine.Object.Destroy(pitSkyRoot);
            }
            if (templeSun != null)
            {
                templeSun.enabled = false;
            }
            // Solid colour clearing plus exponential fog of the same dark tone makes distance fade
            // into the background.
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = new Color(0.02f, 0.015f, 0.03f);
            // Flat ambient ignores the skybox, so the hall's base light is the single colour
            // below.
            RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Flat;
            // Dark, but not black.
            RenderSettings.ambientLight = new Color(0.26f, 0.21f, 0.30f);
            RenderSettings.fog = true;
            RenderSettings.fogMode = FogMode.Exponential;
            RenderSettings.fogDensity = 0.014f;
            // This fog colour is the start point of the lerp in FilmTempleWake, which also copies
            // the fog colour into the camera background.
            RenderSettings.fogColor = new Color(0.04f, 0.03f, 0.06f);
        }

        /// <summary>Swings the two doors open (0 closed .. 1 wide).</summary>
        private void TempleDoors(float open)
        {
            // Opposite signs swing both leaves toward +z, into the building; at open = 1 each is
            // 105 degrees from closed, past square.
            if (templeDoorL != null) { templeDoorL.localRotation = Quaternion.Euler(0f, -105f * open, 0f); }
            if (templeDoorR != null) { templeDoorR.localRotation = Quaternion.Euler(0f, 105f * open, 0f); }
        }
        /// <summary>
        /// With show true the film stops after FilmEnd; otherwise it also hides the cultists and
        /// queues the temple fight.
        /// </summary>
        private IEnumerator FilmTempleEntry(bool show)
        {
            FilmBegin("temple", true, 0, true);
            // Behind everything, the sky.
            PitSky(false);
            // The set must exist before TempleDoors and the actor and camera calls, which use the
            // hinge fields and FR-space positions it lays out.
            TempleSet();
            TempleDoors(0f);
            // Berengaria waits at the doors.
            FilmActor("Berengaria", "NPC_Character_female_02", new Vector3(3.9f, 1.8f, -45.6f), 200f, 1.75f);
            NpcHands bact = FilmActing("Berengaria");
            if (bact != null) { bact.sad = 0.4f; bact.smile = 0f; }
            // The party starts at z = -72, near the square's centre; the 13-unit walk below ends
            // them at z = -59, just short of the first step.
            List<GameObject> heroes = FilmParty(new Vector3(0f, 0f, -72f), 0f, 1.15f);
            List<Vector3> from = FilmSpots(heroes);
            FilmNote("Phoebus. The Temple of the Sun, where the cult of Namtar prays in the dark below.",
                null);
            FilmCam(new Vector3(13f, 2.2f, -82f), new Vector3(0f, 7f, -48f), 58f, true);
            yield return FilmRun(7f, k =>
            {
                FilmWalk(heroes, from, new Vector3(0f, 0f, 13f), k, true);
                filmPos = Vector3.Lerp(new Vector3(13f, 2.2f, -82f), new Vector3(5f, 3.2f, -66f), Ease(k));
            });
            FilmNote(null, null);
            // Close two-shot framed on Berengaria's head, about 3.25 up, where she stands on the
            // porch.
            FilmCam(new Vector3(2.3f, 3.3f, -48.4f), new Vector3(3.9f, 3.25f, -45.6f), 36f, true);
            if (bact != null) { bact.talk = true; }
            yield return FilmSay("BERENGARIA", "\"They are below, in the lower sanctum, praying to something that is not the Sun. I will open the doors for you. I can do no more than that.\"");
            if (bact != null) { bact.talk = false; }
            // Back to the doors: they swing open.
            FilmCam(new Vector3(0f, 3.4f, -62f), new Vector3(0f, 5f, -43f), 50f, true);
            FilmSound("FRICTION_Stone_Slide_Rumble_03_mono", 0.6f, 1.2f, false);
            Sfx.Play("whoosh", 0.6f, 0.45f);
            yield return FilmRun(3.4f, k =>
            {
                // Easing the door angle gives a slow start and settle while the camera closes in
                // to z = -49.
                TempleDoors(Ease(k));
                filmPos = Vector3.Lerp(new Vector3(0f, 3.4f, -62f), new Vector3(0f, 3.6f, -49f), Ease(k));
            });
            // And in, through the doorway, to black.
            yield return FilmRun(1.3f, k =>
            {
                // Ends at z = -43.6, right at the door plane, as the fade to black completes.
                filmPos = Vector3.Lerp(new Vector3(0f, 3.6f, -49f), new Vector3(0f, 3.8f, -43.6f), k);
                filmBlack = k;
            });
            // The outdoor actors are hidden while the screen is fully black, so the hall is
            // entered with no one outside in view.
            foreach (GameObject h in heroes) { if (h != null) { h.SetActive(false); } }
            if (hallCast.TryGetValue("Berengaria", out GameObject bg) && bg != null)
            {
                bg.SetActive(false);
            }
            TempleInside();
            // The chant, low, under everything from here on.
            AudioSource chant = FilmSound("DEMON_Deep_Voice_Chant_03_loop_mono", 0.45f, 1f, true);
            FilmNote("The lower sanctum. The sun's own altar is draped in black, and the wrong prayers rise from it.",
                null);
            // Down over the stair toward the altar.
            FilmCam(new Vector3(0f, 6.4f, -14.5f), new Vector3(0f, 3f, 16f), 60f, true);
            yield return FilmRun(7.5f, k =>
            {
                float e = Ease(k);
                // The black clears in the first quarter of the move.
                filmBlack = Mathf.Clamp01(1f - k * 4f);
                filmPos = Vector3.Lerp(new Vector3(0f, 6.4f, -14.5f), new Vector3(0f, 1.9f, 2.5f), e);
                filmLook = Vector3.Lerp(new Vector3(0f, 3f, 16f), new Vector3(0f, 1.7f, 14f), e);
            });
            FilmNote(null, null);
            // The cultists turn.
            filmBlack = 0f;
            FilmCam(new Vector3(-1.6f, 1.6f, 7.2f), new Vector3(0f, 1.5f, 12.4f), 46f, true);
            if (chant != null) { chant.volume *= 0.35f; }
            Sfx.Play("mgrowl", 0.6f, 0.8f);
            yield return FilmRun(1.4f, k =>
            {
                for (int i = 0; i < 5; i++)
                {
                    if (hallCast.TryGetValue(TempleCult[i], out GameObject c) && c != null)
                    {
                        // Each turns from 0 to 180 plus a fan of 8 degrees per place from centre;
                        // the i * 0.06 delay staggers them, e.g. cultist 0 is done at k ≈ 0.71 and
                        // cultist 4 starts at k ≈ 0.17 and finishes at k ≈ 0.89, so all complete
                        // before k = 1.
                        c.transform.localRotation = Quaternion.Euler(0f, Mathf.Lerp(0f, 180f + (i - 2) * 8f, Ease(Mathf.Clamp01(k * 1.4f - i * 0.06f))), 0f);
                    }
                }
            });
            yield return FilmSay("CULTIST OF NAMTAR", "\"The Sun is blind in this house, pilgrims. Namtar sees for it now. Kneel, or be put out like candles.\"");
            foreach (string n in TempleCult)
            {
                FoeModel cf = FilmModel(n);
                if (cf != null) { cf.Attack(); }
            }
            Sfx.Play("mroar", 0.8f, 0.8f);
            filmShake = 0.04f;
            yield return FilmWait(0.7f);
            FilmEnd();
            if (show) { yield break; }
            // The film's cultists are hidden so that only the combat encounter's foes are in play
            // during the fight.
            foreach (string n in TempleCult)
            {
                if (hallCast.TryGetValue(n, out GameObject gone) && gone != null)
                {
                    gone.SetActive(false);
                }
            }
            // Set before the combat is queued; it marks the win, which disarms TempleTick, and
            // starts the wake film without the show flag.
            questFightNext = () => { templeWon = true; StartCoroutine(FilmTempleWake(false)); };
            QueueCombat("Robed figures turn from the black altar, whispering.",
                            Bestiary.Surface[2]);
            templeFightAsked = true;
        }
        /// <summary>
        /// Plays after the fight or from FilmTempleShow; only without show does it leave the arena,
        /// advance the quest and save.
        /// </summary>
        private IEnumerator FilmTempleWake(bool show)
        {
            FilmBegin("templewake", true, 0, true);
            // A wide on the sanctum; the cultists fall one at a time.
            FilmCam(new Vector3(-2.6f, 1.7f, 8f), new Vector3(0f, 2f, 16f), 52f, true);
            FilmNote("The last of them falls. The whispering stops.", null);
            for (int i = 0; i < TempleCult.Length; i++)
            {
                if (hallCast.TryGetValue(TempleCult[i], out GameObject cult) && cult != null)
                {
                    cult.SetActive(true);
                    // A wider arc than at the altar (1.9 apart, centre at z = 10.3), each turned
                    // toward the door and fanned 23 degrees per place from centre.
                    cult.transform.localPosition = new Vector3((i - 2) * 1.9f, 0f, 10.3f - Mathf.Abs(i - 2) * 0.45f);
                    cult.transform.localRotation = Quaternion.Euler(0f, 180f + (i - 2) * 23f, 0f);
                    FoeModel cf = FilmModel(TempleCult[i]);
                    if (cf != null) { cf.Die(); }
                    // Hits sound only on cultists 0, 2 and 4, at pitches 0.7, 0.8 and 0.9.
                    if (i % 2 == 0) { Sfx.Play("hit", 0.5f, 0.7f + i * 0.05f); }
                    // The wait is inside the found branch, so a missing cultist adds no pause to
                    // the sequence.
                    yield return FilmWait(0.42f);
                }
            }
            yield return FilmWait(1.5f);
            // One low pulse, and the purple lights and the candles die away.
            FilmSound("MAGIC_SPELL_Dark_Pulse_Echo_mono", 0.7f, 1.1f, false);
            yield return FilmRun(2.2f, k =>
            {
                for (int i = 0; i < templePurple.Count; i++)
                {
                    FilmFlickerSet(templePurple[i], 1.5f * (1f - k));
                }
                foreach (ParticleSystem ps in templeCandles)
                {
                    // Emission is a struct accessor, so it is copied to a local and the rate set
                    // through it; 30 * (1 - k) matches the rate the candles were built with.
                    if (ps != null) { var em = ps.emission; em.rateOverTime = 30f * (1f - k); }
                }
            });
            // Fire on the altar, and the black cloth burns away.
            FilmFx("Prefabs/Combat/Explosions/MagicSoftExplosion/MagicSoftExplosionFire", new Vector3(0f, 1.6f, 16.2f), 1.6f, 4f);
            Sfx.Play("fire", 0.9f, 0.8f);
            // Hides the altar drape and the quad over the sun disc together, uncovering the disc
            // before it lights.
            if (templeCloth != null) { templeCloth.SetActive(false); }
            FilmNote(null, null);
            // The Sun wakes: the disc burns gold, the shafts show, and the dark
            // lifts.
            filmWhite = 0.5f;
            filmShake = 0.06f;
            Sfx.Play("sun", 1f, 0.6f);
            FilmSound("MAGIC_SPELL_Slow_In_Muffled_Boom_mono", 0.9f, 0.8f, false);
            FilmCam(new Vector3(0f, 1.5f, 1f), new Vector3(0f, 6f, 27f), 62f, true);
            yield return FilmRun(5f, k =>
            {
                float e = Ease(k);
                templeSunMat.color = Color.Lerp(new Color(0.4f, 0.3f, 0.12f), new Color(1f, 0.82f, 0.35f), e);
                // Emission goes from black to a warm orange scaled by up to 1.3 times the eased
                // progress, e.g. at e = 0.5 it is (1, 0.7, 0.25) * 0.65.
                templeSunMat.SetColor("_EmissionColor", new Color(1f, 0.7f, 0.25f) * (1.3f * e));
                templeGold.intensity = 3f * e;
                templeShaftMat.color = new Color(1f, 0.88f, 0.55f, 0.42f * e);
                // The dark lifts to a warm tan, the fog with it.
                RenderSettings.ambientLight = Color.Lerp(new Color(0.17f, 0.14f, 0.19f), new Color(0.50f, 0.44f, 0.34f), e);
                RenderSettings.fogColor = Color.Lerp(new Color(0.04f, 0.03f, 0.06f), new Color(0.20f, 0.16f, 0.10f), e);
                // Keeping the background equal to the fog colour each frame stops a seam showing
                // where fogged geometry meets the clear colour.
                cam.backgroundColor = RenderSettings.fogColor;
                filmPos = Vector3.Lerp(new Vector3(0f, 1.5f, 1f), new Vector3(0f, 2.6f, 7f), e);
            });
            // The cloth is down; Mystalvision is free.
            FilmActor("Berengaria", "NPC_Character_female_02", new Vector3(-2f, 0f, 7.6f), 160f, 1.75f);
            FilmActor("Mystalvision", "WK_Mage_A_white", new Vector3(1.2f, 0f, 8.3f), 190f, 1.9f);
            // A healing light over the High Priest.
            FilmFx("Prefabs/Interactive/Healing/HealOnce", new Vector3(1.2f, 0.2f, 8.3f), 1.2f, 4f);
            Sfx.Play("heal", 0.7f, 1f);
            FilmCam(new Vector3(-0.4f, 1.6f, 3.9f), new Vector3(-0.2f, 1.6f, 8f), 44f, true);
            NpcHands wact = FilmActing("Berengaria");
            // Actors are positioned in FR's local space, so the look target is taken through
            // FR.TransformPoint; 1.7 is roughly Mystalvision's head height at his spot.
            if (wact != null) { wact.smile = 0.85f; wact.sad = 0f; wact.talk = true; wact.lookAtPoint = true; wact.lookPoint = FR.TransformPoint(new Vector3(1.2f, 1.7f, 8.3f)); }
            yield return FilmSay("BERENGARIA", "\"It is broken. Do you feel it? The whole house is breathing again. High Priest... Mystalvision, look at me. Do you know me?\"");
            if (wact != null) { wact.talk = false; wact.smile = 0.6f; }
            yield return FilmSay(null, "Under the burning disc of the Sun the High Priest stands blinking, like a man woken from a long and evil dream.");
            FilmEnd();
            if (show) { yield break; }
            LeaveArena();
            // Quest stage 2 for "sun" is set only on the real path, after LeaveArena and before
            // the autosave writes it.
            questStage["sun"] = 2;
            Sfx.Play("levelup", 0.7f, 1f);
            Say("The sanctum is clean. Berengaria is waiting in the atrium with Mystalvision.");
            Autosave();
        }

        /// <summary>
        /// Replays both films with show true, so neither queues combat nor changes quest state.
        /// </summary>
        private IEnumerator FilmTempleShow()
        {
            HallBegin(false, 7);
            yield return FilmTempleEntry(show: true);
            // A realtime wait is unaffected by Time.timeScale, so the pause holds even if time is
            // scaled.
            yield return new WaitForSecondsRealtime(0.3f);
            yield return FilmTempleWake(show: true);
            // Guarded because the wake film with show true never calls LeaveArena itself.
            if (arenaOn) { LeaveArena(); }
        }

        private void TempleBegin()
        {
            HallBegin(false, 7);
            // Runs the entry with show false, so it ends by queuing the fight.
            StartCoroutine(FilmTempleEntry(show: false));
        }

        private void TempleTick()
        {
            // Does anything only after the fight was queued, while no film is playing, the game is
            // in Explore and no encounter is pending, with templeWon still false, meaning the win
            // callback has not run.
            if (filmOn || templeWon || !templeFightAsked || state != State.Explore || encounterPending) { return; }
            LeaveArena();
            Say("You get out of the sanctum with your lives. The cult is still down there.");
        }

        /// <summary>Turns a cast member into a statue: every renderer gets the
        /// stone material, the originals are kept for the waking, and the
        /// model is posed and stopped.</summary>
        private FilmStatue FilmPetrify(string name, Material stone)
        {
            // Returns null when the name is not cast or its object is gone; FilmWake accepts that
            // null.
            if (!hallCast.TryGetValue(name, out GameObject root) || root == null) { return null; }
            FilmStatue s = new FilmStatue { g = root, fm = FilmModel(name) };
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>())
            {
                s.rends.Add(r);
                // rends and orig are parallel lists: index i in orig holds the material array of
                // renderer i, which FilmWake relies on.
                s.orig.Add(r.sharedMaterials);
                Material[] sm = new Material[r.sharedMaterials.Length];
                // Every slot gets the same stone material, and the slot count is kept so the
                // renderer's submeshes still line up.
                for (int i = 0; i < sm.Length; i++) { sm[i] = stone; }
                r.sharedMaterials = sm;
            }
            if (s.fm != null)
            {
                s.fm.Pose();
                // Posed first, then the model component is disabled so the pose holds without
                // further updates.
                s.fm.enabled = false;
            }
            return s;
        }

        private void FilmWake(FilmStatue s)
        {
            // The awake flag makes a second call a no-op, so materials are restored and Hit played
            // only once.
            if (s == null || s.awake) { return; }
            s.awake = true;
            for (int i = 0; i < s.rends.Count; i++)
            {
                // Renderers destroyed since petrifying are skipped; the others get back their
                // original arrays by matching index.
                if (s.rends[i] != null) { s.rends[i].sharedMaterials = s.orig[i]; }
            }
            if (s.fm != null)
            {
                s.fm.enabled = true;
                // The model is enabled again before Hit, since it was disabled while the figure
                // was stone.
                s.fm.Hit();
            }
        }
    }
}
