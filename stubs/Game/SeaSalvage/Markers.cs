// Stand-in for the game's TombStone: a dead player's grave holding his items (only its type is asked for).
using UnityEngine;

public partial class TombStone : MonoBehaviour
{
}
