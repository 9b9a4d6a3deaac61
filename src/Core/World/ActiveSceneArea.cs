using UnityEngine;

namespace HeimKit.Core.World;

/// <summary>
/// The zones around one player's zone in which the game keeps object instances: the whole square
/// in classic mode, otherwise the zones the game's zone-radius test accepts.
/// </summary>
internal readonly struct ActiveSceneArea
{
    private readonly Vector3 _centre;
    private readonly float _zoneSize;
    private readonly int _near;
    private readonly bool _classic;

    internal ActiveSceneArea(Vector3 zoneCentre, float zoneSize, int nearDistance, bool classic)
    {
        _centre = zoneCentre;
        _zoneSize = zoneSize;
        _near = nearDistance;
        _classic = classic;
    }

    internal bool Contains(Vector3 point)
    {
        var x = Mathf.RoundToInt((point.x - _centre.x) / _zoneSize);
        var y = Mathf.RoundToInt((point.z - _centre.z) / _zoneSize);
        if (Mathf.Max(Mathf.Abs(x), Mathf.Abs(y)) > _near) return false;
        return _classic || ZoneSystem.instance.ZonesWithinRadius(new Vector2s(0, 0), new Vector2s(x, y), _near);
    }
}
