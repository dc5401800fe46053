/*
 * Nested helper types and static helpers for the Game class. Plain record classes hold data for
 * guide steps, map hints, chronicle entries, story beats, cutscene props and places, and most
 * behaviour sits in a few functions on them and in several small MonoBehaviours that move or
 * animate their own transform, or objects linked to it, each frame. Two script hosts, HealHost and
 * ProbeHost, stand in for the game during a VM run: they log printed text and which library calls
 * the script makes, and answer menus and yes/no prompts by fixed rules. Static helpers rank items,
 * build flat glow quads, compute grid byte offsets and append log lines to files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using DragonWars.Vm;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace DragonWars
{
    public partial class Game : MonoBehaviour
    {

        /// <summary>
        /// Returns 0 for a weapon, 1 for armor, 2 for a scroll, 3 for a dragonstone and 4 for
        /// anything else. The checks run in that order, so an item flagged both weapon and armor
        /// ranks 0.
        /// </summary>
        internal static int ItemRank(Item it)
        {
            if (!it.isWeapon) if (!it.isArmor) if (!it.IsScroll) return it.IsDragonstone ? 3 : 4; else return 2; else return 1; else return 0;
        }

        /// <summary>
        /// Creates a flat quad of width w and length len at a point, turned by yawB about the
        /// vertical. It then adds the object, its material and the colour's alpha to three lists,
        /// so matching entries share one index while the lists are only filled together.
        /// </summary>
        private static void PitGlowQuad(Vector3 at, float w, Color col, Texture2D tex, int q, List<GameObject> bridges, List<Material> bridgeMats, List<float> bridgeA, float yawB, float len)
        {
            GameObject s = GameObject.CreatePrimitive(PrimitiveType.Quad);
            // Unity destroys the component at the end of the frame, so the glow quad never takes
            // part in physics or raycasts.
            Object.Destroy(s.GetComponent<Collider>());
            s.transform.position = at;
            // The 90 degree pitch lays the quad flat, and its length runs along the quad's local
            // Y, which is set from len.
            s.transform.rotation = Quaternion.Euler(90f, yawB, 0f);
            s.transform.localScale = new Vector3(w, len, 1f);
            Material m = PitSprite(tex, col, q);
            // Using sharedMaterial keeps Unity from making a per-renderer copy, so the stored
            // material is the one the quad draws with.
            s.GetComponent<Renderer>().sharedMaterial = m; bridges.Add(s); bridgeMats.Add(m); bridgeA.Add(col.a);
        }

        /// <summary>
        /// Grid layout used by CellByte: W and H are the grid size, g the start offset, and same
        /// and flip decide whether rows are mirrored.
        /// </summary>
        struct GridMatch { public int W, H, g; public bool same, flip; }
        struct dk { public string logPath; }
        struct dl { public string logPath; }
        struct dm { public string logPath; }
        struct dn { public string logPath; }

        /// <summary>
        /// Returns the offset of the third byte of the 3-byte record for cell (x, y), row-major
        /// from g. Rows are mirrored only when flip is set and same is not. Example: W=4, H=3,
        /// g=10, flip, not same, x=1, y=0 gives yy=2 and 10+(2*4+1)*3+2 = 39.
        /// </summary>
        private static int CellByte(int x, int y, ref GridMatch a)
        {
            int yy = a.flip && !a.same ? a.H - 1 - y : y; return a.g + (yy * a.W + x) * 3 + 2;
        }

        /// <summary>
        /// Each of these four appends s and a newline to the file at its struct's logPath.
        /// File.AppendAllText creates the file if it does not exist. They differ only in the struct
        /// type they take.
        /// </summary>
        private static void ui(string s, ref dk a) { File.AppendAllText(a.logPath, s + System.Environment.NewLine); }
        private static void uj(string s, ref dl a) { File.AppendAllText(a.logPath, s + System.Environment.NewLine); }
        private static void uk(string s, ref dm a) { File.AppendAllText(a.logPath, s + System.Environment.NewLine); }
        private static void ul(string s, ref dn a) { File.AppendAllText(a.logPath, s + System.Environment.NewLine); }
        /// <summary>
        /// Builds a bare item. The scroll field holds the item's own name when the scroll flag is
        /// true, otherwise an empty string.
        /// </summary>
        internal static Item Face(string n, bool armor, int ac, bool scroll)
        {
            return new Item { name = n, isArmor = armor, ac = ac, scroll = scroll ? n : "" };
        }
        /// <summary>
        /// Holds one hero, an item list and the items in five equipment slots.
        /// </summary>
        private class ArrangeSnapshot
        {
            public Hero hero;
            public List<Item> items;
            public Item weapon;
            public Item armor;
            public Item shield;
            public Item helm;
            public Item cloak;
        }

        /// <summary>
        /// done and lead take the running Game; done answers whether the step is met, lead returns
        /// a string for it.
        /// </summary>
        private class GuideStep
        {
            public string title;
            public string how;
            public Func<Game, bool> done;
            public Func<Game, string> lead;
        }
        /// <summary>
        /// Ties a text to one cell of one map, with when as a condition checked against the Game.
        /// </summary>
        private class CellHint
        {
            public int map; public int x; public int y; public string text; public Func<Game, bool> when;
        }
        /// <summary>
        /// A raw byte record paired with a count.
        /// </summary>
        private sealed class StashItem
        {
            public byte[] rec;
            public int qty;
        }

        private sealed class Chron
        {
            public string id;
            public string text;
            public Func<Game, bool> when;
        }

        private sealed class CouncilLeaf
        {
            public Transform left;
            public Transform right;
            public Vector3 pos;
            public float open;
        }

        /// <summary>A boat at rest rolling gently on the water.</summary>
        public class FerryBob : MonoBehaviour
        {
            public float baseY;
            /// <summary>
            /// Bobs up to 0.03 above and below baseY and rolls up to 1.5 and 2 degrees, using three
            /// different rates so the motions do not line up. It uses scaled Time.time, so the
            /// motion stops when timeScale is 0.
            /// </summary>
            void Update()
            {
                Vector3 p = transform.localPosition; p.y = baseY + Mathf.Sin(Time.time * 1.3f) * 0.03f; transform.localPosition = p;
                transform.localRotation = Quaternion.Euler(Mathf.Sin(Time.time * 0.9f) * 1.5f, 0f, Mathf.Sin(Time.time * 1.1f) * 2f);
            }
        }

        /// <summary>
        /// Places a halo and particle motes at the sword tip each frame and pulses the halo's
        /// alpha. Running in LateUpdate lets it follow a sword already moved by animation that
        /// frame.
        /// </summary>
        private sealed class FilmSwordAura : MonoBehaviour
        {
            public Camera cam;
            public Transform halo;
            public Transform motes;
            public Material mat;
            public Color c;
            public float power = 1f;
            public float len = 1f;
            public ParticleSystem ps;
            public float rate;

            void LateUpdate()
            {
                if (halo == null) { return; }
                Vector3 ax = base.transform.up;
                Vector3 tip = base.transform.position + ax * (0.60f * len);
                halo.position = tip;
                if (motes != null) { motes.position = tip; }
                if (cam != null)
                {
                    Vector3 v = Vector3.ProjectOnPlane(tip - cam.transform.position, ax);
                    // When the camera looks straight along the blade, the projected vector is near
                    // zero and LookRotation would have no usable direction, so the last rotation
                    // is kept.
                    if (v.sqrMagnitude > 1e-4f) { halo.rotation = Quaternion.LookRotation(v, ax); }
                }
                // Unscaled time keeps the pulse running while the game is paused by timeScale.
                float now = Time.unscaledTime;
                // With power at 1 the alpha swings between 0.44 and 0.92. power is clamped, so
                // values above 1 act as 1 and negatives hide the halo.
                if (mat != null) { mat.color = new Color(c.r, c.g, c.b, Mathf.Clamp01(power) * (0.68f + 0.16f * Mathf.Sin(now * 5.3f) + 0.08f * Mathf.Sin(now * 13.1f))); }
                // The emission module is a handle onto the particle system, so setting the rate on
                // this local copy takes effect.
                if (ps != null) { var em = ps.emission; em.rateOverTime = rate * Mathf.Clamp01(power); }
            }

            /// <summary>
            /// The halo and motes are moved by this script as separate transforms, so they are
            /// hidden along with it.
            /// </summary>
            void OnDisable()
            {
                if (halo != null) { halo.gameObject.SetActive(false); }
                if (motes != null) { motes.gameObject.SetActive(false); }
            }
        }

        private sealed class FilmChain : MonoBehaviour
        {
            public Transform end;
            public readonly List<Transform> links = new List<Transform>();
            public float pitch = 0.27f;

            /// <summary>
            /// Spreads links from this transform to end at about pitch spacing, using at most
            /// links.Count of them. Example: length 1.0 and pitch 0.27 give ceil(3.7)=4 links at
            /// fractions 0.125, 0.375, 0.625 and 0.875.
            /// </summary>
            void LateUpdate()
            {
                if (end == null) { return; }
                Vector3 a = transform.position;
                Vector3 d = end.position - a;
                float len = d.magnitude;
                // Also keeps d/len from dividing by zero. Past this point n is at least 1 whenever
                // links exist.
                if (len < 0.01f) { return; }
                int n = Mathf.Min(links.Count, Mathf.CeilToInt(len / pitch));
                Quaternion rot = Quaternion.LookRotation(d / len, Vector3.up);
                // The sag is 3% of the span, capped at 0.35. The factor 4f(1-f) peaks at 1
                // mid-span, so for length 1 the link at 0.375 drops 0.03*0.9375, about 0.028.
                float sag = Mathf.Min(0.35f, len * 0.03f);
                for (int i = 0; i < links.Count; i++)
                {
                    Transform l = links[i];
                    if (l == null) { continue; }
                    bool on = i < n;
                    // Toggles only on change, to avoid a SetActive call per link per frame.
                    if (l.gameObject.activeSelf != on) { l.gameObject.SetActive(on); }
                    if (!on) { continue; }
                    float f = (i + 0.5f) / n;
                    l.position = a + d * f + Vector3.down * (sag * 4f * f * (1f - f));
                    l.rotation = rot;
                }
            }
        }

        /// <summary>Keeps the object turned to face directly away from the camera each frame.</summary>
        private sealed class FilmFaceCam : MonoBehaviour
        {
            public Camera cam;

            void LateUpdate()
            {
                // LookRotation uses world up by default, so the object stays upright while it
                // turns.
                if (cam != null) { transform.rotation = Quaternion.LookRotation(transform.position - cam.transform.position); }
            }
        }

        /// <summary>
        /// Holds a statue object, its renderers with a list of material arrays beside them, a foe
        /// model and an awake flag.
        /// </summary>
        private sealed class FilmStatue
        {
            public GameObject g;
            public readonly List<Renderer> rends = new List<Renderer>();
            public readonly List<Material[]> orig = new List<Material[]>();
            public FoeModel fm;
            public bool awake;
        }

        /// <summary>
        /// Moves loose pieces under gravity until they rest on floor. t and v are matched by index,
        /// which Add keeps.
        /// </summary>
        private sealed class FilmDebris
        {
            public readonly List<Transform> t = new List<Transform>();
            public readonly List<Vector3> v = new List<Vector3>();
            public float floor;
            public void Add(Transform x, Vector3 vel) { t.Add(x); v.Add(vel); }
            /// <summary>
            /// Each step adds 14*dt of downward speed, then moves by the new velocity. Example:
            /// from rest with dt 0.02, v.y becomes -0.28 and the piece drops 0.0056.
            /// </summary>
            public void Step(float dt)
            {
                for (int i = 0; i < t.Count; i++)
                {
                    // A piece at or below floor that is not rising is left alone, so landed pieces
                    // cost no work and are not moved again.
                    if (t[i] == null || (t[i].localPosition.y <= floor && v[i].y <= 0f)) { continue; }
                    v[i] += Vector3.down * 14f * dt;
                    Vector3 p = t[i].localPosition + v[i] * dt;
                    // Tumbles 90 degrees per second for each unit of z and x speed, so spinning
                    // stops once the velocity is zeroed on landing.
                    t[i].Rotate(v[i].z * 90f * dt, 0f, v[i].x * 90f * dt);
                    // Landing clamps to floor and clears the velocity, which puts the piece in the
                    // skipped state from the next step on.
                    if (p.y < floor) { p.y = floor; v[i] = Vector3.zero; }
                    t[i].localPosition = p;
                }
            }
        }

        private class FinalStation
        {
            public string id;
            /// <summary>
            /// A named rectangle given by its corner coordinates.
            /// </summary>
            public int x0, y0, x1, y1;
        }

        private class GemSoldier
        {
            public Transform t;
            public Vector3 vel;
            public bool flying, running, down;
            public int settle;
            public float spin;
            public float delay;
            public FoeModel fm;
        }

        /// <summary>A host that records which library calls a script makes and answers its prompts by a fixed mode.</summary>
        private sealed class HealHost : DwNullHost
        {
            public int Mode;
            public bool Healer, Shop, Tavern, Fight, Door;
            public readonly StringBuilder Text = new StringBuilder();
            public readonly StringBuilder Changes = new StringBuilder();

            /// <summary>
            /// Logs the coordinates and the three bytes as two-digit hex, e.g. " [cell 3,4 -&gt;
            /// 0a1bff]". The map number is not recorded.
            /// </summary>
            public override void MapCellChanged(int mapNo, int x, int y, byte b0, byte b1, byte b2)
            {
                Changes.Append(" [cell " + x + "," + y + " -> " + b0.ToString("x2") + b1.ToString("x2") + b2.ToString("x2") + "]");
            }
            public override void Print(string t)
            {
                // Appending stops once the text reaches 500 characters. The last string may run
                // past that length.
                if (Text.Length < 500 && t != null) Text.Append(t);
            }
            public override bool YesNo() { return Mode != 2; }
            /// <summary>
            /// Mode 2, or a menu with no usable entries, returns 155. Otherwise default-kind and
            /// Range entries give 128|Lo (Lo 5 gives 133) and Party entries give 177. Mode 0 takes
            /// the first pick, Mode 1 the second (or the first if there is only one), and any other
            /// mode the last.
            /// </summary>
            public override int Menu(DwMenuSpec spec)
            {
                if (Mode == 2) return 155;
                List<int> picks = new List<int>();
                foreach (DwMenuEntry e in spec.Entries)
                {
                    if (e.Kind == default(DwMenuKind) || e.Kind == DwMenuKind.Range) picks.Add(128 | e.Lo);
                    else if (e.Kind == DwMenuKind.Party) picks.Add(177);
                }
                if (picks.Count == 0) return 155;
                return picks[Mode == 0 ? 0 : Mode == 1 ? Math.Min(1, picks.Count - 1) : picks.Count - 1];
            }
            /// <summary>
            /// Sets the flag for the library called. Door, Ship and Stairs share one flag, loot
            /// calls return true without a flag, and any other kind returns false.
            /// </summary>
            public override bool OnFarCall(DwVm v, DwFarCall c)
            {
                switch (c.Kind)
                {
                    case DwLib.Fight: Fight = true; return true;
                    case DwLib.Door:
                    case DwLib.Ship:
                    case DwLib.Stairs: Door = true; return true;
                    case DwLib.Shop: Shop = true; return true;
                    case DwLib.Healer: Healer = true; return true;
                    case DwLib.Tavern: Tavern = true; return true;
                    case DwLib.LootList:
                    case DwLib.LootOther: return true;
                    default: return false;
                }
            }
        }

        private class NergalFolk
        {
            public Transform t;
            public FoeModel fm;
            public float phase;
            public float speed;
            public float amp;
            public float nextCheer;
            public Vector3 basePos;
            public bool court;
        }

        private class NergalBat
        {
            public Transform t;
            public Transform wl, wr;
            public float phase, speed;
            public float rad, h, zc, xc;
        }

        private class PitSpin : MonoBehaviour
        {
            public float dps;
            /// <summary>
            /// Spins about world Y at dps degrees per second using unscaled time, so it keeps
            /// turning while timeScale is 0.
            /// </summary>
            void Update() { transform.Rotate(0f, dps * Time.unscaledDeltaTime, 0f, Space.World); }
        }

        /// <summary>
        /// A host that refuses every prompt but records which library call the VM made, so the decision can be probed
        /// without driving the whole game.
        /// </summary>
        private sealed class ProbeHost : DwNullHost
        {
        public bool Shop, Healer, Tavern, Loot, Fight, Door, Asked, Ship, RunStairs, Volunteers;
            public int VolStage;
            public bool Live;
            public readonly StringBuilder First = new StringBuilder();
            public string LootInfo = "";
            public override void Print(string text)
            {
                // In Volunteers mode, text goes into Vol only once VolStage is above zero, with a
                // '|' after each piece. The length checks come before the append, so either buffer
                // may run slightly past its limit.
                if (Volunteers && text != null && Vol.Length < 4000) { this.Vol.Append(VolStage > 0 ? text : "").Append(VolStage > 0 ? "|" : ""); }
                if (First.Length < 240 && text != null) First.Append(text);
            }
            public readonly StringBuilder Vol = new StringBuilder();
            /// <summary>
            /// With RunStairs the prompt is accepted and not counted as asked.
            /// </summary>
            public override bool YesNo() { if (RunStairs) return true; Asked = true; return false; }
            public override int Menu(DwMenuSpec spec)
            {
                if (RunStairs) return base.Menu(spec);
                Asked = true;
                // The first menu in Volunteers mode moves VolStage to 1 and picks 193 or 225 by
                // spec.Matches(65). Each later one advances the stage and returns 155.
                if (Volunteers && VolStage == 0) { VolStage = 1; return spec.Matches(65) ? 193 : 225; }
                if (Volunteers) VolStage++;
                return 155;
            }
            public string DoorInfo = "";
            public override bool OnFarCall(DwVm v, DwFarCall c)
            {
                switch (c.Kind)
                {
                    case DwLib.Fight: Fight = true; return true;
                    case DwLib.Ship: Ship = true; Door = true; return true;
                    case DwLib.Door:
                    case DwLib.Stairs:
                        {
                            // With RunStairs a stairs call returns false. A door still stops here
                            // and is logged.
                            if (RunStairs && c.Kind == DwLib.Stairs) return false;
                            Door = true;
                            byte[] mem = v.Mem(c.CallerResource);
                            StringBuilder sb = new StringBuilder(c.Kind + " " + c.Resource + ":" + c.Offset + " |");
                            // Logs the call kind and location and up to 16 parameter bytes in hex
                            // from the caller's memory, bounded by that memory's length.
                            for (int i = 0; mem != null && i < 16 && c.ParamStart + i < mem.Length; i++) sb.Append(' ').Append(mem[c.ParamStart + i].ToString("x2"));
                            // For a door, the text decoded from 13 bytes into the parameters is
                            // appended after a second '|'.
                            if (c.Kind == DwLib.Door && mem != null) { int used; sb.Append(" | ").Append(v.Data.DecodeText(mem, c.ParamStart + 13, out used)); }
                            DoorInfo = sb.ToString();
                            return true;
                        }
                    case DwLib.Shop: Shop = true; return true;
                    case DwLib.Healer: Healer = true; return true;
                    // Returns false in Volunteers mode, true otherwise.
                    case DwLib.Tavern: Tavern = true; return !Volunteers;
                    case DwLib.LootList:
                    case DwLib.LootOther:
                        {
                            // In Live mode loot calls return false, are not flagged and are not
                            // logged.
                            if (Live) return false;
                            Loot = true;
                            byte[] mem = v.Mem(c.CallerResource);
                            StringBuilder sb = new StringBuilder(c.Kind + " " + c.Resource + ":" + c.Offset + " inline");
                            // Like the door dump, but up to 28 parameter bytes.
                            for (int i = 0; mem != null && i < 28 && c.ParamStart + i < mem.Length; i++) sb.Append(' ').Append(mem[c.ParamStart + i].ToString("x2"));
                            LootInfo = sb.ToString();
                            return true;
                        }
                    default: return false;
                }
            }
        }

        public class Place
        {
            public int x, y, ev, kind, sub, dest;
            public bool trap, hole;
            public string label, info = "", said;
            public Vector3 anchor;
            public GameObject marker, root;
        }

        private sealed class MagicRoad
        {
            public Skill school;
            public string name, lore, rumour, found;
            public int map;
        }

        private class QueenHatch
        {
            public Transform t;
            public FoeModel fm;
            public Vector3 centre;
            public float phase, rad, speed;
        }

        private class QuestDlg
        {
            public string title, text;
            public string[] labels;
            public Action[] acts;
        }

        /// <summary>
        /// While g.ritualShake is above 0.0005, adds a random offset within a sphere of that radius
        /// and tilts up to 25 degrees per unit on x and y and 40 on z. Example: 0.1 gives up to 2.5
        /// and 4 degrees. Both are added on top of the current pose every LateUpdate.
        /// </summary>
        private sealed class RitualShaker : MonoBehaviour { public Game g; void LateUpdate() { if (g != null && g.ritualShake > 0.0005f) { transform.position += Random.insideUnitSphere * g.ritualShake; transform.rotation *= Quaternion.Euler(Random.Range(-1f, 1f) * g.ritualShake * 25f, Random.Range(-1f, 1f) * g.ritualShake * 25f, Random.Range(-1f, 1f) * g.ritualShake * 40f); } } }

        private sealed class TavernSeat
        {
            public string name;
            public Transform t;
        }

        private sealed class Speaker
        {
            public string name;
            public MonsterType look;
            public Texture2D art;
        }

        private class Beat
        {
            public string id;
            public string title;
            public string text;
            public Func<Game, bool> when;
            public int map;
            public bool milestone;
            /// <summary>
            /// Beats use the "whoosh" sting unless one is set.
            /// </summary>
            public string sting = "whoosh";
        }

        ////////////////////
        // GUIDE ARRANGER //
        ////////////////////

        // A milestone of the run, with its lore and the range of guide steps it owns.
        private sealed class Milestone
        {
            public string title;
            public string lore;
            /// <summary>
            /// g0 and g1 are the bounds of the owned guide step range, and own holds the steps
            /// themselves.
            /// </summary>
            public int g0, g1;
            public GuideStep[] own;
        }
    }
}
