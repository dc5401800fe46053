/*
 * Runs the player program from a loaded slot-1 save, opens the character sheet with "C" and checks
 * printed screens and log lines. Geared builds that save with fixed gear plus per-hero edits. Each
 * test then sends Play.Load and a script of keys and clicks, and Last limits an assertion to the
 * final screen, where the script's end result shows.
 */
using System.IO;
using DragonWars;
using Xunit;

/// The party from the start: the character sheet and what is done from it. Slot 1's
/// party, with Aldric hurt and carrying gear, a potion and a lantern, Zeva a scroll.
public class PartyTests
{
    /// <summary>
    /// Only the name is set, so every other field keeps its default: the potion is neither weapon
    /// nor armour.
    /// </summary>
    static Item Thing(string name) { return new Item { name = name }; }

    /// <summary>
    /// Returns the data folder from Play.Saved. The fixed gear goes on first and the extra edits
    /// run after it in the given order, so an edit can replace that gear.
    /// </summary>
    static string Geared(params (string hero, System.Action<SaveHero> edit)[] more)
    {
        return Play.Saved(s =>
        {
            var aldric = s.heroes[0];
            // Health 20 against the saved 37 leaves a wound for bandaging and Lesser Heal to
            // restore.
            aldric.health = 20;
            aldric.items = new[]
            {
                Thing("Healing Potion"),
                new Item { name = "Rusty Knife", isWeapon = true, skill = Skill.Swords, dmin = 1, dmax = 4, strReq = 8 },
                new Item { name = "Leather Scraps", isArmor = true, ac = 2 },
                new Item { name = "Lantern", maxCharges = 3, charges = 3 },
            };
            s.heroes[3].items = new[] { new Item { name = "Scroll of Disarm", scroll = "Disarm" } };
            // Array.Find gives null for an unknown name, so a misspelt hero hands null to the
            // edit, and the edits used here then throw.
            foreach (var (hero, edit) in more) edit(System.Array.Find(s.heroes, h => h.name == hero));
        });
    }

    /// <summary>
    /// With no "--- screen" marker, LastIndexOf gives -1 and Substring throws.
    /// </summary>
    static string Last(string o) { return o.Substring(o.LastIndexOf("--- screen")); }

    [Fact]
    public void TheSheetSpendsPointsOnAttributesAndSkillsWithinItsLimits()
    {
        // The two "+ (1)" labels differ only in spacing and pick different buttons. After them
        // Points fall from 5 to 3, Strength reads 18 and Climb 2, while High Magic's button priced
        // 10 stays on the screen.
        string o = Play.Run(Play.Load + "C\nclick +  (1)\nclick + (1)\nclick + (10)\n", Play.Saved());
        Assert.Contains("Level 1    XP 0/100    Points 5\nStrength  17", o);
        Assert.Contains("Weapon: Fists", o);
        Assert.Contains("Skills   (+ buys a level; click a name to use it here)", o);
        Assert.Contains("Points 3\nStrength  18", Last(o));
        Assert.Contains("[Climb  2]", Last(o));
        Assert.Contains("High Magic\n[+ (10)]", Last(o));
        Assert.Contains("Brother Tam", Play.Run(Play.Load + "C\nclick Brother Tam\n", Play.Saved()));
    }

    [Fact]
    public void GearIsWornSortedArrangedGivenDroppedAndWoundsBandaged()
    {
        string o = Play.Run(Play.Load + "C\nclick Equip\nclick Unequip\nclick Equip\nclick Sort Gear\nclick Auto-assign Gear\nclick Undo\n"
            + "click Give\nclick Mira #2\nclick Lantern\nclick Drop\nclick Really drop?\nclick Brother Tam\nclick Bandage Aldric\n", Geared());
        Assert.Contains("Aldric takes up the Rusty Knife. AV ", o);
        Assert.Contains("Aldric puts away the Rusty Knife.", o);
        Assert.Contains("Sorted Aldric's pack: worn gear first, then weapons, armour, scrolls, Dragonstones and the rest.", o);
        Assert.Contains("Gear sorted: ", o);
        Assert.Contains("Gear put back the way it was.", o);
        // A pattern is used because the assertion leaves open which item ends up given.
        Assert.Matches("Aldric gives [A-Za-z ]+ to Mira\\.", o);
        Assert.Contains("Drop the Lantern? It is gone for good. Click again to drop it.", o);
        Assert.Contains("Aldric drops the Lantern.", o);
        Assert.Matches("Brother Tam bandages Aldric: \\+\\d+ health\\.", o);
    }

    [Fact]
    public void FieldSpellsHealOrSayWhyNot()
    {
        string o = Play.Run(Play.Load + "C\nclick Brother Tam\nclick Lesser Heal\nclick Cast (1)\n", Geared());
        Assert.Matches("Brother Tam casts Lesser Heal on Aldric: \\+\\d+ health\\.", o);
        string weak = Play.Run(Play.Load + "C\nclick Brother Tam\nclick Lesser Heal\nclick Cast (1)\nclick Mira\nclick Lesser Heal\n",
            Geared(("Brother Tam", h => h.power = 0), ("Mira", h => h.spells = new[] { "Lesser Heal" })));
        Assert.Contains("Brother Tam has too little Power for Lesser Heal (1 needed, 0 left).", weak);
        Assert.Contains("Mira lacks the skill to cast it.", weak);
    }

    [Fact]
    public void ItemsAndSkillsAreUsedFromTheSheet()
    {
        string o = Play.Run(Play.Load + "C\nclick Drink\nclick Light\nclick Zeva\nclick Learn\nclick Aldric\nclick Climb  1\n", Geared());
        Assert.Contains("Aldric drinks the potion and feels better.", o);
        Assert.Contains("The lantern flares up and lights the way for a long while (2 of 3 uses left).", o);
        Assert.Contains("Zeva learns Disarm (4): one foe loses its weapon (claws are unaffected).", o);
        Assert.Contains("That skill has no use here.", o);
        Assert.DoesNotContain("[Use here]", o);
    }

    [Fact]
    public void TheFastTestFileBoostsThePartyAtBegin()
    {
        string data = Play.NewData();
        File.WriteAllText(Path.Combine(data, "fasttest.txt"), "1000 2 3 4");
        string o = Play.Run(Play.Begin + "C\n", data);
        Assert.Contains("Fast test start: 1000 gold, +2 to every attribute, 3 extra points, level 4.", o);
        // 5 starting points, 3 extra and 2 for each of the 3 levels gained give the 14 asserted;
        // Strength 17 + 2 gives 19.
        Assert.Contains("Level 4    XP 0/1000    Points 14\nStrength  19", Last(o));
        Assert.Contains("Gold 1000 ", Last(o));
    }
}
