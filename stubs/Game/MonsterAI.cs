// Stand-in for the game's MonsterAI: a creature that hunts enemies (and optionally player buildings), attacks within reach, and follows its follow target.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class MonsterAI : BaseAI
{
    public float m_attackDamage = 5f;
    public float m_attackRange = 2f;
    public float m_attackInterval = 1.5f;

    GameObject m_follow;
    float m_attackTimer;

    public GameObject GetFollowTarget() => m_follow;

    public void SetFollowTarget(GameObject go) => m_follow = go;

    public StaticTarget GetStaticTarget() => m_targetStatic;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override bool UpdateAI(float dt)
    {
        base.UpdateAI(dt);
        Character self = GetCharacter();
        if (self == null || self.IsDead()) return false;
        if (m_attackTimer > 0f) m_attackTimer -= dt;
        UpdateTarget(self as Humanoid, dt, out _, out _);
        if (m_targetCreature == null && m_targetStatic == null && m_attackPlayerObjects && !self.IsTamed()) m_targetStatic = FindStaticTarget();
        if (m_targetCreature != null)
        {
            if (MoveTo(m_targetCreature.transform.position, m_attackRange, true) && m_attackTimer <= 0f)
            {
                m_attackTimer = m_attackInterval;
                // This stub hits the target directly with a flat m_attackDamage; the game's
                // MonsterAI attacks through its creature's Humanoid weapon.
                m_targetCreature.Damage(m_attackDamage, self);
            }
        }
        else if (m_targetStatic != null) MoveTo(m_targetStatic.transform.position, m_attackRange, false);
        else if (m_follow != null) Follow(m_follow, dt);
        else StopMoving();
        PublishState();
        return true;
    }
}
