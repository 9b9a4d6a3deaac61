// Stand-in for the game's Humanoid (TameControls' part): a creature that may not target others, and the weapon it fights with.
public partial class Humanoid
{
    /// <summary>The creature's AI never targets other characters.</summary>
    public bool m_aiCannotTargetOthers;

    /// <summary>The first item in the inventory that has an attack, or null.</summary>
    public ItemDrop.ItemData GetCurrentWeapon()
    {
        if (m_inventory == null) return null;
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems()) if (item.m_shared.m_attack != null) return item;
        return null;
    }
}
