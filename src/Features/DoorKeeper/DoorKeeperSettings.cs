/*
 * Binds this feature's configuration entries under the DoorKeeper section: the enable switch,
 * debug mode, and four range-limited timing and distance values. After binding, the constructor
 * checks that every float value is finite and throws otherwise. Because DoorKeeper creates its
 * settings in its own constructor, that exception stops the module from being built at all. The
 * debug logging policy is resolved last, from the shared diagnostics settings together with this
 * feature's DebugMode entry.
 */
using System;
using BepInEx.Configuration;
using BepInEx.Logging;
using HeimKit.Configuration;
using HeimKit.Core.Diagnostics;

namespace HeimKit.Features.DoorKeeper {

public sealed class DoorKeeperSettings {
  public ConfigEntry<bool> Enabled { get; }
  public ConfigEntry<bool> DebugMode { get; }
  public DebugLoggingPolicy DebugLogging { get; }
  public ConfigEntry<float> CloseDelaySeconds { get; }
  public ConfigEntry<float> ClearanceMeters { get; }
  public ConfigEntry<float> ScanRangeMeters { get; }
  public ConfigEntry<float> IntervalSeconds { get; }
  public DoorKeeperSettings(ConfigFile config, ManualLogSource logger) {
    Enabled = config.Bind("DoorKeeper", "Enabled", true,
        "Enable DoorKeeper. File edits require a restart. HeimKit Settings applies changes live.");
    DebugMode = config.Bind("DoorKeeper", "DebugMode", false,
        "Enable feature diagnostics through the shared debug policy.");
    // Limited to 1–300 seconds. The controller compares it against how long a door has held the
    // same open state.
    CloseDelaySeconds = config.Bind("DoorKeeper", "CloseDelaySeconds", 5f,
        new ConfigDescription("Continuous observed open time before closing. Restart after edits.",
            new AcceptableValueRange<float>(1f, 300f)));
    // Limited to 2–10 metres and used as the lower bound of the clearance sphere radius.
    ClearanceMeters = config.Bind("DoorKeeper", "ClearanceMeters", 3f,
        new ConfigDescription("Minimum occupancy sphere radius; native door geometry plus player allowance can enlarge it. Restart after edits.",
            new AcceptableValueRange<float>(2f, 10f)));
    ScanRangeMeters = config.Bind("DoorKeeper", "ScanRangeMeters", 64f,
        new ConfigDescription("Range around a rotating ready player. Restart after edits.",
            new AcceptableValueRange<float>(16f, 128f)));
    IntervalSeconds = config.Bind("DoorKeeper", "IntervalSeconds", 2f,
        new ConfigDescription("Processing interval. Restart after edits.",
            new AcceptableValueRange<float>(0.5f, 10f)));
    // Checks the values as read after binding. A NaN or infinite value throws out of the
    // constructor.
    foreach (var value in new[] { CloseDelaySeconds.Value, ClearanceMeters.Value, ScanRangeMeters.Value,
                                  IntervalSeconds.Value })
      if (float.IsNaN(value) || float.IsInfinity(value))
        throw new ArgumentException("DoorKeeper settings must be finite.");
    DebugLogging = DebugLoggingResolver.Resolve(config, "DoorKeeper",
        DiagnosticsSettings.Bind(config), logger, DebugMode);
  }
}
}
