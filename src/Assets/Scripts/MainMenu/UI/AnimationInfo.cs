using UnityEngine;

namespace Client.MainMenu.UI
{
    /// <summary>
    /// Contains animations display info
    /// </summary>
    [System.Serializable]
    public struct AnimationInfo
    {
        /// <summary>
        /// <see cref="Animation"/> that will be shown/hidden
        /// </summary>
        public UnityEngine.Animation animation;
        
        /// <summary>
        /// Name of invoked animation when animation object displayed
        /// </summary>
        public string showAnimName;
        
        /// <summary>
        /// Name of invoked animation when animation object hidden
        /// </summary>
        public string hideAnimName;
    }
}
