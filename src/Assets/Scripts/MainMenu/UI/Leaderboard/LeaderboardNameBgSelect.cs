using UnityEngine;

namespace Client.MainMenu.UI.Leaderboard
{
    /// <summary>
    /// Selects a leaderboard row by showing only its name background among the children of a transform
    /// </summary>
    internal class LeaderboardNameBgSelect : ILeaderboardSelectView
    {
        private readonly GameObject[] nameBackgrounds;

        public LeaderboardNameBgSelect(Transform transform)
        {
            nameBackgrounds = new GameObject[transform.childCount];
            for (var i = 0; i < nameBackgrounds.Length; i++)
            {
                nameBackgrounds[i] = transform.GetChild(i).gameObject;
            }
        }

        public void Select(int index)
        {
            for (var i = 0; i < nameBackgrounds.Length; i++)
            {
                nameBackgrounds[i].SetActive(i == index);
            }
        }
    }
}
