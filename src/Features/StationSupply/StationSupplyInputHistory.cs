/*
 * Remembers, for each chest and intake pair, the latest inventory read that found nothing usable,
 * so an unchanged chest does not have to be parsed again for that intake. Remember keeps an entry
 * only when the evidence still matches the chest's live data. TryGet returns it only while the
 * same ZDO object is valid and its data revision has not moved. Entries sit in a fixed ring of 256
 * slots that a dictionary indexes. A new key overwrites the slot after the previous write and
 * drops whichever key owned it.
 */
using System;
using System.Collections.Generic;
using HeimKit.Core.Native;
using HeimKit.Features.StationSupply.Models;

namespace HeimKit.Features.StationSupply
{
    internal sealed class StationSupplyInputHistory
    {
        internal const int Capacity = 256;
        private struct Failure
        {
            internal ZDO Record;
            internal ZDOID Chest;
            internal SupplyIntake Intake;
            internal uint Revision;
            internal InventoryReadEvidence Evidence;
        }
        /// <summary>
        /// Maps each chest and intake pair to its slot in _entries, so Count is the number of live
        /// entries.
        /// </summary>
        private readonly Dictionary<(ZDOID Chest, SupplyIntake Intake), int> _slots = new Dictionary<(ZDOID, SupplyIntake), int>();
        private readonly Failure[] _entries = new Failure[Capacity];
        private int _next;
        internal int Count => _slots.Count;

        internal bool TryGet(ZDO chest, SupplyIntake intake, out InventoryReadEvidence evidence)
        {
            evidence = default(InventoryReadEvidence);
            var key = (chest.m_uid, intake);
            if (!_slots.TryGetValue(key, out int index)) { return false; }
            Failure failure = _entries[index];
            // Any mismatch means the chest record was replaced, went invalid or changed data. The
            // slot is emptied, and its Intake becomes null so that a later ring overwrite treats
            // it as free.
            if (!ReferenceEquals(failure.Record, chest) || !chest.IsValid() ||
                failure.Revision != chest.DataRevision)
            {
                _slots.Remove(key);
                _entries[index] = default(Failure);
                return false;
            }
            evidence = failure.Evidence;
            return true;
        }

        internal void Remember(ZDO chest, SupplyIntake intake, uint parsedRevision,
            byte[] parsedInventory, InventoryReadEvidence evidence)
        {
            // Only the two "nothing to take" statuses are cached. The chest's current item array
            // must also be the very instance that was parsed, at the same revision.
            if ((evidence.Status != "no_compatible_resource" && evidence.Status != "no_allowed_item") ||
                parsedInventory == null || !chest.IsValid() || chest.DataRevision != parsedRevision ||
                !ReferenceEquals(chest.GetByteArray(ZDOVars.s_items, null), parsedInventory)) { return; }

            var key = (chest.m_uid, intake);
            // A key that is already known rewrites its own slot without advancing _next.
            // Otherwise, after 256 distinct keys, the 257th key takes slot 0 and evicts its owner.
            if (!_slots.TryGetValue(key, out int index))
            {
                index = _next;
                _next = (_next + 1) % Capacity;
                Failure previous = _entries[index];
                if (previous.Intake != null) { _slots.Remove((previous.Chest, previous.Intake)); }
                _slots.Add(key, index);
            }
            _entries[index] = new Failure { Record = chest, Chest = chest.m_uid, Intake = intake,
                Revision = parsedRevision, Evidence = evidence };
        }

        internal void Clear()
        {
            _slots.Clear();
            Array.Clear(_entries, 0, _entries.Length);
            _next = 0;
        }
    }
}
