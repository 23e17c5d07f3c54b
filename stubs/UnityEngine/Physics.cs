// Stand-in for Unity's physics and navigation: box colliders as axis-aligned boxes, ray, line and
// sphere queries against them, a character controller that grounds on the box below, rigidbodies
// with explosion force, and a NavMesh made of the top faces of the Room layer's boxes.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Unlike Unity, every query here sees only BoxColliders, and UseGlobal always counts triggers,
    /// where Unity follows Physics.queriesHitTriggers.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ForceMode { Force, Acceleration, Impulse, VelocityChange }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
        public Transform transform => collider != null ? collider.transform : null;
    }

    public class Collider : Component
    {
        internal static readonly List<Collider> All = new();
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
        public override Bounds bounds
        {
            get
            {
                Vector3 s = transform.lossyScale;
                // Rotation only moves the centre: the extents are the local size times lossyScale,
                // so a rotated box keeps the extents of its unrotated size, whereas Unity's bounds
                // enclose the rotated box.
                return new Bounds(transform.TransformPoint(center), new Vector3(Math.Abs(size.x * s.x), Math.Abs(size.y * s.y), Math.Abs(size.z * s.z)));
            }
        }
    }

    public class CharacterController : Collider
    {
        public bool isGrounded { get; private set; }

        // Moves by delta; a downward move stops on the top face of the highest box under it.
        public void Move(Vector3 delta)
        {
            Vector3 from = transform.position, to = from + delta;
            isGrounded = false;
            // Walls never block a move here and a rising move is never stopped, unlike Unity's
            // CharacterController, which collides along every move; isGrounded is set only when a
            // move without upward motion ends on a top face.
            if (delta.y <= 0f)
            {
                float best = float.NegativeInfinity;
                foreach (BoxCollider b in Physics.Boxes(~0, QueryTriggerInteraction.Ignore))
                {
                    if (b.transform.IsChildOf(transform)) continue;
                    Bounds k = b.bounds;
                    float top = k.max.y;
                    if (to.x < k.min.x || to.x > k.max.x || to.z < k.min.z || to.z > k.max.z) continue;
                    if (from.y >= top - 0.05f && to.y <= top + 0.001f && top > best) best = top;
                }
                if (best > float.NegativeInfinity) { to.y = best; isGrounded = true; }
            }
            transform.position = to;
        }
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity;
        public float mass = 1f;

        public void AddExplosionForce(float force, Vector3 at, float radius, float upwardsModifier = 0f, ForceMode mode = ForceMode.Force)
        {
            Vector3 centre = at - Vector3.up * upwardsModifier;
            Vector3 d = transform.position - centre;
            float dist = Vector3.Distance(transform.position, at);
            if (radius > 0f && dist > radius) return;
            float f = radius > 0f ? force * (1f - dist / radius) : force;
            Vector3 push = d.normalized * f;
            // Velocity changes at once in every mode: Force acts like Impulse and Acceleration
            // like VelocityChange, whereas Unity spreads Force and Acceleration over a physics
            // step.
            velocity += mode == ForceMode.Impulse || mode == ForceMode.Force ? push / mass : push;
        }
    }

    public static class Physics
    {
        internal static IEnumerable<BoxCollider> Boxes(int mask, QueryTriggerInteraction q) =>
            Collider.All.OfType<BoxCollider>().Where(b => !b.destroyed && b.enabled && b.gameObject.activeInHierarchy
                && (mask & (1 << b.gameObject.layer)) != 0 && !(b.isTrigger && q == QueryTriggerInteraction.Ignore)).ToList();

        // Slab test of a ray against a box grown by radius; false when the ray starts inside.
        private static bool Slab(Vector3 o, Vector3 d, Bounds b, float r, float max, out float t, out Vector3 n, out bool inside)
        {
            Vector3 lo = b.min - Vector3.one * r, hi = b.max + Vector3.one * r;
            inside = o.x > lo.x && o.x < hi.x && o.y > lo.y && o.y < hi.y && o.z > lo.z && o.z < hi.z;
            t = 0; n = Vector3.zero;
            if (inside) return false;
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
            float[] oo = { o.x, o.y, o.z }, dd = { d.x, d.y, d.z }, l = { lo.x, lo.y, lo.z }, h = { hi.x, hi.y, hi.z };
            int axis = -1; float sign = 0;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(dd[i]) < 1e-9f) { if (oo[i] < l[i] || oo[i] > h[i]) return false; continue; }
                float t1 = (l[i] - oo[i]) / dd[i], t2 = (h[i] - oo[i]) / dd[i];
                float s = -1f;
                if (t1 > t2) { (t1, t2) = (t2, t1); s = 1f; }
                if (t1 > tmin) { tmin = t1; axis = i; sign = s; }
                tmax = Math.Min(tmax, t2);
            }
            if (axis < 0 || tmin > tmax || tmin < 0 || tmin > max) return false;
            t = tmin;
            n = axis == 0 ? new Vector3(sign, 0, 0) : axis == 1 ? new Vector3(0, sign, 0) : new Vector3(0, 0, sign);
            return true;
        }

        private static List<RaycastHit> Cast(Vector3 o, float r, Vector3 dir, float max, int mask, QueryTriggerInteraction q, bool overlaps)
        {
            dir = dir.normalized;
            var hits = new List<RaycastHit>();
            foreach (BoxCollider b in Boxes(mask, q))
            {
                if (Slab(o, dir, b.bounds, r, max, out float t, out Vector3 n, out bool inside))
                    hits.Add(new RaycastHit { distance = t, normal = n, point = o + dir * t - n * r, collider = b });
                else if (inside && overlaps)
                    hits.Add(new RaycastHit { distance = 0f, point = Vector3.zero, normal = -dir, collider = b });
            }
            return hits.OrderBy(h => h.distance).ToList();
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance = float.PositiveInfinity,
            int layerMask = ~0, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            hit = Cast(origin, 0f, direction, maxDistance, layerMask, q, false).FirstOrDefault();
            return hit.collider != null;
        }

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = ~0, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Raycast(start, end - start, out _, Vector3.Distance(start, end), layerMask, q);

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hit, float maxDistance = float.PositiveInfinity,
            int layerMask = ~0, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            hit = Cast(origin, radius, direction, maxDistance, layerMask, q, false).FirstOrDefault();
            return hit.collider != null;
        }

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = ~0, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, radius, direction, maxDistance, layerMask, q, true).ToArray();

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = ~0, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Boxes(layerMask, q).Where(b =>
            {
                Bounds k = b.bounds;
                var c = new Vector3(Mathf.Clamp(position.x, k.min.x, k.max.x), Mathf.Clamp(position.y, k.min.y, k.max.y), Mathf.Clamp(position.z, k.min.z, k.max.z));
                return Vector3.Distance(c, position) <= radius;
            }).ToArray<Collider>();
    }
}

namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
        public Vector3 position;
        public float distance;
        public bool hit;
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;
        private const int RoomLayer = 8;

        // The walkable surface is the top faces of the solid boxes on the Room layer.
        public static bool SamplePosition(Vector3 source, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = default;
            float best = float.PositiveInfinity;
            // areaMask is ignored here, unlike Unity, which samples only the given areas.
            foreach (BoxCollider b in Physics.Boxes(1 << RoomLayer, QueryTriggerInteraction.Ignore))
            {
                Bounds k = b.bounds;
                var p = new Vector3(Mathf.Clamp(source.x, k.min.x, k.max.x), k.max.y, Mathf.Clamp(source.z, k.min.z, k.max.z));
                float d = Vector3.Distance(p, source);
                if (d <= maxDistance && d < best) { best = d; hit = new NavMeshHit { position = p, distance = d, hit = true }; }
            }
            return hit.hit;
        }
    }

    public class NavMeshAgent : Behaviour
    {
        public bool isStopped { get; set; }
        public bool updatePosition { get; set; } = true;
        public int areaMask { get; set; } = NavMesh.AllAreas;
        public bool isOnNavMesh => enabled && NavMesh.SamplePosition(transform.position, out _, 0.5f, areaMask);
        /// <summary>
        /// Always succeeds, unlike Unity's Warp, which returns false when no NavMesh is near the
        /// position.
        /// </summary>
        public bool Warp(Vector3 position) { transform.position = position; return true; }
    }
}
