/*
 * Loads solid records around an animal into a terrain context, so a follower can then be simulated
 * from cached geometry. Prepare fails if any included record lacks a prefab or is refused by the
 * context. It also fails unless the animal, the actor and every included record have scene
 * instances. Dispose releases the context.
 */
using HeimKit.Core.Prefabs;
using HeimKit.Core.World;
using System;
using UnityEngine;

namespace HeimKit.Features.TameTravel;

/// <summary>Precomputes static geometry required to simulate a follower without allocating per tick.</summary>
internal sealed class TameTravelFollowContext : IDisposable
{
    private readonly TerrainContext _terrain = new TerrainContext();

    public bool Prepare(ZDO animal, ZDO actor, float now)
    {
        CandidateView nearby = TameTravelRules.Nearby(animal.GetPosition(), null);
        if (nearby == null || !_terrain.Prepare(animal.GetPosition(), nearby, now, 48f)) return false;
        bool materialized = true;
        foreach (ZDO record in nearby)
        {
            // Records beyond 48 units are skipped unless they are the actor or the animal.
            if ((record.GetPosition() - animal.GetPosition()).sqrMagnitude > 48f * 48f && record != actor && record != animal) continue;
            if (PrefabRegistry.Current.Prefab(record.GetPrefab()) == null) return false;
            if (!PrefabRegistry.Current.Solid(record.GetPrefab()) && record != actor && record != animal) continue;
            if (!_terrain.Include(record, now)) return false;
            // Keeps scanning after a missing instance so every record is still included.
            if (ZNetScene.instance.FindInstance(record) == null) materialized = false;
        }
        // Includes the animal and the actor even if the nearby view lacks them.
        if (!_terrain.Include(animal, now) || !_terrain.Include(actor, now)) return false;
        return materialized && ZNetScene.instance.FindInstance(animal) != null && ZNetScene.instance.FindInstance(actor) != null;
    }

    public void Dispose() => _terrain.Dispose();
}
