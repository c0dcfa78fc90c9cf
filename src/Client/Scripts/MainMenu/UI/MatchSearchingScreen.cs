/*
 * Drives the main menu's matchmaking panel through Idle, Searching and MatchFound, playing the
 * outgoing state's hide animations and then the incoming state's show animations, and raises its
 * button clicks as events for an outside controller. Awake finds the child widgets by path and
 * wires the buttons, so it has to run before Show, Hide or State are used. While Searching, Update
 * counts down the configured matchmaking time and drives a simulated found-players counter and
 * slider that rise along an ease-out curve. SetSuccessState then shows the full count. Update also
 * highlights the map label for the current zone in every state.
 */
using System;
using Client.Game;
using Client.Lobby.CharCustomization;
using Client.MainMenu.UI.CharacterCustomization;
using Client.MonoBehaviours;
using Client.UI;
using UnityEngine;
using UnityEngine.UI;

namespace Client.MainMenu.UI
{
    internal class MatchSearchingScreen : MonoBehaviour, IMenuView
    {
        [SerializeField]
        private AnimationInfo mainAnimInfo = default;

        [SerializeField]
        private AnimationInfo[] idleStateAnimations  = null;

        [SerializeField]
        private AnimationInfo[] searchingAnimations  = null;

        [SerializeField]
        private AnimationInfo[] foundAnimations  = null;

        [SerializeField]
        private Button openScreenButton = null;

        [SerializeField]
        private Button startSearchingButton = null;

        [SerializeField]
        private Button cancelSearchingButton = null;

        [SerializeField]
        private SkinInfo  skinInfo = null;

        [SerializeField]
        private Button toCustomizationButton = null;

        [SerializeField]
        private CanvasGroup disabledOnSearching = null;

        private ITextMeshProUGUIAdapter timeLabel;

        private ITextMeshProUGUIAdapter playersFoundCounterText;

        private Slider playersFoundSlider;

        private ITextMeshProUGUIAdapter timerLabel;

        private ITextMeshProUGUIAdapter[] mapLabelTexts;

        private GameObject[] mapLabelMarkers;

        private MapButton mapButton;

        /// <summary>
        /// Hides the inherited Behaviour.enabled. It only records whether Show has run more
        /// recently than Hide, and setting it does not stop Update from running.
        /// </summary>
        private bool enabled = false;

        /// <summary>
        /// False until the State setter first runs, so the first assignment plays animations even
        /// when the value equals the default Idle.
        /// </summary>
        private bool stateInited = false;

        private ScreenState state = ScreenState.Idle;

        private float searchTime = 0;

        /// <summary>
        /// Seconds until the next simulated counter step. It starts at MatchmakingDelay and is not
        /// reset when a search starts.
        /// </summary>
        private float nextFakeStepTimer = MatchmakingDelay;

        /// <summary>
        /// Last whole-second countdown value written, cached so the labels are only rewritten when
        /// it changes.
        /// </summary>
        private int labelTime = 0;

        private bool finishState = false;

        /// <summary>
        /// Simulated number of players found. It never decreases within a search and is reset to
        /// zero when Searching begins or the screen hides.
        /// </summary>
        private int fakePlayersCount = 0;

        /// <summary>
        /// Starts at -1 so the first Update refreshes the map labels, unless MapButton.ZoneId is
        /// also -1.
        /// </summary>
        private int lastZoneId = -1;

        private float  showDelayTimer = 0;

        private bool openButtonActive = true;

        public const float MatchmakingDelay = 1;

        public enum ScreenState
        {
            Idle, Searching, MatchFound
        }

        public  bool Enabled => enabled;

        public ScreenState State
        {
            get => state;

            set
            {
                // After the first assignment, setting the same state again is ignored, so its
                // animations do not restart.
                if (stateInited && state == value)
                    return;

                switch (state)
                {
                    case ScreenState.Idle:
                        PlayHideAnimations(idleStateAnimations);
                        break;

                    case ScreenState.Searching:
                        PlayHideAnimations(searchingAnimations);
                        break;

                    case ScreenState.MatchFound:
                        PlayHideAnimations(foundAnimations);
                        break;
                }

                switch (value)
                {
                    case ScreenState.Idle:
                        PlayShowAnimations(idleStateAnimations);
                        break;

                    case ScreenState.Searching:
                        PlayShowAnimations(searchingAnimations);
                        // Entering Searching restarts the simulation, so the counter, slider and
                        // timers start from zero and the countdown starts from the full
                        // matchmaking time.
                        fakePlayersCount = 0;
                        playersFoundSlider.value = 0;
                        showDelayTimer = 0;
                        labelTime = 0;
                        searchTime = 0;
                        break;

                    case ScreenState.MatchFound:
                        PlayShowAnimations(foundAnimations);
                        showDelayTimer = 0;
                        labelTime = 0;
                        searchTime = 0;
                        break;
                }

                // The field changes only after both switches, because the first switch has to read
                // the old state to choose the hide animations.
                state = value;
                stateInited = true;
                SetButtons();
            }
        }

