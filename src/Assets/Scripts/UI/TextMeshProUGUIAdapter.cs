/*
 * Exposes the text, font size, alignment, color and enabled state of the TextMeshProUGUI on the
 * same game object through ITextMeshProUGUIAdapter, so views such as the leaderboard and rating
 * screens find labels by that interface. Every member goes through the TextMesh property, which
 * looks the component up on first use and caches it.
 */
using TMPro;
using UnityEngine;

namespace Client.UI
{
    /// <summary>
    /// <see cref="ITextMeshProUGUIAdapter"/> over the <see cref="TextMeshProUGUI"/> of its game object
    /// </summary>
    [RequireComponent(typeof(TextMeshProUGUI))]
    public class TextMeshProUGUIAdapter : MonoBehaviour, ITextMeshProUGUIAdapter
    {
        private TextMeshProUGUI textMesh;

        public bool Enabled
        {
            get { return TextMesh.enabled; }
            set { TextMesh.enabled = value; }
        }

        public GameObject GameObject
        {
            get { return gameObject; }
        }

        public RectTransform RectTransform
        {
            get { return TextMesh.rectTransform; }
        }

        public string Text
        {
            get { return TextMesh.text; }
            set { TextMesh.text = value; }
        }

        public float FontSize
        {
            get { return TextMesh.fontSize; }
            set { TextMesh.fontSize = value; }
        }

        /// <summary>
        /// Write-only; Center and Right map to their TMP options, and every other value, Left
        /// included, falls back to left alignment.
        /// </summary>
        public TextAlignment Alignment
        {
            set
            {
                switch (value)
                {
                    case TextAlignment.Center:
                        TextMesh.alignment = TextAlignmentOptions.Center;
                        break;
                    case TextAlignment.Right:
                        TextMesh.alignment = TextAlignmentOptions.Right;
                        break;
                    default:
                        TextMesh.alignment = TextAlignmentOptions.Left;
                        break;
                }
            }
        }

        public Color Color
        {
            get { return TextMesh.color; }
            set { TextMesh.color = value; }
        }

        /// <summary>
        /// The width and height TMP prefers for the current text, not the rect's present size.
        /// </summary>
        public Vector2 GetSize()
        {
            return TextMesh.GetPreferredValues();
        }

        private TextMeshProUGUI TextMesh
        {
            get
            {
                // RequireComponent keeps the TextMeshProUGUI present, so the lookup normally runs
                // once and later calls reuse the cached reference.
                if (textMesh == null)
                {
                    textMesh = GetComponent<TextMeshProUGUI>();
                }
                return textMesh;
            }
        }
    }
}
