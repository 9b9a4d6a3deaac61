using HarmonyLib;
using HeimKit.Core.Control;
using HeimKit.Core.Control.Models;

namespace HeimKit.Tests;

public class PluginTests
{
    /// <summary>
    /// Order matters: the startup test compares this sequence with ControlProtocol.ModuleNames, and
    /// the control test compares it with the module switches, both element by element.
    /// </summary>
    static readonly string[] Modules = ["InfiniteTorches", "WeatherGuard", "AFKNightWatch", "AFKRaidWatch", "SharedMap", "DoorKeeper",
        "ForestRenewal", "SeaSalvage", "TameTravel", "HeimMender", "StationSupply", "HeimDefender", "TameControls"];

    /// <summary>
    /// The steps run in the game's order. The config is written before StartPlugin so the plug-in
    /// loads it. The plug-in starts before the server. Run(1) gives ten 0.1-second frames for the
    /// modules to start. With a null config no file is written, and the plug-in creates the file
    /// itself.
    /// </summary>
    static TestWorld Server(string version = "1.0.32", string? config = null)
    {
        var world = new TestWorld(start: false) { GameVersion = version };
        if (config != null)
        {
            // The config directory may not exist yet in a fresh temporary root, and WriteAllText
            // would fail without it.
            Directory.CreateDirectory(BepInEx.Paths.ConfigPath);
            File.WriteAllText(world.ConfigPath, config);
        }
        world.StartPlugin();
        world.StartServer();
        world.Run(1);
        return world;
    }

    [Fact]
    public void TheServerStartsEveryModuleOnceTheWorldIsLoadedAndStopsThemOnDestroy()
    {
        using var world = Server();
        Assert.True(world.Logged("Starting version 0.2.4"));
        var text = File.ReadAllText(world.ConfigPath);
        // IndexOf returns -1 for a missing section, so this also fails if AFKNightWatch is written
        // but PlayerActivity is missing.
        Assert.True(text.IndexOf("[PlayerActivity]") < text.IndexOf("[AFKNightWatch]"));
        // These are section names, not module names: the InfiniteTorches module writes its
        // settings under [Torches].
        foreach (var section in new[] { "Torches", "WeatherGuard", "AFKNightWatch", "AFKRaidWatch", "SharedMap", "DoorKeeper",
            "ForestRenewal", "SeaSalvage", "TameTravel", "HeimMender", "StationSupply", "HeimDefender", "TameControls" })
            Assert.Contains("[" + section + "]", text);
        foreach (var module in Modules) Assert.True(world.Logged(module + ": Enabled."), module);
        Assert.Equal(Modules, ControlProtocol.ModuleNames);
        // Each update begins one scheduler frame, so a frame's budget covers the module dispatch.
        var frame = Core.Scheduling.ModuleScheduler.Current.Frame;
        // StartCore is never called here, so Host is null and TestWorld.Frame only runs the engine
        // frame. The increment therefore comes from the plug-in's own Update.
        world.Frame();
        Assert.Equal(frame + 1, Core.Scheduling.ModuleScheduler.Current.Frame);

        UnityEngine.Object.Destroy(world.Plugin!);
        // Clearing the field keeps the world's Dispose from destroying the plug-in a second time.
        world.Plugin = null;
        // Collects the Harmony ids that own any patch on any patched method. After the plug-in is
        // destroyed, neither of its server-side hook ids may remain.
        var patched = Harmony.GetAllPatchedMethods().Select(m => Harmony.GetPatchInfo(m)).SelectMany(i => i.Owners);
        Assert.DoesNotContain("heimkit.client_identification.server", patched);
        Assert.DoesNotContain("heimkit.incoming_packets", patched);
    }

    [Fact]
    public void AnUnsupportedGameVersionKeepsModulesDisabled()
    {
        // A newer game version with unverified versions refused: every module stays disabled and
        // logs the required version. The message must not fall back to naming 1.0.30 as an audited
        // version.
        using var world = Server("1.0.40", "[Compatibility]\nAllowUnverifiedVersions = false\n");
        Assert.True(world.Logged("DoorKeeper: DISABLED: unsupported game version 1.0.40; required version 1.0.32"));
        Assert.True(world.Logged("InfiniteTorches: DISABLED (unsupported"));
        Assert.False(world.Logged("built-in audited version 1.0.30"));
    }

    [Fact]
    public void SaveRequestHooksRunOnlyOnGameVersion1030()
    {
        // Under 1.0.30 the save-request hook patches ZNet.SaveWorld, and a save logs the guard
        // fallback. The first world is disposed before the second starts, so its patch must be
        // gone by then. GetPatchInfo can return null for a method with no patches, hence the empty
        // fallback.
        var save = AccessTools.Method(typeof(ZNet), nameof(ZNet.SaveWorld));
        using (var old = Server("1.0.30"))
        {
            Assert.Contains("heimkit.server_save_requests", Harmony.GetPatchInfo(save)!.Owners);
            ZNet.instance.SaveWorld(false);
            Assert.True(old.Logged("save guard fallback"));
        }
        using var current = Server();
        Assert.DoesNotContain("heimkit.server_save_requests", Harmony.GetPatchInfo(save)?.Owners ?? []);
    }

