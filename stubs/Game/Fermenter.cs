// Stand-in for the game's Fermenter: a container that turns its content into a finished product after m_fermentationDuration seconds of fermenting.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Fermenter : MonoBehaviour
{
    /// <summary>
    /// This stub has no Exposed status, while the game's Fermenter also stops fermenting when
    /// uncovered.
    /// </summary>
    public enum Status { Empty, Fermenting, Ready }

    static readonly int s_fermented = "fermented".GetStableHashCode();
    /// <summary>Seconds between slow updates.</summary>
    public const float SlowUpdateInterval = 2f;

    public float m_fermentationDuration = 2400f;

    ZNetView m_nview;
    float m_timer;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        m_nview.Register<string>("RPC_AddItem", RPC_AddItem);
        m_nview.Register("RPC_Tap", RPC_Tap);
    }

    void Update()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_timer += Time.deltaTime;
        while (m_timer >= SlowUpdateInterval)
        {
            m_timer -= SlowUpdateInterval;
            SlowUpdate();
        }
    }

    /// <summary>Every SlowUpdateInterval seconds: the owner advances the fermentation.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SlowUpdate()
    {
        if (m_nview == null || !m_nview.IsOwner() || GetStatus() != Status.Fermenting) return;
        ZDO zdo = m_nview.GetZDO();
        // Progress here grows only while the owner runs slow updates, whereas the game's Fermenter
        // measures the time elapsed since the content was added.
        zdo.Set(s_fermented, Mathf.Min(m_fermentationDuration, zdo.GetFloat(s_fermented, 0f) + SlowUpdateInterval));
    }

    /// <summary>The prefab hash of the item fermenting (0 when empty).</summary>
    public int GetContent() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetInt(ZDOVars.s_content, 0) : 0;

    public Status GetStatus()
    {
        if (GetContent() == 0) return Status.Empty;
        return m_nview.GetZDO().GetFloat(s_fermented, 0f) >= m_fermentationDuration ? Status.Ready : Status.Fermenting;
    }

    public void AddItem(string content) { if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("RPC_AddItem", content); }
    public void Tap() { if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("RPC_Tap"); }

    void RPC_AddItem(long sender, string content)
    {
        if (!m_nview.IsOwner() || GetStatus() != Status.Empty || string.IsNullOrEmpty(content)) return;
        m_nview.GetZDO().Set(ZDOVars.s_content, content.GetStableHashCode());
        m_nview.GetZDO().Set(s_fermented, 0f);
    }

    void RPC_Tap(long sender)
    {
        if (!m_nview.IsOwner() || GetStatus() != Status.Ready) return;
        m_nview.GetZDO().Set(ZDOVars.s_content, 0);
        m_nview.GetZDO().Set(s_fermented, 0f);
    }
}
