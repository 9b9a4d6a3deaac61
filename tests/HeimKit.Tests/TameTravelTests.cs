/*
 * Tests TameTravel, which carries a player's tame followers through portals and dungeon doors and
 * takes tame orders given by chat and emote. World starts a test server with optional [TameTravel]
 * settings and hands back the module instance. Join adds a client with a PlayerGame component that
 * stands in for the player's game: it keeps each owned tame's follow target, applies Command
 * orders and walks following animals toward him. The tests speak chat commands, set emotes, walk
 * through portal pairs and dungeon doors, and teleport. They then check the animals' records,
 * positions and owners, and the messages the player received.
 */
using HeimKit.Core.Scheduling;
using HeimKit.Features.TameTravel;
using UnityEngine;

namespace HeimKit.Tests;

public class TameTravelTests
{
    static readonly string[] Adults = { "Wolf", "Boar", "Lox", "Asksvin", "Hen", "Moose" };
    /// <summary>
    /// Animals the player's game simulates: the adult tames plus the summoned skeleton.
    /// </summary>
    static readonly string[] Creatures = Adults.Append("Skeleton_Friendly").ToArray();

    /// <summary>
    /// A dedicated server with the tame and portal prefabs and a path planner, TameTravel joined as
    /// GameplayModules joins it; <paramref name="settings"/> are heimkit.cfg lines of [TameTravel].
    /// </summary>
    static TestWorld World(string settings = "") => World(out _, settings);

    /// <summary>
    /// created is set only when the registered factory runs, so reading it right after StartCore
    /// expects the module to have been built during that call.
    /// </summary>
    static TestWorld World(out TameTravel module, string settings = "")
    {
        TameTravel? created = null;
        var world = new TestWorld();
        // Ground heights come from the world generator, which is set up once with seed 0 if no
        // earlier test has made it.
        if (WorldGenerator.instance == null) WorldGenerator.Initialize(0);
        if (settings.Length > 0) File.WriteAllText(world.ConfigPath, "[TameTravel]\n" + settings + "\n");
        world.StartCore((host, config, log, players) => host.Register(() => created = new TameTravel(config, log, players), "TameTravel", true));
        module = created!;
        return world;
    }

    static Vector3 Ground(float x, float z) => new(x, WorldGenerator.instance.GetHeight(x, z), z);

    /// <summary>
    /// A player's game as the server sees it: it answers pings, and for the tames it owns its AI keeps
    /// the follow target in memory (taken from the record when it gains the animal, toggled by the
    /// Command order), saves it into the record, and moves the animal (a following one toward its player).
    /// </summary>
    sealed class PlayerGame : MonoBehaviour
    {
        public LoopbackClient Client = null!;
        /// <summary>
        /// The follow name that the owner's AI holds for each animal it owns.
        /// </summary>
        readonly Dictionary<ZDOID, string> _follow = new();

        /// <summary>The Command order of the player whose character is given: the tame follows him, or stops following him.</summary>
        public void Command(ZDOID animal, ZDOID character)
        {
            var zdo = Client.GetZDO(animal);
            if (zdo == null || !zdo.IsOwner() || Client.GetZDO(character) is not { } player) return;
            string name = player.GetString(ZDOVars.s_playerName);
            _follow[animal] = Follow(zdo) == name ? "" : name;
            Update();
        }

        /// <summary>
        /// On first sight the record's value is taken and kept. After that the cached name wins and
        /// Update writes it back, so changes made by others are overwritten while this client owns
        /// the animal.
        /// </summary>
        string Follow(ZDO zdo) => _follow.TryGetValue(zdo.m_uid, out var name) ? name : _follow[zdo.m_uid] = zdo.GetString(ZDOVars.s_follow);

