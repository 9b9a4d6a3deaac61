// Stand-in for the game's TeleportWorld: a portal that carries a player who steps into its trigger to the portal its ZDO is linked to.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class TeleportWorld : MonoBehaviour
{
    /// <summary>Metres in front of the target portal where a traveller arrives.</summary>
    public float m_exitDistance = 1f;

    ZNetView m_nview;

    void Awake() => m_nview = GetComponent<ZNetView>();

    /// <summary>Sends the player to the linked portal's exit (ahead of it along its facing, one metre up).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Teleport(Player player)
    {
        if (player == null || m_nview == null || !m_nview.IsValid() || ZDOMan.instance == null) return;
        ZDO target = ZDOMan.instance.GetZDO(m_nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal));
        if (target == null || !target.IsValid()) return;
        Quaternion rotation = target.GetRotation();
        player.TeleportTo(target.GetPosition() + rotation * Vector3.forward * m_exitDistance + Vector3.up, rotation, true);
    }
}
