/*
 * Samples live player positions each tick and picks one of them in turn as the center for
 * gathering nearby world records. SampleActors clears the per-sample lists and fills Positions. It
 * reads peers directly only when this instance is the provider's shared scope; otherwise it asks
 * the provider to sample and copies the shared scope's result. Each player's previous position is
 * paired with the current one to form movement segments. Refresh samples and then fills Records
 * from the subscription set up by Index, or else from a zone query, while ContextReady fills
 * Context lazily. A single inconsistent peer fails the whole sample.
 */
using System;
using System.Collections.Generic;
using HeimKit.Core.Native;
using HeimKit.Core.Players;
using UnityEngine;

namespace HeimKit.Core.World
{
    internal sealed class PlayerWorldScope : IDisposable
    {
        private readonly IPlayerPresence _presence;
        /// <summary>
        /// Keyed by peer uid: positions from the last successful pass and from this pass; each pair
        /// of a player's previous and current position becomes a segment.
        /// </summary>
        private readonly Dictionary<long, Vector3> _previous = new();
        private readonly Dictionary<long, Vector3> _current = new();
        private readonly List<(Vector3 A, Vector3 B)> _segments = new();
        /// <summary>
        /// Round-robin index into Positions, so that successive samples center on different
        /// players.
        /// </summary>
        private int _cursor;
        private CandidateSubscription _index;
        /// <summary>
        /// Reset by SampleActors, so Context is queried at most once per sample.
        /// </summary>
        private bool _contextQueried;
        private float _range;
        /// <summary>
        /// Set only after a direct peer sample succeeds; other scopes refuse to copy from the
        /// shared scope while it is false.
        /// </summary>
        private bool _actorsReliable;

        internal string Owner { get; }

        public PlayerWorldScope(
            IPlayerPresence presence,
            string owner = nameof(PlayerWorldScope)
        )
        {
            _presence = presence;
            Owner = owner;
        }

        public void Index(Func<ZDO, bool> accept)
        {
            _index = WorldObjectProvider.Current.Subscribe(
                Owner,
                accept,
                ScanKind.NearbyAndDistant
            );
        }

        /// <summary>
        /// Uses the _range stored by the last Refresh, so Refresh should run first. Zone radius is
        /// ceil(range/64)+1: range 100 gives ceil(1.5625)+1 = 3. Later calls in the same sample
        /// only recheck the 8192 cap.
        /// </summary>
        public bool ContextReady()
        {
            if (_contextQueried)
            {
                return Context.Count <= 8192;
            }

            _contextQueried = true;
            Context.Clear();
            WorldObjectProvider.Current.Query(
                ZoneSystem.GetZone(Center),
                new SimulationDistance(
                    (int)Math.Ceiling(_range / 64f) + 1,
                    0,
                    false
                ),
                Context
            );
            return Context.Count <= 8192;
        }

        public static bool Finite(float n)
        {
            return !float.IsNaN(n) && !float.IsInfinity(n);
        }

        public List<ZDO> Context { get; } = new();

        public static bool Finite(Vector3 p)
        {
            return Finite(p.x) && Finite(p.y) && Finite(p.z);
        }

        /// <summary>
        /// Records is cleared when it exceeds 8192, so a caller never keeps an oversized list after
        /// a false result.
        /// </summary>
        public bool Refresh(float range)
        {
            if (!SampleActors())
            {
                return false;
            }
            _range = range;
            if (_index != null)
            {
                _index.Read(
                    Center,
                    (int)Math.Ceiling(range / 64f) + 1,
                    Records
                );
            }
            else
            {
                WorldObjectProvider.Current.Query(
                    ZoneSystem.GetZone(Center),
                    new SimulationDistance(
                        (int)Math.Ceiling(range / 64f) + 1,
                        0,
                        false
                    ),
                    Records
                );
            }
            if (Records.Count > 8192)
            {
                Records.Clear();
                return false;
            }
            return true;
        }

        public readonly List<Vector3> Positions = new();
        public Vector3 Center { get; private set; }
        public readonly List<ZDO> Records = new();

