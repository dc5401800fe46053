/*
 * Keeps a set of looping, non-positional ambient layers on one object that persists across scene
 * loads, and crossfades their volumes toward weights chosen per map. Set asks Mix for target
 * weights from the map's look and id, creates any missing AudioSource from clips loaded once from
 * Resources, and zeroes the targets of every layer it does not name. Tick must run every frame to
 * ease each volume toward its target scaled by Volume and duck, to pause silent layers, and to
 * play random drips underground. Duck and CrowdLevel are public so PlaceHum can apply the same
 * scaling, and PlaceHum also fetches its clips through Clip.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DragonWars
{
    /// <summary>Ambient audio: looping environment layers plus themed one-shots,
    /// driven by the map look. Crossfades gently rather than cutting.</summary>
    public static class Ambience
    {
        static Dictionary<string, AudioClip> clips;
        static GameObject root;
        static bool underground;
        /// <summary>Settings slider 0..1, applies to everything ambient.</summary>
        public static float Volume = PlayerPrefs.GetFloat("ambVol", 0.7f);
        /// <summary>0..1 level of the crowd layers.</summary>
        public static float CrowdLevel = 1f;
        /// <summary>Extra multiplier on the whole bed.</summary>
        public static float Duck = 1f;

        class Layer
        {
            public AudioSource src;
            public float target;
        }
        static readonly Dictionary<string, Layer> layers = new Dictionary<string, Layer>();

        static void Init()
        {
            // The check uses Unity's object truthiness, so a destroyed root forces a rebuild.
            // Layers are cleared then because their AudioSources were components on that root.
            if (clips != null && root) { return; }
            layers.Clear();   // new scene, new source objects
            clips = new Dictionary<string, AudioClip>();
            foreach (AudioClip c in Resources.LoadAll<AudioClip>("DragonWars/ambience"))
            {
                // With duplicate clip names, the clip loaded last replaces the earlier ones.
                clips[c.name] = c;
            }
            root = new GameObject("Ambience");
            Object.DontDestroyOnLoad(root);
        }

        public static AudioClip Clip(string name)
        {
            Init();
            AudioClip c;
            // If the name is missing, TryGetValue leaves c null, so callers get null and must
            // check for it.
            clips.TryGetValue(name, out c);
            return c;
        }

        /// <summary>Target weights of the looping layers for a map's look.</summary>
        static void Mix(Dictionary<string, float> w, DungeonBuilder.Look look, int id)
        {
            switch (look)
            {
                case DungeonBuilder.Look.Town:
                    // The weights are volume fractions before the global scaling. Any layer not
                    // written here ends with target 0 in Set and fades out. For example, look
                    // Bridge with id 77 gives stream 0.6, birds 0.12 and sea 0.3.
                    if (id == 71) { w["forest_wind"] = 0.2f; w["trickle"] = 0.16f; w["deepwind"] = 0.1f; }
                    else if (id == 72 || id == 94 || id == 99 || id == 107) { w["forest_wind"] = 0.3f; }
                    else if (id == 80 || id == 96 || id == 98) { w["sea"] = 0.45f; w["birds"] = 0.1f; }
                    else { w["birds"] = 0.16f; w["forest_wind"] = 0.08f; }
                    break;
                case DungeonBuilder.Look.Bridge:
                    w["stream"] = 0.6f; w["birds"] = 0.12f;
                    if (id == 77 || id == 82) { w["sea"] = 0.3f; }
                    break;
                case DungeonBuilder.Look.Wilds:
                    if (id == 70) { w["sea"] = 0.5f; w["forest_wind"] = 0.25f; w["birds"] = 0.15f; }
                    else if (id == 74) { w["howl"] = 0.4f; w["forest_wind"] = 0.2f; }
                    else if (id == 102) { w["forest_wind"] = 0.45f; w["howl"] = 0.15f; }
                    else { w["forest_wind"] = 0.5f; w["birds"] = 0.3f; }
                    break;
                case DungeonBuilder.Look.Ruins:
                    if (id == 84) { w["howl"] = 0.4f; }
                    else if (id == 91) { w["sea"] = 0.35f; w["forest_wind"] = 0.2f; }
                    else { w["forest_wind"] = 0.35f; }
                    break;
                // Any other look falls back to a low deep wind alone.
                default: w["deepwind"] = 0.22f; break;
            }
        }

        /// <summary>Sets the bed for a map's look and crossfades toward it.</summary>
        public static void Set(DungeonBuilder.Look look, int mapId)
        {
            Init();
            var target = new Dictionary<string, float>();
            Mix(target, look, mapId);
            underground = DungeonBuilder.Indoor(mapId);
            // Materialize missing layers, fade everything toward the target.
            foreach (var kv in layers) { kv.Value.target = 0f; }
            // Every existing layer was set to target 0 just above, so a layer missing from the new
            // mix fades out instead of stopping abruptly.
            foreach (var kv in target)
            {
                Layer l;
                if (!layers.TryGetValue(kv.Key, out l))
                {
                    AudioClip clip = Clip(kv.Key);
                    // A weight whose clip is missing is skipped, and no layer is made for it.
                    if (clip == null) { continue; }
                    var src = root.AddComponent<AudioSource>();
                    src.clip = clip;
                    src.loop = true;
                    src.playOnAwake = false;
                    src.spatialBlend = 0f;
                    // The layer starts silent and playing, so Tick fades it in from zero.
                    src.volume = 0f;
                    src.priority = 200;
                    src.time = Random.value * clip.length;  // don't start all in phase
                    src.Play();
                    l = new Layer { src = src };
                    layers[kv.Key] = l;
                }
                l.target = kv.Value;
            }
        }

        /// <summary>Debug: which layers are audible or fading right now.</summary>
        public static string Describe()
        {
            var sb = new System.Text.StringBuilder();
            foreach (var kv in layers)
            {
                // Layers that are fading out still show, because their volume is still above the
                // threshold.
                if (kv.Value.src != null && (kv.Value.target > 0f || kv.Value.src.volume > 0.001f))
                {
                    sb.Append(kv.Key + " " + kv.Value.src.volume.ToString("0.00")
                              + (kv.Value.src.isPlaying ? "" : "(paused)") + "  ");
                }
            }
            return sb.ToString().Trim();
        }

        /// <param name="crowd">0..1, target for the crowd level.</param>
        public static void Tick(float duck, float crowd = 1f)
        {
            Duck = duck;
            // The crowd level moves at 1.2 per unscaled second, so going from 0 to 1 takes about
            // 0.83 s, even while the game is paused.
            CrowdLevel = Mathf.MoveTowards(CrowdLevel, crowd, Time.unscaledDeltaTime * 1.2f);
            // Duck and CrowdLevel are updated before this early exit because PlaceHum reads them
            // every frame.
            if (layers.Count == 0 && !underground) { return; }
            float dt = Time.unscaledDeltaTime;
            foreach (var kv in layers)
            {
                Layer l = kv.Value;
                if (l.src == null) { continue; }
                // For example, with target 0.6, Volume 0.7 and duck 1 the goal is 0.42. At 0.3 per
                // second, a layer starting from 0 reaches it in 1.4 s.
                float goal = l.target * (Sfx.Muted ? 0f : Volume) * duck;
                l.src.volume = Mathf.MoveTowards(l.src.volume, goal, dt * 0.3f);
                // A layer pauses only once its target is zero and it has faded nearly to silence.
                // A positive target resumes it, and it then ramps up from its current volume.
                if (l.target <= 0f && l.src.volume <= 0.001f && l.src.isPlaying)
                {
                    l.src.Pause();   // silent layers cost nothing
                }
                else if (l.target > 0f && !l.src.isPlaying)
                {
                    l.src.UnPause();
                }
            }
            // Random drips while underground.
            if (underground && duck > 0.6f)
            {
                // Drips are held back while the bed is ducked to 0.6 or lower.
                dripTimer -= dt;
                if (dripTimer <= 0f)
                {
                    // The volume is scaled so the default slider of 0.7 gives 0.35, and the random
                    // pitch varies each drip.
                    Sfx.Play("drip", 0.35f * Volume / 0.7f, Random.Range(0.8f, 1.3f));
                    dripTimer = Random.Range(5f, 13f);
                }
            }
        }
        /// <summary>
        /// Set never resets this static timer, so the first drip comes 6 s into underground play
        /// and later gaps carry over between maps.
        /// </summary>
        static float dripTimer = 6f;
    }
}
