/*
 * Tests the WeatherGuard module, which stops weather wear on protected player-built pieces. Rain
 * builds a raining world with a wall prefab and one joined player, and registers the module
 * through StartCore. Build creates a piece from the client and waits until the server holds it, so
 * later reads see the server's copy. The tests watch health over long runs of game time, change
 * switches through a ControlServer as an admin's panel would, drive the coverage-request file, and
 * call the rule functions and the IL rewrite directly.
 */
using BepInEx;
using HeimKit.Configuration;
using HeimKit.Core.Control.Server;
using HeimKit.Features.WeatherGuard;
using UnityEngine;

namespace HeimKit.Tests;

public class WeatherGuardTests
{
    /// <summary>
    /// Used both as the registered prefab's name and, hashed, as the prefab id of each built
    /// record.
    /// </summary>
    const string Wall = "wood_wall";

    /// <summary>A raining world with a joined player and the module joined as GameplayModules joins it.</summary>
    static (TestWorld World, LoopbackClient Client) Rain(string config = "")
    {
        var world = new TestWorld();
        Directory.CreateDirectory(Paths.ConfigPath);
        // Written before StartCore so the configuration loader reads it. An empty string leaves
        // every setting at its default.
        File.WriteAllText(world.ConfigPath, config);
        EnvMan.instance.SetForceEnvironment("Rain");
        // No raid suspends the protection.
        RandEventSystem.instance.m_eventChance = 0f;
        // The wall needs Piece and WearNTear components; its category marks it as a workbench
        // build piece.
        var prefab = ZNetScene.CreatePrefab(Wall, typeof(global::Piece), typeof(WearNTear));
        prefab.GetComponent<global::Piece>().m_category = global::Piece.PieceCategory.BuildingWorkbench;
        ZNetScene.instance.AddPrefab(prefab);
        world.StartCore((host, cfg, log, players) =>
            host.Register(() => new WeatherGuard(cfg, log, players), "WeatherGuard", true));
        var client = world.Join("Astrid", Ground(10, 10));
        return (world, client);
    }

    /// <summary>The player places a piece: his client makes its record, which reaches the server.</summary>
    static ZDO Build(TestWorld world, LoopbackClient builder, Vector3 position)
    {
        // The creator is set to the builder's UID. The world-created ruin in another test has
        // none, and that difference decides which piece is protected.
        var zdo = builder.CreateZDO(position, Wall.GetStableHashCode());
        zdo.Persistent = true;
        zdo.Set(ZDOVars.s_creator, builder.UID);
        Assert.True(world.RunUntil(() => ZDOMan.instance.GetZDO(zdo.m_uid) != null, 5));
        // Returns the server's record, not the client's, so health reads show what the server
        // keeps.
        return ZDOMan.instance.GetZDO(zdo.m_uid);
    }

    /// <summary>
    /// One unit above the ground height at (x, z).
    /// </summary>
    static Vector3 Ground(float x, float z) => new(x, ZoneSystem.instance.GetGroundHeight(new Vector3(x, 0, z)) + 1, z);

    /// <summary>
    /// An unset health reads as 100, so an untouched piece counts as full.
    /// </summary>
    static float Health(ZDO zdo) => zdo.GetFloat(ZDOVars.s_health, 100f);

    /// <summary>
    /// A server-side control service over the world's own config, modules and players. Its SetLocal
    /// applies a switch change as an admin request would and returns whether it was applied.
    /// </summary>
    static ControlServer Panel(TestWorld world) => new(new ControlSettings(world.Config), world.Host, world.Players, world.Log,
        "0.2.4", GameVersionCompatibility.Resolve(world.Config, world.Log), world.GameVersion, () => true);

