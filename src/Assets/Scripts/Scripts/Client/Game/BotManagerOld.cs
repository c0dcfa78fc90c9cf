/*
 * Drives computer-controlled avatars. It spawns bots for the local player, equips them, runs a
 * per-frame decision and steering loop, and applies damage, the downed (knee) state and death to
 * them. Update is the per-frame entry point: it spawns pending bots, ticks buffs, then calls
 * ProcessAI and ProcessBotView for each living bot. ProcessAI picks the target, firing, consumable
 * and destination, and ProcessBotView turns those choices into NavMeshAgent movement, buttons and
 * item use. HitBot, ExplodeBots, SetKneeState and KillBot form the damage path, ending in BotDeath
 * and the death log. Waypoint, spawn-point and hide-point queries read scene transforms found by
 * name and filter them by the play zone.
 */
namespace Client.Game {




	class BotManagerOld {
		/// <summary>
		/// Aggressive bots chase or scout toward their target when they cannot shoot. Stealth bots
		/// instead move to hide points, and while firing have a small chance per decision to break
		/// off toward an unstuck point.
		/// </summary>
		public enum BotTemperament {
			Agressive,
			Stealth,
		}
		/// <summary>
		/// Per-bot AI state shared by ProcessAI, which writes decisions, and ProcessBotView, which
		/// executes them. Timers count down in seconds of frame time unless noted.
		/// </summary>
		internal class BotController {
			public AvatarController avatarController;
			public UnityEngine.AI.NavMeshAgent navAgent;
			public BotTemperament temperament;
			public string name;

			/// <summary>
			/// Avatar id the bot is engaging. ProcessAI resets it to the local avatar each pass
			/// before picking the nearest detectable avatar.
			/// </summary>
			public int targetId;
			/// <summary>
			/// Seconds accumulated toward the next tick of each buff, indexed by BuffType. The
			/// remainder below one period carries over between frames.
			/// </summary>
			public float[] buffTime = new float[(int)Client.Game.Buffs.BuffType.Last];

			public UnityEngine.Vector3 velocity;

			public float speed;
			public bool fire;
			/// <summary>
			/// Item id to use in the next ProcessBotView, or -1 for none. It is cleared after use.
			/// </summary>
			public int consumable = -1;
			/// <summary>
			/// Decision time left before the next offensive-consumable roll. It is decremented by
			/// the reaction interval, not by frame time.
			/// </summary>
			public float consumableTimer = 3f;
			public UnityEngine.Vector3 look;

			/// <summary>
			/// Manual steering direction used while navEnabled is false. It is normalized at the
			/// end of ProcessAI.
			/// </summary>
			public UnityEngine.Vector3 offsetVector;
			/// <summary>
			/// When true the NavMeshAgent follows a path to target. When false ProcessBotView moves
			/// the bot along offsetVector.
			/// </summary>
			public bool navEnabled;

			public UnityEngine.Vector3 target;
			public UnityEngine.Vector3 waypoint;
			public UnityEngine.Vector3 waypointLine;

			/// <summary>
			/// Clamped to [-1, 2]. It rises while the bot moves freely and falls while it is stuck;
			/// going negative requests an unstuck move.
			/// </summary>
			public float aggressionTimer = 1f;
			/// <summary>
			/// Seconds until the next full decision in ProcessAI, refilled from GetReactionTime.
			/// </summary>
			public float reactionTimer;
			/// <summary>
			/// While positive, the bot keeps navigating to its unstuck point and moves 14% faster
			/// in manual steering. Stuck detection runs only once it is negative.
			/// </summary>
			public float unstuckTimer = 1f;
			public float strafeTimer = 4f;

			public bool stuck;

			public bool wantUnstuck;
			public bool strafeLeft;
			public bool goAway;

			/// <summary>
			/// Reset to 3 or 2 whenever an enemy can be seen or heard. Below zero an aggressive bot
			/// starts scouting; below -2 a stealth roll becomes possible.
			/// </summary>
			public float seekTimer = 3f;
			public float scoutTimer = 3f;
			public bool scoutMode;

			public bool finishingMode;
			/// <summary>
			/// Set once the bot's death, or a remote bot's timeout, has been handled. This makes
			/// the loot drop and OnDeath run a single time, and the bot is skipped afterwards.
			/// </summary>
			public bool deathProcessed;

			/// <summary>
			/// Peer ids of non-bot, non-local avatars that are not hidden, rebuilt on each
			/// ProcessAI pass.
			/// </summary>
			public System.Collections.Generic.List<int> nearAvatars = new System.Collections.Generic.List<int>();

			public bool escapePointDefined;
			/// <summary>
			/// Value in [-1, 1] set at spawn. It scales how much stronger nearby visible avatars
			/// must be before the bot wants to retreat.
			/// </summary>
			public float bravery;
		}
		internal class BotDeathLog {
			public int killerId;
			public int victimId;
		}
		internal readonly GameManager gameManager;

		/// <summary>
		/// Bots simulated by this client from spawn. Bots in remoteBots come from InitRemoteBot and
		/// only get local AI while their network updates are stale.
		/// </summary>
		internal readonly System.Collections.Generic.List<BotController> bots = new System.Collections.Generic.List<BotController>(32);
		internal readonly System.Collections.Generic.List<BotController> remoteBots = new System.Collections.Generic.List<BotController>(32);

		/// <summary>
		/// One entry per bot killed through KillBot, added together with an increment of
		/// BotPacketId.
		/// </summary>
		internal System.Collections.Generic.List<BotDeathLog> botDeathLog = new System.Collections.Generic.List<BotDeathLog>(16);

		/// <summary>
		/// Bot avatar ids start here, and KillBot treats any victim id at or above this value as a
		/// bot. InitBot adds 50 per local avatar id plus a running instance counter, so local id 1
		/// and instance 2 give 252.
		/// </summary>
		internal const int BotAvatarIdOffset = 200;
		int botInstanceId = 0;

		internal int BotCount = 0;

		// Number of spawned bots
		int botSpawnedCount = 0;
		// Number of bot packets on client
		internal int BotPacketId = 0;

		/// <summary>
		/// Destination for every bot while the local player is absent or hidden. It holds the
		/// waypoint picked by whichever bot last chose one in ProcessAI.
		/// </summary>
		internal UnityEngine.Vector3 botFakeTarget = UnityEngine.Vector3.zero;

		float resumeTime;

		/// <summary>
		/// Grows with the share of players eliminated, eased quadratically. With 20 players in
		/// total and 10 alive, progress is 0.5 and lerp is 0.25, giving min + 0.25 × (max − min).
		/// With everyone alive it returns the minimum. Assigning to it has no effect.
		/// </summary>
		internal float BotDamageMultiplier {
			get {
				var progress = 1f - UnityEngine.Mathf.Clamp01((float)gameManager.alivePlayersCount / Client.MonoBehaviours.Settings.Instance.totalPlayerCount);
				var lerp = progress * progress;

				return UnityEngine.Mathf.Lerp(Client.MonoBehaviours.Settings.Instance.botSettings.botDamageMultiplierMin, Client.MonoBehaviours.Settings.Instance.botSettings.botDamageMultiplierMax, lerp);
			}
			set {

			}
		}

		UnityEngine.Transform botWayPoints;
		Client.MonoBehaviours.StealthAvatarZone[] botBushPoints;
		int collisionMask;
		/// <summary>
		/// Scene lookups happen once here. The waypoint root must exist under the searched name,
		/// and the stealth zones present at construction are the only hide points GetHidePoint
		/// uses. The mask covers the Default and Vehicle layers for the steering overlap and sphere
		/// casts.
		/// </summary>
		internal BotManagerOld(GameManager gameManager) {

			collisionMask = UnityEngine.LayerMask.GetMask("Default", "Vehicle");

			botWayPoints = UnityEngine.GameObject.Find("BotWayPoints").transform;

			this.gameManager = gameManager;

			botBushPoints = UnityEngine.Object.FindObjectsOfType<Client.MonoBehaviours.StealthAvatarZone>();

		}

