/*
 * Two Unity UI graphics build their own meshes from vertex colours instead of sprites.
 * ControlPanelBevel draws a chamfered panel as an outer octagon band around a filled inner
 * octagon, with vertical gradients picked by its finish, and can lay a grid of translucent facets
 * over the face. ControlPanelMark draws either a two-stroke checkmark or a shaded diamond. Both
 * multiply every vertex colour by the Graphic's color and leave UVs at zero.
 */
using HarmonyLib;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace HeimKit.Client
{
    public sealed class ControlPanelBevel : MaskableGraphic
    {
        internal enum Finish { Steel, Bronze, Recess, Gold, Hammered, Button, GoldButton }
        private Finish _finish;
        /// <summary>
        /// The property is write-only. Marking the vertices dirty makes Unity rebuild the mesh on
        /// its next canvas update, so the new finish shows without any other call.
        /// </summary>
        internal Finish Surface { set { _finish = value; SetVerticesDirty(); } }
        protected override void OnPopulateMesh(VertexHelper mesh)
        {
            mesh.Clear();
            Rect r = GetPixelAdjustedRect();
            // A zero or negative size gives an empty mesh. This guard also keeps AddRing from
            // dividing by a zero height.
            if (r.width <= 0f || r.height <= 0f) return;
            // Tuple order is outer top, outer bottom, inner top, inner bottom. Steel is the
            // default and also the plain Button; GoldButton is Bronze.
            var colors = _finish switch {
                Finish.Bronze or Finish.GoldButton => (new Color32(255,209,88,255), new Color32(204,106,15,255), new Color32(109,49,16,255), new Color32(41,20,11,255)),
                Finish.Hammered => (new Color32(255,219,143,255), new Color32(194,82,13,255), new Color32(182,93,26,255), new Color32(101,40,11,255)),
                Finish.Gold => (new Color32(255,238,169,255), new Color32(189,87,15,255), new Color32(255,186,57,255), new Color32(217,112,22,255)),
                Finish.Recess => (new Color32(213,161,96,255), new Color32(89,58,38,255), new Color32(7,15,24,255), new Color32(18,34,48,255)),
                _ => (new Color32(226,178,93,255), new Color32(119,73,34,255), new Color32(29,53,71,255), new Color32(12,26,39,255)) };
            Color32 outerTop = colors.Item1, outerBottom = colors.Item2, innerTop = colors.Item3, innerBottom = colors.Item4;
            // For a 100x20 rect, outerCut = min(2, 4.4) = 2 and innerCut = min(2.5, 4.6) = 2.5.
            var outerCut = Mathf.Min(2f, Mathf.Min(r.width, r.height) * .22f);
            var innerCut = Mathf.Min(2.5f, r.height * .23f);
            // The outer ring must be added first so that it takes vertices 0 to 7, which the index
            // loops below assume. Its chamfer uses innerCut.
            AddRing(mesh, r, innerCut, outerTop, outerBottom);
            // The inset is at most 22% of the smaller side, so the inner rect keeps at least 56%
            // of each side and stays positive.
            Rect inner = Rect.MinMaxRect(r.xMin + outerCut, r.yMin + outerCut, r.xMax - outerCut, r.yMax - outerCut);
            // The inner ring takes vertices 8 to 15. Its chamfer shrinks by the inset, to 0.5 with
            // the numbers above.
            AddRing(mesh, inner, Mathf.Max(0f, innerCut - outerCut), innerTop, innerBottom);
            // Each outer vertex i pairs with inner vertex i+8. Two triangles per side form the
            // bevel band, and the modulo wraps side 7 back to 0.
            for (int i = 0; i < 8; i++) { int next = (i + 1) % 8;
                mesh.AddTriangle(i, next, next + 8); mesh.AddTriangle(i, next + 8, i + 8); }
            // A fan from vertex 8 over 9 to 15 gives six triangles that fill the inner octagon.
            for (int i = 9; i < 15; i++) mesh.AddTriangle(8, i, i + 1);
            // The facets are added after the face, so they draw over it.
            if (_finish == Finish.Hammered && inner.width > 13 && inner.height > 13) AddHammeredFace(mesh, inner);
        }
        private void AddHammeredFace(VertexHelper mesh, Rect box)
        {
            const float facetWidth = 12f, facetHeight = 10f;
            // Counts round up and the facet size then shrinks to fit exactly, so no facet is
            // larger than 12x10. A 30-wide face gives 3 columns of 10.
            int columns = Mathf.CeilToInt(box.width / facetWidth), rows = Mathf.CeilToInt(box.height / facetHeight);
            float width = box.width / columns, height = box.height / rows;
            for (int row = 0; row < rows; row++) for (int column = 0; column < columns; column++) {
                float x = box.xMin + column * width, y = box.yMin + row * height;
                int first = mesh.currentVertCount;
                // The shade comes from grid position and is one of 0, .09, .18, .27 or .36. For
                // column 1, row 0: 7 % 5 = 2, so .18, low alpha .234 and high alpha .201.
                float variation = ((column * 7 + row * 13) % 5) * .09f;
                Color low = new Color(.29f, .13f, .03f, .18f + variation * .3f) * color;
                Color high = new Color(1f, .62f, .24f, .12f + variation * .45f) * color;
                mesh.AddVert(new Vector2(x, y + height), (Color32)high, Vector2.zero);
                mesh.AddVert(new Vector2(x + width, y + height), (Color32)high, Vector2.zero);
                mesh.AddVert(new Vector2(x + width, y), (Color32)low, Vector2.zero);
                mesh.AddVert(new Vector2(x, y), (Color32)low, Vector2.zero);
                // The fifth vertex is an interior peak shifted right by the variation. The four
                // triangles fan from it to each edge, with high colour along the top and low along
                // the bottom.
                mesh.AddVert(new Vector2(x + width * (.32f + variation), y + height * .58f), (Color32)high, Vector2.zero);
                for (int i = 0; i < 4; i++) mesh.AddTriangle(first + i, first + ((i + 1) % 4), first + 4);
            }
        }
        private void AddRing(VertexHelper mesh, Rect box, float cut, Color top, Color bottom)
        {
            // The clamp keeps opposite chamfers from crossing on small boxes.
            cut = Mathf.Min(cut, Mathf.Min(box.width, box.height) * .5f);
            for (int i = 0; i < 8; i++) {
                // Points start at the left end of the bottom edge, go up the left side, across the
                // top and down the right side.
                Vector2 p = i switch { 0 => new (box.xMin + cut, box.yMin), 1 => new (box.xMin, box.yMin + cut),
                    2 => new (box.xMin, box.yMax - cut), 3 => new (box.xMin + cut, box.yMax),
                    4 => new (box.xMax - cut, box.yMax), 5 => new (box.xMax, box.yMax - cut),
                    6 => new (box.xMax, box.yMin + cut), _ => new (box.xMax - cut, box.yMin) };
                // This is the height fraction, so bottom vertices take the bottom colour and top
                // vertices the top colour.
                float amount = (p.y - box.yMin) / box.height;
                mesh.AddVert(p, Color.Lerp(bottom, top, amount) * color, Vector2.zero);
            }
        }
    }
    public sealed class ControlPanelMark : MaskableGraphic
    {
        internal bool IsCheckmark;
        protected override void OnPopulateMesh(VertexHelper mesh)
        {
            mesh.Clear();
            Rect r = GetPixelAdjustedRect();
            // The radius is half the smaller side. The diamond is narrowed horizontally to 0.79 of
            // it.
            Vector2 o = r.center; float radius = Mathf.Min(r.width, r.height) * .5f;
            Color tint = new Color(1f, .78f, .32f);
            if (IsCheckmark) {
                // Points are in radius units. In a 20x20 rect the radius is 10, so a = centre +
                // (-7.8, -0.2).
                var a = o + new Vector2(-.78f, -.02f) * radius;
                var mid = o + new Vector2(-.24f, -.55f) * radius;
                var b = o + new Vector2(.83f, .56f) * radius;
                AddStroke(mesh, a, mid, 2.9f, tint * color);
                AddStroke(mesh, mid, b, 2.9f, tint * color);
                return;
            }
            var top = o + Vector2.up * radius; var right = o + Vector2.right * radius * .79f;
            var bottom = o + Vector2.down * radius; var left = o + Vector2.left * radius * .79f;
            var ink = new Color(.36f, .17f, .04f) * color;
            // Indices 0 to 3 depend on the Clear above. This is the dark outer diamond.
            mesh.AddVert(top, ink, Vector2.zero); mesh.AddVert(right, ink, Vector2.zero);
            mesh.AddVert(bottom, ink, Vector2.zero); mesh.AddVert(left, ink, Vector2.zero);
            mesh.AddTriangle(0, 1, 2); mesh.AddTriangle(0, 2, 3);
            // The inner diamond sits 12% toward the centre. Its corners are lit at the top and
            // darker on the right and bottom, and it fans to vertex 8 just above the centre.
            mesh.AddVert(Vector2.Lerp(top, o, .12f), new Color(1f, .93f, .65f) * color, Vector2.zero);
            mesh.AddVert(Vector2.Lerp(right, o, .12f), new Color(.77f, .39f, .08f) * color, Vector2.zero);
            mesh.AddVert(Vector2.Lerp(bottom, o, .12f), new Color(.67f, .31f, .05f) * color, Vector2.zero);
            mesh.AddVert(Vector2.Lerp(left, o, .12f), tint * color, Vector2.zero);
            mesh.AddVert(o + Vector2.up * radius * .12f, new Color(1f, .64f, .13f) * color, Vector2.zero);
            for (int i = 0; i < 4; i++) mesh.AddTriangle(4 + i, 4 + ((i + 1) % 4), 8);
        }
        private static void AddStroke(VertexHelper mesh, Vector2 start, Vector2 end, float width, Color tint)
        {
            // If start equals end, the direction is zero and the quad collapses to a point.
            var direction = (end - start).normalized;
            // The perpendicular offset is half the width on each side. A width of 2.9 gives 1.45
            // each way.
            var side = new Vector2(-direction.y, direction.x) * (width * .5f);
            int first = mesh.currentVertCount;
            mesh.AddVert(start + side, tint, Vector2.zero); mesh.AddVert(end + side, tint, Vector2.zero);
            mesh.AddVert(end - side, tint, Vector2.zero); mesh.AddVert(start - side, tint, Vector2.zero);
            mesh.AddTriangle(first, first + 1, first + 2); mesh.AddTriangle(first, first + 2, first + 3);
        }
    }
}
