/*
 * Exercises StationSupply, which moves items from chests into nearby stations on a test dedicated
 * server. Site registers the item prefabs, writes optional [StationSupply] settings, registers the
 * module and joins one client. Build and Chest then create server-side records, with Chest packing
 * an Inventory into the record's item bytes and Count unpacking those bytes again. Each test lays
 * out stations and chests, runs simulated time and compares queue, fuel, content and item counts.
 * Together they cover chest choice, category filters, capacity limits, wards, roofs, and how open
 * or take-all requests are held or refused while a transfer runs.
 */
using HeimKit.Features.StationSupply;
using UnityEngine;

namespace HeimKit.Tests;

public class StationSupplyTests
{
    /// <summary>
    /// Creator ID stamped on every built piece; the ward test permits exactly this ID.
    /// </summary>
    const long Builder = 4242;

    /// <summary>A dedicated server with the station, chest, ward and item prefabs, StationSupply joined and one player near the origin.</summary>
    sealed class Site : IDisposable
    {
        /// <summary>
        /// Field initialisers run before the constructor body, so the world and its ZNetScene
        /// already exist when Item and the prefab lookups below run.
        /// </summary>
        public readonly TestWorld World = new();
        public LoopbackClient Client = null!;

        public Site(string config = "", bool privateChest = false)
        {
            Item("Wood", 50); Item("Resin", 50);
            Item("TrophyBoar", 20, ItemDrop.ItemData.ItemType.Trophy); Item("AxeBronze", 1, ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Axes);
            // This is set on the shared prefab, so every blackmetal chest built later in this site
            // has this privacy.
            ZNetScene.instance.GetPrefab("piece_chest_blackmetal").GetComponent<Container>().m_privacy = privateChest ? Container.PrivacySetting.Private : Container.PrivacySetting.Public;
            // Settings must be on disk before StartCore creates the module; an empty string writes
            // no file and keeps the defaults.
            if (config.Length != 0) { Directory.CreateDirectory(Path.GetDirectoryName(World.ConfigPath)!); File.WriteAllText(World.ConfigPath, "[StationSupply]\n" + config + "\n"); }
            World.StartCore((host, cfg, log, players) => host.Register(() => new StationSupply(cfg, log, players), "StationSupply", true));
            Client = World.Join("Astrid", new Vector3(3, 0, 3));
            // A game client answers the server's pings.
            Client.RoutedRpc.Register<float>("RPC_Ping", (sender, time) => Client.RoutedRpc.InvokeRoutedRPC(sender, "RPC_Pong", time));
        }

        /// <summary>
        /// The maximum stack size decides how many inventory slots a count fills: for example, 950
        /// Resin at 50 per stack fills 19 slots.
        /// </summary>
        static GameObject Item(string name, int maxStackSize, ItemDrop.ItemData.ItemType type = ItemDrop.ItemData.ItemType.Material, Skills.SkillType skill = Skills.SkillType.None)
        {
            var prefab = ZNetScene.CreatePrefab(name, typeof(ItemDrop));
            var shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_name = name; shared.m_maxStackSize = maxStackSize; shared.m_itemType = type; shared.m_skillType = skill;
            ZNetScene.instance.AddPrefab(prefab);
            return prefab;
        }

        /// <summary>A player-built piece at the position (world-space, no rotation).</summary>
        public ZDO Build(string prefab, Vector3 position, long creator = Builder)
        {
            // The record is made through the server's ZDOMan, so the server owns it at first; the
            // prefab is identified by the stable hash of its name.
            var zdo = ZDOMan.instance.CreateNewZDO(position, prefab.GetStableHashCode());
            zdo.Persistent = true;
            zdo.Set(ZDOVars.s_creator, creator);
            return zdo;
        }

