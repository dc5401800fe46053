/*
 * Dresses the current map with scenery once the dungeon object exists. Each place gets a piece and
 * a colored ground ring, and quiet places get a piece only. Floor holes, the clan hall, quest
 * scenery and a town soundscape are then added, while the static Scenery settings are set before
 * the pieces that read them. The rest checks the hive entrance at cell (6,3) on map 102 and builds
 * a speckled egg texture.
 */
using System;
using System.Collections.Generic;
using DragonWars.Vm;
using UnityEngine;

namespace DragonWars
{
    public partial class Game : MonoBehaviour
    {
        private void BuildMarkers()
        {
            if (dungeon == null) return;
            Scenery.CeilingY = DungeonBuilder.Indoor(map.id) ? 2.5f : 1000f;
            Scenery.MapId = this.map.id;
            Scenery.PortalDoors = map.id == FinalBattleMapId;
            foreach (var p in places)
            {
                // The seed is fixed per place and map, so rebuilding gives the same scenery; ev=1,
                // x=2, y=3 on map 70 gives 7919+62+51+70 = 8102.
                int seed = Mathf.Abs(p.ev * 7919 + p.x * 31 + p.y * 17 + this.map.id);
                var c = DungeonBuilder.CellCenter(p.x, p.y);
                // The relabel happens before Piece is called so the built piece shows the new
                // name.
                if (Scenery.PortalDoors && p.kind == 1) p.label = "the Portal";
                Vector3 anchor;
                p.root = Scenery.Piece(dungeon.transform, this.map, p.x, p.y, p.kind, p.sub,
                                       p.label, p.said, seed, out anchor, true);
                p.anchor = anchor;
                p.marker = Scenery.GroundRing(dungeon.transform, c, KindColor[p.kind]);
                if (this.map.id == 70 && p.kind == 1) Scenery.Landmark(dungeon.transform, c, p.label, seed);
            }

            foreach (int hc in holeCells)
                Scenery.FloorHole(dungeon.transform,
                    DungeonBuilder.CellCenter(hc % map.width, hc / map.width), hc);
            ClanhallBuild();
            Scenery.HiveDim = map.id == 102 && QueenBeaten;
            Scenery.QuestScenery(this.dungeon, this.map);
            if (cam != null) cam.farClipPlane = (this.map.id == 74) ? 260f : 80f;
            ClearSignsFromPits();

            foreach (var p in quietPlaces)
            {
                // Kind 5 quiet places get no scenery at all.
                if (p.kind == 5) continue;
                int seed = Mathf.Abs(p.ev * 7919 + p.x * 31 + p.y * 17 + this.map.id);
                Vector3 anchor;
                // Unlike places, quiet places pass false here and keep no anchor or ground ring.
                p.root = Scenery.Piece(dungeon.transform, this.map, p.x, p.y, p.kind, p.sub,
                                       p.label, p.said, seed, out anchor, false);

            }

            if (DungeonBuilder.LookFor(map.id) == DungeonBuilder.Look.Town)
            {
                var sites = new List<Vector2Int>();
                foreach (var s in places)
                    if (s.kind == 2 || s.kind == 4) sites.Add(new Vector2Int(s.x, s.y));
                Scenery.TownSoundscape(dungeon.transform, this.map, sites, map.id == 71);
            }
        }
        private bool QueenKeepHive()
        {
            return hallOn && hallKind == 5 && map != null && map.id == 102
                   && !queenSawCombat && !QueenBeaten;
        }
        /// <summary>
        /// This always reports no revisit.
        /// </summary>
        private bool QueenRevisitDue(int x, int y) { return false; }

        private bool QueenHiveShut(int nx, int ny)
        {
            if (map == null || map.id != 102 || nx != 6 || ny != 3) return false;
            // The dialog is built only when none is pending, and only that call returns true;
            // later calls return false.
            if (QueenBeaten && questDlg == null)
            {
                questDlg = new QuestDlg
                {
                    title = "The Brood Queen's hive",
                    text = "The arch breathes only cold air now. The Dragon Brood Queen lies dead among her eggs and her guard has fallen about her; the glow that drew you has gone out. There is nothing left in the hive for you. Your work here is done.",
                    labels = new string[] { "Turn back" },
                    acts = new Action[1]
                };
                return true;
            }

            return false;
        }

        private bool QueenDue(int x, int y)
        { return map != null && map.id == 102 && x == 6 && y == 3
                 && !arenaOn && (vm.R[185] & 2) == 0 && !QueenBeaten; }
        private static Texture2D EggTex(Color baseCol, Color fleck, int seed)
        {
            var t = new Texture2D(64, 64, TextureFormat.RGBA32, true);
            t.wrapMode = TextureWrapMode.Repeat;
            t.filterMode = FilterMode.Bilinear;
            for (int yy = 0; yy < 64; yy++)
            {
                for (int xx = 0; xx < 64; xx++)
                {
                    // Grain runs from 0 to 0.25, so the base color is scaled between 0.8 and 1.05.
                    float grain = Mathf.PerlinNoise(xx * 0.12f + seed, yy * 0.12f) * 0.25f;
                    // Noise above 0.74 marks a fleck, blended 70% toward the fleck color.
                    float fl = Mathf.PerlinNoise(xx * 0.5f + seed * 3, yy * 0.5f) > 0.74f ? 1f : 0f;
                    var c = Color.Lerp(baseCol * (0.8f + grain), fleck, fl * 0.7f);
                    c.a = 1f;
                    t.SetPixel(xx, yy, c);
                }
            }
            // Apply uploads the SetPixel writes; without it the texture shows none of them.
            t.Apply();
            return t;
        }
    }
}
