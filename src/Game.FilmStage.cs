/*
 * Stages cutscenes ("films") for Game, and also builds the ferry scenery and lets chargeable items
 * cast combat spells. FilmBegin saves the player's camera pose, picks or builds a root for the
 * scene (the existing hall, a staged room that hides the dungeon, or a plain root at the world
 * origin) and starts FilmCamLoop. That loop runs every frame until FilmEnd and eases the camera
 * toward the filmPos, filmLook and filmFov targets set by FilmCam and FilmDolly. FilmSay and
 * FilmNote set the caption fields that DrawFilm types out on screen. The Film* builders parent
 * their objects under filmRoot through FR, so FilmEnd destroys them along with it, except in the
 * hall, whose root is kept. FilmEnd then restores the dungeon, its lighting and the saved camera
 * pose.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace DragonWars
{
public partial class Game : MonoBehaviour
{
    /// <summary>
    /// Field of view that FilmEnd puts back on the camera, whichever way the film ran.
    /// </summary>
    const float BaseFov = 60f;
    float filmBars;
    Vector3 filmBase;
    float filmBlack;
    string filmCap;
    bool filmCapHold;
    float filmCapT0;
    float filmCapTilt;
    bool filmCutNow;
    bool filmInHall;
    bool filmNext;
    GameObject filmRoot;
    int filmSavedDir;
    Vector3 filmSavedTarget;
    float filmSavedYaw;
    bool filmSkipAll;
    bool filmStaged;
    float filmWhite;
    string filmWho;
    int spellPower;
    Light torch;
    float uiBlockedUntil;

    void FerryBuild()
    {
        // Builds only on the map whose id is 70, and only once a dungeon exists; in every other
        // case it returns at once.
        if (map == null || map.id != 70 || dungeon == null) return;
        Vector3 at = DungeonBuilder.CellCenter(FerryX, 12);
        // The ferry is a child of the dungeon, so a staged film that deactivates the dungeon hides
        // the ferry as well.
        Transform origin = new GameObject("Ferry").transform; origin.SetParent(dungeon.transform, false); origin.position = at;
        Material wood = Scenery.Lit(new Color(0.45f, 0.31f, 0.18f), 0.10f);
        Material frame = Scenery.Lit(new Color(0.28f, 0.19f, 0.11f), 0.10f);
        Material brass = Scenery.Lit(new Color(0.62f, 0.55f, 0.38f), 0.05f);
        PitBox(origin, new Vector3(0.2f, 0.07f, 0), new Vector3(2.2f, 0.10f, 1.5f), wood);
        // Six cross planks, 0.4 apart, from local x -0.8 to 1.2 across the deck.
        for (int i = 0; i < 6; i++) PitBox(origin, new Vector3(-0.8f + i * 0.4f, 0.13f, 0), new Vector3(0.05f, 0.02f, 1.5f), frame);
        foreach (float z in new float[] { -0.7f, 0.7f })
        {
            // One pair of posts for each side of the quay, at local z -0.7 and 0.7.
            PitBox(origin, new Vector3(1.15f, 0.45f, z), new Vector3(0.12f, 0.9f, 0.12f), frame);
            PitBox(origin, new Vector3(-0.5f, 0.35f, z), new Vector3(0.10f, 0.7f, 0.1f), frame);
        }
        // The rowing boat.
        Transform b = new GameObject("Rowing boat").transform; b.SetParent(origin, false);
        b.localPosition = new Vector3(1.55f, -0.02f, 0);
        PitBox(b, new Vector3(0, 0.12f, 0), new Vector3(1.0f, 0.10f, 1.9f), wood);
        // These offsets go into x, so they place the long side rails at local x ±0.46 along the
        // hull.
        foreach (float z in new float[] { -0.46f, 0.46f }) PitBox(b, new Vector3(z, 0.30f, 0), new Vector3(0.08f, 0.34f, 1.9f), frame);
        // End boards at local z ±0.98, closing the hull at bow and stern.
        foreach (float x in new float[] { -1f, 1f })
            PitBox(b, new Vector3(0, 0.30f, x * 0.98f), new Vector3(0.95f, 0.34f, 0.08f), frame);
        foreach (float z in new float[] { -0.4f, 0.4f })
            PitBox(b, new Vector3(0, 0.34f, z), new Vector3(0.9f, 0.05f, 0.20f), wood);
        PitBox(b, new Vector3(0, 0.8f, -0.85f), new Vector3(0.05f, 1.2f, 0.05f), frame);
        // The light sits at the top of the pole from the line above; the glowing box on the
        // following lines marks the same point.
        var lamp = new GameObject("Ferry lantern").AddComponent<Light>(); lamp.transform.SetParent(b, false);
        lamp.transform.localPosition = new Vector3(0, 1.35f, -0.85f); lamp.type = LightType.Point; lamp.range = 6f;
        lamp.intensity = 1.1f; lamp.color = new Color(1f, 0.72f, 0.4f);
        PitBox(b, new Vector3(0, 1.35f, -0.85f), new Vector3(0.12f, 0.16f, 0.12f), Scenery.Lit(new Color(1f, 0.8f, 0.45f), 0.8f));
        PitBox(origin, new Vector3(1.2f, 0.18f, 0), new Vector3(0.5f, 0.025f, 0.03f), brass); // a chain
        // The ferryman stands on the quay beside the boat.
        GameObject f = Scenery.Person(origin, new Vector3(0.10f, 0.12f, 0.35f), -90f, 77, Scenery.Role.Peasant, "boatman ferryman");
        if (f != null) f.name = "Ferryman";
        // FerryBob is given the boat's starting local height, -0.02, as its base.
        b.gameObject.AddComponent<FerryBob>().baseY = b.localPosition.y;
    }
    SpellDef ItemSpell(Item it)
    {
        if (it == null || !it.Chargeable) return null;
        // Looks the template up by name first, then by Title; a null name or title is swapped for
        // "" because Dictionary throws on a null key. Byte 6 of the template holds the spell id.
        byte[] t; if (!itemTemplates.TryGetValue(it.name ?? "", out t) && !itemTemplates.TryGetValue(it.Title ?? "", out t)) return null;
        // An id beyond the end of SpellIdNames, or a null entry, means the item casts nothing.
        int id = t[6]; string sn = id < SpellIdNames.Length ? SpellIdNames[id] : null;
        if (sn == null) return null;
        SpellDef d = Spells.ForScroll(sn);
        // Only spells usable in combat that are not summons are offered; anything else returns
        // null.
        return d != null && d.InCombat && d.kind != SpellKind.Summon ? d : null;
    }
    /// <summary>
    /// Titles that start with "Dragon" give power 3 and every other item gives 2; PickItemSpell
    /// uses this only for spells marked variable.
    /// </summary>
    static int ItemSpellPower(Item it) { return it != null && it.Title != null && it.Title.StartsWith("Dragon") ? 3 : 2; }
    void PickItemSpell(Item it, SpellDef sp)
    {
        // Closes the item menu and records castingItem, which SpendItemCharge reads later.
        Hero h = Acting; itemMenu = false; combatItem = null;
        castingItem = it; spell = sp; spellPower = sp.variable ? ItemSpellPower(it) : sp.power;
        // Spells aimed at a foe wait for a target chosen among the living foes, and ally spells
        // wait for an ally pick. All others are cast at once and the hero's turn ends.
        if (sp.NeedsFoe) BeginAction(Pending.SpellFoe, foes.FindAll(f => f.Alive).Count);
        else if (sp.NeedsAlly) pending = Pending.SpellAlly;
        else { CastSpell(h, sp, spellPower, null, null); EndHeroTurn(); }
    }
    void SpendItemCharge()
    {
        // Does nothing if no item is being used to cast.
        Item it = castingItem; if (it == null) return;
        // The count is clamped so it never drops below zero.
        it.charges = Mathf.Max(0, it.charges - 1);
        Say("The " + it.Title + " has " + it.charges + " of " + it.maxCharges + " charges left.");
    }
    /// <summary>
    /// Usable only between FilmBegin and FilmEnd, while filmRoot is set.
    /// </summary>
    Transform FR { get { return filmRoot.transform; } }
    void FilmBegin(string name, bool staged, int sky = 0, bool inHall = false)
    {
        filmOn = true; filmName = name; filmStaged = staged; filmInHall = inHall; filmSkipAll = filmNext = false;
        filmCap = filmWho = null; filmCapHold = false; filmBars = filmWhite = filmBlack = filmShake = 0;
        filmEase = 2.2f; filmFlicker.Clear(); filmFlickerBase.Clear(); filmLoose.Clear();
        // Closes every panel and clears any walk route, so nothing left over moves the party while
        // the film plays.
        sheetOpen = false; placesOpen = false; chartOpen = false; journalOpen = false; walkDirs.Clear(); walkTarget = resumeTarget = null; pendingTransfer = null; questDlg = null;
        // FilmEnd restores this pose, except after a hall film.
        filmSavedTarget = targetPos; filmSavedYaw = targetYaw; filmSavedDir = dir;
        // The hall is used only if hallRoot exists; otherwise the staged or plain branch below is
        // taken.
        filmInHall = inHall && hallRoot != null;
        // A hall film reuses hallRoot, which FilmEnd keeps rather than destroys.
        if (filmInHall) { filmRoot = hallRoot; filmBase = pitOrigin; }
        else if (staged)
        {
            filmRoot = new GameObject("Film " + name); filmBase = pitOrigin; filmRoot.transform.position = filmBase;
            // Another world for the frame: the dungeon steps aside, the camera gets the room's own atmosphere.
            if (dungeon != null) dungeon.SetActive(false);
            if (torch != null) torch.enabled = false;
            // Staged rooms draw much farther than the dungeon; FilmEnd puts the far plane back to
            // 80.
            cam.farClipPlane = 700f;
            hallCast.Clear(); hallModels.Clear();
            // Sky 1 or 2 builds the pit sky, and 2 passes true; 0 gives a dark room with flat
            // ambient light and exponential fog.
            if (sky > 0) PitSky(sky == 2);
            else
            {
                cam.clearFlags = CameraClearFlags.SolidColor; cam.backgroundColor = new Color(0.02f, 0.02f, 0.03f);
                RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Flat;
                RenderSettings.ambientLight = new Color(0.20f, 0.19f, 0.20f);
                RenderSettings.fog = true; RenderSettings.fogMode = FogMode.Exponential;
                RenderSettings.fogDensity = 0.012f; RenderSettings.fogColor = new Color(0.04f, 0.04f, 0.05f);
            }
        }
        else { filmRoot = new GameObject("Film " + name); filmBase = Vector3.zero; filmRoot.transform.position = Vector3.zero; }
        // Camera targets are kept relative to filmBase. The look point is set 5 units ahead so
        // that the first frame matches the current view.
        filmPos = cam.transform.position - filmBase; filmLook = filmPos + cam.transform.forward * 5f; filmFov = filmFovNow = cam.fieldOfView;
        filmRot = cam.transform.rotation;
        // Music is lowered to 0.9 during a reel and to 0.45 otherwise.
        Music.Duck = filmReel ? 0.9f : 0.45f;
        Debug.Log("[Film] begin " + name);
        if (filmReel) reelInT0 = Time.unscaledTime;
        StartCoroutine(FilmCamLoop());
    }
    void FilmEnd()
    {
        // A second call does nothing.
        if (!filmOn) return;
        Debug.Log("[Film] end " + filmName + (filmSkipAll ? " (skipped)" : "")); if (filmReel) ReelFreeze();
        filmOn = false; filmCap = filmWho = null; filmBars = filmWhite = filmBlack = filmShake = 0;
        // Restores full music volume and a time scale of 1, in case a scene changed it.
        Music.Duck = 1f; Time.timeScale = 1f;
        foreach (GameObject g in filmLoose) if (g != null) Destroy(g); filmLoose.Clear();   // any memento whose scene was cut short
        filmFlicker.Clear(); filmFlickerBase.Clear();
        if (filmRoot != null && !filmInHall) Destroy(filmRoot);
        filmRoot = null;
        if (filmInHall)
        {
            // Leaving a hall film parks the camera at hallPark facing yaw 0, rather than at the
            // saved pose.
            targetPos = pitOrigin + hallPark; targetYaw = yaw = 0; dir = 0;
            cam.transform.position = targetPos; cam.transform.rotation = Quaternion.Euler(0, targetYaw, 0);
            cam.fieldOfView = BaseFov;
        }
        else
        {
            if (filmStaged)
            {
                // Undoes what a staged FilmBegin did: removes the pit sky and storm, and brings
                // back the dungeon, torch, atmosphere and the far plane of 80.
                if (pitSkyRoot != null) Destroy(pitSkyRoot); pitStorm = false; pitStorm01 = 0;
                hallCast.Clear(); hallModels.Clear();
                if (dungeon != null) dungeon.SetActive(true);
                if (torch != null) torch.enabled = true;
                if (map != null) DungeonBuilder.Atmosphere(map.id, cam, torch);
                cam.farClipPlane = 80f;
            }
            targetPos = filmSavedTarget; targetYaw = yaw = filmSavedYaw; dir = filmSavedDir;
            cam.transform.position = targetPos; cam.transform.rotation = Quaternion.Euler(0, yaw, 0);
            cam.fieldOfView = BaseFov;
        }
        // Starts a fade and blocks UI input for 0.4 seconds of unscaled time.
        fade = 1f; moveKeyGuard = true; uiBlockedUntil = Time.unscaledTime + 0.4f;
    }
    IEnumerator FilmCamLoop()
    {
        while (filmOn)
        {
            // Unscaled time keeps the camera moving whatever Time.timeScale a scene sets.
            float dt = Time.unscaledDeltaTime;
            // Any of these presses raises filmNext, which FilmSay consumes.
            if (Input.GetKeyDown(KeyCode.Space) || Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter) || Input.GetMouseButtonDown(0)) filmNext = true;
            // The director's curve, in the rig's own space.
            Vector3 wp = cam.transform.position - filmBase;
            // Each frame closes the fraction dt·filmEase of the gap. At 60 fps with the default
            // ease of 2.2, that is about 3.7% a frame. A cut jumps straight to the target.
            Vector3 from = filmCutNow ? filmPos : Vector3.Lerp(wp, filmPos, Mathf.Clamp01(dt * filmEase));
            // Guards LookRotation against a zero vector when the look point sits on the camera.
            Vector3 fwd = filmLook - from; if (fwd.sqrMagnitude < 1e-4f) fwd = Vector3.forward;
            filmCapTilt = Mathf.MoveTowards(filmCapTilt, filmCap != null ? 1f : 0f, dt * 1.5f);
            // While a caption shows, the view pitches down by up to 0.14 of the FOV, which is 8.4°
            // at 60°. filmCapTilt reaches 1 in about 0.67 s.
            Quaternion wantRot = Quaternion.LookRotation(fwd) * Quaternion.Euler(filmFovNow * 0.14f * filmCapTilt, 0, 0);
            // Rotation eases a little faster than position, at filmEase + 0.8.
            filmRot = filmCutNow ? wantRot : Quaternion.Slerp(filmRot, wantRot, Mathf.Clamp01(dt * (filmEase + 0.8f)));
            filmFovNow = filmCutNow ? filmFov : Mathf.Lerp(filmFovNow, filmFov, Mathf.Clamp01(dt * 3f));
            // A cut lasts for one frame only.
            filmCutNow = false;
            // Shake adds random jitter and decays by 0.25 per second below.
            Vector3 shake = filmShake > 0.0005f ? Random.insideUnitSphere * filmShake : Vector3.zero;
            cam.transform.position = filmBase + from + shake; cam.transform.rotation = filmRot; cam.fieldOfView = filmFovNow;
            // targetPos follows the rig without the shake.
            targetPos = filmBase + from;
            filmShake = Mathf.MoveTowards(filmShake, 0, dt * 0.25f);
            // The letterbox bars grow in over 0.625 s, and a white flash fades at 1.1 per second.
            filmBars = Mathf.MoveTowards(filmBars, 1, dt * 1.6f); filmWhite = Mathf.MoveTowards(filmWhite, 0, dt * 1.1f);
            float t = Time.unscaledTime;
            for (int i = 0; i < filmFlicker.Count; i++)
                if (filmFlicker[i] != null)
                    filmFlicker[i].intensity = filmFlickerBase[i] * (0.78f + Mathf.PerlinNoise(t * 4.5f + i * 3.1f, 0.4f) * 0.44f);
            yield return null;
        }
    }
    /// <summary>
    /// With straight set, the next loop frame snaps to these targets instead of easing toward them.
    /// </summary>
    void FilmCam(Vector3 pos, Vector3 look, float fov, bool straight = false) { filmPos = pos; filmLook = look; filmFov = fov; if (straight) filmCutNow = true; }
    IEnumerator FilmWait(float s)
    {
        // Ends early if the scene is skipped or the film ends.
        for (float t0 = 0; t0 < s && !filmSkipAll && filmOn; t0 += Time.unscaledDeltaTime) yield return null;
    }
    IEnumerator FilmRun(float dur, System.Action<float> frame)
    {
        for (float t0 = 0; t0 < dur && !filmSkipAll && filmOn; t0 += Time.unscaledDeltaTime)
        {
            // Passes progress from 0 to 1. The final call at 1 runs even after a skip, so every
            // animation reaches its end state.
            frame(Mathf.Clamp01(t0 / dur)); yield return null;
        }
        frame(1f);
    }
    IEnumerator FilmDolly(float dur, Vector3 p0, Vector3 l0, Vector3 p1, Vector3 l1, float fov0 = -1, float fov1 = -1)
    {
        // The start is cut into place. A fov0 of zero or less keeps the current target FOV.
        FilmCam(p0, l0, fov0 > 0 ? fov0 : filmFov, true);
        yield return FilmRun(dur, k => {
            float e = Ease(k);
            filmPos = Vector3.Lerp(p0, p1, e); filmLook = Vector3.Lerp(l0, l1, e);
            // The FOV is animated only when both fov0 and fov1 are given.
            if (fov0 > 0 && fov1 > 0) filmFov = Mathf.Lerp(fov0, fov1, e);
        });
    }
    IEnumerator FilmSay(string who, string text)
    {
        filmWho = who; filmCap = text; filmCapT0 = Time.unscaledTime; filmNext = false; filmCapHold = true;
        // Reading time used by self-test runs: length/30 + 1.2 seconds, clamped to 2.2–7. For
        // example, 60 characters give 3.2 s.
        float read = Mathf.Clamp(text.Length / 30f + 1.2f, 2.2f, 7f);
        while (!filmSkipAll && filmOn)
        {
            float age = Time.unscaledTime - filmCapT0;
            if (filmNext)
            {
                filmNext = false;
                // Presses in the first 0.35 s are ignored. A press while the text is still typing
                // moves filmCapT0 back 1000 s so that it shows in full; a press once it is fully
                // shown closes the caption.
                if (age > 0.35f) { if (FilmShown() >= text.Length) break; filmCapT0 = Time.unscaledTime - 1000f; }
            }
            // Automated and video runs move on by time instead of waiting for input.
            if ((selfTestRun || videoRun) && age > (videoRun ? ReadSecs(text, 3f, 20f) : read)) break;
            yield return null;
        }
        filmCap = filmWho = null; filmCapHold = false; filmNext = false;
    }
    void FilmNote() { FilmNote(null); }
    /// <summary>
    /// Shows a caption without waiting for it and without the "go on" prompt; the overload with no
    /// arguments clears the caption.
    /// </summary>
    void FilmNote(string text, string who = null) { filmWho = who; filmCap = text; filmCapT0 = Time.unscaledTime; filmCapHold = false; }
    /// <summary>
    /// Typewriter effect at 60 characters per second, capped at the caption length.
    /// </summary>
    int FilmShown() { return filmCap == null ? 0 : Mathf.Clamp((int)((Time.unscaledTime - filmCapT0) * 60f), 0, filmCap.Length); }
    void DrawFilm()
    {
        // The rects treat the screen as 720 high with its centre at x 640, and they reach far past
        // both sides so that any width is covered.
        if (filmBlack > 0.001f) { GUI.color = new Color(0, 0, 0, Mathf.Clamp01(filmBlack)); GUI.DrawTexture(new Rect(-3000, -10, 7300, 740), white); }
        if (filmWhite > 0.001f) { GUI.color = new Color(0.96f, 0.97f, 1f, Mathf.Clamp01(filmWhite)); GUI.DrawTexture(new Rect(-3000, -10, 7300, 740), white); }
        GUI.color = Color.black;
        // The bars reach 58 high when filmBars is 1, eased in by smoothstep.
        float bh = 58f * Mathf.SmoothStep(0, 1, filmBars);
        GUI.DrawTexture(new Rect(-3000, -10, 7300, bh + 10), white);
        GUI.DrawTexture(new Rect(-3000, 720 - bh, 7300, bh + 10), white);
        GUI.color = Color.white;
        if (filmCap != null)
        {
            var cs = new GUIStyle(body) { fontSize = 21, wordWrap = true, alignment = TextAnchor.UpperCenter };
            cs.normal.textColor = new Color(0.95f, 0.92f, 0.85f);
            float cw = 900f;
            float kch = cs.CalcHeight(new GUIContent(filmCap), cw - 48f);
            // Box height is the text height plus 30, plus 30 more when a speaker is named, plus 24
            // when the prompt line is shown.
            float box = kch + (filmWho != null ? 60 : 30) + (filmCapHold ? 24 : 0);
            // The box bottom sits at 652, just above the full lower bar, which starts at 662.
            Rect cr = new Rect(640 - cw * 0.5f, 652 - box, cw, box);
            GUI.color = new Color(0.04f, 0.03f, 0.05f, 0.84f); GUI.DrawTexture(cr, white);
            GUI.color = new Color(0.85f, 0.65f, 0.3f, 0.9f);
            GUI.DrawTexture(new Rect(cr.x, cr.y, cw, 2), white); GUI.DrawTexture(new Rect(cr.x, cr.yMax - 2, cw, 2), white);
            GUI.color = Color.white;
            float y = cr.y + 12f;
            if (filmWho != null)
            {
                var ws = new GUIStyle(title) { fontSize = 22, alignment = TextAnchor.UpperCenter };
                ws.normal.textColor = new Color(0.97f, 0.80f, 0.4f);
                GUI.Label(new Rect(cr.x, y, cw, 30), filmWho, ws); y += 32;
            }
            // Only the characters typed so far are drawn.
            GUI.Label(new Rect(cr.x + 24, y, cw - 48, kch + 6), filmCap.Substring(0, FilmShown()), cs);
            // The prompt appears once the text is fully shown and blinks: visible for 0.95 s of
            // every 1.4 s.
            if (filmCapHold && FilmShown() >= filmCap.Length && Mathf.Repeat(Time.unscaledTime, 1.4f) < 0.95f)
            {
                var ns = new GUIStyle(small) { alignment = TextAnchor.MiddleCenter, fontSize = 14 }; ns.normal.textColor = new Color(0.75f, 0.73f, 0.7f);
                GUI.Label(new Rect(cr.x, cr.yMax - 26, cw, 22), "Space or click to go on", ns);
            }
        }
        DrawTavernNames();
        var sk = new GUIStyle(small) { alignment = TextAnchor.MiddleRight, fontSize = 13 }; sk.normal.textColor = new Color(0.6f, 0.58f, 0.58f);
        // The skip hint is left out of video runs.
        if (!videoRun) GUI.Label(new Rect(900, 694, 364, 22), "Esc: skip the scene", sk);
        DrawReelCard();
    }
    // A point light for a directed frame, optionally flickering.
    Light FilmLight(Vector3 pos, Color c, float range, float intensity, bool flicker = false)
    {
        var g = new GameObject("Film light"); g.transform.SetParent(FR, false); g.transform.localPosition = pos;
        var l = g.AddComponent<Light>(); l.type = LightType.Point; l.range = range; l.intensity = intensity; l.color = c;
        // filmFlicker and filmFlickerBase are parallel lists; index i in one matches index i in
        // the other, as FilmCamLoop reads them.
        if (flicker) { filmFlicker.Add(l); filmFlickerBase.Add(intensity); }
        return l;
    }
    // The frame's sun or moon, shadowed. It is dimmed under the pit sky.
    Light FilmSun(Vector3 euler, Color c, float intensity)
    {
        var g = new GameObject("Film sun"); g.transform.SetParent(FR, false); g.transform.localRotation = Quaternion.Euler(euler);
        // Cut to 35% of the given intensity under the pit sky.
        if (pitSkyRoot != null) intensity *= 0.35f;
        var l = g.AddComponent<Light>(); l.type = LightType.Directional; l.intensity = intensity; l.color = c;
        l.shadows = LightShadows.Soft; l.shadowStrength = 0.7f;
        return l;
    }
    // A flat disc, its UVs radial or tiled.
    static Mesh FilmDisc(float r, float y, int seg, float tile = 0)
    {
        var v = new List<Vector3>(); var uv = new List<Vector2>(); var tri = new List<int>();
        // Centre vertex of a triangle fan. Radial UVs put it at 0.5,0.5; tiled UVs use the
        // position divided by tile.
        v.Add(new Vector3(0, y, 0)); uv.Add(tile > 0 ? Vector2.zero : new Vector2(0.5f, 0.5f));
        // Makes seg + 1 rim vertices. The first and last coincide, giving the seam its own UVs.
        for (int i = 0; i <= seg; i++)
        {
            float t = i / (float)seg * Mathf.PI * 2;
            Vector3 p = new Vector3(Mathf.Sin(t) * r, y, Mathf.Cos(t) * r);
            v.Add(p); uv.Add(tile > 0 ? new Vector2(p.x / tile, p.z / tile) : new Vector2(0.5f + Mathf.Sin(t) * 0.5f, 0.5f + Mathf.Cos(t) * 0.5f));
        }
        // Each triangle joins the centre to two neighbouring rim vertices.
        for (int i = 0; i < seg; i++) { tri.Add(0); tri.Add(1 + i); tri.Add(2 + i); }
        return PitMesh(v, uv, tri);
    }
    static Material FilmStone(Color c, int seed, float tu, float tv)
    { var m = new Material(Shader.Find("Standard")) { mainTexture = ProceduralArt.Bricks(c, seed), mainTextureScale = new Vector2(tu, tv) }; m.SetFloat("_Glossiness", 0.08f); return m; }
    static Material FilmMat(Color c, float gloss = 0.1f, float metal = 0f)
    { var m = new Material(Shader.Find("Standard")) { color = c }; m.SetFloat("_Glossiness", gloss); m.SetFloat("_Metallic", metal); return m; }
    static Material FilmGlow(Color c, float power)
    { Material m = new Material(Shader.Find("Standard")) { color = c }; m.EnableKeyword("_EMISSION"); m.SetColor("_EmissionColor", c * power); return m; }
    GameObject FilmBox(Vector3 pos, Vector3 size, Material m, Transform parent = null)
    { return PitBox(parent != null ? parent : FR, pos, size, m); }
    GameObject FilmPrim(PrimitiveType t, Vector3 pos, Vector3 scale, Material m, Transform parent = null)
    { var g = GameObject.CreatePrimitive(t); Destroy(g.GetComponent<Collider>()); g.transform.SetParent(parent != null ? parent : FR, false); g.transform.localPosition = pos; g.transform.localScale = scale; g.GetComponent<Renderer>().sharedMaterial = m; return g; }
    void FilmColumn(Vector3 p, float h, float r, Material m)
    {
        // The shaft tapers to 0.86 of its radius, starts 0.30 up and spans h - 0.4, between a base
        // box and a cap box.
        var g = PitObj("Column", FR, PitCone(r, r * 0.86f, 0.30f, h - 0.4f, 16, true, false, 3f), m); g.transform.localPosition = p;
        FilmBox(p + Vector3.up * 0.15f, new Vector3(r * 2.8f, 0.3f, r * 2.8f), m);
        FilmBox(p + Vector3.up * (h - 0.2f), new Vector3(r * 2.7f, 0.4f, r * 2.7f), m);
    }
    void FilmBrazier(Vector3 p, float height, Material stone, float fire = 2.2f, Color? light = null)
    {
        FilmBox(p + Vector3.up * height * 0.5f, new Vector3(0.6f, height, 0.6f), stone);
        FilmPrim(PrimitiveType.Cylinder, p + Vector3.up * (height + 0.1f), new Vector3(1.05f, 0.12f, 1.05f), stone);
        HallFlame(FR, p + Vector3.up * (height + 0.22f), fire);
        // A flickering light 1.2 above the bowl, warm orange unless a colour is given.
        FilmLight(p + Vector3.up * (height + 1.2f), light ?? new Color(1f, 0.62f, 0.3f), 14f, 1.5f, flicker: true);
    }
    // A film player; townsfolk ("NPC_" keys) get relaxed hands.
    GameObject FilmActor(string name, string key, Vector3 pos, float yaw, float height)
    {
        var g = HallActor(FR, name, key, pos, yaw, height);
        // Only cast keys that start with "NPC_" get relaxed hands.
        if (g != null && key != null && key.StartsWith("NPC_"))
            foreach (var rig in g.GetComponentsInChildren<NpcHands>(true)) rig.relax = true;
        return g;
    }
    FoeModel FilmModel(string name) { FoeModel fm; return hallModels.TryGetValue(name, out fm) ? fm : null; }
    NpcHands FilmActing(string name)
    {
        // Returns null for a name not in hallCast or for a destroyed actor.
        GameObject g; if (!hallCast.TryGetValue(name, out g) || g == null) return null;
        return g.GetComponentInChildren<NpcHands>(true);
    }
    // A party member's offset, blended from the line to the column formation.
    Vector3 PartyOff(int i, float col)
    {
        // A col of 0 gives the line formation and 1 gives the column, smoothstepped in between.
        // Indices beyond partyLine give a zero offset.
        float t = Mathf.SmoothStep(0, 1, col);
        return i < partyLine.Count ? Vector3.Lerp(partyLine[i], partyCol[i], t) : Vector3.zero;
    }
}
}
