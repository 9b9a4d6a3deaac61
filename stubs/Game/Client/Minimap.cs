// Stand-in for the game's Minimap pins as the game client shows them: the pin list, adding and removing pins, the map's generation, and UpdatePins, which draws each pin's icon and name.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public partial class Minimap
{
    public enum PinType { Icon1 = 1, Icon2 = 2, Icon3 = 3, Icon4 = 6 }

    /// <summary>A pin's name element on the map.</summary>
    public class PinNameData
    {
        public TMP_Text PinNameText;
    }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
        /// <summary>Kept with the player's map; a pin that is not saved lasts only this session.</summary>
        public bool m_save;
        public bool m_checked;
        public long m_ownerID;
        public string m_author;
        public Image m_iconElement;
        public PinNameData m_NamePinData;
    }

    List<PinData> m_pins = new List<PinData>();
    bool m_hasGenerated;
    /// <summary>Set when the pins changed; the next frame redraws them.</summary>
    bool m_pinUpdateRequired;

    /// <summary>The map is made once the world is there (the stand-in has no map image to draw).</summary>
    void Start() => m_hasGenerated = true;

    void LateUpdate()
    {
        if (m_pinUpdateRequired) UpdatePins();
    }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L, string author = "")
    {
        var pin = new PinData { m_name = name, m_type = type, m_pos = pos, m_save = save, m_checked = isChecked, m_ownerID = ownerID, m_author = author };
        m_pins.Add(pin);
        m_pinUpdateRequired = true;
        return pin;
    }

    public void RemovePin(PinData pin)
    {
        if (pin.m_iconElement != null) Object.Destroy(pin.m_iconElement.gameObject);
        pin.m_iconElement = null;
        pin.m_NamePinData = null;
        m_pins.Remove(pin);
        m_pinUpdateRequired = true;
    }

    /// <summary>Gives each pin its icon and name elements and colours its icon: other players' pins are dimmed, checked pins half transparent.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdatePins()
    {
        m_pinUpdateRequired = false;
        Transform root = transform;
        List<PinData> pins = m_pins;
        int count = pins.Count;
        for (int i = 0; i < count; i++)
        {
            PinData pin = pins[i];
            if (pin.m_iconElement == null)
            {
                var icon = new GameObject("pin", typeof(RectTransform));
                icon.transform.SetParent(root, false);
                pin.m_iconElement = icon.AddComponent<Image>();
                var label = new GameObject("name", typeof(RectTransform));
                label.transform.SetParent(icon.transform, false);
                TMP_Text text = label.AddComponent<TextMeshProUGUI>();
                text.text = Localization.instance.Localize(pin.m_name);
                pin.m_NamePinData = new PinNameData { PinNameText = text };
            }
            Color color = pin.m_ownerID != 0L ? new Color(0.7f, 0.7f, 0.7f, 1f) : Color.white;
            if (pin.m_checked) color.a *= 0.5f;
            pin.m_iconElement.color = color;
        }
    }
}
