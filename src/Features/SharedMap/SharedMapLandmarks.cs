/*
 * Builds a catalog of map-relevant prefabs in small steps, then turns persistent world objects
 * that use them into marker points for the runestone, spawner and structure stores. While the
 * catalog is incomplete, Tick only advances InspectOne. After that, Sample queues objects near a
 * player, and Tick also runs a paced scan over every object of each cataloged prefab name. Both
 * feed one deduplicated queue that Tick drains through Points, Bind and the store's Discover.
 * Install must be called before Destroyed can retire spawner markers. Dispose unhooks the handler
 * and clears all state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HeimKit.Core.Diagnostics;
using HeimKit.Core.Prefabs;
using HeimKit.Core.Scheduling;
using HeimKit.Core.World;
using HeimKit.Features.SharedMap.Models;
using SoftReferenceableAssets;
using UnityEngine;

namespace HeimKit.Features.SharedMap;

/// <summary>
/// A store passed as null turns off that landmark kind everywhere: catalog building, scanning,
/// discovery and listing.
/// </summary>
internal sealed class SharedMapLandmarks : IDisposable
{
    // Prefab metadata is immutable for the procedural runestone and map-relevant world spawners.
    // Bounded batches must inspect a cold catalog before discovery can observe nearby world objects.
    private readonly PrefabCatalog<SharedMapLandmarkPrefab> _runes =
        PrefabRegistry.Current.Catalog<SharedMapLandmarkPrefab>("SharedMapRunes");
    /// <summary>
    /// Spawner prefabs, keyed by the stable hash of the prefab name, which is also the ZDO prefab
    /// hash.
    /// </summary>
    private readonly PrefabCatalog<SharedMapLandmarkPrefab> _sources =
        PrefabRegistry.Current.Catalog<SharedMapLandmarkPrefab>("SharedMapSources");
    /// <summary>
    /// Structure locations, keyed by the stable hash of the location name, matched against the
    /// proxy's location id.
    /// </summary>
    private readonly PrefabCatalog<SharedMapLandmarkPrefab> _structureLocations =
        PrefabRegistry.Current.Catalog<SharedMapLandmarkPrefab>("SharedMapStructures");
    /// <summary>
    /// _index is created lazily on the first Sample after the catalog is ready.
    /// </summary>
    private readonly ZDOMan _world; private CandidateSubscription _index;
    /// <summary>
    /// Each pending entry holds the object id and the observing player position, or null when it
    /// came from the retrospective scan. _queued mirrors the ids in _pending so that an object
    /// waits in the queue at most once.
    /// </summary>
    private readonly List<ZDO> _near=new(); private readonly List<ZDO> _scan=new(); private readonly Queue<(ZDOID,Vector3?)> _pending=new(); private readonly HashSet<ZDOID> _queued=new()
    ;
    private readonly SharedMapLandmarkStore _runestones,_spawners,_structures; private readonly SharedMapExploration _map; private readonly SharedMapSettings _settings;
    /// <summary>
    /// _bindings maps each marker identity to the one ZDO allowed to discover or retire it.
    /// </summary>
    private readonly SharedMapDiagnostics _diagnostics; private readonly Action<Exception> _fail; private readonly Dictionary<string,ZDOID> _bindings=new(StringComparer.Ordinal);
    /// <summary>
    /// _sampleCursors keeps a rotating read position in the nearby list for each peer.
    /// </summary>
    private readonly HashSet<string> _ambiguous=new(StringComparer.Ordinal); private int _spawnerCandidates; private readonly Dictionary<long,int> _sampleCursors=new();
    /// <summary>
    /// Caches computed points per object, reused while name, position, rotation and scale are
    /// unchanged.
    /// </summary>
    private readonly Dictionary<ZDOID,((string Name,Vector3 Position,Quaternion Rotation,Vector3 Scale),(MapMarker Marker,Kind Kind)[] Points)> _pointCache=new();
    private readonly List<(MapMarker Marker,Kind Kind)> _pointScratch=new();
    /// <summary>
    /// _scanNames lists the prefab names the retrospective scan walks in turn. The two cursors
    /// advance through the location and prefab lists during catalog building.
    /// </summary>
    private readonly List<string> _scanNames=new(); private string _proxyName; private int _proxyHash; private int _locationCursor,_prefabCursor;
    private readonly ScheduleToken _nextScan=new();
    /// <summary>
    /// Only one runestone asset load is in flight at a time; _inspectingName is non-null while it
    /// is pending.
    /// </summary>
    private readonly HashSet<string> _inspectedLocations=new(StringComparer.Ordinal); private readonly List<string> _unavailable=new(); private readonly HashSet<int> _inspectedSources=new(); private readonly Dictionary<string,int> _spawnerRejections=new(StringComparer.Ordinal); private PrefabAssetRequest _asset=new(); private SoftReference<GameObject> _inspecting; private string _inspectingName; private int _scanName,_sector,_scanCursor;
    /// <summary>
    /// _maximumOffset is the largest point distance from a source origin, used to widen the sampled
    /// sector range.
    /// </summary>
    private int _addedRunes,_addedSpawners,_addedStructures,_retired; private bool _metadataReady,_chunkComplete,_disposed; private float _maximumOffset; private enum Kind:byte{Runestone,Spawner,Structure}

    /// <summary>
    /// Needs a location-proxy prefab with LocationProxy and a persistent ZNetView, or it throws.
    /// The proxy's stable hash identifies proxy ZDOs later.
    /// </summary>
    public SharedMapLandmarks(ZDOMan world,SharedMapLandmarkStore runestones,SharedMapLandmarkStore spawners,SharedMapLandmarkStore structures,SharedMapExploration map,SharedMapSettings settings,SharedMapDiagnostics diagnostics,Action<Exception> fail)
    {_world=world;_runestones=runestones;_spawners=spawners;_structures=structures;_map=map;_settings=settings;_diagnostics=diagnostics;_fail=fail;var proxy=ZoneSystem.instance.m_locationProxyPrefab;
        if(proxy==null||PrefabRegistry.Component<LocationProxy>(proxy)==null||PrefabRegistry.Component<ZNetView>(proxy)?.m_persistent!=true)throw new InvalidOperationException("Native persistent location-proxy metadata is unavailable.");
        _proxyName=proxy.name;_proxyHash=_proxyName.GetStableHashCode();}
    /// <summary>
    /// Checks by reflection that the destroy callback and the spawner timing fields exist with the
    /// expected types, and throws otherwise.
    /// </summary>
    public static void CheckCompatibility()
    {if(typeof(ZDOMan).GetField("m_onZDODestroyed")?.FieldType!=typeof(Action<ZDO>)
        ||typeof(CreatureSpawner).GetField("m_respawnTimeMinuts")?.FieldType!=typeof(float)
        ||typeof(SpawnArea).GetField("m_spawnIntervalSec")?.FieldType!=typeof(float))
            throw new MissingMemberException("Native landmark source APIs are unavailable.");}
    /// <summary>
    /// Subscribes only when a spawner store exists, because destruction only retires spawner
    /// markers.
    /// </summary>
    public void Install(){if(_spawners!=null)_world.m_onZDODestroyed+=Destroyed;}
    /// <summary>
    /// Works as a state machine. A pending asset load is polled until it yields. Then runestone
    /// data is read, or the name is marked unavailable. The finally chain reports the outcome,
    /// disposes the request and clears the pending fields even if reading throws.
    /// </summary>
    private void InspectOne(float now)
    {if(_inspectingName!=null){if(!_asset.TryGet(_inspecting,now,out var prefab,_inspectingName))return;var name=_inspectingName;try{using(PerformanceStages.Measure("SharedMap","landmark_metadata",1,-1,name))
            {var data=prefab==null?null:SharedMapLandmarkPrefab.ReadRunestone(prefab);if(data==null)_unavailable.Add(name);else{_runes.Add(name.GetStableHashCode(),data);_maximumOffset=Math.Max(_maximumOffset,data.MaximumOffset);}}}
        finally{try{_diagnostics.AssetPreparation(now,name,_asset.LastOutcome,_asset.LastWaitSeconds);}finally{try{_asset.Dispose();}finally{_inspecting=default;_inspectingName=null;}}}return;}
    // Inspects at most 16 locations per call. Names already seen are skipped, so duplicate list
    // entries are handled once.
    int operations=0;while((_runestones!=null||_structures!=null)&&_locationCursor<ZoneSystem.instance.m_locations.Count&&operations++<16)
    {var location=ZoneSystem.instance.m_locations[_locationCursor++];if(!location.m_prefab.IsValid)continue;var name=PrefabAssetRequest.AssetName(ref location.m_prefab);if(!_inspectedLocations.Add(name))continue;
        // Structure locations need no asset load; a label match is enough. A cached entry whose
        // name differs shows a hash collision and aborts.
        if(_structures!=null){var label=SharedMapLandmarkPrefab.StructureLabel(name);if(label!=null){var hash=name.GetStableHashCode();if(!_structureLocations.TryReuse(hash,out var known))_structureLocations.Add(hash,SharedMapLandmarkPrefab.LocationRoot(name,label));else if(known.Name!=name)throw new InvalidDataException("Ambiguous cached structure location hash.");continue;}}
        // A cached runestone ends the call after one reuse, which keeps each call bounded.
        if(_runestones==null||!SharedMapLandmarkPrefab.Runestones.ContainsKey(name))continue;if(_runes.TryReuse(name.GetStableHashCode(),out var cached))
        {if(cached.Name!=name)throw new InvalidDataException("Ambiguous cached runestone prefab hash.");_maximumOffset=Math.Max(_maximumOffset,cached.MaximumOffset);_diagnostics.AssetPreparation(now,name,"cached",0f);return;}
        // Starts an asynchronous load and returns. Later calls poll it through the branch at the
        // top.
        _inspecting=location.m_prefab;_inspectingName=name;_asset.TryGet(_inspecting,now,out _,name);return;}
    // The loop stopped on its 16-operation limit, so location inspection continues on the next
    // call before any spawner work.
    if(_runestones!=null||_structures!=null)if(_locationCursor<ZoneSystem.instance.m_locations.Count)return;
    // Spawner prefabs are inspected one per call.
    if(_spawners!=null&&_prefabCursor<ZNetScene.instance.m_prefabs.Count)
    {var prefab=ZNetScene.instance.m_prefabs[_prefabCursor++];if(prefab!=null)InspectSpawner(prefab);return;}
        // Finalization: runestones never seen in the location list are reported as unavailable.
        if(_runestones!=null)_unavailable.AddRange(SharedMapLandmarkPrefab.Runestones.Keys.Where(n=>!_inspectedLocations.Contains(n)));
        // The proxy name is scanned only if some runestone or structure location was cataloged.
        // Source names follow in ordinal order, which gives a stable scan sequence.
        if(_runes.Count>0||_structureLocations.Count>0)_scanNames.Add(_proxyName);
        _scanNames.AddRange(_sources.Values.Select(p=>p.Name).OrderBy(n=>n,StringComparer.Ordinal));_metadataReady=true;
        _diagnostics.LandmarkCatalog(_runes.Count,_sources.Count,_structureLocations.Count,_unavailable,_runestones!=null,_spawners!=null,_settings,_spawnerCandidates,string.Join(",",_spawnerRejections.OrderBy(p=>p.Key,StringComparer.Ordinal).Select(p=>p.Key+":"+p.Value)));_unavailable.Clear();_spawnerRejections.Clear();}
    /// <summary>
    /// Deduplicates by prefab hash and reuses cached entries. Otherwise it filters and reads the
    /// prefab, counting each rejection reason. The offset is multiplied by 4 when the scale is
    /// synced, because Points accepts scale ratios up to 4.
    /// </summary>
    private void InspectSpawner(GameObject prefab)
    {var hash=prefab.name.GetStableHashCode();if(!_inspectedSources.Add(hash))return;if(_sources.TryReuse(hash,out var mapped)){if(mapped.Name!=prefab.name)throw new InvalidDataException("Ambiguous cached spawner prefab hash.");_spawnerCandidates++;_maximumOffset=Math.Max(_maximumOffset,mapped.MaximumOffset*(mapped.SyncScale?4:1));return;}if(!SharedMapLandmarkPrefab.PhysicalSpawnerPrefab(prefab.name))return;_spawnerCandidates++;var data=SharedMapLandmarkPrefab.ReadSpawner(prefab,out var rejection);if(data==null){_spawnerRejections.TryGetValue(rejection,out var count);_spawnerRejections[rejection]=count+1;return;}_sources.Add(hash,data);_maximumOffset=Math.Max(_maximumOffset,data.MaximumOffset*(data.SyncScale?4:1));}
    /// <summary>
    /// Example: Radius 100, offset 20, zone 64 gives ceil(120/64)+1 = 3 sectors. Reads at most 256
    /// candidates per call from this peer's cursor, with wraparound. With 10 candidates and the
    /// cursor at 7, it visits 7–9 then 0–6 and stores 7 again.
    /// </summary>
    public void Sample(long peer,Vector3 player)
    {if(!_metadataReady)return;var zone=ZoneSystem.instance.m_zoneSize;if(!SharedMapExploration.Finite(zone)||zone<16)throw new InvalidOperationException("Unsupported landmark sector geometry.");var sectors=(int)Math.Ceiling((_map.Radius+_maximumOffset)/zone)+1;if(sectors>16)throw new InvalidOperationException("Landmark sector extent exceeds supported bounds.");_index??=WorldObjectProvider.Current.Subscribe("SharedMap",z=>z.GetPrefab()==_proxyHash||_sources.ContainsKey(z.GetPrefab()),ScanKind.NearbyAndDistant);_index.Read(player,sectors,_near,true,true);if(_near.Count>65536)throw new InvalidOperationException("Landmark nearby candidate limit exceeded.");_sampleCursors.TryGetValue(peer,out var cursor);for(int i=0;i<Math.Min(256,_near.Count);i++){cursor%=_near.Count;Enqueue(_near[cursor++],player);}_sampleCursors[peer]=cursor;}
    /// <summary>
    /// Proxy objects qualify only when their location id is cataloged. Other objects qualify only
    /// when their prefab is a known source.
    /// </summary>
    private void Enqueue(ZDO zdo,Vector3? player)
    {if(!zdo.IsValid()||!zdo.Persistent)return;var prefab=zdo.GetPrefab();if(prefab==_proxyHash){var id=zdo.GetInt(ZDOVars.s_location);if(!_runes.ContainsKey(id)&&!_structureLocations.ContainsKey(id))return;}else if(!_sources.ContainsKey(prefab))return;if(!_queued.Add(zdo.m_uid))return;if(_pending.Count>=65536)throw new InvalidOperationException("Landmark encounter queue limit exceeded.");_pending.Enqueue((zdo.m_uid,player));}
    /// <summary>
    /// Rejects non-finite or interior positions and rotations whose squared norm differs from 1 by
    /// more than 0.01.
    /// </summary>
    private (MapMarker Marker,Kind Kind)[] Points(ZDO zdo)
    {if(!zdo.IsValid()||!zdo.Persistent)return Array.Empty<(MapMarker,Kind)>();var p=zdo.GetPosition();var r=zdo.GetRotation();if(!SharedMapDungeonPrefab.Finite(p)||Character.InInterior(p)||!SharedMapExploration.Finite(r.x)||!SharedMapExploration.Finite(r.y)||!SharedMapExploration.Finite(r.z)||!SharedMapExploration.Finite(r.w)||Math.Abs(r.x*r.x+r.y*r.y+r.z*r.z+r.w*r.w-1)>.01f)return Array.Empty<(MapMarker,Kind)>();var hash=zdo.GetPrefab();Kind kind;SharedMapLandmarkPrefab data;if(hash!=_proxyHash){if(!_sources.TryGetValue(hash,out data))return Array.Empty<(MapMarker,Kind)>();kind=Kind.Spawner;}else{var id=zdo.GetInt(ZDOVars.s_location);if(_runes.TryGetValue(id,out data))kind=Kind.Runestone;else if(_structureLocations.TryGetValue(id,out data))kind=Kind.Structure;else return Array.Empty<(MapMarker,Kind)>();}
    // Scale is the synced scale divided by the prefab scale. Example: prefab 2 and synced scalar 3
    // give 1.5 on each axis. A missing vector and an unchanged scalar give 1. Ratios outside (0,
    // 4] drop the object.
    var scale=Vector3.one;if(kind==Kind.Spawner&&data.SyncScale){var syncedVector=zdo.GetVec3(ZDOVars.s_scaleHash,Vector3.zero);if(syncedVector==Vector3.zero){var scalar=zdo.GetFloat(ZDOVars.s_scaleScalarHash,data.Scale.x);syncedVector=scalar==data.Scale.x?data.Scale:new Vector3(scalar,scalar,scalar);}scale=new Vector3(syncedVector.x/data.Scale.x,syncedVector.y/data.Scale.y,syncedVector.z/data.Scale.z);if(!SharedMapDungeonPrefab.Finite(scale)||scale.x<=0||scale.y<=0||scale.z<=0||scale.x>4||scale.y>4||scale.z>4)return Array.Empty<(MapMarker,Kind)>();}
    var cacheKey=(data.Name,p,r,scale);if(_pointCache.TryGetValue(zdo.m_uid,out var cached)&&cached.Item1.Equals(cacheKey))return cached.Item2;var points=_pointScratch;points.Clear();
    // Identity uses the source origin, not the transformed point. Rotating or rescaling a source
    // therefore keeps its marker identities.
    foreach(var point in data.Points){var world=p+r*Vector3.Scale(point.Point,scale);if(!SharedMapDungeonPrefab.Finite(world)||Character.InInterior(world))continue;var identity=SharedMapLandmarkStore.SourceIdentity(data.Name,p.x,p.y,p.z,point.Path,kind==Kind.Spawner);points.Add((new MapMarker(point.Label,world.x,world.y,world.z,identity),kind));}
    // The scratch list is copied into a fresh array because it is reused on the next call.
    if(_pointCache.Count>=65536&&!_pointCache.ContainsKey(zdo.m_uid))throw new InvalidOperationException("Landmark placed-source cache limit exceeded.");var result=new (MapMarker,Kind)[points.Count];points.CopyTo(result);_pointCache[zdo.m_uid]=(cacheKey,result);return result;}
    /// <summary>
    /// The first ZDO to claim an identity owns it. It may be rebound only after that ZDO no longer
    /// resolves. A second live claimant marks the identity ambiguous for the rest of the instance's
    /// life, and it is refused from then on.
    /// </summary>
    private bool Bind(string identity,ZDO zdo){if(_ambiguous.Contains(identity))return false;if(_bindings.TryGetValue(identity,out var current)&&current!=zdo.m_uid&&_world.GetZDO(current)is not null){_ambiguous.Add(identity);_diagnostics.LandmarkEvidence(identity,zdo.GetPosition(),"ambiguous_persistent_source",null,null);return false;}if(_bindings.Count>=65536&&!_bindings.ContainsKey(identity))throw new InvalidOperationException("Landmark source binding limit exceeded.");_bindings[identity]=zdo.m_uid;return true;}
    public void Tick(float now,AdaptiveOperation batch=null)
    {if(!_metadataReady){batch?.Count(1,0);InspectOne(now);return;}
    // New scan work is added only while the queue holds fewer than 32768 entries, which leaves
    // headroom below the 65536 limit.
    if(_scanNames.Count>0&&_nextScan.Ready(now)&&_pending.Count<32768){
        // When the current chunk has been consumed and the prefab's sectors were finished, it
        // moves to the next name. After the last name it wraps and waits TableIntervalSeconds
        // before fetching again.
        if(_scanCursor==_scan.Count){if(_chunkComplete){_chunkComplete=false;_sector=0;if(++_scanName>=_scanNames.Count){_scanName=0;_nextScan.Postpone(now,_settings.TableIntervalSeconds.Value);}}if(_nextScan.Ready(now)){_scan.Clear();_scanCursor=0;batch?.Count(1,0);_chunkComplete=_world.GetAllZDOsWithPrefabIterative(_scanNames[_scanName],_scan,ref _sector);if(_scan.Count>65536)throw new InvalidOperationException("Landmark retrospective candidate limit exceeded.");}}
        for(int i=0;i<256&&_scanCursor<_scan.Count&&_pending.Count<32768&&(batch?.Take()??true);i++)Enqueue(_scan[_scanCursor++],null);
    }
    // Each point spends one unit of a 256 budget. The check happens only at the loop head, so one
    // object with many points can push the budget below 64 before the loop stops. Entries with a
    // null observer are discovered as community-explored.
    int budget=256,processed=0;while(budget>=64&&processed++<256&&_pending.Count>0&&(batch?.Take()??true)){if(processed>1&&!ModuleScheduler.Current.HasBudget)break;var(id,observer)=_pending.Dequeue();_queued.Remove(id);var zdo=_world.GetZDO(id);if(zdo==null)continue;foreach(var point in Points(zdo)){budget--;var source=point.Kind==Kind.Runestone?_runestones:point.Kind==Kind.Spawner?_spawners:point.Kind==Kind.Structure?_structures:null;if(source!=null&&Bind(point.Marker.Identity,zdo)&&source.Discover(point.Marker,observer?.x,observer?.z,_map.Radius,_map,observer==null))
        {
            if(point.Kind==Kind.Spawner)_addedSpawners++;
            else if(point.Kind==Kind.Structure)_addedStructures++;
            else _addedRunes++;_diagnostics.LandmarkEvidence(point.Marker.Identity,new Vector3(point.Marker.X,point.Marker.Y,point.Marker.Z),observer.HasValue?"observed_source_proximity":"community_explored_source_point",observer,_map.Radius);}}}
}
    /// <summary>
    /// Exceptions go to _fail instead of escaping the world's destroy callback. Before the catalog
    /// is ready, the destroyed object's prefab is inspected on demand so that its spawner points
    /// can resolve. Retirement requires a stored identity and a successful Bind, and the store is
    /// saved once per destruction.
    /// </summary>
    private void Destroyed(ZDO zdo)
    {if(_disposed||_spawners==null||_spawners.Count==0)return;try{if(!_metadataReady&&_spawners.Count>0&&!_inspectedSources.Contains(zdo.GetPrefab())){var inspected=PrefabRegistry.Current.Prefab(zdo.GetPrefab());if(inspected!=null)InspectSpawner(inspected);}var changed=false;foreach(var point in Points(zdo))if(point.Kind==Kind.Spawner&&_spawners.Contains(point.Marker.Identity)&&Bind(point.Marker.Identity,zdo)&&_spawners.Retire(point.Marker.Identity))
        {changed=true;_retired++;_diagnostics.LandmarkEvidence(point.Marker.Identity,zdo.GetPosition(),"accepted_terminal_zdo_destruction",null,null);}if(changed)_spawners.Save();}catch(Exception ex){_fail(ex);}}
    /// <summary>
    /// The store's Read takes the settings sync flag; the listing is empty when the kind is
    /// disabled.
    /// </summary>
    public IReadOnlyList<MapMarker> Runestones()=>_runestones?.Read(_settings.RunestoneMarkerSync.Value,true)??Array.Empty<MapMarker>();
    public IReadOnlyList<MapMarker> Spawners()=>_spawners?.Read(_settings.SpawnerMarkerSync.Value,true)??Array.Empty<MapMarker>();
    public IReadOnlyList<MapMarker> Structures()=>_structures?.Read(true,true)??Array.Empty<MapMarker>();
    /// <summary>
    /// The counters cover only the period since the last Report.
    /// </summary>
    public void Report(){_diagnostics.LandmarkResults(_addedRunes,_addedSpawners,_retired,_addedStructures);_addedRunes=_addedSpawners=_addedStructures=_retired=0;}
    /// <summary>
    /// _disposed is set first so that a late destruction callback does nothing.
    /// </summary>
    public void Dispose()
    {_disposed=true;_world.m_onZDODestroyed-=Destroyed;try{_asset.Dispose();}finally{_inspecting=default;_inspectingName=null;}_index?.Dispose();_index=null;_pointCache.Clear();_pointScratch.Clear();_pending.Clear();_queued.Clear();_near.Clear();_scan.Clear();_runes.Clear();_sources.Clear();_structureLocations.Clear();_bindings.Clear();_ambiguous.Clear();_sampleCursors.Clear();_scanNames.Clear();_inspectedLocations.Clear();_unavailable.Clear();_inspectedSources.Clear();_addedRunes=_addedSpawners=_addedStructures=_retired=0;}
}