        /// <summary>
        /// Unity calls this each frame. Entries for animals the client no longer owns are dropped
        /// first, so regaining an animal rereads its record.
        /// </summary>
        void Update()
        {
            // Iterates over a copy of the keys, since entries are removed during the loop.
            foreach (var id in _follow.Keys.ToList())
                if (Client.GetZDO(id) is not { } zdo || !zdo.IsOwner()) _follow.Remove(id);
            var near = new List<ZDO>();
            Client.ZDOMan.FindSectorObjects(ZoneSystem.GetZone(Client.Position), new SimulationDistance(2, 0), near);
            foreach (var zdo in near)
            {
                if (!zdo.IsOwner() || !Creatures.Any(a => a.GetStableHashCode() == zdo.GetPrefab())) continue;
                if (zdo.GetString(ZDOVars.s_follow) != Follow(zdo)) zdo.Set(ZDOVars.s_follow, Follow(zdo));
                // The owner simulates the animal, so its record changes every frame (it turns while idle).
                zdo.SetRotation(zdo.GetRotation() * Quaternion.Euler(0f, 5f, 0f));
                var offset = Client.Position - zdo.GetPosition();
                offset.y = 0f;
                // A following animal more than 3 m away steps 0.5 m per frame toward the player
                // along the flat direction, placed at the ground height there.
                if (Follow(zdo) == Client.PlayerName && offset.magnitude > 3f) zdo.SetPosition(Ground(zdo.GetPosition().x + offset.normalized.x * 0.5f, zdo.GetPosition().z + offset.normalized.z * 0.5f));
            }
        }
    }

    static LoopbackClient Join(TestWorld world, string name, Vector3 at)
    {
        var client = world.Join(name, at);
        // The player ID is the hash of his name; the summon test expects this value as the
        // skeleton's summoner.
        client.GetZDO(client.CharacterID).Set(ZDOVars.s_playerID, (long)name.GetStableHashCode());
        var game = new GameObject("_Game " + name).AddComponent<PlayerGame>();
        game.Client = client;
        client.RoutedRpc.Register<float>("RPC_Ping", (sender, nonce) => client.InvokeRoutedRPC(sender, "RPC_Pong", nonce));
        client.RoutedRpc.m_objectRpcHandler = data =>
        {
            // The parameters are rewound before the character ZDOID is read.
            if (data.m_methodHash == "Command".GetStableHashCode()) { data.m_parameters.SetPos(0); game.Command(data.m_targetZDO, data.m_parameters.ReadZDOID()); }
        };
        world.Run(1);
        return client;
    }

    /// <summary>
    /// Server-made tame record; the follow name is written only when given.
    /// </summary>
    static ZDO Tame(string prefab, Vector3 at, string follow = "")
    {
        var zdo = ZDOMan.instance.CreateNewZDO(at, prefab.GetStableHashCode());
        zdo.Persistent = true;
        zdo.Set(ZDOVars.s_tamed, true);
        if (follow.Length > 0) zdo.Set(ZDOVars.s_follow, follow);
        return zdo;
    }

    static void Say(LoopbackClient client, string text) =>
        client.InvokeRoutedRPC(ZRoutedRpc.Everybody, "ChatMessage", client.Position, (int)Talker.Type.Normal, client.PlayerName, "1", text);

    /// <summary>The TameTravel messages the player was sent.</summary>
    static List<string> Messages(LoopbackClient client) => client.ReceivedRouted
        .Where(d => d.m_methodHash == "Message".GetStableHashCode())
        .Select(d => { var p = d.m_parameters; p.SetPos(0); p.ReadInt(); return p.ReadString(); }).ToList();

    static bool Told(LoopbackClient client, string text) => Messages(client).Any(m => m.Contains(text));

    /// <summary>
    /// The emote ID rises with each call, so the same emote twice still counts as a new one.
    /// </summary>
    static void Emote(LoopbackClient client, string emote)
    {
        var character = client.GetZDO(client.CharacterID);
        character.Set(ZDOVars.s_emote, emote);
        character.Set(ZDOVars.s_emoteID, character.GetInt(ZDOVars.s_emoteID) + 1);
    }

    /// <summary>
    /// The log and the player's messages together, shown when an assert fails.
    /// </summary>
    static string Dump(TestWorld world, LoopbackClient client) => string.Join("\n", world.Lines.Concat(Messages(client)));

