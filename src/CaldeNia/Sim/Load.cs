using System;
using IxleVik.ErPort;

namespace CaldeNia.Sim
{
    /// <summary>One step's input: the move stick, the camera's yaw and the buttons.</summary>
    public struct Input
    {
        public Vec2 Mv;
        public float CamYaw;
        public Button Dodge, Jump, Light, Heavy, Guard;
        public bool Crouch, Lock, Walk;
        public bool TwoHandRight, TwoHandLeft;
        public bool NextWeapon, NextLeft;

        /// <summary>
        /// Capped so a diagonal stick of length 1.41 reads as 1.
        /// </summary>
        public float Tilt() => F.Min(Mv.Length(), 1f);

        /// <summary>The direction the stick points in, relative to the camera.</summary>
        public bool Wish(out Vec3 dir)
        {
            dir = Vec3.Zero;
            // Dead zone: below 0.1, dir stays zero and the result is false.
            if (Mv.Length() < 0.1f) return false;
            var forward = SimMath.DirOf(CamYaw);
            var right = new Vec3(-forward.Z, 0, forward.X);
            // With CamYaw 0 and the stick at (0, 1), dir is (0, 0, 1).
            dir = (forward * Mv.Y + right * Mv.X).Normalize();
            return true;
        }
    }

    /// <summary>The body's state in the air.</summary>
    public struct Air
    {
        public Vec3 Vel;
        public bool Jumped;
        public float F;
        public bool Thrown;

        /// <summary>
        /// Without a jump, any airborne state counts as falling. After a jump, it counts once F
        /// reaches 3.
        /// </summary>
        public bool Falling => !Jumped || F >= 3f;
    }
}
