/*
 * Keeps cartography table map payloads on a dedicated server in line with a server-side
 * exploration map and several marker sources. Tick samples live player characters to reveal
 * exploration and feed the optional resource, dungeon and landmark trackers. On the table interval
 * it gathers tables near players and reconciles a bounded, round-robin slice of them. Client
 * writes pass through Incoming and Normalize, and server-side writes pass through
 * AcceptedServerWrite. Install must run first, because Running requires this instance to be
 * Active. BeginBatch and EndBatch nest, so per-table counters are reported once for each outermost
 * batch.
 */
namespace HeimKit.Features.SharedMap;

using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx.Logging;
using HeimKit.Core.World;
using HeimKit.Core.Scheduling;
using HeimKit.Core.Players;
using HeimKit.Features.SharedMap.Models;
using UnityEngine;

internal sealed class SharedMapController : IDisposable
{
    /// <summary>
    /// Compared against ZDO.GetPrefab to recognize cartography tables; the hash comes from the
    /// prefab name string.
    /// </summary>
    internal static readonly int TablePrefab = "piece_cartographytable".GetStableHashCode();
    /// <summary>
    /// Caps the total number of tables collected in one pass across all players, not the number per
    /// player.
    /// </summary>
    private const int MaximumCandidates = 1024;
    private readonly SharedMap _module;
    private readonly SharedMapSettings _settings;
    private readonly IPlayerPresence _presence;
    private readonly SharedMapExploration _exploration;
    private readonly SharedMapDiagnostics _diagnostics;
    private readonly ZDOMan _manager;
    private readonly SharedMapPatches _patches = new();
    private readonly SharedMapPortals _portals;
    private readonly SharedMapMarkerRefresh _portalRefresh;
    private readonly SharedMapResources? _resources;
    private readonly SharedMapDungeons? _dungeons;
    private readonly SharedMapLandmarks? _landmarks;
    private readonly SharedMapPinState _pinState;
    private readonly SharedMapPinAdministration _pinAdministration;
    /// <summary>
    /// Newly explored pixels from player sampling; _tablePixels counts those gained by importing or
    /// merging table payloads. Neither is reset here; both go to the diagnostics report.
    /// </summary>
    private long _playerPixels;
    private long _tablePixels;
    /// <summary>
    /// Round-robin position in _tables that persists across passes, so each pass continues where
    /// the last one stopped.
    /// </summary>
    private int _cursor;
    /// <summary>
    /// Scratch lists reused by CollectTables and Tick to avoid allocating on every pass.
    /// </summary>
    private readonly List<ZDO> _sector = [];
    private readonly List<ZDO> _distant = [];
    private readonly List<ZDO> _tables = [];
    /// <summary>
    /// Removes duplicate tables that fall inside the query range of more than one player.
    /// </summary>
    private readonly HashSet<ZDOID> _seen = [];
    private readonly HashSet<ZDOID> _changedTables = [];
    /// <summary>
    /// Nesting depth of BeginBatch/EndBatch. While it is above zero, the counters below accumulate
    /// instead of being reported one by one.
    /// </summary>
    private int _batchDepth;
    private int _removed;
    private int _invalidExisting;
    private int _rejectedIncoming;
    private int _rejectedPlayerWrites;
    private int _acceptedChecks;
    /// <summary>
    /// Cached portal markers, valid only while _portals.Read returns the same list reference and
    /// _portalRefresh.Revision equals _portalPinsRevision. The starting value of -1 and the null
    /// list make the first call rebuild.
    /// </summary>
    private IReadOnlyList<MapMarker>? _portalPins;
    private IReadOnlyList<MapMarker>? _portalInput;
    private long _portalPinsRevision = -1;
    /// <summary>
    /// Last reconciled payload per table together with the inputs it was built from. Reconcile
    /// returns early when both still match.
    /// </summary>
    private readonly Dictionary<ZDOID, (byte[]? Data, SharedMapReconciliationState Inputs)> _reconciled = [];
    /// <summary>
    /// Budget of 16 MiB for the cached payload bytes in _reconciled.
    /// </summary>
    private const int ReconciliationBytes = 16 * 1024 * 1024;
    private int _reconciledBytes;
    /// <summary>
    /// Last inputs snapshot. Inputs returns this same object while nothing has changed.
    /// </summary>
    private SharedMapReconciliationState? _inputs;

