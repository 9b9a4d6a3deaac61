// Stand-in for the game's Plant and TreeBase: a sapling that grows into one of its grown prefabs, and a standing tree that leaves a stump prefab when felled.
using UnityEngine;

public partial class Plant : MonoBehaviour
{
    /// <summary>The trees this sapling may grow into.</summary>
    public GameObject[] m_grownPrefabs = new GameObject[0];
    /// <summary>The free space the plant needs around it to grow.</summary>
    public float m_growRadius = 1f;
}

public partial class TreeBase : MonoBehaviour
{
    /// <summary>The stump left when the tree is felled.</summary>
    public GameObject m_stubPrefab;
}
