// Stand-in for the game's ShieldGenerator: a fuelled dome whose radius grows while it has fuel and shrinks when empty; hits on it burn fuel.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ShieldGenerator : MonoBehaviour
{
    static readonly int s_fuel = "fuel".GetStableHashCode();

    public float m_maxShieldRadius = 10f;
    /// <summary>Metres per second the radius changes.</summary>
    public float m_radiusSpeed = 5f;
    public int m_maxFuel = 10;
    public float m_fuelPerDamage = 0.01f;

    ZNetView m_nview;
    float m_radius;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
        m_nview.Register<float>("RPC_Hit", RPC_Hit);
    }

    void Update()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        UpdateShield();
    }

    /// <summary>Moves the shield's radius toward its size: full while fuelled, none when empty.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateShield()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        float target = GetFuel() > 0f ? m_maxShieldRadius : 0f;
        m_radius = Mathf.MoveTowards(m_radius, target, m_radiusSpeed * Time.deltaTime);
    }

    public float GetFuel() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(s_fuel, 0f) : 0f;
    public float GetRadius() => m_radius;
    public bool IsActive() => m_radius > 0f;
    public bool IsInside(Vector3 point) => IsActive() && Vector3.Distance(point, transform.position) <= m_radius;

    public void AddFuel() { if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("RPC_AddFuel"); }

    /// <summary>The shield takes a hit: it burns fuel in proportion to the damage.</summary>
    public void Hit(float damage) { if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("RPC_Hit", damage); }

    void RPC_AddFuel(long sender)
    {
        if (!m_nview.IsOwner() || GetFuel() + 1f > m_maxFuel) return;
        m_nview.GetZDO().Set(s_fuel, GetFuel() + 1f);
    }

    void RPC_Hit(long sender, float damage)
    {
        if (!m_nview.IsOwner() || !IsActive()) return;
        m_nview.GetZDO().Set(s_fuel, Mathf.Max(0f, GetFuel() - damage * m_fuelPerDamage));
    }
}
