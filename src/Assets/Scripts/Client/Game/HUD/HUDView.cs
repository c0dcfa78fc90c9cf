/*
 * Builds and runs the in-match heads-up display. The constructor instantiates the game canvas, a
 * separate dialog canvas and a kill canvas from resources, finds their child widgets and creates
 * helper views that receive this object. Update is meant to run once per frame: it fades the whole
 * canvas in or out and ticks registered IUpdatable observers. When a local client exists, it also
 * ticks the helper views and refreshes health bars, kill counters, the aim reticle and the
 * safe-zone arrow. Timers are kept in fields as Time.time stamps or accumulated seconds. Other
 * code feeds data in through the Show methods, UpdateAimSettings and SetSafeZoneInfo.
 */
using System.Collections.Generic;
using System;
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using Client.Game.Items;
using Client.Game.Vehicle;
using Client.MonoBehaviours;
using Client.MonoBehaviours.ProgressBar;
using Client.MonoBehaviours.UI;
using Client.UI;
using Client.UI.Concealers;
using Client.UI.Concealers.Builders;
using Client.Game.HUD.WeaponSlots;
using Client.Game.HUD.MatchFinished;
using Client.Game.Map;
using Client.Game.Zone;

namespace Client.Game.HUD
{
    internal class HUDView : Client.UI.IObservable<IUpdatable>
    {
        /// <summary>
        /// Kinds of notification a caller can pass to ShowNotification.
        /// </summary>
        internal enum NotificationType
        {
            Default,
            Chest,
            FirstWeaponPickedUp,
            SecondWeaponPickedUp,
            GrenadePickedUp,
            MedkitPickedUp,
            MinePickedUp,
            EnemyDetected,
            ZoneDetected,
            ZoneMoved,
            ZoneMoveComplete,
            Airdrop
        }

        /// <summary>
        /// One builder is reused for several concealers; IsVisibleAtStart and TargetObject are
        /// changed between BuildConcealer calls, so each concealer takes whatever values are set at
        /// the moment it is built.
        /// </summary>
        private AlphaScaleConcealerBuilder alphaScaleConcealerBuilder;

        /// <summary>
        /// Stays true while the dialog's show or hide animation is still playing, so the main
        /// canvas remains disabled until the hide animation has finished.
        /// </summary>
        internal bool DialogIsVisible
        {
            get
            {
                return dialogIsVisible || dialogAnimation.isPlaying;
            }
        }
        /// <summary>
        /// Health bars cloned from the player's bar for enemies and turrets; entries are reused by
        /// index every frame and never removed, and surplus entries are only deactivated.
        /// </summary>
        private List<ProgressBar> progressbarsPool = new List<ProgressBar>();
        /// <summary>
        /// Markers for avatars the local avatar has marked, grown and hidden by index in the same
        /// way as progressbarsPool.
        /// </summary>
        private List<Transform> deathMarkerPool = new List<Transform>();
        /// <summary>
        /// Overlay faded out after the HUD is created; it is destroyed and set to null once fully
        /// transparent.
        /// </summary>
        private Image black;

        public readonly Minimap minimap;
        public readonly global::Client.Game.Map.Map map;
        public readonly PickUpLootViewManager pickUpView;
        public readonly GameManager gameManager;

        public readonly Scrollbar playerHPProgressBar;
        private readonly Scrollbar armorProgressBar;
        private readonly AlphaElement localPlayerMessageElement;
        private readonly Text playerMessage;

        private readonly ProgressBarBehaviour vehicleHPProgressBar;

        private readonly AirdropView airdropView;

        private readonly StealthImage stealthImage;
        public readonly PlayerZoneSchemеView zoneSchemeView;
        public readonly Canvas canvas;
        internal readonly CanvasGroup canvasGroup;

        private readonly PlayerDamagedIndicator damageIndicator;
        public readonly MatchFinishedScreen matchFinishedScreen;
        private readonly KneeStateEnemiesUI kneeStateEnemiesUI;
        private readonly PassiveSkills passiveSkills;

        internal readonly Transform zoneWorldMarker;
        private readonly NoiseMarkerView noiseMarkerView;
        /// <summary>
        /// Width of the Target image read at construction; the base size the recoil-scaled reticle
        /// never shrinks below.
        /// </summary>
        private float aimImageDefaultWidth;

        /// <summary>
        /// Set by UpdateAimSettings and applied on the next UpdateAim.
        /// </summary>
        private Vector3 aimPosition;
        private bool aimEnabled;
        private readonly Image aimImage;
        private readonly Image aimImage2;

        private readonly ObjectTrackerForUI trackerForHPBar;

        internal readonly WeaponSlots.WeaponSlots weaponSlots;
        internal readonly Consumables consumables;

        /// <summary>
        /// Kill count seen on the previous frame; a change bumps killsDiffValue, and the counter
        /// label itself is rewritten later by UpdateKillMessage.
        /// </summary>
        private int lastKillsAmount;
        /// <summary>
        /// Seconds the kills diff label stays on screen, counted from lastKillsDiffShowTime.
        /// </summary>
        private const float killsDiffShowTime = 3f;
        private readonly ITextMeshProUGUIAdapter killsCounterLabel;
        private readonly ITextMeshProUGUIAdapter playersLeftLabel;
        private readonly GameObject statsBg;
        private readonly Animator killsDiffAnimator;
        private readonly ITextMeshProUGUIAdapter killsDiffLabel;
        private readonly ITextMeshProUGUIAdapter playersDiffLabel;
        private const float playersDiffShowTime = 3f;
        public readonly Joystick moveJoystick;
        public readonly Joystick shootJoystick;
        public readonly SteerJoystick steerJoystick;
        public readonly ExtendedButton brakeButton;
        public readonly ExtendedButton throttleButton;
        public readonly ActivateButton activateButton;
        public readonly RespawnTimer respawnTimer;
        public readonly ConsumeProgress consumeProgress;
        internal readonly SettingsWindow settings;
        /// <summary>
        /// Ticked at the start of every Update in registration order, before the local client
        /// check, so they run even without a local client.
        /// </summary>
        private List<IUpdatable> observers = new List<IUpdatable>();
        /// <summary>
        /// Victim names waiting for the kill banner; UpdateKillMessage shows them one at a time for
        /// three seconds each.
        /// </summary>
        private readonly Queue<string> killMessageQueue = new Queue<string>();
        /// <summary>
        /// Seconds since the current banner started; starting above three makes a queued name
        /// appear on the next Update.
        /// </summary>
        private float killMessageLifeTime = 100f;

        private BuffView buffView;
        private Client.Game.Zone.ZoneInfo safeZoneInfo;

