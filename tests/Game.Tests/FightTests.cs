/*
 * Plays fights through Play.Run, mostly against the drunks one step from the saved start. Each
 * fight's start is shaped by Play.Saved tweaks to hero stats, items and spells. The tests check
 * attacks, targeting, fleeing, quick fights, spells, potions, victory pay, and defeat with and
 * without permadeath. Random outcomes are met by matching either result or by retrying.
 */
using System.IO;
using System.Text.RegularExpressions;
using DragonWars;
using Xunit;

/// Fighting from the start: the rowdy drunks one step north of slot 1's party. The
/// party acts in Dexterity order: Mira, Aldric, Brother Tam, Zeva.
public class FightTests
{
    /// <summary>
    /// Loads the save and steps one cell forward into the drunks' fight.
    /// </summary>
    const string IntoTheFight = Play.Load + "W\nwait 2\n";
    // Every hero defends, round after round, until none stands.
    static readonly string Lose = string.Concat(System.Linq.Enumerable.Repeat("D\nwait 2\n", 130)) + "wait 4\nReturn\nwait 2\n";

    /// <summary>
    /// Finds a hero by name in the save; Array.Find gives null if no hero has that name.
    /// </summary>
    static SaveHero Hero(SaveData s, string name) { return System.Array.Find(s.heroes, h => h.name == name); }
    /// <summary>
    /// Returns the output from the last place the mark appears. If the mark is absent, the test
    /// fails with the mark named.
    /// </summary>
    static string After(string o, string mark) { int i = o.LastIndexOf(mark); Assert.True(i >= 0, "missing: " + mark); return o.Substring(i); }

    [Fact]
    public void AttackMightyDefendAndTheFoesTurn()
    {
        // Weak arms, so the drunk lives through the first blows.
        string o = Play.Run(IntoTheFight + "A\nwait 2\nM\nwait 2\nD\nwait 1\nD\nwait 4\n", Play.Saved(s => { foreach (var h in s.heroes) h.str = 6; }));
        // A, M and D give Mira's attack, Aldric's mighty blow and Brother Tam's brace, in that
        // Dexterity order. Either a hit or a miss is accepted.
        Assert.Contains("A rowdy drunk lurches out of an alley, fists swinging!", o);
        Assert.Matches(@"Mira (hits|misses) Rowdy Drunk", o);
        Assert.Matches(@"Aldric (lands a mighty blow on|misses) Rowdy Drunk", o);
        Assert.Contains("Brother Tam braces (+2 DV).", o);
        Assert.Matches(@"Rowdy Drunk (swings at [A-Za-z ]+ and misses\.|hits [A-Za-z ]+ for \d+)", o);
    }

    [Fact]
    public void SeveralFoesAreTargetedByNumberWithTheirHitChance()
    {
        // Bandits come one to three at a time: a fight with more than one shows the choice.
        for (int tries = 0; ; tries++)
        {
            // The save places the party at 3,5 with dir 2, so the W walks into the bandits.
            string o = Play.Run(Play.Load + "W\nwait 2\nA\nwait 1\nAlpha1\nwait 2\n", Play.Saved(s => { s.gx = 3; s.gy = 5; s.dir = 2; }));
            Assert.Contains("Bandits step out of a doorway, knives drawn!", o);
            Assert.Matches("Mira (hits|misses) Road Bandit", o);
            // A lone bandit brings no target prompt, so the fight is replayed. After 20 retries
            // the loop falls through, and the match below fails if the prompt never came.
            if (!o.Contains("Mira: click a monster, or press its number") && tries < 20) continue;
            Assert.Matches(@"Road Bandit\n\d+% to hit\n1\nRoad Bandit\n\d+% to hit\n2\n", o);
            break;
        }
    }

    [Fact]
    public void FleeingSlipsAwayOrIsCaught()
    {
        string o = Play.Run(IntoTheFight + "F\nwait 2\n", Play.Saved());
        // Fleeing is random, so either outcome passes.
        Assert.Matches("You slip away into the dark\\.|You cannot escape!", o);
    }

    [Fact]
    public void QuickFightRunsByItselfAndStopsAsTheCodeSays()
    {
        string won = Play.Run(IntoTheFight + "Q\nwait 30\n", Play.Saved());
        Assert.Contains("Quick fight: everyone attacks until it's over or someone is badly hurt (Space stops).", won);
        Assert.Contains("Victory! ", won);
        // After one defended round, Q starts the quick fight, which stops because Aldric has only
        // 5 health.
        string stopped = Play.Run(IntoTheFight + "D\nwait 2\nQ\nwait 3\n", Play.Saved(s => Hero(s, "Aldric").health = 5));
        Assert.Contains("Quick fight stops: Aldric is badly hurt.", stopped);
        // Space pressed right after Q breaks off the quick fight.
        string broken = Play.Run(IntoTheFight + "Q\nSpace\n", Play.Saved());
        Assert.Contains("Quick fight interrupted.", broken);
    }

