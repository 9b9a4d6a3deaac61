namespace HeimKit.Core.Players;

/// <summary>
/// Holds the raid scheduling pause for one native event. A player confirmed inside the event area
/// holds it and a confirmed empty area releases it. An unknown position holds it only for the
/// event's native duration, counted from when this event was first seen, so an event whose area
/// can never be checked cannot hold the pause forever.
/// </summary>
internal sealed class RaidPause
{
    private float _started;
    internal RandomEvent Event { get; private set; }
    internal bool Held { get; private set; }

    internal bool Update(RandomEvent raid, float now, float duration, bool? occupied)
    {
        // A different event, or a clock that went backwards, starts the count again.
        if (!ReferenceEquals(raid, Event) || now < _started)
        {
            Event = raid;
            _started = now;
        }
        Held = raid != null && (occupied ?? now - _started < duration);
        return Held;
    }
}
