/*
 * Runs a scripted tutorial as a per-frame state machine. Each Update adds to stateTime, ticks
 * every SimpleBotController, fades the cinematic bars, keeps uzi ammo at 30, then calls the
 * handler for the current State. Handlers poll player position, dialog visibility, bot health,
 * loot and kill counts. When their condition holds they flip input and HUD switches, show
 * localized dialogs, add bot controllers and set the next state with stateTime reset to 0. The
 * constructor finds scene objects by name and locks input, joystick and buttons that later states
 * unlock, so it must run before the first Update.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Client.Analytics;
using Client.Game.HUD;
using Client.Game.Items;
using Client.MonoBehaviours;
using Client.MonoBehaviours.Tutorial;
using UnityEngine;
using UnityEngine.UI;

namespace Client.Game
{
	class TutorialManager
	{
		/// <summary>
		/// States are not entered in declaration order: the flow goes MoveHint,
		/// WaitForDialog1Close, WaitForBotMove, MoveToBush, WaitForMoveToBot, WaitForDialog2Close,
		/// then on down the list to Victory. MoveHint must stay first (value 0) because Update
		/// tests state &gt; 0.
		/// </summary>
		enum State
		{
			MoveHint,
			MoveToBush,
			WaitForDialog1Close,
			WaitForBotMove,
			WaitForMoveToBot,
			WaitForDialog2Close,
			WaitForFirstBlood,
			WaitForWeaponPickup,
			WaitForBarrelsExplode,
			WaitForBotKill,
			WaitForTrainStop,
			MoveToGrenadeRoom,
			MoveToGrenadeRoom2,
			GrenadeRoom,
			Victory
		}

		/// <summary>
		/// Walks an avatar through the children of a named scene object in child order, then stops
		/// it and, if enableAttack is set, fires random bursts. A null object name means no
		/// walking: the bot starts complete.
		/// </summary>
		class SimpleBotController
		{
			internal readonly AvatarController avatar;
			private readonly Transform waypoints;
			internal float moveSpeed = 3;
			internal bool enableAttack;
			/// <summary>
			/// Stays 0 when no waypoint object is given; Update never reads it in that case because
			/// IsCompleteMove is already true.
			/// </summary>
			private readonly int waypointsCount;
			private int waypointIndex;
			private float nextShootTime;
			private float shootDurationTime;
			/// <summary>
			/// Becomes true as soon as waypointIndex reaches the last child, so the last child is
			/// only turned toward, never walked to.
			/// </summary>
			internal bool IsCompleteMove { get; private set; }

			internal SimpleBotController(AvatarController avatar, string waypointsObjectName, bool enableAttack = false)
			{
				this.avatar = avatar;
				if(waypointsObjectName == null)
					IsCompleteMove = true;
				else
				{
					// GameObject.Find returns null for a missing object, so a wrong name throws
					// here on the transform access.
					waypoints = GameObject.Find(waypointsObjectName).transform;
					waypointsCount = waypoints.childCount;
				}
				this.enableAttack = enableAttack;
			}

			internal void Update()
			{
				// A dead bot gets no more updates and keeps its last Velocity and Buttons.
				if(avatar.Health <= 0)
					return;

				if(!IsCompleteMove)
				{
					Transform currentWaypoint = waypoints.GetChild(waypointIndex);
					// Vector3.Lerp clamps t to 1, so at 60 fps t is about 0.33 and the facing
					// settles within a few frames, while at 20 fps or lower it snaps at once.
					avatar.WishDirection = Vector3.Lerp(avatar.WishDirection, (currentWaypoint.position - avatar.character.transform.position).normalized,
						Time.deltaTime * 20);

					if(waypointIndex + 1 == waypointsCount)
					{
						IsCompleteMove = true;
						return;
					}

					// Arrival uses a 0.4 horizontal radius. The early return skips setting
					// velocity on the frame the index advances.
					if(Utility.DistanceXZ(currentWaypoint.position, avatar.character.transform.position) <= 0.4f)
					{
						waypointIndex++;
						return;
					}

					avatar.IsEnabledLocalTransformSimulation = true;
					// The direction is not flattened, so a height gap between bot and waypoint
					// also goes into the velocity.
					avatar.Velocity = (currentWaypoint.position - avatar.character.transform.position).normalized * moveSpeed;
				}
				else
				{
					// Brakes smoothly once the path is done: at 60 fps t is 0.5, so speed halves
					// each frame.
					avatar.Velocity = Vector3.Lerp(avatar.Velocity, Vector3.zero, Time.deltaTime * 30);

					if(enableAttack)
					{
						// Keeps Fire held for just over 0.3 s, then clears every button, which
						// ends the burst.
						if((avatar.Buttons & Buttons.Fire) != 0)
						{
							shootDurationTime += Time.deltaTime;
							if(shootDurationTime > 0.3f)
								avatar.Buttons = Buttons.None;
						}

						// Fire
						if(Time.time > nextShootTime)
						{
							// The next burst starts 0.25 to 1.55 s later: 0.15 plus a random 0.1
							// to 1.4.
							nextShootTime = Time.time + 0.15f + UnityEngine.Random.Range(0.1f, 1.4f);
							avatar.Buttons |= Buttons.Fire;
							shootDurationTime = 0;
						}
					}
					else
					{
						avatar.Buttons = Buttons.None;
					}
				}
			}
		}

		private readonly GameManager gameManager;
		private readonly HUDView hud;
		/// <summary>
		/// Ticked in order by Update. Index 0 is the first bot until UpdateWaitForFirstBlood
		/// removes it; later states only append.
		/// </summary>
		private readonly List<SimpleBotController> botControllers = new List<SimpleBotController>();
		private readonly Animation tutorialResultScreenAnimation;
		private readonly Image tutorialCinematicUp;
		private readonly Image tutorialCinematicDown;
		private readonly Transform playerTarget;
		private readonly TutorialObjectCollection tutorialObjectCollection;
		private readonly Transform grenadeSpawnpoints;

		private State state = State.MoveHint;
		/// <summary>
		/// Seconds since the current state began. Several handlers hold it at 0 so that their
		/// delays start only once a condition is met.
		/// </summary>
		private float stateTime;
		private bool botStart;
		private bool barrelsNotificationShow;
		/// <summary>
		/// Incremented by the barrel bullet receiver callback set in the constructor, from the
		/// first frame on.
		/// </summary>
		private int barrelsHit;
		private bool barrelsCollisionDestroyed;
		private bool battleDialogShow;
		private bool botsRun;
		/// <summary>
		/// Starts at the vehicle count found at construction and is only refreshed in
		/// UpdateGrenadeRoom.
		/// </summary>
		private int vehiclesCount;
		private bool grenadePickup;
		private bool grenadeThrow;
		private bool busCollision;

		/// <summary>
		/// Every named object and resource looked up here must exist, or construction throws. The
		/// flags set here leave the player with no movement input, attack, camera rotation, roll,
		/// sprint or knife until later states turn them back on.
		/// </summary>
		internal TutorialManager(GameManager gameManager)
		{
			this.gameManager = gameManager;
			hud = gameManager.HUD;
			playerTarget = GameObject.Find("TutorialPlayerTarget").transform;
			tutorialResultScreenAnimation = UnityEngine.Object.Instantiate(Resources.Load<GameObject>("Prefabs/UI/HUD/Tutorial/TutorialResultScreen"), hud.canvas.transform, false).GetComponent<Animation>();
			hud.playerHPProgressBar.gameObject.SetActive(false);
			tutorialCinematicUp = UnityEngine.Object.Instantiate(Resources.Load<GameObject>("Prefabs/UI/HUD/Tutorial/TutorialCinematicUp"), hud.canvas.transform, false).GetComponent<Image>();
			tutorialCinematicDown = UnityEngine.Object.Instantiate(Resources.Load<GameObject>("Prefabs/UI/HUD/Tutorial/TutorialCinematicDown"), hud.canvas.transform, false).GetComponent<Image>();
			tutorialObjectCollection = UnityEngine.Object.FindObjectOfType<TutorialObjectCollection>();
			grenadeSpawnpoints = GameObject.Find("TutorialGrenadeSpawnPoints").transform;
			hud.moveJoystick.gameObject.SetActive(false);
			vehiclesCount = gameManager.VehicleManager.vehicles.Count;
			// Hides the HUD stats background by its instantiated clone name.
			GameObject.Find("StatsBg(Clone)").SetActive(false);
			tutorialObjectCollection.trainAnimator.SetFloat("VelocityMultiplier", 2);
			Main.SendAnalyticsEventGlobal(new AnalyticsData("TutorialStart"));

			tutorialObjectCollection.externalCollision.SetActive(false);
			tutorialObjectCollection.marker.SetActive(false);
			tutorialObjectCollection.barrelsMarker.SetActive(false);

			gameManager.inputManager.disableAttack = true;
			// Counts every bullet the barrels receive, whichever avatar fired it.
			tutorialObjectCollection.barrelsBulletReceiver.OnAvatarBulletReceived = controller => barrelsHit++;
			gameManager.inputManager.disableVelocityByInput = true;
			gameManager.inputManager.disableCameraRotate = true;
			hud.consumables.SetRollButtonEnabled(false);
			foreach(GameObject vehicleDust in tutorialObjectCollection.vehicleDust)
			{
				vehicleDust.SetActive(false);
			}

			gameManager.disableInputManager = true;
			hud.sprintButton.gameObject.SetActive(false);
			hud.knifeButton.gameObject.SetActive(false);
		}

		internal void Update()
		{
			stateTime += Time.deltaTime;
			foreach(SimpleBotController botController in botControllers)
			{
				botController.Update();
			}

			// The bars begin to fade once the first state is left, or earlier if the player
			// crouches. At 0.7 alpha per second a fully opaque bar is gone in about 1.4 s. The
			// upper bar's alpha drives both bars.
			if(state > 0 || gameManager.AvatarManager.LocalAvatar.FootState == AvatarStates.FootState.Crouch)
			{
				float cinematicAlpha = tutorialCinematicUp.color.a;
				cinematicAlpha -= Time.deltaTime * 0.7f;
				if(cinematicAlpha < 0) cinematicAlpha = 0;
				tutorialCinematicUp.color = new Color(0, 0, 0, cinematicAlpha);
				tutorialCinematicDown.color = new Color(0, 0, 0, cinematicAlpha);
			}

			// Не даём патронам закончиться
			AvatarController localAvatar = gameManager.AvatarManager.LocalAvatar;
			// Tops the uzi back up to 30 each frame, but only once the player owns it.
			if(localAvatar.Inventory.ContainsKey(gameManager.ItemManager.uziItemId))
			{
				if(localAvatar.Inventory[gameManager.ItemManager.uziItemId] < 30)
					localAvatar.Inventory[gameManager.ItemManager.uziItemId] = 30;
			}

			// Latched once while the bus is animating and its checker still sees wagons. Nothing
			// else here reads it.
			if(!busCollision && tutorialObjectCollection.busAnimator.enabled && !tutorialObjectCollection.busCollisionChecker.WagonsNotFound)
			{
				busCollision = true;
			}

			switch(state)
			{
				case State.MoveHint:
					UpdateMoveHint();
					break;
				case State.MoveToBush:
					UpdateMoveToBush();
					break;
				case State.WaitForDialog1Close:
					UpdateWaitForDialog1Close();
					break;
				case State.WaitForBotMove:
					UpdateWaitForBotMove();
					break;
				case State.WaitForMoveToBot:
					UpdateWaitMoveToBot();
					break;
				case State.WaitForDialog2Close:
					UpdateWaitForDialog2Close();
					break;
				case State.WaitForFirstBlood:
					UpdateWaitForFirstBlood();
					break;
				case State.WaitForWeaponPickup:
					UpdateWaitForWeaponPickup();
					break;
				case State.WaitForBarrelsExplode:
					UpdateWaitForBarrelsExplode();
					break;
				case State.WaitForBotKill:
					UpdateWaitForBotKill();
					break;
				case State.WaitForTrainStop:
					UpdateWaitForTrainStop();
					break;
				case State.MoveToGrenadeRoom:
					UpdateMoveToGrenadeRoom();
					break;
				case State.MoveToGrenadeRoom2:
					UpdateMoveToGrenadeRoom2();
					break;
				case State.GrenadeRoom:
					UpdateGrenadeRoom();
					break;
				case State.Victory:
					UpdateVictory();
					break;
			}
		}

		/// <summary>
		/// Walks the player along their own facing at 3.5 until they are within 0.5 of the target.
		/// Resetting stateTime while walking makes the first dialog appear 1.7 s after arrival.
		/// </summary>
		void UpdateMoveHint()
		{
			if(Vector3.Distance(gameManager.AvatarManager.LocalAvatar.character.transform.position, playerTarget.position) > 0.5f)
			{
				gameManager.AvatarManager.LocalAvatar.Velocity = gameManager.AvatarManager.LocalAvatar.character.transform.forward * 3.5f;
				stateTime = 0;
				return;
			}

			// Input is handed back on arrival and set again on every waiting frame.
			gameManager.inputManager.disableVelocityByInput = false;
			gameManager.disableInputManager = false;

			if(stateTime > 1.7f)
			{
				gameManager.HUD.ShowDialog(LocalizationManager.GetLocalizedValue("tutorial_message_1"),
					LocalizationManager.GetLocalizedValue("tutorial_response_1"));
				state = State.WaitForDialog1Close;
				stateTime = 0;
			}
		}

		/// <summary>
		/// Reached after the second dialog is shown. The joystick appears only once that dialog is
		/// closed.
		/// </summary>
		void UpdateMoveToBush()
		{
			if(hud.DialogIsVisible)
			{
				stateTime = 0;
			}
			else
			{
				// Джостик активен только после закрытия диалога
				hud.moveJoystick.gameObject.SetActive(true);
			}

			AvatarController localAvatar = gameManager.AvatarManager.LocalAvatar;
			// In the strip x > -33.2, -4.6 < z < -2.8 the player loses control and is steered
			// toward the first bot at 3.5. The camera yaw comes from Atan2(x, z), so a direction
			// of (1, 0, 0) gives 90 degrees.
			if(localAvatar.character.transform.position.x > -33.2f && localAvatar.character.transform.position.z > -4.6f &&
				localAvatar.character.transform.position.z < -2.8f)
			{
				// Трюк, чтобы перса не выталкивало из стен
				Vector3 direction = botControllers[0].avatar.character.transform.position - localAvatar.character.transform.position;
				direction.y = 0;
				direction.Normalize();

				gameManager.disableInputManager = true;
				gameManager.CameraController.RotateToAngle(Mathf.Atan2(direction.x, direction.z) * Mathf.Rad2Deg);
				localAvatar.Velocity = direction * 3.5f;
			}

			// Reaching x > -31.4 and z > -3.45 removes the marker and gives control back.
			// UpdateWaitMoveToBot tests the same area first, so it shows the third dialog on the
			// next frame.
			if(localAvatar.character.transform.position.x > -31.4f && gameManager.AvatarManager.LocalAvatar.character.transform.position.z > -3.45f)
			{
				UnityEngine.Object.Destroy(tutorialObjectCollection.marker);
				tutorialObjectCollection.marker = null;
				localAvatar.Velocity = Vector3.zero;
				gameManager.disableInputManager = false;
				Main.SendAnalyticsEventGlobal(new AnalyticsData("TutorialMovedToBush"));

				state = State.WaitForMoveToBot;
				stateTime = 0;
			}
		}

		void UpdateWaitMoveToBot()
		{
			if(gameManager.AvatarManager.LocalAvatar.character.transform.position.x > -31.4f &&
				gameManager.AvatarManager.LocalAvatar.character.transform.position.z > -3.45f)
			{
				// Clears only the Fire bit and leaves other held buttons set.
				gameManager.AvatarManager.LocalAvatar.Buttons &= ~Buttons.Fire;
				gameManager.HUD.HideNotification();
				gameManager.HUD.ShowDialog(LocalizationManager.GetLocalizedValue("tutorial_message_3"), LocalizationManager.GetLocalizedValue("tutorial_response_3"));
				state = State.WaitForDialog2Close;
				stateTime = 0;
				return;
			}

			// Repeats the steering strip from UpdateMoveToBush while this state waits for the same
			// finishing area.
			AvatarController localAvatar = gameManager.AvatarManager.LocalAvatar;
			if(localAvatar.character.transform.position.x > -33.2f && localAvatar.character.transform.position.z > -4.6f &&
				localAvatar.character.transform.position.z < -2.8f)
			{
				// Трюк, чтобы перса не выталкивало из стен
				Vector3 direction = botControllers[0].avatar.character.transform.position - localAvatar.character.transform.position;
				direction.y = 0;
				direction.Normalize();

				gameManager.disableInputManager = true;
				gameManager.CameraController.RotateToAngle(Mathf.Atan2(direction.x, direction.z) * Mathf.Rad2Deg);
				localAvatar.Velocity = direction * 3.5f;
			}
		}

		void UpdateWaitForDialog1Close()
		{
			// First throws if no non-local avatar exists. The bot created here becomes
			// botControllers[0], which the following states index directly.
			if(!gameManager.HUD.DialogIsVisible)
			{
				// Создание контроллера бота
				AvatarController botAvatar = gameManager.AvatarManager.avatars.First(a => !a.isLocalAvatar);
				botAvatar.IsEnabledLocalTransformSimulation = true;
				botControllers.Add(new SimpleBotController(botAvatar, "TutorialBotWaypoints") { moveSpeed = 4 });

				// Binocular mode stays off for the rest of the tutorial; no later state turns it
				// back on.
				gameManager.CameraController.disableBinocularMode = true;
				state = State.WaitForBotMove;
				stateTime = 0;
			}
		}

		void UpdateWaitForBotMove()
		{
			SimpleBotController botController = botControllers[0];
			// Until the bot finishes its path or dies, the camera tracks it and stateTime stays 0.
			// After that a 0.8 s pause comes before the marker and the second dialog.
			if(botController.IsCompleteMove || botController.avatar.Health <= 0)
			{
				// Turned on every frame of the pause, not just once.
				tutorialObjectCollection.externalCollision.SetActive(true);
				if(stateTime >= 0.8f)
				{
					tutorialObjectCollection.marker.SetActive(true);
					hud.ShowDialog(LocalizationManager.GetLocalizedValue("tutorial_message_2"), LocalizationManager.GetLocalizedValue("tutorial_response_2"));
					// Camera rotation is unlocked here, after the bot demonstration.
					gameManager.inputManager.disableCameraRotate = false;
					state = State.MoveToBush;
					stateTime = 0;
				}
			}
			else
			{
				stateTime = 0;
				Vector3 direction = botController.avatar.character.transform.position - gameManager.AvatarManager.LocalAvatar.character.transform.position;
				direction.y = 0;
				direction.Normalize();
				gameManager.CameraController.RotateToAngle(Mathf.Atan2(direction.x, direction.z) * Mathf.Rad2Deg);
			}
		}

		void UpdateWaitForDialog2Close()
		{
			if(!gameManager.HUD.DialogIsVisible)
			{
				// Unlocks attack and shows the knife button with its animator, but turns movement
				// input off again until the first bot dies.
				gameManager.inputManager.disableAttack = false;
				hud.knifeButton.gameObject.SetActive(true);
				hud.knifeButton.GetComponent<Animator>().enabled = true;
				hud.moveJoystick.Reset();
				gameManager.inputManager.disableVelocityByInput = true;
				state = State.WaitForFirstBlood;
				stateTime = 0;
			}
		}

		void UpdateWaitForFirstBlood()
		{
			// The bot is removed from the list the moment it dies, so index 0 no longer refers to
			// it in later states.
			SimpleBotController bot = botControllers[0];
			if(bot.avatar.Health <= 0)
			{
				gameManager.inputManager.disableVelocityByInput = false;
				botControllers.RemoveAt(0);
				Main.SendAnalyticsEventGlobal(new AnalyticsData("TutorialKilledFirstBot"));

				// Заставляем игрока поднять пистолет, чтобы он попал в инвентарь
				gameManager.LootManager.SetItem(700, gameManager.ItemManager.uziItemId, bot.avatar.character.transform.position);
				gameManager.LootManager.ApplyParabolicTrajectory(700);

				hud.ShowDialog(LocalizationManager.GetLocalizedValue("tutorial_message_4"), LocalizationManager.GetLocalizedValue("tutorial_response_4"));

				// Сброс состояния UI кнопки ножа, в противном случае возникает Bug, из-за которого кнопка не доступна.
				var hudKnifeAnimation = hud.knifeButton.GetComponent<Animator>();
				// Rebind resets the animator to its default pose, and Update(0) applies that pose
				// at once before the animator is disabled.
				hudKnifeAnimation.Rebind();
				hudKnifeAnimation.Update(0);
				hudKnifeAnimation.enabled = false;

				state = State.WaitForWeaponPickup;
				stateTime = 0;
			}
		}

		void UpdateWaitForWeaponPickup()
		{
			// Passes when the loot list is empty, so removing any loot item counts, not only the
			// uzi.
			if(gameManager.LootManager.items.Count == 0)
			{
				hud.ShowDialog(LocalizationManager.GetLocalizedValue("tutorial_message_5"), LocalizationManager.GetLocalizedValue("tutorial_response_5"));
				tutorialObjectCollection.barrelsMarker.SetActive(true);

				state = State.WaitForBarrelsExplode;
				stateTime = 0;
			}
		}

		void UpdateWaitForBarrelsExplode()
		{
			if(!barrelsNotificationShow && !hud.DialogIsVisible)
			{
				barrelsNotificationShow = true;
			}

			// Для сокращения ожидания взрыва 
			if(barrelsHit > 5)
			{
				CameraShake.Shake(1, 1.3f);
				UnityEngine.Object.Destroy(tutorialObjectCollection.truckCollision);
				tutorialObjectCollection.truckCollision = null;

				// The explosion is driven by enabling its animator. UpdateWaitForBotKill later
				// watches that animator's progress.
				tutorialObjectCollection.barrelsExplosionAnimator.enabled = true;
				Main.SendAnalyticsEventGlobal(new AnalyticsData("TutorialWeaponPickup"));

				tutorialObjectCollection.barrelsMarker.SetActive(false);

				state = State.WaitForBotKill;
				stateTime = 0;
			}
		}

		void UpdateWaitForBotKill()
		{
			if(!barrelsCollisionDestroyed)
			{
				// normalizedTime counts completed loops, so this waits until the current animator
				// state has run more than seven times its length. Then the barrel collision is
				// removed and the debris goes onto the Item layer.
				if(tutorialObjectCollection.barrelsExplosionAnimator.GetCurrentAnimatorStateInfo(0).normalizedTime > 7)
				{
					barrelsCollisionDestroyed = true;
					tutorialObjectCollection.barrelsCollision.SetActive(false);
					Utility.SetLayerRecursively(tutorialObjectCollection.barrelsExplosionAnimator.gameObject, LayerMask.NameToLayer("Item"));
				}
			}

			AvatarController localAvatar = gameManager.AvatarManager.LocalAvatar;

			// Shown every frame the player stands at x > -16 and z > 0.
			if(localAvatar.character.transform.position.x > -16 && localAvatar.character.transform.position.z > 0)
				hud.weaponSlots.SetVisible(true);

			if(!battleDialogShow)
			{
				// Crossing x > -15.5 shows the battle dialog once. The bots start only after it is
				// closed.
				if(localAvatar.character.transform.position.x > -15.5f)
				{
					battleDialogShow = true;
					hud.ShowDialog(LocalizationManager.GetLocalizedValue("tutorial_message_6"), LocalizationManager.GetLocalizedValue("tutorial_response_6"));
				}
			}
			else
			{
				if(!botsRun && !hud.DialogIsVisible)
				{
					botsRun = true;
					int botIndex = 0;
					foreach(AvatarController avatar in gameManager.AvatarManager.avatars)
					{
						if(avatar.Health > 0 && !avatar.isLocalAvatar)
						{
							// Up to three living non-local avatars get attacking controllers. Bot
							// 0 gets no waypoints and holds its spot; bots 1 and 2 use
							// TutorialBotWaypoints3 and TutorialBotWaypoints4, since botIndex + 2
							// maps 1 to 3.
							botControllers.Add(new SimpleBotController(avatar, botIndex == 0 ? null : String.Format("TutorialBotWaypoints{0}", botIndex + 2),
								true) { moveSpeed = 4 });

							botIndex++;
							if(botIndex == 3)
								break;
						}
					}
				}

				// Логика ботов
				foreach(SimpleBotController botController in botControllers)
				{
					if(botController.IsCompleteMove && botController.avatar.Health > 0)
					{
						// A bot shoots only while the player is past x = -15.5 and the bot is
						// Visible.
						botController.enableAttack = localAvatar.character.transform.position.x > -15.5f && botController.avatar.Visible;
						// A t of 15 is clamped to 1, so WishDirection becomes the raw,
						// unnormalized vector to the player on every frame.
						botController.avatar.WishDirection = Vector3.Lerp(botController.avatar.WishDirection,
							localAvatar.character.transform.position - botController.avatar.character.transform.position, 15);
					}
				}
			}

			// Fires when the local client's kill counter equals exactly 4. The check runs even
			// before the bots are started.
			if(gameManager.LocalClient.kills == 4)
			{
				Main.SendAnalyticsEventGlobal(new AnalyticsData("TutorialKilledNextBots"));
				state = State.WaitForTrainStop;
				stateTime = 0;

				// Clears all loot, then strips the player's weapon and unequips the primary slot.
				gameManager.LootManager.Cleanup();

				localAvatar.ResetWeapon();
				localAvatar.Equipment.UnequipItem(EquipmentSlotType.PrimaryWeapon);
			}
		}

		void UpdateWaitForTrainStop()
		{
			// Hides each wagon once it passes z = 32.
			foreach(GameObject wagon in tutorialObjectCollection.trainWagons)
			{
				if(wagon.transform.position.z > 32)
					wagon.SetActive(false);
			}

			// When the train checker finds no wagons, every railway gate animator starts.
			if(tutorialObjectCollection.trainChecker.WagonsNotFound)
			{
				foreach(Animator doorAnimator in tutorialObjectCollection.railwayGateAnimators)
				{
					doorAnimator.enabled = true;
				}

				state = State.MoveToGrenadeRoom;
				stateTime = 0;
			}
		}

		void UpdateMoveToGrenadeRoom()
		{
			// Keeps hiding wagons that pass z = 32, as in the previous state.
			foreach(GameObject wagon in tutorialObjectCollection.trainWagons)
			{
				if(wagon.transform.position.z > 32)
					wagon.SetActive(false);
			}

			// Passing x = 2.2 starts the bus and puts the first two living bots into vehicles 1
			// and 2. The pre-increment gives the ids 1 and 2.
			if(gameManager.AvatarManager.LocalAvatar.character.transform.position.x > 2.2f)
			{
				state = State.MoveToGrenadeRoom2;
				stateTime = 0;

				tutorialObjectCollection.busAnimator.enabled = true;

				int botIndex = 0;
				foreach(AvatarController avatar in gameManager.AvatarManager.avatars)
				{
					if(avatar.Health > 0 && !avatar.isLocalAvatar)
					{
						avatar.EnterInVehicle(gameManager.VehicleManager.GetVehicle(++botIndex));

						if(botIndex == 2)
							break;
					}
				}

			}
		}

		void UpdateMoveToGrenadeRoom2()
		{
			Vector3 localAvatarPosition = gameManager.AvatarManager.LocalAvatar.character.transform.position;
			// Entering x > 8.6, z > 22.7 starts the animated vehicles and their dust, and hides
			// the grenade room marker.
			if(localAvatarPosition.x > 8.6f && localAvatarPosition.z > 22.7f)
			{
				foreach(Animator animator in tutorialObjectCollection.animatedVehicles)
				{
					animator.enabled = true;
				}

				foreach(GameObject t in tutorialObjectCollection.vehicleDust)
				{
					t.SetActive(true);
				}

				tutorialObjectCollection.grenadeRoomMarker.SetActive(false);

				state = State.GrenadeRoom;
				stateTime = 0;
			}
		}

		void UpdateGrenadeRoom()
		{
			int currentVehicleCount = gameManager.VehicleManager.vehicles.Count;
			if(currentVehicleCount != vehiclesCount)
			{
				vehiclesCount = currentVehicleCount;
			}

			// Runs once, 3 s into the state, because the array is nulled afterwards. Each animated
			// vehicle's pose is copied onto vehicle i + 1, and then the animated copy is
			// destroyed.
			if(tutorialObjectCollection.animatedVehicles != null && stateTime > 3)
			{
				foreach(GameObject vehicleDust in tutorialObjectCollection.vehicleDust)
				{
					// Detaches the dust effects with their local values now read as world values,
					// so they stay when their parents are destroyed.
					vehicleDust.transform.SetParent(null, false);
				}

				for(int i = 0; i < tutorialObjectCollection.animatedVehicles.Length; i++)
				{
					Vector3 pos = tutorialObjectCollection.animatedVehicles[i].transform.position;
					Quaternion rot = tutorialObjectCollection.animatedVehicles[i].transform.rotation;
					gameManager.VehicleManager.GetVehicle(i + 1).gameObject.transform.position = pos;
					gameManager.VehicleManager.GetVehicle(i + 1).gameObject.transform.rotation = rot;
					UnityEngine.Object.Destroy(tutorialObjectCollection.animatedVehicles[i].gameObject);
				}
				tutorialObjectCollection.animatedVehicles = null;
			}

			// Runs once, 0.4 s in. The first two living bots are skipped because they sit in
			// vehicles. Bots 2 to 6 get TutorialBotWaypoints5 to 9 through botIndex + 3, so five
			// at most.
			if(stateTime > 0.4f && !botStart)
			{
				botStart = true;

				int botIndex = 0;
				foreach(AvatarController avatar in gameManager.AvatarManager.avatars)
				{
					if(avatar.Health > 0 && !avatar.isLocalAvatar)
					{
						if(botIndex >= 2)
						{
							botControllers.Add(new SimpleBotController(avatar, String.Format("TutorialBotWaypoints{0}", botIndex + 3), true)
							                   { moveSpeed = 4 });
						}

						botIndex++;
						if(botIndex == 7)
							break;
					}
				}
			}

			AvatarController localAvatar = gameManager.AvatarManager.LocalAvatar;
			// After the first pickup the grenade count is held at one or more every frame.
			if(grenadePickup)
			{
				if(!localAvatar.Inventory.ContainsKey(gameManager.ItemManager.GrenadeItemId) ||
					localAvatar.Inventory[gameManager.ItemManager.GrenadeItemId] < 1)
					localAvatar.Inventory[gameManager.ItemManager.GrenadeItemId] = 1;
			}
			else if(localAvatar.Inventory.ContainsKey(gameManager.ItemManager.GrenadeItemId))
			{
				grenadePickup = true;
				hud.ShowDialog(LocalizationManager.GetLocalizedValue("tutorial_message_7"), LocalizationManager.GetLocalizedValue("tutorial_response_7"));
				Main.SendAnalyticsEventGlobal(new AnalyticsData("TutorialGrenadePickup"));

				// Подсвечиваем гренаду в HUD'e
				hud.consumables.ForceHighlight(gameManager.ItemManager.GrenadeItemId);
			}

			// Latches on the first frame the player is in the UsingConsumable state. Until then
			// the grenade slot is highlighted every frame.
			if(!grenadeThrow && localAvatar.CurrentState == AvatarController.State.UsingConsumable)
			{
				grenadeThrow = true;
			}

			if(!grenadeThrow)
			{
				hud.consumables.ForceHighlight(gameManager.ItemManager.GrenadeItemId);
			}

			Vector3 playerPosition = localAvatar.character.transform.position;
			// Within 0.6 of this fixed point the joystick is hidden and reset and the player is
			// stopped, on every frame they stay there.
			if(Vector3.Distance(playerPosition, new Vector3(10.7f, 3.77f, 27.4f)) < 0.6f)
			{
				hud.moveJoystick.gameObject.SetActive(false);
				hud.moveJoystick.Reset();
				localAvatar.Velocity = Vector3.zero;
			}

			// Логика ботов
			foreach(SimpleBotController botController in botControllers)
			{
				if(botController.IsCompleteMove && botController.avatar.Health > 0)
				{
					// t of 15 clamps to 1, as in UpdateWaitForBotKill, so bots face the player
					// directly.
					botController.avatar.WishDirection = Vector3.Lerp(botController.avatar.WishDirection,
						playerPosition - botController.avatar.character.transform.position, 15);
				}
			}

			// Если у игрока закончились гранаты, то спавним новые
			if(!localAvatar.Inventory.ContainsKey(gameManager.ItemManager.GrenadeItemId) ||
				localAvatar.Inventory[gameManager.ItemManager.GrenadeItemId] == 0)
			{
				// Grenades spawn only when no loot is left. Since the count is held at one or more
				// after the first pickup, this in effect places the grenades before that pickup.
				if(gameManager.LootManager.items.Count == 0)
				{
					int spawnpointCount = grenadeSpawnpoints.childCount;
					for(int i = 0; i < spawnpointCount; i++)
					{
						// Loot ids are 20 plus the spawn point index, so three child points give
						// ids 20, 21 and 22.
						gameManager.LootManager.SetItem(20 + i, gameManager.ItemManager.GrenadeItemId, grenadeSpawnpoints.GetChild(i).position);
					}
				}
			}

			// Проверяем, что все боты умерли
			if(gameManager.AvatarManager.avatars.Count(a => !a.isLocalAvatar && a.Health > 0 &&
					a.CurrentState != AvatarController.State.InVehicle) == 0)
			{
				tutorialResultScreenAnimation.Play();
				tutorialObjectCollection.finishHelicopter.SetActive(true);
				Main.SendAnalyticsEventGlobal(new AnalyticsData("TutorialFinish"));
				// Stores the finished flag in PlayerPrefs.
				PlayerPrefs.SetInt("tutorial_state", 1);

				state = State.Victory;
				stateTime = 0;
			}
		}

		void UpdateVictory()
		{
			// For the first 2 s nothing happens. After that a touch returns to the main menu, and
			// after 8 s it returns on its own. The call repeats every frame until the scene
			// changes.
			if(stateTime > 2.0f)
			{
				if(stateTime > 8.0f || Input.touchCount > 0)
				{
					Main.LoadMainMenu();
				}
			}
		}
	}
}
