/*
 * Shows the weekly event panel in one of three views. While an event runs, it shows the rank and a
 * countdown. After an event ends, it shows the final place and a reward button. Before any profile
 * arrives, it shows a waiting label. UpdateInfo picks the view, Update must run each frame to tick
 * the timer and show the glow, and the owner reacts through the three events.
 */
using System;
using System.Linq;
using Client.Lobby;
using Client.Network;
using Client.Network.Lobby;
using Client.UI;
using UnityEngine;
using UnityEngine.UI;

namespace Client.MainMenu.UI
{
	class WeeklyEventInfoWindow : MenuView
	{
		/// <summary>
		/// Index 0 is the rank on the running-event view; index 1 is the place on the reward
		/// screen.
		/// </summary>
		private Client.UI.ITextMeshProUGUIAdapter[] placeLabel = new Client.UI.ITextMeshProUGUIAdapter[2];
		private Client.UI.ITextMeshProUGUIAdapter timeLeftLabel;
		private Client.UI.ITextMeshProUGUIAdapter getRewardButtonLabel;

		private GameObject eventInfoObj;
		private GameObject getRewardScreenObj;
		private GameObject waitingForDataObj;

		private Animator glowAnimator;

		private Button getRewardButton;

		public event Action OnGetRewardButton;
		public event Action OnInfoButton;
		public event Action OnEventTimerElapsed;

		private Timer timer = new Timer();

		/// <summary>
		/// 0 means no glow, 1 that access was denied, and 2 that access came after a denial. Update
		/// turns 2 into a shown tooltip and glow, then back to 0.
		/// </summary>
		private int glowState = 0;
		private bool tournamentAccessed;
		private Profile profile;

		public bool TournamentAccessed
		{
			get { return tournamentAccessed; }
			set
			{
				tournamentAccessed = value;
				// So the glow shows only after a false-then-true change; setting true while at 0
				// leaves it off.
				if (!tournamentAccessed)
					glowState = 1;
				else if (glowState == 1)
					glowState = 2;

				if (this.enabled)
					Show();
			}
		}


		GameObject tooltip;

		public WeeklyEventInfoWindow(Transform parent)
			: base(parent, Client.UI.ResourcesInfo.weeklyEventInfoWindowPrefab)
		{
			eventInfoObj = Transform.Find("CurrentEventInfo").gameObject;
			getRewardScreenObj = Transform.Find("GetRewardScreen").gameObject;
			getRewardButton = Transform.FindChildComponent<Button>("GetRewardScreen/GetRewardButton");
			getRewardButton.onClick.AddListener(OnGetRewardButtonClick);

			placeLabel[0] = Transform.FindChildComponent<Client.UI.ITextMeshProUGUIAdapter>("CurrentEventInfo/PlaceLabel");
			placeLabel[1] = Transform.FindChildComponent<Client.UI.ITextMeshProUGUIAdapter>("GetRewardScreen/PlaceLabel");

			timeLeftLabel = Transform.FindChildComponent<Client.UI.ITextMeshProUGUIAdapter>("CurrentEventInfo/TimeLeftText");
			getRewardButtonLabel = Transform.FindChildComponent<Client.UI.ITextMeshProUGUIAdapter>("GetRewardScreen/GetRewardButton/ResultComment");
			waitingForDataObj = Transform.Find("WaitingForDataLabel").gameObject;

			tooltip = Transform.Find("Tooltip").gameObject;
			var tooltipAnim = tooltip.GetComponent<Animation>();
			// Clicking the waiting label plays the tooltip unless it is already playing, so
			// repeated clicks do not restart it.
			waitingForDataObj.GetComponent<Button>().onClick.AddListener(() =>
			{
				if (!tooltipAnim.isPlaying)
					tooltipAnim.Play();
			});

			Transform.FindChildComponent<Button>("CurrentEventInfo/RewardsButton").onClick.AddListener(() =>
			{
				ResetGlow();

				if (OnInfoButton != null)
					OnInfoButton();
			});

			glowAnimator = Transform.Find("Glow").GetComponent<Animator>();

			timer.OnTimeChanged += UpdateTimeLeftLabel;
			// OnEventTimerElapsed fires from timer changes whose time left is exactly zero.
			timer.OnTimeChanged += () =>
			{
				var timeLeft = timer.GetTimeLeft();
				if (timeLeft == TimeSpan.Zero)
				{
					if (OnEventTimerElapsed != null)
						OnEventTimerElapsed();
				}
			};
		}

		internal void ResetGlow()
		{
			glowState = 0;
			var tooltip = this.tooltip.GetComponent<Animation>();
			tooltip.Stop();
			this.tooltip.GetComponent<CanvasGroup>().alpha = 0f;
			glowAnimator.SetBool("Enabled", false);
		}

