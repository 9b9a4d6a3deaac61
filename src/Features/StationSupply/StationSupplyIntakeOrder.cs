/*
 * Rotates which intake of a multi-intake station is tried first on each feeding pass. For each
 * station it keeps the ZDO object, prefab, intake count and next start index, and it holds at most
 * 1024 stations.
 */
using System;
using System.Collections.Generic;
using HeimKit.Core.World;
using HeimKit.Features.StationSupply.Models;

namespace HeimKit.Features.StationSupply
{
    internal sealed class StationSupplyIntakeOrder
    {
        internal const int Capacity = 1024;
        private readonly Dictionary<ZDOID, (ZDO Station, int Prefab, int Intakes, int Next)> _entries =
            new Dictionary<ZDOID, (ZDO, int, int, int)>();
        private readonly AccessOrder<ZDOID> _order = new AccessOrder<ZDOID>();
        internal int Count => _entries.Count;

        internal int Start(ZDO station, int intakes)
        {
            if (intakes < 1) { throw new ArgumentOutOfRangeException(nameof(intakes)); }
            int start = 0;
            int prefab = station.GetPrefab();
            // A single-intake station always starts at 0. Its entry is refreshed only if it is
            // already tracked and is never added.
            if (intakes == 1)
            {
                if (_entries.ContainsKey(station.m_uid))
                {
                    _entries[station.m_uid] = (station, prefab, 1, 0);
                    _order.Touch(station.m_uid);
                }
                return 0;
            }
            if (_entries.TryGetValue(station.m_uid, out var old))
            {
                // The saved rotation is kept only for the same ZDO object, prefab and intake
                // count. Any change restarts at 0.
                if (ReferenceEquals(old.Station, station) && old.Prefab == prefab && old.Intakes == intakes) { start = old.Next; }
                _order.Touch(station.m_uid);
            }
            else
            {
                // At capacity, the key returned by _order.RemoveOldest() is dropped before the new
                // station is added.
                if (_entries.Count >= Capacity) { _entries.Remove(_order.RemoveOldest()); }
                _order.Add(station.m_uid);
            }
            // With two intakes, the first call returns 0 and saves 1, the next call returns 1 and
            // saves 0, and so on.
            _entries[station.m_uid] = (station, prefab, intakes, (start + 1) % intakes);
            return start;
        }

        internal void Clear()
        {
            _entries.Clear();
            _order.Clear();
        }
    }
}
