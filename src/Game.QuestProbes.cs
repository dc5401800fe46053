/*
 * Scripted probes that drive the game and log what happens, each a coroutine that appends text
 * lines to the file at logPath and may save screenshots. Three tours (TourDruid, TourHighMagic,
 * TourMarrow) share one pattern. They load a map, stand the party on the quest giver's cell, take
 * the first dialogue choice, and wait for combat. Then they zero every foe's health, call Victory
 * and log the quest stage, skills and items. ProbeHealers and ProbeCloset bypass the scene and run
 * map event scripts directly in a DwVm with a HealHost. They seed its registers and party memory,
 * then compare the memory or the host's flags before and after each run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using DragonWars.Vm;
using UnityEngine;

namespace DragonWars
{
public partial class Game : MonoBehaviour
{
    /// <summary>
    /// Tours the quest on the map whose id is 93. Every skill change and dialogue choice is made
    /// here, so the log shows only what the quest itself grants.
    /// </summary>
    IEnumerator TourDruid (string logPath)
    {
        void Note (string line) => File_Append (logPath, line);
        // FindIndex returns the array index, not the id, because LoadMap takes an index.
        int idDruid = System.Array.FindIndex (  file.maps, m => m.id == 93 );
        state = State.Explore;
        SetPaused (false);
        sheetOpen = placesOpen = false;
        questStage.Clear ();
        // Removes both skills from every hero and then gives the fourth hero LowMagic level 1. Any
        // DruidMagic level logged at the end must therefore come from the quest.
        foreach ( Hero h in party )
        {
            h.skills.Remove (Skill.LowMagic);
            h.skills.Remove (Skill.DruidMagic);
        }
        party [3].skills [Skill.LowMagic] = 1;
        LoadMap (idDruid, -1, -1);
        // Realtime waits still advance while the game is paused and give LoadMap a second to place
        // quest folk before questFolk is read.
        yield return new WaitForSecondsRealtime (1);
        tourHideHud = false;
        beatOpenFlag = false;
        // Marks every beat as seen so no story beat opens on top of the quest dialogue.
        foreach ( Beat bt in Beats ) beatsSeen.Add (bt.id);
        int cellDruid = -1;
        // Keeps the last key enumerated, so with several quest folk only one is toured. If
        // questFolk is empty the value stays -1 and the tour stops.
        foreach ( KeyValuePair<int, string> kd in questFolk ) cellDruid = kd.Key;
        if ( cellDruid < 0 )
        {
            Note ("druid: not placed");
            yield break;
        }
        // The key is a row-major cell index: with a width of 16, cell 37 gives x 5, y 2.
        Pose (cellDruid % map.width, cellDruid / map.width, 0);
        yield return new WaitForSecondsRealtime (0.8f);
        Note ("druid: offer -> " + (questDlg != null ? questDlg.labels [0] : "no dialogue"));
        yield return ShotTo ("E:/Unity/DragonWars/Tour/druid_offer.png");
        if ( questDlg == null ) yield break;
        PickQuest (0);
        // Polls every 0.1 s until combat starts or roughly 6 s of realtime pass, whichever comes
        // first. The log line after it shows which happened.
        for ( float wait = 0 ; wait < 6 && state != State.Combat ; wait += 0.1f ) yield return new WaitForSecondsRealtime (0.1f);
        Note ("druid: state " + state + " first " + (foes.Count > 0 ? foes [0].type.name : "-") + " stage " + QuestStage ("druid"));
        // Sets every foe's hp to 0 and calls Victory, so the reward path runs without fighting
        // turns. This also happens when no combat started and foes is empty.
        foreach ( Monster m in foes ) m.hp = 0;
        Victory ();
        // Clears the remembered quest cell before the one-second wait. The line after the wait
        // logs whether a reward dialogue is then open.
        questLastCell = -1;
        yield return new WaitForSecondsRealtime (1);
        Note ("druid: stage " + QuestStage ("druid") + " dialogue " + (questDlg != null ? questDlg.title : "none"));
        yield return ShotTo ("E:/Unity/DragonWars/Tour/druid_reward.png");
        if ( questDlg != null ) PickQuest (0);
        yield return new WaitForSecondsRealtime (0.5f);
        foreach ( Hero h in party ) Note ("druid: " + h.name + " druid " + h.SkillLv (Skill.DruidMagic) + " items " + h.items.Count);
        Note ("druid: stage " + QuestStage ("druid"));
    }

    /// <summary>
    /// For every map, runs the script of each distinct event code four times, once per host mode.
    /// It logs each run that leaves the summed Health or Stun higher than before and counts events
    /// whose runs set host.Healer.
    /// </summary>
    IEnumerator ProbeHealers (string logPath)
    {
        HealHost host = new HealHost ();
        DwVm vm = new DwVm (dwData, host);
        int events = 0, healerEvents = 0, raisedRuns = 0;
        foreach ( MapData map in file.maps )
        {
            // The VM addresses maps by slot, taken as the map id minus 70. ProbeCloset derives its
            // slot the same way.
            int slot = map.id - 70;
            var cells = new Dictionary <int, Vector2Int> ();
            // Scans rows from y 0 and keeps only the first cell found for each nonzero event code,
            // so each code runs once per mode.
            for (int y = 0 ; y < map.height ; y++) for (int x = 0 ; x < map.width ; x++)
            {
                int code = map.Byte2 (x, y);
                if (code != 0 && ! cells.ContainsKey (code)) cells [code] = new Vector2Int (x, y);
            }
            foreach ( var cell in cells )
            {
                bool healer;
                events++;
                healer = false;
                for (int mode = 0 ; mode < 4 ; mode++)
                {
                    host.Mode = mode;
                    host.Text.Length = 0;
                    // Host flags and text are shared across runs, so they are cleared before every
                    // run. Otherwise one run's output would leak into the next.
                    host.Healer = host.Shop = host.Tavern = host.Fight = host.Door = false;
                    int healthBefore = 0, stunBefore = 0, goldBefore = 0, healthAfter = 0, stunAfter = 0, goldAfter = 0;
                    try
                    {
                        vm.Reset ();
                        vm.MaxSteps = 30000;
                        vm.LoadMap (slot);
                        vm.R [2] = (byte) slot;
                        vm.R [31] = 4;
                        // Row 0 of the VM counts from the other edge of the map: with a height of
                        // 16, cell y 3 is passed as 13.
                        vm.R [0] = (byte) (map.height - 1 - cell.Value.y);
                        vm.R [1] = (byte) cell.Value.x;
                        vm.R [62] = 0;
                        vm.R [63] = (byte) cell.Key;
                        for (int i = 0 ; i < 4 ; i++)
                        {
                            int at = i * MemberSize;
                            // Each of the four members gets the six characters of "Hero 1" with
                            // the high bit set on every byte.
                            for (int k = 0 ; k < 6 ; k++) vm.PartyMem [at + k] = (byte) ("Hero 1" [k] | 128);
                            // Each member starts with 2 in the field at offset 20 and 1 at offset
                            // 24, which are the fields summed as health and stun. Before a run the
                            // totals are therefore 8 and 4.
                            SetU16 (vm.PartyMem, at + 20, 2);
                            SetU16 (vm.PartyMem, at + 22, 40);
                            SetU16 (vm.PartyMem, at + 24, 1);
                            SetU16 (vm.PartyMem, at + 26, 20);
                            vm.PartyMem [at + 79] = 1;
                        }
                        vm.PartyMem [GoldOff] = 244;
                        vm.PartyMem [86] = 1;
                        for (int i = 0 ; i < 4 ; i++)
                        {
                            healthBefore += U16 (vm.PartyMem, i * MemberSize + 20);
                            stunBefore += U16 (vm.PartyMem, i * MemberSize + 24);
                        }
                        goldBefore = U16 (vm.PartyMem, GoldOff);
                        // Event code n runs in slot n + 1. ProbeCloset's extra key -1 therefore
                        // runs slot 0.
                        vm.RunSlot (cell.Key + 1);
                    }
                    catch (System.Exception)
                    {
                    }
                    // Read after the try block, so a run that threw partway still has its memory
                    // changes compared.
                    for (int i = 0 ; i < 4 ; i++)
                    {
                        healthAfter += U16 (vm.PartyMem, i * MemberSize + 20);
                        stunAfter += U16 (vm.PartyMem, i * MemberSize + 24);
                    }
                    goldAfter = U16 (vm.PartyMem, GoldOff);
                    if (host.Healer) healer = true;
                    if (healthAfter > healthBefore || stunAfter > stunBefore)
                    {
                        raisedRuns++;
                        string text = host.Text.ToString ().Replace ("\r", " ").Replace ("\n", " ");
                        string again = "";
                        if (mode == 0)
                        {
                            try
                            {
                                // The second visit skips vm.Reset and restores only health and
                                // stun. Whatever else the first run wrote stays in VM memory, and
                                // the log shows the summed health after a repeat visit from 8.
                                for (int i = 0 ; i < 4 ; i++)
                                {
                                    SetU16 (vm.PartyMem, i * MemberSize + 20, 2);
                                    SetU16 (vm.PartyMem, i * MemberSize + 24, 1);
                                }
                                int health = 0;
                                vm.RunSlot (cell.Key + 1);
                                for (int i = 0 ; i < 4 ; i++) health += U16 (vm.PartyMem, i * MemberSize + 20);
                                again = ", a second visit: health 8->" + health;
                            }
                            catch (System.Exception)
                            {
                                again = ", a second visit threw";
                            }
                        }
                        // The script text is flattened to one line and cut to 200 characters so
                        // each run stays one log line.
                        File_Append (logPath, "HEAL map " + map.id + " cell " + cell.Value.x + "," + cell.Value.y + " event " + cell.Key + " mode " + mode + again + (host.Healer ? " (healer routine)" : "") + ": health " + healthBefore + "->" + healthAfter + ", stun " + stunBefore + "->" + stunAfter + ", gold " + goldBefore + "->" + goldAfter + " | " + (text.Length > 200 ? text.Substring (0, 200) : text));
                    }
                }
                if (healer)
                {
                    healerEvents++;
                    File_Append (logPath, "healer routine on map " + map.id + " event " + cell.Key);
                }
            }
            // Yields once per map so the scan spreads over frames.
            yield return null;
        }
        File_Append (logPath, "healprobe done: " + events + " events, " + healerEvents + " healer events, " + raisedRuns + " runs that raised Health or Stun");
    }

    /// <summary>
    /// Same tour as TourDruid on the map whose id is 101, checking HighMagic instead of DruidMagic
    /// and taking no reward screenshot.
    /// </summary>
    IEnumerator TourHighMagic (string logPath)
    {
        void Note (string line) => File_Append (logPath, line);
        int idBreen = System.Array.FindIndex (  file.maps, m => m.id == 101 );
        state = State.Explore;
        SetPaused (false);
        sheetOpen = placesOpen = false;
        questStage.Clear ();
        foreach ( Hero h in party )
        {
            h.skills.Remove (Skill.LowMagic);
            h.skills.Remove (Skill.HighMagic);
        }
        party [3].skills [Skill.LowMagic] = 1;
        LoadMap (idBreen, -1, -1);
        yield return new WaitForSecondsRealtime (1);
        tourHideHud = false;
        beatOpenFlag = false;
        foreach ( Beat bt in Beats ) beatsSeen.Add (bt.id);
        int cellBreen = -1;
        foreach ( KeyValuePair<int, string> kb in questFolk ) cellBreen = kb.Key;
        if ( cellBreen < 0 )
        {
            Note ("high: not placed");
            yield break;
        }
        Pose (cellBreen % map.width, cellBreen / map.width, 0);
        yield return new WaitForSecondsRealtime (0.8f);
        Note ("high: offer -> " + (questDlg != null ? questDlg.labels [0] : "no dialogue"));
        yield return ShotTo ("E:/Unity/DragonWars/Tour/high_offer.png");
        if ( questDlg == null ) yield break;
        PickQuest (0);
        for ( float wait = 0 ; wait < 6 && state != State.Combat ; wait += 0.1f ) yield return new WaitForSecondsRealtime (0.1f);
        Note ("high: state " + state + " first " + (foes.Count > 0 ? foes [0].type.name : "-") + " stage " + QuestStage ("high"));
        foreach ( Monster m in foes ) m.hp = 0;
        Victory ();
        questLastCell = -1;
        yield return new WaitForSecondsRealtime (1);
        Note ("high: stage " + QuestStage ("high") + " dialogue " + (questDlg != null ? questDlg.title : "none"));
        if ( questDlg != null ) PickQuest (0);
        yield return new WaitForSecondsRealtime (0.5f);
        foreach ( Hero h in party ) Note ("high: " + h.name + " high " + h.SkillLv (Skill.HighMagic) + " items " + h.items.Count);
        Note ("high: stage " + QuestStage ("high"));
    }

    /// <summary>
    /// Dumps every event on the map whose id is 109 in all four host modes, then walks the real
    /// party one step from cell 0,2 and logs where it ends.
    /// </summary>
    IEnumerator ProbeCloset (string logPath)
    {
        {
        int mapId = 109;
        var map = System.Array.Find (  file.maps, m => m.id == mapId );
        HealHost host = new HealHost ();
        DwVm vm = new DwVm (dwData, host);
        var cells = new Dictionary <int, Vector2Int> ();
        // Adds key -1 for cell 0,2, which is not taken from the map bytes. Because it is inserted
        // first it is dumped first, running slot 0.
        cells [-1] = new Vector2Int (0, 2);
        for (int y = 0 ; y < map.height ; y++) for (int x = 0 ; x < map.width ; x++)
        {
            int code = map.Byte2 (x, y);
            if (code != 0 && ! cells.ContainsKey (code)) cells [code] = new Vector2Int (x, y);
        }
        foreach ( var kv in cells )
        {
            for (int mode = 0 ; mode < 4 ; mode++)
            {
                host.Mode = mode;
                host.Text.Length = 0; host.Changes.Length = 0;
                host.Fight = host.Door = false;
                try
                {
                    vm.Reset (); vm.MaxSteps = 30000;
                    vm.LoadMap (mapId - 70);
                    vm.R [2] = (byte) (mapId - 70);
                    vm.R [31] = 4;
                    vm.R [0] = (byte) (map.height - 1 - kv.Value.y);
                    vm.R [1] = (byte) kv.Value.x;
                    // Unlike ProbeHealers, this probe also sets register 3 and leaves party stats
                    // other than names untouched.
                    vm.R [3] = 1;
                    for (int i = 0 ; i < 4 ; i++) for (int k = 0 ; k < 6 ; k++) vm.PartyMem [i * MemberSize + k] = (byte) ("Hero 1" [k] | 128);
                    vm.RunSlot (kv.Key + 1);
                }
                catch (System.Exception e)
                {
                    // The exception message is appended to the run's text, so a failing run still
                    // gets a log line.
                    host.Text.Append (" <" + e.Message + ">");
                }
                File_Append (logPath, "map " + mapId + " event " + kv.Key + " at " + kv.Value.x + "," + kv.Value.y + " mode " + mode + ": " + host.Text.ToString ().Replace ("\r", " ").Replace ("\n", " ") + (host.Door ? " [door/stairs]" : "") + (host.Fight ? " [fight]" : "") + host.Changes);
            }
        }
        }
        state = State.Explore;
        SetPaused (false);
        tourHideHud = false;
        // The scene map is loaded by index and the pose is forced directly, not through Pose.
        LoadMap (Array.FindIndex (  file.maps, m => m.id == 109 ), -1, -1);
        AbortScript ();
        state = State.Explore;
        gx = 0;
        gy = 2;
        dir = 0;
        // The camera's position and rotation are set on the spot so the step starts from 0,2
        // facing direction 0 without an eased move.
        targetPos = Game.EyePos (0, 2);
        targetYaw = yaw = 0;
        cam.transform.position = targetPos;
        cam.transform.rotation = Quaternion.identity;
        yield return new WaitForSecondsRealtime (0.5f);
        Step (0);
        yield return new WaitForSecondsRealtime (1.0f);
        // Logs the grid position after the step and the last entry of log, or "-" when the log is
        // empty.
        File_Append (logPath, "walk north from 0,2 on map 109: now at " + gx + "," + gy + ", last message: " + (log.Count > 0 ? log [log.Count - 1] : "-"));
        yield return ShotTo ("E:/Unity/DragonWars/Tour/closet_out.png");
        yield return null;
    }

    /// <summary>
    /// Tours the quest on the map whose id is 71 and tracks the stage named "low". Unlike the other
    /// tours it keeps the party's skills and beats as they are and captures the fight before ending
    /// it.
    /// </summary>
    IEnumerator TourMarrow (string logPath)
    {
        void Note (string line) => File_Append (logPath, line);
        int idMarrow = System.Array.FindIndex (  file.maps, x => x.id == 71 );
        state = State.Explore;
        SetPaused (false);
        sheetOpen = false;
        placesOpen = false;
        questStage.Clear ();
        LoadMap (idMarrow, -1, -1);
        yield return new WaitForSecondsRealtime (1);
        tourHideHud = false;
        int cellMarrow = -1;
        foreach ( KeyValuePair<int, string> kv in questFolk ) cellMarrow = kv.Key;
        if ( cellMarrow < 0 )
        {
            Note ("marrow: not placed");
            yield break;
        }
        Pose (cellMarrow % map.width, cellMarrow / map.width, 0);
        yield return new WaitForSecondsRealtime (0.8f);
        Note ("marrow: dialogue open " + (questDlg != null) + " at " + gx + "," + gy + " stage " + QuestStage ("low"));
        yield return ShotTo ("E:/Unity/DragonWars/Tour/marrow_offer.png");
        if ( questDlg == null ) yield break;
        PickQuest (0);
        for ( float wait = 0 ; wait < 6 && state != State.Combat ; wait += 0.1f ) yield return new WaitForSecondsRealtime (0.1f);
        Note ("marrow: state " + state + " foes " + foes.Count + " first " + (foes.Count > 0 ? foes [0].type.name : "-") + " stage " + QuestStage ("low"));
        yield return new WaitForSecondsRealtime (1);
        // The extra one-second wait lets the combat view settle before the screenshot and before
        // the foes are zeroed.
        yield return ShotTo ("E:/Unity/DragonWars/Tour/marrow_fight.png");
        foreach ( Monster m in foes ) m.hp = 0;
        Victory ();
        yield return new WaitForSecondsRealtime (0.5f);
        Note ("marrow: after the fight state " + state + " stage " + QuestStage ("low"));
        questLastCell = -1;
        yield return new WaitForSecondsRealtime (0.5f);
        Note ("marrow: dialogue open " + (questDlg != null) + (questDlg != null ? " '" + questDlg.labels [0] + "'" : ""));
        yield return ShotTo ("E:/Unity/DragonWars/Tour/marrow_reward.png");
        if ( questDlg != null ) PickQuest (0);
        yield return new WaitForSecondsRealtime (0.5f);
        // Logs LowMagic level, power and items for every hero, so the reward's effect on each of
        // them can be read off.
        foreach ( Hero h in party ) Note ("marrow: " + h.name + " low magic " + h.SkillLv (Skill.LowMagic) + " power " + h.power + "/" + h.maxPower + " items " + h.items.Count);
        Note ("marrow: stage " + QuestStage ("low"));
    }
}
}