		public void Update()
		{
			timer.Update();

			if (glowState > 1)
			{
				glowState = 0;
				var tooltip = this.tooltip.GetComponent<Animation>();
				this.tooltip.GetComponentInChildren<Client.UI.ITextMeshProUGUIAdapter>().Text = LocalizationManager.GetLocalizedValue("weeklyEventAvailableTooltip");
				tooltip.Stop();
				this.tooltip.GetComponent<CanvasGroup>().alpha = 1f;
				glowAnimator.SetBool("Enabled", true);
			}
		}

		public override void Show()
		{
			base.Show();
			// Before the first UpdateInfo there is no profile, so the waiting label replaces the
			// empty views.
			if (profile == null)
			{
				SetWaitingForData();
			}
		}

		public void UpdateInfo(Profile localPlayerProfile)
		{
			profile = localPlayerProfile;

			waitingForDataObj.SetActive(false);

			var currentEventInfo = localPlayerProfile.curWeeklyEventInfo;
			var lastEventInfo = localPlayerProfile.lastWeeklyEventInfo;
			if (currentEventInfo.id != 0)
			{
				// endTime is read as milliseconds since 1970-01-01; e.g. 86,400,000 gives
				// 1970-01-02 00:00.
				DateTime endTime = new DateTime(1970, 1, 1) + TimeSpan.FromMilliseconds(localPlayerProfile.curWeeklyEventInfo.endTime);
				timer.Init(endTime);
				UpdateEventsInfo(localPlayerProfile);
			}
			else if (lastEventInfo.id != 0)
			{
				UpdateEventCompleted(lastEventInfo);
			}
			else
			{
				SetWaitingForData();
				return;
			}

			// The running-event view and the reward screen never show together. The reward button
			// is re-enabled here after a click disabled it.
			eventInfoObj.SetActive(currentEventInfo.id != 0);
			getRewardScreenObj.SetActive(!eventInfoObj.activeSelf);
			getRewardButton.interactable = getRewardScreenObj.activeSelf;
			UpdateTimeLeftLabel();
		}

		private void SetWaitingForData()
		{
			getRewardScreenObj.SetActive(false);
			eventInfoObj.SetActive(false);
			waitingForDataObj.SetActive(true);
		}

		private void UpdateEventsInfo(Profile profile)
		{
			if (Transform == null)
				return;

			var curEventInfo = profile.curWeeklyEventInfo;

			// First throws InvalidOperationException if the profile id is not among the
			// participants.
			var localParticipant = curEventInfo.participants.First(info => info.id == profile.id);
			placeLabel[0].Text = localParticipant.rank.ToString();
		}

		private void UpdateTimeLeftLabel()
		{
			var time = timer.GetTimeLeft();
			// Shows the two largest units. 1 day 3 hours gives weTimeLeftDays with 1 and 3; 45
			// minutes 10 seconds gives weTimeLeftMinuts with 45 and 10.
			if (time.Days > 0)
			{
				timeLeftLabel.Text = LocalizationManager.GetFormat("weTimeLeftDays", time.Days, time.Hours);
				return;
			}
			if (time.Hours > 0)
			{
				timeLeftLabel.Text = LocalizationManager.GetFormat("weTimeLeftHours", time.Hours, time.Minutes);
				return;
			}
			timeLeftLabel.Text = LocalizationManager.GetFormat("weTimeLeftMinuts", time.Minutes, time.Seconds);
		}

		private void UpdateEventCompleted(WeeklyEventInfo lastEventInfo)
		{
			var rewarded = false;
			var lastPlace = lastEventInfo.participants.First(participant => participant.isLocalPlayer).rank;
			var rewardsInfo = lastEventInfo.rewardsInfo;
			// The player counts as rewarded if any placeRequirement is at least the place: place 3
			// qualifies with requirement 5, not with 2.
			foreach (var info in rewardsInfo)
			{
				if (info.placeRequirement >= lastPlace)
				{
					rewarded = true;
					break;
				}
			}

			// The claim text needs both a qualifying place and the event's reward flag; otherwise
			// the button offers a new tournament.
			getRewardButtonLabel.Text = rewarded && lastEventInfo.reward
				? LocalizationManager.GetLocalizedValue("getReward")
				: LocalizationManager.GetLocalizedValue("signUpNewTournament");
			placeLabel[1].Text = lastPlace.ToString();
		}

		private void OnGetRewardButtonClick()
		{
			// Disabled before the event is raised, so repeat clicks do nothing until UpdateInfo
			// enables it again.
			getRewardButton.interactable = false;
			if (OnGetRewardButton != null)
				OnGetRewardButton();
		}
	}
}
