/*
 * Pairs a boolean setting with a label, a live-apply flag and an optional callback that Reapply
 * uses to apply a change without a restart.
 */
using BepInEx.Configuration;

namespace HeimKit.Core.Scheduling;

public sealed class SwitchBinding(
    string label,
    ConfigEntry<bool> entry,
    bool applyLive = false,
    Func<bool>? applyInPlace = null)
{
    public bool ApplyLive { get; } = applyLive;
    public Func<bool>? ApplyInPlace { get; } = applyInPlace;
    public string Label { get; } = label;
    public ConfigEntry<bool> Entry { get; } = entry;
}
