/*
 * Immutable dungeon room record whose hash, position and Euler rotation are all fixed at
 * construction.
 */
namespace HeimKit.Features.SharedMap.Models;

public sealed class DungeonRoomPlacement
{
    public int Hash { get; }

    public UnityEngine.Vector3 Position { get; }

    public UnityEngine.Vector3 RotationEuler { get; }

    public DungeonRoomPlacement(int hash, UnityEngine.Vector3 position, UnityEngine.Vector3 rotationEuler)
    {
        Hash = hash;
        Position = position;
        RotationEuler = rotationEuler;
    }
}
