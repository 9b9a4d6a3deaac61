/*
 * Alive means not flagged dead and, when a health value is stored, that value is finite and above
 * zero.
 */
namespace HeimKit.Core.Native;

using HeimKit.Core.World;

internal static class NativeCharacterHealth
{
    public static bool IsAlive(ZDO record) =>
        !record.GetBool(ZDOVars.s_dead, false) &&
            (!record.GetFloat(ZDOVars.s_health, out float health) || (PlayerWorldScope.Finite(health) && health > 0f));
}
