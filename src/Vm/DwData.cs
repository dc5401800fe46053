using System;
using System.Collections.Generic;
using System.Text;

namespace DragonWars.Vm
{
    // Asset model for the port: loads the DWSC blob (scripts.bytes) into the
    // resource table, the map descriptors and the character table the text
    // decoder reads. A plain memory image with no Unity types.
    public sealed class DwMapInfo
    {
        public int MapNo, Width, Height;
        public int GridOffset, EventTableOffset, SlotCount;
        /// <summary>
        /// Map N is resource 70 + N: map 1 is resource 71.
        /// </summary>
        public int Resource { get { return DwData.MapResourceBase + MapNo; } }
    }

    public sealed class DwData
    {
        public const int MapResourceBase = 70;      // map N = resource MapResourceBase + N
        /// <summary>
        /// DecodeText uses this constant as its capitalise command and as the extended-glyph
        /// offset, so changing it changes text decoding too.
        /// </summary>
        public const int MapDataResourceBase = 30;  // text command 31: 30 + next 6 bits

        // Character table: 128 glyphs indexed by the decoded text command.
        public byte[] CharTable = new byte[128];

        readonly Dictionary<int, byte[]> res = new Dictionary<int, byte[]>();
        readonly Dictionary<int, DwMapInfo> maps = new Dictionary<int, DwMapInfo>();

        public IEnumerable<int> ResourceIds { get { return res.Keys; } }
        public IEnumerable<DwMapInfo> Maps { get { return maps.Values; } }

        public byte[] Get(int id) { byte[] r; return res.TryGetValue(id, out r) ? r : null; }
        public bool Has(int id) { return res.ContainsKey(id); }
        public DwMapInfo GetMap(int mapNo) { DwMapInfo m; return maps.TryGetValue(mapNo, out m) ? m : null; }

        public static DwData Load(byte[] blob)
        {
            // The fixed header is magic 4, version 2, resource count 2, char table 128 and map
            // count 2 bytes; all integers are little-endian.
            if (blob == null || blob.Length < 140
                || blob[0] != 'D' || blob[1] != 'W' || blob[2] != 'S' || blob[3] != 'C')
                throw new FormatException("not a DWSC scripts.bytes file");
            var d = new DwData();
            int p = 4;
            int version = U16(blob, p); p += 2;
            if (version != 1) throw new FormatException("unsupported scripts.bytes version " + version);
            int resCount = U16(blob, p); p += 2;
            Array.Copy(blob, p, d.CharTable, 0, 128); p += 128;
            int mapCount = U16(blob, p); p += 2;
            // Map records are 9 bytes each, and a repeated MapNo keeps the last one. The resource
            // count is read before the table, but its records follow the maps.
            for (int i = 0; i < mapCount; i++)
            {
                var m = new DwMapInfo
                {
                    MapNo = blob[p],
                    Width = blob[p + 1],
                    Height = blob[p + 2],
                    GridOffset = U16(blob, p + 3),
                    EventTableOffset = U16(blob, p + 5),
                    SlotCount = U16(blob, p + 7),
                };
                p += 9;
                d.maps[m.MapNo] = m;
            }
            // Each resource is id (2), length (4), then the bytes, and a repeated id keeps the
            // last one. Lengths are not checked against the blob, so a truncated file throws from
            // Array.Copy rather than FormatException.
            for (int i = 0; i < resCount; i++)
            {
                int id = U16(blob, p);
                int len = (int)U32(blob, p + 2);
                p += 6;
                var data = new byte[len];
                Array.Copy(blob, p, data, 0, len);
                p += len;
                d.res[id] = data;
            }
            return d;
        }

        static int U16(byte[] b, int p) { return b[p] | (b[p + 1] << 8); }
        static uint U32(byte[] b, int p) { return (uint)(b[p] | (b[p + 1] << 8) | (b[p + 2] << 16) | (b[p + 3] << 24)); }

        // Decodes a bit-packed string starting at `offset` in `mem`. The text
        // is read MSB first in 5-bit commands:
        //   0        end of message (as is running out of data)
        //   30       capitalise the next letter
        //   31       extended glyph: 30 + the next 6 bits
        //   others   glyph index into CharTable
        // Indices past the table clamp to 127; glyph 13 becomes a newline.
        // Returns the decoded text and the number of bytes consumed.
        public string DecodeText(byte[] mem, int offset, out int consumed)
        {
            int pos = 0;
            var sb = new StringBuilder();
            bool capNext = false;
            // total is the bytes left after offset; a null mem or an offset past the end gives an
            // empty string and consumed 0.
            int total = mem == null ? 0 : mem.Length - offset;
            Func<int, int> Bits = n =>
            {
                int v = 0;
                for (int k = 0; k < n; k++)
                {
                    int q = pos >> 3;
                    // Running out of data returns -1 and pos stays on the unread bit, so consumed
                    // counts only bits actually read.
                    if (q >= total || q < 0) return -1;
                    v = (v << 1) | ((mem[offset + q] >> (7 - (pos & 7))) & 1);
                    pos++;
                }
                return v;
            };
            while (true)
            {
                int cmd = Bits(5);
                // Stops on the 0 terminator and on -1 from running out.
                if (cmd <= 0) break;
                if (cmd == MapDataResourceBase)
                {
                    capNext = true;
                    continue;
                }
                int expanded;
                if (cmd == MapDataResourceBase + 1)
                {
                    int ext = Bits(6);
                    if (ext < 0) break;
                    expanded = ext + MapDataResourceBase;
                }
                else expanded = cmd;
                int row = expanded >= 128 ? 127 : expanded;
                byte glyph = (byte)(CharTable[row] & 0x7F);
                char c = glyph == 13 ? '\n' : (char)glyph;
                if (capNext && char.IsLetter(c)) c = char.ToUpperInvariant(c);
                // Capitalisation applies only to the next glyph; a non-letter uses it up.
                capNext = false;
                sb.Append(c);
            }
            // Rounds up to whole bytes: three 5-bit commands plus the terminator are 20 bits, so 3
            // bytes.
            consumed = (pos + 7) / 8;
            return sb.ToString();
        }
    }

    // Raised by the interpreter on a fault; resource and offset pin the
    // fault down.
    public sealed class DwVmException : Exception
    {
        public int Resource;
        public int Offset;
        public DwVmException(string msg, int res, int off)
            : base(msg + " (res " + res + " @0x" + off.ToString("x4") + ")")
        { Resource = res; Offset = off; }
    }
}