        /// <summary>
        /// Concealers built in the constructor; the first three start visible and the vehicle one
        /// starts hidden.
        /// </summary>
        private readonly IObjectConcealer joysticksConcealer;
        private readonly IObjectConcealer weaponsSlotConcealer;
        private readonly IObjectConcealer vehicleHPProgressbarConcealer;
        private readonly IObjectConcealer playerHPProgressbarConcealer;
        private readonly Animation notificationAnimation;
        private readonly Animation dialogAnimation;
        private bool dialogIsVisible = false;
        private readonly ITextMeshProUGUIAdapter notificationText;
        private readonly ITextMeshProUGUIAdapter dialogMessageText;
        private readonly ITextMeshProUGUIAdapter dialogButtonText;
        private readonly Image notificationImage;
        /// <summary>
        /// Time.time when the current notification was shown, or zero when no hide is pending.
        /// </summary>
        private float notificationCurrentShowTime = 0f;
        /// <summary>
        /// Seconds a notification stays before its hide animation; HideNotification sets it to
        /// zero.
        /// </summary>
        private float notificationShowTime;
        /// <summary>
        /// Time.time of the last ShowLocalPlayerMessage, or zero once that message has finished
        /// hiding.
        /// </summary>
        private float localPlayerMessageShowTime;
        internal readonly Image shotProgressImage;
        internal readonly RectTransform shotProgressImageRectTransform;
        internal readonly Image autoShotProgressImage;
        internal readonly RectTransform autoShotProgressImageRectTransform;
        private DisconnectWindow connectionWindow;
        public readonly Description description;
        private readonly GameObject killCanvasObject;
        private readonly Animator[] killMessageAnimators;
        private readonly ParticleSystem[] killMessageParticleSystems;
        private readonly ITextMeshProUGUIAdapter killMessageText;
        /// <summary>
        /// Captured before any animation and restored for each new banner, because the fade-out
        /// phase slides the text away from it.
        /// </summary>
        private readonly Vector3 killMessageTextOriginPos;
        /// <summary>
        /// Armed when a banner passes 2.5 seconds and consumed at the start of the next
        /// UpdateKillMessage to pulse the kill counter.
        /// </summary>
        private bool killMessageAnimatorPlay = false;

        /// <summary>
        /// True means hidden; the getter inverts the concealer's visibility, and the setter calls
        /// Hide or Show.
        /// </summary>
        private bool JoysticksHidden
        {
            get
            {
                return !joysticksConcealer.IsVisible;
            }
            set
            {
                if (value)
                {
                    joysticksConcealer.Hide();
                }
                else
                {
                    joysticksConcealer.Show();
                }
            }
        }

        /// <summary>
        /// Setting true hides the weapon slots and false shows them; the getter returns the
        /// concealer's IsVisible unchanged.
        /// </summary>
        private bool WeaponSlotsHidden
        {
            get
            {
                return weaponsSlotConcealer.IsVisible;
            }
            set
            {
                if (value)
                {
                    weaponsSlotConcealer.Hide();
                }
                else
                {
                    weaponsSlotConcealer.Show();
                }
            }
        }

        /// <summary>
        /// True means hidden; set each frame from the local avatar's state in
        /// UpdateLocalAvatarInfo.
        /// </summary>
        private bool PlayerHPProgressbarHidden
        {
            get
            {
                return !playerHPProgressbarConcealer.IsVisible;
            }
            set
            {
                if (value)
                {
                    playerHPProgressbarConcealer.Hide();
                }
                else
                {
                    playerHPProgressbarConcealer.Show();
                }
            }
        }

        /// <summary>
        /// True means hidden; UpdateVehicleProgressbar skips its work while this is true.
        /// </summary>
        private bool VehicleHPProgressbarHidden
        {
            get
            {
                return !vehicleHPProgressbarConcealer.IsVisible;
            }
            set
            {
                if (value)
                {
                    vehicleHPProgressbarConcealer.Hide();
                }
                else
                {
                    vehicleHPProgressbarConcealer.Show();
                }
            }
        }

        /// <summary>
        /// Counts of changes since the diff labels were last cleared; UpdateDiffLabels resets each
        /// to zero once its show time has passed.
        /// </summary>
        private int killsDiffValue = 0;
        private int playersDiffValue = 0;
        /// <summary>
        /// Time.time stamps that the diff label fades in UpdateDiffLabels measure from.
        /// </summary>
        private float lastKillsDiffShowTime = 0f;
        private float lastPlayersDiffShowTime = 0f;

        private readonly Image sprintButtonImage;
        private readonly Image sprintButtonChildImage;

        internal readonly PressableButton knifeButton;
        internal bool weaponAimMode = false;
        internal readonly SprintButton sprintButton;

        private readonly Image staminaImage;
        /// <summary>
        /// Blend from 0 (blue) to 1 (red) for the stamina fill; it moves toward red while stamina
        /// must be restored.
        /// </summary>
        private float staminaColorProgress = 0f;

        /// <summary>
        /// Last alive count written to the label; starting at zero makes any nonzero count update
        /// the label on the first check.
        /// </summary>
        private int lastAlivePlayersCount;

