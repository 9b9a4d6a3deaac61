/*
 * Runs the server side of a settings and moderation control channel for connected clients and,
 * optionally, the local host. Observe only filters routed packets and queues them. Tick, at most
 * once a second, drains that queue, keeps the client table keyed by ZRpc, finishes deferred switch
 * changes and compares cached module state with live config to set _dirty and bump _revision. It
 * then pushes state snapshots and a ban/history roster. A separate Harmony postfix on new
 * connections lets peers identify themselves before routed traffic starts. A change of net, world
 * manager or world UID tears everything down through Reset.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using HeimKit.Configuration;
using HeimKit.Core.Control.Models;
using HeimKit.Core.Diagnostics;
using HeimKit.Core.Lifecycle;
using HeimKit.Core.Native;
using HeimKit.Core.Ownership;
using HeimKit.Core.Players;
using HeimKit.Core.Scheduling;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

namespace HeimKit.Core.Control.Server
{
    internal sealed class ControlServer : IDisposable
    {
        /// <summary>
        /// Routed packets carry their method as a hash, so Observe compares header.Method against
        /// these two precomputed values.
        /// </summary>
        private static readonly int HelloHash = "HeimKit_Hello".GetStableHashCode();
        private static readonly int SetHash = "HeimKit_Set".GetStableHashCode();
        private readonly ControlSettings _settings;
        /// <summary>
        /// When supplied, this enables the local client, and it is invoked again on every local
        /// read, set and moderation check to gate access.
        /// </summary>
        private readonly Func<bool> _localAccess;
        /// <summary>
        /// Exists only when local access was supplied; it has no peer and is always treated as
        /// admin.
        /// </summary>
        private readonly Client? _localClient;
        private readonly ModuleHost _host;
        private readonly PlayerServices _players;
        private readonly ManualLogSource _log;
        private readonly string _version;
        private readonly GameVersionCompatibility _compatibility;
        private readonly string _gameVersion;
        /// <summary>
        /// Clients keyed by the connection they arrived on; Hello stops adding at 256 entries.
        /// </summary>
        private readonly Dictionary<ZRpc, Client> _clients = new();
        /// <summary>
        /// Observe fills this queue and Process drains it; Observe drops packets once 64 are
        /// waiting.
        /// </summary>
        private readonly Queue<Request> _queue = new(64);
        /// <summary>
        /// Scratch list that collects dead connections, so they are removed after the dictionary
        /// loop ends rather than during it.
        /// </summary>
        private readonly List<ZRpc> _departed = new();
        private readonly List<Module> _modules = new();
        /// <summary>
        /// Separate throttles for malformed packets and for non-admin requests, each used by Warn.
        /// </summary>
        private readonly WarningIncident _malformed = new();
        private readonly WarningIncident _denied = new();
        private readonly ServerDiagnosticsControls _diagnostics;
        /// <summary>
        /// Routed-message subscription; null means not subscribed, and Reset disposes and clears
        /// it.
        /// </summary>
        private IDisposable? _lease;
        /// <summary>
        /// The last seen world manager, net and world UID are compared every tick, and any change
        /// triggers Reset; _next is the earliest time the next Tick may run.
        /// </summary>
        private ZDOMan? _world; private ZNet? _net; private long _worldUid; private float _next;
        /// <summary>
        /// _bans is the ban list the current roster was built from; the history revision starts at
        /// -1 so the first CurrentRoster call normally rebuilds.
        /// </summary>
        private string[] _bans = Array.Empty<string>(); private long _historyRevision = -1;
        private ModerationRow[] _roster = Array.Empty<ModerationRow>();
        /// <summary>
        /// Encoded form of _roster, built lazily and dropped whenever the roster is rebuilt.
        /// </summary>
        private byte[]? _encodedRoster;
        /// <summary>
        /// _dirty means clients on the current protocol need a fresh snapshot; RefreshCatalog bumps
        /// _revision once for each call that ends dirty.
        /// </summary>
        private bool _stopped; private bool _dirty; private bool _lastChangesAllowed; private long _revision;
        /// <summary>
        /// Static link that lets the static Harmony postfix reach the live instance; Dispose clears
        /// it only if it still points here.
        /// </summary>
        private static ControlServer? _identification;
        private Harmony? _identificationHooks;

        /// <summary>
        /// Patches ZNet.OnNewConnection with a postfix and publishes this instance only after the
        /// patch succeeds; on failure it removes patches made under this Harmony id and rethrows.
        /// </summary>
        internal void InstallIdentification()
        {
            var original = AccessTools.Method(typeof(ZNet), nameof(ZNet.OnNewConnection),
                new[] { typeof(ZNetPeer) });
            var hook = new Harmony("heimkit.client_identification.server");
            try
            {
                hook.Patch(original, postfix: new HarmonyMethod(typeof(ControlServer),
                    nameof(RegisterIdentification)));
                _identificationHooks = hook;
                _identification = this;
            }
            catch
            {
                hook.UnpatchSelf();
                throw;
            }
        }

        /// <summary>
        /// Runs after every new connection and registers a per-peer identify handler; the lambda
        /// rechecks the static field because the instance may be disposed before the message
        /// arrives.
        /// </summary>
        private static void RegisterIdentification(ZNetPeer peer)
        {
            if (_identification is not null)
                peer.m_rpc.Register<ZPackage>("HeimKit_Identify", (rpc, payload) => _identification?.Identify(peer, rpc, payload));
        }

        /// <summary>
        /// Accepts a hello only on the peer's own rpc, from a ready peer, with a readable payload.
        /// When enabled it confirms the peer and whether its protocol matches; otherwise it answers
        /// with this server's version on HeimKit_Disabled. The handler is unregistered only after a
        /// valid hello, so rejected messages leave it in place.
        /// </summary>
        private void Identify(ZNetPeer peer, ZRpc rpc, ZPackage payload)
        {
            if (_stopped || !ReferenceEquals(peer.m_rpc, rpc) || !peer.IsReady() ||
                !ControlProtocol.TryReadHello(payload, out var hello))
                return;
            if (_settings.Enabled.Value)
                _players.Connections.ConfirmHeimKit(peer, hello.Version, hello.Protocol == ControlProtocol.Version);
            else
                rpc.Invoke("HeimKit_Disabled", ControlProtocol.WriteHello(_version));
            rpc.Unregister("HeimKit_Identify");
        }

        internal bool DetectsClients => !_stopped && _settings.Enabled.Value;

        /// <summary>
        /// Builds one Module per host module that exposes switches. A module without
        /// IModuleSwitches is skipped even if it has numeric settings. The last SwitchDefinition
        /// argument is true only for a module's first switch.
        /// </summary>
        internal ControlServer(ControlSettings settings, ModuleHost host, PlayerServices players,
            ManualLogSource log, string version, GameVersionCompatibility compatibility, string gameVersion,
            Func<bool>? localAccess = null)
        {
            _settings = settings;
            _host = host;
            _players = players;
            _log = log;
            _version = version;
            _compatibility = compatibility;
            _gameVersion = gameVersion;
            _localAccess = localAccess;
            if (localAccess is not null)
                _localClient = new Client { IsLocal = true, Admin = true };
            // Diagnostics switches live in the same config file as the Enabled setting.
            _diagnostics = new ServerDiagnosticsControls(settings.Enabled.ConfigFile);
            foreach (var module in host.Modules)
            {
                if (module is not IModuleSwitches switches) continue;
                var definition = new Module { Server = module };
                foreach (var binding in switches.Switches)
                {
                    var entry = binding.Entry;
                    // Strips restart and reload hints from the config description, because the
                    // control UI applies changes itself.
                    var text = entry.Description.Description
                        .Replace("File edits require a restart.", "")
                        .Replace("HeimKit Settings applies changes live.", "")
                        .Replace("Restart after edits.", "")
                        .Replace("Reloads during play.", "")
                        .Trim();
                    // Live-applied switches are debug-logging toggles, so they get this fixed text
                    // instead of their config description.
                    if (binding.ApplyLive)
                        text = "Enable this feature's server debug logging. Global DebugMode can still enable logging when this is off. Server suppression and log filters still apply.";
                    // Descriptions are capped at 200 characters before they go into snapshots.
                    if (text.Length > 200)
                        text = text.Substring(0, 200);
                    definition.Entries.Add(new Entry { Binding = binding,
                        Definition = new SwitchDefinition(module.Name, entry.Definition.Key,
                            binding.Label, text, definition.Entries.Count == 0) });
                }
                if (module is IModuleNumericSettings numeric)
                    foreach (var setting in numeric.NumericSettings)
                        definition.Numbers.Add(new NumericEntry(module.Name, setting));
                _modules.Add(definition);
            }
        }

        /// <summary>
        /// Subscription callback that only filters and enqueues, leaving all other state to
        /// Process. Packets with an unknown method or a bad header are dropped silently. A bad
        /// payload from a valid peer is queued as default (null Peer), so Process logs it as
        /// malformed.
        /// </summary>
        private void Observe(ZRpc rpc, ZPackage packet)
        {
            if (!IncomingPackets.TryHeader(packet, out var header, out var error) ||
                error is not null || (header.Method != HelloHash && header.Method != SetHash))
                return;
            // Drops when the queue is full, when the packet targets an object rather than a peer,
            // or when it is addressed to another peer.
            if (_queue.Count >= 64 || !header.Target.IsNone() || header.TargetPeer != ZNet.GetUID())
                return;
            var peer = PlayerPeerLookup.Ready(_players.Presence.Peers, rpc);
            // The header's claimed sender must be the ready peer that owns the connection the
            // packet arrived on.
            if (peer is null || peer.m_uid != header.Sender) return;
            if (!ControlProtocol.TryReadRoutedPayload(packet, header.End, out var payload))
            { _queue.Enqueue(default); return; }
            if (header.Method == HelloHash && ControlProtocol.TryReadHello(payload, out var hello))
            { _queue.Enqueue(new Request(peer, hello.Protocol, 0, null, null, false, hello.Version)); return; }
            if (header.Method == SetHash && ControlProtocol.TryReadSet(payload, out var set))
            { _queue.Enqueue(new Request(peer, 0, set.Id, set.Module, set.Key, set.Value)); return; }
            // Numeric set is tried only after the boolean set read fails on the same payload.
            if (header.Method == SetHash && ControlProtocol.TryReadNumericSet(payload, out var numeric))
            { _queue.Enqueue(new Request(peer, 0, numeric.Id, numeric.Module, numeric.Key, false, null, numeric.Value)); return; }
            _queue.Enqueue(default);
        }

        /// <summary>
        /// Throttles to one pass per second: a tick at 10.2 sets _next to 11.2, so ticks at 10.5
        /// and 11.0 return early. Any exception from Process stops the server through Fail.
        /// </summary>
        internal void Tick(float now)
        {
            if (_stopped || now < _next) return;
            _next = now + 1f;
            using var _ = PerformanceStages.Measure("HeimKit", "control");
            try { Process(now); } catch (Exception ex) { Fail(ex); }
        }

        private void Process(float now)
        {
            var net = ZNet.instance;
            // World UID reads as 0 when either the net or the world manager is missing.
            var uid = net == null || ZDOMan.instance is null ? 0 : net.GetWorldUID();
            if (!ReferenceEquals(_world, ZDOMan.instance) || !ReferenceEquals(_net, net) || _worldUid != uid)
            { Reset(); _net = net; _world = ZDOMan.instance; _worldUid = uid; }
            // While disabled, every ready client is told so on each pass, which is about once a
            // second. A false joined-players state also drops the subscription; null is handled
            // below.
            if (net == null || !_settings.Enabled.Value || _players.Presence.HasJoinedPlayers == false)
            {
                if (!_settings.Enabled.Value)
                    foreach (var client in _clients.Values)
                        if (Ready(client.Peer))
                            client.Peer.m_rpc.Invoke("HeimKit_Disabled", ControlProtocol.WriteHello(_version));
                if (_lease is not null) Reset();
                return;
            }
            // Subscribes only once players are known to have joined.
            if (_players.Presence.HasJoinedPlayers == true && _lease is null)
                _lease = _players.RoutedMessages.Subscribe(Observe, Fail);
            // A null joined-players state means unknown, so nothing is processed until it settles.
            if (_lease is null || _players.Presence.HasJoinedPlayers is null) return;
            // Admin status is re-read for each live client, and a change forces a fresh snapshot
            // to that client.
            foreach (var pair in _clients)
            {
                var client = pair.Value;
                if (!Ready(client.Peer)) { _departed.Add(pair.Key); continue; }
                var admin = IsAdmin(client.Peer);
                if (client.Admin != admin) { client.Admin = admin; client.Refresh = true; }
            }
            // The moderation handler is unregistered before the client is forgotten, so a reused
            // rpc starts clean.
            foreach (var rpc in _departed) { rpc.Unregister("HeimKit_Moderate"); _clients.Remove(rpc); }
            _departed.Clear();
            // Deferred changes are polled before new requests, so a finished hold frees its module
            // for requests queued this tick.
            foreach (var module in _modules) Complete(module, now);
            while (_queue.Count != 0)
            {
                var item = _queue.Dequeue();
                if (item.Peer is null) { Warn(now, _malformed, "Rejected an invalid control package."); continue; }
                if (!Ready(item.Peer)) continue;
                // Set requests from unknown clients or from clients on another protocol are
                // dropped without a reply.
                if (item.Id == 0) Hello(item);
                else if (_clients.TryGetValue(item.Peer.m_rpc, out var client)
                    && client.Protocol == ControlProtocol.Version)
                    Set(client, item, now);
            }
            // With no clients, the catalog refresh is skipped and _dirty stays as it is.
            if (_clients.Count == 0) return;
            var changesAllowed = _settings.AllowAdminChanges.Value;
            RefreshCatalog(changesAllowed);
            // Both arrays are built at most once per pass, on first need, and shared by every
            // client sent to.
            SwitchState[]? rows = null; NumericSettingState[]? numbers = null;
            foreach (var client in _clients.Values)
                if (client.Refresh || (_dirty && client.Protocol == ControlProtocol.Version))
                {
                    if (!Ready(client.Peer)) continue;
                    client.Refresh = false;
                    var snapshot = new ControlSnapshot { Protocol = ControlProtocol.Version, ServerVersion = _version };
                    // Protocol-mismatched clients receive only the protocol and server version,
                    // not revision, results or settings.
                    var stateOnly = client.Protocol != ControlProtocol.Version;
                    if (!stateOnly)
                    { snapshot.Revision = _revision; snapshot.IsAdmin = client.Admin;
                      snapshot.AdminChangesAllowed = changesAllowed; snapshot.RequestId = client.Id;
                      snapshot.Result = client.Result; snapshot.Switches = rows ??= Snapshot();
                      snapshot.Numbers = numbers ??= NumericSnapshot();
                      }
                    client.Peer.m_rpc.Invoke("HeimKit_State", ControlProtocol.WriteState(snapshot, stateOnly));
                }
            // Runs for every client on every pass; each client's Delivery receives whether it may
            // view moderation and decides what to send.
            foreach (var client in _clients.Values)
                SendModeration(client);
            _dirty = false;
        }

        /// <summary>
        /// Returns null when the caller's revision is current and no reply is waiting. The local
        /// view calls RefreshCatalog with changes allowed, which can itself mark the catalog dirty
        /// on the next remote pass.
        /// </summary>
        internal ControlSnapshot? ReadLocal(float now, long knownRevision)
        {
            if (_stopped || _localClient is null || _localAccess?.Invoke() != true)
                return null;
            foreach (var module in _modules) Complete(module, now);
            RefreshCatalog(true);
            if (knownRevision == _revision && !_localClient.Refresh)
                return null;
            // This method consumes _dirty, so current-protocol remote clients are flagged here to
            // keep Process from skipping them.
            if (_dirty)
                foreach (var client in _clients.Values)
                    if (client.Protocol == ControlProtocol.Version) client.Refresh = true;
            _dirty = false;
            _localClient.Refresh = false;
            return new ControlSnapshot
            {
                Protocol = ControlProtocol.Version, ServerVersion = _version,
                Revision = _revision, IsAdmin = true, AdminChangesAllowed = true,
                RequestId = _localClient.Id, Result = _localClient.Result,
                Switches = Snapshot(), Numbers = NumericSnapshot()
            };
        }

        /// <summary>
        /// Runs the request at once as the local client, without a peer or rate limit. The outcome
        /// is read back as RequestId and Result on the next ReadLocal.
        /// </summary>
        internal bool SetLocal(int id, string module, string key, bool value, double? number, float now)
        {
            if (_stopped || _localClient is null || _localAccess?.Invoke() != true)
                return false;
            Set(_localClient, new Request(null, ControlProtocol.Version, id, module, key, value, null, number), now);
            return true;
        }

        /// <summary>
        /// Compares each cached flag and value with live state and records any difference in
        /// _dirty. The revision bumps whenever the call ends dirty, including when _dirty was
        /// already set, for example by Apply: revision 5 becomes 6.
        /// </summary>
        private void RefreshCatalog(bool changesAllowed)
        {
            _dirty |= changesAllowed != _lastChangesAllowed;
            _lastChangesAllowed = changesAllowed;
            foreach (var module in _modules)
            {
                var active = module.Server.IsActive;
                var allowed = ModuleFailureProtection.MayStart(module.Server.Name);
                _dirty |= active != module.Active || allowed != module.Allowed;
                module.Active = active; module.Allowed = allowed;
                foreach (var entry in module.Entries)
                {
                    var value = entry.Binding.Entry.Value;
                    _dirty |= entry.Value != value;
                    entry.Value = value;
                }
                foreach (var number in module.Numbers)
                {
                    var state = number.Read(module.Server.Name);
                    _dirty |= state.Value != number.State.Value || state.Applies != number.State.Applies;
                    number.State = state;
                }
            }
            if (_dirty) _revision++;
        }

        /// <summary>
        /// A peer counts as ready only if its rpc is connected and the lookup returns this very
        /// peer object for that rpc.
        /// </summary>
        private bool Ready(ZNetPeer peer)
        { return peer.m_rpc.IsConnected() && ReferenceEquals(PlayerPeerLookup.Ready(_players.Presence.Peers, peer.m_rpc), peer); }
        /// <summary>
        /// Admin status comes from the host name of the peer's socket.
        /// </summary>
        private static bool IsAdmin(ZNetPeer peer)
        { return ZNet.instance.IsAdmin(peer.m_rpc.GetSocket().GetHostName()); }

        /// <summary>
        /// Confirms the peer even when the client table is full. A new client gets the moderation
        /// handler once. A repeated hello updates its protocol and forces a snapshot.
        /// </summary>
        private void Hello(Request request)
        {
            var peer = request.Peer!;
            _players.Connections.ConfirmHeimKit(peer, request.ClientVersion, request.Protocol == ControlProtocol.Version);
            if (!_clients.TryGetValue(peer.m_rpc, out var client))
            {
                if (_clients.Count >= 256) return;
                _clients.Add(peer.m_rpc, client = new Client { Peer = peer });
                peer.m_rpc.Register<ZPackage>("HeimKit_Moderate", ReceiveModeration);
            }
            client.Protocol = request.Protocol;
            if (DiagnosticsSettings.VerboseEnabled && DiagnosticLog.DebugAvailable(_log, "HeimKit"))
                DiagnosticLog.Write(_log, "HeimKit", CoreLogTopics.Control,
                    "Accepted client handshake",
                    (LogFields)new (string, object)[] { ("peer", peer.m_uid), ("protocol", request.Protocol) },
                    LogLevel.Debug, true);
            client.Admin = IsAdmin(peer);
            client.Refresh = true;
        }

        /// <summary>
        /// Order matters: refresh admin status, authorize, spend rate budget, then route to
        /// diagnostics, numeric or switch handling. Every path ends with exactly one Reply.
        /// </summary>
        private void Set(Client client, Request request, float now)
        {
            // Admin status is re-read only while admin changes are allowed; otherwise the cached
            // flag feeds Authorize.
            if (!client.IsLocal && _settings.AllowAdminChanges.Value)
                client.Admin = IsAdmin(client.Peer!);
            var denied = client.IsLocal ? SetResult.None
                : ControlRequestRules.Authorize(_settings.AllowAdminChanges.Value, client.Admin);
            if (denied == SetResult.NotAdmin)
                Warn(now, _denied, "Rejected a control request from a player outside the admin list.");
            // Rate budget is spent only by requests that passed authorization, using the client's
            // ten timestamps.
            if (denied == SetResult.None && !ControlRequestRules.Spend(now, client.Requests, ref client.Count, ref client.Next))
                denied = SetResult.RateLimited;
            if (denied != SetResult.None)
            { Reply(client, request.Id, denied); return; }
            // Boolean requests for this module name go to the diagnostics controls; numeric ones
            // with the same name fall through to the module lookup.
            if (request.Module == "Server Diagnostics" && request.Number is null)
            {
                Reply(client, request.Id, _diagnostics.Set(request.Key!, request.Value, DescribeAdmin(client), _log), request.Module, request.Key);
                _dirty = true;
                return;
            }
            // May be null for an unknown module name; the checks below handle that case.
            var module = _modules.Find(m => m.Server.Name == request.Module);
            if (request.Number is double number)
            {
                denied = SetNumber(client, module, request.Key!, number);
                Reply(client, request.Id, denied, request.Module, request.Key);
                return;
            }
            var entry = module?.Entries.Find(e => e.Definition.Key == request.Key);
            // Validate receives whether the switch exists, whether the module may start (true for
            // unknown modules), whether another change is already held for the module (ignored for
            // live switches), the current value and the requested value.
            denied = ControlRequestRules.Validate(entry is not null,
                module is null || ModuleFailureProtection.MayStart(module.Server.Name),
                module?.Change is not null && (entry is null || !entry.Binding.ApplyLive),
                entry?.Binding.Entry.Value == true, request.Value);
            if (denied == SetResult.None && entry is not null && module is not null)
            {
                var pending = new Pending { Client = client, Entry = entry, Id = request.Id, Value = request.Value };
                // A non-live change to an active module that reports itself busy is held instead
                // of applied; Complete polls the hold each tick.
                if (!entry.Binding.ApplyLive && module.Server.IsActive &&
                    module.Server is IModuleIdle idle && !idle.Idle)
                {
                    pending.Hold = new PendingChange(idle, now);
                    module.Change = pending;
                    _dirty = true;
                    denied = SetResult.Pending;
                }
                else denied = Apply(module, pending);
            }
            Reply(client, request.Id, denied, request.Module, request.Key);
        }

        /// <summary>
        /// Looks up the setting by key, refuses modules under failure protection and rejects values
        /// AcceptsWhole refuses. An unchanged boxed value returns Applied without writing or
        /// logging.
        /// </summary>
        private SetResult SetNumber(Client client, Module? module, string key, double value)
        {
            if (module is null) return SetResult.UnknownSwitch;
            var entry = module.Numbers.Find(candidate => candidate.State.Key == key);
            if (entry is null) return SetResult.UnknownSwitch;
            if (!ModuleFailureProtection.MayStart(module.Server.Name))
                return SetResult.Unavailable;
            if (!entry.State.AcceptsWhole(value)) return SetResult.InvalidValue;
            var binding = entry.Binding;
            var before = binding.Entry.BoxedValue;
            var after = binding.Box(value);
            if (Equals(before, after)) return SetResult.Applied;
            // If the write throws, the previous value is restored with saving switched off, and
            // the save flag is put back in finally.
            try { binding.Entry.BoxedValue = after; }
            catch (Exception ex)
            {
                // Restore only local state; deliberately do not write a "reverted" file.
                var configuration = binding.Entry.ConfigFile;
                var save = configuration.SaveOnConfigSet;
                try
                {
                    configuration.SaveOnConfigSet = false;
                    binding.Entry.BoxedValue = before;
                }
                finally { configuration.SaveOnConfigSet = save; }
                DiagnosticLog.Write(_log, module.Server.Name, CoreLogTopics.Control,
                "Could not save the numeric setting.", default, LogLevel.Error, false, ex);
                return SetResult.Failed;
            }
            // Runs only after a successful write and before the change is logged.
            binding.OnChanged?.Invoke();
            DiagnosticLog.Write(_log, "HeimKit", CoreLogTopics.Control, $"{DescribeAdmin(client)} set {module.Server.Name}.{key} to {binding.Value.ToString(CultureInfo.InvariantCulture)}.");
            _dirty = true;
            return SetResult.Applied;
        }

        private NumericSettingState[] NumericSnapshot()
        {
            var rows = new List<NumericSettingState>();
            foreach (var module in _modules)
                foreach (var entry in module.Numbers) rows.Add(entry.State);
            return rows.ToArray();
        }

        /// <summary>
        /// Polls a held change and, when it resolves, clears it, marks the catalog dirty and
        /// replies. The callback re-authorizes at apply time, because the requester may have lost
        /// access or disconnected while waiting.
        /// </summary>
        private void Complete(Module module, float now)
        {
            var change = module.Change;
            if (change is null) return;
            // The hold treats a module as active only while it runs and failure protection allows
            // it.
            var active = module.Server.IsActive && ModuleFailureProtection.MayStart(module.Server.Name);
            var result = change.Hold.Poll(now, active, () =>
            {
                var denied = change.Client.IsLocal
                    ? (_localAccess?.Invoke() == true ? SetResult.None : SetResult.NotAdmin)
                    : ControlRequestRules.Authorize(_settings.AllowAdminChanges.Value,
                        Ready(change.Client.Peer!) && IsAdmin(change.Client.Peer!));
                if (denied != SetResult.None) return denied;
                return Apply(module, change);
            });
            if (result == SetResult.Pending) return;
            module.Change = null; _dirty = true;
            Reply(change.Client, change.Id, result, module.Server.Name, change.Entry.Definition.Key);
        }

        /// <summary>
        /// Live switches are written directly; others go through the host's reapply with a setter
        /// callback. A false reapply returns Failed without logging here.
        /// </summary>
        private SetResult Apply(Module module, Pending change)
        {
            var binding = change.Entry.Binding;
            if (binding.ApplyLive)
            {
                try { binding.Entry.Value = change.Value; }
                catch (Exception ex)
                { DiagnosticLog.Write(_log, module.Server.Name, CoreLogTopics.Control, "Could not apply the admin debug setting.", default, LogLevel.Error, false, ex); return SetResult.Failed; }
            }
            else if (!_host.Reapply(module.Server.Name, () => binding.Entry.Value = change.Value, binding))
                return SetResult.Failed;
            DiagnosticLog.Write(_log, "HeimKit", CoreLogTopics.Control, $"{DescribeAdmin(change.Client)} set {module.Server.Name}.{change.Entry.Definition.Key} to {change.Value}.");
            _dirty = true;
            return SetResult.Applied;
        }

        private static string DescribeAdmin(Client client)
        {
            return client.IsLocal ? "Local host"
                : $"Admin {client.Peer!.m_playerName} ({client.Peer.m_rpc.GetSocket().GetHostName()})";
        }

        /// <summary>
        /// Only the latest result per client is kept, so a reply not yet sent is overwritten by the
        /// next one. Only Pending and Busy outcomes are logged here.
        /// </summary>
        private void Reply(Client client, int id, SetResult result, string? module = null, string? key = null)
        {
            client.Id = id; client.Result = result; client.Refresh = true;
            if (result == SetResult.Pending || result == SetResult.Busy)
                DiagnosticLog.Write(_log, "HeimKit", CoreLogTopics.Control, $"Admin setting {module}.{key} from {DescribeAdmin(client)} (request {id}) is {result}.");
        }
        /// <summary>
        /// Status is worked out only for a module's first switch when it is on or the module is
        /// blocked. For example, on, Active false and Allowed true gives Unavailable:
        /// UnsupportedGameVersion when the game version is unsupported, otherwise
        /// StoppedAfterError. A held value is attached only to the entry being held.
        /// </summary>
        private SwitchState[] Snapshot()
        {
            var rows = new List<SwitchState>();
            foreach (var module in _modules)
                foreach (var entry in module.Entries)
                {
                    var status = SwitchStatus.Off;
                    var reason = UnavailableReason.None;
                    if (entry.Definition.IsModuleSwitch && (entry.Value || !module.Allowed))
                    {
                        status = module.Active && module.Allowed ? SwitchStatus.On : SwitchStatus.Unavailable;
                        if (status == SwitchStatus.Unavailable)
                            reason = !module.Allowed ? UnavailableReason.FailureProtection
                                : !_compatibility.Supports(_gameVersion) ? UnavailableReason.UnsupportedGameVersion
                                : UnavailableReason.StoppedAfterError;
                    }
                    var hold = module.Change;
                    rows.Add(new SwitchState(entry.Definition, entry.Value,
                        ReferenceEquals(hold?.Entry, entry) ? hold!.Value : null, status, reason));
                }
            // Diagnostics rows are appended after the module rows.
            _diagnostics.AddSnapshot(rows);
            return rows.ToArray();
        }

        /// <summary>
        /// Logs at most once every 300 seconds per incident and counts the rest. A log at 100 sets
        /// Next to 400; three hits before then raise Suppressed to 3, and a hit at 401 logs with
        /// that count.
        /// </summary>
        private void Warn(float now, WarningIncident incident, string message)
        {
            if (now < incident.Next)
            {
                incident.Suppressed++;
                return;
            }
            if (incident.Suppressed != 0)
                message += $" Suppressed {incident.Suppressed} similar requests.";
            incident.Next = now + 300;
            incident.Suppressed = 0;
            DiagnosticLog.Write(_log, "HeimKit", CoreLogTopics.Control, message, default, LogLevel.Warning);
        }

        /// <summary>
        /// The subscription is disposed first, and the rest runs in finally so a throwing Dispose
        /// still clears holds, queue and clients. Held requesters get no reply.
        /// </summary>
        private void Reset()
        {
            var lease = _lease; _lease = null;
            try { lease?.Dispose(); }
            finally
            {
                foreach (var module in _modules)
                {
                    var hold = module.Change?.Hold; module.Change = null;
                    if (hold is not null)
                        ModuleCleanup.Run(_log, "HeimKit", hold.Dispose);
                }
                _queue.Clear();
                foreach (var rpc in _clients.Keys) rpc.Unregister("HeimKit_Moderate");
                _clients.Clear(); _departed.Clear();
            }
        }
        /// <summary>
        /// Runs once; _stopped is set before Dispose so later ticks and callbacks return early.
        /// </summary>
        private void Fail(Exception error)
        { if (_stopped) return; _stopped = true; ModuleCleanup.Run(_log, "HeimKit", Dispose); DiagnosticLog.Write(_log, "HeimKit", CoreLogTopics.Control, "HeimKit Settings server controls stopped after an error.", default, LogLevel.Error, false, error); }
        /// <summary>
        /// Unpatching runs inside try so Reset still happens if it throws.
        /// </summary>
        public void Dispose()
        {
            _stopped = true;
            if (ReferenceEquals(_identification, this)) _identification = null;
            try { _identificationHooks?.UnpatchSelf(); }
            finally { Reset(); }
        }

        /// <summary>
        /// Rebuilds when the history revision or the ban list changes. Rows are sorted by group,
        /// then name ignoring case, then id ordinally, and the encoded cache is dropped.
        /// </summary>
        private ModerationRow[] CurrentRoster()
        {
            var banned = ZNet.instance.Banned;
            if (_historyRevision != _players.History.Revision || !banned.SequenceEqual(_bans))
            {
                _bans = banned.ToArray();
                _roster = _players.History.Rows()
                    .Concat(_bans.Select(id => new ModerationRow(RosterGroup.Banned, id, "")))
                    .OrderBy(row => row.Group).ThenBy(row => row.Name, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(row => row.Id, StringComparer.Ordinal)
                    .ToArray();
                _historyRevision = _players.History.Revision;
                _encodedRoster = null;
            }
            return _roster;
        }

        /// <summary>
        /// The local client depends only on local access. A remote client needs no local access to
        /// be configured, the same dedicated net and world UID as the last pass, a loaded world,
        /// the feature enabled, the current protocol, and a ready admin peer.
        /// </summary>
        private bool CanView(Client client)
        {
            if (_stopped) return false;
            return client.IsLocal ? _localAccess?.Invoke() == true
                : _localAccess is null && ReferenceEquals(_net, ZNet.instance) && _net != null &&
                    _net.IsDedicated() && ZNet.World != null && _net.GetWorldUID() == _worldUid &&
                    _settings.Enabled.Value && client.Protocol == ControlProtocol.Version &&
                    Ready(client.Peer!) && IsAdmin(client.Peer!);
        }

        /// <summary>
        /// Encodes once per roster build and reuses the bytes until CurrentRoster clears them.
        /// </summary>
        private byte[] CurrentModerationBytes()
        {
            var roster = CurrentRoster();
            return _encodedRoster ??= ModerationProtocol.Encode(roster);
        }

        /// <summary>
        /// Passes the encoder as a callback rather than bytes, so Delivery receives a way to build
        /// the packet instead of a ready one.
        /// </summary>
        private void SendModeration(Client client)
        {
            client.Delivery.Send(client.Admin && CanView(client),
                CurrentModerationBytes, packet => client.Peer!.m_rpc.Invoke("HeimKit_Moderation", packet));
        }

        internal ModerationRow[]? ReadLocalModeration()
        {
            if (_localClient is null || !CanView(_localClient))
                return null;
            return CurrentRoster();
        }

        internal void ModerateLocal(bool unban, string id)
        {
            if (_localClient is not null)
                Moderate(_localClient, unban, id);
        }

        /// <summary>
        /// Accepts only from a known viewable client while changes are allowed, with a payload of 2
        /// to 16384 bytes. The payload must decode to exactly a bool and a string with nothing left
        /// over.
        /// </summary>
        private void ReceiveModeration(ZRpc rpc, ZPackage packet)
        {
            if (!_clients.TryGetValue(rpc, out var client) || !CanView(client) ||
                !_settings.AllowAdminChanges.Value || packet.Size() > 16384 ||
                packet.Size() < 2)
                return;
            // Uses the same timestamp array as settings requests, so moderation and settings share
            // one rate budget.
            if (!ControlRequestRules.Spend(Time.unscaledTime, client.Requests, ref client.Count, ref client.Next))
                return;
            bool unban;
            string id;
            try
            {
                unban = packet.ReadBool();
                id = packet.ReadString();
                if (packet.GetPos() != packet.Size()) return;
            }
            catch (IOException) { return; } catch (FormatException) { return; }
            Moderate(client, unban, id);
        }

        /// <summary>
        /// Remote clients also need admin changes allowed; the local host does not. Unbanning
        /// requires a present ban, and banning requires a history entry that may be banned and no
        /// existing ban. Bans go straight into the private banned list.
        /// </summary>
        private void Moderate(Client client, bool unban, string id)
        {
            if (!CanView(client) || !client.IsLocal && !_settings.AllowAdminChanges.Value)
                return;
            var net = ZNet.instance;
            if (unban)
            {
                if (!net.Banned.Contains(id)) return;
                net.Unban(id);
            }
            else
            {
                if (!_players.History.CanBan(id) || net.Banned.Contains(id)) return;
                NativeAccess.Field<ZNet, SyncedList>("m_bannedList").Invoke(net).Add(id);
            }
            DiagnosticLog.Write(_log, "HeimKit", CoreLogTopics.Control,
                DescribeAdmin(client) + (unban ? " removed ban " : " submitted ban ") +
                    PlayerConnectionNotices.CleanName(id) + ".");
        }

        /// <summary>
        /// Per-connection state: Id and Result hold the last reply; Count, Next and Requests are
        /// the rate-limit state handed to Spend.
        /// </summary>
        private sealed class Client
        {
            internal ZNetPeer? Peer;
            internal bool IsLocal;
            internal int Protocol;
            internal int Id;
            internal SetResult Result;
            internal bool Admin;
            internal bool Refresh;
            internal int Count;
            internal int Next;
            internal readonly ModerationDelivery Delivery = new();
            internal readonly float[] Requests = new float[10];
        }
        /// <summary>
        /// Active and Allowed cache the last values RefreshCatalog saw; Change holds at most one
        /// deferred switch change.
        /// </summary>
        private sealed class Module
        {
            internal IServerModule Server = null!;
            internal bool Active, Allowed;
            internal Pending? Change;
            internal readonly List<Entry> Entries = new();
            internal readonly List<NumericEntry> Numbers = new();
        }
        private sealed class Entry
        {
            internal SwitchBinding Binding = null!;
            internal SwitchDefinition Definition;
            internal bool Value;
        }
        /// <summary>
        /// Cuts the description so that, with the default suffix, it stays within 200 characters. A
        /// 12-character suffix such as " Default: 5." leaves 188 for the text.
        /// </summary>
        private sealed class NumericEntry
        {
            internal readonly NumericSettingBinding Binding;
            internal NumericSettingState State;
            private readonly string _description;
            internal NumericEntry(string module, NumericSettingBinding binding)
            {
                Binding = binding;
                var suffix = " Default: " + Convert.ToString(binding.Entry.DefaultValue,
                    CultureInfo.InvariantCulture) + ".";
                _description = binding.Description[..Math.Min(binding.Description.Length,
                    200 - suffix.Length)] + suffix;
                State = Read(module);
            }
            internal NumericSettingState Read(string module)
            { return new NumericSettingState(module, Binding.Entry.Definition.Key, Binding.Label,
                _description, Binding.Applies(), Binding.Whole, Binding.Minimum, Binding.Maximum, Binding.Value); }
        }
        /// <summary>
        /// A switch change waiting on a busy module, with the requester and request id for the
        /// eventual reply.
        /// </summary>
        private sealed class Pending
        {
            internal Client Client = null!;
            internal Entry Entry = null!;
            internal int Id;
            internal bool Value;
            internal PendingChange Hold = null!;
        }
        /// <summary>
        /// Id 0 marks a hello, a default value (null Peer) marks a malformed packet, and a non-null
        /// Number marks a numeric set.
        /// </summary>
        private readonly struct Request
        {
            internal readonly ZNetPeer? Peer;
            internal readonly int Protocol, Id; internal readonly string? Module, Key, ClientVersion; internal readonly bool Value;
            internal readonly double? Number;
            internal Request(ZNetPeer? peer, int protocol, int id, string? module, string? key, bool value, string? clientVersion = null, double? number = null)
            { Peer = peer; Protocol = protocol; Id = id; Module = module; Key = key; Value = value; ClientVersion = clientVersion; Number = number; }
        }
        /// <summary>
        /// Throttle state for Warn: the earliest time to log again and how many warnings were
        /// swallowed since the last log.
        /// </summary>
        private sealed class WarningIncident
        {
            internal float Next;
            internal long Suppressed;
        }
    }
}
