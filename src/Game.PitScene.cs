/*
 * Runs the Pit scene. The PitScene coroutine fades to black, builds the scene, places the
 * first-person camera and the carried body at the foot of the stair, and sets a storm sky. It then
 * fades back in, shows a card and holds until pitOn goes false. Each frame PitTick reads input,
 * moves pitPos through PitClamp and places the camera; it also handles the throw at the Ledge and
 * the talking and leaving afterwards. pitPos and pitFolkPos are offsets from pitOrigin. pitFolk
 * and pitFolkPos are read together by index. PitStormUpdate eases pitStorm01, which sets the
 * surge, glow, chant and lightning rate.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace DragonWars
{
    public partial class Game : MonoBehaviour
    {
        bool pitAutoThrow;
        /// <summary>
        /// Black-screen fade amount, 0 clear to 1 fully black, stepped by PitScene.
        /// </summary>
        float pitBlack;
        GameObject pitBody;
        /// <summary>
        /// Once set, PitBodyUpdate stops pinning the body in front of the camera.
        /// </summary>
        bool pitBodyFree;
        Light pitBodyLight;
        AudioSource pitChant;
        /// <summary>
        /// Built on first use by PitCloudTex and then reused by every cloud layer.
        /// </summary>
        static Texture2D pitCloudTex;
        /// <summary>
        /// Mirrors the cursor lock so PitCursor only touches Cursor when the wanted state changes.
        /// </summary>
        bool pitCursorLocked;
        /// <summary>
        /// True while the player is inside the narrow ledge corridor; set and cleared only by
        /// PitClamp.
        /// </summary>
        bool pitInLedge;
        PitPhase pitPhase;
        float pitPitch;
        Vector3 pitPos;
        int pitRemoved;
        /// <summary>
        /// Radius of the random camera jitter added in PitCamPlace; 0 means none.
        /// </summary>
        float pitShake;
        GameObject pitSkyRoot;
        float pitStart;
        /// <summary>
        /// Storm level from 0 to 1, eased toward a target by PitStormUpdate and read by the
        /// lightning coroutines.
        /// </summary>
        float pitStorm01;
        string pitTalkName;
        float pitTalkUntil;
        /// <summary>
        /// Counts from the last PitUnstickPeople run: people moved clear and people removed.
        /// </summary>
        int pitUnstuck;
        float pitYaw;

        // Pull every person tucked under a scenery prop in toward the centre, step by step, until
        // they are clear; those that can't be cleared are removed. Reports how many were moved
        // and how many removed.
        void PitUnstickPeople(Transform root)
        {
            // world-space boxes: the renderer bounds of every rock, tree or cube under the scene root
            var solids = new List<Bounds>();
            // Iterating a Transform visits only its direct children, so only top-level props count
            // as solids.
            foreach (Transform t in root)
            {
                string n = t.name;
                if (!(n.StartsWith("Rock") || n.StartsWith("Pebble") || n.StartsWith("DeadTree")
                    || n.StartsWith("TwistedTree") || n == "Cube")) continue;
                // A prop's box covers all of its child renderers; a prop with no renderer adds no
                // box.
                bool first = false; Bounds b = default(Bounds);
                foreach (var r in t.GetComponentsInChildren<Renderer>())
                {
                    if (!first) { b = r.bounds; first = true; } else b.Encapsulate(r.bounds);
                }
                if (first) solids.Add(b);
            }

            // Tests only the ground plane: each box is widened by 1.4 on both sides in x and z and
            // made 4000 tall, and the point is tested at the box's own centre height, so height
            // never matters.
            System.Func<float, float, bool> tucked = (x, z) =>
            {
                // People positions are offsets from pitOrigin, while renderer bounds are in world
                // space, hence the addition.
                Vector3 w = pitOrigin + new Vector3(x, 0, z);
                foreach (var b in solids)
                {
                    Bounds grown = b; grown.Expand(new Vector3(1.4f, 4000f, 1.4f));
                    if (grown.Contains(new Vector3(w.x, b.center.y, w.z))) return true;
                }
                return false;
            };

            var gone = new List<int>();
            int moved = 0;
            for (int i = 0; i < pitFolkPos.Count && i < pitFolk.Count; i++)
            {
                if (pitFolk[i] == null) continue;
                float x = pitFolkPos[i].x, z = pitFolkPos[i].z;
                if (!tucked(x, z)) continue;
                bool ok = false;
                // Each step pulls the person 1.5 units toward the centre along their ray, up to 14
                // steps (21 units). For example, r=30 gives f=28.5/30=0.95, so the new r is 28.5.
                for (int k = 0; k < 14 && !ok; k++)
                {
                    float r = Mathf.Sqrt(x * x + z * z);
                    if (r < 15f) break; // too close to the centre to pull in along a ray
                    float f = (r - 1.5f) / r;
                    x *= f; z *= f;
                    if (!tucked(x, z)) ok = true;
                }
                if (ok)
                {
                    // The height is sampled again at the new spot so the person stands on the
                    // terrain there.
                    pitFolkPos[i] = new Vector3(x, PitH(x, z), z);
                    pitFolk[i].transform.localPosition = pitFolkPos[i];
                    moved++;
                }
                else gone.Add(i);
            }
            // gone holds indices in rising order; removing from the end keeps the earlier indices
            // valid in both lists.
            for (int k = gone.Count - 1; k >= 0; k--)
            {
                int i = gone[k];
                if (pitFolk[i] != null) Destroy(pitFolk[i].gameObject);
                pitFolk.RemoveAt(i);
                pitFolkPos.RemoveAt(i);
            }
            pitUnstuck = moved;
            pitRemoved = gone.Count;
        }

        // Pit extras stand on the terrain. faceFrom=zero turns them toward the centre, else toward
        // that point; a model key is tried first, falling back to a generated person.
        Scenery.Folk PitPerson(Transform root, Vector3 at, Vector3 faceFrom, int seed, Scenery.Role role,
            string modelKey = null)
        {
            // The person's height is always taken from the terrain, whatever y the caller passed.
            at.y = PitH(at.x, at.z);
            // A zero faceFrom points the person at the scene's centre (the offset origin).
            Vector3 to = faceFrom == Vector3.zero ? -at : faceFrom - at;
            to.y = 0f;
            if (faceFrom != Vector3.zero)
                to = new Vector3(faceFrom.x, 0f, faceFrom.z) - new Vector3(at.x, 0f, at.z);
            // Atan2(x, z) gives Unity's yaw, with +z at 0° and +x at 90°. For example, to=(1,0,0)
            // gives 90.
            float yaw  = Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg;
            GameObject go = modelKey != null
                ? Scenery.PersonModel(root, at, yaw, seed, Scenery.Role.Peasant, null, modelKey)
                : null;
            // If there is no model key, or the model can't be made, a generated person is used
            // instead.
            if (go == null)
                go = Scenery.Person(root, at, yaw, seed, role);

            Scenery.Folk f = go.GetComponent<Scenery.Folk>();
            if (f != null)
            {
                // Pit people neither turn to the camera nor chatter on their own; talking goes
                // through PitTalkTick2.
                f.faceCamera = false;
                f.chatter = false;
                pitFolk.Add(f);
            }
            pitFolkPos.Add(at);
            return f;
        }

        /// <summary>
        /// Entry sequence for the Pit. After it fades back in, it only waits, and the per-frame
        /// work happens in PitTick.
        /// </summary>
        IEnumerator PitScene()
        {
            // The fades below use unscaled time, so they run at the same speed whatever the time
            // scale was.
            Time.timeScale = 1f;
            pitBlack = 0f; pitThrown = false; pitPhase = PitPhase.Walk; pitEscapeAt = -1f;
            pitInLedge = false; pitBars = 0f; pitTalkUntil = 0f; pitBodyFree = false; pitBody = null;
            // Fades to black in about 0.625 s (rate 1.6 per second) before anything in the scene
            // is swapped.
            float f = 0f;
            while (f < 1f)
            {
                pitBlack = f;
                yield return null;
                f += Time.unscaledDeltaTime * 1.6f;
            }
            pitBlack = 1f;
            // The dungeon and torch are hidden only once the screen is fully black.
            if (dungeon != null) dungeon.SetActive(false);
            if (torch != null) torch.enabled = false;

            PitBuild();

            cam.farClipPlane = 700f;
            PitSky(true); // the red storm sky

            // The eye starts 1.7 above the terrain at z=-72.2, the low end of the stair corridor
            // that PitClamp allows.
            pitPos = new Vector3(0f, PitH(0f, -72.2f) + 1.7f, -72.2f); // the foot of the stair, on the terrain
            pitYaw = 0f;
            pitPitch = 3f;
            pitStart = Time.unscaledTime;
            PitCamPlace();

            // The body is made before the first PitBodyUpdate, which pins it in front of the
            // camera.
            pitBody = PitMakeBody(out pitBodyFm, out pitBodyMats, 1.5f);
            var bl = new GameObject("Body glow").AddComponent<Light>();
            bl.transform.SetParent(pitBody.transform, false);
            bl.type = LightType.Point;
            bl.range = 6f;
            bl.color = new Color(0.95f, 0.35f, 0.7f);
            pitBodyLight = bl;
            PitEmitter(pitBody.transform, Vector3.zero, 0.25f, 14f, new Vector2(0.07f, 0.16f),
                new Vector2(1.2f, 2.2f), 0.5f, PitGrad(new Color(1f, 0.6f, 0.9f), new Color(0.8f, 0.2f, 0.6f), new Color(0.3f, 0.05f, 0.2f), 0.8f), -0.03f);
            PitBodyUpdate();
            // From here PitTick and the storm logic treat the scene as live.
            pitOn = true;
            fade = 0f;

            PitAudioStart();

            // Fades in again over about 1.25 s (rate 0.8 per second).
            f = 1f;
            while (f > 0f)
            {
                pitBlack = f;
                yield return null;
                f -= Time.unscaledDeltaTime * 0.8f;
            }
            pitBlack = 0f;
            Cards(new[] { "The Stair", "A stair, cut by hands long dead, climbs out of the dark. At the top there is wind, and a wild red light, and the sound of a great crowd holding its breath. Whatever waits up there has been waiting a very long time. Carry him to the Pit." });

            while (pitOn) yield return null;
        }

        // The Pit's sky: fog and ambient for a calm or stormy look, the wilds skybox where one is
        // available, the sun, the cloud layers, and lightning in a storm.
        void PitSky(bool storm)
        {
            // Destroying the old root first lets a second call swap a storm sky for a calm one
            // without stacking sun and clouds.
            if (pitSkyRoot != null) Destroy(pitSkyRoot);
            pitSkyRoot = new GameObject("Pit sky");

            // These base colours stand on their own when no sky material is found; with one, they
            // are blended toward the sky's own colours below.
            Skies.BaseFog = storm ? new Color(0.3f, 0.13f, 0.09f) : new Color(0.7f, 0.78f, 0.88f);
            Skies.BaseAmbient = storm ? new Color(0.33f, 0.2f, 0.18f) : new Color(0.84f, 0.84f, 0.88f);
            Skies.FogMix = 0.55f;
            Skies.AmbientMix = 0.5f;
            RenderSettings.fog = true;
            RenderSettings.fogMode = FogMode.ExponentialSquared;
            RenderSettings.fogDensity = storm ? Tune("fogstorm", 0.0075f) : Tune("fogclear", 0.0022f);
            RenderSettings.fogColor = Skies.BaseFog;
            RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Flat;
            RenderSettings.ambientLight = Skies.BaseAmbient;
            // The seed is 9001 for the storm and 9002 for the calm sky; the same seeds go to
            // SkyAndSun below.
            var sk = Skies.ProgramFor(DungeonBuilder.Look.Wilds, storm ? 9001 : 9002);
            SkyDef def = sk != null ? sk.First : null;
            bool bundled = Skies.Available(def);
            // A bundled sky uses the blend material and is primed; otherwise the definition is
            // loaded directly.
            Material skyMat = bundled ? Skies.BlendMaterial() : def != null ? Skies.Load(def) : null;
            if (bundled) Skies.Prime(def);
            if (skyMat != null && cam != null)
            {
                RenderSettings.skybox = skyMat;
                cam.clearFlags = CameraClearFlags.Skybox;
                // Fog and ambient move 55% and 50% of the way from the base colours toward the
                // sky's horizon and ambient.
                RenderSettings.fogColor = Color.Lerp(Skies.BaseFog, bundled ? def.ShownHorizon : def.horizon, Skies.FogMix);
                RenderSettings.ambientLight = Color.Lerp(Skies.BaseAmbient, bundled ? def.ShownAmbient : def.ambient, Skies.AmbientMix);
            }
            // The background colour follows the final fog colour.
            if (cam != null) cam.backgroundColor = RenderSettings.fogColor;
            Scenery.SkyAndSun(pitSkyRoot, DungeonBuilder.Look.Wilds, storm ? 9001 : 9002);
            PitClouds(storm);
            if (storm) StartCoroutine(PitLightning());
        }

        // One soft white cloud texture, rasterised once: layered perlin noise breaks it up, a
        // threshold softens its edges, and a radial falloff fades it to nothing at the rim so the
        // quad reads as a puff rather than a plate.
        static Texture2D PitCloudTex()
        {
            // Built once and shared; later calls return the cached texture.
            if (pitCloudTex != null) return pitCloudTex;
            const int N = 256;
            var tex = new Texture2D(N, N, TextureFormat.RGBA32, true);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            // Mipmaps are on (last constructor argument), and Apply below builds them after the
            // pixels are set.
            pitCloudTex = tex;
            Color[] px = new Color[N * N];
            for (int y = 0; y < N; y++)
            for (int x = 0; x < N; x++)
            {
                float u = (float)x / N, v = (float)y / N;
                // Three noise octaves weighted 0.5, 0.3 and 0.2, so the sum stays between 0 and 1.
                float d = Mathf.PerlinNoise(u * 14f + 3f, v * 14f + 9f) * 0.5f
                        + Mathf.PerlinNoise(u * 30f, v * 30f + 5f) * 0.3f
                        + Mathf.PerlinNoise(u * 64f + 7f, v * 64f) * 0.2f;
                // Stretches contrast about 0.5 by 2.6. For example, 0.6 becomes 0.76 and 0.4
                // becomes 0.24.
                d = Mathf.Clamp01((d - 0.5f) * 2.6f + 0.5f);
                // Alpha rises smoothly from 0 at d=0.5 to 1 at d=0.64, so only the denser noise
                // shows.
                float a = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.5f, 0.64f, d));
                // Distance from the centre, scaled so the middle of each edge is 1 and the corners
                // are about 1.41.
                float r = Mathf.Sqrt((u - 0.5f) * (u - 0.5f) + (v - 0.5f) * (v - 0.5f)) * 2f;
                // Fades out between r 0.8 and 1, so the corners and edges are fully clear.
                a *= 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.8f, 1f, r));
                px[y * N + x] = new Color(1f, 1f, 1f, a);
            }
            pitCloudTex.SetPixels(px);
            pitCloudTex.Apply();
            return pitCloudTex;
        }

        // Three layers of cloud quads, each slowly spinning about the scene's origin at its own
        // height; a storm darkens them and spins them faster.
        void PitClouds(bool storm)
        {
            // Needs the root made by PitSky; without it no clouds are made.
            if (pitSkyRoot == null) return;
            float[] heights = { 90f, 130f, 175f };
            Color[] tints = storm
                ? new[] { new Color(0.34f, 0.14f, 0.11f, 0.92f), new Color(0.24f, 0.1f, 0.1f, 0.85f), new Color(0.5f, 0.22f, 0.16f, 0.7f) }
                : new[] { new Color(1f, 1f, 1f, 0.9f), new Color(0.93f, 0.96f, 1f, 0.75f), new Color(1f, 0.96f, 0.88f, 0.6f) };
            float[] spins = { 0.9f, -0.6f, 0.4f };
            for (int i = 0; i < 3; i++)
            {
                var layer = new GameObject("Cloud layer " + i);
                layer.transform.SetParent(pitSkyRoot.transform, false);
                layer.transform.position = pitOrigin;
                // Layers turn in alternating directions; a storm turns each one 1.6 times faster.
                layer.AddComponent<PitSpin>().dps = spins[i] * (storm ? 1.6f : 1f);
                var quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
                // The quad's collider is removed so the clouds can't block anything.
                Destroy(quad.GetComponent<Collider>());
                quad.transform.SetParent(layer.transform, false);
                // Offsets the layers from one another. Layer 0 sits at (-40,90,30), layer 1 at
                // (0,130,0) and layer 2 at (40,175,-30).
                quad.transform.localPosition = new Vector3(i * 40f - 40f, heights[i], i * -30f + 30f);
                // The 90° turn about x lays each quad flat, and each layer is turned a further 55°
                // about y.
                quad.transform.localRotation = Quaternion.Euler(90f, i * 55f, 0f);
                // Sizes are 1100, 950 and 800, with the higher layers smaller.
                float size = 1100f - i * 150f;
                quad.transform.localScale = new Vector3(size, size, 1f);
                // Render queues 3000, 3001 and 3002 give the layers a fixed draw order.
                quad.GetComponent<Renderer>().sharedMaterial = PitSprite(PitCloudTex(), tints[i], 3000 + i);
            }
        }

        // The storm, driven by how far the player has climbed: building on the way up, full at the
        // Ledge. Drives the surge, the body's glow, the chant's volume and pitch, and a slight
        // shake at the Ledge.
        void PitStormUpdate(float dt)
        {
            float target = 0f;
            if (pitStorm && pitOn)
            {
                if (pitPhase == PitPhase.Walk)
                    // rises as the player climbs from the foot of the stair toward the ledge
                    target = Mathf.Clamp01((pitPos.z + 72f) / 62f) * 0.75f + (pitInLedge ? 0.15f : 0f);
                else if (pitPhase == PitPhase.Ledge || pitPhase == PitPhase.Cinematic)
                    target = 1f;
            }
            // Changes by at most 0.5 per second, so a full swing takes 2 s.
            pitStorm01 = Mathf.MoveTowards(pitStorm01, target, dt * 0.5f);
            // The level keeps being tracked in After and Cinematic for the lightning, but the
            // surge, glow and chant are left alone there.
            if (!pitStorm || pitPhase == PitPhase.After || pitPhase == PitPhase.Cinematic) return;
            PitSurge(1f + pitStorm01 * 0.9f);
            pitGlowMul = 1f + pitStorm01 * 0.7f;
            // The chant swells and deepens with the storm.
            if (pitChant != null)
            {
                // Volume runs from 0.30 calm to 0.85 at full storm, scaled by the effect and
                // master volumes and clamped to 1.
                pitChant.volume = Sfx.Muted ? 0f : Mathf.Clamp01((0.30f + pitStorm01 * 0.55f) * Sfx.Volume * Sfx.Master);
                pitChant.pitch = Mathf.Lerp(0.8f, 0.6f, pitStorm01);
            }
            if (pitPhase == PitPhase.Ledge)
                pitShake = Mathf.Max(pitShake, 0.030f); // the sky answers
        }

        // Lightning while the storm is up: a few forked bolts at a rate that climbs with the storm,
        // a strike flash, then thunder. Held back while a cinematic owns the screen (cineHush).
        IEnumerator PitLightning()
        {
            // A first delay so lightning doesn't strike as the scene appears.
            yield return new WaitForSecondsRealtime(1.5f);
            // Keeps running through the arena too, as long as pitStorm holds.
            while ((pitOn || arenaOn) && pitStorm)
            {
                float lv = pitStorm01;
                // a rate that climbs from a storm's lull to a constant lashing by the Ledge
                yield return new WaitForSecondsRealtime(Mathf.Lerp(5.5f, 0.55f, lv) * Random.Range(0.6f, 1.4f));
                // Checked again after the wait, since the scene, the storm or the camera may have
                // gone meanwhile.
                if (!(pitOn || arenaOn) || !pitStorm || cam == null) yield break;
                lv = pitStorm01;
                // While hushed, the loop keeps waiting but nothing strikes.
                if (!cineHush)
                {
                    // The integer Random.Range excludes its upper bound. This gives 2 to 4 bolts
                    // above 0.75, 1 or 2 above 0.4, and otherwise 1.
                    int strikes = lv > 0.75f ? Random.Range(2, 5) : lv > 0.4f ? Random.Range(1, 3) : 1;
                    for (int i = 0; i < strikes; i++) StartCoroutine(PitBolt(lv));
                    PitStrike(1f + lv);
                    // Thunder follows the flash after 0.3 to 0.9 s.
                    yield return new WaitForSecondsRealtime(Random.Range(0.30f, 0.9f));
                    PitAudio(Random.value < 0.5f ? "THUNDER_Clap_Rumble_01_stereo" : "THUNDER_Clap_Rumble_03_stereo",
                             0.35f + 0.55f * lv, Random.Range(0.75f, 1.05f), false);
                }
            }
        }

        // One lightning line: a world-space LineRenderer with a sprite material at the given
        // render queue, thinner at its start.
        static LineRenderer PitBoltLine(List<Vector3> pts, float width, Color c, int queue)
        {
            var o = new GameObject("Lightning bolt");
            var lr = o.AddComponent<LineRenderer>();
            lr.useWorldSpace = true;
            lr.numCapVertices = 3;
            lr.numCornerVertices = 2;
            lr.material = PitSprite(Texture2D.whiteTexture, c, queue);
            lr.widthMultiplier = width;
            // Width goes from 0.55× at the first point to full width at the last.
            lr.widthCurve = new AnimationCurve(new Keyframe(0f, 0.55f), new Keyframe(1f, 1f));
            lr.positionCount = pts.Count;
            for (int i = 0; i < pts.Count; i++) lr.SetPosition(i, pts[i]);
            return o.GetComponent<LineRenderer>();
        }

        /// A bolt from top to bot in the given colour and width, gone at t1 (from t0, unscaled time).
        void PitBolt(Vector3 top, Vector3 bot, float t0, float t1, Color c, float width)
        {
            // One unjittered-in-time bolt that lasts t1−t0 seconds; it uses BoltPath rather than
            // the random walk below.
            Destroy(PitBoltLine(BoltPath(top, bot, 8f), width, c, 3210).gameObject, t1 - t0);
        }

        // A jagged bolt, mostly in front of the player: usually a cloud-to-ground strike down to
        // the terrain, else a cloud-to-cloud arc high above. Pale blue-white in a light storm,
        // shifting toward pink as it builds; forked when heavy, with a brief flickering light.
        IEnumerator PitBolt(float lv)
        {
            // The yaw in radians; sin and cos of a bearing give x and z, matching the camera's
            // forward.
            float ya = pitYaw * Mathf.Deg2Rad;
            // usually out in front of the face, otherwise anywhere around
            float bear = Random.value < 0.75f ? ya + Random.Range(-1f, 1f) : Random.value * Mathf.PI * 2f;
            float dist = Random.Range(50f, 110f);
            // The colour moves at most 85% of the way to pink at full storm.
            Color bc = Color.Lerp(new Color(0.85f, 0.9f, 1f, 1f), new Color(1f, 0.4f, 0.6f, 1f), lv * 0.85f);
            bool cloud = Random.value < 0.4f;
            Vector3 top = pitOrigin + new Vector3(Mathf.Sin(bear) * dist, Random.Range(110f, 150f), Mathf.Cos(bear) * dist);
            Vector3 bot;
            // A cloud-to-cloud arc ends at the same distance but 0.4 to 0.9 rad around, to either
            // side; the top was placed before this turn.
            if (cloud)
                bear += Random.Range(0.4f, 0.9f) * (Random.value < 0.5f ? -1f : 1f);
            if (cloud)
            {
                float d2 = dist;
                bot = pitOrigin + new Vector3(Mathf.Sin(bear) * d2, top.y - Random.Range(5f, 30f), Mathf.Cos(bear) * d2);
            }
            else
            {
                float bd = dist + 8f;
                float bx = Mathf.Sin(bear) * bd, bz = Mathf.Cos(bear) * bd;
                // A ground strike ends 8 units further out, on the terrain, never below y 0.
                bot = pitOrigin + new Vector3(bx, Mathf.Max(0f, PitTerrain(bx, bz)), bz);
            }

            const int N = 16;
            var path = new List<Vector3>();
            for (int i = 0; i < N; i++)
            {
                float u = i / (float)(N - 1);
                Vector3 p = Vector3.Lerp(top, bot, u);
                // Jitter scales with sin(uπ), so both ends stay exact and the middle wanders most.
                // Vertical jitter is 0.4 of the sideways jitter.
                float amp = Mathf.Sin(u * Mathf.PI) * (cloud ? 9f : 8f); // zero at both ends
                path.Add(p + new Vector3(Random.Range(-amp, amp), Random.Range(-amp, amp) * 0.4f, Random.Range(-amp, amp)));
            }
            var objs = new List<GameObject>();
            // A thin bright core at queue 3210 drawn over a wide faint halo (alpha 0.2) at queue
            // 3200.
            objs.Add(PitBoltLine(path, 1.8f, bc, 3210).gameObject);
            objs.Add(PitBoltLine(path, 7f, new Color(bc.r, bc.g, bc.b, 0.2f), 3200).gameObject);
            int forks = lv > 0.5f ? 3 : 1;
            for (int f = 0; f < forks; f++)
            {
                // Fork roots are drawn from path indices 3 to 11 (the upper bound is excluded),
                // keeping forks off the bolt's ends.
                int pi = Random.Range(3, N - 4);
                List<Vector3> fork = new List<Vector3>();
                Vector3 p = path[pi];
                // Forks always head downward, with a random sideways lean.
                Vector3 dir = new Vector3(Random.Range(-1f, 1f), -Random.Range(0.3f, 1f), Random.Range(-1f, 1f)).normalized;
                for (int s = 0; s < 6; s++)
                {
                    fork.Add(p);
                    p += dir * Random.Range(4f, 9f) + new Vector3(Random.Range(-3f, 3f), 0f, Random.Range(-3f, 3f));
                }
                objs.Add(PitBoltLine(fork, 0.8f, bc, 3210).gameObject);
            }
            var flo = new GameObject("Lightning light");
            // The flash light sits 10 units below the bolt's midpoint.
            flo.transform.position = path[N / 2] - Vector3.up * 10f;
            var fl = flo.AddComponent<Light>();
            fl.type = LightType.Point;
            fl.range = 240f;
            fl.color = bc;
            objs.Add(flo);
            // Peak intensity runs from 8 to 20, and life from 0.22 s to 0.42 s, as the storm
            // grows.
            float peak = 8f + 12f * lv;
            float life = 0.22f + 0.20f * lv, t = 0f;
            while (t < life)
            {
                // flickering as it fades
                fl.intensity = peak * (1f - t / life) * (Mathf.Repeat(t * 36f, 1f) > 0.3f ? 1f : 0.3f);
                yield return null;
                t += Time.unscaledDeltaTime;
            }
            // The core, halo, forks and light are all cleared together; null checks cover objects
            // already gone.
            foreach (var o in objs) if (o != null) Destroy(o);
        }

        /// <summary>
        /// Sets the camera at pitOrigin plus pitPos, jittered within pitShake, looking along yaw
        /// and pitch with no roll.
        /// </summary>
        void PitCamPlace()
        {
            cam.transform.position = pitOrigin + pitPos + (pitShake > 0f ? Random.insideUnitSphere * pitShake : Vector3.zero);
            cam.transform.rotation = Quaternion.Euler(pitPitch, pitYaw, 0f);
        }

        // Constrain a candidate step to the walkable regions: the narrow corridor up from the foot
        // of the stair, the ring around the square, and the narrow ledge run (entered only from its
        // lower end, only up to the ledge). Stepping into a person keeps the player just outside them.
        Vector3 PitClamp(Vector3 prev, Vector3 p)
        {
            float x = p.x, z = p.z;
            // The ledge corridor is the box |x|<3 with z between -28.3 and -8.7.
            bool inMid = Mathf.Abs(x) < 3f && z > -28.3f && z < -8.7f;
            if (!pitInLedge && inMid)
            {
                // The corridor can only be entered from its low end, coming from z ≤ -28 with |x|
                // < 2.45. Any other way in is pushed to x = ±3.05, just outside it.
                if (prev.z <= -28f && Mathf.Abs(x) < 2.45f) pitInLedge = true;
                else x = x < 0f ? -3.05f : 3.05f;
            }
            if (pitInLedge)
            {
                // Inside, x stays within ±2.5 and z no higher than -9.2; going below -28.3 leaves
                // the corridor.
                x = Mathf.Clamp(x, -2.5f, 2.5f);
                z = Mathf.Min(z, -9.2f);
                if (z <= -28.3f) pitInLedge = false;
            }
            else if (z > -33f)
            {
                // For z above -33, the walkable area is the ring between radius 7.7 and 33. For
                // example, (0,40) has rr=40 and is scaled back to (0,33).
                float rr = Mathf.Sqrt(x * x + z * z);
                if (rr > 33f) { x *= 33f / rr; z *= 33f / rr; }
                // The rr > 0.01 guard avoids dividing by zero exactly at the centre.
                if (rr < 7.7f && rr > 0.01f) { x *= 7.7f / rr; z *= 7.7f / rr; }
            }
            else
            {
                // Below z=-33 is the stair corridor, |x| ≤ 3.7 and z ≥ -74.
                x = Mathf.Clamp(x, -3.7f, 3.7f);
                z = Mathf.Max(z, -74f);
            }
            // keep a short distance from any person in the scene
            for (int i = 0; i < pitFolkPos.Count; i++)
            {
                float dx = x - pitFolkPos[i].x, dz = z - pitFolkPos[i].z;
                float dd = dx * dx + dz * dz;
                // A step inside 0.55 of a person is pushed out to 0.55 along the line from them;
                // an exact overlap is left as is to avoid dividing by zero.
                if (dd < 0.55f * 0.55f && dd > 0.0001f)
                {
                    float d = Mathf.Sqrt(dd);
                    x = pitFolkPos[i].x + (dx / d) * 0.55f;
                    z = pitFolkPos[i].z + (dz / d) * 0.55f;
                }
            }
            // Height is returned as 0; the caller sets it from the terrain.
            return new Vector3(x, 0f, z);
        }

        void PitCursor(bool look)
        {
            if (look == pitCursorLocked) return;
            pitCursorLocked = look;
            Cursor.lockState = look ? CursorLockMode.Locked : CursorLockMode.None;
            Cursor.visible = !look;
        }

        /// <summary>
        /// Return, a left click or keypad Enter each try to talk to someone.
        /// </summary>
        void PitTalkTick()
        {
            if (Input.GetKeyDown(KeyCode.Return) || Input.GetMouseButtonDown(0) || Input.GetKeyDown(KeyCode.KeypadEnter)) PitTalkTick2();
        }

        void PitTalkTick2()
        {
            Vector3 fwd = new Vector3(Mathf.Sin(pitYaw * Mathf.Deg2Rad), 0f, Mathf.Cos(pitYaw * Mathf.Deg2Rad));
            // Only people within 3.8 units are considered; the squared distance is kept for
            // comparison.
            int best = -1; float bestd = 3.8f * 3.8f;
            for (int i = 0; i < pitFolkPos.Count && i < pitFolk.Count; i++)
            {
                // Only the ground plane counts; height differences are ignored.
                Vector3 to = pitFolkPos[i] - new Vector3(pitPos.x, pitFolkPos[i].y, pitPos.z);
                to.y = 0f;
                float s = to.sqrMagnitude;
                // The dot product above 0.55 keeps the choice to people within about 57° of
                // straight ahead; the closest such person wins.
                if (s < bestd && s > 0.01f && Vector3.Dot(to.normalized, fwd) > 0.55f) { bestd = s; best = i; }
            }
            if (best < 0) return;
            // The first PitNamed.Length people are the named ones; everyone after them speaks
            // crowd lines.
            bool named = best < PitNamed.Length;
            string nm = named ? PitNamed[best] : "A citizen";
            string[] lines = named ? PitTalk[nm] : PitTalkCrowd;
            // Each crowd member has a key by index, so each one steps through lines on its own
            // count.
            string key = named ? nm : "crowd" + best;
            int idx;
            // On first contact TryGetValue leaves idx at 0.
            pitTalkIdx.TryGetValue(key, out idx);
            pitTalkIdx[key] = idx + 1;
            pitTalkName = nm;
            pitTalkText = lines[(named ? idx : idx + best) % lines.Length];
            // The line stays up for 8 s of unscaled time.
            pitTalkUntil = Time.unscaledTime + 8f;
            Sfx.Play("found", 0.35f, 1.3f);
        }

        void PitTick()
        {
            // Unscaled time, so movement keeps going whatever Time.timeScale is.
            float dt = Time.unscaledDeltaTime;
            CardsTick();
            // While a beat is open, movement, looking, throwing and talking all pause; only the
            // beat input, animation and camera run.
            if (beatOpenFlag)
            {
                BeatInput();
                PitAnimate(dt);
                PitCamPlace();
                return;
            }
            PitAnimate(dt);

            // The cursor is free in Walk, where keys turn the view, and locked for mouse-look in
            // every other phase.
            PitCursor(pitPhase != PitPhase.Walk);

            if (pitPhase == PitPhase.Ledge || pitPhase == PitPhase.After)
            {
                pitYaw += Input.GetAxis("Mouse X") * 2.6f;
                pitPitch = Mathf.Clamp(pitPitch - Input.GetAxis("Mouse Y") * 2.6f, -60f, 60f);
            }

            if (pitPhase == PitPhase.Walk || pitPhase == PitPhase.After)
            {
                float turn = (Input.GetKey(KeyCode.RightArrow) || Input.GetKey(KeyCode.D) ? 1f : 0f)
                    - (Input.GetKey(KeyCode.LeftArrow) || Input.GetKey(KeyCode.A) ? 1f : 0f);
                float fwd  = (Input.GetKey(KeyCode.W) || Input.GetKey(KeyCode.UpArrow) ? 1f : 0f)
                    - (Input.GetKey(KeyCode.S) || Input.GetKey(KeyCode.DownArrow) ? 1f : 0f);
                float strafe = (Input.GetKey(KeyCode.E) ? 1f : 0f) - (Input.GetKey(KeyCode.Q) ? 1f : 0f);
                // Keys turn the view at 95° per second; R or F and Page keys tilt it at 55° per
                // second, within ±60°.
                pitYaw += turn * 95f * dt;
                if (Input.GetKey(KeyCode.PageUp) || Input.GetKey(KeyCode.R))
                    pitPitch = Mathf.Clamp(pitPitch - 55f * dt, -60f, 60f);
                if (Input.GetKey(KeyCode.PageDown) || Input.GetKey(KeyCode.F))
                    pitPitch = Mathf.Clamp(pitPitch + 55f * dt, -60f, 60f);

                Vector3 fwdV = new Vector3(Mathf.Sin(pitYaw * Mathf.Deg2Rad), 0f, Mathf.Cos(pitYaw * Mathf.Deg2Rad));
                // The right-hand vector of the forward vector. At yaw 0, forward is (0,0,1) and
                // this is (1,0,0).
                Vector3 dir = new Vector3(fwdV.z, 0f, -fwdV.x);
                float speed = (Input.GetKey(KeyCode.LeftShift) ? 9f : 5f);
                Vector3 beforeXZ = new Vector3(pitPos.x, 0f, pitPos.z);
                Vector3 cand = beforeXZ + (fwdV * fwd + dir * strafe) * speed * dt;
                Vector3 clampedXZ = PitClamp(beforeXZ, cand);
                float camY = PitH(clampedXZ.x, clampedXZ.z) + 1.7f;
                // Ground position snaps to the clamped step, but height eases toward terrain+1.7
                // at rate 12 per second, smoothing the stair steps.
                pitPos = new Vector3(clampedXZ.x, Mathf.Lerp(pitPos.y, camY, Mathf.Clamp01(dt * 12f)), clampedXZ.z);

                // The Ledge is reached only from inside the corridor, near its top (z > -12.6) and
                // high enough (y > 6.5).
                if (pitPhase == PitPhase.Walk && pitInLedge && pitPos.z > -12.6f && pitPos.y > 6.5f)
                    pitPhase = PitPhase.Ledge;
            }
            else if (pitPhase == PitPhase.Ledge)
            {
                // Ease the player to the standing spot at the top of the ledge.
                pitPos = Vector3.Lerp(pitPos, new Vector3(0f, 7.1f - 0.2f, -10.4f), Mathf.Clamp01(dt * 2.5f));
            }

            PitCamPlace();

            // The throw starts at most once; pitAutoThrow is a one-shot trigger that is cleared
            // when used.
            if (pitPhase == PitPhase.Ledge && HasRemains() && !pitThrown)
            {
                if (Input.GetKeyDown(KeyCode.Space) || Input.GetKeyDown(KeyCode.Return) || pitAutoThrow)
                {
                    pitAutoThrow = false;
                    StartCoroutine(PitThrow());
                }
            }
            if (pitPhase == PitPhase.After)
            {
                PitTalkTick();
                if (pitEscapeAt > 0f && Time.unscaledTime > pitEscapeAt)
                {
                    // Leaving needs Space after pitEscapeAt, or happens by itself 26 s later when
                    // finaleAuto is set.
                    if (Input.GetKeyDown(KeyCode.Space) || (finaleAuto && Time.unscaledTime > pitEscapeAt + 26f))
                    {
                        // The phase changes before the coroutine starts, so later frames can't
                        // start it again.
                        pitPhase = PitPhase.Cinematic;
                        StartCoroutine(PitLeave());
                    }
                }
            }
        }

        void PitBodyUpdate()
        {
            // Skipped when there is no body or once it has been let go; it is then moved
            // elsewhere.
            if (pitBody == null || pitBodyFree) return;
            float a = Time.unscaledTime;
            Quaternion yaw = Quaternion.Euler(0f, pitYaw, 0f);
            // The body leans with 30% of the camera pitch, so looking down lifts it less than the
            // view.
            Quaternion tilt = Quaternion.Euler(pitPitch * 0.3f, pitYaw, 0f);
            // Held 0.98 ahead and 0.66 below the eye, in the same offset space as pitPos, with a
            // 0.012 bob at 1.7 rad/s.
            pitBody.transform.localPosition = pitPos + tilt * new Vector3(0.05f, -0.66f + Mathf.Sin(a * 1.7f) * 0.012f, 0.98f);
            // A fixed lying pose that turns with yaw only.
            pitBody.transform.localRotation = yaw * Quaternion.Euler(10f, 18f, -88f);
            pitBody.transform.localScale = Vector3.one * 0.62f;
            // The glow flickers between 1.1 and 2.0 via Perlin noise over time.
            if (pitBodyLight != null) pitBodyLight.intensity = 1.1f + Mathf.PerlinNoise(a * 4f, 0.2f) * 0.9f;
        }
    }
}
