/*
 * Builds, from the game's own prefabs, the catalogs of supported stations with their intakes,
 * public chests and ward radii. Settings decide which station types are registered. A required
 * prefab that is missing or malformed throws, while unsupported chests and optional wards are
 * skipped. Each intake records its switch position in the station's local space, its capacity, and
 * the accepted items with their stack sizes. FirstHandoffEligibility and Accept turn these choices
 * into quick prefab-hash checks on world records.
 */
using System;
using System.Collections.Generic;
using HeimKit.Core.Native;
using HeimKit.Core.Prefabs;
using HeimKit.Features.StationSupply.Models;
using UnityEngine;

namespace HeimKit.Features.StationSupply
{
    internal sealed class StationSupplyPrefabs
    {
        /// <summary>
        /// Keyed by the stable hash of the station prefab name.
        /// </summary>
        internal readonly PrefabCatalog<SupplyStation> Stations =
            PrefabRegistry.Current.Catalog<SupplyStation>("StationSupply.stations");
        /// <summary>
        /// Keyed by chest prefab hash, holding the prefab's Container so its size and settings can
        /// be read later.
        /// </summary>
        internal readonly PrefabCatalog<Container> Chests =
            PrefabRegistry.Current.Catalog<Container>("StationSupply.chests");
        /// <summary>
        /// Holds each ward's protection radius, already limited to more than 0 and at most 64.
        /// </summary>
        internal readonly PrefabCatalog<float> Wards =
            PrefabRegistry.Current.Catalog<float>("StationSupply.wards");

        private const string ShieldGeneratorName = "piece_shieldgenerator";
        private const string FermenterName = "fermenter";
        private const string ObliteratorName = "incinerator";

        private static readonly string[] ChestNames =
        {
            "piece_chest_wood", "piece_chest", "piece_chest_blackmetal",
            "piece_chest_grausten", "piece_chest_barrel"
        };

        /// <summary>
        /// Each setting that is switched on adds one smelter-style prefab name, in a fixed order.
        /// </summary>
        private static IEnumerable<string> EnabledSmelters(StationSupplySettings settings)
        {
            if (settings.Smelters.Value) { yield return "smelter"; }
            if (settings.CharcoalKilns.Value) { yield return "charcoal_kiln"; }
            if (settings.BlastFurnaces.Value) { yield return "blastfurnace"; }
            if (settings.Windmills.Value) { yield return "windmill"; }
            if (settings.SpinningWheels.Value) { yield return "piece_spinningwheel"; }
            if (settings.EitrRefineries.Value) { yield return "eitrrefinery"; }
            if (settings.FrigidKilns.Value) { yield return "piece_FrostKiln"; }
        }

        /// <summary>
        /// The set of hashes is built once from the current settings. Chests are always included,
        /// while each station type is included only when it is enabled.
        /// </summary>
        internal static Func<ZDO, bool> FirstHandoffEligibility(StationSupplySettings settings)
        {
            HashSet<int> supported = new HashSet<int>();
            foreach (string name in ChestNames) { supported.Add(name.GetStableHashCode()); }
            foreach (string name in EnabledSmelters(settings)) { supported.Add(name.GetStableHashCode()); }
            if (settings.ShieldGenerators.Value) { supported.Add(ShieldGeneratorName.GetStableHashCode()); }
            if (settings.Fermenters.Value) { supported.Add(FermenterName.GetStableHashCode()); }
            if (settings.Obliterators.Value) { supported.Add(ObliteratorName.GetStableHashCode()); }
            // A record qualifies only if it is valid, persistent, of a supported prefab and has a
            // nonzero creator.
            return z => z.IsValid() && z.Persistent && supported.Contains(z.GetPrefab()) && z.GetLong(ZDOVars.s_creator, 0L) != 0L;
        }

