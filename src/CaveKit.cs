using System;
using UnityEngine;

namespace DragonWars
{
    /// <summary>The cave set: prefab pieces grouped by kind, loaded from
    /// Resources.</summary>
    public class CaveKit : ScriptableObject
    {
        [Serializable]
        public class Piece
        {
            public string name;
            /// <summary>Kind the piece is matched by in Has and Pick.</summary>
            public string kind;
            public GameObject prefab;
            public Vector3 size;
            public Vector3 center;
            public bool wideAtBottom;
        }
        public Piece[] pieces;

        static CaveKit loaded;
        static bool tried;

        public static CaveKit Get()
        {
            // The load runs once. A null result is cached, so a missing asset is not looked up
            // again.
            if (!tried)
            {
                tried = true;
                loaded = Resources.Load<CaveKit>("DragonWars/CaveKit");
            }
            return loaded;
        }
        public bool Has(string kind)
        {
            if (pieces != null)
            {
                foreach (Piece p in pieces)
                {
                    if (p != null && p.kind == kind && p.prefab != null) { return true; }
                }
            }
            return false;
        }
        /// <summary>One piece of a kind, chosen purely by `hash` so the same
        /// hash always picks the same piece.</summary>
        public Piece Pick(string kind, int hash)
        {
            if (pieces == null) { return null; }
            int n = 0;
            foreach (Piece p in pieces)
            {
                if (p != null && p.kind == kind && p.prefab != null) { n++; }
            }
            if (n == 0) { return null; }
            // Clearing the sign bit keeps the index non-negative. For hash -1 and n = 3:
            // 2147483647 % 3 = 1.
            int want = (hash & 0x7fffffff) % n;
            foreach (Piece p in pieces)
            {
                // This filter must match the counting loop. It returns the want-th matching piece
                // in array order, so reordering pieces changes what gets picked.
                if (p != null && p.kind == kind && p.prefab != null && want-- == 0) { return p; }
            }
            return null;
        }
    }
}
