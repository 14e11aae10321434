using System.Collections.Generic;
using UnityEngine;

namespace IxleVik
{
    /// <summary>
    /// Which parts of a weapon an effect covers. Each visual the game attaches to a hand is marked
    /// with the item it came from, so only the item's own meshes get the effect: a mesh that another
    /// mod or the game hung on the visual is cut away.
    /// </summary>
    public static class WeaponParts
    {
        /// <summary>The item prefab each attached visual came from.</summary>
        private static readonly Dictionary<GameObject, GameObject> marks = new Dictionary<GameObject, GameObject>();

        public static void Mark(GameObject attached, GameObject itemPrefab)
        {
            // Visuals are made and destroyed with every equip, so the destroyed ones go first.
            var gone = new List<GameObject>();
            foreach (GameObject k in marks.Keys) if (k == null) gone.Add(k);
            foreach (GameObject k in gone) marks.Remove(k);
            marks[attached] = itemPrefab;
        }

        /// <summary>
        /// The kept mesh of each renderer, by its index in the list; a null or empty mesh drops
        /// that renderer. Null when the weapon is not marked or every renderer is the item's own, and
        /// the effect covers them whole.
        /// </summary>
        public static Dictionary<int, Mesh> Cut(GameObject weapon, List<Renderer> renderers)
        {
            GameObject item = null;
            for (Transform t = weapon.transform; t != null && item == null; t = t.parent)
                marks.TryGetValue(t.gameObject, out item);
            if (item == null) return null;
            var own = new HashSet<Mesh>();
            foreach (MeshFilter f in item.GetComponentsInChildren<MeshFilter>(true)) own.Add(f.sharedMesh);
            foreach (SkinnedMeshRenderer s in item.GetComponentsInChildren<SkinnedMeshRenderer>(true)) own.Add(s.sharedMesh);
            Dictionary<int, Mesh> kept = null;
            for (int n = 0; n < renderers.Count; n++)
            {
                Renderer r = renderers[n];
                Mesh m = r is SkinnedMeshRenderer sk ? sk.sharedMesh : r.GetComponent<MeshFilter>()?.sharedMesh;
                if (own.Contains(m)) continue;
                if (kept == null) kept = new Dictionary<int, Mesh>();
                // No mesh at all drops it as an empty one would, and leaves nothing to destroy.
                kept[n] = null;
            }
            return kept;
        }

        /// <summary>The size of a kept part in its own units: the diagonal of its bounds.</summary>
        public static float SizeOf(Mesh m)
        {
            return m.bounds.size.magnitude;
        }
    }
}
