// Stand-in for the game's main scene: the object that holds the game's parts (the net scene, zones, the game, weather,
// raid events, the path planner, building wear, dungeon rooms and the map) and, in a game client, its input, menus, hud
// and messages, camera, chat, console, text prompt and inventory. A dedicated server and a game client (one that joins a
// server or hosts its own world) start from it.
using UnityEngine;

public static class GameScene
{
    /// <summary>Builds the main scene ("_GameMain") for a dedicated server or for a game client whose player takes the given name.</summary>
    public static GameObject Create(bool dedicated, string playerName = "Player")
    {
        var scene = new GameObject("_GameMain");
        foreach (var type in new[] { typeof(ZNetScene), typeof(ZoneSystem), typeof(Game), typeof(EnvMan), typeof(RandEventSystem), typeof(Pathfinding),
            typeof(WearNTearUpdater), typeof(DungeonDB), typeof(Minimap) })
            scene.AddComponent(type);
        Game.instance.m_playerName = playerName;
        // The raids the schedule can roll: one in the meadows, one in the black forest.
        RandEventSystem.instance.m_events.Add(new RandomEvent { m_name = "raid_meadows", m_biome = Heightmap.Biome.Meadows });
        RandEventSystem.instance.m_events.Add(new RandomEvent { m_name = "raid_blackforest", m_biome = Heightmap.Biome.BlackForest });
        // Only a game client has the game's input.
        ZInput.instance = dedicated ? null : new ZInput();
        if (!dedicated)
            foreach (var type in new[] { typeof(Menu), typeof(Hud), typeof(MessageHud), typeof(GameCamera), typeof(Chat), typeof(Console), typeof(TextInput), typeof(InventoryGui) })
                scene.AddComponent(type);
        return scene;
    }
}
