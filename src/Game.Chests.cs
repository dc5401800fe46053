/*
 * Draws a map overlay of the explored named places and walks the party to the one clicked. It also
 * runs the menu for a chest at a map cell, keeps the chronicle of story moments, and holds the
 * helpers that scale the 1280x720 GUI design to the screen. A chest moves 23-byte item records
 * between each member's pack in PartyMem and a stash keyed by map id and cell. Every read and
 * write of that stash here happens under a lock on chestStash. The stash is saved as hex strings
 * with parallel quantities and rebuilt from them. Chest actions queue a log line and a popup,
 * which ChestNoticeTick later drains. Chronicle moments are checked every two seconds during
 * exploration and stored in questStage under "j:" keys, numbered in the order they are first found
 * true.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Text;
using DragonWars.Vm;
using UnityEngine;

namespace DragonWars
{
    public partial class Game : MonoBehaviour
    {
        /// <summary>
        /// Layout of PartyMem: a member's record is MemberSize bytes, and its 12 pack slots start
        /// ItemOff bytes in, each ItemSize bytes. For example, member 2 slot 3 starts at 2*368 + 92
        /// + 3*23 = 897. Throughout this file a slot counts as empty when byte 11 of its record is
        /// 0.
        /// </summary>
        const int ItemOff = 92;
        const int ItemSize = 23;
        const int MemberSize = 368;
        /// <summary>
        /// Cell distances from chartFrom, indexed y * map.width + x. int.MaxValue marks a cell the
        /// party cannot reach. It is recomputed only when the party stands on a different cell.
        /// </summary>
        int[] chartDist;
        Vector2Int chartFrom;
        /// <summary>
        /// Unscaled time until which chartNote stays on screen; the note is not cleared afterwards,
        /// only no longer drawn.
        /// </summary>
        float chartNoteUntil;
        /// <summary>
        /// Earliest unscaled time at which ChronicleTick may run its checks again.
        /// </summary>
        float chronNext;
        Vector2 chronScroll;
        /// <summary>
        /// Created lazily in DrawChart before ChartCompass uses it for the "N" label, so the
        /// compass must not be drawn before that setup.
        /// </summary>
        GUIStyle inkStyle;
        /// <summary>
        /// Solid texture that is tinted through GUI.color for every filled box and bar drawn here.
        /// </summary>
        Texture2D white;

        // --- the chart ---------------------------------------------------

        void ChartMark(Vector2 c, int kind, bool reach)
        {
            // A plus sign made of a 10x3 and a 3x10 bar in ink, then a 6x6 square in the kind's
            // colour darkened to 85%. Unreachable places get faded ink and a grey square. kind is
            // clamped, so an out-of-range kind takes the first or last colour.
            GUI.color = reach ? ChartInk : new Color(0.2f, 0.11f, 0.05f, 0.4f);
            GUI.DrawTexture(new Rect(c.x - 5, c.y - 1, 10, 3), white);
            GUI.DrawTexture(new Rect(c.x - 1, c.y - 5, 3, 10), white);
            GUI.color = reach ? KindColor[Mathf.Clamp(kind, 0, KindColor.Length - 1)] * new Color(0.85f, 0.85f, 0.85f) : new Color(0.55f, 0.5f, 0.4f);
            GUI.DrawTexture(new Rect(c.x - 3, c.y - 3, 6, 6), white);
            // Resets the tint so that later GUI drawing is not coloured.
            GUI.color = Color.white;
        }

        /// <summary>
        /// Draws the compass texture on a 3.2r square when it loads. Otherwise it builds a rose
        /// from bars: a long cross, a shorter cross turned 45 degrees, a red square above the north
        /// arm, and an "N".
        /// </summary>
        void ChartCompass(Vector2 c, float r)
        {
            var tex = Resources.Load<Texture2D>("DragonWars/chart/compass");
            if (tex != null)
            {
                GUI.color = ChartInk;
                GUI.DrawTexture(new Rect(c.x - r * 1.6f, c.y - r * 1.6f, r * 3.2f, r * 3.2f), tex);
                GUI.color = Color.white;
                return;
            }
            GUI.color = ChartInk;
            GUI.DrawTexture(new Rect(c.x - 1, c.y - r, 3, r * 2), white);
            GUI.DrawTexture(new Rect(c.x - r, c.y - 1, r * 2, 3), white);
            // RotateAroundPivot changes GUI.matrix for everything drawn afterwards, so the matrix
            // is saved here and restored once the diagonal bars are done.
            var m = GUI.matrix;
            GUIUtility.RotateAroundPivot(45, c);
            GUI.DrawTexture(new Rect(c.x - 1, c.y - r * 0.6f, 2, r * 1.2f), white);
            GUI.DrawTexture(new Rect(c.x - r * 0.6f, c.y - 1, r * 1.2f, 2), white);
            GUI.matrix = m;
            GUI.color = new Color(0.7f, 0.15f, 0.1f);
            GUI.DrawTexture(new Rect(c.x - 4, c.y - r - 7, 8, 8), white);
            GUI.color = Color.white;
            GUI.Label(new Rect(c.x - 10, c.y - r - 26, 20, 18), "N", inkStyle);
        }

        /// The name a place would be known by and sought under: punctuation
        /// stripped, a leading "Enter", "Approach", "Leave" or "Go to" and a
        /// trailing " ahead" dropped, the first letter capitalised.
        static string ChartName(string l)
        {
            // Null or empty input gives "". For example, "Enter the Tavern ahead." loses the full
            // stop, then "Enter ", then " ahead", and becomes "The Tavern". The prefix test is
            // case-sensitive, but " ahead" matches in any case. It is only cut when it does not
            // stand at the very start.
            if (string.IsNullOrEmpty(l)) return "";
            l = l.Trim().TrimEnd(',', '.', ':', '?', '!');
            foreach (var p in new[] { "Enter ", "Approach ", "Leave ", "Go to " })
                if (l.StartsWith(p)) l = l.Substring(p.Length);
            int ahead = l.IndexOf(" ahead", StringComparison.OrdinalIgnoreCase);
            if (ahead > 0) l = l.Substring(0, ahead);
            l = l.Trim().TrimEnd(',', '.');
            return l.Length == 0 ? "" : char.ToUpperInvariant(l[0]) + l.Substring(1);
        }

        /// Can the party get from where it stands to this cell?
        bool reach0(Place p) => chartDist[p.y * map.width + p.x] != int.MaxValue;

        /// <summary>
        /// Does nothing unless the chart is open and available. It builds chartTex on first use,
        /// dims the whole 1280x720 design, draws the framed chart, marks each explored named place
        /// once, and handles a click on one.
        /// </summary>
        void DrawChart()
        {
            if (!chartOpen || !ChartAvailable) return;
            if (chartTex == null) BuildChart();

            GUI.color = new Color(0, 0, 0, 0.8f);
            GUI.DrawTexture(new Rect(0, 0, 1280, 720), white);
            GUI.color = Color.white;

            // Fits the map into 1100x540 while keeping square cells. For example, a 64x32 map
            // gives min(17.19, 16.875) = 16.875, so it is 1080 wide and starts at x = 100.
            float scale = Mathf.Min(1100f / map.width, 540f / map.height);
            var r = new Rect((1280 - map.width * scale) / 2, 70, map.width * scale, map.height * scale);
            if (inkStyle == null)
            {
                inkStyle = new GUIStyle(small) { fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
                inkStyle.normal.textColor = ChartInk;
            }
            // The label styles are rebuilt on each call; labelLit is a lighter variant, passed to
            // ChartLabel together with label.
            var label = new GUIStyle(small) { fontStyle = FontStyle.Bold };
            label.normal.textColor = ChartInk;
            var labelLit = new GUIStyle(label);
            labelLit.normal.textColor = new Color(0.93f, 0.86f, 0.68f);

            // A frame around the parchment: wood ring, brass inner edge.
            GUI.color = new Color(0.28f, 0.17f, 0.09f);
            // A 12-pixel dark border with a 6-pixel lighter inner border, both drawn behind the
            // chart texture.
            GUI.DrawTexture(new Rect(r.x - 12, r.y - 12, r.width + 24, r.height + 24), white);
            GUI.color = new Color(0.55f, 0.38f, 0.18f);
            GUI.DrawTexture(new Rect(r.x - 6, r.y - 6, r.width + 12, r.height + 12), white);
            GUI.color = Color.white;
            GUI.DrawTexture(r, chartTex);
            GUI.Label(new Rect(r.x, 20, r.width, 32), "The Chart of Dilmun - click a named place to set out for it; pale ones lie across the water   (T / Esc: close)", small);
            ChartCompass(new Vector2(r.xMax - 52, r.yMax - 62), 30);

            // Distances is rerun only when there are no distances yet or the party has moved off
            // chartFrom; its second output is discarded.
            if (chartDist == null || chartFrom.x != gx || chartFrom.y != gy)
            {
                Distances(gx, gy, -1, -1, out chartDist, out int[] _);
                chartFrom = new Vector2Int(gx, gy);
            }

            // Names already drawn. When several cells carry the same cleaned name, only the first
            // in places order gets a mark.
            var seen = new HashSet<string>();
            Place hover = null;
            bool hoverReach = false;
            foreach (var p in places)
            {
                // Skips unexplored cells, cells without a label, and labels that are just
                // "passage" in either capitalisation.
                if (!explored[p.x, p.y] || string.IsNullOrEmpty(p.label) || p.label == "passage" || p.label == "Passage") continue;
                string name = ChartName(p.label);
                if (name.Length == 0 || !seen.Add(name)) continue;
                var c = new Vector2(r.x + (p.x + 0.5f) * scale, r.y + (p.y + 0.5f) * scale);
                var mark = new Rect(c.x - 5, c.y - 5, 10, 10);
                var text = new Rect(c.x + 8, c.y - 11, 170, 22);
                // The hover area runs from 4 pixels left of the mark to the end of the 170-wide
                // text box, so the label is clickable as well as the mark.
                bool over = new Rect(mark.x - 4, text.y, text.xMax - mark.x + 4, text.height).Contains(Event.current.mousePosition);
                bool reach = reach0(p);
                ChartMark(c, p.kind, reach);
                // Unreachable labels are drawn at 45% opacity, or 70% under the mouse. Reachable
                // ones are drawn at full strength.
                GUI.color = reach ? Color.white : new Color(1, 1, 1, over ? 0.7f : 0.45f);
                ChartLabel(text, name, label, labelLit);
                if (over && reach)
                {
                    GUI.color = new Color(0.65f, 0.1f, 0.05f);
                    // The underline width is estimated at 7.2 pixels per character, capped at the
                    // text box width. A 10-letter name gets 72 pixels.
                    GUI.DrawTexture(new Rect(text.x + 2, text.y + 19, Mathf.Min(text.width, name.Length * 7.2f), 2), white);
                }
                GUI.color = Color.white;
                // If hover areas overlap, the last place in the loop wins.
                if (over) { hover = p; hoverReach = reach; }
            }

            // The party marker is drawn after the places so it sits on top of them.
            var you = new Vector2(r.x + (gx + 0.5f) * scale, r.y + (gy + 0.5f) * scale);
            GUI.color = ChartInk;
            GUI.DrawTexture(new Rect(you.x - 8, you.y - 8, 16, 16), white);
            GUI.color = new Color(0.8f, 0.15f, 0.08f);
            GUI.DrawTexture(new Rect(you.x - 6, you.y - 6, 12, 12), white);
            GUI.color = Color.white;
            ChartLabel(new Rect(you.x + 10, you.y - 11, 120, 22), "Your party", label, labelLit);

            // Only a left-button press over a place acts. A reachable place closes the chart and
            // starts the walk. An unreachable one shows a note for 3.5 seconds and plays a sound
            // instead.
            if (hover != null && Event.current.type == EventType.MouseDown && Event.current.button == 0)
            {
                if (hoverReach)
                {
                    chartOpen = false;
                    WalkTo(hover, false);
                }
                else
                {
                    chartNote = "You cannot get to " + ChartName(hover.label) + " from here - it lies across the water.";
                    chartNoteUntil = Time.unscaledTime + 3.5f;
                    Sfx.Play("whoosh", 0.3f, 0.6f);
                }
                // Consumes the click so other GUI code in this frame does not also handle it.
                Event.current.Use();
            }

            if (chartNote.Length > 0 && Time.unscaledTime < chartNoteUntil)
            {
                var box = new Rect(r.x + 40, r.yMax - 52, r.width - 80, 34);
                GUI.color = new Color(0.16f, 0.09f, 0.05f, 0.92f);
                GUI.DrawTexture(box, white);
                GUI.color = Color.white;
                var note = new GUIStyle(small) { alignment = TextAnchor.MiddleCenter };
                note.normal.textColor = new Color(1f, 0.9f, 0.6f);
                GUI.Label(box, chartNote, note);
            }
        }

        // --- the chest ---------------------------------------------------

        void ChestNotice(string log, string popup)
        {
            // Queues the log line and the popup together; ChestNoticeTick shows them later.
            chestNotices.Enqueue(new[] { log, popup });
        }

        void ChestNoticeTick()
        {
            // Drains every queued notice in one call. Each one logs its text, adds a still popup
            // near the top centre, and plays the "found" sound.
            while (chestNotices.TryDequeue(out var n))
            {
                Say(n[0]);
                floaters.Add(new Floater { text = n[1], pos = new Vector2(640, 64), color = new Color(1f, 0.9f, 0.5f), still = true, age = -1.2f });
                Sfx.Play("found", 0.6f, 1f);
            }
        }

        /// <summary>
        /// Lower-case hex, two digits per byte. For example, {0x0A, 0xFF} becomes "0aff". Unhex
        /// reverses this; with an odd length it ignores the last character, and a non-hex pair
        /// makes Convert.ToByte throw.
        /// </summary>
        static string Hex(byte[] b)
        {
            var sb = new StringBuilder(b.Length * 2);
            foreach (byte x in b) sb.Append(x.ToString("x2"));
            return sb.ToString();
        }

        static byte[] Unhex(string s)
        {
            var b = new byte[s.Length / 2];
            for (int i = 0; i < b.Length; i++) b[i] = Convert.ToByte(s.Substring(i * 2, 2), 16);
            return b;
        }

        /// <summary>
        /// Snapshots the stash under its lock. Empty chests are left out, and each item becomes a
        /// hex record plus a matching entry in the qty array.
        /// </summary>
        SaveChest[] ChestsToSave()
        {
            var saved = new List<SaveChest>();
            lock (chestStash)
            {
                foreach (var kv in chestStash)
                {
                    if (kv.Value.Count == 0) continue;
                    var chest = new SaveChest { key = kv.Key, recs = new string[kv.Value.Count], qty = new int[kv.Value.Count] };
                    for (int i = 0; i < kv.Value.Count; i++)
                    {
                        chest.recs[i] = Hex(kv.Value[i].rec);
                        chest.qty[i] = kv.Value[i].qty;
                    }
                    saved.Add(chest);
                }
            }
            return saved.ToArray();
        }

        /// <summary>
        /// Always clears the stash first, so null input leaves it empty. Entries with a null key or
        /// arrays are skipped, and the two arrays are paired only up to the shorter one. A record
        /// is dropped if it fails to decode, is not 23 bytes, or has a quantity below 1. A chest
        /// with nothing left is not added, and a repeated key replaces the earlier chest.
        /// </summary>
        void ChestsFromSave(SaveChest[] chests)
        {
            lock (chestStash)
            {
                chestStash.Clear();
                if (chests == null) return;
                foreach (var chest in chests)
                {
                    if (chest == null || chest.key == null || chest.recs == null || chest.qty == null) continue;
                    var list = new List<StashItem>();
                    for (int i = 0; i < chest.recs.Length && i < chest.qty.Length; i++)
                    {
                        try
                        {
                            byte[] rec = Unhex(chest.recs[i]);
                            if (rec.Length == ItemSize && chest.qty[i] > 0) list.Add(new StashItem { rec = rec, qty = chest.qty[i] });
                        }
                        catch (Exception) { }
                    }
                    if (list.Count > 0) chestStash[chest.key] = list;
                }
            }
        }

        /// <summary>
        /// Matches by name against the weapon and worn slots 0 to 3; a null hero wears nothing.
        /// </summary>
        static bool WearsName(Hero h, string name)
        {
            if (h == null) return false;
            if (h.weapon != null && h.weapon.name == name) return true;
            for (int s = 0; s < 4; s++)
            {
                Item worn = h.WornIn(s);
                if (worn != null && worn.name == name) return true;
            }
            return false;
        }

        /// The pack slots of member i that may go into a chest: everything
        /// carried except the first of each name the member has equipped.
        List<int> StowableSlots(DwVm v, int i, out int carried)
        {
            // For example, with two "Sword" records and a sword equipped, the first Sword slot is
            // held back and the second can go in. The test is by name, not by slot. carried counts
            // every occupied slot. A member index beyond party has no hero, so all of that
            // member's items can go in.
            var slots = new List<int>();
            byte[] mem = v.PartyMem;
            int at0 = i * MemberSize;
            carried = 0;
            var first = new Dictionary<string, int>();
            Hero h = i < party.Length ? party[i] : null;
            for (int s = 0; s < 12; s++)
            {
                int at = at0 + ItemOff + s * ItemSize;
                if (mem[at + 11] == 0) continue;
                carried++;
                string name = RecordName(mem, at);
                bool isFirst = !first.ContainsKey(name);
                if (isFirst) first[name] = s;
                if (!(WearsName(h, name) && isFirst)) slots.Add(s);
            }
            return slots;
        }

        /// <summary>
        /// Shows text with a menu that accepts only the given keys and repeats until one is
        /// pressed. The code maps 155 to Escape and 141 to Enter. Any other result has its top bit
        /// masked off and is upper-cased before it is checked against keys.
        /// </summary>
        char ChestAsk(ScriptHost host, string text, string keys)
        {
            var spec = new DwMenuSpec { Flags = 32768 };
            foreach (char k in keys)
                spec.Entries.Add(new DwMenuEntry { Kind = DwMenuKind.Key, Lo = k, Hi = k });
            while (true)
            {
                host.ClearText();
                host.Print(text);
                int got = host.Menu(spec);
                if (got == 155) return '\u001B';
                if (got == 141) return '\r';
                char c = char.ToUpperInvariant((char)(got & 127));
                if (keys.IndexOf(c) >= 0) return c;
            }
        }

        /// <summary>
        /// Asks who puts something in, then which item, then moves that record from the pack into
        /// this chest's list. Escape or Enter at either question returns "" and changes nothing.
        /// The member count comes from register 31, clamped to 1..7.
        /// </summary>
        string ChestPut(ScriptHost host, DwVm v, string key)
        {
            byte[] mem = v.PartyMem;
            int members = Mathf.Clamp((int)v.R[31], 1, 7);
            var ask = new StringBuilder("Who puts something in?\n\n");
            string who = "";
            for (int i = 0; i < members; i++)
            {
                var slots = StowableSlots(v, i, out _);
                if (slots.Count == 0) continue;
                // Members are keyed '1' onward by their index, so a member with nothing to stow
                // leaves a gap in the numbers. With a single candidate the question is skipped.
                char k = (char)('1' + i);
                who += k;
                ask.Append(k).Append(") ").Append(MemberName(mem, i * MemberSize)).Append("   (").Append(slots.Count).Append(" can go in)\n");
            }
            if (who.Length == 0) return "Nobody is carrying anything that can go in.";
            char pick = who.Length == 1 ? who[0] : ChestAsk(host, ask.ToString(), who);
            if (pick == '\u001B' || pick == '\r') return "";
            int m = pick - '1';

            var stowable = StowableSlots(v, m, out _);
            var what = new StringBuilder(MemberName(mem, m * MemberSize) + " puts in what?\n\n");
            string items = "";
            for (int s = 0; s < 12; s++)
            {
                int at = m * MemberSize + ItemOff + s * ItemSize;
                if (mem[at + 11] == 0) continue;
                string name = RecordName(mem, at);
                if (stowable.Contains(s))
                {
                    // Item keys are 'A' plus the slot number, so letters follow slots and may
                    // skip. Equipped items are listed but cannot be picked.
                    char k = (char)('A' + s);
                    items += k;
                    what.Append(k).Append(") ").Append(name).Append('\n');
                }
                else what.Append("   - ").Append(name).Append("  (equipped)\n");
            }
            char item = ChestAsk(host, what.ToString(), items);
            if (item == '\u001B' || item == '\r') return "";
            int slot = item - 'A';

            int pack = m * MemberSize + ItemOff;
            var rec = new byte[ItemSize];
            Array.Copy(mem, pack + slot * ItemSize, rec, 0, ItemSize);
            // Closes the gap by moving every later slot up one and zeroing slot 11, which keeps
            // occupied slots at the front. Taking slot 3, for example, moves slots 4 to 11 into 3
            // to 10.
            for (int s = slot; s < 11; s++) Array.Copy(mem, pack + (s + 1) * ItemSize, mem, pack + s * ItemSize, ItemSize);
            Array.Clear(mem, pack + 11 * ItemSize, ItemSize);

            lock (chestStash)
            {
                // Creates the chest's list on first use. A record that is byte-for-byte the same
                // as one already stored adds to its quantity instead of adding a new entry.
                var list = chestStash.TryGetValue(key, out var have) ? have : (chestStash[key] = new List<StashItem>());
                var same = list.Find(it => Hex(it.rec) == Hex(rec));
                if (same != null) same.qty++;
                else list.Add(new StashItem { rec = rec, qty = 1 });
            }
            string said = MemberName(mem, m * MemberSize) + " puts the " + RecordName(rec, 0) + " in the chest.";
            ChestNotice(said, "Put in the chest: " + RecordName(rec, 0));
            return said;
        }

        /// <summary>
        /// Asks which stored item to take and who takes it, then moves one unit into that member's
        /// first empty slot. Escape or Enter returns "" with nothing moved. Only the first 26
        /// entries are offered, keyed A to Z.
        /// </summary>
        string ChestTake(ScriptHost host, DwVm v, string key)
        {
            byte[] mem = v.PartyMem;
            int members = Mathf.Clamp((int)v.R[31], 1, 7);
            List<StashItem> list;
            lock (chestStash)
            {
                if (!chestStash.TryGetValue(key, out list)) return "";
            }

            var ask = new StringBuilder("Take which one back?\n\n");
            string keys = "";
            lock (chestStash)
            {
                for (int i = 0; i < list.Count && i < 26; i++)
                {
                    char k = (char)('A' + i);
                    keys += k;
                    ask.Append(k).Append(") ").Append(RecordName(list[i].rec, 0));
                    if (list[i].qty > 1) ask.Append("   x").Append(list[i].qty);
                    ask.Append('\n');
                }
            }
            if (keys.Length == 0) return "";
            char pick = ChestAsk(host, ask.ToString(), keys);
            if (pick == '\u001B' || pick == '\r') return "";
            int which = pick - 'A';

            var who = new StringBuilder("Who takes it?\n\n");
            string whoKeys = "";
            for (int m = 0; m < members; m++)
            {
                // Counts empty slots. Members with none are listed as full but get no key.
                int free = 0;
                for (int s = 0; s < 12; s++)
                    if (mem[m * MemberSize + ItemOff + s * ItemSize + 11] == 0) free++;
                char k = (char)('1' + m);
                if (free > 0)
                {
                    whoKeys += k;
                    who.Append(k).Append(") ").Append(MemberName(mem, m * MemberSize)).Append("   (").Append(free).Append(" free)\n");
                }
                else who.Append("   - ").Append(MemberName(mem, m * MemberSize)).Append("  (pack is full)\n");
            }
            if (whoKeys.Length == 0) return "Everyone is carrying too much.";
            char taker = whoKeys.Length == 1 ? whoKeys[0] : ChestAsk(host, who.ToString(), whoKeys);
            if (taker == '\u001B' || taker == '\r') return "";
            int t = taker - '1';

            byte[] rec;
            lock (chestStash)
            {
                // The chosen index is checked again against the list under the lock before it is
                // used.
                if (which >= list.Count) return "";
                // The copy keeps the pack record apart from the stash's array, which stays in the
                // list while its quantity is above zero.
                rec = (byte[])list[which].rec.Clone();
                // Removes the entry once its last unit is taken. An emptied list stays in the
                // stash, but ChestsToSave leaves it out.
                if (--list[which].qty <= 0) list.RemoveAt(which);
            }
            for (int s = 0; s < 12; s++)
            {
                int at = t * MemberSize + ItemOff + s * ItemSize;
                if (mem[at + 11] == 0)
                {
                    Array.Copy(rec, 0, mem, at, ItemSize);
                    break;
                }
            }
            string said = MemberName(mem, t * MemberSize) + " takes the " + RecordName(rec, 0) + " from the chest.";
            ChestNotice(said, "Taken from the chest: " + RecordName(rec, 0));
            return said;
        }

        /// True when the chest event's own item lists are all empty.
        public static bool ChestListEmpty(DwVm v, DwData data, int resource, int ev)
        {
            // Returns false when the resource has no code, the slot offset of ev + 1 falls outside
            // it, or no list header turns up. The scan covers at most 400 bytes from that offset.
            // It answers true only if every header found is followed by a list whose first byte is
            // 255.
            byte[] code = v.Mem(resource);
            if (code == null) return false;
            int start = v.SlotOffset(resource, ev + 1);
            if (start < 0 || start >= code.Length) return false;
            bool found = false, empty = true;
            for (int i = start; i + 8 < code.Length && i < start + 400; i++)
            {
                // Looks for a header of 88, 11, op, 0 with op 12 or 15. The list starts 8
                // bytes later, after a decoded text when op is 12. A first byte of 255 counts as
                // an empty list. The i + 8 bound keeps the header reads inside the code.
                if (code[i] != 88 || code[i + 1] != 11 || code[i + 3] != 0) continue;
                int op = code[i + 2];
                if (op != 12 && op != 15) continue;
                // The list starts 8 bytes past the header start. For example, a header at 100 with
                // op 15 puts the list byte at 108.
                int at = i + 4 + 4;
                if (op == 12)
                {
                    data.DecodeText(code, at, out int len);
                    at += len;
                }
                if (at < code.Length)
                {
                    found = true;
                    if (code[at] != 255) empty = false;
                }
            }
            return found && empty;
        }

        /// <summary>
        /// Each map cell has its own stash, keyed "mapid:x:y". Plain is on while the chest menu
        /// runs and is turned off before the cell's own event is handed over. If the event's item
        /// lists are already empty, the chest is treated as spent and chestToStore is set.
        /// </summary>
        internal void ChestSession(int x, int y, bool spent, int ev)
        {
            ScriptHost host = sh;
            DwVm v = vm;
            string key = map.id + ":" + x + ":" + y;
            string said = "";
            host.Plain = true;
            if (!spent && ChestListEmpty(v, dwData, map.id, ev))
            {
                spent = true;
                chestToStore = true;
            }
            while (true)
            {
                // Stored count and the put option are worked out again on each pass, so the menu
                // reflects the last put or take.
                int stored = 0;
                lock (chestStash)
                {
                    if (chestStash.TryGetValue(key, out var list))
                        foreach (var it in list) stored += it.qty;
                }
                bool canPut = false;
                int members = Mathf.Clamp((int)v.R[31], 1, 7);
                for (int i = 0; i < members && !canPut; i++) canPut = StowableSlots(v, i, out _).Count > 0;

                // On the first pass with nothing to put or take, a spent chest just says it is
                // empty and a fresh one runs the cell's event at once. A pass after a put or take
                // returned "" also lands here.
                if (!canPut && stored == 0 && said.Length == 0)
                {
                    host.ClearText();
                    if (spent)
                    {
                        host.Print("An empty chest.\n");
                        return;
                    }
                    host.Plain = false;
                    v.StepOnCell();
                    return;
                }

                var menu = new StringBuilder();
                if (said.Length > 0) menu.Append(said).Append("\n\n");
                menu.Append(stored > 0 ? "A chest with things stored in it:" : spent ? "An empty chest:" : "A chest:").Append("\n\n");
                string keys = "";
                if (!spent) { menu.Append("A) Open it\n"); keys += "A"; }
                if (canPut) { menu.Append("B) Put an item in\n"); keys += "B"; }
                if (stored > 0) { menu.Append("C) Take one back (").Append(stored).Append(" stored)\n"); keys += "C"; }
                menu.Append("D) Leave it\n");
                keys += "D";

                char pick = ChestAsk(host, menu.ToString(), keys);
                // Enter takes the default: open a fresh chest, or leave a spent one.
                if (pick == '\r') pick = spent ? 'D' : 'A';
                if (pick == 'A')
                {
                    host.ClearText();
                    host.Plain = false;
                    lock (host.Text) host.Seen.Length = 0;
                    v.StepOnCell();
                    return;
                }
                if (pick == 'D' || pick == '\u001B')
                {
                    host.ClearText();
                    return;
                }
                // ChestAsk only returns the offered keys, Enter or Escape, so any pick left at
                // this point is B or C. The result is shown above the next menu.
                said = pick == 'B' ? ChestPut(host, v, key) : ChestTake(host, v, key);
            }
        }

        // --- the chronicle -----------------------------------------------

        static Chron C(string id, string text, Func<Game, bool> when) => new Chron { id = id, text = text, when = when };
        /// <summary>
        /// True if any party member has exactly this name.
        /// </summary>
        bool Joined(string name)
        {
            foreach (var h in party) if (h.name == name) return true;
            return false;
        }
        bool Stage(string id, int atLeast) => QuestStage(id) >= atLeast;
        bool QueenBeatenOrGem() => PartyHolds("Dragon Gem") || QueenBeaten;
        bool AnyDead()
        {
            // Summoned members are not counted as dead.
            foreach (var h in party) if (!h.Alive && !h.summoned) return true;
            return false;
        }

        /// Pick up any chronicle moment that has become true, numbered in the
        /// order the game notices them.
        void ChronicleTick()
        {
            // Runs at most once every two seconds of unscaled time, only while exploring with a VM
            // and a map. Numbering carries on from the count of "j:" entries already recorded. For
            // example, with 3 recorded, two new moments get 4 and 5, in Chronicle order. A check
            // that throws counts as not yet true and is tried again next time.
            if (Time.unscaledTime < chronNext || vm == null || map == null || state != State.Explore) return;
            chronNext = Time.unscaledTime + 2f;
            int n = 0;
            foreach (var kv in questStage) if (kv.Key.StartsWith("j:")) n++;   // already in it, in order
            foreach (var ch in Chronicle)
            {
                if (QuestStage("j:" + ch.id) != 0) continue;
                bool done;
                try { done = ch.when(this); } catch (Exception) { done = false; }
                if (done) questStage["j:" + ch.id] = ++n;
            }
        }

        // --- pages ----------------------------------------------------------

        void DrawChroniclePage(Rect r)
        {
            // Gathers every moment with a stored number and sorts them by it. They are shown as 1,
            // 2, 3 and so on by position, not by the stored number. The heights are measured first
            // so the scroll area fits all the entries.
            var body = new GUIStyle(small) { wordWrap = true, fontSize = 15 };
            var dim = new GUIStyle(small) { fontSize = 13 };
            var done = new List<KeyValuePair<int, Chron>>();
            foreach (var ch in Chronicle) { int s = QuestStage("j:" + ch.id); if (s > 0) done.Add(new KeyValuePair<int, Chron>(s, ch)); }
            done.Sort((a, b) => a.Key.CompareTo(b.Key));
            GUI.Label(new Rect(r.x + 24, r.y + 52, r.width - 48, 22), done.Count > 0 ? "The story so far: " + done.Count + " moments" : "Nothing yet worth writing down.", dim);
            var view = new Rect(r.x + 16, r.y + 80, r.width - 32, r.height - 100);
            float total = 8;
            foreach (var e in done) total += body.CalcHeight(new GUIContent(e.Value.text), view.width - 90) + 12;
            chronScroll = GUI.BeginScrollView(view, chronScroll, new Rect(0, 0, view.width - 20, Mathf.Max(total, view.height)));
            float top = 6;
            for (int i = 0; i < done.Count; i++)
            {
                float h = body.CalcHeight(new GUIContent(done[i].Value.text), view.width - 90);
                GUI.color = new Color(0.95f, 0.8f, 0.45f);
                GUI.Label(new Rect(6, top, 50, 22), (i + 1) + ".", small);
                GUI.color = Color.white;
                GUI.Label(new Rect(56, top, view.width - 90, h), done[i].Value.text, body);
                top += h + 12;
            }
            GUI.EndScrollView();
            // The mouse wheel scrolls 24 pixels per unit of delta, but only while the pointer is
            // over the list.
            if (Event.current.type == EventType.ScrollWheel && view.Contains(Event.current.mousePosition)) { chronScroll.y += Event.current.delta.y * 24; Event.current.Use(); }
        }

        // --------------------------------------------------------------------

        Hero Acting => party[order[actor]];
        /// <summary>
        /// True only in combat while not busy, with actor inside order and pointing at member i.
        /// </summary>
        bool IsActing(int i) => state == State.Combat && !busy && actor >= 0 && actor < order.Length && order[actor] == i;

        /// The GUI is laid out on a 1280x720 design and scaled as one uniform
        /// block by the screen height, centred horizontally, so nothing
        /// stretches.
        float GuiScale => Screen.height / 720f;
        /// <summary>
        /// Leftover width is split evenly on both sides. At 2560x1080 the scale is 1.5, the design
        /// is 1920 wide, and the offset is 320; at 1920x1080 the offset is 0.
        /// </summary>
        float GuiOffsetX => (Screen.width - 1280f * GuiScale) * 0.5f;

        /// <summary>
        /// Unity screen coordinates start at the bottom left and GUI coordinates at the top left,
        /// so y is flipped. ScreenToGui is the inverse and ignores z.
        /// </summary>
        Vector2 GuiToScreen(Vector2 g)
            => new Vector2(GuiOffsetX + g.x * GuiScale, Screen.height - g.y * GuiScale);

        Vector2 ScreenToGui(Vector3 s)
            => new Vector2((s.x - GuiOffsetX) / GuiScale, (Screen.height - s.y) / GuiScale);

        /// <summary>
        /// Cards 0 to 3 sit in a bottom row, 222 pixels apart. Later cards stack in a right-hand
        /// column from y 232, 68 apart, so card 5 is at (1004, 300).
        /// </summary>
        static Rect CardRect(int i) => i < 4
            ? new Rect(10 + i * 222, 598, 214, 112)
            : new Rect(1004, 232 + (i - 4) * 68, 262, 62);
    }
}
