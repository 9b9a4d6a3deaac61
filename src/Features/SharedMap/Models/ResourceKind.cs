/*
 * Names the nine resource kinds the shared map feature can refer to.
 */
using BepInEx.Configuration;
using HeimKit.Core.Diagnostics;

namespace HeimKit.Features.SharedMap.Models;

public enum ResourceKind
{
    Copper,
    Tin,
    Silver,
    Obsidian,
    Flametal,
    BlackMarble,
    AncientRoot,
    SoftTissue,
    FlametalPillar
}
