using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;

namespace DragonWars
{
    /// <summary>Canonical monster-name -> model key mapping.</summary>
    public static class Foe3D
    {
        /// <summary>
        /// Shared by "Young Dragon" and "Dragon", so both pick from the same sixteen model keys.
        /// </summary>
        const string Dragons = "Dragon_Nightmare_Albino|Dragon_Nightmare_Blue|Dragon_Nightmare_DarkBlue|Dragon_Nightmare_Green" +
                               "|Dragon_SoulEater_Blue|Dragon_SoulEater_Green|Dragon_SoulEater_Grey|Dragon_SoulEater_Red" +
                               "|Dragon_TerrorBringer_Blue|Dragon_TerrorBringer_Green|Dragon_TerrorBringer_Purple|Dragon_TerrorBringer_Red" +
                               "|Dragon_Usurper_Blue|Dragon_Usurper_Green|Dragon_Usurper_Purple|Dragon_Usurper_Red";

        /// <summary>
        /// Keyed by the exact MonsterType name. The value is a '|'-separated list of FoeModels keys
        /// and one uniform scale for the whole group.
        /// </summary>
        static readonly Dictionary<string, (string models, float scale)> map = new Dictionary<string, (string, float)>
        {
            { "Road Bandit",          ("Assassin_1|Assassin_2|BRB_Light_Infantry_A_brown|BRB_Light_Infantry_B_tan|BRB_Light_Infantry_B_green|BRB_Archer_green", 0.95f) },
            { "Bushy-haired Loon",    ("Goblin_5|Goblin_6|Goblin_7|Goblin_8|Goblin-Female_1|Goblin-Female_2", 0.9f) },
            { "Rowdy Drunk",          ("BRB_Worker_tan|BRB_Worker_brown|BRB_Worker_green|BRB_Worker_red", 1.0f) },
            { "Fever-crazed Man",     ("Butcher_Dirty|Butcher_Clean", 1.0f) },
            { "Desperate Slave",      ("BRB_Worker_tan|BRB_Worker_brown|BRB_Worker_white", 0.95f) },
            { "Mad Cultist",          ("BRB_Druid_A_purple|BRB_Druid_B_black|BRB_Druid_A_black|Goblin-Mage_1", 1.0f) },
            { "Serpent Man",          ("SnakeWarrior|SnakeWarrior_Ember", 1.05f) },
            { "Marsh Serpent",        ("SnakeWarrior_Swamp", 0.8f) },
            { "Crazed Militiaman",    ("BRB_Light_Infantry_B_red|BRB_Spearman_brown", 0.95f) },
            { "Purgatory Guard",      ("BRB_Heavy_Infantry_A_black|BRB_Heavy_Infantry_B_black", 1.0f) },
            { "Ogre",                 ("BRB_Heavy_Infantry_B_brown", 1.4f) },
            { "Horned Warden",        ("InfernoDemon_RedV1|InfernoDemon_DarkV1", 0.85f) },
            { "Spawn of Namtar",      ("InfernoDemon_RedV2|InfernoDemon_DarkV2|InfernoDemon_DarkV2_Blue|InfernoDemon_DarkV2_Violet|InfernoDemon_DarkV2_Ember", 0.8f) },
            { "Dragon Warrior",       ("Dragon_Usurper_Green|Dragon_Usurper_Red", 1.2f) },
            { "Young Dragon",         (Dragons, 1.0f) },
            { "Dragon",               (Dragons, 1.0f) },
            { "Dragon Brood Queen",   ("DragonQueen_1|DragonQueen_2|DragonQueen_3", 1.0f) },
            { "Bone Walker",          ("DungeonSkeleton|skeleton_01", 1.0f) },
            { "Vermin Swarm",         ("MutantRat_V1|MutantRat_V2", 1.5f) },
            { "Big Dog",              ("Hellhound", 1.0f) },
            { "Angry Tree",           ("TreeMonster", 0.95f) },
            { "Ash Wraith",           ("DemonTree", 1.05f) },
            { "Namtar",               ("Namtar_1|Namtar_2|Namtar_3|Namtar_4", 0.7f) },
            // Siege of the Highroad: the same Warrior models as the enemies they march with
            { "Jordan's Guard",       ("WK_Heavy_Infantry_A_blue|WK_Spearman_A_blue|WK_Light_Infantry_A_blue", 1.0f) },
            { "Prince Jordan",        ("WK_Heavy_Infantry_B_purple", 1.12f) },
            { "Byzanople Guard",      ("WK_Heavy_Infantry_A_blue|WK_Spearman_B_blue|WK_Light_Infantry_B_blue", 1.0f) },
            { "Princess Myrilla",     ("Assassin_4", 1.0f) },
            { "Kingshomer Soldier",   ("WK_Light_Infantry_A_red|WK_Light_Infantry_B_red|WK_Heavy_Infantry_A_red", 1.0f) },
            { "Kingshomer Pikeman",   ("WK_Spearman_A_red|WK_Spearman_B_red", 1.0f) },
            { "Kingshomer Archer",    ("WK_Archer_A_red|WK_Archer_B_red", 1.0f) },
            { "Kingshomer Captain",   ("WK_Heavy_Infantry_A_red|WK_Heavy_Infantry_B_red", 1.1f) },
            { "Buck Ironhead",        ("WK_Heavy_Infantry_B_black", 1.35f) } // the Dwarf boss, in his Warrior armor
        };

