using System;
using UnityEngine;

namespace DragonWars {
    /// <summary>
    /// A maze map: width*height units of three bytes each. Byte0 holds the
    /// north wall type in bits 4-5 and the west wall type in bits 0-1.
    /// </summary>
    [Serializable] public class MapData {
        /// Edge types as the builders read them: 0 open, 1 wall, 2 door.
        public const int Wall = 1, Door = 2;
        public int id, width, height, flags;
        /// <summary>
        /// Three entries per unit in row order. Unit (x, y) starts at (y * width + x) * 3, e.g.
        /// 1614 for (26, 16) on a 32-wide map.
        /// </summary>
        public int[] cells;          // width*height*3
        public string[] strings;

        /// <summary>
        /// There is no bounds check. An x past the width reads a unit in the next row, and other
        /// bad coordinates throw.
        /// </summary>
        public int Byte0(int x, int y) { return cells[(y * width + x) * 3 + 0]; }
        public int Byte1(int x, int y) { return cells[(y * width + x) * 3 + 1]; }
        public int Byte2(int x, int y) { return cells[(y * width + x) * 3 + 2]; }
        public int NorthWall(int x, int y) { return (Byte0(x, y) >> 4) & 3; }
        public int WestWall(int x, int y) { return Byte0(x, y) & 3; }
    }

    /// Transfer links between maps, loaded from the bundled JSON.
    [Serializable] public class Transfer {
        public int from, ev, to;
        public string kind, prompt;
        public int[] r0, r1;
    }
    [Serializable] public class TransferFile {
        public Transfer[] transfers;

        public static TransferFile Load() {
            var asset = Resources.Load<TextAsset>("DragonWars/transfers");
            // Returns null when the asset is missing, and callers must handle that.
            if (asset == null) return null;
            return JsonUtility.FromJson<TransferFile>(asset.text);
        }
    }

    [Serializable] public class MapFile {
        public MapData[] maps;

        public static MapFile Load() {
            var asset = Resources.Load<TextAsset>("DragonWars/maps");
            if (asset == null) return null;
            return JsonUtility.FromJson<MapFile>(asset.text);
        }
    }

    /// Hand corrections to the wall data of specific maps, applied after loading.
    public static class MapFixes {
        public static void Apply(MapFile f) {
            // A missing map file is tolerated.
            if (f == null || f.maps == null) return;
            // Fixes match by id, so every map with that id receives them.
            foreach (var m in f.maps) {
                if (m.id == 88) {
                    SetNorthWall(m, 26, 16, 2);
                    SetWestWall(m, 5, 18, 2);
                    SetNorthWall(m, 2, 18, 2);
                }
                if (m.id == 79) {
                    SetNorthWall(m, 2, 14, 0);
                    SetWestWall(m, 2, 13, 0);
                }
                if (m.id == 108) {
                    SetWestWall(m, 10, 8, 2);
                }
                if (m.id == 105) {
                    SetNorthWall(m, 7, 5, 2);
                    SetNorthWall(m, 9, 5, 2);
                    SetWestWall(m, 9, 4, 2);
                }
            }
        }

        static void SetWestWall(MapData m, int x, int y, int type) {
            // Coordinates off the map are ignored silently.
            if (x < 0 || y < 0 || x >= m.width || y >= m.height) return;
            int i = (y * m.width + x) * 3;
            // Keeps bits 4-7 (north wall) and replaces bits 0-3. type must be 0-3 to stay within
            // what WestWall reads.
            m.cells[i] = (m.cells[i] & 0xF0) | type;
        }
        static void SetNorthWall(MapData m, int x, int y, int type) {
            if (x < 0 || y < 0 || x >= m.width || y >= m.height) return;
            int i = (y * m.width + x) * 3;
            // Keeps bits 0-3 (west wall). type must be 0-3 to stay within what NorthWall reads.
            m.cells[i] = (m.cells[i] & 0x0F) | (type << 4);
        }
    }
}
