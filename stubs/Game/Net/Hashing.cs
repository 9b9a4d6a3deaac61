// Stand-in for the game's string hashing helpers (StringExtensionMethods.GetStableHashCode, ZSyncAnimation.GetHash).
// GetStableHashCode gives the same value in every process, unlike string.GetHashCode.
using UnityEngine;

public static partial class StringExtensionMethods
{
    /// <summary>32-bit FNV-1a over the UTF-16 code units of the string.</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261U;
            if (str != null)
                foreach (char c in str)
                {
                    hash = (hash ^ (byte)c) * 16777619U;
                    hash = (hash ^ (byte)(c >> 8)) * 16777619U;
                }
            return (int)hash;
        }
    }
}

/// <summary>The animation-sync component; only its parameter hashing lives here (partial so the
/// component's own members can be added beside it).</summary>
public partial class ZSyncAnimation : MonoBehaviour
{
    public static int GetHash(string name) => name.GetStableHashCode();
}