    internal static SharedMapController? Active { get; private set; }

    /// <summary>
    /// True only for the active controller of a live module, on a dedicated server, with joined
    /// players, and while ZDOMan.instance is still the manager captured at construction. A new
    /// ZDOMan therefore silently stops this controller.
    /// </summary>
    internal bool Running =>
        ReferenceEquals(Active, this) && _module.IsActive && ReferenceEquals(_manager, ZDOMan.instance) &&
        _presence.HasJoinedPlayers == true && ZNet.instance != null && ZNet.instance.IsServer() &&
        ZNet.instance.IsDedicated();

    /// <summary>
    /// Optional features are built only when their setting is on and their stores are supplied.
    /// Resource sync throws when it is enabled but routedMessages is missing.
    /// </summary>
    public SharedMapController(
        SharedMap module,
        SharedMapSettings settings,
        IPlayerPresence presence,
        SharedMapExploration exploration,
        SharedMapMarkerRefresh portalRefresh,
        ManualLogSource logger,
        SharedMapResourceStore? resourceStore = null,
        SharedMapMarkerRefresh? resourceRefresh = null,
        PlayerRoutedMessages? routedMessages = null,
        SharedMapDungeonStore? dungeonStore = null,
        SharedMapPinState? pinState = null,
        SharedMapLandmarkStore? runestones = null,
        SharedMapLandmarkStore? spawners = null)
    {
        _module = module;
        _settings = settings;
        _presence = presence;
        _exploration = exploration;
        _manager = ZDOMan.instance;
        // Tables touched by pin administration are reconciled immediately with the reason
        // "selected_pin_cleanup".
        _pinAdministration = new(_manager, exploration.Size, module.StoreDirectory, ZNet.instance.GetWorldUID(), logger,
            () => settings.MaxTablesPerPass.Value,
            table =>
            {
                Reconcile(table, "selected_pin_cleanup");
            });
        _portals = new SharedMapPortals(_manager, exploration);
        _portalRefresh = portalRefresh;
        _diagnostics = new SharedMapDiagnostics(logger, settings.DebugLogging, () => settings.PinDebugNameFilter.Value);
        // Without an injected pin state, a default one is created for this world's UID in the
        // module store directory.
        _pinState = pinState ?? new(module.StoreDirectory, ZNet.instance.GetWorldUID(), _diagnostics.PinStateChanged);
        _diagnostics.ProgressReady(settings.DungeonLootProgress.Value, settings.SharePinCheckmarks.Value,
            settings.AllowPlayerMapWrites.Value);
        if (settings.ResourceMarkerSync.Value && resourceStore != null && resourceRefresh != null)
            _resources = new(_manager, resourceStore, resourceRefresh, exploration, settings, _diagnostics,
                Fail, presence, routedMessages ?? throw new InvalidOperationException(
                    "SharedMap resource discovery requires shared player message observations."));
        if (settings.DungeonMarkerSync.Value && dungeonStore != null)
            _dungeons = new SharedMapDungeons(_manager, dungeonStore, exploration, settings, _diagnostics);
        // Landmarks are created when either runestone or spawner sync is on, so one of the two
        // stores may be null.
        if (settings.RunestoneMarkerSync.Value || settings.SpawnerMarkerSync.Value)
            _landmarks = new SharedMapLandmarks(_manager, runestones, spawners, exploration, settings, _diagnostics, Fail);
    }

