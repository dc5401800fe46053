/*
 * Draws the dialogue window for the text in `sh` and handles its input: a face is chosen from
 * keywords in the text seen so far, then the text is laid out with wheel scrolling. Menu lines
 * become clickable options, and shop lines get prices and item stats. Yes/no buttons, a typed-line
 * field and a manual-paragraph overlay are drawn for the other pending kinds. `PlayCheer` only
 * sets a flag that `CheerTick` later consumes to start a fading crowd sound. `NoteCellChange`
 * queues map edits under a lock, and `ApplyCellChanges` applies them in one batch and rebuilds the
 * dungeon at most once.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using DragonWars.Vm;

namespace DragonWars
{
    public partial class Game : MonoBehaviour
    {
        /// <summary>
        /// Set by PlayCheer and cleared by CheerTick, so several requests before the next tick
        /// still give a single cheer.
        /// </summary>
        bool cheerPending;
        /// <summary>
        /// Pixel offset of the script text, re-clamped every frame to 0..(total - visible height)
        /// and reset to 0 whenever the text fits.
        /// </summary>
        float scriptScroll;

        /// <summary>
        /// Returns null when sh.Plain is set, at the end-of-game text, at loot or item prompts, or
        /// when no keyword matches. Otherwise the first matching keyword group sets role, name,
        /// colour, form and scale. The Speaker is cached in `speakers`, keyed "role:actor" when a
        /// recognised person stands in the current place, else by role alone.
        /// </summary>
        Speaker WhoIsSpeaking()
        {
            if (sh.Plain) return null;
            string saw = sh.SeenSoFar().ToLowerInvariant();
            if (saw.Contains("great cry of joy goes up")) return null;          // the end of the game
            // Any "which item..." in the text returns null here, so the smith branch below matches
            // "which item" only when no occurrence is followed by three dots.
            if (saw.Contains("who will get loot") || saw.Contains("which item...")) return null;

            string role = null;
            Color col = Color.white; int form = 1; float scale = 1f;
            string name = null;
            // The groups are tested in order and the first hit wins; text holding both "guard" and
            // "trader" gets the guard, and "scroll" alone is enough for the wizard.
            if (saw.Contains("black market"))          { role = "fence"; name = "Black Marketeer"; col = new Color(0.3f, 0.3f, 0.36f); form = 3; scale = 0.95f; }
            else if (saw.Contains("barkeep") || saw.Contains("bartender") || saw.Contains("bar life"))
                                                      { role = "barkeep"; name = "Barkeep"; col = new Color(0.78f, 0.5f, 0.3f); scale = 1.05f; }
            else if (saw.Contains("wizard") || saw.Contains("scroll") || saw.Contains("mage "))
                                                      { role = "wizard"; name = "Wizard"; col = new Color(0.55f, 0.35f, 0.88f); form = 3; }
            else if (saw.Contains("healer") || saw.Contains("tend your wounds") || saw.Contains("good health"))
                                                      { role = "healer"; name = "Healer"; col = new Color(0.92f, 0.92f, 0.96f); form = 3; }
            else if (saw.Contains("arena") || saw.Contains("guard"))
                                                      { role = "guard"; name = "Guard"; col = new Color(0.5f, 0.56f, 0.72f); scale = 1.1f; }
            // Before the trader: the armourer is asked about his combat store, and
            // that question must get the armourer's face, not his neighbour's.
            else if (saw.Contains("hand axe") || saw.Contains("broadsword") || saw.Contains("armor") || saw.Contains("which item"))
                                                      { role = "smith"; name = "Merchant"; col = new Color(0.72f, 0.32f, 0.26f); scale = 1.1f; }
            else if (saw.Contains("slave market") || saw.Contains("trader") || saw.Contains("merchant"))
                                                      { role = "trader"; name = "Trader"; col = new Color(0.62f, 0.55f, 0.32f); }
            // Text with no keyword from any group gets no face, and the window then uses its wider
            // text column.
            if (role == null) return null;

            Speaker sp;

            // A person standing in the current place gets a face of their own,
            // remembered per role and person.
            string actor = null;
            // Only the first Folk component found under the place's root is used, and inactive
            // children count because of the true argument.
            if (scriptPlace != null && scriptPlace.root != null)
            {
                var act = scriptPlace.root.GetComponentInChildren<Scenery.Folk>(true);
                if (act != null)
                {
                    // The object name is split on spaces and its third part must carry one of the
                    // prefixes; "A B NPC_1" gives actor "NPC_1", while a two-part name gives none.
                    string[] p0 = act.gameObject.name.Split(' ');
                    if (p0.Length >= 3 && (p0[2].StartsWith("NPC_") || p0[2].StartsWith("SK_NPC")
                            || p0[2].StartsWith("WK_") || p0[2].StartsWith("BRB_")))
                        actor = p0[2];
                }
            }

            if (actor != null)
            {
                // The colon keeps these keys apart from the plain-role keys below, and the same
                // person under two roles gets two separate faces.
                string key = role + ":" + actor;
                if (!speakers.TryGetValue(key, out sp))
                {
                    // The procedural portrait is made first and is kept if Scenery.Portrait
                    // returns null or throws; an exception is only logged.
                    sp = new Speaker { name = name, look = Look(name, col, form, scale) };
                    sp.art = ProceduralArt.MonsterPortrait(sp.look);
                    try { var p = Scenery.Portrait(Scenery.Role.Merchant, "", 0, actor); if (p != null) sp.art = p; }
                    catch (Exception e) { Debug.LogWarning("[Portrait] " + e.Message); }
                    speakers[key] = sp;
                }
                return sp;
            }
            // The per-role face is built once and reused for every later match of that role when
            // no person is found in the place.
            if (speakers.TryGetValue(role, out sp)) return sp;
            {
                var look = Look(name, col, form, scale);
                sp = new Speaker { name = name, look = look, art = ProceduralArt.MonsterPortrait(look) };
                // The figure above is the fallback, and it is replaced, not kept on top.
                // Keyed by the kind, not the room's name.
                try { int kind = role == "guard" ? 2 : (role == "wizard" || role == "healer") ? 3 : role == "fence" ? 4 : 1;
                    var act2 = role == "healer" ? "healer" : role == "barkeep" ? "barkeep" : role == "wizard" ? "wizard" : "";
                    var p = Scenery.Portrait((Scenery.Role)kind, act2, role == "smith" ? 2 : role == "trader" ? 5 : 3);
                    if (p != null) sp.art = p; }
                catch (Exception e) { Debug.LogWarning("[Portrait] " + e.Message); }
                // Stores the new speaker under its role and returns it in the same step.
                return speakers[role] = sp;
            }
        }

        /// <summary>
        /// Only raises the flag; the AudioSource and coroutine are created when CheerTick next
        /// runs.
        /// </summary>
        internal void PlayCheer() { cheerPending = true; }

        // A crowd cheer, faded out over at most five seconds.
        void CheerTick()
        {
            // The flag is cleared before the load, so a missing clip or muted sound drops the
            // request rather than retrying it.
            if (!cheerPending) return;
            cheerPending = false;
            var clip = Resources.Load<AudioClip>("DragonWars/finale/CROWD_Cheer_On_01_mono_loop");
            if (clip == null || Sfx.Muted) return;
            var go = new GameObject("Cheer"); var src = go.AddComponent<AudioSource>();
            // Non-spatial 2D sound at 0.8 of the effect volume times the master volume, clamped to
            // 0..1.
            src.clip = clip; src.spatialBlend = 0f; src.volume = Mathf.Clamp01(0.8f * Sfx.Volume * Sfx.Master);
            src.Play(); StartCoroutine(FadeCheer(src, Mathf.Min(clip.length, 5f)));
        }
        /// <summary>
        /// Holds the starting volume until the last second, then ramps down linearly; with secs 5,
        /// at t = 4.5 the volume is half. Unscaled time keeps the fade going when timeScale is 0. A
        /// clip shorter than one second fades from its first frame.
        /// </summary>
        System.Collections.IEnumerator FadeCheer(AudioSource s, float secs)
        {
            float v = s.volume, t = 0f;
            while (s != null && t < secs) { t += Time.unscaledDeltaTime; if (t > secs - 1f) s.volume = v * Mathf.Clamp01(secs - t); yield return null; }
            // The GameObject is destroyed after secs, which ends playback even if the clip would
            // go on.
            if (s != null) Destroy(s.gameObject);
        }

        /// <summary>
        /// Reference comparison against the weapon and worn slots 0 to 3, so an equal but separate
        /// Item does not count.
        /// </summary>
        static bool IsEquipped(Hero h, Item it)
        {
            if (it == null) return false;
            if (h.Weapon == it) return true;
            for (int s = 0; s < 4; s++) if (h.WornIn(s) == it) return true;
            return false;
        }
        /// <summary>
        /// Gold from the first group of GoldLine in the shop text, or the party's `gold` field when
        /// the text shows none.
        /// </summary>
        int ShopGold(string text)
        {
            var gA = GoldLine.Match(text);
            return gA.Success ? int.Parse(gA.Groups[1].Value) : gold;
        }

        // What a ware is, taken from the game's own item record, with the difference
        // from what the wearer carries now.
        void ShopStats(string ware, string text, out string stats, out Color col)
        {
            // Defaults are an empty string and neutral grey, which the caller leaves undrawn or
            // uncoloured when no item record is found.
            stats = ""; col = new Color(0.78f, 0.8f, 0.85f);
            if (ware.StartsWith("Dragon Stone", StringComparison.OrdinalIgnoreCase))
                { stats = "restores a character's Power"; return; }
            byte[] rec;
            if (!itemTemplates.TryGetValue(ware, out rec))
            {
                // A second, looser lookup ignores spaces and case, so "Hand Axe" also finds a
                // record keyed "handaxe"; the first such key wins.
                string k = ware.Replace(" ", "").ToLowerInvariant();
                foreach (var kv in itemTemplates) if (kv.Key.Replace(" ", "").ToLowerInvariant() == k) { rec = kv.Value; break; }
                if (rec == null) return;
            }
            var it = ItemFromRecord(rec, 0);
            if (it == null) return;
            // The comparison is appended after three spaces, and DrawScript cuts at the first
            // three spaces to drop it when the item is already equipped.
            stats = it.Blurb;
            // With someone named in the text, show what changes for them.
            var wm = WhoHas.Match(text);
            Hero who = null;
            // The first party member whose trimmed, non-empty name occurs in the WhoHas group is
            // chosen; a short name contained in a longer one can match first.
            if (wm.Success) for (int p = 0; p < party.Length; p++)
                    if (party[p].name.Trim().Length > 0 && wm.Groups[1].Value.IndexOf(party[p].name.Trim(), StringComparison.OrdinalIgnoreCase) >= 0) { who = party[p]; break; }
            if (who == null) return;
            // Compares average damage: a ware doing 2–8 (avg 5) against a current 1–4 (avg 2.5)
            // gives "+2.5 vs" and green. A difference within ±0.05 stays grey, and too little
            // strength forces red with "(too heavy)".
            if (it.isWeapon) { float d = (it.dmin + it.dmax) * 0.5f - (who.Weapon.dmin + who.Weapon.dmax) * 0.5f;
                stats += "   " + (d >= 0 ? "+" : "") + d.ToString("0.#") + " vs " + who.Weapon.Title;
                col = d > 0.05f ? new Color(0.55f, 0.9f, 0.55f) : d < -0.05f ? new Color(0.95f, 0.6f, 0.5f) : col;
                if (who.str < it.strReq) { stats += "  (too heavy)"; col = new Color(0.95f, 0.6f, 0.5f); } }
            else if (it.isArmor) { var wn = who.WornIn(it.ArmorSlot); int dd = it.ac - (wn != null ? wn.ac : 0);
                stats += "   " + (dd >= 0 ? "+" : "") + dd + " vs " + (wn != null ? wn.Title : "no " + Item.SlotNames[it.ArmorSlot]);
                col = dd > 0 ? new Color(0.55f, 0.9f, 0.55f) : dd < 0 ? new Color(0.95f, 0.6f, 0.5f) : col; } 
        }

        /// <summary>
        /// Early returns from the gem and Nergal checks skip all drawing. paraLinks is emptied each
        /// frame and refilled only with the paragraph references drawn in this frame.
        /// </summary>
        void DrawScript()
        {
            GemWatch();
            if (GemCaption()) return;
            if (hallOn && hallKind == 4 && NergalScriptGate()) return;
            ScriptKeys();
            paraLinks.Clear();

            // Any "Gold (n)" with seven or more digits is reduced to plain "Gold" before measuring
            // or matching lines.
            string text = System.Text.RegularExpressions.Regex.Replace(sh.Snapshot(), @"Gold [(][0-9]{7,}[)]", "Gold");
            // Outside the hall the Irkalla speaker takes precedence over keyword matching; in the
            // hall the speaker comes from the current text.
            Speaker who = !hallOn ? (IrkallaSpeaking() ?? WhoIsSpeaking()) : HallSpeaker(text);
            // A compact yes/no box is used only for short single-line questions with no speaker
            // and no title.
            bool choice = who == null && sh.Pending == 2 && sh.Title.Length == 0 && text.Trim().Length < 120
                          && text.Trim().IndexOf('\n') < 0;
            // Both speaker branches give 1060, so only the choice box is narrower.
            float w = choice ? 700f : (who != null ? 1060f : 1060f);
            float textLeft = who != null ? 230f : 24f;
            float textW = w - textLeft - 24f;
            GUIStyle ts = new GUIStyle(body) { fontSize = 20, wordWrap = true, alignment = choice ? TextAnchor.UpperCenter : TextAnchor.UpperLeft };
            // Height is the wrapped text plus 150 for padding and the hint row, plus 40 for a
            // title. It is clamped to at least 300 with a face, 170 for a choice or 220 otherwise,
            // and at most 300 in the hall or 500 elsewhere. A 200 px text with no title gives 350,
            // or 300 in the hall.
            float needed = ts.CalcHeight(new GUIContent(text), textW) + 150f + (sh.Title.Length > 0 ? 40 : 0);
            float h = Mathf.Clamp(needed, who != null ? 300 : choice ? 170 : 220, hallOn ? 300 : 500);
            // The bottom edge stays at y 552 and the box is centred on x 640, so taller text grows
            // the window upward; scriptTop keeps its top edge.
            Rect r = new Rect(640f - w * 0.5f, 552f - h, w, h);
            scriptTop = r.y;
            Box(r);
            Box(r);

            if (who != null)
            {
                // Face height is at most 236 and leaves 90 px below for the name label.
                Rect face = new Rect(r.x + 20f, r.y + 18f, 190f, Mathf.Min(h - 90f, 236f));
                // Layers in order: a border 4 px wider, a dark fill, a translucent warm band over
                // the lower 45 %, then the portrait cropped to fill with alpha.
                GUI.color = new Color(0.45f, 0.30f, 0.12f, 1f);
                GUI.DrawTexture(new Rect(face.x - 4, face.y - 4, face.width + 8, face.height + 8), white);
                GUI.color = new Color(0.20f, 0.12f, 0.10f, 1f);
                GUI.DrawTexture(face, white);
                GUI.color = new Color(0.55f, 0.32f, 0.12f, 0.55f);
                GUI.DrawTexture(new Rect(face.x, face.y + face.height * 0.55f, face.width, face.height * 0.45f), white);
                GUI.color = Color.white;
                GUI.DrawTexture(face, who.art, ScaleMode.ScaleAndCrop, true);
                var nameStyle = new GUIStyle(bold) { alignment = TextAnchor.MiddleCenter };
                GUI.Label(new Rect(face.x - 4, face.yMax + 8, face.width + 8, 28), who.name, nameStyle);
            }

            float y = r.y + 14f;
            if (sh.Title.Length > 0) { GUI.Label(new Rect(r.x + textLeft, y, textW, 34), sh.Title, bold); y += 40f; }

            // The branches below treat pending 1 as press-any-key, 2 as yes/no, 3 as a menu and 4
            // as a typed line.
            int pend = sh.Pending;
            var keysprod = new System.Collections.Generic.HashSet<char>();
            bool anyParty = false;
            // keysprod collects the capital letters the menu accepts from single-key entries and
            // A–Z ranges; anyParty notes a party-number entry.
            if (pend == 3 && sh.MenuSpec != null)
                foreach (var ent in sh.MenuSpec.Entries)
                {
                    if (ent.Kind == DwMenuKind.Party) anyParty = true;
                    else if (ent.Kind == DwMenuKind.Op && ent.Lo >= 'A' && ent.Lo <= 'Z') keysprod.Add((char)ent.Lo);
                    else if (ent.Kind == DwMenuKind.Range && ent.Lo >= 'A' && ent.Hi <= 'Z')
                        for (int k = ent.Lo; k <= ent.Hi; k++) keysprod.Add((char)k);
                }

            bool clickable = false;
            var seenKey = new System.Collections.Generic.HashSet<char>();
            string[] lines = text.Split('\n');
            // Word options are only looked for after the last prompt that is
            // followed by text.
            int wStart = 0;
            // wStart becomes the line after the last prompt that has a letter-led, non-prompt line
            // somewhere after it. In "Hello." / "Choose:" / "Fight" / "Flee", wStart is 2. A
            // prompt followed only by blank or non-letter lines does not move it.
            Func<string, bool> prompt = x => x.EndsWith("...") || x.EndsWith(":") || x.EndsWith("?");
            for (int i = 0; i < lines.Length; i++)
                if (prompt(lines[i].Trim()))
                    for (int j = i + 1; j < lines.Length; j++)
                    {
                        string t = lines[j].Trim();
                        if (t.Length > 0 && char.IsLetter(t[0]) && !prompt(t)) { wStart = i + 1; break; }
                    }
            // Visible text height runs from y down to 70 px above the bottom edge, never less than
            // 80.
            float ly1 = Mathf.Max(80f, r.yMax - 70f - y);
            float total = 0f;
            // Empty lines are measured as a space so they keep a line's height; the drawing loop
            // measures the same way, so the offsets agree.
            for (int i = 0; i < lines.Length; i++)
                total += ts.CalcHeight(new GUIContent(lines[i].Length == 0 ? " " : lines[i]), textW);
            bool scrolling = total > ly1;
            Rect scrollArea = new Rect(r.x + textLeft, y, textW, ly1);
            // Each wheel unit moves 20 px, only while the pointer is over the text. The event is
            // used so nothing else also reacts to it.
            if (scrolling && Event.current.type == EventType.ScrollWheel && scrollArea.Contains(Event.current.mousePosition))
            {
                scriptScroll = Mathf.Clamp(scriptScroll + Event.current.delta.y * 20f, 0f, total - ly1);
                Event.current.Use();
            }
            // Re-clamped every frame, since the text and its height can change between frames.
            if (!scrolling) scriptScroll = 0f; else scriptScroll = Mathf.Clamp(scriptScroll, 0f, total - ly1);

            // Whose the thing being examined or sold is, when the text says whose.
            Hero examinee = null;
            if (text.Contains("Sell which item") || text.Contains("Examine which item"))
            {
                var wm0 = WhoHas.Match(text);
                if (wm0.Success) for (int p = 0; p < party.Length; p++)
                    if (party[p].name.Trim().Length > 0 && wm0.Groups[1].Value.IndexOf(party[p].name.Trim(), StringComparison.OrdinalIgnoreCase) >= 0) { examinee = party[p]; break; }
            }

            // With nobody named, find who carries exactly the listed items, so that
            // what is worn can still be marked.
            List<Hero> crew = null;
            if (examinee == null && pend == 3)
            {
                // Matches item lines such as "A) Hand Axe." with an optional bracketed letter
                // before them, giving slot 0 and "Hand Axe"; the lazy group lets the final dot
                // fall outside the title.
                var cm = new Regex(@"^\s*\[?[A-Za-z]?\]?\s*([A-Z])\)-?\s*(.+?)\.?\s*$");
                var names = new List<KeyValuePair<int, string>>();
                foreach (var cl in lines) { var cmM = cm.Match(cl); if (cmM.Success) names.Add(new KeyValuePair<int, string>(cmM.Groups[1].Value[0] - 'A', cmM.Groups[2].Value.Trim())); }
                // At least two listed items are needed. A hero qualifies only when every listed
                // letter points at one of their items with the same title, ignoring case and
                // trailing dots. Several heroes can qualify.
                if (names.Count >= 2) foreach (var ph in party)
                    { bool same = true; foreach (var nm in names) if (nm.Key < 0 || nm.Key >= ph.items.Count || !string.Equals(ph.items[nm.Key].Title.TrimEnd('.'), nm.Value.TrimEnd('.'), StringComparison.OrdinalIgnoreCase)) { same = false; break; }
                        if (same) { if (crew == null) crew = new List<Hero>(); crew.Add(ph); } }
            }

            // Starting at minus the scroll puts lines above the view at negative y, where the
            // group clips them.
            float my = -scriptScroll;    // advance through every line, whatever scrolls away above
            // Inside the group, rectangles are relative to scrollArea and drawing outside it is
            // clipped.
            GUI.BeginGroup(scrollArea);
            for (int i = 0; i < lines.Length; i++)
            {
                    string line = lines[i];
                    var lc = new GUIContent(line.Length == 0 ? " " : line);
                    float lh = ts.CalcHeight(lc, textW);
                    Rect lr = new Rect(0, my, textW, lh);
                    char opt = '\0';

                    string showLine = line;
                    if (pend == 3 && text.Contains("Who will get loot"))
                    {
                        // A line such as "2) Name" gives hero index 1. Only indices below
                        // vm.R[31], clamped to 1..7, are annotated.
                        var wm = System.Text.RegularExpressions.Regex.Match(line, @"^\s*(\d)\)\s*\S");
                        int wh = wm.Success ? wm.Groups[1].Value[0] - '1' : -1;
                        if (wh >= 0 && wh < Mathf.Clamp((int)vm.R[31], 1, 7))
                        {
                            int free = 0;
                            // Counts the 12 item slots of that member whose byte at offset 11 is
                            // zero, reading straight from vm.PartyMem.
                            for (int b = 0; b < 12; b++) if (vm.PartyMem[wh * MemberSize + ItemOff + b * ItemSize + 11] == 0) free++;
                            showLine = line.TrimEnd() + (free > 0 ? "   (" + free + " free)" : "   (pack is full)");
                        }
                    }
                    if (pend == 3)
                    {
                        // A letter or digit followed by ")" and whitespace is a numbered option,
                        // upper-cased so it matches the key answer.
                        var m = System.Text.RegularExpressions.Regex.Match(line, @"^\s*([A-Za-z0-9])\)\s");
                        if (m.Success) opt = char.ToUpperInvariant(m.Groups[1].Value[0]);
                        else
                        {
                            // Word menus: a line starting with a letter the game accepts
                            // is an option, unless it is a prompt.
                            string cand = line.Trim();
                            // Word options must lie at or after wStart, start with a letter, be
                            // under 40 characters and not read as a prompt. A line ending in "??"
                            // is still allowed.
                            if (i >= wStart && cand.Length > 0 && char.IsLetter(cand[0]) && cand.Length < 40
                                && !cand.EndsWith("...") && !cand.EndsWith(":")
                                && !(cand.EndsWith("?") && !cand.EndsWith("??")))
                            {
                                char ck = char.ToUpperInvariant(cand[0]);
                                string word = cand;
                                if (word.EndsWith("??")) word = word.Substring(0, word.Length - 2);
                                // A trailing "??" or " or" is removed, so "Fight or" is shown as
                                // "[F]  Fight".
                                if (word.EndsWith(" or")) word = word.Substring(0, word.Length - 3);
                                // Prose openings ("The old man...", "Yes (special...)")
                                // are not menus: the set of letters the game accepts
                                // decides, and a duplicate letter stays plain text.
                                if (keysprod.Contains(ck) && seenKey.Add(ck)) { opt = ck; showLine = "[" + ck + "]  " + word; }
                            }
                        }
                    }

                    // Hovered options get a faint highlight. A click sends 128 | the option's
                    // character, so 'B' (66) becomes 194, and then releases the waiting script.
                    if (opt != '\0')
                    {
                        clickable = true;
                        if (lr.Contains(Event.current.mousePosition))
                        {
                            GUI.color = new Color(1f, 0.9f, 0.4f, 0.22f);
                            GUI.DrawTexture(lr, white); GUI.color = Color.white;
                        }
                        if (GUI.Button(lr, GUIContent.none, GUIStyle.none))
                        { sh.KeyAnswer = 128 | opt; sh.Release(); }
                    }
                    // The goods' one-line stats are structure, not flavour: extracted
                    // straight from the ware's item record, with the difference to
                    // the person asking.
                    var pr = ParaRef.Match(line);
                    // Only option lines are tested as shop lines. Group 1 is the key, 2 the ware,
                    // 3 the cost, and group 4 succeeds for wares with no price.
                    var mm = opt != '\0' ? ShopLine.Match(line) : null;
                    if (mm != null && mm.Success)
                    {
                        bool cannot = mm.Groups[4].Success;
                        int cost = cannot ? 0 : int.Parse(mm.Groups[3].Value);
                        // Wares with no price are never affordable, and the cost is checked
                        // against the gold shown in the text.
                        bool affordable = !cannot && cost <= ShopGold(text);
                        var gsty = new GUIStyle(ts) { alignment = TextAnchor.UpperRight, wordWrap = false };
                        gsty.normal.textColor = affordable ? new Color(1f, 0.86f, 0.35f) : new Color(0.55f, 0.5f, 0.45f);
                        var ware = new GUIStyle(ts) { wordWrap = false };
                        if (!affordable) ware.normal.textColor = new Color(0.55f, 0.55f, 0.58f);
                        // Column layout: key in 44 px, ware name from 52 for 200 px, stats from
                        // 256, price right-aligned in the last 150 px.
                        GUI.Label(new Rect(lr.x, lr.y, 44, lh), "[" + mm.Groups[1].Value + "]", ware);
                        GUI.Label(new Rect(lr.x + 52, lr.y, 200, lh), mm.Groups[2].Value.Trim(), ware);
                        string stats; Color scol;
                        ShopStats(mm.Groups[2].Value.Trim(), text, out stats, out scol);
                        bool equipped = false;
                        // For a named seller or examiner, the ware's letter indexes their items;
                        // "B" is index 1.
                        if (examinee != null) { int si = Char.ToUpperInvariant(mm.Groups[1].Value[0]) - 'A'; if (si >= 0 && si < examinee.items.Count && IsEquipped(examinee, examinee.items[si])) equipped = true; }
                        // An equipped item shows "EQUIPPED" plus only the blurb before the first
                        // three spaces, dropping the comparison; with no blurb it is just
                        // "EQUIPPED".
                        if (equipped) { int dm = stats.IndexOf("   ", StringComparison.Ordinal); stats = "EQUIPPED" + (dm > 0 ? "   " + stats.Substring(0, dm) : ""); scol = new Color(0.55f, 0.95f, 0.6f); }
                        if (stats.Length > 0)
                        {
                            var statStyle = new GUIStyle(small) { wordWrap = false, fontSize = 13, clipping = TextClipping.Overflow };
                            // Unaffordable wares grey out their stats whatever colour ShopStats
                            // chose.
                            statStyle.normal.textColor = affordable ? scol : new Color(0.5f, 0.5f, 0.52f);
                            // Sells and refusals can be long; where they reach, they
                            // overlap the cost beside them.
                            GUI.Label(new Rect(lr.x + 256, lr.y + 4, textW - 256 - 160, lh), stats, statStyle);
                        }
                        GUI.Label(new Rect(lr.xMax - 150, lr.y, 150, lh),
                            cannot ? "priceless" : cost + " gold", gsty);
                        // A 1 px faint line under each shop row separates the wares.
                        GUI.color = new Color(1f, 1f, 1f, 0.07f);
                        GUI.DrawTexture(new Rect(lr.x, lr.yMax - 1, lr.width, 1), white);
                        GUI.color = Color.white;
                    }
                    else if (pr.Success && ParagraphText(int.Parse(pr.Groups[1].Value)) != null)
                    {
                        int pn = int.Parse(pr.Groups[1].Value);
                        // lr is relative to the group, so the stored link rect is shifted by
                        // scrollArea to window coordinates.
                        Rect lr2 = new Rect(scrollArea.x + lr.x, scrollArea.y + lr.y, textW, lh);
                        paraLinks.Add(new ParaLink { rect = lr2, n = pn });
                        bool over = lr2.Contains(Event.current.mousePosition);
                        if (over) { GUI.color = new Color(1f, 0.9f, 0.4f, 0.18f); GUI.DrawTexture(lr, white); GUI.color = Color.white; }
                        var pstyle = new GUIStyle(ts);
                        pstyle.normal.textColor = over ? new Color(1f, 0.95f, 0.6f) : new Color(1f, 0.82f, 0.35f);
                        GUI.Label(lr, line.TrimEnd() + "   (click to read it here)", pstyle);
                    }
                    else
                    {
                        string shown = showLine;
                        // Counts crew members whose item at this letter is equipped: all of them
                        // gives "(EQUIPPED)", only some gives "(equipped?)". Digit options give a
                        // negative index and are skipped.
                        if (crew != null && opt != 0) { int ci0 = opt - 'A'; int eqh = 0; foreach (var ph in crew) if (ci0 >= 0 && ci0 < ph.items.Count && IsEquipped(ph, ph.items[ci0])) eqh++;
                            if (eqh > 0) shown = shown.TrimEnd() + (eqh == crew.Count ? "   (EQUIPPED)" : "   (equipped?)"); }
                        // "@$" and "@" are removed only from the displayed text, not from the line
                        // used for matching.
                        if (shown.IndexOf('@') >= 0) shown = shown.Replace("@$", "").Replace("@", "");
                        // The content measured earlier is reused when nothing was added or
                        // removed.
                        GUI.Label(lr, shown == line ? lc : new GUIContent(shown), ts);
                    }
                    // Every line advances the offset, even when clipped, so later lines stay in
                    // place while scrolling.
                    my += lh;
            }
            GUI.EndGroup();

            var hint = new GUIStyle(small) { alignment = TextAnchor.MiddleCenter };
            hint.normal.textColor = new Color(0.9f, 0.8f, 0.5f);
            Rect hr = new Rect(r.x + textLeft, r.yMax - 66, textW, 52);
            // The hint follows the pending kind; the finishing state shares the press-any-key
            // text.
            if (scriptFinishing || pend == 1)
                GUI.Label(hr, scrolling ? "(mouse wheel scrolls the text; press any key or click when done)"
                    : "(press any key or click)", hint);
            else if (pend == 3)
                GUI.Label(hr, clickable
                    ? (scrolling ? "(click an option, or press the key shown; mouse wheel scrolls the list)" : "(click an option, or press the key shown)")
                    : anyParty ? "(press the hero's number)" : "(press a key)", hint);
            else if (pend == 2)
            {
                // Two 250 px buttons with a 40 px gap are centred in the text column; with textW
                // 806 the first starts 133 px in.
                float bw2 = 250f, gap = 40f, x0 = hr.x + (textW - (2f * bw2 + gap)) * 0.5f;
                if (GUI.Button(new Rect(x0, hr.y, bw2, 48), "Yes  (Y)", button)) { sh.YesAnswer = true; sh.Release(); }
                if (GUI.Button(new Rect(x0 + bw2 + gap, hr.y, bw2, 48), "No  (N)", button)) { sh.YesAnswer = false; sh.Release(); }
            }
            else if (pend == 4)
            {
                GUI.SetNextControlName("scriptline");
                // Input is capped at sh.MaxLine characters, with a minimum of 1. Focus is forced
                // back to the field every frame so typing always goes there.
                typedLine = GUI.TextField(new Rect(hr.x + 60, hr.y + 4, 400, 40), typedLine, Mathf.Max(1, sh.MaxLine), button);
                GUI.FocusControl("scriptline");
                // Either Return or the keypad Enter (KeyCode 271) submits, like the OK button.
                bool enter = Event.current.type == EventType.KeyDown && (Event.current.keyCode == KeyCode.Return || (int)Event.current.keyCode == 271);
                if (GUI.Button(new Rect(hr.x + 480, hr.y, 180, 48), "OK", button) || enter)
                { sh.LineAnswer = typedLine; typedLine = ""; sh.Release(); }
            }

            // The manual's paragraph, while one is open.
            if (paraOpen > 0) DrawParagraph();
        }

        /// <summary>
        /// Runs last in DrawScript so the overlay covers the script window. The shade rect reaches
        /// far beyond the 1280-wide layout. The panel height is capped at 660 and centred on y 360,
        /// and a missing paragraph shows an empty body.
        /// </summary>
        void DrawParagraph()
        {
            string para = ParagraphText(paraOpen) ?? "";
            GUI.DrawTexture(new Rect(-2000, -10, 5300, 740), shadeTex);   // past every screen
            var s = new GUIStyle(body) { fontSize = 19, wordWrap = true };
            float pw = 860, ph = Mathf.Min(s.CalcHeight(new GUIContent(para), pw - 60) + 120, 660);
            Rect pr = new Rect(640f - pw * 0.5f, 360f - ph * 0.5f, pw, ph);
            Box(pr);
            Box(pr);
            GUI.Label(new Rect(pr.x + 30, pr.y + 14, pw - 60, 34), "Manual, paragraph " + paraOpen, bold);
            GUI.Label(new Rect(pr.x + 30, pr.y + 56, pw - 60, ph - 100), para, s);
            var hint = new GUIStyle(small) { alignment = TextAnchor.MiddleCenter };
            hint.normal.textColor = new Color(0.9f, 0.8f, 0.5f);
            GUI.Label(new Rect(pr.x, pr.yMax - 36, pw, 28), "(press any key or click to close)", hint);
        }
        public void NoteCellChange(int mapNo, int x, int y, byte b0, byte b1, byte b2)
        {
            // Locked because the queue is also emptied by ApplyCellChanges; see the note on that
            // method.
            lock (cellChanges) cellChanges.Add(new CellChange { map = mapNo, x = x, y = y, b0 = b0, b1 = b1, b2 = b2 });
        }
        // Map edits may be noted from another thread; this runs on the main thread
        // so the mesh rebuild below is allowed.
        bool ApplyCellChanges()
        {
            // The queue is copied and cleared under the lock, so the lock is held only briefly and
            // notes made during the apply wait for the next call.
            CellChange[] all;
            lock (cellChanges)
            {
                if (cellChanges.Count == 0) return false;
                all = cellChanges.ToArray();
                cellChanges.Clear();
            }
            bool shown = false;
            foreach (var c in all)
            {
                // Map ids are offset by 70. Rows are stored bottom-up, 3 bytes per cell: on a
                // 16×16 map, x 2 y 0 is row 15, index (15·16+2)·3 = 726.
                var md = Array.Find(file.maps, mm => mm.id == 70 + c.map);
                if (md == null || c.x < 0 || c.x >= md.width) continue;
                int row = md.height - 1 - c.y;
                if (row < 0 || row >= md.height) continue;
                int i = (row * md.width + c.x) * 3;
                md.cells[i] = c.b0; md.cells[i + 1] = c.b1; md.cells[i + 2] = c.b2;
                if (md == map) shown = true;
            }
            // Changes to maps other than the one shown are stored without a rebuild, and a batch
            // touching the shown map rebuilds once.
            if (shown) RebuildDungeon();
            return shown;
        }
        void RebuildDungeon()
        {
            // The old dungeon object is destroyed before building the new one, so the two never
            // exist together.
            if (dungeon != null) Destroy(dungeon);
            bool indoor = DungeonBuilder.Indoor(map.id);
            dungeon = DungeonBuilder.Build(map, indoor);
            // Splash water is added only outdoors and never for map 70; markers, trap marks and
            // the minimap are redone afterwards against the new geometry.
            if (map.id != 70 && !indoor) AddSplashWater();
            PruneSpentPlaces();
            BuildMarkers();
            ShowTrapMarks();
            RebuildMinimap();
        }
    }
}
