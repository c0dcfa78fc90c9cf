/*
 * Shows the user's progress within the current league: the current league icon, the next league
 * icon (hidden when there is none), the league's minimum and maximum points, and a scrollbar sized
 * to the share of the range reached. Icons are either looked up under the transform or supplied by
 * the caller. Both constructors then share InitObjects for the labels and scrollbar. Init keeps
 * the rating details it computes in CurrentUserRatingDetails.
 */
namespace Client.MainMenu.UI {
    using Client.Lobby;
    using Client.UI;
    using GameClient.UI.MainMenu;
    using UnityEngine;
    using UnityEngine.UI;


    public class LeaguesBar {
        private LeagueIcon curLeagueIcon;
        private LeagueIcon nextLeagueIcon;

        private ITextMeshProUGUIAdapter minPointsLabel;
        private ITextMeshProUGUIAdapter maxPointsLabel;
        private Scrollbar scrollbar;

        public RatingSystemInfo.UserRatingDetails CurrentUserRatingDetails {
            get; private set;
        }
        
        public LeaguesBar(Transform transform) {
            // Background renderers sit at fixed paths. Each icon image is looked up first directly
            // under the transform, then nested inside its background object, so both prefab
            // layouts work.
            var curLeagueBgRenderer = transform.FindChildComponent<DownloadableIcon>("CurLeagueBgImgFill/Image");
            var nextLeagueBgRenderer = transform.FindChildComponent<DownloadableIcon>("NextLeagueBgImgFill/Image");

            var curBackLeagueImgTransf = transform.Find("CurLeagueImgFill/Image");
            if(!curBackLeagueImgTransf) {
                curBackLeagueImgTransf = transform.Find("CurLeagueBgImgFill/CurLeagueImgFill/Image");
            }
            var nextLeagueImgTransf = transform.Find("NextLeagueImgFill/Image");
            if(!nextLeagueImgTransf) {
                nextLeagueImgTransf = transform.Find("NextLeagueBgImgFill/NextLeagueImgFill/Image");
            }
            // If neither layout has an icon image, construction fails with NullReferenceException.
            if(!curBackLeagueImgTransf || !nextLeagueImgTransf)
                throw new System.NullReferenceException("Can not find league icon");

            var curLeagueIconRenderer = curBackLeagueImgTransf.GetComponent<DownloadableIcon>();
            var nextLeagueIconRenderer = nextLeagueImgTransf.GetComponent<DownloadableIcon>();

            this.curLeagueIcon = new LeagueIcon(curLeagueIconRenderer, curLeagueBgRenderer);
            this.nextLeagueIcon = new LeagueIcon(nextLeagueIconRenderer, nextLeagueBgRenderer);

            // InitObjects sets both icon fields and finds the labels and scrollbar, shared with
            // the other constructor.
            InitObjects(transform, new LeagueIcon(curLeagueIconRenderer, curLeagueBgRenderer),
                new LeagueIcon(nextLeagueIconRenderer, nextLeagueBgRenderer));
        }

        /// <summary>
        /// The caller supplies prebuilt icons, so the transform only needs the Texts/PointsMin,
        /// Texts/PointsMax and Scrollbar children.
        /// </summary>
        public LeaguesBar(Transform transform, LeagueIcon curIcon, LeagueIcon nextIcon) {
            InitObjects(transform, curIcon, nextIcon);
        }

        private void InitObjects(Transform transform, LeagueIcon curIcon, LeagueIcon nextIcon) {
            this.curLeagueIcon = curIcon;
            this.nextLeagueIcon = nextIcon;
            this.minPointsLabel = transform.FindChildComponent<ITextMeshProUGUIAdapter>("Texts/PointsMin");
            this.maxPointsLabel = transform.FindChildComponent<ITextMeshProUGUIAdapter>("Texts/PointsMax");
            this.scrollbar = transform.FindChildComponent<Scrollbar>("Scrollbar");
        }

        public virtual void Init(RatingSystemInfo info) {
            // A null info leaves the icons, labels and bar as they were.
            if(info == null) {
                return;
            }

            float userRating = info.score;
            CurrentUserRatingDetails = info.GetUserRatingDetails();
            curLeagueIcon.LoadIcon(CurrentUserRatingDetails.currentRankNum, CurrentUserRatingDetails.currentLeagueNum, true);
            // Matching current and next rank and league mean there is no next league to show.
            if(CurrentUserRatingDetails.currentRankNum == CurrentUserRatingDetails.nextRankNum && 
                CurrentUserRatingDetails.currentLeagueNum == CurrentUserRatingDetails.nextLeagueNum) {
                nextLeagueIcon.Hide();
            } else {
                nextLeagueIcon.Show();
                nextLeagueIcon.LoadIcon(CurrentUserRatingDetails.nextRankNum, CurrentUserRatingDetails.nextLeagueNum, true);
            }

            var leagueInfo = info.GetCurrentLeagueInfo(CurrentUserRatingDetails);
            minPointsLabel.Text = leagueInfo.minPoints.ToString();
            // A maxPoints of -1 marks an open-ended league, whose maximum label is left blank.
            maxPointsLabel.Text = leagueInfo.maxPoints == -1 ? string.Empty : leagueInfo.maxPoints.ToString();
            SetValue(userRating, leagueInfo);
        }

        public void SetValue(float score, LeagueInfo curLeagueInfo) {
            int diff = curLeagueInfo.maxPoints - curLeagueInfo.minPoints;
            // Gives the share of the league's point range reached. For example, min 1000, max 1500
            // and score 1200 give 200 / 500 = 0.4. A range of zero or less, including an
            // open-ended max of -1 with a non-negative min, fills the bar completely.
            this.scrollbar.size = (diff > 0) ? (score - curLeagueInfo.minPoints) / diff : 1;
        }

        public void SetValue(float value) {
            // Sets the bar size directly, without reference to any league range.
            this.scrollbar.size = value;
        }

        public float GetValue() {
            return this.scrollbar.size;
        }
    }
}
