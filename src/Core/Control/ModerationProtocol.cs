/*
 * Serializes moderation rows as a group byte followed by two length-prefixed UTF-8 strings, and
 * Decode reads that same layout back from a reassembled stream. Chunk splits the encoded bytes
 * into ZPackages of at most 12000 payload bytes each.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace HeimKit.Core.Control;

internal static class ModerationProtocol
{
    internal const string State = "HeimKit_Moderation";
    internal const string Action = "HeimKit_Moderate";
    internal const int ChunkBytes = 12000;

    internal static byte[] Encode(ModerationRow[] rows)
    {
        using (var memory = new MemoryStream())
        using (var w = new BinaryWriter(memory, Encoding.UTF8, leaveOpen: true))
        {
            foreach (var row in rows) { w.Write((byte)row.Group); w.Write(row.Id); w.Write(row.Name); }
            return memory.ToArray();
        }
    }

    internal static ZPackage Chunk(byte[] bytes, int offset, out int next)
    {
        int length = Math.Min(ChunkBytes, bytes.Length - offset); next = offset + length;
        byte[] part = new byte[length + 1];
        // The flag byte has bit 1 for the first chunk and bit 2 for the last. For example, 20000
        // bytes gives flag 1 for the first 12000 bytes, then flag 2 for the remaining 8000.
        part[0] = (byte)((offset == 0 ? 1 : 0) | (next == bytes.Length ? 2 : 0));
        Buffer.BlockCopy(bytes, offset, part, 1, length);
        return new ZPackage(part);
    }

    internal static ModerationRow[] Decode(MemoryStream stream)
    {
        stream.Position = 0;
        using var r = new BinaryReader(stream, Encoding.UTF8, leaveOpen: true);
        var rows = new List<ModerationRow>();
        while (stream.Position < stream.Length)
        {
            var group = (RosterGroup)r.ReadByte();
            // Group bytes above 2 are rejected.
            if ((byte)group > 2) throw new InvalidDataException();
            rows.Add(new ModerationRow(group, r.ReadString(), r.ReadString()));
        }
        return rows.ToArray();
    }
}
