/*
 * Chooses which intake of a multi-intake station to try first, advancing one step per call so that
 * successive calls cycle through the intakes. Each station UID keeps its owning ZDO object,
 * prefab, intake count and next start; a change in any of these restarts at intake 0. The number
 * of stations is capped at Capacity, and when the cap is reached the station returned by
 * _order.RemoveOldest is dropped.
 */
using System;
using System.Collections.Generic;
using HeimKit.Core.World;

namespace HeimKit.Features.StationSupply
{
  // Rotation between a station's intakes is kept locally and bounded.
  // Eviction only resets a station's starting intake.
  internal sealed class StationSupplyIntakeOrder
  {
    internal const int Capacity = 1024;
    readonly Dictionary<ZDOID, (ZDO Owner, int Prefab, int Count, int Next)>
      _entries = new();
    readonly AccessOrder<ZDOID> _order = new();
    internal int Count => _entries.Count;
    internal int Start(ZDO station, int intakes)
    {
      if (intakes < 1) throw new ArgumentOutOfRangeException(nameof(intakes));
      var start = 0;
      var prefab = station.GetPrefab();
      // A single intake always starts at 0; an existing entry is only refreshed and touched, and
      // no new entry is added.
      if (intakes == 1)
      {
        if (_entries.ContainsKey(station.m_uid))
        {
          _entries[station.m_uid] = (station, prefab, 1, 0);
          _order.Touch(station.m_uid);
        }
        return 0;
      }
      if (_entries.TryGetValue(station.m_uid, out var existing))
      {
        // If the ZDO object, prefab or intake count changed, start stays 0 rather than reusing a
        // Next that may not fit the new count.
        if (ReferenceEquals(existing.Owner, station) &&
            existing.Prefab == prefab && existing.Count == intakes)
          start = existing.Next;
        _order.Touch(station.m_uid);
      }
      else
      {
        if (_entries.Count >= Capacity)
          _ = _entries.Remove(_order.RemoveOldest());
        _order.Add(station.m_uid);
      }
      // Example: with 3 intakes and a stored Next of 2, this call returns 2 and stores 0 for the
      // next call.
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
