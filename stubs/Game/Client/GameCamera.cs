// Stand-in for the game's GameCamera: the wheel zooms the camera, and the mouse is captured while no game UI needs the cursor.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    /// <summary>Camera distance behind the player.</summary>
    public float m_distance = 4f;
    public float m_minDistance = 1f;
    public float m_maxDistance = 8f;
    public float m_zoomSens = 10f;

    void Awake()
    {
        if (!gameObject.activeInHierarchy) return;
        instance = this;
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    void LateUpdate() => UpdateCamera(Time.unscaledDeltaTime);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCamera(float dt)
    {
        UpdateMouseCapture();
        m_distance = Mathf.Clamp(m_distance - ZInput.GetMouseScrollWheel() * m_zoomSens, m_minDistance, m_maxDistance);
    }

    /// <summary>Frees the cursor while a game UI is open, and captures it otherwise.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateMouseCapture()
    {
        bool free = Menu.IsVisible() || Menu.IsActive() || InventoryGui.IsVisible() || Console.IsVisible() || TextInput.IsVisible() || Minimap.IsOpen()
            || Chat.instance != null && Chat.instance.HasFocus();
        Cursor.lockState = free ? CursorLockMode.None : CursorLockMode.Locked;
        Cursor.visible = free;
    }
}
