/*
 * Builds one LeagueIcon per child of the given transform. Each child is expected to hold the icon
 * at GetChild(0).GetChild(0) and the background at GetChild(1).GetChild(0). Both Init overloads
 * turn a list of scores into rank and league icons through the rating system, then hide any icons
 * left over.
 */
namespace Client.MainMenu.UI {
    using Client.Lobby;
    using UnityEngine;
    using UnityEngine.UI;
    using GameClient.UI.MainMenu;
    using Client.UI;


    public class LeagueIcons {
        private LeagueIcon[] leagueIcons;

        public LeagueIcons(Transform transform) {
            this.leagueIcons = new LeagueIcon[transform.childCount];
            for(int i = 0; i < transform.childCount; i++) {
                var iconTransform = transform.GetChild(i).GetChild(0).GetChild(0).GetComponent<DownloadableIcon>();
                var iconBgTransform = transform.GetChild(i).GetChild(1).GetChild(0).GetComponent<DownloadableIcon>();
                this.leagueIcons[i] = new LeagueIcon(iconBgTransform, iconTransform);
            }
        }
        
        public void Init(int[] scores, RatingSystemInfo systemInfo) {
            int i = 0;
            // The loop stops at the shorter of the two arrays, and i lives outside the loop so
            // HideIcons starts right after the last filled icon. For example, 3 scores and 5 icons
            // fill icons 0–2 and hide 3–4.
            for(; i < scores.Length && i < this.leagueIcons.Length; i++) { 
                LoadIcon(scores[i], this.leagueIcons[i], systemInfo);
            }
            HideIcons(i);
        }

        public void Init(LeaderboardParticipant[] participants, RatingSystemInfo info) {
            int i = 0;
            for(; i < participants.Length && i < this.leagueIcons.Length; i++) {
                LoadIcon(participants[i].score, this.leagueIcons[i], info);
            }
            HideIcons(i);
        }

        private void LoadIcon(int score, LeagueIcon icon, RatingSystemInfo systemInfo) {
            // Show comes first so that an icon hidden by an earlier Init with fewer scores appears
            // again.
            var ratingDetails = systemInfo.GetUserRatingDetails(score);
            icon.Show();
            icon.LoadIcon(ratingDetails.currentRankNum, ratingDetails.currentLeagueNum, true);
        }

        private void HideIcons(int startIndex) {
            for(int i = startIndex; i < this.leagueIcons.Length; i++) {
                this.leagueIcons[i].Hide();
            }
        }
    }

}
