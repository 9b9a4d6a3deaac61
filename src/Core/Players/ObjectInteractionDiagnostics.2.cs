/*
 * Matches the open, stack and take-all requests that players send with the replies that come back,
 * and logs each outcome as debug diagnostics. Observe records a request under requester, object
 * and operation. A matching reply from the chosen recipient removes that entry with a granted or
 * denied report. Tick subscribes to routed messages, then once a second sweeps the waiting
 * requests: a slow reply is reported once at two seconds, and the request is given up at thirty.
 * All ages use realtimeSinceStartup, and a failure stops the diagnostics until a new world
 * instance appears.
 */
namespace HeimKit.Core.Players;

using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HeimKit.Core.Diagnostics;
using HeimKit.Core.Ownership;
using HeimKit.Core.World;
using UnityEngine;

/// <summary>Bounded correlation for native player-object requests and their replies.</summary>
internal sealed class ObjectInteractionDiagnostics : IDisposable
{
    private readonly struct Operation(string name, bool reply)
    {
        internal readonly string Name = name;
        internal readonly bool Reply = reply;
    }
    private sealed class Pending
    {
        internal long Recipient;
        internal long? Owner;
        internal Vector3? Position;
        internal float First;
        internal float Last;
        internal int Attempts;
        internal bool ReportedWait;
    }
    /// <summary>
    /// A request and its reply share an operation name, so the reply finds the request's entry.
    /// Reply selects the payload size and which header field names the requester.
    /// </summary>
    private static readonly Dictionary<int, Operation> Methods = new()
    {
        ["RPC_RequestOpen".GetStableHashCode()] = new("open", false),
        ["RPC_OpenResponse".GetStableHashCode()] = new("open", true),
        ["RPC_RequestStack".GetStableHashCode()] = new("stack", false),
        ["RPC_StackResponse".GetStableHashCode()] = new("stack", true),
        ["RPC_RequestTakeAll".GetStableHashCode()] = new("take_all", false),
        ["RPC_TakeAllResponse".GetStableHashCode()] = new("take_all", true),
    };
    /// <summary>
    /// Keyed by requester, object and operation name, and holding at most 128 entries.
    /// </summary>
    private readonly Dictionary<(long, ZDOID, string), Pending> _pending = new();
    private readonly List<(long, ZDOID, string)> _expired = new();
    private readonly IPlayerPresence _presence;
    private readonly PlayerRoutedMessages _messages;
    private readonly ManualLogSource? _log;
    private readonly DiagnosticBudget _budget = new();
    private IDisposable? _subscription;
    private ZDOMan? _world;
    private float _nextSweep;
    private bool _failed;

    internal ObjectInteractionDiagnostics(IPlayerPresence presence, PlayerRoutedMessages messages, ManualLogSource? log) { _presence = presence; _messages = messages; _log = log; }

    internal void Tick(float now)
    {
        try
        {
            if (!ReferenceEquals(ZDOMan.instance, _world)) { Dispose(); _world = ZDOMan.instance; _failed = false; }
            if (_failed || _world is null || _presence.HasJoinedPlayers != true) { if (_subscription is not null) Dispose(); return; }
            _subscription ??= _messages.Subscribe(Observe, Fail);
            // Sweeps run at most once per second, and only while entries are waiting.
            if (_pending.Count == 0 || now < _nextSweep) return;
            _nextSweep = now + 1f;
            // Ages use the same real-time clock as Observe, not the tick time passed in.
            float seconds = Time.realtimeSinceStartup;
            _expired.Clear();
            foreach (var item in _pending)
            {
                var p = item.Value;
                float age = seconds - p.First;
                // Entries 30 seconds old expire, and their keys are gathered first because the
                // dictionary cannot change during enumeration. Between 2 and 30 seconds, a request
                // to a remote recipient gets one awaiting_reply report. Recipients equal to the
                // local session id or 0 get none.
                if (age >= 30f) _expired.Add(item.Key);
                else if (age >= 2f && !p.ReportedWait && p.Recipient != ZDOMan.GetSessionID() && p.Recipient != 0)
                {
                    p.ReportedWait = true; Report(item.Key, p, "awaiting_reply", seconds);
                }
            }
            foreach (var key in _expired)
            {
                var p = _pending[key];
                _pending.Remove(key);
                Report(key, p, "no_reply_observed", seconds);
            }
        }
        catch (Exception error) { Fail(error); }
    }

