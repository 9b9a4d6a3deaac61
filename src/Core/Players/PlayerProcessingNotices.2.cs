/*
 * Tracks one feature's processing state (server readiness, running, paused for no players, or
 * paused for a given reason) and logs the transitions. ServerReady writes an info line once until
 * Reset. Changes to running or paused write only at debug level, and only when the debug check
 * returns true. Repeated calls that change nothing write nothing.
 */
using System;
using BepInEx.Logging;
using HeimKit.Core.Diagnostics;

namespace HeimKit.Core.Players
{
    public sealed class PlayerProcessingNotices
    {
        private readonly ManualLogSource _logger;
        private readonly string _name;
        private readonly Func<bool> _debug;
        private bool _running;
        private string _pauseReason;

        public PlayerProcessingNotices(ManualLogSource logger, string name, Func<bool> debug = null)
        {
            _logger = logger;
            _name = name;
            // Without a debug check, debug messages are never written.
            _debug = debug ?? (() => false);
        }
        public bool IsServerReady { get; private set; }
        public bool IsRunning { get { return _running; } }
        public bool IsEmptyPaused { get; private set; }

        public void ServerReady()
        {
            if (IsServerReady) { return; }
            IsServerReady = true;
            DiagnosticLog.Write(_logger, _name, "Ready.", LogLevel.Info);
        }

        public void EmptyPaused()
        {
            // Every call stops running, but only the first call in an empty stretch logs.
            var transitioned = !IsEmptyPaused;
            _running = false;
            _pauseReason = "no players have joined the world";
            IsEmptyPaused = true;
            if (transitioned) { Debug("Processing inactive: no players have joined the world."); }
        }

        public void Ready()
        {
            if (_running) { return; }
            _running = true;
            _pauseReason = null;
            IsEmptyPaused = false;
            Debug("Processing active.");
        }

        public void Paused(string reason)
        {
            // Repeating the same reason while stopped is ignored. A different reason, or pausing
            // while running, logs again.
            if (!_running && _pauseReason == reason) { return; }
            _running = false;
            _pauseReason = reason;
            IsEmptyPaused = false;
            if (_debug() && DiagnosticLog.DebugAvailable(_logger, _name, false)) { Debug("Processing inactive: " + reason + "."); }
        }

        /// <summary>
        /// Behaves exactly like Paused with the given reason.
        /// </summary>
        public void Unavailable(string reason) { Paused(reason); }

        private void Debug(string message)
        {
            if (_debug()) { DiagnosticLog.Write(_logger, _name, message, LogLevel.Debug); }
        }

        public void Reset()
        {
            IsServerReady = false;
            _running = false;
            _pauseReason = null;
            IsEmptyPaused = false;
        }
    }
}
