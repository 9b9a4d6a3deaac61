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
        world.Players.Events.Subscribe(states.Add, _ => { }, emptyPaused: () => true, active: () => true);
        world.Run(1);
        Assert.Equal(0, world.Players.Presence.JoinedCount);
        Assert.True(world.Logged("No players have joined the world"));

        var client = world.Join("Astrid", new Vector3(10, 0, 10));
        Assert.True(world.RunUntil(() => world.Players.Presence.JoinedCount == 1));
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
