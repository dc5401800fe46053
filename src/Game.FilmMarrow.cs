/*
 * Builds a foggy pre-dawn street set from boxes, procedural materials, lights and actors, then
 * plays it as a timed cutscene coroutine. FilmBegin opens the film and FilmEnd closes it after the
 * last line of text. Each shot sets the camera with FilmCam, then yields FilmRun with a lambda
 * that gets a progress value k, which the code treats as running from 0 to 1. The lambdas move
 * actors and lights and write filmPos and filmLook to steer the camera. Actors placed by FilmActor
 * are read back from hallCast by name, and every use of one is null-checked.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace DragonWars
{
    public partial class Game : MonoBehaviour
    {
        // Marrow's murder: a gallery, lamplight, footsteps, a throat cut in the dark.
        IEnumerator FilmMarrowMeet()
        {
            FilmBegin("marrowmeet", true, 0, false);
            UnityEngine.Color fog = new UnityEngine.Color(0.1f, 0.085f, 0.07f);
            RenderSettings.ambientLight = new UnityEngine.Color(0.34f, 0.31f, 0.3f);
            RenderSettings.fogColor = fog; RenderSettings.fogDensity = 0.022f;
            // The background is set to the fog colour so that distant geometry and empty sky fade
            // into the same tone.
            cam.backgroundColor = fog;
            FilmSun(new UnityEngine.Vector3(52, 150, 0), new UnityEngine.Color(0.62f, 0.68f, 0.95f), 0.55f); // grey pre-dawn
            Material timber = new Material(Shader.Find("Standard")) { mainTexture = ProceduralArt.Planks(new UnityEngine.Color(0.34f, 0.25f, 0.17f), 4) };
            timber.mainTextureScale = new UnityEngine.Vector2(1.5f, 4); timber.SetFloat("_Glossiness", 0.05f);
            Material render = new Material(Shader.Find("Standard")) { mainTexture = ProceduralArt.Planks(new UnityEngine.Color(0.27f, 0.22f, 0.18f), 9) };
            render.mainTextureScale = new UnityEngine.Vector2(2, 5); render.SetFloat("_Glossiness", 0.05f);
            Material cobble = FilmRock(new UnityEngine.Color(0.24f, 0.2f, 0.16f), 6, 6f);
            Material dark = FilmMat(new UnityEngine.Color(0.07f, 0.06f, 0.05f), 0.1f, 0f);
            Material iron = FilmMat(new UnityEngine.Color(0.12f, 0.12f, 0.13f), 0.4f, 0.5f);
            FilmBox(new UnityEngine.Vector3(0, -0.15f, 6), new UnityEngine.Vector3(30, 0.3f, 50), cobble);
            // a long gallery of leaning houses, eaves nearly meeting overhead
            System.Random rng = new System.Random(71);
            // The fixed seed gives the same street on every playback. The draws come in a fixed
            // order: h and w are drawn before the gap check, so the skipped house still uses up
            // two values. Reordering any call reshuffles every house after it.
            for (int i = 0; i < 9; i++)
            {
                foreach (float side in new[] { -1f, 1f })
                {
                    // Rows are 4.2 apart, so z runs from -12 at i=0 to 21.6 at i=8. Height is 3.6
                    // to 6.2 and width is 3.2 to 4.6.
                    float z = -12 + i * 4.2f, h = 3.6f + (float)rng.NextDouble() * 2.6f, w = 3.2f + (float)rng.NextDouble() * 1.4f;
                    // At i=5, z = -12 + 21 = 9. That is the centre of the doorway and alley built
                    // below on the +x side.
                    if (side > 0 && i == 5) continue; // a gap: the alley mouth
                    // The centre x = side*(2.3 + w/2) keeps every facade's inner face at |x| = 2.3
                    // whatever its width. The material flips on (i + side) parity, so neighbours
                    // and the houses facing each other differ.
                    GameObject hw = FilmBox(new UnityEngine.Vector3(side * (2.3f + w * 0.5f), h * 0.5f, z), new UnityEngine.Vector3(w, h, 4), (i + (side > 0 ? 1 : 0)) % 2 == 0 ? timber : render);
                    // Yaw is -3 to 3 degrees. Roll is side times -1 to 3 degrees, so most houses
                    // lean, and the two rows lean in mirror image.
                    hw.transform.localRotation = UnityEngine.Quaternion.Euler(0, (float)rng.NextDouble() * 6 - 3, side * ((float)rng.NextDouble() * 4 - 1));
                    // The eave is 1.1 wider than the house and centred 0.3 further in, so its
                    // inner edge sits at |x| = 1.45, over the street.
                    GameObject eave = FilmBox(new UnityEngine.Vector3(side * (2f + w * 0.5f), h + 0.12f, z), new UnityEngine.Vector3(w + 1.1f, 0.14f, 4.5f), render);
                    eave.transform.localRotation = UnityEngine.Quaternion.Euler(0, 0, side * -7);
                    // This is true for rows 1, 4 and 7. At x = 2.28 the window slab sits just
                    // proud of the facade plane at 2.3.
                    if (i % 3 == 1) FilmBox(new UnityEngine.Vector3(side * 2.28f, 1.5f, z), new UnityEngine.Vector3(0.06f, 0.9f, 0.8f), dark); // a dark window
                }
            }
            // the back-alley dead end: a wall closing the world, with a doorway in it
            FilmBox(new UnityEngine.Vector3(2.5f, 2.6f, 7.65f), new UnityEngine.Vector3(0.2f, 5.2f, 1.3f), render);
            // With the first jamb, this spans z 7.0 to 8.3 and 9.7 to 11.0. The lintel below
            // covers y 2.3 to 5.2, which leaves an opening 1.4 wide and 2.3 high centred on z = 9.
            FilmBox(new UnityEngine.Vector3(2.5f, 2.6f, 10.35f), new UnityEngine.Vector3(0.2f, 5.2f, 1.3f), render);
            FilmBox(new UnityEngine.Vector3(2.5f, 3.75f, 9f), new UnityEngine.Vector3(0.2f, 2.9f, 1.4f), render);
            // ---- a back alley, not a dead-boxed room ----
            FilmBox(new UnityEngine.Vector3(4.7f, 2.6f, 7.05f), new UnityEngine.Vector3(4.2f, 5.2f, 0.1f), render); // north alley wall
            // The alley walls, far wall and roof enclose x 2.6 to 6.8 and z 7 to 11 behind the
            // doorway, so a shot through the opening meets walls rather than fog.
            FilmBox(new UnityEngine.Vector3(4.7f, 2.6f, 10.95f), new UnityEngine.Vector3(4.2f, 5.2f, 0.1f), render); // south alley wall
            FilmBox(new UnityEngine.Vector3(6.75f, 2.6f, 9f), new UnityEngine.Vector3(0.1f, 5.2f, 4f), render);       // far alley wall
            FilmBox(new UnityEngine.Vector3(4.6f, 5.15f, 9f), new UnityEngine.Vector3(4.4f, 0.1f, 4f), render);       // overhang/roof slab
            // This dark slab at x = 4.4 reads as a second doorway deeper in the alley.
            FilmBox(new UnityEngine.Vector3(4.4f, 1.4f, 9f), new UnityEngine.Vector3(0.06f, 2.8f, 3.8f), dark);       // a doorway, set into the alley wall
            // rear apartments: small rooms with real walls
            FilmBox(new UnityEngine.Vector3(3.5f, 1.4f, 7.14f), new UnityEngine.Vector3(1.8f, 2.8f, 0.06f), dark);    // north apartment wall
            FilmBox(new UnityEngine.Vector3(3.5f, 1.4f, 10.86f), new UnityEngine.Vector3(1.8f, 2.8f, 0.06f), dark);   // south apartment wall
            FilmBox(new UnityEngine.Vector3(3.5f, 2.78f, 9f), new UnityEngine.Vector3(1.8f, 0.06f, 3.8f), dark);      // apartment ceiling slab
            // A door leaf beside the opening, turned 9 degrees so that it stands ajar.
            FilmBox(new UnityEngine.Vector3(2.27f, 1.13f, 7.68f), new UnityEngine.Vector3(0.07f, 2.25f, 1.25f), timber).transform.localRotation = UnityEngine.Quaternion.Euler(0, -9, 0);
            FilmBox(new UnityEngine.Vector3(2.3f, 2.4f, 9f), new UnityEngine.Vector3(0.2f, 0.2f, 1.7f), timber);       // a shutter hanging off one hinge
            FilmBox(new UnityEngine.Vector3(2.1f, 2.1f, 9.9f), new UnityEngine.Vector3(0.14f, 0.2f, 0.14f), iron);     // a nail with a rope off it
            // linen on a line strung between the buildings
            for (int li = 0; li < 4; li++)
            {
                // The four lines sit at z -4, 1.5, 7 and 12.5. Their height alternates between 3.9
                // and 4.3. Each one spans the street from x = -2.35 to 2.35.
                float rz = -4f + li * 5.5f, ry = 3.9f + (li % 2) * 0.4f;
                FilmBox(new UnityEngine.Vector3(0, ry, rz), new UnityEngine.Vector3(4.7f, 0.03f, 0.03f), dark);
                for (int t = 0; t < 4; t++)
                {
                    // Cloths hang 0.32 or 0.42 below the line, alternately.
                    float ty = ry - 0.32f - (t % 2) * 0.1f;
                    // Cloths step 1 apart from x = -1.5, and odd lines shift 0.3 to break up the
                    // rows. FilmMat is called once per cloth, so all sixteen get their own
                    // material, coloured by (t + li) % 3 and the parities.
                    GameObject cloth = FilmBox(new UnityEngine.Vector3(-1.5f + t * 1f + (li % 2) * 0.3f, ty, rz), new UnityEngine.Vector3(0.55f + (t % 3) * 0.12f, 0.6f + (t % 2) * 0.2f, 0.02f),
                        FilmMat(new UnityEngine.Color(0.42f + 0.12f * ((t + li) % 3), 0.38f + 0.05f * (t % 2), 0.3f + 0.08f * (li % 3)), 0.1f));
                    cloth.name = "Washing";
                    cloth.transform.localRotation = UnityEngine.Quaternion.Euler(0, 0, (t % 2 == 0) ? 3f : -4f);
                }
            }
            // The flame sits at the nail's position beside the doorway. The warm light next to it
            // gives the brand its glow.
            HallFlame(FR, new UnityEngine.Vector3(2.1f, 2f, 9.9f), 0.35f); // a brand on the wall by the doorway
            FilmLight(new UnityEngine.Vector3(1.7f, 2.1f, 9.6f), new UnityEngine.Color(1f, 0.66f, 0.34f), 8f, 1.3f, true);
            FilmBox(new UnityEngine.Vector3(-1.6f, 0.4f, 3), new UnityEngine.Vector3(0.8f, 0.8f, 0.8f), timber);
            FilmPrim(PrimitiveType.Cylinder, new UnityEngine.Vector3(1.7f, 0.5f, -2), new UnityEngine.Vector3(0.7f, 0.5f, 0.7f), render);
            FilmLight(new UnityEngine.Vector3(0, 5, 0), new UnityEngine.Color(0.55f, 0.5f, 0.6f), 18f, 1.1f, false);
            FilmLight(new UnityEngine.Vector3(0, 4, -9), new UnityEngine.Color(0.5f, 0.5f, 0.65f), 16f, 0.8f, false);
            // The light starts at zero intensity and is kept in hand: the patrol shot moves it and
            // fades it in as the guards' torch.
            Light far = FilmLight(new UnityEngine.Vector3(0, 2.2f, 27), new UnityEngine.Color(1f, 0.6f, 0.3f), 14f, 0f, false);
            FilmActor("Marrow", "BRB_Druid_B_brown", new UnityEngine.Vector3(2.85f, 0, 9), -135, 1.62f);
            // If Marrow is missing from hallCast, this stays null, and every later move of him is
            // skipped.
            GameObject marrow = hallCast.ContainsKey("Marrow") ? hallCast["Marrow"] : null;
            FilmActor("PatrolA", "BRB_Heavy_Infantry_A_black", new UnityEngine.Vector3(-9, 0, 26), 90, 1.95f); // two of Namtar's guards
            FilmActor("PatrolB", "BRB_Heavy_Infantry_B_black", new UnityEngine.Vector3(-10.4f, 0, 26.6f), 90, 1.95f);
            List<GameObject> heroes = FilmParty(new UnityEngine.Vector3(0, 0, -9), 0, 0.95f);
            // These starting spots are what FilmWalk interpolates from in the first shot.
            List<UnityEngine.Vector3> from = FilmSpots(heroes);

            FilmNote("A back alley of Purgatory. Someone has been watching you since the gate.", null);
            FilmCam(new UnityEngine.Vector3(0.6f, 4.6f, -16f), new UnityEngine.Vector3(0, 1.2f, 6), 58, true);
            // The camera drops from a high wide view behind the party to eye level near the alley,
            // and the look point swings onto the doorway.
            yield return FilmRun(6f, k => {
                FilmWalk(heroes, from, new UnityEngine.Vector3(0, 0, 11), k, true);
                filmPos = UnityEngine.Vector3.Lerp(new UnityEngine.Vector3(0.6f, 4.6f, -16f), new UnityEngine.Vector3(-1.3f, 1.5f, -3), Ease(k));
                filmLook = UnityEngine.Vector3.Lerp(new UnityEngine.Vector3(0, 1.2f, 6), new UnityEngine.Vector3(2.4f, 1.3f, 9), Ease(k));
            });
            FilmNote(null, null);

            // A hooded man steps out of the doorway with a light in his hand.
            GameObject mote = FilmPrim(PrimitiveType.Sphere, new UnityEngine.Vector3(2.0f, 1.3f, 8.6f), UnityEngine.Vector3.one * 0.12f, FilmGlow(new UnityEngine.Color(1f, 0.85f, 0.5f), 4f));
            Light moteLight = FilmLight(UnityEngine.Vector3.zero, new UnityEngine.Color(1f, 0.8f, 0.45f), 13f, 0f, false);
            moteLight.transform.SetParent(mote.transform, false);
            ParticleSystem bt = FilmMotes(UnityEngine.Vector3.zero, new UnityEngine.Color(1f, 0.85f, 0.55f), 30, 0.03f, 0.2f, 0.06f, 0.7f, 0f);
            bt.transform.SetParent(mote.transform, false); bt.transform.localPosition = UnityEngine.Vector3.zero;
            mote.SetActive(false);
            FoeModel mfm = FilmModel("Marrow");
            FilmCam(new UnityEngine.Vector3(-0.4f, 1.5f, 5.4f), new UnityEngine.Vector3(2.2f, 1.3f, 9), 44, true);
            yield return FilmRun(1.8f, k => {
                // Marrow walks from inside the alley, x 2.85, out through the opening at x 2.5 to
                // x 1.75. Walking stops at k = 0.95 so that he is standing when the move ends.
                if (marrow != null) marrow.transform.localPosition = UnityEngine.Vector3.Lerp(new UnityEngine.Vector3(2.85f, 0, 9), new UnityEngine.Vector3(1.75f, 0, 8.8f), Ease(k));
                if (mfm != null) mfm.SetWalking(k < 0.95f);
            });
            // The attack animation serves as the hand-opening gesture. The 0.45 s wait lets it
            // play before the light appears.
            if (mfm != null) mfm.Attack();
            yield return FilmWait(0.45f);
            mote.SetActive(true);
            Sfx.Play("sun", 0.5f, 1.5f);
            FilmNote("A hooded man steps out of a doorway and opens his hand. A light with no flame under it. In Purgatory, that is a hanging matter.", null);
            // The orbit centres on the middle hero, or on a fixed point if the party is empty.
            UnityEngine.Vector3 c0 = heroes.Count > 0 ? heroes[heroes.Count / 2].transform.localPosition : new UnityEngine.Vector3(0, 0, 2);
            yield return FilmRun(6f, k => {
                // a2 makes one full circle over the shot, and the height bobs twice around it.
                float a2 = k * UnityEngine.Mathf.PI * 2;
                UnityEngine.Vector3 pp = c0 + new UnityEngine.Vector3(UnityEngine.Mathf.Sin(a2) * 2.4f, 1.7f + UnityEngine.Mathf.Sin(a2 * 2) * 0.3f, -UnityEngine.Mathf.Cos(a2) * 2.2f + 1.2f);
                // tw rises from 0 to 1 over the first sixth of the shot and falls back over the
                // last sixth; for example, k = 0.05 gives 0.3. So the light leaves Marrow's hand,
                // circles the party and returns, and at k = 1 its intensity is back to 2.2.
                float tw = UnityEngine.Mathf.Clamp01(UnityEngine.Mathf.Min(k, 1f - k) * 6f);
                mote.transform.localPosition = UnityEngine.Vector3.Lerp(new UnityEngine.Vector3(1.55f, 1.35f, 8.5f), pp, tw);
                moteLight.intensity = 2.2f + 2.4f * tw;     // a light of its own, so it paints the walls around it
                // Scaling k by 1.6 finishes the camera move at k = 0.625, and the camera holds
                // from there on.
                filmPos = UnityEngine.Vector3.Lerp(new UnityEngine.Vector3(-0.4f, 1.5f, 5.4f), new UnityEngine.Vector3(-3.3f, 3.4f, -3.4f), Ease(UnityEngine.Mathf.Clamp01(k * 1.6f)));
                filmLook = UnityEngine.Vector3.Lerp(new UnityEngine.Vector3(2.2f, 1.3f, 9f), c0 + UnityEngine.Vector3.up * 1.5f, Ease(UnityEngine.Mathf.Clamp01(k * 1.6f)));
            });
            FilmNote("Boots at the mouth of the alley. Namtar's guards, and a torch.", null);
            // TryGetValue leaves pa or pb null when a guard is missing, and the loop skips that
            // guard.
            hallCast.TryGetValue("PatrolA", out GameObject pa); hallCast.TryGetValue("PatrolB", out GameObject pb);
            FoeModel mpa = FilmModel("PatrolA"), mpb = FilmModel("PatrolB");
            if (mpa != null) mpa.SetWalking(true); if (mpb != null) mpb.SetWalking(true);
            FilmCam(new UnityEngine.Vector3(-1.2f, 1.6f, 4f), new UnityEngine.Vector3(0, 1.5f, 26), 40, true);
            yield return FilmRun(5.5f, k => {
                // Both guards cross 20 units of x at the alley's far end, from -9 to 11 and from
                // -10.4 to 9.6.
                if (pa != null) pa.transform.localPosition = new UnityEngine.Vector3(-9 + 20 * k, 0, 26);
                if (pb != null) pb.transform.localPosition = new UnityEngine.Vector3(-10.4f + 20 * k, 0, 26.6f);
                far.transform.localPosition = new UnityEngine.Vector3(-8.4f + 20 * k, 2.4f, 25.6f);
                // The envelope reaches full strength at k = 0.2 and starts falling at k = 0.8. The
                // sine term flickers it between 0.6 and 1.0 of 2.2.
                far.intensity = 2.2f * UnityEngine.Mathf.Clamp01(UnityEngine.Mathf.Min(k, 1f - k) * 5f) * (0.8f + 0.2f * UnityEngine.Mathf.Sin(k * 60f));
                // the magic light dies out as the torch draws near
                if (k > 0.12f)
                {
                    // Unscaled time fades the light at 12 per second. From 2.2 it is dark in about
                    // 0.18 s after k passes 0.12.
                    moteLight.intensity = UnityEngine.Mathf.MoveTowards(moteLight.intensity, 0f, UnityEngine.Time.unscaledDeltaTime * 12f);
                    // The activeSelf check makes the hide and the whoosh happen only once.
                    if (moteLight.intensity < 0.05f && mote.activeSelf) { mote.SetActive(false); Sfx.Play("whoosh", 0.3f, 1.6f); }
                }
                // Marrow steps back toward the doorway over k 0.15 to 0.4, and then holds at x
                // 2.35.
                if (marrow != null && k > 0.15f) marrow.transform.localPosition = UnityEngine.Vector3.Lerp(new UnityEngine.Vector3(1.75f, 0, 8.8f), new UnityEngine.Vector3(2.35f, 0, 9), Ease(UnityEngine.Mathf.Clamp01((k - 0.15f) * 4f)));
                // A step sounds whenever the fractional part of k*11 is under 0.05. That gives
                // eleven windows of about 0.025 s in a 5.5 s shot, so each window can play on one
                // frame, several or none, depending on frame rate.
                if (UnityEngine.Mathf.Repeat(k * 11f, 1f) < 0.05f) Sfx.Play("step_stone", 0.35f, 0.8f);
            });
            FilmNote(null, null);
            FilmCam(new UnityEngine.Vector3(0.2f, 1.5f, 6.4f), new UnityEngine.Vector3(2.4f, 1.4f, 9), 38, true);
            // The closing line is held on a tight shot of the doorway. The coroutine waits for it
            // before FilmEnd tears the film down.
            yield return FilmSay(null, "The light is gone as if it had never been. Magic is forbidden in Purgatory. That does not mean it is gone.");
            FilmEnd();
        }
    }
}
