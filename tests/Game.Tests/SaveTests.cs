/*
 * Besides the printed screens, the tests read the written save and prefs files back from the data
 * folder. Some reuse one folder across runs, so one run's files feed the next.
 */
using System.IO;
using System.Linq;
using Xunit;

/// Saving, loading, options and quitting from the start, across runs where a job spans
/// them.
public class SaveTests
{
    static string Last(string o) { return o.Substring(o.LastIndexOf("--- screen")); }
    static string At(string data, string file) { return Path.Combine(data, file); }

    [Fact]
    public void SavingToASlotAsksBeforeOverwritingAndKeepsABackup()
    {
        string data = Play.NewData();
        // The first click on empty slot 2 saves, the second only warns, and the third overwrites
        // and leaves save2.json.bak. The W step moves the party from 11,9 to 10,9, the cell save2
        // must hold.
        string o = Play.Run(Play.Begin + "W\nEscape\nclick Save game\nclick Slot 1\nclick Slot 2\nclick Slot 2\nclick Slot 2\n", data);
        Assert.Contains("Saved to slot 1.", o);
        Assert.Contains("WARNING: Slot 2 already holds a game. NOT SAVED YET. Click it again to overwrite.", o);
        Assert.Contains("Saved to slot 2.", Last(o));
        Assert.True(File.Exists(At(data, "save1.json")) && File.Exists(At(data, "save2.json.bak")));
        Assert.Contains("\"gx\":10,\"gy\":9", File.ReadAllText(At(data, "save2.json")));
    }

    [Fact]
    public void LoadingPutsBackWhatWasSavedOrSaysWhyNot()
    {
        // dir 1 must come back as facing E, along with the changed map, cell, gold and name.
        string data = Play.Saved(s => { s.map = 89; s.gx = 5; s.gy = 3; s.dir = 1; s.gold = 77; s.heroes[1].name = "Mirabel"; s.explored = new[] { new DragonWars.SaveExplored { map = 89, bits = "AQ==" } }; });
        string o = Play.Run(Play.Load, data);
        Assert.Contains("Game loaded.", o);
        Assert.Contains("Map 89   (8 x 6)\nFacing E   cell 5,3", Last(o));
        Assert.Contains("Gold 77 ", Last(o));
        Assert.Contains("Mirabel", Last(o));
        string fromPause = Play.Run(Play.Begin + "Escape\nclick Load game\nclick Slot 1\nwait 1\n", data);
        Assert.Contains("Map 89   (8 x 6)\nFacing E   cell 5,3", Last(fromPause));
        string bad = Play.Run(Play.Load, Play.Saved(s => s.map = 999));
        Assert.Contains("That save can't be read.", bad);
    }

    [Fact]
    public void QuickSaveAndLoadWithTheirMessages()
    {
        string data = Play.NewData();
        // F9 before any quick save only warns. F6 then saves at 10,9, S moves away, and F9 brings
        // the party back to 10,9.
        string o = Play.Run(Play.Begin + "F9\nW\nF6\nS\nF9\nwait 1\n", data);
        Assert.Contains("No quick save yet (F6).", o);
        Assert.Contains("Quick saved.", o);
        Assert.Contains("Quick loaded.", Last(o));
        Assert.Contains("cell 10,9", Last(o));
        Assert.True(File.Exists(At(data, "quicksave.json")));
        // W steps toward the drunk from the slot-1 cell, and during what follows F6 is refused
        // with "Not now."
        string busy = Play.Run(Play.Load + "W\nwait 2\nF6\n", Play.Saved());
        Assert.Contains("Not now.", busy);
    }

