using System;
using System.Collections.Generic;
using HarmonyLib;

namespace HeimKit.Core.Native;

internal static class NativeInventory
{
    /// <summary>
    /// Item records are read with this version number, and Empty() writes it as the header.
    /// </summary>
    internal const int Format = 110;
    private const int MaxPackageSize = 1048576;

    /// <summary>
    /// Reading both fields runs the Accessors static initializer, so a failure to resolve either
    /// member shows up here rather than at the first reload.
    /// </summary>
    internal static void CheckCompatibility()
    {
        _ = Accessors.Load;
        _ = Accessors.Revision;
    }

    /// <summary>
    /// Refused while the container is in use. The revision is overwritten just before Load runs.
    /// </summary>
    internal static void Reload(Container container)
    {
        if (container.IsInUse()) throw new InvalidOperationException("An open inventory cannot be reloaded for a supply transfer.");
        Accessors.Revision(container) = uint.MaxValue;
        Accessors.Load(container);
    }

    /// <summary>
    /// Same as the overload below, with the read evidence thrown away.
    /// </summary>
    internal static InventoryWithdrawal? WithdrawOne(byte[] bytes, int width, int height,
        IReadOnlyList<int> preferred, Func<int, bool>? accept = null)
    {
        InventoryReadEvidence evidence;
        return WithdrawOne(bytes, width, height, preferred, out evidence, accept);
    }

