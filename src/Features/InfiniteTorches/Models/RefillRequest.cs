/*
 * Immutable record of one sent refill: owner targeted, fuel before, intended fuel, and send time.
 */
namespace HeimKit.Features.InfiniteTorches.Models;

internal readonly struct RefillRequest
{
    public readonly long Owner;
    public readonly float Before;
    public readonly float Target;
    public readonly float SentAt;
    public RefillRequest(long owner, float before, float target, float now)
    { Owner = owner; Before = before; Target = target; SentAt = now; }
}
