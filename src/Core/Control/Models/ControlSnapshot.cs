/*
 * Carries one control-state message: protocol and revision, server version, the caller's admin
 * rights, a request id with its result, and the numeric and switch settings. The arrays start
 * empty rather than null.
 */
namespace HeimKit.Core.Control.Models;

using System;

internal sealed class ControlSnapshot
{
	internal int Protocol { get; set; }
	internal long Revision { get; set; }
	internal string ServerVersion { get; set; } = "";
	internal bool IsAdmin { get; set; }
	internal bool AdminChangesAllowed { get; set; }
	internal int RequestId { get; set; }
	internal SetResult Result { get; set; }
	internal NumericSettingState[] Numbers { get; set; } = Array.Empty<NumericSettingState>();
	internal SwitchState[] Switches { get; set; } = Array.Empty<SwitchState>();
}
