/*
 * Writes one info lifecycle notice per occupancy period. The active notice is written when the
 * world is occupied and all enabled features are active; the empty notice when it is unoccupied
 * and all are paused. A flip between occupied and empty re-arms the matching notice. A null
 * (unknown) occupancy is ignored and leaves the last known value in place.
 */
using BepInEx.Logging;

namespace HeimKit.Shared.Players;

/// <summary>Occupancy context for lifecycle logs.</summary>
public sealed class PlayerPresenceDiagnostics
{
    private readonly ManualLogSource? _logger;
    private bool? _lastKnownOccupied;
    // Shown-once markers, re-armed when the occupancy changes.
    private bool _emptyAnnounced;
    private bool _activeAnnounced;

    public PlayerPresenceDiagnostics(ManualLogSource? logger) => _logger = logger;

    public void Observe(bool? occupied, bool allEnabledPaused, bool allEnabledActive = true)
    {
        if (occupied is null) return;
        // Example: true, false, true announces active twice if features are active each time,
        // while true, null, true announces once because null leaves the last value at true.
        var changed = occupied != _lastKnownOccupied;
        _lastKnownOccupied = occupied;
        if (occupied.Value)
        {
            if (changed) _activeAnnounced = false;
            if (!allEnabledActive || _activeAnnounced) return;
            _activeAnnounced = true;
            DiagnosticLog.Write(_logger, "PlayerPresence", DiagnosticEvent.Lifecycle, "Players have joined the world; all enabled features are active.", null, LogLevel.Info);
            return;
        }
        if (changed) _emptyAnnounced = false;
        if (!allEnabledPaused || _emptyAnnounced) return;
        _emptyAnnounced = true;
        DiagnosticLog.Write(_logger, "PlayerPresence", DiagnosticEvent.Lifecycle,
            "No players have joined the world; all features are inactive until a player joins.", null, LogLevel.Info);
    }
}
