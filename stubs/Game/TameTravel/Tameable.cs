// Stand-in for the game's Tameable (travel part): whether players may command the creature, the command itself, and a summon's leaving when its summoner is too far.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Tameable
{
    /// <summary>Players may order the creature to follow or stay.</summary>
    public bool m_commandable;
    /// <summary>A summoned creature leaves when the player it follows is farther than this (0: never).</summary>
    public float m_unsummonDistance;

    /// <summary>A player orders the creature: the order goes to its owner as "Command".</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Command(Humanoid user, bool message = true)
    {
        if (m_nview == null || !m_nview.IsValid() || user == null) return;
        m_nview.InvokeRPC("Command", user.GetZDOID(), message);
    }

    void LateUpdate()
    {
        if (m_nview != null && m_nview.IsOwner()) UpdateSummon();
    }

    /// <summary>The owner removes a summoned creature whose followed player went beyond the unsummon distance.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateSummon()
    {
        if (m_unsummonDistance <= 0f || GetMonsterAI() == null) return;
        GameObject follow = GetMonsterAI().GetFollowTarget();
        if (follow != null && Utils.DistanceXZ(follow.transform.position, transform.position) > m_unsummonDistance && ZNetScene.instance != null)
            ZNetScene.instance.Destroy(gameObject);
    }
}
