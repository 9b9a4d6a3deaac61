/*
 * Keeps a shared store of natural resource deposits up to date from the world's object records,
 * and turns that store into map markers. Records are observed in three ways: Sample inspects
 * eligible records around one player, MiningImpact infers silver discovery from mining hits, and
 * Tick works through the rest in stages. Tick first registers one Catalog entry per call, then
 * restores flametal pillars, then scans every record of each catalog prefab, but only observes
 * records in explored areas. The destruction callback hooked by Install retires deposits. Read
 * clusters the store into markers only when its inputs have changed, and Report drains the added
 * and retired counters.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using HarmonyLib;
using HeimKit.Features.SharedMap.Models;
using HeimKit.Core.Prefabs;
using HeimKit.Core.Players;
using HeimKit.Core.Scheduling;
using HeimKit.Core.World;
using UnityEngine;

namespace HeimKit.Features.SharedMap;

internal sealed class SharedMapResources : IDisposable
{
    /// <summary>
    /// Each entry is passed whole to SharedMapResourcePrefab.Read by Tick, one entry per call.
    /// Entries that Read rejects are collected and reported to diagnostics as unsupported once the
    /// last entry has been processed.
    /// </summary>
    internal static readonly (
        string Prefab,
        ResourceKind Kind,
        string Drop,
        string Successor
    )[] Catalog =
    [
        ( "rock4_copper", ResourceKind.Copper, "CopperOre", "rock4_copper_frac" ),
        ( "rock4_copper_frac", ResourceKind.Copper, "CopperOre", null ),
        ( "MineRock_Copper", ResourceKind.Copper, "CopperOre", null ),
        ( "MineRock_Tin", ResourceKind.Tin, "TinOre", null ),
        ( "silvervein", ResourceKind.Silver, "SilverOre", "silvervein_frac" ),
        ( "silvervein_frac", ResourceKind.Silver, "SilverOre", null ),
        ( "rock3_silver", ResourceKind.Silver, "SilverOre", "rock3_silver_frac" ),
        ( "rock3_silver_frac", ResourceKind.Silver, "SilverOre", null ),
        ( "MineRock_Obsidian", ResourceKind.Obsidian, "Obsidian", null ),
        ( "LeviathanLava", ResourceKind.FlametalPillar, "FlametalOreNew", null ),
        ( "MineRock_Meteorite", ResourceKind.Flametal, "FlametalOreNew", null ),
        ( "giant_ribs", ResourceKind.BlackMarble, "BlackMarble", "giant_ribs_frac" ),
        ( "giant_ribs_frac", ResourceKind.BlackMarble, "BlackMarble", null ),
        ( "giant_skull", ResourceKind.BlackMarble, "BlackMarble", "giant_skull_frac" ),
        ( "giant_skull_frac", ResourceKind.BlackMarble, "BlackMarble", null ),
        ( "giant_brain", ResourceKind.SoftTissue, "Softtissue", "giant_brain_frac" ),
        ( "giant_brain_frac", ResourceKind.SoftTissue, "Softtissue", null ),
        ( "YggdrasilRoot", ResourceKind.AncientRoot, "Sap", null )
    ];
    private readonly ZDOMan           _world;
    private readonly SharedMapFlametalPillars _pillars;
    private readonly SharedMapSilverDiscovery _silverDiscovery;
    private readonly SharedMapResourceStore _store;
    private readonly SharedMapMarkerRefresh _refresh;
    private readonly SharedMapExploration   _map;
    private readonly SharedMapSettings                        _settings;
    private readonly SharedMapDiagnostics     _diagnostics;
    private readonly Action<Exception>        _failed;
    /// <summary>
    /// Caps two things: how many candidates Sample observes per call for one player, and how many
    /// queued ids Tick inspects per call.
    /// </summary>
    private const int                         CandidatesPerPlayer = 256;
    private bool                              _removeDepleted;
    private bool                         _disposed;
    /// <summary>
    /// Index into _scanPrefabs of the prefab being scanned retrospectively. _sectorCursor is the
    /// resume point inside that scan, and it is reset to 0 whenever a prefab's scan reports
    /// completion.
    /// </summary>
    private int                               _prefabCursor;
    private int                               _sectorCursor;
    private int                               _added;
    private int                               _retired;
    /// <summary>
    /// Next Catalog entry to register. Once it equals Catalog.Length, Tick moves on to its later
    /// stages.
    /// </summary>
    private int                               _catalogCursor;
    /// <summary>
    /// Only advanced by CollectPrefabPair, which resumes from this offset.
    /// </summary>
    private int                               _retroOffset;
    internal long                        PillarRevision =>        _pillars.Revision;
    /// <summary>
    /// Starts at -1 so that the first Read rebuilds the markers. _markerRevision and _distance
    /// start at -1 for the same reason.
    /// </summary>
    private long _markerPillarRevision = -1;
    private readonly List<ZDO>                _miningNear = [];
    private readonly PrefabCatalog<SharedMapResourcePrefab>      _prefabs =        PrefabRegistry.Current.Catalog<SharedMapResourcePrefab>(
            "SharedMapResources._prefabs"
        );
    private readonly List<SharedMapResourcePrefab>               _scanPrefabs =        [];
    private readonly List<ZDO>                _near       = [];
    private readonly List<ZDO>                _scan       = [];
    private readonly List<ZDOID>                _candidates = [];
    /// <summary>
    /// Removes duplicate ids within one Sample call. It is cleared at the start of every call.
    /// </summary>
    private readonly HashSet<ZDOID>                        _seen       = [];
    /// <summary>
    /// Per-player rotation offset into that player's candidate list, so that successive Samples
    /// cover different slices when there are more than CandidatesPerPlayer candidates.
    /// </summary>
    private readonly Dictionary<long,     int> _playerCursors       = [];
    /// <summary>
    /// Ids found by the retrospective scan that are still waiting to be inspected. A new scan slice
    /// starts only once this queue is empty.
    /// </summary>
    private readonly Queue<ZDOID>                _retrospective = [];
    private long                         _markerRevision = -1;
    private float                        _distance       = -1f;
    private readonly ScheduleToken             _nextRetro = new();
    private IReadOnlyList<MapMarker>          _markers   = [];
    /// <summary>
    /// Maps each clustered deposit's client source id (its kind and position, as the client's local
    /// discovery keys it) to the server cluster id. Replaced only when the mapping changes.
    /// </summary>
    internal Dictionary<string, string>       Aliases { get; private set; } = new Dictionary<string, string>();
    private readonly List<string>                         _unsupported =        [];
    /// <summary>
    /// Memoized mining progress per record id. An entry is valid only for the same record instance,
    /// the same prefab and the same data revision.
    /// </summary>
    private readonly Dictionary<ZDOID, (ZDO Record, SharedMapResourcePrefab Prefab, uint Revision, MiningProgress? Progress)> _progressCache = [];

    public SharedMapResources(
        ZDOMan world,
        SharedMapResourceStore store,
        SharedMapMarkerRefresh refresh,
        SharedMapExploration map,
        SharedMapSettings settings,
        SharedMapDiagnostics diagnostics,
        Action<Exception> failed,
        IPlayerPresence presence,
        PlayerRoutedMessages messages
    )
    {
        _world       = world;
        _store       = store;
        _refresh     = refresh;
        _map         = map;
        _settings    = settings;
        _diagnostics = diagnostics;
        _failed      = failed;
        // The pillar tracker shares the world and store but keeps its own revision, which Read
        // checks separately.
        _pillars = new SharedMapFlametalPillars( world, store, diagnostics );
        // MiningImpact is handed over as the callback, so silver impacts that this component
        // detects come back into Observe.
        _silverDiscovery = new SharedMapSilverDiscovery( world, presence, messages, MiningImpact, failed );
    }

    /// <summary>
    /// Subscribes Destroyed to world record destruction. Dispose removes the subscription, so the
    /// two calls must be paired.
    /// </summary>
    public void Install()
    {
        _silverDiscovery.Install();
        _world.m_onZDODestroyed += Destroyed;
    }

    /// <summary>
    /// Checks by reflection that the destruction event has the expected Action&lt;ZDO&gt; type and
    /// that the four-argument FindSectorObjects overload exists. It throws MissingMemberException
    /// if either is missing.
    /// </summary>
    public static void CheckCompatibility()
    {
        if (
            typeof( ZDOMan ).GetField( "m_onZDODestroyed" )?.FieldType != typeof( Action<ZDO> )
            || typeof( ZDOMan ).GetMethod(
                   "FindSectorObjects",
                   [ typeof( Vector2s ), typeof( SimulationDistance ), typeof( List<ZDO> ), typeof( List<ZDO> ) ]
               ) == null
        )
        {
            throw new MissingMemberException( "Native resource record discovery/destruction APIs are unavailable." );
        }
    }

    /// <summary>
    /// A record qualifies when it is valid, persistent, of a registered prefab and has no recorded
    /// creator, and its position is finite and not inside an interior. Prefabs become registered
    /// only as Tick loads the Catalog. On a false result, position may still hold the record's real
    /// position.
    /// </summary>
    private bool Eligible( ZDO zdo, out SharedMapResourcePrefab prefab, out Vector3 position )
    {
        position = default;
        prefab   = null;

        if (
            !zdo.IsValid() || !zdo.Persistent || !_prefabs.TryGetValue( zdo.GetPrefab(), out prefab )
            || zdo.GetLong( ZDOVars.s_creator ) != 0
        )
        {
            return false;
        }

        position = zdo.GetPosition();
        return SharedMapExploration.Finite( position.x ) && SharedMapExploration.Finite( position.y )
            && SharedMapExploration.Finite( position.z ) && !Character.InInterior( position );
    }

    /// <summary>
    /// The entry count stops growing at 65536, but ids that are already cached keep being
    /// refreshed. Past the cap, new records are simply recomputed on every call.
    /// </summary>
    private MiningProgress? Progress( ZDO zdo, SharedMapResourcePrefab prefab )
    {
        if ( _progressCache.TryGetValue( zdo.m_uid, out var cached ) && ReferenceEquals( cached.Record, zdo )
            && ReferenceEquals( cached.Prefab, prefab ) && cached.Revision == zdo.DataRevision )
        {
            return cached.Progress;
        }
        var value = prefab.Progress( zdo );
        if ( _progressCache.Count < 65536 || _progressCache.ContainsKey( zdo.m_uid ) )
        {
            _progressCache[zdo.m_uid] =
                ( zdo, prefab, zdo.DataRevision, value );
        }
        return value;
    }

    /// <summary>
    /// Returns null when progress cannot be read, and callers treat that as "not known to be
    /// depleted". Ancient roots always report false.
    /// </summary>
    private bool?
        Depleted( ZDO zdo, SharedMapResourcePrefab prefab )
    {
        if (
            prefab.Kind == ResourceKind.AncientRoot
        )
        {
            return false;
        }
        var progress = Progress( zdo, prefab );
        return progress.HasValue ? progress.Value.RemainingSections == 0 : null;
    }

    /// <summary>
    /// The counters are derived from differences. If the store held 10 deposits before and 11
    /// after, _added goes up by 1. A silver deposit that was already known but becomes discovered
    /// adds 1 more. A deposit that moves from not depleted to depleted adds 1 to _retired.
    /// </summary>
    private void Observe( ZDO zdo, SharedMapResourcePrefab prefab, Vector3 position,
        bool discoverSilver = false, MiningProgress? handoff = null )
    {
        if ( prefab.Kind == ResourceKind.FlametalPillar )
        {
            // A dead pillar is retired instead of observed.
            if ( zdo.GetBool( ZDOVars.s_dead ) )
            {
                PillarLeaving( zdo );
                return;
            }
            if ( _pillars.Observe( zdo, position ) ) _added++;
            return;
        }
        var before = _store.Deposits.Count;
        var existing = _store.Find( prefab.Kind, position.x, position.y, position.z, out _ );
        var wasDepleted = existing?.Depleted == true;
        var silverChanged = existing != null && prefab.Kind == ResourceKind.Silver && !existing.SilverDiscovered;
        // A handoff value replaces the progress read from the record. MiningImpact uses this to
        // seed a freshly replaced rock with its initial progress.
        var progress = SharedMapResourceHealth.TracksProgress( prefab.Kind ) ? handoff ?? Progress( zdo, prefab ) : null;
        var exhausted = progress.HasValue ? progress.Value.RemainingSections == 0 : Depleted( zdo, prefab );
        var deposit = _store.Observe( prefab.Kind, position.x, position.y, position.z, exhausted,
            progress: progress, allowNew: true, sapPercent: prefab.SapPercentage( zdo ), silverDiscovered: discoverSilver );
        // Skull bounds are written only once per deposit, the first time the prefab provides them.
        if ( deposit is not null
            && deposit.Skull.HasValue is false && prefab.SkullBounds( zdo ) is { } skull )
        {
            _store.RecordSkull( deposit, skull );
        }
        _added += _store.Deposits.Count - before;
        if ( deposit is not null && silverChanged && deposit.SilverDiscovered ) _added++;
        if ( deposit is not null && !wasDepleted && deposit.Depleted ) _retired++;
    }

    internal bool KnownPillar( ZDOID id ) => _pillars.Known( id );
    /// <summary>
    /// Retires only records of the pillar prefab whose dead flag is set.
    /// </summary>
    internal void PillarLeaving( ZDO record )
    {
        if ( record.GetPrefab() == SharedMapFlametalPillars.Prefab && record.GetBool( ZDOVars.s_dead )
            && _pillars.Retire( record.m_uid, "native_dive" ) ) _retired++;
    }
    /// <summary>
    /// True for the terrain prefab tracked by silver discovery and for registered silver prefabs.
    /// </summary>
    internal bool Observes( int prefab )
    {
        return prefab == SharedMapSilverDiscovery.TerrainPrefab
            || _prefabs.TryGetValue( prefab, out var value ) && value.Kind == ResourceKind.Silver;
    }

    /// <summary>
    /// Returns NaN for prefabs that are not registered.
    /// </summary>
    internal float HealthBaseline( ZDO zdo ) =>
        _prefabs.TryGetValue( zdo.GetPrefab(), out var prefab ) ? prefab.HealthBaseline( zdo ) : float.NaN;

    /// <summary>
    /// Terrain records go to terrain acceptance with the snapshot's terrain part. Eligible silver
    /// records get the whole snapshot.
    /// </summary>
    internal void Accepted( ZDO zdo, MapReplicationSnapshot before )
    {
        if ( zdo.GetPrefab() == SharedMapSilverDiscovery.TerrainPrefab )
        {
            _silverDiscovery.AcceptedTerrain( zdo, before.Terrain );
            return;
        }
        if ( Eligible( zdo, out var prefab, out _ ) && prefab.Kind == ResourceKind.Silver )
            _silverDiscovery.AcceptedSilver( zdo, before );
    }

    internal void NativeMiningAction( ZDOID target, string method, object[] parameters )
        => _silverDiscovery.ObserveLocal( target, method, parameters );

    /// <summary>
    /// A direct hit on eligible silver is settled right away. It is observed as discovered if not
    /// depleted, or seeded with initial progress if the prefab replaces itself when mined and its
    /// health baseline is at or below zero. A direct hit on anything that is not an uncreated
    /// natural rock, vein or destructible (and is not a character, piece or item) is ignored.
    /// Otherwise, including when there is no direct target, the nearest eligible undiscovered
    /// silver within the radius is chosen.
    /// </summary>
    private void MiningImpact( Vector3 point, ZDOID directTarget )
    {
        if ( !directTarget.IsNone() )
        {
            var possible = _world.GetZDO( directTarget );
            if ( possible != null && Eligible( possible, out var prefab, out var exact ) && prefab.Kind == ResourceKind.Silver )
            {
                var status = Depleted( possible, prefab );
                if ( status == false )
                {
                    Observe( possible, prefab, exact, discoverSilver: true );
                    return;
                }
                if ( prefab.ReplacesWithMining && prefab.HealthBaseline( possible ) <= 0f )
                {
                    Observe( possible, prefab, exact, discoverSilver: true, handoff: prefab.InitialProgress );
                }
                return;
            }

            var possiblePrefab = possible == null
                ? null
                : PrefabRegistry.Current.Prefab( possible.GetPrefab() );
            if ( possiblePrefab == null || possible.GetLong( ZDOVars.s_creator ) != 0
                || PrefabRegistry.Component<Character>( possiblePrefab ) != null
                || PrefabRegistry.Component<Piece>( possiblePrefab ) != null
                || PrefabRegistry.Component<ItemDrop>( possiblePrefab ) != null
                || ( PrefabRegistry.Component<MineRock>( possiblePrefab ) == null
                    && PrefabRegistry.Component<MineRock5>( possiblePrefab ) == null
                    && PrefabRegistry.Component<Destructible>( possiblePrefab ) == null ) )
            {
                return;
            }
        }
        var radius = _settings.SilverDiscoveryRadiusMeters.Value;

        // Silver already discovered through another native event needs no inferred impact.
        _miningNear.Clear();
        // For example, a 20 m radius with 64 m zones gives ceil(0.3125) + 1 = 2 zones around the
        // impact zone.
        var zoneRadius = (int)Math.Ceiling( radius / ZoneSystem.instance.m_zoneSize ) + 1;
        WorldObjectProvider.Current.For( "SharedMap" ).Query( ZoneSystem.GetZone( point ),
            new SimulationDistance( zoneRadius, 0 ), _miningNear, null );
        ZDO best = null;
        // Starting at radius squared limits matches to the horizontal radius, with the boundary
        // included. When two candidates are equally close, the one whose id string sorts lower
        // ordinally wins, so the choice does not depend on query order.
        var bestDistance = (double)radius * radius;
        foreach ( var candidate in _miningNear )
        {
            if ( !Eligible( candidate, out var prefab, out var center )
                || prefab.Kind != ResourceKind.Silver
                || Depleted( candidate, prefab ) != false
                || _store.Find( ResourceKind.Silver, center.x, center.y, center.z, out _ )?.SilverDiscovered == true )
            {
                continue;
            }
            var dx = (double)center.x - point.x;
            var dz = (double)center.z - point.z;
            var distance = dx * dx + dz * dz;
            if ( distance > bestDistance
                || distance == bestDistance
                    && best != null && string.CompareOrdinal( candidate.m_uid.ToString(), best.m_uid.ToString() ) >= 0 )
            {
                continue;
            }
            best = candidate;
            bestDistance = distance;
        }
        // Eligibility is checked again to get the prefab and position for Observe.
        if ( best != null && Eligible( best, out var silver, out var position ) )
            Observe( best, silver, position, discoverSilver: true );
    }

    /// <summary>
    /// The zone size must be finite and at least 16, otherwise this throws. Candidates are eligible
    /// records within the horizontal map radius, with duplicates removed. From this player's saved
    /// cursor, up to CandidatesPerPlayer of them are observed, wrapping around the list. For
    /// example, with 600 candidates and a cursor of 500, indices 500 to 599 and then 0 to 155 are
    /// observed, and the cursor becomes (500 + 256) % 600 = 156.
    /// </summary>
    public void Sample( long player, Vector3 position )
    {
        _near.Clear();
        _candidates.Clear();
        _seen.Clear();
        if ( !SharedMapExploration.Finite( ZoneSystem.instance.m_zoneSize ) || ZoneSystem.instance.m_zoneSize < 16f )
            throw new InvalidOperationException( "Unsupported native resource-sector geometry." );
        var zoneRadius = (int)Math.Ceiling( _map.Radius / ZoneSystem.instance.m_zoneSize ) + 1;
        WorldObjectProvider.Current.For( "SharedMap" ).Query( ZoneSystem.GetZone( position ),
            new SimulationDistance( zoneRadius, 0 ), _near, null );
        var radiusSquared = (double)_map.Radius * _map.Radius;
        foreach ( var zdo in _near )
        {
            if ( Eligible( zdo, out _, out var zdoPosition ) )
            {
                var dx = (double)zdoPosition.x - position.x;
                var dz = (double)zdoPosition.z - position.z;
                if ( dx * dx + dz * dz <= radiusSquared && _seen.Add( zdo.m_uid ) ) _candidates.Add( zdo.m_uid );
            }
        }
        if ( _candidates.Count == 0 ) return;
        _playerCursors.TryGetValue( player, out var cursor );
        // The candidate count can change between calls, so the saved cursor is wrapped into range
        // first.
        cursor %= _candidates.Count;
        var count = Math.Min( CandidatesPerPlayer, _candidates.Count );
        for ( var i = 0; i < count; i++ )
        {
            var index = ( cursor + i ) % _candidates.Count;
            var zdo = _world.GetZDO( _candidates[index] );
            if ( zdo != null && Eligible( zdo, out var prefab, out var nativePosition ) )
                Observe( zdo, prefab, nativePosition );
        }
        _playerCursors[player] = ( cursor + count ) % _candidates.Count;
    }

    /// <summary>
    /// Each call does exactly one stage and then returns. The stages, in order, are: register one
    /// catalog entry; restore one pillar slice while pillars are restoring; then process local
    /// impacts, start a scan slice if the queue is empty and the interval has elapsed, and inspect
    /// queued ids. Nothing happens after disposal.
    /// </summary>
    public void Tick( float now, AdaptiveOperation batch = null )
    {
        if ( _disposed ) return;
        if ( _catalogCursor < Catalog.Length )
        {
            batch?.Count( 1, 0 );
            var definition = Catalog[_catalogCursor++];
            var prefab = SharedMapResourcePrefab.Read( definition.Prefab, definition.Kind,
                definition.Drop, definition.Successor );
            if ( prefab == null )
            {
                _unsupported.Add( definition.Prefab );
            }
            else
            {
                _prefabs.Add( prefab.Hash, prefab );
                if ( prefab.Kind != ResourceKind.FlametalPillar ) _scanPrefabs.Add( prefab );
            }
            if ( _catalogCursor == Catalog.Length )
            {
                // If only the pillar prefab was registered, the pillar prefab itself is scanned so
                // that the retrospective stage still has work to do.
                if ( _scanPrefabs.Count == 0 && _prefabs.TryGetValue( SharedMapFlametalPillars.Prefab, out var pillar ) )
                    _scanPrefabs.Add( pillar );
                _diagnostics.UnsupportedResources( _unsupported );
                _unsupported.Clear();
            }
            return;
        }
        // Takes priority over retrospective scanning only when the pillar prefab is registered.
        if ( _pillars.Restoring && _prefabs.TryGetValue( SharedMapFlametalPillars.Prefab, out _ ) )
        {
            if ( batch == null || batch.Take() )
                if ( _pillars.RestoreSlice() ) _retired++;
            return;
        }
        if ( _silverDiscovery.HasLocalImpacts ) batch?.Count( 1, 0 );
        _silverDiscovery.ProcessLocal( now );
        // Retrospective discovery is turned off by the setting, or when no scan prefab is
        // available.
        if ( !_settings.ResourceDiscoverPreviouslyExplored.Value || _scanPrefabs.Count == 0 )
            return;
        if ( _retrospective.Count == 0 )
        {
            if ( !_nextRetro.Ready( now ) ) return;
            _scan.Clear();
            batch?.Count( 1, 0 );
            var prefab = _scanPrefabs[ _prefabCursor ];
            // For the first scan prefab, when the pillar prefab is registered, records of both
            // prefabs are collected in one pass. A true result means the current prefab's scan is
            // complete.
            var pairResult = _prefabCursor == 0 && _prefabs.TryGetValue( SharedMapFlametalPillars.Prefab, out _ )
                ? WorldObjectProvider.CollectPrefabPair( _world, prefab.Hash, SharedMapFlametalPillars.Prefab, _scan,
                    ref _sectorCursor, ref _retroOffset )
                : _world.GetAllZDOsWithPrefabIterative( prefab.Name, _scan, ref _sectorCursor );
            // The exception goes to the caller. The store and the queue already filled are kept.
            if ( _scan.Count > 65536 ) throw new InvalidOperationException( "Resource scan candidate limit exceeded; discoveries were retained." );
            foreach ( var zdo in _scan ) _retrospective.Enqueue( zdo.m_uid );
            if ( pairResult )
            {
                _sectorCursor = 0;
                if ( ++_prefabCursor == _scanPrefabs.Count )
                {
                    _prefabCursor = 0;
                    // After a full pass over all scan prefabs, the next pass waits for the table
                    // interval.
                    _nextRetro.Postpone( now, _settings.TableIntervalSeconds.Value );
                }
            }
        }
        var inspected = 0;
        // Inspects at most CandidatesPerPlayer ids. It stops early when the batch refuses a unit
        // or when the scheduler runs out of budget, but at least one id is always inspected.
        while ( inspected < CandidatesPerPlayer && _retrospective.Count > 0 && ( batch?.Take() ?? true ) )
        {
            if ( inspected > 0 && !ModuleScheduler.Current.HasBudget ) break;
            var zdo = _world.GetZDO( _retrospective.Dequeue() );
            // Records that are missing, no longer eligible or in unexplored areas are dropped
            // without being requeued.
            if ( zdo != null && Eligible( zdo, out var prefab, out var position ) && _map.IsExplored( position.x, position.z ) )
                Observe( zdo, prefab, position );
            ++inspected;
        }
    }

    /// <summary>
    /// Rebuilds only when the store revision, the pillar revision, the cluster distance or the
    /// remove-depleted setting differs from the last build. Otherwise the cached list is returned.
    /// </summary>
    public IReadOnlyList<MapMarker> Read()
    {
        if ( _markerRevision != _store.Revision || _markerPillarRevision != _pillars.Revision
            || _distance       != _settings.ResourceClusterDistanceMeters.Value
            || _removeDepleted != _settings.ResourceRemoveDepleted.Value )
        {
            var started = Stopwatch.GetTimestamp();
            var aliases = new Dictionary<string, string>();
            var proposed = SharedMapResourceClusters.Group( _store.Deposits,
                _settings.ResourceClusterDistanceMeters.Value,
                _settings.ResourceRemoveDepleted.Value,
                _diagnostics.TissueAssociation, _pillars.Verified,
                ( deposit, cluster ) => aliases[ SharedMapPortalIdentity.Create( (int)deposit.Kind, deposit.X,
                    deposit.Kind == ResourceKind.FlametalPillar ? 0f : deposit.Y, deposit.Z ) ] =
                    cluster.ToString( System.Globalization.CultureInfo.InvariantCulture ) );
            _markers = _refresh.Apply( proposed );
            // The dictionary is replaced only when its content differs, so the reference stays the
            // same while the mapping does not change.
            if ( !SharedMapPersonalMarkers.SameAliases( Aliases, aliases ) ) Aliases = aliases;
            _markerPillarRevision = _pillars.Revision;
            _diagnostics.ResourceRefresh( started, _store.Deposits.Count, _markers.Count );
            _markerRevision    = _store.Revision;
            _distance          = _settings.ResourceClusterDistanceMeters.Value;
            _removeDepleted    = _settings.ResourceRemoveDepleted.Value;
        }
        return _markers;
    }

    /// <summary>
    /// Sends the added and retired counts since the previous report, then resets them to zero.
    /// </summary>
    public void Report( float now )
    {
        _diagnostics.ResourceResults( _added, _retired );
        _added = _retired = 0;
        _diagnostics.ResourceCatalog( now, _store.Deposits.Count, _markers.Count,
            _settings.ResourceDiscoverPreviouslyExplored.Value );
    }

    /// <summary>
    /// Handles a destroyed record. A pillar is retired. Kinds that replace themselves when mined
    /// are not retired here, and soft tissue only logs the fracture. Any other eligible deposit is
    /// retired at its position.
    /// </summary>
    private void Destroyed( ZDO zdo )
    {
        if ( _disposed ) return;
        try
        {
            if ( zdo.GetPrefab() == SharedMapFlametalPillars.Prefab )
            {
                if ( _pillars.Retire( zdo.m_uid, "native_destruction" ) ) _retired++;
                return;
            }
            if ( !Eligible( zdo, out var prefab, out var position ) ) return;
            if ( prefab.ReplacesWithMining )
            {
                if ( prefab.Kind == ResourceKind.SoftTissue )
                    _diagnostics.TissueFracture( zdo.m_uid,
                        _store.Find( prefab.Kind, position.x, position.y, position.z, out _ )?.Identity );
                return;
            }
            if ( _store.Retire( prefab.Kind, position.x, position.y, position.z ) ) _retired++;
        }
        catch ( Exception e )
        {
            _failed( e );
        }
    }

    /// <summary>
    /// The progress cache is cleared on every call. Everything else runs only once: it unhooks the
    /// destruction event, disposes silver discovery and empties the working collections.
    /// </summary>
    public void Dispose()
    {
        _progressCache.Clear();
        if ( _disposed ) return;
        _disposed = true;
        _world.m_onZDODestroyed -= Destroyed;
        _silverDiscovery.Dispose();
        _miningNear.Clear();
        _near.Clear();
        _scan.Clear();
        _candidates.Clear();
        _seen.Clear();
        _retrospective.Clear();
        _playerCursors.Clear();
        _added = _retired = 0;
    }
}
