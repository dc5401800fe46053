/*
 * Drives DwVm over a hand-built map 1, with DwNullHost as the host. It checks flag bits, map
 * loading, per-resource live memory, event-table slots, errors that carry the resource and offset,
 * state that moves between machines, and menu key matching.
 */
using System;
using System.Collections.Generic;
using System.Text;
using DragonWars.Vm;
using Xunit;

public class DwVmTests
{
    static void U16(List<byte> b, int v) { b.Add((byte)v); b.Add((byte)(v >> 8)); }

    /// Map 1 (resource 71): 4 x 3 cells of 3 bytes from offset 0, then an event table of 3 slots
    /// at 36: slot 1 at 42 (a trigger table), slot 2 at 48, slot 3 pointing past the end.
    static DwData Data()
    {
        var res = new List<byte>(new byte[36]);
        // With a height of 3, row 1 from the bottom is stored row 1. That is cell 1*4+2 = 6, whose
        // third byte is at 6*3+2 = 20.
        res[((3 - 1 - 1) * 4 + 2) * 3 + 2] = 1;  // event 1 at column 2, row 1 from the bottom
        U16(res, 42); U16(res, 48); U16(res, 999);
        // The bytes from 42 form slot 1's trigger table. Slot 2 at 48 holds two 0xEE bytes, which
        // RunSlot(2) cannot run.
        res.AddRange(new byte[] { 5, 0, 0, 255, 0, 0, 0xEE, 0xEE });
        var b = new List<byte>(Encoding.ASCII.GetBytes("DWSC"));
        U16(b, 1); U16(b, 1);
        b.AddRange(new byte[128]);
        U16(b, 1);
        b.AddRange(new byte[] { 1, 4, 3 }); U16(b, 0); U16(b, 36); U16(b, 3);
        U16(b, 71); b.AddRange(BitConverter.GetBytes(res.Count)); b.AddRange(res);
        return DwData.Load(b.ToArray());
    }

    [Fact]
    public void FlagsCountFromTheHighBit()
    {
        var vm = new DwVm(Data(), new DwNullHost());
        vm.SetFlag(137, 153, true);
        // Flag 153 on base 137 lands in R[170] as 0x40, the second bit from the top.
        Assert.Equal(0x40, vm.R[170]);
        Assert.True(vm.GetFlag(137, 153));
        vm.SetFlag(137, 153, false);
        Assert.Equal(0, vm.R[170]);
    }

    [Fact]
    public void LoadMapKeepsTheMapAndItsLiveMemory()
    {
        var vm = new DwVm(Data(), new DwNullHost());
        vm.LoadMap(1);
        Assert.Equal(1, vm.R[0x57]);
        Assert.Equal(71, vm.R[0x56]);
        vm.Mem(71)[0] = 9;
        Assert.Equal(9, vm.Mem(71)[0]);
        // Mem hands out a live copy, so a write to it leaves Data.Get(71) at 0. Forget drops the
        // copy, and the next Mem reads the stored bytes again.
        Assert.Equal(0, vm.Data.Get(71)[0]);
        vm.Forget(71);
        Assert.Equal(0, vm.Mem(71)[0]);
        Assert.Null(vm.Mem(72));
        Assert.Throws<DwVmException>(() => vm.LoadMap(2));
    }

    [Fact]
    public void SlotsComeFromTheEventTable()
    {
        var vm = new DwVm(Data(), new DwNullHost());
        Assert.Equal(42, vm.SlotOffset(71, 1));
        Assert.Equal(48, vm.SlotOffset(71, 2));
        // SlotOffset returns the stored pointer even when it points past the resource. It returns
        // a negative value for a slot beyond the count of 3 or for an unknown resource.
        Assert.Equal(999, vm.SlotOffset(71, 3));
        Assert.True(vm.SlotOffset(71, 4) < 0);
        Assert.True(vm.SlotOffset(72, 1) < 0);
    }

    [Fact]
    public void CodeItCannotReadRaisesWithResourceAndOffset()
    {
        var vm = new DwVm(Data(), new DwNullHost());
        vm.LoadMap(1);
        // Slot 4 has no offset, so running it does nothing and raises no error.
        vm.RunSlot(4);
        var e = Assert.Throws<DwVmException>(() => vm.RunSlot(2));
        Assert.Equal(71, e.Resource);
        Assert.Equal(48, e.Offset);
        vm.R[0] = 1; vm.R[1] = 2;
        // Here R[0] holds the row and R[1] the column, which matches the event placed at row 1,
        // column 2.
        Assert.Equal(1, vm.CellEventAtParty());
        Assert.Throws<DwVmException>(() => vm.StepOnCell());
        // R[63] keeps event 1 even though running its slot failed.
        Assert.Equal(1, vm.R[63]);
        vm.R[1] = 1;
        vm.StepOnCell();
        vm.R[133] = 5; vm.R[136] = 0;
        // The trigger table begins with 5. R[133] = 5 makes RunTriggers fail, while 6 runs without
        // error.
        Assert.Throws<DwVmException>(() => vm.RunTriggers());
        vm.R[133] = 6;
        vm.RunTriggers();
    }

    [Fact]
    public void StateMovesBetweenMachinesByteForByte()
    {
        var data = Data();
        var a = new DwVm(data, new DwNullHost());
        a.LoadMap(1);
        a.R[200] = 7; a.PartyMem[5] = 3; a.A = 0x1234; a.Carry = true;
        a.Mem(71)[1] = 4;
        byte[] s = a.SaveState();
        var b = new DwVm(data, new DwNullHost());
        b.LoadState(s);
        // Saving the loaded machine again gives the same bytes, so the state round-trips byte for
        // byte.
        Assert.Equal(s, b.SaveState());
        Assert.Equal(7, b.R[200]);
        Assert.Equal(4, b.Mem(71)[1]);
        Assert.True(b.Carry);
        b.Reset();
        Assert.Equal(0, b.R[200]);
        Assert.Equal(0, b.Mem(71)[1]);
    }

    [Fact]
    public void MenusAcceptTheirKeys()
    {
        var spec = new DwMenuSpec();
        spec.Entries.Add(new DwMenuEntry { Kind = DwMenuKind.Range, Lo = 'A', Hi = 'C' });
        spec.Entries.Add(new DwMenuEntry { Kind = DwMenuKind.Party });
        // Range matching ignores case, so 'b' falls within 'A'..'C'. The Party entry accepts '3'
        // with the high bit set.
        Assert.True(spec.Matches('b'));
        Assert.True(spec.Matches(0x80 | '3'));
        Assert.False(spec.Matches('D'));
    }
}
