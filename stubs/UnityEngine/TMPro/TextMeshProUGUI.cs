// Stand-in for TextMesh Pro (TMPro): TextMeshProUGUI, holding its text, size, colour (from Graphic) and alignment, and the
// alignment enum; nothing is drawn. GetPreferredValues gives a plain estimate from the character count and font size.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft,
        Top,
        TopRight,
        Left,
        Center,
        Right,
        BottomLeft,
        Bottom,
        BottomRight
    }

    public class TextMeshProUGUI : MaskableGraphic
    {
        private string textValue = "";

        public string text { get { return textValue; } set { textValue = value ?? ""; } }
        public float fontSize { get; set; } = 36f;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;

        public Vector2 GetPreferredValues()
        {
            var lines = textValue.Split('\n');
            var longest = 0;
            foreach (var line in lines)
                longest = Mathf.Max(longest, line.Length);
            return new Vector2(longest * fontSize * 0.5f, lines.Length * fontSize * 1.2f);
        }
    }
}