		/// <summary>
		/// Does nothing while there is no local avatar or it is hidden, and for victim ids below
		/// BotAvatarIdOffset. For a bot it plays the death, appends a log entry and increments
		/// BotPacketId.
		/// </summary>
		internal void KillBot(int killerId, int victimId, int damage = 0) {
			AvatarController avatarController = gameManager.AvatarManager.LocalAvatar;
			if (avatarController == null || avatarController.CurrentState == AvatarController.State.Hidden)
				return;
			if (victimId >= BotAvatarIdOffset) {
				BotDeath(killerId, victimId, false, damage);

				botDeathLog.Add(new BotDeathLog()
				{
					killerId = killerId,
					victimId = victimId
				});
				BotPacketId++;
				return;
			}
		}
		/// <summary>
		/// Downs a bot instead of killing it. Health becomes the absolute value of deathHealth, and
		/// a KneeStateRegen buff is added with kneeStateTime ticks and a period of 1. Each buff in
		/// the listed set is switched off with zero ticks left. Non-bots and bots already kneeling
		/// are left unchanged.
		/// </summary>
		void SetKneeState(AvatarController avatar) {
			if (!avatar.IsBot || avatar.CurrentState == AvatarController.State.Knee)
				return;
			avatar.SetKneeState();
			var amount = Client.MonoBehaviours.Settings.Instance.kneeStateSettings.kneeStateRegenDoT;
			var time = Client.MonoBehaviours.Settings.Instance.kneeStateSettings.kneeStateTime;
			avatar.AddBuff(Client.Game.Buffs.BuffType.KneeStateRegen, (int)time, 1f, amount, amount);
			avatar.Health = UnityEngine.Mathf.Abs(Client.MonoBehaviours.Settings.Instance.kneeStateSettings.deathHealth);

			var allowedBuffs = new Client.Game.Buffs.BuffType[] { Client.Game.Buffs.BuffType.Stun, Client.Game.Buffs.BuffType.Burn, Client.Game.Buffs.BuffType.Invisibility, Client.Game.Buffs.BuffType.Berserk, Client.Game.Buffs.BuffType.DefenceMode, Client.Game.Buffs.BuffType.FinishingAdrenaline };
			foreach (var type in allowedBuffs) {
				var typeIndex = (int)type;
				var buffInfo = avatar.buffs[typeIndex];
				if (buffInfo != null) {
					buffInfo.isActive = false;
					buffInfo.remainingTicks = 0;
				}
			}
			return;
		}
		/// <summary>
		/// Plays the death with an impulse computed from the killer, victim and damage. With
		/// isLocal true it skips a victim that is the local avatar. An unknown victim id does
		/// nothing.
		/// </summary>
		internal void BotDeath(int killerId, int victimId, bool isLocal, int damage = 0) {
			AvatarController victimAvatar = gameManager.AvatarManager.GetAvatar(victimId);
			if (victimAvatar != null) {
				if (!isLocal || victimAvatar.peerId != gameManager.AvatarManager.LocalAvatarId) {
					UnityEngine.Vector3 hitImpulse = gameManager.GetDeathShotImpulse(gameManager.AvatarManager.GetAvatar(killerId), victimAvatar, damage);
					victimAvatar.OnDeath(hitImpulse);
				}
			}
		}
		/// <summary>
		/// The name is deterministic for a given game seed and id. The id equal to
		/// BotAvatarIdOffset also gets a random offset of 0–99 added to its seed.
		/// </summary>
		internal string PopBotName(int id) {
			var seed = gameManager.random.GetSeed() + (ulong)id;
			if (id == BotAvatarIdOffset)// Dummy bot
				seed += (ulong)UnityEngine.Random.Range(0, 100);
			return RandomUserGenerator.GenerateRandomUserName(seed);
		}
		/// <summary>
		/// Returns the stored name of a spawned local bot. For any other id, including remote bots,
		/// it regenerates the name with PopBotName.
		/// </summary>
		internal string GetBotName(int id) {

			for (int i = bots.Count - 1; i >= 0; --i) {
				if (bots[i].avatarController.id == id) {
					return bots[i].name;
				}
			}
			return PopBotName(id);
		}
		/// <summary>
		/// Order matters here. Spawning and test scenarios run only while the local player is
		/// present, remote bots are reconciled next, and local bots come last so their buffs apply
		/// before the death check and the AI pass.
		/// </summary>
		internal void Update() {

			var resumeTime = this.resumeTime;

			var time = gameManager.GameTime;
			if (gameManager.AvatarManager.LocalAvatar != null && gameManager.AvatarManager.LocalAvatar.CurrentState != AvatarController.State.Hidden) {
				// Spawns every outstanding bot in one frame until botSpawnedCount reaches
				// BotCount. A null from InitBot stops the loop for this frame.
				while (botSpawnedCount < BotCount)
					if (InitBot() == null)
						break;

				// Проигрывание тестовых сценариев
				BotTest test = null;

				for (int i = 0; i < BotTest.tests.Length; i++) {
					// In singleplayer, holding a number-row key picks a test scenario: KeyCode 49
					// is Alpha1, so key 1 selects test 0, key 2 selects test 1, and so on.
					if (gameManager.gameMode == GameMode.Singleplayer && UnityEngine.Input.GetKey((UnityEngine.KeyCode)(49 + i))) {
						test = BotTest.tests[i];
						break;
					}
				}
				if (test != null) {
					// Slows time to a tenth while the scenario plays.
					this.resumeTime = gameManager.GameTime + 2f;
					UnityEngine.Time.timeScale = 0.1f;

					// изменяем позицию игрока
					gameManager.AvatarManager.LocalAvatar.character.transform.localPosition = test.playerSettings.position;

					// Living bots are matched to the test's bot settings in list order, and dead
					// bots are skipped without using up a setting. The agent is disabled around
					// the teleport so the position is set while the agent is not driving the
					// transform.
					for (int i = 0, j = 0; i < bots.Count && j < test.botSettings.Length; i++) {
						var bot = bots[i];
						if (bot.avatarController.Health > 0) {
							bot.navAgent.enabled = false;
							bot.avatarController.character.transform.localPosition = test.botSettings[j].position;
							bot.avatarController.Health = test.botSettings[j].health;
							bot.navAgent.enabled = true;

							j++;
						}
					}
					// Gives five of item 2 and equips it before the scenario is requested.
					gameManager.AvatarManager.LocalAvatar.Inventory[2] = 5;
					gameManager.RequestLocalPlayerEquip(2, Client.Game.Items.EquipmentSlotType.None);

					((MultiplayerGameManager)gameManager).RequestTestBot(test);
				}
			}

			var time2 = gameManager.GameTime;

			// Problem bots have been already left. Cleaning
			for (int i = remoteBots.Count - 1; i >= 0; --i) {
				// Each remote bot falls into one of three cases by the age of its last network
				// update. Under 3 s with a living, visible avatar, the agent stays off and the
				// network drives it. Over 15 s, it is treated as dead once. Otherwise, including a
				// recent update for a dead or hidden avatar, local AI takes over.
				var bot = remoteBots[i];

				if (bot.deathProcessed)
					continue;
				if (bot.avatarController.lastReceivedTime > time2 - 3f) {
					var avatar = gameManager.AvatarManager.GetAvatar(bot.avatarController.peerId);
					if (avatar != null && avatar.Health > 0 && avatar.CurrentState != AvatarController.State.Hidden) {
						if (bot.navAgent == null)
							continue;
						bot.navAgent.enabled = false;
						continue;
					}

				}
				if (bot.avatarController.lastReceivedTime < time2 - 15f) {
					bot.deathProcessed = true;
					bot.navAgent.enabled = false;
					bot.navAgent = null;

					CreateBotDeathItems(bot);

					if (bot.avatarController.CurrentState != AvatarController.State.Hidden) {
						bot.avatarController.OnDeath(UnityEngine.Vector3.zero);
					}
				} else {

					bot.navAgent.enabled = true;

					// A large timer keeps the bot in navigation mode toward the unstuck point
					// instead of combat steering.
					bot.unstuckTimer = 100f;
					bot.target = GetUnstuckPoint(bot);

					ProcessAI(bot);
					ProcessBotView(bot);
				}
			}

			// For each local bot: tick its buffs, then handle death, stun or a normal AI frame.
			foreach (var bot in bots) {
				if (bot.deathProcessed)
					continue;
				// Elapsed frame time is converted into whole buff ticks, never more than
				// remainingTicks. With period 0.5 and 1.2 s accumulated, two ticks apply and 0.2 s
				// carries over. Firing ends invisibility at once, and a buff with no ticks left is
				// deactivated.
				for (int j = 0; j < (int)Client.Game.Buffs.BuffType.Last; j++) {
					var info = bot.avatarController.GetBuffInfo((Buffs.BuffType)j);
					if (info.isActive) {
						if (info.remainingTicks == 0)
							info.isActive = false;
						if (info.buffType == Client.Game.Buffs.BuffType.Invisibility) {
							if (bot.fire) {
								info.isActive = false;
							}
						}
						if (info.isActive) {
							int applyCount = 0;
							bot.buffTime[j] += UnityEngine.Time.deltaTime;
							applyCount = (int)(bot.buffTime[j] / info.period);
							bot.buffTime[j] -= info.period * applyCount;

							var remTicks = info.remainingTicks;
							applyCount = UnityEngine.Mathf.Min(applyCount, info.remainingTicks);

							while (applyCount > 0) {
								// rt is the tick count after this tick, and it is written back
								// through SetBuffDuration.
								int rt = info.remainingTicks - 1;

								applyCount--;
								if (info.remainingTicks == 0)
									info.isActive = false;

								if (info.buffType == Client.Game.Buffs.BuffType.Bleed || info.buffType == Client.Game.Buffs.BuffType.Burn) {


									// Damage over time goes through HitBot with the bot as its own
									// shooter and weapon -1. It is capped at Health − 1, so one
									// tick leaves at least 1 health before any modifier or shield.
									HitBot(bot.avatarController.id, bot.avatarController, -1, UnityEngine.Mathf.Min(info.amount, bot.avatarController.Health - 1), false);
								}

								if (info.buffType == Client.Game.Buffs.BuffType.KneeStateRegen) {

									// Each knee-regen tick adds kneeStateRegenDoT. The bot stands
									// up with kneeStateMaxHealth when ticks run out or health
									// reaches kneeStateMaxHealth + |deathHealth|; with max 30 and
									// deathHealth −20, that happens at 50.
									bot.avatarController.Health += Client.MonoBehaviours.Settings.Instance.kneeStateSettings.kneeStateRegenDoT;

									var deathHealth = UnityEngine.Mathf.Abs(Client.MonoBehaviours.Settings.Instance.kneeStateSettings.deathHealth);

									if (rt == 0 || bot.avatarController.Health >= Client.MonoBehaviours.Settings.Instance.kneeStateSettings.kneeStateMaxHealth + deathHealth) {
										bot.avatarController.Health = Client.MonoBehaviours.Settings.Instance.kneeStateSettings.kneeStateMaxHealth;
										bot.avatarController.RiseFromKnees();
									}
								}
								if (info.buffType == Client.Game.Buffs.BuffType.FinishingAdrenaline) {
									// Adds the buff's amount per tick, capped at MaxHealth.
									bot.avatarController.Health += (int)bot.avatarController.buffs[(int)Client.Game.Buffs.BuffType.FinishingAdrenaline].amount;
									bot.avatarController.Health = UnityEngine.Mathf.Min(bot.avatarController.Health, bot.avatarController.MaxHealth);
								}
								if (info.isActive) {
									bot.avatarController.SetBuffDuration(info.buffType, rt, info.period, info.amount);
								} else {
									info.isActive = false;
								}
							}
						}
					} else {
						info.isActive = false;
					}

				}

				// Death is handled once: the agent is released, a loot chest drops, then OnDeath
				// runs. A stunned bot skips both AI and view for the frame, with navEnabled
				// cleared.
				if (bot.avatarController.Health <= 0 && !bot.deathProcessed) {
					bot.deathProcessed = true;
					bot.navAgent.enabled = false;
					bot.navAgent = null;

					CreateBotDeathItems(bot);

					bot.avatarController.OnDeath(UnityEngine.Vector3.zero);
				} else if (bot.avatarController.CurrentState == AvatarController.State.Stunned) {
					if (bot.navAgent != null && bot.navEnabled)
						bot.navEnabled = false;
				} else {
					ProcessAI(bot);
					ProcessBotView(bot);
				}
			}
		}
		void CreateBotDeathItems(BotController bot) {

			// Drops a chest one unit in front of the bot holding its primary and secondary weapon
			// slots.
			gameManager.RequestChestDrop(Client.Game.Items.Rarity.Player, bot.avatarController.character.transform.position + bot.avatarController.character.transform.forward, bot.avatarController.Equipment.PeekItem(Client.Game.Items.EquipmentSlotType.PrimaryWeapon), bot.avatarController.Equipment.PeekItem(Client.Game.Items.EquipmentSlotType.SecondaryWeapon));
		}
		/// <summary>
		/// Turns AI decisions into motion, buttons and consumable use. It is skipped during
		/// Finishing and whenever the agent is missing or inactive.
		/// </summary>
		internal void ProcessBotView(BotController bot) {
			if (bot.avatarController.CurrentState == AvatarController.State.Finishing)
				return;
			bot.avatarController.IsEnabledLocalTransformSimulation = false;
			if (bot.navAgent != null && bot.navAgent.isActiveAndEnabled) {
				if (!bot.navEnabled) {

					// In manual steering, velocity eases toward offsetVector × speed (14% more
					// during an unstuck period) by at most 4 units/s each second. It is applied
					// with NavMeshAgent.Move while the path is stopped. Using a consumable freezes
					// the bot.
					var targetVelocity = bot.offsetVector * bot.speed * (bot.unstuckTimer > 0f ? 1.14f : 1f);
					var velocity = UnityEngine.Vector3.MoveTowards(bot.velocity, targetVelocity, 4f * UnityEngine.Time.deltaTime);

					if (bot.avatarController.CurrentState == AvatarController.State.UsingConsumable) {
						velocity = UnityEngine.Vector3.zero;
					}

					bot.navAgent.isStopped = true;
					bot.navAgent.Move(velocity * UnityEngine.Time.deltaTime);
					bot.avatarController.Velocity = velocity;
					bot.velocity = velocity;
				} else {
					if (bot.avatarController.CurrentState != AvatarController.State.UsingConsumable) {
						// On returning to navigation, the stale path is cleared before the agent
						// resumes.
						if (bot.navAgent.isStopped) {
							bot.navAgent.ResetPath();
							bot.navAgent.isStopped = false;
						}
						bot.avatarController.Velocity = bot.navAgent.velocity;
					} else {
						bot.navAgent.isStopped = true;
						bot.avatarController.Velocity = UnityEngine.Vector3.zero;
					}

				}

				// The destination is set in both modes, so switching back to navigation has a
				// current path target.
				if (gameManager.AvatarManager.LocalAvatar != null && gameManager.AvatarManager.LocalAvatar.CurrentState != AvatarController.State.Hidden) {
					bot.navAgent.SetDestination(bot.target);
				} else {
					bot.navAgent.SetDestination(botFakeTarget);

				}
				bot.navAgent.speed = bot.speed;

				bot.avatarController.Buttons = Buttons.None;
				bot.avatarController.CanFinishEnemy = null;

				// Within 2 units (squared distance 4) the bot presses Melee and, in finishing
				// mode, marks the target for finishing. Farther away it presses Fire. A missing
				// target or character leaves Buttons at None.
				if (bot.fire) {
					AvatarController targetEnemy = gameManager.AvatarManager.GetAvatar(bot.targetId);
					if (targetEnemy != null && targetEnemy.character != null) {
						if ((targetEnemy.character.transform.localPosition - bot.avatarController.character.transform.localPosition).sqrMagnitude < 4) {
							if (bot.finishingMode) {
								bot.avatarController.CanFinishEnemy = targetEnemy;
							}

							bot.avatarController.Buttons = Buttons.Melee;

						} else {
							bot.avatarController.Buttons = Buttons.Fire;

						}
					}
				}

				bot.avatarController.WishDirection = bot.look;
				// A consumable is used only when one was chosen, none is already in use, and
				// targetId is positive.
				var consumableDelay = 10f;
				if (bot.consumable != -1 && bot.avatarController.CurrentState != AvatarController.State.UsingConsumable && bot.targetId > 0) {
					bot.avatarController.chosenConsumable = bot.consumable;
					var targetEnemy = gameManager.AvatarManager.GetAvatar(bot.targetId);
					var consumableItemData = ((Client.Game.Items.ConsumableItemData)Client.MonoBehaviours.Settings.Instance.itemSettings.Items[bot.avatarController.chosenConsumable].data);
					// Projectiles need a live target. Point-target projectiles get a parabolic arc
					// from the bot's feet; others fly straight from one unit ahead of the
					// character centre. The choice is still cleared and the timer set to 10 s when
					// no target is found.
					if (consumableItemData.Projectile) {
						if (targetEnemy != null) {
							var direction = targetEnemy.character.transform.localPosition - bot.avatarController.character.transform.localPosition;
							var distance = direction.magnitude;
							direction = direction / distance;
							var trajectory = new GrenadeManager.Trajectory()
							{
								direction = direction,
								distance = distance,
								startPosition = bot.avatarController.character.center.position
							};
							if (consumableItemData.target == Client.Game.Items.ConsumableTarget.Point) {
								trajectory = CalculatePorabolicTrajectory(bot.avatarController.character.transform.localPosition, direction, distance);
							} else {
								trajectory.startPosition = trajectory.startPosition + trajectory.direction;
							}
							gameManager.grenadeManager.Launch(trajectory, bot.avatarController.chosenConsumable, bot.avatarController.id);
							gameManager.consumablesManger.UseChosenConsumable(bot.avatarController);
						} else {

						}
					} else {
						// Non-projectile items are applied by target type. Self items are
						// activated or consumed depending on their effect, point items aim one
						// WishDirection ahead of the bot, and direction items use the current
						// facing.
						switch (consumableItemData.target) {
							case Client.Game.Items.ConsumableTarget.Self:
								if (consumableItemData.effect == Client.Game.Items.ConsumableEffect.Activate) {
									gameManager.consumablesManger.UseChosenConsumable(bot.avatarController);
								} else {
									gameManager.consumablesManger.Consume(bot.avatarController);
								}
								break;
							case Client.Game.Items.ConsumableTarget.Point:
								gameManager.consumablesManger.SetConsumable(bot.avatarController, bot.avatarController.character.transform.localPosition + bot.avatarController.WishDirection);
								gameManager.consumablesManger.UseChosenConsumable(bot.avatarController);
								break;
							case Client.Game.Items.ConsumableTarget.Direction:
								gameManager.consumablesManger.UseChosenConsumable(bot.avatarController);
								break;
						}
					}


					consumableDelay = 10f;

					bot.consumableTimer = consumableDelay;
					bot.consumable = -1;
				}
			}
		}
		/// <summary>
		/// Builds an arc y = a·x² + b·x over horizontal distance x, with its apex at requiredHeight
		/// (the landing height if positive, plus 0.3 × distance). For distance 10 on flat ground,
		/// requiredHeight is 3, b = 1.2 and a = −0.12, so y is 0 at 10 and peaks at 3 at x = 5. The
		/// distance must be positive, because the formulas divide by it.
		/// </summary>
		internal static GrenadeManager.Trajectory CalculatePorabolicTrajectory(UnityEngine.Vector3 startPosition, UnityEngine.Vector3 direction, float distance) {

			var finishPosition = startPosition + direction * distance;

			// The landing point comes from a downward cast, on layer 0 only, starting maxHeight
			// above the flat target and covering twice maxHeight. With no hit it takes the lowest
			// point of that ray.
			UnityEngine.Ray ray = new UnityEngine.Ray(finishPosition + UnityEngine.Vector3.up * Client.MonoBehaviours.Settings.Instance.grenadeSettings.maxHeight, UnityEngine.Vector3.down);

			var maxHeight = Client.MonoBehaviours.Settings.Instance.grenadeSettings.maxHeight * 2;
			UnityEngine.RaycastHit info;
			if (UnityEngine.Physics.Raycast(ray, out info, maxHeight, 1 << 0)) {
				finishPosition = info.point;
			} else {
				finishPosition = ray.origin + ray.direction * maxHeight;
			}

			var result = new GrenadeManager.Trajectory()
			{
				startPosition = startPosition
			};

			var height = (finishPosition - result.startPosition).y;

			result.distance = distance;
			var requiredHeight = UnityEngine.Mathf.Max(0f, height) + 0.3f * result.distance;
			result.b = 2 * requiredHeight * (1 + UnityEngine.Mathf.Sqrt(1 - height / requiredHeight)) / result.distance;
			result.a = -0.25f * result.b * result.b / requiredHeight;

			// The arc is sampled at 10 points (9 segments). The first segment blocked by any
			// collider shortens distance to the horizontal distance of the hit, leaving a and b
			// unchanged.
			int resolution = 10;

			float step = result.distance / (resolution - 1);

			var oldPoint = result.startPosition;
			var currentDistance = 0f;
			result.direction = direction;
			for (int i = 1; i < resolution; i++) {
				currentDistance += step;
				var correspondingPoint = result.startPosition + result.direction * currentDistance;
				correspondingPoint.y += (result.a * currentDistance + result.b) * currentDistance;

				if (UnityEngine.Physics.Linecast(oldPoint, correspondingPoint, out info)) {
					var boomVector = info.point - result.startPosition;
					boomVector.y = 0;
					result.distance = boomVector.magnitude;
					break;
				}

				oldPoint = correspondingPoint;
			}

			return result;
		}

