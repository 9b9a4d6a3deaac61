// Stand-in for the engine's text package (TMPro): texts, font assets, the dropdown, the input field and the default dropdown built from parts.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>
    /// Imitates the text package's texts, dropdown and input field as value holders. Their setters
    /// clamp, skip unchanged values and notify only on request, and a builder assembles the default
    /// dropdown hierarchy from named parts.
    /// </summary>
    [System.Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64 }
    public enum TextAlignmentOptions { TopLeft, Top, TopRight, Left, Center, Right, MidlineLeft, Midline, MidlineRight, BottomLeft, Bottom, BottomRight }
    public enum TextWrappingModes { NoWrap, Normal, PreserveWhitespace, PreserveWhitespaceNoWrap }
    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked }

    public partial class TMP_FontAsset : Object { }

    public abstract partial class TMP_Text : MaskableGraphic
    {
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public FontStyles fontStyle { get; set; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; }
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public bool richText { get; set; } = true;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode { get; set; }
    }

    public partial class TextMeshProUGUI : TMP_Text { }

    public partial class TMP_Dropdown : Selectable
    {
        public partial class OptionData
        {
            public string text;
            public OptionData() { }
            public OptionData(string text) => this.text = text;
        }
        public class DropdownEvent : UnityEvent<int> { }

        int m_value;
        public List<OptionData> options { get; set; } = new List<OptionData>();
        public DropdownEvent onValueChanged { get; set; } = new DropdownEvent();
        /// <summary>Shows the chosen option's text.</summary>
        public TMP_Text captionText { get; set; }
        /// <summary>The text of the list's item (copied for each option when the list opens).</summary>
        public TMP_Text itemText { get; set; }
        /// <summary>The list that opens below the dropdown.</summary>
        public RectTransform template { get; set; }
        /// <summary>The chosen option (a user's choice sets it).</summary>
        public int value { get => m_value; set => Set(value, true); }
        public void SetValueWithoutNotify(int input) => Set(input, false);
        public void ClearOptions() { options.Clear(); m_value = 0; RefreshShownValue(); }
        public void AddOptions(List<string> texts) { foreach (string text in texts) options.Add(new OptionData(text)); RefreshShownValue(); }
        public void RefreshShownValue() { if (captionText != null) captionText.text = m_value >= 0 && m_value < options.Count ? options[m_value].text : ""; }

        void Set(int input, bool notify)
        {
            int clamped = Mathf.Clamp(input, 0, Mathf.Max(0, options.Count - 1));
            if (m_value == clamped) return;
            m_value = clamped;
            RefreshShownValue();
            if (notify) onValueChanged.Invoke(clamped);
        }
    }

    public partial class TMP_InputField : Selectable
    {
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
        public class OnChangeEvent : UnityEvent<string> { }

        string m_text = "";
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public RectTransform textViewport { get; set; }
        /// <summary>Shows the field's text.</summary>
        public TMP_Text textComponent { get; set; }
        public LineType lineType { get; set; }
        public ContentType contentType { get; set; }
        /// <summary>Most characters a user may type (0: no limit).</summary>
        public int characterLimit { get; set; }
        /// <summary>The field's text (what a user typed sets it).</summary>
        public string text { get => m_text; set => Set(value, true); }
        public void SetTextWithoutNotify(string input) => Set(input, false);

        void Set(string input, bool notify)
        {
            input ??= "";
            if (m_text == input) return;
            m_text = input;
            // Unlike the package, a Password field's text is copied to the label as typed, not
            // masked.
            if (textComponent != null) textComponent.text = input;
            if (notify) onValueChanged.Invoke(input);
        }
    }

    /// <summary>Builds the package's default controls from parts.</summary>
    public static partial class TMP_DefaultControls
    {
        public partial struct Resources { public Sprite standard, background, inputField, knob, checkmark, dropdown, mask; }

        /// <summary>
        /// A dropdown: its image and TMP_Dropdown, a "Label" caption, an "Arrow", and an inactive
        /// "Template" list (image, ScrollRect with "Viewport", "Content", an "Item" toggle with
        /// "Item Background", "Item Checkmark" and "Item Label", and a "Scrollbar"), with three
        /// placeholder options.
        /// </summary>
        public static GameObject CreateDropdown(Resources resources)
        {
            GameObject root = Element("Dropdown", null);
            root.AddComponent<Image>().sprite = resources.standard;
            var dropdown = root.AddComponent<TMP_Dropdown>();
            TextMeshProUGUI caption = Element("Label", root).AddComponent<TextMeshProUGUI>();
            Element("Arrow", root).AddComponent<Image>().sprite = resources.dropdown;

            GameObject template = Element("Template", root);
            template.AddComponent<Image>().sprite = resources.background;
            var scroll = template.AddComponent<ScrollRect>();
            GameObject viewport = Element("Viewport", template);
            // Unlike the package, the viewport gets no Mask, so the list's content is not clipped.
            viewport.AddComponent<Image>().sprite = resources.mask;
            GameObject content = Element("Content", viewport);
            GameObject item = Element("Item", content);
            var toggle = item.AddComponent<Toggle>();
            toggle.targetGraphic = Element("Item Background", item).AddComponent<Image>();
            Image check = Element("Item Checkmark", item).AddComponent<Image>();
            check.sprite = resources.checkmark;
            toggle.graphic = check;
            TextMeshProUGUI itemLabel = Element("Item Label", item).AddComponent<TextMeshProUGUI>();
            GameObject bar = Element("Scrollbar", template);
            bar.AddComponent<Image>().sprite = resources.background;
            var scrollbar = bar.AddComponent<Scrollbar>();
            scrollbar.direction = Scrollbar.Direction.BottomToTop;
            GameObject handle = Element("Handle", Element("Sliding Area", bar));
            scrollbar.targetGraphic = handle.AddComponent<Image>();
            scrollbar.handleRect = (RectTransform)handle.transform;
            scroll.content = (RectTransform)content.transform;
            scroll.viewport = (RectTransform)viewport.transform;
            scroll.horizontal = false;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            // The package also sets verticalScrollbarVisibility to AutoHideAndExpandViewport, but
            // here it stays Permanent.
            scroll.verticalScrollbar = scrollbar;
            template.SetActive(false);

            dropdown.targetGraphic = root.GetComponent<Image>();
            dropdown.template = (RectTransform)template.transform;
            dropdown.captionText = caption;
            dropdown.itemText = itemLabel;
            dropdown.AddOptions(new List<string> { "Option A", "Option B", "Option C" });
            return root;
        }

        /// <summary>
        /// Unlike the package, no sizes, anchors, fonts or colours are set, so every element keeps
        /// RectTransform defaults.
        /// </summary>
        static GameObject Element(string name, GameObject parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            if (parent != null) go.transform.SetParent(parent.transform, false);
            return go;
        }
    }
}
