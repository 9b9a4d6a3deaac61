/*
 * Captures player activity states into ActivitySamples on every call, and when the budget allows,
 * logs a summary plus one entry for each of up to six changed players, with optional verbose
 * evidence. Turning the feature off, or server-activity logging being disallowed, resets the
 * samples, so states from that period are never reported later.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HeimKit.Core.Diagnostics;
using HeimKit.Core.Players.Models;

namespace HeimKit.Core.Players
{
    /// <summary>
    /// Copies only primitive activity facts before logging.
    /// </summary>
    public sealed class PlayerActivityDiagnostics
    {
        private readonly ManualLogSource _log;
        private readonly Func<bool> _enabled;
        private readonly ActivitySamples _samples = new ActivitySamples();
        private readonly DiagnosticBudget _budget = new DiagnosticBudget();

        public PlayerActivityDiagnostics(ManualLogSource log, Func<bool> enabled)
        {
            _log = log;
            _enabled = enabled;
        }

        public void Players(float now, IEnumerable<PlayerActivityView> players)
        {
            if (!_enabled() || !DiagnosticLog.ServerActivity.Allowed) { Reset(); return; }
            // States are captured before the budget check, so changes keep building up between the
            // reports the budget allows.
            _samples.Capture(now, players);
            if (!_budget.Reserve(now, "players", 1, false)) return;
            // Takes at most six states per report; any others stay pending for later reports.
            var states = _samples.Drain(6);
            if (states.Count == 0) return;
            if (DiagnosticLog.DebugAvailable(_log, "PlayerActivity", false, 1))
                DiagnosticLog.Write(_log, "PlayerActivity", CoreLogTopics.Scope,
                    "Observed player activity transitions in the last minute.",
                    new (string, object)[]
                    {
                        ("transitions", _samples.TransitionsInterval),
                        ("pending_states_replaced", _samples.ReplacedPendingInterval),
                        ("pending_states", _samples.Pending),
                        ("actor_samples", states.Count)
                    });
            // Runs after the summary, whether or not debug output was available, so the interval
            // counts move on even when nothing was written.
            _samples.IntervalReported();
            foreach (var view in states)
            {
                // Debug availability is checked again for each player because every write uses up
                // the log allowance.
                if (DiagnosticLog.DebugAvailable(_log, "PlayerActivity", false, 1))
                    DiagnosticLog.Write(_log, "PlayerActivity", PlayerLogTopics.Afk,
                        view.Name + "'s activity state changed — " + view.Reason.Replace('_', ' ') + ".",
                        new (string, object)[]
                        {
                            ("peer", view.Peer), ("session", view.Session),
                            ("state_revision", view.StateRevision), ("known", view.Known), ("alive", view.Alive),
                            ("in_bed", view.InBed), ("inferred_idle", view.Idle),
                            ("idle_observed_s", view.IdleSeconds)
                        });
                // Supporting evidence is deliberately separate from the actor transition and
                // requires VerboseConfigured before construction or further budget use.
                if (DiagnosticLog.VerboseConfigured &&
                    DiagnosticLog.DebugAvailable(_log, "PlayerActivity", true, 1))
                    DiagnosticLog.Write(_log, "PlayerActivity", PlayerLogTopics.Afk,
                        "Activity evidence for " + view.Name + ".",
                        new (string, object)[]
                        {
                            ("last_observed_signal", view.LastSignal),
                            ("grace_remaining_s_at_sample", view.GraceRemaining),
                            ("state_sample_age_s", Math.Max(0f, now - view.ObservedAt)), ("recovery", view.Recovery)
                        },
                        LogLevel.Debug, true);
            }
        }

        public void Reset() { _samples.Reset(); }
    }
}
