/*
 * Counts objective pickups inside tracked dungeons and writes total and picked figures to the
 * dungeon store for each gateway. Track groups gateways by prefab name and root into one target.
 * Each Tick either finishes one pending async room-prefab load or examines one target in
 * round-robin order. Examining a target rebuilds the expected pickup sites from prefab templates
 * and, for generated dungeons, from the generator's saved room layout. It then matches nearby
 * persistent world records to those sites on a one-unit grid. Any doubt, such as a missing layout,
 * an ambiguous match or a hit limit, marks the target unknown and retries after ten seconds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using HeimKit.Core.Scheduling;
using HeimKit.Core.World;
using HeimKit.Features.SharedMap.Models;
using HeimKit.Core.Diagnostics;
using HeimKit.Core.Prefabs;
using SoftReferenceableAssets;
using UnityEngine;

namespace HeimKit.Features.SharedMap
{
    internal sealed class SharedMapDungeonLoot : IDisposable
    {
        private sealed class Target
        {
            /// <summary>
            /// EmptySince is -1 while no empty observation is being timed. Gateways collects every
            /// child gateway reported for this physical dungeon.
            /// </summary>
            public SharedMapDungeonPrefab Prefab; public Vector3 Root, Interior; public Quaternion Rotation; public readonly HashSet<string> Gateways = new HashSet<string>(); public readonly ScheduleToken Next = new ScheduleToken(); public float EmptySince = -1f;
        }
        private readonly ZDOMan _world; private readonly SharedMapDungeonStore _store; private readonly SharedMapDiagnostics _diagnostics; readonly Dictionary<string, Target> _targets = new Dictionary<string, Target>();
        /// <summary>
        /// Maps a prefab name and root to the hashed target id, so repeated Track calls reuse one
        /// target.
        /// </summary>
        readonly Dictionary<(string, Vector3), string> _targetIdentities = new Dictionary<(string, Vector3), string>();
        /// <summary>
        /// _order and _cursor drive round-robin selection. _roomPending, _roomHash and
        /// _roomReference describe the single room asset being loaded across ticks. _rooms caches
        /// template points per room hash, and _claims records which target owns each pickup record.
        /// </summary>
        readonly List<string> _order = new List<string>(); int _cursor, _roomHash, _changed; bool _roomPending; SoftReference<GameObject> _roomReference; readonly PrefabCatalog<(int Hash, Vector3 Position, string Item)[]> _rooms = PrefabRegistry.Current.Catalog<(int Hash, Vector3 Position, string Item)[]>("SharedMapDungeonLoot._rooms"); readonly Dictionary<ZDOID, string> _claims = new Dictionary<ZDOID, string>();
        readonly List<ZDO> _near = new List<ZDO>();
        /// <summary>
        /// Scratch collections reused by Tick. _cells buckets expected sites by prefab hash and
        /// floored position, and spare lists are pooled in _cellLists.
        /// </summary>
        readonly List<ZDO> _objects = new List<ZDO>(); readonly List<(int Hash, Vector3 Position)> _points = new List<(int Hash, Vector3 Position)>(); readonly Dictionary<(int Hash, int X, int Y, int Z), List<Vector3>> _cells = new Dictionary<(int Hash, int X, int Y, int Z), List<Vector3>>(); readonly Stack<List<Vector3>> _cellLists = new Stack<List<Vector3>>(); readonly HashSet<int> _pickupHashes = new HashSet<int>(); readonly HashSet<ZDOID> _seen = new HashSet<ZDOID>(); readonly HashSet<(int Hash, float X, float Y, float Z)> _matchedSites = new HashSet<(int Hash, float X, float Y, float Z)>(); readonly PrefabAssetRequest _asset = new PrefabAssetRequest(); readonly Dictionary<int, float> _roomRetry = new Dictionary<int, float>();
        public SharedMapDungeonLoot(ZDOMan world, SharedMapDungeonStore store, SharedMapDiagnostics diagnostics) { _world = world; _store = store; _diagnostics = diagnostics; }
        // Catalog objectives whose pickup templates a map may position. Ordinary loot remains decorative.
        internal static bool Objective(string location, string item)
        {
            // Only the listed location and item pairs count; every other location returns false.
            if (location == "Crypt2" || location == "Crypt3" || location == "Crypt4" || location == "Hildir_crypt") return item == "SurtlingCore";
            if (location == "Mistlands_DvergrTownEntrance1" || location == "Mistlands_DvergrTownEntrance2") return item == "BlackCore";
            if (location == "MountainCave02" || location == "Hildir_cave") return item == "WolfHairBundle";
            if (location == "TheHole01") return item == "FrostCore";
            // Any item whose name starts with AncientGemstone counts for this location.
            return location == "MorkBorg" && item.StartsWith("AncientGemstone", StringComparison.Ordinal);
        }
        internal static (int Hash, Vector3 Position, string Item)[] Points(GameObject root, Transform exclude = null)
        {
            PrefabRegistry.Current.Observe(root);
            List<(int Hash, Vector3 Position, string Item)> values = new List<(int Hash, Vector3 Position, string Item)>();
            foreach (Pickable pickup in PrefabRegistry.Children<Pickable>(root, true))
            {
                if (exclude != null && pickup.transform.IsChildOf(exclude)) continue;
                ZNetView view = PrefabRegistry.Component<ZNetView>(pickup);
                // Keeps only pickups that are enabled, start unpicked, have a persistent view,
                // never respawn, and have both an item prefab and a hide object.
                if (!pickup.enabled || pickup.m_defaultPicked || view == null || !view.m_persistent || pickup.m_itemPrefab == null || pickup.m_hideWhenPicked == null || pickup.m_respawnTimeMinutes != 0f) continue;
                // Server refreshes keep the mutable flag but this stable point remains the exact template.
                Vector3 position = Quaternion.Inverse(root.transform.rotation) * (pickup.transform.position - root.transform.position);
                // The offset is in the root's rotated frame and ignores scale, so callers rebuild
                // world sites as root plus rotation times this offset.
                if (!SharedMapDungeonPrefab.Finite(position)) continue;
                // The limit throws once a 4097th point is collected, which aborts the whole
                // template.
                values.Add((Utils.GetPrefabName(pickup.gameObject).GetStableHashCode(), position, pickup.m_itemPrefab.name)); if (values.Count > 4096) throw new InvalidDataException("Dungeon pickup template limit exceeded.");
            }
            return values.ToArray();
        }
        /// <summary>
        /// The first call for a target fixes its rotation and interior; later calls only add
        /// gateways. Either map growing past 4096 entries throws.
        /// </summary>
        public void Track(string gateway, SharedMapDungeonPrefab prefab, Vector3 root, Quaternion rotation, Vector3 interior)
        {
            // Generated instances are often split into many child gateways. Count one physical dungeon,
            // keep provenance for every child, and let that instance advance at the normal bounded cadence.
            (string, Vector3) identity = (prefab.Name, root); if (!_targetIdentities.TryGetValue(identity, out string id)) { if (_targetIdentities.Count >= 4096) throw new InvalidDataException("Dungeon pickup target limit exceeded."); id = SharedMapDungeonIdentity.Create(prefab.Name, root.x, root.y, root.z, "loot"); _targetIdentities.Add(identity, id); } if (!_targets.TryGetValue(id, out Target target)) { if (_targets.Count >= 4096) throw new InvalidDataException("Dungeon pickup target limit exceeded."); target = new Target { Prefab = prefab, Root = root, Rotation = rotation, Interior = interior }; _targets.Add(id, target); _order.Add(id); } target.Gateways.Add(gateway);
        }

        /// <summary>
        /// Does at most one unit of work per call, so it can run every frame. The interval argument
        /// is the normal delay before a target is examined again.
        /// </summary>
        public void Tick(float now, float interval)
        {
            if (_roomPending)
            {
                // Returns while the async request is still in progress. The target that asked for
                // the load was not postponed, so it is examined again on a later pass.
                if (!_asset.TryGet(_roomReference, now, out GameObject room)) return;
                try
                {
                    if (room != null)
                    {
                        using (PerformanceStages.Scope stage = PerformanceStages.Measure("SharedMap", "room_metadata", 1, -1, "room_" + _roomHash))
                        {
                            _rooms[_roomHash] = Points(room);
                            _roomRetry.Remove(_roomHash);
                        }
                    }
                    else if (_roomRetry.Count < 2048 || _roomRetry.ContainsKey(_roomHash)) _roomRetry[_roomHash] = now + 60f;
                }
                finally
                {
                    // The nested finally blocks release the request and clear the pending flag
                    // even if the diagnostics call throws.
                    try { _diagnostics.RoomPreparation(now, _roomHash, _asset.LastOutcome, _asset.LastWaitSeconds); }
                    finally
                    {
                        try { _asset.Dispose(); }
                        finally { _roomPending = false; _roomReference = default(SoftReference<GameObject>); }
                    }
                }
                return;
            }
            if (_order.Count == 0) return;
            // The cursor resets before reaching int.MaxValue, so the modulo index never goes
            // negative. With three targets, successive calls pick indices 0, 1, 2, 0.
            string id = _order[_cursor++ % _order.Count]; if (_cursor == int.MaxValue) _cursor = 0;
            // Targets that are not yet due are skipped with no further work this tick.
            Target target = _targets[id]; if (!target.Next.Ready(now)) return;
            List<(int Hash, Vector3 Position)> points = _points; points.Clear();
            // Prefab-level templates are placed in world space as root plus rotation times the
            // stored local offset.
            foreach (var pickup in target.Prefab.Pickups) if (Objective(target.Prefab.Name, pickup.Item)) points.Add((pickup.Hash, target.Root + target.Rotation * pickup.Position));
            // A source interior is measured from the zone origin that owns it, not from the FindClosest
            // root, whose floor height can differ in some generated areas.
            Vector3 interior = ZoneSystem.GetZonePos(ZoneSystem.GetZone(target.Root)) + target.Prefab.CustomInteriorShift; interior.y = target.Root.y + target.Prefab.CustomInteriorShift.y;
            foreach (var pickup in target.Prefab.CustomPickups) if (Objective(target.Prefab.Name, pickup.Item)) points.Add((pickup.Hash, interior + pickup.Position));
            // Both the generator search and the later pickup query are centred on this point.
            Vector3 localRoot = target.Prefab.CustomInterior ? interior : target.Interior;
            _near.Clear();
            // Collects the records near the centre's zone. A result that is too large is treated
            // as unknown rather than scanned.
            WorldObjectProvider.Current.For("SharedMap").Query(ZoneSystem.GetZone(localRoot), new SimulationDistance(2, 0, true), _near);
            if (_near.Count > 65536) { Unknown(target, now, "interior_record_limit"); return; }
            ZDO generator = null; int generators = 0;
            foreach (ZDO value in _near)
            {
                if (!value.IsValid() || !value.Persistent) continue;
                foreach (var candidate in target.Prefab.GeneratorPoints)
                    if (candidate.Hash == value.GetPrefab() && (value.GetPosition() - (target.Prefab.CustomInterior ? interior : target.Root + target.Rotation * candidate.Position)).sqrMagnitude <= 0.01f) { generator = value; generators++; break; }
            }
            // Catalog interiors are generated on demand. Map-created custom interiors keep their authored pickups.
            if (target.Prefab.Generators.Length > 0)
            {
                // Zero generator matches, or several, give no trustworthy layout, so the target
                // stays unknown.
                if (generators != 1) { Unknown(target, now, "layout_not_unique_or_unavailable"); return; }
                // Diagnostics receive the raw length and, when at least four bytes exist, the
                // leading room count, even if parsing fails.
                byte[] data = generator.GetByteArray(ZDOVars.s_roomData); bool valid = SharedMapDungeonLayout.TryRead(data, out DungeonRoomPlacement[] rooms, out string reason); _diagnostics.DungeonLayout(now, target.Gateways.First(), target.Prefab.Name, target.Root, data == null ? 0 : data.Length, data != null && data.Length >= 4 ? BitConverter.ToInt32(data, 0) : 0, valid, reason);
                if (!valid) { Unknown(target, now, reason); return; }
                foreach (DungeonRoomPlacement room in rooms)
                {
                    // The saved Euler angles become the rotation that places this room's cached
                    // template offsets.
                    int hash = room.Hash; Vector3 position = room.Position; Quaternion rotation = Quaternion.Euler(room.RotationEuler);
                    if (!_rooms.TryGetValue(hash, out var cached) && !_rooms.TryReuse(hash, out cached))
                    {
                        // A missing prefab is an asset timeout or catalog/server mismatch. Retry the
                        // isolated asset, but still observe this instance's other rooms without
                        // repeatedly waiting inside one 60-FPS tick.
                        if (_roomRetry.TryGetValue(hash, out float retryAt) && now < retryAt && now >= retryAt - 60f) { Unknown(target, now, "room_asset_retry_wait"); return; }
                        // A hash the room database does not know, or a full room cache, leaves the
                        // target unknown without starting a load.
                        DungeonDB.RoomData roomData = DungeonDB.instance.GetRoom(hash); if (roomData == null || _rooms.Count >= 2048) { Unknown(target, now, "room_metadata_unavailable"); return; }
                        // Inspect the full room hierarchy after async instantiation. Its child spawn points and
                        // Pickable components are usually absent from the root Piece hash scene.
                        _roomHash = hash; _roomReference = roomData.m_prefab; _roomPending = true; _asset.TryGet(_roomReference, now, out GameObject prefabRoom);
                        return;
                    }
                    foreach (var pickup in cached) if (Objective(target.Prefab.Name, pickup.Item)) points.Add((pickup.Hash, position + rotation * pickup.Position));
                    if (points.Count > 65536) { Unknown(target, now, "pickup_point_limit"); return; }
                }
            }
            // The target is postponed before counting; any later Unknown call overrides this with
            // the shorter ten-second retry.
            target.Next.Postpone(now, interval);
            // Having no objective sites at all is a verified empty result, recorded for every
            // gateway.
            if (points.Count == 0) { Record(target, now, 0, 0, "verified_empty_layout", true); return; }
            // Previous cell lists are cleared and pooled. The pool keeps at most 4096 lists, each
            // with a capacity of 64 or less.
            foreach (List<Vector3> old in _cells.Values) { old.Clear(); if (_cellLists.Count < 4096 && old.Capacity <= 64) _cellLists.Push(old); }
            _cells.Clear(); _pickupHashes.Clear();
            foreach ((int hash, Vector3 position) in points)
            {
                (int, int, int, int) cellKey = Cell(hash, position);
                if (!_cells.TryGetValue(cellKey, out List<Vector3> cell)) { cell = _cellLists.Count > 0 ? _cellLists.Pop() : new List<Vector3>(); _cells.Add(cellKey, cell); }
                cell.Add(position); _pickupHashes.Add(hash);
            }
            // Extent is the farthest horizontal offset in whole zones, rounded up, plus one. With
            // a 64-unit zone and a site 70 units away, it is ceil(70 / 64) + 1 = 3.
            Vector3 centre = localRoot; float zone = ZoneSystem.instance.m_zoneSize; int extent = (int)Math.Ceiling(points.Max(p => Math.Max(Math.Abs(p.Position.x - centre.x), Math.Abs(p.Position.z - centre.z))) / zone) + 1;
            if (extent > 16) { Unknown(target, now, "pickup_extent_limit"); return; }
            _objects.Clear(); WorldObjectProvider.Current.For("SharedMap").Query(ZoneSystem.GetZone(centre), new SimulationDistance(extent, 0, true), _objects); if (_objects.Count > 65536) { Unknown(target, now, "pickup_record_limit"); return; }
            int total = 0, picked = 0; _seen.Clear(); _matchedSites.Clear();
            foreach (ZDO value in _objects)
            {
                // Only persistent records of an expected prefab count, and each record id is
                // counted once even if the query returns it twice.
                if (!value.IsValid() || !value.Persistent || !_pickupHashes.Contains(value.GetPrefab()) || !_seen.Add(value.m_uid)) continue;
                Vector3 v = value.GetPosition(); if (!SharedMapDungeonPrefab.Finite(v)) continue;
                // A FindSite result of 0 means the record lies near no expected site, so it is
                // ignored.
                int result = FindSite(_cells, value.GetPrefab(), v, out var site); if (result == 0) continue;
                // Two records on one site, or one record near two sites, makes the counts
                // unreliable.
                if (result != 1 || !_matchedSites.Add(site)) { Unknown(target, now, "ambiguous_pickup_site"); return; }
                // A record already claimed by another target marks both targets unknown and moves
                // the claim to this target.
                if (_claims.TryGetValue(value.m_uid, out string claimed) && claimed != id) { Unknown(_targets[claimed], now, "ambiguous_pickup_membership"); Unknown(target, now, "ambiguous_pickup_membership"); _claims[value.m_uid] = id; return; }
                if (_claims.Count >= 65536 && !_claims.ContainsKey(value.m_uid)) { Unknown(target, now, "pickup_identity_limit"); return; }
                // The picked flag stored on the record decides whether it counts as picked.
                _claims[value.m_uid] = id; total++; if (value.GetBool(ZDOVars.s_picked)) picked++;
            }
            // A generated dungeon removes emptied pickups. Only an observed prior visit may convert an absence
            // into complete state. The ordinary gateway visit for this same entry may coexist with that fact,
            // so gateway-specific visit lineage is not a contradiction.
            if (total == 0)
            {
                // A visit to any one gateway in the store counts as prior access for the whole
                // target.
                bool priorAccess = false; foreach (string gateway in target.Gateways) if (_store.Visited(gateway)) { priorAccess = true; break; }
                if (!priorAccess) { Record(target, now, 0, 0, "unvisited_empty_inventory", false); return; }
                if (target.EmptySince < 0f) target.EmptySince = now;
                // An empty result must hold for 30 seconds of continuous observation before it is
                // recorded as complete.
                if (now - target.EmptySince < 30f) { Pending(target, now); return; }
            }
            else target.EmptySince = -1f;
            // Reaching here with a total of zero means the empty state held long enough, so it is
            // recorded as verified empty.
            Record(target, now, total, picked, total == 0 ? "observed_empty_inventory" : "saved_pickup_flags", total == 0);
        }
        void Record(Target target, float now, int total, int picked, string reason, bool verifiedEmpty = false)
        {
            // Each gateway gets its own store update. The store's answers decide the change count
            // and the prior-visit report. When the stored picked count is negative, they also
            // decide the logged reason.
            foreach (string gateway in target.Gateways) { bool changed = _store.Progress(gateway, total, picked, verifiedEmpty); if (changed) _changed++; if (_store.VisitFromPickups(gateway, total, picked)) _diagnostics.DungeonPriorVisit(now, gateway, total, picked); var progress = _store.ProgressState(gateway); _diagnostics.DungeonLoot(now, gateway, target.Prefab.Name, target.Root, progress.Total, progress.Picked, changed, progress.Picked < 0 ? "missing_or_unestablished_pickups" : reason); }
        }
        void Pending(Target target, float now)
        {
            // Only logs the stored state; the store is left unchanged while an empty observation
            // is still being timed.
            foreach (string gateway in target.Gateways) { var state = _store.ProgressState(gateway); _diagnostics.DungeonLoot(now, gateway, target.Prefab.Name, target.Root, state.Total, state.Picked, false, "empty_inventory_pending"); }
        }
        // A generated room can expose the same prefab at its entrance and inside the child room.
        // Same hash alone is therefore not physical evidence; take provenance from the pickup site.
        internal static int FindSite(IReadOnlyDictionary<(int Hash, int X, int Y, int Z), List<Vector3>> cells, int hash, Vector3 position, out (int Hash, float X, float Y, float Z) site)
        {
            (int Hash, int X, int Y, int Z) origin = Cell(hash, position); site = default((int Hash, float X, float Y, float Z)); bool found = false, ambiguous = false;
            // All 27 neighbouring cells are scanned because a site within 0.1 units can lie across
            // a one-unit cell boundary, as with 3.98 against 4.02.
            for (int x = -1; x <= 1; x++) for (int y = -1; y <= 1; y++) for (int z = -1; z <= 1; z++)
            {
                if (!cells.TryGetValue((origin.Hash, origin.X + x, origin.Y + y, origin.Z + z), out List<Vector3> candidates)) continue;
                foreach (Vector3 candidatePosition in candidates)
                {
                    if ((candidatePosition - position).sqrMagnitude > 0.01f) continue;
                    (int Hash, float X, float Y, float Z) candidate = (origin.Hash, candidatePosition.x, candidatePosition.y, candidatePosition.z);
                    // Repeated identical positions match one site. A second, distinct position
                    // makes the result ambiguous.
                    if (found && !site.Equals(candidate)) ambiguous = true;
                    site = candidate;
                    found = true;
                }
            }
            // Returns 0 for no site, 1 for exactly one site and 2 for an ambiguous match.
            return ambiguous ? 2 : (found ? 1 : 0);
        }
        /// <summary>
        /// Math.Floor places negative coordinates in the right cell, so -0.5 falls in cell -1
        /// rather than 0.
        /// </summary>
        static (int Hash, int X, int Y, int Z) Cell(int hash, Vector3 p) { return (hash, (int)Math.Floor(p.x), (int)Math.Floor(p.y), (int)Math.Floor(p.z)); }
        /// <summary>
        /// Resets the empty timing and retries in ten seconds. It writes zero progress to the store
        /// while logging -1 as the picked count.
        /// </summary>
        void Unknown(Target target, float now, string reason) { target.EmptySince = -1f; target.Next.Postpone(now, 10f); foreach (string gateway in target.Gateways) { bool changed = _store.Progress(gateway, 0, 0, false); if (changed) _changed++; var progress = _store.ProgressState(gateway); _diagnostics.DungeonLoot(now, gateway, target.Prefab.Name, target.Root, progress.Total, -1, changed, reason); } }
        /// <summary>
        /// Returns the number of store updates counted since the last call and resets the counter.
        /// </summary>
        public int TakeChanges() { int value = _changed; _changed = 0; return value; }
        /// <summary>
        /// Releases any pending load and clears the room caches. Targets and claims are kept.
        /// </summary>
        public void Dispose() { try { _asset.Dispose(); } finally { _roomPending = false; _roomReference = default(SoftReference<GameObject>); _rooms.Clear(); _roomRetry.Clear(); } }
    }
}
