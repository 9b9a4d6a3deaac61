// Stand-in for the game's screens that take the keyboard: the console, a text prompt, the map, the inventory (with an open container) and the chat's focus.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Console : MonoBehaviour
{
    public static Console instance;
    bool m_visible;

    void Awake() { if (gameObject.activeInHierarchy) instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance != null && instance.m_visible;
    public void SetVisible(bool visible) => m_visible = visible;
}

public partial class TextInput : MonoBehaviour
{
    public static TextInput instance;
    string m_topic;

    void Awake() { if (gameObject.activeInHierarchy) instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance != null && instance.m_topic != null;
    /// <summary>Asks the player to type a text (a sign, a portal's tag).</summary>
    public void RequestText(string topic) => m_topic = topic ?? "";
    public void Hide() => m_topic = null;
}

public partial class Minimap : MonoBehaviour
{
    public enum MapMode { None, Small, Large }

    public static Minimap instance;
    public MapMode m_mode = MapMode.Small;
    bool m_namingPin;

    void Awake() { if (gameObject.activeInHierarchy) instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>The large map is open.</summary>
    public static bool IsOpen() => instance != null && instance.m_mode == MapMode.Large;
    /// <summary>A pin's name is being typed on the large map.</summary>
    public static bool InTextInput() => IsOpen() && instance.m_namingPin;
    public void SetMapMode(MapMode mode) { m_mode = mode; if (mode != MapMode.Large) m_namingPin = false; }
    public void StartPinNaming() => m_namingPin = IsOpen();
}

public partial class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    bool m_visible;
    private Container m_currentContainer;

    void Awake() { if (gameObject.activeInHierarchy) instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance != null && instance.m_visible;

    /// <summary>Shows the player's inventory, with a container's when one is given.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(Container container, int activeGroup = 1)
    {
        m_visible = true;
        if (container != null && container != m_currentContainer) { CloseContainer(); m_currentContainer = container; }
    }

    public void Hide()
    {
        CloseContainer();
        m_visible = false;
    }

    /// <summary>Closes the shown container.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CloseContainer()
    {
        if (m_currentContainer == null) return;
        m_currentContainer.Close();
        m_currentContainer = null;
    }
}

public partial class Chat : MonoBehaviour
{
    public static Chat instance;
    bool m_focused;

    void Awake() { if (gameObject.activeInHierarchy) instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>The chat's input line has the keyboard (the player is typing).</summary>
    public bool HasFocus() => m_focused;
    public void SetFocus(bool focus) => m_focused = focus;
}
