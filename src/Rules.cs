using System;
using System.Collections.Generic;
using UnityEngine;

namespace DragonWars
{
    /// The skills. Each value doubles as the byte offset of its level in a party member's
    /// script record (32..58): the skills that can be used at a spot come first (32..45),
    /// then the weapons and the four schools of magic, each group in the order of the
    /// version 1 save list (OldSkillId) with the later skills after their kin.
    public enum Skill
    {
        Bandage = 32, Lockpick, Climb, Hiding, Tracker, Swim, Bureaucracy, Pickpocket,
        CaveLore, ForestLore, MountainLore, TownLore, ArcaneLore, Merchant,
        Fistfighting, Swords, Maces, Axes, Flails, TwoHanders, Bows, Crossbows, Thrown,
        LowMagic, HighMagic, SunMagic, DruidMagic
    }

    /// What a spell raises or lowers.
    public enum Stat { Av, Dv, Ac, Str, Dex }

    /// <summary>Rules that need no screen: the chance of a hit, the price of a skill and
    /// the experience each level needs.</summary>
    public static class Rules
    {
        /// Training point costs: the first level of a skill costs the first figure,
        /// each level after it the second.
        public static int SkillCost(Skill s, int currentLevel)
        {
            int first, each;
            switch (s)
            {
                case Skill.LowMagic: first = 5; each = 2; break;
                case Skill.DruidMagic: case Skill.HighMagic: case Skill.SunMagic: first = 10; each = 2; break;
                case Skill.Bandage: case Skill.Hiding: case Skill.Lockpick:
                case Skill.Axes: case Skill.Flails: case Skill.Maces: case Skill.Swords:
                case Skill.TwoHanders: case Skill.Bows: case Skill.Crossbows: case Skill.Thrown:
                    first = 2; each = 2; break;
                default: first = 1; each = 1; break;
            }
            // Only level 0 is special: Sun Magic costs 10 to learn, then 2 for every later level.
            return currentLevel == 0 ? first : each;
        }

        public static string SkillName(Skill s)
        {
            // The loop would give "Two Handers", so this one name is set by hand.
            if (s == Skill.TwoHanders) return "Two-handers";
            System.Text.StringBuilder sb = new System.Text.StringBuilder(s.ToString());
            // Walking backwards keeps each insert from shifting letters not yet checked, so
            // "TownLore" becomes "Town Lore". Index 0 is skipped so no leading space appears.
            for (int i = sb.Length - 1; i > 0; i--)
                if (char.IsUpper(sb[i])) sb.Insert(i, ' ');
            return sb.ToString();
        }

        // Training point costs of the attributes.
        public const int StrCost = 1, IntCost = 1, DexCost = 2, SprCost = 2, HealthCost = 2;

        /// <summary>
        /// 0.55 at equal values, plus 0.07 per point of difference: AV 8 against DV 5 gives 0.76.
        /// The ceiling is reached 6 points ahead, the floor 7 behind.
        /// </summary>
        public static float HitChance(int av, int dv) { return Mathf.Clamp(0.55f + 0.07f * (av - dv), 0.1f, 0.95f); }

        /// <summary>Experience needed at each level.</summary>
        public static readonly int[] XpTable = { 100, 300, 600, 1000, 1500, 2100, 2800, 3600, 4500, 5500, 6600 };
    }

    /// A party member, with stats, skills, spells, gear and points.
    public class Hero
    {
        public string name;
        public Color color;
        public int level = 1;
        public readonly Dictionary<Skill, int> skills = new Dictionary<Skill, int>();
        public readonly List<SpellDef> spells = new List<SpellDef>();
        public readonly List<Item> items = new List<Item>();

        public int str = 10, dex = 10, intel = 10, spr = 10;
        public int health, maxHealth, stun, maxStun, power, maxPower;
        public int xp;
        public int charPoints;      // unspent training points
        public int healthBonus;     // added to maximum Health
        public bool permaDead;      // slain outright
        public bool summoned;       // a summoned creature: stays conscious without Stun
        public int life;