        /// <summary>
        /// Round-robin counter for "Dragon Warrior" only. It is static, so the turn carries over
        /// between every spawn.
        /// </summary>
        public static int WarriorTurn;

        /// <summary>
        /// Returns null with scale 1 when the asset is missing, the name is unmapped, or neither
        /// the picked key nor the first key has a prefab.
        /// </summary>
        public static FoeModels.Entry ModelFor(MonsterType t, out float scale)
        {
            scale = 1f;
            var fm = FoeModels.Get();
            if (fm == null || !map.TryGetValue(t.name, out var m))
            {
                return null;
            }
            var keys = m.models.Split('|');
            // Dragon Warrior alternates: with two keys, calls go Green, Red, Green. Every other
            // group picks uniformly, since the int Random.Range excludes its max.
            int i = t.name == "Dragon Warrior" ? WarriorTurn++ % keys.Length : Random.Range(0, keys.Length);
            var e = fm.Find(keys[i]);
            if (e == null || e.prefab == null)
            {
                // A missing variant falls back to the group's first key rather than showing
                // nothing.
                e = fm.Find(keys[0]);
            }
            if (e == null || e.prefab == null)
            {
                return null;
            }
            scale = m.scale;
            return e;
        }
    }

    /// <summary>Animates one foe model with a hand-driven Playables graph: idle loops, one-shot clips return to idle.</summary>
    public class FoeModel : MonoBehaviour
    {
        PlayableGraph graph;
        AnimationPlayableOutput output;
        AnimationClipPlayable idle, hit, attack, death;
        AnimationClip cIdle, cHit, cAttack, cDeath, cWalk;
        bool walkNow;
        AnimationClipPlayable current;
        AnimationClip currentClip;
        float t;
        bool dead;

        /// <summary>
        /// Fallback lengths in seconds for models that have no such clip.
        /// </summary>
        public float DeathLength => cDeath != null ? cDeath.length : 0.8f;
        public bool HasDeathClip => cDeath != null;
        public float AttackLength => cAttack != null ? cAttack.length : 0.5f;

        /// <summary>
        /// phase is the starting time into the idle loop, so figures spawned together don't move in
        /// lockstep.
        /// </summary>
        public static FoeModel Attach(GameObject go, FoeModels.Entry e, float phase)
        {
            var fm = go.AddComponent<FoeModel>();
            // An Animator already in the prefab's children is reused; only if there is none is one
            // added on the root.
            var anim = go.GetComponentInChildren<Animator>();
            if (anim == null)
            {
                anim = go.AddComponent<Animator>();
            }
            // The avatar is set only for humanoid ones; generic models keep whatever avatar their
            // Animator already has.
            if (e.avatar != null && e.avatar.isHuman)
            {
                anim.avatar = e.avatar;
                if (e.key.StartsWith("NPC_"))
                {
                    NpcHands.Add(go, anim, e.avatar, phase, e.prefab);
                }
            }
            // With no controller, the graph output below is the only thing posing this Animator.
            anim.runtimeAnimatorController = null;
            // Clip root motion must not move the GameObject; placement belongs to whoever spawned
            // it.
            anim.applyRootMotion = false;
            fm.cIdle = e.idle;
            fm.cHit = e.hit;
            fm.cAttack = e.attack;
            fm.cDeath = e.death;
            fm.cWalk = e.walk;
            // DemonTree ships extra meshes whose names start with "Demon"; only the one named like the prefab stays visible.
            if (e.key == "DemonTree")
            {
                foreach (var r in go.GetComponentsInChildren<Renderer>(true))
                {
                    if (r.name.StartsWith("Demon", System.StringComparison.Ordinal)
                        && r.name != "DemonTree")
                    {
                        r.enabled = false;
                    }
                }
                // its attack clip is not used
                fm.cAttack = null;
            }
            fm.graph = PlayableGraph.Create("Foe " + go.name);
            // Manual mode: the graph moves only when Update calls Evaluate, paired with speed 0 on
            // every clip playable.
            fm.graph.SetTimeUpdateMode(DirectorUpdateMode.Manual);
            fm.output = AnimationPlayableOutput.Create(fm.graph, "out", anim);
            fm.Play(e.idle, true);
            // This must come after Play, which resets t to 0.
            fm.t = phase;
            return fm;
        }

