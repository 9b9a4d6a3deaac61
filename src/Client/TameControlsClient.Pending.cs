/*
 * Stands in for the two members of Features/TameControls/TameControlsClient.cs that the settings
 * panel uses, while that file is out of the build (it joins after the TameControls feature).
 * ShortcutKeys is the same list; KeyConflict gives the same answers except the check against the
 * game's own key bindings, which needs the rest of that class. Delete this file when
 * TameControlsClient.cs joins the build.
 */
using System;
using System.Linq;
using UnityEngine;

namespace HeimKit.Features.TameControls;

internal static partial class TameControlsClient
{
    /// <summary>
    /// Only letters, F1 to F12 and the top-row digits are accepted as shortcut keys.
    /// </summary>
    internal static readonly KeyCode[] ShortcutKeys = Enum.GetValues(typeof(KeyCode)).Cast<KeyCode>().Where(static k =>
        k is >= KeyCode.A and <= KeyCode.Z or >= KeyCode.F1 and <= KeyCode.F12 or >= KeyCode.Alpha0 and <= KeyCode.Alpha9).ToArray();

    internal static string? KeyConflict(KeyCode key, KeyCode menu)
    {
        if (key == KeyCode.None) return null; if (key == menu) return "HeimKit Settings";
        if (Array.IndexOf(ShortcutKeys, key) < 0) return "unsupported keyboard key";
        return null;
    }
}
