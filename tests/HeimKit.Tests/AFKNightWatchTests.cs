/*
 * Drives the AFKNightWatch module through a TestWorld server set at night. Each scenario writes a
 * config file, joins the module to the host, adds players with health data, and puts them in bed
 * by writing the in-bed flag on their character ZDO. It then runs frames until morning or a
 * timeout. The last test calls the quorum and delay rules directly, without a world.
 */
using BepInEx;
using HeimKit.Configuration;
using HeimKit.Core.Control.Server;
using HeimKit.Core.Players.Models;
using HeimKit.Features.AFKNightWatch;
using UnityEngine;

namespace HeimKit.Tests;

public class AFKNightWatchTests
{
    /// <summary>A server at night with the module joined as GameplayModules joins it.</summary>
    static TestWorld Night(string config)
    {
        var world = new TestWorld();
        Directory.CreateDirectory(Paths.ConfigPath);
        File.WriteAllText(world.ConfigPath, config);
        world.StartCore((host, cfg, log, players) =>
            host.Register(() => new AFKNightWatch(cfg, log, players), "AFKNightWatch", true));
        // Net time at 0.8 of a day length is treated as night here: the first test asserts IsNight
        // before anyone has slept.
        world.Net.SetNetTime(EnvMan.instance.m_dayLengthSec * 0.8);
        return world;
    }

    static LoopbackClient Player(TestWorld world, string name, bool known = true)
    {
        // Players are spread along x by name length, so Astrid stands at 60, Bjorn at 50 and Cnut
        // at 40; two names of equal length would share a spot.
        var client = world.Join(name, new Vector3(name.Length * 10, 0, 10));
        // Only a known player gets health on the character ZDO;
        // UnknownActorsLeaveTheNativeVoteInPlace leaves it out to make a player unknown.
        if (known) client.GetZDO(client.CharacterID).Set(ZDOVars.s_health, 100f);
        return client;
    }

    static void Bed(LoopbackClient client, bool inBed = true) => client.GetZDO(client.CharacterID).Set(ZDOVars.s_inBed, inBed);

    static bool Morning(int night) => EnvMan.instance.GetDay() > night && !EnvMan.instance.IsNight();

    /// <summary>
    /// Built over the world's own config, host, players and log, so a setting it changes reaches
    /// the running module.
    /// </summary>
    static ControlServer Panel(TestWorld world) => new(new ControlSettings(world.Config), world.Host, world.Players, world.Log,
        "0.2.4", GameVersionCompatibility.Resolve(world.Config, world.Log), world.GameVersion, () => true);

    [Fact]
    public void MajoritySleepSkipsTheNightAfterTheDelay()
    {
        // 60% of 3 players is 1.8, so one sleeper is too few and two are enough; the 3 s delay
        // starts once the second lies down.
        using var world = Night("[AFKNightWatch]\nRequiredSleepingPercent = 60\nSleepDelaySeconds = 3\nDebugMode = true\n");
        var (a, b, _) = (Player(world, "Astrid"), Player(world, "Bjorn"), Player(world, "Cnut"));
        int night = EnvMan.instance.GetDay();
        Bed(a);
        world.Run(6);
        Assert.False(Game.instance.IsSleeping());
        Assert.True(EnvMan.instance.IsNight());

        Bed(b);
        // 1.5 s is inside the 3 s delay, so sleep cannot have begun yet.
        world.Run(1.5f);
        Assert.False(Game.instance.IsSleeping());
        Assert.True(world.RunUntil(() => Morning(night), 8));
        Assert.True(world.Logged("Sleep started under the configured rules while some players were not in bed."));
    }

    [Fact]
    public void AnAFKPlayerDoesNotCountAsAParticipant()
    {
        // With majority sleep off, everyone who counts must be in bed; a 30 s idle timeout with no
        // join grace makes the motionless Bjorn stop counting after 30 s.
        using var world = Night("[PlayerActivity]\nIdleTimeoutSeconds = 30\nJoinGraceSeconds = 0\n" +
            "[AFKNightWatch]\nMajoritySleepEnabled = false\nSleepDelaySeconds = 0\n");
        var a = Player(world, "Astrid");
        Player(world, "Bjorn");
        int night = EnvMan.instance.GetDay();
        Bed(a);
        world.Run(10, 0.25f);
        Assert.False(Game.instance.IsSleeping());
        // Once Bjorn turns idle he is excluded, and Astrid, already in bed, is the only
        // participant left.
        Assert.True(world.RunUntil(() => Morning(night), 40, 0.25f));
    }

