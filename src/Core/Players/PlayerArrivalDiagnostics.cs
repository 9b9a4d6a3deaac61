/*
 * Tracks each connected peer's character and position and opens an arrival window when a character
 * is announced, or when a player first appears, recovers or moves far. While a window is open, it
 * records how busy the server is. Observe polls the roster and positions, while ObserveCharacter
 * and ObservePosition open windows. Capture runs once per frame through EndFrame and adds that
 * frame's elapsed time, deferrals and per-stage samples to every open window. Each window is
 * logged as an interim summary after two seconds and as a final one once it is superseded, its
 * peer leaves or ten seconds pass. Peer states and windows are each capped at 64, and any
 * exception turns the whole component off through Fail.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using BepInEx.Logging;
using HeimKit.Configuration;
using HeimKit.Core.Diagnostics;
using HeimKit.Core.Native;
using HeimKit.Core.Scheduling;
using HeimKit.Core.World;
using UnityEngine;
using static HeimKit.Core.Diagnostics.PerformanceStages;

namespace HeimKit.Core.Players;

internal sealed class PlayerArrivalDiagnostics : IDisposable {
  private readonly IPlayerPresence _presence;
  private readonly DebugLoggingPolicy _policy;
  private readonly ManualLogSource _log;
  private readonly PlayerWeatherContext _weather;
  private readonly Func<Vector3, (string, bool?, bool?)> _destination;
  /// <summary>
  /// Per-peer tracking, bounded to 64 entries by Get; entries not stamped in the latest roster pass
  /// are closed and removed by Observe.
  /// </summary>
  private readonly Dictionary<ZNetPeer, State> _states = [];
  private readonly List<Window> _windows = [];
  private readonly List<ZNetPeer> _remove = [];
  private readonly Action<ArrivalSample> _sample;
  /// <summary>
  /// Per-frame totals for the six HeimKit stages Sample recognises, in the order world_services,
  /// player_services, world_preparation, feature_dispatch, player_reporting, player_diagnostics;
  /// zeroed at the start of each Capture.
  /// </summary>
  private readonly double[] _phases = new double[6];
  private ZDOMan? _world;
  /// <summary>
  /// _last detects the clock running backwards, which Observe treats as a new session; _next is the
  /// earliest time of the next 0.2-second position inspection.
  /// </summary>
  private float _last = float.NegativeInfinity, _next;
  /// <summary>
  /// _session and _id number peer states and windows, _roster counts Observe passes so stale states
  /// can be found, and _omitted counts states, windows or final summaries that were dropped.
  /// </summary>
  private long _session, _id, _roster, _omitted;
  /// <summary>
  /// Scheduler deferral counters as of the previous Capture, so each frame adds only the increase
  /// since then.
  /// </summary>
  private long _lastDeferrals, _lastCombatDeferrals;
  private bool _failed;

  internal PlayerArrivalDiagnostics(
    IPlayerPresence presence,
    DebugLoggingPolicy policy,
    ManualLogSource log,
    PlayerWeatherContext weather,
    Func<Vector3, (string Environment, bool? NativeWet, bool? ZoneLoaded)>? destination = null
  ) {
    _presence = presence;
    _policy = policy;
    _log = log;
    _weather = weather;
    _sample = Sample;
    // A supplied destination reader replaces ReadDestination, which queries the live environment
    // and zone system.
    _destination = destination ?? ReadDestination;
    PerformanceStages.CaptureArrivals = policy.ConfiguredEnabled;
  }

  /// <summary>
  /// Session numbers the peer's tracking and Seen holds the roster pass that last visited it.
  /// Actor, Position and At hold the last accepted character, position and time, and Positioned
  /// stays false until a valid position is known for the current actor.
  /// </summary>
  private sealed class State {
    internal long Session, Seen;
    internal ZDOID Actor;
    internal Vector3 Position;
    internal float At;
    internal bool Positioned;
    internal Window? Active;
  }

  /// <summary>
  /// End stays empty while the window is open and holds the closing reason afterwards; Closed set
  /// to negative infinity marks the window for removal at the end of Capture.
  /// </summary>
  private sealed class Window {
    internal long Id, Session, Peer, WorstFrame;
    internal ZDOID Actor;
    internal string Name = "", Kind = "", End = "";
    internal Vector3? From;
    internal Vector3 To;
    internal float
      Started,
      Gap,
      Closed,
      FirstZoneLoaded = float.NegativeInfinity,
      FirstCached = float.NegativeInfinity;
    internal bool Interim;
    /// <summary>
    /// False only for windows opened by a character announcement, until ObservePosition fills To
    /// with the first position of that character.
    /// </summary>
    internal bool DestinationObserved = true;
    internal int PinComparisonsSkipped;
    internal int Frames, WorstGc, Concurrent, PeakCount;
    internal double Total, Maximum, IntervalMaximum, WorstFrameInterval;
    internal long Deferrals, CombatDeferrals;
    internal readonly double[] WorstPhases = new double[6];
    internal readonly ArrivalSample[] Peaks = new ArrivalSample[6];
  }

  internal void Observe(float now) {
    if (_failed) return;
    try {
      // A different ZDOMan instance or a clock that went backwards means a new world or session,
      // so all tracked state is dropped.
      if (!ReferenceEquals(_world, ZDOMan.instance) || now < _last) {
        Clear();
        _world = ZDOMan.instance;
      }

      _last = now;
      PerformanceStages.CaptureArrivals = _policy.ConfiguredEnabled;
      // When diagnostics are disabled, no world is active or presence reports null, all tracking
      // is discarded without closing or reporting windows.
      if (!_policy.ConfiguredEnabled || !WorldServices.World || _presence.HasConnectedPlayers == null) {
        Clear();
        return;
      }
      // With no players connected, open windows are closed as departures but stay in _windows so
      // Capture can still report them.
      if (_presence.HasConnectedPlayers == false) {
        foreach (var s in _states.Values) Close(s, now, "peer_departed");
        _states.Clear();
        return;
      }
      // Positions are read at most every 0.2 seconds, except for a peer whose character was
      // announced in this pass.
      bool inspect = now >= _next;
      if (inspect) _next = now + .2f;
      // A new roster stamp lets the sweep below find states whose peer was not visited in this
      // pass.
      _roster++;
      var peers = _presence.Peers;
      // Only the first 64 peers are visited; a state for any peer beyond that is closed by the
      // sweep as roster limited.
      int count = Math.Min(64, peers.Count);
      for (int i = 0; i < count; i++) {
        ZNetPeer p = peers[i];
        State? s = Get(p);
        if (s == null) continue;
        s.Seen = _roster;
        // A peer without a ready connection or character loses its position, so its next valid
        // position opens an actor_recovered window for the same character.
        if (!p.IsReady() || p.m_characterID.IsNone()) {
          s.Positioned = false;
          continue;
        }
        bool announced = ObserveCharacter(p, p.m_characterID, now);
        if (!inspect && !announced) continue;
        ZDO? c = p.m_characterID.IsNone() ? null : _world?.GetZDO(p.m_characterID);
        // A position counts only for a live character whose object this peer owns and whose
        // coordinates are finite; anything else marks the state unpositioned.
        if (!p.IsReady() || c == null || !c.IsValid() || c.GetOwner() != p.m_uid ||
          !PlayerWorldScope.Finite(c.GetPosition()) ||
          !NativeCharacterHealth.IsAlive(c)) {
          s.Positioned = false;
          continue;
        }
        ObservePosition(p, p.m_characterID, c.GetPosition(), now);
        // Records the first time the server reports the open window's destination zone as loaded.
        if (s.Active is { End: "" } window &&
          float.IsNegativeInfinity(window.FirstZoneLoaded) && ZoneSystem.instance &&
          ZoneSystem.instance.IsZoneLoaded(window.To))
          window.FirstZoneLoaded = now;
      }
      _remove.Clear();
      // States not stamped in this pass belong to peers that left or fell past the 64-peer limit.
      foreach (var pair in _states)
        if (pair.Value.Seen != _roster) {
          Close(pair.Value, now, "peer_departed_or_roster_limited");
          _remove.Add(pair.Key);
        }
      // Removal waits for a second list because the dictionary cannot change while it is
      // enumerated.
      foreach (ZNetPeer p in _remove) _states.Remove(p);
    } catch (Exception error) {
      Fail(error);
    }
  }
  /// <summary>
  /// Opens a window as soon as a new character ID is announced for a peer, before any position is
  /// known; returns true only when it did, so Observe inspects that peer at once.
  /// </summary>
  internal bool ObserveCharacter(ZNetPeer peer, ZDOID actor, float now) {
    if (!_policy.ConfiguredEnabled || actor.IsNone()) return false;
    State? state = Get(peer);
    // Repeated announcements of the same character change nothing.
    if (state == null || state.Actor == actor) return false;
    var reason = state.Actor.IsNone() ? "first_character_announced" : "character_change_announced";
    Close(state, now, "superseded_by_character_announcement");
    // At 64 windows a new one is dropped and counted, but the state still moves to the new actor.
    if (_windows.Count < 64) {
      var window = new Window {
        Id = ++_id,
        Session = state.Session,
        Peer = peer.m_uid,
        Actor = actor,
        Name = PlayerConnectionNotices.CleanName(peer.m_playerName),
        Kind = reason,
        Started = now,
        Gap = -1,
        DestinationObserved = false
      };
      _windows.Add(window);
      state.Active = window;
    }
    else _omitted++;
    state.Actor = actor;
    state.Positioned = false;
    return true;
  }

  /// <summary>
  /// True when any open window is less than two seconds old and either has no destination yet or
  /// ends within 128 m of point; only the first matching window counts the skipped comparison.
  /// </summary>
  internal bool DeferPinComparison(Vector3 point, float now) {
    foreach (var window in _windows)
      if (window.End.Length == 0 &&
          now >= window.Started &&
          now - window.Started < 2 &&
        (!window.DestinationObserved || (window.To - point).sqrMagnitude <= 128 * 128)) {
        window.PinComparisonsSkipped++;
        return true;
      }
    return false;
  }

  private State? Get(ZNetPeer peer) {
    if (_states.TryGetValue(peer, out State? state)) return state;
    // A peer past 64 states gets no state, so callers skip it, and each attempt adds to _omitted.
    if (_states.Count >= 64) {
      _omitted++;
      return null;
    }
    _states.Add(peer, state = new State { Session = ++_session });
    return state;
  }

  internal void ObservePosition(ZNetPeer peer, ZDOID actor, Vector3 position, float now) {
    if (!_policy.ConfiguredEnabled || actor.IsNone() || !PlayerWorldScope.Finite(position)) return;
    State? state = Get(peer);
    if (state == null) return;
    Window? announced = state.Active;
    // The first position after a character announcement becomes that window's destination instead
    // of opening a second window.
    if (announced is { DestinationObserved: false } && announced.Actor == actor) {
      announced.To = position;
      announced.DestinationObserved = true;
      state.Position = position;
      state.At = now;
      state.Positioned = true;
      return;
    }

    // Seconds since the previous accepted position; used only when the state was positioned.
    float gap = now - state.At;
    // Checked in priority order. A move of 64 m or more is a jump when the gap is 0 to 2 seconds
    // and a relocation otherwise: 70 m after 1.5 s gives position_jump_inferred, 70 m after 5 s
    // gives relocation_after_observation_gap, and 30 m opens nothing.
    string? reason = state.Actor.IsNone() ? "first_actor_observed" :
      state.Actor != actor ? "character_changed" :
      !state.Positioned ? "actor_recovered" :
      (position - state.Position).sqrMagnitude >= 64 * 64 ?
        gap is >= 0 and <= 2 ? "position_jump_inferred" : "relocation_after_observation_gap" : null;
    if (reason != null) {
      Close(state, now, "superseded_by_arrival");
      if (_windows.Count < 64) {
        // From is kept only when the previous position belongs to the same character; Gap is -1
        // when no earlier position was known.
        var window = new Window {
          Id = ++_id,
          Session = state.Session,
          Peer = peer.m_uid,
          Actor = actor,
          Name = PlayerConnectionNotices.CleanName(peer.m_playerName),
          Kind = reason,
          To = position,
          From = state.Positioned && state.Actor == actor ? state.Position : null,
          Started = now,
          Gap = state.Positioned ? gap : -1
        };
        _windows.Add(window);
        state.Active = window;
      } else _omitted++;
    }
    state.Actor = actor;
    state.Position = position;
    state.At = now;
    state.Positioned = true;
  }

  /// <summary>
  /// Keeps the window in _windows for Capture to report; a window already closed keeps its first
  /// reason, and the state is always detached.
  /// </summary>
  private static void Close(State state, float now, string reason) {
    if (state.Active is { End: "" } window) {
      window.End = reason;
      window.Closed = now;
    }
    state.Active = null;
  }

  /// <summary>
  /// Measures the frame from the given Stopwatch timestamp and passes it to Capture with the
  /// scheduler's interval, gen-0 collections since the update began and the update sequence. After
  /// a failure it still ends the stage frame, without a sampler.
  /// </summary>
  internal void EndFrame(float now, long started) {
    if (_failed) {
      PerformanceStages.EndArrivalFrame(null);
      return;
    }
    try {
      Capture(
        now,
        ServerPerformance.Milliseconds(Stopwatch.GetTimestamp() - started),
        ServerPerformance.CurrentInterval,
        GC.CollectionCount(0) - ServerPerformance.UpdateCollections,
        ServerPerformance.UpdateSequence);
    } catch (Exception error) {
      Fail(error);
    }
  }

  internal void Capture(float now, double milliseconds, double interval, int gc, long frame) {
    // Phases are zeroed before the stage frame ends, so what is copied into WorstPhases covers
    // this frame only; the sampler is passed only while any window exists.
    Array.Clear(_phases, 0, _phases.Length);
    PerformanceStages.EndArrivalFrame(_windows.Count > 0 ? _sample : null);
    long deferrals = ModuleScheduler.Current.Deferrals;
    long combat = ModuleScheduler.Current.CombatDeferrals;
    // If a counter falls below the stored baseline, the frame adds nothing rather than a negative
    // amount.
    long newDeferrals = Math.Max(0, deferrals - _lastDeferrals);
    long newCombat = Math.Max(0, combat - _lastCombatDeferrals);
    _lastDeferrals = deferrals;
    _lastCombatDeferrals = combat;
    int active = 0;
    // Counted before the update loop, so every open window sees the same concurrency for this
    // frame.
    foreach (var window in _windows) if (window.End.Length == 0) active++;
    foreach (var window in _windows) {
      if (window.End.Length == 0) {
        if (window.DestinationObserved &&
            float.IsNegativeInfinity(window.FirstCached) &&
            WorldObjectProvider.Current?.TryCachedCell(
              ZoneSystem.GetZone(window.To),
              out _) == true)
          window.FirstCached = now;
        window.Frames++;
        window.Total += milliseconds;
        window.Concurrent = Math.Max(window.Concurrent, active);
        window.IntervalMaximum = Math.Max(window.IntervalMaximum, interval);
        window.Deferrals += newDeferrals;
        window.CombatDeferrals += newCombat;
        // With >=, a later frame equal to the worst one replaces it, so the worst-frame details
        // describe the most recent of tied frames.
        if (milliseconds >= window.Maximum) {
          window.Maximum = milliseconds;
          window.WorstFrame = frame;
          window.WorstGc = gc;
          window.WorstFrameInterval = interval;
          Array.Copy(_phases, window.WorstPhases, _phases.Length);
        }
        // Windows close themselves after ten seconds even when nothing supersedes them.
        if (now - window.Started >= 10) {
          window.End = "observation_window_elapsed";
          window.Closed = now;
        }
      }
      bool final = window.End.Length > 0;
      // Closed windows are reported as final; open ones get a single interim report once they are
      // two seconds old.
      if (final || (!window.Interim && now - window.Started >= 2)) {
        if (DiagnosticLog.ArrivalAvailable(_log, _policy) && Report(now, window, final)) {
          if (final) window.Closed = float.NegativeInfinity;
          else window.Interim = true;
        } else if (final && now - window.Closed >= 2) {
          _omitted++;
          window.Closed = float.NegativeInfinity;
        }
      }
    }
    // Walking backwards keeps RemoveAt from skipping entries.
    for (int i = _windows.Count - 1; i >= 0; i--)
      if (float.IsNegativeInfinity(_windows[i].Closed)) _windows.RemoveAt(i);
  }

  private void Sample(ArrivalSample sample) {
    // Only HeimKit stages feed the phase breakdown; samples from other modules count toward peak
    // stages only.
    if (sample.Module == "HeimKit") {
      int index = sample.Stage == "world_services" ? 0 :
        sample.Stage == "player_services" ? 1 :
        sample.Stage == "world_preparation" ? 2 :
        sample.Stage == "feature_dispatch" ? 3 :
        sample.Stage == "player_reporting" ? 4 :
        sample.Stage == "player_diagnostics" ? 5 : -1;
      if (index >= 0) _phases[index] += sample.Total;
    }
    foreach (var window in _windows) {
      if (window.End.Length > 0) continue;
      // Each open window keeps up to six distinct module.stage peaks. A known entry keeps the
      // higher maximum and a new one fills a free slot. When all slots are full, a new one
      // replaces the smallest maximum only if it is larger.
      int existing = -1, lowest = 0;
      for (int i = 0; i < window.PeakCount; i++) {
        if (window.Peaks[i].Module == sample.Module && window.Peaks[i].Stage == sample.Stage) {
          existing = i;
          break;
        }
        if (window.Peaks[i].Maximum < window.Peaks[lowest].Maximum) lowest = i;
      }
      if (existing >= 0) {
        if (sample.Maximum > window.Peaks[existing].Maximum) window.Peaks[existing] = sample;
      } else if (window.PeakCount < window.Peaks.Length) {
        window.Peaks[window.PeakCount++] = sample;
      } else if (sample.Maximum > window.Peaks[lowest].Maximum) window.Peaks[lowest] = sample;
    }
  }

  private bool Report(float now, Window window, bool final) {
    // Cache, zone and destination details are read only once the destination is known; otherwise
    // placeholders are written.
    Vector2s zone = ZoneSystem.GetZone(window.To);
    WorldObjectProvider? provider = WorldObjectProvider.Current;
    string cache =
      window.DestinationObserved && provider != null &&
      provider.TryCachedCell(zone, out var cached) ?
        cached.Count.ToString(CultureInfo.InvariantCulture) : "unavailable";
    var (environment, nativeWet, zoneLoaded) = window.DestinationObserved
      ? _destination(window.To) : ("unknown", null, null);
    var stages = new StringBuilder("scope=shared_between_updates maxima_overlap=true");
    for (int i = 0; i < window.PeakCount; i++) {
      var s = window.Peaks[i];
      stages.Append(' ').Append(s.Module).Append('.').Append(s.Stage)
        .Append("_max_ms=").Append(F(s.Maximum))
        .Append("[items=").Append(Count(s.Items))
        .Append(",bytes=").Append(Count(s.Bytes))
        .Append(",gc0=").Append(Count(s.Collections));
      if (s.Subject != null) stages.Append(",subject=").Append(s.Subject);
      stages.Append(']');
    }
    string phases = "";
    string[] names = ["services", "players", "world", "features", "reporting", "diagnostics"];
    for (int i = 0; i < names.Length; i++) phases += " " + names[i] + "_ms=" + F(window.WorstPhases[i]);
    // The returned flag tells Capture whether the summary was written or the window must wait for
    // another attempt.
    return DiagnosticLog.WriteArrival(_log, _policy, window.Name, (LogFields)new LogField[] {
      DiagnosticLog.Field("player", window.Name + " peer=" + window.Peer +
        " session=" + window.Session + " character=" + window.Actor),
      DiagnosticLog.Field(
        "arrival",
        "id=" + window.Id + " kind=" + window.Kind +
        " from=" + (window.From.HasValue ? Point(window.From.Value) : "unobserved") +
        " to=" + (window.DestinationObserved ? Point(window.To) : "unobserved") +
        " distance_m=" +
        (window.From.HasValue ? F((window.To - window.From.Value).magnitude) : "unobserved") +
        " observation_gap_s=" +
        (window.Gap < 0 ? "unobserved" : F(window.Gap))),
      DiagnosticLog.Field(
        "window",
        "status=" + (final ? window.End : "interim") +
        " age_s=" + F((final ? window.Closed : now) - window.Started) +
        " frames=" + window.Frames + " concurrent_arrivals=" + window.Concurrent +
        " omitted_summaries_or_samples=" + _omitted),
      DiagnosticLog.Field(
        "work",
        "scope=server_shared_before_arrival_output avg_ms=" +
        F(window.Frames == 0 ? 0 : window.Total / window.Frames) +
        " max_ms=" + F(window.Maximum) +
        " max_frame=" + window.WorstFrame + " max_frame_gc0=" + window.WorstGc +
        " preceding_interval_ms=" + F(window.WorstFrameInterval) +
        " interval_max_ms=" + F(window.IntervalMaximum) + phases +
        " unphased_ms=" + F(Unphased(window)) +
        " deferred=" + window.Deferrals +
        " combat_deferred=" + window.CombatDeferrals +
        " pin_comparisons_skipped=" + window.PinComparisonsSkipped),
      DiagnosticLog.Field("stages",
        stages + " pending_work=" + PerformanceStages.ArrivalProgress(now)),
      DiagnosticLog.Field(
        "destination",
        "zone=" + (window.DestinationObserved ? zone.ToString() : "unobserved") +
        " server_zone_loaded=" + (zoneLoaded == null ? "unknown" : zoneLoaded.ToString()) +
        " cached_zone_records=" + cache + " zone_loaded_first_observed_s=" +
        Since(window.FirstZoneLoaded, window.Started) +
        " cached_first_observed_s=" + Since(window.FirstCached, window.Started) +
        " server_environment=" + environment +
        " server_native_wet=" + (nativeWet?.ToString() ?? "unknown") +
        " combat_pause=" + ModuleScheduler.Current.CombatActive),
      DiagnosticLog.Field(
        "weather_guard",
        window.DestinationObserved
          ? _weather.Read(now, zone, out _)
          : "coverage=destination_unobserved"),
      DiagnosticLog.Field(
        "limits",
        "portal_use=unconfirmed client_loading=" +
        "unobservable local_weather=unverified pending_feature_jobs=partial timings=elapsed_not_cpu")});
  }
  private static string Count(long value) => value < 0 ? "unavailable" :
    value.ToString(CultureInfo.InvariantCulture);

  /// <summary>
  /// Environment and wetness come from EnvMan's current environment, not from point; only the
  /// zone-loaded flag uses point, and each value is null when its manager is absent.
  /// </summary>
  private static (string, bool?, bool?) ReadDestination(Vector3 point) {
    EnvSetup? env = EnvMan.instance?.GetCurrentEnvironment();
    return (env?.m_name ?? "unknown",
      env == null ? null : EnvMan.IsWet(),
      ZoneSystem.instance ? ZoneSystem.instance.IsZoneLoaded(point) : null);
  }
  /// <summary>
  /// Part of the worst frame not covered by the six HeimKit phases, floored at zero: a 12 ms worst
  /// frame with phases summing to 9 ms gives 3.
  /// </summary>
  private static double Unphased(Window window) {
    double phased = 0;
    foreach (double value in window.WorstPhases) phased += value;
    return Math.Max(0, window.Maximum - phased);
  }

  /// <summary>
  /// Seconds from window start to the first observation, or unobserved when it never happened.
  /// </summary>
  private static string Since(float at, float started) => float.IsNegativeInfinity(at) ?
    "unobserved" : F(at - started);
  private static string F(double value) => value.ToString("F2", CultureInfo.InvariantCulture);
  private static string Point(Vector3 value) => value.x.ToString("F1", CultureInfo.InvariantCulture) +
    "," + value.y.ToString("F1", CultureInfo.InvariantCulture) + "," +
    value.z.ToString("F1", CultureInfo.InvariantCulture);

  /// <summary>
  /// Disables the component for good: Observe and EndFrame return early from now on, and the log
  /// write is guarded so a logging failure cannot escape.
  /// </summary>
  private void Fail(Exception error) {
    _failed = true;
    Clear();
    PerformanceStages.CaptureArrivals = false;
    // Stop enrichment only. Gameplay scheduling and the owned update patch continue.
    try { DiagnosticLog.Write(_log, "PlayerActivity", CoreLogTopics.Scope,
      "Arrival diagnostics stopped; gameplay scheduling continues unchanged.",
      default, LogLevel.Error, false, error); } catch { }
  }

  /// <summary>
  /// Drops all peers and windows without reporting them. The deferral baselines are reset to
  /// current values so the next Capture does not count deferrals from before the reset.
  /// </summary>
  private void Clear() {
    _states.Clear();
    _windows.Clear();
    _remove.Clear();
    _next = 0;
    PerformanceStages.ClearArrivalProgress();
    _lastDeferrals = ModuleScheduler.Current.Deferrals;
    _lastCombatDeferrals = ModuleScheduler.Current.CombatDeferrals;
  }

  public void Dispose() {
    Clear();
    _world = null;
    PerformanceStages.CaptureArrivals = false;
    PerformanceStages.ClearArrivalProgress();
    PerformanceStages.EndArrivalFrame(null);
  }
}
