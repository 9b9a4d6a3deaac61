/*
 * Plain data for torch refills: an observed owner and fuel pair, a sent request with its fuel
 * before, its target fuel and its send time, and a mutable result record for reporting each
 * outcome.
 */
namespace HeimKit.Features.InfiniteTorches.Models
{
    public readonly struct RefillObservation
    {
        public readonly long Owner;
        public readonly float Fuel;
        public RefillObservation(long owner, float fuel)
        { Owner = owner; Fuel = fuel; }
    }

    internal readonly struct RefillRequest
    {
        public readonly long Owner;
        /// <summary>
        /// SentAt takes the constructor's now argument, so it uses the same time base as the
        /// caller's clock.
        /// </summary>
        public readonly float Before, Target, SentAt;
        public RefillRequest(long owner, float before, float target, float now)
        { Owner = owner; Before = before; Target = target; SentAt = now; }
    }

    public sealed class RefillResult
    {
        public string Object { get; set; } = "";
        public string Outcome { get; set; } = "";
        public long RequestedOwner { get; set; }
        /// <summary>
        /// Unlike RequestedOwner, the observed owner and fuel are nullable, so a result can exist
        /// without either value.
        /// </summary>
        public long? ObservedOwner { get; set; }
        public float Before { get; set; }
        public float Target { get; set; }
        public float? Fuel { get; set; }
        public float WaitSeconds { get; set; }
    }
}
