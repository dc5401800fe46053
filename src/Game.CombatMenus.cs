using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace DragonWars
{
    public partial class Game : MonoBehaviour
    {
        GUIStyle floatStyle;
        bool itemMenu;
        Texture2D redTex;
        bool spellMenu;
        int spellPage;

        private void DrawCombat()
        {
            int living = 0;
            foreach (Monster o in foes)
            {
                if (o.Alive) living++;
            }

            GUIStyle name = new GUIStyle(bold) { alignment = TextAnchor.MiddleCenter };
            // Cleared on every call, so every GUI event stacks the plates from scratch in the same
            // order.
            plateSpots.Clear();

            // Name plates over the monsters. A foe still walking has no ground to hang over until
            // he has walked in, so his plate waits too.
            var standing = new List<Monster>();
            foreach (Monster o in foes)
            {
                if (o.Alive)
                {
                    FoeActor sprite = ActorOf(o);
                    if (sprite == null || !sprite.Walking) standing.Add(o);
                }
            }

            // Sorted by screen x at offset 0, so number keys run left to right. Walking foes are
            // left out of the list and take no number.
            standing.Sort((a, b) => FoeGui(a, 0.0f).x.CompareTo(FoeGui(b, 0.0f).x));
            for (int k = 0; k < foes.Count; k++)
            {
                Monster o = foes[k];
                if (!o.Alive) continue;
                FoeActor fa = ActorOf(o);
                if (fa != null && fa.Walking) continue;
                Vector2 top = FoeGui(o, -0.725f * o.type.size);
                // The plate sits 52 px above the FoeGui point for offset -0.725 * size, and never
                // above y 6.
                var pos = new Vector2(top.x, Mathf.Max(6f, top.y - 52f));
                // A new plate goes up until it is clear of the ones already down.
                int rung = 0;
                // Plates closer than 185 px across and 38 px up or down count as a clash. Each
                // rung lifts the plate 40 px, with at most four rungs, so a fifth clash still
                // takes rung 4.
                while (rung < 4 && plateSpots.Exists(p => Mathf.Abs(p.x - pos.x) < 185.0f && Mathf.Abs(p.y - (pos.y - rung * 40f)) < 38.0f))
                {
                    rung++;
                }

                // If stacking upward would reach y 6 or above the top, the plate moves down by the
                // same distance. For example, y 30 at rung 2 gives 30 - 80 = -50, so it goes to
                // 110. The lower spot is not tested against other plates.
                pos.y = pos.y - rung * 40f > 6f ? pos.y - rung * 40f : pos.y + rung * 40f;
                plateSpots.Add(pos);
                GUIStyle plate = new GUIStyle(name);
                plate.normal.textColor = new Color(0, 0, 0, 0.9f);
                // Ring around it, then the name itself.
                foreach (Vector2 d in new[] { new Vector2(-1.5f, 0), new Vector2(1.5f, 0), new Vector2(0, -1.5f), new Vector2(0, 1.5f) })
                {
                    GUI.Label(new Rect(pos.x - 100 + d.x, pos.y + d.y, 200, 24), o.type.name, plate);
                }

                GUI.Label(new Rect(pos.x - 100, pos.y, 200, 24), o.type.name, name);
                // The bar's full mark is type.hp plus a third, using integer division. For
                // example, 30 gives 40.
                Meter(new Rect(pos.x - 70, pos.y + 26, 140, 10), o.hp, o.type.hp + o.type.hp / 3, hpFill);
                // While someone is picking who to hit, the whole figure is the target.
                if (!autoFight && (pending == Pending.Attack || pending == Pending.Mighty || pending == Pending.SpellFoe) && !busy)
                {
                    Vector2 y0 = FoeGui(o, 0);
                    Vector2 foot = FoeGui(o, -0.725f * o.type.size);
                    Vector2 head = FoeGui(o, 0.725f * o.type.size);
                    float r = head.y - foot.y;
                    // The hit box is 0.8 r wide and r high, centred on the monster's x.
                    Rect area = new Rect(y0.x - r * 0.4f, foot.y, r * 0.8f, r);
                    bool over = area.Contains(Event.current.mousePosition);
                    GUI.color = new Color(1f, 0.9f, 0.4f, over ? 0.35f : 0.12f);
                    GUI.DrawTexture(area, white);
                    GUI.color = Color.white;
                    // The chance an attack lands at all.
                    GUIStyle roll = new GUIStyle(name);
                    roll.normal.textColor = over ? Color.white : new Color(1f, 0.9f, 0.45f);
                    roll.wordWrap = false;
                    roll.clipping = TextClipping.Overflow;
                    roll.fontSize = 15;
                    int tohit = HitPercent(o);
                    string word = tohit + "% to hit" + (over ? " - click" : "");
                    var wr = new Rect(y0.x - 80, (foot.y + head.y) * 0.5f - 13f, 160, 26);
                    // A dark plate behind the words, the way the monster's own name has one.
                    GUI.color = new Color(0f, 0f, 0f, 0.7f);
                    GUI.DrawTexture(wr, white);
                    GUI.color = Color.white;
                    roll.normal.textColor = over ? Color.white : new Color(1f, 0.9f, 0.45f);
                    GUI.Label(wr, word, roll);
                    // The 1-9 keys name the living monsters left to right, so his number is the pick.
                    int ord = standing.IndexOf(o) + 1;
                    if (ord >= 1 && ord <= 9)
                    {
                        var nr = new Rect(y0.x - 15, head.y - 30, 30, 26);
                        GUI.color = new Color(0f, 0f, 0f, 0.75f);
                        GUI.DrawTexture(nr, white);
                        GUI.color = Color.white;
                        GUIStyle key = new GUIStyle(name) { fontSize = 18 };
                        key.normal.textColor = new Color(1f, 0.9f, 0.4f);
                        GUI.Label(nr, ord.ToString(), key);
                        // Alpha1..Alpha9 and Keypad1..Keypad9 are consecutive KeyCode values, so
                        // adding ord - 1 picks the matching digit.
                        if (HotKey(KeyCode.Alpha1 + ord - 1) || HotKey(KeyCode.Keypad1 + ord - 1))
                        {
                            // Returning at once skips the rest of this frame's drawing after the
                            // target is chosen.
                            Resolve(o);
                            return;
                        }
                    }

                    // The invisible button is laid over the whole figure, so a click anywhere on
                    // it picks the foe.
                    if (GUI.Button(area, GUIContent.none, GUIStyle.none))
                    {
                        Resolve(o);
                        return;
                    }
                }
            }

            DrawTurnOrder();
            if (autoFight)
            {
                Box(new Rect(340, 520, 600, 40));
                GUI.Label(new Rect(340, 526, 600, 30), "Quick Battle Mode Activated - Press Space to Interrupt", name);
                return;
            }

            if (busy)
            {
                Box(new Rect(440, 520, 400, 40));
                GUI.Label(new Rect(460, 526, 360, 30), "...", bold);
                return;
            }

            // Guards the order[actor] lookups below, for example when no hero's turn is current.
            if (actor < 0 || actor >= order.Length) return;

            Hero h = Acting;
            Rect cmd = new Rect(290, 466, 610, 120);
            if (pending != Pending.None)
            {
                cmd = new Rect(300, 530, 600, 50);
                Box(cmd);
                bool pickAlly = pending == Pending.SpellAlly || pending == Pending.ItemAlly;
                if (pickAlly)
                {
                    // Only the first four party members get keys 1-4, and dead ones are skipped.
                    for (int a = 0; a < party.Length && a < 4; a++)
                    {
                        if (party[a].Alive && (HotKey(KeyCode.Alpha1 + a) || HotKey(KeyCode.Keypad1 + a)))
                        {
                            ResolveAlly(party[a]);
                            return;
                        }
                    }
                }

                string ask = pickAlly ? "click an ally's card, or press 1-4" : "click a monster, or press its number";
                GUI.Label(new Rect(cmd.x + 14, cmd.y + 12, cmd.width - 160, 26), h.name + ": " + ask, bold);
                if (GUI.Button(new Rect(cmd.xMax - 130, cmd.y + 6, 116, 38), "Cancel", button)) pending = Pending.None;
                return;
            }

            Box(cmd);
            GUI.Label(new Rect(cmd.x + 14, cmd.y + 6, cmd.width - 28, 26), h.name + "'s turn", bold);
            if (spellMenu)
            {
                DrawSpellMenu(h, cmd);
                return;
            }

            if (itemMenu)
            {
                DrawItemMenu(h, cmd);
                return;
            }

            float xCom = cmd.x + 14;
            bool canSpell = h.spells.Exists(sp => h.CanCast(sp));
            bool canItem = h.items.Exists(CombatUsable);
            if (GUI.Button(new Rect(xCom, cmd.y + 40, 80, 44), "Attack", button) || HotKey(KeyCode.A))
            {
                // Clears any item spell chosen earlier before a plain attack.
                castingItem = null;
                BeginAction(Pending.Attack, living);
                return;
            }

            if (GUI.Button(new Rect(xCom + 86, cmd.y + 40, 80, 44), "Mighty", button) || HotKey(KeyCode.M))
            {
                castingItem = null;
                BeginAction(Pending.Mighty, living);
                return;
            }

            // GUI.enabled greys the button but does not stop HotKey, so the key is also gated by
            // canSpell.
            GUI.enabled = canSpell;
            if (GUI.Button(new Rect(xCom + 172, cmd.y + 40, 80, 44), "Spell", button) || (canSpell && HotKey(KeyCode.S)))
            {
                spellMenu = true;
                // Power to invest starts at 1 or more.
                invest = Mathf.Max(1, invest);
                return;
            }

            GUI.enabled = true;
            if (GUI.Button(new Rect(xCom + 258, cmd.y + 40, 80, 44), "Defend", button) || HotKey(KeyCode.D))
            {
                h.defending = true;
                Say(h.name + " braces (+2 DV).");
                Sfx.Play("armorhit", 0.7f, 0.8f);
                Vfx.Spawn("Prefabs/Combat/Shield/ShieldSoftBlue", HeroFxPos(order[actor]), cam, 0.6f, 4f);
                EndHeroTurn();
                return;
            }

            if (GUI.Button(new Rect(xCom + 344, cmd.y + 40, 80, 44), "Flee", button) || HotKey(KeyCode.F))
            {
                Flee();
                return;
            }

            if (GUI.Button(new Rect(xCom + 430, cmd.y + 40, 80, 44), "Quick", button) || HotKey(KeyCode.Q))
            {
                autoFight = true;
                Say("Quick fight: everyone attacks until it's over or someone is badly hurt (Space stops).");
                return;
            }

            GUI.enabled = canItem;
            if (GUI.Button(new Rect(xCom + 516, cmd.y + 40, 80, 44), "Item", button) || (canItem && HotKey(KeyCode.I)))
            {
                itemMenu = true;
                // Only one pick list shows at a time.
                spellMenu = false;
                return;
            }

            GUI.enabled = true;
            // The key-cue row: the command keys in the same column positions.
            var keys = new GUIStyle(small) { fontSize = 12, fontStyle = FontStyle.Bold, clipping = TextClipping.Overflow, wordWrap = false, alignment = TextAnchor.UpperLeft };
            keys.padding = new RectOffset(0, 0, 0, 0);
            keys.margin = new RectOffset(0, 0, 0, 0);
            keys.normal.textColor = new Color(1f, 0.85f, 0.4f, 0.95f);
            // The letters follow the button order, and the 86 px step matches the button spacing.
            string cue = "AMSDFQI";
            for (int k = 0; k < cue.Length; k++)
            {
                GUI.Label(new Rect(xCom + k * 86 + 6, cmd.y + 44, 20, 20), cue[k].ToString(), keys);
            }

            // What the hero fights with, and what the two special commands trade.
            Rect weaponLine = new Rect(cmd.x + 14, cmd.y + 90, cmd.width - 28, 24);
            GUI.Label(weaponLine, "Weapon: " + h.Weapon.Title + "  (AV " + h.WeaponAv + ", " + h.Weapon.dmin + "-" + h.Weapon.dmax + ")   Mighty: -2 AV, +50% damage   Quick: auto-attack", small);
        }

        /// <summary>
        /// Only a KeyDown without Alt or Ctrl counts. Use() consumes the event, so a key can
        /// trigger only one action per event.
        /// </summary>
        private static bool HotKey(KeyCode k)
        {
            Event e = Event.current;
            if (e != null && e.type == EventType.KeyDown && e.keyCode == k && !e.alt && !e.control)
            {
                e.Use();
                return true;
            }

            return false;
        }

        private static bool IsBomb(Item it)
        {
            // Any title ending in "Bomb" counts. A null title never does.
            return it != null && it.Title != null && it.Title.EndsWith("Bomb");
        }

        private bool CombatUsable(Item it)
        {
            if (it == null || it.isWeapon || it.isArmor)
            {
                return false;
            }

            string itemName = it.Title ?? "";
            // A null title is treated as empty. Spell items count only while they are not Empty.
            return it.IsDragonstone || itemName.StartsWith("Healing Pot") || itemName == "Elixir" || IsBomb(it) || IsDragonEye(it) || (!it.Empty && ItemSpell(it) != null);
        }

        private void DrawItemMenu(Hero h, Rect m)
        {
            List<Item> usable = h.items.FindAll(CombatUsable);
            float rowsH = usable.Count * 40f;
            // The list grows upward from the command bar. For example, 3 items give 120 px of
            // rows, a box 164 px high, and a top at m.y - 174.
            Rect box = new Rect(m.x, m.y - 10 - rowsH - 44, m.width, rowsH + 44);
            Box(box);
            GUI.Label(new Rect(box.x + 14, box.y + 8, 300, 26), "Use which item?   (press its number)", small);
            if (GUI.Button(new Rect(box.xMax - 94, box.y + 6, 80, 28), "Back", button))
            {
                itemMenu = false;
            }

            for (int k = 0; k < usable.Count; k++)
            {
                Item it = usable[k];
                SpellDef cast = ItemSpell(it);
                string verb = it.IsDragonstone ? "restores an ally's Power" : IsBomb(it) ? "burns every monster" : it.Title == "Elixir" ? "fully restores an ally" : IsDragonEye(it) ? "calls a Dragon Warrior for the battle  (" + it.charges + "/" + it.maxCharges + ")" : cast != null ? "casts " + cast.name + "  (" + it.charges + "/" + it.maxCharges + ")" : "heals an ally";
                // Only the first nine rows get a key, and only the top-row digits, because Alpha1
                // + 9 is past Alpha9.
                if (GUI.Button(new Rect(box.x + 14, box.y + 40 + k * 40, box.width - 28, 36), "      " + it.Title + "   " + verb, button) || (k < 9 && HotKey(KeyCode.Alpha1 + k)))
                {
                    PickItem(it);
                    return;
                }

                // Drawn after the button so the badge sits on top of it.
                KeyBadge(new Rect(box.x + 22, box.y + 40 + k * 40 + 6, 22, 22), (k + 1).ToString());
            }
        }

        // The numeral a menu row is chosen by, drawn over the row's own button.
        private void KeyBadge(Rect r, string key)
        {
            GUIStyle badge = new GUIStyle(small) { fontSize = 15, fontStyle = FontStyle.Bold, clipping = TextClipping.Overflow, wordWrap = false, alignment = TextAnchor.MiddleCenter };
            badge.normal.textColor = new Color(1f, 0.85f, 0.4f, 0.98f);
            GUI.color = new Color(0f, 0f, 0f, 0.55f);
            GUI.DrawTexture(r, white);
            GUI.color = Color.white;
            GUI.Label(r, key, badge);
        }

        // Healing potions, the Elixir and the Dragonstone ask whose turn it is to get them, bombs
        // land across the field, and spell items open their spell.
        private void PickItem(Item it)
        {
            Hero h = Acting;
            // Every pick starts from a clean item state, with menus closed.
            itemMenu = false;
            combatItem = it;
            castingItem = null;
            spellItemCharged = false;
            // The Dragon Eye acts at once. If UseDragonEye fails, the turn stays with this hero.
            if (IsDragonEye(it))
            {
                combatItem = null;
                if (UseDragonEye(h, it))
                {
                    EndHeroTurn();
                }

                return;
            }

            SpellDef cast = ItemSpell(it);
            // Bombs, Dragonstones, potions and the Elixir never take the spell path, even if
            // ItemSpell returns a spell for them.
            if (cast != null && !IsBomb(it) && !it.IsDragonstone)
            {
                if (!(it.Title ?? "").StartsWith("Healing Pot") && it.Title != "Elixir")
                {
                    PickItemSpell(it, cast);
                    return;
                }
            }

            if (IsBomb(it))
            {
                UseCombatItem(h, it, null);
                EndHeroTurn();
                return;
            }

            // Potions, the Elixir and the Dragonstone wait for an ally to be picked.
            pending = Pending.ItemAlly;
        }

        private void UseCombatItem(Hero h, Item it, Hero ally)
        {
            // An item no longer in the hero's pack does nothing and is not spent.
            if (it == null || !h.items.Contains(it))
            {
                return;
            }

            string name = it.Title;
            if (IsBomb(it))
            {
                Say(h.name + " hurls the " + name + "!");
                Sfx.Play("fireball", 0.9f, 1f);
                // The loop walks a copy, so changes to foes made inside it do not disturb the
                // loop.
                foreach (Monster o in foes.ToArray())
                {
                    if (o.Alive)
                    {
                        // Integer Random.Range excludes its top value, so the damage is 14-28.
                        int damage = UnityEngine.Random.Range(14, 29);
                        o.hp -= damage;
                        Vfx.Spawn("Prefabs/Combat/Sword/Hit/SwordHitCritical/SwordHitRedCritical", FoePos(o), cam, 1f, 4f);
                        FoeHurt(o, damage);
                    }
                }
            }
            else if (it.IsDragonstone)
            {
                // Every branch except the bomb needs a non-null ally.
                ally.power = ally.maxPower;
                Say(h.name + " holds a Dragonstone to " + ally.name + ": Power restored.");
                Sfx.Play("buff", 0.8f, 1f);
                Vfx.Spawn("Prefabs/Combat/Shield/ShieldSoftBlue", HeroFxPos(Array.IndexOf(party, ally)), cam, 0.8f, 4f);
            }
            else if (name == "Elixir")
            {
                ally.health = ally.maxHealth;
                ally.stun = ally.maxStun;
                Say(ally.name + " drinks the Elixir and is fully restored.");
                Sfx.Play("heal", 0.8f, 1f);
            }
            else
            {
                // Heals 12-24.
                ally.Heal(UnityEngine.Random.Range(12, 25));
                Say(ally.name + " drinks the potion and feels better.");
                Sfx.Play("heal", 0.8f, 1f);
            }

            // The item is used up whatever it did. A weapon slot holding it is cleared too.
            h.items.Remove(it);
            if (h.weapon == it)
            {
                h.weapon = null;
            }
        }

        private void DrawSpellMenu(Hero h, Rect m)
        {
            List<SpellDef> ready = h.spells.FindAll(sp => sp.InCombat);
            int perPage = 7;
            // Ceiling of count / 7, never below 1. For example, 15 spells give 3 pages.
            int pages = Mathf.Max(1, (ready.Count + perPage - 1) / perPage);
            // Clamped every frame, so the page stays in range if the spell list has shrunk since
            // the last draw.
            spellPage = Mathf.Clamp(spellPage, 0, pages - 1);
            // With 15 spells on page 3, firstOnPage is 14 and onPage is 1. With no spells, onPage
            // is 0 and GetRange below is empty.
            int firstOnPage = spellPage * perPage, onPage = Mathf.Min(perPage, ready.Count - firstOnPage);
            // Once there is more than one page, the box keeps the height of a full page, so it
            // does not change size as pages turn.
            int rows = pages > 1 ? Mathf.Min(perPage, ready.Count) : onPage;
            Rect box = new Rect(m.x, m.y - 10 - rows * 40 - 44, m.width, rows * 40 + 44);
            Box(box);
            // Power to invest only matters when a variable spell on this page can be cast at all.
            bool investable = ready.GetRange(firstOnPage, onPage).Exists(sp => sp.variable && h.SkillLv(sp.school) > 0);
            if (investable)
            {
                GUI.Label(new Rect(box.x + 14, box.y + 8, 200, 26), "Power to invest:", small);
                if (GUI.Button(new Rect(box.x + 150, box.y + 6, 30, 28), "-", button))
                {
                    invest = Mathf.Max(1, invest - 1);
                }

                GUI.Label(new Rect(box.x + 188, box.y + 8, 30, 26), invest.ToString(), bold);
                if (GUI.Button(new Rect(box.x + 214, box.y + 6, 30, 28), "+", button))
                {
                    // Invest cannot go past the hero's current power.
                    invest = Mathf.Min(h.power, invest + 1);
                }
            }

            if (pages > 1)
            {
                if (GUI.Button(new Rect(box.xMax - 270, box.y + 6, 50, 28), "<", button))
                {
                    spellPage = Mathf.Max(0, spellPage - 1);
                }

                GUI.Label(new Rect(box.xMax - 216, box.y + 8, 70, 26), (spellPage + 1) + "/" + pages, small);
                if (GUI.Button(new Rect(box.xMax - 176, box.y + 6, 50, 28), ">", button))
                {
                    spellPage = Mathf.Min(pages - 1, spellPage + 1);
                }
            }

            if (GUI.Button(new Rect(box.xMax - 94, box.y + 6, 80, 28), "Back", button))
            {
                spellMenu = false;
            }

            if (pages > 1)
            {
                if (HotKey(KeyCode.PageDown))
                {
                    spellPage = Mathf.Min(pages - 1, spellPage + 1);
                }
                else if (HotKey(KeyCode.PageUp))
                {
                    spellPage = Mathf.Max(0, spellPage - 1);
                }
            }

            if (investable)
            {
                if (HotKey(KeyCode.Equals) || HotKey(KeyCode.KeypadPlus))
                {
                    invest = Mathf.Min(h.power, invest + 1);
                }
                else if (HotKey(KeyCode.Minus) || HotKey(KeyCode.KeypadMinus))
                {
                    invest = Mathf.Max(1, invest - 1);
                }
            }

            for (int k = 0; k < onPage; k++)
            {
                SpellDef sp = ready[firstOnPage + k];
                // A variable spell shows the invested power, clamped to 1..MaxInvest, with a
                // MaxInvest of 0 or less treated as 1. For example, invest 5 with MaxInvest 3
                // shows 3.
                int cost = sp.variable ? Mathf.Clamp(invest, 1, Mathf.Max(1, h.MaxInvest(sp))) : sp.power;
                bool castable = h.CanCast(sp);
                GUI.enabled = castable;
                // Only castable rows answer to their number, and the number is the row's place on
                // this page (1-7).
                bool picked = castable && (HotKey(KeyCode.Alpha1 + k) || HotKey(KeyCode.Keypad1 + k));
                // The single | runs GUI.Button even when a number key already picked this row, so
                // the button is still drawn and its control keeps its place in the event.
                if (GUI.Button(new Rect(box.x + 14, box.y + 40 + k * 40, box.width - 28, 36), sp.name + "  (" + cost + " pow)   " + sp.note, button) | picked)
                {
                    PickSpell(sp);
                    return;
                }

                // Reset before the badge so the number is not greyed with a disabled row.
                GUI.enabled = true;
                KeyBadge(new Rect(box.x + 22, box.y + 40 + k * 40 + 6, 22, 22), (k + 1).ToString());
            }

            GUI.enabled = true;
            if (pages > 1)
            {
                GUI.Label(new Rect(box.x + 252, box.y + 8, 86, 26), "PgUp/PgDn", small);
            }
        }

        // Combat numbers float up off whoever they are about, with a dark shadow behind them.
        private void DrawFloaters()
        {
            if (floaters.Count == 0)
            {
                return;
            }

            if (floatStyle == null)
            {
                // Built lazily, since GUI.skin can only be read inside OnGUI.
                floatStyle = new GUIStyle(GUI.skin.label) { fontSize = 30, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, wordWrap = false };
            }

            foreach (Floater f in floaters)
            {
                // At least 160 px wide, otherwise the measured text plus 24 px.
                float width = Mathf.Max(160f, floatStyle.CalcSize(new GUIContent(f.text)).x + 24f);
                // Moving floaters rise 55 px per unit of age. Still ones stay where they are.
                Rect r = new Rect(f.pos.x - width * 0.5f, f.pos.y - 18f - (f.still ? 0f : f.age * 55f), width, 36f);
                // A life of 0 or less means the default 1.3. Alpha is life minus age, so life 0 at
                // age 1.0 gives 0.3.
                float alpha = Mathf.Clamp01((f.life > 0f ? f.life : 1.3f) - f.age);
                floatStyle.normal.textColor = new Color(0f, 0f, 0f, alpha);
                // The shadow is offset 2 px and drawn first so the coloured text lands on top.
                // Both use the one shared style, so its colour is set before each label.
                GUI.Label(new Rect(r.x + 2f, r.y + 2f, r.width, r.height), f.text, floatStyle);
                floatStyle.normal.textColor = new Color(f.color.r, f.color.g, f.color.b, alpha);
                GUI.Label(r, f.text, floatStyle);
            }
        }

        private void DrawDefeat()
        {
            // The rect spans far past both sides of the layout so the red fills the screen.
            GUI.DrawTexture(new Rect(-2000, 0, 5300, 720), redTex);
            GUIStyle big = new GUIStyle(title) { fontSize = 40 };
            GUI.Label(new Rect(140, 250, 1000, 80), "The party has fallen", big);
            GUIStyle hint = new GUIStyle(small) { alignment = TextAnchor.MiddleCenter };
            // There are three texts: permadeath with nobody alive, permadeath with survivors, and
            // no permadeath.
            GUI.Label(new Rect(140, 340, 1000, 40), Permadeath && !AnyHeroLives() ? "Every hero is dead. Press Enter to return to the title screen." : Permadeath ? "Press Enter to be dragged back to the start (half your gold is gone). The fallen stay dead." : "Press Enter to be dragged back to the start (half your gold is gone)", hint);
        }

        // Attributes in order: strength, dexterity, intelligence, spirit, health.
        private bool BuyAttribute(Hero h, int i)
        {
            // Cost per point: strength 1, dexterity 2, intelligence 1, spirit 2, health 2.
            int[] costs = { 1, 2, 1, 2, 2 };
            // Out-of-range indexes are refused before costs is read.
            if (i < 0 || i > 4 || h.charPoints < costs[i])
            {
                return false;
            }

            if (i == 0)
            {
                h.str++;
            }
            else if (i == 1)
            {
                h.dex++;
            }
            else if (i == 2)
            {
                h.intel++;
            }
            else if (i == 3)
            {
                h.spr++;
            }
            else
            {
                h.healthBonus++;
            }

            // Points are paid only after the raise, then the hero's figures are recomputed.
            h.charPoints -= costs[i];
            h.Recompute(false);
            return true;
        }

        // The higher schools of magic need Low Magic first.
        private bool BuySkill(Hero h, Skill s)
        {
            int level = h.SkillLv(s);
            int cost = Rules.SkillCost(s, level);
            bool needsLowMagic = s == Skill.HighMagic || s == Skill.SunMagic || s == Skill.DruidMagic;
            // Merchant can never be bought, and levels stop at 20. The cost comes from the current
            // level.
            if (s == Skill.Merchant || h.charPoints < cost || level >= 20 || (needsLowMagic && h.SkillLv(Skill.LowMagic) <= 0))
            {
                return false;
            }

            h.skills[s] = level + 1;
            h.charPoints -= cost;
            h.Recompute(false);
            return true;
        }

        private string DescribeItem(Hero h, Item it)
        {
            var sb = new StringBuilder();
            bool equipped = it == h.weapon || h.IsWorn(it);
            if (it.isWeapon)
            {
                sb.Append("A weapon. Damage " + it.dmin + "-" + it.dmax + ", fought with the " + Rules.SkillName(it.skill) + " skill" + (it.avBonus != 0 ? ", attack value " + (it.avBonus > 0 ? "+" : "") + it.avBonus : "") + ".\n");
                // The bonus is (str - strReq) / 3 with integer division. For example, strength 17
                // against 10 gives +2.
                sb.Append("Strength above " + it.strReq + " adds bonus damage (" + h.name + " has " + h.str + (h.str < it.strReq ? ", so no bonus" : ", a bonus of +" + ((h.str - it.strReq) / 3)) + ").\n");
                Item inHand = h.Weapon;
                if (!equipped && inHand != null)
                {
                    sb.Append("The " + inHand.Title + " in hand does " + inHand.dmin + "-" + inHand.dmax + ".\n");
                }

                sb.Append(equipped ? "In hand now. Unequip goes back to bare fists." : "Equip puts it in hand.");
            }
            else if (it.isArmor)
            {
                int slot = it.ArmorSlot;
                Item worn = h.WornIn(slot);
                sb.Append("A " + Item.SlotNames[slot] + ". Adds " + it.ac + " to armour class, so blows land less often and do less harm.\n");
                sb.Append("Armour of different kinds stacks: a shield, a helm and a cloak go on over body armour.\n");
                if (worn != null && worn != it)
                {
                    sb.Append("The " + worn.Title + " in that place gives AC " + worn.ac + ".\n");
                }

                sb.Append(equipped ? "Worn now." : "Equip wears it" + (worn != null ? " in place of the " + worn.Title : "") + ".");
            }
            else if (it.IsScroll)
            {
                SpellDef sp = Spells.ForScroll(it.scroll);
                sb.Append("A spell scroll. Reading it teaches the spell for good, and the scroll crumbles.\n");
                if (sp != null)
                {
                    sb.Append(sp.name + ": " + sp.note + ", costs " + sp.Cost + ". Needs " + (sp.school == Skill.LowMagic ? "Low Magic" : Rules.SkillName(sp.school) + " and Low Magic") + (h.spells.Contains(sp) ? ". " + h.name + " already knows it." : h.SkillLv(sp.school) > 0 ? ". " + h.name + " has the skill." : ". " + h.name + " does not have the skill yet."));
                }
                else
                {
                    sb.Append("Its magic is not understood yet; that spell is not in this version.");
                }
            }
            else if (it.IsDragonstone)
            {
                sb.Append("A Dragonstone. Using it restores a character's Power in full; Power never comes back by itself. It is used up.");
            }
            else if (it.Chargeable)
            {
                sb.Append("A magic item with " + it.charges + " of " + it.maxCharges + " charges left." + (MagicUseLabel(it) != null ? " Use it from the sheet." : IsDragonEye(it) ? " In a fight, choose Item (I): a Dragon Warrior answers and fights beside the party for the whole battle. One charge a use." : ItemSpell(it) != null ? " In a fight, choose Item (I) to cast " + ItemSpell(it).name + " from it: no Power or skill needed, one charge a use." : " Its power is not used in this version.") + " The Charger spell fills it again.");
            }
            else
            {
                sb.Append("A curio or plot item with no stats. It may matter in the right place: stand there and choose Use here to try it.");
            }

            if (Assisted)
            {
                string hint = ItemHint(it);
                if (hint != null)
                {
                    sb.Append("\n\n" + hint);
                }
                else if (!it.isWeapon && !it.isArmor && !it.IsScroll && !it.IsDragonstone && !it.Chargeable)
                {
                    sb.Append("\n\nAssisted: no single place is known for this one. Try Use here at anything that looks locked, sealed, broken or empty, and show it to people whose place fits what it is.");
                }
            }

            return sb.ToString();
        }
    }
}
