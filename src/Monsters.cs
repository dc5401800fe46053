/*
 * Describes encounter monsters in three layers. MonsterType is a shared template of stats and
 * looks. Monster is one live combatant that copies and rolls its hit points from a template and
 * takes armour-reduced hits. Bestiary holds fixed template tables and builds the groups for maps,
 * waves and boss fights. Boost makes scaled copies of templates, tempered by the optional Tune
 * callback, and NamtarEvil enlarges Namtar. Static templates are single shared objects, so a
 * change to one of their fields shows up in every group that lists it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DragonWars
{
    /// Encounter types: hit points, attack, experience, armor and looks.
    public class MonsterType
    {
        public string name;
        public int hp, attack, xp, ac;
        public Color color;   // portrait tint
        public int horns;
        public float size;
        public int shape;     // FoeModel art shape
        /// <summary>
        /// Copied across by Boost and set by NamtarFight for Namtar; every other template leaves it
        /// at 0.
        /// </summary>
        public int casterLevel;
        /// Combat stats: attack value, defense value, armor and damage range.
        public int av = 3, dv = 3, dmin = 1, dmax = 4;
        /// <summary>
        /// Overwrites the five combat values on this same instance and returns it, so it can chain
        /// after the constructor in table initialisers. It also replaces any armour set earlier.
        /// </summary>
        public MonsterType Stats(int av, int dv, int ac, int dmin, int dmax)
        { this.av = av; this.dv = dv; this.ac = ac; this.dmin = dmin; this.dmax = dmax; return this; }
        public MonsterType(string name, int hp, int attack, int xp, Color color, int horns,
            float size, int shape = 1)
        {
            this.shape = shape;
            // dmax starts at attack but no lower than 2, so attack 1 gives 2; each template shown
            // then overrides it through Stats.
            this.name = name; dmax = Mathf.Max(2, attack); this.hp = hp; this.attack = attack;
            this.xp = xp; this.color = color; this.horns = horns; this.size = size;
        }
    }

    public class Monster
    {
        public MonsterType type;
        public int hp;
        public Texture2D art;
        public int skip;       // stunned rounds
        public int avMod, dvMod; // per-round stat modifiers
        public bool disarmed;    // weapon disarmed
        public bool Alive => hp > 0;
        /// <summary>
        /// Armour soaks damage but at least 1 always lands: raw 5 against ac 3 deals 2, and raw 2
        /// against ac 3 still deals 1. Hit points can go below zero, and Alive treats anything at
        /// or below zero as dead. Returns the damage actually dealt.
        /// </summary>
        public int TakeHit(int raw)
        {
            int d = Mathf.Max(1, raw - type.ac);
            hp -= d;
            return d;
        }
        public Monster(MonsterType t)
        {
            type = t;
            // The integer Range excludes its upper bound, so the bonus is 0 to hp/3. A template hp
            // of 9 gives 9 to 12, while hp 1 or 2 gives no bonus. Because each Monster keeps its
            // own hp, one shared template can back several combatants.
            hp = t.hp + UnityEngine.Random.Range(0, t.hp / 3 + 1);
            art = ProceduralArt.MonsterPortrait(t);
        }
    }

    public static class Bestiary
    {
        /// <summary>
        /// Index order matters, because ArmyWaves takes entries 2 and 3 by position.
        /// </summary>
        public static readonly MonsterType[] Surface = {
            new MonsterType("Road Bandit",   9, 4,  40, new Color(0.70f, 0.45f, 0.30f), 0, 0.8f, 1).Stats(3,3,0,1,4),
            new MonsterType("Marsh Serpent", 11, 4, 50, new Color(0.30f, 0.75f, 0.35f), 0, 0.9f, 2).Stats(3,4,0,1,4),
            new MonsterType("Mad Cultist",   10, 5, 55, new Color(0.65f, 0.30f, 0.70f), 0, 0.85f,3).Stats(4,3,0,2,5),
            new MonsterType("Ogre",          24, 8, 120, new Color(0.45f, 0.55f, 0.35f), 0, 1.10f,1).Stats(4,2,1,3,8),
        };
        // Text themes as combat monsters (see ForText)
        static readonly MonsterType Loon = new MonsterType("Bushy-haired Loon", 8, 4, 30,
            new Color(0.75f, 0.6f, 0.4f), 0, 0.85f, 1).Stats(3, 3, 0, 1, 4);
        static readonly MonsterType Drunk = new MonsterType("Rowdy Drunk", 9, 4, 25,
            new Color(0.7f, 0.5f, 0.45f), 0, 0.9f, 1).Stats(2, 2, 0, 1, 4);
        static readonly MonsterType Feverish = new MonsterType("Fever-crazed Man", 8, 4, 30,
            new Color(0.65f, 0.7f, 0.5f), 0, 0.85f, 3).Stats(3, 2, 0, 1, 5);
        static readonly MonsterType Vermin = new MonsterType("Vermin Swarm", 6, 3, 20,
            new Color(0.45f, 0.35f, 0.25f), 0, 0.8f, 2).Stats(4, 5, 0, 1, 3);
        static readonly MonsterType Dog = new MonsterType("Big Dog", 12, 5, 45,
            new Color(0.55f, 0.4f, 0.3f), 0, 0.9f, 2).Stats(4, 4, 0, 2, 5);
        static readonly MonsterType SerpentMan = new MonsterType("Serpent Man", 14, 5, 80,
            new Color(0.3f, 0.7f, 0.45f), 0, 1.0f, 1).Stats(4, 3, 1, 2, 6);
        static readonly MonsterType Tree = new MonsterType("Angry Tree", 20, 6, 90,
            new Color(0.35f, 0.5f, 0.25f), 0, 1.15f, 1).Stats(3, 1, 2, 2, 7);
        static readonly MonsterType Militia = new MonsterType("Crazed Militiaman", 11, 5, 50,
            new Color(0.6f, 0.55f, 0.35f), 0, 0.95f, 1).Stats(4, 3, 1, 2, 5);
        static readonly MonsterType Guard = new MonsterType("Purgatory Guard", 14, 6, 70,
            new Color(0.5f, 0.55f, 0.65f), 0, 1.0f, 1).Stats(5, 3, 2, 2, 6);
        static readonly MonsterType Slave = new MonsterType("Desperate Slave", 8, 3, 25,
            new Color(0.6f, 0.5f, 0.45f), 0, 0.85f, 1).Stats(2, 2, 0, 1, 3);
        static readonly MonsterType Wraith = new MonsterType("Ash Wraith", 18, 7, 150,
            new Color(0.45f, 0.5f, 0.9f), 0, 1.0f, 3).Stats(6, 5, 0, 3, 7);
        static readonly MonsterType Bandit = new MonsterType("Road Bandit", 9, 4, 40,
            new Color(0.7f, 0.45f, 0.3f), 0, 0.8f, 1).Stats(3, 3, 0, 1, 4);
        static readonly MonsterType Snake = new MonsterType("Marsh Serpent", 11, 4, 50,
            new Color(0.3f, 0.75f, 0.35f), 0, 0.9f, 2).Stats(3, 4, 0, 1, 4);

        /// <summary>
        /// Searched in order, and the first key found anywhere in the line wins. A line naming both
        /// "the guard" and "bandits" gives the Guard. Keys match inside longer words, so "drunkard"
        /// matches "drunk".
        /// </summary>
        static readonly (string, MonsterType)[] Themes = {
            ("loon", Loon), ("drunk", Drunk), ("fever", Feverish), ("vermin", Vermin),
            ("dogs", Dog), ("serpent men", SerpentMan), ("trees", Tree), ("militia", Militia),
            ("the guard", Guard), ("slaves", Slave), ("wraith", Wraith),
            ("bandits", Bandit), ("snakes", Snake),
        };

        /// <summary>
        /// Lower-cases the line and tests each theme key as a substring. Returns the shared
        /// template of the first hit, or null when no key occurs; a null line throws.
        /// </summary>
        public static MonsterType ForText(string line)
        {
            foreach (var (k, t) in Themes)
                if (line.ToLowerInvariant().Contains(k)) return t;
            return null;
        }
        /// <summary>
        /// FinalWave, NamtarFight and ArmyWaves pick entries from this table by index, so
        /// reordering it changes those groups.
        /// </summary>
        public readonly static MonsterType[] Underworld = {
            new MonsterType("Bone Walker",   16, 6, 100, new Color(0.85f, 0.85f, 0.80f), 0, 0.9f, 1).Stats(5,3,1,2,6),
            new MonsterType("Ash Wraith",    18, 7, 150, new Color(0.45f, 0.5f, 0.9f), 0, 1.0f, 3).Stats(6,5,0,3,7),
            new MonsterType("Horned Warden", 32, 9, 250, new Color(0.85f, 0.25f, 0.2f), 2, 1.15f, 1).Stats(7,4,3,4,9),
            new MonsterType("Spawn of Namtar", 46, 12, 400, new Color(0.9f, 0.55f, 0.15f), 3, 1.25f, 1).Stats(8,5,3,5,12),
        };
        public readonly static MonsterType DragonWarrior = new MonsterType("Dragon Warrior", 80, 10, 300,
            new Color(0.8f, 0.3f, 0.2f), 2, 1.35f, 1).Stats(7,5,3,3,10);
        public readonly static MonsterType Namtar = new MonsterType("Namtar", 70, 14, 1500,
            new Color(0.55f, 0.3f, 0.7f), 3, 1.1f, 1).Stats(9,6,4,4,14);
        public readonly static MonsterType YoungDragon = new MonsterType("Young Dragon", 230, 11, 400,
            new Color(0.3f, 0.7f, 0.4f), 2, 1.3f, 1).Stats(8,5,3,3,11);
        public readonly static MonsterType GreatDragon = new MonsterType("Dragon", 515, 14, 1600,
            new Color(0.7f, 0.2f, 0.2f), 3, 1.7f, 1).Stats(9,6,4,4,14);
        public readonly static MonsterType BroodQueen = new MonsterType("Dragon Brood Queen",
            120, 14, 1500, new Color(0.35f, 0.15f, 0.5f), 3, 1.7f, 1).Stats(10,6,4,4,13);
        /// <summary>
        /// Shares its name with the text-theme dog but has about twice the hit points and much
        /// higher attack.
        /// </summary>
        static readonly MonsterType PitHound = new MonsterType("Big Dog", 26, 8, 130,
            new Color(0.8f, 0.25f, 0.15f), 0, 1.05f, 2).Stats(6,5,0,2,8);
        /// <summary>
        /// Optional strength scale. When it is unset it counts as 1, and it is read again on every
        /// Boost and Namtar caster-level calculation.
        /// </summary>
        public static System.Func<float> Tune;
        /// <summary>
        /// Builds a new instance on every call, with damage ranges far above the shared queen and
        /// warrior (14–32 and 11–26).
        /// </summary>
        static MonsterType HiveQueen() => new MonsterType("Dragon Brood Queen", 302, 14, 3200,
            new Color(0.35f, 0.15f, 0.5f), 3, 1.7f, 1).Stats(10, 6, 4, 14, 32);
        static MonsterType HiveWarrior() => new MonsterType("Dragon Warrior", 80, 10, 300,
            new Color(0.8f, 0.3f, 0.2f), 2, 1.35f, 1).Stats(7, 5, 3, 11, 26);
        /// Monster pools for the dragon maps (see DragonFight).
        public static MonsterType[] DragonPool(int mapId)
        {
            // Map 97 yields a single young dragon; map 102 lists the warrior twice; any other map
            // yields null.
            if (mapId == 97) return new[] { YoungDragon };
            if (mapId == 102) return new[] { DragonWarrior, DragonWarrior, YoungDragon };
            return null;
        }

        /// Three-monster groups for the final stations.
        public static List<MonsterType> FinalWave(int station)
        {
            // Stations 0, 1 and 3 have their own groups; station 2, negatives and any other value
            // get the default group.
            var b = Underworld[0]; var w = Underworld[1];
            var o = Underworld[2]; var k = Underworld[3];
            switch (station)
            {
                case 0: return new List<MonsterType> { b, b, b };
                case 1: return new List<MonsterType> { o, w, o };
                case 3: return new List<MonsterType> { PitHound, PitHound, PitHound };
                default: return new List<MonsterType> { k, o, k };
            }
        }

        /// Copies a monster type with hit points, xp and damage scaled by k and
        /// attack raised by avPlus (both tempered by Tune), defense and armor
        /// one higher.
        public static MonsterType Boost(MonsterType t, float k, int avPlus)
        {
            // Tune scales how far k and avPlus move from their neutral values. With Tune 0.5, k
            // 1.8 becomes 1.4 and avPlus 2 becomes 1. With Tune 0, the copy differs only by the
            // fixed +1 defense and armour.
            float sc = Tune != null ? Tune() : 1f;
            k = 1f + (k - 1f) * sc; avPlus = Mathf.RoundToInt(avPlus * sc);
            var r = new MonsterType(t.name, Mathf.RoundToInt(t.hp * k), t.attack,
                Mathf.RoundToInt(t.xp * k), t.color, t.horns, t.size, t.shape);
            // The constructor does not set casterLevel, so it is carried over here.
            r.casterLevel = t.casterLevel;
            // Worked example, Horned Warden with k 1.7, avPlus 2 and Tune unset: hp becomes 54 and
            // xp 425. av goes to 9, dv to 5 and ac to 4, and damage goes from 4–9 to 7–15.
            return r.Stats(t.av + avPlus, t.dv + 1, t.ac + 1,
                Mathf.RoundToInt(t.dmin * k), Mathf.RoundToInt(t.dmax * k));
        }

        /// Namtar fights by group: 9, 6 and 7 set a boosted Namtar between
        /// Spawn and Warden escorts; any other group faces a stronger Namtar.
        /// Namtar grows with NamtarEvil.
        public static List<MonsterType> NamtarFight(int group)
        {
            var nam = Boost(Namtar, 1.8f, 2);     // Namtar status up
            // Each point of NamtarEvil adds 12% size; at 5 the base 1.1 becomes 1.76.
            nam.size *= 1f + 0.12f * NamtarEvil;
            // Tune 1 gives caster level 8 and Tune 0 gives round(3.2) = 3. The Max keeps it at 2
            // or more even for a negative Tune.
            nam.casterLevel = Mathf.Max(2, Mathf.RoundToInt(8f * (0.4f + 0.6f * (Tune?.Invoke() ?? 1f))));
            var mon = Boost(Underworld[3], 1.7f, 2);
            var war = Boost(Underworld[2], 1.7f, 2);
            // Fixed values replace the boosted hit points, so only attack, defense, armour, damage
            // and size keep the boost. Group 9 gets 293, group 6 gets 103, and group 7 gets 141.
            nam.hp = group == 9 ? 293 : group == 6 ? 103 : 141;
            nam.xp = group == 7 ? 1000 : 1200;
            if (group == 9) return new List<MonsterType> { mon, nam, mon };
            if (group == 6) return new List<MonsterType> { war, nam, war };
            if (group == 7) return new List<MonsterType> { mon, nam, war };
            // Reached by any group other than 9, 6 and 7; DragonFight sends only group 8 here.
            var nam2 = Boost(Namtar, 2.2f, 3);
            nam2.size *= 1f + 0.12f * NamtarEvil;
            nam2.casterLevel = Mathf.Max(3, Mathf.RoundToInt(11f * (0.4f + 0.6f * (Tune?.Invoke() ?? 1f))));
            nam2.hp = 241; nam2.xp = 2000;
            return new List<MonsterType> { mon, nam2, war };
        }

        /// Four boosted Kingshome army waves, the last led by Buck Ironhead.
        public static List<List<MonsterType>> KingshomeWaves()
        {
            // Builds fresh boosted templates on every call. Each wave lists some of them more than
            // once by reference, which works because each Monster tracks its own hp.
            var ironclad = new Color(0.72f, 0.15f, 0.12f);
            // Boost by 1.15 with Tune unset turns the soldier's 18 hp into 21.
            MonsterType soldier = Boost(new MonsterType("Kingshomer Soldier", 18, 6, 110,
                ironclad, 0, 1f, 1).Stats(4, 3, 1, 2, 6), 1.15f, 1);
            MonsterType pike = Boost(new MonsterType("Kingshomer Pikeman", 20, 6, 120,
                ironclad, 0, 1f, 1).Stats(4, 2, 1, 2, 7), 1.15f, 1);
            MonsterType bow = Boost(new MonsterType("Kingshomer Archer", 12, 5, 90,
                ironclad, 0, 0.95f, 1).Stats(4, 3, 0, 2, 5), 1.15f, 1);
            MonsterType captain = Boost(new MonsterType("Kingshomer Captain", 30, 8, 220,
                ironclad, 0, 1.1f, 1).Stats(6, 4, 2, 3, 8), 1.15f, 1);
            MonsterType ironhead = Boost(new MonsterType("Buck Ironhead", 70, 12, 700,
                new Color(0.2f, 0.18f, 0.2f), 2, 1.3f, 1).Stats(7, 5, 3, 4, 11), 1.15f, 1);
            return new List<List<MonsterType>>
            {
                new List<MonsterType> { soldier, soldier, soldier },
                new List<MonsterType> { soldier, pike, soldier },
                new List<MonsterType> { bow, captain, bow },
                new List<MonsterType> { pike, ironhead, pike },
            };
        }

        /// Four army waves from Surface and Underworld types, boosted by `k`
        /// when it is above 1.
        public static List<List<MonsterType>> ArmyWaves(float k = 1)
        {
            MonsterType a3 = Surface[3], a2 = Surface[2];
            MonsterType w0 = Underworld[2], w1 = Underworld[3];
            // Boosting applies only above 1.01. A k at or below 1 returns the shared unboosted
            // templates and never weakens them.
            if (k > 1.01f)
            {
                a3 = Boost(a3, k, 2); a2 = Boost(a2, k, 2);
                w0 = Boost(w0, k, 2); w1 = Boost(w1, k, 2);
            }
            return new List<List<MonsterType>>
            {
                new List<MonsterType> { a3, a3, a3 },
                new List<MonsterType> { a3, w0, a3 },
                new List<MonsterType> { a2, a3, a2 },
                new List<MonsterType> { w0, w1, w0 },
            };
        }

        /// Fixed monster groups by map and group number; null where the map
        /// has no fixed group.
        public static List<MonsterType> DragonFight(int mapId, int group)
        {
            var f = new List<MonsterType>();
            switch (mapId)
            {
                // Hive queen and warriors only for group 4. Group 1 gets three shared warriors,
                // group 2 gets two, and every other group gets one.
                case 102:
                    if (group == 4)
                    { f.Add(HiveWarrior()); f.Add(HiveQueen()); f.Add(HiveWarrior()); }
                    else if (group == 1) { f.Add(DragonWarrior); f.Add(DragonWarrior); f.Add(DragonWarrior); }
                    else if (group == 2) { f.Add(DragonWarrior); f.Add(DragonWarrior); }
                    else                 { f.Add(DragonWarrior); }
                    return f;
                case 97:
                    // Groups 6 to 9 become Namtar fights. Any other group gets one young dragon,
                    // plus a second one for group 1.
                    if (group == 9 || group == 6 || group == 7 || group == 8)
                        return NamtarFight(group);
                    f.Add(YoungDragon);
                    if (group == 1) f.Add(YoungDragon);
                    return f;
                case 108:
                    // Only group 4 has a fixed fight here; the rest return null.
                    if (group == 4) { f.Add(GreatDragon); return f; }
                    return null;
                case 105:
                    // These guard templates are built fresh on each call, so they are never shared
                    // with other fights.
                    MonsterType bg = new MonsterType("Byzanople Guard", 20, 6, 80,
                        new Color(0.35f, 0.5f, 0.85f), 0, 1f, 1).Stats(5, 4, 3, 3, 7);
                    if (group == 0) { MonsterType princess = new MonsterType("Princess Myrilla", 26, 7, 250,
                        new Color(0.85f, 0.2f, 0.2f), 0, 0.95f, 1).Stats(7, 6, 2, 3, 8);
                        return new List<MonsterType> { bg, princess, bg }; }
                    if (group == 1) return new List<MonsterType> { bg, bg };
                    if (group == 2) { MonsterType bg2 = new MonsterType("Jordan's Guard", 22, 6, 90,
                        new Color(0.35f, 0.5f, 0.85f), 0, 1f, 1).Stats(6, 4, 3, 3, 8);
                        MonsterType jordy = new MonsterType("Prince Jordan", 40, 9, 400,
                        new Color(0.85f, 0.75f, 0.3f), 0, 1.05f, 1).Stats(8, 6, 4, 4, 11);
                        return new List<MonsterType> { bg2, jordy, bg2 }; }
                    return null;
                default: return null;
            }
        }

        /// Tint for Namtar.
        public static Color NamtarTint = Color.white;
        /// Grows Namtar's size in his fights.
        public static int NamtarEvil;
    }
}
