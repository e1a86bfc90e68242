/* Stand-in for Unity's UI: RectTransform (anchors, pivot, size; its localPosition is kept as the anchored position),
   Canvas (a root overlay canvas covers the Screen, so world units are screen pixels), RectTransformUtility, and the
   UnityEngine.UI parts (Image, Text, Button, Outline, layout groups, LayoutElement, ContentSizeFitter) as data
   holders. LayoutUtility gives preferred sizes from LayoutElements, layout groups and text; LayoutRebuilder sizes
   and places the children of layout groups and applies ContentSizeFitters (each frame's end does it for every root
   canvas, as Unity lays out before drawing). Nothing is drawn. */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.UI;

namespace UnityEngine
{
    /// <summary>
    /// Keeps every rectangle relative to its parent's rect: RectTransform derives its local
    /// position from its anchors, pivot and anchoredPosition, and its rect from the parent's size,
    /// so resizing a parent resizes its stretched children with no update step. Layout reads sizes
    /// through ILayoutSized on each object's components. ForceRebuildLayoutImmediate first sets
    /// ContentSizeFitter sizes, walking the Tree order in reverse, and then runs each enabled
    /// LayoutGroup's Arrange in Tree order.
    /// </summary>
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition;
        public Vector2 sizeDelta = new Vector2(100f, 100f);
        public Vector2 pivot = new Vector2(0.5f, 0.5f);
        private float m_z;

        internal RectTransform() { }

        private Rect ParentRect => m_parent is RectTransform p ? p.rect : new Rect(0f, 0f, 0f, 0f);

        /// <summary>Where the anchors put the pivot, in the parent's space, before anchoredPosition.</summary>
        private Vector2 AnchorReference
        {
            get
            {
                Rect pr = ParentRect;
                return new Vector2(pr.x + pr.width * Mathf.Lerp(anchorMin.x, anchorMax.x, pivot.x),
                    pr.y + pr.height * Mathf.Lerp(anchorMin.y, anchorMax.y, pivot.y));
            }
        }

        public override Vector3 localPosition
        {
            get { Vector2 a = AnchorReference; return new Vector3(a.x + anchoredPosition.x, a.y + anchoredPosition.y, m_z); }
            set { Vector2 a = AnchorReference; anchoredPosition = new Vector2(value.x - a.x, value.y - a.y); m_z = value.z; }
        }

