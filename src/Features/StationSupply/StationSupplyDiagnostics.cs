/*
 * Collects, throttles and writes the diagnostics for feeding production stations from nearby
 * chests. It covers stage timings, transfer counts batched into activity windows, status reasons
 * that are dropped when unchanged, failure warnings that fold repeats into a count, structured
 * evidence records and periodic scope and activity summaries. Transferred accumulates counts that
 * FlushTransfers later writes out. Incident and PreflightIncident record failures in _incidents,
 * which Recovered clears. Begin and Incident each keep a map bounded at 256 keys. Most gating
 * comes from the inherited DiagnosticsEnabled, VerboseEnabled, RecordDue, SummaryReady, SummaryDue
 * and _budget members.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HeimKit.Core;
using HeimKit.Core.Diagnostics;
using HeimKit.Core.Native;
using HeimKit.Core.Prefabs;
using HeimKit.Features.StationSupply.Models;
using UnityEngine;

namespace HeimKit.Features.StationSupply;

internal sealed class StationSupplyDiagnostics : FeatureDiagnostics
{
    private const string LogSource = "StationSupply";

    private readonly ManualLogSource _log;
    private readonly StationSupplySettings _settings;
    /// <summary>
    /// Station and chest counts from the last written scope line; null until Scope first writes,
    /// which lets an empty first pass stay silent.
    /// </summary>
    private (int stations, int chests)? _lastScope;
    private readonly ProcessingTiming _timing;
    /// <summary>
    /// Transfers counted since the last flush, plus the time the first of them arrived; that time
    /// starts the 60 second window FlushTransfers checks.
    /// </summary>
    private long _transfers;
    private float _transferWindow;
    /// <summary>
    /// The last status Begin accepted for each station, intake and chest, so an identical status
    /// for the same triple is dropped before any budget is consulted.
    /// </summary>
    private readonly Dictionary<(ZDOID station, SupplyKind? intake, ZDOID chest), (string reason, string? stationWait, string? chestWait, string? rejection, ZDOID candidate, ZDOID selected)> _reasons = new();
    /// <summary>
    /// Keys of _reasons in first-insertion order; once 256 are held, the oldest is evicted from
    /// both collections.
    /// </summary>
    private readonly Queue<(ZDOID station, SupplyKind? intake, ZDOID chest)> _order = new();
    /// <summary>
    /// Per failing station, intake and chest: the last warning's details, the time it was written,
    /// and how many identical repeats were held back since then.
    /// </summary>
    private readonly Dictionary<(ZDOID station, SupplyKind intake, ZDOID chest), (string reason, string? stage, string? stationWait, string? chestWait, float last, long suppressed)> _incidents = new();

    internal StationSupplyDiagnostics(ManualLogSource log, StationSupplySettings settings)
    {
        _log = log;
        _settings = settings;
        // The lambda reads settings.DebugLogging.Enabled each time it runs, not once at
        // construction.
        ConfigureDiagnostics(() => settings.DebugLogging.Enabled, log, LogSource);
        _timing = new ProcessingTiming(log, LogSource, settings.DebugLogging);
        // These names must match the strings passed to Stage, for example "diagnostic_fields" in
        // WriteEvidence and "diagnostics" in Scope.
        _timing.RegisterStages(
            "world_discovery",
            "chest_selection",
            "ownership",
            "inventory_read",
            "commit",
            "client_refresh",
            "native_context",
            "diagnostics",
            "diagnostic_fields");
    }

    /// <summary>
    /// Unlike Stage, this does not check DiagnosticsEnabled here and always hands the count
    /// callback to the timing helper.
    /// </summary>
    internal ProcessingTiming.TimedScope Measure(float now, Func<int> scope) =>
        _timing.MeasureValue(now, scope);

    /// <summary>
    /// When diagnostics are off it returns a default scope instead of starting a measurement, so
    /// callers can always write using var on it.
    /// </summary>
    internal ProcessingTiming.StageScope Stage(string stage) =>
        DiagnosticsEnabled ? _timing.MeasureStage(stage) : default;

    /// <summary>
    /// Checks the same two budget kinds and capacities that Begin uses for blocked (6) and terminal
    /// (4) statuses, so callers can skip building selection data nobody could log.
    /// </summary>
    internal bool SelectionReady(float now) =>
        DiagnosticsEnabled && (_budget.Available(now, "blocked", 6) || _budget.Available(now, "outcomes", 4));

    /// <summary>
    /// Writes the batched count once the window has run its course: when forced, once 60 seconds
    /// have passed, or if now is earlier than the window start. With the window starting at 100, a
    /// call at 130 returns and a call at 160 writes. It does nothing while the count is zero, even
    /// when forced.
    /// </summary>
    internal void FlushTransfers(float now, bool force = false)
    {
        if (_transfers == 0 || (!force && now >= _transferWindow && now - _transferWindow < 60f))
        {
            return;
        }

        var count = _transfers;
        // Zeroing the count makes the next Transferred call open a fresh window.
        _transfers = 0;
        DiagnosticLog.Write(_log, LogSource, $"Moved {count} real resources into production intakes in this activity window.", LogLevel.Info);
    }

    internal void Transferred(float now, int count = 1)
    {
        // Only the first transfer after a flush sets the window start; later ones just add to the
        // count.
        if (_transfers == 0)
        {
            _transferWindow = now;
        }
        _transfers += count;
    }

    /// <summary>
    /// Returns true only when a status is new or changed for its station, intake and chest and the
    /// budget admits it. Callers use that to decide whether to write. Success reasons are excluded
    /// because they are reported through the batched transfer count and the activity summary.
    /// </summary>
    internal bool Begin(float now, string reason, ZDOID station = default, SupplyKind? intake = null, ZDOID chest = default, string? stationWait = null, string? chestWait = null, string? rejection = null, ZDOID candidate = default, ZDOID selected = default, bool terminal = false)
    {
        if (!DiagnosticsEnabled)
        {
            return false;
        }
        if (reason is "resource_transferred" or "native_caches_refreshed")
        {
            return false;
        }

        var waiting = reason is "draining_native_state" or "client_refresh_wait";
        // terminal is tested first, so a terminal status is budgeted as an outcome even when its
        // reason is a waiting reason.
        var kind = terminal ? "outcomes" : waiting ? "progress" : "blocked";
        var capacity = terminal ? 4 : waiting ? 2 : 6;
        var key = (station, intake, chest);
        var value = (reason, stationWait, chestWait, rejection, candidate, selected);
        // Tuple equality compares every element, so a change in any wait, rejection, candidate or
        // selected id counts as a new status.
        if (_reasons.TryGetValue(key, out var existing) && existing == value)
        {
            return false;
        }
        // The budget is asked only after the duplicate check, so unchanged repeats never reach
        // RecordDue.
        if (!RecordDue(now, kind, capacity))
        {
            return false;
        }
        // An existing key is updated in place and keeps its queue position, so eviction follows
        // first insertion, not the latest update.
        if (!_reasons.ContainsKey(key))
        {
            if (_order.Count >= 256)
            {
                _reasons.Remove(_order.Dequeue());
            }
            _order.Enqueue(key);
        }
        _reasons[key] = value;
        return true;
    }

    /// <summary>
    /// Writes a warning for an actionable failure unless AdmitIncident holds it back as a recent
    /// identical repeat. Pending refresh details are added only for committed transactions, the
    /// only state that waits on refresh acknowledgements.
    /// </summary>
    internal void Incident(float now, SupplyTransaction transaction, string reason)
    {
        if (!Actionable(reason))
        {
            return;
        }
        var key = (transaction.Station.Id, transaction.Intake.Kind, transaction.Chest.Id);
        if (!AdmitIncident(now, key, reason, transaction.Stage, transaction.StationWait, transaction.ChestWait, out var suppressed))
        {
            return;
        }
        var message = $"{transaction.Definition.Name} ({transaction.Station.Id}, {transaction.Intake.Kind}) from chest {transaction.Chest.Id}: {reason.Replace('_', ' ')}. Stage: {transaction.Stage ?? "not observed"}; station wait: {transaction.StationWait ?? "not observed"}; chest wait: {transaction.ChestWait ?? "not observed"}; committed: {(transaction.Committed ? "true" : "false")}.";
        if (transaction.Committed)
        {
            message += $" Pending refresh acknowledgements: {transaction.PendingRefresh}; first peer: {transaction.PendingPeer}.";
        }
        if (suppressed != 0)
        {
            message += $" Suppressed repeats: {suppressed}.";
        }
        DiagnosticLog.Write(_log, LogSource, message, LogLevel.Warning);
    }

    /// <summary>
    /// The same path as Incident for failures found while reading the source chest before any
    /// transaction exists. Its stage is fixed to source_inventory and both waits are null, so
    /// repeats are matched on reason alone.
    /// </summary>
    internal void PreflightIncident(float now, string? stationName, ZDOID station, SupplyKind intake, ZDOID chest, string reason)
    {
        if (!Actionable(reason) || !AdmitIncident(now, (station, intake, chest), reason, "source_inventory", null, null, out var suppressed))
        {
            return;
        }
        var message = $"{stationName} ({station}, {intake}) from chest {chest}: {reason.Replace('_', ' ')}. Stage: source_inventory; committed: false.";
        if (suppressed != 0)
        {
            message += $" Suppressed repeats: {suppressed}.";
        }
        DiagnosticLog.Write(_log, LogSource, message, LogLevel.Warning);
    }

    /// <summary>
    /// Decides whether a warning may be written. A repeat is the same reason, stage and both waits
    /// for the key. A repeat within 300 seconds of the last written warning only adds to the
    /// suppressed count and keeps the old time. Example: written at 10, repeats at 100 and 200 are
    /// held (count 2), and a repeat at 311 is written reporting 2 and resets the count to 0. A
    /// changed detail is written at once and drops any held count.
    /// </summary>
    private bool AdmitIncident(float now, (ZDOID station, SupplyKind intake, ZDOID chest) key, string reason, string? stage, string? stationWait, string? chestWait, out long suppressed)
    {
        suppressed = 0;
        var present = _incidents.TryGetValue(key, out var old);
        var repeat = present && old.reason == reason && old.stage == stage && old.stationWait == stationWait && old.chestWait == chestWait;
        // The now >= old.last test means that if the clock goes backwards, the repeat is written
        // rather than held.
        if (repeat && now >= old.last && now - old.last < 300f)
        {
            _incidents[key] = (reason, stage, stationWait, chestWait, old.last, old.suppressed + 1);
            return false;
        }
        // For a new key in a full map, the entry removed is whatever the dictionary enumerator
        // yields first.
        if (!present && _incidents.Count >= 256)
        {
            using var enumerator = _incidents.GetEnumerator();
            enumerator.MoveNext();
            _incidents.Remove(enumerator.Current.Key);
        }
        _incidents[key] = (reason, stage, stationWait, chestWait, now, 0);
        if (repeat)
        {
            suppressed = old.suppressed;
        }
        return true;
    }

    /// <summary>
    /// Logs recovery only when the key had a recorded incident. Removing it also means the next
    /// failure for that triple is written straight away.
    /// </summary>
    internal void Recovered(SupplyTransaction transaction)
    {
        if (_incidents.Remove((transaction.Station.Id, transaction.Intake.Kind, transaction.Chest.Id)))
        {
            DiagnosticLog.Write(_log, LogSource, $"Supplying {transaction.Definition.Name} ({transaction.Station.Id}, {transaction.Intake.Kind}) from chest {transaction.Chest.Id} recovered; transfer and native refresh acknowledgements completed.", LogLevel.Info);
        }
    }

    /// <summary>
    /// The failure reasons reported as warnings through the incident path; any other reason is
    /// ignored by Incident and PreflightIncident.
    /// </summary>
    internal static bool Actionable(string reason) =>
        reason is "native_state_timeout" or "client_refresh_timeout" or "invalid_inventory"
            or "invalid_source_inventory" or "unsupported_inventory_format"
            or "invalid_resource_stack" or "inventory_size_limit" or "source_equals_destination";

    /// <summary>
    /// Wraps WriteEvidence so an exception while gathering optional fields is kept from the caller.
    /// It is logged at most as often as the diagnostic_failure budget with capacity 1 allows.
    /// </summary>
    internal void Evidence(float now, string reason, string? stationName, ZDO? station, SupplyIntake? intake, ZDO? chest, Quaternion rotation, SupplySelection selection, InventoryReadEvidence inventory, SupplyTransaction? transaction, string detail, float remaining, Core.World.PlayerWorldScope? scope = null, bool terminal = false)
    {
        try
        {
            WriteEvidence(now, reason, stationName, station, intake, chest, rotation, selection, inventory, transaction, detail, remaining, scope, terminal);
        }
        catch (Exception exception)
        {
            if (RecordDue(now, "diagnostic_failure", 1))
            {
                DiagnosticLog.Write(_log, LogSource, StationSupplyLogTopics.Supply, "Could not collect optional supply evidence.", default, LogLevel.Error, false, exception);
            }
        }
    }

    /// <summary>
    /// Builds one structured debug record. It starts with four identity fields, then adds fields
    /// from the first matching reason branch. In verbose mode it also appends a full dump of
    /// selection, inventory, station state, leases and player scope.
    /// </summary>
    private void WriteEvidence(float now, string reason, string? stationName, ZDO? station, SupplyIntake? intake, ZDO? chest, Quaternion rotation, SupplySelection selection, InventoryReadEvidence inventory, SupplyTransaction? transaction, string detail, float remaining, Core.World.PlayerWorldScope? scope, bool terminal)
    {
        using var stage = Stage("diagnostic_fields");
        var debug = VerboseEnabled;
        var fields = new List<LogField>(debug ? 80 : 8)
        {
            DiagnosticLog.Field("station", station?.m_uid),
            DiagnosticLog.Field("intake", intake?.Kind),
            DiagnosticLog.Field("chest", chest?.m_uid),
            DiagnosticLog.Field("reason", reason)
        };
        var fullScopeSelection = reason is "no_chest_at_intake" or "selected_chest_changed";
        // The intake's local offset is rotated into world orientation and flattened to horizontal,
        // so it can be added to the station position to give the intake point. It is zero when the
        // station or intake is missing.
        var anchor = station is null || intake is null ? Vector3.zero : rotation * intake.LocalPoint;
        anchor.y = 0f;
        // Only one of these branches runs, checked in this order. A selected_chest_changed record
        // without a selected chest falls through to the rejected candidate branch.
        if (fullScopeSelection && reason == "selected_chest_changed" && selection.Selected is not null)
        {
            fields.Add(DiagnosticLog.Field("selected_chest", selection.Selected.m_uid));
            Measurements(fields, "selected", station, anchor, selection.Selected);
            fields.Add(DiagnosticLog.FieldAlways("selection_checked", selection.Checked));
        }
        else if (fullScopeSelection && selection.NearestRejected is not null)
        {
            fields.Add(DiagnosticLog.Field("rejected_candidate", selection.NearestRejected.m_uid));
            Measurements(fields, "rejected", station, anchor, selection.NearestRejected);
            fields.Add(DiagnosticLog.Field("rejected_reason", selection.Rejection));
        }
        else if (transaction is not null && reason.Contains("refresh"))
        {
            fields.Add(DiagnosticLog.Field("stage", transaction.Stage));
            fields.Add(DiagnosticLog.FieldAlways("pending_refresh", transaction.PendingRefresh));
            fields.Add(DiagnosticLog.Field("pending_peer", transaction.PendingPeer));
            fields.Add(DiagnosticLog.FieldAlways("wait_s", now - transaction.PublishedAt));
        }
        else if (transaction is not null && (reason.Contains("ownership") || reason.Contains("native_state")))
        {
            fields.Add(DiagnosticLog.Field("stage", transaction.Stage));
            fields.Add(DiagnosticLog.Field("station_wait", transaction.StationWait));
            fields.Add(DiagnosticLog.Field("chest_wait", transaction.ChestWait));
            // The wait is measured from publication once the transfer is committed, and from the
            // transaction start before that.
            fields.Add(DiagnosticLog.FieldAlways("wait_s", now - (transaction.Committed ? transaction.PublishedAt : transaction.Started)));
        }
        else if (inventory.Status is not null)
        {
            fields.Add(DiagnosticLog.Field("inventory_status", inventory.Status));
            fields.Add(DiagnosticLog.FieldAlways("stacks", inventory.Stacks));
            fields.Add(DiagnosticLog.FieldAlways("rejected_stacks", inventory.Rejected));
            fields.Add(DiagnosticLog.Field("first_rejected_prefab", inventory.FirstRejected));
        }
        else if (station is not null && intake is not null && reason == "station_has_no_room")
        {
            fields.Add(DiagnosticLog.FieldAlways("fuel", station.GetFloat(ZDOVars.s_fuel, intake.DefaultFuel)));
            fields.Add(DiagnosticLog.FieldAlways("queued", station.GetInt(ZDOVars.s_queued)));
            fields.Add(DiagnosticLog.FieldAlways("content", station.GetInt(ZDOVars.s_content)));
            fields.Add(DiagnosticLog.FieldAlways("capacity", intake.Capacity));
        }
        else
        {
            fields.Add(DiagnosticLog.Field("detail", detail));
            fields.Add(DiagnosticLog.Field("station_position", station?.GetPosition()));
            fields.Add(DiagnosticLog.Field("chest_position", chest?.GetPosition()));
            fields.Add(DiagnosticLog.Field("remaining_s", remaining));
        }
        if (terminal && transaction is not null)
        {
            // Index 4 puts the batch size right after the four identity fields, ahead of the
            // branch fields.
            fields.Insert(4, DiagnosticLog.FieldAlways("batch_size", transaction.BatchSize));
        }
        if (debug)
        {
            fields.Add(DiagnosticLog.Field("detail", detail));
            fields.Add(DiagnosticLog.Field("station_prefab", stationName));
            fields.Add(DiagnosticLog.Field("station_position", station?.GetPosition()));
            fields.Add(DiagnosticLog.Field("chest_position", chest?.GetPosition()));
            fields.Add(DiagnosticLog.Field("chest_prefab", chest is null ? null : PrefabRegistry.Current.Prefab(chest.GetPrefab())?.name));
            fields.Add(DiagnosticLog.Field("intake_position", station is null || intake is null ? null : station.GetPosition() + anchor));
            fields.Add(DiagnosticLog.FieldAlways("range_m", _settings.ChestRangeMeters.Value));
            fields.Add(DiagnosticLog.FieldAlways("height_tolerance_m", _settings.ChestHeightToleranceMeters.Value));
            fields.Add(DiagnosticLog.FieldAlways("selection_checked", selection.Checked));
            fields.Add(DiagnosticLog.FieldAlways("selection_counts_measured", selection.CountsMeasured));
            if (selection.Checked)
            {
                fields.Add(DiagnosticLog.Field("selected_chest", selection.Selected?.m_uid));
                if (selection.Selected is not null)
                {
                    Measurements(fields, "selected", station, anchor, selection.Selected);
                }
                fields.Add(DiagnosticLog.Field("rejected_candidate", selection.NearestRejected?.m_uid));
                fields.Add(DiagnosticLog.Field("rejected_candidate_position", selection.NearestRejected?.GetPosition()));
                fields.Add(DiagnosticLog.Field("rejected_reason", selection.Rejection));
                if (selection.NearestRejected is not null)
                {
                    Measurements(fields, "rejected", station, anchor, selection.NearestRejected);
                }
            }
            if (selection.CountsMeasured)
            {
                fields.Add(DiagnosticLog.FieldAlways("eligible_chests", selection.Eligible));
                fields.Add(DiagnosticLog.FieldAlways("ineligible_chests", selection.Ineligible));
                fields.Add(DiagnosticLog.FieldAlways("wrong_side_chests", selection.WrongSide));
                fields.Add(DiagnosticLog.FieldAlways("wrong_height_chests", selection.WrongHeight));
                fields.Add(DiagnosticLog.FieldAlways("out_of_range_chests", selection.OutOfRange));
            }
            fields.Add(DiagnosticLog.Field("accepted_items", intake is null ? null : string.Join(",", intake.ItemNames)));
            fields.Add(DiagnosticLog.Field("selected_categories", intake?.Kind == SupplyKind.Obliterator ? _settings.ObliteratorCategories.Value : null));
            fields.Add(DiagnosticLog.Field("inventory_status", inventory.Status));
            // Marks whose inventory the status describes: the destination when the transaction
            // stopped at destination_inventory, otherwise the source whenever a status exists.
            fields.Add(DiagnosticLog.Field("inventory_subject", transaction?.Stage == "destination_inventory" ? "destination" : inventory.Status is null ? null : "source"));
            if (inventory.Status is not null)
            {
                fields.Add(DiagnosticLog.FieldAlways("stacks", inventory.Stacks));
                fields.Add(DiagnosticLog.FieldAlways("rejected_stacks", inventory.Rejected));
            }
            // A first rejected prefab of 0 means none was recorded, so no registry lookup is made.
            if (inventory.FirstRejected != 0)
            {
                var prefab = PrefabRegistry.Current.Prefab(inventory.FirstRejected);
                fields.Add(DiagnosticLog.Field("first_rejected_prefab", inventory.FirstRejected));
                fields.Add(DiagnosticLog.Field("first_rejected_name", prefab?.name));
                fields.Add(DiagnosticLog.FieldAlways("rejected_definition_available", PrefabRegistry.Component<ItemDrop>(prefab) != null));
            }
            fields.Add(DiagnosticLog.Field("item", transaction?.Item));
            fields.Add(DiagnosticLog.Field("source_bytes", chest?.GetByteArray(ZDOVars.s_items)?.Length));
            if (station is not null && intake is not null)
            {
                fields.Add(DiagnosticLog.FieldAlways("fuel", station.GetFloat(ZDOVars.s_fuel, intake.DefaultFuel)));
                fields.Add(DiagnosticLog.FieldAlways("queued", station.GetInt(ZDOVars.s_queued)));
                fields.Add(DiagnosticLog.FieldAlways("content", station.GetInt(ZDOVars.s_content)));
                fields.Add(DiagnosticLog.FieldAlways("capacity", intake.Capacity));
                fields.Add(DiagnosticLog.FieldAlways("station_in_use", station.GetInt(ZDOVars.s_inUse)));
            }
            fields.Add(DiagnosticLog.Field("remaining_s", remaining));
            if (transaction is not null)
            {
                Lease(fields, "station", transaction.Station);
                Lease(fields, "chest", transaction.Chest);
                fields.Add(DiagnosticLog.FieldAlways("committed", transaction.Committed));
                fields.Add(DiagnosticLog.Field("stage", transaction.Stage));
                fields.Add(DiagnosticLog.Field("station_wait", transaction.StationWait));
                fields.Add(DiagnosticLog.Field("chest_wait", transaction.ChestWait));
                fields.Add(DiagnosticLog.FieldAlways("pending_refresh", transaction.PendingRefresh));
                fields.Add(DiagnosticLog.Field("pending_peer", transaction.PendingPeer));
                fields.Add(DiagnosticLog.Field("pending_peers", string.Join(",", transaction.PendingPeers)));
                fields.Add(DiagnosticLog.FieldAlways("wait_s", now - (transaction.Committed ? transaction.PublishedAt : transaction.Started)));
            }
            if (scope is not null)
            {
                // The field is named last_scope_center when the scope reports an unavailable
                // reason, which shows the center may be stale.
                fields.Add(DiagnosticLog.Field(scope.UnavailableReason is null ? "scope_center" : "last_scope_center", scope.Center));
                fields.Add(DiagnosticLog.FieldAlways("scope_records", scope.ObservedRecords));
                fields.Add(DiagnosticLog.FieldAlways("observed_players", scope.Positions.Count));
                fields.Add(DiagnosticLog.FieldAlways("scan_range_m", _settings.ScanRangeMeters.Value));
            }
        }
        // Without a station name the subject falls back to the log source name; with one but no
        // intake, the word "station" stands in for the intake kind.
        var subject = (stationName is null ? LogSource : $"{stationName} {intake?.Kind.ToString() ?? "station"}");
        if (transaction?.Item is not null)
        {
            subject += $" ({transaction.Item})";
        }
        // Unlisted reasons read as a deferral with underscores turned into spaces, for example
        // "deferred feeding: no chest at intake".
        var result = reason switch
        {
            "resource_transferred" => "transferred one real resource",
            "native_caches_refreshed" => "confirmed the native client refresh acknowledgements",
            "client_refresh_wait" => "committed the transfer and is waiting for native client refresh acknowledgements",
            "player_scope_ready" => "observed a usable player scope for feeding",
            _ => $"deferred feeding: {reason.Replace('_', ' ')}"
        };
        var resultFields = fields.ToArray();
        // Disposes the timing scope before the write, so the log call falls outside the
        // diagnostic_fields measurement.
        stage.Dispose();
        DiagnosticLog.Write(_log, LogSource, StationSupplyLogTopics.Supply, $"{subject} {result}.", resultFields, LogLevel.Debug, debug, null);
    }

    /// <summary>
    /// Distance in the XZ plane only; height is reported apart by Measurements.
    /// </summary>
    private static float Horizontal(Vector3 offset) =>
        (float)Math.Sqrt(offset.x * offset.x + offset.z * offset.z);

    /// <summary>
    /// Distance is measured from the intake point, the station position plus the anchor, to the
    /// candidate. Height is the candidate's Y minus the station's Y. Example: station at (0,0,0),
    /// anchor (2,0,0), chest at (5,1,4) gives offset (3,1,4), so distance 5 and height 1.
    /// </summary>
    private static void Measurements(List<LogField> fields, string prefix, ZDO? station, Vector3 anchor, ZDO candidate)
    {
        if (station is null)
        {
            return;
        }
        fields.Add(DiagnosticLog.FieldAlways(prefix + "_distance_m", Horizontal(candidate.GetPosition() - station.GetPosition() - anchor)));
        fields.Add(DiagnosticLog.FieldAlways(prefix + "_height_m", candidate.GetPosition().y - station.GetPosition().y));
    }

    internal void ChestOpen(float now, ZDOID id, long peer, string status, long? owner = null, float? elapsed = null)
    {
        // Queue timings and plain observations each draw on their own budget kind with capacity
        // 12, so one cannot crowd out the other.
        if (!RecordDue(now, elapsed.HasValue ? "chest_open_queue" : "chest_open_observed", 12))
        {
            return;
        }
        // The last field is the seen owner for observations, or the queue delay in whole
        // milliseconds when elapsed is given: 0.25 seconds becomes 250.
        DiagnosticLog.Write(_log, LogSource, StationSupplyLogTopics.Supply, "Observed a manual chest open request.", new[]
        {
            DiagnosticLog.Field("chest", id), DiagnosticLog.Field("requester", peer), DiagnosticLog.Field("status", status),
            elapsed is null ? DiagnosticLog.FieldAlways("owner_seen", owner) :
                DiagnosticLog.FieldAlways("queue_ms", (long)(elapsed.Value * 1000f))
        }, LogLevel.Debug, false, null);
    }

    internal void Configuration(float now, StationSupplyPrefabs prefabs)
    {
        // Capacity 1 in its own config kind limits how often the configuration line is repeated.
        if (!RecordDue(now, "config", 1))
        {
            return;
        }
        var names = new List<string>();
        foreach (var station in prefabs.Stations.Values)
        {
            names.Add(station.Name);
        }
        DiagnosticLog.Write(_log, LogSource, CoreLogTopics.Config, "Configured production intake families for this controller.", new[]
        {
            DiagnosticLog.FieldAlways("station_prefabs", string.Join(",", names)),
            DiagnosticLog.FieldAlways("chest_prefabs", prefabs.Chests.Count),
            DiagnosticLog.FieldAlways("fermenters", _settings.Fermenters.Value),
            DiagnosticLog.FieldAlways("obliterators", _settings.Obliterators.Value),
            DiagnosticLog.Field("selected_categories", _settings.ObliteratorCategories.Value),
            DiagnosticLog.FieldAlways("range_m", _settings.ChestRangeMeters.Value),
            DiagnosticLog.FieldAlways("height_tolerance_m", _settings.ChestHeightToleranceMeters.Value),
            DiagnosticLog.FieldAlways("scan_range_m", _settings.ScanRangeMeters.Value)
        }, LogLevel.Debug, false, null);
    }

    /// <summary>
    /// Adds seven fields per lease, each prefixed with station or chest, covering current and
    /// previous owner, phase, revisions and the observed source state.
    /// </summary>
    private static void Lease(List<LogField> fields, string prefix, SupplyLease lease)
    {
        fields.Add(DiagnosticLog.FieldAlways(prefix + "_owner", lease.Record.GetOwner()));
        fields.Add(DiagnosticLog.FieldAlways(prefix + "_previous_owner", lease.PreviousOwner));
        fields.Add(DiagnosticLog.FieldAlways(prefix + "_phase", lease.Phase));
        fields.Add(DiagnosticLog.FieldAlways(prefix + "_revision", lease.Record.DataRevision));
        fields.Add(DiagnosticLog.FieldAlways(prefix + "_owner_revision", lease.Record.OwnerRevision));
        fields.Add(DiagnosticLog.FieldAlways(prefix + "_source_observed", lease.SourceStateObserved));
        fields.Add(DiagnosticLog.FieldAlways(prefix + "_source_owner_revision", lease.SourceOwnerRevision));
    }

    /// <summary>
    /// Writes the scope line, plus an activity line when the counts show activity. It asks for
    /// debug room for two writes when both are expected and one otherwise.
    /// </summary>
    internal void Scope(float now, int stations, int chests, SupplyCounts? counts = null)
    {
        if (!SummaryReady(now))
        {
            return;
        }
        var summary = counts?.HasActivity == true;
        if (!DiagnosticLog.DebugAvailable(_log, LogSource, false, summary ? 2 : 1))
        {
            return;
        }
        using var stage = Stage("diagnostics");
        var omitted = _budget.TakeOmitted();
        // Skips when the scope is unchanged with nothing omitted and no activity, or when nothing
        // has ever been observed and there is nothing to report. SummaryDue is checked last, so
        // the earlier tests decide first.
        if (_lastScope is (var previousStations, var previousChests) && previousStations == stations && previousChests == chests && omitted.Length == 0 && !summary ||
            stations + chests == 0 && !_lastScope.HasValue && omitted.Length == 0 && !summary || !SummaryDue(now))
        {
            return;
        }
        // Updated only when the line is written, so the next comparison is against what was last
        // logged.
        _lastScope = (stations, chests);
        DiagnosticLog.Write(_log, LogSource, CoreLogTopics.Scope, "Observed production stations and supply chests this pass.", new[]
        {
            DiagnosticLog.FieldAlways("stations", stations), DiagnosticLog.FieldAlways("chests", chests), DiagnosticLog.Field("omitted", omitted)
        }, LogLevel.Debug, false, null);
        if (summary && counts is not null)
        {
            var debug = VerboseEnabled;
            List<LogField> fields =
            [
                DiagnosticLog.FieldAlways("transfers", counts.Transfers),
                DiagnosticLog.FieldAlways("transactions", counts.Transactions),
                DiagnosticLog.FieldAlways("cancelled", counts.Cancelled),
                DiagnosticLog.FieldAlways("failures", counts.Failures),
                DiagnosticLog.FieldAlways("source_drains", counts.SourceDrains),
                DiagnosticLog.FieldAlways("cache_resets", counts.CacheResets),
                DiagnosticLog.FieldAlways("refresh_completed", counts.RefreshCompleted),
                DiagnosticLog.Field("blocked_checks", counts.BlockedChecks())
            ];
            if (debug)
            {
                fields.Add(DiagnosticLog.FieldAlways("state_snapshots", counts.StateSnapshots));
                fields.Add(DiagnosticLog.FieldAlways("manual_queued", counts.ManualQueued));
                fields.Add(DiagnosticLog.FieldAlways("manual_yielded", counts.ManualYielded));
                fields.Add(DiagnosticLog.FieldAlways("manual_replayed", counts.ManualReplayed));
                fields.Add(DiagnosticLog.FieldAlways("manual_unavailable", counts.ManualUnavailable));
            }
            DiagnosticLog.Write(_log, LogSource, StationSupplyLogTopics.Supply, "Observed supply activity since the previous activity report.", fields.ToArray(), LogLevel.Debug, debug, null);
            // Counters reset only after the activity line is written, so activity from skipped
            // passes carries into the next report.
            counts.Reset();
        }
    }
}
