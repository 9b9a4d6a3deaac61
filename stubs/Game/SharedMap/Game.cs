// Stand-in for the game's world setting that hides the map (Game.m_noMap) and the rounding helper the map's cell arithmetic uses (Utils.RoundToInt).
using UnityEngine;

public partial class Game
{
    /// <summary>True in a world played without a map.</summary>
    public static bool m_noMap;
}

public static partial class Utils
{
    public static int RoundToInt(float value) => Mathf.RoundToInt(value);
}
