using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;

namespace HeimKit.Shared.Players;

/// <summary>
/// Multi-consumer source of the joined-or-empty transition. It is edge-only:
/// subscribers receive the current known state immediately and thereafter only
/// a change, never every server frame.
/// </summary>
public sealed class PlayerPresenceEvents : IDisposable
{
    private sealed class Registration(
        PlayerPresenceEvents owner,
        Action<bool?> changed,
        Action<Exception> failed,
        Func<bool>? paused = null,
        Func<bool>? active = null,
        Func<bool>? serverReady = null) : IDisposable
    {
        private PlayerPresenceEvents? _owner = owner;
        public readonly Action<bool?> Changed = changed;
        public readonly Action<Exception> Failed = failed;
        public readonly Func<bool>? EmptyPaused = paused;
        public readonly Func<bool>? Active = active;
        public readonly Func<bool>? ServerReady = serverReady;
        public void Dispose()
        {
            var owner = _owner; _owner = null;
            if (owner is null) return;
            // Only a consumer leaving during an occupied period with an active check that reports
            // false withholds the notice.
            if (owner.Occupied is true && Active is not null && !Active())
                // A consumer that leaves while not active withholds the active
                // notice until the next empty edge re-arms it.
                owner._activationFailed = true;
            owner._registrations.Remove(this);
        }
    }

    private readonly ManualLogSource? _logger;
    private readonly PlayerPresenceDiagnostics _notices;
    private bool _emptyPauseFailed;
    private bool _activationFailed;
    private readonly HashSet<Registration> _registrations = new();

    public bool? Occupied { get; private set; }
    public int Subscribers => _registrations.Count;

    public PlayerPresenceEvents(ManualLogSource? logger)
    {
        _logger = logger;
        _notices = new PlayerPresenceDiagnostics(logger);
    }

    /// <param name="emptyPaused">Whether this registration has paused for an empty world.</param>
    /// <param name="active">Whether this registration is active in an occupied world.</param>
    /// <param name="serverReady">Whether this registration is ready to report.</param>
    public IDisposable Subscribe(Action<bool?> changed, Action<Exception> failed,
        Func<bool>? emptyPaused = null, Func<bool>? active = null, Func<bool>? serverReady = null)
    {
        // Added before the immediate Notify so the aggregate already includes it.
        var registration = new Registration(this, changed, failed, emptyPaused, active, serverReady);
        _registrations.Add(registration);
        Notify(registration);
        return registration;
    }

    public void Observe(bool? occupied)
    {
        // Passing false for both flags updates the last known state and re-arms the markers
        // without writing a notice.
        _notices.Observe(occupied, false, false);
        // An unchanged state sends no event but still lets the notices fire once consumers finish
        // pausing or activating.
        if (occupied == Occupied) { ReportProcessing(); return; }
        // Entering an occupied state forgets an earlier pause failure; entering empty forgets an
        // activation failure; null forgets neither.
        if (occupied.GetValueOrDefault()) _emptyPauseFailed = false;
        if (occupied == false) _activationFailed = false;
        Occupied = occupied;
        // SNAPSHOT: a consumer may subscribe or dispose DURING a transition.
        foreach (var registration in _registrations.ToArray()) Notify(registration);
        ReportProcessing();
    }

    /// <summary>
    /// Re-evaluates the occupancy notices without re-reporting the event, once
    /// every registration that tracks readiness is ready.
    /// </summary>
    public void ReportProcessing()
    {
        // No notice is written while any registration that reports readiness is not yet ready.
        if (_registrations.Any(r => r.ServerReady is not null && !r.ServerReady())) return;
        _notices.Observe(Occupied,
            !_emptyPauseFailed && _registrations.All(r => r.EmptyPaused?.Invoke() != false),
            !_activationFailed && _registrations.All(r => r.Active?.Invoke() != false));
    }

    private void Notify(Registration registration)
    {
        // Skip a registration disposed earlier in this same pass.
        if (!_registrations.Contains(registration)) return;
        try { registration.Changed(Occupied); }
        catch (Exception e)
        {
            // A failing registration does not persist; its lost pause or
            // activation withholds the aggregate notice.
            if (!Occupied.GetValueOrDefault()) _emptyPauseFailed = true; else _activationFailed = true;
            // Disposing before calling Failed means the failure handler can never be notified
            // again by this pass.
            registration.Dispose();
            try { registration.Failed(e); }
            catch (Exception abandon) { DiagnosticLog.Write(_logger, "PlayerPresence", DiagnosticEvent.Lifecycle, "Consumer failure handling failed; other subscribers continue: " + abandon, null, LogLevel.Error); }
        }
    }

    public void Dispose()
    {
        foreach (var registration in _registrations.ToArray()) registration.Dispose();
        // Occupied becomes unknown, so a later Subscribe reports null first.
        Occupied = null;
    }
}
