/*
 * Builds the Pit of Magan scene from code and also keeps a few run-level party rules: road omens,
 * paragraph layout of text, permadeath and the end of a run. PitBuild creates a root object at
 * pitOrigin, makes its materials, runs its build steps in a fixed order and adds an orange point
 * light. The height functions (PitH, PitStairH, PitLedgeH, PitTerrain) feed the mesh builders,
 * which all end in PitMesh. The glow and beam textures are cached in static fields and reused
 * across calls. Tuning numbers are loaded lazily into pitTune, and flames and spawned assets are
 * recorded in the pit lists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace DragonWars
{
    public partial class Game : MonoBehaviour
    {
        /// <summary>
        /// Filled by the first PitBeamTex call and returned from then on, so the strip texture is
        /// built only once per run of the program.
        /// </summary>
        static Texture2D pitBeamTex;
        /// <summary>
        /// One glow texture shared by every emitter material; built on the first PitGlowTex call.
        /// </summary>
        static Texture2D pitGlowTex;
        /// <summary>
        /// Set in PitBuild before PitBuildTerrain runs, which uses it for the cliff mesh.
        /// </summary>
        Material pitRockMat;
        /// <summary>
        /// Stays null until the first Tune call; after that this code never reloads it, so later
        /// edits to the file are not picked up.
        /// </summary>
        static Dictionary<string, float> pitTune;
        /// <summary>
        /// Step counter that OmenTick compares against nextOmenStep.
        /// </summary>
        int steps;

        // On the road (map 70) a line of omen is spoken every few dozen steps,
        // from the shadow set once that beat has been seen, never the same twice running.
        void OmenTick()
        {
            // Leaving the road disarms the schedule, so every return to map 70 starts with a fresh
            // delay.
            if (map == null || map.id != 70) { nextOmenStep = -1; return; }
            // The first step on the road only arms the timer. Range with ints excludes the top, so
            // at steps = 100 the first omen falls at step 125 to 144.
            if (nextOmenStep < 0) { nextOmenStep = steps + UnityEngine.Random.Range(25, 45); return; }
            if (steps < nextOmenStep) return;
            // Each later omen comes 35 to 69 steps after the one before.
            nextOmenStep = steps + UnityEngine.Random.Range(35, 70);
            // Shadow lines are possible only after the "shadow" beat, and even then only 60% of
            // the time.
            bool shadow = beatsSeen.Contains("shadow") && UnityEngine.Random.value < 0.6f;
            string[] pool = shadow ? OmensShadow : OmensRoad;
            int pick;
            int tries = 0;
            do
            {
                pick = UnityEngine.Random.Range(0, pool.Length) + (shadow ? 100 : 0);
                if (pick != lastOmen) break;
                tries++;
            } while (tries < 6);
            lastOmen = pick;
            Say(pool[pick % 100]);
        }

        // Splits a long text into paragraphs of whole sentences, breaking when a
        // paragraph is full or the text turns into or out of quoted speech.
        internal static string FormatParagraph(string text)
        {
            // Text that already holds a blank line is taken as laid out and returned untouched,
            // and so is null or empty text.
            if (string.IsNullOrEmpty(text) || text.Contains("\n\n")) return text;
            // Single line breaks become spaces, so only the sentence splitting decides paragraph
            // breaks.
            string flat = text.Replace("\r", "").Replace("\n", " ").Trim();
            // The pieces come from SentenceEnd; blank pieces are skipped below.
            string[] sentences = SentenceEnd.Split(flat);
            var lines = new List<string>();
            var cur = new System.Text.StringBuilder();
            bool curIsQuote = false;
            foreach (string raw in sentences)
            {
                string s = raw.Trim();
                if (s.Length == 0) continue;
                // A sentence counts as speech when it opens with a straight or curly double quote.
                bool q = s[0] == '"' || s[0] == '\u201C';   // " or “
                // A paragraph is flushed before the next sentence once it holds 230 or more
                // characters, or when the speech state changes and it holds at least 90. A
                // 120-character narration followed by a quote breaks; a 60-character one absorbs
                // the quote.
                if (cur.Length > 0)
                {
                    // A full paragraph, or a turn into or out of dialogue: flush.
                    if (cur.Length >= 230 || (q != curIsQuote && cur.Length >= 90)) { lines.Add(cur.ToString()); cur.Length = 0; }
                }
                // Only a paragraph's first sentence sets curIsQuote, so a mixed paragraph keeps
                // the state it opened with.
                if (cur.Length == 0) curIsQuote = q; else cur.Append(' ');
                cur.Append(s);
            }
            // The open paragraph is always kept at the end.
            if (cur.Length > 0) lines.Add(cur.ToString());
            // If every piece was blank, no paragraph was added and the result is an empty string.
            return String.Join("\n\n", lines);
        }

        // Permadeath: when on, a hero who falls stays fallen. Off by default.
        public static bool Permadeath
        {
            // Kept in PlayerPrefs, so the choice survives between sessions; only the stored value
            // 1 means on.
            get { return PlayerPrefs.GetInt("dw_permadeath", 0) == 1; }
            // Saving at once keeps the choice even if the game closes before PlayerPrefs would
            // next be written.
            set { PlayerPrefs.SetInt("dw_permadeath", value ? 1 : 0); PlayerPrefs.Save(); }
        }

        // Reconciles permadeath with the current party state:
        //  - setting on and a hero is down: mark his body lost, no revive;
        //  - he is alive but carries a lost body: he cannot be revived, so he stays fallen;
        //  - setting off: every body is recoverable again, clear the mark.
        // Summoned heroes have no grave and are left alone.
        void PermadeathTick()
        {
            // Skipped on the title screen, so no permadeath messages follow EndRun.
            if (party == null || state == State.Title) return;
            bool perm = Permadeath;
            foreach (Hero h in party)
            {
                // Summoned heroes are never marked and never forced down.
                if (h == null || h.summoned) continue;
                // With the setting off, every mark is cleared, including marks left from an
                // earlier time it was on.
                if (!perm) { h.permaDead = false; continue; }
                if (!h.Alive)
                {
                    // The mark makes the announcement happen once, not on every tick.
                    if (!h.permaDead) { h.permaDead = true; Say(h.name + " has fallen for good."); }
                }
                else if (h.permaDead)
                {
                    // Whatever brought a marked hero back is undone here. Health and stun go to
                    // zero, and the message repeats on every such revival.
                    h.health = 0;          // put him back down, buried
                    h.stun = 0;
                    Say(h.name + " is beyond help: permadeath is on.");
                }
            }
        }

        // True while at least one of the hero's own party still lives. Summoned
        // heroes do not count.
        bool AnyHeroLives()
        {
            // Returns false for an empty party as well as for one holding only summoned or fallen
            // heroes.
            foreach (Hero h in party)
                if (h != null && !h.summoned && h.Alive) return true;
            return false;
        }

        // The whole party is down: the run is over and the game goes back to
        // the title.
        void EndRun()
        {
            // The running script is stopped first, then foes and actors are cleared. The game
            // speed goes back to 1 and auto-fight is switched off, so the title screen does not
            // inherit a sped-up or automatic fight.
            AbortScript();
            foes.Clear();
            ClearActors();
            busy = false;
            Time.timeScale = 1f;
            autoFight = false;
            state = State.Title;
            Say("Every hero has fallen. The run is over.");
        }

        // ---------------- the Pit of Magan ----------------

        // Tuning numbers, read once from a text file of "key value" lines;
        // a key that is missing keeps its default.
        static float Tune(string key, float def)
        {
            // The first call loads every key; later calls only look them up.
            if (pitTune == null)
            {
                pitTune = new Dictionary<string, float>();
                // Any error while reading leaves whatever was parsed so far. The missing keys fall
                // back to their defaults, and the file is not read again.
                try
                {
                    string path = "E:/Unity/DragonWars/Tour/pit_tune.txt";
                    if (System.IO.File.Exists(path))
                        foreach (string ln in System.IO.File.ReadAllLines(path))
                        {
                            // Splits on spaces, tabs and '=', so "glow = 2.1" and "glow 2.1" both
                            // give two parts. Lines with more or fewer parts are ignored.
                            string[] p = ln.Split(new char[]{' ', '\t', '='}, System.StringSplitOptions.RemoveEmptyEntries);
                            float v;
                            // Invariant culture makes "2.1" parse the same whatever the system
                            // locale. A repeated key keeps its last value.
                            if (p.Length == 2 && float.TryParse(p[1], System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture, out v)) pitTune[p[0]] = v;
                        }
                } catch (Exception) {}
            }
            float got;
            return pitTune.TryGetValue(key, out got) ? got : def;
        }
        /// <summary>
        /// Smoothstep of x between a and b. With a greater than b it falls from 1 to 0 as x grows:
        /// Sm(15.4,14,14.7) gives t 0.5 and returns 0.5.
        /// </summary>
        static float Sm(float a, float b, float x) { float t = Mathf.Clamp01((x - a) / (b - a)); return t*t*(3f-2f*t); }
        // The stairway down from the pit: each step a flat landing and a short
        // smooth riser, 0.26 down for every 1.1 of travel.
        static float PitStairH(float z) {
            // u counts steps past z = -33. At z = -35.2, u is 2 and the fraction is 0, so the
            // height is -0.52. The riser happens only between 55% and 95% of each step, and the
            // rest is flat.
            float u = Mathf.Max(0f, -z - 33f) / 1.1f;   // 1.1 of travel per step
            float i = Mathf.Floor(u);
            return -0.26f * (i + Sm(0.55f, 0.95f, u - i));
        }
        // A ledge rising in twenty steps of 0.26, up to 5.2.
        static float PitLedgeH(float z) {
            // The ledge starts at z = -28.3, and each step is 0.75 long, so the top is reached at
            // z = -13.3. At z = -20.8, u is 10 and the height is 2.6.
            float u = (z + 28.3f) / 0.75f;
            if (u <= 0f) return 0f;
            if (u >= 20f) return 5.2f;
            float i = Mathf.Floor(u);
            return 0.26f * (i + Sm(0.55f, 0.95f, u - i));
        }
        // The pit floor height: three low rings, the stairway and the ledge.
        static float PitH(float x, float z) {
            float r = Mathf.Sqrt(x*x+z*z);
            // Each ring adds 0.6 as the radius drops through 15.4 to 14, 12.4 to 11 and 9.8 to
            // 8.6. The floor is 0 beyond 15.4 and 1.8 inside 8.6.
            float h = 0.6f*Sm(15.4f,14f,r) + 0.6f*Sm(12.4f,11f,r) + 0.6f*Sm(9.8f,8.6f,r);
            // Within the stair band the stairs replace the ring heights outright.
            if (z < -33f && Mathf.Abs(x) < 6f) h = PitStairH(z);
            // The ledge only raises the ground: in its narrower band the higher of ring and ledge
            // wins.
            if (Mathf.Abs(x) < 3f && z > -28.3f && z < -8.6f) h = Mathf.Max(h, PitLedgeH(z));
            return h;
        }
        /// <summary>
        /// Height of the surrounding cliffs, sampled by PitBuildTerrain.
        /// </summary>
        static float PitTerrain(float x, float z) {
            float r = Mathf.Sqrt(x*x+z*z);
            float n = Mathf.PerlinNoise(x*0.06f+31f, z*0.06f+17f)*0.7f + Mathf.PerlinNoise(x*0.2f,z*0.2f)*0.3f;
            // Flat inside radius 36, the ground rises by 12 to 21 between 36 and 56 and by 7 more
            // out to 95. Surface noise fades in past radius 33.
            float h = Sm(36f,56f,r)*(12f+n*9f) + Sm(56f,95f,r)*7f + n*1.5f*Sm(33f,40f,r);
            if (z < -30f) {
                // flat is 0 within 3.8 of the centre line and 1 beyond 7.5, so the ground blends
                // from the stair line to the open cliff.
                float flat = Sm(3.8f, 7.5f, Mathf.Abs(x));
                // near the stairway the ground follows the steps, half a unit below them
                h = Mathf.Lerp(((z > -33f) ? 0f : PitStairH(z)) - 0.5f, h, flat);
            }
            return h;
        }
        static GameObject PitObj(string name, Transform parent, Mesh m, Material mat) {
            // SetParent with false keeps the object's local transform as given, relative to the
            // parent.
            GameObject g = new GameObject(name); g.transform.SetParent(parent, false);
            g.AddComponent<MeshFilter>().sharedMesh = m; g.AddComponent<MeshRenderer>().sharedMaterial = mat; return g;
        }
        static Mesh PitMesh(List<Vector3> v, List<Vector2> uv, List<int> t) {
            // 16-bit indices stop at 65535 vertices, so larger meshes switch to 32-bit. The 97 by
            // 97 terrain grid has 9409 vertices and stays 16-bit.
            Mesh m = new Mesh(); m.indexFormat = v.Count > 65000 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16;
            m.SetVertices(v); m.SetUVs(0, uv); m.SetTriangles(t, 0); m.RecalculateNormals(); m.RecalculateBounds(); return m;
        }
        /// <summary>
        /// The side is seg+1 vertex pairs, with the seam pair repeated so u runs from 0 to uvScale.
        /// The texture repeats every 3 units of height. inward reverses the winding so the faces
        /// show from inside.
        /// </summary>
        static Mesh PitCone(float rBot, float rTop, float yBot, float yTop, int seg, bool cap, bool inward, float uvScale)
        {
            var v = new List<Vector3>(); var uv = new List<Vector2>(); var tr = new List<int>();
            for (int i = 0; i <= seg; i++) {
                float a = (i / (float)seg) * Mathf.PI * 2f, s = Mathf.Sin(a), c = Mathf.Cos(a);
                v.Add(new Vector3(s*rBot, yBot, c*rBot)); uv.Add(new Vector2(i/(float)seg*uvScale, 0));
                v.Add(new Vector3(s*rTop, yTop, c*rTop)); uv.Add(new Vector2(i/(float)seg*uvScale, (yTop-yBot)/3f));
                // Each segment joins pair b,b+1 to pair b+2,b+3 with two triangles.
                if (i < seg) { int b = i*2; if (inward) tr.AddRange(new int[]{b,b+1,b+2,b+1,b+3,b+2}); else tr.AddRange(new int[]{b,b+2,b+1,b+1,b+2,b+3}); }
            }
            if (cap) {
                // The cap has its own rim vertices, so its normals are not averaged with the
                // side's when normals are recalculated.
                int c0 = v.Count; v.Add(new Vector3(0,yTop,0)); uv.Add(new Vector2(.5f,.5f));
                for (int i = 0; i <= seg; i++) { float a=(i/(float)seg)*Mathf.PI*2f; v.Add(new Vector3(Mathf.Sin(a)*rTop,yTop,Mathf.Cos(a)*rTop)); uv.Add(new Vector2(.5f+Mathf.Sin(a)*.5f,.5f+Mathf.Cos(a)*.5f)); }
                for (int i = 0; i < seg; i++) tr.AddRange(new int[]{c0,c0+2+i,c0+1+i});
            }
            return PitMesh(v,uv,tr);
        }
        /// <summary>
        /// Flat annulus whose UVs are planar positions divided by 3, so the texture scale does not
        /// depend on the radii.
        /// </summary>
        static Mesh PitRing(float rIn, float rOut, float y, int seg) {
            var v = new List<Vector3>(); var uv = new List<Vector2>(); var tr = new List<int>();
            for (int i = 0; i <= seg; i++) { float a=(i/(float)seg)*Mathf.PI*2f,s=Mathf.Sin(a),c=Mathf.Cos(a);
                v.Add(new Vector3(s*rIn,y,c*rIn)); uv.Add(new Vector2(s*rIn/3f,c*rIn/3f));
                v.Add(new Vector3(s*rOut,y,c*rOut)); uv.Add(new Vector2(s*rOut/3f,c*rOut/3f));
                if (i<seg) { int b=i*2; tr.AddRange(new int[]{b,b+2,b+1,b+1,b+2,b+3}); } }
            return PitMesh(v,uv,tr);
        }
        /// <summary>
        /// Triangle fan around centre vertex 0, with the rim's first and last vertex at the same
        /// point.
        /// </summary>
        static Mesh PitDisc(float r, float y, int seg) {
            var v = new List<Vector3>(); var uv = new List<Vector2>(); var tr = new List<int>();
            v.Add(new Vector3(0,y,0)); uv.Add(new Vector2(.5f,.5f));
            for (int i=0;i<=seg;i++){float a=(i/(float)seg)*Mathf.PI*2f;v.Add(new Vector3(Mathf.Sin(a)*r,y,Mathf.Cos(a)*r));uv.Add(new Vector2(.5f+Mathf.Sin(a)*.5f,.5f+Mathf.Cos(a)*.5f));}
            for (int i=0;i<seg;i++) tr.AddRange(new int[]{0,2+i,1+i});
            return PitMesh(v,uv,tr);
        }
        // Rough rock: layered noise, with thin dark cracks where a broad noise
        // passes through its middle.
        static Texture2D PitRockTex(int seed) {
            // 128-pixel tile with mipmaps, set to repeat across large surfaces.
            int n=128; Texture2D tex = new Texture2D(n,n,TextureFormat.RGBA32,true); tex.wrapMode=TextureWrapMode.Repeat; tex.filterMode=FilterMode.Bilinear;
            Color[] px = new Color[n*n];
            for (int y=0;y<n;y++) for (int x=0;x<n;x++) {
                float grain = Mathf.PerlinNoise(x*0.07f+seed, y*0.07f)*0.55f + Mathf.PerlinNoise(x*0.21f, y*0.21f+seed)*0.3f + Mathf.PerlinNoise(x*0.6f, y*0.6f)*0.15f;
                // A crack is where the broad noise lies within 0.025 of its middle; there the
                // colour drops to 45%.
                float crack = Mathf.Abs(Mathf.PerlinNoise(x*0.045f+9f, y*0.045f+seed)-0.5f) < 0.025f ? 0.45f : 1f;
                // The three grain weights sum to 1, so brightness runs from about 0.34 to 0.94
                // before cracks.
                float v = (0.34f+grain*0.6f)*crack;
                // Red is raised and green and blue lowered, for a warm brown stone.
                px[y*n+x]=new Color(v*1.05f, v*0.93f, v*0.88f, 1f);
            }
            tex.SetPixels(px); tex.Apply(); return tex;
        }

        // Lava: bright veins under a dark crust; as an overlay the crust turns see-through.
        static Texture2D PitLavaTex(int seed, bool overlay) {
            int n=256; Texture2D tex = new Texture2D(n,n,TextureFormat.RGBA32,true); tex.wrapMode=TextureWrapMode.Repeat; tex.filterMode=FilterMode.Bilinear;
            Color[] px = new Color[n*n];
            for (int y=0;y<n;y++) for (int x=0;x<n;x++) {
                float u=x/(float)n*5f, v=y/(float)n*5f;
                float vein = Mathf.PerlinNoise(u+seed, v)*0.6f + Mathf.PerlinNoise(x/(float)n*13f, y/(float)n*13f+seed)*0.4f;
                // Crust is 0 where this noise is below 0.52 and full above 0.7, with a smooth
                // blend between.
                float crust = Mathf.SmoothStep(0f,1f, Mathf.InverseLerp(0.52f,0.7f, Mathf.PerlinNoise(x/(float)n*7f+40f+seed, y/(float)n*7f+11f)));
                // Veins go from deep orange to pale yellow as vein goes from 0.4 to about 0.73,
                // and crust darkens the colour by up to 85%.
                Color c = Color.Lerp(Color.Lerp(new Color(1f,0.28f,0.03f), new Color(1f,0.85f,0.35f), Mathf.Clamp01((vein-.4f)*3f)), new Color(0.12f,0.03f,0.02f), crust*0.85f);
                // As an overlay, alpha starts at 0.15 and grows where the crust is thin and the
                // veins are bright; otherwise the texture is opaque.
                c.a = overlay ? Mathf.Clamp01(0.15f + (1-crust)*0.55f*vein*1.6f) : 1f;
                px[y*n+x]=c;
            }
            tex.SetPixels(px); tex.Apply(); return tex;
        }
        static Texture2D PitBeamTex() { // a strip bright in the middle, fading to both edges
            // Returns the cached strip; the cache is assigned before the pixels are filled.
            if (pitBeamTex != null) return pitBeamTex;
            int n=128; Texture2D tex = new Texture2D(n,4,TextureFormat.RGBA32,false); tex.wrapMode=TextureWrapMode.Clamp; tex.filterMode=FilterMode.Bilinear;
            pitBeamTex = tex;
            for (int x=0;x<n;x++)
            {
                // across is 0 at the centre column and 1 at both edges. Alpha is (1-across)^1.7,
                // so halfway out it is about 0.31.
                float across = Mathf.Abs((x/(float)(n-1))*2f-1f);
                float a = Mathf.Pow(Mathf.Clamp01(1f-across),1.7f);
                for (int y=0;y<4;y++) pitBeamTex.SetPixel(x,y,new Color(1,1,1,a));
            }
            pitBeamTex.Apply();
            return pitBeamTex;
        }
        static Texture2D PitGlowTex() { // the soft round patch a flame is built from
            // Returns the cached patch when it exists.
            if (pitGlowTex != null) return pitGlowTex;
            int n=64; Texture2D tex = new Texture2D(n,n,TextureFormat.RGBA32,false); tex.wrapMode=TextureWrapMode.Clamp; tex.filterMode=FilterMode.Bilinear;
            pitGlowTex = tex;
            // Alpha falls with the square of distance from the centre and is zero at radius n/2
            // and in the corners.
            for (int y=0;y<n;y++) for (int x=0;x<n;x++){ float d=Vector2.Distance(new Vector2(x,y), new Vector2(n/2f,n/2f))/(n/2f); float a=Mathf.Clamp01(1f-d); a*=a; pitGlowTex.SetPixel(x,y,new Color(1,1,1,a)); }
            pitGlowTex.Apply();
            return pitGlowTex;
        }
        static Material PitSprite(Texture2D tex, Color tint, int queue)
        {
            // Sprites/Default blends by alpha; queue 3000 is the transparent queue, so the sprite
            // draws after opaque geometry.
            Shader sh = Shader.Find("Sprites/Default");
            return new Material(sh){ mainTexture = tex, color = tint, renderQueue = queue };
        }
        /// <summary>
        /// The -90 shape rotation turns the cone upward, and start speed runs from 0.6 to 1.2 of
        /// rise. World space leaves particles behind if the parent moves. Flames shrink to 0.15 of
        /// their size; smoke grows to 1.6. Each call makes its own material.
        /// </summary>
        ParticleSystem PitEmitter(Transform parent, Vector3 pos, float radius, float rate, Vector2 size, Vector2 life,
                                  float rise, Gradient fade, float gravity, bool smoke = false)
        {
            var go = new GameObject(smoke ? "Smoke" : "Flames");
            go.transform.SetParent(parent,false); go.transform.localPosition=pos;
            var ps = go.AddComponent<ParticleSystem>();
            var main = ps.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(life.x, life.y);
            main.startSpeed = new ParticleSystem.MinMaxCurve(rise*0.6f, rise*1.2f);
            main.startSize = new ParticleSystem.MinMaxCurve(size.x, size.y);
            main.startRotation = new ParticleSystem.MinMaxCurve(0, 6.28f);
            main.gravityModifier = gravity;
            // Caps each emitter at 1200 live particles whatever the rate.
            main.maxParticles = 1200;
            main.loop = true; main.playOnAwake = true;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            var emission = ps.emission; emission.rateOverTime = rate;
            var shape = ps.shape; shape.shapeType = ParticleSystemShapeType.Cone; shape.angle = 5; shape.radius = radius; shape.rotation = new Vector3(-90,0,0);
            var col = ps.colorOverLifetime; col.enabled = true; col.color = new ParticleSystem.MinMaxGradient(fade);
            var siz = ps.sizeOverLifetime; siz.enabled = true;
            var curve = new AnimationCurve(new Keyframe(0,smoke?0.4f:0.7f), new Keyframe(0.5f,1f), new Keyframe(1f,smoke?1.6f:0.15f));
            siz.size = new ParticleSystem.MinMaxCurve(1f, curve);
            var rend = go.GetComponent<ParticleSystemRenderer>();
            rend.material = PitSprite(PitGlowTex(), Color.white, 3000);
            return ps;
        }
        /// <summary>
        /// Alpha fades in to peak by 12% of life, falls to 60% of peak at 60%, and is zero at the
        /// end; colour goes a to b by 45%, then to c.
        /// </summary>
        static Gradient PitGrad(Color a, Color b, Color c, float peak) {
            Gradient g = new Gradient();
            g.SetKeys(new GradientColorKey[]{new GradientColorKey(a,0), new GradientColorKey(b,0.45f), new GradientColorKey(c,1)},
                      new GradientAlphaKey[]{new GradientAlphaKey(0,0), new GradientAlphaKey(peak,0.12f), new GradientAlphaKey(peak*0.6f,0.6f), new GradientAlphaKey(0,1)});
            return g;
        }
        static GameObject PitAsset(string folder, string contains)
        {
            // Returns the first prefab, in LoadAll order, whose name contains the text regardless
            // of case, or null when none does.
            foreach (var pf in Resources.LoadAll<GameObject>(folder))
                if (pf.name.IndexOf(contains, StringComparison.OrdinalIgnoreCase) >= 0) return pf;
            return null;
        }
        GameObject PitSpawn(string folder, string contains, Vector3 local, float scale, Transform parent=null)
        {
            var pf = PitAsset(folder, contains);
            if (pf == null) return null;
            // Without a parent the instance goes under pitRoot, so PitBuild must have created it.
            var inst = Instantiate(pf, parent!=null ? parent : pitRoot.transform);
            inst.transform.localPosition = local;
            inst.transform.localRotation = Quaternion.identity;
            inst.transform.localScale = Vector3.one*scale;
            // Every spawned asset is recorded in pitAssetFx.
            pitAssetFx.Add(inst);
            return inst;
        }
        /// <summary>
        /// Pale yellow to orange to dark red flames with a slight upward pull from -0.04 gravity.
        /// With addToPit, the emitter and its base rate go into parallel lists at the same index.
        /// </summary>
        void PitFlameFx(Transform parent, Vector3 pos, float radius, float rate, float size, float rise, bool addToPit)
        {
            var ps = PitEmitter(parent, pos, radius, rate, new Vector2(size*0.7f,size*1.4f), new Vector2(0.8f,1.7f), rise,
                                PitGrad(new Color(1f,0.95f,0.6f), new Color(1f,0.5f,0.1f), new Color(0.5f,0.08f,0.02f), 0.85f), -0.04f, false);
            if (addToPit){ pitFlames.Add(ps); pitFlameRate.Add(rate); }
        }

        void PitBuild()
        {
            // Every pit list is emptied first, so a rebuild does not keep references from the last
            // one.
            pitFlames.Clear(); pitFlameRate.Clear(); pitBraziers.Clear(); pitFolk.Clear(); pitFolkPos.Clear(); pitAssetFx.Clear();

            // Everything below is placed in local coordinates centred on the pit, under this root.
            pitRoot = new GameObject("Pit of Magan"); pitRoot.transform.position = pitOrigin;
            Transform R = pitRoot.transform;

            // terrain/rock/floor materials (Standard shader, procedural textures)
            pitRockMat = new Material(Shader.Find("Standard")){ mainTexture = PitRockTex(3), color = new Color(0.45f,0.41f,0.40f) };
            pitRockMat.mainTextureScale = new Vector2(1,1);
            // The glossiness is set only when the shader has the property.
            if (pitRockMat.HasProperty("_Glossiness")) pitRockMat.SetFloat("_Glossiness", 0.08f);
            pitFloorMat = new Material(Shader.Find("Standard")){ mainTexture = ProceduralArt.Flagstones(new Color(0.5f,0.45f,0.41f),11), color=new Color(0.52f,0.47f,0.45f) };
            if (pitFloorMat.HasProperty("_Glossiness")) pitFloorMat.SetFloat("_Glossiness", 0.12f);
            pitStoneMat = new Material(Shader.Find("Standard")){ mainTexture = PitRockTex(21), color = new Color(0.30f,0.26f,0.25f) };
            if (pitStoneMat.HasProperty("_Glossiness")) pitStoneMat.SetFloat("_Glossiness", 0.2f);

            // The build steps run in this fixed order, with people placed and then adjusted last.
            PitBuildTerrain(R);
            PitBuildPit(R);
            PitBuildStair(R);
            PitBuildLedge(R);
            PitScatter(R);
            PitClearRoute(R);
            PitPopulate(R);
            PitUnstickPeople(R);

            var lg = new GameObject("Pit glow").AddComponent<Light>(); lg.transform.SetParent(R,false); lg.transform.localPosition=new Vector3(0,4.5f,0);
            // Intensity comes from the "glow" tuning key, 1.9 by default.
            lg.type = LightType.Point; lg.range = 50f; lg.intensity = Tune("glow",1.9f); lg.color = new Color(1f,0.42f,0.14f);
            pitGlow = lg;
        }

        void PitBuildTerrain(Transform root)
        {
            // 97x97 grid of points two apart, from -96 to 96, centred on the pit
            int SH = 97; var v = new List<Vector3>(); var uv = new List<Vector2>(); var tr = new List<int>();
            // Each vertex takes its height from PitTerrain, and UVs repeat every 7 units.
            for (int j=0;j<SH;j++) for (int i=0;i<SH;i++) { float x=-96+i*2f, z=-96+j*2f; v.Add(new Vector3(x, PitTerrain(x,z), z)); uv.Add(new Vector2(x/7f,z/7f)); }
            for (int j=0;j<SH-1;j++) for (int i=0;i<SH-1;i++) {
                float x=-96+(i+.5f)*2f, z=-96+(j+.5f)*2f;
                // A quad whose centre lies inside radius 36 is left out, leaving the pit open,
                // except within 8 of the centre line south of z = -30, where the ground runs down
                // beside the stairway.
                if (Mathf.Sqrt(x*x+z*z) < 36f && !(Mathf.Abs(x)<8f && z < -30f)) continue;   // pit opening is open air, but for the stairway cut
                // Vertex j*97+i is row j, column i; c and d are the same corners one row up.
                int a=j*SH+i, b=a+1, c=a+SH, d=c+1;
                tr.AddRange(new int[]{a,c,b, b,c,d});
            }
            PitObj("Cliffs", root, PitMesh(v,uv,tr), pitRockMat);
            // arena floor: flat disc at pit rim height
            var fv = new List<Vector3>(); var fu = new List<Vector2>(); var ft = new List<int>();
            // The floor is 2-unit tiles, each with four vertices of its own, kept where the tile
            // centre lies within radius 36.6.
            for (float x=-38;x<38;x+=2) for (float z=-38;z<38;z+=2) {
                float cx=x+1, cz=z+1;
                if (Mathf.Sqrt(cx*cx+cz*cz) > 36.6f) continue;
                // Tiles over the stairway mouth are left out, so the floor opens onto the steps.
                if (Mathf.Abs(cx)<4.3f && cz < -33f) continue;   // the stairway mouth opens through the wall
                int b=fv.Count; fv.Add(new Vector3(x,0,z)); fv.Add(new Vector3(x+2,0,z)); fv.Add(new Vector3(x,0,z+2)); fv.Add(new Vector3(x+2,0,z+2));
                fu.Add(new Vector2(x/4f,z/4f)); fu.Add(new Vector2((x+2)/4f,z/4f)); fu.Add(new Vector2(x/4f,(z+2)/4f)); fu.Add(new Vector2((x+2)/4f,(z+2)/4f));
                ft.AddRange(new int[]{b,b+2,b+1,b+1,b+2,b+3});
            }
            PitObj("Arena floor", root, PitMesh(fv,fu,ft), pitFloorMat);
        }
    }
}
