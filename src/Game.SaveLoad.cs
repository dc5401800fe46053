/*
 * Saves and loads the game as JSON slots, draws the save/load slot menu, and copies heroes and
 * items to and from the script engine's byte-level party memory. Capture gathers party, gold,
 * position, explored grids, map-local flags, quests and VM state into SaveData; WriteSave stores
 * it with backups, and LoadSlot passes a stored slot to ApplySave, which migrates older saves and
 * restores state in a fixed order before reloading the map. InitScripts loads the paragraph texts
 * and script data, creates the VM and indexes item records by name. WriteMember and ReadMember
 * then move each hero through fixed offsets in vm.PartyMem, using ItemFromRecord and
 * RecordFromItem to convert items.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.IO;
using DragonWars.Vm;

namespace DragonWars {
    public partial class Game : MonoBehaviour {
        /// <summary>
        /// Offset of the status byte in a member block: WriteMember sets 0x80 for a dead hero and
        /// 0x01 for one alive with zero stun, and ReadMember reads those two bits back.
        /// </summary>
        const int StatusOff = 76;
        /// <summary>
        /// Script data loaded by InitScripts and handed to the DwVm it creates.
        /// </summary>
        DragonWars.Vm.DwData dwData;
        /// <summary>
        /// Set to true by ApplySave once it has applied the current map's local flags.
        /// </summary>
        bool keepLocalFlags;
        /// <summary>
        /// Paragraph texts by number, built on the first ParagraphText call and null until then.
        /// </summary>
        Dictionary<int, string> paragraphs;
        /// <summary>
        /// When true, WriteSave refuses with a message and Autosave returns at once.
        /// </summary>
        bool reelNoSave;
        /// <summary>
        /// Chooses save mode (slots 1 to 3) or load mode (slots 0 to 3) in DrawSlots.
        /// </summary>
        bool slotsSave;

        // ===== save =========================================================
        private SaveData Capture() {
            // Version 2 marks skills stored as Skill enum values; ApplySave sends skills from any
            // lower version through OldSkillId.
            var sd = new SaveData { version = 2, stamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm"), build = Application.version, map = map.id, gx = gx, gy = gy, dir = dir, steps = steps, gold = gold };
            // Summoned heroes are left out, so the saved hero count can be smaller than the party;
            // ApplySave resizes the party to the saved count.
            var list = Array.FindAll(party, p => !p.summoned);
            sd.heroes = new SaveHero[list.Length];
            for (int i = 0; i < list.Length; i++) {
                var h = list[i];
                // Equipment is stored as a position in the items list, and IndexOf gives -1 for a
                // piece not carried, which ApplySave turns back into null.
                var sh = new SaveHero {
                    name = h.name, str = h.str, dex = h.dex, intel = h.intel, spr = h.spr, health = h.health, stun = h.stun, power = h.power,
                    level = h.level, xp = h.xp, charPoints = h.charPoints, bandageWait = h.bandageWait, items = h.items.ToArray(), healthBonus = h.healthBonus,
                    companion = h.companion, permaDead = h.permaDead,
                    weaponIndex = h.items.IndexOf(h.weapon), armorIndex = h.items.IndexOf(h.armor), shieldIndex = h.items.IndexOf(h.shield), helmIndex = h.items.IndexOf(h.helm), cloakIndex = h.items.IndexOf(h.cloak)
                };
                // JsonUtility cannot serialize a Dictionary, so the skills become two parallel
                // arrays of ids and levels.
                var ids = new List<int>(); var lvls = new List<int>();
                foreach (var kv in h.skills) { ids.Add((int)kv.Key); lvls.Add(kv.Value); }
                sh.skillIds = ids.ToArray(); sh.skillLevels = lvls.ToArray();
                // Spells are stored by name; on load, names Spells.ByName cannot resolve are
                // dropped.
                sh.spells = h.spells.ConvertAll(sp => sp.name).ToArray();
                sd.heroes[i] = sh;
            }
            // VM state is captured only while no script thread is running; otherwise sd.vm stays
            // unset and ApplySave skips the VM restore.
            if (vm != null && !ScriptRunning) sd.vm = Convert.ToBase64String(vm.SaveState());
            // The live grid of the current map goes into exploredByMap first, so the save holds
            // its latest state.
            exploredByMap[map.id] = explored;
            var exList = new List<SaveExplored>();
            foreach (var kv in exploredByMap) exList.Add(new SaveExplored { map = kv.Key, bits = PackBits(kv.Value) });
            sd.explored = exList.ToArray();
            sd.beats = new List<string>(beatsSeen).ToArray();
            sd.paras = ParasToSave();
            // Likewise the current map's live local flags are stored before the table is packed.
            if (vm != null && map != null) mapLocalFlags[map.id] = LocalFlagsNow();
            var fv = new List<int>();
            // Each entry packs map id and flag value into one int, e.g. map 75 with flags 12 gives
            // 75*65536+12 = 4915212; ApplySave splits it with / and % 65536, so values must lie in
            // 0..65535.
            foreach (var kv in mapLocalFlags) fv.Add(kv.Key * 65536 + kv.Value);
            sd.localFlags2 = fv.ToArray();
            var qsl = new List<string>();
            // Quest stages become "key=value" strings; ApplySave skips any entry that does not
            // split on '=' into exactly two parts with a numeric value.
            foreach (var kv in questStage) qsl.Add(kv.Key + "=" + kv.Value);
            sd.quests = qsl.ToArray();
            sd.chests = ChestsToSave();
            return sd;
        }

        // v1 stored skills by their old position in the list.
        private static int OldSkillId(int old) {
            // Skills in the order v1 used, so a v1 position indexes straight into this array.
            Skill[] v1 = { Skill.Bandage, Skill.Lockpick, Skill.Climb, Skill.Hiding, Skill.Tracker, Skill.Swim, Skill.Bureaucracy, Skill.Pickpocket,
                Skill.CaveLore, Skill.ForestLore, Skill.MountainLore, Skill.TownLore, Skill.ArcaneLore, Skill.Fistfighting, Skill.Swords, Skill.Maces, Skill.Bows,
                Skill.LowMagic, Skill.HighMagic, Skill.SunMagic, Skill.DruidMagic };
            // Position 0 gives the value of Skill.Bandage; positions outside the array give -1,
            // which ApplySave's 32..58 range check then discards.
            return old >= 0 && old < v1.Length ? (int)v1[old] : -1;
        }

        /// <summary>
        /// Packs the grid row by row into bits, lowest bit first: cell (3,1) on a 10-wide map is
        /// bit 13, i.e. byte 1 bit 5. The byte count rounds up, so a 10x10 map takes 13 bytes.
        /// </summary>
        private static string PackBits(bool[,] a) {
            int w = a.GetLength(0), h = a.GetLength(1);
            byte[] d = new byte[(w * h + 7) / 8];
            for (int y = 0; y < h; y++) for (int x = 0; x < w; x++) {
                if (!a[x, y]) continue;
                int i = y * w + x; d[i >> 3] |= (byte)(1 << (i & 7));
            }
            return Convert.ToBase64String(d);
        }
        /// <summary>
        /// Rebuilds a grid from PackBits output using the width and height of the map in the file,
        /// since the save does not store them. Bits past the end of the data stay false, and bad
        /// base64 is caught, giving an all-false grid.
        /// </summary>
        private static bool[,] UnpackBits(string b64, int w, int h) {
            var o = new bool[w, h];
            try {
                byte[] d = Convert.FromBase64String(b64);
                for (int y = 0; y < h; y++) for (int x = 0; x < w; x++) {
                    int i = y * w + x; if (i >> 3 < d.Length && (d[i >> 3] & (1 << (i & 7))) != 0) o[x, y] = true;
                }
            } catch (Exception) { }
            return o;
        }

        /// <summary>
        /// Restores a SaveData into the running game and returns false only when the map id is
        /// unknown or there are no heroes, with slotNote holding the reason. Script state is loaded
        /// before explored grids and local flags because those steps read from the VM, and the map
        /// is loaded last with every menu, fight and pending action cleared.
        /// </summary>
        private bool ApplySave(SaveData s) {
            s = WarpFromFile(s);
            int idx = System.Array.FindIndex(file.maps, m => m.id == s.map);
            if (idx < 0 || s.heroes == null) { slotNote = "That save can't be read."; return false; }
            ChestsFromSave(s.chests);
            DismissSummons();
            // The party grows or shrinks to the saved count, keeping existing heroes by position;
            // new ones take a companion color, e.g. position 5 takes CompanionColors[1], wrapping
            // past the end of the array.
            if (s.heroes.Length != party.Length) {
                var grown = new Hero[s.heroes.Length];
                for (int k = 0; k < grown.Length; k++) grown[k] = k < party.Length ? party[k] : new Hero { color = CompanionColors[Mathf.Max(0, k - 4) % CompanionColors.Length] };
                party = grown;
            }
            for (int i = 0; i < party.Length && i < s.heroes.Length; i++) {
                var h = party[i]; var sh = s.heroes[i];
                h.name = sh.name; h.str = sh.str; h.dex = sh.dex; h.intel = sh.intel; h.spr = sh.spr; h.level = sh.level; h.xp = sh.xp;
                h.charPoints = sh.charPoints; h.bandageWait = sh.bandageWait; h.healthBonus = sh.healthBonus; {
                h.companion = sh.companion; h.permaDead = sh.permaDead; }
                h.skills.Clear();
                // Only ids 32..58 are accepted, the same range WriteMember and ReadMember use as
                // byte offsets for skills in a member block.
                for (int k = 0; sh.skillIds != null && k < sh.skillIds.Length; k++) {
                    int kind = sh.skillIds[k];
                    if (s.version < 2) kind = OldSkillId(kind);
                    if (kind < 32 || kind > 58) continue;
                    h.skills[(Skill)kind] = sh.skillLevels[k];
                }
                h.spells.Clear();
                foreach (string nm in sh.spells ?? new string[0]) { var sp = Spells.ByName(nm); if (sp != null) h.spells.Add(sp); }
                h.items.Clear(); if (sh.items != null) h.items.AddRange(sh.items);
                // An index outside the items list, including -1, leaves that slot empty.
                h.weapon = sh.weaponIndex >= 0 && sh.weaponIndex < h.items.Count ? h.items[sh.weaponIndex] : null;
                h.armor = sh.armorIndex >= 0 && sh.armorIndex < h.items.Count ? h.items[sh.armorIndex] : null;
                h.shield = sh.shieldIndex >= 0 && sh.shieldIndex < h.items.Count ? h.items[sh.shieldIndex] : null;
                h.helm = sh.helmIndex >= 0 && sh.helmIndex < h.items.Count ? h.items[sh.helmIndex] : null;
                h.cloak = sh.cloakIndex >= 0 && sh.cloakIndex < h.items.Count ? h.items[sh.cloakIndex] : null;
                // Current health, stun and power are assigned after Recompute, so they end up as
                // the saved values whatever Recompute sets.
                h.Recompute(true);
                h.health = sh.health; h.stun = sh.stun; h.power = sh.power;
                h.buffStr = h.buffDex = h.buffAc = h.buffDv = h.buffAv = 0; h.defending = false;
            }
            gold = s.gold;
            // Any running script is stopped before the VM state is overwritten.
            AbortScript();
            // A failed VM restore is only logged; the load goes on with the VM in whatever state
            // it has.
            if (vm != null && !string.IsNullOrEmpty(s.vm)) {
                try { vm.LoadState(Convert.FromBase64String(s.vm)); SyncMapsFromVm(); WarpAfterVm(); } catch (Exception e) { Debug.LogWarning("Could not restore script state: " + e.Message); }
            }
            exploredByMap.Clear();
            var exList = s.explored ?? new SaveExplored[0];
            // Entries for maps not found in the file are skipped.
            for (int k = 0; k < exList.Length; k++) { var ex = exList[k]; var fm = Array.Find(file.maps, mm => mm.id == ex.map); if (fm != null) exploredByMap[ex.map] = UnpackBits(ex.bits, fm.width, fm.height); }
            beatsSeen.Clear(); beatOpenFlag = false;
            if (s.beats != null) foreach (var b in s.beats) beatsSeen.Add(b);
            filmPrimed = false;
            ParasFromSave(s.paras);
            mapLocalFlags.Clear();
            // Splits each packed int back into map id and flag value.
            if (s.localFlags2 != null) foreach (int v in s.localFlags2) mapLocalFlags[v / 65536] = v % 65536;
            // A v1 save: carry two of the old global bits over to map 75's local flags.
            if (s.localFlags2 == null && vm != null) {
                int v = 0;
                if ((vm.R[158] & 64) != 0) v |= 8;
                if ((vm.R[158] & 32) != 0) v |= 4;
                if (v != 0) mapLocalFlags[75] = v;
            }
            if (vm != null) {
                int mid = file.maps[idx].id;
                // When the save holds script state, the current map's flags are taken fresh from it.
                // The one exception is a v1 save loaded on map 75, which keeps the value carried over above.
                if (!string.IsNullOrEmpty(s.vm) && (s.localFlags2 != null || mid != 75 || !mapLocalFlags.ContainsKey(75))) mapLocalFlags[mid] = LocalFlagsNow();
                // A map with no stored flags gets 0.
                int v; SetLocalFlags(mapLocalFlags.TryGetValue(mid, out v) ? v : 0);
                keepLocalFlags = true;
            }
            questStage.Clear();
            if (s.quests != null) foreach (var item in s.quests) { var kv = item.Split('='); if (kv.Length == 2 && int.TryParse(kv[1], out int st)) questStage[kv[0]] = st; }
            // Saves from before beats were stored go through MigrateBeats instead.
            if (s.beats == null) MigrateBeats();
            foes.Clear(); ClearActors();
            busy = false; pending = Pending.None; spellMenu = false; sheetOpen = false; pendingTransfer = null; encounterPending = false;
            floaters.Clear();
            // The saved position is clamped into the map, so a bad coordinate puts the party at
            // the edge.
            LoadMap(idx, Mathf.Clamp(s.gx, 0, file.maps[idx].width - 1), Mathf.Clamp(s.gy, 0, file.maps[idx].height - 1));
            // Normalizes dir into 0..3 even when negative: -1 gives 3 and a yaw of 270 degrees.
            dir = ((s.dir % 4) + 4) % 4; targetYaw = yaw = dir * 90f;
            // Camera rotation and position are set outright, so no turn or move plays after
            // loading.
            cam.transform.rotation = Quaternion.Euler(0, yaw, 0); cam.transform.position = targetPos;
            steps = s.steps; Reveal(); state = State.Explore; SetPaused(false);
            slotsOpen = false;
            Say("Game loaded.");
            return true;
        }

        /// <summary>
        /// Writes one slot and returns whether it worked. Before overwriting, slot 0 keeps two
        /// backups (.bak1 moves to .bak2, then the file to .bak1) and other slots keep one .bak; a
        /// failed backup copy is ignored and the save still goes ahead.
        /// </summary>
        private bool WriteSave(int slot) {
            if (reelNoSave) { Say("The tour does not save. Start the game normally to play on."); return false; }
            try {
                Directory.CreateDirectory(SaveDir);
                string a = SavePath(slot);
                if (File.Exists(a)) {
                    try { if (slot == 0) { if (File.Exists(a + ".bak1")) File.Copy(a + ".bak1", a + ".bak2", true); File.Copy(a, a + ".bak1", true); } else File.Copy(a, a + ".bak", true); } catch (Exception) { }
                }
                File.WriteAllText(a, JsonUtility.ToJson(Capture()));
                hasSaves = null;
                return true;
            } catch (Exception e) { Debug.LogWarning("Save failed: " + e.Message); return false; }
        }
        /// <summary>
        /// Autosaves only into slot 0, and only while exploring with a file loaded and no script
        /// running.
        /// </summary>
        private void Autosave() { if (reelNoSave) return; if (state == State.Explore && file != null && !ScriptRunning) WriteSave(0); }
        /// <summary>
        /// RefreshSlots runs first, so slotInfo reflects what is on disk.
        /// </summary>
        private bool LoadSlot(int slot) { RefreshSlots(); var sd = slotInfo[slot]; if (sd == null) { slotNote = "That slot is empty."; return false; } return ApplySave(sd); }
        /// <summary>
        /// Builds a two-line button label, e.g. "Slot 2" over "Map 75   top level 9   300 gold   "
        /// and the stamp, where top level is the highest level among saved heroes.
        /// </summary>
        private string SlotLabel(int slot) {
            var s = slotInfo[slot];
            string name = slot == 0 ? "Autosave" : "Slot " + slot;
            if (s == null) return name + "\nempty";
            int top = 0; if (s.heroes != null) foreach (var h in s.heroes) top = Mathf.Max(top, h.level);
            return name + "\nMap " + s.map + "   top level " + top + "   " + s.gold + " gold   " + s.stamp;
        }
        /// <summary>
        /// Draws the slot menu and handles its clicks. Save mode omits slot 0, so line = slot - 1
        /// keeps the first button at the top. Overwriting a filled slot takes two clicks: the first
        /// stores it in confirmSlot and shows a warning, and a second click on the same slot
        /// writes; clicking another filled slot moves the warning there.
        /// </summary>
        private void DrawSlots() {
            GUI.DrawTexture(new Rect(-2000, -10, 5300, 740), shadeTex);
            var box = new Rect(380, 70, 520, 560);
            Box(box); Box(box);
            GUI.Label(new Rect(box.x, box.y + 14, box.width, 50), slotsSave ? "Save game" : "Load game", new GUIStyle(title) { fontSize = 36 });
            bool canSave = slotsSave && state == State.Explore;
            for (int slot = slotsSave ? 1 : 0; slot < 4; slot++) {
                int line = slotsSave ? slot - 1 : slot;
                // In save mode every button depends only on canSave; in load mode only filled
                // slots can be clicked.
                GUI.enabled = slotsSave ? canSave : slotInfo[slot] != null;
                if (GUI.Button(new Rect(box.x + 40, box.y + 80 + line * 88, box.width - 80, 76), SlotLabel(slot), button)) {
                    if (slotsSave && slotInfo[slot] != null && confirmSlot != slot) {
                        confirmSlot = slot; slotNote = "WARNING: Slot " + slot + " already holds a game. NOT SAVED YET. Click it again to overwrite.";
                    } else if (slotsSave) {
                        confirmSlot = -1;
                        slotNote = WriteSave(slot) ? "Saved to slot " + slot + "." : "Could not save."; RefreshSlots();
                    } else LoadSlot(slot);
                }
                GUI.enabled = true;
            }
            var note = new GUIStyle(small) { alignment = TextAnchor.MiddleCenter };
            string msg = slotNote.Length > 0 ? slotNote : (slotsSave && !canSave ? "You can save when you are exploring, not in a fight." : "");
            if (slotsSave && confirmSlot >= 1) {
                var warn = new Rect(box.x + 40, box.y + 80 + (confirmSlot - 1) * 88, box.width - 80, 76);
                // The warning frame's alpha swings between 0.3 and 1.0 with unscaled time, so it
                // pulses while the game is paused.
                float p = 0.65f + 0.35f * Mathf.Sin(Time.unscaledTime * 6f);
                GUI.color = new Color(1f, 0.15f, 0.12f, p);
                GUI.DrawTexture(new Rect(warn.x - 3, warn.y - 3, warn.width + 6, 4), white);
                GUI.DrawTexture(new Rect(warn.x - 3, warn.yMax - 1, warn.width + 6, 4), white);
                GUI.DrawTexture(new Rect(warn.x - 3, warn.y - 3, 4, warn.height + 6), white);
                GUI.DrawTexture(new Rect(warn.xMax - 1, warn.y - 3, 4, warn.height + 6), white);
                GUI.color = Color.white;
                var big = new GUIStyle(bold) { alignment = TextAnchor.MiddleCenter, wordWrap = true, fontSize = 17 };
                big.normal.textColor = new Color(1f, 0.3f, 0.25f);
                // The warning sits just below the third button row (3 * 88 = 264).
                GUI.Label(new Rect(box.x + 20, box.y + 80 + 264 - 4, box.width - 40, 64), msg, big);
            } else {
                // A note starting with "Saved" is shown in green.
                if (slotNote.StartsWith("Saved")) note.normal.textColor = new Color(0.55f, 0.9f, 0.5f);
                GUI.Label(new Rect(box.x, box.y + 80 + 352, box.width, 28), msg, note);
            }
            // Closing clears the pending overwrite and the note, so the next opening starts with
            // no warning.
            if (GUI.Button(new Rect(box.x + 160, box.yMax - 70, box.width - 320, 48), "Close", button)) { slotsOpen = false; confirmSlot = -1; slotNote = ""; }
        }

        // ===== the text of the paragraphs ==================================
        [Serializable] private class ParaRow { public int n; public string text; public int opens; }
        /// <summary>
        /// JsonUtility needs an object at the top level, so the rows come wrapped in this class.
        /// </summary>
        [Serializable] private class ParaFile { public ParaRow[] paragraphs; }
        /// <summary>
        /// Loads and formats every paragraph once, on the first call. A failed load leaves an empty
        /// dictionary, so later calls return null without trying again; an empty text also gives
        /// null.
        /// </summary>
        internal string ParagraphText(int n) {
            if (paragraphs == null) {
                paragraphs = new Dictionary<int, string>();
                try {
                    var ta = Resources.Load<TextAsset>("DragonWars/paragraphs");
                    if (ta != null) foreach (var e in JsonUtility.FromJson<ParaFile>(ta.text).paragraphs) paragraphs[e.n] = FormatParagraph(e.text);
                } catch (Exception e) { Debug.LogWarning("Paragraphs unavailable: " + e.Message); }
            }
            return paragraphs.TryGetValue(n, out var s) && s.Length > 0 ? s : null;
        }

        // ===== the scripts =================================================
        private void InitScripts() {
            // Fills the paragraph cache before the scripts load.
            ParagraphText(0);
            try {
                var ta = Resources.Load<TextAsset>("DragonWars/scripts");
                if (ta == null) return;
                // A missing asset returns with vm unchanged; any exception sets vm to null, which
                // turns ScriptsOn off.
                dwData = DwData.Load(ta.bytes);
                sh = new ScriptHost(this);
                vm = new DwVm(dwData, sh);
                BuildItemTemplates();
                Debug.Log("Scripts: loaded, " + itemTemplates.Count + " item templates");
                // With -selftest on the command line: every scroll template, by name, in the log.
                if (Array.IndexOf(Environment.GetCommandLineArgs(), "-selftest") >= 0) {
                    var scrolls = new System.Collections.Generic.List<string>();
                    // Byte 6 equal to 131 is the same test ItemFromRecord uses to make a scroll.
                    foreach (var kv in itemTemplates) if (kv.Value[6] == 131) scrolls.Add(kv.Key);
                    scrolls.Sort();
                    Debug.Log("[Scrolls] " + scrolls.Count + ": " + string.Join(" | ", scrolls));
                }
            } catch (Exception e) { Debug.LogWarning("Scripts unavailable: " + e.Message); vm = null; }
        }
        private bool ScriptsOn { get { return vm != null; } }
        private bool ScriptRunning { get { return scriptThread != null && scriptThread.IsAlive; } }

        /// <summary>
        /// Reads the name stored from byte 11 of a record, dropping each byte's high bit and
        /// stopping at a zero byte, a non-printable character or ItemSize.
        /// </summary>
        private static string RecordName(byte[] rec, int off) {
            var s = new System.Text.StringBuilder();
            for (int i = 11; i < ItemSize && off + i < rec.Length; i++) {
                int c = rec[off + i] & 0x7F;
                if (rec[off + i] == 0 || c < 32 || c > 126) break;
                s.Append((char)c);
            }
            return s.ToString();
        }

        /// <summary>
        /// Walks memory blocks 30 to 69. Bytes 6-7 of each give a little-endian offset to a table
        /// of up to 80 two-byte record pointers. A pointer into the table's first entry or too near
        /// the block end stops that block. Names shorter than three characters are skipped, and the
        /// first record found under a name wins.
        /// </summary>
        private void BuildItemTemplates() {
            for (int i = 0; i < 40; i++) { // the item lists $1E..$45
                var mem = vm.Mem(30 + i);
                if (mem == null || mem.Length < 10) continue;
                int rh = mem[6] | mem[7] << 8;
                if (rh < 8 || rh >= mem.Length) continue;
                for (int n = 0; n < 80; n++) {
                    int off = rh + n * 2;
                    if (off + 1 >= mem.Length) break;
                    int o = mem[off] | mem[off + 1] << 8;
                    if (o < rh + 2 || o + 12 >= mem.Length) break;
                    var rec = new byte[ItemSize];
                    // A record cut short by the block end is padded with zeros.
                    for (int k = 0; k < ItemSize && o + k < mem.Length; k++) rec[k] = mem[o + k];
                    string nm = RecordName(rec, 0);
                    if (nm.Length < 3 || itemTemplates.ContainsKey(nm)) continue;
                    itemTemplates[nm] = rec;
                }
            }
        }

        // A weapon's skill is read from its name; anything not matched here counts as a sword.
        private static Skill WeaponSkillFor(string n) {
            // Order matters: "Crossbow" also contains "Bow", so it is tested first. Matching
            // ignores case, and a plain knife falls through to swords since only "Knife of" counts
            // as thrown.
            if (Has(n, "Crossbow")) return Skill.Crossbows;
            if (Has(n, "Bow")) return Skill.Bows;
            if (Has(n, "Javelin", "Sling", "Dart", "Spear", "Throwing", "Knife of")) return Skill.Thrown;
            if (Has(n, "Greatsword", "Two-hand", "Halberd", "Pike", "Claymore")) return Skill.TwoHanders;
            if (Has(n, "Axe", "Pick", "Hatchet")) return Skill.Axes;
            if (Has(n, "Flail")) return Skill.Flails;
            if (Has(n, "Mace", "Club", "Hammer", "Staff", "Cudgel", "Stick", "Maul")) return Skill.Maces;
            return Skill.Swords;
        }
        private static bool Has(string s, params string[] words) {
            foreach (var w in words) if (s.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }
        /// <summary>
        /// Builds an Item from the record at off, or returns null when it has no name. Weapon
        /// ranges come from the low six bits of byte 2: r = 20 gives damage 5 to 20 and a strength
        /// need of 8 + 20/3 = 14, and r = 1 gives 1 to 2 and 8.
        /// </summary>
        private Item ItemFromRecord(byte[] rec, int off) {
            string n = RecordName(rec, off); if (n.Length == 0) return null;
            int p = rec[off + 1], r = rec[off + 2] & 63, q4 = rec[off + 3];
            int b6 = rec[off + 6], charges = rec[off + 7];
            var it = new Item { name = n };
            // A scroll returns at once, with no charges, armor or weapon data.
            if (b6 == 131) { it.scroll = n; return it; }
            if (b6 != 0x80 && b6 != 0 && charges > 0) it.charges = it.maxCharges = charges;
            // Armor is recognized by name, and its AC is the low four bits of byte 3 with a
            // minimum of 1: 0x23 gives 3, 0x10 gives 1.
            if (Has(n, "Armor", "Arm.", "Brigandine", "Mail", "Plate", "Shield", "Helm", "Cloak", "Robe", "Jerkin", "Hauberk")) { it.isArmor = true; it.ac = Mathf.Max(1, q4 & 15); return it; }
            // Arrows and bolts stay plain items, even when the record would pass the weapon test
            // below.
            if (Has(n, "Arrow", "Bolt")) return it;
            if (r > 0 && (p == 1 || p == 3 || p == 65)) {
                it.isWeapon = true; it.dmax = Mathf.Max(2, r); it.dmin = Mathf.Max(1, r / 4);
                it.strReq = 8 + r / 3; it.skill = WeaponSkillFor(n); return it;
            }
            return it;
        }
        /// <summary>
        /// Uses the stored template when the name is known; otherwise it makes a zeroed record with
        /// the name at bytes 11..21, high bit set and cut to 11 characters, and "?" for a null
        /// name.
        /// </summary>
        private byte[] RecordFromItem(Item it) {
            var rec = new byte[ItemSize];
            if (it.name != null && itemTemplates.TryGetValue(it.name, out var tpl)) { Array.Copy(tpl, rec, ItemSize); return rec; }
            string nm = it.name ?? "?";
            for (int i = 0; i < nm.Length && 11 + i < 22; i++) rec[11 + i] = (byte)(nm[i] | 0x80);
            return rec;
        }

        /// <summary>
        /// Little-endian readers and writers for 16- and 32-bit values.
        /// </summary>
        private static void PutU16(byte[] m, int o, int v) { m[o] = (byte)v; m[o + 1] = (byte)(v >> 8); }
        private static int GetU16(byte[] m, int o) { return m[o] | (m[o + 1] << 8); }
        private static void PutU32(byte[] m, int o, long v) { for (int i = 0; i < 4; i++) m[o + i] = (byte)(v >> (8 * i)); }
        private static long GetU32(byte[] m, int o) { long v = 0; for (int i = 0; i < 4; i++) v |= (long)m[o + i] << (8 * i); return v; }

        /// <summary>
        /// Writes hero i into the block at i * MemberSize: name bytes with the high bit set, each
        /// of four stats twice at 12+2k and 13+2k, current and max health, stun and power, skills
        /// at the offsets given by their enum values (capped at 255), level, xp, gold and twelve
        /// item records.
        /// </summary>
        private void WriteMember(int i, Hero h) {
            var m = vm.PartyMem; int b = i * MemberSize;
            vm.R[10 + i] = (byte)(i * 2);
            for (int k = 0; k < 16; k++) m[b + k] = 0;
            for (int k = 0; k < h.name.Length && k < 14; k++) m[b + k] = (byte)(h.name[k] | 0x80);
            var sc = new[] { h.str, h.dex, h.intel, h.spr };
            for (int k = 0; k < 4; k++) { m[b + 12 + k * 2] = (byte)sc[k]; m[b + 13 + k * 2] = (byte)sc[k]; }
            PutU16(m, b + 20, h.health); PutU16(m, b + 22, h.maxHealth);
            PutU16(m, b + 24, h.stun); PutU16(m, b + 26, h.maxStun);
            PutU16(m, b + 28, h.power); PutU16(m, b + 30, h.maxPower);
            for (int k = 32; k <= 58; k++) m[b + k] = 0;
            foreach (var kv in h.skills) m[b + (int)kv.Key] = (byte)Mathf.Min(255, kv.Value);
            m[b + 59] = (byte)Mathf.Min(255, h.charPoints);
            // Clears only bits 0x81 and keeps the rest, e.g. an old byte of 0x41 becomes 0x40 for
            // a stunned hero and 0xC0 for a dead one.
            m[b + StatusOff] = (byte)((m[b + StatusOff] & ~0x81) | (h.Alive ? (h.stun > 0 ? 0 : 1) : 0x80));
            PutU16(m, b + 79, h.level);
            PutU32(m, b + 81, h.xp);
            // Party gold is written only into the first member's block; the others get zero.
            PutU32(m, b + GoldOff, i == 0 ? gold : 0);
            m[b + 89] = (byte)h.BaseAv;
            m[b + 90] = (byte)h.BaseAv;
            m[b + 91] = (byte)h.Ac;
            for (int k = 0; k < 12; k++) {
                int o = b + ItemOff + k * ItemSize;
                byte[] rec = k < h.items.Count ? RecordFromItem(h.items[k]) : new byte[ItemSize];
                // An equipped item is marked by the high bit of the record's first byte; empty
                // slots are all zeros.
                if (k < h.items.Count && IsEquipped(h, h.items[k])) rec[0] |= 0x80;
                Array.Copy(rec, 0, m, o, ItemSize);
            }
        }

        /// <summary>
        /// Reads up to 14 name bytes, dropping the high bit and stopping at zero or a control
        /// character.
        /// </summary>
        private static string MemberName(byte[] m, int b) {
            var s = new System.Text.StringBuilder();
            for (int i = 0; i < 14; i++) { int c = m[b + i] & 0x7F; if (m[b + i] == 0 || c < 32) break; s.Append((char)c); }
            return s.ToString().Trim();
        }

        // Reads one member back from the scripts' party memory. fresh = new to the
        // party: they put on any weapon or armor better than what they have.
        private bool ReadMember(int i, Hero h, bool fresh) {
            // Returns CheckLevel's result once the hero has been refreshed from party memory.
            var m = vm.PartyMem; int b = i * MemberSize;
            int str = m[b + 13], dex = m[b + 15], intel = m[b + 17], spr = m[b + 19];
            // A zero stat byte keeps the hero's current value.
            if (str > 0) h.str = str; if (dex > 0) h.dex = dex; if (intel > 0) h.intel = intel; if (spr > 0) h.spr = spr;
            h.skills.Clear();
            for (int k = 32; k <= 58; k++) if (m[b + k] > 0) h.skills[(Skill)k] = m[b + k];
            h.charPoints = m[b + 59];
            h.level = Mathf.Max(1, GetU16(m, b + 79));
            // xp is clamped so a 32-bit value above int.MaxValue does not overflow the cast.
            h.xp = (int)Mathf.Min(2147483647f, GetU32(m, b + 81));
            // Fresh members derive their bonus from the max health at bytes 22..23, minus str +
            // spr + 10.
            if (fresh) h.healthBonus = GetU16(m, b + 22) - (h.str + h.spr + 10);
            h.UpdateMaxima();
            if (fresh) { h.health = h.maxHealth; h.stun = h.maxStun; h.power = h.maxPower; }
            // Values from memory are clamped to the maxima UpdateMaxima has just set.
            h.health = Mathf.Clamp(GetU16(m, b + 20), 0, h.maxHealth);
            h.stun = Mathf.Clamp(GetU16(m, b + 24), 0, h.maxStun);
            h.power = Mathf.Clamp(GetU16(m, b + 28), 0, h.maxPower);
            // The dead bit zeroes health; otherwise the 0x01 bit zeroes stun.
            if ((m[b + StatusOff] & 0x80) != 0) h.health = 0;
            else if ((m[b + StatusOff] & 0x01) != 0 && h.stun > 0) h.stun = 0;
            // Items are matched by name to the hero's current Item objects, so those objects carry
            // over; each match uses up one old item, so two records with the same name take two
            // old items.
            var oldList = new List<Item>(h.items); var newList = new List<Item>();
            for (int k = 0; k < 12; k++) {
                int o = b + ItemOff + k * ItemSize;
                // A zero at byte 11, the first name byte, marks an empty slot.
                if (m[o + 11] == 0) continue;
                string nm = RecordName(m, o);
                var had = oldList.Find(x => x.name == nm);
                if (had != null) { oldList.Remove(had); newList.Add(had); }
                else {
                    var it = ItemFromRecord(m, o);
                    if (it != null) { newList.Add(it); if (!fresh) { Say(h.name + " gets " + it.name + "."); Sfx.Play("found", 0.6f, 1f); } }
                }
            }
            h.items.Clear(); h.items.AddRange(newList);
            // A fresh hero takes any better weapon or armor among all items; otherwise only items
            // not in carriedBefore are considered, and a weapon must beat the current score by
            // more than 0.01.
            if (fresh) {
                foreach (var it in newList) {
                    if (it.isWeapon && WeaponScore(it, h) > WeaponScore(h.Weapon, h))
                        h.weapon = it;
                    else if (it.isArmor) {
                        if (h.WornIn(it.ArmorSlot) == null || it.ac > h.WornIn(it.ArmorSlot).ac) h.Wear(it);
                    }
                }
            } else {
                foreach (var it in newList) if (!carriedBefore.Contains(it)) {
                    if (it.isWeapon && WeaponScore(it, h) > WeaponScore(h.Weapon, h) + 0.01f)
                        h.weapon = it;
                    else if (it.isArmor)
                    {
                        if (h.WornIn(it.ArmorSlot) == null || it.ac > h.WornIn(it.ArmorSlot).ac) h.Wear(it);
                    }
                }
            }
            // A weapon no longer carried is unequipped.
            if (h.weapon != null && !h.items.Contains(h.weapon)) h.weapon = null;
            h.PruneWorn();
            return h.CheckLevel();
        }
    }
}
