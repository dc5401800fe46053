/*
 * Runs the closing stretch of the game. Once Namtar's remains are picked up, a per-frame tick
 * keeps the body in view, queues story cards, shows a portal and a rune trail on the final map,
 * and starts the road stations and the ritual as the party walks the route. The ritual coroutine
 * plays the Pit scene, queues the closing cards and opens a credit roll that returns to the title.
 * The same file patches map 72's VM memory and grid cells, and drives the captions and timing of
 * the Queen's gem fight from text read out of the running script. Progress through the route is
 * kept as bits in the "final" quest stage, and finaleBusy holds off the ticks while the ritual
 * runs.
 */
namespace DragonWars
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Runtime.Serialization.Json;
    using System.Text;
    using DragonWars.Vm;
    using UnityEngine;
    using UnityEngine.SceneManagement;

public partial class Game
{
    const int FerryX = 21;
    const string GemEpilogueText = "Namtar's husk rises after her, drawn up into the portal, and is gone. The mountain is quiet at last.";
    GameObject carriedBody;
    float creditsStart;
    bool finaleAuto;
    bool finaleBusy;
    GameObject finalePortal;
    Light finalePortalLight;
    GameObject finaleTrail;
    int gemBeat;
    bool gemCapClosable;
    float gemCapT0;
    bool gemStarted;
    /// <summary>
    /// Set by SplitTent72 on each call and read back there as the grid to compare against; it is
    /// static because that method is static.
    /// </summary>
    static MapData mapForFix;

    // ----- The Final Journey ----------------------------------------------

    bool HasRemains()
    {
        // Scans every hero's items by name, so the remains count as carried whoever holds them.
        foreach (var h in party)
            if (h.items.Exists(i => i.name == RemainsName)) return true;
        return false;
    }

    /// <summary>
    /// Each road station is one bit of the "final" stage: station 2 tests bit 4, and FinalMark(2)
    /// on a stage of 1 stores 5.
    /// </summary>
    bool FinalDone(int i) { return (QuestStage("final") & (1 << i)) != 0; }
    void FinalMark(int i) { questStage["final"] = QuestStage("final") | (1 << i); }

    void Cards(params string[] titleAndText)
    {
        // Takes the arguments as title/text pairs; an odd trailing argument is ignored. Ids run
        // "final0", "final2", ... by the index of the title.
        for (int i = 0; i + 1 < titleAndText.Length; i += 2)
            cardQueue.Enqueue(new Beat { id = "final" + i, title = titleAndText[i], text = titleAndText[i + 1] });
    }

    void NamtarRemainsFound()
    {
        // Only the first find counts: once the body is held or any station bit is set, nothing is
        // given twice.
        if (HasRemains() || QuestStage("final") != 0) return;
        GiveItem(new Item { name = RemainsName });
        if (map != null && map.id == FinalMapId)
        {
            // On the final map the view is snapped to direction 0 with the camera reset, so the
            // walk starts from a known facing.
            dir = 0; targetYaw = yaw = 0; if (cam != null) cam.transform.rotation = Quaternion.identity;
        }
        questStage["final"] = 0;
        Cards("What Is Left of Namtar",
            "The body is small, and it will not stay cold. Something in it still beats, " +
            "slow as a buried drum. Namtar was never born of Dilmun: he climbed out of the " +
            "Pit of Magan, and that is where he has to go back. North along the wall, across " +
            "the burning ground, over the narrow bridge, to the finger of rock above the Pit. " +
            "Everything that is left of his army knows it too.");
        Say("Carry Namtar's remains to the finger of rock above the Pit.");
    }

    /// <summary>
    /// Opens the next queued card when none is showing and returns true, so FinalTick skips
    /// everything else on the frame a card opens.
    /// </summary>
    bool CardsTick()
    {
        // In auto mode a card closes by itself once its text is out and has
        // had time to be read.
        if (beatOpenFlag && finaleAuto && beat != null &&
            BeatShown() >= beat.text.Length &&
            Time.unscaledTime - beatStart > beat.text.Length / 55f + 3.5f)
            beatOpenFlag = false;
        // Cards open one at a time in the order Cards queued them.
        if (!beatOpenFlag && cardQueue.Count > 0)
        {
            beat = cardQueue.Dequeue(); beatStart = Time.unscaledTime;
            beatOpenFlag = true; beatReplay = true;
            return true;
        }
        return false;
    }

