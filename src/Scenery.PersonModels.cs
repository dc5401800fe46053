/*
 * Builds procedural scenery groups under a given transform, chooses and builds person models from
 * a role, look text and seed, renders head portraits of them, and places map-cell pieces against
 * cell walls. For a person, NpcKey and WkCrowd turn role, text and seed into a model key, and
 * PersonModel looks that key up in FoeModels, instantiates it, swaps its Standard materials
 * through Plain, scales it to NpcHeight and attaches either NpcHuman or a FoeModel with an
 * NpcClipDriver. Portrait builds a person at y -400, photographs it with a temporary camera and
 * light, and then destroys all three. Piece asks Frame for a wall-facing transform, which reads
 * the cell's edges through EdgeType, and then builds its content inside that transform. Plain and
 * Sunk keep results in the plain and sunk caches, keyed by source material and source mesh.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DragonWars {

/// <summary>Procedural scenery and person models.</summary>
public static partial class Scenery
{
    /// <summary>
    /// Three cone tents stand roughly 120 degrees apart on a unit circle round a central fire; the
    /// angles k * 2.1 + 0.4 give 0.4, 2.5 and 4.6 radians.
    /// </summary>
    static void Camp(Transform g, int seed)
    {
        Color[] cols = { new Color(0.75f, 0.65f, 0.45f), new Color(0.55f, 0.24f, 0.2f),
                         new Color(0.3f, 0.45f, 0.3f) };
        Material cloth = Lit(new Color(0.09f, 0.065f, 0.05f), 0.1f);
        for (int k = 0; k < 3; k++)
        {
            float a = k * 2.1f + 0.4f;
            Vector3 p = new Vector3(Mathf.Cos(a) * 1.0f, 0, Mathf.Sin(a) * 1.0f);
            Cone(g, p + new Vector3(0, 1.3f, 0), new Vector3(1.4f, 1.3f, 1.4f), Lit(cols[k], 0.1f));
            // -p.normalized points from the tent toward the camp centre, so each doorway sits 0.52
            // in from the tent on the fire side.
            Vector3 outward = -p.normalized;
            // The weights 0.883 and 0.469 form a near-unit vector tilted about 28 degrees above
            // horizontal. A built-in Quad shows its face on the -Z side, so LookRotation(-leanDir)
            // turns that face along leanDir, toward the fire and slightly upward.
            Vector3 leanDir = (outward * 0.883f + Vector3.up * 0.469f).normalized;
            Prim(PrimitiveType.Quad, g, p + outward * 0.52f + new Vector3(0, 0.36f, 0),
                 new Vector3(0.32f, 0.66f, 1f), cloth, "Doorway").transform.localRotation =
                 Quaternion.LookRotation(-leanDir);
        }

        Material wood = Lit(new Color(0.3f, 0.2f, 0.12f), 0.1f);
        // Four lying logs, rotated 90 degrees on X and spun in 45-degree steps, cross at the
        // centre as a star.
        for (int k = 0; k < 4; k++)
            Prim(PrimitiveType.Cylinder, g, new Vector3(0, 0.08f, 0), new Vector3(0.07f, 0.3f, 0.07f),
                 wood, "Log").transform.localRotation = Quaternion.Euler(90f, k * 45f, 0);
        // The fire is a textured quad. The light is parented to it so that it follows the quad,
        // and the Flicker component receives that light.
        Material flame = new Material(Shader.Find("Sprites/Default")) { mainTexture = FlameTexture() };
        GameObject fire = Prim(PrimitiveType.Quad, g, new Vector3(0, 0.4f, 0),
            new Vector3(0.5f, 0.7f, 1f), flame, "Fire");
        fire.AddComponent<Billboard>();
        GameObject lightGo = new GameObject("FireLight");
        lightGo.transform.SetParent(fire.transform, false);
        Light l = lightGo.AddComponent<Light>();
        l.type = LightType.Point;
        l.range = 6f;
        l.intensity = 0.9f;
        l.color = new Color(1f, 0.6f, 0.3f);
        var fl = fire.AddComponent<Flicker>();
        fl.light = l;
    }

    // Ruins: a ring of columns, a fallen lintel and stones.
    static void RuinCircle(Transform g, int seed)
    {
        // Columns stand at 72-degree steps on a unit circle and alternate between stone (even k)
        // and worn (odd k), each on a wider worn base.
        Material stone = Lit(new Color(0.5f, 0.49f, 0.46f), 0.1f);
        Material worn = Lit(new Color(0.34f, 0.33f, 0.31f), 0.1f);
        for (int k = 0; k < 5; k++)
        {
            float a = k / 5f * Mathf.PI * 2f;
            // Two bits of the seed starting at bit k give 0 to 3, so heights are 1.2, 1.7, 2.2 or
            // 2.7. Seed 6 gives 2.2 for k = 0 (6 & 3 = 2) and 2.7 for k = 1 (3 & 3 = 3).
            // Neighbouring columns share a bit, so their heights are linked.
            float h = 1.2f + (((seed >> k) & 3) * 0.5f);
            Prim(PrimitiveType.Cylinder, g, new Vector3(Mathf.Cos(a) * 1.0f, h * 0.5f,
                 Mathf.Sin(a) * 1.0f), new Vector3(0.38f, h * 0.5f, 0.38f), k % 2 == 0 ? stone : worn, "Column");
            Prim(PrimitiveType.Cylinder, g, new Vector3(Mathf.Cos(a) * 1.0f, 0.1f, Mathf.Sin(a) * 1.0f),
                 new Vector3(0.5f, 0.1f, 0.5f), worn, "Base");
        }
        // Cos(0) is 1, so the lintel sits at x 0.5 and height 2.6, turned 40 degrees and tipped 6
        // degrees so that it lies askew.
        GameObject lintel = Prim(PrimitiveType.Cube, g, new Vector3(Mathf.Cos(0f) * 1.0f - 0.5f,
             2.6f, 0.4f), new Vector3(1.4f, 0.28f, 0.4f), stone, "Lintel");
        lintel.transform.localRotation = Quaternion.Euler(0, 40, 6);
        for (int k = 0; k < 4; k++)
        {
            // The stones sit at fixed angles of 0, 1.7, 3.4 and 5.1 radians on a 1.6 ring and do
            // not depend on the seed.
            float a = k * 1.7f;
            Rock(g, new Vector3(Mathf.Cos(a) * 1.6f, 0, Mathf.Sin(a) * 1.6f), k * 50, 0.35f);
        }
    }

    static void Grove(Transform g, int seed)
    {
        Material dark = Lit(new Color(0.1f, 0.3f, 0.18f), 0.1f);
        Material trunk = Lit(new Color(0.3f, 0.2f, 0.12f), 0.1f);
        Material light = Lit(new Color(0.2f, 0.45f, 0.2f), 0.1f);
        Material canopy = Lit(new Color(0.28f, 0.55f, 0.24f), 0.1f);
        // Six trees at 60-degree steps, offset by 0.3 radians, alternate: even k are pines at
        // radius 0.5 and odd k are broadleaf trees at radius 1.3.
        for (int k = 0; k < 6; k++)
        {
            float a = k / 6f * Mathf.PI * 2f + 0.3f;
            float d = 0.5f + (k % 2) * 0.8f;
            // Two seed bits give heights from 1.5 to 2.25 in 0.25 steps. Broadleaf trees get 0.8
            // of that, so 1.2 to 1.8.
            float h = 1.5f + (((seed >> k) & 3) * 0.25f);
            Vector3 p = new Vector3(Mathf.Cos(a) * d, 0, Mathf.Sin(a) * d);
            if (k % 2 == 0) Pine(g, p, dark, trunk, h);
            else Tree(g, p, light, canopy, trunk, h * 0.8f);
        }
    }

    static void Peak(Transform g, int seed)
    {
        Material rock = Lit(new Color(0.4f, 0.38f, 0.36f), 0.1f);
        Material snow = Lit(new Color(0.95f, 0.96f, 1f), 0.1f);
        // The peak is a main rock cone, a lighter offset shoulder cone and a small snow cone.
        Cone(g, new Vector3(0, 3.6f, 0), new Vector3(3.2f, 3.6f, 3.2f), rock);
        Cone(g, new Vector3(0.4f, 2.6f, 0.3f), new Vector3(2.0f, 2.6f, 2.0f), Lit(new Color(0.46f, 0.43f, 0.4f), 0.1f));
        Cone(g, new Vector3(0, 3.6f, 0), new Vector3(1.1f, 1.1f, 1.1f), snow);
        // Takes g's last child to be the snow cone just made and lowers it from 3.6 to 2.5 so that
        // it caps the main cone. Adding another child to g before this line would move that child
        // instead.
        g.GetChild(g.childCount - 1).localPosition = new Vector3(0, 2.5f, 0);
    }

    // ---- person models ----
    static string WkCrowd(Role role, int seed)
    {
        // Every choice below reads residues of the seed's absolute value, so seeds n and -n give
        // the same key. Guard example: h = 7 gives 7 % 3 = 1 and 7 % 2 = 1, so the key is
        // "WK_Spearman_A_black".
        int h = Mathf.Abs(seed);
        switch (role)
        {
            case Role.Guard:
                return (h % 3 == 0 ? "WK_Light_Infantry_A_" : h % 3 == 1 ? "WK_Spearman_A_" : "WK_Spearman_B_") +
                       (h % 2 == 0 ? "blue" : "black");
            // h % 4 and h % 2 share parity, so Mage_A and Priest_B always come out white, and
            // Priest_A and Mage_B always come out purple.
            case Role.Priest:
                return (h % 4 == 0 ? "WK_Mage_A_" :
                         h % 4 == 1 ? "WK_Priest_A_" : h % 4 == 2 ? "WK_Priest_B_" : "WK_Mage_B_") +
                         (h % 2 == 0 ? "white" : "purple");
            case Role.Thief:
                return h % 3 == 0 ? "BRB_Light_Infantry_B_black" :
                       h % 3 == 1 ? "BRB_Archer_green" : "BRB_Light_Infantry_A_brown";
            // Everyone else gets a worker.
            default:
                // Seeds with h % 3 == 2 get a BRB worker. The colour index uses h / 3 here and h /
                // 2 below, so colour varies apart from the model choice. h = 5 gives colour index
                // 1 % length; h = 4 gives WK_Worker_A_ with colour index 2 % length.
                if (h % 3 == 2)
                    return "BRB_Worker_" + WkWorkerColors[(h / 3) % WkWorkerColors.Length];
                return (h % 2 == 0 ? "WK_Worker_A_" : "WK_Worker_B_") +
                       WkWorkerColors[(h / 2) % WkWorkerColors.Length];
        }
    }

    // The model key a look should wear, or null for spirits.
    public static string NpcKey(Role role, string text, int seed)
    {
        // Null means no model; PersonModel returns null for it.
        if (role == Role.Spirit) return null;
        if (text == null) return WkCrowd(role, seed);
        string l = (text ?? "").ToLowerInvariant();
        int h = Mathf.Abs(seed);
        // Text is lowercased first, so matches ignore case. "healer" is tested before the tavern
        // words, so text containing both picks a doctor.
        if (l.Contains("healer")) return Doctors[h % Doctors.Length];
        if (l.Contains("barkeep") || l.Contains("bartender") || l.Contains("innkeeper") ||
            l.Contains("tavern"))
            return "BRB_Worker_" + WkWorkerColors[h % WkWorkerColors.Length];
        // Merchants draw from the peasant crowd; every other role keeps its own branch in WkCrowd.
        return WkCrowd(role == Role.Merchant ? Role.Peasant : role, seed);
    }

    static float NpcHeight(string key, int seed)
    {
        // Tests run in order and the first match wins, so a key containing both "Kid" and "female"
        // gets the child height; these matches are case-sensitive. In C# a negative seed gives a
        // negative remainder, which lowers the height: seed -3 gives 1.25 - 0.06.
        if (key.Contains("Kid"))
            return 1.25f + (seed % 5) * 0.02f;
        if (key.Contains("female") || key.Contains("Queen") || key.Contains("Beggar_03"))
            return 1.62f + (seed % 5) * 0.02f;
        // A BRB_Worker key with seed 10 gives 1.8 + 2 * 0.03 = 1.86; other BRB models are fixed at
        // 1.95.
        if (key.StartsWith("BRB_")) return key.StartsWith("BRB_Worker") ? 1.8f + (seed % 4) * 0.03f : 1.95f;
        if (key.StartsWith("WK_Worker")) return 1.6f + (seed % 4) * 0.03f;
        if (key.StartsWith("WK_")) return 1.8f;
        if (key.Contains("Executioner")) return 1.95f;
        return 1.74f + (seed % 7) * 0.02f;
    }

    public static void Plain(GameObject model)
    {
        // Inactive children are included, so hidden parts are converted too.
        foreach (Renderer r in model.GetComponentsInChildren<Renderer>(true))
        {
            // sharedMaterials hands back a copy of the array, so the edited array must be assigned
            // back at the end, or the renderer keeps its old materials.
            Material[] mats = r.sharedMaterials;
            if (r.name.ToLowerInvariant().Contains("head")) r.receiveShadows = false;
            for (int i = 0; i < mats.Length; i++)
            {
                Material m = mats[i];
                // Only materials using the shader named "Standard" are swapped; other materials
                // and null slots stay as they are.
                if (m == null || m.shader == null || m.shader.name != "Standard") continue;
                Material p;
                // The plain cache is keyed by source material, so every renderer and model sharing
                // a material gets the same replacement, and that replacement is built once.
                if (!plain.TryGetValue(m, out p))
                {
                    p = LitUnique(new Color(0.86f, 0.84f, 0.82f), 0.04f);
                    p.name = m.name + " (plain)";
                    if (m.mainTexture != null) p.mainTexture = m.mainTexture;
                    if (p.HasProperty("_Metallic")) p.SetFloat("_Metallic", 0f);
                    // Copies cutout mode (_Mode 1) so alpha-tested parts keep their holes: opaque
                    // blend, depth writes, the alpha-test keyword and queue 2450. The cutoff is
                    // capped at 0.3, so a source of 0.5 becomes 0.3 while one of 0.2 stays 0.2.
                    if (m.HasProperty("_Mode") && m.GetFloat("_Mode") == 1f)
                    {
                        p.SetFloat("_Mode", 1f);
                        p.SetOverrideTag("RenderType", "TransparentCutout");
                        p.SetFloat("_SrcBlend", 1f);
                        p.SetFloat("_DstBlend", 0f);
                        p.SetFloat("_ZWrite", 1f);
                        p.SetFloat("_Cutoff", Mathf.Min(0.3f, m.HasProperty("_Cutoff") ? m.GetFloat("_Cutoff") : 0.5f));
                        p.EnableKeyword("_ALPHATEST_ON");
                        p.renderQueue = 2450;
                    }
                    plain[m] = p;
                }
                mats[i] = p;
            }
            r.sharedMaterials = mats;
        }
    }

    static void DarkNostrils(GameObject mg, Avatar av)
    {
        // Assigns the given avatar when the animator has none, because GetBoneTransform needs it
        // to find the head.
        Animator a = mg.GetComponentInChildren<Animator>();
        if (a == null) return;
        if (a.avatar == null) a.avatar = av;
        Transform head = a.GetBoneTransform(HumanBodyBones.Head);
        if (head == null) return;
        // s runs -1 then +1, giving one nostril on each side, NoseS from the centre line.
        for (int s = -1; s <= 1; s += 2)
        {
            GameObject n = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            // The collider is dropped; Destroy removes it at the end of the frame.
            UnityEngine.Object.Destroy(n.GetComponent<Collider>());
            n.name = "Nostril";
            Material m = LitUnique(new Color(0.03f, 0.015f, 0.01f), 0f);
            n.GetComponent<Renderer>().sharedMaterial = m;
            n.GetComponent<Renderer>().receiveShadows = false;
            n.transform.SetParent(head, false);
            // The nostril is placed in world space along the model instance's axes rather than the
            // head bone's, and it takes the instance's rotation.
            n.transform.position = head.position + mg.transform.forward * NoseF
                                                 + mg.transform.up * NoseU
                                                 + mg.transform.right * (s * NoseS);
            n.transform.rotation = mg.transform.rotation;
            // Dividing by the head's world x scale keeps the world size near NoseR however the
            // bone is scaled; the 0.0001 floor avoids division by zero.
            n.transform.localScale = new Vector3(NoseR, NoseR * 0.7f, NoseR * 0.5f)
                                     / Mathf.Max(0.0001f, head.lossyScale.x);
        }
    }

    // A copy of the mesh with each vertex pulled slightly inward along its normal,
    // cached per source mesh. Null where the source mesh is not readable.
    public static Mesh Sunk(Mesh src)
    {
        Mesh m;
        // An unreadable mesh is cached as null, so later calls return null at once without
        // checking again.
        if (sunk.TryGetValue(src, out m)) return m;
        if (!src.isReadable) { sunk[src] = null; return null; }
        m = UnityEngine.Object.Instantiate(src);
        m.name = src.name + " (sunk)";
        Vector3[] verts = m.vertices, nrm = m.normals;
        // The pull is 0.4 percent of the bounds diagonal. Bounds of 0.3 by 1.8 by 0.5 give a
        // diagonal near 1.89 and a pull near 0.0076.
        float eps = m.bounds.size.magnitude * 0.004f;
        // When normals are missing or their count does not match, the copy keeps its vertices
        // unmoved but is still cached and returned.
        if (nrm.Length == verts.Length)
        {
            for (int j = 0; j < verts.Length; j++) verts[j] -= nrm[j] * eps;
            m.vertices = verts;
        }
        sunk[src] = m;
        return m;
    }

    /// <summary>Renders a head portrait of a person model into a texture.</summary>
    public static Texture2D Portrait(Role role, string look, int seed, string forceKey = null)
    {
        // These are declared outside the try so that the finally block can destroy whatever was
        // made, including after the early null return.
        GameObject body = null;
        GameObject camGo = new GameObject("Portrait camera");
        GameObject lightGo = new GameObject("Portrait light");
        RenderTexture rt = null;
        try
        {
        // A healer is retried until a look wearing a mask comes up.
        for (int tries = 0; tries < 4; tries++)
        {
            // Each try uses seed + tries, so retries differ. The model has no parent and sits at y
            // -400.
            body = PersonModel(null, new Vector3(0, -400f, 0), 0, seed + tries, role, look, forceKey);
            if (body == null) return null;
            // Only an unforced healer look loops; every other call keeps the first model.
            if (look != "healer" || forceKey != null) break;
            bool mask = false;
            foreach (Renderer r in body.GetComponentsInChildren<Renderer>())
                if (r.enabled && r.gameObject.activeInHierarchy && r.name.Contains("Mask")) mask = true;
            // The fourth model is kept even when it has no mask.
            if (mask || tries == 3) break;
            UnityEngine.Object.DestroyImmediate(body);
            body = null;
        }
        // Fixed, generous bounds so the skinned meshes are not culled.
        foreach (SkinnedMeshRenderer skin in body.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            skin.updateWhenOffscreen = true;
            skin.localBounds = new Bounds(Vector3.zero, Vector3.one * 6f);
        }
        Animator anim = body.GetComponentInChildren<Animator>();
        // A humanoid head bone puts the aim point 4 cm above that bone. Otherwise the aim is 0.14
        // below the top of the highest enabled renderer.
        Transform head = anim != null && anim.avatar != null && anim.avatar.isHuman
            ? anim.GetBoneTransform(HumanBodyBones.Head) : null;
        Vector3 aim;
        if (head != null)
            aim = head.position + Vector3.up * 0.04f;
        else
        {
            float top = -1e9f;
            foreach (Renderer r in body.GetComponentsInChildren<Renderer>())
                if (r.enabled) top = Mathf.Max(top, r.bounds.max.y);
            aim = new Vector3(0, top - 0.14f, 0);
        }

        Camera camera = camGo.AddComponent<Camera>();
        // The camera is disabled so it draws only on the explicit Render call below.
        camera.enabled = false;
        camera.clearFlags = CameraClearFlags.SolidColor;
        camera.backgroundColor = new Color(0.2f, 0.12f, 0.1f, 1f);
        camera.fieldOfView = 28f;
        camera.nearClipPlane = 0.05f;
        camera.farClipPlane = 6f;
        // The camera sits 1.15 in front along the body's forward axis and looks 0.1 below the aim
        // point; the far plane at 6 drops distant geometry.
        camGo.transform.position = aim + body.transform.forward * 1.15f + Vector3.up * 0.02f;
        camGo.transform.LookAt(aim + Vector3.down * 0.1f);

        Light key = lightGo.AddComponent<Light>();
        key.type = LightType.Point;
        key.range = 8f;
        key.intensity = 1.5f;
        key.color = new Color(1f, 0.92f, 0.82f);
        // The key light sits 0.6 above and 0.5 to the right of the camera.
        lightGo.transform.position = camGo.transform.position + Vector3.up * 0.6f + body.transform.right * 0.5f;

        rt = new RenderTexture(380, 472, 24);
        camera.targetTexture = rt;
        camera.Render();
        // ReadPixels reads from the active render texture, so rt is made active for the copy and
        // the previous target is restored afterwards.
        RenderTexture prev = RenderTexture.active;
        RenderTexture.active = rt;
        Texture2D image = new Texture2D(rt.width, rt.height, TextureFormat.RGB24, false);
        image.ReadPixels(new Rect(0, 0, rt.width, rt.height), 0, 0);
        // Apply uploads the read pixels to the texture.
        image.Apply();
        RenderTexture.active = prev;
        camera.targetTexture = null;

        return image;
        }
        finally
        {
            if (body != null) UnityEngine.Object.DestroyImmediate(body);
            UnityEngine.Object.DestroyImmediate(camGo);
            UnityEngine.Object.DestroyImmediate(lightGo);
            // Object.Destroy frees the render texture at the end of the frame.
            if (rt != null) UnityEngine.Object.Destroy(rt);
        }
    }

    public static GameObject PersonModel(Transform parent, Vector3 pos, float yaw, int seed,
                                         Role role, string look, string forceKey = null)
    {
        // Returns null without building anything when the database, key, entry or prefab is
        // missing; spirits end here through NpcKey's null.
        FoeModels db = FoeModels.Get();
        if (db == null) return null;
        string key = forceKey ?? NpcKey(role, look, seed);
        if (key == null) return null;
        FoeModels.Entry e = db.Find(key);
        if (e == null || e.prefab == null)
        {
            Debug.LogWarning("[PersonModel] no entry for " + key);
            return null;
        }
        // Without a humanoid avatar only the WK_ and BRB_ models are used; they run
        // on their own clips.
        if ((e.avatar == null || !e.avatar.isHuman) &&
            !key.StartsWith("WK_") && !key.StartsWith("BRB_"))
        {
            Debug.LogWarning("[PersonModel] no humanoid avatar for " + key);
            return null;
        }

        // In the hierarchy, the root holds position and yaw, "Model" holds the height scale and
        // ground offset, and the prefab instance sits inside it at zero.
        GameObject root = new GameObject("Person " + role + " " + key);
        root.transform.SetParent(parent, false);
        root.transform.localPosition = pos;
        root.transform.localRotation = Quaternion.Euler(0, yaw, 0);
        Transform m = new GameObject("Model").transform;
        m.SetParent(root.transform, false);
        GameObject mg = UnityEngine.Object.Instantiate(e.prefab, m);
        mg.transform.localPosition = Vector3.zero;
        mg.transform.localRotation = Quaternion.identity;
        // Plain runs after the FoeModels shader call, so it sees the shaders that call left.
        FoeModels.FixShaders(mg, e);
        Plain(mg);

        // Parts named "stand" are hidden.
        foreach (Renderer r in mg.GetComponentsInChildren<Renderer>(true))
            if (r.name.ToLowerInvariant().Contains("stand")) r.enabled = false;

        // Measure the figure, scale it to its height and stand it on the ground.
        bool any = false;
        Bounds b = new Bounds();
        // Without the inactive flag only active renderers count, and the renderers disabled above
        // are skipped, so hidden parts don't stretch the bounds.
        foreach (Renderer r in mg.GetComponentsInChildren<Renderer>())
        {
            if (!r.enabled) continue;
            if (!any) { b = r.bounds; any = true; } else b.Encapsulate(r.bounds);
        }
        // The bottom is raised to the lowest skinned vertex where that lies above the bounds.
        float skinCap = 1e9f;
        Mesh bake = new Mesh();
        foreach (SkinnedMeshRenderer s in mg.GetComponentsInChildren<SkinnedMeshRenderer>())
        {
            if (!s.enabled || s.sharedMesh == null) continue;
            // Each baked vertex is taken through the renderer's transform to a world height, and
            // the lowest height is kept.
            s.BakeMesh(bake, true);
            foreach (Vector3 v in bake.vertices)
                skinCap = Mathf.Min(skinCap, s.transform.TransformPoint(v).y);
        }
        // One scratch mesh is reused for every renderer and destroyed afterwards.
        UnityEngine.Object.Destroy(bake);
        // A skinCap still at 1e9 means no vertex was baked. The bottom rises only when the lowest
        // vertex lies above the bottom of the bounds.
        if (skinCap < 1e8f && skinCap > b.min.y) b.SetMinMax(new Vector3(b.min.x, skinCap, b.min.z), b.max);
        // Falls back to 1.8 when nothing was measured or the measured height is under 1 cm.
        float have = any && b.size.y > 0.01f ? b.size.y : 1.8f;
        float want = NpcHeight(key, seed);
        float scale = want / have;
        m.localScale = Vector3.one * scale;
        // The bounds were taken at scale 1, so the gap between the figure's bottom and the root is
        // scaled too. With have 2.0 and want 1.8 the scale is 0.9, and a bottom 0.05 below the
        // root gives an offset of 0.045 upward.
        m.localPosition = new Vector3(0f, -(b.min.y - root.transform.position.y) * scale, 0f);

        Transform bodyT = new GameObject("Body").transform;
        Transform headT = new GameObject("Head").transform;
        Transform armL = new GameObject("ArmL").transform;
        Transform armR = new GameObject("ArmR").transform;
        Transform legL = new GameObject("LegL").transform;
        Transform legR = new GameObject("LegR").transform;
        // Six empty part transforms under the root are handed to Folk.Init and, for humanoids, to
        // NpcHuman.Attach.
        foreach (Transform bt in new[] { bodyT, headT, armL, armR, legL, legR })
            bt.SetParent(root.transform, false);

        Folk folk = root.AddComponent<Folk>();
        folk.role = role;
        folk.Init(bodyT, headT, armL, armR, legL, legR, seed);

        if (e.avatar != null && e.avatar.isHuman)
        {
            if (!NpcHuman.Attach(mg, e.avatar, folk, bodyT, headT, armL, armR, legL, legR, seed))
            {
                // A failed humanoid attach removes the whole person and returns null.
                UnityEngine.Object.Destroy(root);
                return null;
            }
            // Mood by trade and role.
            string l = (look ?? "").ToLowerInvariant();
            int mood;
            // Checks run in order, so a guard whose look says merchant gets 1, not 2.
            // Contains("man") also matches words such as "woman". A peasant with seed 9 and look
            // "farmer" gets 3, since 9 % 3 = 0.
            if (l.Contains("merchant") || l.Contains("barkeep") || l.Contains("innkeeper") ||
                l.Contains("healer") || l.Contains("servant") || l.Contains("bartender"))
                mood = 1;
            else if (role == Role.Guard || role == Role.Thief || l.Contains("executioner"))
                mood = 2;
            else if (role == Role.Priest)
                mood = 4;
            else
                mood = (role == Role.Peasant && seed % 3 == 0) || l.Contains("beggar") ||
                       l.Contains("slave") || l.Contains("cripple") ||
                       (l.Contains("man") && seed % 2 == 0)
                    ? 3 : 0;
            // Relies on NpcHuman.Attach having placed an NpcHuman under the root.
            NpcHuman nh = root.GetComponentInChildren<NpcHuman>();
            nh.SetMood(mood);
        }
        else
        {
            // seed % 100 * 0.1 gives 0 to 9.9 for non-negative seeds: seed 1234 gives 34, then
            // 3.4.
            FoeModel st = FoeModel.Attach(mg, e, seed % 100 * 0.1f);
            NpcClipDriver drv = root.AddComponent<NpcClipDriver>();
            drv.fm = st;
            drv.folk = folk;
        }
        return root;
    }


    // ---- doorway, chest and sights ----
    // Edge kinds: 1 and 3 count as walls, 0 and 2 as ways through.
    static int EdgeType(MapData m, int cx, int cy, int d)
    {
        // Directions 0 to 3 are north, east, south and west. East and south read the west or north
        // wall of the neighbouring cell, and past the map's east or south border they count as
        // wall kind 1.
        switch (d)
        {
            case 0: return m.NorthWall(cx, cy);
            case 1: return cx + 1 < m.width ? m.WestWall(cx + 1, cy) : 1;
            case 2: return cy + 1 < m.height ? m.NorthWall(cx, cy + 1) : 1;
            default: return m.WestWall(cx, cy);
        }
    }

    // A frame for a cell's piece: against a wall of the wanted kind, or any wall,
    // facing into the cell; near one edge where the cell has no wall.
    public static Transform Frame(Transform parent, MapData m, int cx, int cy, int seed,
                                  int wantEdge, out bool wall)
    {
        // A wantEdge below 0 skips this first pass. When no edge has the wanted kind, any edge of
        // kind 1 or 3 qualifies.
        List<int> want = new List<int>();
        if (wantEdge >= 0)
            for (int d = 0; d < 4; d++) if (EdgeType(m, cx, cy, d) == wantEdge) want.Add(d);
        if (want.Count == 0)
            for (int d = 0; d < 4; d++)
            {
                int e = EdgeType(m, cx, cy, d);
                if (e == 1 || e == 3) want.Add(d);
            }
        wall = want.Count > 0;
        // With walls at directions 1 and 3 and seed 5, 5 % 2 = 1 picks face 3; a cell with no
        // walls faces seed % 4.
        int face = wall ? want[seed % want.Count] : seed % 4;
        // With portal doors, prefer a wall whose opposite side is a way through.
        if (wall && PortalDoors)
        {
            // The first candidate, in direction order, whose opposite edge is passable replaces
            // the seeded pick.
            foreach (int d in want)
            {
                int back = EdgeType(m, cx, cy, (d + 2) % 4);
                if (back == 0 || back == 2) { face = d; break; }
            }
        }
        Vector3 c = DungeonBuilder.CellCenter(cx, cy);
        Transform fr = new GameObject(wall ? "Frame" : "FrameOpen").transform;
        fr.SetParent(parent, false);
        // Against a wall the frame sits 1 from the cell centre; in an open cell it sits 0.85 from
        // it.
        fr.position = c + Dir3[face] * (wall ? 1f : 0.85f);
        // Doorways (wantEdge 2) clear a radius of 3.6 with portal doors or 2 without, and other
        // pieces clear 1.6. Portal doorways clear a further 6.5 with the flag set to true.
        ClearZone(c, wantEdge == 2 && PortalDoors ? 3.6f : wantEdge == 2 ? 2f : 1.6f, false);
        if (wantEdge == 2 && PortalDoors) ClearZone(c, 6.5f, true);
        // Looking along -Dir3[face] turns the frame to face back into the cell.
        fr.rotation = Quaternion.LookRotation(-Dir3[face], Vector3.up);
        // The side the frame is approached from: the opposite one if passable, else any other passable side.
        int back2 = (face + 2) % 4;
        if (EdgeType(m, cx, cy, back2) != 0 && EdgeType(m, cx, cy, back2) != 2)
        {
            back2 = -1;
            for (int d = 0; d < 4; d++)
            {
                int e = EdgeType(m, cx, cy, d);
                if (d != face && (e == 0 || e == 2)) { back2 = d; break; }
            }
        }
        // When no passable side is found, the approach direction falls back to straight into the
        // cell.
        fr.gameObject.AddComponent<FrameApproach>().dir = back2 >= 0 ? Dir3[back2] : -Dir3[face];
        return fr;
    }

    public static GameObject Piece(Transform parent, MapData m, int cx, int cy, int kind,
                                   int sub, string label, string said, int seed,
                                   out Vector3 anchor, bool plate = true)
    {
        GameObject go = null;
        bool wall;
        Vector3 c = DungeonBuilder.CellCenter(cx, cy);
        // Kinds not in the switch return null with this anchor, 1.7 above the cell centre.
        anchor = c + Vector3.up * 1.7f;
        switch (kind)
        {
            case 2:
                // Kind 2 is a shop: sub 1 builds a healer booth, sub 2 a tavern, and any other
                // value a stall.
                Transform df = Frame(parent, m, cx, cy, seed, -1, out wall);
                go = df.gameObject;
                if (sub == 1) HealerBooth(df, seed, label);
                else if (sub == 2) Tavern(df, seed, label);
                else Stall(df, seed, label);
                anchor = df.TransformPoint(new Vector3(0, 1.8f, 0.5f));
                break;
            case 4:
                Transform ff = Frame(parent, m, cx, cy, seed, -1, out wall);
                go = ff.gameObject;
                // The person stands 0.5 to the left or right depending on seed parity.
                float off = (seed % 2 == 0 ? -1f : 1f) * 0.5f;
                Role rl = RoleFor(said + " " + label);
                // Special cases run in order: the hall, then Irkalla's shrine, then the clam. A
                // shrine or clam call that fails falls through to a person.
                if (IsFreeportHall(m, said, label))
                {
                    TownHall(ff, plate ? label : "");
                    anchor = ff.TransformPoint(new Vector3(0, 1.7f, 0.4f));
                    break;
                }
                // At Irkalla's shrine, the shrine stands in for a person.
                if (m.id == 80 && (said + " " + label).ToLowerInvariant().Contains("irkalla"))
                {
                    if (IrkallaShrine(ff, plate ? "Shrine of Irkalla" : ""))
                    {
                        anchor = ff.TransformPoint(new Vector3(0, 1.6f, 0.5f));
                        break;
                    }
                }
                // A giant clam in the sunken map's corner cell.
                if (m.id == SunkenMap && cx == 1 && cy == 1)
                {
                    GameObject clam = GiantClam(ff, new Vector3(0, 0, wall ? 0.7f : 0.1f));
                    if (clam != null)
                    {
                        anchor = clam.transform.position + Vector3.up * 1f;
                        break;
                    }
                }
                // The person stands 0.5 into the frame against a wall, or 0.4 in an open cell; the
                // look text is said and label joined.
                GameObject pg = Person(ff, new Vector3(off, 0, wall ? 0.5f : 0.4f), 0, seed, rl,
                                       said + " " + label);
                if (plate)
                    Label(pg.transform, new Vector3(0, 2.22f, 0), label, new Color(0.97f, 0.92f, 0.65f),
                          0.55f, 3.4f, 12, true, true);
                anchor = pg.transform.position + Vector3.up * 1.4f;
                break;
            case 5:
                Transform fc = Frame(parent, m, cx, cy, seed, -1, out wall);
                go = fc.gameObject;
                Chest(fc, seed);
                anchor = fc.TransformPoint(new Vector3(0, 0.6f, 0.4f));
                break;
            case 6:
                Transform fs = Frame(parent, m, cx, cy, seed, -1, out wall);
                go = fs.gameObject;
                // A mirror gets no plate.
                Sight(fs, seed, label, said, plate && (label == null ||
                      label.IndexOf("mirror", StringComparison.OrdinalIgnoreCase) < 0), sub == 1);
                anchor = fs.TransformPoint(new Vector3(0, 1.0f, 0.5f));
                break;
            case 1:
                {
                    // Doorways ask Frame for an edge of kind 2. Portal doors take precedence over
                    // the Magan temple and the door sign.
                    Transform fw = Frame(parent, m, cx, cy, seed, 2, out wall);
                    go = fw.gameObject;
                    if (PortalDoors)
                        PortalDoor(fw, true);
                    else if (m.id == MountainMap && label != null && label.ToLowerInvariant().Contains("magan"))
                        MaganTemple(fw, plate ? label : "");
                    else
                    {
                        DoorSign(fw, seed, label, wall);
                        // The mountain gate is added only when the frame stands against a wall.
                        if (wall && m.id == MountainMap) MountainGate(fw);
                    }
                    anchor = fw.TransformPoint(new Vector3(0, 1.8f, 0.2f));
                    break;
                }
        }
        return go;
    }

}
} // namespace DragonWars
