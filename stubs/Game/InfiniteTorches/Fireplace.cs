// Stand-in for the game's Fireplace: a fire (torch, brazier, campfire) whose fuel lives in its ZDO; its owner sets the fuel through RPC_SetFuelAmount.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Fireplace : MonoBehaviour
{
    public float m_startFuel = 3f;
    public float m_maxFuel = 10f;
    public bool m_canRefill = true;
    public bool m_infiniteFuel;
    public bool m_canTurnOff;
    /// <summary>Flame objects that only show in wet weather (null when the fire has none).</summary>
    public GameObject m_enabledObjectLow;
    public GameObject m_enabledObjectHigh;

    ZNetView m_nview;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        if (m_nview.IsOwner() && m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, -1f) == -1f) m_nview.GetZDO().Set(ZDOVars.s_fuel, m_startFuel);
        m_nview.Register<float>("RPC_SetFuelAmount", RPC_SetFuelAmount);
    }

    /// <summary>Sets the fuel (kept within 0 and the maximum); only the owner changes it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_SetFuelAmount(long sender, float fuel)
    {
        if (!m_nview.IsOwner()) return;
        m_nview.GetZDO().Set(ZDOVars.s_fuel, Mathf.Clamp(fuel, 0f, m_maxFuel));
    }
}
