// Stand-in for the engine's capsule, sphere and box queries (CheckCapsule, CheckBox, OverlapCapsuleNonAlloc, CapsuleCast, SphereCast, BoxCast, ComputePenetration), answered from the colliders that exist.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public static partial class Physics
    {
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            foreach (Collider c in Colliders(layerMask, queryTriggerInteraction))
                if (c.CapsuleOverlaps(start, end, radius)) return true;
            return false;
        }

        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            int n = 0;
            foreach (Collider c in Colliders(layerMask, queryTriggerInteraction))
            {
                if (n >= results.Length) break;
                if (c.CapsuleOverlaps(point0, point1, radius)) results[n++] = c;
            }
            return n;
        }

        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var box = new OrientedBox(center, halfExtents, orientation);
            foreach (Collider c in Colliders(layerMask, queryTriggerInteraction))
                if (c.BoxOverlaps(box)) return true;
            return false;
        }

        public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Sweep(point1, point2, radius, direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Sweep(point1, point2, radius, direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Sweep(origin, origin, radius, direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        /// <summary>
        /// Moves the box along the direction in steps no longer than a quarter of its thinnest side (at most 5 cm) and reports
        /// the first collider it touches; colliders it touches where it starts are not reported.
        /// </summary>
        public static bool BoxCast(Vector3 center, Vector3 halfExtents, Vector3 direction, out RaycastHit hitInfo, Quaternion orientation, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            direction = direction.normalized;
            if (direction == Vector3.zero || !(maxDistance >= 0f)) return false;
            // Casts here never reach past 1000 units, even with the default infinite maxDistance;
            // Unity's casts have no such limit.
            maxDistance = Math.Min(maxDistance, 1000f);
            var start = new OrientedBox(center, halfExtents, orientation);
            var candidates = new List<Collider>();
            foreach (Collider c in Colliders(layerMask, queryTriggerInteraction))
                if (!c.BoxOverlaps(start)) candidates.Add(c);
            // The step is half the thinnest half-extent, clamped to 0.5–5 cm, so half-extents of
            // 0.04 give 2 cm steps. A collider thinner than a step can fall between two samples
            // and be missed, where Unity's exact sweep would hit it.
            float step = Math.Max(0.005f, Math.Min(0.05f, Math.Min(halfExtents.x, Math.Min(halfExtents.y, halfExtents.z)) * 0.5f));
            float previous = 0f;
            for (float t = step; previous < maxDistance; t += step)
            {
                t = Math.Min(t, maxDistance);
                var moved = new OrientedBox(center + direction * t, halfExtents, orientation);
                foreach (Collider c in candidates)
                {
                    if (!c.BoxOverlaps(moved)) continue;
                    // The contact lies between the last clear step and this one.
                    float clear = previous, touching = t;
                    // Eight halvings leave the reported distance within step / 256 beyond the true
                    // contact, so 2 cm steps give under 0.1 mm; Unity reports the exact contact
                    // distance.
                    for (int i = 0; i < 8; i++)
                    {
                        float mid = (clear + touching) * 0.5f;
                        if (c.BoxOverlaps(new OrientedBox(center + direction * mid, halfExtents, orientation))) touching = mid; else clear = mid;
                    }
                    Vector3 at = center + direction * touching;
                    Vector3 point = c.ClosestPoint(at);
                    hitInfo = new RaycastHit { point = point, normal = Normal(at, point, direction), distance = touching, collider = c };
                    return true;
                }
                previous = t;
            }
            return false;
        }

        /// <summary>How far and which way the first collider (at the given pose) must move to stop overlapping the second.</summary>
        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA, Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
        {
            direction = Vector3.zero; distance = 0f;
            // Only a sphere or capsule colliderA gives an answer here, and any other shape returns
            // false; Unity also computes penetration for other collider types.
            if (colliderA == null || colliderB == null || !colliderA.PoseShape(positionA, rotationA, out Vector3 a, out Vector3 b, out float r)) return false;
            // positionB and rotationB are ignored, so colliderB is measured where its transform
            // places it now, whereas Unity places it at the given pose.
            float t = colliderB.NearestOnSegment(a, b);
            Vector3 p = a + (b - a) * t;
            Vector3 q = colliderB.NearestPoint(p);
            Vector3 d = p - q;
            float gap = d.magnitude;
            if (gap > 1e-5f)
            {
                if (gap >= r) return false;
                direction = d / gap;
                distance = r - gap;
                return true;
            }
            // The core is inside the second collider: out the way away from its centre, as deep as the way back to its surface.
            Vector3 away = p - colliderB.bounds.center;
            away = away.sqrMagnitude < 1e-8f ? Vector3.up : away.normalized;
            float span = colliderB.bounds.extents.magnitude * 2f + r + 1f;
            float depth = colliderB.Raycast(new Ray(p + away * span, -away), out RaycastHit exit, span) ? span - exit.distance : 0f;
            direction = away;
            distance = depth + r;
            return true;
        }

        static Vector3 Normal(Vector3 from, Vector3 point, Vector3 direction)
        {
            Vector3 n = from - point;
            return n.sqrMagnitude > 1e-10f ? n.normalized : -direction;
        }

        /// <summary>
        /// A capsule (a sphere when both points agree) swept along the direction: each collider it does not touch at the start
        /// is approached by the gap between them until they touch (conservative advancement).
        /// </summary>
        static bool Sweep(Vector3 point1, Vector3 point2, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction triggers)
        {
            hitInfo = default;
            direction = direction.normalized;
            if (direction == Vector3.zero || !(maxDistance >= 0f)) return false;
            // Capsule and sphere casts share the 1000-unit cap of BoxCast.
            maxDistance = Math.Min(maxDistance, 1000f);
            var swept = new Bounds(point1, Vector3.zero);
            swept.Encapsulate(point2); swept.Encapsulate(point1 + direction * maxDistance); swept.Encapsulate(point2 + direction * maxDistance);
            swept.Expand(radius * 2f + 0.02f);
            float best = float.PositiveInfinity; Collider bestCollider = null;
            foreach (Collider c in Colliders(layerMask, triggers))
            {
                if (!c.bounds.Intersects(swept) || c.CapsuleOverlaps(point1, point2, radius)) continue;
                float t = 0f;
                // A collider not reached within 256 advancing steps counts as missed; Unity's
                // sweep has no such step limit.
                for (int i = 0; i < 256 && t <= maxDistance && t < best; i++)
                {
                    Vector3 offset = direction * t;
                    float gap = c.CapsuleGap(point1 + offset, point2 + offset, radius, swept);
                    if (gap <= 1e-3f) { best = t; bestCollider = c; break; }
                    t += gap;
                }
            }
            if (bestCollider == null) return false;
            Vector3 a = point1 + direction * best, b = point2 + direction * best;
            float s = bestCollider.NearestOnSegment(a, b);
            Vector3 core = a + (b - a) * s;
            Vector3 point = bestCollider.NearestPoint(core);
            hitInfo = new RaycastHit { point = point, normal = Normal(core, point, direction), distance = best, collider = bestCollider };
            return true;
        }
    }

    /// <summary>A box placed in the world: its centre, half sizes along its own axes, and its rotation.</summary>
    internal readonly struct OrientedBox
    {
        internal readonly Vector3 Center, Half, X, Y, Z;

        internal OrientedBox(Vector3 center, Vector3 half, Quaternion rotation)
        {
            Center = center;
            Half = new Vector3(Math.Abs(half.x), Math.Abs(half.y), Math.Abs(half.z));
            X = rotation * Vector3.right; Y = rotation * Vector3.up; Z = rotation * Vector3.forward;
        }

        internal OrientedBox(Vector3 center, Vector3 half, Vector3 x, Vector3 y, Vector3 z)
        {
            Center = center; Half = half; X = x; Y = y; Z = z;
        }

        internal Vector3 Axis(int i) => i == 0 ? X : i == 1 ? Y : Z;

        internal Vector3 Closest(Vector3 p)
        {
            Vector3 d = p - Center;
            return Center + X * Mathf.Clamp(Vector3.Dot(d, X), -Half.x, Half.x) + Y * Mathf.Clamp(Vector3.Dot(d, Y), -Half.y, Half.y) + Z * Mathf.Clamp(Vector3.Dot(d, Z), -Half.z, Half.z);
        }

        internal float Radius(Vector3 axis) => Half.x * Math.Abs(Vector3.Dot(X, axis)) + Half.y * Math.Abs(Vector3.Dot(Y, axis)) + Half.z * Math.Abs(Vector3.Dot(Z, axis));

        internal Bounds Bounds
        {
            get
            {
                var extents = new Vector3(Radius(Vector3.right), Radius(Vector3.up), Radius(Vector3.forward));
                return new Bounds(Center, extents * 2f);
            }
        }
    }

    internal static partial class ShapeMath
    {
        /// <summary>The parameter (0..1) along a segment of the smallest value of a convex function of the point.</summary>
        internal static float Minimize(Vector3 a, Vector3 b, Func<Vector3, float> distance)
        {
            float lo = 0f, hi = 1f;
            for (int i = 0; i < 40 && hi - lo > 1e-5f; i++)
            {
                float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
                if (distance(a + (b - a) * m1) <= distance(a + (b - a) * m2)) hi = m2; else lo = m1;
            }
            return (lo + hi) * 0.5f;
        }

        /// <summary>Closest points of two segments (parameters s on the first, t on the second).</summary>
        internal static void SegmentSegment(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2, out float s, out float t)
        {
            Vector3 d1 = q1 - p1, d2 = q2 - p2, r = p1 - p2;
            float a = Vector3.Dot(d1, d1), e = Vector3.Dot(d2, d2), f = Vector3.Dot(d2, r);
            if (a <= 1e-12f && e <= 1e-12f) { s = t = 0f; return; }
            if (a <= 1e-12f) { s = 0f; t = Mathf.Clamp01(f / e); return; }
            float c = Vector3.Dot(d1, r);
            if (e <= 1e-12f) { t = 0f; s = Mathf.Clamp01(-c / a); return; }
            float b = Vector3.Dot(d1, d2), denom = a * e - b * b;
            s = denom > 1e-12f ? Mathf.Clamp01((b * f - c * e) / denom) : 0f;
            t = (b * s + f) / e;
            if (t < 0f) { t = 0f; s = Mathf.Clamp01(-c / a); }
            else if (t > 1f) { t = 1f; s = Mathf.Clamp01((b - c) / a); }
        }

        internal static float SegmentSegmentDistance(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2)
        {
            SegmentSegment(p1, q1, p2, q2, out float s, out float t);
            return ((p1 + (q1 - p1) * s) - (p2 + (q2 - p2) * t)).magnitude;
        }

        /// <summary>Distance between a segment and a triangle (0 when the segment passes through it).</summary>
        internal static float SegmentTriangle(Vector3 a, Vector3 b, Vector3 p0, Vector3 p1, Vector3 p2)
        {
            if (SegmentCrossesTriangle(a, b, p0, p1, p2)) return 0f;
            float best = (MeshCollider.ClosestOnTriangle(a, p0, p1, p2) - a).magnitude;
            best = Math.Min(best, (MeshCollider.ClosestOnTriangle(b, p0, p1, p2) - b).magnitude);
            best = Math.Min(best, SegmentSegmentDistance(a, b, p0, p1));
            best = Math.Min(best, SegmentSegmentDistance(a, b, p1, p2));
            best = Math.Min(best, SegmentSegmentDistance(a, b, p2, p0));
            return best;
        }

        static bool SegmentCrossesTriangle(Vector3 a, Vector3 b, Vector3 p0, Vector3 p1, Vector3 p2)
        {
            Vector3 d = b - a, e1 = p1 - p0, e2 = p2 - p0;
            Vector3 pv = Vector3.Cross(d, e2);
            float det = Vector3.Dot(e1, pv);
            if (Math.Abs(det) < 1e-12f) return false;
            float inv = 1f / det;
            Vector3 tv = a - p0;
            float u = Vector3.Dot(tv, pv) * inv;
            if (u < 0f || u > 1f) return false;
            Vector3 qv = Vector3.Cross(tv, e1);
            float v = Vector3.Dot(d, qv) * inv;
            if (v < 0f || u + v > 1f) return false;
            float s = Vector3.Dot(e2, qv) * inv;
            return s >= 0f && s <= 1f;
        }

        /// <summary>Separating-axis test of a box and a triangle.</summary>
        internal static bool BoxTriangle(in OrientedBox box, Vector3 p0, Vector3 p1, Vector3 p2)
        {
            Vector3 e0 = p1 - p0, e1 = p2 - p1, e2 = p0 - p2;
            if (Separates(box, Vector3.Cross(e0, e1), p0, p1, p2)) return false;
            for (int i = 0; i < 3; i++)
            {
                Vector3 axis = box.Axis(i);
                if (Separates(box, axis, p0, p1, p2)) return false;
                if (Separates(box, Vector3.Cross(axis, e0), p0, p1, p2) || Separates(box, Vector3.Cross(axis, e1), p0, p1, p2) || Separates(box, Vector3.Cross(axis, e2), p0, p1, p2)) return false;
            }
            return true;
        }

        static bool Separates(in OrientedBox box, Vector3 axis, Vector3 p0, Vector3 p1, Vector3 p2)
        {
            if (axis.sqrMagnitude < 1e-10f) return false;
            float c = Vector3.Dot(box.Center, axis), r = box.Radius(axis);
            float a = Vector3.Dot(p0, axis), b = Vector3.Dot(p1, axis), d = Vector3.Dot(p2, axis);
            float min = Math.Min(a, Math.Min(b, d)), max = Math.Max(a, Math.Max(b, d));
            return min > c + r || max < c - r;
        }

        /// <summary>Separating-axis test of two boxes.</summary>
        internal static bool BoxBox(in OrientedBox a, in OrientedBox b)
        {
            Vector3 between = b.Center - a.Center;
            for (int i = 0; i < 3; i++)
            {
                if (Apart(a, b, a.Axis(i), between) || Apart(a, b, b.Axis(i), between)) return false;
                for (int j = 0; j < 3; j++) if (Apart(a, b, Vector3.Cross(a.Axis(i), b.Axis(j)), between)) return false;
            }
            return true;
        }

        static bool Apart(in OrientedBox a, in OrientedBox b, Vector3 axis, Vector3 between)
        {
            if (axis.sqrMagnitude < 1e-10f) return false;
            axis = axis.normalized;
            return Math.Abs(Vector3.Dot(between, axis)) > a.Radius(axis) + b.Radius(axis);
        }

        // ---- mesh triangles near a region (a grid over the mesh's own x/z, made once per vertex and triangle arrays) ----

        sealed partial class Grid
        {
            internal Vector3[] Vertices; internal int[] Triangles;
            internal float MinX, MinZ, Cell; internal int Cells;
            internal List<int>[] Buckets;
        }

        static readonly ConditionalWeakTable<Mesh, Grid> s_grids = new ConditionalWeakTable<Mesh, Grid>();

        static Grid GridOf(Mesh mesh)
        {
            Vector3[] v = mesh.RawVertices; int[] tri = mesh.RawTriangles;
            if (s_grids.TryGetValue(mesh, out Grid grid) && ReferenceEquals(grid.Vertices, v) && ReferenceEquals(grid.Triangles, tri)) return grid;
            s_grids.Remove(mesh);
            grid = new Grid { Vertices = v, Triangles = tri, Cells = 16 };
            Bounds b = mesh.bounds;
            grid.MinX = b.min.x; grid.MinZ = b.min.z;
            grid.Cell = Math.Max(1e-3f, Math.Max(b.size.x, b.size.z) / grid.Cells);
            grid.Buckets = new List<int>[grid.Cells * grid.Cells];
            for (int i = 0; i + 2 < tri.Length; i += 3)
            {
                Vector3 a = v[tri[i]], c = v[tri[i + 1]], d = v[tri[i + 2]];
                Range(grid, Math.Min(a.x, Math.Min(c.x, d.x)), Math.Max(a.x, Math.Max(c.x, d.x)), out int x0, out int x1);
                Range(grid, Math.Min(a.z, Math.Min(c.z, d.z)), Math.Max(a.z, Math.Max(c.z, d.z)), out int z0, out int z1, true);
                for (int z = z0; z <= z1; z++)
                    for (int x = x0; x <= x1; x++)
                        (grid.Buckets[z * grid.Cells + x] ??= new List<int>()).Add(i);
            }
            s_grids.Add(mesh, grid);
            return grid;
        }

        static void Range(Grid grid, float min, float max, out int from, out int to, bool z = false)
        {
            float origin = z ? grid.MinZ : grid.MinX;
            from = Mathf.Clamp((int)Math.Floor((min - origin) / grid.Cell), 0, grid.Cells - 1);
            to = Mathf.Clamp((int)Math.Floor((max - origin) / grid.Cell), 0, grid.Cells - 1);
        }

        /// <summary>The triangles (world corners) of a mesh collider whose own-space x/z cells meet the world region.</summary>
        internal static void Triangles(MeshCollider collider, Bounds region, List<(Vector3, Vector3, Vector3)> result)
        {
            result.Clear();
            Mesh mesh = collider.sharedMesh;
            if (mesh == null || mesh.RawTriangles.Length < 3) return;
            Transform t = collider.transform;
            var local = new Bounds(t.InverseTransformPoint(region.center), Vector3.zero);
            Vector3 h = region.extents;
            for (int i = 0; i < 8; i++)
                local.Encapsulate(t.InverseTransformPoint(region.center + new Vector3((i & 1) == 0 ? -h.x : h.x, (i & 2) == 0 ? -h.y : h.y, (i & 4) == 0 ? -h.z : h.z)));
            Grid grid = GridOf(mesh);
            Range(grid, local.min.x, local.max.x, out int x0, out int x1);
            Range(grid, local.min.z, local.max.z, out int z0, out int z1, true);
            if (local.max.x < grid.MinX || local.max.z < grid.MinZ || local.min.x > grid.MinX + grid.Cell * grid.Cells || local.min.z > grid.MinZ + grid.Cell * grid.Cells) return;
            var seen = new HashSet<int>();
            Vector3[] v = grid.Vertices; int[] tri = grid.Triangles;
            for (int z = z0; z <= z1; z++)
                for (int x = x0; x <= x1; x++)
                {
                    List<int> bucket = grid.Buckets[z * grid.Cells + x];
                    if (bucket == null) continue;
                    foreach (int i in bucket)
                    {
                        if (!seen.Add(i)) continue;
                        Vector3 a = v[tri[i]], b = v[tri[i + 1]], c = v[tri[i + 2]];
                        if (Math.Max(a.y, Math.Max(b.y, c.y)) < local.min.y || Math.Min(a.y, Math.Min(b.y, c.y)) > local.max.y) continue;
                        result.Add((t.TransformPoint(a), t.TransformPoint(b), t.TransformPoint(c)));
                    }
                }
        }
    }

    public abstract partial class Collider
    {
        /// <summary>Whether the capsule (segment a-b grown by r) touches the shape.</summary>
        internal virtual bool CapsuleOverlaps(Vector3 a, Vector3 b, float r)
        {
            var region = new Bounds(a, Vector3.zero); region.Encapsulate(b); region.Expand(r * 2f);
            return bounds.Intersects(region) && CapsuleGap(a, b, r, region) <= 0f;
        }

        /// <summary>The gap between the capsule and the shape (0 or less when they touch). Geometry outside the region may be ignored.</summary>
        internal virtual float CapsuleGap(Vector3 a, Vector3 b, float r, Bounds region)
        {
            Vector3 p = a + (b - a) * NearestOnSegment(a, b);
            return (NearestPoint(p) - p).magnitude - r;
        }

        /// <summary>The parameter of the point of segment a-b nearest the shape.</summary>
        internal virtual float NearestOnSegment(Vector3 a, Vector3 b) => ShapeMath.Minimize(a, b, p => (Closest(p) - p).sqrMagnitude);

        internal virtual Vector3 NearestPoint(Vector3 p) => Closest(p);

        internal virtual bool BoxOverlaps(in OrientedBox box)
        {
            if (!bounds.Intersects(box.Bounds)) return false;
            // Alternating projections between two convex shapes meet where they overlap.
            Vector3 x = box.Center;
            // After 32 projection rounds without meeting, the shapes count as apart, so a barely
            // touching pair may be reported clear where Unity's exact test reports an overlap.
            for (int i = 0; i < 32; i++)
            {
                Vector3 y = Closest(x);
                Vector3 next = box.Closest(y);
                if ((next - y).sqrMagnitude < 1e-8f) return true;
                if ((next - x).sqrMagnitude < 1e-12f) return false;
                x = next;
            }
            return false;
        }

        /// <summary>The core segment and radius of a capsule or sphere collider placed at a pose; false for other shapes.</summary>
        internal virtual bool PoseShape(Vector3 position, Quaternion rotation, out Vector3 a, out Vector3 b, out float r)
        {
            a = b = position; r = 0f;
            return false;
        }
    }

    public partial class SphereCollider
    {
        internal override float CapsuleGap(Vector3 a, Vector3 b, float r, Bounds region)
        {
            Vector3 c = transform.TransformPoint(center);
            return (ClosestOnSegment(a, b, c) - c).magnitude - WorldRadius - r;
        }

        internal override bool BoxOverlaps(in OrientedBox box)
        {
            Vector3 c = transform.TransformPoint(center);
            return (box.Closest(c) - c).sqrMagnitude <= WorldRadius * WorldRadius;
        }

        internal override bool PoseShape(Vector3 position, Quaternion rotation, out Vector3 a, out Vector3 b, out float r)
        {
            a = b = position + rotation * Vector3.Scale(transform.lossyScale, center);
            r = WorldRadius;
            return true;
        }
    }

    public partial class CapsuleCollider
    {
        internal override float CapsuleGap(Vector3 a, Vector3 b, float r, Bounds region)
        {
            World(out Vector3 p, out Vector3 q, out float own);
            return ShapeMath.SegmentSegmentDistance(a, b, p, q) - own - r;
        }

        internal override float NearestOnSegment(Vector3 a, Vector3 b)
        {
            World(out Vector3 p, out Vector3 q, out _);
            ShapeMath.SegmentSegment(a, b, p, q, out float s, out _);
            return s;
        }

        internal override bool BoxOverlaps(in OrientedBox box)
        {
            World(out Vector3 p, out Vector3 q, out float r);
            OrientedBox query = box;
            float t = ShapeMath.Minimize(p, q, x => (query.Closest(x) - x).sqrMagnitude);
            Vector3 core = p + (q - p) * t;
            return (box.Closest(core) - core).sqrMagnitude <= r * r;
        }

        internal override bool PoseShape(Vector3 position, Quaternion rotation, out Vector3 a, out Vector3 b, out float r)
        {
            Vector3 s = transform.lossyScale;
            float other = 0f;
            for (int i = 0; i < 3; i++) if (i != direction) other = Math.Max(other, Math.Abs(s[i]));
            r = radius * other;
            float half = Math.Max(height * Math.Abs(s[direction]) * 0.5f - r, 0f);
            Vector3 axis = Vector3.zero; axis[direction] = 1f;
            Vector3 c = position + rotation * Vector3.Scale(s, center), w = rotation * axis;
            a = c - w * half; b = c + w * half;
            return true;
        }
    }

    public partial class BoxCollider
    {
        OrientedBox Box()
        {
            Transform t = transform;
            Vector3 s = t.lossyScale;
            return new OrientedBox(t.TransformPoint(center), Vector3.Scale(size * 0.5f, new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z))), t.rotation);
        }

        internal override bool BoxOverlaps(in OrientedBox box) => ShapeMath.BoxBox(Box(), box);
    }

    public partial class MeshCollider
    {
        [ThreadStatic] static List<(Vector3, Vector3, Vector3)> s_triangles;

        List<(Vector3, Vector3, Vector3)> Near(Bounds region)
        {
            List<(Vector3, Vector3, Vector3)> list = s_triangles ??= new List<(Vector3, Vector3, Vector3)>();
            ShapeMath.Triangles(this, region, list);
            return list;
        }

        internal override float CapsuleGap(Vector3 a, Vector3 b, float r, Bounds region)
        {
            float best = float.PositiveInfinity;
            // Only triangles are measured here, so a capsule wholly inside a convex mesh touches
            // none and is not seen as touching; Unity treats a convex MeshCollider as solid.
            foreach ((Vector3 p0, Vector3 p1, Vector3 p2) in Near(region)) best = Math.Min(best, ShapeMath.SegmentTriangle(a, b, p0, p1, p2));
            // Nothing of the mesh lies in the region: the gap is at least the way out of it.
            if (float.IsPositiveInfinity(best)) return Math.Max(1e-3f, DistanceOut(region, a, b));
            return best - r;
        }

        static float DistanceOut(Bounds region, Vector3 a, Vector3 b)
        {
            float inside = float.PositiveInfinity;
            foreach (Vector3 p in new[] { a, b })
                for (int i = 0; i < 3; i++) inside = Math.Min(inside, Math.Min(p[i] - region.min[i], region.max[i] - p[i]));
            return Math.Max(0f, inside);
        }

        internal override float NearestOnSegment(Vector3 a, Vector3 b)
        {
            var region = new Bounds(a, Vector3.zero); region.Encapsulate(b); region.Expand(4f);
            float best = float.PositiveInfinity, bestT = 0f;
            foreach ((Vector3 p0, Vector3 p1, Vector3 p2) in Near(region))
            {
                float t = ShapeMath.Minimize(a, b, p => (ClosestOnTriangle(p, p0, p1, p2) - p).sqrMagnitude);
                Vector3 p = a + (b - a) * t;
                float d = (ClosestOnTriangle(p, p0, p1, p2) - p).sqrMagnitude;
                if (d < best) { best = d; bestT = t; }
            }
            return bestT;
        }

        internal override Vector3 NearestPoint(Vector3 p)
        {
            var region = new Bounds(p, Vector3.one * 8f);
            float best = float.PositiveInfinity; Vector3 nearest = p;
            foreach ((Vector3 p0, Vector3 p1, Vector3 p2) in Near(region))
            {
                Vector3 q = ClosestOnTriangle(p, p0, p1, p2);
                float d = (q - p).sqrMagnitude;
                if (d < best) { best = d; nearest = q; }
            }
            return float.IsPositiveInfinity(best) ? Closest(p) : nearest;
        }

        internal override bool BoxOverlaps(in OrientedBox box)
        {
            Bounds region = box.Bounds;
            if (!bounds.Intersects(region)) return false;
            // As with capsules, a box wholly inside a convex mesh meets no triangle and is
            // reported clear, unlike Unity.
            foreach ((Vector3 p0, Vector3 p1, Vector3 p2) in Near(region)) if (ShapeMath.BoxTriangle(box, p0, p1, p2)) return true;
            return false;
        }
    }
}
