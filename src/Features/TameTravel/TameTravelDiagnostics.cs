/*
 * Gates and formats debug log output for moving tamed animals through portals: animal commands and
 * selection, portal entry and pairing, animal transfers, cancellations, follow spacing and
 * processing scope. Nearly every public method first checks DiagnosticsEnabled, then asks a rate
 * limiter for permission before writing through DiagnosticLog.Write. That limiter is one of three
 * DiagnosticBudget streams, the two-per-minute Sample counter, or the TraversalReady gate.
 * TraversalReady also keeps per-peer dictionaries that suppress a repeated reason, so Traversal
 * and PortalPair share its state. BeginFollowing and EndFollowing must be called as a pair, with
 * the timestamp from the first passed to the second.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using BepInEx.Logging;
using HeimKit.Configuration;
using HeimKit.Core.Diagnostics;
using HeimKit.Core.Scheduling;
using HeimKit.Features.TameTravel.Models;
using UnityEngine;
using Object = UnityEngine.Object;
namespace HeimKit.Features.TameTravel;
internal sealed class TameTravelDiagnostics : FeatureDiagnostics
{
    private readonly ManualLogSource _log;
    private readonly ProcessingTiming _timing;
    private readonly DebugLoggingPolicy _policy;
    private readonly Func<float> _clock;
    /// <summary>
    /// Separate budgets for commands, selection and traversal, so a burst of one kind of message
    /// never uses up another kind's allowance; a false Reserve result drops the message.
    /// </summary>
    private readonly DiagnosticBudget _commands = new();
    private readonly DiagnosticBudget _selection = new();
    private readonly DiagnosticBudget _traversal = new();
    /// <summary>
    /// Time of the last source-observation message let through for each peer owner; the map is
    /// cleared entirely once 64 owners are stored and a new one arrives.
    /// </summary>
    private readonly Dictionary<long, float> _sourcePollTimes = new();
    /// <summary>
    /// Last reason and time for each peer, stage, source and animal combination, used to hold back
    /// the same reason for 300 seconds; cleared entirely when a 257th key would be added.
    /// </summary>
    private readonly Dictionary<(long Peer, string Stage, ZDOID Source, ZDOID Animal), (string Reason, float At)> _gates = new();
    /// <summary>
    /// Last actor-gate reason for each owner; unlike the maps above it is never cleared, so once it
    /// is full, new owners are ignored.
    /// </summary>
    private readonly Dictionary<long, string> _actorReasons = new();
    private readonly ScheduleToken _next = new();
    private readonly ScheduleToken _followNext = new();

    public TameTravelDiagnostics(ManualLogSource log, DebugLoggingPolicy policy,
        Func<float> clock = null)
    {
        _log = log;
        _policy = policy;
        ConfigureDiagnostics(() => policy.Enabled, log, "TameTravel");
        _timing = new ProcessingTiming(log, "TameTravel", policy);
        // Time.unscaledTime is not affected by Time.timeScale, so the 60 and 300 second windows
        // run in real time.
        _clock = clock ?? (() => Time.unscaledTime);
    }

    public IDisposable Measure(float now, Func<int> scope) => _timing.Measure(now, scope);
    /// <summary>
    /// _samples counts Sample calls in the current window; _follow* accumulate EndFollowing timings
    /// between summaries; _last is the scope snapshot that Observe logged last.
    /// </summary>
    private int _samples, _followCalls;
    private double _followTotal, _followMaximum;
    private (int, int, int) _last;

    /// <summary>
    /// Allows two messages per 60 second window, counted across Following and Observe together.
    /// When the window opens, the count is reset: calls at 0 s and 1 s pass, a call at 2 s fails,
    /// and the next pass comes when the token is ready again.
    /// </summary>
    private bool Sample()
    {
        if (!DiagnosticsEnabled) return false;
        var now = _clock();
        if (_next.Ready(now))
        {
            _next.Postpone(now, 60);
            _samples = 0;
        }
        return _samples++ < 2;
    }

    private bool TravelSample(string stream = "traversal") =>
        DiagnosticsEnabled && _traversal.Reserve(_clock(), stream, 6, true);
    public bool SelectionEnabled => DiagnosticsEnabled;
    /// <summary>
    /// Decides whether a traversal message may be written and records the decision. Frequent source
    /// polls are limited to one per owner per minute, whatever the stage or animal. Otherwise, the
    /// same reason for the same key is held back for 300 seconds unless transition is set. The now
    /// &gt;= checks let a message through if the clock has gone backwards.
    /// </summary>
    public bool TraversalReady(TameTravelActor peer, string stage, string reason,
        ZDOID? source = null, ZDOID? animal = null, bool transition = false)
    {
        if (!DiagnosticsEnabled) return false;
        // The is patterns bind tighter than &&, so a message counts as a source observation only
        // when both the stage and the reason match the listed values.
        var sourceObservation = stage is "source_entry" or "source_observation" &&
            reason is "outside_trigger" or "no_portal_nearby" or "awaiting_owner_position" or
                "source_sample_gap" or "cooldown";
        var key = (peer.Owner, stage, source ?? ZDOID.None, animal ?? ZDOID.None);
        var now = _clock();
        // Example: an owner polled at 100 s and again at 130 s is suppressed (30 < 60); at 170 s
        // it passes.
        if (sourceObservation && _sourcePollTimes.TryGetValue(peer.Owner, out var last) &&
            now >= last && now - last < 60) return false;
        if (!transition && _gates.TryGetValue(key, out var gate) && gate.Reason == reason &&
            now >= gate.At && now - gate.At < 300) return false;
        if (sourceObservation)
        {
            // The poll time is stored before the budget check, so a message the budget refuses
            // still starts that owner's 60 second window.
            if (_sourcePollTimes.Count >= 64 && !_sourcePollTimes.ContainsKey(peer.Owner))
                _sourcePollTimes.Clear();
            _sourcePollTimes[peer.Owner] = now;
            if (!_traversal.Reserve(now, "source_poll", 2, true)) return false;
        }
        else if (!TravelSample(stage == "placement" ? "placement_waits" : "traversal"))
            return false;
        // Transition messages bypass the same-reason check and are not recorded, so they never
        // suppress a later non-transition message.
        if (!transition)
        {
            if (_gates.Count >= 256 && !_gates.ContainsKey(key)) _gates.Clear();
            _gates[key] = (reason, now);
        }
        return true;
    }

    public void Traversal(TameTravelActor peer, string stage, string reason,
        ZDOID? source = null, ZDOID? animal = null,
        (string, object)[] fields = null, bool transition = false,
        bool ready = false, (string, object)[] verboseFields = null)
    {
        // ready lets a caller that has already passed TraversalReady skip a second gate check and
        // a second budget reservation.
        if (!ready && !TraversalReady(peer, stage, reason, source, animal, transition)) return;
        var message = reason == "no_portal_nearby"
            ? $"No portal near {peer.Name}; travel not started."
            : $"Portal travel for {peer.Name}: {Reason(reason)}.";
        // The pos and followers values are always pulled out of fields for the normal line; the
        // full set of fields only appears in the verbose line below.
        DiagnosticLog.Write(_log, "TameTravel", TameTravelLogTopics.Travel, message, new (string, object)[]
        {
            ("pos", Evidence(fields, "pos")), ("followers", Evidence(fields, "followers")),
            ("stage", stage), ("peer", peer.Owner), ("source", source), ("animal", animal),
            ("omitted", _traversal.TakeOmitted())
        }, LogLevel.Debug);
        // verboseFields takes priority over fields when both are given.
        if (VerboseEnabled && (verboseFields != null || fields != null))
            DiagnosticLog.Write(_log, "TameTravel", TameTravelLogTopics.Travel,
                $"Travel evidence for {peer.Name}.", verboseFields ?? fields,
                LogLevel.Debug, verbose: true);
    }

    /// <summary>
    /// Returns the value of the first entry with the matching key, or null when fields is null or
    /// has no such key.
    /// </summary>
    private static object Evidence((string Key, object Value)[] fields, string key)
    {
        if (fields != null) foreach (var field in fields) if (field.Key == key) return field.Value;
        return null;
    }

    /// <summary>
    /// Turns a reason code into readable text. Empty, null and "unknown" become "outcome
    /// unavailable", and any other code just has its underscores replaced, so "outside_trigger"
    /// reads "outside trigger".
    /// </summary>
    private static string Reason(string reason) => reason switch
    {
        "character_missing" => "character not spawned yet",
        "destination_owner_confirmed" => "destination owner confirmed",
        "" or "unknown" or null => "outcome unavailable",
        _ => reason.Replace('_', ' ')
    };

    public void PortalPair(TameTravelActor peer, ZDO source, ZDO destination, string reason)
    {
        // The gate is keyed on the source portal only, with no animal.
        if (!TraversalReady(peer, "portal_pair", reason, source.m_uid)) return;
        (string Key, object Value)[] fields = null;
        // The extra portal fields are read only when this verbosity level is on. destination may
        // be null, and its values then log as null.
        if (VerboseAfterNormalEnabled)
        {
            Vector3 scale;
            TameTravelRules.Scale(source, out scale);
            fields = new (string, object)[]
            {
                ("source_target", source.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal)),
                ("source_tag", source.GetString(ZDOVars.s_tag, "")), ("source_scale", scale),
                ("destination", destination?.m_uid), ("destination_target",
                    destination?.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal)),
                ("destination_tag", destination?.GetString(ZDOVars.s_tag, "")),
                ("destination_creator", destination?.GetLong(ZDOVars.s_creator, 0)),
                ("separation_m", destination != null
                    ? Vector3.Distance(source.GetPosition(), destination.GetPosition()) : null)
            };
        }
        // ready: true, because TraversalReady has already passed and recorded the key above.
        Traversal(peer, "portal_pair", reason, source.m_uid, ready: true,
            verboseFields: fields);
    }

    public void Command(TameTravelActor peer, string stage, string command,
        string reason = null, int? counter = null, ZDOID? animal = null)
    {
        if (!DiagnosticsEnabled || !_commands.Reserve(_clock(), "commands", 32, true)) return;
        var message = CommandMessage(peer.Name, stage, command, reason);
        DiagnosticLog.Write(_log, "TameTravel", TameTravelLogTopics.Command, message, new (string, object)[]
        {
            ("peer", peer.Owner),
            ("character", peer.Character), ("stage", stage), ("command", command),
            ("reason", reason), ("emote_counter", counter), ("animal", animal)
        }, LogLevel.Debug);
    }

    /// <summary>
    /// Picks the sentence by stage. For example, stage "stop_queued" with a null command and reason
    /// gives "Queued X's animal command — pending."; any other stage with a non-null reason is
    /// reported as an ignored command.
    /// </summary>
    internal static string CommandMessage(string player, string stage,
        string command, string reason)
    {
        if (stage == "player_data_applied") return $"Observed fresh player data for {player}.";
        if (stage is "stop_queued" or "reclaim_queued")
            return $"Queued {player}'s {command ?? "animal"} command — {Reason(reason ?? "pending")}.";
        if (stage == "actor_gate")
            return reason == "ready"
                ? $"{player}'s character is ready for animal commands."
                : $"Animal commands unavailable for {player} — {Reason(reason ?? "unknown")}.";
        return reason != null
            ? $"Ignored {player}'s command — {Reason(reason)}."
            : $"Received {player}'s {(string.IsNullOrEmpty(command) ? "animal" : command)} command.";
    }

    /// <summary>
    /// Logs only when a peer's gate reason changes. A null reason is stored as null but logged as
    /// "ready".
    /// </summary>
    public void ActorGate(TameTravelActor peer, string reason)
    {
        if (!DiagnosticsEnabled) return;
        if (_actorReasons.TryGetValue(peer.Owner, out var previous) && previous == reason) return;
        if (_actorReasons.Count >= 64 && !_actorReasons.ContainsKey(peer.Owner)) return;
        _actorReasons[peer.Owner] = reason;
        // The reason is stored before Command checks its budget, so a change that the budget
        // refuses is never logged later.
        Command(peer, "actor_gate", null, reason ?? "ready");
    }

    /// <summary>
    /// Shares the selection budget with Candidate, so a pass with many candidates can use up the
    /// allowance before the summary is written.
    /// </summary>
    public void Selection(TameTravelActor peer, TameOrder order, int records,
        int supported, int eligible)
    {
        if (!DiagnosticsEnabled || !_selection.Reserve(_clock(), "selection", 8, true)) return;
        DiagnosticLog.Write(_log, "TameTravel", TameTravelLogTopics.Command,
            $"Found {eligible} eligible animals for {peer.Name}'s {order} command this pass.",
            new (string, object)[]
            {
                ("peer", peer.Owner), ("command", order), ("records", records),
                ("supported", supported), ("eligible", eligible)
            }, LogLevel.Debug);
    }

    public void Candidate(TameTravelActor peer, TameOrder order, ZDO animal,
        float distance, float range, string reason)
    {
        if (!DiagnosticsEnabled || !_selection.Reserve(_clock(), "selection", 8, true)) return;
        // Health is reported only when GetFloat says a value was saved; otherwise the field is
        // null.
        var healthSaved = animal.GetFloat(ZDOVars.s_health, out var health);
        DiagnosticLog.Write(_log, "TameTravel", TameTravelLogTopics.Command,
            $"Animal {animal.m_uid} for {peer.Name}: {Reason(reason)}.",
            new (string, object)[]
            {
                ("peer", peer.Owner), ("command", order), ("animal", animal.m_uid), ("prefab", animal.GetPrefab()),
                ("distance_m", distance), ("range_m", range), ("health", healthSaved ? health : null),
                ("owner", animal.GetOwner())
            }, LogLevel.Debug);
        if (VerboseEnabled) DiagnosticLog.Write(_log, "TameTravel", TameTravelLogTopics.Command,
            $"Selection evidence for animal {animal.m_uid}.",
            new LogField[]
            {
                DiagnosticLog.FieldAlways("health_saved", healthSaved),
                DiagnosticLog.FieldAlways("tamed", animal.GetBool(ZDOVars.s_tamed, false)), ("following", animal.GetString(ZDOVars.s_follow, ""))
            },
            LogLevel.Debug, verbose: true);
    }

    /// <summary>
    /// The default mode is shortened to "position_history" in the output; any other mode is logged
    /// as given.
    /// </summary>
    public void Entry(PortalJourney j, string mode = "owner_position_history")
    {
        if (!TravelSample()) return;
        DiagnosticLog.Write(_log, "TameTravel", TameTravelLogTopics.Travel,
            $"{j.Name} entered portal {j.Source} → {j.Destination} with {j.Followers.Count} {(j.Followers.Count == 1 ? "follower" : "followers")}.",
            new (string, object)[]
            {
                ("exit", j.Exit), ("mode", mode == "owner_position_history" ? "position_history" : mode)
            }, LogLevel.Debug);
    }

    /// <summary>
    /// Writes one summary line under the transfer_end budget, then a verbose line that places the
    /// animal relative to the destination portal.
    /// </summary>
    public void Transfer(AnimalTransfer t, bool confirmed, TransferSnapshot snapshot)
    {
        if (!DiagnosticsEnabled || !_traversal.Reserve(_clock(), "transfer_end", 8, true))
            return;
        DiagnosticLog.Write(_log, "TameTravel", TameTravelLogTopics.Travel,
            $"Transfer of animal {t.Id} for {t.Journey.Name} {(confirmed ? "finished" : "ended")} — {Reason(snapshot?.Reason)} after {t.PlacementAttempts} placement attempts ({t.PlacementCandidates} candidates).",
            new (string, object)[]
            {
                ("search_ms", t.PlacementSearchMilliseconds), ("context_ms", t.PlacementContextMilliseconds)
            }, LogLevel.Debug);
        if (!VerboseEnabled) return;
        // The portal's forward direction is flattened onto the ground plane. side is that vector
        // turned 90 degrees about Y: a forward of (0,0,1) gives a side of (1,0,0).
        var forward = t.Journey.DestinationRotation * Vector3.forward; forward.y = 0f;
        forward = forward.normalized;
        var side = new Vector3(forward.z, 0f, -forward.x);
        // Projecting onto these axes gives forward_m and side_m. For example, a destination at the
        // origin facing +Z with the animal placed at (1,0,2) gives forward 2 and side 1. The
        // height of the offset drops out because both axes have y = 0.
        var offset = t.Placement - t.Journey.DestinationPosition;
        // The traveller offset exists only when the animal moved and the traveller's position was
        // captured. Its y is zeroed so that traveller_distance_m is a horizontal distance.
        var moved = t.Moved && t.PlacementTraveller.HasValue;
        var travellerOffset = moved ? t.Placement - t.PlacementTraveller.Value : Vector3.zero;
        travellerOffset.y = 0f;
        DiagnosticLog.Write(_log, "TameTravel", TameTravelLogTopics.Travel, $"Transfer evidence for animal {t.Id}.",
            new (string, object)[]
            {
                ("phase", t.Phase), ("moved", t.Moved), ("owner_observed", confirmed),
                ("reason", snapshot?.Reason), ("source_state_observed", t.SourceStateObserved),
                ("previous_owner", t.PreviousOwner), ("destination_retries", t.DestinationRetries),
                ("follow_continues", t.FollowContinues), ("rejections", PlacementReasons(t)),
                ("walkout_rejections", Reasons(t.PlacementWalkoutRejections)),
                ("wait_reasons", Reasons(t.PlacementWaitReasons)),
                ("surface_blocks", Reasons(t.PlacementSurfaceBlocks)),
                ("overlap_hits", Reasons(t.PlacementOverlapHits)),
                ("last_probe", t.PlacementLastProbe), ("support_y_m", t.PlacementSupportHeight),
                ("pos", t.Moved ? t.Placement : null), ("forward_m", t.Moved ? Vector3.Dot(offset, forward) : null),
                ("side_m", t.Moved ? Vector3.Dot(offset, side) : null),
                ("traveller_pos", moved ? t.PlacementTraveller : null),
                ("traveller_forward_m", moved ? DiagnosticLog.Kept(Vector3.Dot(travellerOffset, forward)) : null),
                ("traveller_side_m", moved ? DiagnosticLog.Kept(Vector3.Dot(travellerOffset, side)) : null),
                ("traveller_distance_m", moved ? travellerOffset.magnitude : null),
                ("same_record", snapshot?.SameRecord), ("owner", snapshot?.Owner),
                ("data_rev", snapshot?.DataRevision), ("owner_rev", snapshot?.OwnerRevision),
                ("position_before_release", snapshot?.Position), ("follow", snapshot?.Follow), ("health", snapshot?.Health),
                ("health_saved", snapshot?.HealthSaved), ("tamed", snapshot?.Tamed),
                ("rider", snapshot?.Rider), ("phase_age_s", snapshot?.PhaseAge),
                ("barrier_echoed", snapshot?.BarrierEchoed)
            }, LogLevel.Debug, verbose: true);
    }

    internal static string PlacementReasons(AnimalTransfer t) => Reasons(t.PlacementRejections);

    /// <summary>
    /// Joins counts as key:count sorted by key, so {b:2, a:1} gives "a:1,b:2", and an empty map
    /// gives an empty string.
    /// </summary>
    internal static string Reasons(Dictionary<string, int> counts) =>
        string.Join(",", counts.OrderBy(p => p.Key).Select(p => p.Key + ":" + p.Value));

    /// <summary>
    /// When now is omitted, entry_age_s and arrival_age_s come out null through nullable
    /// arithmetic. arrival_age_s is also null while Arrived is negative.
    /// </summary>
    public void Cancel(PortalJourney j, string reason, Vector3? position = null, float? now = null)
    {
        if (!TravelSample()) return;
        DiagnosticLog.Write(_log, "TameTravel", TameTravelLogTopics.Travel,
            $"Cancelled portal travel for {j.Name} — {Reason(reason)}.", new (string, object)[]
            {
                ("source", j.Source),
                ("destination", j.Destination), ("pos", position), ("exit", j.Exit),
                ("distance_m", position.HasValue ? (float?)(position.Value - j.Exit).magnitude : null),
                ("maximum_m", TameTravelTraversalRules.DestinationLimit(j.Moved > 0)), ("entry_age_s", now - j.Entered),
                ("arrival_age_s", j.Arrived >= 0 ? now - j.Arrived : null)
            }, LogLevel.Debug);
    }

    /// <summary>
    /// Rate limited by Sample, not by a budget, so at most two follow messages and scope messages
    /// together are written per minute.
    /// </summary>
    public void Following(AnimalTransfer t, string state, float distance = 0f, float stop = 0f, float resume = 0f)
    {
        if (!Sample()) return;
        // The owner is reported only while the record is still valid and still has the animal's
        // id; otherwise it is null.
        var sameRecord = t.Record != null && t.Record.IsValid() && t.Record.m_uid == t.Id;
        DiagnosticLog.Write(_log, "TameTravel", TameTravelLogTopics.Follow,
            $"Follow spacing for {t.Journey.Name}'s animal {t.Id}: {Reason(state)}.",
            new (string, object)[]
            {
                ("animal", t.Id), ("phase", t.Phase),
                ("distance_m", distance), ("stop_m", stop), ("resume_m", resume),
                ("owner", sameRecord ? (long?)t.Record.GetOwner() : null),
                ("previous_owner", t.PreviousOwner),
                ("source_state_observed", t.SourceStateObserved)
            }, LogLevel.Debug);
    }

    /// <summary>
    /// A relocated Dead Raiser summon, logged only while debug logging is on.
    /// </summary>
    internal static void SummonMove(TameTravelSettings settings, ManualLogSource log, ZDOID character,
        ZDOID animal, Vector3 point)
    {
        // Static, so it checks the settings' own debug flag rather than this instance's policy or
        // budgets.
        if (settings.DebugLogging.Enabled) DiagnosticLog.Write(log, "TameTravel", TameTravelLogTopics.Travel,
            "Summon relocated character=" + character + " animal=" + animal + " position=" + point + ".",
            level: LogLevel.Debug);
    }

    /// <summary>
    /// Attaches the omitted count from the traversal budget, like Traversal does.
    /// </summary>
    public void FollowingEnded(AnimalTransfer t, string reason)
    {
        if (!TravelSample()) return;
        var sameRecord = t.Record != null && t.Record.IsValid() && t.Record.m_uid == t.Id;
        DiagnosticLog.Write(_log, "TameTravel", TameTravelLogTopics.Follow,
            $"Follow spacing for {t.Journey.Name}'s animal {t.Id} ended: {Reason(reason)}.",
            new (string, object)[]
            {
                ("animal", t.Id), ("reason", reason), ("phase", t.Phase),
                ("peer", t.Journey.Traveller.Owner),
                ("owner", sameRecord ? (long?)t.Record.GetOwner() : null),
                ("omitted", _traversal.TakeOmitted())
            }, LogLevel.Debug);
    }

    /// <summary>
    /// Returns 0 while diagnostics are off. EndFollowing treats 0 as "not started", so a call that
    /// spans diagnostics being switched on is not timed.
    /// </summary>
    public long BeginFollowing() =>
        DiagnosticsEnabled ? Stopwatch.GetTimestamp() : 0;

    public void EndFollowing(long started, int scope)
    {
        if (started == 0 || !DiagnosticsEnabled) return;
        // Converts stopwatch ticks to milliseconds. For example, 30,000 ticks at a frequency of
        // 10,000,000 per second is 3 ms.
        var elapsed = (Stopwatch.GetTimestamp() - started) * 1000d / Stopwatch.Frequency;
        _followCalls++;
        _followTotal += elapsed;
        _followMaximum = Math.Max(_followMaximum, elapsed);
        var now = _clock();
        // Every call adds to the totals, but a summary is written at most once per 60 seconds. The
        // totals are reset only after a summary, so each average covers every call since the last
        // one.
        if (!_followNext.Ready(now)) return;
        _followNext.Postpone(now, 60);
        // _followCalls is at least 1 here because it was incremented above, so the average never
        // divides by zero.
        DiagnosticLog.Write(_log, "TameTravel", CoreLogTopics.Timing,
            $"{_followCalls} follow updates in the last minute, avg {(_followTotal / _followCalls).ToString("F2", CultureInfo.InvariantCulture)} ms, max {_followMaximum.ToString("F2", CultureInfo.InvariantCulture)} ms.",
            new (string, object)[] { ("scope", scope) }, LogLevel.Debug);
        _followCalls = 0;
        _followTotal = _followMaximum = 0;
    }

    /// <summary>
    /// Logs the scope only when it differs from the last logged snapshot and some reservation or
    /// transfer is active. _last is updated only when a line is written, so a change refused by
    /// Sample is tried again on the next pass. For example, (3,0,0) is skipped, and (3,1,0) is
    /// logged if Sample allows.
    /// </summary>
    public void Observe(float now, int bindings, int reserved, int transfers)
    {
        var snapshot = (bindings, reserved, transfers);
        if (snapshot == _last || (reserved == 0 && transfers == 0) || !Sample()) return;
        _last = snapshot;
        DiagnosticLog.Write(_log, "TameTravel", CoreLogTopics.Scope,
            "Portal processing scope changed this pass.",
            new (string, object)[]
            {
                ("bindings", bindings), ("reservations", reserved), ("transfers", transfers)
            }, LogLevel.Debug);
    }
}
