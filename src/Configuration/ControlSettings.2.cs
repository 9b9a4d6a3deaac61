/*
 * Binds the two Client-section switches that decide whether HeimKit answers clients and whether
 * game-admin players may change features; both default to true.
 */
namespace HeimKit.Configuration;

using BepInEx.Configuration;

/// <summary>Community-operability controls; authority comes from the Valheim admin list.</summary>
internal sealed class ControlSettings
{
    internal ControlSettings(ConfigFile config)
    {
        Enabled = config.Bind("Client", "Enabled", true,
            "Answer HeimKit clients and send feature status. Restart after file edits.");
        AllowAdminChanges = config.Bind("Client", "AllowAdminChanges", true,
            "Allow players on the game admin list to change features in HeimKit Settings. Restart after file edits.");
    }

    internal ConfigEntry<bool> Enabled { get; }
    internal ConfigEntry<bool> AllowAdminChanges { get; }
}
