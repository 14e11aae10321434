// Stand-in for Unity's rendering namespace. Plain: holds the values set on it.

namespace UnityEngine.Rendering
{
    public class CommandBuffer { }
    public struct SphericalHarmonicsL2 { }
    public enum ShadowCastingMode { }
    public enum ShaderPropertyType { }
}
