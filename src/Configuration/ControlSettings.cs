/*
 * Binds the two Client settings, both defaulting to true, that control answering HeimKit clients
 * and whether listed admins may change features.
 */
namespace HeimKit.Configuration;

using BepInEx.Configuration;

internal sealed class ControlSettings
{
	internal ConfigEntry<bool> Enabled { get; }
	internal ConfigEntry<bool> AllowAdminChanges { get; }

	internal ControlSettings(ConfigFile config)
	{
		Enabled = config.Bind("Client", "Enabled", true,
			"Answer HeimKit clients and send feature status. Restart after file edits.");
		AllowAdminChanges = config.Bind("Client", "AllowAdminChanges", true,
			"Allow players on the game admin list to change features in HeimKit Settings. " +
			"Restart after file edits.");
	}
}
