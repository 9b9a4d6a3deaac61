// Stand-in for the game's ShieldGenerator: whether a point lies inside any active shield (the change id lets a caller keep its last answer; this stand-in always looks again).
using UnityEngine;

public partial class ShieldGenerator
{
    public static bool IsInsideShieldCached(Vector3 point, ref int changeID)
    {
        foreach (ShieldGenerator shield in Object.FindObjectsOfType<ShieldGenerator>())
            if (shield.IsInside(point)) return true;
        return false;
    }
}
