// Stand-in for the game's item kinds: what sort of item a prefab is and the skill it trains.
public partial class ItemDrop
{
    public partial class ItemData
    {
        public enum ItemType
        {
            None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Legs, Hands, Trophy,
            TwoHandedWeapon, Torch, Shoulder, Tool, Fish, TwoHandedWeaponLeft, AmmoNonEquipable
        }

        public partial class SharedData
        {
            public ItemType m_itemType = ItemType.Material;
            public Skills.SkillType m_skillType = Skills.SkillType.None;
        }
    }
}
