// Stand-in for the game's MonsterAI (TameControls' part): choosing and keeping a target - the alert range, the last known place of a target out of sense, and a follower's leash to its leader.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class MonsterAI
{
    /// <summary>How far the creature notices enemies, and how far from its leader a follower fights.</summary>
    public float m_alertRange = 20f;
    /// <summary>Seconds a target may stay out of sense before it is given up.</summary>
    public float m_giveUpTime = 10f;

    Vector3 m_lastKnownTargetPos;
    bool m_beenAtLastPos;
    float m_timeSinceSensedTargetCreature;

    /// <summary>
    /// Keeps or finds the target creature: a sensed target's place is remembered; one out of sense is given up once the
    /// creature has been where it was last known or after the give-up time; a follower drops a target farther than its
    /// alert range from the leader.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected bool UpdateTarget(Humanoid humanoid, float dt, out bool canHearTarget, out bool canSeeTarget)
    {
        if (m_targetCreature == null) { m_targetCreature = FindEnemy(); m_timeSinceSensedTargetCreature = 0f; m_beenAtLastPos = false; }
        canSeeTarget = m_targetCreature != null && CanSenseTarget(m_targetCreature);
        canHearTarget = m_targetCreature != null && InRange(m_targetCreature.transform.position, m_alertRange);
        if (m_targetCreature != null)
        {
            if (canSeeTarget)
            {
                m_lastKnownTargetPos = m_targetCreature.transform.position;
                m_beenAtLastPos = false;
                m_timeSinceSensedTargetCreature = 0f;
            }
            else
            {
                m_timeSinceSensedTargetCreature += dt;
                if (InRange(m_lastKnownTargetPos, 1f)) m_beenAtLastPos = true;
                if (m_beenAtLastPos || m_timeSinceSensedTargetCreature > m_giveUpTime) m_targetCreature = null;
            }
        }
        GameObject follow = GetFollowTarget();
        if (m_targetCreature != null && follow != null && Vector3.Distance(m_targetCreature.transform.position, follow.transform.position) > m_alertRange)
            m_targetCreature = null;
        return m_targetCreature != null;
    }
}
