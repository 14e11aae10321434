// Stand-in for the Unity.Mathematics package. Plain: only the vector type the cloth stand-in's arrays hold.

namespace Unity.Mathematics
{
    public struct float3
    {
        public float x, y, z;
        public static implicit operator UnityEngine.Vector3(float3 v) => new UnityEngine.Vector3(v.x, v.y, v.z);
    }
}
