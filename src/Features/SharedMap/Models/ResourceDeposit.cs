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

    /// <summary>
    /// An Ancient Root's remaining sap (0 to 100); null when unknown.
    /// </summary>
    public int? SapPercent { get; internal set; }

    /// <summary>
    /// Where a Black Marble deposit's buried skull lies; null when none is recorded.
    /// </summary>
    public SkullBounds? Skull { get; internal set; }

    /// <summary>
    /// The world object a Flametal pillar deposit is bound to; None while unbound.
    /// </summary>
    public ZDOID PillarBinding { get; internal set; } = ZDOID.None;

    public ResourceDeposit(int identity, ResourceKind kind, float x, float y, float z, bool depleted = false, MiningProgress? progress = null, bool silverDiscovered = false, int? sapPercent = null)
    {
        Identity = identity;
        Kind = kind;
        X = x;
        Y = y;
        Z = z;
        Depleted = depleted;
        Progress = progress;
        SilverDiscovered = silverDiscovered;
        SapPercent = sapPercent;
    }
}
