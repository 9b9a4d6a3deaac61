// Stand-in for the game's SpawnAbility: a cast (such as a summoning staff's) that spawns its creatures beside the caster.
using System.Collections;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class SpawnAbility : MonoBehaviour
{
    public GameObject[] m_spawnPrefab = new GameObject[0];
    /// <summary>Metres in front of the caster where the creatures appear.</summary>
    public float m_spawnDistance = 2f;

    Character m_owner;
    ItemDrop.ItemData m_weapon;

    /// <summary>Starts the cast for its caster and the weapon that made it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Character owner, ItemDrop.ItemData item)
    {
        m_owner = owner;
        m_weapon = item;
        StartCoroutine(Spawn());
    }

    /// <summary>Spawns one creature a step, then removes the cast.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private IEnumerator Spawn()
    {
        foreach (GameObject prefab in m_spawnPrefab)
        {
            if (prefab == null || m_owner == null) continue;
            Transform caster = m_owner.transform;
            ZNetScene.SpawnObject(prefab, caster.position + caster.forward * m_spawnDistance, caster.rotation);
            yield return null;
        }
        Destroy(gameObject);
    }
}
