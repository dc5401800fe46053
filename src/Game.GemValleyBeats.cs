/*
 * Plays a scripted valley cutscene one frame at a time. GemTick runs in unscaled time and picks a
 * beat from 1 to 6, forced to 6 during the epilogue. When the beat changes it restarts that beat's
 * clock and its step and shot counters. It then moves the soldiers, the queen, Namtar, the beams,
 * the portal, the lights and the camera targets from the time elapsed within the beat, and the
 * step counters make one-off actions fire only once. PlaceBeam stretches a beam between two
 * points, GemRestore clears the cutscene's references and flags, and HallFloorTex builds a tiled
 * floor texture in code.
 */
using UnityEngine;

namespace DragonWars
{
    public partial class Game
    {
        /// <summary>
        /// Camera shake amount that the beats set each frame; GemRestore sets it back to zero.
        /// </summary>
        float cineShake;
        AnimationClip gcAngry;
        AnimationClip gcFly;
        GameObject gemBeam;
        GameObject gemBeamOuter;
        /// <summary>
        /// Unscaled time at which the current beat began; each beat's age is measured from here.
        /// </summary>
        float gemBeatT0;
        float gemBurn;
        float gemCloseT0;
        /// <summary>
        /// When true, the beat is forced to 6 whatever GemBeatNow returns.
        /// </summary>
        bool gemEpilogue;
        /// <summary>
        /// Set by beat 6 once its closing fade has run; the next tick consumes it instead of
        /// animating.
        /// </summary>
        bool gemFinish;
        /// <summary>
        /// Height of the queen's pivot above her lowest vertex, less 0.15, measured once so her
        /// landing point puts her feet on the ground.
        /// </summary>
        float gemGroundLift;
        Vector3 gemLandStart;
        Vector3 gemLegStart;
        /// <summary>
        /// Counts ticks until the queen is measured; the measurement happens on the third tick.
        /// </summary>
        int gemMeasure;
        bool gemMounted;
        GameObject gemNamtar;
        ParticleSystem gemNamtarFire;
        FoeModel gemNamtarFm;
        /// <summary>
        /// Next time a burst may fire; beat 2 spaces fire bursts 0.1 s apart and beat 3 spaces
        /// explosions 0.35 s apart.
        /// </summary>
        float gemNextBurst;
        float gemNextFlash;
        GameObject gemPortal;
        /// <summary>
        /// gemQueenPitch, gemQueenPos and gemQueenYaw form the queen's pose, which GemSetQueen
        /// applies at the end of each tick.
        /// </summary>
        float gemQueenPitch;
        Vector3 gemQueenPos;
        float gemQueenYaw;
        float gemRetortT0;
        /// <summary>
        /// Zero means the rout has not begun; beats 2 to 4 set it, and from then on the standing
        /// soldiers start running.
        /// </summary>
        float gemRoutT0;
        /// <summary>
        /// Last camera shot chosen in beat 3; it starts at 0 so the first shot is taken without a
        /// cut.
        /// </summary>
        int gemShot;
        /// <summary>
        /// Progress within the current beat; each threshold fires its one-off action once and moves
        /// the counter up.
        /// </summary>
        int gemStep;