    /// <summary>
    /// Layout used throughout: a 4-byte format, a little-endian ushort stack count at bytes 4-5,
    /// then item records back to back. Within a record, bytes 4-5 are grid x and y and byte 7 holds
    /// flags. Flag 4 puts 2 extra bytes before offset 8, and flag 8 marks a 2-byte field at that
    /// offset holding the stack. Malformed input returns null with the status left at
    /// "invalid_inventory".
    /// </summary>
    internal static InventoryWithdrawal? WithdrawOne(byte[] bytes, int width, int height,
        IReadOnlyList<int> preferred, out InventoryReadEvidence evidence, Func<int, bool>? accept = null)
    {
        evidence = new InventoryReadEvidence { Status = "invalid_inventory" };
        if (bytes == null || bytes.Length < 6 || bytes.Length > MaxPackageSize ||
            width < 1 || height < 1 || width * height > 512) return null;
        ZPackage package = new ZPackage(bytes);
        try
        {
            if (package.ReadInt() != Format)
            {
                evidence.Status = "unsupported_inventory_format";
                return null;
            }

            int count = package.ReadUShort();
            evidence.Stacks = count;
            // More stacks than cells means duplicate slots must exist, so the data is rejected
            // before any parsing.
            if (count > width * height) return null;
            int bestStart = -1, bestEnd = 0, bestStack = 0, bestPrefab = 0, bestRank = int.MaxValue;
            long bestOffset = 0;
            bool cheated = false;
            // One bit per cell, 8 x 64 = 512. For example, slot 130 is word 2, bit 2.
            Span<ulong> occupied = stackalloc ulong[8];
            occupied.Clear();
            for (int index = 0; index < count; index++)
            {
                int start = package.GetPos();
                var loaded = ItemDrop.ItemData.Load(package, (Version.Item)Format);
                int prefab = loaded.Item1;
                ItemDrop.ItemData data = loaded.Item2;
                int end = package.GetPos();
                if (end - start < 9 || prefab == 0 || data.m_stack < 1 || data.m_quality < 1 ||
                    data.m_gridPos.x < 0 || data.m_gridPos.y < 0 ||
                    data.m_gridPos.x >= width || data.m_gridPos.y >= height)
                    return null;
                int slot = data.m_gridPos.y * width + data.m_gridPos.x;
                ulong bit = 1UL << (slot & 63);
                // Two stacks claiming the same cell make the whole inventory invalid.
                if ((occupied[slot >> 6] & bit) != 0) return null;
                occupied[slot >> 6] |= bit;
                bool allowed = accept != null && accept(prefab);
                // With a filter, the first accepted stack in stored order wins and preferred is
                // ignored.
                if (accept != null && bestStart < 0 && allowed)
                {
                    bestStart = start;
                    bestEnd = end;
                    bestStack = data.m_stack;
                    bestPrefab = prefab;
                    cheated = data.m_cheated;
                    // This is the offset of the 16-bit stack count, which moves 2 bytes later when
                    // flag 4 is set.
                    bestOffset = start + 8 + ((bytes[start + 7] & 4) != 0 ? 2 : 0);
                }

                for (int rank = 0; accept == null && rank < preferred.Count; rank++)
                {
                    if (prefab != preferred[rank]) continue;
                    allowed = true;
                    // A lower rank wins. On equal rank the earlier stack is kept.
                    if (rank >= bestRank) break;
                    bestRank = rank;
                    bestStart = start;
                    bestEnd = end;
                    bestStack = data.m_stack;
                    bestPrefab = prefab;
                    cheated = data.m_cheated;
                    bestOffset = start + 8 + ((bytes[start + 7] & 4) != 0 ? 2 : 0);
                    break;
                }

                if (!allowed)
                {
                    evidence.Rejected++;
                    if (evidence.FirstRejected == 0) evidence.FirstRejected = prefab;
                }
            }

            // Trailing bytes after the last record also make the inventory invalid.
            if (package.GetPos() != package.Size()) return null;
            if (bestStart < 0)
            {
                evidence.Status = count == 0 ? "empty_inventory" :
                    accept == null ? "no_compatible_resource" : "no_allowed_item";
                return null;
            }
            byte[] updated;
            if (bestStack == 1)
            {
                // When a single item is taken, the whole record is cut out and the header count
                // drops by one.
                updated = new byte[bytes.Length - (bestEnd - bestStart)];
                Buffer.BlockCopy(bytes, 0, updated, 0, bestStart);
                Buffer.BlockCopy(bytes, bestEnd, updated, bestStart, bytes.Length - bestEnd);
                updated[4] = (byte)(count - 1);
                updated[5] = (byte)((count - 1) >> 8);
            }
            else
            {
                updated = (byte[])bytes.Clone();
                // Otherwise the stack count is lowered in place, little-endian. For example, 300
                // becomes 299, written as 0x2B 0x01.
                updated[bestOffset] = (byte)(bestStack - 1);
                updated[bestOffset + 1] = (byte)((bestStack - 1) >> 8);
            }

            var result = new InventoryWithdrawal
            {
                ItemBytes = CanonicalItem(bytes, bestStart, bestEnd),
                Bytes = updated,
                Prefab = bestPrefab,
                Cheated = cheated,
                OriginalStack = bestStack
            };
            evidence.Status = "resource_selected";
            return result;
        }
        catch (System.IO.IOException) { return null; }
        catch (ArgumentException) { return null; }
        catch (IndexOutOfRangeException) { return null; }
    }
    /// <summary>
    /// Plans up to maximum (1-64) single-item withdrawals without changing the bytes. Each pick
    /// takes one unit from the lowest-ranked stack that still has units left, and ties go to the
    /// earlier stack. room can end the batch early.
    /// </summary>
    internal static InventoryBatch? WithdrawMany(byte[] bytes, int width, int height,
        IReadOnlyList<int> preferred, int maximum, out InventoryReadEvidence evidence,
        Func<int, bool>? accept = null, Func<int, bool>? room = null)
    {
        evidence = new InventoryReadEvidence { Status = "invalid_inventory" };
        if (bytes == null || bytes.Length < 6 || bytes.Length > MaxPackageSize ||
            width < 1 || height < 1 || width * height > 512 || maximum < 1 || maximum > 64) return null;
        ZPackage package = new(bytes);
        try
        {
            if (package.ReadInt() != Format)
            {
                evidence.Status = "unsupported_inventory_format";
                return null;
            }

            int count = package.ReadUShort();
            evidence.Stacks = count;
            if (count > width * height) return null;
            var records = new List<InventoryBatch.Stack>(count);
            Span<ulong> occupied = stackalloc ulong[8];
            occupied.Clear();
            for (int index = 0; index < count; index++)
            {
                int start = package.GetPos();
                var loaded = ItemDrop.ItemData.Load(package, (Version.Item)Format);
                int prefab = loaded.Item1;
                ItemDrop.ItemData data = loaded.Item2;
                int end = package.GetPos();
                if (end - start < 9 || prefab == 0 || data.m_stack < 1 || data.m_quality < 1 ||
                    data.m_gridPos.x < 0 || data.m_gridPos.y < 0 ||
                    data.m_gridPos.x >= width || data.m_gridPos.y >= height) return null;
                int slot = data.m_gridPos.y * width + data.m_gridPos.x;
                ulong bit = 1UL << (slot & 63);
                if ((occupied[slot >> 6] & bit) != 0) return null;
                occupied[slot >> 6] |= bit;
                // int.MaxValue marks a stack that is never picked, because the strict comparison
                // below can never select it.
                int rank = int.MaxValue;
                if (accept != null)
                {
                    if (accept(prefab)) rank = 0;
                }
                else
                    for (int cursor = 0; cursor < preferred.Count; cursor++)
                        if (prefab == preferred[cursor]) { rank = cursor; break; }
                if (rank == int.MaxValue)
                {
                    evidence.Rejected++;
                    if (evidence.FirstRejected == 0) evidence.FirstRejected = prefab;
                }
                records.Add(new InventoryBatch.Stack
                {
                    Start = start, End = end,
                    Offset = start + 8 + ((bytes[start + 7] & 4) != 0 ? 2 : 0),
                    Prefab = prefab, Original = data.m_stack, Remaining = data.m_stack,
                    Rank = rank, Cheated = data.m_cheated
                });
            }

            if (package.GetPos() != package.Size()) return null;
            var result = new InventoryBatch(bytes, records);
            while (result.Items.Count < maximum)
            {
                int bestIndex = -1, bestRank = int.MaxValue;
                for (int index = 0; index < records.Count; index++)
                    if (records[index].Remaining > 0 && records[index].Rank < bestRank)
                    {
                        bestIndex = index;
                        bestRank = records[index].Rank;
                    }

                // The batch stops at the first pick that room refuses. It does not skip to another
                // stack.
                if (bestIndex < 0 || room != null && !room(records[bestIndex].Prefab)) break;
                var record = records[bestIndex];
                // The canonical bytes are built once per source stack and shared by every item
                // taken from it.
                record.Canonical ??= CanonicalItem(bytes, record.Start, record.End);
                result.Items.Add(new InventoryWithdrawal
                {
                    SourceIndex = bestIndex, ItemBytes = record.Canonical!, Prefab = record.Prefab,
                    Cheated = record.Cheated, OriginalStack = record.Remaining
                });
                record.Remaining--;
                records[bestIndex] = record;
            }

            if (result.Items.Count == 0)
            {
                evidence.Status = count == 0 ? "empty_inventory" :
                    accept == null ? "no_compatible_resource" : "no_allowed_item";
                return null;
            }
            evidence.Status = "resource_selected";
            return result;
        }
        catch (System.IO.IOException) { return null; }
        catch (ArgumentException) { return null; }
        catch (IndexOutOfRangeException) { return null; }
    }

