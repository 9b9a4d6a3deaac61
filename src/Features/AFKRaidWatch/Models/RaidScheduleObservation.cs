/*
 * Gate compares Timer with IntervalMinutes × 60 × EventRate. With 46 minutes and rate 1 the
 * threshold is 2760: a Timer of 2760 still awaits, while 2761 has reached it.
 */
namespace HeimKit.Features.AFKRaidWatch.Models
{
    /// <summary>Native countdown sample.</summary>
    public sealed class RaidScheduleObservation
    {
        public float ObservedAt;
        public float Timer;
        public float IntervalMinutes;
        public float EventRate;
        public float Chance;
        public string Gate => EventRate <= 0f ? "native_automatic_raids_disabled"
            : Timer <= IntervalMinutes * 60f * EventRate ? "awaiting_native_interval" : "native_interval_threshold_reached";
    }
}