        // ===== Valley cutscene =====
        void GemTick()
        {
            // measured in unscaled time
            float dt = Time.unscaledDeltaTime, at = Time.unscaledTime;
            // The finish frame does only the wrap-up and returns; the flag is cleared first so the
            // wrap-up cannot repeat.
            if (gemFinish)
            {
                gemFinish = false;
                if (scriptFinishing) FinishScript();
                // The player is repositioned and the text shown only when standing on tile 23,29
                // of the final battle map while exploring.
                if (map != null && map.id == FinalBattleMapId && gx == 23 && gy == 29 && state == State.Explore)
                {
                    Pose(23, 28, 2);
                    Say("The plain lies empty and smoking, and where Namtar burned there is only a scorched ring: the husk is gone, drawn up into the dark. Is he dead? Ahead, to the south, the portal still burns. Go through it and be sure.");
                }
                return;
            }
            // The beat never goes backwards: if GemBeatNow reports 2 while gemBeat is already 3,
            // the cutscene stays on 3.
            int beat = gemEpilogue ? 6 : Mathf.Max(GemBeatNow(), gemBeat);
            if (beat != gemBeat) { gemBeat = beat; gemBeatT0 = at; gemStep = 0; gemShot = 0; }
            float age = at - gemBeatT0;
            Transform root = hallRoot != null ? hallRoot.transform : null;
            // Without the hall root nothing is animated, and fadeOut keeps whatever value it had.
            if (root == null) return;
            // The fade is cleared every frame, so a beat darkens the screen only on the frames
            // where it sets fadeOut.
            fadeOut = 0f;
            if (gemMeasure < 3 && gemQueen != null)
            {
                // she is measured a few frames in, then hidden until her entrance
                if (++gemMeasure < 3) return;
                GemFindHead();
                // Example: with a pivot at y 10 and a lowest vertex at 8, the lift is 10 - 8 -
                // 0.15 = 1.85.
                gemGroundLift = gemQueen.transform.position.y - FoeActor.LowestVertexY(gemQueen, gemQueen.transform.position.y) - 0.15f;
                GemAnim(gcFly, true);
                gemQueen.SetActive(false);
                gemBeatT0 = at;
                age = 0f;
            }
            if (at > gemNextFlash)
            {
                // Flashes come at random gaps of 1.4 to 4 s, and from beat 3 on they are dimmer.
                gemNextFlash = at + Random.Range(1.4f, 4f);
                gemLightning.intensity = beat >= 3 ? 1.2f : 2.6f;
                Sfx.Play("whoosh", 0.35f, 0.4f);
            }
            // The flash decays at 14 per second, so a 2.6 flash has died out after about 0.19 s.
            gemLightning.intensity = Mathf.MoveTowards(gemLightning.intensity, 0f, dt * 14f);
            // the rout: once it has started the army runs
            float run = gemRoutT0 > 0f ? at - gemRoutT0 : -1f;
            foreach (GemSoldier s in gemArmy)
            {
                if (s.t == null || !s.t.gameObject.activeSelf) continue;
                // From beat 3 on, soldiers that never flew are hidden. Fallen soldiers are hidden
                // too when GemAtCamera accepts their position, which is passed along with whether
                // they lack a model.
                if (beat >= 3 && (!s.flying || (s.down && GemAtCamera(s.t.localPosition, s.fm == null))))
                {
                    s.t.gameObject.SetActive(false);
                    continue;
                }
                if (s.down)
                {
                    // settle counts down from 40 once a soldier lands, and the soldier is reseated
                    // at 37, 25 and 0, three times in all. Only soldiers with a model are
                    // reseated.
                    if (s.settle > 0 && s.fm != null && --s.settle is 37 or 25 or 0)
                    {
                        // seat them on the ground by the mesh bounds
                        float low = FoeActor.LowestVertexY(s.t.gameObject, s.t.position.y, true);
                        // The target is 0.02 above the root, so the lowest vertex rests just above
                        // the floor.
                        float want = root.position.y + 0.02f;
                        float drop = want - low;
                        s.t.position += Vector3.up * drop;
                        // If the last reseat still had to move the soldier more than 0.05, the gap
                        // is logged.
                        if (s.settle == 0 && Mathf.Abs(drop) > 0.05f) Debug.Log("GEM-SETTLE late " + s.t.name + " lift " + drop.ToString("0.00"));
                    }
                }
                else if (s.flying)
                {
                    // Flung soldiers fall under a gravity of 26 units/s².
                    s.vel += Vector3.down * 26f * dt;
                    Vector3 p = s.t.localPosition + s.vel * dt;
                    // A soldier lands only when it is below 0.5 and still falling, so one that has
                    // just been launched upward is not caught.
                    if (p.y < 0.5f && s.vel.y < 0f)
                    {
                        s.down = true;
                        s.settle = 40;
                        float ang = Random.Range(0f, 360f);
                        if (s.fm != null)
                        {
                            if (s.fm.HasDeathClip)
                            {
                                // play the real fallen pose
                                s.t.localRotation = Quaternion.Euler(0f, ang, 0f);
                                p.y = 0f;
                                s.fm.Die();
                                // The death clip is jumped to 98% of its length, so the fallen
                                // pose appears at once.
                                s.fm.Seek(s.fm.DeathLength * 0.98f);
                            }
                            else
                            {
                                // Without a death clip the model is tipped nearly flat and its
                                // animation is switched off, so it stays down.
                                s.t.localRotation = Quaternion.Euler(-88f, ang, 0f);
                                p.y = 0.3f;
                                s.fm.enabled = false;
                            }
                        }
                        else
                        {
                            // A soldier without a model is laid flat and raised 0.28 above the
                            // ground.
                            s.t.localRotation = Quaternion.Euler(90f, ang, 0f);
                            p.y = 0.28f;
                        }
                        s.t.localPosition = p;
                    }
                    else
                    {
                        s.t.localPosition = p;
                        // Airborne soldiers tumble at their spin rate on x and half that rate on
                        // z.
                        s.t.Rotate(s.spin * dt, 0f, s.spin * 0.5f * dt);
                    }
                }
                else if (run >= 0f)
                {
                    if (!s.running)
                    {
                        // Each soldier waits out its own delay after the rout begins, so the army
                        // breaks up in a staggered way.
                        if (run < s.delay) continue;
                        s.running = true;
                        // Soldiers run away from the centre along x on their own side, with a z
                        // drift between -0.6 and 0.2 before normalizing, at 10 to 15 units/s.
                        Vector3 dir = new Vector3(s.t.localPosition.x >= 0f ? 1f : -1f, 0f, Random.Range(-0.6f, 0.2f)).normalized;
                        s.vel = dir * Random.Range(10f, 15f);
                        s.t.localRotation = Quaternion.LookRotation(dir);
                        if (s.fm != null) s.fm.SetWalking(true);
                    }
                    s.t.localPosition += s.vel * dt;
                }
            }
            // ground is the landing point raised by the measured lift, and namtarHead is the
            // beam's target, one unit above Namtar's point.
            Vector3 ground = GemLandAt + Vector3.up * gemGroundLift, namtarHead = GemNamtarAt + new Vector3(0f, 1f, 0f);
            // Mouth fire emission for this frame; it stays zero unless beat 2's strafing run sets
            // it, and it is applied after the switch.
            float fire = 0f;
            switch (beat)
            {
                case 1: // the portal opens and she sweeps in over the valley
                    // The portal opens 0.8 s into the beat, unless the mounted view has already
                    // started.
                    if (gemPortal != null && !gemPortal.activeSelf && age > 0.8f && !gemMounted)
                    {
                        gemPortal.SetActive(true);
                        gemLightning.intensity = 9f;
                        Sfx.Play("mroar", 0.6f, 0.3f);
                    }
                    if (gemQueen != null && age > 2.2f && !gemQueen.activeSelf)
                    {
                        gemQueen.SetActive(true);
                        GemAnim(gcFly, true);
                        gemQueenPos = new Vector3(0f, 150f, 60f);
                        gemQueenYaw = 180f;
                        gemQueenPitch = 35f;
                        Sfx.Play("mroar", 1f, 0.3f);
                        Sfx.Play("mgrowl", 1f, 0.4f);
                        Sfx.Play("deathbig", 0.6f, 0.5f);
                    }
                    if (age < 8.2f)
                    {
                        if (age > 2.2f)
                        {
                            // Over 5 s from age 2.2 she glides from (0,150,60) down to (0,17,-30).
                            // After 7.2 s an extra climb of 5/s and a backward pull of 34/s are
                            // added.
                            float t = Ease(Mathf.Clamp01((age - 2.2f) / 5f));
                            GemFly(Vector3.Lerp(new Vector3(0f, 150f, 60f), new Vector3(0f, 17f, -30f), t) + (age > 7.2f ? new Vector3(0f, (age - 7.2f) * 5f, -(age - 7.2f) * 34f) : Vector3.zero), dt, 38f);
                        }
                        // The camera stays on the ground and looks at the queen, with light shake
                        // just before the cut.
                        hallHoldPos = new Vector3(0f, 2.2f, -40f); hallHoldLook = gemQueenPos + Vector3.up * 2f; cineFov = 68f; cineShake = age > 6.8f ? 0.05f : 0f;
                    }
                    else
                    {
                        if (!gemMounted)
                        {
                            // At 8.2 s the scene jumps once to a view from behind her back as she
                            // flies, the portal closes, and the camera cuts.
                            gemMounted = true; gemQueenPos = new Vector3(0f, 78f, -70f); gemQueenYaw = 0f; gemQueenPitch = 0f;
                            if (gemPortal != null) gemPortal.SetActive(false);
                            GemCut(gemQueenPos + new Vector3(0f, 9f, -15f), gemQueenPos + new Vector3(0f, -6f, 50f), 60f);
                        }
                        // While mounted she drifts forward at 8 units per second.
                        GemFly(gemQueenPos + new Vector3(0f, 0f, 8f * dt), dt, 10f);
                        hallHoldPos = gemQueenPos + new Vector3(0f, 9f, -15f); hallHoldLook = gemQueenPos + new Vector3(0f, -6f, 50f); cineFov = 60f;
                        cineShake = 0.012f;
                    }
                    // The fade peaks at 1 exactly at 8.2 s to hide the cut. At 7.95 s it is 1 -
                    // 0.25/0.5 = 0.5.
                    if (age > 7.7f && age < 8.7f) fadeOut = 1f - Mathf.Abs(age - 8.2f) / 0.5f;
                    break;
                case 2: // she burns the army and lands in the valley
                    // This sets up the mounted state when beat 2 is entered without beat 1 having
                    // done so.
                    if (!gemMounted)
                    {
                        if (gemQueen != null) gemQueen.SetActive(true);
                        gemMounted = true; gemQueenPos = new Vector3(0f, 70f, -40f); gemQueenYaw = 0f; gemQueenPitch = 0f;
                        gemPortal?.SetActive(false);
                        GemAnim(gcFly, true);
                    }
                    // The start of the strafing run is recorded once, so the leg is measured from
                    // wherever she was.
                    if (gemStep == 0) { gemStep = 1; gemLegStart = gemQueenPos; }
                    // The army begins its rout 2.5 s into the burning.
                    if (gemRoutT0 <= 0f && age > 2.5f) gemRoutT0 = at;
                    if (age < 8f)
                    {
                        // north and down, breathing fire along the front
                        float u = age / 8f;
                        // u runs 0 to 1 over 8 s. Her height eases down to 34 by u = 2/3 (age 5.33
                        // s), while z moves forward 62 at a steady rate.
                        GemFly(new Vector3(0f, Mathf.Lerp(gemLegStart.y, 34f, Ease(Mathf.Min(1f, u * 1.5f))), Mathf.Lerp(gemLegStart.z, gemLegStart.z + 62f, u)), dt, 14f);
                        fire = 180f;
                        if (at > gemNextBurst)
                        {
                            gemNextBurst = at + 0.1f;
                            // A fire burst lands every 0.1 s at a random x within ±34 and 22 to 62
                            // ahead of her.
                            GemFire(new Vector3(Random.Range(-34f, 34f), 0.5f, gemQueenPos.z + Random.Range(22f, 62f)));
                            cineShake = 0.02f;
                        }
                        hallHoldPos = gemQueenPos + new Vector3(5f, 10f, -16f); hallHoldLook = gemQueenPos + new Vector3(0f, -8f, 40f); cineFov = 76f;
                        // This is updated every frame of the run, so the landing starts from where
                        // the run ended.
                        gemLandStart = gemQueenPos;
                    }
                    else
                    {
                        if (gemStep < 2)
                        {
                            // The landing clip falls back to hover when there is none. Soldiers
                            // are flung from the landing point and from the point 60 ahead.
                            gemStep = 2; GemAnim(gcLand != null ? gcLand : gcHover, false);
                            GemFling(GemLandAt, 15f); GemFling(new Vector3(0f, 0f, 60f), 12f);
                            Sfx.Play("whoosh", 0.8f, 0.4f);
                        }
                        // The landing eases from the end of the run down to ground between 8 and
                        // 12.5 s.
                        float u = Ease(Mathf.Clamp01((age - 8f) / 4.5f));
                        gemQueenPos = Vector3.Lerp(gemLandStart, ground, u);
                        gemQueenYaw = Mathf.LerpAngle(gemQueenYaw, 0f, dt * 4f);
                        gemQueenPitch = Mathf.Lerp(gemQueenPitch, 0f, dt * 4f);
                        if (age > 12.5f && gemStep < 3)
                        {
                            // she roars once she has landed
                            gemStep = 3; GemAnim(gcAngry, true);
                            cineShake = 0.06f; Sfx.Play("deathbig", 0.7f, 0.4f);
                        }
                        // The camera blends from the chase view to the valley view at the same
                        // eased rate as the landing.
                        hallHoldPos = Vector3.Lerp(gemLandStart + new Vector3(5f, 10f, -16f), new Vector3(-30f, 5f, 36f), u);
                        hallHoldLook = Vector3.Lerp(gemLandStart + new Vector3(0f, -8f, 40f), new Vector3(0f, 5f, 58f), u);
                        cineFov = Mathf.Lerp(76f, 56f, u);
                    }
                    break;
                case 3: // she rests in the valley and answers him with her beam
                    {
                        // The rout starts here if beat 3 is reached without beat 2 having started
                        // it.
                        if (gemRoutT0 <= 0f) gemRoutT0 = at;
                        if (gemStep == 0)
                        {
                            gemStep = 1;
                            if (gemQueen != null) gemQueen.SetActive(true);
                            gemPortal?.SetActive(false);
                            GemAnim(gcAngry, true);
                            GemFling(GemLandAt, 15f); GemFling(new Vector3(0f, 0f, 60f), 12f);
                        }
                        // She is pinned to the ground every frame, whatever pose an earlier beat
                        // left.
                        gemQueenPos = ground; gemQueenYaw = 0f; gemQueenPitch = 0f;
                        if (age > 0.5f && gemStep < 2)
                        {
                            gemStep = 2; Sfx.Play("mroar", 1f, 0.28f); Sfx.Play("mgrowl", 1f, 0.35f);
                        }
                        if (age > 1.6f && gemRetortT0 <= 0f)
                        {
                            // gemRetortT0 ensures Namtar's attack and laugh play once, 1.6 s in.
                            gemRetortT0 = at; if (gemNamtarFm != null) gemNamtarFm.Attack(); PitAudio("VOICE_Male_B_Haha_Evil_02_mono", 1f, 0.5f, false, true);
                        }
                        if (age > 5.4f && gemStep < 3) { gemStep = 3; GemAnim(gcFire, false, 0.45f, 0.8f); }
                        if (age > 6.4f)
                        {
                            // The beam widens from 0 to full over 0.5 s starting at 6.4 s.
                            float bw = Mathf.Clamp01((age - 6.4f) / 0.5f);
                            Vector3 head = GemHeadAt();
                            // The inner beam is 0.9 wide and flickers ±10% at 40 rad/s. The outer
                            // one is 2 wide and flickers ±15% at 23 rad/s.
                            PlaceBeam(gemBeam, head, namtarHead, 0.9f * bw * (0.9f + 0.1f * Mathf.Sin(at * 40f)));
                            PlaceBeam(gemBeamOuter, head, namtarHead, 2f * bw * (0.85f + 0.15f * Mathf.Sin(at * 23f)));
                            gemNamtarLight.intensity = 2.4f * bw;
                            cineShake = 0.03f;
                            if (gemNamtarFire != null)
                            {
                                ParticleSystem.EmissionModule em = gemNamtarFire.emission;
                                em.rateOverTime = 110f * bw;
                            }
                            if (at > gemNextBurst)
                            {
                                gemNextBurst = at + 0.35f;
                                Sfx.Play("fire", 0.8f, 0.6f);
                                Vfx.Spawn("Prefabs/Combat/Explosions/MagicSoftExplosion/MagicSoftExplosionFire", root.TransformPoint(GemNamtarAt + new Vector3(Random.Range(-1.5f, 1.5f), 0.4f, Random.Range(-1.5f, 1.5f))), cam, 2.2f, 4f);
                            }
                        }
                        // The shots are 1 before 1.6 s, 2 until 5.4 s, 3 until 9.5 s and 4 after
                        // that. Shots 1 and 3 share the default framing.
                        int shot = age < 1.6f ? 1 : age < 5.4f ? 2 : age < 9.5f ? 3 : 4;
                        Vector3 camPos; Vector3 look; float fov;
                        switch (shot)
                        {
                            case 4: camPos = new Vector3(10f, 2.2f, 86f); look = new Vector3(0f, 2.5f, 64f); fov = 46f; break;
                            case 2: camPos = new Vector3(0.9f, 1.45f, 71.8f); look = GemNamtarAt + new Vector3(0f, 1.45f, 0f); fov = 38f; break;
                            default: camPos = new Vector3(-30f, 5f, 36f); look = new Vector3(0f, 5f, 58f); fov = 56f; break;
                        }
                        // The first shot is taken without a cut. Each later change of shot cuts
                        // the camera.
                        if (shot != gemShot) { if (gemShot != 0) GemCut(camPos, look, fov); gemShot = shot; }
                        hallHoldPos = camPos; hallHoldLook = look; cineFov = fov;
                        // Lightning is held dim during the close-up on Namtar.
                        if (shot == 2) gemLightning.intensity = Mathf.Min(gemLightning.intensity, 0.3f);
                        break;
                    }
                case 4: // the beam fades, he burns, and she turns away
                    {
                        if (gemRoutT0 <= 0f) gemRoutT0 = at;
                        // The beams fade out linearly over 1.6 s. PlaceBeam already hides the
                        // inner beam once 0.9·bfade drops to 0.05 or below.
                        float bfade = 1f - Mathf.Clamp01(age / 1.6f);
                        if (gemBeam != null)
                        {
                            if (bfade > 0.01f)
                            {
                                Vector3 head = GemHeadAt();
                                PlaceBeam(gemBeam, head, namtarHead, 0.9f * bfade);
                                PlaceBeam(gemBeamOuter, head, namtarHead, 2f * bfade);
                            }
                            else
                            {
                                gemBeam.SetActive(false);
                                gemBeamOuter.SetActive(false);
                            }
                        }
                        if (gemStep == 0 && age > 1.6f) { gemStep = 1; GemAnim(gcAngry, true); }
                        // Burn progress runs from 0 to 1 over 3.2 s and drives the topple, the
                        // squash and the charring.
                        gemBurn = Mathf.Clamp01(age / 3.2f);
                        if (gemNamtar != null)
                        {
                            // he topples, shrinks and chars
                            gemNamtar.transform.localRotation = Quaternion.Euler(-70f * Ease(gemBurn), 180f, 0f);
                            gemNamtar.transform.localScale = new Vector3(1f, 1f - 0.3f * gemBurn, 1f);
                            foreach (Material mat in gemNamtarMats)
                                if (mat != null && mat.HasProperty("_Color")) mat.color = Color.Lerp(Color.white, new Color(0.04f, 0.035f, 0.035f), gemBurn);
                        }
                        if (gemNamtarFire != null)
                        {
                            ParticleSystem.EmissionModule em = gemNamtarFire.emission;
                            // Between 5 and 10 s the fire tapers from 130 to 22 particles/s and
                            // the light from 2.4 to 0.8.
                            em.rateOverTime = Mathf.Lerp(130f, 22f, Mathf.Clamp01((age - 5f) / 5f));
                        }
                        gemNamtarLight.intensity = Mathf.Lerp(2.4f, 0.8f, Mathf.Clamp01((age - 5f) / 5f));
                        // Between 5.5 and 10 s she turns from yaw 0 to 180 and steps back 8 units.
                        // She walks while turning and idles once done.
                        float carry = Ease(Mathf.Clamp01((age - 5.5f) / 4.5f));
                        gemQueenYaw = Mathf.Lerp(0f, 180f, carry); gemQueenPitch = 0f;
                        gemQueenPos = ground + new Vector3(0f, 0f, -8f * carry);
                        if (carry > 0f && carry < 1f) GemAnim(gcWalk != null ? gcWalk : gcAngry, true);
                        else if (carry >= 1f) GemAnim(gcIdle != null ? gcIdle : gcAngry, true);
                        // Until 6.5 s the camera pushes in on the burning figure. After that it
                        // cuts once to the stare view, which zooms from fov 46 to 24 between 8 and
                        // 17 s and moves 7 units forward.
                        if (age < 6.5f)
                        {
                            float u = Ease(Mathf.Clamp01(age / 4f));
                            hallHoldPos = Vector3.Lerp(new Vector3(10f, 2.2f, 86f), new Vector3(4.6f, 1.4f, 79f), u);
                            hallHoldLook = Vector3.Lerp(new Vector3(0f, 2.5f, 64f), GemNamtarAt + new Vector3(0f, 0.9f, 0f), u);
                            cineFov = Mathf.Lerp(46f, 44f, u);
                            cineShake = age < 3f ? 0.02f : 0f;
                        }
                        else
                        {
                            Vector3 head = GemHeadAt();
                            float zoom = Ease(Mathf.Clamp01((age - 8f) / 9f));
                            float fov = Mathf.Lerp(46f, 24f, zoom);
                            Vector3 cam = GemStareCam + new Vector3(0f, 0f, 7f * zoom);
                            if (gemStep < 2) { gemStep = 2; GemCut(cam, head, fov); }
                            hallHoldPos = cam; hallHoldLook = head; cineFov = fov;
                            cineShake = 0;
                        }
                        // This fade dip is centred on 6.5 s, the same moment the camera cuts to
                        // the stare view.
                        if (age > 6.1f && age < 6.9f) fadeOut = 1f - Mathf.Abs(age - 6.5f) / 0.4f;
                        break;
                    }
                case 5: // she takes off and flies away
                    if (gemStep == 0)
                    {
                        gemStep = 1; gemBeam?.SetActive(false); gemBeamOuter?.SetActive(false);
                        GemAnim(gcTakeOff != null ? gcTakeOff : gcHover, false);
                        Sfx.Play("mroar", 1f, 0.3f); Sfx.Play("whoosh", 0.8f, 0.5f);
                    }
                    if (age < 3f)
                    {
                        // Over 3 s she turns from 180 to 75 while rising at age × 1.2 units/s,
                        // which reaches 3.6/s by 3 s.
                        gemQueenYaw = Mathf.LerpAngle(180f, 75f, Ease(age / 3f));
                        gemQueenPitch = 0;
                        gemQueenPos += Vector3.up * (age * 1.2f * dt);
                    }
                    else
                    {
                        GemAnim(gcFly, true);
                        // She climbs along yaw 75 with a lift of 0.55. Her speed is 5 + 9 per
                        // second of age, capped at 34 (reached about 6.2 s in).
                        Vector3 dir = Quaternion.Euler(0, 75f, 0) * Vector3.forward + Vector3.up * 0.55f;
                        GemFly(gemQueenPos + dir.normalized * Mathf.Min(34f, 5f + (age - 3f) * 9f) * dt, dt, 32f);
                    }
                    hallHoldPos = GemStareCam; hallHoldLook = gemQueenPos + Vector3.up * 4f; cineFov = Mathf.Lerp(46f, 60f, Mathf.Clamp01(age / 6f));
                    // The screen fades out between 5 and 8 s.
                    if (age > 5f) fadeOut = Mathf.Clamp01((age - 5f) / 3f);
                    break;
                case 6: // his husk rises into the portal, which then collapses
                    {
                        // This setup runs once. The portal is replaced with the loaded prefab
                        // under the same parent, placed 62 above Namtar's point at scale 9, and
                        // kept hidden until 3 s. The light turns violet and the camera cuts.
                        if (gemStep == 0)
                        {
                            gemStep = 1;
                            if (gemQueen != null) gemQueen.SetActive(false);
                            gemBeam?.SetActive(false); gemBeamOuter?.SetActive(false);
                            var beacon = Resources.Load<GameObject>("ETFX/Prefabs/Interactive/Portals/VortexPortal/VortexPortalPurple");
                            if (beacon != null && gemPortal != null)
                            {
                                var par = gemPortal.transform.parent;
                                Destroy(gemPortal);
                                gemPortal = Instantiate(beacon, par);
                                gemPortal.transform.localRotation = Quaternion.identity;
                            }
                            if (gemPortal != null) { gemPortal.transform.localPosition = GemNamtarAt + new Vector3(0f, 62f, 0f); gemPortal.transform.localScale = Vector3.one * 9f; gemPortal.SetActive(false); }
                            gemNamtarLight.color = new Color(0.6f, 0.4f, 1f);
                            GemCut(new Vector3(3.2f, 1.2f, 70f), GemNamtarAt + new Vector3(0f, 0.8f, 0f), 50f);
                        }
                        if (selfTestRun || videoRun)
                        {
                            // Self-test and video runs start the close on their own, after 15 s or
                            // after 13 s plus the caption's reading time.
                            if (age > (videoRun ? 13f + ReadSecs(gemCapText, 8f, 24f) : 15f) && gemCloseT0 <= 0f) gemCloseT0 = at;
                        }
                        // The beat fades in over its first 1.5 s and fades out over 1.5 s once the
                        // close starts.
                        fadeOut = age < 1.5f ? 1f - age / 1.5f : gemCloseT0 > 0f ? Mathf.Clamp01((at - gemCloseT0) / 1.5f) : 0f;
                        float risen = Ease(Mathf.Clamp01((age - 4f) / 7f)), stir = Mathf.Clamp01((age - 2f) / 2f);
                        // queenAt is the point used for Namtar, his fire and his light. It rises
                        // 0.3 as he stirs, then 60·risen². At risen 1 that is 60.3, just under the
                        // portal at 62.
                        Vector3 queenAt = GemNamtarAt + new Vector3(0f, 0.3f * stir + 60f * risen * risen, 0f);
                        if (gemPortal != null && !gemPortal.activeSelf && age > 3f && gemStep < 3)
                        {
                            gemPortal.SetActive(true);
                            Sfx.Play("mgrowl", 0.7f, 0.3f);
                        }
                        if (gemNamtar != null && gemStep < 3)
                        {
                            gemNamtar.transform.localPosition = queenAt;
                            // He straightens from -70 to -20 as he stirs, and from 2 s on he spins
                            // at 40° per second.
                            gemNamtar.transform.localRotation = Quaternion.Euler(Mathf.Lerp(-70f, -20f, stir), 180f + (age > 2 ? (age - 2) * 40 : 0), 0);
                            if (age > 11f)
                            {
                                // he reaches the portal and is gone
                                gemStep = 3; gemNamtar.SetActive(false); gemLightning.intensity = 9f; cineShake = 0.05f;
                                Sfx.Play("deathbig", 0.6f, 0.5f);
                                Sfx.Play("whoosh", 0.8f, 0.55f);
                            }
                        }
                        if (gemStep == 3 && gemPortal != null)
                        {
                            // the portal swells briefly, then spins down to nothing
                            float d = Mathf.Clamp01((age - 11f) / 2.2f);
                            // For the first 15% of the 2.2 s the portal swells to 1.25, then eases
                            // to nothing. At d 0.075 the scale is 1.125. The spin grows as d²·900
                            // degrees.
                            float scale = d < 0.15f ? 1f + 0.25f * (d / 0.15f) : 1.25f * (1f - Ease((d - 0.15f) / 0.85f));
                            // The scale is kept at 0.01 or more, never zero.
                            gemPortal.transform.localScale = Vector3.one * Mathf.Max(0.01f, 9f * scale);
                            gemPortal.transform.localRotation = Quaternion.Euler(0f, 0, d * d * 900f);
                            cineShake = Mathf.Max(cineShake, 0.03f * (1f - d));
                            // The collapse ends 13.2 s in. The portal is hidden and its rotation
                            // reset, with a last flash and shake.
                            if (d >= 1f)
                            {
                                gemStep = 4;
                                gemPortal.SetActive(false);
                                gemPortal.transform.localRotation = Quaternion.identity;
                                gemLightning.intensity = 7f;
                                cineShake = 0.07f;
                                Sfx.Play("deathbig", 0.45f, 1.1f);
                            }
                        }
                        if (gemNamtarFire != null)
                        {
                            gemNamtarFire.transform.localPosition = queenAt;
                            ParticleSystem.EmissionModule em = gemNamtarFire.emission;
                            em.rateOverTime = gemStep < 3 ? 30f : 0f;
                        }

                        gemNamtarLight.transform.localPosition = queenAt + new Vector3(2f, 2f, -3f);
                        gemNamtarLight.intensity = gemStep < 3 ? 1.2f + 1.5f * stir : 0f;
                        hallHoldPos = new Vector3(3.2f, 1.2f, 70f); hallHoldLook = queenAt + new Vector3(0f, 0.8f, 0f);
                        // Lightning is capped at 0.5 while he rises and may reach 9 after he
                        // vanishes.
                        gemLightning.intensity = Mathf.Min(gemLightning.intensity, gemStep >= 3 ? 9f : 0.5f);
                        // Finishing waits 1.6 s after the close starts, just past the 1.5 s fade,
                        // so the screen is dark before the wrap-up runs.
                        if (gemCloseT0 > 0f && at - gemCloseT0 > 1.6f) gemFinish = true;
                        cineFov = Mathf.Lerp(50f, 62f, risen);
                        if (gemStep < 3) cineShake = 0.008f * stir;
                        break;
                    }
            }
            if (gemMouthFire != null)
            {
                ParticleSystem.EmissionModule em = gemMouthFire.emission;
                em.rateOverTime = fire;
            }
            // The queen's pose fields are written above and applied here each frame.
            GemSetQueen();
            if (gemQueenLight != null)
                gemQueenLight.intensity = beat >= 6 ? 0f : (gemQueenPos.y < 20f ? 1.6f : 5f) * (0.88f + 0.24f * Mathf.PerlinNoise(at * 3f, 1f));
        }

