// Stand-in for the game's player input gates (Player.TakeInput, PlayerController.TakeInput) and a container's use.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Player
{
    /// <summary>Whether the player takes keyboard and mouse input: not while the chat, the console, a text prompt, the pause menu, the inventory or the large map has it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput() => !(Chat.instance != null && Chat.instance.HasFocus()) && !Console.IsVisible() && !TextInput.IsVisible()
        && !Menu.IsVisible() && !InventoryGui.IsVisible() && !Minimap.IsOpen();
}

public partial class PlayerController
{
    /// <summary>Whether this step's keys and mouse move the local player (checked before they are handed to him).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput(bool look) => m_character != null && m_character.TakeInput();
}

public partial class Container
{
    /// <summary>A player uses the container: he asks to open it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || character == null) return false;
        Open();
        return true;
    }
}
