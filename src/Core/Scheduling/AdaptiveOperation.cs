/*
 * Paces background work against a shared ModuleScheduler frame budget and sizes each batch from
 * measured timings. A caller asks Due or RequestedDue whether to run, calls Begin, takes units
 * with Take until it refuses, and then disposes the operation. Dispose turns the batch's elapsed
 * time into a running per-unit mean, a unit cap between 1 and the maximum, and a cooldown delay.
 * BattlePause tracks whether registered consumers reported pressure evidence within the last 30
 * seconds. CombatWindow keeps a short native combat window that sightings and raids extend.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using BepInEx.Logging;
using HeimKit.Configuration;
using HeimKit.Core.Diagnostics;

namespace HeimKit.Core.Scheduling
{
    /// <summary>Evidence-governed work with an adaptive concurrent-unit cap and sanitized summaries.</summary>
    internal sealed class AdaptiveOperation:IDisposable
    {
        private readonly ManualLogSource _log;
        private readonly DebugLoggingPolicy _policy;
        private readonly string _feature,_name;
        private readonly ModuleScheduler _scheduler;
        private readonly double _slice;
        private readonly int _maximum;
        /// <summary>
        /// _limit starts at 1 and stays between 1 and _maximum; _samples stops at 8, and from then
        /// on a batch is also judged against its expected cost from the mean.
        /// </summary>
        private int _samples,_limit=1,_healthy,_units,_spikes,_budgetWaits,_cooldownWaits,_combatWaits,_peakUnits,_bytes,_peakBytes;
        private double _unitMean,_peak,_peakBaseline;
        /// <summary>
        /// _pendingSince is -1 while nothing waits; otherwise it holds the time of the first
        /// refused Due since the last granted one, and _oldest keeps the longest such wait.
        /// </summary>
        private float _delay,_eligible,_now,_nextReport,_oldest,_pendingSince=-1f;
        private bool _oneRequestedUnit;
        /// <summary>
        /// _blockedFrame is -1 until a spike sets it to the frame after the one where the spike was
        /// disposed.
        /// </summary>
        private long _start,_blockedFrame=-1;

        internal AdaptiveOperation(ManualLogSource log,DebugLoggingPolicy policy,string feature,string name,
                                   int maximum=1,double slice=2,ModuleScheduler scheduler=null)
        {_log=log;_policy=policy;_feature=feature;_name=name;_maximum=maximum;_slice=slice;_scheduler=scheduler??ModuleScheduler.Current;}

        /// <summary>
        /// The mean is capped at half the frame budget here, so one slow sample cannot lock out
        /// early starts: with a 10 ms budget and a 7 ms mean, more than 5 ms must remain.
        /// </summary>
        internal bool CanStartEarly(float now)=>now>=_eligible&&_scheduler.Frame!=_blockedFrame&&_scheduler.RemainingMilliseconds>Math.Min(_unitMean,_scheduler.FrameBudgetMilliseconds/2);

        /// <summary>Requests a backlog connection. A fresh budget waits for a predictable
        /// frame; a frame-creating catch-up request may start its one conservative unit immediately.</summary>
        internal bool RequestedDue(object owner,float now)
        {
            if(now<_eligible||_scheduler.Frame==_blockedFrame)return false;
            // With no scheduler budget left, the request is held to one unit; CanTake reads this
            // flag and refuses any second unit.
            _oneRequestedUnit=!_scheduler.HasBudget;
            return _scheduler.Due(owner,_name,now,_oneRequestedUnit?.25f:0f,false,0);
        }

        /// <summary>Whether cooldown, frame deferral or initial placement permits work now.</summary>
        internal bool Due(object owner,float now,float interval=0)
        {
            var sched=_scheduler;
            // A cooldown, or the frame blocked after a spike, refuses the work and starts the wait
            // clock.
            if(now<_eligible||sched.Frame==_blockedFrame){_cooldownWaits++;Wait(now);return false;}
            long before=sched.Deferrals;
            if(sched.Due(owner,_name,now,interval,true,_unitMean))
            {if(_pendingSince>=0)_oldest=Math.Max(_oldest,now-_pendingSince);_pendingSince=-1;return true;}
            // A refusal counts as a deferral only when the scheduler's deferral counter moved
            // during the call; otherwise nothing is charged.
            if(sched.Deferrals!=before){if(sched.CombatActive)_combatWaits++;else _budgetWaits++;Wait(now);}
            return false;
        }

        /// <summary>The caller must call exactly once before enumerating work.</summary>
        internal AdaptiveOperation Begin(float now)
        {_now=now;_units=_bytes=0;_start=_scheduler.Timestamp;return this;}

        /// <summary>
        /// Units and bytes feed Dispose; Begin resets both to zero.
        /// </summary>
        internal void Count(int units=1,int bytes=0){_units+=units;_bytes+=bytes;}

        /// <summary>Records a cheap completion even when the caller exits before a scheduled unit.</summary>
        internal void CountCompletion(){if(_units==0&&Elapsed>=1)Count();}

        /// <summary>Allows one predictable unit, then stops at the adaptive ceiling or slice limit.</summary>
        internal bool CanTake=>_units<_limit&&(_units==0||!_oneRequestedUnit&&Elapsed+_unitMean<_slice&&_scheduler.RemainingMilliseconds>_unitMean);
        /// <summary>
        /// Checks and consumes in one call, so a work loop calls it once per unit.
        /// </summary>
        internal bool Take(){if(!CanTake)return false;_units++;return true;}

        /// <summary>
        /// Converts Stopwatch ticks since Begin into the milliseconds that every threshold here
        /// uses.
        /// </summary>
        private double Elapsed=>(_scheduler.Timestamp-_start)*1000.0/Stopwatch.Frequency;
        private void Wait(float now){if(_pendingSince<0)_pendingSince=now;}

        public void Dispose()
        {
            // A batch that counted no units leaves the statistics and the report untouched.
            if(_units==0)return;
            double elapsed=Elapsed,baseline=_unitMean*_units;
            PerformanceStages.Record(_feature,_name,elapsed,_units,_bytes);
            // A spike is a batch that, once eight samples exist, exceeds 1 ms and three times its
            // expected cost, or at any time overruns the smaller of the slice and the frame
            // budget.
            bool spike=_samples>=8&&elapsed>1&&elapsed>3*baseline||elapsed>Math.Min(_slice,_scheduler.FrameBudgetMilliseconds);
            if(elapsed>_peak){_peak=elapsed;_peakBaseline=baseline;_peakUnits=_units;_peakBytes=_bytes;}
            // The first sample seeds the mean. Later non-spike samples taken with no delay move it
            // an eighth of the way toward the batch's per-unit cost: a 0.4 mean and 1.2 ms over 2
            // units give 0.4+(0.6-0.4)/8=0.425.
            if(_samples==0||!spike&&_delay==0)_unitMean=_samples==0?elapsed/_units:_unitMean+(elapsed/_units-_unitMean)/8;
            if(_samples<8)_samples++;
            if(spike)
            {_spikes++;_healthy=0;_limit=Math.Max(1,_limit/2);_blockedFrame=_scheduler.Frame+1;if(_units==1)_delay=Math.Min(1,Math.Max(.032f,_delay*2));_eligible=_now+_delay;}
            else if(++_healthy>=8){_healthy=0;_limit=Math.Min(_maximum,_limit+1);_delay=_delay<=.032f?0:_delay/2;}
            if(_delay>0)_eligible=_now+_delay;
            // Reports at most once per 60 seconds of the caller's clock; the first disposal with
            // work qualifies because _nextReport starts at zero.
            if(_now<_nextReport)return;
            _nextReport=_now+60;
            if(_policy.Enabled&&DiagnosticLog.DebugAvailable(_log,_feature,false,1))
                DiagnosticLog.Write(_log,_feature,CoreLogTopics.Timing,
                    $"Adaptive work {_name}: peak_ms={_peak:F2} baseline_for_peak_ms={_peakBaseline:F2} peak_units={_peakUnits} peak_bytes={_peakBytes} unit_limit={_limit} expensive_batches={_spikes} budget_deferrals={_budgetWaits} cooldown_deferrals={_cooldownWaits} combat_deferrals={_combatWaits} oldest_wait_s={_oldest:F2}.");
            // Window counters and the peak restart after each report slot, whether or not the
            // message was written.
            _spikes=_budgetWaits=_cooldownWaits=_combatWaits=0;_oldest=0;_peak=0;
        }
    }
    /// <summary>Server-local pressure from overlapping HeimKit consumers plus sparse native totals.</summary>
    internal sealed class BattlePause
    {
        private readonly HashSet<object> _consumers=new HashSet<object>();
        private float _lastEvidence;
        internal string Reason{get;private set;}="";
        internal bool Requested=>_consumers.Count>0;
        internal bool Active{get;private set;}
        internal float Started{get;private set;}
        internal int PeakSample{get;private set;}
        /// <summary>
        /// Consumers form a set, so registering the same owner twice needs only one Unregister.
        /// </summary>
        internal void Register(object owner){_consumers.Add(owner);}
        internal void Unregister(object owner){_consumers.Remove(owner);}
        internal void Update(float now,string evidence,int observed,bool raid)
        {
            if(raid)evidence="native_raid";
            // A time earlier than the last evidence discards the whole window.
            if(now<_lastEvidence)Reset();
            if(Requested&&evidence!=null)
            {
                // Start time and peak reset only on the transition into activity, so continued
                // evidence keeps the original start.
                if(!Active){Started=now;PeakSample=0;}
                Active=true;Reason=evidence;_lastEvidence=now;
                PeakSample=Math.Max(PeakSample,observed);
            }
            else if(!Requested||now-_lastEvidence>=30)Active=false;
        }
        internal void Reset(){Active=false;_lastEvidence=Started=0;PeakSample=0;Reason="";}
    }

    /// <summary>Conservative native Valheim and boss pressure that no HeimKit consumer can erase.</summary>
    internal sealed class CombatWindow
    {
        private float _last=float.NegativeInfinity,_until=float.NegativeInfinity,_bossUntil=float.NegativeInfinity;
        internal bool Boss{get;private set;}
        internal bool Raid{get;private set;}
        internal bool Active(float now)
        {if(now<_last)Clear();if(now>=_bossUntil)Boss=false;return Raid||now<_until;}
        internal void SetRaid(bool active){Raid=active;}
        internal void Observe(float now,bool boss)
        {
            // The boss flag only accumulates within one active window; a sighting after the window
            // lapsed starts a new one without the old flag.
            if(!Active(now))Boss=false;
            _last=now;Boss|=boss;if(boss)_bossUntil=now+20;
            // A sighting extends the window 20 s ahead for a boss or 8 s otherwise, never
            // shortening it: a sighting at 100 gives 108, and a boss at 105 gives 125.
            _until=Math.Max(_until,now+(boss?20:8));
        }
        internal void Clear(){_last=_until=_bossUntil=float.NegativeInfinity;Boss=Raid=false;}
    }
}
