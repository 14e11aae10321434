using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace IxleVik
{
    /// <summary>
    /// Reads a mesh's surface back even when the mesh isn't readable: exactly, triangle by
    /// triangle, through a geometry-shader bake, or else from a bake into a small UV-space
    /// texture where the point at pixel k has the surface position and normal at UV (k+0.5)/192.
    /// </summary>
    internal static class MeshFxBake
    {
        /// <summary>
        /// Texels per side of the texture-space bake, so a pass covers 192 × 192 = 36864 texels,
        /// each at UV (k+0.5)/192.
        /// </summary>
        private const int Res = 192;
        private const int TriW = 256, TriMaxH = 256;

        // The texture-space bake, one material per cull mode.
        private static Material back, front;
        // The exact reader: seven 256-wide targets, one slot per triangle.
        private static Material tri;
        private static bool tried;

        /// <summary>Loads the bake materials once. False when the bundle has no usable
        /// shader; callers then keep the weapon's bounding box.</summary>
        private static bool Ready()
        {
            // Loading is tried once. After that the first answer stands, even if the bundle turns
            // up later.
            if (tried) return back != null || tri != null;
            tried = true;
            var bundle = MeshFx.LoadedBundle;
            var triSh = bundle != null ? bundle.LoadAsset<Shader>("RS_TriBake") : null;
            // The exact reader needs geometry shaders and seven render targets bound at once.
            // Without either, only the texture-space reader can be built.
            if (triSh != null && triSh.isSupported && SystemInfo.supportsGeometryShaders && SystemInfo.supportedRenderTargetCount >= 7)
            {
                tri = new Material(triSh) { hideFlags = HideFlags.HideAndDontSave };
            }
            var sh = bundle != null ? bundle.LoadAsset<Shader>("RS_UvBake") : null;
            if (sh != null && sh.isSupported)
            {
                back = new Material(sh) { hideFlags = HideFlags.HideAndDontSave };
                back.SetFloat("_Cull", (float)CullMode.Back);
                front = new Material(sh) { hideFlags = HideFlags.HideAndDontSave };
                front.SetFloat("_Cull", (float)CullMode.Front);
            }
            if (tri == null) Plugin.Log.LogInfo("Weapon effects: no exact mesh reader here (geometry shaders); using the texture-space reader.");
            if (tri == null && back == null) Plugin.Log.LogInfo("Weapon effects: no mesh reader in the meshfx bundle; particles come from each weapon's box.");
            return back != null || tri != null;
        }

        /// <summary>
        /// Both caches are keyed by the source mesh and hold null results too. Entries are never
        /// removed here.
        /// </summary>
        private static readonly Dictionary<Mesh, Soup> soups = new Dictionary<Mesh, Soup>();
        private static readonly Dictionary<Mesh, Mesh> whole = new Dictionary<Mesh, Mesh>();

        /// <summary>A triangle soup: three consecutive entries of position, normal and UV
        /// per triangle.</summary>
        internal sealed class Soup
        {
            public Vector3[] P, N;
            public Vector2[] U;
            // True when it came from the mesh itself, triangle by triangle, rather
            // than from the texture-space bake.
            public bool Exact;
            public int Count { get { return P.Length / 3; } }
        }

        /// <summary>The mesh itself when it can be read, otherwise a bake of it. Null when
        /// no reader works or reading fails: the caller keeps its bounding box.</summary>
        public static Soup Read(Mesh mesh)
        {
            if (mesh == null) return null;
            Soup cached;
            if (soups.TryGetValue(mesh, out cached)) return cached;
            Soup soup = null;
            try
            {
                if (mesh.isReadable) soup = FromReadable(mesh);
                else if (Ready())
                {
                    if (tri != null) soup = Exact(mesh);
                    if (soup == null && back != null)
                    {
                        Mesh torn = Texels(mesh);
                        // FromReadable marks every soup exact, so the flag is reset here. The
                        // arrays are copied out before the temporary mesh is destroyed.
                        if (torn != null) { soup = FromReadable(torn); soup.Exact = false; Object.Destroy(torn); }
                    }
                }
            }
            catch (System.Exception e) { RhSafe.Swallowed(e); soup = null; }
            // A failed read is cached as null, so that mesh is never tried again.
            soups[mesh] = soup;
            return soup;
        }

        /// <summary>The same surface as a readable mesh: the mesh itself when it allows
        /// that, otherwise a copy with the read triangles, so particles can land on the
        /// mesh rather than on its box.</summary>
        public static Mesh Whole(Mesh mesh)
        {
            if (mesh == null) return null;
            // A readable mesh is returned as is and not cached.
            if (mesh.isReadable) return mesh; // the mesh itself
            Mesh cached;
            if (whole.TryGetValue(mesh, out cached)) return cached;
            Soup soup = Read(mesh);
            Mesh copy = null;
            if (soup != null && soup.Count > 0)
            {
                copy = new Mesh { name = "RS_meshfx_whole",
                    // 16-bit indices can't address large soups.
                    indexFormat = soup.P.Length <= 65000 ? IndexFormat.UInt16 : IndexFormat.UInt32 };
                // Each soup entry becomes its own vertex, so no vertices are shared between
                // triangles.
                var idx = new int[soup.P.Length];
                for (int i = 0; i < idx.Length; i++) idx[i] = i;
                copy.vertices = soup.P; copy.normals = soup.N; copy.uv = soup.U;
                copy.SetTriangles(idx, 0);
                copy.RecalculateBounds();
            }
            whole[mesh] = copy;
            return copy;
        }

        private static Soup FromReadable(Mesh m)
        {
            var v = m.vertices; var n = m.normals; var u = m.uv;
            var P = new List<Vector3>(); var N = new List<Vector3>(); var U = new List<Vector2>();
            for (int sm = 0; sm < m.subMeshCount; sm++) if (m.GetTopology(sm) == MeshTopology.Triangles)
            {
                var idx = m.GetTriangles(sm);
                // A trailing index count that isn't a multiple of three is ignored.
                for (int t = 0; t + 2 < idx.Length; t += 3)
                    for (int k = 0; k < 3; k++)
                    {
                        int i = idx[t + k];
                        P.Add(v[i]);
                        // Normals and UVs are used only when there is exactly one per vertex.
                        // Otherwise every entry gets up or zero.
                        N.Add(n != null && n.Length == v.Length ? n[i] : Vector3.up);
                        U.Add(u != null && u.Length == v.Length ? u[i] : Vector2.zero);
                    }
            }
            return new Soup { P = P.ToArray(), N = N.ToArray(), U = U.ToArray(), Exact = true };
        }

        /// <summary>The mesh itself, read triangle by triangle and exactly, through the
        /// geometry-shader bake: each submesh is drawn into seven 256-wide targets, each
        /// triangle written to its own slot. Null when anything is off -- the caller keeps
        /// the texture-space bake -- because a wrong surface must never reach the weapon.</summary>
        private static Soup Exact(Mesh mesh)
        {
            int total = 0;
            for (int sm = 0; sm < mesh.subMeshCount; sm++)
            {
                // One non-triangle submesh rejects the whole exact read.
                if (mesh.GetTopology(sm) != MeshTopology.Triangles) return null;
                int tris = (int)(mesh.GetIndexCount(sm) / 3);
                // 65536 is 256 × 256, the most slots a target can hold at 256 rows.
                if (tris > 65536) return null;
                total += tris;
            }
            if (total == 0) return null;
            var P = new Vector3[total * 3];
            var N = new Vector3[total * 3];
            var U = new Vector2[total * 3];
            var done = new bool[total];
            var prevRT = RenderTexture.active;
            try
            {
                int next = 0;
                for (int sm = 0; sm < mesh.subMeshCount; sm++)
                {
                    int tris = (int)(mesh.GetIndexCount(sm) / 3);
                    if (tris == 0) continue;
                    // Target height by triangle count: one row per 256 triangles.
                    int batches = (tris + TriW - 1) / TriW;
                    var targets = new RenderTexture[7];
                    var ids = new RenderTargetIdentifier[7];
                    // Float targets with point filtering return the written values without any
                    // blending.
                    for (int i = 0; i < 7; i++) { targets[i] = new RenderTexture(TriW, batches, 0, RenderTextureFormat.ARGBFloat) { filterMode = FilterMode.Point }; targets[i].Create(); ids[i] = targets[i]; }
                    var tex = new Texture2D(TriW, batches, TextureFormat.RGBAFloat, false);
                    try
                    {
                        var mpb = new MaterialPropertyBlock();
                        mpb.SetFloat("_W", TriW); mpb.SetFloat("_H", batches);
                        var cb = new CommandBuffer { name = "RS_TriBake" };
                        cb.SetRenderTarget(ids, targets[0]);
                        // The clear gives alpha zero, which marks a slot no triangle wrote.
                        cb.ClearRenderTarget(false, true, Color.clear);
                        cb.DrawMesh(mesh, Matrix4x4.identity, tri, sm, 0, mpb);
                        Graphics.ExecuteCommandBuffer(cb); cb.Release();
                        var rows = new Color[7][];
                        for (int rt = 0; rt < 7; rt++)
                        {
                            RenderTexture.active = targets[rt];
                            tex.ReadPixels(new Rect(0, 0, TriW, batches), 0, 0, false);
                            rows[rt] = tex.GetPixels();
                        }
                        for (int p = 0; p < rows[0].Length; p++)
                        {
                            if (rows[0][p].a < 0.5f) continue; // empty slot
                            // Target 6's green channel carries the triangle's index within this
                            // submesh. Out-of-range and repeated indices are skipped, so each
                            // triangle is written once.
                            int at = Mathf.RoundToInt(rows[6][p].g);
                            if (at < 0 || at >= tris || done[next + at]) continue;
                            done[next + at] = true;
                            int q = (next + at) * 3;
                            // Layout: targets 0–2 hold the three positions and targets 3–5 the
                            // three normals. The UVs are packed into the alphas of targets 1–6 and
                            // the red channel of target 6.
                            P[q] = V3(rows[0][p]);     P[q + 1] = V3(rows[1][p]);     P[q + 2] = V3(rows[2][p]);
                            N[q] = V3(rows[3][p]);     N[q + 1] = V3(rows[4][p]);     N[q + 2] = V3(rows[5][p]);
                            U[q] = new Vector2(rows[1][p].a, rows[2][p].a);
                            U[q + 1] = new Vector2(rows[3][p].a, rows[4][p].a);
                            U[q + 2] = new Vector2(rows[5][p].a, rows[6][p].r);
                        }
                    }
                    finally
                    {
                        // The previous target is restored before these targets are destroyed.
                        RenderTexture.active = prevRT;
                        foreach (var t in targets) { t.Release(); Object.Destroy(t); }
                        Object.Destroy(tex);
                    }
                    next += tris;
                }
            }
            finally { RenderTexture.active = prevRT; }
            // Read-verified, and checked against the mesh's own extents: an incomplete
            // or misread pass must fall back to the texture-space bake.
            foreach (var d in done) if (!d)
            { Plugin.Log.LogInfo("Weapon effects: exact read of " + mesh.name + " incomplete; using the texture-space reader."); return null; }
            // P[0] is filled here because total is above zero and every slot has been checked as
            // done.
            var got = new Bounds(P[0], Vector3.zero);
            foreach (var p in P) got.Encapsulate(p);
            var box = mesh.bounds;
            // The tolerance is 2% of the bounds diagonal, but never under 1e-4. For a box of size
            // (0.1, 1.2, 0.05), that is about 0.024.
            float tol = Mathf.Max(1e-4f, box.size.magnitude * 0.02f);
            if ((got.center - box.center).magnitude > tol || (got.size - box.size).magnitude > tol)
            { Plugin.Log.LogInfo("Weapon effects: exact read of " + mesh.name + " doesn't match its bounds; using the texture-space reader."); return null; }
            return new Soup { P = P, N = N, U = U, Exact = true };
        }

        private static Vector3 V3(Color c) { return new Vector3(c.r, c.g, c.b); }

        /// <summary>Bakes the mesh into UV space -- position in one target, normal in the
        /// other -- and rebuilds a surface from the texel grid. Two passes per submesh,
        /// one with back faces culled and one with front faces culled.</summary>
        private static Mesh Texels(Mesh mesh)
        {
            var a = new RenderTexture(Res, Res, 0, RenderTextureFormat.ARGBFloat) { filterMode = FilterMode.Point };
            var b = new RenderTexture(Res, Res, 0, RenderTextureFormat.ARGBFloat) { filterMode = FilterMode.Point };
            var tex = new Texture2D(Res, Res, TextureFormat.RGBAFloat, false);
            var V = new List<Vector3>(); var Nr = new List<Vector3>(); var Ur = new List<Vector2>(); var Tris = new List<int>();

            var prev = RenderTexture.active;
            var mpb = new MaterialPropertyBlock();
            mpb.SetTexture("_GlowTex", Texture2D.whiteTexture); mpb.SetColor("_GlowColor", Color.black);
            mpb.SetTexture("_MetalTex", Texture2D.whiteTexture); mpb.SetFloat("_MetalScale", 0); mpb.SetVector("_TexST", new Vector4(1, 1, 0, 0));
            try
            {
                for (int sm = 0; sm < mesh.subMeshCount; sm++)
                {
                    // Each cull mode's pass is rebuilt separately, and both are appended to the
                    // same lists.
                    foreach (Material mat in new[] { back, front })
                    {
                        var cb = new CommandBuffer { name = "RS_UvBake" };
                        cb.SetRenderTarget(new RenderTargetIdentifier[] { a, b }, a);
                        // Alpha -1 marks texels the mesh didn't cover. On() tests for it.
                        cb.ClearRenderTarget(false, true, new Color(0, 0, 0, -1));
                        cb.DrawMesh(mesh, Matrix4x4.identity, mat, sm, 0, mpb);
                        Graphics.ExecuteCommandBuffer(cb);
                        cb.Release();

                        RenderTexture.active = a;
                        tex.ReadPixels(new Rect(0, 0, Res, Res), 0, 0, false);
                        var c0 = tex.GetPixels();
                        RenderTexture.active = b;
                        tex.ReadPixels(new Rect(0, 0, Res, Res), 0, 0, false);
                        var c1 = tex.GetPixels();

                        Surface(c0, c1, V, Nr, Ur, Tris);
                    }
                }
            }
            finally { RenderTexture.active = prev; a.Release(); b.Release(); Object.Destroy(a); Object.Destroy(b); Object.Destroy(tex); }
            if (Tris.Count == 0) return null;

            var m = new Mesh { name = "RS_meshfx_whole" };
            m.indexFormat = V.Count <= 65000 ? IndexFormat.UInt16 : IndexFormat.UInt32;
            m.SetVertices(V); m.SetNormals(Nr); m.SetUVs(0, Ur); m.SetTriangles(Tris, 0);
            m.RecalculateBounds();
            return m;
        }

        /// <summary>Joins neighbouring covered texels into triangles where their points lie
        /// close in space, winding each triangle to agree with its normals; covered texels
        /// no triangle used get a small disc each.</summary>
        private static void Surface(Color[] c0, Color[] c1, List<Vector3> v, List<Vector3> n, List<Vector2> uv, List<int> t)
        {
            // Scale comes from the bake itself: the median distance between horizontally
            // adjacent covered texels is the texel pitch, and an edge longer than three
            // of those is a gap, never a triangle.
            var sides = new List<float>();

            bool On(int i) { return c0[i].a >= 0f; }
            // This is the texel centre. Texel 0 maps to 0.5/192, about 0.0026.
            Vector2 UV(int i) { return new Vector2(((i % Res) + 0.5f) / Res, ((i / Res) + 0.5f) / Res); }
            int[] idx = new int[Res * Res];
            for (int i = 0; i < idx.Length; i++) idx[i] = -1;
            // Vertices are shared only within one Surface call. Each pass creates its own.
            int Vert(int p) { if (idx[p] >= 0) return idx[p]; idx[p] = v.Count; v.Add(P(c0, p)); n.Add(new Vector3(c1[p].r, c1[p].g, c1[p].b)); uv.Add(UV(p)); return idx[p]; }
            float far;

            void Tri(int p, int q, int r)
            {
                var pos0 = P(c0, p); var pos1 = P(c0, q); var pos2 = P(c0, r);
                // Points that touch in UV but lie far apart in space, as at a seam, aren't joined.
                bool separate = (pos0 - pos1).magnitude > far || (pos1 - pos2).magnitude > far || (pos0 - pos2).magnitude > far;
                if (separate) return;
                int ia = Vert(p), ib = Vert(q), ic = Vert(r);
                var sum = n[ia] + n[ib] + n[ic];
                // The winding is flipped when the face normal points against the summed vertex
                // normals.
                if (Vector3.Dot(Vector3.Cross(pos1 - pos0, pos2 - pos0), sum) < 0f) { t.Add(ia); t.Add(ic); t.Add(ib); }
                else { t.Add(ia); t.Add(ib); t.Add(ic); }
            }

            for (int y = 0; y < Res; y++)
                for (int x = 0; x + 1 < Res; x++)
                {
                    int i = y * Res + x;
                    if (On(i) && On(i + 1)) sides.Add((P(c0, i) - P(c0, i + 1)).magnitude);
                }
            // With no adjacent covered pair there is no pitch, so this pass adds nothing, not even
            // discs.
            if (sides.Count == 0) return;
            sides.Sort();
            // The median resists outliers from seams. The floor keeps far above zero when
            // neighbouring texels coincide. For example, a pitch of 0.004 gives far = 0.012.
            float step = Mathf.Max(1e-5f, sides[sides.Count / 2]);
            far = step * 3f;
            var used = new bool[Res * Res];
            for (int y = 0; y + 1 < Res; y++)
                for (int x = 0; x + 1 < Res; x++)
                {
                    // Each 2×2 block splits into triangles (i, j, k) and (j, l, k). Texels are
                    // marked used even when Tri drops a triangle as too long, so they get no disc
                    // either.
                    int i = y * Res + x, j = i + 1, k = i + Res, l = k + 1;
                    bool I = On(i), J = On(j), K = On(k), L = On(l);
                    if (I && J && K) { Tri(i, j, k); used[i] = used[j] = used[k] = true; }
                    if (J && K && L) { Tri(j, l, k); used[j] = used[k] = used[l] = true; }
                }
            // Left over: each covered texel no triangle used gets a small disc across
            // its normal, sized by the texel pitch.
            for (int i = 0; i < used.Length; i++)
            {
                if (used[i] || !On(i)) continue;
                var o = P(c0, i);
                var q = new Vector3(c1[i].r, c1[i].g, c1[i].b);
                // Up is swapped for right when the normal is nearly vertical, to avoid a near-zero
                // cross product.
                var tg = Vector3.Cross(q, Mathf.Abs(q.y) < 0.9f ? Vector3.up : Vector3.right).normalized * step * 0.5f;
                var bt = Vector3.Cross(q, tg).normalized * step * 0.5f;
                int b = v.Count;
                // The "disc" is one triangle about one pitch across, centred near the texel's
                // point.
                v.Add(o + tg); v.Add(o - tg + bt); v.Add(o - tg - bt);
                for (int k = 0; k < 3; k++) { n.Add(q); uv.Add(UV(i)); }
                t.Add(b); t.Add(b + 1); t.Add(b + 2);
            }
        }

        private static Vector3 P(Color[] c0, int i) { return new Vector3(c0[i].r, c0[i].g, c0[i].b); }
    }
}
