/*
 * Binds the HeimDefender configuration entries and derives the values the controller reads from
 * them. BoltType indexes BoltPrefabs to give SelectedAmmo. Its accepted range of 0 to
 * BoltLabels.Length - 1 keeps that index inside the array. Debug combines DebugMode with the
 * shared diagnostics settings, and Directory is a HeimDefender folder next to the configuration
 * file.
 */
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using HeimKit.Configuration;
using HeimKit.Core.Scheduling;

namespace HeimKit.Features.HeimDefender;

internal sealed class HeimDefenderSettings
{
    internal readonly ConfigEntry<bool> Enabled, FreeWoodBolts, DebugMode;
    internal readonly ConfigEntry<int> BoltsPerReload, BoltType;
    internal readonly DebugLoggingPolicy Debug;
    internal readonly string Directory;
    /// <summary>
    /// The order must match BoltLabels and the BoltType description. Index 0 is the wood bolt that
    /// the controller requires at startup.
    /// </summary>
    private static readonly string[] BoltPrefabs = { "TurretBoltWood", "TurretBolt", "TurretBoltFlametal", "TurretBoltBloodgold" };
    internal static readonly string[] BoltLabels = { "Wooden", "Black Metal", "Flametal", "Bloodgold" };
    internal string SelectedAmmo => BoltPrefabs[BoltType.Value];
    internal HeimDefenderSettings(ConfigFile file, ManualLogSource log)
    {
        Enabled = file.Bind("HeimDefender", "Enabled", true, "Prevent player-built Ballistas from selecting players or tames.");
        FreeWoodBolts = file.Bind("HeimDefender", "FreeWoodBolts", false, "Periodically top up the magazine to its configured stock with the selected bolts.");
        BoltType = file.Bind("HeimDefender", "BoltType", 0, new ConfigDescription("Ammunition for the next automatic reload: 0 Wooden, 1 Black Metal, 2 Flametal, 3 Bloodgold.", new AcceptableValueRange<int>(0, BoltLabels.Length - 1)));
        BoltsPerReload = file.Bind("HeimDefender", "BoltsPerReload", 40, new ConfigDescription("Target bolt count after a free refill (1 to 40), capped by magazine capacity.", new AcceptableValueRange<int>(1, 40)));
        DebugMode = file.Bind("HeimDefender", "DebugMode", false, "Record targeting, ownership and ammunition diagnostics.");
        // The resolved policy, not DebugMode alone, decides whether trace and observation lines
        // are written.
        Debug = DebugLoggingResolver.Resolve(file, "HeimDefender", DiagnosticsSettings.Bind(file), log, DebugMode);
        Directory = Path.Combine(Path.GetDirectoryName(file.ConfigFilePath), "HeimDefender");
    }
}
