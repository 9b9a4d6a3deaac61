/*
 * Counts objective pickups in tracked dungeons and reports total and picked counts to the store
 * for every gateway of each dungeon. Track registers one target per prefab name and root. Tick
 * evaluates one target per call and builds the expected pickup positions from the prefab's own
 * templates, its custom-interior templates and, for generated dungeons, the saved room layout plus
 * the cached room templates. It then queries world records and matches each one to an expected
 * site by prefab hash and a 0.1 m tolerance. Claims persist across ticks in _claims and tie each
 * world pickup to the target that counted it. TakeChanges drains the count of store changes made
 * along the way.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HeimKit.Core.Prefabs;
using HeimKit.Core.Scheduling;
using HeimKit.Core.World;
using UnityEngine;

namespace HeimKit.Features.SharedMap;

internal sealed class SharedMapDungeonLoot
{
    readonly ZDOMan _world;
    readonly SharedMapDungeonStore _store;
    readonly SharedMapDiagnostics _diagnostics;
    /// <summary>
    /// Round-robin index into _order. It is reset before it can overflow.
    /// </summary>
    int _cursor;
    /// <summary>
    /// Number of gateway progress changes reported by the store since the last TakeChanges call.
    /// </summary>
    int _changed;
    /// <summary>
    /// Zone radius of the first query around the interior centre, which is used to find the dungeon
    /// generator record.
    /// </summary>
    const int Radius = 2;
    const int MaximumTargets = 4096;
    const int MaximumIdentities = 4096;
    const int MaximumRecords = 65536;
    const int MaximumPoints = 65536;
    const int MaximumAssetPoints = 4096;
    const int MaximumCellLists = 4096;
    const int MaximumCellPoints = 64;
    const int MaximumCached = 2048;
    readonly Dictionary<string, Target> _targets = new();
    /// <summary>
    /// Caches the SHA-256 identity per (prefab name, root) so it is computed only once per source.
    /// </summary>
    readonly Dictionary<(string Owner, Vector3 Position), string> _targetIdentities = new();
    readonly List<string> _order = new();
    /// <summary>
    /// Pickup templates per room hash, relative to the room root, capped at MaximumCached entries.
    /// </summary>
    readonly PrefabCatalog<(int Hash, Vector3 Position, string Item)[]> _rooms = PrefabRegistry.Current.Catalog<(int Hash, Vector3 Position, string Item)[]>(nameof(SharedMapDungeonLoot) + "." + nameof(_rooms));
    /// <summary>
    /// World pickup id mapped to the key of the target that last counted it.
    /// </summary>
    readonly Dictionary<ZDOID, string> _claims = new();
    /// <summary>
    /// These buffers are kept across ticks and cleared before each use.
    /// </summary>
    readonly List<ZDO> _near = new(), _objects = new();
    readonly List<(int Hash, Vector3 Position)> _points = new();
    /// <summary>
    /// Expected pickup positions, bucketed by prefab hash and 1 m cell; FindSite reads this.
    /// </summary>
    readonly Dictionary<(int Hash, int X, int Y, int Z), List<Vector3>> _cells = new();
    /// <summary>
    /// Pool of emptied cell lists that are reused when _cells is rebuilt.
    /// </summary>
    readonly Stack<List<Vector3>> _cellLists = new();
    readonly HashSet<int> _pickupHashes = new();
    readonly HashSet<ZDOID> _seen = new();
    /// <summary>
    /// An expected site may be matched by only one world object per evaluation.
    /// </summary>
    readonly HashSet<(int Hash, float X, float Y, float Z)> _matchedSites = new();

    public SharedMapDungeonLoot(ZDOMan world, SharedMapDungeonStore store, SharedMapDiagnostics diagnostics) { _world = world; _store = store; _diagnostics = diagnostics; }

    /// <summary>
    /// Locations not listed here have no objective items, so their targets end with no expected
    /// pickups.
    /// </summary>
    internal static bool Objective(string location, string item) => location switch
    {
        "Crypt2" or "Crypt3" or "Crypt4" or "Hildir_crypt" => item == "SurtlingCore",
        "Mistlands_DvergrTownEntrance1" or "Mistlands_DvergrTownEntrance2" => item == "BlackCore",
        "MountainCave02" or "Hildir_cave" => item == "WolfHairBundle",
        "TheHole01" => item == "FrostCore",
        "MorkBorg" => item.StartsWith("AncientGemstone", StringComparison.Ordinal),
        _ => false
    };

    /// <summary>Snapshots persistent, non-respawning pickups relative to a prefab root.</summary>
    internal static (int Hash, Vector3 Position, string Item)[] Points(GameObject root, Transform? exclude = null)
    {
        PrefabRegistry.Current.Observe(root);
        var result = new List<(int, Vector3, string)>();
        foreach (var pickup in PrefabRegistry.Children<Pickable>(root, true))
        {
            if (exclude != null && pickup.transform.IsChildOf(exclude)) continue;
            var view = PrefabRegistry.Component<ZNetView>(pickup);
            // Only enabled, initially unpicked, persistent pickups that have an item and a
            // hide-when-picked object and do not respawn are kept.
            if (!pickup.enabled || pickup.m_defaultPicked || view == null || !view.m_persistent ||
                pickup.m_itemPrefab == null || pickup.m_hideWhenPicked == null || pickup.m_respawnTimeMinutes != 0) continue;
            // The offset is stored in root-local space, so Tick can place it under any root as
            // root + rotation * local.
            var local = Quaternion.Inverse(root.transform.rotation) * (pickup.transform.position - root.transform.position);
            if (!SharedMapDungeonPrefab.Finite(local)) continue;
            result.Add((Utils.GetPrefabName(pickup.gameObject).GetStableHashCode(), local, pickup.m_itemPrefab.name));
            // The throw fires on the 4097th accepted pickup.
            if (result.Count > MaximumAssetPoints) throw new InvalidDataException("Dungeon pickup template limit exceeded.");
        }
        return result.ToArray();
    }

    /// <summary>Tracks one unique source root and the gateways that lead into it.</summary>
    public void Track(string gateway, SharedMapDungeonPrefab prefab, Vector3 root, Quaternion rotation, Vector3 interior)
    {
        // The same prefab at the same root is one target whatever the gateway; later gateways are
        // only added to its set.
        var target = (prefab.Name, root);
        if (!_targetIdentities.TryGetValue(target, out var sourceId))
        {
            if (_targetIdentities.Count >= MaximumIdentities) throw new InvalidDataException("Dungeon pickup target limit exceeded.");
            // The gateway argument is the fixed string "loot", so the identity depends only on the
            // prefab name and the root.
            sourceId = SharedMapDungeonIdentity.Create(prefab.Name, root.x, root.y, root.z, "loot");
            _targetIdentities.Add(target, sourceId);
        }
        if (!_targets.TryGetValue(sourceId, out var state))
        {
            if (_targets.Count >= MaximumTargets) throw new InvalidDataException("Dungeon pickup target limit exceeded.");
            state = new Target { Prefab = prefab, Root = root, Rotation = rotation, Interior = interior };
            _targets.Add(sourceId, state);
            _order.Add(sourceId);
        }
        state.Gateways.Add(gateway);
    }

    /// <summary>Evaluates one tracked target per call in round-robin order.</summary>
    /// <remarks>A pickup claimed by two roots marks both records unknown rather than crediting either one.</remarks>
    public void Tick(float now, float interval)
    {
        if (_order.Count == 0) return;
        // With 3 targets, cursor values 0, 1, 2, 3 pick indices 0, 1, 2, 0. After the reset at
        // int.MaxValue the sequence restarts at index 0.
        var key = _order[_cursor++ % _order.Count];
        if (_cursor == int.MaxValue) _cursor = 0;
        var target = _targets[key];
        if (!target.Next.Ready(now)) return;
        var pickups = _points;
        pickups.Clear();
        foreach (var p in target.Prefab.Pickups)
            if (Objective(target.Prefab.Name, p.Item))
                pickups.Add((p.Hash, target.Root + target.Rotation * p.Position));
        // Custom interiors are placed from the zone origin plus the shift horizontally, but from
        // the root height plus the shift vertically. Custom pickup offsets are not rotated.
        var customCenter = ZoneSystem.GetZonePos(ZoneSystem.GetZone(target.Root)) + target.Prefab.CustomInteriorShift;
        customCenter.y = target.Root.y + target.Prefab.CustomInteriorShift.y;
        foreach (var p in target.Prefab.CustomPickups)
            if (Objective(target.Prefab.Name, p.Item))
                pickups.Add((p.Hash, customCenter + p.Position));
        var center = target.Prefab.CustomInterior ? customCenter : target.Interior;
        _near.Clear();
        WorldObjectProvider.Current.For("SharedMap").Query(ZoneSystem.GetZone(center), new SimulationDistance(Radius, 0, true), _near);
        if (_near.Count > MaximumRecords)
        {
            Unknown(target, now, "interior_record_limit");
            return;
        }
        // Generated dungeons need exactly one persistent record whose prefab hash and position
        // (within 0.1 m) match a generator point. With zero or several matches the layout is not
        // read.
        if (target.Prefab.Generators.Length != 0)
        {
            ZDO? generator = null;
            var unique = 0;
            foreach (var z in _near)
            {
                if (!z.IsValid() || !z.Persistent) continue;
                foreach (var expected in target.Prefab.GeneratorPoints)
                {
                    if (z.GetPrefab() != expected.Hash) continue;
                    var distanceFrom = target.Prefab.CustomInterior ? customCenter : target.Root + target.Rotation * expected.Position;
                    if ((z.GetPosition() - distanceFrom).sqrMagnitude > 0.01f) continue;
                    generator = z;
                    unique++;
                    break;
                }
            }
            if (unique != 1)
            {
                Unknown(target, now, "layout_not_unique_or_unavailable");
                return;
            }
            // A missing array reaches TryRead as null and yields layout_not_saved.
            var roomData = generator!.GetByteArray(ZDOVars.s_roomData, null);
            var decoded = SharedMapDungeonLayout.TryRead(roomData, out var rooms, out var status);
            // The logged count is the raw first int of the array, even when decoding fails.
            _diagnostics.DungeonLayout(now, target.Gateways.First(), target.Prefab.Name, target.Root, roomData?.Length ?? 0, roomData != null && roomData.Length >= 4 ? BitConverter.ToInt32(roomData, 0) : 0, decoded, status);
            if (!decoded)
            {
                Unknown(target, now, status);
                return;
            }
            foreach (var room in rooms)
            {
                var roomHash = room.Hash;
                var position = room.Position;
                var rotation = Quaternion.Euler(room.RotationEuler);
                // On a cache miss the method returns after caching without postponing Next, so the
                // target runs again when the cursor comes back, and the pickups gathered so far
                // are rebuilt then.
                if (!_rooms.TryGetValue(roomHash, out var roomPoints))
                {
                    var meta = DungeonDB.instance.GetRoom(roomHash);
                    // A full cache stops the evaluation instead of evicting entries.
                    if (meta == null || _rooms.Count >= MaximumCached)
                    {
                        Unknown(target, now, "room_metadata_unavailable");
                        return;
                    }
                    // Load the room asset only long enough to cache its pickup points.
                    var reference = meta.m_prefab;
                    try
                    {
                        reference.Load();
                        if (reference.Asset == null)
                        {
                            Unknown(target, now, "room_asset_unavailable");
                            return;
                        }
                        roomPoints = _rooms[roomHash] = Points(reference.Asset);
                    }
                    finally { reference.Release(); }
                    // At most one room asset is loaded per tick; this target is evaluated again on a later tick.
                    return;
                }
                foreach (var p in roomPoints)
                    if (Objective(target.Prefab.Name, p.Item))
                        pickups.Add((p.Hash, position + rotation * p.Position));
                if (pickups.Count > MaximumPoints)
                {
                    Unknown(target, now, "pickup_point_limit");
                    return;
                }
            }
        }
        // The target is rescheduled only once the expected set is complete; a later Unknown call
        // postpones it by 10 seconds.
        target.Next.Postpone(now, interval);
        // Without expected pickups there is nothing to query, and the layout itself counts as
        // verified empty.
        if (pickups.Count == 0)
        {
            Record(target, now, 0, 0, "verified_empty_layout", verifiedEmpty: true);
            return;
        }
        foreach (var cell in _cells.Values)
        {
            cell.Clear();
            // Only small lists are returned to the pool, and only while the pool has room; the
            // rest are dropped.
            if (_cellLists.Count < MaximumCellLists && cell.Capacity <= MaximumCellPoints)
                _cellLists.Push(cell);
        }
        _cells.Clear();
        _pickupHashes.Clear();
        foreach (var pickup in pickups)
        {
            var k = Cell(pickup.Hash, pickup.Position);
            if (!_cells.TryGetValue(k, out var points))
            {
                points = _cellLists.Count > 0 ? _cellLists.Pop() : new List<Vector3>();
                _cells.Add(k, points);
            }
            points.Add(pickup.Position);
            _pickupHashes.Add(pickup.Hash);
        }
        // The query radius in zones covers every expected pickup around the interior centre.
        var centre = center;
        var zone = ZoneSystem.instance.m_zoneSize;
        // Chebyshev extent on X/Z in zones, plus one. For example, with 64 m zones and the
        // farthest pickup 100 m away on X, ceil(100 / 64) + 1 = 3.
        var radius = (int)Math.Ceiling(pickups.Max(p => Math.Max(Math.Abs(p.Position.x - centre.x), Math.Abs(p.Position.z - centre.z))) / zone) + 1;
        if (radius > 16)
        {
            Unknown(target, now, "pickup_extent_limit");
            return;
        }
        _objects.Clear();
        WorldObjectProvider.Current.For("SharedMap").Query(ZoneSystem.GetZone(centre), new SimulationDistance(radius, 0, true), _objects);
        if (_objects.Count > MaximumRecords)
        {
            Unknown(target, now, "pickup_record_limit");
            return;
        }
        int total = 0, picked = 0;
        _seen.Clear();
        _matchedSites.Clear();
        foreach (var z in _objects)
        {
            // Records are skipped if they are invalid, not persistent, of a hash that no expected
            // pickup has, or already seen under the same uid.
            if (!z.IsValid() || !z.Persistent || !_pickupHashes.Contains(z.GetPrefab()) || !_seen.Add(z.m_uid)) continue;
            var position = z.GetPosition();
            if (!SharedMapDungeonPrefab.Finite(position)) continue;
            var matched = FindSite(_cells, z.GetPrefab(), position, out var site);
            // A record away from every expected site is ignored. Two candidate sites, or a site
            // already taken by another record, make the whole result unknown.
            if (matched == 0) continue;
            if (matched > 1 || !_matchedSites.Add(site))
            {
                Unknown(target, now, "ambiguous_pickup_site");
                return;
            }
            // A pickup counted by two roots marks both targets unknown, and the claim moves to the
            // current target.
            if (_claims.TryGetValue(z.m_uid, out var claimant) && claimant != key)
            {
                Unknown(_targets[claimant], now, "ambiguous_pickup_membership");
                Unknown(target, now, "ambiguous_pickup_membership");
                _claims[z.m_uid] = key;
                return;
            }
            // New claims stop once 65536 ids are held; ids that are already claimed can still be
            // updated.
            if (_claims.Count >= MaximumRecords && !_claims.ContainsKey(z.m_uid))
            {
                Unknown(target, now, "pickup_identity_limit");
                return;
            }
            _claims[z.m_uid] = key;
            total++;
            if (z.GetBool(ZDOVars.s_picked)) picked++;
        }
        // With no pickups found, an unvisited dungeon is recorded as 0/0 at once. A visited one
        // must stay empty from EmptySince for 30 seconds; for example, empty at 100 is recorded as
        // observed empty at 130 or later.
        if (total == 0)
        {
            bool visited = false;
            foreach (var g in target.Gateways) if (_store.Visited(g)) { visited = true; break; }
            if (!visited)
            {
                Record(target, now, 0, 0, "unvisited_empty_inventory", false);
                return;
            }
            // An empty inventory in a visited dungeon is only recorded after it has persisted for 30 seconds.
            if (target.EmptySince < 0) target.EmptySince = now;
            if (now - target.EmptySince < 30)
            {
                // Pending only logs the current store state and does not change progress.
                Pending(target, now);
                return;
            }
        }
        else target.EmptySince = -1;
        // Once the 30 seconds have passed, an empty inventory is recorded with verifiedEmpty set
        // to true.
        Record(target, now, total, picked, total == 0 ? "observed_empty_inventory" : "saved_pickup_flags", total == 0);
    }

    /// <summary>
    /// Writes progress to every gateway of the target. The logged reason is replaced when the store
    /// still reports picked below zero.
    /// </summary>
    void Record(Target target, float now, int total, int picked, string reason, bool verifiedEmpty = false)
    {
        foreach (var g in target.Gateways)
        {
            bool changed = _store.Progress(g, total, picked, verifiedEmpty);
            if (changed) _changed++;
            // The store decides whether these counts imply an earlier visit; when it does, that is
            // logged.
            if (_store.VisitFromPickups(g, total, picked)) _diagnostics.DungeonPriorVisit(now, g, total, picked);
            var state = _store.ProgressState(g);
            _diagnostics.DungeonLoot(now, g, target.Prefab.Name, target.Root, state.Total, state.Picked, changed, state.Picked < 0 ? "missing_or_unestablished_pickups" : reason);
        }
    }

    void Pending(Target target, float now)
    {
        foreach (var g in target.Gateways)
        {
            var state = _store.ProgressState(g);
            _diagnostics.DungeonLoot(now, g, target.Prefab.Name, target.Root, state.Total, state.Picked, false, "empty_inventory_pending");
        }
    }

    /// <summary>
    /// Searches the 3x3x3 block of 1 m cells around the position for expected points of the same
    /// hash within 0.1 m, which covers matches across a cell boundary. It returns 0 for none, 1 for
    /// a single distinct site and 2 when different sites match; site holds the last match.
    /// </summary>
    internal static int FindSite(IReadOnlyDictionary<(int Hash, int X, int Y, int Z), List<Vector3>> cells, int hash, Vector3 position, out (int Hash, float X, float Y, float Z) site)
    {
        var cell = Cell(hash, position);
        site = default; bool found = false, duplicate = false;
        for (int x = -1; x <= 1; x++) for (int y = -1; y <= 1; y++) for (int z = -1; z <= 1; z++)
        {
            if (!cells.TryGetValue((cell.Hash, cell.X + x, cell.Y + y, cell.Z + z), out var points)) continue;
            foreach (var expected in points)
            {
                if ((expected - position).sqrMagnitude > 0.01f) continue;
                var next = (cell.Hash, expected.x, expected.y, expected.z);
                if (found && !site.Equals(next)) duplicate = true;
                site = next; found = true;
            }
        }
        return duplicate ? 2 : found ? 1 : 0;
    }

    /// <summary>
    /// Math.Floor keeps negative coordinates in the right cell; for example, x = -0.5 falls in cell
    /// -1, not 0.
    /// </summary>
    static (int Hash, int X, int Y, int Z) Cell(int hash, Vector3 p) => (hash, (int)Math.Floor(p.x), (int)Math.Floor(p.y), (int)Math.Floor(p.z));

    /// <summary>
    /// Resets every gateway to 0/0 as unverified and logs picked as -1. It also stops any
    /// empty-inventory timer and retries after 10 seconds.
    /// </summary>
    void Unknown(Target target, float now, string reason)
    {
        target.EmptySince = -1;
        target.Next.Postpone(now, 10);
        foreach (var g in target.Gateways)
        {
            bool changed = _store.Progress(g, 0, 0, false);
            if (changed) _changed++;
            var state = _store.ProgressState(g);
            _diagnostics.DungeonLoot(now, g, target.Prefab.Name, target.Root, state.Total, -1, changed, reason);
        }
    }

    /// <summary>
    /// Returns the change count and resets it to zero.
    /// </summary>
    public int TakeChanges() { int result = _changed; _changed = 0; return result; }

    sealed class Target
    {
        public SharedMapDungeonPrefab Prefab = null!;
        public Vector3 Root, Interior;
        public Quaternion Rotation;
        public readonly HashSet<string> Gateways = new();
        public readonly ScheduleToken Next = new();
        /// <summary>
        /// -1 means no empty-inventory timer is running.
        /// </summary>
        public float EmptySince = -1;
    }
}
