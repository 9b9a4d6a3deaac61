/*
 * Times container open, stack and take-all requests and reports how long the reply took, or that
 * none came. Observe, subscribed through routed messages, records each request in _pending keyed
 * by requester, object and operation, and matches each reply against the recipient recorded for
 * it. Tick sweeps once a second to report replies still pending after 2 s and to give up after 30
 * s, and it resets everything when the world changes or no players are joined. Reports go through
 * a DiagnosticBudget that allows few routine entries and more unusual ones, and any exception
 * stops the diagnostics for the current world.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HeimKit.Core.Diagnostics;
using HeimKit.Core.Ownership;
using UnityEngine;

namespace HeimKit.Core.Players
{
    // Timing only; no object names, valuable item details or local paths.
    internal sealed class ObjectInteractionDiagnostics : IDisposable
    {
        /// <summary>
        /// Each request hash and its response hash map to the same operation name, so a reply can
        /// find its request; Reply marks responses.
        /// </summary>
        private static readonly Dictionary<int, Operation> Methods = new Dictionary<int, Operation>
        {
            ["RPC_RequestOpen".GetStableHashCode()] = new Operation("open", false),
            ["RPC_OpenResponse".GetStableHashCode()] = new Operation("open", true),
            ["RPC_RequestStack".GetStableHashCode()] = new Operation("stack", false),
            ["RPC_StackResponse".GetStableHashCode()] = new Operation("stack", true),
            ["RPC_RequestTakeAll".GetStableHashCode()] = new Operation("take_all", false),
            ["RPC_TakeAllResponse".GetStableHashCode()] = new Operation("take_all", true),
        };

        /// <summary>
        /// Keyed by requester session, target object and operation name; at most 128 entries,
        /// enforced in Observe.
        /// </summary>
        private readonly Dictionary<(long Requester, ZDOID Target, string Operation), Pending> _pending =
            new Dictionary<(long, ZDOID, string), Pending>();
        /// <summary>
        /// Reusable buffer for expired keys, because entries cannot be removed while the dictionary
        /// is being enumerated.
        /// </summary>
        private readonly List<(long Requester, ZDOID Target, string Operation)> _expired =
            new List<(long, ZDOID, string)>();
        private readonly DiagnosticBudget _budget = new DiagnosticBudget();
        private readonly IPlayerPresence _presence;
        private readonly PlayerRoutedMessages _messages;
        private readonly ManualLogSource _log;
        private IDisposable _subscription;
        private ZDOMan _world;
        private float _nextSweep;
        private bool _failed;

        internal ObjectInteractionDiagnostics(IPlayerPresence presence, PlayerRoutedMessages messages,
            ManualLogSource log)
        {
            _presence = presence;
            _messages = messages;
            _log = log;
        }

        internal void Tick(float now)
        {
            try
            {
                if (!ReferenceEquals(ZDOMan.instance, _world))
                {
                    Dispose();
                    _world = ZDOMan.instance;
                    _failed = false;
                }
                // Unsubscribes when failed, worldless or without joined players; the next eligible
                // tick subscribes again.
                if (_failed || _world == null || _presence.HasJoinedPlayers != true)
                {
                    if (_subscription != null) Dispose();
                    return;
                }
                _subscription ??= _messages.Subscribe(Observe, Fail);
                // Sweeps at most once a second, and not at all while nothing is pending.
                if (_pending.Count == 0 || now < _nextSweep) return;
                _nextSweep = now + 1f;
                // Uses realtimeSinceStartup instead of now, because Observe stamps entries with
                // that clock.
                float realtime = Time.realtimeSinceStartup;
                _expired.Clear();
                foreach (var item in _pending)
                {
                    var p = item.Value;
                    float elapsed = realtime - p.First;
                    // With First = 100: at realtime 102.5 the entry is reported once as
                    // awaiting_reply; at 131 it is dropped and reported as no_reply_observed.
                    if (elapsed >= 30f)
                    {
                        _expired.Add(item.Key);
                        continue;
                    }
                    // A slow reply is reported only for a remote recipient: neither this session
                    // nor 0.
                    if (elapsed >= 2f && !p.ReportedWait &&
                        p.Recipient != ZDOMan.GetSessionID() && p.Recipient != 0)
                    {
                        p.ReportedWait = true;
                        Report(item.Key, p, "awaiting_reply", realtime);
                    }
                }
                foreach (var key in _expired)
                {
                    var p = _pending[key];
                    _pending.Remove(key);
                    Report(key, p, "no_reply_observed", realtime);
                }
            }
            catch (Exception error) { Fail(error); }
        }

        private void Observe(ZRpc rpc, ZPackage packet)
        {
            RoutedPacketHeader header;
            try { header = ZdoPackets.Header(packet); }
            catch (Exception) { return; }
            if (header.Target.IsNone() || !Methods.TryGetValue(header.Method, out var operation)) return;
            var peer = PlayerPeerLookup.Ready(_presence.Peers, rpc);
            if (peer == null || header.Sender != peer.m_uid) return;
            // A reply carries 1 byte and a request 8; the rest of the package after the header
            // must be exactly an int equal to that count plus that many bytes, or the message is
            // ignored.
            int expected = operation.Reply ? 1 : 8;
            // Exact legacy envelopes only: routing is unchanged.
            if (packet.Size() - header.End != 4 + expected) return;
            packet.SetPos(header.End);
            if (packet.ReadInt() != expected) return;

            float now = Time.realtimeSinceStartup;
            // For a reply the requester is the header's TargetPeer, so its key matches the key the
            // request stored under its Sender.
            var key = (operation.Reply ? header.TargetPeer : header.Sender, header.Target, operation.Name);
            if (operation.Reply)
            {
                byte value = packet.ReadByte();
                // Only 0 or 1 is accepted, and only from the recipient recorded for the request;
                // anything else leaves the request pending.
                if (value > 1 || !_pending.TryGetValue(key, out var pending) ||
                    pending.Recipient != header.Sender) return;
                _pending.Remove(key);
                Report(key, pending, value == 1 ? "granted" : "denied", now);
                return;
            }
            if (_pending.TryGetValue(key, out var active))
            {
                // A repeat to the same recipient only increases the attempt count and moves Last
                // forward, so the timing still runs from the first request.
                if (active.Recipient == header.TargetPeer)
                {
                    active.Attempts++;
                    active.Last = now;
                    return;
                }
                // A changed owner is reported separately from a repeated request.
                _pending.Remove(key);
                Report(key, active, "retry_changed_recipient", now);
            }
            // When 128 requests are pending, new keys are dropped, but existing entries still take
            // retries and replies.
            if (_pending.Count >= 128) return;
            // Owner and position are captured at request time, so the report can compare them with
            // the owner at report time.
            var zdo = _world?.GetZDO(header.Target);
            _pending[key] = new Pending
            {
                Recipient = header.TargetPeer,
                Owner = zdo?.GetOwner(),
                Position = zdo?.GetPosition(),
                First = now,
                Last = now,
                Attempts = 1
            };
        }

        private void Report((long Requester, ZDOID Target, string Operation) key, Pending p, string result, float now)
        {
            // Also covers dedicated-server diagnostics for an operation handled by their own client.
            if ((p.Recipient == ZDOMan.GetSessionID() || p.Recipient == 0) &&
                result == "no_reply_observed") result = "local_or_broadcast_reply_unobserved";
            // Routine means one attempt, sent to the owner of the object, and either an unobserved
            // local or broadcast reply or a grant within 1 s; e.g. granted 0.4 s after one request
            // to the owner is routine, but 1.5 s is an incident.
            bool routine = p.Attempts == 1 && p.Owner == p.Recipient &&
                ((result == "local_or_broadcast_reply_unobserved") ||
                 (result == "granted" && now - p.First < 1f));
            // Routine reports get a budget of 3 and incidents 24, each in its own bucket, so
            // routine noise cannot use up the incident allowance.
            if (!DiagnosticLog.DebugAvailable(_log, "HeimKit", false, 1) ||
                !_budget.Reserve(now, routine ? "routine" : "incident",
                    routine ? 3 : 24, false))
                return;
            DiagnosticLog.Write(_log, "HeimKit", new LogTopic("interaction"),
                key.Operation + " " + result + " for object " + key.Target, (LogField[])
                [
                    ("requester", key.Requester), DiagnosticLog.FieldAlways("recipient", p.Recipient),
                    DiagnosticLog.FieldAlways("owner_at_request", p.Owner),
                    ("position", p.Position),
                    DiagnosticLog.FieldAlways("owner_at_sample", _world?.GetZDO(key.Target)?.GetOwner()),
                    ("attempts", p.Attempts), DiagnosticLog.FieldAlways("since_first_ms", (long)((now - p.First) * 1000f)),
                    DiagnosticLog.FieldAlways("since_last_ms", (long)((now - p.Last) * 1000f))
                ], LogLevel.Debug);
        }

        private void Fail(Exception error)
        {
            // Set before Dispose, so Tick stays idle until ZDOMan changes and clears it.
            _failed = true;
            Dispose();
            DiagnosticLog.Write(_log, "HeimKit", new LogTopic("interaction"),
                "Object interaction diagnostics stopped for this world.", default,
                LogLevel.Warning, false, error);
        }

        /// <summary>
        /// Leaves _failed and _world alone, so a failed world stays stopped and a world change is
        /// still detected.
        /// </summary>
        public void Dispose()
        {
            _subscription?.Dispose();
            _subscription = null;
            _pending.Clear();
            _expired.Clear();
            _nextSweep = 0f;
            _budget.Reset();
        }

        private readonly struct Operation
        {
            internal readonly string Name;
            internal readonly bool Reply;
            internal Operation(string name, bool reply) { Name = name; Reply = reply; }
        }

        /// <summary>
        /// A mutable class, so retries and wait flags update the stored entry through the
        /// dictionary lookup.
        /// </summary>
        private sealed class Pending
        {
            internal long Recipient;
            internal long? Owner;
            internal Vector3? Position;
            internal float First, Last;
            internal int Attempts;
            internal bool ReportedWait;
        }
    }
}