        internal StationSupplyPrefabs(StationSupplySettings settings)
        {
            // Every enabled smelter-style station must exist, or Smelter throws and aborts the
            // whole setup.
            foreach (string name in EnabledSmelters(settings)) { Smelter(name); }
            if (settings.ShieldGenerators.Value)
            {
                GameObject generator = Persistent(ShieldGeneratorName);
                var shield = PrefabRegistry.Component<ShieldGenerator>(generator);
                // A generator needs a fuel switch, a maximum fuel of at least 1 and at least one
                // fuel item before its intake can be described.
                if (generator == null || shield == null || shield.m_addFuelSwitch == null ||
                    shield.m_maxFuel < 1 || shield.m_fuelItems.Count == 0)
                    { throw new InvalidOperationException("Native shield generator intake is unavailable."); }
                SupplyIntake intake = Intake(generator, shield.m_addFuelSwitch.transform,
                    SupplyKind.Fuel, shield.m_maxFuel, shield.m_fuelItems);
                intake.DefaultFuel = shield.m_defaultFuel;
                // The generator takes its default fuel and, unlike the other intakes, accepts a
                // chest on any side.
                intake.AllowChestOnAnySide = true;
                Stations.Add(generator.name.GetStableHashCode(),
                    new SupplyStation { Name = generator.name, Intakes = new[] { intake } });
            }
            if (settings.Fermenters.Value)
            {
                GameObject fermenter = Persistent(FermenterName);
                var unit = PrefabRegistry.Component<Fermenter>(fermenter);
                if (fermenter == null || unit == null || unit.m_addSwitch == null)
                    { throw new InvalidOperationException("Native fermenter intake is unavailable."); }
                // Every conversion input becomes an accepted item. Intake throws if none remain.
                var materials = new List<ItemDrop>();
                foreach (Fermenter.ItemConversion conversion in unit.m_conversion)
                {
                    if (conversion.m_from != null) { materials.Add(conversion.m_from); }
                }
                Stations.Add(fermenter.name.GetStableHashCode(),
                    new SupplyStation { Name = fermenter.name,
                        Intakes = new[] { Intake(fermenter, unit.m_addSwitch.transform,
                            SupplyKind.Fermenter, 1, materials) } });
            }
            if (settings.Obliterators.Value)
            {
                GameObject unit = Persistent(ObliteratorName);
                var component = PrefabRegistry.Component<Incinerator>(unit);
                // The obliterator must have a public container whose root override is its own
                // ZNetView. Items placed in it then belong to the station itself.
                if (unit == null || component == null || component.m_container == null ||
                    component.m_incinerateSwitch == null ||
                    component.m_container.m_privacy != Container.PrivacySetting.Public ||
                    component.m_container.m_rootObjectOverride != PrefabRegistry.Component<ZNetView>(unit))
                    { throw new InvalidOperationException("Native Obliterator container/root contract is unavailable."); }
                Container source = component.m_container;
                // The inventory must have at least one row and column and at most 512 cells. A 5
                // by 4 inventory gives capacity 20.
                if (source.m_width < 1 || source.m_height < 1 || source.m_width * source.m_height > 512)
                    { throw new InvalidOperationException("Unsupported native Obliterator inventory dimensions."); }
                // The effect delay must be finite and between 0 and 60 seconds, because it feeds
                // the quiet period below.
                if (!Core.World.PlayerWorldScope.Finite(component.m_effectDelayMax) ||
                    component.m_effectDelayMax < 0f || component.m_effectDelayMax > 60f)
                    { throw new InvalidOperationException("Unsupported native Obliterator activation delay."); }
                var intake = new SupplyIntake
                {
                    Kind = SupplyKind.Obliterator,
                    LocalPoint = unit.transform.InverseTransformPoint(source.transform.position),
                    Capacity = source.m_width * source.m_height,
                    InventoryWidth = source.m_width, InventoryHeight = source.m_height,
                    QuietSeconds = Math.Max(10f, component.m_effectDelayMax + 4.5f)
                };
                Stations.Add(unit.name.GetStableHashCode(),
                    new SupplyStation { Name = unit.name, Intakes = new[] { intake } });
            }
            foreach (string name in ChestNames)
            {
                GameObject chest = Persistent(name);
                var container = PrefabRegistry.Component<Container>(chest);
                // Private, rooted, wagon-mounted, self-destroying or zero-sized chests are skipped
                // without error.
                if (chest == null || container == null || container.m_privacy != Container.PrivacySetting.Public ||
                    container.m_rootObjectOverride != null || container.m_wagon != null || container.m_autoDestroyEmpty ||
                    container.m_width <= 0 || container.m_height <= 0) { continue; }
                Chests.Add(name.GetStableHashCode(), container);
            }
            // Setup fails only if no chest at all qualifies.
            if (Chests.Count == 0) { throw new InvalidOperationException("No supported native public chests are available."); }
            string[] wardNames = { "guard_stone", "dverger_guardstone", "guard_stone_test" };
            foreach (string name in wardNames)
            {
                var ward = PrefabRegistry.Component<PrivateArea>(PrefabRegistry.Current.Prefab(name));
                if (ward == null)
                {
                    // Only the standard ward is required. The other ward prefabs are optional.
                    if (name == "guard_stone")
                        { throw new InvalidOperationException("Native ward metadata is unavailable."); }
                    continue;
                }
                // NaN, non-positive and over-64 radii are rejected, and infinity fails the upper
                // bound.
                if (float.IsNaN(ward.m_radius) || ward.m_radius <= 0f || ward.m_radius > 64f)
                    { throw new InvalidOperationException("Unsupported native ward coverage: " + name); }
                Wards.Add(name.GetStableHashCode(), ward.m_radius);
            }
        }

