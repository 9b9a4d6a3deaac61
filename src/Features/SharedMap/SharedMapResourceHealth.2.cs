/*
 * Decodes a base64 snapshot of per-section health into a count of sections still standing, and
 * Sections reduces that to a mined-out flag. Null means the snapshot could not be read.
 */
using System.IO;
using HeimKit.Features.SharedMap.Models;

namespace HeimKit.Features.SharedMap;

public static class SharedMapResourceHealth
{
    internal static bool TracksProgress(ResourceKind kind) =>
        kind == ResourceKind.Copper || kind == ResourceKind.Silver || kind == ResourceKind.BlackMarble;

    public static bool? Sections(string encoded, int expected)
    {
        var progress = Progress(encoded, expected);
        return progress.HasValue ? progress.Value.RemainingSections == 0 : null;
    }

    public static HeimKit.Features.SharedMap.Models.MiningProgress? Progress(string encoded, int expected)
    {
        const int maximum = 8192;
        if (expected < 1 || expected > maximum) return null;
        // An empty snapshot counts as untouched, so all expected sections remain.
        if (encoded.Length == 0) return new HeimKit.Features.SharedMap.Models.MiningProgress(expected, expected);
        // Rejects oversized input before decoding, using the padded base64 length of a 4-byte
        // count plus 4 bytes per section. For one section that is 12 characters.
        if (encoded.Length > 4 * ((4 + expected * 4 + 2) / 3)) return null;
        try
        {
            var bytes = Convert.FromBase64String(encoded);
            if (bytes.Length != 4 + expected * 4) return null;
            using var reader = new BinaryReader(new MemoryStream(bytes, false));
            // The stored count must equal expected, and each float after it must be finite. Only
            // positive health counts as remaining.
            if (reader.ReadInt32() != expected) return null;
            var remaining = 0;
            for (var i = 0; i < expected; i++)
            {
                var health = reader.ReadSingle();
                if (!SharedMapExploration.Finite(health)) return null;
                if (health > 0) remaining++;
            }
            return new HeimKit.Features.SharedMap.Models.MiningProgress(remaining, expected);
        }
        catch (FormatException) { return null; }
    }
}
