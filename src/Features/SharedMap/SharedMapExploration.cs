/*
 * Tracks which cells of a square exploration grid centred on the origin have been revealed, one
 * byte per cell, with nonzero meaning explored. TryPixel maps world X/Z positions to cells. Reveal
 * marks a disc of cells around a position, while Import and ImportPacked merge cells from an
 * unpacked byte array or a bit-packed one, never clearing any. ExploredPixels grows by the number
 * of cells each of these turns from 0 to 1, and ExportPacked produces the bit layout that
 * ImportPacked reads back.
 */
using System;

namespace HeimKit.Features.SharedMap {
    public sealed class SharedMapExploration {
        public int Size { get; }
        public float PixelSize { get; }
        public float Radius { get; }
        public float Interval { get; }
        public int ExploredPixels { get; private set; }
        internal byte[] Pixels { get; }
        public SharedMapExploration(int size, float pixelSize, float radius, float interval) {
            // Size must be a power of two from 16 to 4096; 256 passes because 256 & 255 is 0,
            // while 300 fails.
            if (size < 16 || size > 4096 || (size & (size - 1)) != 0 || !Finite(pixelSize) || pixelSize < 1 || pixelSize > 128 || !Finite(radius) || radius <= 0 || radius > 1000 || !Finite(interval) || interval < .1f || interval > 60)
                throw new ArgumentOutOfRangeException(nameof(size), "Unsupported native minimap geometry.");
            Size = size; PixelSize = pixelSize; Radius = radius; Interval = interval; Pixels = new byte[size * size];
        }
        /// <summary>
        /// Uses exact float comparison, so geometry must match bit for bit.
        /// </summary>
        public bool Matches(int size, float pixelSize, float radius, float interval) => Size == size && PixelSize == pixelSize && Radius == radius && Interval == interval;
        public static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
        private bool TryPixel(float x, float z, out int px, out int py) {
            px = py = 0;
            if (!Finite(x) || !Finite(z)) return false;
            // Half the grid's world width: Size 256 with PixelSize 12 spans -1536 to 1536.
            float world = (Size / 2) * PixelSize;
            if (x < -world || x >= world || z < -world || z >= world) return false;
            px = Utils.RoundToInt(x / PixelSize + Size / 2);
            py = Utils.RoundToInt(z / PixelSize + Size / 2);
            // Near the upper edge the result can reach Size. For example, x = 1535 gives 127.92 +
            // 128 = 255.92, which becomes 256 if rounded up and is then rejected here.
            return px >= 0 && px < Size && py >= 0 && py < Size;
        }
        public bool IsExplored(float x, float z) => TryPixel(x, z, out var px, out var py) && Pixels[py * Size + px] != 0;
        public bool IsExploredPixel(int x, int y) => x >= 0 && x < Size && y >= 0 && y < Size && Pixels[y * Size + x] != 0;
        internal int Import(byte[] source, int offset) {
            if (offset < 0 || source.Length - offset < Pixels.Length) throw new ArgumentException("Invalid terrain array.");
            int added = 0;
            // Cells are only ever set, never cleared, and any nonzero source byte becomes 1.
            for (int i = 0; i < Pixels.Length; i++) if (source[offset + i] != 0 && Pixels[i] == 0) { Pixels[i] = 1; added++; }
            ExploredPixels += added;
            return added;
        }
        public byte[] ExportPacked() {
            var packed = new byte[(Pixels.Length + 7) / 8];
            // Cell i goes to byte i / 8, bit i % 8, lowest bit first; cell 10 sets bit 2 of byte
            // 1.
            for (int i = 0; i < Pixels.Length; i++) if (Pixels[i] != 0) packed[i / 8] |= (byte)(1 << (i % 8));
            return packed;
        }
        public void ImportPacked(byte[] packed) {
            // The length must equal this grid's packed size, so bits from a differently sized map
            // are refused.
            if (packed.Length != (Pixels.Length + 7) / 8) throw new ArgumentException("Invalid packed terrain length.");
            int added = 0;
            for (int i = 0; i < Pixels.Length; i++) if ((packed[i / 8] & (1 << (i % 8))) != 0 && Pixels[i] == 0) { Pixels[i] = 1; added++; }
            ExploredPixels += added;
        }
        public int Reveal(float x, float z) {
            if (!TryPixel(x, z, out int px, out int py)) return 0;
            // The disc radius in cells is rounded up, so Radius 100 with PixelSize 12 gives 9
            // cells; the loops are clamped to the grid edges.
            int marginPixels = (int)Math.Ceiling(Radius / PixelSize), added = 0;
            for (int dy = Math.Max(0, py - marginPixels); dy <= Math.Min(Size - 1, py + marginPixels); dy++)
                for (int dx = Math.Max(0, px - marginPixels); dx <= Math.Min(Size - 1, px + marginPixels); dx++) {
                    int deltaX = dx - px, deltaY = dy - py;
                    // Skips cells outside the circle of that cell radius, measured between cell
                    // indices.
                    if (deltaX * deltaX + deltaY * deltaY > marginPixels * marginPixels) continue;
                    int index = dy * Size + dx;
                    if (Pixels[index] == 0) { Pixels[index] = 1; added++; }
                }
            ExploredPixels += added;
            return added;
        }
    }
}
