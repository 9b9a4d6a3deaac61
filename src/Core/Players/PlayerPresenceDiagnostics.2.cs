/*
 * Writes one info line when players are present and all enabled features are active, and one when
 * the world is empty and all of them are paused. Each line is written at most once per occupied or
 * empty stretch. An unknown (null) presence is ignored and does not change the last known state.
 */
using BepInEx.Logging;
using HeimKit.Core.Diagnostics;

namespace HeimKit.Core.Players
{
    public sealed class PlayerPresenceDiagnostics
    {
        private readonly ManualLogSource _logger;
        private bool? _lastKnownOccupied;
        private bool _emptyAnnounced;
        private bool _activeAnnounced;

        public PlayerPresenceDiagnostics(ManualLogSource logger) { _logger = logger; }

        public void Observe(bool? occupied, bool allEnabledPaused, bool allEnabledActive = true)
        {
            if (!occupied.HasValue) { return; }
            // The last known value starts as null, so the first non-null value always counts as a
            // transition and re-arms the announcement.
            var transitioned = occupied != _lastKnownOccupied;
            _lastKnownOccupied = occupied;
            if (occupied.Value)
            {
                if (transitioned) { _activeAnnounced = false; }
                // The joined line waits until the caller reports every enabled feature active. It
                // can therefore still appear later in the same occupied stretch.
                if (!allEnabledActive || _activeAnnounced) { return; }
                _activeAnnounced = true;
                DiagnosticLog.Write(_logger, "PlayerPresence", "Players have joined the world; all enabled features are active.", LogLevel.Info);
                return;
            }
            if (transitioned) { _emptyAnnounced = false; }
            if (!allEnabledPaused || _emptyAnnounced) { return; }
            _emptyAnnounced = true;
            DiagnosticLog.Write(_logger, "PlayerPresence", "No players have joined the world; all features are inactive until a player joins.", LogLevel.Info);
        }
    }
}
