using System;
using UnityEngine;

namespace DragonWars
{
    /// Items do not live in prefabs; they are simple records you can read from data.
    [Serializable]
    public class Item
    {
        public string name;
        public bool isWeapon, isArmor, dragonstone;
        public Skill skill = Skill.Fistfighting;          // weapon skill
        public string scroll;                      // name of the spell this scroll teaches, if any
        public int dmin, dmax;                     // weapon damage
        public int strReq;                         // strength to use it well
        public int avBonus;                        // weapon attack bonus
        public int ac;                             // armor protection.
        /// <summary>
        /// charges starts at -1, so a chargeable item counts as Empty until charges is set above 0.
        /// </summary>
        public int maxCharges, charges = -1;       // magic items: 0 maximum = not chargeable.
        public bool Chargeable { get { return maxCharges > 0; } }
        public bool Empty { get { return maxCharges > 0 && charges <= 0; } }
        public bool IsScroll { get { return !string.IsNullOrEmpty(scroll); } }

        /// <summary>
        /// Anything whose name starts with "Dragon Ston" counts too, even without the flag.
        /// </summary>
        public bool IsDragonstone { get { return dragonstone || (name != null && name.StartsWith("Dragon Ston")); } }

        /// <summary>The thing itself, left of the marks its maker stamped on it.</summary>
        public string Title { get { if (IsDragonstone) return "Dragonstone"; int at = name == null ? -1 : name.IndexOf('@'); return at > 0 ? name.Substring(0, at).TrimEnd() : name; } }

        /// <summary>Which body place a garment goes in: 0 body, 1 shields, 2 heads, 3 cloaks.</summary>
        public int ArmorSlot
        {
            get
            {
                string n = name ?? "";
                bool Has(string w) { return n.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0; }
                // Checked in this order, as case-insensitive substrings: a name holding both
                // "Shield" and "Helm" goes in the shield place. Every other name, weapons
                // included, lands in 0.
                if (Has("Shield") || Has("Buckler")) return 1;
                if (Has("Helm") || Has("Coif") || Has("Casque")) return 2;
                if (Has("Cloak")) return 3;
                return 0;
            }
        }

        /// <summary>The names of the places a garment goes, by ArmorSlot.</summary>
        public static readonly string[] SlotNames = { "body armour", "shield", "helm", "cloak" };

        /// <summary>What a shopkeeper's shelf says about a thing: the blow a blade deals,
        /// the armour a piece gives, the spell a scroll holds, or what a chargeable item
        /// can still do.</summary>
        public string Blurb
        {
            get
            {
                // The first test that holds decides, so a scroll is never described as a weapon.
                if (IsScroll) return "teaches " + scroll;
                if (IsDragonstone) return "restores a character's Power";
                // The skill prints as its raw enum name. The Broken Bottle reads "1-3 dmg, Swords,
                // AV +1, STR 6".
                if (isWeapon) return dmin + "-" + dmax + " dmg, " + skill + (avBonus != 0 ? ", AV " + (avBonus > 0 ? "+" : "") + avBonus : "") + ", STR " + strReq;
                if (isArmor) return "AC " + ac;
                return Chargeable ? charges + "/" + maxCharges + " charges" : "";
            }
        }
    }

    /// Stock items and random minor finds.
    public static class Items
    {
        public static Item Dragonstone() { return new Item { name = "Dragonstone", dragonstone = true }; }

        /// <summary>A random minor find.</summary>
        public static Item Random(float dragonstoneChance)
        {
            if (UnityEngine.Random.value < dragonstoneChance) return Dragonstone();
            // The int Range excludes its top, so every index of Scraps can come up.
            Item s = Scraps[UnityEngine.Random.Range(0, Scraps.Length)];
            // A fresh copy, so changes to the find never touch the shared Scraps row. Scroll and
            // charges keep their defaults.
            return new Item { name = s.name, isWeapon = s.isWeapon, isArmor = s.isArmor, skill = s.skill, dmin = s.dmin, dmax = s.dmax, strReq = s.strReq, avBonus = s.avBonus, ac = s.ac };
        }

        public static readonly Item Fists = new Item { name = "Fists", isWeapon = true, skill = Skill.Fistfighting, dmin = 1, dmax = 3, strReq = 6 };
        public static readonly Item[] Scraps = {
            new Item { name="Stick", isWeapon=true, skill=Skill.Maces, dmin=1, dmax=3, strReq=8 },
            new Item { name="Rusty Knife", isWeapon=true, skill=Skill.Swords, dmin=1, dmax=4, strReq=8 },
            new Item { name="Broken Bottle", isWeapon=true, skill=Skill.Swords, dmin=1, dmax=3, strReq=6, avBonus=1 },
            new Item { name="Sling", isWeapon=true, skill=Skill.Thrown, dmin=1, dmax=4, strReq=6 },
            new Item { name="Cudgel", isWeapon=true, skill=Skill.Maces, dmin=2, dmax=5, strReq=11 },
            new Item { name="Rope-belted Rags", isArmor=true, ac=1 },
            new Item { name="Leather Scraps", isArmor=true, ac=2 }
        };
    }

}
