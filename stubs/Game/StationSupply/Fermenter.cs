// Stand-in for the game's Fermenter intake and shelter: its add switch, the item-to-product conversions, and the roof/exposure check made from the colliders above it.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Fermenter
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    /// <summary>How far up the cover rays look for a roof.</summary>
    const float CoverRayLength = 30f;

    public Switch m_addSwitch;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();

    private bool m_hasRoof;
    private bool m_exposed;
    private float m_updateCoverTimer;

    /// <summary>
    /// Every few seconds (or when forced) casts rays from just above the fermenter: straight up and eight slanted ones
    /// around it. It has a roof when the straight-up ray hits something, and is exposed when more than half the rays
    /// reach open sky.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateCover(float dt, bool forceUpdate)
    {
        m_updateCoverTimer += dt;
        if (!forceUpdate && m_updateCoverTimer < 10f) return;
        m_updateCoverTimer = 0f;
        Vector3 origin = transform.position + Vector3.up * 0.5f;
        m_hasRoof = Physics.Raycast(origin, Vector3.up, CoverRayLength);
        int open = m_hasRoof ? 0 : 1;
        for (int i = 0; i < 8; i++)
        {
            float angle = i * Mathf.PI / 4f;
            Vector3 direction = new Vector3(Mathf.Cos(angle), 1f, Mathf.Sin(angle)).normalized;
            if (!Physics.Raycast(origin, direction, CoverRayLength)) open++;
        }
        m_exposed = open * 2 > 9;
    }
}
