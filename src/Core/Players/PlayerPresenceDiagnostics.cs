/*
 * Turns a stream of occupancy samples into at most one info log per occupied stretch and one per
 * empty stretch. Each log is emitted only once the caller reports that all enabled features are
 * active, or paused, respectively.
 */
using BepInEx.Logging;
using HeimKit.Core.Diagnostics;

namespace HeimKit.Core.Players;

public sealed class PlayerPresenceDiagnostics
{
    private readonly ManualLogSource _logger;
    private bool? _lastKnownOccupied;
    private bool _emptyAnnounced, _activeAnnounced;

    public PlayerPresenceDiagnostics(ManualLogSource logger)
    {
        _logger = logger;
    }

    public void Observe(bool? occupied, bool allEnabledPaused, bool allEnabledActive = true)
    {
        // Unknown occupancy is ignored and does not count as a boundary.
        if (!occupied.HasValue) return;
        // Crossing between occupied and empty rearms the announcement for the new state; for
        // example, empty, occupied, empty can log the empty message twice.
        bool occupiedBoundaryCrossed = occupied != _lastKnownOccupied;
        _lastKnownOccupied = occupied;
        if (occupied.Value)
        {
            if (occupiedBoundaryCrossed) _activeAnnounced = false;
            if (!allEnabledActive || _activeAnnounced) return;
            _activeAnnounced = true;
            DiagnosticLog.Write(_logger, "PlayerPresence",
                "Players have joined the world; all enabled features are active.",
                level: LogLevel.Info);
            return;
        }

        if (occupiedBoundaryCrossed) _emptyAnnounced = false;
        if (!allEnabledPaused || _emptyAnnounced) return;
        _emptyAnnounced = true;
        DiagnosticLog.Write(_logger, "PlayerPresence",
            "No players have joined the world; all features are inactive until a player joins.",
            level: LogLevel.Info);
    }
}
