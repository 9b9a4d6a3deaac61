using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HeimKit.Configuration;
using HeimKit.Core.Lifecycle;
using HeimKit.Core.Players;
using HeimKit.Core.Scheduling;
using HeimKit.Core.World;
using UnityEngine;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HeimKit.Tests;

/// <summary>
/// A dedicated server on the game stand-in with the core joined as Plugin joins it: the
/// configuration load callback builds the player services, the world provider and the modules,
/// and each frame runs the stages of Plugin.Update.
/// </summary>
sealed class TestWorld : IDisposable
{
    public readonly string Root;
    public readonly ManualLogSource Log = new("HeimKit");
    public readonly List<string> Lines = [];
    public ConfigFile Config = null!;
    public PlayerServices Players = null!;
    public ModuleHost Host = null!;
    public WorldObjectProvider World = null!;
    public ZNet Net = null!;
    public ModuleFailureProtection? Protection;
    public UpgradeStartup? Startup;
    public string GameVersion = "1.0.32";
    bool _initialized;

    /// <summary>A new world; pass the root of an earlier one to restart on its files.</summary>
    public TestWorld(string worldName = "test", bool start = true, string? root = null)
    {
        Root = root ?? Directory.CreateTempSubdirectory("heimkit-world").FullName;
        Engine.Reset();
        Paths.Initialize(Path.Combine(Root, "BepInEx"), "valheim_server");
        global::World.SaveRoot = Path.Combine(Root, "worlds");
        _listener = new Recorder(Lines);
        BepInEx.Logging.Logger.Listeners.Add(_listener);
        if (start) StartServer(worldName);
    }

    readonly Recorder _listener;

    /// <summary>Keeps every log line of every source (the plug-in's own logger included).</summary>
    sealed class Recorder(List<string> lines) : ILogListener
    {
        public void LogEvent(object sender, LogEventArgs e) { lock (lines) lines.Add(e.Level + " " + e.Data); }
        public void Dispose() { }
    }

    public HeimKit.Plugin? Plugin;

    /// <summary>
    /// Starts the plug-in as the loader does (Awake), before the world loads as in the game; start
    /// the server afterwards. Frames then run its Update.
    /// </summary>
    public HeimKit.Plugin StartPlugin(bool client = false)
    {
        Paths.Initialize(Path.Combine(Root, "BepInEx"), client ? "valheim" : "valheim_server");
        SetGameVersion(GameVersion);
        Plugin = BepInEx.Bootstrap.Chainloader.Load<HeimKit.Plugin>(new GameObject("BepInEx_Manager"))!;
        return Plugin;
    }

    public string ConfigPath => Path.Combine(Paths.ConfigPath, "heimkit.cfg");

    public void StartServer(string worldName = "test")
    {
        SetGameVersion(GameVersion);
        GameScene.Create(dedicated: true);
        Net = ZNet.StartServer(worldName);
    }

    static void SetGameVersion(string text)
    {
        global::GameVersion.TryParse(text, out var version);
        global::Version.CurrentVersion = version;
    }

    /// <summary>
    /// Loads heimkit.cfg and builds the core; <paramref name="register"/> adds modules as
    /// GameplayModules does. With <paramref name="startup"/> the modules start as Plugin starts
    /// them: behind the upgrade backup and with persistent failure protection, once the world is
    /// loaded (start the server afterwards).
    /// </summary>
    public void StartCore(Action<ModuleHost, ConfigFile, ManualLogSource, PlayerServices>? register = null, bool initialize = true, bool startup = false)
    {
        Host = new ModuleHost(Log);
        if (startup) Protection = new ModuleFailureProtection(Log);
        Config = ConfigurationLoader.Load(Paths.ConfigPath, Log, loaded =>
        {
            GameVersionCompatibility.Resolve(loaded, Log);
            Players = new PlayerServices(loaded, Log);
            Host.AttachPresence(Players.Events);
            World = new WorldObjectProvider(Players.Presence, null, null, true, Log);
            register?.Invoke(Host, loaded, Log, Players);
            return loaded;
        });
        if (startup)
        {
            Startup = new UpgradeStartup(GameVersionCompatibility.Resolve(Config, Log), GameVersion, Paths.ConfigPath, Log);
            Startup.Initialize();
        }
        else if (initialize) { Host.Initialize(GameVersion); _initialized = true; }
    }

    bool InitializeModulesIfReady()
    {
        if (_initialized) return true;
        if (Startup?.Ready != true || !Startup.PrepareFailureProtection(Protection!)) return false;
        Startup.Dispose();
        Host.Initialize(GameVersion);
        _initialized = true;
        return true;
    }

    /// <summary>One engine frame, then the core's stages in Plugin.Update's order.</summary>
    public void Frame(float seconds = 0.1f)
    {
        Engine.Frame(seconds);
        if (Host == null || Startup != null && !InitializeModulesIfReady()) return;
        var now = Time.unscaledTime;
        ModuleScheduler.Current.BeginFrame(now);
        WorldServices.Refresh();
        Players.Tick(now);
        World.Tick(now);
        Host.Tick(now, Players.Presence.HasJoinedPlayers, beginFrame: false);
        Players.Events.ReportProcessing();
        Players.Context.Tick(now);
    }

    public void Run(float seconds, float step = 0.1f)
    {
        for (float t = 0; t < seconds; t += step) Frame(step);
    }

    /// <summary>Runs frames until the condition holds (at most the given game time).</summary>
    public bool RunUntil(Func<bool> condition, float seconds = 30f, float step = 0.1f)
    {
        for (float t = 0; t < seconds; t += step)
        {
            if (condition()) return true;
            Frame(step);
        }
        return condition();
    }

    /// <summary>Connects a player over an in-memory socket and spawns his character at the position.</summary>
    public LoopbackClient Join(string name, Vector3 position, string? account = null)
    {
        var client = Net.ConnectLocal(name, account ?? "Steam_" + (76561197960265728L + Lines.Count + name.GetHashCode() % 1000));
        client.Position = position;
        Assert.True(RunUntil(() => client.IsReady), "the client did not become ready");
        var character = client.CreateZDO(position, "Player".GetStableHashCode());
        character.Set(ZDOVars.s_playerName, name);
        character.Set(ZDOVars.s_health, 100f);
        character.Persistent = false;
        client.SetCharacterID(character.m_uid);
        Assert.True(RunUntil(() => ZDOMan.instance.GetZDO(character.m_uid) != null), "the character did not reach the server");
        return client;
    }

    /// <summary>Moves a joined player's character (and his reference position).</summary>
    public static void Move(LoopbackClient client, Vector3 position)
    {
        client.Position = position;
        client.GetZDO(client.CharacterID).SetPosition(position);
    }

    public bool Logged(string text) { lock (Lines) return Lines.Any(l => l.Contains(text)); }

    public void Dispose()
    {
        if (Plugin != null) UnityEngine.Object.Destroy(Plugin);
        BepInEx.Logging.Logger.Listeners.Remove(_listener);
        Host?.Dispose();
        World?.Dispose();
        Players?.Dispose();
        Startup?.Dispose();
        Protection?.Dispose();
        if (ZNet.instance != null) ZNet.instance.Shutdown();
        Engine.Reset();
    }
}
