using System;
using UnityEngine;

namespace DragonWars
{
    /// <summary>
    /// The creature models with their clips, avatars and material stand-ins.
    /// Authored in the editor; Resources/DragonWars/FoeModels.asset.
    /// </summary>
    public class FoeModels : ScriptableObject
    {
        /// <summary>
        /// Find matches key exactly and case-sensitively; FoeModel.Attach and FixShaders treat an
        /// "NPC_" prefix specially.
        /// </summary>
        [Serializable]
        public class Entry
        {
            public string key;
            public GameObject prefab;
            public AnimationClip idle, hit, attack, death, walk;
            public AnimationClip[] idles; // extra idle takes for the same body
            public Avatar avatar; // the retargeted body: the humanoid clips bind their muscles to ITS bones, not the model's own
            public Material[] replace; // stand-ins for the prefab's shipped materials, matched by name
            public GameObject propPrefab; // a hand-held prop
            public string propBone; // the bone carrying the prop
            public Vector3 propPos, propRot;
            public float propScale = 1f;
            public Color tint = Color.white; // multiplied into the materials' color
            public bool forceReplace; // swap every matching material, not just the unsupported ones
        }

        /// <summary>
        /// An empty default lets Find loop without a null check.
        /// </summary>
        public Entry[] entries = new Entry[0];

        static FoeModels loaded;
        /// <summary>
        /// Loaded once; a missing asset is cached as null and never retried.
        /// </summary>
        static bool tried;

        /// <summary>Prepare a spawned model's renderers: NPC bounds, hidden cloth renderers far from the origin,
        /// stand-ins for unsupported materials, and the entry's tint.</summary>
        public static void FixShaders(GameObject model, Entry e)
        {
            if (e == null)
            {
                return;
            }
            if (e.key != null && e.key.StartsWith("NPC_"))
            {
                // NPC skinned renderers get a fixed 6-unit box around their origin and always
                // update, so they never cull while off-screen.
                Scenery.Plain(model);
                foreach (var r in model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    r.updateWhenOffscreen = true;
                    r.localBounds = new Bounds(Vector3.zero, Vector3.one * 6f);
                }
            }

            // Far from the origin, the cloth renderers are hidden, except on NPCs.
            {
                var pos = model.transform.position;
                // 4e6 is 2000 units squared.
                if (pos.sqrMagnitude > 4e6f)
                {
                    foreach (var r2 in model.GetComponentsInChildren<Renderer>(true))
                    {
                        if (r2.name.IndexOf("_Cloth_", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            if (e.key == null || !e.key.StartsWith("NPC_"))
                            {
                                r2.enabled = false;
                            }
                        }
                    }
                }

                bool tint = e.tint != Color.white;
                bool repl = e.replace != null && e.replace.Length > 0;
                if (!tint && !repl)
                {
                    return;
                }
                foreach (var r in model.GetComponentsInChildren<Renderer>())
                {
                    var mats = r.sharedMaterials;
                    bool allOk = false;
                    if (repl)
                    {
                        for (int i = 0; i < mats.Length; i++) // swap material by material
                        {
                            var m = mats[i];
                            // Unless forceReplace is set, a material stays when its shader exists,
                            // is supported, and isn't the internal error shader.
                            if (!e.forceReplace && m != null && m.shader != null && m.shader.isSupported
                                && !m.shader.name.StartsWith("Hidden/InternalError"))
                            {
                                continue;
                            }
                            foreach (var alt in e.replace)
                            {
                                if (alt == null || m == null)
                                {
                                    continue;
                                }
                                int tok = alt.name.IndexOf("__", StringComparison.Ordinal);
                                var prefix = tok >= 0 ? alt.name.Substring(tok + 2) : alt.name;
                                if (m.name.StartsWith(prefix))
                                {
                                    mats[i] = alt;
                                    // This is set when any slot was swapped, not when all were.
                                    allOk = true;
                                    break;
                                }
                            }
                        }
                    }
                    if (allOk) // write back only when something was replaced
                    {
                        r.sharedMaterials = mats;
                    }
                    if (tint) // per-foe hue on the renderer's own material copies
                    {
                        // r.materials hands back per-renderer copies, so the tint leaves the
                        // shared material assets alone.
                        var ms = r.materials;
                        foreach (var m in ms)
                        {
                            if (m != null && m.HasProperty("_Color"))
                            {
                                m.color = m.color * e.tint;
                            }
                        }
                        r.materials = ms;
                    }
                }
            }
        }

        public static FoeModels Get()
        {
            if (!tried)
            {
                tried = true;
                loaded = Resources.Load<FoeModels>("DragonWars/FoeModels");
            }
            return loaded;
        }

        /// <summary>
        /// Returns the first entry with this key, skipping null entries, or null when there is
        /// none.
        /// </summary>
        public Entry Find(string key)
        {
            foreach (var e in entries)
            {
                if (e != null && e.key == key)
                {
                    return e;
                }
            }
            return null;
        }
    }
}
