// Stand-in for the game's MapTable (cartography table): its ZDO holds the shared map data; reading merges it into the player's map, writing sends the player's map to the table's owner, who stores it.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class MapTable : MonoBehaviour
{
    ZNetView m_nview;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        m_nview.Register<ZPackage>("MapData", RPC_MapData);
    }

    /// <summary>Reading the table: its data is merged into the local map.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnRead(Switch caller, Humanoid user, ItemDrop.ItemData item, bool showMessage)
    {
        if (item != null || m_nview == null || !m_nview.IsValid() || Minimap.instance == null) return false;
        byte[] data = m_nview.GetZDO().GetByteArray(ZDOVars.s_data);
        bool changed = data != null && Minimap.instance.AddSharedMapData(data);
        if (showMessage) user.Message(MessageHud.MessageType.Center, changed ? "The map was updated." : "The map is already up to date.");
        return true;
    }

    /// <summary>Writing to the table: the local map, merged with the table's data, goes to the table's owner.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnWrite(Switch caller, Humanoid user, ItemDrop.ItemData item)
    {
        if (item != null || m_nview == null || !m_nview.IsValid() || Minimap.instance == null) return false;
        byte[] data = Minimap.instance.GetSharedMapData(m_nview.GetZDO().GetByteArray(ZDOVars.s_data));
        m_nview.InvokeRPC("MapData", new ZPackage(data));
        user.Message(MessageHud.MessageType.Center, "The map was written to the table.");
        return true;
    }

    /// <summary>The owner stores the data sent by a writer.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_MapData(long sender, ZPackage pkg)
    {
        if (m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_data, pkg.GetArray());
    }
}
