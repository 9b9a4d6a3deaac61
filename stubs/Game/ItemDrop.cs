// Stand-in for the game's ItemDrop and ItemDrop.ItemData: an item lying in the world, and the item record (written into inventories in format 110).
using System;
using UnityEngine;

public partial class ItemDrop : MonoBehaviour
{
    static readonly int s_itemRecord = "itemRecord".GetStableHashCode();

    public ItemData m_itemData = new ItemData();

    ZNetView m_nview;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        // Each copy gets its own item (the engine copies field values from the original).
        m_itemData = m_itemData.Clone();
        m_itemData.m_dropPrefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(Utils.GetPrefabName(gameObject)) : null;
        byte[] record = m_nview.GetZDO().GetByteArray(s_itemRecord, null);
        if (record != null && record.Length > 0)
        {
            ItemData loaded = ItemData.Load(new ZPackage(record), (Version.Item)Inventory.CurrentVersion).Item2;
            loaded.m_shared = m_itemData.m_shared;
            loaded.m_dropPrefab = m_itemData.m_dropPrefab;
            m_itemData = loaded;
        }
        else if (m_nview.IsOwner()) Save();
    }

    void Save()
    {
        var pkg = new ZPackage();
        m_itemData.Save(pkg);
        m_nview.GetZDO().Set(s_itemRecord, pkg.GetArray());
    }

    /// <summary>Drops an item (amount of its stack) into the world as its prefab's object.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item.m_dropPrefab == null) return null;
        ItemData copy = item.Clone();
        copy.m_stack = amount;
        copy.m_equipped = false;
        ItemDrop drop = ZNetScene.SpawnObject(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        if (drop == null) return null;
        copy.m_shared = drop.m_itemData.m_shared;
        drop.m_itemData = copy;
        drop.Save();
        return drop;
    }

    [Serializable]
    public partial class ItemData
    {
        const byte FlagEquipped = 1, FlagCheated = 2, FlagVariant = 4, FlagStacked = 8;

        /// <summary>The item kind's shared settings (one instance per prefab).</summary>
        [Serializable]
        public partial class SharedData
        {
            public string m_name = "";
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_maxDurability = 100f;
            public float m_weight = 1f;
        }

        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public Vector2Int m_gridPos;
        public bool m_equipped;
        public bool m_cheated;
        public long m_crafterID;
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;

        public ItemData Clone() => (ItemData)MemberwiseClone();

        public int PrefabHash => m_dropPrefab != null ? Utils.GetPrefabName(m_dropPrefab).GetStableHashCode() : 0;

        /// <summary>
        /// Writes the item's record: int prefab hash, byte grid x, byte grid y, byte quality, byte flags
        /// (1 equipped, 2 cheated, 4 variant follows, 8 stack count follows), [ushort variant], [ushort stack],
        /// float durability, long crafter id.
        /// </summary>
        public void Save(ZPackage pkg)
        {
            byte flags = (byte)((m_equipped ? FlagEquipped : 0) | (m_cheated ? FlagCheated : 0) | (m_variant != 0 ? FlagVariant : 0) | (m_stack != 1 ? FlagStacked : 0));
            pkg.Write(PrefabHash);
            pkg.Write((byte)Mathf.Clamp(m_gridPos.x, 0, 255));
            pkg.Write((byte)Mathf.Clamp(m_gridPos.y, 0, 255));
            pkg.Write((byte)Mathf.Clamp(m_quality, 0, 255));
            pkg.Write(flags);
            if ((flags & FlagVariant) != 0) pkg.Write((ushort)Mathf.Clamp(m_variant, 0, ushort.MaxValue));
            if ((flags & FlagStacked) != 0) pkg.Write((ushort)Mathf.Clamp(m_stack, 0, ushort.MaxValue));
            pkg.Write(m_durability);
            pkg.Write(m_crafterID);
        }

        /// <summary>Reads one item record (see Save) and returns its prefab hash and the item.</summary>
        public static (int, ItemData) Load(ZPackage pkg, Version.Item version)
        {
            if ((int)version != Inventory.CurrentVersion) throw new ArgumentException("Unsupported item format " + (int)version);
            int prefab = pkg.ReadInt();
            var item = new ItemData();
            item.m_gridPos = new Vector2Int(pkg.ReadByte(), pkg.ReadByte());
            item.m_quality = pkg.ReadByte();
            byte flags = pkg.ReadByte();
            item.m_equipped = (flags & FlagEquipped) != 0;
            item.m_cheated = (flags & FlagCheated) != 0;
            item.m_variant = (flags & FlagVariant) != 0 ? pkg.ReadUShort() : 0;
            item.m_stack = (flags & FlagStacked) != 0 ? pkg.ReadUShort() : 1;
            item.m_durability = pkg.ReadSingle();
            item.m_crafterID = pkg.ReadLong();
            GameObject dropPrefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            ItemDrop drop = dropPrefab != null ? dropPrefab.GetComponent<ItemDrop>() : null;
            if (drop != null) { item.m_shared = drop.m_itemData.m_shared; item.m_dropPrefab = dropPrefab; }
            return (prefab, item);
        }
    }
}
