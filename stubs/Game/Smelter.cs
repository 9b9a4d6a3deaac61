// Stand-in for the game's Smelter: a station that, while fuelled, turns queued ore into products, one every m_secPerProduct seconds of running.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Smelter : MonoBehaviour
{
    static readonly int s_fuel = "fuel".GetStableHashCode();
    static readonly int s_queued = "queued".GetStableHashCode();
    static readonly int s_progress = "progress".GetStableHashCode();
    static readonly int s_produced = "produced".GetStableHashCode();

    public string m_name = "Smelter";
    public int m_maxOre = 10;
    public int m_maxFuel = 20;
    public int m_fuelPerProduct = 1;
    public float m_secPerProduct = 30f;
    /// <summary>Item prefab dropped for each product (none when unset; the count is kept either way).</summary>
    public GameObject m_outputPrefab;

    ZNetView m_nview;
    float m_timer;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        m_nview.Register("RPC_AddOre", RPC_AddOre);
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
    }

    void Update()
    {
        if (m_nview == null || !m_nview.IsOwner()) return;
        m_timer += Time.deltaTime;
        while (m_timer >= 1f)
        {
            m_timer -= 1f;
            UpdateSmelter();
        }
    }

    /// <summary>One second of smelting on the owner.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateSmelter()
    {
        if (m_nview == null || !m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        int queued = zdo.GetInt(s_queued, 0);
        float fuel = zdo.GetFloat(s_fuel, 0f);
        if (queued <= 0 || fuel < m_fuelPerProduct) return;
        float progress = zdo.GetFloat(s_progress, 0f) + 1f;
        if (progress >= m_secPerProduct)
        {
            progress -= m_secPerProduct;
            zdo.Set(s_queued, queued - 1);
            zdo.Set(s_fuel, fuel - m_fuelPerProduct);
            zdo.Set(s_produced, zdo.GetInt(s_produced, 0) + 1);
            // In this stub every unit of queued ore turns into the same m_outputPrefab, and ore is
            // added without naming an item. Valheim's Smelter instead takes the name of the ore
            // item being added and converts each queued ore through its own item conversion.
            if (m_outputPrefab != null) ZNetScene.SpawnObject(m_outputPrefab, transform.position + transform.forward, Quaternion.identity);
        }
        zdo.Set(s_progress, progress);
    }

    public void AddOre() { if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("RPC_AddOre"); }
    public void AddFuel() { if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("RPC_AddFuel"); }

    void RPC_AddOre(long sender)
    {
        if (!m_nview.IsOwner() || GetQueueSize() >= m_maxOre) return;
        m_nview.GetZDO().Set(s_queued, GetQueueSize() + 1);
    }

    void RPC_AddFuel(long sender)
    {
        if (!m_nview.IsOwner() || GetFuel() + 1f > m_maxFuel) return;
        m_nview.GetZDO().Set(s_fuel, GetFuel() + 1f);
    }

    public int GetQueueSize() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetInt(s_queued, 0) : 0;
    public float GetFuel() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(s_fuel, 0f) : 0f;
    public int GetProduced() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetInt(s_produced, 0) : 0;
}
