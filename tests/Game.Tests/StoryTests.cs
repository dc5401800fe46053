/*
 * Results are read from printed screens and "log:" lines, the saved beats list in save1.json and
 * the film-reel tour's own log. Each run starts from Begin, from a loaded edited save, or with the
 * -selftest flag.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

/// Story cards, films, the finale and the credits from the start.
public class StoryTests
{
    static string Last(string o) { return o.Substring(o.LastIndexOf("--- screen")); }

    [Fact]
    public void AStoryCardTypesOutAdvancesAndIsNotShownTwice()
    {
        string data = Play.NewData();
        // Begin with a shorter wait, then a save to slot 1 to record the seen card.
        string o = Play.Run("wait 3\nReturn\nReturn\nwait 1\nReturn\nReturn\nEscape\nclick Save game\nclick Slot 1\n", data);
        // One screen must hold only the title and its first line before the next screen starts, so
        // the card is typed out over several screens.
        Assert.Matches("--- screen t=[0-9.]+\nPurgatory\nStripped of everything[^\n]*\n--- screen", o);
        Assert.Contains("(F1 shows the controls.)\npress any key", o);
        Assert.Contains("\nPurgatory.\n", o);
        Assert.Contains("\"beats\":[\"purgatory\"", File.ReadAllText(Path.Combine(data, "save1.json")));
        // Loading a save whose beats list already holds purgatory must not open that card again.
        Assert.DoesNotContain("[Story] beat purgatory opened", Play.Run(Play.Load, data));
    }

    [Fact]
    public void EveryStoryCardReplaysFromTheJournal()
    {
        string[] ids = { "purgatory", "dilmun", "byzanople", "byzplan105", "byzplan79", "byzcamp99", "ban", "nisir", "woods", "necropolis",
            "valley", "underworld", "shadow", "nergal", "isle", "sunken", "dwarfvalley", "clanhall", "ruins75", "mountain", "nergaldeal",
            "irkallafree", "dwarvesawake", "queenyield", "queenword", "sword" };
        string titles = Play.Run(Play.Load + "J\n", Play.Saved(s => s.beats = ids));
        // Takes each bracketed label after the last "What you have learned" heading. One label per
        // beat is expected, and these titles drive the replay run.
        var learned = Regex.Matches(titles.Substring(titles.LastIndexOf("What you have learned")), @"\n\[([^\]\n]+)\]").Select(m => m.Groups[1].Value).ToArray();
        Assert.Equal(ids.Length, learned.Length);
        // For each title: open the journal, click the title, wait, then press Return twice to
        // close the card.
        string o = Play.Run(Play.Load + string.Concat(learned.Select(t => "J\nclick " + t + "\nwait 1\nReturn\nReturn\n")), Play.Saved(s => s.beats = ids));
        foreach (var t in learned) Assert.Contains("\n" + t + "\n", o.Substring(o.IndexOf("Game loaded.")));
        Assert.DoesNotContain("error:", o);
    }

    [Fact]
    public void AFilmShowsItsCaptionsAdvancesAndSkipsBackToPlay()
    {
        // Walks from the start to the escape film's trigger, confirms with Return, advances a
        // caption with Space and skips with Escape.
        string o = Play.Run(Play.Begin + "D\nW\nW\nA\nW\nW\nW\nW\nW\nW\nW\nW\nW\nW\nW\nW\nReturn\nwait 3\nSpace\nwait 1\nEscape\nwait 4\n");
        Assert.Contains("log: [Film] begin escape", o);
        Assert.Contains("Every wall has a weak place. Purgatory's is here: stone mortared in a hurry, a long time ago.\nEsc: skip the scene", o);
        Assert.Contains("log: [Film] end escape (skipped)", o);
        Assert.Contains("Beyond the Walls", Last(o));
    }

    [Fact]
    public void EveryFilmPlaysInTheFilmReelTour()
    {
        string data = Play.NewData();
        Directory.CreateDirectory(Path.Combine(data, "tour"));
        // tour.txt names the tour that -selftest runs.
        File.WriteAllText(Path.Combine(data, "tour", "tour.txt"), "filmreel");
        Directory.CreateDirectory(Path.Combine(data, "E:/Unity/DragonWars/Tour"));
        File.WriteAllText(Path.Combine(data, "E:/Unity/DragonWars/Tour/noshots"), "");
        string o = Play.Run("wait 1000\n", data, "-selftest");
        string log = File.ReadAllText(Path.Combine(data, "tour", "filmreel.log"));
        // Each of the 26 films must log its done line, with no timeout.
        Assert.Equal(26, Regex.Matches(log, @"FILM \w+ done").Count);
        Assert.DoesNotContain("TIMEOUT", log);
        Assert.DoesNotContain("error:", o);
    }

    [Fact]
    public void TheFinaleEndsInTheCreditsAndTheCreditsInTheTitle()
    {
        string walk = string.Concat(Enumerable.Repeat("W\n", 420));
        string o = Play.Run(Play.Load + "wait 1\nReturn\nReturn\nW\nwait 3\nReturn\nReturn\nwait 3\nReturn\nReturn\nwait 2\n" + walk
            + "wait 3\nSpace\nwait 10\nSpace\nwait 10\nSpace\nwait 10\nReturn\nReturn\nwait 3\nReturn\nReturn\nwait 10\nwait 10\nwait 10\nwait 15\nReturn\n", Play.Saved(s =>
            {
                // The edited save starts on map 88 at 19,13 facing E, with Aldric carrying only
                // Remains, which the finale's prompt casts into the Pit.
                s.map = 88; s.gx = 19; s.gy = 13; s.dir = 1;
                s.heroes[0].items = new[] { new DragonWars.Item { name = "Remains" } };
            }));
        Assert.Contains("The Finger of Rock", o);
        Assert.Contains("Space: cast Namtar's remains into the Pit", o);
        Assert.Contains("The Pit Closes", o);
        Assert.Contains("Thank you for playing.", o);
        Assert.Contains("[Begin  (Enter)]", Last(o));
        Assert.DoesNotContain("error:", o);
    }
}
