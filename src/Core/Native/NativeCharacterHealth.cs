/*
 * Treats a record as alive unless its dead flag is set or it holds a health value that is not
 * finite or not above zero; a record with no stored health counts as alive.
 */
using HeimKit.Core.World;
using UnityEngine;

namespace HeimKit.Core.Native;

// Centralizes Valheim's authoritative ZDO-backed animal liveness fields.
static class NativeCharacterHealth
{
    public static bool IsAlive(ZDO record) =>
        !record.GetBool(ZDOVars.s_dead)
        && (!record.GetFloat(ZDOVars.s_health, out var health)
            || PlayerWorldScope.Finite(health) && health > 0f);
}