        public ZDO Chest(Vector3 position, string prefab = "piece_chest_wood", params (string Item, int Count)[] items)
        {
            var chest = Build(prefab, position);
            // The inventory is sized like the prefab's container, so items land in the slots a
            // real chest would have. The assert stops a test from asking for more than fits.
            var container = ZNetScene.instance.GetPrefab(prefab).GetComponent<Container>();
            var inventory = new Inventory("chest", container.m_width, container.m_height);
            foreach (var (item, count) in items) Assert.True(inventory.AddItem(ZNetScene.instance.GetPrefab(item), count));
            var package = new ZPackage();
            inventory.Save(package);
            chest.Set(ZDOVars.s_items, package.GetArray());
            return chest;
        }

        public void Dispose() => World.Dispose();
    }

    /// <summary>How many of each item the saved inventory bytes of a record hold.</summary>
    static int Count(ZDO record, string item)
    {
        // A record with no item bytes, such as a station that was never fed, counts as 0.
        var bytes = record.GetByteArray(ZDOVars.s_items, null);
        if (bytes == null) return 0;
        var inventory = new Inventory("read", 16, 32);
        inventory.Load(new ZPackage(bytes));
        return inventory.CountItems(item);
    }

    [Fact]
    public void SmelterIsFedOreAndFuelFromTheNearestPublicChestInRange()
    {
        // Only the blackmetal chest is private here. Distances from the smelter are about 1.87 m
        // for the locked chest, 2.12 m for the wood chest, 3.04 m for the farther one and 5 m for
        // the far one. The nearest chest is private, so the wood chest must be picked.
        using var site = new Site(privateChest: true);
        var smelter = site.Build("smelter", Vector3.zero);
        var chest = site.Chest(new Vector3(1.5f, 0, 1.5f), items: new[] { ("CopperOre", 25), ("Coal", 7) });
        var locked = site.Chest(new Vector3(0.5f, 0, 1.8f), "piece_chest_blackmetal", ("CopperOre", 20), ("Coal", 20));
        var farther = site.Chest(new Vector3(-0.5f, 0, 3f), "piece_chest_wood", ("CopperOre", 20), ("Coal", 20));
        var far = site.Chest(new Vector3(0, 0, 5f), "piece_chest_wood", ("CopperOre", 20), ("Coal", 20));

        // The queue stops at 10, so 25 ore leave 15 in the chest, while all 7 coal become 7 fuel.
        Assert.True(site.World.RunUntil(() => smelter.GetInt(ZDOVars.s_queued) == 10 && smelter.GetFloat(ZDOVars.s_fuel) == 7f, 60));
        Assert.Equal(15, Count(chest, "CopperOre"));
        Assert.Equal(0, Count(chest, "Coal"));
        Assert.Equal("CopperOre", smelter.GetString("item9"));
        Assert.Equal((20, 20), (Count(locked, "CopperOre"), Count(locked, "Coal")));
        foreach (var other in new[] { farther, far }) Assert.Equal((20, 20), (Count(other, "CopperOre"), Count(other, "Coal")));
    }

    [Fact]
    public void ShieldGeneratorIsFueledAndAnEmptyFermenterGetsOneItem()
    {
        using var site = new Site("DebugMode = true\nFermenters = true");
        var shield = site.Build("piece_shieldgenerator", new Vector3(-6, 0, 0));
        // Unlike the other intakes, the generator takes a chest on any side: this one stands between it and its fuel switch.
        var bones = site.Chest(new Vector3(-6, 0, 0.9f), items: new[] { ("Bones", 4) });
        var fermenter = site.Build("fermenter", new Vector3(6, 0, 0));
        // A collider 4 m above the fermenter serves as its roof; without one, an empty fermenter
        // is not fed, as a later test shows.
        var roof = new GameObject("roof"); roof.transform.position = new Vector3(6, 4, 0); roof.AddComponent<BoxCollider>().size = new Vector3(8, 0.2f, 8);
        var mead = site.Chest(new Vector3(6, 0, 2.5f), items: new[] { ("MeadBase", 3) });

        Assert.True(site.World.RunUntil(() => shield.GetFloat(ZDOVars.s_fuel) == 4f && fermenter.GetInt(ZDOVars.s_content) != 0, 60));
        Assert.Equal(0, Count(bones, "Bones"));
        Assert.Equal("MeadBase".GetStableHashCode(), fermenter.GetInt(ZDOVars.s_content));
        // Ten more seconds with two MeadBase still in the chest show that only one item went in,
        // not the whole stack.
        site.World.Run(10);
        Assert.Equal(2, Count(mead, "MeadBase"));
    }

