/*
 * Runs the end-of-match screen. One of the Show...Message calls fills the labels and starts the
 * show clip, and the match result and rating info passed to SetMatchResultInfo are then applied to
 * the statistics and rating panels. The class is not a component, so its owner must call Update
 * every frame; that call watches the show clip, the rating progress and a three-second wait for
 * the result. League changes found during the rating animation are handed to NewLeagueWindow, and
 * this screen hides until that window raises OnHidden. The single button either fast-forwards what
 * is still running or, with nothing left, calls Main.LoadMainMenu.
 */
using Client.Lobby;
using Client.Network.Game;
using Client.UI;
using UnityEngine;

namespace Client.Game.HUD.MatchFinished
{
    class MatchFinishedScreen
    {
        /// <summary>
        /// Holds the same instance as rootObj, exposed to the owner.
        /// </summary>
        internal readonly GameObject gameObject;
        internal readonly Animation anim;
        private const string showAnimName = "MatchResultShow";
        private const string fastShowAnimName = "ShowMenuAlpha";
        private const string hideAnimName = "HideMenuAlpha";     
        private ITextMeshProUGUIAdapter placeLabel;
        private ITextMeshProUGUIAdapter label1;
        private ITextMeshProUGUIAdapter label2;
        private GameObject rootObj;
        private StatisticsObject statisticsObj;
        private RatingObjects ratingObjects;
        private NewLeagueWindow leagueUpWindow;
        private GameObject waitingMatchResultObj;
        private GameObject continueObject;
        private GameObject ratingLockedObj;
        private MatchResultInfo matchResult;
        private RatingSystemInfo ratingSystemInfo;
        /// <summary>
        /// True from Show until UpdateShowAnim sees the show clip stop; while it is set,
        /// ApplyMatchResult is deferred.
        /// </summary>
        private bool showAnimPlaying;
        /// <summary>
        /// Set only when both the result and the rating info arrive non-null, so ApplyMatchResult
        /// never reads a null result.
        /// </summary>
        private bool matchResultReceived;
        /// <summary>
        /// Set once ApplyMatchResult has run; it gates UpdateRatingObjects and lets TrySkip report
        /// that nothing is left to skip.
        /// </summary>
        private bool matchResultApplyed;
        private const float waitingMatchResultTime = 3f;
        /// <summary>
        /// Time.time after which the wait for the result counts as expired; Show sets it three
        /// seconds ahead.
        /// </summary>
        private float waitingMatchResultTimeLimit;
        private bool isRatingAccessed;

        internal bool IsVisible { get; private set; }

        public MatchFinishedScreen()
        {
            // The prefab is created at the scene root, with no parent.
            Transform transform = Object.Instantiate(Resources.Load<Transform>(Client.UI.ResourcesInfo.matchFinishedScreenPrefab), null, false);
            transform.name = "MatchFinishedScreenCanvas";
            rootObj = transform.gameObject;
            gameObject = transform.gameObject;
            transform.FindChildComponent<UnityEngine.UI.Button>("Button").onClick.AddListener(
                () =>
                {
                    // TrySkip returns true when it used the click to fast-forward something, so
                    // only a click with nothing left to skip leaves the screen.
                    if (!TrySkip())
                        Main.LoadMainMenu();
                });
            anim = transform.GetComponent<Animation>();
            placeLabel = transform.FindChildComponent<ITextMeshProUGUIAdapter>("Place");
            label1 = transform.FindChildComponent<ITextMeshProUGUIAdapter>("Label1");
            label2 = transform.FindChildComponent<ITextMeshProUGUIAdapter>("Label2");
            statisticsObj = transform.FindChildComponent<StatisticsObject>("Statistics");
            ratingObjects = transform.FindChildComponent<RatingObjects>("RatingObjects");
            waitingMatchResultObj = transform.Find("WaitingForMatchResult").gameObject;
            continueObject = transform.Find("PressToContinue").gameObject;
            leagueUpWindow = transform.FindChildComponent<NewLeagueWindow>("NewLeagueWindow");
            ratingLockedObj = transform.Find("RatingLockedObject").gameObject;
            // Runs after the league window has worked through its whole queue: the screen fades
            // back in, and it either resumes the rating points left past the league boundary or
            // offers the continue prompt.
            leagueUpWindow.OnHidden += () =>
                                       {
                                           anim.Play(fastShowAnimName);
                                           if (ratingObjects.WaitingForContinue)
                                           {
                                               ratingObjects.ContinueApplying();
                                               ratingObjects.Show();
                                           }
                                           else
                                           {
                                               continueObject.gameObject.SetActive(true);
                                           }
                                       };
        }

