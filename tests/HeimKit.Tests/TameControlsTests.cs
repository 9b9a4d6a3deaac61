/*
 * Drives the host side of TameControls through its wire messages on a test server. Peer plays a
 * game client: it sends TameControlsWire packets to the host channel and keeps every decoded
 * reply. It also counts empty answers to the gameplay probe and, as owner of a tame, toggles its
 * follow name when a Command arrives. The tests cover the hello and policy handshake, switching
 * the module off, the pet request, and attack orders with their group limit and cancel. They also
 * check that foreign, stale or repeated requests are dropped.
 */
using HeimKit.Features.TameControls;
using UnityEngine;

namespace HeimKit.Tests;

public class TameControlsTests
{
    /// <summary>Joins the module as GameplayModules does; one frame makes the ground.</summary>
    static void Start(TestWorld world)
    {
        world.StartCore((host, config, log, players) => host.Register(() => new TameControls(config, log, players), "TameControls", true));
        world.Frame();
    }

    /// <summary>
    /// Writes through BoxedValue so one helper serves settings of any type; it is used inside
    /// Host.Reapply.
    /// </summary>
    static void Set(TestWorld world, string key, object value) => world.Config["TameControls", key].BoxedValue = value;

    /// <summary>A wild foe (the tames, Boar and Wolf, are the game's).</summary>
    static void Prefabs()
    {
        var foe = ZNetScene.CreatePrefab("Greydwarf", typeof(CapsuleCollider), typeof(Humanoid), typeof(MonsterAI));
        foe.GetComponent<Humanoid>().m_health = 1000f;
        ZNetScene.instance.AddPrefab(foe);
    }

    /// <summary>A point on the ground.</summary>
    static Vector3 Ground(float x, float z) => new(x, ZoneSystem.instance.GetGroundHeight(new Vector3(x, 0, z)), z);

    /// <summary>
    /// The follow name is written only when given, so an unset record reads as empty.
    /// </summary>
    static ZDO Creature(string prefab, Vector3 position, bool tamed = true, string follow = "")
    {
        var zdo = ZDOMan.instance.CreateNewZDO(position, prefab.GetStableHashCode());
        zdo.Persistent = true;
        zdo.Set(ZDOVars.s_tamed, tamed);
        if (follow.Length > 0) zdo.Set(ZDOVars.s_follow, follow);
        return zdo;
    }

    /// <summary>The game client's side as the tests need it: tame messages both ways, the host probe, and the owner's handling of the game's Command.</summary>
    sealed class Peer
    {
        public readonly LoopbackClient Client;
        public readonly List<TameControlsWire> Replies = [];
        /// <summary>
        /// Counts empty packages on the host channel, which the host sends in answer to a probe.
        /// </summary>
        public int HostAnswers;

        public Peer(TestWorld world, string name, Vector3 position)
        {
            Client = world.Join(name, position);
            Client.Rpc.Register<ZPackage>(TameControlsWire.ToClient, (_, p) => { if (TameControlsWire.Read(p, out var m)) Replies.Add(m); });
            Client.Rpc.Register<ZPackage>("HeimKit_GameplayHost1", (_, p) => { if (p.Size() == 0) HostAnswers++; });
            // The owner's copy of a tame follows the commanding player, or stops following him.
            Client.RoutedRpc.m_objectRpcHandler = data =>
            {
                // Only the Command order is handled, and the ZDOID is read from a new package over
                // the parameter bytes. Nothing changes unless this client owns the animal and the
                // player's name is known. A repeat toward the same player clears the follow.
                if (data.m_methodHash != "Command".GetStableHashCode()) return;
                var animal = Client.GetZDO(data.m_targetZDO);
                string player = Client.GetZDO(new ZPackage(data.m_parameters.GetArray()).ReadZDOID())?.GetString(ZDOVars.s_playerName) ?? "";
                if (animal != null && animal.IsOwner() && player.Length > 0)
                    animal.Set(ZDOVars.s_follow, animal.GetString(ZDOVars.s_follow) == player ? "" : player);
            };
        }

        /// <summary>
        /// The actor defaults to this player's character; expiry is absolute server time plus the
        /// given seconds, 5 by default.
        /// </summary>
        public void Send(TameMessage kind, int number = 0, ZDOID animal = default, ZDOID target = default, int value = 0,
            ZDOID? actor = null, double expires = 5) =>
            Client.Rpc.Invoke(TameControlsWire.ToHost, new TameControlsWire(kind, number, actor ?? Client.CharacterID, animal, target, value,
                ZNet.instance.GetTimeSeconds() + expires).Pack());

