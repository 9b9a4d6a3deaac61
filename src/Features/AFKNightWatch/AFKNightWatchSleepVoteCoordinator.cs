using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using HeimKit.Core.Diagnostics;
using HeimKit.Core.Players;
using HeimKit.Core.Players.Models;
using HeimKit.Features.AFKNightWatch.Models;
using UnityEngine;
namespace HeimKit.Features.AFKNightWatch
{
 /// <summary>
 /// Hooks the game's sleep vote, its sleeping update and its skip to morning. The vote is decided by
 /// the configured quorum (or by "every counted player in bed" when majority sleep is off), over
 /// the joined players less the inferred-idle ones when AFK exclusion is on, and only after the
 /// sleep delay. Whenever the actor data is not ready or not known, the native vote runs unchanged.
 /// Only one registration exists at a time, because the Harmony hooks are static.
 /// </summary>
 public static class AFKNightWatchSleepVoteCoordinator
 {
  private const string HarmonyId="heimkit.afk_night_watch";
  private static Registration? _current;
  public static string RegisteredHooks=>_current?.Hooks??"none";

  /// <summary>Restarts a pending sleep-delay countdown; the next met vote starts counting again.</summary>
  public static void ResetCountdown()
  {
   Registration? current=_current;
   if(current==null)return;
   current.Delay.Reset();
   if(current.Debug())DiagnosticLog.Write(current.Log,current.Module,AFKNightWatchLogTopics.Sleep,"Sleep delay countdown reset by a settings change.",default(LogFields),LogLevel.Debug,false,null);
  }

  public static IDisposable Register(Func<(int percent,bool strict)>? majority,IPlayerActivityObservations? activity,Action<SleepDecision> vote,Action<Exception> fail,Func<bool> debug,Action<string,NativeSleepObservation?> hook,ManualLogSource log,string module,IPlayerPresence presence,Action<bool,bool?,SleepDecision?> notice,Func<int> delay)
  {
   if(_current!=null)throw new InvalidOperationException("A sleep vote coordinator is already registered.");
   Registration registration=new(majority,activity,vote,fail,debug,hook,log,module,presence,notice,delay);
   // All three hooks go in together or none stays installed.
   Harmony harmony=new(HarmonyId);
   try
   {
    harmony.Patch(Native(typeof(Game),"SleepVoteMet"),prefix:new HarmonyMethod(typeof(AFKNightWatchSleepVoteCoordinator),nameof(Vote)),finalizer:new HarmonyMethod(typeof(AFKNightWatchSleepVoteCoordinator),nameof(VoteFinished)));
    harmony.Patch(Native(typeof(Game),"UpdateSleeping"),prefix:new HarmonyMethod(typeof(AFKNightWatchSleepVoteCoordinator),nameof(UpdateStarted)),finalizer:new HarmonyMethod(typeof(AFKNightWatchSleepVoteCoordinator),nameof(UpdateFinished)));
    harmony.Patch(Native(typeof(EnvMan),"SkipToMorning"),prefix:new HarmonyMethod(typeof(AFKNightWatchSleepVoteCoordinator),nameof(SkipStarted)));
   }
   catch
   {
    harmony.UnpatchSelf();
    throw;
   }
   registration.Harmony=harmony;
   registration.Hooks="Game.SleepVoteMet:vote,Game.UpdateSleeping:observation,EnvMan.SkipToMorning:observation";
   _current=registration;
   return registration;
  }

  private static System.Reflection.MethodInfo Native(Type type,string method)=>AccessTools.Method(type,method)??throw new MissingMethodException(type.Name,method);

  /// <summary>
  /// Returning false replaces the native vote with the decision; returning true lets the native vote
  /// run, which is the fallback for data that is not ready or not known.
  /// </summary>
  private static bool Vote(ref bool __result)
  {
   Registration? current=_current;
   if(current==null)return true;
   current.Hit("vote_hook_calls");
   try
   {
    SleepDecision? decision=current.Decide(Time.unscaledTime);
    if(decision==null)return true;
    __result=decision.Met&&decision.AllowedAfterDelay;
    return false;
   }
   catch(Exception error)
   {
    current.Fail(error);
    return true;
   }
  }