        /// <summary>
        /// Returns false when there are no joined players, when any ready peer is inconsistent,
        /// when more than 64 players are alive, when nobody is alive, or when the chosen center is
        /// inside an interior.
        /// </summary>
        public bool SampleActors()
        {
            _contextQueried = false;
            Context.Clear();
            Positions.Clear();
            Records.Clear();
            _segments.Clear();
            Dictionary<long, Vector3> current = _current;
            current.Clear();
            _actorsReliable = false;

            if (_presence.HasJoinedPlayers != true)
            {
                return false;
            }

            // This instance is not the shared scope, so it copies the shared scope's positions
            // instead of reading peers, but it still builds its own segments from its own
            // _previous.
            if (!ReferenceEquals(this, WorldObjectProvider.Current.Scope))
            {
                WorldObjectProvider.Current.SamplePlayers();
                PlayerWorldScope shared = WorldObjectProvider.Current.Scope;
                if (!shared._actorsReliable)
                {
                    return false;
                }
                foreach (KeyValuePair<long, Vector3> pair in shared._current)
                {
                    Positions.Add(pair.Value);
                    current[pair.Key] = pair.Value;
                    if (_previous.TryGetValue(pair.Key, out var from))
                    {
                        _segments.Add((from, pair.Value));
                    }
                }
                // Previous positions are replaced by this sample's, so the next segments start
                // here; players who are gone are dropped.
                _previous.Clear();
                foreach (KeyValuePair<long, Vector3> pair in current)
                {
                    _previous[pair.Key] = pair.Value;
                }
                if (Positions.Count == 0)
                {
                    return false;
                }
                // With 3 positions the cursor values 0, 1, 2, 3 pick indexes 0, 1, 2, 0; the reset
                // below keeps the counter from growing without limit.
                Center = Positions[_cursor++ % Positions.Count];
                if (_cursor >= 1000000)
                {
                    _cursor = 0;
                }
                return !Character.InInterior(Center);
            }

            foreach (ZNetPeer znetPeer in _presence.Peers)
            {
                if (!znetPeer.IsReady())
                {
                    continue;
                }

                // A ready peer with no character fails the whole sample rather than being skipped.
                if (znetPeer.m_characterID.IsNone())
                {
                    return false;
                }

                ZDO zdo = ZDOMan.instance.GetZDO(znetPeer.m_characterID);
                // The character record must exist, be valid and be owned by the peer itself.
                if (
                    zdo == null
                    || !zdo.IsValid()
                    || zdo.GetOwner() != znetPeer.m_uid
                )
                {
                    return false;
                }

                bool hasHealth = zdo.GetFloat(ZDOVars.s_health, out float health);
                Vector3 position = zdo.GetPosition();
                // Health is checked only when it is present; this reads as (hasHealth &&
                // !Finite(health)) || !Finite(position).
                if (hasHealth && !Finite(health) || !Finite(position))
                {
                    return false;
                }

                // Dead characters add no position and are left out of current, so no segment will
                // start from them on the next pass.
                if (NativeCharacterHealth.IsAlive(zdo))
                {
                    if (Positions.Count >= 64)
                    {
                        return false;
                    }
                    Positions.Add(position);
                    if (_previous.TryGetValue(znetPeer.m_uid, out var from))
                    {
                        _segments.Add((from, position));
                    }
                    current[znetPeer.m_uid] = position;
                }
            }

            _previous.Clear();
            foreach (KeyValuePair<long, Vector3> pair in current)
            {
                _previous[pair.Key] = pair.Value;
            }

            if (Positions.Count == 0)
            {
                return false;
            }

            // Marked reliable only once at least one live position was found, even if the interior
            // check below then returns false.
            _actorsReliable = true;
            Center = Positions[_cursor++ % Positions.Count];
            if (_cursor >= 1000000)
            {
                _cursor = 0;
            }

            return !Character.InInterior(Center);
        }

        /// <summary>
        /// A NaN or infinite point is never in range; squared distances avoid a square root.
        /// </summary>
        public bool InRange(Vector3 point, float range)
        {
            return Finite(point) && (point - Center).sqrMagnitude <= range * range;
        }

        /// <summary>
        /// For each segment a to b, t is the clamped projection of the point onto it, giving the
        /// closest point c. Example: a=(0,0,0), b=(10,0,0), point=(5,3,0) gives t=0.5, c=(5,0,0),
        /// squared distance 9, so any distance of 3 or more matches. A zero-length segment uses a.
        /// </summary>
        public bool PlayerNear(Vector3 point, float distance)
        {
            foreach (var p in Positions)
            {
                if ((p - point).sqrMagnitude <= distance * distance)
                {
                    return true;
                }
            }

            foreach (var (a, b) in _segments)
            {
                var d = b - a;
                float t =
                    d.sqrMagnitude > 0.0f
                        ? Mathf.Clamp01(Vector3.Dot(point - a, d) / d.sqrMagnitude)
                        : 0.0f;
                var c = a + d * t;
                if ((point - c).sqrMagnitude <= distance * distance)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Also forgets previous positions, so the next sample produces no segments.
        /// </summary>
        public void ClearActors()
        {
            _actorsReliable = false;
            Positions.Clear();
            Records.Clear();
            _previous.Clear();
            _current.Clear();
            _segments.Clear();
        }

        /// <summary>
        /// Ends the index subscription and releases this scope from the provider before clearing
        /// the actor state.
        /// </summary>
        public void Dispose()
        {
            _index?.Dispose();
            _index = null;
            WorldObjectProvider.Current?.ReleaseScope(this);
            ClearActors();
        }
    }
}
