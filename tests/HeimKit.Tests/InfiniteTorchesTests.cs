/*
 * Tests for the InfiniteTorches module, run against a TestWorld in which a joined loopback client
 * owns the fires. Each fuel request the module sends to that client is captured and written into
 * the client's own copy of the fire, so the server's value follows through sync. Each test starts
 * the core with only this module registered and places fires near the player. It then runs the
 * world and checks the server's fuel values, the captured requests and the log, including after
 * panel switches are flipped through Host.Reapply.
 */
using HeimKit.Core.Scheduling;
using HeimKit.Features.InfiniteTorches;
using UnityEngine;

namespace HeimKit.Tests;

public class InfiniteTorchesTests
{
    /// <summary>
    /// Hash of the RPC name, compared with each routed object call's method hash so the handler
    /// ignores every other call reaching the client.
    /// </summary>
    static readonly int SetFuel = "RPC_SetFuelAmount".GetStableHashCode();

    static TestWorld Start()
    {
        var world = new TestWorld();
        // Only InfiniteTorches is registered, so any fuel change the tests see can only come from
        // this module.
        world.StartCore((host, config, log, players) =>
            host.Register(() => new InfiniteTorches(config, log, players), "InfiniteTorches", true));
        return world;
    }

    /// <summary>A joined player whose game applies RPC_SetFuelAmount to the fires he owns, as its Fireplace does.</summary>
    static LoopbackClient Player(TestWorld world, List<(ZDOID Id, float Fuel)> requests)
    {
        var client = world.Join("Astrid", new Vector3(10, 0, 10));
        client.RoutedRpc.m_objectRpcHandler = data =>
        {
            // Calls other than the fuel setter return before the parameters are read.
            if (data.m_methodHash != SetFuel) return;
            var fuel = data.m_parameters.ReadSingle();
            requests.Add((data.m_targetZDO, fuel));
            // The new fuel goes into the client's ZDO, not the server's, so the server's value
            // changes only once the owner's copy is synced back.
            client.GetZDO(data.m_targetZDO).Set(ZDOVars.s_fuel, fuel);
        };
        return client;
    }

    static ZDO Fire(LoopbackClient client, string prefab, Vector3 position, float fuel)
    {
        // Created by the client, so the client owns the fire and any refill has to be routed to
        // him as an RPC.
        var zdo = client.CreateZDO(position, prefab.GetStableHashCode());
        zdo.Persistent = true;
        zdo.Set(ZDOVars.s_fuel, fuel);
        return zdo;
    }

    /// <summary>
    /// -1 stands for a ZDO the server does not know, so a missing object never matches an expected
    /// fuel such as 6 or 10.
    /// </summary>
    static float ServerFuel(ZDO zdo) => ZDOMan.instance.GetZDO(zdo.m_uid)?.GetFloat(ZDOVars.s_fuel) ?? -1f;

    [Fact]
    public void LowTorchIsRefilledThroughItsOwnerAndConfirmedWhileFullTorchAndDisabledFireAreLeftAlone()
    {
        using var world = Start();
        var requests = new List<(ZDOID Id, float Fuel)>();
        var client = Player(world, requests);
        var low = Fire(client, "piece_groundtorch", new Vector3(12, 0, 10), 1f);
        var full = Fire(client, "piece_groundtorch", new Vector3(14, 0, 10), 6f);
        var campfire = Fire(client, "fire_pit", new Vector3(16, 0, 10), 1f);
        // The low ground torch starts at 1 and must reach 6, the level the full torch already
        // holds; the fire_pit is not touched because fireplaces are off until the second test
        // includes them.
        Assert.True(world.RunUntil(() => ServerFuel(low) == 6f, 20));
        Assert.True(world.RunUntil(() => world.Logged("Fuel increase observed for 1 light source."), 10));
        // Extra time lets any repeated or stray request show up before the captured list is
        // checked to hold the single refill of the low torch.
        world.Run(12);
        Assert.Equal([(low.m_uid, 6f)], requests);
        Assert.Equal(1f, ServerFuel(campfire));
        Assert.Equal(6f, ServerFuel(full));
    }

    [Fact]
    public void PanelSwitchesTurnFireKindsAndTheModuleOnAndOff()
    {
        using var world = Start();
        var module = world.Host.Modules.Single(m => m.Name == "InfiniteTorches");
        var switches = ((IModuleSwitches)module).Switches;
        SwitchBinding Switch(string label) => switches.Single(s => s.Label == label);
        var requests = new List<(ZDOID Id, float Fuel)>();
        var client = Player(world, requests);
        var campfire = Fire(client, "fire_pit", new Vector3(16, 0, 10), 1f);
        world.Run(8);
        Assert.Empty(requests);

        // Reapply runs the change and must return true; once fireplaces are included the campfire
        // rises to 10 rather than 6, so the refill level depends on the fire kind.
        Assert.True(world.Host.Reapply("InfiniteTorches", () => Switch("Include fireplaces").Entry.Value = true, Switch("Include fireplaces")));
        Assert.True(world.RunUntil(() => ServerFuel(campfire) == 10f, 15));

        // With the Campfires kind off, fire_pit is skipped even though fireplaces stay included:
        // the owner drops the fuel to 2 and it is still 2 after 12 runs.
        Assert.True(world.Host.Reapply("InfiniteTorches", () => Switch("Campfires").Entry.Value = false, Switch("Campfires")));
        client.GetZDO(campfire.m_uid).Set(ZDOVars.s_fuel, 2f);
        world.Run(12);
        Assert.Equal(2f, ServerFuel(campfire));

        // Disabling the module makes it inactive, and a torch placed meanwhile keeps fuel 1 until
        // the module is enabled again, when it is refilled like any low torch.
        Assert.True(world.Host.Reapply("InfiniteTorches", () => Switch("Enabled").Entry.Value = false, Switch("Enabled")));
        Assert.False(module.IsActive);
        var torch = Fire(client, "piece_groundtorch", new Vector3(12, 0, 10), 1f);
        world.Run(12);
        Assert.Equal(1f, ServerFuel(torch));
        Assert.True(world.Host.Reapply("InfiniteTorches", () => Switch("Enabled").Entry.Value = true, Switch("Enabled")));
        Assert.True(world.RunUntil(() => ServerFuel(torch) == 6f, 15));
    }
}