    [Fact]
    public void ProtectedPiecesTakeNoWeatherWearUntilTheSwitchGoesOff()
    {
        var (world, client) = Rain("[WeatherGuard]\nProtectUnderwater = false\nDebugMode = true\n");
        using var _ = world;
        var rain = Build(world, client, Ground(14, 10));
        // Five units below the water level, so this piece is under water while the other stands in
        // the rain.
        var water = Build(world, client, new Vector3(10, ZoneSystem.instance.m_waterLevel - 5, 14));
        long server = ZDOMan.GetSessionID();
        // Wear is only measured once the server owns both pieces.
        Assert.True(world.RunUntil(() => rain.GetOwner() == server && water.GetOwner() == server, 20));
        // Eighty seconds in one-second steps. The rain piece must stay at 100, while the
        // unprotected underwater piece must lose health.
        world.Run(80, 1f);
        Assert.Equal(100f, Health(rain));
        Assert.True(Health(water) < 100f); // under water is the unprotected kind here

        using var panel = Panel(world);
        Assert.True(panel.SetLocal(1, "WeatherGuard", "ProtectUnderwater", true, null, Time.unscaledTime));
        Assert.True(panel.SetLocal(2, "WeatherGuard", "ProtectRain", false, null, Time.unscaledTime));
        // The health is captured after both switches change, so any later loss would come from
        // wear under the new settings.
        float below = Health(water);
        world.Run(80, 1f);
        Assert.Equal(below, Health(water));
        Assert.True(Health(rain) < 100f);
    }

    [Fact]
    public void ClientDataAndDestroyForAProtectedPieceAreDropped()
    {
        var (world, client) = Rain();
        using var _ = world;
        var wall = Build(world, client, Ground(14, 10));
        // Created on the server with no creator set, so it counts as world-created and serves as
        // the unprotected control.
        var ruin = ZDOMan.instance.CreateNewZDO(Ground(12, 12), Wall.GetStableHashCode()); // world-created: never protected
        ruin.Persistent = true;
        Assert.True(world.RunUntil(() => wall.GetOwner() == ZDOMan.GetSessionID() && client.GetZDO(wall.m_uid) != null
            && ruin.GetOwner() == client.UID && client.GetZDO(ruin.m_uid) != null, 20));

        // The client writes health 1 to both records. The ruin's change must reach the server; the
        // wall's must be dropped, leaving 100.
        client.GetZDO(wall.m_uid).Set(ZDOVars.s_health, 1f);
        client.GetZDO(ruin.m_uid).Set(ZDOVars.s_health, 1f);
        Assert.True(world.RunUntil(() => Health(ruin) == 1f, 5));
        Assert.Equal(100f, Health(wall));

        var destroy = new ZPackage();
        // A DestroyZDO package holds a count, then that many ids. Only the ruin is removed; the
        // server keeps the same wall object at full health.
        destroy.Write(2);
        destroy.Write(wall.m_uid);
        destroy.Write(ruin.m_uid);
        client.InvokeRoutedRPC(ZRoutedRpc.Everybody, "DestroyZDO", destroy);
        Assert.True(world.RunUntil(() => ZDOMan.instance.GetZDO(ruin.m_uid) == null, 5));
        Assert.Same(wall, ZDOMan.instance.GetZDO(wall.m_uid));
        Assert.Equal(100f, Health(wall));
    }

    [Fact]
    public void ACoverageRequestLogsOneLineAndIsConsumed()
    {
        var world = new TestWorld();
        using var _ = world;
        world.StartCore((host, cfg, log, players) =>
            host.Register(() => new WeatherGuard(cfg, log, players), "WeatherGuard", true));
        string request = Path.Combine(Paths.ConfigPath, WeatherGuardCoverageRequests.FileName);
        // An empty request file triggers a report. The file is deleted once handled, and exactly
        // one line is logged, tagged server_empty while no player has joined.
        File.WriteAllText(request, "");
        Assert.True(world.RunUntil(() => !File.Exists(request), 3));
        Assert.Single(world.Lines, l => l.Contains("Requested coverage report (server_empty)"));

        var client = world.Join("Astrid", new Vector3(10, 50, 10));
        var prefab = ZNetScene.CreatePrefab(Wall, typeof(global::Piece), typeof(WearNTear));
        prefab.GetComponent<global::Piece>().m_category = global::Piece.PieceCategory.BuildingWorkbench;
        ZNetScene.instance.AddPrefab(prefab);
        var wall = Build(world, client, Ground(14, 10));
        Assert.True(world.RunUntil(() => wall.GetOwner() == ZDOMan.GetSessionID(), 20));
        File.WriteAllText(request, "");
        Assert.True(world.RunUntil(() => !File.Exists(request), 3));
        // With a player joined and one owned wall, the report is tagged ready and counts the wall
        // as both eligible and protected.
        Assert.Single(world.Lines, l => l.Contains("Requested coverage report (ready): Eligible 1, protected 1,"));
    }

