// Stand-in for the game's Tameable: a creature that becomes tame after enough fed time, and that follows (or stops following) a player on his Command.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Tameable : MonoBehaviour
{
    static readonly int s_tameTimeLeft = "TameTimeLeft".GetStableHashCode();
    static readonly int s_fedTimeLeft = "FedTimeLeft".GetStableHashCode();
    /// <summary>Seconds between taming steps.</summary>
    public const float TamingInterval = 3f;

    /// <summary>Fed seconds needed to tame.</summary>
    public float m_tamingTime = 1800f;
    /// <summary>Seconds one feeding lasts.</summary>
    public float m_fedDuration = 30f;

    ZNetView m_nview;
    Character m_character;
    MonsterAI m_monsterAI;
    float m_tamingTimer;
    /// <summary>Whether this copy, as the owner, has taken the follow target from the ZDO.</summary>
    bool m_followTaken;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        m_nview.Register<ZDOID, bool>("Command", RPC_Command);
        m_nview.Register("RPC_Feed", RPC_Feed);
    }

    Character GetCharacter() { if (m_character == null) m_character = GetComponent<Character>(); return m_character; }
    MonsterAI GetMonsterAI() { if (m_monsterAI == null) m_monsterAI = GetComponent<MonsterAI>(); return m_monsterAI; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (m_nview == null || !m_nview.IsOwner()) { m_followTaken = false; return; }
        UpdateFollow();
        m_tamingTimer += Time.deltaTime;
        if (m_tamingTimer >= TamingInterval)
        {
            m_tamingTimer -= TamingInterval;
            TamingUpdate();
        }
    }

    /// <summary>One taming step: a fed, untamed creature comes TamingInterval seconds closer to tame.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void TamingUpdate()
    {
        if (m_nview == null || !m_nview.IsOwner() || IsTamed() || GetCharacter() == null || GetCharacter().IsDead()) return;
        ZDO zdo = m_nview.GetZDO();
        float fed = zdo.GetFloat(s_fedTimeLeft, 0f);
        if (fed <= 0f) return;
        zdo.Set(s_fedTimeLeft, Mathf.Max(0f, fed - TamingInterval));
        float left = GetRemainingTime() - TamingInterval;
        zdo.Set(s_tameTimeLeft, Mathf.Max(0f, left));
        if (left <= 0f) Tame();
    }

    public bool IsTamed() => GetCharacter() != null && GetCharacter().IsTamed();

    public bool IsHungry() => m_nview == null || !m_nview.IsValid() || m_nview.GetZDO().GetFloat(s_fedTimeLeft, 0f) <= 0f;

    public float GetRemainingTime() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(s_tameTimeLeft, m_tamingTime) : m_tamingTime;

    /// <summary>Feeds the creature (through its owner).</summary>
    public void Feed()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        if (m_nview.IsOwner()) RPC_Feed(ZDOMan.GetSessionID());
        else m_nview.InvokeRPC("RPC_Feed");
    }

    void RPC_Feed(long sender)
    {
        if (m_nview.IsOwner()) m_nview.GetZDO().Set(s_fedTimeLeft, m_fedDuration);
    }

    public void Tame()
    {
        if (m_nview == null || !m_nview.IsOwner() || IsTamed()) return;
        GetCharacter().SetTamed(true);
        if (GetMonsterAI() != null) GetMonsterAI().SetTargetCreature(null);
    }

    /// <summary>A player uses the creature: a commandable tame is commanded to follow him, or to stop following; another tame is petted.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || alt || m_nview == null || !m_nview.IsValid() || !IsTamed() || user == null) return false;
        if (!m_commandable) { m_lastPetTime = Time.time; return true; }
        m_nview.InvokeRPC("Command", user.GetZDOID(), true);
        return true;
    }

    void RPC_Command(long sender, ZDOID characterID, bool message)
    {
        if (!m_nview.IsOwner() || !IsTamed() || GetMonsterAI() == null) return;
        Player player = Player.GetPlayer(characterID);
        if (player == null) return;
        ZDO zdo = m_nview.GetZDO();
        if (GetMonsterAI().GetFollowTarget() == player.gameObject)
        {
            GetMonsterAI().SetFollowTarget(null);
            zdo.Set(ZDOVars.s_follow, "");
        }
        else
        {
            GetMonsterAI().SetFollowTarget(player.gameObject);
            zdo.Set(ZDOVars.s_follow, player.GetPlayerName());
        }
    }

    /// <summary>
    /// When the owner gains the creature, and while it follows nobody, the follow target is the player named in the ZDO (while
    /// he is here); after that the owner keeps the player it follows and saves his name into the ZDO.
    /// </summary>
    void UpdateFollow()
    {
        MonsterAI ai = GetMonsterAI();
        if (ai == null || !IsTamed()) return;
        string name = m_nview.GetZDO().GetString(ZDOVars.s_follow, "");
        GameObject current = ai.GetFollowTarget();
        Player following = current != null ? current.GetComponent<Player>() : null;
        bool taken = m_followTaken;
        m_followTaken = true;
        if (taken && following != null) { if (following.GetPlayerName() != name) m_nview.GetZDO().Set(ZDOVars.s_follow, following.GetPlayerName()); return; }
        if (name.Length == 0) { if (current != null) ai.SetFollowTarget(null); return; }
        if (following != null && following.GetPlayerName() == name) return;
        GameObject found = null;
        foreach (Player player in Player.GetAllPlayers())
            if (player != null && player.GetPlayerName() == name) { found = player.gameObject; break; }
        ai.SetFollowTarget(found);
    }
}
