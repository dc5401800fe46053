/*
 * Dresses the Slums. SlumProps visits every map cell whose Byte2 value is zero and takes one hash
 * per cell, which picks the prop kind and its corner, yaw and details. Static props go under a
 * "Wreckage" child that is passed to Combine at the end. Rats, flames, lights, smoke and embers go
 * under "Fires", outside that call. Burning barrels share one list of placed positions that limits
 * their number and spacing. After the cells, burnt edges get smoke and embers, the helpers build
 * each prop from primitives, and SeatedSkeleton poses a humanoid model so it sits.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DragonWars
{
    // Dressing for the Slums: per-cell clutter picked deterministically from a
    // cell hash, then smoke and embers over the burnt edges.
    public static partial class Scenery
    {
        // ---- Slum trash ------------------------------------------------------

        // Debris for every open cell: mostly dark clutter - rubble, broken
        // barrels, crates, rubbish, bones, carts - with the odd burning barrel
        // for warm light. Siege mode thickens the wreckage row by row.
        static void SlumProps(Transform parent, MapData m, List<DungeonBuilder.SlumEdgeInfo> edges)
        {
            // Static geometry goes here, and this is the parent handed to Combine(wreck) at the
            // end of the method.
            var wreck = new GameObject("Wreckage").transform; wreck.SetParent(parent, false);
            // Objects with their own behaviour, lights or particles go here, so the final Combine
            // call never receives them.
            var fires = new GameObject("Fires").transform; fires.SetParent(parent, false);
            // Each material is made once per call and shared by every prop built in this pass.
            var wood = Lit(new Color(0.30f, 0.20f, 0.12f)); // charred
            var rotten = Lit(new Color(0.20f, 0.14f, 0.09f));
            var iron = Lit(new Color(0.22f, 0.20f, 0.19f), 0.35f);
            var plaster = Lit(new Color(0.42f, 0.27f, 0.20f));
            var brick = Lit(new Color(0.50f, 0.46f, 0.40f));
            var plank = Lit(new Color(0.34f, 0.33f, 0.31f));
            // Three rag tones. Garbage and Washing cycle through them by index, and Washing always
            // takes the third one for its cord, so the array needs at least three entries.
            var rag = new[] { Lit(new Color(0.36f, 0.33f, 0.28f)), Lit(new Color(0.28f, 0.25f, 0.20f)), Lit(new Color(0.22f, 0.24f, 0.20f)) };
            var dark = Lit(new Color(0.15f, 0.12f, 0.10f));
            // Positions of the burning barrels placed so far, shared by all cells. Cells are
            // visited row by row from y = 0, so earlier rows claim the limited slots first.
            var barrelFires = new List<Vector3>();
            for (int y = 0; y < m.height; y++)
                for (int x = 0; x < m.width; x++)
                {
                    if (m.Byte2(x, y) != 0) continue;
                    // Every choice below comes from this one hash: r picks the prop, and separate
                    // bit fields pick the corner, the yaw and the details. The same cell therefore
                    // gets the same dressing each time.
                    int hs = Hash(x, y, 7300);
                    int r = hs % 1000;
                    Vector3 c = DungeonBuilder.CellCenter(x, y);
                    // Bits 3 and 4 set the signs s and t, which choose one of the four corners.
                    // The prop then sits 0.66 from the cell centre on both axes.
                    float s = (hs >> 3 & 1) == 0 ? -1 : 1, t = (hs >> 4 & 1) == 0 ? -1 : 1;
                    float yaw = (hs >> 9) % 360;
                    Vector3 corner = new Vector3(c.x + s * 0.66f, 0f,
                                                 c.z + t * 0.66f);
                    // Edge types of the four sides. Types 1 and 3 are grouped together in every
                    // test below.
                    int e0 = EdgeType(m, x, y, 0), e1 = EdgeType(m, x, y, 1), e2 = EdgeType(m, x, y, 2), e3 = EdgeType(m, x, y, 3);
                    bool open0 = e0 == 1 || e0 == 3, open1 = e1 == 1 || e1 == 3;
                    bool open2 = e2 == 1 || e2 == 3, open3 = e3 == 1 || e3 == 3;
                    // alleyX needs sides 0 and 2 to be of type 1 or 3 while sides 1 and 3 are not,
                    // and alleyZ needs the reverse. Only cells where one of these holds can get
                    // washing.
                    bool alleyX = open0 && open2 && !open1 && !open3;
                    bool alleyZ = open1 && open3 && !open0 && !open2;

                    if (Slum.SiegeMode)
                    {
                        // The further rows are a battlefield, the nearer ones
                        // mostly bare street.
                        float prog = Mathf.Clamp01((y - 5) / 8f);
                        int q = r;
                        // Worked example. For y of 5 or less, prog is 0 and only r < 40 spawns
                        // anything: rubble below 10, arrows below 25, bones below 30, broken
                        // barrel below 35, cart below 38 and burning barrel below 40. From y = 13,
                        // prog is 1 and r < 420 spawns, with burning barrels taking 368 to 394 and
                        // 395 to 419 left bare. At y = 9 the cut-off is 230.
                        if (q < 40 + 380 * prog)
                        {
                            if (q < 120 * prog + 10) RubbleHeap(wreck, corner, hs, plaster, brick, rotten);
                            else if (q < 200 * prog + 25) Arrows(wreck, corner, hs, wood);
                            else if (q < 245 * prog + 30) BonePile(wreck, corner + new Vector3(0.1f, 0f, 0.05f), hs);
                            else if (q < 285 * prog + 35) BrokenBarrel(wreck, corner, yaw, wood, iron, rotten);
                            else if (q < 330 * prog + 38) Cart(wreck, corner, yaw, rotten, wood);
                            else if (q < 355 * prog + 40 && barrelFires.Count < 8 && NoneNear(barrelFires, corner, 6f))
                            {
                                // The position is added before the barrel is built so later cells
                                // see it in the spacing test. Siege mode allows at most 8 barrels,
                                // none within 6 units of another.
                                barrelFires.Add(corner);
                                BurningBarrel(wreck, fires, corner, wood, iron);
                            }
                        }
                        // Siege cells never reach the ordinary clutter below.
                        continue;
                    }

                    // clutter and props
                    if (r < 70) RubbleHeap(wreck, corner, hs, plaster, brick, rotten);
                    else if (r < 125) BrokenBarrel(wreck, corner, yaw, wood, iron, rotten);
                    else if (r < 165)
                    {
                        // Ordinary bands out of 1000: rubble 0–69, broken barrel to 124, this
                        // crate to 164, rubbish to 219, dead tree to 234, burning barrel to 257,
                        // bones to 299, cart to 319, lamp to 349, washing to 399, gibbet to 411,
                        // chain to 449. Failed tests fall through, so non-alley cells from 350 to
                        // 411 get gibbets.
                        Crate(wreck, corner, yaw, rotten);
                        // a loose plank beside it
                        var board = Prim(PrimitiveType.Cube, wreck, corner + new Vector3(0.38f, 0.07f, 0.10f), new Vector3(0.5f, 0.05f, 0.10f), wood, "Plank");
                        // The plank shares the crate's yaw and is rolled 14 degrees so one end
                        // sits lower.
                        board.transform.localRotation = Quaternion.Euler(0, yaw, 14);
                    }
                    else if (r < 220)
                    {
                        Garbage(wreck, corner, hs, rag, wood);
                        // The rat is offset by the negated s and t, which moves it from the corner
                        // back toward the cell centre. It goes under Fires, which keeps its Rat
                        // component out of Combine.
                        if ((hs >> 7) % 10 < 7) // rats about the rubbish, seven in ten
                            Rodent(fires, corner + new Vector3(-s * 0.40f, 0f, -t * 0.30f), hs);
                    }
                    else if (r < 235) DeadTree(wreck, corner, 0.8f + R01(hs, 11) * 0.5f, dark, hs);
                    else if (r < 258 && barrelFires.Count < 11 && NoneNear(barrelFires, corner, 7f))
                    {
                        // If the cap of 11 or the 7-unit spacing test rejects the barrel, the
                        // chain falls through to the bone pile test. Cells with r from 235 to 257
                        // then get bones.
                        barrelFires.Add(corner);
                        BurningBarrel(wreck, fires, corner, wood, iron);
                    }
                    else if (r < 300) BonePile(wreck, corner + new Vector3(0.1f, 0f, 0.05f), hs);
                    else if (r < 320) Cart(wreck, corner, yaw, rotten, wood);
                    else if (r < 350) BrokenLamp(wreck, corner, hs, rotten, iron);
                    // alley washing
                    else if (r < 400 && (alleyX || alleyZ))
                        Washing(wreck, c, alleyX, hs, rag);
                    else if (r < 412) Gibbet(wreck, fires, corner, hs, rotten, iron);
                    else if (r < 450)
                    {
                        // a chain hanging from the first solid wall found
                        for (int l = 0; l < 4; l++)
                        {
                            // The starting side comes from (hs >> 5), and adding l walks the
                            // remaining sides in order. If no side has type 1 or 3, no chain is
                            // placed.
                            int side = (l + (hs >> 5)) & 3, et = EdgeType(m, x, y, side);
                            if (et == 1 || et == 3)
                            {
                                // The chain hangs 0.94 along Dir3[side] and 2.35 up. hs % 5, from
                                // 0 to 4, gives lengths from 0.7 to 1.18 in steps of 0.12.
                                HangingChain(wreck, c + Dir3[side] * 0.94f + Vector3.up * 2.35f, 0.7f + hs % 5 * 0.12f);
                                // Breaking out after the first match limits each cell to one
                                // chain.
                                break;
                            }
                        }
                    }
                }

            // Smoke over about a third of the burnt edges.
            foreach (var e in edges)
            {
                if (e.kind != Slum.Kind.Burnt) continue;
                // Adding side to seed 7400 gives each side of a cell its own roll. Keeping only
                // values below 34 out of 100 gives the third.
                if (Hash(e.hx, e.hy, 7400 + e.side) % 100 >= 34) continue;
                // The smoke sits at the midpoint of a0 and a1 along x or z, chosen by alongX, with
                // fix as the other coordinate and half a unit above the edge height.
                Vector3 mid = e.alongX ? new Vector3((e.a0 + e.a1) * 0.5f, e.height + 0.5f, e.fix)
                                       : new Vector3(e.fix, e.height + 0.5f, (e.a0 + e.a1) * 0.5f);
                Smoke(fires, mid, 2.2f, 5f, new Color(0.10f, 0.095f, 0.09f), 2.2f, 9f);
            }
            foreach (var e in edges)
            {
                if (e.kind != Slum.Kind.Burnt) continue;
                // The separate seed 7500 makes the ember roll independent of the smoke roll, so an
                // edge can get both, one or neither.
                if (Hash(e.hx, e.hy, 7500 + e.side) % 100 >= 28) continue; // embers along about a quarter
                Embers(fires, e);
            }
            // Only the Wreckage branch is passed to Combine, so everything under Fires keeps its
            // own transform.
            Combine(wreck);
        }

        /// <summary>
        /// Builds a rat from four primitives under its own root at p, then hands that position and
        /// the hash to a Rat component.
        /// </summary>
        static void Rodent(Transform parent, Vector3 p, int hs)
        {
            var fur = Lit(new Color(0.20f, 0.17f, 0.14f)); var ch = Lit(new Color(0.42f, 0.30f, 0.28f));
            var r = new GameObject("Rat").transform; r.SetParent(parent, false); r.position = p;
            Prim(PrimitiveType.Sphere, r, new Vector3(0, 0.05f, 0), new Vector3(0.10f, 0.08f, 0.22f), fur, "Body");
            Prim(PrimitiveType.Sphere, r, new Vector3(0, 0.055f, 0.13f), new Vector3(0.065f, 0.055f, 0.09f), fur, "Head");
            Prim(PrimitiveType.Sphere, r, new Vector3(0, 0.05f, 0.185f), new Vector3(0.02f, 0.02f, 0.03f), ch, "Nose");
            // The tail cylinder is turned 90 degrees on x so it lies flat behind the body.
            Prim(PrimitiveType.Cylinder, r, new Vector3(0, 0.035f, -0.2f), new Vector3(0.012f, 0.1f, 0.012f), ch, "Tail").transform.localRotation = Quaternion.Euler(90, 0, 0);
            r.gameObject.AddComponent<Rat>().Init(p, hs);
        }

        // Glowing embers beside a burnt edge - a small flickering warm light.
        static void Embers(Transform parent, DungeonBuilder.SlumEdgeInfo e)
        {
            // Seeding with side + 91 varies the result per side. Bit 0 picks which face of the
            // edge the glow sits on.
            int h = Hash(e.hx, e.hy, e.side + 91);
            Vector3 toSide = e.alongX ? new Vector3(0, 0, (h & 1) == 0 ? 1 : -1)
                                      : new Vector3((h & 1) == 0 ? 1 : -1, 0, 0);
            // The point is the edge midpoint at height 0.7. The next step pushes it 0.8 off the
            // edge line toward the chosen face.
            Vector3 cut = e.alongX ? new Vector3((e.a0 + e.a1) * 0.5f, 0.7f, e.fix)
                                   : new Vector3(e.fix, 0.7f, (e.a0 + e.a1) * 0.5f);
            var go = new GameObject("Embers"); go.transform.SetParent(parent, false);
            go.transform.position = cut + toSide * 0.8f;
            var l = go.AddComponent<Light>();
            l.type = LightType.Point; l.range = 5.5f; l.intensity = 0.9f; l.color = new Color(1f, 0.36f, 0.12f);
            // Flicker drives this light, and NearOnly sits on the same object.
            go.AddComponent<Flicker>().light = l;
            go.AddComponent<NearOnly>();
        }

        // Ash drifting over the quarter - a particle box that follows the camera.
        static void AshFall(Transform parent)
        {
            var cam = Camera.main;
            // Without a main camera nothing is created at all.
            if (cam == null) return;
            var go = new GameObject("Ash"); go.transform.SetParent(parent, false);
            go.AddComponent<SkyFollow>().target = cam.transform;
            var ps = go.AddComponent<ParticleSystem>();
            // The new system is stopped and cleared, so none of its particles exist while it is
            // configured. Play at the end of the method starts it.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var m = ps.main;
            m.loop = true; m.playOnAwake = true; m.maxParticles = 170;
            // World simulation space leaves each particle where it was emitted as the emitter
            // moves, so the ash drifts past the view instead of travelling with it.
            m.simulationSpace = ParticleSystemSimulationSpace.World;
            m.startLifetime = new ParticleSystem.MinMaxCurve(7f, 12f);
            m.startSpeed = new ParticleSystem.MinMaxCurve(0.02f, 0.15f);
            m.startSize = new ParticleSystem.MinMaxCurve(0.03f, 0.075f);
            // Each particle gets a random colour between a grey ash tone and an orange spark tone.
            m.startColor = new ParticleSystem.MinMaxGradient(new Color(0.6f, 0.57f, 0.54f, 0.6f), new Color(1f, 0.50f, 0.18f, 0.85f));
            var em = ps.emission; em.rateOverTime = 15f;
            // a wide box volume above the camera
            var sh = ps.shape; sh.shapeType = ParticleSystemShapeType.Box; sh.scale = new Vector3(16f, 5f, 16f); sh.position = new Vector3(0f, 2f, 0f);
            // drift down and across
            var vel = ps.velocityOverLifetime; vel.enabled = true; vel.space = ParticleSystemSimulationSpace.World;
            // x velocity is always positive and y always negative, so the ash drifts along +x and
            // downward while z wanders either way.
            vel.x = new ParticleSystem.MinMaxCurve(0.15f, 0.5f);
            vel.y = new ParticleSystem.MinMaxCurve(-0.45f, -0.12f);
            vel.z = new ParticleSystem.MinMaxCurve(-0.2f, 0.2f);
            var rend = go.GetComponent<ParticleSystemRenderer>();
            // A new material is made on each call, using Slum.SmokeTexture as its texture.
            rend.sharedMaterial = new Material(Shader.Find("Sprites/Default")) { mainTexture = Slum.SmokeTexture() };
            rend.renderMode = ParticleSystemRenderMode.Billboard;
            ps.Play();
        }

        static bool NoneNear(List<Vector3> pts, Vector3 p, float dist)
        {
            // Comparing squared distances avoids a square root. An empty list returns true, and a
            // point exactly dist away does not count as near.
            foreach (var q in pts) if ((q - p).sqrMagnitude < dist * dist) return false;
            return true;
        }

        // Arrows stuck in the ground - a volley past.
        static void Arrows(Transform parent, Vector3 p, int hs, Material wood)
        {
            var steel = Lit(new Color(0.75f, 0.72f, 0.62f), 0.1f);
            // 3 + hs % 5 gives 3 to 7 arrows when the hash is non-negative.
            int n = 3 + (int)(hs % 5);
            for (int i = 0; i < n; i++)
            {
                // Each arrow reads bit windows shifted by i. Eight bits give an angle around the
                // full circle, and six bits give a distance from 0.10 to 0.60.
                float ang = (hs >> (i + 2) & 255) / 255f * 6.28f, dist = 0.10f + (hs >> (i + 5) & 63) / 63f * 0.5f;
                Vector3 at = p + new Vector3(Mathf.Cos(ang) * dist, 0, Mathf.Sin(ang) * dist);
                var sh = Prim(PrimitiveType.Cylinder, parent, at + Vector3.up * 0.28f, new Vector3(0.012f, 0.30f, 0.012f), wood, "Arrow");
                // Each 4-bit field minus 7 gives a tilt from -7 to 8 degrees. It is set as a world
                // rotation, and the fletching copies it.
                sh.transform.rotation = Quaternion.Euler((hs >> i & 15) - 7, 0, (hs >> (i + 3) & 15) - 7);
                // fletching at the butt
                var fl = Prim(PrimitiveType.Cube, parent, sh.transform.position + sh.transform.up * 0.24f, new Vector3(0.05f, 0.10f, 0.006f), steel, "Fletching");
                fl.transform.rotation = sh.transform.rotation;
            }
        }

        static void RubbleHeap(Transform parent, Vector3 p, int hs, Material brick, Material plaster, Material wood)
        {
            // 5 + hs % 5 gives the chunk count, read the same way as the arrow count.
            int n = 5 + (int)(hs % 5);
            for (int i = 0; i < n; i++)
            {
                float ang = R01(hs, 3 + i) * 6.28f, dist = R01(hs, 5 + i) * 0.4f;
                float sz = 0.14f + R01(hs, 7 + i) * 0.3f;
                // Every third chunk (i = 0, 3, 6) uses the material passed in the plaster slot,
                // and the others use the brick slot.
                var m = i % 3 == 0 ? plaster : brick;
                // The term 0.14 - dist * 0.2 raises the central chunks, giving a mound. At dist 0
                // it adds 0.14, and at dist 0.4 it adds 0.06.
                var b = Prim(PrimitiveType.Cube, parent,
                    p + new Vector3(Mathf.Cos(ang) * dist, sz * 0.35f + (0.14f - dist * 0.2f), Mathf.Sin(ang) * dist),
                    new Vector3(sz * (1f + R01(hs, 9 + i)), sz * 0.7f, sz * (0.8f + R01(hs, 11 + i) * 0.8f)), m, "Rubble");
                b.transform.localRotation = Quaternion.Euler(R01(hs, 13 + i) * 40 - 20, R01(hs, 15 + i) * 180, R01(hs, 17 + i) * 40 - 20);
            }
            // a charred beam end poking up
            for (int i = 0; i < 2; i++)
            {
                var b = Prim(PrimitiveType.Cube, parent,
                    p + new Vector3(R01(hs, 19 + i) * 0.5f - 0.25f, 0.3f, R01(hs, 21 + i) * 0.5f - 0.25f),
                    new Vector3(0.07f, 0.05f, 0.7f + R01(hs, 23 + i) * 0.5f), wood, "Beam");
                b.transform.localRotation = Quaternion.Euler(R01(hs, 25 + i) * 40 - 10, R01(hs, 27 + i) * 180, R01(hs, 29 + i) * 24 - 12);
            }
        }

        static void BrokenBarrel(Transform parent, Vector3 p, float yaw, Material wood, Material iron, Material rotten)
        {
            // a barrel tipped on its side, staves opened
            var b = Prim(PrimitiveType.Cylinder, parent, p + new Vector3(0, 0.22f, 0), new Vector3(0.52f, 0.30f, 0.52f), wood, "Barrel");
            // A tip of 78 + yaw % 30 lays the barrel nearly on its side, between 78 and 107
            // degrees for yaws of 0 to 359.
            b.transform.localRotation = Quaternion.Euler(78 + yaw % 30, yaw, 0);
            Prim(PrimitiveType.Cylinder, parent, p + new Vector3(0.30f, 0.015f, 0.30f), new Vector3(0.50f, 0.012f, 0.50f), rotten, "Lid");
            for (int i = 0; i < 3; i++)
            {
                // Three staves sit 0.10 apart, each turned 23 degrees further than the last.
                var st = Prim(PrimitiveType.Cube, parent, p + new Vector3(-0.35f + i * 0.10f, 0.03f, -0.30f), new Vector3(0.05f, 0.025f, 0.5f), wood, "Stave");
                st.transform.localRotation = Quaternion.Euler(0, yaw + i * 23, 0);
            }
        }

        // A heap of rubbish: scattered rag lumps and a loose plank.
        static void Garbage(Transform parent, Vector3 p, int hs, Material[] rag, Material wood)
        {
            // scattered rag bits
            for (int i = 0; i < 4 + (int)(hs % 3); i++)
            {
                // Each piece uses its own pair of R01 indices. Pieces alternate between sphere and
                // cube and cycle through the rag materials.
                float ang = R01(hs, 3 + i * 2) * 6.28f, dist = R01(hs, 4 + i * 2) * 0.35f;
                float sz = 0.16f + R01(hs, 6 + i) * 0.22f;
                var kind = i % 2 == 0 ? PrimitiveType.Sphere : PrimitiveType.Cube;
                var r = Prim(kind, parent, p + new Vector3(Mathf.Cos(ang) * dist, sz * 0.4f, Mathf.Sin(ang) * dist),
                             new Vector3(sz * 1.3f, sz * 0.7f, sz), rag[i % rag.Length], "Rubbish");
                r.transform.localRotation = Quaternion.Euler(0, R01(hs, 8 + i) * 180, R01(hs, 10 + i) * 30 - 15);
            }
            // a loose plank
            var bask = Prim(PrimitiveType.Cube, parent, p + new Vector3(0.1f, 0.2f, -0.1f), new Vector3(0.07f, 0.04f, 0.8f), wood, "Plank");
            bask.transform.localRotation = Quaternion.Euler(12, R01(hs, 12) * 180, 8);
        }

        // A dead tree: bare leaning trunk and a few off-angle branches.
        static void DeadTree(Transform parent, Vector3 p, float s, Material bark, int hs)
        {
            var trunk = Prim(PrimitiveType.Cylinder, parent, p + Vector3.up * 1.1f * s, new Vector3(0.2f * s, 1.15f * s, 0.2f * s), bark, "Trunk");
            trunk.transform.localRotation = Quaternion.Euler(R01(hs, 3) * 12 - 6, 0, R01(hs, 5) * 12 - 6);
            for (int i = 0; i < 5; i++)
            {
                float yaw = R01(hs, 7 + i) * 360, height = 1.3f + i * 0.28f;
                // 0.0174 converts degrees to radians. Branches sit on a ring of radius 0.3 * s at
                // heights from 1.3 * s to 2.42 * s.
                var b = Prim(PrimitiveType.Cylinder, parent, p + new Vector3(Mathf.Sin(yaw * 0.0174f) * 0.3f * s, height * s, Mathf.Cos(yaw * 0.0174f) * 0.3f * s),
                             new Vector3(0.05f * s, 0.5f * s, 0.05f * s), bark, "Branch");
                b.transform.localRotation = Quaternion.Euler(50, yaw, 0);
            }
        }

        static void BurningBarrel(Transform still, Transform live, Vector3 p, Material wood, Material iron)
        {
            // the barrel is still; the flame is not
            Barrel(still, p, wood, iron);
            // billboarded flame above it
            var flame = new Material(Shader.Find("Sprites/Default")) { mainTexture = FlameTexture() };
            // The flame quad goes on the live parent 0.95 above the barrel, and Billboard is added
            // to it.
            var fl = Prim(PrimitiveType.Quad, live, p + Vector3.up * 0.95f, new Vector3(0.62f, 0.85f, 1f), flame, "Flame");
            fl.AddComponent<Billboard>();
            // As a child of the flame, the light moves with it, set 0.3 back along the flame's
            // local z.
            var lightGo = new GameObject("FireLight"); lightGo.transform.SetParent(fl.transform, false); lightGo.transform.localPosition = new Vector3(0, 0.1f, -0.3f);
            var l = lightGo.AddComponent<Light>();
            l.type = LightType.Point; l.range = 8.5f; l.intensity = 1.5f; l.color = new Color(1f, 0.55f, 0.22f);
            // Flicker sits on the flame object but drives the child light, and NearOnly goes on
            // the light's own object.
            fl.AddComponent<Flicker>().light = l;
            lightGo.AddComponent<NearOnly>();
            // rising smoke
            Smoke(live, p + Vector3.up * 1.10f, 0.5f, 7f, new Color(0.16f, 0.15f, 0.14f), 0.9f, 4f);
        }

        static void BrokenLamp(Transform parent, Vector3 p, int hs, Material post, Material iron)
        {
            // A lamp post gone over, its lantern shot off.
            var pl = Prim(PrimitiveType.Cylinder, parent, p + new Vector3(0.1f, 1.1f, 0), new Vector3(0.09f, 1.1f, 0.09f), post, "Lamp post");
            // The post leans between 9 and 17 degrees about z. The lantern is a separate
            // primitive, not a child of the post.
            pl.transform.localRotation = Quaternion.Euler(0, 0, 9 + R01(hs, 3) * 8);
            var lant = Prim(PrimitiveType.Cube, parent, p + new Vector3(0.45f, 2f, 0f), new Vector3(0.26f, 0.06f, 0.26f), iron, "Broken lantern");
            lant.transform.localRotation = Quaternion.Euler(0, 0, 30);
        }

        // A washing line with rags hung across the alley.
        static void Washing(Transform parent, Vector3 c, bool alleyX, int hs, Material[] rag)
        {
            // The cord runs along z for alleyX cells and along x otherwise, and along carries that
            // direction to place the rags.
            Vector3 along = alleyX ? Vector3.forward : Vector3.right;
            var g = Prim(PrimitiveType.Cube, parent, c + Vector3.up * 2.35f, alleyX ? new Vector3(0.015f, 0.015f, 2f) : new Vector3(2f, 0.015f, 0.015f), rag[2], "Cord");
            for (int i = 0; i < 3; i++)
            {
                // each rag lies flat along the cord
                var rg = Prim(PrimitiveType.Cube, parent, c + Vector3.up * 2.05f + along * (-0.55f + i * 0.55f + (R01(hs, 3 + i) - 0.5f) * 0.2f),
                    alleyX ? new Vector3(0.012f, 0.55f + R01(hs, 7 + i) * 0.3f, 0.34f) : new Vector3(0.34f, 0.55f + R01(hs, 7 + i) * 0.3f, 0.012f), rag[i % rag.Length], "Rag");
                // The three rags sit at -0.55, 0 and 0.55 along the cord with up to 0.1 of jitter
                // and 0.3 below it. Here each gets a small random sway.
                rg.transform.localRotation = Quaternion.Euler(R01(hs, 11 + i) * 14 - 7, 0, R01(hs, 13 + i) * 10 - 5);
            }
        }

        // A single gibbet with a fixed seed, for testing.
        public static void TestGibbet(Transform parent, Vector3 p)
        {
            // The fixed hash 3 and one parent for both roles put the gibbet's static and live
            // parts under the same transform.
            Gibbet(parent, parent, p, 3, Lit(new Color(0.30f, 0.22f, 0.16f)), Lit(new Color(0.25f, 0.25f, 0.28f)));
        }

        /// <summary>
        /// Returns null when the model, the prefab or a humanoid avatar is missing, when the posed
        /// bounds are flat, or when anything throws. Otherwise it returns the skeleton posed
        /// seated, scaled down to fit a seat and resting on bottom.
        /// </summary>
        public static GameObject SeatedSkeleton(Transform parent, Vector3 bottom, float yaw, float hip, float spine)
        {
            try
            {
                var models = FoeModels.Get();
                if (models == null) return null;
                var entry = models.Find("skeleton_01");
                if (entry == null || entry.prefab == null) return null;
                var go = UnityEngine.Object.Instantiate(entry.prefab, parent);
                go.name = "Seated skeleton";
                go.transform.position = bottom;
                go.transform.rotation = Quaternion.Euler(0, yaw, 0);
                FoeModels.FixShaders(go, entry);
                // hide weapons and gear
                foreach (var r in go.GetComponentsInChildren<Renderer>(true))
                {
                    // Names are lowercased and matched by substring. Matching renderers are
                    // disabled rather than removed.
                    var n = r.name.ToLowerInvariant();
                    if (n.Contains("quiver") || n.Contains("sword") || n.Contains("shield") || n.Contains("arch")
                        || n.Contains("arrow") || n.Contains("bow")) r.enabled = false;
                }
                var animator = go.GetComponentInChildren<Animator>();
                if (animator == null || animator.avatar == null || !animator.avatar.isHuman)
                { Debug.LogWarning("[Gibbet] skeleton has no humanoid avatar"); UnityEngine.Object.Destroy(go); return null; }
                // no controller: the pose is set directly through the muscles
                animator.runtimeAnimatorController = null;
                var handler = new HumanPoseHandler(animator.avatar, animator.transform);
                // Reading the current pose first means every muscle not set below keeps its value.
                var pose = new HumanPose(); handler.GetHumanPose(ref pose);
                var names = HumanTrait.MuscleName;
                for (int i = 0; i < names.Length; i++)
                {
                    string nm = names[i];
                    // NaN marks a muscle to leave alone. hip drives the upper legs directly and
                    // the arms with the opposite sign, and spine is scaled for the spine, chest
                    // and neck.
                    float v = float.NaN;
                    if (nm.Contains("Upper Leg Front-Back")) v = hip;
                    else if (nm.Contains("Upper Leg In-Out")) v = 0.15f;
                    else if (nm.Contains("Lower Leg Stretch")) v = -0.9f;
                    else if (nm.Contains("Foot Up-Down")) v = 0.2f;
                    else if (nm == "Spine Front-Back" || nm == "Chest Front-Back" || nm == "UpperChest Front-Back") v = spine * 0.45f;
                    else if (nm.Contains("Neck Nod")) v = -0.2f * spine;
                    else if (nm.Contains("Left Arm Down-Up") || nm.Contains("Right Arm Down-Up")) v = -0.5f;
                    else if (nm.Contains("Arm Front-Back")) v = 0.5f * -hip;
                    else if (nm.Contains("Forearm Stretch")) v = -0.6f;
                    // Muscle values are clamped to the range that HumanPose muscles use, -1 to 1.
                    if (!float.IsNaN(v)) pose.muscles[i] = Mathf.Clamp(v, -1f, 1f);
                }
                handler.SetHumanPose(ref pose);
                ((Behaviour)animator).enabled = false; // frozen in the pose

                // bounds of the current pose, from the baked skinned meshes
                var mesh = new Mesh();
                // The bounds start at plus and minus 1e9. If no enabled skinned mesh is baked,
                // size stays negative and the size.y test rejects the model.
                var min = Vector3.one * 1e9f;
                var max = Vector3.one * -1e9f;
                foreach (var smr in go.GetComponentsInChildren<SkinnedMeshRenderer>())
                {
                    if (!smr.enabled || smr.sharedMesh == null) continue;
                    // Baking with useScale true and then applying TransformPoint gives world
                    // positions of the posed vertices.
                    smr.BakeMesh(mesh, true);
                    foreach (var v in mesh.vertices)
                    {
                        var w = smr.transform.TransformPoint(v);
                        min = Vector3.Min(min, w);
                        max = Vector3.Max(max, w);
                    }
                }
                UnityEngine.Object.Destroy(mesh);
                var size = max - min;
                if (size.y < 0.05f) { UnityEngine.Object.Destroy(go); return null; }
                // shrink to fit the seat, never grow
                float fit = Mathf.Min(1f,
                    0.42f / Mathf.Max(size.x, size.z),
                    0.58f / size.y);
                // Example: a posed size of (0.6, 1.0, 0.5) gives 0.42 / 0.6 = 0.7 and 0.58 / 1.0 =
                // 0.58, so fit is 0.58. A model already smaller than the seat keeps fit 1.
                var pivot = go.transform.position;
                var mid2 = (min + max) * 0.5f;
                // Scaling about the pivot moves every world point to pivot + (point - pivot) *
                // fit. The bounds centre and the lowest y are predicted that way.
                var scaledMid = pivot + (mid2 - pivot) * fit;
                // the lowest point after scaling lands on the given bottom
                var scaledMin = new Vector3(scaledMid.x, pivot.y + (min.y - pivot.y) * fit, scaledMid.z);
                go.transform.localScale *= fit;
                // Example: with pivot y 0, min.y -0.1 and fit 0.5, the lowest point lands at
                // -0.05. A bottom of 0.45 then shifts the model up by 0.5, and the bounds centre
                // lines up with bottom in x and z.
                go.transform.position += bottom - scaledMin;
                return go;
            }
            catch (Exception e) { Debug.LogWarning("[Gibbet] " + e.Message); return null; }
        }
    }
}
