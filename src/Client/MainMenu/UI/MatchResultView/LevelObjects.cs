/*
 * Animates a character's experience gain on a progress bar that covers one level at a time, with a
 * level badge on each side. Set finds the starting level from the profile's experience minus the
 * gain, then aims the bar at the target. While the bar plays, Update turns its value back into
 * experience, takes it off the remaining gain and queues each level that is crossed. The caller
 * drains those levels, then calls ContinueApplyExp to rebuild the bar for the next level, or Skip
 * to apply everything at once. Reaching the maximum level shows a full bar.
 */
using System.Collections.Generic;
using Client.Lobby.CharLevel;
using Client.MainMenu.UI.Level;
using Client.UI;
using Client.UI.AnimatedProgressbar;
using UnityEngine;

namespace Client.MainMenu.UI.MatchResultView
{
	public sealed class LevelObjects : MonoBehaviour
	{
		[SerializeField]
		AnimatedProgressbar progressbar;

		[SerializeField]
		UI.Level.LevelObject levelObjLeft;

		[SerializeField]
		UI.Level.LevelObject levelObjRight;

		[SerializeField]
		AnimationInfo animInfo;

		[Header("Set correct start state here")]
		[SerializeField]
		bool windowEnabled;

		[SerializeField]
		GameObject expImageObj;

		[SerializeField]
		RectTransform progressParticlesParent;

		[SerializeField]
		GameObject expLabelObj;

		[SerializeField]
		GameObject expToApplyLabelObj;

		ParticleSystem[] progressParticles;

		ITextMeshProUGUIAdapter expLabel;

		ITextMeshProUGUIAdapter expToApplyLabel;

		float leftBorderExp;

		float rightBorderExp;

		float startExp;

		float curExp;

		float targetExp;

		float expToApply;

		bool maxLevelReached;

		LevelsInfo levelsInfo;

		ProfileLevelInfo profileLevelInfo;

		LevelInfo currLevelInfo;

		LevelInfo nextLevelInfo;

		Client.Game.CharacterType charType;

		/// <summary>
		/// Levels whose requirement curExp has reached, in order; CalculateExp fills it and the
		/// caller drains it through PopReceivedLevelNum.
		/// </summary>
		Queue<int> receivedLevels = new Queue<int>();

		public bool IsProgressbarPlaying
		{
			get
			{
				return progressbar.IsPlaying;
			}
		}

		public bool Enabled
		{
			get
			{
				return windowEnabled;
			}
		}

		/// <summary>
		/// False while gain is still pending, or while curExp has reached the next level's
		/// requirement, because the bar must then be rebuilt by ContinueApplyExp; always true once
		/// the maximum level is shown.
		/// </summary>
		public bool AllExpApplied
		{
			get
			{
				return maxLevelReached || (expToApply == 0f && curExp < nextLevelInfo.expRequirement);
			}
		}

		/// <summary>
		/// Starts a new result: clears the max-level state of an earlier run and records the whole
		/// gain in expToApply before the bar is built.
		/// </summary>
		public void Set(Client.Game.CharacterType characterType, ProfileLevelInfo profileLevel, LevelsInfo levelsInfo, int expDiff)
		{
			maxLevelReached = false;
			expImageObj.gameObject.SetActive(true);
			expToApply = expDiff;
			charType = characterType;
			Set(profileLevel, levelsInfo, expDiff);
		}

		public void ApplyExp()
		{
			if (!AllExpApplied)
			{
				progressbar.ApplyWithAnim();
			}
		}

		public void ContinueApplyExp()
		{
			if (!AllExpApplied)
			{
				// Passing only the remaining gain makes the private Set start from the profile's
				// experience minus that remainder, which falls on the level just reached.
				Set(profileLevelInfo, levelsInfo, (int)expToApply);
				if (!maxLevelReached)
				{
					progressbar.ApplyWithAnim();
				}
			}
		}

		public void Skip()
		{
			// Each pass rebuilds the bar for the current level, fills it at once, and lets
			// CalculateExp subtract what that level used and queue the level crossed.
			while (expToApply != 0f && !maxLevelReached)
			{
				Set(profileLevelInfo, levelsInfo, (int)expToApply);
				progressbar.ApplyInstantly();
				CalculateExp();
			}
			progressbar.ApplyInstantly();
			Show();
			// Moves the show animation to its end so the panel appears fully shown without
			// playing.
			animInfo.animation[animInfo.showAnimName].normalizedTime = 1f;
			SetExpLabels();
		}

		public int ReceivedLevelsCount
		{
			get
			{
				return receivedLevels.Count;
			}
		}

		public int PopReceivedLevelNum()
		{
			if (receivedLevels.Count != 0)
			{
				return receivedLevels.Dequeue();
			}
			// -1 means the queue is empty.
			return -1;
		}

		public void ClearReceivedLevels()
		{
			receivedLevels.Clear();
		}

		public void Show()
		{
			if (!windowEnabled)
			{
				animInfo.animation.Play(animInfo.showAnimName);
				windowEnabled = true;
				ParticleSystem[] array = progressParticles;
				foreach (ParticleSystem particleSystem in array)
				{
					particleSystem.Play(true);
				}
			}
		}

		public void Hide()
		{
			if (windowEnabled)
			{
				animInfo.animation.Play(animInfo.hideAnimName);
				windowEnabled = false;
				ParticleSystem[] array = progressParticles;
				foreach (ParticleSystem particleSystem in array)
				{
					particleSystem.Stop(true);
				}
			}
		}

