namespace HeimKit.Shared.Players.Models;

/// <summary>
/// One body read plus derived idleness.
/// </summary>
public sealed class PlayerActivityView
{
    public long Peer { get; set; }
    public string Name { get; set; } = "";
    public bool Known { get; set; }
    public bool Alive { get; set; }
    public bool InBed { get; set; }
    public bool Idle { get; set; }
    public float IdleSeconds { get; set; }
    /// <summary>Identity of this peer session.</summary>
    public long Session { get; set; }
    /// <summary>Revision of the observed state inside Session.</summary>
    public long StateRevision { get; set; }
    /// <summary>
    /// Seconds left before idleness is reported.
    /// </summary>
    public float GraceRemaining { get; set; }
    public float ObservedAt { get; set; }
    public float LastActivityAt { get; set; }
    public float X { get; set; }
    public float Y { get; set; }
    public float Z { get; set; }
    /// <summary>
    /// Starts as unknown until idleness has been derived.
    /// </summary>
    public string Reason { get; set; } = "unknown";
    /// <summary>How activity is currently observed.</summary>
    public string Recovery { get; set; } = "not_observed";
    /// <summary>The last observed activity signal.</summary>
    public string LastSignal { get; set; } = "none_observed";
}
