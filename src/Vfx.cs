/*
 * Spawns particle-effect prefabs by their path under the ETFX resources folder, and the constants
 * hold those paths. Spawn loads each path once and caches it, instantiates the prefab facing the
 * camera, applies the scale, and schedules the object's destruction. SpawnBlood wraps Spawn with a
 * shorter life and turns the splat along the view.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DragonWars
{
    /// <summary>
    /// The particle bursts, loaded from Resources/ETFX on first use and cached.
    /// </summary>
    public static class Vfx
    {
        static readonly Dictionary<string, GameObject> cache = new Dictionary<string, GameObject>();

        public const string Blood = "Prefabs/Combat/Blood/Red/BloodSplatDirectional";
        public const string Punch = "Prefabs/Combat/Brawling/Toon/Directional/ToonPunchMedium";
        public const string Slash = "Prefabs/Combat/Sword/Hit/SwordHit/SwordHitRed";
        public const string Crit = "Prefabs/Combat/Sword/Hit/SwordHitCritical/SwordHitRedCritical";
        public const string Fire = "Prefabs/Combat/Explosions/MagicSoftExplosion/MagicSoftExplosionFire";
        public const string Frost = "Prefabs/Combat/Explosions/FrostExplosion/FrostExplosion";
        public const string Sun = "Prefabs/Combat/Explosions/StarIntenseExplosion/StarIntenseExplosionOrange";
        public const string Nature = "Prefabs/Combat/Explosions/MagicSoftExplosion/MagicSoftExplosionGreen";
        public const string Heal = "Prefabs/Interactive/Healing/HealOnce";
        public const string Buff = "Prefabs/Combat/Magic/Buff/MagicBuffBlue";
        public const string FoeDeath = "Prefabs/Combat/Death/Souls/SoulEvilDeath";
        public const string HeroDeath = "Prefabs/Combat/Death/Souls/SoulGenericDeath";
        public const string Shield = "Prefabs/Combat/Shield/ShieldSoftBlue";
        public const string Stars = "Prefabs/Combat/Brawling/Stun/StunnedCirclingStarsSimple";
        public const string LevelUp = "Prefabs/Interactive/Level Up/Nova/LevelupNovaYellow";
        public const string Coins = "Prefabs/Interactive/Money/Coins/GoldCoinBlast";

        /// <summary>A short-lived blood splat turned along the camera's view, tilted slightly up.</summary>
        public static GameObject SpawnBlood(Vector3 pos, Camera cam, float scale)
        {
            // A life of 2.5 seconds rather than Spawn's default of 4.
            var go = Spawn(Blood, pos, cam, scale, 2.5f);
            if (go != null && cam != null)
            {
                // Replaces Spawn's rotation: the splat points away from the camera and tilts
                // upward. For a camera looking along +z, the direction is (0, 0.25, 1), about 14
                // degrees up.
                go.transform.rotation = Quaternion.LookRotation(cam.transform.forward + Vector3.up * 0.25f);
            }
            return go;
        }

        /// <summary>Instantiate a cached burst at a world position facing the camera, scaled, and destroyed after its life.</summary>
        public static GameObject Spawn(string name, Vector3 pos, Camera cam, float scale = 1f, float life = 4f)
        {
            if (!cache.TryGetValue(name, out var prefab))
            {
                // A failed load is cached as null as well, so a missing path is tried only once
                // and later calls return null straight away.
                cache[name] = prefab = Resources.Load<GameObject>("ETFX/" + name);
            }
            if (prefab == null)
            {
                return null;
            }
            // Turns the effect's forward axis back toward the camera; with no camera, the prefab
            // spawns unrotated.
            var rot = cam != null ? Quaternion.LookRotation(-cam.transform.forward) : Quaternion.identity;
            var go = UnityEngine.Object.Instantiate(prefab, pos, rot);
            // Multiplies the prefab's own scale: scale 2 on a prefab authored at 0.5 gives 1.
            go.transform.localScale *= scale;
            // A delayed destroy: the caller gets a live object that is removed after life seconds.
            UnityEngine.Object.Destroy(go, life);
            return go;
        }
    }
}