    [Fact]
    public void ChatCommandsAndEmotesFollowStayAndWait()
    {
        using var world = World();
        var client = Join(world, "Astrid", Ground(10, 10));
        var wolf = Tame("Wolf", Ground(13, 10));
        world.Run(2);

        Say(client, "!tame");
        Assert.True(world.RunUntil(() => Told(client, "!follow: follow. !stay: stop/cancel."), 5), Dump(world, client));
        world.Run(1.2f);
        Say(client, "!follow");
        Assert.True(world.RunUntil(() => wolf.GetString(ZDOVars.s_follow) == "Astrid" && Told(client, "Wolf is following"), 10), Dump(world, client));
        world.Run(1.2f);
        Say(client, "!stay");
        Assert.True(world.RunUntil(() => Told(client, "Wolf is staying"), 15), Dump(world, client));
        Assert.Equal("", wolf.GetString(ZDOVars.s_follow));
        Assert.True(world.Logged("Cleared native following for Astrid."));

        // Before each comehere emote the player stands 5 m from the wolf.
        TestWorld.Move(client, Ground(wolf.GetPosition().x - 5f, wolf.GetPosition().z));
        world.Run(1.2f);
        Emote(client, "comehere");
        // Messages stay in the received list, so counts rise: the second following message belongs
        // to the emote.
        Assert.True(world.RunUntil(() => wolf.GetString(ZDOVars.s_follow) == "Astrid" && Messages(client).Count(m => m.Contains("Wolf is following")) == 2, 10), Dump(world, client));
        world.Run(1.2f);
        Say(client, "!wait");
        // Wait clears the follow too, but allows one nearby portal trip.
        Assert.True(world.RunUntil(() => Told(client, "Wolf is waiting; one nearby portal trip authorized."), 15), Dump(world, client));
        Assert.Equal("", wolf.GetString(ZDOVars.s_follow));

        world.Run(1.2f);
        // nonono counts as stay and wave as wait, each checked by the next count of the matching
        // message.
        Emote(client, "nonono");
        Assert.True(world.RunUntil(() => Messages(client).Count(m => m.Contains("Wolf is staying")) == 2, 15), Dump(world, client));
        TestWorld.Move(client, Ground(wolf.GetPosition().x - 5f, wolf.GetPosition().z));
        world.Run(1.2f);
        Emote(client, "comehere");
        Assert.True(world.RunUntil(() => Messages(client).Count(m => m.Contains("Wolf is following")) == 3, 10), Dump(world, client));
        world.Run(1.2f);
        Emote(client, "wave");
        Assert.True(world.RunUntil(() => Messages(client).Count(m => m.Contains("Wolf is waiting")) == 2, 15), Dump(world, client));
    }

    /// <summary>A player-built portal pair linked both ways under one tag: the source facing +z, the destination facing -x.</summary>
    static (ZDO Source, ZDO Destination) Portals(Vector3 source, Vector3 destination)
    {
        // Both portals are made by the server, stamped with creator 1 and tagged home. The
        // destination is turned -90 degrees about y, so it faces -x.
        var a = ZDOMan.instance.CreateNewZDO(source, "portal_wood".GetStableHashCode());
        var b = ZDOMan.instance.CreateNewZDO(destination, "portal_wood".GetStableHashCode());
        b.SetRotation(Quaternion.Euler(0f, -90f, 0f));
        foreach (var portal in new[] { a, b })
        {
            portal.Persistent = true;
            portal.Set(ZDOVars.s_creator, 1L);
            portal.Set(ZDOVars.s_tag, "home");
        }
        a.SetConnection(ZDOExtraData.ConnectionType.Portal, b.m_uid);
        b.SetConnection(ZDOExtraData.ConnectionType.Portal, a.m_uid);
        return (a, b);
    }

    /// <summary>The player walks in steps of a metre from one point to another.</summary>
    static void Walk(TestWorld world, LoopbackClient client, Vector3 from, Vector3 to)
    {
        // One step per metre, rounded up, with both ends included: a 6 m walk on level ground
        // visits 7 points over 1.4 s.
        var steps = Mathf.CeilToInt(Vector3.Distance(from, to));
        for (var i = 0; i <= steps; i++)
        {
            var p = Vector3.Lerp(from, to, i / (float)steps);
            TestWorld.Move(client, Ground(p.x, p.z));
            world.Run(0.2f);
        }
    }

