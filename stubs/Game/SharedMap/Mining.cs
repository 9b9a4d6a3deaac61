// Stand-in for the game's mineable and breakable world objects and their drops: MineRock (health per section collider, "Health"+index on the ZDO), MineRock5 (its sections' health in one encoded string), Destructible (one health, may leave a successor), DropOnDestroyed, DropTable, ResourceRoot (a sap source), Leviathan (a diving rock that leaves once its rock is mined out), HitData (a hit as sent in a damage call) and an item's attack.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

[Serializable]
public partial class DropTable
{
    [Serializable]
    public partial struct DropData
    {
        public GameObject m_item;
        public int m_stackMin;
        public int m_stackMax;
        public float m_weight;
    }

    public List<DropData> m_drops = new List<DropData>();
}

public partial class MineRock : MonoBehaviour
{
    public float m_health = 2f;
    public DropTable m_dropItems = new DropTable();
    /// <summary>The object whose colliders are the rock's sections (the rock itself when unset).</summary>
    public GameObject m_areaRoot;

    ZNetView m_nview;

    void Awake() => m_nview = GetComponent<ZNetView>();

    Collider[] Sections() => (m_areaRoot != null ? m_areaRoot : gameObject).GetComponentsInChildren<Collider>();

    /// <summary>Remaining health of one section (its prefab health until first hit).</summary>
    public float GetSectionHealth(int section) =>
        m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(("Health" + section).GetStableHashCode(), m_health) : m_health;

    /// <summary>True while any section has health left.</summary>
    public bool HasSectionsLeft()
    {
        int count = Sections().Length;
        for (int i = 0; i < count; i++) if (GetSectionHealth(i) > 0f) return true;
        return false;
    }
}

public partial class MineRock5 : MonoBehaviour
{
    public float m_health = 2f;
    public DropTable m_dropItems = new DropTable();
}

public partial class Destructible : MonoBehaviour
{
    public float m_health = 1f;
    /// <summary>What is left in its place once destroyed (a broken rock).</summary>
    public GameObject m_spawnWhenDestroyed;
}

public partial class DropOnDestroyed : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new DropTable();
}

public partial class ResourceRoot : MonoBehaviour
{
    public float m_maxLevel = 100f;
    public float m_regenPerSec = 1f;
}

public partial class Leviathan : MonoBehaviour
{
    /// <summary>The rock on its back that players mine.</summary>
    public MineRock m_mineRock;

    ZNetView m_nview;
    bool m_left;

    void Awake() => m_nview = GetComponent<ZNetView>();

    /// <summary>The owner makes it leave once its rock is mined out.</summary>
    void Update()
    {
        if (m_left || m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_mineRock == null || m_mineRock.HasSectionsLeft()) return;
        Leave();
    }

    /// <summary>Dives: the record is marked dead (gone from the world for good).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Leave()
    {
        m_left = true;
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_dead, true);
    }
}

public partial class Attack
{
    /// <summary>The animation trigger the attack plays.</summary>
    public string m_attackAnimation = "";
}

public partial class ItemDrop
{
    public partial class ItemData
    {
        public partial class SharedData
        {
            public Attack m_attack = new Attack();
        }
    }
}

public partial class HitData
{
    public partial struct DamageTypes
    {
        public float m_damage;
        public float m_pickaxe;
    }

    public DamageTypes m_damage;
    public Vector3 m_point;
    public ZDOID m_attacker = ZDOID.None;
    public Skills.SkillType m_skill;

    /// <summary>Writes the hit: damage, pickaxe damage, point, attacker, skill.</summary>
    public void Serialize(ZPackage pkg)
    {
        pkg.Write(m_damage.m_damage);
        pkg.Write(m_damage.m_pickaxe);
        pkg.Write(m_point);
        pkg.Write(m_attacker);
        pkg.Write((int)m_skill);
    }

    public void Deserialize(ref ZPackage pkg)
    {
        m_damage.m_damage = pkg.ReadSingle();
        m_damage.m_pickaxe = pkg.ReadSingle();
        m_point = pkg.ReadVector3();
        m_attacker = pkg.ReadZDOID();
        m_skill = (Skills.SkillType)pkg.ReadInt();
    }
}