        AnimationClipPlayable Make(AnimationClip c)
        {
            var p = AnimationClipPlayable.Create(graph, c);
            p.SetApplyFootIK(false); // leave feet alone
            p.SetSpeed(0);           // time is driven manually each frame
            return p;
        }

        Transform rootBone;
        bool rootSearched;
        /// <summary>
        /// The root bone is looked up once, from the first SkinnedMeshRenderer. Rest is stored in
        /// this model's local space, so moving the whole model does not count as drift.
        /// </summary>
        void NoteRootRest()
        {
            if (!rootSearched)
            {
                rootSearched = true;
                var skin = GetComponentInChildren<SkinnedMeshRenderer>();
                rootBone = skin != null ? skin.rootBone : null;
            }
            if (rootBone != null)
            {
                rootRest = transform.InverseTransformPoint(rootBone.position);
            }
        }

        /// <summary>Strike clips (Attack/Hit) drag the pelvis off the model's feet, which drags the
        /// whole mesh off across the screen. Keep those clips' motion from carrying Root further than a
        /// short distance from the start pose.</summary>
        Vector3 rootRest;
        bool rootLock; // strike clips limit root drag
        const float RootDriftXZ = 0.30f;
        const float RootDriftY = 0.25f;

        /// <summary>
        /// Example: rest (0,1,0) and now (0.4,1.3,0.3) gives flat (0.4,0,0.3) of length 0.5, scaled
        /// to (0.24,0,0.18). y is clamped to 0.25, so Root is put at (0.24,1.25,0.18).
        /// </summary>
        void LimitRootDrift()
        {
            if (rootBone == null)
            {
                return;
            }
            var now = transform.InverseTransformPoint(rootBone.position);
            var d = now - rootRest;
            var flat = new Vector3(d.x, 0, d.z);
            if (flat.magnitude > RootDriftXZ)
            {
                flat = flat.normalized * RootDriftXZ;
            }
            float y = Mathf.Clamp(d.y, -RootDriftY, RootDriftY);
            var keep = rootRest + new Vector3(flat.x, y, flat.z);
            // Writes under 1e-4 units are skipped.
            if ((keep - now).sqrMagnitude > 1e-8f)
            {
                rootBone.position = transform.TransformPoint(keep);
            }
        }

        bool holdLast;         // leave the last frame up instead of returning to idle
        /// <summary>
        /// susA &lt; 0 means no sustain window. susA and susB are fractions of the clip length.
        /// </summary>
        float susA = -1f, susB;
        int susDir = 1;
        bool cheering;
        /// <summary>
        /// Only one clip playable exists at a time. This clears holdLast and the sustain window, so
        /// callers that want them set them after calling.
        /// </summary>
        void Play(AnimationClip c, bool looping)
        {
            if (c == null || !graph.IsValid())
            {
                return;
            }
            // strikes and flinches drag Root around; idle, walk, cheer, and death should not get this lock
            rootLock = !looping && c != cDeath && (c == cAttack || c == cHit);
            if (rootLock) // re-seed whenever one begins
            {
                NoteRootRest();
            }
            // The previous playable is destroyed so the graph doesn't fill up with orphans.
            if (current.IsValid())
            {
                current.Destroy();
            }
            current = Make(c);
            currentClip = c;
            output.SetSourcePlayable(current);
            t = 0;
            this.loop = looping;
            holdLast = false;
            susA = -1;
        }
        bool holdOpen;
        /// <summary>Show a single pose: play the clip's first frame and stop there.</summary>
        public void Pose()
        {
            // t is left untouched, so the next Update moves the clip back to t.
            if (graph.IsValid() && current.IsValid())
            {
                current.SetTime(0);
                graph.Evaluate();
            }
        }
        /// <summary>Play any clip; a one shot holds its last frame, and with a sustain window it rocks between the window's ends on Update.</summary>
        public void PlayClip(AnimationClip c, bool looping, float sustainFrom = -1f, float sustainTo = 1f)
        {
            if (dead || c == null)
            {
                return;
            }
            Play(c, looping);
            holdLast = !looping;
            susA = sustainFrom;
            susB = sustainTo;
            susDir = 1;
            // Evaluating now shows the first frame at once instead of after the next Update.
            if (current.IsValid())
            {
                current.SetTime(0);
                graph.Evaluate();
            }
        }
        public bool Playing(AnimationClip c) => c != null && currentClip == c;
        /// <summary>Move the current one shot to a given time and pose it without advancing it.</summary>
        public void Seek(float time)
        {
            // Update keeps advancing from this time on its next call.
            t = time;
            if (graph.IsValid() && current.IsValid())
            {
                current.SetTime(time);
                graph.Evaluate();
            }
        }
        /// <summary>Back to the idle loop.</summary>
        public void Idle()
        {
            if (!dead)
            {
                Play(cIdle, true);
            }
        }
        /// <summary>Switch the held stance pose at runtime.</summary>
        public void SetIdle(AnimationClip c)
        {
            if (c == null)
            {
                return;
            }
            cIdle = c;
            if (!walkNow && !dead) // while walking it lands on the new stance when the walk stops
            {
                Play(cIdle, true);
            }
        }