        /// <summary>The rectangle in its own space, around the pivot.</summary>
        public Rect rect
        {
            get
            {
                Rect pr = ParentRect;
                float w = pr.width * (anchorMax.x - anchorMin.x) + sizeDelta.x, h = pr.height * (anchorMax.y - anchorMin.y) + sizeDelta.y;
                return new Rect(-pivot.x * w, -pivot.y * h, w, h);
            }
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2Scale(sizeDelta, pivot);
            set
            {
                Vector2 offset = value - offsetMin;
                sizeDelta -= offset;
                anchoredPosition += Vector2Scale(offset, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 offset = value - offsetMax;
                sizeDelta += offset;
                anchoredPosition += Vector2Scale(offset, pivot);
            }
        }

        internal static Vector2 Vector2Scale(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);

        public void SetSizeWithCurrentAnchors(RectTransform.Axis axis, float size)
        {
            Rect pr = ParentRect;
            if (axis == Axis.Horizontal) sizeDelta = new Vector2(size - pr.width * (anchorMax.x - anchorMin.x), sizeDelta.y);
            else sizeDelta = new Vector2(sizeDelta.x, size - pr.height * (anchorMax.y - anchorMin.y));
        }
        public enum Axis { Horizontal, Vertical }

        /// <summary>Bottom-left, top-left, top-right, bottom-right, in world space.</summary>
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            Rect r = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            fourCornersArray[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            fourCornersArray[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            fourCornersArray[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
    }

    public class Canvas : Behaviour
    {
        private float m_scaleFactor = 1f;
        public RenderMode renderMode = RenderMode.ScreenSpaceOverlay;
        public Camera worldCamera;
        public float scaleFactor { get => m_scaleFactor; set { m_scaleFactor = value; FitScreen(); } }
        public Canvas rootCanvas => gameObject.GetComponentsInParent<Canvas>(true).LastOrDefault() ?? this;

        /// <summary>
        /// The screen fit runs only when the canvas is added and when scaleFactor is set, so a
        /// later change of Screen size is not followed, whereas Unity keeps an overlay canvas sized
        /// to the screen.
        /// </summary>
        internal override void Added() => FitScreen();

        /// <summary>A root overlay canvas covers the screen: its world units are pixels from the bottom-left.</summary>
        private void FitScreen()
        {
            if (!(transform is RectTransform rt) || renderMode != RenderMode.ScreenSpaceOverlay || transform.parent != null) return;
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(Screen.width / m_scaleFactor, Screen.height / m_scaleFactor);
            rt.localScale = Vector3.one * m_scaleFactor;
            rt.position = new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f);
        }
    }

    public static class RectTransformUtility
    {
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam) =>
            ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out Vector2 local) && rect.rect.Contains(local);

        /// <summary>The screen point in the rectangle's own space (screen pixels are world units on an overlay canvas).</summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            // The cam argument is ignored and the point always goes through the rectangle's
            // transforms, whereas Unity projects through the camera for camera and world-space
            // canvases.
            Vector3 p = rect.InverseTransformPoint(new Vector3(screenPoint.x, screenPoint.y, rect.position.z));
            localPoint = new Vector2(p.x, p.y);
            return !float.IsNaN(p.x) && !float.IsNaN(p.y);
        }
    }
}

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour { }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private readonly List<UnityAction> m_calls = new List<UnityAction>();
        public void AddListener(UnityAction call) => m_calls.Add(call);
        public void RemoveListener(UnityAction call) => m_calls.Remove(call);
        public void RemoveAllListeners() => m_calls.Clear();
        public void Invoke() { foreach (UnityAction call in m_calls.ToList()) call(); }
    }
}

namespace UnityEngine.UI
{
    /// <summary>What a layout asks of an element along one axis (0 width, 1 height); -1 where it has no say.</summary>
    internal interface ILayoutSized
    {
        int layoutPriority { get; }
        float Min(int axis);
        float Preferred(int axis);
        float Flexible(int axis);
    }

