using UnityEngine;

namespace Client.MainMenu.UI.Leaderboard
{
    /// <summary>
    /// Selects a leaderboard row among the children of a transform by the alpha of their canvas groups
    /// </summary>
    internal class LeaderboardCanvasGroupSelect : ILeaderboardSelectView
    {
        private const float unselectedAlpha = 0.5f;

        private readonly CanvasGroup[] canvasGroups;

        public LeaderboardCanvasGroupSelect(Transform transform)
        {
            canvasGroups = new CanvasGroup[transform.childCount];
            for (var i = 0; i < canvasGroups.Length; i++)
            {
                canvasGroups[i] = transform.GetChild(i).GetComponent<CanvasGroup>();
            }
        }

        public void Select(int index)
        {
            for (var i = 0; i < canvasGroups.Length; i++)
            {
                canvasGroups[i].alpha = i == index ? 1f : unselectedAlpha;
            }
        }
    }
}