        public void Probe() => Client.Rpc.Invoke("HeimKit_GameplayProbe1", new ZPackage());

        public bool Got(TameMessage kind, Func<TameControlsWire, bool>? match = null) => Replies.Exists(m => m.Kind == kind && (match == null || match(m)));

        /// <summary>Says hello and waits for the host's policy.</summary>
        public void Hello(TestWorld world)
        {
            // Resends the hello, which asks for directed-attack defense with value 1, once a
            // second until a Policy reply arrives.
            Assert.True(world.RunUntil(() => { if (!Got(TameMessage.Policy)) Send(TameMessage.Hello, 1, value: 1); world.Run(1); return Got(TameMessage.Policy); }));
        }
    }

    [Fact]
    public void HelloIsAnsweredWithPolicyAndDefenseAndSwitchedOffRefusesRequests()
    {
        using var world = new TestWorld();
        Prefabs();
        Start(world);
        var peer = new Peer(world, "Astrid", Ground(10, 10));
        var boar = Creature("Boar", Ground(12, 10));
        // Probes until the host answers, so the host channel is up before the hello.
        Assert.True(world.RunUntil(() => { peer.Probe(); world.Run(0.5f); return peer.HostAnswers > 0; }));
        peer.Hello(world);
        Assert.True(peer.Got(TameMessage.Policy, m => m.Value == 3));
        Assert.True(peer.Got(TameMessage.DefensePreference, m => m.Actor.IsNone() && m.Value == 0));
        // His hello asked for directed-attack defense: every capable client hears of it.
        Assert.True(world.RunUntil(() => peer.Got(TameMessage.DefensePreference, m => m.Actor == peer.Client.CharacterID && m.Value == 1)));

        // Switching the module off must broadcast Policy 0. The test then waits for the client to
        // own the boar, so that a Command would have reached it.
        Assert.True(world.Host.Reapply("TameControls", () => Set(world, "Enabled", false)));
        Assert.True(world.RunUntil(() => peer.Got(TameMessage.Policy, m => m.Value == 0)));
        Assert.True(world.RunUntil(() => peer.Client.GetZDO(boar.m_uid)?.IsOwner() == true));
        // Earlier replies are cleared and the answer count is kept, so only responses after the
        // switch-off count.
        peer.Replies.Clear(); int answers = peer.HostAnswers;
        peer.Send(TameMessage.Hello, 1, value: 1); peer.Send(TameMessage.PetRequest, 1, boar.m_uid); peer.Probe();
        world.Run(6);
        Assert.Empty(peer.Replies);
        Assert.Equal((answers, ""), (peer.HostAnswers, boar.GetString(ZDOVars.s_follow)));
    }

    [Fact]
    public void PetRequestTogglesFollowAndIsConfirmed()
    {
        using var world = new TestWorld();
        Prefabs();
        Start(world);
        var peer = new Peer(world, "Astrid", Ground(10, 10));
        var boar = Creature("Boar", Ground(12, 10));
        // The client must own the boar, since only the owner's copy applies the Command.
        Assert.True(world.RunUntil(() => peer.Client.GetZDO(boar.m_uid)?.IsOwner() == true));
        peer.Hello(world);

        // Request 1 sets the follow and is confirmed with value 1; request 2, a new number, clears
        // it and is confirmed with value 0.
        peer.Send(TameMessage.PetRequest, 1, boar.m_uid);
        Assert.True(world.RunUntil(() => peer.Got(TameMessage.PetRequest, m => m.Animal == boar.m_uid && m.Value == 1)));
        Assert.Equal("Astrid", boar.GetString(ZDOVars.s_follow));

        world.Run(1);
        peer.Send(TameMessage.PetRequest, 2, boar.m_uid);
        Assert.True(world.RunUntil(() => peer.Got(TameMessage.PetRequest, m => m.Animal == boar.m_uid && m.Value == 0)));
        Assert.Equal("", boar.GetString(ZDOVars.s_follow));
    }

