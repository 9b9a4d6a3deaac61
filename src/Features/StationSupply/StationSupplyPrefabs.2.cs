/*
 * Builds, from the native prefabs, the catalogs of supported stations, public chests and ward
 * radii, each keyed by the stable hash of the prefab name. Each enabled station kind is checked
 * against the native components it needs and described as one or more SupplyIntakes, which hold a
 * capacity, a prefab-local point and the accepted items. An enabled station whose native contract
 * does not hold throws InvalidOperationException instead of being skipped. Chests and optional
 * wards that fail their checks are left out, but having no usable chest, or lacking the main ward,
 * aborts construction. Accept then filters ZDOs against the three catalogs.
 */
using System;
using System.Collections.Generic;
using HeimKit.Core.Prefabs;
using HeimKit.Core.World;
using HeimKit.Features.StationSupply.Models;
using UnityEngine;

namespace HeimKit.Features.StationSupply
{
  internal sealed class StationSupplyPrefabs
  {
    internal readonly PrefabCatalog<SupplyStation> Stations = PrefabRegistry.Current
      .Catalog<SupplyStation>("StationSupply.stations");
    internal readonly PrefabCatalog<Container> Chests = PrefabRegistry.Current
      .Catalog<Container>("StationSupply.chests");
    /// <summary>
    /// Maps a ward prefab hash to its protection radius, which is above 0 and at most 64.
    /// </summary>
    internal readonly PrefabCatalog<float> Wards = PrefabRegistry.Current
      .Catalog<float>("StationSupply.wards");
    internal StationSupplyPrefabs(StationSupplySettings settings)
    {
      // Each call adds one station only when its setting is on, and throws if that enabled prefab
      // cannot be used.
      Smelter("smelter", settings.Smelters.Value);
      Smelter("charcoal_kiln", settings.CharcoalKilns.Value);
      Smelter("blastfurnace", settings.BlastFurnaces.Value);
      Smelter("windmill", settings.Windmills.Value);
      Smelter("piece_spinningwheel", settings.SpinningWheels.Value);
      Smelter("eitrrefinery", settings.EitrRefineries.Value);
      Smelter("piece_FrostKiln", settings.FrigidKilns.Value);
      if (settings.ShieldGenerators.Value)
      {
        var shield = Persistent("piece_shieldgenerator");
        var generator = PrefabRegistry.Component<ShieldGenerator>(shield);
        // A capacity below 1 or an empty fuel list would leave nothing to supply, so construction
        // fails instead of adding a broken intake.
        if (shield == null || generator == null ||
            generator.m_addFuelSwitch == null || generator.m_maxFuel < 1 ||
            generator.m_fuelItems.Count == 0)
          throw new InvalidOperationException(
            "Native shield generator intake is unavailable.");
        var intake = Intake(shield, generator.m_addFuelSwitch!.transform,
          SupplyKind.Fuel, generator.m_maxFuel, generator.m_fuelItems);
        intake.DefaultFuel = generator.m_defaultFuel;
        Stations.Add(StringExtensionMethods.GetStableHashCode(shield.name),
          new() { Name = shield.name, Intakes = new[] { intake } });
      }
      if (settings.Fermenters.Value)
      {
        var prefab = Persistent("fermenter");
        var fermenter = PrefabRegistry.Component<Fermenter>(prefab);
        if (prefab == null || fermenter == null ||
            fermenter.m_addSwitch == null)
          throw new InvalidOperationException(
            "Native fermenter intake is unavailable.");
        var list = new List<ItemDrop>();
        // Only non-null conversion inputs are kept, and Intake throws if none remain.
        foreach (var item in fermenter.m_conversion)
          if (item.m_from != null) list.Add(item.m_from);
        Stations.Add(StringExtensionMethods.GetStableHashCode(prefab.name),
          new()
        {
          Name = prefab.name,
          Intakes = new[]
          {
            Intake(prefab, fermenter.m_addSwitch!.transform,
              SupplyKind.Fermenter, 1, list)
          }
        });
      }
      if (settings.Obliterators.Value)
      {
        var prefab = Persistent("incinerator");
        var incinerator = PrefabRegistry.Component<Incinerator>(prefab);
        // The intake depends on the container being public and rooted at the incinerator's own
        // ZNetView; any other layout throws.
        if (prefab == null || incinerator == null ||
            incinerator.m_container == null ||
            incinerator.m_incinerateSwitch == null ||
            incinerator.m_container.m_privacy !=
              Container.PrivacySetting.Public ||
            incinerator.m_container.m_rootObjectOverride !=
              PrefabRegistry.Component<ZNetView>(prefab))
          throw new InvalidOperationException(
            "Native Obliterator container/root contract is unavailable.");
        var container = incinerator.m_container;
        // Example: a 4x5 container gives Capacity 20; a zero side or more than 512 slots is
        // rejected.
        if (container.m_width < 1 || container.m_height < 1 ||
            container.m_width * container.m_height > 512)
          throw new InvalidOperationException(
            "Unsupported native Obliterator inventory dimensions.");
        // The delay must be finite and within 0 to 60 seconds because QuietSeconds is derived from
        // it.
        if (!PlayerWorldScope.Finite(incinerator.m_effectDelayMax) ||
            incinerator.m_effectDelayMax < 0f ||
            incinerator.m_effectDelayMax > 60f)
          throw new InvalidOperationException(
            "Unsupported native Obliterator activation delay.");
        Stations.Add(StringExtensionMethods.GetStableHashCode(prefab.name),
          new()
        {
          Name = prefab.name,
          Intakes = new[]
          {
            new SupplyIntake
            {
              // Items, ItemNames and MaximumStacks are not set here, unlike intakes built by
              // Intake. Example for QuietSeconds: a 5s delay gives 9.5, so 10 is used; a 7s delay
              // gives 11.5.
              Kind = SupplyKind.Obliterator,
              LocalPoint = prefab.transform.InverseTransformPoint(
                container.transform.position),
              Capacity = container.m_width * container.m_height,
              InventoryWidth = container.m_width,
              InventoryHeight = container.m_height,
              // At least ten seconds, covering the activation delay plus
              // 4.5s of animation.
              QuietSeconds = Math.Max(10f,
                incinerator.m_effectDelayMax + 4.5f)
            }
          }
        });
      }
      foreach (var name in new[]
      {
        "piece_chest_wood", "piece_chest", "piece_chest_blackmetal",
        "piece_chest_grausten", "piece_chest_barrel"
      })
      {
        var prefab = Persistent(name);
        var container = PrefabRegistry.Component<Container>(prefab);
        // A chest that is not public, has a root override or a wagon, destroys itself when empty,
        // or has a zero dimension is left out without error.
        if (prefab != null && container != null &&
            container.m_privacy == Container.PrivacySetting.Public &&
            container.m_rootObjectOverride == null && container.m_wagon == null &&
            !container.m_autoDestroyEmpty && container.m_width > 0 &&
            container.m_height > 0)
          Chests.Add(StringExtensionMethods.GetStableHashCode(name), container);
      }
      // At least one chest must pass, otherwise construction fails.
      if (Chests.Count == 0)
        throw new InvalidOperationException(
          "No supported native public chests are available.");
      foreach (var name in new[] { "guard_stone", "dverger_guardstone", "guard_stone_test" })
      {
        // Wards are looked up directly rather than through Persistent, so they need not be
        // persistent pieces.
        var prefab = PrefabRegistry.Current.Prefab(name);
        var ward = PrefabRegistry.Component<PrivateArea>(prefab);
        if (ward == null)
        {
          // Only guard_stone is required; the other two ward prefabs are skipped when absent.
          if (name == "guard_stone")
            throw new InvalidOperationException(
              "Native ward metadata is unavailable.");
          continue;
        }
        // A ward that is present but has a NaN, non-positive or over-64 radius throws rather than
        // being skipped; infinity fails the upper bound.
        if (float.IsNaN(ward.m_radius) || ward.m_radius <= 0f ||
            ward.m_radius > 64f)
          throw new InvalidOperationException(
            "Unsupported native ward coverage: " + name);
        Wards.Add(StringExtensionMethods.GetStableHashCode(name), ward.m_radius);
      }
    }
    /// <summary>
    /// True when the ZDO's prefab is a catalogued station, chest or ward.
    /// </summary>
    internal bool Accept(ZDO z) => Stations.ContainsKey(z.GetPrefab()) ||
      Chests.ContainsKey(z.GetPrefab()) || Wards.ContainsKey(z.GetPrefab());
    static GameObject? Persistent(string name)
    {
      var prefab = PrefabRegistry.Current.Prefab(name);
      var view = PrefabRegistry.Component<ZNetView>(prefab);
      // Returns null unless the prefab exists and has both a persistent ZNetView and a Piece, so
      // callers treat null as unsupported.
      return prefab != null && view != null && view.m_persistent &&
        PrefabRegistry.Component<Piece>(prefab) != null ? prefab : null;
    }
    void Smelter(string name, bool enabled)
    {
      // Disabled stations are never looked up, so their absence cannot fail construction.
      if (!enabled) return;
      var prefab = Persistent(name);
      var station = PrefabRegistry.Component<Smelter>(prefab);
      if (prefab == null || station == null)
        throw new InvalidOperationException(
          "Native station definition is unavailable: " + name);
      var intakes = new List<SupplyIntake>();
      // The material and fuel intakes are each added only when their native capacity is positive;
      // a station with both gets two intakes, with material first.
      if (station.m_maxOre > 0)
      {
        if (station.m_addOreSwitch == null)
          throw new InvalidOperationException(
            "Native material switch is unavailable: " + name);
        var list = new List<ItemDrop>();
        foreach (var item in station.m_conversion)
          if (item.m_from != null) list.Add(item.m_from);
        // m_maxOre is the station's total material capacity.
        intakes.Add(Intake(prefab!, station.m_addOreSwitch!.transform,
          SupplyKind.Material, station.m_maxOre, list));
      }
      if (station.m_maxFuel > 0)
      {
        if (station.m_addWoodSwitch == null || station.m_fuelItem == null)
          throw new InvalidOperationException(
            "Native fuel switch is unavailable: " + name);
        // A fuel intake accepts exactly the single native fuel item.
        intakes.Add(Intake(prefab!, station.m_addWoodSwitch!.transform,
          SupplyKind.Fuel, station.m_maxFuel,
          new[] { station.m_fuelItem }));
      }
      // A station with no positive capacity throws rather than being catalogued with no intakes.
      if (intakes.Count == 0)
        throw new InvalidOperationException(
          "Native station has no supported intakes: " + name);
      Stations.Add(StringExtensionMethods.GetStableHashCode(name),
        new() { Name = name, Intakes = intakes.ToArray() });
    }
    static SupplyIntake Intake(GameObject prefab, Transform point,
      SupplyKind kind, int capacity, IReadOnlyList<ItemDrop> items)
    {
      // From 1 to 128 accepted items are allowed; any other count throws with the prefab name.
      if (items.Count == 0 || items.Count > 128)
        throw new InvalidOperationException(
          "Unsupported native intake conversion list: " + prefab!.name);
      // LocalPoint is the switch position expressed relative to the prefab root rather than in
      // world space.
      var intake = new SupplyIntake
      {
        Kind = kind,
        Capacity = capacity,
        LocalPoint = prefab.transform.InverseTransformPoint(point.position),
        Items = new int[items.Count],
        ItemNames = new string[items.Count],
        MaximumStacks = new int[items.Count]
      };
      // The three arrays are parallel: index i holds an item's name, its stable hash and its
      // maximum stack size.
      for (var index = 0; index < items.Count; index++)
      {
        intake.ItemNames[index] = items[index]!.gameObject!.name;
        intake.Items[index] = StringExtensionMethods
          .GetStableHashCode(intake.ItemNames[index]);
        intake.MaximumStacks[index] = items[index]!.m_itemData.m_shared.m_maxStackSize;
      }
      return intake;
    }
  }
}
