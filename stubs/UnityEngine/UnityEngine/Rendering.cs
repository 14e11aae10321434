// Stand-in for the Unity engine (namespace UnityEngine): renderers, meshes, materials, shaders, textures, sprites,
// lights and cameras. Nothing is drawn: these are plain holders of the values set on them. A mesh keeps its
// vertex data and a texture its pixels, so what the mod builds can be read back.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        private Material[] m_Materials = new Material[0];
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get => m_Materials.Length > 0 ? m_Materials[0] : null; set => m_Materials = new[] { value }; }
        public Material[] sharedMaterials { get => (Material[])m_Materials.Clone(); set => m_Materials = value == null ? new Material[0] : (Material[])value.Clone(); }
        /// <summary>The renderer's own materials: the first read gives it copies of the shared ones.</summary>
        public Material material { get => materials.FirstOrDefault(); set => sharedMaterial = value; }
        public Material[] materials
        {
            get
            {
                if (!m_Own)
                {
                    m_Materials = m_Materials.Select(m => m == null ? null : new Material(m)).ToArray();
                    m_Own = true;
                }
                return (Material[])m_Materials.Clone();
            }
            set { m_Materials = value == null ? new Material[0] : (Material[])value.Clone(); m_Own = true; }
        }
        private bool m_Own;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public int sortingOrder { get; set; }
        /// <summary>A box around the object's position (no geometry is known to the stand-in beyond a mesh's bounds).</summary>
        public Bounds bounds
        {
            get
            {
                Mesh mesh = this is SkinnedMeshRenderer s ? s.sharedMesh : GetComponent<MeshFilter>()?.sharedMesh;
                if (mesh == null) return new Bounds(transform.position, Vector3.zero);
                Bounds local = mesh.bounds;
                var b = new Bounds(transform.TransformPoint(local.center), Vector3.zero);
                Vector3 e = local.extents;
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(transform.TransformPoint(local.center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
                return b;
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public Bounds localBounds { get; set; }
        public bool updateWhenOffscreen { get; set; }
        /// <summary>Copies the mesh into the given one as it stands (there is no skinning here, so in its bind pose).</summary>
        public void BakeMesh(Mesh mesh) => BakeMesh(mesh, false);
        /// <summary>
        /// useScale is ignored here and the copy is never scaled, while in Unity true applies the
        /// renderer's Transform scale.
        /// </summary>
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            if (sharedMesh == null) return;
            mesh.vertices = sharedMesh.vertices;
            mesh.normals = sharedMesh.normals;
            mesh.uv = sharedMesh.uv;
            mesh.subMeshCount = sharedMesh.subMeshCount;
            for (int i = 0; i < sharedMesh.subMeshCount; i++) mesh.SetTriangles(sharedMesh.GetTriangles(i), i);
            mesh.RecalculateBounds();
        }
    }

    public enum LineAlignment { View = 0, TransformZ = 1 }
    public enum LineTextureMode { Stretch = 0 }

    /// <summary>A line through points; it keeps the points it is given.</summary>
    public class LineRenderer : Renderer
    {
        private Vector3[] m_Positions = new Vector3[0];
        public int positionCount { get => m_Positions.Length; set => Array.Resize(ref m_Positions, Math.Max(0, value)); }
        public void SetPosition(int index, Vector3 position) => m_Positions[index] = position;
        public bool useWorldSpace { get; set; } = true;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public LineAlignment alignment { get; set; }
        public LineTextureMode textureMode { get; set; }
        public AnimationCurve widthCurve { get; set; } = AnimationCurve.Constant(0f, 1f, 1f);
        public Gradient colorGradient { get; set; } = new Gradient();
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
    }

    public class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public float minVertexDistance { get; set; } = 0.1f;
        public AnimationCurve widthCurve { get; set; } = AnimationCurve.Constant(0f, 1f, 1f);
        public Gradient colorGradient { get; set; } = new Gradient();
        public int numCapVertices { get; set; }
        public LineTextureMode textureMode { get; set; }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public enum MeshTopology { Triangles = 0 }

    /// <summary>One bone's weight on a vertex.</summary>
    public struct BoneWeight1
    {
        public float weight;
        public int boneIndex;
    }

    public struct BoneWeight
    {
        public float weight0, weight1, weight2, weight3;
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
    }

    /// <summary>Mesh data: vertices, normals, UVs, triangles per sub-mesh, bones. RecalculateBounds measures the vertices.</summary>
    public sealed class Mesh : Object
    {
        private Vector3[] m_Vertices = new Vector3[0];
        private List<int[]> m_SubMeshes = new List<int[]> { new int[0] };
        public Mesh() { }
        public Vector3[] vertices { get => (Vector3[])m_Vertices.Clone(); set => m_Vertices = (Vector3[])value.Clone(); }
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public int vertexCount => m_Vertices.Length;
        public int subMeshCount { get => m_SubMeshes.Count; set { while (m_SubMeshes.Count < value) m_SubMeshes.Add(new int[0]); if (value < m_SubMeshes.Count) m_SubMeshes.RemoveRange(value, m_SubMeshes.Count - value); } }
        /// <summary>
        /// Neither this setter nor SetTriangles touches bounds here, while Unity recalculates
        /// bounds when triangles are assigned; call RecalculateBounds before reading them.
        /// </summary>
        public int[] triangles { get => m_SubMeshes.SelectMany(s => s).ToArray(); set { m_SubMeshes = new List<int[]> { (int[])value.Clone() }; } }
        public Bounds bounds { get; set; }
        /// <summary>
        /// This is always true here, while in Unity a mesh imported without read/write access
        /// reports false.
        /// </summary>
        public bool isReadable => true;
        public IndexFormat indexFormat { get; set; }
        public Matrix4x4[] bindposes { get; set; } = new Matrix4x4[0];
        public BoneWeight[] boneWeights { get; set; } = new BoneWeight[0];
        /// <summary>Every non-zero bone weight, vertex by vertex.</summary>
        public BoneWeight1[] GetAllBoneWeights()
        {
            var list = new List<BoneWeight1>();
            foreach (BoneWeight w in boneWeights)
            {
                if (w.weight0 > 0f) list.Add(new BoneWeight1 { weight = w.weight0, boneIndex = w.boneIndex0 });
                if (w.weight1 > 0f) list.Add(new BoneWeight1 { weight = w.weight1, boneIndex = w.boneIndex1 });
                if (w.weight2 > 0f) list.Add(new BoneWeight1 { weight = w.weight2, boneIndex = w.boneIndex2 });
                if (w.weight3 > 0f) list.Add(new BoneWeight1 { weight = w.weight3, boneIndex = w.boneIndex3 });
            }
            return list.ToArray();
        }
        public void SetVertices(List<Vector3> inVertices) => m_Vertices = inVertices.ToArray();
        public void SetNormals(List<Vector3> inNormals) => normals = inNormals.ToArray();
        /// <summary>
        /// Only channel 0 is kept here; other channels are dropped. Unity stores UVs on every
        /// channel.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) uv = uvs.ToArray(); }
        public void SetTriangles(List<int> tris, int submesh) => SetTriangles(tris.ToArray(), submesh);
        public void SetTriangles(int[] tris, int submesh) { subMeshCount = Math.Max(subMeshCount, submesh + 1); m_SubMeshes[submesh] = (int[])tris.Clone(); }
        public int[] GetTriangles(int submesh) => (int[])m_SubMeshes[submesh].Clone();
        public uint GetIndexCount(int submesh) => (uint)m_SubMeshes[submesh].Length;
        public MeshTopology GetTopology(int submesh) => MeshTopology.Triangles;
        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(m_Vertices[0], Vector3.zero);
            foreach (Vector3 v in m_Vertices) b.Encapsulate(v);
            bounds = b;
        }
        /// <summary>Face normals averaged per vertex.</summary>
        public void RecalculateNormals()
        {
            var n = new Vector3[m_Vertices.Length];
            foreach (int[] tris in m_SubMeshes)
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    Vector3 f = Vector3.Cross(m_Vertices[tris[i + 1]] - m_Vertices[tris[i]], m_Vertices[tris[i + 2]] - m_Vertices[tris[i]]);
                    n[tris[i]] += f; n[tris[i + 1]] += f; n[tris[i + 2]] += f;
                }
            normals = n.Select(v => v.normalized).ToArray();
        }
    }

    /// <summary>A shader, known by name; its properties are the ones materials were given.</summary>
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> s_Shaders = new Dictionary<string, Shader>();
        private static readonly Dictionary<string, int> s_Ids = new Dictionary<string, int>();
        private static readonly Dictionary<string, Vector4> s_GlobalVectors = new Dictionary<string, Vector4>();
        internal readonly List<(string name, ShaderPropertyType type)> m_Properties = new List<(string, ShaderPropertyType)>();

        /// <summary>A shader by name; every name is found (the stand-in keeps one plain shader per name).</summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            lock (s_Shaders)
            {
                if (!s_Shaders.TryGetValue(name, out Shader s)) s_Shaders[name] = s = new Shader { name = name };
                return s;
            }
        }

        public static int PropertyToID(string name)
        {
            lock (s_Ids)
            {
                if (!s_Ids.TryGetValue(name, out int id)) s_Ids[name] = id = s_Ids.Count + 1;
                return id;
            }
        }
        internal static string NameOf(int id) { lock (s_Ids) return s_Ids.FirstOrDefault(kv => kv.Value == id).Key; }

        public static void SetGlobalVector(string name, Vector4 value) => s_GlobalVectors[name] = value;
        public static void SetGlobalVector(int nameID, Vector4 value) => s_GlobalVectors[NameOf(nameID) ?? nameID.ToString()] = value;

        internal void Declare(string prop, ShaderPropertyType type)
        {
            if (!m_Properties.Any(p => p.name == prop)) m_Properties.Add((prop, type));
        }
        public int GetPropertyCount() => m_Properties.Count;
        public string GetPropertyName(int i) => m_Properties[i].name;
        public ShaderPropertyType GetPropertyType(int i) => m_Properties[i].type;
        /// <summary>The stand-in takes every shader.</summary>
        public bool isSupported => true;
    }

    /// <summary>A material: a shader and the named values set on it.</summary>
    public class Material : Object
    {
        private Dictionary<string, object> m_Values = new Dictionary<string, object>();
        private HashSet<string> m_Keywords = new HashSet<string>();
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            m_Values = new Dictionary<string, object>(source.m_Values);
            m_Keywords = new HashSet<string>(source.m_Keywords);
        }
        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public string[] shaderKeywords { get => m_Keywords.ToArray(); set => m_Keywords = new HashSet<string>(value ?? new string[0]); }
        public void EnableKeyword(string keyword) => m_Keywords.Add(keyword);
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        private void Set(string prop, object v, ShaderPropertyType type) { m_Values[prop] = v; shader?.Declare(prop, type); }
        private T Get<T>(string prop, T fallback) => m_Values.TryGetValue(prop, out object v) && v is T t ? t : fallback;
        private static string N(int id) => Shader.NameOf(id) ?? id.ToString();
        public bool HasProperty(string prop) => m_Values.ContainsKey(prop) || (shader?.m_Properties.Any(p => p.name == prop) ?? false);
        public bool HasProperty(int id) => HasProperty(N(id));
        public void SetColor(string prop, Color c) => Set(prop, c, ShaderPropertyType.Color);
        public void SetColor(int id, Color c) => SetColor(N(id), c);
        public Color GetColor(string prop) => Get(prop, Color.white);
        public Color GetColor(int id) => GetColor(N(id));
        public void SetFloat(string prop, float f) => Set(prop, f, ShaderPropertyType.Float);
        public float GetFloat(string prop) => Get(prop, 0f);
        public void SetVector(string prop, Vector4 v) => Set(prop, v, ShaderPropertyType.Vector);
        public Vector4 GetVector(string prop) => Get(prop, Vector4.zero);
        public void SetTexture(string prop, Texture t) => Set(prop, t, ShaderPropertyType.Texture);
        public Texture GetTexture(string prop) => Get<Texture>(prop, null);
    }

    /// <summary>Per-renderer material values.</summary>
    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<string, object> m_Values = new Dictionary<string, object>();
        public void SetColor(string name, Color value) => m_Values[name] = value;
        public void SetFloat(string name, float value) => m_Values[name] = value;
        public void SetVector(string name, Vector4 value) => m_Values[name] = value;
        public void SetTexture(string name, Texture value) => m_Values[name] = value;
    }

    public enum TextureFormat { RGBA32 = 4, RGBAFloat = 20 }
    public enum RenderTextureFormat { ARGB32 = 0, ARGBFloat = 11 }
    public enum RenderTextureReadWrite { sRGB = 2 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Clamp = 1 }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    /// <summary>A texture that keeps its pixels (nothing reads them back from a GPU).</summary>
    public sealed class Texture2D : Texture
    {
        private Color[] m_Pixels;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            base.width = width; base.height = height; format = textureFormat;
            m_Pixels = new Color[Math.Max(0, width * height)];
        }
        public TextureFormat format { get; }
        public override int width { get => base.width; set { } }
        public override int height { get => base.height; set { } }
        private static Texture2D s_White;
        public static Texture2D whiteTexture
        {
            get
            {
                if (s_White != null) return s_White;
                s_White = new Texture2D(4, 4) { name = "UnityWhite" };
                s_White.SetPixels(Enumerable.Repeat(Color.white, 16).ToArray());
                return s_White;
            }
        }
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < width && y < height) m_Pixels[y * width + x] = c; }
        public Color[] GetPixels() => (Color[])m_Pixels.Clone();
        public void SetPixels(Color[] colors) => Array.Copy(colors, m_Pixels, Math.Min(colors.Length, m_Pixels.Length));
        public void SetPixels32(Color32[] colors) { for (int i = 0; i < Math.Min(colors.Length, m_Pixels.Length); i++) m_Pixels[i] = colors[i]; }
        /// <summary>Reading back from the screen or a render target gives nothing here: the pixels stay as they are.</summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps) { }
        public void ReadPixels(Rect source, int destX, int destY) { }
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { }
        /// <summary>Resizing (LoadImage does this) replaces the pixels.</summary>
        public bool Reinitialize(int w, int h) { base.width = w; base.height = h; m_Pixels = new Color[w * h]; return true; }
    }

    /// <summary>A render target: it has a size, and nothing is rendered into it.</summary>
    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width; this.height = height; this.format = format;
        }
        public RenderTextureFormat format { get; }
        public static RenderTexture active { get; set; }
        public bool Create() => true;
        public void Release() { }
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
            => new RenderTexture(width, height, depthBuffer, format);
        public static void ReleaseTemporary(RenderTexture temp) { }
    }

    public enum SpriteMeshType { FullRect = 0, Tight = 1 }

    /// <summary>A rectangle of a texture.</summary>
    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;
        public Vector4 border { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f, uint extrude = 0, SpriteMeshType meshType = SpriteMeshType.Tight, Vector4 border = default)
            => new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit, border = border, name = texture != null ? texture.name : "" };
    }

    public enum LightType { Point = 2 }
    public enum LightShadows { None = 0 }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
    }

    /// <summary>Baked light probes: there are none, so every probe is black.</summary>
    public sealed class LightProbes : Object
    {
        public static void GetInterpolatedProbe(Vector3 position, Renderer renderer, out SphericalHarmonicsL2 probe) { probe = default; }
    }

    public struct LOD
    {
        public Renderer[] renderers;
    }

    public class LODGroup : Component
    {
        private LOD[] m_LODs = new LOD[0];
        public LOD[] GetLODs() => (LOD[])m_LODs.Clone();
    }

    /// <summary>A camera; Camera.main is the enabled camera on an active object tagged "MainCamera".</summary>
    public class Camera : Behaviour
    {
        public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled && c.CompareTag("MainCamera"));
        public float fieldOfView { get; set; } = 60f;

        /// <summary>A point in viewport space (0..1 across the screen, z the distance along the view).</summary>
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 p = transform.InverseTransformPoint(position);
            if (Math.Abs(p.z) < 1e-6f) p.z = 1e-6f;
            float t = (float)Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float aspect = (float)Screen.width / Screen.height;
            return new Vector3(0.5f + p.x / (p.z * t * aspect) * 0.5f, 0.5f + p.y / (p.z * t) * 0.5f, p.z);
        }
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = WorldToViewportPoint(position);
            return new Vector3(v.x * Screen.width, v.y * Screen.height, v.z);
        }
    }

    public static class RenderSettings
    {
        public static Color ambientLight { get; set; } = new Color(0.2f, 0.2f, 0.2f, 1f);
    }

    /// <summary>Draws and copies nothing (there is no GPU).</summary>
    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) { }
        public static void ExecuteCommandBuffer(CommandBuffer buffer) { }
    }

    public sealed class Font : Object
    {
        public Material material { get; set; }
    }
}
