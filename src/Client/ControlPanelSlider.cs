/*
 * The panel's numeric slider. The view drives it from the raw mouse state (UpdateSliderPointer)
 * rather than through the event system, so Valheim's own clicks and wheel keep the whole surface:
 * TryGrab takes a press on the thumb or the track, and MoveThumb puts the value under the pointer
 * on every call of the drag that follows.
 */
using UnityEngine;
using UnityEngine.UI;

namespace HeimKit.Client;

public sealed class ControlPanelSlider : Slider
{
    private static readonly Vector3[] Corners = new Vector3[4];

    /// <summary>
    /// A press on the thumb reports how far the pointer sits from the thumb's centre along the
    /// travel, so the thumb does not jump when the drag starts. A press elsewhere on the slider
    /// reports 0 and moves the thumb under the pointer at once. A slider that cannot be used, or a
    /// point outside it, grabs nothing.
    /// </summary>
    internal bool TryGrab(Vector2 point, out float offset)
    {
        offset = 0f;
        if (!IsActive() || !IsInteractable() || Travel() == null) return false;
        if (RectTransformUtility.RectangleContainsScreenPoint(handleRect, point))
        {
            offset = point.x - Bounds(handleRect).center.x;
            return true;
        }
        if (!RectTransformUtility.RectangleContainsScreenPoint((RectTransform)transform, point)) return false;
        MoveThumb(point, 0f);
        return true;
    }

    /// <summary>
    /// Sets the value whose thumb position lies under the pointer less the grab offset, clamped to
    /// the travel area's ends. Setting the value raises onValueChanged as a user's drag does.
    /// </summary>
    internal void MoveThumb(Vector2 point, float offset)
    {
        RectTransform travel = Travel();
        if (travel == null) return;
        Rect area = Bounds(travel);
        if (area.width <= 0f) return;
        normalizedValue = Mathf.Clamp01((point.x - offset - area.xMin) / area.width);
    }

    /// <summary>The thumb moves inside its parent, the slider's travel area.</summary>
    private RectTransform Travel() => handleRect == null ? null : handleRect.parent as RectTransform;

    private static Rect Bounds(RectTransform rect)
    {
        rect.GetWorldCorners(Corners);
        return Rect.MinMaxRect(Corners[0].x, Corners[0].y, Corners[2].x, Corners[2].y);
    }
}
