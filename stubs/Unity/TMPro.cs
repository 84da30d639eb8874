// Stand-in for TextMeshPro: a text graphic that keeps its text and gives a plain preferred size
// (half the font size per character, one line high).
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextWrappingModes
    {
        NoWrap,
        Normal
    }

    public class TMP_Text : Graphic
    {
        public string text { get; set; } = "";
        public float fontSize { get; } = 36f;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;

        public Vector2 GetPreferredValues(string text) =>
            new Vector2((text ?? "").Length * fontSize * 0.5f, fontSize);
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