        // stretches a beam object between two local points
        void PlaceBeam(GameObject beam, Vector3 from, Vector3 to, float width)
        {
            if (beam == null) return;
            // Widths of 0.05 or less hide the beam, and nothing else is updated.
            beam.SetActive(width > 0.05f);
            if (!beam.activeSelf) return;
            Vector3 span = to - from;
            // The beam sits at the midpoint with its local up turned along the span. A y scale of
            // half the length fits a mesh two units long along its up axis.
            beam.transform.localPosition = (from + to) * 0.5f;
            beam.transform.localRotation = Quaternion.FromToRotation(Vector3.up, span.normalized);
            beam.transform.localScale = new Vector3(width, span.magnitude * 0.5f, width);
        }

        public void GemRestore()
        {
            // This clears the cutscene's flags, its army list, the materials list and the object
            // and model references, so a fresh setup can fill them again.
            fadeOut = 0f;
            gemStarted = false;
            gemArmy.Clear();
            gemPortal = gemQueen = gemNamtar = gemBeam = gemBeamOuter = null;
            gemQueenFm = gemNamtarFm = null;
            gemHead = null; gemMouthFire = gemNamtarFire = null;
            gemNamtarMats.Clear();
            gemRoutT0 = 0f; cineShake = 0f; gemEpilogue = false;
        }

