using System.Collections;
using System.IO;
using System.Text.RegularExpressions;
using DragonWars.Vm;
using UnityEngine;

namespace DragonWars
{
    public partial class Game : MonoBehaviour
    {
        const float LandingZ0 = 28.6f;
        const float LandingZ1 = 40.6f;
        const string RemainsName = "Remains";
        bool creditsOpen;
        int reelAskShot;
        bool selfTestRun;
        bool videoRun;

        // the ridge stair: one step every 1.2 units from z = 7, each 0.2 lower
        private static float RidgeStairTop(float z)
        {
            // Each 1.2 units of z past 7 is one step: z = 9.5 gives floor(2.5 / 1.2) = 2, so -0.6.
            // Below 7 the index clamps to step 0, and past the last step it clamps to step
            // StairSteps - 1.
            int i = Mathf.Clamp(Mathf.FloorToInt((z - 7f) / 1.2f), 0, StairSteps - 1);
            return -0.2f * (i + 1);
        }
        // where the ridge stands: the slope, the stairs up to the home landings
        // at -3.6, the country
        private static float RidgeFootY(float x, float z)
        {
            if (z <= 7f) return 0f;
            // The stair is checked before the landing, so the strip |x| <= 3.9 reads stairs below
            // LandingZ0 and -3.6 from there to LandingZ1.
            if (Mathf.Abs(x) <= 3.9f && z < LandingZ0) return RidgeStairTop(z);
            if (Mathf.Abs(x) <= 3.9f && z <= LandingZ1) return -3.6f;
            return RidgeH(x, z);
        }
        private static float RidgeSm(float t)
        {
            t = Mathf.Clamp01(t);
            // Smoothstep: t = 0.5 gives 0.5, and values outside 0..1 clamp to the ends.
            return t * t * (3f - 2f * t);
        }
        // where the ridge stands: the slope down, then the gentle rise behind it,
        // with a little noise
        private static float RidgeH(float x, float z)
        {
            if (z <= 7f) return 0f;
            // The drop a reaches its full -7 at z = 30, where the rise b starts. b reaches its
            // full 23 at z = 140, so the far ground sits near 16.
            float a = RidgeSm((z - 7f) / 23f);
            float b = RidgeSm((z - 30f) / 110f);
            // PerlinNoise gives about 0..1, so this adds roughly ±2. It fades in over the 25 units
            // past z = 7, so the edge at z = 7 stays at 0.
            float n = (Mathf.PerlinNoise(x * 0.035f + 11f, z * 0.035f + 3f) - 0.5f) * 4f
                     * Mathf.Clamp01((z - 7f) / 25f);
            return -7f * a + 23f * b + n;
        }
        // the way up is due at (3, 6) on its map while the arena is off and
        // flag 36 is set but flags 33 and 34 are not
        private bool RidgeDue(int x, int y)
        {
            return map != null && map.id == 99 && x == 3 && y == 6 && !arenaOn
                && vm.GetFlag(36, 153) && !vm.GetFlag(33, 153) && !vm.GetFlag(34, 153);
        }

