// Stand-in for the game's Menu: the pause menu (Escape opens and closes it) and the settings screen made from m_settingsPrefab.
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Valheim.SettingsGui;

public partial class Menu : MonoBehaviour
{
    public static Menu instance;

    /// <summary>The settings screen: a canvas whose gameplay page holds the reset-tutorial button and controls with tooltips.</summary>
    public GameObject m_settingsPrefab;

    bool m_visible;
    GameObject m_settingsInstance;

    void Awake()
    {
        if (!gameObject.activeInHierarchy) return;
        instance = this;
        if (m_settingsPrefab == null) m_settingsPrefab = BuildSettingsPrefab();
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>The pause menu is on screen.</summary>
    public static bool IsVisible() => instance != null && instance.m_visible;

    /// <summary>One of the menu's screens (the settings) is open.</summary>
    public static bool IsActive() => instance != null && instance.m_settingsInstance != null;

    /// <summary>Escape closes the settings screen, or else opens or closes the pause menu.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (!ZInput.GetKeyDown(KeyCode.Escape, false)) return;
        if (m_settingsInstance != null) CloseSettings();
        else m_visible = !m_visible;
    }

    public void OpenSettings()
    {
        if (m_settingsInstance == null) m_settingsInstance = Instantiate(m_settingsPrefab, transform);
    }

    public void CloseSettings()
    {
        if (m_settingsInstance != null) Destroy(m_settingsInstance);
        m_settingsInstance = null;
    }

    /// <summary>The game's settings screen (kept under an inactive holder, so it never runs): its gameplay page with the reset-tutorial button in the game's font, and a control with a tooltip.</summary>
    static GameObject BuildSettingsPrefab()
    {
        var holder = new GameObject("_MenuPrefabs");
        holder.SetActive(false);
        GameObject settings = Element("Settings", holder.transform);
        settings.AddComponent<Canvas>().sortingOrder = 10;
        GameObject gameplay = Element("Gameplay", settings.transform);
        var font = new TMP_FontAsset { name = "Norse" };
        GameObject reset = Element("ResetTutorial", gameplay.transform);
        reset.AddComponent<Image>();
        var button = reset.AddComponent<Button>();
        Text(reset.transform, "Text", "Reset tutorials", font);
        GameObject tooltip = Element("Tooltip", settings.transform);
        tooltip.AddComponent<Image>();
        Text(tooltip.transform, "Topic", "", font);
        Text(tooltip.transform, "Text", "", font);
        tooltip.SetActive(false);
        GameObject control = Element("ShowTutorials", gameplay.transform);
        var toggle = control.AddComponent<Toggle>();
        gameplay.AddComponent<GameplaySettings>().Setup(button);
        control.AddComponent<SettingsTooltip>().Setup(tooltip, toggle);
        return settings;
    }

    static GameObject Element(string name, Transform parent)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        return go;
    }

    static void Text(Transform parent, string name, string text, TMP_FontAsset font)
    {
        var label = Element(name, parent).AddComponent<TextMeshProUGUI>();
        label.font = font;
        label.fontSharedMaterial = new Material { name = "Norse material" };
        label.text = text;
    }
}
