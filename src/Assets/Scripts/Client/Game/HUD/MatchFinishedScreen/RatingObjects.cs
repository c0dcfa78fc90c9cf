/*
 * Animates a player's rating change across league boundaries. Set takes the starting rating as the
 * score minus the received points, fills the current and next league icons, and loads the progress
 * bar with the current league's range, starting at the old rating and targeting the new one;
 * ApplyRating starts the animation. While the bar plays, Update turns the bar value back into
 * rating points, subtracts the points gained from ratingToApply, and queues a ReceivedLeagueInfo
 * when the rating leaves the league. When the bar stops with points left, WaitingForContinue turns
 * true, and ContinueApplying calls Set again with the remainder.
 */
using Client.Game.HUD.MatchFinished;
using Client.Lobby;
using Client.MainMenu.UI;
using Client.UI;
using Client.UI.AnimatedProgressbar;
using System.Collections.Generic;
using UnityEngine;

namespace Client.Game.HUD.MatchFinished
{
    /// <summary>
    /// Value equality over all three fields, used to avoid queuing an entry equal to the one at the
    /// head of the queue.
    /// </summary>
    public struct ReceivedLeagueInfo : System.IEquatable<ReceivedLeagueInfo>
    {
        public int rankNum;
        public int leagueNum;
        public bool increased;

        public bool Equals(ReceivedLeagueInfo other)
        {
            return other.rankNum == rankNum && other.leagueNum == leagueNum && other.increased == increased;
        }
    }

    public class RatingObjects : MonoBehaviour
    {
        [SerializeField]
        private LeagueObject leagueObjLeft;
        [SerializeField]
        private LeagueObject leagueObjRight;
        [SerializeField]
        private AnimatedProgressbar progressbar;
        [SerializeField]
        private AnimationInfo animInfo;
        [SerializeField]
        private GameObject ratingLabelObj;
        [SerializeField]
        private GameObject ratingToApplyLabelObj;
        [SerializeField]
        private AudioSource audioSource;
        [SerializeField]
        private AudioClip ratingChangedClip;
        [SerializeField]
        private RectTransform progressParticlesParent;
        [SerializeField]
        private RectTransform regressParticlesParent;
        /// <summary>
        /// League changes in the order they were found, drained by MatchFinishedScreen through
        /// DequeueReceivedLeague.
        /// </summary>
        private Queue<ReceivedLeagueInfo> receivedLeaguesInfo = new Queue<ReceivedLeagueInfo>();
        private ParticleSystem[] progressParticles;
        private ParticleSystem[] regressParticles;
        private ITextMeshProUGUIAdapter ratingLabel;
        private ITextMeshProUGUIAdapter ratingToApplyLabel;
        /// <summary>
        /// The rating before the match (score minus received points); it is recomputed on each Set,
        /// so after a league boundary it is the rating where the previous league ended.
        /// </summary>
        private float startRating;
        /// <summary>
        /// Signed points still to be animated; positive for gains, negative for losses.
        /// </summary>
        private float ratingToApply;
        private float targetRating;
        /// <summary>
        /// The rating the bar currently shows, derived from the bar value in CalculateRating.
        /// </summary>
        private float curRating;
        private bool objEnabled;
        private RatingSystemInfo info;
        private LeagueInfo curLeagueInfo;
        private RatingSystemInfo.UserRatingDetails curUserRatingDetails;
        private RatingSystemInfo.UserRatingDetails targetUserRatingDetails;
        private bool ratingChangeSoundPlayed;

        public bool WaitingForContinue
        {
            // True when the bar has stopped but points remain, or when the rating shown still sits
            // in another rank or league than the target; e.g. 20 points left after a boundary
            // stop.
            get { return !progressbar.IsPlaying && (ratingToApply != 0 || curUserRatingDetails.currentRankNum != targetUserRatingDetails.currentRankNum || !(curUserRatingDetails.currentLeagueNum == targetUserRatingDetails.currentLeagueNum)); }
        }

        public bool IsPlaying
        {
            // Covers both the bar animation and the panel's show clip.
            get { return progressbar.IsPlaying || animInfo.animation.IsPlaying(animInfo.showAnimName); }
        }

        public int ReceivedLeaguesCount
        {
            get
            {
                return receivedLeaguesInfo.Count;
            }
        }

