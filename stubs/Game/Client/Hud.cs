// Stand-in for the game's Hud: the crosshairs (plain and bow) and the build menu's piece selection window.
using UnityEngine;
using UnityEngine.UI;

public partial class Hud : MonoBehaviour
{
    public static Hud instance;

    public Image m_crosshair;
    public Image m_crosshairBow;
    /// <summary>The build menu's piece list (shown while choosing a piece to build).</summary>
    public GameObject m_pieceSelectionWindow;

    void Awake()
    {
        if (!gameObject.activeInHierarchy) return;
        instance = this;
        if (m_crosshair == null) m_crosshair = Child("crosshair").AddComponent<Image>();
        if (m_crosshairBow == null) m_crosshairBow = Child("crosshair_bow").AddComponent<Image>();
        if (m_pieceSelectionWindow == null) { m_pieceSelectionWindow = Child("PieceSelection"); m_pieceSelectionWindow.SetActive(false); }
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsPieceSelectionVisible() => instance != null && instance.m_pieceSelectionWindow != null && instance.m_pieceSelectionWindow.activeSelf;

    GameObject Child(string name)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(transform, false);
        return go;
    }
}