    [Fact]
    public void ObliteratorChestGetsOnlyItemsOfTheEnabledCategories()
    {
        // Only Trophies and FoodAndMead are enabled, so the boar trophy and the mead may move
        // while the ore and the bronze axe must stay.
        using var site = new Site("DebugMode = true\nObliterators = true\nObliteratorCategories = Trophies, FoodAndMead");
        var obliterator = site.Build("incinerator", Vector3.zero);
        var chest = site.Chest(new Vector3(0, 0, 1.5f), items: new[] { ("CopperOre", 5), ("TrophyBoar", 5), ("AxeBronze", 1), ("HoneyMead", 2) });

        Assert.True(site.World.RunUntil(() => Count(obliterator, "TrophyBoar") == 5 && Count(obliterator, "HoneyMead") == 2, 60));
        // The extra 15 s show that nothing else follows once the enabled items are gone.
        site.World.Run(15);
        Assert.Equal((0, 0), (Count(chest, "TrophyBoar"), Count(chest, "HoneyMead")));
        Assert.Equal((5, 1), (Count(chest, "CopperOre"), Count(chest, "AxeBronze")));
        Assert.Equal((0, 0), (Count(obliterator, "CopperOre"), Count(obliterator, "AxeBronze")));
    }

    [Fact]
    public void ChestRequestDuringATransferWaitsForItsEndAndTheChestThenRestsForTheGraceTime()
    {
        using var site = new Site("DebugMode = true");
        var smelter = site.Build("smelter", Vector3.zero);
        var chest = site.Chest(new Vector3(1.5f, 0, 1.5f), items: new[] { ("CopperOre", 25), ("Coal", 30) });
        var delivered = new List<(float At, ZRoutedRpc.RoutedRPCData Call)>();
        // Records each object RPC the client receives, with its time, to check when the chest
        // request is passed on.
        site.Client.RoutedRpc.m_objectRpcHandler = call => delivered.Add((Time.unscaledTime, call));

        // Waits until ten ore have left the chest; the request below then arrives while the server
        // holds the chest.
        Assert.True(site.World.RunUntil(() => Count(chest, "CopperOre") == 15, 30));
        site.Client.InvokeRoutedRPC(chest.GetOwner(), chest.m_uid, "RPC_RequestOpen", site.Client.UID);
        site.World.Run(0.3f);
        // 0.3 s later the request has not been passed on and the server still owns the chest, so
        // the request is being held back.
        Assert.Empty(delivered);
        Assert.Equal(ZDOMan.GetSessionID(), chest.GetOwner());
        Assert.True(site.World.RunUntil(() => delivered.Count != 0, 15));
        var (answered, call) = delivered[0];
        // The delayed call is the original request, with the same method, chest and sender.
        Assert.Equal(("RPC_RequestOpen".GetStableHashCode(), chest.m_uid, site.Client.UID), (call.m_methodHash, call.m_targetZDO, call.m_senderPeerID));

        Assert.True(site.World.RunUntil(() => Count(chest, "Coal") < 30, 30));
        // The chest rests 10 to 14 s after the request was answered before its coal is drawn on.
        Assert.InRange(Time.unscaledTime - answered, 10f, 14f);
    }

