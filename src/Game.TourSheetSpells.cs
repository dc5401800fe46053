/*
 * Runs a coroutine that drives the character sheet's arrange and spell tabs on map 70, appending
 * what it finds as text lines to logPath. It gives the third hero a fixed set of nine items and
 * captures the item list and four item details. It then captures the sheets after AutoArrange
 * before undoing it, and checks that each listed scroll name resolves through Spells.ForScroll.
 * The fourth hero is given every spell to capture two spell pages and cast three field spells.
 * Last, a combat is started and every combat spell is cast against a living foe, with exceptions
 * counted rather than ending the run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.SceneManagement;
using Random = UnityEngine.Random;

namespace DragonWars
{
    public partial class Game
    {
        // ------------------- sheet ordering and spell tour -------------------
        // Drives the sheet's arrange and spell tabs through captures.

        IEnumerator Tour_OrderAndSpells(string logPath)
        {
            state = State.Explore;
            SetPaused(false);
            placesOpen = false;
            tourHideHud = false;
            LoadMap(Array.FindIndex(file.maps, m => m.id == 70), -1, -1);
            yield return new WaitForSecondsRealtime(0.8f);

            // --- arrange ---
            beatOpenFlag = false;
            beatsSeen.Add("dilmun");
            // Needs at least three heroes; clearing the list fixes the slot order below: 0
            // Sunlight, 1 Shield, 2 Dragon Ston, 3 Helm, 4 Healing, 5 Cloak Arcane, 6 Chain Arm.,
            // 7 Pretty Key, 8 Battle Axe.
            Hero mage = party[2];
            mage.items.Clear();
            mage.items.Add(Face("Sunlight", false, 0, true));
            mage.items.Add(Face("Shield@&", true, 2, false));
            mage.items.Add(Face("Dragon Ston", false, 0, false));
            mage.items.Add(Face("Helm", true, 1, false));
            mage.items.Add(Face("Healing@#", false, 0, true));
            mage.items.Add(Face("Cloak Arcane", false, 0, true));
            mage.items.Add(Face("Chain Arm.@#", true, 7, false));
            // Index 6 is the Chain Arm. face added just above, so it is equipped as armour before
            // the stats are recomputed.
            mage.armor = mage.items[6];
            mage.items.Add(new Item { name = "Pretty Key", scroll = "" });
            mage.items.Add(new Item
            {
                name = "Battle Axe", isWeapon = true, skill = Skill.Axes,
                dmin = 3, dmax = 12, strReq = 12, scroll = ""
            });
            // Runs after the items and armour are set, so the derived stats shown on the sheet
            // include them.
            mage.Recompute(true);
            sheetHero = 2;
            sheetOpen = true;
            yield return new WaitForSecondsRealtime(0.5f);
            yield return ShotTo("E:/Unity/DragonWars/Tour/sheet_list.png");
            // Slots 6, 4, 2 and 8 are the chain armour, the Healing scroll, the Dragon Ston and
            // the Battle Axe.
            foreach (int slot in new[] { 6, 4, 2, 8 })
            {
                detailItem = mage.items[slot];
                yield return new WaitForSecondsRealtime(0.3f);
                yield return ShotTo("E:/Unity/DragonWars/Tour/sheet_item" + slot + ".png");
                // Newlines in the description become " | " so each description stays on one log
                // line.
                File.AppendAllText(logPath, "describe " + mage.items[slot].Title
                    + ": " + DescribeItem(mage, mage.items[slot]).Replace("\n", " | ") + "\n");
            }
            // Logs sheetHero as it is at each call, so "before" and "undone" record hero 2 and
            // "after" records hero 0, because sheetHero is switched first.
            Action<string> label = tag => File.AppendAllText(logPath, tag + " arrange, hero " + sheetHero + "\n");
            label("before");
            // The arranged sheets of hero 0 and then hero 2 are captured before UndoArrange
            // restores the previous order.
            AutoArrange();
            sheetHero = 0;
            yield return new WaitForSecondsRealtime(0.4f);
            label("after");
            yield return ShotTo("E:/Unity/DragonWars/Tour/sheet_arranged0.png");
            sheetHero = 2;
            yield return new WaitForSecondsRealtime(0.3f);
            yield return ShotTo("E:/Unity/DragonWars/Tour/sheet_arranged2.png");
            UndoArrange();
            label("undone");

            // every scroll name must map back to a spell through Spells.ForScroll
            string[] sites = (
                "Air Summon|Armor of Lt.|Battle Power|Beast Call@\"|Big Chill@#|Brambles@\"|Charger|Charm@$" +
                "|Cloak Arcane|Cowardice|Create Wall@|Cure All|Dazzle@#|DazzleT|Death Curse@|Disarm Trap" +
                "|Disarm@$|Earth Summon|Elvar's Fire|Exorcism@&|Fire Blast@\"|Fire Column|Fire Light@#|Fire Storm@$" +
                "|Fire Summon|Greater Heal|Group Heal@#|Guidance|Healing@#|Holy Aim|Ice Chill@#|Inferno" +
                "|Insct.Plague|Insect Plag.|InvokeSpirit|Kill Ray@$|Lesser Heal@|Luck@$|Mage Fire@#|Mage Light" +
                "|Major Heal.@|Mit. Bless|Mystic Might|Poogs Vortex|Radiance|Rage of Mit.|Rev. Glamour|Sala's Swift" +
                "|Scare@&|Sense Traps@|Soften Stone|Sum. Salam.|Sun Stroke|Sunlight|Vorn's Guard|Water Sum.@#" +
                "|Whirl Wind|Wood Spirit@|Zak's Speed@").Split('|');
            // Counts the names for which ForScroll returns null; with two misses the summary reads
            // (sites.Length - 2)/sites.Length.
            int missed = 0;
            foreach (string text in sites)
                if (Spells.ForScroll(text) == null) { missed++; File.AppendAllText(logPath, "UNMAPPED scroll " + text + "\n"); }
            File.AppendAllText(logPath, "scrolls mapped: " + (sites.Length - missed) + "/" + sites.Length + ", spells in game " + Spells.All.Length + "\n");

            // --- spells ---
            Hero vex = party[3];
            vex.spells.Clear();
            // Needs a fourth hero; it is given every spell and 60 power so that every page has
            // entries and each cast has power to spend.
            vex.spells.AddRange(Spells.All);
            vex.power = vex.maxPower = 60;
            // The first hero drops to 10 health so that the Heal cast further down has something
            // to restore in the logged health.
            vex.health = 3; party[0].health = 10;
            // Level 4 in each of the four magic disciplines.
            foreach (Skill discipline in new[] { Skill.LowMagic, Skill.HighMagic, Skill.SunMagic, Skill.DruidMagic })
                vex.skills[discipline] = 4;
            vex.health = vex.maxHealth;
            sheetHero = 3;
            detailItem = null;
            // The spell shown in detail on page 0 is also the first field spell cast.
            detailSpell = Spells.ByName("Cloak Arcane");
            sheetSpellPage = 0;
            yield return new WaitForSecondsRealtime(0.4f);
            yield return ShotTo("E:/Unity/DragonWars/Tour/sheet_spells1.png");
            // field: one cast per field spell, verify its effect shows up
            CastField(vex, detailSpell, false);
            File.AppendAllText(logPath, "cast Cloak Arcane: cloakSteps " + cloakSteps + " power " + vex.power + "\n");
            CastField(vex, Spells.ByName("Mage Light"), false);
            File.AppendAllText(logPath, "cast Mage Light: lightSteps " + lightSteps + "\n");
            CastField(vex, Spells.ByName("Heal"), false);
            File.AppendAllText(logPath, "cast Heal: T-Rex " + party[0].health + "/" + party[0].maxHealth + "\n");
            sheetSpellPage = 1;
            detailSpell = Spells.ByName("Summon Salamander");
            yield return new WaitForSecondsRealtime(0.4f);
            yield return ShotTo("E:/Unity/DragonWars/Tour/sheet_spells2.png");
            // The sheet is closed before combat starts.
            sheetOpen = false;
            // combat spells, one at a time, against a living foe
            StartCombat();
            yield return new WaitForSecondsRealtime(0.6f);
            int cast = 0, errors = 0;
            foreach (SpellDef def in Spells.All)
            {
                if (!def.InCombat) continue;
                // A fresh foe from Bestiary.Surface[3] is added whenever none is alive, so a spell
                // that kills the target still leaves one for the next cast.
                if (!foes.Exists(x => x.Alive)) foes.Add(new Monster(Bestiary.Surface[3]));
                // An exception is logged with the spell's name and counted in errors, and the loop
                // moves on to the next spell.
                try
                {
                    // Power is reset to 60 before each cast, so costs never add up across the
                    // loop.
                    vex.power = 60;
                    // Variable spells are cast at level 2 and the others at their own power, aimed
                    // at the first living foe with the first hero as the ally.
                    CastSpell(vex, def, def.variable ? 2 : def.power, foes.Find(x => x.Alive), party[0]);
                    cast++;
                }
                catch (Exception e) { errors++; File.AppendAllText(logPath, "CAST ERROR " + def.name + ": " + e.Message + "\n"); }
            }
            // The first hero's buff totals show what the casts that took the ally target left
            // behind.
            File.AppendAllText(logPath, "combat spells cast " + cast + ", errors " + errors + "; buffs on T-Rex: str " + party[0].buffStr + " dex " + party[0].buffDex + " ac " + party[0].buffAc + " av " + party[0].buffAv + " dv " + party[0].buffDv + "\n");
            foes.Clear();
            ClearActors();
            // Foes and actors are cleared and exploration is restored, so the next tour step
            // starts outside combat.
            state = State.Explore;
        }
    }
}
