/*
 * Tests the HeimMender repair module with a joined player at height 40 among stone walls of 1000
 * health. Start writes the config, registers the wall and a hostile prefab, starts the core with
 * the module, and joins Astrid with an optional account. Build has the client create each piece,
 * so the client owns it, and returns the server's copy once it has arrived. A repair is detected
 * as an RPC_Repair routed call received by the owning client for that piece.
 */
using BepInEx;
using HeimKit.Features.HeimMender;
using UnityEngine;

namespace HeimKit.Tests;

public class HeimMenderTests
{
    const string Wall = "stone_wall";
    /// <summary>
    /// Automatic repair every 10 s with a certain chance, no quiet time after damage and no random
    /// spread, so a damaged piece should be repaired within a few intervals.
    /// </summary>
    const string Automatic = "[HeimMender]\nIntervalSeconds = 10\nRepairChancePercent = 100\nDamageQuietSeconds = 0\nRepairSpreadSeconds = 0\n";
    static readonly int Repair = "RPC_Repair".GetStableHashCode();

    /// <summary>A joined player among building pieces, with the module joined as GameplayModules joins it.</summary>
    static (TestWorld World, LoopbackClient Client) Start(string config, string? account = null)
    {
        var world = new TestWorld();
        Directory.CreateDirectory(Paths.ConfigPath);
        File.WriteAllText(world.ConfigPath, config);
        var wall = ZNetScene.CreatePrefab(Wall, typeof(global::Piece), typeof(WearNTear));
        wall.GetComponent<global::Piece>().m_category = global::Piece.PieceCategory.BuildingStonecutter;
        wall.GetComponent<WearNTear>().m_health = 1000f;
        ZNetScene.instance.AddPrefab(wall);
        ZNetScene.instance.AddPrefab(ZNetScene.CreatePrefab("Greydwarf", typeof(Character), typeof(MonsterAI)));
        world.StartCore((host, cfg, log, players) =>
            host.Register(() => new HeimMender(cfg, log, players), "HeimMender", true));
        var client = world.Join("Astrid", new Vector3(0, 40, 0), account);
        client.GetZDO(client.CharacterID).Set(ZDOVars.s_health, 100f);
        return (world, client);
    }

    /// <summary>A piece the player built, at the given health (of 1000).</summary>
    static ZDO Build(TestWorld world, LoopbackClient builder, float x, float z, float health = 1000f)
    {
        // The client creates the piece, so the client owns it and is the one that receives the
        // repair call.
        var zdo = builder.CreateZDO(new Vector3(x, 40, z), Wall.GetStableHashCode());
        zdo.Persistent = true;
        zdo.Set(ZDOVars.s_creator, builder.UID);
        zdo.Set(ZDOVars.s_health, health);
        Assert.True(world.RunUntil(() => ZDOMan.instance.GetZDO(zdo.m_uid) != null, 5));
        return ZDOMan.instance.GetZDO(zdo.m_uid);
    }

    static bool Repaired(LoopbackClient owner, ZDO piece) =>
        owner.ReceivedRouted.Any(r => r.m_methodHash == Repair && r.m_targetZDO == piece.m_uid);

    /// <summary>
    /// A shout sent to everybody, the way a chat command reaches the server.
    /// </summary>
    static void Chat(LoopbackClient client, string text) => client.InvokeRoutedRPC(ZRoutedRpc.Everybody, "ChatMessage",
        client.Position, (int)Talker.Type.Shout, client.PlayerName, client.HostName, text);

    [Fact]
    public void DamagedPiecesNearAPlayerAreRepairedUnlessAHostileIsNear()
    {
        var (world, client) = Start(Automatic);
        using var _ = world;
        var damaged = Build(world, client, 10, 0, 400f);
        var whole = Build(world, client, 0, 10);
        // This piece is 40 m west of the player with a live Greydwarf 5 m beyond it, so only this
        // piece has a hostile near.
        var guarded = Build(world, client, -40, 0, 400f);
        var monster = ZDOMan.instance.CreateNewZDO(new Vector3(-45, 40, 0), "Greydwarf".GetStableHashCode());
        monster.Set(ZDOVars.s_health, 50f);
        Assert.True(world.RunUntil(() => Repaired(client, damaged), 40));
        // Fifteen more seconds rule out a late repair of the whole piece or the guarded one.
        world.Run(15);
        Assert.False(Repaired(client, whole));
        Assert.False(Repaired(client, guarded));

        monster.Set(ZDOVars.s_health, 0f); // the hostile died
        Assert.True(world.RunUntil(() => Repaired(client, guarded), 40));
    }

