using System;
using BepInEx.Logging;

namespace HeimKit.Shared.Players;

/// <summary>
/// Ready/paused diagnostics for each consuming server system. A system reports
/// each state onto this object; only state changes are reported, so repeated
/// ticks cannot duplicate notices.
/// </summary>
public sealed class PlayerProcessingNotices(ManualLogSource? logger, string name, Func<bool>? debug = null)
{
    /// <summary>
    /// Without a debug switch the processing messages are never written.
    /// </summary>
    private readonly Func<bool> _debug = debug ?? (() => false);
    private bool _running;
    private string? _pauseReason;
    public bool IsServerReady { get; private set; }
    public bool IsRunning => _running;

    /// <summary>Whether the last pause was the empty world (no players).</summary>
    public bool IsEmptyPaused { get; private set; }

    public void ServerReady()
    {
        // Ready is logged once per lifecycle; only Reset re-arms it.
        if (IsServerReady) return;
        IsServerReady = true;
        DiagnosticLog.Write(logger, name, DiagnosticEvent.Lifecycle, "Ready.", null, LogLevel.Info);
    }

    /// <summary>Pause: no players. The reason is pinned so detail refreshes
    /// never masquerade as a fresh transition.</summary>
    public void EmptyPaused()
    {
        // Repeated empty pauses keep the state pinned but log only the first one.
        var reportEmpty = !IsEmptyPaused;
        _running = false;
        _pauseReason = "no players have joined the world";
        IsEmptyPaused = true;
        if (reportEmpty) Debug("Processing inactive: no players have joined the world.");
    }

    /// <summary>Resume: processing is allowed again.</summary>
    public void Ready()
    {
        // Ready is ignored while running, so it logs only on the step from a paused or new state.
        if (_running) return;
        _running = true;
        _pauseReason = null;
        IsEmptyPaused = false;
        Debug("Processing active.");
    }

    /// <summary>Processing paused for a reason other than missing players.</summary>
    public void Paused(string reason)
    {
        // The same reason while paused is a repeat; a new reason logs again even when already
        // paused.
        if (!_running && _pauseReason == reason) return;
        _running = false;
        _pauseReason = reason;
        IsEmptyPaused = false;
        Debug("Processing inactive: " + reason + ".");
    }

    public void Unavailable(string reason) => Paused(reason);

    private void Debug(string message)
    {
        if (_debug()) DiagnosticLog.Write(logger, name, DiagnosticEvent.Lifecycle, message, null, LogLevel.Debug);
    }

    /// <summary>Clears all markers so the next lifecycle reports afresh.</summary>
    public void Reset() { IsServerReady = false; _running = false; _pauseReason = null; IsEmptyPaused = false; }
}
