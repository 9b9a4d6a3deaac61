// Stand-in for the engine's UI layout and canvas components (LayoutElement, layout groups, ContentSizeFitter, RectMask2D, CanvasScaler, GraphicRaycaster): they hold their settings; there is no layout pass.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public partial class LayoutElement : UIBehaviour
    {
        /// <summary>
        /// Setters in this stub only store the value, as do those of the layout groups and the
        /// fitter below; in Unity they also mark the layout dirty so that it is rebuilt.
        /// </summary>
        public float minWidth { get; set; } = -1f;
        public float minHeight { get; set; } = -1f;
        public float preferredWidth { get; set; } = -1f;
        public float preferredHeight { get; set; } = -1f;
        public float flexibleWidth { get; set; } = -1f;
        public float flexibleHeight { get; set; } = -1f;
    }

    public abstract partial class LayoutGroup : UIBehaviour
    {
        public TextAnchor childAlignment { get; set; }
    }

    public abstract partial class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;
    }

    public partial class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
    public partial class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    public partial class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }
    }

    public static partial class LayoutRebuilder
    {
        /// <summary>Lays out the rectangle's children now (the engine stand-in has no layout pass, so sizes stay as set).</summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
    }

    public partial class RectMask2D : UIBehaviour { }

    public partial class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public enum ScreenMatchMode { MatchWidthOrHeight, Expand, Shrink }
        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800, 600);
        public ScreenMatchMode screenMatchMode { get; set; }
    }

    public partial class GraphicRaycaster : UIBehaviour { }
}