    /// <summary>
    /// Throws when another controller is active. If any sub-install fails, Dispose clears Active
    /// and tears everything down before the error is rethrown.
    /// </summary>
    public void Install()
    {
        if (Active != null) throw new InvalidOperationException("SharedMap already has an active controller.");
        // Portals are refreshed before Active is set, so the first table pass already has portal
        // data.
        if (_settings.PortalMarkerSync.Value) _portals.Refresh();
        Active = this;
        try
        {
            _resources?.Install();
            _landmarks?.Install();
            _patches.Install();
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    internal ZNetPeer? ReadyPeer(ZRpc rpc)
        => PlayerPeerLookup.Ready(_presence.Peers, rpc);

    internal float ResourceHealthBaseline(ZDO zdo)
        => _resources?.HealthBaseline(zdo) ?? float.NaN;

    internal bool ObservesResourceRecord(int prefab)
        => _resources?.Observes(prefab) ?? false;

    internal void AcceptedResourceRecord(ZDO zdo, MapReplicationSnapshot before)
        => _resources?.Accepted(zdo, before);

    internal void Fail(Exception error)
        => _module.Fail(error);

    /// <summary>
    /// Reference equality covers two nulls or the same array. Otherwise both must be non-null and
    /// byte-identical, so {1,2} equals a separate {1,2}, while null does not equal an empty array.
    /// </summary>
    internal static bool Equal(byte[]? left, byte[]? right)
        => left == right || left != null && right != null && left.AsSpan().SequenceEqual(right);

    /// <summary>
    /// Exception types treated as a malformed payload; any other exception propagates to the
    /// caller.
    /// </summary>
    private static bool PayloadError(Exception error)
        => error is IOException or InvalidDataException or DecoderFallbackException or ArgumentException;

    /// <summary>
    /// Accepts a peer only when it is ready, its character ZDO is valid and owned by that peer,
    /// health is finite and above zero, and the dead flag is false. The position must be finite,
    /// and outside interiors unless allowInterior is set. Use position only when the result is
    /// true.
    /// </summary>
    private static bool TryCharacter(
        ZNetPeer peer, out Vector3 position, bool allowInterior = false)
    {
        position = default;
        if (!peer.IsReady() || peer.m_characterID.IsNone()) return false;
        ZDO? character = ZDOMan.instance.GetZDO(peer.m_characterID);
        if (character == null || !character.IsValid() || character.GetOwner() != peer.m_uid) return false;
        float health = character.GetFloat(ZDOVars.s_health, float.NaN);
        if (!SharedMapExploration.Finite(health) || health <= 0 ||
            character.GetBool(ZDOVars.s_dead, false)) return false;
        position = character.GetPosition();
        return SharedMapExploration.Finite(position.x) && SharedMapExploration.Finite(position.y)
            && SharedMapExploration.Finite(position.z) && (allowInterior || !Character.InInterior(position));
    }

    /// <summary>
    /// Marker lists are read on every call. The cached snapshot is reused only when every revision,
    /// the hide distance and all five marker lists match, which keeps the comparison against cached
    /// entries in Reconcile cheap.
    /// </summary>
    private SharedMapReconciliationState Inputs()
    {
        IReadOnlyList<MapMarker> portals = PortalPins();
        IReadOnlyList<MapMarker> resources = _resources?.Read() ?? [];
        IReadOnlyList<MapMarker> dungeons = _dungeons?.Read() ?? [];
        IReadOnlyList<MapMarker> runestones = _landmarks?.Runestones() ?? [];
        IReadOnlyList<MapMarker> spawners = _landmarks?.Spawners() ?? [];
        if (_inputs != null && _inputs.Pixels == _exploration.ExploredPixels &&
            _inputs.Pins == _pinState.Revision &&
            _inputs.Removals == _pinAdministration.Removals.Revision &&
            _inputs.PortalPublications == _portalRefresh.Revision &&
            _inputs.HideDistance == _settings.ResourceMarkerHideDistanceMeters.Value &&
            SharedMapReconciliationState.SameMarkers(_inputs.Portals, portals) &&
            SharedMapReconciliationState.SameMarkers(_inputs.Resources, resources) &&
            SharedMapReconciliationState.SameMarkers(_inputs.Dungeons, dungeons) &&
            SharedMapReconciliationState.SameMarkers(_inputs.Runestones, runestones) &&
            SharedMapReconciliationState.SameMarkers(_inputs.Spawners, spawners))
            return _inputs;
        return _inputs = new SharedMapReconciliationState(_exploration.ExploredPixels, _pinState.Revision,
            _pinAdministration.Removals.Revision, _portalRefresh.Revision,
            _settings.ResourceMarkerHideDistanceMeters.Value, portals, resources, dungeons, runestones, spawners);
    }

    public void Tick(float now)
    {
        if (!Running) return;
        BeginBatch();
        // Pin administration runs in its own batch, so its reconciliations are reported together.
        try { _pinAdministration.Tick(now); }
        finally { EndBatch(); }
        if (ModuleScheduler.Current.Due(this, "sampling", now, _exploration.Interval))
        {
            // Sampling allows interiors: players inside feed only dungeon interior sampling, and
            // outdoor players reveal exploration and feed every tracker.
            for (int index = 0; index < _presence.Peers.Count; index++)
            {
                ZNetPeer peer = _presence.Peers[index];
                if (!TryCharacter(peer, out Vector3 position, true)) continue;
                if (Character.InInterior(position))
                    _dungeons?.SampleInterior(position, peer.m_uid, now);
                else
                {
                    _playerPixels += _exploration.Reveal(position.x, position.z);
                    _resources?.Sample(peer.m_uid, position);
                    _dungeons?.Sample(position);
                    _landmarks?.Sample(peer.m_uid, position);
                }
            }
        }
        _resources?.Tick(now);
        _dungeons?.Tick(now);
        _landmarks?.Tick(now);
        // Everything below runs only on the table interval. Sampling and tracker ticks above keep
        // their own schedules.
        if (!ModuleScheduler.Current.Due(this, "tables", now, _settings.TableIntervalSeconds.Value)) return;
        if (_settings.PortalMarkerSync.Value) _portals.Refresh();
        // CollectTables rejects interior positions, so players indoors contribute no tables but
        // are still sampled.
        CollectTables(out int usablePlayers);
        BeginBatch();
        try
        {
            // The table count can shrink between passes, so the cursor is brought back into range.
            // With no tables the loop does not run.
            if (_tables.Count > 0) _cursor %= _tables.Count;
            int checked_ = 0;
            // Example: with 10 tables, MaxTablesPerPass 4 and cursor 8, the pass reconciles tables
            // 8, 9, 0 and 1 and leaves the cursor at 2.
            for (; checked_ < _tables.Count && checked_ < _settings.MaxTablesPerPass.Value; checked_++)
            {
                ZDO table = _tables[_cursor];
                _cursor = (_cursor + 1) % _tables.Count;
                Reconcile(table);
            }
            _diagnostics.Report(now, _exploration, usablePlayers, _tables.Count, checked_,
                _settings.PortalMarkerSync.Value, PortalPins().Count, _playerPixels, _tablePixels);
            _resources?.Report(now);
            _dungeons?.Report(now);
            _landmarks?.Report();
        }
        finally { EndBatch(); }
    }

    /// <summary>
    /// When player writes are disallowed, any differing payload counts as rejected and the result
    /// is the previous payload merged with server state. When they are allowed, the incoming
    /// payload is decoded and merged instead. In both modes a payload error falls back to previous.
    /// </summary>
    internal byte[] Normalize(byte[]? incoming, byte[]? previous, out int removedDeaths)
    {
        byte[] result;
        if (!_settings.AllowPlayerMapWrites.Value)
        {
            if (!Equal(incoming, previous))
            {
                // Inside a batch the rejection is only counted; outside a batch it is reported at
                // once.
                if (_batchDepth > 0) _rejectedPlayerWrites++;
                else _diagnostics.PlayerWritesRejected(1);
            }
            try
            {
                result = MergeTable(previous, out removedDeaths) ?? previous!;
            }
            catch (Exception error) when (PayloadError(error))
            {
                removedDeaths = 0;
                result = previous!;
            }
            return result;
        }
        SharedMapTableData.ValidatedTable? previousModel = null;
        // Before merging an accepted write, the exploration held in the differing previous payload
        // is imported into the server map, so it is kept even though the incoming payload replaces
        // it. An unreadable previous payload is ignored.
        if (previous != null && !Equal(previous, incoming))
        {
            try
            {
                int before = _exploration.ExploredPixels;
                previousModel = SharedMapTableData.Decode(_exploration.Size, previous);
                SharedMapTableData.ImportValidated(_exploration, previousModel);
                _tablePixels += _exploration.ExploredPixels - before;
            }
            catch (Exception error) when (PayloadError(error))
            {
            }
        }
        try
        {
            SharedMapTableData.ValidatedTable model = SharedMapTableData.Decode(_exploration.Size, incoming);
            byte[] merged = MergeTable(incoming, out removedDeaths, model) ?? incoming!;
            if (!Equal(incoming, previous))
            {
                IReadOnlyList<MapPin> accepted = SharedMapTableData.ReadValidatedPins(_exploration.Size, model);
                IReadOnlyList<MapPin> existing;
                // If the previous pins cannot be read, they count as none existing, so every
                // incoming pin is treated as new by _pinState.Accept.
                try
                {
                    existing = SharedMapTableData.ReadValidatedPins(_exploration.Size, previousModel);
                }
                catch (Exception error) when (PayloadError(error))
                {
                    existing = [];
                }
                int acceptedChecks = _pinState.Accept(accepted, existing, _settings.SharePinCheckmarks.Value);
                if (_batchDepth > 0) _acceptedChecks += acceptedChecks;
                else _diagnostics.CheckmarksAccepted(acceptedChecks);
                // The table is merged again after _pinState.Accept, so the output reflects the
                // checkmark state just accepted.
                merged = MergeTable(incoming, out removedDeaths, model) ?? merged;
            }
            result = merged;
        }
        catch (Exception error) when (PayloadError(error))
        {
            removedDeaths = 0;
            // An undecodable incoming payload is counted as rejected, and the previous payload is
            // restored.
            if (_batchDepth > 0) _rejectedIncoming++;
            else _diagnostics.InvalidTables(Time.unscaledTime, 1, true);
            result = previous!;
        }
        return result;
    }

    /// <summary>
    /// Handles a client write already applied to a table. A non-payload error from Normalize
    /// restores the previous bytes and rethrows, and a payload is written back only when
    /// normalization changed it.
    /// </summary>
    internal void Incoming(ZDO table, TableMapSnapshot snapshot)
    {
        if (!Running || table.GetPrefab() != TablePrefab) return;
        byte[]? received = table.GetByteArray(ZDOVars.s_data);
        byte[] normalized;
        int removed;
        try { normalized = Normalize(received, snapshot.Previous, out removed); }
        catch { SharedMapPatches.Write(table, snapshot.Previous); throw; }
        if (!Equal(received, normalized)) SharedMapPatches.Write(table, normalized);
        // Read back after the write, so the diagnostics compare against what the ZDO actually
        // holds.
        byte[]? observed = table.GetByteArray(ZDOVars.s_data);
        // Two diff records are logged: what the sender changed, then what server normalization
        // changed on top of it.
        _diagnostics.PinChanges(_exploration.Size, table.m_uid, table.DataRevision, snapshot.Previous, received,
            "received_update", snapshot.SenderPeer, snapshot.SenderName);
        _diagnostics.PinChanges(_exploration.Size, table.m_uid, table.DataRevision, received, observed,
            "server_normalization", snapshot.SenderPeer, snapshot.SenderName);
        if (!Equal(snapshot.Previous, observed))
            RecordChange(table.m_uid, removed, "accepted_client_update", table.DataRevision);
    }

    /// <summary>
    /// Logs diagnostics for a write the server applied itself. Unlike Incoming, it does not check
    /// Running.
    /// </summary>
    internal void AcceptedServerWrite(ZDO table, TableMapSnapshot snapshot)
    {
        byte[]? committed = table.GetByteArray(ZDOVars.s_data);
        _diagnostics.PinChanges(_exploration.Size, table.m_uid, table.DataRevision, snapshot.Previous, snapshot.Received,
            "server_local_input", snapshot.SenderPeer, snapshot.SenderName);
        _diagnostics.PinChanges(_exploration.Size, table.m_uid, table.DataRevision, snapshot.Received, committed,
            "server_normalization", snapshot.SenderPeer, snapshot.SenderName);
        if (!Equal(snapshot.Previous, committed))
            RecordChange(table.m_uid, snapshot.RemovedDeaths, "server_map_field_write", table.DataRevision);
    }

    internal void Reconcile(ZDO table, string reason = "nearby_reconciliation")
    {
        if (!Running || !table.IsValid() || table.GetPrefab() != TablePrefab) return;
        byte[]? before = table.GetByteArray(ZDOVars.s_data);
        SharedMapReconciliationState inputs = Inputs();
        // Skipped when the table bytes equal the cached result and the inputs match. A table that
        // the server already wrote back therefore costs nothing until something changes.
        if (_reconciled.TryGetValue(table.m_uid, out var observed) &&
            Equal(before, observed.Data) && inputs.Same(observed.Inputs)) return;
        byte[]? updated;
        int removedDeaths;
        try { updated = MergeTable(before, out removedDeaths); }
        catch (Exception error) when (PayloadError(error))
        {
            // A malformed table is counted and left untouched. Because nothing is cached for it,
            // it is retried on every pass.
            if (_batchDepth > 0) _invalidExisting++;
            else _diagnostics.InvalidTables(Time.unscaledTime, 1, false);
            return;
        }
        byte[] result = updated ?? before!;
        int resultBytes = result?.Length ?? 0;
        // The old entry is removed first, so its bytes leave the budget before the new size is
        // checked.
        if (_reconciled.Remove(table.m_uid, out var previous))
        {
            _reconciledBytes -= previous.Data?.Length ?? 0;
        }
        // Results larger than the budget are never cached, so those tables are merged on every
        // pass. Otherwise, reaching 64 entries or exceeding 16 MiB clears the whole cache.
        if (resultBytes <= ReconciliationBytes)
        {
            if (_reconciled.Count >= 64 || _reconciledBytes + resultBytes > ReconciliationBytes)
            {
                _reconciled.Clear();
                _reconciledBytes = 0;
            }
            // A clone is stored so that later changes to the written array cannot alter the cached
            // comparison value.
            _reconciled[table.m_uid] = (result == null ? null : (byte[])result.Clone(), inputs);
            _reconciledBytes += resultBytes;
        }
        if (updated == null) return;
        byte[]? uncommitted = table.GetByteArray(ZDOVars.s_data);
        SharedMapPatches.Write(table, updated);
        _diagnostics.PinChanges(_exploration.Size, table.m_uid, table.DataRevision, uncommitted,
            table.GetByteArray(ZDOVars.s_data), reason);
        RecordChange(table.m_uid, removedDeaths, reason, table.DataRevision);
    }

    /// <summary>
    /// Returns no markers when portal sync is off. Otherwise the resolved list is reused while the
    /// portal read and the refresh revision are unchanged. The catalog diagnostics run on every
    /// call.
    /// </summary>
    private IReadOnlyList<MapMarker> PortalPins()
    {
        if (!_settings.PortalMarkerSync.Value) return [];
        IReadOnlyList<MapMarker> found = _portals.Read(
            _settings.PortalClusterDistanceMeters.Value);
        IReadOnlyList<MapMarker> resolved;
        if (ReferenceEquals(found, _portalInput) && _portalPins != null &&
            _portalPinsRevision == _portalRefresh.Revision)
            resolved = _portalPins;
        else
        {
            resolved = _portalRefresh.Apply(found);
            _portalInput = found;
            _portalPins = resolved;
            _portalPinsRevision = _portalRefresh.Revision;
        }
        _diagnostics.PortalCatalog(
            _portals.RegisteredCount, _portals.EligibleCount,
            resolved, _settings.PortalClusterDistanceMeters.Value);
        return resolved;
    }

    /// <summary>
    /// Reuses an already decoded table when one is supplied. The conflict callback can move an
    /// obsolete portal pin; when any pin moved, the merge runs again with fresh portal pins and no
    /// callback, so it cannot repeat. _tablePixels counts exploration gained across both merges.
    /// </summary>
    private byte[] MergeTable(byte[]? data, out int removed, SharedMapTableData.ValidatedTable? decoded = null)
    {
        decoded ??= SharedMapTableData.Decode(_exploration.Size, data);
        int before = _exploration.ExploredPixels;
        bool repositioned = false;
        byte[] merged = SharedMapTableData.MergeValidated(_exploration, decoded, out removed, PortalPins(),
            _settings.PortalMarkerSync.Value,
            (name, type, owner, x, z, obsolete) =>
            {
                if (obsolete) repositioned |= _portalRefresh.AvoidObsoletePin(name, x, z);
                _diagnostics.PortalPinConflict(name, type, owner, x, z, obsolete);
            }, _resources?.Read() ?? [], _pinAdministration.Removals.Contains, _dungeons?.Read() ?? [], PublishPin,
            _landmarks?.Runestones() ?? [], _landmarks?.Spawners() ?? [], _diagnostics.DungeonPinCleanup,
            _settings.ResourceMarkerHideDistanceMeters.Value);
        if (repositioned)
            merged = SharedMapTableData.MergeValidated(_exploration, decoded, out removed, PortalPins(),
                _settings.PortalMarkerSync.Value, null, _resources?.Read() ?? [], _pinAdministration.Removals.Contains,
                _dungeons?.Read() ?? [], PublishPin, _landmarks?.Runestones() ?? [], _landmarks?.Spawners() ?? [],
                _diagnostics.DungeonPinCleanup, _settings.ResourceMarkerHideDistanceMeters.Value);
        _tablePixels += _exploration.ExploredPixels - before;
        return merged;
    }

    /// <summary>
    /// Returns null for a pin without identity that pin state has already adopted. Otherwise the
    /// pin goes through pin state publication, following the checkmark sharing setting.
    /// </summary>
    private MapPin? PublishPin(MapPin pin, string? identity)
        => identity == null && _pinState.Adopted(pin) ? null :
            _pinState.Publish(pin, identity, _settings.SharePinCheckmarks.Value);

    internal void BeginBatch()
    {
        // Only the outermost BeginBatch resets the counters and the changed-table set.
        if (_batchDepth++ != 0) return;
        _changedTables.Clear();
        _rejectedPlayerWrites = _rejectedIncoming = _invalidExisting = _removed = _acceptedChecks = 0;
    }

    internal void EndBatch()
    {
        // A call at depth zero is ignored. Only the call that closes the outermost batch reports
        // the accumulated counts, once each.
        if (_batchDepth == 0 || --_batchDepth != 0) return;
        _diagnostics.Changed(_changedTables.Count, _removed);
        _diagnostics.InvalidTables(Time.unscaledTime, _invalidExisting, false);
        _diagnostics.InvalidTables(Time.unscaledTime, _rejectedIncoming, true);
        _diagnostics.PlayerWritesRejected(_rejectedPlayerWrites);
        _diagnostics.CheckmarksAccepted(_acceptedChecks);
        _acceptedChecks = 0;
        _changedTables.Clear();
        _rejectedPlayerWrites = _rejectedIncoming = _invalidExisting = _removed = 0;
    }

    /// <summary>
    /// Inside a batch, tables are collected in a set, so several changes to one table count as one.
    /// Outside a batch a single change is reported. The per-table change is always logged.
    /// </summary>
    internal void RecordChange(ZDOID table, int removedDeaths,
        string reason = "server_map_field_write", uint? revision = null)
    {
        if (_batchDepth > 0)
        {
            _changedTables.Add(table);
            _removed += removedDeaths;
        }
        else _diagnostics.Changed(1, removedDeaths);
        _diagnostics.TableChanged(Time.unscaledTime, table, revision, reason);
    }

    /// <summary>
    /// For each usable player, queries the zone around the character within the peer's simulation
    /// distance. Only the sector results are scanned for valid tables, deduplicated by id and
    /// capped at MaximumCandidates.
    /// </summary>
    private void CollectTables(out int usablePlayers)
    {
        _tables.Clear();
        _seen.Clear();
        usablePlayers = 0;
        for (int index = 0; index < _presence.Peers.Count; index++)
        {
            ZNetPeer peer = _presence.Peers[index];
            if (!TryCharacter(peer, out Vector3 position)) continue;
            usablePlayers++;
            _sector.Clear();
            _distant.Clear();
            WorldObjectProvider.Current.For("SharedMap").Query(ZoneSystem.GetZone(position),
                peer.m_simulationDistance, _sector, _distant);
            foreach (ZDO candidate in _sector)
            {
                if (_tables.Count >= MaximumCandidates) break;
                if (candidate.IsValid() && candidate.GetPrefab() == TablePrefab && _seen.Add(candidate.m_uid)) _tables.Add(candidate);
            }
        }
    }

    /// <summary>
    /// Each component is disposed inside nested finally blocks, so a throwing Dispose does not stop
    /// the rest or the final clearing of caches and batch depth. Active is cleared only when it is
    /// this instance.
    /// </summary>
    public void Dispose()
    {
        if (ReferenceEquals(Active, this)) Active = null;
        try { _resources?.Dispose(); }
        finally
        {
        try { _dungeons?.Dispose(); }
        finally
        {
        try { _landmarks?.Dispose(); }
        finally
        {
        try { _pinAdministration.Dispose(); }
        finally
        {
        try { _patches.Dispose(); }
        finally
        {
            _reconciled.Clear();
            _portalPins = _portalInput = null;
            _tables.Clear();
            _sector.Clear(); _distant.Clear(); _seen.Clear();
            _changedTables.Clear();
            _batchDepth = 0;
        }}}}}
    }
}
