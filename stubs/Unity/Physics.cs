// Stand-in for the game: Unity's physics queries over sphere and box colliders, enough for flat
// ground, walls and the characters' hurt boxes. Boxes stay axis-aligned.
using System;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Queries scan enabled colliders on active objects in Loop.objects whose layer is in the mask.
    /// RaycastAll sorts hits nearest first, which Unity does not promise, and box size and sphere
    /// radius ignore scale, unlike Unity.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct LayerMask
    {
        public int value;
        public static implicit operator int(LayerMask mask) => mask.value;
    }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
        public Transform transform => collider ? collider.transform : null;
    }

    public abstract class Collider : Component
    {
        public bool enabled = true, isTrigger;
        internal abstract bool Cast(Ray ray, out float distance, out Vector3 normal);
        internal abstract bool Touches(Vector3 center, float radius);
    }

    public sealed class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        Vector3 World => transform.TransformPoint(center);
        internal override bool Cast(Ray ray, out float distance, out Vector3 normal)
        {
            var offset = ray.origin - World;
            var b = Vector3.Dot(offset, ray.direction);
            var c = offset.sqrMagnitude - radius * radius;
            var disc = b * b - c;
            // A ray starting inside either shape hits at distance 0 here, whereas Unity's raycasts
            // miss colliders that contain their origin.
            distance = c <= 0 ? 0 : -b - Mathf.Sqrt(Math.Max(disc, 0));
            normal = (ray.GetPoint(distance) - World).normalized;
            return c <= 0 || disc >= 0 && distance >= 0;
        }
        internal override bool Touches(Vector3 point, float r) => (point - World).sqrMagnitude <= (r + radius) * (r + radius);
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
        internal override bool Cast(Ray ray, out float distance, out Vector3 normal)
        {
            var middle = transform.position + center;
            float near = 0, far = float.MaxValue;
            normal = Vector3.zero;
            var o = new[] { ray.origin.x, ray.origin.y, ray.origin.z };
            var d = new[] { ray.direction.x, ray.direction.y, ray.direction.z };
            var lo = new[] { middle.x - size.x / 2, middle.y - size.y / 2, middle.z - size.z / 2 };
            var hi = new[] { middle.x + size.x / 2, middle.y + size.y / 2, middle.z + size.z / 2 };
            distance = 0;
            for (var i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-8f) { if (o[i] < lo[i] || o[i] > hi[i]) return false; continue; }
                var t1 = (lo[i] - o[i]) / d[i]; var t2 = (hi[i] - o[i]) / d[i];
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > near) { near = t1; normal = i == 0 ? new Vector3(-Math.Sign(d[i]), 0, 0) : i == 1 ? new Vector3(0, -Math.Sign(d[i]), 0) : new Vector3(0, 0, -Math.Sign(d[i])); }
                far = Math.Min(far, t2);
                if (near > far) return false;
            }
            distance = near;
            return true;
        }
        internal override bool Touches(Vector3 p, float r)
        {
            var middle = transform.position + center;
            float Clamp(float v, float m, float s) => Mathf.Clamp(v, m - s / 2, m + s / 2);
            var closest = new Vector3(Clamp(p.x, middle.x, size.x), Clamp(p.y, middle.y, size.y), Clamp(p.z, middle.z, size.z));
            return (closest - p).sqrMagnitude <= r * r;
        }
    }

    public static class Physics
    {
        static Collider[] Colliders(int layerMask, QueryTriggerInteraction triggers) => Loop.objects
            .Where(o => (layerMask & 1 << o.layer) != 0 && o.activeInHierarchy)
            .SelectMany(o => o.GetComponents<Collider>())
            .Where(c => c.enabled && (!c.isTrigger || triggers == QueryTriggerInteraction.Collide)).ToArray();

        /// <summary>
        /// Triggers are always skipped here, and OverlapSphereNonAlloc treats UseGlobal as Ignore;
        /// in Unity, UseGlobal follows Physics.queriesHitTriggers, which is true by default.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask)
        {
            hit = RaycastAll(new Ray(origin, direction), maxDistance, layerMask).FirstOrDefault();
            return hit.collider;
        }

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance, int layerMask) => Colliders(layerMask, QueryTriggerInteraction.Ignore)
            .Select(c => c.Cast(ray, out var distance, out var normal) && distance <= maxDistance
                ? new RaycastHit { collider = c, distance = distance, normal = normal, point = ray.GetPoint(distance) } : default)
            .Where(h => h.collider).OrderBy(h => h.distance).ToArray();

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask)
            => (end - start).sqrMagnitude > 1e-8f && Raycast(start, end - start, out _, (end - start).magnitude, layerMask);

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask, QueryTriggerInteraction triggers)
        {
            var n = 0;
            foreach (var c in Colliders(layerMask, triggers))
                if (n < results.Length && c.Touches(position, radius)) results[n++] = c;
            return n;
        }
    }
}
