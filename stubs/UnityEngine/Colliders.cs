// Stand-in for the engine's collision shapes (Collider, BoxCollider, SphereCollider, CapsuleCollider, MeshCollider, Mesh): real geometry for ray and closest-point queries.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public partial struct Ray
    {
        Vector3 m_direction;
        public Vector3 origin;
        public Vector3 direction { get => m_direction; set => m_direction = value.normalized; }
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; m_direction = direction.normalized; }
        public Vector3 GetPoint(float distance) => origin + m_direction * distance;
        public override string ToString() => $"Origin: {origin}, Dir: {m_direction}";
    }

    public partial struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
        public Transform transform => collider != null ? collider.transform : null;
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
    }

    /// <summary>A collision shape. Queries read the transform as it is now (there is no separate physics scene).</summary>
    public abstract partial class Collider : Component
    {
        bool m_enabled = true;
        public bool enabled { get => m_enabled; set => m_enabled = value; }
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => gameObject == null ? null : gameObject.GetComponentInParent<Rigidbody>();
        /// <summary>World-space axis-aligned box around the shape.</summary>
        public abstract Bounds bounds { get; }
        /// <summary>Nearest ray hit on the shape's surface within maxDistance (a ray starting inside a solid shape does not hit it).</summary>
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!RayBounds(bounds, ray, maxDistance)) return false;
            if (!RayShape(ray, maxDistance, out float distance, out Vector3 normal)) return false;
            hitInfo = new RaycastHit { point = ray.GetPoint(distance), normal = normal, distance = distance, collider = this };
            return true;
        }
        /// <summary>Nearest point of the shape to the position (the position itself when it lies inside a solid shape).</summary>
        public Vector3 ClosestPoint(Vector3 position) => Closest(position);

        internal abstract bool RayShape(Ray ray, float maxDistance, out float distance, out Vector3 normal);
        internal abstract Vector3 Closest(Vector3 position);
        internal bool Active => enabled && gameObject != null && gameObject.activeInHierarchy && !m_destroyed;

        internal static bool RayBounds(Bounds b, Ray ray, float maxDistance)
        {
            float tmin = 0f, tmax = maxDistance;
            for (int i = 0; i < 3; i++)
            {
                float o = ray.origin[i], d = ray.direction[i], lo = b.min[i], hi = b.max[i];
                if (Math.Abs(d) < 1e-9f) { if (o < lo || o > hi) return false; continue; }
                float t1 = (lo - o) / d, t2 = (hi - o) / d;
                if (t1 > t2) { float t = t1; t1 = t2; t2 = t; }
                tmin = Math.Max(tmin, t1); tmax = Math.Min(tmax, t2);
                if (tmin > tmax) return false;
            }
            return true;
        }

        internal static Bounds Around(Transform t, Vector3 localCenter, Vector3 localSize)
        {
            var b = new Bounds(t.TransformPoint(localCenter), Vector3.zero);
            Vector3 h = localSize * 0.5f;
            for (int i = 0; i < 8; i++)
                b.Encapsulate(t.TransformPoint(localCenter + new Vector3((i & 1) == 0 ? -h.x : h.x, (i & 2) == 0 ? -h.y : h.y, (i & 4) == 0 ? -h.z : h.z)));
            return b;
        }

        internal static float MaxAbs(Vector3 v) => Math.Max(Math.Abs(v.x), Math.Max(Math.Abs(v.y), Math.Abs(v.z)));

        internal static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a; float lengthSq = Vector3.Dot(ab, ab);
            if (lengthSq < 1e-12f) return a;
            return a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / lengthSq);
        }

        /// <summary>Ray against a sphere; outside starts only.</summary>
        internal static bool RaySphere(Ray ray, Vector3 center, float radius, float maxDistance, out float distance)
        {
            distance = 0f;
            Vector3 m = ray.origin - center;
            float c = Vector3.Dot(m, m) - radius * radius;
            if (c <= 0f) return false;
            float b = Vector3.Dot(m, ray.direction);
            if (b > 0f) return false;
            float disc = b * b - c;
            if (disc < 0f) return false;
            distance = -b - (float)Math.Sqrt(disc);
            return distance <= maxDistance;
        }
    }

    public partial class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        /// <summary>
        /// Like every shape's bounds in this stub, this is computed even when the collider is
        /// disabled or its object is inactive. Unity returns an empty box in those cases.
        /// </summary>
        public override Bounds bounds => Around(transform, center, size);
        internal override bool RayShape(Ray ray, float maxDistance, out float distance, out Vector3 normal)
        {
            distance = 0f; normal = Vector3.zero;
            Transform t = transform;
            Vector3 o = t.InverseTransformPoint(ray.origin) - center;
            Vector3 e = t.InverseTransformPoint(ray.GetPoint(1f)) - center - o;
            Vector3 h = size * 0.5f;
            if (Math.Abs(o.x) <= h.x && Math.Abs(o.y) <= h.y && Math.Abs(o.z) <= h.z) return false;
            float tmin = 0f, tmax = float.PositiveInfinity; int axis = -1; float sign = 0f;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(e[i]) < 1e-9f) { if (Math.Abs(o[i]) > h[i]) return false; continue; }
                float t1 = (-h[i] - o[i]) / e[i], t2 = (h[i] - o[i]) / e[i];
                float s = -1f;
                if (t1 > t2) { float tmp = t1; t1 = t2; t2 = tmp; s = 1f; }
                if (t1 > tmin) { tmin = t1; axis = i; sign = s; }
                tmax = Math.Min(tmax, t2);
                if (tmin > tmax) return false;
            }
            if (axis < 0 || tmin > maxDistance) return false;
            distance = tmin;
            Vector3 n = Vector3.zero; n[axis] = sign;
            normal = t.TransformDirection(n).normalized;
            return true;
        }
        internal override Vector3 Closest(Vector3 position)
        {
            Vector3 p = transform.InverseTransformPoint(position) - center, h = size * 0.5f;
            return transform.TransformPoint(center + new Vector3(Mathf.Clamp(p.x, -h.x, h.x), Mathf.Clamp(p.y, -h.y, h.y), Mathf.Clamp(p.z, -h.z, h.z)));
        }
    }

    public partial class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        float WorldRadius => radius * MaxAbs(transform.lossyScale);
        public override Bounds bounds => new Bounds(transform.TransformPoint(center), Vector3.one * WorldRadius * 2f);
        internal override bool RayShape(Ray ray, float maxDistance, out float distance, out Vector3 normal)
        {
            Vector3 c = transform.TransformPoint(center);
            normal = Vector3.zero;
            if (!RaySphere(ray, c, WorldRadius, maxDistance, out distance)) return false;
            normal = (ray.GetPoint(distance) - c).normalized;
            return true;
        }
        internal override Vector3 Closest(Vector3 position)
        {
            Vector3 c = transform.TransformPoint(center), d = position - c;
            float r = WorldRadius;
            return d.sqrMagnitude <= r * r ? position : c + d.normalized * r;
        }
    }

    public partial class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        /// <summary>Axis of the capsule: 0 = x, 1 = y, 2 = z.</summary>
        public int direction { get; set; } = 1;

        void World(out Vector3 a, out Vector3 b, out float r)
        {
            Vector3 s = transform.lossyScale;
            float axisScale = Math.Abs(s[direction]);
            float other = 0f;
            for (int i = 0; i < 3; i++) if (i != direction) other = Math.Max(other, Math.Abs(s[i]));
            r = radius * other;
            float half = Math.Max(height * axisScale * 0.5f - r, 0f);
            Vector3 axis = Vector3.zero; axis[direction] = 1f;
            Vector3 c = transform.TransformPoint(center), w = transform.TransformDirection(axis).normalized;
            a = c - w * half; b = c + w * half;
        }

        public override Bounds bounds
        {
            get
            {
                World(out Vector3 a, out Vector3 b, out float r);
                var box = new Bounds(a, Vector3.one * r * 2f);
                box.Encapsulate(new Bounds(b, Vector3.one * r * 2f));
                return box;
            }
        }

        internal override bool RayShape(Ray ray, float maxDistance, out float distance, out Vector3 normal)
        {
            World(out Vector3 a, out Vector3 b, out float r);
            distance = float.PositiveInfinity; normal = Vector3.zero;
            if ((ClosestOnSegment(a, b, ray.origin) - ray.origin).sqrMagnitude <= r * r) return false;
            bool hit = false;
            if (RaySphere(ray, a, r, maxDistance, out float ta)) { distance = ta; hit = true; }
            if (RaySphere(ray, b, r, maxDistance, out float tb) && tb < distance) { distance = tb; hit = true; }
            // The cylinder between the caps.
            Vector3 axis = b - a; float len = axis.magnitude;
            if (len > 1e-6f)
            {
                Vector3 w = axis / len;
                Vector3 m = ray.origin - a;
                Vector3 dPerp = ray.direction - w * Vector3.Dot(ray.direction, w), mPerp = m - w * Vector3.Dot(m, w);
                float qa = Vector3.Dot(dPerp, dPerp), qb = 2f * Vector3.Dot(dPerp, mPerp), qc = Vector3.Dot(mPerp, mPerp) - r * r;
                float disc = qb * qb - 4f * qa * qc;
                if (qa > 1e-12f && disc >= 0f)
                {
                    float t = (-qb - (float)Math.Sqrt(disc)) / (2f * qa);
                    float along = Vector3.Dot(m + ray.direction * t, w);
                    if (t >= 0f && t <= maxDistance && along >= 0f && along <= len && t < distance) { distance = t; hit = true; }
                }
            }
            if (!hit) return false;
            Vector3 p = ray.GetPoint(distance);
            normal = (p - ClosestOnSegment(a, b, p)).normalized;
            return true;
        }

        internal override Vector3 Closest(Vector3 position)
        {
            World(out Vector3 a, out Vector3 b, out float r);
            Vector3 c = ClosestOnSegment(a, b, position), d = position - c;
            return d.sqrMagnitude <= r * r ? position : c + d.normalized * r;
        }
    }

    public partial class Mesh : Object
    {
        Vector3[] m_vertices = Array.Empty<Vector3>();
        int[] m_triangles = Array.Empty<int>();
        public Bounds bounds { get; set; }
        /// <summary>
        /// In this stub, setting vertices recalculates bounds, but setting triangles does not.
        /// Unity recalculates the bounding volume when a triangle array is assigned.
        /// </summary>
        public Vector3[] vertices { get => (Vector3[])m_vertices.Clone(); set { m_vertices = value == null ? Array.Empty<Vector3>() : (Vector3[])value.Clone(); RecalculateBounds(); } }
        public int[] triangles { get => (int[])m_triangles.Clone(); set => m_triangles = value == null ? Array.Empty<int>() : (int[])value.Clone(); }
        public int vertexCount => m_vertices.Length;
        internal Vector3[] RawVertices => m_vertices;
        internal int[] RawTriangles => m_triangles;
        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        /// <summary>
        /// The submesh argument is ignored in this stub, and the list replaces every triangle of
        /// the mesh. Unity keeps a separate triangle list for each submesh.
        /// </summary>
        public void SetTriangles(List<int> inTriangles, int submesh) => triangles = inTriangles.ToArray();
        public void Clear() { m_vertices = Array.Empty<Vector3>(); m_triangles = Array.Empty<int>(); bounds = default; }
        public void RecalculateBounds()
        {
            if (m_vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(m_vertices[0], Vector3.zero);
            foreach (Vector3 v in m_vertices) b.Encapsulate(v);
            bounds = b;
        }
    }

    /// <summary>A collider made of a mesh's triangles (surface only: a point inside a closed mesh is not "in" it).</summary>
    public partial class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// Unlike Unity, where a convex mesh collider uses the mesh's convex hull, this stub
        /// ignores the flag, and queries always test the mesh's own triangles.
        /// </summary>
        public bool convex { get; set; }
        public override Bounds bounds => sharedMesh == null ? new Bounds(transform.position, Vector3.zero) : Around(transform, sharedMesh.bounds.center, sharedMesh.bounds.size);

        internal override bool RayShape(Ray ray, float maxDistance, out float distance, out Vector3 normal)
        {
            distance = float.PositiveInfinity; normal = Vector3.zero;
            if (sharedMesh == null) return false;
            Vector3[] v = sharedMesh.RawVertices; int[] tri = sharedMesh.RawTriangles;
            // Triangles are tested in the mesh's own space; distances are measured back in world space.
            Transform t = transform;
            float length = Math.Min(maxDistance, 1e6f);
            Vector3 o = t.InverseTransformPoint(ray.origin), end = t.InverseTransformPoint(ray.GetPoint(length));
            Vector3 d = end - o;
            float best = float.PositiveInfinity; int bestTri = -1;
            for (int i = 0; i + 2 < tri.Length; i += 3)
            {
                Vector3 p0 = v[tri[i]], e1 = v[tri[i + 1]] - p0, e2 = v[tri[i + 2]] - p0;
                Vector3 pv = Vector3.Cross(d, e2);
                float det = Vector3.Dot(e1, pv);
                if (Math.Abs(det) < 1e-12f) continue;
                float inv = 1f / det;
                Vector3 tv = o - p0;
                float u = Vector3.Dot(tv, pv) * inv;
                if (u < 0f || u > 1f) continue;
                Vector3 qv = Vector3.Cross(tv, e1);
                float w = Vector3.Dot(d, qv) * inv;
                if (w < 0f || u + w > 1f) continue;
                float s = Vector3.Dot(e2, qv) * inv;
                if (s < 0f || s > 1f || s >= best) continue;
                best = s; bestTri = i;
            }
            if (bestTri < 0) return false;
            distance = best * length;
            Vector3 a = t.TransformPoint(v[tri[bestTri]]), b = t.TransformPoint(v[tri[bestTri + 1]]), c = t.TransformPoint(v[tri[bestTri + 2]]);
            normal = Vector3.Cross(b - a, c - a).normalized;
            // This stub hits triangles from both sides and turns the normal to face the ray.
            // Unity's default setting, Physics.queriesHitBackfaces = false, makes raycasts against
            // mesh colliders skip back faces.
            if (Vector3.Dot(normal, ray.direction) > 0f) normal = -normal;
            return true;
        }

        internal override Vector3 Closest(Vector3 position)
        {
            if (sharedMesh == null) return transform.position;
            Vector3[] v = sharedMesh.RawVertices; int[] tri = sharedMesh.RawTriangles;
            Vector3 best = transform.position; float bestSq = float.PositiveInfinity;
            for (int i = 0; i + 2 < tri.Length; i += 3)
            {
                Vector3 q = ClosestOnTriangle(position, transform.TransformPoint(v[tri[i]]), transform.TransformPoint(v[tri[i + 1]]), transform.TransformPoint(v[tri[i + 2]]));
                float sq = (q - position).sqrMagnitude;
                if (sq < bestSq) { bestSq = sq; best = q; }
            }
            return best;
        }

        internal static Vector3 ClosestOnTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 ab = b - a, ac = c - a, ap = p - a;
            float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
            if (d1 <= 0f && d2 <= 0f) return a;
            Vector3 bp = p - b; float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
            if (d3 >= 0f && d4 <= d3) return b;
            float vc = d1 * d4 - d3 * d2;
            if (vc <= 0f && d1 >= 0f && d3 <= 0f) return a + ab * (d1 / (d1 - d3));
            Vector3 cp = p - c; float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
            if (d6 >= 0f && d5 <= d6) return c;
            float vb = d5 * d2 - d1 * d6;
            if (vb <= 0f && d2 >= 0f && d6 <= 0f) return a + ac * (d2 / (d2 - d6));
            float va = d3 * d6 - d5 * d4;
            if (va <= 0f && d4 - d3 >= 0f && d5 - d6 >= 0f) return b + (c - b) * ((d4 - d3) / (d4 - d3 + (d5 - d6)));
            float denom = 1f / (va + vb + vc);
            return a + ab * (vb * denom) + ac * (vc * denom);
        }
    }
}
