/*
 * Immutable description of one on/off switch: module, key, display label, help text and the
 * IsModuleSwitch flag.
 */
namespace HeimKit.Core.Control.Models;

internal readonly struct SwitchDefinition(string module, string key,
	string label, string description, bool isModuleSwitch)
{
	internal string Module { get; } = module;
	internal string Key { get; } = key;
	internal string Label { get; } = label;
	internal string Description { get; } = description;
	internal bool IsModuleSwitch { get; } = isModuleSwitch;
}
