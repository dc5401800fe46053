/*
 * Calls the game's rule code in-process, without starting the player, and checks fixed results:
 * skill costs and names, hit chance, hero maxima, levelling, armour, damage, casting and garment
 * slots.
 */
using System;
using System.Linq;
using DragonWars;
using Xunit;

public class RulesTests
{
    [Fact]
    public void SkillCostsAndNames()
    {
        Assert.Equal(5, Rules.SkillCost(Skill.LowMagic, 0));
        Assert.Equal(2, Rules.SkillCost(Skill.LowMagic, 3));
        Assert.Equal(10, Rules.SkillCost(Skill.SunMagic, 0));
        Assert.Equal(2, Rules.SkillCost(Skill.Swords, 0));
        Assert.Equal(1, Rules.SkillCost(Skill.Climb, 4));
        Assert.Equal("Town Lore", Rules.SkillName(Skill.TownLore));
        Assert.Equal("Two-handers", Rules.SkillName(Skill.TwoHanders));
        Assert.Equal("Bandage", Rules.SkillName(Skill.Bandage));
    }

    [Fact]
    public void HitChanceRisesWithTheDifferenceBetweenItsBounds()
    {
        // The last argument is the decimal precision. From (5,5) to (8,5) the chance rises by
        // 0.21, and the far-apart pairs expect the ends, 0.95 and 0.1.
        Assert.Equal(0.55f, Rules.HitChance(5, 5), 3);
        Assert.Equal(0.76f, Rules.HitChance(8, 5), 3);
        Assert.Equal(0.95f, Rules.HitChance(20, 0), 3);
        Assert.Equal(0.1f, Rules.HitChance(0, 20), 3);
    }

    [Fact]
    public void AttributesGiveTheMaximaAndMagicGivesPower()
    {
        var fighter = Hero.Make("F", UnityEngine.Color.white, 12, 14, 10, 8, Skill.Swords, 2);
        Assert.Equal(30, fighter.maxHealth);
        Assert.Equal(15, fighter.maxStun);
        Assert.Equal(0, fighter.maxPower);
        Assert.Equal(30, fighter.health);
        Assert.Equal(2, fighter.SkillLv(Skill.Swords));
        Assert.Equal(3, fighter.BaseAv);
        var mage = Hero.Make("M", UnityEngine.Color.white, 8, 8, 16, 13, Skill.SunMagic, 1, Spells.SunLight);
        Assert.Equal(26, mage.maxPower);
        Assert.Contains(Spells.SunLight, mage.spells);
        // Starting at its maximum of 31, the mage drops to 21. Recompute raises both the maximum
        // and the current health by the bonus of 4, to 35 and 25, so the 10-point wound is kept.
        mage.healthBonus = 4; mage.health -= 10;
        mage.Recompute(false);
        Assert.Equal(35, mage.maxHealth);
        Assert.Equal(25, mage.health);
    }

    [Fact]
    public void TheStartingPartyHasItsBonusPoints()
    {
        var party = Hero.StartingParty();
        Assert.Equal(new[] { "Aldric", "Mira", "Brother Tam", "Zeva" }, party.Select(h => h.name));
        Assert.All(party, h => Assert.Equal(5, h.charPoints));
        Assert.All(party, h => Assert.Equal(h.maxHealth, h.health));
    }

    [Fact]
    public void OneLargeGainPassesSeveralLevels()
    {
        var h = Hero.Make("H", UnityEngine.Color.white, 10, 10, 10, 10);
        // Level 1 needs 100, so 99 falls short. 351 more make 450: 100 pass level 1, 300 pass
        // level 2, and 50 remain toward level 3's 600. The two levels give 4 points.
        Assert.False(h.GainXp(99));
        Assert.True(h.GainXp(351));
        Assert.Equal(3, h.level);
        Assert.Equal(50, h.xp);
        Assert.Equal(4, h.charPoints);
        Assert.Equal(600, h.XpToNext);
    }

    [Fact]
    public void HitsLoseArmourButDealAtLeastOne()
    {
        var h = Hero.Make("H", UnityEngine.Color.white, 10, 10, 10, 10);
        h.Wear(new Item { name = "Chain Mail", isArmor = true, ac = 3 });
        // Armour 3 turns a hit of 5 into 2, and a hit of 2 still deals 1. Health and stun both
        // fall by 3, to 27 and 12.
        Assert.Equal(2, h.TakeHit(5));
        Assert.Equal(1, h.TakeHit(2));
        Assert.Equal(27, h.health);
        Assert.Equal(12, h.stun);
        h.TakeHit(100);
        Assert.False(h.Alive);
        h.Heal(10);
        Assert.Equal(0, h.health);
    }

    [Fact]
    public void DamageAddsTheStrengthBonusAndMightyAddsHalfAgain()
    {
        var h = Hero.Make("H", UnityEngine.Color.white, 17, 10, 10, 10);
        h.weapon = Items.Scraps[0]; // Stick: 1-3, strength 8
        // Rolls are random, so 200 tries cover the spread. The 1-3 Stick must land three higher,
        // in 4-6.
        for (int i = 0; i < 200; i++)
        {
            int d = h.RollDamage(false);
            Assert.InRange(d, 4, 6);
            Assert.Contains(h.RollDamage(true), new[] { 7, 9, 10 });
        }
    }

    [Fact]
    public void CastingNeedsLowMagicTheSchoolConsciousnessAndPower()
    {
        var tam = Hero.StartingParty()[2];
        // Sun Stroke needs more than its school: a hero given only Sun Magic 2 fails, and so does
        // Tam with no power or with no stun.
        Assert.True(tam.CanCast(Spells.SunStroke));
        Assert.Equal(2, tam.MaxInvest(Spells.SunStroke));
        Assert.False(tam.CanCast(Spells.IceChill));
        var sun = Hero.Make("S", UnityEngine.Color.white, 10, 10, 10, 10, Skill.SunMagic, 2);
        Assert.False(sun.CanCast(Spells.SunStroke));
        tam.power = 0;
        Assert.False(tam.CanCast(Spells.SunStroke));
        tam.power = 10; tam.stun = 0;
        Assert.False(tam.CanCast(Spells.SunStroke));
    }

    [Fact]
    public void GarmentsGoInTheirOwnPlaces()
    {
        var h = Hero.Make("H", UnityEngine.Color.white, 10, 10, 10, 10);
        var shield = new Item { name = "Round Shield", isArmor = true, ac = 1 };
        var helm = new Item { name = "Iron Helm", isArmor = true, ac = 1 };
        var mail = new Item { name = "Leather", isArmor = true, ac = 2 };
        h.items.AddRange(new[] { shield, helm, mail });
        // Separate slots let AC add up to 1 + 1 + 2 = 4. Once the helm leaves the pack, PruneWorn
        // clears that slot.
        h.Wear(shield); h.Wear(helm); h.Wear(mail);
        Assert.Equal(4, h.Ac);
        Assert.Equal(3, h.WornCount);
        Assert.Same(helm, h.WornIn(2));
        h.items.Remove(helm);
        h.PruneWorn();
        Assert.Null(h.helm);
        Assert.Equal("Leather, Round Shield", h.WornText);
    }
}
