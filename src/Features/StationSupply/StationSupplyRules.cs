/*
 * Decides whether a chest may feed a station intake and how many items an intake can take, backs
 * off repeated failures, binds the feature's settings, and writes a transfer into the chest and
 * station records. Placement rotates the intake offset into world space and flattens it, and
 * Distance then applies the height, side and range checks, returning a squared distance or a
 * reason. StationSupplyRetry keys each backoff on a snapshot of both records, so any change to
 * them lifts the delay. Commit checks that the chest bytes and the station's room are unchanged
 * before it writes anything, and restores the values it read if a write throws.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using HeimKit.Features.StationSupply.Models;
using HeimKit.Core.World;
using HeimKit.Core.Native;
using HeimKit.Configuration;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace HeimKit.Features.StationSupply;
internal sealed class StationSupplyRetry
{
    /// <summary>
    /// When this many station/intake/chest keys are tracked, adding a new key evicts the one
    /// touched least recently.
    /// </summary>
    internal const int Capacity = 256;
    /// <summary>
    /// Each value holds the state snapshot taken at failure, the time a retry becomes allowed, the
    /// attempt count (1 to 4) and the time of the failure.
    /// </summary>
    private readonly Dictionary<(ZDOID, SupplyIntake, ZDOID), (State State, float At, int Attempts, float Changed)> _entries = new();
    private readonly AccessOrder<(ZDOID, SupplyIntake, ZDOID)> _order = new();
    /// <summary>
    /// Compares the record objects by reference, along with their data and owner revisions, owners,
    /// peers and readiness flags. Any difference counts as a changed situation that voids the
    /// backoff.
    /// </summary>
    internal readonly struct State : IEquatable<State>
    {
        private readonly ZDO _station;
        private readonly ZDO _chest;
        private readonly uint _stationData;
        private readonly uint _chestData;
        private readonly ushort _stationRevision;
        private readonly ushort _chestRevision;
        private readonly long _stationOwner;
        private readonly long _chestOwner;
        private readonly ZNetPeer _stationPeer;
        private readonly ZNetPeer _chestPeer;
        private readonly bool _stationReady;
        private readonly bool _chestReady;
        internal State(ZDO station, ZDO chest, ZNetPeer stationPeer, ZNetPeer chestPeer, bool stationReady, bool chestReady)
        {
            _station = station;
            _chest = chest;
            _stationData = station.DataRevision;
            _chestData = chest.DataRevision;
            _stationRevision = station.OwnerRevision;
            _chestRevision = chest.OwnerRevision;
            _stationOwner = station.GetOwner();
            _chestOwner = chest.GetOwner();
            _stationPeer = stationPeer;
            _chestPeer = chestPeer;
            _stationReady = stationReady;
            _chestReady = chestReady;
        }
        public bool Equals(State other) => ReferenceEquals(_station, other._station) && ReferenceEquals(_chest, other._chest) &&
            _stationData == other._stationData && _chestData == other._chestData && _stationRevision == other._stationRevision &&
            _chestRevision == other._chestRevision && _stationOwner == other._stationOwner && _chestOwner == other._chestOwner &&
            ReferenceEquals(_stationPeer, other._stationPeer) && ReferenceEquals(_chestPeer, other._chestPeer) &&
            _stationReady == other._stationReady && _chestReady == other._chestReady;
    }
    internal int Count => _entries.Count;
    /// <summary>
    /// A key with no entry is ready at once and remaining stays 0.
    /// </summary>
    internal bool Ready(ZDOID station, SupplyIntake intake, ZDOID chest, State state, float now, out float remaining)
    {
        remaining = 0f;
        var key = (station, intake, chest);
        if (!_entries.TryGetValue(key, out var entry)) return true;
        _order.Touch(key);
        // A changed state drops the entry and allows an attempt. So does a clock that has gone
        // back before the failure time, since the stored delay would then be meaningless.
        if (!entry.State.Equals(state) || now < entry.Changed) { _entries.Remove(key); return true; }
        // Ready only once now has reached At; otherwise remaining holds the seconds left.
        remaining = Math.Max(0f, entry.At - now); return remaining == 0f;
    }
    internal void Failed(ZDOID station, SupplyIntake intake, ZDOID chest, State state, float now)
    {
        var key = (station, intake, chest);
        // Attempts rise by one per failure and stop at 4.
        int attempts = _entries.TryGetValue(key, out var previous) ? Math.Min(4, previous.Attempts + 1) : 1;
        // Touch finds existing keys. For a new key at capacity, the oldest key is removed from
        // both the order and the entries before the new one is added.
        if (!_order.Touch(key))
        {
            if (_order.Count >= Capacity) _entries.Remove(_order.RemoveOldest());
            _order.Add(key);
        }
        // The delay is 2 << attempts capped at 30, so successive failures wait 4, 8, 16 and then
        // 30 seconds, measured from now.
        _entries[key] = (state, now + Math.Min(30, 2 << attempts), attempts, now);
    }
    internal void Clear() { _entries.Clear(); _order.Clear(); }
}

internal static class StationSupplyRules
{
    /// <summary>
    /// Same check with the reason discarded.
    /// </summary>
    internal static float? Distance(Vector3 station, Quaternion rotation, Vector3 localIntake, Vector3 chest, float range, float height) =>
        Distance(station, rotation, localIntake, chest, range, height, out _);
    internal static float? Distance(
        Vector3 station,
        Quaternion rotation,
        Vector3 localIntake,
        Vector3 chest,
        float range,
        float height,
        out string reason)
    {
        var placement = Placement(station, rotation, localIntake, range, height);
        return Distance(placement, chest, out reason);
    }
    /// <summary>
    /// A placement is valid only when all positions and limits are finite, range is above zero and
    /// height is not negative. The rotation itself is not checked here.
    /// </summary>
    internal static SupplyPlacement Placement(Vector3 station, Quaternion rotation, Vector3 localIntake, float range, float height, bool anySide = false)
    {
        bool valid = PlayerWorldScope.Finite(station) && PlayerWorldScope.Finite(localIntake) && PlayerWorldScope.Finite(range) && PlayerWorldScope.Finite(height) &&
            range > 0f && height >= 0f;
        Vector3 intake = rotation * localIntake;
        // Zeroing y keeps the anchor, and with it the side and range tests, horizontal only.
        intake.y = 0f;
        return new SupplyPlacement(station, intake, range, height, valid, anySide);
    }
    internal static float? Distance(in SupplyPlacement placement, Vector3 chest, out string reason)
    {
        // This reason stands whenever null is returned without a more specific one, including the
        // overflow case below.
        reason = "invalid_position_or_limits";
        if (!placement.Valid || !PlayerWorldScope.Finite(chest)) return null;
        // Height is measured from the station pivot rather than the intake, so a high intake still
        // accepts a chest on the floor.
        if (MathF.Abs(chest.y - placement.Station.y) > placement.Height) { reason = "chest_height_exceeded"; return null; }
        // Distance is measured from the intake point (station plus rotated anchor), not from the
        // station centre.
        Vector3 direction = chest - placement.Station - placement.Anchor;
        direction.y = 0f;
        // Outward has unit length, so the dot product is a signed distance in metres along it, and
        // chests up to 0.25 m behind the intake are still accepted. With anchor (1,0,0), a chest
        // at station+(0.6,0,0) gives -0.4 and is rejected, while one at station+(0.8,0,0) gives
        // -0.2 and passes.
        if (placement.HasSide && Vector3.Dot(direction, placement.Outward) < -0.25f)
        { reason = "chest_on_inward_side"; return null; }
        float distance = direction.sqrMagnitude;
        if (!PlayerWorldScope.Finite(distance)) return null;
        // The result is squared: with range 2, a chest 1.5 m away horizontally passes and returns
        // 2.25.
        if (distance > placement.RangeSquared) { reason = "chest_range_exceeded"; return null; }
        reason = "eligible_chest"; return distance;
    }
    /// <summary>
    /// True only when the record is at unit scale.
    /// </summary>
    internal static bool NativeScale(ZDO record)
    {
        Vector3 scale = record.GetVec3(ZDOVars.s_scaleHash, Vector3.zero);
        // A non-zero vector scale takes precedence and must lie within 0.01 of (1,1,1). Otherwise
        // the scalar is checked, and a missing scalar counts as 1.
        if (scale != Vector3.zero) return PlayerWorldScope.Finite(scale) && (scale - Vector3.one).sqrMagnitude < 0.0001f;
        float value = record.GetFloat(ZDOVars.s_scaleScalarHash, 1f);
        return PlayerWorldScope.Finite(value) && MathF.Abs(value - 1f) < 0.0001f;
    }
    /// <summary>
    /// The smaller distance wins. An exact tie goes to the ordinally smaller ID, so the choice does
    /// not depend on enumeration order.
    /// </summary>
    internal static bool Prefer(float candidate, ZDOID candidateId, float best, ZDOID bestId) =>
        candidate < best || (candidate == best && NativeIdentity.CompareOrdinal(candidateId, bestId) < 0);
    /// <summary>
    /// Returns how many items this visit may move, never more than maximum.
    /// </summary>
    internal static int VisitRoom(SupplyKind kind, float fuel, int queued, int content, int capacity, int maximum)
    {
        // A fermenter takes one item, and only while it is empty.
        if (kind == SupplyKind.Fermenter) return content == 0 ? Math.Min(maximum, 1) : 0;
        if (kind == SupplyKind.Smelter)
        {
            if (!QueueRoom(queued, capacity)) return 0;
            // Capacity 10 with 7 queued and maximum 10 gives 3.
            return Math.Min(maximum, capacity - queued);
        }
        // The obliterator's limit comes from maximum alone; no station value is read.
        if (kind == SupplyKind.Obliterator) return maximum;
        int moves = 0;
        // Each move adds one whole unit of fuel while at least one more fits. Fuel 7.5, capacity
        // 10 and maximum 10 allow 7.5 and then 8.5, but stop at 9.5, which is above 9, giving 2.
        // Negative or non-finite fuel gives 0.
        while (moves < maximum && FuelRoom(fuel, capacity)) { fuel++; moves++; }
        return moves;
    }
    internal static bool FuelRoom(float fuel, int capacity) =>
        PlayerWorldScope.Finite(fuel) && fuel >= 0f && capacity > 0 && fuel <= capacity - 1;
    internal static bool QueueRoom(int queued, int capacity) => queued >= 0 && capacity > 0 && queued < capacity;
}
/// <summary>
/// All entries live in the StationSupply section of the given config file.
/// </summary>
public sealed class StationSupplySettings
{
    public ConfigEntry<bool> Enabled { get; }
    public ConfigEntry<bool> DebugMode { get; }
    public DebugLoggingPolicy DebugLogging { get; }
    public ConfigEntry<float> ChestRangeMeters { get; }
    public ConfigEntry<float> ChestHeightToleranceMeters { get; }
    public ConfigEntry<float> ScanRangeMeters { get; }
    public ConfigEntry<float> IntervalSeconds { get; }
    public ConfigEntry<int> MaxStationsPerPass { get; }
    public ConfigEntry<int> MaxItemsPerVisit { get; }
    public ConfigEntry<int> MaxActiveTransactions { get; }
    public ConfigEntry<bool> Smelters { get; }
    public ConfigEntry<bool> CharcoalKilns { get; }
    public ConfigEntry<bool> BlastFurnaces { get; }
    public ConfigEntry<bool> Windmills { get; }
    public ConfigEntry<bool> SpinningWheels { get; }
    public ConfigEntry<bool> EitrRefineries { get; }
    public ConfigEntry<bool> FrigidKilns { get; }
    public ConfigEntry<bool> ShieldGenerators { get; }
    public ConfigEntry<bool> Fermenters { get; }
    public ConfigEntry<bool> Obliterators { get; }
    public ConfigEntry<ObliteratorCategories> ObliteratorCategories { get; }
    public StationSupplySettings(ConfigFile config, ManualLogSource log)
    {
        Enabled = config.Bind("StationSupply", "Enabled", true, "Feed production intakes from one nearby public chest each. File edits require a restart. HeimKit Settings applies changes live.");
        DebugMode = config.Bind("StationSupply", "DebugMode", false, "Enable StationSupply diagnostics through the shared policy.");
        ChestRangeMeters = Number(config, "ChestRangeMeters", 2f, .5f, 4f, "Horizontal chest-pivot distance from the actual resource intake, not the station centre.");
        ChestHeightToleranceMeters = Number(config, "ChestHeightToleranceMeters", 1.5f, .25f, 3f, "Maximum chest-pivot height difference from the station floor. High intakes accept floor-level chests.");
        ScanRangeMeters = Number(config, "ScanRangeMeters", 64f, 16f, 128f, "Processing radius around a rotating ready player.");
        IntervalSeconds = Number(config, "IntervalSeconds", 2f, .5f, 10f, "Seconds between bounded station discovery passes.");
        MaxStationsPerPass = config.Bind("StationSupply", "MaxStationsPerPass", 4, new ConfigDescription("Maximum stations considered per pass. Restart after edits.", new AcceptableValueRange<int>(1, 16)));
        MaxItemsPerVisit = config.Bind("StationSupply", "MaxItemsPerVisit", 10, new ConfigDescription("Maximum real items per atomic intake visit, limited by native room. Restart after edits.", new AcceptableValueRange<int>(1, 64)));
        MaxActiveTransactions = config.Bind("StationSupply", "MaxActiveTransactions", 2, new ConfigDescription("Maximum active transactions over disjoint station and chest records. Restart after edits.", new AcceptableValueRange<int>(1, 4)));
        Smelters = Switch(config, "Smelters", "smelters");
        CharcoalKilns = Switch(config, "CharcoalKilns", "charcoal kilns");
        BlastFurnaces = Switch(config, "BlastFurnaces", "blast furnaces");
        Windmills = Switch(config, "Windmills", "windmills");
        SpinningWheels = Switch(config, "SpinningWheels", "spinning wheels");
        EitrRefineries = Switch(config, "EitrRefineries", "eitr refineries");
        FrigidKilns = Switch(config, "FrigidKilns", "Frigid Kiln ice intakes");
        ShieldGenerators = Switch(config, "ShieldGenerators", "player-built shield generators");
        Fermenters = config.Bind("StationSupply", "Fermenters", false, "Fill empty sheltered fermenters from their selected chest. Never tap or collect output. File edits require a restart. HeimKit Settings applies changes live.");
        Obliterators = config.Bind("StationSupply", "Obliterators", false, "Move items from one nearby supply chest into an Obliterator. Lever activation stays manual. File edits require a restart. HeimKit Settings applies changes live.");
        ObliteratorCategories = config.Bind("StationSupply", "ObliteratorCategories", Models.ObliteratorCategories.All, "Choose the item categories eligible for Obliterator feeding. All includes every category; None transfers nothing.\nTo enable multiple categories, separate their names with commas, without quotes.\nExample: ObliteratorCategories = Materials, Trophies, Ammo\nSee docs/features/station-supply.md#obliterator-feeding for the full category list and combination instructions.\nSet Obliterators = true to enable feeding. Restart after edits.");
        // Any flag outside All makes the constructor throw.
        if ((ObliteratorCategories.Value & ~Models.ObliteratorCategories.All) != 0)
            throw new ArgumentException("Unsupported Obliterator category flags.");
        // Resolved last, because it depends on DebugMode being bound first.
        DebugLogging = DebugLoggingResolver.Resolve(config, "StationSupply", DiagnosticsSettings.Bind(config), log, DebugMode);
    }
    private static ConfigEntry<bool> Switch(ConfigFile config, string key, string description) =>
        config.Bind("StationSupply", key, true, "Feed " + description + ". File edits require a restart. HeimKit Settings applies changes live.");
    private static ConfigEntry<float> Number(ConfigFile config, string key, float value, float min, float max, string description)
    {
        var entry = config.Bind("StationSupply", key, value, new ConfigDescription(description + " Restart after edits.", new AcceptableValueRange<float>(min, max)));
        // A NaN or infinite value makes the constructor throw instead of handing it to the
        // geometry checks.
        if (float.IsNaN(entry.Value) || float.IsInfinity(entry.Value))
            throw new ArgumentException("StationSupply settings must be finite: " + key);
        return entry;
    }
}
internal static class StationSupplyTransfer
{
    /// <summary>
    /// Every overload funnels into Commit; a single withdrawal becomes a batch of one, and its own
    /// bytes become the new chest contents.
    /// </summary>
    internal static bool TryCommit(SupplyTransaction t, byte[] original, InventoryWithdrawal withdrawal, string item, long timestamp, Action? reload = null)
        => TryCommit(t, original, withdrawal, item, timestamp, out _, reload);
    internal static bool TryCommit(SupplyTransaction t, byte[] original, InventoryWithdrawal withdrawal, string item, long timestamp, out string reason, Action? reload = null)
        => Commit(t, original, withdrawal.Bytes, new[] { withdrawal }, new[] { item }, timestamp, out reason, reload);
    internal static bool TryCommit(SupplyTransaction t, byte[] original, InventoryBatch batch, IReadOnlyList<string> items, long timestamp, out string reason, Action? reload = null)
        => Commit(t, original, batch.Bytes, batch.Items, items, timestamp, out reason, reload);
    private static bool Commit(SupplyTransaction t, byte[] original, byte[] source,
        IReadOnlyList<InventoryWithdrawal> resources, IReadOnlyList<string> items,
        long timestamp, out string reason, Action? reload)
    {
        reason = "resource_transferred"; int count = resources.Count;
        // A batch must hold 1 to 64 resources with exactly one item name each, and a fermenter
        // accepts exactly one.
        if (count is < 1 or > 64 || items.Count != count || (t.Intake.Kind == SupplyKind.Fermenter && count != 1))
        { reason = "invalid_resource_stack"; return false; }
        // The batch counts as cheated if any one of its resources is flagged.
        bool cheated = false; for (int index = 0; index < count; index++) cheated |= resources[index].Cheated;
        ZDO station = t.Station.Record, chest = t.Chest.Record;
        byte[]? current = chest.GetByteArray(ZDOVars.s_items);
        // A missing or changed chest inventory aborts before anything is written.
        if (current == null || !original.AsSpan().SequenceEqual(current)) { reason = "source_inventory_changed"; return false; }
        float fuel = station.GetFloat(ZDOVars.s_fuel, t.Intake.DefaultFuel);
        int queued = station.GetInt(ZDOVars.s_queued), content = station.GetInt(ZDOVars.s_content);
        // Room is rechecked against the station's current values and must fit the whole batch; a
        // partial fit aborts.
        if (StationSupplyRules.VisitRoom(t.Intake.Kind, fuel, queued, content, t.Intake.Capacity, count) < count)
        { reason = "station_capacity_changed"; return false; }
        long start = station.GetLong(ZDOVars.s_startTime);
        bool queuedCheat = station.GetBool(ZDOVars.s_cheatedQueued);
        float acceptedFuel = fuel;
        // Each resource adds one unit, so fuel 3 plus a batch of 2 becomes 5.
        for (int index = 0; index < count; index++) acceptedFuel++;
        string[] keys = t.Intake.Kind == SupplyKind.Smelter ? new string[count] : Array.Empty<string>();
        string[] oldItems = new string[keys.Length];
        // Smelter items fill the queue slots right after the current end: with 2 queued, a batch
        // of 3 writes item2, item3 and item4. The old strings are kept for rollback.
        for (int index = 0; index < keys.Length; index++) { keys[index] = "item" + (queued + index); oldItems[index] = station.GetString(keys[index]); }
        try
        {
            chest.Set(ZDOVars.s_items, source);
            if (t.Intake.Kind == SupplyKind.Fuel) station.Set(ZDOVars.s_fuel, acceptedFuel);
            else
            {
                // Any cheated resource sets the flag. Otherwise a smelter keeps an earlier flag
                // only while its queue or spawn amount is non-empty; every other case clears it.
                station.Set(ZDOVars.s_cheatedQueued, cheated || (queuedCheat && t.Intake.Kind == SupplyKind.Smelter && (queued > 0 || station.GetInt(ZDOVars.s_spawnAmount) > 0)));
                if (t.Intake.Kind == SupplyKind.Smelter)
                {
                    for (int index = 0; index < count; index++) station.Set(keys[index], items[index]);
                    station.Set(ZDOVars.s_queued, queued + count);
                }
                else
                {
                    // Every kind other than Fuel and Smelter lands here, and only the first
                    // resource's prefab and the given timestamp are written.
                    station.Set(ZDOVars.s_content, resources[0].Prefab); station.Set(ZDOVars.s_startTime, timestamp);
                }
            }
            reload?.Invoke(); return true;
        }
        catch
        {
            // Writes back each value read before the attempt, reloads, and rethrows so the caller
            // still sees the failure.
            chest.Set(ZDOVars.s_items, original);
            if (t.Intake.Kind == SupplyKind.Fuel) station.Set(ZDOVars.s_fuel, fuel);
            else
            {
                station.Set(ZDOVars.s_cheatedQueued, queuedCheat);
                if (t.Intake.Kind == SupplyKind.Smelter) { station.Set(ZDOVars.s_queued, queued); for (int index = 0; index < keys.Length; index++) station.Set(keys[index], oldItems[index]); }
                else { station.Set(ZDOVars.s_content, content); station.Set(ZDOVars.s_startTime, start); }
            }
            reload?.Invoke(); throw;
        }
    }
}