    [Theory]
    [InlineData("RepairChancePercent = 100", "RepairChancePercent = 0")]
    [InlineData("RepairSpreadSeconds = 0", "RepairSpreadSeconds = 86400")] // waits a random share of a day
    public void NoChanceOrALongSpreadHoldsTheRepairBack(string setting, string instead)
    {
        var (world, client) = Start(Automatic.Replace(setting, instead));
        using var _ = world;
        var damaged = Build(world, client, 10, 0, 400f);
        world.Run(40);
        Assert.False(Repaired(client, damaged));
    }

    [Fact]
    public void TheConsoleAndAnAdminsChatCommandRepairAroundAPlayer()
    {
        // Automatic repair is off, so only commands can repair. The account Steam_1 is made an
        // admin later in the test.
        var (world, client) = Start("[HeimMender]\nAutomaticEnabled = false\n", "Steam_1");
        using var _ = world;
        var near = Build(world, client, 10, 0, 400f);
        var far = Build(world, client, 30, 0, 400f);
        var terminal = new GameObject("_Console").AddComponent<Terminal>();
        world.Run(3);
        // With automatic repair off, nothing is queued, so status reports empty counts and no
        // batch.
        terminal.TryRunCommand("heimmender status");
        Assert.Equal("HeimMender: queued=0, pending=0, batch=none.", terminal.m_output[^1]);
        // A 20 m radius reaches the piece at 10 m but not the one at 30 m.
        terminal.TryRunCommand("heimmender repair Astrid 20");
        Assert.True(world.RunUntil(() => Repaired(client, near), 10));
        Assert.True(world.Logged("Accepted nearby repair request for Astrid."));
        Assert.False(Repaired(client, far));
        world.Run(12); // the unconfirmed request ends the batch

        // Astrid is not an admin yet, so this chat command is rejected.
        Chat(client, "!heimmender repair");
        world.Run(3);
        Assert.True(world.Logged("Rejected repair request from non-admin Astrid."));
        Assert.False(Repaired(client, far));

        ZNet.instance.AddAdmin("Steam_1");
        Chat(client, "!heimmender repair"); // within 5 s of the refused one: ignored
        world.Run(2);
        // Only the console's earlier acceptance is logged, so the second chat command started
        // nothing.
        Assert.Single(world.Lines, l => l.Contains("Accepted nearby repair request"));
        world.Run(4);
        // Six seconds after the refused command, the chat request with no radius is accepted and
        // reaches the piece 30 m away.
        Chat(client, "!heimmender repair");
        Assert.True(world.RunUntil(() => Repaired(client, far), 10));
    }

    [Fact]
    public void EditingTheSectionIsPickedUpWithoutARestart()
    {
        var (world, client) = Start("[HeimMender]\nRepairChancePercent = 0\nIntervalSeconds = 10\nDamageQuietSeconds = 0\nRepairSpreadSeconds = 0\n");
        using var _ = world;
        var damaged = Build(world, client, 10, 0, 400f);
        world.Run(25);
        Assert.False(Repaired(client, damaged));

        // Only the chance changes in the file. The loop waits up to 6 s of wall-clock time,
        // sleeping 100 ms between half-second runs so the reload gets real time as well as frames.
        File.WriteAllText(world.ConfigPath, File.ReadAllText(world.ConfigPath).Replace("RepairChancePercent = 0", "RepairChancePercent = 100"));
        var until = DateTime.UtcNow.AddSeconds(6);
        while (!world.Logged("Reloaded 1 settings.") && DateTime.UtcNow < until) { world.Run(0.5f); Thread.Sleep(100); }
        Assert.True(world.Logged("Reloaded 1 settings."));
        Assert.True(world.RunUntil(() => Repaired(client, damaged), 40));
    }
}
