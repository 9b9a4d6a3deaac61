// Stand-in for the game's PrivateArea (ward): a piece that protects what lies within m_radius of it; its ZDO keeps whether it is on, its creator and the players it permits.
using UnityEngine;

public partial class PrivateArea : MonoBehaviour
{
    public float m_radius = 10f;
}
