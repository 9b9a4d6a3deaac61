/*
 * Tests the HeimDefender module on ballista ZDOs. Managed ballistas stop targeting players and
 * tamed creatures, can be refilled with free bolts, and get their earlier settings back when the
 * module is switched off, including after a restart. Join makes the client answer the server's
 * RPC_Ping with RPC_Pong. Set writes HeimDefender config entries before a Reapply or a restart.
 */
using HeimKit.Features.HeimDefender;
using UnityEngine;

namespace HeimKit.Tests;

public class HeimDefenderTests
{
    /// <summary>
    /// ZDO keys are stable hashes of these names, so the tests read the same fields the module
    /// writes.
    /// </summary>
    static readonly int TargetPlayers = "Turret.m_targetPlayers".GetStableHashCode();
    static readonly int TargetTamed = "Turret.m_targetTamed".GetStableHashCode();
    static readonly int TamedConfig = "Turret.m_targetTamedConfig".GetStableHashCode();
    static readonly int Backup = "heimkit.ballista.original".GetStableHashCode();

    static void Start(TestWorld world) => world.StartCore((host, config, log, players) =>
        host.Register(() => new HeimDefender(config, log, players), "HeimDefender", true));

    static void Set(TestWorld world, string key, object value) => world.Config["HeimDefender", key].BoxedValue = value;

    static ZDO Ballista(Vector3 position, long creator = 42L)
    {
        var zdo = ZDOMan.instance.CreateNewZDO(position, "piece_turret".GetStableHashCode());
        zdo.Persistent = true;
        zdo.Set(ZDOVars.s_creator, creator);
        return zdo;
    }

    /// <summary>A player joined as the game client does it: he answers the server's pings.</summary>
    static LoopbackClient Join(TestWorld world, string name, Vector3 position)
    {
        var client = world.Join(name, position);
        client.RoutedRpc.Register<float>("RPC_Ping", (sender, time) => client.InvokeRoutedRPC(sender, "RPC_Pong", time));
        return client;
    }

    /// <summary>
    /// Spared needs both flags to be present in the ZDO and false; a missing flag does not count as
    /// spared.
    /// </summary>
    static bool Spared(ZDO ballista) =>
        ballista.GetBool(TargetPlayers, out var players) && !players && ballista.GetBool(TargetTamed, out var tamed) && !tamed;

    [Fact]
    public void BallistaSparesPlayersAndTamesIsRefilledAndRestoredWhenSwitchedOff()
    {
        using var world = new TestWorld();
        Start(world);
        // Free wood bolts of type 1, ten per reload. The test then expects a full magazine of 10
        // with TurretBolt as the ammo type.
        Set(world, "FreeWoodBolts", true); Set(world, "BoltType", 1); Set(world, "BoltsPerReload", 10);
        var client = Join(world, "Astrid", new Vector3(10, 0, 10));
        var ballista = Ballista(new Vector3(14, 0, 10));

        Assert.True(world.RunUntil(() => Spared(ballista) && ballista.GetInt(ZDOVars.s_ammo) == 10));
        Assert.Equal("TurretBolt", ballista.GetString(ZDOVars.s_ammoType));
        // The spawned Turret component must carry the same flags as its ZDO.
        var turret = ZNetScene.instance.FindInstance(ballista).GetComponent<Turret>();
        Assert.False(turret.m_targetPlayers || turret.m_targetTamed);
        // This is the time of the first fill; the refill delay below is measured from it.
        float filled = Time.unscaledTime;

        // The owner fires 7 bolts; the magazine is topped up to 10 again only after the cooldown (9 x 1 s).
        Assert.True(world.RunUntil(() => client.GetZDO(ballista.m_uid)?.IsOwner() == true));
        // The drop to 3 is written on the client's copy once the client owns the ballista, and the
        // test then waits for it to reach the server.
        client.GetZDO(ballista.m_uid).Set(ZDOVars.s_ammo, 3);
        Assert.True(world.RunUntil(() => ballista.GetInt(ZDOVars.s_ammo) == 3));
        Assert.True(world.RunUntil(() => ballista.GetInt(ZDOVars.s_ammo) == 10));
        Assert.True(Time.unscaledTime - filled >= 9f, $"refilled after {Time.unscaledTime - filled} s");

        // Switched off in the panel: the ballista gets its own targeting back.
        Assert.True(world.Host.Reapply("HeimDefender", () => Set(world, "Enabled", false)));
        // Restoring removes both the players flag and the backup entry, because this ballista had
        // no players flag before it was managed.
        Assert.True(world.RunUntil(() => !ballista.GetBool(TargetPlayers, out _) && !ballista.GetInt(Backup, out _)));
        Assert.False(ballista.GetBool(TargetTamed, out _));
        Assert.True(world.RunUntil(() => world.Logged("restored 1 to native settings")));
    }

