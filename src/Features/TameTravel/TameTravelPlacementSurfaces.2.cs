/*
 * Finds the surface a tame would stand on at a horizontal point. It starts from the heightmap
 * terrain and prefers the highest upward-facing building piece within 3.5 above it, provided that
 * piece passes the structural and slab rules. A point counts as supported only if the final normal
 * is flat enough and the height lies more than 0.5 above water level. Unsupported is reset on
 * every Probe and names the rejected piece and rule from the latest call. _hits is reused across
 * calls.
 */
using System;
using UnityEngine;

namespace HeimKit.Features.TameTravel;

internal sealed class TameTravelPlacementSurfaces
{
    internal const float MaximumSlabThickness = 1.25f;
    public string Unsupported { get; private set; }
    private readonly RaycastHit[] _hits = new RaycastHit[32];
    private readonly int _pieces = LayerMask.GetMask("piece");

    internal bool Probe(Vector3 point, out float height, out Vector3 normal, out string reason)
    {
        normal = Vector3.up; reason = "terrain_missing"; Unsupported = null;
        if (!Heightmap.GetHeight(point, out height)) return false;
        var sample = new Vector3(point.x, height, point.z);
        ZoneSystem.instance.GetGroundData(ref sample, out normal, out _, out _, out var map);
        if (map == null) return false;
        if (map.GetLava(sample) > 0) { reason = "lava"; return false; }
        var terrain = height;
        // The ray starts 3.5 above the terrain and travels 3.6, so it ends 0.1 below the terrain.
        var count = Physics.RaycastNonAlloc(new Vector3(point.x, terrain + 3.5f, point.z), Vector3.down, _hits, 3.6f, _pieces, QueryTriggerInteraction.Ignore);
        // A full buffer means hits may have been dropped, so the highest surface cannot be known
        // and the probe fails.
        if (count == _hits.Length) { reason = "surface_probe_capacity"; return false; }
        int best = -1;
        // Only hits above the terrain whose normal y is at least 0.8 count, and the highest of
        // those wins.
        for (int i = 0; i < count; i++) if (_hits[i].point.y > terrain && _hits[i].normal.y >= .8f) if (best < 0 || _hits[i].point.y > _hits[best].point.y) best = i;
        if (best >= 0)
        {
            var hit = _hits[best];
            var piece = hit.collider.GetComponentInParent<Piece>();
            var support = piece == null ? null : piece.GetComponent<WearNTear>();
            string rejection = SurfaceRejection(piece != null, piece != null ? piece.m_comfort : 0, support != null, support != null && support.m_staticPosition, support != null && support.m_supports, hit.collider.bounds.size, hit.point.y - terrain);
            // Only the entries used in this call are cleared.
            Array.Clear(_hits, 0, count);
            if (rejection != null) { Unsupported = (piece != null ? Utils.GetPrefabName(piece.gameObject) : hit.collider.name) + ":" + rejection; reason = "unsupported_surface"; return false; }
            height = hit.point.y;
            normal = hit.normal;
        }
        // Slope is tested before water, so a steep spot below water level reports slope.
        reason = normal.y < .8f ? "slope" : height <= ZoneSystem.instance.m_waterLevel + .5f ? "water" : "supported";
        return reason == "supported";
    }

    internal static bool LowSlab(Vector3 size, float aboveTerrain) => SlabRejection(size, aboveTerrain) == null;
    internal static string SurfaceRejection(bool piece, int comfort, bool structural, bool isStatic, bool supports, Vector3 size, float aboveTerrain)
    {
        if (!piece) return "not_a_piece";
        if (comfort != 0) return "furniture";
        if (!structural) return "not_structural";
        if (!isStatic) return "not_static";
        if (!supports) return "not_supporting";
        return SlabRejection(size, aboveTerrain);
    }
    internal static string SlabRejection(Vector3 size, float aboveTerrain)
    {
        // aboveTerrain must lie in 0..3, and size is the collider's world bounds.
        if (aboveTerrain is < 0 or > 3) return "raised_construction";
        if (size.y is <= 0 or > MaximumSlabThickness) return "too_thick";
        // A null result means the slab is accepted. Both horizontal sides must be at least 0.5.
        return size.x >= .5f && size.z >= .5f ? null : "too_narrow";
    }
}
