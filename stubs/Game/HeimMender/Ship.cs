// Stand-in for the game's Ship and Vagon: the vehicles (a boat, a cart), which are pieces that move.
using UnityEngine;

public partial class Ship : MonoBehaviour { }

public partial class Vagon : MonoBehaviour { }
