/*
 * Keeps the match's avatar list and resolves hits against it, backed by two object pools: avatar
 * controllers stacked per character type and weapon instances stacked per item id. InitializePool
 * must run before PopWeapon, PushWeapon or AddAvatar, since both pools stay null until it does.
 * Each frame Update advances live avatars, removes those dead for over ten seconds, records which
 * avatars the local avatar has come near, and refreshes footprints and map visibility.
 * CheckHitAvatar works out damage from the shooter's modifiers and the victim's state and buffs,
 * then passes it to GameManager as a bot or player hit request.
 */
using System;
using System.Collections.Generic;
using Client.Game.Attributes;
using Client.Game.Buffs;
using Client.Game.Items;
using Client.Game.Weapons;
using Client.MonoBehaviours;
using Client.Network.Lobby.Skills;
using UnityEngine;

namespace Client.Game
{
    internal class AvatarManager
    {
        /// <summary>
        /// Active avatars. Update walks this list backwards so RemoveAvatarAt can drop entries
        /// during the loop.
        /// </summary>
        internal readonly List<AvatarController> avatars = new List<AvatarController>();
        private FootprintsController footprintsController;

        internal readonly GameManager gameManager;
        /// <summary>
        /// One stack per character type, indexed by the enum value cast to int, so every
        /// CharacterType value must be below the number of enum values.
        /// </summary>
        private Stack<AvatarController>[] avatarPool;

        internal float MaxHealth { get; set; }

        internal AvatarController LocalAvatar { get; private set; }

        internal int LocalAvatarId { get; private set; }

        /// <summary>
        /// Inactive weapons keyed by ItemId; a stack is created the first time a weapon with a new
        /// id is pushed.
        /// </summary>
        private Dictionary<int, Stack<Weapon>> weaponPool;

        /// <summary>
        /// Seconds accumulated since map visibility was last refreshed; reset to zero on each
        /// refresh.
        /// </summary>
        private float timeFromLastVisibilityUpd;

        internal AvatarManager(GameManager gameManager)
        {
            this.gameManager = gameManager;
            footprintsController = new FootprintsController(this);
        }

        /// <summary>
        /// Preloads three inactive instances each of weapon ids 0, 1 and 2 (nine weapons), then
        /// five controllers for every character type.
        /// </summary>
        internal void InitializePool()
        {
            weaponPool = new Dictionary<int, Stack<Weapon>>();
            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 3; j++)
                {
                    this.PushWeapon(LoadWeapon(i));
                }
            }

