// Stand-in for the game's Skills: only the skill kinds an item's shared data names.
using UnityEngine;

public partial class Skills : MonoBehaviour
{
    public enum SkillType { None, Axes, Pickaxes }
}
