namespace HeimKit.Features.SharedMap.Models;

/// <summary>
/// Deposit location and state; Depleted, SilverDiscovered and Progress are settable only inside the
/// assembly.
/// </summary>
public sealed class ResourceDeposit
{
    public int Identity { get; }

    public ResourceKind Kind { get; }

    public float X { get; }

    public float Y { get; }

    public float Z { get; }

    public bool Depleted { get; internal set; }

    public bool SilverDiscovered { get; internal set; }

    /// <summary>
    /// Null means no mining progress is known for this deposit.
    /// </summary>
    public MiningProgress? Progress { get; internal set; }

    public ResourceDeposit(int identity, ResourceKind kind, float x, float y, float z, bool depleted = false, MiningProgress? progress = null, bool silverDiscovered = false)
    {
        Identity = identity;
        Kind = kind;
        X = x;
        Y = y;
        Z = z;
        Depleted = depleted;
        Progress = progress;
        SilverDiscovered = silverDiscovered;
    }
}
