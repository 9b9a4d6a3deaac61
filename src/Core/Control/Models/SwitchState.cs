/*
 * Reported state of one switch: its definition, current value, an optional pending value, its
 * status and the reason it is unavailable.
 */
namespace HeimKit.Core.Control.Models;

internal readonly struct SwitchState(SwitchDefinition definition,
	bool value, bool? pendingValue, SwitchStatus status,
	UnavailableReason reason)
{
	internal SwitchDefinition Definition { get; } = definition;
	internal bool Value { get; } = value;
	internal bool? PendingValue { get; } = pendingValue;
	internal SwitchStatus Status { get; } = status;
	internal UnavailableReason Reason { get; } = reason;
}
