/*
 * Two coroutine cutscenes for the Game class, each started by FilmBegin and closed by FilmEnd.
 * Each one first builds its set from the Film, Pit and Hall helpers and sets fog, ambient light
 * and background colour. It then plays timed shots by yielding FilmDolly, FilmRun, FilmWait and
 * FilmSay in order. Inside FilmRun callbacks the shots steer the shared camera and effect fields:
 * filmPos, filmLook, filmFov, filmShake, filmBlack and filmWhite. The clanhall scene wakes a
 * petrified clan with a wave that travels down the hall, and its closing speech depends on what
 * the party carries. The camp scene flies over a siege camp, shows a drill and follows one
 * catapult shot.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
namespace DragonWars {
    public partial class Game : MonoBehaviour {
        IEnumerator FilmDwarves() {
            FilmBegin("dwarves", true, 0, false);
            // The fog and the camera background share one night colour, so geometry that fades
            // into the fog blends into the backdrop.
            var night = new Color(0.035F, 0.04F, 0.06F);
            RenderSettings.ambientLight = new Color(0.27F, 0.3F, 0.42F);
            RenderSettings.fogColor = night;
            RenderSettings.fogDensity = 0.011F;
            cam.backgroundColor = night;
            var blocks = FilmStone(new Color(0.44F, 0.44F, 0.48F), 5, 6F, 3F);
            var floor = new Material(Shader.Find("Standard")) { mainTexture = ProceduralArt.Flagstones(new Color(0.36F, 0.35F, 0.37F), 8) };
            floor.mainTextureScale = new Vector2(8, 16);
            floor.SetFloat("_Glossiness", 0.25F);
            var rock = FilmRock(new Color(0.58F, 0.58F, 0.6F), 12, 2F);
            var mortar = FilmMat(new Color(0.25F, 0.16F, 0.1F), 0.15F, 0);
            var gold = FilmMat(new Color(0.75F, 0.55F, 0.2F), 0.6F, 0.7F);
            var rug = FilmMat(new Color(0.5F, 0.1F, 0.08F), 0.1F, 0);
            // The floor and ceiling are 52 long and centred at z=12, so the hall runs from z=-14
            // to 38 and from x=-12 to 12; the four walls sit on those bounds.
            FilmBox(new Vector3(0, -0.15F, 12), new Vector3(24, 0.3F, 52), floor);
            FilmBox(new Vector3(0, 10.15F, 12), new Vector3(24, 0.3F, 52), blocks);
            FilmBox(new Vector3(-12, 5, 12), new Vector3(0.6F, 10, 52), blocks);
            FilmBox(new Vector3(12, 5, 12), new Vector3(0.6F, 10, 52), blocks);
            FilmBox(new Vector3(0, 5, 38), new Vector3(24, 10, 0.6F), blocks);
            FilmBox(new Vector3(0, 5, -14), new Vector3(24, 10, 0.6F), blocks);
            // These three lists stay in step: every pass of the loop below adds one entry to each,
            // so fires[i], fireLights[i] and fireZ[i] describe the same brazier. The wave loop
            // depends on that shared index.
            var fires = new List<ParticleSystem>();
            var fireLights = new List<Light>();
            var fireZ = new List<float>();
            // Four rows along z times two sides make 8 pillars, and each pillar has a brazier at
            // x=±5, 2.5 further along z.
            foreach (var side in new[] { -6F, 4, 14, 24 })
                foreach (var sgn in new[] { -1F, 1 }) {
                    PitObj("Pillar", FR, PitCone(1, 1, 0, 10, 8, false, false, 3), blocks).transform.localPosition = new Vector3(sgn * 7.5F, 0, side);
                    foreach (var yy in new[] { 1.2F, 5F, 8.8F })
                        FilmBox(new Vector3(sgn * 7.5F, yy, side), new Vector3(2.3F, 0.35F, 2.3F), yy == 5 ? gold : blocks);
                    HallQuad(FR, new Vector3(sgn * 6.4F, 6.2F, side), new Vector3(0, -sgn * 90, 0), new Vector2(1.5F, 4.4F), rug);
                    var b = new Vector3(sgn * 5, 0, side + 2.5F);
                    FilmBox(b + Vector3.up * 0.55F, new Vector3(0.6F, 1.1F, 0.6F), blocks);
                    FilmPrim(PrimitiveType.Cylinder, b + Vector3.up * 1.2F, new Vector3(1.05F, 0.12F, 1.05F), gold);
                    // The wave later treats an emission rate under 1 as unlit. Setting the rate to
                    // 40 there also marks the fire as lit, so each fire is lit only once.
                    var fx = PitEmitter(FR, b + Vector3.up * 1.32F, 0.14F, 0, new Vector2(0.5F, 1.1F), new Vector2(0.4F, 0.8F), 2.4F,
                        PitGrad(new Color(1, 0.95F, 0.6F), new Color(1, 0.5F, 0.1F), new Color(0.5F, 0.08F, 0.02F), 0.9F), -0.02F, false);
                    fires.Add(fx);
                    fireLights.Add(FilmLight(b + Vector3.up * 2.4F, new Color(1, 0.6F, 0.3F), 19, 0, true));
                    fireZ.Add(b.z);
                }
            // On each side a low rail 22 long runs along z from 1 to 23 at x=±9.6, with six posts
            // at z=2, 6, ..., 22.
            foreach (var sg in new[] { -1F, 1 }) {
                FilmBox(new Vector3(sg * 9.6F, 0.8F, 12), new Vector3(1.4F, 0.14F, 22), mortar);
                for (int j = 0; j < 6; j++)
                    FilmBox(new Vector3(sg * 9.6F, 0.4F, 2 + j * 4), new Vector3(1.2F, 0.8F, 0.2F), mortar);
            }
            // The dais stacks up at the far wall. The second slab has its top at 0.75+0.15=0.9,
            // which is the height the chief is placed at.
            FilmBox(new Vector3(0, 0.3F, 32), new Vector3(14, 0.6F, 8), blocks);
            FilmBox(new Vector3(0, 0.75F, 33.5F), new Vector3(9, 0.3F, 5), blocks);
            FilmBox(new Vector3(0, 1.6F, 35.6F), new Vector3(2.4F, 1.4F, 1.8F), blocks);
            FilmBox(new Vector3(0, 4, 36.6F), new Vector3(2.8F, 5.4F, 0.5F), blocks);
            FilmBox(new Vector3(0, 6.9F, 36.6F), new Vector3(3.4F, 0.5F, 0.7F), gold);
            // The two moonlights are kept in variables so the wave can dim them as the fires come
            // back.
            var moon = FilmLight(new Vector3(0, 8, 4), new Color(0.45F, 0.55F, 0.9F), 34, 1.9F, false);
            var moon2 = FilmLight(new Vector3(0, 8, 26), new Color(0.45F, 0.55F, 0.9F), 34, 1.6F, false);
            // Statues and their z values are added together, and only when FilmPetrify returns a
            // statue, so indices stay aligned and clan holds no nulls.
            var clan = new List<FilmStatue>();
            var clanZ = new List<float>();
            var cloth = new[] { "DWF_Heavy_Infantry_A_red", "DWF_Worker_A_brown", "DWF_Spearman_A_tan", "DWF_Priest_A_red", "DWF_Light_Infantry_A_brown",
                "DWF_Archer_A_tan", "DWF_Worker_B_red", "DWF_Heavy_Infantry_B_tan", "DWF_Light_Infantry_B_red", "DWF_Spearman_B_brown" };
            // The 26 dwarves form two files, with even indices on the left (negative x). For
            // example, i=5 gives side +1, z=-3+2*2.5+0.9=2.9, x=1.9+2*0.9=3.7, yaw=-90-14=-104 and
            // scale 1.38+0.08=1.46.
            for (int i = 0; i < 26; i++) {
                var sgnc = i % 2 == 0 ? -1 : 1;
                // i / 2 is integer division, so each left and right pair shares a 2.5 step, and
                // the right one is pushed 0.9 further along z.
                var z = -3 + i / 2 * 2.5F + (i % 2) * 0.9F;
                var nm = "Clan" + i;
                FilmActor(nm, cloth[i % cloth.Length], new Vector3(sgnc * (1.9F + i % 3 * 0.9F), 0, z), sgnc < 0 ? 90 + i % 4 * 14 : -90 - i % 4 * 14,
                    1.38F + i % 3 * 0.04F);
                var s = FilmPetrify(nm, rock);
                if (s != null) {
                    clan.Add(s);
                    clanZ.Add(z);
                }
            }
            FilmActor("Chief", "DWF_Heavy_Infantry_B_red", new Vector3(0, 0.9F, 33.4F), 180, 2);
            var chief = FilmPetrify("Chief", rock);
            var dustFx = FilmBurst(Vector3.zero, new Color(0.7F, 0.7F, 0.72F), 2.4F, 0.35F, 1.3F, 0.5F);
            FilmParty(new Vector3(0, 0, -9), 0, 1.15F);
            FilmSound("WIND_Storm_Blowing_Howling_03_loop_mono", 0.12F, 0.5F, true);
            FilmNote("The Clanhall. The clan stands exactly as it stood on the day the spell took it.");
            // The opening dolly runs while the note is on screen, and the note is cleared once the
            // dolly returns.
            yield return FilmDolly(7, new Vector3(0.4F, 5.5F, -11), new Vector3(0, 1.5F, 12), new Vector3(-0.3F, 1.5F, -1), new Vector3(0.6F, 1.2F, 14), 62, 56);
            FilmNote(null);
            FilmSound("DESTRUCTION_Rocks_01_mono", 0.9F, 0.9F, false);
            FilmSound("EXPLOSION_Long_Distant_Impact_Rumble_mono", 0.6F, 1, false);
            // This sets the first jolt. Inside the run, the shake is held at a floor of 0.012 and
            // bumped to 0.035 on every wake.
            filmShake = 0.07F;
            FilmNote("A shudder runs the length of the hall. The stone is letting go.");
            FilmCam(new Vector3(0, 2, -7), new Vector3(0, 1.2F, 6), 60, true);
            // k is used as 0-to-1 progress here, so the wave front moves from z=-6 to the far wall
            // at 38. At k=0.5 it sits at z=16.
            yield return FilmRun(8F, k => {
                var waveZ = -6 + k * 44;
                filmShake = Mathf.Max(filmShake, 0.012F);
                for (int i = 0; i < clan.Count; i++)
                    if (!clan[i].awake && clanZ[i] < waveZ) {
                        FilmWake(clan[i]);
                        // One dust emitter is shared: it is moved to the statue and emitted
                        // straight away.
                        dustFx.transform.localPosition = clan[i].g.transform.localPosition + Vector3.up * 0.9F;
                        dustFx.Emit(26);
                        // The pitch cycles with i%4 between 0.55 and 0.73, so neighbouring wakes
                        // sound different.
                        Sfx.Play("chop", 0.7F, 0.55F + i % 4 * 0.06F);
                        filmShake = 0.035F;
                    }
                for (int i = 0; i < fires.Count; i++)
                    if (fireZ[i] < waveZ) {
                        var em = fires[i].emission;
                        if (em.rateOverTime.constant < 1) {
                            em.rateOverTime = 40;
                            FilmFlickerSet(fireLights[i], 2.6F);
                            Sfx.Play("fire", 0.35F, 1.2F);
                        }
                    }
                // The start colour matches the ambient set at the top, so there is no jump at k=0.
                // The hall warms as the wave passes.
                RenderSettings.ambientLight = Color.Lerp(new Color(0.27F, 0.3F, 0.42F), new Color(0.52F, 0.44F, 0.38F), k);
                moon.intensity = Mathf.Lerp(1.9F, 0.8F, k);
                moon2.intensity = Mathf.Lerp(1.6F, 0.7F, k);
                // The camera moves at a steady rate from z=-7 to 20, while the look target eases
                // toward the chief at z=33.
                filmPos = Vector3.Lerp(new Vector3(0, 2, -7), new Vector3(0, 2.6F, 20), k);
                filmLook = Vector3.Lerp(new Vector3(0, 1.2F, 6), new Vector3(0, 2.2F, 33), Ease(k));
            });
            // Every statue is passed to FilmWake after the run, which covers any the wave front
            // had not yet passed on its last tick.
            foreach (var s in clan)
                FilmWake(s);
            FilmNote(null);
            // This cuts to the dais and adds a warm key light on the chief.
            FilmCam(new Vector3(-1.6F, 2.5F, 30.2F), new Vector3(0, 2.2F, 33.4F), 44, true);
            FilmLight(new Vector3(0, 4.2F, 31), new Color(1, 0.75F, 0.5F), 12, 2.2F, true);
            yield return FilmWait(0.9F);
            FilmWake(chief);
            dustFx.transform.localPosition = new Vector3(0, 2.2F, 33.4F);
            dustFx.Emit(60);
            Sfx.Play("chop", 0.9F, 0.45F);
            filmShake = 0.06F;
            filmWhite = 0.15F;
            yield return FilmWait(1.2F);
            // FilmModel can return null, so the attack pose is guarded.
            var chiefModel = FilmModel("Chief");
            if (chiefModel != null) chiefModel.Attack();
            Sfx.Play("mroar", 0.7F, 1.1F);
            yield return FilmWait(0.8F);
            for (int i = 0; i < clan.Count; i++)
                if (clan[i].fm != null) clan[i].fm.Cheer(true, i * 0.21F);
            FilmSound("CROWD_Cheer_On_01_mono_loop", 0.4F, 0.75F, true);
            FilmCam(new Vector3(1.2F, 2.5F, 29.6F), new Vector3(0, 2.3F, 33.4F), 40, true);
            // The sword counts as carried if flag 15 is set or the party holds it under either of
            // two names.
            var carried = Fl(15) || PartyHolds("Freedom Sword") || PartyHolds("Sword of Freedom");
            // skull needs the Skull or the sword, and no "-noskull" argument; IndexOf returns -1
            // when the argument is absent. Passing that argument always selects the longer quest
            // line.
            var skull = (PartyHolds("Skull") || carried) && System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-noskull") < 0;
            var thanks = "\"Stone and silence... and then you. How long? No, do not tell me: I can count the dust on my beard. The clan owes a debt, strangers, and dwarves pay what they owe. ";
            // Both endings share the opening thanks; skull chooses between sending the party to
            // the smith and telling them to fetch the Skull.
            yield return FilmSay("THE CLAN CHIEF",
                thanks + (skull ? "Find our smith. He will know what to do with what you carry.\"" :
                "Our smith can forge a blade that breaks any chain, but not from nothing: he needs the Skull of Roba, and that lies drowned in the sunken ruins. Bring it to his forge, and the debt is paid.\""));
            yield return FilmDolly(4.5F, new Vector3(0, 3.2F, 28), new Vector3(0, 1.2F, 14), new Vector3(0, 6.5F, 33), new Vector3(0, 1, 8), 58, 66);
            FilmEnd();
        }
        /// <summary>
        /// A night flyover from a ledge above a siege camp, then a drill scene, one catapult shot
        /// and a closing line.
        /// </summary>
        IEnumerator FilmCamp() {
            FilmBegin("camp", true, 0, false);
            var night = new Color(0.035F, 0.045F, 0.09F);
            RenderSettings.ambientLight = new Color(0.24F, 0.26F, 0.4F);
            RenderSettings.fogColor = night;
            // Only this scene sets the fog mode. The clanhall scene leaves it as it is, so it uses
            // whatever mode is current.
            RenderSettings.fogMode = FogMode.ExponentialSquared;
            RenderSettings.fogDensity = 0.0045F;
            cam.backgroundColor = night;
            var rock = FilmRock(new Color(0.22F, 0.2F, 0.17F), 6, 20);
            var far = FilmRock(new Color(0.3F, 0.3F, 0.34F), 3, 4);
            var tent = FilmMat(new Color(0.5F, 0.12F, 0.1F), 0.1F, 0);
            var tan = FilmMat(new Color(0.55F, 0.48F, 0.36F), 0.1F, 0);
            var pole = FilmMat(new Color(0.22F, 0.15F, 0.1F), 0.1F, 0);
            var banner = FilmGlow(new Color(0.6F, 0.1F, 0.08F), 0.25F);
            PitObj("Valley", FR, FilmDisc(320, 0, 40, 10), rock);
            FilmBox(new Vector3(0, 7, -14), new Vector3(120, 14, 22), far);
            FilmBox(new Vector3(-9, 20, -16), new Vector3(16, 14, 18), far);
            FilmBox(new Vector3(9, 20, -16), new Vector3(16, 14, 18), far);
            FilmBox(new Vector3(0, 26, -16), new Vector3(4, 10, 18), far);
            // The fixed seed gives the same layout on every run. Draws are used in code order, so
            // adding or removing a draw moves everything placed after it.
            var rng = new System.Random(99);
            // Seven boulders line the ledge at y=14, the height where the party is placed, spread
            // from x≈-7 to 7.4 plus jitter.
            for (int i = 0; i < 7; i++)
                PitObj("Boulder", FR, PitCone(1.1F + (float)rng.NextDouble(), 0.5F, -0.5F, 1.2F + (float)rng.NextDouble() * 1.4F, 6, true, false, 2), far)
                    .transform.localPosition = new Vector3(-7 + i * 2.4F + (float)rng.NextDouble(), 14, -4.4F + (float)rng.NextDouble() * 0.8F);
            // a runs from -1.5 to about 1.56 radians, which places the ridges on an arc; a=0 lands
            // at (0, 0, 300), straight ahead.
            for (int i = 0; i < 18; i++) {
                var a = -1.5F + i * 0.18F;
                PitObj("Far ridge", FR, PitCone(30 + (float)rng.NextDouble() * 20, 2, -2, 40 + (float)rng.NextDouble() * 50, 7, true, false, 6), far)
                    .transform.localPosition = new Vector3(Mathf.Sin(a) * 260, 0, 60 + Mathf.Cos(a) * 240);
            }
            // The city wall spans x=-135 to 15 at z=250, with four towers and a wide orange halo
            // behind it. The catapult shot ends on this wall.
            FilmBox(new Vector3(-60, 9, 250), new Vector3(150, 18, 6), far);
            foreach (var x in new[] { -120F, -80, -40, 0 })
                FilmBox(new Vector3(x, 14, 250), new Vector3(9, 28, 9), far);
            FilmHalo(new Vector3(-60, 24, 262), new Vector2(190, 60), new Color(1, 0.35F, 0.12F, 0.5F));
            FilmHalo(new Vector3(120, 110, 300), new Vector2(26, 26), new Color(0.85F, 0.9F, 1, 0.95F));
            FilmHalo(new Vector3(120, 110, 301), new Vector2(90, 90), new Color(0.5F, 0.6F, 0.9F, 0.3F));
            // 90 stars are scattered over x -280..280 and y 60..230 on a plane at z=320.
            for (int i = 0; i < 90; i++)
                FilmHalo(new Vector3(-280 + (float)rng.NextDouble() * 560, 60 + (float)rng.NextDouble() * 170, 320),
                    Vector2.one * (0.8F + (float)rng.NextDouble() * 1.4F), new Color(1, 1, 1, 0.9F));
            // A grid of 7 rows by 10 columns, spaced 9 in x and 13 in z. Column 0 sits near
            // x=-40.5 and column 9 near 40.5.
            for (int r = 0; r < 7; r++)
                for (int c = 0; c < 10; c++) {
                    var gx = (c - 4.5F) * 9 + (float)rng.NextDouble() * 2;
                    var gz = 34 + r * 13 + (float)rng.NextDouble() * 2;
                    // This clears a lane in the first two rows in front of the command tent:
                    // columns 4 and 5 (gx about -4.5 and 4.5 to 6.5) are skipped. The jitter draws
                    // happen before continue, so skipping does not shift the random sequence.
                    if (Mathf.Abs(gx) < 7 && r < 2) continue;
                    // Tents are four-sided when (r+c)%3==0 and six-sided otherwise; tan cloth is
                    // used when (r+c)%4==0.
                    var t = PitObj("Tent", FR, PitCone(2.3F, 0.08F, 0, 2.9f, (r + c) % 3 == 0 ? 4 : 6, true, false, 2), (r + c) % 4 == 0 ? tan : tent);
                    t.transform.localPosition = new Vector3(gx, 0, gz);
                    t.transform.localRotation = Quaternion.Euler(0, (float)rng.NextDouble() * 90, 0);
                    // Columns 1, 4 and 7 get a cook fire beside the tent. Only rows 0 to 2 get a
                    // real light, and farther fires have just the flame and the ground halo.
                    if (c % 3 == 1) {
                        var fp = new Vector3(gx + 4.2F, 0, gz + 1);
                        HallFlame(FR, fp + Vector3.up * 0.15F, 1.5F);
                        FilmHalo(fp + Vector3.up * 0.7F, new Vector2(4.5F, 4.5F), new Color(1, 0.55F, 0.2F, 0.35F), new Vector3(90, 0, 0));
                        if (r < 3) FilmLight(fp + Vector3.up * 1.2F, new Color(1, 0.55F, 0.25F), 16, 1.8F, true);
                    }
                }
            foreach (var bx in new[] { -13F, 13, -30, 30 }) {
                FilmBox(new Vector3(bx, 3, 28), new Vector3(0.14F, 6, 0.14F), pole);
                HallQuad(FR, new Vector3(bx + 0.8F, 4.9F, 28), Vector3.zero, new Vector2(1.5F, 2.2F), banner);
            }
            PitObj("Command tent", FR, PitCone(6, 0.3F, 0, 6.5F, 8, true, false, 3), tent).transform.localPosition = new Vector3(0, 0, 36);
            // Buck faces 180 toward the recruits. They face 0 and stand in two ranks of five, at
            // x=-3.4..3.4 and z=22.6 and 20.8.
            FilmActor("Buck", "WK_Heavy_Infantry_B_black", new Vector3(0, 0, 27.4F), 180, 2.5F);
            var recruits = new List<FoeModel>();
            for (int i = 0; i < 10; i++) {
                var nm = "Recruit" + i;
                FilmActor(nm, i % 2 == 0 ? "WK_Spearman_A_red" : "WK_Light_Infantry_A_red",
                    new Vector3((i % 5 - 2) * 1.7F, 0, 22.6F - i / 5 * 1.8F), 0, 1.85F);
                var m = FilmModel(nm);
                // Only models that exist are kept, so the attack loop below needs no null check.
                if (m != null) recruits.Add(m);
            }
            FilmLight(new Vector3(0, 4, 24.5F), new Color(1, 0.6F, 0.3F), 18, 2.2F, true);
            HallFlame(FR, new Vector3(4.6F, 0.15F, 25), 1.8F);
            HallFlame(FR, new Vector3(-4.6F, 0.15F, 25), 1.8F);
            FilmActor("Catapult", "WK_Catapult_red", new Vector3(-24, 0, 30), 5, 4.2F);
            FilmActor("Catapult2", "WK_Catapult_red", new Vector3(26, 0, 44), -8, 4.2F);
            for (int i = 0; i < 6; i++)
                FilmActor("Sentry" + i, i % 2 == 0 ? "WK_Heavy_Infantry_A_red" : "WK_Archer_A_red",
                    new Vector3(-22 + i * 8.5F, 0, 31 + i % 3 * 5), 150 + i * 35, 1.85F);
            // The party is placed on the ledge at y=14, looking over the camp.
            FilmParty(new Vector3(0, 14, -8.2F), 0, 0.9F);
            FilmLight(new Vector3(2, 16.5F, -9), new Color(0.6F, 0.68F, 1), 9, 1.6F, false);
            FilmSound("FIRE_Campfire_Active_Smooth_01_loop_mono", 0.35F, 1, true);
            FilmSound("WIND_Storm_Blowing_Howling_03_loop_mono", 0.14F, 0.6F, true);
            FilmNote("The crack in the rock opens on the far side of the mountain.");
            FilmCam(new Vector3(0, 15.5F, -22), new Vector3(0, 14, 30), 50, true);
            // The scene starts fully black, and 1-2k clamps to 0 at k=0.5, so the fade-in takes
            // the first half of the run.
            filmBlack = 1;
            yield return FilmRun(4.5F, k => {
                filmBlack = Mathf.Clamp01(1 - k * 2);
                filmPos = Vector3.Lerp(new Vector3(0, 15.5F, -22), new Vector3(0, 16.2F, -10.5F), Ease(k));
            });
            FilmNote("Below lies the camp of Kingshome: a thousand cook fires, and not one sentry watching the mountain at its back.");
            yield return FilmRun(8, k => {
                var v = Ease(k);
                filmPos = Vector3.Lerp(new Vector3(0, 16.2F, -10.5F), new Vector3(-10, 24, 4), v);
                filmLook = Vector3.Lerp(new Vector3(0, 14, 30), new Vector3(8, 2, 70), v);
                filmFov = Mathf.Lerp(50, 62, v);
            });
            FilmNote(null);
            FilmCam(new Vector3(7.6F, 1.9F, 23.8F), new Vector3(0, 1.9F, 25.6F), 50, true);
            var fmb = FilmModel("Buck");
            // The drill repeats twice unless filmSkipAll is set; the attack and speech after the
            // loop still play.
            for (int i = 0; i < 2 && !filmSkipAll; i++) {
                if (fmb != null) fmb.Attack();
                Sfx.Play("mroar", 0.6F, 0.75F);
                yield return FilmWait(0.6F);
                foreach (var rc in recruits) rc.Attack();
                Sfx.Play("hgrunt", 0.7F, 0.9F);
                Sfx.Play("step_dirt", 0.6F, 0.7F);
                yield return FilmWait(1.1F);
            }
            if (fmb != null) fmb.Attack();
            yield return FilmSay("BUCK IRONHEAD",
                "\"AGAIN! You hold a spear like a broom, the lot of you! Byzanople falls at dawn, or I feed you to the catapults one at a time!\"");
            var fm = FilmModel("Catapult");
            if (fm != null) fm.Attack();
            // The glowing sphere is the projectile. The light and the trail are parented to it at
            // local zero, so they follow it.
            var shot = FilmPrim(PrimitiveType.Sphere, new Vector3(-24, 4, 31), Vector3.one * 1.1F, FilmGlow(new Color(1, 0.5F, 0.15F), 4));
            FilmLight(Vector3.zero, new Color(1, 0.5F, 0.2F), 30, 3, false).transform.SetParent(shot.transform, false);
            var tail = FilmMotes(Vector3.zero, new Color(1, 0.6F, 0.2F), 80, 0.3F, 0.6F, 0.7F, 1.2F, 0);
            tail.transform.SetParent(shot.transform, false);
            tail.transform.localPosition = Vector3.zero;
            Sfx.Play("whoosh", 0.9F, 0.5F);
            FilmNote("Every few minutes another burning stone goes over the walls of the city.");
            FilmCam(new Vector3(-17, 2.4F, 22), new Vector3(-24, 6, 34), 60, true);
            yield return FilmRun(5, k => {
                // The path is a straight lerp from the catapult to the wall plus a sine bump with
                // a height of 70. At k=0.5 the shot is at y=10+70=80.
                shot.transform.localPosition = Vector3.Lerp(new Vector3(-24, 4, 31), new Vector3(-55, 16, 250), k) + Vector3.up * Mathf.Sin(k * Mathf.PI) * 70;
                // Each tick the look target closes 20% of the gap to the shot, so the camera
                // trails it smoothly instead of snapping.
                filmLook = Vector3.Lerp(filmLook, shot.transform.localPosition, 0.2F);
            });
            // On impact the shot is hidden, and a white flash and a rumble stand in for the hit.
            shot.SetActive(false);
            filmWhite = 0.12F;
            FilmSound("EXPLOSION_Long_Distant_Impact_Rumble_mono", 0.6F, 1, false);
            yield return FilmWait(1.2F);
            FilmNote(null);
            FilmCam(new Vector3(3.6F, 15.4F, -11.5F), new Vector3(-2, 12, 30), 52, true);
            // With a null speaker the line plays as narration.
            yield return FilmSay(null, "Somewhere down there is the heart of the siege. Tonight, from here, it can be cut out.");
            FilmEnd();
        }
    }
}
