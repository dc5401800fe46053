/*
 * Checks that MapData's three-byte cells keep a cell's walls in the first byte. It also checks
 * that MapFixes.Apply changes walls on map 88 and leaves map 89 as it was.
 */
using DragonWars;
using Xunit;

public class MapsTests
{
    static MapData Blank(int id, int w, int h)
    {
        return new MapData { id = id, width = w, height = h, cells = new int[w * h * 3] };
    }

    [Fact]
    public void CellsAreThreeBytesWithWallsInTheFirst()
    {
        var m = Blank(1, 4, 3);
        // Cell (1,2) at width 4 starts at (2*4+1)*3 = 27. The value 0x21 gives north wall 2 from
        // the high nibble and west wall 1 from the low nibble.
        m.cells[(2 * 4 + 1) * 3] = 0x21;
        m.cells[(2 * 4 + 1) * 3 + 2] = 7;
        Assert.Equal(2, m.NorthWall(1, 2));
        Assert.Equal(1, m.WestWall(1, 2));
        Assert.Equal(7, m.Byte2(1, 2));
    }

    [Fact]
    public void FixesSetOneWallOfTheirMapAndKeepTheOther()
    {
        var m88 = Blank(88, 32, 20);
        var other = Blank(89, 32, 20);
        int i = (16 * 32 + 26) * 3;
        m88.cells[i] = 0x13;
        var f = new MapFile { maps = new[] { m88, other } };
        MapFixes.Apply(f);
        // The value 0x13 becomes north wall 2, while west wall 3 stays.
        Assert.Equal(2, m88.NorthWall(26, 16));
        Assert.Equal(3, m88.WestWall(26, 16));
        Assert.Equal(2, m88.WestWall(5, 18));
        Assert.All(other.cells, c => Assert.Equal(0, c));
    }
}
