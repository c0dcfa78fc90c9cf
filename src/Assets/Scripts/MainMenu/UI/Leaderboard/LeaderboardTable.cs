/*
 * Binds a fixed set of row objects, the children of the "Table" child in their scene order, to
 * leaderboard participants. The constructor caches each row's three labels once. Init fills as
 * many rows as there are participants, hides the rest and keeps the array, so that
 * GetLocalPlayerIndex can later give a select view the local player's position.
 */
using Client.UI;
using UnityEngine;

namespace Client.MainMenu.UI.Leaderboard
{
    /// <summary>
    /// Rows of a leaderboard: place, name and score of each participant
    /// </summary>
    internal class LeaderboardTable
    {
        private class Row
        {
            public GameObject gameObject;
            public ITextMeshProUGUIAdapter placeLabel;
            public ITextMeshProUGUIAdapter nameLabel;
            public ITextMeshProUGUIAdapter scoreLabel;
        }

        private readonly Row[] rows;
        /// <summary>
        /// Starts empty, so GetLocalPlayerIndex returns -1 before the first Init.
        /// </summary>
        private LeaderboardParticipant[] participants = new LeaderboardParticipant[0];

        public LeaderboardTable(Transform transform)
        {
            var tableTransform = transform.Find("Table");
            rows = new Row[tableTransform.childCount];
            for (var i = 0; i < rows.Length; i++)
            {
                var rowTransform = tableTransform.GetChild(i);
                rows[i] = new Row
                {
                    gameObject = rowTransform.gameObject,
                    placeLabel = rowTransform.FindChildComponent<ITextMeshProUGUIAdapter>("PlaceText"),
                    nameLabel = rowTransform.FindChildComponent<ITextMeshProUGUIAdapter>("NameText"),
                    scoreLabel = rowTransform.FindChildComponent<ITextMeshProUGUIAdapter>("ScoreText")
                };
            }
        }

        public void Init(LeaderboardParticipant[] participants)
        {
            this.participants = participants;
            for (var i = 0; i < rows.Length; i++)
            {
                var row = rows[i];
                // With 10 rows and 3 participants, rows 0 to 2 are shown and filled and rows 3 to
                // 9 are hidden; participants past the last row get no row.
                row.gameObject.SetActive(i < participants.Length);
                if (i >= participants.Length)
                {
                    continue;
                }

                // The place shown is the participant's own rank field, not the row index.
                row.placeLabel.Text = participants[i].rank.ToString();
                row.nameLabel.Text = participants[i].displayName;
                row.scoreLabel.Text = participants[i].score.ToString();
            }
        }

        /// <summary>
        /// Searches the participants given to Init, not the rows, so the index can lie past the
        /// last row; -1 means the local player is not among them.
        /// </summary>
        public int GetLocalPlayerIndex()
        {
            for (var i = 0; i < participants.Length; i++)
            {
                if (participants[i].isLocalPlayer)
                {
                    return i;
                }
            }

            return -1;
        }
    }
}
