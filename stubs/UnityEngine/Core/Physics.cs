// Stand-in for the Unity engine (not the real library): queries answer from the Box/Sphere/Capsule colliders that exist.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public struct LayerMask
    {
        int mask;
        public static implicit operator int(LayerMask m) => m.mask;
        public static implicit operator LayerMask(int i) => new LayerMask { mask = i };
        // Fixed layer table: Unity's built-in names plus the game layers the code names.
        static readonly string[] names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "Collide With Characters Only",
            "NoCollision", "Debris", "World", "CollideWithCharacterHullOnly", "Pickups", "Projectile", "Ragdoll", "Fake Actor", "Body", "Item", "Interactable",
            "BodyHitbox", "Hitbox", "Hurtbox", "PlayerBody", "EnemyBody", "Trigger", "PostProcess", "CameraCollision", "", "Noclip", "", "UI World" };
        public static int NameToLayer(string name) => string.IsNullOrEmpty(name) ? -1 : Array.IndexOf(names, name);
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
    }

    public abstract class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public abstract Bounds bounds { get; }
        // Nearest point of the (solid) collider to p; p itself when inside.
        public abstract Vector3 ClosestPoint(Vector3 p);
        // First entry of the ray into the shape grown by 'grow' (for sphere casts), as distance and outward normal.
        internal abstract bool Cast(Vector3 o, Vector3 d, float grow, out float t, out Vector3 n);
        internal float MaxScale { get { var s = transform.lossyScale; return Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z)); } }

        internal static bool SphereCast(Vector3 c, float r, Vector3 o, Vector3 d, out float t, out Vector3 n)
        {
            t = 0f; n = Vector3.zero;
            Vector3 m = o - c;
            float b = Vector3.Dot(m, d), cc = m.sqrMagnitude - r * r;
            if (cc <= 0f) return false;
            float disc = b * b - cc;
            if (b > 0f || disc < 0f) return false;
            t = -b - Mathf.Sqrt(disc);
            n = (o + d * t - c).normalized;
            return true;
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        Vector3 C => transform.TransformPoint(center);
        float R => radius * MaxScale;
        public override Bounds bounds => new Bounds(C, Vector3.one * (2f * R));
        public override Vector3 ClosestPoint(Vector3 p) { Vector3 d = p - C; return d.magnitude <= R ? p : C + d.normalized * R; }
        internal override bool Cast(Vector3 o, Vector3 d, float grow, out float t, out Vector3 n) => SphereCast(C, R + grow, o, d, out t, out n);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        Vector3 Half { get { var s = transform.lossyScale; return new Vector3(Mathf.Abs(s.x * size.x), Mathf.Abs(s.y * size.y), Mathf.Abs(s.z * size.z)) * 0.5f; } }
        public override Bounds bounds
        {
            get
            {
                Vector3 h = Half, c = transform.TransformPoint(center); Quaternion q = transform.rotation;
                Vector3 e = Vector3.zero;
                for (int i = 0; i < 3; i++)
                {
                    Vector3 ax = q * (i == 0 ? Vector3.right : i == 1 ? Vector3.up : Vector3.forward) * h[i];
                    e += new Vector3(Mathf.Abs(ax.x), Mathf.Abs(ax.y), Mathf.Abs(ax.z));
                }
                return new Bounds(c, e * 2f);
            }
        }
        public override Vector3 ClosestPoint(Vector3 p)
        {
            Quaternion q = transform.rotation; Vector3 c = transform.TransformPoint(center), h = Half;
            Vector3 l = Quaternion.Inverse(q) * (p - c);
            return c + q * new Vector3(Mathf.Clamp(l.x, -h.x, h.x), Mathf.Clamp(l.y, -h.y, h.y), Mathf.Clamp(l.z, -h.z, h.z));
        }
        // Slab test in the box's frame; the box is grown by 'grow' on every side (rounded corners approximated by square ones).
        internal override bool Cast(Vector3 o, Vector3 d, float grow, out float t, out Vector3 n)
        {
            t = 0f; n = Vector3.zero;
            Quaternion q = transform.rotation, qi = Quaternion.Inverse(q);
            Vector3 h = Half + Vector3.one * grow, lo = qi * (o - transform.TransformPoint(center)), ld = qi * d;
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity; int axis = -1;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(ld[i]) < 1e-9f) { if (lo[i] < -h[i] || lo[i] > h[i]) return false; continue; }
                float t1 = (-h[i] - lo[i]) / ld[i], t2 = (h[i] - lo[i]) / ld[i];
                if (t1 > t2) { float s = t1; t1 = t2; t2 = s; }
                if (t1 > tmin) { tmin = t1; axis = i; }
                if (t2 < tmax) tmax = t2;
                if (tmin > tmax) return false;
            }
            if (axis < 0 || tmin < 0f) return false;
            Vector3 ln = Vector3.zero; ln[axis] = -Mathf.Sign(ld[axis]);
            t = tmin; n = q * ln;
            return true;
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
        void Segment(out Vector3 a, out Vector3 b, out float r)
        {
            Vector3 s = transform.lossyScale, ax = direction == 0 ? Vector3.right : direction == 2 ? Vector3.forward : Vector3.up;
            float along = Mathf.Abs(s[direction]);
            r = radius * Mathf.Max(Mathf.Abs(s[(direction + 1) % 3]), Mathf.Abs(s[(direction + 2) % 3]));
            float half = Mathf.Max(0f, height * 0.5f * along - r);
            Vector3 c = transform.TransformPoint(center), w = transform.rotation * ax;
            a = c - w * half; b = c + w * half;
        }
        static Vector3 OnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a; float l = ab.sqrMagnitude;
            return l < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / l);
        }
        public override Bounds bounds { get { Segment(out var a, out var b, out float r); var bb = new Bounds(a, Vector3.one * 2f * r); bb.Encapsulate(b + Vector3.one * r); bb.Encapsulate(b - Vector3.one * r); return bb; } }
        public override Vector3 ClosestPoint(Vector3 p)
        {
            Segment(out var a, out var b, out float r);
            Vector3 s = OnSegment(a, b, p), d = p - s;
            return d.magnitude <= r ? p : s + d.normalized * r;
        }
        internal override bool Cast(Vector3 o, Vector3 d, float grow, out float t, out Vector3 n)
        {
            Segment(out var a, out var b, out float r);
            r += grow;
            t = float.PositiveInfinity; n = Vector3.zero;
            if ((o - OnSegment(a, b, o)).sqrMagnitude <= r * r) return false;
            if (SphereCast(a, r, o, d, out float ta, out var na) && ta < t) { t = ta; n = na; }
            if (SphereCast(b, r, o, d, out float tb, out var nb) && tb < t) { t = tb; n = nb; }
            // Cylinder body: solve |(o + d t - a) x w|^2 = r^2 on the part between the ends.
            Vector3 w = b - a; float len = w.magnitude;
            if (len > 1e-6f)
            {
                w /= len;
                Vector3 m = o - a, dp = d - w * Vector3.Dot(d, w), mp = m - w * Vector3.Dot(m, w);
                float qa = dp.sqrMagnitude, qb = 2f * Vector3.Dot(dp, mp), qc = mp.sqrMagnitude - r * r, disc = qb * qb - 4f * qa * qc;
                if (qa > 1e-12f && disc >= 0f)
                {
                    float tc = (-qb - Mathf.Sqrt(disc)) / (2f * qa), along = Vector3.Dot(m + d * tc, w);
                    if (tc >= 0f && along >= 0f && along <= len && tc < t) { t = tc; Vector3 hp = o + d * tc; n = (hp - (a + w * along)).normalized; }
                }
            }
            return !float.IsPositiveInfinity(t);
        }
    }

    public static class Physics
    {
        const int DefaultRaycastLayers = ~(1 << 2), AllLayers = -1;
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        /// <summary>
        /// UseGlobal is treated as Collide, so triggers are hit unless Ignore is passed; Unity
        /// reads Physics.queriesHitTriggers for UseGlobal, which is true by default.
        /// </summary>
        static IEnumerable<Collider> Colliders(int mask, QueryTriggerInteraction q) =>
            HostLoop.components.OfType<Collider>().Where(c => !c.destroyed && c.enabled && c.gameObject.activeInHierarchy
                && (mask & (1 << c.gameObject.layer)) != 0 && !(c.isTrigger && q == QueryTriggerInteraction.Ignore));

        // All entries of a ray (or of a sphere of radius r moving along it) into colliders, nearest first.
        static List<RaycastHit> Cast(Vector3 o, Vector3 dir, float r, float max, int mask, QueryTriggerInteraction q, bool keepStartOverlaps = false)
        {
            var hits = new List<RaycastHit>();
            float len = dir.magnitude;
            if (len < 1e-9f) return hits;
            Vector3 d = dir / len;
            foreach (var c in Colliders(mask, q))
            {
                // A sphere that starts inside a collider: skipped, or (SphereCastAll) a hit at distance 0 with zero point.
                if (r > 0f && (c.ClosestPoint(o) - o).sqrMagnitude <= r * r)
                {
                    if (keepStartOverlaps) hits.Add(new RaycastHit { point = Vector3.zero, normal = -d, distance = 0f, collider = c });
                    continue;
                }
                if (!c.Cast(o, d, r, out float t, out Vector3 n) || t > max) continue;
                Vector3 at = o + d * t;
                hits.Add(new RaycastHit { point = r > 0f ? c.ClosestPoint(at) : at, normal = n, distance = t, collider = c });
            }
            hits.Sort((x, y) => x.distance.CompareTo(y.distance));
            return hits;
        }
        static bool First(List<RaycastHit> h, out RaycastHit hit) { hit = h.Count > 0 ? h[0] : default; return h.Count > 0; }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, direction, 0f, maxDistance, layerMask, q).Count > 0;
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => First(Cast(origin, direction, 0f, maxDistance, layerMask, q), out hit);
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, direction, 0f, maxDistance, layerMask, q).ToArray();
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, direction, radius, maxDistance, layerMask, q, true).ToArray();
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Linecast(start, end, out _, layerMask, q);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hit, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => First(Cast(start, end - start, 0f, (end - start).magnitude, layerMask, q), out hit);
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hit, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => First(Cast(origin, direction, radius, maxDistance, layerMask, q), out hit);
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Colliders(layerMask, q).Where(c => (c.ClosestPoint(position) - position).sqrMagnitude <= radius * radius).ToArray();
        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Colliders(layerMask, q).Any(c => (c.ClosestPoint(position) - position).sqrMagnitude <= radius * radius);
    }
}
