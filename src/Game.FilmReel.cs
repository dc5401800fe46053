/*
 * Stages in-engine cutscenes ("films") and a reel that plays them one after another, each behind a
 * title card. FilmParty places the heroes in pairs and picks a wide line or a narrow two-column
 * file depending on whether FilmNarrow finds box obstacles beside the spot. During a walk,
 * FilmWalk moves everyone from positions snapshotted by FilmSpots and eases between the two
 * layouts. The reel (ReelFromLaunch, then FilmReel) loads the first save that has heroes. It then
 * steps through ReelOrder, cleaning the world, showing a card drawn by DrawReelCard, and playing
 * each film or ReelOld scene. FilmTick and FilmForBeat start single films during normal play when
 * a map, flag or story beat calls for one.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace DragonWars
{
    public partial class Game : MonoBehaviour
    {
        bool arenaOn;
        /// <summary>
        /// The film root whose qualifying cube meshes are currently cached in filmBoxes; a
        /// different root forces a rebuild.
        /// </summary>
        GameObject filmBoxesRoot;
        bool filmOn;
        bool filmPrimed;
        /// <summary>
        /// True while the reel runs; FilmTick then starts no map-triggered films, and DrawReelCard
        /// draws only in this mode.
        /// </summary>
        bool filmReel;
        /// <summary>
        /// Unscaled time of FilmWalk's next obstacle check, so the probe runs about every 0.12 s
        /// rather than every frame.
        /// </summary>
        float partyCheckAt;
        /// <summary>
        /// Current blend between the wide line (0) and the narrow column (1), as passed to
        /// PartyOff.
        /// </summary>
        float partyCol01;
        /// <summary>
        /// The blend value in force when FilmSpots took its position snapshot; FilmWalk corrects
        /// positions relative to it.
        /// </summary>
        float partyColSpots;
        /// <summary>
        /// Half the width of the wide line plus a 0.38 margin; FilmNarrow probes sideways out to
        /// this distance.
        /// </summary>
        float partyHalf;
        List<GameObject> partyList;
        bool partyNarrow;
        /// <summary>
        /// Last time an obstacle was seen; the party widens again only after 0.7 s without one,
        /// which keeps it from flickering between layouts.
        /// </summary>
        float partyWideSince;
        bool pitOn;
        /// <summary>
        /// Card text, split on '|' into up to three lines: the scene count, the title, and an
        /// optional subtitle.
        /// </summary>
        string reelCard;
        float reelCardT0;
        /// <summary>
        /// Half-resolution snapshot of the last frame before a cut, dissolved over the black
        /// between scenes.
        /// </summary>
        Texture2D reelFrozen;
        float reelFrozenT0;
        bool reelKeep;
        /// <summary>
        /// Set for a single-scene run so the app quits once that film ends.
        /// </summary>
        bool reelQuit;
        /// <summary>
        /// JSON of the journey every scene starts from; ReelReload reapplies it.
        /// </summary>
        string reelSaveJson;
        /// <summary>
        /// While true, DrawReelCard draws only the head fade and no black card.
        /// </summary>
        bool reelShow;
        string reelZone;
        /// <summary>
        /// One-shot warp request read by FilmTick: an id plays that film through the reel, and an
        /// empty string plays the whole reel.
        /// </summary>
        string warpReel;

        /// <summary>
        /// Builds the hero lineup for a film and returns the spawned actors. Heroes pair off by
        /// rank: with spacing 1.15, hero 0 stands at x -0.575, hero 1 at +0.575, and hero 2 at
        /// -1.725, each pair a little further back. partyLine stores the wide layout and partyCol
        /// stores a column about 0.86 apart. The list is remembered as partyList so FilmWalk
        /// recognises it.
        /// </summary>
        private List<GameObject> FilmParty(Vector3 centre, float yaw, float spacing = 1.15f)
        {
            int n = FilmHeroKeys.Length;
            List<GameObject> who = new List<GameObject>();
            Quaternion rot = Quaternion.Euler(0, yaw, 0);
            partyLine.Clear();
            partyCol.Clear();
            partyRot = rot;
            partyHalf = 0f;
            for (int j = 0; j < n; j++)
            {
                int rank = j / 2;
                float side = (j % 2 == 0) ? -1f : 1f;
                float across = side * (rank + 0.5f) * spacing;
                partyLine.Add(new Vector3(across, 0f, -(rank * 0.34f + (j % 2) * 0.12f)));
                partyCol.Add(new Vector3(side * 0.43f, 0f, -(rank * 1.05f + (j % 2) * 0.1f)));
                // For three heroes the widest slot is 1.725, so partyHalf becomes 1.725 + 0.38 =
                // 2.105.
                partyHalf = Mathf.Max(partyHalf, Mathf.Abs(across) + 0.38f);
            }
            // Pushing the cache time into the past forces FilmNarrow to rescan the boxes for this
            // new set.
            filmBoxesAt = -100f;
            // A standing check: it probes the centre and 0.9 behind, but nothing further ahead.
            partyNarrow = FilmNarrow(centre, rot * Vector3.forward, false);
            // The party starts fully in whichever layout fits, with no blend under way.
            partyCol01 = partyColSpots = partyNarrow ? 1f : 0f;
            partyWideSince = Time.unscaledTime;
            for (int i = 0; i < n; i++)
            {
                // The slot index is who.Count rather than i, so a hero that fails to spawn leaves
                // no gap in the formation.
                Vector3 off = PartyOff(who.Count, partyCol01);
                GameObject h = FilmActor(
                    "Hero" + i,
                    FilmHeroKeys[i % FilmHeroKeys.Length],
                    centre + rot * off,
                    yaw + (partyNarrow ? 0f : -off.x * 3.2f),
                    1.78f + (i % 3) * 0.05f);
                if (h != null) who.Add(h);
                else { partyLine.RemoveAt(who.Count); partyCol.RemoveAt(who.Count); }
            }
            partyList = who;
            return who;
        }

        /// <summary>
        /// Reports whether the party must close up. For each sample spot along the ahead direction
        /// that is itself clear at body height, it probes sideways in 0.3 steps out to partyHalf.
        /// It returns true as soon as any side probe hits a box. Points are in filmRoot's local
        /// space and are transformed to world space for FilmBlocked.
        /// </summary>
        private bool FilmNarrow(Vector3 c, Vector3 ahead, bool walking)
        {
            if (filmRoot == null) return false;
            // The box list is rebuilt at most once per second, or whenever the film root changes.
            if (filmBoxesRoot != filmRoot || Time.unscaledTime - filmBoxesAt > 1f)
            {
                filmBoxes.Clear();
                filmBoxesRoot = filmRoot;
                filmBoxesAt = Time.unscaledTime;
                foreach (MeshFilter mf in filmRoot.GetComponentsInChildren<MeshFilter>())
                {
                    // Only the built-in Cube mesh is treated as a solid wall or crate.
                    if (mf.sharedMesh == null || mf.sharedMesh.name != "Cube") continue;
                    Renderer r = mf.GetComponent<Renderer>();
                    if (r == null || !r.enabled || r.sharedMaterial == null) continue;
                    if (r.sharedMaterial.renderQueue > 2500) continue;     // rugs, wires, glass
                    if (r.sharedMaterial.IsKeywordEnabled("_EMISSION")) continue; // lamps, braziers
                    Vector3 s = mf.transform.lossyScale;
                    if (Mathf.Abs(s.y) < 0.5f) continue;                     // rugs, strips: floor
                    if (Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.z)) < 0.3f) continue; // posts, wires
                    // What passes is an opaque, unlit, enabled cube at least 0.5 tall and 0.3 wide
                    // in some horizontal axis.
                    filmBoxes.Add(mf.transform);
                }
            }
            if (filmBoxes.Count == 0) return false;
            ahead.y = 0f;
            // A direction with no horizontal part falls back to world forward so the cross product
            // below is not zero.
            if (ahead.sqrMagnitude < 1e-4f) ahead = Vector3.forward;
            ahead.Normalize();
            // up × ahead gives the horizontal sideways axis.
            Vector3 across = Vector3.Cross(Vector3.up, ahead);
            Transform trans = filmRoot.transform;
            // When walking, it samples 1.5 ahead of the centre and up to 2.2 behind it, so the
            // lineup narrows before reaching a gap. When standing, it samples the centre and 0.9
            // behind.
            float[] pos = walking ? new float[] { 1.5f, 0f, -1.1f, -2.2f } : new float[] { 0f, -0.9f };
            for (int s = 0; s < pos.Length; s++)
            {
                Vector3 p = c + ahead * pos[s];
                // A sample whose own centre sits inside a box is skipped rather than counted as
                // narrow.
                if (FilmBlocked(trans.TransformPoint(p + Vector3.up * 0.7f)) ||
                    FilmBlocked(trans.TransformPoint(p + Vector3.up * 1.3f)))
                    continue;
                // With partyHalf 2.105 this probes at 0.3 to 2.1, on both sides, at heights 0.7
                // and 1.3.
                for (float w = 0.3f; w <= partyHalf; w += 0.3f)
                    for (int sg = -1; sg <= 1; sg += 2)
                    {
                        Vector3 q = p + across * (w * sg);
                        if (FilmBlocked(trans.TransformPoint(q + Vector3.up * 0.7f)) ||
                            FilmBlocked(trans.TransformPoint(q + Vector3.up * 1.3f)))
                            return true;
                    }
            }
            return false;
        }

        /// <summary>
        /// Tests a world point against each cached box in that box's local space, where the Cube
        /// mesh spans -0.5 to 0.5. Horizontal extents are padded by 0.1 world units divided by the
        /// scale. For example, a box 2 wide gets 0.5 + 0.05 local, which is 1.1 world half-width.
        /// Height gets no padding, and scale is floored at 0.05 so thin boxes are not padded
        /// without limit.
        /// </summary>
        private bool FilmBlocked(Vector3 world)
        {
            for (int i = 0; i < filmBoxes.Count; i++)
            {
                Transform t = filmBoxes[i];
                if (t == null || !t.gameObject.activeInHierarchy) continue;
                Vector3 q = t.InverseTransformPoint(world);
                Vector3 ws = t.lossyScale;
                if (Mathf.Abs(q.y) < 0.5f &&
                    Mathf.Abs(q.x) < 0.5f + 0.1f / Mathf.Max(0.05f, Mathf.Abs(ws.x)) &&
                    Mathf.Abs(q.z) < 0.5f + 0.1f / Mathf.Max(0.05f, Mathf.Abs(ws.z)))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Places each actor at from[i] + by * k, where k is walk progress. For the FilmParty list
        /// it also re-tests the path ahead and slides the actors between the line and column
        /// layouts. Call FilmSpots first so from and partyColSpots match the current positions.
        /// </summary>
        private void FilmWalk(List<GameObject> who, List<Vector3> from, Vector3 by, float k, bool moving = true)
        {
            // Formation handling applies only to the list FilmParty built, and only while it still
            // matches the stored layouts one to one.
            bool trio = who == partyList && who.Count == partyLine.Count && who.Count > 0;
            if (trio)
            {
                float now = Time.unscaledTime;
                if (now >= partyCheckAt)
                {
                    partyCheckAt = now + 0.12f;
                    Vector3 ctr = Vector3.zero;
                    // Each hero's snapshot position minus its rotated slot offset recovers the
                    // formation centre; averaging these and adding the current travel gives where
                    // the party is now.
                    for (int j = 0; j < who.Count; j++) ctr += from[j] - partyRot * PartyOff(j, partyColSpots);
                    ctr = ctr / who.Count + by * k;
                    // Narrowing happens at once; widening waits for 0.7 s of clear path.
                    if (FilmNarrow(ctr, by, true))
                    {
                        partyNarrow = true;
                        partyWideSince = now;
                    }
                    else if (now - partyWideSince > 0.7f)
                        partyNarrow = false;
                }
                // Moves at 1.3 per second, so a full switch between layouts takes about 0.77 s.
                partyCol01 = Mathf.MoveTowards(partyCol01, partyNarrow ? 1f : 0f, Time.unscaledDeltaTime * 1.3f);
            }
            for (int i = 0; i < who.Count; i++)
            {
                if (who[i] == null) continue;
                Vector3 p = from[i] + by * k;
                // Adds only the change in slot offset since the snapshot, so at an unchanged blend
                // nothing moves.
                if (trio) p += partyRot * (PartyOff(i, partyCol01) - PartyOff(i, partyColSpots));
                who[i].transform.localPosition = p;
                FoeModel m = FilmModel(who[i].name);
                // The walk animation stops once k reaches 0.999, or at once when moving is false.
                if (m != null) m.SetWalking(moving && k < 0.999f);
            }
        }

        /// <summary>
        /// Snapshots local positions as the start points for FilmWalk; a missing actor records zero
        /// so indices stay aligned.
        /// </summary>
        private List<Vector3> FilmSpots(List<GameObject> who)
        {
            List<Vector3> from = new List<Vector3>();
            foreach (GameObject h in who)
                from.Add(h != null ? h.transform.localPosition : Vector3.zero);
            // Records the blend these positions were taken at, so FilmWalk's layout correction is
            // measured from it.
            if (who == partyList) partyColSpots = partyCol01;
            return from;
        }

        /// <summary>
        /// Plays a 2D clip from Resources under DragonWars/finale, scaled by the effect and master
        /// volumes. It returns null when the clip is missing or sound is muted, so callers must
        /// allow for null. The object is tracked in filmLoose.
        /// </summary>
        private AudioSource FilmSound(string clip, float vol, float pitch = 1f, bool loop = false)
        {
            AudioClip c = Resources.Load<AudioClip>("DragonWars/finale/" + clip);
            if (c == null || Sfx.Muted) return null;
            GameObject o = new GameObject("Film sound " + clip);
            AudioSource s = o.AddComponent<AudioSource>();
            s.clip = c;
            s.volume = Mathf.Clamp01(vol * Sfx.Volume * Sfx.Master);
            s.pitch = pitch;
            s.spatialBlend = 0f;
            s.loop = loop;
            s.Play();
            filmLoose.Add(o);
            // A one-shot is destroyed after its clip length divided by pitch (floored at 0.2) plus
            // 0.5 s; for example, a 4 s clip at pitch 0.5 lasts 8.5 s. Looping sources get no
            // timer here.
            if (!loop) Destroy(o, c.length / Mathf.Max(0.2f, pitch) + 0.5f);
            return s;
        }

        /// <summary>
        /// Takes film-local endpoints and offsets them by filmBase before starting the bolt
        /// coroutine.
        /// </summary>
        private void FilmBolt(Vector3 top, Vector3 bot, float width, float jag, float life, float peak, bool forks = true)
        {
            StartCoroutine(FlashBolt(filmBase + top, filmBase + bot, width, jag, life, peak, forks));
        }

        /// <summary>
        /// Spawns an effect at a film-local position; a non-null result is tracked in filmLoose.
        /// </summary>
        private GameObject FilmFx(string vfx, Vector3 pos, float scale, float life = 4f)
        {
            GameObject fx = Vfx.Spawn(vfx, filmBase + pos, cam, scale, life);
            if (fx != null) filmLoose.Add(fx);
            return fx;
        }

        /// <summary>
        /// Creates a looping mote emitter under FR with a sphere spawn shape. Lifetime, speed and
        /// size are randomised between a fraction of the given value and the value itself.
        /// Particles simulate in world space, so already emitted motes do not follow the parent.
        /// </summary>
        private ParticleSystem FilmMotes(Vector3 pos, Color c, float rate, float radius, float speed,
            float size, float life, float gravity = 0f)
        {
            GameObject o = new GameObject("Motes");
            o.transform.SetParent(FR, false);
            o.transform.localPosition = pos;
            ParticleSystem ps = o.AddComponent<ParticleSystem>();
            // The new system is stopped and cleared before its modules are set, then started below
            // with the final settings.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var m = ps.main;
            m.loop = true;
            m.startLifetime = new ParticleSystem.MinMaxCurve(life * 0.6f, life);
            m.startSpeed = new ParticleSystem.MinMaxCurve(speed * 0.4f, speed);
            m.startSize = new ParticleSystem.MinMaxCurve(size * 0.5f, size);
            m.startColor = c;
            m.simulationSpace = ParticleSystemSimulationSpace.World;
            m.gravityModifier = gravity;
            m.maxParticles = 1500;
            var e = ps.emission;
            e.rateOverTime = rate;
            var sh = ps.shape;
            sh.shapeType = ParticleSystemShapeType.Sphere;
            sh.radius = radius;
            var col = ps.colorOverLifetime;
            col.enabled = true;
            Gradient g = new Gradient();
            // Each mote fades in over the first 15% of its life and fades out by its end.
            g.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.15f), new GradientAlphaKey(0f, 1f) });
            col.color = g;
            // Render queue 3100 draws the motes after the halos, which use 3060.
            o.GetComponent<ParticleSystemRenderer>().sharedMaterial = PitSprite(PitGlowTex(), Color.white, 3100);
            ps.Play();
            return ps;
        }

        private GameObject FilmHalo(Vector3 pos, Vector2 size, Color c, Vector3 euler = default)
        {
            GameObject g = HallQuad(FR, pos, euler, size, PitSprite(PitGlowTex(), c, 3060));
            g.name = "Halo";
            return g;
        }

        /// <summary>
        /// Sets the flash value to 0.6 for every party slot that has a matching flash entry.
        /// </summary>
        private void FilmHeroesGlow(Color c)
        {
            for (int i = 0; i < party.Length && i < heroFlash.Length; i++) heroFlash[i] = 0.6f;
        }

        /// <summary>
        /// Maps film ids to coroutine factories. It is filled only once; a non-empty table is left
        /// as it is.
        /// </summary>
        private void FilmsRegister()
        {
            if (films.Count > 0) return;
            films["marrowmeet"] = FilmMarrowMeet;
            // Several ids share one film body and differ only by the argument the lambda passes.
            films["lowroad"] = () => FilmTeach(0);
            films["sunroad"] = () => FilmTeach(1);
            films["highroad"] = () => FilmTeach(2);
            films["temple"] = FilmTempleShow;
            films["boots"] = FilmBoots;
            films["eyes"] = () => FilmEyes(false);
            films["dwarves"] = FilmDwarves;
            films["forge"] = FilmForge;
            films["sword"] = FilmSwordIsle;
            films["camp"] = FilmCamp;
            films["nisir"] = FilmNisir;
            films["voyage"] = () => FilmVoyage(null, false);
            films["escape"] = FilmEscape;
            films["tavern"] = FilmTavernShow;
            films["grove"] = FilmGrove;
            films["druidroad"] = () => FilmTeach(3);
            films[IrkallaStageId] = FilmIrkalla;
            films["sunken"] = FilmSunken;
            films["lansk"] = FilmLansk;
            films["fall"] = FilmFall;
            films["valley"] = () => FilmEyes(true);
            films["arrive81"] = () => FilmArrival(81);
            films["arrive87"] = () => FilmArrival(87);
            films["arrive90"] = () => FilmArrival(90);
            films["arrive77"] = () => FilmArrival(77);
        }

        /*========================================================
          The reel: the whole game, fresh, in chapter order --
          each scene fronted by its own chapter card, played,
          and the saved journey set up again before the next.
        ========================================================*/

        private bool PlayFilm(string id, Action then = null)
        {
            FilmsRegister();
            Func<IEnumerator> f;
            if (filmOn || !films.TryGetValue(id, out f)) return false;
            StartCoroutine(FilmThen(f(), then));
            return true;
        }

        private IEnumerator FilmThen(IEnumerator film, Action then)
        {
            // Yielding the film's enumerator runs it to completion inside this coroutine.
            yield return film;
            // A film that left itself on is ended here, before the continuation runs.
            if (filmOn) FilmEnd();
            if (then != null) then();
        }

        /// <summary>
        /// Asks for the zone's score and uses it once ready; until then it falls back to the "game"
        /// track.
        /// </summary>
        private string ReelTrack()
        {
            ZoneScore.Request(reelZone);
            return ZoneScore.Ready(reelZone) ? "zone_" + reelZone : "game";
        }

        // The journey the reel sets up before every scene: the first save
        // that reads back with heroes. Quiet from then on -- no saving.
        private IEnumerator ReelFromLaunch(string only = null)
        {
            // Saving stays off for the whole reel.
            reelNoSave = true;
            yield return new WaitForSecondsRealtime(1.5f);
            SaveData d = null;
            string json = null;
            // Save slots are tried in order 0 to 3 and then -1. An unreadable or heroless save
            // counts as absent.
            int[] slots = new[] { 0, 1, 2, 3, -1 };
            for (int k = 0; k < slots.Length; k++)
            {
                if (!System.IO.File.Exists(SavePath(slots[k]))) continue;
                try
                {
                    json = System.IO.File.ReadAllText(SavePath(slots[k]));
                    d = JsonUtility.FromJson<SaveData>(json);
                }
                catch (Exception) { d = null; }
                if (d != null && d.heroes != null && d.heroes.Length > 0) break;
                d = null;
            }
            if (d == null)
            {
                Say("No saved game to tour with.");
                yield break;
            }
            reelSaveJson = json;
            filmReel = true; // so neither the loader nor the briefing barges in
            state = State.Explore;
            SetPaused(false);
            // The loaded journey is the base every scene starts from; its JSON is kept for
            // ReelReload.
            ApplySave(d);
            yield return new WaitForSecondsRealtime(1f);
            ReelClean(); // and so nothing ends the film the load just made
            reelQuit = only != null; // a single-scene render tool quits when its film ends
            yield return FilmReel(only);
            // A video run quits after its last scene whether or not a single id was asked for.
            if (videoRun)
            {
                yield return new WaitForSecondsRealtime(2.5f); // the last capture lands
                Application.Quit();
                yield break;
            }
            // A single-scene run quits unless the credits or the pit took over.
            if (only != null && !creditsOpen && !pitOn)
            {
                yield return new WaitForSecondsRealtime(1.5f);
                Application.Quit();
            }
        }

        // The journey as the header left it.
        private void ReelReload()
        {
            // Without a stored journey nothing is reapplied, and nothing is cleaned either.
            if (reelSaveJson == null) return;
            try { ApplySave(JsonUtility.FromJson<SaveData>(reelSaveJson)); }
            catch (Exception e) { Debug.LogWarning("[Reel] reload failed: " + e.Message); }
            // Runs even when the reload failed, so the next scene still gets a clean set.
            ReelClean();
        }

        /// <summary>
        /// Ends any script, fight or arena left by the previous scene and returns to exploring. It
        /// then marks every beat and every already-earned film as seen, so nothing starts on its
        /// own in the next scene.
        /// </summary>
        private void ReelClean()
        {
            AbortScript();
            if (state == State.Combat) { foes.Clear(); ClearActors(); }
            if (arenaOn || hallOn) LeaveArena();
            state = State.Explore;
            beatOpenFlag = false;
            questDlg = null;
            sheetOpen = false;
            foreach (Beat b in Beats) beatsSeen.Add(b.id);
            FilmsPrime();
        }

        /*========================================================
          The cut, and the card. Everything the reel shows on top
          is drawn in OnGUI so it stays crisp at any capture size.
        ========================================================*/

        // Both ends of a cut, so neither handover is a hard swap.
        private void ReelFreeze()
        {
            // Only the reel dissolves cuts; outside it no snapshot is taken.
            if (!filmReel || cam == null) return;
            try
            {
                // Half the screen size, but at least 64 by 36.
                int w = Mathf.Max(64, Screen.width / 2), h = Mathf.Max(36, Screen.height / 2);
                // Render the outgoing world at the smaller freeze size, at the
                // actual aspect -- otherwise the dissolve stretches the frame
                // sideways for its half-second and the cut reads as a squeeze.
                RenderTexture rt = RenderTexture.GetTemporary(w, h, 24);
                // The camera target and the active render texture are restored after the read so
                // later rendering is unaffected.
                RenderTexture oldTarget = cam.targetTexture, oldActive = RenderTexture.active;
                cam.targetTexture = rt;
                cam.Render();
                cam.targetTexture = oldTarget;
                RenderTexture.active = rt;
                // The snapshot texture is reused while the size is unchanged and replaced when the
                // screen size changes.
                if (reelFrozen == null || reelFrozen.width != w || reelFrozen.height != h)
                {
                    if (reelFrozen != null) Destroy(reelFrozen);
                    reelFrozen = new Texture2D(w, h, TextureFormat.RGB24, false);
                }
                reelFrozen.ReadPixels(new Rect(0, 0, w, h), 0, 0);
                reelFrozen.Apply();
                RenderTexture.active = oldActive;
                RenderTexture.ReleaseTemporary(rt);
                reelFrozenT0 = Time.unscaledTime;
            }
            catch (Exception) { reelFrozenT0 = -100f; }
        }

        /// <summary>
        /// Reel overlay drawn from OnGUI. While a film plays, it draws only a black layer that
        /// fades out over 1 s from reelInT0. Between scenes it draws solid black, then the frozen
        /// last frame fading out over 0.9 s, then the card fading in over 0.6 s.
        /// </summary>
        private void DrawReelCard()
        {
            if (!filmReel) return;
            float t = Time.unscaledTime;
            if (filmOn || reelShow)
            {
                // A slow fade up at the head -- never a hard cut to a black frame.
                float b = 1f - (t - reelInT0) / 1.0f;
                if (b > 0.001f)
                {
                    GUI.color = new Color(0f, 0f, 0f, Mathf.Clamp01(b));
                    // The rect reaches far past a 1280 by 720 layout so it covers the screen at
                    // any aspect.
                    GUI.DrawTexture(new Rect(-3000, -10, 7300, 740), white);
                    GUI.color = Color.white;
                }
                return;
            }
            GUI.color = Color.black;
            GUI.DrawTexture(new Rect(-3000, -10, 7300, 740), white);
            GUI.color = Color.white;
            float fb = 1f - (t - reelFrozenT0) / 0.9f; // the old scene, fading off
            if (reelFrozen != null && fb > 0.001f)
            {
                Matrix4x4 m = GUI.matrix;
                // The frozen frame is drawn in real screen pixels with the identity matrix, unlike
                // the card text laid out at 1280 wide.
                GUI.matrix = Matrix4x4.identity;
                GUI.color = new Color(1, 1, 1, Mathf.Clamp01(fb));
                GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), reelFrozen, ScaleMode.StretchToFill);
                GUI.color = Color.white;
                GUI.matrix = m;
            }
            if (reelCard == null) return;
            float ct = Mathf.Clamp01((t - reelCardT0) / 0.6f); // the card, fading up
            // For example, "Scene 3 of 12|Title|Subtitle" gives the small count line, the large
            // title and the subtitle line. A title with no '|' yields two lines.
            string[] p = reelCard.Split('|');
            GUIStyle small1 = new GUIStyle(small); small1.alignment = TextAnchor.MiddleCenter; small1.fontSize = 20;
            small1.normal.textColor = new Color(0.72f, 0.66f, 0.5f, ct);
            GUIStyle big = new GUIStyle(bold); big.alignment = TextAnchor.MiddleCenter; big.fontSize = 46;
            big.normal.textColor = new Color(1f, 0.88f, 0.55f, ct);
            GUIStyle l3 = new GUIStyle(small); l3.alignment = TextAnchor.MiddleCenter; l3.fontSize = 22;
            l3.normal.textColor = new Color(0.85f, 0.83f, 0.8f, ct);
            GUI.Label(new Rect(0, 250, 1280, 30), p[0], small1);
            if (p.Length > 1) GUI.Label(new Rect(0, 290, 1280, 70), p[1], big);
            if (p.Length > 2) GUI.Label(new Rect(0, 372, 1280, 34), p[2], l3);
        }

        /// <summary>
        /// Plays the scenes of ReelOrder in turn, or only those named in a comma-separated list;
        /// names not in ReelOrder are ignored. Each scene gets a 3.2 s card and then plays, either
        /// as a registered film or through ReelOld. It stops early if the credits or the pit open.
        /// </summary>
        private IEnumerator FilmReel(string only = null)
        {
            FilmsRegister();
            filmReel = true;
            reelShow = false;
            if (reelSaveJson == null)
                try { reelSaveJson = JsonUtility.ToJson(Capture()); } catch (Exception) { }
            string[] pick = only == null || only.Length == 0 ? null : only.Split(',');
            // The count covers only the picked ids, so cards read "Scene 2 of 3" for a three-id
            // pick.
            int total = 0; foreach (string x in ReelOrder) if (pick == null || Array.IndexOf(pick, x) >= 0) total++;
            int at = 0;
            foreach (string id in ReelOrder)
            {
                if (pick != null && Array.IndexOf(pick, id) < 0) continue;
                at++;
                float w0 = Time.unscaledTime;
                while ((filmOn || state != State.Explore) && Time.unscaledTime - w0 < 6f) yield return null;
                if (filmOn) FilmEnd();
                // Namtar, held, has become the scene for the stage it just
                // settled into; everything else earns a clean set.
                if (id != "namtar" || !reelKeep) ReelClean();
                yield return new WaitForSecondsRealtime(0.9f); // the world settling

                // A wide title card, then the scene behind it
                string name; FilmTitles.TryGetValue(id, out name);
                reelCard = "Scene " + at + " of " + total + "|" + (name ?? id);
                reelCardT0 = Time.unscaledTime;
                ChapterMark((name ?? id).Replace("|", " - "));
                Debug.Log("[Reel] " + at + "/" + total + " " + id + " start");
                float t0 = Time.unscaledTime;
                // An id with no registered film is played by ReelOld.
                bool old = !films.ContainsKey(id);
                reelZone = null;
                if (!old && ReelZones.TryGetValue(id, out reelZone)) ZoneScore.Request(reelZone);
                // The reload happens behind the card, so the set is ready before the card lifts.
                if (old && !(id == "namtar" && reelKeep)) ReelReload(); // the next set is already the journey's
                while (Time.unscaledTime - t0 < 3.2f)
                    yield return null;
                // A film starts as the card clears, and reelInT0 starts its 1 s fade-up.
                if (!old) { reelCard = null; reelInT0 = Time.unscaledTime; }
                if (old)
                {
                    yield return ReelOld(id);
                    // The snapshot taken here is what DrawReelCard dissolves over the next card.
                    ReelFreeze(); // a cut: the old scene dissolving over it
                    reelShow = false;
                    if (!creditsOpen && !pitOn && !reelKeep) ReelClean();
                }
                else
                {
                    yield return films[id]();
                    // If the cut is left hanging, end it here so the next
                    // set's loader-watch cannot freeze the reel mid-run.
                    if (filmOn) FilmEnd();
                }
                Debug.Log("[Reel] " + id + " done " + (Time.unscaledTime - t0).ToString("0.0") +
                    " s, state " + state + " hall " + hallOn + " arena " + arenaOn +
                    " map " + (map != null ? map.id : -1));
                if (creditsOpen || pitOn) break;
            }
            // A single-scene run quits here rather than returning to the journey.
            if (reelQuit && !creditsOpen && !pitOn)
            {
                yield return new WaitForSecondsRealtime(1.3f);
                Application.Quit();
                yield break;
            }
            if (!creditsOpen && !pitOn)
            {
                yield return new WaitForSecondsRealtime(1.2f);
                // The reel leaves the game in the saved journey's state.
                ReelReload();
            }
            filmReel = false;
            reelCard = null;
            reelShow = false;
            reelZone = null; // a run ended mid-scene must not keep the toast
            Say("That was the last scene.");
        }

        /// <summary>
        /// Marks a film as seen when its trigger has already happened in this save, so FilmTick
        /// does not replay it. Arrival at map 73 or 77 counts for "arrive77".
        /// </summary>
        private void FilmsPrime()
        {
            filmPrimed = true;
            if (PartyHolds("Golden Boots") || Fl(106)) beatsSeen.Add("film_boots");
            if (Fl(13)) beatsSeen.Add("film_eyes");
            if (Fl(15)) beatsSeen.Add("film_forge");
            if (QuestStage("low") > 0) beatsSeen.Add("film_marrowmeet");
            if (PartyHolds("Dragon Gem") || Fl(137)) beatsSeen.Add("film_lansk");
            foreach (int m in new int[] { 81, 87, 90 })
                if (Seen(m)) beatsSeen.Add("film_arrive" + m);
            if (Seen(73) || Seen(77)) beatsSeen.Add("film_arrive77");
        }

        /// <summary>
        /// Starts at most one map-triggered film per call, and only while the player is exploring
        /// freely with no script, movement, beat, arena, pit or held tour beat in the way. The
        /// first qualifying call only primes the seen set.
        /// </summary>
        private void FilmTick()
        {
            if (filmOn || map == null || vm == null || state != State.Explore ||
                ScriptRunning || scriptFinishing || arenaOn || pitOn || Moving() ||
                beatOpenFlag || tourHideHud || BeatsHeldBackForTour()) return; // a guided tour runs beat by beat: the card waits its turn
            if (!filmPrimed) { FilmsPrime(); return; }
            // The tour's mode 4 warp: one film, by id, start to final frame,
            // exactly as it plays to a player
            if (warpReel != null && !filmReel)
            {
                // The request is cleared before it is acted on, so an unknown id is reported once,
                // not every frame.
                string one = warpReel; warpReel = null;
                FilmsRegister();
                if (one.Length == 0 || films.ContainsKey(one)) StartCoroutine(FilmReel(one.Length == 0 ? null : one));
                else Say("No film called " + one + ".");
                return; // a film that will not warp must not repeat, every frame, forever
            }
            if (filmReel) return;
            // Each film is marked seen before it is asked to play.
            if (map.id == 78 && !beatsSeen.Contains("film_boots") && PartyHolds("Golden Boots"))
            { beatsSeen.Add("film_boots"); PlayFilm("boots"); return; }
            if (map.id == 85 && !beatsSeen.Contains("film_eyes") && Fl(13))
            { beatsSeen.Add("film_eyes"); PlayFilm("eyes"); return; }
            if (map.id == 86 && !beatsSeen.Contains("film_forge") && Fl(15))
            { beatsSeen.Add("film_forge"); PlayFilm("forge"); return; }
            if (map.id == 108 && !beatsSeen.Contains("film_lansk") && PartyHolds("Dragon Gem"))
            { beatsSeen.Add("film_lansk"); PlayFilm("lansk"); return; }
            if ((map.id == 81 || map.id == 87 || map.id == 90) &&
                beatsSeen.Add("film_arrive" + map.id)) { PlayFilm("arrive" + map.id); return; }
            if ((map.id == 73 || map.id == 77) && beatsSeen.Add("film_arrive77"))
                PlayFilm("arrive77");
        }

        /// <summary>
        /// Turns certain story beats into films. It returns false when the beat has no film, a film
        /// is already running, the arena or pit is open, or the map does not match. The beat then
        /// takes its normal course. Otherwise the beat is opened only after the film ends.
        /// </summary>
        private bool FilmForBeat(Beat b)
        {
            string id = b.id == "dwarvesawake" ? "dwarves" : b.id == "sword" ? "sword" : b.id == "byzcamp99" ? "camp" : b.id == "dilmun" ? "escape" : b.id == "mountain" ? "fall" : b.id == "irkallafree" ? IrkallaStageId : b.id == "sunken" ? "sunken" : b.id == "dwarfvalley" ? "valley" : null;
            if (id == null || filmOn || arenaOn || pitOn) return false;
            // The Irkalla and sword films play only on the final map, and the dwarves film only on
            // map 86.
            if (id == IrkallaStageId) { if (map == null || map.id != FinalMapId) return false; }
            if (id == "dwarves") { if (map == null || map.id != 86) return false; }
            if (id == "sword") { if (map == null || map.id != FinalMapId) return false; }
            if (id == IrkallaStageId)
                return PlayFilm(id, () =>
                {
                    // The Irkalla film's continuation runs IrkallaGone before opening the beat.
                    // Its sting's third argument is always 1.
                    IrkallaGone();
                    beat = b;
                    beatStart = Time.unscaledTime;
                    beatOpenFlag = true;
                    beatReplay = false;
                    Say(b.title + ".");
                    Sfx.Play(b.sting, 0.8f, 1f);
                });
            return PlayFilm(id, () =>
            {
                beat = b;
                beatStart = Time.unscaledTime;
                beatOpenFlag = true;
                beatReplay = false;
                Say(b.title + ".");
                // The sting's third argument is 1 for milestone beats and 0.55 otherwise.
                Sfx.Play(b.sting, 0.8f, b.milestone ? 1f : 0.55f);
            });
        }

        /// <summary>
        /// An explicit filmHero wins. Otherwise the name comes from the first living hero who was
        /// not summoned, and a generic phrase is used when there is none.
        /// </summary>
        private string FilmHeroName()
        {
            if (!string.IsNullOrEmpty(filmHero)) return filmHero;
            foreach (Hero h in party) if (h != null && h.Alive && !h.summoned) return h.name;
            return "The first of you";
        }

    }
}
