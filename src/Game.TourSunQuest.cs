/*
 * Runs a coroutine that plays the sun quest on map 76 in three parts. It clears quest stages and
 * strips LowMagic and SunMagic from every hero, then stands on the quest giver's cell and logs the
 * dialogue offered without magic. Next it gives the fourth hero LowMagic 1 and logs the new offer.
 * It accepts the task and waits up to 6 s for combat. It then sets every foe's hp to 0, calls
 * Victory and captures the reward dialogue. Last, it logs each hero's two magic levels and item
 * count.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;
using Random = UnityEngine.Random;

namespace DragonWars
{
    public partial class Game
    {
        // ------------------- the sun quest -------------------
        // Turned away without magic, offered the task with low magic, then
        // the fight is won outright and the reward collected.
        IEnumerator Tour_Sun(string logPath)
        {
            void Log(string text)
            {
                File.AppendAllText(logPath, text + "\n");
            }

            var mapNo = Array.FindIndex(file.maps, m => m.id == 76);
            state = State.Explore;
            SetPaused(false);
            sheetOpen = false;
            placesOpen = false;
            questStage.Clear();
            foreach (var h in party)
            {
                h.skills.Remove(Skill.LowMagic);
                h.skills.Remove(Skill.SunMagic);
            }
            LoadMap(mapNo, -1, -1);
            yield return new WaitForSecondsRealtime(1f);
            tourHideHud = false;
            var sun = -1;
            // Keeps the last key the questFolk enumeration yields, or -1 when it is empty.
            foreach (var kv in questFolk) sun = kv.Key;
            beatOpenFlag = false;
            // Every beat is marked as seen before any dialogue is read.
            foreach (Beat beat in Beats) beatsSeen.Add(beat.id);
            if (sun < 0) { Log("sun: not placed"); yield break; }
            // The key is a flat cell index: x is the index mod the width and y the index divided
            // by it, so index 70 on a 32-wide map is (6, 2).
            Pose(sun % map.width, sun / map.width, 0);
            yield return new WaitForSecondsRealtime(0.8f);
            Log("sun: no magic -> " + (questDlg == null ? "no dialogue" : questDlg.labels.Length + " button(s): " + questDlg.labels[0]));
            yield return ShotTo("E:/Unity/DragonWars/Tour/sun_turned_away.png");
            if (questDlg != null) PickQuest(0);
            party[3].skills[Skill.LowMagic] = 1;
            // questLastCell is set to -1 here and again after Victory, each time before the
            // dialogue at this cell is read again.
            questLastCell = -1;
            yield return new WaitForSecondsRealtime(0.5f);
            Log("sun: with low magic -> " + (questDlg != null ? questDlg.labels[0] : "no dialogue"));
            yield return ShotTo("E:/Unity/DragonWars/Tour/sun_offer.png");
            PickQuest(0);
            // Polls every 0.1 s for up to 6 s until combat starts; the log line records the state
            // either way.
            for (float t = 0f; t < 6f && state != State.Combat; t += 0.1f)
                yield return new WaitForSecondsRealtime(0.1f);
            Log("sun: state " + state + " first " + (foes.Count > 0 ? foes[0].type.name : "-") + " stage " + QuestStage("sun"));
            // Zeroing every foe's hp before Victory ends the fight outright.
            foreach (Monster foe in foes) foe.hp = 0;
            Victory();
            questLastCell = -1;
            // The only scaled-time wait in these tours, so it depends on Time.timeScale, unlike
            // the real-time waits.
            yield return new WaitForSeconds(1f);
            Log("sun: stage " + QuestStage("sun") + " dialogue " + (questDlg != null ? questDlg.title : "none"));
            yield return ShotTo("E:/Unity/DragonWars/Tour/sun_reward.png");
            if (questDlg != null) PickQuest(0);
            yield return new WaitForSecondsRealtime(0.5f);
            foreach (var h in party)
                Log("sun: " + h.name + " low " + h.SkillLv(Skill.LowMagic) + " sun " + h.SkillLv(Skill.SunMagic) + " items " + h.items.Count);
            Log("sun: stage " + QuestStage("sun"));
        }
    }
}
