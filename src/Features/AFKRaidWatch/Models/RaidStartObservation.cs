/*
 * Started requires no failure, a named request, a current event equal to it and a state change.
 * Outcome checks failure first, then Started. Otherwise a remaining or unchanged event means no
 * confirmed start, and a change to no event means cleared.
 */
namespace HeimKit.Features.AFKRaidWatch.Models
{
    /// <summary>State-based correlation of a requested raid and the resulting current event.</summary>
    public sealed class RaidStartObservation
    {
        public float ObservedAt { get; set; }
        public string Requested { get; set; } = "none";
        public string Current { get; set; }
        public string Origin { get; set; } = "explicit_or_other";
        public bool StateChanged { get; set; }
        public bool Failed { get; set; }
        public bool Started => !Failed && Requested != "none" && Current == Requested && StateChanged;
        public string Outcome => Failed ? "native_exception_partial_state_unknown"
            : Started ? "random_event_started_server_state"
            : Current != null || !StateChanged ? "no_confirmed_event_start" : "random_event_cleared";
    }
}
