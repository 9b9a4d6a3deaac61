/*
 * A computed activity state for one player: idle flag and duration, session and revision counters,
 * remaining grace, timestamps, name, position and text labels.
 */
namespace HeimKit.Core.Players.Models
{
    public sealed class PlayerActivityView
    {
        public long Peer { get; set; }
        public bool Known { get; set; }
        public bool Alive { get; set; }
        public bool InBed { get; set; }
        public bool Idle { get; set; }
        public float IdleSeconds { get; set; }
        public long Session { get; set; }
        public long StateRevision { get; set; }
        public float GraceRemaining { get; set; }
        public float ObservedAt { get; set; }
        public float LastActivityAt { get; set; }
        /// <summary>
        /// With these defaults, a view that was never filled still reads as: reason unknown, no
        /// signal observed, recovery not observed.
        /// </summary>
        public string Reason { get; set; } = "unknown";
        public string Name { get; set; } = "";
        public float X { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }
        public string LastSignal { get; set; } = "none_observed";
        public string Recovery { get; set; } = "not_observed";
    }
}
