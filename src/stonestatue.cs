/*
 * Builds a statue by instantiating an enemy prefab from the FoeModels library and attaching its
 * animator. When asked, it freezes the figure on one frame and gives every renderer slot one
 * shared stone or bronze material. The original materials are kept in living, parallel to rs.
 * Awaken runs Wake once, which shakes the figure for 1.3 seconds, restores pose and materials,
 * spawns a buff effect and resumes idling.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DragonWars {

// A frozen figure of an enemy at its post. It uses that enemy's own rig and
// animations, rendered in a stone material so it reads as a statue. It holds
// a frame of its idle and awakens when battle is joined.
public class StoneStatue : MonoBehaviour {
    private FoeModel fm;
    private Renderer[] rs;
    /// <summary>
    /// Holds each renderer's original shared materials at the same index as rs, captured before any
    /// swap, so Wake can restore them.
    /// </summary>
    private Material[][] living;
    private bool stone;
    private static Material stoneMat;
    private static Material bronzeMat;

    private static Material Stone() {
        if (stoneMat != null) return stoneMat;
        // The material is built once and cached in a static, so all stone figures share it; the
        // HasProperty checks cover the legacy fallback shader, which may lack these properties.
        Material m = new Material(Shader.Find("Standard") ?? Shader.Find("Legacy Shaders/Diffuse"));
        // Grey matte stone.
        m.color = new Color(0.58f, 0.59f, 0.57f);
        if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 0.12f);
        if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0f);
        return stoneMat = m;
    }
    /// <summary>
    /// Becomes true in Make when asStone is set, which includes bronze figures, and is cleared by
    /// Awaken.
    /// </summary>
    public bool IsStone { get { return stone; } }

    // Pose the figure now and stop animating it.
    public void Freeze() {
        if (fm != null) { fm.Pose(); fm.enabled = false; }
    }

    public static Material Bronze() {
        if (bronzeMat != null) return bronzeMat;
        Material m = new Material(Shader.Find("Standard") ?? Shader.Find("Legacy Shaders/Diffuse"));
        m.color = new Color(0.52f, 0.36f, 0.18f);
        if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 0.55f);
        if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0.75f);
        return bronzeMat = m;
    }

    // A frozen figure rendered in bronze instead of stone.
    public static StoneStatue MakeBronze(Transform parent, Vector3 localPos, float yaw,
                                         string[] keys, Vector3 scale) {
        StoneStatue s = Make(parent, localPos, yaw, keys, scale, true);
        if (s == null) return null;
        // Make has already applied stone; this overwrites every slot with bronze while living
        // keeps the originals, so Awaken restores these figures too.
        for (int i = 0; i < s.rs.Length; i++) {
            Material[] m = new Material[s.living[i].Length];
            for (int k = 0; k < m.Length; k++) m[k] = Bronze();
            s.rs[i].sharedMaterials = m;
        }
        return s;
    }

    public static StoneStatue Make(Transform parent, Vector3 localPos, float yaw,
                                   string[] keys, Vector3 scale, bool asStone) {
        FoeModels lib = FoeModels.Get();
        if (lib == null) return null;
        FoeModels.Entry en = null;
        // Keys are tried in order, and the first entry with a prefab wins; en is reset so that an
        // entry without a prefab does not count.
        foreach (string k in keys) { en = lib.Find(k); if (en != null && en.prefab != null) break; en = null; }
        if (en == null) return null;

        GameObject go = Object.Instantiate(en.prefab);
        go.name = "Stone figure";
        go.transform.SetParent(parent, false);
        go.transform.localPosition = localPos;
        go.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
        go.transform.localScale = scale;
        FoeModels.FixShaders(go, en);

        StoneStatue s = go.AddComponent<StoneStatue>();
        // Inactive children are included so that hidden renderers are also swapped and later
        // restored.
        s.rs = go.GetComponentsInChildren<Renderer>(true);
        s.living = new Material[s.rs.Length][];
        for (int i = 0; i < s.rs.Length; i++) s.living[i] = s.rs[i].sharedMaterials;
        s.fm = FoeModel.Attach(go, en, Random.value * 2f);

        if (asStone) {
            s.fm.Pose();                       // hold a frame of the idle…
            s.fm.enabled = false;              // …and stop animating it.
            s.stone = true;
            for (int i = 0; i < s.rs.Length; i++) {
                Material[] m = new Material[s.living[i].Length];
                for (int k = 0; k < m.Length; k++) m[k] = Stone();
                s.rs[i].sharedMaterials = m;
            }
        }
        return s;
    }

    // Wake the statue: a little shiver of returning life.
    public void Awaken(float delay = 0f) {
        // Clearing the flag before starting the coroutine means a repeat call, or a call on a
        // figure that was never stone, does nothing.
        if (!stone) return;
        stone = false;
        StartCoroutine(Wake(delay));
    }

    private System.Collections.IEnumerator Wake(float delay) {
        if (delay > 0f) yield return new WaitForSeconds(delay);
        Vector3 basePos = transform.localPosition;
        Quaternion baseRot = transform.localRotation;
        float t = 0f;
        while (t < 1.3f) {
            t += Time.deltaTime;
            // The value a rises from 0 to 1 over 1.3 seconds. At t = 0.65, a = 0.5, so the jitter
            // radius reaches 0.012 × 0.8 = 0.0096 and yaw swings up to ±2.5 degrees; at the end
            // these reach 0.0156 and ±4.
            float a = Mathf.Clamp01(t / 1.3f);
            transform.localPosition = basePos + Random.insideUnitSphere * 0.012f * (0.3f + a);
            transform.localRotation = baseRot * Quaternion.Euler(0f, Random.Range(-1f, 1f) * (1f + 3f * a), 0f);
            yield return null;
        }
        // Each frame offsets from the saved base, so this reset leaves no drift.
        transform.localPosition = basePos;
        transform.localRotation = baseRot;
        for (int i = 0; i < rs.Length; i++) if (rs[i] != null) rs[i].sharedMaterials = living[i];
        if (Camera.main != null)
            Vfx.Spawn("Prefabs/Combat/Magic/Buff/MagicBuffBlue",
                      transform.position + Vector3.up * 0.9f, Camera.main, 0.7f, 4f);
        fm.enabled = true;
        fm.Idle();
    }
}

}  // namespace DragonWars
