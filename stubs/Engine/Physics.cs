// Stand-in for the host engine (Unity), not its code: simple box and sphere colliders and the queries the plug-in makes.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct LayerMask
    {
        public int value;
        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int value) => new LayerMask { value = value };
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
        internal static readonly List<Collider> all = new List<Collider>();
        public bool enabled = true;
        public bool isTrigger;
        protected Collider() { all.Add(this); }
        internal override void DestroyNow() { base.DestroyNow(); all.Remove(this); }

        /// <summary>World-space axis-aligned bounds.</summary>
        public abstract Bounds bounds { get; }
        /// <summary>The nearest point on the collider; a point inside is its own nearest point.</summary>
        public abstract Vector3 ClosestPoint(Vector3 position);
        /// <summary>The first contact of a sphere of the radius (0 for a ray) moving along the unit direction.</summary>
        internal abstract bool Cast(Vector3 origin, Vector3 direction, float radius, out float distance, out Vector3 normal);
        internal abstract bool Contains(Vector3 point);
        internal bool Live => this && enabled && gameObject.activeInHierarchy;
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;

        public override Bounds bounds
        {
            get
            {
                Vector3 min = Vector3.one * float.MaxValue, max = -min;
                for (int i = 0; i < 8; i++)
                {
                    var corner = transform.TransformPoint(center + Vector3.Scale(size * 0.5f, new Vector3((i & 1) * 2 - 1, (i & 2) - 1, (i & 4) / 2 - 1)));
                    min = new Vector3(Math.Min(min.x, corner.x), Math.Min(min.y, corner.y), Math.Min(min.z, corner.z));
                    max = new Vector3(Math.Max(max.x, corner.x), Math.Max(max.y, corner.y), Math.Max(max.z, corner.z));
                }
                return new Bounds((min + max) * 0.5f, max - min);
            }
        }

        Vector3 Clamp(Vector3 local)
        {
            Vector3 half = size * 0.5f, d = local - center;
            return center + new Vector3(Mathf.Clamp(d.x, -half.x, half.x), Mathf.Clamp(d.y, -half.y, half.y), Mathf.Clamp(d.z, -half.z, half.z));
        }
        public override Vector3 ClosestPoint(Vector3 position) => transform.TransformPoint(Clamp(transform.InverseTransformPoint(position)));
        internal override bool Contains(Vector3 point)
        {
            Vector3 d = transform.InverseTransformPoint(point) - center, half = size * 0.5f;
            return Math.Abs(d.x) <= half.x && Math.Abs(d.y) <= half.y && Math.Abs(d.z) <= half.z;
        }

        /// <summary>Slab test in the box's own space against the box grown by the radius (corners left square).</summary>
        internal override bool Cast(Vector3 origin, Vector3 direction, float radius, out float distance, out Vector3 normal)
        {
            distance = 0; normal = Vector3.zero;
            Vector3 scale = transform.lossyScale;
            Vector3 half = size * 0.5f + new Vector3(radius / Math.Abs(scale.x), radius / Math.Abs(scale.y), radius / Math.Abs(scale.z));
            Vector3 o = transform.InverseTransformPoint(origin) - center, d = transform.InverseTransformVector(direction);
            float near = float.NegativeInfinity, far = float.PositiveInfinity; int axis = -1; float sign = 0;
            for (int a = 0; a < 3; a++)
            {
                float oa = a == 0 ? o.x : a == 1 ? o.y : o.z, da = a == 0 ? d.x : a == 1 ? d.y : d.z, ha = a == 0 ? half.x : a == 1 ? half.y : half.z;
                if (Math.Abs(da) < 1e-9f) { if (Math.Abs(oa) > ha) return false; continue; }
                float t1 = (-ha - oa) / da, t2 = (ha - oa) / da;
                float entry = Math.Min(t1, t2), exit = Math.Max(t1, t2);
                if (entry > near) { near = entry; axis = a; sign = da > 0 ? -1 : 1; }
                far = Math.Min(far, exit);
            }
            if (near > far || far < 0 || near < 0 || axis < 0) return false;
            distance = near;
            Vector3 local = axis == 0 ? new Vector3(sign, 0, 0) : axis == 1 ? new Vector3(0, sign, 0) : new Vector3(0, 0, sign);
            normal = (transform.rotation * local).normalized;
            return true;
        }
    }

    public sealed class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        Vector3 WorldCenter => transform.TransformPoint(center);
        float WorldRadius => radius * Math.Max(Math.Abs(transform.lossyScale.x), Math.Max(Math.Abs(transform.lossyScale.y), Math.Abs(transform.lossyScale.z)));
        public override Bounds bounds => new Bounds(WorldCenter, Vector3.one * WorldRadius * 2);
        public override Vector3 ClosestPoint(Vector3 position)
        {
            Vector3 d = position - WorldCenter;
            return d.magnitude <= WorldRadius ? position : WorldCenter + d.normalized * WorldRadius;
        }
        internal override bool Contains(Vector3 point) => (point - WorldCenter).magnitude <= WorldRadius;
        internal override bool Cast(Vector3 origin, Vector3 direction, float radius, out float distance, out Vector3 normal)
        {
            distance = 0; normal = Vector3.zero;
            float r = WorldRadius + radius;
            Vector3 m = origin - WorldCenter;
            float b = Vector3.Dot(m, direction), c = m.sqrMagnitude - r * r;
            if (c > 0 && b > 0) return false;
            float disc = b * b - c;
            if (disc < 0 || c <= 0) return false;
            distance = -b - (float)Math.Sqrt(disc);
            normal = (origin + direction * distance - WorldCenter).normalized;
            return true;
        }
    }

    public static class Physics
    {
        /// <summary>The game's gravity.</summary>
        public static Vector3 gravity = new Vector3(0, -30f, 0);

        static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction triggers) =>
            Collider.all.ToArray().Where(c => c.Live && (layerMask & (1 << c.gameObject.layer)) != 0 &&
                !(c.isTrigger && triggers == QueryTriggerInteraction.Ignore));

        /// <summary>Every contact along the sweep; colliders a sphere cast starts inside report distance 0, a zero point and the reversed direction.</summary>
        static RaycastHit[] Sweep(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction triggers)
        {
            direction = direction.normalized;
            var hits = new List<RaycastHit>();
            foreach (var collider in Candidates(layerMask, triggers))
            {
                if (radius > 0 && (collider.ClosestPoint(origin) - origin).magnitude <= radius)
                {
                    hits.Add(new RaycastHit { collider = collider, distance = 0, point = Vector3.zero, normal = -direction });
                    continue;
                }
                if (radius <= 0 && collider.Contains(origin)) continue;
                if (!collider.Cast(origin, direction, radius, out float distance, out Vector3 normal) || distance > maxDistance) continue;
                Vector3 center = origin + direction * distance;
                hits.Add(new RaycastHit { collider = collider, distance = distance, normal = normal, point = radius > 0 ? collider.ClosestPoint(center) : center });
            }
            return hits.ToArray();
        }

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction triggers) =>
            Sweep(ray.origin, 0, ray.direction, maxDistance, layerMask, triggers);
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction triggers) =>
            Sweep(origin, 0, direction, maxDistance, layerMask, triggers);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction triggers)
        {
            var hits = Sweep(origin, 0, direction, maxDistance, layerMask, triggers);
            hit = hits.OrderBy(h => h.distance).FirstOrDefault();
            return hits.Length > 0;
        }
        public static bool Raycast(Ray ray, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction triggers) =>
            Raycast(ray.origin, ray.direction, out hit, maxDistance, layerMask, triggers);
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction triggers) =>
            Sweep(start, 0, end - start, (end - start).magnitude, layerMask, triggers).Length > 0;
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction triggers) =>
            Sweep(origin, radius, direction, maxDistance, layerMask, triggers);

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction triggers) =>
            Candidates(layerMask, triggers).Where(c => (c.ClosestPoint(position) - position).magnitude <= radius).ToArray();

        /// <summary>Colliders within the radius of the segment, measured at points along it no further apart than half the radius.</summary>
        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask, QueryTriggerInteraction triggers)
        {
            int samples = 1 + (int)Math.Ceiling((point1 - point0).magnitude / Math.Max(radius * 0.5f, 0.01f));
            return Candidates(layerMask, triggers).Where(c => Enumerable.Range(0, samples + 1)
                .Select(i => Vector3.Lerp(point0, point1, i / (float)samples))
                .Any(p => (c.ClosestPoint(p) - p).magnitude <= radius)).ToArray();
        }

        /// <summary>How far and which way a sphere collider placed at the position must move to leave the other collider.</summary>
        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA, Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
        {
            direction = Vector3.zero; distance = 0;
            // Only a SphereCollider passed as colliderA produces a result; for any other shape the
            // method returns false. colliderB is taken where its own transform places it, so
            // positionB and rotationB are ignored. Unity's ComputePenetration handles the other
            // collider shapes and places colliderB at the pose it is given.
            if (!(colliderA is SphereCollider sphere)) return false;
            Vector3 center = positionA + rotationA * sphere.center;
            Vector3 closest = colliderB.ClosestPoint(center);
            Vector3 offset = center - closest;
            if (offset.magnitude >= sphere.radius) return false;
            if (offset.magnitude > 1e-5f) { direction = offset.normalized; distance = sphere.radius - offset.magnitude; return true; }
            // The centre is inside: leave through the nearest face.
            float best = float.MaxValue;
            foreach (var axis in new[] { Vector3.up, Vector3.down, Vector3.right, -Vector3.right, Vector3.forward, -Vector3.forward })
                if (colliderB.Cast(center + axis * 1000f, -axis, 0, out float d, out _) && 1000f - d < best) { best = 1000f - d; direction = axis; }
            distance = best + sphere.radius;
            return best < float.MaxValue;
        }
    }
}
