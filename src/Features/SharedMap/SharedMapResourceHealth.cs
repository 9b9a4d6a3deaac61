/*
 * Reads a base64 health blob, an Int32 count followed by that many Single section health values,
 * into how many sections remain out of the expected count. Progress does the validation and
 * counting, and Sections reduces its result to a flag that is true when nothing remains.
 * TracksProgress names the kinds whose map labels use that result.
 */
using System;
using System.IO;
using HeimKit.Features.SharedMap.Models;

namespace HeimKit.Features.SharedMap;

/// <summary>Decodes health compactly when remaining sections are the only consumer.</summary>
public static class SharedMapResourceHealth
{
    internal static bool TracksProgress(ResourceKind kind) =>
        kind is ResourceKind.Copper or ResourceKind.Silver or ResourceKind.BlackMarble;

    /// <summary>Returns whether no sections remain, or <c>null</c> when the health cannot be read.</summary>
    public static bool? Sections(string? encoded, int expected) =>
        Progress(encoded, expected) is { } progress ? progress.RemainingSections == 0 : null;

    /// <summary>Decodes base64 health into mining progress; empty health still means fully mineable.</summary>
    public static MiningProgress? Progress(string? encoded, int expected)
    {
        // This bounds the decoded buffer at 4 + 8192 * 4 bytes and rules out a zero or negative
        // total.
        if (expected is < 1 or > 8192)
        {
            return null;
        }
        // Empty health counts every section as remaining.
        if (encoded!.Length == 0)
        {
            return new(expected, expected);
        }
        // Preflight before base64 allocation.
        if (encoded.Length > 4 * ((4 + expected * 4 + 2) / 3))
        {
            return null;
        }
        try
        {
            // Valid input is exactly 4 + expected * 4 bytes. For expected 1 that is 8 bytes, whose
            // base64 form is 4 * ((8 + 2) / 3) = 12 characters, the same cap checked above.
            byte[] data = Convert.FromBase64String(encoded);
            if (data.Length != 4 + expected * 4)
            {
                return null;
            }
            using var reader = new BinaryReader(new MemoryStream(data, writable: false));
            // The stored count, read little-endian like the floats after it, must equal the
            // caller's expected count.
            if (reader.ReadInt32() != expected)
            {
                return null;
            }
            int remaining = 0;
            for (int i = 0; i < expected; i++)
            {
                // Any positive health counts as remaining, and zero or negative counts as mined
                // out. A NaN or infinite value rejects the whole blob.
                float health = reader.ReadSingle();
                if (!SharedMapExploration.Finite(health))
                {
                    return null;
                }
                if (health > 0)
                {
                    remaining++;
                }
            }
            return new(remaining, expected);
        }
        catch (FormatException) { return null; }
    }
}