    // Namtar held against the chest across the walk north - carried in the
    // field of view like a kept item, not stuck to the floor.
    void CarriedBodyTick()
    {
        // The body is shown only while exploring with the remains and with no finale, Pit, arena
        // or credits running; any other state removes it below.
        bool want = cam != null && map != null && state == State.Explore && HasRemains()
            && !finaleBusy && !pitOn && !arenaOn && !creditsOpen;
        if (want && carriedBody == null)
        {
            List<Material> _; FoeModel __;
            // Parented to the camera, so the local position set below keeps it fixed in the view
            // as the player turns.
            carriedBody = PitMakeBody(out __, out _, 1.5f, null, cam.transform);
            var bl = new GameObject("Body glow").AddComponent<Light>();
            bl.transform.SetParent(carriedBody.transform, false);
            bl.type = LightType.Point; bl.range = 6; bl.color = new Color(0.95f, 0.35f, 0.7f);
            bl.intensity = 1.4f;
        }
        if (carriedBody == null) return;
        if (!want)
        {
            // Destroyed outright rather than hidden; it is rebuilt from scratch when the
            // conditions hold again.
            Destroy(carriedBody); carriedBody = null; return;
        }
        // A slow breath, held low in the crook of your own arm.
        float t = Time.unscaledTime;
        // The vertical bob is 0.012 units at 1.7 radians per second, about one breath every 3.7
        // seconds.
        carriedBody.transform.localPosition = new Vector3(0.05f, -0.66f + Mathf.Sin(t * 1.7f) * 0.012f, 0.98f);
        carriedBody.transform.localRotation = Quaternion.Euler(10, 18, -88);
        carriedBody.transform.localScale = Vector3.one * 0.62f;
    }

    void FinalTick()
    {
        // Runs before the state check so the carried body is also removed when the game leaves
        // Explore.
        CarriedBodyTick();
        if (map == null || state != State.Explore) return;
        // A card opened this frame ends the tick; the portal and stations wait until the next
        // frame.
        if (CardsTick()) return;
        PortalTick();
        // Stations fire only when standing still on the final map, with no script, card or dialog
        // open and the remains still held.
        if (finaleBusy || map.id != FinalMapId || ScriptRunning || Moving()
            || beatOpenFlag || questDlg != null || !HasRemains()) return;
        int cell = gy * map.width + gx;
        // lastFinalCell makes each cell fire once per arrival; standing on a cell does not
        // retrigger it every frame.
        if (cell == lastFinalCell) return;
        lastFinalCell = cell;
        // (20,13) is the last cell of FinalRoute and where the portal stands; reaching it starts
        // the ritual before any station is checked.
        if (gx == 20 && gy == 13) { StartCoroutine(FinaleRitual()); return; }
        for (int i = 0; i < FinalStations.Length; i++)
        {
            var s = FinalStations[i];
            // Station rectangles include their edges, and a station whose bit is already set is
            // skipped.
            if (!FinalDone(i) && gx >= s.x0 && gx <= s.x1 && gy >= s.y0 && gy <= s.y1)
            { FinalStationHit(i); return; }
        }
    }

    // A road station announces itself in place, like VICTORY over a fight.
    void FinalWarn(string head, string tail)
    {
        Say(head + " " + tail);
        Color gold = new Color(1f, .82f, .45f);
        // Both lines are centred at x = 640 with the tail 36 pixels below the head, are marked
        // still, and start their age at -3.
        floaters.Add(new Floater { text = head, pos = new Vector2(640, 200), color = gold, still = true, age = -3f });
        if (tail.Length > 0)
            floaters.Add(new Floater { text = tail, pos = new Vector2(640, 236), color = gold, still = true, age = -3f });
        Sfx.Play("whoosh", .5f, .6f);
    }

