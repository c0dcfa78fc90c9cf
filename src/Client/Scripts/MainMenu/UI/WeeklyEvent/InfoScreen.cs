/*
 * Fills two text fields with one line per leaderboard: localized names in one, point weights in
 * the other, matched by index.
 */
using Client.Lobby;
using Client.UI;
using UnityEngine;

namespace Client.MainMenu.UI.WeeklyEvent
{
	class InfoScreen
	{
		private Client.UI.ITextMeshProUGUIAdapter eventNamesText;
		private Client.UI.ITextMeshProUGUIAdapter pointWeightsText;

		public InfoScreen(Transform transform)
		{
			eventNamesText = transform.FindChildComponent<Client.UI.ITextMeshProUGUIAdapter>("EventNamesText");
			pointWeightsText = transform.FindChildComponent<Client.UI.ITextMeshProUGUIAdapter>("PointWeightsText");
		}

		public void Init(string[] leaderboardNames, float[] leaderboardWeights)
		{
			eventNamesText.Text = GetNamesText(leaderboardNames);
			pointWeightsText.Text = GetPointsText(leaderboardWeights);
		}

		private string GetNamesText(string[] leaderboardNames)
		{
			var namesText = string.Empty;
			for (int i = 0; i < leaderboardNames.Length; i++)
				namesText += string.Format("{0}\n", LocalizationManager.GetLocalizedValue(leaderboardNames[i] + "_WE"));
			return namesText;
		}

		private string GetPointsText(float[] leaderboardWeights)
		{
			var pointsText = string.Empty;
			LocalizationManager.GetLocalizedValue("TournamentsInfoPoints");
			for (int i = 0; i < leaderboardWeights.Length; i++)
				pointsText += string.Format("{0}\n", leaderboardWeights[i].ToString());
			return pointsText;
		}
	}
}
