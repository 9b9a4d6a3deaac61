/*
 * Stands in for the member of Features/HeimDefender/HeimDefenderSettings.cs that the settings
 * panel uses (the bolt dropdown's labels), while that file is out of the build (it joins with the
 * HeimDefender feature). Delete this file when HeimDefenderSettings.cs joins the build.
 */
namespace HeimKit.Features.HeimDefender;

internal sealed class HeimDefenderSettings
{
    internal static readonly string[] BoltLabels = { "Wooden", "Black Metal", "Flametal", "Bloodgold" };
}
