using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Rendering;

namespace IxleVik {
// State effects on arbitrary animated characters (the player's current model).
// Two shapes:
//  SKINNED: one bone-thick shell per source bone, each vertex weighted 100%
//   to its one bone and posed by the source's own bones, so it follows every
//   twist and flex. `weapon` keeps only the arm bones that cover the weapon.
//  RIGID: a box around the mesh's bounds, parented to its renderer so
//   it leans and strides with the body.
// The proxy renders no material of its own.
internal static class MeshFxProxy {
    static readonly Regex ArmBone = new Regex("hand|arm|finger|thumb|wrist", RegexOptions.IgnoreCase);
    static readonly Regex NotArm = new Regex("head|neck|jaw|beard|hair|eye|spine|chest|hip|pelvis|leg|knee|foot|toe", RegexOptions.IgnoreCase);
    static readonly Regex HandBone = new Regex("hand|finger|thumb|index|middle|ring|pinky|wrist", RegexOptions.IgnoreCase);

    // True if the bone is an arm joint: its own name is not a head/torso/leg
    // name, and the nearest of itself and its ancestors whose name says
    // anything says limb rather than head/torso/leg.
    static bool OnArm(Transform b) {
        // The bone's own name rules it out on any head/torso/leg match. Ancestors are tested for
        // ArmBone first, so an ancestor matching both counts as limb.
        if (NotArm.IsMatch(b.name)) return false;
        for (Transform t = b; t != null; t = t.parent) {
            if (ArmBone.IsMatch(t.name)) return true;
            if (NotArm.IsMatch(t.name)) return false;
        }
        return false;
    }

    // Which of the source's bones cover the WEAPON. Read from the mesh's own
    // skin first: a bone counts when it holds at least 2% as many strongly
    // weighted vertices as the heaviest bone, and only if it is on an arm.
    // Nothing matching at all falls back to the arm bones with a hand-like name.
    static bool[] Covered(SkinnedMeshRenderer src, Transform[] bones) {
        var on = new bool[bones.Length];
        int n = 0;
        var mesh = src.sharedMesh;
        if (mesh != null && mesh.isReadable) {
            try {
                var ws = mesh.GetAllBoneWeights();
                var count = new int[bones.Length];
                foreach (var bw in ws) {
                    // Only weights of 0.3 or more count, and out-of-range bone indices are
                    // ignored.
                    if (bw.weight >= 0.3f && bw.boneIndex >= 0 && bw.boneIndex < count.Length) count[bw.boneIndex]++;
                }
                int max = 0;
                foreach (var c in count) max = Mathf.Max(max, c);
                for (int i = 0; i < count.Length; i++) {
                    // Anything below 2% of the heaviest bone is a stray weight.
                    if (count[i] > 0 && count[i] >= max * 0.02f) { on[i] = true; n++; }
                }
            } catch (Exception ex) { RhSafe.Swallowed(ex, "IxleVik\\MeshFxProxy.cs", 124, "Covered"); n = 0; Array.Clear(on, 0, on.Length); }
        }
        for (int i = 0; i < bones.Length; i++) {
            // Every drop also lowers n, so the name-based fallback runs exactly when no arm bone
            // survives the skin pass. A caught exception clears both, which sends it straight to
            // the fallback.
            if (on[i] && (bones[i] == null || !OnArm(bones[i]))) { on[i] = false; n--; }
        }
        if (n <= 0) {
            n = 0;
            for (int i = 0; i < bones.Length; i++) {
                if (bones[i] != null && HandBone.IsMatch(bones[i].name) && OnArm(bones[i])) { on[i] = true; n++; }
            }
        }
        return n <= 0 ? null : on;
    }

    // ---- skinned: bone-thick shells --------------------------------------

