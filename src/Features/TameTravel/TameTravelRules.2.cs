/*
 * The validation gate for tame travel. The constructor builds a catalog of six supported animal
 * prefabs and throws if any lacks the required native components. ActorRejection, AnimalRejection
 * and PortalRejection each return the first failing reason string or null, and the bool wrappers
 * simply test for null. Player-name checks use the presence service so each name maps to exactly
 * one character. Trigger and Crossed build a portal's trigger volume, widened by the animal's
 * capsule, and test a movement segment against it in portal-local space.
 */
using System;
using Math = System.Math;
using HeimKit.Core.Native;
using HeimKit.Core.Players;
using HeimKit.Core.Prefabs;
using HeimKit.Core.World;
using UnityEngine;

namespace HeimKit.Features.TameTravel;

#pragma warning disable CA1305

internal sealed class TameTravelRules
{
    private readonly IPlayerPresence _presence;
    /// <summary>
    /// Keys are stable hashes of prefab names, the same values ZDO.GetPrefab returns.
    /// </summary>
    private readonly PrefabCatalog<GameObject> _animals = PrefabRegistry.Current.Catalog<GameObject>("TameTravelRules._animals");
    public TameTravelRules(IPlayerPresence presence)
    {
        _presence = presence;
        foreach (var name in new[] { "Wolf", "Boar", "Lox", "Asksvin", "Hen", "Moose" })
        {
            var prefab = PrefabRegistry.Current.Prefab(name);
            var sync = PrefabRegistry.Component<ZSyncTransform>(prefab);
            // Each prefab must be tameable, humanoid and driven by monster AI. It also needs a
            // persistent net view, position sync without character-parent sync, and a capsule
            // collider.
            if (prefab == null || PrefabRegistry.Component<Tameable>(prefab) == null ||
                PrefabRegistry.Component<Humanoid>(prefab) == null ||
                PrefabRegistry.Component<MonsterAI>(prefab) == null ||
                PrefabRegistry.Component<ZNetView>(prefab)?.m_persistent != true ||
                sync == null || !sync.m_syncPosition || sync.m_characterParentSync ||
                PrefabRegistry.Component<CapsuleCollider>(prefab) == null)
                throw new InvalidOperationException("Unsupported native tame definition: " + name);
            _animals.Add(name.GetStableHashCode(), prefab);
        }
    }

