// Stand-in for the game's Door: a door piece whose open state (0 closed, 1 open forward, -1 open backward) lives in its ZDO and is changed by its owner through UseDoor.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Door : MonoBehaviour
{
    /// <summary>The key the door needs to be used, if any.</summary>
    public ItemDrop m_keyItem;
    public bool m_canNotBeClosed;
    public bool m_invertedOpenClosedText;

    ZNetView m_nview;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        m_nview.Register<bool>("UseDoor", RPC_UseDoor);
    }

    /// <summary>Whether the door can be used now: it is bound to its ZDO.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool CanInteract() => m_nview != null && m_nview.IsValid();

    /// <summary>Opens the door (toward forward or backward) when closed, closes it when open; only the owner changes it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_UseDoor(long uid, bool forward)
    {
        if (!CanInteract() || !m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        if (zdo.GetInt(ZDOVars.s_state, 0) == 0) zdo.Set(ZDOVars.s_state, forward ? 1 : -1);
        else if (!m_canNotBeClosed) zdo.Set(ZDOVars.s_state, 0);
    }
}
