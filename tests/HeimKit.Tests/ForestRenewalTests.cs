/*
 * Tests the ForestRenewal module, which plants a sapling where a removed tree stump stood. Start
 * writes a config with a 100% chance and a 10 s delay plus any extra settings, adds a wall prefab
 * with a collider, registers the module and runs one frame. Each test places a stump on the
 * ground, lets the joined client own it and destroy it through Chop, then counts saplings with
 * Saplings and checks the ledger file named by Ledger. Planted sleeps 2 ms per frame because the
 * ledger is written in the background on wall-clock time.
 */
using HeimKit.Core.Scheduling;
using HeimKit.Features.ForestRenewal;
using UnityEngine;

namespace HeimKit.Tests;

public class ForestRenewalTests
{
    static readonly int Sapling = "Beech_Sapling".GetStableHashCode();

    /// <summary>A beech (sapling, tree, stump); every removed stump is renewed, 10 s after it is seen.</summary>
    static TestWorld Start(string settings = "")
    {
        var world = new TestWorld();
        // The config directory may not exist yet, so it is created before the file is written.
        Directory.CreateDirectory(Path.GetDirectoryName(world.ConfigPath)!);
        File.WriteAllText(world.ConfigPath, "[ForestRenewal]\nChancePercent = 100\nDelaySeconds = 10\n" + settings);
        var wall = ZNetScene.CreatePrefab("wood_wall", typeof(Piece));
        // The box collider gives wall pieces a thin 2 m by 2 m footprint.
        wall.AddComponent<BoxCollider>().size = new Vector3(2, 2, 0.2f);
        ZNetScene.instance.AddPrefab(wall);
        world.StartCore((host, config, log, players) =>
            host.Register(() => new ForestRenewal(config, log, players), "ForestRenewal", true));
        world.Frame();
        return world;
    }

    /// <summary>
    /// Puts a point on the terrain at (x, z), so players and stumps sit on the ground.
    /// </summary>
    static Vector3 Ground(float x, float z) => new(x, ZoneSystem.instance.GetGroundHeight(new Vector3(x, 0, z)), z);

    static ZDO Stump(Vector3 position)
    {
        var zdo = ZDOMan.instance.CreateNewZDO(position, "Beech_Stub".GetStableHashCode());
        zdo.Persistent = true;
        return zdo;
    }

    /// <summary>The player chops the stump: his game destroys the record he owns.</summary>
    static void Chop(TestWorld world, LoopbackClient client, ZDO stump)
    {
        // Waits up to 10 s for the client's copy to become owned before destroying it, then up to
        // 5 s for the server's copy to disappear.
        Assert.True(world.RunUntil(() => client.GetZDO(stump.m_uid)?.IsOwner() == true, 10));
        client.ZDOMan.DestroyZDO(client.GetZDO(stump.m_uid));
        Assert.True(world.RunUntil(() => ZDOMan.instance.GetZDO(stump.m_uid) == null, 5));
    }

    /// <summary>Runs frames until a sapling count is reached; frames also give the background ledger write wall-clock time.</summary>
    static bool Planted(TestWorld world, int count, float seconds) =>
        world.RunUntil(() => { Thread.Sleep(2); return Saplings().Count == count; }, seconds);

    static List<ZDO> Saplings()
    {
        var saplings = new List<ZDO>();
        // GetAllZDOsWithPrefabIterative returns false until its scan is finished and advances
        // index on each call, so the empty loop repeats until every sapling has been collected.
        for (int index = 0; !ZDOMan.instance.GetAllZDOsWithPrefabIterative("Beech_Sapling", saplings, ref index);) { }
        return saplings;
    }

    /// <summary>
    /// The world UID is written as 16 upper-case hex digits; for example, UID 255 gives
    /// world-00000000000000FF.renewals.
    /// </summary>
    static string Ledger(TestWorld world) => Path.Combine(Path.GetDirectoryName(world.ConfigPath)!, "HeimKit", "ForestRenewal",
        "world-" + ZNet.instance.GetWorldUID().ToString("X16") + ".renewals");

