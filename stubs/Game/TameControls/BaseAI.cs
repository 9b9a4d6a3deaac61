// Stand-in for the game's BaseAI (TameControls' part): sleep, sensing a target and whether a path leads to a point.
using UnityEngine;

public partial class BaseAI
{
    /// <summary>Whether the creature sleeps (a sleeping creature neither picks targets nor is picked by orders).</summary>
    public bool m_sleeping;

    public bool IsSleeping() => m_sleeping;

    /// <summary>A creature senses a living target within its view range.</summary>
    public bool CanSenseTarget(Character target) => target != null && !target.IsDead() && InRange(target.transform.position, m_viewRange);

    /// <summary>The stand-in's ground has no obstacles: a path exists between points on the same side of the interior height.</summary>
    bool HavePath(Vector3 target) => Character.InInterior(transform.position) == Character.InInterior(target);
}
