/*
 * Runs one game session: the constructor queues six setup steps that build the world, audio,
 * avatar, loot, input and effect subsystems, and Load runs one of them per call. Once the queue is
 * drained and set to null, InitComplete turns true. From then on, Update ticks the subsystems in a
 * fixed order and keeps per-second frame-rate samples, and LateUpdate refreshes the HUD last. The
 * Request and Send methods are virtual hooks for subclasses. Their base versions either act
 * locally (pickup, chest drop, equip, explosion filtering, damage return) or do nothing, and
 * GetDeathShotImpulse computes knockback for killed avatars.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Client.Game.Airdrop;
using Client.Game.Chest;
using Client.Game.HUD;
using Client.Game.Items;
using Client.Game.Vehicle;
using Client.Game.Zone;
using Client.MonoBehaviours;
using UnityEngine;

namespace Client.Game
{
    abstract internal class GameManager
    {
        /// <summary>
        /// Battle, LocalMultiplayer and SinglePlayer share Normal's value 0, so they cannot be told
        /// apart from Normal at runtime. Singleplayer, with its different casing, is a separate
        /// value, 5.
        /// </summary>
        internal enum GameMode
        {
            Normal,
            BalanceTest,
            SoundTest,
            Tutorial,
            Endless,
            Singleplayer,
            SingleRace,
            Battle = Normal,
            LocalMultiplayer = Normal,
            SinglePlayer = Normal,
        }
        internal readonly GameMode gameMode;

        internal World World { get; private set; }
        internal GameAudioManager GameAudioManager { get; private set; }
        internal ItemManager ItemManager { get; private set; }

        internal CameraController CameraController { get; private set; }
        internal FogOfWarManager FogOfWarManager { get; private set; }
        internal AudibilityManager AudibilityManager { get; private set; }
        internal EffectManager EffectManager { get; private set; }
        internal TransparentBuildingManager TransparentBuildingManager { get; private set; }
        internal AirdropManager AirdropManager { get; private set; }
        internal ChestManager ChestManager { get; private set; }
        internal InputManager inputManager;
        Laser laser;
        internal ConsumablesManager consumablesManger;
        internal GrenadeManager grenadeManager;
        internal MineManager mineManager;
        internal ReflectionManager reflectionManager;
        internal AvatarManager AvatarManager { get; private set; }
        internal BotManager BotManager { get; private set; }
        internal LootManager LootManager { get; private set; }
        internal VehicleManager VehicleManager { get; private set; }
        bool localAvatarSpawned = false;
        /// <summary>
        /// Accumulates scaled Time.deltaTime only after ProcessLocalAvatarSpawned has been called;
        /// nothing here resets it.
        /// </summary>
        float timeSinceLocalAvatarSpawn = 0f;
        public float TimeSinceLocalAvatarSpawn => timeSinceLocalAvatarSpawn;
        /// <summary>
        /// Set in the first loading step from the world's left and bottom on x and z, with y at
        /// zero, and later handed to ZoneInfoProcessor.
        /// </summary>
        public Vector3 MapOffset { get; private set; }
        internal HUDView HUD { get; private set; }
        internal NotificationManager NotificationManager { get; private set; }
        internal ZoneInfoProcessor ZoneInfoProcessor { get; private set; }


        internal virtual float GameTime => Time.timeSinceLevelLoad;
        /// <summary>
        /// True only after Load has run the last queued step and replaced the queue with null.
        /// </summary>
        internal virtual bool InitComplete => LoadingSteps == null;
        internal abstract PlayerInfo[] Clients { get; }
        internal abstract PlayerInfo LocalClient { get; }
        internal abstract int LocalClientId { get; }

        /// <summary>
        /// Linear search by peerId; returns the default value of PlayerInfo when no client matches.
        /// </summary>
        internal PlayerInfo GetClient(int clientId) => Clients.FirstOrDefault(c => c.peerId == clientId);
        internal abstract void RequestFinishingHit(int killerId, int victimid);

        /// <summary>
        /// Each step receives the manager itself, and the order matters because later steps use
        /// objects built by earlier ones. Being protected, the queue can also take steps enqueued
        /// by a subclass.
        /// </summary>
        protected Queue<Action<GameManager>> LoadingSteps { get; private set; }
        /// <summary>
        /// Each of the first five base steps adds 0.15 and the sixth adds nothing, so the base
        /// steps alone stop at 0.75.
        /// </summary>
        internal float LoadingProgress { get; private set; }

        internal float timeScale = 1f;
        internal float Fps { get; private set; }
        float lastFpsUpdateTime;
        int lastFramesCount;
        /// <summary>
        /// Ring of 15 per-second FPS samples; fpsBufferIndex counts every sample ever written, and
        /// slots are chosen modulo the length.
        /// </summary>
        private readonly float[] fpsBuffer = new float[15];
        private int fpsBufferIndex;

        internal float AverageFpsInLast15Sec
        {
            get
            {
                // Before the ring fills, only written slots are averaged: with index 4, slots 0 to
                // 3 are used. From index 15 on, all 15 slots are used.
                int samplesCount = fpsBuffer.Length > fpsBufferIndex ? fpsBufferIndex : fpsBuffer.Length;

                // Guards the division while no one-second window has completed yet.
                if (samplesCount == 0)
                {
                    return 0;
                }

                float sum = 0;
                for (int i = 0; i < samplesCount; i++)
                {
                    sum += fpsBuffer[i];
                }

                return sum / samplesCount;
            }
        }


        internal int alivePlayersCount;
        internal bool IsBusy = false;
        internal bool IsEasyMode = false;
        internal bool disableInputManager = false;
        internal RandomGenerator random = new RandomGenerator();

        /// <summary>
        /// Only records the FPS timing start and queues the loading steps. Update and LateUpdate
        /// dereference managers created by those steps, so they throw until InitComplete is true.
        /// </summary>
        internal GameManager(GameMode gameMode)
        {
            this.gameMode = gameMode;
            this.lastFpsUpdateTime = Time.unscaledTime;
            LoadingSteps = new Queue<Action<GameManager>>();

            LoadingSteps.Enqueue(gameManager =>
            {
                // Requires a scene object named "World" with a World component; otherwise this
                // step throws.
                this.World = GameObject.Find("World").GetComponent<World>();
                this.GameAudioManager = new GameAudioManager(this);
                this.MapOffset = new Vector3(this.World.left, 0, this.World.bottom);
                this.ItemManager = new ItemManager();
                this.LoadingProgress += 0.15f;
            });
            LoadingSteps.Enqueue(gameManager =>
            {
                gameManager.AvatarManager = new AvatarManager(gameManager);
                gameManager.BotManager = new BotManager(gameManager);
                // Depends on AvatarManager, which is created two lines earlier in the same step.
                this.AudibilityManager = new AudibilityManager(gameManager.AvatarManager);
                this.HUD = new HUDView(gameManager);
                this.VehicleManager = new VehicleManager(gameManager);
                this.NotificationManager = new NotificationManager(gameManager);
                gameManager.LoadingProgress += 0.15f;
            });
            LoadingSteps.Enqueue(gameManager =>
            {
                gameManager.FogOfWarManager = new FogOfWarManager(gameManager);
                gameManager.LoadingProgress += 0.15f;
            });
            LoadingSteps.Enqueue(gameManager =>
            {
                gameManager.LootManager = new LootManager(gameManager);
                gameManager.LoadingProgress += 0.15f;
            });
            LoadingSteps.Enqueue(gameManager =>
            {
                gameManager.inputManager = new InputManager(gameManager);
                gameManager.CameraController = new CameraController(gameManager);
                gameManager.EffectManager = new EffectManager();
                gameManager.TransparentBuildingManager = new TransparentBuildingManager();
                gameManager.AirdropManager = new AirdropManager(this);
                gameManager.ChestManager = new ChestManager(this);
                gameManager.laser = new Laser(gameManager);
                gameManager.consumablesManger = new ConsumablesManager(gameManager);
                gameManager.grenadeManager = new GrenadeManager(gameManager);
                gameManager.mineManager = new MineManager(gameManager);
                gameManager.reflectionManager = new ReflectionManager();
                // Gives all shaders an initial _Zone value before ZoneInfoProcessor, created in
                // the last step, exists.
                Shader.SetGlobalVector("_Zone", new Vector4(0, 0, float.MaxValue, float.MaxValue));
                gameManager.LoadingProgress += 0.15f;
            });
            // Final step; it relies on LootManager, ChestManager and AvatarManager from earlier
            // steps.
            LoadingSteps.Enqueue(gameManager =>
            {
                gameManager.LootManager.ResetItems();
                gameManager.ChestManager.ResetChests();
                gameManager.AvatarManager.InitializePool();
                this.ZoneInfoProcessor = new ZoneInfoProcessor(this, MapOffset);
            });
        }

        internal virtual void Stop() { }

        internal virtual void Update()
        {
            this.lastFramesCount++;

            // Uses unscaled time, so timeScale changes do not distort the count. If 61 frames pass
            // before more than one second has elapsed, Fps becomes 61.
            if (Time.unscaledTime - this.lastFpsUpdateTime > 1)
            {
                this.lastFpsUpdateTime = Time.unscaledTime;
                this.Fps = this.lastFramesCount;
                this.lastFramesCount = 0;
                this.lastFpsUpdateTime = Time.unscaledTime;
                // The 16th sample (index 15) lands in slot 0 and overwrites the oldest one.
                int index = this.fpsBufferIndex % this.fpsBuffer.Length;
                this.fpsBufferIndex++;
                this.fpsBuffer[index] = this.Fps;
            }
            // Only input is skipped; every other subsystem still ticks.
            if (!disableInputManager)
                inputManager.Update();
            BotManager.Update();
            LootManager.Update() ;
            AvatarManager.Update();
            AirdropManager.Update() ;
            ChestManager.Update() ;
            FogOfWarManager.Update();
            AudibilityManager.Update();
            consumablesManger.Update();
            grenadeManager.Update();
            mineManager.Update();
            VehicleManager.Update();
            EffectManager.Update();
            TransparentBuildingManager.Update() ;
            laser.Update();
            ZoneInfoProcessor.Update();
            NotificationManager.Update();
            GameAudioManager.Update();
            if (localAvatarSpawned)
            {
                timeSinceLocalAvatarSpawn += Time.deltaTime;
            }

            // Runs after avatars, vehicles and effects have moved this frame, so the camera
            // follows current positions.
            CameraController.Update();
        }

        internal virtual void LateUpdate()
        {
            // Runs after all Update ticks, so the HUD shows the frame's final state.
            HUD.Update();
        }

        /// <summary>
        /// Runs exactly one step per call, so a caller can spread loading over frames and show
        /// LoadingProgress in between. Once the queue is null, further calls do nothing.
        /// </summary>
        internal void Load()
        {
            if (LoadingSteps != null)
            {
                Action<GameManager> step = LoadingSteps.Dequeue();
                step(this);
                if (LoadingSteps.Count == 0)
                {
                    LoadingSteps = null;
                }
            }
        }

        /// <summary>
        /// Tests distance on the x/z plane only, ignoring height. It skips dead avatars, those in
        /// neither the Foot nor the Knee state, bots, and the avatar whose id equals excludeAvatar.
        /// With the center at (0,0) and an avatar at (3,4), radius 5 still hits, because only a
        /// distance greater than the radius is skipped.
        /// </summary>
        internal virtual void RequestExplosion(int shooterId, int weaponId, Vector3 center, float radius, int damage, int excludeAvatar, bool buff = false)
        {
            for (int i = 0; i < AvatarManager.avatars.Count; i++)
            {
                AvatarController avatar = AvatarManager.avatars[i];
                if (avatar.Health <= 0)
                    continue ;
                if (avatar.CurrentState != AvatarController.State.Foot && avatar.CurrentState != AvatarController.State.Knee)
                    continue;
                if (avatar.IsBot || avatar.id == excludeAvatar)
                    continue;
                Vector3 avatarPos = avatar.character.transform.position;
                if (Vector2.Distance(new Vector2(avatarPos.x, avatarPos.z), new Vector2(center.x, center.z)) > radius)
                    continue;
                // Matching avatars are hit by peerId, while the exclusion above compares id.
                RequestHitPlayer(shooterId, avatar.peerId, weaponId, damage, buff);
            }
        }

        /// <summary>
        /// The base version acts only when shooterId is 200 or more and victimInstance is below
        /// 200. Both avatars must exist, the victim must not be a bot, and the shooter must be the
        /// local avatar.
        /// </summary>
        internal virtual void RequestHitPlayer(int shooterId, int victimInstance, int weaponId, int damage, bool buffApplied)
        {
            if (shooterId >= 200 && victimInstance < 200)
            {
                AvatarController shooterAvatar = AvatarManager.GetAvatar(shooterId);
                AvatarController victimAvatar = AvatarManager.GetAvatar(victimInstance);

                if (victimAvatar == null || victimAvatar.IsBot || shooterAvatar == null || shooterAvatar.peerId != AvatarManager.LocalAvatarId)
                {
                    return;
                }

                foreach (int skillId in victimAvatar.passiveSkills)
                {
                    PassiveSkill passiveSkill = MonoBehaviours.Settings.Instance.itemSettings.Items[skillId].data as PassiveSkill;
                    // Item data that is not a PassiveSkill becomes null from the cast and is
                    // skipped.
                    if (passiveSkill is PassiveSkill skill && skill.condition == PassiveSkill.Condition.Hit &&
                        skill.action == PassiveSkill.Action.ReturnDamage)
                    {
                        // Treats amount as a percentage of damage: damage 40 with amount 25 gives
                        // 10, passed with the knife item id.
                        BotManager.HitBot(victimInstance, shooterAvatar, ItemManager.knifeItemId, damage * skill.amount * 0.01f, false, false);
                    }
                }
            }
        }

        internal virtual int RequestItemPickup(int itemInstanceId) 
        {
            // The base version picks up locally and returns whatever LootManager reports.
            return LootManager.PickupItem(itemInstanceId);
        }

        internal virtual void RequestGiveArmor(int armor)
        {
            
        }
        internal virtual void RequestItemDrop(int itemId, Vector3 position, bool applyParabolicTrajectory = false)
        {
        }

        internal virtual int RequestChestDrop(Rarity rarity, Vector3 position, int weapon1, int weapon2)
        {
            // Returns ChestManager's result for the new chest.
            return ChestManager.AddChest(rarity, position, weapon1, weapon2, -1);
        }

        internal virtual void RequestAirdropOpen(int id)
        {
        }
        
        internal virtual void RequestChestOpen(int id)
        {
        }

        /// <summary>
        /// Does nothing without a local avatar. Attributes and the weapon are recomputed only when
        /// the item's slot type is PrimaryWeapon.
        /// </summary>
        internal virtual void RequestLocalPlayerEquip(int itemId, EquipmentSlotType equipmentSlot = EquipmentSlotType.None)
        {
            var localAvatar = this.AvatarManager.LocalAvatar;
            if (localAvatar != null)
            {
                localAvatar.Equipment.EquipItem(itemId, equipmentSlot);
                if (MonoBehaviours.Settings.Instance.itemSettings.Items[itemId].data.slot == SlotType.PrimaryWeapon)
                {
                    localAvatar.CalculateAttributes();
                    localAvatar.ResetWeapon(false);
                }
            }
        }

        internal virtual void RequestLocalPlayerUnequip(EquipmentSlotType slot)
        {
            var localAvatar = this.AvatarManager.LocalAvatar;
            if (localAvatar != null)
            {
                // A negative id means the slot is empty, so nothing is unequipped. The id is read
                // before unequipping so its slot type can still be checked.
                int itemId = localAvatar.Equipment.PeekItem(slot);
                if (itemId >= 0)
                {
                    localAvatar.Equipment.UnequipItem(slot);
                    if (MonoBehaviours.Settings.Instance.itemSettings.Items[itemId].data.slot == SlotType.PrimaryWeapon)
                    {
                        localAvatar.CalculateAttributes();
                        localAvatar.ResetWeapon(false);
                    }
                }
            }
        }

        internal virtual void RequestApplyBuff(int itemId)
        {
        }
        
        internal virtual void RequestMineHit(int mineId, int shooterId, int damage)
        {
        }
        
        internal virtual void RequestHitBot(int victimId, int shooterId, int weaponId, int damage, int piercing, bool buffApplied)
        {
        }

        /// <summary>
        /// Resolves both ids through AvatarManager and delegates to the overload below.
        /// </summary>
        internal Vector3 GetDeathShotImpulse(int shooterAvatarId, int victimAvatarId, int damage, Vector3 damageSourcePosition = default)
        {
            var shooterAvatar = AvatarManager.GetAvatar(shooterAvatarId);
            var victimAvatar = AvatarManager.GetAvatar(victimAvatarId);
            return GetDeathShotImpulse(shooterAvatar, victimAvatar, damage, damageSourcePosition);
        }

        /// <summary>
        /// Vector3.zero means that no source position was given, so a real source at the origin is
        /// treated as absent. With neither a source nor a shooter, the result is a zero vector.
        /// </summary>
        internal Vector3 GetDeathShotImpulse(AvatarController shooterAvatar, AvatarController victimAvatar, int damage, Vector3 damageSourcePosition = default)
        {
            Vector3 vector = new Vector3();
            float baseImpulseCoef = 0;
            if(damageSourcePosition == Vector3.zero && shooterAvatar == null)
            {
                return vector;
            }

            // An explicit source position wins over the shooter and uses a fixed coefficient of
            // 1000.
            if (damageSourcePosition != Vector3.zero)
            {
                vector = victimAvatar.character.transform.localPosition - damageSourcePosition;
                baseImpulseCoef = 1000;
            }
            else
            if (shooterAvatar != null)
            {
                // Falls back to the melee weapon when the primary slot is empty.
                int itemId = shooterAvatar.Equipment.PeekItem(EquipmentSlotType.PrimaryWeapon);
                if (itemId < 0)
                {
                    itemId = shooterAvatar.Equipment.PeekItem(EquipmentSlotType.MeleeWeapon);
                }
                vector = victimAvatar.character.transform.localPosition - shooterAvatar.character.transform.localPosition;
                WeaponItemData weapon = MonoBehaviours.Settings.Instance.itemSettings.GetItem(itemId) as WeaponItemData;
                // If the item is not WeaponItemData, the coefficient stays 0, and the clamp below
                // then raises the power to impulseMinPower.
                if (weapon != null)
                {
                    baseImpulseCoef = weapon.shotImpulseCoef;
                }
            }

            float sqrMagnitude = vector.sqrMagnitude;
            float coef = 0;
            // Power is damage × coefficient / max(1, squared distance), clamped to the player
            // settings' range, and the direction is scaled to that length. For damage 20,
            // coefficient 1000 and distance 10: 20000/100 = 200 before clamping. A zero vector is
            // returned unchanged.
            if (sqrMagnitude > 0)
            {
                coef = damage * baseImpulseCoef / Mathf.Max(1, sqrMagnitude);
                coef = Mathf.Clamp(coef, MonoBehaviours.Settings.Instance.playerSettings.impulseMinPower, MonoBehaviours.Settings.Instance.playerSettings.impulseMaxPower);
                vector *= coef / Mathf.Sqrt(sqrMagnitude);
            }
            return vector;
        }

        public void ProcessLocalAvatarSpawned()
        {
            // Starts the spawn timer that Update advances.
            localAvatarSpawned = true;
        }

        /// <summary>
        /// Analytics hooks; the base versions do nothing.
        /// </summary>
        internal virtual void SendAnalyticsBotKill(int playerId, int weaponId) { }
        
        internal virtual void SendAnalyticsUseConsumable(ConsumableItemData consumable) { }

        internal virtual void SendAnalyticsExitMatch() { }

        /// <summary>
        /// Knee and stand-up notifications for the local player; no-ops here.
        /// </summary>
        internal virtual void LocalPlayerKnee() { }

        internal virtual void LocalPlayerStandup() { }

        internal virtual void BotKneeByLocalPlayer(int weaponId) { }

        internal virtual void KnifeButtonPressed() { }

        /// <summary>
        /// Receives the index of a crossed zone; the base version ignores it.
        /// </summary>
        internal virtual void ZoneCrossed(int index) { }
    }
}