        /// <summary>
        /// Loads and instantiates all HUD prefabs once. The canvas starts transparent and
        /// non-interactive, and UpdateDisableGeneralCanvas fades it in once the local avatar is
        /// playable. Game mode is checked near the end to hide widgets for tutorial and
        /// balance-test modes.
        /// </summary>
        public HUDView(GameManager gameManager)
        {
            this.canvas = GameObject.Instantiate(Resources.Load<Canvas>("Prefabs/UI/HUD/GameCanvas")) as Canvas;
            this.canvasGroup = canvas.GetComponent<CanvasGroup>();
            this.canvasGroup.alpha = 0f;
            this.canvasGroup.interactable = false;

            canvas.transform.Find("FPSCounter").GetComponent<FPSCounter>().gameManager = gameManager;
            this.airdropView = new AirdropView(this);

            playerHPProgressBar = canvas.transform.FindChildComponent<Scrollbar>("HPProgressbar");
            playerHPProgressBar.size = 1f;
            // The armor bar is a child of the HP bar and starts hidden; UpdateLocalAvatarInfo
            // shows it while the avatar has armor above zero.
            armorProgressBar = playerHPProgressBar.transform.FindChildComponent<Scrollbar>("ArmorProgressbar");
            armorProgressBar.gameObject.SetActive(false);
            var localPlayerMessageElement = playerHPProgressBar.transform.Find("Message").gameObject;
            playerMessage = localPlayerMessageElement.GetComponent<Text>();
            this.localPlayerMessageElement = localPlayerMessageElement.GetComponent<AlphaElement>();

            vehicleHPProgressBar = canvas.transform.FindChildComponent<ProgressBarBehaviour>("CarHPProgressbar");
            vehicleHPProgressBar.SetFillerSizeAsPercentage(100f);

            this.stealthImage = new StealthImage(this);

            // The tracker gets the HP bar as its UI element and the configured offset; its world
            // target is assigned later in UpdateLocalAvatarInfo.
            trackerForHPBar = new ObjectTrackerForUI(canvas, Camera.main);
            trackerForHPBar.Offset = Settings.Instance.playerHpProgressbarOffset;
            trackerForHPBar.SetUITarget(playerHPProgressBar.transform as RectTransform);

            this.gameManager = gameManager;
            alphaScaleConcealerBuilder = new AlphaScaleConcealerBuilder(this);

            damageIndicator = new PlayerDamagedIndicator(this);
            this.pickUpView = new PickUpLootViewManager(this, alphaScaleConcealerBuilder);

            // Moves the HP bar to the end of the canvas children so it draws over earlier
            // siblings; enemy bars cloned later are inserted at its index, which keeps them
            // beneath it.
            playerHPProgressBar.transform.SetAsLastSibling();

            weaponSlots = new WeaponSlots.WeaponSlots(this);
            // The reload button on the weapon slots routes to OnReloadWeaponButton, which checks
            // the avatar state itself.
            weaponSlots.OnReloadButtonClick = OnReloadWeaponButton;

            moveJoystick = canvas.transform.FindChildComponent<Joystick>("Joysticks/Move");
            shootJoystick = canvas.transform.FindChildComponent<Joystick>("Joysticks/Look");
            steerJoystick = new SteerJoystick(this);
            brakeButton = canvas.transform.FindChildComponent<ExtendedButton>("BrakeButton");
            brakeButton.pressOnPointerEnter = true;
            throttleButton = canvas.transform.FindChildComponent<ExtendedButton>("ThrottleButton");
            throttleButton.pressOnPointerEnter = true;

            GameObject knifeButton = GameObject.Instantiate(Resources.Load<GameObject>("Prefabs/UI/HUD/KnifeButton"), canvas.transform, false);
            this.knifeButton = knifeButton.GetComponent<PressableButton>();

            GameObject sprintButton = GameObject.Instantiate(Resources.Load<GameObject>("Prefabs/UI/HUD/SprintButton"), canvas.transform, false);
            this.sprintButton = sprintButton.GetComponent<SprintButton>();

            sprintButtonImage = sprintButton.GetComponentInChildren<Image>();
            sprintButtonChildImage = sprintButton.transform.Find("Image").GetComponentInChildren<Image>();

            staminaImage = sprintButtonImage.transform.Find("Stamina").GetComponent<Image>();

            // Travel radius is the origin rect width scaled by Screen.width over the monitor's
            // resolution width, and the move stick takes a third of it. For example, width 200,
            // Screen.width 1280 and resolution 1920 give 133.3 for the look stick, about 44 for
            // the move stick, and a look dead zone of 20.
            moveJoystick.maxDistance = ((RectTransform)moveJoystick.transform.Find("Origin")).rect.width * Screen.width * 0.33f / Screen.currentResolution.width;
            shootJoystick.maxDistance = ((RectTransform)shootJoystick.transform.Find("Origin")).rect.width * Screen.width / Screen.currentResolution.width;
            shootJoystick.deadZone = shootJoystick.maxDistance * 0.15f;

            kneeStateEnemiesUI = new KneeStateEnemiesUI(canvas);

            activateButton = new ActivateButton(this);
            zoneSchemeView = new PlayerZoneSchemеView(gameManager.AvatarManager, canvas.transform, alphaScaleConcealerBuilder);
            respawnTimer = new RespawnTimer(this);

            statsBg = GameObject.Instantiate(Resources.Load<GameObject>("Prefabs/UI/HUD/StatsBg"), canvas.transform, false);

            killsCounterLabel = GameObject.Instantiate(Resources.Load<GameObject>(Client.UI.ResourcesInfo.killsCounterLabelPrefab), canvas.transform, false).GetComponent<ITextMeshProUGUIAdapter>();
            playersLeftLabel = GameObject.Instantiate(Resources.Load<GameObject>(Client.UI.ResourcesInfo.playersLeftLabel), canvas.transform, false).GetComponent<ITextMeshProUGUIAdapter>();

            killsDiffAnimator = killsCounterLabel.GameObject.GetComponent<Animator>();
            playersDiffLabel = playersLeftLabel.GameObject.transform.Find<ITextMeshProUGUIAdapter>("Diff");
            killsDiffLabel = killsCounterLabel.GameObject.transform.Find<ITextMeshProUGUIAdapter>("Diff");

            matchFinishedScreen = new MatchFinishedScreen();
            minimap = new global::Client.Game.Map.Minimap(this);

            // Moved last so the vignette draws over everything created before it.
            canvas.transform.Find("RedVignette").SetAsLastSibling();

            // The order matters here: joysticks, weapon slots and the HP bar are built visible,
            // then the flag is flipped so only the vehicle bar starts hidden.
            alphaScaleConcealerBuilder.IsVisibleAtStart = true;
            alphaScaleConcealerBuilder.TargetObject = canvas.transform.Find("Joysticks").gameObject;
            joysticksConcealer = alphaScaleConcealerBuilder.BuildConcealer();
            alphaScaleConcealerBuilder.TargetObject = weaponSlots.transform.gameObject;
            weaponsSlotConcealer = alphaScaleConcealerBuilder.BuildConcealer();
            alphaScaleConcealerBuilder.TargetObject = playerHPProgressBar.gameObject;
            playerHPProgressbarConcealer = alphaScaleConcealerBuilder.BuildConcealer();
            alphaScaleConcealerBuilder.IsVisibleAtStart = false;
            alphaScaleConcealerBuilder.TargetObject = vehicleHPProgressBar.gameObject;
            vehicleHPProgressbarConcealer = alphaScaleConcealerBuilder.BuildConcealer();

            Description descriptionPref = Resources.Load<Description>("Prefabs/UI/HUD/Description");
            description = GameObject.Instantiate(descriptionPref, canvas.transform);

            consumables = new Consumables(this);
            consumeProgress = new ConsumeProgress(this);


            aimImage = canvas.transform.FindChildComponent<Image>("Target");
            aimImageDefaultWidth = aimImage.rectTransform.rect.width;
            aimImage2 = canvas.transform.FindChildComponent<Image>("Target2");


            connectionWindow = canvas.transform.FindChildComponent<DisconnectWindow>("ConnectionWindow");


            buffView = canvas.transform.FindChildComponent<BuffView>("BuffView");
            buffView.gameManager = gameManager;


            GameObject notificationPref = Resources.Load<GameObject>("Prefabs/UI/HUD/Notification");
            notificationAnimation = GameObject.Instantiate(notificationPref, canvas.transform, false).GetComponent<Animation>();

            notificationText = notificationAnimation.transform.Find<ITextMeshProUGUIAdapter>("Text");
            notificationImage = notificationAnimation.transform.Find<Image>("Mask/Image");

            // The dialog has its own canvas, so fading canvasGroup does not hide it while it is
            // shown.
            var dlgObj = GameObject.Instantiate(Resources.Load<GameObject>("Prefabs/UI/HUD/DialogCanvas"));
            dialogAnimation = dlgObj.GetComponentInChildren<Animation>();

            dialogMessageText = dlgObj.transform.Find<ITextMeshProUGUIAdapter>("Dialog/Message");
            dialogButtonText = dlgObj.transform.Find<ITextMeshProUGUIAdapter>("Dialog/Button/Text");

            var myButtonDLG = dlgObj.transform.Find<Button>("Dialog/Button");
            // Closing starts the hide animation and clears the flag; DialogIsVisible still reports
            // true until that animation stops.
            myButtonDLG.onClick.AddListener(() =>
            {
                dialogAnimation.Play("DialogHide");
                dialogIsVisible = false;
            });

            // Dialog button is only available in the tutorial
            if (gameManager.gameMode != GameManager.GameMode.Tutorial)
                myButtonDLG.gameObject.SetActive(false);

            // The kill banner uses a separate canvas that stays inactive until UpdateKillMessage
            // dequeues a name.
            Canvas killCanvas = GameObject.Instantiate(Resources.Load<Canvas>("Prefabs/UI/HUD/KillCanvas"));
            killCanvasObject = killCanvas.gameObject;
            killMessageAnimators = killCanvasObject.GetComponentsInChildren<Animator>();
            killMessageParticleSystems = killCanvasObject.GetComponentsInChildren<ParticleSystem>();
            killMessageText = killCanvas.transform.Find<ITextMeshProUGUIAdapter>("Message");
            killMessageTextOriginPos = killMessageText.GameObject.transform.localPosition;
            killCanvasObject.SetActive(false);

            map = new global::Client.Game.Map.Map(this);

            connectionWindow.transform.SetAsLastSibling();
            // The cast yields null when the game manager is not a MultiplayerGameManager.
            connectionWindow.multiplayerGameManager = this.gameManager as MultiplayerGameManager;

            settings = new SettingsWindow(this);


            // The tutorial strips the minimap, counters, FPS counter, settings button, weapon
            // slots and move joystick; balance test strips only the first three.
            if (gameManager.gameMode == GameManager.GameMode.Tutorial)
            {
                this.minimap.Disable();
                this.killsCounterLabel.Enabled = this.playersLeftLabel.Enabled = false;
                canvas.transform.Find("FPSCounter").gameObject.SetActive(false);

                this.settings.settingsButtonObject.SetActive(false);
                this.weaponSlots.SetVisible(false);

                this.moveJoystick.gameObject.SetActive(false);
            }
            if (gameManager.gameMode == GameManager.GameMode.BalanceTest)
            {
                this.minimap.Disable();
                this.killsCounterLabel.Enabled = this.playersLeftLabel.Enabled = false;
                canvas.transform.Find("FPSCounter").gameObject.SetActive(false);
            }

            zoneWorldMarker = GameObject.Instantiate(Resources.Load<GameObject>("Prefabs/ZoneWorldMarker")).transform;
            zoneWorldMarker.gameObject.SetActive(false);

            // Two separate instances of the same prefab, both disabled here; they are exposed as
            // internal fields together with their rect transforms.
            shotProgressImage = GameObject.Instantiate(Resources.Load<GameObject>("Prefabs/UI/HUD/ShotProgressImage"), canvas.transform, false).GetComponent<Image>();
            shotProgressImage.enabled = false;
            shotProgressImageRectTransform = shotProgressImage.transform as RectTransform;


            autoShotProgressImage = GameObject.Instantiate(Resources.Load<GameObject>("Prefabs/UI/HUD/ShotProgressImage"), canvas.transform, false).GetComponent<Image>();
            autoShotProgressImage.enabled = false;
            autoShotProgressImageRectTransform = autoShotProgressImage.transform as RectTransform;
            
            noiseMarkerView = new NoiseMarkerView(gameManager);

            // Created near the end of the canvas children so it draws over most of the HUD; Update
            // fades it out and destroys it.
            black = GameObject.Instantiate(Resources.Load<GameObject>("Prefabs/UI/HUD/Black"), canvas.transform, false).GetComponent<Image>();
            passiveSkills = new PassiveSkills(canvas.transform);
        }

