/*
 * Holds the serializable save records and, in the Game partial, the coroutine that walks foes into
 * a fight. SaveData is the root record: it holds arrays of SaveHero, SaveExplored and SaveChest
 * records, plus plain arrays for quests, beats, paragraphs and flags. BridgeWalkIn sets busy,
 * starts each actor's walk-in, and lays a glowing floor strip and a vertical beam along each path.
 * It then pulses and fades them for about 7.1 seconds and destroys them, stopping early if combat
 * ends.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace DragonWars
{
    [Serializable]
    public class SaveChest { public string key; public string[] recs; public int[] qty; }
    [Serializable]
    public class SaveHero
    {
        public string name; public int str, dex, intel, spr, health, stun, power, level, xp, charPoints, bandageWait, healthBonus;
        public bool companion, permaDead; public int[] skillIds, skillLevels;
        /// <summary>
        /// Slot indices default to -1 rather than 0, which would be a valid array index.
        /// </summary>
        public int weaponIndex = -1, armorIndex = -1, shieldIndex = -1, helmIndex = -1, cloakIndex = -1;
        public string[] spells; public Item[] items;
    }
    [Serializable]
    public class SaveExplored { public int map; public string bits; }
    [Serializable]
    public class SaveData
    {
        public int version = 1; public string stamp, build; public int map, gx, gy, dir, steps, gold;
        public SaveHero[] heroes; public SaveExplored[] explored; public string vm;
        public string[] quests; public string[] beats; public int[] paras; public int[] localFlags2;
        public SaveChest[] chests;
    }

    public partial class Game : MonoBehaviour
    {
        enum State { Title, Explore, Combat, Defeat, Script }
        enum Pending { None, Attack, Mighty, SpellFoe, SpellAlly, ItemAlly }
        enum PitPhase { Walk, Ledge, Cinematic, After }
        enum RosterMode { None, Dismiss, Create }

        /// <summary>
        /// Its fields mirror the arguments ScriptHost.MapCellChanged forwards to
        /// game.NoteCellChange.
        /// </summary>
        struct CellChange { public int map, x, y; public byte b0, b1, b2; }
        struct ParaLink { public Rect rect; public int n; }
        struct PitNpc { public string name; public Scenery.Role role; }

        //  foes stride forward into the fight, each under a pulsing beam of light
        IEnumerator BridgeWalkIn()
        {
            // Halls of kind 3 use RidgeWalkIn instead; yielding the nested coroutine waits for it
            // to finish before this one ends.
            if (hallOn && hallKind == 3) { yield return RidgeWalkIn(); yield break; }
            // busy stays true until the loop ends or combat is left, and both exit paths clear it.
            busy = true;
            // The camera forward is flattened to the ground plane before normalizing so the walk
            // stays level; scaled to 38 units, it becomes the displacement every foe walks.
            Vector3 fwd = cam.transform.forward;
            fwd.y = 0f;
            fwd = fwd.normalized * 38f;
            var bridges = new List<GameObject>();
            var bridgeMats = new List<Material>();
            var bridgeA = new List<float>();
            foreach (var a in actors)
            {
                if (a == null) continue;
                a.WalkIn(fwd, 7f, 9f);
                Vfx.Spawn("Prefabs/Combat/Explosions/MagicSoftExplosion/MagicSoftExplosionFire", a.Home + fwd + Vector3.up * 0.5f, cam, 2.5f, 4f);
                // Both strip ends sit 0.06 above pitOrigin.y, just over the floor, so the quads do
                // not sink into it.
                var to = new Vector3(a.Home.x + fwd.x, pitOrigin.y + 0.06f, a.Home.z + fwd.z);
                var from = new Vector3(a.Home.x, pitOrigin.y + 0.06f, a.Home.z);
                var mid = (to + from) * 0.5f;
                float len = (to - from).magnitude;
                float yawB = Mathf.Atan2(fwd.x, fwd.z) * Mathf.Rad2Deg;
                var side = Quaternion.Euler(0f, yawB, 0f) * Vector3.right;
                // The fade loop reads bridgeMats and bridgeA by the same index, so each material
                // added must come with its base alpha.
                PitGlowQuad(mid, 3f, new Color(1f, 0.85f, 0.5f, 0.45f), PitGlowTex(), 3000, bridges, bridgeMats, bridgeA, yawB, len);
                PitGlowQuad(mid + side * 1.2f, 0.12f, new Color(1f, 0.95f, 0.75f, 0.95f), Texture2D.whiteTexture, 3001, bridges, bridgeMats, bridgeA, yawB, len);
                PitGlowQuad(mid - side * 1.2f, 0.12f, new Color(1f, 0.95f, 0.75f, 0.95f), Texture2D.whiteTexture, 3001, bridges, bridgeMats, bridgeA, yawB, len);
                var beam = GameObject.CreatePrimitive(PrimitiveType.Quad);
                // The beam is only visual, so its collider is removed.
                Destroy(beam.GetComponent<Collider>());
                // A 15-unit-tall quad centred 7 up spans from 0.5 below the destination to 14.5
                // above; turned to the camera's yaw, it faces the view.
                beam.transform.position = to + Vector3.up * 7f;
                beam.transform.rotation = Quaternion.Euler(0f, cam.transform.eulerAngles.y, 0f);
                beam.transform.localScale = new Vector3(2.2f, 15f, 1f);
                var mat = PitSprite(PitGlowTex(), new Color(1f, 0.8f, 0.4f, 0.7f), 3002);
                beam.GetComponent<Renderer>().sharedMaterial = mat;
                bridges.Add(beam);
                bridgeMats.Add(mat);
                bridgeA.Add(0.7f);
            }
            Sfx.Play("mroar", 0.6f, 0.6f);
            Sfx.Play("fireball", 0.5f, 0.6f);
            for (float t = 0f; t < 7.1f; t += Time.deltaTime)
            {
                // Leaving combat early destroys the effects and clears busy at once; the actors'
                // walk-in is not stopped here.
                if (state != State.Combat)
                {
                    foreach (var b in bridges) if (b != null) Destroy(b);
                    busy = false;
                    yield break;
                }
                // pulse swings between 0.6 and 1.0, and fade ramps from 1 to 0 over the last
                // second: at t = 6.6, fade is 0.5, so the beam's alpha peaks at 0.7 × 1.0 × 0.5 =
                // 0.35.
                float pulse = 0.8f + 0.2f * Mathf.Sin(t * 6f);
                float fade = t > 6.1f ? Mathf.Clamp01(7.1f - t) : 1f;
                for (int i = 0; i < bridgeMats.Count; i++)
                {
                    Color c = bridgeMats[i].color;
                    c.a = bridgeA[i] * pulse * fade;
                    bridgeMats[i].color = c;
                }
                yield return null;
            }
            // Unity reports destroyed objects as null, so entries already gone are skipped.
            foreach (var b in bridges) if (b != null) Destroy(b);
            busy = false;
        }
    }
}
