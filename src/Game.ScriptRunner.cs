/*
 * Runs the game's event scripts on a virtual machine in a background thread and carries their
 * results back into the Unity world. RunStepScript picks what a step triggers (tavern film, hall
 * scene, chest session or plain cell event), writes the party and position into VM registers and
 * party memory through SyncToVm, and hands the work to StartScript. While the script waits,
 * ScriptTick polls the shared ScriptHost `sh` each frame, and ScriptKeys turns clicks and keys
 * into answers before calling `sh.Release()`. FinishScript reads the party back with SyncFromVm,
 * moves the party to wherever the VM left it, possibly onto another map, and AfterScript then
 * tidies the place that was visited.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DragonWars
{
    public partial class Game : MonoBehaviour
    {
        bool arenaEntering;
        bool arenaEntranceDone;
        bool arenaRiseSkip;
        bool chestToStore;
        bool hallThreatDone;
        float ksPendSince;
        /// <summary>
        /// Number of the paragraph opened by clicking one of its links; 0 means none is open, and
        /// while it is open ScriptKeys treats the whole screen as that paragraph.
        /// </summary>
        int paraOpen;
        /// <summary>
        /// A field spell whose outcome waits on the script: AfterScript either charges its cost or
        /// casts it, then clears all three fields.
        /// </summary>
        SpellDef pendingSpell;
        int pendingSpellCost;
        Hero pendingSpellHero;
        /// <summary>
        /// Register 62 as it stood before the step's script ran; AfterScript leaves a place alone
        /// when this equals the place's event number.
        /// </summary>
        int scriptArmedBefore;
        internal int scriptFightGroup;
        bool scriptFinishing;
        Place scriptPlace;
        int scriptStepDir;
        System.Threading.Thread scriptThread;
        ScriptHost sh;
        bool shopSaid;
        /// <summary>
        /// Gold and item names per member name, taken at the previous wait; null means the next
        /// wait only sets the baseline.
        /// </summary>
        Dictionary<string, KeyValuePair<long, List<string>>> shopSnap;

        /// Starting spells for a new companion's magic skills.
        private static void GiveSkillSpells(Hero h)
        {
            // Each magic skill above level 0 appends its spells with no duplicate check, so a hero
            // with LowMagic and SunMagic starts with three spells.
            if (h.SkillLv(Skill.LowMagic) > 0) { h.spells.Add(Spells.MageFire); h.spells.Add(Spells.LesserHeal); }
            if (h.SkillLv(Skill.SunMagic) > 0) { h.spells.Add(Spells.SunLight); }
            if (h.SkillLv(Skill.HighMagic) > 0) { h.spells.Add(Spells.ElvarsFire); }
            if (h.SkillLv(Skill.DruidMagic) > 0) { h.spells.Add(Spells.GreaterHealing); }
        }

        // ---------------- the VM bridge ----------------
        /// The party as it stands, where it stands; nothing to do without the scripts.
        private void SyncToVm() { if (ScriptsOn) SyncToVm(gx, gy, dir); }

        /// <summary>
        /// Writes row, column, facing, party size, map number and every member into the VM. The row
        /// is flipped because the VM counts rows from the bottom: with a map height of 16, y = 3
        /// becomes 12.
        /// </summary>
        private void SyncToVm(int x, int y, int facing)
        {
            vm.R[0] = (byte)(map.height - 1 - y);
            vm.R[1] = (byte)x;
            vm.R[3] = (byte)(facing & 3);
            vm.R[31] = (byte)party.Length;
            // Map ids are offset by 70 from the VM's map numbers, so map 74 is VM map 4.
            int mapNo = map.id - 70;
            // Reloads VM map data only when register 0x57 holds a different number, so repeated
            // syncs on one map skip the load.
            if (vm.R[0x57] != mapNo) vm.LoadMap(mapNo);
            vm.R[2] = (byte)mapNo;
            // Refilled with every item the party carries at this moment, so it reflects the latest
            // sync.
            carriedBefore.Clear();
            for (int i = 0; i < party.Length; i++)
            {
                WriteMember(i, party[i]);
                foreach (Item it in party[i].items) carriedBefore.Add(it);
            }

            // Runs after the members are written, and only has any effect on map 74.
            FixDragonsEyeLoot();
        }

        /// <summary>
        /// Scans the memory block named by register 0x56 for a 7 followed by a byte above 1 and
        /// then 0xFF, preceded by either 4,1 or by 5 or 83 and then 0. The middle byte is lowered
        /// to 1, and the scan stops at the first match.
        /// </summary>
        private void FixDragonsEyeLoot()
        {
            if (map.id != 74) return;
            byte[] cells = vm.Mem(vm.R[0x56]);
            if (cells == null) return;
            // Starting at 2 and stopping while i + 2 is below the length keeps all five bytes read
            // in range.
            for (int i = 2; i + 2 < cells.Length; i++)
            {
                if (((cells[i - 2] == 4 && cells[i - 1] == 1) || (cells[i - 1] == 0 && (cells[i - 2] == 5 || cells[i - 2] == 83)))
                    && cells[i] == 7 && cells[i + 1] > 1 && cells[i + 2] == 0xFF)
                { cells[i + 1] = 1; return; }
            }
        }

        private void SyncFromVm()
        {
            // At least the smaller of 4 and the party size, and at most 7. With a party of 4, a
            // register value of 2 still reads 4 slots, and 9 reads 7.
            int n = Mathf.Clamp(vm.R[31], Mathf.Min(4, party.Length), 7);
            List<Hero> result = new List<Hero>();
            List<Hero> old = new List<Hero>(party);
            List<Hero> levelled = new List<Hero>();
            for (int i = 0; i < n; i++)
            {
                string nm = MemberName(vm.PartyMem, i * MemberSize);
                // Members are matched to existing heroes by name. Each match is removed from
                // `old`, so two slots with the same name pair with two different heroes.
                Hero h = old.Find(p => p.name == nm);
                bool fresh = h == null;
                // A new name becomes a companion. Slot i = 4 takes colour 0 and i = 5 takes colour
                // 1, while slots below 4 also take colour 0.
                if (fresh) h = new Hero { name = nm.Length > 0 ? nm : "Companion", companion = true,
                    color = CompanionColors[Mathf.Max(0, i - 4) % CompanionColors.Length] };
                else old.Remove(h);
                // ReadMember reports a level-up; the messages are held back until the new party is
                // in place.
                if (ReadMember(i, h, fresh)) levelled.Add(h);
                if (fresh) { GiveSkillSpells(h); Say(h.name + " joins the party!"); Sfx.Play("levelup", 0.7f, 1f); }
                result.Add(h);
            }
            foreach (Hero left in old) if (left.companion) Say(left.name + " leaves the party.");
            // Heroes that are not companions and were not found in the VM slots go after the VM's
            // members, and only then is the list cut to 7.
            foreach (Hero h in old) if (!h.companion) result.Add(h); // the party's own heroes are never shed
            if (result.Count > 7) result.RemoveRange(7, result.Count - 7);
            party = result.ToArray();
            // Keeps the sheet index valid after the party shrinks.
            sheetHero = Mathf.Clamp(sheetHero, 0, party.Length - 1);
            foreach (Hero h in levelled) Say(h.name + " reaches level " + h.level + "! (+2 points: press C)");
            long g = 0;
            // Gold is summed only over VM slots 0 to n-1. Heroes appended past n add nothing, and
            // the total is capped at int.MaxValue before the cast.
            for (int i = 0; i < party.Length && i < n; i++) g += GetU32(vm.PartyMem, i * MemberSize + GoldOff);
            if (g > int.MaxValue) g = int.MaxValue;
            gold = (int)g;
        }

        /// Run the original's own event machine for one step on the current cell.
        private void RunStepScript(int x, int y, int d)
        {
            // Only one script runs at a time. A ferry step takes the move over completely.
            if (!ScriptsOn || ScriptRunning) return;
            if (FerryStep(x, y, d)) return;
            ClamReask(x, y);
            scriptStepDir = d;
            // Syncs the party and facing first; the row and column are then written by hand for
            // the cell being stepped on.
            SyncToVm(0, 0, d);
            vm.R[0] = (byte)(map.height - 1 - y);
            vm.R[1] = (byte)x;
            scriptPlace = null;
            // Places are indexed by y * width + x, and only in-bounds cells are looked up, so
            // off-map steps leave scriptPlace null.
            if (x >= 0 && y >= 0 && x < map.width && y < map.height) placeAt.TryGetValue(y * map.width + x, out scriptPlace);
            scriptArmedBefore = vm.R[62];
            // A due tavern plays its film first and starts the cell script from the callback. The
            // callback restores scriptPlace because other code may have changed it in the
            // meantime.
            if (TavernDue(scriptPlace))
            {
                Place tp = scriptPlace;
                // The key is added to `beatsSeen` on the first visit only, so `first` is true just
                // that once per tavern cell.
                bool first = beatsSeen.Add("film_tavern_" + map.id + "_" + tp.x + "_" + tp.y);
                StartCoroutine(TavernEnter(tp, first, TavernVolunteers(tp), () => { scriptPlace = tp; StartScript(() => vm.StepOnCell()); },
                    false));
                return;
            }
            // At most one hall scene begins per step. Only the queen's revisit returns without
            // running a cell script; the others still fall through to one below.
            if (HallCouncilDue(x, y)) HallBegin(true, 0);
            else if (TunnelDue(x, y)) HallBegin(true, 1);
            else if (NergalDue(x, y)) HallBegin(true, 4);
            else if (QueenDue(x, y)) HallBegin(true, 5);
            else if (QueenRevisitDue(x, y)) { queenRevisit = true; HallBegin(true, 5); return; }
            else if (RidgeDue(x, y)) HallBegin(true, 3);
            if (scriptPlace != null && scriptPlace.kind == 5 && (scriptPlace.label == "Treasure" || scriptPlace.label == "Chest"))
            {
                // A chest with sub 9 is spent. The event number and cell are copied into locals so
                // the thread's lambda does not depend on scriptPlace later.
                bool spent = scriptPlace.sub == 9; int cx = x, cy = y, cev = scriptPlace.ev;
                // A spent chest whose event would still speak from some side (-1 meaning any
                // direction) is revived as Treasure.
                if (spent && cev != 0 && WouldSpeak(LiveState(), cev, x, y, -1))
                { scriptPlace.sub = 0; scriptPlace.label = "Treasure"; spent = false; }
                StartScript(() => ChestSession(cx, cy, spent, cev));
            }
            else StartScript(() => vm.StepOnCell());
        }

        /// <summary>
        /// Starts the script thread and gives it 25 ms. A quick finish is settled at once;
        /// otherwise the game enters Script state and ScriptTick takes over.
        /// </summary>
        private void StartScript(Action work)
        {
            sh.Reset();
            scriptFinishing = false;
            typedLine = "";
            scriptThread = new System.Threading.Thread(() =>
            {
                // Cancellation from AbortScript ends quietly, other exceptions are kept in
                // sh.Error, and Finished is always set, so the main thread never waits for a flag
                // that stays false.
                try { work(); }
                catch (OperationCanceledException) { }
                catch (Exception e) { sh.Error = e; }
                finally { sh.Finished = true; }
            }) { IsBackground = true, Name = "DragonWarsScript" };
            scriptThread.Start();
            if (scriptThread.Join(25))
            {
                if (sh.Unseen && sh.Error == null)
                {
                    // Resolved without ever waiting: a one-line result is shown briefly on screen
                    // rather than in a window.
                    string line = sh.Snapshot().Replace("\r", "").Trim();
                    // The same rule as IsOneLiner: no title, at most 48 characters and a single
                    // line.
                    if (line.Length > 0 && line.Length <= 48 && line.IndexOf('\n') < 0 && sh.Title.Length == 0)
                    {
                        Float(line, new Vector2(640, 250), new Color(0.75f, 0.9f, 1f), false, 1.3f);
                        flashCount++;
                        if (!OnHole) Sfx.Play("whoosh", 0.35f, 0.7f);
                        FinishScript();
                    }
                    else { state = State.Script; scriptFinishing = true; }
                }
                else FinishScript();
            }
            else state = State.Script;
        }

        /// Everyone's gold and carried item names, keyed by member name.
        private Dictionary<string, KeyValuePair<long, List<string>>> TakeShopSnap()
        {
            Dictionary<string, KeyValuePair<long, List<string>>> m = new Dictionary<string, KeyValuePair<long, List<string>>>();
            // Reads between 1 and 7 member slots, whatever the register says.
            int n = Mathf.Clamp(vm.R[31], 1, 7);
            for (int i = 0; i < n; i++)
            {
                List<string> items = new List<string>();
                for (int j = 0; j < 12; j++)
                {
                    int o = i * MemberSize + ItemOff + j * ItemSize;
                    // Slots whose byte 11 is zero are treated as empty and skipped.
                    if (vm.PartyMem[o + 11] == 0) continue;
                    byte[] it = new byte[ItemSize];
                    Array.Copy(vm.PartyMem, o, it, 0, ItemSize);
                    items.Add(RecordName(it, 0));
                }
                // Keyed by member name, so a later member with the same name replaces an earlier
                // one.
                m[MemberName(vm.PartyMem, i * MemberSize)] = new KeyValuePair<long, List<string>>(GetU32(vm.PartyMem, i * MemberSize + GoldOff), items);
            }
            return m;
        }

        /// The item's name without anything from its '@' on.
        private static string ShopItemName(string n)
        {
            // The name is cut only when '@' is past the first character: "Sword@x" gives "Sword",
            // a leading '@' keeps the whole string, and null gives "".
            int at = n == null ? -1 : n.IndexOf('@');
            string s = at > 0 ? n.Substring(0, at) : (n ?? "");
            return s.Trim();
        }

        /// Snaps everyone's gold and packs whenever the script starts waiting on something new.
        /// Any change since the last snap is a transaction - bought, sold, or handed over - and
        /// becomes a banner.
        private void ShopWatch()
        {
            if (sh == null) return;
            // No wait in progress: forget the last wait so the next one takes a fresh snapshot.
            if (sh.Pending <= 0)
            {
                shopPending = -1;
                return;
            }
            // Runs once per new wait value, not every frame.
            if (sh.Pending == shopPending) return;
            shopPending = sh.Pending;
            Dictionary<string, KeyValuePair<long, List<string>>> now = TakeShopSnap();
            if (shopSnap != null)
            {
                foreach (var kv in now)
                {
                    KeyValuePair<long, List<string>> was;
                    // Members with no earlier entry, such as someone who just joined, are skipped.
                    if (!shopSnap.TryGetValue(kv.Key, out was)) continue;
                    long dg = kv.Value.Key - was.Key;
                    // What changed: bought = gained an item and lost gold, sold = the reverse.
                    List<string> gained = new List<string>(kv.Value.Value); foreach (string w in was.Value) gained.Remove(w);
                    List<string> lost = new List<string>(was.Value); foreach (string w in kv.Value.Value) lost.Remove(w);
                    string what = null;
                    // A purchase needs items gained, none lost and gold down; only the first
                    // gained item is named. A sale is the mirror case.
                    if (gained.Count > 0 && lost.Count == 0 && dg < 0) what = kv.Key + " bought the " + ShopItemName(gained[0]) + " for " + (-dg) + " gold.";
                    else if (lost.Count > 0 && gained.Count == 0 && dg > 0) what = kv.Key + " sold the " + ShopItemName(lost[0]) + " for " + dg + " gold.";
                    else if (dg == 0 && gained.Count > 0 != lost.Count > 0)
                    {
                        // Gold unchanged but a pack changed: the text seen so far tells whether a
                        // chest was involved.
                        string said = sh.SeenSoFar().ToLowerInvariant();
                        bool out_ = said.Contains("chest") || said.Contains("who will get loot");
                        if (gained.Count > 0)
                            what = kv.Key + (out_ ? " takes the " : " gets the ") + gained[0].Replace("@", "").Replace("$", "").Trim() + (out_ ? " out of the chest." : ".");
                        else
                            what = kv.Key + (out_ ? " puts the " + lost[0].Replace("@", "").Replace("$", "").Trim() + " in the chest." : " gives up the " + lost[0].Replace("@", "").Replace("$", "").Trim() + ".");
                    }
                    if (what != null)
                    {
                        // Lets FinishScript drop a closing summary that repeats the hand-over.
                        shopSaid = true;
                        Say(what);
                        floaters.Add(new Floater { text = what, pos = new Vector2(640, Mathf.Clamp(scriptTop - 30, 36, 250)),
                            color = new Color(0.7f, 1f, 0.7f), still = true, age = -1.6f });
                        Sfx.Play("whoosh", 0.35f, 1.2f);
                    }
                }
            }
            // Becomes the baseline for the next wait. FinishScript sets it back to null.
            shopSnap = now;
        }

        /// One-liners resume without input; everything else is waited for.
        private void ScriptTick()
        {
            // ShopWatch runs before the wait is answered below, so a change made just before a
            // wait still shows against the wait's snapshot.
            ShopWatch();
            Glide();
            ApplyCellChanges();
            // Wait 5 asks for a fight. Setting it to -1 is also the sign ScriptFightOver checks
            // before it resumes the thread.
            if (sh.Pending == 5) { sh.Pending = -1; StartFightForScript(); return; }
            string flash;
            if (sh.Pending == 1 && IsOneLiner(out flash))
            {
                // One-liners that follow each other quickly would pile up; show each a short while instead.
                if (flash != lastFlash || Time.unscaledTime - lastFlashAt > 0.8f)
                {
                    Float(flash, new Vector2(640, Mathf.Clamp(scriptTop - 34, 40, 250)), new Color(0.75f, 0.9f, 1f), scriptTop < 250, 1.3f);
                    if (!OnHole) Sfx.Play("whoosh", 0.3f, 0.7f);
                    lastFlash = flash; lastFlashAt = Time.unscaledTime; flashCount++;
                }
                sh.KeyAnswer = 141; sh.Release(); // it was "click to continue"
                return;
            }
            if (sh.Finished && !scriptFinishing)
            {
                // A script that ended without ever waiting keeps its text up until a press, like
                // the quick path in StartScript.
                if (sh.Unseen && sh.Error == null) scriptFinishing = true; else FinishScript();
            }
        }

        /// The script has asked for a fight: stage whatever comes before it, then step into combat.
        private void StartFightForScript()
        {
            // Each open hall scene is settled before the fight, according to its kind.
            if (hallOn && hallKind == 3) HallHoldEnd(); // the ridge holds break on the fight
            if (hallOn && hallKind == 4) NergalForFight();
            if (hallOn && hallKind == 5) QueenForFight();
            if (map.id == 105 && (scriptFightGroup == 2 || scriptFightGroup == 0))
            {
                // The first request on map 105 for group 2 or 0 plays the threat scene and returns
                // before combat. Later requests go to HallForFight.
                if (!hallThreatDone)
                { hallThreatDone = true; HallBegin(false, scriptFightGroup == 0 ? 1 : 0); StartCoroutine(HallThreat()); return; }
                HallForFight();
            }
            // On the final map, the first fight for group 9 or 6 plays the entrance and returns
            // before combat. After that, groups 6 to 9 play the rise unless arenaRiseSkip is set.
            if (map.id == FinalBattleMapId && !arenaEntranceDone && !arenaEntering && (scriptFightGroup == 9 || scriptFightGroup == 6))
            { arenaEntranceDone = arenaEntering = true; EnterArena(); StartCoroutine(NamtarEntrance()); return; }
            if (map.id == FinalBattleMapId && arenaEntranceDone && !arenaEntering && !arenaRiseSkip
                && scriptFightGroup >= 6 && scriptFightGroup <= 9)
            { arenaEntering = true; StartCoroutine(NamtarRise()); return; }
            // The skip covers one fight only and is cleared once the scene checks are past.
            arenaRiseSkip = false;
            string named = sh.LastText != null ? sh.LastText.Trim() : "";
            // The script's last text may name the monster, which then names the combat.
            MonsterType type = named.Length > 0 ? Bestiary.ForText(named) : null;
            if (map.id == FinalBattleMapId && (scriptFightGroup == 10 || (scriptFightGroup >= 6 && scriptFightGroup <= 9))) EnterArena();
            state = State.Explore;
            forcedFoes = Bestiary.DragonFight(map.id, scriptFightGroup);
            // On map 99, or on the final map with group 10, foes come in waves. The first wave is
            // taken out now and the rest stay queued, and the fight goes unnamed. The final map
            // uses a 1.6 factor against 1 elsewhere.
            if (map.id == 99 || (map.id == FinalBattleMapId && scriptFightGroup == 10))
            { // the whole muster stands up wave by wave
                armyWaves = map.id == 99 ? Bestiary.KingshomeWaves() : Bestiary.ArmyWaves(map.id == FinalBattleMapId ? 1.6f : 1f);
                forcedFoes = armyWaves[0]; armyWaves.RemoveAt(0);
                type = null; named = "";
            }
            Debug.Log("[Fight] map " + map.id + " group " + scriptFightGroup + (forcedFoes != null ? " -> dragons" : ""));
            StartCombat(type != null ? named : null, type);
        }

        private void ScriptFightOver(bool won)
        {
            // Acts only while the wait is -1, which ScriptTick set when it started this fight.
            if (sh == null || sh.Pending != -1) return;
            sh.FightWon = won;
            state = State.Script;
            sh.Release();
        }

        /// Something outside the VM decided this is the end of the line: kill the thread rather
        /// than leaving it parked in the input protocol when the next one starts.
        private void AbortScript() { if (sh != null && ScriptRunning) sh.Abort(); scriptFinishing = false; }

        /// The script's screens go away and the party takes up the place the script left it in.
        private void FinishScript()
        {
            // Taken before the party moves, so the map-change sound follows where the party stood.
            bool overLatch = OnHole;
            // The arena comes down before anything moves.
            if (arenaOn) { if (NergalKeepCourt()) NergalSettleCourt(); else if (QueenKeepHive()) QueenSettleHive(); else LeaveArena(); }
            // Resets the shop watch and the window's top edge for the next script.
            shopSnap = null; shopPending = -1; scriptFinishing = false; scriptTop = 250;
            Place visitedPlace = scriptPlace; scriptPlace = null;
            RosterAfterScript(visitedPlace);
            // Gives the thread up to 200 ms to end before its results are read.
            if (scriptThread != null) scriptThread.Join(200);
            if (sh.Error != null) Debug.LogWarning("Script error: " + sh.Error.Message);
            ApplyCellChanges();
            string said = sh.Snapshot().Replace("\n", " ").Replace("@", "").Replace("$", "").Trim();
            bool shopped = shopSaid; shopSaid = false;
            // When a shop banner already reported a hand-over, a summary with " gets " is not
            // repeated. Anything past 220 characters is cut.
            if (said.Length > 0 && !(shopped && said.Contains(" gets ")))
                Say(said.Length > 220 ? said.Substring(0, 220) + "..." : said);
            // The party and its gold must be read back before the registers are used for the move.
            SyncFromVm();
            int mapNo = map.id - 70, newMapNo = vm.R[2], ny = vm.R[0], nx = vm.R[1], nd = vm.R[3] & 3;
            // The portal here leads onto the battle plain instead of the stairs.
            if (map.id == FinalBattleMapId && newMapNo == 18 && gx == 17 && gy == 15 && !namtarSlain && QuestStage("final") == 0 && !HasRemains())
            {
                // Points the VM back at this map, at column 23 and the row that y = 26 maps to,
                // facing 2, which shows as a yaw of 180.
                vm.R[2] = (byte)mapNo; vm.R[0] = (byte)(map.height - 1 - 26); vm.R[1] = 23; vm.R[3] = 2;
                newMapNo = mapNo; ny = vm.R[0]; nx = vm.R[1]; nd = 2; dir = 2; targetYaw = yaw = 180f;
                cam.transform.rotation = Quaternion.Euler(0, yaw, 0);
                Say("The portal swallows you whole. The stone melts away beneath your feet, and you stand on a sun-blasted battle plain, the horizon an uncomfortable distance away. The air is thick with swampy murk, and before you, a million strong, stands the army Namtar will march on Oceana.");
            }
            // Only VM maps below 40 count as a map change. If no map with id 70 + number exists,
            // the code falls through to a move within the current map.
            if (newMapNo != mapNo && newMapNo < 40)
            {
                int newIdx = Array.FindIndex(file.maps, m => m.id == 70 + newMapNo);
                if (newIdx >= 0)
                {
                    MapData nm = file.maps[newIdx];
                    vm.LoadMap(newMapNo);
                    // The new cell is clamped into the new map, with the row flipped using that
                    // map's height.
                    LoadMap(newIdx, Mathf.Clamp(nx, 0, nm.width - 1), Mathf.Clamp(nm.height - 1 - ny, 0, nm.height - 1));
                    dir = nd; targetYaw = yaw = nd * 90f;
                    cam.transform.rotation = Quaternion.Euler(0, yaw, 0);
                    cam.transform.position = targetPos;
                    if (!overLatch) Sfx.Play("whoosh", 0.4f, 0.6f);
                    if (mapNo == 27 && newMapNo == 18) NamtarRemainsFound();
                    state = State.Explore;
                    Autosave();
                    // Sea voyages get their film.
                    string sl = said.ToLowerInvariant(), pl = visitedPlace != null && visitedPlace.label != null ? visitedPlace.label.ToLowerInvariant() : "";
                    if ((sl.Contains("sail") || sl.Contains("voyage") || pl.Contains("boat") || pl.Contains("ship")) && FilmsAllowed())
                        StartCoroutine(FilmThen(FilmVoyage(PlaceTitle(map.id), pl.Contains("boat")), () => BannerFor(map.id)));
                    // Returning here skips AfterScript, so its place handling and hints only apply
                    // when the party stays on the same map.
                    return;
                }
            }
            // The same clamp and flip as above, using the current map.
            int x = Mathf.Clamp(nx, 0, map.width - 1), y = Mathf.Clamp(map.height - 1 - ny, 0, map.height - 1);
            if (x != gx || y != gy)
            {
                gx = x; gy = y;
                targetPos = EyePos(gx, gy);
                cam.transform.position = targetPos;
                Reveal();
            }
            // Left alone if something during the script, such as a fight, already changed the
            // state.
            if (state == State.Script) state = State.Explore;
            AfterScript(visitedPlace);
        }

        /// When the script finishes without saying anything, the thing you walked on has
        /// already had its say: put it away rather than making you work it out.
        private void AfterScript(Place visited)
        {
            if (chestToStore)
            {
                chestToStore = false;
                // The flag's chest is put away only if it is still a listed place.
                if (visited != null && visited.kind == 5 && places.Contains(visited)) GoQuiet(visited, false);
            }
            if (visited != null && visited.kind == 1)
            {
                int dead = 0; foreach (Hero hh in party) dead += hh.items.FindAll(it => it.name != null && it.name.StartsWith("Dead Body")).Count;
                Debug.Log("[Passage] map " + map.id + " place " + visited.x + "," + visited.y + " ev " + visited.ev + " spoke=" + sh.Spoke + " error=" + (sh.Error != null ? sh.Error.Message : "none") + " state=" + state + " deadBodies=" + dead + " armedBefore=" + scriptArmedBefore);
            }
            // On map 74, a "Leave" passage that ended cleanly with no transfer pending starts the
            // cut-scene transfer found by its event.
            if (visited != null && visited.kind == 1 && map.id == 74 && visited.label != null && visited.label.StartsWith("Leave")
                && sh.Error == null && state == State.Explore && pendingTransfer == null)
            {
                Transfer cut = FindCell(map.id, visited.ev);
                if (cut != null) BeginTransfer(cut, scriptStepDir);
            }
            // A passage that would not take the party: say why when someone carries a Dead Body.
            if (visited != null && visited.kind == 1 && sh.Error == null && !sh.Spoke && state == State.Explore && map.id == FinalMapId)
            {
                // Only the first carrier gets the warning, because of the break.
                foreach (Hero hh in party)
                {
                    if (hh.items.Exists(it => it.name != null && it.name.StartsWith("Dead Body")))
                    {
                        Say(hh.name + " is carrying a Dead Body, and the passage will not take it. Leave it behind first: a chest will keep it.");
                        Color warn = new Color(1f, 0.82f, 0.45f);
                        floaters.Add(new Floater { text = hh.name + " carries a Dead Body.", pos = new Vector2(640, 200), color = warn, still = true, age = -3f });
                        floaters.Add(new Floater { text = "The passage will not take it: leave it in a chest.", pos = new Vector2(640, 236), color = warn, still = true, age = -3f });
                        Sfx.Play("whoosh", 0.35f, 0.7f);
                        break;
                    }
                }
            }
            // The pilgrims' boat: say what it takes to board.
            if (visited != null && visited.kind == 1 && map.id == 98 && visited.label == "Pilgrims' boat"
                && sh.Error == null && state == State.Explore)
            {
                Color gold = new Color(1f, 0.82f, 0.45f);
                Say("Every hero must be wearing Pilgrim Garb to board the pilgrims' boat (equip it from the character sheet, C).");
                floaters.Add(new Floater { text = "To board, every hero must wear Pilgrim Garb.", pos = new Vector2(640, 200), color = gold, still = true, age = -3f });
                floaters.Add(new Floater { text = "Equip it from the character sheet (C).", pos = new Vector2(640, 236), color = gold, still = true, age = -3f });
            }
            // Only silent, error-free visits count. The place must still be listed, and its event
            // must not be the one held in register 62 before the step.
            if (visited != null && sh.Error == null && !sh.Spoke && scriptArmedBefore != visited.ev && places.Contains(visited))
            {
                if (visited.kind == 4 || visited.kind == 5 || visited.kind == 6)
                {
                    if (visited.kind != 5 || visited.sub != 9)
                    {
                        byte[] live = LiveState();
                        // If the event speaks from some side but not from the side stepped on, the
                        // place stays and gets a hint. Otherwise, including when no live state can
                        // be read, it goes quiet.
                        if (live != null && !WouldSpeak(live, visited.ev, visited.x, visited.y, scriptStepDir)
                            && WouldSpeak(live, visited.ev, visited.x, visited.y, -1))
                        {
                            // it only speaks when approached from another side
                            Say("Nothing happens from this side.");
                        }
                        else GoQuiet(visited, true);
                    }
                }
            }
            if (pendingSpellHero != null)
            {
                Hero cast = pendingSpellHero;
                SpellDef def = pendingSpell;
                int paid = pendingSpellCost;
                pendingSpellHero = null; pendingSpellCost = 0; pendingSpell = null;
                // A script that spoke without error took the spell, so only its cost is charged,
                // never below zero. Otherwise the spell is cast in the field.
                if (sh.Spoke && sh.Error == null) cast.power = Mathf.Max(0, cast.power - paid);
                else if (def != null) CastField(cast, def, true);
            }
            if (visited != null || sh.Spoke) RefreshQuiet();
        }

        /// A statue, notice or crate: the script already gave whatever it had to say.
        private void GoQuiet(Place p, bool say)
        {
            // A spent chest is already in its final form.
            if (p.kind == 5 && p.sub == 9) return; // already empty
            // Treasure becomes a spent Chest that stays listed and clickable. Only its marker is
            // removed.
            if (p.kind == 5 && p.label == "Treasure") { p.sub = 9; p.label = "Chest"; if (p.marker != null) { Destroy(p.marker); p.marker = null; } hotDirty = true; RebuildMinimap(); return; } // emptied: the marker goes, the chest stays
            // Any other place leaves the place list and the cell index. Chests are not kept in
            // quietPlaces.
            places.Remove(p);
            placeAt.Remove(p.y * map.width + p.x);
            if (p.kind != 5) quietPlaces.Add(p);
            if (p.marker != null) { Destroy(p.marker); p.marker = null; }
            if (p.root != null)
            {
                // Chests and clam shells lose their whole model; other places only lose their text
                // labels.
                if (p.kind == 5 || p.root.GetComponentInChildren<ShellClam>() != null) { Destroy(p.root); p.root = null; }
                else foreach (TextMesh tm in p.root.GetComponentsInChildren<TextMesh>())
                    if (tm != null) Destroy(tm.gameObject);
            }
            if (say && p.kind == 4) Say("The " + p.label.ToLowerInvariant() + " has nothing more to say.");
            hotDirty = true;
            if (hot == p) hot = null;
            RebuildMinimap();
        }

        /// Plates and NPCs on the map that would say nothing are put away before you see them.
        private void RefreshQuiet()
        {
            // Does nothing while a script runs, because it reads live VM state.
            if (!ScriptsOn || ScriptRunning || map == null || places.Count == 0) return;
            byte[] st = LiveState();
            if (st == null) return;
            Dictionary<int, bool> memo = new Dictionary<int, bool>();
            // Walks backwards because GoQuiet removes entries from `places`.
            for (int i = places.Count - 1; i >= 0; i--)
            {
                Place p = places[i];
                if (p.kind != 4 && p.kind != 5 && p.kind != 6) continue;
                if (p.kind == 5 && p.sub == 9) continue;
                bool speaks;
                // The memo is keyed by event number alone, so the first answer (for the place
                // latest in the list) is used for every place with that event.
                if (!memo.TryGetValue(p.ev, out speaks)) memo[p.ev] = speaks = WouldSpeak(st, p.ev, p.x, p.y, -1);
                if (!speaks) GoQuiet(p, false);
            }
        }

        /// <summary>
        /// Enter, Escape and Space have fixed codes, and other typed characters become 0x80 plus
        /// the uppercase letter: 'y' gives 0x80 | 'Y' = 217. Returning 0 means the key has no code.
        /// </summary>
        private static int KeyCodeFor(Event e)
        {
            if (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter) return 141;
            if (e.keyCode == KeyCode.Escape) return 155; // an escape in a yes/no is a no
            if (e.keyCode == KeyCode.Space) return 160;
            if (e.keyCode == KeyCode.None && e.character != 0) return 0x80 | char.ToUpperInvariant(e.character);
            return 0;
        }

        // ---------------- input while a script has the floor ----------------
        private bool ScriptWindowHidden()
        {
            // Only waits 1 and 0 can hide the window, and never while a finished script's text is
            // up.
            if (scriptFinishing || (sh.Pending != 1 && sh.Pending != 0)) return false;
            // Nothing to show, or a one-liner that belongs up with the flashes.
            if (sh.Title.Length == 0 && sh.Snapshot().Trim().Length == 0) return true;
            string _;
            return IsOneLiner(out _);
        }

        /// One line, small enough to be a flash rather than a window.
        private bool IsOneLiner(out string text)
        {
            text = sh.Snapshot().Replace("\r", "").Trim();
            // With a title, or over 48 characters, or a line break, the text gets a window instead
            // of a flash.
            return sh.Title.Length == 0 && text.Length > 0 && text.Length <= 48 && text.IndexOf('\n') < 0;
        }

        /// Input while a script holds the floor: the window's buttons, and what the script is asking
        /// of the keyboard - yes/no questions, key answers, plain presses.
        private void ScriptKeys()
        {
            if (hallCine) return; // the ridge cinematic shows no window, so no keys in it
            if (rosterMode != RosterMode.None) return; // a roster menu is up and reads the keys
            // Records when the current wait began, for the guard below.
            if (sh.Pending != ksLastPend) { ksLastPend = sh.Pending; ksPendSince = Time.unscaledTime; }
            // A freshly shown box swallows presses for a moment so a held key doesn't answer it unread.
            if (sh.Pending == 1 || scriptFinishing)
            {
                // Within 0.45 s of a new box, key and mouse presses are used up and ignored.
                bool fresh = Time.unscaledTime - ksPendSince < 0.45f;
                if (fresh)
                {
                    if (Event.current.type == EventType.KeyDown || Event.current.type == EventType.MouseDown) Event.current.Use();
                    return;
                }
            }
            Event ev = Event.current;
            int pend = sh.Pending;
            if (paraOpen > 0)
            {
                if (ev.type == EventType.MouseDown
                    || (ev.type == EventType.KeyDown && (ev.keyCode != KeyCode.None || ev.character != 0)))
                { ev.Use(); paraOpen = 0; }
                return; // the whole screen is one box while the paragraph's read
            }
            if (pend == 1 || scriptFinishing)
            {
                // A press counts once per frame, even one the open window leaves unhandled.
                if (Input.anyKeyDown && ksAnyFrame != Time.frameCount)
                {
                    ksAnyFrame = Time.frameCount;
                    if (scriptFinishing) { FinishScript(); return; }
                    sh.KeyAnswer = 141; sh.Release(); return;
                }
            }
            if (ev.type == EventType.MouseDown && ev.button == 0)
            {
                // A click on a paragraph link opens that paragraph instead of answering.
                foreach (ParaLink pl in paraLinks)
                {
                    Rect r = pl.rect;
                    if (r.Contains(ev.mousePosition)) { ev.Use(); paraOpen = pl.n; return; }
                }
            }
            if (pend == 1 || scriptFinishing)
            {
                // Any click or key answers a box, and does not also do whatever was under the cursor.
                if (ev.type == EventType.MouseDown
                    || (ev.type == EventType.KeyDown && (ev.keyCode != KeyCode.None || ev.character != 0)))
                {
                    ev.Use();
                    if (scriptFinishing) { FinishScript(); return; }
                    sh.KeyAnswer = 141; sh.Release(); return;
                }
            }
            if (ev.type != EventType.KeyDown) return;
            if (scriptFinishing) return;
            // Wait 4 is answered only by the window's buttons.
            if (pend == 4) return; // only the window's own buttons
            int code = KeyCodeFor(ev);
            if (code == 0) return;
            // Waits 1 and 3 take the key's code as the answer.
            if (pend == 1 || pend == 3)
            {
                ev.Use();
                sh.KeyAnswer = code; sh.Release();
            }
            else if (pend == 2)
            {
                // Masking off 0x80 turns 217 back into 'Y'. Enter also means yes, Escape also
                // means no, and other keys leave the question open.
                int c = code & 0x7F;
                if (c == 'Y' || code == 141) { ev.Use(); sh.YesAnswer = true; sh.Release(); }
                else if (c == 'N' || code == 155) { ev.Use(); sh.YesAnswer = false; sh.Release(); }
            }
        }

        /// A simple monster type with the given colour, shape and size.
        private static MonsterType Look(string name, Color c, int shape, float size)
        { return new MonsterType(name, 1, 1, 0, c, 0, size, shape); }
    }
}
