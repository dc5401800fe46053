/*
 * Checks the monster tables. ForText picks a monster by the words in a text, and Monster rolls hit
 * points and softens blows by armour. Boost returns a scaled copy, which Tune can temper, and
 * DragonFight returns fixed groups by map and group number.
 */
using DragonWars;
using Xunit;

public class BestiaryTests
{
    [Fact]
    public void TextThemesMatchInOrder()
    {
        // Case is ignored. A text that names both drunk and bandits gets the drunk, so the first
        // theme that matches wins.
        Assert.Equal("Rowdy Drunk", Bestiary.ForText("A band of DRUNK bandits").name);
        Assert.Equal("Road Bandit", Bestiary.ForText("bandits block the road").name);
        Assert.Null(Bestiary.ForText("a quiet street"));
    }

    [Fact]
    public void MonstersRollTheirHitPointsAndArmourSoftensBlows()
    {
        var ogre = Bestiary.Surface[3];
        for (int i = 0; i < 50; i++) Assert.InRange(new Monster(ogre).hp, 24, 32);
        var m = new Monster(ogre);
        int hp = m.hp;
        // Armour takes a point off a blow of 5, which lands as 4, yet a blow of 1 still lands as
        // 1. Hit points therefore fall by 5 in all.
        Assert.Equal(1, m.TakeHit(1));
        Assert.Equal(4, m.TakeHit(5));
        Assert.Equal(hp - 5, m.hp);
        Assert.NotNull(m.art);
    }

    [Fact]
    public void BoostScalesACopyAndTuneTempersIt()
    {
        var ogre = Bestiary.Surface[3];
        var b = Bestiary.Boost(ogre, 1.5f, 2);
        Assert.Equal(36, b.hp);
        Assert.Equal(180, b.xp);
        Assert.Equal(6, b.av);
        Assert.Equal(ogre.dv + 1, b.dv);
        // The ogre itself keeps 24 hp, so Boost works on a copy.
        Assert.Equal(24, ogre.hp);
        // When Tune returns 0, hp stays at the base 24. The finally block sets Tune back to null
        // so that later tests get the default.
        Bestiary.Tune = () => 0f;
        try { Assert.Equal(24, Bestiary.Boost(ogre, 1.5f, 2).hp); }
        finally { Bestiary.Tune = null; }
    }

    [Fact]
    public void FixedGroupsByMapAndGroup()
    {
        Assert.Equal(3, Bestiary.DragonFight(102, 1).Count);
        Assert.Equal("Dragon", Bestiary.DragonFight(108, 4)[0].name);
        Assert.Null(Bestiary.DragonFight(108, 1));
        Assert.Equal(293, Bestiary.DragonFight(97, 9)[1].hp);
        Assert.Null(Bestiary.DragonPool(70));
    }
}