    void FinalStationHit(int i)
    {
        string id = FinalStations[i].id;
        if (id == "cairn")
        {
            // The cairn is marked at once, since it has no fight to win first.
            FinalMark(i);
            foreach (var h in party)
            {
                if (!h.Alive) h.health = Mathf.Max(1, h.maxHealth / 2);
                // Every hero, dead or alive, ends with full health, stun and power.
                h.health = h.maxHealth; h.stun = h.maxStun; h.power = h.maxPower;
            }
            GiveItem(Items.Dragonstone()); GiveItem(Items.Dragonstone());
            GiveScroll("Major Heal"); GiveScroll("Fire Storm");
            Cards("A Pilgrims' Cairn",
                "Someone piled these stones long before Namtar. In the hollow beneath them lie " +
                "the small gifts of travellers who never reached the Pit: a few stones that hold " +
                "a charge, two scrolls kept dry in oilcloth. You rest. The wounds close, the " +
                "breath comes back. The body in your arms is heavier now, and hotter, and it has " +
                "begun to whisper.");
            Sfx.Play("levelup", .8f, 1f);
            Autosave(); return;
        }
        string text = id == "wardens" ? "The Gate of the Wardens: Namtar's captains bar the road."
            : id == "hounds" ? "At the head of the bridge, the hounds of the Pit are waiting."
            : id == "dead" ? "The dead of the Pit rise out of the rock to take him back!"
            : "Namtar's brood will not let go of the body without a fight!";
        FinalWarn(text, "");
        // A local copy of i is captured by the lambda below.
        int idx = i;
        forcedFoes = Bestiary.FinalWave(idx);
        // The station bit is set from questFightNext, so it is marked only when that callback runs
        // after the fight, not when the fight is queued.
        questFightNext = () => { FinalMark(idx); Say("The way is clear."); };
        QueueCombat(text, null);
    }

    // ----- One long trail across the roads -------------------------------

    internal bool NeverSlip(int group)
    {
        // True only for these map/group pairs: groups 6 to 10 on the final battle map, any group
        // on map 99, and single groups on maps 105, 71, 84 and 102.
        return map != null
            && ((map.id == FinalBattleMapId && group >= 6 && group <= 10)
                || map.id == 99
                || (map.id == 105 && group == 2)
                || (map.id == 71 && group == 2)
                || (map.id == 84 && group == 14)
                || (map.id == 102 && group == 4));
    }

    // The route the body must be carried, a walk the whole way: north up one
    // side, across, and down to the finger of rock over the Pit.
    static Vector2Int[] BuildFinalRoute()
    {
        // The route runs 11 cells north up x = 8, 12 cells east along y = 6 and 7 cells south down
        // x = 20: 30 cells, ending at (20,13).
        var route = new List<Vector2Int>();
        for (int y = 16; y >= 6; y--) route.Add(new Vector2Int(8, y));
        for (int x = 9; x <= 20; x++) route.Add(new Vector2Int(x, 6));
        for (int y = 7; y <= 13; y++) route.Add(new Vector2Int(20, y));
        return route.ToArray();
    }

    /// <summary>
    /// Places a glowing quad on every route cell but the last, 29 in all, and keeps their renderers
    /// in finaleTrailRunes so PortalTick can pulse them.
    /// </summary>
    void FinaleTrailBuild()
    {
        finaleTrail = new GameObject("Finale trail");
        finaleTrail.transform.SetParent(dungeon.transform, false);
        finaleTrailRunes.Clear();
        for (int i = 0; i < FinalRoute.Length - 1; i++)
        {
            Vector3 td = DungeonBuilder.CellCenter(FinalRoute[i].x, FinalRoute[i].y);
            var rune = GameObject.CreatePrimitive(PrimitiveType.Quad);
            // The collider is removed so the runes never block movement or picks.
            Destroy(rune.GetComponent<Collider>());
            rune.transform.SetParent(finaleTrail.transform, false);
            rune.transform.position = td + new Vector3(0, .06f, 0);
            rune.transform.rotation = Quaternion.Euler(90, 0, 0);
            rune.transform.localScale = Vector3.one * 1.5f;
            var rr = rune.GetComponent<Renderer>();
            rr.sharedMaterial = PitSprite(PitGlowTex(), new Color(.72f, .35f, 1, .9f), 3000);
            finaleTrailRunes.Add(rr);

            // A light on every fourth rune, i = 0, 4, ..., 28, gives 8 lights.
            if (i % 4 == 0)
            {
                var tl = new GameObject("Rune light").AddComponent<Light>();
                tl.transform.SetParent(finaleTrail.transform, false);
                tl.transform.position = td + new Vector3(0, 1.3f, 0);
                tl.type = LightType.Point; tl.range = 6; tl.intensity = 1.1f;
                tl.color = new Color(.7f, .35f, 1);
            }
        }
    }

    int FinalRouteIndex()
    {
        // Finds the route cell nearest the party by Manhattan distance; the strict less-than keeps
        // the lower index on ties, so the earlier stretch wins.
        int bi = 0; float bd = float.MaxValue;
        for (int i = 0; i < FinalRoute.Length; i++)
        {
            float d = Mathf.Abs(FinalRoute[i].x - gx) + Mathf.Abs(FinalRoute[i].y - gy);
            if (d < bd) { bd = d; bi = i; }
        }
        return bi;
    }

