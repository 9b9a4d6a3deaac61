/*
 * Runs on the host to keep a table of ready peers, register two request handlers on each, and
 * answer their requests with the saved markers near their character. The handlers only record
 * requests; Process later advances two resumable builders a slice per call: one packs exclusion
 * hashes and aliases into a policy byte array, the other sorts personal markers into 64-unit grid
 * cells. Once the cell index is fresh (rebuilt at most every two seconds), each pending recipient
 * gets the markers within the host's radius of its character. Any exception ends delivery for this
 * instance, unregistering handlers and dropping in-progress work.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HeimKit.Core.Diagnostics;
using HeimKit.Core.Players;
using HeimKit.Core.Scheduling;
using UnityEngine;

namespace HeimKit.Features.SharedMap
{
    /// <summary>Serves a read-only snapshot only to connected peers with the module enabled.</summary>
    internal sealed class SharedMapMarkerDelivery : IDisposable
    {
        private readonly SharedMapController _host;
        private readonly IPlayerPresence _presence;
        private readonly DiagnosticBudget _budget = new DiagnosticBudget();
        private readonly ManualLogSource _log;
        private readonly Func<bool> _debug;
        /// <summary>
        /// Maps each peer's RPC channel to its throttle and pending-request state; an entry exists
        /// exactly while this class has handlers registered on that channel.
        /// </summary>
        private readonly Dictionary<ZRpc, Recipient> _peers = new Dictionary<ZRpc, Recipient>();
        /// <summary>
        /// Cell-index build in progress, resumed across calls by WorkSlice; null when no build is
        /// running.
        /// </summary>
        private IEnumerator<bool> _work;
        /// <summary>
        /// Markers bucketed by Cell; null until the first build finishes, and replaced whole on
        /// each rebuild.
        /// </summary>
        private Dictionary<(int X, int Z), List<SharedMapPersonalMarker>> _cells;
        /// <summary>
        /// Set by any accepted request or Snapshot call; cleared once a delivery pass starts.
        /// </summary>
        private bool _requested;
        /// <summary>
        /// Time after which the cell index counts as stale, set two seconds past the end of a
        /// build; it shares a clock with the now passed to Tick and with Time.unscaledTime in
        /// Snapshot.
        /// </summary>
        private float _expires;
        /// <summary>
        /// Once true, Tick and Snapshot do nothing for the rest of this instance's life.
        /// </summary>
        private bool _failed;
        /// <summary>
        /// Static so tokens keep rising across instances; the increment wraps instead of throwing.
        /// </summary>
        private static int _nextPolicyToken;
        /// <summary>
        /// Token stored at offset 8 of the current _policy; a peer that sends it back already holds
        /// these bytes.
        /// </summary>
        private int _policyToken;
        private bool _policyRequested;
        private byte[] _policy;
        /// <summary>
        /// Host policy version that _policy or the running _policyWork was built from, compared by
        /// value with LocalPolicyVersion to detect changes.
        /// </summary>
        private (long RemovalRevision, long PinRevision, int RetiredSpawners, int Categories, object PortalAliases, object ResourceAliases, object HiddenPublications) _policyVersion;
        private IEnumerator<bool> _policyWork;
        /// <summary>
        /// Counts completed cell rebuilds; read only by debug logging.
        /// </summary>
        private int _generation;
        /// <summary>
        /// Inputs the current _cells came from, so an unchanged set of publications skips
        /// rebuilding.
        /// </summary>
        private SharedMapReconciliationState _inputs;

        internal SharedMapMarkerDelivery(SharedMapController host, IPlayerPresence presence, ManualLogSource log, Func<bool> debug)
        {
            _host = host;
            _presence = presence;
            _log = log;
            _debug = debug;
        }

        /// <summary>
        /// Any exception from Process disables delivery instead of recurring every frame.
        /// </summary>
        internal void Tick(float now)
        {
            if (_failed)
            {
                return;
            }

            try
            {
                Process(now);
            }
            catch (Exception ex)
            {
                _failed = true;
                Dispose();
                DiagnosticLog.Write(_log, "SharedMap", CoreLogTopics.Lifecycle,
                    "Personal marker delivery stopped for this host session.", default(LogFields), LogLevel.Error, false, ex);
            }
        }

        private void Process(float now)
        {
            // Peer bookkeeping runs only when the scheduler marks the "connections" slot due, not
            // on every call.
            if (ModuleScheduler.Current.Due(this, "connections", now, 1f))
            {
                // ToArray collects stale keys first, because removing from _peers while
                // enumerating its Keys would throw.
                foreach (var stale in _peers.Keys
                    .Where(r => PlayerPeerLookup.Ready(_presence.Peers, r) == null).ToArray())
                {
                    stale.Unregister("HeimKit_MapNearby1");
                    stale.Unregister("HeimKit_MapPolicyQuery2");
                    _peers.Remove(stale);
                }
                foreach (var peer in _presence.Peers)
                {
                    // Only ready peers with a character get handlers; ContainsKey prevents
                    // registering twice on later passes.
                    if (peer.IsReady() && !peer.m_characterID.IsNone() && !_peers.ContainsKey(peer.m_rpc))
                    {
                        _peers.Add(peer.m_rpc, new Recipient());
                        peer.m_rpc.Register<int>("HeimKit_MapNearby1", (rpc, request) => OnRequest(rpc, request));
                        peer.m_rpc.Register<int>("HeimKit_MapPolicyQuery2",
                            (rpc, token) => OnPolicyRequest(rpc, token));
                    }
                }
            }

            // The policy is rebuilt only while someone has asked for it and the world has a map.
            if (_policyRequested && !Game.m_noMap)
            {
                var version = _host.LocalPolicyVersion;
                // A version change during a build throws away the partial work and restarts, so
                // the finished bytes always match _policyVersion.
                if (_policyWork == null || version != _policyVersion)
                {
                    _policyWork?.Dispose();
                    _policyVersion = version;
                    _policyWork = BuildPolicy().GetEnumerator();
                }
                // A true result ends the build; the enumerator is then released.
                if (WorkSlice.Advance(_policyWork, 1.0))
                {
                    _policyWork.Dispose();
                    _policyWork = null;
                    // Peers that asked are not pushed the result; they receive it on their next
                    // query.
                    _policyRequested = false;
                }
            }

            // Without a pending marker request no cell build runs, so the index is refreshed only
            // on demand.
            if (!_requested || Game.m_noMap)
            {
                return;
            }

            // ??= resumes a build that is already in progress instead of starting a new one.
            if (_cells == null || now >= _expires)
            {
                _work ??= Build().GetEnumerator();
                if (!WorkSlice.Advance(_work, 1.0))
                {
                    return;
                }

                _work.Dispose();
                _work = null;
                // Expiry counts from when the build finished, not from when it started.
                _expires = now + 2f;
            }

            // Cleared before sending, so only a new request starts another pass.
            _requested = false;
            foreach (var recipient in _peers)
            {
                var request = recipient.Value.Request;
                if (request <= 0)
                {
                    continue;
                }

                var peer = PlayerPeerLookup.Ready(_presence.Peers, recipient.Key);
                // Reset whether or not anything is sent, so a peer without a character or profile
                // is not retried until it asks again.
                recipient.Value.Request = 0;
                if (peer != null && SharedMapController.TryCharacter(peer, out var centre, false))
                {
                    // The profile id comes from the character's ZDO; a missing ZDO or value gives
                    // 0 and skips the peer.
                    var profile = ZDOMan.instance.GetZDO(peer.m_characterID)?.GetLong(ZDOVars.s_playerID, 0L) ?? 0L;
                    if (profile != 0)
                    {
                        var data = Snapshot(profile, request, centre);
                        if (data != null)
                        {
                            recipient.Key.Invoke("HeimKit_MapMarkers1", new ZPackage(data));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Yields once per item so the work spreads across calls. Layout: world UID at 0, token at
        /// 8, categories at 12, hash count at 16, then 32 bytes per exclusion hash and 64 per alias
        /// (id, then name). The alias count is not stored; only the array length implies it.
        /// </summary>
        private IEnumerable<bool> BuildPolicy()
        {
            // The set drops duplicate exclusion hashes, so the written count matches the written
            // entries.
            var hashes = new HashSet<string>();
            foreach (var hash in _host.LocalExclusions())
            {
                hashes.Add(hash);
                yield return true;
            }
            var aliases = new List<(string Id, string Anchor)>();
            foreach (var alias in _host.LocalAliases())
            {
                aliases.Add(alias);
                yield return true;
            }
            // checked turns an overflowing size into an exception instead of a wrapped, too-small
            // array. Example: 10 hashes and 3 aliases give 20 + 320 + 192 = 532 bytes.
            var data = new byte[20 + checked(hashes.Count * 32 + aliases.Count * 64)];
            // Throwing here reaches Tick's handler and stops delivery.
            if (data.Length > SharedMapPersonalMarkers.PolicyBytes)
            {
                throw new InvalidOperationException("Personal marker exclusions exceed the supported host limits.");
            }
            BitConverter.GetBytes(ZNet.instance.GetWorldUID()).CopyTo(data, 0);
            // Every rebuild gets a new token, even when the content is unchanged.
            BitConverter.GetBytes(_nextPolicyToken = unchecked(_nextPolicyToken + 1)).CopyTo(data, 8);
            BitConverter.GetBytes(_host.LocalCategories).CopyTo(data, 12);
            BitConverter.GetBytes(hashes.Count).CopyTo(data, 16);
            var offset = 20;
            foreach (var hash in hashes)
            {
                SharedMapTableKeys.Encode(hash, data, offset);
                offset += 32;
                yield return true;
            }
            foreach (var alias in aliases)
            {
                SharedMapTableKeys.Encode(alias.Id, data, offset);
                SharedMapTableKeys.Encode(alias.Anchor, data, offset + 32);
                offset += 64;
                yield return true;
            }
            // _policy and its token change only after the array is fully filled, so readers never
            // see partial bytes.
            _policy = data;
            _policyToken = BitConverter.ToInt32(data, 8);
        }

        /// <summary>
        /// Ignores unknown or not-ready peers, a peer's queries less than two seconds apart, and
        /// worlds without a map.
        /// </summary>
        private void OnPolicyRequest(ZRpc rpc, int token)
        {
            if (!_peers.TryGetValue(rpc, out var recipient) || Time.unscaledTime - recipient.LastPolicy < 2f
                || Game.m_noMap || PlayerPeerLookup.Ready(_presence.Peers, rpc) == null)
            {
                return;
            }
            // The throttle stamp is set before deciding, so a query that only triggers a rebuild
            // still counts.
            recipient.LastPolicy = Time.unscaledTime;
            // A missing, outdated or half-built policy schedules a rebuild and sends nothing now;
            // the peer must ask again.
            if (_policy == null || _policyVersion != _host.LocalPolicyVersion || _policyWork != null)
            {
                _policyRequested = true;
            }
            else if (token != _policyToken)
            {
                // Sent only when tokens differ: a peer holding 5 while the host has 6 gets the
                // bytes; a peer at 6 gets nothing.
                rpc.Invoke("HeimKit_MapPolicy2", new ZPackage(_policy));
            }
        }

        /// <summary>
        /// Same freshness rule for local callers: null and a rebuild request when outdated, null
        /// when the caller holds the current token, otherwise the cached array itself.
        /// </summary>
        internal byte[] Policy(int token)
        {
            if (_policy == null || _policyVersion != _host.LocalPolicyVersion || _policyWork != null)
            {
                _policyRequested = true;
                return null;
            }
            return token == _policyToken ? null : _policy;
        }

        /// <summary>
        /// Accepts at most one request per peer per second; a newer value overwrites one not yet
        /// served.
        /// </summary>
        private void OnRequest(ZRpc rpc, int request)
        {
            if (request <= 0 || !_peers.TryGetValue(rpc, out var recipient)
                || Time.unscaledTime - recipient.Last < 1f)
            {
                return;
            }
            recipient.Last = Time.unscaledTime;
            recipient.Request = request;
            _requested = true;
        }

        /// <summary>
        /// Rebuilds only when the host's publication inputs changed; otherwise it finishes at once,
        /// and Process just renews the expiry.
        /// </summary>
        private IEnumerable<bool> Build()
        {
            var inputs = _host.PersonalInputs();
            if (_inputs == null || !_inputs.SamePublications(inputs))
            {
                var next = new Dictionary<(int X, int Z), List<SharedMapPersonalMarker>>();
                var rows = new List<SharedMapPersonalMarker>();
                // BuildPersonalMarkers fills rows as it is enumerated; its yielded values pass
                // straight through.
                foreach (var row in _host.BuildPersonalMarkers(inputs, rows))
                {
                    yield return row;
                }
                var processed = 0;
                foreach (var row in rows)
                {
                    // True for rows 0, 16, 32 and so on, so a yield precedes every 16th row.
                    if ((processed++ & 15) == 0)
                    {
                        yield return true;
                    }
                    var cell = Cell(row.Position);
                    if (!next.TryGetValue(cell, out var bucket))
                    {
                        next.Add(cell, bucket = new List<SharedMapPersonalMarker>());
                    }
                    bucket.Add(row);
                }
                // Swapped in only after bucketing ends, so Snapshot never reads a half-filled
                // index.
                _cells = next;
                _inputs = inputs;
                _generation++;
            }
            yield break;
        }

        /// <summary>
        /// Flooring puts negative coordinates in the lower cell: x = -1 gives cell -1, 63.9 gives
        /// 0, 64 gives 1.
        /// </summary>
        private static (int X, int Z) Cell(Vector3 pos) =>
            (Mathf.FloorToInt(pos.x / 64f), Mathf.FloorToInt(pos.z / 64f));

        /// <summary>
        /// Setting _requested here makes a later call rebuild a missing or stale index, even when
        /// this call returns null.
        /// </summary>
        internal byte[] Snapshot(long profile, int request, Vector3 centre)
        {
            if (_failed)
            {
                return null;
            }
            _requested = true;
            if (_cells == null || Time.unscaledTime >= _expires || Character.InInterior(centre))
            {
                return null;
            }
            var radius = _host.PersonalRadius;
            // Bounds keep the scan small: a 1024 radius covers floor(c/64) to floor(c/64)+32, so
            // 33 cells per axis and 1089 in all.
            if (!SharedMapDungeonPrefab.Finite(centre) || Math.Abs(centre.x) > 1_000_000f
                || Math.Abs(centre.z) > 1_000_000f || radius <= 0f || radius > 1024f)
            {
                return null;
            }
            // Cells of the bounding square; Nearby then does the exact test for each pin.
            var min = Cell(centre - new Vector3(radius, 0f, radius));
            var max = Cell(centre + new Vector3(radius, 0f, radius));
            var pins = new List<SharedMapPersonalMarker>();
            for (var x = min.X; x <= max.X; x++)
            {
                for (var z = min.Z; z <= max.Z; z++)
                {
                    if (!_cells.TryGetValue((x, z), out var bucket))
                    {
                        continue;
                    }
                    foreach (var pin in bucket)
                    {
                        if (SharedMapPersonalMarkers.Nearby(centre, pin.Position, radius))
                        {
                            pins.Add(pin);
                        }
                    }
                }
            }
            var world = ZNet.instance.GetWorldUID();
            // Debug lines are also rate-limited by the budget under the "delivery" key.
            if (_debug() && _budget.Reserve(Time.unscaledTime, "delivery", 12))
            {
                DiagnosticLog.Write(_log, "SharedMap",
                    $"Personal markers prepared world={world} profile={profile} request={request} generation={_generation} pins={pins.Count}",
                    BepInEx.Logging.LogLevel.Debug);
            }
            return SharedMapPersonalMarkers.Encode(world, profile, request, centre, radius, pins);
        }

        /// <summary>
        /// Unregisters handlers on every tracked peer and drops in-progress builds; _cells and
        /// _policy stay cached.
        /// </summary>
        public void Dispose()
        {
            foreach (var peer in _peers.Keys)
            {
                peer.Unregister("HeimKit_MapNearby1");
                peer.Unregister("HeimKit_MapPolicyQuery2");
            }
            _policyWork?.Dispose();
            _peers.Clear();
            _work?.Dispose();
            ModuleScheduler.Current.Forget(this);
        }

        /// <summary>
        /// Per-peer state; NegativeInfinity lets the first request of each kind pass its throttle.
        /// </summary>
        private sealed class Recipient
        {
            internal int Request;
            internal float LastPolicy = float.NegativeInfinity;
            internal float Last = float.NegativeInfinity;
        }
    }
}
