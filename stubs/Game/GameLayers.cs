// Stand-in for the game's project layer settings: the names of the layers the game's objects use.
using UnityEngine;

internal static partial class GameLayers
{
    internal const int Character = 9, Piece = 10, Terrain = 11, Item = 12;
    static bool s_named;

    internal static void Ensure()
    {
        if (s_named) return;
        s_named = true;
        LayerMask.SetLayerName(Character, "character");
        LayerMask.SetLayerName(Piece, "piece");
        LayerMask.SetLayerName(Terrain, "terrain");
        LayerMask.SetLayerName(Item, "item");
    }
}
