/*
 * Enforces the ballista policy on the server: it finds eligible ballistas near simulation owners,
 * takes temporary ownership of one at a time, rewrites its targeting fields or refills its
 * magazine, then hands it back. Tick drives everything. While a lease is held it calls Advance;
 * otherwise it steps a resumable Scan enumerator in small slices, starting a new pass at most
 * every two seconds. Scan pauses at each candidate until its lease is released, so at most one
 * ballista is being changed at a time. Harmony prefixes suspend the leased turret's FixedUpdate
 * and trace host targeting, and routed messages supply pong echoes and remote target traces.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using HeimKit.Core.Diagnostics;
using HeimKit.Core.Native;
using HeimKit.Core.Ownership;
using HeimKit.Core.Players;
using HeimKit.Core.Prefabs;
using HeimKit.Core.Scheduling;
using HeimKit.Core.World;

namespace HeimKit.Features.HeimDefender;

internal sealed class HeimDefenderController : IDisposable
{
    /// <summary>
    /// RPC names whose hashes make up the set; its Contains method is passed to every Lease as
    /// PreemptOnInteraction.
    /// </summary>
    private static readonly HashSet<int> NativeInteractions = new() {
        "RPC_AddAmmo".GetStableHashCode(), "RPC_Damage".GetStableHashCode(), "RPC_Remove".GetStableHashCode(),
        "RPC_Repair".GetStableHashCode(), "RPC_HealthChanged".GetStableHashCode(), "RPC_ClearCachedSupport".GetStableHashCode(),
        "RPC_SetSnow".GetStableHashCode(), "RPC_CreateFragments".GetStableHashCode() };
    private static readonly int Target = nameof(Turret.RPC_SetTarget).GetStableHashCode();
    private static readonly int Pong = "RPC_Pong".GetStableHashCode();
    /// <summary>
    /// Static because the Harmony prefixes are static. It is assigned only after every subscription
    /// and patch has succeeded.
    /// </summary>
    private static HeimDefenderController _active;
    private readonly PlayerServices _players;
    private readonly HeimDefenderSettings _settings;
    private readonly ManualLogSource _log;
    private readonly Turret _prefab;
    private readonly ObjectTransferAuthority _authority;
    private readonly CandidateSubscription _index;
    private readonly IDisposable _messages;
    private IEnumerator<bool> _scan;
    private Lease _lease;
    private int _examined, _applied, _restored;
    private readonly DiagnosticBudget _budget = new();
    private readonly Harmony _hooks = new("heimkit.heimdefender.target");
    /// <summary>
    /// Simulation owners keyed by a long id, refilled before each pass and on each range check.
    /// Each tuple is passed unchanged to CollectIds and WithinNear.
    /// </summary>
    private readonly Dictionary<long, (UnityEngine.Vector3, int, bool)> _owners = new();
    /// <summary>
    /// Holds, per ZDO, the time before which a magazine already at its target is not queried again.
    /// Weak keys let entries disappear along with their ZDO.
    /// </summary>
    private readonly ConditionalWeakTable<ZDO, FullMagazineCheck> _fullMagazines = new();
    private sealed class Lease : OwnershipLease
    {
        /// <summary>
        /// Unscaled time when the claim began; Advance abandons the lease once more than 8 seconds
        /// have passed.
        /// </summary>
        internal float Started;
        /// <summary>
        /// Set once new fields are written. From then on Advance only waits for every Refresh token
        /// to be echoed.
        /// </summary>
        internal bool Applied;
        public override ZNetPeer DestinationPeer => PreviousPeer;
        internal readonly List<float> Refresh = new();
    }
    private sealed class FullMagazineCheck
    {
        /// <summary>
        /// Server time in seconds, which is ZNet ticks divided by ten million.
        /// </summary>
        internal double Next;
    }

    internal HeimDefenderController(PlayerServices players, HeimDefenderSettings settings, ManualLogSource log, Action<Exception> fail)
    {
        _players = players; _settings = settings; _log = log;
        _prefab = PrefabRegistry.Component<Turret>(PrefabRegistry.Current.Prefab(HeimDefenderBallistaPolicy.Prefab));
        // Construction fails fast when the Ballista prefab or its wood-bolt entry is missing,
        // before any subscription or patch exists.
        if (_prefab == null || !_prefab.m_allowedAmmo.Exists(entry => entry.m_ammo != null && entry.m_ammo.name == "TurretBoltWood"))
            throw new InvalidOperationException("The player-built Ballista or its wood ammunition definition is unavailable.");
        _authority = new(players.Presence, fail, "HeimDefender", true);
        // If anything below fails, Dispose undoes whatever was already created, including
        // _authority, and the exception is rethrown.
        try
        {
            _index = WorldObjectProvider.Current.Subscribe("HeimDefender", z => z.GetPrefab() == HeimDefenderBallistaPolicy.Prefab, ScanKind.Nearby);
            _messages = players.RoutedMessages.Subscribe(Observe, fail);
            _hooks.Patch(NativeAccess.Target(typeof(Turret), nameof(Turret.RPC_SetTarget), typeof(long), typeof(ZDOID)),
                prefix: new HarmonyMethod(typeof(HeimDefenderController), nameof(LocalTarget)));
            _hooks.Patch(NativeAccess.Target(typeof(Turret), nameof(Turret.FixedUpdate)), prefix: new HarmonyMethod(typeof(HeimDefenderController), nameof(CanSimulate)));
            _active = this;
        }
        catch { Dispose(); throw; }
    }

    internal void Tick(float now)
    {
        _authority.Tick(now);
        // While a lease is outstanding the scan does not move at all. Only Advance moves the claim
        // forward, until Release clears _lease.
        if (_lease != null) { Advance(now); return; }
        if (_scan == null)
        {
            // Owners are snapshotted before the enumerator starts, because Scan collects ids
            // around each owner.
            if (!ModuleScheduler.Current.Due(this, "ballistas", now, 2f, true)) return;
            WorldActors.ReadSimulationOwners(_players.Presence, _owners);
            _scan = Scan().GetEnumerator();
        }
        long started = Stopwatch.GetTimestamp(); _examined = 0;
        // When the enumerator finishes, the pass is closed and the applied and restored counts are
        // logged once, then reset.
        if (WorkSlice.Advance(_scan, 1, 16))
        {
            _scan.Dispose(); _scan = null;
            if (_applied + _restored > 0) DiagnosticLog.Write(_log, "HeimDefender",
                string.Format("Updated {0} Ballistas and restored {1} to native settings.", _applied, _restored), LogLevel.Info);
            _applied = _restored = 0;
        }
        // _examined covers only this slice, because it is zeroed above.
        PerformanceStages.Record("HeimDefender", "reconcile", ServerPerformance.Milliseconds(Stopwatch.GetTimestamp() - started), _examined);
    }

    private IEnumerable<bool> Scan()
    {
        // The first phase yields once per step reported by CollectIds, so collection itself is
        // spread across ticks.
        List<ZDOID> ids = new(); foreach (var owner in _owners.Values)
            foreach (bool more in WorldObjectProvider.Current.CollectIds(_index, owner.Item1, owner.Item2, owner.Item3, ids, resultLimit: 131072))
            { _examined++; yield return more; }
        // The same id can be collected around several owners; seen ensures each ballista is
        // considered once per pass.
        HashSet<ZDOID> seen = new();
        foreach (ZDOID id in ids)
        {
            _examined++; ZDO record = ZDOMan.instance.GetZDO(id);
            // InRange re-reads owner positions, so an owner who moved away since collection no
            // longer qualifies. NeedsChange is checked last because it can update the
            // full-magazine cache.
            if (seen.Add(id) && record != null && HeimDefenderBallistaPolicy.Eligible(record) && InRange(record) && NeedsChange(record))
            {
                var lease = new Lease { Id = id, Record = record, StaticControl = true, Started = UnityEngine.Time.unscaledTime, PreemptOnInteraction = NativeInteractions.Contains };
                // A refused claim is only traced. The ballista is tried again on a later pass if
                // it still needs a change.
                if (_authority.Acquire(lease, lease.Started, out string reason))
                    _lease = lease;
                else Trace("refresh_deferred", "ballista=" + id + " reason=" + reason);
            }
            // A claim may need several command and ownership turns; keep ordinary player
            // mutations interleaving with this bounded refresh instead of monopolizing ZDOMan.
            do { yield return true; } while (_lease != null);
        }
    }

    private bool NeedsChange(ZDO record)
    {
        // Field changes always count. Otherwise the answer comes from the refill status, which is
        // cached while the magazine is full. Example: at server time 100.0 with status at_target
        // and retry 30, Next becomes 130.0, and checks before then return false without calling
        // RefillStatus.
        if (HeimDefenderBallistaPolicy.FieldChangesNeeded(record, _settings)) return true;
        double now = ZNet.instance.GetTime().Ticks / 10_000_000.0;
        if (_fullMagazines.TryGetValue(record, out FullMagazineCheck check) && now < check.Next) return false;
        string status = HeimDefenderBallistaPolicy.RefillStatus(record, _settings, _prefab, out int _, out int _, out double retry);
        if (status == "at_target") _fullMagazines.GetValue(record, _ => new()).Next = now + retry;
        // The skip message is built only when free bolts are on and debug is enabled.
        if (_settings.FreeWoodBolts.Value && status != "due" && _settings.Debug.Enabled)
            Trace("refill_skipped", "ballista=" + record.m_uid + " reason=" + status + " stock=" + record.GetInt(ZDOVars.s_ammo));
        return status == "due";
    }

    private bool InRange(ZDO record)
    {
        // Owners are read afresh on every call, so the result reflects current positions rather
        // than the snapshot taken at the start of the pass.
        WorldActors.ReadSimulationOwners(_players.Presence, _owners);
        foreach (var owner in _owners.Values)
            if (WorldObjectProvider.Current.WithinNear(owner.Item1, owner.Item2, owner.Item3, record.GetPosition())) return true;
        return false;
    }

    private void Advance(float now)
    {
        Lease lease = _lease;
        // Losing the claim, an invalid or ineligible record, an owner other than this session, or
        // a claim older than 8 seconds ends the lease without further writes.
        if (!_authority.Holds(lease) || !lease.Record.IsValid() || lease.Record.GetOwner() != ZDOMan.GetSessionID() ||
            !HeimDefenderBallistaPolicy.Eligible(lease.Record) || now - lease.Started > 8)
        {
            Trace("refresh_interrupted", "ballista=" + lease.Id + " applied=" + lease.Applied + " source_received=" + lease.SourceStateObserved +
                " previous_owner=" + lease.PreviousOwner + " revision=" + lease.Record.DataRevision);
            Release(); return;
        }
        if (lease.Applied)
        {
            // The lease stays held until every peer has echoed its reset token; returning here
            // retries on the next tick.
            foreach (float token in lease.Refresh) if (!_authority.Echoed(token)) return;
            Trace("refresh_ordered", "ballista=" + lease.Id + " peers=" + lease.Refresh.Count); Release(); return;
        }
        // When ownership came from another peer, nothing is written until that peer's state has
        // been observed and the lease barrier has been echoed.
        if (lease.PreviousPeer != null && (!lease.SourceStateObserved || !_authority.Echoed(lease.Barrier))) return;
        lease.Phase = 1;
        // Range and need are checked again because either may have changed while waiting for the
        // handoff.
        if (!InRange(lease.Record) || !NeedsChange(lease.Record)) { Release(); return; }
        ZDO record = lease.Record; bool metadataChange = HeimDefenderBallistaPolicy.FieldChangesNeeded(record, _settings);
        if (metadataChange) HeimDefenderBallistaPolicy.ApplyFields(record, _settings);
        // The stock before Fill is kept so the trace can report bolts added. Example: previous
        // stock 12 and target stock 40 log added=28.
        int previousAmmo = record.GetInt(ZDOVars.s_ammo);
        string refillStatus = HeimDefenderBallistaPolicy.RefillStatus(record, _settings, _prefab, out int capacity, out int batch, out double interval);
        if (refillStatus == "due")
        {
            string ammoPrefab = _settings.SelectedAmmo;
            HeimDefenderBallistaPolicy.Fill(record, ammoPrefab, batch, interval);
            Trace("magazine_refilled", "ballista=" + lease.Id + " previous_owner=" + lease.PreviousOwner + " previous_stock=" + previousAmmo +
                " added=" + (batch - previousAmmo) + " stock=" + record.GetInt(ZDOVars.s_ammo) + " ammo_type=" + ammoPrefab +
                " capacity=" + capacity + " interval_seconds=" + interval);
        }
        // A refill alone needs no client resets: the record is pushed to peers and the lease ends
        // at once.
        if (!metadataChange) { ZDOMan.instance.ForceSendZDO(lease.Id); Release(); return; }
        // The pass summary counts this ballista as applied while Enabled is true, and as restored
        // to native settings otherwise.
        lease.Applied = true; if (_settings.Enabled.Value) _applied++; else _restored++;
        ZNetView view = ZNetScene.instance.FindInstance(lease.Record);
        if (view != null && view.IsValid() && view.IsOwner())
            view.InvokeRPC(ZNetView.Everybody, nameof(Turret.RPC_SetTarget), ZDOID.None);
        // This recreates native InitZDO on peers that already had the former owner's render.
        foreach (ZNetPeer peer in _players.Presence.Peers)
            if (_authority.CanSend(peer))
            {
                SimulationDistance radius = peer.m_simulationDistance;
                // The previous owner is always reset. Other peers are reset only when the ballista
                // lies within their near simulation distance plus one.
                if (ReferenceEquals(peer, lease.PreviousPeer) || WorldObjectProvider.Current.WithinNear(peer.m_refPos,
                    radius.NearSimulationDistance + 1, radius.IsClassic, lease.Record.GetPosition()))
                    lease.Refresh.Add(_authority.ResetClientInstance(peer, lease, now));
            }
        // The record is pushed after the resets are queued; the lease then waits in the Applied
        // branch for their echoes.
        ZDOMan.instance.ForceSendZDO(lease.Id);
        Trace("policy_applied", "ballista=" + lease.Id + " previous_owner=" + lease.PreviousOwner + " revision=" + lease.Record.DataRevision +
            " targets_filtered=" + _settings.Enabled.Value + " refill=" + refillStatus + " stock=" + lease.Record.GetInt(ZDOVars.s_ammo) +
            " refresh_peers=" + lease.Refresh.Count);
    }

    private void Release()
    {
        // Without a lease this does nothing, so every exit path and Dispose can call it.
        Lease lease = _lease; _lease = null; if (lease == null) return;
        // Barrier tokens are forgotten before ownership is released, so no pending echo outlives
        // the lease.
        foreach (float token in lease.Refresh) _authority.ForgetBarrier(token);
        _authority.ForgetBarrier(lease.Barrier);
        _authority.Release(lease.Id, false, false, false);
    }

    private void Observe(ZRpc rpc, ZPackage packet)
    {
        ZNetPeer peer = PlayerPeerLookup.Ready(_players.Presence.Peers, rpc);
        if (peer == null || !RoutedActivityReader.TryRead(packet, peer.m_uid, out ZDOID receiver, out int hash)) return;
        // Pongs are always parsed; target messages are parsed only while debug logging is
        // configured.
        if (hash != Pong && !(hash == Target && _settings.Debug.ConfiguredEnabled)) return;
        if (!RoutedActivityReader.TryReadParameters(packet, peer.m_uid, out _, out _, out ZPackage parameters) || parameters == null) return;
        // A pong with no receiver carries exactly one float, which is handed to ObservePong.
        if (hash == Pong && receiver.IsNone() && parameters.Size() == 4) _authority.ObservePong(peer, parameters.ReadSingle());
        // Twelve parameter bytes are read as one ZDOID. The trace is written only when the sender
        // owns the ballista.
        if (hash == Target && parameters.Size() == 12)
        {
            ZDO record = ZDOMan.instance.GetZDO(receiver);
            if (record != null && HeimDefenderBallistaPolicy.Eligible(record) && record.GetOwner() == peer.m_uid)
                TargetTrace(record, parameters.ReadZDOID(), "remote_owner");
        }
    }
    private static bool CanSimulate(Turret __instance)
    {
        // The controller owns this client exactly while its scoped policy and refill request
        // are in flight. Normal simulation resumes automatically when the lease ends.
        HeimDefenderController controller = _active;
        // Native simulation is skipped only for the leased ballista, and only while the authority
        // still holds it.
        if (controller?._lease != null && __instance.GetComponent<ZNetView>()?.GetZDO() == controller._lease.Record)
            return !controller._authority.Holds(controller._lease);
        return true;
    }
    private static void LocalTarget(Turret __instance, ZDOID character)
    {
        // As a prefix this sees the requested target before the native handler runs.
        var controller = _active; if (controller == null || !controller._settings.Debug.ConfiguredEnabled) return;
        var view = __instance.GetComponent<ZNetView>();
        if (view != null && view.IsValid() && view.IsOwner() && HeimDefenderBallistaPolicy.Eligible(view.GetZDO())) controller.TargetTrace(view.GetZDO(), character, "host_owner");
    }
    private void TargetTrace(ZDO ballista, ZDOID target, string source)
    {
        // Local and remote target traces all draw on the "target" budget key with limit 24.
        if (!_budget.Reserve(UnityEngine.Time.unscaledTime, "target", 24)) return;
        DiagnosticLog.WriteObservation(_log, "HeimDefender", _settings.Debug, new LogTopic("target"), HeimDefenderDiagnostics.Target(ballista, target, source));
    }
    private void Trace(string eventName, string fields)
    {
        // Each event name gets its own budget key with limit 12. Nothing is reserved while debug
        // is off.
        if (!_settings.Debug.Enabled || !_budget.Reserve(UnityEngine.Time.unscaledTime, eventName, 12)) return;
        DiagnosticLog.Write(_log, "HeimDefender", "" + eventName + " world=" + ZNet.instance.GetWorldUID() + " " + fields, LogLevel.Debug);
    }
    public void Dispose()
    {
        // _active is cleared only if it still points here, so disposing an older controller leaves
        // a newer one attached.
        if (ReferenceEquals(_active, this)) _active = null;
        _hooks.UnpatchSelf(); _messages?.Dispose(); _scan?.Dispose(); _index?.Dispose();
        // Release runs before the authority is disposed, so barriers and ownership are returned
        // through a live authority.
        Release(); _authority.Dispose(); ModuleScheduler.Current.Forget(this);
    }
}
