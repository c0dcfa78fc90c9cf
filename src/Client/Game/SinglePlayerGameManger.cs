/*
 * Runs an offline match in which this manager acts as the authority: it builds the client list and
 * avatars, then applies damage, knee states, deaths, respawns, crush damage and buff ticks itself.
 * The constructor only enqueues a loading step, so `clients`, `playerSpawnPoints` and
 * `clientsToRespawn` stay unassigned until that step runs, and `Update` reads them every frame.
 * Damage from weapon hits, vehicle explosions and vehicle crushes all ends in `HitTheAvatar`,
 * which chooses between knee state and death. Vehicle events subscribed during loading are
 * unsubscribed in `Stop`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Client.Game.Attributes;
using Client.Game.Buffs;
using Client.Game.Items;
using Client.MonoBehaviours;
using Client.Game.Vehicle;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Client.Game
{
    class SinglePlayerGameManger : GameManager
    {
      internal class Mine
      {
      }

      /// <summary>
      /// Assigned only in Tutorial mode and null otherwise, which is why `Update` calls it with
      /// `?.`; the two managers below follow the same pattern for their modes.
      /// </summary>
      internal TutorialManager TutorialManager { get; private set; }
      internal BalanceTestManager BalanceTestManager { get; private set; }
      internal SoundTestManager SoundTestManager { get; private set; }

      readonly List<Mine> mines = new List<Mine>();
      
      /// <summary>
      /// Children of this transform are the spawn slots `SpawnAvatar` picks from, indexed by peerId
      /// modulo child count.
      /// </summary>
      Transform playerSpawnPoints;
      PlayerInfo[] clients;
      internal override PlayerInfo[] Clients { get { return clients; }}
      /// <summary>
      /// Fixed at 0 in every mode, although the default mode gives the local player peerId 1 and
      /// keeps it at `clients[0]`.
      /// </summary>
      internal override int LocalClientId { get { return 0; }}
      internal override PlayerInfo LocalClient { get { return clients[0]; }}

      /// <summary>
      /// Starts at 1 so the first frame with a positive delta already passes the `&gt; 1` check in
      /// `ProcessBuffs`.
      /// </summary>
      float buffTimer = 1;
      /// <summary>
      /// Starts at 0, so the first `Update` runs a crush check at once.
      /// </summary>
      float vehiclePlayerCrushTime;
      int prevEquippedWeapon;

      /// <summary>
      /// Pending respawns; `Update` handles entries whose `time` has passed, removing the old
      /// avatar by `avatar` id and spawning a new one for `client`.
      /// </summary>
      List<ClientToRespawn> clientsToRespawn;
      struct ClientToRespawn
      {
         public PlayerInfo client;
         public int avatar;
         public float time;
      }

      /// <summary>
      /// `botCount` is read only by the default branch; Tutorial, BalanceTest and SoundTest size
      /// their client arrays themselves. Every mode except Tutorial reseeds `random` from a new
      /// GUID string.
      /// </summary>
      internal SinglePlayerGameManger(GameMode gameMode, int botCount = 0) : base(gameMode)
      {
         
         if(gameMode!= GameMode.Tutorial)
            random.SetSeed(Guid.NewGuid().ToString());
         
         // Runs later with the manager as argument, so every scene object looked up by name here
         // must exist in the loaded scene.
         LoadingSteps.Enqueue((GameManager gameManager) => {
            clientsToRespawn = new List<ClientToRespawn>();
            playerSpawnPoints = GameObject.Find("PlayerSpawnPoints").transform;

               if(gameMode == GameMode.Tutorial)
            {
               // Tutorial makes one bot per child of this transform, so the client array holds the
               // player at peerId 0 and bots at peerIds 1..childCount.
               Transform enemySpawnPoints = GameObject.Find("TutorialEnemySpawnPoints").transform;
               int botCount_ = enemySpawnPoints.childCount;
               clients = new PlayerInfo[botCount_+1];
               clients[0] = new PlayerInfo {peerId=0,name = "Player", characterType = CharacterType.BigGuy};
               SpawnAvatar(clients[0].peerId, true, clients[0].characterType);
               for(int i=0;i<botCount_;++i)
               {
                  PlayerInfo bot = new PlayerInfo {peerId= i+1};
                  bot.name = "Enemy";
                  bot.characterType = CharacterType.BigGuy;
                  // Cycles through four skins: bot 0 gets Bandit1, bot 3 gets Bandit4, bot 4 wraps
                  // back to Bandit1.
                  bot.skin = $"Bandit{i % 4 + 1}";
                  clients[i+1] = bot;
                  // The avatar is spawned as Bandit while the PlayerInfo keeps BigGuy.
                  SpawnAvatar(bot.peerId, false, CharacterType.Bandit);
                  // Takes the last avatar in the list as the one `SpawnAvatar` just added.
                  AvatarController avatar = AvatarManager.avatars[AvatarManager.avatars.Count - 1];
                  avatar.character.transform.position = enemySpawnPoints.GetChild(i).position;
                  avatar.character.transform.rotation = enemySpawnPoints.GetChild(i).rotation;
                  avatar.WishDirection = avatar.character.transform.forward;
                  // Weapon id by bot index: bot 0 gets 0, bot 1 gets 11, bot 6 is forced back to
                  // 0, bot 10 gets 12, and all others get 2.
                  int weaponId = 0;
                  if (i > 0)
                     weaponId = i == 1 ? 11 : 2;
                  if (i == 10)
                     weaponId = 12;
                  if (i == 6)
                     weaponId = 0;
                  
                  avatar.Equipment.EquipItem(weaponId, EquipmentSlotType.None);
                  avatar.CalculateAttributes();
                  // Stocks 1000 of the equipped item id so the bot keeps firing.
                  avatar.Inventory[weaponId] = 1000;
                  avatar.ResetWeapon(isSwitch : false);
                  // Subtracts the current calculated MaxHealth from the base and adds the target
                  // back; the first bot ends with 1 health, all others with 110.
                  if(i==0)
                  {
                     avatar.attributes.RemoveBaseAttributeValue(AttributeType.MaxHealth, avatar.attributes.GetCalculatedValue(AttributeType.MaxHealth));
                     avatar.attributes.AddBaseAttributeValue(AttributeType.MaxHealth, 1.0f);
                     avatar.Health = 1;
                  }
                  else {
                     avatar.attributes.RemoveBaseAttributeValue(AttributeType.MaxHealth, avatar.attributes.GetCalculatedValue(AttributeType.MaxHealth));
                     avatar.attributes.AddBaseAttributeValue(AttributeType.MaxHealth, 110 );
                     avatar.Health = 110;
                  }
               }
               var vehicleSpawnPoints = GameObject.Find("TutorialVehicleSpawnPoints").transform;
               int vehicleCount = vehicleSpawnPoints.childCount;
               // One vehicle per child, with vehicle ids counting from 1.
               for(int i=0;i< vehicleCount;++i)
               {
                  var point = vehicleSpawnPoints.GetChild(i);
                  VehicleManager.CreateVehicle(i + 1, point.position, point.rotation, 1);
               }

               var vehicleBodyCreators = UnityEngine.Object.FindObjectsOfType<VehicleBodyCreator>();
               foreach(var vehicleBodyCreator in vehicleBodyCreators)
                  vehicleBodyCreator.gameObject.layer = LayerMask.NameToLayer("Bounding");

               TutorialManager = new TutorialManager(this);
            }
            else if(gameMode == GameMode.BalanceTest || gameMode == GameMode.SoundTest)
            {
               // Only the player gets an avatar here; the three bot entries (peerIds 1 to 3) exist
               // as PlayerInfo only.
               clients = new PlayerInfo[1 + 3];
               clients[0] = new PlayerInfo {peerId=0,name = "Player", characterType = CharacterType.SpecialForce};
               SpawnAvatar(clients[0].peerId, true, clients[0].characterType);
               for(int i=0;i<3;++i)
               {
                  PlayerInfo bot = new PlayerInfo {peerId= i+1};
                  bot.name = "Enemy";
                  bot.characterType = CharacterType.BigGuy;
                  clients[i+1] = bot;
               }
            }
            else
            {
               // Default mode: peerIds start at 1, so the player is peerId 1 with 100 lives and
               // `Bot1..BotN` get 5 lives each.
               clients= new PlayerInfo[botCount+1];
               for(int i = 0; i< botCount + 1; ++i)
               {
                  PlayerInfo client = new PlayerInfo {peerId = i + 1};
                  if(i==0)
                  {
                     client.name = "Player";
                     client.lives = 100;
                     client.characterType = CharacterType.BigGuy;
                  }
                  else
                  {
                     client.name = $"Bot{i}";
                     client.lives = 5;
                     client.characterType = CharacterType.BigGuy;
                  }
                  clients[i] = client;
                  SpawnAvatar(client.peerId, i == 0, client.characterType);
               }
            }

            if (gameMode == GameMode.BalanceTest)
            {
               BalanceTestManager = new BalanceTestManager(this);
            }
            else if (gameMode == GameMode.SoundTest)
            {
               SoundTestManager = new SoundTestManager(this);
            }
            // Builds a cumulative chance table; chances 2, 3 and 5 give segments 2, 5 and 10.
            var itemChancesSegments = new float[Settings.Instance.itemSettings.Items.Length];
            float totalChance = 0;
            for (int i = 0; i < Settings.Instance.itemSettings.Items.Length; ++i)
            {
               totalChance += Settings.Instance.itemSettings.Items[i].chance;
               itemChancesSegments[i] = totalChance;
            }

            if(gameMode==GameMode.Endless)
            {
               Transform lootSpawnPoints = GameObject.Find("LootSpawnPoints").transform;

               for(int i = 0; i < lootSpawnPoints.childCount; ++i)
               {
                  // Rolls with UnityEngine.Random rather than the reseeded `random` member, so
                  // loot placement does not follow that seed.
                  float random = UnityEngine.Random.Range(0f, totalChance);
                  for(int j = 0; j < itemChancesSegments.Length; ++j)
                  {
                     // Picks the first segment at or above the roll; with segments 2, 5 and 10, a
                     // roll of 4.2 selects item index 1 and a roll of exactly 2 selects index 0.
                     if (random <= itemChancesSegments[j])
                     {
                        // Loot slot ids are the spawn point indices 0..childCount-1, placed at
                        // each point's local position.
                        gameManager.LootManager.SetItem(i, j, lootSpawnPoints.GetChild(i).localPosition);
                        break;
                     }
                  }
               }
            }

            // These handlers stay attached until `Stop` removes them.
            gameManager.VehicleManager.OnVehicleHit += OnVehicleHit;
            gameManager.VehicleManager.OnVehicleCollision += OnVehicleCollision;

            if(gameMode!=GameMode.Endless)
            {
               ZoneInfoProcessor.disableZones = true;
               // Outside Endless, zones are disabled and the zone is set up from three identical
               // points at the negated map offset.
               ZoneInfoProcessor.SetupZone(new List<Vector2> {new Vector2(-MapOffset.x,-MapOffset.z), new Vector2(-MapOffset.x, -MapOffset.z), new Vector2(-MapOffset.x, -MapOffset.z) });
            }
         });
      }

      internal override void Stop()
      {
         base.Stop();
         // Unsubscribes from the same `VehicleManager` that loading subscribed to, so a stopped
         // manager no longer damages vehicles.
         VehicleManager.OnVehicleHit -= OnVehicleHit;
         VehicleManager.OnVehicleCollision -= OnVehicleCollision;
      }

      /// <summary>
      /// `itemId` indexes the settings item array directly, and the buff goes to the local avatar
      /// only while it is alive.
      /// </summary>
      internal override void RequestApplyBuff(int itemId)
      {
         AvatarController avatar = AvatarManager.LocalAvatar;
         if (avatar != null && avatar.CurrentState != AvatarController.State.Dead)
         {
            var buffData = Settings.Instance.itemSettings.Items[itemId].data;
            avatar.AddBuff(buffData.buff, buffData.buffTicks, buffData.buffPeriod, buffData.buffAmount, buffData.buffMaxAmount);
         }
      }

      internal override void RequestHitPlayer(int shooterAvatarId, int victimAvatarId, int weaponId, int damage, bool buffApplied)
      {
         // The victim receives the weapon item's buff before the base hit handling runs; dead
         // victims and items whose buff is None are skipped.
         if(buffApplied)
         {
            var buffData = Settings.Instance.itemSettings.Items[weaponId].data;
            if(buffData.buff != BuffType.None)
            {
               AvatarController victim = AvatarManager.GetAvatar(victimAvatarId);
               if (victim != null && victim.CurrentState != AvatarController.State.Dead)
                  victim.AddBuff(buffData.buff, buffData.buffTicks, buffData.buffPeriod, buffData.buffAmount, buffData.buffMaxAmount);
            }
         }
         base.RequestHitPlayer(shooterAvatarId, victimAvatarId, weaponId, damage, buffApplied);

         // Health damage is applied here through the shooter's peerId; if the shooter avatar is
         // not found, no health is removed in this method.
         var shooter = AvatarManager.GetAvatar(shooterAvatarId);
         if(shooter != null)
            HitTheAvatar(shooter.peerId, victimAvatarId, damage);
      }

      /// <summary>
      /// Drops happen only in Endless and SoundTest, and negative item ids are ignored.
      /// </summary>
      internal override void RequestItemDrop(int itemId, Vector3 position, bool applyParabolicTrajectory = false)
      {
         if (gameMode == GameMode.Endless || gameMode == GameMode.SoundTest)
         {
            if (itemId < 0)
               return;
            // With `LocalClientId` fixed at 0, the instance id is just `instanceOffset`, which is
            // post-incremented so each drop gets the next value.
            int itemInstanceId = LocalClientId * 500 + LootManager.instanceOffset++;
            LootManager.SetItem(itemInstanceId, itemId, position);
            if (applyParabolicTrajectory)
               LootManager.ApplyParabolicTrajectory(itemInstanceId);
         }

      }

      /// <summary>
      /// The vehicle takes damage only if the shooter avatar exists; `vehiclePosition` is not used.
      /// </summary>
      void OnVehicleHit(int shooterAvatarId, int vehicleId, int damage, Vector3 vehiclePosition)
      {
         var shooter = AvatarManager.GetAvatar(shooterAvatarId);

         if (shooter != null)
         {
            DamageVehicle(vehicleId, damage);
         }
      }

      void OnVehicleCollision(int vehicleId, float magnitude)
      {
         // Collision damage scales linearly with the impact magnitude, and a zero result skips the
         // vehicle entirely.
         float damage = magnitude * Settings.Instance.vehicleSettings.recievedCollisionDamage;

         if (damage == 0)
            return;

         DamageVehicle(vehicleId, damage);
      }

      /// <summary>
      /// Vehicles that are missing or already at 0 health are ignored, so each vehicle explodes
      /// only once.
      /// </summary>
      void DamageVehicle(int vehicleId, float damage)
      {
         var vehicle = VehicleManager.GetVehicle(vehicleId);
         if (vehicle == null || vehicle.health <= 0)
            return;

         // Damage is truncated toward zero before it is subtracted, so 7.9 removes 7.
         vehicle.health -= (int)damage;
         if (vehicle.health <= 0)
         {
            vehicle.health = 0;
            VehicleManager.DestroyVehicle(vehicleId);

            // The explosion hits avatars around the vehicle's local position with killer id -4 and
            // no exclusion.
            ProcessAreaDamage(vehicle.gameObject.transform.localPosition, Settings.Instance.vehicleSettings.explosionRadius, Settings.Instance.vehicleSettings.explosionDamage, -4);
         }
      }

      void SpawnAvatar(int peerId, bool local, CharacterType characterType)
      {
         // peerId is passed for both ids, so avatar id and peerId match, which `HitTheAvatar` and
         // `RequestFinishingHit` depend on.
         AvatarController avatar = AvatarManager.AddAvatar(peerId, peerId, characterType, null, null);
         avatar.Health = 300;
         if (playerSpawnPoints.childCount > 0)
         {
            // With 4 spawn points, peerId 5 uses point 1; if the transform has no children, the
            // avatar keeps its default position.
            int spawnPoint = peerId % playerSpawnPoints.childCount;
            avatar.character.transform.localPosition = playerSpawnPoints.GetChild(spawnPoint).localPosition;
         }
         avatar.Health = avatar.MaxHealth;

         avatar.Equipment.EquipItem(ItemManager.knifeItemId, EquipmentSlotType.None);
         
         avatar.OnSpawn();

         avatar.CalculateAttributes();

         // Only the local avatar is registered; in Tutorial it is also moved to the TutorialSpawn
         // object, keeping only its yaw, and the camera is turned to match.
         if(local)
         {
            AvatarManager.SetLocalAvatar(avatar);
            if (gameMode == GameMode.Tutorial)
            {
               Transform spawn = GameObject.Find("TutorialSpawn").transform;
               avatar.character.transform.position = spawn.position;
               avatar.character.transform.rotation = Quaternion.Euler(0f, spawn.rotation.eulerAngles.y, 0f);
               avatar.WishDirection = avatar.character.transform.forward.normalized;
               CameraController.RotateToAngle(spawn.rotation.eulerAngles.y);
            }
         }
      }

      internal override void Update()
      {
         // Base update runs first, then the mode managers, crush damage, per-frame processing,
         // buff ticks and respawns.
         base.Update();
         TutorialManager?.Update();
         BalanceTestManager?.Update();
         SoundTestManager?.Update();

         // Crush damage is checked once per `crushInterval`, not every frame.
         if(vehiclePlayerCrushTime <= Time.time)
         {
            vehiclePlayerCrushTime = Time.time + Settings.Instance.vehicleSettings.crushInterval;
            foreach(var vehicle in VehicleManager.vehicles.Values)
            {
               float sqrMagnitude = vehicle.rigidBody.velocity.sqrMagnitude;

               // Skips destroyed vehicles and those below the speed threshold, comparing squared
               // speed with a squared setting so no square root is needed.
               if(vehicle.health == 0 || sqrMagnitude < Settings.Instance.vehicleSettings.crushMinSpeedSq)
                  continue;

               // A driverless vehicle deals damage under killer id -3; otherwise the driver's
               // peerId gets credit, and the driver's avatar id is excluded from the hit.
               int shooterId = -3;
               if (vehicle.DriverId != 0)
                  shooterId = AvatarManager.GetAvatar(vehicle.DriverId).peerId;
               // Damage grows with squared speed: speed 10 gives 100, and with a factor of 0.5
               // each avatar in range takes 50.
               ProcessAreaDamage(vehicle.gameObject.transform.localPosition, Settings.Instance.vehicleSettings.crushRadius, (int)(sqrMagnitude * Settings.Instance.vehicleSettings.crushDamageFactor), shooterId, vehicle.DriverId);
            }
         }

         ProcessGrenades();
         ProcessMines();
         ProcessMedkit();
         ProcessPickup();
         ProcessBuffs();

         // The predicate respawns as a side effect; the new avatar is treated as local only when
         // peerId is 1, which is the player's id in the default mode.
         clientsToRespawn.RemoveAll((ClientToRespawn clientToSpawn) => {
            if (clientToSpawn.time <= Time.time)
            {
               AvatarManager.RemoveAvatar(clientToSpawn.avatar);
               SpawnAvatar(clientToSpawn.client.peerId, clientToSpawn.client.peerId == 1, CharacterType.BigGuy);
               return true; // remove item
            }

            return false;
         });
      }

      void ProcessGrenades()
      {

      }

      void ProcessMines()
      {

      }

      void ProcessMedkit()
      {

      }

      void ProcessPickup()
      {

      }

      /// <summary>
      /// Ticks buffs about once per second, and resetting to 0 drops any time past 1 second.
      /// </summary>
      void ProcessBuffs()
      {
         buffTimer += Time.deltaTime;
         if (buffTimer > 1)
         {
            buffTimer = 0;
            
            foreach(var client in AvatarManager.avatars)
            {
               if (client == null || client.CurrentState == AvatarController.State.Dead)
                  continue;

               foreach(var buff in client.buffs)
               {
                  if(buff.isActive)
                  {
                     int ticksRemaining = buff.remainingTicks;
                     // Each pass removes at least one tick: period 0.5 removes 2, while period 2
                     // gives (int)0.5 = 0 and so removes 1. The result is clamped at 0.
                     ticksRemaining -= Mathf.Max(1, (int)(1f / buff.period));
                     ticksRemaining = Mathf.Max(0, ticksRemaining);

                     client.SetBuffDuration(buff.buffType, ticksRemaining, buff.period, buff.amount);

                     if(buff.buffType == BuffType.KneeStateRegen)
                     {
                        // Knee-state health starts at |deathHealth|, so the rise threshold is
                        // offset by it: with deathHealth -50 and max 100, the avatar rises at 150
                        // health, or earlier when the ticks run out, and is set to 100.
                        client.Health += Settings.Instance.kneeStateSettings.kneeStateRegenDoT;
                        int deathHealth = (int)System.Math.Abs(Settings.Instance.kneeStateSettings.deathHealth);

                        if(ticksRemaining == 0 || client.Health >= Settings.Instance.kneeStateSettings.kneeStateMaxHealth + deathHealth)
                        {
                           client.Health = Settings.Instance.kneeStateSettings.kneeStateMaxHealth;
                           client.RiseFromKnees();
                        }
                     }
                  }
               }
            }
         }
      }

      /// <summary>
      /// Reuses the lowest free key below the item count, else appends; keys {0,1,3} give 2, and
      /// keys {0,1,2} give 3.
      /// </summary>
      void AddNewLootItem(int itemId, Vector3 position)
      {
         int newItemIndex = LootManager.items.Count;
         for (int i = 0; i < LootManager.items.Count; i++)
         {
            if (!LootManager.items.ContainsKey(i))
            {
               newItemIndex = i;
               break;
            }
         }
         LootManager.SetItem(newItemIndex, itemId, position);
      }

      /// <summary>
      /// Returns true at the first avatar other than `excludeClient` (matched by peerId) whose
      /// local position is within the radius, edge included.
      /// </summary>
      internal bool CheckAvatarsInVicinity(Vector3 position, float radius, int excludeClient)
      {
         float sqrRadius = radius*radius;
         for(int i = 0; i < AvatarManager.avatars.Count; ++i)
         {
            AvatarController other = AvatarManager.avatars[i];
            if (other.peerId != excludeClient)
            {
               if((other.character.transform.localPosition - position).sqrMagnitude <= sqrRadius)
               {
                  return true;
               }
            }
         }

         return false;
      }

      /// <summary>
      /// Returns without effect when the avatar or its client is not found, or for the local avatar
      /// in SoundTest.
      /// </summary>
      internal void HitTheAvatar(int shooterClientId, int victimAvatarId, int damage, Vector3 damageSourcePosition = default(Vector3))
      {
         AvatarController avatar = AvatarManager.GetAvatar(victimAvatarId);

         if (avatar == null) return;

         PlayerInfo client = GetClient(avatar.peerId);
         if (client == null) return;

         if (gameMode == GameMode.SoundTest && avatar.isLocalAvatar)
            return;

         avatar.Health -= damage;

         PlayerInfo shooterClient = GetClient(shooterClientId);
       
         if (avatar.Health <= 0)
         {
            // Finds the shooter's avatar by matching avatar id to peerId, which works because
            // `SpawnAvatar` gives both the same value.
            AvatarController shooterAvatar = shooterClient == null ? null : AvatarManager.avatars.FirstOrDefault(a => a.id == shooterClient.peerId);

            // Outside Tutorial, the first lethal hit puts the avatar on its knees instead; a
            // lethal hit while on the knees, finishing or in a vehicle, or any lethal hit in
            // Tutorial, leads to death below.
            if (gameMode != GameMode.Tutorial && avatar.CurrentState != AvatarController.State.Finishing && avatar.CurrentState != AvatarController.State.Knee && avatar.CurrentState != AvatarController.State.InVehicle)
            {
               avatar.SetKneeState();
               int kneeStateRegen = Settings.Instance.kneeStateSettings.kneeStateRegenDoT;
               float kneeStateTime = Settings.Instance.kneeStateSettings.kneeStateTime;
               // The regen buff lasts `kneeStateTime` ticks at a 1-second period, and
               // `ProcessBuffs` applies its health gain.
               avatar.AddBuff(BuffType.KneeStateRegen, (int)kneeStateTime, 1f, kneeStateRegen, kneeStateRegen);
               avatar.Health = Mathf.Abs(Settings.Instance.kneeStateSettings.deathHealth);

               // The buffs array is indexed by enum value, so each listed buff is cleared in its
               // own slot.
               BuffType[] negativeBuffs = new BuffType[] { BuffType.Stun, BuffType.Burn, BuffType.Invisibility, BuffType.Berserk, BuffType.DefenceMode, BuffType.FinishingAdrenaline };
               for (int i = 0; i < negativeBuffs.Length; i++)
               {
                  int buffIndex = (int)negativeBuffs[i];
                  BuffInfo activeBuff = avatar.buffs[buffIndex];
                  if (activeBuff != null)
                  {
                     avatar.buffs[buffIndex].isActive = false;
                     avatar.buffs[buffIndex].remainingTicks = 0;
                  }
               }
            }
            else
            {
               if(avatar.Health <= 0 || avatar.CurrentState == AvatarController.State.InVehicle)
               {
                  client.deaths++;
                  client.lives--;
                  if (shooterClient != null)
                     shooterClient.kills++;
                  // The body is pushed with magnitude 5 directly away from the shooter, or not
                  // pushed at all when there is no shooter avatar.
                  Vector3 fallForce = shooterAvatar == null ? Vector3.zero :  (avatar.character.transform.position - shooterAvatar.character.transform.position).normalized * 5;
                  avatar.OnDeath(fallForce);
               }
            }

            
         }
      }

      /// <summary>
      /// Hits every avatar with health above 0 within the radius, edge included, apart from
      /// `excludeAvatar`. Knee-state avatars still count because they hold |deathHealth| health.
      /// Callers pass -3 or -4 as `killer` for driverless crushes and explosions.
      /// </summary>
      internal void ProcessAreaDamage(Vector3 position, float radius, int damage, int killer, int excludeAvatar = 0)
      {
         for(int i = 0; i < AvatarManager.avatars.Count; ++i)
         {
            AvatarController other = AvatarManager.avatars[i];
            if (other.id != excludeAvatar && other.Health > 0)
            {
               if((other.character.transform.localPosition - position).sqrMagnitude <= radius * radius)
               {
                  HitTheAvatar(killer, other.id, damage, position);
               }
            }
         }
      }

      internal override void RequestFinishingHit(int killerId, int victimId)
      {
         // Damage equals |deathHealth| + kneeStateMaxHealth, which is the highest health a
         // kneeling avatar can reach before rising. With -50 and 100, that is 150, enough to bring
         // it to 0 and take the death branch.
         int finishingHitDamage = (int)Mathf.Abs(Settings.Instance.kneeStateSettings.deathHealth) + Settings.Instance.kneeStateSettings.kneeStateMaxHealth;
         HitTheAvatar(killerId, victimId, finishingHitDamage);

         // `killerId` serves both as the client id above and as the avatar id here, matching
         // because of `SpawnAvatar`.
         AvatarController avatar = AvatarManager.GetAvatar(killerId);

         if (avatar != null)
         {
            float finishingHitBuffTime = Settings.Instance.kneeStateSettings.adrenalineBuffTime;
            float finishingHitBuffAmount = Settings.Instance.kneeStateSettings.adrenalineBuffAmount;
            // The killer gets an adrenaline buff lasting `adrenalineBuffTime` ticks at a 1-second
            // period.
            avatar.AddBuff(BuffType.FinishingAdrenaline, (int)finishingHitBuffTime, 1, finishingHitBuffAmount, finishingHitBuffAmount);
         }
      }
   }
}
