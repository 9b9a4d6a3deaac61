// Stand-in for the mod loader's Paths: where the loader's folder, the config folder and the
// loader's own settings file lie, and which process the loader runs in.
using System.Diagnostics;

namespace BepInEx
{
    public static class Paths
    {
        public static string BepInExRootPath { get; private set; }
        public static string ConfigPath { get; private set; }
        public static string BepInExConfigPath { get; private set; }
        // The executable's name without its extension, e.g. "game_server" for game_server.exe.
        public static string ProcessName { get; private set; }

        // Until a host calls Initialize, the loader's folder is one named after this namespace in the
        // working folder, and the process is this one.
        static Paths() => Set(Path.Combine(Directory.GetCurrentDirectory(), nameof(BepInEx)), Process.GetCurrentProcess().ProcessName);

        // Called by the host before it loads plug-ins; creates the loader and config folders.
        public static void Initialize(string bepInExRoot, string processName)
        {
            if (string.IsNullOrWhiteSpace(bepInExRoot)) throw new ArgumentException("A root folder is required.", nameof(bepInExRoot));
            if (string.IsNullOrWhiteSpace(processName)) throw new ArgumentException("A process name is required.", nameof(processName));
            Set(bepInExRoot, processName);
            Directory.CreateDirectory(BepInExRootPath);
            Directory.CreateDirectory(ConfigPath);
        }

        static void Set(string root, string processName)
        {
            BepInExRootPath = Path.GetFullPath(root);
            ConfigPath = Path.Combine(BepInExRootPath, "config");
            // Named after this namespace, as the plug-in's hints to the user expect.
            BepInExConfigPath = Path.Combine(ConfigPath, nameof(BepInEx) + ".cfg");
            ProcessName = Path.GetFileNameWithoutExtension(processName);
        }
    }
}