        /// <summary>
        /// Duplicates are ignored, so each observer is ticked at most once per frame.
        /// </summary>
        public void AddObserver(IUpdatable observer)
        {
            if (observers.Contains(observer))
            {
                return;
            }

            observers.Add(observer);
        }

        public void RemoveObserver(IUpdatable observer)
        {
            // Removing an observer that is not registered does nothing.
            observers.Remove(observer);
        }

        /// <summary>
        /// Per-frame driver. The canvas fade, stamina widgets, startup overlay and observers run
        /// first. It then returns early if there is no local client; otherwise it ticks the helper
        /// views, counters, banner, aim, notification timers and zone arrow.
        /// </summary>
        public void Update()
        {
            // F6 queues a sample kill banner; P loads the main menu and returns before anything
            // else updates this frame.
            if (Input.GetKeyDown(KeyCode.F6))
            {
                ShowKillMessage("Killed player");
            }
            if (Input.GetKeyDown(KeyCode.P))
            {
                Main.LoadMainMenu();
                return;
            }

            // local is null until an avatar exists; the canvas fade still runs and the
            // avatar-dependent blocks check it.
            AvatarController local = gameManager.AvatarManager.LocalAvatar;
            UpdateDisableGeneralCanvas(local);

            if (local != null)
            {
                // A negative PeekItem result means no primary weapon, so aim mode is dropped and
                // the shoot joystick stays hidden.
                if (local.Equipment.PeekItem(EquipmentSlotType.PrimaryWeapon) < 0)
                {
                    weaponAimMode = false;
                }
                // Rises 7 per second while restore is required and falls 10 per second otherwise,
                // clamped to 0..1; from 0 it reaches full red after about 0.14 seconds.
                if (!local.requiredStaminaRestore)
                {
                    staminaColorProgress -= Time.deltaTime * 10;
                    if (staminaColorProgress < 0)
                    {
                        staminaColorProgress = 0;
                    }
                }
                else
                {
                    staminaColorProgress += Time.deltaTime * 7;
                    if (staminaColorProgress > 1)
                    {
                        staminaColorProgress = 1;
                    }
                }

                Color32 a = new Color32(62, 167, 255, 170);
                Color32 b = new Color32(255, 60, 60, 170);
                staminaImage.color = Color.Lerp(a, b, staminaColorProgress);
                // Stamina is used directly as the fill fraction, so a 0..1 range gives an
                // empty-to-full bar.
                staminaImage.fillAmount = local.stamina / 1f;

                // Gray marks sprint as unavailable; cyan shows active sprinting on foot.
                if (local.requiredStaminaRestore || local.CurrentState != AvatarController.State.Foot)
                {
                    sprintButtonImage.color = Color.gray;
                    sprintButtonChildImage.color = Color.gray;
                }
                else
                {
                    sprintButtonImage.color = local.IsSprint ? Color.cyan : Color.white;
                    sprintButtonChildImage.color = Color.white;
                }
            }

            // Alpha drops by the frame time capped at 0.05, so a long frame cannot skip the fade;
            // from alpha 1 this takes at least 20 frames. The object is then destroyed and the
            // field cleared, so this block stops running.
            if (black != null)
            {
                Color c = black.color;
                float t = Time.deltaTime;
                const float maxTime = 0.05f;
                if (t > maxTime)
                {
                    t = maxTime;
                }
                c.a -= t;
                if (c.a <= 0)
                {
                    GameObject.Destroy(black.gameObject);
                    black = null;
                }
                else
                {
                    black.color = c;
                }
            }

            // A null entry is removed and i is stepped back, so the element that shifts into slot
            // i is not skipped.
            for (int i = 0; i < observers.Count; i++)
            {
                if (observers[i] == null)
                {
                    Debug.LogWarning("Observer == null, removing it from the list...");
                    observers.RemoveAt(i--);
                    continue;
                }
                observers[i].Update();
            }

            // Without local client info, everything below is left as last drawn for this frame.
            var local2 = gameManager.LocalClient;
            if (local2 == null)
            {
                return;
            }

            pickUpView.Update();
            steerJoystick.Update();
            damageIndicator.Update();
            respawnTimer.Update();
            minimap.Update();
            map.Update();
            trackerForHPBar.Update();
            stealthImage.Update();
            consumeProgress.Update();
            consumables.Update();

            // Kill changes are recorded here; the counter label text is rewritten only when
            // UpdateKillMessage fires its pulse.
            UpdateLocalPlayerInfo(local2);
            UpdateLocalAvatarInfo(local);
            UpdatePlayersLeftLabel();
            UpdateDiffLabels();
            UpdateEnemiesProgressbars();
            UpdateKillMessage();
            kneeStateEnemiesUI.Update(gameManager.AvatarManager.LocalAvatar, gameManager.AvatarManager.avatars);

            passiveSkills.SetSkills(local2.passiveSkillSet);

            matchFinishedScreen.Update();

            airdropView.Update();

            settings.Update();

            // Weapon slots need an avatar, while UpdateAim handles a null avatar itself.
            if (local != null)
            {
                weaponSlots.Update(local);
            }

            UpdateAim(local);

            // The hide waits for both the elapsed time and the end of the show animation, and a
            // zero stamp disables the check. After HideNotification, showTime is zero, so the hide
            // starts on the first frame the animation is idle.
            if (notificationCurrentShowTime > 0 && Time.time - notificationCurrentShowTime > notificationShowTime && !notificationAnimation.isPlaying)
            {
                notificationAnimation.Play("NotificationHide");
                notificationCurrentShowTime = 0;
            }


            // After three seconds, Hide is called every frame until IsHidden reports true; only
            // then is the stamp cleared.
            if (localPlayerMessageShowTime > 0f && Time.time - localPlayerMessageShowTime > 3f)
            {
                localPlayerMessageElement.Hide();
                if (localPlayerMessageElement.IsHidden)
                {
                    localPlayerMessageShowTime = 0;

                }
            }

            // The zone arrow works on a flat offset: the next zone's 2D center maps to world x and
            // z plus MapOffset. Squared values are compared, so radius 100 and distance 120 give
            // 14400 against 10000 and the arrow shows. It relies on SetSafeZoneInfo having
            // supplied the zone.
            if (gameManager.gameMode != GameManager.GameMode.Tutorial && local != null)
            {
                Vector3 pos = local.character.transform.position;
                pos.y = 0;

                Vector3 delta = new Vector3(safeZoneInfo.nextZone.center.x, 0, safeZoneInfo.nextZone.center.y) + gameManager.MapOffset - pos;
                delta.y = 0;
                if (delta.sqrMagnitude < safeZoneInfo.nextZone.radius * safeZoneInfo.nextZone.radius)
                {
                    if (zoneWorldMarker.gameObject.activeSelf)
                    {
                        zoneWorldMarker.gameObject.SetActive(false);
                    }
                }
                else
                {
                    if (!zoneWorldMarker.gameObject.activeSelf)
                    {
                        zoneWorldMarker.gameObject.SetActive(true);
                    }

                    delta.Normalize();
                    
                    // Yaw from x and z points the marker toward the zone; an offset of (1,0,0)
                    // gives 90 degrees.
                    float angle = Mathf.Atan2(delta.x, delta.z) * Mathf.Rad2Deg;
                    zoneWorldMarker.transform.position = local.character.transform.position;
                    zoneWorldMarker.transform.rotation = Quaternion.Euler(0, angle, 0);
                }

                noiseMarkerView.Update();
            }
        }