        public void Set(RatingSystemInfo info, int receivedRating)
        {
            ratingChangeSoundPlayed = false;
            this.info = info;
            targetRating = info.score;
            // Example: score 1200 with 50 received gives target 1200, start and current 1150, and
            // 50 to apply.
            curRating = startRating = info.score - receivedRating;
            ratingToApply = receivedRating;
            targetUserRatingDetails = info.GetUserRatingDetails((int) targetRating);
            curUserRatingDetails = info.GetUserRatingDetails((int) curRating);
            curLeagueInfo = info.GetLeagueInfo(curUserRatingDetails.currentRankNum, curUserRatingDetails.currentLeagueNum);

            leagueObjLeft.Set(curUserRatingDetails.currentRankNum, curUserRatingDetails.currentLeagueNum, curLeagueInfo.minPoints);
            leagueObjRight.Set(curUserRatingDetails.nextRankNum, curUserRatingDetails.nextLeagueNum, curLeagueInfo.maxPoints);
            // At the maximum score the bar is shown full, the remaining points are dropped, and
            // the final score is displayed without animation.
            if (curUserRatingDetails.IsMaxScore)
            {
                progressbar.Set(1f);
                progressbar.ApplyInstantly();
                curLeagueInfo = info.GetLeagueInfo(curUserRatingDetails.nextRankNum, curUserRatingDetails.prevLeagueNum);
                ratingToApply = 0f;
                curRating = info.score;
                targetRating = curRating;
                curUserRatingDetails = targetUserRatingDetails;
                SetRatingLabels();
                return;
            }
            ratingToApplyLabel.Text = (ratingToApply < 0f ? ratingToApply.ToString() : ("+" + ratingToApply));
            SetRatingLabels();
            // The range is widened by one point on each side so values just past the league limits
            // still map onto the bar; CalculateRating inverts this same mapping.
            progressbar.Set(curLeagueInfo.minPoints - 1, curLeagueInfo.maxPoints + 1, curRating);
            progressbar.ApplyInstantly();
            // The second Set only stores the target; ApplyRating animates toward it.
            progressbar.Set(curLeagueInfo.minPoints - 1, curLeagueInfo.maxPoints + 1, targetRating);
            // Particles are refreshed only while the panel is shown, so their direction matches
            // the sign of the new remainder.
            if (objEnabled)
                ShowParticles();
        }

        public void ApplyRating()
        {
            if (curUserRatingDetails.IsMaxScore)
                return;
            progressbar.ApplyWithAnim();
        }

        public void ContinueApplying()
        {
            if (WaitingForContinue)
            {
                // The remainder is cut to an int, e.g. 12.7 becomes 12; Set then starts the bar at
                // score minus the remainder, where the previous league ended.
                Set(info, (int)ratingToApply);
                ApplyRating();
            }
        }

        public void Skip()
        {
            // Works league by league: each pass jumps the bar to its target, converts the value
            // back to rating and queues any league change. The loop ends when CalculateRating sets
            // the remainder to zero.
            while (ratingToApply != 0f)
            {
                Set(info, (int) ratingToApply);
                progressbar.ApplyInstantly();
                CalculateRating();
                CheckLeagueReceived();
            }
            SetRatingLabels();
        }

        public void Show()
        {
            animInfo.animation.Play(animInfo.showAnimName);
            ShowParticles();
            objEnabled = true;
        }

        public void Hide()
        {
            animInfo.animation.Play(animInfo.hideAnimName);
            HideParticles();
            objEnabled = false;
        }

        public ReceivedLeagueInfo DequeueReceivedLeague()
        {
            // An empty queue gives a default entry instead of throwing.
            if (ReceivedLeaguesCount == 0)
                return default(ReceivedLeagueInfo);
            return receivedLeaguesInfo.Dequeue();
        }

        private void SetRatingLabels()
        {
            // Negative ratings are shown as 0.
            ratingLabel.Text = curRating < 0f ? "0" : ((int)curRating).ToString();
            ratingLabel.RectTransform.sizeDelta = ratingLabel.GetSize();
            // The points already applied: start 1150, target 1200 and 20 remaining give "+30";
            // zero shows an empty label.
            int num = (int)(targetRating - startRating - ratingToApply);
            ratingToApplyLabel.Text = num > 0 ? "+" + num : (num < 0 ? num.ToString() : string.Empty);
        }

        private void Update()
        {
            UpdateProgressbarValues();
            UpdatePlaySound();
            UpdateParticlesPosition();
        }

        private void UpdateProgressbarValues()
        {
            // Runs every frame while the bar animates, keeping the rating, the league queue and
            // the labels in step with it.
            if (progressbar.IsPlaying && !curUserRatingDetails.IsMaxScore)
            {
                CalculateRating();
                CheckLeagueReceived();
                SetRatingLabels();
            }
        }

