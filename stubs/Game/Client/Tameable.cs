// Stand-in for the game's Tameable (the game client's part): the time it was last petted, and its name as the player sees it.
using UnityEngine;

public partial class Tameable
{
    /// <summary>When a player last petted the creature (a tame one that is not commanded is petted instead).</summary>
    float m_lastPetTime;

    public string GetHoverName() => Localization.instance.Localize(GetCharacter() != null ? GetCharacter().m_name : "");
}
