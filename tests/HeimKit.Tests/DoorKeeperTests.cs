/*
 * Tests the DoorKeeper module. Start registers it with the core host, Door creates a persistent
 * door ZDO with a state and a creator, and each test reads the door's state back after running
 * frames. Doors start with state 1, and a closed door is expected to read 0.
 */
using HeimKit.Core.Scheduling;
using HeimKit.Features.DoorKeeper;
using UnityEngine;

namespace HeimKit.Tests;

public class DoorKeeperTests
{
    static TestWorld Start()
    {
        var world = new TestWorld();
        world.StartCore((host, config, log, players) =>
            host.Register(() => new DoorKeeper(config, log, players), "DoorKeeper", true));
        return world;
    }

    static ZDO Door(Vector3 position, int state = 1, long creator = 42)
    {
        var zdo = ZDOMan.instance.CreateNewZDO(position, "wood_door".GetStableHashCode());
        zdo.Persistent = true;
        // A creator of 0 makes the door count as unbuilt, and the first test expects such a door
        // to stay open.
        zdo.Set(ZDOVars.s_creator, creator);
        zdo.Set(ZDOVars.s_state, state);
        return zdo;
    }

    [Fact]
    public void OpenDoorWithNobodyNearClosesAfterTheDelayAndOneBesideAPlayerStaysOpen()
    {
        using var world = Start();
        world.Join("Astrid", new Vector3(10, 0, 10));
        var away = Door(new Vector3(25, 0, 10));
        var beside = Door(new Vector3(11, 0, 10));
        var unbuilt = Door(new Vector3(25, 0, 20), creator: 0);
        // Three seconds is short of the close delay, so the distant door is still open before the
        // RunUntil.
        world.Run(3);
        Assert.Equal(1, away.GetInt(ZDOVars.s_state));
        Assert.True(world.RunUntil(() => away.GetInt(ZDOVars.s_state) == 0, 15));
        Assert.True(world.Logged("Closed one door."));
        world.Run(10);
        Assert.Equal(1, beside.GetInt(ZDOVars.s_state));
        Assert.Equal(1, unbuilt.GetInt(ZDOVars.s_state));
    }

    [Fact]
    public void PanelSwitchStopsAndStartsClosingAndCloseDelayAppliesToOpenDoors()
    {
        using var world = Start();
        var module = world.Host.Modules.Single(m => m.Name == "DoorKeeper");
        // The first switch is the enable switch. Reapply sets it and reports success.
        var enabled = ((IModuleSwitches)module).Switches[0];
        var delay = ((IModuleNumericSettings)module).NumericSettings.Single();
        world.Join("Astrid", new Vector3(10, 0, 10));
        Assert.True(world.Host.Reapply("DoorKeeper", () => enabled.Entry.Value = false, enabled));
        Assert.False(module.IsActive);
        var door = Door(new Vector3(25, 0, 10));
        world.Run(10);
        Assert.Equal(1, door.GetInt(ZDOVars.s_state));

        // The delay is set to 30 s while the module is off. After 15 s active the door is still
        // open; lowering the delay to 2 s closes it within 6 s, so the new delay applies to a door
        // that is already open.
        delay.Entry.BoxedValue = 30f;
        Assert.True(world.Host.Reapply("DoorKeeper", () => enabled.Entry.Value = true, enabled));
        Assert.True(module.IsActive);
        world.Run(15);
        Assert.Equal(1, door.GetInt(ZDOVars.s_state));
        delay.Entry.BoxedValue = 2f;
        Assert.True(world.RunUntil(() => door.GetInt(ZDOVars.s_state) == 0, 6));
    }
}
