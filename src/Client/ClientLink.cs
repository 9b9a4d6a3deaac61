/*
 * Keeps the client's side of the HeimKit control channel. It works out which kind of world session
 * is running, announces itself to a remote server, and takes in control snapshots and moderation
 * lists. It also sends setting changes and moderation commands. Tick throttles itself to one pass
 * per second and starts a fresh session whenever the game, network, world or server connection
 * object changes. It also drives hello retries and request timeouts. A Harmony prefix on
 * ZNet.SetCharacterID sends an early identify message through a static pointer to the current
 * instance. Remote worlds use RPC, while locally hosted worlds call LocalWorldRuntime's
 * ControlServer directly. Changed fires after state updates so listeners can react.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Logging;
using HarmonyLib;
using HeimKit.Core.Control;
using HeimKit.Core.Control.Models;
using HeimKit.Core.Control.Server;
using HeimKit.Core.Lifecycle;
using HeimKit.Core.Diagnostics;
using HeimKit.Core.World;
using UnityEngine;

namespace HeimKit.Client;

/// <summary>Owns the HeimKit control-channel session with the connected server.</summary>
internal sealed class ClientLink : IDisposable
{
    private readonly ManualLogSource _log;
    private readonly Harmony _identification = new("heimkit.client_identification.client");
    /// <summary>
    /// Static target for the identification prefix. It is set only when patching succeeds and is
    /// cleared in Dispose.
    /// </summary>
    private static ClientLink _current;
    private readonly LocalWorldRuntime _local;
    private ControlServer _localControl;
    private readonly string _version;
    private Game _game;
    private World _sessionWorld;
    private ZNet _net;
    /// <summary>
    /// _rpc is the current session's server connection, and _identified is the connection the early
    /// identify went out on. The disabled version counts only while both are the same object.
    /// </summary>
    private ZRpc _rpc, _identified;
    private long _peer;
    private string _disabledVersion;
    /// <summary>
    /// _request holds the ID of the pending set request, where 0 means none. _lastId counts up to
    /// produce these IDs.
    /// </summary>
    private int _attempts, _lastId, _request;
    /// <summary>
    /// Times use the clock passed to Tick: the once-per-second throttle, the next hello, the
    /// request deadline, and a rate limit for warnings about bad snapshots.
    /// </summary>
    private float _next, _nextHello, _deadline, _nextWarning;
    /// <summary>
    /// Collects a moderation list that arrives over several packets until the final chunk.
    /// </summary>
    private MemoryStream _moderationChunks;

    internal LinkState State { get; private set; }
    internal ControlSnapshot Snapshot { get; private set; }
    internal ModerationRow[] Moderation { get; private set; }
    internal string RequestModule { get; private set; }
    internal string RequestKey { get; private set; }
    internal SetResult Result { get; private set; }
    internal bool Waiting => _request != 0;
    internal bool TimedOut { get; private set; }
    internal event Action Changed;
    internal event Action ModerationCleared;
    internal string DisabledServerVersion => ReferenceEquals(_rpc, _identified) ? _disabledVersion : null;
    internal string LocalStatus { get; private set; } = "";

    internal ClientLink(string version, ManualLogSource log, LocalWorldRuntime local = null)
    {
        _version = version; _log = log; _local = local;
        try
        {
            _identification.Patch(
                AccessTools.Method(typeof(ZNet), nameof(ZNet.SetCharacterID)),
                prefix: new HarmonyMethod(typeof(ClientLink), nameof(BeforeCharacterId)));
            // Assigned only after the patch succeeds, so a failed patch leaves no static link.
            _current = this;
        }
        catch (Exception error)
        {
            _identification.UnpatchSelf();
            DiagnosticLog.Write(log, "HeimKit", CoreLogTopics.Control,
                "Early client identification is unavailable.",
                level: LogLevel.Warning, exception: error);
        }
    }

    private static void BeforeCharacterId(ZNet __instance, ZDOID id)
    {
        // Skips an empty character id and the server itself, so only clients identify early.
        if (id.IsNone() || __instance.IsServer()) return;
        ClientLink link = _current; if (link == null) return;
        System.Collections.Generic.List<ZNetPeer> peers = __instance.GetPeers();
        // The first peer is taken as the server connection. With no peers there is nothing to
        // identify on.
        ZRpc rpc = peers.Count == 0 ? null : peers[0].m_rpc;
        // A second call on the same connection does nothing, so identification happens once per
        // connection.
        if (rpc == null || ReferenceEquals(link._identified, rpc)) return;
        try
        {
            // Moves the disabled handler from the old connection to the new one and drops any
            // disabled version learned on the old connection.
            link._identified?.Unregister("HeimKit_Disabled");
            link._identified = rpc; link._disabledVersion = null;
            rpc.Register<ZPackage>("HeimKit_Disabled", link.ReceiveDisabled);
            rpc.Invoke("HeimKit_Identify", ControlProtocol.WriteHello(link._version));
        }
        catch (Exception error) { DiagnosticLog.Write(link._log, "HeimKit",
            CoreLogTopics.Control, "Early client identification could not be sent.",
            level: LogLevel.Warning, exception: error); }
    }

    internal void Tick(float now)
    {
        // Throttle: for example, a pass at now=10.2 sets _next to 11.2.
        if (now < _next) return;
        _next = now + 1;
        Game game = Game.instance; ZNet net = ZNet.instance;
        if (game == null || net == null) { if (State != LinkState.NotInWorld) Reset(LinkState.NotInWorld); return; }
        WorldSessionRole role = WorldSession.Identify(net);
        ZNetPeer server = role == WorldSessionRole.RemoteClient ? net.GetServerPeer() : null;
        ZRpc rpc = server?.m_rpc;
        // A connection object that exists but is disconnected ends the session.
        if (rpc != null && !rpc.IsConnected()) { if (State != LinkState.NotInWorld) Reset(LinkState.NotInWorld); return; }
        // A new game, net, world or connection object, or coming out of NotInWorld, starts a fresh
        // session. This needs a local player.
        if (!ReferenceEquals(game, _game) || !ReferenceEquals(net, _net) || !ReferenceEquals(ZNet.World, _sessionWorld) || !ReferenceEquals(rpc, _rpc) || State == LinkState.NotInWorld)
        {
            if (Player.m_localPlayer == null) { if (State != LinkState.NotInWorld) Reset(LinkState.NotInWorld); return; }
            Reset(role switch
            {
                WorldSessionRole.RemoteClient => LinkState.Checking,
                WorldSessionRole.PrivateLocalHost or WorldSessionRole.NetworkHost => LinkState.LocalHostedWorld,
                _ => LinkState.ClientOnly
            });
            _game = game; _net = net; _sessionWorld = ZNet.World; _rpc = rpc; _peer = server != null ? server.m_uid : 0;
            // Handlers go onto the new connection. Reset has already unregistered them from the
            // old one.
            _rpc?.Register<ZPackage>("HeimKit_State", Receive);
            _rpc?.Register<ZPackage>("HeimKit_Moderation", ReceiveModeration);
            // A disabled notice may already have arrived on this same connection during early
            // identification.
            if (DisabledServerVersion != null) SetState(LinkState.ServerDisabled);
        }
        if (Player.m_localPlayer == null) return;
        if (State == LinkState.LocalHostedWorld) ReadLocal(now);
        // Each due pass while Checking sends a hello, which schedules the next one 5 s later, and
        // counts an attempt, even when there is no connection. A snapshot moves the state on
        // through AcceptSnapshot. After 7 attempts without one, the link settles on ClientOnly.
        if (State == LinkState.Checking && now >= _nextHello)
            if (_attempts >= 7) SetState(LinkState.ClientOnly);
            else { if (_rpc != null) SendHello(now); else _nextHello = now + 5; _attempts++; }
        // On timeout the request ID clears and TimedOut is set. Result keeps its last value.
        if (Waiting && now >= _deadline) { _request = 0; TimedOut = true; Changed?.Invoke(); }
    }

    internal void Refresh(float now)
    {
        // Manual re-hello, allowed only after Checking ends and at most once every 5 s.
        if (DisabledServerVersion != null || _rpc == null || now < _nextHello || State == LinkState.Checking) return;
        SendHello(now);
    }

    private void SendHello(float now)
    {
        // Even when the hello cannot be sent, the next try is pushed 5 s out, so the Checking
        // retries keep counting down.
        if (ZRoutedRpc.instance == null || _peer == 0 || _rpc?.IsConnected() != true)
        {
            _nextHello = now + 5; return;
        }
        _nextHello = now + 5;
        ZRoutedRpc.instance.InvokeRoutedRPC(_peer, "HeimKit_Hello", ControlProtocol.WriteHello(_version));
    }

    /// <summary>
    /// A switch set sends the opposite of the current value, so it toggles the switch.
    /// </summary>
    internal void Set(SwitchState entry, float now) =>
        SendSet(entry.Definition.Module, entry.Definition.Key, now,
            id => ControlProtocol.WriteSet(id, entry.Definition.Module, entry.Definition.Key, !entry.Value), !entry.Value);

    internal void Set(NumericSettingState entry, double value, float now) =>
        SendSet(entry.Module, entry.Key, now,
            id => ControlProtocol.WriteNumericSet(id, entry.Module, entry.Key, value), number: value);

    /// <summary>
    /// Polls the local ControlServer, passing the last revision, or -1 when there is no snapshot. A
    /// new control instance clears moderation and request tracking. A returned snapshot goes
    /// through AcceptSnapshot, which raises Changed itself. Otherwise Changed fires only if the
    /// status, control or moderation reference changed.
    /// </summary>
    private void ReadLocal(float now)
    {
        ControlServer control = _local?.Control;
        string status = _local?.Status ?? "Unavailable";
        bool sessionChanged = status != LocalStatus || !ReferenceEquals(_localControl, control);
        LocalStatus = status;
        if (!ReferenceEquals(_localControl, control))
        {
            ClearModeration();
            _localControl = control; Snapshot = null; _request = 0; Result = SetResult.None;
            TimedOut = false; RequestModule = null; RequestKey = null;
        }
        ModerationRow[] moderation = control?.ReadLocalModeration();
        sessionChanged |= !ReferenceEquals(Moderation, moderation);
        Moderation = moderation;
        ControlSnapshot snapshot = control?.ReadLocal(now, Snapshot?.Revision ?? -1);
        if (snapshot != null) { AcceptSnapshot(snapshot, LinkState.LocalHostedWorld); return; }
        if (sessionChanged) Changed?.Invoke();
    }

    private void SendSet(string module, string key, float now,
        Func<int, ZPackage> encode, bool value = false, double? number = null)
    {
        // Only one request is allowed at a time, and only for an admin while admin changes are
        // allowed.
        if (Waiting || Snapshot?.IsAdmin != true || !Snapshot.AdminChangesAllowed) return;
        bool local = State == LinkState.LocalHostedWorld;
        if (local)
        { if (_localControl == null || !ReferenceEquals(_localControl, _local?.Control)) return; }
        else if (State != LinkState.Connected || ZRoutedRpc.instance == null || _peer == 0 || _rpc?.IsConnected() != true) return;
        // The ID wraps from int.MaxValue to 1 and skips 0, because 0 means no request.
        _lastId = _lastId == int.MaxValue ? 1 : _lastId + 1; _request = _lastId;
        // Starts with a 5 s deadline. A Pending result in AcceptSnapshot extends it to 75 s.
        _deadline = now + 5; RequestModule = module; RequestKey = key; Result = SetResult.None; TimedOut = false;
        if (local)
        {
            // The local path applies the change and rereads state in the same call. ReadLocal
            // raises Changed, so the early return skips the second notify. A refused change ends
            // as Unavailable.
            if (_localControl.SetLocal(_request, module, key, value, number, now)) { ReadLocal(now); return; }
            _request = 0; Result = SetResult.Unavailable;
        }
        else ZRoutedRpc.instance.InvokeRoutedRPC(_peer, "HeimKit_Set", encode(_request));
        Changed?.Invoke();
    }

    private void ReceiveDisabled(ZRpc rpc, ZPackage payload)
    {
        // The notice is accepted only on the identified connection. The state changes now only if
        // that is also the session connection; otherwise Tick applies it when the session picks up
        // this connection.
        if (!ReferenceEquals(rpc, _identified) || !ControlProtocol.TryReadHello(payload, out (int Protocol, string Version) hello)) return;
        _disabledVersion = hello.Version;
        if (ReferenceEquals(rpc, _rpc)) SetState(LinkState.ServerDisabled);
    }

    private void Receive(ZRpc rpc, ZPackage payload)
    {
        // Drops packets from any connection other than the current session's.
        if (!ReferenceEquals(rpc, _rpc)) return;
        if (!ControlProtocol.TryReadState(payload, out ControlSnapshot snapshot))
        {
            float now = UnityEngine.Time.unscaledTime;
            if (now >= _nextWarning)
            {
                // An invalid snapshot is logged at most once every 300 s of unscaled time.
                _nextWarning = now + 300;
                DiagnosticLog.Write(_log, "HeimKit", CoreLogTopics.Control,
                    "Rejected an invalid server control snapshot.",
                    level: LogLevel.Warning);
            }
            return;
        }
        // A snapshot from another protocol is still stored, but the state becomes VersionMismatch.
        AcceptSnapshot(snapshot, snapshot.Protocol == ControlProtocol.Version ? LinkState.Connected : LinkState.VersionMismatch);
    }

    private void AcceptSnapshot(ControlSnapshot snapshot, LinkState state)
    {
        // Stale revisions are dropped only under the current protocol. Other protocols carry no
        // request tracking, so any pending request ends.
        if (snapshot.Protocol == ControlProtocol.Version && Snapshot != null && snapshot.Revision < Snapshot.Revision) return;
        if (snapshot.Protocol != ControlProtocol.Version) _request = 0;
        Snapshot = snapshot;
        // A matching result ends the request, except Pending. The first Pending moves the deadline
        // to 75 s from now, and later Pending results leave it alone.
        if (Waiting && snapshot.RequestId == _request && snapshot.Result != SetResult.None)
        {
            if (snapshot.Result == SetResult.Pending)
            { if (Result != SetResult.Pending) _deadline = UnityEngine.Time.unscaledTime + 75; }
            else _request = 0;
            Result = snapshot.Result;
        }
        SetState(state);
    }

    private void SetState(LinkState state)
    {
        // Moderation data is kept only for an admin in Connected or LocalHostedWorld. Any other
        // state discards it.
        if (Moderation != null || _moderationChunks != null)
            if (Snapshot?.IsAdmin != true || state is not (LinkState.Connected or LinkState.LocalHostedWorld))
                ClearModeration();
        State = state;
        Changed?.Invoke();
    }

    private void Reset(LinkState state)
    {
        ClearModeration();
        _rpc?.Unregister("HeimKit_Moderation");
        _rpc?.Unregister("HeimKit_State");
        // Zeroing the hello time and attempt count lets a new Checking session send its first
        // hello on the next pass.
        _rpc = null; _sessionWorld = null; _game = null; _net = null; _peer = 0; _nextHello = 0; _attempts = 0; _request = 0;
        Snapshot = null; Result = SetResult.None; TimedOut = false; RequestModule = null; RequestKey = null; _localControl = null;
        LocalStatus = "";
        SetState(state);
    }

    private void ClearModeration()
    {
        // ModerationCleared fires even when nothing was held.
        _moderationChunks?.Dispose(); _moderationChunks = null; Moderation = null;
        ModerationCleared?.Invoke();
    }

    private void ReceiveModeration(ZRpc rpc, ZPackage packet)
    {
        // Accepts only from the current, connected server while Connected and admin, with a packet
        // size from 1 to 12,001.
        if (!ReferenceEquals(rpc, _rpc) || !rpc.IsConnected() || State != LinkState.Connected ||
            Snapshot?.IsAdmin != true || packet.Size() is < 1 or > 12_001) return;
        byte[] chunk = packet.GetArray();
        // The first byte holds flags: bit 1 starts a new buffer and bit 2 marks the last chunk,
        // and values above 3 are rejected. For example, 3 is a one-packet list, while 1, 0, 0, 2
        // spans four packets.
        if (chunk[0] > 3) return;
        if ((chunk[0] & 1) != 0) { _moderationChunks?.Dispose(); _moderationChunks = new MemoryStream(); }
        // A continuation chunk with no started buffer is dropped.
        if (_moderationChunks == null) return;
        _moderationChunks.Write(chunk, 1, chunk.Length - 1);
        if ((chunk[0] & 2) == 0) return;
        // A decode error clears the list. The buffer is released either way, and Changed fires
        // afterward.
        try { Moderation = ModerationProtocol.Decode(_moderationChunks); }
        catch (InvalidDataException) { ClearModeration(); }
        catch (IOException) { ClearModeration(); }
        catch (FormatException) { ClearModeration(); }
        finally { _moderationChunks?.Dispose(); _moderationChunks = null; }
        Changed?.Invoke();
    }

    internal void Moderate(bool unban, string id)
    {
        // Requires the same world as the session, a loaded list, and admin rights with changes
        // allowed.
        if (!ReferenceEquals(_sessionWorld, ZNet.World) || Moderation == null || Snapshot?.IsAdmin != true || !Snapshot.AdminChangesAllowed) return;
        if (State == LinkState.LocalHostedWorld)
        { if (_localControl != null && ReferenceEquals(_localControl, _local?.Control)) _localControl.ModerateLocal(unban, id); return; }
        // A remote command also needs _rpc to still be the server peer's connection. It is invoked
        // directly on that connection rather than routed.
        if (State != LinkState.Connected || _rpc?.IsConnected() != true || !ReferenceEquals(_rpc, ZNet.instance?.GetServerPeer()?.m_rpc)) return;
        ZPackage package = new(); package.Write(unban); package.Write(id);
        _rpc.Invoke("HeimKit_Moderate", package);
    }

    public void Dispose()
    {
        // Reset runs in finally so the session is cleared even if unpatching throws.
        if (ReferenceEquals(_current, this)) _current = null;
        _identified?.Unregister("HeimKit_Disabled");
        try { _identification.UnpatchSelf(); }
        finally { Reset(LinkState.NotInWorld); }
    }
}
