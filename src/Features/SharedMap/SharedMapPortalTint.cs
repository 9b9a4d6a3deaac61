/*
 * Harmony transpiler for Minimap.UpdatePins. It finds where a pin's icon element colour is set
 * from a local and passes that colour through Tint, together with the pin, before the setter runs.
 * Tint leaves non-portal pins unchanged. It makes portal pins white, keeping the alpha, when their
 * displayed status is true.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace HeimKit.Features.SharedMap;

internal static class SharedMapPortalTint
{
    internal static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> instructions)
    {
        var code = instructions.ToList();
        var iconField =
            AccessTools.Field(typeof(Minimap.PinData), nameof(Minimap.PinData.m_iconElement));
        var colorSetter =
            AccessTools.PropertySetter(typeof(Graphic), nameof(Graphic.color));
        for (var i = 1; i + 2 < code.Count; i++)
        {
            // Matches the sequence ldloc.s pin, ldfld m_iconElement, ldloc.s colour, call
            // set_color. It inserts a reload of the pin and a call to Tint(colour, pin) before the
            // setter, so the setter receives the tinted colour.
            if (!code[i].LoadsField(iconField, false) ||
                code[i - 1].opcode != OpCodes.Ldloc_S || code[i + 1].opcode != OpCodes.Ldloc_S ||
                !code[i + 2].Calls(colorSetter)) continue;
            code.InsertRange(i + 2, new[]
            {
                new CodeInstruction(code[i - 1].opcode, code[i - 1].operand),
                new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(SharedMapPortalTint),
                    nameof(Tint)))
            });
            // Only the first match is patched. If no match is found, the method throws instead of
            // leaving the map unpatched without notice.
            return code;
        }
        throw new System.InvalidOperationException(
            "Minimap.UpdatePins portal icon colour assignment unavailable.");
    }

    private static Color Tint(Color native, Minimap.PinData pin)
    {
        if (!SharedMapClientPortalStatus.IsPortal(pin)) return native;
        var display = SharedMapClient.DisplayPortalStatus(pin);
        // When DisplayPortalStatus gives null, comparing the pin's m_ownerID with a fixed value
        // decides instead. A false result keeps the native colour.
        if (!(display ?? pin.m_ownerID == SharedMapTableData.UnconnectedPortalOwner)) return native;
        return new Color(1f, 1f, 1f, native.a);
    }
}
