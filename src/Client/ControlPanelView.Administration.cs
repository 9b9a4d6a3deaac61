/*
 * Adds the administration scope to the control panel. A row of group buttons filters Moderation
 * into online, previous and banned lists, shown sixteen entries per page. Picking an entry
 * replaces the list with a ban or unban confirmation, and confirming passes the row's Id to
 * Moderate before redrawing. The view state in _group, _page and _target survives each Refresh,
 * which rebuilds every row from scratch. ClearModeration resets that state and hides the tab when
 * moderation data is withdrawn.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using HeimKit.Core.Control;
using ModerationRow = HeimKit.Core.Control.ModerationRow;

namespace HeimKit.Client;

public sealed partial class ControlPanelView {
    /// <summary>
    /// Null means no administration data: Refresh then hides the admin tab, and ShowAdministration
    /// does nothing.
    /// </summary>
    internal ModerationRow[] Moderation;
    /// <summary>
    /// Called with true to unban or false to ban, together with the chosen row's Id.
    /// </summary>
    internal Action<bool, string> Moderate;
    Button _adminTab;
    const int PageSize = 16;
    bool _administration;
    /// <summary>
    /// The row waiting for confirmation. While it is set, AddModeration draws only the confirmation
    /// and returns before the list.
    /// </summary>
    ModerationRow _target;
    RosterGroup _group;
    int _page;
    internal bool CanEdit;

    internal void ClearModeration() {
        Moderation = null;
        _target = null;
        _page = 0;
        _group = RosterGroup.Online;
        if (_adminTab) _adminTab.gameObject.SetActive(false);
        // Destroys rows only when the administration view is what fills _content, so server or
        // client rows are left untouched.
        if (_administration && _canvas) ClearRows(_content);
        _administration = false;
    }

    void ShowAdministration() {
        ChoosingAttackKey = false;
        // Entering again while already in administration would overwrite the saved server scroll
        // position with the administration view's own offset.
        if (Moderation == null || _administration) return;
        // Saves the server list's scroll offset so ShowScope(false) can restore it. The client
        // view's position is not kept.
        if (!_clientSettings) _serverScrollPosition = _content.anchoredPosition;
        _clientSettings = false;
        _administration = true;
        _content.anchoredPosition = Vector2.zero;
        Refresh();
    }

    void AddModeration() {
        if (Moderation == null) return;

        RectTransform tools = Rect("Player lists", _content);
        Line(tools);
        GroupButton(tools, RosterGroup.Online, "Online players");
        GroupButton(tools, RosterGroup.Previous, "Previous visitors");
        GroupButton(tools, RosterGroup.Banned, "Native bans");

        // A pending confirmation is dropped once edit rights are gone, so it can no longer be
        // confirmed.
        if (!CanEdit) _target = null;
        ModerationRow target = _target;
        if (target != null) {
            bool unban = target.Group == RosterGroup.Banned;
            string action = unban ? "Unban" : "Ban";
            Label(_content, action + " " + target.Label + "?", 20,
                TMPro.TextAlignmentOptions.MidlineLeft);
            RectTransform buttons = Rect("Confirm target", _content);
            Line(buttons);
            Button(buttons, action, 120, () => {
                // Acts only if this same row is still the pending target. A click that arrives
                // after a cancel or a different choice does nothing.
                if (!ReferenceEquals(_target, target)) return;
                _target = null;
                // After acting, the view moves to the first page of the banned list.
                _group = RosterGroup.Banned;
                _page = 0;
                Moderate?.Invoke(unban, target.Id);
                Refresh();
            }, ControlPanelArtwork.ButtonRole.Apply);
            Button(buttons, "Cancel", 120, () => {
                _target = null;
                Refresh();
            }, ControlPanelArtwork.ButtonRole.Close);
            return;
        }

        ModerationRow[] rows = Moderation
            .Where(row => row.Group == _group).ToArray();
        // Index of the last page, never below zero. For example, 33 rows give (33 - 1) / 16 = 2,
        // so pages 0 to 2; zero rows give page 0.
        int lastPage = Math.Max(0, (rows.Length - 1) / PageSize);
        // Clamps a page left over from a longer list, for example after a ban shrinks the current
        // group.
        _page = Math.Min(_page, lastPage);
        if (rows.Length == 0) Notice(_content, "No entries.");
        foreach (var row in rows.Skip(_page * PageSize).Take(PageSize)) {
            // Row buttons need edit rights. Outside the banned list, rows whose Id starts with
            // "session:" cannot be chosen.
            Button(_content, row.Label, 0, () => {
                _target = row;
                _content.anchoredPosition = Vector2.zero;
                Refresh();
            }, ControlPanelArtwork.ButtonRole.Feature).interactable = CanEdit &&
                (row.Group == RosterGroup.Banned ||
                    !row.Id.StartsWith("session:", System.StringComparison.Ordinal));
        }

        // The paging controls appear only when there is more than one page.
        if (rows.Length <= PageSize) return;
        RectTransform pages = Rect("Pages", _content);
        Line(pages);
        Button(pages, "Previous", 120, () => {
            _page--;
            Refresh();
        }, ControlPanelArtwork.ButtonRole.Scope).interactable = _page > 0;
        // Next stays enabled while rows remain past the current page. With 33 rows on page 1, (1 +
        // 1) * 16 = 32 < 33, so page 2 can still be reached.
        Button(pages, "Next", 120, () => {
            _page++;
            Refresh();
        }, ControlPanelArtwork.ButtonRole.Scope).interactable =
            (_page + 1) * PageSize < rows.Length;
    }

    void GroupButton(RectTransform parent, RosterGroup group, string label) {
        var button = Button(parent, label, 180, () => {
            _group = group;
            _page = 0;
            _target = null;
            Refresh();
        }, ControlPanelArtwork.ButtonRole.Scope);
        SetSelected(button, _group == group);
    }
}
