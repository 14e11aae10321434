// Stand-in for the Unity engine (namespace UnityEngine): rigidbodies, colliders and physics queries.
// The physics step only carries each non-kinematic rigidbody by its velocity; nothing falls or pushes back, but the
// body's scripts get OnCollisionEnter when one of its colliders comes to touch another solid one. The queries
// are answered only as far as that is trivial: every enabled collider on an active object counts as its world-space
// bounding box, and a query hits what it touches (layers and triggers filtered as asked). Nothing else is found.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public class Rigidbody : Component
    {
        private static readonly List<Rigidbody> s_All = new List<Rigidbody>();
        public Rigidbody() { s_All.Add(this); }

        internal static IEnumerable<Rigidbody> Live()
        {
            s_All.RemoveAll(b => b.m_Destroyed);
            return s_All.Where(b => b.m_GameObject != null && b.m_GameObject.activeInHierarchy).ToArray();
        }

        private Vector3 m_Velocity;
        public Vector3 linearVelocity { get => m_Velocity; set => m_Velocity = value; }
        public Vector3 velocity { get => m_Velocity; set => m_Velocity = value; }
        public Vector3 angularVelocity { get; set; }
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public float mass { get; set; } = 1f;
        public float linearDamping { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        /// <summary>The velocity of a point of the body: the linear velocity plus the spin about the body's position.</summary>
        public Vector3 GetPointVelocity(Vector3 worldPoint) => m_Velocity + Vector3.Cross(angularVelocity, worldPoint - position);
        /// <summary>The solid colliders the body's own touched after the last step.</summary>
        internal HashSet<Collider> m_Touching = new HashSet<Collider>();
    }

    /// <summary>Where two colliders touch.</summary>
    public struct ContactPoint
    {
        public Vector3 point { get; internal set; }
        public Collider otherCollider { get; internal set; }
    }

    /// <summary>A body coming to touch a collider: the other collider, where, and how fast they met.</summary>
    public class Collision
    {
        public Collider collider { get; internal set; }
        public Vector3 relativeVelocity { get; internal set; }
        public ContactPoint[] contacts { get; internal set; }
    }

    public class PhysicsMaterial : Object
    {
        public float dynamicFriction { get; set; } = 0.6f;
    }

    public class Collider : Component
    {
        private static readonly List<Collider> s_All = new List<Collider>();
        public Collider() { s_All.Add(this); }

        internal static IEnumerable<Collider> Live()
        {
            s_All.RemoveAll(c => c.m_Destroyed);
            return s_All.Where(c => c.enabled && c.m_GameObject != null && c.m_GameObject.activeInHierarchy).ToArray();
        }

        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public PhysicsMaterial material { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        /// <summary>The shape's box in local space (centre and size).</summary>
        internal virtual Bounds LocalBounds => new Bounds(Vector3.zero, Vector3.zero);

        /// <summary>The world-space box around the collider.</summary>
        public Bounds bounds
        {
            get
            {
                Bounds local = LocalBounds;
                Transform t = transform;
                var b = new Bounds(t.TransformPoint(local.center), Vector3.zero);
                Vector3 e = local.extents;
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(t.TransformPoint(local.center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
                return b;
            }
        }

        public Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);

        /// <summary>A ray against this collider alone (its bounding box).</summary>
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            RaycastHit? hit = Physics.Cast(this, ray.origin, ray.direction, maxDistance, 0f);
            hitInfo = hit ?? default;
            return hit != null;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds LocalBounds => new Bounds(center, size);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override Bounds LocalBounds => new Bounds(center, Vector3.one * radius * 2f);
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        /// <summary>The axis: 0 = X, 1 = Y, 2 = Z.</summary>
        public int direction { get; set; } = 1;
        internal override Bounds LocalBounds
        {
            get
            {
                Vector3 s = Vector3.one * radius * 2f;
                s[direction] = Math.Max(height, radius * 2f);
                return new Bounds(center, s);
            }
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
        internal override Bounds LocalBounds => sharedMesh != null ? sharedMesh.bounds : base.LocalBounds;
    }

    /// <summary>What a ray or cast hit.</summary>
    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
        public Rigidbody rigidbody => collider?.attachedRigidbody;
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);
        public const int AllLayers = -1;
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static bool queriesHitTriggers { get; set; } = true;

        /// <summary>One physics step: each non-kinematic rigidbody moves by its velocity, and its scripts get
        /// OnCollisionEnter for each solid collider one of its own has come to touch.</summary>
        public static void Simulate(float step)
        {
            var all = Collider.Live().Where(c => !c.isTrigger).Select(c => (c, body: c.attachedRigidbody, box: c.bounds)).ToArray();
            foreach (Rigidbody b in Rigidbody.Live())
            {
                if (b.isKinematic) continue;
                b.position += b.velocity * step;
                Bounds[] own = all.Where(o => o.body == b).Select(o => o.c.bounds).ToArray();
                var touching = new HashSet<Collider>(all.Where(o => o.body != b && own.Any(box => box.Intersects(o.box))).Select(o => o.c));
                // Only the moving body's scripts are told here, while Unity also sends
                // OnCollisionEnter to the other collider's object. No OnCollisionStay,
                // OnCollisionExit or OnTriggerEnter is ever sent.
                foreach (Collider o in touching.Where(o => !b.m_Touching.Contains(o)).ToArray())
                {
                    var hit = new Collision { collider = o, relativeVelocity = b.velocity - (o.attachedRigidbody?.velocity ?? Vector3.zero),
                        contacts = new[] { new ContactPoint { point = o.ClosestPoint(b.position), otherCollider = o } } };
                    foreach (MonoBehaviour s in b.GetComponents<MonoBehaviour>())
                        Lifecycle.Call(s, s.GetType().GetMethod("OnCollisionEnter", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public
                            | System.Reflection.BindingFlags.NonPublic, null, new[] { typeof(Collision) }, null), new object[] { hit });
                }
                b.m_Touching = touching;
            }
        }

        private static IEnumerable<Collider> Candidates(int mask, QueryTriggerInteraction q)
        {
            bool triggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            return Collider.Live().Where(c => (mask & (1 << c.gameObject.layer)) != 0 && (triggers || !c.isTrigger));
        }

        /// <summary>The nearest point of a segment to a box, as the squared distance.</summary>
        private static float SqrDistance(Bounds b, Vector3 a, Vector3 e)
        {
            float best = float.MaxValue;
            const int steps = 16;
            for (int i = 0; i <= steps; i++) best = Math.Min(best, b.SqrDistance(Vector3.Lerp(a, e, i / (float)steps)));
            return best;
        }

        /// <summary>The entry distance of a ray into a box grown by radius (slab test), or null.</summary>
        internal static RaycastHit? Cast(Collider c, Vector3 origin, Vector3 dir, float maxDistance, float radius)
        {
            Bounds b = c.bounds;
            b.Expand(radius * 2f);
            float tMin = 0f, tMax = maxDistance;
            int axis = -1;
            float sign = 0f;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(dir[i]) < 1e-8f)
                {
                    if (origin[i] < b.min[i] || origin[i] > b.max[i]) return null;
                    continue;
                }
                float t1 = (b.min[i] - origin[i]) / dir[i], t2 = (b.max[i] - origin[i]) / dir[i];
                float s = -1f;
                if (t1 > t2) { (t1, t2) = (t2, t1); s = 1f; }
                if (t1 > tMin) { tMin = t1; axis = i; sign = s; }
                tMax = Math.Min(tMax, t2);
                if (tMin > tMax) return null;
            }
            Vector3 n = Vector3.zero;
            if (axis >= 0) n[axis] = sign; else n = -dir;
            // A sphere touches the collider one radius from its centre, against the normal.
            return new RaycastHit { collider = c, distance = tMin, point = origin + dir * tMin - n * radius, normal = n };
        }

        private static RaycastHit[] CastAll(Vector3 origin, Vector3 direction, float radius, float maxDistance, int mask, QueryTriggerInteraction q)
        {
            if (direction.sqrMagnitude < 1e-12f) return new RaycastHit[0];
            Vector3 d = direction.normalized;
            return Candidates(mask, q).Select(c => Cast(c, origin, d, maxDistance, radius)).Where(h => h != null).Select(h => h.Value).OrderBy(h => h.distance).ToArray();
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            RaycastHit[] hits = CastAll(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.FirstOrDefault();
            return hits.Length > 0;
        }
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => CastAll(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction).Length > 0;

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, queryTriggerInteraction);
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(start, end - start, (end - start).magnitude, layerMask, queryTriggerInteraction);

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => CastAll(origin, direction, radius, maxDistance, layerMask, queryTriggerInteraction);
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(CastAll(origin, direction, radius, maxDistance, layerMask, queryTriggerInteraction), results);

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Candidates(layerMask, queryTriggerInteraction).Where(c => c.bounds.SqrDistance(position) <= radius * radius).ToArray();
        /// <summary>
        /// The orientation argument is ignored here, so the query box is always axis-aligned; Unity
        /// rotates the box by it.
        /// </summary>
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Candidates(layerMask, queryTriggerInteraction).Where(c => c.bounds.Intersects(new Bounds(center, halfExtents * 2f))).ToArray();
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(OverlapSphere(position, radius, layerMask, queryTriggerInteraction), results);
        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Candidates(layerMask, queryTriggerInteraction).Where(c => SqrDistance(c.bounds, point0, point1) <= radius * radius).ToArray();
        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(OverlapCapsule(point0, point1, radius, layerMask, queryTriggerInteraction), results);
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => OverlapCapsule(start, end, radius, layerMask, queryTriggerInteraction).Length > 0;

        private static int Fill<T>(T[] found, T[] results)
        {
            int n = Math.Min(found.Length, results.Length);
            Array.Copy(found, results, n);
            return n;
        }
    }
}