  private static Exception? VoteFinished(Exception? __exception,bool __result)
  {
   Registration? current=_current;
   if(current!=null)current.Hit(__exception!=null?"native_vote_exceptions":__result?"vote_returned_true":"vote_returned_false");
   return __exception;
  }

  private static void UpdateStarted(Game __instance,out NativeSleepObservation? __state)
  {
   __state=null;
   Registration? current=_current;
   if(current==null||!current.Debug())return;
   __state=current.Probe(__instance,null);
  }

  /// <summary>
  /// A finalizer, so a native exception is observed and then rethrown unchanged.
  /// </summary>
  private static Exception? UpdateFinished(Game __instance,NativeSleepObservation? __state,Exception? __exception)
  {
   Registration? current=_current;
   if(current==null)return __exception;
   try
   {
    if(__exception!=null)current.Hit("native_sleep_update_exceptions");
    NativeSleepObservation? evidence=__state==null?null:current.Probe(__instance,__state);
    if(evidence!=null&&__exception!=null){evidence.Failed=true;evidence.Outcome="native_exception";}
    current.Observe("update_sleeping_invocations",evidence);
    EnvMan env=EnvMan.instance;
    current.Notice(__instance!=null&&__instance.IsSleeping(),env!=null?env.IsTimeSkipping():null,current.Last);
   }
   catch(Exception error){current.Fail(error);}
   return __exception;
  }

  /// <summary>A started skip ends the countdown, so the next night's vote waits the full delay again.</summary>
  private static void SkipStarted()
  {
   Registration? current=_current;
   if(current==null)return;
   current.Hit("skip_to_morning_invocations");
   current.Delay.Reset();
  }

  private sealed class Registration:IDisposable
  {
   private readonly Func<(int percent,bool strict)>? _majority;
   private readonly IPlayerActivityObservations? _activity;
   private readonly Action<SleepDecision> _vote;
   private readonly Action<Exception> _fail;
   private readonly Action<string,NativeSleepObservation?> _hook;
   private readonly IPlayerPresence _presence;
   private readonly Action<bool,bool?,SleepDecision?> _notice;
   private readonly Func<int> _delay;
   private readonly List<PlayerActivityView> _roster=new();
   private bool _disposed;
   public readonly AFKNightWatchSleepDelay Delay=new();
   public readonly Func<bool> Debug;
   public readonly ManualLogSource Log;
   public readonly string Module;
   public Harmony? Harmony;
   public string Hooks="none";
   public SleepDecision? Last;
   public Registration(Func<(int percent,bool strict)>? majority,IPlayerActivityObservations? activity,Action<SleepDecision> vote,Action<Exception> fail,Func<bool> debug,Action<string,NativeSleepObservation?> hook,ManualLogSource log,string module,IPlayerPresence presence,Action<bool,bool?,SleepDecision?> notice,Func<int> delay)
   {
    _majority=majority;_activity=activity;_vote=vote;_fail=fail;Debug=debug;_hook=hook;Log=log;Module=module;_presence=presence;_notice=notice;_delay=delay;
   }

   public SleepDecision? Decide(float now)
   {
    IEnumerable<PlayerActivityView>? players=Read(now);
    if(players==null)
    {
     Hit("vote_not_ready_fallback");
     Delay.Reset();
     return null;
    }
    // Without majority sleep every counted player must be in bed, as in the native vote.
    (int percent,bool strict)rule=_majority?.Invoke()??(100,false);
    SleepDecision decision=AFKNightWatchSleepQuorumRules.Evaluate(players,rule.percent,rule.strict,_activity!=null);
    SleepDecision? result=decision;
    if(decision.Participants==0){Hit("empty_vote_rosters");result=null;}
    // With nobody alive in bed there is nothing to start, whatever else is known.
    else if(decision.Sleepers==0)Hit("no_living_sleeper_votes");
    else if(decision.Unknown){Hit("unknown_actor_native_fallbacks");result=null;}
    if(result==null||decision.Sleepers==0)Delay.Reset();
    else
    {
     // Everyone in bed means every joined player, the excluded idle ones included.
     bool everyone=decision.Sleepers==decision.Participants&&decision.ExcludedIdle==0;
     decision.AllowedAfterDelay=Delay.Allow(now,decision.Met,everyone,Math.Max(0,_delay()));
     decision.DelayRemaining=Delay.Remaining;
    }
    Last=decision;
    _vote(decision);
    return result;
   }