    [Fact]
    public void TheAutosaveFollowsMapChangesAndVictoriesAndRotatesItsBackups()
    {
        string data = Play.Saved();
        // Down the cellar door, up the stairs, down again: three map changes.
        Play.Run(Play.Load + "S\nD\nW\nW\nW\nD\nW\nW\nW\nW\nW\nReturn\nwait 2\nD\nD\nW\nwait 2\nD\nD\nW\nReturn\nwait 2\n", data);
        // The newest autosave sits in autosave.json and older ones shift to .bak1, then .bak2, so
        // three map changes leave 89, 71, 89.
        Assert.Contains("\"map\":89", File.ReadAllText(At(data, "autosave.json")));
        Assert.Contains("\"map\":71", File.ReadAllText(At(data, "autosave.json.bak1")));
        Assert.Contains("\"map\":89", File.ReadAllText(At(data, "autosave.json.bak2")));
        string fight = Play.Saved();
        // W meets the drunk, and Q with a long wait ends the fight. The autosave after it must
        // hold an xp starting with a non-zero digit.
        Play.Run(Play.Load + "W\nwait 2\nQ\nwait 30\n", fight);
        Assert.Matches("\"xp\":[1-9]", File.ReadAllText(At(fight, "autosave.json")));
    }

    [Fact]
    public void OptionsAreKeptForTheNextRunAndMAndXMute()
    {
        string data = Play.NewData();
        // slide 2 0.3 sets music volume to 30%, and the prefs file must hold 0.3.
        string first = Play.Run(Play.Begin + "M\nX\nEscape\nclick Options\nclick Audio\nslide 2 0.3\n", data);
        Assert.Contains("Music volume   30%", Last(first));
        Assert.Contains("[x] \nMute music (M)\n[x] \nMute effects + ambience (X)", Last(first));
        Assert.Contains("\"musicVol\": 0.3", File.ReadAllText(At(data, "playerprefs.json")));
        // A second run on the same folder turns Assisted mode off, turns Permadeath on and types "
        // the Bold" after Aldric's name.
        Play.Run(Play.Begin + "Escape\nclick Options\nclick Game\nclick Assisted mode (journal guide + hints)\n"
            + "click Permadeath (fallen heroes stay dead)\nclick Party\ntype  the Bold\nclick Back\n", data);
        string o = Play.Run(Play.Begin + "Escape\nclick Options\nclick Audio\n", data);
        Assert.Contains("Music volume   30%", Last(o));
        Assert.Contains("Aldric the Bold", o);
        // With Assisted mode off, no "Next: " guide text may appear.
        Assert.DoesNotContain("Next: ", o);
        string game = Play.Run(Play.Begin + "Escape\nclick Options\nclick Game\nclick Fullscreen\n", data);
        Assert.Contains("[ ] \nFullscreen\n[x] \nLightning flashes in storms\n[ ] \nAssisted mode (journal guide + hints)", game);
        Assert.Contains("[x] \nPermadeath (fallen heroes stay dead)", game);
        Assert.Contains("[x] \nFullscreen", Last(game));
    }

    [Fact]
    public void TheManualIsHandedToTheSystemOrNotFound()
    {
        string o = Play.Run("wait 3\nclick Read the manual (PDF)\n");
        Assert.Contains("Manual.pdf not found. Put a copy next to the game, or read paragraphs by clicking them in the story text.", o);
        string data = Play.NewData();
        string pdf = At(data, "Manual.pdf");
        File.WriteAllText(pdf, "%PDF-1.4");
        // Forward slashes keep backslashes, which would need escaping, out of the JSON string.
        File.WriteAllText(At(data, "playerprefs.json"), "{\"manualPath\":\"" + pdf.Replace("\\", "/") + "\"}");
        string found = Play.Run("wait 3\nclick Read the manual (PDF)\n", data);
        Assert.Contains("log: OpenURL file://", found);
        Assert.Contains("Manual.pdf", found.Substring(found.IndexOf("OpenURL")));
    }

    [Fact]
    public void QuitAsksAndYesEndsTheProgram()
    {
        // No, Go Back returns to the pause menu. After Yes the program ends, so the W keys are
        // never taken and no "steps 1" appears.
        string o = Play.Run(Play.Begin + "Escape\nclick Quit game\nclick No, Go Back\nclick Quit game\nclick Yes, Quit\nW\nW\n");
        Assert.Contains("Are you sure you want to quit?", o);
        Assert.Contains("[Resume]", o.Substring(o.IndexOf("Are you sure")));
        Assert.DoesNotContain("steps 1", o);
    }
}
