/*
 * Tests for the SeaSalvage module, which the asserts show gathering item drops that sank in deep
 * water into floating CargoCrate objects and destroying the source drops. Start registers Wood and
 * Stone item prefabs, each with a stack size of 50, before the core starts. DeepSea then finds a
 * sea spot where the server keeps the far drops. Crates and Contents read the resulting crate ZDOs
 * back through an Inventory. The second test checks that the enable switch and HoldNewWork each
 * keep new salvage from starting.
 */
using HeimKit.Core.Scheduling;
using HeimKit.Features.SeaSalvage;
using UnityEngine;

namespace HeimKit.Tests;

public class SeaSalvageTests
{
    static TestWorld Start()
    {
        var world = new TestWorld();
        foreach (var name in new[] { "Wood", "Stone" })
        {
            var prefab = ZNetScene.CreatePrefab(name, typeof(ItemDrop));
            prefab.GetComponent<ItemDrop>().m_itemData.m_shared = new ItemDrop.ItemData.SharedData { m_name = name, m_maxStackSize = 50 };
            ZNetScene.instance.AddPrefab(prefab);
        }
        world.StartCore((host, config, log, players) =>
            host.Register(() => new SeaSalvage(config, log, players), "SeaSalvage", true));
        world.Frame();
        return world;
    }

    /// <summary>
    /// A spot out at sea, past the world's edge, whose sea floor lies below 0 for 130 m eastward. Near simulation
    /// is one zone, so drops over 100 m east of a player there stay the server's (nearer ones are handed to him).
    /// </summary>
    static Vector3 DeepSea(TestWorld world)
    {
        // Searches east in 64 m strides and takes the first x where all 14 samples, taken 10 m
        // apart from 0 to 130 m, lie below 0.
        world.Net.SetSyncedSimulationDistance(new SimulationDistance(1, 2));
        for (float x = 10560; x < 12000; x += 64)
            if (Enumerable.Range(0, 14).All(i => ZoneSystem.instance.GetGroundHeight(new Vector3(x + i * 10, 0, 0)) < 0f)) return new Vector3(x, 0, 0);
        throw new InvalidOperationException("no deep sea");
    }

    static ZDOID Drop(string name, int stack, Vector3 position)
    {
        var prefab = ZNetScene.instance.GetPrefab(name);
        // Clone gives each drop its own item data, and the drop prefab is set on it before
        // DropItem spawns the object.
        var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        return ItemDrop.DropItem(item, stack, position, Quaternion.identity).GetComponent<ZNetView>().GetZDO().m_uid;
    }

    static List<ZDO> Crates()
    {
        var crates = new List<ZDO>();
        // The iterative call fills the list in batches and returns true when it is done; the empty
        // loop body only repeats it.
        for (int index = 0; !ZDOMan.instance.GetAllZDOsWithPrefabIterative("CargoCrate", crates, ref index);) { }
        return crates;
    }

    static List<(string Name, int Stack)> Contents(ZDO crate)
    {
        // A 2 by 2 inventory has four slots, enough for the fullest crate the test expects.
        var inventory = new Inventory("crate", 2, 2);
        inventory.Load(new ZPackage(crate.GetByteArray(ZDOVars.s_items)));
        return inventory.GetAllItems().Select(i => (i.m_shared.m_name, i.m_stack)).ToList();
    }

    [Fact]
    public void SettledSunkenDropsArePackedIntoFloatingCratesAndTheSourcesDestroyed()
    {
        using var world = Start();
        var sea = DeepSea(world);
        world.Join("Astrid", sea + new Vector3(0, 31, 0));
        // Five drops 110 to 112 m east at height 20, all in server-kept water; they must end up as
        // four in one crate and the last Wood 2 in a second crate.
        var sunk = new[] { ("Wood", 7), ("Stone", 3), ("Wood", 50), ("Stone", 1), ("Wood", 2) }
            .Select((d, i) => Drop(d.Item1, d.Item2, sea + new Vector3(110 + i * 0.5f, 20, 0))).ToList();
        // These two drops differ from the sunk ones, one by being 3 m from the player and one by
        // being 125 m out at height 28, and both must survive.
        var beside = Drop("Wood", 4, sea + new Vector3(3, 20, 0));
        var shallow = Drop("Stone", 5, sea + new Vector3(125, 28, 0));

        // Within 90 runs exactly two crates must exist; five more runs let the source drops be
        // destroyed before they are checked.
        Assert.True(world.RunUntil(() => Crates().Count == 2, 90));
        world.Run(5);
        Assert.All(sunk, id => Assert.Null(ZDOMan.instance.GetZDO(id)));
        Assert.NotNull(ZDOMan.instance.GetZDO(beside));
        Assert.NotNull(ZDOMan.instance.GetZDO(shallow));
        // Sorted by slot count so that the crate holding four stacks comes first.
        var crates = Crates().OrderByDescending(c => Contents(c).Count).ToList();
        Assert.Equal([("Wood", 7), ("Stone", 3), ("Wood", 50), ("Stone", 1)], Contents(crates[0]));
        Assert.Equal([("Wood", 2)], Contents(crates[1]));
        // The fuller crate must float at height 30.5.
        Assert.Equal(30.5f, crates[0].GetPosition().y);
        Assert.True(world.Logged("Transferred 4 item drops into floating cargo.") && world.Logged("Transferred one item drop into floating cargo."));
    }

    [Fact]
    public void PanelSwitchAndHeldChangeStopAndStartSalvage()
    {
        using var world = Start();
        var module = world.Host.Modules.Single(m => m.Name == "SeaSalvage");
        var enabled = ((IModuleSwitches)module).Switches[0];
        var sea = DeepSea(world);
        world.Join("Astrid", sea + new Vector3(0, 31, 0));
        // Disabled first, so a drop placed afterwards is still there after 60 runs.
        Assert.True(world.Host.Reapply("SeaSalvage", () => enabled.Entry.Value = false, enabled));
        Assert.False(module.IsActive);
        var drop = Drop("Wood", 7, sea + new Vector3(110, 20, 0));
        world.Run(60);
        Assert.NotNull(ZDOMan.instance.GetZDO(drop));
        Assert.True(world.Host.Reapply("SeaSalvage", () => enabled.Entry.Value = true, enabled));
        // A panel change held for the module keeps new salvage back until it is released.
        var idle = (IModuleIdle)module;
        // With the module enabled again but new work held, it reports Idle and the drop survives
        // 45 runs; releasing the hold lets the drop go into a single crate.
        idle.HoldNewWork(true);
        world.Run(45);
        Assert.True(idle.Idle);
        Assert.NotNull(ZDOMan.instance.GetZDO(drop));
        idle.HoldNewWork(false);
        Assert.True(world.RunUntil(() => ZDOMan.instance.GetZDO(drop) == null, 60));
        Assert.Single(Crates());
    }
}
