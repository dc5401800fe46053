/*
 * Runs the quest dialogs of the four magic masters and a set of named staged scenes. Each master's
 * Open method reads its road's stage from questStage and puts a QuestDlg, with labels and acts
 * paired by index, into questDlg. Accepting a task sets stage 1 and calls a fight method, which
 * stores a follow-up in questFightNext that moves the road to stage 2 and then queues combat. At
 * stage 2 the lesson button leads, through an optional film, to TeachRoad, which grants the
 * school, hands out scrolls, sets stage 3 and autosaves. ReelOld stages scenes by setting vm flags
 * and registers, loading maps, posing the party and driving it through Step and UseItemHere, while
 * ReelGo and ReelFreshScript log state.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

namespace DragonWars
{
    public partial class Game
    {
        /// <summary>
        /// In the code shown here it is only reset to false by ReelOld and written to the log by
        /// ReelGo.
        /// </summary>
        bool namtarSlain;
        /// <summary>
        /// Filled by each Open method and set to null by ReelSettle; a null entry in acts pairs a
        /// button with no action.
        /// </summary>
        QuestDlg questDlg;
        /// <summary>
        /// A single slot, so storing a newer fight's follow-up replaces an older one; in each fight
        /// method here it is the step that moves the road from stage 1 to 2.
        /// </summary>
        System.Action questFightNext;

        /// <summary>
        /// Gate for the Sun, High and Druid masters: it returns true as soon as one living hero has
        /// any Low Magic, so dead heroes don't count and an empty party gives false.
        /// </summary>
        bool PartyKnowsLowMagic()
        {
            foreach (Hero c in party)
                if (c.Alive && c.SkillLv(Skill.LowMagic) > 0) return true;
            return false;
        }

        // ===== The four roads: each master sets a task, the task is a fight, the reward is the school. =====
        void OpenBerengaria()
        {
            // Road stages: 0 untouched, 1 task accepted, 2 fight won, 3 taught by TeachRoad.
            // Stages 0 and 1 share the offer branch and differ only in its text.
            int st = QuestStage("sun");
            const string acolyte = "Berengaria, acolyte of the Sun";
            // The Low Magic test comes first, so a party whose only Low Magic user has died is
            // turned away again even after accepting the task at stage 1.
            if (st <= 1 && !PartyKnowsLowMagic())
                questDlg = new QuestDlg
                {
                    title = acolyte,
                    text = "\"Pilgrims? The temple is not what it was. Mystalvision is no longer himself, and I cannot ask strangers who cannot even light a candle by magic to face what is inside. Learn the low arts first. There is a hedge-wizard in Purgatory who still teaches them.\"",
                    labels = new[] { "Farewell" },
                    acts = new System.Action[] { null }
                };
            else if (st <= 1)
                questDlg = new QuestDlg
                {
                    title = acolyte,
                    text = st == 0
                        ? "\"You know the low arts, then. Listen. Namtar sent cultists into the temple at night to whisper to the High Priest, and now Mystalvision shouts at the sun and punishes us for nothing. They still lurk in the lower sanctum. Drive them out, and he will remember himself. Then he will teach you the Sun, as he taught me.\""
                        : "\"They are still down there, in the lower sanctum. I can hear them praying to the wrong light.\"",
                    labels = new[] { "Go down to the sanctum and drive them out", "Not now" },
                    acts = new System.Action[] { () => { questStage["sun"] = 1; BerengariaFight(); }, null }
                };
            else if (st == 2)
                questDlg = new QuestDlg
                {
                    title = "Mystalvision, High Priest of the Sun",
                    text = "Berengaria leads you up to the atrium, where the High Priest stands blinking, his pointed cap in his hands. \"I... was dreaming,\" he says in his thin, wet voice. \"A voice in the dark. You broke it. Come, children of the walked-out road. The Sun is the school that mends and shines. It will heal you and light your way, and it will burn what is dark in this world. Let me teach you.\"",
                    labels = new[] { "Learn from Mystalvision" },
                    acts = new System.Action[] { MystalvisionTeach }
                };
            else
                questDlg = new QuestDlg
                {
                    title = acolyte,
                    text = "\"The temple breathes again. If you meet anyone who still keeps the old schools alive, tell them the Sun has not gone out. And be careful of the Druids' woods: I hear Enkidu will only face the strong and pure.\"",
                    labels = new[] { "Farewell" },
                    acts = new System.Action[] { null }
                };
        }

        void BerengariaFight()
        {
            // With films allowed, the temple goes through TempleBegin instead, and this method
            // neither stores a follow-up nor queues combat.
            if (FilmsAllowed()) { TempleBegin(); return; }
            // Stored before QueueCombat; setting stage 2 is what makes the next visit open
            // Mystalvision's lesson dialog.
            questFightNext = () =>
            {
                questStage["sun"] = 2;
                Sfx.Play("levelup", 0.7f, 1f);
                Say("The sanctum is empty and silent. Berengaria is waiting in the atrium with Mystalvision.");
            };
            QueueCombat("You descend into the lower sanctum. Robed figures turn from a black altar, whispering.", Bestiary.Surface[2]);
        }

        void MystalvisionTeach()
        {
            // PlayFilm gets the Now method as its follow-up; when films are off or PlayFilm
            // returns false, the lesson is given at once, so it is reached on either path. The
            // other lesson methods repeat this pattern.
            if (!FilmsAllowed() || !PlayFilm("sunroad", MystalvisionTeachNow)) MystalvisionTeachNow();
        }

        void MystalvisionTeachNow()
        {
            TeachRoad("sun", Skill.SunMagic, "Mystalvision", "the Sun", "Heal", "Sun Stroke");
        }

        void OpenUtnapishtim()
        {
            int st = QuestStage("high");
            const string sage = "Utnapishtim the Faraway";
            if (st <= 1 && !PartyKnowsLowMagic())
                questDlg = new QuestDlg
                {
                    title = sage,
                    text = "The ancient man looks up from his cold hearth. \"You found my house, which is a feat. Now go and lose it again. I teach the highest art to those who already hold the lowest, and you hold nothing. Come back with the hedge-wizard's lessons in you.\"",
                    labels = new[] { "Farewell" },
                    acts = new System.Action[] { null }
                };
            else if (st <= 1)
                questDlg = new QuestDlg
                {
                    title = sage,
                    text = st == 0
                        ? "\"I taught Lanac'toor, and I have not forgiven myself. High Magic is power without mercy, and I will not hand it to anyone who has not stood against what it can become. Lanac'toor's old guardians still pace below my house, bound to a master who is dead. Break them, and prove that you carry the art rather than the other way round.\""
                        : "\"They are still below. I hear them keeping their dead master's watch.\"",
                    labels = new[] { "Go below and break the guardians", "Not now" },
                    acts = new System.Action[] { () => { questStage["high"] = 1; UtnapishtimFight(); }, null }
                };
            else if (st == 2)
            {
                // Runs every time this dialog opens at stage 2, before the lesson is taken, not
                // from the lesson itself.
                PlaceEnkidu();
                questDlg = new QuestDlg
                {
                    title = sage,
                    text = "He is waiting by the stairs, leaning on his staff. \"Quiet at last. You did not flinch, and you did not gloat. That is the whole of the lesson, but I will teach you the rest too. Fire, ice, and the things between. Spend them as if each one were your last.\"",
                    labels = new[] { "Learn from Utnapishtim" },
                    acts = new System.Action[] { UtnapishtimTeach }
                };
            }
            else
                questDlg = new QuestDlg
                {
                    title = sage,
                    text = "\"All four roads are open to you now, or soon will be. Walk them carefully. Namtar is not the first to want what you carry.\"",
                    labels = new[] { "Farewell" },
                    acts = new System.Action[] { null }
                };
        }

        void UtnapishtimFight()
        {
            // Unlike the Sun and Druid fights, there is no film path here: the follow-up and the
            // combat are set up directly.
            questFightNext = () =>
            {
                questStage["high"] = 2;
                Sfx.Play("levelup", 0.7f, 1f);
                Say("The guardians fall to dust. Utnapishtim waits at the top of the stairs.");
            };
            QueueCombat("You go below. Pale figures turn in the dark, still keeping Lanac'toor's watch.", Bestiary.Underworld[1]);
        }

        void UtnapishtimTeach()
        {
            if (!FilmsAllowed() || !PlayFilm("highroad", UtnapishtimTeachNow)) UtnapishtimTeachNow();
        }

        void UtnapishtimTeachNow()
        {
            TeachRoad("high", Skill.HighMagic, "Utnapishtim", "High Magic", "Ice Chill", "Elvar's Fire");
        }

        void OpenHollin()
        {
            int st = QuestStage("druid");
            const string druid = "Hollin, the lonely druid";
            if (st <= 1 && !PartyKnowsLowMagic())
                questDlg = new QuestDlg
                {
                    title = druid,
                    text = "\"The wood hums, but you do not hear it. You have no feel for magic at all, have you? Learn the low arts among the bush wizards first. The woods will wait. They have waited for a long time.\"",
                    labels = new[] { "Farewell" },
                    acts = new System.Action[] { null }
                };
            else if (st <= 1)
                questDlg = new QuestDlg
                {
                    title = druid,
                    text = st == 0
                        ? "\"Enkidu does not come to the weak, and he does not come to those who cannot hear the wood. Since the purge, something sour has crept into the grove: the old trees have turned and walk against all who enter. They were guardians once. Show them that the strong and the pure still pass here, and the stones will answer.\""
                        : "\"The trees still walk. Listen. You can hear them from here.\"",
                    labels = new[] { "Walk into the grove and face the trees", "Not now" },
                    acts = new System.Action[] { () => { questStage["druid"] = 1; HollinFight(); }, null }
                };
            else if (st == 2)
                questDlg = new QuestDlg
                {
                    title = "The standing stones",
                    text = "The grove falls still. Hollin leads you to the ring of standing stones, and the earth under your feet begins to hum. Enkidu himself stands among the stones, half man and half beast, and regards you. \"You came with strength, and you left the trees standing. Good. The wood remembers the old ways. Take what the Druids knew: the way of the elements and the beasts.\"",
                    labels = new[] { "Receive Enkidu's gift" },
                    acts = new System.Action[] { EnkiduTeach }
                };
            else
                questDlg = new QuestDlg
                {
                    title = druid,
                    text = "\"Enkidu walks again, if only here. The last road is the hardest: High Magic. Its master Lanac'toor is gone, but they say his teacher Utnapishtim still lives in the Eastern Isles. Ask the sailors.\"",
                    labels = new[] { "Farewell" },
                    acts = new System.Action[] { EnkiduLeaves }
                };
        }

        void HollinFight()
        {
            // The same film-then-follow-up pattern as the lessons, except that here the film plays
            // before the grove fight.
            if (!FilmsAllowed() || !PlayFilm("grove", HollinFightNow)) HollinFightNow();
        }

        void HollinFightNow()
        {
            questFightNext = () =>
            {
                questStage["druid"] = 2;
                Sfx.Play("levelup", 0.7f, 1f);
                Say("The last tree stops. Hollin beckons from the ring of standing stones.");
            };
            QueueCombat("The old trees of the grove close in, their branches creaking like knuckles.", Bestiary.ForText("trees"));
        }

        void EnkiduTeach()
        {
            if (!FilmsAllowed() || !PlayFilm("druidroad", EnkiduTeachNow)) EnkiduTeachNow();
        }

        void EnkiduTeachNow()
        {
            TeachRoad("druid", Skill.DruidMagic, "Enkidu", "the Druid way", "Beast Call", "Greater Healing");
        }

        void OpenMarrow()
        {
            int st = QuestStage("low");
            // Marrow has no Low Magic gate, since he is the one who teaches it. The meeting film
            // is tried only at stage 0, when films are allowed, and only once.
            if (st == 0 && !beatsSeen.Contains("film_marrowmeet") && FilmsAllowed())
            {
                // Marked as seen before PlayFilm, so that when the film hands back to OpenMarrow
                // the check fails and the dialog is built instead of the film replaying.
                beatsSeen.Add("film_marrowmeet");
                // If PlayFilm returns false, control falls through and the dialog opens at once.
                if (PlayFilm("marrowmeet", OpenMarrow)) return;
            }
            const string wizard = "Marrow, hedge-wizard";
            if (st <= 1)
                questDlg = new QuestDlg
                {
                    title = wizard,
                    text = st == 0
                        ? "\"Psst. You, with the walked-out look. Yes, you. I am Marrow, last of the low-art teachers left in Purgatory, and I would teach you gladly, but a swarm of vermin has taken my cellar and I cannot hold a lesson over their chittering. Clear them out and everything I know is yours. It is not much. It is more than you have.\""
                        : "\"Back already? The vermin are still down there. I can hear them. Please.\"",
                    labels = new[] { "Go down to the cellar and clear them out", "Not now" },
                    acts = new System.Action[] { () => { questStage["low"] = 1; MarrowFight(); }, null }
                };
            else if (st == 2)
                questDlg = new QuestDlg
                {
                    title = wizard,
                    text = "\"Silence! Blessed silence! You did it. Sit, sit. The low arts are nothing grand: a little light, a little mending, a little luck. They are the door to everything else, and the door is open to you now. Take these scrolls, and do not tell Namtar's men where you got them.\"",
                    labels = new[] { "Learn from Marrow" },
                    acts = new System.Action[] { MarrowTeach }
                };
            else
                questDlg = new QuestDlg
                {
                    title = wizard,
                    text = "\"The others will not be so easy. Sun, Druid, High: each has a master, and each master will want something. Look in your journal, under The Four Roads. And mind the scrolls: read each one only when you are ready for it.\"",
                    labels = new[] { "Farewell" },
                    acts = new System.Action[] { null }
                };
        }

        void MarrowFight()
        {
            // Looked up by its text name, as the grove's trees are, before the follow-up is
            // stored.
            MonsterType swarm = Bestiary.ForText("a vermin swarm");
            questFightNext = () =>
            {
                questStage["low"] = 2;
                Sfx.Play("levelup", 0.7f, 1f);
                Say("The cellar falls quiet. Marrow is waiting at the top of the stairs.");
            };
            QueueCombat("You go down into Marrow's cellar. Something skitters in the dark.", swarm);
        }

        void MarrowTeach()
        {
            if (!FilmsAllowed() || !PlayFilm("lowroad", MarrowTeachNow)) MarrowTeachNow();
        }

        void MarrowTeachNow()
        {
            TeachRoad("low", Skill.LowMagic, "Marrow", "the low arts", "Mage Light", "Lesser Heal");
        }

        // every living hero who can learn it gets the school; the low arts need nothing before them
        void TeachRoad(string road, Skill skill, string teacher, string lesson, params string[] scrolls)
        {
            // Holds the names of heroes who gain the school now; heroes who already had it are
            // left out of the list but are still refilled below.
            var taught = new List<string>();
            foreach (Hero h in party)
            {
                // Skips dead heroes and, for any school but Low Magic, heroes without Low Magic;
                // when the skill is LowMagic the second test is always false, so every living hero
                // qualifies.
                if (!h.Alive || (skill != Skill.LowMagic && h.SkillLv(Skill.LowMagic) == 0)) continue;
                // Only level 0 becomes 1; a hero who already has the school keeps their level.
                if (h.SkillLv(skill) == 0) { h.skills[skill] = 1; taught.Add(h.name); }
                // Maxima are recomputed and power refilled for every eligible hero, taught or not,
                // so a lesson also fully restores power.
                h.UpdateMaxima();
                h.power = h.maxPower;
            }
            // Every caller passes exactly two scrolls, which matches the fixed wording of the
            // message below.
            foreach (string s in scrolls) GiveScroll(s);
            questStage[road] = 3;
            Sfx.Play("levelup", 0.8f, 1f);
            // With two eligible new learners A and B, Mystalvision's lesson reads "Mystalvision
            // teaches A, B the Sun, and gives you two scrolls."; with no new learner, only the
            // scrolls are mentioned.
            Say(taught.Count > 0
                ? teacher + " teaches " + string.Join(", ", taught) + " " + lesson + ", and gives you two scrolls."
                : teacher + " gives you two scrolls.");
            // Saves last, after stage 3 and the scrolls are in place.
            Autosave();
        }

        // ===== The reel: stages a named scene and drives it through the game's own entry points
        // (Step, UseItemHere, the scene loader), logging the state as it goes. =====
        int ReelMap(int id)
        {
            // Turns a map id into its index in file.maps, which is what LoadMap receives in the
            // reels; Array.FindIndex gives -1 when no map has that id.
            return System.Array.FindIndex(file.maps, m => m.id == id);
        }

        void ReelFreshScript(int mapId)                 // make the engine reload the map's script from scratch
        {
            // The engine record is looked up 70 below the game's map id; the reels pair
            // vm.LoadMap(35) with map 105 and 29 with 99 by the same offset.
            var info = vm.Data.GetMap(mapId - 70);
            // When there is no record, the resource is logged as -1 and nothing is forgotten.
            Debug.Log("[Reel] fresh script for map " + mapId + ": resource " + (info != null ? info.Resource : -1) + ", engine's current " + vm.R[86]);
            if (info != null) vm.Forget(info.Resource);
        }

        void ReelGo()                                   // stage to the scenario's start, all state back to rest
        {
            // Clears reelCard, turns reelShow on and stamps reelInT0 with unscaled time, which
            // keeps counting when Time.timeScale is zero.
            reelCard = null;
            reelShow = true;
            reelInT0 = Time.unscaledTime;
            // Logs position, mode, the vm flags and registers the reels touch, then registers 153
            // through 190 as hex: 38 bytes starting at 153.
            Debug.Log("[Reel] go: map " + (map != null ? map.id : -1) + " at " + gx + "," + gy + " dir " + dir + " state " + state + " arena " + arenaOn + " hall " + hallOn
                + " script " + ScriptRunning + " finale " + FinaleLock
                + " f36 " + vm.GetFlag(36, 153) + " f109 " + vm.GetFlag(109, 153) + " f110 " + vm.GetFlag(110, 153) + " f33 " + vm.GetFlag(33, 153) + " f34 " + vm.GetFlag(34, 153)
                + " r185 " + vm.R[185] + " r186 " + vm.R[186] + " r187 " + vm.R[187] + " slain " + namtarSlain + " final " + QuestStage("final")
                + " R153-190 " + System.BitConverter.ToString(vm.R, 153, 38));
            // The second log line is deferred to a coroutine, so the Step or UseItemHere call that
            // follows ReelGo in each reel has run first.
            StartCoroutine(ReelGoAfter());
        }

        IEnumerator ReelGoAfter()           // one frame later: whatever the staging step itself set off has spoken
        {
            // Two null yields wait two frames; the last log entry, or an empty string when the log
            // is empty, shows what was said.
            yield return null;
            yield return null;
            Debug.Log("[Reel] after trigger: at " + gx + "," + gy + " state " + state + " hall " + hallOn + " kind " + hallKind + " script " + ScriptRunning + " said: " + (log.Count > 0 ? log[log.Count - 1] : ""));
        }

        IEnumerator ReelSettle(float s = 1.5f)   // let the staged scene's own scripts run to their waits, then put the screen in order for the viewer
        {
            // A realtime wait, so the settle time holds even when timeScale is zero.
            yield return new WaitForSecondsRealtime(s);
            // Any script the staging set off is aborted and the mode forced to Explore before the
            // reel poses the party.
            AbortScript(); state = State.Explore;
            beatOpenFlag = false; questDlg = null;         // close whatever painted over the freshly staged scene
        }

        IEnumerator ReelOld(string id)
        {
            // Carry-over happens only for namtar right after a reel that left reelKeep set while
            // still on the final battle map, and only gemcall sets it.
            bool carryOn = id == "namtar" && reelKeep && map != null && map.id == FinalBattleMapId;
            // Cleared at once, so a carry-over serves just the one reel that follows.
            reelKeep = false;
            // Fresh reels strip Remains and "Dead Body" items from every hero and reset finaleBusy
            // and namtarSlain; the null check passes over items with no name.
            if (id != "pit" && !carryOn)                // the pit reel carries the party's deaths over; the others start fresh
            { foreach (Hero c in party) c.items.RemoveAll(it => it.name == RemainsName || (it.name != null && it.name.StartsWith("Dead Body"))); finaleBusy = false; namtarSlain = false; }
            switch (id)
            {
                case "council":
                {
                    // Council and tunnel clear the same flags, except that only council also
                    // clears 35.
                    foreach (int f in new[] { 36, 109, 110, 35, 33, 34 }) vm.SetFlag(f, 153, false);
                    // Each reel loads the engine map first, then the game map by index, and
                    // settles before Pose, so the party is posed after the staging scripts are
                    // stopped.
                    vm.LoadMap(35); LoadMap(ReelMap(105), 7, 4); yield return ReelSettle(2f);
                    Pose(7, 4, 0);
                    yield return new WaitForSecondsRealtime(0.5f);
                    ReelGo(); Step(0);
                    // Apart from the start tile and flag 35, council and tunnel differ only in
                    // this predicate, true versus false.
                    yield return ReelDrive(240f, t => true, null, 7f, -1);
                    break;
                }
                case "tunnel":
                {
                    foreach (int f in new[] { 36, 109, 110, 33, 34 }) vm.SetFlag(f, 153, false);
                    vm.LoadMap(35); LoadMap(ReelMap(105), 6, 5); yield return ReelSettle(2f);
                    Pose(6, 5, 0);
                    yield return new WaitForSecondsRealtime(0.5f);
                    ReelGo(); Step(0);
                    yield return ReelDrive(240f, t => false, null, 7f, -1);
                    break;
                }
                case "ridge":
                {
                    vm.LoadMap(29); LoadMap(ReelMap(99), 2, 6);
                    // The ridge flags are set after both loads, while council and tunnel clear
                    // theirs before loading.
                    vm.SetFlag(36, 153, true); vm.SetFlag(33, 153, false); vm.SetFlag(34, 153, false);
                    yield return ReelSettle(2f);
                    Pose(2, 6, 1);
                    yield return new WaitForSecondsRealtime(0.8f);
                    ReelGo(); Step(1);
                    yield return ReelDrive(420f, t => true, null, 6f, -1);
                    break;
                }
                case "court":
                {
                    // Sets the bit worth 32 and clears the bit worth 16 in register 154, since 239
                    // is 255 minus 16.
                    vm.R[154] |= 32; vm.R[154] &= 239;
                    LoadMap(ReelMap(84), -1, -1); yield return ReelSettle(1.5f);
                    // Any copy of the chained Mushroom is removed before one is added, so the lead
                    // hero holds exactly one and it is the last item.
                    Pose(5, 9, 0);
                    { string mn = ChainTemplate("Mushroom"); party[0].items.RemoveAll(it => it.name == mn); party[0].items.Add(new Item { name = mn }); }
                    yield return new WaitForSecondsRealtime(0.4f);
                    // Count - 1 indexes the Mushroom just added, used by the first hero through
                    // the normal item path.
                    ReelGo(); UseItemHere(0, party[0].items.Count - 1);
                    // Unlike most reels, ReelDrive gets a chooser here, and it answers '2' to
                    // every prompt.
                    yield return ReelDrive(300f, t => true, t => '2', 7f, -1);
                    break;
                }
                case "hive":
                {
                    // Before the hive loads, all Dragon Gems are taken from every hero and bit 64
                    // of register 170 and the low two bits of 185 are cleared.
                    foreach (Hero h in party) h.items.RemoveAll(it => it.name != null && it.name.StartsWith("Dragon Gem"));
                    vm.R[170] = (byte)(vm.R[170] & ~64); vm.R[185] = (byte)(vm.R[185] & ~3);
                    LoadMap(ReelMap(102), -1, -1); yield return ReelSettle(1.5f);
                    vm.R[185] = (byte)(vm.R[185] & ~3);              // the stage-entry scripts set these bits again on every visit: strip them once more
                    Pose(6, 5, 0); ReelGo();
                    yield return new WaitForSecondsRealtime(2.2f);
                    // After 2.2 s at 6,5 the party is moved one tile to 6,4 before stepping.
                    Pose(6, 4, 0);
                    yield return new WaitForSecondsRealtime(1.2f);
                    Step(0);
                    yield return ReelDrive(300f, t => true, null, 9f, -1);
                    break;
                }
                case "gemcall":
                {
                    vm.LoadMap(27); LoadMap(ReelMap(FinalBattleMapId), 23, 26); yield return ReelSettle(1.5f);
                    // Done after ReelSettle has aborted the running script, so the map's script is
                    // next loaded fresh.
                    ReelFreshScript(FinalBattleMapId);
                    Pose(23, 26, 2);
                    yield return new WaitForSecondsRealtime(0.4f);
                    { string gem = ChainTemplate("Dragon Gem"); party[0].items.RemoveAll(it => it.name == gem); party[0].items.Add(new Item { name = gem }); }
                    // The gem is placed the same way as the Mushroom; then bit 64 of register 170,
                    // which the hive reel clears, is set and bit 128 of 186 is cleared.
                    vm.R[170] |= 64; vm.R[186] &= 127;
                    ReelGo(); UseItemHere(0, party[0].items.Count - 1);
                    yield return ReelDrive(480f, t => true, null, 7f, -1);
                    // Set only if the drive ended on the final battle map, which lets a namtar
                    // reel started next continue from here.
                    reelKeep = map != null && map.id == FinalBattleMapId;
                    break;
                }
                case "namtar":
                {
                    if (!carryOn)
                    {
                        vm.LoadMap(27); LoadMap(ReelMap(FinalBattleMapId), 23, 28); yield return ReelSettle(1.5f);
                        ReelFreshScript(FinalBattleMapId);
                        Pose(23, 28, 2);
                        // Fresh staging sets register 185 to 1 and 186 to 128 and clears 187 and
                        // 62; a carried-over run keeps whatever gemcall left there.
                        vm.R[185] = 1; vm.R[186] = 128; vm.R[187] = 0; vm.R[62] = 0;
                        yield return new WaitForSecondsRealtime(0.4f);
                    }
                    // With carry-over, the script is refreshed only when none is running, so a
                    // live script left by gemcall continues.
                    if (carryOn && !ScriptRunning) ReelFreshScript(FinalBattleMapId);
                    ReelGo();
                    // Steps in direction 2 up to eight times, 1.6 s apart, and stops once the mode
                    // leaves Explore, an arena opens or a script starts; a finishing script is
                    // closed after each wait.
                    for (int i = 0; i < 8 && state == State.Explore && !arenaOn && !ScriptRunning; i++) { Step(2); yield return new WaitForSecondsRealtime(1.6f); if (scriptFinishing) FinishScript(); }
                    // Prompts containing "Who will" get '1' and every other prompt 'A'; this is
                    // the one reel that passes the final battle map id instead of -1.
                    yield return ReelDrive(420f, t => true, t => t.Contains("Who will") ? '1' : 'A', 8f, FinalBattleMapId);
                    break;
                }
                case "pit":
                {
                    yield return ReelPit();
                    break;
                }
                // An unknown id only logs and ends the coroutine, after the item cleanup above has
                // already run.
                default: Debug.Log("[Reel] no such scene " + id); break;
            }
        }
    }
}