    /// <summary>
    /// One metre in front of the portal and one up; for the destination turned -90 degrees, that is
    /// 1 m toward -x.
    /// </summary>
    static Vector3 Exit(ZDO destination) => destination.GetPosition() + destination.GetRotation() * Vector3.forward + Vector3.up;

    [Fact]
    public void ANativeCommandToACommandableTameIsMirroredAsAFollowOrder()
    {
        using var world = World();
        // Bjorn owns the wolf. Astrid's Command goes through the server to Bjorn's game, and the
        // module is expected to mirror it as a follow order for Astrid and tell her.
        var owner = Join(world, "Bjorn", Ground(10, 10));
        var wolf = Tame("Wolf", Ground(12, 10));
        Assert.True(world.RunUntil(() => wolf.GetOwner() == owner.UID, 10));
        var commander = Join(world, "Astrid", Ground(16, 10));
        // Astrid uses the wolf: the game sends the Command to its owner's game, through the server.
        commander.InvokeRoutedRPC(owner.UID, wolf.m_uid, "Command", commander.CharacterID, true);
        Assert.True(world.RunUntil(() => wolf.GetString(ZDOVars.s_follow) == "Astrid" && Told(commander, "Wolf is following"), 10), Dump(world, commander));
    }

    [Fact]
    public void PortalTravelBringsFollowingTamesToTheExit()
    {
        using var world = World();
        var client = Join(world, "Astrid", Ground(16, 4));
        var wolf = Tame("Wolf", Ground(19, 4));
        var boar = Tame("Boar", Ground(12, 4));
        var (_, destination) = Portals(Ground(16, 10), Ground(80, 40));
        world.Run(2);
        Say(client, "!follow");
        Assert.True(world.RunUntil(() => Told(client, "Wolf is following"), 10), Dump(world, client));
        // The boar is told to wait: it comes along for one portal trip and then stays.
        TestWorld.Move(client, Ground(12.6f, 4));
        world.Run(1.2f);
        Say(client, "!follow");
        Assert.True(world.RunUntil(() => Told(client, "Boar is following"), 10), Dump(world, client));
        world.Run(1.2f);
        Say(client, "!wait");
        Assert.True(world.RunUntil(() => Told(client, "Boar is waiting"), 15), Dump(world, client));

        // Walking from z 5 to 11 crosses the source portal at z 10.
        Walk(world, client, Ground(16, 5), Ground(16, 11));
        Assert.True(world.RunUntil(() => Told(client, "Portal trip detected"), 5), Dump(world, client));
        world.Run(2.5f);
        // After the trip starts, the player appears at the destination exit.
        TestWorld.Move(client, Exit(destination));
        // The arrival count covers both animals, the waiting boar included.
        Assert.True(world.RunUntil(() => Told(client, "Portal arrival confirmed for 2 animal(s)."), 40), Dump(world, client));
        Assert.True(Vector3.Distance(wolf.GetPosition(), Exit(destination)) < 16f);
        Assert.True(Vector3.Distance(boar.GetPosition(), Exit(destination)) < 16f);
        // Handed to the player; the wolf follows him again, the boar stays where it landed.
        Assert.Equal(client.UID, boar.GetOwner());
        Assert.Equal("Astrid", wolf.GetString(ZDOVars.s_follow));
        Assert.True(HeimKit.Core.Native.TameOrders.TravelFollower(wolf.m_uid, client.CharacterID));
        Assert.Equal("", boar.GetString(ZDOVars.s_follow));
        Assert.True(boar.GetBool(ZDOVars.s_patrol));
    }

