using BepInEx.Configuration;
using BepInEx.Logging;
using HeimKit.Configuration;
using HeimKit.Core.Diagnostics;
using HeimKit.Core.Lifecycle;
using HeimKit.Core.Ownership;
using HeimKit.Core.Scheduling;
using UnityEngine;

namespace HeimKit.Tests;

/// <summary>The core's packet authority and diagnostics on the game stand-in's network.</summary>
public class CoreNetTests
{
    const string DoorPrefab = "corenet_door";
    static readonly int State = "state".GetStableHashCode();

    /// <summary>A door object whose instance on the server counts the routed calls it receives.</summary>
    sealed class DoorProbe : MonoBehaviour
    {
        public static readonly List<(string Method, long Sender)> Calls = [];
        void Awake()
        {
            var view = GetComponent<ZNetView>();
            view.Register<int>("UseDoor", (sender, _) => Calls.Add(("UseDoor", sender)));
            view.Register<int>("RPC_Paint", (sender, _) => Calls.Add(("RPC_Paint", sender)));
        }
    }

    /// <summary>A server with Astrid joined, a door near her that the authority protects, and an unprotected crate beside it.</summary>
    sealed class Protected : IDisposable
    {
        public readonly TestWorld World = new();
        public readonly LoopbackClient Client;
        public readonly ZDO Door, Crate;
        public readonly ObjectAuthority Authority;
        public readonly List<Exception> Failures = [];

        public Protected()
        {
            try
            {
                DoorProbe.Calls.Clear();
                World.StartCore();
                ZNetScene.instance.AddPrefab(ZNetScene.CreatePrefab(DoorPrefab, typeof(DoorProbe)));
                Client = World.Join("Astrid", new Vector3(10, 0, 10));
                Door = ZDOMan.instance.CreateNewZDO(new Vector3(12, 0, 12), DoorPrefab.GetStableHashCode());
                Crate = ZDOMan.instance.CreateNewZDO(new Vector3(14, 0, 14), DoorPrefab.GetStableHashCode());
                Door.Persistent = Crate.Persistent = true;
                // As DoorKeeperController builds it on a dedicated server.
                Authority = new ObjectAuthority(Failures.Add, World.Log, World.Players.Presence, true, "UseDoor", "RPC_Damage", "RPC_Repair", "RPC_Remove");
                Authority.Retain(Door);
                Assert.True(World.RunUntil(() => Client.GetZDO(Door.m_uid) != null && Client.GetZDO(Crate.m_uid) != null), "the client did not receive the objects");
            }
            catch { Dispose(); throw; }
        }

        // The authority's hooks are process-wide: it goes before the world, whatever happens.
        public void Dispose()
        {
            try { Authority?.Dispose(); } finally { World.Dispose(); }
        }
    }

