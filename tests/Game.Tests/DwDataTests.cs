/*
 * Builds a small scripts blob by hand and loads it with DwData.Load. It checks that the header,
 * map record and resources are read, that bad input raises FormatException, and that DecodeText
 * turns packed five-bit commands into text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DragonWars.Vm;
using Xunit;

public class DwDataTests
{
    static void U16(List<byte> b, int v) { b.Add((byte)v); b.Add((byte)(v >> 8)); }

    /// A scripts blob: header, the char table (index i holds 'a'+i-1 with the high bit set,
    /// 13 a carriage return), one map record and two resources.
    static byte[] Blob(int version = 1)
    {
        var b = new List<byte>(Encoding.ASCII.GetBytes("DWSC"));
        // The version comes first, then a 2 that matches the two resources that follow.
        U16(b, version); U16(b, 2);
        // Index 8 gives 'a'+7 = 'h' and 9 gives 'i'. Index 13 is the carriage return and 40 is
        // '!'. The high bit is set on every entry.
        for (int i = 0; i < 128; i++) b.Add((byte)(0x80 | (i == 13 ? 13 : i == 40 ? '!' : 'a' + (i - 1) % 26)));
        U16(b, 1);
        b.AddRange(new byte[] { 1, 16, 12 }); U16(b, 0x20); U16(b, 0x300); U16(b, 9);
        U16(b, 71); b.AddRange(BitConverter.GetBytes(3)); b.AddRange(new byte[] { 1, 2, 3 });
        // This resource has the same id, 71, as the one before it. Get(71) returns {9, 9}, so the
        // later entry replaces the earlier one.
        U16(b, 71); b.AddRange(BitConverter.GetBytes(2)); b.AddRange(new byte[] { 9, 9 });
        return b.ToArray();
    }

    [Fact]
    public void LoadReadsTheMapsAndResources()
    {
        var d = DwData.Load(Blob());
        var m = d.GetMap(1);
        Assert.Equal(16, m.Width);
        Assert.Equal(12, m.Height);
        Assert.Equal(0x300, m.EventTableOffset);
        Assert.Equal(9, m.SlotCount);
        Assert.Equal(71, m.Resource);
        Assert.Null(d.GetMap(2));
        Assert.Equal(new byte[] { 9, 9 }, d.Get(71));
        Assert.False(d.Has(72));
    }

    [Fact]
    public void LoadRefusesABadHeaderOrVersion()
    {
        var bad = Blob(); bad[0] = (byte)'X';
        Assert.Throws<FormatException>(() => DwData.Load(bad));
        // Ten zero bytes lack the DWSC header, and version 2 is refused as well.
        Assert.Throws<FormatException>(() => DwData.Load(new byte[10]));
        Assert.Throws<FormatException>(() => DwData.Load(Blob(2)));
    }

    /// <summary>
    /// Writes each field's bits from its highest bit down, then packs them eight to a byte from the
    /// top bit and pads the last byte with zeros. The field (5,30) starts the stream with 11110.
    /// </summary>
    static byte[] Pack(params (int bits, int value)[] fields)
    {
        var bits = new List<int>();
        foreach (var (n, v) in fields) for (int k = n - 1; k >= 0; k--) bits.Add((v >> k) & 1);
        var bytes = new byte[(bits.Count + 7) / 8];
        for (int i = 0; i < bits.Count; i++) bytes[i / 8] |= (byte)(bits[i] << (7 - i % 8));
        return bytes;
    }

    [Fact]
    public void DecodeTextReadsFiveBitCommands()
    {
        var d = DwData.Load(Blob());
        // Capitalise, h, i, extended glyph 40 ('!'), newline, end.
        var mem = new byte[] { 0xEE }.Concat(Pack((5, 30), (5, 8), (5, 9), (5, 31), (6, 10), (5, 13), (5, 0))).ToArray();
        string text = d.DecodeText(mem, 1, out int used);
        Assert.Equal("Hi!\n", text);
        // The fields take 5+5+5+5+6+5+5 = 36 bits, which round up to 5 bytes. The count is in
        // whole bytes, read from offset 1, past the leading 0xEE.
        Assert.Equal(5, used);
        // Decoding that starts at the end of memory yields an empty string with 0 bytes used.
        Assert.Equal("", d.DecodeText(mem, mem.Length, out used));
        Assert.Equal(0, used);
    }
}
