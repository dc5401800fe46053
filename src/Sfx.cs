/*
 * Plays named sound cues through a small round-robin pool of 2D AudioSources. On the first Play,
 * Init loads every clip in the sfx resource folder, groups them by name, and creates a persistent
 * host object carrying ten sources. Each later Play takes the next source in turn, varies the
 * pitch slightly, and fires a random clip from the group, scaled by the effects Volume.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DragonWars
{
    /// <summary>
    /// One place to play the dungeon's sounds (the packaged clips in Resources/DragonWars/sfx).
    /// Clips are grouped by name without the trailing _N, and each cue picks one of its variants at random.
    /// </summary>
    public static class Sfx
    {
        /// <summary>
        /// Stays null until Init runs, so null here marks that the clips are not loaded yet.
        /// </summary>
        static Dictionary<string, AudioClip[]> groups;
        static AudioSource[] pool;
        /// <summary>
        /// Index of the source the next cue uses; with ten sources the eleventh cue goes back to
        /// the first, layering onto it through PlayOneShot.
        /// </summary>
        static int next;

        public static bool Muted;

        /// <summary>Effects volume, 0-1, read from the saved preferences.</summary>
        public static float Volume = PlayerPrefs.GetFloat("sfxVol", 1f);
        /// <summary>Master output volume, 0-1, read from the saved preferences.</summary>
        public static float Master = PlayerPrefs.GetFloat("masterVol", 1f);

        public static void Play(string group, float volume = 1f, float pitch = 1f)
        {
            // Checked before Init, so while muted no clips are loaded.
            if (Muted)
            {
                return;
            }
            Init();
            if (!groups.TryGetValue(group, out var clips) || clips.Length == 0)
            {
                return;
            }
            var src = pool[next];
            next = (next + 1) % pool.Length;
            // Random jitter of up to six percent either way; for example, pitch 1 yields a value
            // from 0.94 to 1.06.
            src.pitch = pitch * UnityEngine.Random.Range(0.94f, 1.06f);
            src.PlayOneShot(clips[UnityEngine.Random.Range(0, clips.Length)], volume * Volume);
        }

        static void Init()
        {
            if (groups != null)
            {
                return;
            }
            var byGroup = new Dictionary<string, List<AudioClip>>();
            foreach (var c in Resources.LoadAll<AudioClip>("DragonWars/sfx"))
            {
                // The group is everything before the last underscore: "hit_3" joins "hit". A name
                // with no underscore, or with only a leading one, keeps its full name.
                int u = c.name.LastIndexOf('_');
                string g = u > 0 ? c.name.Substring(0, u) : c.name;
                if (!byGroup.TryGetValue(g, out var l))
                {
                    byGroup[g] = l = new List<AudioClip>();
                }
                l.Add(c);
            }
            groups = new Dictionary<string, AudioClip[]>();
            foreach (var kv in byGroup)
            {
                groups[kv.Key] = kv.Value.ToArray();
            }

            Debug.Log("Sfx: loaded " + groups.Count + " sound groups; listeners in scene: "
                + UnityEngine.Object.FindObjectsOfType<AudioListener>().Length
                + (AudioListener.pause ? " (PAUSED)" : "") + " volume " + AudioListener.volume);
            var host = new GameObject("Sfx");
            UnityEngine.Object.DontDestroyOnLoad(host);
            // Spatial blend 0 makes every source 2D, so where the host object sits does not
            // matter.
            pool = new AudioSource[10];
            for (int i = 0; i < pool.Length; i++)
            {
                pool[i] = host.AddComponent<AudioSource>();
                pool[i].playOnAwake = false;
                pool[i].spatialBlend = 0f;
            }
        }
    }
}