    [Fact]
    public void WorldOnceManagedIsRestoredAfterRestartWithTheModuleOff()
    {
        using var world = new TestWorld();
        Start(world);
        Join(world, "Astrid", new Vector3(10, 0, 10));
        var ballista = Ballista(new Vector3(14, 0, 10));
        Assert.True(world.RunUntil(() => Spared(ballista)));
        // The marker path holds the world UID in decimal form.
        string marker = Path.Combine(Path.GetDirectoryName(world.ConfigPath)!, "HeimDefender", $"world-{ZNet.instance.GetWorldUID()}.managed");
        Assert.True(File.Exists(marker));

        // Switched off in the file, then the plugin starts again on the same world.
        Set(world, "Enabled", false);
        // Disposing the host, world and players, then calling Start on the same TestWorld,
        // restarts the core with Enabled false. The ballista is still expected to be restored.
        world.Host.Dispose(); world.World.Dispose(); world.Players.Dispose();
        Start(world);
        Assert.True(world.RunUntil(() => !ballista.GetBool(TargetPlayers, out _) && !ballista.GetInt(Backup, out _)));
    }

    [Fact]
    public void RestoresEachOriginalFieldAndLeavesOtherBallistasAndBoltsAlone()
    {
        using var world = new TestWorld();
        Start(world);
        Set(world, "FreeWoodBolts", true); Set(world, "BoltType", 1);
        Join(world, "Astrid", new Vector3(10, 0, 10));
        var own = Ballista(new Vector3(14, 0, 10));
        // This ballista starts with players targeted and tamed creatures not targeted, so the
        // restore must bring back exactly true and false.
        own.Set(TargetPlayers, true); own.Set(TargetTamed, false);
        // A creator of 0 marks an unbuilt ballista, which must get neither targeting flags nor
        // ammo.
        var unbuilt = Ballista(new Vector3(10, 0, 14), creator: 0);
        var loaded = Ballista(new Vector3(6, 0, 10));
        loaded.Set(ZDOVars.s_ammo, 5); loaded.Set(ZDOVars.s_ammoType, "TurretBoltWood");

        Assert.True(world.RunUntil(() => Spared(own) && Spared(loaded)));
        Assert.False(unbuilt.GetBool(TargetPlayers, out _) || unbuilt.GetInt(ZDOVars.s_ammo) != 0);
        // A magazine holding other bolts is not topped up with the chosen ones.
        // (It may have fired at the player before it was spared.)
        Assert.True(loaded.GetInt(ZDOVars.s_ammo) <= 5 && loaded.GetString(ZDOVars.s_ammoType) == "TurretBoltWood");

        Assert.True(world.Host.Reapply("HeimDefender", () => Set(world, "Enabled", false)));
        Assert.True(world.RunUntil(() => !own.GetInt(Backup, out _)));
        Assert.True(own.GetBool(TargetPlayers, out var players) && players);
        Assert.True(own.GetBool(TargetTamed, out var tamed) && !tamed);
        // TamedConfig was absent before management and must stay absent after the restore.
        Assert.False(own.GetBool(TamedConfig, out _));
    }
}