        /// <summary>
        /// Stores the zone data that Update reads each frame for the zone arrow.
        /// </summary>
        internal void SetSafeZoneInfo(ZoneInfo safeZoneInfo)
        {
            this.safeZoneInfo = safeZoneInfo;
        }

        /// <summary>
        /// Restarts the three-second timer checked in Update, so calling again while shown extends
        /// the display with the new text.
        /// </summary>
        internal void ShowLocalPlayerMessage(string text)
        {
            localPlayerMessageShowTime = Time.time;
            localPlayerMessageElement.Show();
            playerMessage.text = text;
        }

        /// <summary>
        /// The canvas is disabled while a dialog shows, without an avatar, while dead or
        /// parachuting, or on the match-finished screen. Interactable switches at once, but alpha
        /// moves 2 per second, so a full fade takes 0.5 seconds. For example, alpha 0.8 with a 0.1
        /// second frame drops to 0.6. The move joystick is reset every disabled frame.
        /// </summary>
        private void UpdateDisableGeneralCanvas(AvatarController localAvatar)
        {
            bool needDisable = DialogIsVisible || localAvatar == null ||
                localAvatar.CurrentState == AvatarController.State.Dead ||
                localAvatar.CurrentState == AvatarController.State.Parachute || matchFinishedScreen.IsVisible;
            canvasGroup.interactable = !needDisable;

            float alpha = canvasGroup.alpha;
            alpha = Mathf.Clamp01(alpha + (needDisable ? -Time.deltaTime * 2 : Time.deltaTime * 2));

            canvasGroup.alpha = alpha;
            weaponSlots.canvasGroup.alpha = alpha;

            if (needDisable)
            {
                moveJoystick.Reset(true);
                consumables.Hide();
            }
            else
            {
                consumables.Show();
            }
        }

        /// <summary>
        /// Records the show time so Update can start the hide after showTime seconds; a new call
        /// restarts that timer.
        /// </summary>
        internal void ShowNotification(NotificationType type, string text, float showTime = 5f)
        {
            notificationCurrentShowTime = Time.time;
            notificationShowTime = showTime;
            notificationAnimation.Play("NotificationShow");
            notificationText.Text = text;
        }

        /// <summary>
        /// Setting the flag makes UpdateDisableGeneralCanvas fade out and lock the main canvas
        /// until the dialog button is pressed.
        /// </summary>
        internal void ShowDialog(string messageText, string buttonText)
        {
            dialogAnimation.Play("DialogShow");
            dialogMessageText.Text = messageText;
            dialogButtonText.Text = buttonText;
            dialogIsVisible = true;
        }

        /// <summary>
        /// Only zeroes the duration; the hide itself happens in Update, and only if a notification
        /// is pending.
        /// </summary>
        internal void HideNotification()
        {
            notificationShowTime = 0;
        }

        /// <summary>
        /// Rewrites the label only when the count changes; each change adds one to
        /// playersDiffValue, whatever the size of the drop.
        /// </summary>
        private void UpdatePlayersLeftLabel()
        {

            if (lastAlivePlayersCount != gameManager.alivePlayersCount)
            {
                lastAlivePlayersCount = gameManager.alivePlayersCount;
                playersDiffValue++;
                this.playersLeftLabel.Text = gameManager.alivePlayersCount.ToString();
            }
        }

