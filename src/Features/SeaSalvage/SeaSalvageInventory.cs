/*
 * Builds one combined inventory payload from one to four salvage source payloads.
 */
namespace HeimKit.Features.SeaSalvage;

using System;
using System.Collections.Generic;
using System.IO;
using HeimKit.Features.SeaSalvage.Models;

// Validates native item payloads and packs up to four of them into one
// four-slot inventory payload.  Unsupported payloads are rejected.
internal static class SeaSalvageInventory
{
    public static byte[] Pack(IReadOnlyList<SalvageSource> sources)
    {
        // An empty list, or one with more than four sources, throws before anything is written.
        if (sources.Count is < 1 or > 4) throw new ArgumentOutOfRangeException(nameof(sources));
        using var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream))
        {
            writer.Write(110);
            writer.Write((ushort)sources.Count);
            for (int index = 0; index < sources.Count; ++index)
            {
                // Each payload is cloned, so writing bytes 5 and 6 leaves the source's Original
                // unchanged.
                byte[] value = (byte[])sources[index].Original.Clone();
                // A payload shorter than ten bytes, with another first byte, or with bit 64 of
                // byte 8 clear, throws and discards the partial stream.
                if (value.Length < 10 || value[0] != 110 || (value[8] & 64) == 0) throw new InvalidDataException("Unsupported native item payload.");
                // Indexes 0 to 3 give byte pairs (0,0), (1,0), (0,1) and (1,1).
                value[5] = (byte)(index % 2);
                value[6] = (byte)(index / 2);
                // Each payload's first byte is dropped; the leading integer and count are written
                // once.
                writer.Write(value, 1, value.Length - 1);
            }
            writer.Flush();
            return stream.ToArray();
        }
    }
}