    /// <summary>A HeimKit client peer: identifies itself, says hello and keeps the state snapshots it receives.</summary>
    sealed class ControlClient
    {
        public readonly LoopbackClient Peer;
        public readonly List<ControlSnapshot> States = [];
        public readonly List<ModerationRow> Roster = [];
        /// <summary>
        /// Collects roster bytes across packets until a packet marks the roster complete.
        /// </summary>
        readonly MemoryStream _chunks = new();
        /// <summary>
        /// Request id counter; pre-increment in Set makes the first id 1.
        /// </summary>
        int _request;

        public ControlClient(TestWorld world, string name, string account, bool admin)
        {
            // The account is made an admin before joining, so the server's first state answer
            // already reports IsAdmin.
            if (admin) ZNet.instance.AddAdmin(account);
            Peer = world.Join(name, new UnityEngine.Vector3(0, 0, 0), account);
            // Each readable snapshot is appended, including answers to Set requests, which carry
            // their request id. Packages that fail to parse are dropped.
            Peer.Rpc.Register<ZPackage>(ControlProtocol.State, (_, p) => { if (ControlProtocol.TryReadState(p, out var s)) States.Add(s); });
            Peer.Rpc.Register<ZPackage>(ModerationProtocol.State, (_, p) =>
            {
                // The first byte holds flags. Bit 1 starts a new roster, bit 2 ends it, and the
                // remaining bytes are roster data. A roster sent in one packet has flags 3: the
                // buffer is cleared, the data is appended, and the whole buffer is decoded into
                // Roster.
                var bytes = p.GetArray();
                if ((bytes[0] & 1) != 0) _chunks.SetLength(0);
                _chunks.Write(bytes, 1, bytes.Length - 1);
                if ((bytes[0] & 2) != 0) { Roster.Clear(); Roster.AddRange(ModerationProtocol.Decode(_chunks)); }
            });
            // Identify goes straight over the peer's RPC, before any routed hello.
            Peer.Rpc.Invoke(ControlProtocol.Identify, ControlProtocol.WriteHello("0.2.4"));
            // Like the game client, the hello is repeated until the server answers.
            for (int i = 0; i < 5 && States.Count == 0; i++)
            {
                // Each attempt waits at most 2 seconds of game time, so the constructor gives up
                // after about 10 seconds and fails the NotEmpty check.
                Peer.InvokeRoutedRPC(Peer.ServerPeer.m_uid, ControlProtocol.Hello, ControlProtocol.WriteHello("0.2.4"));
                world.RunUntil(() => States.Count > 0, 2);
            }
            Assert.NotEmpty(States);
        }

        public int Set(string module, string key, bool value)
        {
            // The id is returned so Result can pick the snapshot that answers this request.
            Peer.InvokeRoutedRPC(Peer.ServerPeer.m_uid, ControlProtocol.Set, ControlProtocol.WriteSet(++_request, module, key, value));
            return _request;
        }

        public SetResult Result(TestWorld world, int request)
        {
            // Waits up to 10 seconds. If several snapshots carry the id, the latest one decides
            // the result.
            Assert.True(world.RunUntil(() => States.Any(s => s.RequestId == request), 10));
            return States.Last(s => s.RequestId == request).Result;
        }
    }

    [Fact]
    public void TheControlServiceAnswersAHelloWithTheStateAndAppliesAnAdminsChanges()
    {
        using var world = Server();
        var admin = new ControlClient(world, "Astrid", "Steam_76561197960265729", admin: true);
        Assert.True(world.Logged("Astrid\" (peer ") && world.Logged("confirmed HeimKit client 0.2.4"));
        var state = admin.States[^1];
        Assert.True(state.IsAdmin);
        // Only module switches are compared, in order; diagnostics switches such as DebugVerbosity
        // are listed besides them.
        Assert.Equal(Modules, state.Switches.Where(s => s.Definition.IsModuleSwitch).Select(s => s.Definition.Module));
        Assert.Contains(state.Switches, s => s.Definition.Module == "Server Diagnostics" && s.Definition.Key == "DebugVerbosity");
        Assert.Contains(state.Numbers, n => n.Module == "AFKNightWatch");

        Assert.Equal(SetResult.Applied, admin.Result(world, admin.Set("AFKNightWatch", "Enabled", false)));
        Assert.True(world.Logged("AFKNightWatch: Disabled."));
        // The text after the [AFKNightWatch] header, cut at the next line that starts a section,
        // is that section's body alone, so another section's Enabled line cannot match.
        Assert.Contains("Enabled = false", File.ReadAllText(world.ConfigPath).Split("[AFKNightWatch]")[1].Split("\n[")[0]);
        Assert.Equal(SetResult.Applied, admin.Result(world, admin.Set("AFKNightWatch", "Enabled", true)));
        // A true value for DebugVerbosity is written to the file as Verbose.
        Assert.Equal(SetResult.Applied, admin.Result(world, admin.Set("Server Diagnostics", "DebugVerbosity", true)));
        Assert.Contains("DebugVerbosity = Verbose", File.ReadAllText(world.ConfigPath));

        var player = new ControlClient(world, "Bjorn", "Steam_76561197960265730", admin: false);
        Assert.False(player.States[^1].IsAdmin);
        Assert.Equal(SetResult.NotAdmin, player.Result(world, player.Set("AFKNightWatch", "Enabled", false)));
        Assert.Equal(SetResult.UnknownSwitch, admin.Result(world, admin.Set("AFKNightWatch", "NoSuchSwitch", false)));
        // More than ten requests within ten seconds: the burst's last one is refused.
        var burst = Enumerable.Range(0, 11).Select(_ => admin.Set("AFKNightWatch", "Enabled", true)).ToList();
        // Only the last id of the burst is looked up, so the test doesn't depend on which earlier
        // request first crossed the limit.
        Assert.Equal(SetResult.RateLimited, admin.Result(world, burst[^1]));
    }

