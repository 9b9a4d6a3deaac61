/*
 * Tracks how active each connected player is on a dedicated server. It does this by sampling every
 * peer's character state on a timer and passing the samples to PlayerActivityTracker. It also
 * reads routed RPCs, either through a Harmony prefix on ZRoutedRpc.RPC_RoutedRPC or through a
 * PlayerRoutedMessages subscription, and turns authenticated actor requests into activity signals
 * between samples. Observation is installed when the first Lease is acquired and removed when the
 * last one is released or on Dispose. The static _current lets only one instance observe at a time
 * and gives the static Observe hook its instance. Any sampling or hook failure resets all tracking
 * state and clears Reliable; incidents are logged with throttling, and the next successful sample
 * logs a recovery.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using HeimKit.Configuration;
using HeimKit.Shared.Players.Models;
using UnityEngine;

namespace HeimKit.Shared.Players;

public sealed class PlayerActivityService : IPlayerActivityObservations, IDisposable
{
    /// <summary>
    /// The single registered observer. Observe is static so it can serve as a Harmony prefix, and
    /// it reaches instance state only through this field.
    /// </summary>
    private static PlayerActivityService _current;
    private readonly PlayerActivityTracker _tracker;
    private readonly PlayerActivityOptions _options;
    private readonly PlayerRoutedMessages _routedMessages;
    private IDisposable _routedSubscription;
    /// <summary>
    /// Stays 0 until an observer is installed. ReadActors treats 0 as "skip the crafting check", so
    /// the default readActors lambda picks up the installed value because it reads this field at
    /// call time.
    /// </summary>
    private int _craftingKey;
    private readonly Harmony _harmony = new("heimkit.player_activity");
    /// <summary>
    /// Maps a peer uid to the container from its last routed open request and the time of that
    /// request. Observe fills it, capped at 4096 entries; Sample prunes it and uses it to mark
    /// actors busy.
    /// </summary>
    private readonly Dictionary<long, (ZDOID Container, float At)> _containers = new();
    private readonly IPlayerPresence _presence;
    private readonly Func<bool> _ready;
    private readonly Func<List<PlayerActivityObservation>> _readActors;
    private readonly Action<bool> _observer;
    private readonly PlayerActivityDiagnostics _diagnostics;
    private readonly PlayerActivityNotices _notices;
    /// <summary>
    /// Maps each live lease, by reference, to its debug predicate. The count decides when the
    /// observer is installed or removed, and any predicate returning true turns diagnostics on.
    /// </summary>
    private readonly Dictionary<PlayerActivityService.Lease, Func<bool>> _consumers = new();
    private ZDOMan _world;
    /// <summary>
    /// -1 means no sample has been taken yet, so the next Sample always runs.
    /// </summary>
    private float _last = -1f;
    private IReadOnlyList<PlayerActivityView> _views = Array.Empty<PlayerActivityView>();
    public ObservationCounters Hooks
    {
        get;
    } = new();

    /// <summary>
    /// Keyed by operation plus exception type. Each entry holds the time its current throttle
    /// window started and how many repeats were suppressed in that window.
    /// </summary>
    private readonly Dictionary<string, (float At, long Repeated)> _incidents = new();
    /// <summary>
    /// Negative infinity makes the first warning always pass the 300-second throttle in Warn.
    /// </summary>
    private float _lastWarning = float.NegativeInfinity;
    private readonly ManualLogSource _logger;
    private readonly string _logName;

    /// <summary>
    /// Set only by a successful Sample and cleared by every Reset; Observe raises AFK notices only
    /// while this is true.
    /// </summary>
    public bool Reliable { get; private set; }

    /// <summary>
    /// Each optional delegate defaults to live game access: the static Ready, ReadActors over the
    /// presence, and SetObserver. Diagnostics stay on unless the policy suppresses them, and
    /// require either the policy to be enabled or at least one lease whose predicate returns true.
    /// </summary>
    public PlayerActivityService(PlayerActivityOptions options, ManualLogSource logger,
        IPlayerPresence presence, Func<bool> ready = null,
        Func<List<PlayerActivityObservation>> readActors = null, Action<bool> observer = null,
        DebugLoggingPolicy debugPolicy = null, PlayerRoutedMessages routedMessages = null)
    {
        _logName = "PlayerActivity";
        _options = options;
        _tracker = new PlayerActivityTracker(options);
        _logger = logger;
        _presence = presence;
        _ready = ready ?? (() => Ready);
        _readActors = readActors ?? (() => ReadActors(_presence, _craftingKey));
        _notices = new PlayerActivityNotices(logger);
        _observer = observer ?? SetObserver;
        _routedMessages = routedMessages;
        _diagnostics = new PlayerActivityDiagnostics(logger, () =>
            debugPolicy?.Suppressed != true &&
            (debugPolicy?.Enabled == true || _consumers.Values.Any(enabled => enabled())));
        // The counters are registered at zero up front, so they exist before any Hit call.
        Hooks.Add("routed_hook_calls", 0);
        Hooks.Add("routed_not_ready", 0);
        Hooks.Add("authenticated_activity_signals", 0);
    }

    /// <summary>
    /// Installs or removes routed observation. When routed messages were supplied, it subscribes to
    /// them; otherwise it patches the routed RPC handler with Harmony.
    /// </summary>
    private void SetObserver(bool install)
    {
        if (_routedMessages != null)
        {
            if (!install)
            {
                try
                {
                    // Clearing happens in finally, so the subscription and _current are dropped
                    // even when Dispose throws.
                    _routedSubscription?.Dispose();
                }
                finally
                {
                    _routedSubscription = null;
                    if (ReferenceEquals(_current, this))
                        _current = null;
                }
                return;
            }
            // Registering while another instance is current is refused, which keeps one active
            // observer process-wide.
            if (_current != null && !ReferenceEquals(_current, this))
                throw new InvalidOperationException("An activity observer is already registered.");
            _craftingKey = 438569 + ZSyncAnimation.GetHash("crafting");
            _current = this;
            // A subscription error is treated like a hook failure: it resets tracking and logs a
            // throttled "routed_observation" incident.
            _routedSubscription = _routedMessages.Subscribe(Observe,
                error =>
                {
                    Reset("routed observation unavailable");
                    Incident(Time.unscaledTime, "routed_observation", error);
                });
            return;
        }
        if (!install)
        {
            // Every instance uses the same Harmony id, and UnpatchSelf removes all patches under
            // that id. Returning early here avoids removing the patch another current instance
            // depends on.
            if (_current != null && !ReferenceEquals(_current, this))
                return;
            try
            {
                _harmony.UnpatchSelf();
            }
            finally
            {
                if (ReferenceEquals(_current, this))
                    _current = null;
            }
            return;
        }
        if (_current != null && !ReferenceEquals(_current, this))
            throw new InvalidOperationException("An activity observer is already registered.");
        _craftingKey = 438569 + ZSyncAnimation.GetHash("crafting");
        // Observe runs before each routed RPC is handled. It returns void, so the original handler
        // always runs afterwards.
        _harmony.Patch(AccessTools.Method(typeof(ZRoutedRpc), "RPC_RoutedRPC"),
            prefix: new HarmonyMethod(typeof(PlayerActivityService),
                nameof(Observe)));
        // _current is set only after Patch succeeds, so a failed patch leaves no instance
        // registered.
        _current = this;
    }

    /// <summary>
    /// Returns the service to its no-knowledge state. Views become empty, and _last = -1 forces the
    /// next allowed sample to run immediately. A notice failure is caught here so that Reset itself
    /// cannot throw.
    /// </summary>
    private void Reset(string reason = "activity tracking stopped")
    {
        Reliable = false; _tracker.Clear(); _containers.Clear(); _views = Array.Empty<PlayerActivityView>();
        _last = -1f; _diagnostics.Reset();
        try { _notices.Reset(reason, _presence.JoinedCount); }
        catch (Exception error) { Incident(0f, "diagnostics:afk_notices", error); }
    }

    public int Consumers => _consumers.Count;
    public long Samples { get; private set; }

    /// <summary>
    /// Comparing with true means any HasJoinedPlayers value other than true counts as unavailable.
    /// </summary>
    public bool Available => _ready() && _presence.HasJoinedPlayers == true;

    /// <summary>
    /// Throttles repeated failures per key for 60 seconds. Example: the same key at 10 s and then
    /// 40 s only raises Repeated to 1. At 75 s it logs "still unavailable" with repeats_suppressed
    /// 1 and opens a new window. A time earlier than the stored one also opens a new window. A new
    /// key arriving while 16 keys exist clears the table first.
    /// </summary>
    private void Incident(float now, string operation, Exception error)
    {
        string key=operation + ":" + error.GetType().FullName;
        bool first=!_incidents.TryGetValue(key,out (float At, long Repeated) previous);
        if(!first && now>=previous.At && now-previous.At<60f)
        {
            _incidents[key]=(previous.At,previous.Repeated+1);
            return;
        }
        if(_incidents.Count>=16 && first) _incidents.Clear();
        _incidents[key]=(now,0);
        Warn(now,"Activity observation unavailable; native eligibility retained and idle inference reset.");
        DiagnosticLog.Write(_logger,_logName,DiagnosticEvent.Lifecycle,
            first ? "Activity observation failed" : "Activity observation still unavailable",
            ("operation",operation),("exception_type",error.GetType().FullName),
            ("repeats_suppressed",previous.Repeated),
            ("exception",first ? error.ToString() : null),
            level:LogLevel.Error);
    }

    /// <summary>
    /// Only the first lease installs the observer. If installing throws, it makes a best-effort
    /// uninstall, resets, and rethrows without registering a lease.
    /// </summary>
    public PlayerActivityService.Lease Acquire(Func<bool> debug=null)
    {
        if(_consumers.Count==0)
        {
            try { _observer(true); }
            catch
            {
                try { _observer(false); }
                finally { Reset("activity tracking stopped"); }
                throw;
            }
        }
        PlayerActivityService.Lease lease=new(this);
        _consumers.Add(lease,debug??(() => false));
        return lease;
    }

    /// <summary>
    /// An unknown lease, or one that leaves other consumers, changes nothing. The last release
    /// uninstalls and clears all incident and warning throttles, so a later restart logs failures
    /// afresh.
    /// </summary>
    private void Release(PlayerActivityService.Lease lease)
    {
        if(!_consumers.Remove(lease) || _consumers.Count>0) return;
        try { _observer(false); }
        finally { Reset("activity tracking stopped"); _incidents.Clear();_lastWarning=float.NegativeInfinity; }
    }

    /// <summary>
    /// Consumers are cleared first, so leases disposed afterwards find nothing to remove and do not
    /// uninstall again.
    /// </summary>
    public void Dispose()
    {
        bool started=_consumers.Count>0;
        _consumers.Clear();
        try { if(started) _observer(false); }
        finally { Reset("activity tracking stopped"); _incidents.Clear();_lastWarning=float.NegativeInfinity; }
    }

    /// <summary>
    /// Does nothing without consumers. Diagnostic failures are recorded under keys starting with
    /// "diagnostics:", which Sample never clears as recovered.
    /// </summary>
    public void Tick(float now)
    {
        if (_consumers.Count==0) return;
        Snapshot(now);
        try { _diagnostics.Players(now, _views); }
        catch (Exception error) { Incident(now,"diagnostics",error); }
    }

    /// <summary>
    /// Activity tracking runs only on a dedicated server with the network, world objects and game
    /// all present.
    /// </summary>
    public static bool Ready => ZNet.instance != null && ZNet.instance.IsServer() &&
        ZNet.instance.IsDedicated() && ZDOMan.instance != null && Game.instance != null;

    /// <summary>
    /// On a sampling failure, _last is set to now so the retry waits a full interval. The empty
    /// views left by Reset are returned.
    /// </summary>
    public IReadOnlyList<PlayerActivityView> Snapshot(float now)
    {
        try { Sample(now); }
        catch (Exception error) { Reset("activity observations unavailable"); _last=now; Incident(now,"sampling",error); }
        return _views;
    }

    private void ReportAFK(float now)
    {
        try
        {
            _notices.Observe(_views, _presence.JoinedCount);
        }
        catch (Exception error)
        {
            Incident(now, "diagnostics:afk_notices", error);
        }
    }

    private IReadOnlyList<PlayerActivityView> Sample(float now)
    {
        // Without consumers or availability, every call resets, so no stale sessions survive an
        // empty or unloaded server.
        if (_consumers.Count==0 || !Available) { Reset(_presence.HasJoinedPlayers == false
            ? "server empty" : "player or world observations unavailable"); return _views; }
        // A new ZDOMan instance means the world was reloaded, so old container IDs and sessions no
        // longer apply.
        if (!ReferenceEquals(_world, ZDOMan.instance)) { Reset("world changed"); _world = ZDOMan.instance; }
        // Rate limit. With Interval 5 and _last 10, a call at 12 returns cached views and a call
        // at 15 samples. A time before _last, such as after a clock rollback, samples at once.
        if (_last >= 0f && now >= _last && now - _last < _options.Interval) return _views;
        _last = now; var peers = _readActors(); Samples++;
        // ReadActors appends a sentinel entry after 4096 peers, which pushes the count past this
        // limit.
        if (peers.Count > 4096) Warn(now,"Connected-player capacity exceeded; native behavior retained");
        var connected = new HashSet<long>(peers.Select(p => p.Peer));
        // ToArray snapshots the keys, so entries can be removed while iterating.
        foreach (long peer in _containers.Keys.Where(p => !connected.Contains(p)).ToArray())
            _containers.Remove(peer);
        foreach (var actor in peers)
        {
            // A remembered container keeps its opener busy while that container's ZDO is owned by
            // the peer and flagged in use. Otherwise the peer stays busy for 10 seconds after the
            // request, and then the record is dropped. The now >= At check stops a clock rollback
            // from extending that window.
            if (!_containers.TryGetValue(actor.Peer, out var container)) continue;
            ZDO container_ = ZDOMan.instance.GetZDO(container.Container);
            if (container_ != null && container_.GetOwner() == actor.Peer &&
                container_.GetInt(ZDOVars.s_inUse, 0) != 0) actor.Busy = true;
            else if (now - container.At < 10f && now >= container.At) actor.Busy = true;
            else _containers.Remove(actor.Peer);
        }
        _views = _tracker.Update(now, peers);
        Reliable = true;
        // Failure keys other than diagnostics count as recovered once a full sample succeeds.
        string[] recovered=_incidents.Keys.Where(key => !key.StartsWith("diagnostics:",StringComparison.Ordinal)).ToArray();
        if(recovered.Length>0)
        {
            foreach(string key in recovered) _incidents.Remove(key);
            DiagnosticLog.Write(_logger,_logName,DiagnosticEvent.Lifecycle,
                "Activity observations recovered; idle grace restarted.",
                level:LogLevel.Info);
        }
        ReportAFK(now);
        return _views;
    }

    /// <summary>
    /// Returns an empty list unless Ready. Peers that are not ready get only Peer and Name, leaving
    /// Known false, which the tracker treats as unknown data rather than idleness. Character data
    /// is used only when the peer owns its character ZDO.
    /// </summary>
    public static List<PlayerActivityObservation> ReadActors(IPlayerPresence presence, int craftingKey = 0)
    {
        var observations = new List<PlayerActivityObservation>();
        if (!Ready) return observations;
        foreach (var peer in presence.Peers)
        {
            if (observations.Count >= 4096)
            {
                // Sentinel with Peer long.MinValue marks truncation at 4096 peers.
                observations.Add(new PlayerActivityObservation { Peer = long.MinValue });
                break;
            }
            if (!peer.IsReady()) observations.Add(new PlayerActivityObservation
            { Peer = peer.m_uid, Name = peer.m_playerName ?? "" });
            else
            {
                var actor = new PlayerActivityObservation { Peer = peer.m_uid, Name = peer.m_playerName ?? "",
                    Character = peer.m_characterID.ToString() }; observations.Add(actor);
                if (peer.m_characterID == ZDOID.None) continue;
                var zdo = ZDOMan.instance.GetZDO(peer.m_characterID);
                if (zdo == null || !zdo.IsValid() || zdo.GetOwner() != peer.m_uid) continue;
                Vector3 position = zdo.GetPosition();
                actor.X = position.x; actor.Y = position.y; actor.Z = position.z;
                actor.Heading = zdo.GetRotation().eulerAngles.y;
                actor.Health = zdo.GetFloat(ZDOVars.s_health, float.NaN);
                // Known needs every numeric reading finite. Missing health defaults to NaN, which
                // fails this check.
                actor.Known = PlayerActivityTracker.Finite(actor.Health) &&
                    PlayerActivityTracker.Finite(actor.X) && PlayerActivityTracker.Finite(actor.Y) &&
                    PlayerActivityTracker.Finite(actor.Z) &&
                    PlayerActivityTracker.Finite(actor.Heading);
                actor.Alive = actor.Health > 0f && !zdo.GetBool(ZDOVars.s_dead, false);
                actor.InBed = zdo.GetBool(ZDOVars.s_inBed, false);
                actor.Busy = craftingKey != 0 && zdo.GetInt(craftingKey, 0) != 0;
                // The nine slot values are joined with colons, so a change in any one slot changes
                // the string the tracker compares.
                actor.Equipment = $"{zdo.GetInt(ZDOVars.s_rightItem, 0)}:"
                    + $"{zdo.GetInt(ZDOVars.s_leftItem, 0)}:{zdo.GetInt(ZDOVars.s_chestItem, 0)}:"
                    + $"{zdo.GetInt(ZDOVars.s_helmetItem, 0)}:{zdo.GetInt(ZDOVars.s_legItem, 0)}:"
                    + $"{zdo.GetInt(ZDOVars.s_shoulderItem, 0)}:{zdo.GetInt(ZDOVars.s_utilityItem, 0)}:"
                    + $"{zdo.GetInt(ZDOVars.s_rightBackItem, 0)}:{zdo.GetInt(ZDOVars.s_leftBackItem, 0)}";
                actor.Emote = zdo.GetInt(ZDOVars.s_emoteID, 0);
            }
        }
        return observations;
    }

    /// <summary>
    /// Counts every call, then ignores calls while unavailable. It matches the sender to a ready
    /// peer by its RPC connection and requires that peer to own a valid character ZDO. Only then
    /// does it accept recognised activity methods as a signal for that peer.
    /// </summary>
    private static void Observe(ZRpc rpc, ZPackage pkg)
    {
        PlayerActivityService service = _current; if (service == null) return;
        service.Hooks.Hit("routed_hook_calls");
        if (!service.Available) { service.Hooks.Hit("routed_not_ready"); return; }
        try
        {
            ZNetPeer peer = service._presence.Peers.FirstOrDefault(p => p.IsReady() && p.m_rpc == rpc);
            if (peer == null || peer.m_characterID == ZDOID.None) return;
            ZDO character = ZDOMan.instance.GetZDO(peer.m_characterID);
            if (character == null || !character.IsValid() || character.GetOwner() != peer.m_uid) return;
            if (!RoutedActivityReader.TryRead(pkg, peer.m_uid, out ZDOID target,
                out int method) || !RoutedActivityReader.IsActivity(method)) return;
            // A routed SetTrigger can target a scenery ZDO rather than the actor.
            // Count only the authenticated actor's own movement or station request.
            if (method == "SetTrigger".GetStableHashCode() && target != peer.m_characterID)
                return;
            service.Hooks.Hit("authenticated_activity_signals");
            service._tracker.Signal(peer.m_uid, Time.unscaledTime,
                RoutedActivityReader.ActivityName(method));
            // Raises notices right away only after a successful sample, so a signal arriving
            // during a reset does not report on empty views.
            if (service.Reliable) service.ReportAFK(Time.unscaledTime);
            // Remembers the requested container for Sample's in-use check. A full table also
            // blocks updates for peers already in it.
            if (method == "RPC_RequestOpen".GetStableHashCode() && target != ZDOID.None && service._containers.Count < 4096)
                service._containers[peer.m_uid] = (target, Time.unscaledTime);
        }
        catch (Exception error)
        {
            // Any hook failure discards all tracking state, because partial signals could
            // otherwise produce false idle results.
            service.Reset("activity observations unavailable"); service.Incident(
                Time.unscaledTime,"routed_observation",error);
        }
    }

    /// <summary>
    /// Allows one warning per 300 seconds across all messages. A time earlier than the last warning
    /// passes.
    /// </summary>
    private void Warn(float now, string message)
    {
        if (now >= _lastWarning && now - _lastWarning < 300f) return;
        _lastWarning = now;
        DiagnosticLog.Write(_logger, _logName, DiagnosticEvent.Lifecycle, message,
            level:LogLevel.Warning);
    }

    /// <summary>
    /// Handle returned by Acquire. Disposing it a second time does nothing, so its release runs at
    /// most once.
    /// </summary>
    public sealed class Lease:IDisposable
    {
        private bool _released;
        public PlayerActivityService Service{get;}
        internal Lease(PlayerActivityService service)=>Service=service;
        public void Dispose()
        {
            if(_released) return; _released=true; Service.Release(this);
        }
    }
}
