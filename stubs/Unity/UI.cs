// Stand-in for Unity's UI: Canvas, Image, layout groups, ContentSizeFitter and LayoutRebuilder keep what is set on
// them and size fitted groups from their children; KeyCode with Unity's values. Nothing is drawn.
namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Tab = 9,
        Return = 13,
        Escape = 27,
        Space = 32,
        Comma = 44,
        Minus = 45,
        Period = 46,
        Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Equals = 61,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6
    }

    public enum TextAnchor
    {
        /// <summary>
        /// Only MiddleRight, with the value 0; Unity's enum has nine members, with UpperLeft at 0
        /// and MiddleRight at 5.
        /// </summary>
        MiddleRight
    }

    public class Canvas : Behaviour
    {
        // The canvas nearest the root, or this one.
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                {
                    Canvas canvas = t.GetComponent<Canvas>();
                    if (canvas != null) root = canvas;
                }
                return root;
            }
        }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Image : Graphic
    {
        public Sprite sprite { get; set; }
        public bool preserveAspect { get; set; }
        /// <summary>
        /// Always sprite and read-only here; in Unity overrideSprite can be set and is then shown
        /// in place of sprite.
        /// </summary>
        public Sprite overrideSprite => sprite;
    }

    public abstract class LayoutGroup : MonoBehaviour
    {
        public TextAnchor childAlignment { get; set; }
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
    }

    public class ContentSizeFitter : MonoBehaviour
    {
        public enum FitMode
        {
            Unconstrained,
            PreferredSize
        }

        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }
    }

    public static class LayoutRebuilder
    {
        // Children first; a fitted group then takes its active children's sizes and spacing, stacked along its axis.
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
            var group = layoutRoot.GetComponent<HorizontalOrVerticalLayoutGroup>();
            bool vertical = group is VerticalLayoutGroup;
            float along = 0f, across = 0f;
            int count = 0;
            for (int i = 0; i < layoutRoot.childCount; i++)
            {
                if (!(layoutRoot.GetChild(i) is RectTransform child) || !child.gameObject.activeSelf) continue;
                ForceRebuildLayoutImmediate(child);
                Vector2 size = child.sizeDelta;
                along += vertical ? size.y : size.x;
                across = Mathf.Max(across, vertical ? size.x : size.y);
                count++;
            }

            var fit = layoutRoot.GetComponent<ContentSizeFitter>();
            // Only a group with a ContentSizeFitter is resized, and only from its children's
            // current sizeDelta; Unity's rebuild also places and sizes the children and reads
            // preferred sizes, padding and the control and expand flags.
            if (group == null || fit == null) return;
            along += group.spacing * Mathf.Max(0, count - 1);
            Vector2 fitted = layoutRoot.sizeDelta;
            if (fit.horizontalFit == ContentSizeFitter.FitMode.PreferredSize) fitted.x = vertical ? across : along;
            if (fit.verticalFit == ContentSizeFitter.FitMode.PreferredSize) fitted.y = vertical ? along : across;
            layoutRoot.sizeDelta = fitted;
        }
    }
}
