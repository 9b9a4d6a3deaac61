/*
 * Reads and rewrites a container's saved inventory bytes to take items out or put one item in,
 * working on the raw data instead of live inventory objects. Every entry point first parses the
 * whole blob: a four-byte format that must equal Format, a two-byte stack count, then one record
 * per stack, each loaded with the game's item reader so its prefab, count, quality and grid cell
 * can be checked. Any bad record, shared cell or trailing byte rejects the blob. Edits splice
 * records and patch the count and position fields in a new array, and an evidence status reports
 * why a call succeeded or failed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;

namespace HeimKit.Core.Native;

/// <summary>
/// Native inventory accessors and data layout.
/// </summary>
internal static class NativeInventory
{
    /// <summary>
    /// The only inventory format accepted; blobs starting with any other int are refused with
    /// unsupported_inventory_format, and Empty writes this value as its header.
    /// </summary>
    internal const int Format = 110;

    /// <summary>
    /// Reflection handles resolved once, when this nested class is first touched: the container's
    /// cached revision field and its parameterless Load method.
    /// </summary>
    private static class Accessors
    {
        internal static readonly AccessTools.FieldRef<Container, uint> Revision =
            NativeAccess.Field<Container, uint>("m_lastRevision");
        internal static readonly Func<Container, bool> Load =
            NativeAccess.Method<Func<Container, bool>>(typeof(Container), "Load", Array.Empty<Type>());
    }

    /// <summary>
    /// Reading both fields forces Accessors' static initializer to run, so the member lookups
    /// happen at this call and not during the first transfer.
    /// </summary>
    internal static void CheckCompatibility()
    {
        _ = Accessors.Load;
        _ = Accessors.Revision;
    }

    /// <summary>
    /// Makes a container load its inventory again. It refuses while the container is in use, so an
    /// open inventory window never has its contents replaced underneath it, and it overwrites the
    /// cached revision with uint.MaxValue before calling Load.
    /// </summary>
    internal static void Reload(Container container)
    {
        if (container.IsInUse()) throw new InvalidOperationException("An open inventory cannot be reloaded for a supply transfer.");
        Accessors.Revision(container) = uint.MaxValue;
        Accessors.Load(container);
    }

    /// <summary>
    /// Same as the overload below, with the evidence discarded.
    /// </summary>
    internal static InventoryWithdrawal WithdrawOne(byte[] bytes, int width, int height,
        IReadOnlyList<int> preferred, Func<int, bool> accept = null)
        => WithdrawOne(bytes, width, height, preferred, out _, accept);

    /// <summary>
    /// Picks one stack and takes a single item from it, returning the new inventory bytes plus the
    /// taken item as a one-count record. With accept, the first stack in file order whose prefab
    /// passes wins; without it, the stack whose prefab sits earliest in preferred wins, with ties
    /// going to the earlier stack.
    /// </summary>
    internal static InventoryWithdrawal WithdrawOne(byte[] bytes, int width, int height,
        IReadOnlyList<int> preferred, out InventoryReadEvidence evidence,
        Func<int, bool> accept = null)
    {
        // Status stays invalid_inventory for every early null that does not set its own reason.
        evidence = new InventoryReadEvidence { Status = "invalid_inventory" };
        // The 512-cell cap matches the 8 × 64-bit occupancy bitmap below, and six bytes is the
        // smallest possible header: the format int plus the stack count.
        if (bytes == null || bytes.Length < 6 || bytes.Length > 1048576 || width < 1 || height < 1 ||
            width * height > 512) return null;
        var p = new ZPackage(bytes);
        // Malformed records can make the reader fail or run past the end; the catches below turn
        // those failures into a null result.
        try
        {
            if (p.ReadInt() != Format) { evidence.Status = "unsupported_inventory_format"; return null; }
            int n = p.ReadUShort();
            evidence.Stacks = n;
            // More stacks than cells cannot be laid out without sharing a cell.
            if (n > width * height) return null;
            int best = -1, end = 0, bestRank = int.MaxValue, stack = 0, prefab = 0, offset = 0;
            bool cheated = false;
            // Occupancy bitmap: a cell's index is y * width + x, index >> 6 picks the word and
            // index & 63 picks the bit. Example: width 8 and cell (3,2) give index 19, word 0, bit
            // 19.
            Span<ulong> grid = stackalloc ulong[8];
            grid.Clear();
            for (int i = 0; i < n; i++)
            {
                int stackStart = p.GetPos();
                var (prefabId, item) = ItemDrop.ItemData.Load(p, (Version.Item)Format);
                int stackEnd = p.GetPos();
                // Each record must exceed the minimum length, name a prefab, hold at least one
                // item of quality one or above, and lie inside the grid; anything else rejects the
                // whole blob.
                if (stackEnd - stackStart < 9 || prefabId == 0 || item.m_stack < 1 || item.m_quality < 1 ||
                    item.m_gridPos.x < 0 || item.m_gridPos.y < 0 || item.m_gridPos.x >= width || item.m_gridPos.y >= height)
                    return null;
                int index = item.m_gridPos.y * width + item.m_gridPos.x;
                ulong bit = 1ul << (index & 63);
                // A second stack in a cell that is already used means the data is inconsistent, so
                // the blob is refused.
                if ((grid[index >> 6] & bit) != 0) return null;
                grid[index >> 6] |= bit;
                bool allowed = accept != null && accept(prefabId);
                // In accept mode only the first allowed stack is kept; later allowed stacks still
                // count as allowed but do not replace it.
                if (accept != null && best < 0 && allowed)
                {
                    best = stackStart; end = stackEnd; stack = item.m_stack; prefab = prefabId; cheated = item.m_cheated;
                    // This is the position of the two-byte stack count inside the record: eight
                    // bytes in, plus two more when flag bit 4 of byte 7 is set. WithdrawMany,
                    // CanonicalItem and InsertOne use the same rule.
                    offset = stackStart + 8 + ((bytes[stackStart + 7] & 4) != 0 ? 2 : 0);
                }
                // Preferred mode ranks stacks by list index: a lower index replaces the current
                // choice, and an equal or higher one leaves it. Example: with preferred [A, B] and
                // stacks B then A, B is chosen at rank 1, then A replaces it at rank 0.
                for (int j = 0; accept == null && j < preferred.Count; j++)
                    if (prefabId == preferred[j]) { allowed = true; if (j >= bestRank) break; bestRank = j; best = stackStart; end = stackEnd; stack = item.m_stack; prefab = prefabId; cheated = item.m_cheated; offset = stackStart + 8 + ((bytes[stackStart + 7] & 4) != 0 ? 2 : 0); break; }
                // Counts stacks that no rule allows and records the first such prefab in the
                // evidence.
                if (!allowed) { evidence.Rejected++; if (evidence.FirstRejected == 0) evidence.FirstRejected = prefabId; }
            }
            // Leftover bytes after the declared stacks mean the count and the data disagree.
            if (p.GetPos() != p.Size()) return null;
            // The failure reason separates an empty inventory from one whose stacks were all
            // filtered out by preferred or by accept.
            if (best < 0) { evidence.Status = n == 0 ? "empty_inventory" : accept == null ? "no_compatible_resource" : "no_allowed_item"; return null; }
            // A larger stack keeps its record in a copy, and only its count field is rewritten;
            // example: a stack of 5 becomes 4, written as bytes 4, 0.
            byte[] next;
            // A single item leaves nothing behind, so its whole record is spliced out and the
            // little-endian stack count at bytes 4 and 5 drops by one.
            if (stack == 1)
            {
                next = new byte[bytes.Length - (end - best)];
                Buffer.BlockCopy(bytes, 0, next, 0, best);
                Buffer.BlockCopy(bytes, end, next, best, bytes.Length - end);
                next[4] = (byte)(n - 1); next[5] = (byte)((n - 1) >> 8);
            }
            else { next = (byte[])bytes.Clone(); next[offset] = (byte)(stack - 1); next[offset + 1] = (byte)((stack - 1) >> 8); }
            // ItemBytes is cut from the unedited input, so it describes the item as it was before
            // this withdrawal.
            var withdrawal = new InventoryWithdrawal { ItemBytes = CanonicalItem(bytes, best, end), Bytes = next, Prefab = prefab, Cheated = cheated, OriginalStack = stack };
            evidence.Status = "resource_selected";
            return withdrawal;
        }
        catch (IOException) { return null; }
        catch (ArgumentException) { return null; }
        catch (IndexOutOfRangeException) { return null; }
    }

    /// <summary>
    /// Plans up to maximum single-item withdrawals without editing the bytes; the batch is built
    /// from the original bytes and the parsed stacks. Ranking follows WithdrawOne's rule, except
    /// that accept gives every allowed stack rank 0.
    /// </summary>
    internal static InventoryBatch WithdrawMany(byte[] bytes, int width, int height,
        IReadOnlyList<int> preferred, int maximum, out InventoryReadEvidence evidence,
        Func<int, bool> accept = null, Func<int, bool> room = null)
    {
        evidence = new InventoryReadEvidence { Status = "invalid_inventory" };
        if (bytes == null || bytes.Length < 6 || bytes.Length > 1048576 || width < 1 || height < 1 ||
            width * height > 512 || maximum < 1 || maximum > 64) return null;
        var p = new ZPackage(bytes);
        try
        {
            if (p.ReadInt() != Format) { evidence.Status = "unsupported_inventory_format"; return null; }
            int n = p.ReadUShort(); evidence.Stacks = n;
            if (n > width * height) return null;
            var stacks = new List<InventoryBatch.Stack>(n);
            Span<ulong> grid = stackalloc ulong[8];
            grid.Clear();
            for (int i = 0; i < n; i++)
            {
                int start = p.GetPos();
                var (prefab, item) = ItemDrop.ItemData.Load(p, (Version.Item)Format);
                int end = p.GetPos();
                if (end - start < 9 || prefab == 0 || item.m_stack < 1 || item.m_quality < 1 ||
                    item.m_gridPos.x < 0 || item.m_gridPos.y < 0 || item.m_gridPos.x >= width || item.m_gridPos.y >= height) return null;
                int index = item.m_gridPos.y * width + item.m_gridPos.x;
                ulong bit = 1ul << (index & 63);
                if ((grid[index >> 6] & bit) != 0) return null; grid[index >> 6] |= bit;
                // int.MaxValue marks a stack that no rule allows; such a stack is never picked.
                int rank = int.MaxValue;
                if (accept != null) { if (accept(prefab)) rank = 0; }
                else for (int r = 0; r < preferred.Count; r++) if (prefab == preferred[r]) { rank = r; break; }
                if (rank == int.MaxValue) { evidence.Rejected++; if (evidence.FirstRejected == 0) evidence.FirstRejected = prefab; }
                // Every stack is listed, allowed or not, so SourceIndex follows the blob's stack
                // order.
                stacks.Add(new InventoryBatch.Stack { Start = start, End = end, Offset = start + 8 + ((bytes[start + 7] & 4) != 0 ? 2 : 0), Prefab = prefab, Original = item.m_stack, Remaining = item.m_stack, Rank = rank, Cheated = item.m_cheated });
            }
            if (p.GetPos() != p.Size()) return null;
            var batch = new InventoryBatch(bytes, stacks);
            // Greedy fill: each round takes one item from the lowest-ranked stack that still has
            // items, choosing the earliest stack on ties. Example: maximum 3 with stacks A (rank
            // 0, 2 items) and B (rank 1, 5 items) gives A, A, B.
            while (batch.Items.Count < maximum)
            {
                int best = -1, rank = int.MaxValue;
                for (int i = 0; i < stacks.Count; i++) if (stacks[i].Remaining > 0 && stacks[i].Rank < rank) { best = i; rank = stacks[i].Rank; }
                // A refusal from room ends the whole batch instead of moving on to another prefab.
                if (best < 0 || (room != null && !room(stacks[best].Prefab))) break;
                var selected = stacks[best];
                // The one-count record is built once per stack and reused for every item taken
                // from that stack.
                selected.Canonical ??= CanonicalItem(bytes, selected.Start, selected.End);
                // OriginalStack is the count before this pick, so two items taken from a stack of
                // 2 record 2, then 1.
                batch.Items.Add(new InventoryWithdrawal { SourceIndex = best, ItemBytes = selected.Canonical, Prefab = selected.Prefab, Cheated = selected.Cheated, OriginalStack = selected.Remaining });
                // Writing the element back keeps the decremented count and the cached record for
                // the next round.
                selected.Remaining--; stacks[best] = selected;
            }
            if (batch.Items.Count == 0) { evidence.Status = n == 0 ? "empty_inventory" : accept == null ? "no_compatible_resource" : "no_allowed_item"; return null; }
            evidence.Status = "resource_selected"; return batch;
        }
        catch (IOException) { return null; }
        catch (ArgumentException) { return null; }
        catch (IndexOutOfRangeException) { return null; }
    }

    /// <summary>
    /// Bytes of an inventory with no stacks: the format as a little-endian int, followed by a zero
    /// stack count.
    /// </summary>
    internal static byte[] Empty() => new byte[] { Format, 0, 0, 0, 0, 0 };

    /// <summary>
    /// Turns one stack record into a standalone one-count record. It drops the two-byte count when
    /// flag bit 8 of byte 7 marks one as present, clears that flag, and zeroes bytes 4 and 5, which
    /// InsertOne later fills with the target cell's x and y. Example: a stacked 20-byte record
    /// becomes 18 bytes.
    /// </summary>
    private static byte[] CanonicalItem(byte[] bytes, int start, int end)
    {
        byte flags = bytes[start + 7];
        bool stacked = (flags & 8) != 0;
        int countOffset = start + 8 + ((flags & 4) != 0 ? 2 : 0);
        var canonical = new byte[end - start - (stacked ? 2 : 0)];
        if (stacked)
        {
            Buffer.BlockCopy(bytes, start, canonical, 0, countOffset - start);
            Buffer.BlockCopy(bytes, countOffset + 2, canonical, countOffset - start, end - countOffset - 2);
        } else Buffer.BlockCopy(bytes, start, canonical, 0, canonical.Length);
        canonical[4] = 0; canonical[5] = 0; canonical[7] = (byte)(flags & ~8);
        return canonical;
    }

    /// <summary>
    /// True when a stack record equals a canonical item apart from its grid position, flag bit 8
    /// and the optional count bytes. The lengths must agree once the count is removed, bytes 0 to
    /// 3, byte 6 and the bytes before the count must match, and everything after the count must
    /// match the canonical tail.
    /// </summary>
    private static bool SameItem(byte[] bytes, int start, int end, byte[] canonical)
    {
        byte flags = bytes[start + 7];
        bool stacked = (flags & 8) != 0;
        int countOffset = 8 + ((flags & 4) != 0 ? 2 : 0);
        int tailOffset = countOffset + (stacked ? 2 : 0);
        return end - start - (stacked ? 2 : 0) == canonical.Length && canonical[4] == 0 && canonical[5] == 0 &&
               canonical[6] == bytes[start + 6] && canonical[7] == (flags & ~8) &&
               bytes.AsSpan(start, 4).SequenceEqual(canonical.AsSpan(0, 4)) &&
               bytes.AsSpan(start + 8, countOffset - 8).SequenceEqual(canonical.AsSpan(8, countOffset - 8)) &&
               bytes.AsSpan(start + tailOffset, end - start - tailOffset).SequenceEqual(canonical.AsSpan(countOffset));
    }

    /// <summary>
    /// Same as the overload below, with the evidence discarded.
    /// </summary>
    internal static byte[] InsertOne(byte[] original, int width, int height,
        InventoryWithdrawal item, int maximumStack)
        => InsertOne(original, width, height, item, maximumStack, out _);

    /// <summary>
    /// Adds one item, either by raising the count of the first matching stack that is below
    /// maximumStack or by placing the item in the first free cell in row-major order.
    /// </summary>
    internal static byte[] InsertOne(byte[] original, int width, int height,
        InventoryWithdrawal item, int maximumStack, out InventoryReadEvidence evidence)
    {
        evidence = new InventoryReadEvidence { Status = "invalid_inventory" };
        // Width and height are capped at 256 because a new item's x and y are written as single
        // bytes, and maximumStack must fit the two-byte count.
        if (original == null || original.Length < 6 || original.Length > 1048576 || width < 1 || height < 1 ||
            width > 256 || height > 256 ||
            width * height > 512 || maximumStack < 1 || maximumStack > 65535 || item.ItemBytes.Length < 13) return null;
        try
        {
            // The item must load on its own as exactly one item of the claimed prefab with no
            // trailing bytes, which records built by CanonicalItem satisfy.
            var single = new ZPackage(item.ItemBytes);
            var (prefab, loadedItem) = ItemDrop.ItemData.Load(single, (Version.Item)Format);
            if (prefab != item.Prefab || loadedItem.m_stack != 1 || single.GetPos() != single.Size()) return null;
            var p = new ZPackage(original);
            if (p.ReadInt() != Format) { evidence.Status = "unsupported_inventory_format"; return null; }
            int n = p.ReadUShort();
            if (n > width * height) return null;
            evidence.Stacks = n;
            Span<bool> occupied = stackalloc bool[width * height];
            occupied.Clear();
            int match = -1, matchStack = 0;
            for (int i = 0; i < n; i++)
            {
                int start = p.GetPos();
                var (prefabId, itemData) = ItemDrop.ItemData.Load(p, (Version.Item)Format);
                int end = p.GetPos();
                if (end - start < 13 || prefabId == 0 || itemData.m_stack < 1 || itemData.m_quality < 1 ||
                    itemData.m_gridPos.x < 0 || itemData.m_gridPos.y < 0 || itemData.m_gridPos.x >= width || itemData.m_gridPos.y >= height)
                    return null;
                int slot = itemData.m_gridPos.y * width + itemData.m_gridPos.x;
                if (occupied[slot]) return null; occupied[slot] = true;
                // Only the first compatible stack is used; if every matching stack is full, or the
                // items differ in any compared byte, the item goes to a new cell.
                if (match < 0 && prefabId == item.Prefab && itemData.m_stack < maximumStack && SameItem(original, start, end, item.ItemBytes))
                {
                    match = start; matchStack = itemData.m_stack;
                }
            }
            if (p.GetPos() != p.Size()) return null;
            if (match >= 0)
            {
                byte flags = original[match + 7];
                int offset = match + 8 + ((flags & 4) != 0 ? 2 : 0);
                // A record without a count field gets two bytes inserted at the count position and
                // flag bit 8 set; a record that already has one is rewritten in place.
                bool wasStacked = (flags & 8) != 0;
                if (original.Length + (wasStacked ? 0 : 2) > 1048576) { evidence.Status = "inventory_size_limit"; return null; }
                var stacked = new byte[original.Length + (wasStacked ? 0 : 2)];
                if (wasStacked) Buffer.BlockCopy(original, 0, stacked, 0, original.Length);
                else { Buffer.BlockCopy(original, 0, stacked, 0, offset); Buffer.BlockCopy(original, offset, stacked, offset + 2, original.Length - offset); stacked[match + 7] |= 8; }
                // Example: a matched stack of 1 with no count field grows by two bytes and gets
                // count 2, written as bytes 2, 0.
                stacked[offset] = (byte)(matchStack + 1); stacked[offset + 1] = (byte)((matchStack + 1) >> 8);
                evidence.Status = "item_stacked";
                return stacked;
            }
            // The first free cell is found in row-major order. Example: with width 5 and cells 0
            // to 6 taken, free is 7, which is written as x 2, y 1.
            int free = -1; for (int i = 0; i < occupied.Length; i++) if (!occupied[i]) { free = i; break; }
            if (free < 0) { evidence.Status = "inventory_full"; return null; }
            if (original.Length + item.ItemBytes.Length > 1048576) { evidence.Status = "inventory_size_limit"; return null; }
            var next = new byte[original.Length + item.ItemBytes.Length];
            Buffer.BlockCopy(original, 0, next, 0, original.Length);
            // The record is appended after the last stack, so existing records keep their byte
            // positions.
            Buffer.BlockCopy(item.ItemBytes, 0, next, original.Length, item.ItemBytes.Length);
            next[original.Length + 4] = (byte)(free % width); next[original.Length + 5] = (byte)(free / width);
            // The header count rises by one; n was already limited by the cell count, so n + 1
            // fits in two bytes.
            next[4] = (byte)(n + 1); next[5] = (byte)((n + 1) >> 8);
            evidence.Status = "item_inserted"; return next;
        }
        catch (IOException) { return null; }
        catch (ArgumentException) { return null; }
        catch (IndexOutOfRangeException) { return null; }
    }

    /// <summary>
    /// Adds items in order, each as InsertOne would (onto the first matching stack below its
    /// maximumStacks entry, else into the first free cell), and stops at the first that does not
    /// fit. accepted is how many were placed; nothing placed returns null with the reason.
    /// </summary>
    internal static byte[] InsertMany(byte[] original, int width, int height,
        IReadOnlyList<InventoryWithdrawal> items, int[] maximumStacks, out int accepted,
        out InventoryReadEvidence evidence)
    {
        accepted = 0;
        evidence = new InventoryReadEvidence { Status = "invalid_inventory" };
        if (original == null || original.Length < 6 || original.Length > 1048576 || width < 1 || height < 1 ||
            width > 256 || height > 256 || width * height > 512 || items == null || maximumStacks == null ||
            items.Count < 1 || maximumStacks.Length != items.Count) return null;
        try
        {
            // Every item must be a valid one-count record, as InsertOne requires.
            for (int i = 0; i < items.Count; i++)
            {
                if (maximumStacks[i] < 1 || maximumStacks[i] > 65535 || items[i].ItemBytes.Length < 13) return null;
                var single = new ZPackage(items[i].ItemBytes);
                var (prefab, loadedItem) = ItemDrop.ItemData.Load(single, (Version.Item)Format);
                if (prefab != items[i].Prefab || loadedItem.m_stack != 1 || single.GetPos() != single.Size()) return null;
            }
            var p = new ZPackage(original);
            if (p.ReadInt() != Format) { evidence.Status = "unsupported_inventory_format"; return null; }
            int n = p.ReadUShort();
            if (n > width * height) return null;
            evidence.Stacks = n;
            Span<bool> occupied = stackalloc bool[width * height];
            occupied.Clear();
            var stacks = new List<InsertionStack>(n + items.Count);
            for (int i = 0; i < n; i++)
            {
                int start = p.GetPos();
                var (prefabId, itemData) = ItemDrop.ItemData.Load(p, (Version.Item)Format);
                int end = p.GetPos();
                if (end - start < 13 || prefabId == 0 || itemData.m_stack < 1 || itemData.m_quality < 1 ||
                    itemData.m_gridPos.x < 0 || itemData.m_gridPos.y < 0 || itemData.m_gridPos.x >= width || itemData.m_gridPos.y >= height)
                    return null;
                int slot = itemData.m_gridPos.y * width + itemData.m_gridPos.x;
                if (occupied[slot]) return null; occupied[slot] = true;
                stacks.Add(new InsertionStack { Bytes = original, Start = start, End = end, Count = itemData.m_stack, Prefab = prefabId, Slot = slot });
            }
            if (p.GetPos() != p.Size()) return null;
            // Length tracks the size of the result: a stack gains two bytes when it first gets a
            // count field, and a new stack adds its record.
            long length = original.Length;
            evidence.Status = "inventory_full";
            for (; accepted < items.Count; accepted++)
            {
                var item = items[accepted];
                int match = -1;
                for (int s = 0; s < stacks.Count; s++)
                    if (stacks[s].Prefab == item.Prefab && stacks[s].Count < maximumStacks[accepted] &&
                        SameItem(stacks[s].Bytes, stacks[s].Start, stacks[s].End, item.ItemBytes)) { match = s; break; }
                if (match >= 0)
                {
                    var stack = stacks[match];
                    int grow = (stack.Bytes[stack.Start + 7] & 8) == 0 && stack.Count == 1 ? 2 : 0;
                    if (length + grow > 1048576) { evidence.Status = "inventory_size_limit"; break; }
                    length += grow; stack.Count++; stacks[match] = stack;
                    continue;
                }
                int free = -1; for (int i = 0; i < occupied.Length; i++) if (!occupied[i]) { free = i; break; }
                if (free < 0) { evidence.Status = "inventory_full"; break; }
                if (length + item.ItemBytes.Length > 1048576) { evidence.Status = "inventory_size_limit"; break; }
                length += item.ItemBytes.Length; occupied[free] = true;
                stacks.Add(new InsertionStack { Bytes = item.ItemBytes, Start = 0, End = item.ItemBytes.Length, Count = 1, Prefab = item.Prefab, Slot = free });
            }
            if (accepted == 0) return null;
            // Records keep their order, new ones follow the last original stack. Each gets its
            // cell and count written; a count above one on a record without the count field
            // inserts the two bytes and sets flag bit 8.
            var next = new byte[length];
            Buffer.BlockCopy(original, 0, next, 0, 6);
            next[4] = (byte)stacks.Count; next[5] = (byte)(stacks.Count >> 8);
            int at = 6;
            foreach (var stack in stacks)
            {
                byte flags = stack.Bytes[stack.Start + 7];
                int offset = 8 + ((flags & 4) != 0 ? 2 : 0);
                bool add = (flags & 8) == 0 && stack.Count > 1;
                if (add)
                {
                    Buffer.BlockCopy(stack.Bytes, stack.Start, next, at, offset);
                    Buffer.BlockCopy(stack.Bytes, stack.Start + offset, next, at + offset + 2, stack.End - stack.Start - offset);
                    next[at + 7] |= 8;
                }
                else Buffer.BlockCopy(stack.Bytes, stack.Start, next, at, stack.End - stack.Start);
                next[at + 4] = (byte)(stack.Slot % width); next[at + 5] = (byte)(stack.Slot / width);
                if ((next[at + 7] & 8) != 0) { next[at + offset] = (byte)stack.Count; next[at + offset + 1] = (byte)(stack.Count >> 8); }
                at += stack.End - stack.Start + (add ? 2 : 0);
            }
            evidence.Status = "items_inserted"; return next;
        }
        catch (IOException) { return null; }
        catch (ArgumentException) { return null; }
        catch (IndexOutOfRangeException) { return null; }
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