    [Fact]
    public void ServerFollowerStopsAtTheStopDistanceAndResumesBeyondTheResumeDistance()
    {
        using var world = World();
        var client = Join(world, "Astrid", Ground(10, 10));
        var wolf = Tame("Wolf", Ground(13, 10));
        world.Run(2);
        Say(client, "!follow");
        // The message gives the spacing: stop at 4 m, resume past 5 m. The server owns the wolf,
        // so the server's follower moves it.
        Assert.True(world.RunUntil(() => Told(client, "Follow spacing active: stop 4.0m, resume 5.0m."), 10), Dump(world, client));
        Assert.Equal(ZDOMan.GetSessionID(), wolf.GetOwner());
        float Distance() => Utils.DistanceXZ(wolf.GetPosition(), client.Position);

        // Beyond the resume distance the server's animal walks up to the stop distance and halts there.
        TestWorld.Move(client, Ground(25, 10));
        Assert.True(world.RunUntil(() => Distance() <= 4f, 20), "distance " + Distance());
        world.Run(2);
        Assert.InRange(Distance(), 3f, 4f);
        // Within the resume distance a stopped animal stays put; beyond it, it follows again.
        var rest = wolf.GetPosition();
        // A 0.8 m step keeps the wolf at most about 4.8 m away, under the resume distance, so it
        // must not move. The 4 m step after it puts the wolf 7 m or more away.
        TestWorld.Move(client, Ground(client.Position.x + 0.8f, 10));
        world.Run(2);
        Assert.True(Vector3.Distance(rest, wolf.GetPosition()) < 0.05f);
        TestWorld.Move(client, Ground(client.Position.x + 4f, 10));
        Assert.True(world.RunUntil(() => Vector3.Distance(rest, wolf.GetPosition()) > 1f && Distance() <= 4f, 20), "distance " + Distance());
    }

    [Fact]
    public void FollowingSavedByAnEarlierSessionIsClearedWhenTheWorldLoads()
    {
        // An earlier run saved the world while its tames followed and was then killed: nothing ran after the save.
        string root;
        ZDOID stale, current;
        using (var earlier = new TestWorld())
        {
            root = earlier.Root;
            // The wolf's session key names another run and the boar's names the current one, so
            // only the wolf counts as stale.
            var wolf = Tame("Wolf", new Vector3(13, 10, 10), "Bjorn");
            wolf.Set(TameTravelFollowState.OwnerKey, "Bjorn");
            wolf.Set(TameTravelFollowState.SessionKey, "an earlier session");
            var boar = Tame("Boar", new Vector3(14, 10, 10), "Bjorn");
            boar.Set(TameTravelFollowState.OwnerKey, "Bjorn");
            boar.Set(TameTravelFollowState.SessionKey, TameTravelFollowState.Session);
            (stale, current) = (wolf.m_uid, boar.m_uid);
            // The world is saved so the next world loads these records from disk.
            earlier.Net.SaveWorld(true);
        }
        // The next start as the loader and the game make it: the plug-in first, the world loaded, then the modules.
        using var world = new TestWorld(start: false, root: root);
        world.StartPlugin();
        world.StartServer();
        world.Run(1);
        var record = ZDOMan.instance.GetZDO(stale);
        Assert.Equal("", record.GetString(ZDOVars.s_follow));
        // The stale wolf loses its follow and is set to patrol; the boar keeps Bjorn.
        Assert.True(record.GetBool(ZDOVars.s_patrol));
        Assert.Equal("Bjorn", ZDOMan.instance.GetZDO(current).GetString(ZDOVars.s_follow));
        Assert.True(world.Logged("Cleared stale following on 1 animal(s) loaded from disk."), string.Join("\n", world.Lines));
    }