    public class Graphic : EventSystems.UIBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public Material material;
        public RectTransform rectTransform => transform as RectTransform;
    }
    public class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic, ILayoutSized
    {
        public Sprite sprite;
        public bool preserveAspect;
        int ILayoutSized.layoutPriority => 0;
        float ILayoutSized.Min(int axis) => 0f;
        float ILayoutSized.Preferred(int axis) => sprite == null ? 0f : axis == 0 ? sprite.rect.width : sprite.rect.height;
        float ILayoutSized.Flexible(int axis) => -1f;
    }

    public class Text : MaskableGraphic, ILayoutSized
    {
        public string text = "";
        public Font font;
        public int fontSize = 14;
        public TextAnchor alignment;
        public bool supportRichText = true;
        public HorizontalWrapMode horizontalOverflow;
        public VerticalWrapMode verticalOverflow;
        public float lineSpacing = 1f;
        public float preferredWidth => TextSize.Measure(text, fontSize, lineSpacing, supportRichText).x;
        public float preferredHeight => TextSize.Measure(text, fontSize, lineSpacing, supportRichText).y;
        int ILayoutSized.layoutPriority => 0;
        float ILayoutSized.Min(int axis) => 0f;
        float ILayoutSized.Preferred(int axis) => axis == 0 ? preferredWidth : preferredHeight;
        float ILayoutSized.Flexible(int axis) => -1f;
    }

    /// <summary>A plain text measure with no font: half the font size per character, 1.15 font sizes per line.</summary>
    internal static class TextSize
    {
        internal static Vector2 Measure(string text, float fontSize, float lineSpacing, bool rich)
        {
            if (string.IsNullOrEmpty(text)) return Vector2.zero;
            string plain = rich ? System.Text.RegularExpressions.Regex.Replace(text, "<[^>]*>", "") : text;
            string[] lines = plain.Split('\n');
            return new Vector2(lines.Max(l => l.Length) * fontSize * 0.5f, lines.Length * fontSize * 1.15f * lineSpacing);
        }
    }

    public class Selectable : EventSystems.UIBehaviour
    {
        public bool interactable = true;
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        /// <summary>
        /// Nothing in this stub invokes onClick, whereas Unity invokes it when an interactable
        /// button is clicked or submitted.
        /// </summary>
        public ButtonClickedEvent onClick = new ButtonClickedEvent();
    }

    public class BaseMeshEffect : EventSystems.UIBehaviour { }
    public class Shadow : BaseMeshEffect
    {
        public Color effectColor = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance = new Vector2(1f, -1f);
        public bool useGraphicAlpha = true;
    }
    public class Outline : Shadow { }

    public class LayoutElement : EventSystems.UIBehaviour, ILayoutSized
    {
        public bool ignoreLayout;
        public float minWidth = -1f, minHeight = -1f, preferredWidth = -1f, preferredHeight = -1f, flexibleWidth = -1f, flexibleHeight = -1f;
        public int layoutPriority = 1;
        int ILayoutSized.layoutPriority => layoutPriority;
        float ILayoutSized.Min(int axis) => axis == 0 ? minWidth : minHeight;
        float ILayoutSized.Preferred(int axis) => axis == 0 ? preferredWidth : preferredHeight;
        float ILayoutSized.Flexible(int axis) => axis == 0 ? flexibleWidth : flexibleHeight;
    }

    public class ContentSizeFitter : EventSystems.UIBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        public FitMode horizontalFit, verticalFit;
    }

    public abstract class LayoutGroup : EventSystems.UIBehaviour, ILayoutSized
    {
        public RectOffset padding = new RectOffset();
        public TextAnchor childAlignment;
        int ILayoutSized.layoutPriority => 0;
        float ILayoutSized.Min(int axis) => Size(axis, LayoutUtility.GetMinSize);
        float ILayoutSized.Preferred(int axis) => Size(axis, LayoutUtility.GetPreferredSize);
        float ILayoutSized.Flexible(int axis) => -1f;

        /// <summary>The active children that take part in the layout.</summary>
        internal List<RectTransform> Children() => transform.m_children.OfType<RectTransform>()
            .Where(c => c.gameObject.activeSelf && !c.gameObject.m_components.OfType<LayoutElement>().Any(e => e.enabled && e.ignoreLayout)).ToList();

        internal abstract float Size(int axis, Func<RectTransform, int, float> child);
        /// <summary>Sizes and places the children inside this rectangle.</summary>
        internal abstract void Arrange();

        /// <summary>Puts a child's top-left corner at (x, y) from the top-left of this rectangle, at that size.</summary>
        protected void Place(RectTransform child, float x, float y, float w, float h)
        {
            child.anchorMin = child.anchorMax = new Vector2(0f, 1f);
            child.sizeDelta = new Vector2(w, h);
            child.anchoredPosition = new Vector2(x + w * child.pivot.x, -y - h * (1f - child.pivot.y));
        }

        /// <summary>Offset of content of that size inside the free space along an axis, by childAlignment.</summary>
        protected float Align(int axis, float free)
        {
            int col = (int)childAlignment % 3, row = (int)childAlignment / 3;
            return Math.Max(0f, free) * (axis == 0 ? col : row) * 0.5f;
        }
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing;
        public bool childForceExpandWidth = true, childForceExpandHeight = true;
        public bool childControlWidth, childControlHeight;
        public bool reverseArrangement;
        internal abstract int MainAxis { get; }

        internal override float Size(int axis, Func<RectTransform, int, float> child)
        {
            List<RectTransform> kids = Children();
            float pad = axis == 0 ? padding.horizontal : padding.vertical;
            if (kids.Count == 0) return pad;
            // Children count here with their LayoutUtility sizes even when childControlWidth or
            // childControlHeight is off, whereas Unity takes the child's own sizeDelta on such an
            // axis.
            IEnumerable<float> sizes = kids.Select(k => child(k, axis));
            return pad + (axis == MainAxis ? sizes.Sum() + spacing * (kids.Count - 1) : sizes.Max());
        }

        internal override void Arrange()
        {
            List<RectTransform> kids = Children();
            if (reverseArrangement) kids.Reverse();
            Rect r = ((RectTransform)transform).rect;
            float[] inner = { r.width - padding.horizontal, r.height - padding.vertical };
            int main = MainAxis, cross = 1 - main;
            bool[] control = { childControlWidth, childControlHeight }, expand = { childForceExpandWidth, childForceExpandHeight };
            float Sz(RectTransform k, int axis) => control[axis] ? LayoutUtility.GetPreferredSize(k, axis) : (axis == 0 ? k.rect.width : k.rect.height);
            float used = kids.Sum(k => Sz(k, main)) + spacing * Math.Max(0, kids.Count - 1);
            float flexTotal = kids.Sum(k => Math.Max(expand[main] ? 1f : 0f, LayoutUtility.GetFlexibleSize(k, main)));
            float extra = inner[main] - used;
            float cursor = flexTotal > 0f || extra <= 0f ? 0f : Align(main, extra);
            foreach (RectTransform k in kids)
            {
                float size = Sz(k, main);
                float flex = Math.Max(expand[main] ? 1f : 0f, LayoutUtility.GetFlexibleSize(k, main));
                // Without control on the main axis, spare space is not shared out here, so
                // children stay packed from the start; Unity gives each child its flexible share
                // and places it within that share. When space is short, sizes stay at preferred
                // here instead of shrinking toward min as in Unity.
                if (control[main] && flexTotal > 0f && extra > 0f) size += extra * flex / flexTotal;
                float across = control[cross] && (expand[cross] || LayoutUtility.GetFlexibleSize(k, cross) > 0f) ? inner[cross] : Sz(k, cross);
                float offset = Align(cross, inner[cross] - across);
                float[] pos = new float[2], size2 = new float[2];
                pos[main] = cursor; pos[cross] = offset; size2[main] = size; size2[cross] = across;
                Place(k, padding.left + pos[0], padding.top + pos[1], size2[0], size2[1]);
                cursor += size + spacing;
            }
        }
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { internal override int MainAxis => 0; }
    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { internal override int MainAxis => 1; }

    public class GridLayoutGroup : LayoutGroup
    {
        public enum Constraint { Flexible, FixedColumnCount, FixedRowCount }
        public Vector2 cellSize = new Vector2(100f, 100f);
        public Vector2 spacing;
        public Constraint constraint;
        public int constraintCount = 2;

        private int Columns(int count)
        {
            if (constraint == Constraint.FixedColumnCount) return Math.Max(1, constraintCount);
            if (constraint == Constraint.FixedRowCount) return Math.Max(1, (count + constraintCount - 1) / Math.Max(1, constraintCount));
            float w = ((RectTransform)transform).rect.width - padding.horizontal;
            return Math.Max(1, (int)((w + spacing.x) / (cellSize.x + spacing.x)));
        }

        internal override float Size(int axis, Func<RectTransform, int, float> child)
        {
            // With the Flexible constraint, the column count comes from the current width and min
            // equals preferred here. Unity's preferred width asks for the ceiling of the square
            // root of the child count in columns, and its min width asks for one column.
            int n = Children().Count, cols = Math.Min(Columns(n), Math.Max(n, 1)), rows = (n + cols - 1) / cols;
            return axis == 0 ? padding.horizontal + cols * cellSize.x + Math.Max(0, cols - 1) * spacing.x
                : padding.vertical + rows * cellSize.y + Math.Max(0, rows - 1) * spacing.y;
        }

        internal override void Arrange()
        {
            List<RectTransform> kids = Children();
            int cols = Columns(kids.Count);
            // childAlignment is not applied to the grid here, so cells start at the padded
            // top-left, whereas Unity places the block of cells by it.
            for (int i = 0; i < kids.Count; i++)
                Place(kids[i], padding.left + (i % cols) * (cellSize.x + spacing.x), padding.top + (i / cols) * (cellSize.y + spacing.y), cellSize.x, cellSize.y);
        }
    }

    public static class LayoutUtility
    {
        public static float GetPreferredWidth(RectTransform rect) => GetPreferredSize(rect, 0);
        public static float GetPreferredHeight(RectTransform rect) => GetPreferredSize(rect, 1);
        public static float GetMinWidth(RectTransform rect) => GetMinSize(rect, 0);
        public static float GetMinHeight(RectTransform rect) => GetMinSize(rect, 1);

        public static float GetMinSize(RectTransform rect, int axis) => Value(rect, e => e.Min(axis), 0f);
        public static float GetPreferredSize(RectTransform rect, int axis) => Math.Max(GetMinSize(rect, axis), Value(rect, e => e.Preferred(axis), 0f));
        public static float GetFlexibleSize(RectTransform rect, int axis) => Value(rect, e => e.Flexible(axis), 0f);

        /// <summary>As Unity: among the enabled layout parts giving a value (>= 0), the highest priority wins, the largest value among equals.</summary>
        private static float Value(RectTransform rect, Func<ILayoutSized, float> get, float fallback)
        {
            int best = int.MinValue;
            float result = fallback;
            foreach (Component c in rect.gameObject.m_components)
            {
                if (!(c is ILayoutSized e) || c is Behaviour b && !b.enabled || c is LayoutElement le && le.ignoreLayout) continue;
                float v = get(e);
                if (v < 0f) continue;
                if (e.layoutPriority > best) { best = e.layoutPriority; result = v; }
                else if (e.layoutPriority == best) result = Math.Max(result, v);
            }
            return result;
        }
    }

    public static class LayoutRebuilder
    {
        /// <summary>As Unity does before drawing each frame: lays out every active root canvas.</summary>
        internal static void RebuildCanvases()
        {
            foreach (Canvas canvas in Object.s_live.OfType<Canvas>().ToList())
                if (canvas.isActiveAndEnabled && canvas.transform is RectTransform rt && canvas.rootCanvas == canvas)
                    ForceRebuildLayoutImmediate(rt);
        }

        /// <summary>Applies the ContentSizeFitters and arranges the layout groups of this rectangle and everything under it.</summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
            if (layoutRoot == null || !layoutRoot.gameObject.activeInHierarchy) return;
            foreach (GameObject g in layoutRoot.gameObject.Tree(false).Reverse().ToList())
                if (g.transform is RectTransform rt && g.GetComponent<ContentSizeFitter>() is ContentSizeFitter f && f.enabled)
                {
                    if (f.horizontalFit != ContentSizeFitter.FitMode.Unconstrained)
                        rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, f.horizontalFit == ContentSizeFitter.FitMode.MinSize ? LayoutUtility.GetMinWidth(rt) : LayoutUtility.GetPreferredWidth(rt));
                    if (f.verticalFit != ContentSizeFitter.FitMode.Unconstrained)
                        rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, f.verticalFit == ContentSizeFitter.FitMode.MinSize ? LayoutUtility.GetMinHeight(rt) : LayoutUtility.GetPreferredHeight(rt));
                }
            foreach (GameObject g in layoutRoot.gameObject.Tree(false).ToList())
                if (g.GetComponent<LayoutGroup>() is LayoutGroup group && group.enabled) group.Arrange();
        }
    }
}
