using System;
using System.IO;
using System.Security.Cryptography;

namespace HeimKit.Features.SharedMap;

/// <summary>Derives stable dungeon identities from a prefab name, a position and a gateway.</summary>
public static class SharedMapDungeonIdentity
{
    /// <summary>Returns a lowercase SHA-256 hex digest for one validated dungeon source.</summary>
    /// <remarks>Strings are length-prefixed and fields are written in a fixed order, so distinct sources cannot share an encoding.</remarks>
    public static string Create(string prefab, float x, float y, float z, string gateway)
    {
        // Limits are checked before hashing so an empty name or a non-finite coordinate never
        // yields an identity; anything outside them throws rather than producing a digest.
        if (prefab.Length == 0 || prefab.Length > 128 ||
            gateway.Length == 0 || gateway.Length > 512 ||
            !SharedMapExploration.Finite(x) || !SharedMapExploration.Finite(y) || !SharedMapExploration.Finite(z))
            throw new ArgumentException("Invalid dungeon source identity.");
        using var buffer = new MemoryStream();
        using (var writer = new BinaryWriter(buffer, System.Text.Encoding.UTF8, true))
        {
            writer.Write(prefab);
            // Negative zero compares equal to zero, so it is written as positive zero and both
            // signs hash to the same identity.
            writer.Write(x == 0 ? 0f : x);
            writer.Write(y == 0 ? 0f : y);
            writer.Write(z == 0 ? 0f : z);
            writer.Write(gateway);
        }
        using var hash = SHA256.Create();
        // Hyphens from BitConverter are stripped, giving 64 lowercase hex characters for the
        // 32-byte digest.
        return BitConverter.ToString(hash.ComputeHash(buffer.ToArray())).Replace("-", "").ToLowerInvariant();
    }
}
