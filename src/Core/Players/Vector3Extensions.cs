using HeimKit.Core.World;
using UnityEngine;

namespace HeimKit.Core.Players;

internal static class Vector3Extensions
{
    /// <summary>
    /// Extension form of PlayerWorldScope.Finite, so the check is written once.
    /// </summary>
    internal static bool Finite(this Vector3 point) => PlayerWorldScope.Finite(point);
}
