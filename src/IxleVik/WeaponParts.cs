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
        /// The kept mesh of each renderer that isn't the item's own, by its index in the list: the
        /// item's part of it; a null or empty mesh drops that renderer. Null when the weapon is not
        /// marked or every renderer is the item's own, and the effect covers them whole.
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
            var ownMaterials = new HashSet<Material>();
            foreach (Renderer r in item.GetComponentsInChildren<Renderer>(true)) ownMaterials.UnionWith(r.sharedMaterials);
            Dictionary<int, Mesh> kept = null;
            for (int n = 0; n < renderers.Count; n++)
            {
                Renderer r = renderers[n];
                Mesh m = r is SkinnedMeshRenderer sk ? sk.sharedMesh : r.GetComponent<MeshFilter>()?.sharedMesh;
                if (own.Contains(m)) continue;
                if (kept == null) kept = new Dictionary<int, Mesh>();
                // A mesh with none of the item's parts, or no mesh at all, is null and drops it.
                kept[n] = Part(m, r.sharedMaterials, ownMaterials);
            }
            return kept;
        }

        /// <summary>The item's part of each mixed mesh, by the mesh and the submeshes kept; kept
        /// for good, as the meshes are.</summary>
        private static readonly Dictionary<(Mesh, string), Mesh> parts = new Dictionary<(Mesh, string), Mesh>();

        /// <summary>
        /// The item's own part of a mesh that joins the item's meshes with others: the submeshes
        /// drawn with the item's materials, as one mesh. Null when it has none, or can't be read.
        /// </summary>
        private static Mesh Part(Mesh m, Material[] materials, HashSet<Material> ownMaterials)
        {
            if (m == null || !m.isReadable) return null;
            var subs = new List<int>();
            for (int s = 0; s < m.subMeshCount && s < materials.Length; s++)
                if (materials[s] != null && ownMaterials.Contains(materials[s])) subs.Add(s);
            if (subs.Count == 0) return null;
            var key = (m, string.Join(",", subs));
            if (parts.TryGetValue(key, out Mesh part)) return part;
            // Only the vertices the kept triangles use are copied, so the part's bounds are its own.
            var tris = new List<int>();
            var order = new List<int>();
            var at = new Dictionary<int, int>();
            foreach (int s in subs)
                foreach (int v in m.GetTriangles(s))
                {
                    if (!at.TryGetValue(v, out int k)) { at[v] = k = order.Count; order.Add(v); }
                    tris.Add(k);
                }
            // A per-vertex array that the mesh lacks stays empty.
            T[] Pick<T>(T[] all) => all.Length == m.vertexCount ? order.ConvertAll(v => all[v]).ToArray() : new T[0];
            part = new Mesh
            {
                name = m.name + " (RS_part)", indexFormat = m.indexFormat, vertices = Pick(m.vertices), normals = Pick(m.normals),
                uv = Pick(m.uv), bindposes = m.bindposes, boneWeights = Pick(m.boneWeights),
            };
            part.SetTriangles(tris, 0);
            part.RecalculateBounds();
            parts[key] = part;
            return part;
        }

        /// <summary>The size of a kept part in its own units: the diagonal of its bounds.</summary>
        public static float SizeOf(Mesh m)
        {
            return m.bounds.size.magnitude;
        }
    }
}