    // An arrow, seen from where you stand, to the next stretch of the road.
    void DrawFinaleBanner()
    {
        int next = FinalRouteIndex();
        // Standing on the nearest route cell aims at the one after it; the Min keeps the index
        // inside the route.
        var to = FinalRoute[Mathf.Min(FinalRoute.Length - 1,
            next + (FinalRoute[next].x == gx && FinalRoute[next].y == gy ? 1 : 0))];
        // At the last cell the arrow points at that same cell.
        if (gx == FinalRoute[FinalRoute.Length - 1].x && gy == FinalRoute[FinalRoute.Length - 1].y)
            to = FinalRoute[FinalRoute.Length - 1];
        int rx = to.x - gx, ry = to.y - gy;
        int rightX = Dx[(dir + 1) & 3], rightY = Dy[(dir + 1) & 3];
        // fwd and side project the offset onto the facing and its right-hand direction; when both
        // are equal in size, forward or back wins.
        int fwd = rx * Dx[dir] + ry * Dy[dir], side = rx * rightX + ry * rightY;
        string which = Mathf.Abs(fwd) >= Mathf.Abs(side)
            ? (fwd > 0 ? "straight ahead" : "turn around") : (side > 0 ? "to your right" : "to your left");
        // The count is route cells left after the nearest one, not walking distance: at index 10
        // it shows 19 steps.
        int left = FinalRoute.Length - 1 - next;

        var bs = new GUIStyle(bold) { fontSize = 20, alignment = TextAnchor.MiddleCenter };
        bs.normal.textColor = Color.Lerp(new Color(0.8f, 0.5f, 1), Color.white,
            .5f + .5f * Mathf.Sin(Time.unscaledTime * 3));
        GUI.color = new Color(0, 0, 0, .62f);
        GUI.DrawTexture(new Rect(350, 8, 580, 58), white);
        GUI.color = Color.white;
        GUI.Label(new Rect(350, 10, 580, 28), "Carry Namtar's remains to the Pit", bs);
        var ss = new GUIStyle(small) { fontSize = 16, alignment = TextAnchor.MiddleCenter };
        ss.normal.textColor = new Color(0.9f, 0.85f, 1);
        GUI.Label(new Rect(350, 38, 580, 24), which + "  -  follow the violet runes  -  " + left + " steps", ss);
    }

    void DrawFinaleBeacon(Rect mr)
    {
        if (!FinaleLock || map == null || map.id != FinalMapId) return;
        Vector2Int goal = FinalRoute[FinalRoute.Length - 1];
        // The map rect is 15 cells wide: with a width of 150, each cell is 10 pixels, and a goal
        // 12 cells east lands 120 pixels right of centre.
        float cell = mr.width / 15f;
        float mx = (goal.x - gx) * cell, my = (goal.y - gy) * cell;
        var p = mr.center + new Vector2(mx, my);
        // The marker is clamped to within 7 pixels of the rect's edge, so the 120 pixels above
        // become 68 and a far goal stays at the rim.
        float lim = mr.width * .5f - 7;
        p.x = Mathf.Clamp(p.x, mr.center.x - lim, mr.center.x + lim);
        p.y = Mathf.Clamp(p.y, mr.center.y - lim, mr.center.y + lim);
        float pulse = .5f + .5f * Mathf.Sin(Time.unscaledTime * 5);
        GUI.color = new Color(.8f, .4f, 1, .35f + .4f * pulse);
        GUI.DrawTexture(new Rect(p.x - 12, p.y - 12, 24, 24), white);
        GUI.color = new Color(1, .95f, 1, 1);
        GUI.DrawTexture(new Rect(p.x - 4, p.y - 4, 8, 8), white);
        GUI.color = Color.white;
    }

