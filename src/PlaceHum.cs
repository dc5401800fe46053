using System.Collections.Generic;
using UnityEngine;

namespace DragonWars
{
    /// <summary>A positional ambient loop anchored to a thing in the world.
    /// Audible only near it and distance-fades; crowd loops also follow the
    /// crowd level. Silent ones are paused.</summary>
    public class PlaceHum : MonoBehaviour
    {
        /// <summary>Spawns one on `parent` at a world position.</summary>
        public static void Add(Transform parent, Vector3 worldPos,
                               string clipName, float volume,
                               float minDistance, float maxDistance)
        {
            AudioClip clip = Ambience.Clip(clipName);
            if (clip == null) { return; }
            var go = new GameObject("Hum " + clipName);
            // Local values are kept, then the world position is set, so worldPos holds whatever
            // the parent's transform is.
            go.transform.SetParent(parent, false);
            go.transform.position = worldPos;
            var src = go.AddComponent<AudioSource>();
            src.clip = clip;
            src.loop = true;
            src.spatialBlend = 1f;
            src.dopplerLevel = 0f;
            src.rolloffMode = AudioRolloffMode.Linear;
            src.minDistance = 1f;
            // With linear rolloff this wide, Unity's own attenuation barely changes within a hum's
            // range.
            src.maxDistance = 500f;          // distance fading is done by hand in Update
            src.volume = 0f;
            src.time = Random.value * clip.length;
            src.playOnAwake = false;
            src.priority = 190;
            src.Play();
            var hum = go.AddComponent<PlaceHum>();
            hum.baseVolume = volume;
            hum.minDistance = minDistance;
            hum.maxDistance = maxDistance;
            // Only these two clip names follow CrowdLevel.
            hum.isCrowd = clipName == "crowd" || clipName == "village";
        }
        /// <summary>
        /// Holds only enabled hums, through OnEnable and OnDisable, for Describe.
        /// </summary>
        static readonly List<PlaceHum> all = new List<PlaceHum>();

        void OnEnable() { all.Add(this); }
        void OnDisable() { all.Remove(this); }

        public float baseVolume = 0.5f;
        public float minDistance = 2f;
        public float maxDistance = 14f;
        bool isCrowd;
        AudioSource src;

        void Start()
        {
            src = GetComponent<AudioSource>();
        }

        /// <summary>0..1 intensity at a listener position.</summary>
        float Level(Vector3 listener)
        {
            float d = Vector3.Distance(listener, transform.position);
            // With min 2, max 14 and distance 8: t = 6/12 = 0.5, smoothstep 0.5. The 0.01 floor
            // avoids dividing by zero or a negative when min is at least max.
            float t = Mathf.Clamp01((maxDistance - d) / Mathf.Max(0.01f, maxDistance - minDistance));
            return t * t * (3f - 2f * t);    // smoothstep: full close, fades out with distance
        }

        void Update()
        {
            Camera cam = Camera.main;
            if (src == null || cam == null) { return; }
            // Set directly each frame with no easing. It uses the same mute, Volume and Duck as
            // the bed.
            float lvl = baseVolume * Level(cam.transform.position)
                        * (Sfx.Muted ? 0f : Ambience.Volume)
                        * Ambience.Duck
                        * (isCrowd ? Ambience.CrowdLevel : 1f);
            src.volume = lvl;
            // Below 0.002 the source is paused and keeps its position for later.
            if (lvl < 0.002f) { if (src.isPlaying) { src.Pause(); } }
            else if (!src.isPlaying) { src.UnPause(); }
        }

        /// <summary>Debug: which anchored hums are audible at the listener
        /// right now and at what level.</summary>
        public static string Describe()
        {
            Camera cam = Camera.main;
            if (cam == null) { return ""; }
            var sb = new System.Text.StringBuilder();
            foreach (PlaceHum h in all)
            {
                if (h == null) { continue; }    // destroyed
                // Uses distance and base volume only. Volume, Duck and crowd level are left out.
                float l = h.baseVolume * h.Level(cam.transform.position);
                if (l > 0.002f)
                {
                    sb.Append(h.name.Replace("Hum ", "") + "@"
                              + Vector3.Distance(cam.transform.position, h.transform.position).ToString("0.0") + "m="
                              + l.ToString("0.00") + "  ");
                }
            }
            return sb.Length == 0 ? "(silent)" : sb.ToString().Trim();
        }
    }
}
