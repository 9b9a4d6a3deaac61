// Stand-in for the game's MonsterAI (travel part): patrolling where the creature stands.
using UnityEngine;

public partial class MonsterAI
{
    /// <summary>The creature patrols around its current position (kept in its record).</summary>
    public void SetPatrolPoint()
    {
        if (m_nview == null || !m_nview.IsOwner()) return;
        m_nview.GetZDO().Set(ZDOVars.s_patrolPoint, transform.position);
        m_nview.GetZDO().Set(ZDOVars.s_patrol, true);
    }
}
