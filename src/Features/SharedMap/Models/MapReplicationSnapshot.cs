/*
 * Mutable holder tied to one controller, with table snapshot, terrain bytes, previous prefab,
 * mining string and mining health; health starts as NaN and the string as empty.
 */
namespace HeimKit.Features.SharedMap.Models;

internal sealed class MapReplicationSnapshot
{
    public SharedMapController Controller { get; }

    public TableMapSnapshot Table { get; set; }

    public byte[] Terrain { get; set; }

    public int PreviousPrefab { get; set; }

    public string MiningString { get; set; } = "";

    public float MiningHealth { get; set; } = float.NaN;

    public MapReplicationSnapshot(SharedMapController controller)
    {
        Controller = controller;
    }
}