		/// <summary>
		/// Area damage to local bots within radius of center, excluding bots that are dead, hidden,
		/// finishing or the shooter. Raw damage ignores shields and modifiers, and a non-default
		/// buff is added even to bots the blast downs. A bot dropping to 0 is killed if it was
		/// kneeling or in a vehicle, and downed otherwise.
		/// </summary>
		internal void ExplodeBots(int shooterId, UnityEngine.Vector3 center, float radius, int damage, Client.Game.Buffs.BuffType buffType, float buffAmount, float buffPeriod, int buffTicks, float buffMaxAmount) {
			AvatarController avatarController = gameManager.AvatarManager.LocalAvatar;
			if (avatarController == null || avatarController.CurrentState == AvatarController.State.Hidden)
				return;
			foreach (var bot in bots) {
				if (bot.avatarController.Health <= 0)
					continue;
				if (bot.avatarController.CurrentState == AvatarController.State.Hidden || bot.avatarController.CurrentState == AvatarController.State.Finishing)
					continue;
				if (bot.avatarController.id == shooterId)
					continue;
				if (UnityEngine.Vector3.Distance(bot.avatarController.character.transform.position, center) > radius)
					continue;
				var oldHealth = bot.avatarController.Health;
				bot.avatarController.Health -= damage;
				if (buffType != default(Client.Game.Buffs.BuffType)) {
					bot.avatarController.AddBuff(buffType, buffTicks, buffPeriod, buffAmount, buffMaxAmount);
				}
				var avatar = bot.avatarController;
				if (oldHealth > 0 && avatar.Health <= 0) {
					if (avatar.CurrentState == AvatarController.State.Knee || avatar.CurrentState == AvatarController.State.InVehicle) {
						KillBot(shooterId, avatar.id, damage);
					} else {
						SetKneeState(avatar);
					}
				}
			}

		}