        public bool companion;

        public Item weapon, armor;
        // What else the hero wears. A garment sits in its own place, the body apart, so a
        // cloak and a helm can both be worn over armour.
        public Item shield, helm, cloak;
        public bool Alive { get { return health > 0; } }
        /// <summary>
        /// Alive with no Stun left means knocked out. Only summoned creatures stay up then.
        /// </summary>
        public bool Conscious { get { return health > 0 && (stun > 0 || summoned); } }
        /// Experience needed for the next level, from the table.
        public int XpToNext { get { return Rules.XpTable[Mathf.Clamp(level - 1, 0, Rules.XpTable.Length - 1)]; } }

        /// <summary>This character's level in a skill, 0 when untrained.</summary>
        public int SkillLv(Skill s)
        {
            int v;
            return skills.TryGetValue(s, out v) ? v : 0;
        }

        /// <summary>
        /// The shared Fists item stands in when nothing is wielded.
        /// </summary>
        public Item Weapon { get { return weapon ?? Items.Fists; } }
        // Attack value and armour, built from a character's stats and gear.

        /// A character's base attack, from Dexterity.
        public int BaseAv { get { return (dex + buffDex) / 4; } }
        /// <summary>
        /// The same Dexterity quarter as BaseAv: Dexterity 14 gives 3, or 5 while defending.
        /// </summary>
        public int Dv { get { return (dex + buffDex) / 4 + buffDv + (defending ? 2 : 0); } }
        public int Ac { get { return ArmorValue + buffAc; } }

        /// <summary>The protection of everything worn.</summary>
        public int ArmorValue
        {
            get
            {
                return (armor != null ? armor.ac : 0) + (shield != null ? shield.ac : 0)
                     + (helm != null ? helm.ac : 0) + (cloak != null ? cloak.ac : 0);
            }
        }

        /// <summary>The garment worn in a place (see Item.ArmorSlot).</summary>
        public Item WornIn(int slot)
        {
            switch (slot)
            {
                case 3: return cloak;
                case 2: return helm;
                case 1: return shield;
            }
            // Any slot other than 1 to 3 answers with the body armour.
            return armor;
        }

        public bool IsWorn(Item it)
        {
            // Compares references, so an equal-looking copy doesn't count as worn.
            return it != null && (it == armor || it == shield || it == helm || it == cloak);
        }

        /// <summary>Puts a garment on in its own place, replacing whatever was there.</summary>
        public void Wear(Item it)
        {
            // it must not be null. Nothing checks isArmor or that the item is carried, and any
            // name not matched goes on the body.
            switch (it.ArmorSlot)
            {
                case 1: shield = it; return;
                case 2: helm = it; return;
                case 3: cloak = it; return;
                default: armor = it; return;
            }
        }

        public void TakeOff(Item it)
        {
            if (armor == it) armor = null;
            if (shield == it) shield = null;
            if (helm == it) helm = null;
            if (cloak == it) cloak = null;
        }

        /// <summary>Takes off anything worn that is no longer carried.</summary>
        public void PruneWorn()
        {
            // Item doesn't override Equals, so Contains looks for this very object.
            if (armor != null && !items.Contains(armor)) armor = null;
            if (shield != null && !items.Contains(shield)) shield = null;
            if (helm != null && !items.Contains(helm)) helm = null;
            if (cloak != null && !items.Contains(cloak)) cloak = null;
        }

        public int WornCount
        {
            get { return (armor != null ? 1 : 0) + (shield != null ? 1 : 0) + (helm != null ? 1 : 0) + (cloak != null ? 1 : 0); }
        }

        public string WornText
        {
            get
            {
                var names = new List<string>();
                foreach (Item it in new Item[] { armor, shield, helm, cloak })
                    if (it != null) names.Add(it.Title);
                return names.Count != 0 ? string.Join(", ", names) : "none";
            }
        }

