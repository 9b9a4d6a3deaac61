/*
 * Carries the data the station supply feature works with: chest candidates, per-pass counters, the
 * configuration of each station intake, precomputed placements for range checks, static leases
 * over records, and the state of one station-to-chest transfer in progress. A SupplyStation groups
 * its SupplyIntake entries. A SupplyTransaction ties one intake and its definition to a station
 * lease and a chest lease, together with positions, timing, the selected items and the peers it
 * still waits on. SupplyCounts gathers outcomes across a pass until Reset is called.
 */
using System;
using System.Collections.Generic;
using System.Text;
using HeimKit.Core.Native;
using HeimKit.Core.Ownership;
namespace HeimKit.Features.StationSupply.Models;
/// <summary>
/// Position is read from the record once, when the value is built, and does not follow later moves
/// of that record.
/// </summary>
internal readonly struct SupplyChest
{
    internal readonly ZDO Record;
    internal readonly UnityEngine.Vector3 Position;
    internal readonly string Rejection;
    internal SupplyChest(ZDO record, string rejection) { Record = record; Position = record.GetPosition(); Rejection = rejection; }
}
internal sealed class SupplyCounts
{
    /// <summary>
    /// Counts non-routine reasons by name; it is capped so that a flood of distinct reasons cannot
    /// grow it without limit.
    /// </summary>
    private readonly Dictionary<string, long> _blocked = new();
    private StringBuilder? _text;
    internal long Transactions, Transfers, Cancelled, Failures, SourceDrains, CacheResets, StateSnapshots, RefreshCompleted;
    internal long ManualQueued, ManualYielded, ManualReplayed, ManualUnavailable;
    /// <summary>
    /// SourceDrains, CacheResets, StateSnapshots and RefreshCompleted are left out, so a pass that
    /// only moved those counters reports no activity.
    /// </summary>
    internal bool HasActivity => Transactions != 0 || Transfers != 0 || Cancelled != 0 || Failures != 0 || ManualQueued != 0 || ManualYielded != 0 || ManualReplayed != 0 || ManualUnavailable != 0 || _blocked.Count != 0;
    /// <summary>
    /// These reasons mark normal progress and are never tallied by Observe.
    /// </summary>
    internal static bool Routine(string reason) => reason is "resource_transferred" or "native_caches_refreshed" or "draining_native_state" or "client_refresh_wait" or "player_scope_ready";
    internal void Observe(string reason)
    {
        if (Routine(reason)) return;
        // With 127 distinct reasons already stored, each new reason is counted under "other"
        // instead, and "other" can itself become key 128, so the map never exceeds 128 entries.
        // Reasons already stored keep counting under their own names.
        if (!_blocked.TryGetValue(reason, out long count) && _blocked.Count >= 127) { reason = "other"; _blocked.TryGetValue(reason, out count); }
        _blocked[reason] = count + 1;
    }
    internal string BlockedChecks()
    {
        // The builder is reused and cleared on each call. The result reads like
        // "chest_range_exceeded:3,other:1" in dictionary enumeration order, or is empty when
        // nothing was blocked; invariant culture keeps the numbers culture-neutral.
        var text = _text ??= new StringBuilder(); text.Clear();
        foreach (var pair in _blocked) { if (text.Length != 0) text.Append(','); text.Append(pair.Key).Append(':').Append(pair.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)); }
        return text.ToString();
    }
    internal void Reset()
    {
        // Clears every counter and the blocked map but keeps the builder for reuse.
        Transactions = Transfers = Cancelled = Failures = SourceDrains = CacheResets = StateSnapshots = RefreshCompleted = 0;
        ManualQueued = ManualYielded = ManualReplayed = ManualUnavailable = 0; _blocked.Clear();
    }
}
internal sealed class SupplyIntake
{
    internal SupplyKind Kind;
    internal UnityEngine.Vector3 LocalPoint;
    internal int Capacity, InventoryWidth, InventoryHeight;
    internal float QuietSeconds, DefaultFuel;
    internal bool AllowChestOnAnySide;
    internal int[] MaximumStacks = Array.Empty<int>();
    internal int[] Items = Array.Empty<int>();
    internal string[] ItemNames = Array.Empty<string>();
}
internal sealed class SupplyLease : OwnershipLease
{
    /// <summary>
    /// Reading DestinationPeer always throws, so code that may hold a SupplyLease must not read it.
    /// </summary>
    public override ZNetPeer DestinationPeer => throw new InvalidOperationException("A static supply lease has no destination peer.");
    internal SupplyLease(ZDO record) { Record = record; Id = record.m_uid; StaticControl = true; }
}
internal readonly struct SupplyPlacement
{
    internal readonly UnityEngine.Vector3 Station, Anchor, Outward;
    internal readonly float RangeSquared, Height;
    internal readonly bool Valid, HasSide;
    internal SupplyPlacement(UnityEngine.Vector3 station, UnityEngine.Vector3 anchor, float range, float height, bool valid, bool anySide = false)
    {
        // Range is stored squared so that Distance can compare it directly with sqrMagnitude: a
        // range of 2 becomes 4.
        Station = station; Anchor = anchor; RangeSquared = range * range; Height = height; Valid = valid;
        // An anchor shorter than 0.25 (squared 0.0625) gives no reliable outward direction, and an
        // intake that takes a chest on any side has none. The side check is then off and Outward
        // stays zero.
        HasSide = !anySide && anchor.sqrMagnitude > .0625f; Outward = HasSide ? anchor.normalized : UnityEngine.Vector3.zero;
    }
}
internal sealed class SupplyStation
{
    internal string Name = "";
    internal SupplyIntake[] Intakes = Array.Empty<SupplyIntake>();
}
internal sealed class SupplyTransaction
{
    /// <summary>
    /// The null-forgiving defaults mean the creator must assign these references before the
    /// transaction is used.
    /// </summary>
    internal SupplyLease Station = null!, Chest = null!;
    internal SupplyStation Definition = null!;
    internal SupplyIntake Intake = null!;
    internal UnityEngine.Vector3 StationPosition, ChestPosition;
    internal UnityEngine.Quaternion StationRotation;
    internal float Started, PublishedAt;
    internal bool Committed;
    internal string? StationWait, ChestWait;
    internal string? Item, Stage;
    internal int BatchSize, PendingRefresh;
    internal long PendingPeer;
    internal SupplySelection Selection;
    internal InventoryReadEvidence Inventory;
    internal byte[]? SourceInventory;
    internal uint SourceRevision;
    internal readonly List<(ZNetPeer Peer, float Barrier)> Echoes = new();
    internal readonly List<long> PendingPeers = new();
}
