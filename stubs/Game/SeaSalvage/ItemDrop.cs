// Stand-in for the game's in-place item record load: reads one item record into an existing item and returns its prefab hash.
public partial class ItemDrop
{
    public partial class ItemData
    {
        /// <summary>Reads one item record (see Save) into the item, keeping its shared data and drop prefab; returns the record's prefab hash.</summary>
        public static int Load(ZPackage pkg, ItemData item, Version.Item version)
        {
            (int prefab, ItemData loaded) = Load(pkg, version);
            item.m_gridPos = loaded.m_gridPos;
            item.m_quality = loaded.m_quality;
            item.m_equipped = loaded.m_equipped;
            item.m_cheated = loaded.m_cheated;
            item.m_variant = loaded.m_variant;
            item.m_stack = loaded.m_stack;
            item.m_durability = loaded.m_durability;
            item.m_crafterID = loaded.m_crafterID;
            return prefab;
        }
    }
}
