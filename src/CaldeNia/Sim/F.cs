using System;

namespace CaldeNia.Sim
{
    /// <summary>The float maths the sim uses, all in single precision so every machine
    /// steps the same. Angles are in radians unless a name says otherwise.</summary>
    public static class F
    {
        public static float Min(float a, float b) => MathF.Min(a, b);
        public static float Max(float a, float b) => MathF.Max(a, b);
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static float Abs(float v) => MathF.Abs(v);
        public static float Sqrt(float v) => MathF.Sqrt(v);
        public static float Floor(float v) => MathF.Floor(v);

        /// <summary>
        /// The part after the point, with the sign of v: 2.25 gives .25 and -2.25 gives -.25.
        /// </summary>
        public static float Fract(float v) => v - MathF.Truncate(v);

        /// <summary>
        /// The remainder that is never negative, unlike %: -1 rem 6 gives 5. AngleDiff relies on
        /// it to wrap any turn into one turn's range.
        /// </summary>
        public static float RemEuclid(float a, float b)
        {
            var r = a % b;
            return r < 0 ? r + MathF.Abs(b) : r;
        }

        public static float Sin(float radians) => MathF.Sin(radians);
        public static float Cos(float radians) => MathF.Cos(radians);
        public static float Atan2(float y, float x) => MathF.Atan2(y, x);
        public static float ToRadians(float degrees) => degrees * (MathF.PI / 180f);
    }
}
