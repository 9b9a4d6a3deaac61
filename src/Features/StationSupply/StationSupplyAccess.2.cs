/*
 * Decides whether a player, given by a creator id, may move items between a station and a chest.
 * It checks each enabled ward that covers either point on the horizontal plane. Wards the player
 * created are passed over. Any other covering ward must list the player in one of its permitted
 * slots, or access is denied.
 */
using System.Collections.Generic;
using HeimKit.Core.Prefabs;
using UnityEngine;

namespace HeimKit.Features.StationSupply;

internal static class StationSupplyAccess
{
    /// <summary>
    /// One hashed key per permitted-player slot, built once and shared by every call; slot i is
    /// read with key i.
    /// </summary>
    private static readonly int[] PermissionKeys = CreatePermissionKeys();

    private static int[] CreatePermissionKeys()
    {
        var keys = new int[128];
        for (var i = 0; i < keys.Length; i++)
            keys[i] = StringExtensionMethods.GetStableHashCode("pu_id" + i);
        return keys;
    }

    internal static bool Allowed(
        IReadOnlyList<ZDO> records,
        PrefabCatalog<float> wards,
        long creator,
        Vector3 station,
        Vector3 chest)
    {
        // A zero id never passes, even when no ward is near.
        if (creator == 0) return false;
        for (var wardIndex = 0; wardIndex < records.Count; wardIndex++)
        {
            var ward = records[wardIndex];
            if (!ward.IsValid()
                || !wards.TryGetValue(ward.GetPrefab(), out var radius)
                || !ward.GetBool(ZDOVars.s_enabled, false)
                || (!Inside(ward.GetPosition(), station, radius)
                    && !Inside(ward.GetPosition(), chest, radius)))
            {
                continue;
            }
            if (ward.GetLong(ZDOVars.s_creator, 0) == creator) continue;
            var count = ward.GetInt(ZDOVars.s_permitted, 0);
            // A negative count, or one above the 128 known slots, denies access rather than
            // indexing past the table; if no ward covers either point, the loop ends and access is
            // granted.
            if (count < 0 || count > PermissionKeys.Length) return false;
            var granted = false;
            for (var entry = 0; entry < count; entry++)
            {
                if (ward.GetLong(PermissionKeys[entry], 0) == creator)
                {
                    granted = true;
                    break;
                }
            }
            if (!granted) return false;
        }
        return true;
    }

    private static bool Inside(Vector3 point, Vector3 center, float radius)
    {
        var dx = point.x - center.x;
        var dz = point.z - center.z;
        // Height is ignored and the edge is exclusive: dx 3 and dz 4 against radius 5 give 25 <
        // 25, so the point is outside.
        return dx * dx + dz * dz < radius * radius;
    }
}
