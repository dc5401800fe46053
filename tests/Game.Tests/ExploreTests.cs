/*
 * Plays the game through Play.Run, which takes a script of key names, "wait n" pauses and "click
 * X" clicks, and returns the output with its "--- screen" dumps. The tests cover walking, cell
 * events, exits, wandering fights, a quest giver, the help, journal and chart pages, and the
 * manual text. Play.Saved and Play.NewData return a data folder, and some tests read that folder's
 * autosave.json back.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

/// Exploring from the start, as a player runs it. On Purgatory (map 71) the party
/// starts at 11,9 facing west; the gap in the west wall is at 0,7, the cellar door at 9,8.
public class ExploreTests
{
    // From the start to the cell inside the gap in the west wall, facing west.
    const string ToGap = "D\nW\nW\nA\nW\nW\nW\nW\nW\nW\nW\nW\nW\nW\nW\n";

    /// <summary>
    /// Cuts the output down to its last screen dump. If there is no dump, LastIndexOf gives -1 and
    /// Substring throws.
    /// </summary>
    static string Last(string o) { return o.Substring(o.LastIndexOf("--- screen")); }

    [Fact]
    public void BeginWithTheClassicChoiceAndTheDefaultParty()
    {
        // Return leaves the title, Alpha2 takes the Classic choice, and the last two Returns
        // accept the default party.
        string o = Play.Run("wait 3\nReturn\nAlpha2\nwait 2\nReturn\nReturn\n");
        Assert.Contains("[Classic  (2)]", o);
        Assert.Contains("Classic mode: no hints. You can turn Assisted mode on in Options.", Last(o));
        foreach (var name in new[] { "Aldric", "Mira", "Brother Tam", "Zeva" }) Assert.Contains(name + "\n", Last(o));
        // Classic mode shows no "Next: " hint line.
        Assert.DoesNotContain("Next: ", Last(o));
    }

    [Fact]
    public void WalkingTurningSidesteppingAndTheHiddenDoor()
    {
        string o = Play.Run(Play.Begin + "UpArrow\nS\nQ\nE\nRightArrow\nW\n"
            + "A\nW\nW\nA\nW\nReturn\nwait 2\nA\nW\nW\nW\nW\n");
        Assert.DoesNotContain("error:", o);
        // The step count runs 1, 2, 3 over UpArrow, S and E, so the blocked Q between them adds no
        // step.
        Assert.Contains("Facing W   cell 10,9   steps 1", o);
        Assert.Contains("Facing W   cell 11,9   steps 2", o);
        Assert.Contains("A wall blocks the way.", o);
        Assert.Contains("Facing W   cell 11,8   steps 3", o);
        Assert.Contains("Facing N   cell 11,8", o);
        Assert.Contains("A cellar door. Go down?", o);
        // Return at the cellar door goes down to map 89, where the later moves find the hidden
        // door.
        Assert.Contains("Map 89", o);
        Assert.Contains("The wall gives way: a hidden door swings aside.", Last(o));
        Assert.Contains("Facing E   cell 5,2   steps 4", Last(o));
    }

    [Fact]
    public void CellEventsShowTheMapsTextAndAMonsterInItStartsAFight()
    {
        string o = Play.Run(Play.Load + "A\nW\nW\nW\nW\nD\nD\nW\nW\nW\nW\nA\nW\n", Play.Saved());
        Assert.Contains("Graffiti on the wall: NO ONE LEAVES PURGATORY.", o);
        Assert.Contains("A rowdy drunk lurches out of an alley, fists swinging!", Last(o));
        Assert.Contains("[Attack]", Last(o));
    }

    [Fact]
    public void ExitsAskFirstAndYesMovesOnWithTheBannerAndTheAutosave()
    {
        string data = Play.NewData();
        // The first W at the gap asks, and Escape declines, so the next screen still stands at
        // 0,7. The second W asks again, and Return accepts.
        string o = Play.Run(Play.Begin + ToGap + "W\nEscape\nW\nwait 1\nReturn\nwait 2\nEscape\nwait 4\nReturn\nReturn\n", data);
        int ask = o.IndexOf("Slip through the gap in the wall, out into Dilmun?");
        Assert.True(ask > 0);
        Assert.Contains("Facing W   cell 0,7", o.Substring(o.IndexOf("--- screen", ask)));
        Assert.Contains("Beyond the Walls", o);
        Assert.Contains("Map 70   (22 x 31)", Last(o));
        string save = File.ReadAllText(Path.Combine(data, "autosave.json"));
        // The autosave records the new map, 70.
        Assert.Contains("\"map\":70", save);
        // What the minimap shows: the cells seen on the way, kept by map.
        Assert.Matches("\"explored\":\\[\\{\"map\":71,\"bits\":\"[A-Za-z0-9+/]{8,}", save);
    }

    [Fact]
    public void WanderingFightsFindThePartyInTheOpen()
    {
        // 120 forward-and-back pairs on map 70 give a random encounter room to happen. Only the
        // output after the first "Map 70" is searched.
        string walk = string.Concat(Enumerable.Repeat("W\nS\n", 120));
        string o = Play.Run(Play.Begin + ToGap + "W\nReturn\nwait 2\nEscape\nwait 4\nReturn\nReturn\nD\nD\n" + walk);
        Assert.Contains("[Attack]", o.Substring(o.IndexOf("Map 70")));
    }

    [Fact]
    public void MarrowInHisCornerOffersHisQuestAndItsFight()
    {
        // The save places the party at 2,20 with dir 2. Escape skips the film, and Alpha1 takes
        // the quest's first choice, which leads into the Vermin Swarm fight.
        string o = Play.Run(Play.Load + "W\nwait 2\nEscape\nwait 3\nAlpha1\nwait 2\n", Play.Saved(s => { s.gx = 2; s.gy = 20; s.dir = 2; }));
        Assert.Contains("log: [Film] end marrowmeet (skipped)", o);
        Assert.Contains("Marrow, hedge-wizard\n", o);
        Assert.Contains("[1   Go down to the cellar and clear them out]", o);
        Assert.Contains("Vermin Swarm", Last(o));
        Assert.Contains("[Attack]", Last(o));
    }

    [Fact]
    public void HopsHelpChartJournalAndPlaces()
    {
        // One script visits each page in turn, and the last screen must be the chart that T opens.
        string o = Play.Run(Play.Begin + "F1\nF1\nP\nP\nJ\nclick Story\nclick Chronicle\nclick Four Roads\nclick Manual paragraphs\nJ\nPageDown\nwait 3\nPageUp\nwait 3\nPageUp\nwait 3\nEscape\nwait 4\nReturn\nReturn\nT\n");
        Assert.Contains("Controls\nArrows / WASD\nWalk, turn", o);
        Assert.Contains("Places here (nearest first) - click one to walk there\nNothing of note on this map.", o);
        Assert.Contains("Vengeance must be yours.", o);
        Assert.Contains("What you have learned (click one to read it again):\n[Purgatory]", o);
        Assert.Contains("Low Magic   (your best: level 2)", o);
        Assert.Contains("Manual paragraphs you have been told to read (click a number to read it again).\nNone yet.", o);
        Assert.Contains("Map 89   (8 x 6)", o);
        Assert.Contains("The Chart of Dilmun", Last(o));
        Assert.DoesNotContain("error:", o);
    }

    [Fact]
    public void TheManualPageReadsTheParagraphsFilesText()
    {
        string data = Play.NewData();
        Play.Run(Play.Begin + "W\nW\nD\nW\nReturn\nwait 2\n", data);
        string save = File.ReadAllText(Path.Combine(data, "autosave.json"));
        // The regex rewrites the saved paras list to [2] and stores the result as slot 1, so the
        // second run shows paragraph 2 after loading it.
        File.WriteAllText(Path.Combine(data, "save1.json"), Regex.Replace(save, "\"paras\":\\[[^\\]]*\\]", "\"paras\":[2]"));
        string o = Play.Run("wait 3\nL\nclick Slot 1\nwait 2\nJ\nclick Manual paragraphs\n", data);
        Assert.Contains("Game loaded.", o);
        Assert.Contains("Paragraph 2\nThe milestone's last line can still be read with a finger: SEA, 3 LEAGUES.", Last(o));
    }
}