    /// <summary>
    /// A valid inventory with zero stacks: format 110 in the low byte of the int, then a count of
    /// 0.
    /// </summary>
    internal static byte[] Empty()
        => new[] { (byte)Format, (byte)0, (byte)0, (byte)0, (byte)0, (byte)0 };

    /// <summary>
    /// Builds a standalone one-unit record. The flag-8 field is removed and its flag cleared, grid
    /// x and y become 0, and every other byte is kept as is. InsertOne depends on this form, since
    /// it rejects item bytes that do not load with a stack of 1.
    /// </summary>
    private static byte[] CanonicalItem(byte[] bytes, int start, int end)
    {
        byte flags = bytes[start + 7];
        bool durability = (flags & 8) != 0;
        int offset = start + 8 + ((flags & 4) != 0 ? 2 : 0);
        var canonical = new byte[end - start - (durability ? 2 : 0)];
        if (durability)
        {
            Buffer.BlockCopy(bytes, start, canonical, 0, offset - start);
            Buffer.BlockCopy(bytes, offset + 2, canonical, offset - start, end - offset - 2);
        }
        else Buffer.BlockCopy(bytes, start, canonical, 0, canonical.Length);
        canonical[4] = 0;
        canonical[5] = 0;
        canonical[7] = (byte)(flags & ~8);
        return canonical;
    }

