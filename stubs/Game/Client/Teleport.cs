// Stand-in for the game's Teleport: a dungeon doorway whose use moves the player to its target point (inside or back out).
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Teleport : MonoBehaviour
{
    /// <summary>The doorway on the other side.</summary>
    public Teleport m_targetPoint;

    /// <summary>Using the doorway: the player is moved just in front of and below the target point, facing its way.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || alt || m_targetPoint == null || !(character is Player player)) return false;
        Transform target = m_targetPoint.transform;
        return player.TeleportTo(target.position + target.forward - target.up, target.rotation, false);
    }
}