        /// <summary>Loop the walk while marching; hand back to the idle stance when they stop.</summary>
        public void SetWalking(bool on)
        {
            // Repeating the same state does not restart the clip.
            if (dead || on == walkNow)
            {
                return;
            }
            walkNow = on;
            // Without a walk clip, idle plays, but walkNow still becomes true.
            Play(on && cWalk != null ? cWalk : cIdle, true);
        }

        public void Hit()
        {
            if (!dead && cHit != null)
            {
                Play(cHit, false);
            }
        }

        public void Attack()
        {
            if (!dead && cAttack != null)
            {
                Play(cAttack, false);
            }
        }

        /// <summary>Cheer by looping the attack gesture, each figure at its own phase; off returns to the walk or idle loop.</summary>
        public void Cheer(bool on, float offset)
        {
            if (dead || cheering == on)
            {
                return;
            }
            cheering = on;
            // Without an attack clip, this falls to the else branch: the walk or idle loop plays,
            // and cheering stays true.
            if (on && cAttack != null)
            {
                Play(cAttack, true);
                // Example: offset 1.3 with a 0.6 s clip gives t 0.1. The 0.05 floor keeps the
                // modulo off a zero length.
                t = offset % Mathf.Max(0.05f, cAttack.length); // different phase for each figure
            }
            else
            {
                Play(walkNow && cWalk != null ? cWalk : cIdle, true);
            }
        }

        /// <summary>Alive, not walking, and on the idle clip.</summary>
        public bool AtRest => !dead && !walkNow && currentClip == cIdle;

        /// <summary>
        /// dead is permanent and turns every other public call into a no-op. Without a death clip,
        /// the current clip keeps running.
        /// </summary>
        public void Die()
        {
            if (!dead)
            {
                dead = true;
                if (cDeath != null)
                {
                    Play(cDeath, false);
                }
            }
        }

        /// <summary>While on, the attack clip plays once and its last frame is held;
        /// off, the idle loop comes back.</summary>
        public void Open(bool on)
        {
            if (dead || holdOpen == on)
            {
                return;
            }
            holdOpen = on;
            if (on)
            {
                if (cAttack != null)          // bites
                {
                    Play(cAttack, false);
                }
            }
            else
            {
                Play(cIdle, true);
            }
        }

        /// <summary>
        /// Mirrors the looping flag given to the last Play.
        /// </summary>
        bool loop = true;
        void Update()
        {
            if (!graph.IsValid() || currentClip == null)
            {
                return;
            }
            // The 0.05 s floor keeps the modulo and the sustain arithmetic away from zero-length
            // clips.
            float len = Mathf.Max(0.05f, currentClip.length);
            if (holdLast && susA >= 0)
            {
                // sustained hold: rock between the clip's drawn-back pose and its follow-through
                t += Time.deltaTime * susDir;
                // With len 2, susA 0.4 and susB 0.9, t bounces between 0.8 and 1.8 s.
                if (t >= susB * len) { t = susB * len; susDir = -1; }
                else if (susDir < 0 && t <= susA * len) { t = susA * len; susDir = 1; }
            }
            else
            {
                t += Time.deltaTime;
            }
            if (loop)
            {
                t %= len;
            }
            else if (t >= len)
            {
                if (dead || holdOpen || holdLast)
                {
                    // Parking just inside the end keeps the last frame up and stops t from
                    // growing.
                    t = len - 0.001f;
                }
                else
                {
                    // Hit and Attack end here, returning to the idle loop.
                    Play(cIdle, true);
                }
            }
            if (current.IsValid())
            {
                current.SetTime(Mathf.Min(t, len));
            }
            graph.Evaluate();
            if (rootLock && !dead && !holdOpen) // after the pose is settled; death and held foes keep theirs
            {
                LimitRootDrift();
            }
        }

        /// <summary>
        /// A PlayableGraph is not freed with the component and must be destroyed explicitly.
        /// </summary>
        void OnDestroy()
        {
            if (graph.IsValid())
            {
                graph.Destroy();
            }
        }
    }
}
