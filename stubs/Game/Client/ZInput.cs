// Stand-in for the game's ZInput: the keys and the mouse wheel as the game reads them (from the engine's Input).
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ZInput
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);

    /// <summary>This frame's wheel movement.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float GetMouseScrollWheel() => Input.mouseScrollDelta.y;
}
