/*
 * Keeps one serialized inventory buffer, with a byte range per stack, and the withdrawals staged
 * against those stacks. Each withdrawal names its stack by SourceIndex and has already taken one
 * unit from that stack's Remaining. Limit trims the staged list and returns the dropped units.
 * Bytes then rebuilds the buffer once and caches it. After Bytes has been read, Limit always
 * throws, so all trimming has to happen before the buffer is built.
 */
using System.Collections.Generic;

namespace HeimKit.Core.Native;

// Owns staged stack splits until ownership acceptance and vanilla load complete.
sealed class InventoryBatch
{
    internal readonly byte[] Original;
    internal readonly List<Stack> Stacks;
    byte[] _bytes;
    internal readonly List<InventoryWithdrawal> Items = new();

    internal InventoryBatch(byte[] original, List<Stack> stacks)
    {
        Original = original;
        Stacks = stacks;
    }

    /// <summary>
    /// Keeps the first count withdrawals and gives one unit back to the source stack of each
    /// dropped one. For example, with 5 items, Limit(3) adds one to Remaining on the stacks of
    /// items 3 and 4. A count of Items.Count changes nothing, and a count of 0 drops everything.
    /// </summary>
    internal void Limit(int count)
    {
        if (_bytes != null || count < 0 || count > Items.Count)
            throw new System.InvalidOperationException("Invalid staged inventory batch limit.");
        for (var i = count; i < Items.Count; i++)
        {
            // Stack is a struct, so the code edits a copy and must store it back into the list;
            // without that write-back the increment would be lost.
            var stack = Stacks[Items[i].SourceIndex];
            stack.Remaining++;
            Stacks[Items[i].SourceIndex] = stack;
        }
        Items.RemoveRange(count, Items.Count - count);
    }

    internal byte[] Bytes
    {
        get
        {
            if (_bytes != null)
                return _bytes;
            // The new length starts at the original size and loses the byte range of each emptied
            // stack; the 16-bit stack count shrinks by one for each such stack.
            var length = Original.Length;
            var count = Stacks.Count;
            foreach (var stack in Stacks)
                if (stack.Remaining == 0)
                {
                    length -= stack.End - stack.Start;
                    count--;
                }
            var bytes = new byte[length];
            // Copies the 6-byte header, then overwrites bytes 4 and 5 with the new stack count,
            // low byte first, so 300 becomes 44 then 1.
            System.Buffer.BlockCopy(Original, 0, bytes, 0, 6);
            bytes[4] = (byte)count;
            bytes[5] = (byte)(count >> 8);
            var destination = 6;
            foreach (var stack in Stacks)
            {
                if (stack.Remaining == 0)
                    continue;
                System.Buffer.BlockCopy(Original, stack.Start, bytes, destination, stack.End - stack.Start);
                if (stack.Remaining != stack.Original)
                {
                    // Offset is an absolute position in Original and is moved into the new buffer.
                    // For example, Start 100, Offset 104 and destination 40 give 44.
                    var offset = destination + stack.Offset - stack.Start;
                    bytes[offset] = (byte)stack.Remaining;
                    bytes[offset + 1] = (byte)(stack.Remaining >> 8);
                }
                destination += stack.End - stack.Start;
            }
            return _bytes = bytes;
        }
    }

    /// <summary>
    /// Start and End bound a stack's bytes in Original, with End exclusive. Offset is where its
    /// 16-bit count sits.
    /// </summary>
    internal struct Stack
    {
        internal int Start;
        internal int End;
        internal int Offset;
        internal int Prefab;
        internal int Original;
        internal int Remaining;
        internal int Rank;
        internal bool Cheated;
        internal byte[] Canonical;
    }
}

sealed class InventoryWithdrawal
{
    internal int SourceIndex;
    internal int Prefab;
    internal int OriginalStack;
    internal bool Cheated;
    internal byte[] Bytes = System.Array.Empty<byte>();
    internal byte[] ItemBytes = System.Array.Empty<byte>();
}
