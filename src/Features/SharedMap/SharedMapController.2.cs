/*
 * Keeps the shared map in step on a dedicated server or in a player-hosted world. It samples live
 * characters to reveal exploration and feed the optional resource, dungeon and landmark trackers,
 * finds cartography tables near players, and merges each table's stored map payload with that
 * shared state. Tick drives the background work while Running holds. Table reconciliation either
 * runs in steps (a queue, then a prepare step and budgeted advance steps that are cancelled when
 * their captured inputs change) or at once through Reconcile. Player writes to a table pass
 * through Normalize before they are stored. Results are cached per table together with an input
 * snapshot, and BeginBatch/EndBatch gather diagnostic counts so they are reported once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx.Logging;
using HeimKit.Core.Diagnostics;
using HeimKit.Core.Players;
using HeimKit.Core.World;
using HeimKit.Core.Scheduling;
using HeimKit.Features.SharedMap.Models;
using UnityEngine;

namespace HeimKit.Features.SharedMap;

/// <summary>
/// Only one instance can be installed at a time: Install publishes it through Active, and Running
/// is false for any instance that is not Active.
/// </summary>
internal sealed class SharedMapController : IDisposable
{
    /// <summary>
    /// Set by Install and cleared by Dispose, but only when the instance being disposed is the one
    /// currently published.
    /// </summary>
    internal static SharedMapController? Active { get; private set; }

    /// <summary>
    /// Builds the snapshot of everything a table merge depends on: explored pixels, pin and removal
    /// revisions, portal publication revision, hide distance and every marker list. When nothing
    /// differs from the last snapshot, the same object is returned, so cached reconciliations keep
    /// matching it. The marker lists are still read on every call so that they can be compared.
    /// </summary>
    private SharedMapReconciliationState Inputs()
    {
        var portals = PortalPins();
        var resources = _resources?.Read() ?? Array.Empty<MapMarker>();
        var dungeons = _dungeons?.Read() ?? Array.Empty<MapMarker>();
        var runestones = _landmarks?.Runestones() ?? Array.Empty<MapMarker>();
        var spawners = _landmarks?.Spawners() ?? Array.Empty<MapMarker>();
        var structures = _landmarks?.Structures() ?? Array.Empty<MapMarker>();
        // Every counter and every marker list must match before the previous snapshot is reused.
        // One difference creates a new snapshot, which also replaces _inputs.
        if (_inputs is not null && _inputs.Pixels == _exploration.ExploredPixels &&
            _inputs.Pins == _pinState.Revision && _inputs.Removals == _pinAdministration.Removals.Revision &&
            _inputs.PortalPublications == _portalRefresh.Revision &&
            _inputs.HideDistance == _settings.ResourceMarkerHideDistanceMeters.Value &&
            SharedMapReconciliationState.SameMarkers(_inputs.Portals, portals) &&
            SharedMapReconciliationState.SameMarkers(_inputs.Resources, resources) &&
            SharedMapReconciliationState.SameMarkers(_inputs.Dungeons, dungeons) &&
            SharedMapReconciliationState.SameMarkers(_inputs.Runestones, runestones) &&
            SharedMapReconciliationState.SameMarkers(_inputs.Spawners, spawners) &&
            SharedMapReconciliationState.SameMarkers(_inputs.Structures, structures))
        {
            return _inputs;
        }

        return _inputs = new SharedMapReconciliationState(_exploration.ExploredPixels, _pinState.Revision,
            _pinAdministration.Removals.Revision, _portalRefresh.Revision, _settings.ResourceMarkerHideDistanceMeters.Value,
            portals, resources, dungeons, runestones, spawners, structures);
    }
    internal bool PlayerHosted => _module.PlayerHosted;
    internal bool AllowsPlayerWrites => _settings.AllowPlayerMapWrites.Value;
    /// <summary>
    /// Requires that this controller is still Active, the module is active and has no failed
    /// callback, and the ZDOMan captured at construction is still the live instance. At least one
    /// player must have joined (a null answer counts as no), and the session role must match the
    /// hosting mode: a player-hosted session, or a dedicated server otherwise.
    /// </summary>
    internal bool Running => ReferenceEquals(Active, this) && _module.IsActive && !_module.CallbackFailed &&
                             ReferenceEquals(_manager, ZDOMan.instance) && _presence.HasJoinedPlayers == true &&
                             (PlayerHosted ? WorldSession.IsPlayerHosted(WorldSession.Identify(ZNet.instance)) :
                              WorldSession.Identify(ZNet.instance) == WorldSessionRole.DedicatedServer);

    private readonly SharedMap _module;
    /// <summary>
    /// Actors read for one sampling round. _sampleCursor walks through them across several ticks
    /// under the _actorWork budget, and a new round is read only after the cursor reaches the end.
    /// </summary>
    private readonly System.Collections.Generic.List<WorldActor> _sampleActors = new();
    private int _sampleCursor;
    private readonly SharedMapPatches _patches = new();
    /// <summary>
    /// Budgeted stages created by the Create helper in the constructor. Each is asked whether it is
    /// due and then hands out a work token that limits how much a single tick does.
    /// </summary>
    private readonly AdaptiveOperation _actorWork, _tableDiscovery, _resourceWork, _dungeonWork, _landmarkWork, _prepareTable;
    private readonly AdaptiveOperation _advanceTable;
    private readonly IPlayerPresence _presence;
    private readonly List<ZDO> _sector = new();
    private readonly List<ZDO> _distant = new();
    private readonly List<ZDO> _tables = new();
    /// <summary>
    /// Deduplicates tables found from several players whose nearby areas overlap during one
    /// discovery pass.
    /// </summary>
    private readonly HashSet<ZDOID> _seen = new();
    private readonly HashSet<ZDOID> _changedTables = new();
    /// <summary>
    /// Last reconciled payload per table, paired with the input snapshot it was merged against. A
    /// table whose bytes and inputs both still match is skipped. RememberReconciliation caps the
    /// cache at 64 entries and ReconciliationBytes.
    /// </summary>
    private readonly Dictionary<ZDOID, (byte[]? Payload, SharedMapReconciliationState Inputs)> _reconciled = new();
    private readonly Queue<ZDOID> _tableQueue = new();
    /// <summary>
    /// 16 &lt;&lt; 20 = 16,777,216 bytes, the limit on payload bytes held in _reconciled at once.
    /// </summary>
    private const int ReconciliationBytes = 16 << 20;
    private readonly SharedMapExploration _exploration;
    private readonly SharedMapSettings _settings;
    private readonly SharedMapDiagnostics _diagnostics;
    private readonly ZDOMan _manager;
    private readonly SharedMapPortals _portals;
    private readonly SharedMapMarkerRefresh _portalRefresh;
    /// <summary>
    /// Memo for PortalPins: the candidate list last given to _portalRefresh.Apply, its result, and
    /// the refresh revision at that moment. -1 forces the first call to apply.
    /// </summary>
    private IReadOnlyList<MapMarker>? _portalPins;
    private long _portalPinsRevision = -1;
    private IReadOnlyList<MapMarker>? _portalInput;
    private readonly SharedMapResources? _resources;
    private readonly SharedMapDungeons? _dungeons;
    private readonly SharedMapLandmarks? _landmarks;
    private readonly SharedMapPinState _pinState;
    private readonly SharedMapPinAdministration _pinAdministration;
    private readonly CandidateSubscription _tableCandidates;
    private readonly ProcessingTiming? _timing;
    /// <summary>
    /// Running totals of map pixels revealed by player movement and by table merges. They are only
    /// passed to diagnostics.
    /// </summary>
    private long _playerPixels, _tablePixels;
    private SharedMapReconciliationState? _inputs;
    /// <summary>
    /// _batchDepth counts nested BeginBatch calls. The other counters collect results while a batch
    /// is open and are flushed by the outermost EndBatch.
    /// </summary>
    private int _cursor, _batchDepth, _removed, _invalidExisting, _rejectedIncoming, _rejectedPlayerWrites, _acceptedChecks;
    private int _reconciledBytes;
    /// <summary>
    /// In-progress incremental reconciliation, together with the table, source bytes, input
    /// snapshot and pin and pillar revisions it was prepared from. CancelTableWork resets all of
    /// them.
    /// </summary>
    private SharedMapTableData.Reconciliation? _tableWork;
    private ZDOID _tableId;
    private byte[]? _tableSource;
    private SharedMapReconciliationState? _tableInputs;
    private long _tablePinRevision;
    private long _tablePillarRevision;
    /// <summary>
    /// Stable hash of the cartography table prefab name. It is compared against ZDO prefab hashes
    /// everywhere a table is checked.
    /// </summary>
    internal static readonly int TablePrefab = "piece_cartographytable".GetStableHashCode();
    public SharedMapController(SharedMap module, SharedMapSettings settings,
        IPlayerPresence presence, SharedMapExploration exploration,
        SharedMapMarkerRefresh portalRefresh, ManualLogSource logger,
        SharedMapResourceStore? resourceStore = null,
        SharedMapMarkerRefresh? resourceRefresh = null,
        PlayerRoutedMessages? routedMessages = null,
        SharedMapDungeonStore? dungeonStore = null,
        SharedMapPinState? pinState = null,
        SharedMapLandmarkStore? runestones = null,
        SharedMapLandmarkStore? spawners = null,
        SharedMapLandmarkStore? structures = null,
        ProcessingTiming? timing = null)
    {
        _module = module;
        _settings = settings;
        _presence = presence;
        _exploration = exploration;
        _timing = timing;
        // Each stage gets a name and a per-run limit. Table discovery and table preparation handle
        // one unit per run, and advancing a table takes up to 64 units.
        AdaptiveOperation Create(string name, int limit) => new(logger, settings.DebugLogging, "SharedMap", name, limit);
        _actorWork = Create("sample_players", 64);
        _tableDiscovery = Create("table_discovery", 1);
        _resourceWork = Create("resource_candidates", 256);
        _dungeonWork = Create("dungeon_candidates", 256);
        _landmarkWork = Create("landmark_candidates", 256);
        _prepareTable = Create("table_prepare", 1);
        _advanceTable = Create("table_work", 64);
        _manager = ZDOMan.instance;
        // Pin administration gets the table cap as a live setting and calls back into Reconcile
        // with the reason "selected_pin_cleanup" when it needs a table merged right away.
        _pinAdministration = new SharedMapPinAdministration(_manager, exploration.Size, module.StoreDirectory,
            ZNet.instance.GetWorldUID(), logger, () => settings.MaxTablesPerPass.Value,
            table => Reconcile(table, "selected_pin_cleanup"));
        _portals = new SharedMapPortals(_manager, exploration);
        _portalRefresh = portalRefresh;
        _diagnostics = new SharedMapDiagnostics(logger, settings.DebugLogging, () => settings.PinDebugNameFilter.Value);
        _pinState = pinState ??
            new SharedMapPinState(module.StoreDirectory, ZNet.instance.GetWorldUID(), _diagnostics.PinStateChanged);
        _diagnostics.ProgressReady(settings.DungeonLootProgress.Value, settings.SharePinCheckmarks.Value, settings.AllowPlayerMapWrites.Value);
        // Resource discovery needs both a store and a refresh source. When both are present,
        // shared player message observations are also required; without them construction throws
        // instead of running with partial resource data.
        if (settings.ResourceMarkerSync.Value && resourceStore is not null && resourceRefresh is not null)
        {
            _resources = new SharedMapResources(_manager, resourceStore, resourceRefresh, exploration, settings, _diagnostics, Fail, presence,
                routedMessages ?? throw new InvalidOperationException("SharedMap resource discovery requires shared player message observations."));
        }
        if (settings.DungeonMarkerSync.Value && dungeonStore is not null)
            _dungeons = new SharedMapDungeons(_manager, dungeonStore, exploration, settings, _diagnostics);
        // Landmarks are created if any one of the runestone, spawner or structure features is
        // enabled. The stores for disabled kinds may be null.
        if (settings.RunestoneMarkerSync.Value || settings.SpawnerMarkerSync.Value || settings.StructureMarkersEnabled)
            _landmarks = new SharedMapLandmarks(_manager, runestones, spawners, structures, exploration, settings, _diagnostics, Fail);
        // Registers interest in table records found by nearby scans. CollectTablesAt queries this
        // subscription for each player's zone.
        _tableCandidates = WorldObjectProvider.Current.Subscribe("SharedMap tables",
            IsTable, ScanKind.Nearby);
    }

    private static bool IsTable(ZDO record) => record.GetPrefab() == TablePrefab;

    /// <summary>
    /// Throws if another controller is installed. Portals are refreshed before the instance is
    /// published. If a sub-install fails, Dispose clears Active and releases everything, and the
    /// error is rethrown.
    /// </summary>
    public void Install()
    {
        if (Active is not null) throw new InvalidOperationException("SharedMap already has an active controller.");
        if (_settings.PortalMarkerSync.Value) _portals.Refresh();
        Active = this;
        try
        {
            _resources?.Install();
            _landmarks?.Install();
            _patches.Install(PlayerHosted);
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    /// <summary>
    /// Hooks used by the patches. Each one forwards to the resource tracker and returns a neutral
    /// result (false, NaN or nothing) when resource sync is off.
    /// </summary>
    internal ZNetPeer? ReadyPeer(ZRpc rpc) => PlayerPeerLookup.Ready(_presence.Peers, rpc);
    internal bool KnownPillar(ZDOID id) => _resources?.KnownPillar(id) == true;
    internal void PillarLeaving(ZDO record) => _resources?.PillarLeaving(record);
    internal float ResourceHealthBaseline(ZDO zdo) => _resources?.HealthBaseline(zdo) ?? float.NaN;
    /// <summary>
    /// Resource records are not observed while a battle is active in the scheduler.
    /// </summary>
    internal bool ObservesResourceRecord(int prefab) => !ModuleScheduler.Current.Battle.Active && _resources?.Observes(prefab) == true;
    internal void AcceptedResourceRecord(ZDO zdo, MapReplicationSnapshot before) => _resources?.Accepted(zdo, before);
    internal void NativeMiningAction(ZDOID target, string method, object[] parameters) =>
        _resources?.NativeMiningAction(target, method, parameters);
    /// <summary>
    /// In a player-hosted world the failure goes through FailAfterCallback; a dedicated server
    /// fails the module directly.
    /// </summary>
    internal void Fail(Exception error)
    {
        if (PlayerHosted) _module.FailAfterCallback(error); else _module.Fail(error);
    }
    /// <summary>
    /// True for the same reference, including two nulls, or for two non-null arrays with identical
    /// bytes. A null array and an empty array are not equal.
    /// </summary>
    internal static bool Equal(byte[]? left, byte[]? right) =>
        ReferenceEquals(left, right) || (left is not null && right is not null && left.AsSpan().SequenceEqual(right));

    /// <summary>
    /// Exceptions of these types mark a table payload as malformed and are handled locally. Any
    /// other exception type is not caught by the filters that use this.
    /// </summary>
    private static bool PayloadError(Exception error) =>
        error is IOException or InvalidDataException or DecoderFallbackException or ArgumentException;

    /// <summary>
    /// The peer must be ready and have a character before the actor-based overload is tried.
    /// position is set to zero whenever the result is false.
    /// </summary>
    private static bool TryCharacter(ZNetPeer peer, out Vector3 position, bool allowInterior = false)
    {
        position = Vector3.zero;
        return peer.IsReady() && !peer.m_characterID.IsNone() &&
            TryCharacter(new WorldActor(peer.m_uid, peer.m_characterID), out position, allowInterior);
    }

    /// <summary>
    /// Accepts a character only when its record resolves, its health is finite and above zero, it
    /// is not flagged dead, and every coordinate is finite. Interior positions are rejected unless
    /// allowInterior is set.
    /// </summary>
    private static bool TryCharacter(WorldActor identity, out Vector3 position, bool allowInterior = false)
    {
        position = Vector3.zero;
        var zdo = WorldActors.Resolve(identity);
        if (zdo is null) return false;
        var health = zdo.GetFloat(ZDOVars.s_health, float.NaN);
        if (!SharedMapExploration.Finite(health) || health <= 0 || zdo.GetBool(ZDOVars.s_dead)) return false;
        position = zdo.GetPosition();
        return SharedMapExploration.Finite(position.x) && SharedMapExploration.Finite(position.y) &&
               SharedMapExploration.Finite(position.z) && (allowInterior || !Character.InInterior(position));
    }

    /// <summary>
    /// While set, Tick only advances table work that has already started, PauseBackground cancels
    /// it, and Reconcile refuses calls that are not native reads.
    /// </summary>
    internal bool HoldNewWork { get; set; }
    /// <summary>
    /// True once no incremental table reconciliation is in progress. Queued tables do not count.
    /// </summary>
    internal bool Idle => _tableWork is null;

    /// <summary>
    /// Drops the current sampling round, so the next Tick reads actors again from the start.
    /// </summary>
    internal void PauseBackground()
    {
        if (HoldNewWork && _tableWork is not null) CancelTableWork();
        _sampleActors.Clear();
        _sampleCursor = 0;
    }

    /// <summary>
    /// Order per tick: pin administration inside a batch, then a table work step, then player
    /// sampling, then the resource, dungeon, dungeon loot and landmark trackers, and finally table
    /// discovery every TableIntervalSeconds. Discovery returns early when it is not due, so the
    /// stages before it run on their own schedules.
    /// </summary>
    public void Tick(float now)
    {
        // Progress is reported before the Running check, so queue length is still visible while
        // the controller is stopped.
        if (!_settings.DebugLogging.Suppressed) PerformanceStages.ArrivalProgress("SharedMap.tables", now, _tableQueue.Count, _tableWork is not null);
        if (!Running) return;
        if (HoldNewWork)
        {
            if (_tableWork is not null) TickTableWork(now);
            return;
        }
        BeginBatch();
        try
        {
            _pinAdministration.Tick(now);
        }
        finally
        {
            EndBatch();
        }
        TickTableWork(now);
        // A new actor list is read only after the previous one has been fully consumed and the
        // exploration interval has come due.
        if (_sampleCursor >= _sampleActors.Count &&
            ModuleScheduler.Current.Due(this, "sampling", now, _exploration.Interval))
        {
            WorldActors.Read(_presence, _sampleActors);
            _sampleCursor = 0;
        }
        if (_sampleCursor < _sampleActors.Count && _actorWork.Due(this, now, 0f))
        {
            using var stage = _timing?.MeasureStage("sampling");
            using var work = _actorWork.Begin(now);
            while (_sampleCursor < _sampleActors.Count && work.Take())
            {
                var identity = _sampleActors[_sampleCursor++];
                // Actors must still be current and alive. Interior positions are allowed here so
                // that dungeons can sample them. In a player-hosted world the host's own character
                // is sampled without revealing, because NativeExploration reveals for it.
                if (WorldActors.IsCurrent(_presence, identity) && TryCharacter(identity, out var position, true))
                    SampleCharacter(identity.Owner, position, now, !PlayerHosted || identity.Owner != ZDOMan.GetSessionID());
            }
        }
        if (_resources is not null && _resourceWork.Due(this, now, .03f))
        {
            using var stage = _timing?.MeasureStage("resources");
            using var work = _resourceWork.Begin(now);
            _resources.Tick(now, work);
        }
        if (_dungeons is not null && _dungeonWork.Due(this, now, .03f))
        {
            using var stage = _timing?.MeasureStage("dungeons");
            using var work = _dungeonWork.Begin(now);
            _dungeons.Tick(now, work);
        }
        if (_dungeons is not null && ModuleScheduler.Current.Due(this, "dungeon_loot", now, .03f))
        {
            using var stage = _timing?.MeasureStage("dungeon_loot");
            _dungeons.TickLoot(now);
        }
        if (_landmarks is not null && _landmarkWork.Due(this, now, .03f))
        {
            using var stage = _timing?.MeasureStage("landmarks");
            using var work = _landmarkWork.Begin(now);
            _landmarks.Tick(now, work);
        }
        // Everything below runs at most once per table interval and counts as one unit of
        // discovery work.
        if (!_tableDiscovery.Due(this, now, _settings.TableIntervalSeconds.Value)) return;
        using var operation = _tableDiscovery.Begin(now);
        operation.Count(1);
        using var tables = _timing?.MeasureStage("tables");

            if (_settings.PortalMarkerSync.Value) _portals.Refresh();
            CollectTables(out var usablePlayers);
            BeginBatch();
            try
            {
                // Wraps the round-robin cursor when the table list has shrunk. For example, a
                // cursor of 7 with 5 tables becomes 2.
                if (_tables.Count > 0) _cursor %= _tables.Count;
                var prepared = 0;
                // New tables are queued only when nothing is queued or in progress, up to
                // MaxTablesPerPass and starting at the cursor. Example: 5 tables, cursor 3, limit
                // 3 queues tables 3, 4 and 0 and leaves the cursor at 1.
                if (_tableWork is null && _tableQueue.Count == 0)
                    for (; prepared < _tables.Count && prepared < _settings.MaxTablesPerPass.Value; prepared++)
                    {
                        var table = _tables[_cursor];
                        _cursor = (_cursor + 1) % _tables.Count;
                        _tableQueue.Enqueue(table.m_uid);
                    }
                _diagnostics.Report(now, _exploration, usablePlayers, _tables.Count, prepared,
                    _settings.PortalMarkerSync.Value, PortalPins().Count, _playerPixels, _tablePixels);
                _resources?.Report(now);
                _dungeons?.Report(now);
                _landmarks?.Report();
            }
            finally
            {
                EndBatch();
            }
    }

    /// <summary>
    /// Mirrors the game's own exploration for the local host character. It is ignored during
    /// battles, on dedicated servers, while work is held, for any radius other than the shared one,
    /// for non-finite points and indoors.
    /// </summary>
    internal void NativeExploration(Vector3 point, float radius)
    {
        if (ModuleScheduler.Current.Battle.Active || !PlayerHosted || HoldNewWork ||
            radius != _exploration.Radius || !WorldActors.TryLocal(out var identity) ||
            !TryCharacter(identity, out _) || !PlayerWorldScope.Finite(point) || Character.InInterior(point)) return;
        _playerPixels += _exploration.Reveal(point.x, point.z);
    }

    /// <summary>
    /// Interior positions go only to the dungeon tracker. Outdoor positions may reveal map pixels
    /// and feed every tracker.
    /// </summary>
    private void SampleCharacter(long owner, Vector3 position, float now, bool reveal = true)
    {
        if (Character.InInterior(position))
        {
            _dungeons?.SampleInterior(position, owner, now);
            return;
        }
        if (reveal) _playerPixels += _exploration.Reveal(position.x, position.z);
        _resources?.Sample(owner, position);
        _dungeons?.Sample(position);
        _landmarks?.Sample(owner, position);
    }

    /// <summary>
    /// Settings changed, so both the running merge and every cached result may be stale. Clearing
    /// the cache and its byte total forces each table to be merged again.
    /// </summary>
    internal void SwitchesChanged(bool refreshPortals)
    {
        CancelTableWork();
        _reconciled.Clear();
        _reconciledBytes = 0;
        if (refreshPortals) _portals.Refresh();
    }

    /// <summary>
    /// The fields are reset before the work object is disposed, so Idle is already true and no
    /// stale table id stays behind.
    /// </summary>
    private void CancelTableWork()
    {
        var work = _tableWork;
        _tableWork = null;
        _tableId = ZDOID.None;
        _tableSource = null;
        _tableInputs = null;
        work?.Dispose();
    }

    /// <summary>
    /// Two phases share this method. With no work present, one queued table is dequeued and
    /// prepared. With work present, it is advanced under the budget, checked again and published.
    /// Each call does at most one of the two.
    /// </summary>
    private void TickTableWork(float now)
    {
        if (_tableWork is null && _tableQueue.Count == 0) return;
        var operation = _tableWork is null ? _prepareTable : _advanceTable;
        if (!operation.Due(this, now, .03f)) return;
        using var work = operation.Begin(now);
        if (_tableWork is null)
        {
            // Tables that vanished, became invalid or changed prefab since queuing are dropped
            // without further work.
            var zdo = _manager.GetZDO(_tableQueue.Dequeue());
            if (zdo is null || !zdo.IsValid() || zdo.GetPrefab() != TablePrefab) return;
            var before = zdo.GetByteArray(ZDOVars.s_data);
            work.Count(1, before?.Length ?? 0);
            var inputs = Inputs();
            // Skip when this exact payload was already merged against identical inputs.
            if (_reconciled.TryGetValue(zdo.m_uid, out var last) && Equal(before, last.Payload) && inputs.Same(last.Inputs)) return;
            // 2 << 20 = 2,097,152 bytes. Larger payloads are reported as invalid and never
            // reconciled.
            if (before is not null && before.Length > 2 << 20)
            {
                _diagnostics.InvalidTables(now, 1, false);
                return;
            }
            // Captures the revisions that the advance phase checks before each step to tell
            // whether its inputs are still valid.
            _tablePillarRevision = _resources?.PillarRevision ?? 0;
            _tableId = zdo.m_uid;
            _tableSource = before;
            _tableInputs = inputs;
            _tablePinRevision = _pinState.Revision;
            _tableWork = new SharedMapTableData.Reconciliation(_exploration, _tableSource, inputs,
                _settings.PortalMarkerSync.Value,
                (name, type, owner, x, z, obsolete) =>
                {
                    if (obsolete) _portalRefresh.AvoidObsoletePin(name, x, z);
                    _diagnostics.PortalPinConflict(name, type, owner, x, z, obsolete);
                }, _pinAdministration.Removals.Contains, PublishPin, _diagnostics.DungeonPinCleanup);
            // The reconciliation may hold its own form of the source, and later diagnostics and
            // cache entries use that form.
            _tableSource = _tableWork.Source;
            return;
        }
        var current = _manager.GetZDO(_tableId);
        // Cancels when anything the merge relied on moved: the pillar revision, the table's
        // existence, validity or prefab, its stored bytes, pin state, removals, portal
        // publications or hide distance. The table stays unqueued until a later discovery pass
        // queues it again.
        if (_tablePillarRevision != (_resources?.PillarRevision ?? 0) || current is null || !current.IsValid() ||
            current.GetPrefab() != TablePrefab || !_tableWork.SourceMatches(current.GetByteArray(ZDOVars.s_data)) ||
            _pinState.Revision != _tablePinRevision || _pinAdministration.Removals.Revision != _tableInputs!.Removals ||
            _portalRefresh.Revision != _tableInputs.PortalPublications ||
            _settings.ResourceMarkerHideDistanceMeters.Value != _tableInputs.HideDistance)
        {
            CancelTableWork();
            return;
        }
        var explored = _exploration.ExploredPixels;
        bool finished;
        // Payload errors abandon this table and count it as invalid. The pixels revealed during
        // the step are added in every case.
        try { finished = _tableWork.Advance(work); }
        catch (Exception error) when (PayloadError(error))
        {
            CancelTableWork();
            _diagnostics.InvalidTables(now, 1, false);
            return;
        }
        finally { _tablePixels += _exploration.ExploredPixels - explored; }
        // The pin revision reached during this step becomes the new baseline, so only changes made
        // between steps cancel the work.
        _tablePinRevision = _pinState.Revision;
        if (!finished) return;
        // A final check against the current bytes and revisions right before writing, since these
        // can change after the last step began.
        if (!_tableWork.CanPublish(current.GetByteArray(ZDOVars.s_data)) ||
            _portalRefresh.Revision != _tableInputs!.PortalPublications ||
            _pinAdministration.Removals.Revision != _tableInputs.Removals)
        {
            CancelTableWork();
            return;
        }
        var merged = _tableWork.Output;
        // The cache stores the merged bytes, or the unchanged source when the merge produced
        // nothing new, so the same table is skipped next time.
        RememberReconciliation(_tableId, merged ?? _tableSource!, _tableInputs);
        if (merged is not null)
        {
            SharedMapPatches.Write(current, merged);
            _diagnostics.PinChanges(_exploration.Size, current.m_uid, current.DataRevision, _tableSource!,
                current.GetByteArray(ZDOVars.s_data), "nearby_reconciliation", null, "",
                _tableWork.Decoded, _tableWork.Normalized, true,
                _module?.DeferPinDiagnostics(current.GetPosition()) ?? false);
            RecordChange(current.m_uid, _tableWork.RemovedDeaths, "nearby_reconciliation", current.DataRevision);
        }
        CancelTableWork();
    }

    /// <summary>
    /// Replaces any earlier entry for the table and subtracts its bytes first. A payload over
    /// ReconciliationBytes is not cached at all. Reaching 64 entries or exceeding the byte total
    /// clears the whole cache. Example: 10 MiB cached plus a new 8 MiB payload clears the cache,
    /// then stores the 8 MiB entry.
    /// </summary>
    private void RememberReconciliation(ZDOID id, byte[] payload, SharedMapReconciliationState inputs)
    {
        var payloadBytes = payload?.Length ?? 0;
        if (_reconciled.Remove(id, out var previous)) _reconciledBytes -= previous.Payload?.Length ?? 0;
        if (payloadBytes > ReconciliationBytes) return;
        if (_reconciled.Count >= 64 || _reconciledBytes + payloadBytes > ReconciliationBytes)
        {
            _reconciled.Clear();
            _reconciledBytes = 0;
        }
        // The payload is cloned so that later changes to the caller's array cannot alter the
        // cached comparison bytes.
        _reconciled[id] = (payload is null ? null : (byte[])payload.Clone(), inputs);
        _reconciledBytes += payloadBytes;
    }

    /// <summary>
    /// Chooses the bytes to keep when a player writes a table. With player writes disabled, any
    /// difference is counted as rejected. A player-hosted world then keeps the previous bytes, and
    /// a dedicated server keeps the previous table merged with server data. With writes allowed,
    /// the incoming table is merged and its pins are offered to the pin state.
    /// </summary>
    internal byte[]? Normalize(byte[]? incoming, byte[] previous, out int removedDeaths)
    {
        if (!_settings.AllowPlayerMapWrites.Value)
        {
            if (!Equal(incoming, previous))
            {
                if (_batchDepth > 0) _rejectedPlayerWrites++;
                else _diagnostics.PlayerWritesRejected(1);
            }
            if (PlayerHosted)
            {
                removedDeaths = 0;
                return previous;
            }
            try
            {
                return MergeTable(previous, out removedDeaths) ?? previous;
            }
            catch (Exception error) when (PayloadError(error))
            {
                removedDeaths = 0;
                return previous;
            }
        }
        // In a player-hosted world, clearing the payload is not accepted, and the previous bytes
        // remain.
        if (PlayerHosted && incoming is null)
        {
            removedDeaths = 0;
            return previous;
        }
        SharedMapTableData.ValidatedTable? oldTable = null;
        // Exploration from the previous table is imported before it is replaced, so pixels it held
        // are kept even if the new payload lacks them. A malformed previous payload is ignored
        // here.
        if (previous is not null && !Equal(previous, incoming))
        {
            try
            {
                var before = _exploration.ExploredPixels;
                oldTable = SharedMapTableData.Decode(_exploration.Size, previous);
                SharedMapTableData.ImportValidated(_exploration, oldTable);
                _tablePixels += _exploration.ExploredPixels - before;
            }
            catch (Exception error) when (PayloadError(error)) { }
        }
        try
        {
            var incomingTable = SharedMapTableData.Decode(_exploration.Size, incoming);
            var merged = MergeTable(incoming, out removedDeaths, incomingTable) ?? incoming;
            // Pin checkmarks are compared only when the payload actually changed. When the
            // previous table could not be decoded, oldTable is null, and a failed read of its pins
            // counts as no previous pins.
            if (!Equal(incoming, previous))
            {
                var acceptedPins = SharedMapTableData.ReadValidatedPins(_exploration.Size, incomingTable, false);
                IReadOnlyList<MapPin> previousPins;
                try { previousPins = SharedMapTableData.ReadValidatedPins(_exploration.Size, oldTable, false); }
                catch (Exception error) when (PayloadError(error)) { previousPins = Array.Empty<MapPin>(); }
                var accepted = _pinState.Accept(acceptedPins, previousPins, _settings.SharePinCheckmarks.Value);
                if (_batchDepth > 0) _acceptedChecks += accepted;
                else _diagnostics.CheckmarksAccepted(accepted);
                // Merges again after Accept so the pin state it just updated is reflected in the
                // result. If the second merge yields nothing new, the first merge's result is
                // kept.
                merged = MergeTable(incoming, out removedDeaths, incomingTable) ?? merged;
            }
            return merged;
        }
        catch (Exception error) when (PayloadError(error))
        {
            removedDeaths = 0;
            if (_batchDepth > 0) _rejectedIncoming++;
            else _diagnostics.InvalidTables(Time.unscaledTime, 1, true);
            // Restore a complete known table instead of allowing malformed bytes to persist.
            return previous;
        }
    }

    /// <summary>
    /// Handles a table update received from a client. The normalized bytes are written back only
    /// when they differ from what arrived. Two diagnostics record the sender's change and the
    /// server's correction, and a change is recorded only when the final bytes differ from the
    /// previous ones.
    /// </summary>
    internal void Incoming(ZDO table, TableMapSnapshot snapshot)
    {
        using var stage = PerformanceStages.Measure("SharedMap", "incoming_table",
            payloadBytes: table.GetByteArray(ZDOVars.s_data)?.Length ?? 0);
        if (!Running || table.GetPrefab() != TablePrefab) return;
        var incomingPayload = table.GetByteArray(ZDOVars.s_data);
        // In a player-hosted world, an update that equals the previous bytes needs no
        // normalization.
        if (PlayerHosted && Equal(incomingPayload, snapshot.Previous)) return;
        byte[]? normalized;
        int removedDeaths;
        try { normalized = Normalize(incomingPayload, snapshot.Previous, out removedDeaths); }
        catch { SharedMapPatches.Write(table, snapshot.Previous); throw; }
        if (!Equal(incomingPayload, normalized)) SharedMapPatches.Write(table, normalized);
        var settled = table.GetByteArray(ZDOVars.s_data);
        _diagnostics.PinChanges(_exploration.Size, table.m_uid, table.DataRevision, snapshot.Previous,
            incomingPayload, "received_update", snapshot.SenderPeer, snapshot.SenderName, null, null, false,
            _module?.DeferPinDiagnostics(table.GetPosition()) ?? false);
        _diagnostics.PinChanges(_exploration.Size, table.m_uid, table.DataRevision, incomingPayload, settled,
            "server_normalization", snapshot.SenderPeer, snapshot.SenderName, null, null, false,
            _module?.DeferPinDiagnostics(table.GetPosition()) ?? false);
        if (!Equal(snapshot.Previous, settled)) RecordChange(table.m_uid, removedDeaths, "accepted_client_update", table.DataRevision);
    }

    /// <summary>
    /// Records diagnostics for a write already applied by the server itself, using the received and
    /// removed-death values from the snapshot rather than normalizing again.
    /// </summary>
    internal void AcceptedServerWrite(ZDO table, TableMapSnapshot snapshot)
    {
        var settled = table.GetByteArray(ZDOVars.s_data);
        _diagnostics.PinChanges(_exploration.Size, table.m_uid, table.DataRevision, snapshot.Previous,
            snapshot.Received, "server_local_input", snapshot.SenderPeer, snapshot.SenderName, null, null, false,
            _module?.DeferPinDiagnostics(table.GetPosition()) ?? false);
        _diagnostics.PinChanges(_exploration.Size, table.m_uid, table.DataRevision, snapshot.Received, settled,
            "server_normalization", snapshot.SenderPeer, snapshot.SenderName, null, null, false,
            _module?.DeferPinDiagnostics(table.GetPosition()) ?? false);
        if (!Equal(snapshot.Previous, settled)) RecordChange(table.m_uid, snapshot.RemovedDeaths, "server_map_field_write", table.DataRevision);
    }

    /// <summary>
    /// Merges a table immediately instead of through the queue. Any queued-step work on the same
    /// table is cancelled first, so two merges never race. Returns false when not running, when
    /// held and not a native read, for a wrong or invalid record, or for a malformed payload. It
    /// returns true when the table was already current or has been updated.
    /// </summary>
    internal bool Reconcile(ZDO table, string reason = "nearby_reconciliation", bool nativeRead = false)
    {
        using var stage = PerformanceStages.Measure("SharedMap", "table_reconcile",
            payloadBytes: table.GetByteArray(ZDOVars.s_data)?.Length ?? 0);
        if ((!nativeRead && HoldNewWork) || !Running || !table.IsValid() || table.GetPrefab() != TablePrefab) return false;
        if (_tableWork is not null && _tableId == table.m_uid) CancelTableWork();
        var before = table.GetByteArray(ZDOVars.s_data);
        var inputs = Inputs();
        if (_reconciled.TryGetValue(table.m_uid, out var last) && Equal(before, last.Payload) && inputs.Same(last.Inputs)) return true;
        SharedMapTableData.ValidatedTable? decoded = null, normalized = null;
        byte[]? merged;
        int removedDeaths;
        try
        {
            decoded = SharedMapTableData.Decode(_exploration.Size, before);
            // The normalized table is captured only when diagnostics want pin changes, which saves
            // building it otherwise.
            merged = MergeTable(before, out removedDeaths, decoded,
                _diagnostics.WantsPinChanges ? value => normalized = value : null);
        }
        catch (Exception error) when (PayloadError(error))
        {
            if (_batchDepth > 0) _invalidExisting++;
            else _diagnostics.InvalidTables(Time.unscaledTime, 1, false);
            return false;
        }
        RememberReconciliation(table.m_uid, merged ?? before, inputs);
        if (merged is null) return true;
        var source = table.GetByteArray(ZDOVars.s_data);
        SharedMapPatches.Write(table, merged);
        if (normalized is not null)
            _diagnostics.PinChanges(_exploration.Size, table.m_uid, table.DataRevision, source,
                table.GetByteArray(ZDOVars.s_data), reason, null, "", decoded, normalized, true,
                _module?.DeferPinDiagnostics(table.GetPosition()) ?? false);
        RecordChange(table.m_uid, removedDeaths, reason, table.DataRevision);
        return true;
    }

    /// <summary>
    /// Returns no pins when portal sync is off. The refresh is applied again only when the
    /// candidate list is a different object or the refresh revision moved. The catalog diagnostic
    /// is reported on every call.
    /// </summary>
    private IReadOnlyList<MapMarker> PortalPins()
    {
        if (!_settings.PortalMarkerSync.Value) return Array.Empty<MapMarker>();
        var candidates = _portals.Read(_settings.PortalClusterDistanceMeters.Value);
        IReadOnlyList<MapMarker> result;
        if (ReferenceEquals(candidates, _portalInput) && _portalPins is not null && _portalPinsRevision == _portalRefresh.Revision)
            result = _portalPins;
        else
        {
            result = _portalRefresh.Apply(candidates);
            _portalInput = candidates;
            _portalPins = result;
            _portalPinsRevision = _portalRefresh.Revision;
        }
        _diagnostics.PortalCatalog(_portals.RegisteredCount, _portals.EligibleCount, result, _settings.PortalClusterDistanceMeters.Value);
        return result;
    }

    /// <summary>
    /// Merges a decoded table with exploration, portal pins, every marker source and pending
    /// removals. A null result means nothing needs writing. The explored-pixel delta of the merge
    /// is added to _tablePixels.
    /// </summary>
    private byte[]? MergeTable(byte[] data, out int removed,
        SharedMapTableData.ValidatedTable? decoded = null,
        Action<SharedMapTableData.ValidatedTable>? validatedOutput = null)
    {
        decoded ??= SharedMapTableData.Decode(_exploration.Size, data);
        var explored = _exploration.ExploredPixels;
        var repositioned = false;
        var merged = SharedMapTableData.MergeValidated(_exploration, decoded, out removed, PortalPins(), _settings.PortalMarkerSync.Value,
            (name, type, owner, x, z, obsolete) =>
            {
                if (obsolete) repositioned |= _portalRefresh.AvoidObsoletePin(name, x, z);
                _diagnostics.PortalPinConflict(name, type, owner, x, z, obsolete);
            }, _resources?.Read() ?? Array.Empty<MapMarker>(),
            _pinAdministration.Removals.Contains,
            _dungeons?.Read() ?? Array.Empty<MapMarker>(), PublishPin,
            _landmarks?.Runestones() ?? Array.Empty<MapMarker>(),
            _landmarks?.Spawners() ?? Array.Empty<MapMarker>(), _diagnostics.DungeonPinCleanup,
            _settings.ResourceMarkerHideDistanceMeters.Value, validatedOutput,
            _landmarks?.Structures() ?? Array.Empty<MapMarker>());
        // Repeat only when a pin conflicting with a portal actually had to move.
        if (repositioned)
            merged = SharedMapTableData.MergeValidated(_exploration, decoded, out removed, PortalPins(), _settings.PortalMarkerSync.Value, null,
                _resources?.Read() ?? Array.Empty<MapMarker>(), _pinAdministration.Removals.Contains,
                _dungeons?.Read() ?? Array.Empty<MapMarker>(), PublishPin,
                _landmarks?.Runestones() ?? Array.Empty<MapMarker>(),
                _landmarks?.Spawners() ?? Array.Empty<MapMarker>(), _diagnostics.DungeonPinCleanup,
                _settings.ResourceMarkerHideDistanceMeters.Value, validatedOutput,
                _landmarks?.Structures() ?? Array.Empty<MapMarker>());
        _tablePixels += _exploration.ExploredPixels - explored;
        return merged;
    }

    /// <summary>
    /// A pin without identity that the pin state already adopted is dropped (null). Every other pin
    /// goes through Publish, which applies the checkmark sharing setting.
    /// </summary>
    private MapPin? PublishPin(MapPin pin, string? identity) =>
        identity is null && _pinState.Adopted(pin) ? null : _pinState.Publish(pin, identity, _settings.SharePinCheckmarks.Value);

    /// <summary>
    /// Batches nest. Only the outermost BeginBatch resets the counters, so inner calls add to the
    /// same totals.
    /// </summary>
    internal void BeginBatch()
    {
        if (_batchDepth++ != 0) return;
        _changedTables.Clear(); _removed = 0; _invalidExisting = 0; _rejectedIncoming = 0; _rejectedPlayerWrites = 0; _acceptedChecks = 0;
    }

    internal void EndBatch()
    {
        // An EndBatch without a matching BeginBatch is ignored. Only the outermost EndBatch
        // reports the collected counts once and resets them.
        if (_batchDepth == 0 || --_batchDepth != 0) return;
        _diagnostics.Changed(_changedTables.Count, _removed);
        _diagnostics.InvalidTables(Time.unscaledTime, _invalidExisting, false);
        _diagnostics.InvalidTables(Time.unscaledTime, _rejectedIncoming, true);
        _diagnostics.PlayerWritesRejected(_rejectedPlayerWrites);
        _diagnostics.CheckmarksAccepted(_acceptedChecks);
        _acceptedChecks = 0;
        _changedTables.Clear(); _removed = 0; _invalidExisting = 0; _rejectedIncoming = 0; _rejectedPlayerWrites = 0;
    }

    /// <summary>
    /// Inside a batch, a table changed several times counts once, because _changedTables is a set,
    /// while its removed deaths add up. The per-table change log is written on every call.
    /// </summary>
    internal void RecordChange(ZDOID table, int removedDeaths,
        string reason = "server_map_field_write", uint? revision = null)
    {
        if (_batchDepth > 0) { _changedTables.Add(table); _removed += removedDeaths; }
        else _diagnostics.Changed(1, removedDeaths);
        _diagnostics.TableChanged(Time.unscaledTime, table, revision, reason);
    }

    /// <summary>
    /// Rebuilds the candidate table list. The host's own character in a player-hosted world uses
    /// the synced simulation distance, and each peer uses its own. usablePlayers counts only live
    /// outdoor characters.
    /// </summary>
    private void CollectTables(out int usablePlayers)
    {
        _tables.Clear();
        _seen.Clear();
        usablePlayers = 0;
        if (PlayerHosted && WorldActors.TryLocal(out var identity) && TryCharacter(identity, out var hostPosition))
        {
            usablePlayers++;
            CollectTablesAt(hostPosition, ZNet.instance.GetSyncedSimulationDistance());
        }
        for (var index = 0; index < _presence.Peers.Count; index++)
        {
            if (!TryCharacter(_presence.Peers[index], out var position)) continue;
            usablePlayers++;
            CollectTablesAt(position, _presence.Peers[index].m_simulationDistance);
        }
    }

    /// <summary>
    /// Only the sector results are turned into candidates. The shared list stops growing at
    /// MaximumCandidates across all players, and tables already seen from another player are
    /// skipped.
    /// </summary>
    private void CollectTablesAt(Vector3 position, SimulationDistance distance)
    {
        _sector.Clear();
        _distant.Clear();
        _tableCandidates.Query(ZoneSystem.GetZone(position), distance, _sector, _distant);
        foreach (var zdo in _sector)
        {
            if (_tables.Count >= MaximumCandidates) break;
            if (zdo.IsValid() && zdo.GetPrefab() == TablePrefab && _seen.Add(zdo.m_uid)) _tables.Add(zdo);
        }
    }

    /// <summary>
    /// The nested finally blocks let each sub-dispose run even if an earlier one throws. Local
    /// queues, caches and counters are reset last in every case.
    /// </summary>
    public void Dispose()
    {
        if (ReferenceEquals(Active, this)) Active = null;
        try
        {
            try
            {
                try { _resources?.Dispose(); }
                finally
                {
                    try { _dungeons?.Dispose(); }
                    finally { _landmarks?.Dispose(); }
                }
            }
            finally
            {
                try { _pinAdministration.Dispose(); }
                finally { _patches.Dispose(); }
            }
        }
        finally
        {
            CancelTableWork();
            _tableQueue.Clear();
            _tableCandidates.Dispose();
            _reconciled.Clear(); _portalPins = null; _portalInput = null; _tables.Clear(); _sector.Clear(); _distant.Clear(); _seen.Clear(); _changedTables.Clear();
            _batchDepth = 0;
        }
    }
    /// <summary>
    /// Limit on tables gathered in one discovery pass, summed over all players.
    /// </summary>
    private const int MaximumCandidates = 1024;
}
