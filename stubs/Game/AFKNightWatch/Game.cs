// Stand-in for the game's sleep on the server (Game): the sleep vote, met when every player is in bed, and the sleeping update that starts a skip to morning in the evening or at night.
using System.Runtime.CompilerServices;

public partial class Game
{
    bool m_sleeping;

    /// <summary>A sleep (a skip to morning) is in progress on the server.</summary>
    public bool IsSleeping() => m_sleeping;

    void FixedUpdate()
    {
        if (ZNet.instance != null && ZNet.instance.IsServer()) UpdateSleeping();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateSleeping()
    {
        EnvMan env = EnvMan.instance;
        if (ZNet.instance == null || !ZNet.instance.IsServer() || env == null) return;
        if (m_sleeping)
        {
            if (!env.IsTimeSkipping()) m_sleeping = false;
            return;
        }
        if (!env.IsAfternoon() && !env.IsNight()) return;
        if (!SleepVoteMet()) return;
        env.SkipToMorning();
        m_sleeping = true;
    }

    /// <summary>The sleep vote: every player (the host's own and each ready peer's character) is in bed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    bool SleepVoteMet()
    {
        int players = 0;
        if (!ZNet.instance.IsDedicated() && Player.m_localPlayer != null)
        {
            if (!Player.m_localPlayer.InBed()) return false;
            players++;
        }
        foreach (ZNetPeer peer in ZNet.instance.GetPeers())
        {
            if (!peer.IsReady()) continue;
            ZDO character = ZDOMan.instance.GetZDO(peer.m_characterID);
            if (character == null || !character.GetBool(ZDOVars.s_inBed)) return false;
            players++;
        }
        return players > 0;
    }
}
