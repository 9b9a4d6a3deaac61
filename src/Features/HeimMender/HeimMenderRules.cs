/*
 * Decides whether a world record is a player-built repairable piece and what its full health is,
 * and whether the record's owner can take a repair request now. Per-prefab facts are looked up
 * once and cached by hash. World-level health scaling is read from live game state on every call.
 * Damaged builds on Eligible, and OwnerReady handles locally owned records and peer-owned records
 * differently.
 */
using System;
using HarmonyLib;
using HeimKit.Core.Prefabs;
using UnityEngine;

namespace HeimKit.Features.HeimMender;

internal sealed class HeimMenderRules {
    // Prefab topology never changes; a heterogeneous settlement can have thousands of distinct ZDO types.
    private readonly PrefabCatalog<float> _prefabs = PrefabRegistry.Current.Catalog<float>(nameof(HeimMenderRules) + "." + nameof(_prefabs));
    private readonly PrefabCatalog<bool> _monsters = PrefabRegistry.Current.Catalog<bool>(nameof(HeimMenderRules) + "." + nameof(_monsters));
    /// <summary>
    /// A prefab counts as a monster when it has a MonsterAI component, and a missing prefab counts
    /// as not a monster.
    /// </summary>
    public bool Monster(int hash) {
        if (_monsters.TryGetValue(hash, out bool cached)) return cached;
        GameObject prefab = PrefabRegistry.Current.Prefab(hash);
        cached = prefab && PrefabRegistry.Component<MonsterAI>(prefab);
        // Both caches stop growing at 4096 entries, and hashes beyond that are re-resolved on each
        // call.
        if (_monsters.Count < 4096) _monsters[hash] = cached;
        return cached;
    }
    public bool Eligible(ZDO zdo, out float health, out float maximum) {
        health = maximum = 0;
        // Records without a creator id are rejected, so only player-placed pieces qualify.
        if (!zdo.IsValid() || zdo.GetLong(ZDOVars.s_creator, 0) == 0) return false;
        int hash = zdo.GetPrefab();
        if (!_prefabs.TryGetValue(hash, out float staticMaximum)) {
        GameObject prefab = PrefabRegistry.Current.Prefab(hash);
        Piece piece = prefab ? PrefabRegistry.Component<Piece>(prefab) : null;
        WearNTear wear = prefab ? PrefabRegistry.Component<WearNTear>(prefab) : null;
        ZNetView view = prefab ? PrefabRegistry.Component<ZNetView>(prefab) : null;
        staticMaximum = 0;
        // Only persistent, statically placed pieces from the workbench, stonecutter or feast
        // categories qualify. Anything that also has a Container, Ship, Vagon or Rigidbody is
        // excluded.
        if (piece && wear && view && view.m_persistent && wear.m_staticPosition
            && (piece.m_category == Piece.PieceCategory.BuildingWorkbench || piece.m_category == Piece.PieceCategory.BuildingStonecutter || piece.m_category == Piece.PieceCategory.Feasts)
            && !PrefabRegistry.Component<Container>(prefab) && !PrefabRegistry.Component<Ship>(prefab) && !PrefabRegistry.Component<Vagon>(prefab) && !PrefabRegistry.Component<Rigidbody>(prefab))
                staticMaximum = wear.m_health;
        // Rejected prefabs are cached as zero, so their component lookups also run only once.
        if (_prefabs.Count < 4096) _prefabs[hash] = staticMaximum;
        }
        if (!Core.World.PlayerWorldScope.Finite(staticMaximum) || staticMaximum <= 0) return false;
        maximum = staticMaximum;
        if (Game.m_worldLevel > 0) {
            if (!Game.instance) return false;
            // Example: base health 1000, world level 2 and multiplier 0.5 give 1000 + 2 × 0.5 ×
            // 1000 = 2000. Without a game instance the record is rejected rather than left
            // unscaled.
            maximum += Game.m_worldLevel * Game.instance.m_worldLevelPieceHPMultiplier * maximum;
        }
        // A record with no stored health reads as full health, so Damaged treats it as undamaged.
        health = zdo.GetFloat(ZDOVars.s_health, maximum);
        return Core.World.PlayerWorldScope.Finite(maximum) && maximum > 0 && Core.World.PlayerWorldScope.Finite(health) && health > 0 && Core.World.PlayerWorldScope.Finite(zdo.GetPosition());
    }
    public bool Damaged(ZDO zdo) { float h, m; return Eligible(zdo, out h, out m) && h < m; }
    /// <summary>
    /// Returns 0 at world level zero or below, and -1 when scaling applies but no game instance
    /// exists.
    /// </summary>
    public float HealthScale() => Game.m_worldLevel <= 0 ? 0 : Game.instance ? Game.m_worldLevel * Game.instance.m_worldLevelPieceHPMultiplier : -1;
    /// <summary>
    /// A record owned by this session is ready only when its live instance holds the same record,
    /// is owned here and has WearNTear. A remote owner must be a ready peer with a character.
    /// </summary>
    public static bool OwnerReady(ZDO zdo) {
        long owner = zdo.GetOwner();
        if (owner == 0) return false;
        if (owner == ZDOMan.GetSessionID()) {
            GameObject instance = ZNetScene.instance.FindInstance(zdo.m_uid);
            ZNetView view = instance ? instance.GetComponent<ZNetView>() : null;
            return view != null && view.IsValid() && view.GetZDO() == zdo && view.IsOwner() && (bool)instance.GetComponent<WearNTear>();
        }
        ZNetPeer peer = ZNet.instance.GetPeer(owner);
        return peer != null && peer.IsReady() && !peer.m_characterID.IsNone();
    }
}
