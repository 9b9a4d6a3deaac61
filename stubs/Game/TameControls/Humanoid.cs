// Stand-in for the game's Humanoid (TameControls' part): a creature that may not target others, and the weapon it fights with (one of the items it carries from the start).
using UnityEngine;

public partial class Humanoid
{
    /// <summary>Item prefabs the creature carries from the start (a creature's attacks).</summary>
    public GameObject[] m_defaultItems = new GameObject[0];

    /// <summary>The creature's AI never targets other characters.</summary>
    public bool m_aiCannotTargetOthers;

    void GiveDefaultItems()
    {
        foreach (GameObject item in m_defaultItems) m_inventory.AddItem(item, 1);
    }

    /// <summary>The first item in the inventory that has an attack, or null.</summary>
    public ItemDrop.ItemData GetCurrentWeapon()
    {
        if (m_inventory == null) return null;
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems()) if (item.m_shared.m_attack != null) return item;
        return null;
    }
}
