/*
 * Decodes stored mining progress for a resource with a known section count, returning null for
 * out-of-range or malformed input.
 */
using System;
using System.IO;
using HeimKit.Features.SharedMap.Models;

namespace HeimKit.Features.SharedMap
{
  public static class SharedMapResourceHealth
  {
    public static bool? Sections(string encoded, int expected)
    {
      MiningProgress? progress = Progress(encoded, expected);
      return progress.HasValue ? (bool?)(progress.Value.RemainingSections == 0) : null;
    }

    public static MiningProgress? Progress(string encoded, int expected)
    {
      // Limiting expected to 1 through 8192 also keeps 4 + expected * 4 from overflowing.
      if (expected < 1 || expected > 8192) return null;
      // An empty string yields progress built with expected for both counts.
      if (encoded.Length == 0) return new MiningProgress(expected, expected);
      // Rejects oversized input before decoding: for expected 2 the payload is 12 bytes, whose
      // Base64 form is 4 * ((12 + 2) / 3) = 16 characters.
      if (encoded.Length > 4 * ((4 + expected * 4 + 2) / 3)) return null;
      try
      {
        byte[] bytes = Convert.FromBase64String(encoded);
        if (bytes.Length != 4 + expected * 4) return null;
        using (BinaryReader reader = new BinaryReader(new MemoryStream(bytes, false)))
        {
          // The payload is an Int32 that must equal expected, followed by one float per section.
          // Any float failing the Finite check rejects the whole value, and floats above zero are
          // counted.
          if (reader.ReadInt32() != expected) return null;
          int depleted = 0;
          for (int i = 0; i < expected; i++)
          {
            float value = reader.ReadSingle();
            if (!SharedMapExploration.Finite(value)) return null;
            if (value > 0f) depleted++;
          }
          return new MiningProgress(depleted, expected);
        }
      }
      catch (FormatException) { return null; }
    }
  }
}
