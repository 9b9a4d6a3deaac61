// Stand-in for the engine input package's InputAction and InputBinding: an action and the control paths bound to it (a binding's path, and the player's rebinding of it).
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public partial struct InputBinding
    {
        /// <summary>The control path, such as "&lt;Keyboard&gt;/F3".</summary>
        public string path;
        /// <summary>The player's rebinding of the control, or null.</summary>
        public string overridePath;
        public string effectivePath => overridePath ?? path;
    }

    public partial class InputAction
    {
        public readonly List<InputBinding> bindings = new List<InputBinding>();
    }
}
