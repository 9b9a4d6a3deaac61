// Stand-in for the game's Container settings that decide whether a chest may feed stations: who may open it, which view holds its items, wagon mounting, and self-removal when emptied.
using UnityEngine;

public partial class Container
{
    public enum PrivacySetting { Private, Group, Public }

    public PrivacySetting m_privacy = PrivacySetting.Public;
    /// <summary>The view whose ZDO holds the items when it is not this object's own (the stand-in keeps the items in the ZNetView of the container's own object, so an override must be that view).</summary>
    public ZNetView m_rootObjectOverride;
    /// <summary>The wagon the container is mounted on, if any.</summary>
    public GameObject m_wagon;
    public bool m_autoDestroyEmpty;
}