    // While the remains are carried on the final map, a portal stands over
    // the Pit, turned to face you, the runes of the trail pulse toward it,
    // and all of it goes out once the body is gone.
    void PortalTick()
    {
        // Off the final map or in the Pit this returns early without removing anything, so the
        // portal and trail stay built.
        if (map == null || map.id != FinalMapId || pitOn || dungeon == null) { return; }
        bool want = HasRemains() && !finaleBusy;

        if (want && finalePortal == null)
        {
            var pf = Resources.Load<GameObject>("ETFX/Prefabs/Interactive/Portals/VortexPortal/VortexPortalPurple");
            // With no portal prefab in Resources, nothing is built; the check runs again each
            // frame.
            if (pf == null) { return; }
            finalePortal = Instantiate(pf, dungeon.transform);
            finalePortal.name = "Finale portal";
            // The trail is built together with the portal and torn down with it.
            if (finaleTrail == null) FinaleTrailBuild();
            finalePortal.transform.position = DungeonBuilder.CellCenter(20, 13) + new Vector3(0, 1.2f, 0);
            finalePortal.transform.localScale = Vector3.one * 0.8f;

            var pl = new GameObject("Portal light").AddComponent<Light>();
            pl.transform.SetParent(finalePortal.transform, false);
            pl.transform.localPosition = new Vector3(0, 0, -0.6f);
            pl.type = LightType.Point;
            pl.range = 13f;
            pl.intensity = 2.4f;
            pl.color = new Color(0.75f, 0.4f, 1f);
            finalePortalLight = pl;
        }

        if (finalePortal != null)
        {
            if (want)
            {
                // Only the horizontal direction is used, so the portal turns about the vertical
                // axis; the extra 90-degree tilt is applied after facing the camera.
                Vector3 look = cam.transform.position - finalePortal.transform.position;
                look.y = 0;
                // Skipped when the camera stands almost on the portal, where the direction has no
                // usable length.
                if (look.sqrMagnitude > 0.01f)
                    finalePortal.transform.rotation = Quaternion.LookRotation(look) * Quaternion.Euler(90, 0, 0);

                if (finalePortalLight != null)
                    finalePortalLight.intensity = 1.5f + Mathf.PerlinNoise(Time.time * 2f, 0.3f) * 0.9f;

                for (int i = 0; i < finaleTrailRunes.Count; i++)
                {
                    if (finaleTrailRunes[i] != null)
                    {
                        Color rc = finaleTrailRunes[i].sharedMaterial.color;
                        // Each rune's phase lags 0.6 radians behind the one before, so the
                        // brightest point moves along the route toward the portal; alpha stays
                        // between 0.3 and 1.
                        rc.a = .3f + .7f * Mathf.Clamp01(.5f + .5f * Mathf.Sin(Time.unscaledTime * 4 - i * .6f));
                        finaleTrailRunes[i].sharedMaterial.color = rc;
                    }
                }
            }
            else
            {
                // Once the body is gone or finaleBusy is set, portal, trail and rune list are
                // cleared together.
                Destroy(finalePortal);
                finalePortal = null;
                if (finaleTrail != null)
                {
                    Destroy(finaleTrail);
                    finaleTrail = null;
                    finaleTrailRunes.Clear();
                }
            }
        }
    }

    // Locked while the finale runs, in the Pit, or while Namtar's remains
    // are being carried.
    bool FinaleLock { get { return finaleBusy || pitOn || (party != null && HasRemains()); } }

    void HidePlacesForFinale()
    {
        // Clears the hovered place, the open places panel and any pending transfer before the
        // places are hidden.
        hot = null; placesOpen = false; pendingTransfer = null;
        foreach (var pl in places)
        {
            if (pl.root != null && pl.root.activeSelf) pl.root.SetActive(false);
            if (pl.marker != null && pl.marker.activeSelf) pl.marker.SetActive(false);
        }
    }

    IEnumerator FinaleRitual()
    {
        // Setting finaleBusy makes FinalTick stop firing stations, PortalTick take down the portal
        // and CarriedBodyTick drop the body.
        finaleBusy = true;
        HidePlacesForFinale();
        Cards("The Finger of Rock",
            "The rock ends in a ledge, and beyond the ledge a stair. It climbs out of the " +
            "cavern toward a red glow and a wind that smells of rain. The body is hot against " +
            "your chest now, and it no longer lies still.");
        while (cardQueue.Count > 0 || beatOpenFlag) yield return null;

        yield return PitScene();

        Cards("The Pit Closes",
            "The stone shudders. Cracks run through the cavern like the veins of a leaf, and the heat drains " +
            "out of the air. Far above, in the cells of Purgatory and the streets of Byzanople, people who do not " +
            "know why look up from what they are doing, and breathe easier.",
            "Dilmun",
            "It will take years to rebuild. But no one will ever again be sold for coin to a god in a hole. " +
            "You walked out of Purgatory with nothing. You walk back into the light with a name.");
        while (cardQueue.Count > 0 || beatOpenFlag) yield return null;
        // Saves after the Pit scene and the closing cards, before the credits open.
        Autosave();

        // The credit roll follows.
        creditsOpen = true; creditsStart = Time.unscaledTime;
        // Cleared only after creditsOpen is set, so the carried body and the portal do not come
        // back in between.
        finaleBusy = false;
    }

