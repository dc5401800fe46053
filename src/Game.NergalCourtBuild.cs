/*
 * Builds, lights and tears down the court chamber used at map 84, cell (5,9), and also holds the
 * quit-confirm panel and the saved hero names. NergalBuild clears the shared pit, hall and court
 * lists, lays out the room under one root at pitOrigin, batches its plain primitives, raises the
 * pixel light count and hides every renderer outside the court. NergalRestore must follow it to
 * give back the old light count and re-enable those renderers. NergalDue, NergalFeedDue and
 * NergalKeepCourt gate the scene on the map id, the cell and VM flags (10,153) and (11,153), while
 * NergalSettleCourt and NergalResume place the camera. LoadNames must run before CloseOptions,
 * which reads defaultNames.
 */
using UnityEngine;
using DragonWars.Vm;

namespace DragonWars
{
    public partial class Game : MonoBehaviour
    {
        /// <summary>
        /// Names the party had before stored overrides were applied, filled by LoadNames;
        /// CloseOptions falls back to them when a name is left blank.
        /// </summary>
        string[] defaultNames;
        bool nergalBitten;
        bool nergalBusy;
        /// <summary>
        /// Point light made at zero intensity by NergalBuild and reset to null at the start of each
        /// build.
        /// </summary>
        Light nergalFlash;
        GameObject nergalVol;

        /// <summary>
        /// Immediate-mode panel drawn on every GUI pass while it is open; "Yes" calls QuitGame and
        /// "No" only clears confirmQuit.
        /// </summary>
        void DrawQuitConfirm()
        {
            var panel = new Rect(400f, 220f, 480f, 240f);
            Box(panel);
            Box(panel);
            GUI.Label(new Rect(panel.x, panel.y + 18f, panel.width, 50f), "Quit game?", new GUIStyle(title) { fontSize = 36 });
            var style = new GUIStyle(body) { alignment = TextAnchor.UpperCenter, fontSize = 18 };
            GUI.Label(new Rect(panel.x + 30f, panel.y + 80f, panel.width - 60f, 70f), "Are you sure you want to quit?\nAnything since you started will be lost.", style);
            if (GUI.Button(new Rect(panel.x + 40f, panel.y + 160f, 190f, 52f), "Yes, Quit", button)) QuitGame();
            if (GUI.Button(new Rect(panel.x + 250f, panel.y + 160f, 190f, 52f), "No, Go Back", button)) confirmQuit = false;
        }

        /// <summary>
        /// Records each hero's current name as its default, then applies a stored "heroName"+index
        /// value only if it is non-blank, trimmed: a stored "  Ada " gives "Ada", while a stored "
        /// " keeps the default.
        /// </summary>
        void LoadNames()
        {
            defaultNames = new string[party.Length];
            for (int i = 0; i < party.Length; i++)
            {
                defaultNames[i] = party[i].name;
                string styled = PlayerPrefs.GetString("heroName" + i, "");
                if (styled.Trim().Length > 0) party[i].name = styled.Trim();
            }
        }

        /// <summary>
        /// Dropping keyboard focus first lets the text fields let go of the names before they are
        /// read back and saved.
        /// </summary>
        void CloseOptions()
        {
            optionsOpen = false;
            GUI.FocusControl(null);
            for (int i = 0; i < party.Length; i++)
            {
                // Each name is trimmed, and a blank one falls back to its default if that index
                // was recorded; every name is then written to PlayerPrefs, and Save flushes them
                // at once.
                string name = (party[i].name ?? "").Trim();
                if (name.Length == 0 && i < defaultNames.Length)
                    name = defaultNames[i];
                party[i].name = name;
                PlayerPrefs.SetString("heroName" + i, name);
            }
            PlayerPrefs.Save();
        }

        /// <summary>
        /// nergalPixelLights is -1 when nothing is saved, so a second call leaves the quality
        /// setting alone; renderers destroyed since hiding compare equal to null and are skipped.
        /// </summary>
        public void NergalRestore()
        {
            if (nergalPixelLights >= 0) { QualitySettings.pixelLightCount = nergalPixelLights; nergalPixelLights = -1; }
            foreach (var r in nergalHidden) if (r != null) r.enabled = true;
            nergalHidden.Clear();
        }

