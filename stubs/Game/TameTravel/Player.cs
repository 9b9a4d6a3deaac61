// Stand-in for the game's Player (travel part): emotes and the profile id.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Player
{
    /// <summary>The player's profile id (kept in his character record).</summary>
    public long GetPlayerID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_playerID, 0L) : 0L;

    /// <summary>Starts an emote: its name and a new emote count go into the character record.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartEmote(string emote, bool oneshot = true)
    {
        if (m_nview == null || !m_nview.IsOwner() || IsDead() || string.IsNullOrEmpty(emote)) return false;
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_emote, emote);
        zdo.Set(ZDOVars.s_emoteID, zdo.GetInt(ZDOVars.s_emoteID, 0) + 1);
        return true;
    }
}