    [Fact]
    public void TheMediumDebugLevelLeavesOutTheDetailedStartupSettings()
    {
        // A fresh world per level. At Medium the startup settings line must be absent; at Detailed
        // it must be present.
        foreach (var (level, written) in new[] { ("Medium", false), ("Detailed", true) })
        {
            using var world = new TestWorld();
            Directory.CreateDirectory(Paths.ConfigPath);
            File.WriteAllText(world.ConfigPath, $"[WeatherGuard]\nDebugMode = true\nDebugLogLevel = {level}\n");
            world.StartCore((host, cfg, log, players) =>
                host.Register(() => new WeatherGuard(cfg, log, players), "WeatherGuard", true));
            world.Run(1);
            Assert.Equal(written, world.Logged("Loaded settings and processing limits."));
        }
    }

    [Fact]
    public void TheWeatherMappingReplacesTheWholeWeatherSum()
    {
        // Runs the rewrite over UpdateWear's original instructions. An Add two instructions before
        // the WeatherContribution call and a local store right after it mean the call gets the
        // finished weather sum and its result replaces that sum.
        var code = WeatherGuardPatches.WeatherDamage(HarmonyLib.PatchProcessor.GetOriginalInstructions(
            HarmonyLib.AccessTools.Method(typeof(WearNTear), nameof(WearNTear.UpdateWear)))).ToList();
        int call = code.FindIndex(i => i.operand is System.Reflection.MethodInfo { Name: "WeatherContribution" });
        Assert.Equal(System.Reflection.Emit.OpCodes.Add, code[call - 2].opcode);
        Assert.StartsWith("stloc", code[call + 1].opcode.Name);
    }

    [Fact]
    public void WeatherRulesSuppressOnlyProtectedSourcesAndPutTheServerFirst()
    {
        Assert.False(WeatherGuardRules.SuppressWeatherDamage(true, true, false, true, true)); // rain guarded, also under water
        Assert.True(WeatherGuardRules.SuppressWeatherDamage(true, true, false, true, false));
        Assert.False(WeatherGuardRules.SuppressWeatherDamage(true, false, true, false, false)); // dry, above water
        Assert.False(WeatherGuardRules.SuppressWeatherDamage(false, true, true, true, true)); // no native weather term
        // With these arguments the result is (8, 2). With uint.MaxValue as the third argument the
        // call throws InvalidOperationException instead of wrapping around.
        Assert.Equal((8u, (ushort)2), WeatherGuardRules.ReassertRevisions(5, 2, 7, 1));
        Assert.Throws<InvalidOperationException>(() => WeatherGuardRules.ReassertRevisions(5, 2, uint.MaxValue, 1));
        // Exclusion returns the reason a piece is left unprotected, such as a container, a
        // world-created piece, or a NaN health.
        Assert.Equal("container", WeatherGuardRules.Exclusion(0, false, false, false, 0, false, true));
        Assert.Equal("world-created", WeatherGuardRules.Exclusion(0, true, true, true, 10, true, false));
        Assert.Equal("dead/invalid health", WeatherGuardRules.Exclusion(1, true, true, true, float.NaN, true, false));
    }
}
