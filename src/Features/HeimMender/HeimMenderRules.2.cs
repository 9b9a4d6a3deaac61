/*
 * Decides which world objects HeimMender may repair. Eligible derives a baseline health from the
 * prefab's components, scales it by world level and reads current health from the ZDO. Monster
 * reports whether a prefab has MonsterAI, and OwnerReady reports whether the object's owner can
 * take a repair request. Prefab answers are cached by hash in two catalogs.
 */
using HeimKit.Core.Prefabs;
using HeimKit.Core.World;
using UnityEngine;

namespace HeimKit.Features.HeimMender
{
    internal sealed class HeimMenderRules
    {
        /// <summary>
        /// Holds baseline health per prefab hash, with 0 marking an ineligible prefab; both
        /// catalogs stop adding entries at 4096, and uncached hashes are then recomputed on every
        /// call.
        /// </summary>
        private readonly PrefabCatalog<float> _prefabs = PrefabRegistry.Current.Catalog<float>(nameof(HeimMenderRules) + "._prefabs");
        private readonly PrefabCatalog<bool> _monsters = PrefabRegistry.Current.Catalog<bool>(nameof(HeimMenderRules) + "._monsters");

        public bool Monster(int hash)
        {
            if (_monsters.TryGetValue(hash, out bool value)) return value;
            GameObject prefab = PrefabRegistry.Current.Prefab(hash);
            // A prefab that cannot be found counts as not a monster.
            value = prefab && PrefabRegistry.Component<MonsterAI>(prefab);
            if (_monsters.Count < 4096) _monsters[hash] = value;
            return value;
        }

        public bool Eligible(ZDO zdo, out float health, out float maximum)
        {
            health = maximum = 0;
            // Objects with no creator id are rejected before any prefab lookup.
            if (!zdo.IsValid() || zdo.GetLong(ZDOVars.s_creator, 0) == 0) return false;
            int prefab = zdo.GetPrefab();
            if (!_prefabs.TryGetValue(prefab, out float baseline))
            {
                GameObject item = PrefabRegistry.Current.Prefab(prefab);
                Piece piece = item ? PrefabRegistry.Component<Piece>(item) : null;
                WearNTear wear = item ? PrefabRegistry.Component<WearNTear>(item) : null;
                ZNetView net = item ? PrefabRegistry.Component<ZNetView>(item) : null;
                baseline = piece && wear && net && net.m_persistent && wear.m_staticPosition &&
                    (piece.m_category == Piece.PieceCategory.BuildingWorkbench ||
                        piece.m_category == Piece.PieceCategory.BuildingStonecutter ||
                        piece.m_category == Piece.PieceCategory.Furniture) &&
                    !PrefabRegistry.Component<Container>(item) && !PrefabRegistry.Component<Ship>(item) &&
                    !PrefabRegistry.Component<Vagon>(item) && !PrefabRegistry.Component<Rigidbody>(item)
                        ? wear.m_health : 0;
                if (_prefabs.Count < 4096) _prefabs[prefab] = baseline;
            }
            // Rejects both cached zero baselines and non-finite values.
            if (!PlayerWorldScope.Finite(baseline) || baseline <= 0) return false;
            maximum = baseline;
            if (Game.m_worldLevel > 0)
            {
                if (!Game.instance) return false;
                // Example: baseline 100, world level 2 and multiplier 0.5 give 100 + 2 × 0.5 × 100
                // = 200.
                maximum += Game.m_worldLevel * Game.instance.m_worldLevelPieceHPMultiplier * maximum;
            }
            // An unset health value defaults to the maximum, so Damaged reports such a piece as
            // undamaged.
            health = zdo.GetFloat(ZDOVars.s_health, maximum);
            return PlayerWorldScope.Finite(maximum) && maximum > 0 && PlayerWorldScope.Finite(health) && health > 0 && PlayerWorldScope.Finite(zdo.GetPosition());
        }

        public bool Damaged(ZDO zdo) => Eligible(zdo, out float health, out float maximum) && health < maximum;
        /// <summary>
        /// Returns 0 when there is no world level, and -1 when a world level is set but no Game
        /// instance exists.
        /// </summary>
        public float HealthScale() => Game.m_worldLevel > 0 ? (Game.instance ? Game.m_worldLevel * Game.instance.m_worldLevelPieceHPMultiplier : -1) : 0;

        public static bool OwnerReady(ZDO zdo)
        {
            long owner = zdo.GetOwner();
            if (owner == 0) return false;
            // A locally owned object needs a live instance that wraps this exact ZDO, holds
            // ownership and carries WearNTear; a remote owner must be a ready peer with a
            // character.
            if (owner == ZDOMan.GetSessionID())
            {
                GameObject instance = ZNetScene.instance.FindInstance(zdo.m_uid);
                ZNetView net = instance ? instance.GetComponent<ZNetView>() : null;
                return net != null && net.IsValid() && ReferenceEquals(net.GetZDO(), zdo) &&
                    net.IsOwner() && instance.GetComponent<WearNTear>();
            }
            ZNetPeer peer = ZNet.instance.GetPeer(owner);
            return peer != null && peer.IsReady() && !peer.m_characterID.IsNone();
        }
    }
}
