// Stand-in for the game's Turret: a player-built ballista that holds bolts, picks the nearest creature it may shoot (players and tames only while its fields allow) and fires on a cooldown.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Turret : MonoBehaviour
{
    /// <summary>One kind of bolt the ballista accepts.</summary>
    [Serializable]
    public partial class AmmoType
    {
        public ItemDrop m_ammo;
    }

    public float m_viewDistance = 40f;
    public float m_attackCooldown = 1f;
    public float m_damage = 20f;
    public int m_maxAmmo = 40;
    /// <summary>A fixed bolt type (none for a ballista that takes any allowed bolt).</summary>
    public ItemDrop m_defaultAmmo;
    public List<AmmoType> m_allowedAmmo = new List<AmmoType>();
    public bool m_targetPlayers = true;
    public bool m_targetTamed = true;
    /// <summary>Whether tamed creatures are targeted while the ballista is set to trophy targets (ZDO "targets" above 0).</summary>
    public bool m_targetTamedConfig;

    ZNetView m_nview;
    Character m_target;
    float m_attackTimer;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        // The view's field overrides apply to a new instance before it acts.
        m_nview.LoadFields();
        m_nview.Register<ZDOID>("RPC_SetTarget", RPC_SetTarget);
    }

    /// <summary>The bolt prefab name loaded, or "" when empty.</summary>
    public string GetAmmoType() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_ammoType, m_defaultAmmo != null ? m_defaultAmmo.name : "") : "";

    /// <summary>The owner's step: keeps or picks a target, tells everybody about a change, and shoots a loaded bolt when the cooldown is over.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FixedUpdate()
    {
        if (m_nview == null || !m_nview.IsOwner()) return;
        if (m_attackTimer > 0f) m_attackTimer -= Time.deltaTime;
        Character target = m_target != null && CanTarget(m_target) ? m_target : FindTarget();
        if (target != m_target) m_nview.InvokeRPC(ZNetView.Everybody, "RPC_SetTarget", target != null ? target.GetZDOID() : ZDOID.None);
        if (m_target == null || m_attackTimer > 0f) return;
        ZDO zdo = m_nview.GetZDO();
        int ammo = zdo.GetInt(ZDOVars.s_ammo, 0);
        if (ammo <= 0) return;
        zdo.Set(ZDOVars.s_ammo, ammo - 1);
        m_attackTimer = m_attackCooldown;
        m_target.Damage(m_damage);
    }

    bool CanTarget(Character other)
    {
        if (other == null || other.IsDead() || (other.transform.position - transform.position).sqrMagnitude > m_viewDistance * m_viewDistance) return false;
        if (other.IsPlayer()) return m_targetPlayers;
        if (other.IsTamed()) return m_nview.GetZDO().GetInt(ZDOVars.s_targets, 0) > 0 ? m_targetTamedConfig : m_targetTamed;
        return other.GetFaction() != Character.Faction.AnimalsVeg && other.GetFaction() != Character.Faction.Players;
    }

    Character FindTarget()
    {
        Character best = null; float bestDistance = float.PositiveInfinity;
        foreach (Character other in Character.GetAllCharacters())
        {
            if (!CanTarget(other)) continue;
            float distance = (other.transform.position - transform.position).sqrMagnitude;
            if (distance < bestDistance) { best = other; bestDistance = distance; }
        }
        return best;
    }

    /// <summary>Every copy learns the owner's target (None clears it).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_SetTarget(long sender, ZDOID character)
    {
        GameObject go = character.IsNone() || ZNetScene.instance == null ? null : ZNetScene.instance.FindInstance(character);
        m_target = go != null ? go.GetComponent<Character>() : null;
    }
}
