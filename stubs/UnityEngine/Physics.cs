// Stand-in for the Unity engine: box, sphere and capsule colliders and ray casts against them in world space.
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore }

    public struct RaycastHit
    {
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public float distance { get; internal set; }
        public Collider collider { get; internal set; }
        /// <summary>
        /// The hit transform is always the collider's own; Unity gives the attached rigidbody's
        /// transform when there is one, and falls back to the collider's transform only when there
        /// is not.
        /// </summary>
        public Transform transform => collider ? collider.transform : null;
        public Rigidbody rigidbody => collider ? collider.attachedRigidbody : null;
    }

    public class Rigidbody : Component
    {
    }

    public abstract class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>(true);

        // Distance along a unit ray to the surface and the surface normal there, or null; rays starting inside hit nothing, as in Unity.
        internal abstract (float t, Vector3 normal)? Cast(Vector3 origin, Vector3 direction);

        protected static (float t, Vector3 normal)? RaySphere(Vector3 o, Vector3 d, Vector3 c, float r)
        {
            var m = o - c;
            float b = Vector3.Dot(m, d), cc = Vector3.Dot(m, m) - r * r;
            if (cc <= 0) return null;
            var disc = b * b - cc;
            if (disc < 0) return null;
            var t = -b - MathF.Sqrt(disc);
            return t >= 0 ? (t, (o + d * t - c).normalized) : null;
        }

        protected float MaxScale(params int[] axes)
        {
            var s = transform.lossyScale;
            return axes.Max(a => MathF.Abs(s[a]));
        }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal override (float t, Vector3 normal)? Cast(Vector3 origin, Vector3 direction)
        {
            // Slab test in local space; the ray parameter is the same in both spaces.
            Vector3 o = transform.InverseTransformPoint(origin), d = transform.InverseTransformVector(direction);
            Vector3 min = center - size * 0.5f, max = center + size * 0.5f;
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            var axis = -1;
            for (var i = 0; i < 3; i++)
            {
                if (MathF.Abs(d[i]) < 1e-9f)
                {
                    if (o[i] < min[i] || o[i] > max[i]) return null;
                    continue;
                }
                float t1 = (min[i] - o[i]) / d[i], t2 = (max[i] - o[i]) / d[i];
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > near) { near = t1; axis = i; }
                far = MathF.Min(far, t2);
                if (near > far) return null;
            }
            if (near < 0 || axis < 0) return null;
            var n = Vector3.zero;
            n[axis] = d[axis] > 0 ? -1 : 1;
            // Normals map by the inverse scale; a flat box keeps its face normal.
            var s = transform.lossyScale;
            n = new Vector3(n.x / NonZero(s.x), n.y / NonZero(s.y), n.z / NonZero(s.z));
            return (near, transform.TransformDirection(n).normalized);
        }

        private static float NonZero(float v) => MathF.Abs(v) < 1e-6f ? 1e-6f : v;
    }

    public sealed class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override (float t, Vector3 normal)? Cast(Vector3 origin, Vector3 direction) =>
            RaySphere(origin, direction, transform.TransformPoint(center), radius * MaxScale(0, 1, 2));
    }

    public sealed class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;

        internal (Vector3 a, Vector3 b, float r) Segment()
        {
            int u = (direction + 1) % 3, v = (direction + 2) % 3;
            var r = radius * MaxScale(u, v);
            var axisLocal = Vector3.zero;
            axisLocal[direction] = 1;
            var axis = transform.TransformDirection(axisLocal);
            var half = MathF.Max(0, height * MathF.Abs(transform.lossyScale[direction]) * 0.5f - r);
            var c = transform.TransformPoint(center);
            return (c - axis * half, c + axis * half, r);
        }

        internal override (float t, Vector3 normal)? Cast(Vector3 origin, Vector3 dir)
        {
            var (a, b, r) = Segment();
            if (DistanceToSegment(origin, a, b) <= r) return null;
            (float t, Vector3 normal)? best = null;
            void Keep((float t, Vector3 normal)? hit) { if (hit is { } h && (best is null || h.t < best.Value.t)) best = h; }
            Keep(RaySphere(origin, dir, a, r));
            Keep(RaySphere(origin, dir, b, r));
            var axis = b - a;
            var len = axis.magnitude;
            if (len > 1e-6f)
            {
                axis /= len;
                // Infinite cylinder around the axis, kept where the hit lies between the caps.
                Vector3 m = origin - a, dp = dir - axis * Vector3.Dot(dir, axis), mp = m - axis * Vector3.Dot(m, axis);
                float qa = Vector3.Dot(dp, dp), qb = 2 * Vector3.Dot(dp, mp), qc = Vector3.Dot(mp, mp) - r * r;
                var disc = qb * qb - 4 * qa * qc;
                if (qa > 1e-12f && disc >= 0)
                {
                    var t = (-qb - MathF.Sqrt(disc)) / (2 * qa);
                    var along = Vector3.Dot(origin + dir * t - a, axis);
                    var p = origin + dir * t;
                    if (t >= 0 && along >= 0 && along <= len) Keep((t, (p - (a + axis * along)).normalized));
                }
            }
            return best;
        }

        private static float DistanceToSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            var ab = b - a;
            var t = ab.sqrMagnitude < 1e-12f ? 0 : Mathf.Clamp01(Vector3.Dot(p - a, ab) / ab.sqrMagnitude);
            return (p - (a + ab * t)).magnitude;
        }
    }

    public static class Physics
    {
        private const int DefaultRaycastLayers = ~(1 << 2);

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, Il2CppStructArray<RaycastHit> results, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            // No collider is a trigger, so the trigger rule changes nothing.
            var hits = Cast(origin, direction, maxDistance, layerMask);
            var count = Math.Min(hits.Count, results.Length);
            for (var i = 0; i < count; i++) results[i] = hits[i];
            return count;
        }

        private static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask)
        {
            var hits = new List<RaycastHit>();
            var dir = direction.normalized;
            if (dir.sqrMagnitude == 0) return hits;
            foreach (var c in Object.LiveOfType<Collider>())
            {
                if (!c.enabled || c.gameObject is not { activeInHierarchy: true } go || (layerMask & (1 << go.layer)) == 0) continue;
                if (c.Cast(origin, dir) is not { } hit || hit.t > maxDistance) continue;
                hits.Add(new RaycastHit { point = origin + dir * hit.t, distance = hit.t, collider = c, normal = hit.normal });
            }
            return hits;
        }
    }
}
