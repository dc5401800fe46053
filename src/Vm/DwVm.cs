using System;
using System.Collections.Generic;
using System.IO;

namespace DragonWars.Vm
{
    // The script machine: registers, party memory, the current map and live copies of the
    // resources. The instruction set of the script bytecode is not known to this port, so
    // wherever the machine would have to execute it, it raises a DwVmException naming the
    // resource and offset of the code it reached.
    public sealed class DwVm
    {
        const int MemberBytes = 512;            // room per party record, larger than the game's MemberSize
        const int RegMapRes = 0x56, RegMapNo = 0x57;  // registers: current map's resource and number

        readonly DwNullHost host;               // gets the prompts, text and library calls of running code
        readonly Dictionary<int, byte[]> live = new Dictionary<int, byte[]>();

        /// <summary>The script data this VM runs on.</summary>
        public DwData Data { get; private set; }
        /// <summary>The register file / low memory, 256 bytes.</summary>
        public readonly byte[] R = new byte[256];
        /// <summary>The party records: 7 members, each at member * MemberSize.</summary>
        public readonly byte[] PartyMem = new byte[7 * MemberBytes];
        /// <summary>The accumulator; its low byte holds the fight group during a Fight call.</summary>
        public int A;
        /// <summary>Result flag a host sets after a library call (set = fight not won).</summary>
        public bool Carry { get; set; }
        /// <summary>The step budget callers give a run; unspent, as no instruction is ever executed.</summary>
        public int MaxSteps { get; set; }

        public DwVm(DwData data, DwNullHost host)
        {
            Data = data;
            this.host = host;
        }

        /// <summary>Bit `bit` counted high bit first from R[baseReg].</summary>
        public bool GetFlag(int bit, int baseReg)
        {
            return (R[baseReg + (bit >> 3)] & (0x80 >> (bit & 7))) != 0;
        }

        /// <summary>Sets or clears bit `bit` counted high bit first from R[baseReg].</summary>
        public void SetFlag(int bit, int baseReg, bool on)
        {
            int i = baseReg + (bit >> 3), mask = 0x80 >> (bit & 7);
            R[i] = (byte)(on ? R[i] | mask : R[i] & ~mask);
        }

        /// <summary>
        /// Makes map mapNo (resource 70 + mapNo) current: R[0x57] = mapNo, R[0x56] = its
        /// resource. Its live copy is kept, so earlier edits to it stay.
        /// </summary>
        public void LoadMap(int mapNo)
        {
            DwMapInfo info = Data.GetMap(mapNo);
            int res = DwData.MapResourceBase + mapNo;
            if (info == null) throw new DwVmException("unknown map " + mapNo, res, 0);
            if (Mem(res) == null) throw new DwVmException("map " + mapNo + " has no resource", res, 0);
            R[RegMapNo] = (byte)mapNo;
            R[RegMapRes] = (byte)res;
        }

        /// <summary>
        /// The live, writable copy of a resource, taken from Data on first use and kept, so
        /// patches stick; null when Data lacks it.
        /// </summary>
        public byte[] Mem(int resource)
        {
            byte[] m;
            if (live.TryGetValue(resource, out m)) return m;
            byte[] src = Data.Get(resource);
            if (src == null) return null;
            m = (byte[])src.Clone();
            live[resource] = m;
            return m;
        }

        /// <summary>Makes mem the live copy of the resource.</summary>
        public void ReplaceMem(int resource, byte[] mem) { live[resource] = mem; }

        /// <summary>Drops the live copy, so the next Mem reloads the resource from Data.</summary>
        public void Forget(int resource) { live.Remove(resource); }

        /// <summary>
        /// Offset of slot n's code inside Mem(resource), or -1 when there is none. The map's
        /// event table holds SlotCount little-endian u16 offsets at EventTableOffset, slot 1 first.
        /// </summary>
        public int SlotOffset(int resource, int slot)
        {
            DwMapInfo info = Data.GetMap(resource - DwData.MapResourceBase);
            byte[] mem = Mem(resource);
            if (info == null || mem == null || slot < 1 || slot > info.SlotCount) return -1;
            int p = info.EventTableOffset + (slot - 1) * 2;
            if (p < 0 || p + 1 >= mem.Length) return -1;
            return mem[p] | mem[p + 1] << 8;
        }

