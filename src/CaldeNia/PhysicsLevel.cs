/*
 * Answers ground-height queries and moves a sim position across Unity physics geometry, casting
 * spheres straight down from the fixed height CastFrom at sim (x, z) points converted through
 * Space. Ground combines a narrow cast and a wider body-sized cast, preferring the wider one only
 * when it lands higher on a ladder piece. Slide uses those heights and normals to scale the step
 * by slope, blend in downhill slippage, cap the climb rate and try the full step before each
 * single axis. The hit buffer is shared by every cast, and _slippage carries over between Slide
 * calls.
 */
using System.Collections.Generic;
using UnityEngine;
using CaldeNia.Sim;

namespace CaldeNia
{
    public class PhysicsLevel : ILevel
    {
        public float Radius = 0.3f;

        public static readonly int GroundMask =
            LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        /// <summary>
        /// Adds the character layers so other characters count as ground; Cast skips hits on Self.
        /// </summary>
        private static readonly int CastMask = GroundMask | LayerMask.GetMask("character", "character_noenv");
        /// <summary>
        /// Limits on the y of a unit normal: cos 38° is about 0.79, so a chest normal below it is
        /// too steep to stand on; cos 70° is about 0.34, the steepest slope a grounded step may
        /// climb onto.
        /// </summary>
        private static readonly float SlideY = Mathf.Cos(Mathf.Deg2Rad * 38f);
        private static readonly float ClimbY = Mathf.Cos(Mathf.Deg2Rad * 70f);

        /// <summary>
        /// Reused by every cast, so a cast with more than 16 hits only sees the first 16.
        /// </summary>
        private readonly RaycastHit[] _hits = new RaycastHit[16];

        /// <summary>
        /// Unity y every cast starts from; surfaces above it are not found.
        /// </summary>
        public float CastFrom;
        public Rigidbody Self;

        public bool NoSlide;

        public Rigidbody GroundBody;
        public Collider GroundCollider;
        public Vector3 GroundPoint;
        public Vector3 GroundNormal = Vector3.up;
        public bool OnSteep;

        private const float BodyRadius = 0.49f;
        private const float LadderStep = 0.7f;

        /// <summary>
        /// Ranges from 0 (full control) to 1 (fully sliding downhill) and carries over between
        /// Slide calls.
        /// </summary>
        private float _slippage;
        public float Slippage
        {
            get { return _slippage; }
        }
        private const float SlideFade = 4f;
        private const float MaxClimb = 3.13f;
        /// <summary>
        /// One step of 1/60 s; slippage and the climb cap assume one Slide call per step.
        /// </summary>
        private const float Dt = 1f / 60f;

        public float Height(float x, float z)
        {
            Vector3 n;
            Collider c;
            return Ground(x, z, out n, out c);
        }

        /// <summary>
        /// The wider cast wins only if it hits higher and on a ladder, so ladder rungs beyond the
        /// narrow radius still count as ground.
        /// </summary>
        private float Ground(float x, float z, out Vector3 normal, out Collider collider)
        {
            float y = Cast(x, z, Radius, out normal, out collider);
            float w = Cast(x, z, BodyRadius, out Vector3 nw, out Collider cw);
            if (w > y && Ladder(cw))
            {
                normal = nw;
                collider = cw;
                return w;
            }
            return y;
        }

        /// <summary>
        /// Returns the hit point y of the nearest valid hit, or -1000 when none lies within 80
        /// units below CastFrom.
        /// </summary>
        private float Cast(float x, float z, float radius, out Vector3 normal, out Collider collider)
        {
            Vector3 origin = Space.ToUnity(new Vec3(x, 0, z));
            origin.y = CastFrom;
            int n = Physics.SphereCastNonAlloc(origin, radius, Vector3.down, _hits, 80f, CastMask,
                QueryTriggerInteraction.Ignore);
            int best = -1;
            for (int i = 0; i < n; i++)
            {
                // Hits with zero distance come from colliders the sphere already overlaps at its
                // origin.
                if (_hits[i].distance <= 0f) continue;
                if (Self != null && _hits[i].rigidbody == Self) continue;
                if (best < 0 || _hits[i].distance < _hits[best].distance) best = i;
            }
            if (best >= 0)
            {
                normal = _hits[best].normal;
                collider = _hits[best].collider;
                return _hits[best].point.y;
            }
            normal = Vector3.up;
            collider = null;
            return -1000f;
        }

        private static readonly Dictionary<Collider, bool> LadderOf = new Dictionary<Collider, bool>();
        /// <summary>
        /// Caches one result per collider in a static map, looked up through the parent Piece's
        /// name or an AutoJumpLedge child, inactive ones included.
        /// </summary>
        private static bool Ladder(Collider c)
        {
            if (c == null) return false;
            if (!LadderOf.TryGetValue(c, out bool l))
            {
                Piece piece = c.GetComponentInParent<Piece>();
                l = piece != null && (piece.name.IndexOf("ladder", System.StringComparison.OrdinalIgnoreCase) >= 0
                    || piece.GetComponentInChildren<AutoJumpLedge>(true) != null);
                LadderOf[c] = l;
            }
            return l;
        }