        /// <summary>
        /// True while the court hall (hallKind 4) is shown at map 84, cell (5,9), until flag
        /// (11,153) is set.
        /// </summary>
        bool NergalKeepCourt()
        {
            return hallOn && hallKind == 4 && map != null && map.id == 84 && gx == 5 && gy == 9 && !vm.GetFlag(11, 153);
        }

        // Put the eye on the aisle in front of the throne, facing it.
        void NergalSettleCourt()
        {
            // Ends any running hold before clearing the flags, then snaps the camera straight to
            // the aisle, 2.3 up and 9 forward of pitOrigin. Zero yaw and an identity rotation face
            // it along +z toward the throne near z 26, so it does not ease in from where it was.
            HallHoldEnd();
            hallCine = hallHold = false;
            nergalBusy = false;
            targetPos = pitOrigin + new Vector3(0f, 2.3f, 9f);
            targetYaw = yaw = 0f;
            dir = 0;
            cam.transform.position = targetPos;
            cam.transform.rotation = Quaternion.identity;
            cineFov = 58f;
        }

        void NergalResume()
        {
            // Clears the event flags and aims the hold camera from (0,2.7,11) at (0,4.4,25.5)
            // above the throne seat; the hallHold check keeps a second HallHoldLoop coroutine from
            // starting.
            nergalBitten = nergalBusy = nergalSkip = false;
            hallCine = false;
            hallHoldPos = new Vector3(0f, 2.7f, 11f);
            hallHoldLook = new Vector3(0f, 4.4f, 25.5f);
            if (!hallHold) { hallHold = true; StartCoroutine(HallHoldLoop()); }
        }
        bool NergalDue(int x, int y)
        {
            // Due on map 84 at (5,9) outside an arena for as long as either flag (10,153) or
            // (11,153) is still unset.
            return map != null && map.id == 84 && x == 5 && y == 9 && !arenaOn && (!vm.GetFlag(10, 153) || !vm.GetFlag(11, 153));
        }

        bool NergalFeedDue(int heroIndex, int slot)
        {
            // The arena check passes only when no arena is on or the arena is the court hall
            // itself; the index checks come before the item list is read, so a bad hero or slot
            // returns false.
            if (map == null || map.id != 84 || gx != 5 || gy != 9 || (arenaOn && !(hallOn && hallKind == 4))) return false;
            if (heroIndex < 0 || heroIndex >= party.Length || slot < 0 || slot >= party[heroIndex].items.Count) return false;
            string name = party[heroIndex].items[slot].name;
            // An item counts only between the two stages, with flag (10,153) set and (11,153) not
            // yet set, and its name must begin with "Mushroom".
            return name != null && name.StartsWith("Mushroom") && vm.GetFlag(10, 153) && !vm.GetFlag(11, 153);
        }

        static Material NergalMat(Color c, float gloss = 0.15f)
        {
            // Each call makes a new Standard material; gloss goes into _Glossiness.
            var m = new Material(Shader.Find("Standard")) { color = c };
            m.SetFloat("_Glossiness", gloss);
            return m;
        }

        // Ghost-green candle flame on a brazier.
        void NergalFlame(Transform parent, Vector3 pos, float s)
        {
            // The shape module is a proxy struct, so setting fields on this copy still changes the
            // emitter. Turning it -90° on x points the narrow cone upward, and s scales the
            // radius: with s 2.6, as the braziers use, the radius is 0.156.
            var cone = PitEmitter(parent, pos, 0.06f * s, 34f, new Vector2(0.26f, 0.5f) * s, new Vector2(0.4f, 0.75f), 1.1f * s,
                PitGrad(new Color(0.85f, 1f, 0.8f), new Color(0.3f, 1f, 0.45f), new Color(0.04f, 0.3f, 0.15f), 0.9f), -0.02f, false).shape;
            cone.shapeType = ParticleSystemShapeType.Cone;
            cone.angle = 5f;
            cone.radius = 0.06f * s;
            cone.rotation = new Vector3(-90f, 0f, 0f);
        }

