/*
 * Validates the players, animals and portals involved in a tame's portal trip. The constructor
 * checks every name in TameOrders.Adults and throws on the first prefab that lacks the expected
 * components. It caches the accepted prefabs in _animals, which AnimalRejection, Prefab and
 * Supported then read. Actor and connection checks rely on the player presence. Portal checks
 * accept only two prefabs, and Trigger and Crossed build the portal's trigger box in portal space,
 * grow it by the animal capsule and test a move against it.
 */
using System;
using System.Linq;
using HeimKit.Core.Players;
using HeimKit.Core.World;
using HeimKit.Core.Prefabs;
using UnityEngine;

namespace HeimKit.Features.TameTravel;

/// Validates the travelling players, their tame animals and the portals they cross.
internal sealed class TameTravelRules
{
	private readonly IPlayerPresence _presence;
	/// <summary>
	/// Keyed by the stable name hash, the same key that GetPrefab returns.
	/// </summary>
	private readonly PrefabCatalog<GameObject> _animals = HeimKit.Core.Prefabs.PrefabRegistry.Current.Catalog<GameObject>(nameof(TameTravelRules) + "._animals");

	public TameTravelRules(IPlayerPresence presence) {
		_presence = presence;
		// Every supported tame must be a persistent, position-synced tameable humanoid with a capsule collider.
		foreach (var name in HeimKit.Core.Native.TameOrders.Adults) {
			var animal = HeimKit.Core.Prefabs.PrefabRegistry.Current.Prefab(name);
			var sync = HeimKit.Core.Prefabs.PrefabRegistry.Component<ZSyncTransform>(animal);
			if (animal == null || HeimKit.Core.Prefabs.PrefabRegistry.Component<Tameable>(animal) == null ||
				HeimKit.Core.Prefabs.PrefabRegistry.Component<Humanoid>(animal) == null || HeimKit.Core.Prefabs.PrefabRegistry.Component<MonsterAI>(animal) == null ||
				HeimKit.Core.Prefabs.PrefabRegistry.Component<ZNetView>(animal)?.m_persistent != true ||
				sync == null || !sync.m_syncPosition || sync.m_characterParentSync || HeimKit.Core.Prefabs.PrefabRegistry.Component<CapsuleCollider>(animal) == null)
				throw new InvalidOperationException("Unsupported native tame definition: " + name);
			_animals.Add(name.GetStableHashCode(), animal);
		}
	}

	public bool Actor(TameTravelActor actor, out ZDO? record) => ActorRejection(actor, out record) == null;
	public string? ActorRejection(TameTravelActor actor, out ZDO? record, bool allowInterior = false) {
		// Remote actors are judged only through the remote identity check, which also supplies the
		// record.
		if (actor.Remote is { } remote) {
			return HeimKit.Core.Players.TameCommandIdentity.Remote(_presence, remote, out record, allowInterior);
		}
		// The record is resolved before the null check, so it is set even when the result is
		// character_not_ready.
		record = actor.ResolveLocal();
		return actor.Local == null ? "character_not_ready" : HeimKit.Core.Players.TameCommandIdentity.Local(_presence, actor.Local, record, allowInterior);
	}
	internal bool ConnectedName(string name) => ConnectedName(_presence, name);
	/// Without a known connection count every name counts as connected.
	internal static bool ConnectedName(IPlayerPresence presence, string name) {
		// A null count means the connections are unknown.
		if (presence.ConnectedCount == null) return true;
		if (HeimKit.Core.Players.TameCommandIdentity.LocalName() == name) return true;
		// Names match ordinally, so case counts.
		foreach (var peer in presence.Peers) if (string.Equals(peer.m_playerName, name, StringComparison.Ordinal)) return true;
		return false;
	}
	internal bool ConnectedActor(TameTravelActor actor) {
		// A local actor counts as connected once the local name is known; a remote actor must be
		// one of the same peer objects.
		if (actor.IsLocal) return HeimKit.Core.Players.TameCommandIdentity.LocalName() != null;
		if (_presence.ConnectedCount == null) return true;
		foreach (var peer in _presence.Peers) if (peer == actor.Remote) return true;
		return false;
	}

