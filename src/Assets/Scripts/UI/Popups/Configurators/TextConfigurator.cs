/*
 * Keeps label settings and pushes them onto a Text component when one is bound. Each setter stores
 * its value and applies it at once only if a label is already bound. The defaults are empty text,
 * font size 50, centered alignment, overflow in both directions and white. Binding overwrites all
 * of these on the label, so any text in the prefab is replaced unless content was set beforehand.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Client.UI.Popups.Configurators
{
    class TextConfigurator
    {
        Text label;

        string textContent = string.Empty;

        int fontSize = 50;

        TextAnchor alignment = TextAnchor.MiddleCenter;

        HorizontalWrapMode horizontalWrapMode = HorizontalWrapMode.Overflow;
        VerticalWrapMode verticalWrapMode = VerticalWrapMode.Overflow;

        /// <summary>
        /// Color.white is converted to Color32 here and back to Color when assigned to the label.
        /// </summary>
        Color32 color = Color.white;

        public void SetText(Text target)
        {
            // A null target is ignored and the current label, if any, stays bound.
            if (target == null)
                return;
            BindTextLable(target);
        }

        /// <summary>
        /// This overload sets the content; the overload taking a Text binds the label.
        /// </summary>
        public void SetText(string message)
        {
            textContent = message;
            if (label != null)
            {
                ApplyTextContent();
            }
        }

        public void SetFontSize(int size)
        {
            fontSize = size;
            if (label != null)
            {
                ApplyFontSize();
            }
        }

        public void SetAlignment(TextAnchor alignment)
        {
            this.alignment = alignment;
            if (label != null)
            {
                ApplyAlignment();
            }
        }

        public void SetWrapMode(HorizontalWrapMode horizontal, VerticalWrapMode vertical)
        {
            horizontalWrapMode = horizontal;
            verticalWrapMode = vertical;
            if (label != null)
            {
                ApplyWrapModeSettings();
            }
        }

        public void SetColor(Color32 color)
        {
            this.color = color;
            if (label != null)
            {
                ApplyColor();
            }
        }

        void ApplyTextContent()
        {
            label.text = textContent;
        }

        void ApplyFontSize()
        {
            label.fontSize = fontSize;
        }

        void ApplyAlignment()
        {
            label.alignment = alignment;
        }

        void ApplyWrapModeSettings()
        {
            label.horizontalOverflow = horizontalWrapMode;
            label.verticalOverflow = verticalWrapMode;
        }

        void ApplyColor()
        {
            label.color = color;
        }

        void BindTextLable(Text target)
        {
            // All settings are applied in one pass, so values set before binding take effect now.
            label = target;

            ApplyTextContent();
            ApplyFontSize();
            ApplyAlignment();
            ApplyWrapModeSettings();
            ApplyColor();
        }
    }
}
