using HeimKit.Core.Players;
namespace HeimKit.Features.AFKNightWatch.Models
{
 /// <summary>
 /// One evaluated sleep vote. Participants are the players that count, Sleepers those of them alive
 /// and in bed, Required the sleepers the quorum asks for. ExcludedIdle are idle players out of bed
 /// that were left out. Unknown marks a vote with any actor whose data could not be read.
 /// </summary>
 public sealed class SleepDecision
 {
  public int Participants{get;set;}
  public int Sleepers{get;set;}
  public int Required{get;set;}
  public int ExcludedIdle{get;set;}
  public bool Met{get;set;}
  public bool Unknown{get;set;}
  /// <summary>True once the quorum has held for the configured delay, or at once with everyone in bed.</summary>
  public bool AllowedAfterDelay{get;set;}
  public float DelayRemaining{get;set;}
 }

 /// <summary>
 /// The server's sleep state read around one native sleeping update. Gate names the native condition
 /// in force before the update, Outcome the change the update produced.
 /// </summary>
 public sealed class NativeSleepObservation
 {
  public string Gate{get;set;}="unknown";
  public string Outcome{get;set;}="unknown";
  public bool Failed{get;set;}
  public bool Server{get;set;}
  public bool Sleeping{get;set;}
  public bool SleepingAfter{get;set;}
  public bool SkippingBefore{get;set;}
  public bool SkippingAfter{get;set;}
  public bool Afternoon{get;set;}
  public bool Night{get;set;}
  public float GameTimeBefore{get;set;}
  public float GameTimeAfter{get;set;}
  public float CooldownRemaining{get;set;}
  public float ObservedAt{get;set;}
 }

 /// <summary>What the diagnostics summary reads from the controller.</summary>
 public sealed class NightWatchStatus
 {
  public SleepDecision? Vote{get;set;}
  public float? VoteAge{get;set;}
  public long Votes{get;set;}
  public long Outcomes{get;set;}
  public int? Players{get;set;}
  public ObservationCounters? Hooks{get;set;}
  public NativeSleepObservation? Sleep{get;set;}
  public NativeSleepObservation? SleepOutcome{get;set;}
  public bool MajorityEnabled{get;set;}
  public bool ExclusionEnabled{get;set;}
 }
}