		/// <summary>
		/// Removes the first match, searching local bots before remote ones. An unknown id is
		/// ignored.
		/// </summary>
		internal void RemoveBot(int id) {
			for (int i = bots.Count - 1; i >= 0; --i) {
				if (bots[i].avatarController.id == id) {
					bots.RemoveAt(i);
					return;
				}
			}
			for (int i = remoteBots.Count - 1; i >= 0; --i) {
				if (remoteBots[i].avatarController.id == id) {
					remoteBots.RemoveAt(i);
					return;
				}
			}
		}
		/// <summary>
		/// Spawns a bot owned by the local avatar, so a local avatar is required. It picks a random
		/// character type (the int Random.Range excludes its upper bound, so the last enum value is
		/// never chosen), a knife and one random gun. The bot also gets class consumables and a
		/// grenade stock and health that depend on game time.
		/// </summary>
		BotController InitBot() {

			UnityEngine.Vector3 spawnPoint = GetSpawnPoint(botInstanceId);

			// Random enum name
			var enumValues = System.Enum.GetValues(typeof(CharacterType));
			CharacterType characterType = (CharacterType)enumValues.GetValue(UnityEngine.Random.Range(0, enumValues.Length - 1));

			var avatar = gameManager.AvatarManager.AddAvatar(BotAvatarIdOffset + 50 * gameManager.AvatarManager.LocalAvatar.id + (botInstanceId++), gameManager.AvatarManager.LocalAvatar.id, characterType, null, null);

			avatar.IsBot = true;
			avatar.character.transform.position = spawnPoint;
			avatar.OnSpawn();

			var navAgent = avatar.character.gameObject.GetComponent<UnityEngine.AI.NavMeshAgent>();
			navAgent.speed = avatar.GetModifiedVelocityAttribute();
			navAgent.enabled = true;
			var bot = new BotController()
			{
				avatarController = avatar,
				navAgent = navAgent,
				temperament = BotTemperament.Agressive,
				name = PopBotName(avatar.id),
				look = avatar.character.transform.forward,

			};

			bots.Add(bot);

			// Equip knife
			var meleeWeaponId = gameManager.ItemManager.knifeItemId;
			avatar.Inventory[meleeWeaponId] = 1;
			avatar.Equipment.EquipItem(meleeWeaponId, Client.Game.Items.EquipmentSlotType.None);

			// Values run 0–8: the pistol has a 1 in 9 chance, every other gun 2 in 9.
			int randomWeapon = UnityEngine.Random.Range(0, 9);
			int weaponId = 0;
			switch (randomWeapon) {
				case 0:
				case 1:
					weaponId = gameManager.ItemManager.assaultRifleItemId;
					break;
				case 2:
				case 3:
					weaponId = gameManager.ItemManager.shotgunItemId;
					break;
				case 4:
					weaponId = gameManager.ItemManager.pistolItemId;
					break;
				case 5:
				case 6:
					weaponId = gameManager.ItemManager.uziItemId;
					break;
				case 7:
				case 8:
					weaponId = gameManager.ItemManager.minigunRareItemId;
					break;
			}

			avatar.Equipment.EquipItem(weaponId, Client.Game.Items.EquipmentSlotType.None);
			avatar.CalculateAttributes();

			// Sets a stock of 1000 for the equipped gun's id.
			avatar.Inventory[weaponId] = 1000;

			avatar.ResetWeapon(false);

			avatar.Health = avatar.MaxHealth;

			bot.temperament = BotTemperament.Agressive;

			++botSpawnedCount;

			bot.bravery = UnityEngine.Random.value * 2f - 1f;
			if (characterType == CharacterType.SpecialForce) {
				avatar.Inventory[gameManager.ItemManager.BarrageFireItemId] = 1;
				avatar.Inventory[gameManager.ItemManager.ShieldItemId] = 1;
				avatar.Inventory[gameManager.ItemManager.TurretItemId] = 1;
			} else if (characterType == CharacterType.Heavy) {
				avatar.Inventory[gameManager.ItemManager.StompItemId] = 1;
				avatar.Inventory[gameManager.ItemManager.DashItemId] = 1;
				avatar.Inventory[gameManager.ItemManager.BerserkItemId] = 1;
			} else {
				avatar.Inventory[gameManager.ItemManager.ShotItemId] = 1;
				avatar.Inventory[gameManager.ItemManager.BowItemId] = 1;
				avatar.Inventory[gameManager.ItemManager.InvisibilityItemId] = 1;
			}

			var gtime = gameManager.GameTime;
			var rnd = UnityEngine.Random.value;

			// Later spawns carry more explosives and less health. At 120 s with rnd 0.5, the bot
			// gets 120 × 1.0 / 30 = 4 rolls (half grenades, a quarter rockets, a quarter mines)
			// and health × clamp01(1.1 − 60/300), which is 90%. Health at or below 0 becomes 10.
			var grenadeCount = (int)(gtime * (0.5f + rnd) / 30f);
			avatar.Inventory[gameManager.ItemManager.GrenadeItemId] = 0;
			avatar.Inventory[gameManager.ItemManager.MineItemId] = 0;
			avatar.Inventory[gameManager.ItemManager.RocketItemId] = 0;

			avatar.Health = (int)(avatar.Health * UnityEngine.Mathf.Clamp01(1.1f - gtime * (1.0f - rnd) / 300));

			if (avatar.Health <= 0) {
				avatar.Health = 10;
			}

			for (int j = 0; j < grenadeCount; j++) {
				var rnd2 = UnityEngine.Random.value;
				if (rnd2 < 0.5f) {
					avatar.Inventory[gameManager.ItemManager.GrenadeItemId] += 1;
				} else if (rnd2 < 0.75f) {
					avatar.Inventory[gameManager.ItemManager.RocketItemId] += 1;
				} else {
					avatar.Inventory[gameManager.ItemManager.MineItemId] += 1;
				}
			}

			return bot;
		}
		/// <summary>
		/// Finds the spawn root by name on each call and uses child botNum % 40, so bots cycle
		/// through the first 40 children. The root needs at least that many children.
		/// </summary>
		UnityEngine.Vector3 GetSpawnPoint(int botNum) {
			var spawnPoints = UnityEngine.GameObject.Find("PlayerSpawnPoints").transform;
			var spawnCount = spawnPoints.childCount;
			return spawnPoints.GetChild(botNum % 40).transform.position;
		}
		/// <summary>
		/// Registers a bot simulated by another peer, with Stealth temperament. Its agent is turned
		/// off so network state drives it until Update finds its updates stale.
		/// </summary>
		internal AvatarController InitRemoteBot(int botId, int peerId, CharacterType characterType) {
			var avatar = gameManager.AvatarManager.AddAvatar(botId, peerId, characterType, null, null);
			avatar.IsBot = true;
			avatar.OnSpawn();

			var navAgent = avatar.character.gameObject.GetComponent<UnityEngine.AI.NavMeshAgent>();
			navAgent.speed = avatar.GetModifiedVelocityAttribute();
			navAgent.enabled = true;

			var bot = new BotController()
			{
				avatarController = avatar,
				navAgent = navAgent,
				temperament = BotTemperament.Stealth,
				name = PopBotName(botId),
				look = avatar.character.transform.forward,
			};

			remoteBots.Add(bot);
			bot.navAgent.enabled = false;
			return avatar;
		}

