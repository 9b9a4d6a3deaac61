// Stand-in for the engine's UI graphics (Graphic, MaskableGraphic, Image, RawImage, VertexHelper): they hold their colour, sprite or texture; there is no renderer, so no mesh is ever drawn.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>A mesh under construction: vertices (position, colour, uv) and triangles.</summary>
    public partial class VertexHelper
    {
        readonly List<Vector3> m_positions = new List<Vector3>();
        readonly List<Color32> m_colors = new List<Color32>();
        readonly List<Vector2> m_uvs = new List<Vector2>();
        readonly List<int> m_indices = new List<int>();

        public int currentVertCount => m_positions.Count;
        public int currentIndexCount => m_indices.Count;
        public void Clear() { m_positions.Clear(); m_colors.Clear(); m_uvs.Clear(); m_indices.Clear(); }
        public void AddVert(Vector3 position, Color32 color, Vector2 uv0) { m_positions.Add(position); m_colors.Add(color); m_uvs.Add(uv0); }
        public void AddTriangle(int idx0, int idx1, int idx2) { m_indices.Add(idx0); m_indices.Add(idx1); m_indices.Add(idx2); }
    }

    public abstract partial class Graphic : UIBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public virtual bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
        public CanvasRenderer canvasRenderer => GetComponent<CanvasRenderer>() ?? gameObject.AddComponent<CanvasRenderer>();
        /// <summary>The mesh must be built again before the canvas draws (there is no renderer here).</summary>
        public virtual void SetVerticesDirty() { }
        public Rect GetPixelAdjustedRect() => rectTransform != null ? rectTransform.rect : default;

        /// <summary>The default mesh: the rectangle in this graphic's colour.</summary>
        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            Rect r = GetPixelAdjustedRect();
            vh.AddVert(new Vector3(r.xMin, r.yMin), color, new Vector2(0, 0));
            vh.AddVert(new Vector3(r.xMin, r.yMax), color, new Vector2(0, 1));
            vh.AddVert(new Vector3(r.xMax, r.yMax), color, new Vector2(1, 1));
            vh.AddVert(new Vector3(r.xMax, r.yMin), color, new Vector2(1, 0));
            vh.AddTriangle(0, 1, 2); vh.AddTriangle(2, 3, 0);
        }
    }

    public abstract partial class MaskableGraphic : Graphic
    {
        public bool maskable { get; set; } = true;
    }

    public partial class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public bool preserveAspect { get; set; }
    }

    public partial class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
    }
}
