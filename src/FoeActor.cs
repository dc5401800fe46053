using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace DragonWars
{
    /// <summary>The foe as seen in combat: a 3D model or a camera-facing sprite standing
    /// over its tile, with attack lunges, hit recoil and a death.</summary>
    public class FoeActor : MonoBehaviour
    {
        public Monster foe;
        Material mat;
        Vector3 home, toCamera, baseScale;
        float phase;
        /// <summary>
        /// deadT below zero means alive. Die sets it to 0 once, and Update counts it up to
        /// deathTime and then destroys the object.
        /// </summary>
        float lungeT, flashT, deadT = -1f;
        /// <summary>
        /// Create always replaces this: clip length plus 0.6 for models, 2.6 for sinking models,
        /// 1.3 for sprites.
        /// </summary>
        float deathTime = 0.9f;
        FoeModel model;
        Quaternion standRot = Quaternion.identity;
        bool plant;
        bool sink;
        float bodyH;
        float kScale = 1f;
        /// <summary>
        /// Only ±1. It picks which way a sprite topples when it dies.
        /// </summary>
        float side = 1f;
        Transform modelRoot;
        Transform[] bones;
        Renderer[] rends;
        /// <summary>
        /// Bottom of the requested height, e.g. pos.y 2 and height 3 give a floor at 0.5. Planting,
        /// settling and the sprite fall all measure from it.
        /// </summary>
        float floorY;
        const float LungeTime = 0.35f, FlashTime = 0.3f;

        /// <summary>Body centre the victory flight glides to.</summary>
        public Vector3 Home { get { return home; } set { home = value; } }

        Vector3 walkOffset;
        /// <summary>
        /// walkT below zero means no walk is running.
        /// </summary>
        float walkT = -1f, walkDur = 1f, walkDepth;
        public Func<Vector3, float> walkGround;   // terrain height function: the walk tracks the relief
        public bool Walking { get { return walkT >= 0f; } }

        /// <summary>Charge at the party from offset away.</summary>
        public void WalkIn(Vector3 offset, float dur, float depth = 0f)
        {
            // Walks never last under half a second, so a dur of 0.2 runs for 0.5. A positive depth
            // makes the foe rise from below first.
            walkOffset = offset; walkDur = Mathf.Max(0.5f, dur); walkDepth = depth; walkT = 0f;
        }
        float billboardH; // standing height of the billboard
        Quaternion camRot;
        public bool Dying { get { return deadT >= 0f; } }
        public string ModelName { get { return modelRoot != null ? modelRoot.name : "none"; } }
        public float ModelScale { get { return kScale; } }

        public static FoeActor Create(Monster m, Vector3 pos, Camera cam, float height)
        {
            // A model-backed monster gets a 3D rig; the rest make do with the portrait.
            float scale;
            // A null entry sends the monster down the sprite path. The out scale multiplies the
            // requested height.
            FoeModels.Entry e = Foe3D.ModelFor(m.type, out scale);
            GameObject go;
            if (e != null) go = new GameObject();
            else
            {
                go = GameObject.CreatePrimitive(PrimitiveType.Quad);
                // The quad is only a picture, so it keeps no collider for physics or raycasts.
                UnityEngine.Object.Destroy(go.GetComponent<Collider>());
            }
            go.name = "Foe " + m.type.name;
            go.transform.position = pos;
            var fa = go.AddComponent<FoeActor>();
            fa.foe = m; fa.home = pos;
            fa.toCamera = -cam.transform.forward;
            // Random in [0, 6) so several foes don't bob or animate in step.
            fa.phase = UnityEngine.Random.value * 6f;

            if (e != null)
            {
                // Stand facing the camera, the way a figure stands in the world.
                Vector3 viewFlat = new Vector3(fa.toCamera.x, 0f, fa.toCamera.z);
                // When the camera looks straight down the flat view vector vanishes, and
                // Vector3.back gives LookRotation a usable direction.
                go.transform.rotation = Quaternion.LookRotation(viewFlat.sqrMagnitude > 0.001f
                    ? viewFlat.normalized : Vector3.back);
                fa.standRot = go.transform.rotation;
                GameObject prefab = UnityEngine.Object.Instantiate(e.prefab, go.transform);
                prefab.transform.localPosition = Vector3.zero;
                prefab.transform.localRotation = Quaternion.identity;
                // Reset to unit scale before measuring, so the bounds and sole depth below are in
                // the model's own units.
                prefab.transform.localScale = Vector3.one;
                FoeModels.FixShaders(prefab, e);
                if (m.type.name == Bestiary.Namtar.name
                    && Bestiary.NamtarTint != Color.white)
                {
                    foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>())
                    {
                        // The array is edited and then assigned back, because changing the
                        // returned array alone is not applied to the renderer.
                        Material[] ms = r.materials;
                        foreach (Material mm in ms)
                            if (mm != null && mm.HasProperty("_Color"))
                                mm.color = mm.color * Bestiary.NamtarTint;
                        r.materials = ms;
                    }
                }

                // A prop with its own skinned mesh is bound to the body's skeleton; a
                // rigid one is placed in the hand bone it names.
                if (e.propPrefab != null && !string.IsNullOrEmpty(e.propBone)
                    && !e.key.StartsWith("Butcher"))
                {
                    // The hand is looked up by exact name, including inactive children. Without a
                    // match no prop is made.
                    Transform hand = null;
                    foreach (Transform t in prefab.GetComponentsInChildren<Transform>(true))
                        if (t.name == e.propBone) { hand = t; break; }
                    if (hand != null)
                    {
                        // Spawned under the body, so BindToSkeleton must skip the prop's own
                        // transforms when mapping bones.
                        GameObject prop = (GameObject)UnityEngine.Object.Instantiate(e.propPrefab, prefab.transform);
                        if (prop.GetComponentInChildren<SkinnedMeshRenderer>(true) != null)
                            BindToSkeleton(prop, prefab);
                        else
                            PlaceInHand(prop, hand, e.key);
                        FoeModels.FixShaders(prop, e);
                    }
                }

                // Animation offset in [0, 1.2), derived from the same random phase.
                fa.model = FoeModel.Attach(prefab, e, fa.phase * 0.2f);
                // Posed before measuring so the bounds match the standing shape.
                fa.model.Pose();

                // Fit the posed model to the requested height.
                bool seen = false; Bounds b = new Bounds();
                foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>())
                    if (!seen) { b = r.bounds; seen = true; }
                    else b.Encapsulate(r.bounds);
                // Falls back to 1.8 when nothing renders or the model is flat.
                float bodyH = seen && b.size.y > 0.01f ? b.size.y : 1.8f;
                // E.g. height 2, scale 1.2 and measured body 3 give kScale 0.8.
                float kScale = height * scale / bodyH;
                // A character's root sits above its feet: measure how far below it the
                // lowest posed vertex lies.
                float soleBelow = seen ? LowestVertexY(prefab, b.min.y) - pos.y : 0f;
                Debug.Log("Foe3D " + m.type.name + ": height " + bodyH + " feet " + soleBelow
                          + " scale " + kScale + " renderers "
                          + prefab.GetComponentsInChildren<Renderer>().Length);
                prefab.transform.localScale = Vector3.one * kScale;
                prefab.transform.localPosition = new Vector3(0f,
                    -height * 0.5f - soleBelow * kScale, 0f);
                if (e.key.StartsWith("DragonQueen")) prefab.transform.localPosition += new Vector3(0f, 0f, -0.3f);
                fa.deathTime = fa.model.DeathLength + 0.6f;
                // These models have no death clip and sink into the ground instead.
                fa.bodyH = height;
                if (!fa.model.HasDeathClip
                    && (e.key == "DemonTree" || e.key == "Hellhound"))
                {
                    fa.sink = true;
                    fa.deathTime = 2.6f;
                }
                fa.modelRoot = prefab.transform;
                fa.floorY = pos.y - height * 0.5f;
                fa.kScale = kScale;
                fa.rends = prefab.GetComponentsInChildren<Renderer>();
                // Dragons and the Butcher have their lowest bone held to the floor in Update.
                fa.plant = e.key.StartsWith("Dragon_") || e.key.StartsWith("Butcher");
                // A set, because several skinned meshes share bones. Null slots are dropped.
                var bs = new HashSet<Transform>();
                foreach (SkinnedMeshRenderer s in prefab.GetComponentsInChildren<SkinnedMeshRenderer>())
                    foreach (Transform t in s.bones) if (t != null) bs.Add(t);
                fa.bones = new Transform[bs.Count];
                bs.CopyTo(fa.bones);
                return fa;
            }

            // Sprites copy the full camera rotation, tilt included.
            go.transform.rotation = cam.transform.rotation;
            // E.g. 256×128 art and height 1.5 make the quad 3 wide.
            float aspect = (float)m.art.width / m.art.height;
            go.transform.localScale = new Vector3(height * aspect, height, 1f);
            fa.baseScale = go.transform.localScale;
            fa.floorY = pos.y - height * 0.5f;
            fa.billboardH = height;
            fa.camRot = cam.transform.rotation;
            fa.side = UnityEngine.Random.value < 0.5f ? -1f : 1f;
            fa.deathTime = 1.3f;
            // Each sprite gets its own material, freed in OnDestroy.
            fa.mat = new Material(Shader.Find("Sprites/Default")) { mainTexture = m.art };
            go.GetComponent<Renderer>().material = fa.mat;
            return fa;
        }

        /// <summary>Bind a prop's skinned meshes to the body's bones, matched by name, so
        /// the prop rides every pose. A root bone without a match falls back to the
        /// body itself.</summary>
        static void BindToSkeleton(GameObject prop, GameObject body)
        {
            var map = new Dictionary<string, Transform>();
            foreach (Transform t in body.GetComponentsInChildren<Transform>(true))
                if (!t.IsChildOf(prop.transform) && !map.ContainsKey(t.name)) map[t.name] = t;
            foreach (var s in prop.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                var old = s.bones;
                var nb = new Transform[old.Length];
                for (int i = 0; i < old.Length; i++)
                    nb[i] = old[i] != null && map.TryGetValue(old[i].name, out var b) ? b : null;
                s.bones = nb;
                s.rootBone = s.rootBone != null && map.TryGetValue(s.rootBone.name, out var r)
                    ? r : body.transform;
                // Keep skinning the prop even when its bounds look off-screen.
                s.updateWhenOffscreen = true;
            }
        }

        /// <summary>Put a rigid prop in the hand: its long axis and grip end are found
        /// from its geometry, then it is turned onto the hand's axis and parented to it.</summary>
        static void PlaceInHand(GameObject prop, Transform hand, string key)
        {
            // World-space vertices of the prop as it stands, so the grip is measured
            // from the geometry rather than assumed from the export's own axis.
            var verts = new List<Vector3>();
            Mesh baked = new Mesh();
            foreach (var s in prop.GetComponentsInChildren<SkinnedMeshRenderer>())
            {
                // The baked mesh already includes scale, so the matrix below uses unit scale to
                // avoid scaling twice.
                s.BakeMesh(baked, true);
                Matrix4x4 m = Matrix4x4.TRS(s.transform.position, s.transform.rotation, Vector3.one);
                foreach (var v in baked.vertices) verts.Add(m.MultiplyPoint3x4(v));
            }
            foreach (var mr in prop.GetComponentsInChildren<MeshRenderer>())
            {
                var mf = mr.GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null) continue;
                Matrix4x4 m = mr.transform.localToWorldMatrix;
                foreach (var v in mf.sharedMesh.vertices) verts.Add(m.MultiplyPoint3x4(v));
            }
            UnityEngine.Object.Destroy(baked);
            // Too few points to find an axis: the prop keeps its local pose under the hand.
            if (verts.Count < 8) { prop.transform.SetParent(hand, false); return; }

            // The long axis is the principal axis of the vertices, found by power
            // iteration about their centroid.
            Vector3 c = Vector3.zero;
            foreach (Vector3 v in verts) c += v;
            c /= verts.Count;

            Vector3 axis = Vector3.up;
            // Starts from up and refines for 24 rounds. It stops early if the vertices give no
            // direction.
            for (int it = 0; it < 24; it++)
            {
                Vector3 acc = Vector3.zero;
                foreach (Vector3 v in verts)
                {
                    Vector3 r = v - c;
                    acc += r * Vector3.Dot(r, axis);
                }
                if (acc.sqrMagnitude < 1e-12f) break;
                axis = acc.normalized;
            }
            float pmin = float.MaxValue, pmax = float.MinValue;
            foreach (Vector3 v in verts)
            {
                float p = Vector3.Dot(v - c, axis);
                if (p < pmin) pmin = p;
                if (p > pmax) pmax = p;
            }
            // Mean cross-section radius and centre of the last fifth at each end; the
            // wider end goes in the hand.
            float hi = pmax - pmin;
            float sAft = 0f, sFore = 0f;
            int nAft = 0, nFore = 0;
            Vector3 cAft = Vector3.zero, cFore = Vector3.zero;
            foreach (Vector3 v in verts)
            {
                float p = Vector3.Dot(v - c, axis);
                Vector3 lat = v - c - axis * p;
                float r = lat.magnitude;
                // Each end takes the vertices within a fifth of the length, e.g. 0.2 for a prop 1
                // long.
                if (p < pmin + hi * 0.2f) { sAft += r; cAft += v; nAft++; }
                if (p > pmax - hi * 0.2f) { sFore += r; cFore += v; nFore++; }
            }
            // Max(1, n) keeps an empty end from dividing by zero.
            sAft /= Mathf.Max(1, nAft);
            sFore /= Mathf.Max(1, nFore);
            cAft /= Mathf.Max(1, nAft); cFore /= Mathf.Max(1, nFore);
            // Ties go to the fore end. tipWorld below is the end seated in the hand and butt is
            // the far end.
            bool fwdBladeByEnds = sAft <= sFore;

            // Per-monster corrections, which a tuning file may override in the order
            // flip, roll, lift, scale, curl, tilt, axis angle.
            float filt = 0f, curl = key.StartsWith("Butcher") ? 0.07f : 0f,
                  sc = key.StartsWith("Assassin") ? 1.6f : 1f, lift = 0f,
                  axisDeg = key.StartsWith("Butcher") ? 35f : 0f, roll = 0f;
            float flip = key.StartsWith("Assassin") ? 1f : 0f;

            // Any key that doesn't start with Assassin reads the second file.
            string overPath = "E:/Unity/DragonWars/Tour/prop_" + (key.StartsWith("Assassin") ? "assassin"
                           : "butcher") + ".txt";
            // A token that fails to parse stops the reading. Values already read stay, and the
            // rest keep their defaults.
            try
            {
                if (File.Exists(overPath))
                {
                    var toks = File.ReadAllText(overPath).Split(new[] { ' ', '\n', '\r' },
                                                                StringSplitOptions.RemoveEmptyEntries);
                    if (toks.Length > 0) flip = float.Parse(toks[0], System.Globalization.CultureInfo.InvariantCulture);
                    if (toks.Length > 1) roll = float.Parse(toks[1], System.Globalization.CultureInfo.InvariantCulture);
                    if (toks.Length > 2) lift = float.Parse(toks[2], System.Globalization.CultureInfo.InvariantCulture);
                    if (toks.Length > 3) sc = float.Parse(toks[3], System.Globalization.CultureInfo.InvariantCulture);
                    if (toks.Length > 4) curl = float.Parse(toks[4], System.Globalization.CultureInfo.InvariantCulture);
                    if (toks.Length > 5) filt = float.Parse(toks[5], System.Globalization.CultureInfo.InvariantCulture);
                    if (toks.Length > 6) axisDeg = float.Parse(toks[6], System.Globalization.CultureInfo.InvariantCulture);
                }
            }
            catch { }
            // Flip counts as set above 0.5.
            if (flip > 0.5f) fwdBladeByEnds = !fwdBladeByEnds;

            Vector3 tipWorld = fwdBladeByEnds ? cFore : cAft;
            Vector3 butt = fwdBladeByEnds ? cAft : cFore;

            // Scale the prop about its grip end.
            if (Mathf.Abs(sc - 1f) > 0.01f)
            {
                prop.transform.localScale = prop.transform.localScale * sc;
                // The prop moves so the grip end stays put. E.g. grip at the origin, pivot at
                // (1,0,0) and sc 1.6 put the pivot at (1.6,0,0).
                prop.transform.position = tipWorld + (prop.transform.position - tipWorld) * sc;
                butt = tipWorld + (butt - tipWorld) * sc;
            }

            Vector3 bladeDir = (butt - tipWorld).normalized;
            // Default hand direction is forearm to hand, or straight down with no parent. A middle
            // finger replaces it below.
            Vector3 wrist = hand.parent != null
                ? hand.position - hand.parent.position : Vector3.down;
            // Grip halfway to the middle finger, where the hand has one.
            Vector3 gripWorld = hand.position;
            foreach (Transform t in hand.GetComponentsInChildren<Transform>(true))
                if (t != hand && t.name.EndsWith("Middle1"))
                {
                    Vector3 toFinger = t.position - hand.position;
                    if (toFinger.sqrMagnitude > 1e-8f)
                    { wrist = toFinger; gripWorld = hand.position + toFinger * 0.5f; }
                    break;
                }
            // A zero direction falls back to down.
            if (wrist.sqrMagnitude < 1e-8f) wrist = Vector3.down; else wrist.Normalize();

            // An axis angle tips the prop from the holder's right axis towards the vertical.
            if (axisDeg > 0.01f && prop.transform.parent != null)
            {
                // The parent here is still the body. E.g. 35° gives 0.82 of its right plus 0.57 of
                // up.
                float a = axisDeg * Mathf.Deg2Rad;
                wrist = (prop.transform.parent.right * Mathf.Cos(a)
                         + Vector3.up * Mathf.Sin(a)).normalized;
            }

            Quaternion align = Quaternion.FromToRotation(bladeDir, wrist);
            Transform t0 = prop.transform;
            // Turn onto the grip axis, seat the grip end on the pivot, then roll about
            // the axis and tilt across it.
            Vector3 tw0 = t0.position;
            Vector3 pivot = gripWorld + wrist * lift;
            // Where the grip end lands after turning about the prop's origin. The shift on the
            // next lines moves it onto the pivot, so it must be taken from the old position.
            Vector3 after = tw0 + align * (tipWorld - tw0);
            t0.rotation = align * t0.rotation;
            t0.position += pivot - after;
            if (Mathf.Abs(roll) > 0.01f) t0.RotateAround(pivot, wrist, roll);
            // Taken before reparenting, so the curl below still follows the body's forward and not
            // the hand's.
            Vector3 mine = t0.parent != null ? t0.parent.forward : Vector3.forward;
            if (Mathf.Abs(filt) > 0.01f)
                t0.RotateAround(pivot, Vector3.Cross(wrist, mine).normalized, filt);
            // Parent to the hand, keeping the world pose.
            t0.SetParent(hand, true);
            // A world-space shift applied after parenting.
            if (Mathf.Abs(curl) > 0.0001f) t0.position += mine * curl;
        }
        /// <summary>
        /// Restarts the lunge even if one is still running.
        /// </summary>
        public void Lunge() { lungeT = LungeTime; if (model != null) model.Attack(); }
        public void Flash() { flashT = FlashTime; if (model != null) model.Hit(); }
        public void Die()
        {
            // Only the first call starts the death.
            if (deadT < 0f)
            {
                deadT = 0f;
                if (model != null) model.Die();
            }
        }

        void Update()
        {
            float dt = Time.deltaTime;
            // A sprite bobs gently; a model breathes through its own animation.
            bool live = model != null;
            // A sprite bob of ±0.03 at 1.6 rad/s.
            Vector3 pos = home + (live ? Vector3.zero
                : Vector3.up * Mathf.Sin(Time.time * 1.6f + phase) * 0.03f);
            if (walkT >= 0f)
            {
                walkT += dt;
                // With depth, the first 24% of the walk rises from below while the offset stays
                // full. E.g. dur 2 gives 0.48 s rising and 1.52 s crossing.
                float atk = walkDepth > 0f ? walkDur * 0.24f : 0f;
                float fwd = atk > 0f ? Mathf.Clamp01(walkT / atk) : 1f;
                float rem = Mathf.Clamp01((walkT - atk) / Mathf.Max(0.1f, walkDur - atk));
                // Smoothstep of the rise, 0 to 1.
                float depth = fwd * fwd * (3f - 2f * fwd);
                pos += walkOffset * (1f - rem) + Vector3.down * walkDepth * (1f - depth)
                     + Vector3.up * Mathf.Abs(Mathf.Sin(walkT * 4.2f + phase)) * 0.14f
                       * fwd * Mathf.Min(1f, (1f - rem) * 4f);
                // Terrain replaces the whole position: the rise and the sprite bob are dropped.
                // Height is the ground under the point plus home's clearance above the ground at
                // home, plus a hop of up to 0.1.
                if (walkGround != null)
                {
                    Vector3 point = home + walkOffset * (1f - rem);
                    point.y = walkGround(point) + (home.y - walkGround(home))
                            + Mathf.Abs(Mathf.Sin(walkT * 4.2f + phase)) * 0.1f
                            * Mathf.Min(1f, (1f - rem) * 4f);
                    pos = point;
                }
                // The ground function is cleared after every walk, so it must be set again for the
                // next one.
                if (walkT >= walkDur) { walkT = -1f; walkGround = null; }
            }
            // Sprites strike by growing taller as well as lunging; models only lunge.
            float grow = 1f;
            if (lungeT > 0f)
            {
                lungeT -= dt;
                // f goes 0 to 1 to 0 over the lunge. Models move 0.15 toward the camera. Sprites
                // use FlashTime's value, 0.3, as their distance.
                float f = Mathf.Sin(Mathf.PI * (1f - Mathf.Max(0f, lungeT) / LungeTime));
                pos += toCamera * f * (live ? 0.15f : FlashTime);
                grow = 1f + (live ? 0f : f * 0.12f);
            }
            // Only sprites rescale, and they do it every frame.
            if (!live) transform.localScale = baseScale * grow;
            Color tint = Color.white;
            // A hit tints red; a sprite also shakes sideways.
            if (flashT > 0f)
            {
                flashT -= dt;
                float f = Mathf.Clamp01(flashT / FlashTime);
                // Full red at the hit, fading to white over 0.3 s. Only the sprite material
                // receives it.
                tint = Color.Lerp(Color.white, new Color(1f, 0.25f, 0.2f, 1f), f);
                if (!live) pos += transform.right * Mathf.Sin(Time.time * 70f) * 0.06f * f;
            }
            if (deadT >= 0f)
            {
                deadT += dt;
                float k = Mathf.Clamp01(deadT / deathTime);
                if (!live)
                {
                    // Tip over from the floor edge like a felled body, then fade where it lies.
                    float fall = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(deadT / 0.55f)) * 86f * side;
                    Quaternion rq = camRot * Quaternion.Euler(0f, 0f, fall);
                    // Pivots about the floor point under home, so the bottom edge stays put. It is
                    // raised by 0.02.
                    pos = new Vector3(home.x, floorY, home.z) + rq * Vector3.up * (billboardH * 0.5f)
                          + Vector3.up * 0.02f;
                    transform.rotation = rq;
                    // Opaque for 0.55 s, then fades out by deathTime. E.g. with 1.3 s, alpha is
                    // 0.5 at 0.925 s.
                    tint.a = 1f - Mathf.Clamp01((deadT - 0.55f) / Mathf.Max(0.1f, deathTime - 0.55f));
                }
                else if (sink)
                {
                    // No death clip: the body shivers, a soul leaves it, and it sinks from view.
                    float shake = deadT < 0.8f
                        ? Mathf.Sin(deadT * 75f) * 0.09f * (1f - deadT / 0.8f) + 0.02f : 0f;
                    // From 0.55 s to deathTime it sinks by 1.35 body heights, eased.
                    float kk = Mathf.Clamp01((deadT - 0.55f) / (deathTime - 0.55f));
                    pos += transform.right * shake + Vector3.down
                           * (kk * kk * (3f - 2f * kk)) * bodyH * 1.35f;
                    // True only on the frame that crosses 0.55 s, so the soul spawns once.
                    if (deadT > 0.55f && deadT - dt <= 0.55f)
                        Vfx.Spawn("Prefabs/Combat/Death/Souls/SoulEvilDeath", new Vector3(home.x, floorY + 0.1f, home.z),
                                  Camera.main, bodyH * 0.8f, 4f);
                }
                else if (k > 0.75f) pos += Vector3.down * (k - 0.75f) * 2.4f;
                if (live && model != null && !model.HasDeathClip && !sink)
                    transform.rotation = standRot * Quaternion.Euler(-88f * Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(deadT / 0.6f)), 0f, 0f);
                // Returns before the position write on the destroying frame.
                if (deadT >= deathTime) { Destroy(gameObject); return; }
            }
            transform.position = pos;
            // Planted models keep their lowest bone on the floor; dying models settle onto it.
            if (plant && deadT < 0f && modelRoot != null) PlantFeet();
            if (deadT > 0.04f && live && modelRoot != null) { if (!sink) SettleOnFloor(dt); }
            if (mat != null) mat.color = tint;
        }

        /// <summary>Hold the lowest posed bone just above the floor.</summary>
        void PlantFeet()
        {
            if (bones == null || bones.Length == 0) return;
            float solePosed = float.MaxValue;
            foreach (Transform t in bones)
                if (t != null && t.position.y < solePosed) solePosed = t.position.y;
            if (solePosed == float.MaxValue) return;
            // The lowest bone is kept 0.05 × kScale above the floor.
            modelRoot.position += Vector3.up
                * (floorY + 0.05f * kScale - solePosed);
        }

        /// <summary>Lower a dying model a step at a time until its lowest point rests on
        /// the floor: the posed mesh first, then the bones, then the renderer bounds.</summary>
        void SettleOnFloor(float dt)
        {
            float sole = LowestVertexY(modelRoot.gameObject, float.MaxValue);
            if (sole == float.MaxValue && bones != null)
                foreach (Transform t in bones)
                    if (t != null && t.position.y < sole) sole = t.position.y;
            if (sole == float.MaxValue && rends != null)
            {
                foreach (Renderer r in rends)
                    if (r != null && r.bounds.min.y < sole)
                        sole = r.bounds.min.y - 0.1f * kScale;
            }
            if (sole == float.MaxValue) return;
            float drop = sole - (floorY + 0.03f);
            // Within 0.004 counts as resting.
            if (drop <= 0.004f) return;
            // Each step drops 45% of the gap or 3 units/s, whichever is more, without
            // overshooting. E.g. a gap of 1 at 60 fps drops 0.45, and a gap of 0.05 closes in one
            // step.
            modelRoot.position += Vector3.down * Mathf.Min(drop, Mathf.Max(drop * 0.45f, 3f * dt));
        }

        /// <summary>Lowest posed vertex height in world space, from the baked skinned
        /// meshes and the rigid meshes under root; fallback when there are none.</summary>
        /// <remarks>shownOnly skips disabled renderers.</remarks>
        public static float LowestVertexY(GameObject root, float fallback, bool shownOnly = false)
        {
            float y = float.MaxValue;
            // One scratch mesh serves every bake and is destroyed before returning.
            var mesh = new Mesh();
            foreach (SkinnedMeshRenderer s in root.GetComponentsInChildren<SkinnedMeshRenderer>())
            {
                if (shownOnly && !s.enabled) continue;
                s.BakeMesh(mesh, true);
                Matrix4x4 m = Matrix4x4.TRS(s.transform.position, s.transform.rotation,
                                             Vector3.one);
                foreach (Vector3 v in mesh.vertices)
                {
                    float p = m.MultiplyPoint3x4(v).y;
                    if (p < y) y = p;
                }
            }
            foreach (MeshRenderer mr in root.GetComponentsInChildren<MeshRenderer>())
            {
                MeshFilter mf = mr.GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null) continue;
                if (shownOnly && !mr.enabled) continue;
                Matrix4x4 m = mr.transform.localToWorldMatrix;
                foreach (Vector3 v in mf.sharedMesh.vertices)
                {
                    float p = m.MultiplyPoint3x4(v).y;
                    if (p < y) y = p;
                }
            }
            UnityEngine.Object.Destroy(mesh);
            // float.MaxValue marks that no vertex was found.
            return y != float.MaxValue ? y : fallback;
        }

        /// <summary>Height of the actor's own soles above its floor, posed. NaN without
        /// a model.</summary>
        public float SoleHeight()
        {
            if (modelRoot == null) return float.NaN;
            // NaN when there are no vertices, since the fallback is NaN.
            return LowestVertexY(modelRoot.gameObject, float.NaN) - floorY;
        }
        public string DebugFloor()
        {
            float solePosed = float.MaxValue, soleBounds = float.MaxValue;
            if (bones != null)
                foreach (Transform t in bones)
                    if (t != null && t.position.y < solePosed) solePosed = t.position.y;
            if (rends != null)
                foreach (Renderer r in rends)
                    if (r != null && r.bounds.min.y < soleBounds) soleBounds = r.bounds.min.y;
            return "soles above floor " + SoleHeight().ToString("0.00")
                 + ", lowest bone " + solePosed.ToString("0.00")
                 + ", lowest bounds " + soleBounds.ToString("0.00")
                 + ", floor " + floorY.ToString("0.00")
                 + ", bones " + (bones != null ? bones.Length : 0);
        }

        void OnDestroy() { if (mat != null) Destroy(mat); }
    }
}
