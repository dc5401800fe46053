/*
 * Two scripted cutscenes are built here, each as a coroutine that assembles a scene under FR,
 * animates it through FilmRun steps and closes with FilmEnd. FilmVoyage builds a ship or a rowboat
 * with its crew on an open sea. Instead of moving the boat forward, it slides a "passing world" of
 * islands backwards, and one sailing closure drives the rocking, water scroll, oars and splashes
 * in both of its camera shots. FilmEscape builds a stone wall with a breach, plus huts, a path and
 * trees from FilmTree. It then walks the party through the breach in three shots and ends on a
 * spoken line. Both steer the shared film fields (filmPos, filmLook, filmBlack, filmWhite) from
 * inside the per-step lambdas.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace DragonWars
{
    public partial class Game : MonoBehaviour
    {
        /// <summary>
        /// The dest string picks the caption and seeds the island layout. The rowboat flag switches
        /// the model, crew seating, speed, shot length and camera scale.
        /// </summary>
        IEnumerator FilmVoyage(string dest, bool rowboat = false)
        {
            FilmBegin("voyage", true, 1, false);
            // One colour serves as both fog and camera background, so the far edge of the sea
            // fades into the backdrop.
            Color sky = new Color(0.66f, 0.76f, 0.86f);
            RenderSettings.fogColor = sky; RenderSettings.fogDensity = 0.0042f;
            RenderSettings.ambientLight = new Color(0.60f, 0.64f, 0.70f);
            cam.backgroundColor = sky;
            // This material instance is kept because the sailing closure scrolls its
            // mainTextureOffset to make the water move.
            Material water = new Material(Shader.Find("Standard")) { mainTexture = ProceduralArt.Water(new Color(0.05f, 0.2f, 0.4f), new Color(0.55f, 0.78f, 0.95f), 3) };
            water.mainTextureScale = new Vector2(170, 170); water.SetFloat("_Glossiness", 0.86f);
            // The sharedMaterial is set to the same instance so the offset changes made in sailing
            // show on this disc.
            PitObj("Sea", FR, FilmDisc(600f, 0f, 48, 600f), water).GetComponent<Renderer>().sharedMaterial = water;
            FilmSun(new Vector3(40f, 205f, 0f), new Color(1f, 0.96f, 0.86f), 1.1f);
            Material bark = FilmMat(new Color(0.30f, 0.20f, 0.12f), 0.2f), plank = new Material(Shader.Find("Standard")) { mainTexture = ProceduralArt.Planks(new Color(0.55f, 0.40f, 0.25f), 3) };
            plank.mainTextureScale = new Vector2(2, 6);
            Material gold = FilmMat(new Color(0.7f, 0.5f, 0.18f), 0.5f, 0.5f), sailM = FilmMat(new Color(0.9f, 0.86f, 0.74f), 0.1f), red = FilmMat(new Color(0.6f, 0.12f, 0.1f), 0.1f);
            Material rockG = FilmRock(new Color(0.40f, 0.42f, 0.40f), 5, 3f), rockD = FilmRock(new Color(0.30f, 0.42f, 0.26f), 9, 3f);
            // Every hull part is parented to this transform, so the bob and roll applied to it in
            // sailing carry the whole boat.
            Transform ship = new GameObject(rowboat ? "The ferryman's boat" : "The ship").transform; ship.SetParent(FR, false);
            // This stays null for the rowboat, and sailing checks for that before scaling the
            // sail.
            Transform sail = null;
            if (!rowboat)
            {
                FilmBox(new Vector3(0, 0.55f, 0), new Vector3(3.2f, 1.7f, 9.0f), bark, ship);
                FilmBox(new Vector3(0, 1.42f, 0), new Vector3(3.0f, 0.08f, 8.8f), plank, ship);
                // The sd value mirrors each piece to port (-1) and starboard (+1). The bow boards
                // are yawed by -sd*27 degrees so they angle inward toward the prow.
                foreach (float sd in new[] { -1f, 1f })
                {
                    FilmBox(new Vector3(sd * 0.82f, 0.55f, 5.9f), new Vector3(0.3f, 1.7f, 3.6f), bark, ship).transform.localRotation = Quaternion.Euler(0, -sd * 27, 0);
                    FilmBox(new Vector3(sd * 1.58f, 1.75f, 0), new Vector3(0.12f, 0.6f, 9.0f), bark, ship);
                    FilmBox(new Vector3(sd * 1.58f, 2.05f + 0.03f, 0), new Vector3(0.18f, 0.08f, 9.1f), gold, ship);
                }
                FilmBox(new Vector3(0f, 0.9f, 5.2f), new Vector3(1.6f, 1.0f, 2.4f), bark, ship);
                FilmBox(new Vector3(0f, 1.9f, 7.7f), new Vector3(0.2f, 1.6f, 0.2f), gold, ship).transform.localRotation = Quaternion.Euler(35, 0, 0);
                FilmBox(new Vector3(0, 2.1f, -3.6f), new Vector3(3.2f, 1.4f, 2.2f), bark, ship);
                FilmBox(new Vector3(0, 2.84f, -3.6f), new Vector3(3.0f, 0.08f, 2.1f), plank, ship);
                FilmBox(new Vector3(0, 0.2f, -4.8f), new Vector3(0.16f, 1.8f, 0.9f), bark, ship);
                FilmPrim(PrimitiveType.Cylinder, new Vector3(0, 6.2f, 0.6f), new Vector3(0.26f, 4.9f, 0.26f), bark, ship);
                FilmBox(new Vector3(0, 9.6f, 0.6f), new Vector3(7f, 0.2f, 0.2f), bark, ship);
                FilmBox(new Vector3(0, 3.6f, 0.6f), new Vector3(6.2f, 0.16f, 0.16f), bark, ship);
                // The sail gets its own transform so sailing can pulse its scale as a light
                // billow.
                sail = new GameObject("Sail").transform; sail.SetParent(ship, false); sail.localPosition = new Vector3(0, 6.6f, 0.78f);
                HallQuad(sail, Vector3.zero, Vector3.zero, new Vector2(6.4f, 5.7f), sailM);
                // A second quad, turned 180 degrees and set 0.01 behind the first, gives the sail
                // a back face.
                HallQuad(sail, new Vector3(0, 0, 0.01f), new Vector3(0, 180, 0), new Vector2(6.4f, 5.7f), sailM);
                // Four stripes sit on each face, at -0.012 in front and 0.022 behind, so they lie
                // just off the cloth on both sides.
                foreach (float sx in new[] { -2.4f, -1.2f, 1.2f, 2.4f })
                {
                    HallQuad(sail, new Vector3(sx, 0, -0.012f), Vector3.zero, new Vector2(0.5f, 5.7f), red);
                    HallQuad(sail, new Vector3(sx, 0, 0.022f), new Vector3(0, 180, 0), new Vector2(0.5f, 5.7f), red);
                }
                // Six rows times two sides make twelve shields, red on even rows and gold on odd
                // ones. They run 1.15 apart along z, from -2.6 to 3.15 at i=5, and the 90-degree
                // roll turns each disc outward.
                for (int i = 0; i < 6; i++)
                    foreach (float sd in new[] { -1f, 1f })
                    {
                        GameObject sh = PitObj("Shield", ship, FilmDisc(0.42f, 0f, 16, 0f), i % 2 == 0 ? red : gold);
                        sh.transform.localPosition = new Vector3(sd * 1.66f, 1.72f, -2.6f + i * 1.15f);
                        sh.transform.localRotation = Quaternion.Euler(0, 0, -sd * 90f);
                    }
                FilmBox(new Vector3(0, 2.6f, 8.2f), new Vector3(0.34f, 0.5f, 0.90f), gold, ship).transform.localRotation = Quaternion.Euler(-20, 0, 0);
                FilmBox(new Vector3(0, 2.2f, -4.9f), new Vector3(0.2f, 2.2f, 0.2f), gold, ship).transform.localRotation = Quaternion.Euler(-25, 0, 0);
                // The emblem is built as a front and a back disc, rotated -90 and +90 about x, so
                // it can be seen from both sides of the sail.
                GameObject sun = PitObj("Sail sun", sail, FilmDisc(1.1f, 0f, 24, 0f), red);
                sun.transform.localPosition = new Vector3(0, 0.2f, -0.02f); sun.transform.localRotation = Quaternion.Euler(-90, 0, 0);
                GameObject sun2 = PitObj("Sail sun back", sail, FilmDisc(1.1f, 0f, 24, 0f), red);
                sun2.transform.localPosition = new Vector3(0, 0.2f, 0.03f); sun2.transform.localRotation = Quaternion.Euler(90, 0, 0);
                HallQuad(ship, new Vector3(0.9f, 10.6f, 0.6f), new Vector3(0, 90, 0), new Vector2(1.8f, 0.6f), red);
                HallQuad(ship, new Vector3(0.9f, 10.6f, 0.6f), new Vector3(0, -90, 0), new Vector2(1.8f, 0.6f), red);
                FilmBox(new Vector3(0, 3.5f, -4.5f), new Vector3(0.08f, 1.2f, 0.08f), gold, ship);
                FilmPrim(PrimitiveType.Sphere, new Vector3(0, 4.2f, -4.5f), Vector3.one * 0.3f, FilmGlow(new Color(1f, 0.6f, 0.25f), 1.1f), ship);
            }
            else
            {
                FilmBox(new Vector3(0, 0.2f, 0), new Vector3(1.5f, 0.5f, 4.2f), bark, ship);
                FilmBox(new Vector3(0, 0.42f, 0), new Vector3(1.3f, 0.06f, 4.0f), plank, ship);
                foreach (float sd in new[] { -1f, 1f })
                {
                    FilmBox(new Vector3(sd * 0.40f, 0.2f, 2.6f), new Vector3(0.18f, 0.5f, 1.6f), bark, ship).transform.localRotation = Quaternion.Euler(0, -sd * 28, 0);
                    FilmBox(new Vector3(sd * 0.74f, 0.6f, 0), new Vector3(0.08f, 0.34f, 4.2f), bark, ship);
                    // The oars are named so that sailing can find them with ship.Find each frame
                    // and swing them.
                    FilmBox(new Vector3(sd * 1.6f, 0.55f, -0.3f), new Vector3(2.4f, 0.06f, 0.1f), gold, ship).name = sd < 0 ? "OarL" : "OarR";
                }
                FilmBox(new Vector3(0, 1.1f, -1.9f), new Vector3(0.06f, 1.5f, 0.06f), bark, ship);
                FilmPrim(PrimitiveType.Sphere, new Vector3(0, 1.9f, -1.9f), Vector3.one * 0.22f, FilmGlow(new Color(1f, 0.6f, 0.25f), 1.1f), ship);
            }
            // FilmParty places the crew first. The branches below then overwrite each member's
            // local position for this boat.
            var crew = FilmParty(new Vector3(0, rowboat ? 0.45f : 1.46f, rowboat ? 0.4f : 2.2f), 0f, rowboat ? 0.42f : 0.62f);
            if (rowboat)
            {
                for (int i = 0; i < crew.Count; i++)
                {
                    // In the rowboat, i%2 picks the side and i/2 (integer division) picks the
                    // bench. For example, i=3 sits at x 0.30 and z 1.30-0.75=0.55.
                    crew[i].transform.localPosition = new Vector3(i % 2 == 0 ? -0.30f : 0.30f, 0.45f, 1.30f - i / 2 * 0.75f);
                }
            }
            else
            {
                // Each entry packs deck x into x, deck z into y and yaw in degrees into z. Only
                // the shorter of crew and deck is used, so any extra crew keep the positions
                // FilmParty gave them.
                var deck = new Vector3[] { new Vector3(-0.45f, 5.2f, -8f), new Vector3(0.5f, 4.5f, 14f), new Vector3(-1.1f, 2.6f, -78f), new Vector3(1.1f, 1.7f, 74f), new Vector3(0.6f, -0.7f, 24f), new Vector3(-0.85f, -1.6f, -38f), new Vector3(0.15f, 2.9f, 0f) };
                for (int i = 0; i < crew.Count && i < deck.Length; i++)
                {
                    crew[i].transform.localPosition = new Vector3(deck[i].x, 1.46f, deck[i].y);
                    crew[i].transform.localRotation = Quaternion.Euler(0, deck[i].z, 0);
                }
            }
            // The world position is kept while reparenting, so each member stays where it was just
            // placed and from then on bobs and rolls with the ship. Null entries are skipped.
            foreach (GameObject c in crew) { if (c != null) c.transform.SetParent(ship, true); }
            // The helmsman stands aft. On the ship that is the raised stern deck (2.88, just above
            // its planks at 2.84). In the rowboat it is the rear of the boat.
            GameObject helm = FilmActor("Helmsman", rowboat ? "BRB_Worker_brown" : "BRB_Light_Infantry_A_brown", new Vector3(0f, rowboat ? 0.45f : 2.88f, rowboat ? -1.4f : -3.6f), 0f, 1.75f);
            if (helm != null) helm.transform.SetParent(ship, true);
            // Islands and the far shore hang under this transform, which sailing slides backwards
            // to fake forward motion.
            Transform world = new GameObject("Passing world").transform; world.SetParent(FR, false);
            // The seed depends only on the length of dest, so equal-length destinations get the
            // same islands. For example, a 6-letter name gives seed 45, and a null dest uses 5.
            var rnd = new System.Random(dest != null ? dest.Length * 7 + 3 : 5);
            for (int i = 0; i < 16; i++)
            {
                // Even islands go left and odd ones go right, 45 to 195 units from the centreline.
                // Along z they are spaced 38 apart from -40 with up to 20 of jitter, so the last
                // one lands between 530 and 550.
                float off = (i % 2 == 0 ? -1f : 1f) * (45f + (float)rnd.NextDouble() * 150f), z = -40f + i * 38f + (float)rnd.NextDouble() * 20f;
                float h = 8f + (float)rnd.NextDouble() * 22f;
                // Islands get height 8 to 30 and a base radius of 3 to 25. Every third one
                // (i%3==0) uses the grey rock and the rest the green.
                PitObj("Island", world, PitCone(h, h * 0.06f, -1f, 3f + (float)rnd.NextDouble() * 22f, 9, true, false, 3f), i % 3 == 0 ? rockG : rockD).transform.localPosition = new Vector3(off, 0, z);
            }
            // The far shore sits at z 430 inside the moving world. At 16 units per second over the
            // two half-dur shots (11 s in all), the world moves at most 176, so the shore only
            // draws nearer and stays ahead.
            Transform far = new GameObject("The far shore").transform; far.SetParent(world, false); far.localPosition = new Vector3(0, 0, 430);
            PitObj("Shore", far, PitCone(120f, 70f, -1f, 6f, 16, false, false, 6f), rockD);
            PitObj("Shore top", far, FilmDisc(70f, 6f, 16, 6), rockD);
            PitObj("Hill", far, PitCone(50f, 6f, 5f, 46f, 9, true, false, 4f), rockG).transform.localPosition = new Vector3(-20, 0, 20);
            PitObj("Hill 2", far, PitCone(36f, 4f, 5f, 30f, 8, true, false, 4f), rockG).transform.localPosition = new Vector3(40, 0, 10);
            // The wake motes are emitted near the bow. They are smaller and fewer for the rowboat.
            ParticleSystem tr = FilmMotes(new Vector3(0f, 0.1f, rowboat ? 2.4f : 6.4f), new Color(1f, 1f, 1f, 0.9f), rowboat ? 25f : 70f, rowboat ? 0.4f : 0.9f, 1.2f, rowboat ? 0.35f : 0.7f, 1.6f, 0.2f);
            // The velocity is set in world space so the motes stream straight back along -z
            // however the ship rolls.
            var vel = tr.velocityOverLifetime; vel.enabled = true; vel.space = ParticleSystemSimulationSpace.World;
            vel.x = new ParticleSystem.MinMaxCurve(-1.5f, 1.5f); vel.y = new ParticleSystem.MinMaxCurve(0f, 0f);
            vel.z = new ParticleSystem.MinMaxCurve(rowboat ? -3f : -7f, rowboat ? -1.5f : -4f);
            FilmSound("WIND_Storm_Blowing_Howling_03_loop_mono", 0.2f, 0.75f, true);
            // sc scales the boat's bob and the camera offsets. It halves them for the smaller
            // rowboat.
            float speed = rowboat ? 5f : 16f, dur = rowboat ? 9f : 11f, sc = rowboat ? 0.5f : 1f;
            // This counts down to the next splash sound and starts at zero, so the first frame
            // plays one.
            float splash = 0f;
            FilmNote(dest != null ? (rowboat ? "The ferryman rows for " + dest + "." : "Under sail for " + dest + ".") : "Under sail on the waters of Dilmun.");
            // Unscaled time is used throughout, so the motion ignores Time.timeScale.
            float t0 = Time.unscaledTime;
            FilmCam(new Vector3(11f, 2.4f, 13f) * sc, new Vector3(0f, 3.2f, 0f) * sc, 56f, true);
            // Both shots call this closure. t is seconds since t0 and dt is the frame's unscaled
            // delta.
            System.Action<float,float> sailing = (t, dt) =>
            {
                // The boat heaves ±0.16*sc, pitches ±2.2 degrees and rolls ±3 degrees. Each motion
                // uses a different frequency, so the three rarely line up.
                ship.localPosition = new Vector3(0, Mathf.Sin(t * 1.3f) * 0.16f * sc, 0);
                ship.localRotation = Quaternion.Euler(Mathf.Sin(t * 0.9f) * 2.2f, 0, Mathf.Sin(t * 1.1f) * 3f);
                world.localPosition += Vector3.back * speed * dt;
                // The water scrolls at speed/3.5 texture units per second, tying its drift to how
                // fast the world passes.
                water.mainTextureOffset += new Vector2(0, speed * dt / 3.5f);
                // The sail pulses by ±1.5% at 2.3 rad/s.
                if (sail != null) sail.localScale = new Vector3(1, 1, 1) * (1f + Mathf.Sin(t * 2.3f) * 0.015f);
                if (rowboat)
                {
                    // The oars yaw in opposite directions by ±28 degrees and are tilted ±14
                    // degrees, so they stroke as a mirrored pair.
                    float ang = Mathf.Sin(t * 2.4f) * 28f;
                    Transform oarL = ship.Find("OarL"), oarR = ship.Find("OarR");
                    if (oarL != null) oarL.localRotation = Quaternion.Euler(0, ang, -14f);
                    if (oarR != null) oarR.localRotation = Quaternion.Euler(0, -ang, 14f);
                }
                // Each splash resets the timer to a random 1.2 to 2.4 s and plays at volume 0.25
                // with a pitch between 0.7 and 1.
                splash -= dt; if (splash < 0f) { splash = UnityEngine.Random.Range(1.2f, 2.4f); Sfx.Play("splash", 0.25f, UnityEngine.Random.Range(0.7f, 1f)); }
                // A single filmNext request is consumed here and turned into filmSkipAll.
                if (filmNext) { filmNext = false; filmSkipAll = true; }
            };
            yield return FilmRun(dur * 0.5f, (k) =>
            {
                sailing(Time.unscaledTime - t0, Time.unscaledDeltaTime);
                // The first shot moves from beside the bow to off the quarter, scaled by sc for
                // the rowboat.
                filmPos = Vector3.Lerp(new Vector3(11f, 2.4f, 13f), new Vector3(8f, 3.4f, -2f), Ease(k)) * sc;
            });
            // The second shot looks forward from behind the stern. Only the camera position is
            // scaled by sc; the look target at z 40 is not.
            FilmCam(new Vector3(-1.2f, 7.5f, -13f) * sc, new Vector3(0f, 3f, 40f), 60f, true);
            yield return FilmRun(dur * 0.5f, (k) =>
            {
                sailing(Time.unscaledTime - t0, Time.unscaledDeltaTime);
                filmPos = Vector3.Lerp(new Vector3(-1.2f, 7.5f, -13f), new Vector3(1.4f, 5f, -9f), Ease(k)) * sc;
                // The screen darkens only in the last 18% of the shot. For example, k=0.91 gives
                // 0.5 and k=1 gives full black.
                filmBlack = Mathf.Clamp01((k - 0.82f) / 0.18f);
            });
            FilmEnd();
        }

        /// <summary>
        /// Unity's cylinder primitive is 2 units tall, so a y scale of 0.3h centred at 0.3h makes a
        /// trunk from the ground to 0.6h. For h=10 that is a trunk up to 6, with crowns centred at
        /// 6.8 and 9.
        /// </summary>
        void FilmTree(Vector3 p, float h, Material bark, Material leaf, Transform parent = null)
        {
            FilmPrim(PrimitiveType.Cylinder, p + Vector3.up * h * 0.3f, new Vector3(h * 0.09f, h * 0.3f, h * 0.09f), bark, parent);
            FilmPrim(PrimitiveType.Sphere, p + Vector3.up * h * 0.68f, new Vector3(h * 0.62f, h * 0.5f, h * 0.62f), leaf, parent);
            FilmPrim(PrimitiveType.Sphere, p + new Vector3(h * 0.12f, h * 0.9f, -h * 0.08f), new Vector3(h * .42f, h * .36f, h * .42f), leaf, parent);
        }

        IEnumerator FilmEscape()
        {
            FilmBegin("escape", true, 1, false);
            // These materials are shared by many boxes below, and each is built only once per
            // film.
            Material grass = FilmRock(new Color(.42f, .56f, .30f), 6, 40f), stone = FilmStone(new Color(.42f, .40f, .38f), 4, 50f, 9f), black = FilmMat(new Color(0.05f, 0.05f, 0.05f), 0.1f), dust = FilmRock(new Color(0.24f, 0.21f, 0.18f), 9, 14), plank = new Material(Shader.Find("Standard")) { mainTexture = ProceduralArt.Planks(new Color(0.30f, 0.24f, 0.18f), 4) };
            plank.mainTextureScale = new Vector2(2, 3); Material dirt = FilmRock(new Color(.60f, .52f, .38f), 12, 30f);
            PitObj("Dilmun", FR, FilmDisc(400f, 0f, 40, 10f), grass);
            // The dust patch covers z from -118 to -2, the side of the wall the party starts on.
            FilmBox(new Vector3(0, 0.02f, -60), new Vector3(240f, 0.04f, 116f), dust);
            foreach (float side in new[] { -1f, 1f })
            {
                // The wall halves are 120 long and centred at ±61.2, so their inner ends stop at
                // ±1.2 and leave a 2.4-wide gap. Thirty merlons per side run every 4 units from 3
                // to 119.
                FilmBox(new Vector3(side * 61.2f, 9, 0), new Vector3(120f, 18, 5f), stone);
                for (int g = 0; g < 30; g++) FilmBox(new Vector3(side * (3f + g * 4f), 18.7f, 2.1f), new Vector3(2.2f, 1.4f, 0.8f), stone);
            }
            // This block fills the gap from 5 to 18 high. The black slab below it, 0 to 5 high, is
            // the dark breach.
            FilmBox(new Vector3(0, 11.5f, 0), new Vector3(2.6f, 13f, 5f), stone);
            FilmBox(new Vector3(0, 2.5f, .6f), new Vector3(2.4f, 5f, .3f), black);
            // Nine rubble stones sit in three columns (g%3) and rise by row (g/3). The g%2 term
            // puts them alternately at z -2.9 and 2.7, so rubble lies on both sides of the wall.
            for (int g = 0; g < 9; g++) FilmBox(new Vector3(-1.4f + g % 3 * 1.3f, 0.25f + g / 3 * .2f, -2.9f + g % 2 * 5.6f), new Vector3(.9f, .5f, .7f), stone).transform.localRotation = Quaternion.Euler(g * 17f, g * 40f, g * 11f);
            foreach (float fx in new[] { -34f, 34f })
            {
                PitObj("Tower", FR, PitCone(5f, 4.6f, 0f, 26f, 12, false, false, 6f), stone).transform.localPosition = new Vector3(fx, 0f, 0f);
                PitObj("Tower roof", FR, PitCone(5.6f, 0.2f, 26f, 32f, 12, false, false, 4f), plank).transform.localPosition = new Vector3(fx, 0, 0);
            }
            // The fixed seed gives the same village every run. The tree loop draws from the same
            // generator after the huts, so its layout depends on the hut loop's draw count.
            System.Random rnd = new System.Random(71);
            for (int i = 0; i < 40; i++)
            {
                // The value in z is used as the box's x and the value in x as its z. The huts
                // therefore spread from -70 to 70 across and from -8 to -78 behind the wall.
                float z = -70f + (float)rnd.NextDouble() * 140f, x = -8f - (float)rnd.NextDouble() * 70f, hgt = 3f + (float)rnd.NextDouble() * 4f, wid = 4f + (float)rnd.NextDouble() * 4f;
                FilmBox(new Vector3(z, hgt * .5f, x), new Vector3(wid, hgt, wid), plank).transform.localRotation = Quaternion.Euler(0f, (float)rnd.NextDouble() * 30f, (float)rnd.NextDouble() * 6f - 3f);
                // Every fifth hut (8 of 40) gets a smoke emitter at its roof height.
                if (i % 5 == 0) PitEmitter(FR, new Vector3(z, hgt, x), .8f, 6f, new Vector2(3f, 6f), new Vector2(6f, 10f), 2.2f, PitGrad(new Color(.30f, .28f, .26f), new Color(.25f, .23f, .22f), new Color(.2f, .19f, .18f), .55f), -.02f, true);
            }
            // Twenty-six strips make a winding path. x follows sin(0.35g)*9, z runs from 6 to 231,
            // and each strip's yaw follows cos of the same angle, so the strips turn with the
            // curve.
            for (int g = 0; g < 26; g++) FilmBox(new Vector3(Mathf.Sin(g * .35f) * 9f, 0.03f, 6f + g * 9f), new Vector3(4.5f, 0.05f, 10f), dirt).transform.localRotation = Quaternion.Euler(0f, Mathf.Cos(g * .35f) * 18f, 0f);
            FilmBox(new Vector3(3.6f, 1.2f, 14f), new Vector3(.16f, 2.4f, .16f), plank);
            FilmBox(new Vector3(4.1f, 2.1f, 14f), new Vector3(1.4f, .3f, .06f), plank);
            Material bark = FilmMat(new Color(.30f, .20f, .12f), .1f), leaf = FilmMat(new Color(.25f, .45f, .20f), .1f);
            // Angles from -π/2 to π/2 and radii of 30 to 190 about (0, 14) put all 46 trees in a
            // half-ring at z≥14, beyond the wall. Heights run from 5 to 10.
            for (int i = 0; i < 46; i++)
            {
                float z = (float)rnd.NextDouble() * Mathf.PI - Mathf.PI / 2f, wid = 30f + (float)rnd.NextDouble() * 160f;
                FilmTree(new Vector3(Mathf.Sin(z) * wid, 0f, 14f + Mathf.Cos(z) * wid), 5f + (float)rnd.NextDouble() * 5f, bark, leaf);
            }
            // The party starts at z -9 on the dust side. FilmSpots records the spots the walks are
            // measured from.
            var heroes = FilmParty(new Vector3(0f, 0f, -9f), 0f, .5f);
            var spot = FilmSpots(heroes);
            FilmSound("WIND_Storm_Blowing_Howling_03_loop_mono", .12f, .7f, true);
            FilmNote("Every wall has a weak place. Purgatory's is here: stone mortared in a hurry, a long time ago.");
            FilmCam(new Vector3(4.5f, 1.4f, -15f), new Vector3(0f, 3f, 0f), 55f, true);
            yield return FilmRun(6f, (k) =>
                {
                    FilmWalk(heroes, spot, new Vector3(0f, 0f, 6f), k, true);
                    filmPos = Vector3.Lerp(new Vector3(4.5f, 1.4f, -15f), new Vector3(1.6f, 1.6f, -9f), Ease(k));
                });
            // The spots are read again before each shot, so each FilmWalk offset starts from where
            // the party now stands.
            FilmNote(null); spot = FilmSpots(heroes);
            Sfx.Play("step_stone", .7f, .7f);
            FilmSound("DESTRUCTION_Rocks_01_mono", .5f, 1.3f, false);
            FilmCam(new Vector3(0f, 1.6f, -7f), new Vector3(0f, 1.8f, 10f), 62f, true);
            yield return FilmRun(4.5f, (k) =>
            {
                FilmWalk(heroes, spot, new Vector3(0f, 0f, 12f), k, true);
                filmPos = Vector3.Lerp(new Vector3(0f, 1.6f, -7f), new Vector3(0f, 1.7f, 4f), Ease(k));
                // The dip to black peaks at 0.75 when k≈0.357 and is back to zero at k≈0.714.
                // After k 0.72, filmWhite is held at least 0.55 for the flash of coming through.
                filmBlack = .75f * Mathf.Sin(Mathf.Clamp01(k * 1.4f) * Mathf.PI);
                if (k > .72f) filmWhite = Mathf.Max(filmWhite, .55f);
            });
            // filmBlack is cleared in case the last step left it above zero.
            filmBlack = 0; Sfx.Play("levelup", .8f, .9f);
            spot = FilmSpots(heroes);
            FilmNote("And beyond it, for the first time: sky.");
            // The camera cranes from inside the breach up to 30 high, looking down over the land
            // beyond.
            FilmCam(new Vector3(0f, 1.7f, 4f), new Vector3(0f, 6f, 80f), 66f, true);
            yield return FilmRun(7f, (k) =>
            {
                float e = Ease(k);
                FilmWalk(heroes, spot, new Vector3(0f, 0f, 9f), k, true);
                filmPos = Vector3.Lerp(new Vector3(0f, 1.7f, 4f), new Vector3(-16f, 30f, 44f), e);
                filmLook = Vector3.Lerp(new Vector3(0f, 6f, 80f), new Vector3(0f, 2f, 10f), e);
            });
            FilmNote(null);
            // The film waits on this line before FilmEnd tears the scene down.
            yield return FilmSay(null, "Behind you, the smoke of Purgatory. Ahead, all of Dilmun, and not one wall in it that was built to hold you.");
            FilmEnd();
        }
    }
}
