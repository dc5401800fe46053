/*
 * Adds procedural idle motion to humanoid characters that have no animation clips. Add runs once
 * per character. It poses a throwaway copy of the spawn prefab through the character's avatar and
 * reads back local bone rotations for the finger curl, two body poses, five arm poses and three
 * swing poses. It stores these on a new NpcHands and then destroys the copy. Each LateUpdate
 * writes blends of those rotations onto the character's bones, driven by the public bound, clasp,
 * talk, smile, sad and evil values and the folk's cheering flag, and Alive layers head tracking
 * and sway on top.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DragonWars
{
    /// <summary>
    /// Gives villagers a lifelike idle: curled fingers, a slow body shift, arm poses
    /// (relaxed, clasped, bound, gesturing, cheering), head glances and facial blend
    /// shapes. Works on any humanoid folk model through its own avatar.
    /// </summary>
    public class NpcHands : MonoBehaviour
    {
        /// <summary>
        /// Bones driven by the two idle body poses. Only those present on both the character and
        /// the posed copy are kept, so bodyL, poseA and poseB share indices.
        /// </summary>
        static readonly HumanBodyBones[] Body = {
            HumanBodyBones.Spine, HumanBodyBones.Chest, HumanBodyBones.UpperChest,
            HumanBodyBones.Neck, HumanBodyBones.Head,
            HumanBodyBones.LeftUpperLeg, HumanBodyBones.LeftLowerLeg, HumanBodyBones.LeftFoot,
            HumanBodyBones.RightUpperLeg, HumanBodyBones.RightLowerLeg, HumanBodyBones.RightFoot
        };
        /// <summary>
        /// Finger bones of this character. fingR holds, at the same index, the curled local
        /// rotation written onto each bone every frame.
        /// </summary>
        Transform[] fingL = new Transform[0];
        Quaternion[] fingR = new Quaternion[0];
        Transform[] bodyL = new Transform[0];
        /// <summary>
        /// poseA and poseB are the two body poses, indexed like bodyL, and LateUpdate slerps
        /// between them.
        /// </summary>
        Quaternion[] poseA = new Quaternion[0];
        Quaternion[] poseB = new Quaternion[0];
        /// <summary>
        /// Upper arm, forearm and hand, left then right, filled in Add.
        /// </summary>
        Transform[] armL = new Transform[0];
        /// <summary>
        /// The bones the arm poses drive, left side first, which is why LateUpdate treats indices
        /// below 4 as the left arm. relaxArm, claspArm, boundArm, gestArm, cheerArm and relaxT all
        /// follow this order.
        /// </summary>
        static readonly HumanBodyBones[] RelaxArms = {
            HumanBodyBones.LeftShoulder, HumanBodyBones.LeftUpperArm, HumanBodyBones.LeftLowerArm, HumanBodyBones.LeftHand,
            HumanBodyBones.RightShoulder, HumanBodyBones.RightUpperArm, HumanBodyBones.RightLowerArm, HumanBodyBones.RightHand
        };
        /// <summary>
        /// Three rows of six arm rotations ordered like armL: swung back, neutral, swung forward.
        /// Eval blends them.
        /// </summary>
        Quaternion[][] swing;
        Transform hipL, kneeL, hipR, kneeR;
        Scenery.Folk folk;
        /// <summary>
        /// t0 offsets each character's clock so neighbours don't move in step, and speed sets the
        /// body-pose oscillation rate, from 0.25 to 0.45.
        /// </summary>
        float t0, speed;
        public bool relax;
        Quaternion[] relaxArm;
        /// <summary>
        /// FoeModel used when there is no folk; while it stays null it is looked up again each
        /// frame.
        /// </summary>
        FoeModel relaxFm;
        /// <summary>
        /// Public targets from 0 to 1: bound and clasp pick arm poses, and smile, sad and evil
        /// drive face shapes. The eased copies below move toward them gradually instead of jumping.
        /// </summary>
        public float bound, smile = 0.2f, sad, evil, clasp;
        public bool talk;
        public bool lookAtPoint;   // look at lookPoint instead of the camera
        public Vector3 lookPoint;  // world space
        Quaternion[] claspArm, cheerArm;
        float claspNow, cheerNow;
        Transform spineT, chestT, neckT, headT;
        float lookYaw, lookPitch, glanceAt, glanceYaw, glanceT;
        Quaternion[] boundArm, gestArm;
        float talkNow;
        SkinnedMeshRenderer face;
        /// <summary>
        /// Blend shape indices on face, where -1 means the mesh has no shape of that name and that
        /// channel is skipped.
        /// </summary>
        int bSmile = -1, bOpen = -1, bClose = -1, bSad = -1, bEvil = -1, bBlink = -1;
        /// <summary>
        /// Current eased values. blinkT is the time into the running blink, or -1 when none is
        /// running, and blinkAt is when the next blink starts.
        /// </summary>
        float fSmile, fSad, fEvil, fOpen, boundNow, blinkT = -1f, blinkAt;
        Transform handBoneL, handBoneR;
        Transform[] relaxT;
        /// <summary>
        /// At 1 the hand bones are left unscaled; any other value is reapplied every frame in
        /// LateUpdate.
        /// </summary>
        float handScale = 1f;

        /// <summary>
        /// Deterministic pseudo-random value from an integer: the sine is scaled and only its
        /// fractional part kept, so the result lies in [0, 1) and equal inputs always give equal
        /// values.
        /// </summary>
        static float Hash01(int a) { float v = Mathf.Sin(a * 12.9898f + 78.233f) * 43758.547f; return v - Mathf.Floor(v); }

        /// <summary>
        /// Writes v, clamped to the muscle range -1..1, into the slot whose muscle name equals key.
        /// A name that is not found leaves m unchanged.
        /// </summary>
        static void SetM(float[] m, string[] names, string key, float v)
        {
            for (int i = 0; i < names.Length; i++)
                if (names[i] == key) { m[i] = Mathf.Clamp(v, -1f, 1f); return; }
        }

        /// prefab = the model this character was spawned from; a hidden copy of it is
        /// posed with this avatar to read the bone rotations of each pose.
        public static void Add(GameObject go, Animator anim, Avatar avatar, float phase, GameObject prefab)
        {
            // Nothing is added for a missing or non-human avatar, a missing prefab, or a character
            // that already has the component, so calling Add twice adds only one.
            if (anim == null || avatar == null || !avatar.isHuman || prefab == null || go.GetComponent<NpcHands>() != null)
                return;
            // Every pose below reads HandTune values, so they are loaded before any pose is built.
            HandTune.Load();
            // Per-character seed from the instance ID and phase. Example: ID -12345 gives -12345 %
            // 9973 = -2372, absolute value 2372, and phase 0.5 adds 50, giving seed 2422. Each
            // Hash01 call below mixes the seed with its own multiplier and offset, so each trait
            // varies on its own.
            int seed = (Mathf.Abs(go.GetInstanceID() % 9973)) + Mathf.RoundToInt(phase * 100f);
            Scenery.Folk folk = go.GetComponentInParent<Scenery.Folk>();
            GameObject clone = null;
            // The finally block destroys the copy on every exit, including the early return when
            // the copy has no Animator and any exception while posing.
            try
            {
                // a hidden copy posed through this avatar shows what each muscle
                // value means for it
                clone = Object.Instantiate(prefab, new Vector3(0f, -2000f, 0f), Quaternion.identity);
                Animator ca = clone.GetComponentInChildren<Animator>();
                if (ca == null) return;
                // With no controller and the Animator disabled, the copy's bones move only through
                // SetHumanPose.
                ca.avatar = avatar;
                ca.runtimeAnimatorController = null;
                ca.enabled = false;
                // Muscle values are applied through this character's avatar onto the copy's bones,
                // so the local rotations read back can be written onto the character's matching
                // bones.
                HumanPoseHandler ph = new HumanPoseHandler(avatar, ca.transform);
                HumanPose pose = default(HumanPose);
                // Starts from the copy's current pose. pose.muscles is the same array for every
                // pose built below, so a muscle value carries over until it is set again.
                ph.GetHumanPose(ref pose);
                string[] names = HumanTrait.MuscleName;
                // fingers: a calm, natural curl that differs per character
                float curlL = -(0.04f + 0.42f * Hash01(seed * 3 + 1));
                // Curl values fall between -0.04 and -0.46, one per hand.
                float curlR = -(0.04f + 0.42f * Hash01(seed * 5 + 2));
                // With seed 2422, 2422 % 4 = 2, so this character's right hand takes 30% of the
                // left curl.
                if (seed % 4 == 2) { curlR = curlL * 0.3f; } // a few folk with a looser right hand
                // Thumb values fall between -0.25 and -0.65.
                float thumbL = -(0.25f + 0.4f * Hash01(seed * 7 + 3));
                float thumbR = -(0.25f + 0.4f * Hash01(seed * 11 + 4));
                for (int i = 0; i < names.Length; i++)
                {
                    string n = names[i];
                    // Only finger and thumb muscles are changed here; all other muscles keep the
                    // copy's values.
                    if (!n.Contains("Thumb") && !n.Contains("Index") && !n.Contains("Middle")
                        && !n.Contains("Ring") && !n.Contains("Little"))
                        continue;
                    // Finger muscle names begin with Left or Right, which selects that hand's curl
                    // and thumb value.
                    bool left = n.StartsWith("Left");
                    float c = left ? curlL : curlR;
                    float t = left ? thumbL : thumbR;
                    float v;
                    // Spread thumb muscles take 70% of the thumb value and the others take 50%,
                    // each plus its HandTune offset.
                    if (n.Contains("Thumb"))
                        v = (n.Contains("Spread") ? t * 0.7f : t * 0.5f) + (n.Contains("Spread") ? HandTune.TSpread : HandTune.TStretch);
                    else if (n.Contains("Stretched"))
                    {   // from index to little finger, each curls a bit more
                        // Example: a curl of -0.25 gives -0.1375 for the index finger, -0.2 for
                        // the middle, -0.25 for the ring and -0.3 for the little finger, before
                        // HandTune.Fingers is added.
                        float ease = n.Contains("Index") ? 0.55f : n.Contains("Middle") ? 0.8f : n.Contains("Ring") ? 1f : 1.2f;
                        v = c * ease + HandTune.Fingers;
                    }
                    else v = (n.Contains("Spread") ? -0.15f : 0f) + (n.Contains("Spread") ? HandTune.FSpread : 0f);
                    // The remaining finger muscles are spreads, set to -0.15 plus
                    // HandTune.FSpread; any other finger muscle gets 0.
                    pose.muscles[i] = Mathf.Clamp(v, -1f, 1f);
                }
                // Applying the pose moves the copy's finger bones, whose local rotations are read
                // back below.
                ph.SetHumanPose(ref pose);
                // finger bones of this character, paired with the posed copy's rotations
                List<Transform> fl = new List<Transform>();
                List<Quaternion> fr = new List<Quaternion>();
                // HumanBodyBones values 24 to 53 are the finger bones, left thumb through right
                // little finger. A bone missing on either model is skipped, so fl and fr stay
                // paired.
                for (int i = 24; i <= 53; i++)
                {
                    HumanBodyBones b = (HumanBodyBones)i;
                    Transform cb = ca.GetBoneTransform(b);
                    Transform nb = anim.GetBoneTransform(b);
                    if (cb != null && nb != null)
                    {
                        fl.Add(nb);
                        fr.Add(cb.localRotation);
                    }
                }
                {
                    // rest rotations of the copy's legs, kept as they are for the
                    // queen and female models
                    Dictionary<HumanBodyBones, Quaternion> dtoRest = new Dictionary<HumanBodyBones, Quaternion>();
                    // Read before any body muscle changes, so these are the leg rotations of the
                    // copy's starting pose.
                    foreach (HumanBodyBones b in new[] { HumanBodyBones.LeftUpperLeg, HumanBodyBones.LeftLowerLeg, HumanBodyBones.LeftFoot,
                        HumanBodyBones.RightUpperLeg, HumanBodyBones.RightLowerLeg, HumanBodyBones.RightFoot })
                    {
                        Transform cb = ca.GetBoneTransform(b);
                        if (cb != null) dtoRest[b] = cb.localRotation;
                    }
                string pname = prefab.name.ToLowerInvariant();
                // Example: "Queen_A" and "female_01" qualify but "female_03" does not. This flag
                // affects only the leg rest rotations, and the hand scaling below uses its own
                // name test.
                bool isQueen = pname.Contains("queen") || (pname.Contains("female") && !pname.Contains("female_03"));

                // The component is added before its arrays are assigned; nothing shown reads them
                // until LateUpdate.
                NpcHands script = go.AddComponent<NpcHands>();
                script.fingL = fl.ToArray();
                script.fingR = fr.ToArray();
                script.folk = folk;
                // t0 lies between 0 and 20 seconds.
                script.t0 = Hash01(seed) * 20f;
                script.speed = 0.25f + 0.2f * Hash01(seed + 7);
                if (prefab.name.ToLowerInvariant().Contains("female") || prefab.name.ToLowerInvariant().Contains("queen"))
                {
                    script.handScale = 0.7f; // female models: a finer hand
                    script.handBoneL = anim.GetBoneTransform(HumanBodyBones.LeftHand);
                    script.handBoneR = anim.GetBoneTransform(HumanBodyBones.RightHand);
                    // Scaling a hand bone also scales its child finger bones.
                    if (script.handBoneL != null) script.handBoneL.localScale = Vector3.one * script.handScale;
                    if (script.handBoneR != null) script.handBoneR.localScale = Vector3.one * script.handScale;
                }
                // idle: two full-body poses, blended by an eased 0..1 oscillation
                List<Transform> bl = new List<Transform>();
                List<HumanBodyBones> bb = new List<HumanBodyBones>();
                // Only bones present on both rigs are kept, so indices line up with poseA and
                // poseB.
                foreach (HumanBodyBones b in Body)
                {
                    Transform bt = anim.GetBoneTransform(b);
                    if (bt != null && ca.GetBoneTransform(b) != null)
                    {
                        bl.Add(bt);
                        bb.Add(b);
                    }
                }
                script.bodyL = bl.ToArray();
                script.poseA = new Quaternion[bl.Count];
                script.poseB = new Quaternion[bl.Count];
                // Step 0 fills poseA and step 1 fills poseB. The ss terms (±0.04 arm, 0.1 twist,
                // 0.02 sway) flip sign between steps, so the blend rocks across a middle stance.
                for (int step = 0; step < 2; step++)
                {
                    float[] m = pose.muscles;
                    float ss = step == 0 ? 1f : -1f; // opposite sign for the second pose
                    // Both steps hash the same seeds, so only the ss terms differ between the two
                    // poses.
                    float lArmDown = HandTune.ArmDown + 0.22f * (Hash01(seed * 13 + 5) - 0.5f) + 0.04f * ss;
                    float rArmDown = HandTune.ArmDown + 0.22f * (Hash01(seed * 17 + 6) - 0.5f) - 0.04f * ss;
                    float lArmFront = HandTune.ArmFront + 0.25f * (Hash01(seed * 19 + 7) - 0.5f);
                    float rArmFront = HandTune.ArmFront + 0.25f * (Hash01(seed * 23 + 8) - 0.5f);
                    float lFore = HandTune.Forearm + 0.25f * (Hash01(seed * 29 + 9) - 0.5f);
                    float rFore = HandTune.Forearm + 0.25f * (Hash01(seed * 31 + 10) - 0.5f);
                    float twist = 0.3f * (Hash01(seed * 37 + 11) - 0.5f) + 0.1f * ss;
                    float lean = -0.08f + 0.1f * (Hash01(seed * 41 + 12) - 0.5f);
                    float tilt = 0.15f * (Hash01(seed * 43 + 13) - 0.5f);
                    float sway = 0.08f * (Hash01(seed * 47 + 14) - 0.5f) + 0.02f * ss;
                    // Its sign decides which leg stays at HandTune.Knee and which bends 0.12 more
                    // and moves 0.08 back. Its size, 0.1 to 0.2, scales only the sideways spine
                    // bend.
                    float pick = (Hash01(seed * 53 + 15) < 0.5f ? 1f : -1f) * (0.1f + 0.1f * Hash01(seed * 59 + 16));
                    SetM(m, names, "Left Arm Down-Up", lArmDown);
                    SetM(m, names, "Right Arm Down-Up", rArmDown);
                    SetM(m, names, "Left Arm Front-Back", lArmFront);
                    SetM(m, names, "Right Arm Front-Back", rArmFront);
                    SetM(m, names, "Left Forearm Stretch", lFore);
                    SetM(m, names, "Right Forearm Stretch", rFore);
                    SetM(m, names, "Left Hand Down-Up", HandTune.HandDown);
                    SetM(m, names, "Right Hand Down-Up", HandTune.HandDown);
                    SetM(m, names, "Left Shoulder Down-Up", -0.1f);
                    SetM(m, names, "Right Shoulder Down-Up", -0.1f);
                    SetM(m, names, "Neck Turn Left-Right", twist);
                    SetM(m, names, "Head Turn Left-Right", twist * 0.5f);
                    SetM(m, names, "Neck Nod Down-Up", lean);
                    SetM(m, names, "Head Nod Down-Up", lean * 0.5f);
                    SetM(m, names, "Head Tilt Left-Right", tilt);
                    SetM(m, names, "Spine Front-Back", sway);
                    SetM(m, names, "Chest Front-Back", sway * 0.5f);
                    SetM(m, names, "Spine Left-Right", 0.05f * pick);
                    SetM(m, names, "Left Upper Leg Front-Back", HandTune.LegFront + (pick > 0 ? 0.02f : -0.08f));
                    SetM(m, names, "Right Upper Leg Front-Back", HandTune.LegFront + (pick > 0 ? -0.08f : 0.02f));
                    SetM(m, names, "Left Lower Leg Stretch", pick > 0 ? HandTune.Knee : HandTune.Knee - 0.12f);
                    SetM(m, names, "Right Lower Leg Stretch", pick > 0 ? HandTune.Knee - 0.12f : HandTune.Knee);
                    SetM(m, names, "Left Upper Leg In-Out", HandTune.LegOut);
                    SetM(m, names, "Right Upper Leg In-Out", HandTune.LegOut);
                    // Only the Body bones are read back, so the arm muscles set above never reach
                    // poseA or poseB.
                    ph.SetHumanPose(ref pose);
                    Quaternion[] dst = step == 0 ? script.poseA : script.poseB;
                    for (int i = 0; i < bb.Count; i++)
                    {   // for the queen and female models the legs keep their rest rotations
                        Quaternion restR;
                        // Example: for a queen, the LeftUpperLeg entry is the same rest rotation
                        // in both poses, so her legs hold still while her spine, neck and head
                        // still blend.
                        dst[i] = isQueen && dtoRest.TryGetValue(bb[i], out restR) ? restR
                            : ca.GetBoneTransform(bb[i]).localRotation;
                    }
                    // These are set after poseA was read, so they don't alter the body pose but
                    // are captured as relaxArm below. Step 1 then overwrites these arm muscles
                    // with its own values.
                    if (step == 0)
                    {   // relaxed arms hanging at the sides
                        SetM(m, names, "Left Arm Down-Up", -0.86f);
                        SetM(m, names, "Right Arm Down-Up", -0.84f);
                        SetM(m, names, "Left Arm Front-Back", -0.04f);
                        SetM(m, names, "Right Arm Front-Back", 0.02f);
                        SetM(m, names, "Left Forearm Stretch", 0.78f);
                        SetM(m, names, "Right Forearm Stretch", 0.7f);
                        ph.SetHumanPose(ref pose);
                    }
                    if (step == 0)
                    {
                        // store the relaxed arm pose and the bones it drives
                        script.relaxArm = new Quaternion[RelaxArms.Length];
                        for (int i = 0; i < RelaxArms.Length; i++)
                        {
                            Transform rt = ca.GetBoneTransform(RelaxArms[i]);
                            // A bone missing on the copy stores identity. LateUpdate skips any
                            // null entry of relaxT.
                            script.relaxArm[i] = rt != null ? rt.localRotation : Quaternion.identity;
                        }
                        script.relaxT = new Transform[RelaxArms.Length];
                        for (int i = 0; i < RelaxArms.Length; i++)
                            script.relaxT[i] = anim.GetBoneTransform(RelaxArms[i]);
                    }
                }
                {
                    // bound: arms forward with the wrists together
                    float[] m = pose.muscles;
                    // The muscles still hold step 1's values here, so each pose below starts from
                    // the previous one and changes only the muscles it names.
                    SetM(m, names, "Left Arm Down-Up", -0.5f);
                    SetM(m, names, "Right Arm Down-Up", -0.5f);
                    SetM(m, names, "Left Arm Front-Back", 0.32f);
                    SetM(m, names, "Right Arm Front-Back", 0.32f);
                    SetM(m, names, "Left Forearm Stretch", -0.1f);
                    SetM(m, names, "Right Forearm Stretch", -0.1f);
                    SetM(m, names, "Left Arm Twist In-Out", 0.35f);
                    SetM(m, names, "Right Arm Twist In-Out", 0.35f);
                    // Each pose follows the same order: apply the pose, then read the RelaxArms
                    // bones of the copy into the matching array.
                    ph.SetHumanPose(ref pose);
                    script.boundArm = new Quaternion[RelaxArms.Length];
                    for (int i = 0; i < RelaxArms.Length; i++) { Transform rt = ca.GetBoneTransform(RelaxArms[i]); script.boundArm[i] = rt != null ? rt.localRotation : Quaternion.identity; }
                    // gesturing: arms forward, hands raised open
                    SetM(m, names, "Left Arm Twist In-Out", 0f);
                    SetM(m, names, "Right Arm Twist In-Out", 0f);
                    SetM(m, names, "Left Arm Down-Up", -0.8f);
                    SetM(m, names, "Right Arm Down-Up", -0.8f);
                    SetM(m, names, "Left Arm Front-Back", 0.12f);
                    SetM(m, names, "Right Arm Front-Back", 0.12f);
                    SetM(m, names, "Left Forearm Stretch", -0.15f);
                    SetM(m, names, "Right Forearm Stretch", -0.15f);
                    SetM(m, names, "Left Hand Down-Up", 0.25f);
                    SetM(m, names, "Right Hand Down-Up", 0.25f);
                    ph.SetHumanPose(ref pose);
                    script.gestArm = new Quaternion[RelaxArms.Length];
                    for (int i = 0; i < RelaxArms.Length; i++) { Transform rt = ca.GetBoneTransform(RelaxArms[i]); script.gestArm[i] = rt != null ? rt.localRotation : Quaternion.identity; }
                    // clasped: arms in front, upper arms twisted so the wrists meet
                    SetM(m, names, "Left Hand Down-Up", HandTune.HandDown);
                    SetM(m, names, "Right Hand Down-Up", HandTune.HandDown);
                    SetM(m, names, "Left Arm Down-Up", -0.58f);
                    SetM(m, names, "Right Arm Down-Up", -0.58f);
                    SetM(m, names, "Left Arm Front-Back", 0.3f);
                    SetM(m, names, "Right Arm Front-Back", 0.3f);
                    SetM(m, names, "Left Forearm Stretch", 0.02f);
                    SetM(m, names, "Right Forearm Stretch", 0.02f);
                    SetM(m, names, "Left Arm Twist In-Out", 0.38f);
                    SetM(m, names, "Right Arm Twist In-Out", 0.38f);
                    ph.SetHumanPose(ref pose);
                    script.claspArm = new Quaternion[RelaxArms.Length];
                    for (int i = 0; i < RelaxArms.Length; i++) { Transform rt = ca.GetBoneTransform(RelaxArms[i]); script.claspArm[i] = rt != null ? rt.localRotation : Quaternion.identity; }
                    // reset the twists before the cheer pose
                    SetM(m, names, "Left Arm Twist In-Out", 0f);
                    SetM(m, names, "Right Arm Twist In-Out", 0f);
                    // cheer: both arms raised
                    SetM(m, names, "Left Arm Down-Up", 1f);
                    SetM(m, names, "Right Arm Down-Up", 1f);
                    SetM(m, names, "Left Arm Front-Back", 0.15f);
                    SetM(m, names, "Right Arm Front-Back", 0.15f);
                    SetM(m, names, "Left Shoulder Down-Up", 0.8f);
                    SetM(m, names, "Right Shoulder Down-Up", 0.8f);
                    SetM(m, names, "Left Forearm Stretch", 0.45f);
                    SetM(m, names, "Right Forearm Stretch", 0.45f);
                    SetM(m, names, "Left Hand Down-Up", 0.1f);
                    SetM(m, names, "Right Hand Down-Up", 0.1f);
                    ph.SetHumanPose(ref pose);
                    script.cheerArm = new Quaternion[RelaxArms.Length];
                    for (int i = 0; i < RelaxArms.Length; i++)
                    {
                        Transform rt = ca.GetBoneTransform(RelaxArms[i]);
                        script.cheerArm[i] = rt != null ? rt.localRotation : Quaternion.identity;
                    }
                    // Hands and shoulders raised for the cheer go back to idle values, so the
                    // swing poses below, which don't set the shoulders, start from idle shoulders.
                    SetM(m, names, "Left Hand Down-Up", HandTune.HandDown);
                    SetM(m, names, "Right Hand Down-Up", HandTune.HandDown);
                    SetM(m, names, "Left Shoulder Down-Up", -0.1f);
                    SetM(m, names, "Right Shoulder Down-Up", -0.1f);
                    // bones and face used by the idle life
                    script.spineT = anim.GetBoneTransform(HumanBodyBones.Spine);
                    // Falls back to UpperChest when the rig has no Chest bone.
                    script.chestT = anim.GetBoneTransform(HumanBodyBones.Chest) ?? anim.GetBoneTransform(HumanBodyBones.UpperChest);
                    script.neckT = anim.GetBoneTransform(HumanBodyBones.Neck);
                    script.headT = anim.GetBoneTransform(HumanBodyBones.Head);
                    // Inactive children are included. The first renderer whose name contains
                    // "head" and whose mesh has at least five blend shapes becomes the face.
                    SkinnedMeshRenderer[] rr = go.GetComponentsInChildren<SkinnedMeshRenderer>(true);
                    for (int ri = 0; ri < rr.Length; ri++)
                    {
                        SkinnedMeshRenderer sm = rr[ri];
                        if (sm.sharedMesh == null || sm.sharedMesh.blendShapeCount < 5
                            || !sm.name.ToLowerInvariant().Contains("head")) continue;
                        script.face = sm;
                        break;
                    }
                    if (script.face != null)
                    {
                        Mesh fm = script.face.sharedMesh;
                        for (int i = 0; i < fm.blendShapeCount; i++)
                        {
                            // Names must match exactly; any shape not found keeps its index at -1.
                            switch (fm.GetBlendShapeName(i))
                            {
                                case "Smile": script.bSmile = i; break;
                                case "Open_Mouth": script.bOpen = i; break;
                                case "Close_Mouth": script.bClose = i; break;
                                case "Sad_Brows": script.bSad = i; break;
                                case "Evil_Brows": script.bEvil = i; break;
                                case "Close_Eyes": script.bBlink = i; break;
                            }
                        }
                    }
                    // arm bones: left upper arm, forearm, hand, then the right ones
                    HumanBodyBones[] arms = {
                        HumanBodyBones.LeftUpperArm, HumanBodyBones.LeftLowerArm, HumanBodyBones.LeftHand,
                        HumanBodyBones.RightUpperArm, HumanBodyBones.RightLowerArm, HumanBodyBones.RightHand
                    };
                    script.armL = new Transform[6];
                    // armL holds the same bones as arms in the same order, and the swing rows use
                    // this order too.
                    for (int i = 0; i < 6; i++) script.armL[i] = anim.GetBoneTransform(arms[i]);
                    script.hipL = anim.GetBoneTransform(HumanBodyBones.LeftUpperLeg);
                    script.kneeL = anim.GetBoneTransform(HumanBodyBones.LeftLowerLeg);
                    script.hipR = anim.GetBoneTransform(HumanBodyBones.RightUpperLeg);
                    script.kneeR = anim.GetBoneTransform(HumanBodyBones.RightLowerLeg);
                    // three arm swing poses around a neutral middle one
                    script.swing = new Quaternion[3][];
                    // s = 0, 1, 2 gives k = -1, 0, 1, so the arms are moved back by
                    // HandTune.SwingAmp, kept neutral, or moved forward by it.
                    for (int s = 0; s < 3; s++)
                    {
                        float[] wm = pose.muscles;
                        float k = s - 1f;
                        float lArmDown = HandTune.ArmDown + 0.14f * (Hash01(seed * 13 + 5) - 0.5f);
                        float rArmDown = HandTune.ArmDown + 0.14f * (Hash01(seed * 17 + 6) - 0.5f);
                        float lArmFront = HandTune.ArmFront + 0.12f * (Hash01(seed * 19 + 7) - 0.5f);
                        // The forearm bends by HandTune.SwingBend only in the forward swing, where
                        // k = 1.
                        float lFore = HandTune.Forearm - (k > 0 ? HandTune.SwingBend * k : 0f) + 0.12f * (Hash01(seed * 29 + 9) - 0.5f);
                        SetM(wm, names, "Left Arm Down-Up", lArmDown);
                        SetM(wm, names, "Right Arm Down-Up", rArmDown);
                        SetM(wm, names, "Left Arm Front-Back", lArmFront + k * HandTune.SwingAmp);
                        SetM(wm, names, "Right Arm Front-Back", lArmFront + k * HandTune.SwingAmp);
                        SetM(wm, names, "Left Arm Twist In-Out", HandTune.ArmTwist);
                        SetM(wm, names, "Right Arm Twist In-Out", HandTune.ArmTwist);
                        SetM(wm, names, "Left Forearm Twist In-Out", HandTune.FTwist);
                        SetM(wm, names, "Right Forearm Twist In-Out", HandTune.FTwist);
                        SetM(wm, names, "Left Forearm Stretch", lFore);
                        SetM(wm, names, "Right Forearm Stretch", lFore);
                        SetM(wm, names, "Left Hand Down-Up", HandTune.HandDown);
                        SetM(wm, names, "Right Hand Down-Up", HandTune.HandDown);
                        ph.SetHumanPose(ref pose);
                        script.swing[s] = new Quaternion[6];
                        // Each row stores six local rotations in the arms order.
                        for (int i = 0; i < 6; i++) script.swing[s][i] = ca.GetBoneTransform(arms[i]).localRotation;
                    }
                    }
                }
            }
            finally
            {
                // DestroyImmediate removes the copy within this call, so it does not outlive Add.
                if (clone != null) Object.DestroyImmediate(clone);
            }
        }

        /// Idle life without animation clips: a slow body sway, the head turning
        /// toward lookPoint or a nearby camera, and random glances.
        void Alive(float dt, float t, bool cheers)
        {
            Vector3 worldUp = Vector3.up;
            // the shoulder line, taken from the upper arms and flattened
            Vector3 right = transform.right;
            // relaxT[1] and relaxT[5] are the left and right upper arms, so right points across
            // the shoulders as posed this frame. Otherwise the transform's right vector is used.
            if (relaxT != null && relaxT.Length > 5 && relaxT[1] != null && relaxT[5] != null)
                right = relaxT[5].position - relaxT[1].position;
            right.y = 0f;
            // A shoulder line with no horizontal length stops all sway and head motion for this
            // frame.
            if (right.sqrMagnitude < 1e-6f) return;
            right.Normalize();
            // The cross product of a horizontal right vector and world up gives the horizontal
            // forward direction.
            Vector3 fwd = Vector3.Cross(right, worldUp);
            // sway runs at 1.75 rad/s, a period of about 3.6 s.
            float sway = Mathf.Sin(t * 1.75f);
            // These world-space turns are pre-multiplied onto the rotations LateUpdate just set
            // from the body poses, so they don't accumulate across frames. Cheering adds a fixed 4
            // degree chest lean.
            if (chestT != null)
                chestT.rotation = Quaternion.AngleAxis(-1.7f * sway + (cheers ? -4f : 0f), right) * chestT.rotation;
            if (spineT != null)
                spineT.rotation = Quaternion.AngleAxis(1.3f * Mathf.Sin(t * 0.83f), fwd)
                    * Quaternion.AngleAxis(0.6f * sway, right) * spineT.rotation;
            // head: look at lookPoint or a nearby camera, glance around, nod while
            // talking, and droop when sad
            if (headT == null) return;
            float yaw = 0f, pitch = 0f;
            // lookAtPoint tracks at any distance; otherwise the main camera is tracked only while
            // within 12 m of the head.
            bool tracking = lookAtPoint;
            Vector3 target = lookPoint;
            if (!tracking)
            {
                Camera cam = Camera.main;
                if (cam != null)
                {
                    target = cam.transform.position;
                    tracking = (target - headT.position).sqrMagnitude < 12f * 12f;
                }
            }
            if (tracking)
            {
                Vector3 v = target - headT.position;
                // The target direction in the character's flattened frame: x along the shoulders,
                // y up, z forward.
                Vector3 lv = new Vector3(
                    Vector3.Dot(v, right), v.y, Vector3.Dot(v, fwd));
                float hy = Mathf.Atan2(lv.x, lv.z) * Mathf.Rad2Deg;
                float hp = -Mathf.Atan2(lv.y, new Vector2(lv.x, lv.z).magnitude) * Mathf.Rad2Deg;
                // Targets more than 95 degrees to either side are ignored, leaving the head
                // forward. Example: a camera 60 degrees to the left gives hy = -60, clamped to a
                // yaw of -58.
                if (Mathf.Abs(hy) < 95f)
                {
                    yaw = Mathf.Clamp(hy, -58f, 58f);
                    pitch = Mathf.Clamp(hp, -24f, 24f);
                }
            }
            // Once the scheduled time passes, a new glance is set up: the next one 3.5 to 8 s
            // later, an offset within ±17 degrees, held for 0.7 to 1.3 s. The hashes take the
            // current time, so each glance differs.
            if (t > glanceAt)
            {
                glanceAt = t + 3.5f + 4.5f * Hash01((int)(t * 7f) + 3);
                glanceYaw = (Hash01((int)(t * 13f) + 5) - 0.5f) * 34f;
                glanceT = 0.7f + 0.6f * Hash01((int)(t * 3f));
            }
            // Talking suppresses the glance offset, but glanceT still counts down.
            if (glanceT > 0f) { glanceT -= dt; if (!talk) yaw += glanceYaw; }
            // Example: at fSad = 1 the yaw is cut to 40% and the pitch moves 60% of the way to 18
            // degrees, drooping the head. At fSad = 0.5 that pull is only 15%, because it uses
            // fSad squared.
            yaw *= 1f - 0.6f * fSad;
            pitch = Mathf.Lerp(pitch, 18f, 0.6f * fSad * fSad);
            if (talk) { pitch += 3.2f * Mathf.Sin(t * 5.1f) * Mathf.Sin(t * 1.9f); yaw += 2.5f * Mathf.Sin(t * 2.3f); }
            // Negative pitch tips the head up, the opposite of the sad droop, so cheering raises
            // it by 10 degrees.
            if (cheers) pitch -= 10f;
            // ease toward the target angles
            float k2 = 1f - Mathf.Exp(-dt * 3.5f);
            // Frame-rate-independent easing. At 60 fps k2 is about 0.057, and the remaining gap
            // shrinks by a factor of e^-3.5 each second at any frame rate.
            lookYaw = Mathf.Lerp(lookYaw, yaw, k2);
            lookPitch = Mathf.Lerp(lookPitch, pitch, k2);
            // Yaw turns about world up and pitch about the shoulder line. Both angles are halved
            // because the same turn is applied to the neck and then to the head.
            Quaternion add = Quaternion.AngleAxis(lookYaw * 0.5f, worldUp) * Quaternion.AngleAxis(lookPitch * 0.5f, right);
            // the turn is split between neck and head
            if (neckT != null) neckT.rotation = add * neckT.rotation;
            // With a neck present, the head inherits the neck's half and adds its own, turning by
            // the full eased angle; without a neck it turns by half.
            headT.rotation = add * headT.rotation;
        }

        /// the fraction of a direction that lies along the folk's own facing
        float Fwd(Transform a, Transform b)
        {
            // Direction from a to b in folk's local space, where z is the forward part; folk must
            // be set.
            Vector3 v = folk.transform.InverseTransformDirection(b.position - a.position);
            // The 0.05 floor on the length avoids dividing by zero for coincident bones. Example:
            // b straight ahead of a gives 1, and directly beside it gives 0.
            return v.z / Mathf.Max(0.05f, v.magnitude);
        }

        /// <summary>
        /// i indexes the six swing bones and s runs from -1 to 1. Example: s = 0.5 gives the
        /// rotation halfway from neutral to the forward pose, and s = -1 gives the backward pose.
        /// </summary>
        Quaternion Eval(int i, float s)
        {
            // blend from the neutral swing pose toward one of the outer two
            return s >= 0f ? Quaternion.Slerp(swing[1][i], swing[2][i], s)
                : Quaternion.Slerp(swing[1][i], swing[0][i], -s);
        }

        /// <summary>
        /// Runs after animation is evaluated each frame, so the rotations written here are the ones
        /// rendered.
        /// </summary>
        void LateUpdate()
        {
            // Characters farther than 18 m from the camera are skipped; with no main camera, every
            // character is processed.
            Camera cam = Camera.main;
            // skip characters farther than 18 m from the camera
            if (cam != null && (cam.transform.position - transform.position).sqrMagnitude > 18f * 18f) return;
            // Scaled time drives the standing body blend. Arms, head and face use unscaled time,
            // so they keep moving when game time is slowed or paused.
            float tm = Time.time + t0;
            bool active = false;
            bool cheers = false;
            // Only standing folk use the body poses. Walking folk skip this block, and their arms
            // and head are left as they are.
            if (folk != null && !folk.walking && bodyL.Length != 0)
            {
                // standing folk: blend the two body poses
                float w = 0.5f + 0.5f * Mathf.Sin(tm * speed);
                // w swings between 0 and 1; with speed from 0.25 to 0.45, one cycle lasts about 25
                // to 14 s.
                for (int i = 0; i < bodyL.Length; i++)
                    if (bodyL[i] != null) bodyL[i].localRotation = Quaternion.Slerp(poseA[i], poseB[i], w);
                // Arm poses and Alive run only when relax is set; cheers comes from the folk.
                if (relax && relaxT != null)
                {
                    active = true;
                    cheers = folk.IsCheering;
                }
            }
            else if (folk == null && relax && bodyL.Length != 0 && relaxT != null)
            {   // no folk: a model at rest gets a faster, clamped blend
                // Searches the parents first, then the children.
                if (relaxFm == null) relaxFm = GetComponentInParent<FoeModel>() ?? GetComponentInChildren<FoeModel>();
                // If no FoeModel is found, the model is always treated as at rest.
                if (relaxFm == null || relaxFm.AtRest)
                {
                    // A sine of amplitude 1.6 around 0.5, clamped to 0..1, holds at each end for
                    // much of the cycle and crosses quickly between them. SmoothStep softens the
                    // ends, and the rate is 2.2 times the folk rate.
                    float w = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(0.5f + 1.6f * Mathf.Sin(
                        (Time.unscaledTime + t0) * speed * 2.2f)));
                    for (int i = 0; i < bodyL.Length; i++)
                        if (bodyL[i] != null) bodyL[i].localRotation = Quaternion.Slerp(poseA[i], poseB[i], w);
                    active = true;
                }
            }
            if (active)
            {   // arms: the relaxed pose blended toward clasp, bound, gesture and cheer
                float dt = Time.unscaledDeltaTime, t = Time.unscaledTime + t0;
                // Each state eases at its own rate: bound and clasp reach a new target in about
                // 1.1 s, cheer in about 0.67 s, and talk in about 0.83 s.
                boundNow = Mathf.MoveTowards(boundNow, bound, dt * 0.9f);
                float b = Mathf.SmoothStep(0f, 1f, boundNow);
                claspNow = Mathf.MoveTowards(claspNow, clasp, dt * 0.9f);
                float cp = Mathf.SmoothStep(0f, 1f, claspNow);
                cheerNow = Mathf.MoveTowards(cheerNow, cheers ? 1f : 0f, dt * 1.5f);
                talkNow = Mathf.MoveTowards(talkNow, talk ? 1f : 0f, dt * 1.2f);
                // At full talk, talkA (right arm) ranges from 0.1 to 1 of the gesture and talkB
                // (left arm) from 0 to 0.44, so the right hand does most of the gesturing. At full
                // cheer, both cheer weights stay between 0.68 and 1.
                float talkA = talkNow * (0.55f + 0.45f * Mathf.Sin(t * 1.9f));   // right arm
                float talkB = talkNow * (0.22f + 0.22f * Mathf.Sin(t * 1.3f + 2f)); // left arm
                float cheerA = cheerNow * (0.84f + 0.16f * Mathf.Sin(t * 4.1f));  // right arm
                float cheerB = cheerNow * (0.84f + 0.16f * Mathf.Sin(t * 3.3f + 1.7f)); // left arm
                for (int i = 0; i < relaxT.Length; i++)
                {
                    if (relaxT[i] == null) continue;
                    // Poses are layered in a fixed order (clasp, bound, gesture, cheer), each
                    // slerping from the result so far, so a later pose at full weight hides the
                    // earlier ones. Weights at or below 0.001 skip their slerp.
                    Quaternion rr = (claspArm != null && cp > 0.001f) ? Quaternion.Slerp(relaxArm[i], claspArm[i], cp) : relaxArm[i];
                    if (boundArm != null && b > 0.001f) rr = Quaternion.Slerp(rr, boundArm[i], b);
                    // each hand has its own arm: i < 4 left, else right
                    float gT = i < 4 ? talkB : talkA;
                    if (gestArm != null && gT > 0.001f) rr = Quaternion.Slerp(rr, gestArm[i], Mathf.SmoothStep(0f, 1f, gT));
                    float gC = i < 4 ? cheerB : cheerA;
                    if (cheerArm != null && gC > 0.001f) rr = Quaternion.Slerp(rr, cheerArm[i], Mathf.SmoothStep(0f, 1f, gC));
                    relaxT[i].localRotation = rr;
                }
                // Alive runs after the arms are set because it reads the upper-arm positions for
                // the shoulder line.
                Alive(dt, t, cheers);
            }
            // face: smile, sad and evil brows, a moving mouth while talking, and blinking
            if (relax && face != null)
            {
                // The face updates whenever relax is set, walking or not. t0 is added only to the
                // mouth rhythm below.
                float dt = Time.unscaledDeltaTime, t = Time.unscaledTime;
                // cheerNow lifts the smile while cheering; cheerNow only changes while the arms
                // are active.
                fSmile = Mathf.MoveTowards(fSmile, Mathf.Max(smile, cheerNow), dt * 0.9f);
                fSad = Mathf.MoveTowards(fSad, sad, dt * 0.9f);
                fEvil = Mathf.MoveTowards(fEvil, evil, dt * 0.9f);
                // While talking, the mouth target wanders between 0.25 and 0.6, and fOpen follows
                // it at 5 per second; when silent, the mouth eases shut.
                fOpen = Mathf.MoveTowards(fOpen,
                    talk ? 0.25f + 0.35f * Mathf.Abs(Mathf.Sin(t * 7.3f) * Mathf.Sin(t * 2.9f + t0)) : 0f,
                    dt * 5f);
                // Blend shape weights run from 0 to 100, so the 0..1 values are scaled by 100.
                if (bSmile >= 0) { face.SetBlendShapeWeight(bSmile, fSmile * 100f); }
                if (bSad >= 0) { face.SetBlendShapeWeight(bSad, fSad * 100f); }
                if (bEvil >= 0) { face.SetBlendShapeWeight(bEvil, fEvil * 100f); }
                // Close_Mouth fades as the mouth opens: fOpen 0 gives 80, 0.2 gives 32, and 1/3 or
                // more gives 0.
                if (bClose >= 0) { face.SetBlendShapeWeight(bClose, Mathf.Clamp01(1f - fOpen * 3f) * 80f); }
                if (bOpen >= 0) { face.SetBlendShapeWeight(bOpen, fOpen * 100f); }
                if (bBlink >= 0)
                {
                    // blinkAt starts at 0, so the first blink begins once t passes it.
                    if (blinkT < 0f && t > blinkAt) blinkT = 0f;
                    float w = 0f;
                    if (blinkT >= 0f)
                    {
                        blinkT += dt;
                        // A half sine over 0.16 s: the eyes close fully at 0.08 s and reopen by
                        // 0.16 s.
                        w = Mathf.Sin(Mathf.Clamp01(blinkT / 0.16f) * Mathf.PI);
                        // The next blink is scheduled 2.2 to 5.2 s later, hashed from the current
                        // time.
                        if (blinkT > 0.16f) { blinkT = -1f; blinkAt = t + 2.2f + 3f * Hash01((int)(t * 10f)); }
                    }
                    face.SetBlendShapeWeight(bBlink, w * 100f);
                }
            }
            // The finger curl is written every frame, for standing and walking folk alike,
            // replacing whatever rotation the finger bones had.
            for (int i = 0; i < fingL.Length; i++)
                if (fingL[i] != null) fingL[i].localRotation = fingR[i];
            // The hand scale is written again each frame, so it holds even if something else
            // changes these bones' scale.
            if (handScale != 1f)
            {
                if (handBoneL != null) handBoneL.localScale = Vector3.one * handScale;
                if (handBoneR != null) handBoneR.localScale = Vector3.one * handScale;
            }
        }
    }
}
