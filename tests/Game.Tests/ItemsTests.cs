/*
 * Checks Item's Title, Blurb, ArmorSlot and Empty. It also checks that Items.Random hands out
 * copies of Scraps entries, and a dragonstone for Random(1f).
 */
using DragonWars;
using Xunit;

public class ItemsTests
{
    [Fact]
    public void TitleDropsTheMakersMarksAndNamesDragonstones()
    {
        Assert.Equal("Long Sword", new Item { name = "Long Sword @3" }.Title);
        // A trailing " @3" is dropped, but a name that is only "@odd" stays as it is.
        Assert.Equal("@odd", new Item { name = "@odd" }.Title);
        Assert.Equal("Dragonstone", new Item { name = "Dragon Stone of Eld" }.Title);
    }

    [Fact]
    public void BlurbSaysWhatAThingDoes()
    {
        // A scroll's "teaches" text wins over isWeapon.
        Assert.Equal("teaches Charm", new Item { name = "Scroll", scroll = "Charm", isWeapon = true }.Blurb);
        Assert.Equal("1-3 dmg, Swords, AV +1, STR 6", Items.Scraps[2].Blurb);
        Assert.Equal("AC 2", Items.Scraps[6].Blurb);
        // With maxCharges 3 and no charges set, the blurb reads -1/3 and the item counts as Empty.
        Assert.Equal("-1/3 charges", new Item { name = "Wand", maxCharges = 3 }.Blurb);
        Assert.True(new Item { name = "Wand", maxCharges = 3 }.Empty);
    }

    [Fact]
    public void ArmorSlotsAreReadFromTheName()
    {
        // "Shield" gives slot 1 even when "Helm" is in the name, and matching ignores case, as
        // "mail coif" shows.
        Assert.Equal(1, new Item { name = "Shield of the Helm" }.ArmorSlot);
        Assert.Equal(2, new Item { name = "mail coif" }.ArmorSlot);
        Assert.Equal(3, new Item { name = "Cloak" }.ArmorSlot);
        Assert.Equal(0, new Item { name = "Plate" }.ArmorSlot);
    }

    [Fact]
    public void RandomFindsAreFreshCopiesOrDragonstones()
    {
        Assert.True(Items.Random(1f).IsDragonstone);
        for (int i = 0; i < 50; i++)
        {
            var it = Items.Random(0f);
            // Each find is not itself an entry of Scraps, yet it matches one in name, dmax and ac.
            Assert.DoesNotContain(it, Items.Scraps);
            Assert.Contains(Items.Scraps, s => s.name == it.name && s.dmax == it.dmax && s.ac == it.ac);
        }
    }
}
