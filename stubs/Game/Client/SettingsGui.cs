// Stand-in for the game's settings screen parts (Valheim.SettingsGui): the gameplay page and the tooltip a settings control shows.
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Valheim.SettingsGui
{
    /// <summary>The gameplay page of the settings screen.</summary>
    public partial class GameplaySettings : MonoBehaviour
    {
        private Button m_resetTutorial;

        internal void Setup(Button resetTutorial) => m_resetTutorial = resetTutorial;
    }

    /// <summary>A settings control's tooltip: the tooltip object it shows, the control it belongs to and where it appears.</summary>
    public partial class SettingsTooltip : MonoBehaviour
    {
        public enum TooltipAlignment { Left, Right, Top, Bottom }

        private GameObject m_tooltip;
        private Selectable m_selectableOverride;
        private TooltipAlignment m_tooltipAlignment = TooltipAlignment.Right;

        internal void Setup(GameObject tooltip, Selectable selectable) { m_tooltip = tooltip; m_selectableOverride = selectable; }

        /// <summary>Writes the topic and the text into the tooltip's first two texts.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetTexts(string topic, string text)
        {
            if (m_tooltip == null) return;
            TMP_Text[] texts = m_tooltip.GetComponentsInChildren<TMP_Text>(true);
            if (texts.Length > 0) texts[0].text = topic ?? "";
            if (texts.Length > 1) texts[1].text = text ?? "";
        }
    }
}
