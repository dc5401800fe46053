/*
 * Runs a coroutine that loads the map with the given id, returning at once if it is absent, hides
 * the HUD and takes up to 18 street captures spread over the map. Sample centres lie on a 5-cell
 * grid. Around each one the best public open cell in a 5×5 window is picked. The cell is skipped
 * if it is near an earlier capture. The party is then faced along its longest open run, and the
 * capture is logged with its cell, facing and run length.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;
using Random = UnityEngine.Random;

namespace DragonWars
{
    public partial class Game
    {
        // ------------------- the streets -------------------
        // One capture per open street cell, spread over the map, facing the
        // longest open run.
        IEnumerator Tour_Streets(int id, string logPath)
        {
            var mapNo = Array.FindIndex(file.maps, m => m.id == id);
            if (mapNo < 0) yield break;
            state = State.Explore;
            SetPaused(false);
            sheetOpen = false;
            placesOpen = false;
            LoadMap(mapNo, -1, -1);
            tourHideHud = true;
            yield return new WaitForSecondsRealtime(1.2f);
            var visited = new List<Vector2Int>();
            int shot = 0;
            // Sample centres are placed every 5 cells from cell 3. The walk stops after 18
            // shots.
            for (int sy = 3; sy < map.height - 2 && shot < 18; sy += 5)
                for (int sx = 3; sx < map.width - 2 && shot < 18; sx += 5)
                {
                    // bx stays -1 when no cell in the window qualifies.
                    int bx = -1, by = -1, bestVal = -1;
                    for (int dd = -2; dd <= 2; dd++)
                        for (int dx = -2; dx <= 2; dx++)
                        {
                            int x = sx + dx, y = sy + dd;
                            // Border cells are left out, so OpenCount and Blocked never need to
                            // look past the map edge from the chosen cell.
                            if (x < 1 || y < 1 || x >= map.width - 1 || y >= map.height - 1) continue;
                            if (map.Byte2(x, y) != 0) continue; // a public surface
                            // Open neighbours weigh three times the offset from the centre: a
                            // centre cell with 2 open sides scores 6, but a cell at offset (1,1)
                            // with 3 open sides scores 7 and wins. With strict ">", ties keep the
                            // first cell scanned.
                            int val = OpenCount(x, y) * 3 - Mathf.Abs(dx) - Mathf.Abs(dd);
                            if (val > bestVal) { bestVal = val; bx = x; by = y; }
                        }
                    // Also skips a best cell that has no open side.
                    if (bx < 0 || OpenCount(bx, by) < 1) continue;
                    bool near = false;
                    foreach (var v in visited)
                        if ((v.x - bx) * (v.x - bx) + (v.y - by) * (v.y - by) < 16) { near = true; break; }
                    if (near) continue;
                    int bestFacing = 0, bestRun = -1;
                    for (int f = 0; f < 4; f++)
                    {
                        int run = 0, x = bx, y = by;
                        // Counts steps until blocked, capped at 8, and stops if a step leaves the
                        // map; ties keep the lowest facing, with 0 printed as N.
                        while (run < 8 && !Blocked(x, y, f))
                        {
                            x += Dx[f]; y += Dy[f]; run++;
                            if (x < 0 || y < 0 || x >= map.width || y >= map.height) break;
                        }
                        if (run > bestRun) { bestRun = run; bestFacing = f; }
                    }
                    visited.Add(new Vector2Int(bx, by));
                    Pose(bx, by, bestFacing);
                    yield return new WaitForSecondsRealtime(0.3f);
                    // The shot number is zero-padded to two digits so the files sort in order.
                    yield return ShotTo(TourDir + id + "_street_" + shot.ToString("00") + ".png");
                    File.AppendAllText(logPath, "  street " + shot + " at " + bx + "," + by + " facing " + "NESW"[bestFacing] + " (run " + bestRun + ")\n");
                    shot++;
                }
        }
    }
}
