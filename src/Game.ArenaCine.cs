/*
 * Drives the arena's cutscene layer and tears it down again. ArenaCleanup resets every arena, hall
 * and pit flag, restores the swapped-out actors, destroys the spawned roots and puts the far clip
 * plane and time scale back; LeaveArena runs it and then returns the camera, dungeon, torch and
 * atmosphere to their saved state. During a cutscene, coroutines such as CineFor call CineCamStep
 * each frame to glide the camera and move the letterbox and strobe, and CineHover bobs the framed
 * body. DrawArenaCine paints the state that CineShowLine and these steps leave behind. All timing
 * uses unscaled time, so the scene runs at any Time.timeScale.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace DragonWars
{
    public partial class Game : MonoBehaviour
    {
        /// <summary>
        /// Letterbox amount from 0 to 1; CineCamStep moves it toward 1, or toward 0 once cineEnding
        /// is set, and DrawArenaCine turns it into a bar height of up to 64 units.
        /// </summary>
        float arenaBars;
        /// <summary>
        /// The body the camera frames and CineHover moves; its localPosition is in the same
        /// pit-relative space as cineCamPos.
        /// </summary>
        Transform cineBody;
        /// <summary>
        /// Vignette texture shared by every instance, built once by CineVig and then reused.
        /// </summary>
        static Texture2D cineVigTex;
        /// <summary>
        /// Zeroed by ArenaCleanup, so each arena visit starts from zero.
        /// </summary>
        int riseCount;

        // Restore the 3D scene — the party is returned to exactly where it stood.
        void LeaveArena()
        {
            // Without an active arena this returns at once, so a second call cannot apply the
            // saved position again.
            if (!arenaOn)
            {
                return;
            }
            DismissSummons();
            // Cleanup also sets the far clip plane back to 80 and the time scale back to 1 before
            // the camera is restored.
            ArenaCleanup();
            targetPos = arenaSavedTarget;
            // Setting both the target yaw and the current yaw leaves nothing to ease from the
            // arena's heading.
            targetYaw = yaw = arenaSavedYaw;
            dir = arenaSavedDir;
            // The camera is placed directly on the saved target rather than glided there.
            cam.transform.position = targetPos;
            cam.transform.rotation = Quaternion.Euler(0, yaw, 0);
            if (dungeon != null)
            {
                dungeon.SetActive(true);
            }
            if (torch != null)
            {
                torch.enabled = true;
            }
            if (map != null)
            {
                DungeonBuilder.Atmosphere(map.id, cam, torch);
            }
            fade = 1;
        }

        /// <summary>
        /// Null checks on each root let this run even when the hall or pit was never spawned; the
        /// lists are cleared after their roots are destroyed.
        /// </summary>
        void ArenaCleanup()
        {
            DismissSummons();
            arenaOn = false;
            pitStorm = false;
            pitStorm01 = 0;
            armyFirstWalked = false;
            arenaEntranceDone = false;
            Bestiary.NamtarTint = Color.white;
            Bestiary.NamtarEvil = 0;
            arenaRiseSkip = false;
            riseCount = 0;
            arenaCine = false;
            arenaEntering = false;
            cineHush = false;
            cineDim = 1;
            pitFurnace = null;
            hallOn = false;
            hallCine = false;
            hallHold = false;
            hallKind = 0;
            cellSceneBusy = false; ridgeDuels.Clear(); cellMode = 0;
            cineDark = 0;
            hallThreatDone = false;
            hallRushPending = false;
            NergalRestore();
            QueenRestore();
            GemRestore();
            hallDoorL = hallDoorR = null;
            if (hallRoot != null)
            {
                Destroy(hallRoot);
            }
            hallCast.Clear();
            hallModels.Clear();
            PitAudioStop();
            if (pitRoot != null)
            {
                Destroy(pitRoot);
            }
            if (pitSkyRoot != null)
            {
                Destroy(pitSkyRoot);
            }
            arenaQueen = null;
            arenaQueenFm = null;
            pitFlames.Clear();
            pitFlameRate.Clear();
            pitBraziers.Clear();
            pitAssetFx.Clear();
            pitGlow = null;
            if (cam != null)
            {
                cam.farClipPlane = 80;
            }
            // Resets any slowdown set during the scene; the cine code itself reads unscaled time,
            // so it is not affected.
            Time.timeScale = 1f;
        }

        // ---- Cinematic billboard: letterbox, captions, slow camera glides ----

        // Space / Enter / click — every captioned beat of the cutscene yields to this.
        bool CineSkipKey()
        {
            // GetKeyDown and GetMouseButtonDown are true only on the frame of the press, so
            // holding a key skips once.
            return Input.GetKeyDown(KeyCode.Space) || Input.GetKeyDown(KeyCode.Return)
                || Input.GetKeyDown(KeyCode.KeypadEnter) || Input.GetMouseButtonDown(0);
        }

        // Shows a caption line under the NAMTAR name plate.
        void CineShowLine(string text, float jitter, Color c)
        {
            cineName = "NAMTAR";
            cineText = text;
            // Stamping the start time restarts the typewriter in DrawArenaCine from the first
            // character.
            cineStart = Time.unscaledTime;
            cineJitter = jitter;
            cineTextColor = c;
        }

        // Smoothstep ease for glides and fades.
        static float Ease(float t) => t * t * (3f - 2f * t);

        // Per utama kamera ke titik bidik tiap frame: posisi lerp ke cineCamPos, dengan gempa
        // dan pandangan yang ditentukan adegan. Juga menggerakkan bilah letter dan kedipan.
        void CineCamStep(float dt)
        {
            // Works relative to pitOrigin and adds it back when placing the camera. A clamped
            // factor of dt*2.2 closes about 3.7% of the gap per frame at 60 fps, and a long frame
            // snaps the camera straight to the target.
            Vector3 p = Vector3.Lerp(cam.transform.position - pitOrigin, cineCamPos, Mathf.Clamp01(dt * 2.2f));
            // Shake decays linearly at 0.7 per second, so a shake of 0.35 dies out in half a
            // second.
            if (cineShake > 0.001f) { p += Random.insideUnitSphere * cineShake; cineShake = Mathf.MoveTowards(cineShake, 0, dt * 0.7f); }
            // The look target is chosen in order: the override point, then the body a quarter of
            // its height above its base, then cineCamLook.
            Vector3 look = (cineLookOverride ? cineLookAt : (cineBody != null ? cineBody.localPosition + Vector3.up * (cineBodyH * 0.25f) : cineCamLook)) - p;
            // Keeps LookRotation from getting a near-zero vector when the camera sits on its
            // target.
            if (look.sqrMagnitude < 0.01f) { look = Vector3.forward; }
            Quaternion rot = Quaternion.LookRotation(look) * Quaternion.Euler(0, 0, cineRoll);
            // The first step seeds rotation and field of view from the live camera, so the slerp
            // starts where the camera is.
            if (!cineRotInit) { cineRot = cam.transform.rotation; cineFovNow = cam.fieldOfView; cineRotInit = true; }
            cineRot = Quaternion.Slerp(cineRot, rot, Mathf.Clamp01(dt * 3.0f));
            cineFovNow = Mathf.Lerp(cineFovNow, cineFov, Mathf.Clamp01(dt * 4.0f));
            cam.transform.position = pitOrigin + p;
            cam.transform.rotation = cineRot;
            cam.fieldOfView = cineFovNow;
            // A full travel of the bars takes about 0.71 s.
            arenaBars = Mathf.MoveTowards(arenaBars, cineEnding ? 0 : 1, dt * 1.4f);
            // A strobe of 1 fades out in 0.25 s.
            cineStrobe = Mathf.MoveTowards(cineStrobe, 0, dt * 4f);
        }

        // Hover — sine bob up and down around the hover base, body turned
        // a little toward the camera each frame.
        void CineHover()
        {
            if (cineBody == null) return;
            // The position is overwritten from cineHoverBase each call, not added to, so the bob
            // cannot drift; it has an amplitude of 0.3 and a period of about 4.8 s.
            cineBody.localPosition = cineHoverBase + Vector3.up * (Mathf.Sin(Time.unscaledTime * 1.3f) * 0.3f);
            // Flattening y lets the body turn only about the vertical axis.
            Vector3 to = cam.transform.position - pitOrigin - cineBody.localPosition; to.y = 0;
            if (to.sqrMagnitude > 0.01f)
                cineBody.localRotation = Quaternion.Slerp(cineBody.localRotation, Quaternion.LookRotation(to), Time.unscaledDeltaTime * 2.5f);
        }

        // Runs the camera for a beat while the hover keeps going; skips on Space.
        System.Collections.IEnumerator CineFor(float dur, System.Action<float> frame = null)
        {
            // Time advances after the yield, so the callback first gets 0. A skip sets arenaSkip
            // and ends the coroutine early, and callers must check that flag to stop the beats
            // that follow.
            float t = 0;
            while (t < dur)
            {
                if (CineSkipKey()) { arenaSkip = true; yield break; }
                if (frame != null) frame(Mathf.Clamp01(t / dur));
                CineCamStep(Time.unscaledDeltaTime);
                if (cineHovering) CineHover();
                yield return null; t += Time.unscaledDeltaTime;
            }
        }

        /// <summary>
        /// An 88-character line gets 2 s of typing plus 2.1 s of hold, 4.1 s in all.
        /// </summary>
        float CineLineTime(string text) => text.Length / 44f + 2.1f;   // 44 chars/s typewrite + hold

        // Purple lightning from the given top point down to a random spot on the pit floor.
        System.Collections.IEnumerator CineBolt(Vector3 top)
        {
            // Picks a random polar point 8 to 80 units from the pit centre. Inside a radius of 36
            // the tip sits at height 0; beyond that it takes the terrain height, never below 0.
            float ang = Random.value * Mathf.PI * 2f;
            float rad = Random.Range(8f, 80f);
            Vector3 tip = pitOrigin + new Vector3(Mathf.Sin(ang) * rad,
                rad < 36f ? 0f : Mathf.Max(0f, PitTerrain(Mathf.Sin(ang) * rad, Mathf.Cos(ang) * rad)), Mathf.Cos(ang) * rad);
            var pts = new List<Vector3>();
            // The sideways jitter follows a sine of the path, zero at both ends and up to 9 at the
            // middle, so the bolt stays pinned to top and tip; vertical jitter is scaled by 0.3.
            int segs = 14;
            for (int k = 0; k < segs; k++)
            {
                float f = k / (segs - 1f);
                Vector3 a = Vector3.Lerp(top, tip, f);
                float w = Mathf.Sin(f * Mathf.PI) * 9f;
                pts.Add(a + new Vector3(Random.Range(-w, w), Random.Range(-w, w) * 0.3f, Random.Range(-w, w)));
            }
            Color bolt = new Color(0.85f, 0.6f, 1f, 1f);
            // Both lines share the same points: a thin core 1.6 wide, and a glow 7 wide at 0.22
            // alpha.
            var lr = PitBoltLine(pts, 1.6f, bolt, 3210);
            var glow = PitBoltLine(pts, 7f, new Color(bolt.r, bolt.g, bolt.b, 0.22f), 3200);
            // The bolt holds for about 0.2 s of unscaled time before both lines are destroyed.
            for (float t = 0; t < 0.2f; t += Time.unscaledDeltaTime) { yield return null; }
            Destroy(lr.gameObject); Destroy(glow.gameObject);
        }

        static Texture2D CineVig()
        {
            // The texture is cached before it is filled.
            if (cineVigTex != null) return cineVigTex;
            var t = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp; t.filterMode = FilterMode.Bilinear;
            cineVigTex = t;
            for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++)
            {
                // Alpha is 0 within 0.35 of the half-width and rises to 1 at 1.15. The centre
                // stays clear, an edge midpoint (d=1) gets about 0.91, and the corners are fully
                // tinted.
                float d = Vector2.Distance(new Vector2(x, y), new Vector2(32, 32)) / 32f;
                float a = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.35f, 1.15f, d));
                t.SetPixel(x, y, new Color(0.22f, 0f, 0.04f, a));
            }
            t.Apply(); return t;
        }

        // The billboard's immediate-mode layer: captions, letter bars, the dark curtain,
        // and the strobe / vignette.
        void DrawArenaCine()
        {
            // Layers are painted in order: curtain, vignette, strobe, bars, caption, hint, then
            // the finale, each over the last. The oversized rects overrun a 720-unit-high layout
            // on every side.
            if (cineDark > 0.001f)
            {
                GUI.color = new Color(0, 0, 0.01f, Mathf.Clamp01(cineDark));
                GUI.DrawTexture(new Rect(-3000, -10, 7300, 740), white);
                GUI.color = Color.white;
            }
            if (cineVignette > 0.001f)
            {
                GUI.color = new Color(1, 1, 1, cineVignette);
                GUI.DrawTexture(new Rect(-400, -10, 2080, 740), CineVig());
                GUI.color = Color.white;
            }
            if (cineStrobe > 0.001f)
            {
                GUI.color = new Color(1, 1, 1, Mathf.Clamp01(cineStrobe) * 0.85f);
                GUI.DrawTexture(new Rect(-3000, -10, 7300, 740), white);
                GUI.color = Color.white;
            }
            if (arenaBars > 0.001f)
            {
                GUI.color = Color.black;
                // At arenaBars 0.5, smoothstep gives 0.5, so each bar is 32 units high.
                float bh = 64f * Mathf.SmoothStep(0, 1, arenaBars);
                GUI.DrawTexture(new Rect(-3000, -10, 7300, bh + 10), white);
                GUI.DrawTexture(new Rect(-3000, 720 - bh, 7300, bh + 10), white);
                GUI.color = Color.white;
            }
            if (cineText != null)
            {
                float age = Time.unscaledTime - cineStart;
                // Reveals 44 characters per second, matching CineLineTime; after 0.5 s, 22
                // characters show.
                int shown = Mathf.Min(cineText.Length, (int)(age * 44f));
                // Jitter is drawn afresh on every GUI call. The panel moves at 0.4 of the text's
                // offset, and the two border lines stay still.
                float jx = cineJitter > 0 ? Random.Range(-cineJitter, cineJitter) : 0;
                float jy = cineJitter > 0 ? Random.Range(-cineJitter, cineJitter) : 0;
                GUI.color = new Color(0.04f, 0f, 0.03f, 0.84f);
                GUI.DrawTexture(new Rect(170 + jx * 0.4f, 506 + jy * 0.4f, 940, 124), white);
                GUI.color = new Color(0.85f, 0.2f, 0.35f);
                GUI.DrawTexture(new Rect(170, 506, 940, 2), white);
                GUI.DrawTexture(new Rect(170, 628, 940, 2), white);
                GUI.color = Color.white;
                // The speaker's name typesets in light red
                var nameStyle = new GUIStyle(title) { fontSize = 22, alignment = TextAnchor.UpperLeft };
                nameStyle.normal.textColor = new Color(1f, 0.4f, 0.5f);
                GUI.Label(new Rect(196 + jx, 512 + jy, 880, 30), cineName, nameStyle);
                // Both styles are rebuilt on every GUI call.
                var st = new GUIStyle(body) { fontSize = 23, wordWrap = true, fontStyle = FontStyle.Bold };
                st.normal.textColor = cineTextColor;
                GUI.Label(new Rect(196 + jx, 546 + jy, 890, 84), cineText.Substring(0, shown), st);
            }
            var hs = new GUIStyle(small) { alignment = TextAnchor.MiddleRight, fontSize = 15 };
            hs.normal.textColor = new Color(0.8f, 0.78f, 0.78f);
            // The skip hint is drawn whenever this method runs, whether or not a caption is
            // showing.
            GUI.Label(new Rect(800, 690, 460, 24), "Space: skip", hs);
            // The finale is drawn last, so it covers everything above.
            DrawFinale();
        }
    }
}