    [Fact]
    public void FullStationOrEmptyChestYieldsNoTransfer()
    {
        using var site = new Site();
        var full = site.Build("smelter", Vector3.zero);
        full.Set(ZDOVars.s_queued, 10); full.Set(ZDOVars.s_fuel, 20f);
        var stocked = site.Chest(new Vector3(1.5f, 0, 1.5f), items: new[] { ("CopperOre", 5), ("Coal", 5) });
        var idle = site.Build("smelter", new Vector3(8, 0, 0));
        var empty = site.Chest(new Vector3(9.5f, 0, 1.5f));
        // Captures the bytes and data revisions of all four records; unchanged revisions show that
        // nothing was written, not even identical bytes.
        var before = (stocked.GetByteArray(ZDOVars.s_items, null), stocked.DataRevision, full.DataRevision, empty.DataRevision, idle.DataRevision);

        site.World.Run(20);
        Assert.Equal(before, (stocked.GetByteArray(ZDOVars.s_items, null), stocked.DataRevision, full.DataRevision, empty.DataRevision, idle.DataRevision));
        Assert.DoesNotContain(site.World.Lines, l => l.StartsWith("Warning") || l.StartsWith("Error"));
    }

    [Fact]
    public void ChestBehindTheIntakeOrAboveTheHeightToleranceIsNotUsed()
    {
        using var site = new Site();
        var smelter = site.Build("smelter", Vector3.zero);
        // This chest is 0.9 m along +z, behind the smelter's intake. The high chest is 2 m up,
        // beyond the height tolerance.
        var behind = site.Chest(new Vector3(0, 0, 0.9f), items: new[] { ("CopperOre", 5), ("Coal", 5) });
        var high = site.Chest(new Vector3(0.5f, 2f, 2f), items: new[] { ("CopperOre", 5), ("Coal", 5) });

        site.World.Run(10);
        Assert.Equal((0, 0f), (smelter.GetInt(ZDOVars.s_queued), smelter.GetFloat(ZDOVars.s_fuel)));
        // The same spot 1 m up lies within the tolerance and feeds the smelter 5 ore, while the
        // other two chests keep theirs.
        site.Chest(new Vector3(0.5f, 1f, 2f), items: new[] { ("CopperOre", 5) });
        Assert.True(site.World.RunUntil(() => smelter.GetInt(ZDOVars.s_queued) == 5, 20));
        Assert.Equal((5, 5), (Count(behind, "CopperOre"), Count(high, "CopperOre")));
    }

    [Fact]
    public void WardOfAnotherPlayerBlocksSupplyUnlessItPermitsTheBuilder()
    {
        using var site = new Site();
        var guarded = site.Build("smelter", Vector3.zero);
        site.Chest(new Vector3(1.5f, 0, 1.5f), items: new[] { ("CopperOre", 5) });
        var trusted = site.Build("smelter", new Vector3(24, 0, 0));
        site.Chest(new Vector3(25.5f, 0, 1.5f), items: new[] { ("CopperOre", 5) });
        // The first ward, 3 m from the guarded smelter, permits nobody; the second, 3 m from the
        // trusted one, permits the builder. s_permitted is set to the number of entries written
        // under pu_id0.
        foreach (var (at, permitted) in new[] { (new Vector3(-3, 0, 0), 0L), (new Vector3(27, 0, 0), Builder) })
        {
            var ward = site.Build("guard_stone", at, creator: 777);
            ward.Set(ZDOVars.s_enabled, true);
            ward.Set(ZDOVars.s_permitted, permitted == 0 ? 0 : 1);
            ward.Set("pu_id0", permitted);
        }
        // The player stands between the two sites, about 12.4 m from each smelter.
        TestWorld.Move(site.Client, new Vector3(12, 0, 3));

        Assert.True(site.World.RunUntil(() => trusted.GetInt(ZDOVars.s_queued) == 5, 30));
        site.World.Run(5);
        Assert.Equal(0, guarded.GetInt(ZDOVars.s_queued));
    }

