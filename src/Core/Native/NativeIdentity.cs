/*
 * Orders ZDOIDs by writing each one as "user:id" text into a 32-character stack buffer and
 * comparing the two texts. Compare uses culture-aware rules and CompareOrdinal uses raw character
 * order.
 */
using System;
using System.Globalization;

namespace HeimKit.Core.Native;

// Copies native authoritative identifiers before semantic comparison.
static class NativeIdentity
{
    internal static int Compare(ZDOID a, ZDOID b)
    {
        Span<char> left = stackalloc char[32];
        Span<char> right = stackalloc char[32];
        var leftLength = Format(a, left);
        var rightLength = Format(b, right);
        return left[..leftLength].CompareTo(right[..rightLength], StringComparison.CurrentCulture);
    }

    internal static int CompareOrdinal(ZDOID a, ZDOID b)
    {
        Span<char> left = stackalloc char[32];
        Span<char> right = stackalloc char[32];
        var leftLength = Format(a, left);
        var rightLength = Format(b, right);
        // The comparison is on text, not numbers, so an ordinal compare puts "10:1" before "9:1"
        // because '1' sorts below '9'.
        return left[..leftLength].SequenceCompareTo(right[..rightLength]);
    }

    /// <summary>
    /// Writes the user part, a colon, then the id part right after it, and returns the total length
    /// of the text written.
    /// </summary>
    static int Format(ZDOID id, Span<char> buffer)
    {
        id.UserID.TryFormat(buffer, out var userLength, default, CultureInfo.CurrentCulture);
        buffer[userLength++] = ':';
        id.ID.TryFormat(buffer[userLength..], out var idLength, default, CultureInfo.CurrentCulture);
        return userLength + idLength;
    }
}
