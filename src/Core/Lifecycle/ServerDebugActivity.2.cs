/*
 * Tracks how long a server has had no connected players and turns Allowed off once that lasts the
 * grace period. A true reading clears the timer, a null reading only re-evaluates a running one,
 * and time moving backwards resets tracking.
 */
namespace HeimKit.Core.Lifecycle;

public sealed class ServerDebugActivity
{
    public const double EmptyGraceSeconds = 300.0;

    /// <summary>
    /// Starts at zero, so an empty server is timed from time 0 until a player is seen.
    /// </summary>
    double? _emptySince = 0.0;
    double _lastObserved;

    public bool Allowed { get; private set; } = true;

    public void Observe(double now, bool? hasConnectedPlayers)
    {
        if (double.IsNaN(now) || double.IsInfinity(now))
        {
            return;
        }

        if (now < _lastObserved)
        {
            Reset(now);
        }

        _lastObserved = now;

        if (hasConnectedPlayers == true)
        {
            _emptySince = null;
            Allowed = true;
            return;
        }

        if (hasConnectedPlayers == false && _emptySince is null)
        {
            _emptySince = now;
        }

        if (_emptySince is not null)
        {
            // E.g. empty since 100: at 350 the gap is 250 and Allowed stays true; at 401 it is 301
            // and Allowed turns false.
            Allowed = now - _emptySince.Value < EmptyGraceSeconds;
        }
    }

    public void Reset(double now = 0.0)
    {
        _emptySince = now;
        _lastObserved = now;
        Allowed = true;
    }
}
