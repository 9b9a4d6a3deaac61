/*
 * Decodes a gzip-compressed terrain snapshot into a flat height array and compares two snapshots
 * for lowered terrain. Read returns null instead of throwing for any malformed, oversized or
 * inconsistent input, and also validates fields it does not keep, such as the salt and the paint
 * tiles. Lowered then compares the heights of two decoded snapshots.
 */
using System;
using System.IO;
using System.IO.Compression;
using HeimKit.Features.SharedMap.Models;

namespace HeimKit.Features.SharedMap
{
    public static class SharedMapTerrainData
    {
        public static TerrainSnapshot Read(byte[] compressed)
        {
            // Shares the compressed-size cap used for map tables.
            if (compressed == null || compressed.Length == 0 || compressed.Length > SharedMapTableData.MaximumCompressedBytes) return null;
            try
            {
                using var input = new MemoryStream(compressed, false);
                using var gzip = new GZipStream(input, CompressionMode.Decompress);
                using var raw = new MemoryStream();
                byte[] buf = new byte[8192]; int n;
                while ((n = gzip.Read(buf, 0, buf.Length)) > 0)
                {
                    // Decompressed data is capped at 4 MiB.
                    if (raw.Length + n > 4 * 1024 * 1024) return null;
                    raw.Write(buf, 0, n);
                }
                raw.Position = 0;
                using var reader = new BinaryReader(raw);
                if (reader.ReadInt32() != 1) return null;
                int operations = reader.ReadInt32();
                float centerX = reader.ReadSingle(), centerZ = reader.ReadSingle();
                float cellSize = reader.ReadSingle(), salt = reader.ReadSingle();
                // The salt must lie in 0 to 1000 but is only checked, not returned.
                if (operations < 0 || !Finite(centerX) || !Finite(centerZ) || !Finite(cellSize) || !Finite(salt) || salt < 0 || salt > 1000) return null;
                int count = reader.ReadInt32();
                // At most 257 by 257 height entries; an entry whose flag is 0 keeps height 0.
                if (count < 1 || count > 257 * 257) return null;
                var heights = new float[count];
                for (int i = 0; i < count; ++i)
                {
                    byte hasDelta = reader.ReadByte();
                    if (hasDelta > 1) return null;
                    if (hasDelta != 0)
                    {
                        // The stored height is the sum of the two values; the sum is checked too,
                        // since two large finite floats can add up to infinity.
                        float delta = reader.ReadSingle(), height = reader.ReadSingle();
                        // Preserve the signed value exactly; clamping terrain destruction would distort the shared surface.
                        if (!Finite(delta) || !Finite(height) || !Finite(delta + height)) return null;
                        heights[i] = delta + height;
                    }
                }
                int tiles = reader.ReadInt32();
                if (tiles < 0 || tiles > 256 * 256) return null;
                for (int i = 0; i < tiles; ++i)
                {
                    byte hasPaint = reader.ReadByte();
                    if (hasPaint > 1) return null;
                    // Paint tiles are validated as four finite floats each and then discarded.
                    if (hasPaint != 0) for (int j = 0; j < 4; ++j) if (!Finite(reader.ReadSingle())) return null;
                }
                // Trailing bytes make the snapshot invalid.
                if (reader.BaseStream.Position != reader.BaseStream.Length) return null;
                return new TerrainSnapshot(operations, centerX, centerZ, cellSize, heights);
            }
            catch (Exception error) when (error is IOException || error is InvalidDataException || error is ArgumentException) { return null; }
        }
        private static bool Finite(float value) => SharedMapExploration.Finite(value);
        /// <summary>
        /// True only when after has 1 to 64 more operations than before, both grids have the same
        /// length, and some cell dropped by more than 0.01; e.g. 5.0 to 4.98 counts, 5.0 to 4.995
        /// does not. The long cast keeps the difference from overflowing.
        /// </summary>
        public static bool Lowered(TerrainSnapshot before, TerrainSnapshot after)
        {
            if (before == null || after == null || after.Operations <= before.Operations ||
                (long)after.Operations - before.Operations > 64 || before.Heights.Length != after.Heights.Length) return false;
            for (int i = 0; i < before.Heights.Length; ++i) if (after.Heights[i] < before.Heights[i] - 0.01f) return true;
            return false;
        }
    }
}