        /// <summary>
        /// Each label pulses its font size 44 to 55 and back over the first 0.5 seconds via sine,
        /// holds full alpha until 2.5 seconds and fades out by 3. After that it is disabled and its
        /// counter reset. For example, 0.25 seconds gives size 55, and 2.75 seconds gives alpha
        /// 0.5.
        /// </summary>
        private void UpdateDiffLabels()
        {
            float timeDelta = Time.time - lastKillsDiffShowTime;
            if (timeDelta > killsDiffShowTime)
            {
                killsDiffLabel.Enabled = false;
                killsDiffValue = 0;
            }
            else
            {
                float animTime = Mathf.Min(timeDelta, 0.5f) / 0.5f;
                killsDiffLabel.FontSize = Mathf.Lerp(44, 55, Mathf.Sin(animTime * Mathf.PI));

                Color c = killsDiffLabel.Color;
                c.a = 1 - Mathf.InverseLerp(2.5f, 3f, timeDelta);
                killsDiffLabel.Color = c;
            }

            timeDelta = Time.time - lastPlayersDiffShowTime;
            if (timeDelta > playersDiffShowTime)
            {
                playersDiffLabel.Enabled = false;
                playersDiffValue = 0;
            }
            else
            {
                float animTime = Mathf.Min(timeDelta, 0.5f) / 0.5f;
                playersDiffLabel.FontSize = Mathf.Lerp(44, 55, Mathf.Sin(animTime * Mathf.PI));

                Color c = playersDiffLabel.Color;
                c.a = 1 - Mathf.InverseLerp(2.5f, 3f, timeDelta);
                playersDiffLabel.Color = c;
            }
        }

        /// <summary>
        /// Only stores the values; UpdateAim applies them. UpdateAim also clears aimEnabled
        /// whenever the avatar is not on foot with a shoot weapon.
        /// </summary>
        public void UpdateAimSettings(Vector3 aimPos, bool isEnabled)
        {
            aimEnabled = isEnabled;
            aimPosition = aimPos;
        }

        /// <summary>
        /// A null player counts as zero kills. Each change counts as one diff however many kills
        /// were added in between.
        /// </summary>
        private void UpdateLocalPlayerInfo(PlayerInfo playerInfo)
        {
            int kills = 0;
            if (playerInfo != null)
            {
                kills = playerInfo.kills;
            }

            if (lastKillsAmount != kills)
            {
                killsDiffValue++;
                lastKillsAmount = kills;
            }
        }

        /// <summary>
        /// Banner timeline per name: hidden at scale 5 until 0.4 seconds; it then fades in and
        /// shrinks to 1 by 0.7 seconds (0.55 seconds gives alpha 0.5, scale 3). It holds until 2.7
        /// seconds, arming the counter pulse when crossing 2.5. It fades out and slides away by 3,
        /// when the next name starts or the canvas is deactivated.
        /// </summary>
        private void UpdateKillMessage()
        {
            // The previous value lets the crossing of 2.5 seconds be detected on exactly one
            // frame.
            float lastKillMessageLifeTime = killMessageLifeTime;

            killMessageLifeTime += Time.deltaTime;

            // The pulse triggers the counter animator and raises its speed by 10% each time,
            // compounding to 1.1, 1.21, 1.331 and so on. It writes the count with two leading
            // spaces below ten and sets the label alpha to zero.
            if (killMessageAnimatorPlay)
            {
                killMessageAnimatorPlay = false;
                killsDiffAnimator.SetTrigger("Play");
                killsDiffAnimator.speed *= 1.1f;
                if (lastKillsAmount < 10)
                {
                    killsCounterLabel.Text = "  " + lastKillsAmount;
                }
                else
                {
                    killsCounterLabel.Text = lastKillsAmount.ToString();
                }
                Color color = killsCounterLabel.Color;
                color.a = 0;
                killsCounterLabel.Color = color;
            }

            // With an empty queue, it returns early with the canvas off; lifetime keeps growing,
            // so the next queued name appears at once.
            if (killMessageLifeTime >= 3f)
            {
                if (killMessageQueue.Count == 0)
                {
                    killCanvasObject.SetActive(false);
                    return;
                }

                killMessageAnimatorPlay = false;
                killMessageLifeTime = 0f;
                killMessageText.Text = LocalizationManager.GetFormat("kill_message", killMessageQueue.Dequeue());
                killMessageText.GameObject.transform.localPosition = killMessageTextOriginPos;
                killCanvasObject.SetActive(true);
                foreach (Animator animator in killMessageAnimators)
                {
                    animator.SetTrigger("Start");
                }

                foreach (ParticleSystem particleSystem in killMessageParticleSystems)
                {
                    particleSystem.Play();
                }
            }

            // Each phase returns so later phases cannot override the alpha and scale set here.
            if (killMessageLifeTime <= 0.7f)
            {
                Color color = killMessageText.Color;
                float alpha = Mathf.Max(killMessageLifeTime - 0.4f, 0f);
                alpha = alpha / (0.7f - 0.4f);
                color.a = alpha;
                killMessageText.Color = color;
                float scale = Mathf.Lerp(5, 1, color.a);
                killMessageText.GameObject.transform.localScale = new Vector3(scale, scale, scale);
                return;
            }

            if (killMessageLifeTime <= 2.7f)
            {
                Color color = killMessageText.Color;
                color.a = 1f;
                killMessageText.Color = color;
                killMessageText.GameObject.transform.localScale = Vector3.one;
                if (killMessageLifeTime > 2.5f && lastKillMessageLifeTime <= 2.5f)
                {
                    killMessageAnimatorPlay = true;
                }
                return;
            }
            else
            {
                Color color = killMessageText.Color;
                // InverseLerp gives 0 at 2.7 and 1 at 3 seconds; 2.85 gives alpha 0.5 and the text
                // halfway to the offset of (450, 150).
                color.a = 1 - Mathf.InverseLerp(2.7f, 3f, killMessageLifeTime);
                killMessageText.Color = color;
                killMessageText.GameObject.transform.localScale = Vector3.one;
                killMessageText.GameObject.transform.localPosition = Vector3.Lerp(killMessageTextOriginPos, killMessageTextOriginPos + new Vector3(450, 150, 0), 1 - color.a);
            }
        }

        /// <summary>
        /// Only enqueues; UpdateKillMessage paces the display at three seconds per name.
        /// </summary>
        internal void ShowKillMessage(string victimName)
        {
            killMessageQueue.Enqueue(victimName);
        }

