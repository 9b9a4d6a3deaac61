/*
 * Enumerates scan scopes: nearby only, nearby plus distant, or server simulation.
 */
using HeimKit.Core.Diagnostics;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace HeimKit.Core.World;

internal enum ScanKind
{
    Nearby,
    NearbyAndDistant,
    ServerSimulation,
}
