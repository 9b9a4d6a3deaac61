/*
 * Builds and runs a full-screen settings dialog over Valheim's menu. It borrows a native button,
 * that button's font and a tooltip prefab from the game's settings prefab, so its controls match
 * the game's. Open builds the canvas once and only reactivates it afterwards. Refresh then
 * destroys every row and rebuilds the server, client or administration scope from the current
 * fields, keeping the scroll offset. Callers fill the state fields (Rows, connection strings,
 * Preferences, trace flags) and the Action callbacks. Server switches and dropdowns snap back to
 * their shown value and only report the click, so a new value appears after the caller refreshes
 * with new state. Wheel scrolling and slider drags are driven by ScrollUnderPointer and
 * UpdateSliderPointer, which read the mouse state directly each time they run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Valheim.SettingsGui;
using TMPro;
using ModerationRow = HeimKit.Core.Control.ModerationRow;
using RosterGroup = HeimKit.Core.Control.RosterGroup;
using SwitchState = HeimKit.Core.Control.Models.SwitchState;
using NumericSettingState = HeimKit.Core.Control.Models.NumericSettingState;
using SwitchStatus = HeimKit.Core.Control.Models.SwitchStatus;
using UnavailableReason = HeimKit.Core.Control.Models.UnavailableReason;

namespace HeimKit.Client;

public sealed partial class ControlPanelView : MonoBehaviour {
    static readonly Color FrameGold = new Color(0.73f, 0.46f, 0.17f, 0.92f);
    static readonly Color PanelNavy = new Color(0.041f, 0.084f, 0.126f);
    static readonly Color HighlightGold = new Color(1f, 0.78f, 0.43f);
    static readonly Color Ivory = new Color(0.98f, 0.93f, 0.83f);
    /// <summary>
    /// Plain text for the headline, admin line and footer. An empty AdminMessage hides the admin
    /// line altogether.
    /// </summary>
    internal string ConnectionType = "", ConnectionStatus = "", Access = "";
    internal string Footer = "", AdminMessage = "", SettingsSource = "";
    internal string MenuShortcut = "", LocalConfigHelp = "";
    /// <summary>
    /// Sidebar categories of the client scope. The first is the default, and a name draws more than
    /// its title only when it matches a case in AddClientSettings.
    /// </summary>
    static readonly string[] ClientCategories = {"General", "HeimDefender",
        "SharedMap", "TameControls", "TameTravel"};
    string _clientCategory = "General";
    internal ClientSettings Preferences;
    /// <summary>
    /// True while the attack key button waits for a key. Changing scope, category or entering
    /// administration resets it to false.
    /// </summary>
    internal bool ChoosingAttackKey;
    /// <summary>
    /// Called after the attack key buttons set ChoosingAttackKey or clear the key, in place of a
    /// direct Refresh.
    /// </summary>
    internal Action RefreshPreferences;
    internal bool TraceTameTravel;
    internal Action<bool> SetTameTravelTrace;
    internal bool HeimDefenderTrace;
    internal Action<bool> SetHeimDefenderTrace;
    internal bool MapMarkers;
    internal bool MapTrace;
    internal Action<bool> SetMapMarkers;
    internal Action<bool> SetMapTrace;
    internal bool TraceInteractions;
    internal Action<bool> SetInteractionTrace;
    /// <summary>
    /// Receives the switch that was clicked. The toggle itself is put back to the entry's value, so
    /// the change shows only after new state arrives and the view refreshes.
    /// </summary>
    internal Action<SwitchState> Click;
    /// <summary>
    /// Receives a numeric setting and a requested value, from an Apply button or from the index
    /// chosen in the bolt dropdown.
    /// </summary>
    internal Action<NumericSettingState, double> ApplyNumber;
    /// <summary>
    /// One server feature block: an optional master switch in Entry, sub-switches in Options and
    /// numeric settings in Numbers, each carrying its own feedback text.
    /// </summary>
    internal sealed class Row {
        internal readonly string Name, Status;
        internal SwitchState? Entry;
        internal readonly List<Option> Options = new();
        /// <summary>Numeric settings in the same feature block.</summary>
        internal readonly List<(NumericSettingState Entry,
            string Feedback)> Numbers = new();
        /// <summary>
        /// Feedback shown under the master switch.
        /// </summary>
        internal string Feedback = "";
        internal Row(string name, string status) { Name = name; Status = status; }
    }
    internal IReadOnlyList<Row> Rows = Array.Empty<Row>();
    internal readonly struct Option {
        internal readonly SwitchState Entry;
        internal readonly string Feedback;
        internal Option(SwitchState entry, string feedback) =>
            (Entry, Feedback) = (entry, feedback);
    }

    /// <summary>
    /// Unapplied text typed into numeric fields, keyed by (module, key). It lets typing survive the
    /// rebuild each Refresh performs. Close discards it.
    /// </summary>
    readonly Dictionary<(string, string), string> _numberDrafts = new();
    /// <summary>
    /// Editable sliders from the current rebuild, keyed like the drafts. It is cleared on every
    /// Refresh, so UpdateSliderPointer only reaches sliders that still exist.
    /// </summary>
    readonly Dictionary<(string, string), ControlPanelSlider> _visibleSliders = new();
    (string Module, string Key)? _grabbedSlider;
    /// <summary>
    /// The value TryGrab reported when the current drag began. It is passed back on every MoveThumb
    /// call of that drag.
    /// </summary>
    float _grabOffset;
    /// <summary>
    /// Name of the selected server feature. A null or vanished name falls back to the first row.
    /// </summary>
    string _selected;
    bool _clientSettings;
    /// <summary>
    /// Server view scroll offset, saved when leaving that view and restored by ShowScope(false).
    /// </summary>
    Vector2 _serverScrollPosition;
    ControlPanelArtwork _artwork;
    Button _serverTab, _clientTab;
    RectTransform _sidebar, _divider, _navigation;
    GameObject _canvas;
    /// <summary>
    /// Native button whose canvas, font, material and style the dialog copies. Label cannot work
    /// without _textStyle taken from it.
    /// </summary>
    Button _buttonStyle;
    TMP_Text _textStyle;
    GameObject _tooltipTemplate;
    RectTransform _tooltipLayer;
    RectTransform _content;
    ScrollRect _scroll;
    TextMeshProUGUI _headline, _footer, _admin;

    /// <summary>
    /// Returns false and shows nothing when the menu, its settings prefab, the gameplay settings,
    /// the borrowed button or its font is missing. A missing tooltip template is tolerated;
    /// tooltips are then skipped.
    /// </summary>
    internal bool Open(Action close) {
        var menu = Menu.instance;
        if (menu == null || menu.m_settingsPrefab == null) return false;
        // Builds only when no live canvas exists. DisposeCanvas first releases artwork left over
        // from a canvas that was destroyed.
        if (_canvas == null) {
            DisposeCanvas();
            var prefab = menu.m_settingsPrefab;
            var gameplay = prefab
                .GetComponentInChildren<GameplaySettings>(true);
            if (!gameplay) return false;

            // Valheim stores tooltip assets privately on each control rather
            // than publishing one settings-tooltip asset; borrow the first
            // native instance found.
            foreach (var control in prefab
                .GetComponentsInChildren<SettingsTooltip>(true)) {
                // Harmony's Traverse reads the private m_tooltip field. Controls where it is empty
                // are passed over until one yields a template.
                _tooltipTemplate = Traverse.Create(control)
                    .Field<GameObject>("m_tooltip").Value;
                if (_tooltipTemplate) break;
            }

            // Borrow a native compact button to reuse widget visuals rather
            // than recreating Valheim's Common materials piece by piece.
            _buttonStyle = Traverse.Create(gameplay)
                .Field<Button>("m_resetTutorial").Value;
            // Without this button there is no font to build labels from, so opening fails instead
            // of producing a broken dialog.
            if (!_buttonStyle) return false;
            _textStyle = _buttonStyle.GetComponentInChildren<TMP_Text>(true);
            if (!_textStyle || !_textStyle.font) return false;
            Build(close);
        }
        // Activation must come before any Refresh, because Refresh returns early while the canvas
        // is inactive.
        _canvas.SetActive(true);
        return true;
    }

    internal void Close() {
        if (_administration) ClearModeration();
        _canvas?.SetActive(false);
        _numberDrafts.Clear();
        _grabbedSlider = null;
    }

    internal void ResetRows() {
        _selected = null;
        _clientCategory = ClientCategories[0];
        _clientSettings = false;
        _serverScrollPosition = Vector2.zero;
        if (_canvas) _content.anchoredPosition = Vector2.zero;
    }

    /// <summary>
    /// Creates the whole widget tree once under this component: backdrop, framed dialog, banner,
    /// scope tabs, headline, admin line, a body with sidebar, divider and scrolling detail pane, a
    /// footer, and a top tooltip layer. Only the row contents are rebuilt later.
    /// </summary>
    void Build(Action close) {
        var panel = Rect("HeimKit Settings", transform);
        _canvas = panel.gameObject;
        // Kept inactive while it is built; Open activates it afterwards.
        _canvas.SetActive(false);
        var canvas = _canvas.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        var settingsCanvas = _buttonStyle.GetComponentInParent<Canvas>(true);
        // Draws 20 above the native settings canvas when one is found, so the dialog covers the
        // game's own settings screen.
        canvas.sortingOrder = settingsCanvas == null ? 20 :
            settingsCanvas.rootCanvas.sortingOrder + 20;
        var scaler = _canvas.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1536, 900);
        // Expand keeps the whole 1536 by 900 reference area on screen at any aspect ratio, so the
        // 1140 by 674 dialog always fits.
        scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.Expand;
        _canvas.AddComponent<GraphicRaycaster>();

        var shade = Rect("Backdrop", panel);
        Stretch(shade);
        shade.gameObject.AddComponent<Image>().color =
            new Color(0, 0, 0, 0.55f);

        var dialog = Rect("Dialog", panel);
        dialog.sizeDelta = new Vector2(1140, 674);
        dialog.gameObject.AddComponent<Image>().color = PanelNavy;
        _artwork = new ControlPanelArtwork();

        // The same repetitive oak silhouette runs continuously behind the
        // superimposed panels; each surface is a bounded region of it.
        var timberField = Rect("Blue timber", dialog);
        Stretch(timberField, 4f, 4f);
        _artwork.Paint(timberField, 0, 220, 512, 84);
        var timberShade = Rect("Timber shade", dialog);
        Stretch(timberShade, 4f, 4f);
        var timberShadow = timberShade.gameObject.AddComponent<Image>();
        timberShadow.color = new Color(PanelNavy.r, PanelNavy.g, PanelNavy.b,
            0.72f);
        timberShadow.raycastTarget = false;
        AddOuterFrame(dialog);

        var banner = Rect("HeimKit banner", dialog);
        banner.anchorMin = banner.anchorMax = new Vector2(.5f, 1f);
        banner.anchoredPosition = new Vector2(0, 22);
        banner.sizeDelta = new Vector2(1060, 119);
        // PaintBanner reports failure when its artwork is missing. The branch then builds a
        // smaller framed banner from pieces, falling back to a text wordmark if even that region
        // cannot be painted.
        if (!_artwork.PaintBanner(banner)) {
            // Keep the compact set where its artwork strip is unavailable.
            banner.anchoredPosition = new Vector2(0, 8);
            banner.sizeDelta = new Vector2(438, 90);
            var cap = banner.gameObject.AddComponent<Image>();
            cap.color = PanelNavy;
            cap.raycastTarget = false;
            var capField = Rect("Banner timber", banner);
            Stretch(capField, 3f, 3f);
            _artwork.Paint(capField, 0, 220, 512, 84);
            DrawFrame(banner);
            var icon = Rect("Shield", banner);
            icon.anchoredPosition = new Vector2(-163, 0);
            icon.sizeDelta = new Vector2(74, 78);
            _artwork.Paint(icon, 22, 6, 170, 185);
            var wordmark = Rect("Wordmark", banner);
            wordmark.anchoredPosition = new Vector2(41, 0);
            wordmark.sizeDelta = new Vector2(320, 78);
            if (!_artwork.Paint(wordmark, 214, 58, 358, 87)) {
                var text = Label(wordmark, "HeimKit", 58,
                    TextAlignmentOptions.Center);
                text.color = HighlightGold;
                Stretch(text.rectTransform);
            }
        }

        var frames = Rect("Dialog content", dialog);
        // Insets the content from the frame, then raises the top inset to 49 to clear the banner
        // hanging over the top edge.
        Stretch(frames, 19f, 30f);
        frames.offsetMax = new Vector2(-19f, -49f);
        Stack(frames, 6);

        var tabs = Rect("Settings scope", frames);
        Line(tabs);
        _serverTab = Button(tabs, "Server Settings", 0,
            () => ShowScope(false), ControlPanelArtwork.ButtonRole.Scope);
        _clientTab = Button(tabs, "Client Settings", 0,
            () => ShowScope(true), ControlPanelArtwork.ButtonRole.Scope);
        _adminTab = Button(tabs, "Server Administration", 0,
            ShowAdministration, ControlPanelArtwork.ButtonRole.Scope);
        // The three tabs split the row equally through flexibleWidth. The admin tab stays hidden
        // until Refresh finds Moderation.
        _adminTab.GetComponent<LayoutElement>().flexibleWidth = 1;
        _serverTab.GetComponent<LayoutElement>().flexibleWidth = 1;
        _clientTab.GetComponent<LayoutElement>().flexibleWidth = 1;
        _headline = Label(frames, "", 17, TextAlignmentOptions.Center);
        _headline.richText = true;
        _headline.textWrappingMode = TextWrappingModes.NoWrap;
        // Auto-sizing from 17 down to 12, then truncation, keeps the four status fields on one
        // 25-high line.
        _headline.enableAutoSizing = true;
        _headline.fontSizeMin = 12;
        _headline.fontSizeMax = 17;
        _headline.overflowMode = TextOverflowModes.Truncate;
        _headline.gameObject.AddComponent<LayoutElement>()
            .preferredHeight = 25;
        _admin = Label(frames, "", 15, TextAlignmentOptions.Center);

        var body = Rect("Settings frame", frames);
        body.gameObject.AddComponent<LayoutElement>().flexibleHeight = 1;
        body.gameObject.AddComponent<Image>().color =
            new Color(0, 0, 0, 0.18f);
        var split = Rect("Settings columns", body);
        Stretch(split, 1f, 1f);
        // The columns fill the body's full height, and zero spacing lets the divider touch both
        // panes.
        var columns = Line(split);
        columns.spacing = 0f;
        columns.childForceExpandHeight = true;

        // Valheim's settings sidebar occupies a fixed, narrow column. The
        // category buttons must live inside that column, separate from the
        // detail pane, rather than becoming a wide top tab bar.
        _sidebar = Rect("Feature tabs", split);
        var sidebarLayout = _sidebar.gameObject.AddComponent<LayoutElement>();
        sidebarLayout.minWidth = sidebarLayout.preferredWidth = 241f;
        _sidebar.gameObject.AddComponent<Image>().color =
            new Color(0, 0, 0, 0.23f);
        _navigation = Rect("Tabs", _sidebar);
        Stretch(_navigation, 8f, 8f);
        _navigation.offsetMax = new Vector2(-8f, -13f);
        Stack(_navigation, 3f);

        _divider = Rect("Tab divider", split);
        var dividerLayout = _divider.gameObject.AddComponent<LayoutElement>();
        dividerLayout.minWidth = dividerLayout.preferredWidth = 8;
        PaintTrim(_divider, 524, 204, 12, 140);

        var detail = Rect("Settings", split);
        var detailSize = detail.gameObject.AddComponent<LayoutElement>();
        // Zero minimum and preferred width with flexible 1 make the detail pane take exactly what
        // the 241-wide sidebar and 8-wide divider leave.
        detailSize.minWidth = detailSize.preferredWidth = 0;
        detailSize.flexibleWidth = 1f;
        detail.gameObject.AddComponent<Image>().color = new Color(0, 0, 0, 0.04f);
        _scroll = detail.gameObject.AddComponent<ScrollRect>();
        _scroll.horizontal = false;
        _scroll.movementType = ScrollRect.MovementType.Clamped;
        // Zero sensitivity turns off the ScrollRect's own wheel handling. ScrollUnderPointer
        // scrolls in fixed steps instead.
        _scroll.scrollSensitivity = 0;
        var area = Rect("Viewport", detail);
        Stretch(area, 18f, 14f);
        area.gameObject.AddComponent<RectMask2D>();
        _content = Rect("Rows", area);
        // Top-anchored and sized to its content, so anchoredPosition.y is the scroll offset that
        // Refresh and the scope switches save and restore.
        _content.anchorMin = new Vector2(0, 1);
        _content.anchorMax = Vector2.one;
        _content.pivot = new Vector2(0.5f, 1);
        _content.sizeDelta = Vector2.zero;
        Stack(_content, 5f);
        _content.gameObject.AddComponent<ContentSizeFitter>().verticalFit =
            ContentSizeFitter.FitMode.PreferredSize;
        _scroll.viewport = area;
        _scroll.content = _content;

        // Give the feature panel the same kind of integrated scrollbar
        // Valheim uses, centred on the content area's right edge instead of
        // hanging in the outer dialog margin.
        var bar = Rect("Scrollbar", detail);
        bar.anchorMin = new Vector2(1, 0);
        bar.anchorMax = Vector2.one;
        bar.pivot = new Vector2(1, 0.5f);
        bar.sizeDelta = new Vector2(10, -12);
        bar.anchoredPosition = new Vector2(-4, 0);
        bar.gameObject.AddComponent<Image>().color =
            new Color(0.12f, 0.09f, 0.07f, 0.95f);
        var handleRect = Rect("Handle", bar);
        Stretch(handleRect);
        var handle = handleRect.gameObject.AddComponent<Image>();
        handle.color = new Color(0.76f, 0.49f, 0.2f);
        var scrollbar = bar.gameObject.AddComponent<Scrollbar>();
        scrollbar.handleRect = handleRect;
        scrollbar.targetGraphic = handle;
        scrollbar.direction = Scrollbar.Direction.BottomToTop;
        _scroll.verticalScrollbar = scrollbar;
        _scroll.verticalScrollbarVisibility =
            ScrollRect.ScrollbarVisibility.AutoHide;
        // Narrows the viewport on the right so rows end before the 10-wide scrollbar, which spans
        // 14 to 4 units in from that edge.
        area.offsetMax = new Vector2(-24, -14);

        // Rails along the body's top and bottom, each reaching 19 units past both sides.
        AddRail(body, 1f, 0, 1f, -19f, 19f);
        AddRail(body, 0f, 0, 1f, -19f, 19f);

        var actions = Rect("Footer", frames);
        Line(actions).childAlignment = TextAnchor.MiddleLeft;
        var footerText = Rect("Connection details", actions);
        var footerLayout = footerText.gameObject.AddComponent<LayoutElement>();
        footerLayout.minWidth = footerLayout.preferredWidth = 0f;
        footerLayout.flexibleWidth = 1f;
        Stack(footerText, 2f);
        _footer = Label(footerText, "", 15, TextAlignmentOptions.MidlineLeft);
        // Created last among the panel's children, so tooltips draw above the rest of the dialog.
        _tooltipLayer = Rect("Tooltips", panel);
        Stretch(_tooltipLayer);
        Button(actions, "Close", 145, close,
            ControlPanelArtwork.ButtonRole.Close);
    }

    /// <summary>
    /// Switches between the server and client scopes and also leaves administration. Clicking the
    /// tab already shown does nothing. The server offset is saved only when leaving the server view
    /// and is restored on return; the client view always starts at the top.
    /// </summary>
    void ShowScope(bool clientSettings) {
        if (_clientSettings == clientSettings && !_administration) return;
        if (!_administration && !_clientSettings) _serverScrollPosition =
            _content.anchoredPosition;
        _administration = false;
        _target = null;
        ChoosingAttackKey = false;
        _clientSettings = clientSettings;
        // Stops leftover scroll velocity so it does not carry into the new scope.
        _scroll.StopMovement();
        _content.anchoredPosition = clientSettings ? Vector2.zero :
            _serverScrollPosition;
        Refresh();
    }

    /// <summary>
    /// Does nothing while the canvas is missing or hidden, so callers may call it at any time.
    /// Otherwise it restyles the tabs and status texts, destroys all rows, builds the active scope
    /// and forces an immediate layout pass. The saved scroll offset is then applied to content that
    /// already has its new height.
    /// </summary>
    internal void Refresh() {
        if (!_canvas || !_canvas.activeSelf) return;
        _adminTab.gameObject.SetActive(Moderation != null);
        if (Moderation != null) SetSelected(_adminTab, _administration, true);
        SetSelected(_serverTab, !_clientSettings && !_administration, true);
        SetSelected(_clientTab, _clientSettings, true);
        var separator = "  <color=#9F8055>|</color>  ";
        // The client scope shows a fixed note. The other scopes show the four connection fields
        // joined by a gold bar.
        _headline.text = _clientSettings ? "Applies to this installation" : string.Join(separator, new[] {
            StatusField("Type", ConnectionType),
            StatusField("Status", ConnectionStatus),
            StatusField("Access", Access),
            StatusField("Settings", SettingsSource)});
        // In administration, any non-empty AdminMessage is replaced by a fixed explanation.
        // Elsewhere the message is shown as it is.
        _admin.text = _administration && AdminMessage.Length != 0
            ? "Ban and unban are unavailable because AllowAdminChanges is off on this server."
            : AdminMessage;
        // The admin line is hidden in the client scope and whenever AdminMessage is empty.
        _admin.gameObject.SetActive(!_clientSettings && AdminMessage.Length != 0);
        _footer.text = Footer;
        // Administration uses the full width: sidebar and divider are hidden, and its group
        // buttons sit inside the content.
        _sidebar.gameObject.SetActive(!_administration);
        _divider.gameObject.SetActive(!_administration);
        var scrollPosition = _content.anchoredPosition;
        // Cleared before rebuilding, because the old sliders are destroyed and AddNumber registers
        // the new editable ones.
        _visibleSliders.Clear();
        ClearRows(_content);
        if (_administration) AddModeration();
        else if (_clientSettings) AddClientSettings();
        else AddServerSettings();
        LayoutRebuilder.ForceRebuildLayoutImmediate(_content);
        _content.anchoredPosition = scrollPosition;
    }

    /// <summary>
    /// Wraps the label in gold rich text. Only the headline enables rich text; Label turns it off
    /// everywhere else.
    /// </summary>
    static string StatusField(string label, string value) => "<color=#DBB477>" +
        label + ":</color> " + value;

    /// <summary>
    /// Finds the row named _selected, falls back to the first row, and writes the result back, so a
    /// feature that disappears moves the selection. Every row gets a sidebar button, but only the
    /// selected row is drawn in the detail pane. With no rows, both stay empty.
    /// </summary>
    void AddServerSettings() {
        ClearRows(_navigation);
        Row selectedFeature = null;
        foreach (var row in Rows)
            if (row.Name == _selected) { selectedFeature = row; break; }
        if (selectedFeature == null && Rows.Count != 0)
            selectedFeature = Rows[0];
        _selected = selectedFeature?.Name;
        foreach (var row in Rows) AddCategoryButton(row.Name,
            ReferenceEquals(row, selectedFeature));
        if (selectedFeature != null) AddRow(selectedFeature);
    }

    /// <summary>
    /// Shared by both scopes. A click sets the client category or the server feature, depending on
    /// the scope at the time of the click, and jumps back to the top.
    /// </summary>
    void AddCategoryButton(string name, bool selected) {
        var button = Button(_navigation, name, 0, () => {
            if (_clientSettings) _clientCategory = name;
            else _selected = name;
            ChoosingAttackKey = false;
            _scroll.StopMovement();
            _content.anchoredPosition = Vector2.zero;
            Refresh();
        }, ControlPanelArtwork.ButtonRole.Feature);
        var item = button.GetComponent<LayoutElement>();
        item.minHeight = item.preferredHeight = 30;
        var label = button.GetComponentInChildren<TMP_Text>();
        label.alignment = TextAlignmentOptions.MidlineLeft;
        label.fontSize = 17;
        // Leaves 43 units on the left for the 24-wide icon that AddFeatureIcon places 11 units in.
        label.rectTransform.offsetMin = new Vector2(43, 0);
        AddFeatureIcon(button.GetComponent<RectTransform>(), name);
        SetSelected(button, selected);
    }

    /// <summary>Settings that apply to this PC.</summary>
    void AddClientSettings() {
        // The sidebar is rebuilt from ClientCategories on every refresh, with the current category
        // marked.
        ClearRows(_navigation);
        foreach (var category in ClientCategories)
            AddCategoryButton(category, category == _clientCategory);
        Label(_content, _clientCategory, 29,
            TextAlignmentOptions.MidlineLeft).color = HighlightGold;
        // Dispatches on the category name. A name without a case here shows only its title.
        switch (_clientCategory) {
        case "General":
            AddGeneralPreferences();
            break;
        case "HeimDefender":
            AddClientSwitch("Debug logging", HeimDefenderTrace, SetHeimDefenderTrace,
                "Record native Ballista targets and ammunition observed on this PC.");
            break;
        case "SharedMap":
            AddClientSwitch("Automatic markers", MapMarkers, SetMapMarkers,
                "Show nearby discoveries without visiting a cartography table.");
            AddClientSwitch("Debug logging", MapTrace, SetMapTrace,
                "Record marker delivery and personal-map reconciliation on this PC.");
            break;
        case "TameControls":
            // Draws nothing beyond the title while Preferences is null.
            if (Preferences is {} prefs)
                AddTameControlsPreferences(prefs);
            break;
        case "TameTravel":
            AddClientSwitch("Debug logging", TraceTameTravel, SetTameTravelTrace,
                "Record local portal and dungeon trips and nearby animal IDs on this PC.");
            break;
        }
    }

    /// <summary>
    /// Shows the menu shortcut read-only. The framed value gets a Selectable with no transition or
    /// navigation, which serves as the anchor AddTooltip requires.
    /// </summary>
    void AddGeneralPreferences() {
        var shortcut = Rect("Menu shortcut", _content);
        Line(shortcut);
        var name = Label(shortcut, "Menu shortcut", 18,
            TextAlignmentOptions.MidlineLeft);
        var value = Label(shortcut, MenuShortcut, 19,
            TextAlignmentOptions.Center);
        var layout = value.gameObject.AddComponent<LayoutElement>();
        layout.minWidth = 68;
        layout.minHeight = 32;
        DrawFrame(value.rectTransform);
        var selectable = value.gameObject.AddComponent<Selectable>();
        selectable.transition = Selectable.Transition.None;
        selectable.navigation = new Navigation { mode = Navigation.Mode.None };
        AddTooltip(name, selectable, "Menu shortcut", LocalConfigHelp);
        Notice(_content, "Edit heimkit.client.cfg and restart Valheim to change it.");
        AddClientSwitch("Object interaction logging", TraceInteractions,
            SetInteractionTrace,
            "Record container actions immediately in this client's BepInEx log.");
    }

    /// <summary>
    /// These switches write straight into the ClientSettings entries, unlike server switches, which
    /// go through Click. The attack key buttons only set ChoosingAttackKey or clear the key and
    /// then call RefreshPreferences. Reading the next key press is left to whatever code watches
    /// ChoosingAttackKey.
    /// </summary>
    void AddTameControlsPreferences(ClientSettings prefs) {
        AddClientSwitch("Pet follow toggle", prefs.Pet.Value,
            value => prefs.Pet.Value = value,
            "Pet an adult tame to follow or stay.");
        AddClientSwitch("Directed attack", prefs.Attack.Value,
            value => prefs.Attack.Value = value,
            "Use the attack shortcut and extend your following asksvin’s " +
            "defense range to 50 m.");
        AddClientSwitch("Debug logging", prefs.TraceControls.Value,
            value => prefs.TraceControls.Value = value,
            "Trace local tame orders.");
        var attack = Rect("Attack shortcut", _content);
        Line(attack);
        Button(attack, ChoosingAttackKey ? "Press a key" :
            "Attack key: " + prefs.AttackKey.Value, 190, () => {
            ChoosingAttackKey = true;
            RefreshPreferences?.Invoke();
        });
        Button(attack, "Clear", 90, () => {
            ChoosingAttackKey = false;
            prefs.AttackKey.Value = KeyCode.None;
            RefreshPreferences?.Invoke();
        });
        // A non-null result from KeyConflict names the other binding and adds a warning; null adds
        // nothing.
        if (HeimKit.Features.TameControls.TameControlsClient.KeyConflict(
            prefs.AttackKey.Value, prefs.MenuKey.Value) is {} conflict)
            Notice(_content, "Shortcut also bound to " + conflict +
                ". Rebind either action to use it.");
    }

    /// <summary>
    /// The save callback may be null. The checkbox then changes on screen but nothing is stored.
    /// </summary>
    void AddClientSwitch(string label, bool enabled, Action<bool> save,
        string description) {
        var toggle = AddCheckboxRow(_content, label, enabled, description);
        toggle.onValueChanged.AddListener(value => save?.Invoke(value));
    }

    /// <summary>
    /// Each child is deactivated at once because Destroy takes effect only at the end of the frame.
    /// Inactive children are left out of the immediate layout rebuild that follows, so old rows
    /// neither show nor take up space.
    /// </summary>
    void ClearRows(Transform parent) {
        foreach (Transform child in parent) {
            child.gameObject.SetActive(false);
            UnityEngine.Object.Destroy(child.gameObject);
        }
    }

    /// <summary>
    /// Draws one feature block: a header with title and status, a note when unavailable, the master
    /// and sub-switches, then the numeric settings. Server Diagnostics is handled separately: it
    /// lists only its options, with DebugVerbosity shown as a Normal/Verbose dropdown.
    /// </summary>
    void AddRow(Row row) {
        var header = Rect("Feature status", _content);
        Line(header);
        var title = Label(header, row.Name, 29,
            TextAlignmentOptions.MidlineLeft);
        title.color = HighlightGold;
        FillLine(title);
        if (row.Name == "Server Diagnostics") {
            foreach (var option in row.Options) {
                var state = option.Entry;
                if (state.Definition.Key == "DebugVerbosity") {
                    var picker = Rect("Log detail", _content);
                    Line(picker);
                    AddDropdown(picker, state.Definition.Label,
                        new List<string> { "Normal", "Verbose" },
                        state.Value ? 1 : 0, CanEdit, choice => {
                            // Reports a click only when the chosen level differs from the current
                            // flag. For example, choosing index 1 while Value is false calls
                            // Click.
                            if ((choice == 1) != state.Value)
                                Click?.Invoke(state);
                        });
                    Notice(_content, option.Feedback);
                } else
                    AddSwitchRow(_content, state, option.Feedback);
            }
            return;
        }
        var master = row.Entry;
        var status = master == null ? SwitchStatus.Unavailable : master.Value.Status;
        // An entry that is unavailable for a failure-protection reason counts as
        // locked and reads "Disabled after error". Other unavailable states, including a missing
        // master, read "Unavailable".
        var locked = status == SwitchStatus.Unavailable &&
            master?.Reason is
                UnavailableReason.FailureProtection;
        var value = status switch {
            SwitchStatus.On => "On",
            SwitchStatus.Off => "Off",
            _ => locked ? "Disabled after error" : "Unavailable",
        };
        Label(header, "Status:", 17, TextAlignmentOptions.MidlineLeft).color = Color.white;
        Label(header, value, 17, TextAlignmentOptions.MidlineLeft).color =
            locked ? new Color(1f, 0.6f, 0.44f) :
            status == SwitchStatus.On ? new Color(0.61f, 0.92f, 0.39f) :
            new Color(1f, 0.66f, 0.38f);

        // Keep the master-toggle divider short of the hammered frame so the
        // following controls do not appear attached to surrounding artwork.
        var rule = Rect("Feature heading rule", _content);
        rule.gameObject.AddComponent<LayoutElement>().preferredHeight = 1;
        var divider = rule.gameObject.AddComponent<Image>();
        divider.color = FrameGold;
        divider.raycastTarget = false;

        // Row.Status explains the unavailability and is shown only then.
        if (status == SwitchStatus.Unavailable)
            Notice(_content, row.Status);
        // Ten or more options use a two-column grid; under that threshold,
        // retain the single-column layout.
        if (row.Options.Count >= 10) {
            var columns = Rect("Switch columns", _content);
            var columnLine = Line(columns);
            columnLine.spacing = 22;
            columnLine.childAlignment = TextAnchor.UpperLeft;
            var first = AddSwitchColumn(columns);
            var second = AddSwitchColumn(columns);
            if (row.Entry is {} top) AddSwitchRow(first, top, row.Feedback);
            // A controlling switch owns one seat in the first column.
            int visible = (row.Entry == null ? 0 : 1) + row.Options.Count;
            // The first column takes half the visible switches, rounded up, minus the master's
            // seat. Eleven options plus a master make 12 visible, so 5 options join the master on
            // the left and 6 go right. Eleven options without a master split 6 and 5.
            int firstColumn = (visible + 1) / 2 - (row.Entry == null ? 0 : 1);
            for (int i = 0; i < row.Options.Count; i++) {
                var option = row.Options[i];
                AddSwitchRow(i < firstColumn ? first : second, option.Entry,
                    option.Feedback);
            }
        } else {
            if (row.Entry is {} topState) AddSwitchRow(_content, topState, row.Feedback);
            foreach (var option in row.Options) {
                var inserted = AddSwitchRow(_content, option.Entry, option.Feedback);
                // Only in the single-column layout is HeimDefender's BoltType dropdown placed on
                // the line returned for the FreeWoodBolts switch.
                if (row.Name == "HeimDefender" &&
                    option.Entry.Definition.Key == "FreeWoodBolts") {
                    foreach (var number in row.Numbers) {
                        if (number.Entry.Key == "BoltType")
                            AddBoltDropdown(inserted, number.Entry,
                                number.Feedback,
                                row.Entry is not {
                                    // True unless the master entry's reason is failure protection.
                                    // A missing master also gives true.
                                    Reason: UnavailableReason.FailureProtection });
                    }
                }
            }
        }
        foreach (var number in row.Numbers) {
            // HeimDefender's BoltType is never drawn as a numeric line. It appears only as the
            // dropdown beside FreeWoodBolts.
            if (row.Name != "HeimDefender" ||
                number.Entry.Key != "BoltType")
                AddNumber(number.Entry, number.Feedback,
                    row.Entry is not { Reason: UnavailableReason.FailureProtection });
        }
    }

    /// <summary>
    /// A zero preferred width with flexible 1 lets the two columns split the line evenly, whatever
    /// their label lengths.
    /// </summary>
    static RectTransform AddSwitchColumn(Transform parent) {
        var column = Rect("Switch column", parent);
        Stack(column, 3);
        var size = column.gameObject.AddComponent<LayoutElement>();
        size.minWidth = size.preferredWidth = 0;
        size.flexibleWidth = 1;
        return column;
    }

    /// <summary>
    /// Editable only with edit rights and no change pending. A click restores the toggle to
    /// entry.Value at once and reports the entry through Click, so the checkbox changes only when a
    /// rebuild brings the new value. Returns the row's line so callers can add controls beside the
    /// switch.
    /// </summary>
    Transform AddSwitchRow(Transform parent, SwitchState entry, string feedback) {
        var toggle = AddCheckboxRow(parent, entry.Definition.Label, entry.Value,
            SettingDescription(entry.Definition.Description));
        toggle.interactable = CanEdit && entry.PendingValue == null;
        toggle.onValueChanged.AddListener(_ => {
            toggle.SetIsOnWithoutNotify(entry.Value);
            Click?.Invoke(entry);
        });
        Notice(parent, feedback);
        return toggle.transform.parent;
    }

    /// <summary>
    /// The current value is cast to an index into BoltLabels, and the chosen index goes back
    /// through ApplyNumber as the requested numeric value. Feedback goes below in the content, not
    /// on the line.
    /// </summary>
    void AddBoltDropdown(Transform line, NumericSettingState entry,
        string feedback, bool available) {
        AddDropdown(line, entry.Label,
            new List<string>(HeimKit.Features.HeimDefender.HeimDefenderSettings.BoltLabels),
            (int)entry.Value, CanEdit && available,
            choice => ApplyNumber?.Invoke(entry, choice));
        Notice(_content, feedback);
    }

    /// <summary>
    /// Like the server switches, the dropdown snaps back to selected before calling apply, so a new
    /// choice shows only after a rebuild.
    /// </summary>
    void AddDropdown(Transform line, string label, List<string> options,
        int selected, bool editable, Action<int> apply) {
        Label(line, label, 17, TextAlignmentOptions.MidlineLeft);

        // Start from TextMeshPro's default dropdown, then restyle its
        // inactive and drop-down surfaces to the dialog's navy and oak finish.
        var widget = TMP_DefaultControls.CreateDropdown(
            new TMP_DefaultControls.Resources());
        widget.transform.SetParent(line, false);
        var size = widget.AddComponent<LayoutElement>();
        size.minWidth = size.preferredWidth = 165;
        size.minHeight = size.preferredHeight = 30;
        var dropdown = widget.GetComponent<TMP_Dropdown>();
        // The default TMP dropdown comes with placeholder options. Clearing them first leaves
        // exactly the given list.
        dropdown.ClearOptions();
        dropdown.AddOptions(options);
        StyleDropdown(dropdown);
        // Setting without notify keeps the initial selection from firing the listener added below.
        dropdown.SetValueWithoutNotify(selected);
        dropdown.RefreshShownValue();
        dropdown.interactable = editable;
        dropdown.onValueChanged.AddListener(choice => {
            dropdown.SetValueWithoutNotify(selected);
            apply(choice);
        });
    }

    /// <summary>
    /// Restyles the parts that TMP_DefaultControls.CreateDropdown builds, finding them by
    /// structure: the Arrow child, the template with its ScrollRect, the item Toggle that holds
    /// itemText, and the scrollbar.
    /// </summary>
    void StyleDropdown(TMP_Dropdown dropdown) {
        foreach (var text in new[] { dropdown.captionText, dropdown.itemText }) {
            text.font = _textStyle.font;
            text.fontSharedMaterial = _textStyle.fontSharedMaterial;
            text.fontStyle = _textStyle.fontStyle;
            text.fontSize = 17;
            text.color = Ivory;
            text.raycastTarget = false;
        }
        var field = Rect("Button face", dropdown.transform);
        Stretch(field);
        // Placed first so the face draws behind the caption and the arrow.
        field.SetAsFirstSibling();
        dropdown.GetComponent<Image>().enabled = false;
        dropdown.targetGraphic =
            ButtonSurface(field, ControlPanelArtwork.ButtonRole.Feature);
        dropdown.colors = ButtonColors();
        dropdown.captionText.rectTransform.offsetMin = new Vector2(10, 1);
        dropdown.captionText.rectTransform.offsetMax = new Vector2(-28, -1);
        var arrow = (RectTransform)dropdown.transform.Find("Arrow");
        arrow.GetComponent<Image>().enabled = false;
        var arrowText = Label(arrow, "▼", 14, TextAlignmentOptions.Center);
        arrowText.color = HighlightGold;
        Stretch(arrowText.rectTransform);

        var list = dropdown.template;
        list.GetComponent<Image>().color = PanelNavy;
        var listFrame = Rect("List frame", list);
        Stretch(listFrame);
        listFrame.SetAsFirstSibling();
        var listSurface = listFrame.gameObject.AddComponent<ControlPanelBevel>();
        listSurface.Surface = ControlPanelBevel.Finish.Recess;
        listSurface.raycastTarget = false;
        var listScroll = list.GetComponent<ScrollRect>();
        // The list's scrollbar is removed, and the list is sized to 30 per option plus 8 so every
        // option shows without scrolling. Three options give 98.
        listScroll.verticalScrollbar.gameObject.SetActive(false);
        listScroll.verticalScrollbar = null;
        Stretch(listScroll.viewport, 3f);
        var listItem = dropdown.itemText.transform.parent
            .GetComponent<Toggle>();
        ((RectTransform)listItem.transform).sizeDelta = new Vector2(0, 30);
        listScroll.content.sizeDelta = new Vector2(0, 38);
        list.sizeDelta = new Vector2(0, 30 * dropdown.options.Count + 8);
        listItem.targetGraphic.color = Color.white;
        var itemColors = ButtonColors();
        itemColors.normalColor = PanelNavy;
        itemColors.selectedColor = itemColors.highlightedColor =
            new Color(.29f, .18f, .08f);
        itemColors.pressedColor = new Color(.41f, .24f, .08f);
        listItem.colors = itemColors;
        var listMark = Rect("Gold checkmark", listItem.graphic.transform);
        Stretch(listMark, 2f, 2f);
        // The stock checkmark is hidden and replaced by a ControlPanelMark, which the item toggle
        // now shows and hides.
        listItem.graphic.enabled = false;
        var checkmark = listMark.gameObject.AddComponent<ControlPanelMark>();
        checkmark.IsCheckmark = true;
        checkmark.raycastTarget = false;
        listItem.graphic = checkmark;
        dropdown.itemText.rectTransform.offsetMin = new Vector2(27, 1);
    }

    /// <summary>
    /// Builds one numeric line: title with tooltip, then a slider. Editable entries also get a
    /// whole-number field and an Apply button, kept in step by the field's change handler.
    /// Read-only entries show the rounded current value as text and register no slider.
    /// </summary>
    void AddNumber(NumericSettingState entry, string feedback, bool available) {
        var line = Rect("Numeric setting", _content);
        Line(line);
        var title = Label(line, entry.Label, 18, TextAlignmentOptions.MidlineLeft);
        FillLine(title);
        var culture = System.Globalization.CultureInfo.InvariantCulture;
        // The current value rounded half away from zero, as invariant text; for example 2.5 shows
        // as 3. Typing this text again also discards the draft.
        var saved = Math.Round(entry.Value, MidpointRounding.AwayFromZero)
            .ToString("0", culture);
        var range = entry.Minimum.ToString(culture) + "–" +
            entry.Maximum.ToString(culture);
        var key = (entry.Module, entry.Key);
        bool editable = CanEdit && available;
        var slider = AddNumericSlider(line, entry, editable);
        var baseTooltip = entry.Description + "\n\nRange " + range + ". " +
            entry.Applies;
        var tooltip = feedback.Length == 0
            ? baseTooltip : baseTooltip + "\n\n" + feedback;
        var help = AddTooltip(title, slider, entry.Label, tooltip);
        if (!editable) {
            Label(line, saved, 18, TextAlignmentOptions.MidlineLeft);
            return;
        }
        // Only editable sliders are registered, so UpdateSliderPointer never drags a read-only
        // one. Dictionary.Add throws if two numbers in one rebuild share a module and key.
        _visibleSliders.Add(key, slider);
        var field = Rect("Value", line);
        var fieldSize = field.gameObject.AddComponent<LayoutElement>();
        fieldSize.minWidth = fieldSize.preferredWidth = 100;
        fieldSize.minHeight = fieldSize.preferredHeight = 35;
        var fieldBackground = field.gameObject.AddComponent<ControlPanelBevel>();
        fieldBackground.Surface = ControlPanelBevel.Finish.Recess;
        var viewport = Rect("Value viewport", field);
        Stretch(viewport, 6f, 2f);
        viewport.gameObject.AddComponent<RectMask2D>();
        var text = Label(viewport, "", 18, TextAlignmentOptions.Center);
        Stretch(text.rectTransform);
        var input = field.gameObject.AddComponent<TMP_InputField>();
        input.targetGraphic = fieldBackground;
        input.textViewport = viewport;
        input.textComponent = text;
        input.lineType = TMP_InputField.LineType.SingleLine;
        input.contentType = TMP_InputField.ContentType.IntegerNumber;
        input.characterLimit = 12;
        // A draft from an earlier rebuild takes precedence over the saved value, so typing
        // survives refreshes.
        input.SetTextWithoutNotify(_numberDrafts.TryGetValue(key, out var draft) ? draft : saved);
        var apply = Button(line, "Apply", 82, () => {
            // Apply ignores text that is not an accepted whole number. Otherwise it discards the
            // draft before reporting the value.
            if (!ValidNumber(out double value)) return;
            _numberDrafts.Remove(key);
            ApplyNumber?.Invoke(entry, value);
        }, ControlPanelArtwork.ButtonRole.Apply);
        input.onValueChanged.AddListener(raw => {
            // Typing the saved text back removes the draft; any other text is kept for the next
            // rebuild.
            if (raw == saved) _numberDrafts.Remove(key);
            else _numberDrafts[key] = raw;
            bool valid = ValidNumber(out double value);
            // Apply is enabled only for a valid value that differs from the current one. With a
            // value of 40, typing 40 or clearing the field leaves it disabled.
            apply.interactable = valid && value != entry.Value;
            if (valid) slider.SetValueWithoutNotify((float)value);
            text.color = valid ? Ivory : new Color(1f, 0.6f, 0.44f);
            help?.SetTexts(entry.Label, valid ? tooltip :
                tooltip + "\n\nEnter a whole number from " + range + ".");
        });
        // Moving the slider rewrites the field text. That runs the handler above, so the draft,
        // the Apply state and the tooltip update too.
        slider.onValueChanged.AddListener(value =>
            input.text = value.ToString("0", culture));
        // Runs the handler once, so the starting text gets its colour, Apply state and tooltip.
        input.onValueChanged.Invoke(input.text);

        // NumberStyles.None accepts digits only, with no sign, spaces or separators. The entry's
        // AcceptsWhole must then also accept the value.
        bool ValidNumber(out double value) =>
            double.TryParse(input.text, System.Globalization.NumberStyles.None,
                culture, out value) && entry.AcceptsWhole(value);
    }

    /// <summary>
    /// Builds a slider from parts: a clear hit area, a recessed track, a gold fill and a handle
    /// with a fixed-size thumb. Values are whole numbers from Minimum to Maximum, starting at the
    /// current value rounded half away from zero.
    /// </summary>
    ControlPanelSlider AddNumericSlider(RectTransform line,
        NumericSettingState entry, bool editable) {
        var sliderRect = Rect("Slider", line);
        var size = sliderRect.gameObject.AddComponent<LayoutElement>();
        size.minWidth = size.preferredWidth = 190;
        size.minHeight = size.preferredHeight = 35;
        AddTransparentHitArea(sliderRect);
        var area = Rect("Slider travel", sliderRect);
        Stretch(area, 10f);
        var backgroundRect = Rect("Track", area);
        SetSliderBar(backgroundRect, 11);
        var background =
            backgroundRect.gameObject.AddComponent<ControlPanelBevel>();
        background.Surface = ControlPanelBevel.Finish.Recess;
        background.raycastTarget = false;
        var fillAreaRect = Rect("Fill area", area);
        SetSliderBar(fillAreaRect, 6);
        var fillRect = Rect("Fill", fillAreaRect);
        Stretch(fillRect);
        var fill = fillRect.gameObject.AddComponent<ControlPanelBevel>();
        fill.Surface = ControlPanelBevel.Finish.Gold;
        fill.raycastTarget = false;
        var handle = Rect("Handle", area);
        handle.pivot = new Vector2(.5f, .5f);
        handle.sizeDelta = new Vector2(20, 0);
        handle.anchoredPosition = Vector2.zero;
        var thumbTexture = Rect("Gold slider thumb", handle);
        thumbTexture.anchorMax = thumbTexture.anchorMin = new Vector2(.5f, .5f);
        thumbTexture.pivot = new Vector2(.5f, .5f);
        thumbTexture.anchoredPosition = Vector2.zero;
        // Keep this on the travel area's vertical axis: the track is thinner
        // than a thumb, and stretching it vertically would nearly double
        // Unity's reported travel and cause every value to snap midway.
        thumbTexture.sizeDelta = new Vector2(24, 28);
        var thumb = thumbTexture.gameObject.AddComponent<ControlPanelMark>();
        thumb.raycastTarget = false;
        var slider = sliderRect.gameObject.AddComponent<ControlPanelSlider>();
        slider.fillRect = fillRect;
        slider.handleRect = handle;
        slider.targetGraphic = thumb;
        var colors = ColorBlock.defaultColorBlock;
        colors.normalColor = Color.white;
        colors.highlightedColor = new Color(1f, .97f, .86f);
        colors.pressedColor = new Color(.88f, .76f, .59f);
        colors.disabledColor = new Color(.75f, .75f, .75f);
        slider.colors = colors;
        slider.minValue = (float)entry.Minimum;
        slider.maxValue = (float)entry.Maximum;
        slider.wholeNumbers = true;
        slider.SetValueWithoutNotify(
            (float)Math.Round(entry.Value, MidpointRounding.AwayFromZero));
        slider.interactable = editable;
        return slider;
    }

    /// <summary>The interaction surface must not paint a pale layer over
    /// the hammered parchment; the fill and thumb provide the Valheim cue.</summary>
    static void AddTransparentHitArea(RectTransform rect) {
        // A fully clear image still has to receive raycasts. Turning off transparent-mesh culling
        // keeps the canvas renderer from culling it, which would also remove it from raycasting.
        var hitArea = rect.gameObject.AddComponent<Image>();
        hitArea.color = Color.clear;
        hitArea.canvasRenderer.cullTransparentMesh = false;
    }

    /// <summary>
    /// Spans the parent's full width, centred vertically at the given fixed height.
    /// </summary>
    static void SetSliderBar(RectTransform rect, float height = 11) {
        rect.anchorMin = new Vector2(0, .5f);
        rect.anchorMax = new Vector2(1, .5f);
        rect.sizeDelta = new Vector2(0, height);
    }

    /// <summary>
    /// Clones the borrowed native tooltip into the tooltip layer. It then wires a new
    /// SettingsTooltip on the label to the clone through private fields, anchored to the given
    /// Selectable and aligned below. Returns null and adds nothing when no template was found.
    /// </summary>
    SettingsTooltip AddTooltip(TMP_Text label, Selectable anchor,
        string title, string details) {
        if (!_tooltipTemplate) return null;
        var tooltip = UnityEngine.Object.Instantiate(_tooltipTemplate,
            _tooltipLayer, false);
        tooltip.SetActive(false);
        (tooltip.GetComponent<CanvasGroup>() ?? tooltip.AddComponent<CanvasGroup>())
            .blocksRaycasts = false;
        foreach (var text in tooltip.GetComponentsInChildren<TMP_Text>(true))
            text.richText = false;
        var help = label.gameObject.AddComponent<SettingsTooltip>();
        var fields = Traverse.Create(help);
        fields.Field<GameObject>("m_tooltip").Value = tooltip;
        fields.Field<Selectable>("m_selectableOverride").Value = anchor;
        fields.Field<SettingsTooltip.TooltipAlignment>("m_tooltipAlignment")
            .Value = SettingsTooltip.TooltipAlignment.Bottom;
        label.gameObject.AddComponent<ControlTooltipLifetime>()
            .Attach(tooltip, label);
        // Label creates text with raycasts off. Turning them on here lets the label receive the
        // pointer.
        label.raycastTarget = true;
        help.SetTexts(title, details);
        return help;
    }

    /// <summary>
    /// Removes the fixed apply-mode sentences from a server description wherever they occur and
    /// trims the ends. A description made only of those sentences ends up empty, and AddCheckboxRow
    /// then adds no tooltip.
    /// </summary>
    static string SettingDescription(string description) {
        foreach (var suffix in new[] {
            "File edits require a restart.", "HeimKit Settings applies changes live.",
            "The admin menu applies changes live.", "Restart after edits.",
            "Reloads during play.",
        }) description = description.Replace(suffix, "");
        return description.Trim();
    }

    /// <summary>Unity's movable slider listens for press, drag, and release.
    /// Monitor those buttons whole-surface so Valheim's clicks and scroll wheel
    /// retain the whole-surface hit area without changing settings behavior.</summary>
    internal void UpdateSliderPointer() {
        bool pressed = Input.GetMouseButtonDown(0);
        bool released = Input.GetMouseButtonUp(0);
        // Any call with the game unfocused, or with the left button neither pressed, held nor
        // released, ends a drag.
        if (!Application.isFocused ||
            (!pressed && !released && !Input.GetMouseButton(0))) {
            _grabbedSlider = null;
            return;
        }
        Vector2 point = Input.mousePosition;
        if (pressed) {
            _grabbedSlider = null;
            // Presses outside the scroll viewport start no drag, so sliders scrolled out of sight
            // cannot be grabbed.
            if (!RectTransformUtility.RectangleContainsScreenPoint(
                _scroll.viewport, point)) return;
            // The first registered slider whose TryGrab succeeds takes the drag.
            foreach (var item in _visibleSliders)
                if (item.Value.TryGrab(point, out _grabOffset)) {
                    _grabbedSlider = item.Key;
                    // The feature panel also owns scrolling; keep that scroll
                    // from fighting a deliberate slider drag.
                    _scroll.StopMovement();
                    break;
                }
        }
        // During a grab the thumb follows the pointer on each call. If a rebuild has replaced that
        // slider, its key is no longer found and the grab ends.
        if (_grabbedSlider is {} key &&
            _visibleSliders.TryGetValue(key, out var slider))
            slider.MoveThumb(point, _grabOffset);
        else _grabbedSlider = null;
        // On release the thumb still moves one last time before the grab is cleared.
        if (released) _grabbedSlider = null;
    }

    /// <summary>
    /// Over the viewport, each wheel event moves the content by a fixed 42 units, whatever the
    /// wheel's magnitude. With 420 units of overflow, one notch moves 0.1 of the normalized range.
    /// </summary>
    internal void ScrollUnderPointer() {
        float wheel = ZInput.GetMouseScrollWheel();
        if (wheel == 0 || !_scroll.viewport ||
            !RectTransformUtility.RectangleContainsScreenPoint(
                _scroll.viewport, Input.mousePosition)) return;
        float range = _content.rect.height - _scroll.viewport.rect.height;
        // Nothing happens when the content fits. This check also prevents division by zero below.
        if (range <= 0) return;
        _scroll.StopMovement();
        _scroll.verticalNormalizedPosition = Mathf.Clamp01(
            _scroll.verticalNormalizedPosition + Mathf.Sign(wheel) * 42f / range);
    }

    /// <summary>
    /// Zero preferred width with flexible 1 lets the label take all spare space on its line,
    /// pushing later controls to the right edge.
    /// </summary>
    static void FillLine(TMP_Text label) {
        var layout = label.gameObject.AddComponent<LayoutElement>();
        layout.minWidth = layout.preferredWidth = 0;
        layout.flexibleWidth = 1;
    }

    /// <summary>
    /// Builds a line with a 32 by 28 Toggle and a flexible label. The background bevel is chosen
    /// once: gold if the toggle starts on, recessed otherwise. A tooltip is added only when the
    /// description is non-empty.
    /// </summary>
    Toggle AddCheckboxRow(Transform parent, string title, bool enabled,
        string description) {
        var rect = Rect(title, parent);
        Line(rect);
        var boxRect = Rect("Switch", rect);
        var boxSize = boxRect.gameObject.AddComponent<LayoutElement>();
        boxSize.minWidth = boxSize.preferredWidth = 32;
        boxSize.minHeight = boxSize.preferredHeight = 28;
        var box = boxRect.gameObject.AddComponent<Toggle>();
        var background = Rect("Background", boxRect);
        background.sizeDelta = new Vector2(24, 24);
        var backgroundSurface =
            background.gameObject.AddComponent<ControlPanelBevel>();
        backgroundSurface.Surface = enabled
            ? ControlPanelBevel.Finish.Gold : ControlPanelBevel.Finish.Recess;
        box.targetGraphic = backgroundSurface;
        var check = Rect("Checkmark", boxRect);
        check.sizeDelta = new Vector2(22, 22);
        var mark = check.gameObject.AddComponent<ControlPanelMark>();
        mark.IsCheckmark = true;
        mark.raycastTarget = false;
        box.graphic = mark;
        box.SetIsOnWithoutNotify(enabled);
        var label = Label(rect, title, 17, TextAlignmentOptions.MidlineLeft);
        FillLine(label);
        if (description.Length != 0) AddTooltip(label, box, title, description);
        return box;
    }

    /// <summary>
    /// Empty text adds nothing, so callers can pass feedback without checking it.
    /// </summary>
    void Notice(Transform parent, string text) {
        if (text.Length != 0)
            Label(parent, text, 16, TextAlignmentOptions.MidlineLeft);
    }

    /// <summary>
    /// Every button is 35 high with the given fixed width. Width 0 sets no minimum, so such buttons
    /// rely on a Stack to stretch them or on a flexibleWidth set by the caller, as the tabs do.
    /// </summary>
    Button Button(Transform parent, string text, float width,
        Action action, ControlPanelArtwork.ButtonRole role =
        ControlPanelArtwork.ButtonRole.Feature) {
        var rect = Rect(text, parent);
        var button = rect.gameObject.AddComponent<Button>();
        button.targetGraphic = ButtonSurface(rect, role);
        button.colors = ButtonColors();
        button.onClick.AddListener(() => action());
        Stretch(Label(rect, text, 18, TextAlignmentOptions.Center)
            .rectTransform, 3f);
        var size = rect.gameObject.AddComponent<LayoutElement>();
        size.minWidth = size.preferredWidth = width;
        size.minHeight = size.preferredHeight = 35;
        return button;
    }

    /// <summary>
    /// Uses the artwork sprite for the role when ControlPanelArtwork supplies one, sliced so its
    /// corners keep their size. Otherwise it uses a drawn bevel, gold for the Apply and Scope
    /// roles.
    /// </summary>
    Graphic ButtonSurface(RectTransform rect,
        ControlPanelArtwork.ButtonRole role) {
        var image = _artwork?.Button(role);
        if (image != null) {
            // The shared surface has transparent corners, so the slicing below
            // keeps its recess bounded by scaled corner art at every width.
            var artwork = rect.gameObject.AddComponent<Image>();
            artwork.sprite = image;
            artwork.type = Image.Type.Sliced;
            return artwork;
        }
        var fallback = rect.gameObject.AddComponent<ControlPanelBevel>();
        fallback.Surface = role is ControlPanelArtwork.ButtonRole.Apply
            or ControlPanelArtwork.ButtonRole.Scope ?
            ControlPanelBevel.Finish.GoldButton :
            ControlPanelBevel.Finish.Button;
        return fallback;
    }

    static ColorBlock ButtonColors() {
        var colors = ColorBlock.defaultColorBlock;
        colors.highlightedColor = new Color(1f, .94f, .81f);
        colors.pressedColor = new Color(.75f, .65f, .52f);
        colors.selectedColor = colors.highlightedColor;
        colors.disabledColor = new Color(.48f, .48f, .48f);
        return colors;
    }

    /// <summary>
    /// Adds a glow child the first time a button is selected and afterwards only shows or hides it;
    /// ScopeTab is fixed when the glow is created. Sprite buttons are tinted and their text
    /// recoloured, while bevel buttons switch finish instead.
    /// </summary>
    void SetSelected(Button button, bool selected,
        bool scopeTab = false) {
        var glow = button.GetComponentInChildren<ControlPanelSelectionGlow>(true);
        if (selected && glow == null) {
            var glowRect = Rect("Selection glow", button.transform);
            Stretch(glowRect);
            glowRect.SetAsFirstSibling();
            glow = glowRect.gameObject.AddComponent<ControlPanelSelectionGlow>();
            glow.ScopeTab = scopeTab;
            glow.raycastTarget = false;
        }
        if (glow != null) glow.gameObject.SetActive(selected);
        if (button.targetGraphic is Image tabImage) {
            tabImage.color = selected ? Color.white : new Color(.64f, .67f, .74f);
            button.GetComponentInChildren<TMP_Text>().color =
                selected ? HighlightGold : Ivory;
        } else if (button.targetGraphic is ControlPanelBevel tabSurface) {
            tabSurface.Surface = selected ? ControlPanelBevel.Finish.Gold :
                ControlPanelBevel.Finish.Button;
        }
    }

    /// <summary>
    /// Sets up the text while its object is inactive and activates it once font, material and
    /// content are assigned. Rich text and raycasts start off; callers enable them where needed.
    /// </summary>
    TextMeshProUGUI Label(Transform parent, string text, float size,
        TextAlignmentOptions alignment = TextAlignmentOptions.MidlineLeft) {
        var go = Rect("Label", parent).gameObject;
        go.SetActive(false);
        var label = go.AddComponent<TextMeshProUGUI>();
        label.font = _textStyle.font;
        label.fontSharedMaterial = _textStyle.fontSharedMaterial;
        label.color = Ivory;
        label.fontSize = size;
        label.fontStyle = _textStyle.fontStyle;
        label.alignment = alignment;
        label.richText = false;
        label.raycastTarget = false;
        label.text = text;
        go.SetActive(true);
        return label;
    }

    void AddFeatureIcon(RectTransform button, string name) {
        var icon = Rect("Feature icon", button);
        icon.anchorMin = icon.anchorMax = new Vector2(0, .5f);
        icon.pivot = new Vector2(0, .5f);
        icon.anchoredPosition = new Vector2(11, 0);
        icon.sizeDelta = new Vector2(24, 20.4f);
        _artwork?.PaintFeatureIcon(icon, name);
    }

    /// <summary>
    /// Every UI object starts here. Passing false to SetParent keeps the new rect's local values as
    /// they are instead of compensating for the parent.
    /// </summary>
    static RectTransform Rect(string name, Transform parent) {
        var rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
        rect.SetParent(parent, false);
        return rect;
    }

    /// <summary>
    /// Frames the dialog with rails along top and bottom, 8-wide stiles on both sides, and a
    /// 22-square hammered plate with a 13-square stud at each corner.
    /// </summary>
    void AddOuterFrame(RectTransform panel) {
        AddRail(panel, 0, 0, 1, 0, 0);
        AddRail(panel, 1, 0, 1, 0, 0);
        foreach (float x in new[] { 0f, 1f }) {
            var stile = Rect("Hammered bronze stile", panel);
            stile.anchorMin = new Vector2(x, 0);
            stile.anchorMax = new Vector2(x, 1);
            stile.pivot = new Vector2(x, .5f);
            stile.sizeDelta = new Vector2(8, 0);
            stile.anchoredPosition = Vector2.zero;
            PaintTrim(stile, 524, 204, 12, 140);
        }
        foreach (var corner in new[] {
            Vector2.zero, Vector2.up, Vector2.right, Vector2.one }) {
            var plate = Rect("Bronze corner", panel);
            plate.pivot = plate.anchorMin = plate.anchorMax = corner;
            plate.sizeDelta = new Vector2(22, 22);
            plate.anchoredPosition = Vector2.zero;
            var bevel = plate.gameObject.AddComponent<ControlPanelBevel>();
            bevel.Surface = ControlPanelBevel.Finish.Hammered;
            bevel.raycastTarget = false;
            var stud = Rect("Corner stud", plate);
            stud.pivot = stud.anchorMin = stud.anchorMax =
                new Vector2(.5f, .5f);
            stud.anchoredPosition = Vector2.zero;
            stud.sizeDelta = new Vector2(13, 13);
            stud.gameObject.AddComponent<ControlPanelMark>().raycastTarget = false;
        }
    }

    /// <summary>
    /// edge is a 0-to-1 anchor. The 8-high rail extends up from a bottom edge (0) or down from any
    /// other edge. The insets lengthen or shorten its ends.
    /// </summary>
    void AddRail(RectTransform panel, float edge, float left,
        float right, float leftInset, float rightInset) {
        var rail = Rect("Hammered bronze rail", panel);
        rail.anchorMin = new Vector2(left, edge);
        rail.anchorMax = new Vector2(right, edge);
        rail.offsetMin = new Vector2(leftInset, edge == 0 ? 0 : -8);
        rail.offsetMax = new Vector2(rightInset, edge == 0 ? 8 : 0);
        PaintTrim(rail, 0, 204, 480, 12);
    }

    /// <summary>The clown-oak frame supplies the conventional Valheim border;
    /// manufactured flat lines remain solely as a source-art fallback.</summary>
    void PaintTrim(RectTransform rect, int x, int y, int width, int height) {
        // Falls back to a flat FrameGold image when there is no artwork or Paint fails.
        if (_artwork?.Paint(rect, x, y, width, height) == true) return;
        var image = rect.gameObject.AddComponent<Image>();
        image.color = FrameGold;
        image.raycastTarget = false;
    }

    /// <summary>
    /// Draws one-unit gold lines along each edge, each anchored along its full side and 1 unit
    /// thick.
    /// </summary>
    static void DrawFrame(RectTransform frame) {
        FrameEdge(frame, "Top", Vector2.up, Vector2.one, new Vector2(0, 1));
        FrameEdge(frame, "Bottom", Vector2.zero, Vector2.right, new Vector2(0, 1));
        FrameEdge(frame, "Left", Vector2.zero, Vector2.up, new Vector2(1, 0));
        FrameEdge(frame, "Right", Vector2.right, Vector2.one, new Vector2(1, 0));
    }

    static Image FrameEdge(Transform parent, string name, Vector2 min,
        Vector2 max, Vector2 size) {
        var edge = Rect(name, parent);
        edge.anchorMin = min;
        edge.anchorMax = max;
        edge.pivot = min;
        edge.anchoredPosition = Vector2.zero;
        edge.sizeDelta = size;
        var image = edge.gameObject.AddComponent<Image>();
        image.color = FrameGold;
        image.raycastTarget = false;
        return image;
    }

    /// <summary>
    /// Fills the parent, inset by x on the left and right and by y on the top and bottom. For
    /// example, Stretch(r, 4, 4) leaves a 4-unit border all round.
    /// </summary>
    static void Stretch(RectTransform rect, float x = 0, float y = 0) {
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = new Vector2(x, y);
        rect.offsetMax = new Vector2(-x, -y);
    }

    /// <summary>
    /// Children fill the width and keep their own preferred heights.
    /// </summary>
    static VerticalLayoutGroup Stack(RectTransform rect, float spacing) {
        var layout = rect.gameObject.AddComponent<VerticalLayoutGroup>();
        layout.spacing = spacing;
        layout.childControlWidth = layout.childControlHeight =
            layout.childForceExpandWidth = true;
        layout.childForceExpandHeight = false;
        return layout;
    }

    /// <summary>
    /// Children keep their preferred sizes, spaced 8 apart and centred vertically. A child grows
    /// only through a flexible LayoutElement.
    /// </summary>
    static HorizontalLayoutGroup Line(RectTransform rect) {
        var layout = rect.gameObject.AddComponent<HorizontalLayoutGroup>();
        layout.spacing = 8;
        layout.childAlignment = TextAnchor.MiddleLeft;
        layout.childControlWidth = layout.childControlHeight = true;
        layout.childForceExpandWidth = layout.childForceExpandHeight = false;
        return layout;
    }

    /// <summary>
    /// Releases the artwork even when the canvas is already gone, which Open relies on before
    /// rebuilding.
    /// </summary>
    void DisposeCanvas() {
        _artwork?.Dispose();
        _artwork = null;
        if (!_canvas) return;
        _canvas.SetActive(false);
        UnityEngine.Object.Destroy(_canvas);
        _canvas = null;
    }

    /// <summary>
    /// Destroying the view also destroys its canvas and releases the artwork.
    /// </summary>
    void OnDestroy() => DisposeCanvas();
}
