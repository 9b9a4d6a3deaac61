/*
 * Holds weather-guard model types: a three-way routing choice, per-object wear processing state,
 * and a two-level debug log detail setting.
 */
using BepInEx.Configuration;
using HeimKit.Configuration;

namespace HeimKit.Features.WeatherGuard.Models;

public enum Routing
{
    Forward,
    Drop,
    Server
}

internal struct WearProcessingState
{
    public bool Protected;
    public ZDOID Identity;
    public string Prefab;
    public bool PreviousSuppression;
    public WearObservation Observation;
    public WearObservation PreviousObservation;
}

public enum DebugLogLevel
{
    Medium,
    Detailed
}