        void NergalBrazier(Transform root, Vector3 p, float height, Material bone)
        {
            // The pedestal box is centred at half height so its base rests on p; the cup sits 0.1
            // above its top, the flame 0.25 and the light 1.4.
            PitBox(root, p + Vector3.up * (height * 0.5f), new Vector3(0.7f, height, 0.7f), bone);
            var cup = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            Destroy(cup.GetComponent<Collider>());
            cup.transform.SetParent(root, false);
            cup.transform.localPosition = p + Vector3.up * (height + 0.1f);
            cup.transform.localScale = new Vector3(1.2f, 0.5f, 1.2f);
            cup.GetComponent<Renderer>().sharedMaterial = bone;
            NergalFlame(root, p + Vector3.up * (height + 0.25f), 2.6f);
            var l = new GameObject("Brazier light").AddComponent<Light>();
            l.transform.SetParent(root, false);
            l.transform.localPosition = p + Vector3.up * (height + 1.4f);
            l.type = LightType.Point;
            l.range = 15f;
            l.intensity = 1.6f;
            l.color = new Color(0.45f, 1f, 0.55f);
            // Vertex lighting keeps these many brazier lights out of the per-pixel light budget.
            l.renderMode = LightRenderMode.ForceVertex;
            pitBraziers.Add(l);
        }

        // A member of the court, bobbing idly for as long as the court stays.
        NergalFolk NergalPerson(Transform root, string name, string key, Vector3 pos, float yaw, float height, float amp, bool court)
        {
            // When HallActor returns null the person is left out and null comes back; otherwise
            // renderers ending in lod1 to lod3 are turned off so only the others draw.
            var go = HallActor(root, name, key, pos, yaw, height);
            if (go == null) return null;
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                string rn = r.name.ToLowerInvariant();
                if (rn.EndsWith("lod1") || rn.EndsWith("lod2") || rn.EndsWith("lod3")) r.enabled = false;
            }
            FoeModel model; hallModels.TryGetValue(name, out model);
            // Keys starting "NPC_" never get a FoeModel, even when one is stored under the name.
            if (key.StartsWith("NPC_")) model = null;
            // A random phase (0 to about 2π) and a speed of 3.5 to 6.5 keep people out of step;
            // the first cheer falls within 3 unscaled seconds, and basePos keeps the start
            // position the bobbing moves around.
            var n = new NergalFolk { t = go.transform, fm = model, phase = Random.value * 6.28f, speed = 3.5f + Random.value * 3f, amp = amp, nextCheer = Time.unscaledTime + Random.value * 3f, basePos = go.transform.localPosition, court = court };
            nergalFolk.Add(n);
            return n;
        }

        // A kit skull (plain or gold) scaled to the given width and centred on pos.
        // Null when the kit or the piece is unavailable; the caller keeps its plain ovoid.
        GameObject NergalSkull(Transform root, Vector3 pos, float width, Quaternion rot, int hash, bool gold)
        {
            var kit = CaveKit.Get();
            if (kit == null) return null;
            var piece = kit.Pick(gold ? "skullgold" : "skull", hash);
            if (piece == null || piece.prefab == null) return null;
            var go = Instantiate(piece.prefab, root);
            foreach (var c in go.GetComponentsInChildren<Collider>()) Destroy(c);
            // The scale fits the larger horizontal extent to width, with 0.01 as a floor against
            // dividing by zero: sizes 0.4 by 0.3 at width 0.62 give s = 1.55.
            float s = width / Mathf.Max(0.01f, Mathf.Max(piece.size.x, piece.size.z));
            go.transform.localScale = Vector3.one * s;
            go.transform.localRotation = rot;
            // Subtracting the rotated, scaled centre cancels the prefab's pivot offset, so the
            // piece's centre lands on pos.
            go.transform.localPosition = pos - rot * (piece.center * s);
            nergalStatic.Add(go);
            return go;
        }

