/*
 * Runs the exploring-mode extras: the first-run Assisted/Classic choice, a fading place banner,
 * cell hints, faded transfers, two scripted rewards, and the final lava arena. A transfer goes
 * DoTransfer, then the TransferFade coroutine, then DoTransferNow, then for sea crossings a voyage
 * film and BannerFor. NoteScriptFightWon only records a win in queenWon or namtarSlain. BoonTick,
 * throttled to about 0.7 s, then runs QueenTick, which pays the hoard, and IrkallaTick. EnterArena
 * calls ArenaBuild, which ends with ArenaQueenCreate. ArenaTick then animates the lights, lava
 * emission and circling queen from the pit lists and fields that ArenaBuild fills.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace DragonWars
{
    public partial class Game : MonoBehaviour
    {
        const int QueenHoardGold = 1000;
        Material arenaObsidian;
        GameObject arenaQueen;
        FoeModel arenaQueenFm;
        /// <summary>
        /// Orbit angle of the queen in radians. It starts at 0.6 and gains 0.16 per second of
        /// unscaled time, so one lap takes about 2π/0.16 ≈ 39 s.
        /// </summary>
        float arenaQueenT;
        /// <summary>
        /// Unscaled time before which BoonTick returns at once. Each full pass sets it 0.7 s ahead.
        /// </summary>
        float boonNext;
        Light pitGlow;
        Material pitStoneMat;
        /// <summary>
        /// Set by NoteScriptFightWon and cleared by QueenTick on its next run, so each win is
        /// consumed once.
        /// </summary>
        bool queenWon;
        int respawnX;
        int respawnY;
        /// <summary>
        /// True while TransferFade runs. DoTransfer drops any transfer asked for in that time.
        /// </summary>
        bool transferBusy;

        // ---- P15: guidance + free play --------------------------------------------
        void DrawFirstRun()
        {
            if (!firstRunOpen || state != State.Explore) return;
            GUI.color = new Color(0f, 0f, 0f, 0.65f);
            // Dims far more than the 1280x720 GUI area at 65% black, so nothing behind the dialog
            // shows through.
            GUI.DrawTexture(new Rect(-3000, -10, 1280 + 6020, 740), white);
            GUI.color = Color.white;
            var r = new Rect(300, 130, 680, 440);
            Box(r);
            Box(r);
            GUI.Label(new Rect(r.x, r.y + 14, r.width, 50), "How do you want to play?", new GUIStyle(title) { fontSize = 34 });
            var desc = new GUIStyle(small) { wordWrap = true, fontSize = 16 };
            GUI.Label(new Rect(r.x + 30, r.y + 76, r.width - 60, 176),
                "Dragon Wars (1989) gave no help at all: no map, no quest log, no hints. " +
                "The remake can guide you, or leave you to find your own way.\n\n" +
                "Assisted: a journal Guide with your next step, a line on the screen, and hints at key places.\n\n" +
                "Classic: nothing but the world and your wits.", desc);
            GUI.Label(new Rect(r.x + 30, r.y + 256, r.width - 60, 66), "Walk with W A S D or the arrows, Q and E sidestep. Space visits what glows. C: character sheet. P: places nearby. J: journal. F1: all keys.", desc);
            // FirstRunPick gets true for Assisted and false for Classic.
            if (GUI.Button(new Rect(r.x + 40, r.y + 330, 290, 56), "Assisted  (1 or Enter)", button)) FirstRunPick(true);
            if (GUI.Button(new Rect(r.x + 350, r.y + 330, 290, 56), "Classic  (2)", button)) FirstRunPick(false);
            GUI.Label(new Rect(r.x, r.yMax - 34, r.width, 26), "You can change this any time in Options.", new GUIStyle(small) { alignment = TextAnchor.MiddleCenter, fontSize = 13 });
        }

        // The zone's own music once it is ready; otherwise the regular game track.
        string ZoneTrack()
        {
            // Falls back to the regular "game" track when there is no map or ZoneScore has no key
            // for this map id.
            if (map == null) return "game";
            string key = ZoneScore.ZoneFor(map.id);
            if (key == null) return "game";
            ZoneScore.Request(key);
            // Request is made on every call; the zone track is used only once Ready says so. A key
            // "k" gives "zone_k" when ready, "game" until then.
            return ZoneScore.Ready(key) ? "zone_" + key : "game";
        }

        void AssistTick()
        {
            // Hints are checked only while exploring and standing still, never mid-step.
            if (map == null || state != State.Explore || Moving()) return;
            int cell = gy * map.width + gx;
            // Same cell on the same map returns early, so a hint fires once per arrival and not
            // every frame. Leaving the cell and coming back fires it again.
            if (cell == hintCell && map.id == hintMap) return;
            hintCell = cell;
            hintMap = map.id;
            // The Dragon Gem prompt needs the final plain, cell 23,26, the gem in the party, and
            // both Fl185(8) and Fl185(7) false. It is said even in Classic mode.
            if (map.id == FinalBattleMapId && gx == 23 && gy == 26 && PartyHolds("Dragon Gem") && !Fl185(8) && !Fl185(7))
                Say("Namtar's army fills the plain from edge to edge: no blade will cut a way through that. In your pack the Dragon Gem has grown hot, and it beats like a heart. The Brood Queen swore to answer it in dire need. Use it here.");
            // In Assisted mode only the first CellHints entry matching map and cell, whose
            // condition is null or returns true, is said.
            if (Assisted)
                foreach (var h in CellHints)
                    if (h.map == map.id && h.x == gx && h.y == gy && (h.when == null || h.when(this))) { Say(h.text); break; }
        }

        // Place banner title for a map id: towns, castles and sanctuaries from
        // DestNames, everything else from LandNames.
        static string PlaceTitle(int id)
        {
            // An empty DestNames entry is passed over. The first letter is capitalised, so "x
            // hall" becomes "X hall".
            if (DestNames.TryGetValue(id, out var dest) && dest.Length > 0)
                return char.ToUpper(dest[0]) + dest.Substring(1);
            // Returns null when neither table has the id; BannerFor then shows no banner.
            if (LandNames.TryGetValue(id, out var land)) return land;
            return null;
        }

        void BannerFor(int id)
        {
            // No banner during a self-test run, while tourHideHud is set, or on map 108.
            if (selfTestRun || tourHideHud || id == 108) return;
            string name = PlaceTitle(id);
            if (name == null) return;
            bannerText = name;
            // Starts half a second ahead; DrawBanner hides it while its age is negative, so it
            // appears after the fade-in.
            bannerStart = Time.unscaledTime + 0.5f;
        }

        void DoTransfer(Transfer t, int facing)
        {
            if (transferBusy) return;
            // Without a camera, in a self-test or with the HUD hidden, the move happens at once
            // with no fade. A null t also takes this path.
            if (selfTestRun || tourHideHud || cam == null || t == null)
            {
                DoTransferNow(t, facing);
                return;
            }
            StartCoroutine(TransferFade(t, facing));
        }
        System.Collections.IEnumerator TransferFade(Transfer t, int facing)
        {
            transferBusy = true;
            // A null prompt is treated as empty and the rest is lower-cased, so the word tests
            // below ignore case.
            string p = (t.prompt ?? "").ToLowerInvariant();
            if (p.Contains("stair")) Sfx.Play("step_stone", 0.7f, 0.8f);
            else if (t.kind == "door") Sfx.Play("step_wood", 0.7f, 0.85f);
            else Sfx.Play("whoosh", 0.45f, 0.6f);
            // Fades to black over about 0.3 s of unscaled time: each frame adds dt/0.3, so at 60
            // fps it takes about 18 frames.
            for (float a = 0f; a < 1f; a += Time.unscaledDeltaTime / 0.3f) { fadeOut = Mathf.Clamp01(a); yield return null; }
            fadeOut = 1f;
            DoTransferNow(t, facing);
            // The screen stays black for one more frame after the move before fadeOut is cleared.
            yield return null;
            fadeOut = 0f;
            // transferBusy is cleared before any film starts, so it does not block transfers made
            // during the film.
            transferBusy = false;
            // A crossing by boat, ship or ferry plays the voyage film, then the
            // place banner of where it lands.
            bool theFerry = ReferenceEquals(t, ferryTransfer);
            // The ferry film is labelled "the mainland shore"; other crossings use the title of
            // the map just reached. The second argument is true for the ferry or a boat/ferry
            // prompt, and false for ship or sail alone. The banner follows the film.
            if ((theFerry || p.Contains("boat") || p.Contains("ship") || p.Contains("ferry") || p.Contains("sail")) && FilmsAllowed() && state == State.Explore)
                StartCoroutine(FilmThen(FilmVoyage(theFerry ? "the mainland shore" : PlaceTitle(map.id),
                    theFerry || p.Contains("boat") || p.Contains("ferry")), () => BannerFor(map.id)));
        }
        void DrawBanner()
        {
            float t = Time.unscaledTime - bannerStart;
            // Hidden before start, after BannerLife, with empty text, while a beat or the
            // first-run dialog is open, or outside exploring.
            if (t < 0f || t > BannerLife || bannerText.Length == 0 || beatOpenFlag || state != State.Explore || firstRunOpen) return;
            // Alpha ramps in over 0.7 s and out over the last 0.9 s. At t = 0.35 the first factor
            // is 0.5; the two factors multiply.
            float a = Mathf.Clamp01(t / 0.7f) * Mathf.Clamp01((BannerLife - t) / 0.9f);
            var st = new GUIStyle(title) { fontSize = 44, alignment = TextAnchor.MiddleCenter };
            var sh = new GUIStyle(st);
            sh.normal.textColor = new Color(0f, 0f, 0f, 0.85f * a);
            st.normal.textColor = new Color(1f, 0.9f, 0.62f, a);
            var rect = new Rect(140, 430, 1000, 60);
            // The dark copy is drawn four times, offset 2 px left, right, up and down, to outline
            // the text.
            foreach (var o in new[] { new Vector2(-2, 0), new Vector2(2, 0), new Vector2(0, -2), new Vector2(0, 2) })
                GUI.Label(new Rect(rect.x + o.x, rect.y + o.y, rect.width, rect.height), bannerText, sh);
            GUI.Label(rect, bannerText, st);
            // The underline grows from 80 to 440 px over 1.1 s and stays centred on x = 640.
            float w = 80 + 360 * Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t / 1.1f));
            GUI.color = new Color(0.85f, 0.65f, 0.3f, a);
            GUI.DrawTexture(new Rect(640 - w * 0.5f, 492, w, 2), white);
            GUI.color = Color.white;
        }


        // ---- P41: the beats -------------------------------------------------------
        // Quest flag bits, high bit first, from R[153] on.
        static bool QuestBit(byte[] r, int bit) { return (r[153 + (bit >> 3)] & (0x80 >> (bit & 7))) != 0; }

        // The Dragon Brood Queen's fight has been settled (bit 1 of R[185]).
        internal bool QueenBeaten => vm != null && map != null && map.id == 102 && (vm.R[185] & 1) != 0;
        internal bool OnNamtarPlain { get { var m = map; return m != null && m.id == FinalBattleMapId; } }

        // Notes a won scripted fight: the queen's group, or Namtar's side on the plain.
        internal void NoteScriptFightWon(int group)
        {
            // Group 4 on map 102 marks the queen won; groups 6 to 9 on the final plain mark Namtar
            // slain. Nothing is paid here.
            if (map != null && map.id == 102 && group == 4) queenWon = true;
            if (map != null && map.id == FinalBattleMapId && group >= 6 && group <= 9) namtarSlain = true;
        }

        void QueenTick()
        {
            if (!queenWon) return;
            // The flag is consumed before the checks below, so a win that fails them is not
            // retried.
            queenWon = false;
            // QueenBeaten is true once the next line sets bit 1 of vm.R[185], so the hoard is paid
            // at most once.
            if (map == null || map.id != 102 || QueenBeaten) return;
            vm.R[185] |= 0x01;
            gold += QueenHoardGold;
            SyncToVm();
            Say("The Dragon Brood Queen yields. Her brood's hoard is yours: " + QueenHoardGold + " gold.");
            Float("+" + QueenHoardGold + " gold: the brood's hoard", new Vector2(640, 200), new Color(1f, 0.85f, 0.35f), still: true);
            Sfx.Play("found");
        }

        // Nergal's boon: while quest bit 11 is set and bit 106 is not, a party
        // without a Silver Key is given one.
        void BoonTick()
        {
            // Runs at most every 0.7 s, only while exploring with scripts on and none running.
            if (Time.unscaledTime < boonNext || vm == null || !ScriptsOn || ScriptRunning || state != State.Explore) return;
            // QueenTick and IrkallaTick share this throttle and its conditions; the boon's own
            // checks come after them.
            QueenTick();
            IrkallaTick();
            boonNext = Time.unscaledTime + 0.7f;
            // The boon applies only while quest bit 11 is set and bit 106 is clear.
            if (!QuestBit(vm.R, 11) || QuestBit(vm.R, 106)) return;
            // Any member holding an item whose name starts "Silver K" stops the gift. If the party
            // loses its key, another is given on a later pass.
            foreach (var ph in party) if (ph.items.Exists(it => it.name != null && it.name.StartsWith("Silver K"))) return;
            string key = null;
            // Takes the first template name with that prefix in the dictionary's enumeration
            // order.
            foreach (var k in itemTemplates.Keys) if (k.StartsWith("Silver K")) { key = k; break; }
            if (key == null) return; // no Silver Key among the item templates
            GiveItem(new Item { name = key });
            Say("Nergal's boon: a Silver Key. Do with it what you will.");
        }

        // The lava cracks: glowing orange lines over near-black rock where the
        // noise crosses its middle.
        static Texture2D ArenaCracksTex(int seed)
        {
            // 256x256 with mipmaps and repeat wrap, so it tiles over the large discs.
            var tex = new Texture2D(256, 256, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Bilinear };
            var px = new Color[256 * 256];
            for (int y = 0; y < 256; y++)
                for (int x = 0; x < 256; x++)
                {
                    float u = x / 256f, v = y / 256f;
                    // Two noise layers, coarse at 6x and fine at 15x. The seed shifts x in the
                    // first and y in the second.
                    float n1 = Mathf.PerlinNoise(u * 6f + seed, v * 6f);
                    float n2 = Mathf.PerlinNoise(u * 15f + 9f, v * 15f + seed);
                    // Distance from the noise midpoint, scaled to 0..1. Cracks form where the
                    // noise crosses 0.5.
                    float d1 = Mathf.Abs(n1 - 0.5f) * 2f, d2 = Mathf.Abs(n2 - 0.5f) * 2f;
                    // Full crack at distance 0, gone by 0.05 (coarse) or 0.035 (fine, weighted
                    // 0.6). At d1 = 0.025, InverseLerp gives 0.5, SmoothStep 0.5, so crack is 0.5.
                    float crack = Mathf.Clamp01(1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0f, 0.05f, d1))) + 0.6f * Mathf.Clamp01(1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0f, 0.035f, d2)));
                    crack = Mathf.Clamp01(crack);
                    // Dark rock base between 0.025 and 0.065.
                    float rock = 0.025f + Mathf.PerlinNoise(u * 40f, v * 40f) * 0.04f;
                    // Squaring crack keeps most of a line deep orange and turns only the cores
                    // yellow.
                    var glow = Color.Lerp(new Color(1f, 0.28f, 0.05f), new Color(1f, 0.8f, 0.35f), crack * crack);
                    px[y * 256 + x] = new Color(rock + glow.r * crack, rock * 0.9f + glow.g * crack, rock * 1.1f + glow.b * crack, 1f);
                }
            tex.SetPixels(px);
            tex.Apply();
            return tex;
        }

        // A flat disc at height y, its uvs repeating every `tile` units.
        static Mesh ArenaDisc(float r, float y, int seg, float tile)
        {
            // Centre vertex is index 0 with uv zero; rim vertices follow from index 1.
            var verts = new List<Vector3> { new Vector3(0, y, 0) };
            var uvs = new List<Vector2> { Vector2.zero };
            var tris = new List<int>();
            // seg+1 rim vertices, the last repeating the first angle, so the fan closes without
            // wrapping indices.
            for (int k = 0; k <= seg; k++)
            {
                float a = k / (float)seg * Mathf.PI * 2f;
                var p = new Vector3(Mathf.Sin(a) * r, y, Mathf.Cos(a) * r);
                verts.Add(p);
                // Planar uvs from x and z: with tile 40 the texture repeats every 40 units.
                uvs.Add(new Vector2(p.x / tile, p.z / tile));
            }
            for (int k = 0; k < seg; k++) tris.AddRange(new[] { 0, 2 + k, 1 + k });
            return PitMesh(verts, uvs, tris);
        }

        // The final arena: a lava sea round an obsidian dais, the throne wall
        // under Namtar's eye, pillars of fire, and the Dragon Queen overhead.
        void ArenaBuild()
        {
            // Empties the pit lists so they hold only this build's flames, rates, lights and folk.
            pitFlames.Clear(); pitFlameRate.Clear(); pitBraziers.Clear(); pitFolk.Clear(); pitFolkPos.Clear();
            pitAssetFx.Clear();
            pitRoot = new GameObject("Namtar's Throne of Ash");
            pitRoot.transform.position = pitOrigin;
            var R = pitRoot.transform;
            pitRockMat = new Material(Shader.Find("Standard")) { mainTexture = PitRockTex(3), color = new Color(0.4f, 0.34f, 0.34f) };
            pitStoneMat = new Material(Shader.Find("Standard")) { mainTexture = PitRockTex(21), color = new Color(0.22f, 0.19f, 0.2f) };
            if (pitStoneMat.HasProperty("_Glossiness")) pitStoneMat.SetFloat("_Glossiness", 0.45f);
            // The floor material is the stone material itself.
            pitFloorMat = pitStoneMat;
            var lava = ArenaCracksTex(4);
            arenaObsidian = new Material(Shader.Find("Standard")) { mainTexture = lava, color = new Color(0.95f, 0.9f, 0.9f) };
            if (arenaObsidian.HasProperty("_Glossiness")) arenaObsidian.SetFloat("_Glossiness", 0.82f);
            if (arenaObsidian.HasProperty("_Metallic")) arenaObsidian.SetFloat("_Metallic", 0.25f);
            // Emission uses the crack texture, so only the lines glow. ArenaTick rewrites
            // _EmissionColor each frame.
            arenaObsidian.EnableKeyword("_EMISSION");
            arenaObsidian.SetTexture("_EmissionMap", lava);
            arenaObsidian.SetColor("_EmissionColor", new Color(1.3f, 1.0f, 0.9f));

            // The valley floor: the lava sea, a glow over it, the dais floor,
            // its outer wall, and two rune rings.
            PitObj("Lava sea", R, ArenaDisc(520f, -3.4f, 56, 40f), PitSprite(PitLavaTex(5, false), new Color(1f, 0.8f, 0.6f, 1f), 2000));
            PitObj("Lava glow", R, ArenaDisc(520f, -3.3f, 56, 55f), PitSprite(PitLavaTex(17, true), new Color(1f, 0.9f, 0.7f, 0.8f), 2001));
            PitObj("Dais floor", R, ArenaDisc(38f, 0f, 72, 12f), arenaObsidian);
            PitObj("Dais wall", R, PitCone(37f, 38f, -4f, 0f, 72, false, false, 12f), pitStoneMat);
            // One material is shared by both rune rings.
            var runeM = PitSprite(Texture2D.whiteTexture, new Color(1f, 0.45f, 0.12f, 0.7f), 3000);
            PitObj("Rune ring", R, PitRing(33.2f, 34.2f, 0.04f, 96), runeM);
            PitObj("Rune ring 2", R, PitRing(30.6f, 30.9f, 0.04f, 96), runeM);
            // Three summoning circles, each spinning its own way.
            for (int ring = 0; ring < 3; ring++)
            {
                var spin = new GameObject("Summoning circle " + ring).transform;
                spin.SetParent(R, false);
                spin.localPosition = new Vector3(0, 0.05f, -3.1f);
                // Spin rates 9, -15.6 and 12.6 degrees per second: alternating direction, each 20%
                // faster than the last.
                spin.gameObject.AddComponent<PitSpin>().dps = (ring % 2 == 0 ? 9f : -13f) * (1f + ring * 0.2f);
                PitObj("ring", spin, PitRing(3f + ring * 0.9f, 3.12f + ring * 0.9f + (ring == 2 ? 0.2f : 0f), 0f, 72),
                    PitSprite(Texture2D.whiteTexture, new Color(1f, 0.3f + 0.2f * ring, 0.1f, 0.85f), 3001 + ring));
                // 8, 12 and 16 rune marks for rings 0, 1 and 2.
                int runes = 8 + ring * 4;
                for (int k = 0; k < runes; k++)
                {
                    float a = k / (float)runes * Mathf.PI * 2f, rr = 3.06f + ring * 0.9f;
                    var st = PitBox(spin, new Vector3(Mathf.Sin(a) * rr, 0.02f, Mathf.Cos(a) * rr),
                        new Vector3(0.18f, 0.01f, 0.5f), pitStoneMat);
                    // Each mark is turned to its own angle so it lies along the radius.
                    st.transform.localRotation = Quaternion.Euler(0, a * Mathf.Rad2Deg, 0);
                    // The stone material given at creation is replaced by a glowing sprite
                    // material.
                    st.GetComponent<Renderer>().sharedMaterial = PitSprite(Texture2D.whiteTexture, new Color(1f, 0.6f, 0.2f, 0.95f), 3005);
                }
            }

            // The dais: three steps up, the plinth and its two jambs, and the
            // throne wall behind.
            PitBox(R, new Vector3(0, 0.5f, 22), new Vector3(30, 1, 9), pitStoneMat);
            PitBox(R, new Vector3(0, 1.5f, 25.5f), new Vector3(22, 1, 7), pitStoneMat);
            PitBox(R, new Vector3(0, 2.5f, 28.5f), new Vector3(15, 1, 6), pitStoneMat);
            PitBox(R, new Vector3(0, 4.3f, 30.5f), new Vector3(6, 2.6f, 4.5f), pitStoneMat);
            PitBox(R, new Vector3(-3.9f, 5f, 30.5f), new Vector3(1.8f, 4, 4.5f), pitStoneMat);
            PitBox(R, new Vector3(3.9f, 5f, 30.5f), new Vector3(1.8f, 4, 4.5f), pitStoneMat);
            PitBox(R, new Vector3(0, 14, 33), new Vector3(8, 22, 2), pitStoneMat);
            // A fan of spikes crowning the throne wall.
            for (int n = -4; n <= 4; n++)
            {
                // Spike height falls from 24 at the centre to 15.2 at n = ±4. Each is lowered 0.7
                // and tilted 11 degrees outward per step.
                var spike = PitObj("Spike", R, PitCone(1.5f, 0.04f, 0f, 24f - Mathf.Abs(n) * 2.2f, 10, true, false, 2f), pitStoneMat);
                spike.transform.localPosition = new Vector3(n * 2.1f, 20f - Mathf.Abs(n) * 0.7f, 33.8f);
                spike.transform.localRotation = Quaternion.Euler(0, 0, -n * 11f);
            }

            // The eye of Namtar over the throne, its bright core, and a light before it.
            var eyeQuad = GameObject.CreatePrimitive(PrimitiveType.Quad);
            // The quads' colliders are removed; they are display only.
            Destroy(eyeQuad.GetComponent<Collider>());
            eyeQuad.name = "Eye of Namtar"; eyeQuad.transform.SetParent(R, false);
            eyeQuad.transform.localPosition = new Vector3(0, 17, 31.8f);
            eyeQuad.transform.localScale = new Vector3(10, 10, 1);
            eyeQuad.GetComponent<Renderer>().sharedMaterial = PitSprite(PitGlowTex(), new Color(1f, 0.28f, 0.1f, 1f), 3040);
            var core = GameObject.CreatePrimitive(PrimitiveType.Quad);
            Destroy(core.GetComponent<Collider>());
            core.name = "Eye core"; core.transform.SetParent(R, false);
            core.transform.localPosition = new Vector3(0, 17, 31.7f);
            core.transform.localScale = new Vector3(3.2f, 3.2f, 1);
            core.GetComponent<Renderer>().sharedMaterial = PitSprite(PitGlowTex(), new Color(1.0f, 0.9f, 0.6f, 1f), 3041);
            var eyeLight = new GameObject("Eye light").AddComponent<Light>();
            eyeLight.transform.SetParent(R, false);
            eyeLight.transform.localPosition = new Vector3(0, 15, 24);
            eyeLight.type = LightType.Point; eyeLight.range = 90; eyeLight.intensity = 3.2f;
            eyeLight.color = new Color(1.0f, 0.35f, 0.15f);

            // Braziers at the throne's feet, and round the pit the pillars, each
            // with its flame on top and a light under the flame.
            foreach (var bx in new[] { new Vector3(-9, 3, 26), new Vector3(9, 3, 26) })
                PitBrazier(R, bx, 3.2f);
            for (int k = 0; k < 12; k++)
            {
                float a = (k + 0.5f) / 12f * Mathf.PI * 2f;
                // Slot angles are 15, 45, …, 345 degrees. Those within 38 degrees of +z (15 and
                // 345) are skipped, so 10 pillars stand.
                if (Mathf.Abs(Mathf.DeltaAngle(a * Mathf.Rad2Deg, 0)) < 38f) continue; // none behind the dais
                var col = new Vector3(Mathf.Sin(a) * 34f, 0, Mathf.Cos(a) * 34f);
                PitObj("Pillar", R, PitCone(2.3f, 1.7f, -4f, 28f, 20, true, false, 4f), pitStoneMat).transform.localPosition = col;
                PitFlameFx(R, col + Vector3.up * 28.4f, 1.1f, 60f, 2.4f, 5f, false);
                var bl = new GameObject("Pillar light").AddComponent<Light>();
                bl.transform.SetParent(R, false);
                bl.transform.localPosition = col + Vector3.up * 30;
                bl.type = LightType.Point; bl.range = 45; bl.intensity = 1.9f;
                bl.color = new Color(1.0f, 0.5f, 0.2f);
                // Pillar lights join pitBraziers, so ArenaTick flickers them with the rest.
                pitBraziers.Add(bl);
            }

            // Rocks standing out of the lava beyond the dais, and fires on the lava.
            var rng3 = new System.Random(5);
            for (int k = 0; k < 40; k++)
            {
                // Rocks lie 58 to 178 units out, past the 38-unit dais and well inside the
                // 520-unit sea.
                float a = (float)rng3.NextDouble() * Mathf.PI * 2f, rr = 58f + (float)rng3.NextDouble() * 120f;
                PitRock("Rock_Big", new Vector3(Mathf.Sin(a) * rr, -3.4f, Mathf.Cos(a) * rr),
                    18f + (float)rng3.NextDouble() * 30f, (float)rng3.NextDouble() * 360f, R, 0.15f);
            }
            for (int k = 0; k < 12; k++)
            {
                float a = (float)rng3.NextDouble() * Mathf.PI * 2f, rr = 44f + (float)rng3.NextDouble() * 40f;
                var f = PitEmitter(R, new Vector3(Mathf.Sin(a) * rr, -3f, Mathf.Cos(a) * rr), 0.9f, 80f,
                    new Vector2(1.4f, 3.2f), new Vector2(1.6f, 3.0f), 15f, PitGrad(new Color(1, 0.9f, 0.5f), new Color(1, 0.45f, 0.1f), new Color(0.4f, 0.06f, 0.02f), 0.9f), 0.35f, false);
                // pitFlames and pitFlameRate are filled in step, one rate per emitter.
                pitFlames.Add(f); pitFlameRate.Add(80f);
            }
            // Embers rising over the whole pit, and ash falling from above.
            var blaze = PitEmitter(R, new Vector3(0, 0.2f, 0), 40f, 160f, new Vector2(0.08f, 0.22f), new Vector2(4f, 9f), 3.2f,
                PitGrad(new Color(1, 0.9f, 0.5f), new Color(1, 0.5f, 0.15f), new Color(0.5f, 0.1f, 0.04f), 1f), -0.01f, false);
            pitFlames.Add(blaze); pitFlameRate.Add(160f);
            var ash = PitEmitter(R, new Vector3(0, 40, 0), 45f, 40f, new Vector2(0.15f, 0.4f), new Vector2(8f, 14f), -1.2f,
                PitGrad(new Color(0.3f, 0.2f, 0.2f), new Color(0.2f, 0.15f, 0.15f), new Color(0.1f, 0.08f, 0.08f), 0.6f), 0f, true);
            pitFlames.Add(ash); pitFlameRate.Add(40f);

            // The base intensity 2.4 matches what ArenaTick scales each frame.
            pitGlow = new GameObject("Arena glow").AddComponent<Light>();
            pitGlow.transform.SetParent(R, false);
            pitGlow.transform.localPosition = new Vector3(0, 8, 4);
            pitGlow.type = LightType.Point; pitGlow.range = 80; pitGlow.intensity = 2.4f;
            pitGlow.color = new Color(1.0f, 0.38f, 0.14f);

            // Built last, since it parents to pitRoot.
            ArenaQueenCreate();
        }

        // The Dragon Queen's monster model, scaled to 11 units tall and centred
        // on its holder, which ArenaTick circles over the arena.
        void ArenaQueenCreate()
        {
            var entry = Foe3D.ModelFor(Bestiary.BroodQueen, out _);
            // Without a model there is no queen; ArenaTick checks arenaQueen for null.
            if (entry == null || entry.prefab == null) return;
            var holder = new GameObject("Dragon Queen");
            holder.transform.SetParent(pitRoot.transform, false);
            var model = Instantiate(entry.prefab, holder.transform);
            model.transform.localRotation = Quaternion.identity;
            FoeModels.FixShaders(model, entry);
            arenaQueenFm = FoeModel.Attach(model, entry, 0.3f);
            if (arenaQueenFm != null) arenaQueenFm.Pose();
            bool any = false;
            var bounds = default(Bounds);
            // Combines the world bounds of every renderer, taken before scaling.
            foreach (var rend in model.GetComponentsInChildren<Renderer>())
            {
                if (!any) { bounds = rend.bounds; any = true; }
                else bounds.Encapsulate(rend.bounds);
            }
            // Falls back to a height of 3 when there are no renderers or the bounds are flat.
            float height = any && bounds.size.y > 0.01f ? bounds.size.y : 3f;
            // A model 2.2 tall gets scale 5 and stands 11 tall. Shifting it down half its scaled
            // height centres it on the holder.
            float scale = 11f / height;
            model.transform.localScale = Vector3.one * scale;
            model.transform.localPosition = new Vector3(0, -height * scale * 0.5f, 0);
            arenaQueen = holder;
            arenaQueenT = 0.6f;
        }

        // Per frame in the arena: flickering lights, the breathing lava cracks
        // (dimmed by cineDim during arena cinematics), and the circling queen.
        void ArenaTick()
        {
            float t = Time.unscaledTime, dt = Time.unscaledDeltaTime;
            // The storm level drops to 0 while cineHush is set.
            pitStorm = true; pitStorm01 = cineHush ? 0f : 0.9f;
            pitYaw = cam != null ? cam.transform.eulerAngles.y : 0f;
            // Outside an arena cinematic the dim factor is 1.
            float pd = arenaCine ? cineDim : 1f;
            // Flickers between 0.85 and 1.15 of 2.4, times the dim factor.
            if (pitGlow != null) pitGlow.intensity = 2.4f * pd * (0.85f + Mathf.PerlinNoise(t * 3f, 1.7f) * 0.3f);
            for (int k = 0; k < pitBraziers.Count; k++)
                if (pitBraziers[k] != null)
                    pitBraziers[k].intensity = 1.9f * pd * (0.7f + Mathf.PerlinNoise(t * 4f + k * 3f, 0.4f) * 0.6f);
            // The emissive cracks pulse slowly.
            if (arenaObsidian != null)
                arenaObsidian.SetColor("_EmissionColor", new Color(1.3f, 1.0f, 0.9f) * (0.15f + 0.85f * pd)
                    * (0.9f + 0.3f * Mathf.Sin(t * 1.6f) + 0.1f * Mathf.Sin(t * 5.3f)));
            // The Dragon Queen circles high over the dais, banked into the turn.
            if (arenaQueen != null)
            {
                arenaQueenT += dt * 0.16f;
                // Radius 60 round the arena centre; height bobs 36 ± 4.
                var ap = new Vector3(Mathf.Cos(arenaQueenT) * 60f, 36f + Mathf.Sin(arenaQueenT * 2.3f) * 4f,
                                     Mathf.Sin(arenaQueenT) * 60f);
                // The tangent of the circle, so the queen faces along her path; the -14 degree
                // roll banks her into the turn.
                var at = new Vector3(-Mathf.Sin(arenaQueenT), 0f, Mathf.Cos(arenaQueenT));
                arenaQueen.transform.localPosition = ap;
                arenaQueen.transform.localRotation = Quaternion.LookRotation(at, Vector3.up) * Quaternion.Euler(0f, 0f, -14f);
            }
        }

        // Enters the arena: hands out Fire Bombs if the party has none, keeps a
        // respawn point one step back, hides the dungeon and builds the pit.
        void EnterArena()
        {
            // Entering twice is ignored.
            if (arenaOn) return;
            // Three Fire Bombs are given only when no member holds any bomb.
            if (!Array.Exists(party, ph => ph.items.Exists(IsBomb)))
            for (int k = 0; k < 3; k++) GiveItem(new Item { name = "Fire Bomb" });
            respawnMapId = map.id;
            // The respawn cell is one step behind the facing. It falls back to the current cell if
            // that step is off the map or Blocked.
            respawnX = gx - Dx[dir]; respawnY = gy - Dy[dir]; respawnDir = dir;
            if (respawnX < 0 || respawnY < 0 || respawnX >= map.width || respawnY >= map.height
                || Blocked(respawnX, respawnY, dir)) { respawnX = gx; respawnY = gy; }
            arenaOn = true;
            // Keeps the view and facing before they are overwritten below.
            arenaSavedTarget = targetPos; arenaSavedYaw = targetYaw; arenaSavedDir = dir;
            if (dungeon != null) dungeon.SetActive(false);
            if (torch != null) torch.enabled = false;
            ArenaBuild();
            // Far clip raised to 700 so the 520-unit lava sea stays in view.
            cam.farClipPlane = 700f;
            PitSky(true);
            PitAudioStart();
            pitStorm = true; pitStorm01 = 0.9f;
            // The player stands 6 units before the centre at eye height 1.3, facing +z toward the
            // throne.
            targetPos = pitOrigin + new Vector3(0, 1.3f, -6f); targetYaw = yaw = 0f; dir = 0;
            cam.transform.position = targetPos;
            cam.transform.rotation = Quaternion.identity;
            fade = 1f;
        }
    }
}
