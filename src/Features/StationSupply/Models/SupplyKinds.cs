using System;
namespace HeimKit.Features.StationSupply.Models;
/// <summary>
/// What an intake takes. Ore intakes are tagged Material, which is the same intake as Smelter:
/// counted against the queue and committed as queued item slots.
/// </summary>
internal enum SupplyKind { Fuel, Smelter, Material = Smelter, Fermenter, Obliterator }
/// <summary>
/// Outcome of one chest selection for an intake: the chosen chest, the nearest rejected one with
/// its reason, and, when measured, how many chests fell into each rejection class.
/// </summary>
internal struct SupplySelection
{
    internal bool Checked, CountsMeasured;
    internal int Eligible, Ineligible, WrongSide, WrongHeight, OutOfRange;
    internal ZDO? Selected, NearestRejected;
    internal string? Rejection;
}
/// <summary>
/// Item categories an Obliterator may be fed. Several can be combined.
/// </summary>
[Flags]
public enum ObliteratorCategories
{
    None = 0, Materials = 1, Trophies = 2, FoodAndMead = 4, Weapons = 8, Armor = 16, Tools = 32, Ammo = 64, Other = 128,
    All = Materials | Trophies | FoodAndMead | Weapons | Armor | Tools | Ammo | Other
}
/// <summary>
/// Phases of a supply lease: draining the previous owner's state, free to modify, and cleanup
/// after the commit while clients refresh.
/// </summary>
internal static class LeasePhase
{
    internal const int Drain = Core.Ownership.OwnershipLease.Draining, Modify = 1, Cleanup = 2;
}