    private void Observe(ZRpc rpc, ZPackage packet)
    {
        HeimKit.Core.Ownership.RoutedPacketHeader header;
        try { header = HeimKit.Core.Ownership.ZdoPackets.Header(packet); } catch (Exception) { return; }
        if (header.Target.IsNone() || !Methods.TryGetValue(header.Method, out var operation)) return;
        var peer = PlayerPeerLookup.Ready(_presence.Peers, rpc);
        // The header sender must be the peer the message actually came from.
        if (peer is null || header.Sender != peer.m_uid) return;
        int expected = operation.Reply ? 1 : 8;
        // After the header there must be exactly a 4-byte int equal to the expected size, followed
        // by that many bytes: 1 for a reply, 8 for a request. A request with 12 bytes past the
        // header passes; one with 13 does not.
        if (packet.Size() - header.End != 4 + expected) return;
        packet.SetPos(header.End);
        if (packet.ReadInt() != expected) return;

        float now = UnityEngine.Time.realtimeSinceStartup;
        // A reply is keyed by its target peer, which is the requester, and a request by its
        // sender, so both reach the same entry.
        var key = (operation.Reply ? header.TargetPeer : header.Sender, header.Target, operation.Name);
        if (operation.Reply)
        {
            byte granted = packet.ReadByte();
            // Only a reply of 0 or 1 from the recipient the request was sent to closes the entry.
            if (granted > 1 || !_pending.TryGetValue(key, out var same) || same.Recipient != header.Sender) return;
            _pending.Remove(key); Report(key, same, granted == 0 ? "denied" : "granted", now); return;
        }
        if (_pending.TryGetValue(key, out var existing))
        {
            // A resend to the same recipient counts as another attempt. A resend to a new
            // recipient closes the old entry with its own report and starts a fresh one.
            if (existing.Recipient == header.TargetPeer) { existing.Attempts++; existing.Last = now; return; }
            _pending.Remove(key); Report(key, existing, "retry_changed_recipient", now);
        }
        // New requests beyond 128 entries are not tracked.
        if (_pending.Count >= 128) return;
        var o = _world?.GetZDO(header.Target);
        // Owner and position at request time are null when the object is not in the local world.
        _pending.Add(key, new Pending { Recipient = header.TargetPeer, Owner = o?.GetOwner(), Position = o?.GetPosition(), First = now, Last = now, Attempts = 1 });
    }

    private void Report((long, ZDOID, string) key, Pending p, string result, float now)
    {
        // Unanswered requests sent to the local session or to 0 get their own label.
        if ((p.Recipient == ZDOMan.GetSessionID() || p.Recipient == 0) && result == "no_reply_observed") result = "local_or_broadcast_reply_unobserved";
        // A report is routine when there was one attempt to the object's owner and the request was
        // either granted within a second or was local or broadcast with no reply seen. Routine and
        // incident reports reserve from separate budget categories, given 3 and 24.
        bool routine = p.Attempts == 1 && p.Owner is { } owner && owner == p.Recipient && (result == "local_or_broadcast_reply_unobserved" || result == "granted" && now - p.First < 1f);
        if (!DiagnosticLog.DebugAvailable(_log, "HeimKit", false) || !_budget.Reserve(now, routine ? "routine" : "incident", routine ? 3 : 24)) return;
        DiagnosticLog.Write(_log, "HeimKit", new LogTopic("interaction"), $"{key.Item3} {result} for object {key.Item2}", ("requester", key.Item1), DiagnosticLog.FieldAlways("recipient", p.Recipient), DiagnosticLog.FieldAlways("owner_at_request", p.Owner), ("position", p.Position), DiagnosticLog.FieldAlways("owner_at_sample", _world?.GetZDO(key.Item2)?.GetOwner()), ("attempts", p.Attempts), DiagnosticLog.FieldAlways("since_first_ms", (long)((now - p.First) * 1000f)), DiagnosticLog.FieldAlways("since_last_ms", (long)((now - p.Last) * 1000f)));
    }

    private void Fail(Exception error)
    {
        // _failed keeps Tick from resubscribing until a world change clears it.
        _failed = true; Dispose();
        DiagnosticLog.Write(_log, "HeimKit", new LogTopic("interaction"), "Object interaction diagnostics stopped for this world.", default, LogLevel.Warning, exception: error);
    }
    public void Dispose() { _subscription?.Dispose(); _subscription = null; _pending.Clear(); _expired.Clear(); _nextSweep = 0; _budget.Reset(); }
}