    // ----- Credits --------------------------------------------------------

    // The roll goes back to the title. A key or a click does so once the
    // roll is nearly over; Escape does so at once.
    void CreditsInput()
    {
        float t = Time.unscaledTime - creditsStart;
        // The roll is timed at 6 s plus 0.9 s a line plus 4 s: 50 lines give 55 s.
        float total = 6 + CreditLines.Length * 0.9f + 4;
        bool any = Input.anyKeyDown || Input.GetMouseButtonDown(0);
        // && binds tighter than ||, so any of three cases ends the roll: a key or click after 4 s
        // and in the last 3 s (after 52 s of 55), auto mode 3 s past the end (58 s), or a key
        // press that is Escape.
        if (any && t > 4f && t > total - 3f || finaleAuto && t > total + 3f || (any && Input.GetKeyDown(KeyCode.Escape)))
        {
            creditsOpen = false; state = State.Title;
        }
    }

    void DrawFinale()
    {
        // The white flash at the death blow, whatever else is on screen.
        if (finaleFlashAt > 0)
        {
            float fa = Time.unscaledTime - finaleFlashAt;
            if (fa < 3.2f)
            {
                // The flash fades in over 0.35 s, fades out over the next 2.6 s and is no longer
                // drawn after 3.2 s.
                GUI.color = new Color(1, .97f, .9f, fa < .35f ? fa / .35f : Mathf.Clamp01(1 - (fa - .35f) / 2.6f));
                // The rect is far wider than the 1280-wide layout, so the whole screen is covered
                // whatever its shape.
                GUI.DrawTexture(new Rect(-3000, -10, 7300, 740), white);
                GUI.color = Color.white;
            }
        }
        if (!creditsOpen) return;
        GUI.color = Color.black;
        GUI.DrawTexture(new Rect(-3000, -10, 7300, 740), white);
        GUI.color = Color.white;
        float t = Time.unscaledTime - creditsStart;
        // The credit text fades in over the first 2 seconds.
        float fade = Mathf.Clamp01(t / 2f);
        var gold = new GUIStyle(title) { fontSize = 54, alignment = TextAnchor.MiddleCenter };
        var goldS = new GUIStyle(title) { fontSize = 34, alignment = TextAnchor.MiddleCenter };
        var grey = new GUIStyle(body) { fontSize = 22, alignment = TextAnchor.MiddleCenter, wordWrap = false };
        var greyS = new GUIStyle(grey) { fontSize = 18 };
        var goldH = new GUIStyle(title) { fontSize = 30, alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Italic };
        // The roll starts at y = 700, holds for one second, then climbs 38 pixels a second.
        float y = 700 - Mathf.Max(0, t - 1f) * 38f, bottom = 0;
        foreach (string line in CreditLines)
        {
            string s = line; GUIStyle st = grey; float h = 34f;
            Color col = new Color(0.93f, 0.9f, 0.82f);
            if (s.StartsWith("#")) { s = s.Substring(1); st = s.Length > 12 ? goldS : gold; h = 64f; col = new Color(0.95f, 0.8f, 0.45f); }
            else if (s.StartsWith("~")) { s = s.Substring(1); st = greyS; col = new Color(0.7f, 0.7f, 0.72f); }
            else if (s.StartsWith("^")) { s = s.Substring(1); st = goldH; h = 52f; col = new Color(0.95f, 0.8f, 0.45f); }
            GUI.color = new Color(col.r, col.g, col.b, fade);
            // Only lines near the screen are drawn, but every line still advances y so the layout
            // stays the same.
            if (y > -70 && y < 740)
                GUI.Label(new Rect(140, y, 1000, h + 6), s, st);
            y += h; bottom = y;
        }
        GUI.color = Color.white;
        // Once the last line has risen above y = 120, the prompt blinks: shown for 0.9 s of every
        // 1.4 s.
        if (bottom < 120 && Mathf.Repeat(Time.unscaledTime, 1.4f) < 0.9f)
            GUI.Label(new Rect(140, 650, 1000, 30), "press any key",
                new GUIStyle(small) { alignment = TextAnchor.MiddleCenter });
    }

    // ----- Tent 72 --------------------------------------------------------

