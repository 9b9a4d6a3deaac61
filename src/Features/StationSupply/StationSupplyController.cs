/*
 * Moves items from nearby player-built chests into crafting stations: fuel intakes, queue intakes,
 * fermenters and an incinerator-style obliterator. Tick runs discovery passes that collect
 * candidate records around the player scope in budgeted slices, then evaluates those candidates
 * round-robin, picks the nearest eligible chest for a station intake and acquires ownership of
 * both records into a SupplyTransaction. Active transactions are advanced on later ticks: they
 * wait for ownership leases to drain, revalidate the world, withdraw and commit inventory bytes,
 * then wait for remote clients to echo a refresh barrier. End releases the leases and feeds retry
 * backoff and input history. Manual container use is observed through Harmony prefixes on
 * player-hosted worlds and through routed messages, and it makes supply back off.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using HeimKit.Core.Diagnostics;
using HeimKit.Core.Lifecycle;
using HeimKit.Core.Native;
using HeimKit.Core.Ownership;
using HeimKit.Core.Players;
using HeimKit.Core.Prefabs;
using HeimKit.Core.Scheduling;
using HeimKit.Core.World;
using HeimKit.Features.StationSupply.Models;

namespace HeimKit.Features.StationSupply;

/// <summary>
/// Owns the active transactions and the ownership leases inside them; after the first Dispose,
/// _disposed turns both Tick and Dispose into no-ops.
/// </summary>
internal sealed class StationSupplyController : IDisposable
{
  /// <summary>
  /// Stable hash of the pong RPC name. Observe compares it with routed method hashes so that
  /// untargeted pong replies reach the authority's ObservePong.
  /// </summary>
  private static readonly int Pong=StringExtensionMethods.GetStableHashCode("RPC_Pong");
  /// <summary>
  /// Reflection-bound accessors for non-public fermenter members. The constructor reads Cover when
  /// fermenters are enabled, which runs this nested class's static initializers during construction
  /// rather than during the first fermenter transaction.
  /// </summary>
  private static class FermenterAccess{internal static readonly Action<Fermenter,float,bool>Cover=NativeAccess.Method<Action<Fermenter,float,bool>>(typeof(Fermenter),"UpdateCover",new[]{typeof(float),typeof(bool)});
    /// <summary>
    /// Roof and Exposed are read in Advance only after Cover(fermenter,0,true) has been called on
    /// the same instance.
    /// </summary>
    internal static readonly AccessTools.FieldRef<Fermenter,bool>Roof=NativeAccess.Field<Fermenter,bool>("m_hasRoof");
    internal static readonly AccessTools.FieldRef<Fermenter,bool>Exposed=NativeAccess.Field<Fermenter,bool>("m_exposed");}
  private readonly StationSupplySettings _settings;private readonly ManualLogSource _log;private readonly PlayerServices _players;private readonly PlayerWorldScope _scope;private readonly StationSupplyPrefabs _prefabs;
  /// <summary>
  /// _obliterator and _disposalItem stay null unless the station table contains the incinerator
  /// prefab. _disposalItem limits which withdrawn items an obliterator intake may take, based on
  /// the configured categories.
  /// </summary>
  private readonly StationSupplyDiagnostics _diagnostics;private readonly ObjectTransferAuthority _authority;private readonly StructureContext _context;private readonly StationSupplyObliterator _obliterator;private readonly Func<int,bool> _disposalItem;
  /// <summary>
  /// PrepareSelections sets this to false and PrepareChests sets it to true, so chest rejections
  /// are computed at most once per selection refresh, however many intakes call Select.
  /// </summary>
  private bool _chestsPrepared;
  /// <summary>
  /// PrepareSelections rebuilds these lists from the scope records. _chests is filled lazily from
  /// _chestRecords together with each chest's fixed rejection reason.
  /// </summary>
  private readonly List<ZDO> _stations=new(),_chestRecords=new(),_wards=new();private readonly List<SupplyChest> _chests=new();private readonly StationSupplyInputHistory _inputHistory=new();
  private readonly StationSupplyIntakeOrder _intakeOrder=new();private readonly StationSupplyManualAccess _manual=new();private readonly StationSupplyRetry _retry=new();
  /// <summary>
  /// _timingScope reports stations plus chest records plus wards as the work size passed to
  /// diagnostic timing.
  /// </summary>
  private readonly SupplyCounts _counts=new();private readonly Func<int>_timingScope;private IDisposable _messages;
  /// <summary>
  /// _currentTransaction marks the transaction being worked on so FailureContext can name it.
  /// _cursor carries the round-robin position from one discovery pass to the next.
  /// </summary>
  private readonly List<SupplyTransaction> _active=new(4);private readonly List<ZDOID> _candidateIds=new();private SupplyTransaction _currentTransaction;private int _cursor;
  /// <summary>
  /// _scan is the enumerator of an unfinished discovery pass. _remaining counts candidates left to
  /// evaluate from the last completed pass. _nextCandidate indexes _candidateIds. _visits counts
  /// matched stations against MaxStationsPerPass.
  /// </summary>
  private readonly AdaptiveOperation _discovery,_evaluation,_progress;private IEnumerator<bool> _scan;private Vector3 _scanCenter;private int _remaining,_nextCandidate,_visits;
  /// <summary>
  /// A discovery pass is discarded once it has collected more candidate IDs than this.
  /// </summary>
  private const int MaximumDiscoveryRecords=8192;
  /// <summary>
  /// _local is the only target the static Harmony prefixes can reach. It points at the controller
  /// that installed the hooks.
  /// </summary>
  private bool _disposed;private readonly bool _playerHosted;private HarmonyLib.Harmony _localHooks;private static StationSupplyController _local;
  /// <summary>
  /// HoldNewWork stops only new evaluation; active transactions keep advancing. Idle also requires
  /// the authority to report idle.
  /// </summary>
  internal bool HoldNewWork{get;set;}internal bool Idle=>_active.Count==0&&_authority.Idle;
  /// <summary>
  /// Creates three adaptive budgets: discovery cells 64, candidates 256, and transaction progress
  /// 1. The obliterator observer takes its quiet time from the incinerator's first intake.
  /// Disposable parts are created inside the try block. If any of them throws, hooks, the message
  /// subscription, the authority, the scope and the fermenter context are cleaned up before the
  /// exception is rethrown. ManualRequest is handed to the authority as its callback for manual
  /// container requests.
  /// </summary>
  internal StationSupplyController(StationSupply module,StationSupplySettings settings,ManualLogSource log,PlayerServices players){_discovery=new(log,settings.DebugLogging,nameof(StationSupply),"discovery_cells",64);_evaluation=new(log,settings.DebugLogging,nameof(StationSupply),"station_candidates",256);_progress=new(log,settings.DebugLogging,nameof(StationSupply),"transaction_progress",1);_playerHosted=WorldSession.IsPlayerHosted(WorldSession.Identify(ZNet.instance));_settings=settings;_log=log;_players=players;_timingScope=()=>_stations.Count+_chestRecords.Count+_wards.Count;NativeInventory.CheckCompatibility();_prefabs=new StationSupplyPrefabs(settings);_scope=WorldObjectProvider.Current.CreateScope(nameof(StationSupply));_diagnostics=new StationSupplyDiagnostics(log,settings);if(_prefabs.Stations.TryGetValue(StringExtensionMethods.GetStableHashCode("incinerator"),out var obliterator)){_obliterator=new(Time.unscaledTime,obliterator.Intakes[0].QuietSeconds);var categories=new StationSupplyItemCategories();_disposalItem=prefab=>categories.Allowed(prefab,settings.ObliteratorCategories.Value);}ObjectTransferAuthority authority=null;StructureContext context=null;IDisposable messages=null;try{authority=new(players.Presence,module.Fail,nameof(StationSupply),true,ManualRequest);if(settings.Fermenters.Value){_=FermenterAccess.Cover;context=new();}_scope.Index(_prefabs.Accept);_authority=authority;_context=context;messages=players.RoutedMessages.Subscribe(Observe,module.Fail);_messages=messages;if(_playerHosted)InstallLocalHooks();_diagnostics.Configuration(Time.unscaledTime,_prefabs);}catch{ModuleCleanup.Run(log,nameof(StationSupply),RemoveLocalHooks,()=>messages?.Dispose(),()=>authority?.Dispose(),()=>_scope.Dispose(),()=>context?.Dispose());throw;}}

  /// <summary>
  /// Each prefix returns void, so under Harmony it only observes the call and never skips the
  /// original RPC.
  /// </summary>
  private void InstallLocalHooks()
  {
    _localHooks=new("heimkit.station_supply.local");
    // All three container RPCs share LocalContainerRequest, which uses __originalMethod to tell
    // them apart.
    foreach(var method in new[]{"RPC_RequestOpen","RPC_RequestStack","RPC_RequestTakeAll"})_localHooks.Patch(AccessTools.Method(typeof(Container),method),prefix:new(typeof(StationSupplyController),nameof(LocalContainerRequest)));
    if(_obliterator!=null)_localHooks.Patch(AccessTools.Method(typeof(Incinerator),"RPC_RequestIncinerate"),prefix:new(typeof(StationSupplyController),nameof(LocalLeverRequest)));
    // Assigned only after every patch has succeeded. The prefixes return immediately while it is
    // null.
    _local=this;
  }
  /// <summary>
  /// Clears _local only if it still points at this instance. This also works when hooks were never
  /// installed, because _localHooks may be null.
  /// </summary>
  private void RemoveLocalHooks(){if(_local==this)_local=null;_localHooks?.UnpatchSelf();_localHooks=null;}
  private static void LocalContainerRequest(Container __instance,long uid,System.Reflection.MethodBase __originalMethod)
  {
    // Only requests whose uid equals this session's ID are handled here, that is, requests made by
    // the host's own player.
    var controller=_local;if(controller==null||uid!=ZDOMan.GetSessionID())return;
    if(!__instance.TryGetComponent(out ZNetView view)||!view.IsValid())return;var record=view.GetZDO();
    // Accepts chest prefabs, and station prefabs only when their first intake is an obliterator;
    // any other record is ignored.
    if(!controller._prefabs.Chests.ContainsKey(record.GetPrefab())&&(!controller._prefabs.Stations.TryGetValue(record.GetPrefab(),out var station)||station.Intakes[0].Kind!=SupplyKind.Obliterator))return;
    // Every one of the three requests refreshes the manual-access time. Only the open request is
    // also reported to chest-open diagnostics.
    var time=Time.unscaledTime;controller._manual.Observe(record.m_uid,time);if(__originalMethod.Name=="RPC_RequestOpen")controller.ObserveChestOpen(record,uid,time);
  }
  private static void LocalLeverRequest(Incinerator __instance,long uid)
  {
    var controller=_local;if(controller==null||uid!=ZDOMan.GetSessionID())return;
    // Reports the lever use to the obliterator observer, keyed by the stable hash of the RPC name,
    // the same kind of method value Observe receives.
    if(__instance.TryGetComponent(out ZNetView view)&&view.IsValid())controller._obliterator?.Observe(view.GetZDO().m_uid,"RPC_RequestIncinerate".GetStableHashCode(),Time.unscaledTime);
  }

  /// <summary>
  /// Order of work per tick: flush diagnostics, service queued container requests, handle time
  /// skip, advance active transactions, then either continue discovery or evaluate candidates for
  /// new work.
  /// </summary>
  public void Tick(float now)
  {
    if(_disposed)return;
    _diagnostics.FlushTransfers(now);_authority.TickContainerRequests(now);
    // During a sleep time skip, active transactions are ended with sleep_skip. With nothing
    // active, only a throttled notice is recorded once per interval, and no new work starts.
    if(EnvMan.instance.IsTimeSkipping()){if(_active.Count!=0){EndAll(now,"sleep_skip");return;}if(ModuleScheduler.Current.Due(this,"sleep_notice",now,_settings.IntervalSeconds.Value))Evidence(now,"sleep_skip");return;}
    // Active transactions advance at most every 0.2 s. When MaxActiveTransactions is 1, advancing
    // uses up the tick, so evaluation waits for the next tick even if the transaction just ended.
    if(_active.Count!=0){if(!ModuleScheduler.Current.Due(this,"transaction",now,.2f))return;using var timing=_diagnostics.OptionalEnabled?_diagnostics.Measure(now,_timingScope):default;AdvanceSet(now);if(_settings.MaxActiveTransactions.Value==1)return;}
    if(HoldNewWork||_active.Count>=_settings.MaxActiveTransactions.Value)return;
    var range=_settings.ScanRangeMeters.Value;
    // While no evaluated candidates remain, a discovery pass is started or continued; otherwise
    // the candidates from the last pass are evaluated.
    if(_remaining==0)
    {
      // A pass starts only when the discovery interval is due. The scope center is captured here
      // so later range checks measure from the scan origin.
      if(_scan==null){if(!ModuleScheduler.Current.Due(this,"discovery",now,_settings.IntervalSeconds.Value,true))return;_candidateIds.Clear();if(!_scope.BeginCandidateScan(range,_candidateIds,out _scan,true)){Evidence(now,_scope.UnavailableReason??"player_scope_unavailable");return;}_scanCenter=_scope.Center;}
      if(!_discovery.Due(this,now))return;
      using var operation=_discovery.Begin(now);
      // Advances the scan by one budgeted slice, so a pass can span several ticks.
      var complete=WorkSlice.Advance(_scan,2,64,null,operation);
      // An oversized pass is dropped entirely and the interval schedule decides when the next one
      // starts.
      if(_candidateIds.Count>MaximumDiscoveryRecords){_scan.Dispose();_scan=null;_candidateIds.Clear();Evidence(now,"record_limit_exceeded");return;}
      if(!complete)return;
      // Evaluation resumes at _cursor modulo the new count. For example, cursor 7 with 5
      // candidates starts at index 2. An empty pass postpones discovery by one interval.
      _scan.Dispose();_scan=null;_remaining=_candidateIds.Count;_nextCandidate=_remaining==0?0:_cursor%_remaining;_visits=0;if(_remaining==0)ModuleScheduler.Current.Postpone(this,"discovery",now,_settings.IntervalSeconds.Value);
    }
    else
    {
      if(!_evaluation.Due(this,now))return;
      using var timing=_diagnostics.OptionalEnabled?_diagnostics.Measure(now,_timingScope):default;

      // firstNew marks where new transactions will be appended, so AdvanceSet runs only the
      // transactions created by this evaluation, in the same tick.
      var firstNew=_active.Count;EvaluateCandidates(now,range);if(_remaining==0)ModuleScheduler.Current.Postpone(this,"discovery",now,_settings.IntervalSeconds.Value);AdvanceSet(now,firstNew);
    }
  }
  /// <summary>
  /// Each candidate uses one budget unit. Per station, intakes are tried from a rotating start, and
  /// the first intake that yields a transaction ends that station's loop. The scope refresh and
  /// list rebuild happen lazily, once per call, when the first real station is found.
  /// </summary>
  private void EvaluateCandidates(float now,float range)
  {
    using var budget=_evaluation.Begin(now);var prepared=false;
    while(_remaining>0&&_active.Count<_settings.MaxActiveTransactions.Value&&budget.Take())
    {
      // The index wraps modulo the candidate count, and _cursor stores the next index so the
      // following pass resumes after the last station examined.
      var id=_candidateIds[_nextCandidate];_nextCandidate=(_nextCandidate+1)%_candidateIds.Count;_cursor=_nextCandidate;
      _remaining--;
      var station=ZDOMan.instance.GetZDO(id);
      // Skips missing records, records replaced under the same ID, non-station prefabs, and
      // stations farther than range from the scan center (squared distances are compared). None of
      // these counts toward _visits.
      if(station==null||!station.IsValid()||station.m_uid!=id||!_prefabs.Stations.TryGetValue(station.GetPrefab(),out var definition)
        ||(station.GetPosition()-_scanCenter).sqrMagnitude>range*range)continue;
      // Reaching MaxStationsPerPass ends the pass after this station. With a limit of 3, the third
      // visit sets _remaining to zero; with a limit of 1 or less, the first visit does.
      if(++_visits>=_settings.MaxStationsPerPass.Value)_remaining=0;
      if(!prepared)
      {
        // If the scope cannot be refreshed, the rest of the pass is abandoned, not only this
        // station.
        using(_diagnostics.Stage("world_discovery")){if(!_scope.RefreshAt(_scanCenter,range,true)){Evidence(now,_scope.UnavailableReason??"player_scope_unavailable");_remaining=0;return;}PrepareSelections();}
        Evidence(now,"player_scope_ready");_diagnostics.Scope(now,_stations.Count,_chestRecords.Count,_counts);prepared=true;
      }

      // A station already taking part in an active transaction, as station or as chest, is
      // skipped.
      if(!Disjoint(_active,station.m_uid,station.m_uid)){Evidence(now,"record_in_active_transaction",station);continue;}
      // Conditions are checked in order, and the first failing condition supplies the reason.
      var stationReason=station.GetLong(ZDOVars.s_creator,0L)==0L?"station_not_player_built":
        !StationSupplyRules.NativeScale(station)?"station_non_native_scale":
        !_scope.InRange(station.GetPosition(),range)||!_scope.PlayerNear(station.GetPosition(),range)?"station_outside_player_range":
        Character.InInterior(station.GetPosition())?"station_in_interior":
        !NativeCharacterHealth.IsAlive(station)?"station_not_alive":null;
      if(stationReason!=null){Evidence(now,stationReason,station);continue;}
      // _intakeOrder supplies the starting offset, so a station with several intakes does not
      // always try the same intake first.
      var first=_intakeOrder.Start(station,definition.Intakes.Length);
      for(var offset=0;offset<definition.Intakes.Length;offset++)
      {
        var intake=definition.Intakes[(first+offset)%definition.Intakes.Length];
        var waitReason=IntakeWait(station,intake,now,out var waitLeft);
        if(waitReason!=null){Evidence(now,waitReason,station,intake,remaining:waitLeft);continue;}
        var chest=Select(station,intake,now,out var selection);
        if(chest==null){Evidence(now,"no_chest_at_intake",station,intake,selection:selection);continue;}
        // On player-hosted worlds, both records must already be owned by this session before a
        // transaction may start.
        if(_playerHosted&&(station.GetOwner()!=ZDOMan.GetSessionID()||chest.GetOwner()!=ZDOMan.GetSessionID())){Evidence(now,"waiting_for_host_ownership",station,intake,chest,selection);continue;}
        if(!Disjoint(_active,station.m_uid,chest.m_uid)){Evidence(now,"record_in_active_transaction",station,intake,chest,selection);continue;}
        // An open chest gets a fresh manual observation, which restarts the window that Available
        // checks on the next line.
        if(Open(chest)){_manual.Observe(chest.m_uid,now);Evidence(now,"selected_chest_open",station,intake,chest,selection);continue;}
        if(!_manual.Available(chest.m_uid,now,out var remaining)){Evidence(now,"selected_chest_manual_grace",station,intake,chest,selection,remaining:remaining);continue;}
        if(!Access(station,chest)){Evidence(now,"ward_access_denied",station,intake,chest,selection);continue;}
        var bytes=chest.GetByteArray(ZDOVars.s_items,null);
        // A null payload means unavailable. The single exact six-byte pattern tested here means
        // empty. Any other payload of six bytes or fewer is invalid. Only actionable reasons add a
        // failure count and a preflight incident.
        if(bytes==null||bytes.Length<=6){var reason=bytes==null?"source_inventory_unavailable":
          bytes.Length==6&&bytes[0]==110&&bytes[1]==0&&bytes[2]==0&&bytes[3]==0&&bytes[4]==0&&bytes[5]==0?"selected_chest_empty":"invalid_source_inventory";if(StationSupplyDiagnostics.Actionable(reason)){_counts.Failures++;using(_diagnostics.Stage("diagnostics"))_diagnostics.PreflightIncident(now,definition.Name,station.m_uid,intake.Kind,chest.m_uid,reason);}Evidence(now,reason,station,intake,chest,selection);continue;}
        // A chest and intake remembered by End from a cancelled transaction are skipped with the
        // stored status for as long as TryGet matches them.
        if(_inputHistory.TryGet(chest,intake,out var history)){Evidence(now,history.Status,station,intake,chest,selection,inventory:history);continue;}
        var stationReady=_authority.Preflight(station,out var stationCode);
        var chestReady=_authority.Preflight(chest,out var chestCode);
        // The retry state combines owner connections and preflight readiness. _retry.Ready applies
        // backoff keyed by station, intake and chest before any ownership attempt.
        var state=RetryState(station,chest,stationReady,chestReady);
        if(!_retry.Ready(station.m_uid,intake,chest.m_uid,state,now,out var until)){HeimKit.Core.Diagnostics.ServerPerformance.RetryDeferrals.Add(0);Evidence(now,"ownership_retry_backoff",station,intake,chest,selection,remaining:until);continue;}
        // Failed preflight is recorded as a retry failure, so the next attempt waits out the
        // backoff.
        if(!stationReady||!chestReady){_retry.Failed(station.m_uid,intake,chest.m_uid,state,now);Evidence(now,!stationReady?"station_ownership_unavailable":"chest_ownership_unavailable",station,intake,chest,selection,detail:!stationReady?stationCode:chestCode);continue;}
        // Position and rotation are snapshotted here so Advance can detect moves before it
        // commits.
        var transaction=new SupplyTransaction{Station=new(station),Chest=new(chest),Definition=definition,Intake=intake,StationPosition=station.GetPosition(),StationRotation=station.GetRotation(),ChestPosition=chest.GetPosition(),Started=now,Selection=selection,Stage="ownership_acquisition"};
        // The station lease is treated as a container only for obliterator intakes, since only
        // those read and write the station's inventory.
        transaction.Chest.ManualContainerAccess=true;transaction.Station.ManualContainerAccess=intake.Kind==SupplyKind.Obliterator;
        _active.Add(transaction);_currentTransaction=transaction;_counts.Transactions++;
        using(_diagnostics.Stage("ownership"))
        {
          // The station is acquired before the chest. A failed acquire ends the transaction at
          // once and leaves the intake loop. With a single slot, evaluation stops for this tick.
          if(!_authority.Acquire(transaction.Station,now,out var stationWait)){transaction.StationWait=stationWait;End(transaction,now,"station_ownership_unavailable");if(_settings.MaxActiveTransactions.Value==1)return;break;}
          // A lease with a PreviousPeer counts as a source drain; Drained later waits on that
          // peer.
          if(transaction.Station.PreviousPeer!=null)_counts.SourceDrains++;
          if(!_authority.Acquire(transaction.Chest,now,out var chestWait)){transaction.ChestWait=chestWait;End(transaction,now,"chest_ownership_unavailable");if(_settings.MaxActiveTransactions.Value==1)return;break;}
          if(transaction.Chest.PreviousPeer!=null)_counts.SourceDrains++;
        }
        // On success the transaction stays active in the drain stage, and AdvanceSet continues it.
        transaction.Stage="source_state_drain";_currentTransaction=null;break;
      }
    }
  }
  /// <summary>
  /// Returns false when either ID is the station or the chest of any active transaction. Checking
  /// across both roles stops one record from being a station in one transaction and a chest in
  /// another. Passing the same ID twice checks a single record.
  /// </summary>
  internal static bool Disjoint(IReadOnlyList<SupplyTransaction>active,ZDOID station,ZDOID chest){for(var i=0;i<active.Count;i++){var existing=active[i];if(existing.Station.Id==station||existing.Station.Id==chest||existing.Chest.Id==station||existing.Chest.Id==chest)return false;}return true;}

  /// <summary>
  /// Advance may End a transaction, which removes it and shifts later entries down. The index only
  /// moves on when the same transaction is still at that position. For example, with [A,B,C], if A
  /// ends, B moves to index 0 and is processed next.
  /// </summary>
  private void AdvanceSet(float now,int start=0)
  {
    for(var index=start;index<_active.Count;)
    {
      var transaction=_active[index];
      _currentTransaction=transaction;
      using(var operation=_progress.Begin(now))
      {
        operation.Count(1);
        Advance(transaction,now);
      }
      _currentTransaction=null;
      if(index<_active.Count&&_active[index]==transaction)index++;
    }
  }
  /// <summary>
  /// A prefab listed as both chest and station is classified as a chest only. Clearing
  /// _chestsPrepared forces chest rejections to be recomputed from the new records.
  /// </summary>
  private void PrepareSelections()
  {
    _stations.Clear();_chestRecords.Clear();_chests.Clear();_wards.Clear();_chestsPrepared=false;
    foreach(var candidate in _scope.Records)
    {
      var prefab=candidate.GetPrefab();
      if(_prefabs.Chests.ContainsKey(prefab))_chestRecords.Add(candidate);
      else if(_prefabs.Stations.ContainsKey(prefab))_stations.Add(candidate);
      else if(_prefabs.Wards.ContainsKey(prefab))_wards.Add(candidate);
    }
  }
  /// <summary>
  /// Invalid records are dropped. Others get a fixed rejection that does not depend on the station,
  /// or null if none applies.
  /// </summary>
  private void PrepareChests()
  {
    if(_chestsPrepared)return;
    foreach(var record in _chestRecords)
    {
      if(!record.IsValid())continue;
      var reason=record.GetLong(ZDOVars.s_creator,0L)==0L?"chest_not_player_built":!NativeCharacterHealth.IsAlive(record)?"chest_not_alive":!StationSupplyRules.NativeScale(record)?"chest_non_native_scale":null;
      _chests.Add(new(record,reason));
    }
    _chestsPrepared=true;
  }
  /// <summary>
  /// The nearest chest that passes the placement geometry wins, and StationSupplyRules.Prefer
  /// breaks ties using record IDs. Rejection counts and the nearest rejected chest are gathered
  /// only when diagnostics allow sampling.
  /// </summary>
  private ZDO Select(ZDO station,SupplyIntake intake,float now,out SupplySelection selection)
  {
    using var timing=_diagnostics.Stage("chest_selection");
    selection=new(){Checked=true};PrepareChests();ZDO satisfying=null;var satisfyingDistance=float.MaxValue;
    var measureThisCandidate=_diagnostics.SelectionReady(now);selection.CountsMeasured=measureThisCandidate;
    var nearestBlocked=float.MaxValue;var placement=StationSupplyRules.Placement(station.GetPosition(),station.GetRotation(),intake.LocalPoint,_settings.ChestRangeMeters.Value,_settings.ChestHeightToleranceMeters.Value,intake.AllowChestOnAnySide);
    foreach(var entry in _chests)
    {
      var chest=entry.Record;var rejection=entry.Rejection;
      // Chests already rejected by PrepareChests skip the geometry check and keep their earlier
      // reason.
      var distance=rejection==null?StationSupplyRules.Distance(placement,entry.Position,out rejection):default(float?);
      if(measureThisCandidate)
      {
        if(distance.HasValue)selection.Eligible++;else
        {
          if(rejection=="chest_height_exceeded")selection.WrongHeight++;else if(rejection=="chest_on_inward_side")selection.WrongSide++;else if(rejection=="chest_range_exceeded")selection.OutOfRange++;else selection.Ineligible++;
          // Horizontal offset from the station's anchor point, ignoring height. It only ranks
          // rejected chests for diagnostics.
          var horizontal=entry.Position-placement.Station-placement.Anchor;horizontal.y=0;
          var distanceSquared=horizontal.sqrMagnitude;
          // The Finite check keeps NaN or infinite distances from becoming the nearest rejected
          // chest.
          if(PlayerWorldScope.Finite(distanceSquared)&&(selection.NearestRejected==null||StationSupplyRules.Prefer(distanceSquared,chest.m_uid,nearestBlocked,selection.NearestRejected.m_uid))){selection.NearestRejected=chest;selection.Rejection=rejection;nearestBlocked=distanceSquared;}
        }
      }
      if(distance.HasValue&&(satisfying==null||StationSupplyRules.Prefer(distance.Value,chest.m_uid,satisfyingDistance,satisfying.m_uid))){satisfying=chest;satisfyingDistance=distance.Value;}
    }
    // Returns null when no chest passes.
    selection.Selected=satisfying;return satisfying;
  }
  /// <summary>
  /// Ward rules use the station creator and both positions against the wards from the latest
  /// PrepareSelections.
  /// </summary>
  private bool Access(ZDO station,ZDO chest)
  {using var timing=_diagnostics.Stage("native_context");return StationSupplyAccess.Allowed(_wards,_prefabs.Wards,station.GetLong(ZDOVars.s_creator,0L),station.GetPosition(),chest.GetPosition());}
  /// <summary>
  /// A nonzero in-use value on the record is enough. Otherwise a loaded instance is asked, falling
  /// back to an incinerator's container. An unloaded chest with no flag set counts as closed.
  /// </summary>
  private static bool Open(ZDO chest)
  {
    if(chest.GetInt(ZDOVars.s_inUse,0)!=0)return true;
    var view=ZNetScene.instance.FindInstance(chest);
    var container=view==null?null:view.GetComponent<Container>();
    if(container==null&&view!=null)container=view.GetComponent<Incinerator>()?.m_container;
    return container!=null&&container.IsInUse();
  }
  /// <summary>
  /// Returns the first reason the intake must wait, or null. Non-obliterator intakes only need
  /// room. Obliterators then check, in order: manual grace, categories, observer, quiet time, open
  /// state and local busy state. remaining comes from Available or Quiet.
  /// </summary>
  private string IntakeWait(ZDO station,SupplyIntake intake,float now,out float remaining)
  {
    // For an obliterator, having no room means the machine is open, so that also counts as manual
    // access.
    remaining=0;if(!Room(station,intake)){if(intake.Kind==SupplyKind.Obliterator)_manual.Observe(station.m_uid,now);return intake.Kind==SupplyKind.Obliterator?"obliterator_open":"station_has_no_room";}
    if(intake.Kind!=SupplyKind.Obliterator)return null;
    if(!_manual.Available(station.m_uid,now,out remaining))return"obliterator_manual_grace";
    if(_settings.ObliteratorCategories.Value==ObliteratorCategories.None)return"obliterator_no_categories_selected";
    if(_obliterator==null)return"obliterator_observer_unavailable";
    if(!_obliterator.Quiet(station.m_uid,now,out var reason,out remaining))return reason;
    if(Open(station)){_manual.Observe(station.m_uid,now);return"obliterator_open";}
    if(StationSupplyObliterator.LocallyBusy(ZNetScene.instance.FindInstance(station)?.GetComponent<Incinerator>()))return"obliterator_locally_busy";
    return null;
  }
  private static bool Room(ZDO station,SupplyIntake intake)
  {
    // A missing fuel value is read as the intake's DefaultFuel before it is compared with
    // capacity.
    if(intake.Kind==SupplyKind.Fuel)return StationSupplyRules.FuelRoom(station.GetFloat(ZDOVars.s_fuel,intake.DefaultFuel),intake.Capacity);
    if(intake.Kind==SupplyKind.Obliterator)return!Open(station);
    // A fermenter accepts a visit only while its content value is zero; other kinds need queue room.
    if(intake.Kind==SupplyKind.Fermenter)return station.GetInt(ZDOVars.s_content,0)==0;
    // Queue-based intakes check the queued count against capacity.
    return StationSupplyRules.QueueRoom(station.GetInt(ZDOVars.s_queued,0),intake.Capacity);
  }
  /// <summary>
  /// The lease must be held, and the record must still be the one registered under its ID. Outside
  /// the drain phase, the lease is ready once this session owns the record. In the drain phase, the
  /// previous owner must be reachable, its barrier must be echoed and the source state must be
  /// observed, after which the lease moves to Modify.
  /// </summary>
  private bool Drained(SupplyLease lease,float now,out string reason)
  {
    reason="native_state_ready";
    if(!_authority.Holds(lease)){reason="lease_not_held";return false;}
    if(!lease.Record.IsValid()||ZDOMan.instance.GetZDO(lease.Id)!=lease.Record){reason="record_replaced_or_removed";return false;}
    if(lease.Phase!=LeasePhase.Drain){if(lease.Record.GetOwner()==ZDOMan.GetSessionID())return true;reason="server_owner_not_observed";return false;}
    if(lease.PreviousPeer==null||!_authority.CanSend(lease.PreviousPeer)){reason="previous_owner_transport_unavailable";return false;}
    if(!_authority.Echoed(lease.Barrier)){reason="awaiting_owner_barrier";return false;}
    // The two-second timer starts at the first call after the echo. For example, echo seen at
    // t=100 means source state is requested again at t=102, which counts as another drain.
    if(!lease.SourceStateObserved){if(lease.SourceEchoTime==0)lease.SourceEchoTime=now;if(now-lease.SourceEchoTime>=2){_authority.ForgetBarrier(lease.Barrier);_counts.SourceDrains++;_authority.RequestSourceState(lease,now);}reason="awaiting_source_state";return false;}
    _authority.ForgetBarrier(lease.Barrier);lease.Phase=LeasePhase.Modify;return true;
  }
  /// <summary>
  /// Committed transactions only wait on client refresh. Others go through scope and transport
  /// checks, a 10 s timeout from Started, lease draining, full revalidation, inventory withdrawal
  /// and commit.
  /// </summary>
  private void Advance(SupplyTransaction t,float now)
  {
    if(t.Committed){PublishComplete(t,now);return;}
    // A refresh without record collection only confirms the scope is still available; the full
    // refresh waits until draining has finished.
    using(_diagnostics.Stage("world_discovery"))if(!_scope.RefreshAt(t.StationPosition,_settings.ScanRangeMeters.Value,false)){End(t,now,_scope.UnavailableReason??"player_scope_unavailable");return;}
    if((t.Station.PreviousPeer!=null&&!_authority.CanSend(t.Station.PreviousPeer))||(t.Chest.PreviousPeer!=null&&!_authority.CanSend(t.Chest.PreviousPeer))){End(t,now,"source_transport_unavailable");return;}
    if(now-t.Started>10f){End(t,now,"native_state_timeout");return;}
    // Both leases must be drained before any inventory is read. Until then the method returns
    // without ending, and the timeout above bounds the wait.
    using(_diagnostics.Stage("ownership")){var stationReady=Drained(t.Station,now,out var stationDrain);var chestReady=Drained(t.Chest,now,out var chestDrain);t.StationWait=stationDrain;t.ChestWait=chestDrain;if(!stationReady||!chestReady){Evidence(now,"draining_native_state",t.Station.Record,t.Intake,t.Chest.Record,t.Selection,t);return;}}
    // Any manual request on either record during the transaction makes the transaction give way.
    if(t.Station.ManualInteractionRequested||t.Chest.ManualInteractionRequested){_counts.ManualYielded++;End(t,now,"manual_container_priority");return;}
    using(_diagnostics.Stage("world_discovery")){if(!_scope.RefreshAt(t.StationPosition,_settings.ScanRangeMeters.Value,true)){End(t,now,_scope.UnavailableReason??"player_scope_unavailable");return;}PrepareSelections();}
    var station=t.Station.Record;var chest=t.Chest.Record;
    // Tolerances are a squared distance of 0.001, about 0.03 m, and 0.1 degrees of rotation.
    var reason=(station.GetPosition()-t.StationPosition).sqrMagnitude>.001f?"station_moved":
      (chest.GetPosition()-t.ChestPosition).sqrMagnitude>.001f?"selected_chest_moved":
      Quaternion.Angle(station.GetRotation(),t.StationRotation)>.1f?"station_rotated":
      station.GetLong(ZDOVars.s_creator,0L)==0L?"station_creator_removed":
      chest.GetLong(ZDOVars.s_creator,0L)==0L?"chest_creator_removed":
      !StationSupplyRules.NativeScale(station)?"station_non_native_scale":
      !StationSupplyRules.NativeScale(chest)?"chest_non_native_scale":null;
    if(reason!=null){End(t,now,reason);return;}
    // Waits and manual grace are checked again against the drained, current state.
    reason=IntakeWait(station,t.Intake,now,out var remaining);if(reason!=null){End(t,now,reason,remaining:remaining);return;}
    if(Open(chest)){_manual.Observe(chest.m_uid,now);End(t,now,"selected_chest_open");return;}
    if(!_manual.Available(chest.m_uid,now,out remaining)){End(t,now,"selected_chest_manual_grace",remaining:remaining);return;}
    // Selection is rerun on the rebuilt lists. If a different chest is now preferred, the
    // transaction ends rather than use the old choice.
    var latest=Select(station,t.Intake,now,out var selected);t.Selection=selected;if(latest!=chest){End(t,now,"selected_chest_changed");return;}
    if(!Access(station,chest)){End(t,now,"ward_access_denied");return;}
    if(t.Intake.Kind==SupplyKind.Fermenter)
    {
      using(_diagnostics.Stage("native_context")){
        // A missing context or instance returns without ending, so the check repeats on later
        // ticks until the timeout.
        t.Stage="fermenter_context";if(_context==null||!_context.Prepare(_scope,station,now)){Evidence(now,"fermenter_context_unavailable",station,t.Intake,chest,t.Selection,t,_context?.WaitReason);return;}
        var view=ZNetScene.instance.FindInstance(station);var fermenter=view==null?null:view.GetComponent<Fermenter>();
        if(fermenter==null){Evidence(now,"fermenter_instance_unavailable",station,t.Intake,chest,t.Selection,t);return;}
        FermenterAccess.Cover(fermenter,0,true);if(!FermenterAccess.Roof(fermenter)){End(t,now,"fermenter_missing_roof");return;}if(FermenterAccess.Exposed(fermenter)){End(t,now,"fermenter_exposed");return;}
      }
    }
    // Indexed directly, since selection only returns records whose prefab is in the chest table.
    var container=_prefabs.Chests[chest.GetPrefab()];
    // The source bytes and revision are kept for commit and for the input history written by End.
    t.Stage="source_inventory";var sourceBytes=chest.GetByteArray(ZDOVars.s_items,null);if(sourceBytes==null){End(t,now,"source_inventory_unavailable");return;}t.SourceInventory=sourceBytes;t.SourceRevision=chest.DataRevision;
    // VisitRoom caps the visit by the intake kind's free room and MaxItemsPerVisit.
    var maximum=StationSupplyRules.VisitRoom(t.Intake.Kind,station.GetFloat(ZDOVars.s_fuel,t.Intake.DefaultFuel),station.GetInt(ZDOVars.s_queued,0),station.GetInt(ZDOVars.s_content,0),t.Intake.Capacity,_settings.MaxItemsPerVisit.Value);
    InventoryBatch batch;
    // For obliterators, the category filter decides which source items may be withdrawn. A null
    // batch ends the transaction with the read status.
    using(_diagnostics.Stage("inventory_read"))batch=NativeInventory.WithdrawMany(sourceBytes,container.m_width,container.m_height,t.Intake.Items,maximum,out t.Inventory,t.Intake.Kind==SupplyKind.Obliterator?_disposalItem:null);
    if(batch==null){End(t,now,t.Inventory.Status);return;}
    t.BatchSize=batch.Items.Count;
    var itemNames=new string[batch.Items.Count];var maximumStacks=new int[batch.Items.Count];
    for(var itemIndex=0;itemIndex<batch.Items.Count;itemIndex++)
    {
      var withdrawal=batch.Items[itemIndex];
      var itemName="";
      // The name comes from the first configured item with the same prefab whose stack does not
      // exceed that item's configured maximum.
      for(var index=0;index<t.Intake.Items.Length;index++)if(t.Intake.Items[index]==withdrawal.Prefab&&withdrawal.OriginalStack<=t.Intake.MaximumStacks[index]){itemName=t.Intake.ItemNames[index];maximumStacks[itemIndex]=t.Intake.MaximumStacks[index];break;}
      if(t.Intake.Kind==SupplyKind.Obliterator)
      {
        var itemPrefab=PrefabRegistry.Current.Prefab(withdrawal.Prefab);var drop=PrefabRegistry.Component<ItemDrop>(itemPrefab);
        // Obliterator intakes instead use the item's own maximum stack size.
        if(itemPrefab!=null&&drop!=null&&withdrawal.OriginalStack<=drop.m_itemData.m_shared.m_maxStackSize){itemName=itemPrefab.name;maximumStacks[itemIndex]=drop.m_itemData.m_shared.m_maxStackSize;}
      }
      // A withdrawn item with no name ends the transaction, naming its prefab and stack.
      if(itemName.Length==0){End(t,now,"invalid_resource_stack","prefab="+withdrawal.Prefab+",stack="+withdrawal.OriginalStack);return;}
      itemNames[itemIndex]=itemName;
    }
    t.Item=itemNames[0];
    // The loaded chest instance, if any, is reloaded through a callback after commit.
    var live=ZNetScene.instance.FindInstance(chest)?.GetComponent<Container>();
    bool ok;
    if(t.Intake.Kind==SupplyKind.Obliterator)
    {
      t.Stage="destination_inventory";
      // The Incinerator accepts any valid item; its category rule governs only
      // which source resources this intake may consume, never what players place
      // directly into the machine.
      var incineratorBytes=station.GetByteArray(ZDOVars.s_items,null);
      byte[] destinationBytes;int accepted;InventoryReadEvidence destinationEvidence;
      // Inserts into the incinerator's bytes, or into an empty inventory when it has none.
      // accepted can be smaller than the batch, and Limit trims the batch to that count before
      // commit.
      using(_diagnostics.Stage("inventory_read"))destinationBytes=NativeInventory.InsertMany(incineratorBytes??NativeInventory.Empty(),t.Intake.InventoryWidth,t.Intake.InventoryHeight,batch.Items,maximumStacks,out accepted,out destinationEvidence);
      if(destinationBytes==null){t.Inventory=destinationEvidence;End(t,now,destinationEvidence.Status,"destination_inventory");return;}
      batch.Limit(accepted);
      t.BatchSize=batch.Items.Count;
      var incinerator=ZNetScene.instance.FindInstance(station)?.GetComponent<Incinerator>();
      var targetContainer=incinerator==null?null:incinerator.m_container;
      t.Stage="commit";
      // The commit receives both byte snapshots, plus reload callbacks for whichever instances are
      // loaded.
      using(_diagnostics.Stage("commit"))ok=StationSupplyContainerTransfer.TryCommit(t,sourceBytes,incineratorBytes,batch,destinationBytes,out reason,live==null?null:()=>NativeInventory.Reload(live),targetContainer==null?null:()=>NativeInventory.Reload(targetContainer));
    }
    else
    {
      t.Stage="commit";
      // Non-obliterator commits also receive the current network time in ticks.
      using(_diagnostics.Stage("commit"))ok=StationSupplyTransfer.TryCommit(t,sourceBytes,batch,itemNames,ZNet.instance.GetTime().Ticks,out reason,live==null?null:()=>NativeInventory.Reload(live));
    }
    if(!ok){End(t,now,reason);return;}
    // After commit, both leases enter Cleanup, and the transaction waits only on client refresh.
    t.Committed=true;t.Station.Phase=LeasePhase.Cleanup;t.Chest.Phase=LeasePhase.Cleanup;t.PublishedAt=now;_counts.Transfers+=t.BatchSize;t.Stage="client_refresh";_diagnostics.Transferred(now,t.BatchSize);
    Evidence(now,"resource_transferred",station,t.Intake,chest,t.Selection,t);
    using(_diagnostics.Stage("client_refresh"))
      foreach(var peer in _players.Presence.Peers)if(peer.IsReady()&&peer.m_uid!=ZDOMan.GetSessionID())t.Echoes.Add((peer,RefreshClient(t,peer,now)));
    PublishComplete(t,now);
  }
  /// <summary>
  /// True only while the peer is still listed in presence and ready.
  /// </summary>
  private bool Connected(ZNetPeer peer){var peers=_players.Presence.Peers;for(var index=0;index<peers.Count;index++)if(peers[index]==peer)return peers[index].IsReady();return false;}
  /// <summary>
  /// Completes once at least 0.5 s have passed since publish and every connected peer has echoed
  /// its barrier. Peers that have disconnected are ignored. A zero barrier is resent once sending
  /// works again. Pending fields are rebuilt on each call for diagnostics. After 10 s it ends with
  /// a timeout.
  /// </summary>
  private void PublishComplete(SupplyTransaction t,float now)
  {
    using var timing=_diagnostics.Stage("client_refresh");
    var complete=now-t.PublishedAt>=.5f;var detail=_diagnostics.VerboseEnabled;t.PendingRefresh=0;t.PendingPeer=0;t.PendingPeers.Clear();
    for(var index=0;index<t.Echoes.Count;index++){var echo=t.Echoes[index];if(!Connected(echo.Peer))continue;if(echo.Barrier==0&&_authority.CanSend(echo.Peer)){echo=(echo.Peer,RefreshClient(t,echo.Peer,now));t.Echoes[index]=echo;}if(!_authority.Echoed(echo.Barrier)){complete=false;t.PendingRefresh++;if(t.PendingPeer==0)t.PendingPeer=echo.Peer.m_uid;if(detail&&!t.PendingPeers.Contains(echo.Peer.m_uid))t.PendingPeers.Add(echo.Peer.m_uid);}}
    if(complete){End(t,now,"native_caches_refreshed");return;}
    if(now-t.PublishedAt>10){End(t,now,"client_refresh_timeout");return;}
    Evidence(now,"client_refresh_wait",t.Station.Record,t.Intake,t.Chest.Record,t.Selection,t);
  }
  private float RefreshClient(SupplyTransaction transaction,ZNetPeer peer,float now)
  {
    // Returns 0 when nothing could be sent, and PublishComplete retries later.
    if(!_authority.CanSend(peer))return 0;
    if(transaction.Intake.Kind==SupplyKind.Fermenter)_counts.StateSnapshots++;else _counts.CacheResets++;
    _counts.CacheResets+=1;
    return _authority.RefreshClientPair(peer,transaction.Station,transaction.Chest,transaction.Intake.Kind==SupplyKind.Fermenter,now);
  }

  /// <summary>
  /// Handles routed messages from ready peers in three cases: lever use, validated container
  /// requests, and untargeted pong replies.
  /// </summary>
  private void Observe(ZRpc rpc,ZPackage packet)
  {
    var peer=PlayerPeerLookup.Ready(_players.Presence.Peers,rpc);if(peer==null||!RoutedActivityReader.TryRead(packet,peer.m_uid,out var observed,out var method))return;
    if(_obliterator!=null&&StationSupplyObliterator.LeverMethod(method)){_obliterator.Observe(observed,method,Time.unscaledTime);return;}
    if(ContainerRequests.IsRequest(method))
    {
      var record=ZDOMan.instance.GetZDO(observed);
      // Container requests count only for eligible records, from nearby peers, whose payload has
      // exactly 8 bytes.
      if(record==null||!record.IsValid()||(!_prefabs.Chests.ContainsKey(record.GetPrefab())&&(!_prefabs.Stations.TryGetValue(record.GetPrefab(),out var station)||station.Intakes[0].Kind!=SupplyKind.Obliterator))||!ContainerRequests.Nearby(peer,record)||!RoutedActivityReader.TryReadParameters(packet,peer.m_uid,out _,out _,out var payload)||payload==null||payload.Size()!=8)return;
        var observedAt=Time.unscaledTime;_manual.Observe(observed,observedAt);
      if(ContainerRequests.IsOpen(method))ObserveChestOpen(record,peer.m_uid,observedAt);
      return;
    }
    if(method!=Pong||!observed.IsNone())return;
    if(!RoutedActivityReader.TryReadParameters(packet,peer.m_uid,out _,out _,out var body)||body==null)return;
    // The client time is passed on only when the float is the entire body.
    var clientTime=body.ReadSingle();if(body.GetPos()==body.Size())_authority.ObservePong(peer,clientTime);
  }
  /// <summary>
  /// Diagnostics only; it labels whether the opened chest belongs to an active transaction.
  /// </summary>
  private void ObserveChestOpen(ZDO record,long peer,float now)
  {
    if(!_diagnostics.OptionalEnabled)return;
    var within=!Disjoint(_active,record.m_uid,record.m_uid);
    _diagnostics.ChestOpen(now,record.m_uid,peer,within?"observed_in_transaction":"observed_outside_transaction",record.GetOwner());
  }
  /// <summary>
  /// Authority callback: every status refreshes manual access. already_open is neither counted nor
  /// treated as unavailable.
  /// </summary>
  private void ManualRequest(ZDOID id,long peer,int method,string status,float now,float elapsed)
  {
    _manual.Observe(id,now);
    if(ContainerRequests.IsOpen(method))_diagnostics.ChestOpen(now,id,peer,status,null,elapsed);
    if(status=="queued")_counts.ManualQueued++;else if(status=="replayed")_counts.ManualReplayed++;else if(status!="already_open"){_counts.ManualUnavailable++;_counts.Observe("manual_request_"+status);}
  }
  /// <summary>
  /// The reason is always counted. Detailed evidence is written only when optional diagnostics are
  /// on and Begin accepts the event. Drain waits are passed only for draining, and selection
  /// details only for candidate reasons.
  /// </summary>
  private void Evidence(float now,string reason,ZDO station=null,SupplyIntake intake=null,ZDO chest=null,SupplySelection selection=default,SupplyTransaction transaction=null,string detail=null,float remaining=0,InventoryReadEvidence inventory=default,bool terminal=false)
  {
      _counts.Observe(reason);if(!_diagnostics.OptionalEnabled)return;
      using var timing=_diagnostics.Stage("diagnostics");
      var draining=reason=="draining_native_state";
      var candidateEvidence=reason=="no_chest_at_intake"||reason=="selected_chest_changed";
      if(!_diagnostics.Begin(now,reason,station?.m_uid??default,intake?.Kind,chest?.m_uid??default,draining?transaction?.StationWait:null,draining?transaction?.ChestWait:null,candidateEvidence?selection.Rejection:null,candidateEvidence?selection.NearestRejected?.m_uid??default:default,candidateEvidence?selection.Selected?.m_uid??default:default,terminal))return;
      var definition=station!=null&&_prefabs.Stations.TryGetValue(station.GetPrefab(),out var foundDefinition)?foundDefinition:null;
      _diagnostics.Evidence(now,reason,definition?.Name,station,intake,chest,station?.GetRotation()??default,selection,transaction?.Inventory??inventory,transaction,detail,remaining,_scope,terminal);
  }
  internal LogFields FailureContext()
  {
    // Reports the transaction currently being worked on, or otherwise the first active one.
    var active=_currentTransaction??(_active.Count==0?null:_active[0]);if(active==null)return default;
    // Summarizes every active transaction as station/kind/chest with its stage and commit flag,
    // joined by "; ".
    var ownership=new StringBuilder();foreach(var transaction in _active){if(ownership.Length!=0)ownership.Append("; ");ownership.Append(transaction.Station.Id).Append('/').Append(transaction.Intake.Kind).Append('/').Append(transaction.Chest.Id).Append(" stage=").Append(transaction.Stage).Append(" committed=").Append(transaction.Committed);}
    return new LogField[]{DiagnosticLog.Field("station",active.Station.Id),DiagnosticLog.Field("intake",active.Intake.Kind),DiagnosticLog.Field("chest",active.Chest.Id),DiagnosticLog.Field("stage",active.Stage),DiagnosticLog.FieldAlways("committed",active.Committed),DiagnosticLog.Field("active_transactions",ownership.ToString())};
  }
  /// <summary>
  /// End removes its transaction before anything that can throw, so this loop always shrinks.
  /// Exceptions are collected and rethrown together.
  /// </summary>
  private void EndAll(float now,string reason)
  {
    List<Exception>failures=null;
    while(_active.Count!=0)
    {
      try{End(_active[0],now,reason);}
      catch(Exception error){(failures??=new()).Add(error);}
    }
    _currentTransaction=null;
    if(failures!=null)throw new AggregateException("StationSupply could not end all active transactions.",failures);
  }
  /// <summary>
  /// Removing first makes repeated calls no-ops. The finally block forgets barriers and releases
  /// both records even if diagnostics throw, then closes queued manual requests. Uncommitted
  /// transactions are remembered in input history, and ownership or timeout reasons feed the retry
  /// backoff.
  /// </summary>
  private void End(SupplyTransaction t,float now,string reason,string detail=null,float remaining=0)
  {
    if(!_active.Remove(t))return;_currentTransaction=t;
    try
    {
      if(reason=="native_caches_refreshed"){_counts.RefreshCompleted++;_diagnostics.Recovered(t);}else if(!t.Committed)_counts.Cancelled++;
      if(StationSupplyDiagnostics.Actionable(reason))_counts.Failures++;
      using(_diagnostics.Stage("diagnostics"))_diagnostics.Incident(now,t,reason);
      Evidence(now,reason,t.Station.Record,t.Intake,t.Chest.Record,t.Selection,t,detail,remaining,terminal:true);
    }
    finally
    {
      foreach(var echo in t.Echoes)_authority.ForgetBarrier(echo.Barrier);
      _authority.ForgetBarrier(t.Station.Barrier);_authority.ForgetBarrier(t.Chest.Barrier);
      bool released;using(_diagnostics.Stage("ownership"))released=ModuleCleanup.Run(_log,nameof(StationSupply),
        ()=>_authority.Release(t.Chest.Id,_playerHosted),()=>_authority.Release(t.Station.Id,_playerHosted));
      // Queued manual requests are replayed only when both releases succeeded and SafeManualReplay
      // agrees.
      var safe=released&&SafeManualReplay(t,reason);
      var closed=ModuleCleanup.Run(_log,nameof(StationSupply),
        ()=>_authority.FinishContainerRequests(t.Chest,safe,now),()=>_authority.FinishContainerRequests(t.Station,safe,now));
      if(!released||!closed)throw new InvalidOperationException("StationSupply could not release all transaction records or manual requests.");
      if(!t.Committed)_inputHistory.Remember(t.Chest.Record,t.Intake,t.SourceRevision,t.SourceInventory,t.Inventory);
      // Only these four reasons add to the retry backoff for this station, intake and chest.
      if(reason=="native_state_timeout"||reason=="station_ownership_unavailable"||reason=="chest_ownership_unavailable"||reason=="source_transport_unavailable")
      {
        var stationReady=_authority.Preflight(t.Station.Record,out _);var chestReady=_authority.Preflight(t.Chest.Record,out _);
        _retry.Failed(t.Station.Id,t.Intake,t.Chest.Id,RetryState(t.Station.Record,t.Chest.Record,stationReady,chestReady),now);
      }
    }
    // Skipped when the finally block throws, so FailureContext still names this transaction.
    if(_currentTransaction==t)_currentTransaction=null;
  }
  private StationSupplyRetry.State RetryState(ZDO station,ZDO chest,bool stationReady,bool chestReady)
  {
    return new(station,chest,_authority.OwnerConnection(station),_authority.OwnerConnection(chest),
      stationReady,chestReady);
  }
  /// <summary>
  /// A committed transaction qualifies only after full client refresh. An uncommitted one needs
  /// both leases at Modify or later. For example, station at Modify and chest at Drain gives false.
  /// </summary>
  internal static bool SafeManualReplay(SupplyTransaction transaction,string reason)
    =>transaction.Committed?reason=="native_caches_refreshed":transaction.Station.Phase>=LeasePhase.Modify&&transaction.Chest.Phase>=LeasePhase.Modify;
  public void Dispose()
  {
    // Marking disposed first stops further Tick work, and the unfinished scan is dropped.
    if(_disposed)return;_disposed=true;_scan?.Dispose();_scan=null;_candidateIds.Clear();var messages=_messages;_messages=null;
    // Hooks and the subscription are removed before active transactions end with
    // processing_paused, then the authority, scope and context are disposed.
    var cleared=ModuleCleanup.Run(_log,nameof(StationSupply),
      RemoveLocalHooks,()=>messages?.Dispose(),()=>EndAll(Time.unscaledTime,"processing_paused"),()=>_authority.Dispose(),()=>_scope.Dispose(),()=>_context?.Dispose());
    _diagnostics.FlushTransfers(Time.unscaledTime,true);
    _stations.Clear();_chestRecords.Clear();_chests.Clear();_wards.Clear();_inputHistory.Clear();_intakeOrder.Clear();_manual.Clear();_retry.Clear();
    // Diagnostics are flushed and caches cleared before any cleanup failure is reported.
    if(!cleared)throw new InvalidOperationException("StationSupply controller cleanup failed.");
  }
}
