/*
 * Poses a humanoid model by hand every late update, copying the limb angles of a simpler puppet
 * instead of playing animation clips. Attach samples the avatar once: for each limb bone it stores
 * the rest rotation and the rest direction toward its child bone, both in root space. It also
 * collects finger muscles and head and chest rest rotations, then switches the Animator off. Tick
 * turns the puppet's arm and leg X angles into swing angles, builds target directions with Hang
 * and rotates bones from their rest pose with Aim. Face drives expression blend shapes, but only
 * after SetMood has found the face renderer and its shape indices.
 */
using UnityEngine;

namespace DragonWars {
/// <summary>
/// Companion body puppet. Starts exactly at bind pose and composes deltas from
/// there, so the shoulders can't be rotated out of anatomical contact. Arms and
/// legs are aimed from bind-pose directions following the puppet's limb swing;
/// head/torso add a little life.
/// </summary>
public class NpcHuman : MonoBehaviour
{
    /// <summary>
    /// Indices 0–7 follow Attach's boneIds order: left and right upper arms, lower arms, upper
    /// legs, then lower legs. restRot and restDir use the same indexing.
    /// </summary>
    Transform[] bone = new Transform[8];
    Quaternion[] restRot = new Quaternion[8];
    Vector3[] restDir = new Vector3[8];   // child-bone direction per bone, in root space

    public static bool ThumbA = true;
    public static float ThumbIn = -0.6f;
    public static float FingIn = -0.35f, TwistSign = 1f;
    public static float FingerCurl = 14f;
    /// <summary>
    /// fingMus holds indices into HumanTrait.MuscleName. fing, fingRest and fingHand are parallel
    /// arrays, matched by index.
    /// </summary>
    int[] fingMus = new int[0]; float[] fingVal = new float[0];
    Transform[] fing = new Transform[0];
    Quaternion[] fingRest = new Quaternion[0];
    int[] fingHand = new int[0];            // 0=left,1=right
    /// <summary>
    /// Each shape index stays -1 until SetMood finds a blend shape with that exact name, and every
    /// use checks for &gt;= 0 first.
    /// </summary>
    int bClose = -1, bSmile = -1, bOpen = -1, bSad = -1, bEvil = -1, bBlink = -1;
    /// <summary>
    /// A negative blinkT means no blink is running; otherwise it is the number of seconds into the
    /// current blink.
    /// </summary>
    float blinkT = -1f;
    /// <summary>
    /// Running peak of leg angular speed in degrees per second, never below 20. It is used to
    /// normalise knee swing.
    /// </summary>
    float maxV = 20f;
    HumanPoseHandler hph; HumanPose hpose;

