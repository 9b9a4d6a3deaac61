// Stand-in for the game's container art and default contents: the panel's background image and the items a container starts with.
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