		/// <summary>
		/// Applies only to bots owned by the local avatar id, and only while the local player is
		/// alive and visible. The shooter's weapon modifier first scales, then adds to damage. An
		/// active shield absorbs what it can: 30 damage against a shield of 20 leaves 10 and
		/// empties it. The rest is truncated to int, and weapon and modifier buffs are added only
		/// if the bot survives.
		/// </summary>
		internal void HitBot(int shooterId, AvatarController botAvatar, int weaponId, float damage, bool buffApplied, bool ignoreModifiers = false) {
			if (botAvatar.peerId != gameManager.AvatarManager.LocalAvatarId)
				return;
			var localPlayer = gameManager.AvatarManager.LocalAvatar;
			if (localPlayer == null || localPlayer.Health <= 0 || localPlayer.CurrentState == AvatarController.State.Hidden)
				return;

			var shooterAvatar = gameManager.AvatarManager.GetAvatar(shooterId);

			var oldHealth = botAvatar.Health;

			if (ignoreModifiers) {
				botAvatar.Health -= (int)damage;
			} else {
				var shield = botAvatar.buffs[(int)Client.Game.Buffs.BuffType.Shield];

				Client.Game.Items.ItemModifier modifier = null;
				if (shooterAvatar != null) {
					if (shooterAvatar.isLocalAvatar) {
						shooterAvatar.DeathMark(botAvatar.id, weaponId);
					}
					if (shooterAvatar.Modifiers.TryGetValue(weaponId, out modifier)) {
						damage *= modifier.relativeDamage;
						damage += modifier.damage;
					}
				}

				if (shield.isActive) {
					var blocked = UnityEngine.Mathf.Min(damage, shield.amount);
					shield.amount -= blocked;
					damage -= blocked;

					if (shield.amount == 0) {
						shield.isActive = false;
					}
				}

				botAvatar.Health -= (int)damage;
				if (botAvatar.Health > 0) {
					if (buffApplied) {
						var data = Client.MonoBehaviours.Settings.Instance.itemSettings.Items[weaponId].data;
						botAvatar.AddBuff(data.buff, data.buffTicks, data.buffPeriod, data.buffAmount, data.buffMaxAmount);
					}
					if (modifier != null && modifier.buff != default(Client.Game.Buffs.BuffType)) {

						botAvatar.AddBuff(modifier.buff, modifier.buffTicks, modifier.buffPeriod, modifier.buffAmount, modifier.buffMaxAmount);
					}
				}
			}

			if (oldHealth > 0 && botAvatar.Health <= 0) {
				// A bot crossing to 0 health dies outright if it was finishing, kneeling or in a
				// vehicle, or the weapon id is -6. Otherwise it is downed.
				if (botAvatar.CurrentState == AvatarController.State.Finishing || botAvatar.CurrentState == AvatarController.State.Knee || botAvatar.CurrentState == AvatarController.State.InVehicle || weaponId == -6) {
					KillBot(shooterId, botAvatar.id, (int)damage);
				} else {
					SetKneeState(botAvatar);
				}
			}
		}

