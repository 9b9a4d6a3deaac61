using System.IO.Compression;
using HeimKit.Features.SharedMap;
using HeimKit.Features.SharedMap.Models;
using UnityEngine;

namespace HeimKit.Tests;

public class SharedMapTests
{
    const int Size = 256;

    /// <summary>A server with a minimap of 256 cells of 12 m and the module joined as GameplayModules joins it.</summary>
    static TestWorld Start(string settings = "", Action<TestWorld>? before = null)
    {
        var world = new TestWorld();
        var map = new GameObject("_Minimap").AddComponent<Minimap>();
        map.m_textureSize = Size; map.m_exploreInterval = 0.5f;
        before?.Invoke(world);
        Directory.CreateDirectory(Path.GetDirectoryName(world.ConfigPath)!);
        File.WriteAllText(world.ConfigPath, "[SharedMap]\nTableIntervalSeconds = 1\nSaveIntervalSeconds = 1\n" + settings);
        world.StartCore((host, config, log, players) =>
            host.Register(() => new SharedMap(config, log, players), "SharedMap", true));
        return world;
    }

    static string Store(TestWorld world, string suffix) =>
        Path.Combine(Path.GetDirectoryName(world.ConfigPath)!, "HeimKit", "SharedMap", $"world-{ZNet.instance.GetWorldUID():X16}{suffix}");

    static SharedMapExploration Explored(byte[]? table)
    {
        var exploration = new SharedMapExploration(Size, 12f, 100f, 0.5f);
        SharedMapTableData.ImportValidated(exploration, SharedMapTableData.Decode(Size, table));
        return exploration;
    }

    /// <summary>Joins a player whose character has health (the map samples living characters only).</summary>
    static LoopbackClient Join(TestWorld world, string name, Vector3 position)
    {
        var client = world.Join(name, position);
        client.GetZDO(client.CharacterID).Set(ZDOVars.s_health, 100f);
        return client;
    }

    static ZDO Table(Vector3 position) => ZDOMan.instance.CreateNewZDO(position, "piece_cartographytable".GetStableHashCode());

    [Fact]
    public void ExplorationIsSharedSavedAndLoadedAfterRestart()
    {
        using var world = Start();
        var client = Join(world, "Astrid", new Vector3(300, 10, 300));
        Assert.True(world.RunUntil(() => File.Exists(Store(world, ".map")), 120), "the first-run import did not finish");
        var table = Table(new Vector3(300, 10, 320));
        Assert.True(world.RunUntil(() => Explored(table.GetByteArray(ZDOVars.s_data)).IsExplored(300, 300), 30), string.Join("\n", world.Lines));
        Assert.False(Explored(table.GetByteArray(ZDOVars.s_data)).IsExplored(-600, -600));
        ZDOMan.instance.DestroyZDO(table);
        TestWorld.Move(client, new Vector3(-600, 10, -600));
        world.Run(2);
        var path = Store(world, ".map");
        Assert.Equal("HKSM"u8.ToArray(), File.ReadAllBytes(path).Take(4).ToArray());
        world.Host.Reapply("SharedMap", () => { });
        var second = Table(new Vector3(-600, 10, -620));
        Assert.True(world.RunUntil(() => Explored(second.GetByteArray(ZDOVars.s_data)).IsExplored(300, 300), 30), string.Join("\n", world.Lines));
    }
}
