/*
 * Decides whether a candidate point offers dry, level ground, and returns its height and normal.
 * Probe reads the terrain height and ground data, and rejects a missing heightmap or lava. It then
 * casts one ray down the piece layer from just above the higher of the point and the terrain, and
 * keeps the highest upward-facing hit above the terrain. That hit must pass SurfaceRejection and
 * SlabRejection; when it fails, Unsupported records the piece or collider name and the reason.
 * Slope and water are then judged on whichever surface won.
 */
using System.Linq;
using HeimKit.Core.Prefabs;
using UnityEngine;

namespace HeimKit.Features.TameTravel;

/// Samples the terrain height and normal at a candidate, then the highest upward-facing building piece above it. A piece surface
/// replaces the terrain only when it is a static, supporting, low and wide building piece.
internal sealed class TameTravelPlacementSurfaces
{
	/// Thickest piece collider that still counts as floor.
	internal const float MaximumSlabThickness = 1.25f;
	/// <summary>
	/// A full buffer counts as a failure, because more hits may have been dropped.
	/// </summary>
	private readonly RaycastHit[] _hits = new RaycastHit[32];
	private readonly int _pieces = LayerMask.GetMask("piece");
	/// <summary>
	/// Cleared at the start of every Probe and set only when a piece surface is rejected.
	/// </summary>
	public string? Unsupported { get; private set; }
	/// <summary>
	/// For example, a walking level of 10 over terrain at 12 starts the ray at 13, so a point below
	/// ground still probes from above.
	/// </summary>
	internal static float ProbeOrigin(float walkingLevel, float terrain) => Mathf.Max(walkingLevel, terrain) + 1f;
	internal bool Probe(Vector3 point, out float height, out Vector3 normal, out string reason) {
		normal = Vector3.up; reason = "terrain_missing"; Unsupported = null;
		if (!Heightmap.GetHeight(point, out height)) return false;
		var sample = new Vector3(point.x, height, point.z);
		ZoneSystem.instance.GetGroundData(ref sample, out normal, out _, out _, out var heightmap);
		if (heightmap == null) return false;
		if (heightmap.GetLava(sample) > 0f) { reason = "lava"; return false; }
		// Finds the highest upward-facing piece surface above the terrain.
		var terrain = height; var origin = ProbeOrigin(point.y, terrain);
		// The ray stops 10 cm below the terrain, so pieces buried deeper are never seen.
		var hitCount = Physics.RaycastNonAlloc(new Vector3(point.x, origin, point.z), Vector3.down, _hits, origin - terrain + .1f, _pieces, QueryTriggerInteraction.Ignore);
		if (hitCount == _hits.Length) { reason = "surface_probe_capacity"; return false; }
		var surface = -1;
		// Only hits above the terrain with a normal y of at least 0.8 qualify, and the highest of
		// them wins.
		for (var i = 0; i < hitCount; i++) if (_hits[i].point.y > terrain && _hits[i].normal.y >= .8f && (surface < 0 || _hits[i].point.y > _hits[surface].point.y)) surface = i;
		if (surface >= 0) {
			var hit = _hits[surface];
			var piece = hit.collider.GetComponentInParent<Piece>();
			var wear = piece == null ? null : piece.GetComponent<WearNTear>();
			var rejection = SurfaceRejection(piece != null, piece != null ? piece.m_comfort : 0, wear != null, wear != null && wear.m_staticPosition, wear != null && wear.m_supports, hit.collider.bounds.size);
			for (var i = 0; i < hitCount; i++) _hits[i] = default;
			if (rejection != null) { Unsupported = (piece != null ? Utils.GetPrefabName(piece.gameObject) : hit.collider.name) + ":" + rejection; reason = "unsupported_surface"; return false; }
			// An accepted piece replaces the terrain height and normal for the slope and water
			// tests below.
			height = hit.point.y; normal = hit.normal;
		}
		// The chosen surface must stand more than 0.5 m above water level.
		reason = normal.y < .8f ? "slope" : height <= ZoneSystem.instance.m_waterLevel + .5f ? "water" : "supported";
		return reason == "supported";
	}
	/// A collider is a low slab when it is thin enough and at least half a metre wide on both sides.
	internal static bool LowSlab(Vector3 size) => SlabRejection(size) == null;
	/// Pieces with comfort are furniture; other pieces must be structural, static and supporting, with a low slab collider.
	internal static string? SurfaceRejection(bool piece, int comfort, bool structural, bool isStatic, bool supports, Vector3 size) =>
		!piece ? "not_a_piece" : comfort != 0 ? "furniture" : !structural ? "not_structural" : !isStatic ? "not_static" : !supports ? "not_supporting" : SlabRejection(size);
	/// <summary>
	/// Sizes come from the collider bounds, which are world-axis-aligned. Thickness must lie in (0,
	/// 1.25] and both horizontal sides must be at least 0.5 m.
	/// </summary>
	internal static string? SlabRejection(Vector3 size) => size.y is <= 0f or > MaximumSlabThickness ? "too_thick" : size.x < .5f || size.z < .5f ? "too_narrow" : null;
}
