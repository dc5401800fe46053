/*
 * Draws the journal, pause menu and options panel with Unity's immediate-mode GUI, and also
 * handles Escape, use of self-applied magic items, manual paragraphs and game start-up. The
 * journal shows one page per frame, chosen by journalPage. The story page is laid out twice by
 * StoryBody: once to measure its height for the scroll view, then once to draw it. Read paragraph
 * numbers sit in parasRead, and every access to it is locked. HandleEscape closes one open layer
 * per press before it pauses, and SetPaused ties the pause flag to Time.timeScale. Start builds
 * the camera, light and textures, loads data and the first map, then may begin an autoplay run or
 * a tour found by reflection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Random = UnityEngine.Random;

namespace DragonWars {
  public partial class Game : MonoBehaviour {
    /// <summary>
    /// Set by the Quit button. While true, DrawPause shows only the quit confirmation, and the next
    /// Esc press clears it before anything else.
    /// </summary>
    bool confirmQuit;
    /// <summary>
    /// Page codes: 0 story, 1 magic roads, 2 manual paragraphs, 3 guide (Assisted only), 4
    /// chronicle.
    /// </summary>
    int journalPage;
    /// <summary>
    /// A deadline in real seconds rather than game time, so the note still expires while the pause
    /// has Time.timeScale at 0.
    /// </summary>
    float manualNoteUntil;
    bool optionsOpen;
    int optionsTab;
    /// <summary>
    /// 0 means no paragraph chosen yet; DrawManualPage then falls back to the last number in the
    /// list.
    /// </summary>
    int paraPicked;
    bool paused;
    GUIStyle small;
    /// <summary>
    /// Scroll offset of the story page, kept across frames so the view stays where the player left
    /// it.
    /// </summary>
    Vector2 storyScroll;
    /// <summary>
    /// Built lazily inside DrawPause, because GUI.skin can only be read during GUI calls.
    /// </summary>
    GUIStyle togStyle;

    /// <summary>
    /// Draws nothing unless the journal is open and the game is exploring; a journal left open in
    /// combat or a scene simply stays hidden.
    /// </summary>
    void DrawJournal() {
      if (!journalOpen || state != State.Explore) return;
      // Dims the whole 1280 by 720 GUI area behind the panel.
      GUI.color = new Color(0f, 0f, 0f, 0.75f); GUI.DrawTexture(new Rect(0, 0, 1280, 720), white); GUI.color = Color.white;
      Rect r = new Rect(240, 60, 800, 580); Box(r);
      GUI.Label(new Rect(r.x + 20, r.y + 12, 200, 34), "Journal  (J)", bold);
      // Page tabs; Assisted mode adds the guide.
      float pge = r.xMax - 600;
      if (Assisted && GUI.Button(new Rect(pge, r.y + 10, 70, 30), "Guide", button)) journalPage = 3;
      if (GUI.Button(new Rect(pge + 76, r.y + 10, 70, 30), "Story", button)) journalPage = 0;
      if (GUI.Button(new Rect(pge + 152, r.y + 10, 100, 30), "Chronicle", button)) journalPage = 4;
      if (GUI.Button(new Rect(pge + 258, r.y + 10, 130, 30), "Four Roads", button)) journalPage = 1;
      if (GUI.Button(new Rect(pge + 394, r.y + 10, 190, 30), "Manual paragraphs", button)) journalPage = 2;
      // A page left on Guide falls back to Story once Assisted mode is turned off, even if no tab
      // was clicked.
      if (journalPage == 3 && !Assisted) journalPage = 0;
      if (journalPage == 3) { DrawGuidePage(r); return; }
      if (journalPage == 4) { DrawChroniclePage(r); return; }
      if (journalPage == 1) { DrawMagicPage(r); return; }
      if (journalPage == 2) { DrawManualPage(r); return; }
      // Story page: longer than the view, so the whole page scrolls (mouse
      // wheel over it).
      Rect view = new Rect(r.x + 12, r.y + 54, r.width - 24, r.height - 66);
      // Measure pass: with draw=false StoryBody only returns the content height. Taking the max
      // with view.height keeps short content from producing a scroll range.
      float height = StoryBody(new Rect(0, 0, view.width - 20, 0), false);
      storyScroll = GUI.BeginScrollView(view, storyScroll,
        new Rect(0, 0, view.width - 20, Mathf.Max(height, view.height)));
      StoryBody(new Rect(0, 0, view.width - 20, 0), true);
      GUI.EndScrollView();
      // The scroll view gets its own wheel handling: each wheel unit moves 24 pixels, so a delta
      // of 3 scrolls 72. Use() consumes the event so nothing else reacts to it.
      if (Event.current.type == EventType.ScrollWheel && view.Contains(Event.current.mousePosition)) {
        storyScroll.y += Event.current.delta.y * 24f;
        Event.current.Use();
      }
    }

    // The story page's contents. draw=false only measures. Each milestone lists
    // its steps: finished, the one being lived now, or not yet reached. Under
    // Assisted mode, clicking a milestone opens it or folds it away.
    float StoryBody(Rect v, bool draw) {
      // stage comes from StoryStage and gcur is the index of the guide step now being worked on;
      // both decide which steps count as done.
      int stage = StoryStage(), gcur = GuideCurrent();
      GUIStyle item = new GUIStyle(this.small) { wordWrap = true, fontSize = 14 };
      GUIStyle lore = new GUIStyle(this.small) { wordWrap = true, fontSize = 13 };
      Color cDone = new Color(0.55f, 0.8f, 0.5f), cCur = new Color(1f, 0.9f, 0.5f),
            cTodo = new Color(0.7f, 0.7f, 0.75f), cHow = new Color(1f, 0.95f, 0.75f);
      float y = 4, w = v.width;
      int cur = -1;
      // One row list per milestone, each row a guide step paired with its done flag.
      var rows = new List<KeyValuePair<GuideStep, bool>>[Milestones.Length];
      for (int mi = 0; mi < Milestones.Length; mi++) {
        Milestone m = Milestones[mi];
        var rws = new List<KeyValuePair<GuideStep, bool>>();
        // Milestones with their own steps count them all done once stage reaches 1. Milestone 1
        // without its own list shows Guide[0], done at stage 2. Every other milestone takes guide
        // steps g0 up to but not including g1, clipped to Guide's length: steps before gcur are
        // done, and the step at gcur is done only if its own check passes.
        if (m.own != null)
          foreach (GuideStep own in m.own) rws.Add(new KeyValuePair<GuideStep, bool>(own, stage >= 1));
        else if (mi == 1) rws.Add(new KeyValuePair<GuideStep, bool>(Guide[0], stage >= 2));
        else for (int gi = m.g0; gi < m.g1 && gi < Guide.Length; gi++)
          rws.Add(new KeyValuePair<GuideStep, bool>(Guide[gi],
            gi < gcur || (gi == gcur && Guide[gi].done(this))));
        rows[mi] = rws;
        // The current milestone is the first one with any unfinished row.
        if (cur < 0 && rws.Exists(k => !k.Value)) cur = mi;
      }
      if (cur < 0) cur = Milestones.Length - 1;
      for (int mi = 0; mi < Milestones.Length; mi++) {
        Milestone m = Milestones[mi];
        var rws = rows[mi];
        bool allDone = !rws.Exists(k => !k.Value);
        bool isCur = mi == cur && !allDone;
        int tg;
        storyToggle.TryGetValue(mi, out tg);
        // storyToggle holds a player override: 0 or absent follows the default (only the current
        // milestone open), positive forces open, negative forces closed. A click stores the
        // opposite of the state shown.
        bool open = tg != 0 ? tg > 0 : isCur;
        Color mc = allDone ? cDone : (isCur ? cCur : cTodo);
        if (draw) {
          // An invisible button across the whole 26-pixel header row, so clicking anywhere on it
          // folds or opens the milestone.
          if (Assisted && GUI.Button(new Rect(0, y, w, 26), GUIContent.none, GUIStyle.none))
            storyToggle[mi] = open ? -1 : 1;
          GUI.color = mc;
          if (Assisted) GUI.Label(new Rect(6, y, 34, 26), open ? "[-]" : "[+]", small);
          GUI.Label(new Rect(42, y, 22, 26), allDone ? "x" : isCur ? ">" : "-", small);
          GUI.Label(new Rect(66, y, w - 80, 26), m.title, isCur ? bold : small);
          GUI.color = Color.white;
        }
        y += 26;
        // Heights are computed in both passes so y advances identically. If the passes diverged,
        // the scroll content height from the measure pass would not match what is drawn.
        float lh = lore.CalcHeight(new GUIContent(m.lore), w - 90);
        if (draw) { GUI.color = mc; GUI.Label(new Rect(66, y, w - 90, lh), m.lore, lore); GUI.color = Color.white; }
        y += lh + 4;
        if (Assisted && open) {
          // Only the first unfinished step is active; it alone gets its how-to text, prefixed by
          // its lead text when a lead is set.
          int next = rws.FindIndex(k => !k.Value);
          for (int i = 0; i < rws.Count; i++) {
            GuideStep g = rws[i].Key; bool d = rws[i].Value, actv = i == next;
            if (draw) {
              GUI.color = d ? cDone : (actv ? cCur : cTodo);
              GUI.Label(new Rect(70, y, 22, 22), d ? "x" : (actv ? ">" : "-"), small);
              GUI.Label(new Rect(94, y, w - 110, 22), g.title, actv ? bold : small);
              GUI.color = Color.white;
            }
            y += 22;
            if (actv) {
              string h = (g.lead != null ? g.lead(this) : "") + g.how;
              float hh = item.CalcHeight(new GUIContent(h), w - 130);
              if (draw) { GUI.color = cHow; GUI.Label(new Rect(114, y, w - 130, hh), h, item); GUI.color = Color.white; }
              y += hh + 6;
            }
          }
          y += 4;
        }
        y += 8;
      }

      // Lands reached.
      var land = new List<string>();
      // Land names follow the enumeration order of exploredByMap.
      foreach (var key in exploredByMap) land.Add(LandName(key.Key));
      string geo = "Lands you have walked: " + string.Join(", ", land) + ".";
      float h2 = lore.CalcHeight(new GUIContent(geo), w - 40);
      if (draw) GUI.Label(new Rect(14, y, w - 40, h2), geo, lore);
      y += h2 + 8;

      // The Chronicle so far: the last three entries found, in the order found
      // (the whole tale is in the Chronicle tab).
      var lines = new List<KeyValuePair<int, string>>();
      // QuestStage of "j:" plus the entry id gives the order an entry was found in, with 0 meaning
      // not found. Sorting on it and starting at Count minus 3 shows the newest three; with 5
      // found, entries 2 to 4 are shown.
      foreach (var c in Chronicle) { int s = QuestStage("j:" + c.id); if (s > 0) lines.Add(new KeyValuePair<int, string>(s, c.text)); }
      lines.Sort((x1, x2) => x1.Key.CompareTo(x2.Key));
      if (lines.Count > 0) {
        if (draw) GUI.Label(new Rect(14, y, w - 40, 20), "Lately (full story: Chronicle):", small);
        y += 22;
        for (int i = Mathf.Max(0, lines.Count - 3); i < lines.Count; i++) {
          float h3 = lore.CalcHeight(new GUIContent(lines[i].Value), w - 70);
          if (draw) GUI.Label(new Rect(30, y, w - 70, h3), "- " + lines[i].Value, lore);
          y += h3 + 2;
        }
        y += 6;
      }

      // What the player has learned, each beat again on a click.
      var seen = BeatsLearned();
      if (seen.Count > 0) {
        if (draw) GUI.Label(new Rect(14, y, w - 40, 24), "What you have learned (click one to read it again):", small);
        y += 28;
        float bx = 14;
        foreach (var b in seen) {
          // Button width is estimated from title length: a 10-letter title gets 24 + 85 = 109
          // pixels. A button that would pass w - 24 starts a new row 32 pixels lower.
          float wbtn = 24 + b.title.Length * 8.5f;
          if (bx + wbtn > w - 24) { bx = 14; y += 32; }
          // After a replay click the loop stops, so the remaining buttons are skipped for that
          // frame.
          if (draw && GUI.Button(new Rect(bx, y, wbtn, 28), b.title, button)) { ReplayBeat(b); break; }
          bx += wbtn + 8;
        }
        y += 36;
      }
      // The returned height includes an 8-pixel bottom margin; the measure pass uses it as the
      // scroll content height.
      return y + 8;
    }

    // Self-applying magic items, by title: the label of their use button, or
    // null if the item has none.
    static string MagicUseLabel(Item it) {
      // Matching is by title: any title starting with "Healing Pot" counts as a potion.
      string t = it.Title;
      if (t.StartsWith("Healing Pot") || t == "Elixir") return "Drink";
      if (t == "Lantern") return "Light";
      return null;
    }
    void UseMagicItem(Hero h, Item it) {
      string t = it.Title;
      // An empty item is rejected before any effect or consumption.
      if (it.Empty) { SheetSay("The " + t + " has no charges left."); return; }
      if (t.StartsWith("Healing Pot") || t == "Elixir") {
        Hero tgt = null;
        // Targets living heroes missing health or stun, picking the lowest health percentage by
        // integer division. For heroes at 30/60 (50) and 40/100 (40), the second wins. Ties keep
        // the earlier hero, and a hero full on health but short on stun counts as 100.
        foreach (Hero x in party) if (x.Alive && (x.health < x.maxHealth || x.stun < x.maxStun))
          if (tgt == null || x.health * 100 / x.maxHealth < tgt.health * 100 / tgt.maxHealth) tgt = x;
        if (tgt == null) { SheetSay("No one needs it."); return; }
        if (t == "Elixir") { tgt.health = tgt.maxHealth; tgt.stun = tgt.maxStun; SheetSay(tgt.name + " drinks the Elixir and is fully restored."); }
        else { tgt.Heal(Random.Range(12, 25)); SheetSay(tgt.name + " drinks the potion and feels better."); }
        Sfx.Play("heal", 0.8f);
        // Potions and the Elixir are used up whole: the item leaves the carrier's list, and the
        // weapon slot is cleared if it held this item.
        h.items.Remove(it);
        if (h.weapon == it) h.weapon = null;
        return;
      }
      if (t == "Lantern") {
        // The lantern spends one charge instead of being removed, setting the light bonus to 5 for
        // 800 steps.
        lightBonus = 5; lightSteps = 800;
        Sfx.Play("buff", 0.7f);
        it.charges--;
        SheetSay("The lantern flares up and lights the way for a long while (" + it.charges + " of " + it.maxCharges + " uses left).");
      }
    }

    // Recharger: find the chargeable item in the party with the lowest share
    // of its charges left and refill it. Returns false if nothing needs charging.
    bool RechargeOne(Hero caster, int cost) {
      Item best = null; Hero owner = null;
      float bestShare = 1f;
      foreach (Hero x in party)
        foreach (Item it in x.items)
          if (it.Chargeable && it.charges < it.maxCharges) {
            float share = (float) it.charges / it.maxCharges;
            if (share < bestShare) { bestShare = share; best = it; owner = x; }
          }
      if (best == null) return false;
      caster.power -= cost;
      best.charges = best.maxCharges;
      Sfx.Play("buff", 0.7f);
      SheetSay(caster.name + " casts Charger: " + owner.name + "'s " + best.Title + " holds " + best.maxCharges + " charges again.");
      return true;
    }

    // Best school level in the party, for the headline.
    int BestMagic(Skill s) {
      int b = 0;
      foreach (Hero h in party) if (h.SkillLv(s) > b) b = h.SkillLv(s);
      return b;
    }

    /// <summary>
    /// A road counts as known once its map has an entry in exploredByMap, that is, once the land
    /// has been walked.
    /// </summary>
    bool RoadKnown(MagicRoad r) { return exploredByMap.ContainsKey(r.map); }

    // The journal's magic page. Found roads name the teacher; rumours stay
    // rumours until the land is walked.
    void DrawMagicPage(Rect r) {
      GUI.Label(new Rect(r.x + 24, r.y + 52, r.width - 48, 50),
        "Four schools of magic are taught in Dilmun. Low Magic comes first; the rest need it. " +
        "A road stays a rumour until you have walked the land it leads to.", small);
      float y = r.y + 108;
      foreach (MagicRoad g in MagicRoads) {
        int lv = BestMagic(g.school);
        bool known = RoadKnown(g);
        GUI.color = lv > 0 ? new Color(0.55f, 0.8f, 0.5f) : (known ? new Color(1f, 0.9f, 0.5f) : new Color(0.75f, 0.75f, 0.8f));
        GUI.Label(new Rect(r.x + 24, y, 300, 26), g.name + (lv > 0 ? "   (your best: level " + lv + ")" : (known ? "   (a teacher is known)" : "   (a rumour)")), bold);
        GUI.color = Color.white;
        GUI.Label(new Rect(r.x + 24, y + 26, r.width - 48, 40), g.lore, small);
        GUI.Label(new Rect(r.x + 24, y + 66, r.width - 48, 40), known ? g.found : g.rumour, small);
        y += 114;
      }
    }

    /// <summary>
    /// Adds the number and makes it the selected paragraph, so the manual page opens on the newest
    /// one.
    /// </summary>
    internal void NoteParagraph(int n) {
      lock (parasRead) {
        parasRead.Add(n);
        paraPicked = n;
      }
    }

    /// <summary>
    /// Returns a snapshot taken under the lock, so callers can iterate it while parasRead changes.
    /// </summary>
    int[] ParasToSave() {
      lock (parasRead) {
        int[] r = new int[parasRead.Count];
        parasRead.CopyTo(r);
        return r;
      }
    }

    /// <summary>
    /// A null list leaves the set empty; the selection is reset so the manual page falls back to
    /// the last number.
    /// </summary>
    void ParasFromSave(int[] list) {
      lock (parasRead) {
        parasRead.Clear(); paraPicked = 0;
        if (list != null) foreach (int n in list) parasRead.Add(n);
      }
    }

    /// <summary>
    /// Works from a fresh snapshot each frame rather than iterating parasRead directly.
    /// </summary>
    void DrawManualPage(Rect r) {
      int[] got = ParasToSave();
      GUI.Label(new Rect(r.x + 24, r.y + 52, r.width - 48, 26), "Manual paragraphs you have been told to read (click a number to read it again).", small);
      if (got.Length == 0) { GUI.Label(new Rect(r.x + 24, r.y + 90, r.width - 48, 30), "None yet.", small); return; }
      // The numbers, a few a row.
      float x = r.x + 24, y = r.y + 84;
      foreach (int n in got) {
        // Buttons are 50 wide on a 54-pixel stride, wrapping to a new 32-pixel row when the next
        // would pass the panel's right inner edge.
        if (x + 54 > r.xMax - 24) { x = r.x + 24; y += 32; }
        if (n == paraPicked) GUI.color = new Color(1f, 0.9f, 0.5f);
        if (GUI.Button(new Rect(x, y, 50, 28), n.ToString(), button)) paraPicked = n;
        GUI.color = Color.white;
        x += 54;
      }
      // The fallback runs after the buttons, so a click this frame takes precedence over it.
      if (paraPicked == 0) paraPicked = got[got.Length - 1];
      // A number with no text shows an empty body.
      string text = ParagraphText(paraPicked) ?? "";
      Rect tr = new Rect(r.x + 24, y + 44, r.width - 48, r.yMax - (y + 44) - 20);
      GUI.Label(new Rect(tr.x, tr.y - 24, tr.width, 24), "Paragraph " + paraPicked, bold);
      GUI.Label(tr, text, small);
    }

    /// <summary>
    /// Pausing and resuming both close the options and quit confirmation. timeScale 0 freezes
    /// time-driven play, which is why the pause menu's timing uses real time.
    /// </summary>
    void SetPaused(bool p) { paused = p; optionsOpen = false; confirmQuit = false; Time.timeScale = p ? 0f : 1f; }
    /// <summary>
    /// Each press undoes one layer, with the first match returning. Slots are checked before the
    /// pause menu, so slots opened from the pause close back to it. Story scenes ignore Esc unless
    /// already paused, and only an otherwise idle press opens the pause menu.
    /// </summary>
    void HandleEscape() {
      if (!Input.GetKeyDown(KeyCode.Escape)) return;
      // A film is playing: Esc skips the rest of its frames.
      if (filmOn && !paused) { filmSkipAll = true; return; }
      if (pitOn || creditsOpen) return;   // the roll takes its own Esc
      if (!paused && autoFight) { autoFight = false; Say("Quick fight stopped."); return; }   // first press: stop the quick fight
      if (slotsOpen) { slotsOpen = false; return; }
      if (!paused && state == State.Script) return;   // a story scene: leave it to its dialog
      if (!paused && pendingTransfer != null) { pendingTransfer = null; return; }
      // Inside the pause the quit confirmation closes first, then the options, then the pause
      // itself.
      if (paused) { if (confirmQuit) { confirmQuit = false; return; } if (optionsOpen) { CloseOptions(); return; } SetPaused(false); return; }
      if (state == State.Combat && spellMenu) { spellMenu = false; return; }
      if (state == State.Combat && pending != Pending.None) { pending = Pending.None; return; }
      if (sheetOpen) { sheetOpen = false; return; }
      SetPaused(true);
    }
    // The manual is a PDF. Open the one found first, remembering what worked.
    void OpenManual() {
      var cand = new List<string>();
      string got = PlayerPrefs.GetString("manualPath", "");
      if (got.Length > 0) cand.Add(got);
      cand.Add(Path.Combine(Application.dataPath, "../Manual.pdf"));
      cand.Add(Path.Combine(Application.dataPath, "../../Manual.pdf"));
      try {
        foreach (var d in DriveInfo.GetDrives())
          if (d.DriveType == DriveType.Fixed) {
            cand.Add(d.Name + "Program Files (x86)\\GOG Galaxy\\Games\\Dragon Wars\\Manual.pdf");
            cand.Add(d.Name + "GOG Games\\Dragon Wars\\Manual.pdf");
            cand.Add(d.Name + "Program Files (x86)\\GOG.com\\Dragon Wars\\Manual.pdf");
          }
      } catch (Exception) { }
      foreach (var p in cand)
        if (File.Exists(p)) {
          PlayerPrefs.SetString("manualPath", p);
          // The path is made absolute and turned into a file URI so the system's PDF viewer opens
          // it; only a found path is stored for next time.
          Application.OpenURL(new Uri(Path.GetFullPath(p)).AbsoluteUri);
          return;
        }
      // The note shows in the pause menu for 8 real seconds.
      manualNote = "Manual.pdf not found. Put a copy next to the game, or read paragraphs by clicking them in the story text.";
      manualNoteUntil = Time.realtimeSinceStartup + 8f;
    }

    /// <summary>
    /// Restores the time scale first, in case the quit comes from the pause menu.
    /// </summary>
    static void QuitGame() { Time.timeScale = 1; Application.Quit(); }
    void OnDestroy() { Time.timeScale = 1; }                             // quitting mid-pause must not leave time stopped

    // The start: the eye and the torch it carries, the GUI's plain textures, the data, the first
    // map behind the title, then whichever run the command line asks for.
    void Start() {
      // Tagged MainCamera so Camera.main finds it.
      var eye = new GameObject("Main Camera") { tag = "MainCamera" };
      cam = eye.AddComponent<Camera>();
      cam.nearClipPlane = 0.05f; cam.farClipPlane = 80f;
      eye.AddComponent<AudioListener>();
      // The point light is on the camera object, so it moves with the view.
      torch = eye.AddComponent<Light>();
      torch.type = LightType.Point; torch.color = new Color(1f, 0.8f, 0.55f);
      white = ProceduralArt.Solid(Color.white);
      panel = ProceduralArt.Solid(new Color(0.06f, 0.05f, 0.08f, 0.92f));
      shadeTex = ProceduralArt.Solid(new Color(0f, 0f, 0f, 0.6f));
      hpBack = ProceduralArt.Solid(new Color(0.1f, 0.08f, 0.08f, 0.85f));
      hpFill = ProceduralArt.Solid(new Color(0.75f, 0.15f, 0.12f));
      mpFill = ProceduralArt.Solid(new Color(0.25f, 0.4f, 0.9f));
      redTex = ProceduralArt.Solid(new Color(0.5f, 0f, 0f, 0.45f));
      string[] args = Environment.GetCommandLineArgs();
      // A self-driving run: a tour, or AutoPlay.
      selfTestRun = Array.IndexOf(args, "-selftest") >= 0 || Array.IndexOf(args, "-autoplay") >= 0;
      // Data loads in a fixed order: the map file, then its fixes before anything reads it, then
      // travel, scripts and names, and only then the first map.
      file = MapFile.Load();
      MapFixes.Apply(file);
      LoadTravel();
      InitScripts();
      LoadNames();
      LoadMap(mapIndex, -1, -1);
      VideoStart();
      if (Array.IndexOf(args, "-autoplay") >= 0) StartCoroutine(AutoPlay());
      else if (selfTestRun) StartTour();
    }

    // The self-test tour the first word of the TourFlag file names: the tour (a coroutine taking
    // its logPath first) whose name, less a trailing "Tour", is that word ("shipback" runs
    // ShipBackTour), logging to TourDir + word + ".log".
    void StartTour() {
      string flag = File.Exists(TourFlag) ? File.ReadAllText(TourFlag) : "";
      // Splits on whitespace. An empty or missing flag file gives an empty word, which matches no
      // tour and ends in the warning.
      string[] words = flag.Trim().Split(' ', '\n', '\r', '\t');
      string word = words[0].ToLowerInvariant();
      // Searches public and non-public instance methods by reflection; the first one that fits is
      // run.
      foreach (var m in typeof(Game).GetMethods(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public)) {
        var ps = m.GetParameters();
        string name = m.Name.ToLowerInvariant();
        // Lower-casing comes before stripping "tour", so "ShipBackTour" becomes "shipback".
        if (name.EndsWith("tour")) name = name.Substring(0, name.Length - 4);
        // A tour must return IEnumerator and take logPath as its first parameter.
        if (word.Length == 0 || name != word || m.ReturnType != typeof(System.Collections.IEnumerator) || ps.Length == 0 || ps[0].Name != "logPath") continue;
        Directory.CreateDirectory(TourDir);
        var argv = new object[ps.Length];
        argv[0] = TourDir + word + ".log";
        // A string after the log path gets the flag file's text, where tours read their options;
        // a list of ids the map ids written after the word (none: every map, for the tours that
        // fill it).
        for (int i = 1; i < ps.Length; i++) argv[i] = ps[i].HasDefaultValue ? ps[i].DefaultValue : ps[i].ParameterType == typeof(string) ? flag
          : ps[i].ParameterType == typeof(List<int>) ? new List<int>(Array.ConvertAll(Array.FindAll(words, w => int.TryParse(w, out _)), int.Parse))
          : ps[i].ParameterType.IsValueType ? Activator.CreateInstance(ps[i].ParameterType) : null;
        Debug.Log("[Tour] " + m.Name + " -> " + argv[0]);
        // Invoking only creates the enumerator; StartCoroutine then runs it frame by frame.
        StartCoroutine((System.Collections.IEnumerator)m.Invoke(this, argv));
        return;
      }
      Debug.LogWarning("[Tour] no tour named \"" + word + "\" (" + TourFlag + ")");
    }

    void DrawPause() {
      // The shade spans far past the 1280-wide layout, so it still covers the screen at other
      // aspect ratios.
      GUI.DrawTexture(new Rect(-2000, -10, 5300, 740), shadeTex);
      if (confirmQuit) { DrawQuitConfirm(); return; }
      Rect r = optionsOpen ? new Rect(410, 80, 460, 560) : new Rect(430, 80, 420, 546);
      Box(r); Box(r);
      GUI.Label(new Rect(r.x, r.y + 14, r.width, 50), optionsOpen ? "Options" : "Paused", new GUIStyle(title) { fontSize = 36 });
      if (!optionsOpen) {
        if (GUI.Button(new Rect(r.x + 60, r.y + 90, r.width - 120, 52), "Resume", button)) SetPaused(false);
        if (GUI.Button(new Rect(r.x + 60, r.y + 156, r.width - 120, 52), "Save game", button)) OpenSlots(true);
        if (GUI.Button(new Rect(r.x + 60, r.y + 222, r.width - 120, 52), "Load game", button)) OpenSlots(false);
        if (GUI.Button(new Rect(r.x + 60, r.y + 288, r.width - 120, 52), "Options", button)) optionsOpen = true;
        if (GUI.Button(new Rect(r.x + 60, r.y + 354, r.width - 120, 52), "Read the manual (PDF)", button)) OpenManual();
        if (GUI.Button(new Rect(r.x + 60, r.y + 420, r.width - 120, 52), "Quit game", button)) confirmQuit = true;
        // The not-found note is shown only until its real-time deadline.
        if (manualNote.Length > 0 && Time.realtimeSinceStartup < manualNoteUntil)
          GUI.Label(new Rect(r.x + 20, r.y + 476, r.width - 40, 22), manualNote, new GUIStyle(small) { alignment = TextAnchor.MiddleCenter, wordWrap = true });
        GUIStyle hint = new GUIStyle(small) { alignment = TextAnchor.MiddleCenter };
        GUI.Label(new Rect(r.x, r.y + 506, r.width, 28), "Esc to resume", hint);
        return;
      }
      // Options: Party | Audio | Game tabs
      float ox = r.x + 40, ow = r.width - 80;
      string[] tabs = { "Party", "Audio", "Game" };
      for (int i = 0; i < 3; i++) {
        GUI.color = optionsTab == i ? new Color(1f, 0.9f, 0.5f) : Color.white;
        // Dropping focus keeps a name field from holding keyboard focus after a tab switch.
        if (GUI.Button(new Rect(ox + i * (ow / 3f), r.y + 66, ow / 3f - 6, 34), tabs[i], button)) { optionsTab = i; GUI.FocusControl(null); }
        GUI.color = Color.white;
      }
      float ty = r.y + 112;
      if (togStyle == null) { togStyle = new GUIStyle(GUI.skin.toggle) { fontSize = 16 };
        Color word = new Color(0.92f, 0.9f, 0.85f);   // light text in every state
        togStyle.normal.textColor = togStyle.hover.textColor = togStyle.active.textColor = togStyle.focused.textColor =
        togStyle.onNormal.textColor = togStyle.onHover.textColor = togStyle.onActive.textColor = togStyle.onFocused.textColor = word; }
      if (optionsTab == 1) {
        GUI.Label(new Rect(ox, ty, ow, 24), "Master volume   " + Mathf.RoundToInt(Sfx.Master * 100) + "%", small);
        float nm = GUI.HorizontalSlider(new Rect(ox, ty + 26, ow, 20), Sfx.Master, 0, 1);
        // Each slider writes its value and saves it to PlayerPrefs only when the value actually
        // moved, so idle frames write nothing.
        if (!Mathf.Approximately(nm, Sfx.Master)) { Sfx.Master = nm; PlayerPrefs.SetFloat("masterVol", nm); }
        GUI.Label(new Rect(ox, ty + 56, ow, 24), "Music volume   " + Mathf.RoundToInt(Music.Volume * 100) + "%", small);
        float nv = GUI.HorizontalSlider(new Rect(ox, ty + 82, ow, 20), Music.Volume, 0, 1);
        if (!Mathf.Approximately(nv, Music.Volume)) { Music.Volume = nv; PlayerPrefs.SetFloat("musicVol", nv); }
        GUI.Label(new Rect(ox, ty + 112, ow, 24), "Effects volume   " + Mathf.RoundToInt(Sfx.Volume * 100) + "%", small);
        float ns = GUI.HorizontalSlider(new Rect(ox, ty + 138, ow, 20), Sfx.Volume, 0, 1);
        if (!Mathf.Approximately(ns, Sfx.Volume)) { Sfx.Volume = ns; PlayerPrefs.SetFloat("sfxVol", ns); }
        GUI.Label(new Rect(ox, ty + 168, ow, 24), "Ambience volume (wind, water, crowds)   " + Mathf.RoundToInt(Ambience.Volume * 100) + "%", small);
        float na = GUI.HorizontalSlider(new Rect(ox, ty + 194, ow, 20), Ambience.Volume, 0, 1);
        if (!Mathf.Approximately(na, Ambience.Volume)) { Ambience.Volume = na; PlayerPrefs.SetFloat("ambVol", na); }
        bool nt = Tog(new Rect(ox, ty + 234, ow, 28), Music.Muted, "Mute music (M)"); if (nt != Music.Muted) Music.Muted = nt;
        bool no = Tog(new Rect(ox, ty + 266, ow, 28), Sfx.Muted, "Mute effects + ambience (X)"); if (no != Sfx.Muted) Sfx.Muted = no;
      } else if (optionsTab == 2) {
        bool fsOn = Screen.fullScreen, nf = Tog(new Rect(ox, ty, ow, 28), fsOn, "Fullscreen");
        // Fullscreen switches to the borderless full-screen window mode.
        if (nf != fsOn) Screen.fullScreenMode = nf ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed;
        bool nl = Tog(new Rect(ox, ty + 36, ow, 28), SkyDirector.Flashes, "Lightning flashes in storms"); if (nl != SkyDirector.Flashes) SkyDirector.Flashes = nl;
        bool an = Tog(new Rect(ox, ty + 72, ow, 28), Assisted, "Assisted mode (journal guide + hints)"); if (an != Assisted) Assisted = an;
        GUI.Label(new Rect(ox + 26, ty + 100, ow - 26, 22), "Journal Guide, expandable Story steps, hints at key places.", new GUIStyle(small) { fontSize = 12 });
        bool pl = Tog(new Rect(ox, ty + 136, ow, 28), Permadeath, "Permadeath (fallen heroes stay dead)"); if (pl != Permadeath) Permadeath = pl;
        GUI.Label(new Rect(ox + 26, ty + 164, ow - 26, 22), "Off by default. If every hero falls, the run ends.", new GUIStyle(small) { fontSize = 13 });
      } else {
        GUI.Label(new Rect(ox, ty, ow - 110, 26), "Party names", bold);
        // Reset covers only heroes that have a default name; extra heroes keep theirs.
        if (GUI.Button(new Rect(ox + ow - 100, ty, 100, 28), "Reset", small))
          for (int i = 0; i < party.Length && i < defaultNames.Length; i++) party[i].name = defaultNames[i];
        for (int i = 0; i < party.Length; i++) {
          GUI.color = party[i].color;
          GUI.Label(new Rect(ox, ty + 36 + i * 36, 90, 28), "Hero " + (i + 1), small);
          GUI.color = Color.white;
          // Edits go straight into the hero's name each frame, with a limit of 16 characters.
          party[i].name = GUI.TextField(new Rect(ox + 90, ty + 36 + i * 36, ow - 90, 28), party[i].name, 16, button);
        }
      }
      if (GUI.Button(new Rect(r.x + 60, r.yMax - 52, r.width - 120, 40), "Back", button)) CloseOptions();
    }

    // Toggle row: the box, then its text, which toggles too when clicked.
    bool Tog(Rect r, bool on, string text) {
      bool next = GUI.Toggle(new Rect(r.x, r.y, 30, r.height), on, GUIContent.none, togStyle);
      GUI.Label(new Rect(r.x + 32, r.y, r.width - 32, r.height), text, small);
      if (GUI.Button(new Rect(r.x + 32, r.y, r.width - 32, r.height), GUIContent.none, GUIStyle.none)) next = !on;   // clicking the text toggles
      return next;
    }
  }
}
