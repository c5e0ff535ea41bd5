// Stand-in for Unity's Physics queries, colliders and Rigidbody (raycasts are real; nothing is simulated): see README.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public Collider collider;
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;
        internal static readonly List<Collider> colliders = new List<Collider>();

        // Nearest hit on an enabled collider of an active GameObject in the mask; a ray starting inside a collider misses it.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers)
        {
            hitInfo = new RaycastHit();
            Vector3 d = direction.normalized;
            if (d == Vector3.zero) return false;
            float best = maxDistance;
            foreach (Collider c in colliders)
            {
                float t;
                Vector3 n;
                if ((layerMask & (1 << c.gameObject.layer)) == 0 || !c.enabled || !c.gameObject.activeInHierarchy) continue;
                if (!c.Raycast(origin, d, best, out t, out n)) continue;
                best = t;
                hitInfo = new RaycastHit { point = origin + d * t, normal = Vector3.Dot(n, d) > 0f ? -n : n, collider = c };
            }
            return hitInfo.collider != null;
        }

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers)
        {
            return Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask);
        }

        // Ray against the box lo..hi: entry distance t0, exit t1 and the entry axis.
        internal static bool Slab(Vector3 o, Vector3 d, Vector3 lo, Vector3 hi, out float t0, out float t1, out int axis)
        {
            t0 = float.NegativeInfinity;
            t1 = float.PositiveInfinity;
            axis = 0;
            for (int i = 0; i < 3; i++)
            {
                if (d[i] == 0f)
                {
                    if (o[i] < lo[i] || o[i] > hi[i]) return false;
                    continue;
                }
                float a = (lo[i] - o[i]) / d[i], b = (hi[i] - o[i]) / d[i];
                if (a > b)
                {
                    float s = a;
                    a = b;
                    b = s;
                }
                if (a > t0)
                {
                    t0 = a;
                    axis = i;
                }
                t1 = Math.Min(t1, b);
                if (t0 > t1) return false;
            }
            return true;
        }
    }

    public abstract class Collider : Component
    {
        public bool enabled = true;

        internal override void Added() { Physics.colliders.Add(this); }
        internal override void Removed() { Physics.colliders.Remove(this); }

        // World ray (unit direction) to a hit distance below max and a world normal (either side).
        internal abstract bool Raycast(Vector3 origin, Vector3 direction, float max, out float t, out Vector3 normal);

        // The world ray in local space: the same parameter t reaches the same point.
        internal void LocalRay(Vector3 origin, Vector3 direction, out Vector3 o, out Vector3 d)
        {
            o = transform.InverseTransformPoint(origin);
            d = transform.InverseTransformPoint(origin + direction) - o;
        }

        // World normal of the local plane through p spanned by a and b.
        internal Vector3 WorldNormal(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 w = transform.TransformPoint(p);
            return Vector3.Cross(transform.TransformPoint(p + a) - w, transform.TransformPoint(p + b) - w).normalized;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        internal override bool Raycast(Vector3 origin, Vector3 direction, float max, out float t, out Vector3 normal)
        {
            Vector3 o, d;
            float t1;
            int axis;
            normal = Vector3.zero;
            LocalRay(origin, direction, out o, out d);
            if (!Physics.Slab(o, d, center - size * 0.5f, center + size * 0.5f, out t, out t1, out axis) || t <= 0f || t > max) return false;
            Vector3 a = Vector3.zero, b = Vector3.zero;
            a[(axis + 1) % 3] = 1f;
            b[(axis + 2) % 3] = 1f;
            normal = WorldNormal(o + d * t, a, b);
            return true;
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;

        internal override bool Raycast(Vector3 origin, Vector3 direction, float max, out float t, out Vector3 normal)
        {
            Vector3 c = transform.TransformPoint(center), s = transform.lossyScale, oc = origin - c;
            float r = radius * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
            float b = Vector3.Dot(oc, direction), cc = Vector3.Dot(oc, oc) - r * r, disc = b * b - cc;
            t = -b - (float)Math.Sqrt(Math.Max(disc, 0f));
            normal = (origin + direction * t - c).normalized;
            return cc > 0f && disc >= 0f && t > 0f && t <= max;
        }
    }

    // Single-sided as in Unity: only front faces (clockwise seen from the ray) are hit.
    public class MeshCollider : Collider
    {
        public Mesh sharedMesh;

        internal override void Added()
        {
            base.Added();
            MeshFilter f = GetComponent<MeshFilter>();
            if (sharedMesh == null && f != null) sharedMesh = f.sharedMesh;
        }

        internal override bool Raycast(Vector3 origin, Vector3 direction, float max, out float t, out Vector3 normal)
        {
            t = max;
            normal = Vector3.zero;
            if (sharedMesh == null) return false;
            Vector3 o, d;
            float t0, t1;
            int axis;
            LocalRay(origin, direction, out o, out d);
            Bounds bb = sharedMesh.bounds;
            if (!Physics.Slab(o, d, bb.min, bb.max, out t0, out t1, out axis) || t1 < 0f || t0 > max) return false;
            Vector3 s = transform.lossyScale;
            float flip = s.x * s.y * s.z < 0f ? -1f : 1f;
            Vector3[] v = sharedMesh.vertexData;
            int[] tris = sharedMesh.AllTriangles();
            int hit = -1;
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                Vector3 v0 = v[tris[i]], e1 = v[tris[i + 1]] - v0, e2 = v[tris[i + 2]] - v0;
                Vector3 p = Vector3.Cross(d, e2);
                float det = Vector3.Dot(e1, p);
                if (det * flip <= 0f) continue;
                Vector3 so = o - v0, q = Vector3.Cross(so, e1);
                float u = Vector3.Dot(so, p) / det, w = Vector3.Dot(d, q) / det, th = Vector3.Dot(e2, q) / det;
                if (u < 0f || w < 0f || u + w > 1f || th <= 0f || th >= t) continue;
                t = th;
                hit = i;
            }
            if (hit < 0) return false;
            normal = WorldNormal(v[tris[hit]], v[tris[hit + 1]] - v[tris[hit]], v[tris[hit + 2]] - v[tris[hit]]);
            return true;
        }
    }

    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0,
        FreezePositionX = 2,
        FreezePositionY = 4,
        FreezePositionZ = 8,
        FreezePosition = 14,
        FreezeRotationX = 16,
        FreezeRotationY = 32,
        FreezeRotationZ = 64,
        FreezeRotation = 112,
        FreezeAll = 126
    }

    /// <summary>
    /// Rigidbody fields are only stored here: a body with useGravity set and isKinematic clear
    /// stays where it is, whereas Unity pulls it down each physics step and slows it by drag and
    /// angularDrag.
    /// </summary>
    public class Rigidbody : Component
    {
        public bool isKinematic;
        public bool useGravity = true;
        public RigidbodyConstraints constraints;
        public float drag;
        public float angularDrag = 0.05f;
    }
}