        public void ShowLoseMessage(string killer, int pos)
        {
            // The place shown here is provisional; ApplyMatchResult overwrites it with
            // matchResult.place.
            SetLabel(placeLabel, pos.ToString());
            SetLabel(label1, LocalizationManager.GetFormat("deathTypePlayer", killer));
            SetLabel(label2, LocalizationManager.GetLocalizedValue("deathMessage"));
            Show();
        }

        public void ShowLoseMessage(DamageSource damageSource, int pos)
        {
            SetLabel(placeLabel, pos.ToString());
            // The key is built from the enum value's name, so a member named X looks up
            // "deathTypeX".
            SetLabel(label1, LocalizationManager.GetLocalizedValue("deathType" + (object)damageSource));
            SetLabel(label2, LocalizationManager.GetLocalizedValue("deathMessage"));
            Show();
        }

        public void ShowSuicideMessage(int pos)
        {
            SetLabel(placeLabel, pos.ToString());
            SetLabel(label1, LocalizationManager.GetLocalizedValue("deathTypeSuicide"));
            SetLabel(label2, LocalizationManager.GetLocalizedValue("deathMessage"));
            Show();
        }

        public void ShowWinMessage()
        {
            // A win always shows place 1 until the match result replaces it.
            SetLabel(placeLabel, 1.ToString());
            SetLabel(label1, LocalizationManager.GetLocalizedValue("victoryMessage1"));
            SetLabel(label2, LocalizationManager.GetLocalizedValue("victoryMessage2"));
            Show();
        }

        /// <summary>
        /// Присылаем сюда полученные итоги матча и информацию о рейтинге, чтобы отобразить на экране.
        /// </summary>
        public void SetMatchResultInfo(MatchResultInfo matchResultInfo, RatingSystemInfo ratingSystemInfo, bool isRatingAccessed)
        {
            // Stored before the null checks, so UpdateRatingObjects sees the flag even when the
            // info is missing.
            this.isRatingAccessed = isRatingAccessed;

            bool infoNotProvided = false;

            if (matchResultInfo == null)
            {
                Debug.LogWarning("matchResultInfo == null!");
                infoNotProvided = true;
            }
            if (ratingSystemInfo == null)
            {
                Debug.LogWarning("ratingSystemInfo == null!");
                infoNotProvided = true;
            }

            // The waiting indicator is hidden whatever arrived.
            waitingMatchResultObj.SetActive(false);

            if (infoNotProvided)
            {
                // With missing info the player can leave at once; matchResultReceived stays false,
                // so no panel is filled.
                continueObject.SetActive(true);
                return;
            }

            matchResultReceived = true;
            this.matchResult = matchResultInfo;
            this.ratingSystemInfo = ratingSystemInfo;

            // If the show clip is still running, UpdateShowAnim applies the result when the clip
            // ends; if the screen is not shown yet, that happens after Show.
            if (!showAnimPlaying && IsVisible)
                ApplyMatchResult();
        }

        public void Update()
        {
            UpdateShowAnim();
            UpdateRatingObjects();
            UpdateWaitingMatchResultTime();
        }

