/*
 * Refills fuel for player-owned light sources near ready players, driven by Tick with the caller's
 * clock. Each due tick first reconciles earlier requests. When the processing interval or a scan
 * slice is due, it reloads the prefab catalog if the scene or settings changed, reads the current
 * owners and advances a sector scan that fills _scanIds over several ticks. Once the scan
 * finishes, the collected ids are filtered into _candidates and walked round-robin from _cursor,
 * sending one routed fuel-set RPC per eligible object until the per-pass message cap. Each sent
 * request is tracked in _pending so duplicates wait until it resolves, and any exception ends in
 * _module.Fail with the current phase text.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HeimKit.Core.Diagnostics;
using HeimKit.Core.Prefabs;
using HeimKit.Core.Players;
using HeimKit.Core.Scheduling;
using HeimKit.Core.World;
using HeimKit.Features.InfiniteTorches.Models;
using UnityEngine;

namespace HeimKit.Features.InfiniteTorches;

internal sealed class InfiniteTorchesController : IDisposable
{
    private readonly ManualLogSource _logger;
    private readonly InfiniteTorchesSettings _settings;
    private readonly IPlayerPresence _presence;
    /// <summary>
    /// Maps prefab hashes to the Fireplace component whose m_startFuel and m_maxFuel drive refill
    /// decisions; only LoadPrefabs fills it.
    /// </summary>
    private readonly PrefabCatalog<Fireplace> _torches = PrefabRegistry.Current.Catalog<Fireplace>(nameof(InfiniteTorchesController) + "." + nameof(_torches));
    private readonly List<ZDO> _candidates = new();
    /// <summary>
    /// Deduplicates ids within a pass, because overlapping player areas can collect the same sector
    /// record more than once.
    /// </summary>
    private readonly HashSet<ZDOID> _seen = new();
    /// <summary>
    /// Filled by the Scan enumerator across several ticks and consumed once that enumerator
    /// completes.
    /// </summary>
    private readonly List<ZDOID> _scanIds = new();
    /// <summary>
    /// Keyed by owner session id; each value is the area around that player within which owned
    /// objects qualify.
    /// </summary>
    private readonly Dictionary<long, (Vector3 Position, int Area, bool PublicModeration)> _owners = new();
    private readonly InfiniteTorchesPendingRefills _pending = new InfiniteTorchesPendingRefills();
    private readonly InfiniteTorches _module;
    private readonly InfiniteTorchesDiagnostics _diagnostics;
    /// <summary>
    /// Together with _configuredFireplaces, records the settings that built the current catalog, so
    /// Tick can tell when LoadPrefabs must run again.
    /// </summary>
    private string _configuredNames = "";
    /// <summary>
    /// The subscription's filter reads _torches, so it is rebuilt after every catalog change.
    /// </summary>
    private CandidateSubscription _index;
    /// <summary>
    /// Non-null while a sector scan is in progress; _scanWorld remembers which ZDOMan that scan was
    /// started against.
    /// </summary>
    private IEnumerator<bool> _scan;
    private ZDOMan _scanWorld;
    private ZNetScene _scene;
    private readonly Dictionary<string, long> _outcomes = new();
    private int _configuredFireplaces;
    /// <summary>
    /// Round-robin position in _candidates kept between passes, so objects left unexamined when the
    /// message cap is hit are visited first next time.
    /// </summary>
    private int _cursor;
    /// <summary>
    /// Time of the current reconcile, read by _reportRefill because the result callback receives no
    /// clock.
    /// </summary>
    private float _reconcileNow;
    /// <summary>
    /// Built once in the constructor, so each reconcile reuses these delegates instead of
    /// allocating new closures.
    /// </summary>
    private readonly Func<ZDOID, RefillObservation?> _observeRefill;
    private readonly Action<RefillResult> _reportRefill;
    /// <summary>
    /// Guards the one-time readiness announcement in LoadPrefabs; Dispose clears it.
    /// </summary>
    private bool _announced;

    public InfiniteTorchesController(
        InfiniteTorches module,
        InfiniteTorchesSettings settings,
        ManualLogSource logger,
        IPlayerPresence presence)
    {
        _logger = logger;
        _observeRefill = ObserveRefill;
        _presence = presence;
        _module = module;
        _settings = settings;
        // The totals callback hands out a copy of _outcomes, so the diagnostics side never holds
        // the live counters.
        _diagnostics = new InfiniteTorchesDiagnostics(() => _settings.DebugLogging.Enabled, logger, () => new Dictionary<string, long>(_outcomes));
        _reportRefill = result =>
        {
            // Tallies each resolved outcome by name; these counters later appear in summaries as
            // per-interval deltas.
            Count(result.Outcome);
            _diagnostics.Result(_reconcileNow, result);
        };
    }
    internal string SettingsDescription => _diagnostics.SettingsDescription;

    /// <summary>
    /// now must come from the same clock on every call, because pending timeouts and summary
    /// intervals subtract earlier stored times from it.
    /// </summary>
    public void Tick(float now)
    {
        var myScene = ZNetScene.instance;
        var syncWorld = ZDOMan.instance;
        var routed = ZRoutedRpc.instance;
        // phase names the step in progress and is passed to _module.Fail if anything throws.
        var phase = "resolving configured light-source prefabs";
        if (!WorldServices.World)
        {
            ReportUnavailableWorld(now);
            return;
        }

        try
        {
            phase = "checking pending refill results";
            // Reconcile has its own schedule ahead of the gates below, so pending requests keep
            // resolving even on ticks that start no new pass.
            if (ModuleScheduler.Current.Due(this, "confirmations", now, _settings.IntervalSeconds.Value))
            {
                _reconcileNow = now;
                var gained = _pending.Reconcile(now, _observeRefill, _reportRefill);
                _diagnostics.RefillSummary(gained);
            }

            // With no scan in progress, a new pass starts only when the processing interval is
            // due; the first one waits only the scheduler's short stagger.
            if (_scan == null && !ModuleScheduler.Current.Due(
                    this,
                    "processing",
                    now,
                    _settings.IntervalSeconds.Value))
            {
                return;
            }

            // While a scan is running, slices are spaced at least 0.03 seconds apart to spread the
            // sector work over frames.
            if (_scan != null && !ModuleScheduler.Current.Due(
                    this,
                    "scan_slice",
                    now,
                    0.03f))
            {
                return;
            }

            phase = "resolving configured light-source prefabs";
            // Reloading whenever the scene object, the prefab list text or the fireplace selection
            // differs from the last load keeps prefab hashes and the index in step with the live
            // scene.
            if (_scene != myScene ||
                _configuredNames != _settings.Prefabs.Value ||
                _configuredFireplaces != _settings.FireplaceSelection)
            {
                LoadPrefabs(myScene);
            }

            if (_torches.Count == 0)
            {
                if (_diagnostics.SummaryReady(now))
                {
                    _diagnostics.Report(
                        now,
                        () => "No supported light-source prefabs configured. Check Torches.Prefabs and startup warnings.");
                }

                return;
            }

            // _owners is repopulated on every tick that gets this far, so the ownership checks
            // below use the current players.
            WorldActors.ReadSimulationOwners(_presence, _owners);
            _candidates.Clear();
            _seen.Clear();
            // With no ready players there is no area to scan, so a scan in progress is dropped
            // instead of being finished against stale areas.
            if (_owners.Count == 0)
            {
                CancelScan();
                if (_diagnostics.SummaryReady(now))
                {
                    _diagnostics.Report(now, () => "No ready players with character IDs.");
                }

                return;
            }

            // A scan started against another ZDOMan has collected ids from a different world, so
            // it is discarded and restarted below.
            if (_scan != null && !ReferenceEquals(_scanWorld, syncWorld))
            {
                CancelScan();
            }

            if (_scan == null)
            {
                _scanIds.Clear();
                _scanWorld = syncWorld;
                // The scan runs lazily over several ticks while _owners is refilled each tick, so
                // it works from its own copy of the areas taken when the pass starts.
                var scopes = new List<(Vector3 Position, int Area, bool PublicModeration)>(_owners.Values);
                _scan = Scan(scopes).GetEnumerator();
            }
            phase = "scanning sectors";
            using (PerformanceStages.Measure(
                       nameof(InfiniteTorches),
                       "discovery_slice",
                       _scanIds.Count))
            {
                // A false result leaves _scan in place, and the next due slice resumes it where it
                // stopped.
                if (!WorkSlice.Advance(_scan))
                {
                    return;
                }
            }

            _scan.Dispose();
            _scan = null;
            var sectorRecords = _scanIds.Count;
            // Each collected id is kept only if it still resolves to the same valid object of a
            // catalogued prefab, was not seen earlier this pass, is owned by a ready player and
            // lies inside that owner's nearby area.
            foreach (var id in _scanIds)
            {
                var z = syncWorld.GetZDO(id);
                if (z != null && z.IsValid() && z.m_uid == id &&
                    _torches.ContainsKey(z.GetPrefab()) &&
                    _seen.Add(id) &&
                    _owners.TryGetValue(z.GetOwner(), out var scope) &&
                    WorldObjectProvider.Current.WithinNear(scope.Position, scope.Area, scope.PublicModeration, z.GetPosition()))
                {
                    _candidates.Add(z);
                }
            }
            _scanIds.Clear();

            // Resetting the cursor makes the next non-empty pass start from its first candidate.
            if (_candidates.Count == 0)
            {
                _cursor = 0;
                if (_diagnostics.SummaryReady(now))
                {
                    ReportEmptyScope(now, sectorRecords);
                }

                return;
            }

            var sent = 0;
            var examined = 0;
            var stateOff = 0;
            var invalidFuel = 0;
            var changedOwner = 0;
            var pendingSkipped = 0;
            var sufficientFuel = 0;
            var trackingFull = 0;
            // Taking the cursor modulo the current count keeps it in range when the list shrinks;
            // with 5 candidates a cursor of 7 becomes 2, and the walk then visits 2, 3, 4, 0, 1,
            // stopping early once MaxMessagesPerPass requests are sent.
            _cursor %= _candidates.Count;
            while (examined < _candidates.Count && sent < _settings.MaxMessagesPerPass.Value)
            {
                var z = _candidates[_cursor];
                _cursor = (_cursor + 1) % _candidates.Count;
                examined++;
                var torch = _torches[z.GetPrefab()];
                var owner = z.GetOwner();
                if (!_owners.ContainsKey(owner))
                {
                    changedOwner++;
                    continue;
                }
                // When this session owns the object, a request goes out only if a live local
                // instance exists, is owned here and wraps exactly this ZDO.
                if (owner == ZDOMan.GetSessionID())
                {
                    var local = myScene.FindInstance(z);
                    if (local == null || !local.IsValid() || !local.IsOwner() || local.GetZDO() != z)
                    {
                        continue;
                    }
                }
                // A missing state value reads as 1, so only an explicitly stored state other than
                // 1 counts as turned off.
                if (z.GetInt(ZDOVars.s_state, 1) != 1)
                {
                    stateOff++;
                    continue;
                }

                // An object with no stored fuel is treated as holding the prefab's starting fuel.
                var fuel = z.GetFloat(ZDOVars.s_fuel, torch.m_startFuel);
                if (float.IsNaN(fuel) || float.IsInfinity(fuel))
                {
                    invalidFuel++;
                    continue;
                }

                // Only sources below three quarters of capacity are refilled; with m_maxFuel 6 the
                // threshold is 4.5, so fuel 4.4 gets a request and 4.5 does not.
                if (fuel >= torch.m_maxFuel * 0.75f)
                {
                    sufficientFuel++;
                    continue;
                }

                if (_pending.Contains(z.m_uid))
                {
                    pendingSkipped++;
                    continue;
                }

                var pos = z.GetPosition();
                phase = $"requesting refill: object={z.m_uid}; prefab={torch.gameObject.name}; " +
                        $"owner={owner}; position={pos}; fuel={fuel}; target={torch.m_maxFuel}";
                // Tracking is reserved before sending; false means the object is already pending
                // or the tracker is at capacity.
                if (!_pending.TryTrack(z.m_uid, owner, fuel, torch.m_maxFuel, now))
                {
                    trackingFull++;
                    continue;
                }

                // If the RPC throws, the tracking entry is removed so the object is not held until
                // timeout, and the exception is rethrown to the outer handler.
                try
                {
                    // The request asks the owner to set fuel to the full m_maxFuel, not to add the
                    // missing amount.
                    routed.InvokeRoutedRPC(owner, z.m_uid, "RPC_SetFuelAmount", torch.m_maxFuel);
                }
                catch
                {
                    _pending.Remove(z.m_uid);
                    throw;
                }
                sent++;
                Count("requests_sent");
                if (_diagnostics.IsDebugEnabled)
                {
                    _diagnostics.Request(now, z.m_uid.ToString(), torch.gameObject.name, pos, fuel, torch.m_maxFuel);
                }
            }

            if (_diagnostics.SummaryReady(now))
            {
                ReportScan(
                    now, sent, examined, sufficientFuel, stateOff,
                    invalidFuel, changedOwner, pendingSkipped, trackingFull);
            }
        }
        catch (Exception ex)
        {
            // Any failure, including a rethrown RPC error, reaches the module with the last phase
            // text, which by then may hold the object details set before the request.
            _module.Fail(ex, phase);
        }
    }

    /// <summary>
    /// Appends ids to _scanIds scope by scope and yields each progress step that CollectIds
    /// reports; it only does work while Tick advances it through WorkSlice.Advance.
    /// </summary>
    private IEnumerable<bool> Scan(List<(Vector3 Position, int Area, bool PublicModeration)> scopes)
    {
        foreach (var scope in scopes)
        {
            foreach (var progress in WorldObjectProvider.Current.CollectIds(
                         _index,
                         scope.Position,
                         scope.Area,
                         scope.PublicModeration,
                         _scanIds,
                         false,
                         131072))
            {
                yield return progress;
            }
        }
    }

    /// <summary>
    /// Also clears the collected ids, so a restarted pass never mixes in ids from an abandoned one.
    /// </summary>
    private void CancelScan()
    {
        _scan?.Dispose();
        _scan = null;
        _scanWorld = null;
        _scanIds.Clear();
    }

    /// <summary>
    /// Throttled by SummaryReady; when every service instance exists but the world check still
    /// fails, it reports an unsupported hosted world instead of listing missing services.
    /// </summary>
    private void ReportUnavailableWorld(float now)
    {
        if (!_diagnostics.SummaryReady(now))
        {
            return;
        }

        var net = ZNet.instance;
        var scene = ZNetScene.instance;
        var manager = ZDOMan.instance;
        var routed = ZRoutedRpc.instance;
        if (net == null || scene == null || manager == null || routed == null)
        {
            _diagnostics.Report(now, () =>
                "Waiting for world services. Unavailable: " +
                (net == null ? "network " : "") +
                (scene == null ? "scene " : "") +
                ((manager == null ? "world-object data " : "") +
                (routed == null ? "RPC routing" : "")).TrimEnd() + ".");
        }
        else
        {
            _diagnostics.Report(now, () => "Not running in a supported hosted world.");
        }
    }

    private void ReportEmptyScope(float now, int sectorRecords)
    {
        _diagnostics.Report(
            now,
            () => $"No eligible player-owned light sources in players' nearby areas; " +
                  $"ready_players_now={_owners.Count}; prefab_types_now={_torches.Count}; " +
                  $"sector_records_pass={sectorRecords}.");
    }

    /// <summary>
    /// The summary's first clause is picked in order: any request sent, then every examined object
    /// already above threshold, then duplicates waiting on pending requests, else a pointer to the
    /// skip counts; deferred counts candidates left for the next pass.
    /// </summary>
    private void ReportScan(
        float now,
        int sent,
        int examined,
        int sufficientFuel,
        int stateOff,
        int invalidFuel,
        int changedOwner,
        int pendingSkipped,
        int trackingFull)
    {
        if (!_diagnostics.SummaryReady(now))
        {
            return;
        }

        _diagnostics.Report(now, () =>
        {
            var action = sent > 0
                ? "Refill requests sent this pass; client application is unconfirmed."
                : sufficientFuel == examined
                    ? "All examined light sources have enough fuel (at least 75%)."
                    : pendingSkipped > 0
                        ? "Waiting for previously requested refills; duplicate requests suppressed."
                        : "No examined light source could be refilled this pass; see skip counts.";
            return $"{action}; " +
                   $"ready_players_now={_owners.Count}; candidates_now={_candidates.Count}; examined_pass={examined}; requests_sent_pass={sent}; " +
                   $"sufficient_fuel_pass={sufficientFuel}; off_pass={stateOff}; invalid_fuel_pass={invalidFuel}; owner_unavailable_pass={changedOwner}; " +
                   $"pending_now={_pending.Count}; duplicates_suppressed_pass={pendingSkipped}; tracking_capacity_skips_pass={trackingFull}; " +
                   $"deferred_pass={_candidates.Count - examined}.";
        });
    }

    /// <summary>
    /// Returns null for an object that is gone or invalid; an unset fuel value reads as -1.
    /// </summary>
    private RefillObservation? ObserveRefill(ZDOID id)
    {
        var z = ZDOMan.instance.GetZDO(id);
        return z == null || !z.IsValid()
            ? null
            : new RefillObservation(z.GetOwner(), z.GetFloat(ZDOVars.s_fuel, -1f));
    }

    /// <summary>
    /// A kind seen for the first time starts from zero, because TryGetValue leaves count at its
    /// default.
    /// </summary>
    private void Count(string kind)
    {
        _outcomes.TryGetValue(kind, out var count);
        _outcomes[kind] = count + 1;
    }

    /// <summary>
    /// Any change to the prefab set invalidates the running scan and the index, whose filter reads
    /// _torches, so both are torn down before the rebuild.
    /// </summary>
    private void LoadPrefabs(ZNetScene scene)
    {
        CancelScan();
        _index?.Dispose();
        _index = null;
        _torches.Clear();
        var unsupportedReasons = new Dictionary<string, int>();
        var unsupportedCount = 0;
        // An ordinal set merges the trimmed comma-separated names with the enabled fireplaces,
        // dropping blank entries and duplicates.
        var configuredNames = new HashSet<string>(StringComparer.Ordinal);
        foreach (var configured in _settings.Prefabs.Value.Split(','))
        {
            if (configured.Trim().Length > 0)
            {
                configuredNames.Add(configured.Trim());
            }
        }

        foreach (var fireplace in new[] { "fire_pit", "hearth", "bonfire" })
        {
            if (_settings.FireplaceEnabled(fireplace))
            {
                configuredNames.Add(fireplace);
            }
        }

        foreach (var rawName in configuredNames)
        {
            var name = rawName.Trim();
            if (name.Length == 0)
            {
                continue;
            }

            var prefab = PrefabRegistry.Current.Prefab(name);
            var torch = prefab != null ? PrefabRegistry.Component<Fireplace>(prefab) : null;
            // A name is rejected when its prefab is absent, has no Fireplace, or fails the refill
            // rules; rejections are tallied by reason so a single warning covers them all.
            var reason = prefab == null ? "prefab not found" :
                torch == null ? "no Fireplace component" :
                InfiniteTorchesRefillRules.RejectionReason(
                    name, torch.m_canRefill, torch.m_infiniteFuel, torch.m_canTurnOff,
                    torch.m_enabledObjectLow != null || torch.m_enabledObjectHigh != null,
                    torch.m_maxFuel, _settings.FireplaceEnabled(name));
            if (reason != null)
            {
                unsupportedReasons.TryGetValue(reason, out var count);
                unsupportedReasons[reason] = count + 1;
                unsupportedCount++;
            }
            else
            {
                // Keyed by the scene's prefab hash, so the z.GetPrefab() lookups in Tick and in
                // the index filter match these entries.
                _torches[scene.GetPrefabHash(prefab)] = torch;
            }
        }
        _diagnostics.UnsupportedPrefabs(unsupportedCount, unsupportedReasons);
        _index = WorldObjectProvider.Current.Subscribe(
            nameof(InfiniteTorches),
            z => _torches.ContainsKey(z.GetPrefab()),
            ScanKind.NearbyAndDistant);
        // Recording these inputs stops Tick from reloading until one of them changes again.
        _scene = scene;
        _configuredNames = _settings.Prefabs.Value;
        _configuredFireplaces = _settings.FireplaceSelection;
        // Readiness or the no-prefab warning is announced only once per controller lifetime, until
        // Dispose resets _announced.
        if (!_announced)
        {
            if (_torches.Count > 0)
            {
                _module.ProcessingReady();
            }
            else
            {
                DiagnosticLog.Write(_logger, nameof(InfiniteTorches),
                    "No supported light-source prefabs are available; refilling is unavailable.",
                    LogLevel.Warning);
            }
            if (_diagnostics.IsDebugEnabled &&
                DiagnosticLog.DebugAvailable(_logger, nameof(InfiniteTorches), false, 1))
            {
                DiagnosticLog.Write(_logger, nameof(InfiniteTorches), InfiniteTorchesLogTopics.Refill,
                    "Resolved light-source prefab definitions.", (LogFields)new (string, object)[]
                    {
                        ("prefab_types", _torches.Count)
                    });
            }

            _announced = true;
        }
    }

    /// <summary>
    /// Returns the controller to its pre-load state so a later Tick rebuilds the catalog and index
    /// from scratch; pending requests and the diagnostic baselines are dropped too.
    /// </summary>
    public void Dispose()
    {
        CancelScan();
        _index?.Dispose();
        _index = null;
        _torches.Clear();
        _candidates.Clear();
        _seen.Clear();
        _owners.Clear();
        _scene = null;
        _configuredNames = "";
        _cursor = 0;
        _announced = false;
        _diagnostics.Reset();
        _pending.Clear();
    }
}
