/*
 * Loads prefabs from Resources under the DragonWars folder and spawns them under a parent, with
 * colliders and lights switched off so props only show.
 */
using UnityEngine;

namespace DragonWars
{
    /// Library of imported game-pack props (Resources/DragonWars/<key>): spawn a
    /// model into any scene, stripped of its colliders and lights.
    public static class PackProps
    {
        /// <summary>
        /// Loads the asset only to test whether it exists.
        /// </summary>
        public static bool Has(string key) => Resources.Load<GameObject>("DragonWars/" + key) != null;

        public static GameObject Spawn(Transform parent, string key,
            Vector3 localPos, float yaw = 0f, float scale = 1f)
        {
            var src = Resources.Load<GameObject>("DragonWars/" + key);
            // Returns null for an unknown key, so callers must check.
            if (src == null) return null;
            var go = Object.Instantiate(src, parent);
            // Keeps only the text after the first slash, so "props/barrel" becomes "barrel"; a key
            // with no slash is used whole.
            go.name = key.Substring(key.IndexOf('/') + 1);
            go.transform.localPosition = localPos;
            // These replace the prefab root's own rotation and scale: yaw turns about Y only, and
            // the scale is uniform.
            go.transform.localRotation = Quaternion.Euler(0, yaw, 0);
            go.transform.localScale = Vector3.one * scale;
            // Searches only active children, so components on inactive children stay enabled.
            foreach (var c in go.GetComponentsInChildren<Collider>()) c.enabled = false;
            foreach (var l in go.GetComponentsInChildren<Light>()) l.enabled = false;
            return go;
        }
    }
}
