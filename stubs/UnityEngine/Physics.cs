// Stand-in for the engine's physics queries (Physics, LayerMask): answered from the active colliders that exist, by their layer.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial struct LayerMask
    {
        static readonly string[] s_names = new string[32];
        static LayerMask() { s_names[0] = "Default"; s_names[1] = "TransparentFX"; s_names[2] = "Ignore Raycast"; s_names[4] = "Water"; s_names[5] = "UI"; }

        int m_mask;
        public int value { get => m_mask; set => m_mask = value; }
        public static implicit operator int(LayerMask mask) => mask.m_mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_mask = intVal };

        /// <summary>Name of a layer as set in the project's layer settings ("" when unnamed).</summary>
        public static string LayerToName(int layer) => layer < 0 || layer > 31 ? "" : s_names[layer] ?? "";
        /// <summary>Index of a named layer, or -1.</summary>
        public static int NameToLayer(string layerName)
        {
            for (int i = 0; i < 32; i++) if (s_names[i] == layerName) return i;
            return -1;
        }
        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            if (layerNames != null) foreach (string name in layerNames) { int layer = NameToLayer(name); if (layer >= 0) mask |= 1 << layer; }
            return mask;
        }
        /// <summary>The project's layer settings: the game names its layers here (layers 8 to 31).</summary>
        public static void SetLayerName(int layer, string name)
        {
            if (layer < 0 || layer > 31) throw new ArgumentOutOfRangeException(nameof(layer));
            s_names[layer] = name;
        }
    }

    public static partial class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);
        public const int AllLayers = ~0;
        public static bool queriesHitTriggers { get; set; } = true;
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        static bool Accept(Collider c, int layerMask, QueryTriggerInteraction triggers)
        {
            if (!c.Active || (layerMask & (1 << c.gameObject.layer)) == 0) return false;
            if (!c.isTrigger) return true;
            return triggers == QueryTriggerInteraction.Collide || triggers == QueryTriggerInteraction.UseGlobal && queriesHitTriggers;
        }

        static List<Collider> Colliders(int layerMask, QueryTriggerInteraction triggers)
        {
            var list = new List<Collider>();
            foreach (GameObject go in Engine.Objects)
                foreach (Component component in go.Components)
                    if (component is Collider c && Accept(c, layerMask, triggers)) list.Add(c);
            return list;
        }

        static List<RaycastHit> Hits(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction triggers)
        {
            var hits = new List<RaycastHit>();
            if (direction.sqrMagnitude < 1e-12f || !(maxDistance >= 0f)) return hits;
            var ray = new Ray(origin, direction);
            foreach (Collider c in Colliders(layerMask, triggers))
                if (c.Raycast(ray, out RaycastHit hit, maxDistance)) hits.Add(hit);
            // Hits are sorted nearest first for every query, while Unity's RaycastAll and
            // RaycastNonAlloc give no guaranteed order.
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<RaycastHit> hits = Hits(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Hits(origin, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();

        /// <summary>Fills results with up to results.Length hits (nearest first) and returns how many.</summary>
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<RaycastHit> hits = Hits(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            int n = Math.Min(hits.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = hits[i];
            return n;
        }
        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => RaycastNonAlloc(ray.origin, ray.direction, results, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, queryTriggerInteraction);
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Linecast(start, end, out _, layerMask, queryTriggerInteraction);

        static List<Collider> Overlapping(Vector3 position, float radius, int layerMask, QueryTriggerInteraction triggers)
        {
            var found = new List<Collider>();
            foreach (Collider c in Colliders(layerMask, triggers))
            {
                if (c.bounds.SqrDistance(position) > radius * radius) continue;
                if ((c.ClosestPoint(position) - position).sqrMagnitude <= radius * radius) found.Add(c);
            }
            return found;
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Overlapping(position, radius, layerMask, queryTriggerInteraction).ToArray();

        /// <summary>Fills results with up to results.Length colliders touching the sphere and returns how many.</summary>
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<Collider> found = Overlapping(position, radius, layerMask, queryTriggerInteraction);
            int n = Math.Min(found.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = found[i];
            return n;
        }

        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Overlapping(position, radius, layerMask, queryTriggerInteraction).Count > 0;

        /// <summary>Queries read transforms directly, so there is nothing to flush.</summary>
        public static void SyncTransforms() { }
    }
}