            var values = Enum.GetValues(typeof(CharacterType));
            avatarPool = new Stack<AvatarController>[values.Length];
            foreach (CharacterType characterType in values)
            {
                Stack<AvatarController> characterTypePool = new Stack<AvatarController>(5);
                for (int i = 0; i < 5; i++)
                {
                    characterTypePool.Push(new AvatarController(this, characterType));
                }

                avatarPool[(int)characterType] = characterTypePool;
            }
        }

        /// <summary>
        /// A pooled weapon comes back as PushWeapon left it, inactive; only a freshly loaded
        /// weapon, made when the id has no stack or an empty one, is activated here.
        /// </summary>
        internal Weapon PopWeapon(int weaponId)
        {
            Weapon weapon;
            if (weaponPool.TryGetValue(weaponId, out Stack<Weapon> itemPool) && itemPool.Count > 0)
            {
                weapon = itemPool.Pop();
            }
            else
            {
                weapon = LoadWeapon(weaponId);
                weapon.gameObject.SetActive(true);
            }

            return weapon;
        }

        /// <summary>
        /// Deactivates the weapon and files it under its own ItemId. The same instance pushed twice
        /// would sit in the stack twice, as nothing checks for it.
        /// </summary>
        internal void PushWeapon(Weapon weapon)
        {
            weapon.gameObject.SetActive(false);

            if (weaponPool.TryGetValue(weapon.ItemId, out Stack<Weapon> itemPool))
            {
                itemPool.Push(weapon);
                return;
            }

            itemPool = new Stack<Weapon>();
            itemPool.Push(weapon);
            weaponPool.Add(weapon.ItemId, itemPool);
        }

        /// <summary>
        /// Builds a weapon instance from the item settings entry for weaponId, so weaponId must be
        /// a valid index into that item list.
        /// </summary>
        private Weapon LoadWeapon(int weaponId)
        {
            ItemData itemData = Settings.Instance.itemSettings.Items[weaponId].data;
            string weaponName = itemData.name;
            // Cuts the item name at the first underscore, so "Rifle_Gold" loads the "Rifle"
            // prefab; a name starting with an underscore has index 0 and is kept whole.
            int lastWeaponNameSeparatorIndex = weaponName.IndexOf('_');
            if (lastWeaponNameSeparatorIndex > 0)
            {
                weaponName = weaponName.Substring(0, lastWeaponNameSeparatorIndex);
            }

            Weapon weaponPrefab = Resources.Load<Weapon>("Prefabs/Weapons/" + weaponName);
            // An unknown name logs a warning and falls back to the Default prefab rather than
            // failing.
            if (weaponPrefab == null)
            {
                Debug.LogWarning("Could not find weapon prefab by name: " + weaponName);
                weaponPrefab = Resources.Load<Weapon>("Prefabs/Weapons/Default");
            }

            Weapon weapon = UnityEngine.Object.Instantiate(weaponPrefab);
            // Tints every material's glare with the item's rarity color, so all instances of one
            // item id share the same look.
            foreach (Material material in weapon.materials)
            {
                material.SetColor("_GlareColor", RarityColor.Get(itemData.rarity));
            }

            // Stamped so PushWeapon later files the instance under the id it was loaded for, even
            // when the Default prefab was used.
            weapon.ItemId = weaponId;

            return weapon;
        }

        /// <summary>
        /// Takes a pooled controller when one exists, otherwise creates one, so the pool grows past
        /// five on demand; either way the character object is activated.
        /// </summary>
        private AvatarController PopAvatarController(CharacterType characterType)
        {
            Stack<AvatarController> pool = avatarPool[(int)characterType];

            AvatarController avatarController;
            if (pool.Count > 0)
            {
                avatarController = pool.Pop();
            }
            else
            {
                avatarController = new AvatarController(this, characterType);
            }

            avatarController.character.gameObject.SetActive(true);

            return avatarController;
        }

        /// <summary>
        /// Clears the inventory and hides the character before stacking it back under its own
        /// character type.
        /// </summary>
        private void PushAvatarController(AvatarController avatar)
        {
            avatar.Inventory.Clear();
            avatar.character.gameObject.SetActive(false);

            avatarPool[(int)avatar.CharacterType].Push(avatar);
        }

        internal void Update()
        {
            int avatarsCount = avatars.Count;
            // Reverse order keeps indices valid when RemoveAvatarAt deletes the current entry.
            for (int i = avatarsCount - 1; i >= 0; i--)
            {
                AvatarController controller = avatars[i];

                if (controller.CurrentState != AvatarController.State.None)
                {
                    controller.Update();
                }

                // A positive death time marks a dead avatar. It is removed once the gap to the
                // current unscaled time exceeds ten seconds; because of Abs this also holds when
                // the death time lies over ten seconds ahead.
                float deathTime = controller.DeathTime;
                if (deathTime > 0f)
                {
                    if (Mathf.Abs(deathTime - Time.unscaledTime) > 10f)
                    {
                        RemoveAvatarAt(i);
                    }
                }
            }

            // Recounted because removals above may have shortened the list.
            avatarsCount = avatars.Count;
            // Checked every 30th frame only. 324 is 18 squared, so another avatar counts as seen
            // once its local position comes within 18 units of the local avatar's.
            if (LocalAvatar != null && Time.frameCount % 30 == 0)
            {
                for (int i = 0; i < avatarsCount; i++)
                {
                    AvatarController avatarController = avatars[i];
                    if (!avatarController.isLocalAvatar && !LocalAvatar.seenAvatars.Contains(avatarController.id) && Vector3.SqrMagnitude(avatarController.character.transform.localPosition - LocalAvatar.character.transform.localPosition) < 324f)
                    {
                        LocalAvatar.seenAvatars.Add(avatarController.id);
                    }
                }
            }

            footprintsController.Update();

            UpdateVisibilityOnMap();
        }

        /// <summary>
        /// Returns the match nearest the end of the list, or null; FindAvatar scans from the front,
        /// so the two differ only when ids repeat.
        /// </summary>
        internal AvatarController GetAvatar(int id)
        {
            for (int i = avatars.Count - 1; i >= 0; i--)
            {
                if (avatars[i].id == id)
                {
                    return avatars[i];
                }
            }

            return null;
        }

        /// <summary>
        /// Same reverse search, but matches the network peer id instead of the avatar id.
        /// </summary>
        internal AvatarController GetAvatarByClient(int id)
        {
            for (int i = avatars.Count - 1; i >= 0; i--)
            {
                if (avatars[i].peerId == id)
                {
                    return avatars[i];
                }
            }

            return null;
        }

        /// <summary>
        /// Reads results from the shared PhysicsUtility buffer, so hitInfo must be used before the
        /// next raycast into that buffer. Only hits whose transform has a parent carrying a
        /// Character compete for nearest.
        /// </summary>
        internal bool RaycastAvatarSphere(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, out GameObject hitAvatarGameObject, float maxDistance)
        {
            hitAvatarGameObject = null;
            int hitsCount = Physics.RaycastNonAlloc(origin, direction, PhysicsUtility.raycastHitBuffer, maxDistance, AvatarController.hitMask);
            if (hitsCount == 0)
            {
                hitInfo = default(RaycastHit);
                return false;
            }

            float closestDistance = float.MaxValue;
            int closestDistanceHitIndex = -1;
            for (int i = 0; i < hitsCount; i++)
            {
                RaycastHit hit = PhysicsUtility.raycastHitBuffer[i];
                Transform hitParentTransform = hit.transform.parent;
                if (closestDistance > hit.distance && hitParentTransform != null && hitParentTransform.GetComponent<Character>() != null)
                {
                    closestDistanceHitIndex = i;
                    closestDistance = hit.distance;
                    hitInfo = PhysicsUtility.raycastHitBuffer[i];
                    hitAvatarGameObject = hitParentTransform.gameObject;
                }
            }

            // If hits exist but none belongs to a character, this still returns true with the
            // first buffer entry and a null hitAvatarGameObject, so callers must check that
            // object.
            hitInfo = PhysicsUtility.raycastHitBuffer[closestDistanceHitIndex >= 0 ? closestDistanceHitIndex : 0];
            return true;
        }

        /// <summary>
        /// Matches gameObject against each avatar's character or a direct child of it, then turns
        /// damage into a hit request. damage is changed in place even when processHit is false.
        /// </summary>
        internal bool CheckHitAvatar(GameObject gameObject, int shooterId, int weaponId, ref float damage, bool buffApplied, out AvatarController victimAvatar, bool knifeSound, bool processHit = true)
        {
            if (gameObject != null)
            {
                ItemModifier itemModifier = null;
                // Item modifiers apply only when the local avatar fired or in BalanceTest. Both
                // steps truncate: damage 25 with relativeDamage 1.1 gives 27.5, cut to 27, and
                // flat damage 3 then gives 30.
                if (this.LocalAvatarId == shooterId || gameManager.gameMode == GameManager.GameMode.BalanceTest)
                {
                    if (this.LocalAvatar.GetItemModifier(weaponId, out itemModifier))
                    {
                        damage = (int)((float)damage * itemModifier.relativeDamage);
                        damage = damage + (int)itemModifier.damage;
                    }
                }

                foreach (AvatarController avatar in avatars)
                {
                    // The shooter never hits itself, and avatars in state None are skipped.
                    if (avatar.id != shooterId && avatar.CurrentState != AvatarController.State.None)
                    {
                        if (gameObject == avatar.character.gameObject || (gameObject.transform.parent != null && gameObject.transform.parent.gameObject == avatar.character.gameObject))
                        {
                            // With processHit false the victim is only identified: no request is
                            // sent and no sound plays.
                            if (!processHit)
                            {
                                victimAvatar = avatar;
                                return true;
                            }

                            // A stunned victim's damage is multiplied by the weapon item's
                            // stunned-target modifier before any buff or skill adjustment.
                            if (avatar.CurrentState == AvatarController.State.Stunned)
                            {
                                ItemData itemData = Settings.Instance.itemSettings.Items[weaponId].data;
                                damage = damage * itemData.damageModifierForStunnedTarget;
                            }

                            AvatarController shooter = GetAvatar(shooterId);
                            // Requests are sent only when the shooter's peerId equals
                            // LocalAvatarId or in BalanceTest; otherwise the hit still returns
                            // true and plays a sound.
                            if (shooter != null && (shooter.peerId == LocalAvatarId || gameManager.gameMode == GameManager.GameMode.BalanceTest))
                            {
                                if (avatar.IsBot)
                                {
                                    // A bot whose peerId equals LocalAvatarId gets any active
                                    // Injury amount added and zero armor piercing; other bots get
                                    // the shooter's ArmorPiercing attribute instead.
                                    if (avatar.peerId == LocalAvatarId)
                                    {
                                        BuffInfo injuryBuffInfo = avatar.GetBuffInfo(BuffType.Injury);
                                        if (injuryBuffInfo.isActive)
                                        {
                                            gameManager.RequestHitBot(avatar.id, shooterId, weaponId, (int)(damage + injuryBuffInfo.amount), 0, buffApplied);
                                        }
                                        else
                                        {
                                            gameManager.RequestHitBot(avatar.id, shooterId, weaponId, (int)damage, 0, buffApplied);
                                        }
                                    }
                                    else
                                    {
                                        int armorPiercingValue = (int)shooter.attributes.GetCalculatedValue(AttributeType.ArmorPiercing);
                                        gameManager.RequestHitBot(avatar.id, shooterId, weaponId, (int)damage, armorPiercingValue, buffApplied);
                                    }
                                }
                                else
                                {
                                    // Each DeathMark passive skill on the shooter whose marked
                                    // list holds the victim multiplies damage by one plus its
                                    // amount as a percent: amount 20 gives ×1.2, and two such
                                    // skills compound to ×1.44.
                                    for (int i = 0; i < shooter.passiveSkills.Count; i++)
                                    {
                                        if (Settings.Instance.itemSettings.Items[shooter.passiveSkills[i]].data is PassiveSkill passiveSkill)
                                        {
                                            PassiveSkill.Action passiveSkillAction = passiveSkill.action;
                                            if (passiveSkillAction == PassiveSkill.Action.DeathMark && shooter.markedAvatars.Contains(avatar.id))
                                            {
                                                damage *= 1f + passiveSkill.amount * 0.01f;
                                            }
                                        }
                                    }

                                    // A bot shooter against a player with PlayerDamageReduce
                                    // active scales damage by one minus the buff amount as a
                                    // fraction, so 0.25 leaves ×0.75.
                                    if (shooter.IsBot && avatar.buffs[(int)BuffType.PlayerDamageReduce].isActive)
                                    {
                                        damage *= 1f - avatar.buffs[(int)BuffType.PlayerDamageReduce].amount;
                                    }

                                    gameManager.RequestHitPlayer(shooterId, avatar.id, weaponId, (int)damage, buffApplied);
                                }
                            }

                            victimAvatar = avatar;

                            // Sound name is the character type prefixed with "KnifeCharacter" or
                            // "Character", played at the victim's center.
                            gameManager.GameAudioManager.PlayHitSound(knifeSound ? "KnifeCharacter" + victimAvatar.CharacterType : "Character" + victimAvatar.CharacterType, victimAvatar.character.center.position, false);

                            return true;
                        }
                    }
                }
            }

            // Reached when gameObject is null or no eligible avatar matches.
            victimAvatar = null;
            return false;
        }

        /// <summary>
        /// Clears the flags of the previous local avatar first, so at most one controller is marked
        /// local; passing null leaves LocalAvatarId at -1 and skips the spawn and reflection
        /// callbacks.
        /// </summary>
        internal void SetLocalAvatar(AvatarController avatar)
        {
            if (LocalAvatar != null)
            {
                LocalAvatar.isLocalAvatar = false;
                LocalAvatar.IsEnabledLocalTransformSimulation = false;
                LocalAvatar = null;
                LocalAvatarId = -1;
            }

            if (avatar != null)
            {
                LocalAvatarId = avatar.id;
                LocalAvatar = avatar;
                LocalAvatar.isLocalAvatar = true;
                LocalAvatar.IsEnabledLocalTransformSimulation = true;
                gameManager.ProcessLocalAvatarSpawned();
                gameManager.reflectionManager.SetReflectableObject(avatar.character.skinnedMeshRenderer);
            }
        }

        public AvatarController FindAvatar(int id)
        {
            foreach (AvatarController avatar in avatars)
            {
                if (avatar.id.Equals(id))
                {
                    return avatar;
                }
            }

            return null;
        }

        /// <summary>
        /// Takes a pooled controller for the type, initializes it and appends it; nothing checks
        /// that avatarId is not already in the list.
        /// </summary>
        internal AvatarController AddAvatar(int avatarId, int peerId, CharacterType characterType, SkillSet activeSklls = null, SkillSet passiveSkills = null)
        {
            AvatarController avatar = PopAvatarController(characterType);
            avatar.Initialize(avatarId, peerId, activeSklls, passiveSkills);
            avatars.Add(avatar);

            return avatar;
        }

        /// <summary>
        /// Destroys every controller and empties the list without pushing them back to the pool,
        /// then clears the local avatar.
        /// </summary>
        internal void Cleanup()
        {
            for (int i = 0; i < avatars.Count; i++)
            {
                avatars[i].Destroy();
            }

            avatars.Clear();

            SetLocalAvatar(null);
        }

        /// <summary>
        /// Removes only the first matching avatar and does nothing if the id is absent.
        /// </summary>
        internal void RemoveAvatar(int avatarId)
        {
            for (int i = 0; i < avatars.Count; i++)
            {
                if (avatars[i].id == avatarId)
                {
                    RemoveAvatarAt(i);
                    return;
                }
            }
        }

        /// <summary>
        /// Returns the first avatar in list order that is on foot, is attacking, and stands
        /// strictly inside the radius. radiusSqrt holds the squared radius for comparison with
        /// sqrMagnitude.
        /// </summary>
        internal bool CheckAttackingAvatar(Vector3 center, float radius, out AvatarController attackingAvatar)
        {
            float radiusSqrt = radius * radius;
            Buttons attackingControlButtons = Buttons.Fire | Buttons.Melee;
            for (int i = 0; i < avatars.Count; i++)
            {
                AvatarController controller = avatars[i];
                if (controller.CurrentState == AvatarController.State.Foot)
                {
                    // Counts as attacking if the weapon state differs from its default or the Fire
                    // or Melee button is held.
                    if (controller.CurWeaponState == default(AvatarController.WeaponState) && (controller.Buttons & attackingControlButtons) == 0)
                        continue;
                    if ((center - controller.character.transform.position).sqrMagnitude < radiusSqrt)
                    {
                        attackingAvatar = controller;
                        return true;
                    }
                }
            }

            attackingAvatar = null;
            return false;
        }

        /// <summary>
        /// Clears the local avatar and the bot entry first, so neither keeps a reference to a
        /// removed controller.
        /// </summary>
        private void RemoveAvatarAt(int index)
        {
            AvatarController controller = avatars[index];

            if (controller.isLocalAvatar)
            {
                SetLocalAvatar(null);
            }

            if (controller.IsBot)
            {
                gameManager.BotManager.RemoveBot(controller.id);
            }

            // Effects under effectTransform are hidden and then detached so they no longer follow
            // this character.
            for (int i = 0; i < controller.character.effectTransform.childCount; i++)
            {
                controller.character.effectTransform.GetChild(i).gameObject.SetActive(false);
            }

            controller.character.effectTransform.DetachChildren();

            // The head must have at least one child; children under its first child are hidden and
            // detached the same way.
            Transform headTransform = controller.character.head.GetChild(0);
            for (int i = 0; i < headTransform.childCount; i++)
            {
                headTransform.GetChild(i).gameObject.SetActive(false);
            }

            headTransform.DetachChildren();

            controller.Destroy();
            avatars.RemoveAt(index);
        }

        /// <summary>
        /// Runs at most about twice a second. The timer resets to zero instead of subtracting 0.5,
        /// so leftover time is dropped; the local avatar and avatars in state None keep their
        /// current VisibleOnMap value.
        /// </summary>
        private void UpdateVisibilityOnMap()
        {
            timeFromLastVisibilityUpd += Time.deltaTime;
            if (timeFromLastVisibilityUpd > 0.5f)
            {
                timeFromLastVisibilityUpd = 0f;
                for (int i = 0; i < gameManager.AvatarManager.avatars.Count; i++)
                {
                    AvatarController avatar = gameManager.AvatarManager.avatars[i];
                    if (avatar.CurrentState != AvatarController.State.None && !avatar.isLocalAvatar)
                    {
                        avatar.VisibleOnMap = avatar.character.IsVisibleForCameras;
                    }
                }
            }
        }
    }
}
