// Stand-in for the game's checked ground-height query: known only where the zone's terrain is loaded and built.
using UnityEngine;

public partial class ZoneSystem
{
    /// <summary>Ground height at the point, when a built heightmap covers it.</summary>
    public bool GetGroundHeight(Vector3 p, out float height)
    {
        Heightmap heightmap = Heightmap.FindHeightmap(p);
        height = heightmap != null && !heightmap.HaveQueuedRebuild() ? GetGroundHeight(p) : 0f;
        return heightmap != null && !heightmap.HaveQueuedRebuild();
    }
}