		/// <summary>
		/// Decides target, firing, consumable and destination for one bot. Target search, aiming
		/// and timers run every frame. The decision block after the reactionTimer check runs only
		/// once every 0.3–0.8 s.
		/// </summary>
		void ProcessAI(BotController bot) {
			if (bot.avatarController.CurrentState == AvatarController.State.Finishing) {

				bot.fire = false;
				return;
			}

			bot.speed = bot.avatarController.GetModifiedVelocityAttribute();

			// With no visible local player, the bot picks a waypoint more than 30 units away,
			// scanning from a random index with wrap-around. It navigates there without firing.
			// The pick is made only while goAway is false. Invisibility is queued with 50% chance
			// per frame.
			if (gameManager.AvatarManager.LocalAvatar == null || gameManager.AvatarManager.LocalAvatar.CurrentState == AvatarController.State.Hidden) {
				if (!bot.goAway) {
					var wayPointsCount = botWayPoints.childCount;
					var origin = bot.avatarController.character.transform.position;
					var start = UnityEngine.Random.Range(0, wayPointsCount);

					for (int i = 0; i < wayPointsCount; ++i) {
						var avatarPointId = (start + i) % wayPointsCount;

						var wayPoint = botWayPoints.GetChild(avatarPointId).position;
						if (UnityEngine.Vector3.SqrMagnitude(wayPoint - origin) > 900) {
							botFakeTarget = wayPoint;

							bot.target = wayPoint;
							break;
						}
					}

					bot.goAway = true;
				}
				bot.navEnabled = true;
				bot.fire = false;
				bot.look = bot.navAgent.velocity;
				bot.consumable = -1;
				if (bot.avatarController.buffs[(int)Client.Game.Buffs.BuffType.Invisibility].isActive == false && UnityEngine.Random.value < 0.5f) {
					if (bot.avatarController.HasItem(gameManager.ItemManager.InvisibilityItemId)) {
						bot.consumable = gameManager.ItemManager.InvisibilityItemId;
					}
				}
				return;
			}
			if (bot.avatarController.CurrentState == AvatarController.State.Finishing) {
				return;
			}

			// A kneeling bot flees along the navmesh toward a far spawn point. It picks a new
			// point when none is set or it reaches the exact target position.
			if (bot.avatarController.CurrentState == AvatarController.State.Knee) {
				bot.navEnabled = true;

				if (!bot.escapePointDefined || bot.avatarController.character.transform.position == bot.target) {
					bot.escapePointDefined = GetFarSpawnPoint(out bot.target);
				}
				bot.look = bot.navAgent.velocity.normalized;
				return;
			}
			bot.escapePointDefined = false;

			var meToEnemy = UnityEngine.Vector3.zero;
			var seekRadius = 7f;
			var minSqrDistance = float.MaxValue;
			var minAllVisibleAvatarsSqrDistance = float.MaxValue;
			var fire = false;
			var canPreFire = false;
			// Get target man (player to bot)
			bot.targetId = gameManager.AvatarManager.LocalAvatarId;
			bot.nearAvatars.Clear();
			var avgHealth = 0f;
			var avgHealthCount = 0;
			for (int i = 0; i < gameManager.AvatarManager.avatars.Count; ++i) {
				var from = gameManager.AvatarManager.avatars[i];
				if (from.CurrentState != AvatarController.State.Hidden && from.id != bot.avatarController.id) {

					if (!from.IsBot && !from.isLocalAvatar) {
						bot.nearAvatars.Add(from.peerId);
					}

					var meToPlayer = from.character.transform.position - bot.navAgent.transform.position;
					// Holds the plain distance, not its square, so 7, 9, 40 and minSqrDistance are
					// all in world units.
					var sqrDistance = meToPlayer.magnitude;
					// Line of sight is tested one unit above both positions, against layer 0.
					var isAvatarVisible = !UnityEngine.Physics.Linecast(from.character.transform.localPosition + new UnityEngine.Vector3(0f, 1f, 0f), bot.avatarController.character.transform.localPosition + new UnityEngine.Vector3(0f, 1f, 0f), 1 << 0);

					// avgHealth averages the visible avatars within 7 units and feeds the retreat
					// check.
					if (sqrDistance < 7 && isAvatarVisible) {
						++avgHealthCount;
						avgHealth += from.Health;
					}
					isAvatarVisible = isAvatarVisible && sqrDistance < 9;

					// A fully stealthed avatar is still noticed if the bot stands in one of the
					// stealth zones that avatar is invisible in.
					var avatarInStealth = from.StealthModeInvisibleProgress >= 1f;
					var avatarNoticeable = !avatarInStealth;
					if (avatarInStealth) {
						for (int j = 0; j < from.stealthAvatarZoneInvisibleIds.Count; j++)
							if (bot.avatarController.InInvisibleZone(from.stealthAvatarZoneInvisibleIds[j])) {
								avatarNoticeable = true;
								break;
							}
					}

					// An avatar can be shot if visible within 9 units, under 1 unit of height
					// difference and without Invisibility, and also noticeable, moving faster than
					// 0.5 units/s, or firing. It can be heard when it walks above
					// audiblePlayerSpeed within 40 units or fires. Either sense makes it a
					// candidate, and the nearest candidate becomes the target.
					var canFire = isAvatarVisible && UnityEngine.Mathf.Abs(meToPlayer.y) < 1f && (avatarNoticeable || from.Velocity.sqrMagnitude > 0.25f || from.Buttons == Buttons.Fire || from.Buttons == Buttons.Melee);
					canFire = canFire && !from.buffs[((int)Buffs.BuffType.Invisibility)].isActive;

					var audibilityWalking = from.Velocity.magnitude > Client.MonoBehaviours.Settings.Instance.audibilitySettings.audiblePlayerSpeed && sqrDistance < 40 && !from.buffs[((int)Buffs.BuffType.Invisibility)].isActive;
					var audibilityFire = from.Buttons == Buttons.Fire || from.Buttons == Buttons.Melee;
					var canCommonFire = canFire || audibilityWalking || audibilityFire;

					if (canCommonFire && sqrDistance < minSqrDistance) {
						bot.targetId = from.id;
						meToEnemy = meToPlayer; minSqrDistance = sqrDistance; fire = canFire; canPreFire = canCommonFire;
						// Finishing mode targets a downed avatar not already being finished. It
						// tightens the engagement radius to 2, as a stealthed target does.
						bot.finishingMode = (from.HasKneeStateBuff || from.CurrentState == AvatarController.State.Knee) && !(from.CurrentState == AvatarController.State.Finishing);
						seekRadius = (avatarInStealth || bot.finishingMode) ? 2f : 7f;
					}

					if (sqrDistance < minSqrDistance) {
						minAllVisibleAvatarsSqrDistance = sqrDistance;
					}
				}
			}

			avgHealth = avgHealthCount == 0 ? 0 : (avgHealth / avgHealthCount);
			// The retreat wish stays set until acted on. Once unstuckTimer has run out, it is set
			// when nearby visible avatars average more than Health × (1 + bravery); with 100
			// health and bravery 0.5, that means more than 150.
			bot.wantUnstuck |= bot.unstuckTimer <= 0 && avgHealth > bot.avatarController.Health + (bot.bravery) * bot.avatarController.Health;
			if (canPreFire)
				bot.seekTimer = 3f;

			if (fire) {
				// Aim turns toward a shootable enemy at autoAimSpeed, otherwise toward the path
				// direction. A look vector shorter than 1 is also pulled toward the character's
				// facing.
				bot.look = UnityEngine.Vector3.Lerp(bot.look, meToEnemy.normalized, UnityEngine.Time.deltaTime * Client.MonoBehaviours.Settings.Instance.playerSettings.autoAimSpeed);
			} else {
				bot.look = UnityEngine.Vector3.Lerp(bot.look, bot.navAgent.velocity.normalized, UnityEngine.Time.deltaTime * 30f);
			}

			if (bot.look.sqrMagnitude < 1)
				bot.look = UnityEngine.Vector3.Lerp(bot.look, bot.avatarController.character.transform.forward, UnityEngine.Time.deltaTime * 30f);

			//Status managment
			bot.aggressionTimer = UnityEngine.Mathf.Clamp(bot.aggressionTimer + (bot.stuck ? -UnityEngine.Time.deltaTime : UnityEngine.Time.deltaTime), -1, 2);
			// The strafe direction flips every 11 reaction times, between 3.3 and 8.8 s.
			bot.strafeTimer -= UnityEngine.Time.deltaTime;
			if (bot.strafeTimer < 0) {
				bot.strafeTimer = GetReactionTime() * 11f;
				bot.strafeLeft = !bot.strafeLeft;
			}

			if (bot.aggressionTimer < 0) {
				bot.wantUnstuck = true;
			}
			if (bot.unstuckTimer > 0) {
				bot.unstuckTimer -= UnityEngine.Time.deltaTime;
			}

			if (bot.scoutTimer > 0) {
				bot.scoutTimer -= UnityEngine.Time.deltaTime;
			}

			bot.seekTimer -= UnityEngine.Time.deltaTime;
			bot.reactionTimer -= UnityEngine.Time.deltaTime;

			// If wait for a new reaction - stop AI
			if (bot.reactionTimer > 0) {
				return;
			}

			// Temperament resets to Aggressive on each decision. Once seekTimer drops below -2,
			// there is a 4% chance per decision of acting Stealth for that decision.
			bot.temperament = BotTemperament.Agressive;
			if (bot.seekTimer < -2f) {
				if (bot.temperament == BotTemperament.Agressive) {
					if (UnityEngine.Random.Range(0, 100) < 4)
						bot.temperament = BotTemperament.Stealth;
				}
			}



			bot.reactionTimer = GetReactionTime();

			bot.stuck = false;
			bot.consumable = -1;
			// A bot wanting to retreat takes invisibility if the nearest candidate is within 6
			// units, otherwise a turret or mine, each at 50% odds. When firing and the timer has
			// expired, offensive items come first at 25%: stomp, barrage or dash up close, else
			// rocket, grenade, bow or shot. Failing that, below 0.5 it takes an inactive shield or
			// berserk.
			if (bot.avatarController.CurrentState != AvatarController.State.UsingConsumable && !bot.finishingMode) {
				if (bot.wantUnstuck && !bot.avatarController.buffs[(int)Buffs.BuffType.Invisibility].isActive) {
					if (minSqrDistance < 6) {
						if (UnityEngine.Random.value < 0.5f) {
							if (bot.avatarController.HasItem(gameManager.ItemManager.InvisibilityItemId)) {
								bot.consumable = gameManager.ItemManager.InvisibilityItemId;
							}
						}
					} else if (UnityEngine.Random.value < 0.5f) {
						if (bot.avatarController.HasItem(gameManager.ItemManager.TurretItemId)) {
							bot.consumable = gameManager.ItemManager.TurretItemId;
						} else if (bot.avatarController.HasItem(gameManager.ItemManager.MineItemId)) {
							bot.consumable = gameManager.ItemManager.MineItemId;
						}
					}
				}
				if (bot.consumable == -1 && fire) {
					// Subtracts the new reaction interval, so the 10 s timer counts decision time
					// rather than frame time.
					bot.consumableTimer -= bot.reactionTimer;
					if (bot.consumableTimer < 0) {
						bot.consumableTimer = 10;
						var rand = UnityEngine.Random.value;
						if (rand < 0.25f) {
							if (minSqrDistance < 6) {
								if (bot.avatarController.HasItem(gameManager.ItemManager.StompItemId)) {
									bot.consumable = gameManager.ItemManager.StompItemId;
								} else if (bot.avatarController.HasItem(gameManager.ItemManager.BarrageFireItemId)) {
									bot.consumable = gameManager.ItemManager.BarrageFireItemId;
								} else if (bot.avatarController.HasItem(gameManager.ItemManager.DashItemId)) {
									bot.consumable = gameManager.ItemManager.DashItemId;
								}
							} else if (bot.avatarController.HasItem(gameManager.ItemManager.RocketItemId)) {
								bot.consumable = gameManager.ItemManager.RocketItemId;
							} else if (bot.avatarController.HasItem(gameManager.ItemManager.GrenadeItemId)) {
								bot.consumable = gameManager.ItemManager.GrenadeItemId;
							} else if (bot.avatarController.HasItem(gameManager.ItemManager.BowItemId)) {
								bot.consumable = gameManager.ItemManager.BowItemId;
							} else if (bot.avatarController.HasItem(gameManager.ItemManager.ShotItemId)) {
								bot.consumable = gameManager.ItemManager.ShotItemId;
							}
						}
						if (bot.consumable == -1 && rand < 0.5f) {
							if (bot.avatarController.HasItem(gameManager.ItemManager.ShieldItemId) && !bot.avatarController.buffs[(int)Buffs.BuffType.Shield].isActive) {
								bot.consumable = gameManager.ItemManager.ShieldItemId;
							} else if (bot.avatarController.HasItem(gameManager.ItemManager.BerserkItemId) && !bot.avatarController.buffs[(int)Buffs.BuffType.Berserk].isActive) {
								bot.consumable = gameManager.ItemManager.BerserkItemId;
							}
						}

					}

				}

			}

			var enemyAvatar = gameManager.AvatarManager.GetAvatar(bot.targetId);
			// Fires only with no queued consumable. In finishing mode it also needs to be within
			// seekRadius of a target not being finished, since && binds tighter than ||.
			bot.fire = fire && bot.consumable == -1 && (!bot.finishingMode || minSqrDistance < seekRadius && enemyAvatar.CurrentState != AvatarController.State.Finishing);

			// Movement priority: chase a downed target; start a retreat to an unstuck point; keep
			// navigating during an unstuck period; hold range while firing; otherwise hunt or
			// hide.
			if (bot.finishingMode) {
				bot.navEnabled = true;
				bot.target = enemyAvatar.character.transform.localPosition;
			} else if (bot.wantUnstuck) {
				bot.navEnabled = true;
				bot.wantUnstuck = false;
				bot.unstuckTimer = 3;
				bot.target = GetUnstuckPoint(bot);
			} else if (bot.unstuckTimer > 0) {
				bot.navEnabled = true;
			} else if (fire) {

				if (bot.temperament == BotTemperament.Stealth) {
					if (UnityEngine.Random.Range(0f, 1f) < 0.07f) {
						bot.navEnabled = true;
						bot.wantUnstuck = false;
						bot.unstuckTimer = 3;
						bot.target = GetUnstuckPoint(bot);
					}
				}

				bot.seekTimer = 2f;

				bot.scoutTimer = 0;
				bot.scoutMode = false;

				bot.navEnabled = false;

				// Keeps the target near seekRadius. With radius 7, the bot approaches beyond 8
				// units, backs off under 6, and stands still in between.
				if (minSqrDistance > seekRadius + 1) {
					bot.offsetVector.x = meToEnemy.x;
					bot.offsetVector.z = meToEnemy.z;
					bot.offsetVector.Normalize();
				} else if (minSqrDistance < seekRadius - 1) {
					bot.offsetVector.x = -meToEnemy.x;
					bot.offsetVector.z = -meToEnemy.z;
					bot.offsetVector.Normalize();
				} else {
					bot.offsetVector.Set(0f, 0f, 0f);
				}
			} else {
				bot.navEnabled = true;

				// An aggressive bot chases the target's position until the seek window expires or
				// it gets within 8 units. It then scouts to a waypoint ahead along the line to the
				// target, and any detection cancels scouting. While scouting, it picks a new
				// waypoint every 10 s when the recorded nearest distance is under 11 or over 39.
				if (bot.temperament == BotTemperament.Agressive) {
					if (!bot.scoutMode) {
						bot.target = enemyAvatar.character.transform.localPosition;
						if (bot.seekTimer < 0f || minSqrDistance < 8) {
							//Not see anyone
							bot.scoutMode = true;
							bot.waypoint = GetFarSpawnPointOnThisLine(bot);
							bot.target = bot.waypoint;
						}

					} else if (canPreFire) {
						bot.scoutMode = false;
						bot.seekTimer = 2f;

						bot.scoutTimer = 0;
						bot.target = enemyAvatar.character.transform.localPosition;
					} else {

						//See some enemies
						if (bot.scoutTimer > 0) {
							//Hunt
							bot.target = bot.waypoint;
						} else if (minAllVisibleAvatarsSqrDistance < 11 || minAllVisibleAvatarsSqrDistance > 39) {
							bot.scoutTimer = 10;
							bot.waypoint = GetFarSpawnPointOnThisLine(bot);
							bot.target = bot.waypoint;
						}

						if (UnityEngine.Vector3.Distance(bot.target, bot.navAgent.transform.position) < 1f) {
							bot.speed = 0f;
						}
					}
				} else {

					// A stealthy bot picks a hide point every 5 s once nothing has been detected
					// for the seek window, stopping when within 1 unit of it.
					if (bot.seekTimer <= 0 && bot.scoutTimer <= 0) {
						bot.scoutTimer = 5;

						bot.waypoint = GetHidePoint(bot);
						bot.target = bot.waypoint;
						if (UnityEngine.Vector3.Distance(bot.target, bot.navAgent.transform.position) < 1f) {
							bot.speed = 0f;
						}
					}
				}
			}

			// Manual steering adds to offsetVector before normalizing. It adds a sideways strafe
			// when the space one look-length ahead is clear, and pushes away from nearby
			// projectiles and other living bots. It is then clipped against obstacles.
			if (!bot.navEnabled) {

				var overlapCount = UnityEngine.Physics.OverlapSphere(bot.avatarController.character.center.position + bot.look, 0.8f, collisionMask).Length;

				if (overlapCount == 0) {

					var strafeVector = new UnityEngine.Vector3(0f, 0f, 0f);
					if (bot.strafeLeft) {
						strafeVector.x = -meToEnemy.z;
						strafeVector.z = meToEnemy.x;
					} else {
						strafeVector.x = meToEnemy.z;
						strafeVector.z = -meToEnemy.x;
					}
					bot.offsetVector += strafeVector.normalized * 0.5f;
				}

				for (int i = 0; i < gameManager.grenadeManager.projectiles.Count; i++) {
					var p = gameManager.grenadeManager.projectiles[i];
					var itemData = ((Client.Game.Items.ConsumableItemData)Client.MonoBehaviours.Settings.Instance.itemSettings.Items[p.itemId].data);

					var radius = itemData.EffectRadius;

					// Projectiles repel within sqrt(radius² + 5) horizontally, with a push of 20 /
					// distance.
					float grenadeSqrDistance = radius * radius + 5f;

					var toBotVector = bot.avatarController.character.transform.localPosition - p.transform.localPosition;
					toBotVector.y = 0;
					var sqrMagnitude = toBotVector.sqrMagnitude;
					if (sqrMagnitude < grenadeSqrDistance && sqrMagnitude > 0) {
						bot.offsetVector += 20 * toBotVector / sqrMagnitude;
					}
				}

				var pos1 = bot.avatarController.character.transform.localPosition;
				for (int i = 0; i < bots.Count; ++i) {
					if (bots[i].avatarController.Health <= 0)
						continue;
					if (bots[i] != bot) {
						var pos2 = bots[i].avatarController.character.transform.localPosition;
						var avoidVector = pos1 - pos2;
						var sqrAvoidMagnitude = avoidVector.sqrMagnitude;
						// Other living bots within about 7.07 units (squared 50) push with 20 /
						// distance.
						if (sqrAvoidMagnitude < 50) {
							bot.offsetVector += avoidVector / sqrAvoidMagnitude * 20;
						}
					}
				}

				UnityEngine.RaycastHit hit;

				// An obstacle within 3 units along the steering direction removes the component
				// heading into it. A thinner cast then marks the bot stuck once its unstuck period
				// is over, which lowers aggressionTimer.
				if (UnityEngine.Physics.SphereCast(bot.avatarController.character.center.position, 0.3f, bot.offsetVector, out hit, 3f, collisionMask)) {
					ClipVelocity(ref bot.offsetVector, hit.normal, 1f + 0.3f);
				}

				if (bot.unstuckTimer < 0 && UnityEngine.Physics.SphereCast(bot.avatarController.character.center.position, 0.2f, bot.offsetVector, out hit, 3f, collisionMask)) {
					bot.stuck = true;
				}

				bot.offsetVector.Normalize();

			}
		}
		/// <summary>
		/// Removes the part of velocity heading into the surface, scaled by overbounce, then
		/// cancels any inward remainder and zeroes tiny results. For velocity (1,0,0) against
		/// normal (−1,0,0) with overbounce 1.3, the result is (−0.3,0,0), pointing away from the
		/// wall.
		/// </summary>
		void ClipVelocity(ref UnityEngine.Vector3 velocity, UnityEngine.Vector3 normal, float overbounce) {
			float backoff = UnityEngine.Vector3.Dot(velocity, normal) * overbounce;
			UnityEngine.Vector3 change = normal * backoff;
			velocity = velocity - change;

			float adjust = UnityEngine.Vector3.Dot(velocity, normal);
			if (adjust < 0.0f) {
				velocity = velocity + normal * adjust;
			}

			if (velocity.sqrMagnitude < 0.01f) {
				velocity.Set(0f, 0f, 0f);
			}
		}