        public event Action OnSearchButtonClick;

        public event Action OnCancelSearchingClick;

        public event Action OnOpenButtonClick;

        public event Action OnToCustomizationButtonClick;

        public void Show()
        {
            if (enabled)
                return;

            // Для работы скролла необходимо включить экран до запуска анимаций. В случае если таил в начале убрать - нужно учесть
            if (!gameObject.activeSelf)
                gameObject.SetActive(true);

            enabled = true;
            // Assigns the field directly and bypasses the setter, so no state's hide animations
            // play here and only the idle set is shown.
            state = ScreenState.Idle;
            mainAnimInfo.animation.Play(mainAnimInfo.showAnimName);
            PlayShowAnimations(idleStateAnimations);
            SetButtons();
        }

        public void Hide()
        {
            if (!enabled)
                return;

            enabled = false;
            mainAnimInfo.animation.Play(mainAnimInfo.hideAnimName);

            // Any state other than Searching hides the idle set.
            if (state == ScreenState.Searching)
                PlayHideAnimations(searchingAnimations);
            else
                PlayHideAnimations(idleStateAnimations);

            // The counter stays hidden until the next simulated step in Update turns it on again.
            playersFoundCounterText.Enabled = false;
            fakePlayersCount = 0;
            SetButtons();
        }

        public void SetSuccessState()
        {
            // Uses the total for both values, for example 60 of 60, which the simulated counter
            // never reaches on its own.
            playersFoundCounterText.Text = LocalizationManager.GetFormat("matchmakingPlayersCounter", Client.MonoBehaviours.Settings.Instance.totalPlayerCount, Client.MonoBehaviours.Settings.Instance.totalPlayerCount);
        }

        public void SetSkinInfo(SkinItemData skinItemData, CharacterType characterType)
        {
            skinInfo.SetSkinData(skinItemData, characterType);
        }

        void Update()
        {
            // Zone ids map to label indexes offset by one. ZoneId 2 whitens label 1 and shows only
            // its marker, and an id with no matching index greys every label.
            if (lastZoneId != MapButton.ZoneId)
            {
                lastZoneId = MapButton.ZoneId;
                for (int i = 0; i < mapLabelTexts.Length; i++)
                {
                    mapLabelTexts[i].Color = i == lastZoneId - 1 ? Color.white : new Color(0.75f, 0.75f, 0.75f, 1);
                    mapLabelMarkers[i].SetActive(i == lastZoneId - 1);
                }
            }

            if (State != ScreenState.Searching)
                return;

            showDelayTimer += Time.deltaTime;
            searchTime += Time.deltaTime;
            nextFakeStepTimer -= Time.deltaTime;

            // Remaining whole seconds. With matchMakingTime 10, searchTime 10.5 gives 0, 11.2
            // gives -1 (still shown as 0), and 12.0 gives -2, which switches to the connection
            // label.
            int newLabelTime = Client.MonoBehaviours.Settings.Instance.matchMakingTime - (int)searchTime;
            if (labelTime != newLabelTime)
            {
                labelTime = newLabelTime;
                if (labelTime >= -1)
                {
                    int countdown = labelTime;
                    if (countdown < 0)
                        countdown = 0;

                    timerLabel.Text = countdown.ToString();
                    timeLabel.Text = LocalizationManager.GetLocalizedValue("matchmakingTimerLabel");
                }
                else
                {
                    timeLabel.Text = LocalizationManager.GetLocalizedValue("matchmakingConnectionLabel");
                }
            }


            // Runs once per random interval rather than every frame, so the counter moves in
            // uneven jumps.
            if (!finishState && nextFakeStepTimer < 0)
            {
                int targetFake = 0;

                int global = Client.MonoBehaviours.Settings.Instance.totalPlayerCount;
                float normalTime = Mathf.Clamp01(searchTime / Client.MonoBehaviours.Settings.Instance.matchMakingTime);
                // The ease-out curve 1-(1-t)^2 makes the target rise fast and then level off; t
                // 0.5 becomes 0.75.
                normalTime = -((1 - normalTime) * (1 - normalTime)) + 1;

                // Example: global 60, matchMakingTime 10 and searchTime 5 give a target of 45.
                targetFake = (int)(normalTime * global);
                int delta = Mathf.Max(0, targetFake - fakePlayersCount);

                // With fakePlayersCount 20 and delta 25, the integer Random.Range excludes its
                // maximum, so the offset is -12..26. Max discards negative offsets, which gives
                // 20..46.
                int next = Mathf.Max(fakePlayersCount, fakePlayersCount + UnityEngine.Random.Range(-delta / 2, delta + 2));
                // Keeps at least one player shown and stays one short of the total; only
                // SetSuccessState displays the full count.
                next = Mathf.Clamp(next, 1, global - 1);

                playersFoundCounterText.Text = LocalizationManager.GetFormat("matchmakingPlayersCounter", next, global);
                playersFoundCounterText.Enabled = true;
                fakePlayersCount = next;


                playersFoundSlider.value = fakePlayersCount;
                // The next step comes after 0.2 to 1.4 seconds.
                nextFakeStepTimer = UnityEngine.Random.Range(0.2f, 1.4f);
            }

        }

