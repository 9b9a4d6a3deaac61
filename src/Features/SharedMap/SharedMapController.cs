/*
 * Keeps shared map tables merged with exploration and with published portal, resource, dungeon and
 * landmark markers, working in small timed slices. Tick drives the cycle: it flushes delivery and
 * pin administration, advances at most one incremental table reconciliation, samples player
 * characters to reveal exploration and feed the trackers, and at the table interval gathers nearby
 * tables into a round-robin queue. Player writes and direct requests go through NormalizeWithKeys,
 * Reconcile and MergeTable instead, which validate, merge and write the result back. A cache of
 * each table's last payload, plus a snapshot of every merge input, lets unchanged tables be
 * skipped. Install makes the controller the single Active one, and Dispose clears it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using HeimKit.Core.Diagnostics;
using HeimKit.Core.Players;
using HeimKit.Core.Scheduling;
using HeimKit.Core.World;
using HeimKit.Features.SharedMap.Models;
using UnityEngine;

namespace HeimKit.Features.SharedMap;

internal sealed class SharedMapController : IDisposable
{
  /// <summary>
  /// Hash of the table prefab name. Every path that reads or writes table data checks a record
  /// against it first, so other objects are never decoded as tables.
  /// </summary>
  internal static readonly int TablePrefab = "piece_cartographytable".GetStableHashCode();
  /// <summary>
  /// Limit on distinct tables gathered in one discovery pass, summed over all players. Tables
  /// beyond it are left for a later pass.
  /// </summary>
  private const int MaximumCandidates = 1024;
  private readonly SharedMap _module;
  private readonly SharedMapSettings _settings;
  private readonly IPlayerPresence _presence;
  private readonly SharedMapExploration _exploration;
  private readonly ProcessingTiming _timing;
  /// <summary>
  /// Pixel counts revealed by player sampling and by table merges. They only feed the diagnostics
  /// reports.
  /// </summary>
  private long _playerPixels;
  private long _tablePixels;
  /// <summary>
  /// Round-robin position in _tables. It is reduced modulo the current count on each pass, so it
  /// stays in range when the list shrinks.
  /// </summary>
  private int _cursor;
  /// <summary>
  /// Next actor to sample in _sampleActors. The list is only refilled once the cursor has passed
  /// its end.
  /// </summary>
  private int _sampleCursor;
  /// <summary>
  /// Nesting depth of BeginBatch/EndBatch. While it is above zero, the counters below pile up and
  /// are reported once by the outermost EndBatch.
  /// </summary>
  private int _batchDepth;
  private int _removed;
  private int _invalidExisting;
  private int _rejectedIncoming;
  private int _rejectedPlayerWrites;
  private int _acceptedChecks;
  private int _reconciledBytes;
  /// <summary>
  /// The in-flight incremental reconciliation, or null when idle. The next four fields record the
  /// table, its bytes, the inputs and the pin revision captured when the work started, so later
  /// slices can tell when to cancel.
  /// </summary>
  private SharedMapTableData.Reconciliation _tableWork;
  private ZDOID _tableId;
  private byte[] _tableSource;
  private SharedMapReconciliationState _tableInputs;
  private long _tablePinRevision;
  /// <summary>
  /// Byte budget for the payloads held in _reconciled (16 MiB).
  /// </summary>
  private const int ReconciliationBytes = 16 * 1024 * 1024;
  private readonly List<WorldActor> _sampleActors = [];
  private readonly AdaptiveOperation _actorWork;
  private readonly AdaptiveOperation _tableDiscovery;
  private readonly SharedMapPatches _patches = new();
  private readonly AdaptiveOperation _resourceWork;
  private readonly AdaptiveOperation _dungeonWork;
  private readonly AdaptiveOperation _landmarkWork;
  private readonly AdaptiveOperation _prepareTable;
  private readonly AdaptiveOperation _advanceTable;
  private readonly ZDOMan _manager;
  private readonly CandidateSubscription _tableCandidates;
  private readonly List<ZDO> _sector = [];
  private readonly List<ZDO> _distant = [];
  private readonly List<ZDO> _tables = [];
  private readonly HashSet<ZDOID> _seen = [];
  private readonly SharedMapPortals _portals;
  private readonly SharedMapMarkerRefresh _portalRefresh;
  /// <summary>
  /// Starts at -1 so the first PortalPins call can never reuse an empty cache.
  /// </summary>
  private long _portalPinsRevision = -1;
  private readonly SharedMapResources _resources;
  private readonly SharedMapDungeons _dungeons;
  private readonly SharedMapLandmarks _landmarks;
  private readonly HashSet<ZDOID> _changedTables = [];
  /// <summary>
  /// Per table, the payload last written or confirmed, plus the input snapshot used. A table whose
  /// bytes and inputs both still match is skipped.
  /// </summary>
  private readonly Dictionary<ZDOID, (byte[] Payload, SharedMapReconciliationState Inputs)> _reconciled = [];
  /// <summary>
  /// Tables waiting for incremental reconciliation. It is only refilled when it is empty and no
  /// work is in flight.
  /// </summary>
  private readonly Queue<ZDOID> _tableQueue = [];
  /// <summary>
  /// _portalPins caches _portalRefresh.Apply for the exact list object kept in _portalInput, at
  /// revision _portalPinsRevision.
  /// </summary>
  private IReadOnlyList<MapMarker> _portalPins;
  private IReadOnlyList<MapMarker> _portalInput;
  private SharedMapReconciliationState _inputs;
  private readonly SharedMapDiagnostics _diagnostics;
  private readonly SharedMapPinState _pinState;
  private readonly SharedMapMarkerDelivery _delivery;
  private readonly SharedMapPinAdministration _pinAdministration;
  private readonly SharedMapLandmarkStore _personalSpawners;
  /// <summary>
  /// Marker keys of resources and dungeons that were left out of the last personal marker build.
  /// The set is replaced rather than mutated, so its reference changes only when its contents do.
  /// </summary>
  private HashSet<string> _hiddenPublications = [];
  /// <summary>
  /// Resource pillar revision captured at the start of table work. A later difference cancels the
  /// work.
  /// </summary>
  private long _tablePillarRevision;

  /// <summary>
  /// The one registered controller. It is set by Install and cleared by Dispose, and Running
  /// requires it to be this instance.
  /// </summary>
  internal static SharedMapController Active { get; private set; }

  /// <summary>
  /// Reads every current marker list; a missing tracker yields an empty one. If all revisions, the
  /// hide distance and each list still match the last snapshot, that same object is returned.
  /// Otherwise a new snapshot is built and cached. Callers store the result and later compare it
  /// with Same.
  /// </summary>
  private SharedMapReconciliationState Inputs()
  {
    IReadOnlyList<MapMarker> portals = PortalPins();
    var resources = _resources?.Read() ?? [];
    var dungeons = _dungeons?.Read() ?? [];
    var runestones = _landmarks?.Runestones() ?? [];
    var spawners = _landmarks?.Spawners() ?? [];
    var structures = _landmarks?.Structures() ?? [];
    if (_inputs is not null && _inputs.Pixels == _exploration.ExploredPixels && _inputs.Pins == _pinState.Revision && _inputs.Removals == _pinAdministration.Removals.Revision && _inputs.PortalPublications == _portalRefresh.Revision && _inputs.HideDistance == _settings.ResourceMarkerHideDistanceMeters.Value && SharedMapReconciliationState.SameMarkers(_inputs.Portals, portals) && SharedMapReconciliationState.SameMarkers(_inputs.Resources, resources) && SharedMapReconciliationState.SameMarkers(_inputs.Dungeons, dungeons) && SharedMapReconciliationState.SameMarkers(_inputs.Runestones, runestones) && SharedMapReconciliationState.SameMarkers(_inputs.Spawners, spawners) && SharedMapReconciliationState.SameMarkers(_inputs.Structures, structures))
      return _inputs;
    return _inputs = new(_exploration.ExploredPixels, _pinState.Revision, _pinAdministration.Removals.Revision,
      _portalRefresh.Revision, _settings.ResourceMarkerHideDistanceMeters.Value, portals, resources, dungeons, runestones, spawners, structures);
  }

  /// <summary>
  /// ORs together the category bit of each enabled sync setting, looked up by the setting's name.
  /// Disabled settings add 0, so 0 means no category is synced.
  /// </summary>
  internal int LocalCategories
  {
    get
    {
      return (_settings.DungeonMarkerSync.Value ? SharedMapPersonalMarkers.Category(nameof(_settings.DungeonMarkerSync)) : 0)
        | (_settings.SpawnerMarkerSync.Value ? SharedMapPersonalMarkers.Category(nameof(_settings.SpawnerMarkerSync)) : 0)
        | (_settings.PortalMarkerSync.Value ? SharedMapPersonalMarkers.Category(nameof(_settings.PortalMarkerSync)) : 0)
        | (_settings.ResourceMarkerSync.Value ? SharedMapPersonalMarkers.Category(nameof(_settings.ResourceMarkerSync)) : 0)
        | (_settings.RunestoneMarkerSync.Value ? SharedMapPersonalMarkers.Category(nameof(_settings.RunestoneMarkerSync)) : 0)
        | (_settings.DvergrGuardTowerMarkerSync.Value ? SharedMapPersonalMarkers.Category(nameof(_settings.DvergrGuardTowerMarkerSync)) : 0)
        | (_settings.DvergrLighthouseMarkerSync.Value ? SharedMapPersonalMarkers.Category(nameof(_settings.DvergrLighthouseMarkerSync)) : 0)
        | (_settings.DvergrExcavationMarkerSync.Value ? SharedMapPersonalMarkers.Category(nameof(_settings.DvergrExcavationMarkerSync)) : 0)
        | (_settings.FulingVillageMarkerSync.Value ? SharedMapPersonalMarkers.Category(nameof(_settings.FulingVillageMarkerSync)) : 0)
        | (_settings.OtherStructureMarkerSync.Value ? SharedMapPersonalMarkers.Category(nameof(_settings.OtherStructureMarkerSync)) : 0);
    }
  }
  /// <summary>
  /// A tuple that changes when any rule sent to clients changes. The pin revision only counts while
  /// removal rules exist, and the hidden set takes part through its reference, which
  /// BuildPersonalMarkers replaces only on a real change.
  /// </summary>
  internal (long, long, int, int, object, object, object) LocalPolicyVersion =>
    (_pinAdministration.Removals.Revision, _pinAdministration.Removals.Ids.Any() ? _pinState.Revision : 0, _personalSpawners?.RetiredIds.Count ?? 0,
      LocalCategories, _portals.Aliases, _resources?.Aliases, _hiddenPublications);

  /// <summary>
  /// Yields old-to-new marker key pairs. Portal aliases are keyed under owner long.MinValue and
  /// resource aliases under long.MinValue + 1, the same owner BuildPersonalMarkers uses for
  /// resources.
  /// </summary>
  internal IEnumerable<(string, string)> LocalAliases()
  {
    foreach (var alias in _portals.Aliases)
      yield return (SharedMapPinState.MarkerKey(SharedMapTableData.PortalOwner, alias.Key), SharedMapPinState.MarkerKey(SharedMapTableData.PortalOwner, alias.Value));
    if (_resources is not null)
      foreach (var alias in _resources.Aliases)
        yield return (SharedMapPinState.MarkerKey(SharedMapTableData.ResourceOwner, alias.Key), SharedMapPinState.MarkerKey(SharedMapTableData.ResourceOwner, alias.Value));
  }

  /// <summary>
  /// Yields every key clients must drop: hidden publications, each removal rule followed by every
  /// key issued under it, and each retired spawner id keyed under owner long.MinValue + 4.
  /// </summary>
  internal IEnumerable<string> LocalExclusions()
  {
    foreach (string publication in _hiddenPublications)
      yield return publication;
    foreach (string rule in _pinAdministration.Removals.Ids)
    {
      yield return rule;
      foreach (string publication in _pinState.IssuedKeys(rule))
        yield return publication;
    }
    if (_personalSpawners is not null)
      foreach (string rule in _personalSpawners.RetiredIds)
        yield return SharedMapPinState.MarkerKey(SharedMapTableData.SpawnerOwner, rule);
  }

  /// <summary>
  /// Returns null unless the controller is running, so nothing is sent while it is stopped.
  /// </summary>
  internal byte[] LocalPolicy(int token) => Running ? _delivery.Policy(token) : null;
  internal float PersonalRadius => _exploration.Radius;
  /// <summary>
  /// Snapshots are only produced on player-hosted sessions that are running.
  /// </summary>
  internal byte[] LocalMarkers(long profile, int request, Vector3 position) => PlayerHosted && Running ? _delivery.Snapshot(profile, request, position) : null;
  internal SharedMapReconciliationState PersonalInputs() => Inputs();
  /// <summary>
  /// An iterator that yields true between small steps, so the caller can spread the work over
  /// frames. It must be enumerated to the end before result and the hidden set are complete.
  /// GenerateMarkers first builds the published pins, applying removal rules and PublishPin, and
  /// records each pin's identity. Each pin is then wrapped as a personal marker keyed by owner and
  /// identity. Finally, resource and dungeon markers that produced no visible pin are collected as
  /// hidden publications.
  /// </summary>
  internal IEnumerable<bool> BuildPersonalMarkers(SharedMapReconciliationState state, List<SharedMapPersonalMarker> result)
  {
    var rows = new List<MapPin>();
    var ids = new Dictionary<MapPin, string>();
    foreach (bool work in SharedMapTableData.GenerateMarkers(state.Portals, state.Resources, new SharedMapDungeonPins(state.Dungeons).Markers, state.Runestones, state.Spawners, state.Structures, _pinAdministration.Removals.Contains, PublishPin, rows, state.HideDistance, (pin, id) => ids.Add(pin, id)))
      yield return work;
    // Over 8192 rows it throws before anything is added to result.
    if (rows.Count > SharedMapPersonalMarkers.Maximum) throw new InvalidDataException("Too many personal marker publications.");
    int count = 0;
    foreach (var pin in rows)
    {
      // (count++ & 15) == 0 yields at counts 0, 16, 32, and so on, so it pauses once before the
      // first item and then every 16 items. The count carries on into the loop below.
      if ((count++ & 15) == 0) yield return true;
      result.Add(new(SharedMapPinState.MarkerKey(pin.Owner, ids[pin]), pin));
    }
    // Owner and identity pairs that produced a pin. The loop below checks the resource (+1) and
    // dungeon (+2) families against them.
    var visible = new HashSet<(long, string)>(rows.Select(pin => (pin.Owner, ids[pin])));
    var hidden = new HashSet<string>();
    foreach (var family in new[] { (SharedMapTableData.ResourceOwner, state.Resources), (SharedMapTableData.DungeonOwner, state.Dungeons) })
      foreach (var marker in family.Item2)
      {
        if ((count++ & 15) == 0) yield return true;
        if (!visible.Contains((family.Item1, marker.Identity))) hidden.Add(SharedMapPinState.MarkerKey(family.Item1, marker.Identity));
      }
    // The set is swapped only when its contents differ, which keeps LocalPolicyVersion stable
    // across builds that change nothing.
    if (!_hiddenPublications.SetEquals(hidden)) _hiddenPublications = hidden;
  }

  internal bool PlayerHosted => _module.PlayerHosted;
  internal bool AllowsPlayerWrites => _settings.AllowPlayerMapWrites.Value;

  /// <summary>
  /// Requires this to be Active, the module active with no failed callback, the same ZDOMan as at
  /// construction, and joined players; a null presence answer counts as no. The session role must
  /// also match the mode: a player-hosted controller needs a player-hosted session, and otherwise a
  /// dedicated server.
  /// </summary>
  internal bool Running =>
    Active == this && _module.IsActive && !_module.CallbackFailed && _manager == ZDOMan.instance && _presence.HasJoinedPlayers == true
    && (PlayerHosted ? WorldSession.IsPlayerHosted(WorldSession.Identify(ZNet.instance)) : WorldSession.Identify(ZNet.instance) == WorldSessionRole.DedicatedServer);

  /// <summary>
  /// Optional trackers are built only when their sync setting is on and their store is given. The
  /// resource tracker also needs routedMessages and throws without it. Pin administration gets a
  /// callback that runs Reconcile with reason "selected_pin_cleanup". Nothing is registered until
  /// Install.
  /// </summary>
  public SharedMapController(SharedMap module, SharedMapSettings settings, IPlayerPresence presence, SharedMapExploration exploration, SharedMapMarkerRefresh portalRefresh, BepInEx.Logging.ManualLogSource logger, SharedMapResourceStore resourceStore = null, SharedMapMarkerRefresh resourceRefresh = null, PlayerRoutedMessages routedMessages = null, SharedMapDungeonStore dungeonStore = null, SharedMapPinState pinState = null, SharedMapLandmarkStore runestones = null, SharedMapLandmarkStore spawners = null, SharedMapLandmarkStore structures = null, ProcessingTiming timing = null)
  {
    _module = module;
    _settings = settings;
    _presence = presence;
    _exploration = exploration;
    _timing = timing;
    // Each adaptive operation gets a per-slice item limit. Table prepare is limited to one, so
    // each slice starts at most one table.
    _actorWork = Operation("sample_players", 64);
    _tableDiscovery = Operation("table_discovery", 1);
    _resourceWork = Operation("resource_candidates", 256);
    _dungeonWork = Operation("dungeon_candidates", 256);
    _landmarkWork = Operation("landmark_candidates", 256);
    _prepareTable = Operation("table_prepare", 1);
    _advanceTable = Operation("table_work", 64);
    _manager = ZDOMan.instance;
    _pinAdministration = new(_manager, exploration.Size, module.StoreDirectory, ZNet.instance.GetWorldUID(), logger, () => settings.MaxTablesPerPass.Value, table => Reconcile(table, "selected_pin_cleanup"));
    _portals = new(_manager, exploration);
    _portalRefresh = portalRefresh;
    _diagnostics = new(logger, settings.DebugLogging, () => settings.PinDebugNameFilter.Value);
    // A pin state is created from the store directory and world id when none is passed in.
    _pinState = pinState ?? new(module.StoreDirectory, ZNet.instance.GetWorldUID(),
      (key, pin, reason) => _diagnostics.PinStateChanged(key, pin, reason));
    _diagnostics.ProgressReady(settings.DungeonLootProgress.Value, settings.SharePinCheckmarks.Value, settings.AllowPlayerMapWrites.Value);
    if (settings.ResourceMarkerSync.Value && resourceStore is not null && resourceRefresh is not null)
      _resources = new(_manager, resourceStore, resourceRefresh, exploration, settings, _diagnostics, Fail, presence, routedMessages ?? throw new InvalidOperationException("SharedMap resource discovery requires shared player message observations."));
    if (settings.DungeonMarkerSync.Value && dungeonStore is not null)
      _dungeons = new(_manager, dungeonStore, exploration, settings, _diagnostics);
    if (settings.RunestoneMarkerSync.Value || settings.SpawnerMarkerSync.Value || settings.StructureMarkersEnabled)
      _landmarks = new(_manager, runestones, spawners, structures, exploration, settings, _diagnostics, Fail);
    _personalSpawners = spawners;
    _delivery = new(this, presence, logger, () => settings.DebugLogging.Enabled);
    _tableCandidates = WorldObjectProvider.Current.Subscribe("SharedMap tables", IsTable, ScanKind.Nearby);

    // All operations share the logger, the debug switch and the "SharedMap" group, and differ only
    // in name and limit.
    AdaptiveOperation Operation(string name, int limit) => new(logger, settings.DebugLogging, "SharedMap", name, limit, 2d, null);
  }

  private static bool IsTable(ZDO record) => record.GetPrefab() == TablePrefab;

  /// <summary>
  /// Refuses to run while another controller is active. Portals are refreshed before Active is set.
  /// If any sub-install throws, Dispose undoes everything, including clearing Active, and the error
  /// is rethrown.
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

  internal ZNetPeer ReadyPeer(ZRpc rpc) => PlayerPeerLookup.Ready(_presence.Peers, rpc);
  internal bool KnownPillar(ZDOID id) => _resources?.KnownPillar(id) ?? false;
  internal void PillarLeaving(ZDO record) => _resources?.PillarLeaving(record);
  internal float ResourceHealthBaseline(ZDO zdo) => _resources?.HealthBaseline(zdo) ?? float.NaN;
  /// <summary>
  /// Resource records are not observed while a battle is active, or when resource sync is off.
  /// </summary>
  internal bool ObservesResourceRecord(int prefab) => !ModuleScheduler.Current.Battle.Active && (_resources?.Observes(prefab) ?? false);
  internal void AcceptedResourceRecord(ZDO zdo, MapReplicationSnapshot before) => _resources?.Accepted(zdo, before);
  internal void NativeMiningAction(ZDOID target, string method, object[] parameters) => _resources?.NativeMiningAction(target, method, parameters);

  /// <summary>
  /// On player-hosted sessions the failure is deferred through FailAfterCallback; on a dedicated
  /// server the module fails at once.
  /// </summary>
  internal void Fail(Exception error)
  {
    if (PlayerHosted) _module.FailAfterCallback(error);
    else _module.Fail(error);
  }

  /// <summary>
  /// The same reference, including two nulls, counts as equal, and a single null never does.
  /// Otherwise the arrays are compared byte by byte.
  /// </summary>
  internal static bool Equal(byte[] left, byte[] right) => left == right || left is not null && right is not null && left.AsSpan().SequenceEqual(right);

  /// <summary>
  /// Exception types treated as a malformed table payload. Any other exception propagates.
  /// </summary>
  private static bool PayloadError(Exception error) => error is IOException or InvalidDataException or DecoderFallbackException or ArgumentException;

  /// <summary>
  /// The peer must be ready and have a character before its character record is checked.
  /// </summary>
  internal static bool TryCharacter(ZNetPeer peer, out Vector3 position, bool allowInterior = false)
  {
    position = default;
    return peer.IsReady() && !peer.m_characterID.IsNone() && TryCharacter(new WorldActor(peer.m_uid, peer.m_characterID), out position, allowInterior);
  }

  /// <summary>
  /// Rejects a missing record, a health value that is missing (read as NaN), not finite or at most
  /// zero, a dead flag, or a non-finite position. Interior positions are also rejected unless
  /// allowInterior is set.
  /// </summary>
  private static bool TryCharacter(WorldActor identity, out Vector3 position, bool allowInterior = false)
  {
    position = default;
    var record = WorldActors.Resolve(identity);
    if (record is null) return false;
    float health = record.GetFloat(ZDOVars.s_health, float.NaN);
    if (!SharedMapExploration.Finite(health) || health <= 0 || record.GetBool(ZDOVars.s_dead)) return false;
    position = record.GetPosition();
    return SharedMapExploration.Finite(position.x) && SharedMapExploration.Finite(position.y) && SharedMapExploration.Finite(position.z)
      && (allowInterior || !Character.InInterior(position));
  }

  /// <summary>
  /// While set, Tick only advances work already in flight, and Reconcile refuses everything except
  /// native reads.
  /// </summary>
  internal bool HoldNewWork { get; set; }
  /// <summary>
  /// True when no reconciliation is in flight, even if tables are still queued.
  /// </summary>
  internal bool Idle => _tableWork is null;

  /// <summary>
  /// Drops in-flight table work only while new work is held. The sample list is always cleared, so
  /// sampling reads fresh actors when it resumes.
  /// </summary>
  internal void PauseBackground()
  {
    if (HoldNewWork && _tableWork is not null) CancelTableWork();
    _sampleActors.Clear();
    _sampleCursor = 0;
  }

  public void Tick(float now)
  {
    // Queue progress is reported even when not running, so stalls stay visible.
    if (!_settings.DebugLogging.Suppressed)
      PerformanceStages.ArrivalProgress("SharedMap.tables", now, _tableQueue.Count, _tableWork is not null);
    if (!Running) return;
    // While held, only the current reconciliation keeps advancing. No queueing, sampling or
    // tracker work starts.
    if (HoldNewWork)
    {
      if (_tableWork is not null) TickTableWork(now);
      return;
    }
    // Delivery and pin administration share one batch, so their diagnostic counts are reported
    // together.
    BeginBatch();
    try
    {
      _delivery.Tick(now);
      _pinAdministration.Tick(now);
    }
    finally { EndBatch(); }
    TickTableWork(now);
    // The actor list is only re-read after the previous list is used up and the sampling interval
    // has come round.
    if (_sampleCursor >= _sampleActors.Count && ModuleScheduler.Current.Due(this, "sampling", now, _exploration.Interval))
    {
      WorldActors.Read(_presence, _sampleActors);
      _sampleCursor = 0;
    }
    if (_sampleCursor < _sampleActors.Count && _actorWork.Due(this, now, 0f))
    {
      using ProcessingTiming.StageScope stage = _timing?.MeasureStage("sampling") ?? default;
      using AdaptiveOperation operation = _actorWork.Begin(now);
      // Take bounds how many actors one slice handles; the rest continue on later ticks from
      // _sampleCursor.
      while (_sampleCursor < _sampleActors.Count && operation.Take())
      {
        WorldActor identity = _sampleActors[_sampleCursor++];
        if (WorldActors.IsCurrent(_presence, identity) && TryCharacter(identity, out Vector3 position, true))
          SampleCharacter(identity.Owner, position, now, !PlayerHosted || identity.Owner != ZDOMan.GetSessionID());
      }
    }
    // Each tracker runs in its own adaptive slice, so a heavy tracker cannot use up the others'
    // time.
    if (_resources is not null && _resourceWork.Due(this, now, 0.03f))
    {
      using ProcessingTiming.StageScope stage = _timing?.MeasureStage("resources") ?? default;
      using AdaptiveOperation operation = _resourceWork.Begin(now);
      _resources.Tick(now, operation);
    }
    if (_dungeons is not null && _dungeonWork.Due(this, now, 0.03f))
    {
      using ProcessingTiming.StageScope stage = _timing?.MeasureStage("dungeons") ?? default;
      using AdaptiveOperation operation = _dungeonWork.Begin(now);
      _dungeons.Tick(now, operation);
    }
    if (_dungeons is not null && ModuleScheduler.Current.Due(this, "dungeon_loot", now, 0.03f))
    {
      using ProcessingTiming.StageScope stage = _timing?.MeasureStage("dungeon_loot") ?? default;
      _dungeons.TickLoot(now);
    }
    if (_landmarks is not null && _landmarkWork.Due(this, now, 0.03f))
    {
      using ProcessingTiming.StageScope stage = _timing?.MeasureStage("landmarks") ?? default;
      using AdaptiveOperation operation = _landmarkWork.Begin(now);
      _landmarks.Tick(now, operation);
    }
    // Everything below runs only once per table interval.
    if (!_tableDiscovery.Due(this, now, _settings.TableIntervalSeconds.Value)) return;
    using AdaptiveOperation discovery = _tableDiscovery.Begin(now);
    discovery.Count(1, 0);
    using ProcessingTiming.StageScope tableStage = _timing?.MeasureStage("tables") ?? default;
    if (_settings.PortalMarkerSync.Value)
      _portals.Refresh();
    CollectTables(out int usablePlayers);
    BeginBatch();
    try
    {
      // Brings the cursor back into range after the table count has dropped.
      if (_tables.Count > 0)
        _cursor %= _tables.Count;
      int added = 0;
      // The queue is only filled when idle and empty, so passes never stack up. Up to
      // MaxTablesPerPass tables are taken from the cursor onward, wrapping. Example: 5 tables,
      // cursor 3, limit 3 queues tables 3, 4 and 0 and leaves the cursor at 1.
      if (_tableWork is null && _tableQueue.Count == 0)
        for (; added < _tables.Count && added < _settings.MaxTablesPerPass.Value; ++added)
        {
          ZDO table = _tables[_cursor];
          _cursor = (_cursor + 1) % _tables.Count;
          _tableQueue.Enqueue(table.m_uid);
        }
      _diagnostics.Report(now, _exploration, usablePlayers, _tables.Count, added,
        _settings.PortalMarkerSync.Value, PortalPins().Count, _playerPixels, _tablePixels);
      _resources?.Report(now);
      _dungeons?.Report(now);
      _landmarks?.Report();
    }
    finally { EndBatch(); }
  }


  /// <summary>
  /// Counts the host's own reveal on player-hosted sessions. It is ignored during battle or hold,
  /// when the radius is not the configured exploration radius, when the local character fails its
  /// checks, or when the point is not finite or inside an interior.
  /// </summary>
  internal void NativeExploration(Vector3 point, float radius)
  {
    if (ModuleScheduler.Current.Battle.Active)
      return;
    if (!PlayerHosted || HoldNewWork || radius != _exploration.Radius || !WorldActors.TryLocal(out WorldActor identity)
      || !TryCharacter(identity, out _, false) || !PlayerWorldScope.Finite(point) || Character.InInterior(point))
      return;
    _playerPixels += _exploration.Reveal(point.x, point.z);
  }

  /// <summary>
  /// Interior positions only feed dungeon interior sampling. Outdoor positions reveal exploration
  /// when asked to, then feed the resource, dungeon and landmark trackers.
  /// </summary>
  private void SampleCharacter(long owner, Vector3 position, float now, bool reveal = true)
  {
    if (Character.InInterior(position))
    {
      _dungeons?.SampleInterior(position, owner, now);
      return;
    }
    if (reveal)
      _playerPixels += _exploration.Reveal(position.x, position.z);
    _resources?.Sample(owner, position);
    _dungeons?.Sample(position);
    _landmarks?.Sample(owner, position);
  }

  /// <summary>
  /// Drops in-flight work and the whole cache, so every table is merged again under the new
  /// settings.
  /// </summary>
  internal void SwitchesChanged(bool refreshPortals)
  {
    CancelTableWork();
    _reconciled.Clear();
    _reconciledBytes = 0;
    if (refreshPortals)
      _portals.Refresh();
  }

  /// <summary>
  /// Fields are cleared before the work is disposed, so the controller is idle even if disposal
  /// throws.
  /// </summary>
  private void CancelTableWork()
  {
    SharedMapTableData.Reconciliation work = _tableWork;
    _tableWork = null;
    _tableId = ZDOID.None;
    _tableSource = null;
    _tableInputs = null;
    if (work is IDisposable disposable)
      disposable.Dispose();
  }

  /// <summary>
  /// Works in two phases, each with its own operation: prepare dequeues one table and starts work,
  /// and advance continues it. A tick runs only one of them.
  /// </summary>
  private void TickTableWork(float now)
  {
    if (_tableWork is null && _tableQueue.Count == 0)
      return;
    AdaptiveOperation task = _tableWork is null ? _prepareTable : _advanceTable;
    if (!task.Due(this, now, 0.03f)) return;
    using AdaptiveOperation operation = task.Begin(now);
    if (_tableWork is null)
    {
      // A record that is gone, invalid or no longer a table is dropped without further work.
      ZDO table = _manager.GetZDO(_tableQueue.Dequeue());
      if (table is null || !table.IsValid() || table.GetPrefab() != TablePrefab)
        return;
      byte[] candidate = table.GetByteArray(ZDOVars.s_data);
      operation.Count(1, candidate?.Length ?? 0);
      var inputs = Inputs();
      // Skipped when the cache shows the same bytes already reconciled under equal inputs.
      if (_reconciled.TryGetValue(table.m_uid, out var prior) && Equal(candidate, prior.Payload) && inputs.Same(prior.Inputs))
        return;
      // Payloads over 2 MiB are reported as invalid and never decoded.
      if (candidate is not null && candidate.Length > SharedMapTableData.MaximumCompressedBytes)
      {
        _diagnostics.InvalidTables(now, 1, false);
        return;
      }
      _tablePillarRevision = _resources?.PillarRevision ?? 0;
      _tableId = table.m_uid;
      _tableSource = candidate;
      _tableInputs = inputs;
      _tablePinRevision = _pinState.Revision;
      // Obsolete portal pins reported during the merge are passed to the portal refresh so later
      // publications avoid them.
      _tableWork = new(_exploration, _tableSource, inputs, _settings.PortalMarkerSync.Value,
        (name, type, owner, x, z, obsolete) =>
        {
          if (obsolete) _portalRefresh.AvoidObsoletePin(name, x, z);
          _diagnostics.PortalPinConflict(name, type, owner, x, z, obsolete);
        }, _pinAdministration.Removals.Contains, PublishPin, _diagnostics.DungeonPinCleanup);
      // Keeps the work's own copy of the source, so later comparisons and caching use the same
      // bytes the work decoded.
      _tableSource = _tableWork.Source;
      return;
    }
    ZDO live = _manager.GetZDO(_tableId);
    // Cancels when anything the work depends on has moved: the pillar revision, the record itself
    // or its bytes, the pin revision, the removal rules, the portal publications or the hide
    // distance. The next pass queues the table again.
    if (_tablePillarRevision != (_resources?.PillarRevision ?? 0) || live is null || !live.IsValid() || live.GetPrefab() != TablePrefab || !_tableWork.SourceMatches(live.GetByteArray(ZDOVars.s_data)) || _pinState.Revision != _tablePinRevision
      || _pinAdministration.Removals.Revision != _tableInputs.Removals
      || _portalRefresh.Revision != _tableInputs.PortalPublications
      || _settings.ResourceMarkerHideDistanceMeters.Value != _tableInputs.HideDistance)
    {
      CancelTableWork();
      return;
    }
    // The pixel delta is added in finally, so exploration imported before a failure still counts.
    int beforePixels = _exploration.ExploredPixels;
    bool done;
    try { done = _tableWork.Advance(operation); }
    catch (Exception error) when (PayloadError(error))
    {
      CancelTableWork();
      _diagnostics.InvalidTables(now, 1, false);
      return;
    }
    finally { _tablePixels += _exploration.ExploredPixels - beforePixels; }
    // Advance may publish pins itself and raise the pin revision. Capturing it again here keeps
    // those changes from cancelling the next slice.
    _tablePinRevision = _pinState.Revision;
    if (!done) return;
    // Publishes only if the live bytes still allow it and the portal and removal revisions are
    // unchanged. A null Output means nothing changed: the source is cached and its keys published,
    // but nothing is written.
    if (_tableWork.CanPublish(live.GetByteArray(ZDOVars.s_data)) && _portalRefresh.Revision == _tableInputs.PortalPublications && _pinAdministration.Removals.Revision == _tableInputs.Removals)
    {
      var normalized = _tableWork.Output;
      RememberReconciliation(_tableId, normalized ?? _tableSource, _tableInputs);
      SharedMapTableKeys.Publish(live, normalized ?? _tableSource, _tableWork.Normalized?.SourceKeys);
      if (normalized is not null)
        SharedMapPatches.Write(live, normalized);
      if (normalized is not null)
        _diagnostics.PinChanges(_exploration.Size, live.m_uid, live.DataRevision, _tableSource,
          live.GetByteArray(ZDOVars.s_data), "nearby_reconciliation", default, "", _tableWork.Decoded, _tableWork.Normalized, true, _module?.DeferPinDiagnostics(live.GetPosition()) == true);
      if (normalized is not null)
        RecordChange(live.m_uid, _tableWork.RemovedDeaths, "nearby_reconciliation", live.DataRevision);
    }
    // Work always ends here, whether it was published or not.
    CancelTableWork();
  }

  /// <summary>
  /// Removes any earlier entry and its bytes first. A payload larger than the budget is not cached.
  /// At 64 entries, or when the budget would be exceeded, the whole cache is cleared before
  /// storing. Example: 15 MiB held plus a 2 MiB payload clears the cache, leaving 2 MiB. A clone is
  /// stored so later changes to the array don't affect comparisons.
  /// </summary>
  private void RememberReconciliation(ZDOID id, byte[] payload, SharedMapReconciliationState inputs)
  {
    int length = payload?.Length ?? 0;
    if (_reconciled.TryGetValue(id, out var prior))
    {
      _reconciledBytes -= prior.Payload?.Length ?? 0;
      _reconciled.Remove(id);
    }
    if (length > ReconciliationBytes)
      return;
    if (_reconciled.Count >= 64 || _reconciledBytes + length > ReconciliationBytes)
    {
      _reconciled.Clear();
      _reconciledBytes = 0;
    }
    _reconciled[id] = (payload is null ? null : (byte[])payload.Clone(), inputs);
    _reconciledBytes += length;
  }

  internal byte[] Normalize(byte[] incoming, byte[] previous, out int removedDeaths)
  {
    return NormalizeWithKeys(incoming, previous, out removedDeaths, null);
  }

  /// <summary>
  /// With player writes off, any difference counts as a rejected write. Player-hosted sessions keep
  /// previous, and dedicated servers return previous merged again. With writes on, previous is
  /// imported into exploration first, so its explored area survives. The incoming table is then
  /// merged, its checkmarks are accepted into pin state, and it is merged again. A malformed
  /// incoming payload returns previous and counts as rejected.
  /// </summary>
  internal byte[] NormalizeWithKeys(byte[] incoming, byte[] previous, out int removedDeaths,
    Action<SharedMapTableData.ValidatedTable> output)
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
      // MergeTable returns null when nothing changed, and previous is then kept as is.
      try { return MergeTable(previous, out removedDeaths, null, output) ?? previous; }
      catch (Exception error) when (PayloadError(error)) { removedDeaths = 0; return previous; }
    }
    if (PlayerHosted && incoming is null)
    {
      removedDeaths = 0;
      return previous;
    }
    SharedMapTableData.ValidatedTable previousTable = null;
    // If previous is malformed, its import is skipped and previousTable stays null, so no previous pins
    // are passed to Accept below.
    if (previous is not null && !Equal(previous, incoming))
      try { int before = _exploration.ExploredPixels; previousTable = SharedMapTableData.Decode(_exploration.Size, previous); SharedMapTableData.ImportValidated(_exploration, previousTable); _tablePixels += _exploration.ExploredPixels - before; }
      catch (Exception error) when (PayloadError(error)) { }
    try
    {
      SharedMapTableData.ValidatedTable exportedAccepted = null;
      var decoded = SharedMapTableData.Decode(_exploration.Size, incoming);
      var value = MergeTable(incoming, out removedDeaths, decoded, table => exportedAccepted = table) ?? incoming;
      if (!Equal(incoming, previous))
      {
        var incomingPins = SharedMapTableData.ReadValidatedPins(_exploration.Size, decoded, false);
        IReadOnlyList<MapPin> previousPins;
        try { previousPins = SharedMapTableData.ReadValidatedPins(_exploration.Size, previousTable, false); }
        catch (Exception error) when (PayloadError(error)) { previousPins = []; }
        // Accept compares incoming pins with the previously stored ones and returns how many
        // checkmark changes it observed.
        int observed = _pinState.Accept(incomingPins, previousPins, _settings.SharePinCheckmarks.Value);
        if (_batchDepth > 0) _acceptedChecks += observed;
        else _diagnostics.CheckmarksAccepted(observed);
        // Merged again so pin state changes made by Accept reach the output. The first result is
        // kept if this merge reports no change.
        value = MergeTable(incoming, out removedDeaths, decoded, table => exportedAccepted = table) ?? value;
      }
      // The key callback receives the validated table from the last merge that produced one.
      if (exportedAccepted is not null && output is not null) output(exportedAccepted);
      return value;
    }
    catch (Exception error) when (PayloadError(error))
    {
      removedDeaths = 0;
      if (_batchDepth > 0) _rejectedIncoming++;
      else _diagnostics.InvalidTables(Time.unscaledTime, 1, true);
      return previous;
    }
  }

  /// <summary>
  /// Handles a client write that has already been applied to the record. The previous keys are
  /// restored, the data is normalized and written back if it differs, and two diffs are logged: the
  /// received change and the server's normalization. If normalization throws, the previous payload
  /// is written back before rethrowing, so the record is never left with unchecked data.
  /// </summary>
  internal void Incoming(ZDO table, TableMapSnapshot snapshot)
  {
    using var span = PerformanceStages.Measure("SharedMap", "incoming_table",
      bytes: table.GetByteArray(ZDOVars.s_data)?.Length ?? 0);
    if (!Running || table.GetPrefab() != TablePrefab)
      return;
    byte[] value = table.GetByteArray(ZDOVars.s_data);
    SharedMapTableKeys.Restore(table, snapshot.PreviousKeys);
    // On player-hosted sessions an unchanged write is ignored entirely.
    if (PlayerHosted && Equal(value, snapshot.Previous)) return;
    byte[] normalized;
    int removed;
    try { normalized = NormalizeWithKeys(value, snapshot.Previous, out removed, output => snapshot.SourceKeys = output.SourceKeys); }
    catch { SharedMapPatches.Write(table, snapshot.Previous); throw; }
    SharedMapTableKeys.Publish(table, normalized, snapshot.SourceKeys);
    if (!Equal(value, normalized))
      SharedMapPatches.Write(table, normalized);
    // Read again after the writes to get the final stored bytes for the diffs and the change
    // check.
    byte[] stored = table.GetByteArray(ZDOVars.s_data);
    _diagnostics.PinChanges(_exploration.Size, table.m_uid, table.DataRevision, snapshot.Previous,
      value, "received_update",
      snapshot.SenderPeer, snapshot.SenderName, null, null, false, _module?.DeferPinDiagnostics(table.GetPosition()) == true);
    _diagnostics.PinChanges(_exploration.Size, table.m_uid, table.DataRevision, value,
      stored, "server_normalization", snapshot.SenderPeer, snapshot.SenderName, null, null, false,
      _module?.DeferPinDiagnostics(table.GetPosition()) == true);
    // Counted as a change only when the final bytes differ from what was stored before the write.
    if (!Equal(snapshot.Previous, stored))
      RecordChange(table.m_uid, removed, "accepted_client_update", table.DataRevision);
  }

  /// <summary>
  /// The record already holds normalized data. This only publishes its keys and logs the received
  /// and normalized diffs.
  /// </summary>
  internal void AcceptedServerWrite(ZDO table, TableMapSnapshot snapshot)
  {
    byte[] normalized = table.GetByteArray(ZDOVars.s_data);
    SharedMapTableKeys.Publish(table, normalized, snapshot.SourceKeys);
    _diagnostics.PinChanges(_exploration.Size, table.m_uid, table.DataRevision, snapshot.Previous,
      snapshot.Received, "server_local_input", snapshot.SenderPeer, snapshot.SenderName, null, null, false,
      _module?.DeferPinDiagnostics(table.GetPosition()) == true);
    _diagnostics.PinChanges(_exploration.Size, table.m_uid, table.DataRevision, snapshot.Received,
      normalized, "server_normalization", snapshot.SenderPeer, snapshot.SenderName, null, null, false,
      _module?.DeferPinDiagnostics(table.GetPosition()) == true);
    if (!Equal(snapshot.Previous, normalized))
      RecordChange(table.m_uid, snapshot.RemovedDeaths, "server_map_field_write", table.DataRevision);
  }

  /// <summary>
  /// A synchronous full merge. Incremental work on the same table is cancelled first, so the two
  /// never both write. It returns true when the table is handled, including a cache hit or no
  /// change, and false when it is refused or its payload is malformed. nativeRead bypasses the
  /// hold.
  /// </summary>
  internal bool Reconcile(ZDO table, string reason = "nearby_reconciliation", bool nativeRead = false)
  {
    using var span = PerformanceStages.Measure("SharedMap", "table_reconcile",
      bytes: table.GetByteArray(ZDOVars.s_data)?.Length ?? 0);
    if ((!nativeRead && HoldNewWork) || !Running || !table.IsValid() || table.GetPrefab() != TablePrefab)
      return false;
    if (_tableWork is not null && _tableId == table.m_uid)
      CancelTableWork();
    byte[] existing = table.GetByteArray(ZDOVars.s_data);
    var inputs = Inputs();
    if (_reconciled.TryGetValue(table.m_uid, out var prior) && Equal(existing, prior.Payload) && inputs.Same(prior.Inputs))
      return true;
    SharedMapTableData.ValidatedTable decoded = null;
    SharedMapTableData.ValidatedTable normalizedTable = null;
    byte[] normalized;
    int removed;
    try
    {
      decoded = SharedMapTableData.Decode(_exploration.Size, existing);
      normalized = MergeTable(existing, out removed, decoded, value => normalizedTable = value);
    }
    catch (Exception error) when (PayloadError(error))
    {
      if (_batchDepth > 0) _invalidExisting++;
      else _diagnostics.InvalidTables(Time.unscaledTime, 1, false);
      return false;
    }
    SharedMapTableKeys.Publish(table, normalized ?? existing, normalizedTable?.SourceKeys);
    // The cache stores whatever is now current: the normalized bytes, or the existing ones when
    // nothing changed.
    RememberReconciliation(table.m_uid, normalized ?? existing, inputs);
    if (normalized is null) return true;
    // Read before writing so the diff has the old bytes.
    byte[] previous = table.GetByteArray(ZDOVars.s_data);
    SharedMapPatches.Write(table, normalized);
    if (normalizedTable is not null)
      _diagnostics.PinChanges(_exploration.Size, table.m_uid, table.DataRevision, previous,
        table.GetByteArray(ZDOVars.s_data), reason, default, "", decoded, normalizedTable, true,
        _module?.DeferPinDiagnostics(table.GetPosition()) == true);
    RecordChange(table.m_uid, removed, reason, table.DataRevision);
    return true;
  }

  /// <summary>
  /// Returns an empty list when portal sync is off. The cached Apply result is reused only when
  /// Read returned the very same list object and the refresh revision has not moved.
  /// </summary>
  private IReadOnlyList<MapMarker> PortalPins()
  {
    if (!_settings.PortalMarkerSync.Value) return [];
    var markers = _portals.Read(_settings.PortalClusterDistanceMeters.Value);
    IReadOnlyList<MapMarker> pins;
    if (ReferenceEquals(markers, _portalInput) && _portalPins is not null && _portalPinsRevision == _portalRefresh.Revision)
      pins = _portalPins;
    else
    {
      pins = _portalRefresh.Apply(markers);
      _portalInput = markers;
      _portalPins = pins;
      _portalPinsRevision = _portalRefresh.Revision;
    }
    _diagnostics.PortalCatalog(_portals.RegisteredCount, _portals.EligibleCount, pins, _settings.PortalClusterDistanceMeters.Value);
    return pins;
  }

  /// <summary>
  /// Merges a decoded table with every current marker source and returns null when nothing changes.
  /// If the conflict callback moved an obsolete portal pin, the portal pins have changed, so the
  /// merge is repeated with fresh pins and no callback, which avoids a loop. Pixels imported by the
  /// merges count toward the table total.
  /// </summary>
  private byte[] MergeTable(byte[] data, out int removed, SharedMapTableData.ValidatedTable decoded = null,
    Action<SharedMapTableData.ValidatedTable> validatedOutput = null)
  {
    decoded ??= SharedMapTableData.Decode(_exploration.Size, data);
    int before = _exploration.ExploredPixels;
    bool repositioned = false;
    byte[] value = SharedMapTableData.MergeValidated(_exploration, decoded, out removed, PortalPins(),
      _settings.PortalMarkerSync.Value, (name, type, owner, x, z, obsolete) =>
      {
        if (obsolete)
          repositioned |= _portalRefresh.AvoidObsoletePin(name, x, z);
        _diagnostics.PortalPinConflict(name, type, owner, x, z, obsolete);
      }, _resources?.Read() ?? [], _pinAdministration.Removals.Contains, _dungeons?.Read() ?? [], PublishPin,
      _landmarks?.Runestones() ?? [], _landmarks?.Spawners() ?? [], _diagnostics.DungeonPinCleanup,
      _settings.ResourceMarkerHideDistanceMeters.Value, validatedOutput, _landmarks?.Structures() ?? []);
    if (repositioned)
      value = SharedMapTableData.MergeValidated(_exploration, decoded, out removed, PortalPins(),
        _settings.PortalMarkerSync.Value, null, _resources?.Read() ?? [], _pinAdministration.Removals.Contains, _dungeons?.Read() ?? [], PublishPin,
        _landmarks?.Runestones() ?? [], _landmarks?.Spawners() ?? [], _diagnostics.DungeonPinCleanup,
        _settings.ResourceMarkerHideDistanceMeters.Value, validatedOutput, _landmarks?.Structures() ?? []);
    _tablePixels += _exploration.ExploredPixels - before;
    return value;
  }

  /// <summary>
  /// A pin with no identity that pin state has already adopted is dropped (null). Every other pin
  /// is published, with checkmark sharing as configured.
  /// </summary>
  private MapPin PublishPin(MapPin pin, string identity) => identity is null && _pinState.Adopted(pin) ? null : _pinState.Publish(pin, identity, _settings.SharePinCheckmarks.Value);

  /// <summary>
  /// Counters are reset only when the outermost batch opens.
  /// </summary>
  internal void BeginBatch()
  {
    if (_batchDepth++ == 0)
    {
      _changedTables.Clear();
      _removed = _invalidExisting = _rejectedIncoming = _rejectedPlayerWrites = _acceptedChecks = 0;
    }
  }

  internal void EndBatch()
  {
    // An EndBatch without a matching BeginBatch is ignored. Inner ends only reduce the depth.
    if (_batchDepth == 0 || --_batchDepth != 0) return;
    _diagnostics.Changed(_changedTables.Count, _removed);
    _diagnostics.InvalidTables(Time.unscaledTime, _invalidExisting, false);
    _diagnostics.InvalidTables(Time.unscaledTime, _rejectedIncoming, true);
    _diagnostics.PlayerWritesRejected(_rejectedPlayerWrites);
    _diagnostics.CheckmarksAccepted(_acceptedChecks);
    _acceptedChecks = 0;
    _changedTables.Clear();
    _removed = _invalidExisting = _rejectedIncoming = _rejectedPlayerWrites = 0;
  }

  /// <summary>
  /// Inside a batch, a table changed several times counts once, while removed deaths add up. The
  /// per-change log entry is always written.
  /// </summary>
  internal void RecordChange(ZDOID table, int removedDeaths, string reason = "server_map_field_write", uint? revision = null)
  {
    if (_batchDepth > 0)
    {
      _changedTables.Add(table);
      _removed += removedDeaths;
    }
    else
      _diagnostics.Changed(1, removedDeaths);
    _diagnostics.TableChanged(Time.unscaledTime, table, revision, reason);
  }

  /// <summary>
  /// Gathers tables near the host's character (player-hosted only) and near each peer's character.
  /// usablePlayers counts the characters that passed the checks.
  /// </summary>
  private void CollectTables(out int usablePlayers)
  {
    _tables.Clear();
    _seen.Clear();
    usablePlayers = 0;
    if (PlayerHosted && WorldActors.TryLocal(out WorldActor local) && TryCharacter(local, out Vector3 localPosition))
    {
      ++usablePlayers;
      // The host uses the synced simulation distance; each peer uses its own.
      CollectTablesAt(localPosition, ZNet.instance.GetSyncedSimulationDistance());
    }

    for (int i = 0; i < _presence.Peers.Count; ++i)
    {
      var peer = _presence.Peers[i];
      if (TryCharacter(peer, out Vector3 position))
      {
        ++usablePlayers;
        CollectTablesAt(position, peer.m_simulationDistance);
      }
    }
  }

  /// <summary>
  /// Keeps valid table records from the sector results, skips any already seen in this pass, and
  /// stops adding at MaximumCandidates.
  /// </summary>
  private void CollectTablesAt(Vector3 position, SimulationDistance distance)
  {
    _sector.Clear();
    _distant.Clear();
    _tableCandidates.Query(ZoneSystem.GetZone(position), distance, _sector, _distant);
    foreach (ZDO table in _sector)
      if (_tables.Count < MaximumCandidates && table.IsValid() && table.GetPrefab() == TablePrefab && _seen.Add(table.m_uid))
        _tables.Add(table);
  }

  /// <summary>
  /// Active is cleared first, so Running is false during teardown. The nested finally blocks
  /// dispose every sub-component even if an earlier one throws, and the last block resets all local
  /// state and queues.
  /// </summary>
  public void Dispose()
  {
    if (Active == this)
      Active = null;
    try
    {
      try
      {
        try
        {
          _resources?.Dispose();
        }
        finally
        {
          try
          {
            _dungeons?.Dispose();
          }
          finally
          {
            _landmarks?.Dispose();
          }
        }
      }
      finally
      {
        try
        {
          _pinAdministration.Dispose();
        }
        finally
        {
          _patches.Dispose();
        }
      }
    }
    finally { _delivery.Dispose(); CancelTableWork(); _tableQueue.Clear(); _tableCandidates.Dispose(); _reconciled.Clear(); _portalPins = _portalInput = null; _tables.Clear(); _sector.Clear(); _distant.Clear(); _seen.Clear(); _changedTables.Clear(); _batchDepth = 0; }
  }
}
