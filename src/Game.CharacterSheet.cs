/*
 * Draws the party character sheet as an immediate-mode Unity GUI panel, and builds and animates
 * the council chamber doors on map 105. DrawSheet runs on every GUI pass and both reads and
 * changes the selected hero: buying attributes and skills, bandaging, paging spells, equipping,
 * learning scrolls, giving and dropping items. The selection fields below keep their values
 * between passes, so one click's choice shapes later passes. Several actions end the pass at once
 * after changing the hero, leaving the next pass to draw the new state. AddCouncilPlace registers
 * an interaction spot at one cell, CouncilDoorBuild fills councilLeaves with door geometry, and
 * CouncilDoorTick swings those leaves each frame by camera distance.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using DragonWars.Vm;

namespace DragonWars
{
    public partial class Game : MonoBehaviour
    {
        GUIStyle bold;
        /// <summary>
        /// The item whose description is shown. Clicking an item clears detailSpell and clicking a
        /// spell clears this, so those clicks leave at most one of them set.
        /// </summary>
        Item detailItem;
        SpellDef detailSpell;
        /// <summary>
        /// The item waiting for a second Drop click. It is cleared whenever the detail panel moves
        /// to a different item or to a spell.
        /// </summary>
        Item dropAsk;
        /// <summary>
        /// The item whose recipient buttons are shown. Clicking Give on the same item again sets it
        /// back to null.
        /// </summary>
        Item giveItem;
        Texture2D shadeTex;
        /// <summary>
        /// Index into party for the shown hero. DrawSheet indexes party with it unchecked, so it
        /// must stay in range.
        /// </summary>
        int sheetHero;
        /// <summary>
        /// Shown as a banner while less than 9 seconds of unscaled time have passed since
        /// sheetNoteAt.
        /// </summary>
        string sheetNote;
        float sheetNoteAt;
        /// <summary>
        /// Zero-based spell page, clamped on every draw against the current hero's spell count.
        /// </summary>
        int sheetSpellPage;

        /// <summary>
        /// Lays out three columns inside a 1160x670 panel: attributes, derived stats and bandage on
        /// the left, skills then spells in the middle, and items with the give, detail and drop
        /// area on the right.
        /// </summary>
        private void DrawSheet()
        {
            // The oversized rect shades the whole screen behind the panel at any resolution.
            GUI.DrawTexture(new Rect(-2000, -10, 5300, 740), shadeTex);
            Rect p = new Rect(60, 20, 1160, 670);
            Box(p);
            Box(p);
            // Tab width is capped at 146 and uses integer division; 4 heroes give 928/4-6=226, so
            // 146, and 8 heroes give 110. The Max guards an empty party.
            float tw = Mathf.Min(146, 928 / Mathf.Max(1, party.Length) - 6);
            for (int i = 0; i < party.Length; i++)
            {
                GUI.color = i == sheetHero ? party[i].color : Color.white;
                if (GUI.Button(new Rect(p.x + 12 + i * (tw + 6), p.y + 12, tw, 32), party[i].name, button)) sheetHero = i;
            }
            GUI.color = Color.white;
            Hero h = party[sheetHero];
            GUI.Label(new Rect(p.x + 1000, p.y + 16, 150, 28), "C / Tab: close", small);
            // Each gear button ends the pass right after its action, so the rest of the sheet is
            // drawn on the next pass.
            if (GUI.Button(new Rect(p.x + 20, p.yMax - 50, 190, 36), "Auto-assign Gear", button)) { AutoArrange(); return; }
            if (GUI.Button(new Rect(p.x + 216, p.yMax - 50, 130, 36), "Sort Gear", button)) { SortGear(); return; }
            if (arrangeUndo != null && GUI.Button(new Rect(p.x + 352, p.yMax - 50, 70, 36), "Undo", button)) { UndoArrange(); return; }
            // Unscaled time keeps the 9-second banner timing independent of Time.timeScale.
            if (sheetNote != null && Time.unscaledTime - sheetNoteAt < 9f)
            {
                GUI.color = new Color(1f, 0.85f, 0.4f, 0.14f);
                GUI.DrawTexture(new Rect(p.x + 432, p.yMax - 52, 708, 40), white);
                GUI.color = Color.white;
                GUIStyle ns = new GUIStyle(small) { wordWrap = true, fontSize = 14, fontStyle = FontStyle.Bold };
                ns.normal.textColor = new Color(1f, 0.9f, 0.55f);
                GUI.Label(new Rect(p.x + 440, p.yMax - 52, 692, 40), sheetNote, ns);
            }
            float x = p.x + 20, y = p.y + 60;
            GUI.Label(new Rect(x, y, 330, 26), "Level " + h.level + "    XP " + h.xp + "/" + h.XpToNext + "    Points " + h.charPoints, bold);
            y += 32;
            // Attributes: each + buys one more for its cost in points.
            string[] attNames = { "Strength", "Dexterity", "Intelligence", "Spirit", "Health" };
            // Costs line up by index with attNames: Dexterity, Spirit and Health cost 2 points and
            // the others cost 1.
            int[] attCosts = { 1, 2, 1, 2, 2 };
            for (int i = 0; i < 5; i++)
            {
                // Index 4 reads maxHealth, so the Health row shows and raises the maximum rather
                // than current health.
                int cur = i == 0 ? h.str : i == 1 ? h.dex : i == 2 ? h.intel : i == 3 ? h.spr : h.maxHealth;
                GUI.Label(new Rect(x, y, 190, 24), attNames[i] + "  " + cur, body);
                // Disables the + button when points fall short. It is reset right after so later
                // controls stay enabled.
                GUI.enabled = h.charPoints >= attCosts[i];
                if (GUI.Button(new Rect(x + 190, y, 80, 24), "+  (" + attCosts[i] + ")", small)) BuyAttribute(h, i);
                GUI.enabled = true;
                y += 28;
            }
            y += 8;
            // Derived numbers: health, stun, power, AV, DV, AC.
            string[] lines = {
                "Health " + h.health + "/" + h.maxHealth,
                "Stun " + h.stun + "/" + h.maxStun,
                "Power " + h.power + "/" + h.maxPower,
                "AV " + h.WeaponAv + "   DV " + h.Dv + "   AC " + h.Ac,
                "Weapon: " + h.Weapon.Title,
                "Worn: " + h.WornText
            };
            foreach (string ln in lines)
            {
                GUI.Label(new Rect(x, y, 270, 24), ln, small);
                y += 22;
            }
            GUIStyle inf = new GUIStyle(small) { fontSize = 12, wordWrap = true };
            inf.normal.textColor = new Color(0.7f, 0.68f, 0.78f);
            GUI.Label(new Rect(x, y - 2, 270, 48), "Power is twice Spirit for those who know magic. It never comes back by itself; a Dragonstone restores it.", inf);
            y += 52;
            // Bandage: heals the most-hurt living party member.
            Hero find = null;
            foreach (Hero o in party)
                if (o.Alive && o.health < o.maxHealth && (find == null || o.health * 100 / o.maxHealth < find.health * 100 / find.maxHealth)) find = o;
            int bLv = h.SkillLv(Skill.Bandage);
            // Enabled only for a living hero with the skill, no wait left and someone to heal. The
            // label still explains each blocked case.
            GUI.enabled = h.Alive && bLv > 0 && h.bandageWait == 0 && find != null;
            if (GUI.Button(new Rect(x, y, 270, 34), bLv == 0 ? "Bandage (needs the skill)"
                : (h.bandageWait > 0 ? "Bandage ready in " + h.bandageWait + " steps" : "Bandage " + (find != null ? find.name : "no one hurt")), button))
            {
                // Range with ints excludes the top, so the base is 2 to 4, plus 2 per level; level
                // 3 heals 8 to 10.
                int add = UnityEngine.Random.Range(2, 5) + bLv * 2;
                find.Heal(add);
                // The label reads this wait as steps, so it counts down outside this method.
                h.bandageWait = 25;
                Say(h.name + " bandages " + find.name + ": +" + add + " health.");
            }
            GUI.enabled = true;

            x = p.x + 310; y = p.y + 60;
            GUI.Label(new Rect(x, y, 330, 26), "Skills   (+ buys a level; click a name to use it here)", bold); y += 30;
            float skillTop = y;
            int sn = 0;
            // Walks every Skill in enum order. sn places 14 per column, and from the fifteenth
            // skill on they go into a second column 232 to the right.
            foreach (Skill sk in Enum.GetValues(typeof(Skill)))
            {
                int lv = h.SkillLv(sk);
                int cost = Rules.SkillCost(sk, lv);
                // These three schools can only be bought once Low Magic is at least 1.
                bool needsLow = sk == Skill.HighMagic || sk == Skill.SunMagic || sk == Skill.DruidMagic;
                // Merchant gets no + button here at all.
                bool altersFate = sk == Skill.Merchant;
                // Buying needs enough points, a level below the cap of 20, and Low Magic where
                // required.
                bool can = !altersFate && h.charPoints >= cost && lv < 20 && (!needsLow || h.SkillLv(Skill.LowMagic) > 0);
                int col = sn >= 14 ? 1 : 0;
                float cx0 = x + col * 232, cy0 = skillTop + (sn % 14) * 24;
                // A known skill with an action is drawn as a button that uses it; every other
                // skill is drawn as a plain label.
                if (lv > 0 && SkillActionId(sk) >= 0 && GUI.Button(new Rect(cx0, cy0, 150, 24), Rules.SkillName(sk) + "  " + lv, bold))
                {
                    UseSkillHere(h, sk);
                }
                else if (lv <= 0 || SkillActionId(sk) < 0)
                {
                    GUI.Label(new Rect(cx0, cy0, 150, 24), Rules.SkillName(sk) + (lv > 0 ? "  " + lv : ""), lv > 0 ? bold : small);
                }
                // An unknown skill that has an action gets an invisible button over its label, so
                // a click explains how to buy and then use it.
                if (lv == 0 && SkillActionId(sk) >= 0 && GUI.Button(new Rect(cx0, cy0, 150, 24), GUIContent.none, GUIStyle.none))
                    SheetSay(h.name + " does not know " + Rules.SkillName(sk) + " yet. Buy a point with the + button (it costs " + cost + "), then click the name to use it where you stand.");
                if (!altersFate)
                {
                    GUI.enabled = can;
                    if (GUI.Button(new Rect(cx0 + 150, cy0 + 1, 64, 22), "+ (" + cost + ")", small)) BuySkill(h, sk);
                    GUI.enabled = true;
                }
                sn++;
            }

            // Spells.
            float sx = p.x + 310, sy = skillTop + 14 * 24 + 14;
            GUI.Label(new Rect(sx, sy, 360, 26), "Spells   (click one to read about it)", bold); sy += 28;
            if (h.spells.Count == 0) GUI.Label(new Rect(sx, sy, 440, 24), "None. Magic is learned from scrolls.", small);
            int perPage = 18;
            // Ceiling division: 19 spells give (19+17)/18 = 2 pages, and 0 spells still give 1
            // page.
            int pages = Mathf.Max(1, (h.spells.Count + perPage - 1) / perPage);
            // The clamp pulls the page back when the list shrinks or a hero with fewer spells is
            // selected.
            sheetSpellPage = Mathf.Clamp(sheetSpellPage, 0, pages - 1);
            if (pages > 1)
            {
                if (GUI.Button(new Rect(sx + 340, sy - 28, 34, 24), "<", small)) sheetSpellPage = Mathf.Max(0, sheetSpellPage - 1);
                GUI.Label(new Rect(sx + 378, sy - 27, 50, 24), (sheetSpellPage + 1) + "/" + pages, small);
                if (GUI.Button(new Rect(sx + 410, sy - 28, 34, 24), ">", small)) sheetSpellPage = Mathf.Min(pages - 1, sheetSpellPage + 1);
            }
            GUIStyle spSt = new GUIStyle(small) { alignment = TextAnchor.MiddleLeft, fontSize = 13 };
            for (int i = 0; i < perPage; i++)
            {
                int si = sheetSpellPage * perPage + i;
                if (si >= h.spells.Count) break;
                SpellDef sp = h.spells[si];
                // Eighteen per page in three columns of six; i=7 lands in column 1, row 1.
                Rect cr = new Rect(sx + (i / 6) * 142, sy + (i % 6) * 24, 140, 22);
                bool isSel = sp == detailSpell;
                if (isSel)
                {
                    GUI.color = new Color(1f, 0.85f, 0.4f, 0.22f);
                    GUI.DrawTexture(cr, white);
                    GUI.color = Color.white;
                }
                // Clicking the selected spell again clears it, and picking a spell hides any item
                // detail.
                if (GUI.Button(cr, sp.name, spSt)) { detailSpell = isSel ? null : sp; detailItem = null; }
            }
            // Drop the detail if the spell left the list.
            if (detailSpell != null && !h.spells.Contains(detailSpell)) detailSpell = null;

            // Items.
            x = p.x + 780; y = p.y + 60;
            GUI.Label(new Rect(x, y, 380, 26), "Items (" + h.items.Count + "/12)   click one to read about it", bold); y += 28;
            if (h.items.Count == 0) { GUI.Label(new Rect(x, y, 360, 24), "Nothing. Namtar's men took it all.", small); y += 24; }
            GUIStyle itSt = new GUIStyle(small) { alignment = TextAnchor.MiddleLeft };
            // i also indexes RemoveAt below, so each removal is followed by i-- to avoid skipping
            // the item that moves into slot i.
            for (int i = 0; i < h.items.Count; i++)
            {
                Item it = h.items[i];
                // Equipped items, whether the weapon or worn armor, get a trailing asterisk.
                bool worn = it == h.weapon || h.IsWorn(it);
                bool isSel = it == detailItem;
                if (isSel)
                {
                    GUI.color = new Color(1f, 0.85f, 0.4f, 0.22f);
                    GUI.DrawTexture(new Rect(x - 4, y, 372, 24), white);
                    GUI.color = Color.white;
                }
                if (GUI.Button(new Rect(x, y, 160, 24), it.Title + (worn ? " *" : ""), itSt)) { detailItem = isSel ? null : it; detailSpell = null; }
                // Dragonstones, scrolls, weapons and armor get an action button; anything else
                // gets null and no button.
                string use = it.IsDragonstone ? "Use" : (it.IsScroll ? "Learn" : (it.isWeapon || it.isArmor ? (worn ? "Unequip" : "Equip") : null));
                // Give shows only with more than one hero, and it toggles the recipient row for
                // this item.
                if (party.Length > 1 && GUI.Button(new Rect(x + 245, y, 54, 24), "Give", small))
                    giveItem = giveItem == it ? null : it;
                // Where CanUseHere holds, non-scroll, non-Dragonstone items get Use here;
                // otherwise the same slot may offer a magic-use label instead. Both end the pass
                // after acting.
                if (CanUseHere && !it.IsScroll && !it.IsDragonstone && GUI.Button(new Rect(x + 303, y, 74, 24), "Use here", small))
                { UseItemHere(sheetHero, i); return; }
                else if (!CanUseHere)
                {
                    string magLabel = MagicUseLabel(it);
                    if (magLabel != null && GUI.Button(new Rect(x + 303, y, 74, 24), magLabel, small))
                    { UseMagicItem(h, it); return; }
                }
                if (use != null && GUI.Button(new Rect(x + 165, y, 76, 24), use, small))
                {
                    detailItem = null;
                    if (it.IsScroll)
                    {
                        // Checks run in order: unreadable scroll, missing school skill, already
                        // known. Only after all three pass is the spell learned and the scroll
                        // consumed.
                        SpellDef sp = Spells.ForScroll(it.scroll);
                        if (sp == null) SheetSay("You cannot make sense of the " + it.Title + " scroll yet.");
                        else if (!h.KnowsMagic || h.SkillLv(sp.school) == 0)
                            SheetSay(h.name + " lacks the skill (" + (sp.school == Skill.LowMagic ? "Low Magic" : sp.school + " and Low Magic") + ") to learn " + sp.name + ".");
                        else if (h.spells.Contains(sp)) SheetSay(h.name + " already knows " + sp.name + ".");
                        else { h.spells.Add(sp); h.items.RemoveAt(i); i--; SheetSay(h.name + " learns " + sp.name + " (" + sp.Cost + "): " + sp.note + "."); Sfx.Play("levelup", 0.6f, 1f); }
                    }
                    else if (it.IsDragonstone)
                    {
                        // The Dragonstone refills power to the maximum and is used up.
                        h.power = h.maxPower;
                        h.items.RemoveAt(i);
                        SheetSay(h.name + " drinks the Dragonstone's light; Power restored to " + h.maxPower + ".");
                        i--;
                    }
                    else if (it.isWeapon)
                    {
                        // Toggles the weapon slot. The AV text is read after the change, so it
                        // reflects the new weapon.
                        h.weapon = worn ? null : it;
                        SheetSay(h.name + (worn ? " puts away the " : " takes up the ") + it.Title + (worn ? "." : ". AV " + h.WeaponAv + "."));
                    }
                    else if (it.isArmor)
                    {
                        if (worn) h.TakeOff(it); else h.Wear(it);
                        SheetSay(h.name + (worn ? " takes off the " : " puts on the ") + it.Title + ". AC " + h.Ac + ".");
                    }
                }
                y += 26;
            }
            // Drop the detail and the gift if the item left the list.
            if (detailItem != null && !h.items.Contains(detailItem)) detailItem = null;
            if (giveItem != null && !h.items.Contains(giveItem)) giveItem = null;
            if (giveItem != null)
            {
                GUI.Label(new Rect(x, y + 4, 330, 24), "Give " + giveItem.name + " to:", bold);
                y += 30;
                float bx = x;
                // Recipient buttons are drawn for every other hero, disabled when that hero is
                // dead or carries 12 items. Steps of 90 wrap after four buttons, since x+360 is
                // past x+300.
                for (int b = 0; b < party.Length; b++)
                {
                    if (b == sheetHero) continue;
                    Hero dest = party[b];
                    bool full = dest.items.Count >= 12;
                    GUI.enabled = !full && dest.Alive;
                    if (GUI.Button(new Rect(bx, y, 86, 26), dest.name + (full ? " (full)" : ""), small))
                    {
                        // The giver unequips the item before it moves, so it does not stay the
                        // giver's weapon or armor while carried by someone else.
                        if (giveItem == h.weapon) h.weapon = null;
                        h.TakeOff(giveItem);
                        h.items.Remove(giveItem);
                        dest.items.Add(giveItem);
                        SheetSay(h.name + " gives " + giveItem.Title + " to " + dest.name + ".");
                        Sfx.Play("found", 0.4f, 1f);
                        giveItem = null;
                        GUI.enabled = true;
                        // The item list has changed, so the pass ends here.
                        return;
                    }
                    GUI.enabled = true;
                    bx += 90;
                    if (bx > x + 300) { bx = x; y += 30; }
                }
                y += 32;
            }
            if (detailItem != null || detailSpell != null)
            {
                y += 10;
                // The frame stretches down to just above the bottom button row.
                Rect frame = new Rect(x - 6, y, 380, p.yMax - y - 56);
                GUI.color = new Color(1f, 1f, 1f, 0.07f);
                GUI.DrawTexture(frame, white);
                GUI.color = Color.white;
                GUI.Label(new Rect(x, y + 4, 250, 26), detailItem != null ? detailItem.Title : detailSpell.name, bold);
                GUIStyle ds = new GUIStyle(small) { wordWrap = true, fontSize = 14 };
                ds.normal.textColor = new Color(0.9f, 0.9f, 0.85f);
                // Cast from here, if the spell has a use with nothing to aim at.
                if (detailSpell != null && FieldCastable(detailSpell))
                {
                    Rect cb = new Rect(x + 256, y + 3, 112, 26);
                    // Variable-power spells show a cost of 1; all others show their fixed power.
                    if (GUI.Button(cb, "Cast (" + (detailSpell.variable ? 1 : detailSpell.power) + ")", button)) { CastField(h, detailSpell, false); return; }
                }
                // An item can be dropped while exploring; a second click confirms it.
                if (detailItem != null && state == State.Explore)
                {
                    // Dropping takes two clicks. The first sets dropAsk and warns, and the second,
                    // while dropAsk still matches, removes the item.
                    bool confirm = dropAsk == detailItem;
                    if (confirm) GUI.color = new Color(1, 0.55f, 0.45f);
                    if (GUI.Button(new Rect(x + 256, y + 3, 112, 26), confirm ? "Really drop?" : "Drop", button))
                    {
                        if (!confirm)
                        {
                            dropAsk = detailItem;
                            // A Dead Body gets its own warning before it can be dropped.
                            SheetSay(detailItem.name != null && detailItem.name.StartsWith("Dead Body")
                                ? "Drop the Dead Body? It is gone for good, and the last road needs it. A chest would keep it. Click again to drop it."
                                : "Drop the " + detailItem.Title + "? It is gone for good. Click again to drop it.");
                        }
                        else
                        {
                            Item doomed = detailItem;
                            // Like giving, the item is unequipped before it is removed, and any
                            // pending gift of it is cancelled.
                            if (doomed == h.weapon) h.weapon = null;
                            h.TakeOff(doomed);
                            h.items.Remove(doomed);
                            dropAsk = null;
                            detailItem = null;
                            if (giveItem == doomed) giveItem = null;
                            SheetSay(h.name + " drops the " + doomed.Title + ".");
                            GUI.color = Color.white;
                            return; // the description is of an item that is no longer there
                        }
                    }
                    GUI.color = Color.white;
                }
                // A pending drop confirmation is abandoned as soon as the detail shows anything
                // else.
                if (dropAsk != null && dropAsk != detailItem) dropAsk = null;
                GUI.Label(new Rect(x, y + 32, 366, frame.height - 36), detailItem != null ? DescribeItem(h, detailItem) : DescribeSpell(h, detailSpell), ds);
            }
        }

        // --- Council room door ----------------------------------------------

        private void AddCouncilPlace()
        {
            // Only on map 105 with a VM present, and not once either of the two flags is set.
            if (map == null || map.id != 105 || vm == null) return;
            if (vm.GetFlag(36, 153) || vm.GetFlag(109, 153)) return;
            int hx = 7, hy = 3;
            // The cell's event value becomes the place's event; 0 means no place is added.
            int c = map.Byte2(hx, hy);
            // Places are keyed by row-major cell index (y * width + x). The key check stops
            // repeated calls from adding a duplicate.
            if (c == 0 || placeAt.ContainsKey(hy * map.width + hx)) return;
            var p = new Place { x = hx, y = hy, ev = c, kind = 1, sub = 0,
                label = "Enter: Prince Jordan's council chamber", said = "", info = "" };
            places.Add(p);
            placeAt[hy * map.width + hx] = p;
        }

        /// <summary>
        /// councilLeaves is cleared even when no doors are built, so CouncilDoorTick finds no
        /// leaves to animate.
        /// </summary>
        private void CouncilDoorBuild()
        {
            councilLeaves.Clear();
            if (map == null || map.id != 105 || dungeon == null) return;
            foreach (var d in CouncilDoors) CouncilDoorOne(d.x, d.y, d.side);
        }

        // One door: a stone frame with a gold keystone, and two plank leaves
        // hinged at the jambs, each with three dark bands and a gold boss.
        private void CouncilDoorOne(int cx, int cy, char wall)
        {
            Vector3 ct = DungeonBuilder.CellCenter(cx, cy);
            var leaf = new CouncilLeaf();
            // 'N' sets the door one unit north of the cell centre; any other side sets it one unit
            // west. Only 'W' also turns it -90 degrees.
            Vector3 wv = wall == 'N' ? new Vector3(ct.x, 0f, ct.z + 1f) : new Vector3(ct.x - 1f, 0f, ct.z);
            leaf.pos = wv;
            var root = new GameObject("Council door");
            root.transform.SetParent(dungeon.transform, false);
            root.transform.position = wv;
            if (wall == 'W') root.transform.rotation = Quaternion.Euler(0, -90f, 0);
            var t = root.transform;
            var wood = new Material(Shader.Find("Standard")) {
                mainTexture = ProceduralArt.Bricks(new Color(0.66f, 0.62f, 0.56f), 31), color = Color.white };
            wood.SetFloat("_Glossiness", 0.10f);
            wood.mainTextureScale = new Vector2(1.2f, 2f);
            var planks = new Material(Shader.Find("Standard")) {
                mainTexture = ProceduralArt.Planks(new Color(0.34f, 0.20f, 0.10f), 41), color = Color.white };
            planks.SetFloat("_Glossiness", 0.25f);
            var dark = new Material(Shader.Find("Standard")) { color = new Color(0.12f, 0.12f, 0.13f) };
            dark.SetFloat("_Glossiness", 0.4f);
            var gold = new Material(Shader.Find("Standard")) { color = new Color(0.85f, 0.66f, 0.22f) };
            gold.SetFloat("_Glossiness", 0.6f);
            gold.SetFloat("_Metallic", 0.6f);
            // Jambs, lintel and keystone.
            PitBox(t, new Vector3(-0.74f, 1.15f, 0f), new Vector3(0.26f, 2.3f, 0.4f), wood);
            PitBox(t, new Vector3(0.74f, 1.15f, 0f), new Vector3(0.26f, 2.3f, 0.4f), wood);
            PitBox(t, new Vector3(0f, 2.15f, 0f), new Vector3(1.74f, 0.3f, 0.4f), wood);
            PitBox(t, new Vector3(0f, 2.4f, 0f), new Vector3(0.34f, 0.22f, 0.44f), gold);
            foreach (float side in new[] { -1f, 1f })
            {
                var leafGo = new GameObject(side < 0f ? "Leaf L" : "Leaf R");
                leafGo.transform.SetParent(t, false);
                // The leaf object sits at the hinge, ±0.6, and its planks are offset 0.3 toward
                // the middle, so rotating the leaf object swings the planks about the jamb.
                leafGo.transform.localPosition = new Vector3(side * 0.6f, 0f, -0.02f);
                PitBox(leafGo.transform, new Vector3(-side * 0.3f, 1f, 0f), new Vector3(0.6f, 2f, 0.1f), planks);
                foreach (float band in new[] { 0.35f, 1f, 1.65f })
                    PitBox(leafGo.transform, new Vector3(-side * 0.3f, band, -0.05f), new Vector3(0.56f, 0.09f, 0.04f), dark);
                var boss = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                // The collider added by CreatePrimitive is removed so the boss adds no collision.
                UnityEngine.Object.Destroy(boss.GetComponent<Collider>());
                boss.transform.SetParent(leafGo.transform, false);
                boss.transform.localPosition = new Vector3(-side * 0.5f, 1.05f, -0.08f);
                // Turning the cylinder 90 degrees on x points its axis out of the door, and the
                // tiny y scale flattens it into a disc.
                boss.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
                boss.transform.localScale = new Vector3(0.15f, 0.012f, 0.15f);
                boss.GetComponent<Renderer>().sharedMaterial = gold;
                // The leaf transforms are stored so CouncilDoorTick can rotate them later.
                if (side < 0f) leaf.left = leafGo.transform; else leaf.right = leafGo.transform;
            }
            // Torchlight on the lintel so far corridors still read it.
            var glow = new GameObject("Council glow").AddComponent<Light>();
            glow.transform.SetParent(t, false);
            glow.transform.localPosition = new Vector3(0, 1.6f, 1.1f);
            glow.type = LightType.Point;
            glow.range = 5.5f;
            glow.intensity = 0.9f;
            glow.color = new Color(1f, 0.68f, 0.4f);
            councilLeaves.Add(leaf);
        }

        /// <summary>
        /// Eases each leaf's open fraction toward 1 near the camera and 0 otherwise, at 1.5 per
        /// second, so a full swing takes about 0.67 seconds.
        /// </summary>
        private void CouncilDoorTick()
        {
            if (councilLeaves.Count == 0 || cam == null) return;
            foreach (var leaf in councilLeaves)
            {
                // Leaves whose left transform is null are skipped.
                if (leaf.left == null) continue;
                Vector3 d = cam.transform.position - leaf.pos;
                d.y = 0;
                // Only horizontal distance counts (y was zeroed), so a camera above or below still
                // opens the door within 3.2.
                float target = !CouncilDoorForceShut && d.magnitude < 3.2f ? 1f : 0f;
                leaf.open = Mathf.MoveTowards(leaf.open, target, Time.unscaledDeltaTime * 1.5f);
                // Smoothstep 3t²-2t³: open 0.25 gives 0.156 and open 0.5 gives 0.5, so the swing
                // starts and stops gently.
                float e = leaf.open * leaf.open * (3 - 2 * leaf.open);
                // The leaves swing apart, each about its own hinge.
                leaf.left.localRotation = Quaternion.Euler(0, -95 * e, 0);
                leaf.right.localRotation = Quaternion.Euler(0, 95 * e, 0);
            }
        }
    }
}