    [Fact]
    public void CompetingOrAdminTeleportCancelsTheTrip()
    {
        using var world = World();
        var client = Join(world, "Astrid", Ground(16, 4));
        var admin = Join(world, "Bjorn", Ground(30, 4));
        var wolf = Tame("Wolf", Ground(19, 4));
        var (_, destination) = Portals(Ground(16, 10), Ground(80, 40));
        world.Run(2);
        Say(client, "!follow");
        Assert.True(world.RunUntil(() => Told(client, "Wolf is following"), 10), Dump(world, client));

        Walk(world, client, Ground(16, 5), Ground(16, 11));
        Assert.True(world.RunUntil(() => Told(client, "Portal trip detected"), 5), Dump(world, client));
        // While the trip runs, the wolf is reported busy to the tame commands.
        Assert.True(TameTravelTestHooks.Busy(wolf));
        // An admin teleport of the traveller during the trip must end it before any animal moves.
        // The wolf therefore stays within 8 m of its start and keeps following.
        admin.InvokeRoutedRPC(client.UID, "RPC_TeleportPlayer", Ground(200, 200), Quaternion.identity, true);
        Assert.True(world.RunUntil(() => Told(client, "Portal attempt ended before animal relocation."), 5), Dump(world, client));
        Assert.False(TameTravelTestHooks.Busy(wolf));
        TestWorld.Move(client, Exit(destination));
        world.Run(5);
        Assert.True(Vector3.Distance(wolf.GetPosition(), Ground(16, 4)) < 8f);
        Assert.Equal("Astrid", wolf.GetString(ZDOVars.s_follow));

        // A teleport aimed at the traveller's character ends a new trip the same way.
        Walk(world, client, Ground(16, 5), Ground(16, 11));
        Assert.True(world.RunUntil(() => Messages(client).Count(m => m.Contains("Portal trip detected")) == 2, 10), Dump(world, client));
        // RPC_TeleportTo targets the character's record rather than the player.
        admin.InvokeRoutedRPC(client.UID, client.CharacterID, "RPC_TeleportTo", Ground(200, 200), Quaternion.identity, true);
        Assert.True(world.RunUntil(() => Messages(client).Count(m => m.Contains("Portal attempt ended")) == 2, 5), Dump(world, client));
    }

    [Fact]
    public void SettingsPanelSwitchesAndTripLimitApply()
    {
        using var world = World(out var module);
        // Labels and their order are checked, since the test picks switches by index: 0 is Enabled
        // and 3 is Follow spacing.
        var switches = ((IModuleSwitches)module).Switches;
        Assert.Equal(new[] { "Enabled", "Debug logging", "Dead Raiser summon travel", "Follow spacing" }, switches.Select(s => s.Label));
        var limit = ((IModuleNumericSettings)module).NumericSettings.Single();
        Assert.Equal("Maximum tames per portal trip", limit.Label);
        // Box turns 1 into the entry's value type, allowing at most one tame per trip.
        limit.Entry.BoxedValue = limit.Box(1);
        var spacing = switches[3];
        // Reapply is given the changed switch. With spacing off, no spacing message appears and
        // the first wolf's record passes to the client.
        Assert.True(world.Host.Reapply("TameTravel", () => spacing.Entry.Value = false, spacing));

        var client = Join(world, "Astrid", Ground(16, 4));
        var first = Tame("Wolf", Ground(19, 4));
        // The second wolf stands 0.6 m from where the player gives the second order.
        var second = Tame("Wolf", Ground(12, 2));
        var (_, destination) = Portals(Ground(16, 10), Ground(80, 40));
        world.Run(2);
        Say(client, "!follow");
        Assert.True(world.RunUntil(() => Told(client, "Wolf is following"), 10), Dump(world, client));
        TestWorld.Move(client, Ground(12.6f, 2));
        world.Run(1.2f);
        Say(client, "!follow");
        Assert.True(world.RunUntil(() => Messages(client).Count(m => m.Contains("Wolf is following")) == 2, 10), Dump(world, client));
        Assert.DoesNotContain(Messages(client), m => m.Contains("Follow spacing active"));
        Assert.Equal(client.UID, first.GetOwner());

        Walk(world, client, Ground(16, 5), Ground(16, 11));
        Assert.True(world.RunUntil(() => Told(client, "Portal trip detected"), 5), Dump(world, client));
        world.Run(2.5f);
        TestWorld.Move(client, Exit(destination));
        Assert.True(world.RunUntil(() => Told(client, "Portal arrival confirmed for 1 animal(s)."), 40), Dump(world, client));
        Assert.Single(new[] { first, second }, w => Vector3.Distance(w.GetPosition(), Exit(destination)) < 16f);

        var enabled = switches[0];
        // Switching the module off clears the busy hook it hands to TameOrders.
        Assert.True(world.Host.Reapply("TameTravel", () => enabled.Entry.Value = false, enabled));
        world.Run(1);
        Assert.False(module.IsActive);
        Assert.Null(HeimKit.Core.Native.TameOrders.TravelBusy);
    }

