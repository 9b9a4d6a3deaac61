using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HeimKit.Core.Diagnostics;

namespace HeimKit.Core.Players;

/// <summary>
/// Publishes the one normalized empty/occupied world state. A failed consumer
/// is isolated and unsubscribed, and its failure is reflected in the reported
/// processing state.
/// </summary>
public sealed class PlayerPresenceEvents : IDisposable
{
    private readonly ManualLogSource _logger;
    private readonly PlayerPresenceDiagnostics _notices;
    private readonly HashSet<Registration> _registrations = new HashSet<Registration>();
    /// <summary>
    /// Notification walks this copy, so handlers may subscribe or dispose without breaking the
    /// loop.
    /// </summary>
    private Registration[] _snapshot = Array.Empty<Registration>();
    private bool? _occupied;
    private bool _emptyPauseFailed, _activationFailed;
    private int _administrativeDepth;

    public bool? Occupied => _occupied;
    public int Subscribers => _registrations.Count;

    public PlayerPresenceEvents(ManualLogSource logger)
    {
        _logger = logger;
        _notices = new PlayerPresenceDiagnostics(logger);
    }

    public IDisposable Subscribe(Action<bool?> changed, Action<Exception> failed,
        Func<bool> emptyPaused = null, Func<bool> active = null,
        Func<bool> serverReady = null)
    {
        var registration = new Registration(this, changed, failed, emptyPaused, active, serverReady);
        _registrations.Add(registration);
        _snapshot = new Registration[_registrations.Count];
        _registrations.CopyTo(_snapshot);
        // A new subscriber gets the current state at once, which may be null.
        Notify(registration);
        return registration;
    }

    public void Observe(bool? occupied)
    {
        // With both flags false this only records a crossing and resets announcements;
        // ReportProcessing below does the logging.
        _notices.Observe(occupied, allEnabledPaused: false, allEnabledActive: false);
        if (occupied != _occupied)
        {
            if (occupied == true) _emptyPauseFailed = false;
            // A failed activation persists while occupied and is cleared only
            // once the world becomes empty.
            if (occupied == false) _activationFailed = false;
            _occupied = occupied;
            // Notify skips entries disposed by an earlier handler in this pass.
            foreach (var registration in _snapshot) Notify(registration);
        }
        ReportProcessing();
    }

    /// <summary>
    /// Publishes activation/pause results found during routine per-frame
    /// processing without sampling peers at a sweep boundary.
    /// </summary>
    public void ReportProcessing()
    {
        bool emptyPaused = !_emptyPauseFailed;
        bool active = !_activationFailed;
        // This walks the live set, so these callbacks must not subscribe or dispose.
        foreach (var registration in _registrations)
        {
            // If any subscriber's server is not ready, nothing is reported this time.
            if (registration.ServerReady != null && !registration.ServerReady())
                return;
            if (registration.EmptyPaused != null && !registration.EmptyPaused())
                emptyPaused = false;
            if (registration.Active != null && !registration.Active()) active = false;
        }
        _notices.Observe(_occupied, emptyPaused, active);
    }

    private void Notify(Registration registration)
    {
        if (!_registrations.Contains(registration)) return;
        try
        {
            registration.Changed(_occupied);
        }
        catch (Exception ex)
        {
            // There is no trustworthy boundary for the consumer's partial
            // change, so it is unsubscribed and the failure is recorded in the
            // reported state.
            if (_occupied != true) _emptyPauseFailed = true;
            else _activationFailed = true;
            // The failure counts against activation only when occupied; a null state counts as an
            // empty-pause failure.
            registration.Dispose();
            try
            {
                registration.Failed(ex);
            }
            catch (Exception failureEx)
            {
                DiagnosticLog.Write(_logger, "PlayerPresence", CoreLogTopics.Lifecycle,
                    "Consumer failure handling failed; other subscribers continue.",
                    level: LogLevel.Error, exception: failureEx);
            }
        }
    }

    public void Dispose()
    {
        // Each Dispose replaces _snapshot, but this loop keeps the array it started with.
        foreach (var registration in _snapshot) registration.Dispose();
        // Null makes the next Observe a change, whatever the state.
        _occupied = null;
    }

    /// <summary>
    /// Normalized establishment has its own publication API. This scope keeps
    /// its registry changes from being interpreted as asynchronous resume,
    /// which would recursively request its normalization boundary.
    /// </summary>
    internal IDisposable AdministrativeChange()
    {
        // Scopes nest; only when the depth is 0 can a removal mark activation failed.
        _administrativeDepth++;
        return new AdministrativeScope(this);
    }

    internal void MarkActivationFailed()
    {
        // A failed activation is meaningful only while occupied.
        if (_occupied == true) _activationFailed = true;
    }

    private sealed class AdministrativeScope : IDisposable
    {
        private PlayerPresenceEvents _owner;
        internal AdministrativeScope(PlayerPresenceEvents owner) { _owner = owner; }
        public void Dispose()
        {
            // A second Dispose must not decrement the depth again.
            if (_owner == null) return;
            _owner._administrativeDepth--;
            _owner = null;
        }
    }

    private sealed class Registration : IDisposable
    {
        private PlayerPresenceEvents _owner;
        public readonly Action<bool?> Changed;
        public readonly Action<Exception> Failed;
        public readonly Func<bool> EmptyPaused;
        public readonly Func<bool> Active;
        public readonly Func<bool> ServerReady;
        public Registration(PlayerPresenceEvents owner, Action<bool?> changed,
            Action<Exception> failed, Func<bool> emptyPaused = null,
            Func<bool> active = null, Func<bool> serverReady = null)
        {
            _owner = owner;
            Changed = changed;
            Failed = failed;
            EmptyPaused = emptyPaused;
            Active = active;
            ServerReady = serverReady;
        }
        public void Dispose()
        {
            var owner = _owner;
            // Cleared first, so repeat or re-entrant Dispose calls do nothing.
            _owner = null;
            if (owner == null) return;
            // Removing a consumer that is still inactive while occupied marks activation failed,
            // except during administrative changes.
            if (owner._administrativeDepth == 0
                && owner._occupied == true
                && Active != null && !Active())
                owner._activationFailed = true;
            owner._registrations.Remove(this);
            owner._snapshot = new Registration[owner._registrations.Count];
            owner._registrations.CopyTo(owner._snapshot);
        }
    }
}
