/*
 * Collects the positions of living players, picks one of them in turn as a center, or takes a
 * given station point, and loads the world records within a range of it, capped at 8192. Each
 * refresh starts with ReadActors, which resets all per-read state. SelectCenter, the record
 * queries, ContextReady and PlayerNear then use the Positions and movement segments it built. A
 * scope that is not the provider's own copies positions from the provider's scope instead of
 * reading players itself. A range becomes a sector radius of ceil(range / 64) + 1, so 100 gives 3,
 * and a failure returns false with a code in UnavailableReason.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HeimKit.Core.Native;
using HeimKit.Core.Players;
using HeimKit.Core.Prefabs;
using UnityEngine;

namespace HeimKit.Core.World;

sealed class PlayerWorldScope : IDisposable
{
    readonly IPlayerPresence _presence;
    readonly List<WorldActor> _actors = new List<WorldActor>();
    /// <summary>
    /// Positions per player key from the last successful read, used to form movement segments on
    /// the next one.
    /// </summary>
    readonly Dictionary<long, Vector3> _previous = new Dictionary<long, Vector3>();
    readonly Dictionary<long, Vector3> _current = new Dictionary<long, Vector3>();
    /// <summary>
    /// Path from each player's previous position to the current one, so PlayerNear also catches
    /// points passed between reads.
    /// </summary>
    readonly List<(Vector3 A, Vector3 B)> _segments = new List<(Vector3, Vector3)>();
    public readonly List<Vector3> Positions = new List<Vector3>();
    public readonly List<ZDO> Records = new List<ZDO>();
    readonly List<ZDO> _context = new List<ZDO>();
    /// <summary>
    /// Round-robin index into Positions, so successive selections rotate through the players.
    /// </summary>
    int _cursor;
    CandidateSubscription _index;
    bool _contextQueried, _actorsReliable;
    float _range;

    internal string Owner { get; }
    /// <summary>
    /// Refresh and the candidate reads then use this subscription's sector index instead of a full
    /// provider query.
    /// </summary>
    public void Index(Func<ZDO, bool> accept) => _index = WorldObjectProvider.Current.Subscribe(Owner, accept, ScanKind.NearbyAndDistant);
    public bool ContextReady()
    {
        // The context query runs once per ReadActors, which resets _contextQueried; later calls
        // reuse its result.
        if (_contextQueried) return _context.Count <= 8192;
        _contextQueried = true; _context.Clear();
        WorldObjectProvider.Current.Query(ZoneSystem.GetZone(Center), new SimulationDistance((int)System.Math.Ceiling(_range / 64) + 1, 0, false), _context);
        return _context.Count <= 8192;
    }
    public List<ZDO> Context => _context;
    public Vector3 Center { get; private set; }
    public string UnavailableReason { get; private set; }
    public int ObservedRecords { get; private set; }
    public PlayerWorldScope(IPlayerPresence presence, string owner = nameof(PlayerWorldScope)) { _presence = presence; Owner = owner; }
    public static bool Finite(float n) => !float.IsNaN(n) && !float.IsInfinity(n);
    public static bool Finite(Vector3 p) => Finite(p.x) && Finite(p.y) && Finite(p.z);
    public bool Refresh(float range, bool outdoorOnly = false)
    {
        if (!ReadActors() || !SelectCenter(outdoorOnly)) return false;
        _range = range;
        if (_index != null) _index.Read(Center, (int)System.Math.Ceiling(range / 64) + 1, Records);
        else WorldObjectProvider.Current.Query(ZoneSystem.GetZone(Center), new SimulationDistance((int)System.Math.Ceiling(range / 64) + 1, 0, false), Records);
        ObservedRecords = Records.Count;
        // The list is emptied when it is over the cap, but ObservedRecords keeps the real count.
        if (Records.Count > 8192) { UnavailableReason = "record_limit_exceeded"; Records.Clear(); return false; }
        return true;
    }

    /// <summary>
    /// Unlike Refresh, the center is given here and needs at least one outdoor player within range
    /// of it; with includeRecords false, only these checks run.
    /// </summary>
    public bool RefreshAt(Vector3 center, float range, bool includeRecords = true)
    {
        if (!Finite(center)) { UnavailableReason = "invalid_scope_center"; ObservedRecords = 0; return false; }
        if (!ReadActors()) return false;
        if (Character.InInterior(center)) { UnavailableReason = "station_in_interior"; return false; }
        var near = false;
        foreach (var position in Positions) if (!Character.InInterior(position) && (position - center).sqrMagnitude <= range * range) { near = true; break; }
        if (!near) { UnavailableReason = "no_player_near_station"; return false; }
        Center = center; _range = range;
        if (!includeRecords) return true;
        if (_index != null) _index.Read(center, (int)System.Math.Ceiling(range / 64) + 1, Records);
        else WorldObjectProvider.Current.Query(ZoneSystem.GetZone(center), new SimulationDistance((int)System.Math.Ceiling(range / 64) + 1, 0, false), Records);
        ObservedRecords = Records.Count;
        if (Records.Count > 8192) { UnavailableReason = "record_limit_exceeded"; Records.Clear(); return false; }
        return true;
    }

    internal bool ReadCandidatesAt(Vector3 point, float range, List<ZDO> result)
    {
        if (_index == null || !WorldObjectProvider.Current.Ready) return false;
        // The false here is the classic flag, so distant records are still included.
        _index.Read(point, (int)System.Math.Ceiling(range / 64) + 1, result, false);
        return result.Count <= 8192;
    }

    internal bool BeginCandidateScan(float range, List<ZDOID> ids, out IEnumerator<bool> scan, bool outdoorOnly = true, bool includeDistant = false)
    {
        scan = null;
        if (_index == null || !ReadActors() || !SelectCenter(outdoorOnly)) return false;
        _range = range;
        // 8193, one over the cap used elsewhere, is passed as the id limit; the caller advances
        // the returned enumerator.
        scan = WorldObjectProvider.Current
            .CollectIds(_index, Center, (int)System.Math.Ceiling(range / 64) + 1, false, ids, includeDistant, 8193)
            .GetEnumerator();
        return true;
    }

    public bool SampleActors() => ReadActors() && SelectCenter(false);

    bool SelectCenter(bool outdoorOnly)
    {
        for (var tried = 0; tried < Positions.Count; tried++)
        {
            // With 3 positions and _cursor at 4, this picks index 1 and leaves the cursor at 5;
            // the reset at one million keeps the counter from overflowing.
            Center = Positions[_cursor++ % Positions.Count];
            if (_cursor >= 1000000) _cursor = 0;
            if (!Character.InInterior(Center)) return true;
            if (!outdoorOnly) { UnavailableReason = "selected_player_in_interior"; return false; }
        }
        UnavailableReason = "no_outdoor_players";
        return false;
    }

    internal bool ReadActors()
    {
        // Everything from an earlier read is dropped first, so a failed read leaves no stale
        // positions or records.
        _contextQueried = false; _context.Clear(); Positions.Clear(); Records.Clear(); _segments.Clear();
        var current = _current; current.Clear(); _actorsReliable = false;
        UnavailableReason = null; ObservedRecords = 0;
        // HasJoinedPlayers is tri-state: false means nobody has joined, and null means presence
        // cannot be determined.
        if (_presence.HasJoinedPlayers != true) { UnavailableReason = _presence.HasJoinedPlayers == false ? "no_joined_players" : "presence_unavailable"; return false; }
        if (!ReferenceEquals(this, WorldObjectProvider.Current.Scope))
        {
            // The provider's own scope samples the players, and other scopes copy its result while
            // keeping their own previous positions for segments.
            WorldObjectProvider.Current.SamplePlayers();
            var providerScope = WorldObjectProvider.Current.Scope;
            if (!providerScope._actorsReliable) { UnavailableReason = providerScope.UnavailableReason ?? "player_positions_unavailable"; return false; }
            foreach (var pair in providerScope._current)
            {
                Positions.Add(pair.Value);
                current[pair.Key] = pair.Value;
                if (_previous.TryGetValue(pair.Key, out var before)) _segments.Add((before, pair.Value));
            }
            _previous.Clear();
            foreach (var pair in current) _previous[pair.Key] = pair.Value;
            if (Positions.Count == 0) { UnavailableReason = "no_living_players"; return false; }
            _actorsReliable = true; return true;
        }
        WorldActors.Read(_presence, _actors);
        foreach (var actor in _actors)
        {
            if (actor.Character.IsNone()) { UnavailableReason = "player_character_unavailable"; return false; }
            var record = ZDOMan.instance.GetZDO(actor.Character);
            // A character whose record is missing or owned by someone else fails the whole read
            // rather than being skipped.
            if (record == null || !record.IsValid() || record.GetOwner() != actor.Owner) { UnavailableReason = "player_record_or_owner_unavailable"; return false; }
            var hasHealth = record.GetFloat(ZDOVars.s_health, out var health);
            var position = record.GetPosition();
            if ((hasHealth && !Finite(health)) || !Finite(position)) { UnavailableReason = "invalid_player_state"; return false; }
            // Non-finite health or position fails the read even for a dead player; dead players
            // are skipped only after that check.
            if (!NativeCharacterHealth.IsAlive(record)) continue;
            if (Positions.Count >= 64) { UnavailableReason = "player_limit_exceeded"; return false; }
            Positions.Add(position);
            if (_previous.TryGetValue(actor.Owner, out var before)) _segments.Add((before, position));
            current[actor.Owner] = position;
        }
        // Previous positions are replaced only after the loop, so players missing from this read
        // lose their old entry.
        _previous.Clear();
        foreach (var pair in current) _previous[pair.Key] = pair.Value;
        if (Positions.Count == 0) { UnavailableReason = "no_living_players"; return false; }
        _actorsReliable = true;
        return true;
    }

    public bool InRange(Vector3 point, float range) => Finite(point) && (point - Center).sqrMagnitude <= range * range;
    /// <summary>
    /// True when any current position, or any point on a segment from a player's previous position,
    /// is within the distance.
    /// </summary>
    public bool PlayerNear(Vector3 point, float distance)
    {
        foreach (var position in Positions)
            if ((position - point).sqrMagnitude <= distance * distance) return true;
        foreach (var (previous, position) in _segments)
        {
            var delta = position - previous;
            // t is the projection onto the segment, clamped to its ends, and a zero-length segment
            // uses its start. From (0,0,0) to (10,0,0) with point (5,3,0), t = 0.5, the nearest
            // point is (5,0,0) and the distance is 3.
            var t = delta.sqrMagnitude > 0f ? Mathf.Clamp01(Vector3.Dot(point - previous, delta) / delta.sqrMagnitude) : 0f;
            if ((point - (previous + delta * t)).sqrMagnitude <= distance * distance) return true;
        }
        return false;
    }
    public void ClearActors() { _actorsReliable = false; UnavailableReason = "scope_cleared"; ObservedRecords = 0; Positions.Clear(); Records.Clear(); _previous.Clear(); _current.Clear(); _segments.Clear(); }

    /// <summary>
    /// Releases the index subscription and the provider's hold on this scope, then clears all state
    /// and leaves UnavailableReason as scope_cleared.
    /// </summary>
    public void Dispose() { _index?.Dispose(); _index = null; WorldObjectProvider.Current?.ReleaseScope(this); ClearActors(); }
}
