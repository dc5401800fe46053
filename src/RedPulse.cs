using UnityEngine;

namespace DragonWars
{
    /// Attach to the dragonstone's glowing parts in a scene: the eyes, the lamp.
    /// Makes the lamp's light and the glow material's red pulse over time.
    public class RedPulse : MonoBehaviour
    {
        public Light lamp;               // optional
        public float intBase = 5f, intAmp = 8f;
        public float rangeBase = 1.8f, rangeAmp = 0.9f;
        public Material glow;            // optional, the eyes
        public Color baseColor;

        void Update()
        {
            float t = Time.time;
            // Two sines of different speeds keep the pulse uneven. p stays within 0.10 to 1.00, so
            // with the defaults the lamp intensity runs from 5.8 to 13.
            float p = 0.55f + 0.30f * Mathf.Sin(t * 2.2f) + 0.15f * Mathf.Sin(t * 5.3f + 1f);
            if (lamp != null)
            {
                lamp.intensity = intBase + intAmp * p;
                lamp.range = rangeBase + rangeAmp * p;
            }
            if (glow != null)
                glow.color = new Color(1f, 0.12f + 0.30f * p, 0.04f + 0.08f * p, 0.8f + 0.2f * p);
        }
    }
}
