/*
 * Turns sampled player activity into rate-limited debug log entries. Each Players call feeds views
 * into ActivitySamples. If the budget grants a players slot, it drains up to six pending changes,
 * writes one summary with the interval counters, then writes detail lines for each drained player.
 * When the feature is disabled or server activity logging is not allowed, the samples are reset,
 * so stale changes are not reported after logging is turned back on.
 */
using BepInEx.Logging;
using HeimKit.Core.Diagnostics;
using HeimKit.Core.Players.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using CORE = HeimKit.Core.Diagnostics.CoreLogTopics;

namespace HeimKit.Core.Players;
public sealed class PlayerActivityDiagnostics
{
    private readonly ManualLogSource _log; private readonly Func<bool> _enabled;
    private readonly ActivitySamples _samples = new ActivitySamples(); private readonly DiagnosticBudget _budget = new DiagnosticBudget();
    public PlayerActivityDiagnostics(ManualLogSource log, Func<bool> enabled) { _log=log; _enabled=enabled; }
    public void Players(float now, IEnumerable<PlayerActivityView> players)
    {
        if (!_enabled() || !DiagnosticLog.ServerActivity.Allowed) { Reset(); return; }
        _samples.Capture(now, players);
        // Capture runs even when the budget refuses, so changes keep accumulating in pending and
        // are reported on a later granted call.
        if (!_budget.Reserve(now, "players", 1)) return;
        var chosen = _samples.Drain(6); if (chosen.Count == 0) return;
        if (DiagnosticLog.DebugAvailable(_log, "PlayerActivity", false))
            DiagnosticLog.Write(_log, "PlayerActivity", CORE.Scope, "Observed player activity transitions in the last minute.",
                (LogFields)new (string, object)[] { ("transitions" , _samples.TransitionsInterval), ("pending_states_replaced", _samples.ReplacedPendingInterval), ("pending_states", _samples.Pending), ("actor_samples", chosen.Count) },
                LogLevel.Debug, false, null);
        // The counters are cleared whenever views were drained, even if the debug summary was not
        // written. The next summary therefore counts only changes since this point.
        _samples.IntervalReported();
        foreach (var player in chosen)
        {
            if (DiagnosticLog.DebugAvailable(_log, "PlayerActivity", false))
                DiagnosticLog.Write(_log, "PlayerActivity", PlayerLogTopics.Afk, player.Name + "'s activity state changed — " + player.Reason.Replace('_', ' ') + ".",
                    (LogFields)new (string, object)[] { ("peer", player.Peer), ("session", player.Session), ("state_revision", player.StateRevision), ("known", player.Known), ("alive", player.Alive),
                    ("in_bed", player.InBed), ("inferred_idle", player.Idle), ("idle_observed_s", player.IdleSeconds) },
                    LogLevel.Debug, false, null);
            // Evidence lines are written only when verbose logging is configured. The sample age
            // is clamped at zero in case ObservedAt is later than now.
            if (DiagnosticLog.VerboseConfigured && DiagnosticLog.DebugAvailable(_log, "PlayerActivity", true))
                DiagnosticLog.Write(_log, "PlayerActivity", PlayerLogTopics.Afk, "Activity evidence for " + player.Name + ".",
                    (LogFields)new (string, object)[] { ("last_observed_signal", player.LastSignal), ("grace_remaining_s_at_sample", player.GraceRemaining),
                    ("state_sample_age_s", Math.Max(0f, now - player.ObservedAt)), ("recovery", player.Recovery) },
                    LogLevel.Debug, true, null);
        }
    }
    public void Reset() { _samples.Reset(); }
}