        /// <summary>
        /// Runs slot n of the current map. A missing slot does nothing; otherwise the slot's
        /// bytecode cannot be interpreted and a DwVmException names it.
        /// </summary>
        public void RunSlot(int slot)
        {
            int res = R[RegMapRes];
            int off = SlotOffset(res, slot);
            if (off < 0) return;
            throw new DwVmException("cannot interpret the code of slot " + slot, res, off);
        }

        /// <summary>
        /// Runs the event of the party's cell: its code goes to R[63], and a nonzero code n runs
        /// slot n + 1.
        /// </summary>
        public void StepOnCell()
        {
            int code = CellEventAtParty();
            R[63] = (byte)code;
            if (code != 0) RunSlot(code + 1);
        }

        /// <summary>
        /// Runs the current map's trigger for the action in R[133]/R[136]. The table sits at slot
        /// 1: entries of 3 bytes, 4 when the code is 128, ended by 255. A skill or spell
        /// (R[136] = 0) matches the entry whose code is R[133]; an item (R[136] = 255) the 128
        /// entries, whose item test is itself code. No match does nothing.
        /// </summary>
        public void RunTriggers()
        {
            int res = R[RegMapRes];
            byte[] mem = Mem(res);
            int p = SlotOffset(res, 1);
            if (mem == null || p < 0) return;
            bool item = R[136] == 255;
            while (p < mem.Length && mem[p] != 255)
            {
                int code = mem[p];
                if (item ? code == 128 : code == R[133])
                    throw new DwVmException("cannot interpret the trigger for action " + code, res, p);
                p += code == 128 ? 4 : 3;
            }
        }

        /// <summary>
        /// The event code of the party's cell (R[0] = row from the bottom, R[1] = column) in the
        /// current map's grid copy: 3 bytes a cell, rows stored top down, the third byte the
        /// code. 0 when there is no map or the cell is outside it.
        /// </summary>
        public int CellEventAtParty()
        {
            DwMapInfo info = Data.GetMap(R[RegMapRes] - DwData.MapResourceBase);
            byte[] mem = Mem(R[RegMapRes]);
            if (info == null || mem == null) return 0;
            int row = info.Height - 1 - R[0], col = R[1];
            if (row < 0 || row >= info.Height || col >= info.Width) return 0;
            int p = info.GridOffset + (row * info.Width + col) * 3 + 2;
            return p < mem.Length ? mem[p] : 0;
        }

        /// <summary>Clears registers, party memory, live copies, A and Carry.</summary>
        public void Reset()
        {
            Array.Clear(R, 0, R.Length);
            Array.Clear(PartyMem, 0, PartyMem.Length);
            live.Clear();
            A = 0;
            Carry = false;
        }

        /// <summary>
        /// A complete snapshot: registers, party memory, A, Carry and every live copy that differs
        /// from Data (the others reload from Data unchanged). Loads into any VM on the same Data.
        /// </summary>
        public byte[] SaveState()
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write(new[] { (byte)'D', (byte)'W', (byte)'V', (byte)'M' });
            w.Write(R);
            w.Write(PartyMem);
            w.Write(A);
            w.Write(Carry);
            var ids = new List<int>();
            foreach (var kv in live)
                if (!Same(kv.Value, Data.Get(kv.Key))) ids.Add(kv.Key);
            ids.Sort();
            w.Write(ids.Count);
            foreach (int id in ids)
            {
                w.Write(id);
                w.Write(live[id].Length);
                w.Write(live[id]);
            }
            w.Flush();
            return ms.ToArray();
        }

        /// <summary>Replaces the whole state with a SaveState snapshot.</summary>
        public void LoadState(byte[] s)
        {
            var r = new BinaryReader(new MemoryStream(s));
            byte[] magic = r.ReadBytes(4);
            if (magic.Length != 4 || magic[0] != 'D' || magic[1] != 'W' || magic[2] != 'V' || magic[3] != 'M')
                throw new FormatException("not a script state");
            Array.Copy(r.ReadBytes(R.Length), R, R.Length);
            Array.Copy(r.ReadBytes(PartyMem.Length), PartyMem, PartyMem.Length);
            A = r.ReadInt32();
            Carry = r.ReadBoolean();
            live.Clear();
            int n = r.ReadInt32();
            for (int i = 0; i < n; i++)
            {
                int id = r.ReadInt32();
                live[id] = r.ReadBytes(r.ReadInt32());
            }
        }

        static bool Same(byte[] a, byte[] b)
        {
            if (b == null || a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }
    }
}
