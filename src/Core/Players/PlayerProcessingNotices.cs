using System;
using BepInEx.Logging;
using HeimKit.Core.Diagnostics;
using ManualLogSource = BepInEx.Logging.ManualLogSource;

namespace HeimKit.Core.Players;

/// <summary>
/// State reporting for a feature's periodic player-driven processing. It is
/// deliberately not a presence observer of its own: PlayerPresenceEvents
/// already publishes the one empty/occupied signal, and this only turns the
/// feature's transitions into diagnostics.
/// </summary>
public sealed class PlayerProcessingNotices
{
    private readonly ManualLogSource _logger;
    private readonly string _name;
    private readonly Func<bool> _debug;
    private bool _running;
    /// <summary>
    /// Null while running; Paused compares against it to suppress repeats.
    /// </summary>
    private string _pauseReason;

    /// <summary>Whether the world's server has become available.</summary>
    public bool IsServerReady { get; private set; }

    /// <summary>Whether the platform is currently running processing.</summary>
    public bool IsRunning => _running;

    /// <summary>Whether the last transition was an empty pause.</summary>
    public bool IsEmptyPaused { get; private set; }

    public PlayerProcessingNotices(ManualLogSource logger, string name, Func<bool> debug = null)
    {
        _logger = logger;
        _name = name;
        _debug = debug ?? (() => false);
    }

    /// <summary>
    /// The world's server has come available. Separate from <see cref="Ready"/>
    /// and reported only once.
    /// </summary>
    public void ServerReady()
    {
        if (IsServerReady) return;
        IsServerReady = true;
        DiagnosticLog.Write(_logger, _name, "Ready.", level: LogLevel.Info);
    }

    /// <summary>
    /// No players have joined the world; processing is paused.
    /// </summary>
    public void EmptyPaused()
    {
        // Only the first of consecutive empty pauses logs; Ready or Paused clears IsEmptyPaused.
        bool first = !IsEmptyPaused;
        _running = false;
        _pauseReason = "no players have joined the world";
        IsEmptyPaused = true;
        if (first)
            Debug("Processing inactive: no players have joined the world.");
    }

    /// <summary>
    /// A player is present; processing runs.
    /// </summary>
    public void Ready()
    {
        // Repeated Ready calls log once until a pause intervenes.
        if (_running) return;
        _running = true;
        _pauseReason = null;
        IsEmptyPaused = false;
        Debug("Processing active.");
    }

    /// <summary>
    /// Processing is paused for the given reason. Reported only once per
    /// pause stretch, so a feature that stops on every pass does not repeat
    /// it on every pass; a changed reason is reported again.
    /// </summary>
    public void Paused(string reason)
    {
        // Same reason while stopped does nothing, which also leaves IsEmptyPaused set if the
        // reason matches the empty-pause text.
        if (!_running && _pauseReason == reason) return;
        _running = false;
        _pauseReason = reason;
        IsEmptyPaused = false;
        // Only this message also has to pass DiagnosticLog.DebugAvailable.
        if (_debug() && DiagnosticLog.DebugAvailable(_logger, _name, false, 1))
            Debug("Processing inactive: " + reason + ".");
    }

    /// <summary>
    /// Same as <see cref="Paused"/>.
    /// </summary>
    public void Unavailable(string reason) => Paused(reason);

    private void Debug(string message)
    {
        if (_debug()) DiagnosticLog.Write(_logger, _name, message, level: LogLevel.Debug);
    }

    /// <summary>Clears the state across an explicit shutdown lifecycle.</summary>
    public void Reset()
    {
        // Clearing this lets ServerReady log again after the shutdown.
        IsServerReady = false;
        _running = false;
        _pauseReason = null;
        IsEmptyPaused = false;
    }
}
