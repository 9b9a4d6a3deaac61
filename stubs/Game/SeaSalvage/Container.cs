// Stand-in for the game's container art and default contents, and DropTable: a list of items (with stack ranges) an object starts with or drops.
using System.Collections.Generic;
using UnityEngine;

public partial class Container
{
    /// <summary>The inventory panel's background image.</summary>
    public Sprite m_bkg;
    /// <summary>Items a new container is meant to start with (none here are filled in).</summary>
    public DropTable m_defaultItems = new DropTable();
}

public partial class Inventory
{
    public Inventory(string name, Sprite bkg, int w, int h) : this(name, w, h) => m_bkg = bkg;

    /// <summary>The inventory panel's background image.</summary>
    public Sprite m_bkg;
}

[System.Serializable]
public partial class DropTable
{
    public List<DropData> m_drops = new List<DropData>();

    [System.Serializable]
    public partial struct DropData
    {
        public GameObject m_item;
        public int m_stackMin;
        public int m_stackMax;
    }
}
