/*
 * Builds a text key for a portal from its prefab hash and the exact bit patterns of its
 * coordinates, each as eight hex digits after "portal:". Non-finite coordinates are rejected.
 */
using System;
using System.Globalization;

namespace HeimKit.Features.SharedMap;

public static class SharedMapPortalIdentity
{
    public static string Create(int prefab, float x, float y, float z)
    {
        if (!SharedMapExploration.Finite(x) || !SharedMapExploration.Finite(y) ||
            !SharedMapExploration.Finite(z))
            throw new ArgumentException("A portal identity requires finite coordinates.");
        return "portal:" + prefab.ToString("X8", CultureInfo.InvariantCulture) + ":" +
               Coordinate(x) + ":" + Coordinate(y) + ":" +
               Coordinate(z);
    }

    private static string Coordinate(float value)
    {
        // The test is also true for -0f, so negative zero becomes positive zero and both give the
        // same bits and key.
        return BitConverter.SingleToInt32Bits(value == 0f ? 0f : value)
            .ToString("X8", CultureInfo.InvariantCulture);
    }
}