    [Fact]
    public void AdminChangesCanBeTurnedOffInTheServerConfiguration()
    {
        // With admin changes off, the state reports them as not allowed, a Set is answered
        // AdminChangesDisabled, and the file keeps Enabled = true.
        using var world = Server(config: "[Client]\nAllowAdminChanges = false\n");
        var admin = new ControlClient(world, "Astrid", "Steam_76561197960265729", admin: true);
        Assert.False(admin.States[^1].AdminChangesAllowed);
        Assert.Equal(SetResult.AdminChangesDisabled, admin.Result(world, admin.Set("AFKNightWatch", "Enabled", false)));
        Assert.Contains("Enabled = true", File.ReadAllText(world.ConfigPath).Split("[AFKNightWatch]")[1].Split("\n[")[0]);
    }

    [Fact]
    public void AnAdminReceivesTheRosterAndBansAndUnbansAPlayer()
    {
        using var world = Server();
        var admin = new ControlClient(world, "Astrid", "Steam_76561197960265729", admin: true);
        var player = new ControlClient(world, "Bjorn", "Steam_76561197960265730", admin: false);
        Assert.True(world.RunUntil(() => admin.Roster.Any(r => r.Name == "Bjorn" && r.Group == RosterGroup.Online), 10));
        // A non-admin peer never receives roster packets, so its Roster stays empty.
        Assert.Empty(player.Roster);

        // A moderation action is a bool followed by an account id. As used here, false bans and
        // true unbans.
        var ban = new ZPackage();
        ban.Write(false);
        ban.Write("Steam_76561197960265730");
        admin.Peer.Rpc.Invoke(ModerationProtocol.Action, ban);
        Assert.True(world.RunUntil(() => ZNet.instance.Banned.Contains("Steam_76561197960265730"), 10));
        // A ban also has to show in the admin's next roster, under the Banned group.
        Assert.True(world.RunUntil(() => admin.Roster.Any(r => r.Id == "Steam_76561197960265730" && r.Group == RosterGroup.Banned), 10));

        var unban = new ZPackage();
        unban.Write(true);
        unban.Write("Steam_76561197960265730");
        admin.Peer.Rpc.Invoke(ModerationProtocol.Action, unban);
        Assert.True(world.RunUntil(() => !ZNet.instance.Banned.Contains("Steam_76561197960265730"), 10));
    }

    [Fact]
    public void OnAGameClientThePluginRunsTheModulesOfAWorldThePlayerHostsAndItsPanelShowsThem()
    {
        using var world = new TestWorld(start: false);
        // Input axes are reset before and after, so keys tapped here don't stay pressed into later
        // tests.
        UnityEngine.Input.ResetInputAxes();
        world.StartPlugin(client: true);
        GameScene.Create(dedicated: false, playerName: "Astrid");
        // A world hosted by the player: the server runs inside the client, not as a dedicated one.
        ZNet.StartServer("Midgard", dedicated: false, hostPlayerName: "Astrid");
        Game.instance.SpawnPlayer(UnityEngine.Vector3.zero);
        Assert.True(world.RunUntil(() => world.Logged("AFKNightWatch: Enabled."), 10));
        // The hosted world keeps its own configuration.
        Assert.Single(Directory.GetFiles(Path.Combine(BepInEx.Paths.ConfigPath, "HeimKit", "Worlds"), "heimkit.cfg", SearchOption.AllDirectories));

        // F7 opens the settings panel; half a second of frames lets its labels fill in.
        UnityEngine.Input.TapKey(UnityEngine.KeyCode.F7);
        world.Run(0.5f);
        var texts = world.Plugin!.GetComponentsInChildren<TMPro.TMP_Text>().Select(t => t.text).ToList();
        Assert.Contains(texts, t => t.Contains("AFKNightWatch"));
        UnityEngine.Input.ResetInputAxes();
    }
}
