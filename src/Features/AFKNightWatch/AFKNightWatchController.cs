/*
 * Decides when a sleep vote may skip the night if only part of the players are in bed, optionally
 * leaving out idle players who are not in bed, and reports what happened for diagnostics. The
 * controller reads the settings, takes an activity lease when idle exclusion is on, and passes its
 * callbacks (ObserveVote, ObserveSleepHook, the sleep-notice observer and a delay reader) to
 * AFKNightWatchSleepVoteCoordinator.Register. Those callbacks store the latest vote, native
 * evidence and hook counters on the controller. Tick then polls the diagnostics, which build a
 * snapshot from that shared state only when a report is due. Dispose releases the registration and
 * the lease.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using HeimKit.Core.Diagnostics;
using HeimKit.Core.Players;
using HeimKit.Core.Players.Models;
using HeimKit.Configuration;
using HeimKit.Core.Lifecycle;
using HeimKit.Features.AFKNightWatch.Models;
namespace HeimKit.Features.AFKNightWatch
{
 public static class AFKNightWatchSleepQuorumRules
 {
  /// <summary>
  /// Turns a percentage into a sleeper count. The percentage is clamped to 1..100, and the result
  /// is never below 1 for a non-empty roster. For example, with 4 participants at 50%, raw is 2:
  /// strict gives floor(2)+1 = 3 and non-strict gives ceil(2) = 2. With 5 participants at 50%, raw
  /// is 2.5, so both modes give 3.
  /// </summary>
  public static int Required(int participants,int percentage,bool strict)
  {
   // An empty roster needs nobody. Evaluate still refuses quorum when there are no participants.
   if(participants<=0)return 0;
   percentage=Math.Max(1,Math.Min(100,percentage));
   // Handled apart so that strict mode cannot ask for participants+1.
   if(percentage==100)return participants;
   double raw=participants*(double)percentage/100d;
   return Math.Min(participants,Math.Max(1,strict?(int)Math.Floor(raw)+1:(int)Math.Ceiling(raw)));
  }

  /// <summary>
  /// Counts a vote in a single pass. An idle player who is in bed still counts, and so does a
  /// player with unknown state; both count as participants. For example, 5 players with 1 idle and
  /// out of bed, at 50% strict, gives 4 participants and 3 required.
  /// </summary>
  public static SleepDecision Evaluate(IEnumerable<PlayerActivityView> players,int percentage,bool strict,bool excludeIdle)
  {
   SleepDecision vote=new();
   foreach(PlayerActivityView player in players)
   {
    // One unknown player blocks Met, but that player still counts toward Participants.
    if(!player.Known)vote.Unknown=true;
    if(excludeIdle&&player.Idle&&!player.InBed)
    {
     vote.ExcludedIdle++;
    }
    else
    {
     vote.Participants++;
     // Only known, living players in bed count as sleepers, so unknown players raise Required
     // without ever adding to Sleepers.
     if(player.Known&&player.Alive&&player.InBed)vote.Sleepers++;
    }
   }
   vote.Required=Required(vote.Participants,percentage,strict);
   // Quorum also needs at least one real sleeper, whatever the percentage.
   vote.Met=!vote.Unknown&&vote.Participants>0&&vote.Sleepers>0&&vote.Sleepers>=vote.Required;
   return vote;
  }
 }

 /// <summary>
 /// Tracks how long quorum has held without a break. The caller passes the clock, so this class
 /// keeps no time source of its own.
 /// </summary>
 public sealed class AFKNightWatchSleepDelay
 {
  private float? _metAt;
  private float? _lastAt;
  public float Remaining{get;private set;}

  /// <summary>
  /// Returns true once quorum has held for delaySeconds. For example, with a delay of 30 and quorum
  /// first met at 100, a call at 112 leaves Remaining at 18 and returns false, and a call at 130
  /// returns true. A delay of 0 passes on the first met call.
  /// </summary>
  public bool Allow(float now,bool met,bool everyoneInBed,float delaySeconds)
  {
   // Losing quorum, or a clock value that is not finite, restarts the wait from scratch.
   if(!met||float.IsNaN(now)||float.IsInfinity(now))
   {
    Reset();
    return false;
   }
   // If everyone is in bed, the skip goes ahead with no wait, and the timer is cleared for the
   // next night.
   if(everyoneInBed)
   {
    Reset();
    return true;
   }
   // If the clock moves backward, the earlier start can no longer be trusted, so the wait starts
   // again from now.
   if(_lastAt!=null&&now<_lastAt.Value)Reset();
   _lastAt=now;
   _metAt??=now;
   Remaining=Math.Max(0,delaySeconds-(now-_metAt.Value));
   return Remaining<=0;
  }

  public void Reset()
  {
   _metAt=null;
   _lastAt=null;
   Remaining=0;
  }
 }

 public sealed class AFKNightWatchSettings
 {
  /// <summary>
  /// Activity tracking is needed only when the feature is on and idle exclusion is on.
  /// </summary>
  public bool RequiresActivity=>Enabled.Value&&ExcludeAFKFromSleep.Value;
  public ConfigEntry<bool>Enabled{get;}
  public ConfigEntry<bool>MajoritySleepEnabled{get;}
  public ConfigEntry<bool>ExcludeAFKFromSleep{get;}
  public ConfigEntry<int>RequiredSleepingPercent{get;}
  public ConfigEntry<bool>RequireMoreThanPercent{get;}
  public ConfigEntry<int>SleepDelaySeconds{get;}
  public ConfigEntry<bool>DebugMode{get;}
  public ConfigEntry<bool>GlobalDebugMode{get;}
  public DebugLoggingPolicy DebugLogging{get;}
  public AFKNightWatchSettings(ConfigFile config,ManualLogSource logger)
  {
   Enabled=config.Bind("AFKNightWatch","Enabled",true,"Enable majority sleep and AFK sleep exclusion. Restart after edits.");
   MajoritySleepEnabled=config.Bind("AFKNightWatch","MajoritySleepEnabled",true,"Use the configured sleep quorum; otherwise require all non-excluded players. Restart after edits.");
   ExcludeAFKFromSleep=config.Bind("AFKNightWatch","ExcludeAFKFromSleep",true,"Exclude inferred-idle players from the sleep vote. Restart after edits.");
   RequiredSleepingPercent=config.Bind("AFKNightWatch","RequiredSleepingPercent",50,new ConfigDescription("Sleeping threshold percentage; 100 requires all participants. Restart after edits.",new AcceptableValueRange<int>(1,100)));
   RequireMoreThanPercent=config.Bind("AFKNightWatch","RequireMoreThanPercent",true,"Strictly exceed the threshold below 100 percent. Restart after edits.");
   SleepDelaySeconds=config.Bind("AFKNightWatch","SleepDelaySeconds",30,new ConfigDescription("Wait this many real seconds after the sleep threshold is met while some players are not in bed. Start immediately when everyone is in bed; reset the wait if the threshold is lost. Restart after edits.",new AcceptableValueRange<int>(0,300)));
   // The global flag is bound first because the resolver takes both the global and the feature
   // flag.
   GlobalDebugMode=DiagnosticsSettings.Bind(config);
   DebugMode=config.Bind("AFKNightWatch","DebugMode",false,"Enable diagnostics for this feature even when global DebugMode is off. The hidden suppression override still takes precedence. Restart after edits.");
   DebugLogging=DebugLoggingResolver.Resolve(config,"AFKNightWatch",GlobalDebugMode,logger,DebugMode);
  }
 }

 public static class AFKNightWatchLogTopics
 {
  /// <summary>Native sleep-vote and sleep-skip activity.</summary>
  public static readonly LogTopic Sleep=new("sleep");
 }

 /// <summary>
 /// Throttles the sleep-vote logs. Periodic summaries are emitted only when SummaryCadence allows
 /// it for the vote signature. Native outcomes are deduplicated by gate and outcome.
 /// </summary>
 public sealed class AFKNightWatchDiagnostics:FeatureDiagnostics
 {
  private readonly ManualLogSource _log;
  private readonly DebugLoggingPolicy _policy;
  private readonly SummaryCadence _summary=new();
  /// <summary>
  /// The last gate:outcome pair that was logged. Repeats are only counted in _unchangedNative until
  /// the pair changes.
  /// </summary>
  private string? _lastNativeKey;
  private long _unchangedNative;
  /// <summary>
  /// Starts at negative infinity, so the first warning is always written.
  /// </summary>
  private float _lastWarning=float.NegativeInfinity;
  public bool Enabled =>DiagnosticsEnabled;
  public AFKNightWatchDiagnostics(ManualLogSource log,DebugLoggingPolicy policy)
  {
   _log=log;
   _policy=policy;
   ConfigureDiagnostics(()=>policy.Enabled,log,"AFKNightWatch");
  }
  private void Write(LogTopic topic,string message,LogFields fields=default,LogLevel level=LogLevel.Debug,bool verbose=false)=>DiagnosticLog.Write(_log,nameof(AFKNightWatch),topic,message,fields,level,verbose,null);
  /// <summary>
  /// Clearing the key makes the next native outcome log again after a pause, even if it matches the
  /// one logged before the pause.
  /// </summary>
  public void SuspendReports()
  {
   _lastNativeKey=null;
   _summary.Reset();
  }

  public bool ReadyToPoll(float now)=>Enabled&&_summary.PollReady(now);

  /// <summary>
  /// The snapshot delegate runs only after the polling checks pass, so the status object is not
  /// built on ticks that log nothing.
  /// </summary>
  public void Report(float now,Func<NightWatchStatus> snapshot)
  {
   if(!Enabled)
   {
    _lastNativeKey=null;
    _summary.Reset();
    return;
   }
   if(!_summary.CanPoll(now))
   {
    return;
   }
   NightWatchStatus status=snapshot();
   // With no players or no vote yet there is nothing to summarise. Resetting the cadence means the
   // first real vote is treated as fresh.
   if(status.Players==0||status.Vote==null)
   {
    _summary.Reset();
    return;
   }
   SleepDecision vote=status.Vote;
   NativeSleepObservation? outcome=status.SleepOutcome;
   // Any change in these vote fields, in the latest outcome, or in the outcome count marks the
   // summary as changed.
   string signature=$"{status.Players}:{vote.Participants}:{vote.Sleepers}:{vote.Required}:{vote.ExcludedIdle}:{vote.Met}:{vote.Unknown}:{outcome?.Outcome}:{status.Outcomes}";
   if(!_summary.ShouldEmit(now,signature))
   {
    return;
   }
   // When the signature is the same, a short heartbeat with the vote age is written instead of the
   // full summary.
   if(!_summary.Changed)
   {
    Write(CoreLogTopics.Scope,"Relevant observations remain unchanged.",new (string,object?)[]{("observation_age_s",status.VoteAge),("omitted_messages",_budget.TakeOmitted())});
    return;
   }
   Write(
    CoreLogTopics.Scope,
    vote.Unknown?"Unknown actor data; native fallback depends on a living sleeper"
    :vote.Met?"Sleep quorum met; native time checks still apply"
    :"Sleep quorum not met",

    new (string,object?)[]{
     ("majority_enabled",status.MajorityEnabled),
     ("afk_sleep_exclusion_enabled",status.ExclusionEnabled),
     ("participants_last_vote",vote.Participants),
     ("sleepers_last_vote",vote.Sleepers),
     ("required_last_vote",vote.Required),
     ("excluded_idle_last_vote",vote.ExcludedIdle),
     ("quorum_met_last_vote",vote.Met),
     ("delay_remaining_s",vote.DelayRemaining)
    }
   );
   if(VerboseEnabled)
   {
    Write(CoreLogTopics.Scope,"Sleep vote evidence for the last minute.",new (string,object?)[]{
     ("allowed_after_delay",vote.AllowedAfterDelay),
     ("native_vote_fallback",vote.Unknown&&vote.Sleepers>0),
     ("lifetime_votes_observed",status.Votes),
     ("vote_age_s",status.VoteAge),
     ("time_skip",outcome?.Outcome??status.Sleep?.Outcome??"not_observed"),
     ("last_outcome_age_s",outcome!=null?Math.Max(0,now-outcome.ObservedAt):null),
     ("native_probe_age_s",status.Sleep!=null?Math.Max(0,now-status.Sleep.ObservedAt):null),
     ("unchanged_native_samples",TakeUnchangedNative()),
     ("omitted_messages",_budget.TakeOmitted())
    },verbose:true);
   }
   if(_budget.Reserve(now,"hook_activity",1,false))
    Write(AFKNightWatchLogTopics.Sleep,"Observed sleep-hook activity in the last minute.",new (string,object?)[]{("lifetime_sleep_hook_counts",status.Hooks?.Format()??"not_observed")});
  }

  public void SleepStarted(SleepDecision vote,AFKNightWatchSettings settings)
  {
   if(!Enabled)return;
   Write(AFKNightWatchLogTopics.Sleep,"Configured sleep rules permitted the observed sleep start.",new (string,object?)[]{
    ("majority_enabled",settings.MajoritySleepEnabled.Value),
    ("required_sleeping_percent",settings.RequiredSleepingPercent.Value),
    ("require_more_than_percent",settings.RequireMoreThanPercent.Value),
    ("exclude_afk_from_sleep",settings.ExcludeAFKFromSleep.Value),
    ("sleep_delay_s",settings.SleepDelaySeconds.Value),
    ("delay_remaining_s",vote.DelayRemaining),
    ("joined_players",vote.Participants+vote.ExcludedIdle),
    ("participants",vote.Participants)
   });
   if(VerboseEnabled)Write(AFKNightWatchLogTopics.Sleep,"Sleep start evidence for the observed vote.",new (string,object?)[]{("sleepers",vote.Sleepers),("required_sleepers",vote.Required),("excluded_afk",vote.ExcludedIdle),("quorum_met",vote.Met)},verbose:true);
  }

  public void Warning(float now,Exception error)
  {
   // Logs at most one warning per 300 seconds. If the clock moves backward (now < _lastWarning),
   // the check fails and the warning is written right away.
   if(now>=_lastWarning&&now-_lastWarning<300)return;
   _lastWarning=now;
   Write(CoreLogTopics.Lifecycle,"Diagnostic observation unavailable; native behavior unchanged: "+error.Message,level:LogLevel.Warning);
  }

  private long TakeUnchangedNative(){long value=_unchangedNative;_unchangedNative=0;return value;}
  public void Native(NativeSleepObservation evidence)
  {
   if(!DiagnosticsEnabled)return;
   string key=evidence.Gate+":"+evidence.Outcome;
   if(_lastNativeKey==key){_unchangedNative++;return;}
   // The key is stored only after the budget allows the write, so an outcome dropped by the budget
   // can still be logged on a later call.
   if(!_budget.Reserve(evidence.ObservedAt,"native_sleep",6,true))return;
   _lastNativeKey=key;
   Write(AFKNightWatchLogTopics.Sleep,"Observed the native sleep update outcome.",new (string,object?)[]{
    ("gate",evidence.Gate),
    ("outcome",evidence.Outcome),
    ("server",evidence.Server),
    ("sleeping_before",evidence.Sleeping),
    ("sleeping_after",evidence.SleepingAfter),
    ("server_game_time_before_s",evidence.GameTimeBefore),
    ("server_game_time_after_s",evidence.GameTimeAfter),
    ("skipping_before",evidence.SkippingBefore)
   });
   if(VerboseEnabled)Write(AFKNightWatchLogTopics.Sleep,"Native sleep update evidence for outcome "+evidence.Outcome+".",new (string,object?)[]{
    ("skipping_after",evidence.SkippingAfter),
    ("afternoon",evidence.Afternoon),
    ("night",evidence.Night),
    ("cooldown_remaining_s",evidence.CooldownRemaining),
    ("native_exception",evidence.Failed),
    ("cause","unknown"),
    ("clients_acknowledged","unobservable")
   },verbose:true);
  }
 }

 public sealed class AFKNightWatchController:IDisposable
 {
  private readonly AFKNightWatch _module;
  private readonly ManualLogSource _logger;
  /// <summary>
  /// Counters are registered at zero up front, so they show in the hook report even before any hook
  /// fires.
  /// </summary>
  private readonly ObservationCounters _hooks=new();
  private PlayerActivityService.Lease? _lease;
  private readonly AFKNightWatchDiagnostics _diagnostics;
  private readonly AFKNightWatchSleepNotices _sleepNotices;
  private IDisposable? _sleepVote;
  private SleepDecision? _lastVote;
  private float? _lastVoteAt;
  private long _evaluations,_sleepOutcomes;
  private NativeSleepObservation? _nativeSleep;
  private NativeSleepObservation? _lastSleepOutcome;
  internal bool DebugEnabled=>_diagnostics.Enabled;
  private readonly PlayerServices _players;
  private readonly AFKNightWatchSettings _settings;
  private float _reportNow;
  /// <summary>
  /// A delegate cached once, so each poll reuses it instead of allocating a new one.
  /// </summary>
  private readonly Func<NightWatchStatus>_snapshot;
  public AFKNightWatchController(AFKNightWatch module,AFKNightWatchSettings settings,ManualLogSource logger,PlayerServices players)
  {
   _snapshot=SnapshotStatus;
   _module=module;_logger=logger;_players=players;_settings=settings;
   _diagnostics=new(logger,settings.DebugLogging);
   // A notice about a started sleep also triggers the detailed sleep-start diagnostics.
   _sleepNotices=new(logger,vote=>{_diagnostics.SleepStarted(vote,settings);});
   foreach(string counter in new[]{"vote_hook_calls","update_sleeping_invocations","empty_vote_rosters","no_living_sleeper_votes","unknown_actor_native_fallbacks","vote_not_ready_fallback","vote_returned_true","vote_returned_false","native_vote_exceptions","native_sleep_update_exceptions","skip_to_morning_invocations","sleep_probe_failures","time_skip_activations_observed","time_skip_endings_observed"})_hooks.Add(counter,0);
   // If registration fails partway, Dispose releases whatever was already acquired before the
   // exception goes on.
   try
   {
    if(settings.RequiresActivity)
    {
     _lease=players.Activity.Acquire(()=>_diagnostics.Enabled);
    }
    // Register reads the percent and strict settings through a lambda each time it asks. Null
    // turns off the quorum or the exclusion.
    if(settings.MajoritySleepEnabled.Value||settings.ExcludeAFKFromSleep.Value)
     _sleepVote=AFKNightWatchSleepVoteCoordinator.Register(settings.MajoritySleepEnabled.Value?()=>(settings.RequiredSleepingPercent.Value,settings.RequireMoreThanPercent.Value):null,settings.ExcludeAFKFromSleep.Value?_lease!.Service:null,ObserveVote,module.Fail,()=>_diagnostics.Enabled,ObserveSleepHook,logger,module.Name,players.Presence,_sleepNotices.Observe,()=>settings.SleepDelaySeconds.Value);
   }
   catch
   {
    Dispose();
    throw;
   }
   if(_diagnostics.Enabled&&DiagnosticLog.DebugAvailable(logger,module.Name))
    DiagnosticLog.Write(logger,module.Name,AFKNightWatchLogTopics.Sleep,"Registered native processing hooks.",new (string,object?)[]{("sleep_hooks",_sleepVote==null?"none":AFKNightWatchSleepVoteCoordinator.RegisteredHooks),("registered",true),("log_schema",1)},LogLevel.Debug,false,null);
  }

  private void ObserveVote(SleepDecision vote)
  {
   _lastVote=vote;_lastVoteAt=UnityEngine.Time.unscaledTime;_evaluations++;
  }
  private void ObserveSleepHook(string hook,NativeSleepObservation evidence)
  {
   _hooks.Hit(hook);
   // Hook calls are counted even while diagnostics are off. Evidence is kept only while they are
   // on.
   if(evidence==null||!_diagnostics.Enabled)return;
   _nativeSleep=evidence;
   if(evidence.Outcome=="time_skip_became_active"||evidence.Outcome=="time_skip_ended"||evidence.Outcome=="sleep_session_ended_server_state"||evidence.Failed)
   {
    _lastSleepOutcome=evidence;
    if(!evidence.Failed)_sleepOutcomes++;
    // Failures get their own counter. Every successful outcome other than an activation, including
    // the end of a server sleep session, counts as an ending.
    _hooks.Hit(evidence.Failed?"native_failures_observed":evidence.Outcome=="time_skip_became_active"?"time_skip_activations_observed":"time_skip_endings_observed");
   }
   _diagnostics.Native(evidence);
  }
  public void Tick(float now)
  {
   if(!_diagnostics.Enabled)
   {
    // Drops cached evidence, so stale native data from before a pause does not show up when
    // diagnostics turn back on.
    _nativeSleep=null;
    _lastSleepOutcome=null;
    _diagnostics.SuspendReports();
    return;
   }
   if(!_diagnostics.ReadyToPoll(now))return;
   // Stored before Report so that SnapshotStatus measures the vote age against the same time as
   // the poll.
   _reportNow=now;
   _diagnostics.Report(now,_snapshot);
  }

  private NightWatchStatus SnapshotStatus()=>new()
  {
   Vote=_lastVote,
   VoteAge=_lastVoteAt is null?null:Math.Max(0,_reportNow-_lastVoteAt.Value),
   Votes=_evaluations,
   Outcomes=_sleepOutcomes,
   Players=_players.Presence.ConnectedCount,
   Hooks=_hooks,
   Sleep=_nativeSleep,
   SleepOutcome=_lastSleepOutcome,
   MajorityEnabled=_settings.MajoritySleepEnabled.Value,
   ExclusionEnabled=_settings.ExcludeAFKFromSleep.Value
  };
  public void Dispose()
  {
   _sleepNotices.Reset();
   // The fields are copied and cleared before cleanup, so a second Dispose finds nothing left to
   // release.
   IDisposable? vote=_sleepVote;
   PlayerActivityService.Lease? activity=_lease;
   _sleepVote=null;
   _lease=null;
   // ModuleCleanup.Run is given both releases. If it reports that cleanup did not finish, this
   // throws instead of returning as if the controller were paused.
   if(!ModuleCleanup.Run(_logger,_module.Name,()=>vote?.Dispose(),()=>activity?.Dispose()))throw new InvalidOperationException("Controller cleanup did not complete; paused state cannot be confirmed.");
  }
 }

 /// <summary>
 /// Writes one info line when a time skip starts while some joined players, idle ones included, are
 /// not in bed.
 /// </summary>
 public sealed class AFKNightWatchSleepNotices
 {
  private readonly ManualLogSource _logger;
  private readonly Action<SleepDecision>?_evidence;
  private bool _known,_skipping;
  public AFKNightWatchSleepNotices(ManualLogSource logger,Action<SleepDecision>?evidence=null)
  {
   _logger=logger;
   _evidence=evidence;
  }
  public void Observe(bool sleeping,bool? skipping,SleepDecision? vote=null)
  {
   // A null skipping value means the state cannot be read, so the baseline is dropped and the next
   // call sets it again.
   if(skipping==null){Reset();return;}
   bool value=sleeping&&skipping.Value;
   // The first reading only sets the baseline, so a skip already running at that point is never
   // announced.
   if(!_known){_known=true;_skipping=value;return;}
   if(value==_skipping)return;
   _skipping=value;
   // Announces only a move into skipping under an allowed, fully known vote with fewer sleepers
   // than joined players. For example, 4 participants, 1 excluded idle player and 3 sleepers gives
   // 3 < 5, so the line is written.
   if(!value||vote==null||!vote.AllowedAfterDelay||vote.Unknown||vote.Sleepers>=vote.Participants+vote.ExcludedIdle)return;
   DiagnosticLog.Write(_logger,nameof(AFKNightWatch),"Sleep started under the configured rules while some players were not in bed.",level:LogLevel.Info);
   _evidence?.Invoke(vote);
  }
  public void Reset(){_known=false;_skipping=false;}
 }
}
