// Stand-in for the game's TeleportWorldTrigger: the portal's trigger volume (a trigger BoxCollider on a child); the local player stepping into it is teleported.
using UnityEngine;

public partial class TeleportWorldTrigger : MonoBehaviour
{
    bool m_inside;

    void Update()
    {
        Player player = Player.m_localPlayer;
        BoxCollider box = GetComponent<BoxCollider>();
        bool inside = player != null && box != null && box.bounds.Contains(player.transform.position);
        if (inside && !m_inside && !player.IsTeleporting())
        {
            TeleportWorld portal = GetComponentInParent<TeleportWorld>();
            if (portal != null) portal.Teleport(player);
        }
        m_inside = inside;
    }
}