		public void HideInstantly()
		{
			Hide();
			// Puts the hide animation at its last frame; this runs even if the panel was already
			// hidden.
			animInfo.animation[animInfo.hideAnimName].normalizedTime = 1f;
		}

		public float DelayBeforeFillStart
		{
			get
			{
				return progressbar.delayBeforeFillStart;
			}
			set
			{
				progressbar.delayBeforeFillStart = value;
			}
		}

		void SetReachedMaxLevel()
		{
			maxLevelReached = true;
			expImageObj.gameObject.SetActive(false);
			expLabel.Text = LocalizationManager.GetLocalizedValue("matchRewardMaxLevel");
			expToApplyLabel.Text = string.Empty;
			progressbar.Set(1f);
			progressbar.ApplyInstantly();
			levelObjLeft.Set(charType, levelsInfo.MaxLevel - 1);
			levelObjRight.Set(charType, levelsInfo.MaxLevel);
		}

		void Set(ProfileLevelInfo profileLevel, LevelsInfo levelsInfo, float expDiff)
		{
			this.levelsInfo = levelsInfo;
			profileLevelInfo = profileLevel;
			// Start is the experience before the gain, clamped at zero. Example: experience 1200
			// and gain 300 give 900; with requirements 800 and 1000 the bar spans 800..1000, is
			// set instantly to 900, then aimed at 1200.
			startExp = profileLevel.experience - expDiff;
			if (startExp < 0f)
			{
				startExp = 0f;
			}
			currLevelInfo = levelsInfo.GetLevelByExp((int)startExp);
			if (currLevelInfo.level == levelsInfo.MaxLevel)
			{
				SetReachedMaxLevel();
				return;
			}
			nextLevelInfo = levelsInfo.GetLevelInfo(currLevelInfo.level + 1);
			levelObjLeft.Set(charType, currLevelInfo.level);
			levelObjRight.Set(charType, nextLevelInfo.level);
			curExp = startExp;
			SetProgressbar(currLevelInfo.expRequirement, nextLevelInfo.expRequirement, startExp);
			progressbar.ApplyInstantly();
			float targetExp = startExp + expDiff;
			SetProgressbar(currLevelInfo.expRequirement, nextLevelInfo.expRequirement, targetExp);
		}

		void SetProgressbar(float leftBorder, float rightBorder, float targetExp)
		{
			// Keeps the span non-negative so the mapping in CalculateExp never runs backwards.
			if (rightBorder < leftBorder)
			{
				rightBorder = leftBorder;
			}
			progressbar.Set(leftBorder, rightBorder, targetExp);
			leftBorderExp = leftBorder;
			rightBorderExp = rightBorder;
			this.targetExp = targetExp;
			// Resetting startExp to curExp makes the "+N" label count only what this bar segment
			// has applied.
			startExp = curExp;
			SetExpLabels();
		}

		void Awake()
		{
			InitLabels();
			InitProgressParticle();
		}

		void InitProgressParticle()
		{
			progressParticles = progressParticlesParent.GetComponentsInChildren<ParticleSystem>();
		}

		void Update()
		{
			UpdateProgressbarValues();
			UpdateProgressParticles();
		}

		void UpdateProgressParticles()
		{
			if (!(progressParticlesParent.anchorMin.x == progressbar.Value))
			{
				// Pins the particle emitter horizontally to the bar's fill value and centres it
				// vertically.
				progressParticlesParent.anchorMin = (progressParticlesParent.anchorMax = new Vector2(progressbar.Value, 0.5f));
				progressParticlesParent.anchoredPosition = Vector3.zero;
			}
		}

		void UpdateProgressbarValues()
		{
			if (progressbar.IsPlaying)
			{
				CalculateExp();
				SetExpLabels();
			}
		}

		void CalculateExp()
		{
			float num = curExp;
			// Maps the bar value back to experience, e.g. borders 800 and 1000 at value 0.5 give
			// 900. The rise since the last call is taken off expToApply. A remainder under 1 drops
			// to zero, so float drift cannot leave a fraction pending.
			curExp = leftBorderExp + progressbar.Value * (rightBorderExp - leftBorderExp);
			expToApply -= curExp - num;
			if (expToApply < 1f)
			{
				expToApply = 0f;
			}
			// Queues the next level once its requirement is met, unless the front of the queue
			// already holds that level.
			if (curExp >= nextLevelInfo.expRequirement && (receivedLevels.Count == 0 || receivedLevels.Peek() != nextLevelInfo.level))
			{
				receivedLevels.Enqueue(nextLevelInfo.level);
			}
		}

		void SetExpLabels()
		{
			expLabel.Text = ((int)curExp).ToString();
			// targetExp minus startExp is this segment's share of the gain, and expToApply is what
			// is still pending, so the difference is the amount applied so far. Zero shows no
			// text; a negative value keeps its minus sign.
			int num = (int)(targetExp - startExp - expToApply);
			expToApplyLabel.Text = ((num > 0) ? ("+" + num) : ((num < 0) ? num.ToString() : string.Empty));
			((RectTransform)expLabel.GameObject.transform).sizeDelta = expLabel.GetSize();
		}

		void InitLabels()
		{
			expLabel = expLabelObj.GetComponent<ITextMeshProUGUIAdapter>();
			expToApplyLabel = expToApplyLabelObj.GetComponent<ITextMeshProUGUIAdapter>();
		}
	}
}
