/*
 * Checks spell lookup in-process. ForScroll matches scroll text loosely, by alias, spacing or
 * case, and gives null for "Mage", junk or null, while ByName needs the exact name.
 */
using DragonWars;
using Xunit;

public class SpellsTests
{
    [Fact]
    public void ScrollsFindTheirSpellByAliasNameOrStart()
    {
        Assert.Equal("Lesser Heal", Spells.ForScroll("LesserHeal @2").name);
        Assert.Equal("Mage Fire", Spells.ForScroll("mage-fire").name);
        Assert.Same(Spells.ByName("Armor of Light"), Spells.ForScroll("ArmorOfLt"));
        Assert.Null(Spells.ForScroll("Mage"));
        Assert.Null(Spells.ForScroll("@@@"));
        Assert.Null(Spells.ForScroll(null));
    }

    [Fact]
    public void ByNameIsExactAndAllStartsWithTheCarriedSpells()
    {
        Assert.Null(Spells.ByName("mage fire"));
        Assert.Same(Spells.MageFire, Spells.All[0]);
    }

    [Fact]
    public void OnlyFixedSpellsShowTheirCost()
    {
        // Charm's fixed cost shows in brackets, while Mage Fire shows only its note.
        Assert.Equal("+1 AV this fight, heals 1-2 (3)", Spells.Charm.CostText);
        Assert.Equal(Spells.MageFire.note, Spells.MageFire.CostText);
        Assert.False(new SpellDef { kind = SpellKind.Summon, variable = true }.VaryCost);
        Assert.False(new SpellDef { kind = SpellKind.Field }.InCombat);
    }
}