        // ===== making the hall =====
        static Texture2D HallFloorTex()
        {
            // The texture is 256×256 RGBA with mipmaps and repeats when tiled.
            var t = new Texture2D(256, 256, TextureFormat.RGBA32, true);
            t.wrapMode = TextureWrapMode.Repeat;
            t.filterMode = FilterMode.Bilinear;
            var px = new Color[256 * 256];
            // The fixed seed 11 gives identical tile tones on every call.
            var rnd = new System.Random(11);
            // There are 4×4 tiles of 64 px, each with its own tone offset between 0 and 0.12.
            float[] tileTone = new float[16];
            for (int i = 0; i < 16; i++) tileTone[i] = (float)rnd.NextDouble() * 0.12f;
            for (int y = 0; y < 256; y++)
            {
                for (int x = 0; x < 256; x++)
                {
                    int tx = x / 64, ty = y / 64, cx = x % 64, cy = y % 64;
                    // Within each tile, the first two pixel rows and columns are full grout and
                    // the next two are half grout.
                    float grout = (cx < 2 || cy < 2) ? 1f : (cx < 4 || cy < 4) ? 0.5f : 0f;
                    // Two Perlin layers add variation; the coarse one is offset per tile, so
                    // neighbouring tiles differ.
                    float noise = Mathf.PerlinNoise(x * 0.06f + tx * 7f, y * 0.06f + ty * 3f) * 0.16f
                                + Mathf.PerlinNoise(x * 0.40f, y * 0.40f) * 0.05f;
                    // With tone 0.06 and noise 0.1 the brightness is 0.66. Full grout darkens that
                    // by 55%, to 0.297.
                    float bright = 0.5f + tileTone[ty * 4 + tx] + noise;
                    bright *= 1f - 0.55f * grout;
                    // The channels are scaled slightly unevenly for a warm tint.
                    px[y * 256 + x] = new Color(bright * 1.02f, bright * 0.96f, bright * 0.9f, 1f);
                }
            }
            // Apply uploads the pixels and rebuilds the mipmaps.
            t.SetPixels(px); t.Apply();
            return t;
        }
    }
}
