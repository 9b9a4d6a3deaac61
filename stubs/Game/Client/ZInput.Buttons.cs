// Stand-in for the game's ZInput buttons: the input instance and its named buttons, each an action whose binding path can be read.
using System.Collections.Generic;
using UnityEngine.InputSystem;

public partial class ZInput
{
    /// <summary>The game's input, once it has been made.</summary>
    public static ZInput instance;

    Dictionary<string, ButtonDef> m_buttons = new Dictionary<string, ButtonDef>();

    public class ButtonDef
    {
        public string Name;
        /// <summary>The player may bind the button to another key.</summary>
        public bool Rebindable;
        public InputAction ButtonAction;

        /// <summary>The path of the action's first binding: as the player rebound it (effective) or as the game binds it.</summary>
        public string GetActionPath(bool effective)
        {
            if (ButtonAction == null || ButtonAction.bindings.Count == 0) return "";
            InputBinding binding = ButtonAction.bindings[0];
            return effective ? binding.effectivePath : binding.path;
        }
    }
}
