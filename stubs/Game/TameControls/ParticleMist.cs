// Stand-in for the game's ParticleMist: whether mist blocks the sight between two points (the stand-in world has no mist, so it never does).
using UnityEngine;

public partial class ParticleMist : MonoBehaviour
{
    public static bool IsMistBlocked(Vector3 start, Vector3 end) => false;
}
