/*
 * Converts between sim and Unity space by mirroring the x axis; yaw flips sign, with sim yaw in
 * radians and Unity yaw in degrees.
 */
using UnityEngine;
using CaldeNia.Sim;

namespace CaldeNia
{
    public static class Space
    {
        public static Vector3 ToUnity(Vec3 v)
        {
            return new Vector3(-v.X, v.Y, v.Z);
        }

        public static Vec3 ToSim(Vector3 u)
        {
            return new Vec3(-u.x, u.y, u.z);
        }

        public static Vector3 DirToUnity(Vec3 v)
        {
            return new Vector3(-v.X, v.Y, v.Z);
        }

        public static float YawToUnityDeg(float simYaw)
        {
            return -simYaw * Mathf.Rad2Deg;
        }

        public static float YawToSim(float unityDeg)
        {
            return -unityDeg * Mathf.Deg2Rad;
        }
    }
}
