using System.Collections.Generic;
using UnityEngine;

namespace DragonWars
{
    /// <summary>
    /// The score: one track at a time, crossfaded on two looping sources. A track name is a
    /// generated zone score ("zone_town"), a generated theme ("war", "lair"), or a clip under
    /// Resources/DragonWars/music. "" is silence, and so is a name whose clip is missing.
    /// Also reads the M and X mute keys.
    /// </summary>
    public static class Music
    {
        /// <summary>Music volume, 0-1, read from the saved preferences (the options slider saves it).</summary>
        public static float Volume = PlayerPrefs.GetFloat("musicVol", 0.7f);
        /// <summary>Extra multiplier, lowered under films and story cards.</summary>
        public static float Duck = 1f;
        /// <summary>Music off (M), for this run.</summary>
        public static bool Muted;
        /// <summary>Set while M means something else (Mighty, in a fight fought by hand).</summary>
        public static bool MuteKeyBlocked;

        /// <summary>The ordinary battle tracks; a big foe gets "boss".</summary>
        static readonly string[] fights = { "combat", "combat2", "combat3" };
        static string lastFight;

        static GameObject root;
        /// <summary>Two sources: the live one fades in, the other fades out.</summary>
        static AudioSource[] decks;
        static int live;
        /// <summary>The track last asked for; null forces the next Tick to start it.</summary>
        static string current;
        static readonly Dictionary<string, AudioClip> clips = new Dictionary<string, AudioClip>();

        /// <summary>The track for a fight about to start. Ordinary fights never get the same
        /// track twice running.</summary>
        public static string PickFightTrack(bool big)
        {
            if (big) { return "boss"; }
            string pick;
            do { pick = fights[Random.Range(0, fights.Length)]; } while (pick == lastFight);
            lastFight = pick;
            return pick;
        }

        /// <summary>Called every frame with the track the game wants now.</summary>
        public static void Tick(string track)
        {
            Keys();
            Init();
            if (track == null) { track = ""; }
            if (track != current) { Switch(track); }
            float goal = (Muted ? 0f : Volume * Sfx.Master) * Duck;
            // 0.5 a second in unscaled time: a crossfade at full volume takes 2 s, paused or not.
            float step = Time.unscaledDeltaTime * 0.5f;
            for (int i = 0; i < decks.Length; i++)
            {
                AudioSource src = decks[i];
                src.volume = Mathf.MoveTowards(src.volume, i == live ? goal : 0f, step);
                if (i != live && src.volume <= 0f && src.isPlaying) { src.Stop(); }
            }
        }

        /// <summary>M mutes the music, X the effects and ambience. Not while a text field has
        /// the keyboard, so typing a name toggles nothing.</summary>
        static void Keys()
        {
            if (GUIUtility.keyboardControl != 0) { return; }
            if (!MuteKeyBlocked && Input.GetKeyDown(KeyCode.M)) { Muted = !Muted; }
            if (Input.GetKeyDown(KeyCode.X)) { Sfx.Muted = !Sfx.Muted; }
        }

        static void Init()
        {
            // A destroyed root compares as false, so the sources are made again.
            if (root) { return; }
            root = new GameObject("Music");
            Object.DontDestroyOnLoad(root);
            decks = new AudioSource[2];
            for (int i = 0; i < decks.Length; i++)
            {
                decks[i] = root.AddComponent<AudioSource>();
                decks[i].loop = true;
                decks[i].playOnAwake = false;
                decks[i].spatialBlend = 0f;
                decks[i].volume = 0f;
                // Music keeps its voice when many effects play at once.
                decks[i].priority = 0;
            }
            current = null;
        }

        /// <summary>Starts a track on the other source and makes it the live one.</summary>
        static void Switch(string track)
        {
            current = track;
            AudioClip clip = Clip(track);
            AudioSource next = decks[1 - live];
            // Going back to the track still fading out there picks it up where it is.
            if (clip == null || next.clip != clip)
            {
                next.Stop();
                next.clip = clip;
                next.volume = 0f;
                if (clip != null) { next.Play(); }
            }
            live = 1 - live;
        }

        /// <summary>The clip for a track name, or null for silence. Only clips found are kept,
        /// so a missing one is looked up again next time it is asked for.</summary>
        static AudioClip Clip(string track)
        {
            if (track.Length == 0) { return null; }
            AudioClip c;
            if (clips.TryGetValue(track, out c) && c != null) { return c; }
            // Zone scores render in the background; the game asks for one only once it is ready.
            if (track.StartsWith("zone_")) { c = ZoneScore.Clip(track.Substring(5)); }
            else if (track == "war") { c = WarScore.Build(); }
            else if (track == "lair") { c = LairScore.Build(); }
            else { c = Resources.Load<AudioClip>("DragonWars/music/" + track); }
            if (c != null) { clips[track] = c; }
            return c;
        }
    }
}
