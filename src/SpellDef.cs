using UnityEngine;

namespace DragonWars
{
    /// <summary>A single row in a spell book: a name, a magic, its cost and its dice.</summary>
    public class SpellDef
    {
        public string name;
        public Skill school;                  // the magic it belongs to
        public SpellKind kind;                // how it targets and what it does
        public int power;                     // fixed power cost (unused when variable)
        public string note;                   // shown in the book
        public int lo, hi;                    // dice: damage, healing, or bonuses
        public bool variable;                 // spend power to increase dice
        public int bonus;                     // buff amount
        public Stat stat;                     // what the buff means
        public int turns;                     // stun for so many enemy turns
        public string special;                // field spells: the code of the effect
        public bool undeadOnly;               // damages undead targets only
        /// <summary>
        /// Only Field spells stay out of combat, and CanCast refuses them.
        /// </summary>
        public bool InCombat { get { return kind != SpellKind.Field; } }
        /// <summary>
        /// A Summon never varies its cost, even if marked variable.
        /// </summary>
        public bool VaryCost { get { return variable && InCombat && kind != SpellKind.Summon; } }
        /// <summary>
        /// Fixed-cost spells show their price after the note, so Disarm ends in "(4)". Spells whose
        /// cost varies show the note alone.
        /// </summary>
        public string CostText { get { return VaryCost ? note : note + " (" + power + ")"; } }
        /// <summary>The price as the book shows it: the fixed cost, or 1+ for a spell whose cost varies.</summary>
        public string Cost { get { return VaryCost ? "1+" : power.ToString(); } }
        /// <summary>Cast at one chosen foe.</summary>
        public bool NeedsFoe { get { return kind == SpellKind.FoeOne || kind == SpellKind.WeakenOne || kind == SpellKind.StunOne || kind == SpellKind.DisarmOne; } }
        /// <summary>Cast on one chosen member of the party.</summary>
        public bool NeedsAlly { get { return kind == SpellKind.HealOne || kind == SpellKind.AvOne || kind == SpellKind.DvOne || kind == SpellKind.AcOne || kind == SpellKind.StatOne; } }
    }

    /// <summary>What casting a spell does.</summary>
    public enum SpellKind
    {
        FoeOne,    // damage one chosen foe
        FoeAll,    // damage every foe
        HealOne,   // restore health to one character
        HealAll,   // restore health to everyone
        AvOne,     // +attack value for one character this fight
        AvAll,     // +attack value for the party this fight
        DvOne,     // +defence value for one character this fight
        AcOne,     // +armour class for one character this fight
        StatOne,   // +ability for one character this fight
        StatAll,   // +ability for the party this fight
        WeakenAll, // -attack value and -defence value for every foe this fight
        WeakenOne, // -attack value and -defence value for one foe this fight
        StunAll,   // stops the foes for a few of their turns
        StunOne,   // stops one foe for a few of their turns
        DisarmOne, // the foe's weapon is knocked clear out of its hand
        Field,     // cast from the sheet, outside combat, for the thing it does
        Summon     // conjures a creature to fight from now on
    }
}
