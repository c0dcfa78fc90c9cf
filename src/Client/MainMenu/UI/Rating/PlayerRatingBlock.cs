/*
 * A clickable block with the player's league icon and score. Awake finds its "Lock", icon and
 * "ScoreText" children and forwards the Button's clicks to OnClick, so Set works only after Awake
 * has run.
 */
using System;
using Client.UI;
using GameClient.UI.MainMenu;
using UnityEngine;
using UnityEngine.UI;

namespace Client.MainMenu.UI.Rating
{
    /// <summary>
    /// Head view block with the player's league icon and rating score
    /// </summary>
    internal class PlayerRatingBlock : MonoBehaviour
    {
        public event Action OnClick;

        internal GameObject lockObject;

        private LeagueIcon leagueIcon;
        private ITextMeshProUGUIAdapter scoreLabel;

        public void Set(int rankNum, int leagueNum, int score)
        {
            leagueIcon.LoadIcon(rankNum, leagueNum, true);
            scoreLabel.Text = score.ToString();
        }

        private void Awake()
        {
            lockObject = transform.Find("Lock").gameObject;
            leagueIcon = new LeagueIcon(transform.FindChildComponent<DownloadableIcon>("LeagueIcon"),
                transform.FindChildComponent<DownloadableIcon>("LeagueBgIcon"));
            scoreLabel = transform.FindChildComponent<ITextMeshProUGUIAdapter>("ScoreText");
            // The null check lets the button be clicked with no subscriber.
            GetComponent<Button>().onClick.AddListener(() => OnClick?.Invoke());
        }
    }
}
