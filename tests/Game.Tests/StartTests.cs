/*
 * Starts a new game and expects the title's buttons, then map 71 after them, one W step from 11,9
 * to 10,9, and a wall ending the run, with no error line.
 */
using Xunit;

public class StartTests
{
    [Fact]
    public void TheTitleThenTheStartMapWhereThePartyWalksIntoAWall()
    {
        string o = Play.Run(Play.Begin + "W\nA\nW\n");
        Assert.DoesNotContain("error:", o);
        int title = o.IndexOf("[Begin  (Enter)]");
        Assert.True(title > 0);
        Assert.Contains("[Options]", o);
        Assert.Contains("[Read the manual (PDF)]", o);
        Assert.True(o.IndexOf("Map 71", title) > title);
        Assert.Contains("cell 11,9   steps 0", o);
        Assert.Contains("Facing S   cell 10,9   steps 1", o);
        Assert.EndsWith("A wall blocks the way.", o.TrimEnd());
    }
}
