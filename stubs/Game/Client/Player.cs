// Stand-in for the game's Player (the game client's part): the layers his interaction ray hits, and whether he is placing a build piece.
using UnityEngine;

public partial class Player
{
    /// <summary>The layers the player's interaction ray hits: creatures, pieces, items and the ground.</summary>
    int m_interactMask = InteractLayers();

    /// <summary>The stand-in has no build tools, so the player never places pieces.</summary>
    public bool InPlaceMode() => false;

    static int InteractLayers()
    {
        GameLayers.Ensure();
        return LayerMask.GetMask("character", "piece", "item", "terrain");
    }
}