        public void SetPlayButtonInteractable(bool interactable)
        {
            startSearchingButton.interactable = interactable;
        }

        /// <summary>
        /// Kept separate from enabled, because the open button appears only when this is true and
        /// the screen is hidden.
        /// </summary>
        public void SetOpenButtonActive(bool active)
        {
            openButtonActive = active;
            SetButtons();
        }

        private void Awake()
        {
            // Widget lookup has to come before SetButtons and before any Show or State call, since
            // these use the references it fills.
            Init(transform);
            SetButtons();
        }

        private void Init(Transform transform)
        {
            mapButton = transform.FindChildComponent<MapButton>("MapButtonContainer/MapButton");

            // Children of Labels and Markers are paired by index, so Markers needs at least as
            // many children as Labels.
            var labels = mapButton.transform.Find("Labels");
            var markers = mapButton.transform.Find("Markers");
            int lCount = labels.childCount;

            mapLabelTexts = new ITextMeshProUGUIAdapter[lCount];
            mapLabelMarkers = new GameObject[lCount];

            for (int i = 0; i < lCount; i++)
            {
                mapLabelTexts[i] = labels.GetChild(i).GetComponent<ITextMeshProUGUIAdapter>();
                mapLabelMarkers[i] = markers.GetChild(i).gameObject;
            }

            var timerRoot = transform.Find("Timer");

            timeLabel = timerRoot.FindChildComponent<ITextMeshProUGUIAdapter>("TimeLabel");
            timerLabel = timerRoot.FindChildComponent<ITextMeshProUGUIAdapter>("TimeCounter");
            timerLabel.Text = "";

            playersFoundCounterText = transform.FindChildComponent<ITextMeshProUGUIAdapter>("Slider/PlayersFoundCounter");
            playersFoundSlider = transform.FindChildComponent<Slider>("Slider");
            // The slider range equals the total player count, so the simulated count maps directly
            // onto it.
            playersFoundSlider.maxValue = Client.MonoBehaviours.Settings.Instance.totalPlayerCount;
            playersFoundSlider.value = 0;
            transform.FindChildComponent<ITextMeshProUGUIAdapter>("Slider/PlayersFoundText"); 

            // Clicks are only forwarded as events, and with no subscriber a click does nothing.
            openScreenButton.onClick.AddListener(() => OnOpenButtonClick?.Invoke());  
            startSearchingButton.onClick.AddListener(() => OnSearchButtonClick?.Invoke());
            cancelSearchingButton.onClick.AddListener(() => OnCancelSearchingClick?.Invoke());
            toCustomizationButton.onClick.AddListener(() => OnToCustomizationButtonClick?.Invoke());
        }

        private void PlayShowAnimations(AnimationInfo[] animationsInfo)
        {
            foreach (var animationInfo in animationsInfo)
                animationInfo.animation.Play(animationInfo.showAnimName);
        }

        private void PlayHideAnimations(AnimationInfo[] animationsInfo)
        {
            foreach (var animationInfo in animationsInfo)
                animationInfo.animation.Play(animationInfo.hideAnimName);
        }

        private void SetButtons()
        {
            // In MatchFound, neither the start button nor the cancel button is visible.
            openScreenButton.gameObject.SetActive(!enabled && openButtonActive);
            startSearchingButton.gameObject.SetActive(enabled && state == ScreenState.Idle);
            cancelSearchingButton.gameObject.SetActive(enabled && state == ScreenState.Searching);
        }
    }
}
