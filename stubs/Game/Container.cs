// Stand-in for the game's Container: an inventory kept in its ZDO; a player asks the owner to open it (or take all, or stack into it) and gets ownership while it is in use.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Container : MonoBehaviour
{
    static readonly int s_items = "items".GetStableHashCode();

    public string m_name = "Container";
    public int m_width = 4;
    public int m_height = 2;

    private ZNetView m_nview;
    private Inventory m_inventory;
    /// <summary>The ZDO data revision the inventory was last loaded from (or saved at).</summary>
    private uint m_lastRevision = uint.MaxValue;
    private bool m_loading;
    private bool m_localOpen;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        m_inventory = new Inventory(m_name, m_width, m_height);
        m_inventory.m_onChanged = OnContainerChanged;
        m_lastRevision = uint.MaxValue;
        m_nview.Register<long>("RPC_RequestOpen", RPC_RequestOpen);
        m_nview.Register<bool>("RPC_OpenResponse", RPC_OpenResponse);
        m_nview.Register<long>("RPC_RequestTakeAll", RPC_RequestTakeAll);
        m_nview.Register<bool>("RPC_TakeAllResponse", RPC_TakeAllResponse);
        m_nview.Register<long>("RPC_RequestStack", RPC_RequestStack);
        m_nview.Register<bool>("RPC_StackResponse", RPC_StackResponse);
        Load();
    }

    void Update()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        Load();
    }

    /// <summary>Reloads the inventory when the ZDO's data changed since the last load. True when it reloaded.</summary>
    private bool Load()
    {
        if (m_nview == null || !m_nview.IsValid()) return false;
        ZDO zdo = m_nview.GetZDO();
        if (zdo.DataRevision == m_lastRevision) return false;
        m_lastRevision = zdo.DataRevision;
        byte[] data = zdo.GetByteArray(s_items, null);
        m_loading = true;
        try
        {
            if (data == null || data.Length == 0) m_inventory.RemoveAll();
            else m_inventory.Load(new ZPackage(data));
        }
        finally { m_loading = false; }
        return true;
    }

    void Save()
    {
        var pkg = new ZPackage();
        m_inventory.Save(pkg);
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(s_items, pkg.GetArray());
        m_lastRevision = zdo.DataRevision;
    }

    void OnContainerChanged()
    {
        if (m_loading || m_nview == null || !m_nview.IsOwner()) return;
        Save();
    }

    public Inventory GetInventory() => m_inventory;

    public bool IsInUse() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetInt(ZDOVars.s_inUse, 0) != 0;

    public bool IsOpenHere() => m_localOpen;

    static long RequesterID() => ZDOMan.GetSessionID();

    /// <summary>Asks the owner to open the container for this session.</summary>
    public void Open() { if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("RPC_RequestOpen", RequesterID()); }

    /// <summary>Asks the owner to let this session take everything into the local player's inventory.</summary>
    public void TakeAll() { if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("RPC_RequestTakeAll", RequesterID()); }

    /// <summary>Asks the owner to let this session move the local player's items of kinds already inside onto their stacks.</summary>
    public void StackAll() { if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("RPC_RequestStack", RequesterID()); }

    /// <summary>Closes the container this session has open.</summary>
    public void Close()
    {
        if (!m_localOpen) return;
        m_localOpen = false;
        if (m_nview != null && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_inUse, 0);
    }

    /// <summary>The owner grants a request unless someone else has the container open; a grant hands over ownership.</summary>
    bool Grant(long uid)
    {
        if (!m_nview.IsOwner()) return false;
        ZDO zdo = m_nview.GetZDO();
        if (IsInUse() && zdo.GetOwner() != uid) return false;
        zdo.Set(ZDOVars.s_inUse, 1);
        zdo.SetOwner(uid);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_RequestOpen(long uid, long playerID)
    {
        if (!m_nview.IsOwner()) return;
        m_nview.InvokeRPC(uid, "RPC_OpenResponse", Grant(uid));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_OpenResponse(long uid, bool granted)
    {
        if (granted) m_localOpen = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void RPC_RequestTakeAll(long uid, long playerID)
    {
        if (!m_nview.IsOwner()) return;
        m_nview.InvokeRPC(uid, "RPC_TakeAllResponse", Grant(uid));
    }

    void RPC_TakeAllResponse(long uid, bool granted)
    {
        if (!granted || !m_nview.IsOwner()) return;
        Player player = Player.m_localPlayer;
        if (player != null && player.GetInventory() != null) player.GetInventory().MoveAll(m_inventory);
        m_nview.GetZDO().Set(ZDOVars.s_inUse, 0);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void RPC_RequestStack(long uid, long playerID)
    {
        if (!m_nview.IsOwner()) return;
        m_nview.InvokeRPC(uid, "RPC_StackResponse", Grant(uid));
    }

    void RPC_StackResponse(long uid, bool granted)
    {
        if (!granted || !m_nview.IsOwner()) return;
        Player player = Player.m_localPlayer;
        Inventory own = player != null ? player.GetInventory() : null;
        if (own != null)
            foreach (ItemDrop.ItemData item in own.GetAllItems().ToArray())
            {
                bool present = false;
                foreach (ItemDrop.ItemData inside in m_inventory.GetAllItems())
                    if (inside.PrefabHash == item.PrefabHash && inside.m_quality == item.m_quality) { present = true; break; }
                if (present && m_inventory.AddItem(item.Clone())) own.RemoveItem(item);
            }
        m_nview.GetZDO().Set(ZDOVars.s_inUse, 0);
    }
}
