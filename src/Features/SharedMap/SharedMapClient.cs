/*
 * Keeps the local player's personal map markers in step with the host, driven by Tick on every
 * frame. A change of map, player, world or profile tears everything down, builds a new ledger and
 * installs the read and teleport hooks. A change of server peer re-registers the delivery and
 * policy RPCs. Tick then polls the host policy, merges nearby local discoveries into the ledger
 * and advances portal status. It also sends numbered marker queries, and Accept checks each reply
 * against the request window. Static Harmony hooks reach the live instance through _current, and
 * any exception pauses the instance until the context changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Logging;
using HarmonyLib;
using HeimKit.Client;
using HeimKit.Core.Control.Models;
using HeimKit.Core.Diagnostics;
using HeimKit.Core.Native;
using UnityEngine;

namespace HeimKit.Features.SharedMap
{
    // All touched maps, local entries, rate state and diagnostics are released
    // when the world, profile, player or map instance changes.
    internal sealed class SharedMapClient : IDisposable
    {
        /// <summary>
        /// Delivery and policy names are registered on the server peer as receivers. The two query
        /// names are only invoked.
        /// </summary>
        private const string DeliveryRpc = "HeimKit_MapMarkers1";
        private const string PolicyRpc = "HeimKit_MapPolicy2";
        private const string PolicyQueryRpc = "HeimKit_MapPolicyQuery2";
        private const string QueryRpc = "HeimKit_MapNearby1";
        /// <summary>
        /// AcceptPolicy repeats the MaxPolicyBytes check, so policies from the local host path are
        /// bounded too.
        /// </summary>
        private const int MaxPolicyBytes = SharedMapPersonalMarkers.PolicyBytes;
        private const int MaxDeliveryBytes = SharedMapPersonalMarkers.Bytes;
        private const string SharedMapModule = "SharedMap";
        private readonly ClientSettings _settings;
        private readonly ClientLink _link;
        private readonly ManualLogSource _log;
        private readonly ClientTraceWriter _writer;
        private readonly Action<string, string> _tracePortalStatus;
        private readonly Harmony _hooks = new Harmony("heimkit.sharedmap.personal");
        private readonly Harmony _tint = new Harmony("heimkit.sharedmap.portal.tint");
        private readonly DiagnosticBudget _budget = new DiagnosticBudget();
        /// <summary>
        /// _exclusions holds 64-digit lowercase hex hashes. _aliases maps a marker id to its anchor
        /// id, and _groupAnchors holds every alias target. All three are replaced together by each
        /// accepted policy and emptied on a server change or Close.
        /// </summary>
        private readonly HashSet<string> _exclusions = new HashSet<string>();
        private readonly Dictionary<string, string> _aliases = new Dictionary<string, string>();
        private readonly HashSet<string> _groupAnchors = new HashSet<string>();
        private SharedMapPersonalLedger _ledger;
        private SharedMapLocalDiscovery _local;
        private ZRpc _server;
        private Minimap _map;
        private Player _player;
        private long _world, _profile;
        /// <summary>
        /// Replies are accepted only for request numbers in (_received, _request]. A _policyToken
        /// of 0 means no policy yet. _categories is the host's mask, and _effectiveCategories is
        /// that mask after local switches.
        /// </summary>
        private int _request, _received, _policyToken, _categories, _effectiveCategories;
        /// <summary>
        /// _next is the next query time, _lastHost the unscaled time of the last accepted delivery,
        /// and _nextPolicy the next policy poll. _portalDistance returns to 60 on Close.
        /// </summary>
        private float _next, _lastHost, _nextPolicy, _portalDistance = 60f;
        /// <summary>
        /// Set by Failure. Tick then idles until the context changes, because only Close clears it.
        /// </summary>
        private bool _failed;
        private AccessTools.FieldRef<Minimap, bool> _loaded;

        // Static Harmony hooks reach the active instance through this field.
        private static SharedMapClient _current;
        /// <summary>
        /// Per-thread MapTable ZDO of the OnRead in progress, used by BeforeRead to read source
        /// keys.
        /// </summary>
        [ThreadStatic] private static ZDO _readTable;

        internal SharedMapClient(ClientSettings settings, ClientLink link, ManualLogSource log)
        {
            // One cached delegate is handed to PortalStatus.Tick on every frame.
            _tracePortalStatus = Trace;
            _settings = settings;
            _link = link;
            _log = log;
            _writer = new ClientTraceWriter(log, "HeimKit-SharedMap-client.log");
            // The tint transpiler is optional. If patching UpdatePins fails, only a warning is
            // logged and markers still run.
            try
            {
                _tint.Patch(
                    NativeAccess.Target(typeof(Minimap), "UpdatePins"),
                    transpiler: new HarmonyMethod(typeof(SharedMapPortalTint), nameof(SharedMapPortalTint.Transpile)));
            }
            catch (Exception error)
            {
                DiagnosticLog.Write(
                    log,
                    "SharedMap",
                    CoreLogTopics.Lifecycle,
                    "Portal highlight unavailable.",
                    level: LogLevel.Warning,
                    exception: error);
            }
        }

        internal void Tick(float now)
        {
            Minimap map = Minimap.instance;
            Player player = Player.m_localPlayer;
            if (!_settings.PersonalMarkers.Value || Game.m_noMap || map == null || player == null ||
                ZNet.World == null || ZNet.instance == null || ZDOMan.instance == null || ZoneSystem.instance == null || Game.instance == null)
            {
                // Close runs only when something is still held, so a disabled client does not
                // repeat the teardown on every frame.
                if (_player != null || _map != null || _ledger != null || _failed) Close();
                return;
            }
            long profile = player.GetPlayerID(), world = ZNet.instance.GetWorldUID();
            // A zero id means the player or world is not ready. A failed client stays idle while
            // its context is unchanged.
            if (profile == 0 || world == 0 || (_failed && _map == map && _player == player && _world == world && _profile == profile))
                return;
            try
            {
                _loaded ??= NativeAccess.Field<Minimap, bool>("m_hasGenerated");
                if (!_loaded(map)) return;
                // A context change always closes first, so the hooks, ledger and _current belong
                // to the current map and profile.
                if (map != _map || player != _player || _world != world || _profile != profile)
                {
                    Close();
                    _map = map; _player = player; _profile = profile; _world = world;
                    _ledger = new SharedMapPersonalLedger(Path.GetDirectoryName(_settings.ConfigPath), map, world, profile);
                    _hooks.Patch(
                        NativeAccess.Target(typeof(Minimap), "AddSharedMapData", typeof(byte[])),
                        prefix: new HarmonyMethod(typeof(SharedMapClient), nameof(BeforeRead)),
                        postfix: new HarmonyMethod(typeof(SharedMapClient), nameof(AfterRead)),
                        finalizer: new HarmonyMethod(typeof(SharedMapClient), nameof(FinishRead)));
                    _hooks.Patch(
                        NativeAccess.Target(typeof(MapTable), "OnRead", typeof(Switch), typeof(Humanoid), typeof(ItemDrop.ItemData), typeof(bool)),
                        prefix: new HarmonyMethod(typeof(SharedMapClient), nameof(BeginTable)),
                        finalizer: new HarmonyMethod(typeof(SharedMapClient), nameof(EndTable)));
                    _hooks.Patch(
                        NativeAccess.Target(typeof(Teleport), "Interact", typeof(Humanoid), typeof(bool), typeof(bool)),
                        postfix: new HarmonyMethod(typeof(SharedMapClient), nameof(EnteredDungeon)));
                    _current = this;
                    // Negative infinity makes now - _lastHost exceed 15 immediately, so a silent
                    // remote host counts as offline from the start.
                    _lastHost = float.NegativeInfinity;
                }
                if (_failed || _ledger == null) return;
                // Null when this process is the server. Policy and markers then come from
                // SharedMapController.Active instead.
                ZRpc server = ZNet.instance.IsServer() ? null : ZNet.instance.GetServerPeer()?.m_rpc;
                // On a new or lost peer, the old handlers are dropped and policy state is cleared
                // so it is fetched afresh. The handlers are then attached to the new peer.
                if (server != _server)
                {
                    _server?.Unregister(DeliveryRpc);
                    _server?.Unregister(PolicyRpc);
                    _policyToken = _categories = _effectiveCategories = 0;
                    _nextPolicy = 0f;
                    _groupAnchors.Clear(); _aliases.Clear(); _exclusions.Clear();
                    _server = server;
                    server?.Register<ZPackage>(DeliveryRpc, Receive);
                    server?.Register<ZPackage>(PolicyRpc, ReceivePolicy);
                }
                if (now >= _nextPolicy)
                {
                    // Polls every 3 seconds until a token has been accepted, then every 10. Each
                    // query carries the last accepted token, or 0 before any.
                    _nextPolicy = now + (_policyToken == 0 ? 3f : 10f);
                    if (server?.IsConnected() == true)
                    {
                        server.Invoke(PolicyQueryRpc, _policyToken);
                    }
                    else
                    {
                        byte[] local = SharedMapController.Active?.LocalPolicy(_policyToken);
                        if (local != null) AcceptPolicy(local);
                    }
                    // Runs on every poll, not only when a policy arrives, so local switch changes
                    // take effect within one poll interval.
                    RefreshCategories();
                }
                // Offline means a remote server that has sent no policy, a link in ClientOnly
                // state, and no host delivery for over 15 seconds. Discovery then runs whatever
                // the category mask, and its rows skip policy filtering.
                bool offline = server != null && _policyToken == 0 && _link.State == LinkState.ClientOnly && now - _lastHost > 15f;
                if (!player.IsDead()
                    && (offline || _effectiveCategories != 0))
                {
                    // Created lazily here or by EnteredDungeon.
                    _local ??= new SharedMapLocalDiscovery();
                    List<SharedMapPersonalMarker> found = _local.Tick(
                        now, player.transform.position, map.m_exploreRadius,
                        _portalDistance);
                    if (found != null)
                    {
                        if (_local.PortalAliases.Count != 0)
                            _ledger.ReconcileAliases(_local.PortalAliases, !offline);
                        if (!offline)
                        {
                            int observed = found.Count;
                            // Rows that share an alias collapse onto their
                            // anchor so every side publishes the same identity.
                            Dictionary<string, SharedMapPersonalMarker> local =
                                new Dictionary<string, SharedMapPersonalMarker>();
                            foreach (SharedMapPersonalMarker row in found)
                            {
                                // Example: personal rows X and Y that both alias to anchor A are
                                // stored under key A, so one row with id A survives, and the later
                                // one wins.
                                if (!LocalAllowed(row)) continue;
                                // Shared rows already covered by an alias or a
                                // group anchor are skipped.
                                long owner = SharedMapTableData.CanonicalOwner(row.Pin.Owner);
                                if (owner == SharedMapTableData.PortalOwner && (_aliases.ContainsKey(row.Id) ||
                                    _groupAnchors.Contains(row.Id))) continue;
                                if (_aliases.TryGetValue(row.Id, out string anchor))
                                    local[anchor] = new SharedMapPersonalMarker(anchor, row.Pin);
                                else local[row.Id] = row;
                            }
                            found = new List<SharedMapPersonalMarker>(local.Values);
                            Trace("local_scan", $"observed={observed} allowed_groups={found.Count} category_mask={_effectiveCategories}");
                            foreach (SharedMapPersonalMarker row in found)
                                row.PendingLocal = true;
                        }
                        // A local scan passes radius 0 and complete false, whereas Accept passes
                        // the host's centre, radius and true.
                        Apply(found, player.transform.position, 0f, false, "local_observation");
                    }
                }
                bool statusEnabled = offline
                                     || (_effectiveCategories & SharedMapPersonalMarkers.Category("PortalMarkerSync")) != 0;
                _ledger.PortalStatus.Tick(
                    now, statusEnabled, _aliases, _groupAnchors, _exclusions, _tracePortalStatus);
                if (now < _next) return;
                // Queries every 2 seconds, or every 10 while a ClientOnly remote host has been
                // silent for 15 seconds. The ledger is saved at the same cadence.
                _next = now + (server != null && _link.State == LinkState.ClientOnly && now - _lastHost > 15f ? 10f : 2f);
                _ledger.Save(false);
                // No query goes out while dead or inside an interior, though the save above still
                // runs.
                if (player.IsDead() || Character.InInterior(player.transform.position)) return;
                // Restarting both counters at the limit stops _request++ from overflowing. A late
                // reply numbered near the limit then exceeds the new _request and is dropped.
                if (_request == int.MaxValue) _request = _received = 0;
                _request++;
                if (server?.IsConnected() == true) server.Invoke(QueryRpc, _request);
                else
                {
                    // The local host returns its reply bytes directly, so Accept runs within this
                    // same Tick.
                    byte[] local = SharedMapController.Active?.LocalMarkers(profile, _request, player.transform.position);
                    if (local != null) Accept(local, "local_host");
                }
            }
            catch (Exception error)
            {
                // Any exception in the tick pauses the client through Failure.
                Failure(error);
            }
        }

        /// <summary>
        /// Postfix on Teleport.Interact. It acts only on a successful interaction by the tracked
        /// local player and hands that teleport to local discovery.
        /// </summary>
        private static void EnteredDungeon(Teleport __instance, Humanoid character, bool __result)
        {
            SharedMapClient s = _current;
            if (!__result || s == null || s._failed || !ReferenceEquals(character, s._player)) return;
            try
            {
                (s._local ??= new SharedMapLocalDiscovery()).Entered(__instance);
            }
            catch (Exception error)
            {
                s.Failure(error);
            }
        }

        /// <summary>
        /// Null when no client is live, it has failed or it has no ledger. Otherwise it returns the
        /// portal status answer for the pin.
        /// </summary>
        internal static bool? DisplayPortalStatus(Minimap.PinData pin)
        {
            SharedMapClient s = _current;
            if (s == null || s._failed) return null;
            return s._ledger?.PortalStatus.Display(pin);
        }

        private void ReceivePolicy(ZRpc rpc, ZPackage packet)
        {
            // Accepted only from the peer the handler was registered on, only while that is still
            // the current server peer, and only within the size cap.
            if (!ReferenceEquals(_server, rpc) || !ReferenceEquals(ZNet.instance?.GetServerPeer()?.m_rpc, rpc) ||
                packet.Size() > MaxPolicyBytes)
                return;
            AcceptPolicy(packet.GetArray());
        }

        /// <summary>
        /// Policy layout: world Int64 at 0, token Int32 at 8, category mask at 12 and exclusion
        /// count at 16. Then come count 32-byte hashes, then 64-byte alias and anchor pairs. Every
        /// check runs before the sets are cleared, so a malformed policy leaves the previous one in
        /// force.
        /// </summary>
        private void AcceptPolicy(byte[] data)
        {
            // Renders 32 bytes as 64 lowercase hex digits without dashes.
            string Hash(int offset) => BitConverter.ToString(data, offset, 32).Replace("-", string.Empty).ToLowerInvariant();
            if (data.Length < 20 || data.Length > MaxPolicyBytes || BitConverter.ToInt64(data, 0) != _world)
                return;
            int categories = BitConverter.ToInt32(data, 12);
            // Only the low ten category bits may be set.
            if ((categories & ~1023) != 0) return;
            int exclusions = BitConverter.ToInt32(data, 16);
            // Example: a 148-byte policy with count 2 gives pairStart 84 and 64 trailing bytes,
            // which is one alias pair. A count of 5 exceeds (148-20)/32 = 4 and is refused.
            if (exclusions < 0 || exclusions > (data.Length - 20) / 32) return;
            int pairStart = 20 + exclusions * 32;
            if ((data.Length - pairStart) % 64 != 0) return;
            _exclusions.Clear(); _groupAnchors.Clear(); _aliases.Clear();
            for (int start = 20; start < pairStart; start += 32) _exclusions.Add(Hash(start));
            for (int start = pairStart; start < data.Length; start += 64)
                _aliases[Hash(start)] = Hash(start + 32);
            _groupAnchors.UnionWith(_aliases.Values);
            _ledger?.ReconcileAliases(_aliases, false);
            // Token and mask are stored last. Passing true re-applies the local policy to the
            // ledger even when the mask is unchanged.
            _policyToken = BitConverter.ToInt32(data, 8);
            _categories = categories;
            RefreshCategories(true);
        }

        private void RefreshCategories(bool policyChanged = false)
        {
            // Starts from the host mask each time, so turning a switch back on restores its bit.
            int value = _categories;
            ControlSnapshot snapshot = _link.Snapshot;
            if (snapshot != null)
                foreach (NumericSettingState setting in snapshot.Numbers)
                    if (setting.Module == SharedMapModule &&
                        setting.Key == "PortalClusterDistanceMeters")
                        _portalDistance = Mathf.Clamp((float)setting.Value, 0f, 100f);
            snapshot = _link.Snapshot;
            if (snapshot != null)
                foreach (SwitchState control in snapshot.Switches)
                {
                    // Only switches turned off count. Enabled off zeros the whole mask, and any
                    // other switch that is off clears its own category bit.
                    if (control.Definition.Module != SharedMapModule || control.Value) continue;
                    if (control.Definition.Key == "Enabled") value = 0;
                    else value &= ~SharedMapPersonalMarkers.Category(control.Definition.Key);
                }
            // The ledger is told only when the mask changed or a new policy arrived.
            if (!policyChanged && value == _effectiveCategories) return;
            _effectiveCategories = value;
            _ledger?.SetLocalPolicy(LocalAllowed);
        }

        private bool LocalAllowed(SharedMapPersonalMarker row)
        {
            // A row is allowed when its category is in the effective mask and none of its id, its
            // alias anchor or its pin-removal identity is excluded.
            int category = SharedMapPersonalMarkers.Category(row.Pin);
            return (_effectiveCategories & category) != 0 && !_exclusions.Contains(row.Id) &&
                   (!_aliases.TryGetValue(row.Id, out string anchor) || !_exclusions.Contains(anchor)) &&
                   (_exclusions.Count == 0 || !_exclusions.Contains(SharedMapPinRemovals.Identity(row.Pin)));
        }

        private void Receive(ZRpc rpc, ZPackage package)
        {
            if (_failed || _ledger == null || !ReferenceEquals(rpc, _server) || !ReferenceEquals(ZNet.instance?.GetServerPeer()?.m_rpc, rpc) ||
                package.Size() > MaxDeliveryBytes || !ReferenceEquals(Player.m_localPlayer, _player)) return;
            try
            {
                Accept(package.GetArray(), "remote_host");
            }
            catch (Exception error)
            {
                // A bad remote packet is only traced and does not pause the client.
                Trace("rejected", "reason=" + error.Message);
            }
        }

        private void Accept(byte[] data, string source)
        {
            // Delivery header: world Int64 at 4, profile Int64 at 12 and request Int32 at 20, so
            // at least 24 bytes.
            if (data.Length < 24 || BitConverter.ToInt64(data, 4) != _world || BitConverter.ToInt64(data, 12) != _profile) return;
            // Headers are bounded before the typed decoder allocates a row.
            int request = BitConverter.ToInt32(data, 20);
            // Example: with _received 5 and _request 8, replies 6, 7 and 8 are accepted. Reply 5
            // is a repeat and 9 was never sent, so both are dropped.
            if (request <= _received || request > _request) return;
            List<SharedMapPersonalMarker> rows = SharedMapPersonalMarkers.Decode(
                data, _world, _profile, request, out Vector3 centre, out float radius);
            // Any accepted delivery, remote or local, ends offline mode.
            _lastHost = Time.unscaledTime;
            Apply(rows, centre, radius, true, source);
            // _received advances only after Apply succeeds, so a throwing Apply leaves that
            // request still acceptable.
            _received = request;
            Trace("delivery", $"source={source} request={request} received={rows.Count}");
        }

        private void Apply(List<SharedMapPersonalMarker> rows, Vector3 centre, float radius, bool complete, string source)
        {
            (int added, int updated, int retired) = _ledger.Apply(rows, centre, radius, complete,
                _settings.TraceSharedMap.Value
                    ? new Action<SharedMapPersonalMarker>(row => Trace("marker_added", $"source={source} id={row.Id} label={row.Pin.Name} x={row.Pin.X:F1} z={row.Pin.Z:F1}"))
                    : null);
            if (added + updated + retired > 0)
                Trace("apply", $"source={source} added={added} updated={updated} retired={retired} sample_id={(rows.Count > 0 ? rows[0].Id : "none")}");
        }

        // Remembers the table being read so its keys can be matched on import.
        private static void BeginTable(MapTable __instance, out ZDO __state)
        {
            __state = _readTable;
            _readTable = __instance.GetComponent<ZNetView>()?.GetZDO();
        }

        private static Exception EndTable(ZDO __state, Exception __exception)
        {
            _readTable = __state;
            return __exception;
        }

        /// <summary>
        /// Ignores other maps and arrays whose leading Int32 is below 2. Managed pins are split out
        /// so the game reads only the rest, and the ledger's pins are detached for the read. On any
        /// error __state stays null and the original array passes through untouched.
        /// </summary>
        private static void BeforeRead(Minimap __instance, ref byte[] dataArray, out ImportState __state)
        {
            __state = null;
            SharedMapClient s = _current;
            if (s?._ledger == null || s._failed || s._map != __instance ||
                dataArray.Length < 4 || BitConverter.ToInt32(dataArray, 0) < 2) return;
            try
            {
                byte[] rawData = dataArray;
                List<Models.MapPin> rows = SharedMapTableData.SeparateManagedPins(__instance.m_textureSize, ref rawData);
                ImportState state = new ImportState { Ledger = s._ledger, Rows = rows, Keys = SharedMapTableKeys.Read(_readTable, rows.Count) };
                state.Held = state.Ledger.Detach();
                __state = state;
                dataArray = rawData;
            }
            catch (Exception error)
            {
                s.Trace("table_skipped", "reason=" + error.Message);
            }
        }

        /// <summary>
        /// Reattaches first and clears Held, so FinishRead does not reattach twice. The result is
        /// forced true when the import changed anything, and import errors pause the client.
        /// </summary>
        private static void AfterRead(ImportState __state, ref bool __result)
        {
            if (__state?.Held == null) return;
            __state.Ledger.Reattach(__state.Held);
            __state.Held = null;
            try
            {
                (int changed, int reused) = __state.Ledger.Import(__state.Rows, __state.Keys);
                __result |= changed != 0;
                _current?.Trace("table_read", $"managed_records={__state.Rows.Count} table={_readTable?.m_uid} changed={changed} reused={reused} source_keys={__state.Keys != null}");
            }
            catch (Exception error)
            {
                _current?.Failure(error);
            }
        }

        /// <summary>
        /// When the game's read throws and AfterRead is skipped, Held is still set, so the ledger's
        /// pins are restored here.
        /// </summary>
        private static Exception FinishRead(ImportState __state, Exception __exception)
        {
            if (__state?.Held != null) __state.Ledger.Reattach(__state.Held);
            return __exception;
        }

        private sealed class ImportState
        {
            internal SharedMapPersonalLedger Ledger;
            internal List<Models.MapPin> Rows;
            internal string[] Keys;
            internal List<Minimap.PinData> Held;
        }

        private void Trace(string name, string evidence)
        {
            // Skips all work while tracing is off. Otherwise each event name is rate limited by
            // the budget.
            if (!_settings.TraceSharedMap.Value || !_budget.Reserve(Time.unscaledTime, name, 24)) return;
            _writer.Write($"{DateTime.Now:HH:mm:ss.fff} SharedMap: {name} world={_world} profile={_profile} {evidence}");
        }

        private void Failure(Exception error)
        {
            _failed = true;
            DiagnosticLog.Write(
                _log,
                "SharedMap",
                CoreLogTopics.Lifecycle,
                "Personal markers paused for this client session.",
                level: LogLevel.Warning,
                exception: error);
        }

        /// <summary>
        /// Unpatches only the per-session hooks, and the tint patch stays until Dispose. Setting
        /// _received to _request puts any reply to an earlier query outside the accept window.
        /// </summary>
        private void Close()
        {
            if (ReferenceEquals(_current, this)) _current = null;
            _portalDistance = 60f;
            _hooks.UnpatchSelf();
            _server?.Unregister(PolicyRpc);
            _policyToken = _categories = _effectiveCategories = 0;
            _groupAnchors.Clear(); _aliases.Clear(); _exclusions.Clear();
            _nextPolicy = 0f;
            _server?.Unregister(DeliveryRpc);
            _server = null;
            _local?.Dispose(); _local = null;
            try { _ledger?.Dispose(); }
            catch (Exception error) { Failure(error); }
            _ledger = null; _map = null; _player = null;
            _world = _profile = 0;
            _received = _request;
            _next = 0f;
            _failed = false;
            _budget.Reset();
        }

        public void Dispose()
        {
            // Also removes the tint patch installed by the constructor and closes the trace
            // writer.
            Close();
            _tint.UnpatchSelf();
            _writer.Dispose();
        }
    }
}