	public bool Animal(ZDO z) => AnimalRejection(z) == null;
	/// Requires a supported tame prefab that is alive, outside interiors unless allowed, and uniformly scaled.
	public string? AnimalRejection(ZDO z, bool allowInterior = false) {
		var rejection = HeimKit.Core.Native.TameOrders.AnimalRejection(z);
		if (rejection != null) return rejection;
		// A prefab that passes the native check but is missing from the cache is reported as
		// changed.
		if (!_animals.ContainsKey(z.GetPrefab())) return "animal_prefab_changed";
		if (!allowInterior && Character.InInterior(z.GetPosition())) return "animal_interior";
		if (!HeimKit.Core.Native.NativeCharacterHealth.IsAlive(z)) return "animal_health_invalid";
		return Scale(z, out _) ? null : "animal_scale_unsupported";
	}
	public GameObject Prefab(ZDO z) => _animals[z.GetPrefab()];
	public bool Supported(ZDO z) => _animals.ContainsKey(z.GetPrefab());
	public static bool Scale(ZDO z, out Vector3 scale) {
		var prefab = HeimKit.Core.Prefabs.PrefabRegistry.Current.Prefab(z.GetPrefab()); scale = z.GetVec3(ZDOVars.s_scaleHash, Vector3.zero);
		// A zero vector means no per-axis scale was stored, so the scalar scale is used instead,
		// defaulting to the prefab's x scale or 1. For example, a scalar of 2 gives (2, 2, 2) and
		// passes, while (1, 1, 1.01) fails because z differs by more than 0.001.
		if (scale == Vector3.zero) { var value = z.GetFloat(ZDOVars.s_scaleScalarHash, prefab != null ? prefab.transform.localScale.x : 1f); scale = Vector3.one * value; }
		// Accepted uniform scale range is [.25, 4].
		return HeimKit.Core.World.PlayerWorldScope.Finite(scale) && scale.x is >= .25f and <= 4f && Math.Abs(scale.x - scale.y) < .001f && Math.Abs(scale.x - scale.z) < .001f;
	}
	public static CandidateView Nearby(Vector3 point, Func<ZDO, Vector3, bool>? include = null) =>
		HeimKit.Core.World.WorldObjectProvider.Current.For("TameTravel").Nearby(point, include);
	/// Returns the portal definition of a supported portal record, otherwise null.
	public static TeleportWorld? Portal(ZDO z) => PortalRejection(z) == null ? HeimKit.Core.Prefabs.PrefabRegistry.Component<TeleportWorld>(HeimKit.Core.Prefabs.PrefabRegistry.Current.Prefab(z.GetPrefab())) : null;
	/// Only player-built wood and stone portals at unit scale outside interiors are supported.
	public static string? PortalRejection(ZDO z) {
		if (z == null || !z.IsValid()) return "record_missing";
		// Prefabs are compared by their name hash.
		if (z.GetPrefab() != "portal_wood".GetStableHashCode() && z.GetPrefab() != "portal_stone".GetStableHashCode()) return "prefab_unsupported";
		// A zero creator is treated as not built by a player.
		if (z.GetLong(ZDOVars.s_creator, 0L) == 0L) return "not_player_built";
		if (!HeimKit.Core.World.PlayerWorldScope.Finite(z.GetPosition()) || Character.InInterior(z.GetPosition())) return "position_unsupported";
		// Scale must be one within a small float tolerance.
		if (!Scale(z, out var scale) || (scale - Vector3.one).sqrMagnitude > 1e-4f) return "scale_unsupported";
		return HeimKit.Core.Prefabs.PrefabRegistry.Component<TeleportWorld>(HeimKit.Core.Prefabs.PrefabRegistry.Current.Prefab(z.GetPrefab())) == null ? "definition_unavailable" : null;
	}
	public static bool Trigger(ZDO portal, ZDO actor, out Bounds box) {
		box = default;
		var prefab = HeimKit.Core.Prefabs.PrefabRegistry.Current.Prefab(portal.GetPrefab());
		if (prefab == null) return false;
		var triggers = HeimKit.Core.Prefabs.PrefabRegistry.Children<TeleportWorldTrigger>(prefab, true);
		// Exactly one trigger child is required.
		if (triggers.Length != 1) return false;
		var triggerBox = HeimKit.Core.Prefabs.PrefabRegistry.Component<BoxCollider>(triggers[0]);
		var capsule = HeimKit.Core.Prefabs.PrefabRegistry.Component<CapsuleCollider>(HeimKit.Core.Prefabs.PrefabRegistry.Current.Prefab(actor.GetPrefab()));
		// The portal needs a trigger box and the animal capsule must stand along Y.
		if (triggerBox == null || !triggerBox.isTrigger || capsule == null || capsule.direction != 1) return false;
		// Convert each trigger corner into portal-local space before building the bounds.
		var localCenter = prefab.transform.InverseTransformPoint(triggerBox.transform.TransformPoint(triggerBox.center));
		// Bit 0 of i picks the x sign, bit 1 the y sign and bit 2 the z sign. Each corner passes
		// through the trigger's transform and then the portal's inverse, so a rotated trigger
		// yields a box that encloses it.
		box = new Bounds(localCenter, Vector3.zero);
		var half = triggerBox.size * .5f;
		for (var i = 0; i < 8; i++) box.Encapsulate(prefab.transform.InverseTransformPoint(triggerBox.transform.TransformPoint(triggerBox.center + new Vector3(((i & 1) == 0) ? -half.x : half.x, ((i & 2) == 0) ? -half.y : half.y, ((i & 4) == 0) ? -half.z : half.z))));
		// The box is shifted by the capsule centre so it can be compared against actor root
		// positions.
		box.center -= capsule.center;
		// Expand adds to the total size, so each side grows by one capsule radius horizontally and
		// by half the height vertically. For example, a radius of 0.5 and a height of 2 add (1, 2,
		// 1).
		box.Expand(new Vector3(capsule.radius * 2f, capsule.height, capsule.radius * 2f));
		return box.size.sqrMagnitude > 0f;
	}
	/// Tests whether the move from before to after passes through the trigger volume widened by the animal's capsule.
	public static bool Crossed(ZDO portal, ZDO actor, Vector3 before, Vector3 after) {
		if (!Trigger(portal, actor, out var box)) return false;
		var inverse = Quaternion.Inverse(portal.GetRotation());
		// Positions are moved into the same portal-local frame as the box: the portal position is
		// subtracted, then the inverse rotation is applied.
		before = inverse * (before - portal.GetPosition()); after = inverse * (after - portal.GetPosition());
		return TameTravelTraversalRules.Touches(box, before, after);
	}
}