    [Fact]
    public void SpellsHitSummonAndNeedPower()
    {
        // The caster is made the quickest, so it acts first.
        string o = Play.Run(IntoTheFight + "S\nEquals\nAlpha3\nwait 4\n", Play.Saved(s => Hero(s, "Brother Tam").dex = 20));
        Assert.Contains("Power to invest:", o);
        Assert.Contains("[Sun Stroke  (2 pow)   1-8 per power, one foe]", o);
        Assert.Matches("Brother Tam's Sun Stroke (hits Rowdy Drunk for \\d+|misses Rowdy Drunk)", o);
        string summon = Play.Run(IntoTheFight + "S\nAlpha1\nwait 4\n", Play.Saved(s =>
        {
            var zeva = Hero(s, "Zeva");
            zeva.dex = 20;
            zeva.spells = new[] { "Air Summon" };
            // Zeva's skill ids and levels pair by index: Low Magic at level 2 and High Magic at
            // level 1.
            zeva.skillIds = new[] { (int)Skill.LowMagic, (int)Skill.HighMagic };
            zeva.skillLevels = new[] { 2, 1 };
        }));
        Assert.Contains("Zeva casts Air Summon: a ", summon);
        Assert.Contains("joins the party and fights until it falls!", summon);
        // With no power, S does not reach the power prompt.
        string none = Play.Run(IntoTheFight + "S\nwait 1\n", Play.Saved(s => { Hero(s, "Brother Tam").dex = 20; Hero(s, "Brother Tam").power = 0; }));
        Assert.Contains("Brother Tam's turn", none);
        Assert.DoesNotContain("Power to invest:", none);
    }

    [Fact]
    public void APotionHealsAndIsUsedUp()
    {
        string o = Play.Run(IntoTheFight + "I\nAlpha1\nAlpha1\nwait 3\n", Play.Saved(s =>
        {
            Hero(s, "Aldric").health = 10;
            Hero(s, "Brother Tam").dex = 20;
            Hero(s, "Brother Tam").items = new[] { new Item { name = "Healing Potion" } };
        }));
        Assert.Contains("Use which item?   (press its number)", o);
        Assert.Contains("Aldric drinks the potion and feels better.", o);
        // Nothing after the drinking line names the potion, so it was used up.
        Assert.DoesNotContain("Healing Potion", After(o, "Aldric drinks the potion"));
    }

    [Fact]
    public void VictoryPaysLevelsUpAndSaves()
    {
        // At 95 xp, the fight's pay takes Mira to level 2.
        string data = Play.Saved(s => { foreach (var h in s.heroes) h.xp = 95; });
        string o = Play.Run(IntoTheFight + "Q\nwait 30\n", data);
        // No gold is named when the foes dropped none.
        var m = Regex.Match(o, "Victory! (\\d+) experience each(, (\\d+) gold)?\\.");
        Assert.True(m.Success);
        // Gold starts at 20. If the pay names, say, 7 gold, the screen must read Gold 27; if it
        // names none, Gold 20.
        Assert.Contains("Gold " + (20 + (m.Groups[3].Success ? int.Parse(m.Groups[3].Value) : 0)) + " ", After(o, "--- screen"));
        Assert.Contains("Mira reaches level 2! (+2 points: press C)", o);
        Assert.Contains("\"level\":2", File.ReadAllText(Path.Combine(data, "autosave.json")));
    }

    [Fact]
    public void DefeatRespawnsWithHalfTheGold()
    {
        // With 1 health, stun 1 and dex 0, the drunks can finish the party while Lose defends
        // round after round.
        string o = Play.Run(IntoTheFight + Lose, Play.Saved(s => { foreach (var h in s.heroes) { h.health = 1; h.stun = 1; h.dex = 0; } }));
        Assert.Contains("The party has fallen", o);
        Assert.Contains("Battered and robbed of hope, you crawl back to where it began.", o);
        // Half of the starting 20 gold is 10.
        Assert.Contains("Gold 10 ", After(o, "--- screen"));
    }

    [Fact]
    public void WithPermadeathTheFallenStayDeadAndTheRunEnds()
    {
        // The extra JSON passed to Play.Saved sets dw_permadeath to 1.
        string o = Play.Run(IntoTheFight + Lose,
            Play.Saved(s => { foreach (var h in s.heroes) { h.health = 1; h.stun = 1; h.dex = 0; } }, ",\"dw_permadeath\":1"));
        Assert.Contains(" has fallen for good.", o);
        Assert.Contains("Every hero is dead. Press Enter to return to the title screen.", o);
        // The last screen is the title again.
        Assert.Contains("[Begin  (Enter)]", After(o, "--- screen"));
    }
}
