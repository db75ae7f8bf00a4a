// Stand-in for Unity's physics queries (Collider, BoxCollider, Physics, RaycastHit): every
// collider is a box under its transform; queries test the enabled colliders of active objects
// on the mask's layers, and triggers too unless QueryTriggerInteraction.Ignore.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        internal virtual Vector3 LocalCenter => Vector3.zero;
        internal virtual Vector3 LocalSize => Vector3.zero;

        // The box in the world: centre, its three axes and half its size along each.
        internal void Box(out Vector3 c, out Vector3[] axes, out Vector3 half)
        {
            var t = transform; var rot = t.rotation; var s = t.lossyScale;
            c = t.TransformPoint(LocalCenter);
            axes = new[] { rot * Vector3.right, rot * Vector3.up, rot * Vector3.forward };
            half = new Vector3(Mathf.Abs(s.x * LocalSize.x), Mathf.Abs(s.y * LocalSize.y), Mathf.Abs(s.z * LocalSize.z)) * 0.5f;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Vector3 LocalCenter => center;
        internal override Vector3 LocalSize => size;
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
    }

    public static class Physics
    {
        public const int AllLayers = ~0;
        public const int DefaultRaycastLayers = ~0;

        /// <summary>
        /// Queries read each collider's current transform, while Unity queries the physics scene as
        /// last synced, which can lag transform changes unless Physics.autoSyncTransforms is on.
        /// </summary>
        static IEnumerable<Collider> Colliders(int mask, QueryTriggerInteraction q) =>
            UnityEngine.Object.FindObjectsOfType<Collider>()
                .Where(c => c.enabled && ((1 << c.gameObject.layer) & mask) != 0 && !(c.isTrigger && q == QueryTriggerInteraction.Ignore));

        // The nearest box the ray enters within maxDistance; a ray that starts inside a box does
        // not hit it.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            var dir = direction.normalized;
            bool any = false;
            foreach (var col in Colliders(layerMask, queryTriggerInteraction))
            {
                col.Box(out var c, out var axes, out var half);
                float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity; int face = -1; float sign = 0;
                for (int i = 0; i < 3 && tmin <= tmax; i++)
                {
                    float o = Vector3.Dot(origin - c, axes[i]), d = Vector3.Dot(dir, axes[i]), h = half[i];
                    if (Math.Abs(d) < 1e-8f) { if (o < -h || o > h) tmax = float.NegativeInfinity; continue; }
                    float t1 = (-h - o) / d, t2 = (h - o) / d;
                    float near = Math.Min(t1, t2), far = Math.Max(t1, t2);
                    if (near > tmin) { tmin = near; face = i; sign = d > 0 ? -1 : 1; }
                    tmax = Math.Min(tmax, far);
                }
                if (tmin > tmax || tmin <= 0f || face < 0 || tmin > maxDistance) continue;
                if (any && tmin >= hitInfo.distance) continue;
                any = true;
                hitInfo = new RaycastHit { point = origin + dir * tmin, normal = axes[face] * sign, distance = tmin };
            }
            return any;
        }

        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var a = new[] { orientation * Vector3.right, orientation * Vector3.up, orientation * Vector3.forward };
            return Colliders(layerMask, queryTriggerInteraction).Any(col =>
            {
                col.Box(out var c, out var b, out var hb);
                var axes = a.Concat(b).ToList();
                foreach (var x in a) foreach (var y in b) { var n = Vector3.Cross(x, y); if (n.sqrMagnitude > 1e-6f) axes.Add(n.normalized); }
                var d = c - center;
                // Separating axis test: apart along any axis means no overlap.
                foreach (var ax in axes)
                {
                    float ra = Radius(a, halfExtents, ax), rb = Radius(b, hb, ax);
                    if (Mathf.Abs(Vector3.Dot(d, ax)) >= ra + rb) return false;
                }
                return true;
            });
        }

        static float Radius(Vector3[] axes, Vector3 half, Vector3 on) =>
            half.x * Mathf.Abs(Vector3.Dot(axes[0], on)) + half.y * Mathf.Abs(Vector3.Dot(axes[1], on)) + half.z * Mathf.Abs(Vector3.Dot(axes[2], on));

        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Colliders(layerMask, queryTriggerInteraction).Any(col => Near(col, position, radius));

        // The capsule as spheres along its segment, no further apart than half the radius.
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            int n = Mathf.Max(1, Mathf.CeilToInt(Vector3.Distance(start, end) / (radius * 0.5f)));
            var cols = Colliders(layerMask, queryTriggerInteraction).ToList();
            for (int i = 0; i <= n; i++)
            {
                var p = Vector3.Lerp(start, end, (float)i / n);
                if (cols.Any(col => Near(col, p, radius))) return true;
            }
            return false;
        }

        static bool Near(Collider col, Vector3 p, float radius)
        {
            col.Box(out var c, out var axes, out var half);
            var d = p - c; var closest = c;
            for (int i = 0; i < 3; i++) closest += axes[i] * Mathf.Clamp(Vector3.Dot(d, axes[i]), -half[i], half[i]);
            return (closest - p).sqrMagnitude < radius * radius;
        }
    }
}