    [Fact]
    public void ProtectedObjectStaysServerOwnedAndRejectsClientDataAndDestroy()
    {
        using var setup = new Protected();
        var (world, client, door, crate) = (setup.World, setup.Client, setup.Door, setup.Crate);
        long server = ZDOMan.GetSessionID();
        world.Run(3);
        // The game hands an unowned object to the nearby player; the protected one stays the server's.
        Assert.Equal(client.UID, crate.GetOwner());
        Assert.Equal(server, door.GetOwner());

        // The client writes both copies; only the crate's data is taken, and the server's door wins back on the client.
        client.GetZDO(door.m_uid).Set(State, 7);
        client.GetZDO(crate.m_uid).Set(State, 7);
        Assert.True(world.RunUntil(() => crate.GetInt(State) == 7));
        world.Run(1);
        Assert.Equal(0, door.GetInt(State));
        Assert.True(world.RunUntil(() => client.GetZDO(door.m_uid).GetInt(State) == 0), "the server's copy did not win on the client");

        // A listed routed call reaches the door's instance on the server, even sent to a stale owner; another is dropped.
        Assert.True(world.RunUntil(() => ZNetScene.instance.FindInstance(door) != null));
        client.InvokeRoutedRPC(client.UID + 1, door.m_uid, "RPC_Paint", 1);
        client.InvokeRoutedRPC(client.UID + 1, door.m_uid, "UseDoor", 1);
        Assert.True(world.RunUntil(() => DoorProbe.Calls.Count > 0));
        world.Run(1);
        Assert.Equal([("UseDoor", client.UID)], DoorProbe.Calls);

        // With nobody near, the crate's instance goes; the door's stays on the server.
        TestWorld.Move(client, new Vector3(2000, 0, 2000));
        Assert.True(world.RunUntil(() => ZNetScene.instance.FindInstance(crate) == null));
        Assert.NotNull(ZNetScene.instance.FindInstance(door));

        // A DestroyZDO naming both objects destroys only the unprotected one.
        client.InvokeRoutedRPC(ZRoutedRpc.Everybody, "DestroyZDO", Ids(door.m_uid, crate.m_uid));
        Assert.True(world.RunUntil(() => !crate.IsValid()));
        Assert.True(door.IsValid() && ZDOMan.instance.GetZDO(door.m_uid) == door);

        // Released, the door is an ordinary object again: the player beside it gets it.
        TestWorld.Move(client, new Vector3(10, 0, 10));
        setup.Authority.Release(door.m_uid);
        Assert.True(world.RunUntil(() => door.GetOwner() == client.UID));
        Assert.Empty(setup.Failures);
    }

    [Fact]
    public void MalformedClientPacketsAreRejectedWhole()
    {
        using var setup = new Protected();
        var (world, client, door, crate) = (setup.World, setup.Client, setup.Door, setup.Crate);
        var barrel = new ZDOID(client.UID, 900);

        // A data packet whose second record is cut short: nothing of it is applied, not even the sound first record.
        var data = new ZPackage();
        data.Write(0);
        Record(data, barrel, crate);
        data.Write(new ZDOID(client.UID, 901));
        data.Write((ushort)1);
        client.Rpc.Invoke("ZDOData", data);
        world.Run(1);
        Assert.Null(ZDOMan.instance.GetZDO(barrel));
        Assert.True(world.Logged("Rejected protected-object network data") && world.Logged("operation=zdo_data"));

        // A destruction list with bytes after it is refused as a whole: the unprotected crate survives too.
        var routed = Routed(client.UID, ZRoutedRpc.Everybody, ZDOID.None, "DestroyZDO", Ids(crate.m_uid, door.m_uid));
        routed.m_parameters.Write((byte)0);
        client.Rpc.Invoke("RoutedRPC", Serialized(routed));
        // A routed packet cut inside its header.
        client.Rpc.Invoke("RoutedRPC", new ZPackage(new byte[10]));
        world.Run(1);
        Assert.True(crate.IsValid() && door.IsValid());
        Assert.True(world.Logged("operation=routed"));

        // The connection and the filters go on: sound packets after them are applied.
        var sound = new ZPackage();
        sound.Write(0);
        Record(sound, barrel, crate);
        sound.Write(ZDOID.None);
        client.Rpc.Invoke("ZDOData", sound);
        client.InvokeRoutedRPC(ZRoutedRpc.Everybody, "DestroyZDO", Ids(crate.m_uid, door.m_uid));
        Assert.True(world.RunUntil(() => ZDOMan.instance.GetZDO(barrel) != null && !crate.IsValid()));
        Assert.True(door.IsValid() && client.IsReady);
    }

