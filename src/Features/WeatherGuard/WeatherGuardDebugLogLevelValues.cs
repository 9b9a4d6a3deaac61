using BepInEx.Configuration;
using HeimKit.Features.WeatherGuard.Models;

namespace HeimKit.Features.WeatherGuard;

internal sealed class WeatherGuardDebugLogLevelValues : AcceptableValueBase {
  public WeatherGuardDebugLogLevelValues() : base(typeof(DebugLogLevel)) { }

  /// <summary>
  /// Only Medium and Detailed pass; other enum values, null and non-enum objects fail.
  /// </summary>
  public override bool IsValid(object? value)
    => value is DebugLogLevel level && (level == DebugLogLevel.Medium || level == DebugLogLevel.Detailed);

  /// <summary>
  /// Any rejected value, including null, becomes Detailed.
  /// </summary>
  public override object Clamp(object? value)
    => IsValid(value) ? value! : DebugLogLevel.Detailed;

  public override string ToDescriptionString()
    => "# Acceptable values: Medium, Detailed";
}