        /// <summary>
        /// Chooses the control layout for the local avatar's state, toggles weapon slots,
        /// consumables and passive skills, and sizes the HP, armor and vehicle bars.
        /// </summary>
        private void UpdateLocalAvatarInfo(AvatarController localAvatar)
        {
            if (localAvatar == null)
            {
                return;
            }

            // The current target is compared against the character transform, while the head is
            // what gets assigned.
            if (trackerForHPBar.Target != localAvatar.character.transform)
            {
                trackerForHPBar.Target = localAvatar.character.head;
            }

            if (gameManager.gameMode != GameManager.GameMode.Tutorial)
            {
                // Steering controls appear and the foot joysticks hide only on the frame the
                // steering concealer is not yet visible, so this runs once per vehicle entry.
                if (localAvatar.CurrentState == AvatarController.State.InVehicle)
                {
                    if (!steerJoystick.concealer.IsVisible)
                    {
                        steerJoystick.concealer.Show();
                        brakeButton.gameObject.SetActive(true);
                        throttleButton.gameObject.SetActive(true);
                        moveJoystick.gameObject.SetActive(false);
                        shootJoystick.gameObject.SetActive(false);
                    }
                }
                else
                {
                    // Knee and Finishing both disable the shoot joystick and roll. Only Finishing
                    // hides the move joystick and stats background, and in singleplayer the
                    // minimap.
                    bool isSpecialState = localAvatar.CurrentState == AvatarController.State.Knee || localAvatar.CurrentState == AvatarController.State.Finishing;
                    bool isExecute = localAvatar.CurrentState == AvatarController.State.Finishing;

                    if (steerJoystick.concealer.IsVisible)
                    {
                        steerJoystick.concealer.Hide();
                        brakeButton.gameObject.SetActive(false);
                        throttleButton.gameObject.SetActive(false);
                    }

                    shootJoystick.gameObject.SetActive(!isSpecialState && weaponAimMode && localAvatar.Equipment.PeekItem(EquipmentSlotType.PrimaryWeapon) >= 0);
                    consumables.SetRollButtonEnabled(!isSpecialState);

                    // True only when the active state disagrees with the one wanted, so toggling
                    // happens once per change; a synthetic pointer-up first releases any held
                    // touch.
                    if (moveJoystick.gameObject.activeSelf == isExecute)
                    {
                        moveJoystick.OnPointerUp(new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current));
                        moveJoystick.gameObject.SetActive(!isExecute);
                    }

                    if (statsBg.gameObject.activeSelf == isExecute)
                    {

                        statsBg.gameObject.SetActive(!isExecute);
                        if (gameManager.gameMode == GameManager.GameMode.Singleplayer)
                        {
                            if (isExecute)
                            {
                                minimap.Disable();
                            }
                            else
                            {
                                minimap.Enable();
                            }
                        }
                    }

                    // The zone scheme follows zone 0 and is shown only in the two BlueRed states,
                    // never during Finishing.
                    ZoneState zoneState = gameManager.ZoneInfoProcessor.GetZoneInfo(0).state;
                    zoneSchemeView.Enabled = !isExecute && (zoneState == ZoneState.BlueRedStatic || zoneState == ZoneState.BlueRedDynamic);
                }
            }
            else
            {
                // In the tutorial, only the shoot joystick is managed, following aim mode and
                // weapon presence.
                shootJoystick.gameObject.SetActive(weaponAimMode && localAvatar.Equipment.PeekItem(EquipmentSlotType.PrimaryWeapon) >= 0);
            }

            // && binds before ||, so this is true when the avatar is in none of Foot,
            // UsingConsumable, Stunned, Dash or Gush, or when the map is open. The value hides the
            // slots through WeaponSlotsHidden and hides consumables and passive skills. For
            // example, on foot with the map closed it is false, so all three show.
            bool showSlots = WeaponSlotsHidden = localAvatar.CurrentState != AvatarController.State.Foot && localAvatar.CurrentState != AvatarController.State.UsingConsumable &&
                localAvatar.CurrentState != AvatarController.State.Stunned && localAvatar.CurrentState != AvatarController.State.Dash && localAvatar.CurrentState != AvatarController.State.Gush || map.Enabled;

            if (showSlots || map.Enabled)
            {
                consumables.Hide();
            }
            else
            {
                consumables.Show();
            }

            // The HP bar hides while Dead or Finishing; the vehicle bar shows only InVehicle, and
            // UpdateVehicleProgressbar relies on that being set first.
            PlayerHPProgressbarHidden = localAvatar.CurrentState == AvatarController.State.Dead || localAvatar.CurrentState == AvatarController.State.Finishing;
            VehicleHPProgressbarHidden = localAvatar.CurrentState != AvatarController.State.InVehicle;

            UpdateVehicleProgressbar(localAvatar);

            playerHPProgressBar.size = localAvatar.HealthRelative;
            armorProgressBar.size = localAvatar.ArmorRelative;

            damageIndicator.Update(localAvatar);

            // The armor bar shows only while armor is above zero.
            armorProgressBar.gameObject.SetActive(localAvatar.Armor > 0);

            passiveSkills.Enabled = !showSlots;
        }

        /// <summary>
        /// The float cast makes the division fractional; health 30 of 120 gives 25 percent.
        /// </summary>
        private void UpdateVehicleProgressbar(AvatarController localAvatar)
        {
            if (VehicleHPProgressbarHidden)
            {
                return;
            }

            // If no vehicle is found, the bar keeps its last value.
            Client.Game.Vehicle.Vehicle vehicle = gameManager.VehicleManager.GetVehicle(localAvatar.VehicleId);
            if (vehicle != null)
            {
                vehicleHPProgressBar.SetFillerSizeAsPercentage((float)vehicle.health / vehicle.MaxHealth * 100f);
            }
        }

        /// <summary>
        /// The visible reticle is aimImage2. aimImage has its alpha forced to zero each frame but
        /// is still positioned and sized. The shared alpha fades in at 4 per second (0.25 seconds)
        /// and out at 0.5 per second (2 seconds).
        /// </summary>
        private void UpdateAim(AvatarController localAvatar)
        {
            // Taking the maximum of both images recovers the stored alpha, since aimImage is
            // zeroed every frame.
            float a = Mathf.Max(aimImage.color.a, aimImage2.color.a);

            if (aimEnabled)
            {
                a += Time.deltaTime * 4;
            }
            else
            {
                a -= Time.deltaTime * 0.5f;
            }

            a = Mathf.Clamp01(a);

            aimImage.color = new Color(aimImage.color.r, aimImage.color.g, aimImage.color.b, 0);
            aimImage2.color = new Color(aimImage.color.r, aimImage.color.g, aimImage.color.b, a);
            aimImage.transform.position = aimPosition;
            aimImage2.transform.position = aimPosition;

            if (localAvatar != null)
            {
                // Width grows with recoil only once recoil times 0.5 exceeds 1. With a default of
                // 40, recoil 3 gives 60 and recoil 1 stays at 40, while aimImage2 keeps a height
                // of 1.3 times the default.
                float recoilScale = Mathf.Max(aimImageDefaultWidth, localAvatar.recoilController.Recoil * aimImageDefaultWidth * 0.5f);
                if (aimImage.rectTransform.rect.width != recoilScale)
                {
                    aimImage.rectTransform.sizeDelta = new Vector2(recoilScale, recoilScale);
                }

                aimImage2.rectTransform.sizeDelta = new Vector2(recoilScale, aimImageDefaultWidth * 1.3f);

                // Aim switches off when not on foot or not holding a shoot weapon, and stays off
                // until UpdateAimSettings enables it again.
                if (localAvatar.CurrentState != AvatarController.State.Foot || localAvatar.CurWeaponType != AvatarController.WeaponType.Shoot)
                {
                    aimEnabled = false;
                }
            }
        }

