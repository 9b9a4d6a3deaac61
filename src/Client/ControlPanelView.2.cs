/*
 * Builds and drives a modal settings dialog on its own overlay canvas, borrowing the font, a
 * button and a tooltip template from the game's settings prefab through reflection, then
 * regenerating its scrollable rows from data the owner puts in the internal fields. The owner
 * calls Open first, since Refresh does nothing while the canvas is missing or inactive, then sets
 * Rows, Moderation, the status strings and callbacks and calls Refresh. Refresh destroys every row
 * and rebuilds one of three scopes from that state: a server feature page chosen in the sidebar,
 * local client switches, or a paged ban/unban roster. Changes to settings are not applied here;
 * they go out through Click, ApplyNumber, Moderate and the trace setters, and the owner is
 * expected to update the fields and call Refresh again. Mouse dragging of sliders and wheel
 * scrolling come from UpdateSliderPointer and ScrollUnderPointer, which the owner must call every
 * frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Globalization = System.Globalization;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using AdminCore = HeimKit.Core.Control;
using CoreModels = HeimKit.Core.Control.Models;
using Object = UnityEngine.Object;
using ValheimSettings = Valheim.SettingsGui;

namespace HeimKit.Client {
    public sealed class ControlPanelView : MonoBehaviour {
        /// <summary>
        /// Roster entries shown per page. With 40 entries in a group the pages are 0, 1 and 2, the
        /// last holding 8.
        /// </summary>
        private const int PageSize = 16;
        /// <summary>
        /// Shared palette: FrameGold for rules and fallback trim, PanelNavy for the dialog body and
        /// timber shade, HighlightGold for headings and selected text, Ivory for default label
        /// text.
        /// </summary>
        private static readonly Color FrameGold = new(0.73f, 0.46f, 0.17f, 0.92f);
        private static readonly Color PanelNavy = new(0.041f, 0.084f, 0.126f);
        private static readonly Color HighlightGold = new(1.0f, 0.78f, 0.43f);
        private static readonly Color Ivory = new(0.98f, 0.93f, 0.83f);
        /// <summary>
        /// Unsaved input text of each numeric field, keyed by module and key so it outlives the row
        /// rebuilds done by Refresh. An entry is removed when the text matches the saved value
        /// again or Apply is pressed, and all are dropped on Close.
        /// </summary>
        private readonly Dictionary<(string Module, string Key), string> _numberDrafts = new();
        /// <summary>
        /// Editable sliders in the rows currently built, keyed like the drafts. Cleared and
        /// refilled on every Refresh, and only these can be grabbed by UpdateSliderPointer.
        /// </summary>
        private readonly Dictionary<(string Module, string Key), ControlPanelSlider> _visibleSliders = new();
        /// <summary>
        /// Texts for the headline, admin line, footer and client page. AdminMessage.Length is read
        /// directly, so these must stay non-null; an empty AdminMessage hides the admin line.
        /// </summary>
        internal string ConnectionType = "", ConnectionStatus = "", Access = "", Footer = "",
            AdminMessage = "", SettingsSource = "", MenuShortcut = "", LocalConfigHelp = "";
        /// <summary>
        /// One entry per server feature, listed in the sidebar; only the selected one gets rows.
        /// </summary>
        internal IReadOnlyList<Row> Rows = Array.Empty<Row>();
        /// <summary>
        /// Roster for the administration scope. While null the admin tab is hidden and
        /// ShowAdministration does nothing.
        /// </summary>
        internal AdminCore.ModerationRow[] Moderation;
        /// <summary>
        /// Called with true to unban or false to ban, plus the entry's Id.
        /// </summary>
        internal Action<bool, string> Moderate;
        private Button _adminTab;
        /// <summary>
        /// True while the administration scope is showing; it takes precedence over _clientSettings
        /// in Refresh.
        /// </summary>
        private bool _administration;
        /// <summary>
        /// Entry waiting for confirmation; while set, AddModeration shows only the confirm row.
        /// </summary>
        private AdminCore.ModerationRow _target;
        private AdminCore.RosterGroup _group;
        private int _page;
        /// <summary>
        /// Gates every editing control: switches, numeric fields and roster buttons.
        /// </summary>
        internal bool CanEdit;
        internal bool TraceTameTravel;
        internal Action<bool> SetTameTravelTrace;
        internal bool TraceInteractions;
        internal Action<bool> SetInteractionTrace;
        /// <summary>
        /// Receives the switch state as it was when its row was built; the checkbox itself does not
        /// change until the owner refreshes with a new state.
        /// </summary>
        internal Action<CoreModels.SwitchState> Click;
        /// <summary>
        /// Receives a whole number that already passed the entry's AcceptsWhole check.
        /// </summary>
        internal Action<CoreModels.NumericSettingState, double> ApplyNumber;
        /// <summary>
        /// Key, not instance, of the slider being dragged, so a drag can continue onto the new
        /// slider with the same key after Refresh rebuilds the rows.
        /// </summary>
        private (string Module, string Key)? _grabbedSlider;
        /// <summary>
        /// Pointer offset reported by TryGrab at press time and passed back to MoveThumb on each
        /// later frame.
        /// </summary>
        private float _grabOffset;
        /// <summary>
        /// Name of the selected feature row; null or a name no longer in Rows falls back to the
        /// first row.
        /// </summary>
        private string _selected;
        private bool _clientSettings;
        /// <summary>
        /// Scroll position of the server scope, saved when leaving it and restored when returning
        /// from the admin scope.
        /// </summary>
        private Vector2 _serverScrollPosition;
        /// <summary>
        /// Painter for the dialog's artwork; most drawing calls check its result and draw plain
        /// fallbacks.
        /// </summary>
        private ControlPanelArtwork _artwork;
        private Button _serverTab;
        private Button _clientTab;
        private RectTransform _sidebar;
        private RectTransform _divider;
        private RectTransform _navigation;
        /// <summary>
        /// Root of the whole dialog; null until Build runs, and its activeSelf decides whether
        /// Refresh does any work.
        /// </summary>
        private GameObject _canvas;
        /// <summary>
        /// Read only for its canvas sorting order; _textStyle, found under it, supplies the font,
        /// material and style of every label.
        /// </summary>
        private Button _buttonStyle;
        private TMP_Text _textStyle;
        private GameObject _tooltipTemplate;
        private RectTransform _tooltipLayer;
        private RectTransform _content;
        private ScrollRect _scroll;
        private TextMeshProUGUI _headline;
        private TextMeshProUGUI _footer;
        private TextMeshProUGUI _admin;

        /// <summary>
        /// Resets the roster to the Online group, page 0, no target, and hides the admin tab.
        /// Moderation becomes null, so the owner must assign it again before the tab can reappear.
        /// </summary>
        internal void ClearModeration() {
            Moderation = null;
            _target = null;
            _page = 0;
            _group = AdminCore.RosterGroup.Online;
            if (_adminTab != null)
                _adminTab.gameObject.SetActive(false);
            // Rows are destroyed only when they belong to the admin scope; the next Refresh then
            // builds the server or client scope instead.
            if (_administration && _canvas != null)
                ClearRows(_content);
            _administration = false;
        }

        /// <summary>
        /// Switches to the roster view from either settings scope and scrolls to the top.
        /// </summary>
        private void ShowAdministration() {
            if (Moderation == null || _administration) return;
            // Only the server scope's position is saved; the client scope always starts at the
            // top.
            if (!_clientSettings) _serverScrollPosition = _content.anchoredPosition;
            _clientSettings = false;
            _administration = true;
            _content.anchoredPosition = Vector2.zero;
            Refresh();
        }

        /// <summary>
        /// Builds the roster view: three group buttons, then either a confirmation row for _target
        /// or one page of entry buttons with a pager.
        /// </summary>
        private void AddModeration() {
            if (Moderation == null) return;
            var tabs = Rect("Player lists", _content);
            Line(tabs);
            GroupButton(tabs, AdminCore.RosterGroup.Online, "Online players");
            GroupButton(tabs, AdminCore.RosterGroup.Previous, "Previous visitors");
            GroupButton(tabs, AdminCore.RosterGroup.Banned, "Native bans");
            // Without edit rights a pending target is dropped, so no confirmation row can appear.
            if (!CanEdit) _target = null;
            // Captured in a local so the confirm handler can tell whether it still refers to the
            // current target.
            var target = _target;
            if (target != null) {
                var unban = target.Group == AdminCore.RosterGroup.Banned;
                var action = unban ? "Unban" : "Ban";
                Label(_content, action + " " + target.Label + "?", 20f);
                var row = Rect("Confirm target", _content);
                Line(row);
                Button(row, action, 120f, () => {
                    // If another click or a group change replaced or cleared the target since this
                    // row was built, the stale button does nothing.
                    if (!ReferenceEquals(_target, target)) return;
                    _target = null;
                    // After a ban or unban the view moves to the Banned group, page 0, so the
                    // result shows up there once the owner updates Moderation.
                    _group = AdminCore.RosterGroup.Banned;
                    _page = 0;
                    // unban is true exactly when the target came from the Banned group.
                    Moderate?.Invoke(unban, target.Id);
                    Refresh();
                }, ControlPanelArtwork.ButtonRole.Apply);
                Button(row, "Cancel", 120f, () => { _target = null; Refresh(); },
                    ControlPanelArtwork.ButtonRole.Close);
                return;
            }
            // Entries of the selected group in roster order.
            var slots = Moderation.Where(entry => entry.Group == _group).ToArray();
            // Clamps the page to the last one that exists: 33 entries give (33 - 1) / 16 = 2, so
            // page 5 becomes 2; with 0 entries (-1) / 16 truncates to 0.
            _page = Math.Min(_page, Math.Max(0, (slots.Length - 1) / PageSize));
            if (slots.Length == 0) Notice(_content, "No entries.");
            // Picking an entry makes it the target and scrolls to the top, where the confirmation
            // row appears.
            foreach (var entry in slots.Skip(_page * PageSize).Take(PageSize)) {
                var button = Button(_content, entry.Label, 0f,
                    () => { _target = entry; _content.anchoredPosition = Vector2.zero; Refresh(); },
                    ControlPanelArtwork.ButtonRole.Feature);
                // Banned entries can be chosen whenever editing is allowed; other entries only
                // when their Id does not start with "session:".
                button.interactable = CanEdit && (entry.Group == AdminCore.RosterGroup.Banned ||
                    !entry.Id.StartsWith("session:", StringComparison.Ordinal));
            }
            // The pager appears only past one page. With 17 entries, page 0 has Previous disabled
            // and Next enabled because 1 * 16 < 17.
            if (slots.Length <= PageSize) return;
            var pages = Rect("Pages", _content);
            Line(pages);
            Button(pages, "Previous", 120f, () => { _page--; Refresh(); },
                ControlPanelArtwork.ButtonRole.Scope).interactable = _page > 0;
            Button(pages, "Next", 120f, () => { _page++; Refresh(); },
                ControlPanelArtwork.ButtonRole.Scope).interactable = (_page + 1) * PageSize < slots.Length;
        }

        /// <summary>
        /// Switching group resets page and target; only the current group's button is highlighted,
        /// without the scope-tab glow.
        /// </summary>
        private void GroupButton(RectTransform parent, AdminCore.RosterGroup group, string label) {
            var button = Button(parent, label, 180f,
                () => { _group = group; _page = 0; _target = null; Refresh(); },
                ControlPanelArtwork.ButtonRole.Scope);
            SetSelected(button, _group == group);
        }

        /// <summary>
        /// Builds the dialog once, when the game menu and its settings prefab exist, and then only
        /// shows it. Returns false if the menu, prefab, gameplay settings, style button or font is
        /// missing; a later call tries again.
        /// </summary>
        internal bool Open(Action close) {
            var menu = Menu.instance;
            if (menu == null || menu.m_settingsPrefab == null) return false;
            if (_canvas == null) {
                // Releases any artwork from an earlier build before a new one is made.
                DisposeCanvas();
                var settings = menu.m_settingsPrefab
                    .GetComponentInChildren<ValheimSettings.GameplaySettings>(true);
                if (settings == null) return false;
                // Takes the first tooltip whose private m_tooltip field is set; if none is,
                // _tooltipTemplate stays null and AddTooltip adds no tooltips.
                foreach (var tooltip in menu.m_settingsPrefab.GetComponentsInChildren<
                             ValheimSettings.SettingsTooltip>(true)) {
                    _tooltipTemplate = Traverse.Create(tooltip).Field<GameObject>("m_tooltip").Value;
                    if (_tooltipTemplate != null) break;
                }
                // A private button of the gameplay settings serves as the style source for the
                // font and the canvas order.
                _buttonStyle = Traverse.Create(settings).Field<Button>("m_resetTutorial").Value;
                if (_buttonStyle == null) return false;
                _textStyle = _buttonStyle.GetComponentInChildren<TMP_Text>(true);
                // Every label copies this font, so without it nothing could be drawn.
                if (_textStyle == null || _textStyle.font == null) return false;
                Build(close);
            }
            // Only shows the canvas; rows come from the owner's next Refresh.
            _canvas.SetActive(true);
            return true;
        }

        /// <summary>
        /// Hides the dialog, ends the admin scope, and drops unsaved numeric drafts and any slider
        /// drag.
        /// </summary>
        internal void Close() {
            if (_administration)
                ClearModeration();
            _canvas?.SetActive(false);
            _numberDrafts.Clear();
            _grabbedSlider = null;
        }

        /// <summary>
        /// Returns to the server scope at its first feature with the scroll at the top. It does not
        /// leave the admin scope or redraw; the next Refresh shows the result.
        /// </summary>
        internal void ResetRows() {
            _selected = null;
            _clientSettings = false;
            _serverScrollPosition = Vector2.zero;
            if (_canvas != null) _content.anchoredPosition = Vector2.zero;
        }

        /// <summary>
        /// Builds the hierarchy once, in drawing order: overlay canvas, dimming backdrop, dialog
        /// with timber, shade, frame and banner, then the tab row, headline, admin line, the framed
        /// sidebar and scroll view, the footer, and last the tooltip layer so tooltips draw above
        /// everything.
        /// </summary>
        private void Build(Action close) {
            var root = Rect("HeimKit Settings", transform);
            _canvas = root.gameObject;
            // Kept inactive while it is built; Open activates it.
            _canvas.SetActive(false);
            var canvas = _canvas.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            var sourceCanvas = _buttonStyle.GetComponentInParent<Canvas>(true);
            // Sorts 20 above the root canvas of the game's menu so the dialog covers it, or at 20
            // when no such canvas is found.
            canvas.sortingOrder = sourceCanvas == null
                ? 20
                : sourceCanvas.rootCanvas.sortingOrder + 20;
            // Scales against a 1536 by 900 reference with Expand, so the 1140 by 674 panel fits
            // within the screen at any aspect ratio.
            var scaler = _canvas.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1536f, 900f);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.Expand;
            _canvas.AddComponent<GraphicRaycaster>();
            var backdrop = Rect("Backdrop", root);
            Stretch(backdrop);
            // The translucent full-screen Image dims the game and catches pointer events outside
            // the dialog.
            backdrop.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.55f);
            var panel = Rect("Dialog", root);
            panel.sizeDelta = new Vector2(1140f, 674f);
            panel.gameObject.AddComponent<Image>().color = PanelNavy;
            _artwork = new ControlPanelArtwork();
            var faceplate = Rect("Blue timber", panel);
            Stretch(faceplate, 4f, 4f);
            _artwork.Paint(faceplate, 0, 220, 512, 84);
            var faceplateShade = Rect("Timber shade", panel);
            Stretch(faceplateShade, 4f, 4f);
            var shade = faceplateShade.gameObject.AddComponent<Image>();
            shade.color = new Color(PanelNavy.r, PanelNavy.g, PanelNavy.b, 0.72f);
            // The shade is decoration only and must not take clicks.
            shade.raycastTarget = false;
            AddOuterFrame(panel);
            var banner = Rect("HeimKit banner", panel);
            banner.anchorMin = banner.anchorMax = new Vector2(0.5f, 1f);
            banner.anchoredPosition = new Vector2(0f, 22f);
            banner.sizeDelta = new Vector2(1060f, 119f);
            // When the full banner art cannot be painted, a smaller framed banner is made from a
            // timber plate, a shield and a wordmark.
            if (!_artwork.PaintBanner(banner)) {
                // fallback: placeholder banner + separate wordmark
                banner.anchoredPosition = new Vector2(0f, 8f);
                banner.sizeDelta = new Vector2(438f, 90f);
                var placeholder = banner.gameObject.AddComponent<Image>();
                placeholder.color = PanelNavy;
                placeholder.raycastTarget = false;
                var plate = Rect("Banner timber", banner);
                Stretch(plate, 3f, 3f);
                _artwork.Paint(plate, 0, 220, 512, 84);
                DrawFrame(banner);
                var shield = Rect("Shield", banner);
                shield.anchoredPosition = new Vector2(-163f, 0f);
                shield.sizeDelta = new Vector2(74f, 78f);
                _artwork.Paint(shield, 22, 6, 170, 185);
                var word = Rect("Wordmark", banner);
                word.anchoredPosition = new Vector2(41f, 0f);
                word.sizeDelta = new Vector2(320f, 78f);
                // If the wordmark art fails too, a gold text label stands in for it.
                if (!_artwork.Paint(word, 214, 58, 358, 87)) {
                    var label = Label(word, "HeimKit", 58f, TextAlignmentOptions.Center);
                    label.color = HighlightGold;
                    Stretch(label.rectTransform);
                }
            }
            var content = Rect("Dialog content", panel);
            // Stretch gives 19 on the sides and 30 at the bottom; the next line replaces the top
            // inset with 49, leaving room under the banner.
            Stretch(content, 19f, 30f);
            content.offsetMax = new Vector2(-19f, -49f);
            Stack(content, 6f);
            var tabs = Rect("Settings scope", content);
            Line(tabs);
            _serverTab = Button(tabs, "Server Settings", 0f, () => ShowScope(false),
                ControlPanelArtwork.ButtonRole.Scope);
            _clientTab = Button(tabs, "Client Settings", 0f, () => ShowScope(true),
                ControlPanelArtwork.ButtonRole.Scope);
            _adminTab = Button(tabs, "Server Administration", 0f, ShowAdministration,
                ControlPanelArtwork.ButtonRole.Scope);
            // All three tabs get flexible width 1 and zero preferred width, so they share the row
            // equally.
            _adminTab.GetComponent<LayoutElement>().flexibleWidth = 1f;
            _serverTab.GetComponent<LayoutElement>().flexibleWidth =
                _clientTab.GetComponent<LayoutElement>().flexibleWidth = 1f;
            // Single line with rich text for the coloured field names; it shrinks from 17 to 12
            // points and then truncates.
            _headline = Label(content, "", 17f, TextAlignmentOptions.Center);
            _headline.richText = true;
            _headline.textWrappingMode = TextWrappingModes.NoWrap;
            _headline.enableAutoSizing = true;
            _headline.fontSizeMin = 12f;
            _headline.fontSizeMax = 17f;
            _headline.overflowMode = TextOverflowModes.Truncate;
            _headline.gameObject.AddComponent<LayoutElement>().preferredHeight = 25f;
            _admin = Label(content, "", 15f, TextAlignmentOptions.Center);
            var frame = Rect("Settings frame", content);
            // The frame takes all height left over after the tabs, headline, admin line and
            // footer.
            frame.gameObject.AddComponent<LayoutElement>().flexibleHeight = 1f;
            frame.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.18f);
            var columns = Rect("Settings columns", frame);
            Stretch(columns, 1f, 1f);
            var columnLine = Line(columns);
            columnLine.spacing = 0f;
            columnLine.childForceExpandHeight = true;
            _sidebar = Rect("Feature tabs", columns);
            var sidebarLayout = _sidebar.gameObject.AddComponent<LayoutElement>();
            // Fixed 241-wide sidebar for feature buttons; Refresh hides it outside the server
            // scope.
            sidebarLayout.minWidth = sidebarLayout.preferredWidth = 241f;
            _sidebar.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.23f);
            _navigation = Rect("Tabs", _sidebar);
            Stretch(_navigation, 8f, 8f);
            _navigation.offsetMax = new Vector2(-8f, -13f);
            Stack(_navigation, 3f);
            _divider = Rect("Tab divider", columns);
            var dividerLayout = _divider.gameObject.AddComponent<LayoutElement>();
            dividerLayout.minWidth = dividerLayout.preferredWidth = 8f;
            PaintTrim(_divider, 524, 204, 12, 140);
            var view = Rect("Settings", columns);
            var viewLayout = view.gameObject.AddComponent<LayoutElement>();
            // Zero minimum and preferred width with flexible width 1 lets the view take the rest
            // and keeps long rows from widening it.
            viewLayout.minWidth = viewLayout.preferredWidth = 0f;
            viewLayout.flexibleWidth = 1f;
            view.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.04f);
            _scroll = view.gameObject.AddComponent<ScrollRect>();
            _scroll.horizontal = false;
            _scroll.movementType = ScrollRect.MovementType.Clamped;
            // Sensitivity 0 turns off the scroll rect's own wheel handling; ScrollUnderPointer
            // scrolls instead.
            _scroll.scrollSensitivity = 0f;
            var viewport = Rect("Viewport", view);
            Stretch(viewport, 18f, 14f);
            viewport.gameObject.AddComponent<RectMask2D>();
            // Rows hang from the top edge and grow downward; the size fitter sets their height to
            // the stacked preferred height so the scroll rect knows how far it can move.
            _content = Rect("Rows", viewport);
            _content.anchorMin = new Vector2(0f, 1f);
            _content.anchorMax = new Vector2(1f, 1f);
            _content.pivot = new Vector2(0.5f, 1f);
            _content.sizeDelta = Vector2.zero;
            Stack(_content, 5f).childForceExpandHeight = false;
            _content.gameObject.AddComponent<ContentSizeFitter>().verticalFit =
                ContentSizeFitter.FitMode.PreferredSize;
            _scroll.viewport = viewport;
            _scroll.content = _content;
            var bar = Rect("Scrollbar", view);
            bar.anchorMin = new Vector2(1f, 0f);
            bar.anchorMax = Vector2.one;
            bar.pivot = new Vector2(1f, 0.5f);
            // Bar 10 wide, 6 shorter at each end, 4 in from the right edge of the view.
            bar.sizeDelta = new Vector2(10f, -12f);
            bar.anchoredPosition = new Vector2(-4f, 0f);
            bar.gameObject.AddComponent<Image>().color = new Color(0.12f, 0.09f, 0.07f, 0.95f);
            var handle = Rect("Handle", bar);
            Stretch(handle);
            var barHandle = handle.gameObject.AddComponent<Image>();
            barHandle.color = new Color(0.76f, 0.49f, 0.20f);
            var scrollbar = bar.gameObject.AddComponent<Scrollbar>();
            scrollbar.handleRect = handle;
            scrollbar.targetGraphic = barHandle;
            scrollbar.direction = Scrollbar.Direction.BottomToTop;
            _scroll.verticalScrollbar = scrollbar;
            _scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
            // Overrides the right and top insets set by Stretch, keeping 24 free on the right for
            // the scrollbar.
            viewport.offsetMax = new Vector2(-24f, -14f);
            // Top and bottom rails of the settings frame, each reaching 19 beyond both sides.
            AddRail(frame, 1f, 0f, 1f, -19f, 19f);
            AddRail(frame, 0f, 0f, 1f, -19f, 19f);
            var status = Rect("Footer", content);
            Line(status).childAlignment = TextAnchor.MiddleLeft;
            var identity = Rect("Connection details", status);
            var identityLayout = identity.gameObject.AddComponent<LayoutElement>();
            identityLayout.minWidth = identityLayout.preferredWidth = 0f;
            identityLayout.flexibleWidth = 1f;
            Stack(identity, 2f);
            _footer = Label(identity, "", 15f, TextAlignmentOptions.MidlineLeft);
            // Created after all other children so tooltip clones placed here draw on top.
            _tooltipLayer = Rect("Tooltips", root);
            Stretch(_tooltipLayer);
            // Runs the owner's close callback; this method does not call Close itself.
            Button(status, "Close", 145f, close, ControlPanelArtwork.ButtonRole.Close);
        }

        /// <summary>
        /// Switches between server and client settings; clicking the scope already shown does
        /// nothing unless the admin scope is open.
        /// </summary>
        private void ShowScope(bool clientSettings) {
            if (_clientSettings == clientSettings && !_administration) return;
            _administration = false;
            _target = null;
            // Switching to the client scope saves the current position; the client scope always
            // opens at the top and the server scope gets the saved position back.
            if (clientSettings) _serverScrollPosition = _content.anchoredPosition;
            _clientSettings = clientSettings;
            // Stops inertia so it cannot move the content away from the position set next.
            _scroll.StopMovement();
            _content.anchoredPosition = clientSettings
                ? Vector2.zero : _serverScrollPosition;
            Refresh();
        }

        /// <summary>
        /// Redraws everything from current state; does nothing before Open or while closed.
        /// </summary>
        internal void Refresh() {
            if (_canvas == null || !_canvas.activeSelf) return;
            _adminTab.gameObject.SetActive(Moderation != null);
            // Tabs are lit with the scope-tab glow; the admin tab is touched only when it is
            // visible.
            if (Moderation != null) SetSelected(_adminTab, _administration, true);
            SetSelected(_serverTab, !_clientSettings && !_administration, true);
            SetSelected(_clientTab, _clientSettings, true);
            // Server and admin scopes show four status fields joined by a coloured bar; the client
            // scope shows a fixed line.
            _headline.text = _clientSettings
                ? "Applies to this installation"
                : string.Join("  <color=#9F8055>|</color>  ",
                    StatusField("Type", ConnectionType), StatusField("Status", ConnectionStatus),
                    StatusField("Access", Access), StatusField("Settings", SettingsSource));
            // In the admin scope any non-empty AdminMessage is replaced by a fixed explanation;
            // elsewhere the owner's text is shown as given.
            _admin.text = _administration && AdminMessage.Length != 0
                ? "Ban and unban are unavailable because AllowAdminChanges is off on this server."
                : AdminMessage;
            // The admin line shows only outside the client scope and only when AdminMessage is not
            // empty.
            _admin.gameObject.SetActive(!_clientSettings && AdminMessage.Length != 0);
            _footer.text = Footer;
            _sidebar.gameObject.SetActive(!_clientSettings && !_administration);
            _divider.gameObject.SetActive(!_clientSettings && !_administration);
            // Saved before the rows are replaced and restored after the layout pass, so a redraw
            // keeps the scroll position; the client scope always goes back to the top.
            var previousPosition = _clientSettings ? Vector2.zero : _content.anchoredPosition;
            // Cleared first so the pointer code never finds sliders that are being destroyed.
            _visibleSliders.Clear();
            ClearRows(_content);
            if (_administration) AddModeration();
            else if (_clientSettings) AddClientSettings(); else AddServerSettings();
            // Forces the layout now so the content has its new height before the old position is
            // put back.
            LayoutRebuilder.ForceRebuildLayoutImmediate(_content);
            _content.anchoredPosition = previousPosition;
        }

        /// <summary>
        /// Formats one headline field with the label in gold and the value in the default colour.
        /// </summary>
        private static string StatusField(string label, string value) =>
            "<color=#DBB477>" + label + ":</color> " + value;

        /// <summary>
        /// Rebuilds the sidebar from Rows and shows the selected feature. With no rows, _selected
        /// becomes null and the view stays empty.
        /// </summary>
        private void AddServerSettings() {
            ClearRows(_navigation);
            Row selectedRow = null;
            foreach (var candidate in Rows)
                if (candidate.Name == _selected) {
                    selectedRow = candidate;
                    break;
                }
            // The stored selection wins when a row of that name still exists; otherwise the first
            // row is used.
            if (selectedRow == null && Rows.Count != 0) selectedRow = Rows[0];
            // Written back so later refreshes keep this row.
            _selected = selectedRow?.Name;
            foreach (var row in Rows) {
                // Choosing a feature scrolls its page to the top.
                var button = Button(_navigation, row.Name, 0f, () => {
                    _selected = row.Name;
                    _scroll.StopMovement();
                    _content.anchoredPosition = Vector2.zero;
                    Refresh();
                }, ControlPanelArtwork.ButtonRole.Feature);
                var layout = button.GetComponent<LayoutElement>();
                layout.minHeight = layout.preferredHeight = 30f;
                var navigationLabel = button.GetComponentInChildren<TMP_Text>();
                navigationLabel.alignment = TextAlignmentOptions.MidlineLeft;
                navigationLabel.fontSize = 17f;
                // Leaves 43 on the left for the icon, which AddFeatureIcon places 11 from the edge
                // and 24 wide.
                navigationLabel.rectTransform.offsetMin = new Vector2(43f, 0f);
                AddFeatureIcon(button.GetComponent<RectTransform>(), row.Name);
                // Compared by reference, so if two rows share a name only the one actually shown
                // is highlighted.
                SetSelected(button, ReferenceEquals(row,
                    selectedRow));
            }
            if (selectedRow != null) AddRow(selectedRow);
        }

        /// <summary>
        /// Lists the menu shortcut read-only and two local logging switches. The shortcut gets a
        /// Selectable with no transition or navigation only so the tooltip has an anchor.
        /// </summary>
        private void AddClientSettings() {
            Label(_content, "General", 29f).color = HighlightGold;
            var shortcut = Rect("Menu shortcut", _content);
            Line(shortcut);
            var shortcutLabel = Label(shortcut, "Menu shortcut", 18f);
            var shortcutButton = Label(shortcut, MenuShortcut, 19f, TextAlignmentOptions.Center);
            var shortcutLayout = shortcutButton.gameObject.AddComponent<LayoutElement>();
            shortcutLayout.minWidth = 68f;
            shortcutLayout.minHeight = 32f;
            DrawFrame(shortcutButton.rectTransform);
            var shortcutHandle = shortcutButton.gameObject.AddComponent<Selectable>();
            shortcutHandle.transition = Selectable.Transition.None;
            shortcutHandle.navigation = new Navigation { mode = Navigation.Mode.None };
            AddTooltip(shortcutLabel, shortcutHandle, "Menu shortcut", LocalConfigHelp);
            Notice(_content, "Edit heimkit.client.cfg and restart Valheim to change it.");
            AddClientSwitch("Object interaction logging", TraceInteractions,
                SetInteractionTrace,
                "Record container actions immediately in this client's BepInEx log.");
            Label(_content, "TameTravel", 29f).color = HighlightGold;
            AddClientSwitch("Debug logging", TraceTameTravel,
                SetTameTravelTrace,
                "Record local portal and dungeon trips and nearby animal IDs on this PC.");
        }

        private void AddClientSwitch(string label, bool enabled,
                Action<bool> save, string description) {
            // Unlike server switches the checkbox keeps its new state and the new value goes
            // straight to the setter.
            AddCheckboxRow(_content, label, enabled, description).onValueChanged
                .AddListener(value => save?.Invoke(value));
        }

        /// <summary>
        /// Deactivates each child before Destroy, which runs only at frame end, so the layout
        /// rebuilt in this frame already ignores the old rows.
        /// </summary>
        private void ClearRows(Transform parent) {
            foreach (Transform child in parent) {
                var component = (Component)child;
                component.gameObject.SetActive(false);
                Object.Destroy(component.gameObject);
            }
        }

        /// <summary>
        /// Shows one feature page: title and coloured status, a gold rule, a notice when
        /// unavailable, its switches, then its numeric settings.
        /// </summary>
        private void AddRow(Row row) {
            var heading = Rect("Feature status", _content);
            Line(heading);
            var title = Label(heading, row.Name, 29f);
            title.color = HighlightGold;
            FillLine(title);
            var entry = row.Entry;
            // A row without a master switch counts as Unavailable.
            var status = entry?.Status ?? CoreModels.SwitchStatus.Unavailable;
            // An unavailable state caused by failure protection or an invalid control value reads
            // "Disabled after error" in red; other unavailable reasons read "Unavailable".
            var disabled = status == CoreModels.SwitchStatus.Unavailable &&
                entry?.Reason is CoreModels.UnavailableReason.FailureProtection
                    or CoreModels.UnavailableReason.InvalidControlValue;
            var state = status switch {
                CoreModels.SwitchStatus.On => "On",
                CoreModels.SwitchStatus.Off => "Off",
                _ => disabled ? "Disabled after error" : "Unavailable"
            };
            Label(heading, "Status:", 17f).color = Color.white;
            Label(heading, state, 17f).color = disabled ? new Color(1f, 0.60f, 0.44f)
                : status == CoreModels.SwitchStatus.On ? new Color(0.61f, 0.92f, 0.39f) : new Color(1f, 0.66f, 0.38f);
            var headingRule = Rect("Feature heading rule", _content);
            headingRule.gameObject.AddComponent<LayoutElement>().preferredHeight = 1f;
            var headingImage = headingRule.gameObject.AddComponent<Image>();
            headingImage.color = FrameGold;
            headingImage.raycastTarget = false;
            if (status == CoreModels.SwitchStatus.Unavailable)
                Notice(_content, row.Status);
            // Ten or more options are split over two equal columns; fewer are stacked in one.
            if (row.Options.Count >= 10) {
                var columns = Rect("Switch columns", _content);
                var columnLine = Line(columns);
                columnLine.spacing = 22f;
                columnLine.childAlignment = TextAnchor.UpperLeft;
                var left = AddSwitchColumn(columns);
                var right = AddSwitchColumn(columns);
                if (row.Entry != null) AddSwitchRow(left, row.Entry.Value, row.Feedback);
                // The master switch, when present, takes the first slot of the left column.
                var separateKeyOffset = row.Entry != null ? 1 : 0;
                // Left gets the extra slot on odd totals. 11 options plus a master give (11 + 1 +
                // 1) / 2 - 1 = 5 options, so 6 items per side; 11 without a master give 6 left and
                // 5 right.
                var switchesPerColumn = (row.Options.Count + separateKeyOffset + 1) / 2 -
                    separateKeyOffset;
                for (var index = 0; index < row.Options.Count; index++) {
                    var option = row.Options[index];
                    AddSwitchRow(index < switchesPerColumn ? left : right, option.Entry, option.Feedback);
                }
            } else {
                if (row.Entry != null)
                    AddSwitchRow(_content, row.Entry.Value, row.Feedback);
                foreach (var option in row.Options)
                    AddSwitchRow(_content, option.Entry, option.Feedback);
            }
            // Numeric settings stay editable unless the master switch is unavailable due to
            // failure protection; a missing master leaves them editable.
            foreach (var (number, feedback) in row.Numbers)
                AddNumber(number, feedback,
                    entry?.Reason != CoreModels.UnavailableReason.FailureProtection);
        }

        /// <summary>
        /// Columns share the width equally, starting from zero.
        /// </summary>
        private static RectTransform AddSwitchColumn(Transform parent) {
            var column = Rect("Switch column", parent);
            Stack(column, 3f);
            var layout = column.gameObject.AddComponent<LayoutElement>();
            layout.minWidth = layout.preferredWidth = 0f;
            layout.flexibleWidth = 1f;
            return column;
        }

        /// <summary>
        /// Adds a checkbox for one switch with its description as tooltip and its feedback text
        /// below.
        /// </summary>
        private void AddSwitchRow(
                Transform parent,
                CoreModels.SwitchState entry,
                string feedback) {
            var toggle = AddCheckboxRow(
                parent,
                entry.Definition.Label,
                entry.Value,
                SettingDescription(entry.Definition.Description));
            // Locked without edit rights or while a change to this switch is still pending.
            toggle.interactable = CanEdit && entry.PendingValue == null;
            toggle.onValueChanged.AddListener(_ => {
                // Restores the built state at once, so the box only changes after the owner
                // refreshes with a new state.
                toggle.SetIsOnWithoutNotify(entry.Value);
                Click?.Invoke(entry);
            });
            Notice(parent, feedback);
        }

        /// <summary>
        /// Shows one numeric setting. Read-only rows show a slider and the rounded saved value;
        /// editable rows add a text box and an Apply button that stay in sync with the slider.
        /// </summary>
        private void AddNumber(
                CoreModels.NumericSettingState entry,
                string feedback,
                bool available) {
            var line = Rect("Numeric setting", _content);
            Line(line);
            var label = Label(line, entry.Label, 18f);
            FillLine(label);
            var invariant = Globalization.CultureInfo.InvariantCulture;
            // Rounded away from zero and printed in the invariant culture, so 2.5 shows as "3".
            var saved = Math.Round(entry.Value, MidpointRounding.AwayFromZero)
                .ToString("0", invariant);
            var range = entry.Minimum.ToString(invariant) + "–" +
                entry.Maximum.ToString(invariant);
            var key = (entry.Module, entry.Key);
            var editable = CanEdit && available;
            var slider = AddNumericSlider(line, entry, editable);
            // Tooltip is the description, the range and when changes take effect, with the
            // feedback added when there is any.
            var tooltip = feedback.Length == 0
                ? entry.Description + "\n\nRange " + range + ". " + entry.Applies
                : entry.Description + "\n\nRange " + range + ". " +
                    entry.Applies + "\n\n" + feedback;
            var help = AddTooltip(label, slider, entry.Label, tooltip);
            // Read-only rows are not put in _visibleSliders, so their sliders cannot be dragged.
            if (!editable) {
                Label(line, saved, 18f);
                return;
            }
            // Add throws on a duplicate key, so each module and key may appear only once among the
            // rows drawn.
            _visibleSliders.Add(key, slider);
            var valueFrame = Rect("Value", line);
            var valueLayout = valueFrame.gameObject.AddComponent<LayoutElement>();
            valueLayout.minWidth = valueLayout.preferredWidth = 100f;
            valueLayout.minHeight = valueLayout.preferredHeight = 35f;
            var border = valueFrame.gameObject.AddComponent<ControlPanelBevel>();
            border.Surface = ControlPanelBevel.Finish.Recess;
            var viewport = Rect("Value viewport", valueFrame);
            Stretch(viewport, 6f, 2f);
            viewport.gameObject.AddComponent<RectMask2D>();
            var text = Label(viewport, "", 18f, TextAlignmentOptions.Center);
            Stretch(text.rectTransform);
            var input = valueFrame.gameObject.AddComponent<TMP_InputField>();
            input.targetGraphic = border;
            input.textViewport = viewport;
            input.textComponent = text;
            input.lineType = TMP_InputField.LineType.SingleLine;
            input.contentType = TMP_InputField.ContentType.IntegerNumber;
            input.characterLimit = 12;
            // Restores an unsaved draft left from before the last redraw, otherwise the saved
            // value.
            input.SetTextWithoutNotify(_numberDrafts.TryGetValue(key, out var unsaved) ? unsaved : saved);
            var apply = Button(line, "Apply", 82f, () => {
                // Invalid text is ignored; on success the draft is dropped first, because the
                // owner's redraw should show the new saved value.
                if (!TryDouble(out var value)) return;
                _numberDrafts.Remove(key);
                ApplyNumber?.Invoke(entry, value);
            }, ControlPanelArtwork.ButtonRole.Apply);
            input.onValueChanged.AddListener(value => {
                // Text is compared as a string, so typing "07" over a saved "7" is kept as a
                // draft.
                if (value == saved) _numberDrafts.Remove(key); else _numberDrafts[key] = value;
                var valid = TryDouble(out var requested);
                // Apply needs a valid number that differs from the current value. With a value of
                // 7.4 shown as "7", typing 7 still enables Apply if AcceptsWhole allows 7.
                apply.interactable = valid && requested != entry.Value;
                // The slider follows typed values without calling its own listener, which would
                // rewrite the text.
                if (valid) slider.SetValueWithoutNotify((float)requested);
                text.color = valid ? Ivory : new Color(1f, 0.60f, 0.44f);
                // Invalid text adds a hint to the tooltip; help is null when no tooltip template
                // exists.
                if (help != null) help.SetTexts(entry.Label, valid
                    ? tooltip
                    : tooltip + "\n\nEnter a whole number from " + range + ".");
            });
            // Dragging rewrites the text, which runs the listener above, so drafts and validation
            // also cover slider edits.
            slider.onValueChanged.AddListener(value =>
                input.text = value.ToString("0", invariant));
            // Runs the listener once so Apply, the text colour, the slider and the tooltip match
            // the starting text.
            input.onValueChanged.Invoke(input.text);
            // NumberStyles.None accepts only plain digits, so "-5", "1.5", " 3" and "1,000" all
            // fail before AcceptsWhole is asked.
            bool TryDouble(out double value) =>
                double.TryParse(input.text, Globalization.NumberStyles.None, invariant, out value) &&
                entry.AcceptsWhole(value);
        }

        /// <summary>
        /// Builds a whole-number slider from the entry's minimum to maximum, starting at the
        /// rounded current value.
        /// </summary>
        private ControlPanelSlider AddNumericSlider(
                RectTransform line,
                CoreModels.NumericSettingState entry,
                bool editable) {
            var holder = Rect("Slider", line);
            var holderLayout = holder.gameObject.AddComponent<LayoutElement>();
            holderLayout.minWidth = holderLayout.preferredWidth = 190f;
            holderLayout.minHeight = holderLayout.preferredHeight = 35f;
            // The clear Image gives the whole holder a raycast surface without drawing anything.
            AddTransparentHitArea(holder);
            var area = Rect("Slider travel", holder);
            // The travel area is inset 10 on each side, so the 20-wide handle stays inside the
            // holder at both ends.
            Stretch(area, 10f, 0f);
            var track = Rect("Track", area);
            SetSliderBar(track);
            var trackAppearance = track.gameObject.AddComponent<ControlPanelBevel>();
            trackAppearance.Surface = ControlPanelBevel.Finish.Recess;
            trackAppearance.raycastTarget = false;
            var fillArea = Rect("Fill area", area);
            // Fill bar is 6 high, inside the 11-high track.
            SetSliderBar(fillArea, 6f);
            var fill = Rect("Fill", fillArea);
            Stretch(fill);
            var fillAppearance = fill.gameObject.AddComponent<ControlPanelBevel>();
            fillAppearance.Surface = ControlPanelBevel.Finish.Gold;
            fillAppearance.raycastTarget = false;
            var handle = Rect("Handle", area);
            handle.pivot = new Vector2(0.5f, 0.5f);
            // Handle width 20 with zero height stretches it over the travel's full height; the 24
            // by 28 thumb is centred on it.
            handle.sizeDelta = new Vector2(20f, 0f);
            handle.anchoredPosition = Vector2.zero;
            var thumb = Rect("Gold slider thumb", handle);
            thumb.anchorMin = thumb.anchorMax = new Vector2(0.5f, 0.5f);
            thumb.pivot = new Vector2(0.5f, 0.5f);
            thumb.anchoredPosition = Vector2.zero;
            thumb.sizeDelta = new Vector2(24f, 28f);
            var thumbImage = thumb.gameObject.AddComponent<ControlPanelMark>();
            thumbImage.raycastTarget = false;
            var slider = holder.gameObject.AddComponent<ControlPanelSlider>();
            slider.fillRect = fill;
            slider.handleRect = handle;
            slider.targetGraphic = thumbImage;
            var colors = ColorBlock.defaultColorBlock;
            colors.normalColor = Color.white;
            colors.highlightedColor = new Color(1f, 0.97f, 0.86f);
            colors.pressedColor = new Color(0.88f, 0.76f, 0.59f);
            colors.disabledColor = new Color(0.75f, 0.75f, 0.75f);
            slider.colors = colors;
            // Limits are cast to float, and wholeNumbers snaps dragged values to integers.
            slider.minValue = (float)entry.Minimum;
            slider.maxValue = (float)entry.Maximum;
            slider.wholeNumbers = true;
            slider.SetValueWithoutNotify(
                (float)Math.Round(entry.Value, MidpointRounding.AwayFromZero));
            slider.interactable = editable;
            return slider;
        }

        private static void AddTransparentHitArea(RectTransform rect) {
            var hit = rect.gameObject.AddComponent<Image>();
            hit.color = Color.clear;
            hit.canvasRenderer.cullTransparentMesh = false;
        }

        /// <summary>
        /// Centres a bar vertically across the full width of its parent at the given height.
        /// </summary>
        private static void SetSliderBar(
                RectTransform rect,
                float height = 11f) {
            rect.anchorMin = new Vector2(0f, 0.5f);
            rect.anchorMax = new Vector2(1f, 0.5f);
            rect.sizeDelta = new Vector2(0f, height);
        }

        /// <summary>
        /// Clones the game's tooltip into the tooltip layer and attaches the game's tooltip
        /// component to the label, setting its private fields by reflection. Returns null, adding
        /// nothing, when no template was found.
        /// </summary>
        private ValheimSettings.SettingsTooltip AddTooltip(
                TMP_Text label,
                Selectable anchor,
                string title,
                string details) {
            if (_tooltipTemplate == null) return null;
            var clone = Instantiate(_tooltipTemplate,
                _tooltipLayer, false);
            clone.SetActive(false);
            // The clone takes no raycasts, so it cannot steal the hover that keeps it open.
            var raycastBlocker = clone.GetComponent<CanvasGroup>() ??
                clone.AddComponent<CanvasGroup>();
            raycastBlocker.blocksRaycasts = false;
            // Rich text is turned off so descriptions show literally.
            foreach (var rich in clone.GetComponentsInChildren<TMP_Text>(true))
                rich.richText = false;
            var tooltip = label.gameObject.AddComponent<
                ValheimSettings.SettingsTooltip>();
            // The component's tooltip object, selectable anchor and left alignment are private, so
            // they are written through Traverse.
            var access = Traverse.Create(tooltip);
            access.Field<GameObject>("m_tooltip").Value = clone;
            access.Field<Selectable>("m_selectableOverride").Value = anchor;
            access.Field<ValheimSettings.SettingsTooltip.TooltipAlignment>(
                "m_tooltipAlignment").Value =
                ValheimSettings.SettingsTooltip.TooltipAlignment.Left;
            label.gameObject.AddComponent<ControlTooltipLifetime>().Attach(clone, label);
            // Labels are built without raycasts; this one needs them for hovering.
            label.raycastTarget = true;
            tooltip.SetTexts(title, details);
            return tooltip;
        }

        /// <summary>
        /// Removes each listed sentence wherever it occurs and trims the rest, so "Adds X. Restart
        /// after edits." becomes "Adds X.".
        /// </summary>
        private static string SettingDescription(string description) {
            foreach (var suffix in new[] {
                "File edits require a restart.",
                "HeimKit Settings applies changes live.",
                "The admin menu applies changes live.", "Restart after edits.", "Reloads during play."
            }) description = description.Replace(suffix, "");
            return description.Trim();
        }

        /// <summary>
        /// Drags sliders by hand from the raw mouse state each frame.
        /// </summary>
        internal void UpdateSliderPointer() {
            var pressed = Input.GetMouseButtonDown(0);
            var released = Input.GetMouseButtonUp(0);
            // Losing focus or having no left-button activity this frame ends any drag.
            if (!Application.isFocused || (!pressed && !released && !Input.GetMouseButton(0))) {
                _grabbedSlider = null;
                return;
            }
            var point = (Vector2)Input.mousePosition;
            // A press first drops the old grab, then grabs the first visible slider that accepts
            // the point, but only inside the viewport, so rows scrolled out of view cannot be
            // grabbed.
            if (pressed) {
                _grabbedSlider = null;
                if (!RectTransformUtility.RectangleContainsScreenPoint(_scroll.viewport, point)) return;
                foreach (var slider in _visibleSliders) {
                    // TryGrab decides whether the point hits this slider and supplies the offset
                    // kept for the rest of the drag.
                    if (slider.Value.TryGrab(point, out _grabOffset)) {
                        _grabbedSlider = slider.Key;
                        _scroll.StopMovement();
                        break;
                    }
                }
            }
            // Looked up by key each frame; if a redraw removed that slider, the drag ends.
            if (_grabbedSlider is { } key && _visibleSliders.TryGetValue(key, out var retained))
                retained.MoveThumb(point, _grabOffset);
            else _grabbedSlider = null;
            // Cleared after the move, so the release frame still places the thumb.
            if (released) _grabbedSlider = null;
        }

        /// <summary>
        /// Scrolls a fixed 42 units per wheel event while the pointer is over the viewport.
        /// </summary>
        internal void ScrollUnderPointer() {
            var wheel = ZInput.GetMouseScrollWheel();
            // Does nothing with no wheel input, no viewport, or the pointer outside it.
            if (wheel == 0f || _scroll.viewport == null ||
                    !RectTransformUtility.RectangleContainsScreenPoint(
                        _scroll.viewport, Input.mousePosition)) return;
            // Overflow is how far the content can move; content that fits needs no scrolling.
            var overflow = _content.rect.height - _scroll.viewport.rect.height;
            if (overflow <= 0f) return;
            _scroll.StopMovement();
            // Turns 42 units into a normalized step: with 420 overflow one step is 0.1, and a
            // positive wheel moves toward the top.
            _scroll.verticalNormalizedPosition = Mathf.Clamp01(
                _scroll.verticalNormalizedPosition +
                Mathf.Sign(wheel) * 42f / overflow);
        }

        /// <summary>
        /// Lets a label take the free width of its line and shrink to zero instead of pushing later
        /// controls off.
        /// </summary>
        private static void FillLine(TMP_Text label) {
            var layout = label.gameObject.AddComponent<LayoutElement>();
            layout.minWidth = layout.preferredWidth = 0f;
            layout.flexibleWidth = 1f;
        }

        /// <summary>
        /// Builds a checkbox and label line; the label gets a tooltip when a description exists.
        /// </summary>
        private Toggle AddCheckboxRow(Transform parent, string title, bool enabled,
                string description) {
            var line = Rect(title, parent);
            Line(line);
            var mark = Rect("Switch", line);
            var layout = mark.gameObject.AddComponent<LayoutElement>();
            layout.minWidth = layout.preferredWidth = 32f;
            layout.minHeight = layout.preferredHeight = 28f;
            var check = mark.gameObject.AddComponent<Toggle>();
            var box = Rect("Background", mark);
            box.sizeDelta = new Vector2(24f, 24f);
            var boxImage = box.gameObject.AddComponent<ControlPanelBevel>();
            // The background finish is set once from enabled; only the checkmark follows the
            // toggle afterwards.
            boxImage.Surface = enabled ?
                ControlPanelBevel.Finish.Gold : ControlPanelBevel.Finish.Recess;
            check.targetGraphic = boxImage;
            var markImage = Rect("Checkmark", mark);
            markImage.sizeDelta = new Vector2(22f, 22f);
            var checkMark = markImage.gameObject.AddComponent<ControlPanelMark>();
            checkMark.IsCheckmark = true;
            checkMark.raycastTarget = false;
            check.graphic = checkMark;
            check.SetIsOnWithoutNotify(enabled);
            var label = Label(line, title, 17f);
            FillLine(label);
            // Empty descriptions add no tooltip.
            if (description.Length != 0) AddTooltip(label, check, title, description);
            return check;
        }

        /// <summary>
        /// Adds a small text line only for non-empty text; the text must not be null.
        /// </summary>
        private void Notice(Transform parent, string text) {
            if (text.Length != 0) Label(parent, text, 16f);
        }

        /// <summary>
        /// Makes a labelled button at the given width, 0 leaving it to flexible width, and 35 high.
        /// </summary>
        private Button Button(Transform parent, string text, float width, Action action,
                ControlPanelArtwork.ButtonRole role) {
            var rect = Rect(text, parent);
            // Uses the artwork sprite for the role as a sliced image when there is one, otherwise
            // a bevel finish.
            var sprite = _artwork?.Button(role);
            Graphic target;
            if (sprite != null) {
                var image = rect.gameObject.AddComponent<Image>();
                image.sprite = sprite;
                image.type = Image.Type.Sliced;
                target = image;
            } else {
                var fallback = rect.gameObject.AddComponent<ControlPanelBevel>();
                // Apply and Close buttons get the hammered finish; all other roles get the plain
                // one.
                fallback.Surface = role is ControlPanelArtwork.ButtonRole.Apply
                    or ControlPanelArtwork.ButtonRole.Close
                    ? ControlPanelBevel.Finish.Hammered
                    : ControlPanelBevel.Finish.Plain;
                target = fallback;
            }
            var button = rect.gameObject.AddComponent<Button>();
            button.targetGraphic = target;
            var colors = ColorBlock.defaultColorBlock;
            colors.highlightedColor = new Color(1f, 0.94f, 0.81f);
            colors.pressedColor = new Color(0.75f, 0.65f, 0.52f);
            colors.selectedColor = colors.highlightedColor;
            colors.disabledColor = new Color(0.48f, 0.48f, 0.48f);
            button.colors = colors;
            // Wrapped so the action is looked up only when clicked.
            button.onClick.AddListener(() => action());
            Stretch(Label(rect, text, 18f, TextAlignmentOptions.Center).rectTransform, 3f);
            var layout = rect.gameObject.AddComponent<LayoutElement>();
            layout.minWidth = layout.preferredWidth = width;
            layout.minHeight = layout.preferredHeight = 35f;
            return button;
        }

        /// <summary>
        /// Marks a button as selected or not, creating its glow the first time it is selected.
        /// </summary>
        private void SetSelected(
                Button button,
                bool selected,
                bool scopeTab = false) {
            // An existing glow is reused; ScopeTab is set only when the glow is created.
            var glow = button.GetComponentInChildren<ControlPanelSelectionGlow>(true);
            if (selected && glow == null) {
                var rect = Rect("Selection glow", button.transform);
                Stretch(rect);
                // First sibling, so the glow draws behind the button's label.
                rect.SetAsFirstSibling();
                glow = rect.gameObject.AddComponent<ControlPanelSelectionGlow>();
                glow.ScopeTab = scopeTab;
                glow.raycastTarget = false;
            }
            if (glow != null) glow.gameObject.SetActive(selected);
            // Sprite buttons dim when not selected and switch their label between gold and ivory;
            // bevel buttons switch between gold and plain finishes.
            if (button.targetGraphic is Image image) {
                image.color = selected ? Color.white : new Color(0.64f, 0.67f, 0.74f);
                button.GetComponentInChildren<TMP_Text>().color =
                    selected ? HighlightGold : Ivory;
            } else if (button.targetGraphic is ControlPanelBevel gem) {
                gem.Surface = selected
                    ? ControlPanelBevel.Finish.Gold
                    : ControlPanelBevel.Finish.Plain;
            }
        }

        /// <summary>
        /// Makes a non-raycast, non-rich-text label in the borrowed font, in Ivory by default.
        /// </summary>
        private TextMeshProUGUI Label(Transform parent, string text, float size,
                TextAlignmentOptions alignment = TextAlignmentOptions.MidlineLeft) {
            var go = Rect("Label", parent).gameObject;
            // Built inactive so the text component's Awake runs only after font and material are
            // assigned.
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

        /// <summary>
        /// Places a 24 by 20.4 icon 11 from the button's left edge, vertically centred; painted
        /// only when artwork exists.
        /// </summary>
        private void AddFeatureIcon(RectTransform button, string name) {
            var rect = Rect("Feature icon", button);
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 0.5f);
            rect.pivot = new Vector2(0f, 0.5f);
            rect.anchoredPosition = new Vector2(11f, 0f);
            rect.sizeDelta = new Vector2(24f, 20.4f);
            _artwork?.PaintFeatureIcon(rect, name);
        }

        /// <summary>
        /// Creates an empty UI object under the parent; worldPositionStays false keeps its local
        /// layout values.
        /// </summary>
        private static RectTransform Rect(string name, Transform parent) {
            var rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            return rect;
        }

        /// <summary>
        /// Puts bottom and top rails, two 8-wide side stiles and four corner castings with studs on
        /// the panel.
        /// </summary>
        private void AddOuterFrame(RectTransform panel) {
            AddRail(panel, 0f, 0f, 1f, 0f, 0f);
            AddRail(panel, 1f, 0f, 1f, 0f, 0f);
            foreach (var x in new[] { 0f, 1f }) {
                var stile = Rect("Hammered bronze stile", panel);
                stile.anchorMin = new Vector2(x, 0f);
                stile.anchorMax = new Vector2(x, 1f);
                stile.pivot = new Vector2(x, 0.5f);
                stile.sizeDelta = new Vector2(8f, 0f);
                stile.anchoredPosition = Vector2.zero;
                PaintTrim(stile, 524, 204, 12, 140);
            }
            // Each corner uses the same point as anchor and pivot, so it sits flush inside that
            // corner.
            foreach (var pivot in new[] {
                Vector2.zero, Vector2.up, Vector2.right, Vector2.one
            }) {
                var corner = Rect("Bronze corner", panel);
                corner.anchorMin = corner.anchorMax = pivot;
                corner.pivot = pivot;
                corner.sizeDelta = new Vector2(22f, 22f);
                corner.anchoredPosition = Vector2.zero;
                var casting = corner.gameObject.AddComponent<ControlPanelBevel>();
                casting.Surface = ControlPanelBevel.Finish.Hammered;
                casting.raycastTarget = false;
                var stud = Rect("Corner stud", corner);
                stud.pivot = new Vector2(0.5f, 0.5f);
                stud.anchorMin = stud.anchorMax = new Vector2(0.5f, 0.5f);
                stud.anchoredPosition = Vector2.zero;
                stud.sizeDelta = new Vector2(13f, 13f);
                var studImage = stud.gameObject.AddComponent<ControlPanelMark>();
                studImage.raycastTarget = false;
            }
        }

        /// <summary>
        /// height 0 or 1 picks the bottom or top edge; left and right are the anchor span and the
        /// insets extend it sideways.
        /// </summary>
        private void AddRail(RectTransform panel, float height, float left, float right, float leftInset, float rightInset) {
            var rail = Rect("Hammered bronze rail", panel);
            rail.anchorMin = new Vector2(left, height);
            rail.anchorMax = new Vector2(right, height);
            // The rail is 8 thick and grows inward: 0 to 8 above the bottom edge, or 8 down from
            // the top edge.
            rail.offsetMin = new Vector2(leftInset, height == 0f ? 0 : -8);
            rail.offsetMax = new Vector2(rightInset, height == 0f ? 8 : 0);
            PaintTrim(rail, 0, 204, 480, 12);
        }

        /// <summary>
        /// Paints a piece of artwork, or when that fails or no artwork exists, a flat FrameGold
        /// image.
        /// </summary>
        private void PaintTrim(RectTransform rect, int x, int y, int width, int height) {
            if (_artwork?.Paint(rect, x, y, width, height) == true) return;
            var image = rect.gameObject.AddComponent<Image>();
            image.color = FrameGold;
            image.raycastTarget = false;
        }

        /// <summary>
        /// Draws a 1-unit gold line along each edge of the rect.
        /// </summary>
        private static void DrawFrame(RectTransform frame) {
            FrameEdge(frame, "Top", Vector2.up, Vector2.one, new Vector2(0f, 1f));
            FrameEdge(frame, "Bottom", Vector2.zero, Vector2.right, new Vector2(0f, 1f));
            FrameEdge(frame, "Left", Vector2.zero, Vector2.up, new Vector2(1f, 0f));
            FrameEdge(frame, "Right", Vector2.right, Vector2.one, new Vector2(1f, 0f));
        }

        /// <summary>
        /// Pivot at the edge's minimum corner keeps the line on the parent's edge.
        /// </summary>
        private static Image FrameEdge(Transform parent, string name, Vector2 min,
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
        /// Fills the parent with the same inset on both sides of each axis.
        /// </summary>
        private static void Stretch(RectTransform rect, float x = 0f, float y = 0f) {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = new Vector2(x, y);
            rect.offsetMax = new Vector2(-x, -y);
        }

        /// <summary>
        /// Vertical stack that sets child sizes, widens each child to full width, and leaves
        /// heights at their preferred values.
        /// </summary>
        private static VerticalLayoutGroup Stack(RectTransform rect, float spacing) {
            var group = rect.gameObject.AddComponent<VerticalLayoutGroup>();
            group.spacing = spacing;
            group.childControlHeight = group.childControlWidth = group.childForceExpandWidth = true;
            group.childForceExpandHeight = false;
            return group;
        }

        /// <summary>
        /// Horizontal line with 8 spacing, centred vertically, children at preferred size unless
        /// given flexible width.
        /// </summary>
        private static HorizontalLayoutGroup Line(RectTransform rect) {
            var group = rect.gameObject.AddComponent<HorizontalLayoutGroup>();
            group.spacing = 8f;
            group.childAlignment = TextAnchor.MiddleLeft;
            group.childControlWidth = group.childControlHeight = true;
            group.childForceExpandWidth = group.childForceExpandHeight = false;
            return group;
        }

        /// <summary>
        /// Disposes the artwork even when no canvas exists, then hides and destroys the canvas so
        /// Open builds a new one.
        /// </summary>
        private void DisposeCanvas() {
            _artwork?.Dispose();
            _artwork = null;
            if (_canvas == null) return;
            _canvas.SetActive(false);
            Destroy(_canvas);
            _canvas = null;
        }

        /// <summary>
        /// Releases the artwork and canvas along with this component.
        /// </summary>
        private void OnDestroy() { DisposeCanvas(); }

        /// <summary>
        /// One feature page: sidebar name, text shown while unavailable, optional master switch
        /// with its feedback, further switches, and numeric settings with feedback.
        /// </summary>
        internal sealed class Row {
            internal readonly string Name, Status;
            internal CoreModels.SwitchState? Entry;
            internal readonly List<Option> Options = new();
            internal readonly List<(CoreModels.NumericSettingState Entry, string Feedback)>
                Numbers = new();
            internal string Feedback = "";

            internal Row(string name, string status) {
                Name = name;
                Status = status;
            }
        }

        /// <summary>
        /// A switch state with the feedback text shown under its checkbox.
        /// </summary>
        internal readonly struct Option {
            internal readonly CoreModels.SwitchState Entry;
            internal readonly string Feedback;

            internal Option(CoreModels.SwitchState entry, string feedback) {
                Entry = entry;
                Feedback = feedback;
            }
        }
    }
}