    // One shell per source bone, each 100%-weighted to its own bone and
    // skinned by the source's bind pose, so the animator moves it through
    // the source's own bones. Each shell is an open eight-sided barrel
    // between two rings, one at the bone's head and one at its tail.
    // No bones, no proxy.
    public static SkinnedMeshRenderer Skinned(SkinnedMeshRenderer src, Transform holder, float bodyHeight, bool weapon = false) {
        var bones = src.bones;
        if (bones == null || bones.Length == 0) return null;
        // Weapon/shield: only the bones that actually cover it (Covered).
        var on = weapon ? Covered(src, bones) : null;
        if (weapon && on == null) return null;

        var go = new GameObject("RS_meshfx_body");
        go.transform.SetParent(holder, false);
        go.transform.position = Vector3.zero;
        go.transform.rotation = Quaternion.identity;
        go.transform.localScale = Vector3.one;
        // A weapon's holder may be scaled; undo the holder's world scale so
        // the shells keep the size of the source's bones.
        if (weapon) {
            var ps = holder.lossyScale;
            // Abs and the 0.0001 floor avoid dividing by zero and drop any mirroring sign. For
            // example, a holder scale of 2 gives a local scale of 0.5.
            go.transform.localScale = new Vector3(1f / Mathf.Max(0.0001f, Mathf.Abs(ps.x)),
                                                  1f / Mathf.Max(0.0001f, Mathf.Abs(ps.y)),
                                                  1f / Mathf.Max(0.0001f, Mathf.Abs(ps.z)));
        }
        var tf = go.transform;
        var inSet = new HashSet<Transform>(bones);

        var verts = new List<Vector3>();
        var norms = new List<Vector3>();
        var tris = new List<int>();
        var weights = new List<BoneWeight>();
        // A shell's radius follows the bone's length; the clamp keeps a long
        // bone (thigh, upper arm) fitting the figure instead of swallowing it.
        float clampLen = Mathf.Max(0.05f, bodyHeight * 0.11f);
        for (int b = 0; b < bones.Length; b++) {
            var bone = bones[b];
            if (bone == null || (on != null && !on[b])) continue;
            // Tail end: the first child that is a source bone, else extend the
            // bone by 5% of the body height along its parent-to-bone direction.
            Transform tail = null;
            // Only the first matching child in hierarchy order is used.
            foreach (Transform c in bone) if (inSet.Contains(c)) { tail = c; break; }
            Vector3 wA = bone.position;
            // A bone without a parent extends straight up.
            Vector3 wB = tail != null ? tail.position : bone.position + (bone.parent != null ? (bone.position - bone.parent.position).normalized : Vector3.up) * bodyHeight * 0.05f;
            float len = Vector3.Distance(wA, wB);
            // With bodyHeight 1.8, bones shorter than 0.027 are skipped.
            if (len < bodyHeight * 0.015f) continue; // degenerate stub bone: no shell

            // For example, with bodyHeight 1.8: clampLen is 0.198 and the floor is 0.036. A 0.4
            // bone gets r 0.152, and a 0.6 bone is clamped to 0.198.
            float r = Mathf.Clamp(len * 0.38f, bodyHeight * 0.02f, clampLen);
            Vector3 axis = (wB - wA) / len;
            // Crossing with up fails when the axis is nearly vertical, so right is used then.
            Vector3 refV = Vector3.Cross(axis, Mathf.Abs(axis.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
            Vector3 perp = Vector3.Cross(axis, refV);
            const int seg = 8; // low-poly on purpose

            // Two rings, at the bone's head and tail, joined into a barrel.
            int baseV = verts.Count;
            for (int k = 0; k < 2; k++) {
                Vector3 origin = k == 0 ? wA : wB;
                for (int s = 0; s < seg; s++) {
                    float theta = s * Mathf.PI * 2f / seg;
                    Vector3 rad = refV * Mathf.Cos(theta) + perp * Mathf.Sin(theta);
                    verts.Add(tf.InverseTransformPoint(origin + rad * r));
                    norms.Add(tf.InverseTransformDirection(rad));
                    weights.Add(new BoneWeight { boneIndex0 = b, weight0 = 1f });
                }
            }
            for (int s = 0; s < seg; s++) {
                // The last segment wraps back to the first vertex, closing the ring. The ends stay
                // open, with no caps.
                int sn = (s + 1) % seg;
                tris.Add(baseV + s); tris.Add(baseV + seg + s); tris.Add(baseV + sn);
                tris.Add(baseV + sn); tris.Add(baseV + seg + s); tris.Add(baseV + seg + sn);
            }
        }
        if (verts.Count == 0) { UnityEngine.Object.Destroy(go); return null; }

        var mesh = new Mesh { name = "RS_meshfx_body" };
        // A 16-bit index tops out at 65535. Each shell adds 16 vertices.
        if (verts.Count > 65000) mesh.indexFormat = IndexFormat.UInt32;
        mesh.SetVertices(verts);
        mesh.SetNormals(norms);
        mesh.SetTriangles(tris, 0);
        mesh.boneWeights = weights.ToArray();
        var bind = new Matrix4x4[bones.Length];
        for (int i = 0; i < bones.Length; i++) {
            // Vertices were stored in this object's local space at the current pose, so this bind
            // pose leaves each shell exactly where it was built. Null bones get identity, and no
            // vertex is weighted to them.
            bind[i] = bones[i] != null ? bones[i].worldToLocalMatrix * tf.localToWorldMatrix : Matrix4x4.identity;
        }
        mesh.bindposes = bind;
        mesh.RecalculateBounds();

        var smr = go.AddComponent<SkinnedMeshRenderer>();
        smr.sharedMesh = mesh;
        smr.bones = bones;
        smr.rootBone = src.rootBone;
        smr.sharedMaterials = new Material[0];
        // The bounds are computed once at the build pose, so this keeps the animated shells from
        // being culled once they move outside them.
        smr.updateWhenOffscreen = true;
        smr.shadowCastingMode = ShadowCastingMode.Off;
        smr.receiveShadows = false;
        return smr;
    }

    // ---- rigid: box around the mesh, parented to the renderer -----------

    // One rigid box on the source's own renderer: the proxy is a child of
    // that renderer's transform, so it moves with every stride and lean.
    public static MeshRenderer Rigid(MeshRenderer src) {
        var srcMF = src.GetComponent<MeshFilter>();
        var smesh = srcMF != null ? srcMF.sharedMesh : null;
        if (smesh == null) return null;
        var go = new GameObject("RS_meshfx_box");
        go.transform.SetParent(src.transform, false);
        // The bounds are in mesh space, which matches this child because SetParent(false) leaves
        // its local transform at identity.
        var b = smesh.bounds;
        var mesh = new Mesh { name = "RS_meshfx_box" };
        var verts = new List<Vector3>(); var tris = new List<int>(); var norms = new List<Vector3>();
        var c = b.center; var e = b.extents;
        for (int ax = 0; ax < 3; ax++) {
            for (int side = 0; side < 2; side++) {
                // The other two axes span the face's plane.
                int other = (ax + 1) % 3, third = (ax + 2) % 3;
                float sgn = side == 0 ? 1f : -1f;
                Vector3 n = Vector3.zero; n[ax] = sgn;
                int v0 = verts.Count;
                for (int i = 0; i < 4; i++) {
                    Vector3 v = c;
                    v[ax] += e[ax] * sgn;
                    v[other] += e[other] * ((i & 1) == 0 ? -1 : 1);
                    v[third] += e[third] * ((i & 2) == 0 ? -1 : 1);
                    verts.Add(v); norms.Add(n);
                }
                // The negative face uses the reverse vertex order of the positive one, matching
                // its opposite normal.
                tris.AddRange(sgn > 0 ? new[] { v0, v0 + 1, v0 + 2, v0 + 2, v0 + 1, v0 + 3 } : new[] { v0, v0 + 2, v0 + 1, v0 + 1, v0 + 2, v0 + 3 });
            }
        }
        mesh.SetVertices(verts); mesh.SetNormals(norms); mesh.SetTriangles(tris, 0); mesh.RecalculateBounds();
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        var mr = go.AddComponent<MeshRenderer>();
        mr.sharedMaterials = new Material[0];
        mr.shadowCastingMode = ShadowCastingMode.Off; mr.receiveShadows = false;
        return mr;
    }
}
}