        public int buffAv, buffDv, buffAc, buffStr, buffDex;
        public bool defending;
        public int bandageWait;
        const int StartBonusPoints = 5;

        public static Hero[] StartingParty()
        {
            // The four starting heroes, each given the starting bonus points.
            return WithBonus(
                Make("Aldric", new Color(0.9f, 0.45f, 0.3f), 17, 14, 8, 10,
                     Skill.Maces, 1, Skill.Fistfighting, 1, Skill.Climb, 1),
                Make("Mira", new Color(0.45f, 0.85f, 0.4f), 11, 17, 11, 10,
                     Skill.Lockpick, 1, Skill.Hiding, 1, Skill.Swords, 1, Skill.TownLore, 1),
                Make("Brother Tam", new Color(0.95f, 0.9f, 0.5f), 11, 10, 11, 15,
                     Skill.Bandage, 1, Skill.LowMagic, 1, Skill.SunMagic, 1,
                     Spells.LesserHeal, Spells.SunLight, Spells.SunStroke),
                Make("Zeva", new Color(0.6f, 0.5f, 1f), 8, 8, 16, 13,
                     Skill.LowMagic, 2, Skill.ArcaneLore, 1,
                     Spells.MageFire, Spells.Charm, Spells.Luck));
        }

        static Hero[] WithBonus(params Hero[] heroes)
        {
            foreach (Hero h in heroes) h.charPoints += StartBonusPoints;
            return heroes;
        }

        public static Hero Make(string name, Color color, int str, int dex, int intel, int spr, params object[] skillAndSpells)
        {
            Hero h = new Hero { name = name, color = color, str = str, dex = dex, intel = intel, spr = spr };
            for (int i = 0; i < skillAndSpells.Length; i++)
            {
                var arg = skillAndSpells[i];
                if (arg is Skill)
                {
                    Skill s = (Skill)arg;
                    // A Skill must be followed by its level as a boxed int, which ++i consumes.
                    // Arguments of other types are skipped.
                    h.skills[s] = (int)skillAndSpells[++i];
                }
                else if (arg is SpellDef)
                {
                    h.spells.Add((SpellDef)arg);
                }
            }
            // Fills Health, Stun and Power to their new maxima.
            h.Recompute(true);
            return h;
        }

        /// Recompute maxima from stats and skills, without refilling points.
        public void UpdateMaxima()
        {
            // Unlike Recompute, this floors each maximum at 1 and only clamps current points down.
            // Strength 10 and Spirit 10 give Health 30 and Stun 15.
            maxHealth = Mathf.Max(1, str + spr + 10 + healthBonus);
            maxStun = Mathf.Max(1, maxHealth / 2);
            // A level in any school, not only Low Magic, gives Power of twice Spirit.
            maxPower = (SkillLv(Skill.LowMagic) + SkillLv(Skill.HighMagic) + SkillLv(Skill.SunMagic) + SkillLv(Skill.DruidMagic)) > 0 ? spr * 2 : 0;
            health = Mathf.Min(health, maxHealth);
            stun = Mathf.Min(stun, maxStun);
            power = Mathf.Min(power, maxPower);
        }

        /// <summary>An attack by the weapon's own skill.</summary>
        public int WeaponAv { get { return BaseAv + SkillLv(Weapon.skill) + Weapon.avBonus + buffAv; } }
        /// <summary>A spell's attack value in its school.</summary>
        public int SpellAv(Skill school) { return BaseAv + SkillLv(school) + (intel - 10) / 4 + buffAv; }

        /// <summary>The most power one cast of a spell takes: a variable spell takes up to
        /// the caster's power, capped at twice the skill level in its school; a fixed
        /// spell takes its own cost.</summary>
        public int MaxInvest(SpellDef sp)
        {
            // With Power 12 and Sun Magic 3, a variable spell takes 6 at most.
            return sp.variable ? Mathf.Min(power, 2 * SkillLv(sp.school)) : sp.power;
        }

