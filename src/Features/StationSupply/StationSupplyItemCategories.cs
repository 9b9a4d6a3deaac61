/*
 * Sorts item types into disposal-bin categories and checks them against a selected set of category
 * flags. The constructor records which items cooking stations, the oven and the fermenter turn
 * into consumables. The per-prefab check uses that record, so a raw food material counts as food
 * and not as a plain material. Tool skills also shift the result: pickaxe items count only as
 * tools, and axe items get the tools flag added.
 */
using HeimKit.Core.Prefabs;
using HeimKit.Features.StationSupply.Models;
using UnityEngine;

namespace HeimKit.Features.StationSupply
{
    internal sealed class StationSupplyItemCategories
    {
        internal StationSupplyItemCategories()
        {
            string[] stations = { "piece_cookingstation", "piece_cookingstation_iron", "piece_oven" };
            for (int s = 0; s < stations.Length; s++)
            {
                // A station prefab that is missing or lacks a CookingStation is skipped and does
                // not throw.
                var cook = PrefabRegistry.Component<CookingStation>(PrefabRegistry.Current.Prefab(stations[s]));
                if (cook == null) { continue; }
                foreach (CookingStation.ItemConversion c in cook.m_conversion)
                {
                    // A conversion counts only if both ends exist and its output is consumable.
                    // The input is then recorded by the stable hash of its prefab name.
                    if (c.m_from != null && c.m_to != null && c.m_to.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable)
                        { _foodInputs.Add(c.m_from.gameObject.name.GetStableHashCode(), true); }
                }
            }
            // The fermenter is handled like the cooking stations, and its absence is tolerated
            // too.
            var fermenter = PrefabRegistry.Component<Fermenter>(PrefabRegistry.Current.Prefab("fermenter"));
            if (fermenter != null)
            {
                foreach (Fermenter.ItemConversion c in fermenter.m_conversion)
                {
                    if (c.m_from != null && c.m_to != null && c.m_to.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable)
                        { _foodInputs.Add(c.m_from.gameObject.name.GetStableHashCode(), true); }
                }
            }
        }
        /// <summary>
        /// Field initializers run before the constructor body, so this catalog already exists when
        /// the constructor fills it.
        /// </summary>
        private readonly PrefabCatalog<bool> _foodInputs = PrefabRegistry.Current.Catalog<bool>("StationSupply.food-inputs");
        /// <summary>
        /// Maps the item type alone to one category. Consumables and fish share FoodAndMead, and
        /// any type not listed falls to Other.
        /// </summary>
        internal static ObliteratorCategories Category(ItemDrop.ItemData.ItemType type)
        {
            switch (type)
            {
                case ItemDrop.ItemData.ItemType.Material: return ObliteratorCategories.Materials;
                case ItemDrop.ItemData.ItemType.Trophy: return ObliteratorCategories.Trophies;
                case ItemDrop.ItemData.ItemType.Consumable:
                case ItemDrop.ItemData.ItemType.Fish: return ObliteratorCategories.FoodAndMead;
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft: return ObliteratorCategories.Weapons;
                case ItemDrop.ItemData.ItemType.Shield:
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.Hands:
                case ItemDrop.ItemData.ItemType.Shoulder: return ObliteratorCategories.Armor;
                case ItemDrop.ItemData.ItemType.Tool:
                case ItemDrop.ItemData.ItemType.Torch: return ObliteratorCategories.Tools;
                case ItemDrop.ItemData.ItemType.Ammo:
                case ItemDrop.ItemData.ItemType.AmmoNonEquipable: return ObliteratorCategories.Ammo;
                default: return ObliteratorCategories.Other;
            }
        }
        /// <summary>
        /// Allowed means the category has at least one bit in common with the selected flags. An
        /// empty selection therefore allows nothing.
        /// </summary>
        internal static bool Allowed(ItemDrop.ItemData.ItemType type, ObliteratorCategories selected)
            => (Category(type) & selected) != 0;

        internal static ObliteratorCategories Category(ItemDrop.ItemData.ItemType type, Skills.SkillType skill, bool foodInput)
        {
            // The food-input rule is checked first, and only for materials. A food input of any
            // other type keeps its type category.
            if (foodInput && type == ItemDrop.ItemData.ItemType.Material)
                { return ObliteratorCategories.FoodAndMead; }
            // A pickaxe-skill item counts only as Tools, whatever its item type.
            if (skill == Skills.SkillType.Pickaxes) { return ObliteratorCategories.Tools; }
            ObliteratorCategories category = Category(type);
            // An axe-skill one-handed weapon yields Weapons combined with Tools, so it passes if
            // either flag is selected.
            return skill == Skills.SkillType.Axes ? category | ObliteratorCategories.Tools : category;
        }

        internal bool Allowed(int prefab, ObliteratorCategories selected)
        {
            GameObject gameObject = PrefabRegistry.Current.Prefab(prefab);
            ItemDrop item = PrefabRegistry.Component<ItemDrop>(gameObject);
            // An unknown prefab, or one without an ItemDrop, is never allowed.
            if (gameObject == null || item == null) { return false; }
            ItemDrop.ItemData.SharedData shared = item.m_itemData.m_shared;
            return (Category(shared.m_itemType, shared.m_skillType,
                _foodInputs.ContainsKey(prefab)) & selected) != 0;
        }
    }
}
