/*
 * Checks that AFKRaidWatch removes raid locations only around idle players. A world is started
 * with a 30 s idle timeout; one player is kept active by the Run helper, another stands still far
 * away. The scene's random event system is then set to fire, so the chosen raid point can be
 * checked. The second test turns the module off and on through its panel switch.
 */
using HeimKit.Core.Scheduling;
using HeimKit.Features.AFKRaidWatch;
using UnityEngine;

namespace HeimKit.Tests;

public class AFKRaidWatchTests
{
    /// <summary>Idle after 30 s without activity and no join grace, so a test reaches idle players quickly.</summary>
    static TestWorld Start()
    {
        var world = new TestWorld();
        Directory.CreateDirectory(Path.GetDirectoryName(world.ConfigPath)!);
        File.WriteAllText(world.ConfigPath, "[PlayerActivity]\nIdleTimeoutSeconds = 30\nJoinGraceSeconds = 0\n");
        world.StartCore((host, config, log, players) =>
            host.Register(() => new AFKRaidWatch(config, log, players), "AFKRaidWatch", true));
        return world;
    }

    static LoopbackClient Player(TestWorld world, string name, Vector3 position)
    {
        var client = world.Join(name, position);
        client.GetZDO(client.CharacterID).Set(ZDOVars.s_health, 100f);
        return client;
    }

    /// <summary>Runs frames; the active player (if any) steps back and forth every second.</summary>
    static void Run(TestWorld world, float seconds, LoopbackClient? active = null, Func<bool>? until = null)
    {
        // Stops early once until returns true; with no until it runs the whole time.
        for (float t = 0; t < seconds && until?.Invoke() != true; t += 0.1f)
        {
            if (active != null && Mathf.Abs(t % 1f) < 0.05f)
                TestWorld.Move(active, active.Position + new Vector3(t % 2f < 1f ? 1 : -1, 0, 0));
            world.Frame();
        }
    }

    /// <summary>The scene's raid schedule, set to roll every 6 s and always hit.</summary>
    static RandEventSystem Raids()
    {
        // The singleton is changed in place, so these settings hold for the rest of the test.
        var events = RandEventSystem.instance;
        events.m_eventIntervalMin = 0.1f;
        events.m_eventChance = 100f;
        return events;
    }

    [Fact]
    public void RaidPointsAroundOnlyIdlePlayersAreRemovedAndPointsNearAnActivePlayerStay()
    {
        using var world = Start();
        var active = Player(world, "Astrid", new Vector3(10, 0, 10));
        Player(world, "Bjorn", new Vector3(300, 0, 300));
        // 35 s passes Bjorn's 30 s idle timeout while Astrid keeps moving.
        Run(world, 35, active);
        var events = Raids();
        Run(world, 10, active, () => events.GetCurrentRandomEvent() != null);
        var raid = events.GetCurrentRandomEvent();
        Assert.NotNull(raid);
        // The raid must land within 3 units of Astrid, not near Bjorn far away.
        Assert.True(Utils.DistanceXZ(raid.m_pos, active.Position) < 3f);
        Assert.True(world.Logged("Excluded 1 automatic raid candidate at AFK-only locations."));
    }

    [Fact]
    public void PanelSwitchTurnsTheFilterOffAndOn()
    {
        using var world = Start();
        var module = world.Host.Modules.Single(m => m.Name == "AFKRaidWatch");
        // The first switch serves as the module's enable switch.
        var enabled = ((IModuleSwitches)module).Switches[0];
        Player(world, "Bjorn", new Vector3(300, 0, 300));
        Run(world, 35);
        var events = Raids();
        Run(world, 20);
        Assert.Null(events.GetCurrentRandomEvent());
        Assert.True(world.Logged("Excluded 1 automatic raid candidate"));

        // With the filter off, a raid starts even though only idle Bjorn is online.
        Assert.True(world.Host.Reapply("AFKRaidWatch", () => enabled.Entry.Value = false, enabled));
        Assert.False(module.IsActive);
        Run(world, 10, until: () => events.GetCurrentRandomEvent() != null);
        Assert.NotNull(events.GetCurrentRandomEvent());

        // Back on, activity is tracked afresh: the player counts as idle again after the timeout.
        events.ResetRandomEvent();
        // A zero chance keeps a raid from starting while the module restarts and Bjorn turns idle
        // again.
        events.m_eventChance = 0f;
        Assert.True(world.Host.Reapply("AFKRaidWatch", () => enabled.Entry.Value = true, enabled));
        Assert.True(module.IsActive);
        Run(world, 35);
        // Cleared so that the next Logged check only sees lines from after re-enabling.
        world.Lines.Clear();
        events.m_eventChance = 100f;
        Run(world, 20);
        Assert.Null(events.GetCurrentRandomEvent());
        Assert.True(world.Logged("Excluded 1 automatic raid candidate"));
    }
}
