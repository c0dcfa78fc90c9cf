using UnityEngine;
using UnityEngine.UI;

namespace Client.UI
{
    /// <summary>
    /// Adapter interface for <see cref="TextMeshProUGUI"/>
    /// </summary>
    public interface ITextMeshProUGUIAdapter
    {
        /// <summary>
        /// Enables <see cref="Component"/> if passed <c>true</c> disables otherwise
        /// </summary>
        bool Enabled { get; set; }
       
        /// <summary>
        /// Game object that belongs to text component
        /// </summary>
        GameObject GameObject { get; }

        /// <see cref="TextMeshProUGUI.rectTransform"/>
        RectTransform RectTransform { get; }

        /// <summary>
        /// Text component string
        /// </summary>
        string Text { get; set; }

        float FontSize { get; set; }
        
        /// <summary>
        /// Aligment of displayed text
        /// </summary>
        TextAlignment Alignment { set; }
        
        /// <summary>
        /// Color of displayed text
        /// </summary>
        Color Color { get; set; }

        /// <summary>
        /// Get displayied text size approximately
        /// <see cref="ITextMeshProUGUIAdapter.Text"/>
        /// </summary>
        /// <returns><see cref="Vector2"/> text length and Height</returns>
        Vector2 GetSize();
    }
}
