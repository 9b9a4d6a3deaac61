/*
 * Derives a key from a dungeon prefab name, a root position and a gateway string: it hashes them
 * with SHA-256 and returns the hash as lowercase hexadecimal text, so equal inputs always give the
 * same 64-character key.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace HeimKit.Features.SharedMap
{
    public static class SharedMapDungeonIdentity
    {
        public static string Create(string prefab, float x, float y, float z, string gateway)
        {
            // Rejects empty or oversized strings, and coordinates that fail the Finite check,
            // before any hashing happens.
            if (prefab.Length == 0 || prefab.Length > 128 || gateway.Length == 0 || gateway.Length > 512 || !SharedMapExploration.Finite(x) || !SharedMapExploration.Finite(y) || !SharedMapExploration.Finite(z))
                throw new ArgumentException("Invalid dungeon source identity.");
            using (MemoryStream stream = new MemoryStream())
            {
                using (BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8, true))
                {
                    // BinaryWriter writes each string as length-prefixed UTF-8. Negative zero
                    // compares equal to 0f and is written as positive zero, so both signs of zero
                    // give one key.
                    writer.Write(prefab); writer.Write(x == 0f ? 0f : x); writer.Write(y == 0f ? 0f : y); writer.Write(z == 0f ? 0f : z); writer.Write(gateway);
                }
                using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream.ToArray())).Replace("-", "").ToLowerInvariant();
            }
        }
    }
}
