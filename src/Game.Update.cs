/*
 * Runs the per-frame game loop and grid movement. Update first runs work that ignores pause:
 * camera pitch and field of view, torch flicker, music and ambience choice, arena and hall ticks,
 * and the input-block timer. After the pause check it sends keys to the handler for the current
 * State. Movement is a target-and-glide scheme: Step and the turn keys change gx, gy, dir,
 * targetPos and targetYaw, Glide eases the camera toward them, and ReadExploreInput waits for
 * Moving() to finish before taking the next key. Each completed step runs OnArrive, which hands
 * the new cell to the map's scripts or to its event byte, and may roll a wandering fight.
 */
using System;
using UnityEngine;

namespace DragonWars
{
    public partial class Game
    {
        GUIStyle bar;
        GUIStyle body;
        /// <summary>
        /// The state seen last frame, so townsfolk react only when combat starts or ends.
        /// </summary>
        State lastFolkState;
        /// <summary>
        /// Direction of the last step, passed to the step script when the party arrives.
        /// </summary>
        int lastStepDir;
        /// <summary>
        /// Set while anything else owns input, and kept set until every move key is released.
        /// </summary>
        bool moveKeyGuard;
        /// <summary>
        /// While true, movement and stepping are refused.
        /// </summary>
        bool queenPulling;
        /// <summary>
        /// Steps taken since a fight; LoadMap resets it. RollRandomEncounter needs 12 or 16 of them
        /// before it can roll.
        /// </summary>
        int stepsSinceFight;
        /// <summary>
        /// Current camera heading in degrees. Glide eases it toward targetYaw.
        /// </summary>
        float yaw;

