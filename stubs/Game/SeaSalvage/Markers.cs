// Stand-in for the game's Fish and TombStone: a fish swimming in the world, and a dead player's grave holding his items (only their type is asked for).
using UnityEngine;

public partial class Fish : MonoBehaviour
{
}

public partial class TombStone : MonoBehaviour
{
}
