// Stand-in for Unity's rendering namespace (UnityEngine.Rendering). Plain: holds the values set on it; nothing
// is rendered.
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1 }
    public enum ShaderPropertyType { Color = 0, Vector = 1, Float = 2, Texture = 4 }
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
    public enum CullMode { Front = 1, Back = 2 }

    /// <summary>Names a render target.</summary>
    public struct RenderTargetIdentifier
    {
        internal Texture m_Texture;
        public RenderTargetIdentifier(Texture tex) { m_Texture = tex; }
        public static implicit operator RenderTargetIdentifier(Texture tex) => new RenderTargetIdentifier(tex);
    }

    /// <summary>A list of drawing commands; the stand-in keeps how many were recorded and draws none.</summary>
    public class CommandBuffer
    {
        public string name { get; set; }
        public int sizeInBytes { get; private set; }
        public void SetRenderTarget(RenderTargetIdentifier[] colors, RenderTargetIdentifier depth) { sizeInBytes++; }
        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor) { sizeInBytes++; }
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex, int shaderPass, MaterialPropertyBlock properties) { sizeInBytes++; }
        public void Release() { sizeInBytes = 0; }
    }

    /// <summary>Spherical-harmonics lighting coefficients (3 colour channels x 9), indexed [channel, coefficient]; all zero unless set.</summary>
    public struct SphericalHarmonicsL2
    {
        private float[] m_C;
        public float this[int rgb, int coefficient]
        {
            get => m_C == null ? 0f : m_C[rgb * 9 + coefficient];
            set { m_C ??= new float[27]; m_C[rgb * 9 + coefficient] = value; }
        }
    }
}
