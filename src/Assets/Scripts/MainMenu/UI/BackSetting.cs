using UnityEngine;
using UnityEngine.UI;

namespace Client.MainMenu.UI
{
    /// <summary>
    /// Container for background preferences
    /// </summary>
    [System.Serializable]
    public struct BackSetting
    {
        /// <summary>
        /// Screen type for that background configured
        /// </summary>
        public BackType type;
        
        /// <summary>
        /// Background <see cref="Image"/> component
        /// </summary>
        public Image image;
    }
}
