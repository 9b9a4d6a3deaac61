/*
 * Writes rate-limited debug lines for sapling renewal: decisions, ledger writes, per-stage timings
 * and result counts. Each method returns early unless DiagnosticsEnabled is true. Stage timing
 * pairs BeginStage with EndStage through the returned timestamp, where 0 means not measured.
 */
using BepInEx.Logging;
using System;
using System.Diagnostics;
using HeimKit.Configuration;
using HeimKit.Core.Diagnostics;
using HeimKit.Core.Scheduling;
using static HeimKit.Core.Diagnostics.DiagnosticLog;

namespace HeimKit.Features.ForestRenewal;
internal sealed class ForestRenewalDiagnostics:FeatureDiagnostics
{
 readonly ManualLogSource _log;
 readonly ProcessingTiming _timing;
 readonly DebugLoggingPolicy _policy;
 readonly ScheduleToken _next=new(),_nextWrite=new();
 /// <summary>
 /// _stages maps a stage to (next report time, calls, summed ms, max ms). _decisions maps (object,
 /// reason, detail) to the time it was last logged. _scope starts at -1, so the first nonzero scope
 /// counts as a change.
 /// </summary>
 long _last;readonly System.Collections.Generic.Dictionary<string,(float,int,double,double)>_stages=new();int _scope=-1;readonly System.Collections.Generic.Dictionary<(ZDOID,string,string),float>_decisions=new();
 public ForestRenewalDiagnostics(ManualLogSource log,DebugLoggingPolicy policy){_log=log;_policy=policy;ConfigureDiagnostics(()=>policy.Enabled,log,"ForestRenewal");_timing=new ProcessingTiming(log,"ForestRenewal",policy);}
 public IDisposable Measure(float now,Func<int>scope)=>_timing.Measure(now,scope);
 /// <summary>
 /// Each key is logged at most once per 300 seconds and is keyed by the blocker when one is given,
 /// else by the source. If now is before the stored time, the message is let through. The table is
 /// cleared whole when it holds 4096 keys and a new key arrives.
 /// </summary>
 public void Decision(float now,ZDOID source,string reason,ZDO blocker=null,string detail=null){if(!DiagnosticsEnabled)return;var key=(blocker?.m_uid??source,reason,detail);if(_decisions.TryGetValue(key,out var last)&&now>=last&&now-last<300f)return;if(!_budget.Reserve(now,"decisions",16,true))return;if(_decisions.Count>=4096&&!_decisions.ContainsKey(key))_decisions.Clear();_decisions[key]=now;
  if(DiagnosticLog.DebugAvailable(_log,"ForestRenewal",false,1))DiagnosticLog.Write(_log,"ForestRenewal",ForestRenewalLogTopics.Renewal,$"Sapling renewal for {source}: {reason.Replace('_',' ')}.",(LogFields)new (string,object)[]{("source",source),("reason",reason),("blocking_object",blocker?.m_uid),("blocking_prefab",blocker?.GetPrefab()),("blocking_reason",detail)},LogLevel.Debug,false,null); }
 public void LedgerWrite(float now,double duration){ if(!DiagnosticsEnabled||!_nextWrite.Ready(now))return;_nextWrite.Postpone(now,60f);if(DiagnosticLog.DebugAvailable(_log,"ForestRenewal",false,1))DiagnosticLog.Write(_log,"ForestRenewal",ForestRenewalLogTopics.Renewal,"Durable renewal ledger write completed on background worker.",(LogFields)new (string,object)[]{("background_io_ms",duration)},LogLevel.Debug,false,null); }
 public long BeginStage()=>DiagnosticsEnabled?Stopwatch.GetTimestamp():0;
 public void EndStage(float now,string stage,long started)
 {
  if(started==0||!DiagnosticsEnabled)return;
  if(stage!="ledger_snapshot"&&stage!="terrain_context"&&stage!="world_mutation"&&stage!="scope_refresh"&&stage!="structure_exclusion")throw new ArgumentException("Unknown renewal timing stage.",nameof(stage));
  // Ticks become milliseconds; e.g. 2,000,000 ticks at a 10 MHz frequency give 200 ms.
  var elapsed=(Stopwatch.GetTimestamp()-started)*1000.0/Stopwatch.Frequency;var value=_stages.TryGetValue(stage,out var state)?state:(0f,0,0.0,0.0);value.Item2++;value.Item3+=elapsed;value.Item4=Math.Max(value.Item4,elapsed);
  // A new stage has due time 0, so it reports on its first call and then accumulates for 60
  // seconds. E.g. a report at t=10, then 2 ms at t=20, 4 ms at t=40 and 3 ms at t=75, logs calls
  // 3, average 3 and max 4.
  if(now<value.Item1){_stages[stage]=value;return;}_stages[stage]=(now+60f,0,0,0);
  if(DiagnosticLog.DebugAvailable(_log,"ForestRenewal",false,1))DiagnosticLog.Write(_log,"ForestRenewal",CoreLogTopics.Timing,"Measured renewal stage processing in the last minute.",(LogFields)new (string,object)[]{("stage",stage),("calls",value.Item2),("duration_avg_ms",value.Item3/value.Item2),("duration_max_ms",value.Item4)},LogLevel.Debug,false,null);
 }
 /// <summary>
 /// Logs only when the lifetime total or the scope has changed and the token is ready. _last and
 /// _scope update only when a line is written, so a change seen while waiting is reported once the
 /// token allows.
 /// </summary>
 public void Result(float now,int count,long total,int scope){ if(!DiagnosticsEnabled||((scope==0&&total==_last)||(scope==_scope&&total==_last)||!_next.Ready(now)))return;_next.Postpone(now,60f);_last=total;_scope=scope; if(DiagnosticLog.DebugAvailable(_log,"ForestRenewal",false,1))DiagnosticLog.Write(_log,"ForestRenewal",CoreLogTopics.Scope,"Processing scope or results changed this pass.",(LogFields)new (string,object)[]{("scope",scope),("results",count),("lifetime_results",total)},LogLevel.Debug,false,null);}
}
public static class ForestRenewalLogTopics{public static readonly LogTopic Renewal=new("renewal");}