    [Fact]
    public void SummonedSkeletonTravelsThroughAPortal()
    {
        using var world = World("DebugMode = true");
        var client = Join(world, "Astrid", Ground(16, 4));
        var (_, destination) = Portals(Ground(16, 10), Ground(80, 40));
        // The player's staff summons a skeleton: his game makes its record, following him.
        var skeleton = client.CreateZDO(Ground(18, 4), "Skeleton_Friendly".GetStableHashCode());
        skeleton.Persistent = true;
        skeleton.Set(ZDOVars.s_maxInstances, 3);
        skeleton.Set(ZDOVars.s_tamed, true);
        skeleton.Set(ZDOVars.s_follow, "Astrid");
        world.Run(2);
        var record = ZDOMan.instance.GetZDO(skeleton.m_uid);
        // The server copy carries the summoner as the player ID that Join set, the hash of Astrid.
        Assert.Equal((long)"Astrid".GetStableHashCode(), record.GetLong(TameTravelSummons.Summoner));

        Walk(world, client, Ground(16, 5), Ground(16, 11));
        Assert.True(world.RunUntil(() => world.Logged("Reserved 1 follower(s) for Astrid"), 5), Dump(world, client));
        world.Run(1);
        TestWorld.Move(client, Exit(destination));
        world.Run(0.5f);
        // After arriving, the player walks 2 m from the exit toward -x.
        Walk(world, client, Exit(destination), Exit(destination) + new Vector3(-2f, 0f, 0f));
        Assert.True(world.RunUntil(() => world.Logged("Relocated 1 follower(s) for Astrid."), 30), Dump(world, client));
        // The skeleton lands within 4 m of him, and its record passes to his client.
        Assert.True(Vector3.Distance(record.GetPosition(), client.Position) < 4f);
        Assert.Equal(client.UID, record.GetOwner());
    }

    /// <summary>
    /// A generated location with a dungeon doorway: its proxy record (named by s_location) and, built
    /// under the proxy's instance, the outside door and the inside door 5 m up from 5000 m with a floor.
    /// Returns the point where a player arrives inside.
    /// </summary>
    static Vector3 Dungeon(TestWorld world, string location, Vector3 door)
    {
        // The proxy prefab is registered as the zone system's location proxy before its record is
        // made. The test then waits until the scene has an instance to hang the location under.
        var proxyPrefab = ZNetScene.CreatePrefab("LocationProxy", typeof(LocationProxy));
        ZNetScene.instance.AddPrefab(proxyPrefab);
        ZoneSystem.instance.m_locationProxyPrefab = proxyPrefab;
        var proxy = ZDOMan.instance.CreateNewZDO(door, "LocationProxy".GetStableHashCode());
        proxy.Persistent = true;
        proxy.Set(ZDOVars.s_location, location.GetStableHashCode());
        Assert.True(world.RunUntil(() => ZNetScene.instance.FindInstance(proxy) != null, 5));
        var root = new GameObject(location);
        root.AddComponent<Location>();
        root.transform.SetParent(ZNetScene.instance.FindInstance(proxy).transform, false);
        Teleport Door(Vector3 at, Quaternion facing)
        {
            var go = new GameObject("door");
            go.transform.SetParent(root.transform, false);
            go.transform.SetPositionAndRotation(at, facing);
            return go.AddComponent<Teleport>();
        }
        // Inside is the same x, 5 m further along z, at height 5001. The outer door stands 1 m
        // above the given point, turned 180 degrees; the inner one faces +z, and each targets the
        // other.
        var inside = new Vector3(door.x, 5001f, door.z + 5f);
        var outer = Door(door + Vector3.up, Quaternion.Euler(0f, 180f, 0f));
        var inner = Door(inside, Quaternion.identity);
        outer.m_targetPoint = inner;
        inner.m_targetPoint = outer;
        var floor = new GameObject("floor");
        floor.transform.SetParent(root.transform, false);
        // A 1 m thick floor centred at 4999.5 has its top at 5000 and spreads 12 m each way from a
        // point 5 m past the inner door.
        floor.transform.position = new Vector3(inside.x, 4999.5f, inside.z + 5f);
        floor.AddComponent<BoxCollider>().size = new Vector3(24f, 1f, 24f);
        // One metre in front of the inner door and 1 m down, at 5000: standing on the floor.
        return inside + Vector3.forward - Vector3.up;
    }

