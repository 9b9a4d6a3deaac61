/*
 * Mutable report of one refill attempt: object, outcome, requested and observed owner, fuel
 * before, target and observed, and wait time.
 */
namespace HeimKit.Features.InfiniteTorches.Models;

public sealed class RefillResult
{
    public string Object { get; set; } = "";
    public string Outcome { get; set; } = "";
    public long RequestedOwner { get; set; }
    public long? ObservedOwner { get; set; }
    public float Before { get; set; }
    public float Target { get; set; }
    public float? Fuel { get; set; }
    public float WaitSeconds { get; set; }
}
