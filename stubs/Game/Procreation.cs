// Stand-in for the game's Procreation: tame creatures near a tame partner gather love points, become pregnant and give birth to offspring.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Procreation : MonoBehaviour
{
    static readonly int s_lovePoints = "lovePoints".GetStableHashCode();
    static readonly int s_pregnantLeft = "pregnantLeft".GetStableHashCode();

    public float m_updateInterval = 10f;
    public float m_totalCheckRange = 10f;
    public int m_maxCreatures = 4;
    public float m_partnerCheckRange = 3f;
    public float m_pregnancyChance = 0.5f;
    public float m_pregnancyDuration = 60f;
    public int m_requiredLovePoints = 4;
    /// <summary>Prefab born (the creature's own prefab when unset).</summary>
    public GameObject m_offspring;
    public float m_spawnOffset = 2f;

    ZNetView m_nview;
    Character m_character;
    float m_timer;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        m_character = GetComponent<Character>();
    }

    void Update()
    {
        if (m_nview == null || !m_nview.IsOwner()) return;
        m_timer += Time.deltaTime;
        if (m_timer < m_updateInterval) return;
        m_timer -= m_updateInterval;
        Procreate();
    }

    public bool IsPregnant() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetFloat(s_pregnantLeft, 0f) > 0f;

    public int GetLovePoints() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetInt(s_lovePoints, 0) : 0;

    /// <summary>One breeding step (every m_updateInterval seconds on the owner).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Procreate()
    {
        if (m_nview == null || !m_nview.IsOwner()) return;
        if (m_character == null) m_character = GetComponent<Character>();
        if (m_character == null || !m_character.IsTamed() || m_character.IsDead()) return;
        ZDO zdo = m_nview.GetZDO();
        if (IsPregnant())
        {
            // Pregnancy here is a countdown that each step lowers by m_updateInterval, unlike the
            // game's Procreation, which stores when the pregnancy began and compares that with the
            // network time.
            float left = zdo.GetFloat(s_pregnantLeft, 0f) - m_updateInterval;
            if (left > 0f) { zdo.Set(s_pregnantLeft, left); return; }
            zdo.Set(s_pregnantLeft, 0f);
            GameObject prefab = m_offspring != null ? m_offspring : ZNetScene.instance?.GetPrefab(zdo.GetPrefab());
            if (prefab != null)
            {
                Vector3 spot = transform.position + transform.forward * m_spawnOffset;
                GameObject child = ZNetScene.SpawnObject(prefab, spot, transform.rotation);
                Character childCharacter = child.GetComponent<Character>();
                if (childCharacter != null) childCharacter.SetTamed(true);
            }
            return;
        }
        int prefabHash = zdo.GetPrefab(), nearby = 0;
        bool partner = false;
        foreach (Character other in Character.GetAllCharacters())
        {
            if (other == null || other.GetNView() == null || !other.GetNView().IsValid() || other.GetNView().GetZDO().GetPrefab() != prefabHash) continue;
            float distance = Vector3.Distance(other.transform.position, transform.position);
            if (distance <= m_totalCheckRange) nearby++;
            if (other != m_character && other.IsTamed() && !other.IsDead() && distance <= m_partnerCheckRange) partner = true;
        }
        if (nearby >= m_maxCreatures || !partner) return;
        int love = zdo.GetInt(s_lovePoints, 0) + 1;
        if (love >= m_requiredLovePoints && Random.value <= m_pregnancyChance)
        {
            zdo.Set(s_lovePoints, 0);
            zdo.Set(s_pregnantLeft, m_pregnancyDuration);
        }
        else zdo.Set(s_lovePoints, Mathf.Min(love, m_requiredLovePoints));
    }
}
