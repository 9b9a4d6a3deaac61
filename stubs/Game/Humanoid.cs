// Stand-in for the game's Humanoid: a Character with an inventory and a melee attack on a cooldown.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Humanoid : Character
{
    public int m_inventoryWidth = 8;
    public int m_inventoryHeight = 4;
    public float m_attackDamage = 10f;
    public float m_attackRange = 2f;
    public float m_attackInterval = 1f;

    protected Inventory m_inventory;
    protected bool m_blocking;
    float m_attackTimer;

    protected override void Awake()
    {
        base.Awake();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        m_inventory = new Inventory("Inventory", m_inventoryWidth, m_inventoryHeight);
        GiveDefaultItems();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void CustomFixedUpdate(float dt)
    {
        base.CustomFixedUpdate(dt);
        if (m_attackTimer > 0f) m_attackTimer -= dt;
    }

    public Inventory GetInventory() => m_inventory;

    public bool IsBlocking() => m_blocking;

    public bool InAttack() => m_attackTimer > 0f;

    /// <summary>Hits the nearest enemy in front within reach, if the attack is ready. True when an attack was made.</summary>
    public bool StartAttack()
    {
        if (m_attackTimer > 0f || IsDead() || m_nview == null || !m_nview.IsOwner()) return false;
        m_attackTimer = m_attackInterval;
        Character best = null; float bestDistance = float.PositiveInfinity;
        foreach (Character other in GetAllCharacters())
        {
            if (other == this || other == null || other.IsDead()) continue;
            Vector3 delta = other.transform.position - transform.position;
            float distance = delta.magnitude;
            if (distance > m_attackRange || distance >= bestDistance || Vector3.Dot(delta, transform.forward) < 0f) continue;
            if (!BaseAI.IsEnemy(this, other)) continue;
            best = other; bestDistance = distance;
        }
        // In this stub an attack is a flat m_attackDamage hit on the nearest enemy ahead, with no
        // target argument; the game's Humanoid attacks through its equipped weapon instead.
        if (best != null) best.Damage(m_attackDamage, this);
        return true;
    }
}
