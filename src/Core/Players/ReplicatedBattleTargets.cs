using System;
using System.Collections.Generic;
using System.Globalization;
using HeimKit.Core.Native;
using HeimKit.Core.Prefabs;
using HeimKit.Core.World;
using UnityEngine;

namespace HeimKit.Core.Players;

/// <summary>
/// Battle evidence read from replicated world records alone, for when live AI sampling finds
/// none: an alive, untamed monster whose record says it is alerted or has a target, within 32
/// units of a joined player's owned, alive character. Each sample reads at most 512 records in
/// all, and stops at the first match.
/// </summary>
internal sealed class ReplicatedBattleTargets
{
    private const float Range = 32f;
    private const int RecordLimit = 512;
    private readonly List<Vector2s> _zones = new List<Vector2s>(4);
    /// <summary>
    /// _peer makes successive samples start with the next player; _offset moves the start inside
    /// a zone on by what was read, so a zone holding more records than the limit is covered over
    /// several samples.
    /// </summary>
    private int _peer, _offset;

    internal bool Sample(IPlayerPresence presence, ZDOMan world, out Match match)
    {
        match = default;
        var peers = presence.Peers;
        if (world == null || peers.Count == 0) return false;
        int read = 0;
        for (int n = 0; n < peers.Count && read < RecordLimit; n++)
        {
            if (_peer >= peers.Count) _peer = 0;
            var peer = peers[_peer++];
            var player = peer.IsReady() && !peer.m_characterID.IsNone()
                ? world.GetZDO(peer.m_characterID) : null;
            if (player == null || !player.IsValid() || player.GetOwner() != peer.m_uid ||
                !NativeCharacterHealth.IsAlive(player)) continue;
            var position = player.GetPosition();
            if (!position.Finite()) continue;
            // The corners of the square 32 units around the player name every zone it overlaps;
            // with zones 64 units wide that is at most four.
            _zones.Clear();
            for (int corner = 0; corner < 4; corner++)
            {
                var zone = ZoneSystem.GetZone(position + new Vector3(
                    (corner & 1) == 0 ? -Range : Range, 0f, (corner & 2) == 0 ? -Range : Range));
                if (!_zones.Contains(zone)) _zones.Add(zone);
            }
            foreach (var zone in _zones)
            {
                var records = WorldObjectProvider.BorrowSector(world, zone);
                if (records == null || records.Count == 0) continue;
                int count = Math.Min(records.Count, RecordLimit - read);
                read += count;
                for (int i = 0; i < count; i++)
                {
                    var record = records[(_offset + i) % records.Count];
                    if (Hostile(record, position, out var prefab, out float distance))
                    {
                        match = new Match(record, prefab, peer.m_uid, distance);
                        return true;
                    }
                }
            }
        }
        // Wraps long before int overflow; a wrap only shifts where crowded zones are read from.
        _offset = (_offset + read) % 1000000;
        return false;
    }

    private static bool Hostile(ZDO record, Vector3 player, out PrefabInfo prefab, out float distance)
    {
        prefab = null;
        distance = 0f;
        // The flag and distance checks come first because they are cheap; the prefab is looked up
        // only for the few records that pass them.
        if (record == null || !record.IsValid() || !record.GetBool(ZDOVars.s_alert, false) &&
            !record.GetBool(ZDOVars.s_haveTargetHash, false)) return false;
        var position = record.GetPosition();
        if (!position.Finite() || (position - player).sqrMagnitude > Range * Range ||
            record.GetBool(ZDOVars.s_tamed, false) || !NativeCharacterHealth.IsAlive(record) ||
            !PrefabRegistry.Current.TryKnown(record.GetPrefab(), out prefab) ||
            PrefabRegistry.Component<MonsterAI>(prefab.Prefab) == null ||
            PrefabRegistry.Component<Character>(prefab.Prefab) == null) return false;
        distance = (position - player).magnitude;
        return true;
    }

    internal void Reset()
    {
        _peer = _offset = 0;
        _zones.Clear();
    }

    internal readonly struct Match
    {
        private readonly ZDOID _record;
        private readonly long _owner, _peer;
        private readonly PrefabInfo _prefab;
        private readonly float _distance;
        private readonly bool _alerted, _hasTarget;

        internal Match(ZDO record, PrefabInfo prefab, long peer, float distance)
        {
            _record = record.m_uid;
            _owner = record.GetOwner();
            _prefab = prefab;
            _peer = peer;
            _distance = distance;
            _alerted = record.GetBool(ZDOVars.s_alert, false);
            _hasTarget = record.GetBool(ZDOVars.s_haveTargetHash, false);
        }

        /// <summary>
        /// Starts with a space so it can be appended to a log line as more fields.
        /// </summary>
        internal string Describe() =>
            " replicated_prefab=" + _prefab.Name + " replicated_record=" + _record +
            " replicated_owner=" + _owner + " near_peer=" + _peer +
            " distance_m=" + _distance.ToString("F1", CultureInfo.InvariantCulture) +
            " alerted=" + _alerted + " has_target=" + _hasTarget;
    }
}
