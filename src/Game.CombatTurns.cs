/*
 * Runs the party's fights. StartCombat picks the foes, measures how much open floor lies ahead and
 * to the sides, pulls the camera back to frame the foes, places one 3D actor per foe and hides
 * small meshes that stand between the camera and those actors. Turns then alternate: conscious
 * heroes act in dexterity order through BuildOrder and NextActor, and once that order runs out
 * EnemyPhaseRoutine lets each living foe attack or cast before the next round starts. The methods
 * share the foes and actors lists, the order array and actor index, the pending action and the
 * busy flag, while CombatTick ages floating text, hero flashes and screen shake every frame. The
 * setup order matters: the stage is measured before foes are counted and before the camera is
 * placed, and actors exist before occluders are tested against them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace DragonWars
{
    public partial class Game : MonoBehaviour
    {
        /// <summary>
        /// Deepest the foe line may stand from the party. ComputeStage clamps stageDepth to it and
        /// scales foes by stageDepth / FoeDepth, and FoePos and FoeGui fall back to this distance
        /// when a monster has no actor.
        /// </summary>
        const float FoeDepth = 2.9f;
        /// <summary>
        /// Taken from questFightNext when a fight starts, and questFightNext is cleared at that
        /// point, so each follow-up is tied to a single fight.
        /// </summary>
        System.Action afterVictory;
        /// <summary>
        /// Set when the arena wave walk-in starts, so later StartCombat calls skip WaveWalkIn while
        /// it stays true.
        /// </summary>
        bool armyFirstWalked;
        /// <summary>
        /// Cleared by StartCombat, by pressing Space, when combat ends or no foe lives, and when a
        /// hero falls below 35% health.
        /// </summary>
        bool autoFight;
        Camera cam;
        /// <summary>
        /// Distance the combat camera is drawn back behind the party; zero in the arena.
        /// </summary>
        float combatBack;
        Item combatItem;
        float combatPitch;
        /// <summary>
        /// Filled on the first FoeCast with every FoeOne or FoeAll spell, then reused.
        /// </summary>
        SpellDef[] foeSpellbook;
        /// <summary>
        /// When set, these types override every other way of choosing foes; StartCombat takes at
        /// most stageCapacity of them and then clears the list.
        /// </summary>
        List<MonsterType> forcedFoes;
        bool hallRushPending;
        /// <summary>
        /// The hero action waiting for a target; Resolve and ResolveAlly read it to decide what
        /// happens.
        /// </summary>
        Pending pending;
        /// <summary>
        /// Queen turns since her last double strike; it reaching 4 forces the next one.
        /// </summary>
        int queenTurnsSinceDouble;
        /// <summary>
        /// Seconds of camera shake left; HeroHurt sets it to 0.3 and CombatTick counts it down.
        /// </summary>
        float shakeT;
        /// <summary>
        /// Whether the stage has room to the left and right of the centre slot, as found by
        /// ComputeStage; both are true in the arena.
        /// </summary>
        bool stageLeft;
        bool stageRight;

        // ----- stage geometry -----

        private struct Floater { public string text; public Vector2 pos; public Color color; public float age; public bool still; public float life; }

        /// <summary>
        /// The first four cards share a fixed y of 640 whatever their rect says; other cards use
        /// their rect centre. For i = 2 the result is (CardRect(2).center.x, 640).
        /// </summary>
        private static Vector2 CardCentre(int i)
        {
            Rect r = CardRect(i);
            return new Vector2(r.center.x, i < 4 ? 640f : r.center.y);
        }

        private Vector3 HeroFxPos(int i)
        {
            // just above each hero's portrait
            Vector2 p = GuiToScreen(CardCentre(i) + new Vector2(0, -30));
            // Z is the distance from the camera, so the effect sits 2.2 units out in front, over
            // the portrait.
            return cam.ScreenToWorldPoint(new Vector3(p.x, p.y, 2.2f));
        }

        private FoeActor ActorOf(Monster m)
        {
            // Linear search; returns null when no live actor belongs to the monster.
            return actors.Find(a => a != null && a.foe == m);
        }

        /// <summary>
        /// Pulls the point 0.3 * foeK toward the camera so effects draw in front of the model
        /// rather than inside it; at foeK 1 that is 0.3 units.
        /// </summary>
        private Vector3 FoePos(Monster m)
        {
            FoeActor a = ActorOf(m);
            Vector3 line = a != null ? a.Home :
                cam.transform.position + cam.transform.forward * FoeDepth;
            return line + cam.transform.forward * (-0.3f * foeK);
        }

        // Screen position near a creature, for floating numbers.
        private Vector2 FoeGui(Monster m, float below)
        {
            FoeActor a = ActorOf(m);
            Vector3 line = a != null ? a.Home :
                cam.transform.position + cam.transform.forward * FoeDepth;
            // A negative below raises the point: FoeGui(m, -0.6f) puts the number 0.6 * foeK above
            // the actor's home.
            Vector3 p = line + Vector3.down * below * foeK;
            return ScreenToGui(cam.WorldToScreenPoint(p));
        }

        private void Float(string text, Vector2 gui, Color c, bool still = false,
                           float life = 1.3f)
        {
            // Age starts at zero; CombatTick ages it and removes it once it passes its life.
            floaters.Add(new Floater { text = text, pos = gui, color = c,
                                       still = still, life = life });
        }

        /// <summary>
        /// Lays out one actor per foe in lateral slots. One foe or exactly one open side gives slot
        /// 0, then -1 for the left and +1 for the right. Both sides open gives ±0.7 for two foes or
        /// -1, 0, 1 for three. Otherwise there is only slot 0. Foes beyond the slot count reuse the
        /// last slot.
        /// </summary>
        private void SpawnActors()
        {
            ClearActors();
            Foe3D.WarriorTurn = 0;
            Transform cm = cam.transform;
            List<float> slots = new List<float>();
            if (foes.Count == 1 || stageLeft != stageRight)
            {
                slots.Add(0f);
                if (stageLeft) slots.Add(-1f);
                if (stageRight) slots.Add(1f);
            }
            else if (stageLeft && stageRight)
            {
                if (foes.Count == 2) { slots.Add(-0.7f); slots.Add(0.7f); }
                else { slots.Add(-1f); slots.Add(0f); slots.Add(1f); }
            }
            else
            {
                slots.Add(0f);
            }
            for (int i = 0; i < foes.Count; i++)
            {
                // Slot times 2, times foe scale (at least 0.8), times 1.1 * size (at least 1),
                // doubled in hall kind 5. Slot -1, foeK 1, size 1 gives -2.2 units along the
                // camera's right.
                float spread = slots[Mathf.Min(i, slots.Count - 1)] * 2f * Mathf.Max(foeK, 0.8f)
                    * Mathf.Max(1f, 1.1f * foes[i].type.size) * (hallOn && hallKind == 5 ? 2f : 1f);
                // Model height grows with monster size; the 0.8 floor keeps foes on shallow stages
                // from shrinking too far.
                float h = 2.1f * foes[i].type.size * Mathf.Max(foeK, 0.8f);
                // Starts from the party's ground position at camera height and steps stageDepth
                // forward plus the lateral spread.
                Vector3 build = new Vector3(targetPos.x, cm.position.y, targetPos.z)
                    + cm.forward * stageDepth + cm.right * spread;
                build.y = h * 0.5f; // the model's feet sit on the ground plane
                actors.Add(FoeActor.Create(foes[i], build, cam, h));
            }
        }

        /// <summary>
        /// Sets stageDepth, foeK, combatPitch, the open sides and stageCapacity from the map around
        /// the party. The arena uses fixed values, and so does hall kind 5, at a deeper stage.
        /// </summary>
        private void ComputeStage()
        {
            if (arenaOn)
            {
                stageDepth = hallOn && hallKind == 5 ? 7.83f : FoeDepth; foeK = 1f;
                combatPitch = 3f; stageLeft = stageRight = true; stageCapacity = 3; return;
            }
            // open cells ahead of the party
            int ahead = 0; int cx = gx; int cy = gy;
            // Counts up to two open cells straight ahead; each one lets the foes stand two units
            // further out.
            while (ahead < 2 && !Blocked(cx, cy, dir))
            {
                cx += Dx[dir]; cy += Dy[dir]; ahead++;
            }
            // ahead 0 gives 0.65, clamped to 0.9; ahead 1 gives 2.65; ahead 2 gives 4.65, clamped
            // to 2.9. foeK then comes out as about 0.31, 0.91 or 1.
            stageDepth = Mathf.Clamp(1f + ahead * 2f - 0.35f, 0.9f, FoeDepth);
            foeK = stageDepth / FoeDepth;
            // Angle from eye height down to a point 0.72 * foeK high at stageDepth, kept within
            // 0-45 degrees; ComputeCombatCamera computes it again in StartCombat.
            combatPitch = Mathf.Clamp(Mathf.Atan2(targetPos.y + CrouchOffset.y - 0.72f * foeK, stageDepth)
                * Mathf.Rad2Deg, 0f, 45f);
            // walls beside the party, either at its cell or within the stage
            stageLeft = stageRight = true;
            cx = gx; cy = gy;
            // Checks the party's cell plus up to this many cells ahead. With ahead 2 and depth
            // 2.9, round(1.45) = 1, so two cells are checked; with ahead 0 only the party's own
            // cell is.
            int cells = Mathf.Min(ahead, Mathf.RoundToInt(stageDepth / 2f));
            for (int i = 0; i <= cells; i++)
            {
                // A wall on either side of any checked cell closes that side for the whole stage.
                if (Blocked(cx, cy, (dir + 3) & 3)) stageLeft = false;
                if (Blocked(cx, cy, (dir + 1) & 3)) stageRight = false;
                cx += Dx[dir]; cy += Dy[dir];
            }
            // One centre place plus one per open side, giving 1 to 3 foes.
            stageCapacity = 1 + (stageLeft ? 1 : 0) + (stageRight ? 1 : 0);
        }

        /// <summary>
        /// Hides sphere or cylinder meshes and renderers named Boughs, Crown or Trunk that block
        /// the line from the camera to any actor. It restores earlier hides first, so repeated
        /// calls do not pile up.
        /// </summary>
        private void HideOccluders()
        {
            RestoreOccluders();
            Vector3 p = cam.transform.position;
            List<Vector3> targets = new List<Vector3>();
            foreach (FoeActor a in actors) if (a != null) targets.Add(a.Home);
            if (targets.Count == 0) return;
            // Scans every MeshRenderer in the scene, so its cost grows with scene size.
            foreach (MeshRenderer r in UnityEngine.Object.FindObjectsOfType<MeshRenderer>())
            {
                if (!r.enabled || !r.gameObject.activeInHierarchy) continue;
                MeshFilter mf = r.GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null) continue;
                string meshName = mf.sharedMesh.name;
                if (!meshName.StartsWith("Sphere") && !meshName.StartsWith("Cylinder")
                    && r.name != "Boughs" && r.name != "Crown" && r.name != "Trunk") continue;
                Bounds b = r.bounds;
                // Bounds over 9 units across are skipped, so large scenery is never hidden.
                if (b.size.magnitude > 9f) continue;
                // Padding lets near misses at the mesh edge count as blocking.
                b.Expand(0.5f);
                foreach (Vector3 t in targets)
                {
                    Vector3 d = t - p;
                    float dist = d.magnitude;
                    // A target at the camera gives no usable direction, and d / dist would blow
                    // up.
                    if (dist < 0.1f) continue;
                    if (!b.IntersectRay(new Ray(p, d / dist), out float near)) continue;
                    if (near >= dist - 0.3f) continue; // only occluders BEFORE the target
                    r.enabled = false;
                    hiddenOccluders.Add(r);
                    // One blocked actor is enough; the other targets need not be tested.
                    break;
                }
            }
        }

        private void RestoreOccluders()
        {
            // Renderers destroyed since being hidden compare equal to null and are skipped.
            foreach (Renderer r in hiddenOccluders) if (r != null) r.enabled = true;
            hiddenOccluders.Clear();
        }

        private void ClearActors()
        {
            // Occluders come back before the actors go, so scenery does not stay hidden after a
            // fight.
            RestoreOccluders();
            foreach (FoeActor a in actors)
            {
                if (a != null) Destroy(a.gameObject);
            }
            actors.Clear();
        }

        // Pulled-back combat camera: the crouch offset, drawn back along the
        // party's facing by combatBack.
        private Vector3 CombatOffset
        {
            get
            {
                // Quaternion.Euler(0, targetYaw, 0) * forward is the party's facing on the ground,
                // so subtracting it moves the camera straight back; combatBack 0 leaves it at
                // CrouchOffset.
                return CrouchOffset
                    - Quaternion.Euler(0f, targetYaw, 0f) * Vector3.forward * combatBack;
            }
        }

        /// <summary>
        /// Chooses combatBack, combatFov and combatPitch so the tallest foe fits in view. It reads
        /// stageDepth and foeK, so ComputeStage must run first.
        /// </summary>
        private void ComputeCombatCamera()
        {
            if (arenaOn)
            {
                combatBack = 0f;
                combatFov = 78f;
                combatPitch = 2.5f;
                return;
            }
            float w = 1f;
            foreach (Monster m in foes) w = Mathf.Max(w, m.type.size);
            // height of the tallest foe and the distance that frames it whole
            float tall = 2.1f * w * Mathf.Max(foeK, 0.8f);
            // Camera distance that fits the tallest foe whole; plane is how much of it the stage
            // depth leaves missing.
            float fit = 1.7f * tall;
            float plane = Mathf.Max(0f, fit - stageDepth);
            int free = 0;
            int sx = gx;
            int sy = gy;
            int b = (dir + 2) & 3;
            // Counts up to two open cells behind the party, the opposite direction of dir, so the
            // camera never backs into a wall.
            while (free < 2 && !Blocked(sx, sy, b))
            {
                sx += Dx[b];
                sy += Dy[b];
                free++;
            }
            // Size 1 at foeK 1: tall 2.1, fit 3.57, plane 0.67, so back is 0.67 with a clear cell
            // or none, and the field of view stays at BaseFov.
            combatBack = Mathf.Min(plane, free * 2f + 0.85f);
            float depth = stageDepth + combatBack;
            // Widens the view only if pulling back fell short. Size 2 with no free cell: tall 4.2,
            // depth 3.75, 2 * atan(3.78 / 3.75) ≈ 90.5 degrees, kept within BaseFov-105.
            combatFov = depth >= fit
                ? BaseFov
                : Mathf.Clamp(2f * Mathf.Atan(0.9f * tall / depth) * Mathf.Rad2Deg, BaseFov, 105f);
            float camY = targetPos.y + CrouchOffset.y;
            float tanHalf = Mathf.Tan(combatFov * 0.5f * Mathf.Deg2Rad);
            // Aims at mid-height of the tallest foe, adds a small extra angle that grows with the
            // field of view, and keeps the result within -8 to 45 degrees.
            combatPitch = Mathf.Clamp(
                (Mathf.Atan2(camY - 0.5f * tall, depth) + Mathf.Atan(0.18f * tanHalf))
                * Mathf.Rad2Deg,
                -8f, 45f);
        }

        /// <summary>
        /// Plays one hero turn a frame as a plain attack on the weakest foe. It waits while an
        /// action is running, no hero is up, an action is pending or a menu is open.
        /// </summary>
        private void AutoFightTick()
        {
            if (!autoFight) return;
            if (Input.GetKeyDown(KeyCode.Space))
            { autoFight = false; Say("Quick fight interrupted."); return; }
            if (state != State.Combat || !foes.Exists(f => f.Alive)) { autoFight = false; return; }
            if (busy || actor < 0 || actor >= order.Length || pending != Pending.None || spellMenu || itemMenu) return;
            // Integer test for under 35% health: 34 of 100 stops quick fight, 35 of 100 does not.
            // Summoned allies are ignored.
            foreach (Hero h in party)
                if (h.Alive && !h.summoned && h.health * 100 < h.maxHealth * 35)
                { autoFight = false; Say("Quick fight stops: " + h.name + " is badly hurt."); return; }
            Monster target = null;
            // Lowest current hp wins and ties keep the earlier foe; the alive check above means a
            // target is found.
            foreach (Monster m in foes) if (m.Alive && (target == null || m.hp < target.hp)) target = m;
            pending = Pending.Attack;
            Resolve(target);
        }

        // ----- combat sequence -----

        private void CombatTick()
        {
            AutoFightTick();
            float dt = Time.deltaTime;
            // Hero card flashes fade to zero over their remaining seconds.
            for (int i = 0; i < heroFlash.Length; i++)
                heroFlash[i] = Mathf.Max(0f, heroFlash[i] - dt);
            // Runs backwards so RemoveAt does not skip entries; Floater is a struct, so the aged
            // copy must be written back.
            for (int i = floaters.Count - 1; i >= 0; i--)
            {
                Floater f = floaters[i];
                f.age += dt;
                // A floater with no life set falls back to 1.3 seconds.
                if (f.age > (f.life > 0 ? f.life : 1.3f)) floaters.RemoveAt(i);
                else floaters[i] = f;
            }
            if (shakeT > 0)
            {
                shakeT -= dt;
                // Shake strength fades linearly from 0.025 over the 0.3 seconds HeroHurt sets. The
                // frame it runs out, the camera snaps back to its rest position with no noise.
                cam.transform.position = targetPos
                    + (state == State.Combat ? CombatOffset : Vector3.zero)
                    + (shakeT > 0 ? UnityEngine.Random.insideUnitSphere * 0.025f * (shakeT / 0.3f) : Vector3.zero);
            }
        }

        private void Scavenge()
        {
            GiveItem(Items.Random(0.12f));
        }

        private static float WeaponScore(Item w, Hero h)
        {
            // Average damage, 1.5 per skill level, the attack bonus and a third of any strength
            // over the requirement. A 2-6 weapon, skill 2, bonus 1, str 15 against 9 gives 4 + 3 +
            // 1 + 2 = 10.
            return (w.dmin + w.dmax) * 0.5f + h.SkillLv(w.skill) * 1.5f + w.avBonus
                + Mathf.Max(0, h.str - w.strReq) / 3f;
        }

        private void GiveItem(Item it)
        {
            // whoever the loot suits best carries it; better weapons and armour are taken up at once
            Hero recv = null; float best = float.MinValue;
            // Only living heroes with fewer than 12 items can carry it. Weapons go to the highest
            // weapon score; anything else goes to the hero carrying least, because the score is
            // minus the item count. Ties keep the earlier hero.
            foreach (Hero h in party) if (h.Alive && h.items.Count < 12)
            {
                float s = it.isWeapon ? WeaponScore(it, h) : -h.items.Count;
                if (s > best) { recv = h; best = s; }
            }
            if (recv == null) { Say("Your packs are full; you leave the " + it.name + " behind."); return; }
            recv.items.Add(it);
            string suffix = "";
            // Weapons replace the current one only if they score higher; armour goes on if its
            // slot is empty or it has more AC than the worn piece.
            if (it.isWeapon && WeaponScore(it, recv) > WeaponScore(recv.Weapon, recv)) { recv.weapon = it; suffix = " and takes it up"; }
            else if (it.isArmor && (recv.WornIn(it.ArmorSlot) == null || it.ac > recv.WornIn(it.ArmorSlot).ac)) { recv.Wear(it); suffix = " and puts it on"; }
            Say(recv.name + " finds " + it.name + suffix + ".");
            Sfx.Play("found", 0.7f, 1f);
        }

        private void StartCombat() { StartCombat(null, null); }

        /// <summary>
        /// encounterPending lets only one queued fight wait at a time, and nothing queues outside
        /// exploration.
        /// </summary>
        private void QueueCombat(string line, MonsterType themed)
        {
            if (encounterPending || state != State.Explore) return;
            encounterPending = true;
            StartCoroutine(CombatWhenSettled(line, themed));
        }

        private IEnumerator CombatWhenSettled(string line, MonsterType themed)
        {
            while (Moving()) yield return null; // settle into the cell
            // State is checked again after waiting, since something may have changed while the
            // party moved.
            encounterPending = false;
            if (state == State.Explore) StartCombat(line, themed);
        }

        /// <summary>
        /// Sets up a fresh fight. Foes come, in priority order, from forcedFoes, the map's dragon
        /// pool, a themed line, or the surface or underworld bestiary scaled by progress. Then it
        /// places the camera and actors and starts the first hero turn.
        /// </summary>
        private void StartCombat(string line, MonsterType themed)
        {
            afterVictory = questFightNext; questFightNext = null;
            foes.Clear();
            stepsSinceFight = 0;
            sheetOpen = false;
            autoFight = false;
            allyTurns = 0;
            yaw = targetYaw;
            combatBack = 0f;
            // Resets the camera to the plain crouch view before the stage is measured; it is moved
            // again once combatBack is known.
            cam.transform.position = targetPos + CrouchOffset;
            cam.transform.rotation = Quaternion.Euler(0f, targetYaw, 0f);

            MonsterType[] dragons = Bestiary.DragonPool(map.id);
            // Most of the time a themed line from the map picks the foes.
            if (forcedFoes == null && dragons == null && themed == null && map.strings != null
                && UnityEngine.Random.value < 0.7f)
            {
                // Only map strings the bestiary recognises as a creature description qualify.
                List<string> themedLines = new List<string>();
                foreach (string s in map.strings)
                    if (Bestiary.ForText(s) != null) themedLines.Add(s);
                if (themedLines.Count > 0)
                {
                    line = themedLines[UnityEngine.Random.Range(0, themedLines.Count)];
                    themed = Bestiary.ForText(line);
                }
            }

            ComputeStage();
            // Integer Random.Range excludes its top, so this is 1-3 foes, capped by stage room;
            // hall kind 7 always fills the stage.
            int count = Mathf.Min(UnityEngine.Random.Range(1, 4), stageCapacity);
            if (hallOn && hallKind == 7) count = stageCapacity;
            if (forcedFoes != null)
            {
                for (int i = 0; i < forcedFoes.Count && i < stageCapacity; i++)
                    foes.Add(new Monster(forcedFoes[i]));
                forcedFoes = null;
                // The message names only the first forced foe.
                Say(foes.Count == 1 ? "A " + foes[0].type.name + " rears up before you!"
                    : "The " + foes[0].type.name + " and its brood close in!");
            }
            else if (dragons != null)
            {
                // Dragon fights hold at most two, each drawn from the map's pool.
                for (int i = 0; i < Mathf.Min(count, 2); i++)
                    foes.Add(new Monster(dragons[UnityEngine.Random.Range(0, dragons.Length)]));
                Say(foes.Count == 1 ? "A " + foes[0].type.name + " blocks your path!"
                    : foes.Count + " dragons close in!");
            }
            else if (themed != null)
            {
                for (int i = 0; i < count; i++) foes.Add(new Monster(themed));
                // The chosen line is shown as the encounter text, flattened to one line.
                Say(line.Replace("\n", " ").Trim());
            }
            else
            {
                MonsterType[] pool = map.id <= 74 ? Bestiary.Surface : Bestiary.Underworld;
                // Deeper pool entries unlock with steps and map id. Steps 100 on map 78 gives 2 +
                // 1 = 3, so indices 0-3. Map 65 gives (-5) / 8 = 0, since C# integer division
                // truncates toward zero.
                int reach = Mathf.Clamp(steps / 40 + (map.id - 70) / 8, 0, pool.Length - 1);
                for (int i = 0; i < count; i++)
                    foes.Add(new Monster(pool[UnityEngine.Random.Range(0, reach + 1)]));
                Say(foes.Count == 1 ? "A " + foes[0].type.name + " blocks your path!"
                    : foes.Count + " foes close in!");
            }
            bool big = false;
            // Any foe with at least 200 base hp calls for the big-fight music.
            foreach (Monster m in foes) if (m.type.hp >= 200) big = true;
            fightTrack = Music.PickFightTrack(big);
            // fresh combat round: nothing from the last fight lingers
            state = State.Combat;
            pending = Pending.None;
            spell = null;
            spellMenu = false;
            itemMenu = false;
            combatItem = null;
            busy = false;
            spellPage = 0;
            // While cloakSteps lasts, each hero starts the fight with at least 2 buffAc.
            if (cloakSteps > 0)
                foreach (Hero h in party) h.buffAc = Mathf.Max(h.buffAc, 2);
            // Camera, actors, occluders, then turns: actors are placed from the camera transform,
            // and occluders are tested against actor homes.
            ComputeCombatCamera();
            cam.transform.position = targetPos + CombatOffset;
            SpawnActors();
            HideOccluders();
            Sfx.Play(foes[0].type.size >= 1.1f ? "mroar" : "mgrowl", 0.8f, 1f);
            BuildOrder();
            NextActor();
            if (arenaOn && armyWaves != null && !armyFirstWalked)
            { armyFirstWalked = true; StartCoroutine(WaveWalkIn()); }
            if (hallOn && hallRushPending)
            { hallRushPending = false; StartCoroutine(HallRush()); }
        }

        /// <summary>
        /// Builds the round's turn list from conscious heroes, fastest dex first. Dex 12, 15, 12
        /// gives order 1, 0, 2. It sets actor to -1 so NextActor's increment starts at the first
        /// entry.
        /// </summary>
        private void BuildOrder()
        {
            List<int> living = new List<int>();
            for (int i = 0; i < party.Length; i++) if (party[i].Conscious) living.Add(i);
            living.Sort((a, b) =>
            {
                int c = party[b].dex.CompareTo(party[a].dex); // quicker hands strike first
                return c != 0 ? c : a.CompareTo(b);
            });
            order = living.ToArray();
            actor = -1;
            // fresh round: nobody is still guarding from the last one
            foreach (Hero h in party) h.defending = false;
        }

        private void NextActor()
        {
            // Heroes knocked out after the order was built are skipped. Running past the end hands
            // the round to the foes, and summoned allies take their turn on their own.
            actor++;
            while (actor < order.Length && !party[order[actor]].Conscious) actor++;
            if (actor >= order.Length) { EnemyPhase(); return; }
            if (party[order[actor]].summoned) StartCoroutine(SummonTurn(party[order[actor]]));
        }

        private void EnemyPhase()
        {
            StartCoroutine(EnemyPhaseRoutine());
        }

        /// <summary>
        /// Runs the foes' half of a round with busy set, so AutoFightTick does not act during it.
        /// The ally strike and the hall kind 3 volley come first and can end the fight early. Then
        /// each living foe in turn is held, casts or swings. Afterwards the fight is lost if no
        /// hero is conscious; otherwise summons are pruned and a new round starts.
        /// </summary>
        private IEnumerator EnemyPhaseRoutine()
        {
            busy = true;
            yield return new WaitForSeconds(0.3f);
            if (allyTurns > 0)
            {
                AllyStrike();
                yield return new WaitForSeconds(0.7f);
                if (!foes.Exists(x => x.Alive)) { busy = false; if (state == State.Combat) Victory(); yield break; }
            }
            if (hallOn && hallKind == 3)
            {
                yield return RidgeAllyVolley();
                if (!foes.Exists(x => x.Alive)) { busy = false; if (state == State.Combat) Victory(); yield break; }
            }
            // snapshot: the foe list may change during the phase
            foreach (Monster f in foes.ToArray())
            {
                if (!f.Alive || state != State.Combat) continue;
                // A held foe spends the turn and uses up one point of skip.
                if (f.skip > 0)
                {
                    f.skip--;
                    Say(f.type.name + " cannot act.");
                    Float("held", FoeGui(f, -0.6f), new Color(0.75f, 0.85f, 1f));
                    yield return new WaitForSeconds(0.35f);
                    continue;
                }
                var targets = new List<Hero>();
                foreach (Hero h in party) if (h.Conscious) targets.Add(h);
                // With no one left standing the remaining foes do nothing.
                if (targets.Count == 0) break;
                // Casters spend about 40% of their turns on a spell instead of a swing.
                if (f.type.casterLevel > 0 && UnityEngine.Random.value < 0.4f)
                {
                    yield return FoeCast(f);
                    continue;
                }
                int swings = 1;
                if (f.type.name == "Dragon Brood Queen")
                {
                    queenTurnsSinceDouble++;
                    // a double strike on 30% of turns, and always on the
                    // fourth turn since the last one
                    if (UnityEngine.Random.value < 0.3f || queenTurnsSinceDouble >= 4)
                    { swings = 2; queenTurnsSinceDouble = 0; }
                    Debug.Log("[Queen] her turn: " + swings + " swing(s)");
                }
                if (swings == 2)
                {
                    Say("The Dragon Brood Queen lashes out a second time!");
                    Float("The Brood Queen strikes twice!", new Vector2(640, 215), new Color(1f, 0.45f, 0.3f), true, 2.6f);
                    Sfx.Play("mroar", 1f, 0.35f);
                }
                for (int swing = 0; swing < swings; swing++)
                {
                // Targets are gathered again for each swing, because the first swing may have
                // knocked someone out.
                targets.Clear();
                foreach (Hero hh in party) if (hh.Conscious) targets.Add(hh);
                if (targets.Count == 0) break;
                Hero t = targets[UnityEngine.Random.Range(0, targets.Count)];
                int ti = Array.IndexOf(party, t);
                FoeActor fa = ActorOf(f);
                if (fa != null) fa.Lunge();
                Sfx.Play(f.type.size >= 1.1f ? "mroar" : "mgrowl", 0.75f, 1f);
                yield return new WaitForSeconds(0.28f);
                // The swing misses when the roll exceeds the hit chance from the foe's AV plus
                // avMod against the hero's DV.
                if (UnityEngine.Random.value > Rules.HitChance(f.type.av + f.avMod, t.Dv))
                {
                    Say(f.type.name + " swings at " + t.name + " and misses.");
                    Sfx.Play("whoosh", 0.8f, 1f);
                    Float("miss", CardCentre(ti) + new Vector2(0, -40), new Color(0.8f, 0.8f, 0.85f));
                }
                else
                {
                    // a disarmed foe fights with its fists (1-2)
                    int dmg = t.TakeHit(f.disarmed
                        ? UnityEngine.Random.Range(1, 3)
                        : UnityEngine.Random.Range(f.type.dmin, f.type.dmax + 1));
                    Say(f.type.name + " hits " + t.name + " for " + dmg +
                        (!t.Alive ? " - " + t.name + " dies!" :
                         (!t.Conscious ? " - " + t.name + " is knocked out." : ".")));
                    HeroHurt(t, ti, dmg);
                }
                // Pause after each swing, so a double strike plays as two separate blows.
                yield return new WaitForSeconds(0.55f);
                } // end double-swing
            }
            bool anyAlive = false;
            foreach (Hero h in party) if (h.Conscious) anyAlive = true;
            busy = false;
            // Defeat clears the actors and stops any running script before the routine ends.
            if (!anyAlive)
            {
                state = State.Defeat;
                Say("The party has fallen.");
                ClearActors();
                AbortScript();
                yield break;
            }
            PruneSummons();
            BuildOrder();
            NextActor();
        }

        /// <summary>
        /// Picks a random foe spell. A single-target spell strikes one conscious hero at random,
        /// and an area spell strikes all of them. EnemyPhaseRoutine only calls it after finding a
        /// conscious hero, so the pick never faces an empty list.
        /// </summary>
        private IEnumerator FoeCast(Monster f)
        {
            if (foeSpellbook == null)
                foeSpellbook = Array.FindAll(Spells.All, n => n.kind == SpellKind.FoeOne
                    || n.kind == SpellKind.FoeAll);
            SpellDef sp = foeSpellbook[UnityEngine.Random.Range(0, foeSpellbook.Length)];
            int lvl = f.type.casterLevel;
            FoeActor fa = ActorOf(f);
            if (fa != null) fa.Lunge();
            Sfx.Play("mroar", 0.9f, 0.6f);
            Say(f.type.name + " casts " + sp.name +
                (sp.kind == SpellKind.FoeAll ? " on the whole party!" : "!"));
            yield return new WaitForSeconds(0.5f);
            // an area attack hits every conscious hero; a single-target
            // spell strikes one of them
            List<Hero> hit = new List<Hero>();
            foreach (Hero h in party) if (h.Conscious) hit.Add(h);
            if (sp.kind == SpellKind.FoeOne)
            {
                Hero bolt = hit[UnityEngine.Random.Range(0, hit.Count)];
                hit.Clear(); hit.Add(bolt);
            }
            Sfx.Play("fireball", 0.9f, 0.8f);
            foreach (Hero h in hit)
            {
                int ti = Array.IndexOf(party, h);
                // summons take half damage
                int raw = RollSpell(sp, sp.variable ? lvl : 1);
                // Halving keeps at least 1 damage, so 1 stays 1.
                if (h.summoned) raw = Mathf.Max(1, raw / 2);
                int dmg = h.TakeHit(raw + h.Ac);
                Vfx.Spawn(AttackVfx(sp), HeroFxPos(ti), cam, 0.9f, 4f);
                Say(h.name + " is hit by the " + sp.name + " for " + dmg +
                    (!h.Alive ? " - " + h.name + " dies!" :
                     (!h.Conscious ? " - " + h.name + " is knocked out." : ".")));
                HeroHurt(h, ti, dmg);
            }
            yield return new WaitForSeconds(0.7f);
        }

        /// <summary>
        /// Arena wave entrance. Each actor first moves 60% of the way toward a point 2.1 units
        /// ahead of the camera, lowered by its size. After half a second, unless combat has ended,
        /// BuildRanks sets the final ranks.
        /// </summary>
        private IEnumerator WaveWalkIn()
        {
            Transform t = cam.transform;
            Vector3 back = t.position + t.forward * 2.1f;
            foreach (FoeActor a in actors)
                if (a != null) a.Home += (back + Vector3.down * a.foe.type.size * 1.05f - a.Home) * 0.6f;
            // Half the wave, rounded down but at least one, forms the front: 5 foes give 2 in
            // front and 3 behind, one foe gives 1 and 0.
            int front = Mathf.Max(1, foes.Count / 2);
            int bk = foes.Count - front;
            Float((front == 1 ? "One archer" : front + " archers") + (bk > 0 ? " ride ahead" : " step out"),
                new Vector2(640, 215), new Color(1f, 0.5f, 0.35f), true, 2.4f);
            Sfx.Play("mgrowl", 0.8f, 1.4f);
            yield return new WaitForSeconds(0.5f);
            if (state != State.Combat) yield break;
            BuildRanks(front);
            Float(bk > 0 ? bk + " more from the back!" : "They press the charge!",
                new Vector2(640, 215), new Color(1f, 0.5f, 0.35f), true, 2.4f);
            Sfx.Play("mroar", 0.9f, 0.6f);
        }

        /// Lines the wave up: the first front foes abreast, the rest a rank behind them.
        private void BuildRanks(int front)
        {
            Transform t = cam.transform;
            // Forward is flattened to the ground, so a tilted camera does not change how far out
            // the ranks stand.
            Vector3 ahead = new Vector3(t.forward.x, 0f, t.forward.z).normalized;
            for (int i = 0; i < actors.Count; i++)
            {
                if (actors[i] == null) continue;
                bool lead = i < front;
                // n is the size of this foe's rank and k its place in it; actors are indexed in
                // the order SpawnActors added them, which follows the foes list.
                int n = lead ? front : actors.Count - front, k = lead ? i : i - front;
                // Centres the rank at 2.2-unit spacing: three give -2.2, 0 and 2.2, two give -1.1
                // and 1.1.
                float across = (k - (n - 1) * 0.5f) * 2.2f;
                Vector3 spot = new Vector3(targetPos.x, 0f, targetPos.z) + ahead * (stageDepth + (lead ? 0f : 2.2f)) + t.right * across;
                // Only x and z change; each actor keeps its height.
                actors[i].Home = new Vector3(spot.x, actors[i].Home.y, spot.z);
            }
        }

        private void HeroHurt(Hero t, int index, int net)
        {
            // 0.45 seconds of card flash; the 0.3-second shake starts at full strength because
            // CombatTick divides by the same 0.3.
            heroFlash[index] = 0.45f;
            shakeT = 0.3f;
            Sfx.Play(t.ArmorValue > 0 ? "armorhit" : "punch", 0.9f, 1f);
            Sfx.Play("hgrunt", 0.8f, 1f);
            Vfx.SpawnBlood(HeroFxPos(index), cam, 0.2f);
            Float("-" + net, CardCentre(index) + new Vector2(0, -40), new Color(1f, 0.35f, 0.3f));
            // Death and knockout get different effects; a hero who is merely hurt gets neither.
            if (!t.Alive)
            {
                Sfx.Play("mdie", 0.8f, 1.3f);
                Vfx.Spawn("Prefabs/Combat/Death/Souls/SoulGenericDeath", HeroFxPos(index), cam, 0.6f, 4f);
            }
            else if (!t.Conscious)
                Vfx.Spawn("Prefabs/Combat/Brawling/Stun/StunnedCirclingStarsSimple", HeroFxPos(index) + Vector3.up * 0.3f, cam, 0.5f, 4f);
        }

        /// <summary>
        /// Shows a hit on a foe; a foe the hit has killed gets a death sound and soul effect and
        /// its actor plays its death.
        /// </summary>
        private void FoeHurt(Monster m, int dmg)
        {
            FoeActor a = ActorOf(m);
            if (a != null) a.Flash();
            Float("-" + dmg, FoeGui(m, -0.6f), new Color(1f, 0.85f, 0.3f));
            if (m.Alive) CreatureHurtSound(m);
            else
            {
                CreatureDeathSound(m);
                Vfx.Spawn("Prefabs/Combat/Death/Souls/SoulEvilDeath", FoePos(m), cam, 0.8f, 4f);
                if (a != null) a.Die();
            }
        }

        private void Strike(Hero h, Monster m, bool mighty)
        {
            // A mighty blow is 2 AV harder to land but rolls damage as mighty.
            int av = h.WeaponAv - (mighty ? 2 : 0);
            if (UnityEngine.Random.value > Rules.HitChance(av, m.type.dv + m.dvMod))
            {
                Say(h.name + " misses " + m.type.name + ".");
                Sfx.Play("whoosh", 0.8f, 1f);
                Float("miss", FoeGui(m, -0.6f), new Color(0.8f, 0.8f, 0.85f));
                return;
            }
            int dmg = m.TakeHit(h.RollDamage(mighty));
            Say(h.name + (mighty ? " lands a mighty blow on " : " hits ") + m.type.name +
                " for " + dmg + (m.Alive ? "." : " - it dies!"));
            // Swords, axes and two-handers count as blades and add a splatter sound and blood; any
            // other weapon sounds like a punch.
            bool blade = h.Weapon.skill == Skill.Swords || h.Weapon.skill == Skill.Axes
                      || h.Weapon.skill == Skill.TwoHanders;
            Sfx.Play(blade ? (mighty ? "chop" : "stab") : "punch", 1f, 1f);
            if (blade) Sfx.Play("splat", 0.6f, 1f);
            // A mighty blow always uses the critical hit effect, blade or not.
            Vfx.Spawn(mighty ? "Prefabs/Combat/Sword/Hit/SwordHitCritical/SwordHitRedCritical"
                : blade ? "Prefabs/Combat/Sword/Hit/SwordHit/SwordHitRed"
                : "Prefabs/Combat/Brawling/Toon/Directional/ToonPunchMedium", FoePos(m), cam, 0.8f, 4f);
            if (blade) Vfx.SpawnBlood(FoePos(m), cam, 0.4f);
            FoeHurt(m, dmg);
        }

        /// <summary>
        /// Uses the pending action on the chosen foe: SpellFoe casts, Mighty strikes hard, and any
        /// other value makes a plain strike. It then ends the hero's turn.
        /// </summary>
        private void Resolve(Monster target)
        {
            Hero h = Acting;
            if (pending == Pending.SpellFoe)
                CastSpell(h, spell, spellPower, target, null);
            else
                Strike(h, target, pending == Pending.Mighty);
            EndHeroTurn();
        }

        private void ResolveAlly(Hero ally)
        {
            if (pending == Pending.ItemAlly)
            {
                string refuse = null;
                // Dragonstones need a hero with room for more Power; other items are refused only
                // if both health and stun are full.
                if (combatItem.IsDragonstone)
                { if (ally.maxPower <= 0) refuse = ally.name + " has no Power to restore."; else if (ally.power >= ally.maxPower) refuse = ally.name + "'s Power is already full."; }
                else if (ally.health >= ally.maxHealth && ally.stun >= ally.maxStun)
                    refuse = ally.name + " does not need it.";
                // Summoned allies refuse items, and this refusal replaces any earlier one.
                if (ally.summoned) refuse = "It will not take the " + combatItem.Title + ".";
                // A refusal returns without ending the turn or clearing pending, so the player can
                // choose another hero.
                if (refuse != null) { Say(refuse + " Pick someone else."); Sfx.Play("miss", 0.6f, 1f); return; }
                UseCombatItem(Acting, combatItem, ally);
            }
            else CastSpell(Acting, spell, spellPower, null, ally);
            EndHeroTurn();
        }

        /// <summary>
        /// With exactly one living foe the action goes straight to it; otherwise pending stays set
        /// until a foe is picked. With no living foe nothing resolves.
        /// </summary>
        private void BeginAction(Pending p, int alive)
        {
            pending = p;
            if (alive == 1)
                foreach (Monster m in foes) if (m.Alive) { Resolve(m); return; }
            // multiple foes: the player picks one
        }

        private static int RollSpell(SpellDef sp, int p)
        {
            // Integer Range excludes its top, hence hi + 1. A variable spell with lo 1, hi 4 and p
            // 3 sums three rolls for 3-12; p of 0 or less gives 0.
            if (!sp.variable) return UnityEngine.Random.Range(sp.lo, sp.hi + 1);
            int sum = 0;
            for (int i = 0; i < p; i++) sum += UnityEngine.Random.Range(sp.lo, sp.hi + 1);
            return sum;
        }

        /// <summary>
        /// Ice Chill is matched before school, and any spell not matched falls back to the fire
        /// effect.
        /// </summary>
        private static string AttackVfx(SpellDef sp)
        {
            if (sp == Spells.IceChill) return "Prefabs/Combat/Explosions/FrostExplosion/FrostExplosion";
            if (sp.school == Skill.SunMagic) return "Prefabs/Combat/Explosions/StarIntenseExplosion/StarIntenseExplosionOrange";
            if (sp.school == Skill.DruidMagic) return "Prefabs/Combat/Explosions/MagicSoftExplosion/MagicSoftExplosionGreen";
            return "Prefabs/Combat/Explosions/MagicSoftExplosion/MagicSoftExplosionFire";
        }

        /// <summary>
        /// Same order as AttackVfx: Ice Chill first, then school, else fire.
        /// </summary>
        private static string AttackSfx(SpellDef sp)
        {
            if (sp == Spells.IceChill) return "ice";
            if (sp.school == Skill.SunMagic) return "sun";
            if (sp.school == Skill.DruidMagic) return "druid";
            return "fire";
        }
    }
}