        void Update()
        {
            if (cam != null) Scenery.PartyPos = cam.transform.position;
            PermadeathTick();
            // Fades out at 2.4 per second, so a full fade of 1 clears in about 0.42 s, even while
            // the game is paused.
            if (fade > 0) fade = Mathf.MoveTowards(fade, 0f, Time.unscaledDeltaTime * 2.4f);
            // fighting panics whatever has a story to be interrupted; walking resumes it
            if (state != lastFolkState)
            {
                // Only the frame where the state changes triggers Panic (within 40 units of the
                // camera) or Calm.
                if (state == State.Combat) Scenery.Panic(cam.transform.position, 40f);
                else if (lastFolkState == State.Combat) Scenery.Calm();
                lastFolkState = state;
            }
            if (state == State.Combat)
            {
                // Combat tilts the view to combatPitch at up to 240° per second.
                cam.transform.rotation = Quaternion.RotateTowards(cam.transform.rotation, Quaternion.Euler(combatPitch, yaw, 0), 240f * Time.unscaledDeltaTime);
            }
            else
            {
                float cur = Mathf.DeltaAngle(0, cam.transform.eulerAngles.x);
                // Outside combat the view levels off, but only when it is tilted by more than
                // 0.01° and less than 90°.
                if (Mathf.Abs(cur) > 0.01f && Mathf.Abs(cur) < 90f)
                    cam.transform.rotation = Quaternion.RotateTowards(cam.transform.rotation, Quaternion.Euler(0, yaw, 0), 240f * Time.unscaledDeltaTime); // level out
            }
            // Field of view moves toward the combat or base value at 90° per second.
            cam.fieldOfView = Mathf.MoveTowards(cam.fieldOfView, state == State.Combat ? combatFov : BaseFov, 90f * Time.unscaledDeltaTime);
            // Perlin noise around 0.5 scales the torch by about ±9%, giving a flicker roughly from
            // 0.91 to 1.09.
            float flick = 1f + (Mathf.PerlinNoise(Time.time * 6f, 0.3f) - 0.5f) * 0.18f;
            // The base range is 11. lightBonus is added while lightSteps lasts, and Step uses up
            // one lightSteps per move.
            torch.range = (11f + (lightSteps > 0 ? lightBonus : 0f)) * flick;
            HandleEscape();
            CombatTick();
            CheerTick();
            ChestNoticeTick();
            MoveKeyGuardTick();
            // the mute key is blocked while a battle is fought by hand
            Music.MuteKeyBlocked = state == State.Combat && !autoFight;
            // film reel music swap during the film quests
            string track =
                (filmReel && filmOn && reelZone != null) ? ReelTrack() :
                (hallOn && hallKind == 6) ? "war" :
                (hallOn && hallKind == 5 && state != State.Combat && !queenPulling) ? "lair" :
                (hallOn && hallKind == 3 && state != State.Combat) ? (ridgeBeat == 5 ? "ending" : "war") :
                creditsOpen ? "ending" :
                (pitOn && pitPhase == PitPhase.After) || (finaleBusy && !pitOn && state == State.Explore) ? "ending" :
                (pitOn || arenaCine) ? "" :
                state == State.Title ? "title" :
                state == State.Combat ? fightTrack :
                state == State.Defeat ? "" : ZoneTrack();
            // The first matching case sets the track. An empty string is used during the pit,
            // arena cutscenes and defeat.
            Music.Tick(track);
            // Combat lowers the first level to 0.3 and sets the second to 0. Title sets both to 0,
            // defeat sets the second to 0, and scripts halve the second.
            Ambience.Tick(state == State.Combat ? 0.3f : state == State.Title ? 0f : 1f,
                          state == State.Combat || state == State.Title || state == State.Defeat ? 0f : state == State.Script ? 0.5f : 1f);
            Scenery.Quiet = !(state == State.Explore);
            if (arenaOn && !hallOn) ArenaTick(); else if (hallOn) HallTick();
            DynamicWalls();
            CouncilDoorTick();
            // While any overlay is up, the deadline is pushed 0.25 s ahead every frame, so it
            // expires a quarter second after the last one closes.
            if (state != State.Explore || ScriptRunning || scriptFinishing || beatOpen || pendingTransfer != null || sheetOpen ||
                placesOpen || chartOpen || journalOpen || encounterPending || filmOn)
                uiBlockedUntil = Time.unscaledTime + 0.25f;    // 'press to advance' must not auto-skip
            CellTick();
            AmbushOmenTick();
            CrackTick();
            FilmTick();
            BeatsGuard();
            // Everything above still runs while paused; only input and the per-state handlers
            // below stop.
            if (paused) return;
            HelpInput();
            QuickKeys();

            switch (state)
            {
                case State.Title:
                    TitlePan();
                    if (slotsOpen) break;
                    // Starting a game clears the seen story beats before switching to Explore.
                    if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.Space))
                    { beatsSeen.Clear(); beatOpenFlag = false; state = State.Explore; FastTestStart(); break; }
                    if (Input.GetKeyDown(KeyCode.L) && HasSaves) OpenSlots(false);
                    break;
                // The early breaks set a priority: film, pit, credits, roster, first-run and beat
                // screens each take every key before the dungeon controls.
                case State.Explore:
                    if (filmOn) break;                     // no dungeon controls during a film reel
                    if (pitOn)  { PitTick(); break; }      // the Pit's own controls
                    if (creditsOpen) { CreditsInput(); break; } // the roll eats every key but its own
                    if (rosterHub || rosterMode != RosterMode.None) break;   // roster + tactics take the screen
                    FinalTick();
                    FirstRunTick();
                    if (FirstRunInput()) break;
                    BeatsTick();
                    if (beatOpen) { BeatInput(); break; }
                    QuestsTick();
                    BoonTick();
                    AssistTick();
                    ClanhallTick();
                    if (QuestInput()) break;
                    Glide();
                    InteractTick();
                    if (Input.GetKeyDown(KeyCode.C) || Input.GetKeyDown(KeyCode.Tab)) sheetOpen = !sheetOpen;
                    if (Input.GetKeyDown(KeyCode.P)) placesOpen = !placesOpen;
                    ChartInput();
                    JournalInput();
                    if (pendingTransfer != null)    // a map transfer waits for yes or no
                    {
                        if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.Y)) AcceptTransfer();
                        else if (Input.GetKeyDown(KeyCode.N)) pendingTransfer = null;
                        break;
                    }
                    // A new move is read only after the last glide has landed and no panel or
                    // encounter is waiting, so a held key repeats one step at a time.
                    if (Moving() || sheetOpen || chartOpen || journalOpen || encounterPending) break;
                    ReadExploreInput();
                    break;
                case State.Defeat:
                    if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.Space))
                    {
                        // With permadeath on and every hero dead, the run ends. Otherwise the
                        // party respawns.
                        if (Permadeath && !AnyHeroLives()) EndRun();
                        else Respawn();
                    }
                    break;
                case State.Script:
                    // Scripts can still move the party, so the camera keeps gliding during them.
                    Glide();
                    ScriptTick();
                    break;
            }
        }
        /// <summary>
        /// Sways the view ±42° around targetYaw, about once every 57 s, with a small vertical bob.
        /// </summary>
        void TitlePan()
        {
            float t = Time.time;
            yaw = targetYaw + Mathf.Sin(t * 0.11f) * 42f;
            cam.transform.position = targetPos + new Vector3(0, Mathf.Sin(t * 0.4f) * 0.04f, 0);
            cam.transform.rotation = Quaternion.Euler(0, yaw, 0);
        }

        // The stone the map was drawn with, or the dirt and grass between the buildings.
        string SurfaceAt(int cx, int cy)
        {
            // Bits 4–6 of the cell's first byte give a surface type from 0 to 7.
            int type = (map.Byte1(cx, cy) >> 4) & 7;
            switch (DungeonBuilder.LookFor(map.id))
            {
                case DungeonBuilder.Look.Bridge: return "step_wood";
                case DungeonBuilder.Look.Wilds:
                    // Map 70 has its own mapping, which includes water.
                    if (map.id == 70) return type == 2 ? "step_dirt" : type == 0 ? "step_water" : "step_grass";
                    return type == 3 || type == 4 ? "step_dirt" : "step_grass";
                case DungeonBuilder.Look.Ruins: return type == 0 || type == 7 ? "step_stone" : "step_grass";
                default:                        return "step_stone";
            }
        }

        void Footstep()
        {
            stepGroup = SurfaceAt(gx, gy);
            // Cancelling first means quick repeated steps schedule only one pending sound.
            CancelInvoke(nameof(PlayStep));
            Invoke(nameof(PlayStep), 0.09f);       // just after the glide lands
        }
        void PlayStep()
        {
            Sfx.Play(stepGroup, 0.55f, 1f);
            // Water steps also splash, with a random pitch between 0.9 and 1.2.
            if (stepGroup == "step_water") Sfx.Play("splash", 0.3f, UnityEngine.Random.Range(0.9f, 1.2f));
        }

        bool Moving()
        {
            // The party counts as still moving until it is within 0.02 units (√0.0004) and 0.5° of
            // its target.
            return (cam.transform.position - targetPos).sqrMagnitude > 0.0004f || Mathf.Abs(Mathf.DeltaAngle(yaw, targetYaw)) > 0.5f;
        }

        void Glide()
        {
            // Moves at 9 units per second and turns at 520° per second, using scaled time.
            cam.transform.position = Vector3.MoveTowards(cam.transform.position, targetPos, 9f * Time.deltaTime);
            yaw = Mathf.MoveTowardsAngle(yaw, targetYaw, 520f * Time.deltaTime);
            cam.transform.rotation = Quaternion.Euler(state == State.Combat ? combatPitch : 0, yaw, 0);
        }

        // A held move or turn key (w, a, s, d, q, e or an arrow).
        static bool AnyMoveKeyHeld()
        {
            return Input.GetKey(KeyCode.W) || Input.GetKey(KeyCode.A) ||
                   Input.GetKey(KeyCode.S) || Input.GetKey(KeyCode.D) ||
                   Input.GetKey(KeyCode.Q) || Input.GetKey(KeyCode.E) ||
                   Input.GetKey(KeyCode.UpArrow) || Input.GetKey(KeyCode.DownArrow) ||
                   Input.GetKey(KeyCode.LeftArrow) || Input.GetKey(KeyCode.RightArrow);
        }

        // After a dialogue/prompt closes, swallow the move keys the player is still holding -
        // otherwise a key held through a prompt would immediately step. A cleared key re-arms the guard.
        void MoveKeyGuardTick()
        {
            // Any dialogue, panel, script or ritual re-arms the guard each frame.
            if (state != State.Explore || ScriptRunning || scriptFinishing || questDlg != null || pendingTransfer != null ||
                sheetOpen || placesOpen || chartOpen || journalOpen || beatOpenFlag || ritualBusy || filmOn)
            { moveKeyGuard = true; return; }
            // The guard clears only once input is free again and no move key is held.
            if (moveKeyGuard && !AnyMoveKeyHeld()) moveKeyGuard = false;
        }

        void ReadExploreInput()
        {
            if (moveKeyGuard || ritualBusy) return;
            // No movement while the queen is being pulled.
            if (queenPulling) return;
            // In the side-on hall rooms any move key leaves the arena.
            if ((hallOn && (hallKind == 4 || hallKind == 5)) && AnyMoveKeyHeld()) { LeaveArena(); moveKeyGuard = true; return; }
            // Direction codes are 0 N, 1 E, 2 S, 3 W, and & 3 wraps them. Facing north, S steps to
            // 2, Q sidesteps to 3 (west) and E to 1 (east).
            if (Input.GetKey(KeyCode.UpArrow) || Input.GetKey(KeyCode.W)) Step(dir);
            else if (Input.GetKey(KeyCode.DownArrow) || Input.GetKey(KeyCode.S)) Step((dir + 2) & 3);
            else if (Input.GetKey(KeyCode.Q)) Step((dir + 3) & 3);
            else if (Input.GetKey(KeyCode.E)) Step((dir + 1) & 3);
            else if (Input.GetKey(KeyCode.LeftArrow) || Input.GetKey(KeyCode.A)) { dir = (dir + 3) & 3; targetYaw -= 90; RebuildMinimap(); }
            else if (Input.GetKey(KeyCode.RightArrow) || Input.GetKey(KeyCode.D)) { dir = (dir + 1) & 3; targetYaw += 90; RebuildMinimap(); }
            else if (Input.GetKeyDown(KeyCode.PageDown)) LoadMap(mapIndex + 1, -1, -1);   // test hops
            else if (Input.GetKeyDown(KeyCode.PageUp)) LoadMap(mapIndex - 1, -1, -1);
        }

        void Step(int d)
        {
            if (queenPulling) return;
            // The Queen's room (map 102): shut doorways refuse the step.
            if (map != null && map.id == 102 && QueenHiveShut(gx + Dx[d], gy + Dy[d])) return;
            // Leaving the side-on hall room
            if ((hallOn && (hallKind == 4 || hallKind == 5)) && !ScriptRunning && state == State.Explore) { LeaveArena(); return; }
            int cx = gx + Dx[d], cy = gy + Dy[d];
            // A step off the map edge may be an exit. If no exit is taken here, it falls through
            // to the wall check.
            if (cx < 0 || cy < 0 || cx >= map.width || cy >= map.height)
            {
                // A north or west wall at the edge cell keeps the step from counting as an exit.
                // East and south steps never set this.
                bool northExit = d == 0 ? (map.NorthWall(gx, gy) != 0) : (d == 3 && map.WestWall(gx, gy) != 0);
                if (ScriptsOn)
                {
                    if (!northExit) { RunStepScript(cx, cy, d); return; }
                }
                else
                {
                    Transfer tr = FindEdge(map.id);       // without scripts, exits come from map data alone
                    if (tr != null && !northExit) { BeginTransfer(tr, d); return; }
                }
            }
            if (Blocked(gx, gy, d))
            {
                // Bumping the same wall again does not repeat the message.
                if (log.Count == 0 || log[log.Count - 1] != "A wall blocks the way.") Say("A wall blocks the way.");
                return;
            }
            // Only hidden doors get this message, shown each time one is walked through.
            if (secretDoors && Edge(gx, gy, d) == 3) Say("The wall gives way: a hidden door swings aside.");
            gx += Dx[d]; gy += Dy[d];
            // Each step counts down the light, cloak and bandage timers.
            steps++; stepsSinceFight++;
            if (lightSteps > 0) lightSteps--;
            if (cloakSteps > 0) cloakSteps--;
            foreach (var h in party) if (h.bandageWait > 0) h.bandageWait--;
            OmenTick();
            // The order matters: the view target, reveal and footstep surface all use the new
            // cell, and OnArrive runs last so events see where the party stands.
            targetPos = EyePos(gx, gy);
            Reveal();
            lastStepDir = d;
            Footstep();
            OnArrive();
        }

        // Wandering fights, outside buildings only.
        void RollRandomEncounter()
        {
            if (townMap) return;                // no wandering fights inside a building
            bool swamp = map.id == 70;
            // Map 70 allows fights after 12 steps at 4% per step. Other outdoor maps need 16 steps
            // at 3.5% per step, or about 29 more steps on average.
            int after = swamp ? 12 : 16;
            float chance = swamp ? 0.040f : 0.035f;
            if (stepsSinceFight >= after && UnityEngine.Random.value < chance) QueueCombat(null, null);
        }

        void OnArrive()
        {
            if (FinaleLock) return;      // the finale owns the reel: no event text, transfer or fight can steal a move
            if (ScriptsOn)
            {
                int was = map.id;
                RunStepScript(gx, gy, lastStepDir);
                // A script that changes the state, map or running flag has taken over the move, so
                // no wandering fight is rolled.
                if (state != State.Explore || map.id != was || ScriptRunning) return; // a transfer, fight or script owns it now
                RollRandomEncounter();
                return;
            }
            // The cell's second byte is its event. 0 means no event, and that falls straight
            // through to the wandering-fight roll.
            int ev = map.Byte2(gx, gy);
            int key = gy * map.width + gx;
            // A transfer cell moves the party on.
            Transfer tr = ev != 0 ? FindCell(map.id, ev) : null;
            if (tr != null) { BeginTransfer(tr, dir); return; }
            // seenEvents holds cell indexes, so each event cell speaks once per map visit.
            if (ev != 0 && map.strings != null && map.strings.Length > 0 && seenEvents.Add(key))
            {
                // The message is chosen by a mix of event and position: event 2 at (4, 5) with 10
                // strings gives (14 + 12 + 5) % 10 = 1.
                string text = map.strings[(ev * 7 + gx * 3 + gy) % map.strings.Length];
                // Is it someone trying to kill you, or just flavour?
                MonsterType killer = Bestiary.ForText(text);
                if (killer != null) { QueueCombat(text, killer); return; }
                Say(text.Replace("\n", " "));
                if (UnityEngine.Random.value < 0.4f) Scavenge();
                return;
            }
            RollRandomEncounter();
        }

        void Say(string s)
        {
            log.Add(s);
            // The log keeps the 60 newest lines and drops the oldest.
            if (log.Count > 60) log.RemoveAt(0);
            // MaxValue scrolls the log view to its bottom so the newest line shows.
            logScroll.y = float.MaxValue;
        }

        // ---------------- GUI ----------------
        void Styles()
        {
            // Built once and skipped after that. It has to run inside OnGUI, since Unity allows
            // GUI.skin only there.
            if (title != null) return;
            title = new GUIStyle(GUI.skin.label) { fontSize = 46, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            title.normal.textColor = new Color(0.95f, 0.8f, 0.45f);
            body = new GUIStyle(GUI.skin.label) { fontSize = 20, wordWrap = true };
            body.normal.textColor = new Color(0.92f, 0.9f, 0.85f);
            small = new GUIStyle(body) { fontSize = 14 };
            bold = new GUIStyle(body) { fontStyle = FontStyle.Bold, fontSize = 16 };
            button = new GUIStyle(GUI.skin.button) { fontSize = 17 };
            // A bare style with no background or font settings.
            bar = new GUIStyle();
        }
    }
}
