/*
 * Exercises the core player services through a TestWorld: each test starts the core, joins
 * loopback clients, advances frames with Run or RunUntil, and checks presence counts, the saved
 * history, log lines or the battle scheduler. Every RunUntil result is asserted true, so each
 * expected change must appear within the seconds given or the default. The history test builds a
 * second TestWorld on the first one's root, so the restarted world reads the file the first one
 * wrote before it was disposed.
 */
using HeimKit.Core.Players;
using UnityEngine;

namespace HeimKit.Tests;

public class CoreTests
{
    [Fact]
    public void PlayerPresenceCountsJoinsAndPausesSubscribersWhenEmpty()
    {
        using var world = new TestWorld();
        world.StartCore();
        var states = new List<bool?>();
        // Each state the subscriber receives is appended to states. The test expects the last
        // entry to be true once a player has joined and false after he leaves.
        world.Players.Events.Subscribe(states.Add, _ => { }, emptyPaused: () => true, active: () => true);
        // One frame is enough for the empty-world message to be logged while the joined count is
        // still zero.
        world.Run(1);
        Assert.Equal(0, world.Players.Presence.JoinedCount);
        Assert.True(world.Logged("No players have joined the world"));

        // JoinedCount lags behind the join, hence the RunUntil below.
        var client = world.Join("Astrid", new Vector3(10, 0, 10));
        Assert.True(world.RunUntil(() => world.Players.Presence.JoinedCount == 1));
        // The connected and ready counts reach one together with the joined count.
        Assert.Equal((1, 1), (world.Players.Presence.ConnectedCount, world.Players.Presence.ReadyCount));
        Assert.True(world.Logged("Astrid") && world.Logged("connected ("));
        Assert.True(world.Logged("Players have joined the world"));
        Assert.Equal(true, states[^1]);

        client.Disconnect();
        Assert.True(world.RunUntil(() => world.Players.Presence.JoinedCount == 0));
        Assert.True(world.Logged("disconnected."));
        Assert.Equal(false, states[^1]);
    }
}

public class PlayerServiceTests
{
    [Fact]
    public void VisitHistoryIsSavedBesideTheConfigAndReadBackAfterARestart()
    {
        // root is kept outside the first world's scope so the second world can start on the same
        // directory.
        string root;
        using (var world = new TestWorld())
        {
            root = world.Root;
            world.StartCore();
            // The third argument is the account id; the history row and CanBan below are keyed on
            // it.
            world.Join("Bjorn", new Vector3(5, 0, 5), "Steam_76561197960287930");
            // Waiting for heimkit.players ensures the history is on disk before the world is
            // disposed.
            Assert.True(world.RunUntil(() => File.Exists(Path.Combine(BepInEx.Paths.ConfigPath, "heimkit.players"))));
        }
        using var again = new TestWorld(root: root);
        again.StartCore();
        again.Run(0.5f);
        var row = Assert.Single(again.Players.History.Rows());
        Assert.Equal((Core.Control.RosterGroup.Previous, "Steam_76561197960287930", "Bjorn"), (row.Group, row.Id, row.Name));
        // CanBan holds only for an id found in the history; an unknown id is refused.
        Assert.True(again.Players.History.CanBan("Steam_76561197960287930"));
        Assert.False(again.Players.History.CanBan("Steam_1"));
    }

    [Fact]
    public void AnIdlePlayerBecomesAfkAndLeavesAfkWhenHeMoves()
    {
        using var world = new TestWorld();
        Directory.CreateDirectory(BepInEx.Paths.ConfigPath);
        // With a 30 s idle timeout and no join grace, Sigrid must not be AFK after 20 s but must
        // become AFK within the next 30 s.
        File.WriteAllText(world.ConfigPath, "[PlayerActivity]\nIdleTimeoutSeconds = 30\nJoinGraceSeconds = 0\n");
        world.StartCore();
        // The activity lease is held for the whole test and released when it is disposed at the
        // end of the method.
        using var lease = world.Players.Activity.Acquire();
        var client = world.Join("Sigrid", new Vector3(20, 0, 20));
        world.Run(20);
        Assert.False(world.Logged("became AFK"));
        Assert.True(world.RunUntil(() => world.Logged("Sigrid") && world.Logged("became AFK"), 30));
        // A 6 m move on x counts as activity and must end the AFK state within 5 s.
        TestWorld.Move(client, new Vector3(26, 0, 20));
        Assert.True(world.RunUntil(() => world.Logged("left AFK status"), 5));
    }

    [Fact]
    public void AHostileTargetingAJoinedPlayerStartsTheBattlePauseUntilTheBattleEnds()
    {
        using var world = new TestWorld();
        world.StartCore();
        var scheduler = Core.Scheduling.ModuleScheduler.Current;
        var consumer = new object();
        // The shared current scheduler gets this consumer; the finally block unregisters it even
        // when an assertion fails.
        scheduler.Battle.Register(consumer);
        try
        {
            var client = world.Join("Ulf", new Vector3(0, 0, 0));
            var prefab = ZNetScene.CreatePrefab("Greydwarf", typeof(Character), typeof(MonsterAI));
            ZNetScene.instance.AddPrefab(prefab);
            // The creature starts 4 m from Ulf with neither alert nor target set, so after two
            // seconds no battle is active.
            var creature = client.CreateZDO(new Vector3(4, 0, 0), "Greydwarf".GetStableHashCode());
            world.Run(2);
            Assert.False(scheduler.Battle.Active);
            // The player's game simulates the creature it owns and replicates its alert and target.
            creature.Set(ZDOVars.s_alert, true);
            creature.Set(ZDOVars.s_haveTargetHash, true);
            Assert.True(world.RunUntil(() => scheduler.Battle.Active, 10));
            Assert.True(world.Logged("Battle pause started"));
            creature.Set(ZDOVars.s_alert, false);
            creature.Set(ZDOVars.s_haveTargetHash, false);
            // Up to 120 s is allowed here, so the pause may end some time after both flags are
            // cleared.
            Assert.True(world.RunUntil(() => !scheduler.Battle.Active, 120));
            Assert.True(world.Logged("Battle pause ended"));
        }
        finally { scheduler.Battle.Unregister(consumer); }
    }
}
