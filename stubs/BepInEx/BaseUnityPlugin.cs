// Stand-in for the mod loader's plug-in base class, its plug-in attributes and PluginInfo.
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        // The leading numeric part of the version string; any "-..." or "+..." suffix goes to VersionExtra.
        public Version Version { get; }
        public string VersionExtra { get; } = "";

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            string text = Version ?? "";
            int split = text.IndexOfAny(new[] { '-', '+' });
            if (split >= 0) { VersionExtra = text.Substring(split); text = text.Substring(0, split); }
            this.Version = System.Version.TryParse(text, out Version parsed) ? parsed : null;
        }

        internal static BepInPlugin Of(Type type) =>
            (BepInPlugin)GetCustomAttribute(type, typeof(BepInPlugin), true);
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcess : Attribute
    {
        public string ProcessName { get; }
        public BepInProcess(string ProcessName) => this.ProcessName = ProcessName;

        internal static BepInProcess[] Of(Type type) =>
            (BepInProcess[])GetCustomAttributes(type, typeof(BepInProcess), true);

        // Matches Paths.ProcessName case-insensitively, with or without the ".exe".
        internal bool Matches(string processName) => string.Equals(
            Path.GetFileNameWithoutExtension(ProcessName), processName, StringComparison.OrdinalIgnoreCase);
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; }
        public IEnumerable<BepInProcess> Processes { get; }
        public string Location { get; }
        public BaseUnityPlugin Instance { get; internal set; }

        internal PluginInfo(Type type)
        {
            Metadata = BepInPlugin.Of(type)
                ?? throw new InvalidOperationException(type.FullName + " has no BepInPlugin attribute.");
            Processes = BepInProcess.Of(type);
            Location = type.Assembly.Location;
        }

        public override string ToString() => Metadata.Name + " " + Metadata.Version + Metadata.VersionExtra;
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        ConfigFile _config;

        // Runs when the engine creates the component, before Awake, so Awake sees Info and Logger.
        protected BaseUnityPlugin()
        {
            Info = new PluginInfo(GetType()) { Instance = this };
            Logger = BepInEx.Logging.Logger.CreateLogSource(Info.Metadata.Name);
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        // Opened on first use, so a plug-in that never touches it leaves no file behind.
        public ConfigFile Config => _config ??= new ConfigFile(Path.Combine(Paths.ConfigPath, Info.Metadata.GUID + ".cfg"), false);
    }
}
