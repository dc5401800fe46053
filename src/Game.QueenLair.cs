/*
 * Builds the Dragon Brood Queen's hive as one GameObject hierarchy rooted at pitOrigin, then
 * restores the scene once the player leaves. QueenBuild clears the shared per-hall lists and
 * encloses a box-shaped chamber. It dresses the chamber with kit pieces, seeded wall streaks, an
 * egg-and-skull mound, glow lights and fog. It then branches on queenRevisit: a revisit lays out
 * dead dragons and a dead queen, while a first visit spawns the live queen and six hatchlings.
 * Both branches static-batch the meshes gathered in queenStatic, save and raise the pixel light
 * count, and disable every outside renderer, recording it in queenHidden. QueenRestore undoes
 * those last two steps and clears queenRevisit.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DragonWars {
    public partial class Game : MonoBehaviour {
        /// <summary>
        /// Queen's mouth point in coordinates local to the hall root, so it stays valid wherever
        /// pitOrigin puts the hall; it is assigned only when the live queen spawns, and otherwise
        /// keeps its earlier value.
        /// </summary>
        Vector3 queenMouth;
        /// <summary>
        /// Selects the aftermath layout in QueenBuild; QueenRestore resets it to false, so it has
        /// to be set again before each build that should show the corpses.
        /// </summary>
        bool queenRevisit;

        /// <summary>
        /// Builds the whole hall in one pass; the heap placement depends on the exact order of
        /// seeded random draws, and the renderer-hiding step must run after everything under the
        /// root exists, because it skips only children of the root.
        /// </summary>
        void QueenBuild() {
            // Empties the shared lists before anything is added, so nothing from an earlier build
            // is reused; queenStatic in particular feeds the static batching near the end.
            pitFlames.Clear();
            pitFlameRate.Clear();
            pitBraziers.Clear();
            pitFolk.Clear();
            pitFolkPos.Clear();
            pitAssetFx.Clear();
            hallCast.Clear();
            hallModels.Clear();
            queenBrood.Clear();
            queenStatic.Clear();
            queenBreath = 0f;
            queenFightAsked = false;
            queenFightOn = queenSawCombat = false;

            hallRoot = new GameObject("Dragon Brood Queen's hive");
            // All later placements are local to this root, so moving pitOrigin moves the whole
            // hall.
            hallRoot.transform.position = pitOrigin;
            Transform H = hallRoot.transform;

            // CaveRockMaterial may return null, in which case a procedural brick or floor material
            // is built instead; the roof then reuses the wall material.
            Material wall = Scenery.CaveRockMaterial(102, 0.8f, 0.2f)
                ?? HallMat(ProceduralArt.Bricks(new Color(0.45f, 0.32f, 0.28f), 5), Color.white, 14f, 3f, 0.1f);
            Material roof = Scenery.CaveRockMaterial(102, 0.5f, 0.1f) ?? wall;
            Material floor = Scenery.CaveRockMaterial(102, 0.55f, 0.3f)
                ?? HallMat(HallFloorTex(), new Color(0.6f, 0.45f, 0.4f), 8f, 15f, 0.2f);
            // Tiling is applied only when the wall has a texture.
            if (wall.mainTexture != null) {
                wall.mainTextureScale = new Vector2(12f, 9f);
                roof.mainTextureScale = new Vector2(10f, 14f);
                floor.mainTextureScale = new Vector2(10f, 14f);
            }
            Material boneMat = NergalMat(new Color(0.78f, 0.74f, 0.6f), 0.2f);

            // The six 0.3-thick slabs sit just outside a 34 x 44 x 56 interior spanning x -17..17,
            // y 0..44, z -16..40; for example, the floor is centred at y -0.15 and so covers
            // -0.3..0.
            PitBox(H, new Vector3(0f, -0.15f, 12f), new Vector3(34f, 0.3f, 56f), floor);
            PitBox(H, new Vector3(0f, 44.15f, 12f), new Vector3(34f, 0.3f, 56f), roof);
            PitBox(H, new Vector3(-17.15f, 22f, 12f), new Vector3(0.3f, 44f, 56f), wall);
            PitBox(H, new Vector3(17.15f, 22f, 12f), new Vector3(0.3f, 44f, 56f), wall);
            PitBox(H, new Vector3(0f, 22f, 40.15f), new Vector3(34f, 44f, 0.3f), wall);
            PitBox(H, new Vector3(0f, 22f, -16.15f), new Vector3(34f, 44f, 0.3f), wall);

            // Places 26 ceiling teeth and 26 floor spikes in two staggered runs of 13: z = -12 +
            // 3.8r for the first run and -10 + 3.9(r-13) for the second. The side alternates with
            // parity, and x grows by 1.1 per r%3 step; for example, r=4 gives x = 14.6 and z =
            // 3.2. Null kit pieces are skipped.
            for (int r = 0; r < 26; r++) {
                float rz = r < 13 ? -12f + r * 3.8f : -10f + (r - 13) * 3.9f;
                float rside = r % 2 == 0 ? 1f : -1f;
                Vector3 rat = new Vector3(rside * (13.5f + (r % 3) * 1.1f), 0f, rz);
                GameObject tite = Scenery.KitPiece(H, "tite", r * 7, new Vector3(rat.x, 44f, rz + 1.4f), 9f + (r % 4) * 3.2f, true, r * 41f, 2.6f);
                if (tite != null) queenStatic.Add(tite);
                GameObject spike = Scenery.KitPiece(H, "spike", r * 5 + 1, rat, 1.8f + (r % 3) * 1.1f, false, r * 53f, 2f);
                if (spike != null) queenStatic.Add(spike);
            }
            Vector3[] pillars = {
                new Vector3(-16.2f, 0f, -14.8f), new Vector3(16.2f, 0f, -14.8f), new Vector3(-16.2f, 0f, 38.8f), new Vector3(16.2f, 0f, 38.8f),
                new Vector3(-16.4f, 0f, 8f), new Vector3(16.4f, 0f, 8f), new Vector3(-16.4f, 0f, 24f), new Vector3(16.4f, 0f, 24f),
                new Vector3(-9f, 0f, 39.2f), new Vector3(9f, 0f, 39.2f), new Vector3(0f, 0f, 39.3f),
                new Vector3(-16.3f, 0f, -3f), new Vector3(16.3f, 0f, -3f) };
            // Even indices get a 40-tall pillar and odd indices a spike. Each also gets a
            // companion spike shifted 1.1 toward the room centre in x, and in z either 1.1 toward
            // the room for back-wall spots (z > 30) or 0.6 forward otherwise.
            for (int j = 0; j < pillars.Length; j++) {
                GameObject pl = Scenery.KitPiece(H, j % 2 == 0 ? "pillar" : "spike", j * 3 + 1, pillars[j], 40f, false, j * 59f, 3.4f);
                if (pl != null) queenStatic.Add(pl);
                Vector3 off = new Vector3(pillars[j].x < 0f ? 1.1f : -1.1f, 0f, pillars[j].z > 30f ? -1.1f : 0.6f);
                GameObject sp2 = Scenery.KitPiece(H, "spike", j * 7 + 2, pillars[j] + off, 14f + (j % 3) * 5f, false, j * 83f, 2.4f);
                if (sp2 != null) queenStatic.Add(sp2);
            }
            Material obsidian = NergalMat(new Color(0.03f, 0.02f, 0.015f), 0.05f);
            Material ember = NergalMat(new Color(0.25f, 0.06f, 0.02f), 0.05f);
            ember.EnableKeyword("_EMISSION");
            ember.SetColor("_EmissionColor", new Color(0.55f, 0.16f, 0.04f));
            // A fixed seed makes the wall streaks identical on every build.
            System.Random dr = new System.Random(4021);
            // c 0 and 1 draw on the left and right walls and c 2 on the back wall, 9 streaks each;
            // streaks with m = 2 and m = 7 use the glowing ember material.
            for (int c = 0; c < 3; c++)
                for (int m = 0; m < 9; m++) {
                    // On the back wall cx is a horizontal x position; on the side walls the same
                    // value is later used as z.
                    float cx = c == 2 ? -15f + m * 3.6f + (float)dr.NextDouble() * 1.5f : -12f + m * 5.4f + (float)dr.NextDouble() * 2f;
                    float cy = 6f + (float)dr.NextDouble() * 36f;
                    Material seg = m % 5 == 2 ? ember : obsidian;
                    int len = 5 + dr.Next(4);
                    // Each streak is a chain of 5 to 8 segments walking downward. Each segment has
                    // a lean within ±40 degrees and a length of 1.6 to 4.2, and its width tapers
                    // from 0.3 by 0.03 per segment, never below 0.07.
                    for (int seg_ = 0; seg_ < len; seg_++) {
                        float lean = ((float)dr.NextDouble() - 0.5f) * 80f * Mathf.Deg2Rad;
                        float sl = 1.6f + (float)dr.NextDouble() * 2.6f;
                        float dx = Mathf.Sin(lean) * sl, dy = -Mathf.Cos(lean) * sl;
                        float sw = Mathf.Max(0.07f, 0.3f - seg_ * 0.03f);
                        float nx = cx + dx * 0.5f, ny = cy + dy * 0.5f;
                        // The streak ends once a segment midpoint would fall below 0.4, so it
                        // never runs into the floor.
                        if (ny < 0.4f) break;
                        // z 39.96 sits just inside the back wall's inner face at 40; the rotation
                        // about z aligns the box's long axis with the segment direction.
                        if (c == 2) {
                            PitBox(H, new Vector3(nx, ny, 39.96f), new Vector3(sw, sl, 0.05f), seg).transform.localRotation =
                                Quaternion.Euler(0f, 0f, Mathf.Atan2(-dx, dy) * Mathf.Rad2Deg);
                        } else {
                            // x ±16.96 sits just inside the side walls at ±17, and rotating about
                            // x aligns the segment within that plane.
                            float fx = c == 0 ? -16.96f : 16.96f;
                            PitBox(H, new Vector3(fx, ny, nx), new Vector3(0.05f, sl, sw), seg).transform.localRotation =
                                Quaternion.Euler(Mathf.Atan2(dx, dy) * Mathf.Rad2Deg, 0f, 0f);
                        }
                        // Advancing the endpoint makes the next segment start where this one
                        // ended, keeping the streak continuous.
                        cx += dx; cy += dy;
                    }
                }

            // Three egg materials, picked by loop index modulo 3.
            Material[] coal = {
                HallMat(EggTex(new Color(0.86f, 0.8f, 0.62f), new Color(0.35f, 0.3f, 0.12f), 3), Color.white, 1f, 1f, 0.45f),
                HallMat(EggTex(new Color(0.72f, 0.82f, 0.62f), new Color(0.2f, 0.3f, 0.1f), 7), Color.white, 1f, 1f, 0.45f),
                HallMat(EggTex(new Color(0.88f, 0.72f, 0.6f), new Color(0.4f, 0.2f, 0.1f), 11), Color.white, 1f, 1f, 0.45f) };
            Material eggSpear = NergalMat(new Color(0.5f, 0.12f, 0.1f), 0.5f);
            // One seed drives all four heap loops, so adding or removing any NextDouble call
            // shifts every later placement.
            System.Random er = new System.Random(102);
            Vector3 eggBase = new Vector3(0f, 0f, 26f);
            // Scatters 360 candidate eggs in an elliptical mound around eggBase, stretched 1.25 in
            // x and 0.8 in z. The 0.6 power biases radii outward, and the ridge height falls from
            // up to about 5 at the centre to 0 near radius 11.4.
            for (int e = 0; e < 360; e++) {
                float a = (float)er.NextDouble() * Mathf.PI * 2f;
                float rr = Mathf.Pow((float)er.NextDouble(), 0.6f) * 11.5f;
                float ridge = Mathf.Max(0f, 5f - rr * 0.44f) * (0.6f + (float)er.NextDouble() * 0.45f);
                Vector3 p = eggBase + new Vector3(Mathf.Cos(a) * rr * 1.25f, 0.4f + ridge, Mathf.Sin(a) * rr * 0.8f);
                // Rejects points with z below 20.6 and |x| below 3.2, leaving a strip in front of
                // the mound empty; rejected candidates have already consumed three draws, which
                // still shifts later results.
                if (p.z >= 20.6f || Mathf.Abs(p.x) >= 3.2f) {
                    float egs = 0.8f + (float)er.NextDouble() * 0.9f;
                    GameObject eg = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                    // The collider is removed, so eggs are visual only and cannot block movement.
                    Destroy(eg.GetComponent<Collider>());
                    eg.transform.SetParent(H, false);
                    eg.transform.localPosition = p;
                    eg.transform.localScale = new Vector3(0.85f, 1.15f, 0.85f) * egs;
                    eg.transform.localRotation = Quaternion.Euler((float)er.NextDouble() * 26f - 13f, (float)er.NextDouble() * 360f, (float)er.NextDouble() * 26f - 13f);
                    eg.GetComponent<Renderer>().sharedMaterial = coal[e % coal.Length];
                    queenStatic.Add(eg);
                    // Adds a cap for e = 3, 20, 37 and so on, but only when that egg was kept.
                    if (e % 17 == 3) {
                        GameObject cap = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                        Destroy(cap.GetComponent<Collider>());
                        cap.transform.SetParent(H, false);
                        cap.transform.localPosition = p + Vector3.up * 0.42f * egs;
                        cap.transform.localScale = new Vector3(0.55f, 0.3f, 0.55f) * egs;
                        cap.GetComponent<Renderer>().sharedMaterial = eggSpear;
                        queenStatic.Add(cap);
                    }
                }
            }
            // Scatters 150 tighter inner-mound items, radius up to 6.2, using the same exclusion
            // strip; every third item tries a skull first.
            for (int s = 0; s < 150; s++) {
                float a = (float)er.NextDouble() * Mathf.PI * 2f;
                float rr = Mathf.Pow((float)er.NextDouble(), 0.8f) * 6.2f;
                float rise = 0.3f + (float)er.NextDouble() * Mathf.Max(0.3f, 4.6f - rr * 0.5f);
                Vector3 p = eggBase + new Vector3(Mathf.Cos(a) * rr * 1.1f, rise, Mathf.Sin(a) * rr * 0.75f);
                if (p.z >= 20.6f || Mathf.Abs(p.x) >= 3.2f) {
                    if (s % 3 == 0) {
                        GameObject sk = NergalSkull(H, p, 0.9f + (float)er.NextDouble() * 0.7f,
                            Quaternion.Euler((float)er.NextDouble() * 360f, (float)er.NextDouble() * 360f, 0f), s * 5 + 2, s % 15 == 0);
                        // A skull that comes back null falls through to an ordinary egg sphere
                        // instead of leaving a gap.
                        if (sk != null) { queenStatic.Add(sk); continue; }
                    }
                    GameObject sp = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                    Destroy(sp.GetComponent<Collider>());
                    sp.transform.SetParent(H, false);
                    sp.transform.localPosition = p;
                    float s2 = 1.1f + (float)er.NextDouble() * 0.9f;
                    sp.transform.localScale = new Vector3(0.85f, 1.15f, 0.85f) * s2;
                    sp.transform.localRotation = Quaternion.Euler((float)er.NextDouble() * 360f, (float)er.NextDouble() * 360f, 0f);
                    sp.GetComponent<Renderer>().sharedMaterial = coal[s % coal.Length];
                    queenStatic.Add(sp);
                }
            }
            // Places 44 skulls on an arc centred on the -z side of the mound: the angle is 1.5π ±
            // 1.25 rad, and sin(1.5π) = -1. They are tipped back 30 to 70 degrees with yaw near
            // 180, and no exclusion filter applies here.
            for (int k = 0; k < 44; k++) {
                float a = Mathf.Lerp(-1.25f, 1.25f, (float)er.NextDouble()) + Mathf.PI * 1.5f;
                float rr = 3f + (float)er.NextDouble() * 6f;
                float heapY = Mathf.Max(0f, 5f - rr * 0.44f) + 0.5f;
                Vector3 p = eggBase + new Vector3(Mathf.Cos(a) * rr * 1.25f, heapY + 0.25f, Mathf.Sin(a) * rr * 0.8f);
                GameObject sk = NergalSkull(H, p, 1.0f + (float)er.NextDouble() * 0.8f,
                    Quaternion.Euler(-70f + (float)er.NextDouble() * 40f, 180f + (float)er.NextDouble() * 60f - 30f, 0f), k * 13 + 7, k % 8 == 0);
                if (sk != null) queenStatic.Add(sk);
            }
            // Adds 26 more skulls over the mound, using the same strip filter as the eggs.
            for (int k = 0; k < 26; k++) {
                float a = (float)er.NextDouble() * Mathf.PI * 2f;
                float rr = Mathf.Pow((float)er.NextDouble(), 0.7f) * 9f;
                float heapY = Mathf.Max(0f, 5f - rr * 0.44f) * (0.6f + (float)er.NextDouble() * 0.4f);
                Vector3 p = eggBase + new Vector3(Mathf.Cos(a) * rr * 1.25f, 0.5f + heapY, Mathf.Sin(a) * rr * 0.8f);
                if (p.z >= 20.6f || Mathf.Abs(p.x) >= 3.2f) {
                    GameObject sk = NergalSkull(H, p, 0.7f + (float)er.NextDouble() * 0.6f,
                        Quaternion.Euler((float)er.NextDouble() * 360f, (float)er.NextDouble() * 360f, 0f), k * 11 + 5, k % 9 == 0);
                    if (sk != null) queenStatic.Add(sk);
                }
            }
            // Scatters 64 small skulls on the floor, alternating sides at |x| from 3.6 to 9.1 and
            // z from 2 to 20, so |x| < 3.6 stays clear; if no skull is returned, a small
            // bone-coloured sphere stands in.
            for (int k = 0; k < 64; k++) {
                float zside = k % 2 == 0 ? -1f : 1f;
                float x = zside * (3.6f + (float)er.NextDouble() * 5.5f);
                float z = 2f + (float)er.NextDouble() * 18f;
                GameObject sk = NergalSkull(H, new Vector3(x, 0.12f + (float)er.NextDouble() * 0.25f, z),
                    0.4f + (float)er.NextDouble() * 0.4f,
                    Quaternion.Euler(0f, (float)er.NextDouble() * 360f, 0f)
                        * Quaternion.Euler(-80f + (float)er.NextDouble() * 50f, 0f, 0f), k * 3 + 1, k % 19 == 0);
                if (sk != null) queenStatic.Add(sk);
                else {
                    GameObject br = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                    Destroy(br.GetComponent<Collider>());
                    br.transform.SetParent(H, false);
                    br.transform.localPosition = new Vector3(x, 0.2f, z);
                    br.transform.localScale = new Vector3(0.4f, 0.4f, 0.45f);
                    br.GetComponent<Renderer>().sharedMaterial = boneMat;
                    queenStatic.Add(br);
                }
            }
            // Creates eight floor glows, two sides by four depths, each with a flat glow quad, a
            // point light and a flame; only the lights are collected in pitBraziers.
            foreach (float s in new[] { -1f, 1f })
                foreach (float z in new[] { -8f, 4f, 16f, 30f }) {
                    Material gm = PitSprite(PitGlowTex(), new Color(1f, 0.38f, 0.1f, 0.55f), 2600);
                    HallQuad(H, new Vector3(s * 12.5f, 0.05f, z), new Vector3(90f, 0f, 0f), new Vector2(5f, 5f), gm);
                    Light lk = new GameObject("Glow light").AddComponent<Light>();
                    lk.transform.SetParent(H, false);
                    lk.transform.localPosition = new Vector3(s * 12f, 2.2f, z);
                    lk.type = LightType.Point; lk.range = 24f; lk.intensity = 2.6f;
                    lk.color = new Color(1f, 0.45f, 0.18f);
                    pitBraziers.Add(lk);
                    HallFlame(H, new Vector3(s * 12.2f, 0.2f, z), 2.2f);
                }
            // Two broad lights cover the mound and the upper hall, neither tracked in a list.
            Light heap = new GameObject("Heap light").AddComponent<Light>();
            heap.transform.SetParent(H, false);
            heap.transform.localPosition = new Vector3(0f, 17f, 22f);
            heap.type = LightType.Point; heap.range = 60f; heap.intensity = 3.4f;
            heap.color = new Color(1f, 0.55f, 0.3f);
            Light fill = new GameObject("Roof fill").AddComponent<Light>();
            fill.transform.SetParent(H, false);
            fill.transform.localPosition = new Vector3(0f, 30f, 14f);
            fill.type = LightType.Point; fill.range = 70f; fill.intensity = 1.6f;
            fill.color = new Color(1f, 0.6f, 0.4f);

            // These are scene-wide render settings rather than children of the hall root.
            RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Flat;
            RenderSettings.ambientLight = new Color(0.55f, 0.4f, 0.36f);
            RenderSettings.fog = true;
            RenderSettings.fogMode = FogMode.Exponential;
            RenderSettings.fogDensity = 0.008f;
            RenderSettings.fogColor = new Color(0.16f, 0.07f, 0.05f);
            cam.backgroundColor = new Color(0.1f, 0.04f, 0.03f);

            // The aftermath layout returns early, so the live queen, queenBody, the hatchlings and
            // the hallSpeakers clear are skipped.
            if (queenRevisit) {
                // Names pair by index with deadSpot, and the loop reads deadSpot by dead's length,
                // so both arrays must keep the same count.
                string[] dead = { "Dragon_Usurper_Green", "Dragon_Usurper_Red", "Dragon_Nightmare_Blue", "Dragon_SoulEater_Green",
                    "Dragon_Usurper_Purple", "Dragon_Nightmare_Green", "Dragon_SoulEater_Red" };
                Vector3[] deadSpot = {
                    new Vector3(-4.5f, 0f, 9f), new Vector3(5.2f, 0f, 12f), new Vector3(-1.5f, 0f, 5f), new Vector3(2.6f, 0f, 7f),
                    new Vector3(-6.5f, 0f, 14f), new Vector3(1.2f, 0f, 16f), new Vector3(7f, 0f, 6f) };
                for (int d = 0; d < dead.Length; d++) {
                    // The first two corpses are larger (4.2 versus 2.4), and each corpse's yaw
                    // steps by 47 degrees.
                    GameObject fd = HallActor(H, "Dead" + d, dead[d], deadSpot[d], 160f + d * 47f, d < 2 ? 4.2f : 2.4f);
                    if (fd == null) continue;
                    FoeModel fdm;
                    if (hallModels.TryGetValue("Dead" + d, out fdm) && fdm != null) fdm.Die();
                    // Without a model or a death clip, the corpse is laid on its side by a
                    // 90-degree roll about x and lifted 0.22 so it does not sink into the floor.
                    if (fdm == null || !fdm.HasDeathClip) {
                        fd.transform.localRotation = Quaternion.Euler(90f, 160f + d * 47f, 0f);
                        fd.transform.localPosition += new Vector3(0f, 0.22f, 0f);
                    }
                }
                GameObject qd = HallActor(H, "QueenDead", "DragonQueen_1", new Vector3(0f, 2f, 27.5f), 180f, 17f);
                if (qd != null) {
                    // Shifts the queen so her lowest vertex sits 2.2 above the root; for example,
                    // root y 0 and a bottom at 5 moves her down 2.8.
                    float qdBottom = FoeActor.LowestVertexY(qd, qd.transform.position.y, false);
                    qd.transform.position += Vector3.up * (H.position.y + 2.2f - qdBottom);
                    FoeModel qdm;
                    if (hallModels.TryGetValue("QueenDead", out qdm) && qdm != null) qdm.Die();
                }
                GameObject gone = new GameObject("Queen gone");
                gone.transform.SetParent(H, false);

                // Only objects with a MeshFilter are batched, and Combine runs only when there are
                // at least two.
                List<GameObject> batch = new List<GameObject>();
                foreach (GameObject o in queenStatic)
                    if (o != null && o.GetComponent<MeshFilter>() != null) batch.Add(o);
                if (batch.Count > 1) StaticBatchingUtility.Combine(batch.ToArray(), H.gameObject);

                // The previous count is saved for QueenRestore; this layout allows 4 pixel lights,
                // against 8 in the live layout.
                queenPixelLights = QualitySettings.pixelLightCount;
                QualitySettings.pixelLightCount = 4;
                queenHidden.Clear();
                // Disables every enabled, active renderer outside the hall and the camera. Only
                // those renderers go into queenHidden, so renderers that were already off stay off
                // after restore.
                foreach (Renderer r in FindObjectsOfType<Renderer>()) {
                    if (r == null || !r.enabled || !r.gameObject.activeInHierarchy) continue;
                    if (r.transform.IsChildOf(H)) continue;
                    if (cam != null && r.transform.IsChildOf(cam.transform)) continue;
                    r.enabled = false;
                    queenHidden.Add(r);
                }
                return;
            }

            // Spawned at 8.2 and then dropped so her lowest vertex sits 2.7 above the root.
            GameObject dragon = HallActor(H, "Queen", "DragonQueen_1", new Vector3(0f, 8.2f, 27.5f), 180f, 17f);
            if (dragon != null) {
                queenBody = dragon;
                hallModels.TryGetValue("Queen", out queenFm);
                float qBottom = FoeActor.LowestVertexY(dragon, dragon.transform.position.y, false);
                dragon.transform.position += Vector3.up * (H.position.y + 2.7f - qBottom);
                // Grows one world-space box around all of the queen's renderers, starting from the
                // first one, because a default Bounds would include the origin.
                Bounds qb = new Bounds();
                bool qbSet = false;
                foreach (Renderer r in dragon.GetComponentsInChildren<Renderer>()) {
                    if (!qbSet) { qb = r.bounds; qbSet = true; }
                    else qb.Encapsulate(r.bounds);
                }
                // The mouth is estimated at 70% of the body height and three quarters of the way
                // from the centre toward -z, the direction she faces at yaw 180; a fixed offset is
                // used if she has no renderers.
                Vector3 qMouth = qbSet
                    ? new Vector3(qb.center.x, qb.min.y + qb.size.y * 0.7f, qb.center.z - qb.extents.z * 0.75f)
                    : dragon.transform.position + new Vector3(0f, 7f, -4f);
                queenMouth = H.InverseTransformPoint(qMouth);
                // Parented to the dragon, so the glow follows her.
                Light qlight = new GameObject("Queen glow").AddComponent<Light>();
                qlight.transform.SetParent(dragon.transform, false);
                qlight.transform.localPosition = new Vector3(0f, 6f, -3f);
                qlight.type = LightType.Point; qlight.range = 14f; qlight.intensity = 1.2f;
                qlight.color = new Color(1f, 0.6f, 0.35f);
            }

            // Places six hatchlings on alternating sides; x grows by 1.4 every two, and z cycles
            // over three rows. For example, b2 = 4 gives x = -7.6 and z = 21.1, and types cycle
            // through youth.
            string[] youth = { "Dragon_Nightmare_Blue", "Dragon_SoulEater_Green", "Dragon_Usurper_Red" };
            for (int b2 = 0; b2 < 6; b2++) {
                float side = b2 % 2 == 0 ? -1f : 1f;
                Vector3 at = new Vector3(side * (4.8f + (b2 / 2) * 1.4f), 0f, 19.5f + (b2 % 3) * 1.6f);
                GameObject baby = HallActor(H, "Hatchling" + b2, youth[b2 % 3], at, 180f + side * 25f, 1.4f);
                if (baby == null) continue;
                // Disables renderers whose names end in lod1 or lod2, comparing case-insensitively
                // and including inactive children, so only the base mesh draws.
                foreach (Renderer r in baby.GetComponentsInChildren<Renderer>(true)) {
                    string rn = r.name.ToLowerInvariant();
                    if (rn.EndsWith("lod1") || rn.EndsWith("lod2")) r.enabled = false;
                }
                // Wander parameters come from UnityEngine.Random, so the brood's motion differs on
                // each build even though the hall layout is seeded.
                QueenHatch qh = new QueenHatch();
                qh.t = baby.transform;
                hallModels.TryGetValue("Hatchling" + b2, out qh.fm);
                qh.centre = at;
                qh.phase = UnityEngine.Random.value * 6.28f;
                qh.rad = 0.5f + UnityEngine.Random.value * 0.7f;
                qh.speed = 0.5f + UnityEngine.Random.value * 0.5f;
                queenBrood.Add(qh);
            }

            // Runs after every static piece is added; actors are not in queenStatic, so they are
            // never batched.
            List<GameObject> qbatch = new List<GameObject>();
            foreach (GameObject o in queenStatic)
                if (o != null && o.GetComponent<MeshFilter>() != null) qbatch.Add(o);
            if (qbatch.Count > 1) StaticBatchingUtility.Combine(qbatch.ToArray(), H.gameObject);

            queenPixelLights = QualitySettings.pixelLightCount;
            QualitySettings.pixelLightCount = 8;
            queenHidden.Clear();
            // Same hiding pass as the aftermath layout, run after the root is complete so the
            // whole hall stays visible.
            foreach (Renderer r in FindObjectsOfType<Renderer>()) {
                if (r == null || !r.enabled || !r.gameObject.activeInHierarchy) continue;
                if (r.transform.IsChildOf(H)) continue;
                if (cam != null && r.transform.IsChildOf(cam.transform)) continue;
                r.enabled = false;
                queenHidden.Add(r);
            }
            if (queenBody != null) {
                bool tOk;
                // The bounds are only written to the log.
                Bounds tb = NergalTrueBounds(queenBody, out tOk);
                Debug.Log("[Queen] true bounds " + tOk + " min " + tb.min.ToString("0.0") + " max " + tb.max.ToString("0.0")
                    + " root " + H.position.ToString("0.0"));
            }
            hallSpeakers.Clear();
        }

        /// <summary>
        /// Reverses the build's global changes: restores the saved pixel light count, re-enables
        /// the renderers it hid and clears the revisit flag.
        /// </summary>
        public void QueenRestore() {
            queenRevisit = false;
            // -1 means no count is saved; resetting it to -1 stops a second call from reapplying a
            // stale value.
            if (queenPixelLights >= 0) {
                QualitySettings.pixelLightCount = queenPixelLights;
                queenPixelLights = -1;
            }
            // Null checks cover renderers destroyed while the hall was shown.
            foreach (Renderer r in queenHidden)
                if (r != null) r.enabled = true;
            queenHidden.Clear();
        }
    }
}