        private void UpdateRatingObjects()
        {
            // Nothing happens until the rating panel has been filled and is in use.
            if (!isRatingAccessed || !IsVisible || !matchResultApplyed)
                return;
            // League changes are passed on only once the bar and the show clip have stopped.
            if (!ratingObjects.IsPlaying && ratingObjects.ReceivedLeaguesCount != 0)
            {
                // Drains the rating panel's queue in order, so the window presents the leagues in
                // the order they were crossed.
                while (ratingObjects.ReceivedLeaguesCount != 0)
                    leagueUpWindow.EnqueueReceivedLeague(ratingObjects.DequeueReceivedLeague());
                leagueUpWindow.Show();
                // Hide plays the fade-out and hides the rating panel but leaves IsVisible true;
                // the league window's OnHidden brings the screen back.
                Hide();
            }
            else
                continueObject.SetActive(!ratingObjects.IsPlaying && !ratingObjects.WaitingForContinue);
        }

        private void UpdateShowAnim()
        {
            // Acts only on the first frame after the show clip stops, because showAnimPlaying is
            // cleared right after.
            if (!(showAnimPlaying && !anim.IsPlaying(showAnimName)))
                return;
            showAnimPlaying = false;
            if (matchResultReceived)
                ApplyMatchResult();
            else
                waitingMatchResultObj.SetActive(true);
        }

        private void UpdateWaitingMatchResultTime()
        {
            // If no result arrives within the three seconds, the continue prompt is shown every
            // frame so the player can still leave.
            if (IsVisible && Time.time > waitingMatchResultTimeLimit && !matchResultReceived)
                continueObject.gameObject.SetActive(true);
        }

        private void Show()
        {
            rootObj.SetActive(true);
            anim.Play(showAnimName);
            IsVisible = true;
            showAnimPlaying = true;
            // Example: Show at Time.time 10.5 sets the limit to 13.5.
            waitingMatchResultTimeLimit = Time.time + 3f;
        }

        private void Hide()
        {
            anim.Play(hideAnimName);
            ratingObjects.Hide();
        }

        private void ApplyMatchResult()
        {
            // Reached only when matchResultReceived is true, so matchResult and ratingSystemInfo
            // are non-null here.
            statisticsObj.Set(matchResult);
            statisticsObj.Show();
            if (isRatingAccessed)
            {
                // Set places the bar at the starting rating, Show reveals the panel, and
                // ApplyRating then animates the bar toward the target.
                ratingObjects.Set(ratingSystemInfo, matchResult.receivedRating);
                ratingObjects.Show();
                ratingObjects.ApplyRating();
            }
            ratingLockedObj.SetActive(!isRatingAccessed);
            placeLabel.Text = matchResult.place.ToString();

            matchResultApplyed = true;

            // Without rating access the prompt is shown at once; with access, UpdateRatingObjects
            // decides when it appears.
            continueObject.SetActive(!isRatingAccessed);
        }

        private void SetLabel(ITextMeshProUGUIAdapter label, string text)
        {
            // The label's RectTransform is resized after the text changes, so it matches the size
            // GetSize reports for the new text.
            label.Text = text;
            ((RectTransform)label.GameObject.transform).sizeDelta = label.GetSize();
        }

        private bool TrySkip()
        {
            // The click leaves the screen only when the result was applied or the wait expired,
            // and the rating panel is neither playing nor waiting, and the league window is
            // closed.
            if ((matchResultApplyed || Time.time > waitingMatchResultTimeLimit) && (!ratingObjects.WaitingForContinue && !ratingObjects.IsPlaying && !leagueUpWindow.Enabled))
                return false;
            // Jumps the show clip to its end; UpdateShowAnim then sees it stop on the next frame.
            if (anim.isPlaying)
                anim[showAnimName].normalizedTime = 1f;
            // Skip applies all remaining rating points instantly and queues any league changes
            // they cause.
            if (ratingObjects.IsPlaying)
                ratingObjects.Skip();
            return true;
        }
    }
}
