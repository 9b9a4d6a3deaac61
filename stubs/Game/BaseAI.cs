// Stand-in for the game's BaseAI: a creature's brain (targets, alert state, hostility, following and movement orders); the ZDO's owner runs it.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class BaseAI : MonoBehaviour
{
    static readonly List<BaseAI> s_instances = new List<BaseAI>();

    public float m_viewRange = 30f;
    /// <summary>Whether the creature also goes for player-built objects (static targets).</summary>
    public bool m_attackPlayerObjects;

    protected ZNetView m_nview;
    protected Character m_targetCreature;
    protected StaticTarget m_targetStatic;
    Character m_character;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        s_instances.Add(this);
    }

    protected virtual void OnDestroy() => s_instances.Remove(this);

    void FixedUpdate()
    {
        if (m_nview == null || !m_nview.IsOwner()) return;
        UpdateAI(Time.deltaTime);
    }

    /// <summary>One thinking step of the owner: drops targets that are gone and publishes the alert and target flags.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual bool UpdateAI(float dt)
    {
        if (m_targetCreature != null && (m_targetCreature.IsDead() || !InRange(m_targetCreature.transform.position, m_viewRange * 2f))) m_targetCreature = null;
        if (m_targetStatic != null && !InRange(m_targetStatic.transform.position, m_viewRange * 2f)) m_targetStatic = null;
        PublishState();
        return true;
    }

    public static List<BaseAI> GetAllInstances() => s_instances;

    public Character GetCharacter()
    {
        if (m_character == null) m_character = GetComponent<Character>();
        return m_character;
    }

    /// <summary>Whether the creature has a target (the owner knows; other copies read the ZDO).</summary>
    public bool HaveTarget()
    {
        if (m_nview == null || !m_nview.IsValid()) return false;
        if (m_nview.IsOwner()) return m_targetCreature != null || m_targetStatic != null;
        return m_nview.GetZDO().GetBool(ZDOVars.s_haveTargetHash, false);
    }

    public Character GetTargetCreature() => m_targetCreature;

    public void SetTargetCreature(Character target) => m_targetCreature = target;

    public bool IsAlerted() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_alert, false);

    public bool IsEnemy(Character other) => IsEnemy(GetCharacter(), other);

    /// <summary>
    /// Players and tamed creatures are on one side, wild creatures of each faction on their own; AnimalsVeg (passive animals)
    /// are nobody's enemy.
    /// </summary>
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b) return false;
        if (a.GetFaction() == Character.Faction.AnimalsVeg || b.GetFaction() == Character.Faction.AnimalsVeg) return false;
        bool aFriendly = a.IsPlayer() || a.IsTamed(), bFriendly = b.IsPlayer() || b.IsTamed();
        if (aFriendly || bFriendly) return aFriendly != bFriendly;
        return a.GetFaction() != b.GetFaction();
    }

    public void StopMoving()
    {
        Character character = GetCharacter();
        if (character != null) character.SetMoveDir(Vector3.zero);
    }

    /// <summary>Walks (or runs) toward a point; true once within stopDistance (then it stands still).</summary>
    protected bool MoveTo(Vector3 point, float stopDistance, bool run)
    {
        Character character = GetCharacter();
        if (character == null) return false;
        Vector3 delta = point - transform.position; delta.y = 0f;
        if (delta.magnitude <= stopDistance) { StopMoving(); return true; }
        character.SetMoveDir(delta.normalized);
        character.SetRun(run);
        return false;
    }

    /// <summary>Keeps close to an object: runs when far behind, walks when near, stops next to it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void Follow(GameObject go, float dt)
    {
        if (go == null) { StopMoving(); return; }
        float distance = Utils.DistanceXZ(go.transform.position, transform.position);
        MoveTo(go.transform.position, 3f, distance > 10f);
    }

    /// <summary>The attacker becomes the target.</summary>
    public virtual void OnDamaged(Character attacker)
    {
        if (attacker != null && attacker != GetCharacter() && !attacker.IsDead()) m_targetCreature = attacker;
    }

    protected bool InRange(Vector3 point, float range) => (point - transform.position).sqrMagnitude <= range * range;

    /// <summary>The nearest living enemy within view range, or null.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected Character FindEnemy()
    {
        Character self = GetCharacter(), best = null;
        float bestDistance = m_viewRange * m_viewRange;
        foreach (Character other in Character.GetAllCharacters())
        {
            if (other == null || other == self || other.IsDead() || !IsEnemy(self, other)) continue;
            float distance = (other.transform.position - transform.position).sqrMagnitude;
            if (distance <= bestDistance) { best = other; bestDistance = distance; }
        }
        return best;
    }

    /// <summary>The nearest player-built target within view range, or null.</summary>
    protected StaticTarget FindStaticTarget()
    {
        StaticTarget best = null;
        float bestDistance = m_viewRange * m_viewRange;
        foreach (StaticTarget target in StaticTarget.GetAllTargets())
        {
            if (target == null) continue;
            float distance = (target.transform.position - transform.position).sqrMagnitude;
            if (distance <= bestDistance) { best = target; bestDistance = distance; }
        }
        return best;
    }

    protected void PublishState()
    {
        if (m_nview == null || !m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        bool haveTarget = m_targetCreature != null || m_targetStatic != null;
        if (zdo.GetBool(ZDOVars.s_haveTargetHash, false) != haveTarget) zdo.Set(ZDOVars.s_haveTargetHash, haveTarget);
        bool alerted = m_targetCreature != null;
        if (zdo.GetBool(ZDOVars.s_alert, false) != alerted) zdo.Set(ZDOVars.s_alert, alerted);
    }
}
