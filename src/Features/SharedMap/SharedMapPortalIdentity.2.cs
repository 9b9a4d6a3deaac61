/*
 * Builds a portal's identity string from its prefab value and exact coordinates.
 */
using System;
using System.Globalization;

namespace HeimKit.Features.SharedMap
{
  public static class SharedMapPortalIdentity
  {
    public static string Create(int prefab, float x, float y, float z)
    {
      if (!SharedMapExploration.Finite(x) || !SharedMapExploration.Finite(y) || !SharedMapExploration.Finite(z))
        throw new ArgumentException("A portal identity requires finite coordinates.");
      // Each part is 8 uppercase hex digits: prefab 255 gives 000000FF, and the coordinate 1.0
      // gives its float bits, 3F800000.
      return "portal:" + prefab.ToString("X8", CultureInfo.InvariantCulture)
        + ":" + Coordinate(x) + ":" + Coordinate(y) + ":" + Coordinate(z);
    }

    private static string Coordinate(float value)
    {
      // Since -0 equals 0, it is replaced by +0, so both zeros produce the same identity.
      return BitConverter.SingleToInt32Bits(value == 0f ? 0f : value).ToString("X8", CultureInfo.InvariantCulture);
    }
  }
}
