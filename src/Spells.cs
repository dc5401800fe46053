/*
 * Holds every spell the game knows and turns a written name into one of them. The first-hand
 * spells are named fields gathered into Core, and the rest are built through S into More. All
 * joins the two once, on first use, and ByName and ForScroll both search that joined array.
 * Array.Find returns the first hit, so a Core spell wins over a More spell when both fit.
 * ForScroll strips a scroll's name down to lowercase letters, then tries the alias table, then an
 * exact name, then the start of a name.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace DragonWars
{
    /// Your spell list, split by cost and effect. A Def is what a spell does mechanically.
    public static class Spells
    {
        // ---- The spells you carry open ----
        public static readonly SpellDef MageFire     = new SpellDef { name="Mage Fire", school=Skill.LowMagic, kind=SpellKind.FoeOne,   lo=1,hi=4,variable=true, note="1-4 per power, one foe" };
        /// <summary>
        /// A fixed-cost spell: power is 3 and variable is false, so CanCast needs at least 3 power
        /// and the book shows "3". CostText appends " (3)" to the note.
        /// </summary>
        public static readonly SpellDef Charm        = new SpellDef { name="Charm",     school=Skill.LowMagic, kind=SpellKind.AvOne,    lo=1,hi=2,bonus=1,power=3, note="+1 AV this fight, heals 1-2" };
        /// <summary>
        /// A variable spell leaves power at 0, and Hero.MaxInvest caps one cast at the caster's
        /// power or twice their school level, whichever is less. Brother Tam starts with Low Magic
        /// 1 and Spirit 15, so 30 power, but can put only 2 into a cast.
        /// </summary>
        public static readonly SpellDef LesserHeal   = new SpellDef { name="Lesser Heal", school=Skill.LowMagic, kind=SpellKind.HealOne,   lo=1,hi=2,variable=true, note="heals 1-2 per power" };
        /// <summary>
        /// Luck has no dice; only its bonus of 2 is applied, through the DvOne kind.
        /// </summary>
        public static readonly SpellDef Luck         = new SpellDef { name="Luck",      school=Skill.LowMagic, kind=SpellKind.DvOne,     bonus=2,power=3, note="+2 DV this fight" };
        /// <summary>
        /// FoeAll rolls against every foe, so each point invested counts once per foe.
        /// </summary>
        public static readonly SpellDef ElvarsFire   = new SpellDef { name="Elvar's Fire", school=Skill.HighMagic, kind=SpellKind.FoeAll, lo=1,hi=6,variable=true, note="1-6 per power to every foe" };
        public static readonly SpellDef IceChill     = new SpellDef { name="Ice Chill", school=Skill.HighMagic, kind=SpellKind.FoeOne, lo=1,hi=4,variable=true, note="1-4 per power, one foe" };
        public static readonly SpellDef SunStroke    = new SpellDef { name="Sun Stroke", school=Skill.SunMagic, kind=SpellKind.FoeOne,  lo=1,hi=8,variable=true, note="1-8 per power, one foe" };
        public static readonly SpellDef SunLight     = new SpellDef { name="Sun Light", school=Skill.SunMagic, kind=SpellKind.HealOne,  lo=1,hi=2,variable=true, note="heals 1-2 per power" };
        /// <summary>
        /// AvAll gives the bonus to the whole party, where AvOne (Charm) picks one member.
        /// </summary>
        public static readonly SpellDef HolyAim      = new SpellDef { name="Holy Aim", school=Skill.SunMagic, kind=SpellKind.AvAll,    bonus=2,power=5, note="+2 AV for the party" };
        public static readonly SpellDef ArmorOfLight = new SpellDef { name="Armor of Light", school=Skill.SunMagic, kind=SpellKind.AcOne, bonus=2,power=6, note="+2 AC this fight" };
        public static readonly SpellDef DeathCurse   = new SpellDef { name="Death Curse", school=Skill.DruidMagic, kind=SpellKind.FoeOne, lo=1,hi=3,variable=true, note="1-3 per power, one foe" };
        public static readonly SpellDef GreaterHealing = new SpellDef { name="Greater Healing", school=Skill.DruidMagic, kind=SpellKind.HealOne, lo=1,hi=2,variable=true, note="heals 1-2 per power" };
        /// <summary>
        /// Cure All is fixed at 6 power, yet its 1-8 dice still apply. With variable false the book
        /// shows its cost as "6".
        /// </summary>
        public static readonly SpellDef CureAll      = new SpellDef { name="Cure All", school=Skill.DruidMagic, kind=SpellKind.HealAll, lo=1,hi=8,power=6, note="heal 1-8 for the whole party" };

        /// <summary>
        /// This order is the head of All, so it is also the order in which lookups meet these
        /// spells.
        /// </summary>
        static readonly SpellDef[] Core = { MageFire, Charm, LesserHeal, Luck, ElvarsFire, IceChill, SunStroke, SunLight, HolyAim, ArmorOfLight, DeathCurse, GreaterHealing, CureAll };
        /// <summary>
        /// Short aliases for the schools, so the More table below stays readable.
        /// </summary>
        const Skill Low = Skill.LowMagic, High = Skill.HighMagic, Sun = Skill.SunMagic, Druid = Skill.DruidMagic;

        // ---- The other spells you pick up ----
        static readonly SpellDef[] More = {
            // Low magic
            S("Disarm", Low, SpellKind.DisarmOne, 4, "one foe loses its weapon (claws are unaffected)"),
            S("Mage Light", Low, SpellKind.Field, 2, "light for a while, cast from the sheet", special: "light"),
            S("Zak's Speed", Low, SpellKind.StatAll, 10, "+15 Dexterity for the party this fight", bonus: 15, stat: Stat.Dex),
            S("Prison", Low, SpellKind.StunAll, 8, "pins every foe for the whole fight", turns: 6),
            S("Kill Ray", Low, SpellKind.FoeOne, 15, "10-80 damage, one foe", lo: 10, hi: 80),
            // High magic
            S("Fire Light", High, SpellKind.FoeOne, 0, "1-8 per power, one foe", lo: 1, hi: 8, variable: true),
            S("Poog's Vortex", High, SpellKind.FoeAll, 0, "2-8 per power, every foe", lo: 2, hi: 8, variable: true),
            S("Big Chill", High, SpellKind.FoeAll, 12, "4-24 damage to every foe", lo: 4, hi: 24),
            S("Mystic Might", High, SpellKind.StatOne, 4, "+8 Strength this fight", bonus: 8, stat: Stat.Str),
            S("Cowardice", High, SpellKind.StunAll, 3, "frightened foes lose 2 turns", turns: 2),
            S("Dazzle", High, SpellKind.StunOne, 3, "one foe loses 2 turns", turns: 2),
            S("Reveal Glamour", High, SpellKind.Field, 2, "dispels illusions, cast from the sheet", special: "glamour"),
            S("Vorn's Guard", High, SpellKind.StatAll, 6, "+2 AC for the party this fight", bonus: 2, stat: Stat.Ac),
            S("Sala's Swift", High, SpellKind.StatOne, 5, "+8 Dexterity this fight", bonus: 8, stat: Stat.Dex),
            S("Group Heal", High, SpellKind.HealAll, 6, "heal 1-6 for the whole party", lo: 1, hi: 6),
            S("Air Summon", High, SpellKind.Summon, 4, "conjures an air elemental"),
            S("Earth Summon", High, SpellKind.Summon, 4, "conjures an earth elemental"),
            S("Water Summon", High, SpellKind.Summon, 4, "conjures a water elemental"),
            S("Fire Summon", High, SpellKind.Summon, 4, "conjures a fire elemental"),
            S("Sense Traps", High, SpellKind.Field, 2, "guides you past traps, cast from the sheet", special: "traps"),
            S("Cloak Arcane", High, SpellKind.Field, 4, "+2 AC for the party in the next fights, cast from the sheet", special: "cloak"),
            // Sun magic
            S("Rage of Mithras", Sun, SpellKind.FoeOne, 0, "1-6 per power, one foe at long range", lo: 1, hi: 6, variable: true),
            S("Fire Storm", Sun, SpellKind.FoeAll, 20, "6-36 damage to every foe", lo: 6, hi: 36),
            S("Column of Fire", Sun, SpellKind.StunAll, 5, "flames hold the foes back for 2 turns", turns: 2),
            S("Exorcism", Sun, SpellKind.FoeAll, 5, "6-36 damage to the undead only", lo: 6, hi: 36, undeadOnly: true),
            S("Wrath of Mithras", Sun, SpellKind.FoeAll, 0, "1-4 per power, every foe", lo: 1, hi: 4, variable: true),
            S("Inferno", Sun, SpellKind.FoeAll, 0, "2-6 per power, every foe", lo: 2, hi: 6, variable: true),
            S("Battle Power", Sun, SpellKind.StatAll, 8, "+10 Strength for the party this fight", bonus: 10, stat: Stat.Str),
            S("Mithra's Bless", Sun, SpellKind.StatAll, 5, "+3 DV for the party this fight", bonus: 3, stat: Stat.Dv),
            S("Light Flash", Sun, SpellKind.StunAll, 6, "blinded foes lose 2 turns", turns: 2),
            S("Heal", Sun, SpellKind.HealOne, 4, "heal 2-8", lo: 2, hi: 8),
            S("Major Heal", Sun, SpellKind.HealAll, 6, "heal 1-6 for the whole party", lo: 1, hi: 6),
            S("Charger", Sun, SpellKind.Field, 8, "recharges a magic item, cast from the sheet", special: "charge"),
            S("Disarm Trap", Sun, SpellKind.Field, 2, "springs a trap safely, cast from the sheet", special: "traps"),
            S("Guidance", Sun, SpellKind.Field, 1, "tells you which way you face, cast from the sheet", special: "compass"),
            S("Radiance", Sun, SpellKind.Field, 4, "the best light spell, cast from the sheet", special: "light2"),
            S("Summon Salamander", Sun, SpellKind.Summon, 4, "conjures a salamander"),
            // Druid magic
            S("Fire Blast", Druid, SpellKind.FoeAll, 12, "4-24 damage to every foe", lo: 4, hi: 24),
            S("Insect Plague", Druid, SpellKind.WeakenAll, 4, "foes lose 2 AV and DV this fight", bonus: 2, stat: Stat.Av),
            S("Whirlwind", Druid, SpellKind.StunAll, 4, "the wind pushes foes away for 1 turn", turns: 1),
            S("Scare", Druid, SpellKind.StatAll, 4, "+2 AV for the party this fight", bonus: 2, stat: Stat.Av),
            S("Brambles", Druid, SpellKind.StunAll, 5, "a thorn barrier holds the foes for 1 turn", turns: 1),
            S("Create Wall", Druid, SpellKind.Field, 5, "raises a wall of stone, cast from the sheet", special: "stone"),
            S("Soften Stone", Druid, SpellKind.Field, 6, "removes certain walls, cast from the sheet", special: "stone"),
            S("Beast Call", Druid, SpellKind.Summon, 4, "calls a beast"),
            S("Wood Spirit", Druid, SpellKind.Summon, 4, "raises an ally of wood and bramble"),
            S("Invoke Spirit", Druid, SpellKind.Summon, 4, "summons a friendly spirit"),
        };

        /// <summary>Written spell names that a scribe shortened or misspelled, and the
        /// spells they stand for.</summary>
        static readonly Dictionary<string, string> ScrollAliases = new Dictionary<string, string>
        {
            { "greaterheal", "Greater Healing" }, { "lesserheal", "Lesser Heal" },
            { "healing", "Heal" }, { "majorheal", "Major Heal" },
            { "sunlight", "Sun Light" }, { "dazzlet", "Dazzle" },
            { "armoroflt", "Armor of Light" }, { "mitbless", "Mithra's Bless" },
            { "rageofmit", "Rage of Mithras" }, { "firecolumn", "Column of Fire" },
            { "poogsvortex", "Poog's Vortex" }, { "whirlwind", "Whirlwind" },
            { "insctplague", "Insect Plague" }, { "insectplag", "Insect Plague" },
            { "revglamour", "Reveal Glamour" }, { "salasswift", "Sala's Swift" },
            { "invokespirit", "Invoke Spirit" }, { "watersum", "Water Summon" },
            { "disarmtrap", "Disarm Trap" }, { "sumsalam", "Summon Salamander" }
        };

        /// <summary>
        /// Keeps only letters and lowercases them; spaces, apostrophes, digits and marks all drop
        /// out. "Poog's Vortex" becomes "poogsvortex", and null becomes "".
        /// </summary>
        static string Squash(string t)
        {
            var sb = new System.Text.StringBuilder();
            string src = t ?? "";
            for (int i = 0; i < src.Length; i++)
                if (char.IsLetter(src[i])) sb.Append(char.ToLowerInvariant(src[i]));
            return sb.ToString();
        }

        /// <summary>The spell a written scroll holds, or null when its name fits no spell
        /// of yours. The name is checked against a short list of names a scribe shortened,
        /// then against the spell names themselves, and last as the start of one.</summary>
        public static SpellDef ForScroll(string scrollName)
        {
            // Cuts the name at '@' only when it comes after the first character. A leading '@' is
            // left in, and Squash then drops it as a non-letter.
            int at = scrollName == null ? -1 : scrollName.IndexOf('@');
            // "Mage Fire @3" is cut to "Mage Fire " and squashed to "magefire".
            string key = Squash(at > 0 ? scrollName.Substring(0, at) : scrollName);
            // A name with no letters, or null, matches nothing and returns null before any search.
            if (key.Length == 0) return null;
            string alias;
            // An alias points at a spell's exact written name, so it goes through ByName rather
            // than another squash.
            if (ScrollAliases.TryGetValue(key, out alias)) return ByName(alias);
            // Exact match once case and punctuation are ignored. "magefire" finds Mage Fire here.
            SpellDef exact = Array.Find(All, sp => Squash(sp.name) == key);
            if (exact != null) return exact;
            // A shortened name matches the start of a spell's name. Five letters is the
            // floor: a shorter name would match some spell by chance.
            if (key.Length < 5) return null;
            // Prefix match in All order. "Kill R" squashes to "killr", five letters, the start of
            // "killray", so it returns Kill Ray.
            return Array.Find(All, sp => Squash(sp.name).StartsWith(key));
        }

        /// <summary>
        /// Builds one row of More. Arguments left out take the defaults here: no dice, a fixed
        /// cost, stat Av, no turns and no special code.
        /// </summary>
        static SpellDef S(string name, Skill school, SpellKind kind, int power, string note,
                          int lo = 0, int hi = 0, bool variable = false,
                          int bonus = 0, Stat stat = Stat.Av, int turns = 0,
                          string special = null, bool undeadOnly = false)
        {
            // Entries such as "Fire Light" pass 0 as power with variable true. Their cost then
            // comes from the caster's investment, and the book shows "1+".
            return new SpellDef { name = name, school = school, kind = kind, power = power, note = note,
                lo = lo, hi = hi, variable = variable, bonus = bonus, stat = stat, turns = turns,
                special = special, undeadOnly = undeadOnly };
        }

        /// <summary>Every spell, the ones you carry open first.</summary>
        public static SpellDef[] All
        {
            // Builds the joined array on the first read and keeps it in all. Every later call
            // returns that same array, so callers all share the same SpellDef objects.
            get
            {
                if (all == null)
                {
                    // Core goes first, so ForScroll and ByName meet the first-hand spells before
                    // the ones picked up later.
                    var list = new List<SpellDef>(Core);
                    list.AddRange(More);
                    all = list.ToArray();
                }
                return all;
            }
        }
        /// <summary>
        /// Stays null until All is first read.
        /// </summary>
        static SpellDef[] all;

        /// <summary>Find a spell by name (used for scrolls and items).</summary>
        public static SpellDef ByName(string name)
        {
            // An exact, case-sensitive name with no squashing, unlike ForScroll. Returns the first
            // match, or null when nothing fits.
            return Array.Find(All, s => s.name == name);
        }
    }

}
