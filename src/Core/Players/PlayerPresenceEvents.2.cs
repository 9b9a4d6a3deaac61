/*
 * Passes presence changes on to subscribers and tracks whether all of them followed. Subscribe
 * returns a handle, and each subscriber receives the current Occupied value at once and again
 * whenever Observe sees it change. A subscriber that throws is removed and its failure handler is
 * called. The pause or activation state is then marked failed until presence flips the other way.
 * ReportProcessing polls the optional readiness, paused and active checks and passes the combined
 * result to the diagnostics, which write the all-paused or all-active lines.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HeimKit.Core.Diagnostics;

namespace HeimKit.Core.Players
{
    public sealed class PlayerPresenceEvents : IDisposable
    {
        private sealed class Registration : IDisposable
        {
            /// <summary>
            /// Cleared on the first Dispose, so any later call returns at once.
            /// </summary>
            private PlayerPresenceEvents _owner;
            public readonly Action<bool?> Changed;
            public readonly Action<Exception> Failed;
            public readonly Func<bool> EmptyPaused;
            public readonly Func<bool> Active;
            public readonly Func<bool> ServerReady;

            public Registration(PlayerPresenceEvents owner, Action<bool?> changed, Action<Exception> failed,
                Func<bool> emptyPaused = null, Func<bool> active = null, Func<bool> serverReady = null)
            {
                _owner = owner; Changed = changed; Failed = failed;
                EmptyPaused = emptyPaused; Active = active; ServerReady = serverReady;
            }

            public void Dispose()
            {
                var owner = _owner;
                _owner = null;
                if (owner == null) { return; }
                // Removing a subscriber that is not active while occupied marks activation as failed.
                if (owner.Occupied == true && Active != null && !Active.Invoke()) { owner._activationFailed = true; }
                owner._registrations.Remove(this);
                // A fresh array is built instead of editing the old one, so a loop already walking
                // the old snapshot is not disturbed.
                owner._snapshot = new Registration[owner._registrations.Count];
                owner._registrations.CopyTo(owner._snapshot);
            }
        }
        public bool? Occupied { get; private set; }
        public int Subscribers { get { return _registrations.Count; } }
        private readonly ManualLogSource _logger;
        private readonly HashSet<Registration> _registrations = new HashSet<Registration>();
        /// <summary>
        /// Array copy of the registrations that Observe and Dispose iterate over, so registrations
        /// can be removed during a pass.
        /// </summary>
        private Registration[] _snapshot = Array.Empty<Registration>();
        private readonly PlayerPresenceDiagnostics _notices;
        /// <summary>
        /// Sticky flags, set when a subscriber fails to pause for an empty world or fails to
        /// activate for an occupied one. The opposite presence change clears the matching flag.
        /// </summary>
        private bool _emptyPauseFailed, _activationFailed;

        public PlayerPresenceEvents(ManualLogSource logger)
        {
            _logger = logger;
            _notices = new PlayerPresenceDiagnostics(logger);
        }

        public IDisposable Subscribe(Action<bool?> changed, Action<Exception> failed,
            Func<bool> emptyPaused = null, Func<bool> active = null, Func<bool> serverReady = null)
        {
            var registration = new Registration(this, changed, failed, emptyPaused, active, serverReady);
            _registrations.Add(registration);
            _snapshot = new Registration[_registrations.Count];
            _registrations.CopyTo(_snapshot);
            // A new subscriber receives the current presence at once.
            Notify(registration);
            return registration;
        }

        public void Observe(bool? occupied)
        {
            // Both feature flags are false here, so this call only records a transition and
            // re-arms the announcements; it never writes a line. The ReportProcessing call below
            // writes them.
            _notices.Observe(occupied, false, false);
            if (occupied != Occupied)
            {
                // Entering occupied clears the empty-pause failure, and entering empty clears the
                // activation failure. A change to null clears neither.
                if (occupied == true) { _emptyPauseFailed = false; }
                if (occupied == false) { _activationFailed = false; }
                Occupied = occupied;
                foreach (var registration in _snapshot) { Notify(registration); }
            }
            ReportProcessing();
        }

        public void ReportProcessing()
        {
            // Both flags start true, so with no subscribers everything counts as paused and
            // active. A single subscriber whose server is not ready ends the call without
            // reporting anything.
            var empty = true; var active = true;
            foreach (var registration in _registrations)
            {
                // A subscriber without a readiness check counts as ready.
                if (registration.ServerReady != null && !registration.ServerReady()) { return; }
                if (registration.EmptyPaused != null && !registration.EmptyPaused()) { empty = false; }
                if (registration.Active != null && !registration.Active()) { active = false; }
            }
            _notices.Observe(Occupied, empty && !_emptyPauseFailed, active && !_activationFailed);
        }

        private void Notify(Registration registration)
        {
            // Skips a registration that was already disposed earlier in the same pass.
            if (!_registrations.Contains(registration)) { return; }
            try { registration.Changed(Occupied); }
            catch (Exception e)
            {
                // A failure while the world is empty or unknown marks the empty pause as failed; a
                // failure while occupied marks activation as failed.
                if (Occupied != true) { _emptyPauseFailed = true; } else { _activationFailed = true; }
                registration.Dispose();
                try { registration.Failed(e); }
                catch (Exception failure)
                {
                    // A failing failure handler must not stop the remaining subscribers.
                    DiagnosticLog.Write(_logger, "PlayerPresence", CoreLogTopics.Lifecycle,
                        "Consumer failure handling failed; other subscribers continue.",
                        default(LogFields), LogLevel.Error, false, failure);
                }
            }
        }

        public void Dispose()
        {
            // Disposing one subscription removes it, so iterate over the snapshot.
            foreach (var registration in _snapshot) { registration.Dispose(); }
            // Resetting to null means any known value passed to a later Observe counts as a
            // change.
            Occupied = null;
        }
    }
}