    /// <summary>
    /// True when a stored record equals the canonical form, ignoring only grid position and the
    /// flag-8 field. This lets stacks differing only in count and cell merge.
    /// </summary>
    private static bool SameItem(byte[] bytes, int start, int end, byte[] canonical)
    {
        byte flags = bytes[start + 7];
        bool durability = (flags & 8) != 0;
        int prefix = 8 + ((flags & 4) != 0 ? 2 : 0);
        int offset = prefix + (durability ? 2 : 0);
        return end - start - (durability ? 2 : 0) == canonical.Length &&
            canonical[4] == 0 && canonical[5] == 0 && canonical[6] == bytes[start + 6] &&
            canonical[7] == (byte)(flags & ~8) &&
            bytes.AsSpan(start, 4).SequenceEqual(canonical.AsSpan(0, 4)) &&
            bytes.AsSpan(start + 8, prefix - 8).SequenceEqual(canonical.AsSpan(8, prefix - 8)) &&
            bytes.AsSpan(start + offset, end - start - offset).SequenceEqual(canonical.AsSpan(prefix));
    }

    /// <summary>
    /// Same as the overload below, with the read evidence thrown away.
    /// </summary>
    internal static byte[]? InsertOne(byte[] original, int width, int height,
        InventoryWithdrawal item, int maximumStack)
    {
        InventoryReadEvidence evidence;
        return InsertOne(original, width, height, item, maximumStack, out evidence);
    }

