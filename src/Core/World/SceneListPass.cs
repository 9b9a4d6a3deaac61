using System.Collections.Generic;

namespace HeimKit.Core.World;

/// <summary>Detects re-entry into the same near-list pass within a frame.</summary>
internal struct SceneListPass
{
    private int _frame;
    private List<ZDO> _near;
    private object _world;

    /// <summary>Returns true exactly once for the current frame, ZDO list and world.</summary>
    internal bool Enter(int frame, List<ZDO> near, object world)
    {
        // The world is compared by reference. The same frame, list instance and world mean
        // re-entry.
        if (_frame == frame && ReferenceEquals(_near, near) && _world == world) return false;
        _frame = frame; _near = near; _world = world; return true;
    }
    /// <summary>
    /// A frame of -1 never equals a Unity frame count, so the next Enter returns true.
    /// </summary>
    internal void Clear() { _frame = -1; _near = null; _world = null; }
}