    [Fact]
    public void StrictModeAndTheCountdownFollowTheSettingsPanel()
    {
        using var world = Night("[AFKNightWatch]\nRequiredSleepingPercent = 50\nRequireMoreThanPercent = true\nSleepDelaySeconds = 4\n");
        var a = Player(world, "Astrid");
        Player(world, "Bjorn");
        int night = EnvMan.instance.GetDay();
        Bed(a);
        world.Run(6);
        Assert.False(Game.instance.IsSleeping()); // strictly more than 50% of 2 is 2

        using var panel = Panel(world);
        // Turning strictness off lowers the need to one sleeper of two; the next line checks that
        // the change is written back to the config entry.
        Assert.True(panel.SetLocal(1, "AFKNightWatch", "RequireMoreThanPercent", false, null, Time.unscaledTime));
        Assert.False(world.Config.Bind("AFKNightWatch", "RequireMoreThanPercent", true).Value);
        world.Run(2);
        Assert.False(Game.instance.IsSleeping());
        // 40% of 2 is 0.8, so one sleeper still suffices; only the countdown is affected by this
        // change.
        Assert.True(panel.SetLocal(2, "AFKNightWatch", "RequiredSleepingPercent", false, 40, Time.unscaledTime));
        world.Run(3);
        Assert.False(Game.instance.IsSleeping()); // 5 s after the quorum, but the countdown restarted
        Assert.True(world.RunUntil(() => Morning(night), 4));
    }

    [Fact]
    public void WithBothSwitchesOffEveryoneMustSleep()
    {
        // With both behaviors off, the game's own rule applies and the 10% setting has no effect,
        // as Astrid alone in bed shows.
        using var world = Night("[AFKNightWatch]\nMajoritySleepEnabled = false\nExcludeAFKFromSleep = false\nRequiredSleepingPercent = 10\n");
        var (a, b) = (Player(world, "Astrid"), Player(world, "Bjorn"));
        int night = EnvMan.instance.GetDay();
        Assert.True(world.Logged("No behaviors are selected"));
        Bed(a);
        world.Run(5);
        Assert.False(Game.instance.IsSleeping());
        Bed(b);
        Assert.True(world.RunUntil(() => Morning(night), 5));
    }

    [Fact]
    public void UnknownActorsLeaveTheNativeVoteInPlace()
    {
        // With idle exclusion off and no delay, only Bjorn's unknown state stands between Astrid's
        // bed and a skipped night.
        using var world = Night("[AFKNightWatch]\nRequiredSleepingPercent = 50\nRequireMoreThanPercent = false\nSleepDelaySeconds = 0\nExcludeAFKFromSleep = false\n");
        var (a, b) = (Player(world, "Astrid"), Player(world, "Bjorn", known: false));
        int night = EnvMan.instance.GetDay();
        Bed(a);
        world.Run(5);
        Assert.False(Game.instance.IsSleeping()); // 1 of 2 would do, but Bjorn's data is unknown
        Bed(b);
        Assert.True(world.RunUntil(() => Morning(night), 5));
    }

    [Fact]
    public void QuorumRulesCountIdleSleepersAndNeverAskForMoreThanEveryone()
    {
        // The third argument asks for strictly more: 4 at 50% then needs 3, and 2 without it. 4 at
        // 100% strict is held at 4, everyone. 3 at 50% strict needs more than 1.5, so 2.
        Assert.Equal((3, 2, 4, 2), (AFKNightWatchSleepQuorumRules.Required(4, 50, true), AFKNightWatchSleepQuorumRules.Required(4, 50, false),
            AFKNightWatchSleepQuorumRules.Required(4, 100, true), AFKNightWatchSleepQuorumRules.Required(3, 50, true)));
        // Even a zero percent asks for one sleeper.
        Assert.Equal(1, AFKNightWatchSleepQuorumRules.Required(3, 0, false));
        PlayerActivityView View(bool idle, bool bed, bool alive = true) => new() { Known = true, Alive = alive, Idle = idle, InBed = bed };
        var vote = AFKNightWatchSleepQuorumRules.Evaluate([View(true, true), View(true, false), View(false, false), View(false, true, alive: false)], 50, false, true);
        // The views are idle in bed, idle up, active up, and dead in bed. Only the idle player out
        // of bed is excluded, leaving 3 participants with 1 sleeper; 50% of 3 is 1.5, rounded up
        // to 2, so the vote fails.
        Assert.Equal((3, 1, 1, 2), (vote.Participants, vote.Sleepers, vote.ExcludedIdle, vote.Required));
        Assert.False(vote.Met);
        // The delay keeps state between calls: the quorum at 10 starts the wait, and the call
        // without quorum at 12 drops it.
        var delay = new AFKNightWatchSleepDelay();
        Assert.False(delay.Allow(10, true, false, 5));
        Assert.False(delay.Allow(12, false, false, 5));
        Assert.False(delay.Allow(14, true, false, 5)); // the lost quorum restarted the wait
        // 19 is 5 s after the restart at 14, so the wait is over; with the third argument true, a
        // fresh delay allows at once.
        Assert.True(delay.Allow(19, true, false, 5));
        Assert.True(new AFKNightWatchSleepDelay().Allow(1, true, true, 5));
    }
}