    [Fact]
    public void RemovedStumpIsReplantedAfterTheDelayAndRecordedInTheLedger()
    {
        using var world = Start();
        var client = world.Join("Astrid", Ground(10, 10));
        var stump = Stump(Ground(20, 10));
        world.Run(3);
        Chop(world, client, stump);
        // Four seconds after the chop is well under the 10 s delay, so no sapling may exist yet.
        world.Run(4);
        Assert.Empty(Saplings());
        Assert.True(Planted(world, 1, 15));
        var sapling = Saplings()[0];
        // The sapling must be within 1 cm of the stump in x and z, and it must carry a plant time.
        Assert.True(Utils.DistanceXZ(sapling.GetPosition(), stump.GetPosition()) < 0.01f);
        Assert.NotEqual(0L, sapling.GetLong(ZDOVars.s_plantTime));
        Assert.True(world.Logged("Placed one tree sapling."));
        Assert.True(File.Exists(Ledger(world)));
    }

    [Fact]
    public void PendingReplantWaitsOutAHeldChangeAndSurvivesARestartAndTheDelaySettingAppliesToNewStumps()
    {
        using var world = Start();
        var module = world.Host.Modules.Single(m => m.Name == "ForestRenewal");
        var enabled = ((IModuleSwitches)module).Switches[0];
        var client = world.Join("Astrid", Ground(10, 10));
        var stump = Stump(Ground(20, 10));
        world.Run(3);
        Chop(world, client, stump);
        var idle = (IModuleIdle)module;
        // With new work held, the pending replant must not start. The module must report Idle
        // after 15 s, and no sapling may exist.
        idle.HoldNewWork(true);
        world.Run(15);
        Assert.True(world.RunUntil(() => { Thread.Sleep(2); return idle.Idle; }, 10));
        Assert.Empty(Saplings());

        // The module is switched off while the replant is still pending. Nothing is planted for 5
        // s, and after it is switched back on a sapling appears within 10 s, so the pending record
        // outlives the switch-off.
        Assert.True(world.Host.Reapply("ForestRenewal", () => enabled.Entry.Value = false, enabled));
        Assert.False(module.IsActive);
        // The ledger holds the one pending record: header, one 45-byte record, checksum.
        Assert.Equal(20 + 45 + 32, new FileInfo(Ledger(world)).Length);
        world.Run(5);
        Assert.Empty(Saplings());
        Assert.True(world.Host.Reapply("ForestRenewal", () => enabled.Entry.Value = true, enabled));
        Assert.True(Planted(world, 1, 10));

        ((IModuleNumericSettings)module).NumericSettings.Single().Entry.BoxedValue = 60f;
        var later = Stump(Ground(10, 40));
        world.Run(3);
        Chop(world, client, later);
        world.Run(20);
        Assert.Single(Saplings());
    }

    [Fact]
    public void StumpsNearStructuresOrOnClearedGroundAreNotReplantedUnlessClearedGroundIsSwitchedOff()
    {
        using var world = Start();
        var module = world.Host.Modules.Single(m => m.Name == "ForestRenewal");
        var cleared = ((IModuleSwitches)module).Switches.Single(s => s.Label == "Exclude cleared ground");
        var client = world.Join("Astrid", Ground(10, 10));
        // A built wall 4 m from the nearWall stump; creator 42 marks it as built.
        var wall = ZDOMan.instance.CreateNewZDO(Ground(24, 10), "wood_wall".GetStableHashCode());
        wall.Persistent = true;
        wall.Set(ZDOVars.s_creator, 42L);
        // Cleared ground, painted by the server while it still owns the zone's terrain.
        TerrainComp.GetOrCreate(Ground(10, 40)).ApplyPaint(Ground(10, 40), 4f, new Color(1, 0, 0, 1));
        var nearWall = Stump(Ground(20, 10));
        var onCleared = Stump(Ground(10, 40));
        world.Run(3);
        Chop(world, client, nearWall);
        Chop(world, client, onCleared);
        // Twenty seconds is twice the delay, yet neither stump may be replanted.
        world.Run(20);
        Assert.Empty(Saplings());

        Assert.True(world.Host.Reapply("ForestRenewal", () => cleared.Entry.Value = false, cleared));
        // This stump is half a metre from the first cleared one, still inside the 4 m paint
        // radius. With the exclusion off, it is replanted.
        var again = Stump(Ground(10.5f, 40));
        world.Run(3);
        Chop(world, client, again);
        Assert.True(Planted(world, 1, 15));
        Assert.True(Utils.DistanceXZ(Saplings()[0].GetPosition(), again.GetPosition()) < 0.01f);
    }
}
