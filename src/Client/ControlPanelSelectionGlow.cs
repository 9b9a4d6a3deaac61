/*
 * The warm light behind a selected button. SetSelected adds it as the button's first child and
 * shows or hides it. A scope tab's glow rises from its bottom edge like an underline lit from
 * below; a sidebar feature's glow fills the button evenly and more softly.
 */
using UnityEngine;
using UnityEngine.UI;

namespace HeimKit.Client;

public sealed class ControlPanelSelectionGlow : MaskableGraphic
{
    private bool _scopeTab;

    internal bool ScopeTab { get => _scopeTab; set { _scopeTab = value; SetVerticesDirty(); } }

    protected override void OnPopulateMesh(VertexHelper mesh)
    {
        mesh.Clear();
        Rect r = GetPixelAdjustedRect();
        if (r.width <= 0f || r.height <= 0f) return;
        // Bottom and top edge colours of one vertical gradient.
        Color bottom = new Color(1f, .78f, .36f, _scopeTab ? .55f : .28f) * color;
        Color top = new Color(1f, .78f, .36f, _scopeTab ? 0f : .14f) * color;
        mesh.AddVert(new Vector2(r.xMin, r.yMin), bottom, Vector2.zero);
        mesh.AddVert(new Vector2(r.xMin, r.yMax), top, Vector2.zero);
        mesh.AddVert(new Vector2(r.xMax, r.yMax), top, Vector2.zero);
        mesh.AddVert(new Vector2(r.xMax, r.yMin), bottom, Vector2.zero);
        mesh.AddTriangle(0, 1, 2);
        mesh.AddTriangle(0, 2, 3);
    }
}
