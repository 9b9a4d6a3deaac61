// Stand-in for the game's Character: a living, moving creature bound to a ZDO (health, death, tamed state, faction); its owner moves it each physics step.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Character : MonoBehaviour
{
    /// <summary>
    /// The game's Faction enum goes on past MistlandsMonsters (Dverger among others); this stub
    /// stops there.
    /// </summary>
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss, MistlandsMonsters }

    static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public Faction m_faction = Faction.ForestMonsters;
    public bool m_boss;
    /// <summary>Maximum (and starting) health.</summary>
    public float m_health = 10f;
    public float m_walkSpeed = 1.6f;
    public float m_runSpeed = 5f;
    public float m_crouchSpeed = 1f;

    protected ZNetView m_nview;
    protected Vector3 m_moveDir;
    protected bool m_run;
    protected bool m_crouch;
    Rigidbody m_body;
    BaseAI m_baseAI;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        s_characters.Add(this);
        ZDO zdo = m_nview.GetZDO();
        if (m_nview.IsOwner() && !zdo.GetFloat(ZDOVars.s_health, out _)) zdo.Set(ZDOVars.s_health, m_health);
        m_nview.Register<float, ZDOID>("RPC_Damage", RPC_Damage);
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    void FixedUpdate()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        CustomFixedUpdate(Time.deltaTime);
    }

    /// <summary>One physics step: the owner moves the character by its move direction and speed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void CustomFixedUpdate(float dt)
    {
        if (m_nview == null || !m_nview.IsOwner()) return;
        UpdateMotion(dt);
    }

    void UpdateMotion(float dt)
    {
        Rigidbody body = GetBody();
        if (IsDead()) m_moveDir = Vector3.zero;
        var move = new Vector3(m_moveDir.x, 0f, m_moveDir.z);
        if (move.sqrMagnitude > 1f) move.Normalize();
        // The game eases speed and facing toward the wanted move and handles swimming, flying and
        // slopes; this stub sets the velocity at once and turns the character instantly.
        Vector3 velocity = move * (m_crouch ? m_crouchSpeed : m_run ? m_runSpeed : m_walkSpeed);
        if (body != null && body.isKinematic) return;
        if (body != null) body.linearVelocity = velocity;
        if (velocity.sqrMagnitude < 1e-6f) return;
        Vector3 position = transform.position + velocity * dt;
        // Walking follows the ground where the zone is loaded (interiors have their own floors).
        if (ZoneSystem.instance != null && ZoneSystem.instance.IsZoneLoaded(position) && !InInterior(position))
            position.y = ZoneSystem.instance.GetGroundHeight(position);
        transform.position = position;
        transform.rotation = Quaternion.LookRotation(move);
    }

    public static List<Character> GetAllCharacters() => s_characters;

    /// <summary>Interiors (dungeons) lie above ZoneSystem.c_InteriorHeight.</summary>
    public static bool InInterior(Vector3 position) => position.y > ZoneSystem.c_InteriorHeight;

    public bool InInterior() => InInterior(transform.position);

    public ZNetView GetNView() => m_nview;

    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;

    public Rigidbody GetBody()
    {
        if (m_body == null) m_body = GetComponent<Rigidbody>();
        return m_body;
    }

    public BaseAI GetBaseAI()
    {
        if (m_baseAI == null) m_baseAI = GetComponent<BaseAI>();
        return m_baseAI;
    }

    public virtual bool IsPlayer() => false;

    public Faction GetFaction() => m_faction;

    public float GetMaxHealth() => m_health;

    public float GetHealth() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) : m_health;

    public void SetHealth(float health)
    {
        if (m_nview == null || !m_nview.IsOwner()) return;
        m_nview.GetZDO().Set(ZDOVars.s_health, Mathf.Clamp(health, 0f, m_health));
    }

    public bool IsDead() => m_nview != null && m_nview.IsValid() && (m_nview.GetZDO().GetBool(ZDOVars.s_dead, false) || GetHealth() <= 0f);

    public bool IsTamed() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_tamed, false);

    public void SetTamed(bool tamed)
    {
        if (m_nview == null || !m_nview.IsOwner()) return;
        m_nview.GetZDO().Set(ZDOVars.s_tamed, tamed);
    }

    public bool IsBoss() => m_boss;

    /// <summary>
    /// The game takes the centre of the character's collider; this stub uses a point one unit above
    /// the position, whatever the body's size.
    /// </summary>
    public Vector3 GetCenterPoint() => transform.position + Vector3.up;

    public void SetMoveDir(Vector3 dir) => m_moveDir = dir;
    public Vector3 GetMoveDir() => m_moveDir;
    public void SetRun(bool run) => m_run = run;
    public bool IsRunning() => m_run;
    public void SetCrouch(bool crouch) => m_crouch = crouch;
    public bool IsCrouching() => m_crouch;

    /// <summary>Deals damage: at once on the owner, otherwise through the owner.</summary>
    public void Damage(float damage, Character attacker = null)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        // The game deals damage as a HitData with damage types, resistances and blocking; this
        // stub subtracts a plain amount.
        ZDOID attackerID = attacker != null ? attacker.GetZDOID() : ZDOID.None;
        if (m_nview.IsOwner()) RPC_Damage(ZDOMan.GetSessionID(), damage, attackerID);
        else m_nview.InvokeRPC("RPC_Damage", damage, attackerID);
    }

    void RPC_Damage(long sender, float damage, ZDOID attacker)
    {
        if (!m_nview.IsOwner() || IsDead() || !(damage > 0f)) return;
        float health = GetHealth() - damage;
        SetHealth(health);
        GameObject source = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(attacker) : null;
        Character attackerCharacter = source != null ? source.GetComponent<Character>() : null;
        if (attackerCharacter != null && GetBaseAI() != null) GetBaseAI().OnDamaged(attackerCharacter);
        if (health <= 0f) OnDeath();
    }

    protected virtual void OnDeath()
    {
        m_nview.GetZDO().Set(ZDOVars.s_dead, true);
        m_moveDir = Vector3.zero;
        // A dead creature leaves the world; a dead player stays until he respawns.
        if (!IsPlayer() && ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
    }
}