        /// Whether this character knows Low Magic.
        public bool KnowsMagic { get { return SkillLv(Skill.LowMagic) > 0; } }

        /// Whether this character can cast the spell in a fight: they must know magic,
        /// have a level in its school, be conscious, and have enough power for one use.
        public bool CanCast(SpellDef sp)
        {
            // Low Magic is needed even for a spell of another school. Field spells never pass.
            if (!sp.InCombat || !Conscious || !KnowsMagic || SkillLv(sp.school) <= 0 || MaxInvest(sp) < (sp.variable ? 1 : sp.power)) return false;
            return power >= (sp.variable ? 1 : sp.power);
        }

        /// <summary>Recomputes Health and other points from stats and skills. With fill, restores points on level-up.</summary>
        public void Recompute(bool fill)
        {
            int oldMax = maxHealth, oldMaxPower = maxPower;
            maxHealth = str + spr + 10 + healthBonus;
            maxStun = maxHealth / 2;
            maxPower = (SkillLv(Skill.LowMagic) + SkillLv(Skill.HighMagic) + SkillLv(Skill.SunMagic) + SkillLv(Skill.DruidMagic)) > 0 ? spr * 2 : 0;
            if (fill) { health = maxHealth; stun = maxStun; power = maxPower; return; }
            // Without fill, Health and Power move by the same amount as their maxima. A maximum
            // raised from 30 to 32 also raises 20 Health to 22. Stun is only clamped.
            health += maxHealth - oldMax;
            power += maxPower - oldMaxPower;
            stun = Mathf.Min(stun, maxStun);
        }

        /// <summary>Rolls weapon damage plus the strength bonus; mighty deals half again, plus one.</summary>
        public int RollDamage(bool mighty)
        {
            Item w = Weapon;
            // The +1 makes dmax reachable, because the int Range excludes its top. Each full 3
            // points of Strength over strReq add 1: Strength 17 with a Stick adds 3.
            int dmg = UnityEngine.Random.Range(w.dmin, w.dmax + 1) + Mathf.Max(0, (str + buffStr) - w.strReq) / 3;
            // Mathf.RoundToInt sends halves to the even number. 4 becomes 7, but 3 gives 4.5,
            // which rounds to 4, plus one makes 5.
            return mighty ? Mathf.RoundToInt(dmg * 1.5f) + 1 : dmg;
        }

        /// <summary>Physical damage: a hit lowers Health and Stun by the same amount, less Armor,
        /// but always at least 1. Returns the damage they actually took.</summary>
        public int TakeHit(int raw)
        {
            // At least 1 even when Ac exceeds the blow: raw 5 against Ac 3 deals 2, and against Ac
            // 7 deals 1.
            int dealt = Mathf.Max(1, raw - Ac);
            health = Mathf.Max(0, health - dealt);
            stun = Mathf.Max(0, stun - dealt);
            return dealt;
        }

        /// <summary>
        /// The dead aren't healed. The same amount restores Stun too.
        /// </summary>
        public void Heal(int n) { if (!Alive) return; health = Mathf.Min(maxHealth, health + n); stun = Mathf.Min(maxStun, stun + n); }

        public void EndCombat()
        {
            buffAv = buffDv = buffAc = buffStr = buffDex = 0;
            defending = false;
            // Buffs last one fight. Only the living get their Stun back.
            if (Alive) stun = maxStun;
        }

        /// <summary>Grants experience and reports if a level is reached (points are added on advancement).</summary>
        public bool GainXp(int amount)
        {
            xp += amount;
            return CheckLevel();
        }

        public bool CheckLevel()
        {
            bool leveled = false;
            // Loops so one large gain can pass several levels, and the excess carries over. Level
            // 1 with 450 XP ends at level 3 with 50 XP and 4 more points. Past the end of XpTable,
            // every level needs 6600.
            while (xp >= XpToNext)
            {
                xp -= XpToNext;
                level++;
                charPoints += 2;
                leveled = true;
            }
            return leveled;
        }
    }

}
