/*
 * Builds and drives the dragon-queen scene in the hall: it fills a seeded field of soldiers,
 * Namtar, the queen with her clips, lights, a portal, a fire beam and particle emitters, all under
 * one new hall root. The other methods work on the queen's pose fields and the army list that
 * GemBuild fills. GemFly changes her position and angles, GemSetQueen pushes them to her transform
 * and moves her glow and mouth fire, and GemHeadAt finds her head using the bone chosen by
 * GemFindHead. GemFire and GemFling send nearby soldiers flying, and GemCut snaps the camera to a
 * fixed pose.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DragonWars
{
    public partial class Game : MonoBehaviour
    {
        AnimationClip gcFire;
        AnimationClip gcHover;
        AnimationClip gcIdle;
        AnimationClip gcLand;
        AnimationClip gcTakeOff;
        AnimationClip gcWalk;
        Transform gemHead;
        Vector3 gemHeadOff;
        Light gemLightning;
        ParticleSystem gemMouthFire;
        Light gemNamtarLight;
        GameObject gemQueen;
        FoeModel gemQueenFm;
        Light gemQueenLight;
        float gemSceneT0;

        // Plays a queen clip unless it is already running.
        private void GemAnim(AnimationClip c, bool looping, float sustainFrom = -1f, float sustainTo = 1f)
        {
            // The Playing check stops a clip that is already running from being restarted each
            // frame. A null model or null clip does nothing, so clips that failed to load are
            // skipped without error.
            if (gemQueenFm != null && c != null && !gemQueenFm.Playing(c)) { gemQueenFm.PlayClip(c, looping, sustainFrom, sustainTo); }
        }

        // The head bone is the skinned bone furthest forward near the queen's centre line.
        private void GemFindHead()
        {
            // The head and offset are cleared first, so with no queen or no matching bone
            // GemHeadAt falls back to its fixed offset.
            gemHead = null; gemHeadOff = Vector3.zero;
            if (gemQueen == null) { return; }
            Transform body = gemQueen.transform;
            float best = float.MinValue;
            foreach (SkinnedMeshRenderer skin in gemQueen.GetComponentsInChildren<SkinnedMeshRenderer>())
            {
                foreach (Transform bone in skin.bones)
                {
                    if (bone == null) { continue; }
                    Vector3 lp = body.InverseTransformPoint(bone.position);
                    // Bones are measured in the queen's local space, so the check holds whatever
                    // her pose. Only bones within 1.3 units of her centre line count, and of those
                    // the one with the largest forward z wins. Starting from float.MinValue means
                    // any bone inside that band is accepted.
                    if (Mathf.Abs(lp.x) < 1.3000001f && lp.z > best) { best = lp.z; gemHead = bone; }
                }
            }
        }

        // The queen's head in hall space; without a head bone, a fixed offset from her pose.
        private Vector3 GemHeadAt()
        {
            // The head bone's world point is turned back into hall-root space, the same space as
            // gemQueenPos.
            if (gemHead != null && hallRoot != null) { return hallRoot.transform.InverseTransformPoint(gemHead.TransformPoint(gemHeadOff)); }
            // The fallback offset turns with her yaw and pitch. With yaw 180 and pitch 0, the
            // offset (0, 7.15, 6.5) becomes (0, 7.15, -6.5) from her position.
            return gemQueenPos + Quaternion.Euler(gemQueenPitch, gemQueenYaw, 0f) * new Vector3(0f, 7.15f, 6.5f);
        }

        private void GemBuild()
        {
            // The clears and resets below let the scene be built again from a clean state.
            pitFlames.Clear(); pitFlameRate.Clear(); pitBraziers.Clear();
            pitFolk.Clear(); pitFolkPos.Clear(); pitAssetFx.Clear();
            hallCast.Clear(); hallModels.Clear(); gemArmy.Clear(); gemNamtarMats.Clear();
            gemBeat = 0; gemStep = 0; gemMounted = false; gemFinish = false; gemEpilogue = false;
            gemCloseT0 = 0f; gemCapClosable = false; gemShot = 0; gemRetortT0 = 0f; gemBurn = 0f;
            gemRoutT0 = 0f; gemLegStart = Vector3.zero;
            gemSceneT0 = Time.unscaledTime;
            hallRoot = new GameObject("Dragon Gem call"); hallRoot.transform.position = pitOrigin;
            Transform root = hallRoot.transform;
            cam.farClipPlane = 700f;
            PitSky(true);
            PitAudioStart();
            pitStorm = true; pitStorm01 = 0.9f;
            Material stone = new Material(Shader.Find("Standard")) { color = new Color(0.2f, 0.12f, 0.09f) };
            stone.SetFloat("_Glossiness", 0.05f);
            GemBox(root, PrimitiveType.Cube, new Vector3(0, -0.2f, 60), new Vector3(1800, 0.4f, 1800), stone);
            Material dark = new Material(Shader.Find("Standard")) { color = new Color(0.1f, 0.1f, 0.12f) };
            dark.SetFloat("_Glossiness", 0.4f);
            Material gold = new Material(Shader.Find("Standard")) { color = Color.black };
            gold.EnableKeyword("_EMISSION");
            gold.SetColor("_EmissionColor", new Color(2.2f, 1f, 0.3f));
            // The army: the front rows near the centre are animated soldier
            // models, the rest of the field plain capsules.
            System.Random gemRng = new System.Random(97);
            int mortal = 0;
            string[] gemPlayers = new string[] { "orc_01", "orc_02", "goblin_01", "Goblin_5", "Goblin_6", "skeleton_01", "Goblin_2" };
            for (int r = 0; r < 40; r++)
            {
                for (int c = 0; c < 26; c++)
                {
                    // The grid is 40 rows by 26 columns, each position jittered by up to 0.7
                    // units. Column 0 sits near x = -45, column 25 near x = 45, and row 0 near z =
                    // 22 with each row 4.2 further back.
                    float x = (c - 12.5f) * 3.6f + ((float)gemRng.NextDouble() - 0.5f) * 1.4f;
                    float z = 22f + r * 4.2f + ((float)gemRng.NextDouble() - 0.5f) * 1.4f;
                    // This leaves an empty lane about 7 units either side of the centre, beyond z
                    // = 66. That means roughly columns 11 to 14 from about row 11 onward.
                    if (Mathf.Abs(x) < 7f && z > 66f) { continue; }
                    float dl = (float)gemRng.NextDouble() * 3f;
                    GameObject box;
                    // Rows 0 to 8 in columns 6 to 19 try for an animated model, up to 126 cells.
                    // The model is picked by (r*3+c) mod 7, so r=1, c=6 picks index 2. If
                    // HallActor returns null, the cell falls through to a capsule. The name
                    // counter still advances either way.
                    if (r < 9 && c >= 6 && c < 20)
                    {
                        string nm = "S" + mortal++;
                        GameObject mo = HallActor(root, nm, gemPlayers[(r * 3 + c) % gemPlayers.Length], new Vector3(x, 0f, z), 180f + ((float)gemRng.NextDouble() - 0.5f) * 40f, 1.9f + (float)gemRng.NextDouble() * 0.5f);
                        if (mo != null)
                        {
                            foreach (Renderer lodRenderer in mo.GetComponentsInChildren<Renderer>(true))
                            {
                                string rendererName = lodRenderer.name.ToLowerInvariant();
                                // Renderers whose names end in lod1 or lod2 are switched off,
                                // including inactive children, so those versions never draw.
                                if (rendererName.EndsWith("lod1") || rendererName.EndsWith("lod2")) { lodRenderer.enabled = false; }
                            }
                            FoeModel mm; hallModels.TryGetValue(nm, out mm);
                            gemArmy.Add(new GemSoldier { t = mo.transform, delay = dl, fm = mm });
                            continue;
                        }
                    }
                    // One capsule in nine, where (r+c) mod 9 is 0, gets the emissive gold
                    // material, for example r=4, c=5.
                    box = GemBox(root, PrimitiveType.Capsule, new Vector3(x, 0.9f, z), new Vector3(0.55f, 0.9f, 0.55f), ((r + c) % 9 == 0) ? gold : dark);
                    gemArmy.Add(new GemSoldier { t = box.transform, delay = dl });
                }
            }
            // Namtar waits at the edge of the plain.
            gemNamtar = HallActor(root, "Namtar", "Namtar_1", GemNamtarAt, 180f, 1.7f);
            hallModels.TryGetValue("Namtar", out gemNamtarFm);
            if (gemNamtar != null)
            {
                Renderer[] gnr = gemNamtar.GetComponentsInChildren<Renderer>();
                // All of Namtar's material instances are collected in gemNamtarMats.
                for (int m = 0; m < gnr.Length; m++) { gemNamtarMats.AddRange(gnr[m].materials); }
            }
            gemQueenPos = new Vector3(0f, 150f, 60f); gemQueenYaw = 180f; gemQueenPitch = 0f;
            // The queen and her clip set (flight, hover, fire, idles, walk).
            gemQueen = HallActor(root, "Queen", "DragonQueen_1", gemQueenPos, 0f, GemQueenH);
            hallModels.TryGetValue("Queen", out gemQueenFm);
            // Each clip lookup needs the catalogue entry for the queen. If the catalogue or entry
            // is missing, GemClip gets null.
            FoeModels.Entry GemQEntry = FoeModels.Get() != null ? FoeModels.Get().Find("DragonQueen_1") : null;
            gcFly = GemClip(GemQEntry, "flying fwd"); gcHover = GemClip(GemQEntry, "hover");
            gcLand = GemClip(GemQEntry, "lands"); gcTakeOff = GemClip(GemQEntry, "takeoff");
            gcFire = GemClip(GemQEntry, "drakaris"); gcIdle = GemClip(GemQEntry, "idlesimple");
            gcAngry = GemClip(GemQEntry, "idleagressive"); gcWalk = GemClip(GemQEntry, "walk");
            // Flight falls back to hover and the angry idle to the plain idle, so those roles
            // still have a clip when only the basic clips exist.
            if (gcFly == null) { gcFly = gcHover; }
            if (gcAngry == null) { gcAngry = gcIdle; }
            gemGroundLift = 0f;
            if (gemQueen != null)
            {
                // She starts at a local height of 600, well above her recorded position at 150,
                // though gemQueenPos is left unchanged.
                gemQueen.transform.localPosition = new Vector3(0f, 600f, gemQueenPos.z);
                GemAnim(gcIdle != null ? gcIdle : gcHover, true);
                gemMeasure = 0;
            }
            gemLightning = new GameObject("Lightning").AddComponent<Light>();
            gemLightning.transform.SetParent(root, false);
            gemLightning.transform.localPosition = new Vector3(0f, 200, 40);
            gemLightning.type = LightType.Point;
            gemLightning.range = 600f;
            // The lightning and Namtar lights start at zero intensity. Only the queen's glow is
            // lit from the start.
            gemLightning.intensity = 0f;
            gemLightning.color = new Color(0.8f, 0.85f, 1f);
            gemQueenLight = new GameObject("Queen glow").AddComponent<Light>();
            gemQueenLight.transform.SetParent(root, false);
            gemQueenLight.type = LightType.Point;
            gemQueenLight.range = 120f; gemQueenLight.intensity = 5f;
            gemQueenLight.color = new Color(1f, 0.6f, 0.35f);
            gemNamtarLight = new GameObject("Namtar fire").AddComponent<Light>();
            gemNamtarLight.transform.SetParent(root, false);
            gemNamtarLight.transform.localPosition = GemNamtarAt + new Vector3(0, 3, 3);
            gemNamtarLight.type = LightType.Point;
            gemNamtarLight.range = 40f; gemNamtarLight.intensity = 0f;
            gemNamtarLight.color = new Color(1f, 0.5f, 0.2f);
            // The arrival portal, hidden until it is needed.
            GameObject portalRes = Resources.Load<GameObject>("ETFX/Prefabs/Interactive/Portals/VortexPortal/VortexPortalGold")
                                ?? Resources.Load<GameObject>("ETFX/Prefabs/Interactive/Portals/VortexPortal/VortexPortalPurple");
            if (portalRes != null)
            {
                // The portal is made only if one of the two prefabs loads. It is placed at the
                // queen's starting position, scaled by 14 and left inactive.
                gemPortal = Instantiate(portalRes, root);
                gemPortal.transform.localPosition = new Vector3(0f, 150f, 60f);
                gemPortal.transform.localRotation = Quaternion.Euler(0f, 0f, 0f);
                gemPortal.transform.localScale = Vector3.one * 14f;
                gemPortal.SetActive(false);
            }
            // The fire beam: bright core and soft outer column.
            Material beamMat = new Material(Shader.Find("Sprites/Default")) { color = new Color(1f, 0.85f, 0.5f, 0.95f) };
            Material outerMat = new Material(Shader.Find("Sprites/Default")) { color = new Color(1f, 0.4f, 0.1f, 0.4f) };
            // Both beam cylinders start at unit scale, hidden, at the root origin.
            gemBeam = GemBox(root, PrimitiveType.Cylinder, Vector3.zero, Vector3.one, beamMat); // identity-scaled per frame
            gemBeamOuter = GemBox(root, PrimitiveType.Cylinder, Vector3.zero, Vector3.one, outerMat);
            gemBeam.SetActive(false); gemBeamOuter.SetActive(false);
            // The queen's mouth fire.
            gemMouthFire = PitEmitter(root, gemQueenPos, 0.6f, 0f, new Vector2(2.5f, 6f), new Vector2(0.8f, 1.6f),
                                      26f, PitGrad(new Color(1f, 0.95f, 0.6f), new Color(1f, 0.5f, 0.1f), new Color(0.4f, 0.05f, 0.02f), 0.9f), 0f, false);
            ParticleSystem.ShapeModule gemBeamShape = gemMouthFire.shape;
            // The emitter's cone is widened to 14 degrees and tilted 32 degrees about x.
            // GemSetQueen then also sets the transform to her rotation.
            gemBeamShape.angle = 14f; gemBeamShape.rotation = new Vector3(32f, 0f, 0f);
            // Namtar's counter-blast.
            gemNamtarFire = PitEmitter(root, GemNamtarAt + new Vector3(0f, 0.2f, 0f), 0.9f, 0f, new Vector2(1.4f, 3.2f), new Vector2(0.8f, 1.6f),
                                       4.5f, PitGrad(new Color(1f, 0.9f, 0.5f), new Color(1f, 0.45f, 0.1f), new Color(0.3f, 0.04f, 0.02f), 0.9f), -0.02f, false);
            ParticleSystem.ShapeModule namtarShape = gemNamtarFire.shape;
            namtarShape.angle = 10f;
            cam.backgroundColor = new Color(0.1f, 0.04f, 0.03f);
            // The camera starts at the opening hold pose.
            targetPos = pitOrigin + new Vector3(0, 2.2f, -40);
            hallHoldPos = new Vector3(0, 2.2f, -40);
            hallHoldLook = new Vector3(0, 80, 40);
            cineFov = 70f;
            hallSpeakers.Clear();
        }

        // Applies the queen's pose and moves her glow light and mouth fire with her.
        private void GemSetQueen()
        {
            if (gemQueen == null) { return; }
            gemQueen.transform.localPosition = gemQueenPos;
            gemQueen.transform.localRotation = Quaternion.Euler(gemQueenPitch, gemQueenYaw, 0f);
            if (gemQueenLight != null)
            {
                Vector3 glow = hallHoldPos - gemQueenPos;
                // When the hold pose is within one unit of the queen, the direction would be close
                // to zero, so Vector3.back is used instead.
                if (glow.sqrMagnitude < 1f) { glow = Vector3.back; }
                // The glow sits 24 units from her toward the camera hold position and 16 units up.
                // With the queen at (0,150,60) and the hold 100 units below her, it lands at
                // (0,166,36).
                gemQueenLight.transform.localPosition = gemQueenPos + glow.normalized * 24f + Vector3.up * 16f;
            }
            // The mouth fire follows her head wherever she is.
            if (gemMouthFire != null) { gemMouthFire.transform.localPosition = GemHeadAt(); gemMouthFire.transform.localRotation = gemQueenPos == gemQueenPos ? gemQueen.transform.localRotation : gemQueen.transform.localRotation; }
        }

        // Moves the queen to a hall-space point; yaw eases to the travel
        // course, pitch banks her nose over.
        private void GemFly(Vector3 to, float dt, float maxPitch)
        {
            Vector3 dv = to - gemQueenPos;
            if (dv.sqrMagnitude > 1e-6f)
            {
                // s is the share of the gap closed per call. With dt = 0.02, s = 0.1, and any dt
                // of 0.2 or more snaps at once.
                float s = Mathf.Clamp01(dt * 5f);
                // The yaw is left alone for a purely vertical move, where Atan2 of a zero vector
                // would give a meaningless heading.
                if (dv.x * dv.x + dv.z * dv.z > 1e-6f)
                {
                    // Atan2(x, z) gives 0 for travel toward +z and 180 toward -z, and LerpAngle
                    // turns the short way round.
                    gemQueenYaw = Mathf.LerpAngle(gemQueenYaw, Mathf.Atan2(dv.x, dv.z) * Mathf.Rad2Deg, s);
                }
                // A positive dv.y gives a negative pitch, which raises the nose under Unity's x
                // rotation. The angle is clamped to plus or minus maxPitch. Clamping the ratio
                // protects Asin from rounding just past 1.
                gemQueenPitch = Mathf.Lerp(gemQueenPitch, Mathf.Clamp(-Mathf.Asin(Mathf.Clamp(dv.y / dv.magnitude, -1f, 1f)) * Mathf.Rad2Deg, -maxPitch, maxPitch), s);
            }
            // The position is set straight to the target; only yaw and pitch are eased.
            gemQueenPos = to;
        }

        // Hard cut the hall camera to a pose.
        private void GemCut(Vector3 pos, Vector3 look, float fov)
        {
            // The hold pose is kept in hall-root space. The camera itself gets the world position,
            // offset by pitOrigin.
            hallHoldPos = pos; hallHoldLook = look; cineFov = fov;
            cam.transform.position = pitOrigin + pos;
            cam.transform.rotation = Quaternion.LookRotation(look - pos);
            cam.fieldOfView = fov;
            // The smoothing fields are set to the new rotation and field of view, with cineRot
            // marked as set.
            cineRot = cam.transform.rotation; cineRotInit = true; cineFovNow = fov;
        }

        // A fire burst at a hall-space point; soldiers within reach are flung.
        private void GemFire(Vector3 local)
        {
            Vfx.Spawn("Prefabs/Combat/Explosions/MagicSoftExplosion/MagicSoftExplosionFire",
                hallRoot.transform.TransformPoint(local), cam, 7f, 4f);
            // Only about 40 percent of bursts play the fire sound.
            if (UnityEngine.Random.value < 0.4f) { Sfx.Play("fire", 0.7f, UnityEngine.Random.Range(0.5f, 0.8f)); }
            GemFling(local, 16f);
        }

        // True near one of the camera marks (and, on the plain, near Namtar).
        private bool GemAtCamera(Vector3 p, bool plain)
        {
            // Squared horizontal distance is compared with reach. On the plain, 400 means within
            // 20 units of a camera mark. Otherwise 20 means within about 4.5 units.
            float reach = plain ? 400f : 20f;
            foreach (Vector3 c in GemCams)
            {
                float dx = p.x - c.x, dz = p.z - c.z;
                if (dx * dx + dz * dz < reach) { return true; }
            }
            if (plain)
            {
                float nx = p.x - GemNamtarAt.x, nz = p.z - GemNamtarAt.z;
                // 600 squared units is a radius of about 24.5 units around Namtar, ignoring
                // height.
                if (nx * nx + nz * nz < 600f) { return true; }
            }
            return false;
        }

        /// <summary>
        /// Launches every grounded soldier within radius on the ground plane, giving each a random
        /// spin and a velocity pointing away from the burst plus an upward push.
        /// </summary>
        private void GemFling(Vector3 local, float radius)
        {
            foreach (GemSoldier s in gemArmy)
            {
                // Soldiers already flying, or whose transform is gone, are skipped, so one burst
                // cannot launch a soldier twice.
                if (s.flying || s.t == null) { continue; }
                Vector3 dv = s.t.localPosition - local; dv.y = 0f;
                if (dv.magnitude > radius) { continue; }
                // A soldier right on the burst point would give a zero direction, so it is pushed
                // along +x.
                if (dv.sqrMagnitude < 0.01f) { dv = Vector3.right; }
                s.flying = true;
                s.spin = UnityEngine.Random.Range(-360f, 360f);
                // The sideways speed is 8 to 20 and the upward speed 10 to 24, so every flung
                // soldier rises.
                s.vel = dv.normalized * UnityEngine.Random.Range(8f, 20f) + Vector3.up * UnityEngine.Random.Range(10f, 24f);
            }
        }
    }
}
