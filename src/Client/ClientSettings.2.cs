/*
 * Loads or creates heimkit.client.cfg in the given directory and binds client-only entries: the
 * menu key, two diagnostic trace switches, and one enable switch per module.
 */
using System.IO;
using BepInEx.Configuration;
using UnityEngine;

namespace HeimKit.Client;

/// <summary>Configuration values that belong to a client rather than a server.</summary>
internal sealed class ClientSettings
{
    internal const string FileName = "heimkit.client.cfg";
    private readonly ConfigFile _file;

    internal ClientSettings(string directory)
    {
        // The true argument makes BepInEx save the file as soon as it is constructed.
        _file = new ConfigFile(Path.Combine(directory, FileName), true);
        MenuKey = _file.Bind("Client", "MenuKey", KeyCode.F7,
            "Open HeimKit Settings. None disables the menu.");
        TraceTameTravel = _file.Bind(
            "Diagnostics", "TraceTameTravel", false,
            "Record TameTravel observations in this client’s log. Can be changed in F7.");
        TraceObjectInteractions = _file.Bind(
            "Diagnostics", "TraceObjectInteractions", false,
            "Log sampled container interactions on this client. Can be changed in F7.");
    }

    /// <summary>
    /// Resolves the stored path, which may be relative, to an absolute one.
    /// </summary>
    internal string ConfigPath => Path.GetFullPath(_file.ConfigFilePath);

    internal ConfigEntry<KeyCode> MenuKey { get; }

    internal ConfigEntry<bool> TraceTameTravel { get; }

    internal ConfigEntry<bool> TraceObjectInteractions { get; }

    /// <summary>
    /// Each module gets its own section named "Client." plus the module name, with an Enabled key
    /// that defaults to true.
    /// </summary>
    internal ConfigEntry<bool> BindModule(string name)
    => _file.Bind("Client." + name, "Enabled", true,
        "Enable this client module when allowed by the server.");
}