   /// <summary>
   /// The roster: the activity views when AFK exclusion is on (null while they are not reliable),
   /// otherwise the joined players read straight from the world, none of them idle.
   /// </summary>
   private IEnumerable<PlayerActivityView>? Read(float now)
   {
    if(!PlayerActivityService.Ready||_presence.HasJoinedPlayers!=true)return null;
    if(_activity!=null)
    {
     IReadOnlyList<PlayerActivityView> views=_activity.Snapshot(now);
     return _activity.Reliable?views:null;
    }
    _roster.Clear();
    foreach(PlayerActivityObservation actor in PlayerActivityService.ReadActors(_presence))
    {
     // The overflow marker means the list was cut short, so the roster is not known.
     if(actor.Peer==long.MinValue)return null;
     _roster.Add(new PlayerActivityView{Peer=actor.Peer,Known=actor.Known,Alive=actor.Alive,InBed=actor.Known&&actor.Alive&&actor.InBed,Name=actor.Name});
    }
    return _roster;
   }

   /// <summary>
   /// Reads the server's sleep state. With no earlier reading this is the state before the update;
   /// with one, the state after it, with the outcome of the update.
   /// </summary>
   public NativeSleepObservation? Probe(Game game,NativeSleepObservation? before)
   {
    try
    {
     EnvMan env=EnvMan.instance;
     if(game==null||env==null||ZNet.instance==null)throw new InvalidOperationException("The game's sleep state is not available.");
     bool sleeping=game.IsSleeping(),skipping=env.IsTimeSkipping();
     float time=(float)ZNet.instance.GetTimeSeconds();
     if(before==null)
     {
      NativeSleepObservation evidence=new(){Server=ZNet.instance.IsServer(),Sleeping=sleeping,SkippingBefore=skipping,Afternoon=env.IsAfternoon(),Night=env.IsNight(),GameTimeBefore=time};
      evidence.Gate=!evidence.Server?"client":sleeping?"sleep_in_progress":evidence.Afternoon||evidence.Night?"sleep_window":"daytime";
      return evidence;
     }
     before.SleepingAfter=sleeping;
     before.SkippingAfter=skipping;
     before.GameTimeAfter=time;
     before.ObservedAt=Time.unscaledTime;
     before.Outcome=!before.SkippingBefore&&skipping?"time_skip_became_active"
      :before.SkippingBefore&&!skipping?"time_skip_ended"
      :before.Sleeping&&!sleeping?"sleep_session_ended_server_state"
      :sleeping?"sleeping":"no_change";
     return before;
    }
    catch(Exception)
    {
     Hit("sleep_probe_failures");
     return null;
    }
   }

   public void Hit(string counter)=>Observe(counter,null);
   public void Observe(string counter,NativeSleepObservation? evidence)
   {
    try{_hook(counter,evidence!);}
    catch(Exception error){Fail(error);}
   }
   public void Notice(bool sleeping,bool? skipping,SleepDecision? vote)=>_notice(sleeping,skipping,vote);
   public void Fail(Exception error)=>_fail(error);

   public void Dispose()
   {
    if(_disposed)return;
    _disposed=true;
    // The static slot is freed even if unpatching throws.
    try{Harmony?.UnpatchSelf();}
    finally
    {
     if(_current==this)_current=null;
     Delay.Reset();
     Last=null;
    }
   }
  }
 }
}
