/*
 * Per-frame behaviours animate the scenery: figures that idle, flee, duck, cheer and turn toward
 * the main camera; lights that waver by sine or Perlin noise; a pulsing ring and beam; a creature
 * that growls and turns when the camera is close; a rat that hops within a small square around its
 * start; and a siege that lobs arrows and stones along arcs toward points ahead of the camera.
 * Most of them read Camera.main every frame and skip camera-dependent work when it is missing. The
 * siege keeps three lists (projectiles in flight, things left lying or stuck, dust clouds) and
 * sweeps each backward every frame so entries can be removed mid-loop. Billboards face the camera,
 * hold framed pictures within 30° of their wall, and switch their renderers off beyond a distance
 * or while their Folk owner is away.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DragonWars
{
    /// <summary>Builds the descriptive layer — the scenery you walk past.</summary>
    public static partial class Scenery
    {
        // ---- Folk: stock figures that behave -------------------------------------------
        public enum Role { Peasant, Merchant, Guard, Priest, Thief, Spirit, Wander, Chat, Greet, Musician, Sit, Villager, Noble, Commoner }

        /// <summary>A stock figure that lives in the scenery. It idles or walks, flees, ducks and cheers,
        /// and when the player is near it turns to look at them.</summary>
        public partial class Folk : MonoBehaviour
        {
            public bool faceCamera = true;
            /// <summary>
            /// A negative returnDelay means no return is pending; counting it down through zero is
            /// what brings a figure back to its home spot.
            /// </summary>
            private float nextChat = -1f, returnDelay = -1f;

            void Update()
            {
                // A dead figure only runs FallStep; no other animation touches it.
                if (dead) { FallStep(); return; }
                // Off the stage they are nothing — they neither return nor chatter.
                if (hidden && returnDelay < 0f) return;
                if (returnDelay >= 0f)
                {
                    returnDelay -= Time.deltaTime;
                    // Only the frame on which the countdown crosses zero restores the home pose
                    // and state, shows the figure and fires onReturn; from then on the normal
                    // animation below runs.
                    if (returnDelay < 0f)
                    {   // back at their own spot
                        fleeing = false; walking = false; ducked = false;
                        transform.position = homePos; transform.rotation = homeRot;
                        Show(true);
                        onReturn?.Invoke();
                    }
                    else if (!fleeing) return;   // still alarmed: no flinching, no chatter
                }
                // phase shifts this figure's clock, so figures with different phases sway and
                // stride out of step.
                float t = Time.time + phase;
                // Fleeing scales both stride rate and swing by 1.7: the limbs swing up to 28 × 1.7
                // ≈ 47.6° at 5.5 × 1.7 ≈ 9.35 rad/s, against a slow ±2.5° sway when standing.
                float pace = fleeing ? 1.7f : 1f;
                float swing = walking ? Mathf.Sin(t * 5.5f * pace) * 28f * pace : Mathf.Sin(t * 1.3f) * 2.5f;
                // Taking the absolute sine lifts the body on every step of either leg, up to 0.03;
                // standing still gives a ±0.01 breathing bob.
                float bob = walking ? Mathf.Abs(Mathf.Sin(t * 5.5f * pace)) * 0.03f : Mathf.Sin(t * 1.6f) * 0.01f;
                // Fleeing walks the route point by point; past the last point the figure stops and
                // hides, and only a running returnDelay brings it back.
                if (fleeing) { if (routeIdx >= route.Count) { fleeing=false; walking=false; Show(false); return; }   // off the edge and out of sight
                    Vector3 to = route[routeIdx] - transform.position; to.y = 0f;
                    // A waypoint within 0.2 units counts as reached, and the move starts next
                    // frame; movement stays flat at 5.2 units/s and turning is capped at 720°/s.
                    if (to.sqrMagnitude < 0.2f * 0.2f) routeIdx++;
                    else { transform.position += to.normalized * 5.2f * Time.deltaTime;
                        transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(to), 720f * Time.deltaTime); } }
                // duck eases between 0 and 1 at 4 per second, so a full duck or recovery takes
                // 0.25 s.
                duck = Mathf.MoveTowards(duck, ducked ? 1f : 0f, Time.deltaTime * 4f);
                // A stall-keeper and a grandmother do not duck the same way.
                body.localPosition = new Vector3(0f, bob - duck * (role == Role.Merchant ? 1.1f : 0.4f), 0f);
                // Standing figures sway slightly and lean forward as they duck: 25° for a
                // merchant, 8° for anyone else.
                if (!walking) body.localRotation = Quaternion.Euler(Mathf.Sin(t * 0.8f) * 1.2f + duck * (role == Role.Merchant ? 25f : 8f), 0f, Mathf.Sin(t * 1.1f) * 1.0f);
                else body.localRotation = Quaternion.Euler(fleeing ? 12f : 0f, 0f, 0f);
                // Fleeing throws both arms forward by an extra 40° on top of the swing; the legs
                // below swing against each other at 0.9 of the arm swing.
                if (armL) armL.localRotation = Quaternion.Euler(fleeing ? -swing - 40f : -swing, 0f, -6f);
                if (armR) armR.localRotation = Quaternion.Euler(fleeing ? swing - 40f : swing, 0f, 6f);
                if (legL) legL.localRotation = Quaternion.Euler(swing * 0.9f, 0f, 0f);
                if (legR) legR.localRotation = Quaternion.Euler(-swing * 0.9f, 0f, 0f);
                // Cheering overwrites the pose set above: arms held near −160° with a ±22° kick
                // and a hop of up to 0.2. It also ages the bubble and returns early, so a cheering
                // figure neither chatters nor turns.
                if (cheerT > 0f)
                {
                    cheerT -= Time.deltaTime;
                    float kick = Mathf.Sin((Time.time + phase) * 8f);
                    if (armL) armL.localRotation = Quaternion.Euler(-160f + kick * 22f, 0f, -8f);
                    if (armR) armR.localRotation = Quaternion.Euler(-160f - kick * 22f, 0f, 8f);
                    body.localPosition = new Vector3(0f, Mathf.Abs(kick) * 0.2f, 0f);
                    body.localRotation = Quaternion.identity;
                    if (bubble != null) { bubbleLife -= Time.deltaTime; if (bubbleLife <= 0f) { Destroy(bubble); bubble = null; } }
                    return;
                }
                // A fleeing figure skips chatter and turning toward the camera.
                if (fleeing) return;
                var cam = Camera.main;
                if (chatter && cam != null) Chatter(cam);
                if (faceCamera && !walking && cam != null)
                {
                    // when the player comes close the body turns to them
                    var wd = cam.transform.position - transform.position; wd.y = 0f;
                    // The body turns only within 4 units horizontally, not when nearly on top of
                    // the camera (under 0.1, where the look direction is unstable), and not while
                    // ducked; otherwise it eases back to baseYaw relative to its parent, so a
                    // figure in a rotated group keeps its placed heading.
                    bool closeToTurn = wd.sqrMagnitude < 4f*4f && wd.sqrMagnitude > 0.01f && !ducked;
                    var parent = transform.parent != null ? transform.parent.rotation : Quaternion.identity;
                    var desired = closeToTurn ? Quaternion.LookRotation(wd)
                                              : parent * Quaternion.Euler(0f, baseYaw, 0f);
                    // Slerping by deltaTime × 2.5 each frame is an exponential ease, fast at first
                    // and slowing as it nears the target.
                    transform.rotation = Quaternion.Slerp(transform.rotation, desired, Time.deltaTime * 2.5f);
                }
                if (head && cam)   // and the head glances at a player who is near
                {
                    // The camera in local space gives a yaw from atan2(x, z), with z floored at
                    // 0.1 and the result clamped to ±45°; a camera 1 right and 1 ahead gives 45°.
                    // The glance uses a 5-unit full 3D distance, unlike the 4-unit flat distance
                    // for the body.
                    var to = transform.InverseTransformPoint(cam.transform.position);
                    float lookY = Mathf.Clamp(Mathf.Atan2(to.x, Mathf.Max(0.1f, to.z)) * Mathf.Rad2Deg, -45f, 45f);
                    bool glance = (cam.transform.position - transform.position).sqrMagnitude < 5f * 5f && !ducked;
                    head.localRotation = Quaternion.Slerp(head.localRotation,
                        Quaternion.Euler(0f, glance ? lookY : Mathf.Sin(t * 0.4f) * 10f, 0f), Time.deltaTime * 4f);
                }
            }
        }

        /// <summary>A dock light that trembles with the water it sits on.</summary>
        public class Tide : MonoBehaviour
        {
            public Light light;
            /// <summary>
            /// Starting at a random phase keeps separate dock lights from pulsing together, and the
            /// light's own intensity becomes the base.
            /// </summary>
            void Start()
            {
                phase = UnityEngine.Random.value * 6.28f;
                if (light != null) baseI = light.intensity;
            }
            float phase, baseI;
            /// <summary>
            /// Intensity swings between 0.2 and 1.0 of the base, one cycle every 2π / 0.8 ≈ 7.9 s.
            /// </summary>
            void Update()
            {
                // the dock light trembles with the water it sits on — fire is still, lamplight is not
                if (light != null) light.intensity = baseI * (0.6f + 0.4f * Mathf.Sin(Time.time * 0.8f + phase));
            }
        }

        /// <summary>A creature that growls and shudders, turning toward the player, when the player comes close.</summary>
        public class CourtierGrowl : MonoBehaviour
        {
            /// <summary>
            /// next is the earliest time for another growl; shudder counts down from 0.9 s after
            /// each growl; rest is the rotation taken at Start.
            /// </summary>
            private float next, shudder;
            private Quaternion rest;
            void Start() { rest = transform.rotation; next = Time.time + UnityEngine.Random.Range(0.5f, 2f); }
            void Update()
            {
                var cam = Camera.main; if (cam == null) return;
                float d2 = (cam.transform.position - transform.position).sqrMagnitude;
                // A growl needs the camera within 3.6 units, the cooldown passed and Scenery.Quiet
                // false; the next cooldown is 6–11 s.
                if (d2 < 3.6f*3.6f && Time.time >= next && Scenery.Quiet==false)
                {
                    next = Time.time + UnityEngine.Random.Range(6f, 11f); shudder = 0.9f;
                    // The second argument falls linearly with distance from 0.8 at contact to 0.4
                    // at 3.6 units (1.8 units gives 0.6); the third is random between 0.55 and
                    // 0.75.
                    Sfx.Play("mgrowl",Mathf.Lerp(0.8f,0.4f,Mathf.Sqrt(d2)/3.6f),UnityEngine.Random.Range(0.55f,0.75f));
                }
                if (shudder > 0f) {
                    shudder -= Time.deltaTime;
                    // turn to face the player while shuddering
                    var to = cam.transform.position - transform.position; to.y = 0f;
                    var faceQ = to.sqrMagnitude > 0.01f ? Quaternion.LookRotation(to) : rest;
                    // Clamp01(shudder × 3) stays 1 until the last third of a second, so the
                    // creature faces the player fully for about 0.57 s, then swings back toward
                    // rest; the 45 rad/s sine adds a tremble of up to ±3° that shrinks as shudder
                    // runs out.
                    transform.rotation = Quaternion.Slerp(rest, faceQ, Mathf.Clamp01(shudder*3f))
                                       * Quaternion.Euler(0f, Mathf.Sin(Time.time * 45f) * 3f * Mathf.Clamp01(shudder), 0f);
                } else
                    transform.rotation = Quaternion.Slerp(transform.rotation, rest, 3f * Time.deltaTime);
            }
        }

        /// <summary>
        /// Perlin noise sampled at 7 per second along a random row sets the light to 0.75–1.25 of
        /// its starting intensity, and when a Billboard is present it stretches the sprite to
        /// 0.85–1.15 of its starting height.
        /// </summary>
        public class Flicker : MonoBehaviour
        {
            public Light light;
            float seed, baseI, baseY;
            void Start() { seed = UnityEngine.Random.value * 100f; if (light != null) baseI = light.intensity; baseY = transform.localScale.y; }
            void Update()
            {
                float n = Mathf.PerlinNoise(Time.time * 7f, seed);
                if (light != null) light.intensity = baseI * (0.75f + n * 0.5f);
                if (GetComponent<Billboard>() != null) transform.localScale = new Vector3(transform.localScale.x, baseY * (0.85f + n * 0.3f), 1f);
            }
        }

        // ---- Nexus effects: a thin clear ring turning above a pale beam, a slow pulse in the light.
        public class NexusFx : MonoBehaviour
        {
            private Transform ring;
            private Material ringMat, beamMat;
            private Light light;
            /// <summary>
            /// Init supplies every target; until it is called, or for any reference that is null,
            /// Update skips that part.
            /// </summary>
            public void Init(Transform r, Material rm, Material bm, Light l)
            {
                ring = r; ringMat = rm; beamMat = bm; light = l;
            }
            void Update()
            {
                // pulse runs 0–1 every 2π / 1.6 ≈ 3.9 s; the ring, tipped 90° on x, spins 12°/s,
                // its alpha runs 0.85–1.0, the beam's 0.45–0.7 and the light 1.0–1.8.
                float pulse = 0.5f + 0.5f * Mathf.Sin(Time.time * 1.6f);
                if (ring != null) ring.localRotation = Quaternion.Euler(90f, 0f, Time.time * 12f);
                if (ringMat != null) ringMat.color = new Color(0.75f, 0.92f, 1f, 0.85f + 0.15f * pulse);
                if (beamMat != null) beamMat.color = new Color(0.6f, 0.8f, 1f, 0.45f + 0.25f * pulse);
                if (light != null) light.intensity = 1.0f + 0.8f * pulse;
            }
        }

        /// <summary>Light playing off water: a wavering intensity and a slow drift of the light above it.</summary>
        public class WaterShimmer : MonoBehaviour
        {
            public Light light;
            void Update()
            {
                if (light == null) return;
                // A slow 0.9 rad/s sine has its depth varied between 0.6 and 1.0 by a faster 2.3
                // rad/s sine, keeping s within 0–1 and the intensity within 0.55–1.45.
                float s = 0.5f + 0.5f * Mathf.Sin(Time.time * 0.9f) * (0.6f + 0.4f * Mathf.Sin(Time.time * 2.3f + 1f));
                light.intensity = 0.55f + 0.9f * s;
                // The light circles at height 2.2 within 0.8 on x and z at rates 0.5 and 0.4, so
                // its path repeats only every 2π / 0.1 ≈ 63 s.
                light.transform.localPosition = new Vector3(Mathf.Sin(Time.time * 0.5f) * 0.8f, 2.2f, Mathf.Cos(Time.time * 0.4f) * 0.8f);
            }
        }

        /// <summary>A siege going on around the player: arrow volleys and catapult stones loosed from beyond
        /// the south edge, landing ahead of the camera and now and then on a walker.</summary>
        private class SiegeStorm : MonoBehaviour
        {
            /// <summary>
            /// One projectile's flight: endpoints, launch time t0, duration, arc height apex, and
            /// whether it is a stone (which bursts) or an arrow (which sticks).
            /// </summary>
            private struct Shot
            {
                public Transform t;
                public Vector3 from, to;
                public float t0, dur, apex;
                public bool stone, landed;
                public float stay;
            }

            /// <summary>
            /// From Init: south lies 30 beyond -(height × 2), and maxX is width × 2; a map 20 high
            /// gives south = −70 and landing z clamped to −40…0.
            /// </summary>
            private float south, maxX;
            private Material wood, fletch, rock, pale;
            /// <summary>
            /// Countdowns to the next volley and stone: the first come after 3.5 s and 12 s, later
            /// ones after random 6–12 s and 17–30 s.
            /// </summary>
            private float volleyIn = 3.5f, stoneIn = 12f;
            private readonly List<Shot> flying = new List<Shot>();
            private readonly List<(Transform t, float until)> stuck = new List<(Transform t, float until)>();
            private readonly List<(GameObject go, float stopAt, float killAt)> dust = new List<(GameObject go, float stopAt, float killAt)>();
            /// <summary>
            /// A fixed seed makes the sequence of random draws the same on every run.
            /// </summary>
            private System.Random rng = new System.Random(79);

            public void Init(MapData m)
            {
                south = -(m.height * 2f) - 30f;
                maxX = m.width * 2f;
                wood = Scenery.Lit(new Color(0.3f, 0.2f, 0.12f), 0.1f);
                fletch = Scenery.Lit(new Color(0.75f, 0.72f, 0.62f), 0.1f);
                rock = Scenery.Lit(new Color(0.3f, 0.29f, 0.27f), 0.1f);
                pale = Scenery.Lit(new Color(0.85f, 0.72f, 0.5f), 0.1f);
            }

            /// <summary>
            /// R returns a uniform value from a up to b.
            /// </summary>
            float R(float a, float b) { return a + (float)rng.NextDouble() * (b - a); }

            void Update()
            {
                var cam = Camera.main; if (cam == null) return;
                float now = Time.time;
                volleyIn -= Time.deltaTime;
                stoneIn -= Time.deltaTime;
                if (volleyIn <= 0f) { volleyIn = R(6f, 12f); Volley(cam); }
                if (stoneIn <= 0f) { stoneIn = R(17f, 30f); Stone(cam); }
                // Looping backward lets RemoveAt drop the current entry without skipping the next.
                for (int i = flying.Count - 1; i >= 0; i--)
                {
                    var s = flying[i];
                    if (s.t == null) { flying.RemoveAt(i); continue; }
                    // k is the fraction of the flight done; it is negative while a staggered arrow
                    // waits, and the arrow stays hidden until then.
                    float k = (now - s.t0) / s.dur;
                    if (k < 0f) { s.t.gameObject.SetActive(false); continue; }   // not loosed yet
                    s.t.gameObject.SetActive(true);
                    // On arrival a stone bursts and is destroyed; an arrow striking a walker
                    // within 0.8 is parented to it 1.1 above its pivot and kept an hour, otherwise
                    // it lies 14 s, with a one-in-three chance of a faint sound.
                    if (k >= 1f)
                    {
                        s.t.position = s.to;
                        flying.RemoveAt(i);
                        if (s.stone) { Impact(s.to, s.to - s.from); Destroy(s.t.gameObject); }
                        else if (Scenery.HitWalkers(s.to, 0.8f, s.to - s.from, out Transform hit))
                        {   // it stays in whoever it struck
                            s.t.position = new Vector3(s.to.x, hit.position.y + 1.1f, s.to.z);
                            s.t.SetParent(hit, true);
                            stuck.Add((s.t, now + 3600f));
                            Sfx.Play("stab", 0.3f, 1f);
                        }
                        else
                        {
                            stuck.Add((s.t, now + 14f));
                            if (rng.Next(3) == 0) Sfx.Play("stab", 0.12f, R(1.3f, 1.8f));
                        }
                    }
                    else
                    {
                        var p = Vector3.Lerp(s.from, s.to, k);
                        // 4 × apex × k(1 − k) is zero at both ends and apex at k = 0.5; with apex
                        // 24 the arrow is 24 above the straight line at mid-flight and 18 at k =
                        // 0.25.
                        p.y = Mathf.Lerp(s.from.y, s.to.y, k) + 4f * s.apex * k * (1f - k);
                        var step = p - s.t.position;
                        s.t.position = p;
                        // The shaft's long axis is local y, so the extra 90° about x lays it along
                        // the travel direction; tiny steps are skipped, since a zero vector has no
                        // look rotation.
                        if (!s.stone && step.sqrMagnitude > 1e-6f) s.t.rotation = Quaternion.LookRotation(step.normalized) * Quaternion.Euler(90f, 0f, 0f);
                    }
                }
                // Stuck items are destroyed once their time is up; entries whose object is already
                // gone are just dropped.
                for (int i = stuck.Count - 1; i >= 0; i--)
                {
                    if (stuck[i].t == null || now > stuck[i].until)
                    {
                        if (stuck[i].t != null) Destroy(stuck[i].t.gameObject);
                        stuck.RemoveAt(i);
                    }
                }
                for (int i = dust.Count - 1; i >= 0; i--)
                {
                    var d = dust[i];
                    if (d.go == null) { dust.RemoveAt(i); continue; }
                    // Past stopAt the emitter stops spawning and the existing particles fade; at
                    // killAt the object is destroyed.
                    if (now > d.stopAt)
                    {
                        var ps = d.go.GetComponent<ParticleSystem>();
                        if (ps != null) { var em = ps.emission; em.rateOverTime = 0f; }
                    }
                    if (now > d.killAt) { Destroy(d.go); dust.RemoveAt(i); }
                }
            }

            /// <summary>
            /// Up to 12 tries pick a point 6–20 (or the caller's range) ahead along the flattened
            /// camera forward and up to 8 to either side, clamped to the map; a point is accepted
            /// only if clamping left it at least 0.6 × minAway from the camera, else it lands 12
            /// along world +z, 1.6 below the camera.
            /// </summary>
            Vector3 Landing(Camera cam, float minAway, float maxAway)
            {
                for (int tries = 0; tries < 12; tries++)
                {
                    var fwd = cam.transform.forward; fwd.y = 0f;
                    if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.forward;
                    fwd.Normalize();
                    // side is the flat forward turned 90° in the ground plane.
                    var side = new Vector3(fwd.z, 0f, -fwd.x);
                    var at = cam.transform.position; at.y = 0f;
                    var p = at + fwd * R(minAway, maxAway) + side * R(-8f, 8f);
                    p.x = Mathf.Clamp(p.x, 0f, maxX);
                    p.z = Mathf.Clamp(p.z, south + 30f, 0f);
                    if ((p - at).magnitude >= minAway * 0.6f) return p;
                }
                return cam.transform.position + new Vector3(0f, -1.6f, 12f);
            }

            void Volley(Camera cam)
            {
                var centre = Landing(cam, 6f, 20f);
                Vector3 walker = Vector3.zero;
                // Half the time the volley tries to centre on a walker 5–24 from the camera; if
                // one is found its position comes back in walker.
                bool aimed = rng.Next(2) == 0 && Scenery.WalkerNear(cam.transform.position, 5f, 24f, rng, out walker);
                if (aimed) centre = walker;
                // Next(9, 16) gives 9 to 15 arrows.
                int count = rng.Next(9, 16);
                float now = Time.time;
                Sfx.Play("whoosh", 0.3f, 0.65f);
                for (int i = 0; i < count; i++)
                {
                    // In an aimed volley the first three arrows land within 0.3 of the walker; all
                    // others scatter within 4.5 of the centre.
                    var to = aimed && i < 3 ? walker + new Vector3(R(-0.3f, 0.3f), 0f, R(-0.3f, 0.3f))
                                            : centre + new Vector3(R(-4.5f, 4.5f), 0f, R(-4.5f, 4.5f));
                    to.x = Mathf.Clamp(to.x, 0f, maxX);
                    // Each arrow is loosed from south of the map, 1.5–4 high and up to 12 sideways
                    // from its landing x.
                    var src = new Vector3(to.x + R(-12f, 12f), R(1.5f, 4f), south + R(-10f, 8f));
                    var arrow = new GameObject("Arrow").transform;
                    arrow.SetParent(transform, false);
                    Scenery.Prim(PrimitiveType.Cylinder, arrow, Vector3.zero, new Vector3(0.04f, 0.8f, 0.04f), pale, "Shaft");
                    Scenery.Prim(PrimitiveType.Cube, arrow, new Vector3(0f, -0.7f, 0f), new Vector3(0.14f, 0.3f, 0.02f), fletch, "Fletching");
                    // Colliders are stripped so the projectile is purely visual.
                    foreach (var c in arrow.GetComponentsInChildren<Collider>()) Destroy(c);
                    float dur = R(2.2f, 2.9f);
                    // Launch times are staggered up to 1.4 s, and the arrow stays inactive until
                    // its turn.
                    flying.Add(new Shot { t = arrow, from = src, to = to + Vector3.up * 0.15f, t0 = now + R(0f, 1.4f), dur = dur, apex = R(20f, 28f) });
                    arrow.gameObject.SetActive(false);
                }
            }

            void Stone(Camera cam)
            {
                var to = Landing(cam, 11f, 22f);
                float now = Time.time;
                var src = new Vector3(to.x + R(-6f, 6f), 3f, south + R(-6f, 4f));
                var ball = new GameObject("Catapult stone").transform;
                ball.SetParent(transform, false);
                Scenery.Prim(PrimitiveType.Sphere, ball, Vector3.zero, Vector3.one * R(1.1f, 1.5f), rock, "Stone");
                foreach (var c in ball.GetComponentsInChildren<Collider>()) Destroy(c);
                Sfx.Play("whoosh", 0.4f, 0.45f);
                // A stone is loosed at once, flies 3.6 s and arcs 38 above the line.
                flying.Add(new Shot { t = ball, from = src, to = to + Vector3.up * 0.3f, t0 = now, dur = 3.6f, apex = 38f, stone = true });
                ball.gameObject.SetActive(false);
            }

            void Impact(Vector3 at, Vector3 dir)
            {
                // A stone hits walkers within 2.4, wider than an arrow's 0.8; its dust stops after
                // 0.5 s and is removed after 8 s, and the flattened rubble lies 30 s through the
                // stuck list.
                Scenery.HitWalkers(at, 2.4f, dir, out Transform _);
                Sfx.Play("deathbig", 0.32f, 0.55f);
                var cloud = Scenery.Smoke(transform, at + Vector3.up * 0.2f, 3.2f, 60f, new Color(0.45f, 0.4f, 0.34f, 1f), 2.4f, 3.2f);
                dust.Add((cloud, Time.time + 0.5f, Time.time + 8f));
                var rubble = Scenery.Prim(PrimitiveType.Sphere, transform, at + Vector3.up * 0.1f, new Vector3(1.1f, 0.35f, 1.1f), rock, "Crater rubble");
                foreach (var c in rubble.GetComponents<Collider>()) Destroy(c);
                stuck.Add((rubble.transform, Time.time + 30f));
            }
        }

        /// <summary>A rat that potters about its corner and bolts away when the player comes close.</summary>
        private class Rat : MonoBehaviour
        {
            /// <summary>
            /// home is the spawn point; from and to bound the current hop, t is time into it, dur
            /// its length (0 between hops), and wait the pause before the next.
            /// </summary>
            private Vector3 home, from, to;
            private float t, dur, wait;
            private System.Random rng;
            /// <summary>
            /// Init must run before Update, which draws from rng; the seed gives each rat its own
            /// repeatable pattern and a first pause of 0–5 s.
            /// </summary>
            public void Init(Vector3 p, int seed)
            {
                rng = new System.Random(seed);
                home = from = to = p;
                wait = (float)rng.NextDouble() * 5f;
            }
            void Update()
            {
                var cam = Camera.main;
                // A camera within 2.2 units scares the rat, which cuts any pause short.
                bool scared = cam != null && (cam.transform.position - transform.position).sqrMagnitude < 2.2f * 2.2f;
                if (dur <= 0f)
                {
                    if (wait > 0f && !scared) { wait -= Time.deltaTime; return; }
                    from = transform.position; from.y = home.y;
                    float ang = (float)rng.NextDouble() * 6.283f;
                    float len = 0.5f + (float)rng.NextDouble() * 1.3f;
                    if (scared)
                    {   // away from the player
                        var away = from - cam.transform.position; away.y = 0f;
                        // A scared rat heads directly away from the camera, give or take 0.4 rad,
                        // for a fixed 1.2 units.
                        ang = Mathf.Atan2(away.z, away.x) + ((float)rng.NextDouble() - 0.5f) * 0.8f;
                        len = 1.2f;
                    }
                    to = from + new Vector3(Mathf.Cos(ang) * len, 0f, Mathf.Sin(ang) * len);
                    // Clamping keeps every hop inside a 2 × 2 square around home, even while
                    // fleeing.
                    to.x = Mathf.Clamp(to.x, home.x - 1f, home.x + 1f);
                    to.z = Mathf.Clamp(to.z, home.z - 1f, home.z + 1f);
                    to.y = home.y;
                    var step = to - from;
                    if (step.sqrMagnitude > 0.0004f) transform.rotation = Quaternion.LookRotation(step);
                    // Speed is 2 units/s, or 3.6 when scared, with at least 0.15 s per hop; a
                    // 1.2-unit flight takes 0.33 s.
                    dur = Mathf.Max(0.15f, step.magnitude / (scared ? 3.6f : 2f));
                    t = 0f;
                }
                t += Time.deltaTime;
                transform.position = Vector3.Lerp(from, to, Mathf.Clamp01(t / dur)) + Vector3.up * (Mathf.Abs(Mathf.Sin(t * 22f)) * 0.012f);
                // After each hop the rat pauses 0.6–5.6 s.
                if (t >= dur) { dur = 0f; wait = 0.6f + (float)rng.NextDouble() * 5f; }
            }
        }

        /// <summary>
        /// The light is on only while the camera is within 18 units, checked every frame.
        /// </summary>
        public class NearOnly : MonoBehaviour { Light l; void Start() { l = GetComponent<Light>(); } void Update() { var c = Camera.main; if (c != null && l != null) l.enabled = (c.transform.position - transform.position).sqrMagnitude < 18f * 18f; } }

        public class Billboard : MonoBehaviour
        {
            public bool rotate = true;   // turn to face the camera
            public float maxDist;   // hide the whole subtree beyond this — pictures & labels disappear with distance
            /// <summary>
            /// The renderer list is gathered once, on first need, and reused after that.
            /// </summary>
            private Renderer[] rs;
            Transform wallFrame;
            
            private Folk owner;   // nothing on it draws while its body is away
            private bool ownerChecked;
            bool frameChecked;
            void LateUpdate()
            {
                var c = Camera.main; if (c == null) return;
                if (!ownerChecked) { owner = GetComponentInParent<Folk>(); ownerChecked = true; }
                // An away owner hides the renderers only when a distance limit is set; with
                // maxDist 0 they keep drawing.
                if (owner != null && owner.Away && maxDist > 0f) {
                    if (rs == null) rs = GetComponentsInChildren<Renderer>();
                    foreach (var r in rs) if (r != null) r.enabled = false;   // whatever the far-off test would say about them
                    return;
                }
                if (rotate)
                {
                    // The object's forward is aimed straight away from the camera.
                    var aim = Quaternion.LookRotation(transform.position - c.transform.position, Vector3.up);
                    if (!frameChecked)
                    {
                        frameChecked = true;   // find the pictureframe up the chain, once
                        for (Transform t = transform.parent; t != null; t = t.parent)
                            if (t.name == "Frame" || t.name == "FrameOpen") { wallFrame = t; break; }
                    }
                    if (wallFrame != null)   // a framed picture is a flat in a wall — it faces forward from it,
                    {                        // and only turns toward you so it can still be read at our angle
                        // A framed picture turns at most 30° from its wall's front; if facing the
                        // camera needs 50°, it turns 30°. Its pitch comes from the aim, and its
                        // roll is zeroed.
                        float wallYaw = wallFrame.eulerAngles.y + 180f;   // its front, as you read it
                        float need = Mathf.DeltaAngle(wallYaw, aim.eulerAngles.y);
                        aim = Quaternion.Euler(aim.eulerAngles.x, wallYaw + Mathf.Clamp(need, -30f, 30f), 0f);
                    }
                    transform.rotation = aim;
                }
                if (maxDist > 0f)
                {
                    if (rs == null) rs = GetComponentsInChildren<Renderer>();
                    // Squared distances are compared, so maxDist is squared as well.
                    bool near = (transform.position - c.transform.position).sqrMagnitude < maxDist * maxDist;
                    foreach (var r in rs) if (r != null) r.enabled = near;
                }
            }
        }

        /// <summary>
        /// Each LateUpdate copies the target's position but resets the rotation, so the sky never
        /// turns with the target.
        /// </summary>
        public class SkyFollow : MonoBehaviour { public Transform target;
            void LateUpdate(){ if (target!=null) { transform.position=target.position; transform.rotation=Quaternion.identity; } } }
    }
}