    // Map 72: copy one slot onto the end of its memory and point the event
    // table at the copy; if the grid matches the loaded map, as it is or
    // flipped, swap the codes at (7,9) and (8,8). Applied to both VMs.
    static void SplitTent72(DwVm v, MapData mp)
    {
        // Stored before any check, so the static keeps the last map passed in even when the patch
        // returns early.
        mapForFix = mp;
        if (v == null || v.Data == null) { return; }
        var m = v.Mem(72);
        var info = v.Data.GetMap(2);
        if (m == null || info == null) { return; }
        // Only the layout this split expects.
        if (v.SlotOffset(72, 21) != 2470 || m.Length < 2496 || m[2470] != 88 || m[2471] != 11 || m[2493] != 88 || m[2494] != 9) { return; }
        // The new memory is the old bytes, then a copy of the 23 bytes from 2470, then one
        // extra byte.
        var w = new byte[m.Length + 23 + 1];
        // The new memory is 24 bytes longer: the whole old memory, the 23 copied bytes, then one
        // more byte.
        Array.Copy(m, w, m.Length);
        Array.Copy(m, 2470, w, m.Length, 23);
        w[m.Length + 23] = 90;
        // Point the event's entry at the copy.
        int dst = info.EventTableOffset + 42;
        // The entry is written little-endian as the old length, where the copy starts: a length of
        // 3000 would store 184, then 11.
        w[dst] = (byte)(m.Length & 255); w[dst + 1] = (byte)(m.Length >> 8);
        var h = new GridMatch();
        h.W = info.Width; h.H = info.Height; h.g = info.GridOffset;
        int[] c2 = mapForFix.cells;
        h.same = true; h.flip = true;
        // Compares the grid, 3 bytes per cell in row-major order, with the loaded map's cells both
        // as is and with the rows reversed; the loop stops once both fail.
        for (int p = 0; p < h.W * h.H * 3 && (h.same || h.flip); p++)
        {
            int row = p / (h.W * 3), col3 = p % (h.W * 3);
            if (w[h.g + p] != c2[p]) h.same = false;
            if (w[h.g + (h.H - 1 - row) * h.W * 3 + col3] != c2[p]) h.flip = false;
        }
        // The two codes are swapped only when the grid matches in either orientation and both
        // cells still hold their old values.
        if ((h.same || h.flip) && w[CellByte(7, 9, ref h)] == 20 && w[CellByte(8, 8, ref h)] == 0)
        {
            w[CellByte(7, 9, ref h)] = 21; w[CellByte(8, 8, ref h)] = 20;
        }
        v.ReplaceMem(72, w);
    }

    void RelabelMovedChest()
    {
        // Runs only on map 72, for the place left at (8,8) by the move of code 20.
        if (map == null || map.id != 72) return;
        foreach (var p in places)
            if (p.ev == 20 && p.x == 8 && p.y == 8)
            { p.kind = 5; p.sub = 0; p.label = "Treasure"; p.said = ""; }
    }

    void FixMapCells()
    {
        if (map == null || map.id != 72) return;
        // Patched in both VMs so they run against the same memory.
        SplitTent72(vm, map); SplitTent72(probeVm, map);
        if (map.Byte2(7, 9) == 20 && map.Byte2(8, 8) == 0)
        {
            // The third byte of each cell (index +2) in the row-major, 3-byte cell layout gets the
            // same swap that was applied to the VM grid.
            map.cells[(9 * map.width + 7) * 3 + 2] = 21;
            map.cells[(8 * map.width + 8) * 3 + 2] = 20;
        }
    }

    // ----- Gem fight beats ------------------------------------------------

    int GemBeatNow()
    {
        // Phrases are checked from the latest beat to the earliest so a later beat wins; with no
        // script the text is empty and the result is 1.
        string sn = sh != null ? sh.Snapshot() : "";
        if (sn.Contains("Finally she flies")) return 5;
        if (sn.Contains("At last Namtar falls") || sn.Contains("stares at you")) return 4;
        if (sn.Contains("inhales deeply") || sn.Contains("column of fire")) return 3;
        if (sn.Contains("rains fire") || sn.Contains("routed")) return 2;
        return 1;
    }