		/// <summary>
		/// Uniform between 0.3 and 0.8 seconds.
		/// </summary>
		float GetReactionTime() {
			return 0.55f + UnityEngine.Random.Range(-0.25f, 0.25f);
		}

		/// <summary>
		/// Picks a random waypoint in a ring around the local player that widens with game time,
		/// inside the current zone plus 30 units, or anywhere when the zone is merged. The waypoint
		/// must also be farther than 30 / lateFactor from every avatar that is hidden or has no
		/// health. At GameTime 100, lateFactor is 3, giving a ring of 35–150 units and a clearance
		/// of 10. At GameTime 0 nothing qualifies, and it returns false with spawnPoint zero.
		/// </summary>
		internal bool GetFarSpawnPoint(out UnityEngine.Vector3 spawnPoint) {
			var zoneInfo = gameManager.ZoneInfoProcessor.GetZoneInfo(0.0f);
			var origin = UnityEngine.Vector3.zero;
			var radius = float.MaxValue;

			if (zoneInfo.state != Client.Game.Zone.ZoneState.MergedZone) {
				var center = zoneInfo.curZone.center;
				origin = new UnityEngine.Vector3(gameManager.MapOffset.x + center.x, gameManager.MapOffset.y, gameManager.MapOffset.z + center.y);
				radius = zoneInfo.curZone.radius + 30f;
			}
			var lateFactor = UnityEngine.Mathf.CeilToInt(gameManager.GameTime / 40f);
			spawnPoint = UnityEngine.Vector3.zero;
			var wayPointsCount = botWayPoints.childCount;
			var avatarPos = gameManager.AvatarManager.LocalAvatar.character.transform.position;
			var bestPoints = new System.Collections.Generic.List<UnityEngine.Vector3>(32);

			for (int i = 0; i < wayPointsCount; ++i) {
				var wayPoint = botWayPoints.GetChild(i).position;
				var sqrDistance = UnityEngine.Vector3.Distance(botWayPoints.GetChild(i).position, avatarPos);
				if (sqrDistance > 35 && sqrDistance < 50 * lateFactor) {
					if ((wayPoint - origin).sqrMagnitude < radius * radius) {
						var minDistance = float.MaxValue;
						for (int j = 0; j < gameManager.AvatarManager.avatars.Count; j++) {
							var avatar = gameManager.AvatarManager.avatars[j];
							if (avatar.CurrentState == AvatarController.State.Hidden || avatar.Health <= 0) {
								var distance = UnityEngine.Vector3.Distance(avatar.character.transform.localPosition, wayPoint);
								if (distance < minDistance) {
									minDistance = distance;
								}
							}
						}
						if (minDistance > 30f / lateFactor) {
							bestPoints.Add(botWayPoints.GetChild(i).position);
						}
					}
				}
			}
			if (bestPoints.Count == 0)
				return false;
			var rand = UnityEngine.Random.Range(0, bestPoints.Count);
			spawnPoint = bestPoints[rand];
			return true;

		}

