/*
 * Builds town set dressing and the townsfolk who live in it: a gibbet with a caged body, rising
 * chimney smoke, a crowd murmur placed near the busiest part of the map, townsfolk who wander the
 * grid, and small looping animations. Walker moves a figure one grid cell at a time and drives the
 * Folk it was given through its walking flag and its Fall method. Folk handles speech bubbles,
 * cheering, fleeing, falling and returning. Walkers check Walker.All and PartyPos so they don't
 * share a cell or crowd the party, and Folk registers itself in allFolk while it exists.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DragonWars
{
	public static partial class Scenery
	{
        /// <summary>
        /// Builds a wooden post, an arm and a brace, then an iron cage at the arm's tip made of
        /// eight bars and two bands. It first tries to seat a skeleton in the cage under live, or
        /// under still when live is null. Only when that call returns null does it build a rough
        /// figure from primitives instead.
        /// </summary>
        static void Gibbet(Transform still, Transform live, Vector3 p, int hs, Material wood, Material iron)
        {
            Prim(PrimitiveType.Cylinder, still, p + Vector3.up * 1.5f, new Vector3(.14f, 1.5f, .14f), wood, "Gibbet post");
            Prim(PrimitiveType.Cube, still, p + new Vector3(.45f, 2.95f, 0), new Vector3(1f, .1f, .1f), wood, "Gibbet arm");
            Prim(PrimitiveType.Cube, still, p + new Vector3(.2f, 2.7f, 0), new Vector3(.7f, .07f, .07f), wood, "Brace").transform.localRotation = Quaternion.Euler(0, 0, 40);
            // h is the centre of the cage, 0.85 out along the arm and 2.0 up; the chain rises 0.55
            // above it toward the arm.
            Vector3 h = p + new Vector3(.85f, 2.0f, 0);
            Prim(PrimitiveType.Cylinder, still, h + Vector3.up * .55f, new Vector3(.02f, .45f, .02f), iron, "Chain");
            for (int i = 0; i < 8; i++)
            {
                // 6.2832 is about 2π, so the bars sit evenly on a circle of radius 0.26; i=2 gives
                // a quarter turn, which puts that bar at (0, 0, 0.26) from h.
                float a = i / 8f * 6.2832f;
                Prim(PrimitiveType.Cylinder, still, h + new Vector3(Mathf.Cos(a) * .26f, 0, Mathf.Sin(a) * .26f), new Vector3(.025f, .46f, .025f), iron, "Bar");
            }
            // i takes only -1 and 1, so exactly two bands are made, 0.3 below and 0.3 above the
            // cage centre.
            for (int i = -1; i <= 1; i += 2)
                Prim(PrimitiveType.Cylinder, still, h + Vector3.up * (i * .3f), new Vector3(.56f, .012f, .56f), iron, "Band");
            // The seat is 0.27 below the cage centre and the turn is hs*37 (hs=2 passes 74); a
            // non-null result means the skeleton exists, so the fallback figure is skipped.
            if (SeatedSkeleton(live != null ? live : still, h + new Vector3(0, -.27f, 0), hs * 37f, SeatHip, SeatSpine) != null) return;
            var bone = Lit(new Color(.8f, .77f, .66f), 0.1f);
            var cloth = Lit(new Color(.18f, .15f, .12f), 0.1f);
            Prim(PrimitiveType.Sphere, still, h + new Vector3(0, .2f, 0), new Vector3(.15f, .17f, .16f), bone, "Skull");
            Prim(PrimitiveType.Capsule, still, h + new Vector3(0, -.05f, 0), new Vector3(.16f, .2f, .1f), cloth, "Body");
            // i is -1 then 1, mirroring the limbs: arms at x ±0.12 tilted ±18°, legs at x ±0.06
            // tilted ±6°.
            for (int i = -1; i <= 1; i += 2)
            {
                var arm = Prim(PrimitiveType.Capsule, still, h + new Vector3(i * .12f, -.02f, 0), new Vector3(.04f, .16f, .04f), bone, "Arm");
                arm.transform.localRotation = Quaternion.Euler(0, 0, i * 18);
                var leg = Prim(PrimitiveType.Capsule, still, h + new Vector3(i * .06f, -.3f, 0), new Vector3(.045f, .17f, .045f), bone, "Leg");
                leg.transform.localRotation = Quaternion.Euler(0, 0, i * 6);
            }
        }

        /// <summary>
        /// Creates a child "Smoke" object with a looping particle system in world space, so puffs
        /// trail behind if the parent moves; width, rise and life set the random ranges for size,
        /// speed and lifetime.
        /// </summary>
        static GameObject Smoke(Transform parent, Vector3 pos, float width, float rate, Color color, float rise, float life)
        {
            var go = new GameObject("Smoke"); go.transform.SetParent(parent, false); go.transform.position = pos;
            // The freshly added system is stopped and cleared so it starts with no particles, and
            // the Play call at the end restarts it after setup.
            var ps = go.AddComponent<ParticleSystem>(); ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main; main.loop = true; main.playOnAwake = true; main.maxParticles = 80;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // For example, life 4 gives lifetimes from 2.8 to 4.8 seconds, and rise 1 gives start
            // speeds from 0.7 to 1.1.
            main.startLifetime = new ParticleSystem.MinMaxCurve(life * .7f, life * 1.2f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(rise * .7f, rise * 1.1f);
            main.startSize = new ParticleSystem.MinMaxCurve(width * .6f, width * 1.1f);
            main.startRotation = new ParticleSystem.MinMaxCurve(0, 6.28f);
            main.startColor = color;
            var em = ps.emission; em.rateOverTime = rate;
            // The cone has a narrow 6° spread, and the -90° turn about x points its emission axis
            // straight up.
            var sh = ps.shape; sh.shapeType = ParticleSystemShapeType.Cone; sh.angle = 6; sh.radius = width * .25f;
            sh.rotation = new Vector3(-90, 0, 0);
            var col = ps.colorOverLifetime; col.enabled = true;
            Gradient g = new Gradient();
            // Alpha fades in from 0 to 0.5 by 12% of a puff's life, eases to 0.3 at 60%, then
            // fades out, while the tint drifts from white to light grey over the start colour.
            g.SetKeys(new[] { new GradientColorKey(Color.white, 0), new GradientColorKey(new Color(.75f, .75f, .75f), 1f) },
                new[] { new GradientAlphaKey(0, 0), new GradientAlphaKey(.5f, .12f), new GradientAlphaKey(.3f, .6f), new GradientAlphaKey(0, 1) });
            col.color = new ParticleSystem.MinMaxGradient(g);
            var sz = ps.sizeOverLifetime; sz.enabled = true;
            // Each puff grows from half its start size to 2.6 times it over its life.
            sz.size = new ParticleSystem.MinMaxCurve(1.0f, new AnimationCurve(new Keyframe(0, .5f), new Keyframe(1, 2.6f)));
            var vel = ps.velocityOverLifetime; vel.enabled = true; vel.space = ParticleSystemSimulationSpace.World;
            // A steady world-space drift of 0.25 to 0.55 along +x bends every column the same way;
            // y is zero, so only startSpeed lifts the smoke.
            vel.x = new ParticleSystem.MinMaxCurve(.25f, .55f); vel.z = new ParticleSystem.MinMaxCurve(-.15f, .2f); vel.y = new ParticleSystem.MinMaxCurve(0f, 0f);
            var rot = ps.rotationOverLifetime; rot.enabled = true; rot.z = new ParticleSystem.MinMaxCurve(-0.4f, 0.4f);
            var rend = go.GetComponent<ParticleSystemRenderer>();
            // Each call makes its own material, textured by Slum.SmokeTexture.
            rend.sharedMaterial = new Material(Shader.Find("Sprites/Default")) { mainTexture = Slum.SmokeTexture() };
            rend.renderMode = ParticleSystemRenderMode.Billboard;
            ps.Play();
            return go;
        }

        /// <summary>
        /// Only the eight listed map ids get a crowd murmur; every other id returns false.
        /// </summary>
        public static bool HasCrowd(int mapId)
        {
            switch (mapId)
            {
                case 71: case 76: case 78: case 79:
                case 87: case 90: case 95: case 108:
                    return true;
                default:
                    return false;
            }
        }

        // A crowd murmur at the open cell nearest the middle of the busy spots.
        public static void TownSoundscape(Transform parent, MapData m, List<Vector2Int> busy, bool purgatory)
        {
            // CenterPos is cleared first, so it stays null for maps without a crowd or without any
            // open cell.
            CenterPos = null;
            if (!HasCrowd(m.id)) return;
            var open = new List<Vector2Int>();
            // A cell counts as open if any of its four edges has EdgeType 0; the break keeps a
            // cell from being added more than once.
            for (int y = 0; y < m.height; y++)
                for (int x = 0; x < m.width; x++)
                    for (int d = 0; d < 4; d++)
                        if (EdgeType(m, x, y, d) == 0) { open.Add(new Vector2Int(x, y)); break; }
            if (open.Count == 0) return;
            // The target is the mean of the busy cells, or of all open cells when busy is empty;
            // for busy cells (2,2) and (4,6), mid is (3,4).
            var pool = busy.Count > 0 ? busy : open;
            Vector2 mid = Vector2.zero;
            foreach (var c in pool) mid += (Vector2)c;
            mid /= pool.Count;
            // The chosen cell is the open cell with the smallest squared distance to mid; on a
            // tie, the first one found in row order wins.
            Vector2Int best = open[0];
            float bestD = float.MaxValue;
            foreach (var c in open)
            {
                float dd = ((Vector2)c - mid).sqrMagnitude;
                if (dd < bestD) { bestD = dd; best = c; }
            }
            Vector3 pos = DungeonBuilder.CellCenter(best.x, best.y) + Vector3.up * 1.4f;
            CenterPos = pos;
            // Smaller maps get a smaller sound area: a 9-wide map gives 9/18 = 0.5, which is
            // clamped up to 0.6, and maps 18 cells or more on their shorter side use 1.
            float scale = Mathf.Clamp(Mathf.Min(m.width, m.height) / 18f, .6f, 1f);
            PlaceHum.Add(parent, pos, purgatory ? "crowd" : "village", .24f, 3f * scale, 10f * scale);
        }

        /// <summary>
        /// Moves a figure between neighbouring open cells, with a pause after each step. Holds
        /// reserves both its current cell and its target cell, so other walkers keep clear of them.
        /// </summary>
        public class Walker : MonoBehaviour
        {
            public static readonly List<Walker> All = new List<Walker>();

            /// <summary>
            /// Direction index d means 0 = y-1, 1 = x+1, 2 = y+1, 3 = x-1; the same index is passed
            /// to EdgeType.
            /// </summary>
            static readonly int[] DX = { 0, 1, 0, -1 }, DY = { -1, 0, 1, 0 };
            MapData map;
            /// <summary>
            /// cx,cy is the current cell and px,py the cell it last left, which is used to
            /// discourage backtracking; heading is the last direction taken.
            /// </summary>
            int cx, cy, px, py, heading;
            Folk folk;
            float wait, speed;
            Vector3 from, to;
            float t;
            bool moving;
            int seed;
            System.Random rng;

            public bool Holds(int x, int y) { return (cx == x && cy == y) || (moving && nextX == x && nextY == y); }
            int startX, startY, nextX, nextY;

            public bool Dead;

            // Fired upon: he falls and stays down.
            public bool TryHit(Vector3 p, float r, Vector3 dir)
            {
                // The distance check ignores height, so a hit counts anywhere inside a vertical
                // cylinder of radius r around p.
                if (Dead || folk == null || folk.Dead || folk.Away) return false;
                Vector3 d = transform.position - p; d.y = 0;
                if (d.sqrMagnitude > r * r) return false;
                Dead = true;
                // Disabling the component stops Update, so a hit walker never moves or picks a new
                // cell again.
                enabled = false;
                folk.Fall(dir);
                return true;
            }
            public bool Alive { get { return !Dead && folk != null && !folk.Away; } }

            /// <summary>
            /// The rng is seeded with s, so the same seed always gives the same first pause (0 to 4
            /// s), the same speed (0.8 to 1.15) and the same later choices.
            /// </summary>
            public void Init(MapData m, int x, int y, Folk f, int s)
            {
                map = m;
                cx = px = x; cy = py = y;
                startX = x; startY = y;
                folk = f; seed = s;
                rng = new System.Random(s);
                wait = (float)rng.NextDouble() * 4f;
                speed = 0.8f + (float)rng.NextDouble() * 0.35f;
                heading = rng.Next(4);
            }

            /// <summary>
            /// A cell is free when it is on the map, its Byte2 value is zero, no other walker holds
            /// it, and its centre is more than 2.6 from PartyPos on the ground plane.
            /// </summary>
            bool CellFree(int x, int y)
            {
                if (x < 0 || y < 0 || x >= map.width || y >= map.height) return false;
                if (map.Byte2(x, y) != 0) return false;
                foreach (var w in All)
                    if (w != this && w != null && w.Holds(x, y)) return false;
                Vector3 c = DungeonBuilder.CellCenter(x, y) - PartyPos;
                c.y = 0;
                return c.sqrMagnitude > 2.6f * 2.6f;
            }

            // Back to his own cell, standing still.
			public void ResetHome()
			{
				// Only the cell bookkeeping and the previous cell are reset here; any step in
				// progress is cancelled, and the next move is chosen after a 1-second pause.
				cx = px = startX; cy = py = startY;
				moving = false; folk.walking = false;
				wait = 1f;
			}

            void Update()
            {
                // While the folk is away, a step in progress is dropped without updating the cell
                // fields.
                if (folk.Away) { moving = false; return; }
                if (moving)
                {
                    // t gains speed/2 per second, so a step takes 2/speed seconds: 2 s at speed 1,
                    // and about 1.74 s at 1.15.
                    t += Time.deltaTime * speed / 2f;
                    transform.position = Vector3.Lerp(from, to, Mathf.Clamp01(t));
                    Vector3 d = to - from; d.y = 0;
                    if (d.sqrMagnitude > .01f)
                        transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(d), 360f * Time.deltaTime);
                    if (t >= 1f)
                    {
                        moving = false;
                        folk.walking = false;
                        // After arriving, one roll in three gives a long pause of 0.4 to 6.4 s;
                        // otherwise the pause is 0.4 to 1.6 s.
                        px = cx; py = cy; cx = nextX; cy = nextY;
                        wait = .4f + (float)rng.NextDouble() * (rng.Next(3) == 0 ? 6f : 1.2f);
                    }
                    return;
                }
                var cam = Camera.main;
                if (cam != null)
                {
                    // While idle, the figure turns toward the camera when it is within 3 units on
                    // the ground plane, but not directly overhead.
                    Vector3 d = cam.transform.position - transform.position; d.y = 0;
                    if (d.sqrMagnitude < 3f * 3f && d.sqrMagnitude > .01f)
                        transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(d), 200f * Time.deltaTime);
                }
                wait -= Time.deltaTime;
                if (wait > 0) return;
                var opts = new List<int>();
                for (int d = 0; d < 4; d++)
                {
                    // A direction needs an open edge and a free target cell; the cell it just left
                    // is allowed back only on one roll in four.
                    if (Scenery.EdgeType(map, cx, cy, d) != 0) continue;
                    int x = cx + DX[d], y = cy + DY[d];
                    if (!CellFree(x, y)) continue;
                    if (x == px && y == py && rng.Next(4) != 0) continue;
                    opts.Add(d);
                    // The current heading is added three times, so with two options where one is
                    // the heading, it goes straight on with odds of 3 in 4.
                    if (d == heading) { opts.Add(d); opts.Add(d); }
                }
                // When it is boxed in, it tries again after 1 second.
                if (opts.Count == 0) { wait = 1f; return; }
                heading = opts[rng.Next(opts.Count)];
                nextX = cx + DX[heading]; nextY = cy + DY[heading];
                from = transform.position;
                // The target is offset by a fixed amount from the seed's bits; with a non-negative
                // seed of 40, x gets (5%5-2)*0.12 = -0.24 and z gets (1%5-2)*0.12 = -0.12.
                to = DungeonBuilder.CellCenter(nextX, nextY) + new Vector3(((seed >> 3) % 5 - 2) * .12f, 0, ((seed >> 5) % 5 - 2) * .12f);
                t = 0f; moving = true;
                folk.walking = true;
            }
        }

        /// <summary>
        /// Rocks the object ±14° about its local y axis around the pose it had at Start, with a
        /// random phase so that neighbours don't move in step.
        /// </summary>
        public class Sway : MonoBehaviour
        {
            Quaternion rest;
            float phase;
            void Start() { rest = transform.localRotation; phase = UnityEngine.Random.value * 6f; }
            void Update()
            {
                transform.localRotation = rest * Quaternion.Euler(0, Mathf.Sin(Time.time * 2.2f + phase) * 14f, 0);
            }
        }

        public class FrameApproach : MonoBehaviour
        {
            public Vector3 dir = Vector3.back;
        }

        /// <summary>
        /// p swings between 0 and 1, so the scale pulses from 1.55 to 1.65 and the alpha from 0.35
        /// to 0.75; the ring is hidden once the camera is closer than about 0.89.
        /// </summary>
        public class RingPulse : MonoBehaviour
        {
            Material mat;
            Color baseColor;
            float phase;
            public void Init(Material m, Color c) { mat = m; baseColor = c; phase = UnityEngine.Random.value * 6f; }
            void Update()
            {
                float p = .5f + .5f * Mathf.Sin(Time.time * 2.4f + phase);
                transform.localScale = Vector3.one * (1.55f + .1f * p);
                if (mat != null) mat.color = new Color(baseColor.r, baseColor.g, baseColor.b, .35f + .4f * p);
                var cam = Camera.main;
                if (cam != null) GetComponent<Renderer>().enabled = (cam.transform.position - transform.position).sqrMagnitude > .8f;
            }
        }

        public partial class Folk : MonoBehaviour
        {
            /// <summary>
            /// IsCheering stays true while cheerT is positive; cheering clears any walking, fleeing
            /// or ducking.
            /// </summary>
            public void Cheer(float seconds)
            {
                cheerT = seconds;
                walking = false; fleeing = false; ducked = false;
            }
            /// <summary>
            /// Any current bubble is destroyed first, so only one bubble shows at a time; Chatter
            /// counts down its 3.6-second life.
            /// </summary>
            public void Shout(string text)
            {
                if (bubble != null) Destroy(bubble);
                bubble = Scenery.Label(transform, new Vector3(0, 2.3f, 0), text, new Color(1f, .97f, .8f), 1.6f, 40f, 16, true, true);
                bubbleLife = 3.6f;
            }

            /// <summary>
            /// Renderers and lights, inactive ones included, are gathered on the first call and
            /// reused after that; hidden feeds Away.
            /// </summary>
            void Show(bool on)
            {
                if (rends == null)
                {
                    rends = GetComponentsInChildren<Renderer>(true);
                    lights = GetComponentsInChildren<Light>(true);
                }
                foreach (var r in rends) if (r != null) r.enabled = on;
                foreach (var l in lights) if (l != null) l.enabled = on;
                hidden = !on;
            }

            Transform body, head, armL, armR, legL, legR;
            float phase, baseYaw;
            int seed;
            public bool walking, chained;
            public Role role;
            public Action onReturn;
			public bool chatter;
            float bubbleLife;
			GameObject bubble;
			bool fleeing;
			bool ducked, hidden;
			float duck;
            List<Vector3> route;
            int routeIdx;
            Vector3 homePos;
            Quaternion homeRot;
            Renderer[] rends;
            Light[] lights;
            float cheerT;

            /// <summary>
            /// returnDelay at -1 means no return is pending, and any value of 0 or more counts as
            /// away until the return happens.
            /// </summary>
            public bool Away { get { return fleeing || hidden || returnDelay >= 0f; } }

            public bool IsCheering { get { return cheerT > 0f; } }

            /// <summary>
            /// For a non-negative s, the first chat comes after 2 to 10.9 s; s=125 gives 2 + 35*0.1
            /// = 5.5 s.
            /// </summary>
            public void Init(Transform b, Transform h, Transform aL, Transform aR, Transform lL, Transform lR, int s)
            {
                body = b; head = h; armL = aL; armR = aR; legL = lL; legR = lR;
                seed = s;
                nextChat = 2f + (s % 90) * 0.1f;
                phase = (s % 100) * 0.37f;
                baseYaw = transform.localEulerAngles.y;
                homePos = transform.position; homeRot = transform.rotation;
                allFolk.Add(this);
            }
            void OnDestroy() { allFolk.Remove(this); }

            /// <summary>
            /// A bubble is removed when its life runs out, when the camera is farther than 8, when
            /// Quiet is set, or when the figure is ducked. With no bubble, each countdown that runs
            /// out schedules the next chance 10 to 24 s later. It speaks only if the camera is
            /// between 2.4 and 5.5 away at that moment.
            /// </summary>
            void Chatter(Camera cam)
            {
                float d = (cam.transform.position - transform.position).sqrMagnitude;
                if (bubble != null)
                {
                    bubbleLife -= Time.deltaTime;
                    if (bubbleLife <= 0 || d > 8f * 8f || Scenery.Quiet || ducked) { Destroy(bubble); bubble = null; }
                }
                else if (!Scenery.Quiet)
                {
                    nextChat -= Time.deltaTime;
                    if (nextChat <= 0)
                    {
                        nextChat = UnityEngine.Random.Range(10f, 24f);
                        if (d >= 2.4f * 2.4f && d <= 5.5f * 5.5f)
                        {
                            string[] p = Scenery.PhrasesFor(role);
                            bubble = Scenery.Label(transform, new Vector3(0, 2.3f, 0), p[UnityEngine.Random.Range(0, p.Length)], new Color(.97f, .96f, .9f), 1.5f, 8f, 18, true, true);
                            bubbleLife = 3.6f;
                            Scenery.ChatCount++;
                        }
                    }
                }
            }

            public void SetHome(Vector3 p, Quaternion r) { homePos = p; homeRot = r; }

            /// <summary>
            /// This flag is separate from Walker.Dead; Fall sets it, and its early return makes any
            /// later call do nothing.
            /// </summary>
            bool dead;
            float fallT;
            Vector3 fallDir, fallPos0, fallAxis;
            Quaternion fallRot0;

            public bool Dead { get { return dead; } }

            /// <summary>
            /// Clears every other state and any pending return, and disables each other
            /// MonoBehaviour on this object and its children. A flat hit direction under 0.1 long
            /// is replaced by the figure's forward before ClearFallDir adjusts it.
            /// </summary>
            public void Fall(Vector3 dir)
            {
                if (dead) return;
                dead = true;
                fleeing = false; walking = false; ducked = false;
                returnDelay = -1f; cheerT = 0f;
                if (bubble != null) { Destroy(bubble); bubble = null; }
                foreach (var mb in GetComponentsInChildren<MonoBehaviour>(true))
                    if (mb != null && mb != this) mb.enabled = false;
                dir.y = 0;
                fallDir = Scenery.ClearFallDir(transform.position, dir.sqrMagnitude > .01f ? dir.normalized : transform.forward);
                // The axis is horizontal and at right angles to the fall direction, so turning
                // about it tips the figure over.
                fallAxis = Vector3.Cross(Vector3.up, fallDir);
                fallPos0 = transform.position;
                fallRot0 = transform.rotation;
                fallT = 0;
                Sfx.Play("hgrunt", .5f, UnityEngine.Random.Range(.85f, 1.15f));
            }

            /// <summary>
            /// The fall lasts 0.7 s and eases in with e = fallT²; halfway through, e = 0.25, giving
            /// 22° of tilt and a 0.125 slide toward fallDir.
            /// </summary>
            void FallStep()
            {
                if (fallT >= 1f) return;
                fallT = Mathf.Min(1f, fallT + Time.deltaTime / .7f);
                float e = fallT * fallT;
                transform.rotation = Quaternion.AngleAxis(88f * e, fallAxis) * fallRot0;
                transform.position = fallPos0 + fallDir * (.5f * e) + Vector3.up * (.13f * e);
            }

            /// <summary>
            /// Dead, hidden, chained or already fleeing figures ignore the call. A merchant with no
            /// onReturn ducks in place, and so does any figure for whom FleeRoute returns an empty
            /// route.
            /// </summary>
            public void Flee(Vector3 from)
            {
                if (dead || hidden || fleeing || chained) return;
                returnDelay = -1f;
                if (role == Role.Merchant && onReturn == null) { ducked = true; return; }
                route = Scenery.FleeRoute(transform.position, from);
                routeIdx = 0;
                if (route.Count == 0) { ducked = true; return; }
                fleeing = true; walking = true;
                if (head != null) head.localRotation = Quaternion.identity;
            }

            /// <summary>
            /// Ducking always ends here, but a return is scheduled only if the figure is away,
            /// after a delay of 1.5 to 4.5 s.
            /// </summary>
            public void Return()
            {
                if (dead) return;
                ducked = false;
                if (fleeing || hidden || returnDelay >= 0f)
                    returnDelay = 1.5f + UnityEngine.Random.value * 3f;
            }
        }
	}
}
