/*
 * Packs one to four SalvageSource payloads into one buffer. The buffer is an int header, a ushort
 * count, then each source's Original bytes without its first byte, with bytes 5 and 6 set to the
 * slot's position.
 */
using HeimKit.Features.SeaSalvage.Models;
using System;
using System.Collections.Generic;
using System.IO;

namespace HeimKit.Features.SeaSalvage;

internal static class SeaSalvageInventory
{
    public static byte[] Pack(IReadOnlyList<SalvageSource> sources)
    {
        if (sources.Count is < 1 or > 4) throw new ArgumentOutOfRangeException(nameof(sources));
        using var output = new MemoryStream();
        using var writer = new BinaryWriter(output);
        writer.Write(110);
        writer.Write((ushort)sources.Count);
        for (int slot = 0; slot < sources.Count; slot++)
        {
            // The payload is cloned so the source's Original stays unchanged.
            var payload = (byte[])sources[slot].Original.Clone();
            if (payload.Length < 10 || payload[0] != 110 || (payload[8] & 64) == 0)
                throw new InvalidDataException("Unsupported native item payload.");
            // Two columns: slot 0 gives (0,0), 1 gives (1,0), 2 gives (0,1), and 3 gives (1,1).
            payload[5] = (byte)(slot % 2); payload[6] = (byte)(slot / 2);
            writer.Write(payload, 1, payload.Length - 1);
        }
        writer.Flush();
        return output.ToArray();
    }
}
