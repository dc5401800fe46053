/*
 * Runs the ridge cutscene coroutines, the roster editor and quick save and load for the game. The
 * ridge coroutines move and animate hall cast members and models by unscaled time, and each one
 * stops early once hallOn clears or ridgeBeat leaves its beat. RidgeTick plays random duel pairs
 * on its own timer. The roster panels are driven by rosterHub, rosterMode, rosterPick and
 * createConfirm. OpenRoster(Create) resets the draft (newName, newAttr, newSkill, newHealth) that
 * DrawCreate edits and CreateHero reads. Dismissing or creating replaces the party array outright
 * and then calls SyncToVm so the script machine sees the new roster.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using DragonWars.Vm;

namespace DragonWars
{
    public partial class Game : MonoBehaviour
    {
        /// <summary>
        /// Character-creation point budget; DrawCreate shows NewPool minus NewSpent as the points
        /// left.
        /// </summary>
        const int NewPool = 50;
        /// <summary>
        /// When null, SaveDir falls back to Application.persistentDataPath.
        /// </summary>
        static string SaveDirOverride;
        GUIStyle button;
        bool createConfirm;
        /// <summary>
        /// Null means not yet computed; HasSaves fills it on first read and then returns the cached
        /// value.
        /// </summary>
        bool? hasSaves;
        int newHealth;
        Vector2 newScroll;
        /// <summary>
        /// Unscaled time at which RidgeTick may play its next duel exchange.
        /// </summary>
        float ridgeDuelNext;
        /// <summary>
        /// Set by RosterAfterScript; while exploring with no roster mode open, DrawRoster shows the
        /// hub panel instead of the tavern buttons.
        /// </summary>
        bool rosterHub;
        RosterMode rosterMode;
        Hero rosterPick;
        /// <summary>
        /// Set on each frame the tavern buttons are drawn; RosterAfterScript reads it once and then
        /// clears it.
        /// </summary>
        bool tavernMenuSeen;

        /// <summary>
        /// Each escort in order starts behind its home spot, with x scaled by 0.9 and z = 33.6 + i,
        /// and walks home over 5.6 s after a delay of 0.25*i. Buck waits 2 s. For example, Esc0 (i
        /// = 2) starts at z 35.6 and arrives at t = 6.1 s, and Buck arrives at 7.6 s, inside the
        /// 8.4 s loop. After the walk Buck attacks and the camera gets a fixed hold.
        /// </summary>
        IEnumerator RidgeArrival()
        {
            string[] order = { "Esc4", "Esc5", "Esc0", "Esc3", "Esc1", "Esc2", "Buck" };
            var walkers = new List<(Transform tr, Vector3 from, Vector3 to, float delay)>();
            for (int i = 0; i < order.Length; i++)
            {
                // Missing cast members are skipped, so a walker's list index can differ from its
                // position in order; the bob phase uses the list index.
                if (!hallCast.TryGetValue(order[i], out GameObject go) || go == null) continue;
                Vector3 home = go.transform.localPosition;
                Vector3 start = new Vector3(home.x * 0.9f, 0f, 33.6f + i);
                go.transform.localPosition = new Vector3(start.x, RidgeFootY(start.x, start.z), start.z);
                go.SetActive(true);
                walkers.Add((go.transform, start, home, order[i] == "Buck" ? 2f : 0.25f * i));
            }
            Sfx.Play("mroar", 0.8f, 0.5f);
            float stepT = 0f;
            for (float t = 0f; t < 8.4f && hallOn && ridgeBeat == 2; t += Time.unscaledDeltaTime)
            {
                for (int i = 0; i < walkers.Count; i++)
                {
                    var w = walkers[i];
                    // Before its delay the result is negative and clamps to 0, so a waiting walker
                    // holds at its start.
                    float k = Mathf.Clamp01((t - w.delay) / 5.6f);
                    Vector3 p = Vector3.Lerp(w.from, w.to, k);
                    // Adds a small step bob of at most 0.05 units only while the walker is between
                    // start and home.
                    float y = RidgeFootY(p.x, p.z) + (k > 0f && k < 1f ? Mathf.Abs(Mathf.Sin(t * 6f + i * 1.3f)) * 0.05f : 0f);
                    if (w.tr != null) w.tr.localPosition = new Vector3(p.x, y, p.z);
                }
                // Footstep sound every 0.38 s, with volume rising 0.1 per second (0.1 at t = 0,
                // 0.94 near t = 8.4).
                stepT -= Time.unscaledDeltaTime;
                if (stepT <= 0f)
                {
                    stepT = 0.38f;
                    Sfx.Play("armorhit", Mathf.Clamp01(0.1f + t * 0.1f), 0.5f);
                }
                yield return null;
            }
            // Snaps everyone home, because the loop can end before every walker reaches k = 1
            // (timeout, hall closed or beat changed).
            foreach (var w in walkers) if (w.tr != null) w.tr.localPosition = w.to;
            FoeModel buck = RidgeModel("Buck");
            if (buck != null) buck.Attack();
            Sfx.Play("mroar", 0.9f, 0.55f);
            yield return new WaitForSecondsRealtime(0.9f);
            // Hands the camera a fixed hold position and look target and clears hallCine once
            // Buck's roar has played.
            hallHoldPos = new Vector3(0.2f, 1f, -1.6f);
            hallHoldLook = new Vector3(0f, 1.7f, 7f);
            cineFov = 52f;
            cineEnding = true;
            hallCine = false;
        }

        /// <summary>
        /// Moves each of Esc0 to Esc5 from its current position toward x*0.55 and z-3.4 along the
        /// Ease curve over 2.6 s. For example, x 2, z 5 heads to x 1.1, z 1.6. Unlike the other
        /// ridge coroutines, it does not check hallOn or ridgeBeat.
        /// </summary>
        IEnumerator RidgeEscortsClose()
        {
            var escorts = new List<(Transform tr, Vector3 from)>();
            for (int i = 0; i < 6; i++)
                if (hallCast.TryGetValue("Esc" + i, out GameObject go) && go != null)
                    escorts.Add((go.transform, go.transform.localPosition));
            for (float t = 0f; t < 2.6f; t += Time.unscaledDeltaTime)
            {
                float k = Ease(Mathf.Clamp01(t / 2.6f));
                foreach (var e in escorts)
                    if (e.tr != null)
                        e.tr.localPosition = Vector3.Lerp(e.from, new Vector3(e.from.x * 0.55f, e.from.y, e.from.z - 3.4f), k);
                yield return null;
            }
        }

        /// <summary>
        /// Iterates a copy of hallModels so the dictionary may change during the 0.12 s waits
        /// without breaking enumeration. Jordan, Ally* and DuelA* models die one by one. Then up to
        /// 16 attacks follow while the beat stays 4: every third is Buck, the others a random Esc0
        /// to Esc5.
        /// </summary>
        IEnumerator RidgeDefeat()
        {
            foreach (var kv in new List<KeyValuePair<string, FoeModel>>(hallModels))
            {
                string key = kv.Key;
                if ((key == "Jordan" || key.StartsWith("Ally") || key.StartsWith("DuelA")) && kv.Value != null)
                {
                    kv.Value.Die();
                    yield return new WaitForSecondsRealtime(0.12f);
                }
            }
            Sfx.Play("mroar", 0.9f, 0.5f);
            for (int i = 0; i < 16 && hallOn && ridgeBeat == 4; i++)
            {
                FoeModel m = RidgeModel(i % 3 == 0 ? "Buck" : "Esc" + UnityEngine.Random.Range(0, 6));
                if (m != null) m.Attack();
                yield return new WaitForSecondsRealtime(0.55f);
            }
        }

        /// <summary>
        /// Hides Rank0 to Rank13, then makes up to 30 celebratory attacks while the beat stays 5.
        /// Each has a 25% chance to be Jordan, otherwise a random Ally0 to Ally11 (the int Range
        /// upper bound is exclusive).
        /// </summary>
        IEnumerator RidgeCheer()
        {
            for (int i = 0; i < 14; i++) RidgeShow("Rank" + i, false);
            for (int i = 0; i < 30 && hallOn && ridgeBeat == 5; i++)
            {
                FoeModel m = UnityEngine.Random.value < 0.25f ? RidgeModel("Jordan") : RidgeModel("Ally" + UnityEngine.Random.Range(0, 12));
                if (m != null) m.Attack();
                yield return new WaitForSecondsRealtime(0.35f);
            }
        }

        /// <summary>
        /// A PartyTune below 0.6 gets two strikes, otherwise one. These waits use scaled time,
        /// unlike the cutscene coroutines. Each strike picks a random living foe anew and deals 4
        /// to 9 damage (exclusive upper bound); the coroutine ends early when no foe is alive.
        /// </summary>
        IEnumerator RidgeAllyVolley()
        {
            int n = PartyTune() < 0.6f ? 2 : 1;
            yield return new WaitForSeconds(0.25f);
            for (int i = 0; i < n; i++)
            {
                List<Monster> alive = foes.FindAll(f => f.Alive);
                if (alive.Count == 0) yield break;
                Monster m = alive[UnityEngine.Random.Range(0, alive.Count)];
                int dmg = UnityEngine.Random.Range(4, 10);
                m.hp -= dmg;
                Say("Jordan's soldiers cut into the " + m.type.name + " for " + dmg + (m.Alive ? "." : " - it falls!"));
                Sfx.Play("armorhit", 0.6f, 0.9f);
                Vfx.Spawn("Prefabs/Combat/Sword/Hit/SwordHitCritical/SwordHitRedCritical", FoePos(m), cam, 0.9f, 4f);
                FoeHurt(m, dmg);
                yield return new WaitForSeconds(0.55f);
            }
        }

        /// <summary>
        /// RidgeDirector runs on every call. Duel animations are rate-limited to one every 0.25 to
        /// 0.7 s, and each one picks a random pair and a random side to attack while the other
        /// plays its hit reaction.
        /// </summary>
        void RidgeTick()
        {
            RidgeDirector();
            if (ridgeDuels.Count == 0 || Time.unscaledTime < ridgeDuelNext) return;
            ridgeDuelNext = Time.unscaledTime + UnityEngine.Random.Range(0.25f, 0.7f);
            var duel = ridgeDuels[UnityEngine.Random.Range(0, ridgeDuels.Count)];
            if (UnityEngine.Random.value < 0.5f)
            {
                if (duel.Item1 != null) duel.Item1.Attack();
                if (duel.Item2 != null) duel.Item2.Hit();
            }
            else
            {
                if (duel.Item2 != null) duel.Item2.Attack();
                if (duel.Item1 != null) duel.Item1.Hit();
            }
        }

        // ------ roster edit: dismiss / create characters ------

        int NewLv(Skill s) { return newSkill.TryGetValue(s, out int n) ? n : 0; }
        /// <summary>
        /// Sums the draft's cost. Each attribute costs (value - NewMin) * AttrCost[i], each health
        /// bonus point costs 2, and each skill costs SkillCost(skill, level) for every level below
        /// its current one. For example, a skill at 2 costs SkillCost(s,0) + SkillCost(s,1).
        /// </summary>
        int NewSpent()
        {
            int s = 0;
            for (int i = 0; i < 4; i++) s += (newAttr[i] - NewMin) * AttrCost[i];
            s += newHealth * 2;
            foreach (var kv in newSkill) for (int i = 0; i < kv.Value; i++) s += Rules.SkillCost(kv.Key, i);
            return s;
        }

        /// <summary>
        /// Always clears any pending pick or confirmation. Only Create resets the draft, to a
        /// random suggested name, NewMin attributes, no skills and no health bonus.
        /// </summary>
        void OpenRoster(RosterMode m)
        {
            rosterMode = m;
            rosterPick = null;
            createConfirm = false;
            if (m == RosterMode.Create)
            {
                newName = SuggestedNames[UnityEngine.Random.Range(0, SuggestedNames.Length)];
                for (int i = 0; i < 4; i++) newAttr[i] = NewMin;
                newSkill.Clear();
                newHealth = 0;
            }
        }

        /// <summary>
        /// Detects the tavern's choice menu by script state, a Pending value of 3 and the menu text
        /// in the script snapshot.
        /// </summary>
        bool TavernMenuUp()
        {
            return state == State.Script && sh != null && sh.Pending == 3
                && sh.Snapshot().Contains("Ask for volunteers");
        }

        /// <summary>
        /// With no mode open, this draws either the hub or, while the tavern menu is up, the two
        /// tavern buttons. Otherwise it draws the dim overlay and the dismiss or create panel.
        /// Escape closes the whole mode.
        /// </summary>
        void DrawRoster()
        {
            if (rosterMode == RosterMode.None)
            {
                if (rosterHub && state == State.Explore) { DrawRosterHub(); return; }
                if (!TavernMenuUp()) return;
                tavernMenuSeen = true;
                // Places the buttons 54 px above the script panel but never above y 8. For
                // example, scriptTop 500 gives 446, and scriptTop 40 gives 8.
                float bt = Mathf.Max(8f, scriptTop - 54f);
                if (GUI.Button(new Rect(310f, bt, 320f, 44f), "Dismiss a character", button)) OpenRoster(RosterMode.Dismiss);
                // Creation is offered only while the party has fewer than 7 heroes.
                GUI.enabled = party.Length < 7;
                if (GUI.Button(new Rect(650f, bt, 320f, 44f), "Create a new character", button)) OpenRoster(RosterMode.Create);
                GUI.enabled = true;
                return;
            }

            Event e = Event.current;
            if (e.type == EventType.KeyDown && e.keyCode == KeyCode.Escape)
            { rosterMode = RosterMode.None; e.Use(); return; }

            Rect r = rosterMode == RosterMode.Create
                ? new Rect(140f, 30f, 1000f, 660f)
                : new Rect(300f, 90f, 680f, 440f);
            GUI.color = new Color(0f, 0f, 0f, 0.55f);
            GUI.DrawTexture(new Rect(-3000f, -10f, 4640f + 2660f, 740f), white);
            GUI.color = Color.white;
            Box(r);
            Box(r);
            var head = new GUIStyle(title) { fontSize = 28, alignment = TextAnchor.MiddleCenter };

            if (rosterMode == RosterMode.Dismiss) DrawDismiss(r, head);
            else DrawCreate(r, head);

            if (GUI.Button(new Rect(r.xMax - 130f, r.yMax - 56f, 110f, 40f),
                rosterMode == RosterMode.Create || rosterPick != null ? "Back" : "Close", button))
            {
                // Back steps out one level at a time: first the dismiss confirmation, then the
                // create confirmation, and only then the mode itself.
                if (rosterPick != null) { rosterPick = null; return; }
                if (createConfirm) { createConfirm = false; return; }
                rosterMode = RosterMode.None;
            }
        }

        /// <summary>
        /// Reads and clears the tavern flag. A visited place with kind 2 and sub 2 whose script
        /// never showed the tavern menu gets the roster hub instead.
        /// </summary>
        void RosterAfterScript(Place visited)
        {
            bool seen = tavernMenuSeen;
            tavernMenuSeen = false;
            if (visited != null && visited.kind == 2 && visited.sub == 2 && !seen)
            { rosterHub = true; rosterMode = RosterMode.None; }
        }

        /// <summary>
        /// rosterHub stays set while a mode opened from here is up, so closing that mode returns to
        /// this panel. Only Escape or Leave ends the hub.
        /// </summary>
        void DrawRosterHub()
        {
            Event e = Event.current;
            if (e.type == EventType.KeyDown && e.keyCode == KeyCode.Escape)
            { rosterHub = false; e.Use(); return; }

            Rect r = new Rect(340f, 150f, 600f, 330f);
            GUI.color = new Color(0f, 0f, 0f, 0.45f);
            GUI.DrawTexture(new Rect(-3000f, -10f, 7300f, 740f), white);
            GUI.color = Color.white;
            Box(r);
            Box(r);
            var head = new GUIStyle(title) { fontSize = 28, alignment = TextAnchor.MiddleCenter };
            GUI.Label(new Rect(r.x, r.y + 14f, r.width, 40f), "The party", head);

            var soft = new GUIStyle(body) { fontSize = 19, wordWrap = true, alignment = TextAnchor.MiddleCenter };
            GUI.Label(new Rect(r.x + 30f, r.y + 62f, r.width - 60f, 70f),
                "Nobody here is looking to join you, but you can still change who travels with you.", soft);

            if (GUI.Button(new Rect(r.x + 100f, r.y + 140f, r.width - 200f, 44f), "Send a character away", button))
                OpenRoster(RosterMode.Dismiss);
            GUI.enabled = party.Length < 7;
            if (GUI.Button(new Rect(r.x + 100f, r.y + 192f, r.width - 200f, 44f), "Create a new character", button))
                OpenRoster(RosterMode.Create);
            GUI.enabled = true;
            if (GUI.Button(new Rect(r.x + 100f, r.y + 258f, r.width - 200f, 44f), "Leave", button))
                rosterHub = false;
        }

        /// <summary>
        /// The list view has one button per hero, 44 px apart; all are disabled when one hero is
        /// left. Picking a hero switches to the confirmation, and Yes dismisses the hero and closes
        /// the mode.
        /// </summary>
        void DrawDismiss(Rect r, GUIStyle head)
        {
            GUI.Label(new Rect(r.x, r.y + 14f, r.width, 40f), "Send a character away", head);
            if (rosterPick == null)
            {
                for (int i = 0; i < party.Length; i++)
                {
                    Hero h = party[i];
                    Rect row = new Rect(r.x + 40f, r.y + 70f + i * 44f, r.width - 80f, 38f);
                    GUI.enabled = party.Length > 1;
                    if (GUI.Button(row, h.name + "    Lv " + h.level + "    " + h.items.Count + " item" + (h.items.Count == 1 ? "" : "s"), button))
                        rosterPick = h;
                    GUI.enabled = true;
                }
                if (party.Length <= 1)
                    GUI.Label(new Rect(r.x + 40f, r.yMax - 100f, r.width - 80f, 30f), "The last hero cannot leave.", small);
            }
            else
            {
                var soft = new GUIStyle(body) { fontSize = 22, wordWrap = true, alignment = TextAnchor.MiddleCenter };
                GUI.Label(new Rect(r.x + 40f, r.y + 90f, r.width - 80f, 100f),
                    "Send " + rosterPick.name + " away? Their gear goes to the rest of the party.", soft);
                if (GUI.Button(new Rect(r.center.x - 150f, r.y + 220f, 140f, 48f), "Yes, Send Away", button))
                {
                    DismissHero(rosterPick);
                    rosterPick = null;
                    rosterMode = RosterMode.None;
                }
                if (GUI.Button(new Rect(r.center.x + 10f, r.y + 220f, 140f, 48f), "No", button)) rosterPick = null;
            }
        }

        // ==== Character creation ==========================================
        void DrawCreate(Rect r, GUIStyle head)
        {
            GUI.Label(new Rect(r.x, r.y + 14f, r.width, 40f), "Create a new character", head);
            // Points still unspent; the plus buttons check it against the next cost, so it cannot
            // drop below zero by spending.
            int left = NewPool - NewSpent();

            // The confirmation page summarises the draft; the leftover points become the hero's
            // spare charPoints.
            if (createConfirm)
            {
                var soft = new GUIStyle(body) { fontSize = 22, wordWrap = true, alignment = TextAnchor.MiddleCenter };
                var sb = new System.Text.StringBuilder();
                foreach (Skill s in AllSkills)
                    if (NewLv(s) > 0) sb.Append(sb.Length > 0 ? ", " : "").Append(Rules.SkillName(s)).Append(' ').Append(NewLv(s));
                string txt = "Add " + newName.Trim() + " to the party?\n\n"
                    + "STR " + newAttr[0] + "   DEX " + newAttr[1] + "   INT " + newAttr[2] + "   SPR " + newAttr[3] + "   Health " + (NewMin + newHealth) + "\n"
                    + (sb.Length > 0 ? sb.ToString() : "No skills")
                    + (left > 0 ? "\n" + left + " point" + (left == 1 ? "" : "s") + " kept for later (press C)." : "");
                GUI.Label(new Rect(r.x + 60f, r.y + 90f, r.width - 120f, 300f), txt, soft);
                if (GUI.Button(new Rect(r.center.x - 160f, r.y + 420f, 150f, 48f), "Yes, Create", button))
                {
                    // CreateHero takes the draft skills from newSkill directly, not from its
                    // parameters.
                    CreateHero(newName.Trim(), newAttr[0], newAttr[1], newAttr[2], newAttr[3], left, newHealth);
                    rosterMode = RosterMode.None;
                    createConfirm = false;
                }
                if (GUI.Button(new Rect(r.center.x + 10f, r.y + 420f, 150f, 48f), "No", button)) createConfirm = false;
                return;
            }

            // Left column: name, points, the four attributes
            GUI.Label(new Rect(r.x + 40f, r.y + 70f, 80f, 30f), "Name", bold);
            // Names are capped at 14 characters by the text field.
            newName = GUI.TextField(new Rect(r.x + 120f, r.y + 68f, 260f, 34f), newName, 14);
            GUI.Label(new Rect(r.x + 40f, r.y + 112f, 420f, 26f), "Points to spend: " + left + " of " + NewPool, bold);
            GUI.Label(new Rect(r.x + 40f, r.y + 140f, 420f, 24f),
                "Attributes " + NewMin + " to " + 20 + ";  cost per point: STR 1, DEX 2, INT 1, SPR 2, Health 2", small);
            for (int i = 0; i < 4; i++)
            {
                float y = r.y + 176f + i * 46f;
                GUI.Label(new Rect(r.x + 40f, y, 170f, 34f), AttrNames[i], bold);
                // The button is drawn every frame; the bounds checks after it only gate the
                // change. Lowering a value refunds its points, because NewSpent is recomputed from
                // the draft.
                if (GUI.Button(new Rect(r.x + 215f, y, 40f, 34f), "-", button) && newAttr[i] > NewMin) newAttr[i]--;
                GUI.Label(new Rect(r.x + 262f, y, 50f, 34f), newAttr[i].ToString(), bold);
                // Raising is allowed up to 20 and only when the remaining points cover that
                // attribute's AttrCost.
                if (GUI.Button(new Rect(r.x + 315f, y, 40f, 34f), "+", button) && newAttr[i] < 20 && left >= AttrCost[i]) newAttr[i]++;
            }
            {
                float y = r.y + 176f + 4 * 46f;
                GUI.Label(new Rect(r.x + 40f, y, 170f, 34f), "Health", bold);
                if (GUI.Button(new Rect(r.x + 215f, y, 40f, 34f), "-", button) && newHealth > 0) newHealth--;
                GUI.Label(new Rect(r.x + 262f, y, 50f, 34f), (NewMin + newHealth).ToString(), bold);
                // The health bonus is capped at 10, so shown Health runs from NewMin to NewMin +
                // 10.
                if (GUI.Button(new Rect(r.x + 315f, y, 40f, 34f), "+", button) && newHealth < 10 && left >= 2) newHealth++;
            }

            GUI.Label(new Rect(r.x + 40f, r.y + 430f, 400f, 80f), "Level 1. Leftover points are kept to spend later (press C).", small);

            // Right column: skills
            GUI.Label(new Rect(r.x + 480f, r.y + 70f, 480f, 26f), "Skills  (level up to " + 3 + ";  first level / each further)", bold);
            var box = new Rect(r.x + 480f, r.y + 102f, 480f, 450f);
            // The content height is 36 px per skill, so the list scrolls once it exceeds the 450
            // px box.
            newScroll = GUI.BeginScrollView(box, newScroll, new Rect(0f, 0f, 450f, AllSkills.Length * 36f));
            for (int i = 0; i < AllSkills.Length; i++)
            {
                Skill s = AllSkills[i];
                int lv = NewLv(s);
                float y = i * 36f;
                GUI.Label(new Rect(4f, y, 190f, 32f), Rules.SkillName(s), small);
                GUI.Label(new Rect(190f, y, 70f, 32f), Rules.SkillCost(s, 0) + " / " + Rules.SkillCost(s, 1), small);
                // High, Sun and Druid magic each require Low Magic.
                bool needsLow = s == Skill.HighMagic || s == Skill.SunMagic || s == Skill.DruidMagic;
                // Minus is disabled at level 0. Low Magic also cannot drop from 1 while any of the
                // three dependent magics has levels, which keeps the prerequisite intact.
                GUI.enabled = !(lv == 0 || (s == Skill.LowMagic && lv == 1 &&
                    NewLv(Skill.HighMagic) + NewLv(Skill.SunMagic) + NewLv(Skill.DruidMagic) > 0));
                if (GUI.Button(new Rect(270f, y, 36f, 30f), "-", button))
                {
                    if (lv <= 1) newSkill.Remove(s); else newSkill[s] = lv - 1;
                }
                GUI.enabled = true;
                GUI.Label(new Rect(312f, y, 40f, 32f), lv.ToString(), bold);
                // Plus is enabled below level 3 when the next level's cost, SkillCost(s, lv), is
                // affordable, and for the dependent magics only once Low Magic is at least 1.
                GUI.enabled = lv < 3 && left >= Rules.SkillCost(s, lv) && (!needsLow || NewLv(Skill.LowMagic) > 0);
                if (GUI.Button(new Rect(356f, y, 36f, 30f), "+", button)) newSkill[s] = lv + 1;
                GUI.enabled = true;
            }
            GUI.EndScrollView();
            GUI.Label(new Rect(r.x + 480f, r.yMax - 100f, 480f, 40f), "High, Sun and Druid magic need Low Magic first.", small);
            // Needs a non-blank name and room in the party; this only opens the confirmation page.
            GUI.enabled = newName.Trim().Length > 0 && party.Length < 7;
            if (GUI.Button(new Rect(r.x + 40f, r.yMax - 56f, 220f, 40f), "Create and join", button)) createConfirm = true;
            GUI.enabled = true;
        }

        /// <summary>
        /// Does nothing for the last hero or a hero not in the party. Otherwise it rebuilds the
        /// array without that hero, keeping the others in order, hands their non-null items to the
        /// party through GiveItem and empties their list. It then syncs the script machine at the
        /// current position and facing.
        /// </summary>
        void DismissHero(Hero h)
        {
            if (party.Length <= 1) return;
            int i = Array.IndexOf(party, h);
            if (i < 0) return;
            Hero[] nw = new Hero[party.Length - 1];
            int k = 0;
            for (int p = 0; p < party.Length; p++) if (p != i) nw[k++] = party[p];
            party = nw;
            foreach (Item it in h.items) if (it != null) GiveItem(it);
            h.items.Clear();
            Say(h.name + " leaves the party.");
            if (vm != null && map != null) SyncToVm(gx, gy, dir);
        }

        /// <summary>
        /// Refuses at 7 heroes. The colour cycles through CompanionColors by slot index. Skills and
        /// healthBonus are set before Recompute(true) so derived stats include them. Heroes in slot
        /// index 4 or higher are flagged as companions, and the new hero is appended last.
        /// </summary>
        void CreateHero(string name, int str, int dex, int intel, int spr, int spare, int healthBonus = 0)
        {
            if (party.Length >= 7) return;
            Hero h = Hero.Make(name, CompanionColors[party.Length % CompanionColors.Length], str, dex, intel, spr);
            foreach (var kv in newSkill) h.skills[kv.Key] = kv.Value;
            h.healthBonus = healthBonus;
            h.Recompute(true);
            h.charPoints = spare;
            h.companion = party.Length >= 4;    // the game tops out at 7 all up
            Hero[] nw = new Hero[party.Length + 1];
            Array.Copy(party, nw, party.Length);
            nw[party.Length] = h;
            party = nw;
            Say(h.name + " joins the party.");
            if (vm != null && map != null) SyncToVm(gx, gy, dir);
        }

        // ==== Quick keys: F6 save, F9 load ================================
        static string SaveDir { get { return SaveDirOverride ?? Application.persistentDataPath; } }
        /// <summary>
        /// Slot -1 is the quick save, 0 the autosave, and n maps to save{n}.json, all under
        /// SaveDir.
        /// </summary>
        static string SavePath(int slot)
        { return Path.Combine(SaveDir, slot < 0 ? "quicksave.json" : slot == 0 ? "autosave.json" : "save" + slot + ".json"); }

        /// <summary>
        /// F6 saves and F9 loads, only while no menu is open and no control has keyboard focus.
        /// Failures are logged and reported in game rather than thrown.
        /// </summary>
        void QuickKeys()
        {
            // Only from the map, and not while a menu is up
            if (file == null || slotsOpen || GUIUtility.keyboardControl != 0) return;
            bool save = Input.GetKeyDown(KeyCode.F6), load = Input.GetKeyDown(KeyCode.F9);
            if (!save && !load) return;
            // Loading is also allowed from the title screen; on the title screen other refusals
            // stay silent.
            if (state != State.Explore && !(load && state == State.Title)) { if (state != State.Title) Say("Not now."); return; }
            if (ScriptRunning) { Say("Finish what you are doing first."); return; }
            if (save)
            {
                if (state == State.Title) return;       // nothing to save yet
                try
                {
                    Directory.CreateDirectory(SaveDir);
                    if (reelNoSave) { Say("The tour does not save."); return; }
                    File.WriteAllText(SavePath(-1), JsonUtility.ToJson(Capture()));
                    Say("Quick saved.");
                }
                catch (Exception ex) { Debug.LogWarning("Quick save failed: " + ex.Message); Say("Quick save failed."); }
            }
            else
            {
                try
                {
                    if (!File.Exists(SavePath(-1))) { Say("No quick save yet (F6)."); return; }
                    // Reports success only when ApplySave returns true.
                    if (ApplySave(JsonUtility.FromJson<SaveData>(File.ReadAllText(SavePath(-1))))) Say("Quick loaded.");
                }
                catch (Exception ex) { Debug.LogWarning("Quick load failed: " + ex.Message); Say("Quick load failed."); }
            }
        }

        // ==== Save / load UI ==============================================
        void RefreshSlots()
        {
            // Slot index i reads SavePath(i), so entry 0 is the autosave. An unreadable or broken
            // file leaves its entry null and logs a warning.
            for (int i = 0; i < slotInfo.Length; i++)
            {
                slotInfo[i] = null;
                try
                {
                    if (File.Exists(SavePath(i))) slotInfo[i] = JsonUtility.FromJson<SaveData>(File.ReadAllText(SavePath(i)));
                }
                catch (Exception ex) { Debug.LogWarning("Could not read save " + i + ": " + ex.Message); }
            }
        }
        /// <summary>
        /// True when any slot holds a save, worked out with one RefreshSlots on first read and
        /// cached after that.
        /// </summary>
        bool HasSaves { get { if (!hasSaves.HasValue) { RefreshSlots(); hasSaves = false; foreach (var s in slotInfo) if (s != null) hasSaves = true; } return hasSaves.Value; } }
        /// <summary>
        /// Clears the note and the pending slot confirmation and rereads every slot on each open.
        /// </summary>
        void OpenSlots(bool save) { slotsOpen = true; slotsSave = save; slotNote = ""; confirmSlot = -1; RefreshSlots(); }
    }
}
