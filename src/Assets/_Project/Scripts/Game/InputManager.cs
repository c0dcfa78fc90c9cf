/*
 * Turns each frame's touch, keyboard and mouse input into actions for the local avatar: movement
 * and sprint, auto-aim and firing, melee, rolls, consumable aiming and release, vehicle driving
 * and camera turning. Update branches on the avatar's state and calls Move, AutoAim, Consumable or
 * Vehicle, then finishes with RotateCamera. AutoAim writes targetLocked, rightPadPressed, aimAngle
 * and aimFactor, which the fire test and RotateCamera read later in the same frame, so the order
 * of calls in Update matters. Aim markers are instantiated once in the constructor, then shown,
 * moved, tinted and hidden as consumables are aimed and released.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Client.Game;
using Client.Game.Attributes;
using Client.Game.Buffs;
using Client.Game.HUD;
using Client.Game.Items;
using Client.Game.Vehicle;

using Client.MonoBehaviours;


using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

using UnityStandardAssets.CrossPlatformInput;

using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace Client.Game
{
    /// <summary>
    /// Owns the aim marker objects it instantiates and reaches HUD controls through
    /// gameManager.HUD; its fields carry state from one Update to the next, such as timers, the
    /// sprint state, the auto-aim outputs and the consumable trajectory being aimed.
    /// </summary>
    class InputManager
    {
        private readonly GameManager gameManager;

        private readonly Joystick moveJoystick;

        private readonly SteerJoystick steerJoystick;

        private readonly Consumables consumables;

        private readonly ExtendedButton brakeButton;
        private readonly ExtendedButton throttleButton;

        private readonly Transform cameraTransform;

        private const int VehicleTargetIdOffset = 10000000;

        /// <summary>
        /// Id of the target at the moment of the last shot; Update records it when firing and sets
        /// it back to -1 once targetTimer passes 5 seconds without a shot.
        /// </summary>
        private int lastTargetId = -1;

        /// <summary>
        /// Set from outside; while true, Update leaves shootAllow false, which blocks the
        /// auto-aimed branch of the fire test.
        /// </summary>
        internal bool disableAttack;

        /// <summary>
        /// Set from outside; while true, Move passes a zero target velocity, so the avatar stands
        /// still even though input is still read and the sprint state still updates.
        /// </summary>
        internal bool disableVelocityByInput;

        /// <summary>
        /// Set from outside; while true, RotateCamera returns at once and every drag and axis input
        /// is ignored for turning.
        /// </summary>
        internal bool disableCameraRotate;

        /// <summary>
        /// Click handler for the HUD vehicle button: on foot it tries to board the nearest vehicle,
        /// inside a vehicle it leaves it, and in any other state the click does nothing.
        /// </summary>
        private void VehicleButtonPressed()
        {
            AvatarController localAvatar = gameManager.AvatarManager.LocalAvatar;

            if (localAvatar.CurrentState == AvatarController.State.Foot)
            {
                gameManager.AvatarManager.LocalAvatar.TryEnterInNearestVehicle();
            }
            else if (localAvatar.CurrentState == AvatarController.State.InVehicle)
            {
                gameManager.AvatarManager.LocalAvatar.LeaveFromVehicle();
            }
        }

        /// <summary>
        /// Camera-relative basis rebuilt in each Update: right is the camera's right vector and
        /// forward is that vector turned a quarter turn in the ground plane; Move combines them
        /// with the input axes.
        /// </summary>
        private Vector3 forward;
        private Vector3 right;

        /// <summary>
        /// Flattened unit direction toward the target AutoAim locked most recently.
        /// </summary>
        private Vector3 bestAimDirection;
        /// <summary>
        /// Set by AutoAim when a turret mine or avatar lies inside its acceptance cone; Update also
        /// forces it false when the avatar is off foot or holds no shooting weapon.
        /// </summary>
        private bool targetLocked;

        /// <summary>
        /// Drag direction from the previous AimStraight call; AimStraight uses it as BestTarget's
        /// search direction and dots it with the new drag direction to decide how much lock weight
        /// to keep.
        /// </summary>
        private Vector3 inputDirection;
        private bool input;

        /// <summary>
        /// HUD vehicle button; Update shows it when a vehicle is within 3.5 units on foot or while
        /// inside a vehicle, and hides it otherwise.
        /// </summary>
        private readonly GameObject vehicleButtonObject;

        /// <summary>
        /// Sprint toggle button and its state; the button group is hidden in the constructor, and
        /// the toggle state is mirrored into moveJoystick.isToggled by Update and Move.
        /// </summary>
        private CanvasGroup sprintButtonGroup;
        private bool isSprintToggled;

        /// <summary>
        /// Mask of the Default and VehicleBody layers; BestTarget's vehicle ray uses it so that
        /// only level geometry or a vehicle body can be the first hit.
        /// </summary>
        private readonly int aimVehicleLayerMask;

        /// <summary>
        /// Aim markers: zone marks the impact area, limitCircle shows the reach of Point
        /// consumables and rocketZone shows the path of Direction consumables; the zone material's
        /// tint follows alpha.
        /// </summary>
        private readonly Transform zone;
        private readonly Material zoneMaterial;
        /// <summary>
        /// Line renderer that draws the thrown arc, fed from points, which
        /// CalculatePorabolicTrajectory refills with up to ten samples each time it runs.
        /// </summary>
        private readonly LineRenderer trajectory;
        private readonly List<Vector3> points;
        private readonly Transform limitCircle;
        private readonly Material circleMaterial;
        private readonly Transform rocketZone;
        private readonly Material rocketZoneMaterial;

        /// <summary>
        /// The shot being aimed; CalculatePorabolicTrajectory or AimStraight fill it and
        /// grenadeManager.Launch receives it on release. It persists between frames, so letting go
        /// of the drag keeps the last aim.
        /// </summary>
        private GrenadeManager.Trajectory consumableTrajectory;
        /// <summary>
        /// Throw distance that vertical drags adjust during Point aiming, clamped to 0.1 up to
        /// ReachDistance; while setInitialConsumableDistanceFlag is set, the next
        /// CalculatePorabolicTrajectory call copies its distance here and clears the flag.
        /// </summary>
        private float initialConsumableDistance;
        internal bool setInitialConsumableDistanceFlag;

        /// <summary>
        /// Mask of every layer except the listed ones, so trajectory, placement and landing casts
        /// are not stopped by vehicles, players, items, shields or bounding volumes.
        /// </summary>
        private readonly int trajectoryLayerMask;

        /// <summary>
        /// Set by AutoAim when the camera points inside the shoot cone of the locked target; Update
        /// clears it before AutoAim runs on foot with a gun, and RotateCamera slows axis input
        /// while it is set.
        /// </summary>
        private bool rightPadPressed;

        public float targetAngle;

        /// <summary>
        /// Seconds since the last shot; once it passes 5 the remembered target id is dropped.
        /// </summary>
        private float targetTimer;

        /// <summary>
        /// Sprint state handled in Move: 0 and 3 take movement from input, 1 and 2 run along the
        /// camera direction with sprint requested; 3 is entered while stamina must be restored and
        /// blocks the sprint request.
        /// </summary>
        private int sprintLocked;
        /// <summary>
        /// True when sprint started because the move joystick's press point lay on the sprint
        /// button, rather than from pressing the button itself or holding Shift.
        /// </summary>
        private bool sprintActivateViaButtonHover;

        /// <summary>
        /// Charge from 0 to 1 that an auto-aimed shot waits for; Update fills it while a target is
        /// locked, drains it otherwise and zeroes it after each shot.
        /// </summary>
        private float toShotTimeProgress;

        /// <summary>
        /// Extra trigger for the roll block in Update, which clears it whenever the roll runs.
        /// </summary>
        private bool requiredRoll;

        /// <summary>
        /// Latch for the knife button: set on a hard press, held until the button is released, and
        /// while set the Melee bit stays on.
        /// </summary>
        private bool knifeButtonToggle;

        /// <summary>
        /// World movement direction built by Move from the input axes; Update also uses it as the
        /// roll direction and as the facing in the Knee state.
        /// </summary>
        private Vector3 targetDirection;

        /// <summary>
        /// Outputs of AutoAim: aimAngle is the signed yaw step in degrees toward the target that
        /// RotateCamera adds, and aimFactor is the current angle to the target divided by the
        /// acceptance cone, near 0 on target and 1 at the edge.
        /// </summary>
        private float aimAngle;
        private float aimFactor;

        /// <summary>
        /// Marker opacity from 0 to 1 that UpdateAlpha fades, and whether an aim is in progress;
        /// while consumableAimed is set, releasing the drag keeps the last trajectory instead of
        /// picking a new auto target.
        /// </summary>
        private float alpha;
        private bool consumableAimed;

        /// <summary>
        /// Resolves HUD controls by name, builds the layer masks and instantiates each marker
        /// prefab hidden; the named children and prefab paths must exist or the Find and
        /// GetComponent chains throw null references here.
        /// </summary>
        internal InputManager(GameManager gameManager)
        {
            this.gameManager = gameManager;

            // Complement of the listed layers: a cast with this mask hits anything except those
            // layers.
            trajectoryLayerMask = ~LayerMask.GetMask(new string[] { "Vehicle", "VehicleBody", "Ignore Raycast", "Bounding", "Shield", "Item", "Player", "PlayerHitCollider" });
            // Gives the shared trajectory a nonzero direction before any aiming has set one.
            consumableTrajectory.direction = Vector3.forward;

            aimVehicleLayerMask = LayerMask.GetMask("Default", "VehicleBody");

            moveJoystick = gameManager.HUD.moveJoystick;

            steerJoystick = gameManager.HUD.steerJoystick;

            brakeButton = gameManager.HUD.brakeButton;
            throttleButton = gameManager.HUD.throttleButton;

            // The sprint toggle starts hidden; its alpha is still driven each frame by the toggle
            // state.
            sprintButtonGroup = gameManager.HUD.canvas.transform.Find("Buttons/SprintToggle").GetComponent<CanvasGroup>();
            sprintButtonGroup.gameObject.SetActive(false);

            vehicleButtonObject = gameManager.HUD.canvas.transform.Find("VehicleButton").gameObject;
            // The button click reaches VehicleButtonPressed; Update only controls whether the
            // button is visible.
            vehicleButtonObject.GetComponent<Button>().onClick.AddListener(VehicleButtonPressed);


            cameraTransform = Camera.main.transform;

            consumables = gameManager.HUD.consumables;

            var original = Resources.Load<Transform>("Prefabs/Zone");
            zone = Object.Instantiate(original);
            zone.gameObject.SetActive(false);

            original = Resources.Load<Transform>("Prefabs/RocketZone");
            rocketZone = Object.Instantiate(original);
            rocketZone.gameObject.SetActive(false);

            original = Resources.Load<Transform>("Prefabs/Circle");
            limitCircle = Object.Instantiate(original);
            limitCircle.gameObject.SetActive(false);

            // Reading Renderer.material yields a per-renderer material instance, so the tint set
            // each frame does not change the prefab's shared material.
            zoneMaterial = zone.GetComponent<MeshRenderer>().material;
            circleMaterial = limitCircle.Find("model").GetComponent<MeshRenderer>().material;
            rocketZoneMaterial = rocketZone.Find("model").GetComponent<MeshRenderer>().material;

            var projectile = Resources.Load<LineRenderer>("Prefabs/Trajectory");
            trajectory = Object.Instantiate(projectile);
            trajectory.gameObject.SetActive(false);
            points = new List<Vector3>();
        }

        /// <summary>
        /// True only when a target is locked and the camera is inside its shoot cone in the same
        /// frame.
        /// </summary>
        private bool IsShootEnabled()
        {
            return targetLocked && rightPadPressed;
        }

        /// <summary>
        /// True while the time since AutoAim last locked a target stays below the SoftLockDuration
        /// attribute; false with no local avatar or in the Knee state.
        /// </summary>
        private bool SoftLockEnabled
        {
            get
            {
                AvatarController localAvatar = gameManager.AvatarManager.LocalAvatar;
                if (localAvatar == null)
                {
                    return false;
                }

                return localAvatar.CurrentState != AvatarController.State.Knee && softLockTime < localAvatar.attributes.GetCalculatedValue(AttributeType.SoftLockDuration);
            }
        }

        /// <summary>
        /// Runs the per-frame input pass: timers and sprint cancels, aim and melee button bits, the
        /// shot charge bar, auto-shot, then a state switch that moves, aims, fires or handles
        /// consumables, then roll, camera turning and end-of-frame bookkeeping. Returns early with
        /// no local avatar, and in the Editing state after hiding the vehicle button, which also
        /// skips roll and camera turning.
        /// </summary>
        internal void Update()
        {
            AvatarController localAvatar = gameManager.AvatarManager.LocalAvatar;
            if (localAvatar == null)
            {
                return;
            }

            // Example: at 60 frames per second the timer passes 5.0 after about 300 frames without
            // a shot, and the remembered target is forgotten.
            targetTimer += Time.deltaTime;
            if (targetTimer > 5.0f)
            {
                lastTargetId = -1;
                targetTimer = 0.0f;
            }

            // Cancels a sprint that began by hovering the sprint button once the joystick's last
            // press point has left the button and the button lies above that point on screen.
            if (sprintActivateViaButtonHover && !gameManager.HUD.sprintButton.IsPointInRectangle(gameManager.HUD.moveJoystick.LastPressPos) && gameManager.HUD.sprintButton.transform.position.y > gameManager.HUD.moveJoystick.LastPressPos.y)
            {
                sprintLocked = 0;
            }

            // Sprint is only kept on foot; entering a vehicle or any other state drops it.
            if (localAvatar.CurrentState != AvatarController.State.Foot)
            {
                sprintLocked = 0;
            }

            // Holding the sprint button clears the Seat bit; the aim check further down sets it
            // again while aiming.
            if (gameManager.HUD.sprintButton.Pressed)
            {
                localAvatar.Buttons &= ~Buttons.Seat;
            }

            // Pressing the shoot joystick breaks a latched sprint, so firing and sprinting do not
            // combine.
            if (sprintLocked > 0 && gameManager.HUD.shootJoystick.Pressed)
            {
                sprintLocked = 0;
            }

            // Auto-aimed fire needs no disable flag, no open dialog or settings, and either the
            // shoot joystick held or the avatar not sprinting.
            bool shootAllow = false;
            if (!disableAttack && !gameManager.HUD.DialogIsVisible && !gameManager.HUD.settings.IsActive)
            {
                shootAllow = gameManager.HUD.shootJoystick.Pressed || !localAvatar.IsSprint;
            }

            // Aiming only works with a primary weapon equipped; PeekItem returning a negative
            // value means none, and then the shoot joystick is reset so a held press is dropped.
            if (localAvatar.Equipment.PeekItem(EquipmentSlotType.PrimaryWeapon) >= 0)
            {
                localAvatar.inAim = gameManager.HUD.shootJoystick.Pressed;
            }
            else
            {
                localAvatar.inAim = false;
                gameManager.HUD.shootJoystick.Reset(true);
            }

            // Latch logic: while set, it clears only after the knife button is released; otherwise
            // a hard press of at least 0.01 seconds that was not dropped calls KnifeButtonPressed
            // once and sets it, so holding the button triggers only one press.
            if (knifeButtonToggle)
            {
                if (!gameManager.HUD.knifeButton.IsPressed)
                {
                    knifeButtonToggle = false;
                }
            }
            else if (gameManager.HUD.knifeButton.HardPressTime >= 0.01f && !gameManager.HUD.knifeButton.HardPressDropped)
            {
                gameManager.KnifeButtonPressed();
                knifeButtonToggle = true;
            }

            // The Melee bit mirrors the latch, so it stays set for the whole hold after the single
            // KnifeButtonPressed call.
            if (knifeButtonToggle)
            {
                localAvatar.Buttons |= Buttons.Melee;
            }
            else
            {
                localAvatar.Buttons &= ~Buttons.Melee;
            }

            // Seat follows aiming; Move runs later and clears Seat again while sprint is latched,
            // so sprint wins within a frame.
            if (localAvatar.inAim)
            {
                localAvatar.Buttons |= Buttons.Seat;
            }
            else
            {
                localAvatar.Buttons &= ~Buttons.Seat;
            }

            // Manual aim or weapon aim mode keeps the auto-shot charge at zero.
            if (localAvatar.inAim || gameManager.HUD.weaponAimMode)
            {
                toShotTimeProgress = 0.0f;
            }
            else
            {
                // targetLocked still holds what the previous frame's AutoAim decided, since
                // AutoAim runs further down in this method.
                if (targetLocked)
                {
                    float toShotTime = localAvatar.attributes.GetCalculatedValue(AttributeType.WeaponToShotTime);
                    // A zero WeaponToShotTime means no wait, which also avoids dividing by zero.
                    // Example: with 0.5 seconds and a 0.1 second frame the charge grows 0.2 per
                    // frame and is full after 5 frames.
                    if (toShotTime == 0.0f)
                    {
                        toShotTimeProgress = 1.0f;
                    }
                    else
                    {
                        toShotTimeProgress += Time.deltaTime / toShotTime;
                        if (toShotTimeProgress > 1.0f)
                        {
                            toShotTimeProgress = 1.0f;
                        }
                    }
                }
                else
                {
                    // Without a target the charge drains over WeaponFromShotTime seconds; a zero
                    // value empties it at once.
                    float fromShotTime = localAvatar.attributes.GetCalculatedValue(AttributeType.WeaponFromShotTime);
                    if (fromShotTime == 0.0f)
                    {
                        toShotTimeProgress = 0.0f;
                    }
                    else
                    {
                        toShotTimeProgress -= Time.deltaTime / fromShotTime;
                        if (toShotTimeProgress < 0.0f)
                        {
                            toShotTimeProgress = 0.0f;
                        }
                    }
                }
            }

            // The bar only shows while charging or draining, never at exactly 0 or 1.
            bool visible = toShotTimeProgress > 0.0f && toShotTimeProgress < 1.0f;
            gameManager.HUD.shotProgressImage.enabled = visible;
            if (visible)
            {
                gameManager.HUD.shotProgressImage.fillAmount = toShotTimeProgress;

                // The bar sits 1.3 units above the character's feet; screen pixels are divided by
                // the canvas scale factor to get canvas units for anchoredPosition.
                Vector3 progressBarWorldPosition = localAvatar.character.transform.position + new Vector3(0, 1.3f, 0);
                Vector3 progressBarScreenPosition = Camera.main.WorldToScreenPoint(progressBarWorldPosition) / gameManager.HUD.canvas.scaleFactor;
                gameManager.HUD.shotProgressImageRectTransform.anchoredPosition = new Vector2(progressBarScreenPosition.x, progressBarScreenPosition.y);
            }

            // Runs before the state switch, so the fire test below sees this frame's auto-shot
            // progress.
            AutoShot();

            if (Input.GetKey(KeyCode.T))
            {
                foreach (AvatarController avatar in gameManager.AvatarManager.avatars)
                {
                    if (!avatar.isLocalAvatar && !avatar.IsBot && avatar.id < 100)
                    {
                        localAvatar.character.transform.position = avatar.character.transform.position;
                    }
                }
            }

            if (Input.GetKeyDown(KeyCode.Y))
            {
                localAvatar.character.transform.position = GameObject.Find("CoverPoint").transform.position;
            }

            // Off foot or without a shooting weapon there is no lock, so the shot charge drains.
            if (localAvatar.CurWeaponType != AvatarController.WeaponType.Shoot || localAvatar.CurrentState != AvatarController.State.Foot)
            {
                targetLocked = false;
            }

            // Editing skips all movement, aiming, rolling and camera input for this frame.
            if (localAvatar.CurrentState == AvatarController.State.Editing)
            {
                vehicleButtonObject.SetActive(false);
                return;
            }

            // Each press of the SprintToggle button flips the toggle and mirrors it into the move
            // joystick; turning it off also resets the joystick.
            if (CrossPlatformInputManager.GetButtonDown("SprintToggle"))
            {
                isSprintToggled = !isSprintToggled;
                moveJoystick.isToggled = isSprintToggled;
                if (!isSprintToggled)
                {
                    moveJoystick.Reset(false);
                }
            }

            sprintButtonGroup.alpha = isSprintToggled ? 1.0f : 0.5f;

            // forward is right turned a quarter turn in the ground plane. Example: right (1, 0, 0)
            // gives forward (0, 0, 1), and right (0, 0, -1) gives forward (1, 0, 0).
            right = cameraTransform.right;
            forward = new Vector3(-right.z, 0.0f, right.x);

            // Zeroed each frame so RotateCamera adds no auto-aim pull unless AutoAim sets a new
            // value this frame.
            aimAngle = 0f;
            switch (gameManager.AvatarManager.LocalAvatar.CurrentState)
            {
                case AvatarController.State.Foot:
                    // Move runs before weapon handling, so targetDirection is fresh for the roll
                    // check below.
                    Move();

                    switch (gameManager.AvatarManager.LocalAvatar.CurWeaponType)
                    {
                        case AvatarController.WeaponType.Shoot:
                            // Cleared so only this frame's AutoAim can set it.
                            rightPadPressed = false;
                            if (!localAvatar.inAim)
                            {
                                AutoAim();
                            }
                            else
                            {
                                // While aiming, AutoAim still runs to update lock state, but the
                                // facing and target position are then taken from the camera
                                // direction, overriding what AutoAim wrote.
                                AutoAim();
                                gameManager.AvatarManager.LocalAvatar.WishDirection = gameManager.CameraController.DirectionHorizontal;
                                gameManager.AvatarManager.LocalAvatar.TargetPosition = gameManager.CameraController.DirectionHorizontal * 5.0f + gameManager.AvatarManager.LocalAvatar.character.center.position;
                            }

                            // A kneeling enemy within knife range takes priority: touching the
                            // right half of the screen or the shoot joystick sets Melee instead of
                            // Fire.
                            IsEnemyNear(out AvatarController kneeStateEnemy);
                            if (kneeStateEnemy != null && (RightPadPressed || gameManager.HUD.shootJoystick.Pressed))
                            {
                                localAvatar.Buttons |= Buttons.Melee;
                            }
                            else if (shootAllow &&
                                     (targetLocked || autoShotTimeProgress == 1.0f) &&
                                     (toShotTimeProgress == 1.0f || autoShotTimeProgress == 1.0f) &&
                                     !gameManager.HUD.weaponAimMode &&
                                     !localAvatar.inAim &&
                                     (rightPadPressed || autoShotTimeProgress == 1.0f) ||
                                     localAvatar.inAim &&
                                     localAvatar.CrouchProgress == 1.0f &&
                                     gameManager.HUD.shootJoystick.Pressed)
                            {
                                // Reached either by the auto branch (shootAllow, a locked target
                                // or finished auto-shot, a full charge or finished auto-shot, no
                                // aim mode, not aiming, camera in the shoot cone or finished
                                // auto-shot) or by the manual branch (aiming, fully crouched,
                                // shoot joystick held). Zeroing the charge makes the next auto
                                // shot wait a full WeaponToShotTime again.
                                toShotTimeProgress = 0.0f;
                                targetTimer = 0.0f;
                                lastTargetId = gameManager.AvatarManager.LocalAvatar.TargetId;
                                localAvatar.Buttons |= Buttons.Fire;
                            }
                            else
                            {
                                // Fire is cleared every frame no shot condition holds, so the bit
                                // never sticks.
                                localAvatar.Buttons &= ~Buttons.Fire;
                            }

                            break;
                        case AvatarController.WeaponType.Consumable:
                            // With a consumable selected, weapon aiming is skipped and Consumable
                            // draws and releases it.
                            Consumable();
                            break;
                    }
                    // The vehicle button shows only when some vehicle is within 3.5 units of the
                    // character.
                    Vehicle.Vehicle nearestVehicle = gameManager.VehicleManager.GetNearestVehicleInRange(localAvatar.character.transform.position, 3.5f);
                    vehicleButtonObject.SetActive(nearestVehicle != null);

                    break;

                case AvatarController.State.InVehicle:
                    // Driving input only; the button stays visible so the avatar can leave.
                    Vehicle();
                    vehicleButtonObject.SetActive(true);

                    break;

                case AvatarController.State.UsingConsumable:
                    vehicleButtonObject.SetActive(false);

                    // The avatar is held still while a consumable is in use.
                    gameManager.AvatarManager.LocalAvatar.CalculateVelocityByInput(Vector3.zero, false);
                    var consumableItemData = (ConsumableItemData)Settings.Instance.itemSettings.Items[gameManager.AvatarManager.LocalAvatar.chosenConsumable].data;
                    // Interruptible consumables stop as soon as the move joystick is pressed.
                    if (consumableItemData.Interruptible && moveJoystick.Pressed)
                    {
                        gameManager.AvatarManager.LocalAvatar.StopUsingConsumable();
                    }

                    break;

                case AvatarController.State.Stunned:
                    // While stunned, only a Berserk consumable keeps its aiming and release
                    // handling.
                    if (gameManager.AvatarManager.LocalAvatar.CurWeaponType == AvatarController.WeaponType.Consumable)
                    {
                        var data = (ConsumableItemData)Settings.Instance.itemSettings.Items[gameManager.AvatarManager.LocalAvatar.chosenConsumable].data;
                        if (data.buff == BuffType.Berserk)
                        {
                            Consumable();
                        }
                    }

                    break;

                case AvatarController.State.Gush:
                    // Gush allows moving and aiming but never firing.
                    Move();
                    AutoAim();

                    localAvatar.Buttons &= ~Buttons.Fire;

                    break;

                case AvatarController.State.Knee:
                    AvatarController mainAvatar = gameManager.AvatarManager.LocalAvatar;
                    if (mainAvatar == null)
                    {
                        return;
                    }
                    Move();
                    // In the Knee state the avatar faces the input direction rather than the
                    // camera.
                    mainAvatar.WishDirection = targetDirection;

                    // An aim in progress is cancelled by sending a synthetic pointer-up to the
                    // consumable handler, then resetting the aim and hiding the markers.
                    if (consumableAimed)
                    {
                        PointerEventData pointerEventData = new PointerEventData(EventSystem.current);
                        consumables.CurrentHandler.OnPointerUp(pointerEventData);

                        ResetConsumableAim();

                        zone.gameObject.SetActive(false);
                        trajectory.gameObject.SetActive(false);
                        limitCircle.gameObject.SetActive(false);
                    }
                    break;
            }

            // Roll comes from the Roll button, Space or requiredRoll, but only runs on foot;
            // requiredRoll is cleared either way.
            if (CrossPlatformInputManager.GetButtonDown("Roll") || Input.GetKeyDown(KeyCode.Space) || requiredRoll)
            {
                requiredRoll = false;
                if (localAvatar.CurrentState == AvatarController.State.Foot)
                {
                    ConsumableItemData consumableItemData = Settings.Instance.itemSettings.Items[gameManager.ItemManager.RollItemId].data as ConsumableItemData;

                    Vector3 startPosition = gameManager.AvatarManager.LocalAvatar.character.center.transform.position;
                    // A movement direction shorter than 0.1 falls back to the current facing, so a
                    // standing roll goes forward.
                    Vector3 direction = targetDirection;
                    if (direction.magnitude < 0.1f)
                    {
                        direction = localAvatar.WishDirection;
                    }
                    direction.Normalize();

                    // The item modifier's range, when present, is added to the roll distance.
                    float distance = consumableItemData.ReachDistance;
                    if (gameManager.AvatarManager.LocalAvatar.GetItemModifier(gameManager.ItemManager.RollItemId, out ItemModifier itemModifier))
                    {
                        distance = consumableItemData.ReachDistance + itemModifier.range;
                    }

                    RaycastHit hit;
                    // Sphere cast of radius 0.3 from 0.7 above the center against layer mask 1,
                    // the Default layer; a hit shortens the roll to the hit distance.
                    if (Physics.SphereCast(startPosition + new Vector3(0, 0.7f, 0), 0.3f, direction, out hit, consumableItemData.ReachDistance, 1))
                    {
                        distance = hit.distance;
                    }

                    // Flat trajectory starting at the character's feet, with both height
                    // coefficients zero.
                    var rollTrajectory = new GrenadeManager.Trajectory
                    {
                        startPosition = gameManager.AvatarManager.LocalAvatar.character.transform.position,
                        direction = direction,
                        distance = distance,
                        a = 0f,
                        b = 0f
                    };

                    // Spends the roll item, launches the roll along the trajectory, then marks the
                    // avatar busy until GameTime plus the item's time.
                    gameManager.consumablesManger.UseConsumable(localAvatar, gameManager.ItemManager.RollItemId);
                    gameManager.grenadeManager.Launch(rollTrajectory, gameManager.ItemManager.RollItemId, localAvatar.id);
                    localAvatar.UseConsumable(gameManager.GameTime + consumableItemData.Time);

                    localAvatar.WishDirection = direction;
                    // The avatar faces the roll and returns to its shooting weapon.
                    localAvatar.CurWeaponType = AvatarController.WeaponType.Shoot;
                }
            }

            // Runs after AutoAim so this frame's aimAngle and rightPadPressed shape the turn.
            RotateCamera();

            // softLockTime grows every frame and AutoAim resets it to 0 on each lock, so it
            // measures time since the last lock.
            softLockTime += Time.deltaTime;
            moveJoystickPressedLastFrame = moveJoystick.Pressed;
        }

        /// <summary>
        /// Charge from 0 to 1 toward an automatic shot at a receiver marked autoShoot; at 1 the
        /// fire test in Update passes without a locked target.
        /// </summary>
        private float autoShotTimeProgress;

        /// <summary>
        /// Charges the auto-shot when the shot ray's first recorded hit is a BulletReceiver marked
        /// autoShoot, and shows a progress bar at that receiver. Any condition below resets the
        /// charge to zero, so it only builds over consecutive qualifying frames.
        /// </summary>
        private void AutoShot()
        {
            AvatarController localAvatar = gameManager.AvatarManager.LocalAvatar;

            Vector3 progressBarWorldPosition = Vector3.zero;
            // No auto-shot with a lock, while aiming, off foot, with the weapon not ready, with
            // the knife as primary weapon, or with a dialog or settings open.
            if (targetLocked ||
                localAvatar.inAim ||
                localAvatar.CurrentState != AvatarController.State.Foot ||
                localAvatar.CurWeaponState != AvatarController.WeaponState.Ready ||
                localAvatar.primaryWeapon.ItemId == gameManager.ItemManager.knifeItemId ||
                gameManager.HUD.DialogIsVisible ||
                gameManager.HUD.settings.IsActive)
            {
                autoShotTimeProgress = 0.0f;
            }
            else if (Physics.RaycastNonAlloc(localAvatar.primaryWeapon.bulletSpawn.position + localAvatar.ShotDirection * 0.5f, localAvatar.ShotDirection, PhysicsUtility.raycastHitBuffer, localAvatar.attributes.GetCalculatedValue(AttributeType.WeaponRange), AvatarController.hitMask) == 0)
            {
                // No hit on hitMask within weapon range along ShotDirection, starting half a unit
                // ahead of the bullet spawn.
                autoShotTimeProgress = 0.0f;
            }
            else
            {
                // Only the first entry in the shared hit buffer is checked for a receiver.
                BulletReceiver bulletReceiver = PhysicsUtility.raycastHitBuffer[0].transform.GetComponent<BulletReceiver>();
                if (bulletReceiver == null || !bulletReceiver.autoShoot)
                {
                    autoShotTimeProgress = 0.0f;
                }
                else
                {
                    progressBarWorldPosition = bulletReceiver.transform.position + bulletReceiver.autoShotProgressBarLocalPosition;
                    // Grows 1.2 per second, so a full charge takes about 0.83 seconds.
                    autoShotTimeProgress += Time.deltaTime * 1.2f;
                    if (autoShotTimeProgress > 1.0f)
                    {
                        autoShotTimeProgress = 1.0f;
                    }
                }
            }

            // Shown only while charging; the bar is placed at the receiver plus its configured
            // local offset.
            bool visible = autoShotTimeProgress > 0.0f && autoShotTimeProgress < 1.0f;
            gameManager.HUD.autoShotProgressImage.enabled = visible;
            if (visible)
            {
                gameManager.HUD.autoShotProgressImage.fillAmount = autoShotTimeProgress;

                Vector3 progressBarScreenPosition = Camera.main.WorldToScreenPoint(progressBarWorldPosition) / gameManager.HUD.canvas.scaleFactor;
                gameManager.HUD.autoShotProgressImageRectTransform.anchoredPosition = new Vector2(progressBarScreenPosition.x, progressBarScreenPosition.y);
            }
        }

        private bool moveJoystickPressedLastFrame;
        private float softLockTime;

        /// <summary>
        /// Turns the camera by the horizontal input of the first active source: a held consumable
        /// drag, then the shoot joystick, then the knife button, then the Horizontal axis. Only the
        /// axis path blends in the auto-aim pull from AutoAim.
        /// </summary>
        private void RotateCamera()
        {
            if (gameManager.HUD.DialogIsVisible || disableCameraRotate)
            {
                return;
            }

            // Acceleration settings shared by all four input paths.
            float mouseAccelerationDivider = Settings.Instance.playerSettings.newMouseAccelerationDivider;
            float mouseAccelerationMultiplier = Settings.Instance.playerSettings.newMouseAccelerationMultiplier;
            float mouseAccelerationMin = Settings.Instance.playerSettings.newMouseAccelerationMin;
            float mouseAccelerationMax = Settings.Instance.playerSettings.newMouseAccelerationMax;
            if (consumables.CurrentHandler != null && consumables.CurrentHandler.Pressed)
            {
                // Linear mode multiplies by a fixed factor, with an extra factor once the drag
                // speed reaches the threshold.
                if (Settings.Instance.playerSettings.useLinearMouseAcceleration)
                {
                    float acceleration = mouseAccelerationMultiplier;
                    if (Mathf.Abs(consumables.CurrentHandler.DirectionDelta.x) >= Settings.Instance.playerSettings.minLinearMouseAccelerationSpeed)
                    {
                        acceleration *= Settings.Instance.playerSettings.linearMouseAccelerationMultiplier;
                    }
                    gameManager.CameraController.RotateCamera(consumables.CurrentHandler.DirectionDelta.x * acceleration);
                }
                else
                {
                    // Clamped mode scales with drag speed. Example: delta 6, frame 0.02 seconds,
                    // divider 100 gives 6 / 2 = 3, clamped into the min-max range, then the turn
                    // is 6 × 3 × multiplier.
                    float acceleration = Mathf.Clamp(Mathf.Abs(consumables.CurrentHandler.DirectionDelta.x) / (Time.deltaTime * mouseAccelerationDivider), mouseAccelerationMin, mouseAccelerationMax);
                    gameManager.CameraController.RotateCamera(consumables.CurrentHandler.DirectionDelta.x * acceleration * mouseAccelerationMultiplier);
                }
            }
            else if (gameManager.HUD.shootJoystick.Pressed)
            {
                if (Settings.Instance.playerSettings.useLinearMouseAcceleration)
                {
                    float acceleration = mouseAccelerationMultiplier;
                    if (Mathf.Abs(gameManager.HUD.shootJoystick.DirectionDelta.x) >= Settings.Instance.playerSettings.minLinearMouseAccelerationSpeed)
                    {
                        acceleration *= Settings.Instance.playerSettings.linearMouseAccelerationMultiplier;
                    }
                    gameManager.CameraController.RotateCamera(gameManager.HUD.shootJoystick.DirectionDelta.x * acceleration);
                }
                else
                {
                    float acceleration = Mathf.Clamp(Mathf.Abs(gameManager.HUD.shootJoystick.DirectionDelta.x) / (Time.deltaTime * mouseAccelerationDivider), mouseAccelerationMin, mouseAccelerationMax);
                    gameManager.CameraController.RotateCamera(gameManager.HUD.shootJoystick.DirectionDelta.x * acceleration * mouseAccelerationMultiplier);
                }
            }
            else if (gameManager.HUD.knifeButton.IsPressed)
            {
                if (Settings.Instance.playerSettings.useLinearMouseAcceleration)
                {
                    float acceleration = mouseAccelerationMultiplier;
                    if (Mathf.Abs(gameManager.HUD.knifeButton.DirectionDelta.x) >= Settings.Instance.playerSettings.minLinearMouseAccelerationSpeed)
                    {
                        acceleration *= Settings.Instance.playerSettings.linearMouseAccelerationMultiplier;
                    }
                    gameManager.CameraController.RotateCamera(gameManager.HUD.knifeButton.DirectionDelta.x * acceleration);
                }
                else
                {
                    float acceleration = Mathf.Clamp(Mathf.Abs(gameManager.HUD.knifeButton.DirectionDelta.x) / (Time.deltaTime * mouseAccelerationDivider), mouseAccelerationMin, mouseAccelerationMax);
                    gameManager.CameraController.RotateCamera(gameManager.HUD.knifeButton.DirectionDelta.x * acceleration * mouseAccelerationMultiplier);
                }
            }
            else
            {
                // Axis path: scale the input, slow it near a target, accelerate it, then blend it
                // with aimAngle.
                float axis = CrossPlatformInputManager.GetAxis("Horizontal");
                axis *= mouseAccelerationMultiplier;
                // With an auto-aim pull to the right or the camera in the shoot cone, input below
                // twice aimAngle is cut to 30 percent, so the camera resists drifting off target.
                if (aimAngle > 0f || rightPadPressed)
                {
                    if (axis < aimAngle * 2f)
                    {
                        axis *= 0.3f;
                    }
                }

                if (Settings.Instance.playerSettings.useLinearMouseAcceleration)
                {
                    if (Mathf.Abs(axis) >= Settings.Instance.playerSettings.minLinearMouseAccelerationSpeed)
                    {
                        axis *= Settings.Instance.playerSettings.linearMouseAccelerationMultiplier;
                    }
                }
                else
                {
                    // Same clamped acceleration as the drag paths, applied to the already scaled
                    // axis.
                    float acceleration = Mathf.Clamp(Mathf.Abs(axis) / (Time.deltaTime * mouseAccelerationDivider), mouseAccelerationMin, mouseAccelerationMax);
                    axis *= acceleration;
                }
                // Blend strength grows with aimFactor, so the pull is stronger near the edge of
                // the target's cone. Example: aimFactor 0.4 plus density 0.3 gives 0.7.
                float autoAimInsideTopDensity = Mathf.Clamp01(aimFactor + Settings.Instance.playerSettings.newAutoAimInsideDensity);

                // Input toward the target adds a share of aimAngle but never turns past it.
                // Example: aimAngle 2, axis 3, strength 0.5 gives 3 + 1 = 4, capped at 2.
                if ((aimAngle < 0 && axis < 0) || (aimAngle > 0 && axis > 0))///по часовой 
                {
                    float res = axis + aimAngle * autoAimInsideTopDensity;
                    if (aimAngle > 0 && res > aimAngle)
                        res = aimAngle;
                    else if (aimAngle < 0 && res < aimAngle)
                        res = aimAngle;
                    gameManager.CameraController.RotateCamera(res);
                }
                else if ((aimAngle < 0 && axis > 0) || (aimAngle > 0 && axis < 0))///против часовой 
                {
                    // Input away from the target is damped by the blend strength, so leaving the
                    // target takes more input.
                    gameManager.CameraController.RotateCamera(axis * autoAimInsideTopDensity);
                }
                else
                {
                    // With no aim pull, or no input, the raw axis and the aim step simply add;
                    // with no input the camera is pulled alone by aimAngle.
                    gameManager.CameraController.RotateCamera(axis + aimAngle);
                }
            }
        }

        /// <summary>
        /// Builds a world movement direction from keyboard and joystick, runs the sprint state
        /// machine and passes a target velocity and sprint flag to the avatar. Update calls it
        /// before weapon handling, so targetDirection is current for the roll and Knee facing.
        /// </summary>
        private void Move()
        {
            moveJoystick.isToggled = isSprintToggled;

            bool sprintButtonPressed = false;
            // Sprint requested by the HUD button or Left Shift, only on foot.
            sprintButtonPressed = (gameManager.HUD.sprintButton.Pressed || Input.GetKey(KeyCode.LeftShift)) && gameManager.AvatarManager.LocalAvatar.CurrentState == AvatarController.State.Foot;
            if (!sprintButtonPressed)
            {
                // Otherwise a held joystick press that began on a visible sprint button also
                // counts, and the hover flag remembers that source.
                sprintButtonPressed = gameManager.HUD.sprintButton.IsPointInRectangle(gameManager.HUD.moveJoystick.LastPressPos) && gameManager.HUD.sprintButton.gameObject.activeSelf && gameManager.HUD.moveJoystick.Pressed;
                if (sprintButtonPressed)
                {
                    sprintActivateViaButtonHover = true;
                }
            }
            else
            {
                sprintActivateViaButtonHover = false;
            }

            // While stamina must be restored, an active sprint state drops to 3 and the request is
            // ignored.
            if (gameManager.AvatarManager.LocalAvatar.requiredStaminaRestore && sprintLocked != 0)
            {
                sprintButtonPressed = false;
                sprintLocked = 3;
            }

            float horizontal = Input.GetAxis("Horizontal") + moveJoystick.Horizontal;
            // Keyboard vertical is scaled to 0.8 and sprint adds 0.2. Example: W alone gives 0.8,
            // W with Shift gives 1.0; the joystick's vertical adds on top.
            float vertical = Input.GetAxis("Vertical") * 0.8f + (sprintButtonPressed ? 0.2f : 0.0f) + moveJoystick.Vertical;
            targetDirection = horizontal * right + vertical * forward;

            if (Input.GetKey(KeyCode.E))
            {
                targetDirection += right;
            }

            // A tilted joystick divides the direction by its magnitude. Example: stick (0.5, 0)
            // with magnitude 0.5 gives 0.5 × right / 0.5 = right. Keyboard-only input is
            // normalized, and no input leaves a zero vector.
            if (moveJoystick.Magnitude > 0.0f)
            {
                targetDirection /= moveJoystick.Magnitude;
            }
            else
            {
                if (horizontal != 0.0f || vertical != 0.0f)
                {
                    targetDirection.Normalize();
                }
            }


            // State machine: 0 or 3 goes to 1 on a sprint request without the shoot joystick; 1
            // goes to 2 once all input and the request stop; 2 goes back to 0 on new input without
            // a sprint request.
            if (sprintLocked == 0 || sprintLocked == 3)
            {
                if (sprintButtonPressed && !gameManager.HUD.shootJoystick.Pressed)
                {
                    sprintLocked = 1;
                }
            }
            else if (sprintLocked == 1)
            {
                if (horizontal == 0.0f && vertical == 0.0f && !sprintButtonPressed)
                {
                    sprintLocked = 2;
                }
            }
            else if (sprintLocked == 2)
            {
                if (horizontal != 0.0f || vertical != 0.0f)
                {
                    if (!sprintButtonPressed)
                    {
                        sprintLocked = 0;
                    }
                }
            }

            // A latched sprint clears the Seat bit, after Update set it for aiming.
            if (sprintLocked > 0)
            {
                gameManager.AvatarManager.LocalAvatar.Buttons &= ~Buttons.Seat;
            }

            // Dialogs and disableVelocityByInput force a stop; state 1 and 2 run along the camera;
            // states 0 and 3 follow input, and any input returns state 3 to 0.
            Vector3 targetVelocity = Vector3.zero;
            if (gameManager.HUD.DialogIsVisible || disableVelocityByInput)
            {
                targetVelocity = Vector3.zero;
            }
            else
            {
                if (sprintLocked == 0 || sprintLocked == 3)
                {
                    if (targetDirection == Vector3.zero)
                    {
                        // With no input, state 3 keeps moving along the camera, while state 0
                        // stays still.
                        if (sprintLocked != 0)
                        {
                            targetVelocity = gameManager.CameraController.DirectionHorizontal;
                        }
                    }
                    else
                    {
                        sprintLocked = 0;
                        targetVelocity = targetDirection;
                    }
                }
                else
                {
                    targetVelocity = gameManager.CameraController.DirectionHorizontal;
                }
            }

            // Sprint speed is requested only in states 1 or 2 with stamina left and no restore
            // pending.
            gameManager.AvatarManager.LocalAvatar.CalculateVelocityByInput(targetVelocity, sprintLocked > 0 && sprintLocked < 3 && !gameManager.AvatarManager.LocalAvatar.requiredStaminaRestore && gameManager.AvatarManager.LocalAvatar.stamina > 0.0f);
        }

        /// <summary>
        /// Returns true as soon as a living, visible, mapped avatar is within knife range and
        /// inside the knife angle of the camera direction. kneeStateEnemy gets a kneeling or
        /// knee-buffed avatar in range that is not Finishing, but only among avatars checked before
        /// that early return.
        /// </summary>
        private bool IsEnemyNear(out AvatarController kneeStateEnemy)
        {
            Vector3 playerDir = gameManager.CameraController.DirectionHorizontal;
            playerDir.y = 0.0f;
            playerDir.Normalize();

            float maxDistance = Settings.Instance.playerSettings.maxKnifeDistance;
            // Compared against squared distances, so the loop needs no square roots.
            maxDistance *= maxDistance;

            Vector3 position = gameManager.AvatarManager.LocalAvatar.character.transform.position;
            kneeStateEnemy = null;
            foreach (AvatarController avatar in gameManager.AvatarManager.avatars)
            {
                // Skips the local avatar, dead avatars, editors and anything hidden or absent from
                // the map.
                if (!avatar.isLocalAvatar && avatar.Health > 0 && avatar.CurrentState != AvatarController.State.Editing && avatar.Visible && avatar.VisibleOnMap)
                {
                    Vector3 targetDir = avatar.character.transform.position - position;
                    targetDir.y = 0.0f;
                    targetDir.Normalize();

                    bool isEnemyNear = avatar.character.transform.position.SqrDistance(position) <= maxDistance;
                    if (isEnemyNear && (avatar.CurrentState == AvatarController.State.Knee || avatar.HasKneeStateBuff) && avatar.CurrentState != AvatarController.State.Finishing)
                    {
                        kneeStateEnemy = avatar;
                    }

                    // The angle check only affects the return value, not the choice of
                    // kneeStateEnemy above.
                    if (Vector3.Angle(playerDir, targetDir) <= Settings.Instance.playerSettings.maxKnifeAngle)
                    {
                        if (isEnemyNear)
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Picks the turret mine or avatar with the smallest angle from the camera direction inside
        /// its acceptance cone, then writes lock state, shot direction, facing and aimAngle. Mines
        /// are scanned first, then avatars; a later candidate wins if its angle is not larger, so
        /// ties go to avatars.
        /// </summary>
        private void AutoAim()
        {
            Vector3 playerDir = gameManager.CameraController.DirectionHorizontal;

            float bestAlpha = float.MaxValue;
            float best = float.MaxValue;
            float worst = float.MaxValue;

            targetLocked = false;

            // Enemy turrets only: mines whose peer is not the local avatar.
            foreach (MineManager.Mine mine in gameManager.mineManager.mines)
            {
                if (mine.state == MineManager.MineState.Turret && mine.peer != gameManager.AvatarManager.LocalAvatarId)
                {
                    Vector3 avatarDir = mine.transform.position - gameManager.AvatarManager.LocalAvatar.character.transform.position;
                    avatarDir.y = 0.0f;

                    float magnitude = avatarDir.magnitude;
                    avatarDir.Normalize();

                    // Only within weapon range; the ray against layer mask 1, the Default layer,
                    // must reach the target unblocked.
                    if (magnitude <= gameManager.AvatarManager.LocalAvatar.attributes.GetCalculatedValue(AttributeType.WeaponRange))
                    {
                        Physics.Raycast(gameManager.AvatarManager.LocalAvatar.character.center.position, avatarDir, out RaycastHit hit, magnitude, 1);
                        if (hit.collider == null)
                        {
                            {
                                // The setting acts as a radius: the cone is the angle that this
                                // width subtends at the target's distance.
                                float maxDelta = Settings.Instance.playerSettings.newAutoAimMaxAngle;

                                float tryAlpha = Vector3.Angle(playerDir, avatarDir);
                                if (tryAlpha <= bestAlpha)
                                {
                                    if (magnitude < maxDelta)
                                    {
                                        worst = 180.0f;
                                    }
                                    else
                                    {
                                        // Example: radius 1 at distance 2 gives asin(0.5) = 30
                                        // degrees, so the target is skipped if the camera is more
                                        // than 30 degrees off; closer than the radius accepts any
                                        // angle.
                                        float angle = Mathf.Asin(maxDelta / magnitude) * Mathf.Rad2Deg;
                                        if (tryAlpha > angle)
                                        {
                                            continue;
                                        }

                                        worst = angle;
                                    }

                                    {
                                        // best is the shoot cone used later for rightPadPressed;
                                        // here it uses the same radius as the acceptance cone.
                                        float maxDeviation = Settings.Instance.playerSettings.newAutoAimMaxAngle;
                                        if (magnitude < maxDeviation)
                                        {
                                            best = 180.0f;
                                        }
                                        else
                                        {
                                            best = Mathf.Asin(maxDeviation / magnitude) * Mathf.Rad2Deg;
                                        }
                                    }

                                    // Records the winner; TargetPosition aims half a unit above
                                    // the mine's base.
                                    bestAlpha = tryAlpha;
                                    targetLocked = true;
                                    bestAimDirection = avatarDir;
                                    softLockTime = 0.0f;
                                    gameManager.AvatarManager.LocalAvatar.TurnSpeed = Settings.Instance.playerSettings.autoAimSpeed;
                                    gameManager.AvatarManager.LocalAvatar.TargetPosition = mine.transform.position + Vector3.up * 0.5f;
                                    gameManager.AvatarManager.LocalAvatar.TargetId = mine.id;
                                }
                            }
                        }
                    }
                }
            }

            // Avatars in vehicles, dead or hidden ones are not auto-aimed.
            foreach (AvatarController avatar in gameManager.AvatarManager.avatars)
            {
                if (!avatar.isLocalAvatar && avatar.Health > 0 && avatar.Visible && avatar.CurrentState != AvatarController.State.InVehicle)
                {
                    Vector3 avatarDir = avatar.character.transform.position - gameManager.AvatarManager.LocalAvatar.character.transform.position;
                    avatarDir.y = 0.0f;

                    float magnitude = avatarDir.magnitude;

                    // A kneeling avatar within finishing distance is left out of auto-aim.
                    if (avatar.CurrentState == AvatarController.State.Knee && magnitude <= Settings.Instance.kneeStateSettings.maxFinishingDistance)
                    {
                        continue;
                    }

                    avatarDir.Normalize();

                    if (magnitude <= gameManager.AvatarManager.LocalAvatar.attributes.GetCalculatedValue(AttributeType.WeaponRange))
                    {
                        Physics.Raycast(gameManager.AvatarManager.LocalAvatar.character.center.position, avatarDir, out RaycastHit hit, magnitude, 1);
                        if (hit.collider == null)
                        {
                            {
                                // Avatars carry their own widths: one for the acceptance cone and
                                // one for the narrower or wider shoot cone.
                                float maxDeviation = avatar.GetAvatarNewAutoAimMaxAngle();
                                float tryAlpha = Vector3.Angle(playerDir, avatarDir);
                                if (tryAlpha <= bestAlpha)
                                {
                                    if (magnitude < maxDeviation)
                                    {
                                        worst = 180.0f;
                                    }
                                    else
                                    {
                                        float angle = Mathf.Asin(maxDeviation / magnitude) * Mathf.Rad2Deg;
                                        if (tryAlpha > angle)
                                        {
                                            continue;
                                        }

                                        worst = angle;
                                    }

                                    {
                                        float maxDeviation1 = avatar.GetAvatarNewAutoAimShootAngle();
                                        if (magnitude < maxDeviation1)
                                        {
                                            best = 180.0f;
                                        }
                                        else
                                        {
                                            best = Mathf.Asin(maxDeviation1 / magnitude) * Mathf.Rad2Deg;
                                        }
                                    }

                                    bestAlpha = tryAlpha;
                                    targetLocked = true;
                                    bestAimDirection = avatarDir;
                                    softLockTime = 0.0f;
                                    gameManager.AvatarManager.LocalAvatar.TurnSpeed = Settings.Instance.playerSettings.autoAimSpeed;
                                    gameManager.AvatarManager.LocalAvatar.TargetPosition = avatar.character.center.position;
                                    gameManager.AvatarManager.LocalAvatar.TargetId = avatar.id;
                                }
                            }
                        }
                    }
                }
            }

            gameManager.HUD.UpdateAimSettings(Vector3.zero, false);

            // Shot direction and aim pull apply only with a lock and a ready weapon.
            if (targetLocked && gameManager.AvatarManager.LocalAvatar.CurWeaponState == AvatarController.WeaponState.Ready)
            {
                // The camera must be inside the shoot cone of the chosen target.
                rightPadPressed = targetLocked && bestAlpha < best;
                if (rightPadPressed)
                {
                    var currentLocalAvatar = gameManager.AvatarManager.LocalAvatar;
                    // Vertical pitch to the target: the height difference over the horizontal
                    // distance. Example: 1 unit up over 1 unit across gives 45 degrees, so y =
                    // 0.5, while x and z of the camera direction are halved.
                    var hypotenuse = Vector3.Distance(currentLocalAvatar.character.center.position, new Vector3(currentLocalAvatar.TargetPosition.x, currentLocalAvatar.character.center.position.y, currentLocalAvatar.TargetPosition.z));
                    var currentAngle = Mathf.Atan((currentLocalAvatar.TargetPosition.y - currentLocalAvatar.character.center.position.y) / hypotenuse);
                    var aa = playerDir;
                    aa.y = currentAngle / (Mathf.PI / 2);
                    aa.x /= 2;
                    aa.z /= 2;
                    currentLocalAvatar.ShotDirection = aa;
                }
                else
                {
                    gameManager.AvatarManager.LocalAvatar.ShotDirection = playerDir;
                }
                // This reads the TargetPosition chosen in the loops, before it is overwritten at
                // the end of the method.
                Vector3 avatarDir = gameManager.AvatarManager.LocalAvatar.TargetPosition - gameManager.AvatarManager.LocalAvatar.character.transform.position;
                avatarDir.y = 0;
                avatarDir.Normalize();
                // Example: 6 degrees off in a 30 degree cone gives aimFactor 0.2.
                aimFactor = bestAlpha / worst;
                float currentAngles = Mathf.Atan2(playerDir.x, playerDir.z) * Mathf.Rad2Deg;
                float targetAngles = Mathf.Atan2(avatarDir.x, avatarDir.z) * Mathf.Rad2Deg;
                // Moves the camera yaw toward the target by at most newAutoAimPower degrees per
                // second; inside newAutoAimMinAngle there is no pull.
                float angles = Mathf.MoveTowardsAngle(currentAngles, targetAngles, Settings.Instance.playerSettings.newAutoAimPower * Time.deltaTime);
                if (Mathf.Abs(targetAngles - currentAngles) < Settings.Instance.playerSettings.newAutoAimMinAngle)
                {
                    aimAngle = 0.0f;
                }
                else
                {
                    aimAngle = angles - currentAngles;
                }
                // Keeps the step within -180 to 180 so the pull takes the short way round.
                if (aimAngle > 180.0f)
                    aimAngle -= 360.0f;
                else if (aimAngle < -180.0f)
                    aimAngle += 360.0f;
            }
            else
            {
                gameManager.AvatarManager.LocalAvatar.ShotDirection = playerDir;
            }

            // Facing follows the camera except during finishing camera mode.
            if (gameManager.CameraController.CameraMode != CameraController.Mode.AvatarFinishing)
            {
                gameManager.AvatarManager.LocalAvatar.WishDirection = playerDir;
            }

            gameManager.AvatarManager.LocalAvatar.TargetLocked = targetLocked;
            // TargetPosition always ends 5 units along the camera direction from the character
            // center.
            gameManager.AvatarManager.LocalAvatar.TargetPosition = gameManager.CameraController.DirectionHorizontal * 5.0f + gameManager.AvatarManager.LocalAvatar.character.center.position;
        }

        /// <summary>
        /// True while the limit circle is shown, which only happens for Point consumables being
        /// aimed.
        /// </summary>
        internal bool IsConsumableAimMode
        {
            get
            {
                return limitCircle.gameObject.activeSelf;
            }
        }

        /// <summary>
        /// Draws and releases the chosen consumable according to its target type. Each branch shows
        /// its markers while the handler is held; on release it uses the item unless the aim was
        /// canceled, then hides the markers and switches back to the shooting weapon.
        /// </summary>
        private void Consumable()
        {
            var data = (ConsumableItemData)Settings.Instance.itemSettings.Items[gameManager.AvatarManager.LocalAvatar.chosenConsumable].data;
            switch (data.target)
            {
                case ConsumableTarget.Self:
                    switch (data.effect)
                    {
                        // Self damage shows the effect area around the character.
                        case ConsumableEffect.Damage:
                            {
                                zone.gameObject.SetActive(true);

                                // EffectRadius is a radius, so the marker is scaled to the
                                // diameter.
                                float scale = data.EffectRadius * 2.0f;
                                zone.localScale = new Vector3(scale, scale, scale);

                                zone.localPosition = gameManager.AvatarManager.LocalAvatar.character.transform.localPosition;

                                UpdateAlpha();
                                zoneMaterial.SetColor("_TintColor", new Color(alpha, 0, 0));

                                // Releasing the handler without canceling uses the consumable; the
                                // cleanup below runs on any release.
                                if (!consumables.CurrentHandler.Pressed && !consumables.canceled)
                                {
                                    gameManager.consumablesManger.UseChosenConsumable(gameManager.AvatarManager.LocalAvatar);
                                }

                                if (!consumables.CurrentHandler.Pressed)
                                {
                                    ResetConsumableAim();
                                    zone.gameObject.SetActive(false);
                                    limitCircle.gameObject.SetActive(false);
                                    gameManager.AvatarManager.LocalAvatar.CurWeaponType = AvatarController.WeaponType.Shoot;
                                }
                            }

                            break;
                        // Healing and Gush need no marker; they are consumed on release.
                        case ConsumableEffect.Healing:
                        case ConsumableEffect.Gush:
                            {
                                if (!consumables.CurrentHandler.Pressed && !consumables.canceled)
                                {
                                    gameManager.consumablesManger.Consume(gameManager.AvatarManager.LocalAvatar);
                                }
                                if (!consumables.CurrentHandler.Pressed)
                                {
                                    zone.gameObject.SetActive(false);
                                    limitCircle.gameObject.SetActive(false);
                                    gameManager.AvatarManager.LocalAvatar.CurWeaponType = AvatarController.WeaponType.Shoot;
                                }
                            }
                            break;
                    }
                    break;

                case ConsumableTarget.Point:
                    {
                        zone.gameObject.SetActive(true);
                        limitCircle.gameObject.SetActive(true);

                        // A projectile's zone shows the blast diameter; a placed item gets a unit
                        // marker.
                        float scale = data.Projectile ? data.EffectRadius * 2.0f : 1.0f;
                        zone.localScale = new Vector3(scale, scale, scale);
                        // The circle's scale is set from ReachDistance directly on x and z.
                        limitCircle.localScale = new Vector3(data.ReachDistance, 0.0f, data.ReachDistance);

                        if (data.Projectile)
                        {
                            trajectory.gameObject.SetActive(true);

                            // While dragging, the throw follows the camera and vertical drag
                            // changes its length.
                            if (consumables.CurrentHandler.Magnitude > 0.0f)
                            {
                                trajectory.enabled = true;

                                Vector3 direction = gameManager.CameraController.DirectionHorizontal;

                                // Fifty pixels of vertical drag add one unit. Example: 25 pixels
                                // up adds 0.5, then the value is clamped to 0.1 up to
                                // ReachDistance.
                                initialConsumableDistance += consumables.CurrentHandler.DirectionDelta.y / 50.0f;
                                initialConsumableDistance = Mathf.Clamp(initialConsumableDistance, 0.1f, data.ReachDistance);

                                // Scaling by a positive distance and normalizing leaves the camera
                                // direction unchanged in length one.
                                direction *= initialConsumableDistance;
                                direction.Normalize();

                                gameManager.AvatarManager.LocalAvatar.WishDirection = direction;
                                CalculatePorabolicTrajectory(direction, initialConsumableDistance);
                            }
                            else
                            {
                                // After a drag, the last trajectory is kept when the finger lifts.
                                if (consumableAimed)
                                {
                                    CalculatePorabolicTrajectory(consumableTrajectory.direction, consumableTrajectory.distance);
                                }
                                else
                                {
                                    Vector3 avatarForward = gameManager.AvatarManager.LocalAvatar.character.transform.forward;
                                    // With no aim yet, the nearest target near the avatar's
                                    // forward is used, at its flattened horizontal distance.
                                    if (BestTarget(gameManager.AvatarManager.LocalAvatar.character.center.position, gameManager.AvatarManager.LocalAvatarId, out Vector3 dir, out Vector3 target, avatarForward))
                                    {
                                        dir.y = 0.0f;
                                        float distance = dir.magnitude;
                                        CalculatePorabolicTrajectory(dir / distance, distance);
                                    }
                                    else
                                    {
                                        // Without a target, the throw goes straight ahead at full
                                        // reach.
                                        CalculatePorabolicTrajectory(gameManager.AvatarManager.LocalAvatar.character.transform.forward, data.ReachDistance);
                                    }
                                }
                            }

                            // Copies the sampled arc into the line renderer, resizing it to the
                            // sample count.
                            Vector3[] pathPoints = points.ToArray();
                            trajectory.positionCount = pathPoints.Length;
                            trajectory.SetPositions(pathPoints);
                        }
                        else
                        {
                            if (consumables.CurrentHandler.Magnitude > 0.0f)
                            {
                                Vector3 direction = gameManager.CameraController.DirectionHorizontal;
                                // Multiplying by the stick's vertical component reverses the
                                // direction when it is negative; a zero component leaves a zero
                                // vector after normalizing.
                                direction *= consumables.CurrentHandler.Direction.y;
                                direction.Normalize();

                                consumableTrajectory.direction = direction;
                            }
                            else
                            {
                                if (!consumableAimed)
                                {
                                    Vector3 direction = gameManager.CameraController.DirectionHorizontal;
                                    direction.Normalize();

                                    consumableTrajectory.direction = direction;
                                }
                            }

                            Vector3 startPoint = gameManager.AvatarManager.LocalAvatar.character.transform.position;

                            limitCircle.localPosition = startPoint;

                            // The placement point is one unit along the direction, moved back to
                            // the first obstacle on the line.
                            Vector3 endPoint = startPoint + consumableTrajectory.direction;
                            Physics.Linecast(startPoint, endPoint, out RaycastHit hit, trajectoryLayerMask);
                            if (hit.transform != null)
                            {
                                endPoint = hit.point;
                            }
                            zone.localPosition = endPoint;
                        }

                        // Lifted 0.1 units so the zone marker sits just above the surface it lands
                        // on.
                        zone.localPosition += Vector3.up * 0.1f;

                        consumableAimed = true;

                        UpdateAlpha();

                        zoneMaterial.SetColor("_TintColor", new Color(alpha, 0, 0));

                        trajectory.startColor = new Color(1, 0, 0, alpha);
                        trajectory.endColor = new Color(1, 0, 0, alpha);

                        // On release the avatar faces the throw; projectiles are launched, other
                        // items are placed at the zone position, and the item is then used.
                        if (!consumables.CurrentHandler.Pressed && !consumables.canceled)
                        {
                            gameManager.AvatarManager.LocalAvatar.WishDirection = consumableTrajectory.direction.normalized;
                            if (data.Projectile)
                            {
                                gameManager.grenadeManager.Launch(consumableTrajectory, gameManager.AvatarManager.LocalAvatar.chosenConsumable, gameManager.LocalClientId);
                            }
                            else
                            {
                                gameManager.consumablesManger.SetConsumable(gameManager.AvatarManager.LocalAvatar, zone.localPosition);
                            }
                            gameManager.consumablesManger.UseChosenConsumable(gameManager.AvatarManager.LocalAvatar);
                        }

                        // Any release ends the aim, even a canceled one.
                        if (!consumables.CurrentHandler.Pressed)
                        {
                            ResetConsumableAim();
                            zone.gameObject.SetActive(false);
                            trajectory.gameObject.SetActive(false);
                            limitCircle.gameObject.SetActive(false);
                            gameManager.AvatarManager.LocalAvatar.CurWeaponType = AvatarController.WeaponType.Shoot;
                        }
                    }
                    break;
                case ConsumableTarget.Direction:
                    {
                        // AimStraight sets the direction and distance, then the direction is
                        // flattened to the ground plane.
                        AimStraight();

                        Vector3 direction = consumableTrajectory.direction;
                        direction.y = 0;
                        consumableTrajectory.direction = direction;

                        rocketZone.gameObject.SetActive(true);

                        rocketZone.localPosition = gameManager.AvatarManager.LocalAvatar.character.transform.position;
                        // The rocket zone sits at the character's feet, turned to face the aim.
                        rocketZone.localRotation = Quaternion.LookRotation(consumableTrajectory.direction);

                        UpdateAlpha();

                        if (!consumables.CurrentHandler.Pressed && !consumables.canceled)
                        {
                            // On release the aim snaps to a nearby avatar if one lies within 20
                            // units and 30 degrees.
                            if (GetBestProjectileDirection(consumableTrajectory.direction, out Vector3 bestDirection))
                            {
                                consumableTrajectory.direction = bestDirection;
                            }

                            gameManager.AvatarManager.LocalAvatar.WishDirection = consumableTrajectory.direction.normalized;
                            if (data.Projectile)
                            {
                                gameManager.grenadeManager.Launch(consumableTrajectory, gameManager.AvatarManager.LocalAvatar.chosenConsumable, gameManager.LocalClientId);
                            }

                            gameManager.consumablesManger.UseChosenConsumable(gameManager.AvatarManager.LocalAvatar);
                        }

                        if (!consumables.CurrentHandler.Pressed)
                        {
                            ResetConsumableAim();
                            rocketZone.gameObject.SetActive(false);
                            gameManager.AvatarManager.LocalAvatar.CurWeaponType = AvatarController.WeaponType.Shoot;
                        }
                    }

                    break;
            }
        }

        /// <summary>
        /// How strongly AimStraight bends a dash or roll toward a target, 0 to 1; it grows by one
        /// per second while the stick is held steady.
        /// </summary>
        private float lockWeight;

        /// <summary>
        /// Finds the nearest visible avatar within 20 units whose direction is within 30 degrees of
        /// sourceDir, and returns the unit vector between the two character centers, height
        /// included. Returns false with no local avatar or no match.
        /// </summary>
        private bool GetBestProjectileDirection(Vector3 sourceDir, out Vector3 bestDir)
        {
            bestDir = Vector3.zero;

            float bestDistance = float.MaxValue;

            AvatarController localAvatar = gameManager.AvatarManager.LocalAvatar;
            if (localAvatar == null)
            {
                return false;
            }

            foreach (AvatarController avatar in gameManager.AvatarManager.avatars)
            {
                if (avatar.id != localAvatar.id &&
                    avatar.CurrentState != AvatarController.State.Editing &&
                    avatar.Visible &&
                    avatar.character.IsVisibleForCameras)
                {
                    Vector3 target = avatar.character.center.position - localAvatar.character.center.position;

                    float distance = target.sqrMagnitude;
                    // Squared distances: 20 × 20 = 400, so an avatar 15 units away (225) qualifies
                    // and one 25 away (625) does not.
                    if (distance <= 20.0f * 20.0f && distance <= bestDistance)
                    {
                        target = target.normalized;
                        if (Vector3.Angle(sourceDir, target) <= 30.0f)
                        {
                            bestDistance = distance;
                            bestDir = target;
                        }
                    }
                }
            }

            // bestDir stays zero when nothing matched.
            return bestDir != Vector3.zero;
        }

        /// <summary>
        /// Builds a thrown arc toward a point distance units along direction: finds the ground
        /// there, fits the arc's height curve, samples ten points and stops at the first obstacle.
        /// Sets the zone to the landing point and the limit circle to the start.
        /// </summary>
        private void CalculatePorabolicTrajectory(Vector3 direction, float distance)
        {
            Vector3 startPoint = gameManager.AvatarManager.LocalAvatar.character.transform.position;

            limitCircle.localPosition = startPoint;

            Vector3 endPoint = startPoint + direction * distance;
            // Casts down from maxHeight above the end point over twice that height to find the
            // ground.
            var ray = new Ray(endPoint + Vector3.up * Settings.Instance.grenadeSettings.maxHeight, Vector3.down);

            float maxRayDistance = Settings.Instance.grenadeSettings.maxHeight * 2.0f;
            Physics.Raycast(ray, out RaycastHit hit, maxRayDistance, trajectoryLayerMask);

            if (hit.transform != null)
            {
                endPoint = hit.point;
            }
            else
            {
                // No ground found: the end point is taken at the bottom of the cast.
                endPoint = ray.origin + ray.direction * maxRayDistance;
            }

            // The arc starts 1.7 units above the feet, and endHeight is measured from there.
            consumableTrajectory.startPosition = startPoint + Vector3.up * 1.7f;
            float endHeight = endPoint.y - consumableTrajectory.startPosition.y;
            consumableTrajectory.distance = distance;

            // The peak is 0.3 × distance above the higher of the two ends, and the coefficients
            // make the lift (a*s + b)*s peak at maxHeight and equal endHeight at s = distance.
            // Example: distance 10 on flat ground gives maxHeight 3, b = 1.2 and a = -0.12; the
            // lift is 0 at 10 and 3 at 5.
            float maxHeight = Mathf.Max(0.0f, endHeight) + 0.3f * consumableTrajectory.distance;
            consumableTrajectory.b = 2.0f * maxHeight * (1.0f + Mathf.Sqrt(1.0f - endHeight / maxHeight)) / consumableTrajectory.distance;
            consumableTrajectory.a = -0.25f * consumableTrajectory.b * consumableTrajectory.b / maxHeight;

            zone.localPosition = endPoint;

            // Ten samples spaced distance / 9 apart, from the start point.
            int count = 10;
            float step = consumableTrajectory.distance / (count - 1);

            Vector3 prev = consumableTrajectory.startPosition;

            float steppedDistance = 0.0f;
            points.Clear();
            points.Add(prev);

            consumableTrajectory.direction = direction;
            for (int i = 1; i < count; i++)
            {
                steppedDistance += step;

                Vector3 pointOnLine = consumableTrajectory.startPosition + consumableTrajectory.direction * steppedDistance;
                pointOnLine.y += (consumableTrajectory.a * steppedDistance + consumableTrajectory.b) * steppedDistance;

                // A hit between samples ends the arc there, moves the zone to the hit and shortens
                // the trajectory to the horizontal distance of the hit.
                Physics.Linecast(prev, pointOnLine, out hit, trajectoryLayerMask);
                if (hit.transform != null)
                {
                    points.Add(hit.point);
                    zone.localPosition = hit.point;

                    Vector3 distanceCorrectVector = hit.point - consumableTrajectory.startPosition;
                    distanceCorrectVector.y = 0.0f;
                    consumableTrajectory.distance = distanceCorrectVector.magnitude;

                    break;
                }
                points.Add(pointOnLine);

                prev = pointOnLine;
            }

            // One-shot copy of the requested distance into the drag-adjusted distance.
            if (setInitialConsumableDistanceFlag)
            {
                initialConsumableDistance = distance;
                setInitialConsumableDistanceFlag = false;
            }
        }

        /// <summary>
        /// Sets a straight trajectory for Direction consumables: direction from the drag, an auto
        /// target or the avatar's facing, then length from the reach, any item modifier and the
        /// first obstacle. Dash and roll items may bend toward a target while dragging; other items
        /// pick a target only when aiming starts without a drag.
        /// </summary>
        private void AimStraight()
        {
            var consumableItemData = (ConsumableItemData)Settings.Instance.itemSettings.Items[gameManager.AvatarManager.LocalAvatar.chosenConsumable].data;
            Vector3 startPosition = gameManager.AvatarManager.LocalAvatar.character.center.transform.position;

            if (consumables.CurrentHandler.Magnitude > 0.0f)
            {
                Vector3 direction = gameManager.CameraController.DirectionHorizontal;
                // Same sign rule as Point aiming: a negative vertical stick reverses the
                // direction.
                direction *= consumables.CurrentHandler.Direction.y;
                direction.Normalize();

                if (consumableItemData.Dash || consumableItemData.Roll)
                {
                    if (BestTarget(gameManager.AvatarManager.LocalAvatar.character.center.position, gameManager.AvatarManager.LocalAvatarId, out Vector3 tmpAimDirection, out Vector3 tmp, inputDirection))
                    {
                        // Turning the stick cuts the weight by the dot with last frame's
                        // direction, then it grows with time. Example: weight 0.5, stick
                        // unchanged, frame 0.1 seconds gives 0.6, bending 60 percent toward the
                        // target; a quarter turn gives 0 then 0.1.
                        lockWeight *= Mathf.Max(0.0f, Vector3.Dot(direction, inputDirection));

                        lockWeight = Mathf.Min(lockWeight + Time.deltaTime, 1.0f);

                        consumableTrajectory.direction = Vector3.Lerp(direction, tmpAimDirection.normalized, lockWeight);
                    }
                    else
                    {
                        lockWeight = 0.0f;
                        consumableTrajectory.direction = direction;
                    }
                }
                else
                {
                    lockWeight = 0.0f;
                    consumableTrajectory.direction = direction;
                }

                // Stored for next frame's dot test and target search.
                inputDirection = direction;
            }
            else
            {
                lockWeight = 0.0f;
                if (!consumableAimed)
                {
                    // Without a drag and no aim yet, non-dash items search from the bullet spawn,
                    // or from the center if there is none.
                    Vector3 position = gameManager.AvatarManager.LocalAvatar.primaryWeapon.bulletSpawn != null ? gameManager.AvatarManager.LocalAvatar.primaryWeapon.bulletSpawn.position : gameManager.AvatarManager.LocalAvatar.character.center.position;
                    if (!consumableItemData.Dash && !consumableItemData.Roll)
                    {
                        if (BestTarget(position, gameManager.AvatarManager.LocalAvatarId, out Vector3 dir, out Vector3 target))
                        {
                            dir.y = 0;
                            consumableTrajectory.direction = dir.normalized;
                        }
                        else
                        {
                            consumableTrajectory.direction = gameManager.AvatarManager.LocalAvatar.character.transform.forward;
                        }
                    }
                    else
                    {
                        consumableTrajectory.direction = gameManager.AvatarManager.LocalAvatar.character.transform.forward;
                    }
                }
            }

            consumableAimed = true;

            // Distance starts at ReachDistance, with the item modifier's range added when present.
            Vector3 endPosition = startPosition + consumableTrajectory.direction * consumableItemData.ReachDistance;
            float distance = consumableItemData.ReachDistance;
            if (gameManager.AvatarManager.LocalAvatar.GetItemModifier(gameManager.AvatarManager.LocalAvatar.chosenConsumable, out ItemModifier itemModifier))
            {
                distance = consumableItemData.ReachDistance + itemModifier.range;
            }

            // Dash and roll use a sphere cast of radius 0.5 over ReachDistance; other items use a
            // line cast to the end point. A hit shortens the distance.
            if (consumableItemData.Dash || consumableItemData.Roll)
            {
                if (Physics.SphereCast(startPosition, 0.5f, consumableTrajectory.direction, out RaycastHit hit, consumableItemData.ReachDistance, trajectoryLayerMask))
                {
                    endPosition = hit.point;
                    distance = hit.distance;
                }
            }
            else
            {
                Physics.Linecast(startPosition, endPosition, out RaycastHit hit, trajectoryLayerMask);
                if (hit.transform != null)
                {
                    endPosition = hit.point;
                    distance = hit.distance;
                }
            }

            // Dash and roll start from the feet, other items from the character center; both
            // coefficients zero mean no lift.
            consumableTrajectory.startPosition = consumableItemData.Dash || consumableItemData.Roll ? gameManager.AvatarManager.LocalAvatar.character.transform.position : startPosition;
            consumableTrajectory.distance = distance;
            consumableTrajectory.a = 0f;
            consumableTrajectory.b = 0f;
        }

        /// <summary>
        /// Ends an aim: opacity restarts from 0, the next aim picks a fresh direction or target,
        /// and the cancel flag is cleared.
        /// </summary>
        private void ResetConsumableAim()
        {
            alpha = 0.0f;
            consumableAimed = false;
            consumables.canceled = false;
        }

        /// <summary>
        /// Fades the marker opacity at 2 per second, in when not canceled and out when canceled,
        /// within 0 to 1. Example: from 0 it is fully opaque after 0.5 seconds.
        /// </summary>
        private void UpdateAlpha()
        {
            float alphaSpeed = 2.0f;
            if (consumables.canceled)
            {
                alpha -= Time.deltaTime * alphaSpeed;
                if (alpha < 0.0f)
                {
                    alpha = 0.0f;
                }
            }
            else
            {
                alpha += Time.deltaTime * alphaSpeed;
                if (alpha > 1.0f)
                {
                    alpha = 1.0f;
                }
            }
        }

        /// <summary>
        /// Picks a target near the camera direction: the nearest vehicle driven by someone else,
        /// else an avatar with non-kneeling ones preferred, else, unless isAuto, a nearer enemy
        /// turret. aimDirection, when given, keeps only candidates with a dot of at least 0.7 to
        /// it, about 45 degrees. Returns false when nothing qualified; bestAimDirection is the
        /// unnormalized vector to the target.
        /// </summary>
        internal bool BestTarget(Vector3 localPlayerCenter, int localPlayerId, out Vector3 bestAimDirection, out Vector3 bestTarget, Vector3? aimDirection = null, bool isAuto = false, bool invisible = false)
        {
            Vector3 playerDir = gameManager.CameraController.DirectionHorizontal;
            playerDir.y = 0.0f;
            playerDir.Normalize();

            float bestAlpha = float.MaxValue;

            bestAimDirection = Vector3.zero;
            bestTarget = Vector3.zero;

            bool targetIsVehicle = false;
            foreach (var vehicle in gameManager.VehicleManager.vehicles)
            {
                if (!vehicle.Value.Destroyed && vehicle.Value.DriverId != 0 && vehicle.Value.DriverId != gameManager.AvatarManager.LocalAvatarId)
                {
                    Vector3 targetDir = (vehicle.Value.center.position - localPlayerCenter).normalized;
                    if (Vector3.Angle(playerDir, targetDir) <= Settings.Instance.playerSettings.newAutoAimMaxAngle &&
                        (aimDirection == null || Vector3.Dot(targetDir, aimDirection.Value) >= 0.7f))
                    {
                        // The ray starts one unit behind the center and must first hit the same
                        // vehicle, through the collider's parent object; any other first hit
                        // within 10 units drops the vehicle.
                        if (Physics.Raycast(new Ray(localPlayerCenter - targetDir, targetDir), out RaycastHit hit, 10f, aimVehicleLayerMask))
                        {
                            GameObject hitGameObject = hit.collider.GetColliderParent();
                            if (gameManager.VehicleManager.GetVehicleByGameObject(hitGameObject) == vehicle.Value)
                            {
                                Vector3 pos = vehicle.Value.center.position;
                                float distance = pos.SqrDistance(localPlayerCenter);
                                if (distance < bestAlpha)
                                {
                                    bestAlpha = distance;
                                    bestAimDirection = pos - localPlayerCenter;
                                    bestTarget = pos;
                                    targetIsVehicle = true;
                                }
                            }
                        }
                    }
                }
            }

            // Avatar and mine occlusion rays ignore the Player, Bounding, Shield and Item layers.
            int layerMask = ~LayerMask.GetMask(new string[] { "Player", "Bounding", "Shield", "Item" });
            // Any vehicle target skips avatars and mines entirely.
            if (!targetIsVehicle)
            {
                bool bestGoal = false;
                foreach (AvatarController avatar in gameManager.AvatarManager.avatars)
                {
                    if (avatar.id != localPlayerId && avatar.CurrentState != AvatarController.State.Editing)
                    {
                        // Hidden avatars are only considered when invisible is true.
                        if ((avatar.Visible && avatar.character.IsVisibleForCameras) || invisible)
                        {
                            Vector3 pos = avatar.character.center.position;
                            Vector3 targetDir = pos - localPlayerCenter;
                            if (Vector3.Angle(playerDir, targetDir) <= avatar.GetAvatarNewAutoAimMaxAngle())
                            {
                                float distance = targetDir.sqrMagnitude;
                                // Non-kneeling avatars win over kneeling ones regardless of
                                // distance. Example: a kneeler at squared distance 4 is taken
                                // first, a standing one at 100 then replaces it, and a kneeler at
                                // 1 can no longer win.
                                bool goal = avatar.CurrentState != AvatarController.State.Knee;
                                if ((distance < bestAlpha && bestGoal == goal) || (!bestGoal && goal))
                                {
                                    float magnitude = Mathf.Sqrt(distance);
                                    targetDir /= magnitude;
                                    if (aimDirection == null || Vector3.Dot(targetDir, aimDirection.Value) >= 0.7f)
                                    {
                                        // The occlusion ray runs from one unit behind the center
                                        // to the target center; any hit outside the ignored layers
                                        // drops the candidate.
                                        if (!Physics.Raycast(localPlayerCenter - targetDir, targetDir, magnitude + 1.0f, layerMask))
                                        {
                                            bestAlpha = distance;
                                            bestAimDirection = pos - localPlayerCenter;
                                            bestTarget = pos;
                                            bestGoal = goal;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                if (!isAuto)
                {
                    // Turrets must be nearer than the current best, whatever it is.
                    foreach (MineManager.Mine mine in gameManager.mineManager.mines)
                    {
                        if (mine.state == MineManager.MineState.Turret && mine.peer != localPlayerId)
                        {
                            Vector3 pos = mine.transform.position;
                            Vector3 mineDir = pos - localPlayerCenter;
                            if (Vector3.Angle(playerDir, mineDir) <= Settings.Instance.playerSettings.newAutoAimMaxAngle)
                            {
                                float distance = mineDir.sqrMagnitude;
                                if (distance < bestAlpha)
                                {
                                    float magnitude = Mathf.Sqrt(distance);
                                    mineDir /= magnitude;
                                    if (aimDirection == null || Vector3.Dot(mineDir, aimDirection.Value) >= 0.7f)
                                    {
                                        if (!Physics.Raycast(localPlayerCenter - mineDir, mineDir, magnitude + 1.0f, layerMask))
                                        {
                                            bestAlpha = distance;
                                            bestAimDirection = pos - localPlayerCenter;
                                            bestTarget = pos;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return bestAlpha != float.MaxValue;
        }

        /// <summary>
        /// Same search as BestTarget without the camera angle limit and without the kneeling
        /// preference; its occlusion rays also ignore PlayerHitCollider.
        /// </summary>
        internal bool BestTargetWithoutCam(Vector3 localPlayerCenter, int localPlayerId, out Vector3 bestAimDirection, out Vector3 bestTarget, Vector3? aimDirection = null, bool isAuto = false, bool invisible = false)
        {
            float bestAlpha = float.MaxValue;

            bestAimDirection = Vector3.zero;
            bestTarget = Vector3.zero;
            bool targetIsVehicle = false;

            foreach (var vehicle in gameManager.VehicleManager.vehicles)
            {
                if (!vehicle.Value.Destroyed && vehicle.Value.DriverId != 0 && vehicle.Value.DriverId != gameManager.AvatarManager.LocalAvatarId)
                {
                    Vector3 targetDir = (vehicle.Value.center.position - localPlayerCenter).normalized;
                    if (aimDirection == null || Vector3.Dot(targetDir, aimDirection.Value) >= 0.7f)
                    {
                        if (Physics.Raycast(new Ray(localPlayerCenter - targetDir, targetDir), out RaycastHit hit, 10f, aimVehicleLayerMask))
                        {
                            GameObject hitGameObject = hit.collider.GetColliderParent();
                            if (gameManager.VehicleManager.GetVehicleByGameObject(hitGameObject) == vehicle.Value)
                            {
                                Vector3 pos = vehicle.Value.center.position;
                                float distance = pos.SqrDistance(localPlayerCenter);
                                if (distance < bestAlpha)
                                {
                                    bestAlpha = distance;
                                    bestAimDirection = pos - localPlayerCenter;
                                    bestTarget = pos;
                                    targetIsVehicle = true;
                                }
                            }
                        }
                    }
                }
            }

            int layerMask = ~LayerMask.GetMask(new string[] { "Player", "Bounding", "Shield", "Item", "PlayerHitCollider" });
            if (!targetIsVehicle)
            {
                foreach (AvatarController avatar in gameManager.AvatarManager.avatars)
                {
                    if (avatar.id != localPlayerId && avatar.CurrentState != AvatarController.State.Editing)
                    {
                        if ((avatar.Visible && avatar.character.IsVisibleForCameras) || invisible)
                        {
                            Vector3 pos = avatar.character.center.position;
                            Vector3 targetDir = pos - localPlayerCenter;
                            float distance = targetDir.sqrMagnitude;
                            if (distance < bestAlpha)
                            {
                                float magnitude = Mathf.Sqrt(distance);
                                targetDir /= magnitude;
                                if (aimDirection == null || Vector3.Dot(targetDir, aimDirection.Value) >= 0.7f)
                                {
                                    if (!Physics.Raycast(localPlayerCenter - targetDir, targetDir, magnitude + 1.0f, layerMask))
                                    {
                                        bestAlpha = distance;
                                        bestAimDirection = pos - localPlayerCenter;
                                        bestTarget = pos;
                                    }
                                }
                            }
                        }
                    }
                }

                if (!isAuto)
                {
                    foreach (MineManager.Mine mine in gameManager.mineManager.mines)
                    {
                        if (mine.state == MineManager.MineState.Turret && mine.peer != localPlayerId)
                        {
                            Vector3 pos = mine.transform.position;
                            Vector3 mineDir = pos - localPlayerCenter;
                            float distance = mineDir.sqrMagnitude;
                            if (distance < bestAlpha)
                            {
                                float magnitude = Mathf.Sqrt(distance);
                                mineDir /= magnitude;
                                if (aimDirection == null || Vector3.Dot(mineDir, aimDirection.Value) >= 0.7f)
                                {
                                    if (!Physics.Raycast(localPlayerCenter - mineDir, mineDir, magnitude + 1.0f, layerMask))
                                    {
                                        bestAlpha = distance;
                                        bestAimDirection = pos - localPlayerCenter;
                                        bestTarget = pos;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return bestAlpha != float.MaxValue;
        }

        /// <summary>
        /// Sends driving input to the vehicle, only when the avatar sits in seat 1; other seats get
        /// no controls from here.
        /// </summary>
        private void Vehicle()
        {
            AvatarController localAvatar = gameManager.AvatarManager.LocalAvatar;
            if (localAvatar.VehicleSeatId != 1)
            {
                return;
            }

            Vehicle.Vehicle localVehicle = gameManager.VehicleManager.GetVehicle(localAvatar.VehicleId);

            int throttle = 0;
            // Brake or S wins over throttle or W: -1 reverses, 1 drives, 0 coasts.
            if (brakeButton.IsPressed || Input.GetKey(KeyCode.S))
            {
                throttle = -1;
            }
            else if (throttleButton.IsPressed || Input.GetKey(KeyCode.W))
            {
                throttle = 1;
            }

            localVehicle.controls.throttle = throttle;

            int steer = 0;
            // Dead zone of 0.2 on the steer joystick, then full left or right.
            if (steerJoystick.Input > 0.2)
            {
                steer = 1;
            }
            else if (steerJoystick.Input < -0.2)
            {
                steer = -1;
            }

            localVehicle.controls.steer = steer;
            localVehicle.controls.brake = false;
        }

        /// <summary>
        /// Editor: F or the left mouse button on the right half of the screen. Devices: any touch
        /// on the right half.
        /// </summary>
        private bool RightPadPressed
        {
            get
            {
                if (Application.isEditor)
                {
                    return Input.GetKey(KeyCode.F) || (Input.GetMouseButton(0) && Input.mousePosition.x / Screen.width > 0.5f);
                }

                int count = Input.touchCount;
                if (count > 0)
                {
                    // Checks every active touch; one on the right half is enough.
                    for (int i = 0; i < count; ++i)
                    {
                        if (Input.GetTouch(i).position.x / Screen.width > 0.5f)
                        {
                            return true;
                        }
                    }
                }

                return false;
            }
        }
    }
}
