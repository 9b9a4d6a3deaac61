using HeimKit.Features.SharedMap.Models;

namespace HeimKit.Features.SharedMap;

/// <summary>
/// The world-space box of a giant skull, kept with its Black Marble deposit so soft tissue found
/// inside it can be matched to that deposit.
/// </summary>
public readonly struct SkullBounds
{
    public float MinX { get; }
    public float MinY { get; }
    public float MinZ { get; }
    public float MaxX { get; }
    public float MaxY { get; }
    public float MaxZ { get; }

    public SkullBounds(float minX, float minY, float minZ, float maxX, float maxY, float maxZ)
    {
        MinX = minX; MinY = minY; MinZ = minZ;
        MaxX = maxX; MaxY = maxY; MaxZ = maxZ;
    }

    /// <summary>
    /// Every corner is finite and each minimum is at most its maximum.
    /// </summary>
    public bool Valid =>
        SharedMapExploration.Finite(MinX) && SharedMapExploration.Finite(MinY) && SharedMapExploration.Finite(MinZ) &&
        SharedMapExploration.Finite(MaxX) && SharedMapExploration.Finite(MaxY) && SharedMapExploration.Finite(MaxZ) &&
        MinX <= MaxX && MinY <= MaxY && MinZ <= MaxZ;

    /// <summary>
    /// Whether the deposit's position lies inside the box, edges included.
    /// </summary>
    public bool Contains(ResourceDeposit deposit) =>
        deposit.X >= MinX && deposit.X <= MaxX && deposit.Y >= MinY && deposit.Y <= MaxY &&
        deposit.Z >= MinZ && deposit.Z <= MaxZ;
}
