/*
 * Runs the game's out-of-combat systems: copying map grids from VM memory into the loaded maps,
 * describing and casting field spells, placing and waking the clan hall statues, the story-beat
 * panel, and pieces for the shrine sword ritual. A story beat follows one path: BeatsTick opens
 * the first unseen beat whose condition holds; BeatShown turns elapsed time into a count of typed
 * characters; BeatInput skips ahead or closes; DrawBeat renders the panel; BeatsGuard closes it if
 * the game leaves exploring. ClanhallBuild sets the statues up asleep or awake from flag 14, and
 * ClanhallTick wakes them once when that flag turns on.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using DragonWars.Vm;
using UnityEngine;

namespace DragonWars
{
    public partial class Game : MonoBehaviour
    {
        /// <summary>
        /// The beat currently in the story panel, set by BeatsTick or ReplayBeat.
        /// </summary>
        Beat beat;
        bool beatOpenFlag;
        /// <summary>
        /// True when the panel was opened from the journal, so BeatsGuard will not clear it from
        /// beatsSeen.
        /// </summary>
        bool beatReplay;
        /// <summary>
        /// Unscaled time the panel opened; BeatInput moves it 1000 seconds back to show the whole
        /// text at once.
        /// </summary>
        float beatStart;
        /// <summary>
        /// Both beat styles are built together on the first DrawBeat call that draws, then reused.
        /// </summary>
        GUIStyle beatText;
        GUIStyle beatTitle;
        /// <summary>
        /// Cached contents of TourFlag: null means not read yet, and an empty string means no file
        /// or a failed read.
        /// </summary>
        string beatsTourWord;
        bool clanBuiltAwake;
        /// <summary>
        /// lightBonus, lightSteps and cloakSteps are set by the light and cloak field spells below.
        /// </summary>
        int cloakSteps;
        float lightBonus;
        int lightSteps;
        /// <summary>
        /// One-shot flag: when set, the next ShrineSwordUse call clears it and declines the use.
        /// </summary>
        bool ritualDone;

        /// <summary>
        /// Copies each of VM maps 0 to 39 into the loaded map whose id is 70 plus that number. It
        /// takes width*height*3 bytes (three bytes per cell) from the VM resource at GridOffset. A
        /// 16x16 map copies 768 bytes, and the loop stops early if the resource memory runs out.
        /// </summary>
        private void SyncMapsFromVm()
        {
            if (vm == null)
            {
                return;
            }
            for (int n = 0; n < 40; n++)
            {
                DwMapInfo info = vm.Data.GetMap(n);
                // VM map 0 pairs with map id 70, and map 39 pairs with id 109; maps missing on
                // either side are skipped.
                MapData grid = Array.Find(file.maps, (MapData mm) => mm.id == 70 + n);
                if (info != null && grid != null)
                {
                    byte[] mem = vm.Mem(info.Resource);
                    if (mem != null)
                    {
                        for (int i = 0; i < grid.width * grid.height * 3 && info.GridOffset + i < mem.Length; i++)
                        {
                            grid.cells[i] = mem[info.GridOffset + i];
                        }
                    }
                }
            }
            // The fixes run after every copy, so the copied bytes cannot undo them.
            MapFixes.Apply(file);
        }
        // spells that act now instead of in battle (Cast button, field use)
        private static bool FieldCastable(SpellDef sp) => sp.kind == SpellKind.HealOne || sp.kind == SpellKind.HealAll || sp.kind == SpellKind.Field;
        /// <summary>
        /// Any school not listed here, Druid Magic or otherwise, is named "Druid Magic".
        /// </summary>
        private static string SchoolName(Skill s) => s switch { Skill.LowMagic => "Low Magic", Skill.SunMagic => "Sun Magic", Skill.HighMagic => "High Magic", _ => "Druid Magic" };
        /// <summary>
        /// Builds the text for a spell: its school and cost, its note with a capital first letter,
        /// how to cast it, and a warning if the hero lacks the skill. Variable-cost spells show the
        /// hero's current MaxInvest. The note must not be empty, because its first character is
        /// read.
        /// </summary>
        private String DescribeSpell(Hero h, SpellDef sp)
        {
            System.Text.StringBuilder ds = new System.Text.StringBuilder();
            ds.Append(SchoolName(sp.school) + ". Costs " + (sp.variable ? "1 or more Power (more power, more effect, up to twice " + h.name + "'s skill: " + h.MaxInvest(sp) + " now)" : sp.power + " Power") + ".\n");
            ds.Append(char.ToUpperInvariant(sp.note[0]) + sp.note.Substring(1) + ".\n");
            if (sp.kind == SpellKind.Summon) ds.Append("Cast it in a fight: the summoned ally joins the party and fights until it falls or the battle is won (stronger with more skill).");
            else if (FieldCastable(sp)) ds.Append("Use the Cast button here; healing spells go to whoever is most hurt.");
            else ds.Append("Cast it in a fight with the Spell button.");
            if (!h.KnowsMagic || h.SkillLv(sp.school) == 0) ds.Append("\n" + h.name + " lacks the skill to cast it.");
            return ds.ToString();
        }
        /// <summary>
        /// Clears a wall between a cell and its neighbour in direction d (0 north, 1 east, 2 south,
        /// 3 west, as the compass spell names them). North walls live in bits 4-5 (mask 48) of a
        /// cell's first byte, and west walls in bits 0-1 (mask 3). A south or east wall is stored
        /// on the cell below or to the right.
        /// </summary>
        private void OpenEdge(int cx, int cy, int d)
        {
            int x = cx;
            int y = cy;
            bool vertical = d == 0 || d == 2;
            if (d == 2) y++;
            else if (d == 1) x++;
            // Facing east from (3,5) on a 16-wide map: x becomes 4, so p=(5*16+4)*3=252, and the
            // low two bits of cells[252] are cleared.
            int p = (y * map.width + x) * 3;
            map.cells[p] = (byte)(vertical ? map.cells[p] & ~48 : map.cells[p] & ~3);
        }
        /// <summary>
        /// Casts a spell outside battle. It checks in turn that the hero is conscious, skilled
        /// enough, and has the Power. Map triggers then get the first chance, unless skipMapTrigger
        /// is set. Power is taken only in branches where the spell takes effect; every "nothing to
        /// do" branch returns without spending.
        /// </summary>
        private void CastField(Hero h, SpellDef sp, bool skipMapTrigger = false)
        {
            // Variable spells cast outside battle always cost 1 Power here.
            int cost = sp.variable ? 1 : sp.power;
            if (!h.Conscious)
            {
                SheetSay(h.name + " is in no state to cast.");
                return;
            }
            if (!h.KnowsMagic || h.SkillLv(sp.school) == 0)
            {
                SheetSay(h.name + " lacks the skill for " + sp.name + ".");
                return;
            }
            if (h.power < cost)
            {
                SheetSay(h.name + " has too little Power for " + sp.name + " (" + cost + " needed, " + h.power + " left).");
                return;
            }
            // A true result means the map handled the cast itself, so nothing below runs.
            if (!skipMapTrigger && TrySpellTrigger(h, sp, cost)) return;

            // Finds the living, hurt hero with the lowest whole-number health percentage. Ties
            // keep the earlier party member.
            Hero worst = null;
            foreach (Hero p in party)
            {
                // For example, 30/40 gives 75 and 20/30 gives 66, so the second hero is chosen.
                if (p.Alive && p.health < p.maxHealth
                    && (worst == null || p.health * 100 / p.maxHealth < worst.health * 100 / worst.maxHealth))
                    worst = p;
            }

            if (sp.kind == SpellKind.HealOne)
            {
                if (worst == null)
                {
                    SheetSay("No one is hurt.");
                    return;
                }
                int amount = RollSpell(sp, cost);
                worst.Heal(amount);
                h.power -= cost;
                SheetSay(h.name + " casts " + sp.name + " on " + worst.name + ": +" + amount + " health.");
                Sfx.Play("heal", 0.8f, 1f);
                return;
            }
            // HealAll only needs someone to be hurt. Every living member then gets a separate
            // roll, so even unhurt members are healed.
            if (sp.kind == SpellKind.HealAll)
            {
                if (worst == null)
                {
                    SheetSay("No one is hurt.");
                    return;
                }
                foreach (Hero p in party)
                {
                    if (p.Alive) p.Heal(RollSpell(sp, cost));
                }
                h.power -= cost;
                SheetSay(h.name + " casts " + sp.name + ": the party is mended.");
                Sfx.Play("heal", 0.8f, 1f);
                return;
            }

            switch (sp.special)
            {
                // light lasts 400 steps with bonus 5, and light2 lasts 800 steps with bonus 9;
                // casting either replaces any light already running.
                case "light":
                    lightBonus = 5f;
                    lightSteps = 400;
                    h.power -= cost;
                    SheetSay("A soft light follows the party for a while.");
                    Sfx.Play("buff", 0.7f, 1f);
                    return;
                case "light2":
                    lightBonus = 9f;
                    lightSteps = 800;
                    h.power -= cost;
                    SheetSay("A brilliant light surrounds the party and lasts a long while.");
                    Sfx.Play("buff", 0.7f, 1f);
                    return;
                case "cloak":
                    cloakSteps = 400;
                    h.power -= cost;
                    SheetSay("The party's outlines blur: +2 AC in the fights ahead, for a while.");
                    Sfx.Play("buff", 0.7f, 1f);
                    return;
                // Reports facing and grid position; it always spends Power.
                case "compass":
                    h.power -= cost;
                    SheetSay("You face " + new[] { "north", "east", "south", "west" }[dir] + ", at column " + gx + ", row " + gy + " of this land.");
                    Sfx.Play("buff", 0.5f, 1f);
                    return;
                case "stone":
                    // Create Wall shares the "stone" special but has no effect, so it spends
                    // nothing.
                    if (sp.name == "Create Wall")
                    {
                        SheetSay("There is nothing here that needs a wall, so no Power was spent.");
                        return;
                    }
                    // Only an edge whose value is 3 counts as soft stone that can be removed.
                    if (map == null || Edge(gx, gy, dir) != 3)
                    {
                        SheetSay("There is no soft stone ahead to remove, so no Power was spent.");
                        return;
                    }
                    OpenEdge(gx, gy, dir);
                    h.power -= cost;
                    SheetSay("The stone ahead crumbles away.");
                    Sfx.Play("buff", 0.7f, 1f);
                    // The map is reloaded at the same cell so the opened wall shows. The facing is
                    // saved before and restored after LoadMap, and yaw is snapped to dir*90 so the
                    // view points the same way with no turn.
                    sheetOpen = false;
                    int facing = dir;
                    LoadMap(mapIndex, gx, gy);
                    dir = facing;
                    targetYaw = yaw = dir * 90f;
                    return;
                case "traps":
                    // With no map loaded, this returns with no message at all.
                    if (map == null) return;
                    if (sp.name == "Disarm Trap")
                    {
                        if (!DisarmTrapHere())
                        {
                            SheetSay("There is no trap underfoot or just ahead, so no Power was spent.");
                            return;
                        }
                        h.power -= cost;
                        Sfx.Play("buff", 0.7f, 1f);
                        SheetSay(h.name + " springs the trap safely: it will never harm the party.");
                        return;
                    }
                    // Sensing costs Power once the map has any trap cells, even if none are within
                    // the radius of 6.
                    if (trapCells.Count == 0)
                    {
                        SheetSay("You sense no traps on this map, so no Power was spent.");
                        return;
                    }
                    h.power -= cost;
                    Sfx.Play("buff", 0.7f, 1f);
                    int sensed = SenseTraps(6);
                    SheetSay(sensed > 0 ? "You sense " + sensed + " trap" + (sensed > 1 ? "s" : "") + " nearby: they are ringed in red." : "No new traps within reach.");
                    return;
                case "glamour":
                    // RevealSecrets runs before the check. The cast is refused when secret doors
                    // are off or the result is negative; a result of 0 still costs Power.
                    int shown = RevealSecrets(4);
                    if (!secretDoors || shown < 0)
                    {
                        SheetSay("There are no illusions to dispel here, so no Power was spent.");
                        return;
                    }
                    h.power -= cost;
                    Sfx.Play("buff", 0.7f, 1f);
                    SheetSay(shown > 0 ? "The glamour lifts: " + shown + " hidden door" + (shown > 1 ? "s" : "") + " now show on your map." : "The glamour lifts, and there is nothing hidden near.");
                    RebuildMinimap();
                    return;
                case "charge":
                    // Only the failure message is shown here; on success, RechargeOne gets the
                    // cost and does the rest.
                    if (!RechargeOne(h, cost)) SheetSay("None of your items are run down, so no Power was spent.");
                    return;
                default:
                    SheetSay(sp.name + " has nothing to act on in this version, so no Power was spent.");
                    return;
            }
        }
        /// <summary>
        /// Rebuilds the clan hall statues, but only on map 86. The list and the awake flag are
        /// reset first, so leaving the map leaves the list empty. Each ClanSpots entry holds x, y
        /// and a preferred corner. Spots that are out of bounds or have no open side are skipped.
        /// </summary>
        private void ClanhallBuild()
        {
            clanDwarves.Clear();
            clanBuiltAwake = false;
            if (map == null || map.id != 86 || dungeon == null || vm == null)
            {
                return;
            }
            bool awake = Fl(14);
            clanBuiltAwake = awake;
            int placed = 0;
            foreach (int[] spot in ClanSpots)
            {
                if (spot[0] >= map.width || spot[1] >= map.height || OpenCount(spot[0], spot[1]) == 0) continue;
                Vector3 centre = DungeonBuilder.CellCenter(spot[0], spot[1]);
                float ox = 0f, oz = 0f;
                bool found = false;
                // Tries the four corners, starting at the preferred one. Bit 0 of the corner means
                // east and bit 1 means south. A corner is used only if both of its adjacent edges
                // are 0, and the statue sits 0.62 toward it.
                for (int r = 0; r < 4 && !found; r++)
                {
                    // For a preferred corner of 3, r=1 gives corner 0, which is west and north:
                    // ox=-0.62, oz=0.62.
                    int corner = (spot[2] + r) & 3;
                    bool east = (corner & 1) != 0;
                    bool south = (corner & 2) != 0;
                    if (Edge(spot[0], spot[1], east ? 1 : 3) == 0 && Edge(spot[0], spot[1], south ? 2 : 0) == 0)
                    {
                        ox = east ? 0.62f : -0.62f;
                        oz = south ? -0.62f : 0.62f;
                        found = true;
                    }
                }
                if (!found) continue;
                Transform holder = new GameObject("Clan dwarf").transform;
                holder.SetParent(dungeon.transform, false);
                holder.position = centre + new Vector3(ox, 0f, oz);
                // Points the statue back toward the cell centre, then turns it -25, 0 or +25
                // degrees by placed%3 so neighbours differ.
                float facing = Mathf.Atan2(-ox, -oz) * Mathf.Rad2Deg + (placed % 3 - 1) * 25f;
                string tint = placed % 3 == 0 ? "tan" : placed % 3 == 1 ? "brown" : "red";
                // The first five placed statues use the armed list and later ones the worker list.
                // Placed 7 gives "DWF_Light_Infantry_B_brown".
                string[] kinds = placed < 5
                    ? new[] { "DWF_Heavy_Infantry_A", "DWF_Spearman_A", "DWF_Heavy_Infantry_B", "DWF_Light_Infantry_A", "DWF_Priest_A" }
                    : new[] { "DWF_Worker_A", "DWF_Worker_B", "DWF_Light_Infantry_B", "DWF_Archer_A", "DWF_Worker_A" };
                string model = kinds[placed % 5] + "_" + tint;
                // If the chosen model is not found, StoneStatue.Make gets fallbacks, and the
                // non-dwarf scale squat-stretches them to dwarf proportions.
                string[] models = { model, "DWF_Heavy_Infantry_A_" + tint, "BRB_Heavy_Infantry_A_" + tint };
                bool dwarfModel = model.StartsWith("DWF_") && FoeModels.Get() != null && FoeModels.Get().Find(model) != null;
                StoneStatue statue = StoneStatue.Make(holder, Vector3.zero, facing, models, dwarfModel ? Vector3.one : new Vector3(1.25f, 0.84f, 1.25f), !awake);
                // A failed statue is removed and does not advance placed, so tint and model
                // cycling counts only real statues.
                if (statue == null)
                {
                    Destroy(holder.gameObject);
                }
                else
                {
                    clanDwarves.Add(statue);
                    placed++;
                }
            }
        }
        /// <summary>
        /// Wakes the statues once, the first tick that flag 14 is set while on map 86. Setting
        /// clanBuiltAwake first stops this from repeating. Statues already built awake are skipped
        /// the same way.
        /// </summary>
        private void ClanhallTick()
        {
            if (clanDwarves.Count == 0 || clanBuiltAwake || map == null || map.id != 86 || vm == null || !Fl(14))
            {
                return;
            }
            clanBuiltAwake = true;
            AudioClip crack = Resources.Load<AudioClip>("DragonWars/finale/DESTRUCTION_Rocks_01_mono");
            if (crack != null && cam != null && !Sfx.Muted)
            {
                AudioSource.PlayClipAtPoint(crack, cam.transform.position, Mathf.Clamp01(0.8f * Sfx.Volume * Sfx.Master));
            }
            for (int i = 0; i < clanDwarves.Count; i++)
            {
                // Statue i wakes after i*0.25 seconds, so the fifth wakes at 1.0 seconds.
                if (clanDwarves[i] != null) clanDwarves[i].Awaken(i * 0.25f);
            }
            Say("The stone cracks. The dwarves of the clan stir and wake.");
        }
        /// True while the story panel (text slowly typed over a dark wash) is up.
        private bool beatOpen { get { return beatOpenFlag; } }
        /// <summary>
        /// Closes the panel if the game left exploring, for example into a fight. A first-time beat
        /// is removed from beatsSeen so BeatsTick can show it again later.
        /// </summary>
        private void BeatsGuard()
        {
            if (!beatOpenFlag || state == State.Explore) return;
            beatOpenFlag = false;
            if (!beatReplay && beat != null) beatsSeen.Remove(beat.id);
        }
        /// <summary>
        /// Holds beats back only during a -selftest run whose tour word is not empty and contains
        /// none of the story words. The file is read once, and a failed read counts as an empty
        /// word.
        /// </summary>
        private bool BeatsHeldBackForTour()
        {
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "-selftest") < 0) return false;
            if (beatsTourWord == null)
            {
                try
                {
                    beatsTourWord = File.Exists(TourFlag) ? File.ReadAllText(TourFlag) : "";
                }
                catch (Exception)
                {
                    beatsTourWord = "";
                }
            }
            if (beatsTourWord.Length == 0) return false;
            string[] storyWords = { "story", "beatshow", "epicreview", "nergalcourt", "queenlair", "dragonsheet", "gemcall", "film" };
            foreach (string w in storyWords)
            {
                if (beatsTourWord.Contains(w)) return false;
            }
            return true;
        }
        /// <summary>
        /// Opens at most one beat per call: the first beat in Beats order that is unseen and whose
        /// condition holds. It waits while a panel is open, the party is moving, or the HUD is
        /// hidden.
        /// </summary>
        private void BeatsTick()
        {
            if (beatOpenFlag || state != State.Explore || map == null || tourHideHud || Moving() || BeatsHeldBackForTour()) return;
            foreach (Beat b in Beats)
            {
                if (beatsSeen.Contains(b.id) || !b.when(this)) continue;
                bool filmed = FilmForBeat(b);
                // The beat is marked seen before the filmed check, so a beat shown as a film never
                // also opens the panel.
                beatsSeen.Add(b.id);
                if (filmed) return;
                beat = b;
                beatStart = Time.unscaledTime;
                beatOpenFlag = true;
                beatReplay = false;
                Say(b.title + ".");
                Debug.Log("[Story] beat " + b.id + " opened");
                Sfx.Play(b.sting, 0.8f, b.milestone ? 1f : 0.55f);
                return;
            }
        }
        /// <summary>
        /// Input is ignored for the first 1.5 seconds. A press while text is still typing shows all
        /// of it, and the next press closes the panel. This needs beat to be set.
        /// </summary>
        private void BeatInput()
        {
            if (Time.unscaledTime - beatStart < 1.5f || (!Input.anyKeyDown && !Input.GetMouseButtonDown(0))) return;
            if (BeatShown() < beat.text.Length)
            {
                beatStart = Time.unscaledTime - 1000f;
                return;
            }
            beatOpenFlag = false;
        }
        /// <summary>
        /// Text starts 0.8 seconds after opening and types at 55 characters per second, so at 2.8
        /// seconds 110 characters show. Before 0.8 seconds the result is negative, which DrawBeat
        /// clamps to 0.
        /// </summary>
        private int BeatShown()
        {
            if (beat == null) return 0;
            return Mathf.Min(beat.text.Length, (int)((Time.unscaledTime - beatStart - 0.8f) * 55f));
        }
        private void DrawBeat()
        {
            // Set on every call, so music returns to full volume as soon as the panel closes.
            Music.Duck = beatOpenFlag && beat != null && state == State.Explore ? 0.3f : 1f;
            if (!beatOpenFlag || beat == null || state != State.Explore) return;
            if (beatTitle == null)
            {
                beatTitle = new GUIStyle(title) { fontSize = 34 };
                beatText = new GUIStyle(body) { fontSize = 19, wordWrap = true, alignment = TextAnchor.UpperCenter };
                beatText.normal.textColor = new Color(0.93f, 0.9f, 0.82f);
            }
            // The panel fades in over 0.7 seconds. Letterbox bars grow to 92 units over 0.9
            // seconds, eased by SmoothStep.
            float fade = Mathf.Clamp01((Time.unscaledTime - beatStart) / 0.7f);
            GUI.color = new Color(0f, 0f, 0f, 0.12f * fade);
            GUI.DrawTexture(new Rect(0f, 0f, 1280f, 720f), white);
            float bar = 92f * Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((Time.unscaledTime - beatStart) / 0.9f));
            GUI.color = Color.black;
            // The bars extend far past the 1280x720 layout so they still cover wider screens.
            GUI.DrawTexture(new Rect(-2000f, -10f, 5300f, bar + 10f), white);
            GUI.DrawTexture(new Rect(-2000f, 720f - bar, 5300f, bar + 10f), white);
            GUI.color = new Color(0.85f, 0.65f, 0.3f, 0.8f * fade);
            GUI.DrawTexture(new Rect(0f, bar, 1280f, 1.5f), white);
            GUI.DrawTexture(new Rect(0f, 720f - bar - 1.5f, 1280f, 1.5f), white);
            GUI.color = new Color(0.07f, 0.05f, 0.04f, 0.86f * fade);
            GUI.DrawTexture(new Rect(0f, 372f, 1280f, 256f), white);
            GUI.color = new Color(0.85f, 0.65f, 0.3f, fade);
            GUI.DrawTexture(new Rect(0f, 372f, 1280f, 2f), white);
            GUI.DrawTexture(new Rect(0f, 626f, 1280f, 2f), white);
            GUI.color = new Color(1f, 1f, 1f, fade);
            GUI.Label(new Rect(140f, 380f, 1000f, 50f), beat.title, beatTitle);
            GUI.color = new Color(0.85f, 0.65f, 0.3f, fade);
            GUI.DrawTexture(new Rect(540f, 436f, 200f, 2f), white);
            GUI.color = new Color(1f, 1f, 1f, fade);
            GUI.Label(new Rect(210f, 446f, 860f, 150f), beat.text.Substring(0, Mathf.Max(0, BeatShown())), beatText);
            // Once all text shows, the prompt blinks: visible for 0.9 of every 1.4 seconds.
            if (BeatShown() >= beat.text.Length && Mathf.Repeat(Time.unscaledTime, 1.4f) < 0.9f)
            {
                GUI.color = new Color(0.7f, 0.7f, 0.72f, fade);
                GUI.Label(new Rect(140f, 598f, 1000f, 26f), "press any key", new GUIStyle(small) { alignment = TextAnchor.MiddleCenter });
            }
            // Resets the tint so later GUI drawing is not faded.
            GUI.color = Color.white;
        }
        /// <summary>
        /// Marks beats as seen from exploration history. A beat tied to a map counts if that map
        /// was explored; "shadow" counts once six or more maps were explored; "ban" counts once a
        /// town was visited. Others stay unseen, and nothing is ever removed.
        /// </summary>
        private void MigrateBeats()
        {
            foreach (Beat b in Beats)
            {
                bool seen = b.map != 0 ? exploredByMap.ContainsKey(b.map)
                    : b.id == "shadow" ? exploredByMap.Count >= 6
                    : b.id == "ban" && TownVisited();
                if (seen) beatsSeen.Add(b.id);
            }
        }
        private bool TownVisited()
        {
            foreach (int id in exploredByMap.Keys)
            {
                // Maps 70 and 71 never count as a visited town.
                if (id != 70 && id != 71 && DungeonBuilder.LookFor(id) == DungeonBuilder.Look.Town) return true;
            }
            return false;
        }
        /// <summary>
        /// Returns the seen beats in Beats order, not the order they were seen.
        /// </summary>
        private List<Beat> BeatsLearned()
        {
            List<Beat> learned = new List<Beat>();
            foreach (Beat b in Beats)
            {
                if (beatsSeen.Contains(b.id)) learned.Add(b);
            }
            return learned;
        }
        /// <summary>
        /// Opens a beat from the journal. Because beatReplay is set, leaving exploring mid-replay
        /// will not mark it unseen.
        /// </summary>
        private void ReplayBeat(Beat b)
        {
            beat = b;
            beatStart = Time.unscaledTime;
            beatOpenFlag = true;
            beatReplay = true;
            journalOpen = false;
        }
        /// <summary>
        /// Starts the sword ritual when a Freedom sword is used at cell (13,4) of map 74 with valid
        /// hero and item indices. It plays the film version if films are allowed, otherwise
        /// SwordRitual. It returns true only when a ritual starts.
        /// </summary>
        private bool ShrineSwordUse(int heroIndex, int slot)
        {
            if (ritualDone)
            {
                ritualDone = false;
                return false;
            }
            if (ritualBusy || map == null || map.id != 74 || gx != 13 || gy != 4
                || heroIndex < 0 || heroIndex >= party.Length || slot < 0 || slot >= party[heroIndex].items.Count)
                return false;
            string name = party[heroIndex].items[slot].name;
            if (name == null || (!name.StartsWith("Freedom") && !name.StartsWith("Sword of Fr"))) return false;
            sheetOpen = false;
            StartCoroutine(FilmsAllowed() ? FilmNisirRitual(heroIndex, slot) : SwordRitual(heroIndex, slot));
            return true;
        }
        /// <summary>
        /// Plays a non-positional clip from the finale folder. It returns null when the clip is
        /// missing or sound is muted. The holder is destroyed after the clip length divided by the
        /// pitch, plus 0.5 seconds; a 3-second clip at pitch 0.5 lasts 6.5 seconds.
        /// </summary>
        private static AudioSource RitualSound(string clip, float vol, float pitch)
        {
            AudioClip sound = Resources.Load<AudioClip>("DragonWars/finale/" + clip);
            if (sound == null || Sfx.Muted) return null;
            GameObject holder = new GameObject("Ritual " + clip);
            AudioSource src = holder.AddComponent<AudioSource>();
            src.clip = sound;
            src.volume = Mathf.Clamp01(vol * Sfx.Volume * Sfx.Master);
            src.pitch = pitch;
            src.spatialBlend = 0f;
            src.Play();
            Destroy(holder, sound.length / Mathf.Max(0.2f, pitch) + 0.5f);
            return src;
        }
        /// <summary>
        /// Builds 18 points from top to bottom. Jitter is scaled by sin(t*pi), so it is 0 at the
        /// first point and greatest midway. The last point is forced exact so the bolt lands on
        /// bot, and vertical jitter is cut to 30%.
        /// </summary>
        private List<Vector3> BoltPath(Vector3 top, Vector3 bot, float jag)
        {
            List<Vector3> points = new List<Vector3>();
            for (int i = 0; i < 18; i++)
            {
                float t = i / (18 - 1f);
                Vector3 p = Vector3.Lerp(top, bot, t);
                float spread = Mathf.Sin(t * Mathf.PI) * jag * (i == 18 - 1 ? 0f : 1f);
                points.Add(p + new Vector3(UnityEngine.Random.Range(-spread, spread), UnityEngine.Random.Range(-spread, spread) * 0.3f, UnityEngine.Random.Range(-spread, spread)));
            }
            return points;
        }
        /// <summary>
        /// Draws a bolt as a core line plus a glow 4.5 times wider at 22% alpha. Big bolts add four
        /// downward forks of six points each. A point light's intensity falls linearly from peak
        /// and flickers to 35% for part of each 1/30 of a second. Everything is destroyed after
        /// life seconds of unscaled time.
        /// </summary>
        private IEnumerator FlashBolt(Vector3 top, Vector3 bot, float width, float jag, float life, float peak, bool big)
        {
            Color tint = new Color(0.82f, 0.9f, 1f, 1f);
            List<Vector3> path = BoltPath(top, bot, jag);
            List<GameObject> objs = new List<GameObject>();
            objs.Add(PitBoltLine(path, width, tint, 3210).gameObject);
            objs.Add(PitBoltLine(path, width * 4.5f, new Color(tint.r, tint.g, tint.b, 0.22f), 3200).gameObject);
            if (big)
            {
                for (int k = 0; k < 4; k++)
                {
                    // Forks start at path index 3 through 12, because the integer Range excludes
                    // path.Count-5.
                    int from = UnityEngine.Random.Range(3, path.Count - 5);
                    List<Vector3> fork = new List<Vector3>();
                    Vector3 at = path[from];
                    Vector3 heading = new Vector3(UnityEngine.Random.Range(-1f, 1f), -UnityEngine.Random.Range(0.3f, 1f), UnityEngine.Random.Range(-1f, 1f)).normalized;
                    for (int i = 0; i < 6; i++)
                    {
                        fork.Add(at);
                        at += heading * UnityEngine.Random.Range(1.5f, 4f) + new Vector3(UnityEngine.Random.Range(-1f, 1f), 0f, UnityEngine.Random.Range(-1f, 1f));
                    }
                    objs.Add(PitBoltLine(fork, width * 0.45f, tint, 3210).gameObject);
                }
            }
            Light fl = new GameObject("Bolt light").AddComponent<Light>();
            fl.transform.position = bot + Vector3.up * 2f;
            fl.type = LightType.Point;
            fl.range = 40f;
            fl.color = tint;
            objs.Add(fl.gameObject);
            for (float t = 0f; t < life; t += Time.unscaledDeltaTime)
            {
                fl.intensity = peak * (1f - t / life) * (Mathf.Repeat(t * 30f, 1f) > 0.3f ? 1f : 0.35f);
                yield return null;
            }
            foreach (GameObject o in objs)
            {
                if (o != null) Destroy(o);
            }
        }
        /// <summary>
        /// Grows a 48-point flat ring from radius 0.4 to maxR with ease-out 1-(1-k)^2, so halfway
        /// through it has covered 75% of the distance. Its width shrinks from 0.5 to 0.05 and its
        /// alpha fades to 0.
        /// </summary>
        private IEnumerator ShockRing(Vector3 centre, float maxR, float dur)
        {
            GameObject go = new GameObject("Shock ring");
            LineRenderer lr = go.AddComponent<LineRenderer>();
            lr.useWorldSpace = true;
            lr.loop = true;
            lr.positionCount = 48;
            lr.numCapVertices = 2;
            lr.material = PitSprite(Texture2D.whiteTexture, new Color(1f, 0.97f, 0.85f, 0.9f), 3220);
            for (float t = 0f; t < dur; t += Time.unscaledDeltaTime)
            {
                float k = t / dur;
                float radius = Mathf.Lerp(0.4f, maxR, 1f - (1f - k) * (1f - k));
                lr.widthMultiplier = Mathf.Lerp(0.5f, 0.05f, k);
                lr.material.color = new Color(1f, 0.97f, 0.85f, 0.9f * (1f - k));
                for (int i = 0; i < 48; i++)
                {
                    float ang = i / 48f * Mathf.PI * 2f;
                    lr.SetPosition(i, centre + new Vector3(Mathf.Cos(ang) * radius, 0f, Mathf.Sin(ang) * radius));
                }
                yield return null;
            }
            Destroy(go);
        }
        /// <summary>
        /// Builds a simple sword from primitives under a new root placed at the parent's origin.
        /// The crossguard sits at the root, with the blade and tip above and the grip and pommel
        /// below, so the pivot is at the guard. Part strips each piece's collider, and a small blue
        /// point light near the blade makes it glow.
        /// </summary>
        private static GameObject MakeRitualSword(Transform parent)
        {
            Transform root = new GameObject("Raised sword").transform;
            Transform Part(PrimitiveType t, Vector3 pos, Vector3 sc, Material m, string n)
            {
                GameObject piece = GameObject.CreatePrimitive(t);
                Destroy(piece.GetComponent<Collider>());
                piece.name = n;
                piece.transform.SetParent(root, false);
                piece.transform.localPosition = pos;
                piece.transform.localScale = sc;
                piece.GetComponent<Renderer>().sharedMaterial = m;
                return piece.transform;
            }
            root.SetParent(parent, false);
            Material steel = Scenery.LitUnique(new Color(0.82f, 0.86f, 0.95f), 0.9f);
            steel.EnableKeyword("_EMISSION");
            steel.SetColor("_EmissionColor", new Color(0.4f, 0.55f, 1f) * 0.8f);
            Material gold = Scenery.Lit(new Color(0.85f, 0.65f, 0.2f), 0.7f);
            Material leather = Scenery.Lit(new Color(0.25f, 0.15f, 0.1f), 0.1f);
            Part(PrimitiveType.Cube, new Vector3(0f, 0.62f, 0f), new Vector3(0.09f, 1.25f, 0.018f), steel, "Blade");
            Part(PrimitiveType.Cube, new Vector3(0f, 1.28f, 0f), new Vector3(0.05f, 0.1f, 0.018f), steel, "Tip");
            Part(PrimitiveType.Cube, new Vector3(0f, 0f, 0f), new Vector3(0.5f, 0.06f, 0.07f), gold, "Crossguard");
            Part(PrimitiveType.Cylinder, new Vector3(0f, -0.2f, 0f), new Vector3(0.06f, 0.18f, 0.06f), leather, "Grip");
            Part(PrimitiveType.Sphere, new Vector3(0f, -0.42f, 0f), new Vector3(0.1f, 0.1f, 0.1f), gold, "Pommel");
            Light glow = new GameObject("Sword light").AddComponent<Light>();
            glow.transform.SetParent(root, false);
            glow.transform.localPosition = new Vector3(0f, 0.7f, 0.2f);
            glow.type = LightType.Point;
            glow.range = 7f;
            glow.intensity = 0.6f;
            glow.color = new Color(0.6f, 0.75f, 1f);
            return root.gameObject;
        }
    }
}
