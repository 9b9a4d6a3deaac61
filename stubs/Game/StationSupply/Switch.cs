// Stand-in for the game's Switch: an interaction point on a piece (a station's intake, a lever) placed at its own transform.
using UnityEngine;

public partial class Switch : MonoBehaviour
{
    public string m_name = "";
}
