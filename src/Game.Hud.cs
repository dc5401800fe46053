/*
 * Draws the game's immediate-mode interface and runs several small systems that feed it. OnGUI
 * runs each GUI event, sets a scaled 1280x720 layout, picks one screen to draw from the current
 * state and flags, then lays the fade, pause menu and save slots over it. The ambush omen uses a
 * breadth-first distance table to raise torchlight and footsteps as the party nears a set of cells
 * on one map. The gear tools sort one hero's pack or share out the whole party's gear, and both
 * save a snapshot that UndoArrange can restore. The assisted guide, item hints and first-run
 * choice read and write Unity PlayerPrefs rather than the save.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DragonWars
{
    public partial class Game
    {
        /// <summary>
        /// The heading before the first blank line is cut off by DrawTitle, which shows only the
        /// text after it.
        /// </summary>
        const string Intro = "THE FOUR\n\nFour travellers step off a ship into Dilmun, where Namtar's puppet king has banned magic and his patrols watch every road. The harbor officials strip them of everything and turn them loose in Purgatory, the slum that no one escapes.\n\nWalk its streets, find friends and something to swing, get out, and learn what Namtar fears.";
        /// <summary>
        /// Steps from each cell to the nearer of the ambush start cells, filled by AmbushDistances
        /// and valid only while ambushDistMap matches the current map id.
        /// </summary>
        int[,] ambushDist;
        Light ambushLight;
        /// <summary>
        /// Countdown in unscaled seconds to the next footstep sound; AmbushOmenTick resets it
        /// whenever it reaches zero.
        /// </summary>
        float ambushStep;
        /// <summary>
        /// Keeps the torchlight warning to one showing per approach; it is cleared only when the
        /// ambush is no longer armed or the map changes.
        /// </summary>
        bool ambushWarned;
        bool arenaCine;
        /// <summary>
        /// Snapshots taken before the last sort or auto-arrange; null means there is nothing to
        /// undo.
        /// </summary>
        List<ArrangeSnapshot> arrangeUndo;
        /// <summary>
        /// Fade-to-black amount from 0 to 1; OnGUI uses the larger of this and fadeOut.
        /// </summary>
        float fade;
        bool firstRunOpen;
        Texture2D hpBack;
        Vector2 logScroll;
        Texture2D panel;
        bool slotsOpen;

        /// <summary>
        /// Unity may call this several times a frame (layout, repaint, input events), so every draw
        /// method here must give the same layout on each call of a frame.
        /// </summary>
        private void OnGUI()
        {
            // Nothing can be drawn before a game file and a map are loaded, and the HUD reads map
            // fields directly.
            if (file == null || map == null)
            {
                return;
            }

            // Styles must come before any draw call, since the styles it prepares are used by
            // every screen below.
            Styles();
            // Uniform UI scale: everything lives in a 1280x720 space, scaled to the window height.
            float s = Screen.height / 720f;
            // Content is scaled to the window height and centred across the width, so at 2560x1080
            // the scale is 1.5 and the 1920-wide layout is shifted right by 320; wider windows
            // show empty space on both sides, which the wide curtain and fade rectangles cover.
            GUI.matrix = Matrix4x4.TRS(new Vector3((Screen.width - 1280f * s) * 0.5f, 0f, 0f), Quaternion.identity, new Vector3(s, s, 1f));
            // Modals eat the game's keys while open (polled input can't be consumed on IMGUI)
            GUI.enabled = !paused && !slotsOpen;
            // The branches are exclusive: title, film, hall and arena scenes and the pit each
            // replace the HUD entirely, and only the final branch draws the normal play picture.
            if (state == State.Title)
            {
                DrawTitle();
            }
            else if (filmOn)
            {
                DrawFilm();
            }
            else if (hallCine)
            {
                DrawHallCine();
            }
            else if (arenaCine)
            {
                DrawArenaCine();
            }
            else if (pitOn)
            {
                DrawPit();
            }
            else if (hallOn && hallKind == 6)
            {
                // In this hall only the script window is drawn, and only while a script is waiting
                // and no gem caption is showing.
                if (state == State.Script && !GemCaption() && sh != null && sh.Pending != 0)
                {
                    DrawScript();
                }
            }
            else if (!tourHideHud)
            {
                DrawInteractSpots();
                DrawTavernNames();
                if (beatOpenFlag && state == State.Explore)
                {
                    DrawBeat();
                }
                else
                {
                    DrawHud();
                }
                if (state == State.Explore && sheetOpen)
                {
                    DrawSheet();
                }

                if (state == State.Explore && (rosterHub || rosterMode != RosterMode.None))
                {
                    DrawRoster();
                }
                if (state == State.Combat)
                {
                    DrawCombat();
                }
                // While a roster choice is in progress the script window is drawn greyed so only
                // the roster takes clicks, then controls are enabled again for the roster itself.
                if (state == State.Script && !hallCine && !ScriptWindowHidden())
                {
                    if (rosterMode != RosterMode.None)
                    {
                        GUI.enabled = false;
                    }
                    DrawScript();
                    GUI.enabled = !paused && !slotsOpen;
                    DrawRoster();
                }
                if (state == State.Defeat)
                {
                    DrawDefeat();
                }
                DrawReelCard();
                DrawFloaters();
                DrawRitual();
                if (pendingTransfer != null)
                {
                    DrawTransferPrompt();
                }
            }

            // Re-enabling here lets the pause and slot windows, drawn last and so on top, take
            // input even though the game controls were disabled above.
            GUI.enabled = true;
            if (Mathf.Max(fade, fadeOut) > 0.001f && state != State.Title)
            {
                // SmoothStep eases the fade so it starts and ends softly; for example a raw value
                // of 0.5 stays 0.5 while 0.1 becomes about 0.028.
                GUI.color = new Color(0f, 0f, 0f, Mathf.SmoothStep(0f, 1f, Mathf.Max(fade, fadeOut)));
                // The rectangle reaches far past the 1280-wide layout so the black also covers the
                // extra width of wide windows.
                GUI.DrawTexture(new Rect(-3000f, -10f, 7300f, 740f), white);
                GUI.color = Color.white;
            }
            if (paused && !slotsOpen)
            {
                DrawPause();
            }
            if (slotsOpen)
            {
                DrawSlots();
            }
        }

        private void Box(Rect r)
        {
            GUI.DrawTexture(r, panel);
        }

        // ---- title ----

        private void DrawTitle()
        {
            // black curtains over the bigger window
            GUI.DrawTexture(new Rect(-2000f, -10f, 5300f, 740f), shadeTex);
            // Everything on the title screen is placed by fixed coordinates in the 1280x720 layout
            // space set up by OnGUI.
            GUI.DrawTexture(new Rect(200f, 70f, 880f, 560f), panel);
            GUI.Label(new Rect(140f, 94f, 1000f, 80f), "DRAGON WARS", title);
            GUIStyle tagStyle = new GUIStyle(small) { fontSize = 16, alignment = TextAnchor.MiddleCenter };
            tagStyle.normal.textColor = new Color(0.72f, 0.66f, 0.9f);
            GUI.Label(new Rect(240f, 172f, 800f, 28f), "A RE-IMAGINING OF THE 1989 CLASSIC", tagStyle);
            GUI.Label(new Rect(240f, 222f, 800f, 210f), Intro.Substring(Intro.IndexOf("\n\n") + 2), body);
            GUIStyle bb = new GUIStyle(button) { fontSize = 17, fontStyle = FontStyle.Bold };
            bool haveSave = HasSaves;
            float bw = 240f;
            float bg = 22f;
            // The row of buttons is centred on x=640: with a save, three 240-wide buttons and two
            // 22 gaps span 764, so bx is 258; without one, two buttons span 502 and bx is 389.
            float bx = 640f - (haveSave ? 1.5f * bw + bg : bw + bg * 0.5f);
            if (GUI.Button(new Rect(bx, 448f, bw, 54f), "Begin  (Enter)", bb))
            {
                // Starting a new game forgets which story beats were seen so they show again.
                beatsSeen.Clear();
                beatOpenFlag = false;
                state = State.Explore;
                FastTestStart();
            }
            if (haveSave && GUI.Button(new Rect(bx + bw + bg, 448f, bw, 54f), "Load game  (L)", bb))
            {
                OpenSlots(false);
            }
            // The Options button is the third slot when Load is present and the second otherwise,
            // which keeps the row centred.
            if (GUI.Button(new Rect(bx + (haveSave ? 2 : 1) * (bw + bg), 448f, bw, 54f), "Options", bb))
            {
                SetPaused(true);
                optionsOpen = true;
            }
            if (GUI.Button(new Rect(540f, 584f, 200f, 34f), "Read the manual (PDF)", button))
            {
                OpenManual();
            }
            // The manual note stays up only until its deadline in real time, so it still expires
            // while the game is paused.
            if (manualNote.Length > 0 && Time.realtimeSinceStartup < manualNoteUntil)
            {
                GUI.Label(new Rect(240f, 618f, 800f, 24f), manualNote, new GUIStyle(small) { alignment = TextAnchor.MiddleCenter });
            }
            GUIStyle small2 = new GUIStyle(small) { alignment = TextAnchor.MiddleCenter };
            GUI.Label(new Rect(240f, 528f, 800f, 28f), "W / S  move        A / D  turn        Q / E  sidestep        Space or click  talk, shop, open doors", small2);
            GUI.Label(new Rect(240f, 556f, 800f, 28f), "P  places here        C  character sheet        Esc  menu", small2);
            GUIStyle bottom = new GUIStyle(small) { alignment = TextAnchor.LowerRight };
            TextAsset stamp = Resources.Load<TextAsset>("BuildStamp");
            // The build stamp is shown only when the resource exists and contains a '|', and then
            // only its second '|'-separated field, trimmed.
            string stampStr = stamp != null && stamp.text.Contains("|") ? "   " + stamp.text.Split('|')[1].Trim() : "";
            GUI.Label(new Rect(700f, 670f, 560f, 40f), "v" + Application.version + stampStr, bottom);
        }

        // ---- the in-game picture ----

        private void DrawHud()
        {
            // The finale banner appears only on the final map while the finale lock holds and no
            // pit or arena scene is running.
            if (FinaleLock && !pitOn && !arenaCine && map != null && map.id == Game.FinalMapId)
            {
                DrawFinaleBanner();
            }
            Box(new Rect(10f, 10f, 300f, 56f));
            GUI.Label(new Rect(20f, 14f, 290f, 24f), "Map " + map.id + "   (" + map.width + " x " + map.height + ")", bold);
            // The dir value indexes "NESW", so it must stay in the range 0 to 3.
            GUI.Label(new Rect(20f, 36f, 290f, 24f), "Facing " + "NESW".Substring(dir, 1) + "   cell " + gx + "," + gy + "   steps " + steps, small);
            // Map 70 gets a wider box to fit the extra chart key in the line below.
            Box(new Rect(10f, 70f, map.id == 70 ? 600f : 520f, 28f));
            GUI.Label(new Rect(20f, 60f, 590f, 24f), "Gold " + gold + "    Space: visit   C: sheet   P: places   J: journal   F1: help" + (map.id == 70 ? "   T: chart" : ""), small);
            if (Assisted && map.id != FinalMapId)
            {
                DrawObjectiveLine();
            }
            if (placesOpen)
            {
                DrawPlaces();
            }
            DrawInteractHint();

            // Minimap
            Rect m = new Rect(1064f, 14f, 200f, 200f);
            Box(new Rect(m.x - 6f, m.y - 6f, m.width + 12f, m.height + 12f));
            // The minimap texture has 9 cells of padding on each side, so a map 20 wide gives a
            // 38-texel width and cell x sits at texel x+9.
            int tdim = map.width + 18;
            int tdimY = map.height + 18;
            int radius = 7;
            int span = 2 * radius + 1;
            // Shows a 15x15 window centred on the party; with gx=5 and tdim=38 the window starts
            // at u=7/38 and is 15/38 wide, and the v value is flipped because texture rows run
            // upward while map rows run downward.
            GUI.DrawTextureWithTexCoords(m, miniTex, new Rect((gx + 9 - radius) / (float)tdim, 1f - (gy + 9 + radius + 1) / (float)tdimY, span / (float)tdim, span / (float)tdimY));
            DrawFinaleBeacon(m);

            // cell readout on hover, then the characters
            if (m.Contains(Event.current.mousePosition) && !journalOpen && !sheetOpen)
            {
                // Each window cell is 200/15 (about 13.3) pixels, so a pointer 100 pixels in from
                // the left lands in column 7, the party's own column.
                float cs = m.width / span;
                Vector2 mp = Event.current.mousePosition;
                int cx = Mathf.FloorToInt((mp.x - m.x) / cs);
                int cy = Mathf.FloorToInt((mp.y - m.y) / cs);
                int wx = gx - radius + cx;
                int wy = gy - radius + cy;
                // Cells of the 15x15 window that fall in the padding outside the map get no
                // outline or readout.
                if (wx >= 0 && wy >= 0 && wx < map.width && wy < map.height)
                {
                    GUI.color = new Color(1f, 0.9f, 0.4f, 0.9f);
                    GUI.DrawTexture(new Rect(m.x + cx * cs, m.y + cy * cs, cs, 1.5f), white);
                    GUI.DrawTexture(new Rect(m.x + cx * cs, m.y + (cy + 1) * cs - 1.5f, cs, 1.5f), white);
                    GUI.DrawTexture(new Rect(m.x + cx * cs, m.y + cy * cs, 1.5f, cs), white);
                    GUI.DrawTexture(new Rect(m.x + (cx + 1) * cs - 1.5f, m.y + cy * cs, 1.5f, cs), white);
                    GUI.color = Color.white;
                    Rect rb = new Rect(m.x, m.yMax - 26f, m.width, 26f);
                    GUI.color = new Color(0f, 0f, 0f, 0.8f);
                    GUI.DrawTexture(rb, white);
                    GUI.color = Color.white;
                    GUI.Label(new Rect(rb.x + 8f, rb.y + 1f, rb.width - 16f, 24f), "Cell " + wx + "," + wy + (wx == gx && wy == gy ? "  (you)" : ""), small);
                }
            }
            // Party cards are drawn after the minimap and log box setup so they sit above the
            // panels they overlap.
            for (int i = 0; i < party.Length; i++)
            {
                DrawCard(party[i], CardRect(i), IsActing(i));
            }

            Rect logR = new Rect(904f, 556f, 366f, 154f);
            Box(logR);
            GUILayout.BeginArea(new Rect(logR.x + 8f, logR.y + 6f, logR.width - 16f, logR.height - 12f));
            logScroll = GUILayout.BeginScrollView(logScroll);
            // Only the newest 14 log entries are laid out, which bounds the cost of each GUI pass
            // however long the log grows.
            for (int i = Mathf.Max(0, log.Count - 14); i < log.Count; i++)
            {
                GUILayout.Label(log[i], small);
            }
            GUILayout.EndScrollView();
            GUILayout.EndArea();

            // These overlays are drawn last and in this order, so a later one paints over an
            // earlier one where they overlap.
            DrawChart();
            DrawJournal();
            DrawBeat();
            DrawQuest();
            DrawHelp();
            DrawFinale();
            DrawFirstRun();
            DrawBanner();
        }

        /// <summary>
        /// Fills a bar in proportion to v/max, for example 30 of 60 fills half; Max(1, max) avoids
        /// dividing by zero and Clamp01 keeps the fill inside the bar when v is negative or above
        /// max.
        /// </summary>
        private void Meter(Rect r, int v, int max, Texture2D fill)
        {
            GUI.DrawTexture(r, hpBack);
            GUI.DrawTexture(new Rect(r.x, r.y, r.width * Mathf.Clamp01((float)v / Mathf.Max(1, max)), r.height), fill);
        }

        // ---- the ambush ----

        // how many steps each cell lies from the ambush site: graph distance through the map
        private void AmbushDistances()
        {
            // The table is rebuilt whole for the current map and tagged with its id, so
            // AmbushOmenTick recomputes it after any map change.
            ambushDist = new int[map.width, map.height];
            ambushDistMap = map.id;
            for (int y = 0; y < map.height; y++)
            {
                for (int x = 0; x < map.width; x++)
                {
                    // 99 marks a cell as not yet reached. The reads below treat it
                    // as unreachable.
                    ambushDist[x, y] = 99;
                }
            }
            // Both start cells are seeded at distance 0 in one queue, so each cell ends up with
            // its distance to the nearer of the two.
            var q = new Queue<Vector2Int>();
            foreach (Vector2Int start in new[] { new Vector2Int(6, 4), new Vector2Int(6, 6) })
            {
                ambushDist[start.x, start.y] = 0;
                q.Enqueue(start);
            }
            // Direction index 0 steps to y-1, 1 to x+1, 2 to y+1 and 3 to x-1, the same order
            // EdgeType is asked about below.
            int[] ddx = { 0, 1, 0, -1 };
            int[] ddy = { -1, 0, 1, 0 };
            while (q.Count > 0)
            {
                Vector2Int c = q.Dequeue();
                for (int d = 0; d < 4; d++)
                {
                    // An edge of type 1 is treated as closed, so distance is counted only through
                    // open edges, not straight-line.
                    if (DungeonBuilder.EdgeType(map, c.x, c.y, d) == 1)
                    {
                        continue;
                    }
                    int nx = c.x + ddx[d];
                    int ny = c.y + ddy[d];
                    // A cell is set the first time the search reaches it; breadth-first order
                    // means that first visit already has the smallest step count.
                    if (nx >= 0 && ny >= 0 && nx < map.width && ny < map.height && ambushDist[nx, ny] == 99)
                    {
                        ambushDist[nx, ny] = ambushDist[c.x, c.y] + 1;
                        q.Enqueue(new Vector2Int(nx, ny));
                    }
                }
            }
        }

        // torchlight and marching boots grow as the party nears the ambush site
        private void AmbushOmenTick()
        {
            // Off the ambush map, or before the scene objects exist, the warning flag is reset so
            // it can fire again on a later visit.
            if (map == null || map.id != 105 || vm == null || cam == null || dungeon == null)
            {
                ambushWarned = false;
                return;
            }

            // The omen runs only while exploring outside the arena and while none of these four
            // flags is set.
            bool armed = !arenaOn && state == State.Explore && !vm.GetFlag(36, 153) && !vm.GetFlag(110, 153) && !vm.GetFlag(33, 153) && !vm.GetFlag(34, 153);
            if (ambushDist == null || ambushDistMap != map.id)
            {
                AmbushDistances();
            }

            // Standing off the grid counts as unreachable, giving no heat.
            int dist = gx >= 0 && gy >= 0 && gx < map.width && gy < map.height ? ambushDist[gx, gy] : 99;
            // Heat is 1 at one step or closer and falls by 1/8 per step, for example 0.5 at five
            // steps and 0 at nine; unreachable cells give 0.
            float heat = armed && dist < 99 ? Mathf.Clamp01(1f - (dist - 1) / 8f) : 0f;
            // The light is created the first time heat appears and kept after that, so it is only
            // dimmed rather than destroyed when the party backs off.
            if (ambushLight == null && heat > 0f)
            {
                GameObject go = new GameObject("Ambush glow");
                ambushLight = go.AddComponent<Light>();
                // Parenting to the dungeon object means the light is destroyed with it when that
                // object is destroyed.
                ambushLight.transform.SetParent(dungeon.transform, false);
                Vector3 lairP = DungeonBuilder.CellCenter(6, 5);
                ambushLight.transform.position = new Vector3(lairP.x, 1.6f, lairP.z);
                ambushLight.type = LightType.Point;
                ambushLight.range = 12f;
                ambushLight.color = new Color(1f, 0.55f, 0.22f);
                ambushLight.intensity = 0f;
            }

            if (ambushLight != null)
            {
                float t = Time.unscaledTime;
                // Brightness grows with the square of heat, so it stays faint until close; noise
                // and a fast sine add flicker, and unscaled time keeps it moving when the time
                // scale changes.
                ambushLight.intensity = 2.4f * heat * heat * (0.7f + 0.3f * Mathf.PerlinNoise(t * 6f, 3.1f) + 0.12f * Mathf.Sin(t * 17f));
            }

            // With no heat the footsteps and warning are skipped; while still armed the warning
            // flag is kept so stepping away and back does not repeat the message.
            if (heat <= 0f)
            {
                if (!armed)
                {
                    ambushWarned = false;
                }
                return;
            }

            // The message fires once per approach when heat passes 0.3, which first happens at six
            // steps (heat 0.375).
            if (!ambushWarned && heat > 0.3f)
            {
                ambushWarned = true;
                Say("Far ahead, torchlight flickers on the stone, and you hear the tramp of many boots.");
                Float("Torchlight ahead... and boots, many of them.", new Vector2(640f, 300f), new Color(1f, 0.8f, 0.5f), true, 1.3f);
            }

            // footsteps: louder and faster as it closes
            ambushStep -= Time.unscaledDeltaTime;
            if (ambushStep <= 0f)
            {
                // Footsteps come every 0.5 seconds far off and every 0.32 seconds at full heat,
                // with volume rising with heat squared and a small random pitch change.
                ambushStep = 0.5f - 0.18f * heat;
                Sfx.Play("armorhit", 0.05f + 0.30f * heat * heat, 0.5f + 0.08f * UnityEngine.Random.value);
                if (heat > 0.55f && UnityEngine.Random.value < 0.35f)
                {
                    Sfx.Play("whoosh", 0.08f + 0.15f * heat, 0.35f);
                }
            }
        }

        // ---- character sheet ----

        private void SheetSay(string m)
        {
            // Writes to the log and also keeps the message with its time, so the character sheet
            // can show it as a recent note.
            Say(m);
            sheetNote = m;
            sheetNoteAt = Time.unscaledTime;
        }

        // ---- arrange your gear ----

        private void UndoArrange()
        {
            // Restores every hero captured by the last SortGear or AutoArrange, both pack order
            // and worn slots, then clears the snapshot so a second undo does nothing.
            if (arrangeUndo == null)
            {
                return;
            }
            foreach (ArrangeSnapshot snap in arrangeUndo)
            {
                snap.hero.items.Clear();
                snap.hero.items.AddRange(snap.items);
                snap.hero.weapon = snap.weapon;
                snap.hero.armor = snap.armor;
                snap.hero.shield = snap.shield;
                snap.hero.helm = snap.helm;
                snap.hero.cloak = snap.cloak;
            }
            arrangeUndo = null;
            // The selected and to-give items are cleared because they may point at items that
            // changed hands.
            detailItem = null;
            giveItem = null;
            SheetSay("Gear put back the way it was.");
        }

        private void SortGear()
        {
            // Only the hero whose sheet is open is sorted, and only that hero is captured for
            // undo.
            Hero h = party[sheetHero];
            if (h.items.Count < 2)
            {
                SheetSay(h.name + " is not carrying enough to sort.");
                return;
            }
            // The snapshot is taken before sorting but kept only if the order really changes, so a
            // no-op sort leaves the previous undo in place.
            var snap = new ArrangeSnapshot { hero = h, items = new List<Item>(h.items), weapon = h.weapon, armor = h.armor, shield = h.shield, helm = h.helm, cloak = h.cloak };
            // original relative order within each kind, so Sort's stability means nothing
            var order = new Dictionary<Item, int>();
            for (int i = 0; i < h.items.Count; i++)
            {
                order[h.items[i]] = i;
            }
            var wanted = new List<Item>(h.items);
            wanted.Sort(delegate (Item a, Item b)
            {
                // Arguments are swapped so equipped items (true) sort before unequipped ones, then
                // lower ItemRank first, armour by slot, title ignoring case, and finally the old
                // position.
                int c = IsEquipped(h, b).CompareTo(IsEquipped(h, a));
                if (c == 0) { c = ItemRank(a).CompareTo(ItemRank(b)); }
                if (c == 0 && a.isArmor && b.isArmor) { c = a.ArmorSlot.CompareTo(b.ArmorSlot); }
                if (c == 0) { c = string.Compare(a.Title, b.Title, System.StringComparison.OrdinalIgnoreCase); }
                if (c == 0) { c = order[a].CompareTo(order[b]); }
                return c;
            });
            bool changed = false;
            // Both lists hold the same items, so comparing by reference at each index tells
            // whether the sort moved anything.
            for (int i = 0; i < wanted.Count; i++)
            {
                if (!ReferenceEquals(wanted[i], h.items[i]))
                {
                    changed = true;
                    break;
                }
            }
            if (!changed)
            {
                SheetSay(h.name + "'s pack is already in order.");
                return;
            }
            arrangeUndo = new List<ArrangeSnapshot> { snap };
            h.items.Clear();
            h.items.AddRange(wanted);
            detailItem = null;
            giveItem = null;
            SheetSay("Sorted " + h.name + "'s pack: worn gear first, then weapons, armour, scrolls, Dragonstones and the rest.");
        }

        private void AutoArrange()
        {
            // Rebuilds every hero's pack from one shared pool in steps: weapons, armour, scrolls,
            // Dragonstones, then leftovers; all assignments are planned in dest and applied
            // together at the end.
            int n = party.Length;
            // Every hero is snapshotted before anything moves, so UndoArrange can restore the
            // whole party.
            arrangeUndo = new List<ArrangeSnapshot>();
            foreach (Hero h in party)
            {
                arrangeUndo.Add(new ArrangeSnapshot { hero = h, items = new List<Item>(h.items), weapon = h.weapon, armor = h.armor, shield = h.shield, helm = h.helm, cloak = h.cloak });
            }

            // 1. gear the party already owns
            var pool = new List<Item>();
            // Remembers who held each item, used to count moves and to place items that no step
            // claims.
            var origin = new Dictionary<Item, int>();
            for (int i = 0; i < n; i++)
            {
                foreach (Item it in party[i].items)
                {
                    pool.Add(it);
                    origin[it] = i;
                }
            }
            var dest = new Dictionary<Item, int>();
            // Counts items handed to each hero during this arrangement only, not what they held
            // before, and is used to break ties toward lighter packs.
            int[] load = new int[n];
            bool Can(int i) { return party[i].Alive; }
            bool Put(Item it, int i)
            {
                dest[it] = i;
                load[i]++;
                return true;
            }

            // 2. weapons: each hero takes at most one, the biggest gain over bare fists first
            //    (Dragonpower users count for less)
            int weaponsGiven = 0;
            int armorGiven = 0;
            var givenWeapon = new Dictionary<Item, int>();
            var givenArmor = new Dictionary<Item, int>();
            List<Item> weapons = pool.FindAll(delegate (Item it) { return it.isWeapon; });
            var taken = new bool[n];
            // Greedy matching: each pass picks the single best remaining weapon and hero pair over
            // all untaken heroes, so each hero gets at most one weapon and the loop ends within
            // one pass per hero.
            for (;;)
            {
                Item hb = null;
                int hw = -1;
                // A pair must beat fists by more than 0.01, so a weapon no better than bare hands
                // is never handed out.
                float hs = 0.01f;
                foreach (Item it in weapons)
                {
                    if (dest.ContainsKey(it))
                    {
                        continue;
                    }
                    for (int i = 0; i < n; i++)
                    {
                        if (taken[i] || !party[i].Alive || !Can(i))
                        {
                            continue;
                        }
                        // The gain over fists is cut to 60% for Dragonpower users; for example a
                        // gain of 10 counts as 6, so a fighter with a gain of 7 is served first.
                        float score = (WeaponScore(it, party[i]) - WeaponScore(Items.Fists, party[i])) * (party[i].maxPower > 0 ? 0.6f : 1f);
                        if (score > hs)
                        {
                            hs = score;
                            hb = it;
                            hw = i;
                        }
                    }
                }
                if (hb == null)
                {
                    break;
                }
                Put(hb, hw);
                givenWeapon[hb] = hw;
                taken[hw] = true;
                weaponsGiven++;
            }
            var weaponOrder = new List<int>();
            for (int i = 0; i < n; i++)
            {
                weaponOrder.Add(i);
            }
            // Heroes are ordered by FrontRank, so armour reaches the front line first.
            weaponOrder.Sort(HeroSkillSortedBefore);

            // 3. armour slot by slot, best AC first, in skill order
            for (int slot = 0; slot < 4; slot++)
            {
                // For each of the four slots, only armour not yet placed is considered, best AC
                // first.
                List<Item> wanted = pool.FindAll(delegate (Item it) { return !dest.ContainsKey(it) && it.isArmor && it.ArmorSlot == slot; });
                wanted.Sort(delegate (Item a, Item b) { return b.ac.CompareTo(a.ac); });
                int wi = 0;
                // Pieces go one per living hero in front-line order until the slot's pieces run
                // out; spare pieces fall through to the leftovers step.
                foreach (int i in weaponOrder)
                {
                    if (wi >= wanted.Count)
                    {
                        break;
                    }
                    if (party[i].Alive && Can(i) && Put(wanted[wi], i))
                    {
                        givenArmor[wanted[wi]] = i;
                        armorGiven++;
                        wi++;
                    }
                }
            }

            // 4. scrolls follow the skill they serve (caster with the greatest rank, tie to the lighter pack)
            int scrollsFiled = 0;
            int scrollsHome = 0;
            foreach (Item it in pool.FindAll(delegate (Item it2) { return it2.IsScroll; }))
            {
                SpellDef def = Spells.ForScroll(it.scroll);
                int best = -1;
                if (def != null)
                {
                    for (int i = 0; i < n; i++)
                    {
                        Hero h = party[i];
                        // A caster qualifies only if they know magic, have a rank in the scroll's
                        // school and do not already know the spell.
                        if (Can(i) && h.KnowsMagic && h.SkillLv(def.school) != 0 && !h.spells.Contains(def))
                        {
                            // Highest rank in the school wins; on a tie the hero given fewer items
                            // so far in this arrangement wins, and the earlier hero keeps it on a
                            // full tie.
                            if (best < 0 || h.SkillLv(def.school) > party[best].SkillLv(def.school) ||
                                (h.SkillLv(def.school) == party[best].SkillLv(def.school) && load[i] < load[best]))
                            {
                                best = i;
                            }
                        }
                    }
                }
                if (best >= 0)
                {
                    Put(it, best);
                    scrollsFiled++;
                }
                else
                {
                    // Scrolls no caster qualifies for are counted here and later left with their
                    // holder by the leftovers step.
                    scrollsHome++;
                }
            }

            // 5. Dragonstones follow the Dragonpower, lightest pack first
            int stonesFiled = 0;
            foreach (Item it in pool.FindAll(delegate (Item it2) { return it2.IsDragonstone; }))
            {
                int best = -1;
                for (int i = 0; i < n; i++)
                {
                    // Goes to the living Dragonpower user with the fewest items handed out so far,
                    // the earlier hero on a tie; if there is none the stone stays where it was.
                    if (party[i].maxPower > 0 && Can(i) && (best < 0 || load[i] < load[best]))
                    {
                        best = i;
                    }
                }
                if (best >= 0)
                {
                    Put(it, best);
                    stonesFiled++;
                }
            }

            // 6. everything else stays with whoever has it, overloaded or not
            foreach (Item it in pool)
            {
                if (!dest.ContainsKey(it))
                {
                    // Anchor returns the same index, so unclaimed items stay with their old holder
                    // even if that hero is dead.
                    Put(it, Anchor(origin[it]));
                }
            }

            // 7. rebuild the packs: weapons and armour hit their hands, the rest goes in carrying order
            foreach (Hero h in party)
            {
                h.items.Clear();
                // All worn slots are emptied, so anything worn before but not handed out again
                // ends up carried, not worn.
                h.weapon = h.armor = h.shield = h.helm = h.cloak = null;
            }
            int moved = 0;
            // Items are re-added in pool order, which keeps each hero's old relative order among
            // the items they keep.
            foreach (Item it in pool)
            {
                int i = dest.ContainsKey(it) ? dest[it] : origin[it];
                party[i].items.Add(it);
                if (i != origin[it])
                {
                    moved++;
                }
                // Only weapons and armour assigned by the earlier steps are equipped, and only on
                // the hero they were planned for.
                if (givenWeapon.TryGetValue(it, out int hand) && hand == i)
                {
                    party[i].weapon = it;
                }
                if (givenArmor.TryGetValue(it, out int slot2) && slot2 == i)
                {
                    party[i].Wear(it);
                }
            }
            detailItem = null;
            giveItem = null;
            // Singular or plural forms are picked from each count, for example "1 weapon" but "2
            // weapons".
            string report = "Gear sorted: " + weaponsGiven + " weapon" + (weaponsGiven == 1 ? "" : "s") + " and " + armorGiven + " armour piece" + (armorGiven == 1 ? "" : "s") + " put on, " + moved + " item" + (moved == 1 ? "" : "s") + " changed hands";
            if (scrollsFiled > 0)
            {
                report += ", " + scrollsFiled + " scroll" + (scrollsFiled == 1 ? "" : "s") + " sent to a caster who can learn " + (scrollsFiled == 1 ? "it" : "them");
            }
            if (scrollsHome > 0)
            {
                report += "; " + scrollsHome + " scroll" + (scrollsHome == 1 ? "" : "s") + " nobody can use yet stayed put";
            }
            SheetSay(report + ".");
        }

        // Armour goes to the front line first: the higher FrontRank sorts before, ties keep party order.
        private int HeroSkillSortedBefore(int a, int b)
        {
            // The arguments are swapped so the higher rank sorts first; equal ranks fall back to
            // party index, which makes the order fixed and repeatable.
            int c = FrontRank(party[b]).CompareTo(FrontRank(party[a]));
            return c != 0 ? c : a.CompareTo(b);
        }

        // The hero who keeps an item that nobody else takes: the one who had it.
        private static int Anchor(int i) { return i; }

        // front-line rank: heroes without Dragonpower first, then strength and health
        private static float FrontRank(Hero h)
        {
            // The 1000 bonus outweighs usual stat values, so heroes without Dragonpower always
            // rank first; for example strength 15 and health 40 give 1085 without Dragonpower and
            // 85 with it.
            return (h.maxPower > 0 ? 0f : 1000f) + h.str * 3f + h.maxHealth;
        }

        // ---- the assisted guide and the little hints ----

        // Assisted mode: on by default, kept in the player preferences rather than the save.
        private const string AssistPref = "dw_assisted";

        public static bool Assisted
        {
            get
            {
                // A missing key reads as 1, so assisted mode is on until the player turns it off.
                return PlayerPrefs.GetInt(AssistPref, 1) == 1;
            }
            set
            {
                PlayerPrefs.SetInt(AssistPref, value ? 1 : 0);
                // Saving at once keeps the choice if the game exits without a normal shutdown.
                PlayerPrefs.Save();
            }
        }

        // anyone carrying an item whose name contains the text (case-blind)
        private bool PartyHolds(string part)
        {
            foreach (Hero h in party)
            {
                // Items with no name are skipped rather than matched.
                if (h.items.Exists(delegate (Item it) { return it.name != null && it.name.IndexOf(part, System.StringComparison.OrdinalIgnoreCase) >= 0; }))
                {
                    return true;
                }
            }
            return false;
        }

        // a map the party has explored
        private bool Seen(int mapId)
        {
            // Presence of the map id as a key is enough; the stored value is not read.
            return exploredByMap.ContainsKey(mapId);
        }

        private bool Fl(int bit)
        {
            // Returns false while vm is null, so guide checks made before a script machine exists
            // read every flag as unset.
            return vm != null && vm.GetFlag(bit, 153);
        }

        private bool Fl185(int bit)
        {
            return vm != null && vm.GetFlag(bit, 185);
        }

        // the guide's current step: the one after the last step that is done
        private int GuideCurrent()
        {
            int cur = -1;
            // Takes the highest done step, not the first undone one: with steps 0, 1 and 3 done
            // the current step is 4.
            for (int i = 0; i < Guide.Length; i++)
            {
                if (Guide[i].done(this))
                {
                    cur = i;
                }
            }
            // When every step is done the result stays at the last step instead of running past
            // the array.
            return Mathf.Min(cur + 1, Guide.Length - 1);
        }

        private void DrawGuidePage(Rect r)
        {
            int cur = GuideCurrent();
            float y = r.y + 54f;
            GUIStyle bodyS = new GUIStyle(small) { wordWrap = true, fontSize = 14 };
            GUI.Label(new Rect(r.x + 24f, y, r.width - 48f, 24f), "Assisted mode is on (turn it off in Options for the original, unguided game).", new GUIStyle(small) { fontSize = 13 });
            y += 28f;
            for (int i = 0; i < Guide.Length; i++)
            {
                // Steps before the current one show as done even if their own check is false, so
                // the list reads as a straight line of progress.
                bool done = i < cur || (i == cur && Guide[i].done(this));
                bool next = i == cur && !done;
                GUI.color = done ? new Color(0.55f, 0.8f, 0.5f) : next ? new Color(1f, 0.9f, 0.5f) : new Color(0.65f, 0.65f, 0.7f);
                GUI.Label(new Rect(r.x + 24f, y, 22f, 22f), done ? "x" : (next ? ">" : "-"), small);
                GUI.Label(new Rect(r.x + 50f, y, r.width - 80f, 22f), Guide[i].title, next ? bold : small);
                y += 22f;
                if (next)
                {
                    // The how-to text is measured before drawing so the following rows move down
                    // by its wrapped height.
                    float h = bodyS.CalcHeight(new GUIContent(Guide[i].how), r.width - 110f);
                    GUI.color = new Color(1f, 0.95f, 0.75f);
                    GUI.Label(new Rect(r.x + 70f, y, r.width - 110f, h), Guide[i].how, bodyS);
                    y += h + 6f;
                }
                GUI.color = Color.white;
            }
            y += 6f;
            GUI.Label(new Rect(r.x + 24f, y, r.width - 48f, 22f), "General tips", bold);
            y += 24f;
            foreach (string t in AssistTips)
            {
                float h = bodyS.CalcHeight(new GUIContent(t), r.width - 70f);
                GUI.Label(new Rect(r.x + 36f, y, r.width - 70f, h), "- " + t, bodyS);
                y += h + 3f;
            }
        }

        // the one line: what to do next, on the way to a quest's end
        private void DrawObjectiveLine()
        {
            GuideStep g = Guide[GuideCurrent()];
            // The objective line disappears only once the last step is done, which is when
            // GuideCurrent can go no further.
            if (g.done(this) && GuideCurrent() == Guide.Length - 1)
            {
                return;
            }
            Box(new Rect(10f, 102f, 520f, 26f));
            GUI.color = new Color(1f, 0.92f, 0.6f);
            GUI.Label(new Rect(20f, 104f, 505f, 24f), "Next: " + g.title + "   (J > Guide)", small);
            GUI.color = Color.white;
        }

        // the assisted hint for an item, matched by name
        private static string ItemHint(Item it)
        {
            if (it == null || it.name == null)
            {
                return null;
            }
            // The first entry whose match text appears in the item's name wins, so entry order
            // decides between overlapping matches.
            foreach (string[] h in ItemHints)
            {
                if (it.name.IndexOf(h[0], System.StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return "Assisted hint: " + h[1];
                }
            }
            return null;
        }

        // shorthand for a cell hint
        private static Game.CellHint H(int map, int x, int y, string text, System.Func<Game, bool> when = null)
        {
            // The when test is optional; leaving it out stores null.
            return new Game.CellHint { map = map, x = x, y = y, text = text, when = when };
        }

        // ---- first run ----
        // one screen for players who have not chosen a mode yet; never shown in self-test
        private void FirstRunTick()
        {
            // The screen opens at most once per run while exploring, and never after a mode has
            // been picked and stored.
            if (firstRunOpen || selfTestRun || state != State.Explore || PlayerPrefs.GetInt("dw_firstrun_done", 0) == 1)
            {
                return;
            }
            firstRunOpen = true;
        }

        /// <summary>
        /// Returns true while the screen is open so the caller skips other input; 1 or Enter picks
        /// assisted, 2 picks classic, and any other key is ignored.
        /// </summary>
        private bool FirstRunInput()
        {
            if (!firstRunOpen)
            {
                return false;
            }
            if (Input.GetKeyDown(KeyCode.Alpha1) || Input.GetKeyDown(KeyCode.Return))
            {
                FirstRunPick(true);
            }
            else if (Input.GetKeyDown(KeyCode.Alpha2))
            {
                FirstRunPick(false);
            }
            return true;
        }

        private void FirstRunPick(bool assisted)
        {
            // Setting Assisted saves the preference itself; the first-run flag is saved right
            // after so the screen never returns.
            Assisted = assisted;
            PlayerPrefs.SetInt("dw_firstrun_done", 1);
            PlayerPrefs.Save();
            firstRunOpen = false;
            Say(assisted ? "Assisted mode on: J > Guide shows your next step. Change it any time in Options." : "Classic mode: no hints. You can turn Assisted mode on in Options.");
        }
    }
}
