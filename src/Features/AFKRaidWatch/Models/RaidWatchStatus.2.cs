/*
 * One snapshot of raid watch facts: a nullable connected count, running candidate and suppression
 * totals, hook counters, and the latest outcome and schedule samples.
 */
using HeimKit.Core.Players;

namespace HeimKit.Features.AFKRaidWatch.Models
{
    /// <summary>Correlated automatic raid facts.</summary>
    public sealed class RaidWatchStatus
    {
        public int? Connected;
        public long Candidates;
        public long Suppressed;
        public ObservationCounters Hooks;
        public RaidStartObservation Outcome;
        public RaidScheduleObservation Schedule;
    }
}
