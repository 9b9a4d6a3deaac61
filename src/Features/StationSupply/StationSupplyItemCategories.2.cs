/*
 * Sorts item types into ObliteratorCategories flags and tests them against a selected set. The
 * constructor scans the conversion lists of the cooking stations and the fermenter, and records
 * each input whose output is a consumable. The instance Allowed looks up a prefab and classifies
 * it by item type, skill and membership in that food-input set, so such a material input counts as
 * FoodAndMead rather than Materials.
 */
using HeimKit.Core.Prefabs;
using HeimKit.Features.StationSupply.Models;
using static HeimKit.Features.StationSupply.Models.ObliteratorCategories;

namespace HeimKit.Features.StationSupply
{
  // Inputs that cooking stations and the fermenter turn into consumables
  // count as food.
  internal sealed class StationSupplyItemCategories
  {
    readonly PrefabCatalog<bool> _foodInputs = PrefabRegistry.Current
      .Catalog<bool>("StationSupply.food-inputs");
    internal StationSupplyItemCategories()
    {
      string[] cooking =
      {
        "piece_cookingstation", "piece_cookingstation_iron", "piece_oven"
      };
      foreach (var name in cooking)
      {
        var station = PrefabRegistry.Component<CookingStation>(
          PrefabRegistry.Current.Prefab(name));
        // A station prefab that is absent or lacks a CookingStation is skipped, so the set holds
        // inputs only from the stations that exist.
        if (station == null) continue;
        foreach (var item in station.m_conversion)
        {
          if (item.m_from == null || item.m_to == null ||
              item.m_to.m_itemData.m_shared.m_itemType !=
              ItemDrop.ItemData.ItemType.Consumable) continue;
          // The key is the stable hash of the input's prefab name, the same int prefab id that the
          // instance Allowed tests with ContainsKey.
          _foodInputs.Add(StringExtensionMethods.GetStableHashCode(
              item.m_from!.gameObject!.name), true);
        }
      }
      var fermenter = PrefabRegistry.Component<Fermenter>(
        PrefabRegistry.Current.Prefab("fermenter"));
      if (fermenter != null)
        foreach (var item in fermenter.m_conversion)
          if (item.m_from != null && item.m_to != null &&
              item.m_to.m_itemData.m_shared.m_itemType ==
              ItemDrop.ItemData.ItemType.Consumable)
            _foodInputs.Add(StringExtensionMethods.GetStableHashCode(
                item.m_from!.gameObject!.name), true);
    }
    /// <summary>
    /// Fish shares FoodAndMead with consumables, and any type not listed falls to Other.
    /// </summary>
    internal static ObliteratorCategories Category(
      ItemDrop.ItemData.ItemType type) => type switch
      {
        ItemDrop.ItemData.ItemType.Material => Materials,
        ItemDrop.ItemData.ItemType.Trophy => Trophies,
        ItemDrop.ItemData.ItemType.Consumable or ItemDrop.ItemData.ItemType.Fish
          => FoodAndMead,
        ItemDrop.ItemData.ItemType.OneHandedWeapon or
          ItemDrop.ItemData.ItemType.Bow or
          ItemDrop.ItemData.ItemType.TwoHandedWeapon or
          ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft => Weapons,
        ItemDrop.ItemData.ItemType.Shield or ItemDrop.ItemData.ItemType.Helmet or
          ItemDrop.ItemData.ItemType.Chest or ItemDrop.ItemData.ItemType.Legs or
          ItemDrop.ItemData.ItemType.Hands or ItemDrop.ItemData.ItemType.Shoulder
          => Armor,
        ItemDrop.ItemData.ItemType.Torch or ItemDrop.ItemData.ItemType.Tool
          => Tools,
        ItemDrop.ItemData.ItemType.Ammo or ItemDrop.ItemData.ItemType.AmmoNonEquipable
          => Ammo,
        _ => Other
      };
    /// <summary>
    /// Category yields a single flag here, so the result is true only when that flag is among the
    /// selected ones; an empty selection allows nothing.
    /// </summary>
    internal static bool Allowed(ItemDrop.ItemData.ItemType type,
      ObliteratorCategories selected) => (Category(type) & selected) != 0;

    internal static ObliteratorCategories Category(
      ItemDrop.ItemData.ItemType type, Skills.SkillType skill, bool foodInput)
    {
      // Example: a Material that is a food input yields FoodAndMead alone and not Materials; this
      // check runs before the skill rules.
      if (foodInput && type == ItemDrop.ItemData.ItemType.Material)
        return FoodAndMead;
      // Pickaxes are tools only; axes are also tools besides their own category.
      if (skill == Skills.SkillType.Pickaxes) return Tools;
      var category = Category(type);
      // Example: a OneHandedWeapon with the Axes skill yields Weapons | Tools, so selecting either
      // category allows it.
      return skill == Skills.SkillType.Axes ? category | Tools : category;
    }
    internal bool Allowed(int prefab, ObliteratorCategories selected)
    {
      var item = PrefabRegistry.Current.Prefab(prefab);
      var drop = PrefabRegistry.Component<ItemDrop>(item);
      // Unknown prefabs and prefabs without an ItemDrop are never allowed.
      if (item == null || drop == null) return false;
      var shared = drop.m_itemData.m_shared;
      return (Category(shared.m_itemType, shared.m_skillType,
          _foodInputs.ContainsKey(prefab)) & selected) != 0;
    }
  }
}
