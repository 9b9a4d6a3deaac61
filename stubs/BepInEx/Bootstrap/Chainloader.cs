// Stand-in for the mod loader's chainloader: sets up the log outputs from the loader's own
// settings file and loads a plug-in onto a host GameObject.
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        const LogLevel DefaultLevels = LogLevel.Fatal | LogLevel.Error | LogLevel.Warning | LogLevel.Message | LogLevel.Info;

        // Reads [Logging.Console] and [Logging.Disk] from Paths.BepInExConfigPath and adds a console
        // and a disk listener when enabled; calling it again adds none twice.
        public static void Initialize()
        {
            ConfigFile core = ConfigFile.CoreConfig;
            bool console = core.Bind("Logging.Console", "Enabled", true, "Show log messages in the console.").Value;
            bool disk = core.Bind("Logging.Disk", "Enabled", true, "Write log messages to LogOutput.log in the loader's folder.").Value;
            LogLevel diskLevels = core.Bind("Logging.Disk", "LogLevels", DefaultLevels, "Log levels written to the disk log.").Value;
            bool append = core.Bind("Logging.Disk", "AppendLog", false, "Append to the disk log instead of starting it anew.").Value;
            if (console && !Logger.Listeners.Any(l => l is ConsoleLogListener)) Logger.Listeners.Add(new ConsoleLogListener());
            if (disk && !Logger.Listeners.Any(l => l is DiskLogListener)) Logger.Listeners.Add(new DiskLogListener("LogOutput.log", diskLevels, append));
        }

        // Creates T on the host (its constructor sets Info and Logger, then Awake runs). Returns null
        // when the plug-in's BepInProcess list does not name Paths.ProcessName.
        public static T Load<T>(UnityEngine.GameObject host) where T : BaseUnityPlugin
        {
            if (host == null) throw new ArgumentNullException(nameof(host));
            BepInPlugin metadata = BepInPlugin.Of(typeof(T))
                ?? throw new InvalidOperationException(typeof(T).FullName + " has no BepInPlugin attribute.");
            BepInProcess[] processes = BepInProcess.Of(typeof(T));
            if (processes.Length > 0 && !processes.Any(p => p.Matches(Paths.ProcessName)))
            {
                Logger.LoaderSource.LogWarning($"Skipping [{metadata.Name}]: it does not run in process {Paths.ProcessName}.");
                return null;
            }
            Logger.LoaderSource.LogInfo($"Loading [{metadata.Name} {metadata.Version}{metadata.VersionExtra}]");
            return host.AddComponent<T>();
        }
    }
}
