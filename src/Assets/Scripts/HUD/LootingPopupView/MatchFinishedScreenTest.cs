/*
 * Drives the match-finished screen by hand for testing. Awake initialises localisation and then
 * creates the screen, and each frame ticks the screen and then polls two keys chosen in the
 * inspector. One key shows the win, lose or suicide message picked by the type field. The other
 * builds a match result from the inspector numbers and passes it to the screen, together with a
 * fixed three-rank rating table and the access flag.
 */
using UnityEngine;
using Client.UI;
using Client.Lobby;

namespace Client.Game.HUD.MatchFinished
{
	public class MatchFinishedScreenTest : MonoBehaviour
	{
		public enum MessageType
		{
			Win,
			Lose,
			Suicide
		}

		[Header("Test params")]
		public MessageType type = MessageType.Win;

		public string killerName = "Hello world";

		public int place = 2;

		public int lifeTime = 123;

		public int killsCount = 4;

		public int receivedRating = 45;

		public int playerRating = 45;

		public bool isRatingAccessed = true;

		public KeyCode showMessageKeyCode = KeyCode.Q;

		public KeyCode setMatchResultKeyCode = KeyCode.W;

		/// <summary>
		/// Three ranks of three leagues each, with consecutive point ranges. Only score changes at
		/// runtime: it is set from playerRating on each press of the result key, so the same table
		/// instance is handed to the screen every time.
		/// </summary>
		RatingSystemInfo ratingSystemInfo = new RatingSystemInfo
		{
			ranksInfo = new RankInfo[]
			{
				new RankInfo
				{
					leagues = new LeagueInfo[]
					{
						new LeagueInfo{minPoints = 50, maxPoints = 400},
						new LeagueInfo{minPoints = 401, maxPoints = 800},
						new LeagueInfo{minPoints = 801, maxPoints = 1600},
					}
				},
				new RankInfo
				{
					leagues = new LeagueInfo[]
					{
						new LeagueInfo{minPoints = 1601, maxPoints = 3200},
						new LeagueInfo{minPoints = 3201, maxPoints = 6400},
						new LeagueInfo{minPoints = 6401, maxPoints = 12800},
					}
				},
				new RankInfo
				{
					leagues = new LeagueInfo[]
					{
						new LeagueInfo{minPoints = 12801, maxPoints = 25600},
						new LeagueInfo{minPoints = 25601, maxPoints = 51200},
						new LeagueInfo{minPoints = 51201, maxPoints = -1},
					}
				}
			}
		};

		MatchFinishedScreen screen;

		private void Awake()
		{
			// Runs before the screen is constructed, so the screen starts with localisation
			// already initialised.
			LocalizationManager.Init();
			screen = new MatchFinishedScreen();
		}

		private void Update()
		{
			screen.Update();
			UpdateInput();
		}
		
		private void UpdateInput()
		{
			if (Input.GetKeyDown(showMessageKeyCode))
			{
				switch (type)
				{
					case MessageType.Win:
						screen.ShowWinMessage();
						break;

					case MessageType.Lose:
						screen.ShowLoseMessage(killerName, place);
						break;

					case MessageType.Suicide:
						screen.ShowSuicideMessage(place);
						break;
				}
			}

			if(Input.GetKeyDown(setMatchResultKeyCode))
			{
				ratingSystemInfo.score = playerRating;

				// The three reward entries reuse lifeTime, killsCount and place as their
				// quantities, so editing those inspector fields changes both the stats and the
				// reward list.
				MatchResultInfo matchResult = new MatchResultInfo()
				{
					lifeTime = lifeTime,
					killsCount = killsCount,
					place = place,
					receivedRating = receivedRating,
					reward = new RewardInfo
					{
						currencies = new RewardInfo.VirtualGood[]
						{
							new RewardInfo.VirtualGood { quantity = lifeTime, comment = "lifeTime" },
							new RewardInfo.VirtualGood { quantity = killsCount, comment = "kills" },
							new RewardInfo.VirtualGood { quantity = place, comment = "top1" }
						}
					}
				};

				screen.SetMatchResultInfo(matchResult, ratingSystemInfo, isRatingAccessed);
			}
		}
	}
}