    [Fact]
    public void SpoofedSenderIsRejected()
    {
        using var setup = new Protected();
        var (world, client, door, crate) = (setup.World, setup.Client, setup.Door, setup.Crate);
        var other = world.Join("Bjorn", new Vector3(20, 0, 20));
        long server = ZDOMan.GetSessionID();

        // Astrid's connection claims to be Bjorn, then the server: a listed door call and a destruction are both dropped.
        foreach (long claimed in new[] { other.UID, server })
        {
            client.Rpc.Invoke("RoutedRPC", Serialized(Routed(claimed, server, door.m_uid, "UseDoor", 1)));
            client.Rpc.Invoke("RoutedRPC", Serialized(Routed(claimed, ZRoutedRpc.Everybody, ZDOID.None, "DestroyZDO", Ids(crate.m_uid))));
        }
        world.Run(2);
        Assert.Empty(DoorProbe.Calls);
        Assert.True(crate.IsValid());

        // The same calls under her own id pass.
        client.Rpc.Invoke("RoutedRPC", Serialized(Routed(client.UID, server, door.m_uid, "UseDoor", 1)));
        client.Rpc.Invoke("RoutedRPC", Serialized(Routed(client.UID, ZRoutedRpc.Everybody, ZDOID.None, "DestroyZDO", Ids(crate.m_uid))));
        Assert.True(world.RunUntil(() => DoorProbe.Calls.Count == 1 && !crate.IsValid()));
        Assert.Equal(("UseDoor", client.UID), DoorProbe.Calls[0]);
    }

    /// <summary>A feature module that writes one debug line per tick through its FeatureDiagnostics, as the features do.</summary>
    sealed class ProbeModule(ConfigFile config, ManualLogSource log) : FeatureDiagnostics, IServerModule
    {
        readonly DebugLoggingPolicy _policy = DebugLoggingResolver.Resolve(config, "Probe", DiagnosticsSettings.Bind(config), log,
            config.Bind("Probe", "DebugMode", false, "Probe diagnostics."));
        public string Name => "Probe";
        public bool IsActive { get; private set; }
        public void Initialize(string gameVersion) { ConfigureDiagnostics(() => _policy.Enabled, log, Name); IsActive = true; }
        public void Tick(float now)
        {
            if (OptionalEnabled) DiagnosticLog.Write(log, Name, new LogTopic("probe"), "Probe tick", default, LogLevel.Debug);
        }
        public void Shutdown() => IsActive = false;
    }

    /// <summary>Starts the diagnostics session as Plugin.Awake does, and starts a fresh one afterwards so no quiet state leaks into other tests.</summary>
    sealed class DiagnosticsSession : IDisposable
    {
        public DiagnosticsSession() => DiagnosticLog.StartSession();
        public void Dispose() => DiagnosticLog.StartSession();
    }

    static TestWorld DiagnosticsWorld(string config)
    {
        var world = new TestWorld();
        Directory.CreateDirectory(Path.GetDirectoryName(world.ConfigPath)!);
        File.WriteAllText(world.ConfigPath, config);
        world.StartCore((host, cfg, log, _) => host.Register(() => new ProbeModule(cfg, log), "Probe", true));
        return world;
    }

    [Fact]
    public void DebugLinesKeepTheirBudgetAndStopAfterTheQuietTime()
    {
        using var session = new DiagnosticsSession();
        using var world = DiagnosticsWorld("[Diagnostics]\nDebugMode = true\n");
        int Lines() => world.Lines.Count(l => l.StartsWith("Debug ") && l.Contains(" Probe.probe: Probe tick."));

        var client = world.Join("Astrid", new Vector3(10, 0, 10));
        world.Run(1);
        Assert.InRange(Lines(), 5, 59);
        // Emptied a moment ago: still within the quiet time.
        client.Disconnect();
        Assert.True(world.RunUntil(() => world.Players.Presence.HasConnectedPlayers == false));
        int before = Lines();
        world.Run(1);
        Assert.True(Lines() > before);
        // Empty for the whole quiet time (the diagnostics clock is the process's own, so the empty span is set on it).
        DiagnosticLog.ServerActivity.Reset(-ServerDebugActivity.EmptyGraceSeconds);
        world.Run(0.2f);
        before = Lines();
        world.Run(2);
        Assert.Equal(before, Lines());

        // Someone joins: lines resume, at most 60 within the minute.
        world.Join("Bjorn", new Vector3(10, 0, 10));
        world.Run(10);
        Assert.Equal(60, Lines());
    }

