// Stand-in for the Unity engine (UnityEngine.UI): Text, holding its string and layout settings, and the wrap mode enums.
namespace UnityEngine.UI
{
    public enum HorizontalWrapMode
    {
        Wrap,
        Overflow
    }

    public enum VerticalWrapMode
    {
        Truncate,
        Overflow
    }

    public class Text : MaskableGraphic
    {
        private string textValue = "";

        public virtual string text { get { return textValue; } set { textValue = value ?? ""; } }
        public int fontSize { get; set; } = 14;
        public TextAnchor alignment { get; set; }
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
    }
}