    // The script's words over the fight: a caption at the top that moves the
    // script on once it has had time to be read.
    bool GemCaption()
    {
        // Only for hall kind 6 while the script waits with Pending at 1 or is finishing; otherwise
        // the caller draws nothing.
        if (!(hallOn && hallKind == 6 && sh != null && (sh.Pending == 1 || scriptFinishing))) return false;
        string txt = gemBeat >= 6 ? GemEpilogueText : sh.Snapshot().Trim();
        // A change of text restarts the reading clock, so each beat's time is counted from when
        // its text first appears.
        if (txt != gemCapText) { gemCapText = txt; gemCapT0 = Time.unscaledTime; }

        if (Event.current.type == EventType.Layout)
            gemCapClosable = gemBeat >= 6 && gemStep >= 3 && gemCloseT0 <= 0;
        var ev = Event.current; bool closable = gemCapClosable;
        if (closable && gemCloseT0 <= 0 &&
            ((ev.type == EventType.KeyDown && (ev.keyCode == KeyCode.Space || ev.keyCode == KeyCode.Return ||
              ev.keyCode == KeyCode.KeypadEnter || ev.keyCode == KeyCode.Escape)) || ev.type == EventType.MouseDown))
            gemCloseT0 = Time.unscaledTime;
        // Every key or mouse press is consumed while the caption is up, closable or not, so input
        // does not reach anything else.
        if (ev.type == EventType.KeyDown || ev.type == EventType.MouseDown) ev.Use();

        if (closable) txt += "\n\n[ Space or click to go on ]";
        var s = new GUIStyle(body) { fontSize = 19, wordWrap = true, alignment = TextAnchor.UpperCenter };
        // The box height follows the wrapped text plus 22 pixels of padding, with 15 pixels of
        // margin each side.
        const float w = 760; float h = s.CalcHeight(new GUIContent(txt), w - 30) + 22;
        var r = new Rect(640 - w * .5f, 10, w, h);
        GUI.color = new Color(0, 0, 0, .55f); GUI.DrawTexture(r, white);
        GUI.color = Color.white;
        GUI.Label(new Rect(r.x + 15, r.y + 10, w - 30, h - 10), txt, s);

        // Namtar's retort, shown for a few seconds at the bottom.
        if (gemBeat == 3 && gemRetortT0 > 0 && Time.unscaledTime - gemRetortT0 < 4.4f)
        {
            var ds = new GUIStyle(s) { fontSize = 22, fontStyle = FontStyle.Bold };
            string retort = "NAMTAR:  Back in your hole, worm-mother! I caged your brood once and I will cage it again. Burn me, then: I have died before, and it never lasts!";
            float dh = ds.CalcHeight(new GUIContent(retort), w - 30) + 22;
            var dr = new Rect(640 - w * .5f, 690 - dh, w, dh);
            GUI.color = new Color(0, 0, 0, .6f); GUI.DrawTexture(dr, white);
            GUI.color = new Color(1, .55f, .6f);
            GUI.Label(new Rect(dr.x + 15, dr.y + 10, w - 30, dh - 10), retort, ds);
            GUI.color = Color.white;
        }

        // Each beat gets its own reading time.
        float read = gemBeat >= 6 ? 15f : gemBeat == 5 ? 9f
            : gemBeat == 4 ? 19f : gemBeat == 3 ? 16f
            : gemBeat == 2 ? 14f : 12.5f;
        if (Time.unscaledTime - gemCapT0 > read)
        {
            // When the script is finishing, the epilogue flag is set instead; otherwise the script
            // is answered with 141 and released to move on.
            if (scriptFinishing) { if (gemBeat < 6) gemEpilogue = true; }
            else { sh.KeyAnswer = 141; sh.Release(); }
        }
        return true;
    }

    // Once the Queen's script starts on the final battle map, open the hall
    // and hold it.
    void GemWatch()
    {
        // gemStarted lets this open the hall only once, and only while the script is running on
        // the final battle map.
        if (gemStarted || hallOn || arenaOn || map == null || map.id != FinalBattleMapId || state != State.Script || sh == null) return;
        if (!sh.Snapshot().Contains("Riding across the dimensions")) return;
        gemStarted = true; HallBegin(false, 6); hallHold = true; hallCine = false;
        StartCoroutine(HallHoldLoop());
    }

    UnityEngine.GameObject GemBox(Transform root, PrimitiveType t, Vector3 pos, Vector3 scale, Material m)
    {
        // Every piece is a collider-less primitive set in the root's local space, sharing the
        // given material.
        var o = GameObject.CreatePrimitive(t);
        Destroy(o.GetComponent<Collider>());
        o.transform.SetParent(root, false);
        o.transform.localPosition = pos; o.transform.localScale = scale;
        o.GetComponent<Renderer>().sharedMaterial = m;
        return o;
    }

    UnityEngine.AnimationClip GemClip(FoeModels.Entry e, string name)
    {
        if (e == null || e.idles == null) return null;
        foreach (var c in e.idles)
            if (c != null && c.name.Trim().ToLowerInvariant() == name) return c;
        return null;
    }
}
}
