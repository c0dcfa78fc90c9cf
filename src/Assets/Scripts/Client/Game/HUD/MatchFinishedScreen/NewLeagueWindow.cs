/*
 * Presents queued league changes one at a time. EnqueueReceivedLeague fills a queue, and Show
 * takes the next entry into the icons, text and particle effects and plays the show clip. A button
 * click either finishes the show clip or starts the hide clip. When Update sees the hide clip end,
 * it shows the next queued league; only after the queue is empty is OnHidden raised.
 */
using Client.MainMenu.UI;
using Client.MonoBehaviours;
using Client.UI;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Client.Game.HUD.MatchFinished
{
    class NewLeagueWindow : MonoBehaviour
    {
        [SerializeField]
        private LeagueObject leagueIcon;
        [SerializeField]
        private GameObject rankDecreasedTextObj;
        [SerializeField]
        private GameObject progressParticle;
        [SerializeField]
        private GameObject regressParticle;
        [SerializeField]
        private LeagueObject leagueIconMask;

        [SerializeField]
        private AnimationInfo animationInfo;
        [SerializeField]
        private AudioSource audioSource;
        [SerializeField]
        private AudioClip leagueUpClip;
        [SerializeField]
        private AudioClip leagueDownClip;
        /// <summary>
        /// Strength and duration passed to CameraShake.Shake by ShakeCam.
        /// </summary>
        [SerializeField]
        private float camShakePow = 0.5f;
        [SerializeField]
        private float camShakeTime = 0.25f;
        public event Action OnHidden;
        private Queue<ReceivedLeagueInfo> receivedLeaguesQueue = new Queue<ReceivedLeagueInfo>();
        /// <summary>
        /// True from Hide until UpdateHide sees the hide clip end.
        /// </summary>
        private bool hideAnimationPlaying;
        private bool leagueIncreased;

        /// <summary>
        /// True from Show until the hide clip finishes; MatchFinishedScreen reads it to keep its
        /// button from leaving while the window is open.
        /// </summary>
        public bool Enabled { get; private set; }

        public void EnqueueReceivedLeague(ReceivedLeagueInfo receivedLeagueInfo)
        {
            receivedLeaguesQueue.Enqueue(receivedLeagueInfo);
        }

        public void Show()
        {
            // A second Show while the window is open is ignored, so the current league is not
            // replaced mid-display.
            if (Enabled)
                return;
            hideAnimationPlaying = false;
            Enabled = true;
            // With an empty queue, the show clip replays whatever was set up before.
            if (receivedLeaguesQueue.Count != 0)
                Init();
            animationInfo.animation.Play(animationInfo.showAnimName);
        }

        private void Hide()
        {
            hideAnimationPlaying = true;
            animationInfo.animation.Play(animationInfo.hideAnimName);
            progressParticle.SetActive(false);
            regressParticle.SetActive(false);
        }

        private void Awake()
        {
            this.FindChildComponent<Button>("WindowBg/Button").onClick.AddListener(
                () =>
                {
                    // The first click during the show clip only jumps it to its end; a later click
                    // starts hiding.
                    if (animationInfo.animation.IsPlaying(animationInfo.showAnimName))
                        animationInfo.animation[animationInfo.showAnimName].normalizedTime = 1;
                    else
                    {
                        if (!Enabled)
                            return;
                        Hide();
                    }
                });
        }

        private void Update()
        {
            UpdateHide();
        }

        private void UpdateHide()
        {
            if (!hideAnimationPlaying ||
                animationInfo.animation.IsPlaying(animationInfo.hideAnimName))
                return;
            Enabled = false;
            hideAnimationPlaying = false;
            // Enabled was cleared just above, so Show passes its guard and displays the next
            // queued league.
            if (receivedLeaguesQueue.Count != 0)
                Show();
            else
            {
                // The delegate is copied to a local before the null check and the call.
                var onHidden = OnHidden;
                if (onHidden == null)
                    return;
                onHidden();
            }
        }

        private void Init()
        {
            ReceivedLeagueInfo receivedLeagueInfo = receivedLeaguesQueue.Dequeue();
            // Stored so PlayNewLeagueSound picks the matching clip for this entry.
            leagueIncreased = receivedLeagueInfo.increased;
            int rankNum = receivedLeagueInfo.rankNum;
            int leagueNum = receivedLeagueInfo.leagueNum;
            // The icon and its mask get the same rank and league, with 0 as the third argument.
            leagueIcon.Set(rankNum, leagueNum, 0);
            rankDecreasedTextObj.SetActive(!leagueIncreased);
            progressParticle.SetActive(leagueIncreased);
            regressParticle.SetActive(!leagueIncreased);
            leagueIconMask.Set(rankNum, leagueNum, 0);
        }

        private void PlayNewLeagueSound()
        {
            if (leagueIncreased)
                audioSource.PlayOneShot(leagueUpClip);
            else
                audioSource.PlayOneShot(leagueDownClip);
        }

        private void ShakeCam()
        {
            CameraShake.Shake(camShakeTime, camShakePow);
        }
    }
}
