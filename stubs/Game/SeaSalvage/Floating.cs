// Stand-in for the game's Floating and LiquidType: marks an object that floats on liquid, and gives the liquid surface at a point (the sea, wherever the ground lies below the water level).
using UnityEngine;

public enum LiquidType { Water, Tar, All }

public partial class Floating : MonoBehaviour
{
    /// <summary>The height reported where there is no liquid.</summary>
    public const float NoLiquid = -10000f;

    /// <summary>
    /// The liquid surface above or below a point: the water level where the ground there lies below it, else <see cref="NoLiquid"/>.
    /// This world has no waves and no tar, so the wave factor changes nothing and a tar query finds none.
    /// </summary>
    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1f, LiquidType type = LiquidType.All)
    {
        if (type == LiquidType.Tar || ZoneSystem.instance == null) return NoLiquid;
        float water = ZoneSystem.instance.m_waterLevel;
        return ZoneSystem.instance.GetGroundHeight(p) < water ? water : NoLiquid;
    }
}
