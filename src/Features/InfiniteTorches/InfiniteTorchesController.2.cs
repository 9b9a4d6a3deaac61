/*
 * Keeps light sources near connected players fuelled by asking each object's owner, through a
 * routed RPC, to set its fuel to the prefab maximum once it drops below 75%. Each due Tick first
 * settles earlier requests through the pending-refill tracker, reloads the prefab catalog when the
 * scene or the prefab settings change, and rebuilds the map of ready owners. It then gathers
 * candidate records near each owner from the candidate subscription and walks them round-robin
 * from a cursor that persists across passes, up to the per-pass message limit. Outcome counts
 * build up in _outcomes, and diagnostics receive a copy of them to work out per-summary deltas.
 * Any exception goes to the module, together with a description of the step that was running.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using HeimKit.Core.Diagnostics;
using HeimKit.Core.Players;
using HeimKit.Core.Prefabs;
using HeimKit.Core.Scheduling;
using HeimKit.Core.World;
using HeimKit.Features.InfiniteTorches.Models;
using UnityEngine;

namespace HeimKit.Features.InfiniteTorches
{
    internal sealed class InfiniteTorchesController : IDisposable
    {
        private readonly ManualLogSource _logger;
        private readonly IPlayerPresence _presence;
        private readonly InfiniteTorches _module;
        private readonly InfiniteTorchesSettings _settings;
        private readonly InfiniteTorchesDiagnostics _diagnostics;
        /// <summary>
        /// Requests that have been sent but not yet settled; while an object is tracked here, no
        /// second request is sent for it.
        /// </summary>
        private readonly InfiniteTorchesPendingRefills _pending = new InfiniteTorchesPendingRefills();
        /// <summary>
        /// Maps a scene prefab hash to that prefab's Fireplace component; LoadPrefabs fills it, and
        /// Tick stops early while it is empty.
        /// </summary>
        private readonly PrefabCatalog<Fireplace> _torches = PrefabRegistry.Current.Catalog<Fireplace>("InfiniteTorchesController._torches");
        private readonly List<ZDO> _sector = new List<ZDO>();
        private readonly List<ZDO> _distant = new List<ZDO>();
        private readonly List<ZDO> _candidates = new List<ZDO>();
        /// <summary>
        /// Object ids already taken this pass, so a record read near two nearby players becomes a
        /// candidate only once.
        /// </summary>
        private readonly HashSet<ZDOID> _seen = new HashSet<ZDOID>();
        /// <summary>
        /// Rebuilt each pass from the player list, keyed by peer uid, so duplicate entries for one
        /// uid collapse into one owner.
        /// </summary>
        private readonly Dictionary<long, ZNetPeer> _owners = new Dictionary<long, ZNetPeer>();
        /// <summary>
        /// Created by LoadPrefabs; it is read only after the catalog is non-empty, which can only
        /// happen after LoadPrefabs has run.
        /// </summary>
        private CandidateSubscription _index;
        private ZNetScene _scene;
        /// <summary>
        /// Snapshot of the settings used for the last catalog load; Tick compares it with the live
        /// values to decide whether to reload.
        /// </summary>
        private string _configuredNames = "";
        private int _configuredFireplaces;
        /// <summary>
        /// Round-robin position kept between passes, so candidates cut off by the message limit are
        /// examined first on the next pass.
        /// </summary>
        private int _cursor;
        /// <summary>
        /// Time of the current pass, stored here because the Reconcile callback receives only the
        /// result and still needs a timestamp for logging.
        /// </summary>
        private float _reconcileNow;
        private readonly Func<ZDOID, RefillObservation?> _observeRefill;
        private readonly Action<RefillResult> _reportRefill;
        /// <summary>
        /// Cumulative count of each outcome kind for the controller's lifetime; diagnostics turn it
        /// into per-summary deltas.
        /// </summary>
        private readonly Dictionary<string, long> _outcomes = new Dictionary<string, long>();
        /// <summary>
        /// Makes the ready/unavailable announcement in LoadPrefabs happen once; Dispose clears it.
        /// </summary>
        private bool _announced;

        public InfiniteTorchesController(InfiniteTorches module,
            InfiniteTorchesSettings settings,
            ManualLogSource logger,
            IPlayerPresence presence)
        {
            _logger = logger;
            // Created once so every pass hands the same delegate to Reconcile.
            _observeRefill = observedObjectId => ObserveRefill(observedObjectId);
            _presence = presence;
            _module = module;
            _settings = settings;
            // The totals delegate returns a copy, so the snapshot diagnostics keep is not the live
            // dictionary that Count keeps changing.
            _diagnostics = new InfiniteTorchesDiagnostics(
                () => _settings.DebugLogging.Enabled,
                logger,
                () => new Dictionary<string, long>(_outcomes));
            // Each settled request is counted under its outcome and then logged with the time of
            // the pass that settled it.
            _reportRefill = result =>
            {
                Count(result.Outcome);
                _diagnostics.Result(_reconcileNow, result);
            };
        }
        internal string SettingsDescription => _diagnostics.SettingsDescription;

        public void Tick(float now)
        {
            // The shared scheduler gate returns early until IntervalSeconds has passed since the
            // last processing run.
            if (!ModuleScheduler.Current.Due(this, "processing", now, _settings.IntervalSeconds.Value)) return;
            _ = ZNet.instance;
            var scene = ZNetScene.instance;
            _ = ZDOMan.instance;
            var routed = ZRoutedRpc.instance;
            // When the world is not available, the report names the missing services, rate-limited
            // by the summary timer.
            if (!WorldServices.World)
            {
                ReportUnavailableWorld(now);
                return;
            }
            // operation always names the step in progress so that the catch block can describe
            // where a failure happened.
            var operation = "resolving configured light-source prefabs";
            ZNetPeer currentPeer = null;
            try
            {
                operation = "checking pending refill results";
                _reconcileNow = now;
                // Settling first means objects whose requests just timed out or lost their owner
                // can be requested again in this same pass.
                var completed = _pending.Reconcile(now, _observeRefill, _reportRefill);
                _diagnostics.RefillSummary(completed);
                operation = "resolving configured light-source prefabs";
                // Prefab hashes come from the scene, so a new scene instance forces a reload, as
                // does a change to the prefab list or the fireplace selection.
                if (_scene != scene || _configuredNames != _settings.Prefabs.Value || _configuredFireplaces != _settings.FireplaceSelection)
                {
                    LoadPrefabs(scene);
                }
                if (_torches.Count == 0)
                {
                    if (_diagnostics.SummaryReady(now)) _diagnostics.Report(now, () =>
                        "No supported light-source prefabs configured. Check Torches.Prefabs and startup warnings.");
                    return;
                }
                _owners.Clear();
                for (int index = 0; index < _presence.Peers.Count; index++)
                {
                    var peer = _presence.Peers[index];
                    // Only peers that are ready and have a character count as owners; other peers'
                    // objects are never refilled.
                    if (peer.IsReady() && !peer.m_characterID.IsNone()) _owners[peer.m_uid] = peer;
                }
                _candidates.Clear();
                _seen.Clear();
                if (_owners.Count == 0)
                {
                    if (_diagnostics.SummaryReady(now)) _diagnostics.Report(now, () => "No ready connected players with character IDs.");
                    return;
                }
                var inspectedSectorRecords = 0;
                foreach (var peer in _owners.Values)
                {
                    operation = "scanning sectors";
                    currentPeer = peer;
                    _sector.Clear();
                    _distant.Clear();
                    // Fills _sector with subscribed records around the peer's reference position,
                    // within its near simulation distance.
                    _index.Read(peer.m_refPos,
                        peer.m_simulationDistance.NearSimulationDistance,
                        _sector,
                        peer.m_simulationDistance.IsClassic,
                        false);
                    inspectedSectorRecords += _sector.Count;
                    foreach (var zdo in _sector)
                    {
                        // A record is kept only if it is valid, is owned by this same peer, has a
                        // catalogued prefab, and has not been kept already this pass.
                        if (zdo.IsValid() && zdo.GetOwner() == peer.m_uid && _torches.ContainsKey(zdo.GetPrefab()) && _seen.Add(zdo.m_uid)) _candidates.Add(zdo);
                    }
                }
                if (_candidates.Count == 0)
                {
                    // With nothing to examine, the cursor restarts at zero for the next non-empty
                    // list.
                    _cursor = 0;
                    if (_diagnostics.SummaryReady(now)) ReportEmptyScope(now, inspectedSectorRecords);
                    return;
                }
                var sent = 0;
                var examined = 0;
                var sufficientFuel = 0;
                var stateOff = 0;
                var invalidFuel = 0;
                var ownerUnavailable = 0;
                var trackingFull = 0;
                var pendingSkipped = 0;
                // The list can shrink between passes; the modulo brings the cursor back in range,
                // so a cursor of 7 over 5 candidates starts at index 2.
                _cursor %= _candidates.Count;
                // Every candidate is examined at most once, and the loop stops once sent reaches
                // MaxMessagesPerPass; with 10 candidates that all need fuel and a limit of 3, this
                // pass examines 3, the cursor moves 3 places, and 7 are reported as deferred.
                while (examined < _candidates.Count && sent < _settings.MaxMessagesPerPass.Value)
                {
                    var zdo = _candidates[_cursor];
                    _cursor = (_cursor + 1) % _candidates.Count;
                    examined++;
                    var torch = _torches[zdo.GetPrefab()];
                    var owner = zdo.GetOwner();
                    // The owner is read again here; a record whose owner is not one of this pass's
                    // ready peers is counted and skipped.
                    if (!_owners.ContainsKey(owner))
                    {
                        ownerUnavailable++;
                    }
                    else if (zdo.GetInt(ZDOVars.s_state, 1) != 1)
                    {
                        stateOff++;
                    }
                    else
                    {
                        // When no fuel value is stored, the prefab's start fuel is used.
                        var before = zdo.GetFloat(ZDOVars.s_fuel, torch.m_startFuel);
                        if (float.IsNaN(before) || float.IsInfinity(before))
                        {
                            invalidFuel++;
                        }
                        else if (before >= torch.m_maxFuel * 0.75f)
                        {
                            sufficientFuel++;
                        }
                        else if (_pending.Contains(zdo.m_uid))
                        {
                            pendingSkipped++;
                        }
                        else
                        {
                            var position = zdo.GetPosition();
                            // The operation text records the object, owner, position and fuel, so
                            // a failure in tracking or sending identifies the exact request.
                            operation = $"requesting refill: object={zdo.m_uid}; prefab={torch.gameObject.name}; owner={owner}; position={position}; fuel={before}; target={torch.m_maxFuel}";
                            // Tracking happens before sending; when the tracker refuses the
                            // request at capacity, nothing is sent and the candidate does not
                            // count toward the limit.
                            if (!_pending.TryTrack(zdo.m_uid, owner, before, torch.m_maxFuel, now))
                            {
                                trackingFull++;
                                continue;
                            }
                            try
                            {
                                // This only asks the owner to set the fuel to the maximum; the
                                // server learns of success only when Reconcile later sees the fuel
                                // rise.
                                routed.InvokeRoutedRPC(owner, zdo.m_uid, "RPC_SetFuelAmount", torch.m_maxFuel);
                            }
                            catch
                            {
                                // An untracked failed send is not mistaken for a pending request
                                // on later passes; the rethrow hands the error to the outer catch.
                                _pending.Remove(zdo.m_uid);
                                throw;
                            }
                            sent++;
                            Count("requests_sent");
                            if (_diagnostics.IsDebugEnabled) _diagnostics.Request(now, zdo.m_uid.ToString(), torch.gameObject.name, position, before, torch.m_maxFuel);
                        }
                    }
                }
                // The summary is rate-limited by the shared summary timer.
                if (_diagnostics.SummaryReady(now)) ReportScan(now, sent, examined, sufficientFuel, stateOff, invalidFuel, ownerUnavailable, pendingSkipped, trackingFull);
            }
            catch (Exception exception)
            {
                // A failure during a sector scan is described with the peer's uid and reference
                // position.
                if (operation == "scanning sectors" && currentPeer != null) operation = $"scanning sectors for owner {currentPeer.m_uid} at {currentPeer.m_refPos}";
                _module.Fail(exception, operation);
            }
        }
        /// <summary>
        /// Lists every world service that is missing; when all four exist but the world check still
        /// fails, it reports a non-dedicated session instead.
        /// </summary>
        private void ReportUnavailableWorld(float now)
        {
            if (!_diagnostics.SummaryReady(now)) return;
            var net = ZNet.instance;
            var scene = ZNetScene.instance;
            var manager = ZDOMan.instance;
            var routed = ZRoutedRpc.instance;
            if (net == null || scene == null || manager == null || routed == null)
            {
                _diagnostics.Report(now, () =>
                    "Waiting for world services. Unavailable: "
                    + (net == null ? "network " : "")
                    + (scene == null ? "scene " : "")
                    + ((manager == null ? "world-object data " : "")
                    + (routed == null ? "RPC routing" : "")).TrimEnd() + ".");
                return;
            }
            _diagnostics.Report(now, () => "Not running in a dedicated-server network session.");
        }
        /// <summary>
        /// Reports that no records qualified, along with the owner count, the catalog size and the
        /// number of sector records read.
        /// </summary>
        private void ReportEmptyScope(float now, int sectorRecords) => _diagnostics.Report(now, () =>
            $"No eligible client-owned light sources in players' nearby areas; ready_players_now={_owners.Count}; prefab_types_now={_torches.Count}; sector_records_pass={sectorRecords}.");
        /// <summary>
        /// Picks a headline in priority order: requests sent, then all examined objects
        /// sufficiently fuelled, then duplicates suppressed, then a generic skip message.
        /// </summary>
        private void ReportScan(float now, int sent, int examined, int sufficientFuel, int stateOff, int invalidFuel, int changedOwner, int pendingSkipped, int trackingFull)
        {
            if (_diagnostics.SummaryReady(now)) _diagnostics.Report(now, () =>
            {
                var outcome = sent > 0
                    ? "Refill requests sent this pass; client application is unconfirmed."
                    : sufficientFuel == examined
                        ? "All examined light sources have enough fuel (at least 75%)."
                        : pendingSkipped > 0
                            ? "Waiting for previously requested refills; duplicate requests suppressed."
                            : "No examined light source could be refilled this pass; see skip counts.";
                // deferred is the number of candidates not reached this pass; with 10 candidates
                // and 3 examined, it is 7.
                return $"{outcome}; ready_players_now={_owners.Count}; candidates_now={_candidates.Count}; examined_pass={examined}; requests_sent_pass={sent}; "
                    + $"sufficient_fuel_pass={sufficientFuel}; off_pass={stateOff}; invalid_fuel_pass={invalidFuel}; owner_unavailable_pass={changedOwner}; "
                    + $"pending_now={_pending.Count}; duplicates_suppressed_pass={pendingSkipped}; tracking_capacity_skips_pass={trackingFull}; "
                    + $"deferred_pass={_candidates.Count - examined}.";
            });
        }
        /// <summary>
        /// A null result, for a record that is gone or invalid, becomes object_missing in
        /// Reconcile; a missing fuel value reads as -1, which can never meet 75% of a positive
        /// target.
        /// </summary>
        private RefillObservation? ObserveRefill(ZDOID objectId)
        {
            var document = ZDOMan.instance.GetZDO(objectId);
            return document != null && document.IsValid()
                ? new RefillObservation(document.GetOwner(), document.GetFloat(ZDOVars.s_fuel, -1f))
                : (RefillObservation?)null;
        }
        private void Count(string kind)
        {
            // A kind seen for the first time starts from zero.
            _outcomes.TryGetValue(kind, out var value);
            _outcomes[kind] = value + 1L;
        }
        /// <summary>
        /// Rebuilds the catalog from the comma-separated prefab setting plus the enabled built-in
        /// fireplaces, tallies a rejection reason for each prefab left out, and replaces the
        /// subscription with one whose filter reads the new catalog.
        /// </summary>
        private void LoadPrefabs(ZNetScene scene)
        {
            _index?.Dispose();
            _index = null;
            _torches.Clear();
            var unsupportedByReason = new Dictionary<string, int>();
            var unsupported = 0;
            // Ordinal set, so a name listed twice, or listed and also added as a fireplace, is
            // resolved only once.
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var item in _settings.Prefabs.Value.Split(','))
            {
                if (item.Trim().Length > 0) names.Add(item.Trim());
            }
            // Enabled fireplaces join without having to be listed in the prefab setting.
            foreach (var built in new[] { "fire_pit", "hearth", "bonfire" })
            {
                if (_settings.FireplaceEnabled(built)) names.Add(built);
            }
            foreach (var item in names)
            {
                var name = item.Trim();
                if (name.Length == 0) continue;
                var prefab = PrefabRegistry.Current.Prefab(name);
                var fireplace = prefab != null ? PrefabRegistry.Component<Fireplace>(prefab) : (Fireplace)null;
                // The first failing check decides the reason: missing prefab, then missing
                // Fireplace component, then the refill rules; null means the prefab is supported.
                string reason = prefab == null ? "prefab not found"
                                 : fireplace == null ? "no Fireplace component"
                                 : InfiniteTorchesRefillRules.RejectionReason(
                                     name,
                                     fireplace.m_canRefill,
                                     fireplace.m_infiniteFuel,
                                     fireplace.m_canTurnOff,
                                     fireplace.m_enabledObjectLow != null || fireplace.m_enabledObjectHigh != null,
                                     fireplace.m_maxFuel,
                                     _settings.FireplaceEnabled(name));
                if (reason != null)
                {
                    unsupportedByReason.TryGetValue(reason, out var existingCount);
                    unsupportedByReason[reason] = existingCount + 1;
                    unsupported++;


                    continue;
                }
                // Keyed by the scene's prefab hash, which is the value zdo.GetPrefab() returns on
                // world records.
                _torches[scene.GetPrefabHash(prefab)] = fireplace;
            }
            _diagnostics.UnsupportedPrefabs(unsupported, unsupportedByReason);
            // The filter looks up _torches at call time, so it always matches the catalog built
            // just above.
            _index = WorldObjectProvider.Current.Subscribe(
                "InfiniteTorches",
                z => _torches.ContainsKey(z.GetPrefab()),
                ScanKind.NearbyAndDistant);
            _scene = scene;
            // Storing the snapshot stops the next Tick from reloading until a setting or the scene
            // changes again.
            _configuredNames = _settings.Prefabs.Value;
            _configuredFireplaces = _settings.FireplaceSelection;
            // The ready notice or the "nothing available" warning is given once, not on every
            // reload.
            if (!_announced)
            {
                if (_torches.Count > 0) _module.ProcessingReady();
                else DiagnosticLog.Write(_logger, "InfiniteTorches", "No supported light-source prefabs are available; refilling is unavailable.", LogLevel.Warning);
                if (_diagnostics.IsDebugEnabled && DiagnosticLog.DebugAvailable(_logger, "InfiniteTorches", false))
                    DiagnosticLog.Write(_logger, "InfiniteTorches", InfiniteTorchesLogTopics.Refill, "Resolved light-source prefab definitions.",
                        (LogFields)new (string, object)[] { ("prefab_types", _torches.Count) });
                _announced = true;
            }
        }
        /// <summary>
        /// Clearing _scene makes the next Tick reload prefabs and subscribe again; diagnostics and
        /// pending requests are reset so no stale results are reported afterwards.
        /// </summary>
        public void Dispose()
        {
            _index?.Dispose();
            _index = null;
            _torches.Clear();
            _sector.Clear();
            _distant.Clear();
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
}
