/*
 * Runs the sword ritual cutscene and builds the tavern scene. SwordRitual is a coroutine that
 * moves a sword held in front of the camera, sparks, lightning bolts and sounds through timed
 * phases, using unscaled time. Each frame it writes ritualDim, ritualFlash and ritualShake, and
 * DrawRitual turns the first two into full-screen GUI overlays. When the sequence ends it zeroes
 * that state, marks the quest stage and uses the item. For the tavern, TavernVolunteers pulls
 * candidate names out of probe text, TavernBuild resets the shared scene lists and makes a new
 * root, TavernSet furnishes the street and room and seats up to six volunteers, and TavernInside
 * sets the dark, foggy render settings.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace DragonWars
{
    // ---- the whole game -----------------------------------------------
    public partial class Game : MonoBehaviour
    {
        /// <summary>
        /// Stays true for the whole ritual, so DrawRitual keeps running even while the dim and
        /// flash values are zero.
        /// </summary>
        bool ritualBusy;
        /// <summary>
        /// Alpha of the dark blue overlay: up to 0.5 in the upraising and 0.62 from the finale on.
        /// </summary>
        float ritualDim;
        /// <summary>
        /// Alpha of the white flash overlay; strikes raise it to 0.25 and the final bolt to 1, and
        /// DrawRitual clamps it to 0..1.
        /// </summary>
        float ritualFlash;
        /// <summary>
        /// Shake amount the ritual writes on every frame, from about 0.003 up to its 0.34 peak at
        /// the final bolt.
        /// </summary>
        float ritualShake;
        /// <summary>
        /// Set in TavernSet to the door pivot, which sits at the left edge of the doorway, so
        /// rotating this transform swings the door on its hinge side.
        /// </summary>
        Transform tavernDoor;

        // The ritual sequence: SwordRitual pulls the trigger, DrawRitual paints the fade/flash over all UI.
        IEnumerator SwordRitual(int heroIndex, int slot)
        {
            // Clears any leftover overlay state so the ritual always starts from an undimmed,
            // unshaken screen.
            ritualBusy = true; ritualDim = 0f; ritualFlash = 0f; ritualShake = 0f;
            walkDirs.Clear();
            // The shaker is added to the camera and given this Game; it is destroyed with the
            // sword when the sequence ends.
            var shaker = cam.gameObject.AddComponent<RitualShaker>(); shaker.g = this;
            Say(party[heroIndex].name + " lifts the Sword of Freedom before the faceless god.");

            // The sword is parented to the camera, so every local position below is relative to
            // the view.
            var sword = MakeRitualSword(cam.transform);
            var st = sword.transform;
            st.localRotation = Quaternion.Euler(-8f, 0f, 0f);
            var swordLight = sword.GetComponentInChildren<Light>();
            RitualSound("THUNDER_Clap_Rumble_03_stereo", 0.25f, 0.55f);

            // phase A — the upraising (2.6s)
            float t = 0f;
            // All timing uses unscaledDeltaTime, so the ritual plays at the same pace whatever
            // Time.timeScale is. At t = 1.3 s, p = 0.5, giving dim 0.25, shake 0.010 and light
            // 1.4.
            while (t < 2.6f)
            {
                float p = Mathf.SmoothStep(0f, 1f, t / 2.6f);
                st.localPosition = Vector3.Lerp(new Vector3(0.2f, -1.1f, 0.8f), new Vector3(0.1f, -0.35f, 1f), p);
                ritualDim = 0.5f * p;
                ritualShake = 0.004f + 0.012f * p;
                swordLight.intensity = 0.6f + 1.6f * p;
                yield return null; t += Time.unscaledDeltaTime;
            }

            // phase B — the charge and the three Sky Strikes
            var sparks = new GameObject("Charge sparks");
            sparks.transform.SetParent(cam.transform, false);
            sparks.transform.localPosition = new Vector3(0.1f, 0.9f, 1.1f);
            var ps = sparks.AddComponent<ParticleSystem>();
            // Stopped and cleared first so nothing is emitted with default settings before Play is
            // called once setup is done.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main; main.loop = true;
            main.startLifetime = 0.9f; main.startSpeed = new ParticleSystem.MinMaxCurve(0.5f, 2.2f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.02f, 0.06f);
            main.startColor = new Color(0.75f, 0.88f, 1f, 1f);
            // World simulation space leaves emitted sparks where they were born rather than
            // carrying them along with the camera.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            var pe = ps.emission; pe.rateOverTime = new ParticleSystem.MinMaxCurve(70f);
            var shape = ps.shape; shape.shapeType = ParticleSystemShapeType.Sphere; shape.radius = 0.12f;
            sparks.GetComponent<ParticleSystemRenderer>().sharedMaterial =
                new Material(Shader.Find("Sprites/Default")) { mainTexture = Scenery.FlakeTex() };
            ps.Play();

            // Three strikes, each landing 14 to 26 units ahead and up to 14 to either side, with
            // the bolt running from 70 units above that point to 2 below it.
            for (int b = 0; b < 3; b++)
            {
                var strikePoint = cam.transform.position + cam.transform.forward * UnityEngine.Random.Range(14f, 26f)
                                  + cam.transform.right * UnityEngine.Random.Range(-14f, 14f);
                StartCoroutine(FlashBolt(strikePoint + Vector3.up * 70f, strikePoint - Vector3.up * 2f,
                                         0.35f, 5f, 0.25f, 5f, big: true));
                if (SkyDirector.Active != null) SkyDirector.Active.Strike(0.6f);
                // Max keeps a strike from ever lowering a flash that is already brighter.
                ritualFlash = Mathf.Max(ritualFlash, 0.25f);
                // The clip alternates 01, 03, 01, and the first number rises 0.4, 0.6, 0.8 over
                // the three strikes.
                RitualSound(b % 2 == 0 ? "THUNDER_Clap_Rumble_01_stereo" : "THUNDER_Clap_Rumble_03_stereo",
                            0.4f + 0.2f * b, UnityEngine.Random.Range(0.7f, 0.95f));
                // the beats: the charge rustles and shakes between strikes
                float w = 0f;
                // The pause after each strike grows from 0.9 to 1.2 to 1.5 s, 3.6 s in all. At the
                // third, shake swings between 0.046 and 0.066.
                while (w < 0.9f + 0.3f * b)
                {
                    ritualShake = 0.016f + 0.02f * b + 0.01f * Mathf.Sin(w * 40f);
                    // The flash decays at 1.5 per second, so a 0.25 flash is gone in about 0.17 s.
                    ritualFlash = Mathf.MoveTowards(ritualFlash, 0f, Time.unscaledDeltaTime * 1.5f);
                    swordLight.intensity = 2f + 1.5f * Mathf.PingPong(w * 8f, 1f);
                    yield return null; w += Time.unscaledDeltaTime;
                }
            }

            // phase C — the finale
            ritualDim = 0.62f;
            t = 0f;
            while (t < 1f)
            {
                ritualShake = 0.004f;
                swordLight.intensity = 3f + 4f * t; swordLight.range = 7f + 8f * t;
                // The spark rate climbs from 70 to 290 per second over this one-second charge.
                pe.rateOverTime = new ParticleSystem.MinMaxCurve(70f + 220f * t);
                yield return null; t += Time.unscaledDeltaTime;
            }
            // the final bolt from the heavens with its downward burst
            var cloudP = st.TransformPoint(new Vector3(0f, 1.35f, 0f));
            // The bolt starts 90 units up, jittered up to 2 units in x and z and pushed 4 units
            // along the camera's forward.
            var skyP = cloudP + new Vector3(UnityEngine.Random.Range(-2f, 2f), 90f, UnityEngine.Random.Range(-2f, 2f))
                       + cam.transform.forward * 4f;
            StartCoroutine(FlashBolt(skyP, cloudP, 2.2f, 10f, 0.9f, 60f, big: true));
            // and three more strikes around the party, close
            for (int i = 0; i < 3; i++)
            {
                var p = cam.transform.position + cam.transform.forward * UnityEngine.Random.Range(7f, 13f)
                        + cam.transform.right * UnityEngine.Random.Range(-9f, 9f);
                // Flattened to ground level so these close bolts end on the floor.
                p.y = 0f;
                StartCoroutine(FlashBolt(p + Vector3.up * 80f, p, 0.9f, 7f, 0.5f, 25f, big: true));
            }
            // Peak values; the fade loop below lerps down from exactly 1 and 0.34.
            ritualFlash = 1f; ritualShake = 0.34f;
            if (SkyDirector.Active != null) { SkyDirector.Active.Strike(2f); SkyDirector.Active.Strike(1.5f); }
            RitualSound("THUNDER_Clap_Rumble_01_stereo", 1f, 1f);
            RitualSound("THUNDER_Clap_Rumble_03_stereo", 0.9f, 0.8f);
            Sfx.Play("whoosh", 0.8f, 0.5f);
            StartCoroutine(ShockRing(new Vector3(cam.transform.position.x, 0.05f, cam.transform.position.z), 12f, 1.4f));
            // Bounded by both array lengths so a party larger than heroFlash cannot index past its
            // end.
            for (int i = 0; i < party.Length && i < heroFlash.Length; i++) heroFlash[i] = 0.6f;
            if (cam != null)
            {
                // a blue buff on the prayer spot, visible when the flash clears
                Vfx.Spawn("Prefabs/Combat/Magic/Buff/MagicBuffBlue",
                          cam.transform.position + cam.transform.forward * 2f + Vector3.up * 0.2f, cam, 1.4f, 4f);
            }

            // the flash bursts and fades; the charged words land on a clear screen
            t = 0f;
            // Pow 0.6 front-loads the fade: at t = 0.4 s, p = 0.25 gives 0.25^0.6 ≈ 0.435, so the
            // flash is already down to about 0.565.
            while (t < 1.6f)
            {
                float p = t / 1.6f;
                ritualFlash = Mathf.Lerp(1f, 0f, Mathf.Pow(p, 0.6f));
                ritualShake = Mathf.Lerp(0.34f, 0f, p);
                swordLight.intensity = Mathf.Lerp(30f, 4f, p); swordLight.range = 20f;
                // Fires only on frames whose elapsed time falls between 0.3 and 0.35 s. The 400
                // rate then holds until emission is zeroed after the lingering phase.
                if (t > 0.3f && t < 0.35f) pe.rateOverTime = new ParticleSystem.MinMaxCurve(400f);
                yield return null; t += Time.unscaledDeltaTime;
            }
            // Posted only after the flash has faded out, so the text appears on a clear screen.
            Float("The party is charged with supernatural energy!", new Vector2(640f, 150f),
                  new Color(0.85f, 0.93f, 1f), true, 1.3f);
            Sfx.Play("levelup", 0.9f, 1f);
            for (int i = 0; i < party.Length && i < heroFlash.Length; i++) heroFlash[i] = 0.5f;

            // lingering light, the sword lowers, wakes return
            t = 0f;
            while (t < 1.6f)
            {
                // Fades the dim from the finale's 0.62 back to 0 over 1.6 s while the sword light
                // drops from 4 to 1.
                ritualDim = Mathf.Lerp(0.62f, 0f, t / 1.6f);
                swordLight.intensity = Mathf.Lerp(4f, 1f, t / 1.6f);
                ritualShake = 0.003f;
                yield return null; t += Time.unscaledDeltaTime;
            }
            pe.rateOverTime = new ParticleSystem.MinMaxCurve(0f);
            t = 0f;
            // Sinks the sword 1.6 units per second for 0.8 s, about 1.28 units, out of view before
            // it is destroyed.
            while (t < 0.8f) { st.localPosition += new Vector3(0f, -1.6f * Time.unscaledDeltaTime, 0f); yield return null; t += Time.unscaledDeltaTime; }
            // Destroys only what this coroutine created; the sword light goes with the sword.
            Destroy(sword); Destroy(sparks); Destroy(shaker);
            ritualDim = 0f; ritualFlash = 0f; ritualShake = 0f;
            // Cleared after the overlay values are zeroed, so DrawRitual's early return applies
            // from the next draw.
            ritualBusy = false;
            // the offering is made
            questStage["swordraised"] = 1;
            ritualDone = true;
            UseItemHere(heroIndex, slot);
        }

        // draws the ritual fade + flash on top of all UI
        void DrawRitual()
        {
            // Returns early only when no ritual is running and both overlays are effectively zero,
            // using a 0.001 threshold.
            if (!ritualBusy && ritualDim <= 0.001f && ritualFlash <= 0.001f) return;
            // The rect spans x from -2000 to 3300 and the 720-high GUI space. The dim is drawn
            // first and the flash on top of it.
            if (ritualDim > 0.001f) { GUI.color = new Color(0.02f, 0.03f, 0.08f, ritualDim); GUI.DrawTexture(new Rect(-2000, 0, 5300, 720), white); }
            if (ritualFlash > 0.001f) { GUI.color = new Color(0.95f, 0.97f, 1f, Mathf.Clamp01(ritualFlash)); GUI.DrawTexture(new Rect(-2000, 0, 5300, 720), white); }
            // Restores the colour so later GUI calls are not tinted by the overlay.
            GUI.color = Color.white;
        }
        // ---- the Alehouse: a hall like the castle's, converted to a tavern + volunteer casting call ----
        List<string> TavernVolunteers(Place p)
        {
            var vol = new List<string>();
            try
            {
                // Carriage returns are dropped and newlines become '|', and the whole text is
                // wrapped in '|', so every line, the first and last included, is bounded by a pipe
                // on both sides.
                string probe = "|" + TavernProbeText(p).Replace("\r", "").Replace("\n", "|") + "|";
                foreach (Match m in TavernNameRx.Matches(probe))
                {
                    string n = m.Groups[1].Value.Trim();
                    // Takes capture group 1, trimmed, and keeps it only if it has 1 to 19
                    // characters and is not already listed, so names stay in order of first
                    // appearance.
                    if (n.Length > 0 && n.Length < 20 && !vol.Contains(n)) vol.Add(n);
                }
                // Remove takes out a single match, which is enough because duplicates were never
                // added.
                foreach (var h in party) vol.Remove(h.name);   // members are not volunteers
            }
            catch (Exception ex) { Debug.LogWarning("[Tavern] volunteers: " + ex.Message); }
            return vol;
        }
        /// <summary>
        /// A null place is never due; otherwise it needs kind 2, sub 2, no arena and FilmsAllowed.
        /// </summary>
        bool TavernDue(Place p) { return p != null && p.kind == 2 && p.sub == 2 && !arenaOn && FilmsAllowed(); }

        void TavernBuild()
        {
            // Empties the lists shared with other scene builders so the tavern starts from
            // nothing.
            pitFlames.Clear(); pitFlameRate.Clear(); pitBraziers.Clear();
            pitFolk.Clear(); pitFolkPos.Clear(); pitAssetFx.Clear();
            hallCast.Clear(); hallModels.Clear();

            // The new root sits at pitOrigin, and the far clip plane is cut to 200.
            hallRoot = new GameObject("Tavern"); hallRoot.transform.position = pitOrigin; cam.farClipPlane = 200f;
            // Resets the tavern's seat list, idle timer and script-asked flag for the new scene.
            tavernSeats.Clear(); tavernIdle = 0f; tavernScriptAsked = false;
        }

        // the volunteer pool: the classes being recruited, dressed as fighters
        static string TavernModelFor(string name, int i)
        {
            // These four names always get the same model.
            switch (name)
            {
                case "Ulrik": return "BRB_Heavy_Infantry_A_brown";
                case "Louie": return "Assassin_2";
                case "Valar": return "WK_Mage_A_green";
                case "Halifax": return "WK_Archer_A_green";
            }
            string[] pool = { "WK_Light_Infantry_A_tan", "BRB_Archer_brown", "WK_Spearman_A_green",
                              "BRB_Light_Infantry_B_red", "WK_Priest_A_brown" };
            // Other names pick from the pool by hash plus seat index, modulo 5. For example, hash
            // 12 at index 3 gives 15 % 5 = 0, the light infantry model.
            return pool[(Mathf.Abs(name.GetHashCode()) + i) % pool.Length];
        }

        // the furnishing
        void TavernSet(List<string> names, int seed)
        {
            var woodL = FilmMat(new Color(0.62f, 0.55f, 0.42f), 0.1f, 0f);    // a log wall
            var woodD = new Material(Shader.Find("Standard")) { mainTexture = ProceduralArt.Planks(new Color(0.36f, 0.24f, 0.14f), 3) };
            woodD.mainTextureScale = new Vector2(2f, 2f);
            var misc = FilmMat(new Color(0.17f, 0.11f, 0.07f), 0.25f, 0f);    // a long table
            var boards = new Material(Shader.Find("Standard")) { mainTexture = ProceduralArt.Planks(new Color(0.42f, 0.3f, 0.19f), 7) };
            boards.mainTextureScale = new Vector2(5f, 8f);
            var stone = FilmStone(new Color(0.45f, 0.43f, 0.41f), 4, 3f, 3f);
            var iron = FilmMat(new Color(0.12f, 0.12f, 0.13f), 0.45f, 0.5f);  // the chandelier hoop
            var flame = FilmGlow(new Color(1f, 0.72f, 0.35f), 1.4f);
            var slate = new Material(Shader.Find("Standard")) { mainTexture = ProceduralArt.Flagstones(new Color(0.3f, 0.29f, 0.3f), 5) };
            slate.mainTextureScale = new Vector2(30f, 30f);
            var flags = FilmMat(new Color(0.6f, 0.6f, 0.62f), 0.7f, 0.8f);
            // The seeded generator gives the same building sizes and halo layout every time the
            // same seed is used.
            var rng = new System.Random(seed);

            // ---- the street outside ----
            var street = PitObj("Street", FR, FilmDisc(60f, 0f, 30, 0f), slate);
            street.transform.localPosition = new Vector3(0f, -0.02f, -34f);
            // The two wall panels span x from -10.2 to -1 and from 1 to 10.2, and the lintel fills
            // from 3.4 to 7 high, leaving a 2-by-3.4 doorway in the middle.
            FilmBox(new Vector3(-5.6f, 3.5f, -21f), new Vector3(9.2f, 7f, 0.5f), woodL);
            FilmBox(new Vector3(5.6f, 3.5f, -21f), new Vector3(9.2f, 7f, 0.5f), woodL);
            FilmBox(new Vector3(0f, 5.2f, -21f), new Vector3(2f, 3.6f, 0.5f), woodL);
            foreach (float x in new[] { -10f, -5.5f, -1.1f, 1.1f, 5.5f, 10f })
                FilmBox(new Vector3(x, 3.5f, -21.30f), new Vector3(0.3f, 7f, 0.2f), misc);
            foreach (float y in new[] { 0.2f, 3.4f, 6.9f })
                FilmBox(new Vector3(0f, y, -21.3f), new Vector3(20.6f, 0.3f, 0.2f), misc);
            // Each of the four windows is a glowing flame quad crossed by two thin bars, with a
            // light 1.3 units outside it.
            foreach (float x in new[] { -6.6f, -3.4f, 3.4f, 6.6f })
            {
                HallQuad(FR, new Vector3(x, 2f, -21.32f), Vector3.zero, new Vector2(1.5f, 1.4f), flame);
                FilmBox(new Vector3(x, 2f, -21.36f), new Vector3(0.08f, 1.4f, 0.06f), misc);
                FilmBox(new Vector3(x, 2f, -21.36f), new Vector3(1.5f, 0.08f, 0.06f), misc);
                FilmLight(new Vector3(x, 2f, -22.6f), new Color(1f, 0.7f, 0.35f), 6f, 0.9f, true);
            }
            // A roof slab tilted 38 degrees over the facade.
            FilmBox(new Vector3(0f, 8.6f, -19.5f), new Vector3(22f, 0.3f, 5.6f), misc).transform.localRotation = Quaternion.Euler(-38f, 0, 0);
            // A warm panel just behind the doorway, which shows through when the door swings.
            FilmBox(new Vector3(0f, 1.7f, -20.7f), new Vector3(2f, 3.4f, 0.1f), FilmMat(new Color(0.9f, 0.6f, 0.3f), 0.1f, 0f));

            // the tavern door and the ale sign
            var doorPivot = new GameObject("Tavern door").transform;
            // The pivot sits at x = -1. The door box is offset +1 inside it, so it fills the
            // doorway from -1 to 1.
            doorPivot.SetParent(FR, false); doorPivot.localPosition = new Vector3(-1f, 0f, -21.3f);
            tavernDoor = doorPivot;
            FilmBox(new Vector3(1f, 1.7f, 0f), new Vector3(2f, 3.4f, 0.14f), woodD, doorPivot);
            FilmBox(new Vector3(1.75f, 1.6f, -0.1f), new Vector3(0.1f, 0.3f, 0.1f), iron, doorPivot);
            FilmBox(new Vector3(3f, 4.3f, -22.1f), new Vector3(0.1f, 0.1f, 1.6f), iron);
            var sign = new GameObject("Sign").transform; sign.SetParent(FR, false);
            sign.localPosition = new Vector3(3f, 3.5f, -22.7f);
            FilmBox(Vector3.zero, new Vector3(0.08f, 1.1f, 1.3f), woodD, sign);
            FilmPrim(PrimitiveType.Cylinder, new Vector3(-0.06f, -0.05f, 0f), new Vector3(0.42f, 0.28f, 0.42f), flags, sign).transform.localRotation = Quaternion.Euler(0, 0, 0);
            FilmBox(new Vector3(-0.06f, -0.05f, 0.3f), new Vector3(0.05f, 0.3f, 0.2f), flags, sign);
            HallFlame(FR, new Vector3(-2f, 3f, -21.9f), 0.5f);
            FilmBox(new Vector3(-2f, 2.8f, -21.7f), new Vector3(0.2f, 0.3f, 0.2f), iron);
            FilmLight(new Vector3(-1.6f, 3f, -23f), new Color(1f, 0.68f, 0.36f), 11f, 1.7f, true);

            // ---- the hall ----
            for (int i = 0; i < 8; i++)
            {
                // Eight buildings alternate left and right, two per row; i / 2 is integer
                // division, giving rows at z = -26, -35, -44 and -53. Those with i = 0, 3 and 6
                // are stone.
                float side = i % 2 == 0 ? -1f : 1f;
                float z = -26f - (i / 2) * 9f;
                FilmBox(new Vector3(side * (13f + (float)rng.NextDouble() * 3f), 4f, z), new Vector3(8f, 8f + (float)rng.NextDouble() * 4f, 8f), i % 3 == 0 ? stone : woodL, null);
            }
            // Forty small white halos scattered 140 wide and 16 to 66 high on the plane z = 30.
            for (int i = 0; i < 40; i++)
                FilmHalo(new Vector3(-70f + (float)rng.NextDouble() * 140f, 16f + (float)rng.NextDouble() * 50f, 30f),
                         Vector2.one * (0.3f + (float)rng.NextDouble() * 0.5f), new Color(1f, 1f, 1f, 0.9f), Vector3.zero);

            // ---- the room: floor, ceiling, walls, the bar ----
            FilmBox(new Vector3(0f, -0.15f, 4f), new Vector3(17f, 0.3f, 17f), boards, null);
            FilmBox(new Vector3(0f, 4.45f, 4f), new Vector3(17f, 0.3f, 17f), misc, null);
            FilmBox(new Vector3(-8.4f, 2.2f, 4f), new Vector3(0.4f, 4.4f, 17f), woodL);
            FilmBox(new Vector3(8.4f, 2.2f, 4f), new Vector3(0.4f, 4.4f, 17f), woodL);
            FilmBox(new Vector3(0f, 2.2f, 12.4f), new Vector3(17f, 4.4f, 0.4f), woodL);
            FilmBox(new Vector3(0f, 2.2f, -4.4f), new Vector3(17f, 4.4f, 0.4f), woodL);
            for (int i = 0; i < 5; i++)
                FilmBox(new Vector3(-6.4f + i * 3.2f, 4.1f, 4f), new Vector3(0.3f, 0.4f, 16.6f), misc);
            foreach (float wx in new[] { -8.1f, 8.1f })
                foreach (float wz in new[] { -2f, 4f, 10f })
                    FilmBox(new Vector3(wx, 2.2f, wz), new Vector3(0.3f, 4.4f, 0.3f), misc);

            FilmBox(new Vector3(0f, 0.55f, 8.6f), new Vector3(10f, 1.1f, 0.9f), woodD);           // the bar
            FilmBox(new Vector3(0f, 1.13f, 8.5f), new Vector3(10.3f, 0.08f, 1.2f), misc);
            // Three shelves at heights 1.4, 2.15 and 2.9, each holding 16 cylinders. Every
            // cylinder gets a new material tinted by i % 3, i % 2 and s % 2.
            for (int s = 0; s < 3; s++)
            {
                FilmBox(new Vector3(0f, 1.4f + s * 0.75f, 12f), new Vector3(9f, 0.07f, 0.45f), misc);
                for (int i = 0; i < 16; i++)   // kegs and bottles
                    FilmPrim(PrimitiveType.Cylinder, new Vector3(-4.2f + i * 0.56f, 1.62f + s * 0.75f, 12f),
                             new Vector3(0.13f, 0.18f + (i % 3) * 0.04f, 0.13f),
                             FilmMat(new Color(0.2f + 0.15f * (i % 3), 0.35f - 0.1f * (i % 2), 0.15f + 0.1f * (s % 2)), 0.7f, 0f));
            }
            foreach (float mx in new[] { -6.4f, 6.4f })
            {
                FilmPrim(PrimitiveType.Cylinder, new Vector3(mx, 0.8f, 11.4f), new Vector3(1.1f, 0.8f, 1.1f), woodD);
                FilmBox(new Vector3(mx, 0.8f, 11.4f), new Vector3(1.14f, 0.1f, 1.14f), iron);   // an iron-banded barrel
            }
            // Six mugs along the bar top, from x = -3.6 to 4.4.
            for (int i = 0; i < 6; i++)      // the full mugs
                FilmPrim(PrimitiveType.Cylinder, new Vector3(-4f + i * 1.6f + 0.4f, 1.27f, 8.4f), new Vector3(0.14f, 0.1f, 0.14f), flags);
            FilmActor("Barkeep", "Butcher_Clean", new Vector3(0.6f, 0f, 10f), 180f, 1.85f);

            // the hearth
            FilmBox(new Vector3(-7.8f, 1.5f, 3.6f), new Vector3(1f, 3f, 3.2f), stone);
            FilmBox(new Vector3(-7.4f, 0.8f, 3.6f), new Vector3(0.5f, 1.4f, 1.8f), FilmMat(new Color(0.03f, 0.02f, 0.02f), 0.1f, 0f));
            HallFlame(FR, new Vector3(-7.2f, 0.3f, 3.6f), 1.5f);
            FilmLight(new Vector3(-6.2f, 1.2f, 3.6f), new Color(1f, 0.55f, 0.25f), 12f, 2.4f, true);

            // the tables and their patrons
            var seats = new Vector3[] { new Vector3(-4.6f, 0f, 0.2f), new Vector3(4.8f, 0f, 1f), new Vector3(5.2f, 0f, 5.2f) };
            string[] townfolk = { "NPC_Character_01", "NPC_Character_female_01", "NPC_Character_03",
                                  "NPC_Servant_02", "NPC_Character_04", "NPC_Character_02" };
            // Each of the three tables gets two patrons 1.55 units from its centre at angle a =
            // t·1.3 + s·2.6 radians. Their yaw of a in degrees plus 180 turns them to face the
            // table.
            for (int t = 0; t < seats.Length; t++)
            {
                var c = seats[t];
                FilmPrim(PrimitiveType.Cylinder, c + Vector3.up * 0.78f, new Vector3(1.5f, 0.04f, 1.5f), woodD);
                FilmBox(c + Vector3.up * 0.39f, new Vector3(0.2f, 0.78f, 0.2f), misc);   // the pedestal
                FilmPrim(PrimitiveType.Cylinder, c + new Vector3(0.2f, 0.9f, 0.1f), new Vector3(0.12f, 0.08f, 0.12f), flags);
                FilmBox(c + new Vector3(-0.2f, 0.9f, -0.2f), new Vector3(0.06f, 0.16f, 0.06f), FilmMat(new Color(0.9f, 0.86f, 0.7f), 0.1f, 0f));
                HallFlame(FR, c + new Vector3(-0.2f, 1f, -0.2f), 0.22f);
                FilmLight(c + Vector3.up * 1.5f, new Color(1f, 0.75f, 0.45f), 6f, 1.1f, true);
                for (int s = 0; s < 2; s++)
                {
                    float a = t * 1.3f + s * 2.6f;
                    Vector3 sp = c + new Vector3(Mathf.Sin(a) * 1.55f, 0f, Mathf.Cos(a) * 1.55f);
                    // The stool sits 0.9 radians further round, 1.2 units from the centre.
                    FilmBox(c + new Vector3(Mathf.Sin(a + 0.9f) * 1.2f, 0.25f, Mathf.Cos(a + 0.9f) * 1.2f), new Vector3(0.45f, 0.5f, 0.45f), misc);
                    // Index (t·2 + s) % 6 gives each of the six patrons a different townfolk
                    // model.
                    FilmActor("Patron" + t + s, townfolk[(t * 2 + s) % townfolk.Length], sp, a * Mathf.Rad2Deg + 180f, 1.72f);
                }
            }
            // the hanging lamps, and the volunteers filling in at the rear tables
            foreach (float x in new[] { -3.2f, 3.2f })
            {
                FilmBox(new Vector3(x, 3.85f, 6f), new Vector3(0.04f, 0.9f, 0.04f), iron);
                FilmPrim(PrimitiveType.Sphere, new Vector3(x, 3.35f, 6f), Vector3.one * 0.16f, FilmGlow(new Color(1f, 0.8f, 0.45f), 2.5f));
                FilmLight(new Vector3(x, 2.7f, 6f), new Color(1f, 0.78f, 0.45f), 11f, 1.8f, true);
            }
            // Seats at most six volunteers along z = 7.75, 1.5 apart from x = -3.6, shifted 1.5
            // right when there are fewer than three. Two names give x = -2.1 and -0.6.
            for (int v = 0; v < names.Count && v < 6; v++)
            {
                float vx = -3.6f + v * 1.5f + (names.Count < 3 ? 1.5f : 0f);
                FilmPrim(PrimitiveType.Cylinder, new Vector3(vx, 0.32f, 7.75f), new Vector3(0.42f, 0.32f, 0.42f), misc);
                var gv = FilmActor("Recruit" + v, TavernModelFor(names[v], v), new Vector3(vx + 0.55f, 0f, 7.2f),
                                   180f + ((v % 2 == 0) ? -38f : 34f), 1.8f);
                // Only actors that actually spawned are recorded, so tavernSeats can hold fewer
                // entries than names were seated; the stool and light are placed either way.
                if (gv != null) tavernSeats.Add(new TavernSeat { t = gv.transform, name = names[v] });
                FilmLight(new Vector3(vx, 2.4f, 6.6f), new Color(1f, 0.85f, 0.6f), 4.5f, 1.3f, false);
            }
        }
        void TavernInside()
        {
            // dark wood interior; the fog and the ceiling keep the outside off the camera
            cam.clearFlags = CameraClearFlags.SolidColor; cam.backgroundColor = new Color(0.02f, 0.02f, 0.03f);
            RenderSettings.ambientMode = AmbientMode.Flat;
            RenderSettings.ambientLight = new Color(0.3f, 0.24f, 0.19f);
            // Exponential fog at density 0.01, tinted dark brown to match the background.
            RenderSettings.fog = true; RenderSettings.fogMode = FogMode.Exponential;
            RenderSettings.fogDensity = 0.01f; RenderSettings.fogColor = new Color(0.06f, 0.045f, 0.03f);
        }
    }
}