        void NergalBuild()
        {
            // Every shared list is cleared first so a rebuild keeps nothing from an earlier court.
            pitFlames.Clear(); pitFlameRate.Clear(); pitBraziers.Clear(); pitFolk.Clear(); pitFolkPos.Clear(); pitAssetFx.Clear();
            hallCast.Clear(); hallModels.Clear(); nergalFolk.Clear();
            nergalStatic.Clear(); nergalBats.Clear();
            nergalCheer = 0f; nergalCheerOn = false;
            nergalBusy = nergalBitten = nergalFightOn = nergalSawCombat = nergalSkip = false;
            nergalVol = null; nergalFlash = null;
            // Every piece below is placed in local coordinates under this root.
            hallRoot = new GameObject("Nergal's court");
            hallRoot.transform.position = pitOrigin;
            Transform root = hallRoot.transform;

            var cream = new Color(0.78f, 0.76f, 0.62f);
            var brick = HallMat(ProceduralArt.Bricks(new Color(0.42f, 0.44f, 0.36f), 9), Color.white, 22f, 4.5f, 0.05f);
            var flute = NergalMat(cream, 0.22f);
            var stoneMat = NergalMat(new Color(0.5f, 0.48f, 0.4f), 0.15f);
            var floorMat = HallMat(HallFloorTex(), new Color(0.62f, 0.72f, 0.6f), 8f, 15f, 0.22f);
            var ceilMat = NergalMat(new Color(0.05f, 0.06f, 0.05f), 0.1f);
            var boneDark = NergalMat(new Color(0.34f, 0.28f, 0.18f), 0.2f);
            var moss = NergalMat(new Color(0.18f, 0.28f, 0.16f), 0.05f);
            var bone = NergalMat(new Color(0.85f, 0.82f, 0.7f), 0.3f);
            var eyeFire = NergalMat(new Color(0.02f, 0.05f, 0.03f), 0f);
            eyeFire.EnableKeyword("_EMISSION");
            eyeFire.SetColor("_EmissionColor", new Color(0.1f, 0.5f, 0.2f));
            pitStoneMat = stoneMat;

            // The chamber: floor, ceiling, brick walls and a doorway at the near end.
            PitBox(root, new Vector3(0f, -0.15f, 7.5f), new Vector3(24.5f, 0.3f, 46f), floorMat);
            // The floor spans z -15.5 to 30.5 between walls at x ±12.25. The near wall is two
            // 9-wide pieces at x ±7.5, which leaves a 6-wide doorway between x -3 and 3, topped by
            // the lintel from y 5.4 to 9.
            PitBox(root, new Vector3(0f, 9.15f, 7.5f), new Vector3(24.5f, 0.3f, 46f), ceilMat);
            PitBox(root, new Vector3(-12.25f, 4.5f, 7.5f), new Vector3(0.5f, 9f, 46f), brick);
            PitBox(root, new Vector3(12.25f, 4.5f, 7.5f), new Vector3(0.5f, 9f, 46f), brick);
            PitBox(root, new Vector3(0f, 4.5f, 30.25f), new Vector3(24.5f, 9f, 0.5f), brick);
            PitBox(root, new Vector3(-7.5f, 4.5f, -15.25f), new Vector3(9f, 9f, 0.5f), brick);
            PitBox(root, new Vector3(7.5f, 4.5f, -15.25f), new Vector3(9f, 9f, 0.5f), brick);
            PitBox(root, new Vector3(0f, 7.2f, -15.25f), new Vector3(6f, 3.6f, 0.5f), brick);   // doorway lintel

            // The same bone-green carpet strip as the hall.
            HallQuad(root, new Vector3(0f, 0.015f, 2.5f), new Vector3(90f, 0f, 0f), new Vector2(3.6f, 36f),
                HallMat(HallCarpetTex(), new Color(0.55f, 0.75f, 0.45f), 1f, 14f, 0.1f));

            // The ribs: each side's arch pieces ride an ellipse over the hall,
            // tipped along its tangent.
            for (int z = -10; z <= 28; z += 6)
                foreach (float side in new[] { -1f, 1f })
                    for (int i = 0; i < 9; i++)
                    {
                        // Nine pieces sit at the midpoints of a quarter turn (theta 5° to 85°).
                        // They run from the wall (x about ±11.6, y about 2.4) up to near the
                        // centre top (y about 8.9).
                        float theta = (i + 0.5f) / 9f * Mathf.PI * 0.5f;
                        float cx = side * 11.6f * Mathf.Cos(theta);
                        float cy = 2.4f + 6.5f * Mathf.Sin(theta);
                        float cz = z;
                        // The angle tilts each box's up-axis along the ellipse's tangent
                        // (-side·11.6·sinθ, 6.5·cosθ), so the pieces chain into a smooth arch; z
                        // from -10 to 28 in steps of 6 gives seven ribs.
                        float rot = Mathf.Atan2(side * 11.6f * Mathf.Sin(theta), 6.5f * Mathf.Cos(theta)) * Mathf.Rad2Deg;
                        PitBox(root, new Vector3(cx, cy, (float)cz), new Vector3(0.34f, 1.9f, 0.34f), flute)
                            .transform.localRotation = Quaternion.Euler(0f, 0f, rot);
                    }

            // Skulls along both walls, now and then a gold one; a plain ovoid with
            // glowing eyes where the kit has none.
            for (int z = -13; z <= 28; z += 3)
                foreach (float side in new[] { -1f, 1f })
                    for (int i = 0; i < 3; i++)
                    {
                        // Three rows at heights 1.4, 3.1 and 4.8, with the middle row shifted 1.2
                        // along z; x ±11.82 keeps them just inside the walls' inner faces at ±12.
                        Vector3 sp = new Vector3(side * 11.82f, 1.4f + i * 1.7f, (float)z + (i % 2) * 1.2f);
                        // They face inward (±90°) plus a twist from (z*7+i*13)%30-15. C# % keeps
                        // the sign, so negative z brings the twist down to -44°. A skull is gold
                        // when (z+i)%11 is 0, as at z 11, i 0; the hash differs per slot and side.
                        if (NergalSkull(root, sp, 0.62f, Quaternion.Euler(0f, side > 0 ? -90f : 90f, 0f) * Quaternion.Euler(0f, (z * 7 + i * 13) % 30 - 15f, 0f), z * 5 + i * 3 + (side > 0 ? 1 : 0), (z + i) % 11 == 0) == null)
                        {
                            var sk = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                            Destroy(sk.GetComponent<Collider>());
                            sk.transform.SetParent(root, false);
                            sk.transform.localPosition = sp;
                            sk.transform.localScale = new Vector3(0.5f, 0.56f, 0.5f);
                            sk.GetComponent<Renderer>().sharedMaterial = bone;
                            foreach (float ox in new[] { -0.11f, 0.11f })
                            {
                                var eye = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                                Destroy(eye.GetComponent<Collider>());
                                eye.transform.SetParent(root, false);
                                // The eyes are offset by -side toward the aisle, so they sit on
                                // the face that looks into the hall.
                                eye.transform.localPosition = sp + new Vector3(-side * 0.2f, 0.06f, ox);
                                eye.transform.localScale = Vector3.one * 0.12f;
                                eye.GetComponent<Renderer>().sharedMaterial = eyeFire;
                            }
                        }
                    }
            // Columns along both sides of the aisle.
            foreach (float side in new[] { -1f, 1f })
                foreach (float z in new[] { -6f, 4f, 14f, 24f })
                {
                    Vector3 cp = new Vector3(side * 7.5f, 0f, z);
                    // Each column gets a plinth at 0.2 and a capital at 8.4.
                    PitObj("Column", root, PitCone(0.6f, 0.5f, 0.4f, 8.2f, 14, true, false, 3f), stoneMat).transform.localPosition = cp;
                    PitBox(root, cp + Vector3.up * 0.2f, new Vector3(1.6f, 0.4f, 1.6f), flute);
                    PitBox(root, cp + Vector3.up * 8.4f, new Vector3(1.5f, 0.5f, 1.5f), flute);
                }

            // The hangings: a big banner over the throne, flanked by two.
            var hanging = new Material(Shader.Find("Standard")) { mainTexture = HallBannerTex(new Color(0.12f, 0.24f, 0.12f), new Color(0.7f, 0.72f, 0.55f)) };
            hanging.SetFloat("_Glossiness", 0.05f);
            hanging.SetFloat("_Mode", 1f);
            hanging.SetOverrideTag("RenderType", "TransparentCutout");
            hanging.EnableKeyword("_ALPHATEST_ON");
            hanging.SetFloat("_Cutoff", 0.4f);
            hanging.renderQueue = 2450;
            // z 29.95 puts the banners just in front of the back wall's inner face at 30.
            HallQuad(root, new Vector3(0f, 5.6f, 29.95f), Vector3.zero, new Vector2(5.2f, 8.2f), hanging);
            HallQuad(root, new Vector3(-8.6f, 4.6f, 29.95f), Vector3.zero, new Vector2(2.4f, 5.6f), hanging);
            HallQuad(root, new Vector3(8.6f, 4.6f, 29.95f), Vector3.zero, new Vector2(2.4f, 5.6f), hanging);

            // The dais: two steps up and the skull-heaped throne.
            PitBox(root, new Vector3(0f, 0.15f, 21.2f), new Vector3(15f, 0.3f, 2f), stoneMat);
            PitBox(root, new Vector3(0f, 0.3f, 23.2f), new Vector3(14f, 0.6f, 2f), stoneMat);
            PitBox(root, new Vector3(0f, 0.45f, 26.6f), new Vector3(13f, 0.9f, 7f), stoneMat);
            // The fixed seed rebuilds the same heap each time. The bench scatter later draws from
            // this same generator, so changing how many draws the skull loop makes moves the bench
            // bones.
            var rng = new System.Random(84);
            for (int i = 0; i < 170; i++)
            {
                float a = (float)rng.NextDouble() * Mathf.PI * 2f;
                float rr = 1.6f + (float)rng.NextDouble() * 4.2f;
                // Skulls ring an ellipse around (0, 28.2), 1.3·rr wide and 0.45·rr deep. The
                // height span shrinks outward, 3.2-0.55·rr with a floor of 0.1: at rr 1.6 up to
                // 2.32 above the platform, at rr 5.8 only 0.1.
                Vector3 sp = new Vector3(Mathf.Cos(a) * rr * 1.3f, 0.9f + (float)rng.NextDouble() * Mathf.Max(0.1f, 3.2f - rr * 0.55f), 27.4f + Mathf.Sin(a) * rr * 0.45f + 0.8f);
                // This keeps the front of the seat clear. A skipped skull has already drawn its
                // three values, so the ones after it keep their places.
                if (sp.z < 25.2f && Mathf.Abs(sp.x) < 2.6f) continue;
                // The inner ring (rr under 2.6) is 25% larger, and every skull with i%13 of 5 asks
                // for gold.
                float sz = (0.5f + (float)rng.NextDouble() * 0.45f) * (rr < 2.6f ? 1.25f : 1f);
                if (NergalSkull(root, sp, sz, Quaternion.Euler((float)rng.NextDouble() * 360f, (float)rng.NextDouble() * 360f, (float)rng.NextDouble() * 360f), i * 7 + 3, i % 13 == 5) == null)
                {
                    // This fallback draws five more random values, so the bench bones land
                    // elsewhere when the kit is missing.
                    var sk = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                    Destroy(sk.GetComponent<Collider>());
                    sk.transform.SetParent(root, false);
                    sk.transform.localPosition = sp;
                    sk.transform.localScale = new Vector3(0.52f, 0.58f, 0.52f) * (0.8f + (float)rng.NextDouble() * 0.5f);
                    sk.transform.localRotation = Quaternion.Euler((float)rng.NextDouble() * 360f, (float)rng.NextDouble() * 360f, 0f);
                    sk.GetComponent<Renderer>().sharedMaterial = bone;
                }
            }
            for (int k = -4; k <= 4; k++)
            {
                // Nine spikes fan out behind the throne, tallest at k 0 (9 tall, centred at 7.2)
                // and shorter by 0.7 per step out, each tilted -k·7° about z.
                PitBox(root, new Vector3(k * 1.25f, 5.2f + (4 - Mathf.Abs(k)) * 0.5f, 29.4f), new Vector3(0.38f, 6.2f + (4 - Mathf.Abs(k)) * 0.7f, 0.38f), flute)
                    .transform.localRotation = Quaternion.Euler(-8f, 0f, -k * 7f);
            }
            // The seat slab rests on the platform, whose top is at 0.9.
            PitBox(root, new Vector3(0f, 1.15f, 26f), new Vector3(5.6f, 0.5f, 3.6f), bone);

            // Benches along both walls, strewn with bones and moss.
            foreach (float side in new[] { -1f, 1f })
            {
                // The bench tops sit at 0.77 and run z 2.5 to 17.5, on legs at 3, 10 and 17; the
                // sixteen bits at y 0.86 step 0.92 from z 3. Every third is a flat cylinder, and
                // even ones are bone.
                PitBox(root, new Vector3(side * 10.6f, 0.7f, 10f), new Vector3(1.2f, 0.14f, 15f), boneDark);
                foreach (float z in new[] { 3f, 10f, 17f })
                    PitBox(root, new Vector3(side * 10.6f, 0.35f, z), new Vector3(1f, 0.7f, 0.3f), boneDark);
                for (int i = 0; i < 16; i++)
                {
                    var sk = GameObject.CreatePrimitive(i % 3 == 0 ? PrimitiveType.Cylinder : PrimitiveType.Sphere);
                    Destroy(sk.GetComponent<Collider>());
                    sk.transform.SetParent(root, false);
                    sk.transform.localPosition = new Vector3(side * 10.6f + ((float)rng.NextDouble() - 0.5f) * 0.7f, 0.86f, 3f + i * 0.92f);
                    sk.transform.localScale = i % 3 == 0 ? new Vector3(0.22f, 0.1f, 0.22f) : new Vector3(0.28f, 0.2f, 0.28f);
                    sk.GetComponent<Renderer>().sharedMaterial = i % 2 == 0 ? bone : moss;
                }
            }

            // Braziers: a rank down each side of the aisle plus one on each side of the dais.
            foreach (float side in new[] { -1f, 1f })
                foreach (float z in new[] { 0f, 9f, 18f })
                    NergalBrazier(root, new Vector3(side * 5.2f, 0f, z), 1.5f, stoneMat);
            // The two dais braziers stand at y 0.9, the platform's top.
            foreach (float side in new[] { -1f, 1f })
                NergalBrazier(root, new Vector3(side * 6.4f, 0.9f, 22.5f), 1.7f, stoneMat);

            // Light: bone-green fill, the throne lit, and the snap's flash (dark
            // until it fires).
            var fill = new GameObject("Hall fill").AddComponent<Light>();
            fill.transform.SetParent(root, false);
            fill.transform.localPosition = new Vector3(0f, 7.5f, 20f);
            fill.type = LightType.Point;
            fill.range = 28f;
            fill.intensity = 1.7f;
            fill.color = new Color(0.55f, 1f, 0.6f);
            // The throne light joins pitBraziers with the brazier lights, while the fill light
            // does not.
            var throne = new GameObject("Throne light").AddComponent<Light>();
            throne.transform.SetParent(root, false);
            throne.transform.localPosition = new Vector3(0f, 6.5f, 22f);
            throne.type = LightType.Point;
            throne.range = 14f;
            throne.intensity = 1.6f;
            throne.color = new Color(0.8f, 1f, 0.7f);
            pitBraziers.Add(throne);
            // y 0.04 lifts the glow above the carpet at 0.015 so the two quads do not fight for
            // depth.
            HallQuad(root, new Vector3(0f, 0.04f, 17.2f), new Vector3(90f, 0f, 0f), new Vector2(5.5f, 5.5f),
                PitSprite(PitGlowTex(), new Color(0.3f, 1f, 0.5f, 0.6f), 2600));
            nergalFlash = new GameObject("Snap flash").AddComponent<Light>();
            nergalFlash.transform.SetParent(root, false);
            nergalFlash.transform.localPosition = new Vector3(0f, 3.2f, 18.5f);
            nergalFlash.type = LightType.Point;
            nergalFlash.range = 16f;
            nergalFlash.intensity = 0f;
            nergalFlash.color = new Color(0.7f, 1f, 0.8f);

            // Exponential fog thins light by exp(-0.009·d): across the 46-unit hall about 66%
            // still gets through.
            RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Flat;
            RenderSettings.ambientLight = new Color(0.34f, 0.4f, 0.33f);
            RenderSettings.fog = true;
            RenderSettings.fogMode = FogMode.Exponential;
            RenderSettings.fogDensity = 0.009f;
            RenderSettings.fogColor = new Color(0.04f, 0.07f, 0.05f);
            cam.backgroundColor = new Color(0.02f, 0.04f, 0.03f);

            // The court's plain primitives go into one static-batched mesh.
            foreach (Transform tr in root)
            {
                // foreach over a Transform visits only direct children; only those still named as
                // Unity primitives ("Sphere", "Cube", "Cylinder") are added, next to the kit
                // skulls already listed, while lights and emitters are skipped.
                string n = tr.name;
                if (tr.GetComponent<MeshFilter>() == null || tr.GetComponent<Light>() != null || tr.GetComponent<ParticleSystem>() != null) continue;
                if (n == "Sphere" || n == "Cube" || n == "Cylinder") nergalStatic.Add(tr.gameObject);
            }
            // Combine is skipped unless there are at least two objects to merge.
            if (nergalStatic.Count > 1) StaticBatchingUtility.Combine(nergalStatic.ToArray(), root.gameObject);
            // More pixel lights while the court stands; NergalRestore gives the old count back.
            nergalPixelLights = QualitySettings.pixelLightCount;
            QualitySettings.pixelLightCount = 4;

            // People and the portrait are added after batching, so they stay out of the combined
            // mesh and can still move.
            NergalPeople(root);
            hallSpeakers.Clear();
            NergalPortrait();

            // Hide every renderer outside the court, bar the camera's own.
            nergalHidden.Clear();
            // Renderers already disabled or inactive are skipped, so NergalRestore re-enables only
            // the ones this loop switched off.
            foreach (var r in FindObjectsOfType<Renderer>())
            {
                if (r == null || !r.enabled || !r.gameObject.activeInHierarchy) continue;
                if (r.transform.IsChildOf(root)) continue;
                if (cam != null && r.transform.IsChildOf(cam.transform)) continue;
                r.enabled = false;
                nergalHidden.Add(r);
            }
        }