    [Fact]
    public void VerbosePerformanceReportIsWritten()
    {
        using var session = new DiagnosticsSession();
        using var world = new TestWorld(start: false);
        Directory.CreateDirectory(Path.GetDirectoryName(world.ConfigPath)!);
        File.WriteAllText(world.ConfigPath, "[Diagnostics]\nDebugMode = true\nDebugVerbosity = Verbose\n");
        // The plug-in measures its own updates, as the loader starts it; the report covers a 60 s window.
        world.StartPlugin();
        world.StartServer();
        RandEventSystem.instance.m_eventChance = 0f; // no raid in the window
        world.Join("Astrid", new Vector3(10, 0, 10));
        world.Run(65);
        var report = Assert.Single(world.Lines, l => l.Contains("HeimKit.timing: Performance window:"));
        Assert.StartsWith("Debug ", report);
        Assert.Contains("scope maxima players/regions/frame records/instances 1/", report);
    }

    [Fact]
    public void ObjectInteractionTraceFollowsAContainerRequestAndItsReply()
    {
        using var session = new DiagnosticsSession();
        using var world = DiagnosticsWorld("[Diagnostics]\nTraceObjectInteractions = true\n");
        var owner = world.Join("Astrid", new Vector3(10, 0, 10));
        var guest = world.Join("Bjorn", new Vector3(30, 0, 30));
        var chest = ZDOMan.instance.CreateNewZDO(new Vector3(12, 0, 12), "piece_chest_wood".GetStableHashCode());
        chest.Persistent = true;
        Assert.True(world.RunUntil(() => chest.GetOwner() == owner.UID && guest.GetZDO(chest.m_uid) != null));
        // Astrid's game holds the chest: it grants an open request to whoever asks.
        int open = "RPC_RequestOpen".GetStableHashCode();
        owner.RoutedRpc.m_objectRpcHandler = call =>
        {
            if (call.m_methodHash == open) owner.InvokeRoutedRPC(call.m_senderPeerID, call.m_targetZDO, "RPC_OpenResponse", true);
        };

        guest.InvokeRoutedRPC(chest.GetOwner(), chest.m_uid, "RPC_RequestOpen", guest.UID);
        Assert.True(world.RunUntil(() => guest.ReceivedRouted.Any(c => c.m_methodHash == "RPC_OpenResponse".GetStableHashCode()), 5));
        world.Run(0.5f);
        // One debug line ties the reply to the request: who asked whom, and how long the answer took.
        var trace = Assert.Single(world.Lines, l => l.Contains("HeimKit.interaction: open granted for object " + chest.m_uid));
        Assert.StartsWith("Debug ", trace);
        Assert.Contains($"requester={guest.UID} recipient={owner.UID} owner_at_request={owner.UID}", trace);
        Assert.Contains(" attempts=1 since_first_ms=", trace);
    }

    /// <summary>One record of a data packet: the id, revisions 1, the sender as owner, a position and the template's values.</summary>
    static void Record(ZPackage pkg, ZDOID id, ZDO template)
    {
        pkg.Write(id);
        pkg.Write((ushort)1);
        pkg.Write(1u);
        pkg.Write(id.UserID);
        pkg.Write(new Vector3(11, 0, 11));
        var values = new ZPackage();
        template.Serialize(values);
        pkg.Write(values);
    }

    /// <summary>A routed call as a client's game writes it, with any sender id.</summary>
    static ZRoutedRpc.RoutedRPCData Routed(long sender, long target, ZDOID zdo, string method, params object[] args)
    {
        var data = new ZRoutedRpc.RoutedRPCData { m_msgID = sender + 77, m_senderPeerID = sender, m_targetPeerID = target, m_targetZDO = zdo, m_methodHash = method.GetStableHashCode() };
        ZRpc.Serialize(args, ref data.m_parameters);
        return data;
    }

    static ZPackage Serialized(ZRoutedRpc.RoutedRPCData data)
    {
        var pkg = new ZPackage();
        data.Serialize(pkg);
        return pkg;
    }

    static ZPackage Ids(params ZDOID[] ids)
    {
        var pkg = new ZPackage();
        pkg.Write(ids.Length);
        foreach (var id in ids) pkg.Write(id);
        return pkg;
    }
}