		/// <summary>
		/// Returns the first waypoint in child order that lies 25–100 units from the target, inside
		/// the current zone (anywhere when merged), and within about 45° (dot &gt; 0.7) of the
		/// bot-to-target direction. Falls back to the zone centre, or to the world origin when the
		/// zone is merged.
		/// </summary>
		UnityEngine.Vector3 GetFarSpawnPointOnThisLine(BotController bot) {
			var zoneInfo = gameManager.ZoneInfoProcessor.GetZoneInfo(0.0f);
			var origin = UnityEngine.Vector3.zero;
			var radius = float.MaxValue;

			if (zoneInfo.state != Client.Game.Zone.ZoneState.MergedZone) {
				var center = zoneInfo.curZone.center;
				origin = new UnityEngine.Vector3(gameManager.MapOffset.x + center.x, gameManager.MapOffset.y, gameManager.MapOffset.z + center.y);
				radius = zoneInfo.curZone.radius;
			}

			var wayPointsCount = botWayPoints.childCount;
			var avatar = gameManager.AvatarManager.GetAvatar(bot.targetId);
			var avatarPos = avatar.character.transform.position;

			var dirLine = (avatarPos - bot.navAgent.nextPosition).normalized;

			for (int i = 0; i < wayPointsCount; ++i) {
				var dirPoint = botWayPoints.GetChild(i).position - bot.navAgent.nextPosition;
				dirPoint.Normalize();
				var sqrDistanceToEnemy = (botWayPoints.GetChild(i).position - avatarPos).sqrMagnitude; // Не будут телепортиться в оборону к цели
				if (sqrDistanceToEnemy > 25 * 25 && sqrDistanceToEnemy < 100 * 100) {
					if ((botWayPoints.GetChild(i).position - origin).magnitude < radius) {

						if (UnityEngine.Vector3.Dot(dirPoint, dirLine) > 0.7f)
							return botWayPoints.GetChild(i).position;
					}
				}

			}

			return origin;
		}

		/// <summary>
		/// Returns the first waypoint more than 100 units from the bot that lies inside the next
		/// zone. Falls back to the next zone's centre, or to the world origin when the zone is
		/// merged.
		/// </summary>
		UnityEngine.Vector3 GetUnstuckPoint(BotController bot) {
			var zoneInfo = gameManager.ZoneInfoProcessor.GetZoneInfo(0.0f);
			var origin = UnityEngine.Vector3.zero;
			var radius = float.MaxValue;

			if (zoneInfo.state != Client.Game.Zone.ZoneState.MergedZone) {
				var center = zoneInfo.nextZone.center;
				origin = new UnityEngine.Vector3(gameManager.MapOffset.x + center.x, gameManager.MapOffset.y, gameManager.MapOffset.z + center.y);
				radius = zoneInfo.nextZone.radius;
			}

			var wayPointsCount = botWayPoints.childCount;
			for (int i = 0; i < wayPointsCount; ++i) {
				var offset = botWayPoints.GetChild(i).position - bot.navAgent.nextPosition;
				if (offset.sqrMagnitude > 10000) {
					if ((origin - botWayPoints.GetChild(i).position).magnitude < radius) {
						return botWayPoints.GetChild(i).position;
					}
				}
			}

			return origin;
		}
		/// <summary>
		/// Zone limits apply only in the BlueRedDynamic state. It keeps the current waypoint if
		/// that is within 40 units of the target and inside the zone. Otherwise it takes the first
		/// stealth zone 15–40 units from the target inside the zone, and failing that falls back to
		/// GetFarSpawnPointOnThisLine.
		/// </summary>
		UnityEngine.Vector3 GetHidePoint(BotController bot) {
			var avatar = gameManager.AvatarManager.GetAvatar(bot.targetId);
			var enemyPos = avatar.character.transform.position;
			var zoneInfo = gameManager.ZoneInfoProcessor.GetZoneInfo(0.0f);
			var origin = UnityEngine.Vector3.zero;
			var radius = float.MaxValue;

			if (zoneInfo.state == Client.Game.Zone.ZoneState.BlueRedDynamic) {
				var center = zoneInfo.curZone.center;
				origin = new UnityEngine.Vector3(gameManager.MapOffset.x + center.x, gameManager.MapOffset.y, gameManager.MapOffset.z + center.y);
				radius = zoneInfo.curZone.radius;
			}
			var sqrRadius = radius * radius;

			var offset = enemyPos - bot.waypoint;

			var sqrWaypointRadius = (origin - bot.waypoint).sqrMagnitude < sqrRadius;
			// Both operands are plain bools already evaluated, so & gives the same result as &&
			// here.
			if (offset.sqrMagnitude < 1600 & sqrWaypointRadius) {
				return bot.waypoint;
			}

			var hidePointsCount = botBushPoints.Length;
			for (int i = 0; i < hidePointsCount; ++i) {
				var hidePoint = botBushPoints[i].transform.position;
				offset = enemyPos - hidePoint;
				if (offset.sqrMagnitude < 1600 && offset.sqrMagnitude > 225) {
					sqrWaypointRadius = (origin - hidePoint).sqrMagnitude < sqrRadius;
					if (sqrWaypointRadius) {

						return hidePoint;
					}
				}
			}
			bot.waypointLine = new UnityEngine.Vector3(0f, 1f, 0f);

			return GetFarSpawnPointOnThisLine(bot);
		}
	}
}
