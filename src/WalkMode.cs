/*
 * Shows a first-person walk through a grid map, drawn by software raycasting into a 320x200
 * texture. The caller calls OnGUI every GUI event; it handles a key, moves or turns the player,
 * re-renders only when dirty is set, then draws the scaled view and a status line. OnGUI returns
 * false on Escape to hand control back. Each cell stores only its north and west walls, and Edge
 * derives all four sides from them. Steps can trigger an encounter that overlays a random portrait
 * and map string until a key dismisses it.
 */
using System;
using UnityEngine;

namespace DragonWars {
public class WalkMode {
 const int W = 320, H = 200;
 readonly MapData map;
 readonly Texture2D[] portraits;
 int x, y, dir, steps;
 string message = "Arrows/WASD: move and turn.  Q/E: strafe.  Esc: back to map.";
 readonly Texture2D fb;
 /// <summary>
 /// Row 0 of the texture is the bottom row, so Render writes row y at index H-1-y.
 /// </summary>
 readonly Color32[] px = new Color32[W * H];
 Texture2D encounterPortrait;
 string encounterText;
 bool dirty = true;
 /// <summary>
 /// Indexed by the edge value. Index 0 is never used because 0 means open, and values above 3 are
 /// clamped to 3.
 /// </summary>
 static readonly Color32[] WallCol = { default, new Color32(190, 190, 200, 255), new Color32(70, 130, 220, 255), new Color32(230, 180, 60, 255) };
 /// <summary>
 /// Indexed by bits 4-6 of the current cell's Byte1.
 /// </summary>
 static readonly Color32[] FloorCol = {
  new Color32(40, 40, 40, 255), new Color32(40, 90, 40, 255), new Color32(40, 70, 130, 255), new Color32(90, 75, 30, 255),
  new Color32(100, 45, 45, 255), new Color32(70, 45, 100, 255), new Color32(30, 100, 100, 255), new Color32(100, 100, 100, 255) };
 public WalkMode(MapData m, Texture2D[] portraits, int startX, int startY) {
  map = m; this.portraits = portraits;
  fb = new Texture2D(W, H, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point };
  if (startX < 0 || startY < 0 || startX >= m.width || startY >= m.height) FindStart();
  else { x = startX; y = startY; }
 }
 void FindStart() {
  // Widens a Manhattan radius d from the map centre and takes the first cell in row order within
  // that radius that has at least two open sides. If no cell qualifies, the position stays at
  // (0,0).
  for (int d = 0; d < map.width + map.height; d++)
   for (int cy = 0; cy < map.height; cy++)
    for (int cx = 0; cx < map.width; cx++)
     if (Mathf.Abs(cx - map.width / 2) + Mathf.Abs(cy - map.height / 2) <= d && OpenCount(cx, cy) >= 2) { x = cx; y = cy; return; }
 }
 int OpenCount(int cx, int cy) { int c = 0; for (int d = 0; d < 4; d++) if (!Blocked(cx, cy, d)) c++; return c; }
 //cell walls: 0=north (y-1), 1=east (x+1), 2=south (y+1), 3=west (x-1)
 int Edge(int cx, int cy, int d) {
  if (cx < 0 || cy < 0 || cx >= map.width || cy >= map.height) return 1;
  switch (d) {
   case 0: return map.NorthWall(cx, cy);
   case 3: return map.WestWall(cx, cy);
   case 2: return cy + 1 < map.height ? map.NorthWall(cx, cy + 1) : 1;
   default: return cx + 1 < map.width ? map.WestWall(cx + 1, cy) : 1;
  }
 }
 bool Blocked(int cx, int cy, int d) => Edge(cx, cy, d) != 0;
 static readonly int[] Dx = { 0, 1, 0, -1 }, Dy = { -1, 0, 1, 0 };
 void Move(int d) {
  if (Blocked(x, y, d)) { message = "Blocked."; return; }
  x += Dx[d]; y += Dy[d];
  steps++; dirty = true; message = "";
  // Every fourth successful step has a 30% chance to start an encounter; bumping into a wall never
  // triggers one.
  if (steps % 4 == 0 && UnityEngine.Random.value < 0.3f) StartEncounter();
 }
 void StartEncounter() {
  if (portraits != null && portraits.Length > 0) encounterPortrait = portraits[UnityEngine.Random.Range(0, portraits.Length)];
  encounterText = map.strings != null && map.strings.Length > 0 ? map.strings[UnityEngine.Random.Range(0, map.strings.Length)].Replace("\n", " ") : "Something stirs in the dark...";
 }
 public bool OnGUI() {
  var e = Event.current;
  if (e.type == EventType.KeyDown) {
   // During an encounter, only Enter, Space, F and R are handled; other keys are neither acted on
   // nor consumed.
   if (encounterPortrait != null) {
    if (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.Space || e.keyCode == KeyCode.F || e.keyCode == KeyCode.R) {
     message = e.keyCode == KeyCode.R ? "You slip away." : "Combat is not decoded yet - you drive them off.";
     encounterPortrait = null; e.Use();
    }
   } else {
    switch (e.keyCode) {
     case KeyCode.Escape: return false;
     case KeyCode.W: case KeyCode.UpArrow: Move(dir); break;
     // The & 3 wraps the direction, so stepping backwards from direction 3 gives 5 & 3 = 1, and
     // turning right from 3 gives 0.
     case KeyCode.S: case KeyCode.DownArrow: Move((dir + 2) & 3); break;
     case KeyCode.Q: Move((dir + 3) & 3); break;
     case KeyCode.E: Move((dir + 1) & 3); break;
     case KeyCode.A: case KeyCode.LeftArrow: dir = (dir + 3) & 3; dirty = true; break;
     case KeyCode.D: case KeyCode.RightArrow: dir = (dir + 1) & 3; dirty = true; break;
    }
    // Every key pressed outside an encounter is consumed, including unmapped ones.
    e.Use();
   }
  }
  if (dirty) { Render(); dirty = false; }
  //backdrop, then the view on top
  GUI.Box(new Rect(0, 0, Screen.width, Screen.height), GUIContent.none);
  // Leaves 40 px of width and 120 px of height for margins and text; on 1280x720 the scale is
  // min(3.875, 3.0) = 3, giving a 960x600 view.
  float s = Mathf.Min((Screen.width - 40f) / W, (Screen.height - 120f) / H);
  var r = new Rect((Screen.width - W * s) / 2, 10, W * s, H * s);
  GUI.DrawTexture(r, fb, ScaleMode.StretchToFill, false);
  if (encounterPortrait != null) {
   float h = r.height * 0.7f, w = h * encounterPortrait.width / encounterPortrait.height;
   var fr = new Rect(r.center.x - w / 2, r.yMax - h - 6, w, h);
   // A black base fills the letterbox left by ScaleToFit.
   GUI.DrawTexture(fr, Texture2D.blackTexture, ScaleMode.StretchToFill, false);
   GUI.DrawTexture(fr, encounterPortrait, ScaleMode.ScaleToFit, true);
  }
  var style = new GUIStyle(GUI.skin.label) { fontSize = 15, wordWrap = true };
  string dirName = "NESW".Substring(dir, 1);
  string status = encounterPortrait != null ? encounterText + "\n\n[Enter] Fight   [R] Run" : "Map res " + map.id + "   cell (" + x + "," + y + ")   facing " + dirName + "   steps " + steps + "\n" + message;
  GUI.Label(new Rect(r.x, r.yMax + 8, r.width, 90), status, style);
  return true;
 }
 void Render() {
  var fill = FloorCol[(map.Byte1(x, y) >> 4) & 7];
  for (int y = 0; y < H; y++)
   for (int x = 0; x < W; x++)
    px[(H - 1 - y) * W + x] = y < 100 ? new Color32(14, 14, 24, 255) : Color32.Lerp(new Color32(10, 10, 10, 255), fill, (y - 100) / 100f);
  float fdx = Dx[dir], fdy = Dy[dir];
  float rdx = -fdy * 0.66f, rdy = fdx * 0.66f; //camera plane, 66 degree FOV
  for (int sx = 0; sx < W; sx++) {
   // Runs from -1 at the left column to just under 1 at the right.
   float camx = 2 * sx / (float)W - 1;
   float rdxc = fdx + rdx * camx, rdyc = fdy + rdy * camx;
   int cx = x, cy = y;
   // This is the ray length needed to cross one cell in x. A zero component gets a huge value so
   // that axis is never stepped.
   float ddx = rdxc == 0 ? 1e30f : Mathf.Abs(1 / rdxc);
   float ddy = rdyc == 0 ? 1e30f : Mathf.Abs(1 / rdyc);
   int stepX = rdxc < 0 ? -1 : 1, stepY = rdyc < 0 ? -1 : 1;
   float sideX = 0.5f * ddx, sideY = 0.5f * ddy; //half a cell of depth already covered by the near plane
   int hit = 0; bool onY = false; float perp = 0;
   // Steps through cell boundaries, at most 40 of them, checking the current cell's wall on the
   // side being crossed and moving on only if it is open. The forward component of the ray is 1,
   // so perp is the distance along the facing direction, which avoids fisheye distortion.
   for (int i = 0; i < 40 && hit == 0; i++) {
    if (sideX < sideY) { hit = Edge(cx, cy, stepX < 0 ? 3 : 1); perp = sideX; sideX += ddx; if (hit == 0) cx += stepX; onY = false; }
    else { hit = Edge(cx, cy, stepY < 0 ? 0 : 2); perp = sideY; sideY += ddy; if (hit == 0) cy += stepY; onY = true; }
   }
   // If nothing is hit, or the hit is too close, the column keeps its background.
   if (hit == 0 || perp <= 0.01f) continue;
   // For example, perp 1.5 gives 120 rows, while perp 0.5 gives 360, which is capped at 200.
   int wallH = Mathf.Min(H, (int)(180f / perp));
   // Brightness drops by 0.12 per cell of distance; for example, perp 2 gives 0.91, and 0.637 on a
   // north or south wall.
   float shade = Mathf.Clamp01(1.15f - perp * 0.12f) * (onY ? 0.7f : 1f);
   var c = WallCol[Mathf.Clamp(hit, 1, 3)];
   var col = new Color32((byte)(c.r * shade), (byte)(c.g * shade), (byte)(c.b * shade), 255);
   var dark = new Color32((byte)(col.r * 0.75f), (byte)(col.g * 0.75f), (byte)(col.b * 0.75f), 255);
   int top = (H - wallH) / 2;
   for (int y = top; y < top + wallH; y++) {
    // Mortar lines fall where (y-top)*8/wallH changes, giving eight courses, plus a diagonal
    // streak where (sx/6 + y/12) % 7 == 0.
    bool brick = ((y - top) * 8 / Mathf.Max(wallH, 1)) != ((y - top + 1) * 8 / Mathf.Max(wallH, 1)) || ((sx / 6 + y / 12) % 7 == 0);
    px[((H - 1 - y)) * W + sx] = brick ? dark : col;
   }
  }
  fb.SetPixels32(px); fb.Apply();
 }
}
}