    [Fact]
    public void BoundTamesFollowThroughADungeonDoorUnlessTheDungeonBarsThem()
    {
        using var world = World("DebugMode = true");
        var client = Join(world, "Astrid", Ground(16, 4));
        var wolf = Tame("Wolf", Ground(19, 4));
        var lox = Tame("Lox", Ground(10, 4));
        world.Run(2);
        Say(client, "!follow");
        Assert.True(world.RunUntil(() => Told(client, "Wolf is following"), 10), Dump(world, client));
        // The lox is ordered from 1.5 m away.
        TestWorld.Move(client, Ground(11.5f, 4));
        world.Run(1.2f);
        Say(client, "!follow");
        Assert.True(world.RunUntil(() => Told(client, "Lox is following"), 10), Dump(world, client));
        var arrival = Dungeon(world, "Mistlands_DvergrBossEntrance1", Ground(14, 10));

        Walk(world, client, client.Position, Ground(14, 8));
        // Only one follower is reserved; the lox is left out at this location.
        Assert.True(world.RunUntil(() => world.Logged("Reserved 1 follower(s) for Astrid"), 5), Dump(world, client));
        world.Run(1);
        // The player arrives inside and walks 2 m toward -x in five steps of 0.5 m.
        for (var step = 0; step <= 4; step++)
        {
            TestWorld.Move(client, arrival + new Vector3(-0.5f * step, 0f, 0f));
            world.Run(0.3f);
        }
        Assert.True(world.RunUntil(() => world.Logged("Relocated 1 follower(s) for Astrid."), 30), Dump(world, client));
        // InInterior tells dungeon space from the surface: the wolf is inside near the arrival
        // point, and the lox is outside.
        Assert.True(Character.InInterior(wolf.GetPosition()) && Vector3.Distance(wolf.GetPosition(), arrival) < 8f);
        Assert.False(Character.InInterior(lox.GetPosition()));
    }

    [Fact]
    public void AnUnlinkedOrDisabledPortalStartsNoTripUntilItCarriesTravellers()
    {
        using var world = World();
        var client = Join(world, "Astrid", Ground(16, 4));
        var wolf = Tame("Wolf", Ground(19, 4));
        var (source, destination) = Portals(Ground(16, 10), Ground(80, 40));
        world.Run(2);
        Say(client, "!follow");
        Assert.True(world.RunUntil(() => Told(client, "Wolf is following"), 10), Dump(world, client));

        // Portals disabled world-wide: crossing starts nothing.
        ZoneSystem.instance.SetGlobalKey(GlobalKeys.NoPortals);
        Walk(world, client, Ground(16, 5), Ground(16, 11));
        world.Run(2);
        Assert.False(Told(client, "Portal trip detected"));
        ZoneSystem.instance.RemoveGlobalKey(GlobalKeys.NoPortals);

        // An unlinked portal is witnessed; the trip starts when its link appears while the player is still near.
        source.SetConnection(ZDOExtraData.ConnectionType.Portal, ZDOID.None);
        Walk(world, client, Ground(16, 8), Ground(16, 11));
        world.Run(1);
        Assert.False(Told(client, "Portal trip detected"));
        Assert.False(TameTravelTestHooks.Busy(wolf));
        source.SetConnection(ZDOExtraData.ConnectionType.Portal, destination.m_uid);
        Walk(world, client, Ground(16, 11), Ground(18, 11));
        Assert.True(world.RunUntil(() => Told(client, "Portal trip detected"), 5), Dump(world, client));
        Assert.True(TameTravelTestHooks.Busy(wolf));
    }
}

/// <summary>
/// The null-conditional call with == true reports false when no hook is set, as after the module is
/// switched off.
/// </summary>
static class TameTravelTestHooks
{
    /// <summary>Whether the tame commands see the animal as busy with travel (the hook TameTravel hands to TameOrders).</summary>
    internal static bool Busy(ZDO animal) => HeimKit.Core.Native.TameOrders.TravelBusy?.Invoke(animal.m_uid) == true;
}
