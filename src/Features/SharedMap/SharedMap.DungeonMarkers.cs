/*
 * Turns placed dungeon locations in the world into shared map markers and records visits and loot
 * tracking for them. The constructor builds a catalog from the zone system's locations, keyed by
 * the stable hash of each location name, and keeps the location-proxy prefab's name and hash.
 * Sample and the timed background scan in Tick both pass proxy objects to Enqueue, which queues
 * one entry per gateway; Tick then drains at most 256 entries per call, turns each into a world
 * position and identity, and asks the store to discover it. SampleInterior marks gateways visited
 * when a player stands inside a dungeon. The lazily created subscription and the reusable lists
 * are shared between these calls and released by Dispose.
 */
#nullable enable
using HeimKit.Core.Prefabs;
using HeimKit.Core.Scheduling;
using HeimKit.Core.World;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace HeimKit.Features.SharedMap
{
    internal sealed class SharedMapDungeons : IDisposable
    {
        private readonly ZDOMan _world;
        private CandidateSubscription? _index;
        private readonly SharedMapDungeonStore _store;
        private readonly SharedMapExploration _map;
        private readonly SharedMapSettings _settings;
        private readonly SharedMapDiagnostics _diagnostics;
        private readonly string _proxyName;
        private readonly int _proxyHash;
        private readonly PrefabCatalog<SharedMapDungeonPrefab> _prefabs = PrefabRegistry.Current.Catalog<SharedMapDungeonPrefab>("SharedMapDungeons._prefabs");
        /// <summary>
        /// Reused buffers: _near holds nearby proxies for one sampling call, _scan holds one batch
        /// from the iterative world scan that _scanCursor walks through.
        /// </summary>
        private readonly List<ZDO> _near = new List<ZDO>(), _scan = new List<ZDO>();
        /// <summary>
        /// Player is null for entries from the background scan, which selects the explored-map
        /// discovery path in Tick instead of the nearby one.
        /// </summary>
        private readonly Queue<(SharedMapDungeonPrefab Prefab, Models.DungeonGateway Gateway, Vector3 Root, Quaternion Rotation, Vector3? Player)> _pending
            = new Queue<(SharedMapDungeonPrefab, Models.DungeonGateway, Vector3, Quaternion, Vector3?)>();
        private readonly ScheduleToken _nextScan = new ScheduleToken();
        /// <summary>
        /// Caches the identity array per placed dungeon, keyed by prefab name and exact root
        /// position, with indices matching that prefab's Gateways list.
        /// </summary>
        private readonly Dictionary<(string Prefab, Vector3 Position), string[]> _gatewayIdentities = new Dictionary<(string, Vector3), string[]>();
        private float _maximumOffset;
        /// <summary>
        /// _sector is the iterative scan's resume position, _scanCursor the next unread index in
        /// _scan, and _added counts discoveries since the last Report.
        /// </summary>
        private int _sector, _scanCursor, _added;
        private bool _scanComplete;
        private readonly SharedMapDungeonLoot? _loot;

        public SharedMapDungeons(ZDOMan world, SharedMapDungeonStore store, SharedMapExploration map,
            SharedMapSettings settings, SharedMapDiagnostics diagnostics)
        {
            _world = world;
            _store = store;
            _map = map;
            _settings = settings;
            _diagnostics = diagnostics;
            // Loot progress is tracked only when that setting is on; otherwise _loot stays null
            // and every loot call is skipped.
            if (settings.DungeonLootProgress.Value)
                _loot = new SharedMapDungeonLoot(world, store, diagnostics);
            GameObject? proxy = ZoneSystem.instance!.m_locationProxyPrefab;
            if (proxy == null || PrefabRegistry.Component<LocationProxy>(proxy) == null || PrefabRegistry.Component<ZNetView>(proxy) == null)
                throw new InvalidOperationException("Native dungeon location-proxy metadata is unavailable.");
            _proxyName = proxy.name;
            _proxyHash = _proxyName.GetStableHashCode();
            List<string> unsupported = new List<string>();
            HashSet<string> seenSources = new HashSet<string>(StringComparer.Ordinal);
            foreach (ZoneSystem.ZoneLocation location in ZoneSystem.instance.m_locations)
            {
                if (!location.m_prefab.IsValid) continue;
                string name = location.m_prefab.Name;
                // Only labelled prefabs are inspected, and each name once, even if several zone
                // locations use it.
                if (!SharedMapDungeonPrefab.Labels.ContainsKey(name) || !seenSources.Add(name)) continue;
                var reference = location.m_prefab;
                if (!reference.IsValid) { unsupported.Add(name); continue; }
                // Release in the finally block pairs with this Load whether inspection succeeds or
                // throws.
                SoftReferenceableAssets.LoadResult loadResult = reference.Load();
                try
                {
                    if (loadResult != SoftReferenceableAssets.LoadResult.Success || reference.Asset == null)
                        throw new InvalidDataException("Dungeon prefab could not be loaded for metadata inspection.");
                    SharedMapDungeonPrefab metadata = new SharedMapDungeonPrefab(reference.Asset);
                    int sourceHash = name.GetStableHashCode();
                    // Proxies are matched by the hash stored in the object, so two names colliding
                    // on one hash would be indistinguishable and the second is marked unsupported.
                    if (_prefabs.ContainsKey(sourceHash))
                        throw new InvalidDataException("Ambiguous dungeon location hash.");
                    _prefabs.Add(sourceHash, metadata);
                    _maximumOffset = Math.Max(_maximumOffset, metadata.MaximumOffset);
                }
                catch (InvalidDataException) { unsupported.Add(name); }
                finally { reference.Release(); }
            }
            _diagnostics.UnsupportedDungeons(unsupported);
            _diagnostics.DungeonReady(_prefabs.Count, _prefabs.Values.Sum(p => p.Gateways.Count),
                _store.Count, _map.Radius, _map.Interval,
                _settings.DungeonDiscoverPreviouslyExplored.Value, _settings.AllowPlayerMapWrites.Value);
        }

        public static void CheckCompatibility()
        {
            // Checks by reflection that the native fields and the FindSectorObjects overload this
            // feature relies on exist with the expected types, throwing MissingMemberException
            // otherwise.
            if (typeof(ZoneSystem).GetField("m_locations")?.FieldType != typeof(List<ZoneSystem.ZoneLocation>)
                || typeof(ZoneSystem).GetField("m_locationProxyPrefab")?.FieldType != typeof(GameObject)
                || typeof(Teleport).GetField("m_targetPoint")?.FieldType != typeof(Teleport)
                || typeof(ZDOMan).GetMethod("FindSectorObjects",
                    new[] { typeof(Vector2s), typeof(SimulationDistance), typeof(List<ZDO>), typeof(List<ZDO>) }) == null)
                throw new MissingMemberException("Native dungeon entrance discovery APIs are unavailable.");
        }

        public void Sample(Vector3 player)
        {
            float zone = ZoneSystem.instance!.m_zoneSize;
            if (!SharedMapExploration.Finite(zone) || zone < 16f)
                throw new InvalidOperationException("Unsupported native dungeon-sector geometry.");
            _near.Clear();
            // The reach must cover the map radius plus the farthest gateway offset; radius 200,
            // offset 40, zone 64 gives ceil(240 / 64) + 1 = 5.
            int span = (int)Math.Ceiling((_map.Radius + _maximumOffset) / zone) + 1;
            // The subscription is created on first use and shared with SampleInterior; it only
            // passes objects whose prefab hash is the proxy's.
            _index ??= WorldObjectProvider.Current.Subscribe("SharedMap", z => z.GetPrefab() == _proxyHash, ScanKind.NearbyAndDistant);
            _index.Read(player, span, _near, true, true);
            foreach (ZDO zdo in _near)
                Enqueue(zdo, player);
        }

        public void SampleInterior(Vector3 player, long peer, float now)
        {
            if (!SharedMapDungeonPrefab.Finite(player) || !Character.InInterior(player)) return;
            Vector2s sector = ZoneSystem.GetZone(player);
            _near.Clear();
            _index ??= WorldObjectProvider.Current.Subscribe("SharedMap", z => z.GetPrefab() == _proxyHash, ScanKind.NearbyAndDistant);
            _index.Read(player, 0, _near, true, true);
            // An oversized result is treated as unusable and nothing is recorded.
            if (_near.Count > 65536) return;
            ZDO? ordinary = null;
            foreach (ZDO zdo in _near)
            {
                if (!zdo.IsValid() || !zdo.Persistent || zdo.GetPrefab() != _proxyHash
                    || !SharedMapDungeonPrefab.Finite(zdo.GetPosition()) || Character.InInterior(zdo.GetPosition())
                    || ZoneSystem.GetZone(zdo.GetPosition()) != sector)
                    continue;
                // Exactly one qualifying proxy in the player's zone is required; a second one
                // makes the dungeon ambiguous and the call stops.
                if (ordinary != null) return;
                ordinary = zdo;
            }
            if (ordinary == null || !_prefabs.TryGetValue(ordinary.GetInt(ZDOVars.s_location), out SharedMapDungeonPrefab prefab))
                return;
            Vector3 root = ordinary.GetPosition();
            Quaternion rotation = ordinary.GetRotation();
            if (!SharedMapExploration.Finite(rotation.x) || !SharedMapExploration.Finite(rotation.y)
                || !SharedMapExploration.Finite(rotation.z) || !SharedMapExploration.Finite(rotation.w))
                return;
            int observed = 0;
            foreach (Models.DungeonGateway gateway in prefab.Gateways)
            {
                string identity = GatewayIdentity(prefab, root, gateway.Path);
                // Counts gateways for which Visit returns true; loot is tracked only for gateways
                // already held in the store.
                if (_store.Visit(identity)) observed++;
                if (_store.Contains(identity)) TrackLoot(identity, prefab, root, rotation, gateway);
            }
            if (observed > 0) _diagnostics.DungeonVisited(now, prefab.Name, peer, observed);
        }

        private void Enqueue(ZDO zdo, Vector3? player)
        {
            // Rejects invalid or temporary objects and proxies whose stored location hash is not
            // in the catalog.
            if (!zdo.IsValid() || !zdo.Persistent || zdo.GetPrefab() != _proxyHash
                || !_prefabs.TryGetValue(zdo.GetInt(ZDOVars.s_location), out SharedMapDungeonPrefab prefab))
                return;
            Vector3 root = zdo.GetPosition();
            Quaternion rotation = zdo.GetRotation();
            if (!SharedMapDungeonPrefab.Finite(root) || Character.InInterior(root)
                || !SharedMapExploration.Finite(rotation.x) || !SharedMapExploration.Finite(rotation.y)
                || !SharedMapExploration.Finite(rotation.z) || !SharedMapExploration.Finite(rotation.w))
                return;
            if (player != null)
            {
                // Distances are squared in double to avoid float overflow; the root may lie up to
                // MaximumOffset beyond the map radius because a gateway can still fall inside it,
                // so radius 100, offset 30 keeps a root at dx 120, dz 0.
                double dx = (double)root.x - player.Value.x, dz = (double)root.z - player.Value.z;
                double outer = _map.Radius + prefab.MaximumOffset;
                if (dx * dx + dz * dz > outer * outer) return;
            }
            foreach (Models.DungeonGateway gateway in prefab.Gateways)
            {
                // Hitting the queue limit throws rather than dropping entries silently.
                if (_pending.Count >= 65536)
                    throw new InvalidOperationException("Dungeon encounter queue limit exceeded; discoveries and prior table data were retained.");
                _pending.Enqueue((prefab, gateway, root, rotation, player));
            }
        }

        public void Tick(float now)
        {
            // The background scan runs only if explored-map discovery is enabled, or if loot
            // tracking is on and the store already has entries.
            if (_settings.DungeonDiscoverPreviouslyExplored.Value || (_store.Count > 0 && _loot != null))
            {
                // Scanning pauses while the queue holds 32768 or more entries, leaving headroom
                // below Enqueue's hard limit.
                if (_nextScan.Ready(now) && _pending.Count < 32768)
                {
                    if (_scanCursor == _scan.Count)
                    {
                        // After a full pass has been consumed, the sector cursor is reset and the
                        // next pass waits one table interval; otherwise the next batch is fetched,
                        // which advances _sector.
                        if (_scanComplete)
                        {
                            _scanComplete = false;
                            _sector = 0;
                            _nextScan.Postpone(now, _settings.TableIntervalSeconds.Value);
                        }
                        else
                        {
                            _scan.Clear(); _scanCursor = 0;
                            _scanComplete = _world.GetAllZDOsWithPrefabIterative(_proxyName, _scan, ref _sector);
                            if (_scan.Count > 65536)
                                throw new InvalidOperationException("Dungeon scan candidate limit exceeded; discoveries were retained.");
                        }
                    }
                    // At most 256 scanned candidates are queued per tick, and fewer if the queue
                    // fills.
                    for (int i = 0; i < 256
                        && _scanCursor < _scan.Count && _pending.Count < 32768; i++)
                        Enqueue(_scan[_scanCursor++], null);
                }
            }

            for (int i = 0; i < 256 && _pending.Count > 0; i++)
            {
                var item = _pending.Dequeue();
                // Rebuilds the world position of the gateway; root (100, 30, 200) with no rotation
                // and offset (5, 0, -3) gives (105, 30, 197).
                Vector3 p = item.Root + item.Rotation * item.Gateway.Offset;
                if (!SharedMapDungeonPrefab.Finite(p) || Character.InInterior(p)) continue;
                string identity = GatewayIdentity(item.Prefab, item.Root, item.Gateway.Path);
                // Already known gateways are not rediscovered, but still get their visits shared
                // and loot tracked.
                if (_store.Contains(identity)) { TrackLoot(identity, item.Prefab, item.Root, item.Rotation, item.Gateway); continue; }
                var marker = new Models.MapMarker(item.Prefab.Label, p.x, p.y, p.z, identity);
                // Player-sourced entries need the gateway itself within the map radius, a stricter
                // test than Enqueue's, plus the store's nearby check; scan entries need the
                // setting, an explored map point and the store's explored check.
                bool added = item.Player != null
                    ? ((double)p.x - item.Player.Value.x) * ((double)p.x - item.Player.Value.x)
                        + ((double)p.z - item.Player.Value.z) * ((double)p.z - item.Player.Value.z) <= (double)_map.Radius * (double)_map.Radius
                        && _store.DiscoverNearby(marker, item.Player.Value.x, item.Player.Value.z, _map.Radius)
                    : _settings.DungeonDiscoverPreviouslyExplored.Value
                        && _map.IsExplored(p.x, p.z) && _store.DiscoverExplored(marker, _map);
                if (added)
                {
                    TrackLoot(identity, item.Prefab, item.Root, item.Rotation, item.Gateway);
                    _added++;
                    _diagnostics.DungeonDiscovered(marker, item.Prefab.Name, item.Root, item.Player, _map.Radius);
                }
            }
            // Loot updates wait until a DungeonDB instance exists.
            if (DungeonDB.instance != null) _loot?.Tick(now, _settings.TableIntervalSeconds.Value);
        }

        private string[] GatewayIdentities(SharedMapDungeonPrefab prefab, Vector3 root)
        {
            var key = (prefab.Name, root);
            // The cache is keyed by exact position, so the same dungeon reached again reuses its
            // identities.
            if (_gatewayIdentities.TryGetValue(key, out string[]? cached)) return cached;
            if (_gatewayIdentities.Count >= 65536) throw new InvalidOperationException("Dungeon placed-source cache limit exceeded.");
            cached = new string[prefab.Gateways.Count];
            for (int i = 0; i < cached.Length; i++)
                cached[i] = SharedMapDungeonIdentity.Create(prefab.Name, root.x, root.y, root.z, prefab.Gateways[i].Path);
            _gatewayIdentities.Add(key, cached);
            return cached;
        }

        private string GatewayIdentity(SharedMapDungeonPrefab prefab, Vector3 root, string path)
        {
            string[] identities = GatewayIdentities(prefab, root);
            // Returns the identity at the index of the first gateway whose path matches; an
            // unknown path throws.
            for (int i = 0; i < prefab.Gateways.Count; i++)
                if (prefab.Gateways[i].Path == path) return identities[i];
            throw new InvalidOperationException("Dungeon gateway is outside its validated template.");
        }

        private void TrackLoot(string identity, SharedMapDungeonPrefab prefab, Vector3 root,
            Quaternion rotation, Models.DungeonGateway gateway)
        {
            // Every gateway of the same placed dungeon is passed together so the store can share a
            // visit among them.
            _store.ShareVisits(GatewayIdentities(prefab, root));
            // Loot is tracked only for this fixed subset of prefab names, at the gateway's
            // interior point in world space.
            if (_loot != null && new[] { "Crypt2", "Crypt3", "Crypt4", "Hildir_crypt",
                "Mistlands_DvergrTownEntrance1", "Mistlands_DvergrTownEntrance2", "MountainCave02",
                "Hildir_cave", "TheHole01", "MorkBorg" }.Contains(prefab.Name))
                _loot.Track(identity, prefab, root, rotation, root + rotation * gateway.InteriorOffset);
        }

        /// <summary>
        /// The loot setting is forwarded so the store can include or leave out loot details in the
        /// markers it returns.
        /// </summary>
        public IReadOnlyList<Models.MapMarker> Read() => _store.Read(_settings.DungeonLootProgress.Value);
        public void Report(float now)
        {
            // The discovery count is reported and then reset, so each report covers only the
            // period since the previous one.
            _diagnostics.DungeonResults(_added);
            _diagnostics.DungeonLootResults(_loot?.TakeChanges() ?? 0);
            _added = 0;
            _diagnostics.DungeonCatalog(now, _store.Count, _pending.Count, _settings.DungeonDiscoverPreviouslyExplored.Value);
        }

        public void Dispose()
        {
            _index?.Dispose();
            _index = null;
            _pending.Clear();
            _gatewayIdentities.Clear();
            _scan.Clear();
            _near.Clear();
            _prefabs.Clear();
            _added = 0;
        }
    }
}
#nullable restore