    Scenery.Folk folk; Transform root, modelRoot;
    Transform aL, aR, lL, lR, headB, chestB, headP, bodyP, holder;
    Quaternion headRest, chestRest;
    Vector3 holderRest;
    float phase; int mode;
    public bool faceOnly;
    public static bool DebugHold;
    SkinnedMeshRenderer face;
    float smile, sad, evil, nextBlink;
    int seedv;
    float swL, swR, prevL, prevR;
    /// <summary>
    /// Only mood 2 clears a value (smile); the other cases set a single field, so sad or evil left
    /// over from an earlier call stays. The face renderer is the first skinned mesh with at least
    /// five blend shapes whose name contains "head", ignoring case; the search runs again on later
    /// calls only while none has been found.
    /// </summary>
    public void SetMood(int mood) {
        switch (mood) {
            case 1: smile = 0.8f; break;
            case 2: evil = 0.45f; smile = 0f; break;
            case 3: sad = 0.55f; break;
            case 4: smile = 0.35f; break;
            default: smile = 0.25f; break;
        }
        if (!face) {
            foreach (var sr in modelRoot.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                if (sr.sharedMesh != null && sr.sharedMesh.blendShapeCount >= 5 && sr.name.ToLowerInvariant().Contains("head")) { face = sr; break; }
        }
        if (!face) return;
        var m = face.sharedMesh;
        for (int i = 0; i < m.blendShapeCount; i++) switch (m.GetBlendShapeName(i)) {
            case "Smile": bSmile = i; break;
            case "Open_Mouth": bOpen = i; break;
            case "Close_Mouth": bClose = i; break;
            case "Sad_Brows": bSad = i; break;
            case "Evil_Brows": bEvil = i; break;
            case "Close_Eyes": bBlink = i; break;
        }
        // The first blink comes 1–4 s after the mood is set.
        nextBlink = Time.time + Random.Range(1f, 4f);
    }
    void Face(float t) {
        if (!face) return;
        bool cheer = folk != null && folk.IsCheering, away = folk != null && folk.Away;
        // Cheering wins over away. Otherwise the smile sways ±0.08 around the mood value, so a
        // smile of 0.25 gives weights between 17 and 33.
        float sm = cheer ? 1f : away ? 0f : smile + 0.08f * Mathf.Sin(t * 0.7f);
        float sd = away ? 0.9f : sad, ev = evil;
        if (bSmile >= 0) face.SetBlendShapeWeight(bSmile, sm * 100f);
        if (bSad >= 0) face.SetBlendShapeWeight(bSad, sd * 100f);
        if (bEvil >= 0) face.SetBlendShapeWeight(bEvil, ev * 100f);
        if (bClose >= 0) face.SetBlendShapeWeight(bClose, (cheer || away) ? 0f : 80f);
        if (bOpen >= 0) face.SetBlendShapeWeight(bOpen, (cheer || away) ? 70f : 0f);
        if (bBlink >= 0) {
            if (blinkT < 0f && Time.time > nextBlink) blinkT = 0f;
            float w = 0f;
            if (blinkT >= 0f) {
                blinkT += Time.deltaTime;
                // The blink weight is half a sine over 0.16 s: at blinkT 0.08 it peaks at 1, which
                // is a weight of 100.
                w = Mathf.Sin(Mathf.Clamp01(blinkT / 0.16f) * Mathf.PI);
                if (blinkT > 0.16f) { blinkT = -1f; nextBlink = Time.time + Random.Range(2.2f, 5.5f); }
            }
            face.SetBlendShapeWeight(bBlink, w * 100f);
        }
    }

    /// <summary>
    /// Wraps an Euler angle into ±180, so 300 becomes -60 and -200 becomes 160.
    /// </summary>
    static float Norm(float deg) { deg %= 360f; if (deg > 180f) deg -= 360f; if (deg < -180f) deg += 360f; return deg; }

    /// <summary>
    /// Returns false, and removes the new component, when any of the eight limb bones or their
    /// child bones is missing.
    /// </summary>
    public static bool Attach(GameObject model, Avatar avatar, Scenery.Folk folk, Transform body, Transform head,
                              Transform aL, Transform aR, Transform lL, Transform lR, int seed) {
        var anim = model.GetComponentInChildren<Animator>();
        if (!anim) anim = model.AddComponent<Animator>();
        anim.runtimeAnimatorController = null;
        anim.avatar = avatar;
        anim.applyRootMotion = false;
        anim.enabled = true;           // for muscle sampling only
        // Rebind plus a zero-length update puts the skeleton into the avatar's default pose before
        // any rest data is read.
        anim.Rebind(); anim.Update(0);

        var boneIds = new[] { HumanBodyBones.LeftUpperArm, HumanBodyBones.RightUpperArm, HumanBodyBones.LeftLowerArm, HumanBodyBones.RightLowerArm,
                              HumanBodyBones.LeftUpperLeg, HumanBodyBones.RightUpperLeg, HumanBodyBones.LeftLowerLeg, HumanBodyBones.RightLowerLeg };
        var childIds = new[] { HumanBodyBones.LeftLowerArm, HumanBodyBones.RightLowerArm, HumanBodyBones.LeftHand, HumanBodyBones.RightHand,
                               HumanBodyBones.LeftLowerLeg, HumanBodyBones.RightLowerLeg, HumanBodyBones.LeftFoot, HumanBodyBones.RightFoot };

        var nh = anim.gameObject.AddComponent<NpcHuman>();
        nh.root = anim.transform; nh.modelRoot = model.transform; nh.folk = folk;
        nh.aL = aL; nh.aR = aR; nh.lL = lL; nh.lR = lR;
        // The seed gives each person a time offset (seed 123 gives 23 × 0.37 = 8.51 s) and an idle
        // arm mode from 0 to 4.
        nh.phase = (seed % 100) * 0.37f;
        nh.mode = seed % 5;
        nh.seedv = seed;
        for (int i = 0; i < 8; i++) {
            var b = anim.GetBoneTransform(boneIds[i]); var c = anim.GetBoneTransform(childIds[i]);
            if (b == null || c == null) { Debug.LogWarning("[NpcHuman] bones missing on " + model.name); anim.enabled = false; Destroy(nh); return false; }
            nh.bone[i] = b; nh.restRot[i] = Quaternion.Inverse(nh.root.rotation) * b.rotation;
            // A unit vector from the bone to its child in root space; Aim rotates this vector onto
            // the target direction.
            nh.restDir[i] = nh.root.InverseTransformDirection(c.position - b.position).normalized;
        }
        var ft = new System.Collections.Generic.List<Transform>();
        var fh = new System.Collections.Generic.List<int>();
        for (int h = 0; h < 2; h++) {
            var ha = anim.GetBoneTransform(h == 0 ? HumanBodyBones.LeftHand : HumanBodyBones.RightHand);
            // Collects every transform below each hand, but not the hand itself, and tags it 0 for
            // left or 1 for right.
            foreach (var f in ha.GetComponentsInChildren<Transform>()) if (f != ha) { ft.Add(f); fh.Add(h); }
        }
        nh.headB = anim.GetBoneTransform(HumanBodyBones.Head);
        nh.chestB = anim.GetBoneTransform(HumanBodyBones.UpperChest) ?? anim.GetBoneTransform(HumanBodyBones.Chest);
        nh.headP = head; nh.bodyP = body;
        nh.holder = model.transform.parent;
        if (nh.holder) nh.holderRest = nh.holder.localPosition;
        if (nh.headB) nh.headRest = Quaternion.Inverse(nh.root.rotation) * nh.headB.rotation;
        if (nh.chestB) nh.chestRest = Quaternion.Inverse(nh.root.rotation) * nh.chestB.rotation;
        nh.hph = new HumanPoseHandler(avatar, anim.transform);
        // The pose is captured only once, here. Tick writes it back every frame with only the
        // finger muscles changed, and then the Aim calls overwrite the limbs.
        nh.hpose = new HumanPose(); nh.hph.GetHumanPose(ref nh.hpose);
        var fm = new System.Collections.Generic.List<int>();
        var mn = HumanTrait.MuscleName;
        for (int mi = 0; mi < mn.Length; mi++) if (mn[mi].Contains("Thumb") || mn[mi].Contains("Index") || mn[mi].Contains("Middle") || mn[mi].Contains("Ring") || mn[mi].Contains("Little")) fm.Add(mi);
        nh.fingMus = fm.ToArray();
        nh.fing = ft.ToArray(); nh.fingHand = fh.ToArray();
        nh.fingRest = new Quaternion[nh.fing.Length];
        for (int i = 0; i < nh.fing.Length; i++) nh.fingRest[i] = nh.fing[i].localRotation;
        // The Animator is switched off after sampling so it cannot overwrite the bone rotations
        // set in LateUpdate.
        anim.enabled = false;
        foreach (var r in model.GetComponentsInChildren<Renderer>(true))
            if (r.name.EndsWith("female_01_Arms")) r.enabled = false;
        foreach (var sr in model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            if (sr.enabled && sr.name.Contains("Arms") && sr.sharedMesh != null) {
                // An arm mesh is replaced only when Scenery.Sunk returns a mesh.
                var sm = Scenery.Sunk(sr.sharedMesh);
                if (sm != null) sr.sharedMesh = sm;
            }
        // One tick without culling, so the pose applies at once even far from the camera.
        nh.Tick(false);
        return true;
    }

    /// World-aim bone i at a unit direction. Because we start from the model's own
    /// rest pose, body width, shoulder sockets, and wrist shapes are preserved exactly.
    void Aim(int i, Vector3 dir, float twist = 0f) {
        // FromToRotation makes the smallest swing that takes the rest direction onto the target
        // and applies it over the rest rotation, so the bone keeps its rest roll. Any twist is
        // then applied around the world aim axis.
        var d = Quaternion.FromToRotation(restDir[i], dir.normalized) * restRot[i];
        bone[i].rotation = root.rotation * d;
        if (twist != 0f) bone[i].rotation = Quaternion.AngleAxis(twist, root.rotation * dir.normalized) * bone[i].rotation;
    }
    /// <summary>
    /// side × sin(a) sets how far out the limb goes, -cos(a) points it down, and the result is then
    /// pitched by f around X. With a = 0 and f = 0 the limb points straight down (0, -1, 0); with f
    /// = π/2 it points along +Z (0, 0, 1).
    /// </summary>
    static Vector3 Hang(float side, float a, float f) {
        Vector3 n = new Vector3(side * Mathf.Sin(a), -Mathf.Cos(a), 0f);
        return Quaternion.AngleAxis(-f * Mathf.Rad2Deg, Vector3.right) * n;
    }
    /// <summary>
    /// Returns the fractional part of a scaled sine, a repeatable value in [0, 1) for each integer.
    /// </summary>
    static float Hash01(int a) { float x = Mathf.Sin(a * 12.9898f + 78.233f) * 43758.5453f; return x - Mathf.Floor(x); }
    void Fingers(float t) {
        if (hph == null || fingMus.Length == 0) return;
        var cam = Camera.main;
        // Skipped when the camera is more than 16 m away.
        if (cam && (cam.transform.position - transform.position).sqrMagnitude > 16 * 16) return;
        hph.GetHumanPose(ref hpose);
        var mn = HumanTrait.MuscleName;
        // per-person hand seed: finger curl and thumb curl per hand
        float fO = -(0.04f + 0.42f * Hash01(seedv * 3 + 1));
        float fH = -(0.04f + 0.42f * Hash01(seedv * 5 + 2));
        // Seeds that leave 2 when divided by 4 make the second hand curl only 30% as much as the
        // first.
        if (seedv % 4 == 2) fH = fO * 0.3f;
        float tR = -(0.25f + 0.4f * Hash01(seedv * 7 + 3));
        float tH = -(0.25f + 0.4f * Hash01(seedv * 11 + 4));
        foreach (var mi in fingMus) {
            string s = mn[mi];
            bool L = s.StartsWith("Left");
            float closeA = L ? fO : fH;
            float thumb = L ? tR : tH;
            float v;
            // Thumb values come from tR or tH scaled by 0.7 or 0.5. Stretch values grow from index
            // finger (0.55) to little finger (1.2), plus a small sway.
            if (s.Contains("Thumb")) v = s.Contains("Spread") ? thumb * 0.7f : thumb * 0.5f;
            else if (s.Contains("Stretched")) v = closeA * (s.Contains("Index") ? 0.55f : s.Contains("Middle") ? 0.8f : s.Contains("Ring") ? 1.0f : 1.2f) + 0.04f * Mathf.Sin(t * 0.7f + mi);
            else v = s.Contains("Spread") ? -0.15f : 0f;
            hpose.muscles[mi] = Mathf.Clamp(v, -1f, 1f);
        }
        hph.SetHumanPose(ref hpose);
    }

    void LateUpdate() { Tick(true); }

    /// distance from the mesh's lowest point to the parent's height
    public string Gap() {
        float lo = 1e9f;
        foreach (var r in modelRoot.GetComponentsInChildren<Renderer>()) if (r.enabled) lo = Mathf.Min(lo, r.bounds.min.y);
        return (lo - transform.parent.position.y).ToString("0.00") +
               " holder " + (holder ? holder.localPosition.y.ToString("0.00") + "/" + holderRest.y.ToString("0.00") : "-");
    }
    void Tick(bool cull) {
        var cam = Camera.main;
        // When called from LateUpdate, posing is skipped beyond 30 m from the camera.
        if (cull && cam && (cam.transform.position - transform.position).sqrMagnitude > 30f * 30f) return;
        float t = Time.time + phase;
        float breathe = Mathf.Sin(t * 1.7f) * 0.02f; // breathing

        if (faceOnly) { Face(t); return; }
        if (hph != null) {
            var mn = HumanTrait.MuscleName;
            foreach (var mi in fingMus) { var s = mn[mi]; float v = 0f;
                // With ThumbIn at -0.6, thumb muscles get -0.6 for spread, -0.24 for "1 Stretched"
                // and -0.3 for the rest. With FingIn at -0.35, finger stretch swings between -0.21
                // and -0.35.
                if (s.Contains("Thumb")) v = s.Contains("Spread") ? ThumbIn : s.Contains("1 Stretched") ? ThumbIn * 0.4f : ThumbIn * 0.5f;
                else if (s.Contains("Stretched")) v = FingIn * (0.8f + 0.2f * Mathf.Sin(t * 0.8f + mi));
                else if (s.Contains("Spread")) v = -0.2f; hpose.muscles[mi] = v; }
            hph.SetHumanPose(ref hpose);
        }
        bool still = folk == null || !folk.walking;
        // The puppet's local X angles, wrapped to ±180, are the swing angles in degrees.
        float pL = Norm(aL.localEulerAngles.x), pR = Norm(aR.localEulerAngles.x);
        float lL0 = Norm(lL.localEulerAngles.x), lR0 = Norm(lR.localEulerAngles.x);
        // Only the left puppet arm decides the raised pose.
        bool stand = pL < -100f;
        // sw is +1 when the right upper arm rests toward +X in root space and -1 otherwise; every
        // Hang side is multiplied by it.
        float sw = restDir[1].x >= 0f ? 1f : -1f;        // visible-left arm side
        // The sideways angle in radians: 0.12 plus ±0.02 of breathing.
        float inL = 0.12f + breathe, inR = 0.12f + breathe;
        if (stand) {
            // puppet arm raised past -100 deg: both arms raised overhead
            Aim(0, new Vector3(-sw * 0.35f, 1f, 0f)); Aim(1, new Vector3(sw * 0.35f, 1f, 0f));
            Aim(2, new Vector3(-sw * 0.20f, 1f, 0f)); Aim(3, new Vector3(sw * 0.20f, 1f, 0f));
        } else {
            float pl = -pL * Mathf.Deg2Rad * (still ? 0.45f : 1f);   // squeeze the stroke when still
            float pr = -pR * Mathf.Deg2Rad * (still ? 0.45f : 1f);
            float aa = 0.35f + 0.08f * Mathf.Sin(t * 0.6f), ab = 0.35f + 0.08f * Mathf.Sin(t * 0.6f + 2f);   // rest hang
            if (still) {
                pl = 0.05f * Mathf.Sin(t * 0.9f); pr = 0.05f * Mathf.Sin(t * 0.9f + 1.3f);
                // Mode 1 swings the right arm, mode 2 holds both arms slightly forward and out,
                // mode 3 raises the left arm and mode 4 keeps the arms back. Mode 0 and any other
                // value keep only the small sway.
                if (mode == 1) { pr = 0.20f + 0.05f * Mathf.Sin(t * 1.8f); ab = 0.45f + 0.1f * Mathf.Sin(t * 1.8f + 1f); }
                else if (mode == 2) { pl = pr = 0.12f; aa = ab = 0.40f; inL = inR = 0.2f; }
                else if (mode == 3) { pl = 0.18f + 0.04f * Mathf.Sin(t * 1.3f); aa = 0.5f + 0.1f * Mathf.Sin(t * 1.3f + 0.5f); }
                else if (mode == 4) { pl = pr = -0.12f; aa = ab = 0.12f; }   // resting hands by the sides
            }
            if (DebugHold) { pl = pr = 1.35f; aa = ab = 0.25f; }   // palms front + arms low
            Aim(0, Hang(-sw, inL, pl));
            Aim(1, Hang(+sw, inR, pr));
            // The forearm twist ranges from 27° to 43°, with opposite signs on the two sides.
            float twist = 35f + 8f * Mathf.Sin(t * 0.7f);
            // Forearm pitch is the upper-arm pitch plus aa, so the elbow bends forward about
            // 0.27–0.43 rad. The sideways angle is half that of the upper arm.
            Aim(2, Hang(-sw, inL * 0.5f, pl + aa), twist * sw * TwistSign);
            Aim(3, Hang(+sw, inR * 0.5f, pr + ab), -twist * sw * TwistSign);
        }
        if (headB && headP) {
            // The head copies 90% of the puppet head's yaw and 80% of its pitch. When still it
            // adds a 9° idle sway.
            float yaw = Norm(headP.localEulerAngles.y), pitch = Norm(headP.localEulerAngles.x);
            if (still) yaw += 9f * Mathf.Sin(t * 0.45f);
            headB.rotation = root.rotation * Quaternion.Euler(pitch * 0.8f, yaw * 0.9f, 0f) * headRest;
        }
        if (chestB) {
            // Breathing tilts the chest by ±0.8°, and walking adds a 5° lean. Yaw comes from the
            // leg difference: legs at +20° and -20° give -6°.
            chestB.rotation = root.rotation * Quaternion.Euler(breathe * 40f + (still ? 0f : 5f), still ? 0f : -(lL0 - lR0) * 0.15f, 0f) * chestRest;
        }
        // While walking, the holder bobs with 1.2 × the puppet body's height; otherwise it is
        // reset to its rest position.
        if (holder && bodyP && !still) holder.localPosition = holderRest + new Vector3(0, bodyP.localPosition.y * 1.2f, 0);
        else if (holder) holder.localPosition = holderRest;

        Face(t);
        // swing speed from the puppet's leg motion: a leg coming forward bends the knee
        float dt = Time.deltaTime;
        // When still, swing fades toward zero by 20% each frame.
        if (still) { swL = Mathf.Lerp(swL, 0f, 0.2f); swR = Mathf.Lerp(swR, 0f, 0.2f); }
        else if (dt > 0.0001f) {
            // Leg angular speed in degrees per second. A negative value means the leg is coming
            // forward, because Hang's pitch uses the negated angle.
            float dL = (lL0 - prevL) / dt, dR = (lR0 - prevR) / dt;
            // The peak decays by 0.5% a frame but jumps up to any faster current speed.
            maxV = Mathf.Max(maxV * 0.995f, Mathf.Abs(dL), Mathf.Abs(dR), 20f);
            // Smoothing that does not depend on frame rate: at dt = 1/60, k ≈ 0.26.
            float k = 1f - Mathf.Exp(-dt * 18f);
            swL = Mathf.Lerp(swL, Mathf.Clamp01(-dL / maxV), k);
            swR = Mathf.Lerp(swR, Mathf.Clamp01(-dR / maxV), k);
            prevL = lL0; prevR = lR0;
        }
        // thighs follow the puppet leg's stroke
        float follow = still ? 0.4f : 0.62f;
        const float D2 = Mathf.Deg2Rad;
        // A walking leg at -20° gives 20 × 0.01745 × 0.62 ≈ 0.216 rad forward.
        float baseL = -lL0 * D2 * follow, baseR = -lR0 * D2 * follow;
        // knee bend from swing speed and forward leg angle
        float elL = (still ? 0.03f : 0.14f) + 0.95f * swL + Mathf.Max(0f, lL0) * D2 * 0.55f;
        float elR = (still ? 0.03f : 0.14f) + 0.95f * swR + Mathf.Max(0f, lR0) * D2 * 0.55f;
        // Thighs and shins hang almost straight, only 0.03 rad out to the side.
        Aim(4, Hang(-sw, 0.03f, baseL)); Aim(5, Hang(+sw, 0.03f, baseR));
        Aim(6, Hang(-sw, 0.03f, baseL - elL));
        Aim(7, Hang(+sw, 0.03f, baseR - elR));
        // An average knee bend of 0.64 rad lowers the holder by 0.04 × 0.5 = 0.02 units on top of
        // the bob.
        if (holder && !still) holder.localPosition -= new Vector3(0, 0.04f * Mathf.Max(0f, (elL + elR) * 0.5f - 0.14f), 0);   // bent knees lower the body
    }
}
}
