/*
 * Simulates thrown consumables along an arced trajectory, including dash and roll items, where the
 * moving object is the thrower's own character. Launch creates a projectile on this client and
 * also queues it in pendingProjectiles. AddProjectile instead rebuilds one from a packed id and a
 * start time. Update then waits for each start time, moves each projectile, checks for hits along
 * the segment it travelled this frame, and destroys it once its effectTime passes. Destroying
 * applies the item's effect, where the owning client turns blasts into pendingDamage entries or
 * bot hits. The object then goes back to a per-item pool, fades out first, or is destroyed.
 */
namespace Client.Game
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using Items;
    using Attributes;
    using Buffs;
    using MonoBehaviours;
    using UnityEngine;
    using Vehicle;
    using Object = UnityEngine.Object;

    internal class GrenadeManager
    {
        /// <summary>
        /// Damage from the local client's blasts on non-bot avatars, filled by ProcessExplosion;
        /// this class never empties it.
        /// </summary>
        internal readonly List<PendingDamage> pendingDamage;
        /// <summary>
        /// Filled when a local projectile with StopOnHit hits an avatar, holding the projectile id
        /// and where it stopped.
        /// </summary>
        internal readonly List<PendingInterruption> pendingInterruption;
        /// <summary>
        /// Holds only projectiles created by Launch; AddProjectile does not add to it, and this
        /// class never empties it.
        /// </summary>
        internal readonly List<Projectile> pendingProjectiles;

        /// <summary>
        /// Destroyed projectiles that have a fade time, kept until that time passes; Update then
        /// pools or destroys them.
        /// </summary>
        private readonly List<Instance> projectilesToFade = new List<Instance>(16);
        private GameManager gameManager;
        /// <summary>
        /// Counter whose low 8 bits go into each launched projectile id.
        /// </summary>
        private int index;

        /// <summary>
        /// Indexed by item id. A slot holds a stack only for pooled item kinds and is null
        /// otherwise.
        /// </summary>
        private readonly Stack<Instance>[] projectilePool;
        internal readonly List<Projectile> projectiles;

        internal GrenadeManager(GameManager gameManager)
        {
            this.gameManager = gameManager;
            projectiles = new List<Projectile>();
            // Walks items from the highest id down, so the first match sizes the array to hold
            // every lower pooled id too. Example: if items 9 and 4 qualify, item 9 creates an
            // array of length 10 and item 4 fits in it.
            for (int itemId = Settings.Instance.itemSettings.Items.Length - 1; itemId >= 0; itemId--)
            {
                var itemPrefab = Settings.Instance.itemSettings.Items[itemId];
                // A pool, seeded with one inactive instance, goes only to base consumables (whose
                // baseItem is themselves). They must fly as real projectiles, not be a dash or
                // roll, and have no fade time.
                if (itemPrefab.data.slot == SlotType.Consumables && itemPrefab.baseItem == itemId)
                {
                    var consumable = (ConsumableItemData)itemPrefab.data;
                    if (consumable.Projectile && !consumable.Dash && !consumable.Roll && consumable.ProjectileFadeTime <= 0)
                    {
                        if (projectilePool == null)
                            projectilePool = new Stack<Instance>[itemId + 1];

                        Stack<Instance> stack = new Stack<Instance>();
                        projectilePool[itemId] = stack;
                        var create = LoadProjectile(itemPrefab.data.name);
                        create.transform.gameObject.SetActive(false);
                        stack.Push(create);
                    }
                }
            }

            pendingDamage = new List<PendingDamage>();
            pendingInterruption = new List<PendingInterruption>();
            pendingProjectiles = new List<Projectile>();
        }

        internal void Update()
        {
            // Iterates backwards so RemoveAt does not skip entries.
            for (int i = projectilesToFade.Count - 1; i >= 0; i--)
            {
                var deferredDestroy = projectilesToFade[i];
                if (deferredDestroy.fadeTime <= gameManager.GameTime)
                {
                    projectilesToFade.RemoveAt(i);
                    // A faded object returns to the pool if its item id has a stack; otherwise its
                    // GameObject is destroyed.
                    if (projectilePool.Length > deferredDestroy.poolIndex)
                    {
                        var stack = projectilePool[deferredDestroy.poolIndex];
                        if (stack != null)
                        {
                            stack.Push(deferredDestroy);
                            deferredDestroy.transform.gameObject.SetActive(false);
                            deferredDestroy.endEffect?.SetActive(false);
                        }
                        else
                        {
                            Object.Destroy(deferredDestroy.transform.gameObject);
                        }
                    }
                    else
                    {
                        Object.Destroy(deferredDestroy.transform.gameObject);
                    }
                }
            }

            // Backwards iteration pairs with DestroyProjectile's swap-remove. The element moved
            // into slot i comes from the end, which this loop has already handled this frame.
            for (var i = projectiles.Count - 1; i >= 0; i--)
            {
                var projectile = projectiles[i];
                var consumable = (ConsumableItemData)Settings.Instance.itemSettings.Items[projectile.itemId].data;

                var avatar = gameManager.AvatarManager.GetAvatar(projectile.peer);
                // Before the start time, and for the whole of a dash or roll, a projectile is
                // dropped if its owner is gone or dead. Its effect is not applied.
                if (projectile.startTime > gameManager.GameTime || consumable.Dash || consumable.Roll)
                {
                    if (avatar == null || avatar.Health <= 0)
                    {
                        DestroyProjectile(i, false);
                        continue;
                    }
                }

                // effectTime starts far in the future and is lowered only when the projectile
                // reaches the end of its path. Once it passes, the projectile is snapped to its
                // end point and destroyed with its effect.
                if (projectile.effectTime <= gameManager.GameTime)
                {
                    projectile.transform.localPosition = projectile.CalculatePosition(projectile.trajectory.distance);
                    DestroyProjectile(i);
                    continue;
                }

                if (projectile.startTime <= gameManager.GameTime)
                {
                    // A dash or roll tells the avatar to move to the trajectory end, taking the
                    // remaining distance over ProjectileSpeed as its duration. Example: distance
                    // 10, travelled 4, speed 12 gives 0.5 seconds.
                    if (consumable.Dash || consumable.Roll)
                    {
                        float dashTime = (projectile.trajectory.distance - projectile.currentDistance) / consumable.ProjectileSpeed;
                        var avatarController = gameManager.AvatarManager.GetAvatar(projectile.peer);
                        if (consumable.Dash)
                            avatarController?.Dash(gameManager.GameTime + dashTime, projectile.CalculatePosition(projectile.trajectory.distance));
                        else
                            avatarController?.Roll(gameManager.GameTime + dashTime, projectile.CalculatePosition(projectile.trajectory.distance));
                    }
                    else
                    {
                        // The owning client sends the blast up to 0.2 seconds before effectTime,
                        // and explosionSent keeps it to one send. ApplyEffect sends it later if
                        // this never ran.
                        if (!projectile.explosionSent && projectile.peer == gameManager.LocalClientId &&
                            projectile.effectTime <= gameManager.GameTime + 0.2f)
                        {
                            ProcessExplosion(projectile);
                            projectile.explosionSent = true;
                        }
                    }

                    projectile.transform.gameObject.SetActive(true);
                    // Distance grows by speed times frame time. Reaching the end clamps it, shows
                    // the end effect, and brings effectTime forward to now plus EffectDelay if
                    // that is sooner.
                    projectile.currentDistance += consumable.ProjectileSpeed * Time.deltaTime;
                    if (projectile.currentDistance >= projectile.trajectory.distance)
                    {
                        projectile.currentDistance = projectile.trajectory.distance;
                        projectile.endEffect?.SetActive(true);
                        float effectTime = gameManager.GameTime + consumable.EffectDelay;
                        if (projectile.effectTime > effectTime)
                            projectile.effectTime = effectTime;
                    }
                    else
                    {
                        // prevPosition keeps last frame's point, so hit checks and
                        // ProcessExplosion use the segment travelled this frame.
                        projectile.prevPosition = projectile.transform.localPosition;
                        projectile.transform.localPosition = projectile.CalculatePosition();

                        if (consumable.CheckHit)
                        {
                            // Tests avatars within 2 units of this frame's segment, passing
                            // projectile.peer as the avatar to exclude.
                            if (CheckAvatarsNearLine(projectile.prevPosition, projectile.transform.localPosition, 2, consumable.Dash || consumable.Roll, projectile.peer))
                            {
                                // Only the owner acts on a hit. StopOnHit ends the projectile here
                                // and records an interruption; otherwise a Hit-conditioned effect
                                // applies now and the projectile keeps flying.
                                if (projectile.peer == gameManager.LocalClientId)
                                {
                                    if (consumable.StopOnHit)
                                    {
                                        DestroyProjectile(i);

                                        pendingInterruption.Add(new PendingInterruption {projectileId = projectile.id, position = projectile.transform.localPosition});
                                    }
                                    else if (consumable.effectCondition == ConsumableEffectCondition.Hit)
                                    {
                                        ApplyEffect(projectile);
                                    }
                                }

                                // On every client, a SkillHit effect is drawn on each other avatar
                                // whose horizontal distance to the projectile is inside
                                // EffectRadius. Squared lengths avoid a square root, and zeroing y
                                // ignores height. The effect sits 30% of the way from the avatar's
                                // center toward the projectile.
                                float effectRadius = consumable.EffectRadius * consumable.EffectRadius;
                                var projectilePosition = projectile.transform.localPosition;
                                for (int j = 0; j < gameManager.AvatarManager.avatars.Count; j++)
                                {
                                    if (gameManager.AvatarManager.avatars[j].peerId == projectile.peer)
                                        continue;
                                    var center = gameManager.AvatarManager.avatars[j].character.center.position;
                                    var destination = projectilePosition - center;
                                    destination.y = 0;
                                    if (destination.sqrMagnitude < effectRadius)
                                        gameManager.EffectManager.CreateEffect("SkillHit", center + destination * 0.3f);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Creates a projectile thrown from this client. Example id: counter 1, avatar 4, item 7
        /// gives 1 | 1024 | 458752 = 459777. The counter is masked to 8 bits so it cannot spill
        /// into the avatar bits. The start is delayed by the item's Time, and the object stays
        /// hidden until then unless it is a dash or roll.
        /// </summary>
        internal void Launch(Trajectory trajectory, int itemId, int avatarId)
        {
            var consumable = (ConsumableItemData)Settings.Instance.itemSettings.Items[itemId].data;

            var projectileObject = InstantiateProjectile(itemId, avatarId);
            var projectile = new Projectile
                             {
                                 id = (++index & 0xFF) | (avatarId << 8) | (itemId << 16),
                                 itemId = itemId,
                                 peer = avatarId,
                                 startTime = consumable.Time + gameManager.GameTime,
                                 transform = projectileObject.transform,
                                 endEffect = projectileObject.endEffect,
                                 trajectory = trajectory,
                                 fadeTime = consumable.ProjectileFadeTime
                             };
            projectile.transform.localRotation = Quaternion.LookRotation(trajectory.direction);
            projectile.transform.localPosition = trajectory.startPosition;
            projectile.transform.gameObject.SetActive(consumable.Dash || consumable.Roll);
            projectiles.Add(projectile);
            pendingProjectiles.Add(projectile);
        }

        /// <summary>
        /// Rebuilds a projectile from a packed id: itemId is bits 16 and up, avatarId bits 8 to 15,
        /// matching Launch. Nothing is created when that avatar is missing or dead.
        /// </summary>
        internal void AddProjectile(int id, float startTime, Trajectory trajectory)
        {
            int itemId = id >> 16;
            int avatarId = (id >> 8) & 0xFF;
            
            var avatar = gameManager.AvatarManager.GetAvatar(avatarId);
            if (avatar == null || avatar.Health <= 0)
                return;

            var consumable = (ConsumableItemData)Settings.Instance.itemSettings.Items[itemId].data;

            var projectileObject = InstantiateProjectile(itemId, avatarId);
            projectileObject.transform.localRotation = Quaternion.LookRotation(trajectory.direction);
            projectileObject.transform.localPosition = trajectory.startPosition;

            var projectile = new Projectile
                             {
                                 id = id,
                                 itemId = itemId,
                                 peer = avatarId,
                                 startTime = startTime,
                                 transform = projectileObject.transform,
                                 endEffect = projectileObject.endEffect,
                                 trajectory = trajectory,
                                 fadeTime = consumable.ProjectileFadeTime
                             };
            projectiles.Add(projectile);
        }

        /// <summary>
        /// Finds a projectile by packed id, moves it to the given position and destroys it with its
        /// effect. An unknown id does nothing.
        /// </summary>
        internal void DestroyProjectile(int id, Vector3 position)
        {
            for (var i = 0; i < projectiles.Count; i++)
            {
                if (projectiles[i].id == id)
                {
                    projectiles[i].transform.localPosition = position;
                    DestroyProjectile(i);
                    break;
                }
            }
        }

        /// <summary>
        /// Runs the item's effect at the projectile's current position.
        /// </summary>
        private void ApplyEffect(Projectile projectile)
        {
            var position = projectile.transform.localPosition;

            var consumable = (ConsumableItemData)Settings.Instance.itemSettings.Items[projectile.itemId].data;

            switch (consumable.effect)
            {
                case ConsumableEffect.Damage:
                case ConsumableEffect.Puddle:
                    // In SingleRace mode the blast kills every other living avatar within
                    // EffectRadius. Each is pushed away from the blast with an upward lift of 3,
                    // normalized and scaled to 30. Every vehicle within that radius is destroyed
                    // too.
                    if (gameManager.gameMode == GameManager.GameMode.SingleRace)
                    {
                        foreach (var avatar in gameManager.AvatarManager.avatars)
                        {
                            if (avatar == gameManager.AvatarManager.LocalAvatar || avatar.Health <= 0)
                                continue;
                            if (Vector3.Distance(position, avatar.character.transform.position) <= consumable.EffectRadius)
                            {
                                avatar.OnDeath((avatar.character.transform.position - position + new Vector3(0, 3, 0)).normalized * 30f);
                            }
                        }

                        var vehiclesList = gameManager.VehicleManager.vehicles;
                        // Vehicle ids are gathered first and destroyed afterwards, so the
                        // collection is not changed while it is being enumerated.
                        var vehiclesDestroy = new List<int>();
                        foreach (var vehicle in vehiclesList.Values)
                        {
                            if (Vector3.Distance(position, vehicle.gameObject.transform.position) <= consumable.EffectRadius)
                            {
                                vehiclesDestroy.Add(vehicle.Id);
                            }
                        }

                        foreach (var vehicleId in vehiclesDestroy)
                        {
                            gameManager.VehicleManager.DestroyVehicle(vehicleId);
                        }
                    }

                    // Only Damage items with positive EffectHealth show an explosion. A downward
                    // ray of up to 10 units onto the BulletHit layer drops it onto the ground;
                    // with no hit it stays at the projectile.
                    if (consumable.EffectHealth > 0 &&
                        consumable.effect == ConsumableEffect.Damage)
                    {
                        if (Physics.Raycast(position, Vector3.down, out var hitInfo, 10, (int)LayerMasks.BulletHit))
                            position = hitInfo.point;

                        // The last flag is true when the thrower is not the local avatar, the same
                        // flag InstantiateProjectile passes to SetFogFactor.
                        gameManager.EffectManager.CreateExplosion(position, consumable.EffectRadius, !(projectile.peer == gameManager.AvatarManager.LocalAvatarId));

                        // Explosions the local player cannot see are still reported as noise.
                        if (!gameManager.FogOfWarManager.PointIsVisible(position))
                            gameManager.AudibilityManager.AddNoise(AudibilityManager.NoiseType.Explosion, position);
                    }

                    // Projectiles without a fade time are hidden at once, except a dash or roll,
                    // whose transform is the avatar's own character.
                    if (projectile.fadeTime <= 0)
                    {
                        projectile.transform.gameObject.SetActive(consumable.Dash || consumable.Roll);
                        projectile.endEffect?.SetActive(false);
                    }

                    // Backstop for the owner: if Update never sent the blast early, it is sent
                    // now, at most once.
                    var projectileAvatar = gameManager.AvatarManager.GetAvatar(projectile.peer);
                    if (gameManager.AvatarManager.LocalAvatar != null && projectileAvatar != null && projectileAvatar.peerId == gameManager.AvatarManager.LocalAvatar.peerId &&
                        !projectile.explosionSent)
                    {
                        ProcessExplosion(projectile);
                        projectile.explosionSent = true;
                    }

                    break;

                case ConsumableEffect.Scanning:
                    break;

                case ConsumableEffect.Mine:
                    break;

                default:
                    Debug.LogError($"Consumable with effect {consumable.effect} can't be a projectile");
                    break;
            }
        }

        /// <summary>
        /// Removes an entry by moving the last projectile into projectileIndex, so removal is
        /// constant time but list order changes.
        /// </summary>
        private void DestroyProjectile(int projectileIndex, bool applyEffect = true)
        {
            var projectile = projectiles[projectileIndex];
            projectiles[projectileIndex] = projectiles[projectiles.Count - 1];
            projectiles.RemoveAt(projectiles.Count - 1);

            if (applyEffect)
                ApplyEffect(projectile);

            // fadeTime becomes an absolute game time here, and poolIndex is the projectile's item
            // id.
            var bin = new Instance
                      {
                          transform = projectile.transform,
                          endEffect = projectile.endEffect,
                          poolIndex = projectile.itemId,
                          fadeTime = gameManager.GameTime + projectile.fadeTime
                      };

            // Fading projectiles go to projectilesToFade. Each Rigidbody under the child named
            // model is made non-kinematic, so its parts fall under physics until Update collects
            // them.
            if (projectile.fadeTime > 0)
            {
                projectilesToFade.Add(bin);
                var model = projectile.transform.Find("model");
                if (model && model.childCount > 0)
                {
                    for (int i = 0; i < model.childCount; i++)
                    {
                        var part = model.GetChild(i).GetComponent<Rigidbody>();
                        if (part != null)
                        {
                            part.isKinematic = false;
                        }
                    }
                }
            }
            else
            {
                // Without fading, the instance returns to its item's stack. If that item has no
                // stack, it is destroyed, unless it is a dash or roll whose transform belongs to
                // the avatar.
                if (projectilePool.Length > projectile.itemId)
                {
                    var stack = projectilePool[projectile.itemId];
                    if (stack != null)
                        stack.Push(bin);
                    else
                    {
                        var consumableData = (ConsumableItemData)Settings.Instance.itemSettings.Items[projectile.itemId].data;
                        if (!consumableData.Dash && !consumableData.Roll)
                            Object.Destroy(projectile.transform.gameObject);
                    }
                }
            }
        }

        /// <summary>
        /// Tests whether any living avatar other than excludeAvatar lies within radius of the
        /// segment from position0 to position1. It uses the avatar's feet position for dashes and
        /// its center otherwise.
        /// </summary>
        internal bool CheckAvatarsNearLine(Vector3 position0, Vector3 position1, float radius, bool dash, int excludeAvatar)
        {
            float effectRadius = radius * radius;
            Vector3 delta = position1 - position0;
            float length = delta.sqrMagnitude;
            float inverseLength = 1 / length;
            for (int i = 0; i < gameManager.AvatarManager.avatars.Count; i++)
            {
                var avatar = gameManager.AvatarManager.avatars[i];
                if (avatar.id == excludeAvatar || avatar.Health <= 0 || avatar.CurrentState == AvatarController.State.Dead)
                    continue;
                Vector3 center = dash ? avatar.character.transform.position : avatar.character.center.position;

                var destination = center - position0;
                // n is the avatar's projection onto the segment, scaled by the squared length. At
                // or past the end the distance to position1 is used, between the ends the
                // perpendicular, before the start the distance to position0. Example: segment
                // (0,0,0) to (4,0,0), center (2,1,0) gives length 16, n 8, offset (0,1,0), squared
                // 1, inside radius 2.
                var n = Vector3.Dot(destination, delta);
                if (n >= length)
                    destination = center - position1;
                else if (n > 0)
                    destination -= delta * (n * inverseLength);

                if (destination.sqrMagnitude <= effectRadius)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Computes blast damage for every avatar near this frame's segment and records it. The
        /// thrower is skipped only for dash and roll items.
        /// </summary>
        private void ProcessExplosion(Projectile projectile)
        {
            var consumableData = (ConsumableItemData)Settings.Instance.itemSettings.Items[projectile.itemId].data;
            
            float effectRadius = consumableData.EffectRadius * consumableData.EffectRadius;
            var delta = projectile.transform.localPosition - projectile.prevPosition;
            float length = delta.sqrMagnitude;
            float inverseLength = 1 / length;
            for (int i = 0; i < gameManager.AvatarManager.avatars.Count; i++)
            {
                var avatar = gameManager.AvatarManager.avatars[i];
                if (avatar.id == projectile.peer && (consumableData.Dash || consumableData.Roll))
                    continue;
                
                var center = consumableData.Dash || consumableData.Roll ? avatar.character.transform.localPosition : avatar.character.center.position;
                var destination = center - projectile.prevPosition;
                var n = Vector3.Dot(destination, delta);
                if (n >= length)
                    destination = center - projectile.transform.localPosition;
                else if (n > 0)
                    destination -= delta * (n * inverseLength);

                if (destination.sqrMagnitude <= effectRadius)
                {
                    float damage;
                    // If MaxHealthEffectRadius exceeds EffectRadius, full damage applies
                    // everywhere. Otherwise damage falls from EffectHealth to MinEffectHealth
                    // between the two radii. Example: 100 and 20 with radii 2 and 6, at distance
                    // 4, gives 60.
                    if (consumableData.MaxHealthEffectRadius > consumableData.EffectRadius)
                        damage = consumableData.EffectHealth;
                    else
                        damage = Mathf.Lerp(consumableData.EffectHealth, consumableData.MinEffectHealth,
                            Mathf.InverseLerp(consumableData.MaxHealthEffectRadius, consumableData.EffectRadius, destination.magnitude));

                    var attacker = gameManager.AvatarManager.GetAvatar(projectile.peer);
                    // The thrower's modifier for this item adds flat damage.
                    if (attacker != null && attacker.GetItemModifier(projectile.itemId, out var itemModifier))
                        damage += itemModifier.damage;
                    
                    // The victim's explosive-damage attribute is a percentage of the item's base
                    // EffectHealth, added to the damage. Negative values reduce it, and the clamp
                    // keeps the total at zero or above. Example: 60 damage with -25 on a base of
                    // 100 gives 35.
                    float resistance = avatar.attributes.GetCalculatedValue(AttributeType.RelativeTakenExplosiveDamageBonus) * 0.01f * consumableData.EffectHealth;
                    float integralDamage = damage + resistance;
                    integralDamage = Mathf.Clamp(integralDamage, 0, integralDamage);

                    // Bots are handled only while there is a local avatar. A bot with the local
                    // peerId is hit directly; otherwise a hit request is sent. Players get a
                    // PendingDamage entry instead.
                    if(avatar.IsBot)
                    {
                        if (gameManager.AvatarManager.LocalAvatar != null)
                        {
                            if (gameManager.AvatarManager.LocalAvatar.peerId == avatar.peerId)
                            {
                                gameManager.BotManager.HitBot(projectile.peer, avatar, projectile.itemId, (int)integralDamage, consumableData.buff != BuffType.None);
                            }
                            else
                            {
                                gameManager.RequestHitBot(avatar.id, projectile.peer, 
                                    projectile.itemId, (int)integralDamage, 0, consumableData.buff != BuffType.None);
                            }
                                
                            
                        }
                    }
                    else pendingDamage.Add(new PendingDamage
                                    {
                                        culprit = projectile.peer,
                                        victimAvatar = avatar.id,
                                        damage = (int)integralDamage,
                                        buff = consumableData.buff != BuffType.None,
                                        itemId = projectile.itemId
                                    });
                }
            }

            // Mines in range are told of the blast, and a Puddle item also leaves a mine where it
            // landed.
            gameManager.mineManager.Explosion(projectile.peer, (int)consumableData.EffectHealth, projectile.transform.localPosition, consumableData.EffectRadius);

            if (consumableData.effect == ConsumableEffect.Puddle)
            {
                gameManager.mineManager.SetMine(projectile.transform.localPosition, projectile.itemId, projectile.peer);
            }
        }

        /// <summary>
        /// Dash and roll items use the thrower's character transform, with no end effect. Others
        /// pop an instance from the base item's stack, or load a new prefab when the stack is empty
        /// or absent. The fog flag is then set for non-local throwers.
        /// </summary>
        private Instance InstantiateProjectile(int itemId, int peer)
        {
            int baseItem = Settings.Instance.itemSettings.Items[itemId].baseItem;
            var consumableData = (ConsumableItemData)Settings.Instance.itemSettings.Items[baseItem].data;
            if (consumableData.Dash || consumableData.Roll)
                return new Instance {transform = gameManager.AvatarManager.GetAvatar(peer).character.transform};

            Instance projectileObject;
            if (projectilePool.Length > baseItem)
            {
                var stack = projectilePool[baseItem];

                if (stack != null && stack.Count > 0)
                {
                    projectileObject = stack.Pop();
                    projectileObject.transform.gameObject.SetActive(true);
                }
                else
                {
                    var itemData = Settings.Instance.itemSettings.Items[baseItem].data;
                    projectileObject = LoadProjectile(itemData.name);
                }
            }
            else
            {
                var itemData = Settings.Instance.itemSettings.Items[baseItem].data;
                projectileObject = LoadProjectile(itemData.name);
            }

            EffectManager.SetFogFactor(projectileObject.transform.gameObject, !(peer == gameManager.AvatarManager.LocalAvatarId));
            if (projectileObject.endEffect != null)
                EffectManager.SetFogFactor(projectileObject.endEffect, !(peer == gameManager.AvatarManager.LocalAvatarId));
            return projectileObject;
        }

        /// <summary>
        /// Loads the prefab named by the item name up to its first underscore, so "Grenade_Fire"
        /// loads Prefabs/Grenade; a name starting with an underscore is used whole. The end effect
        /// is the child called effect, if there is one.
        /// </summary>
        private Instance LoadProjectile(string name)
        {
            int i = name.IndexOf('_');
            if (i > 0)
                name = name.Substring(0, i);

            var projectile = Object.Instantiate(Resources.Load<Transform>($"Prefabs/{name}"));
            
            projectile.gameObject.name = name;
            return new Instance {transform = projectile, endEffect = projectile.Find("effect")?.gameObject};
        }

        /// <summary>
        /// Runtime state of one thrown item. id uses the packed layout from Launch, and
        /// currentDistance is how far it has travelled along the trajectory direction.
        /// </summary>
        internal class Projectile
        {
            public int id;
            public float currentDistance;
            public bool explosionSent;
            /// <summary>
            /// Far-future default, so nothing fires until the projectile reaching the end of its
            /// path lowers it.
            /// </summary>
            public float effectTime = 1000000f;
            public GameObject endEffect;
            public float fadeTime;
            public int itemId;
            public int peer;
            public Vector3 prevPosition;
            public float startTime;
            public Trajectory trajectory;
            public Transform transform;

            /// <summary>
            /// Height above the straight line is a*d*d + b*d at the current distance. Example: a
            /// -0.1 and b 1 at distance 5 give 2.5 units up.
            /// </summary>
            public Vector3 CalculatePosition()
            {
                float d = (trajectory.a * currentDistance + trajectory.b) * currentDistance;
                return trajectory.startPosition + trajectory.direction * currentDistance + Vector3.up * d;
            }

            /// <summary>
            /// Same arc, evaluated at the given distance instead of the current one.
            /// </summary>
            public Vector3 CalculatePosition(float distance)
            {
                float d = (trajectory.a * distance + trajectory.b) * distance;
                return trajectory.startPosition + trajectory.direction * distance + Vector3.up * d;
            }
        }

        /// <summary>
        /// A pooled or fading object. fadeTime is an absolute game time once DestroyProjectile sets
        /// it.
        /// </summary>
        private struct Instance
        {
            public GameObject endEffect;
            public float fadeTime;
            public int poolIndex;
            public Transform transform;
        }

        internal struct PendingDamage
        {
            public int culprit;
            public int victimAvatar;
            public int damage;
            public bool buff;
            public int itemId;
        }

        internal struct PendingInterruption
        {
            public int projectileId;
            public Vector3 position;
        }

        /// <summary>
        /// Path from startPosition along direction for distance units; a and b shape the arc used
        /// by CalculatePosition.
        /// </summary>
        internal struct Trajectory
        {
            public Vector3 startPosition;
            public Vector3 direction;
            public float distance;
            public float a;
            public float b;
        }
    }
}