    public bool Actor(TameTravelActor actor, out ZDO record)
    {
        return ActorRejection(actor, out record) == null;
    }
    public string ActorRejection(TameTravelActor actor, out ZDO record, bool allowInterior = false)
    {
        // A set Remote selects the peer path; otherwise the local character is checked.
        var remote = actor.Remote;
        if (remote != null) return RemoteActorRejection(remote, out record, allowInterior);
        record = actor.ResolveLocal();
        if (record == null) return "character_not_ready";
        if (!NativeCharacterHealth.IsAlive(record) || actor.Local.IsDead()) return "character_not_alive";
        if (!PlayerWorldScope.Finite(actor.Local.transform.position)) return "character_position_invalid";
        if (!allowInterior && Character.InInterior(actor.Local.transform.position)) return "character_interior";
        var name = actor.Name;
        if (name.Length == 0 || record.GetString(ZDOVars.s_playerName) != name) return "character_name_mismatch";
        // Any ready peer with the same name makes the local player ambiguous.
        foreach (var peer in _presence.Peers)
            if (peer.IsReady() && peer.m_playerName == name) return "player_name_ambiguous";
        return null;
    }
    internal bool ConnectedName(string name) => ConnectedName(_presence, name);
    internal static bool ConnectedName(IPlayerPresence presence, string name)
    {
        // When the connected count is unknown, every name counts as connected.
        if (!presence.ConnectedCount.HasValue) return true;
        if (LocalName() == name) return true;
        foreach (var peer in presence.Peers)
            if (string.Equals(peer.m_playerName, name, StringComparison.Ordinal)) return true;
        return false;
    }
    internal bool ConnectedActor(TameTravelActor actor)
    {
        // A local actor is connected only when LocalName is non-null.
        if (actor.IsLocal) return LocalName() != null;
        if (!_presence.ConnectedCount.HasValue) return true;
        foreach (var peer in _presence.Peers)
            if (ReferenceEquals(peer, actor.Remote)) return true;
        return false;
    }
    private string RemoteActorRejection(ZNetPeer peer, out ZDO actor, bool allowInterior)
    {
        actor = null;
        var matched = false;
        var matching = 0;
        var peers = _presence.Peers;
        // One pass confirms the peer is in the list and counts the ready peers sharing its name.
        for (int i = 0; i < peers.Count; i++)
        {
            if (ReferenceEquals(peers[i], peer)) matched = true;
            if (peers[i].IsReady() && string.Equals(peers[i].m_playerName, peer.m_playerName, StringComparison.Ordinal)) matching++;
        }
        if (!peer.IsReady() || !matched) return "peer_not_ready";
        if (peer.m_characterID.IsNone()) return "character_not_ready";
        var z = ZDOMan.instance.GetZDO(peer.m_characterID);
        if (z == null || !z.IsValid()) return "character_missing";
        // The character record must still be owned by this peer.
        if (z.GetOwner() != peer.m_uid) return "character_owner_changed";
        if (!NativeCharacterHealth.IsAlive(z)) return "character_not_alive";
        if (!PlayerWorldScope.Finite(z.GetPosition())) return "character_position_invalid";
        if (!allowInterior && Character.InInterior(z.GetPosition())) return "character_interior";
        if (string.IsNullOrEmpty(peer.m_playerName)) return "player_name_unavailable";
        // Exactly one ready peer, this one, may carry the name, and the host's local player must
        // not share it.
        if (matching != 1 || LocalName() == peer.m_playerName) return "player_name_ambiguous";
        if (z.GetString(ZDOVars.s_playerName) != peer.m_playerName) return "character_name_mismatch";
        actor = z;
        return null;
    }
    private static string LocalName()
    {
        // Only player-hosted sessions report a local name; otherwise this returns null.
        if (!WorldSession.IsPlayerHosted(WorldSession.Identify(ZNet.instance))) return null;
        return Game.instance?.GetPlayerProfile()?.GetName();
    }

    public bool Animal(ZDO z) => AnimalRejection(z) == null;

    public string AnimalRejection(ZDO z, bool allowInterior = false)
    {
        if (z == null) return "animal_missing";
        if (!z.IsValid()) return "animal_invalid";
        if (!z.Persistent) return "animal_not_persistent";
        if (!_animals.ContainsKey(z.GetPrefab())) return "animal_prefab_changed";
        if (!z.GetBool(ZDOVars.s_tamed)) return "animal_not_tamed";
        if (z.GetBool(ZDOVars.s_dead)) return "animal_dead";
        // A nonzero user means something is using the animal.
        if (z.GetLong(ZDOVars.s_user) != 0) return "animal_ridden";
        if (!PlayerWorldScope.Finite(z.GetPosition())) return "animal_position_invalid";
        if (!allowInterior && Character.InInterior(z.GetPosition())) return "animal_interior";
        if (!NativeCharacterHealth.IsAlive(z)) return "animal_health_invalid";
        if (!Scale(z, out _)) return "animal_scale_unsupported";
        return null;
    }

    /// <summary>
    /// This expects a record that Supported has accepted, since the lookup uses its prefab hash
    /// directly.
    /// </summary>
    public GameObject Prefab(ZDO z) => _animals[z.GetPrefab()];
    public bool Supported(ZDO z) => _animals.ContainsKey(z.GetPrefab());

    public static bool Scale(ZDO z, out Vector3 scale)
    {
        var prefab = PrefabRegistry.Current.Prefab(z.GetPrefab());
        scale = z.GetVec3(ZDOVars.s_scaleHash, Vector3.zero);
        // A zero vector means no per-axis scale is stored. It then falls back to the scalar value,
        // which defaults to the prefab's x scale, or to 1 without a prefab.
        if (scale == Vector3.zero) { var scalar = z.GetFloat(ZDOVars.s_scaleScalarHash, prefab != null ? prefab.transform.localScale.x : 1); scale = Vector3.one * scalar; }
        // Scale must be uniform within 0.001 and between 0.25 and 4.
        return PlayerWorldScope.Finite(scale) && scale.x is >= .25f and <= 4 && Math.Abs(scale.x - scale.y) < .001f && Math.Abs(scale.x - scale.z) < .001f;
    }