        // World bounds of a model as posed: baked skinned meshes first, else the
        // plain renderers' bounds. ok is false when nothing was found.
        static Bounds NergalTrueBounds(GameObject g, out bool ok)
        {
            // ok starts false; the first vertex seeds a zero-size box, so the world origin is
            // never swept in by the default Bounds.
            ok = false;
            var bounds = default(Bounds);
            foreach (var skin in g.GetComponentsInChildren<SkinnedMeshRenderer>())
            {
                var baked = new Mesh();
                // Baking with scale already applies the skin's scale to the vertices, so the
                // matrix below uses only position and rotation, to keep from scaling twice.
                skin.BakeMesh(baked, true);
                Matrix4x4 m = Matrix4x4.TRS(skin.transform.position, skin.transform.rotation, Vector3.one);
                foreach (var v in baked.vertices)
                {
                    Vector3 p = m.MultiplyPoint3x4(v);
                    if (!ok) { bounds = new Bounds(p, Vector3.zero); ok = true; }
                    else bounds.Encapsulate(p);
                }
                // Each baked mesh is temporary and destroyed once its vertices are read.
                Destroy(baked);
            }
            if (!ok)
            {
                // Renderer bounds are used only when no skinned vertices were found; if there are
                // none either, default bounds come back with ok false.
                foreach (var mf in g.GetComponentsInChildren<MeshFilter>())
                {
                    var r = mf.GetComponent<Renderer>();
                    if (r == null) continue;
                    if (!ok) { bounds = r.bounds; ok = true; }
                    else bounds.Encapsulate(r.bounds);
                }
            }
            return bounds;
        }
    }
}