        private void UpdatePlaySound()
        {
            // Plays once per Set, because Set clears the flag.
            if (!ratingChangeSoundPlayed && progressbar.IsPlaying)
            {
                audioSource.PlayOneShot(ratingChangedClip);
                ratingChangeSoundPlayed = true;
            }
        }

        private void UpdateParticlesPosition()
        {
            // The bar value is used as a normalized anchor, so the particles follow the fill edge;
            // they are moved only when the value has changed.
            if (!objEnabled || progressParticlesParent.anchorMin.x == progressbar.Value)
                return;
            progressParticlesParent.anchorMin = progressParticlesParent.anchorMax = regressParticlesParent.anchorMin = regressParticlesParent.anchorMax = new Vector2(progressbar.Value, 0.5f);
            progressParticlesParent.anchoredPosition = regressParticlesParent.anchoredPosition = Vector2.zero;
        }

        private void CalculateRating()
        {
            float num = curRating;
            // Maps the bar value back to points over the widened range; with min 1000 and max 1199
            // the span is 999..1200, and value 0.5 gives 999 + 0.5 * 201 = 1099.5.
            curRating = curLeagueInfo.minPoints - 1 + progressbar.Value * (curLeagueInfo.maxPoints + 1 - (curLeagueInfo.minPoints - 1));
            // Subtracts only what was gained since the last call, so repeated calls consume the
            // remainder step by step.
            ratingToApply = ratingToApply - (curRating - num);
            // A remainder under one point, or reaching the maximum score, is snapped to zero; that
            // ends Skip's loop.
            if (Mathf.Abs(ratingToApply) >= 1f && !curUserRatingDetails.IsMaxScore)
                return;
            ratingToApply = 0.0f;
        }

        private void CheckLeagueReceived()
        {
            ReceivedLeagueInfo receivedLeagueInfo = new ReceivedLeagueInfo();
            // Above the league's maximum, the next league counts as reached.
            if ((int)curRating > curLeagueInfo.maxPoints)
            {
                receivedLeagueInfo.rankNum = curUserRatingDetails.nextRankNum;
                receivedLeagueInfo.leagueNum = curUserRatingDetails.nextLeagueNum;
                receivedLeagueInfo.increased = true;
            }
            else
            {
                // Below the minimum, the previous league counts as reached, except when the
                // minimum is 0 or less, where there is no lower league.
                if ((int)curRating >= curLeagueInfo.minPoints || curLeagueInfo.minPoints <= 0)
                    return;
                receivedLeagueInfo.rankNum = curUserRatingDetails.prevRankNum;
                receivedLeagueInfo.leagueNum = curUserRatingDetails.prevLeagueNum;
                receivedLeagueInfo.increased = false;
            }
            // Not queued again if it equals the entry at the head of the queue, since
            // UpdateProgressbarValues calls this every frame while the bar is past the boundary.
            if (ReceivedLeaguesCount != 0 && receivedLeaguesInfo.Peek().Equals(receivedLeagueInfo))
                return;
            receivedLeaguesInfo.Enqueue(receivedLeagueInfo);
        }

        /// <summary>
        /// The labels and particle arrays are cached here, so Set and Show only work after Awake
        /// has run.
        /// </summary>
        private void Awake()
        {
            FindLabels();
            FindParticles();
        }

        private void FindLabels()
        {
            ratingLabel = ratingLabelObj.GetComponent<ITextMeshProUGUIAdapter>();
            ratingToApplyLabel = ratingToApplyLabelObj.GetComponent<ITextMeshProUGUIAdapter>();
        }

        private void FindParticles()
        {
            progressParticles = progressParticlesParent.GetComponentsInChildren<ParticleSystem>();
            regressParticles = regressParticlesParent.GetComponentsInChildren<ParticleSystem>();
        }

        private void ShowParticles()
        {
            // Zero counts as progress, so only a real loss plays the regress particles.
            SetActiveParticles(progressParticles, ratingToApply >= 0f);
            SetActiveParticles(regressParticles, ratingToApply < 0f);
        }

        private void HideParticles()
        {
            SetActiveParticles(progressParticles, false);
            SetActiveParticles(regressParticles, false);
        }

        private void SetActiveParticles(ParticleSystem[] particles, bool active)
        {
            if (active)
            {
                // Play and Stop with true also act on child particle systems.
                foreach (ParticleSystem particle in particles)
                    particle.Play(true);
            }
            else
            {
                foreach (ParticleSystem particle in particles)
                    particle.Stop(true);
            }
        }
    }
}
