/* Stand-in for Unity physics: colliders (box, sphere, capsule) as shapes placed by their transforms, Rigidbody as a
   data holder, layers by a fixed table of the game's layer names, and Physics queries (Raycast, RaycastAll,
   Linecast, OverlapSphereNonAlloc, CheckCapsule) that test the enabled colliders on active objects. */
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct LayerMask
    {
        /// <summary>The game's layers by number (names not listed are unknown and give -1).</summary>
        private static readonly string[] s_names =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect", "character",
            "piece", "terrain", "item", "ghost", "character_trigger", "static_solid", "piece_nonsolid",
            "character_ghost", "hitbox", "skybox", "Default_small", "WaterVolume", "weapon", "blocker",
            "pathblocker", "viewblock", "character_net", "character_noenv", "vehicle", "", "", "smoke",
        };

        public int value;
        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int value) => new LayerMask { value = value };

        public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(s_names, layerName);
        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames)
            {
                int layer = NameToLayer(n);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        public Collider collider;
        public Transform transform => collider != null ? collider.transform : null;
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
    }

    public class Rigidbody : Component
    {
        public Vector3 linearVelocity;
        public bool isKinematic;
        public bool useGravity = true;
        public Vector3 position { get => transform.position; set => transform.position = value; }
    }

    /// <summary>A shape for the physics queries; its world place follows its transform.</summary>
    public abstract class Collider : Component
    {
        private bool m_enabled = true;
        public bool enabled { get => m_enabled; set => m_enabled = value; }
        internal override bool IsEnabled => m_enabled;
        public bool isTrigger;
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        /// <summary>
        /// Takes the box of the transformed local corners, so a sphere under uneven or rotated
        /// scale gets a stretched box: radius 0.5 at scale (2,1,1) gives extents (1, 0.5, 0.5)
        /// here, while Unity's sphere uses the largest scale on every axis and gives 1 on each.
        /// </summary>
        public Bounds bounds
        {
            get
            {
                var b = new Bounds(ClosestPoint(transform.position), Vector3.zero);
                foreach (Vector3 c in LocalCorners()) b.Encapsulate(transform.TransformPoint(c));
                return b;
            }
        }

        /// <summary>The point of the shape nearest to position (position itself when inside).</summary>
        public abstract Vector3 ClosestPoint(Vector3 position);
        /// <summary>Where a ray enters the shape: distance along the (unit) direction and the surface normal.</summary>
        internal abstract bool Intersect(Vector3 origin, Vector3 dir, out float distance, out Vector3 normal);
        internal abstract IEnumerable<Vector3> LocalCorners();

        internal static IEnumerable<Vector3> BoxCorners(Vector3 center, Vector3 half)
        {
            for (int i = 0; i < 8; i++)
                yield return center + new Vector3((i & 1) == 0 ? -half.x : half.x, (i & 2) == 0 ? -half.y : half.y, (i & 4) == 0 ? -half.z : half.z);
        }

        internal float MaxScale { get { Vector3 s = transform.lossyScale; return Mathf.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z))); } }

        /// <summary>Ray against a world sphere.</summary>
        internal static bool RaySphere(Vector3 o, Vector3 d, Vector3 c, float r, out float t)
        {
            Vector3 oc = o - c;
            float b = Vector3.Dot(oc, d), cc = oc.sqrMagnitude - r * r;
            t = 0f;
            if (cc <= 0f) return true;
            float disc = b * b - cc;
            if (disc < 0f || b > 0f) return false;
            t = -b - (float)Math.Sqrt(disc);
            return true;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center = Vector3.zero;
        public Vector3 size = Vector3.one;

        public override Vector3 ClosestPoint(Vector3 position)
        {
            Vector3 p = transform.InverseTransformPoint(position) - center, h = size * 0.5f;
            p = new Vector3(Mathf.Clamp(p.x, -h.x, h.x), Mathf.Clamp(p.y, -h.y, h.y), Mathf.Clamp(p.z, -h.z, h.z));
            return transform.TransformPoint(p + center);
        }

        internal override bool Intersect(Vector3 origin, Vector3 dir, out float distance, out Vector3 normal)
        {
            // Slab test in the box's local space; the hit point is carried back to the world.
            Vector3 o = transform.InverseTransformPoint(origin) - center;
            Vector3 d = transform.InverseTransformPoint(origin + dir) - center - o;
            Vector3 h = size * 0.5f;
            float tMin = 0f, tMax = float.MaxValue;
            int axis = -1; float sign = 0f;
            for (int i = 0; i < 3; i++)
            {
                float oi = i == 0 ? o.x : i == 1 ? o.y : o.z, di = i == 0 ? d.x : i == 1 ? d.y : d.z, hi = i == 0 ? h.x : i == 1 ? h.y : h.z;
                if (Math.Abs(di) < 1e-8f) { if (oi < -hi || oi > hi) { distance = 0f; normal = Vector3.zero; return false; } continue; }
                float t1 = (-hi - oi) / di, t2 = (hi - oi) / di;
                float s = -1f;
                if (t1 > t2) { (t1, t2) = (t2, t1); s = 1f; }
                if (t1 > tMin) { tMin = t1; axis = i; sign = s; }
                tMax = Math.Min(tMax, t2);
                if (tMin > tMax) { distance = 0f; normal = Vector3.zero; return false; }
            }
            Vector3 local = axis == 0 ? new Vector3(sign, 0f, 0f) : axis == 1 ? new Vector3(0f, sign, 0f) : axis == 2 ? new Vector3(0f, 0f, sign) : -dir;
            normal = axis < 0 ? -dir : (transform.rotation * local).normalized;
            distance = Vector3.Distance(origin, transform.TransformPoint(o + d * tMin + center));
            return true;
        }

        internal override IEnumerable<Vector3> LocalCorners() => BoxCorners(center, size * 0.5f);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center = Vector3.zero;
        public float radius = 0.5f;
        private Vector3 WorldCenter => transform.TransformPoint(center);
        private float WorldRadius => radius * MaxScale;

        public override Vector3 ClosestPoint(Vector3 position)
        {
            Vector3 c = WorldCenter, d = position - c;
            return d.magnitude <= WorldRadius ? position : c + d.normalized * WorldRadius;
        }

        internal override bool Intersect(Vector3 origin, Vector3 dir, out float distance, out Vector3 normal)
        {
            bool hit = RaySphere(origin, dir, WorldCenter, WorldRadius, out distance);
            normal = hit ? (origin + dir * distance - WorldCenter).normalized : Vector3.zero;
            return hit;
        }

        internal override IEnumerable<Vector3> LocalCorners() => BoxCorners(center, Vector3.one * radius);
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center = Vector3.zero;
        public float radius = 0.5f;
        public float height = 2f;
        /// <summary>The axis the capsule lies along: 0 X, 1 Y, 2 Z.</summary>
        public int direction = 1;

        /// <summary>
        /// Uses the largest of all three scale axes, so stretching the capsule along its length
        /// also widens it: radius 0.5 at scale (1,3,1) with direction 1 is 1.5 here, while Unity
        /// scales the radius only by the two axes across the capsule and keeps 0.5.
        /// </summary>
        private float WorldRadius => radius * MaxScale;

        /// <summary>The two centres of the end spheres, in world space.</summary>
        private void Segment(out Vector3 a, out Vector3 b)
        {
            Vector3 axis = direction == 0 ? Vector3.right : direction == 2 ? Vector3.forward : Vector3.up;
            Vector3 s = transform.lossyScale;
            float axisScale = Math.Abs(direction == 0 ? s.x : direction == 2 ? s.z : s.y);
            float half = Math.Max(0f, height * 0.5f * axisScale - WorldRadius);
            Vector3 c = transform.TransformPoint(center), w = (transform.rotation * axis).normalized;
            a = c - w * half;
            b = c + w * half;
        }

        internal static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a;
            float len = ab.sqrMagnitude;
            return len < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / len);
        }

        public override Vector3 ClosestPoint(Vector3 position)
        {
            Segment(out Vector3 a, out Vector3 b);
            Vector3 c = ClosestOnSegment(a, b, position), d = position - c;
            return d.magnitude <= WorldRadius ? position : c + d.normalized * WorldRadius;
        }

        internal override bool Intersect(Vector3 origin, Vector3 dir, out float distance, out Vector3 normal)
        {
            Segment(out Vector3 a, out Vector3 b);
            float r = WorldRadius;
            distance = float.MaxValue;
            // The side (an infinite cylinder clipped to the segment), then the two end spheres.
            Vector3 ab = b - a, ao = origin - a;
            float abLen2 = ab.sqrMagnitude;
            if (abLen2 > 1e-12f)
            {
                float abd = Vector3.Dot(ab, dir), abao = Vector3.Dot(ab, ao);
                float qa = abLen2 - abd * abd, qb = abLen2 * Vector3.Dot(ao, dir) - abao * abd, qc = abLen2 * ao.sqrMagnitude - abao * abao - r * r * abLen2;
                float disc = qb * qb - qa * qc;
                if (qa > 1e-12f && disc >= 0f)
                {
                    float t = (-qb - (float)Math.Sqrt(disc)) / qa, y = abao + t * abd;
                    if (t >= 0f && y > 0f && y < abLen2) distance = t;
                    else if (qc <= 0f && abao > 0f && abao < abLen2) distance = 0f;
                }
            }
            foreach (Vector3 end in new[] { a, b })
                if (RaySphere(origin, dir, end, r, out float ts) && ts < distance) distance = ts;
            if (distance == float.MaxValue) { normal = Vector3.zero; return false; }
            Vector3 p = origin + dir * distance;
            normal = (p - ClosestOnSegment(a, b, p)).normalized;
            return true;
        }

        internal override IEnumerable<Vector3> LocalCorners()
        {
            Vector3 axis = direction == 0 ? Vector3.right : direction == 2 ? Vector3.forward : Vector3.up;
            Vector3 half = Vector3.one * radius + axis * Math.Max(0f, height * 0.5f - radius);
            return BoxCorners(center, half);
        }
    }

    public static class Physics
    {
        /// <summary>Unity's default: every layer but "Ignore Raycast".</summary>
        public const int DefaultRaycastLayers = ~4;

        /// <summary>
        /// UseGlobal is treated like Collide, matching Unity only while Physics.queriesHitTriggers
        /// holds its default of true; this stub has no such setting.
        /// </summary>
        private static IEnumerable<Collider> Live(int layerMask, QueryTriggerInteraction q) =>
            Object.s_colliders.ToList().Where(c => c.enabled && c.gameObject.activeInHierarchy
                && (layerMask & (1 << c.gameObject.layer)) != 0
                && (!c.isTrigger || q != QueryTriggerInteraction.Ignore));

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 dir = direction.normalized;
            var hits = new List<RaycastHit>();
            if (dir == Vector3.zero) return hits.ToArray();
            // As in Unity, a ray meets no collider that it starts inside.
            foreach (Collider c in Live(layerMask, queryTriggerInteraction))
                if ((c.ClosestPoint(origin) - origin).sqrMagnitude > 1e-10f && c.Intersect(origin, dir, out float d, out Vector3 n) && d <= maxDistance)
                    hits.Add(new RaycastHit { point = origin + dir * d, normal = n, distance = d, collider = c });
            return hits.ToArray();
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            RaycastHit[] hits = RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.OrderBy(h => h.distance).FirstOrDefault();
            return hits.Length > 0;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction).Length > 0;

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(start, end - start, (end - start).magnitude, layerMask, queryTriggerInteraction);

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = ~0,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Live(layerMask, queryTriggerInteraction).Where(c => Vector3.Distance(c.ClosestPoint(position), position) <= radius).ToArray();

        /// <summary>Fills results with the colliders that touch the sphere (as many as fit) and gives their count.</summary>
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = ~0,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            int n = 0;
            foreach (Collider c in OverlapSphere(position, radius, layerMask, queryTriggerInteraction))
            {
                if (n >= results.Length) break;
                results[n++] = c;
            }
            return n;
        }

        /// <summary>Whether any collider touches the capsule from start to end (sphere centres) of that radius,
        /// tested at points along its axis no more than half a radius apart.</summary>
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            int steps = Math.Max(1, Mathf.CeilToInt(Vector3.Distance(start, end) / Math.Max(radius * 0.5f, 0.01f)));
            foreach (Collider c in Live(layerMask, queryTriggerInteraction))
                for (int i = 0; i <= steps; i++)
                {
                    Vector3 p = Vector3.Lerp(start, end, i / (float)steps);
                    if (Vector3.Distance(c.ClosestPoint(p), p) <= radius) return true;
                }
            return false;
        }
    }
}
