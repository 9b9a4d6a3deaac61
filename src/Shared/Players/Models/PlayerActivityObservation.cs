namespace HeimKit.Shared.Players.Models;

/// <summary>
/// One player body state read from replicated data.
/// </summary>
public sealed class PlayerActivityObservation
{
    public long Peer { get; set; }
    /// <summary>
    /// Known tells whether the body data was readable for this observation.
    /// </summary>
    public bool Known { get; set; }
    public bool Alive { get; set; }
    public bool InBed { get; set; }
    /// <summary>A replicated inventory/stack request is pending on the body.</summary>
    public bool Busy { get; set; }
    public string Name { get; set; } = "";
    public string Character { get; set; } = "";
    public float X { get; set; }
    public float Y { get; set; }
    public float Z { get; set; }
    public float Heading { get; set; }
    public float Health { get; set; }
    /// <summary>The body's replicated emote id (0 when none is active).</summary>
    public int Emote { get; set; }
    /// <summary>The body's equipment (empty when unreadable or empty).</summary>
    public string Equipment { get; set; } = "";
}