    [Fact]
    public void AttackSendsFollowersAtTheFoeUpToTheGroupLimitAndCancelEndsIt()
    {
        using var world = new TestWorld();
        Prefabs();
        Start(world);
        var peer = new Peer(world, "Astrid", Ground(10, 10));
        // Nine following wolves at 2 to 10 m, a tame that follows somebody else, and a foe.
        var wolves = Enumerable.Range(1, 9).Select(i => Creature("Wolf", Ground(10 + i, 12), follow: "Astrid")).ToList();
        var stranger = Creature("Wolf", Ground(10, 8), follow: "Bjorn");
        var foe = Creature("Greydwarf", Ground(10, 30), tamed: false);
        // Every wolf must be owned by the client, whose copy carries out the orders.
        Assert.True(world.RunUntil(() => wolves.All(w => w.GetOwner() == peer.Client.UID)));
        peer.Hello(world);

        peer.Send(TameMessage.Designate, 1, target: foe.m_uid);
        // Nine wolves follow but only eight are assigned; the extra second shows that no ninth
        // assignment arrives.
        Assert.True(world.RunUntil(() => peer.Replies.Count(m => m.Kind == TameMessage.Assign) == 8));
        world.Run(1);
        var assigned = peer.Replies.Where(m => m.Kind == TameMessage.Assign).ToList();
        Assert.Equal(8, assigned.Count);
        Assert.All(assigned, m => Assert.Equal((1, foe.m_uid), (m.Number, m.Target)));
        // The nearest eight, each once.
        Assert.Equal(wolves.Take(8).Select(w => w.m_uid).ToHashSet(), assigned.Select(m => m.Animal).ToHashSet());

        // Accepting all eight assignments ends order 1 with Result value 2.
        foreach (var m in assigned) peer.Send(TameMessage.OwnerAccepted, 1, m.Animal);
        Assert.True(world.RunUntil(() => peer.Got(TameMessage.Result, m => m.Number == 1 && m.Value == 2)));

        // A second press cancels: the owner is told to recall each wolf, and his recalls end the order.
        peer.Send(TameMessage.Cancel, 1);
        Assert.True(world.RunUntil(() => peer.Replies.Count(m => m.Kind == TameMessage.Recall) == 8));
        foreach (var m in assigned) peer.Send(TameMessage.OwnerSkipped, 1, m.Animal);
        Assert.True(world.RunUntil(() => peer.Got(TameMessage.Result, m => m.Number == 1 && m.Value == 1)));
        // The wolf that follows Bjorn is never touched.
        Assert.Equal("Bjorn", stranger.GetString(ZDOVars.s_follow));
    }

    [Fact]
    public void ForeignStaleAndFarFutureRequestsAreIgnoredAndAnotherPlayersTameIsRefused()
    {
        using var world = new TestWorld();
        Prefabs();
        Start(world);
        var peer = new Peer(world, "Astrid", Ground(10, 10));
        var boar = Creature("Boar", Ground(12, 10));
        var taken = Creature("Boar", Ground(10, 12), follow: "Bjorn");
        Assert.True(world.RunUntil(() => peer.Client.GetZDO(boar.m_uid)?.IsOwner() == true));
        peer.Hello(world);

        // Not for his own character, or valid for more than 10 s: ignored.
        peer.Send(TameMessage.PetRequest, 1, boar.m_uid, actor: taken.m_uid);
        peer.Send(TameMessage.PetRequest, 2, boar.m_uid, expires: 20);
        world.Run(6);
        Assert.False(peer.Got(TameMessage.PetRequest));
        Assert.Equal("", boar.GetString(ZDOVars.s_follow));

        // The second boar follows Bjorn, so the refusal is logged and sent to the player as a game
        // Message.
        peer.Send(TameMessage.PetRequest, 3, taken.m_uid);
        Assert.True(world.RunUntil(() => world.Logged("This animal has another follower assignment.")));
        Assert.Contains(peer.Client.ReceivedRouted, d => d.m_methodHash == "Message".GetStableHashCode());
        world.Run(1);

        // A fresh number 4 is accepted. Sending 4 again must neither toggle the follow back nor
        // add a second reply.
        peer.Send(TameMessage.PetRequest, 4, boar.m_uid);
        Assert.True(world.RunUntil(() => peer.Got(TameMessage.PetRequest, m => m.Value == 1)));
        // A request number already used is not taken again.
        world.Run(1);
        peer.Send(TameMessage.PetRequest, 4, boar.m_uid);
        world.Run(6);
        Assert.Equal(("Astrid", "Bjorn"), (boar.GetString(ZDOVars.s_follow), taken.GetString(ZDOVars.s_follow)));
        Assert.Single(peer.Replies, m => m.Kind == TameMessage.PetRequest);
    }
}
