/*
 * Builds personal map markers from the world around the player, spreading the work over many game
 * ticks. Each Tick first catalogues up to 16 world location prefabs, then turns a recorded dungeon
 * entry into a marker at once, then reads one resource prefab, and finally advances a
 * sector-by-sector scan whose finished result is handed back as a whole list. The scan recognises
 * dungeons, landmarks, deposits and spawners through the catalogues the earlier steps fill. An
 * object whose prefab is not yet catalogued is therefore not marked on that pass. Entered is the
 * only outside feed into the entry queue, and each completed scan rebuilds PortalAliases.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using HeimKit.Core.Prefabs;
using HeimKit.Core.Scheduling;
using HeimKit.Core.World;
using HeimKit.Features.SharedMap.Models;
using UnityEngine;
namespace HeimKit.Features.SharedMap
{
    /// <summary>
    /// Owns the scan enumerator and a pending asset load, so Dispose must run when the object is
    /// dropped.
    /// </summary>
    internal sealed class SharedMapLocalDiscovery : IDisposable
    {
        private readonly PrefabCatalog<SharedMapResourcePrefab> _resources = PrefabRegistry.Current.Catalog<SharedMapResourcePrefab>("personal.resources");
        private readonly PrefabCatalog<SharedMapLandmarkPrefab> _landmarks = PrefabRegistry.Current.Catalog<SharedMapLandmarkPrefab>("personal.landmarks");
        private readonly PrefabCatalog<SharedMapDungeonPrefab> _dungeons = PrefabRegistry.Current.Catalog<SharedMapDungeonPrefab>("personal.dungeons");
        private readonly PrefabAssetRequest _asset = new();
        /// <summary>
        /// Cursor into SharedMapResources.Catalog; Tick moves it by one per call until every
        /// resource prefab has been tried once.
        /// </summary>
        private int _resourceIndex;
        /// <summary>
        /// Cursor into ZoneSystem's location list. It only moves past a location once that location
        /// is catalogued or ruled out, and reaching the end tells ResolveEntry that an unknown
        /// dungeon will never become known.
        /// </summary>
        private int _locationIndex;
        /// <summary>
        /// The scan in progress, or null between scans; it keeps the centre and radius it started
        /// with until it finishes.
        /// </summary>
        private IEnumerator<bool>? _scan;
        /// <summary>
        /// Earliest time a new scan may start, two seconds after the last one finished.
        /// </summary>
        private float _next;
        /// <summary>
        /// Markers from the last completed scan, replaced by Scan at its end and handed out by
        /// Tick.
        /// </summary>
        private List<SharedMapPersonalMarker> _rows = new();
        /// <summary>
        /// Maps each grouped portal's marker key to its group's marker key, both under owner
        /// long.MinValue; cleared and refilled by every completed scan.
        /// </summary>
        internal readonly Dictionary<string, string> PortalAliases = new();
        /// <summary>
        /// Dungeon entries not yet turned into markers: location hash, location root position and
        /// rotation, and the door's position; at most 16 are kept, dropping the oldest.
        /// </summary>
        private readonly Queue<ValueTuple<int, Vector3, Quaternion, Vector3>> _entries = new();
        /// <summary>
        /// Records an entry only for a door inside a location proxy with a valid ZDO and the entry
        /// hover text; any other door is ignored.
        /// </summary>
        internal void Entered(Teleport door)
        {
            LocationProxy? proxy = door.GetComponentInParent<LocationProxy>();
            ZDO? dungeon = proxy == null ? null : proxy.GetComponent<ZNetView>()?.GetZDO();
            if (dungeon == null || !dungeon.IsValid() || door.m_hoverText != "$location_enter")
                return;
            if (_entries.Count >= 16)
                _entries.Dequeue();
            _entries.Enqueue((
                dungeon.GetInt(ZDOVars.s_location),
                dungeon.GetPosition(),
                dungeon.GetRotation(),
                door.transform.position));
        }
        /// <summary>
        /// Turns the oldest entry into a one-marker list or returns null. An entry whose dungeon is
        /// not yet catalogued stays at the head and blocks the queue until ReadLocation has walked
        /// every location, after which it is dropped.
        /// </summary>
        private List<SharedMapPersonalMarker>? ResolveEntry()
        {
            if (_entries.Count == 0)
                return null;
            var (location, root, rotation, observed) = _entries.Peek();
            if (!_dungeons.TryGetValue(location, out var dungeon))
            {
                if (_locationIndex >= ZoneSystem.instance.m_locations.Count)
                    _entries.Dequeue();
                return null;
            }
            // From here the entry is consumed even if no gateway matches it.
            _entries.Dequeue();
            foreach (var gateway in dungeon.Gateways)
            {
                Vector3 doorway = root + rotation * gateway.Offset;
                // A gateway matches only within one unit of the door that was used, since the
                // squared distance must be at most 1.
                if ((doorway - observed).sqrMagnitude > 1f)
                    continue;
                // The identity is built from the location root the same way Scan builds it, so
                // this marker and the scanned one share a key.
                string key = SharedMapDungeonIdentity.Create(
                    dungeon.Name,
                    root.x,
                    root.y,
                    root.z,
                    gateway.Path);
                return new List<SharedMapPersonalMarker>
                {
                    new SharedMapPersonalMarker(
                        SharedMapPinState.MarkerKey(SharedMapTableData.DungeonOwner, key),
                        new MapPin(
                            SharedMapTableData.DungeonOwner,
                            dungeon.Label,
                            doorway.x,
                            doorway.y,
                            doorway.z,
                            (int)Minimap.PinType.Icon2,
                            false,
                            ""))
                };
            }
            return null;
        }
        /// <summary>
        /// Returns markers only on ticks where an entry resolves or a scan finishes, otherwise
        /// null; a resolved entry takes the whole tick, so the scan does not advance then.
        /// </summary>
        internal List<SharedMapPersonalMarker>? Tick(float now, Vector3 centre, float radius, float portalDistance)
        {
            ReadLocation(now);
            List<SharedMapPersonalMarker>? observedDoor = ResolveEntry();
            if (observedDoor != null)
                return observedDoor;
            // These guards follow the catalogue and entry steps, so those keep working inside
            // interiors, where only the scan is skipped; radius must lie in (0, 1024].
            if (Character.InInterior(centre) || !SharedMapDungeonPrefab.Finite(centre) || radius <= 0f || radius > 1024f)
                return null;
            if (_resourceIndex < SharedMapResources.Catalog.Length)
            {
                var source = SharedMapResources.Catalog[_resourceIndex++];
                int hash = source.Prefab.GetStableHashCode();
                // A prefab that Read cannot parse is left out and not retried, because the cursor
                // has already moved on.
                if (!_resources.TryReuse(hash, out _) &&
                    SharedMapResourcePrefab.Read(source.Prefab, source.Kind, source.Drop, source.Successor) is { } prefab)
                    _resources.Add(prefab.Hash, prefab);
            }
            // A running scan always continues; only starting a new one waits for the cooldown.
            if (_scan == null && now < _next)
                return null;
            _scan ??= Scan(centre, radius, portalDistance).GetEnumerator();
            // True means the enumerator is exhausted; until then the scan resumes from its last
            // yield on the next tick.
            if (!WorkSlice.Advance(_scan, 1, 12, null, null))
                return null;
            _scan.Dispose();
            _scan = null;
            _next = now + 2f;
            // _rows gets a fresh list, so the returned one is no longer held here.
            List<SharedMapPersonalMarker> rows = _rows;
            _rows = new List<SharedMapPersonalMarker>();
            return rows;
        }
        /// <summary>
        /// Catalogues up to 16 locations per call but loads at most one prefab asset, returning
        /// right after it. Structures are recorded from their name alone, runestones and dungeons
        /// need the loaded prefab, and all other locations are skipped.
        /// </summary>
        private void ReadLocation(float now)
        {
            var locations = ZoneSystem.instance.m_locations;
            for (int inspected = 0; inspected < 16 && _locationIndex < locations.Count; inspected++)
            {
                var placed = locations[_locationIndex];
                if (!placed.m_prefab.IsValid)
                {
                    _locationIndex++;
                    continue;
                }
                string name = PrefabAssetRequest.AssetName(ref placed.m_prefab);
                int hash = name.GetStableHashCode();
                if (SharedMapLandmarkPrefab.StructureLabel(name) is { } structureLabel)
                {
                    _landmarks[hash] = SharedMapLandmarkPrefab.LocationRoot(name, structureLabel);
                    _locationIndex++;
                    continue;
                }
                if (!SharedMapLandmarkPrefab.Runestones.ContainsKey(name) && !SharedMapDungeonPrefab.Labels.ContainsKey(name))
                {
                    _locationIndex++;
                    continue;
                }
                // If the asset is not ready, the cursor stays put and the same location is asked
                // for on the next tick.
                if (!_asset.TryGet(placed.m_prefab, now, out GameObject? root, name))
                    return;
                try
                {
                    // A dungeon prefab that throws InvalidDataException is skipped without being
                    // catalogued; that exception from a runestone read, or any other exception,
                    // propagates after the asset is released.
                    if (root != null && SharedMapDungeonPrefab.Labels.ContainsKey(name))
                        _dungeons[hash] = new SharedMapDungeonPrefab(root);
                    else if (root != null && SharedMapLandmarkPrefab.ReadRunestone(root) is { } runestone)
                        _landmarks[hash] = runestone;
                }
                catch (InvalidDataException) when (SharedMapDungeonPrefab.Labels.ContainsKey(name))
                {
                }
                finally
                {
                    _asset.Dispose();
                }
                _locationIndex++;
                return;
            }
        }
        /// <summary>
        /// Flametal pillar identities ignore height: a pillar at x 100, z 200 gets one identity
        /// whether its y reads 37.5 or 40.
        /// </summary>
        internal static string ResourceSource(ResourceKind kind, float x, float y, float z) =>
            SharedMapPortalIdentity.Create((int)kind, x, kind == ResourceKind.FlametalPillar ? 0f : y, z);
        /// <summary>
        /// Collects markers into a keyed map, yielding after each chunk of 32 objects, and only at
        /// the end groups portals and deposits and publishes _rows.
        /// </summary>
        private IEnumerable<bool> Scan(Vector3 centre, float radius, float portalDistance)
        {
            var map = new Dictionary<string, SharedMapPersonalMarker>();
            var portals = new List<MapMarker>();
            var deposits = new List<ResourceDeposit>();
            var depositSources = new Dictionary<int, string>();
            var seen = new HashSet<ZDOID>();
            var world = ZDOMan.instance;
            // Zones are taken from a square reaching radius plus 128 on x and z; exact distance
            // checks happen per object.
            var radiusVector = new Vector3(radius + 128f, 0f, radius + 128f);
            Vector2s first = ZoneSystem.GetZone(centre - radiusVector);
            Vector2s last = ZoneSystem.GetZone(centre + radiusVector);
            int dungeonHash = ZoneSystem.instance.m_locationProxyPrefab.name.GetStableHashCode();
            // A repeated key overwrites the earlier marker; once 8192 keys exist, every further
            // observation is ignored, including repeats.
            void Observe(long owner, Minimap.PinType icon, string id, string label, Vector3 point)
            {
                if (Character.InInterior(point) || !SharedMapDungeonPrefab.Finite(point) || !SharedMapPersonalMarkers.Nearby(centre, point, radius))
                    return;
                string key = SharedMapPinState.MarkerKey(owner, id);
                if (map.Count < SharedMapPersonalMarkers.Maximum)
                    map[key] = new SharedMapPersonalMarker(key, new MapPin(
                        owner,
                        label,
                        point.x,
                        point.y,
                        point.z,
                        (int)icon,
                        false,
                        ""));
            }
            // Only portals with a nonzero creator are collected, out to portalDistance beyond the
            // radius, so a group can take members past the edge while its own marker must still
            // pass Observe's radius check.
            void ObservePortal(ZDO portal, Vector3 position)
            {
                if (portal.GetLong(ZDOVars.s_creator) != 0L &&
                    SharedMapPersonalMarkers.Nearby(centre, position, radius + portalDistance))
                    portals.Add(SharedMapPortalClusters.Observe(
                        portal.GetPrefab(),
                        position,
                        portal.GetString(ZDOVars.s_tag, ""),
                        portal.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal).IsNone()));
            }
            // Places one marker per landmark point at the record's position plus its rotated
            // offset, while the identity uses the record's own position; owner and icon separate
            // spawners, structures and other landmarks.
            void ObserveLandmark(ZDO record, SharedMapLandmarkPrefab meta, bool spawner)
            {
                Vector3 position = record.GetPosition();
                foreach (var point in meta.Points)
                {
                    bool shared = SharedMapLandmarkPrefab.StructureLabel(meta.Name) != null;
                    long owner = spawner ? SharedMapTableData.SpawnerOwner :
                        shared ? SharedMapTableData.StructureOwner : SharedMapTableData.RunestoneOwner;
                    string identity = SharedMapLandmarkStore.SourceIdentity(
                        meta.Name,
                        position.x,
                        position.y,
                        position.z,
                        point.Path,
                        spawner);
                    Observe(
                        owner,
                        shared ? Minimap.PinType.Icon1 : Minimap.PinType.Icon3,
                        identity,
                        point.Label,
                        position + record.GetRotation() * point.Point);
                }
            }
            // Grouping callback recording which group marker stands for each member portal.
            void MapAlias(MapMarker member, string group)
            {
                PortalAliases[SharedMapPinState.MarkerKey(SharedMapTableData.PortalOwner, member.Identity)] =
                    SharedMapPinState.MarkerKey(SharedMapTableData.PortalOwner, group);
            }
            for (int x = first.x; x <= last.x; x++)
            {
                for (int y = first.y; y <= last.y; y++)
                {
                    var sector = new Vector2s(x, y);
                    // A sector with thousands of unrelated prefab lookups can satisfy the
                    // per-frame work budget before the first live portal is inspected.
                    for (int i = 0; ; i += 32)
                    {
                        // The list is borrowed again after every yield and checked against its
                        // current count, so a list that shrinks or vanishes while suspended ends
                        // the loop.
                        IReadOnlyList<ZDO>? portalSector = WorldObjectProvider.BorrowPortalSector(world, sector);
                        if (portalSector == null || i >= portalSector.Count)
                            break;
                        for (int j = i; j < Math.Min(i + 32, portalSector.Count); j++)
                        {
                            ZDO portal = portalSector[j];
                            // seen counts each object once across both passes, so portals handled
                            // here are skipped in the world pass.
                            if (portal == null || !portal.IsValid() || !portal.Persistent || !seen.Add(portal.m_uid))
                                continue;
                            Vector3 position = portal.GetPosition();
                            if (SharedMapDungeonPrefab.Finite(position) && !Character.InInterior(position))
                                ObservePortal(portal, position);
                        }
                        yield return true;
                    }
                    yield return true;
                    // Inspect a bounded chunk before yielding to preserve frame latency.
                    for (int i = 0; ; i += 32)
                    {
                        IReadOnlyList<ZDO>? worldSector = WorldObjectProvider.BorrowSector(world, sector);
                        if (worldSector == null || i >= worldSector.Count)
                            break;
                        for (int j = i; j < Math.Min(i + 32, worldSector.Count); j++)
                        {
                            ZDO entry = worldSector[j];
                            if (entry == null || !entry.IsValid() || !entry.Persistent || !seen.Add(entry.m_uid))
                                continue;
                            Vector3 point = entry.GetPosition();
                            if (!SharedMapDungeonPrefab.Finite(point) || Character.InInterior(point))
                                continue;
                            int prefab = entry.GetPrefab();
                            // Location proxies give a marker per gateway of a catalogued dungeon
                            // and, separately, markers for a catalogued landmark; Observe does
                            // their radius test.
                            if (prefab == dungeonHash)
                            {
                                int location = entry.GetInt(ZDOVars.s_location);
                                if (_dungeons.TryGetValue(location, out var dungeon))
                                    foreach (var gateway in dungeon.Gateways)
                                    {
                                        Vector3 doorway = point + entry.GetRotation() * gateway.Offset;
                                        Observe(
                                            SharedMapTableData.DungeonOwner,
                                            Minimap.PinType.Icon2,
                                            SharedMapDungeonIdentity.Create(
                                                dungeon.Name,
                                                point.x,
                                                point.y,
                                                point.z,
                                                gateway.Path),
                                            dungeon.Label,
                                            doorway);
                                    }
                                if (_landmarks.TryGetValue(location, out var landmark))
                                    ObserveLandmark(entry, landmark, false);
                                continue;
                            }
                            if (Game.instance.PortalPrefabHash.Contains(prefab))
                            {
                                ObservePortal(entry, point);
                                continue;
                            }
                            // Resources and spawners must themselves stand within the radius.
                            if (!SharedMapPersonalMarkers.Nearby(centre, point, radius))
                                continue;
                            if (_resources.TryGetValue(prefab, out var resource) && entry.GetLong(ZDOVars.s_creator) == 0L)
                            {
                                MiningProgress? progress = resource.Progress(entry);
                                // Fully mined deposits and dead flametal pillars are not marked.
                                if (progress?.RemainingSections == 0 ||
                                    (resource.Kind == ResourceKind.FlametalPillar && entry.GetBool(ZDOVars.s_dead)))
                                    continue;
                                bool silver = resource.Kind == ResourceKind.Silver;
                                // Silver whose name lacks the _frac suffix is marked only once
                                // sections are gone, such as 3 of 5 left; an untouched or unread
                                // one is skipped.
                                if (silver && !resource.Name.EndsWith("_frac", StringComparison.Ordinal) &&
                                    (progress == null || progress.Value.RemainingSections >= progress.Value.TotalSections))
                                    continue;
                                string source = ResourceSource(resource.Kind, point.x, point.y, point.z);
                                // Ordinals start at 1; Group reports a cluster's identity as an
                                // ordinal, which depositSources turns back into the position-based
                                // source id.
                                int ordinal = deposits.Count + 1;
                                depositSources.Add(ordinal, source);
                                deposits.Add(new ResourceDeposit(
                                    ordinal,
                                    resource.Kind,
                                    point.x,
                                    point.y,
                                    point.z,
                                    false,
                                    progress,
                                    silver,
                                    resource.SapPercentage(entry)) { Skull = resource.SkullBounds(entry) });
                            }
                            else if (PrefabRegistry.Current.TryGet(prefab, out var info)
                                && SharedMapLandmarkPrefab.PhysicalSpawnerPrefab(info.Name))
                            {
                                // Spawner data is read once per prefab and cached under the prefab
                                // hash; an unreadable prefab is not cached and is tried again on
                                // each encounter.
                                if (!_landmarks.TryGetValue(prefab, out var spawner))
                                {
                                    spawner = SharedMapLandmarkPrefab.ReadSpawner(info.Prefab, out _);
                                    if (spawner == null)
                                        continue;
                                    _landmarks.Add(prefab, spawner);
                                }
                                ObserveLandmark(entry, spawner, true);
                            }
                        }
                        // The last chunk ends without its own yield.
                        if (worldSector.Count <= i + 32)
                            break;
                        yield return true;
                    }
                }
            }
            // Aliases are rebuilt from scratch, so they reflect only the latest completed scan.
            PortalAliases.Clear();
            // Sorting by identity makes grouping independent of the order in which sectors were
            // walked.
            portals.Sort((a, b) => StringComparer.Ordinal.Compare(a.Identity, b.Identity));
            foreach (MapMarker cluster in SharedMapPortalClusters.Group(portals, portalDistance, MapAlias))
            {
                Observe(
                    SharedMapTableData.PortalPinOwner(cluster),
                    Minimap.PinType.Icon4,
                    cluster.Identity,
                    cluster.Name,
                    new Vector3(cluster.X, cluster.Y, cluster.Z));
            }
            foreach (MapMarker cluster in SharedMapResourceClusters.Group(deposits, 0f, true, null, _ => true, null))
            {
                Observe(
                    SharedMapTableData.ResourceOwner,
                    Minimap.PinType.Icon3,
                    depositSources[int.Parse(cluster.Identity, CultureInfo.InvariantCulture)],
                    cluster.Name,
                    new Vector3(cluster.X, cluster.Y, cluster.Z));
            }
            // Published only when the enumerator reaches its end.
            _rows = new List<SharedMapPersonalMarker>(map.Values);
        }
        /// <summary>
        /// Stops a half-finished scan and releases a pending asset load.
        /// </summary>
        public void Dispose()
        {
            _scan?.Dispose();
            _asset.Dispose();
        }
    }
}
