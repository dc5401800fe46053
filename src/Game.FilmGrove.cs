/*
 * Stages the grove cutscene for the Mystic Woods. FilmGrove opens the take with FilmBegin, dresses
 * the set through FilmGroveSet, and places four frozen tree foes and the party. It then runs timed
 * camera, walk and sound beats through FilmRun and FilmWait, with shared fields such as filmPos
 * and filmShake updated along the way, and closes with FilmEnd. ArrivalLine is a separate lookup
 * of narration text by map id.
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
        /// The grove and its approach, built once per FILM take: green fog, a
        /// mossy floor, scattered trees, a ring of standing stones, shafts of
        /// light and drifting motes.
        /// </summary>
        void FilmGroveSet(out Material bark, out Material leaf)
        {
            Color night = new Color(0.22f, 0.36f, 0.24f);
            RenderSettings.fogColor = night;
            RenderSettings.fogDensity = 0.022f;
            RenderSettings.ambientLight = new Color(0.36f, 0.48f, 0.36f);
            cam.backgroundColor = night;
            Material floor = FilmRock(new Color(0.3f, 0.44f, 0.24f), 6, 20f);
            bark = FilmRock(new Color(0.36f, 0.27f, 0.18f), 9, 2f);
            leaf = FilmMat(new Color(0.16f, 0.36f, 0.16f), 0.1f, 0f);
            Material bone = FilmMat(new Color(0.5f, 0.52f, 0.5f), 0.12f, 0f);
            PitObj("Moss", FR, FilmDisc(140f, 0f, 36, 8f), floor);
            // A fixed seed gives the same tree layout on every take.
            System.Random rng = new System.Random(93);
            for (int i = 0; i < 90; i++)
            {
                float a = (float)rng.NextDouble() * Mathf.PI * 2f;
                // Trees fall in a ring 12 to 82 units from the arena centre at z 14.
                float r = 12f + (float)rng.NextDouble() * 70f;
                Vector3 at = new Vector3(Mathf.Sin(a) * r, 0f, 14f + Mathf.Cos(a) * r);
                // Trees are skipped in the lane the party walks up along x 0. For example, an
                // angle of pi at radius 20 lands near (0, -6) and is dropped.
                if (Mathf.Abs(at.x) < 4f && at.z < 14f) continue; // the party's path
                FilmTree(at, 7f + (float)rng.NextDouble() * 9f, bark, leaf, null);
            }
            // An arena of standing stones around the bout.
            for (int i = 0; i < 9; i++)
            {
                // Nine stones sit at 40 degree steps on a radius-7 ring around the arena. Their
                // heights cycle through 3.4, 4.0 and 4.6, and their tilts through -4, 0 and 4
                // degrees.
                float a = i / 9f * Mathf.PI * 2f;
                FilmBox(new Vector3(Mathf.Sin(a) * 7f, 1.7f, 14f + Mathf.Cos(a) * 7f),
                    new Vector3(1.3f, 3.4f + (i % 3) * 0.6f, 0.8f), bone, null).transform
                    .localRotation = Quaternion.Euler((i % 3 - 1) * 4f, a * Mathf.Rad2Deg, (i % 2) * 5f);
                // Stones 0, 3 and 6 each get a lintel, set 0.35 radians further round the ring.
                // Adding 90 degrees to its yaw turns the lintel to lie along the ring rather than
                // across it.
                if (i % 3 == 0)
                    FilmBox(new Vector3(Mathf.Sin(a + 0.35f) * 7f, 3.8f,
                        14f + Mathf.Cos(a + 0.35f) * 7f),
                        new Vector3(4.8f, 0.6f, 0.9f), bone, null).transform
                        .localRotation = Quaternion.Euler(0f, (a + 0.35f) * Mathf.Rad2Deg + 90f, 0f);
            }
            Material shaft = PitSprite(HallShaftTex(), new Color(0.8f, 1f, 0.7f, 0.2f), 3050);
            // Seven light shafts step 3 units in x, from -9 to 9, and 3.5 units in z, from 4 to
            // 25, with each one yawed 30 degrees more than the last.
            for (int i = 0; i < 7; i++)
                HallQuad(FR, new Vector3(-9f + i * 3f, 8f, 4f + i * 3.5f),
                    new Vector3(0f, i * 30f, 14f), new Vector2(3f, 18f), shaft);
            FilmMotes(new Vector3(0f, 5f, 10f), new Color(0.7f, 0.9f, 0.4f, 0.8f), 18f, 16f, 0.5f, 0.1f, 7f, 0.03f);
        }

        /// <summary>
        /// FILM the grove of the Mystic Woods: the party walks into a clearing
        /// between four old trees, which wake at a blow, turn, close in and attack.
        /// </summary>
        IEnumerator FilmGrove()
        {
            // The take must be opened before the set is built and the actors are placed.
            FilmBegin("grove", true, 1, false);
            Material bark, leaf;
            FilmGroveSet(out bark, out leaf);
            // Four old trees stand where the camera is looking.
            string[] keys = { "Tree0", "Tree1", "Tree2", "Tree3" };
            Vector3[] spots = { new Vector3(-5.5f, 0f, 9f), new Vector3(5f, 0f, 11f),
                                new Vector3(-2f, 0f, 16f), new Vector3(8.5f, 0f, 17f) };
            List<GameObject> trees = new List<GameObject>();
            for (int i = 0; i < 4; i++)
            {
                // The trees face back toward the party, with yaws of 157.5, 172.5, 187.5 and
                // 202.5. Their scales alternate between 5.4 and 6.2.
                GameObject t = FilmActor(keys[i], "TreeMonster", spots[i],
                    180f + (i - 1.5f) * 15f, 5.4f + (i % 2) * 0.8f);
                // Only actors that were created go into the list, so the later loops are bounded
                // by trees.Count rather than by four.
                if (t != null) trees.Add(t);
                FoeModel m = FilmModel(keys[i]);
                if (m != null)
                {
                    // A battle persona is posed, then frozen until the trees wake.
                    m.Pose();
                    m.enabled = false;
                }
            }
            List<GameObject> heroes = FilmParty(new Vector3(0f, 0f, -10f), 0f, 1f);
            // These starting positions are the origin for FilmWalk on every frame of the run.
            List<Vector3> from = FilmSpots(heroes);
            FilmSound("WIND_Storm_Blowing_Howling_03_loop_mono", 0.12f, 0.6f, loop: true);
            FilmNote("The grove of the Mystic Woods. Hollin said the old trees have turned."
                       + " They look like trees.", null);
            FilmCam(new Vector3(3f, 2.4f, -16f), new Vector3(0f, 4f, 12f), 60f, straight: true);
            yield return FilmRun(7f, k =>
            {
                FilmWalk(heroes, from, new Vector3(0f, 0f, 8f), k, true);
                // The camera dollies in on an eased curve while the walk goes on.
                filmPos = Vector3.Lerp(new Vector3(3f, 2.4f, -16f), new Vector3(-2f, 1.6f, -6f), Ease(k));
            });
            FilmNote(null, null);
            // Over the party's shoulder at the nearest tree.
            FilmCam(new Vector3(-3.6f, 1.6f, 3f), spots[0] + Vector3.up * 3.6f, 44f, straight: true);
            yield return FilmWait(1.4f);
            Sfx.Play("chop", 0.9f, 0.4f);
            FilmSound("FRICTION_Stone_Slide_Rumble_03_mono", 0.5f, 1.5f, loop: false);
            filmShake = 0.04f;
            // Each model is re-enabled so it animates again, then Hit is called on it, all in the
            // same frame as the chop and the rumble.
            foreach (string k in keys)
            {
                FoeModel m = FilmModel(k);
                if (m != null) { m.enabled = true; m.Hit(); }
            }
            // The leaf burst starts at the crown of the first tree, 4.5 units up.
            ParticleSystem leaves = FilmBurst(spots[0] + Vector3.up * 4.5f, new Color(0.5f, 0.75f, 0.25f), 3f, 0.16f, 3f, 0.5f);
            leaves.Emit(70);
            yield return FilmWait(1.6f);
            FilmNote("Then the nearest one turns its whole body to look at you,"
                     + " and the others turn after it.", null);
            FilmCam(new Vector3(0.6f, 1.5f, -3.6f), new Vector3(0f, 3.4f, 12f), 62f, straight: true);
            foreach (string k in keys) { FoeModel m = FilmModel(k); if (m != null) m.SetWalking(true); }
            // The trees' current positions, taken now, are the start points of the advance below.
            List<Vector3> cams = FilmSpots(trees);
            Sfx.Play("mroar", 0.7f, 0.5f);
            yield return FilmRun(6f, k =>
            {
                for (int i = 0; i < trees.Count; i++)
                    trees[i].transform.localPosition = Vector3.Lerp(cams[i],
                        new Vector3(cams[i].x * 0.45f, 0f, 3.2f + i * 0.9f), k);
                // This fires near each ninth of the run. For example, k = 0.112 gives 1.008, and
                // the fraction 0.008 is below 0.05. How many frames fall in each window depends on
                // the frame rate.
                if (Mathf.Repeat(k * 9f, 1f) < 0.05f)
                {
                    Sfx.Play("chop", 0.6f, 0.45f);
                    filmShake = 0.03f;
                    // The leaves follow the lead tree, and the Count check keeps an empty list
                    // from throwing.
                    if (trees.Count > 0) leaves.transform.localPosition = trees[0].transform.localPosition + Vector3.up * 4.5f;
                    leaves.Emit(14);
                }
                filmPos = Vector3.Lerp(new Vector3(0.6f, 1.5f, -3.6f), new Vector3(0.9f, 1.4f, -5.2f), k);
            });
            // Attack is called on every tree model that exists, together with a final roar and a
            // heavier shake.
            foreach (string k in keys) { FoeModel m = FilmModel(k); if (m != null) m.Attack(); }
            Sfx.Play("mroar", 0.9f, 0.6f);
            filmShake = 0.08f;
            yield return FilmWait(0.8f);
            FilmNote(null, null);
            FilmEnd();
        }

        /// <summary>What the narrator says on arriving, by map id.</summary>
        static string ArrivalLine(int id)
        {
            // Only ids 81, 87 and 90 have their own lines. Every other id gets the bridges line.
            switch (id)
            {
                case 81: return "Quag. A town on stilts, in a marsh that would like it back.";
                case 87: return "Freeport. Smiths, wizards and thieves, and no law that a coin cannot bend.";
                case 90: return "Lansk. Stamped papers, drawn swords, and a toll at every door.";
                default: return "The bridges of Lansk. Every crossing has its gate,"
                             + " and every gate its sleepers.";
            }
        }
    }
}
