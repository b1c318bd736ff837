// Stand-in for Unity's UI (UnityEngine.UI) and TextMeshPro (TMPro): the graphic, image, layout and
// text components that the plug-in builds its rows from. They hold their settings; nothing is
// laid out or drawn, and text is measured by a plain estimate.
using System.Text.RegularExpressions;
using UnityEngine;

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public Canvas canvas => GetComponentInParent<Canvas>();
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Image : Graphic
    {
        public Sprite sprite { get; set; }
        public bool preserveAspect { get; set; }
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
    }

    public sealed class LayoutElement : Behaviour
    {
        public float minWidth { get; set; } = -1f;
        public float minHeight { get; set; } = -1f;
        public float preferredWidth { get; set; } = -1f;
        public float preferredHeight { get; set; } = -1f;
        public float flexibleWidth { get; set; } = -1f;
        public float flexibleHeight { get; set; } = -1f;
    }

    public class HorizontalOrVerticalLayoutGroup : Behaviour
    {
        public float spacing { get; set; }
        public RectOffset padding { get; set; }
        public TextAnchor childAlignment { get; set; }
        public bool childControlHeight { get; set; } = true;
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
    }

    public sealed class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
    }

    public sealed class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        Left, Right
    }

    public enum TextWrappingModes
    {
        NoWrap, Normal
    }

    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text { get; set; } = "";
        public float fontSize { get; set; } = 36f;
        public TextAlignmentOptions alignment { get; set; }
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public bool richText { get; set; } = true;

        // Half the font size a visible character (rich-text tags left out), one line high.
        public Vector2 GetPreferredValues(string value)
        {
            string visible = richText ? Regex.Replace(value ?? "", "<[^>]*>", "") : value ?? "";
            return new Vector2(visible.Length * fontSize * 0.5f, fontSize * 1.2f);
        }
    }
}
