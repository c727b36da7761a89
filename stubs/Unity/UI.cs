/*
 * Stand-in for Unity's UI: canvases, canvas groups, graphics (Image, Text, Outline) and the layout
 * components. Nothing is drawn; the components keep their values, and a plain layout pass sizes
 * rects from their content and lines children up in layout groups, so corners and widths can be
 * measured.
 */
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextAnchor
    {
        UpperLeft = 0,
        UpperCenter = 1,
        MiddleLeft = 3,
        MiddleRight = 5,
        LowerRight = 8,
    }

    public sealed class RectOffset
    {
        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
    }

    public sealed class Font : Object
    {
        public Font(string name)
        {
            this.name = name;
        }
    }

    public sealed class Canvas : Behaviour
    {
        /// <summary>The outermost canvas this one is nested in, or itself.</summary>
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform current = transform.parent; current != null; current = current.parent)
                {
                    root = current.GetComponent<Canvas>() ?? root;
                }
                return root;
            }
        }
    }

    public sealed class CanvasGroup : Component
    {
        public float alpha { get; set; } = 1f;
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public virtual Color color { get; set; } = Color.white;

        public bool raycastTarget { get; set; } = true;

        // A graphic's own size wish for the layout; zero unless it has content to measure.
        internal virtual Vector2 PreferredSize => Vector2.zero;
    }



    public class Text : Graphic
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public TextAnchor alignment { get; set; }
        public bool supportRichText { get; set; } = true;

        // Plain measuring: every character half the font size wide.
        internal override Vector2 PreferredSize => Measure.Size(text, fontSize);
    }

    /// <summary>
    /// Unity's Image offers its sprite's size as its preferred size; this stub's Image has no
    /// sprite and keeps the zero preferred size of Graphic.
    /// </summary>
    public class Image : Graphic
    {
    }

    public class Outline : Behaviour
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
    }

    /// <summary>Plain text measuring shared by Text and TextMeshPro: characters times a fixed width.</summary>
    internal static class Measure
    {
        public static Vector2 Size(string text, float fontSize)
        {
            string[] lines = (text ?? "").Split('\n');
            int longest = 0;
            foreach (string line in lines)
            {
                longest = Mathf.Max(longest, line.Length);
            }
            return new Vector2(longest * fontSize * 0.5f, lines.Length * fontSize * 1.2f);
        }
    }

    public sealed class LayoutElement : Behaviour
    {
        // -1 leaves the value to the element's content, as in the engine.
        public float minWidth { get; set; } = -1f;
        public float minHeight { get; set; } = -1f;
        public float preferredWidth { get; set; } = -1f;
        public float preferredHeight { get; set; } = -1f;
    }

    public abstract class LayoutGroup : Behaviour
    {
        public RectOffset padding { get; set; } = new RectOffset();

        public TextAnchor childAlignment { get; set; }

        internal abstract bool Vertical { get; }
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;
        /// <summary>
        /// Both force-expand flags are kept but never read: this stub never shares a group's spare
        /// space out among its children, as Unity does when they are on.
        /// </summary>
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        internal override bool Vertical => false;
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        internal override bool Vertical => true;
    }

    public sealed class ContentSizeFitter : Behaviour
    {
        public enum FitMode
        {
            Unconstrained = 0,
            PreferredSize = 2,
        }

        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }
    }

    public static class LayoutUtility
    {
        public static float GetPreferredWidth(RectTransform rect) => Preferred(rect, 0);

        // A layout element's own minimum and preferred values win over its content's; the result is
        // never below the minimum.
        internal static float Preferred(RectTransform rect, int axis)
        {
            // The minimum stays 0 unless a LayoutElement sets it; Unity's layout groups also
            // report a minimum summed from their children's minimums, which this stub never
            // computes.
            float min = 0f;
            float preferred = 0f;
            if (rect.GetComponent<LayoutGroup>() is HorizontalOrVerticalLayoutGroup group && group.enabled)
            {
                preferred = GroupPreferred(group, axis);
            }
            foreach (Graphic graphic in rect.GetComponents<Graphic>())
            {
                float size = axis == 0 ? graphic.PreferredSize.x : graphic.PreferredSize.y;
                preferred = Mathf.Max(preferred, size);
            }
            if (rect.GetComponent<LayoutElement>() is LayoutElement element && element.enabled)
            {
                float elementMin = axis == 0 ? element.minWidth : element.minHeight;
                float elementPreferred = axis == 0 ? element.preferredWidth : element.preferredHeight;
                min = elementMin >= 0f ? elementMin : min;
                preferred = elementPreferred >= 0f ? elementPreferred : preferred;
            }
            return Mathf.Max(min, preferred);
        }

        private static float GroupPreferred(HorizontalOrVerticalLayoutGroup group, int axis)
        {
            bool along = group.Vertical == (axis == 1);
            bool control = axis == 0 ? group.childControlWidth : group.childControlHeight;
            float total = axis == 0 ? group.padding.horizontal : group.padding.vertical;
            float content = 0f;
            List<RectTransform> children = LayoutRebuilder.Children(group);
            foreach (RectTransform child in children)
            {
                float size = control ? Preferred(child, axis) : (axis == 0 ? child.sizeDelta.x : child.sizeDelta.y);
                content = along ? content + size : Mathf.Max(content, size);
            }
            if (along && children.Count > 1)
            {
                content += group.spacing * (children.Count - 1);
            }
            return total + content;
        }
    }

    public static class LayoutRebuilder
    {
        /// <summary>
        /// Lays the tree out at once: children first, then the rect's own fitted size, then its
        /// children placed from the top-left inside its padding.
        /// </summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
            foreach (Transform child in layoutRoot)
            {
                if (child is RectTransform rect && child.gameObject.activeSelf)
                {
                    ForceRebuildLayoutImmediate(rect);
                }
            }
            if (layoutRoot.GetComponent<ContentSizeFitter>() is ContentSizeFitter fitter && fitter.enabled)
            {
                Vector2 size = layoutRoot.sizeDelta;
                if (fitter.horizontalFit == ContentSizeFitter.FitMode.PreferredSize)
                {
                    size.x = LayoutUtility.Preferred(layoutRoot, 0);
                }
                if (fitter.verticalFit == ContentSizeFitter.FitMode.PreferredSize)
                {
                    size.y = LayoutUtility.Preferred(layoutRoot, 1);
                }
                layoutRoot.sizeDelta = size;
            }
            if (layoutRoot.GetComponent<LayoutGroup>() is HorizontalOrVerticalLayoutGroup group && group.enabled)
            {
                Arrange(layoutRoot, group);
            }
        }

        internal static List<RectTransform> Children(LayoutGroup group)
        {
            var children = new List<RectTransform>();
            foreach (Transform child in group.transform)
            {
                if (child is RectTransform rect && child.gameObject.activeSelf)
                {
                    children.Add(rect);
                }
            }
            return children;
        }

        // Places the children one after another along the group's axis, aligned by childAlignment.
        private static void Arrange(RectTransform parent, HorizontalOrVerticalLayoutGroup group)
        {
            List<RectTransform> children = Children(group);
            Rect area = parent.rect;
            var sizes = new List<Vector2>();
            foreach (RectTransform child in children)
            {
                float width = group.childControlWidth ? LayoutUtility.Preferred(child, 0) : child.rect.width;
                float height = group.childControlHeight ? LayoutUtility.Preferred(child, 1) : child.rect.height;
                sizes.Add(new Vector2(width, height));
            }
            float innerWidth = area.width - group.padding.horizontal;
            float innerHeight = area.height - group.padding.vertical;
            float contentAlong = 0f;
            foreach (Vector2 size in sizes)
            {
                contentAlong += group.Vertical ? size.y : size.x;
            }
            contentAlong += group.spacing * Mathf.Max(0, children.Count - 1);
            // The alignment's column (left, centre, right) and row (upper, middle, lower) as 0, 0.5, 1.
            float alignX = (int)group.childAlignment % 3 / 2f;
            float alignY = (int)group.childAlignment / 3 / 2f;
            float cursor = group.Vertical ? (innerHeight - contentAlong) * alignY : (innerWidth - contentAlong) * alignX;
            for (int i = 0; i < children.Count; i++)
            {
                RectTransform child = children[i];
                Vector2 size = sizes[i];
                float x = group.Vertical ? (innerWidth - size.x) * alignX : cursor;
                float y = group.Vertical ? cursor : (innerHeight - size.y) * alignY;
                cursor += (group.Vertical ? size.y : size.x) + group.spacing;
                // Anchored at the parent's top-left, as the engine's layout groups do.
                child.anchorMin = new Vector2(0f, 1f);
                child.anchorMax = new Vector2(0f, 1f);
                child.sizeDelta = size;
                child.anchoredPosition = new Vector2(
                    group.padding.left + x + child.pivot.x * size.x,
                    -(group.padding.top + y + (1f - child.pivot.y) * size.y));
            }
        }
    }
}