    internal static byte[]? InsertOne(byte[] original, int width, int height,
        InventoryWithdrawal item, int maximumStack, out InventoryReadEvidence evidence)
    {
        evidence = new InventoryReadEvidence { Status = "invalid_inventory" };
        if (original == null || original.Length < 6 || original.Length > MaxPackageSize ||
            width < 1 || height < 1 || width > 256 || height > 256 || width * height > 512 ||
            maximumStack < 1 || maximumStack > ushort.MaxValue || item.ItemBytes.Length < 13) return null;
        try
        {
            ZPackage itemPackage = new ZPackage(item.ItemBytes);
            var loaded = ItemDrop.ItemData.Load(itemPackage, (Version.Item)Format);
            int prefab = loaded.Item1;
            ItemDrop.ItemData data = loaded.Item2;
            // Only a single-unit record matching the claimed prefab with no trailing bytes is
            // accepted.
            if (prefab != item.Prefab || data.m_stack != 1 || itemPackage.GetPos() != itemPackage.Size()) return null;
            ZPackage package = new(original);
            if (package.ReadInt() != Format)
            {
                evidence.Status = "unsupported_inventory_format";
                return null;
            }

            int count = package.ReadUShort();
            if (count > width * height) return null;
            evidence.Stacks = count;
            Span<bool> occupied = stackalloc bool[width * height];
            occupied.Clear();
            int mergeStart = -1;
            int mergeStack = 0;
            for (int index = 0; index < count; index++)
            {
                int start = package.GetPos();
                var stored = ItemDrop.ItemData.Load(package, (Version.Item)Format);
                int storedPrefab = stored.Item1;
                ItemDrop.ItemData storedData = stored.Item2;
                int end = package.GetPos();
                if (end - start < 13 || storedPrefab == 0 || storedData.m_stack < 1 || storedData.m_quality < 1 ||
                    storedData.m_gridPos.x < 0 || storedData.m_gridPos.y < 0 ||
                    storedData.m_gridPos.x >= width || storedData.m_gridPos.y >= height) return null;
                int slot = storedData.m_gridPos.y * width + storedData.m_gridPos.x;
                if (occupied[slot]) return null;
                occupied[slot] = true;
                // The first matching stack below maximumStack in stored order receives the unit.
                if (mergeStart < 0 && storedPrefab == item.Prefab && storedData.m_stack < maximumStack &&
                    SameItem(original, start, end, item.ItemBytes))
                {
                    mergeStart = start;
                    mergeStack = storedData.m_stack;
                }
            }

            if (package.GetPos() != package.Size()) return null;
            if (mergeStart >= 0)
            {
                byte flags = original[mergeStart + 7];
                int stackOffset = mergeStart + 8 + ((flags & 4) != 0 ? 2 : 0);
                bool durability = (flags & 8) != 0;
                // Without flag 8 the record has no stack field, so 2 bytes are inserted and the
                // flag set. This growth can exceed the size limit.
                if (original.Length + (durability ? 0 : 2) > MaxPackageSize)
                {
                    evidence.Status = "inventory_size_limit";
                    return null;
                }
                var updated = new byte[original.Length + (durability ? 0 : 2)];
                if (durability) Buffer.BlockCopy(original, 0, updated, 0, original.Length);
                else
                {
                    Buffer.BlockCopy(original, 0, updated, 0, stackOffset);
                    Buffer.BlockCopy(original, stackOffset, updated, stackOffset + 2,
                        original.Length - stackOffset);
                    updated[mergeStart + 7] |= 8;
                }
                updated[stackOffset] = (byte)(mergeStack + 1);
                updated[stackOffset + 1] = (byte)((mergeStack + 1) >> 8);
                evidence.Status = "item_stacked";
                return updated;
            }

            // Otherwise the first free cell in row-major order is used. For example, with width 8,
            // slot 10 is x 2, y 1.
            int slotIndex = -1;
            for (int index = 0; index < occupied.Length; index++)
                if (!occupied[index])
                {
                    slotIndex = index;
                    break;
                }

            if (slotIndex < 0)
            {
                evidence.Status = "inventory_full";
                return null;
            }

            if (original.Length + item.ItemBytes.Length > MaxPackageSize)
            {
                evidence.Status = "inventory_size_limit";
                return null;
            }

            var result = new byte[original.Length + item.ItemBytes.Length];
            Buffer.BlockCopy(original, 0, result, 0, original.Length);
            Buffer.BlockCopy(item.ItemBytes, 0, result, original.Length, item.ItemBytes.Length);
            // The appended canonical record carries position 0,0, so it is given the chosen cell
            // here.
            result[original.Length + 4] = (byte)(slotIndex % width);
            result[original.Length + 5] = (byte)(slotIndex / width);
            result[4] = (byte)(count + 1);
            result[5] = (byte)((count + 1) >> 8);
            evidence.Status = "item_inserted";
            return result;
        }
        catch (System.IO.IOException) { return null; }
        catch (ArgumentException) { return null; }
        catch (IndexOutOfRangeException) { return null; }
    }

    private static class Accessors
    {
        internal static readonly AccessTools.FieldRef<Container, uint> Revision =
            NativeAccess.Field<Container, uint>("m_lastRevision");

        internal static readonly Func<Container, bool> Load =
            NativeAccess.Method<Func<Container, bool>>(typeof(Container), "Load", Array.Empty<Type>());
    }

    private struct InsertionStack
    {
        internal byte[] Bytes;
        internal int Start;
        internal int End;
        internal int Count;
        internal int Prefab;
        internal int Slot;
    }
}
