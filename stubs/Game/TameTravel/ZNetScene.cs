// Stand-in for the game's ZNetScene (travel part): whether the area around a point is ready (zone and terrain built, every object there instanced).
using System.Collections.Generic;
using UnityEngine;

public partial class ZNetScene
{
    public bool IsAreaReady(Vector3 point)
    {
        if (ZoneSystem.instance == null || !ZoneSystem.instance.IsZoneLoaded(point)) return false;
        Heightmap heightmap = Heightmap.FindHeightmap(point);
        if (heightmap == null || heightmap.HaveQueuedRebuild() || ZDOMan.instance == null) return false;
        var objects = new List<ZDO>();
        ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(point), new SimulationDistance(0, 0, true), objects);
        foreach (ZDO zdo in objects)
            if (zdo.IsValid() && GetPrefab(zdo.GetPrefab()) != null && !zdo.Created) return false;
        return true;
    }
}
