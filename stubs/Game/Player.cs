// Stand-in for the game's Player: the player character (name, bed, teleport, messages sent to him) driven by SetControls, and the local player's reference position.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Player : Humanoid
{
    public static Player m_localPlayer;

    static readonly List<Player> s_players = new List<Player>();

    /// <summary>Seconds a teleport waits at most for the destination zone to load.</summary>
    public float m_teleportTimeout = 8f;

    bool m_teleporting;
    float m_teleportTimer;
    Vector3 m_teleportTargetPos;
    Quaternion m_teleportTargetRot;

    protected override void Awake()
    {
        m_faction = Faction.Players;
        base.Awake();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        s_players.Add(this);
        m_nview.Register<Vector3, Quaternion, bool>("RPC_TeleportTo", RPC_TeleportTo);
        m_nview.Register<int, string, int>("Message", RPC_Message);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    void Update()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        if (m_nview.IsOwner() && m_teleporting) UpdateTeleport(Time.deltaTime);
        if (this == m_localPlayer && ZNet.instance != null) ZNet.instance.SetReferencePosition(transform.position);
    }

    /// <summary>A message sent to this player's character (by the server), shown as Character.Message shows it.</summary>
    void RPC_Message(long sender, int type, string msg, int amount) => Message((MessageHud.MessageType)type, msg, amount);

    public static List<Player> GetAllPlayers() => s_players;

    public static Player GetPlayer(ZDOID characterID)
    {
        foreach (Player player in s_players) if (player != null && player.GetZDOID() == characterID) return player;
        return null;
    }

    public override bool IsPlayer() => true;

    public string GetPlayerName() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_playerName, "") : "";

    public void SetPlayerName(string name)
    {
        if (m_nview != null && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_playerName, name);
    }

    public bool InBed() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_inBed, false);

    /// <summary>Lies down in (or gets out of) a bed.</summary>
    public void SetInBed(bool inBed)
    {
        if (m_nview == null || !m_nview.IsOwner()) return;
        m_nview.GetZDO().Set(ZDOVars.s_inBed, inBed);
        if (inBed) m_moveDir = Vector3.zero;
    }

    /// <summary>This frame's input: a world-space move direction and the action buttons.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold, bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge)
    {
        if (IsDead() || InBed() || IsTeleporting())
        {
            m_moveDir = Vector3.zero;
            return;
        }
        if (autoRun && movedir == Vector3.zero) movedir = transform.forward;
        m_moveDir = movedir;
        m_run = run || autoRun;
        m_crouch = crouch;
        m_blocking = block || blockHold;
        // The jump and dodge arguments are ignored in this stub, unlike the game's Player, which
        // jumps and dodges on them.
        if (attack || attackHold || secondaryAttack || secondaryAttackHold) StartAttack();
    }

    public bool IsTeleporting() => m_teleporting;

    /// <summary>Moves the player to a place and waits (IsTeleporting) until the zone there is loaded.</summary>
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (m_nview == null || !m_nview.IsValid() || IsTeleporting()) return false;
        if (!m_nview.IsOwner())
        {
            m_nview.InvokeRPC("RPC_TeleportTo", pos, rot, distantTeleport);
            return true;
        }
        m_teleporting = true;
        m_teleportTimer = 0f;
        m_teleportTargetPos = pos;
        m_teleportTargetRot = rot;
        m_moveDir = Vector3.zero;
        transform.SetPositionAndRotation(pos, rot);
        ZSyncTransform sync = GetComponent<ZSyncTransform>();
        if (sync != null) sync.SyncNow();
        if (this == m_localPlayer && ZNet.instance != null) ZNet.instance.SetReferencePosition(pos);
        return true;
    }

    void RPC_TeleportTo(long sender, Vector3 pos, Quaternion rot, bool distantTeleport) => TeleportTo(pos, rot, distantTeleport);

    void UpdateTeleport(float dt)
    {
        m_teleportTimer += dt;
        bool loaded = ZoneSystem.instance != null && ZoneSystem.instance.IsZoneLoaded(m_teleportTargetPos)
            && Heightmap.FindHeightmap(m_teleportTargetPos) != null && !Heightmap.FindHeightmap(m_teleportTargetPos).HaveQueuedRebuild();
        if (!loaded && m_teleportTimer < m_teleportTimeout) return;
        Vector3 pos = m_teleportTargetPos;
        if (loaded && !InInterior(pos))
        {
            float ground = ZoneSystem.instance.GetGroundHeight(pos);
            if (pos.y < ground) pos.y = ground;
        }
        transform.SetPositionAndRotation(pos, m_teleportTargetRot);
        m_teleporting = false;
    }
}
