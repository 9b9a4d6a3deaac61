/*
 * Caches the result of an inventory read that found nothing usable for an intake, so a caller can
 * skip rereading the same chest until its data changes. Remember stores an entry only for one of
 * two no-match statuses, and only while the parsed bytes are still the chest's current items array
 * at the parsed revision. TryGet returns the entry only while the same ZDO object is valid and its
 * DataRevision is unchanged, and drops it otherwise. Entries live in a fixed array used as a ring,
 * with a dictionary mapping each (chest UID, intake) pair to its slot.
 */
using System;
using System.Collections.Generic;
using HeimKit.Core.Native;
using HeimKit.Features.StationSupply.Models;

namespace HeimKit.Features.StationSupply
{
  // Remembers exact no-match facts about a chest's current DataRevision,
  // keyed by chest and intake, in a fixed ring of entries.
  internal sealed class StationSupplyInputHistory
  {
    internal const int Capacity = 256;
    /// <summary>
    /// Maps each key to its index in _entries; each mapped slot holds an entry whose Chest and
    /// Intake equal that key, which is how eviction rebuilds the key to remove.
    /// </summary>
    readonly Dictionary<(ZDOID Chest, SupplyIntake Intake), int> _slots = new();
    readonly Failure[] _entries = new Failure[Capacity];
    /// <summary>
    /// Next slot to overwrite when a new key arrives; it wraps at Capacity, so the 257th new key
    /// reuses slot 0 and evicts whatever key held it.
    /// </summary>
    int _next;

    internal int Count => _slots.Count;
    internal bool TryGet(ZDO chest, SupplyIntake intake, out InventoryReadEvidence evidence)
    {
      evidence = default;
      var key = (chest.m_uid, intake);
      if (!_slots.TryGetValue(key, out var slot)) return false;
      var existing = _entries[slot];
      if (existing.Record is not ZDO record || !ReferenceEquals(record, chest) ||
          !chest.IsValid() || existing.Revision != chest.DataRevision)
      {
        // A ZDO object can be recycled after deinitialize. Reference identity
        // plus current UID is the generation.
        _ = _slots.Remove(key);
        // A cleared slot has a null Intake, so a later overwrite of this slot by Remember removes
        // nothing from _slots.
        _entries[slot] = default;
        return false;
      }
      evidence = existing.Evidence;
      return true;
    }
    internal void Remember(ZDO chest, SupplyIntake intake, uint parsedRevision,
      byte[]? parsedInventory, InventoryReadEvidence evidence)
    {
      // Only no-match results are cached, and only if the parsed bytes are the very array the
      // chest holds now at the same revision; otherwise the evidence could describe other contents
      // and nothing is stored.
      if ((evidence.Status != "no_compatible_resource" &&
           evidence.Status != "no_allowed_item") ||
          parsedInventory is null || !chest.IsValid() ||
          chest.DataRevision != parsedRevision ||
          !ReferenceEquals(chest.GetByteArray(ZDOVars.s_items), parsedInventory))
        return;
      var key = (chest.m_uid, intake);
      // An existing key reuses its own slot, so refreshing a pair never advances the ring or
      // evicts another entry.
      if (!_slots.TryGetValue(key, out var slot))
      {
        slot = _next;
        _next = (_next + 1) % Capacity;
        var removed = _entries[slot].Intake;
        // A null Intake marks a slot that was never filled or was cleared, so there is no key to
        // evict.
        if (removed is not null) _ = _slots.Remove((_entries[slot].Chest, removed));
        _slots.Add(key, slot);
      }
      _entries[slot] = new()
      {
        Record = chest,
        Chest = chest.m_uid,
        Intake = intake,
        Revision = parsedRevision,
        Evidence = evidence
      };
    }
    internal void Clear()
    {
      _slots.Clear();
      Array.Clear(_entries, 0, _entries.Length);
      _next = 0;
    }
    /// <summary>
    /// Record is kept for the reference check in TryGet; Chest and Intake repeat the key so
    /// eviction can remove it from _slots.
    /// </summary>
    struct Failure
    {
      internal ZDO? Record;
      internal ZDOID Chest;
      internal SupplyIntake? Intake;
      internal uint Revision;
      internal InventoryReadEvidence Evidence;
    }
  }
}