        internal bool Accept(ZDO z)
        {
            // Accepts a record whose prefab is in any of the three catalogs.
            return Stations.ContainsKey(z.GetPrefab()) || Chests.ContainsKey(z.GetPrefab()) ||
                Wards.ContainsKey(z.GetPrefab());
        }

        private static GameObject Persistent(string name)
        {
            GameObject gameObject = PrefabRegistry.Current.Prefab(name);
            var view = PrefabRegistry.Component<ZNetView>(gameObject);
            // Returns null unless the prefab has a persistent ZNetView and a Piece component.
            // Callers treat null as missing.
            return gameObject != null && view != null && view.m_persistent &&
                PrefabRegistry.Component<Piece>(gameObject) != null ? gameObject : null;
        }

        private void Smelter(string name)
        {
            GameObject prefab = Persistent(name);
            var component = PrefabRegistry.Component<Smelter>(prefab);
            if (prefab == null || component == null) { throw new InvalidOperationException("Native station definition is unavailable: " + name); }
            var intakes = new List<SupplyIntake>();
            // A material intake is added only when ore capacity is positive. A station with
            // capacity but no switch throws.
            if (component.m_maxOre > 0)
            {
                if (component.m_addOreSwitch == null) { throw new InvalidOperationException("Native material switch is unavailable: " + name); }
                var materials = new List<ItemDrop>();
                foreach (Smelter.ItemConversion conversion in component.m_conversion)
                {
                    if (conversion.m_from != null) { materials.Add(conversion.m_from); }
                }
                intakes.Add(Intake(prefab, component.m_addOreSwitch.transform,
                    SupplyKind.Material, component.m_maxOre, materials));
            }
            // A fuel intake is added only when fuel capacity is positive, and it takes the single
            // configured fuel item.
            if (component.m_maxFuel > 0)
            {
                if (component.m_addWoodSwitch == null || component.m_fuelItem == null) { throw new InvalidOperationException("Native fuel switch is unavailable: " + name); }
                intakes.Add(Intake(prefab, component.m_addWoodSwitch.transform,
                    SupplyKind.Fuel, component.m_maxFuel, new[] { component.m_fuelItem }));
            }
            // A station that ends with neither intake is rejected.
            if (intakes.Count == 0) { throw new InvalidOperationException("Native station has no supported intakes: " + name); }
            Stations.Add(name.GetStableHashCode(), new SupplyStation { Name = name, Intakes = intakes.ToArray() });
        }

        private static SupplyIntake Intake(GameObject prefab, Transform point, SupplyKind kind,
            int capacity, IReadOnlyList<ItemDrop> items)
        {
            // An intake accepts between 1 and 128 items. An empty or longer list throws with the
            // prefab name.
            if (items.Count == 0 || items.Count > 128) { throw new InvalidOperationException("Unsupported native intake conversion list: " + prefab.name); }
            var intake = new SupplyIntake { Kind = kind, Capacity = capacity,
                LocalPoint = prefab.transform.InverseTransformPoint(point.position),
                Items = new int[items.Count], ItemNames = new string[items.Count],
                MaximumStacks = new int[items.Count] };
            // Items, ItemNames and MaximumStacks are parallel arrays, with index i describing the
            // same item in all three.
            for (int i = 0; i < items.Count; i++)
            {
                intake.ItemNames[i] = items[i].gameObject.name;
                intake.Items[i] = intake.ItemNames[i].GetStableHashCode();
                intake.MaximumStacks[i] = items[i].m_itemData.m_shared.m_maxStackSize;
            }
            return intake;
        }
    }
}
