/*
 * Shows survival time and kill count from a MatchResultInfo, with show and hide clips taken from
 * its AnimationInfo. Awake caches the two label adapters that Set writes to, so Set only works
 * after Awake has run.
 */
using Client.Lobby;
using Client.MainMenu.UI;
using Client.UI;
using UnityEngine;

namespace Client.Game.HUD.MatchFinished
{
    public class StatisticsObject : MonoBehaviour
    {
        [Header("Show/Hide anim info")]
        [SerializeField]
        private AnimationInfo animInfo;
        [SerializeField]
        private GameObject timeLabelObj;
        [SerializeField]
        private GameObject killsLabelObj;
        private ITextMeshProUGUIAdapter timeLabel;
        private ITextMeshProUGUIAdapter killsLabel;

        public void Set(MatchResultInfo matchResult)
        {
            // The cast applies before the division; lifeTime 125.7 becomes 125, giving "02:05",
            // and minutes above 99 print all their digits.
            timeLabel.Text = string.Format("{0:00}:{1:00}", (int)matchResult.lifeTime / 60, (int)matchResult.lifeTime % 60);
            killsLabel.Text = matchResult.killsCount.ToString();
        }

        public void Show()
        {
            animInfo.animation.Play(animInfo.showAnimName);
        }

        public void Hide()
        {
            animInfo.animation.Play(animInfo.hideAnimName);
        }

        private void Awake()
        {
            FindLabels();
        }

        private void FindLabels()
        {
            timeLabel = timeLabelObj.GetComponent<ITextMeshProUGUIAdapter>();
            killsLabel = killsLabelObj.GetComponent<ITextMeshProUGUIAdapter>();
        }
    }
}
