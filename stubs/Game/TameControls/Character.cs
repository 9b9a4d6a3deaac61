// Stand-in for the game's Character (TameControls' part): a creature that AI ignores as a target, its body radius and hover offset.
using UnityEngine;

public partial class Character
{
    /// <summary>Creature AI never picks this character as a target.</summary>
    public bool m_aiSkipTarget;

    /// <summary>The body's radius (its capsule collider's, 0.5 without one).</summary>
    public float GetRadius()
    {
        CapsuleCollider capsule = GetComponent<CapsuleCollider>();
        return capsule != null ? capsule.radius : 0.5f;
    }

    /// <summary>Height of the hover text above the character's position (the top of its capsule, 2 without one).</summary>
    public float GetHoverOffset()
    {
        CapsuleCollider capsule = GetComponent<CapsuleCollider>();
        return capsule != null ? capsule.center.y + capsule.height * 0.5f : 2f;
    }
}
