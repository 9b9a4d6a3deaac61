// Stand-in for the game's Location, LocationProxy and DungeonGenerator: a generated place (its root), the networked object that builds it, and an interior's room builder.
using UnityEngine;

public partial class Location : MonoBehaviour { }

public partial class LocationProxy : MonoBehaviour { }

public partial class DungeonGenerator : MonoBehaviour { }
