/*
 * Resolves spells in combat, manages conjured allies, and handles the end of a fight (victory,
 * flight, respawn), along with the party cards and turn strip. PickSpell sets the spell's power
 * and either waits for a foe or ally target or calls CastSpell at once; CastSpell spends power or
 * an item charge, then dispatches on the spell kind to helpers such as SpellHit, SpellStun and
 * ConjureAlly. Summons are appended to the party array as full members. PruneSummons rebuilds the
 * index-based turn order when one falls, and DismissSummons with SweepSummonBodies removes summons
 * and their stage figures. EndHeroTurn clears per-turn state before AfterHeroTurn calls either
 * Victory or NextActor.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace DragonWars
{
    public partial class Game : MonoBehaviour
    {
        /// <summary>
        /// Upper bound of the damage roll for both summon turns and the combat-citizen fallback;
        /// CastSpell sets it to 8 + 3 × skill level on each Summon cast, so every summon shares the
        /// latest value.
        /// </summary>
        int allyMax;
        /// <summary>
        /// Strikes left for the combat-citizen fallback; AllyStrike decrements it and does nothing
        /// once it reaches zero.
        /// </summary>
        int allyTurns;
        /// <summary>
        /// Queued foe lists for an army fight; Victory pops the first entry into forcedFoes, and a
        /// null or empty list means no wave follows.
        /// </summary>
        List<List<MonsterType>> armyWaves;
        /// <summary>
        /// True while a turn coroutine is pausing between its steps.
        /// </summary>
        bool busy;
        /// <summary>
        /// Non-null when the spell comes from an item: hit chance then uses a fixed spell AV of 5,
        /// and hero power is not spent.
        /// </summary>
        Item castingItem;
        Texture2D hpFill;
        Texture2D mpFill;
        SpellDef spell;
        /// <summary>
        /// Keeps an item cast from spending more than one charge until PickSpell or EndHeroTurn
        /// clears it.
        /// </summary>
        bool spellItemCharged;
        /// <summary>
        /// Created on first use in DrawCard.
        /// </summary>
        Texture2D stunFill;
        GUIStyle tiny;

        /// <summary>
        /// Each call is one independent hit roll against the foe's DV plus its current modifier, so
        /// FoeAll spells roll separately for every target.
        /// </summary>
        private void SpellHit(Hero h, SpellDef sp, int p, Monster f)
        {
            if (Random.value > Rules.HitChance(castingItem != null ? 5 : h.SpellAv(sp.school), f.type.dv + f.dvMod)) // a wand casts like a mage at level 5
            {
                Say(h.name + "'s " + sp.name + " misses " + f.type.name + ".");
                Sfx.Play("whoosh", 0.7f, 0.7f);
                Float("miss", FoeGui(f, -0.6f), new Color(0.8f, 0.8f, 0.85f), false, 1.3f);
                return;
            }
            // Damage is rolled only after a hit; hp may drop below zero, and the death wording
            // checks Alive after the subtraction.
            int dmg = RollSpell(sp, p);
            f.hp -= dmg;
            Say(h.name + "'s " + sp.name + " hits " + f.type.name + " for " + dmg + (f.Alive ? "." : " - it dies!"));
            Vfx.Spawn(AttackVfx(sp), FoePos(f), cam, 0.9f, 4f);
            FoeHurt(f, dmg);
        }
        private void HealFx(Hero a, int n)
        {
            // The party slot positions both the effect and the floating number, so the hero must
            // be in the party array.
            int i = System.Array.IndexOf(party, a);
            Vfx.Spawn("Prefabs/Interactive/Healing/HealOnce", HeroFxPos(i), cam, 0.7f, 4f);
            Float("+" + n, CardCentre(i) + new Vector2(0, -40f), new Color(0.5f, 1f, 0.55f), false, 1.3f);
        }

        private void BuffFx(Hero a)
        {
            Vfx.Spawn("Prefabs/Combat/Magic/Buff/MagicBuffBlue", HeroFxPos(System.Array.IndexOf(party, a)), cam, 0.7f, 4f);
        }

        /// <summary>
        /// Matches on a substring of the lower-cased type name, so any name containing one of these
        /// words (for example "bone") counts as undead; FoeAll spells marked undeadOnly use this to
        /// choose targets.
        /// </summary>
        private static bool IsUndead(Monster f)
        {
            string n = f.type.name.ToLowerInvariant();
            string[] words = { "wraith", "skeleton", "zombie", "ghost", "undead", "ghoul", "mummy", "vampire", "lich", "spectre", "shade", "revenant", "bone" };
            foreach (string w in words) if (n.Contains(w)) return true;
            return false;
        }

        /// <summary>
        /// Adds the bonus to the matching buff field; any stat outside these five cases has no
        /// effect.
        /// </summary>
        private static void ApplyStat(Hero a, SpellDef sp)
        {
            switch (sp.stat)
            {
                case Stat.Av: a.buffAv += sp.bonus; break;
                case Stat.Dv: a.buffDv += sp.bonus; break;
                case Stat.Ac: a.buffAc += sp.bonus; break;
                case Stat.Str: a.buffStr += sp.bonus; break;
                case Stat.Dex: a.buffDex += sp.bonus; break;
            }
        }

        /// <summary>
        /// A bonus of 2 on Str gives "+2 Strength"; on Av it gives "+2 AV", from the upper-cased
        /// enum name.
        /// </summary>
        private static string StatWords(SpellDef sp)
        {
            return "+" + sp.bonus + " " + (sp.stat == Stat.Str ? "Strength" : sp.stat == Stat.Dex ? "Dexterity" : sp.stat.ToString().ToUpperInvariant());
        }
        private void SpellStun(Hero h, SpellDef sp, Monster f)
        {
            // For example, a foe type with 20 hp against a caster with 20 intelligence
            // gives 0.9 - 0.24 + 0.1 = 0.76. The chance is always kept between 0.3 and 0.92.
            float chance = Mathf.Clamp(0.9f - f.type.hp * 0.012f + (h.intel - 10) * 0.01f, 0.3f, 0.92f);
            if (Random.value > chance) { Say(f.type.name + " shrugs off " + sp.name + "."); Float("resists", FoeGui(f, -0.6f), new Color(0.8f, 0.8f, 0.85f), false, 1.3f); return; }
            // Max keeps a longer hold already in place: a foe with skip 3 hit by a 1-turn hold
            // stays at 3.
            f.skip = Mathf.Max(f.skip, sp.turns);
            Say(f.type.name + " is held by " + sp.name + " (" + sp.turns + (sp.turns == 1 ? " turn)." : " turns)."));
            Vfx.Spawn("Prefabs/Combat/Magic/Buff/MagicBuffBlue", FoePos(f), cam, 0.7f, 4f);
        }

        /// <summary>
        /// The returned name becomes both the summon's party name (first letter capitalised) and
        /// its stage body; "Beast Call" gives "wild beast", which SummonTurn later checks as "Wild
        /// beast".
        /// </summary>
        private static string SummonName(string spell)
        {
            switch (spell)
            {
                case "Air Summon": return "air elemental";
                case "Earth Summon": return "earth elemental";
                case "Water Summon": return "water elemental";
                case "Fire Summon": return "fire elemental";
                case "Summon Salamander": return "salamander";
                case "Beast Call": return "wild beast";
                case "Wood Spirit": return "wood spirit";
                case "Invoke Spirit": return "friendly spirit";
                default: return "ally";
            }
        }

        // Conjure the element: it joins the party as a full member who fights until it
        // falls in battle; casting again while it lives renews it instead. 'false' means
        // there is no slot for it (the party is full), and the caller falls back to the
        // old combat-citizen for that one fight.
        private bool ConjureAlly(Hero caster, SpellDef sp)
        {
            // Fallen summons are pruned first, so a dead one neither counts as live nor takes a
            // party slot.
            PruneSummons();
            Hero live = null;
            // If more than one summon is alive, the last one in the party is the one renewed.
            foreach (Hero h in party) if (h.summoned && h.Alive) live = h;
            // Renewal resets life to 4 and restores health, but leaves stun and party position
            // unchanged.
            if (live != null) { live.life = 4; live.health = live.maxHealth; Say(caster.name + " casts " + sp.name + ": the " + live.name + " is renewed."); return true; }
            if (party.Length >= 7) return false;
            // allyName was set by CastSpell just before this call; "earth elemental" becomes
            // "Earth elemental".
            string nm = char.ToUpper(allyName[0]) + allyName.Substring(1);
            Color col = sp.school == Skill.DruidMagic ? new Color(0.4f, 0.9f, 0.4f) : sp.school == Skill.SunMagic ? new Color(1f, 0.85f, 0.3f) : new Color(1f, 0.5f, 0.2f);
            Hero ally = Hero.Make(nm, col, 12, 10, 4, 4); ally.summoned = true; ally.companion = true; ally.life = 4;
            // A caster at skill level 3 gives 45 + 42 = 87 health.
            ally.health = ally.maxHealth = 45 + 14 * caster.SkillLv(sp.school); // scales with the caster's skill
            ally.stun = ally.maxStun = ally.maxHealth;
            ally.power = ally.maxPower = 0;
            // The array is replaced by a copy one longer, so the new ally sits in the last slot,
            // which the effect below relies on.
            Hero[] grown = new Hero[party.Length + 1]; System.Array.Copy(party, grown, party.Length); grown[party.Length] = ally; party = grown;
            summonBodies[ally] = SummonBody.Create(allyName, cam, new Vector3(targetPos.x, 0f, targetPos.z), stageLeft ? 1.05f : 0.5f);
            Say(caster.name + " casts " + sp.name + ": a " + allyName + " joins the party and fights until it falls!");
            Vfx.Spawn(allyFx, HeroFxPos(party.Length - 1), cam, 1f, 4f);
            Sfx.Play("buff", 0.8f, 1f);
            return true;
        }

        // A summon that is no longer in the party, or whose figure is gone, leaves the stage.
        private void SweepSummonBodies()
        {
            // Keys are gathered first, because removing entries while enumerating the dictionary
            // would throw.
            var fall = new List<Hero>();
            foreach (KeyValuePair<Hero, SummonBody> kv in summonBodies)
                if (System.Array.Exists(party, p => p == kv.Key) == false || kv.Value == null) fall.Add(kv.Key);
            // Unity's overloaded null check also catches a figure whose game object was already
            // destroyed.
            foreach (var h in fall) { if (summonBodies[h] != null) Destroy(summonBodies[h].gameObject); summonBodies.Remove(h); }
        }

        /// <summary>
        /// order holds party indices, so when fallen summons leave the array, every index shifts
        /// and the order must be rebuilt by hero reference.
        /// </summary>
        private void PruneSummons()
        {
            // Nothing to do unless some summon has fallen.
            if (!System.Array.Exists(party, p => p.summoned && p.Alive == false)) return;
            // remember whose turn it was: the turn order is rebuilt without the fallen summons
            Hero actingHero = actor >= 0 && actor < order.Length ? party[order[actor]] : null;
            // Capture the heroes in turn order before party changes, since the old indices become
            // meaningless afterwards.
            var ids = new List<Hero>();
            foreach (int o in order) ids.Add(party[o]);
            party = System.Array.FindAll(party, p => !(p.summoned && p.Alive == false));
            SweepSummonBodies();
            var re = new List<int>();
            int newActor = -1;
            // Example: party [A, B, S], order [2, 0, 1], actor 1 (A). S has fallen, so party
            // becomes [A, B], re becomes [0, 1], and A is found at position 0, so actor becomes 0.
            foreach (Hero h in ids)
            {
                int p = System.Array.IndexOf(party, h);
                if (p < 0) continue;
                if (h == actingHero) newActor = re.Count;
                re.Add(p);
            }
            order = re.ToArray();
            // If the acting hero was removed, keep the old position clamped to the shorter order;
            // this becomes -1 if the order is empty.
            actor = newActor >= 0 ? newActor : Mathf.Min(actor, order.Length - 1);
        }

        // A fight is over or its party is torn down: every summon leaves the party.
        private void DismissSummons()
        {
            // Nothing to do when no summons are present.
            if (System.Array.Exists(party, p => p.summoned) == false) return;
            party = System.Array.FindAll(party, p => !p.summoned);
            SweepSummonBodies();
        }

        /// <summary>
        /// Runs a summon's whole turn: it strikes a random living foe, then either ends the fight
        /// or passes to the next actor.
        /// </summary>
        private IEnumerator SummonTurn(Hero a)
        {
            busy = true;
            yield return new WaitForSeconds(0.4f);
            List<Monster> live = foes.FindAll(f => f.Alive);
            if (live.Count > 0 && a.Conscious)
            {
                Monster t = live[Random.Range(0, live.Count)];
                SummonBody body;
                if (summonBodies.TryGetValue(a, out body) && body != null) body.Strike(FoePos(t));
                // Random.Range with ints excludes the upper bound, so allyMax 17 gives 5 to 17
                // damage; the floor is never below 3.
                int d = Random.Range(Mathf.Max(3, allyMax / 3), allyMax + 1);
                // The wild beast hits harder: a roll of 10 becomes 10 × 3 / 2 + 2 = 17.
                if (a.name == "Wild beast") d = d * 3 / 2 + 2;
                t.hp -= d;
                Say("The " + a.name.ToLower() + " strikes " + t.type.name + " for " + d + (t.Alive ? "." : " - it dies!"));
                Vfx.Spawn(allyFx, FoePos(t), cam, 0.9f, 4f);
                FoeHurt(t, d);
            }
            yield return new WaitForSeconds(0.6f);
            busy = false;
            // The fight may have ended during the pause; in that case the turn must not advance.
            if (state != State.Combat) yield break;
            if (!foes.Exists(f => f.Alive)) { Victory(); yield break; }
            NextActor();
        }

        /// <summary>
        /// Damage for the fallback combat citizen. allyMax 14 gives 4 to 14 damage (floor 2); each
        /// strike uses up one of allyTurns, and the last one adds the fade message.
        /// </summary>
        private void AllyStrike()
        {
            List<Monster> live = foes.FindAll(f => f.Alive);
            if (allyTurns <= 0 || live.Count == 0) return;
            Monster t = live[Random.Range(0, live.Count)];
            int d = Random.Range(Mathf.Max(2, allyMax / 3), allyMax + 1);
            t.hp -= d;
            allyTurns--;
            Say("The " + allyName + " strikes " + t.type.name + " for " + d + (t.Alive ? "." : " - it dies!") + (allyTurns == 0 ? " It fades away." : ""));
            Vfx.Spawn(allyFx, FoePos(t), cam, 0.9f, 4f);
            FoeHurt(t, d);
        }

        /// <summary>
        /// foe must be non-null for FoeOne, StunOne and DisarmOne, and ally for the single-hero
        /// kinds; PickSpell passes null for both only when the spell needs no target.
        /// </summary>
        private void CastSpell(Hero h, SpellDef sp, int p, Monster foe, Hero ally)
        {
            // An item cast spends one charge and leaves hero power alone; the flag stops a second
            // charge from being spent in the same turn.
            if (castingItem != null) { if (spellItemCharged == false) { SpendItemCharge(); spellItemCharged = true; } }
            else h.power -= sp.variable ? p : sp.power;
            bool harmful = sp.kind == SpellKind.FoeOne || sp.kind == SpellKind.FoeAll;
            bool healing = sp.kind == SpellKind.HealOne || sp.kind == SpellKind.HealAll;
            Sfx.Play(harmful ? AttackSfx(sp) : healing ? "heal" : "buff", 0.9f, 1f);
            switch (sp.kind)
            {
                case SpellKind.FoeOne:
                    SpellHit(h, sp, p, foe);
                    break;
                case SpellKind.FoeAll:
                {
                    int struck = 0;
                    // struck counts attempts, including misses, so the "nothing to harm" line
                    // appears only when no living foe qualified.
                    foreach (Monster f in foes) if (f.Alive) { if (!sp.undeadOnly || IsUndead(f)) { SpellHit(h, sp, p, f); struck++; } }
                    if (struck == 0) Say(h.name + "'s " + sp.name + " finds nothing here to harm.");
                    break;
                }
                case SpellKind.HealOne:
                {
                    int n = RollSpell(sp, p);
                    ally.Heal(n);
                    HealFx(ally, n);
                    Say(h.name + " casts " + sp.name + " on " + ally.name + ": +" + n + " health.");
                    break;
                }
                case SpellKind.HealAll:
                    foreach (Hero a in party) if (a.Alive) { int n = RollSpell(sp, p); a.Heal(n); HealFx(a, n); }
                    Say(h.name + " casts " + sp.name + "; the party is mended.");
                    break;
                case SpellKind.AvOne:
                    ally.buffAv += sp.bonus;
                    BuffFx(ally);
                    // When sp.hi is above zero, this AV buff also heals by a spell roll.
                    if (sp.hi > 0) { int n = RollSpell(sp, p); ally.Heal(n); HealFx(ally, n); }
                    Say(h.name + " casts " + sp.name + " on " + ally.name + ".");
                    break;
                case SpellKind.DvOne:
                    ally.buffDv += sp.bonus;
                    BuffFx(ally);
                    Say(h.name + " casts " + sp.name + " on " + ally.name + ".");
                    break;
                case SpellKind.AcOne:
                    ally.buffAc += sp.bonus;
                    BuffFx(ally);
                    Say(h.name + " casts " + sp.name + " on " + ally.name + ".");
                    break;
                case SpellKind.AvAll:
                    foreach (Hero a in party) if (a.Alive) { a.buffAv += sp.bonus; BuffFx(a); }
                    Say(h.name + " casts " + sp.name + " over the party.");
                    break;
                case SpellKind.StatOne:
                    ApplyStat(ally, sp);
                    BuffFx(ally);
                    Say(h.name + " casts " + sp.name + " on " + ally.name + ": " + StatWords(sp) + ".");
                    break;
                case SpellKind.StatAll:
                    foreach (Hero a in party) if (a.Alive) { ApplyStat(a, sp); BuffFx(a); }
                    Say(h.name + " casts " + sp.name + ": " + StatWords(sp) + " for the party.");
                    break;
                case SpellKind.StunOne:
                    SpellStun(h, sp, foe);
                    break;
                case SpellKind.StunAll:
                    foreach (Monster f in foes) if (f.Alive) SpellStun(h, sp, f);
                    break;
                case SpellKind.WeakenAll:
                    foreach (Monster f in foes) if (f.Alive) { f.avMod -= sp.bonus; f.dvMod -= sp.bonus; Vfx.Spawn("Prefabs/Combat/Explosions/MagicSoftExplosion/MagicSoftExplosionGreen", FoePos(f), cam, 0.7f, 4f); }
                    Say(h.name + " casts " + sp.name + ": the foes are weakened.");
                    break;
                case SpellKind.Summon:
                    allyName = SummonName(sp.name);
                    // A caster at skill level 4 gives allyMax 8 + 12 = 20.
                    allyMax = 8 + 3 * h.SkillLv(sp.school);
                    allyFx = sp.school == Skill.DruidMagic ? "Prefabs/Combat/Explosions/MagicSoftExplosion/MagicSoftExplosionGreen" : sp.school == Skill.SunMagic ? "Prefabs/Combat/Explosions/StarIntenseExplosion/StarIntenseExplosionOrange" : "Prefabs/Combat/Explosions/MagicSoftExplosion/MagicSoftExplosionFire";
                    // ConjureAlly returns false only when the party is full; the spell then falls
                    // back to four AllyStrike turns.
                    if (!ConjureAlly(h, sp))
                    {
                        allyTurns = 4; // no slot in a full party: a shorter fight as a combat citizen
                        Say(h.name + " casts " + sp.name + ": a " + allyName + " joins the fight.");
                    }
                    BuffFx(h);
                    break;
                case SpellKind.DisarmOne:
                    // Foes whose type name contains serpent, dog or vermin (case ignored) cannot
                    // be disarmed, but the spell's cost has already been paid.
                    if (foe.type.name.IndexOf("serpent", System.StringComparison.OrdinalIgnoreCase) >= 0 || foe.type.name.IndexOf("dog", System.StringComparison.OrdinalIgnoreCase) >= 0 || foe.type.name.IndexOf("vermin", System.StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        Say(foe.type.name + " fights with teeth and claws; there is nothing to disarm.");
                        break;
                    }
                    foe.disarmed = true;
                    Say(h.name + " disarms " + foe.type.name + "; it fights with bare hands now.");
                    Vfx.Spawn("Prefabs/Combat/Magic/Buff/MagicBuffBlue", FoePos(foe), cam, 0.7f, 4f);
                    break;
            }
        }
        private void PickSpell(SpellDef sp)
        {
            Hero a = Acting;
            castingItem = null;
            spellItemCharged = false;
            // Invested power is clamped to 1..MaxInvest, so an invest of 0 casts at 1; clearing
            // castingItem first makes this a cast from the hero's own power.
            int p = sp.variable ? Mathf.Clamp(invest, 1, a.MaxInvest(sp)) : sp.power;
            spell = sp;
            spellPower = p;
            spellMenu = false;
            // Foe spells start target selection sized by the live foe count; ally spells wait for
            // a card click in DrawCard to call ResolveAlly; all other spells resolve at once and
            // end the turn.
            if (sp.NeedsFoe) BeginAction(Pending.SpellFoe, foes.FindAll(f => f.Alive).Count);
            else if (sp.NeedsAlly) pending = Pending.SpellAlly;
            else { CastSpell(a, sp, p, null, null); EndHeroTurn(); }
        }
        /// <summary>
        /// Clears every menu and casting field so that the next hero starts clean, then hands
        /// timing to the coroutine.
        /// </summary>
        private void EndHeroTurn()
        {
            pending = Pending.None;
            spell = null;
            spellMenu = false;
            itemMenu = false;
            combatItem = null;
            castingItem = null;
            spellItemCharged = false;
            StartCoroutine(AfterHeroTurn());
        }

        private IEnumerator AfterHeroTurn()
        {
            busy = true;
            // Victory is checked before the pause, and a win gets a longer 1-second pause.
            bool won = !foes.Exists(f => f.Alive);
            yield return new WaitForSeconds(won ? 1.0f : 0.6f);
            busy = false;
            if (state != State.Combat) yield break;
            if (won) Victory();
            else NextActor();
        }
        /// <summary>
        /// Experience is summed over every foe in the list; each foe adds a coin roll of 0..xp/3+1,
        /// so a 30-xp foe gives 0 to 11 gold.
        /// </summary>
        private void Victory()
        {
            int xp = 0;
            int coin = 0;
            foreach (Monster m in foes)
            {
                xp += m.type.xp;
                coin += Random.Range(0, m.type.xp / 3 + 2);
            }
            int living = 0;
            foreach (Hero a in party) if (a.Alive && !a.summoned) living++; // conjures take no share of the winnings
            // Every party member, summons included, leaves combat state before the rewards are
            // handed out.
            foreach (Hero a in party) a.EndCombat();
            gold += coin;
            // Integer share per living non-summoned hero: 90 xp among 3 gives 30 each; Max stops a
            // division by zero when none are left.
            Say("Victory! " + (xp / Mathf.Max(1, living)) + " experience each" + (coin > 0 ? ", " + coin + " gold" : "") + ".");
            if (coin > 0)
            {
                Sfx.Play("coin", 0.7f, 1f);
                Vfx.Spawn("Prefabs/Interactive/Money/Coins/GoldCoinBlast", cam.transform.position + cam.transform.forward * 2.5f + Vector3.down * 0.6f, cam, 0.6f, 4f);
            }
            for (int i = 0; i < party.Length; i++)
            {
                Hero a = party[i];
                if (a.Alive && !a.summoned && a.GainXp(xp / Mathf.Max(1, living)))
                {
                    Say(a.name + " reaches level " + a.level + "! (+2 points: press C)");
                    Sfx.Play("levelup", 0.8f, 1f);
                    Vfx.Spawn("Prefabs/Interactive/Level Up/Nova/LevelupNovaYellow", HeroFxPos(i) + Vector3.down * 0.2f, cam, 0.5f, 4f);
                }
            }
            // Roughly a 6% chance of a Dragonstone per victory.
            if (Random.value < 0.06f) GiveItem(Items.Dragonstone());
            // With waves left, combat restarts at once with the next rank; summons stay in the
            // party, and the autosave and script completion below are skipped until the last wave
            // is beaten.
            if (armyWaves != null && armyWaves.Count > 0)
            {
                foes.Clear(); ClearActors();
                state = State.Explore;
                forcedFoes = armyWaves[0];
                armyWaves.RemoveAt(0);
                int more = armyWaves.Count;
                StartCombat(null, null);
                StartCoroutine(WaveWalkIn());
                Say(more == 0 ? "The army's captains charge: this is the last of them!" : "Another rank of the army storms forward! (" + more + " more behind them)");
                return;
            }
            armyWaves = null;
            // Outside the arena, summons always leave; inside it, they leave only in hall kind 5,
            // after QueenPoofSummons.
            if (arenaOn == false) DismissSummons();
            else if (hallOn && hallKind == 5) { QueenPoofSummons(); DismissSummons(); }
            foes.Clear();
            ClearActors();
            state = State.Explore;
            // The callback is cleared before it is invoked, so it can safely set a new
            // afterVictory.
            if (afterVictory != null) { System.Action f = afterVictory; afterVictory = null; f(); }
            Autosave();
            ScriptFightOver(true);
        }
        private void Flee()
        {
            // On the final battle a successful flight leaves the arena and sends the party back to its waking place.
            bool escaped = Random.value < 0.6f;
            if (escaped && arenaOn && hallOn == false && map != null && map.id == FinalBattleMapId)
            {
                armyWaves = null;
                Say("You break away from the Throne of Ash, but the mountain will not let you go: the dark takes you back.");
                Sfx.Play("whoosh", 0.8f, 1f);
                DismissSummons();
                foreach (Hero a in party) a.EndCombat();
                foes.Clear();
                ClearActors();
                busy = false;
                LeaveArena();
                Respawn();
                state = State.Explore;
                return;
            }
            if (escaped)
            {
                armyWaves = null;
                Say("You slip away into the dark.");
                Sfx.Play("whoosh", 0.8f, 1f);
                DismissSummons();
                foreach (Hero a in party) a.EndCombat();
                foes.Clear();
                ClearActors();
                state = State.Explore;
                ScriptFightOver(false);
            }
            else
            {
                Say("You cannot escape!");
                // A failed flight costs the rest of the round: actor jumps to the last order slot
                // before NextActor is called.
                actor = order.Length - 1;
                NextActor();
            }
        }
        /// <summary>
        /// Scales by the real heroes' total max health: 240 gives 0.5; totals below 144 clamp to
        /// 0.3, and 480 or more give 1.
        /// </summary>
        private float PartyTune()
        {
            int total = 0;
            foreach (Hero a in party) if (!a.summoned) total += a.maxHealth; // the summon's health is conjured, not the party's body
            return Mathf.Clamp(total / 480f, 0.3f, 1f);
        }
        /// <summary>
        /// Under Permadeath, permanently dead heroes are skipped; every other hero is fully
        /// restored and leaves combat state.
        /// </summary>
        private void Respawn()
        {
            arenaCine = false;
            Time.timeScale = 1f;
            encounterPending = false;
            scriptFinishing = false;
            DismissSummons();
            foreach (Hero a in party)
                if (!Permadeath || !a.permaDead)
                {
                    a.health = a.maxHealth;
                    a.stun = a.maxStun;
                    a.power = a.maxPower;
                    a.EndCombat();
                }
            // On the respawn map, the party wakes at the stored spot and facing, and gold is not
            // touched.
            if (map != null && map.id == respawnMapId)
            {
                int x = respawnX;
                int y = respawnY;
                int d = respawnDir;
                AbortScript();
                foes.Clear();
                ClearActors();
                busy = false;
                LoadMap(mapIndex, x, y);
                dir = d;
                // Each facing step is a quarter turn, so dir 2 gives a yaw of 180.
                targetYaw = yaw = dir * 90;
                cam.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
                state = State.Explore;
                Say(map.id == 99 ? "You wake in the shadow of the rock, mended. The ridge is still waiting." : "You wake at the mountain's foot, mended. The fight is still waiting.");
                return;
            }
            // Anywhere else, the penalty is half the gold (integer division: 15 becomes 7) and a
            // reload of map 1 with -1 coordinates.
            gold /= 2;
            AbortScript();
            foes.Clear();
            ClearActors();
            busy = false;
            LoadMap(1, -1, -1);
            state = State.Explore;
            Say("Battered and robbed of hope, you crawl back to where it began.");
        }
        private void Bar(Rect r, int v, int max, Texture2D fill, string label)
        {
            Meter(r, v, max, fill);
            GUI.Label(r, label, tiny);
        }
        /// <summary>
        /// Draws a party card; the style and stun texture are created lazily here because GUI.skin
        /// is only available inside OnGUI.
        /// </summary>
        private void DrawCard(Hero h, Rect r, bool active)
        {
            if (tiny == null)
            {
                tiny = new GUIStyle(GUI.skin.label) { fontSize = 11, alignment = TextAnchor.MiddleLeft, padding = new RectOffset(3, 0, 0, 0) };
                tiny.normal.textColor = Color.white;
            }
            if (stunFill == null) stunFill = ProceduralArt.Solid(new Color(0.85f, 0.7f, 0.2f));
            Box(r);
            if (active)
            {
                GUI.color = h.color;
                GUI.DrawTexture(new Rect(r.x, r.y, 4, r.height), white);
                GUI.color = Color.white;
            }
            GUI.color = h.Alive ? h.color : Color.gray;
            GUI.Label(new Rect(r.x + 12, r.y + 2, r.width - 16, 24), h.name + (h.summoned ? "  (summoned)" : !h.Alive && h.permaDead ? "  (fallen)" : !h.Alive ? "  (dead)" : !h.Conscious ? "  (out)" : ""), bold);
            GUI.color = Color.white;
            // Cards shorter than 80 pixels use the compact layout and return early.
            if (r.height < 80f)
            {
                // A short card: name, health (with the level) and stun bars, and a fight flash.
                Bar(new Rect(r.x + 12, r.y + 30, r.width - 24, 13f), h.health, h.maxHealth, hpFill, "Health " + h.health + "/" + h.maxHealth + "   Lv " + h.level);
                Bar(new Rect(r.x + 12, r.y + 45, r.width - 24, 11), h.stun, h.maxStun, stunFill, "Stun " + h.stun + "/" + h.maxStun);
                int pi = System.Array.IndexOf(party, h);
                if (pi >= 0 && heroFlash[pi] > 0f)
                {
                    // The red flash fades with heroFlash: a value of 0.45 gives alpha 0.55,
                    // falling to 0.
                    GUI.color = new Color(1f, 0.1f, 0.1f, heroFlash[pi] / 0.45f * 0.55f);
                    GUI.DrawTexture(r, white);
                    GUI.color = Color.white;
                }
                // While an ally target is pending, an invisible button over each living hero's
                // card picks that hero.
                if (pending == Pending.SpellAlly || pending == Pending.ItemAlly)
                    if (h.Alive && GUI.Button(r, GUIContent.none, GUIStyle.none)) ResolveAlly(h);
                return;
            }
            GUI.Label(new Rect(r.x + 12, r.y + 24, r.width - 16, 20), "AV " + h.WeaponAv + "  DV " + h.Dv + "  AC " + h.Ac + "  Lv " + h.level + (h.charPoints > 0 ? " +" + h.charPoints : ""), small);
            Bar(new Rect(r.x + 12, r.y + 48, r.width - 24, 13f), h.health, h.maxHealth, hpFill, "Health " + h.health + "/" + h.maxHealth);
            Bar(new Rect(r.x + 12, r.y + 63, r.width - 24, 11), h.stun, h.maxStun, stunFill, "Stun " + h.stun + "/" + h.maxStun);
            Bar(new Rect(r.x + 12, r.y + 76, r.width - 24, 11), h.power, h.maxPower, mpFill, "Power " + h.power + "/" + h.maxPower);
            GUI.Label(new Rect(r.x + 12, r.y + 89, r.width - 16, 18), h.Weapon.Title + (h.WornCount == 1 ? ", " + h.WornText : h.WornCount > 1 ? ", " + h.WornCount + " armour pieces" : ""), tiny);
            int i = System.Array.IndexOf(party, h);
            if (i >= 0 && heroFlash[i] > 0f)
            {
                GUI.color = new Color(1f, 0.1f, 0.1f, heroFlash[i] / 0.45f * 0.55f);
                GUI.DrawTexture(r, white);
                GUI.color = Color.white;
            }
            if (pending == Pending.SpellAlly || pending == Pending.ItemAlly)
                if (h.Alive && GUI.Button(r, GUIContent.none, GUIStyle.none)) ResolveAlly(h);
        }

        /// <summary>
        /// Shows the percentage the current action would hit: foe spells use spell AV (5 for
        /// items), and weapon attacks lose 2 AV while a Mighty blow is pending; a chance of 0.734
        /// shows 73.
        /// </summary>
        private int HitPercent(Monster f)
        {
            if (actor < 0 || actor >= order.Length) return 0;
            Hero h = Acting;
            int dv = f.type.dv + f.dvMod;
            float chance = pending == Pending.SpellFoe && spell != null
                ? Rules.HitChance(castingItem != null ? 5 : h.SpellAv(spell.school), dv)
                : Rules.HitChance(h.WeaponAv - (pending == Pending.Mighty ? 2 : 0), dv);
            return Mathf.RoundToInt(chance * 100);
        }

        /// <summary>
        /// Lays out 84-pixel cells with a 4-pixel gap from x 548; the current actor is gold,
        /// earlier actors are dimmed, and names are cut to 9 characters.
        /// </summary>
        private void DrawTurnOrder()
        {
            if (state != State.Combat || order.Length == 0 || actor < 0) return;
            float cell = 84;
            float ox = 548;
            Box(new Rect(ox - 6, 8, order.Length * (cell + 4) + 8, 34));
            var st = new GUIStyle(small) { alignment = TextAnchor.MiddleCenter, fontSize = 13 };
            for (int k = 0; k < order.Length; k++)
            {
                Hero h = party[order[k]];
                bool this1 = k == actor;
                bool past = k < actor;
                GUI.color = this1 ? new Color(1f, 0.9f, 0.4f, 0.9f) : new Color(1f, 1f, 1f, past ? 0.12f : 0.3f);
                GUI.DrawTexture(new Rect(ox + k * (cell + 4), 12, cell, 26), white);
                GUI.color = past ? new Color(1f, 1f, 1f, 0.45f) : this1 ? Color.black : Color.white;
                string nm = h.name.Length > 9 ? h.name.Substring(0, 9) : h.name;
                GUI.Label(new Rect(ox + k * (cell + 4), 12, cell, 26), nm, st);
            }
            GUI.color = Color.white;
        }
    }
}
