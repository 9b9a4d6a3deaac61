// Stand-in for the game's WearNTear and WearNTearUpdater: a building piece whose health (kept in its ZDO) wears while it stands uncovered in rain or under water, that takes damage, is repaired and removed through its RPCs, and the sweep that wears every piece in turn.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class WearNTear : MonoBehaviour
{
    static readonly List<WearNTear> s_allInstances = new List<WearNTear>();
    /// <summary>Layers whose colliders count as a roof above a piece.</summary>
    static int s_rayMask;

    /// <summary>Full health of the piece.</summary>
    public float m_health = 100f;
    /// <summary>The piece wears when wet (uncovered in rain, or under water).</summary>
    public bool m_noRoofWear = true;
    /// <summary>The piece never moves once placed.</summary>
    public bool m_staticPosition = true;
    /// <summary>The piece carries others placed on it.</summary>
    public bool m_supports = true;
    /// <summary>Offset from the piece's position where the roof check starts.</summary>
    public Vector3 m_roofCheckOffset = Vector3.zero;

    ZNetView m_nview;
    bool m_rainWet;
    bool m_haveRoof;
    int m_shieldChangeID;
    float m_rainTimer;
    float m_createTime;
    float m_updateCoverTimer;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        if (s_rayMask == 0) s_rayMask = LayerMask.GetMask("piece", "terrain");
        m_createTime = Time.time;
        m_nview.Register<float>("RPC_Damage", RPC_Damage);
        m_nview.Register("RPC_Repair", RPC_Repair);
        m_nview.Register("RPC_Remove", RPC_Remove);
        s_allInstances.Add(this);
    }

    void OnDestroy() => s_allInstances.Remove(this);

    public static List<WearNTear> GetAllInstances() => s_allInstances;

    /// <summary>A new piece waits ten seconds before it wears.</summary>
    bool ShouldUpdate(float time) => time - m_createTime > 10f;

    /// <summary>
    /// One wear step of a piece this session owns: the cover is checked every ten seconds; when
    /// the piece is wet above half health outside any shield, every full minute wet adds five
    /// to the weather sum, each point a hundredth of its full health lost.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateWear(float time)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || !ShouldUpdate(time)) return;
        if (time - m_updateCoverTimer > 10f)
        {
            m_updateCoverTimer = time;
            m_haveRoof = RoofCheck(transform, transform.position, out GameObject _, m_roofCheckOffset);
        }
        bool underWater = IsUnderWater();
        m_rainWet = m_noRoofWear && !m_haveRoof && EnvMan.IsWet();
        float weather = 0f;
        if (m_noRoofWear && GetHealthPercentage() > 0.5f && !ShieldGenerator.IsInsideShieldCached(transform.position, ref m_shieldChangeID) && (m_rainWet || underWater))
        {
            if (m_rainTimer == 0f) m_rainTimer = time;
            else if (time - m_rainTimer > 60f)
            {
                m_rainTimer = time;
                weather = weather + 5f;
            }
        }
        else m_rainTimer = 0f;
        if (weather > 0f && CanBeRemoved() && (ZoneSystem.instance == null || !ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoBuildingFall)))
            ApplyDamage(MaxHealth() * weather / 100f);
        UpdateSupport();
    }

    /// <summary>This stand-in models no structural load: every piece stands fully supported.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSupport() { }

    /// <summary>Whether something on the roof layers lies straight above the point.</summary>
    public static bool RoofCheck(Transform piece, Vector3 position, out GameObject roof, Vector3 offset)
    {
        roof = null;
        if (!Physics.Raycast(position + offset, Vector3.up, out RaycastHit hit, 100f, s_rayMask)) return false;
        if (hit.collider != null && hit.collider.transform.IsChildOf(piece)) return false;
        roof = hit.collider != null ? hit.collider.gameObject : null;
        return true;
    }

    bool IsUnderWater() => ZoneSystem.instance != null && transform.position.y < ZoneSystem.instance.m_waterLevel;

    public bool IsWet() => m_rainWet || IsUnderWater();

    bool CanBeRemoved() => m_nview != null && m_nview.IsValid();

    /// <summary>Full health at the world's level: each level adds the game's share of the base health.</summary>
    float MaxHealth() => Game.m_worldLevel > 0 && Game.instance != null ? m_health + Game.m_worldLevel * Game.instance.m_worldLevelPieceHPMultiplier * m_health : m_health;

    public float GetHealthPercentage()
    {
        float max = MaxHealth();
        if (m_nview == null || !m_nview.IsValid() || max <= 0f) return 1f;
        return Mathf.Clamp01(m_nview.GetZDO().GetFloat(ZDOVars.s_health, max) / max);
    }

    void ApplyDamage(float damage)
    {
        ZDO zdo = m_nview.GetZDO();
        float health = zdo.GetFloat(ZDOVars.s_health, MaxHealth()) - damage;
        if (health > 0f) { zdo.Set(ZDOVars.s_health, health); return; }
        ZNetScene.instance.Destroy(gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, float damage)
    {
        if (m_nview == null || !m_nview.IsOwner() || damage <= 0f) return;
        ApplyDamage(damage);
    }

    /// <summary>A repair restores full health.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Repair(long sender)
    {
        if (m_nview == null || !m_nview.IsOwner()) return;
        m_nview.GetZDO().Set(ZDOVars.s_health, MaxHealth());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Remove(long sender)
    {
        if (m_nview == null || !m_nview.IsOwner()) return;
        ZNetScene.instance.Destroy(gameObject);
    }
}

/// <summary>Wears the pieces a few at a time each frame; m_index is where the sweep goes on, 0 once it went round.</summary>
public partial class WearNTearUpdater : MonoBehaviour
{
    public int m_updatesPerFrame = 50;
    int m_index;

    void Update() => UpdateWearNTear(Time.time, Time.deltaTime);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateWearNTear(float time, float deltaTime)
    {
        List<WearNTear> pieces = WearNTear.GetAllInstances();
        for (int done = 0; done < m_updatesPerFrame && m_index < pieces.Count; done++, m_index++)
            pieces[m_index].UpdateWear(time);
        if (m_index >= pieces.Count) m_index = 0;
    }
}