    public static CandidateView Nearby(Vector3 point, Func<ZDO, Vector3, bool> include = null) => WorldObjectProvider.Current.For(nameof(TameTravel)).Nearby(point, include);

    public static TeleportWorld Portal(ZDO z)
    {
        return PortalRejection(z) == null ? PrefabRegistry.Component<TeleportWorld>(PrefabRegistry.Current.Prefab(z.GetPrefab())) : null;
    }
    public static string PortalRejection(ZDO z)
    {
        if (z == null || !z.IsValid()) return "record_missing";
        // Only wood and stone portal prefabs are accepted.
        if (z.GetPrefab() != "portal_wood".GetStableHashCode() && z.GetPrefab() != "portal_stone".GetStableHashCode()) return "prefab_unsupported";
        if (z.GetLong(ZDOVars.s_creator) == 0) return "not_player_built";
        if (!PlayerWorldScope.Finite(z.GetPosition()) || Character.InInterior(z.GetPosition())) return "position_unsupported";
        // A squared deviation of at most 0.0001 keeps the scale within 0.01 of one.
        if (!Scale(z, out var scale) || (scale - Vector3.one).sqrMagnitude > .0001f) return "scale_unsupported";
        return PrefabRegistry.Component<TeleportWorld>(PrefabRegistry.Current.Prefab(z.GetPrefab())) != null ? null : "definition_unavailable";
    }

    public static bool Trigger(ZDO portal, ZDO actor, out Bounds box)
    {
        box = default;
        var prefab = PrefabRegistry.Current.Prefab(portal.GetPrefab());
        if (prefab == null) return false;
        // Exactly one trigger child is required.
        var triggers = PrefabRegistry.Children<TeleportWorldTrigger>(prefab, true);
        if (triggers.Length != 1) return false;
        var world = PrefabRegistry.Component<BoxCollider>(triggers[0]);
        var capsule = PrefabRegistry.Component<CapsuleCollider>(PrefabRegistry.Current.Prefab(actor.GetPrefab()));
        // Direction 1 is a Y-axis capsule, so its height is vertical.
        if (world == null || !world.isTrigger || capsule == null || capsule.direction != 1) return false;
        var center = prefab.transform.InverseTransformPoint(world.transform.TransformPoint(world.center));
        box = new Bounds(center, Vector3.zero);
        var extent = world.size * .5f;
        // Bits 0, 1 and 2 of corner choose the x, y and z sides, so all eight trigger corners are
        // enclosed even when the child is rotated.
        for (int corner = 0; corner < 8; corner++)
            box.Encapsulate(prefab.transform.InverseTransformPoint(world.transform.TransformPoint(world.center + new Vector3((corner & 1) == 0 ? -extent.x : extent.x, (corner & 2) == 0 ? -extent.y : extent.y, (corner & 4) == 0 ? -extent.z : extent.z))));
        // Shifting by the capsule centre and growing by the capsule's size lets the box be tested
        // against the actor's position as a single point.
        box.center -= capsule.center;
        box.Expand(new Vector3(capsule.radius * 2, capsule.height, capsule.radius * 2));
        return box.size.sqrMagnitude > 0;
    }
    public static bool Crossed(ZDO portal, ZDO actor, Vector3 before, Vector3 after)
    {
        if (!Trigger(portal, actor, out var box)) return false;
        // Both positions are moved into the portal's local frame so they share the box's space.
        var inverse = Quaternion.Inverse(portal.GetRotation());
        before = inverse * (before - portal.GetPosition());
        after = inverse * (after - portal.GetPosition());
        return TameTravelTraversalRules.Touches(box, before, after);
    }
}