    [Fact]
    public void EmptyFermenterWithoutRoofIsNotFed()
    {
        using var site = new Site("Fermenters = true");
        var fermenter = site.Build("fermenter", Vector3.zero);
        var chest = site.Chest(new Vector3(0, 0, 2.5f), items: new[] { ("MeadBase", 3) });

        // Without the roof collider that the other fermenter test adds, 15 s pass with no
        // transfer.
        site.World.Run(15);
        Assert.Equal(0, fermenter.GetInt(ZDOVars.s_content));
        Assert.Equal(3, Count(chest, "MeadBase"));
    }

    [Fact]
    public void ObliteratorTakesWhatFitsAndAFullOneTakesNothing()
    {
        using var site = new Site("Obliterators = true");
        var obliterator = site.Build("incinerator", Vector3.zero);
        // The obliterator has twenty slots: 19 hold 50 Resin each and the last holds 18 trophies,
        // whose stack size is 20. That leaves room for 2 more trophies.
        var held = new Inventory("held", 5, 4);
        held.AddItem(ZNetScene.instance.GetPrefab("Resin"), 19 * 50);
        held.AddItem(ZNetScene.instance.GetPrefab("TrophyBoar"), 18);
        var package = new ZPackage(); held.Save(package);
        obliterator.Set(ZDOVars.s_items, package.GetArray());
        var chest = site.Chest(new Vector3(0, 0, 1.5f), items: new[] { ("TrophyBoar", 5) });

        // Of the chest's 5 trophies, 2 fit and 3 remain.
        Assert.True(site.World.RunUntil(() => Count(chest, "TrophyBoar") == 3, 40));
        var full = obliterator.GetByteArray(ZDOVars.s_items, null);
        site.World.Run(15);
        Assert.Equal((20, 3), (Count(obliterator, "TrophyBoar"), Count(chest, "TrophyBoar")));
        Assert.Equal(full, obliterator.GetByteArray(ZDOVars.s_items, null));
        var reread = new Inventory("reread", 5, 4);
        reread.Load(new ZPackage(full));
        // Twenty distinct grid positions for twenty stacks mean no two stacks were saved into the
        // same slot.
        Assert.Equal(20, reread.GetAllItems().Select(i => i.m_gridPos).Distinct().Count());
    }

    [Fact]
    public void RequestDuringAStalledDrainIsRefusedWhenTheTransferTimesOut()
    {
        using var site = new Site();
        // This ping handler never answers, unlike the Site's.
        site.Client.RoutedRpc.Register<float>("RPC_Ping", (_, _) => { });
        var delivered = new List<ZRoutedRpc.RoutedRPCData>();
        // Collects the object RPCs sent to the client, such as the take-all response.
        site.Client.RoutedRpc.m_objectRpcHandler = delivered.Add;
        site.Build("smelter", Vector3.zero);
        var chest = site.Chest(new Vector3(1.5f, 0, 1.5f), items: new[] { ("CopperOre", 5) });
        var items = chest.GetByteArray(ZDOVars.s_items, null);

        // Waits for the chest to pass to the client and then back to the server; the request below
        // is sent while the server holds it.
        Assert.True(site.World.RunUntil(() => chest.GetOwner() == site.Client.UID, 20));
        Assert.True(site.World.RunUntil(() => chest.GetOwner() == ZDOMan.GetSessionID(), 20));
        site.Client.InvokeRoutedRPC(chest.GetOwner(), chest.m_uid, "RPC_RequestTakeAll", site.Client.UID);
        Assert.True(site.World.RunUntil(() => delivered.Count != 0, 15));
        Assert.Equal("RPC_TakeAllResponse".GetStableHashCode(), delivered[0].m_methodHash);
        // The response carries false: the take-all is refused, and the chest bytes stay as they
        // were.
        Assert.False(delivered[0].m_parameters.ReadBool());
        Assert.Equal(items, chest.GetByteArray(ZDOVars.s_items, null));
    }
}
