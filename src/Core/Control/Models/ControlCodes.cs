/*
 * Codes carried in state snapshots; their numbers are the bytes on the wire.
 */
namespace HeimKit.Core.Control.Models;

/// <summary>The answer to a change request.</summary>
internal enum SetResult : byte
{
	None,
	Applied,
	Pending,
	Busy,
	NotAdmin,
	AdminChangesDisabled,
	UnknownSwitch,
	RateLimited,
	Unavailable,
	Failed,
	InvalidValue
}

internal enum SwitchStatus : byte
{
	Off,
	On,
	Unavailable
}

/// <summary>Why an unavailable module is not running.</summary>
internal enum UnavailableReason : byte
{
	None,
	FailureProtection,
	UnsupportedGameVersion,
	StoppedAfterError
}