        /// <summary>
        /// Thin casts compare ground under the current and target points; true if the target is at
        /// most 0.35 above both the current ground and pos.Y.
        /// </summary>
        private bool Steep(Vec3 pos, float x, float z)
        {
            float from = Cast(pos.X, pos.Z, 0.05f, out Vector3 _, out Collider _);
            float here = Cast(x, z, 0.05f, out Vector3 _, out Collider _);
            return here - from <= 0.35f && here <= pos.Y + 0.35f;
        }

        public void Slide(ref Vec3 pos, Vec3 delta)
        {
            // Grounded means at most 0.05 above the ground height.
            float g = Ground(pos.X, pos.Z, out Vector3 n, out Collider gc);
            bool grounded = pos.Y - g <= 0.05f;
            Cast(pos.X, pos.Z, BodyRadius, out Vector3 nChest, out Collider _);

            // GroundBody is cleared on every call and set only for a non-kinematic body; the other
            // ground fields keep their last grounded values while airborne.
            GroundBody = null;
            if (grounded)
            {
                Rigidbody rb = gc != null ? gc.attachedRigidbody : null;
                GroundBody = rb != null && !rb.isKinematic ? rb : null;
                GroundCollider = gc;
                GroundNormal = n;
                GroundPoint = Space.ToUnity(new Vec3(pos.X, g, pos.Z));
                OnSteep = nChest.y < SlideY;
                float slope = SlopeFactor(nChest, delta);
                // The chest normal's factor is used if it slows the step; otherwise the narrow
                // normal's factor, which can speed up a downhill step.
                delta *= slope < 1f ? slope : SlopeFactor(n, delta);
                bool trying = delta.X * delta.X + delta.Z * delta.Z > 1e-8f;
                // Slippage rises by Dt per call on a steep chest normal, reaching 1 after 60
                // calls, and falls four times as fast elsewhere; NoSlide drops it to 0 only while
                // input moves.
                _slippage = NoSlide && trying ? 0f
                    : nChest.y < SlideY ? Mathf.MoveTowards(_slippage, 1f, Dt)
                    : Mathf.MoveTowards(_slippage, 0f, Dt * SlideFade);
                if (_slippage > 0f)
                {
                    // The double cross product n × (n × up) equals n·ny − up, whose horizontal
                    // part points downhill; the step is lerped toward it by the slippage.
                    Vec3 d = Space.ToSim(Vector3.Cross(nChest, Vector3.Cross(nChest, Vector3.up)) * (5f * Dt));
                    delta.X += (d.X - delta.X) * _slippage;
                    delta.Z += (d.Z - delta.Z) * _slippage;
                }
            }

            float tx = pos.X + delta.X, tz = pos.Z + delta.Z;
            if (grounded)
            {
                Vector3 uphill = Space.DirToUnity(delta);
                uphill.y = 0f;
                float r = uphill.magnitude;
                float slopeTan = r > 1e-5f
                    ? -(n.x * uphill.x + n.z * uphill.z) / (r * Mathf.Max(n.y, 0.1f))
                    : 0f;
                // Vertical speed of the step; for example r = 0.1 and slopeTan = 1 give 6 per
                // second, so k = 3.13 / 6 ≈ 0.52.
                float climb = r * slopeTan / Dt;
                if (climb > MaxClimb)
                {
                    float k = MaxClimb / climb;
                    tx = pos.X + delta.X * k;
                    tz = pos.Z + delta.Z * k;
                }
            }
            // When the full step is refused, each axis is tried alone so movement slides along
            // walls.
            if (CanEnter(pos, tx, tz, grounded))
            {
                pos.X = tx;
                pos.Z = tz;
            }
            else if (CanEnter(pos, tx, pos.Z, grounded))
            {
                pos.X = tx;
            }
            else if (CanEnter(pos, pos.X, tz, grounded))
            {
                pos.Z = tz;
            }
        }

        /// <summary>
        /// Airborne moves accept small rises or Steep targets; on foot, any drop or flat ground
        /// passes, ladders allow rises up to 0.7, and otherwise the rise must be at most 0.35 with
        /// a chest normal no steeper than 70°.
        /// </summary>
        private bool CanEnter(Vec3 pos, float x, float z, bool onFoot)
        {
            float rise = Ground(x, z, out Vector3 _, out Collider col) - pos.Y;
            if (!onFoot) return rise <= 0.35f || Steep(pos, x, z);
            if (rise <= 0.02f) return true;
            if (Ladder(col)) return rise <= LadderStep;
            Cast(x, z, BodyRadius, out Vector3 cn, out Collider _);
            return rise <= 0.35f && cn.y >= ClimbY;
        }

        /// <summary>
        /// Slope is the tangent of the rise along the move; a 45° climb gives slope 1 and factor
        /// 1/√2 ≈ 0.71, while a 45° descent gives push −0.71 and factor 1 + 0.25·0.71 ≈ 1.18.
        /// </summary>
        internal static float SlopeFactor(Vector3 n, Vec3 delta)
        {
            Vector3 uphill = Space.DirToUnity(delta);
            uphill.y = 0f;
            float mag = uphill.magnitude;
            if (mag < 1e-5f) return 1f;
            float slope = -(n.x * uphill.x + n.z * uphill.z) / (mag * Mathf.Max(n.y, 0.1f));
            float push = slope / Mathf.Sqrt(1f + slope * slope);
            return push <= 0f ? 1f - 0.25f * push : 1f / Mathf.Sqrt(1f + slope * slope);
        }
    }
}
