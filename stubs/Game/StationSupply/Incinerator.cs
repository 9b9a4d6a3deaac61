// Stand-in for the game's Incinerator (obliterator): a public container and a lever; pulling the lever destroys what the container holds once the effect delay has passed.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Incinerator : MonoBehaviour
{
    /// <summary>The container items are put in; it keeps them in this object's ZDO.</summary>
    public Container m_container;
    public Switch m_incinerateSwitch;
    /// <summary>Seconds from the lever pull until the contents are destroyed.</summary>
    public float m_effectDelayMax = 3f;

    ZNetView m_nview;
    private bool isInUse;
    float m_timer;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        // A copy works on its own container, not on the one of the object it was copied from.
        Container own = GetComponent<Container>();
        if (own != null) m_container = own;
        m_nview.Register<long>("RPC_RequestIncinerate", RPC_RequestIncinerate);
    }

    void Update()
    {
        if (!isInUse) return;
        m_timer -= Time.deltaTime;
        if (m_timer > 0f) return;
        isInUse = false;
        if (m_nview != null && m_nview.IsOwner() && m_container != null && m_container.GetInventory() != null) m_container.GetInventory().RemoveAll();
    }

    /// <summary>Pulls the lever for this session.</summary>
    public void Incinerate() { if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("RPC_RequestIncinerate", ZDOMan.GetSessionID()); }

    /// <summary>The owner starts the burn unless one is running or the container is open.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_RequestIncinerate(long uid, long playerID)
    {
        if (!m_nview.IsOwner() || isInUse || (m_container != null && m_container.IsInUse())) return;
        isInUse = true;
        m_timer = m_effectDelayMax;
    }
}
