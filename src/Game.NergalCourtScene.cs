/*
 * Builds and animates a throne-hall scene around a dragon model: a court of goblins, a wall crowd,
 * attendants, guards, rats and circling bats. It also renders a face portrait used as a dialogue
 * speaker, runs the opening camera move into the hall, and hides the court during a fight and
 * regrows it once combat ends. A script line can trigger a one-off cutscene in which a party
 * member's model walks up, is eaten, and reappears. NergalPeople must run first, because
 * NergalPortrait, NergalBlood and NergalBite all read the dragon, its base pose and the mouth
 * point it stores. NergalTick is the per-frame driver for the crowd, the bats, the flash light and
 * the fight watch.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace DragonWars
{
    public partial class Game : MonoBehaviour
    {
        /// <summary>
        /// Crowd excitement. NergalTick pulls it toward 0.25 at 0.35 per second, and it scales both
        /// bob height and attack rate; the bite sets it to 1.6 and later 1.2.
        /// </summary>
        float nergalCheer;
        /// <summary>
        /// Gates crowd bobbing and cheering attacks in NergalTick; NergalBite switches it on at the
        /// moment of the bite.
        /// </summary>
        bool nergalCheerOn;
        /// <summary>
        /// Stays null if HallActor returned no dragon, so each user checks it first.
        /// </summary>
        GameObject nergalDragon;
        /// <summary>
        /// Local position after grounding; the bite's lunge and recoil are offsets along z from
        /// this pose.
        /// </summary>
        Vector3 nergalDragonBase;
        /// <summary>
        /// Set by NergalForFight; NergalTick clears it once combat has been entered and then left.
        /// </summary>
        bool nergalFightOn;
        FoeModel nergalFm;
        /// <summary>
        /// Mouth point in the local space of the hall root, read back through hallRoot by the
        /// portrait, blood and bite code.
        /// </summary>
        Vector3 nergalMouth;
        /// <summary>
        /// Second half of a two-step watch: the court returns only after a Combat state has been
        /// seen and then left.
        /// </summary>
        bool nergalSawCombat;
        /// <summary>
        /// Latched by NergalFor when the skip key is pressed, so the remaining NergalFor steps of
        /// the same bite finish at once; NergalBite clears it when it starts.
        /// </summary>
        bool nergalSkip;
        Speaker nergalSpeaker;

        private void NergalPeople(Transform root)
        {
            float floor = 0.9f;
            GameObject dragon = HallActor(root, "Nergal", "Dragon_Usurper_Green",
                new Vector3(0f, floor, 26.4f), 180f, 8.2f);
            if (dragon != null)
            {
                nergalDragon = dragon;
                // Flattens every material to a plain tint, with wing materials picked by name
                // getting a browner colour; the array from materials is a copy, so it is written
                // back afterwards.
                foreach (Renderer r in dragon.GetComponentsInChildren<Renderer>())
                {
                    Material[] mats = r.materials;
                    foreach (Material m in mats)
                    {
                        if (m == null || !m.HasProperty("_Color")) continue;
                        bool wing = m.name.ToLowerInvariant().Contains("wing");
                        // Removing the texture lets the flat colour show instead of being
                        // multiplied by the texture.
                        m.mainTexture = null;
                        m.color = wing ? new Color(0.6f, 0.48f, 0.42f) : new Color(0.66f, 0.64f, 0.52f);
                        if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 0.35f);
                    }
                    r.materials = mats;
                }
                hallModels.TryGetValue("Nergal", out nergalFm);
                dragon.transform.localScale = new Vector3(1.5f, 1f, 1.3f);
                // Shifts the dragon by root.y - 0.8 - low. For example, with root.y 0 and low 0.5
                // the shift is -1.3, which moves a point at height 0.5 down to -0.8.
                float low = FoeActor.LowestVertexY(dragon, dragon.transform.position.y, false);
                dragon.transform.position += Vector3.up * (root.position.y + 0.9f - 1.7f - low);
                nergalDragonBase = dragon.transform.localPosition;
                // Captured after the non-uniform rescale, so the bite's swelling multiplies this
                // stretched shape.
                nergalDragonScale = dragon.transform.localScale;

                // The union of all renderer bounds is the only size estimate used to place the
                // mouth.
                Bounds jaw = new Bounds(); bool haveJaw = false;
                foreach (Renderer jr in dragon.GetComponentsInChildren<Renderer>())
                {
                    if (!haveJaw) { jaw = jr.bounds; haveJaw = true; }
                    else jaw.Encapsulate(jr.bounds);
                }
                // Pushes forward from the bounds centre by 80% of the z extent; a fixed offset is
                // used if no renderer was found.
                Vector3 mouthW = haveJaw
                    ? jaw.center + dragon.transform.forward * jaw.extents.z * 0.8f
                    : dragon.transform.position + new Vector3(0f, 2.6f, -1.5f);
                // Mouth height is halfway between the pivot and the top of the bounds, e.g. pivot
                // 0 and top 6 give 3.
                if (haveJaw) mouthW.y = dragon.transform.position.y + (jaw.max.y - dragon.transform.position.y) * 0.5f;
                nergalMouth = root.InverseTransformPoint(mouthW);
                // Dim green point light parented to the dragon, so it follows the lunge and
                // recoil.
                Light eye = new GameObject("Nergal glow").AddComponent<Light>();
                eye.transform.SetParent(dragon.transform, false);
                eye.transform.localPosition = new Vector3(0f, 2.2f, -1.5f);
                eye.type = LightType.Point;
                eye.range = 9f;
                eye.intensity = 0.7f;
                eye.color = new Color(0.7f, 1f, 0.75f);
            }
            else nergalMouth = new Vector3(0f, 2.6f, 24.2f);

            string[] goblins = { "Goblin_1", "Goblin_2", "Goblin_3", "Goblin_4", "Goblin_5", "Goblin_6", "Goblin_7", "Goblin_8" };
            // Eight goblins alternate sides with the gap widening per pair: x is -2.2, 2.2, -3.2,
            // 3.2 up to 5.2, and z cycles through 12.5, 13.6 and 14.7. Their last argument is
            // true, unlike every other NergalPerson call here.
            for (int i = 0; i < 8; i++)
            {
                float side = i % 2 == 0 ? -1f : 1f;
                float x = side * (2.2f + (i / 2) * 1.0f);
                float z = 12.5f + (i % 3) * 1.1f;
                NergalPerson(root, "CourtGob" + i, goblins[i % goblins.Length],
                    new Vector3(x, 0f, z), 180f + (x < 0 ? -15f : 15f), 1.9f, 0.12f, true);
            }

            // Twelve onlookers line the walls at |x| 8.6 to 9.0, with z stepping by 3.2 from 3 to
            // 19. They face inward: side -1 gives a yaw of 90, plus 0, 10 or 20 degrees.
            for (int i = 0; i < 12; i++)
            {
                float side = i % 2 == 0 ? -1f : 1f;
                float z = 3f + (i / 2) * 3.2f;
                float x = side * (8.6f + (i % 3) * 0.2f);
                // Index (i*5+3) % 8 spreads the goblin models, e.g. i = 0, 1, 2 pick 3, 0, 5;
                // heights range from 1.75 to 2.17.
                NergalPerson(root, "Crowd" + i, goblins[(i * 5 + 3) % goblins.Length],
                    new Vector3(x, 0f, z),
                    (-side) * 90f + (180f * (i % 4 == 0 ? 0f : 0f)) + ((i % 3) * 10f),
                    1.75f + (i % 4) * 0.14f, 0.2f, false);
            }

            string[] simps = { "NPC_Servant_01", "NPC_Queen_04", "NPC_Servant_03", "NPC_Character_female_01",
                               "NPC_Servant_05", "NPC_Plague_doctor_02", "NPC_Servant_02", "NPC_Character_female_02" };
            // Attendants flank the throne in pairs that step outward by 1.25, back by 0.35 and up
            // by 0.12 per pair. Each is turned 18 degrees toward the centre line.
            for (int i = 0; i < simps.Length; i++)
            {
                float side = i % 2 == 0 ? -1f : 1f;
                float kx = side * (2.8f + (i / 2) * 1.25f);
                float kz = 22.2f + (i / 2) * 0.35f;
                float ky = 0.6f + (i / 2) * 0.12f;
                NergalPerson(root, "Simp" + i, simps[i], new Vector3(kx, ky, kz - (i / 2) * 0f), 180f - side * 18f, 1.75f, 0.26f, false);
            }
            NergalPerson(root, "Brute0", "NPC_Executioner_01", new Vector3(-5.2f, 0.9f, 24.2f), 180f, 2.3f, 0.02f, false);
            NergalPerson(root, "Brute1", "NPC_Executioner_01", new Vector3(5.2f, 0.9f, 24.2f), 180f, 2.3f, 0.02f, false);

            Material batMat = NergalMat(new Color(0.06f, 0.05f, 0.07f), 0.1f);
            // Each bat is a squashed sphere body plus two wing pivots. The wing box sits 0.26 out
            // from its pivot, so rotating the pivot about z flaps the wing from its root.
            for (int i = 0; i < 12; i++)
            {
                Transform t = new GameObject("Bat" + i).transform;
                t.SetParent(root, false);
                GameObject body = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                // Colliders from CreatePrimitive are removed so these props never block anything.
                Destroy(body.GetComponent<Collider>());
                body.transform.SetParent(t, false);
                body.transform.localScale = new Vector3(0.15f, 0.11f, 0.28f);
                body.GetComponent<Renderer>().sharedMaterial = batMat;
                Transform[] wings = new Transform[2];
                for (int w = 0; w < 2; w++)
                {
                    float s = w == 0 ? -1f : 1f;
                    Transform pivot = new GameObject("Wing").transform;
                    pivot.SetParent(t, false);
                    pivot.localPosition = new Vector3(s * 0.07f, 0.02f, 0f);
                    GameObject wing = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    Destroy(wing.GetComponent<Collider>());
                    wing.transform.SetParent(pivot, false);
                    wing.transform.localPosition = new Vector3(s * 0.26f, 0f, -0.02f);
                    wing.transform.localScale = new Vector3(0.52f, 0.015f, 0.22f);
                    wing.GetComponent<Renderer>().sharedMaterial = batMat;
                    wings[w] = pivot;
                }
                // Phase covers a full turn. Speed is 0.5 to 1.4 radians per second in a random
                // direction, the radius is 2.5 to 8 and the height is 4.2 to 8.4, all around the
                // point (0, 24.5) near the dragon.
                nergalBats.Add(new NergalBat()
                {
                    t = t, wl = wings[0], wr = wings[1],
                    phase = UnityEngine.Random.value * 6.28f,
                    speed = (UnityEngine.Random.value < 0.5f ? -1f : 1f) * (0.5f + UnityEngine.Random.value * 0.9f),
                    rad = 2.5f + UnityEngine.Random.value * 5.5f,
                    h = 4.2f + UnityEngine.Random.value * 4.2f,
                    xc = 0f, zc = 24.5f
                });
            }

            Vector3[] rats = { new Vector3(-1.4f, 0.6f, 22.6f), new Vector3(1.1f, 0.6f, 23.1f), new Vector3(0.1f, 0.6f, 21.9f), new Vector3(-2.6f, 0.6f, 23.4f), new Vector3(2.5f, 0.6f, 22.4f) };
            // Rat yaws fan out as 180 + (i-2)*22, i.e. from 136 to 224 degrees.
            for (int i = 0; i < rats.Length; i++)
                NergalPerson(root, "Rat" + i, (i % 2 == 0 ? "MutantRat_V1" : "MutantRat_V2"), rats[i], 180f + (i - 2) * 22f, 1.0f + (i % 3) * 0.18f, 0f, false);
        }

        private void NergalPortrait()
        {
            // Without a dragon no speaker is made, so NergalSpeaker will return null.
            if (nergalDragon == null) return;
            GameObject camObj = new GameObject("Portrait camera");
            Camera pc = camObj.AddComponent<Camera>();
            // Disabled so the camera only draws on the manual Render call below.
            pc.enabled = false;
            pc.clearFlags = CameraClearFlags.SolidColor;
            pc.backgroundColor = new Color(0.04f, 0.10f, 0.06f, 1f);
            pc.fieldOfView = 24f;
            pc.nearClipPlane = 0.1f;
            pc.farClipPlane = 14f;
            Light pl = new GameObject("Portrait light").AddComponent<Light>();
            pl.type = LightType.Point;
            pl.range = 20f;
            pl.intensity = 0.7f;
            pl.color = new Color(0.85f, 1f, 0.85f);
            // The aim point is half a unit above the mouth, and the camera sits 6.5 units toward
            // -z and 0.3 up from it.
            Vector3 face = hallRoot.transform.TransformPoint(nergalMouth + new Vector3(0f, 0.5f, 0f));
            camObj.transform.position = face + new Vector3(0f, 0.3f, -6.5f);
            camObj.transform.LookAt(face);
            // These later field-of-view and far-clip values are the ones in effect when Render
            // runs.
            pc.fieldOfView = 30f;
            pc.farClipPlane = 30f;
            pl.transform.position = camObj.transform.position + new Vector3(0.8f, 1.2f, 0.5f);

            RenderTexture rt = new RenderTexture(380, 472, 24);
            pc.targetTexture = rt;
            pc.Render();
            // ReadPixels copies from the active render texture, so it is set just for the copy and
            // cleared afterwards.
            RenderTexture.active = rt;
            Texture2D snap = new Texture2D(rt.width, rt.height, TextureFormat.RGB24, false);
            snap.ReadPixels(new Rect(0, 0, rt.width, rt.height), 0, 0);
            snap.Apply();
            RenderTexture.active = null;
            pc.targetTexture = null;
            // The temporary texture, camera and light are destroyed; only the Texture2D snapshot
            // survives, as the speaker art.
            UnityEngine.Object.Destroy(rt);
            UnityEngine.Object.Destroy(camObj);
            UnityEngine.Object.Destroy(pl.gameObject);

            nergalSpeaker = new Speaker();
            nergalSpeaker.name = "Nergal";
            nergalSpeaker.art = snap;
            hallSpeakers["Nergal"] = nergalSpeaker;
        }

        private Speaker NergalSpeaker(string text)
        {
            string t = text.Trim();
            // Any line that starts with a quote mark counts as the dragon's, as does any line
            // containing one of four narration phrases; all other lines get null.
            bool mine = t.StartsWith("\"")
                     || t.Contains("Nergal says") || t.Contains("Nergal laughs")
                     || t.Contains("Nergal roars") || t.Contains("Nergal cautions");
            return mine ? nergalSpeaker : null;
        }
        private IEnumerator NergalEstablish()
        {
            // Resets the shared cinematic state so leftovers from an earlier scene don't leak into
            // this move.
            arenaSkip = false; cineRotInit = false; cineRoll = 0f; cineShake = 0f;
            cineHovering = false; cineLookOverride = false;
            cineBody = null;
            cineFov = 60f; arenaBars = 0f; cineEnding = false;
            hallHoldPos = new Vector3(0f, 2.7f, 11f);
            hallHoldLook = new Vector3(0f, 4.4f, 25.5f);
            cineCamPos = new Vector3(0f, 1.8f, -22f);
            cineCamLook = new Vector3(0f, 3.2f, 8f);
            // The camera starts 22 units behind the pit origin, aimed at a point ahead.
            cam.transform.position = pitOrigin + cineCamPos;
            cam.transform.rotation = Quaternion.LookRotation(cineCamLook - cineCamPos);
            cineRot = cam.transform.rotation; cineRotInit = true;
            cineFovNow = 60f;
            targetPos = pitOrigin + cineCamPos;
            yield return new WaitForSecondsRealtime(0.3f);
            Sfx.Play("mroar", 0.6f, 0.45f);
            // The first leg dollies to z -1 over 3.8 seconds while looking deep into the hall;
            // arenaSkip is checked before each leg, so skipping drops any leg not yet started.
            if (!arenaSkip) yield return CineFor(3.8f, delegate (float t)
            {
                float e = Ease(t);
                cineCamPos = Vector3.Lerp(new Vector3(0f, 1.8f, -22f), new Vector3(0f, 2f, -1f), e);
                cineCamLook = Vector3.Lerp(new Vector3(0f, 3.2f, 8f), new Vector3(0f, 3f, 24f), e);
            });
            // The second leg settles on the hall hold pose over 3 seconds and narrows the view
            // from 60 to 58.
            if (!arenaSkip) yield return CineFor(3f, delegate (float t)
            {
                float e = Ease(t);
                cineCamPos = Vector3.Lerp(new Vector3(0f, 2f, -1f), hallHoldPos, e);
                cineCamLook = Vector3.Lerp(new Vector3(0f, 3f, 24f), hallHoldLook, e);
                cineFov = Mathf.Lerp(60f, 58f, e);
            });
            // Hands the camera to HallHoldLoop, which then follows hallHoldPos and hallHoldLook.
            cineEnding = true; arenaSkip = false;
            targetPos = pitOrigin + hallPark;
            hallCine = false;
            hallHold = true;
            StartCoroutine(HallHoldLoop());
        }

        private void NergalForFight()
        {
            HallHoldEnd();
            // Only members flagged court are hidden; the wall crowd stays visible during the
            // fight.
            foreach (NergalFolk f in nergalFolk)
                if (f.court && f.t != null) f.t.gameObject.SetActive(false);
            nergalFightOn = true;
            nergalSawCombat = false;
        }

        private void NergalTick()
        {
            // Unscaled time keeps the hall moving even when the game's time scale is slowed or
            // stopped.
            float now = Time.unscaledTime, dt = Time.unscaledDeltaTime;
            // Decaying from 1.6 to 0.25 takes about 3.9 seconds.
            nergalCheer = Mathf.MoveTowards(nergalCheer, 0.25f, dt * 0.35f);
            foreach (NergalFolk f in nergalFolk)
            {
                if (f.t == null || !f.t.gameObject.activeSelf) continue;
                // Bob height is |sin| times amp times (0.7 + 2*cheer): a factor of 1.2 at rest and
                // 3.9 right after the bite.
                f.t.localPosition = f.basePos + Vector3.up * (nergalCheerOn
                    ? Mathf.Abs(Mathf.Sin(now * f.speed + f.phase)) * f.amp * (0.7f + nergalCheer * 2f) : 0f);
                if (nergalCheerOn && f.fm != null && now > f.nextCheer)
                {
                    f.fm.Attack();
                    // The next cheer comes after Range(1, 3.2) divided by (0.6 + 2.2*cheer). At
                    // cheer 0.25 that is about 0.87 to 2.8 seconds; at 1.6 it is about 0.24 to
                    // 0.78.
                    f.nextCheer = now + UnityEngine.Random.Range(1.0f, 3.2f) / (0.6f + nergalCheer * 2.2f);
                }
            }
            foreach (NergalBat b in nergalBats)
            {
                if (b.t == null) continue;
                float a = now * b.speed + b.phase;
                float dir = b.speed < 0f ? -1f : 1f;
                // Each bat flies an ellipse 1.3*rad wide in x and 0.55*rad deep in z, bobbing 0.5
                // up and down.
                Vector3 prev = new Vector3(b.xc + Mathf.Cos(a) * b.rad * 1.3f,
                                           b.h + Mathf.Sin(now * 1.7f + b.phase) * 0.5f,
                                           b.zc + Mathf.Sin(a) * b.rad * 0.55f);
                // This is the derivative of the ellipse with the speed's sign applied, so the bat
                // faces the way it is actually travelling.
                Vector3 vel = new Vector3(-Mathf.Sin(a) * 1.3f, 0f, Mathf.Cos(a) * 0.55f) * dir;
                b.t.localPosition = prev;
                if (vel.sqrMagnitude > 0.001f)
                    b.t.localRotation = Quaternion.LookRotation(vel.normalized, Vector3.up);
                // The wings flap ±48 degrees at 17 radians per second, about 2.7 beats a second,
                // with the two sides mirrored.
                float flap = Mathf.Sin(now * 17f + b.phase) * 48f;
                b.wl.localRotation = Quaternion.Euler(0f, 0f, flap);
                b.wr.localRotation = Quaternion.Euler(0f, 0f, -flap);
            }
            if (nergalFlash != null)
                nergalFlash.intensity = Mathf.MoveTowards(nergalFlash.intensity, 0f, dt * 14f);
            if (nergalFightOn)
            {
                // The first frame outside Combat, after Combat has been seen, restores the court,
                // the hold camera and the roar once.
                if (state == State.Combat) nergalSawCombat = true;
                else if (nergalSawCombat)
                {
                    nergalFightOn = false;
                    foreach (NergalFolk f in nergalFolk)
                    {
                        if (!f.court || f.t == null) continue;
                        f.t.gameObject.SetActive(true);
                        StartCoroutine(NergalRise(f.t));
                    }
                    hallHoldPos = new Vector3(0f, 2.7f, 11f);
                    hallHoldLook = new Vector3(0f, 4.4f, 25.5f);
                    // Restarts the hold loop only if it has stopped, so a second loop is never
                    // started alongside a running one.
                    if (!hallHold) { hallHold = true; StartCoroutine(HallHoldLoop()); }
                    Sfx.Play("mroar", 0.7f, 0.6f);
                }
            }
        }

        private IEnumerator NergalRise(Transform tr)
        {
            // The scale at start is taken as full size, and each frame scales from 5% of it to
            // 100% over 1.1 seconds with smoothstep.
            Vector3 full = tr.localScale;
            for (float a = 0f; a < 1.1f && tr != null; a += Time.unscaledDeltaTime)
            {
                tr.localScale = full * Mathf.Lerp(0.05f, 1f, Mathf.SmoothStep(0f, 1f, a / 1.1f));
                yield return null;
            }
            if (tr != null) tr.localScale = full;
        }

        private bool NergalScriptGate()
        {
            // Returns true while the bite is running, and also on the call that starts it.
            if (nergalBusy) return true;
            // nergalBitten, set below, keeps the trigger from firing again while it stays true.
            if (nergalBitten || sh == null || state != State.Script) return false;
            string text = sh.Snapshot();
            if (!text.Contains("Excellent, excellent")) return false;
            int pick = 0;
            // Picks the first party member whose trimmed, non-empty name appears in the script
            // text; slot 0 is used if no name matches.
            for (int i = 0; i < party.Length; i++)
            {
                if (party[i].name != null && party[i].name.Trim().Length > 0
                    && text.Contains(party[i].name.Trim())) { pick = i; break; }
            }
            nergalBitten = true; nergalBusy = true;
            StartCoroutine(NergalBite(pick));
            return true;
        }

        /// <summary>
        /// A real-time tween. It calls frame with progress from 0 to 1 each frame and always
        /// finishes with frame(1), so every step ends on its final pose even when skipped or when
        /// dur is zero.
        /// </summary>
        private IEnumerator NergalFor(float dur, Action<float> frame)
        {
            if (nergalSkip) { frame(1f); yield break; }
            for (float a = 0f; a < dur; a += Time.unscaledDeltaTime)
            {
                if (CineSkipKey()) { nergalSkip = true; frame(1f); yield break; }
                frame(Mathf.Clamp01(a / dur));
                yield return null;
            }
            frame(1f);
        }

        private void NergalBlood()
        {
            if (hallRoot == null) return;
            GameObject mg = new GameObject("Blood");
            mg.transform.SetParent(hallRoot.transform, false);
            mg.transform.localPosition = nergalMouth + new Vector3(0f, -0.4f, -0.3f);
            ParticleSystem ps = mg.AddComponent<ParticleSystem>();
            // A freshly added particle system starts playing, and its duration can't be set while
            // it plays, so it is stopped before being configured.
            ps.Stop();
            ParticleSystem.MainModule main = ps.main;
            main.loop = false;
            main.duration = 0.6f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.9f, 1.8f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(2f, 7.5f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.07f, 0.24f);
            main.gravityModifier = 1.5f;
            // World simulation keeps the droplets where they were emitted instead of moving with
            // the emitter.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 300;
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.5f, 0.02f, 0.02f, 1f), new Color(0.95f, 0.05f, 0.05f, 1f));
            ParticleSystem.EmissionModule em = ps.emission;
            em.rateOverTime = 0f;
            // A single 110-particle burst; with a 0.6-second duration and at most 1.8 seconds of
            // lifetime, the 5-second destroy comes after the last drop.
            em.SetBursts(new[] { new ParticleSystem.Burst(0f, 110) });
            // This local sh is the shape module; it is not the sh field that NergalScriptGate
            // reads.
            ParticleSystem.ShapeModule sh = ps.shape;
            sh.shapeType = ParticleSystemShapeType.Cone;
            sh.angle = 50f;
            sh.radius = 0.25f;
            sh.rotation = new Vector3(40f, 180f, 0f);
            mg.GetComponent<ParticleSystemRenderer>().material = PitSprite(PitGlowTex(), Color.white, 3000);
            ps.Play();
            UnityEngine.Object.Destroy(mg, 5f);
            Material mat = PitSprite(PitGlowTex(), new Color(0.45f, 0.02f, 0.02f, 0.9f), 2650);
            // The fixed seed gives the same nine floor stains every time.
            System.Random rng = new System.Random(7);
            for (int i = 0; i < 9; i++)
            {
                float size = 0.6f + (float)rng.NextDouble() * 1.4f;
                // Each flat quad lies 0.002 above the previous one so overlapping stains don't
                // fight for depth. They scatter within ±2.1 in x and 17.4 to 22.4 in z, and are
                // 0.6 to 2.0 units across.
                HallQuad(hallRoot.transform,
                         new Vector3(((float)rng.NextDouble() - 0.5f) * 4.2f,
                                     0.035f + i * 0.002f,
                                     17.4f + (float)rng.NextDouble() * 5.0f),
                         new Vector3(90f, (float)rng.NextDouble() * 360f, 0f),
                         new Vector2(size, size), mat);
            }
            Sfx.Play("splat", 0.9f, 0.8f);
        }

        private System.Collections.IEnumerator NergalBite(int hi)
        {
            nergalSkip = false;
            if (!hallHold) { hallHold = true; StartCoroutine(HallHoldLoop()); }
            cineFov = 52f;
            // hi % 6 picks the model, so any party index maps onto this roster.
            string[] roster = { "WK_Heavy_Infantry_A_blue", "WK_Light_Infantry_B_blue", "WK_Mage_A_blue",
                                "WK_Priest_B_white", "WK_Light_Infantry_A_blue", "WK_Spearman_A_blue" };
            Vector3 spot = new Vector3(0f, 0f, 17.2f), start = new Vector3(0f, 0f, 4.8f);
            GameObject vol = HallActor(hallRoot.transform, "Volunteer", roster[hi % roster.Length],
                start, 0f, 1.85f);
            nergalVol = vol;
            Transform vt = vol != null ? vol.transform : null;
            FoeModel vfm = null; hallModels.TryGetValue("Volunteer", out vfm);
            if (vfm != null) vfm.SetWalking(true);
            // The volunteer walks from z 4.8 to 17.2 over 4.2 seconds while the hold camera tracks
            // from the left.
            yield return NergalFor(4.2f, delegate (float t)
            {
                float e = Mathf.SmoothStep(0f, 1f, t);
                if (vt != null) vt.localPosition = Vector3.Lerp(start, spot, e);
                hallHoldPos = Vector3.Lerp(new Vector3(-3.4f, 2.5f, 3f), new Vector3(-3.2f, 2.3f, 11f), e);
                hallHoldLook = Vector3.Lerp(new Vector3(0f, 1.6f, 9f), new Vector3(0f, 2.6f, 21f), e);
            });
            if (vfm != null) vfm.SetWalking(false);
            if (nergalFm != null) nergalFm.Attack();
            Sfx.Play("mroar", 0.9f, 0.55f);
            cineShake = 0.03f;
            yield return NergalFor(1.5f, delegate (float t)
            {
                hallHoldPos = Vector3.Lerp(new Vector3(-3.2f, 2.3f, 11f), new Vector3(2.4f, 2.4f, 13.5f), t);
                hallHoldLook = Vector3.Lerp(new Vector3(0f, 2.6f, 21f), new Vector3(0f, 2.8f, 22f), t);
            });
            if (nergalFm != null) nergalFm.Attack();
            Sfx.Play("mroar", 1f, 0.7f);
            Sfx.Play("whoosh", 0.7f, 0.6f);
            // The volunteer arcs into the mouth along a sine hop that peaks 0.7 above the path at
            // the midpoint. It shrinks to half size, pitches back 25 degrees and wobbles up to 12
            // degrees of roll.
            yield return NergalFor(1.5f, delegate (float t)
            {
                float e = Mathf.SmoothStep(0f, 1f, t);
                if (vt != null)
                {
                    vt.localPosition = Vector3.Lerp(spot, nergalMouth + new Vector3(0f, -0.5f, 0.1f), e)
                        + Vector3.up * Mathf.Sin(e * Mathf.PI) * 0.7f;
                    vt.localScale = Vector3.one * Mathf.Lerp(1f, 0.5f, e);
                    vt.localRotation = Quaternion.Euler(Mathf.Lerp(0f, -25f, e), 0f, Mathf.Sin(t * 30f) * 12f * e);
                }
                // The dragon lunges 1.1 units toward -z, the way it faces, and reaches full reach
                // at t of about 0.83.
                if (nergalDragon != null)
                    nergalDragon.transform.localPosition = nergalDragonBase
                        + new Vector3(0f, 0f, (-1.1f) * Mathf.Sin(Mathf.Clamp01(t * 1.2f) * Mathf.PI * 0.5f));
                hallHoldPos = Vector3.Lerp(new Vector3(2.4f, 2.4f, 13.5f), new Vector3(1.8f, 3f, 16.5f), t);
                hallHoldLook = Vector3.Lerp(new Vector3(0f, 2.8f, 22f), nergalMouth, t);
            });
            Sfx.Play("chop", 1f, 0.6f);
            Sfx.Play("splat", 0.8f, 0.7f);
            // Hiding the volunteer is the moment of the bite; the crowd is fired up to cheer 1.6
            // here.
            if (vol != null) vol.SetActive(false);
            cineShake = 0.05f;
            nergalCheer = 1.6f; nergalCheerOn = true;
            NergalBlood();
            Sfx.Play("deathbig", 0.7f, 0.55f);
            yield return NergalFor(2.4f, delegate (float t)
            {
                if (nergalDragon != null)
                {
                    // Widens x and z by up to 12% over one and a half cycles, fading to nothing by
                    // the end while the lunge eases back.
                    float sw = 1f + 0.12f * Mathf.Sin(t * Mathf.PI * 3f) * (1f - t);
                    nergalDragon.transform.localScale = new Vector3(nergalDragonScale.x * sw, nergalDragonScale.y, nergalDragonScale.z * sw);
                    nergalDragon.transform.localPosition = nergalDragonBase + new Vector3(0f, 0f, Mathf.Lerp(-1.1f, 0f, t));
                }
                hallHoldPos = Vector3.Lerp(new Vector3(1.8f, 3f, 16.5f), new Vector3(-6f, 2.4f, 12f), t);
                hallHoldLook = Vector3.Lerp(nergalMouth, new Vector3(-9f, 1.8f, 9f), t);
                // After 30% progress, a grunt has about a 6% chance on each frame.
                if (t > 0.3f && UnityEngine.Random.value < 0.06f)
                    Sfx.Play("hgrunt", 0.5f, UnityEngine.Random.Range(0.8f, 1.3f));
            });
            cineShake = 0f;
            nergalFlash.intensity = 8f;
            Sfx.Play("chop", 0.8f, 2f);
            Sfx.Play("levelup", 0.6f, 1.2f);
            // The volunteer pops back at the spot facing the hall entrance. Its scale overshoots
            // to 1.2 at 60% of 0.7 seconds and then settles to 1; this loop doesn't use NergalFor,
            // so the skip key doesn't shorten it.
            if (vol != null)
            {
                vol.SetActive(true);
                vt.localPosition = spot;
                vt.localRotation = Quaternion.Euler(0f, 180f, 0f);
                for (float a = 0f; a < 0.7f; a += Time.unscaledDeltaTime)
                {
                    float t = a / 0.7f;
                    vt.localScale = Vector3.one * (t < 0.6f ? Mathf.Lerp(0.05f, 1.2f, t / 0.6f) : Mathf.Lerp(1.2f, 1f, (t - 0.6f) / 0.4f));
                    hallHoldPos = Vector3.Lerp(new Vector3(-6f, 2.4f, 12f), new Vector3(-2.2f, 2.4f, 12.5f), t);
                    hallHoldLook = Vector3.Lerp(new Vector3(-9f, 1.8f, 9f), vt.localPosition + Vector3.up * 1.2f, t);
                    yield return null;
                }
                vt.localScale = Vector3.one;
            }
            nergalCheer = 1.2f;
            yield return NergalFor(1.3f, delegate (float t)
            {
                hallHoldLook = (vt != null ? vt.localPosition : spot) + Vector3.up * 1.3f;
            });
            if (vol != null)
            {
                if (vfm != null) vfm.SetWalking(true);
                // Walks the volunteer out to z 5 over 3.2 seconds, then hides it.
                yield return NergalFor(3.2f, delegate (float t)
                {
                    vt.localPosition = Vector3.Lerp(spot, new Vector3(0f, 0f, 5f), t);
                    vt.localRotation = Quaternion.Euler(0f, 180f, 0f);
                    hallHoldLook = Vector3.Lerp(vt.localPosition + Vector3.up * 1.3f, new Vector3(0f, 3f, 22f), t);
                });
                vol.SetActive(false);
            }
            // Returns the hold camera to the standard throne view used after establishing and
            // after a fight.
            hallHoldPos = new Vector3(0f, 2.7f, 11f);
            hallHoldLook = new Vector3(0f, 4.4f, 25.5f);
            cineFov = 58f;
            yield return NergalFor(0.8f, delegate (float t) { });
            // Clearing this lets NergalScriptGate return false again and release its hold.
            nergalBusy = false;
        }
    }
}
