/*
 * Orders ZDOIDs by their text form (user ID, a colon, then ID), compared either with
 * current-culture rules or ordinally by character code.
 */
namespace HeimKit.Core.Native;

using System;
using System.Globalization;

internal static class NativeIdentity
{
    internal static int Compare(ZDOID a, ZDOID b)
    {
        Span<char> left = stackalloc char[32];
        Span<char> right = stackalloc char[32];
        int leftLength = Format(a, left);
        int rightLength = Format(b, right);
        return ((ReadOnlySpan<char>)left[..leftLength]).CompareTo(right[..rightLength], StringComparison.CurrentCulture);
    }

    /// <summary>
    /// This is text order, not numeric order: ordinally "10:1" sorts before "9:1" because '1'
    /// precedes '9'.
    /// </summary>
    internal static int CompareOrdinal(ZDOID a, ZDOID b)
    {
        Span<char> left = stackalloc char[32];
        Span<char> right = stackalloc char[32];
        int leftLength = Format(a, left);
        int rightLength = Format(b, right);
        return left[..leftLength].SequenceCompareTo(right[..rightLength]);
    }

    /// <summary>
    /// Returns the number of characters written; user 12 and ID 7 give "12:7", length 4.
    /// </summary>
    private static int Format(ZDOID id, Span<char> buffer)
    {
        id.UserID.TryFormat(buffer, out int length, provider: CultureInfo.CurrentCulture);
        buffer[length++] = ':';
        id.ID.TryFormat(buffer[length..], out int idChars, provider: CultureInfo.CurrentCulture);
        return length + idChars;
    }
}
