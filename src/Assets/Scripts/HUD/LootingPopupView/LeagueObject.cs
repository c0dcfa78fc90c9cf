/*
 * Shows a league badge: Set picks an icon from a per-rank table of per-league sprites, a
 * background sprite by rank, and a rating-requirement label. The label component is looked up once
 * in Awake, so a Set call made before Awake, or with no label object assigned, leaves the text as
 * it was. Each setter does nothing when its target component is missing, and logs a warning when
 * the sprite table lacks the requested entry.
 */
using System;
using Client.UI;
using UnityEngine;

namespace Client.Game.HUD.MatchFinished
{
	public class LeagueObject : MonoBehaviour
	{
		/// <summary>
		/// One rank's icons, indexed by league number; the serializable struct lets the inspector
		/// edit what is otherwise a jagged array.
		/// </summary>
		[Serializable]
		private struct LeagueSprites
		{
			public Sprite[] sprites;
		}

		[SerializeField] private LeagueSprites[] leagueIconSprites;
		[SerializeField] private Sprite[] leagueIconBgSprites;
		[SerializeField] private SpriteIcon iconBg;
		[SerializeField] private SpriteIcon icon;
		[SerializeField] private GameObject ratingLabelObj;

		private ITextMeshProUGUIAdapter ratingLabel;

		public void Set(int rankNum, int leagueNum, int ratingRequirement)
		{
			SetIconSprite(rankNum, leagueNum);
			SetBgSprite(rankNum);
			SetRatingLabel(ratingRequirement);
		}

		private void SetIconSprite(int rankNum, int leagueNum)
		{
			if (!icon)
			{
				return;
			}

			// A negative rank or league hides the icon instead of indexing. E.g. rank 1, league 2
			// shows leagueIconSprites[1].sprites[2].
			if (rankNum < 0 || leagueNum < 0)
			{
				icon.gameObject.SetActive(false);
				return;
			}
			icon.gameObject.SetActive(true);

			if (leagueIconSprites == null)
			{
				Debug.LogWarning("LeagueSprites doesn't set!");
				return;
			}

			if (leagueIconSprites.Length <= rankNum)
			{
				Debug.LogWarning("LeagueSprites for rank " + rankNum + " doesn't set!");
				return;
			}

			if (leagueIconSprites[rankNum].sprites.Length <= leagueNum ||
				leagueIconSprites[rankNum].sprites[leagueNum] == null)
			{
				Debug.LogWarning("LeagueSprites for rank " + rankNum + ", " + leagueNum + " doesn't set!");
				return;
			}

			icon.SetSprite(leagueIconSprites[rankNum].sprites[leagueNum]);
		}

		private void SetBgSprite(int rankNum)
		{
			if (iconBg == null)
			{
				return;
			}

			// Unlike the icon, a negative rank falls back to the first background instead of
			// hiding it.
			if (rankNum < 0)
			{
				rankNum = 0;
			}

			if (leagueIconBgSprites == null)
			{
				Debug.LogWarning("LeagueBgIcons doesn't set!");
				return;
			}

			if (leagueIconBgSprites.Length <= rankNum || leagueIconBgSprites[rankNum] == null)
			{
				Debug.LogWarning("LeagueBgSprite for rank " + rankNum + " doesn't set!");
				return;
			}

			iconBg.SetSprite(leagueIconBgSprites[rankNum]);
		}

		private void SetRatingLabel(int ratingRequirement)
		{
			if (ratingLabel == null)
			{
				return;
			}

			// A negative requirement clears the text instead of showing a number.
			ratingLabel.Text = ratingRequirement < 0 ? string.Empty : ratingRequirement.ToString();
		}

		private void Awake()
		{
			FindLabels();
		}

		private void FindLabels()
		{
			if (ratingLabelObj)
			{
				ratingLabel = ratingLabelObj.GetComponent<ITextMeshProUGUIAdapter>();
			}
		}
	}
}
