namespace CaldeNia.Sim
{
    /// <summary>A point or direction in sim space. The sim holds no Unity type, so it keeps
    /// its own vector; Space converts to and from Unity's (they differ by the sign of X).</summary>
    public struct Vec3
    {
        /// <summary>
        /// Plain mutable fields: the sim moves a position in place (Pos.Y = ground, ref Pos).
        /// </summary>
        public float X, Y, Z;

        public Vec3(float x, float y, float z) { X = x; Y = y; Z = z; }

        public static Vec3 Zero => new Vec3(0, 0, 0);
        public static Vec3 UnitY => new Vec3(0, 1, 0);
        /// <summary>
        /// The facing at yaw 0.
        /// </summary>
        public static Vec3 UnitZ => new Vec3(0, 0, 1);

        public static Vec3 operator +(Vec3 a, Vec3 b) => new Vec3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vec3 operator -(Vec3 a, Vec3 b) => new Vec3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vec3 operator *(Vec3 a, float s) => new Vec3(a.X * s, a.Y * s, a.Z * s);
        public static Vec3 operator /(Vec3 a, float s) => new Vec3(a.X / s, a.Y / s, a.Z / s);

        public float Dot(Vec3 o) => X * o.X + Y * o.Y + Z * o.Z;
        public float LengthSquared() => Dot(this);
        public float Length() => F.Sqrt(LengthSquared());
        public float Distance(Vec3 o) => (this - o).Length();

        /// <summary>
        /// The unit vector along this one. A zero vector has no direction and gives NaN; callers
        /// that can meet one use NormalizeOrZero.
        /// </summary>
        public Vec3 Normalize() => this / Length();

        /// <summary>
        /// As Normalize, but a zero (or NaN) vector gives zero, so a dot product with it is 0.
        /// </summary>
        public Vec3 NormalizeOrZero()
        {
            var length = Length();
            return length > 0 ? this / length : Zero;
        }

        /// <summary>
        /// Shortened to at most max, direction kept; shorter vectors pass unchanged.
        /// </summary>
        public Vec3 ClampLengthMax(float max)
        {
            var length = Length();
            return length > max ? this * (max / length) : this;
        }
    }

    /// <summary>A stick's deflection: X to the right, Y forward.</summary>
    public struct Vec2
    {
        public float X, Y;

        public Vec2(float x, float y) { X = x; Y = y; }

        public float Length() => F.Sqrt(X * X + Y * Y);
    }
}