        // --- TOUR DRIVER -------------------------------
        // Drives the game by itself: answers the script's asks, ends fights
        // after a dwell, takes the open card's first action. A timer ends the
        // run, and an idle game ends it early.
        private System.Collections.IEnumerator ReelDrive(float timeout,
            System.Func<string, bool> yes, System.Func<string, char> menu,
            float fightDwell = 7f, int onlyMap = -1)
        {
            string sameAsk = null; int sameAskN = 0;  // the re-asks
            float t0 = Time.unscaledTime, idle = 0f, askT = -1f, fightT = -1f, dlgT = -1f, finT = -1f;
            if (selfTestRun) fightDwell = 2f;   // the soak fights short
            string askText = null; // the current ask
            while (Time.unscaledTime - t0 < timeout)
            {
                yield return null;
                float now = Time.unscaledTime;
                if (Input.GetKeyDown(KeyCode.F10) || creditsOpen) break; // F10 or the credits end the drive
                // in the video the party does not die: a defeat respawns, a fight heals
                if (videoRun)
                {
                    if (state == State.Defeat) { Debug.Log("[Reel] the party fell; mended"); Respawn(); continue; }
                    else if (state == State.Combat)
                        foreach (Hero h in party) { if (h.health < h.maxHealth / 2) h.health = h.maxHealth; if (h.stun < h.maxStun / 2) h.stun = h.maxStun; }
                }
                bool busyVerb = hallOn || arenaOn || pitOn || filmOn
                    || state != State.Explore || questDlg != null;
                // Exploring any other map counts as idle, so leaving the map ends the drive after
                // 3 s.
                if (onlyMap >= 0 && map != null && map.id != onlyMap && state == State.Explore)
                    busyVerb = false;
                // More than 3 s with nothing to drive ends the run early. Any busy frame resets
                // the count.
                if (!busyVerb) { if ((idle += Time.unscaledDeltaTime) > 3f) break; continue; }
                idle = 0f;
                // The ask timer restarts after a cinematic, so no ask is answered before it has
                // been shown.
                if (filmOn || hallCine || arenaCine || nergalBusy) { askT = -1f; continue; }
                // a fight: after the dwell the foes drop
                if (state == State.Combat)
                {
                    if (fightT < 0) fightT = now;
                    // A fight ends at the dwell if nothing is busy, and at dwell + 5 s regardless.
                    // With the default 7, that is at 7 s or at the latest 12 s.
                    if (now - fightT > fightDwell && (!busy || now - fightT > fightDwell + 5f))
                    { foreach (var m in foes) m.hp = 0; Victory(); fightT = -1f; }
                    continue;
                }
                fightT = -1f;
                // an open card: read it, then take its first action
                if (questDlg != null)
                {
                    if (dlgT < 0) dlgT = now;
                    if (now - dlgT > (selfTestRun ? 1.5f : videoRun ? ReadSecs(questDlg.text, 8f, 24f) : 8f))
                    {
                        // The action is taken before the card is cleared and run after it, so a
                        // card that the action opens is kept.
                        var a = questDlg.acts != null && questDlg.acts.Length > 0 ? questDlg.acts[0] : null;
                        questDlg = null; dlgT = -1f;
                        if (a != null) a();
                    }
                    continue;
                }
                dlgT = -1f;
                // While this hall runs, asks and script endings are left alone.
                bool catching = hallOn && hallKind == 6; // the late hall drains by itself
                if (state == State.Script && sh != null)
                {
                    if (sh.Pending == (int)ScriptHost.P.None)
                    {
                        // either the finished script or scriptFinishing alone ends it
                        if ((sh.Finished || scriptFinishing) && !catching)
                        {
                            if (finT < 0) finT = now;
                            // The script ends only after 3.5 s (1 s in the soak) of staying
                            // finished. A pending ask resets finT.
                            if (now - finT > (selfTestRun ? 1f : 3.5f)) { FinishScript(); finT = -1f; }
                        }
                        askT = -1f;
                        continue;
                    }
                    finT = -1f;
                    if (sh.Pending < 0 || sh.Pending == (int)ScriptHost.P.Reel || catching)
                    { askT = -1f; continue; }
                    string ask = sh.Snapshot() ?? "";
                    // A changed ask text restarts its wait.
                    if (askT < 0 || ask != askText) { askT = now; askText = ask; }
                    // the ask time: short in the soak, read out in the video
                    float askWait = selfTestRun ? 1.2f : videoRun ? ReadSecs(ask, 4f, 26f)
                        : Mathf.Clamp(3f + ask.Length / 22f, 4f, 11f);
                    if (now - askT < askWait) continue;
                    if (sh.Pending == (int)ScriptHost.P.YesNo)
                        sh.YesAnswer = yes == null || yes(ask);
                    else if (sh.Pending == (int)ScriptHost.P.KeyMenu)
                        sh.KeyAnswer = 0x80 | (menu == null ? 'A' : menu(ask));
                    else sh.KeyAnswer = 0x80 | '\r'; // a bare pause: acknowledge
                    // sameAskN counts repeats after the first showing. The fourth identical ask is
                    // escaped, and the seventh aborts the script without release.
                    if (ask == sameAsk) sameAskN++; else { sameAsk = ask; sameAskN = 0; }
                    if (sameAskN >= 3) sh.KeyAnswer = 0x80 | 0x1B; // a repeated ask: escape
                    // a "which item" question with an empty list: escape
                    if (ask.Contains("Which item") && Regex.IsMatch(ask, @"A\)\s*(\(\d+\))?\s*$"))
                    { Debug.Log("[Reel] EMPTY loot list"); sh.KeyAnswer = 0x80 | 0x1B; }
                    if (selfTestRun) yield return ShotTo("E:/Unity/DragonWars/Tour/reelask_" + (reelAskShot++).ToString("00") + ".png");
                    if (sameAskN >= 6) // stuck: say what it keeps asking and give up
                    {
                        Debug.Log("[Reel] STUCK on: " + ask.Replace('\n', ' ').Replace('\r', ' '));
                        AbortScript(); state = State.Explore; break;
                    }
                    Debug.Log("[Reel] ask (" + sh.Pending + "): " + ask.Replace('\n', ' ').Replace('\r', ' ') + " -> "
                        + (sh.Pending == (int)ScriptHost.P.YesNo ? sh.YesAnswer.ToString() : "0x" + sh.KeyAnswer.ToString("x2")));
                    sh.Release(); askT = -1f; continue;
                }
                if (scriptFinishing && !catching)
                {
                    if (finT < 0) finT = now;
                    if (now - finT > (selfTestRun ? 1f : 3.5f)) { FinishScript(); finT = -1f; }
                }
            }
            Debug.Log("[Reel] drive over after " + (Time.unscaledTime - t0).ToString("0.0") + " s"
                + (Time.unscaledTime - t0 >= timeout ? " (TIMEOUT)" : "") + ", state " + state
                + " hall " + hallOn + " kind " + hallKind + " pending " + (sh != null ? sh.Pending : -9));
        }
        // --- THE PIT: the final map, the remains, the walk to the brink and the credits ---
        private System.Collections.IEnumerator ReelPit()
        {
            finaleAuto = true;
            vm.LoadMap(18);
            LoadMap(ReelMap(FinalMapId), 20, 12);
            yield return ReelSettle(2f);
            Pose(20, 13, 2);
            Debug.Log("[Reel] pit before: remains " + HasRemains() + " final " + QuestStage("final"));
            // Any remains are dropped and the stage reset before NamtarRemainsFound, so the finale
            // always starts from the same point.
            foreach (var h in party) h.items.RemoveAll(it => it.name == RemainsName);
            questStage["final"] = 0;
            NamtarRemainsFound();
            cardQueue.Clear(); beatOpenFlag = false;
            if (!HasRemains())
            {
                // This needs party[0] to hold at least one item. The last one is dropped to make
                // room.
                party[0].items.RemoveAt(party[0].items.Count - 1); // make room
                party[0].items.Add(new Item { name = RemainsName });
            }
            Debug.Log("[Reel] pit after: remains " + HasRemains() + " final " + QuestStage("final"));
            ReelGo();
            StartCoroutine(FinaleRitual());
            float t0 = Time.unscaledTime;
            // wait until the Pit is open and no card is pending
            while (Time.unscaledTime - t0 < 90f && (!pitOn || beatOpenFlag || cardQueue.Count > 0 || pitPhase != PitPhase.Walk)) yield return null;
            if (!pitOn) { Debug.Log("[Reel] the Pit did not open"); yield break; }
            yield return new WaitForSecondsRealtime(3f);
            // the walk to the brink
            Vector3 rp = new Vector3(0, 0, -72.2f); pitInLedge = false; pitYaw = 0f; pitPitch = 3f;
            float walked = 0f;
            while (rp.z < -9.3f && walked < 60f && pitOn && pitPhase == PitPhase.Walk)
            { float s = 42f / 10f * Time.unscaledDeltaTime;
              walked += Time.unscaledDeltaTime;
              // the walk across the deck (clamped, as the game clamps)
              while (s > 0f && rp.z < -9.3f) { float d = Mathf.Min(0.07f, s); rp = PitClamp(rp, rp + new Vector3(0, 0, d)); s -= d; }
              // The eye is 1.7 above the ground.
              pitPos = new Vector3(rp.x, PitH(rp.x, rp.z) + 1.7f, rp.z);
              // past the lip the hero is on the ledge
              if (pitInLedge && pitPos.z > -12.6f && pitPos.y > 6.5f) pitPhase = PitPhase.Ledge;
              yield return null; }
            // the hero stands and looks
            pitYaw = 0f; pitPitch = 12f;
            yield return new WaitForSecondsRealtime(3f);
            // the aim / throw loop runs by itself until the credits open
            pitAutoThrow = true;
            t0 = Time.unscaledTime;
            while (Time.unscaledTime - t0 < 240f && !creditsOpen) yield return null;
            Debug.Log("[Reel] pit: credits " + creditsOpen + " thrown " + pitThrown + " phase " + pitPhase);
            if (selfTestRun && creditsOpen)
            {
                // With 30 lines this is 6 + 27 + 4 = 37 s. The shots fall 31 s and 38.5 s after
                // creditsStart.
                float creditsEnd = 6f + CreditLines.Length * 0.9f + 4f;
                while (creditsOpen && Time.unscaledTime - creditsStart < creditsEnd - 6f) yield return null;
                if (creditsOpen) yield return ShotTo("E:/Unity/DragonWars/Tour/reel_credits_0.png");
                while (creditsOpen && Time.unscaledTime - creditsStart < creditsEnd + 1.5f) yield return null;
                if (creditsOpen) yield return ShotTo("E:/Unity/DragonWars/Tour/reel_credits_1.png");
            }
            t0 = Time.unscaledTime;
            while (Time.unscaledTime - t0 < 180f && creditsOpen) yield return null;
        }
        private System.Collections.IEnumerator ReelAllTour(string logPath, string flag)
        {
            string only = null;
            int fa = flag.IndexOf("filmall:");
            // The 8 skips "filmall:". Only the first word after it is kept: "filmall:pit x" gives
            // "pit".
            if (fa >= 0) only = flag.Substring(fa + 8).Trim().Split(new char[] { ' ', '\n', '\r' })[0];
            // the reel's own trace: [Reel] lines, errors and exceptions only
            Application.logMessageReceived += (string msg, string stack, LogType type) =>
            {
                if (msg.StartsWith("[Reel]") || type == LogType.Exception || type == LogType.Error)
                    File.AppendAllText(logPath, type + " " + msg + (type == LogType.Exception ? " :: " + stack.Replace('\n', ' ') : "") + System.Environment.NewLine);
            };
            yield return ReelFromLaunch(only);
        }
    }
}