        /// <summary>
        /// Reloads only on foot with a primary weapon equipped, and only when the inventory holds
        /// more than one of the weapon's base item; a count of 1 does nothing.
        /// </summary>
        private void OnReloadWeaponButton()
        {
            var localAvatar = gameManager.AvatarManager.LocalAvatar;
            if (localAvatar == null || localAvatar.CurrentState != AvatarController.State.Foot)
            {
                return;
            }
            var itemSlot = localAvatar.Equipment.PeekItem(EquipmentSlotType.PrimaryWeapon);
            if (itemSlot >= 0)
            {
                // The value from PeekItem is used as the index into the item settings list.
                var itemId = Settings.Instance.itemSettings.Items[itemSlot].baseItem;
                if (localAvatar.Inventory.ContainsKey(itemId) && localAvatar.Inventory[itemId] > 1)
                {
                    localAvatar.ReloadWeapon();
                }
            }
        }

        /// <summary>
        /// Bars are handed out by one running index, avatars first and then turret mines visible in
        /// fog; death markers use a separate index. Avatars are skipped if local, off camera, dead,
        /// finishing or kneeling. Pool entries past the used counts are deactivated at the end.
        /// </summary>
        private void UpdateEnemiesProgressbars()
        {
            int progressbarsUsed = 0;
            int deathMarkersUsed = 0;
            for (int i = 0; i < gameManager.AvatarManager.avatars.Count; ++i)
            {
                AvatarController avatar = gameManager.AvatarManager.avatars[i];
                if (avatar.isLocalAvatar || !avatar.character.IsVisibleForCameras
                    || avatar.CurrentState == AvatarController.State.Dead
                    || avatar.CurrentState == AvatarController.State.Finishing
                    || avatar.CurrentState == AvatarController.State.Knee)
                {
                    continue;
                }
                // The post-increment means this avatar gets the bar at the count of bars used
                // before it.
                ProgressBar pb = GetHPProgressbar(progressbarsUsed++);
                if (!pb.scrollbar.gameObject.activeSelf)
                {
                    pb.scrollbar.gameObject.SetActive(true);
                }

                pb.scrollbar.size = avatar.HealthRelative;
                pb.image.color = Color.red;

                // Screen pixels divided by the canvas scale factor give canvas units, then the
                // same offset as the player bar is applied.
                Vector3 position = Camera.main.WorldToScreenPoint(avatar.character.head.position) / canvas.scaleFactor;
                ((RectTransform)pb.scrollbar.transform).anchoredPosition = new Vector2(position.x, position.y) + Settings.Instance.playerHpProgressbarOffset;

                // Markers are placed only for avatars that passed the filter above and are in the
                // local avatar's marked set.
                if (gameManager.AvatarManager.LocalAvatar != null && gameManager.AvatarManager.LocalAvatar.markedAvatars.Contains(avatar.id))
                {
                    Transform marker = GetDeathMarker(deathMarkersUsed++);
                    ((RectTransform)marker).anchoredPosition = new Vector2(position.x, position.y) + Settings.Instance.deathMarkerOffset;
                }
            }
            for (int i = 0; i < gameManager.mineManager.mines.Count; ++i)
            {
                MineManager.Mine mine = gameManager.mineManager.mines[i];
                if (mine.state != MineManager.MineState.Turret || !mine.visibleInFog)
                {
                    continue;
                }
                ProgressBar pb = GetHPProgressbar(progressbarsUsed++);

                // Turrets owned by the local avatar get green bars; all others get red.
                if (mine.peer == gameManager.AvatarManager.LocalAvatarId)
                {
                    pb.image.color = Color.green;
                }
                else
                {
                    pb.image.color = Color.red;
                }

                if (!pb.scrollbar.gameObject.activeSelf)
                {
                    pb.scrollbar.gameObject.SetActive(true);
                }

                // Health is divided by 50, so 25 health fills half the bar.
                pb.scrollbar.size = mine.health / 50f;

                Vector3 position = Camera.main.WorldToScreenPoint(mine.transform.position + new Vector3(0, 1, 0)) / canvas.scaleFactor;
                ((RectTransform)pb.scrollbar.transform).anchoredPosition = new Vector2(position.x, position.y) + Settings.Instance.playerHpProgressbarOffset;
            }

            // Bars left over from a previous frame with more targets are hidden here.
            for (int i = progressbarsUsed; i < progressbarsPool.Count; ++i)
            {
                if (progressbarsPool[i].scrollbar.gameObject.activeSelf)
                {
                    progressbarsPool[i].scrollbar.gameObject.SetActive(false);
                }
            }

            for (int i = deathMarkersUsed; i < deathMarkerPool.Count; ++i)
            {
                if (deathMarkerPool[i].gameObject.activeSelf)
                {
                    deathMarkerPool[i].gameObject.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Grows the pool until idx exists, cloning the player's HP bar with its armor child hidden
        /// and a red handle. Each clone is inserted at the player bar's sibling index, so the
        /// player bar stays drawn above. The bar returned is not activated; callers do that.
        /// </summary>
        private ProgressBar GetHPProgressbar(int idx)
        {
            while (progressbarsPool.Count <= idx)
            {
                Scrollbar scrollbar = GameObject.Instantiate<Scrollbar>(playerHPProgressBar, canvas.transform, false);
                scrollbar.transform.SetSiblingIndex(playerHPProgressBar.transform.GetSiblingIndex());
                scrollbar.transform.Find("ArmorProgressbar").gameObject.SetActive(false);
                Image img = scrollbar.handleRect.GetComponent<Image>();
                img.color = Color.red;
                progressbarsPool.Add(new ProgressBar
                {
                    scrollbar = scrollbar,
                    image = img
                });
            }

            return progressbarsPool[idx];
        }

        /// <summary>
        /// New markers become the first sibling, so they draw beneath other canvas content. Unlike
        /// GetHPProgressbar, the marker is activated before it is returned.
        /// </summary>
        private Transform GetDeathMarker(int idx)
        {
            while (deathMarkerPool.Count <= idx)
            {
                Transform marker = GameObject.Instantiate(Resources.Load<Transform>("Prefabs/DeathMarker"), canvas.transform, false);
                marker.SetAsFirstSibling();
                deathMarkerPool.Add(marker);
            }

            Transform m = deathMarkerPool[idx];
            m.gameObject.SetActive(true);
            return m;
        }

        public void SetCanvasGroup(bool enabled)
        {
            return;
        }

        /// <summary>
        /// Pairs a pooled bar with its handle image so the color can be changed without a component
        /// lookup each frame.
        /// </summary>
        private class ProgressBar
        {
            internal UnityEngine.UI.Scrollbar scrollbar;
            internal UnityEngine.UI.Image image;
        }
    }
}
