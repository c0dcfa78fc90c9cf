/*
 * Runs one character in a match, whether it is the local player, a bot or a remote avatar. It owns
 * the spawned Character prefab, its pooled weapons, inventory, clips, buffs and attribute
 * container. Outside callers change state through methods such as Initialize, UseConsumable, Dash,
 * Roll, Parachute, EnterInVehicle, SetBuffDuration and FinishingKiller. Each frame, Update
 * advances timers, stealth transparency, buff effects and movement modifiers, then runs the branch
 * for the current State. CalculateAttributes rebuilds every stat from character settings, passive
 * skills and equipment, so it must run again whenever any of those or the health band changes.
 * Firing goes through ResetWeapon/LoadWeapon and the timed WeaponState cycle in UpdateWeaponState,
 * and every hit is routed through ProcessHit to the avatar, vehicle and mine managers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Client.Collections;
using Client.Game.Attributes;
using Client.Game.AvatarStates;
using Client.Game.Buffs;
using Client.Game.Items;
using Client.Game.Vehicle;
using Client.Game.Weapons;
using Client.MonoBehaviours;

using UnityEngine;
using UnityEngine.AI;

namespace Client.Game
{
    /// <summary>
    /// Construct one instance per avatar, then call Initialize before the first Update. The static
    /// layer masks are shared by every instance.
    /// </summary>
    public class AvatarController
    {
        /// <summary>
        /// Gates everything specific to the player on this client: the V key, HUD updates,
        /// analytics, inventory decrements, damage labels and the rule that its own Skill
        /// invisibility does not hide its weapon.
        /// </summary>
        public bool isLocalAvatar;
        /// <summary>
        /// Taken from the character prefab in the constructor. It walks the killer to its finishing
        /// spot and is switched on and off during bot parachute landings.
        /// </summary>
        private NavMeshAgent navMeshAgent;
        /// <summary>
        /// Holds the finishing (execution) data for this avatar. FinishingKiller or
        /// PrepareFinishingVictim fills it, the Finishing branch of Update reads and changes it
        /// through the field, and CancelFinishing resets it to defaults.
        /// </summary>
        private FinishingStateInfo finishingStateInfo;
        /// <summary>
        /// Time.time until which the Foot and Knee branches return early and
        /// GetModifiedVelocityAttribute yields 0. It is set by the knee transitions and pushed
        /// forward every stunned frame.
        /// </summary>
        private float avatarStoppedTime;
        /// <summary>
        /// The handle from the first RequestCreate. SetSkin keeps it so that later skin changes
        /// replace the mesh instead of creating a second one.
        /// </summary>
        private CharacterSkinnedMeshCreator.ISkinnedMeshCreateOperation skinCreateOperation;
        private const float dampTime = 0.03f;
        internal readonly AvatarManager avatarManager;
        internal Weapon primaryWeapon;
        internal Weapon secondaryWeapon;
        /// <summary>
        /// The prop spawned under the weapon bone when the UsingConsumable state begins.
        /// StopUsingConsumable destroys it and PlayRocketEffects reads its child objects, so it
        /// must exist when the rocket delay starts.
        /// </summary>
        internal GameObject consumableObject;
        /// <summary>
        /// Created only for remote avatars whose consumable has showEnemyDirectionLine set.
        /// StopUsingConsumable destroys it.
        /// </summary>
        private GameObject consumableEnemyDirectionLine;
        /// <summary>
        /// Set while stealth transparency is active, so that LoadWeapon and LoadSecondaryWeapon
        /// give a newly loaded weapon the same see-through look as the body.
        /// </summary>
        private bool isWeaponTransparent;
        /// <summary>
        /// The last opacity from UpdateStealthModeInvisible, applied again to weapons loaded while
        /// transparent.
        /// </summary>
        private float lastWeaponOpacity;
        /// <summary>
        /// The state Update saw on the previous frame. Comparing it with CurrentState shows whether
        /// the state changed since then.
        /// </summary>
        private State prevState;
        /// <summary>
        /// Spawned in ResetWeapon once the Drone slot holds an item. Update mirrors the Drone buff
        /// onto it, and OnDeath destroys it.
        /// </summary>
        private Drone drone;
        /// <summary>
        /// The animator of the parachute prefab. Update detaches it and destroys it two seconds
        /// later once the avatar has left the Parachute state and landed.
        /// </summary>
        private UnityEngine.Animator parachuteAnim;
        private WeaponType weaponType;
        public readonly Character character;
        private CharacterAnimatorFacade animator;
        internal readonly VisibleBehaviour visibleBehaviour;
        public Transform autoAimSphere;
        public Transform autoShootSphere;
        private readonly CharacterController characterController;
        /// <summary>
        /// Cached once in the constructor. SetInvisibleFlag toggles these renderers when the
        /// invisibility mask changes.
        /// </summary>
        private readonly Renderer[] renderers;
        private bool isEnabledLocalTransformSimulation;
        internal RagdollObject ragdoll;
        /// <summary>
        /// Time.time before which the next shot, gush round or melee swing may not start.
        /// </summary>
        private float nextShotTime;
        /// <summary>
        /// Counts shots fired within the current burst. A non-zero value keeps a burst going after
        /// the fire button is released.
        /// </summary>
        private int currentShot;
        /// <summary>
        /// Ramps from 0 to 1 while crouched and back to 0 otherwise. UpdatePlayerVelocity turns it
        /// into the crouch speed modifier.
        /// </summary>
        private float seatModeProgress;
        /// <summary>
        /// The fire button state from the previous Weapon call. Semi-automatic weapons fire only
        /// when it is false and the button is now pressed.
        /// </summary>
        private bool triggerState;
        /// <summary>
        /// The raycast mask for shots, built as every layer except Bounding, Item and Ignore
        /// Raycast.
        /// </summary>
        public static int hitMask;
        /// <summary>
        /// boundingLayer and shieldLayer are the two layers Update swaps the bounding sphere
        /// between as the Protect buff turns on and off.
        /// </summary>
        private static int boundingLayer;
        private static int shieldLayer;
        private readonly AudioSource stealthZoneInvisibleEnterAudioSource;
        private readonly AudioSource stealthZoneInvisibleExitAudioSource;
        private readonly AudioSource stealthZoneNonInvisibleEnterAudioSource;
        /// <summary>
        /// For remote avatars, accumulates time spent moving. Each time it reaches the run or
        /// crouch recheck delay, a random noise roll is made.
        /// </summary>
        private float moveNoiseRecheckTime;
        internal bool isLeftFootprint;
        internal Vector3 lastFootprintPos;
        /// <summary>
        /// The position at the previous Update. On foot the horizontal distance from it is added to
        /// DistanceTraveled.
        /// </summary>
        private Vector3 lastPos;
        /// <summary>
        /// True when a passive skill depends on health bands. It makes the Health setter rebuild
        /// attributes each time health crosses a 10% band.
        /// </summary>
        private bool healthDependentAttributes;
        /// <summary>
        /// A bitmask of InvisibleFlags. Visible is true only while it is zero.
        /// </summary>
        private int invisible;
        internal float LastVisibleTime;
        /// <summary>
        /// The desired facing. The WishDirection setter replaces a zero vector with the character's
        /// current forward.
        /// </summary>
        private Vector3 wishDirection;
        /// <summary>
        /// The end time shared by Dash and Roll. Both branches of Update return to Foot once
        /// GameTime reaches it.
        /// </summary>
        private float dashEndTime;
        /// <summary>
        /// lastState receives the previous value in the CurrentState setter. Update uses it to
        /// restore the state that was in force before a stun.
        /// </summary>
        private State lastState = State.Foot;
        private State currentState = State.Foot;
        /// <summary>
        /// Starts at int.MaxValue, so the first assignment through Health is never treated as
        /// healing, and health-band passive conditions add nothing until a real value arrives.
        /// </summary>
        private int health = int.MaxValue;
        /// <summary>
        /// Starts at -1 so the first zone index read in Update differs from it and fires
        /// ZoneCrossed.
        /// </summary>
        private int prevZoneIndex = -1;
        /// <summary>
        /// -1 means no consumable is chosen. UseConsumable, the UsingConsumable branch and
        /// CurWeaponType index item settings with this value, so it must be a valid item id before
        /// they run.
        /// </summary>
        internal int chosenConsumable = -1;
        internal int pendingConsumable = -1;
        /// <summary>
        /// A random value per avatar between the fog-of-war minimum and maximum delays.
        /// UpdateInvisibleEffect uses it as the time scale of its fade.
        /// </summary>
        internal float calculatedInvisibleDelayTime = UnityEngine.Random.Range(Settings.Instance.fagOfWarSettings.minInvisibleDelayTime, Settings.Instance.fagOfWarSettings.maxInvisibleDelayTime);
        /// <summary>
        /// Kept between 0 and 1. Sprinting drains 0.2 per second and resting restores 0.15 per
        /// second.
        /// </summary>
        public float stamina = 1f;

        public AvatarController LastKiller { get; set; }
        /// <summary>
        /// When this points at an avatar that is on its knees, the Foot branch of Update starts a
        /// finishing move against it.
        /// </summary>
        public AvatarController CanFinishEnemy { get; set; }

        /// <summary>
        /// The bits combined in invisible. The local avatar ignores Skill when deciding whether its
        /// own weapons are shown.
        /// </summary>
        [Flags]
        internal enum InvisibleFlags
        {
            FogOfWar = 1,
            StealthZone = 2,
            Skill = 4
        }

        /// <summary>
        /// The result of ProcessHit. No tells Weapon to try its fallback tracer rays toward a
        /// locked target.
        /// </summary>
        private enum HitResult
        {
            No = 0,
            Avatar = 1,
            Vehicle = 2,
            Mine = 3
        }

        /// <summary>
        /// Weapon plays the hit-material sound (skipped on avatar hits) and draws tracers. Bow
        /// always plays the BowHit sound and draws no tracer.
        /// </summary>
        public enum HitType
        {
            Weapon = 0,
            Bow = 1
        }

        /// <summary>
        /// Update's switch has a branch only for Foot, InVehicle, UsingConsumable, Dash, Roll,
        /// Stunned, Gush, Parachute, Knee and Finishing. Other values skip the per-state work.
        /// </summary>
        internal enum State : byte
        {
            Dead = 0,
            Foot = 1,
            InVehicle = 2,
            UsingConsumable = 3,
            Dash = 4,
            Stunned = 5,
            Gush = 6,
            Roll = 7,
            Parachute = 8,
            Knee = 9,
            Finishing = 10,
            None = 11,
            Despawned = 12,
            Editing = 13,
            Hidden = 14,
            Initial = 15,
            Networking = 16
        }

        /// <summary>
        /// UpdateReadinessStatus and UpdateWeaponState drive these values. NotReady goes through
        /// Preparation to Ready. Sprinting takes Ready through Disarmament back to NotReady. Reload
        /// returns to Ready. SwitchDisarment swaps weapons and continues through SwitchPreparation
        /// to Ready.
        /// </summary>
        public enum WeaponState : byte
        {
            NotReady = 0,
            Preparation = 1,
            Disarmament = 2,
            Ready = 3,
            Reload = 4,
            SwitchDisarment = 5,
            SwitchPreparation = 6,
            None = 7
        }

        /// <summary>
        /// CurWeaponType's setter uses Consumable to reset weapon readiness when the chosen item
        /// asks for it.
        /// </summary>
        internal enum WeaponType : byte
        {
            Shoot = 0,
            Consumable = 1
        }

        /// <summary>
        /// A struct held in a field, so Update and the finishing methods change its members in
        /// place and CancelFinishing clears it by assigning a fresh default value.
        /// </summary>
        private struct FinishingStateInfo
        {
            public AvatarController opponent;
            public bool isKiller;
            public FinishingAnimWeapon weaponType;
            public Quaternion targetRotation;
            public Vector3 targetPosition;
            public bool animStarted;
            public float animFinishTime;
            public bool isTargetPosition;
            public bool inited;
            public float cameraAngle;
            public float stateTime;
            public bool universalAnim;
            public float animLength;

            /// <summary>
            /// Rescales the animation by the given speed while keeping its start time fixed. For
            /// example, with animLength 2, animFinishTime 12 and speed 0.5, the length becomes 4
            /// and the finish time becomes 12 - (2 - 4) = 14, so the start stays at 10. A speed
            /// above 1 shortens the animation.
            /// </summary>
            public void CorrectInfoBySpeed(float speed)
            {
                float oldAnimLength = animLength;
                animLength /= speed;
                animFinishTime -= oldAnimLength - animLength;
            }
        }

        /// <summary>
        /// Wraps a spawned ragdoll. The impulse target is found by a fixed bone path, so the
        /// ragdoll prefab must contain that path or the constructor throws.
        /// </summary>
        internal class RagdollObject
        {
            public Transform rootTransform;
            public Rigidbody impulseTargetRigidbody;

            public RagdollObject(Transform rootTransform)
            {
                this.rootTransform = rootTransform;
                impulseTargetRigidbody = rootTransform.Find("Bip01/Bip01 PelvisBone01/Bip01 Pelvis/Bip01 Spine1/Bip01 Spine2").GetComponent<Rigidbody>();
            }
        }

        /// <summary>
        /// A client-side stackable buff granted by a passive skill. count stacks up to maxCount,
        /// while activeTimer and cooldownTimer count down in Update.
        /// </summary>
        public class LocalBuffInfo
        {
            public LocalBuffType buffType;
            public float activeTimer;
            public float cooldownTimer;
            public float amount;
            public int maxCount;
            public float cooldown;
            public float activeTime;
            public int itemId;
            public int count;
        }

        public CharacterType CharacterType { get; private set; }

        /// <summary>
        /// A negative id returns false. Otherwise the item is mapped to its base item, and
        /// Modifiers is looked up by that index, which is how RefreshItemModifiers keys it: by the
        /// index of the item a modifier targets.
        /// </summary>
        public bool GetItemModifier(int itemId, out ItemModifier itemModifier)
        {
            if (itemId < 0)
            {
                itemModifier = null;
                return false;
            }

            int baseItem = Settings.Instance.itemSettings.Items[itemId].baseItem;

            return Modifiers.TryGetValue(baseItem, out itemModifier);
        }

        private bool weaponVisible = true;

        /// <summary>
        /// Writes the weaponVisible field and applies it to the primary weapon and back bags at
        /// once. Code that assigns only the field, as the knee methods do, takes effect when
        /// SetInvisibleFlag runs later in Update.
        /// </summary>
        private bool WeaponVisible
        {
            set
            {
                weaponVisible = value;
                primaryWeapon.IsVisible = value;
                character.weaponBagOnBackLeft.gameObject.SetActive(value);
                character.weaponBagOnBackRight.gameObject.SetActive(value);
            }
        }

        /// <summary>
        /// Holds one entry per BuffType, added in the constructor, so buffs[(int)type] is always a
        /// valid index for the 16 byte values.
        /// </summary>
        internal List<BuffInfo> buffs = new List<BuffInfo>(16);

        internal int id { get; private set; }
        internal int peerId { get; private set; }

        /// <summary>
        /// LoadWeapon resets it, so recoil does not carry over between weapons.
        /// </summary>
        internal RecoilController recoilController = new RecoilController();
        public int packetId = -1;

        /// <summary>
        /// Setting the same value does nothing, so lastState keeps the older state. Entering
        /// Finishing zeroes the finishing timer that drives the teleport after 3 seconds. Update
        /// writes the currentState field directly when it must restore lastState without
        /// overwriting it.
        /// </summary>
        internal State CurrentState
        {
            get => currentState;
            private set
            {
                if (currentState == value)
                {
                    return;
                }

                if (currentState != State.Finishing && value == State.Finishing)
                {
                    finishingStateInfo.stateTime = 0;
                }

                lastState = currentState;
                currentState = value;
            }
        }

        /// <summary>
        /// Switching to Consumable outside the UsingConsumable state drops weapon readiness to
        /// NotReady when the chosen item's data sets resetWeaponState. This requires
        /// chosenConsumable to be a valid item id at that moment.
        /// </summary>
        internal WeaponType CurWeaponType
        {
            get => weaponType;
            set
            {
                if (value == WeaponType.Consumable && CurrentState != State.UsingConsumable)
                {
                    if (((ConsumableItemData)Settings.Instance.itemSettings.Items[chosenConsumable].data).resetWeaponState)
                    {
                        CurWeaponState = WeaponState.NotReady;
                    }
                }
                weaponType = value;
            }
        }

        /// <summary>
        /// The height above the feet where Update places the visibility checker: 1.75 standing,
        /// 1.15 crouched, 1.4 in a vehicle, and the character's center height in every other state.
        /// </summary>
        internal float EyeHeight
        {
            get
            {
                if (CurrentState == State.Foot)
                {
                    return FootState == FootState.Normal ? 1.75f : 1.15f;
                }
                if (CurrentState == State.InVehicle)
                {
                    return 1.4f;
                }

                return character.center.localPosition.y;
            }
        }

        /// <summary>
        /// The foot state is Normal when the crouch button is up and no stealth zone touches the
        /// avatar, and also when kneeling or sprinting. Everything else is Crouch. This means that
        /// standing inside any stealth zone without sprinting counts as crouching even with the
        /// button up.
        /// </summary>
        internal FootState FootState =>
            ((Buttons & Buttons.Seat) == 0 && stealthAvatarZoneInfluence == 0) ||
            CurrentState == State.Knee || IsSprint ? FootState.Normal : FootState.Crouch;

        /// <summary>
        /// True only when the avatar is inside at least one hiding zone and crouched. Update uses
        /// it to build Ambush stacks.
        /// </summary>
        internal bool Hidden => stealthAvatarZoneInvisibleIds.Count > 0 && FootState == FootState.Crouch;

        /// <summary>
        /// On a real change, this pushes the state to the animator and restarts the timer
        /// UpdateWeaponState measures durations with. Setting the same value keeps the timer
        /// running.
        /// </summary>
        public WeaponState CurWeaponState
        {
            get => weaponState;
            set
            {
                if (value != weaponState)
                {
                    animator.WeaponState = value;
                    weaponState = value;
                    timeSinceWeaponStateStart = 0f;
                }
            }
        }

        public float WeaponStateProgress => weaponStateProgress;

        /// <summary>
        /// When true, Move and the Parachute branch move the transform on this client. When false,
        /// Move only feeds the animator and the parachute descent does nothing.
        /// </summary>
        public bool IsEnabledLocalTransformSimulation
        {
            get => isEnabledLocalTransformSimulation;
            set
            {
                if (isEnabledLocalTransformSimulation == value)
                {
                    return;
                }

                isEnabledLocalTransformSimulation = value;
            }
        }

        public bool IsBot { get; set; }

        internal int VehicleId { get; private set; }
        internal int VehicleSeatId { get; private set; }

        internal float Protection => attributes.GetCalculatedValue(AttributeType.Protection);

        /// <summary>
        /// Ramps from 0 to 1 at the stealth apply speed while stealth transparency applies, and
        /// back down afterwards. It drives the opacity lerp.
        /// </summary>
        internal float StealthModeInvisibleProgress { get; private set; }

        /// <summary>
        /// Sums the absolute per-axis differences between the normalized wish direction and the
        /// look direction. For example, a wish of (1,0,0) and a look of (0.95,0,0.31) give 0.05 + 0
        /// + 0.31 = 0.36, which is above 0.1, so the result is false.
        /// </summary>
        internal bool IsDirectedToTarget
        {
            get
            {
                var diff = WishDirection.normalized - LookDirection;
                diff.x = Mathf.Abs(diff.x);
                diff.y = Mathf.Abs(diff.y);
                diff.z = Mathf.Abs(diff.z);

                if ((diff.x + diff.y + diff.z) > 0.1f)
                {
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// True while the avatar is in melee mode. It makes CalculateAttributes, Equipment
        /// modifiers, ResetWeapon and LoadCurrentWeapon use the melee weapon instead of the
        /// primary.
        /// </summary>
        public bool IsMeleeHit { get; private set; }

        internal AvatarController(AvatarManager avatarManager, CharacterType characterType)
        {
            // The static masks are built while hitMask is still zero, so in practice the first
            // constructed avatar fills them for all instances.
            if (hitMask == 0)
            {
                hitMask = ~LayerMask.GetMask("Bounding", "Item", "Ignore Raycast");
                boundingLayer = LayerMask.NameToLayer("Bounding");
                shieldLayer = LayerMask.NameToLayer("Player");
            }

            // This is Foot at this point, so the first Update sees no state change unless
            // something has already moved the avatar out of Foot.
            prevState = CurrentState;

            // Adds one BuffInfo per BuffType byte value, in order, so the index equals the buff
            // type. The parallel buffEffects array also has 16 slots.
            for (int i = 0, n = 16; i < n; i++)
            {
                buffs.Add(new BuffInfo() { buffType = (BuffType)(byte)i });
            }

            // Reserves five slots indexed by LocalBuffType. A null slot means the avatar has no
            // passive for that local buff, and every reader checks for null first.
            for (int i = 0, n = 5; i < n; i++)
            {
                LocalBuffs.Add(null);
            }

            CharacterType = characterType;
            // The prefab is loaded from Resources by the character type's name and spawned at the
            // origin. Initialize activates it and applies the skin.
            character = UnityEngine.Object.Instantiate(
                UnityEngine.Resources.Load<Character>("Prefabs/Characters/" + characterType),
                UnityEngine.Vector3.zero, UnityEngine.Quaternion.identity);

            // Kept inactive until Initialize, so an avatar that has not been initialized stays
            // invisible and does not collide.
            character.gameObject.SetActive(false);
            // The standing hit collider starts on and the knee one starts off. Update swaps them
            // whenever the state enters or leaves Knee.
            character.transform.Find("HitCollider").gameObject.SetActive(true);
            character.transform.Find("HitColliderKnee").gameObject.SetActive(false);

            character.avatar = this;

            navMeshAgent = character.GetComponent<NavMeshAgent>();
            // Look and the finishing code set rotation themselves, so the agent must not turn the
            // body.
            navMeshAgent.updateRotation = false;

            // A separate object, not parented to the character. Update moves it to eye height
            // every frame.
            visibleBehaviour = UnityEngine.Object.Instantiate(UnityEngine.Resources.Load<VisibleBehaviour>("Prefabs/CharacterVisibilityChecker"), UnityEngine.Vector3.zero, UnityEngine.Quaternion.identity);

            // The debug spheres exist only when showDebugCircles is set. Update checks the same
            // setting before touching them.
            if (Settings.Instance.playerSettings.showDebugCircles)
            {
                autoAimSphere = UnityEngine.Object.Instantiate(UnityEngine.Resources.Load<Transform>("AutoAimSphere"), character.transform);
                autoShootSphere = UnityEngine.Object.Instantiate(UnityEngine.Resources.Load<Transform>("AutoShootSphere"), character.transform);
            }

            this.avatarManager = avatarManager;
            characterController = character.GetComponent<CharacterController>();
            animator = character.GetComponent<CharacterAnimatorFacade>();
            renderers = character.GetComponentsInChildren<UnityEngine.Renderer>();
            TurnSpeed = Settings.Instance.playerSettings.turnSpeed;
            character.EffectManager = avatarManager.gameManager.EffectManager;

            // lastWeaponId starts as the knife, so a later ResetWeapon that resolves to the knife
            // does not reload it. The LoadWeapon call ensures primaryWeapon is never null
            // afterwards.
            lastWeaponId = avatarManager.gameManager.ItemManager.knifeItemId;
            LoadWeapon(avatarManager.gameManager.ItemManager.knifeItemId);
            // Each stealth zone sound is parented to the character at local zero, so it plays from
            // the avatar's position.
            stealthZoneInvisibleEnterAudioSource = UnityEngine.Object.Instantiate(UnityEngine.Resources.Load<GameObject>("Prefabs/Audio/Game/Environment/StealthZone/Invisible/Enter"), character.transform).GetComponent<AudioSource>();
            stealthZoneInvisibleEnterAudioSource.transform.localPosition = Vector3.zero;
            stealthZoneInvisibleExitAudioSource = UnityEngine.Object.Instantiate(UnityEngine.Resources.Load<GameObject>("Prefabs/Audio/Game/Environment/StealthZone/Invisible/Exit"), character.transform).GetComponent<AudioSource>();
            stealthZoneInvisibleExitAudioSource.transform.localPosition = Vector3.zero;
            stealthZoneNonInvisibleEnterAudioSource = UnityEngine.Object.Instantiate(UnityEngine.Resources.Load<GameObject>("Prefabs/Audio/Game/Environment/StealthZone/NonInvisible/Enter"), character.transform).GetComponent<AudioSource>();
            stealthZoneNonInvisibleEnterAudioSource.transform.localPosition = Vector3.zero;

            lastFootprintPos = character.transform.position;
        }

        internal string skinName = "BaseBandit";

        /// <summary>
        /// The first call creates the skinned mesh. Later calls replace it through the same
        /// operation, so only one skin request stays live per avatar.
        /// </summary>
        internal void SetSkin(string name)
        {
            skinName = name;

            if (skinCreateOperation == null)
            {
                skinCreateOperation = CharacterSkinnedMeshCreator.RequestCreate(character.transform, name, false);
            }
            else
            {
                CharacterSkinnedMeshCreator.RequestReplace(skinCreateOperation, name, false);
            }
        }

        /// <summary>
        /// Must run once after construction. It activates the character, applies the skin, records
        /// ids, fills passives, local buffs and inventory from the two skill sets, grants class
        /// items, and finally builds attributes.
        /// </summary>
        internal void Initialize(int avatarId, int peerId, Network.Lobby.Skills.SkillSet activeSkills, Network.Lobby.Skills.SkillSet passiveSkills)
        {
            string skinName = avatarManager.gameManager.GetClient(peerId).skin;

            // An empty client skin falls back to the base skin for the class. A type not listed
            // here keeps the empty name.
            if (string.IsNullOrEmpty(skinName))
            {
                switch (CharacterType)
                {
                    case CharacterType.Bandit:
                        skinName = "BaseBandit";
                        break;
                    case CharacterType.BigGuy:
                        skinName = "BaseBigGuySkin";
                        break;
                    case CharacterType.Scout:
                        skinName = "BaseScoutSkin";
                        break;
                    case CharacterType.SpecialForce:
                        skinName = "BaseSpecialForceSkin";
                        break;
                }
            }

            // Both directions start as the spawn facing, so the first Look call does not turn the
            // body.
            LookDirection = character.transform.forward;
            WishDirection = character.transform.forward;
            character.gameObject.SetActive(true);
            SetSkin(skinName);
            character.name = "Player ID: " + avatarId;
            id = avatarId;
            this.peerId = peerId;

            // Slots that are null, hold a negative item id, are not of the Passive type, or whose
            // data is not PassiveSkill are skipped. Skipped slots add neither modifiers nor
            // inventory.
            if (passiveSkills != null)
            {
                for (int i = 0; i < passiveSkills.SlotsCount; i++)
                {
                    var skill = passiveSkills.GetSkill(i);

                    if (skill == null)
                    {
                        continue;
                    }

                    if (skill.itemId < 0)
                    {
                        continue;
                    }

                    var itemData = Settings.Instance.itemSettings.GetItem(skill.itemId);

                    if (skill.type != Network.Lobby.Skills.SkillType.Passive)
                    {
                        Debug.LogWarning("Not passive skill in passive skill set!");
                        continue;
                    }

                    var passiveData = itemData as PassiveSkill;

                    if (passiveData == null)
                    {
                        Debug.LogWarning("Can't cast itemData to passive skill data!");
                        continue;
                    }

                    // Either health-band condition makes the Health setter rebuild attributes when
                    // the band changes.
                    healthDependentAttributes |= passiveData.condition == PassiveSkill.Condition.HealthDecreasedBy10Percent;
                    healthDependentAttributes |= passiveData.condition == PassiveSkill.Condition.HealthDecreasedBy70Percent;
                    this.passiveSkills.Add(skill.itemId);

                    // A localBuffType of 0 creates no LocalBuffs entry.
                    int localBuffType = (int)passiveData.localBuffType;
                    if (localBuffType > 0)
                    {
                        // activeTime is the buff period times its tick count, and maxCount is the
                        // number of whole amounts that fit under the maximum. For example, amount
                        // 5 and maxAmount 20 give 4 stacks, and period 1 with 5 ticks gives 5
                        // seconds.
                        LocalBuffInfo localBuffInfo = new LocalBuffInfo
                        {
                            buffType = (LocalBuffType)(byte)i,
                            activeTimer = 0,
                            cooldownTimer = 0,
                            count = 0,
                            cooldown = passiveData.Cooldown,
                            activeTime = passiveData.buffPeriod * passiveData.buffTicks,
                            amount = itemData.buffAmount,
                            maxCount = Mathf.FloorToInt(itemData.buffMaxAmount / itemData.buffAmount),

                            itemId = skill.itemId
                        };
                        // The slot index is the local buff type itself, so it must be below the
                        // five slots the constructor reserved.
                        LocalBuffs[localBuffType] = localBuffInfo;
                    }

                    // A count of 1 marks the skill as owned. RefreshItemModifiers scans Inventory,
                    // so this is how skill modifiers get found.
                    Inventory[skill.itemId] = 1;
                }
            }

            // Active skills only need to be owned, except drone skills, which are equipped at once
            // so that the next ResetWeapon spawns the drone.
            if (activeSkills != null)
            {
                for (int i = 0; i < activeSkills.SlotsCount; i++)
                {
                    var skill = activeSkills.GetSkill(i);

                    if (skill == null)
                    {
                        continue;
                    }

                    if (skill.type != Network.Lobby.Skills.SkillType.Active)
                    {
                        Debug.LogWarning("Not active skill in active skill set!");
                        continue;
                    }

                    if (Settings.Instance.itemSettings.GetItem(skill.itemId).slot == SlotType.Drone)
                    {
                        Equipment.EquipItem(skill.itemId, EquipmentSlotType.None);
                    }

                    Inventory[skill.itemId] = 1;
                }
            }

            // Class starting items: SpecialForce gets a grenade and Scout a medkit. BigGuy and any
            // other type get nothing.
            switch (CharacterType)
            {
                case CharacterType.SpecialForce:
                    Inventory[avatarManager.gameManager.ItemManager.GrenadeItemId] = 1;
                    break;
                case CharacterType.Scout:
                    Inventory[avatarManager.gameManager.ItemManager.MedkitItemId] = 1;
                    break;
                case CharacterType.BigGuy:
                    break;
            }

            // Modifiers are rebuilt from the Inventory filled above, then attributes are built
            // from the passives and equipment set above.
            RefreshItemModifiers();
            CalculateAttributes();
        }

        /// <summary>
        /// True only while no invisibility bit is set. This differs from the weapon-visibility
        /// test, which ignores Skill for the local avatar.
        /// </summary>
        internal bool Visible => invisible == 0;
        internal bool Audible { get; private set; }
        internal bool VisibleOnMap { get; set; }

        internal Vector3 NetworkVelocity { get; set; }

        internal Vector3 Velocity { get; set; }

        internal Vector3 WishDirection
        {
            get => wishDirection;

            set
            {
                // A zero vector is replaced by the current forward, so Look never receives a zero
                // direction from here.
                wishDirection = value != Vector3.zero ? value : character.transform.forward;
            }
        }

        internal Vector3 TargetPosition { get; set; }

        internal bool TargetLocked { get; set; }

        internal int TargetId { get; set; }

        internal float TurnSpeed { get; set; }

        internal Buttons Buttons { get; set; }

        internal Vector3 LookDirection { get; private set; }

        /// <summary>
        /// An increase while the avatar is not kneeling or being finished and has no knee buff
        /// counts as healing. It shows a label when the avatar is local or visible, and plays a
        /// sound when the gain is above 15.
        /// </summary>
        internal int Health
        {
            get => health;
            set
            {
                if (health < value && CurrentState != State.Knee && CurrentState != State.Finishing && !HasKneeStateBuff)
                {
                    int healValue = value - health;

                    if (isLocalAvatar || Visible)
                    {
                        avatarManager.gameManager.EffectManager.CreateHealingLabel(character.head.position, healValue);
                    }

                    if (healValue > 15)
                    {
                        avatarManager.gameManager.GameAudioManager.PlayHealSound(character.head.position, CharacterType);
                    }
                }

                // The band is health*10/MaxHealth in integer steps. For example, with MaxHealth
                // 200, going from 150 (band 7) to 130 (band 6) stores 130 first so
                // CalculateAttributes reads the new value, then rebuilds.
                if (healthDependentAttributes)
                {
                    int oldhealthValue = health * 10 / MaxHealth;
                    int newhealthValue = value * 10 / MaxHealth;
                    if (oldhealthValue != newhealthValue)
                    {
                        health = value;
                        CalculateAttributes();
                    }
                }
                health = value;
            }
        }

        /// <summary>
        /// With the knee buff, the absolute knee death health is subtracted first. For example,
        /// health 150, an absolute deathHealth of 100 and MaxHealth 200 give 0.25.
        /// </summary>
        internal float HealthRelative => (HasKneeStateBuff ? health - Math.Abs(Settings.Instance.kneeStateSettings.deathHealth) : health) / (float)MaxHealth;

        /// <summary>
        /// Truncated to an int from the calculated attribute. The Health setter and
        /// CalculateAttributes divide by it.
        /// </summary>
        internal int MaxHealth => (int)attributes.GetCalculatedValue(AttributeType.MaxHealth);

        internal int MaxArmor => (int)attributes.GetCalculatedValue(AttributeType.MaxArmor);

        internal int Armor { get; set; }

        internal float ArmorRelative => Armor / (float)MaxArmor;

        /// <summary>
        /// Uses unscaled time, so it is unaffected by time scale.
        /// </summary>
        public float DeathTime { get; private set; }

        public bool IsSprint { get; private set; }

        public float CrouchProgress { get; private set; }

        /// <summary>
        /// Only horizontal movement made in the Foot state is added, in Update.
        /// </summary>
        internal float DistanceTraveled { get; private set; }

        /// <summary>
        /// Removes this avatar's visible objects: the character and any ragdoll created on death.
        /// </summary>
        internal void Destroy()
        {
            // HACK: Die method set textures to transparent, so we should make it opaque
            MakeCharacterOpaque();
            isWeaponTransparent = false;
            UnityEngine.Object.Destroy(character.gameObject);
            // A ragdoll exists only if OnDeath created a corpse.
            if (ragdoll != null)
            {
                UnityEngine.Object.Destroy(ragdoll.rootTransform.gameObject);
            }
        }

        /// <summary>
        /// A finishing victim (inited, not the killer) whose finishing animation has reached its
        /// end skips the death sound and the corpse. Every other death plays the sound and spawns a
        /// ragdoll. A second call while Dead, or a call while the character is inactive, does
        /// nothing.
        /// </summary>
        public void OnDeath(UnityEngine.Vector3 impulse)
        {
            bool needPlayFinishingAnimation = finishingStateInfo.inited && !finishingStateInfo.isKiller &&
                UnityEngine.Time.time >= finishingStateInfo.animFinishTime;
            bool isFinishingDeath = !needPlayFinishingAnimation;
            if (!character.gameObject.activeSelf || CurrentState == State.Dead)
            {
                return;
            }

            // Writes the field directly, so no healing label or attribute rebuild runs for the
            // zero.
            health = 0;
            // LeaveFromVehicle throws unless the state is InVehicle, so it must run before the
            // state becomes Dead.
            if (CurrentState == State.InVehicle)
            {
                LeaveFromVehicle();
            }
            CurrentState = State.Dead;
            // The controller and both hit colliders are switched off, so shots and movement no
            // longer treat the body as a live avatar.
            characterController.enabled = false;
            character.transform.Find("HitCollider").gameObject.SetActive(false);
            character.transform.Find("HitColliderKnee").gameObject.SetActive(false);
            if (isFinishingDeath)
            {
                if (isLocalAvatar)
                {
                    avatarManager.gameManager.GameAudioManager.PlayLocalPlayerDeathSound(CharacterType);
                }
                else
                {
                    avatarManager.gameManager.GameAudioManager.PlayEnemyDeathSound(character.transform.position, CharacterType);
                }
            }

            DeathTime = UnityEngine.Time.unscaledTime;

            // The drone is removed on death. ResetWeapon spawns a new one only while the Drone
            // slot is still equipped.
            if (drone != null)
            {
                UnityEngine.Object.Destroy(drone.gameObject);
                drone = null;
            }

            if (!needPlayFinishingAnimation)
            {
                if (TryCreateCorpse(impulse))
                {
                    // HACK: Die method set textures to transparent, so we should make it opaque
                    MakeCharacterOpaque();
                    isWeaponTransparent = false;

                    // The live character is hidden once the ragdoll replaces it, so its animator
                    // is stopped too.
                    animator.Enabled = false;

                    // remove stealth zone avatar influence for case, when avatar died in stealth zone
                    ResetZonesInfluence();
                }
                else
                {
                    animator.SetDeathState();
                }
            }
        }

        /// <summary>
        /// Sets the look direction without the normalizing and flattening that Look applies.
        /// </summary>
        public void ForceSetLookDirection(UnityEngine.Vector3 direction)
        {
            LookDirection = direction;
        }

        /// <summary>
        /// Called by the killer's Finishing branch with the same speed it uses itself, so the
        /// victim's animation stretches the same way. The finish time is measured from this call.
        /// </summary>
        public void PlayFinishingDeath(CharacterType killerType, FinishingAnimWeapon killerWeapon, float speed)
        {
            finishingStateInfo.CorrectInfoBySpeed(speed);
            finishingStateInfo.animFinishTime = UnityEngine.Time.time + finishingStateInfo.animLength;
            animator.PlayFinishAnim(false, killerType, killerWeapon, speed, finishingStateInfo.universalAnim);

            finishingStateInfo.inited = true;
            finishingStateInfo.animStarted = true;
        }

        /// <summary>
        /// Returns to Foot and clears every zone counter and hiding-zone id, since zone exit events
        /// may not have arrived while the avatar was dead.
        /// </summary>
        public void OnSpawn()
        {
            CurrentState = State.Foot;
            // remove stealth zone avatar influence for case, when avatar died in stealth zone
            ResetZonesInfluence();
            stealthAvatarZoneInvisibleIds.Clear(false);
            character.transform.gameObject.SetActive(true);
        }

        /// <summary>
        /// Only the local avatar notifies the game manager. Only a remote avatar using a consumable
        /// stops it here. ConfigureAnimator runs after the state change so the knee speed
        /// multiplier reaches the animator.
        /// </summary>
        public void SetKneeState()
        {
            if (CurrentState == State.Knee)
            {
                return;
            }
            if (isLocalAvatar)
            {
                avatarManager.gameManager.LocalPlayerKnee();
            }
            else if (CurrentState == State.UsingConsumable)
            {
                StopUsingConsumable();
            }
            CurrentState = State.Knee;
            ConfigureAnimator();
            // The hidden weapon is applied by the SetInvisibleFlag call later in Update. Movement
            // is frozen for setKneeStateTime.
            weaponVisible = false;
            CurWeaponType = WeaponType.Shoot;
            avatarStoppedTime = UnityEngine.Time.time + Settings.Instance.kneeStateSettings.setKneeStateTime;
        }

        /// <summary>
        /// Does nothing unless kneeling. Movement is frozen for riseFromKneeTime and the knee
        /// regeneration buff is cleared locally, so HasKneeStateBuff becomes false at once.
        /// </summary>
        public void RiseFromKnees()
        {
            if (CurrentState != State.Knee)
            {
                return;
            }
            CurrentState = State.Foot;
            ConfigureAnimator();
            weaponVisible = true;
            avatarStoppedTime = UnityEngine.Time.time + Settings.Instance.kneeStateSettings.riseFromKneeTime;
            buffs[(int)BuffType.KneeStateRegen].isActive = false;
        }

        /// <summary>
        /// Copies the pose onto a fresh ragdoll with the same skin, hides the live character, and
        /// raises the ragdoll 0.1 units above the copied pose. An impulse of magnitude 1 or less,
        /// such as the zero impulse used when leaving a vehicle in the tutorial, is not applied.
        /// </summary>
        public bool TryCreateCorpse(UnityEngine.Vector3 impulse)
        {
            ragdoll = InstantiateNewRagdoll();
            CopyObjTransformParams(character.transform, ragdoll.rootTransform);

            character.gameObject.SetActive(false);

            ragdoll.rootTransform.position += new Vector3(0, 0.1f, 0);
            ragdoll.rootTransform.gameObject.SetActive(true);

            if (impulse.magnitude > 1)
            {
                ragdoll.impulseTargetRigidbody.AddForce(impulse, ForceMode.Impulse);
            }

            return true;
        }

        /// <summary>
        /// passiveHash packs up to four item ids, one per byte from the low end, each stored plus
        /// one so that a zero byte means empty. For example, 0x00000C05 yields items 4 and 11.
        /// Inventory entries from earlier passives are left in place.
        /// </summary>
        internal void InitPassives(int passiveHash)
        {
            passiveSkills.Clear();
            Modifiers.Clear();
            for (int i = 0; i < 4; i++)
            {
                int itemId = ((passiveHash >> (i * 8)) & 0xFF) - 1;
                if (itemId >= 0)
                {
                    passiveSkills.Add(itemId);
                    Inventory[itemId] = 1;
                }
            }

            RefreshItemModifiers();
            CalculateAttributes();

            // Stored after the rebuild so outside code can compare hashes.
            this.passiveHash = passiveHash;
        }

        /// <summary>
        /// Over the first half of calculatedInvisibleDelayTime the gray factor rises from 0 to 1,
        /// and over the second half the opacity falls from 1 to 0. For example, with a delay of 2
        /// and 1.5 seconds elapsed, the value is 1.5, giving gray 1 and _Opacity 0.5.
        /// </summary>
        internal void UpdateInvisibleEffect(float elapsedTime)
        {
            float opacity = elapsedTime / calculatedInvisibleDelayTime * 2;
            float grayFactor = Mathf.Min(opacity, 1);
            float opacityLocal = Mathf.Max(opacity - 1, 0);
            foreach (Material m in character.materials)
            {
                m.SetFloat("_GrayFactor", grayFactor);
                m.SetFloat("_Opacity", 1f - opacityLocal);
            }

            if (primaryWeapon != null)
            {
                foreach (Material m in primaryWeapon.materials)
                {
                    m.SetFloat("_GrayFactor", grayFactor);
                    m.SetFloat("_Opacity", 1f - opacityLocal);
                }
            }

            if (secondaryWeapon != null)
            {
                foreach (Material m in secondaryWeapon.materials)
                {
                    m.SetFloat("_GrayFactor", grayFactor);
                    m.SetFloat("_Opacity", 1f - opacityLocal);
                }
            }
        }

        /// <summary>
        /// Sets or clears one bit. Weapon and back-bag visibility are refreshed on every call, and
        /// Update calls this every frame. Renderers and buff effects change only when the mask
        /// actually changes.
        /// </summary>
        internal void SetInvisibleFlag(InvisibleFlags flag, bool enabled)
        {
            int prevInvisible = invisible;
            if (enabled)
            {
                invisible |= (int)flag;
            }
            else
            {
                invisible &= ~(int)flag;
            }

            // For the local avatar the Skill bit is masked out, so its own stealth skill leaves
            // its weapons and body renderers shown on this client.
            bool visible = (isLocalAvatar ? invisible & ~((int)InvisibleFlags.Skill) : invisible) == 0;

            primaryWeapon.IsVisible = weaponVisible && visible;
            if (secondaryWeapon != null)
            {
                secondaryWeapon.IsVisible = weaponVisible && visible;
            }
            character.weaponBagOnBackLeft.gameObject.SetActive(primaryWeapon.IsVisible);
            character.weaponBagOnBackRight.gameObject.SetActive(primaryWeapon.IsVisible);

            if (prevInvisible == invisible)
                return;

            foreach (Renderer r in renderers)
                r.enabled = visible;

            if (visible)
            {
                EnableBuffEffects();
            }
            else
            {
                // Remote avatars clear their particles at once. The local avatar only stops
                // emitting, so particles already in flight finish.
                DisableBuffEffects(!isLocalAvatar);
            }
        }

        /// <summary>
        /// Keyed by the index of the item a modifier targets, as found by name in
        /// RefreshItemModifiers.
        /// </summary>
        internal readonly Dictionary<int, ItemModifier> Modifiers = new Dictionary<int, ItemModifier>();
        /// <summary>
        /// The rounds left in the current clip, keyed by base weapon id. A weapon without an entry
        /// cannot fire in Weapon.
        /// </summary>
        public readonly Dictionary<int, int> Clips = new Dictionary<int, int>();
        /// <summary>
        /// Item id to count. For weapons, a count above 1 means a spare clip exists: reload
        /// requires it and ApplyReload decrements only while it holds.
        /// </summary>
        public readonly Dictionary<int, int> Inventory = new Dictionary<int, int>();
        public readonly Equipment Equipment = new Equipment();
        /// <summary>
        /// Item ids read by CalculateAttributes. They are filled by Initialize or InitPassives and
        /// may include non-passive items, which then apply their modifiers unconditionally.
        /// </summary>
        public readonly List<int> passiveSkills = new List<int>();
        /// <summary>
        /// Five slots indexed by LocalBuffType, reserved in the constructor. A null slot means the
        /// avatar has no passive for that type.
        /// </summary>
        public readonly List<LocalBuffInfo> LocalBuffs = new List<LocalBuffInfo>();

        /// <summary>
        /// For each owned item whose data is an ItemModifier, finds the first item whose data name
        /// equals the modifier's skill and files the modifier under that item's index. The owning
        /// item id is written onto the shared modifier object. Two owned modifiers naming the same
        /// skill make Add throw.
        /// </summary>
        private void RefreshItemModifiers()
        {
            Modifiers.Clear();
            foreach (var pair in Inventory)
            {
                var modifier = Settings.Instance.itemSettings.Items[pair.Key].data as ItemModifier;

                if (modifier == null)
                {
                    continue;
                }

                for (int i = 0; i < Settings.Instance.itemSettings.Items.Length; i++)
                {
                    if (Settings.Instance.itemSettings.Items[i].data.name != modifier.skill)
                    {
                        continue;
                    }

                    modifier.item = pair.Key;
                    Modifiers.Add(i, modifier);

                    break;
                }
            }
        }

        /// <summary>
        /// Does nothing while dead. Replays only the effects whose buff is currently active, which
        /// Update marks with an inactiveTime of 0.
        /// </summary>
        private void EnableBuffEffects()
        {
            if (CurrentState == State.Dead)
                return;

            for (int i = 0; i < buffEffects.Length; ++i)
            {
                if (buffEffects[i].particleSystems != null && buffs[i].inactiveTime == 0)
                {
                    for (int j = 0; j < buffEffects[i].particleSystems.Length; j++)
                    {
                        buffEffects[i].particleSystems[j].Play();
                    }
                }
            }
        }

        /// <summary>
        /// Stops every pooled buff effect this avatar holds. The clear flag decides whether live
        /// particles vanish or fade out.
        /// </summary>
        private void DisableBuffEffects(bool clear)
        {
            var stopBehavior = clear ? ParticleSystemStopBehavior.StopEmittingAndClear : ParticleSystemStopBehavior.StopEmitting;
            for (int i = 0; i < buffEffects.Length; ++i)
            {
                if (buffEffects[i].particleSystems != null)
                {
                    for (int j = 0; j < buffEffects[i].particleSystems.Length; j++)
                    {
                        buffEffects[i].particleSystems[j].Stop(false, stopBehavior);
                    }
                }
            }
        }

        /// <summary>
        /// Parallel to buffs and indexed the same way. Update pops an entry from the effect pool
        /// when a buff becomes active and pushes it back 0.7 seconds after the buff ends.
        /// </summary>
        private EffectManager.Effect[] buffEffects = new EffectManager.Effect[16];

        /// <summary>
        /// Returns 0 while frozen or stunned. Otherwise the speed attribute is reduced when weight
        /// exceeds strength: for example, speed 5, strength 40 and weight 60 give a penalty of
        /// -20*0.01*5 = -1, so 4. The penalty is clamped so speed never drops below zero.
        /// </summary>
        internal float GetModifiedVelocityAttribute()
        {
            if (avatarStoppedTime > Time.time || buffs[(int)BuffType.Stun].isActive)
                return 0f;

            float strength = attributes.GetCalculatedValue(AttributeType.Strength);
            float weight = attributes.GetCalculatedValue(AttributeType.Weight);

            float velocity = attributes.GetCalculatedValue(AttributeType.PlayerVelocity);

            float heavyMalus = Mathf.Clamp((strength - weight) * 0.01f * velocity, -velocity, 0);

            velocity += heavyMalus;
            // Kneeling scales speed by the knee multiplier. Outside finishing, any active weapon
            // state (not NotReady or None) subtracts the readiness deceleration. For example, 4
            // with a 0.2 deceleration gives 3.2. Aiming then multiplies by 0.7.
            if (CurrentState == State.Knee)
            {
                velocity *= Settings.Instance.kneeStateSettings.kneeStateMovementSpeed;
            }
            else if (CurrentState != State.Finishing)
            {
                float decelerate = 0;
                switch (weaponState)
                {
                    case WeaponState.SwitchDisarment:
                    case WeaponState.Preparation:
                    case WeaponState.Disarmament:
                    case WeaponState.Reload:
                    case WeaponState.SwitchPreparation:
                    case WeaponState.Ready:
                        decelerate = velocity * attributes.GetCalculatedValue(AttributeType.DecelerationInReadiness);
                        break;
                }
                velocity -= decelerate;
            }
            if (inAim)
            {
                velocity *= 0.7f;
            }
            return velocity;
        }

        /// <summary>
        /// Consuming or stunned gives a target velocity of zero. Otherwise the input is scaled by
        /// the modified speed. Two chained lerps at deltaTime*10 smooth the result, so at 60 fps
        /// each stage moves about a sixth of the way per frame.
        /// </summary>
        internal void CalculateVelocityByInput(Vector3 input, bool sprint)
        {
            Vector3 velocity = default(Vector3);

            if (CurrentState != State.UsingConsumable && CurrentState != State.Stunned)
            {
                var sVelocity = GetModifiedVelocityAttribute();
                velocity = input * sVelocity;

                animator.MaxVelocity = sVelocity;
            }
            NetworkVelocity = Vector3.Lerp(NetworkVelocity, velocity, UnityEngine.Time.deltaTime * 10f);
            Velocity = Vector3.Lerp(Velocity, NetworkVelocity, UnityEngine.Time.deltaTime * 10f);
            IsSprint = sprint;
        }

        /// <summary>
        /// Each zone entry adds to the total stealth count, and hiding zones also add to the hiding
        /// count and record their id. An enter sound already playing is not restarted.
        /// </summary>
        internal void AddStealthAvatarZoneInfluence(int zoneId, bool hide)
        {
            stealthAvatarZoneInfluence++;
            if (hide)
            {
                if (!stealthZoneInvisibleEnterAudioSource.isPlaying)
                {
                    stealthZoneInvisibleEnterAudioSource.Play();
                }
                stealthAvatarZoneInvisibleInfluence++;
                stealthAvatarZoneInvisibleIds.Add(zoneId);
            }
            else if (!stealthZoneNonInvisibleEnterAudioSource.isPlaying)
            {
                stealthZoneNonInvisibleEnterAudioSource.Play();
            }
        }

        /// <summary>
        /// Must mirror an earlier Add with the same arguments. For hiding zones, the first matching
        /// id is removed by swapping in the last element, so the order of ids is not kept.
        /// </summary>
        internal void RemoveStealthAvatarZoneInfluence(int zoneId, bool hide)
        {
            stealthAvatarZoneInfluence--;
            if (!hide)
            {
                return;
            }

            if (!stealthZoneInvisibleExitAudioSource.isPlaying)
            {
                stealthZoneInvisibleExitAudioSource.Play();
            }
            stealthAvatarZoneInvisibleInfluence--;
            for (int i = 0; i < stealthAvatarZoneInvisibleIds.Count; i++)
            {
                if (stealthAvatarZoneInvisibleIds[i] == zoneId)
                {
                    stealthAvatarZoneInvisibleIds.TryReplaceByLastElement(i);
                    return;
                }
            }
        }

        /// <summary>
        /// A linear scan of the hiding-zone ids this avatar is in. UpdateVisibilityInStealthZone
        /// calls it on the local avatar.
        /// </summary>
        internal bool InInvisibleZone(int zoneId)
        {
            for (int i = 0; i < stealthAvatarZoneInvisibleIds.Count; i++)
            {
                if (stealthAvatarZoneInvisibleIds[i] == zoneId)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// UseConsumable increments this for grenade, mine, turret and gush items.
        /// </summary>
        internal int attackConumablesUsed;

        /// <summary>
        /// This smart modifier and the next are registered by reference in CalculateAttributes.
        /// Their value fields are rewritten every Update, so the speed attribute follows crouch and
        /// buffs without a rebuild.
        /// </summary>
        private readonly SmartModifier seatModeVelocityModifier = new SmartModifier();

        private readonly SmartModifier velocityModifier = new SmartModifier();

        /// <summary>
        /// For remote avatars, Update copies WishDirection into this every frame. Weapon, Gush and
        /// Shoot all fire along it.
        /// </summary>
        public Vector3 ShotDirection;
        /// <summary>
        /// While true, speed and spread are multiplied by 0.7 and bullet damage in Weapon by 1.5.
        /// </summary>
        public bool inAim;

        /// <summary>
        /// Set when stamina hits zero and cleared once it climbs back above 0.25.
        /// </summary>
        public bool requiredStaminaRestore;

        float lastBleedTime;
        float lastBurnTime;

        /// <summary>
        /// Registered on bullet damage and protection in CalculateAttributes. Update rewrites both
        /// from the damage buffs and local stacks every frame.
        /// </summary>
        private readonly SmartModifier damageModifier = new SmartModifier();
        private readonly SmartModifier protectionModifier = new SmartModifier();

        /// <summary>
        /// Flips every gush shot. While false, muzzle effects and tracers use the second barrel if
        /// the weapon has one.
        /// </summary>
        bool gushLeftShot;

        /// <summary>
        /// The window of the current consumable use, in GameTime. The end is extended once when the
        /// item has DelayAfterUsage.
        /// </summary>
        internal float consumableUseStartTime;
        internal float consumableUseEndTime;

        internal int consumableInApply;
        internal float consumableApplyEndTime;
        /// <summary>
        /// False during the use itself and true during the after-use delay. It decides whether
        /// reaching the end time applies the item or only ends the state.
        /// </summary>
        bool delayAfterUsage;

        /// <summary>
        /// Incremented on each UseConsumable. As a byte it wraps from 255 to 0.
        /// </summary>
        internal byte consumableUsageIndex;

        internal readonly HashSet<int> markedAvatars = new HashSet<int>();

        /// <summary>
        /// Starts at -1 so the first UpdateSkillHitData call counts as a change.
        /// </summary>
        private int skillHitData = -1;
        /// <summary>
        /// Counts overlapping zones per kind. The AudibilityZone flags keep a kind's bit set until
        /// its count drops to zero.
        /// </summary>
        private Dictionary<AudibilityZone.Kind, int> audibilityZonesInfluence = new Dictionary<AudibilityZone.Kind, int>();

        public AudibilityZone.Kind AudibilityZone { get; private set; }

        internal List<int> seenAvatars = new List<int>(50);

        internal void AddAudibilityZoneInfluence(AudibilityZone.Kind kind)
        {
            // Sets the kind's bit and counts one more zone of that kind.
            AudibilityZone |= kind;
            if (audibilityZonesInfluence.ContainsKey(kind))
            {
                audibilityZonesInfluence[kind]++;
            }
            else
            {
                audibilityZonesInfluence.Add(kind, 1);
            }
        }

        internal void RemoveAudibilityZoneInfluence(AudibilityZone.Kind kind)
        {
            // Removing a kind that was never added throws, because the dictionary has no entry for
            // it. The bit is toggled off only when the count reaches zero or below.
            audibilityZonesInfluence[kind]--;
            if (audibilityZonesInfluence[kind] <= 0)
            {
                AudibilityZone ^= kind;
            }
        }

        /// <summary>
        /// Zeroes every zone counter and flag. The hiding-zone id list is left alone, so callers
        /// that need it empty clear stealthAvatarZoneInvisibleIds themselves.
        /// </summary>
        private void ResetZonesInfluence()
        {
            stealthAvatarZoneInfluence = 0;
            stealthAvatarZoneInvisibleInfluence = 0;
            audibilityZonesInfluence.Clear();
            AudibilityZone = Client.MonoBehaviours.AudibilityZone.Kind.None;
        }

        private RagdollObject InstantiateNewRagdoll()
        {
            // The ragdoll prefab is chosen by character type and gets the same skin name as the
            // live character.
            var ragdoll = UnityEngine.Object.Instantiate(UnityEngine.Resources.Load<Transform>("Prefabs/Characters/Ragdoll/" + CharacterType));
            CharacterSkinnedMeshCreator.RequestCreate(ragdoll, skinName, true);
            ragdoll.name = "CharacterRagdoll";
            return new RagdollObject(ragdoll);
        }

        /// <summary>
        /// Walks the source hierarchy and copies local position and rotation onto the same-named
        /// child found directly under each target node. Branches with no same-named child in the
        /// target are skipped.
        /// </summary>
        private void CopyObjTransformParams(Transform copyFrom, Transform copyTo)
        {
            copyTo.localPosition = copyFrom.localPosition;
            copyTo.localRotation = copyFrom.localRotation;
            for (int i = 0; i < copyFrom.transform.childCount; i++)
            {
                var child = copyTo.Find(copyFrom.GetChild(i).name);
                if (child != null)
                {
                    CopyObjTransformParams(copyFrom.GetChild(i), child);
                }
            }
        }

        /// <summary>
        /// Does nothing for a null slot or while the cooldown is still running. Otherwise it adds a
        /// stack up to maxCount and restarts both the cooldown and active timers. For example, with
        /// maxCount 3 and 2 stacks, the count becomes 3 and the HUD cooldown is not reset.
        /// </summary>
        internal void AddLocalBuff(LocalBuffType localBuffType)
        {
            int type = (int)localBuffType;
            if (LocalBuffs[type] != null)
            {
                var localBuff = LocalBuffs[type];
                if (localBuff.cooldownTimer <= 0)
                {
                    localBuff.count = Mathf.Min(localBuff.count + 1, localBuff.maxCount);
                    localBuff.cooldownTimer = localBuff.cooldown;
                    localBuff.activeTimer = localBuff.activeTime;

                    if (localBuff.count < localBuff.maxCount)
                    {
                        avatarManager.gameManager.HUD.consumables.SetCooldown(localBuff.itemId, 0f);
                    }
                }
            }
        }

        /// <summary>
        /// Kneeling avatars use the separate knee angles. Update scales the debug sphere by twice
        /// the returned angle.
        /// </summary>
        internal float GetAvatarNewAutoAimMaxAngle()
        {
            if (CurrentState != State.Knee)
            {
                return Settings.Instance.playerSettings.newAutoAimMaxAngle;
            }
            else
            {
                return Settings.Instance.playerSettings.newAutoAimMaxAngleForKnee;
            }
        }

        internal float GetAvatarNewAutoAimShootAngle()
        {
            if (CurrentState != State.Knee)
            {
                return Settings.Instance.playerSettings.newAutoAimShootAngle;
            }
            else
            {
                return Settings.Instance.playerSettings.newAutoAimShootAngleForKnee;
            }
        }

        internal void Update()
        {
            // Only the local player, and only while the zone center marker is off, reports
            // crossing into a new zone index.
            if (isLocalAvatar && !avatarManager.gameManager.HUD.minimap.ZoneCenterMarkerEnabled)
            {
                if (avatarManager.gameManager.ZoneInfoProcessor.GetZoneInfo(0.0f).index != prevZoneIndex)
                {
                    prevZoneIndex = avatarManager.gameManager.ZoneInfoProcessor.GetZoneInfo(0.0f).index;
                    avatarManager.gameManager.ZoneCrossed(avatarManager.gameManager.ZoneInfoProcessor.GetZoneInfo(0.0f).index);
                }
            }

            visibleBehaviour.transform.position = character.transform.position + new Vector3(0f, EyeHeight, 0f);

            // Distance grows only on foot, but lastPos is updated in every state, so travel in a
            // vehicle or parachute is never added later.
            if (CurrentState == State.Foot)
            {
                DistanceTraveled += Utility.DistanceXZ(lastPos, character.transform.position);
                lastPos = character.transform.position;
            }
            else
            {
                lastPos = character.transform.position;
            }

            if (Settings.Instance.playerSettings.showDebugCircles)
            {
                // The local player hides its own debug spheres. Other avatars spin theirs and
                // scale them to their auto-aim angles.
                if (isLocalAvatar)
                {
                    autoAimSphere.gameObject.SetActive(false);
                    autoShootSphere.gameObject.SetActive(false);
                }
                else
                {
                    autoAimSphere.Rotate(0f, 180f * UnityEngine.Time.deltaTime, 0);
                    autoShootSphere.Rotate(0f, -180f * UnityEngine.Time.deltaTime, 0f);
                    autoAimSphere.localScale = Vector3.one * GetAvatarNewAutoAimMaxAngle() * 2f;
                    autoShootSphere.localScale = Vector3.one * GetAvatarNewAutoAimShootAngle() * 2f;
                }
            }

            if (!isLocalAvatar)
            {
                ShotDirection = WishDirection;
            }

            // Moves 4 units per second toward 1 when crouched and toward 0 otherwise, so a full
            // transition takes 0.25 seconds.
            if (FootState == FootState.Crouch)
            {
                CrouchProgress += UnityEngine.Time.deltaTime * 4;
                if (CrouchProgress > 1)
                {
                    CrouchProgress = 1;
                }
            }
            else
            {
                CrouchProgress -= UnityEngine.Time.deltaTime * 4;
                if (CrouchProgress < 0)
                {
                    CrouchProgress = 0;
                }
            }

            // From full, stamina lasts 5 seconds of sprint. After emptying, requiredStaminaRestore
            // stays set until stamina passes 0.25, which takes about 1.7 seconds of rest.
            if (IsSprint)
            {
                stamina -= UnityEngine.Time.deltaTime * 0.2f;
                if (stamina < 0)
                {
                    stamina = 0;
                    requiredStaminaRestore = true;
                }
            }
            else
            {
                stamina += UnityEngine.Time.deltaTime * 0.15f;
                if (stamina > 1)
                {
                    stamina = 1;
                }
                if (stamina > 0.25f)
                {
                    requiredStaminaRestore = false;
                }
            }
            // After leaving Parachute, the canopy stays attached until the avatar is grounded
            // (bots skip that check). It is then left in the world and destroyed 2 seconds later.
            if (parachuteAnim != null && CurrentState != State.Parachute)
            {
                if (IsBot || characterController.isGrounded)
                {
                    if (parachuteAnim.transform.parent != null)
                    {
                        parachuteAnim.transform.SetParent(null, true);
                        UnityEngine.Object.Destroy(parachuteAnim.gameObject, 2);
                        parachuteAnim = null;
                    }
                }
            }

            meleeHitTimer += UnityEngine.Time.deltaTime;

            // activeTimer counts down only while below 500, so larger values never expire.
            // Cooldowns keep counting below zero. Stacks drop to zero once the active timer passes
            // zero.
            for (int i = 0; i < LocalBuffs.Count; ++i)
            {
                if (LocalBuffs[i] != null)
                {
                    bool lastIsActive = LocalBuffs[i].count > 0;

                    if (LocalBuffs[i].activeTimer < 500)
                    {
                        LocalBuffs[i].activeTimer -= Time.deltaTime;
                    }

                    LocalBuffs[i].cooldownTimer -= Time.deltaTime;

                    if (lastIsActive)
                    {
                        if (LocalBuffs[i].activeTimer < 0)
                        {
                            LocalBuffs[i].count = 0;
                        }
                    }
                }
            }

            // The local player pressing V outside a vehicle targets the first vehicle whose seat 1
            // is empty. Within 10 units that vehicle is destroyed, otherwise the player enters it.
            // EnterInVehicle throws unless the state is Foot.
            if (isLocalAvatar && UnityEngine.Input.GetKeyDown(KeyCode.V) && CurrentState != State.InVehicle)
            {
                var vehicle = avatarManager.gameManager.VehicleManager.vehicles.Values.FirstOrDefault(v => v.GetSeat(1).avatarId == 0);
                if (vehicle != null)
                {
                    if (Vector3.Distance(vehicle.gameObject.transform.position, character.transform.position) <= 10)
                    {
                        avatarManager.gameManager.VehicleManager.DestroyVehicle(vehicle.Id);
                    }
                    else
                    {
                        EnterInVehicle(vehicle);
                    }
                }
            }

            if (isLocalAvatar)
            {
                // While not hidden, the Ambush cooldown is held full, so a stack can be added only
                // once the avatar has stayed hidden for a full cooldown. Kneeling drops all
                // stacks.
                if (!Hidden)
                {
                    var ambushBuff = LocalBuffs[(int)LocalBuffType.Ambush];
                    if (ambushBuff != null)
                    {
                        ambushBuff.cooldownTimer = ambushBuff.cooldown;

                        if (CurrentState == State.Knee)
                        {
                            ambushBuff.count = 0;
                        }
                    }
                }
                else
                {
                    // While hidden, a stack is tried each frame and the active timer is held full,
                    // so stacks last activeTime after the avatar stops hiding.
                    AddLocalBuff(LocalBuffType.Ambush);
                    var ambushBuff = LocalBuffs[(int)LocalBuffType.Ambush];
                    if (ambushBuff != null)
                    {
                        ambushBuff.activeTimer = ambushBuff.activeTime;
                    }
                }
            }

            if (drone != null)
            {
                drone.IsDroneActive = buffs[(int)BuffType.Drone].isActive;
            }

            // prevState is updated here, before the stun handling and the state branches below, so
            // changes those make are detected on the next frame.
            bool stateChanges = (prevState != CurrentState);
            State oldState = prevState;
            prevState = CurrentState;

            // The avatar is audible when moving inside an audibility zone or holding fire, unless
            // the Stealth buff is active.
            Audible =
            ((Velocity != UnityEngine.Vector3.zero &&
              AudibilityZone != Client.MonoBehaviours.AudibilityZone.Kind.None)
             || (Buttons & Buttons.Fire) != 0)
            && !buffs[(int)BuffType.Stealth].isActive;

            if (stateChanges)
            {
                if (isLocalAvatar && oldState == State.Knee && currentState == State.Foot)
                {
                    avatarManager.gameManager.LocalPlayerStandup();
                }
            }

            // On a state change the hit colliders are swapped so a kneeling avatar uses the knee
            // collider. This is skipped while dead, since OnDeath turned both off.
            if (CurrentState != State.Dead)
            {
                if (stateChanges)
                {
                    character.transform.Find("HitCollider").gameObject.SetActive(CurrentState != State.Knee);
                    character.transform.Find("HitColliderKnee").gameObject.SetActive(CurrentState == State.Knee);
                }
            }

            // Remote avatars moving at a speed of 1 or more roll for noise every run or crouch
            // recheck delay, but only while not visible. For example, a chance of 30 adds noise
            // when Random.Range(0, 100) is 30 or less.
            if (!isLocalAvatar)
            {
                var velocity = Velocity;
                if (velocity.sqrMagnitude < 1f)
                {
                    moveNoiseRecheckTime = 0f;
                }
                else
                {
                    moveNoiseRecheckTime += Time.deltaTime;
                    float delay = FootState == FootState.Normal ?
                        Settings.Instance.audibilitySettings.runNoiseRecheckTime :
                        Settings.Instance.audibilitySettings.crouchNoiseRecheckTime;

                    if (moveNoiseRecheckTime >= delay)
                    {
                        moveNoiseRecheckTime = 0;
                        if (!Visible)
                        {
                            float chance = FootState == FootState.Normal ?
                                Settings.Instance.audibilitySettings.runNoiseChance :
                                Settings.Instance.audibilitySettings.crouchNoiseChance;

                            if (UnityEngine.Random.Range(0f, 100f) <= chance)
                            {
                                avatarManager.gameManager.AudibilityManager.AddNoise(
                                    FootState == FootState.Normal ?
                                        AudibilityManager.NoiseType.Run :
                                        AudibilityManager.NoiseType.Crouch,
                                    character.transform.position);
                            }
                        }
                    }
                }
            }

            // These run before the modifier values are rewritten, so the crouch speed modifier and
            // weapon readiness are current for this frame.
            UpdateStealthModeInvisible();
            UpdateReadinessStatus();
            UpdatePlayerVelocity();

            // Rebuilt from zero every frame. SlowDown, SpeedUp, VelocityAdd and Rush amounts are
            // percentages of the speed attribute, while Web's amount is used as a fraction. For
            // example, base speed 5 with SlowDown 20 gives -1.
            velocityModifier.value = 0f;

            if (buffs[(int)BuffType.SlowDown].isActive)
            {
                velocityModifier.value -= attributes.GetCalculatedValue(AttributeType.PlayerVelocity) * (buffs[(int)BuffType.SlowDown].amount * 0.01f);
            }
            if (buffs[(int)BuffType.SpeedUp].isActive)
            {
                velocityModifier.value += attributes.GetCalculatedValue(AttributeType.PlayerVelocity) * (buffs[(int)BuffType.SpeedUp].amount * 0.01f);
            }

            if (buffs[(int)BuffType.Web].isActive)
            {
                velocityModifier.value -= attributes.GetCalculatedValue(AttributeType.PlayerVelocity) * buffs[(int)BuffType.Web].amount;
            }

            if (LocalBuffs[(int)LocalBuffType.VelocityAdd] != null)
            {
                if (LocalBuffs[(int)LocalBuffType.VelocityAdd].count > 0)
                {
                    velocityModifier.value += attributes.GetCalculatedValue(AttributeType.PlayerVelocity) * LocalBuffs[(int)LocalBuffType.VelocityAdd].amount * 0.01f;
                }
            }

            if (LocalBuffs[(int)LocalBuffType.Rush] != null)
            {
                if (LocalBuffs[(int)LocalBuffType.Rush].count > 0)
                {
                    velocityModifier.value += attributes.GetCalculatedValue(AttributeType.PlayerVelocity) * LocalBuffs[(int)LocalBuffType.Rush].amount * 0.01f;
                }
            }

            // Damaging and Inspiration add their raw amounts. Ambush and Adrelin add amount times
            // stacks divided by 100, and Adrelin also adds 0.6 of that to protection. The total is
            // multiplied by the bullet damage without smart modifiers, so the bonus does not feed
            // on itself.
            float globalBuffModifierAmount = 0f;
            float globalProtectBuffModifierAmount = 0f;
            if (buffs[(int)BuffType.Damaging].isActive)
            {
                globalBuffModifierAmount += (float)buffs[(int)BuffType.Damaging].amount;
            }

            if (buffs[(int)BuffType.Inspiration].isActive)
            {
                globalBuffModifierAmount += (float)buffs[(int)BuffType.Inspiration].amount;
            }

            if (LocalBuffs[(int)LocalBuffType.Ambush] != null)
            {
                var ambushBuff = LocalBuffs[(int)LocalBuffType.Ambush];
                if (LocalBuffs[(int)LocalBuffType.Ambush].count > 0)
                {
                    globalBuffModifierAmount += (float)ambushBuff.amount * ambushBuff.count * 0.01f;
                }
            }

            if (LocalBuffs[(int)LocalBuffType.Adrelin] != null)
            {
                var adrenalineBuff = LocalBuffs[(int)LocalBuffType.Adrelin];
                if (LocalBuffs[(int)LocalBuffType.Adrelin].count > 0)
                {
                    globalBuffModifierAmount += (float)adrenalineBuff.amount * adrenalineBuff.count * 0.01f;
                    globalProtectBuffModifierAmount += (float)adrenalineBuff.amount * adrenalineBuff.count * 0.006f;
                }
            }

            damageModifier.value = attributes.GetCalculatedValueWithoutSmartModifier(AttributeType.WeaponBulletDamage) * globalBuffModifierAmount;

            protectionModifier.value = globalProtectBuffModifierAmount;

            // While bleeding or burning, a blood effect is emitted once per buff period. The
            // timestamps hold the next allowed time.
            if (buffs[(int)BuffType.Bleed].isActive && lastBleedTime < Time.time)
            {
                lastBleedTime = Time.time + buffs[(int)BuffType.Bleed].period;
                avatarManager.gameManager.EffectManager.EmitFromPool("Meat", character.transform.localPosition, new Quaternion(0.707106769f, 0f, 0f, 0.707106769f));
            }

            if (buffs[(int)BuffType.Burn].isActive && lastBurnTime < Time.time)
            {
                lastBurnTime = Time.time + buffs[(int)BuffType.Burn].period;
                avatarManager.gameManager.EffectManager.EmitFromPool("Meat", character.transform.localPosition, new Quaternion(0.707106769f, 0f, 0f, 0.707106769f));
            }

            // A stun cannot interrupt dead or finishing avatars. While using a consumable, only an
            // item with the Berserk buff ignores the stun.
            bool dependOnStun = CurrentState != State.Dead && CurrentState != State.Finishing;

            if (CurrentState == State.UsingConsumable)
            {
                dependOnStun = Settings.Instance.itemSettings.Items[chosenConsumable].data.buff != BuffType.Berserk;
            }

            // The bounding sphere moves to the shield layer while Protect is active and back when
            // it ends. Other layers are left alone.
            if (buffs[(int)BuffType.Protect].isActive && character.boundingSphere.layer == boundingLayer)
            {
                character.boundingSphere.layer = shieldLayer;
            }
            else if (!buffs[(int)BuffType.Protect].isActive && character.boundingSphere.layer == shieldLayer)
            {
                character.boundingSphere.layer = boundingLayer;
            }

            // An active Stun forces the Stunned state. When it ends, lastState is restored through
            // the field, then the knee buff decides between kneeling and Foot, so a stun always
            // ends in Knee or Foot.
            if (dependOnStun)
            {
                if (buffs[(int)BuffType.Stun].isActive)
                {
                    CurrentState = State.Stunned;
                }
                else
                {
                    if (CurrentState == State.Stunned)
                    {
                        currentState = lastState;
                        if (HasKneeStateBuff)
                        {
                            SetKneeState();
                        }
                        else
                        {
                            RiseFromKnees();
                            CurrentState = State.Foot;
                        }
                    }
                }
            }

            if (isLocalAvatar)
            {
                avatarManager.gameManager.HUD.consumables.SetStunned(CurrentState == State.Stunned);
                avatarManager.gameManager.HUD.consumables.SetEnabled(CurrentState == State.Foot || CurrentState == State.Knee);
            }

            // Each buff's effect is popped from the pool on its first visible active frame and
            // parented by type. An effect paused by inactivity is replayed, and inactiveTime is
            // set to 0 to mark the buff active.
            for (int i = 0; i < buffs.Count; i++)
            {
                if (buffs[i] != null)
                {
                    if (buffs[i].isActive && CurrentState != State.Dead)
                    {
                        if (buffEffects[i].transform == null) // Effect was not instantiated yet
                        {
                            if (Visible)
                            {
                                avatarManager.gameManager.EffectManager.PopEffect((BuffType)(byte)i, out buffEffects[i].transform,
                                    out buffEffects[i].particleSystems, out buffEffects[i].audioSource);

                                if (buffEffects[i].transform != null)
                                {
                                    // The stun effect sits on the head's first child. Knee
                                    // regeneration sits at ground height 0.1, trauma 0.2 above the
                                    // feet, and everything else at the effect anchor.
                                    if (i == (int)BuffType.Stun)
                                    {
                                        buffEffects[i].transform.SetParent(character.head.GetChild(0), false);
                                    }
                                    else if (i == (int)BuffType.KneeStateRegen)
                                    {
                                        buffEffects[i].transform.SetParent(character.transform);
                                        var pos = character.transform.position;
                                        pos.y = 0.1f;
                                        buffEffects[i].transform.position = pos;
                                    }
                                    else if (i == (int)BuffType.Trauma)
                                    {
                                        buffEffects[i].transform.SetParent(character.transform);
                                        buffEffects[i].transform.position = character.transform.position + UnityEngine.Vector3.up * 0.2f;
                                    }
                                    else
                                    {
                                        buffEffects[i].transform.SetParent(character.effectTransform, false);
                                        buffEffects[i].transform.localPosition = UnityEngine.Vector3.zero;
                                    }

                                    buffEffects[i].transform.gameObject.SetActive(true);
                                }
                            }
                        }
                        else if (buffs[i].inactiveTime != 0 && buffEffects[i].particleSystems != null && Visible) // Effect already exists, just unpause it if we need it
                        {
                            for (int j = 0; j < buffEffects[i].particleSystems.Length; j++)
                            {
                                buffEffects[i].particleSystems[j].Play();
                            }
                        }

                        buffs[i].inactiveTime = 0;
                    }
                    else // Buff is not active
                    {
                        // On the first inactive frame the particles stop. Once the buff has been
                        // inactive for more than 0.7 seconds, the effect returns to the pool and
                        // the slot is cleared, so a later activation pops it again.
                        if (buffs[i].inactiveTime == 0 && buffEffects[i].particleSystems != null) // Buff just stopped
                        {
                            for (int j = 0; j < buffEffects[i].particleSystems.Length; j++)
                            {
                                buffEffects[i].particleSystems[j].Stop();
                            }
                        }

                        buffs[i].inactiveTime += UnityEngine.Time.deltaTime;
                        if (buffEffects[i].transform != null && buffs[i].inactiveTime > 0.7f)
                        {
                            avatarManager.gameManager.EffectManager.PushEffect((BuffType)(byte)i, buffEffects[i].transform,
                                buffEffects[i].particleSystems, buffEffects[i].audioSource);
                            buffEffects[i].transform = null;
                            buffEffects[i].particleSystems = null;
                        }
                    }
                }
            }

            // Mirrors the Stealth buff into the Skill bit every frame, which also refreshes weapon
            // visibility after any direct weaponVisible writes.
            SetInvisibleFlag(InvisibleFlags.Skill, buffs[(int)BuffType.Stealth].isActive);

            switch (CurrentState)
            {
                case State.Foot:
                    animator.SetFootState(FootState == FootState.Crouch);
                    // While frozen after knee transitions, the rest of this frame's work is
                    // skipped, including movement, aiming and firing.
                    if (Time.time < avatarStoppedTime)
                    {
                        return;
                    }
                    Move();
                    Look();
                    bool buttonMePressed = (Buttons & Buttons.Melee) != 0;
                    bool needFinishesEnemy = CanFinishEnemy != null &&
                        CanFinishEnemy.CurrentState == State.Knee && CanFinishEnemy.character != null;
                    // Melee mode is re-evaluated when a finishing target is waiting or the melee
                    // button differs from IsMeleeHit. Leaving melee mode waits 0.9 seconds: a tap
                    // at t stays in melee until t+0.9 even if released at t+0.3. Attributes and
                    // the weapon are then rebuilt.
                    if (needFinishesEnemy || buttonMePressed != IsMeleeHit && (!IsMeleeHit || meleeHitTimer >= 0.9f))
                    {
                        meleeHitTimer = 0f;
                        IsMeleeHit = !needFinishesEnemy && buttonMePressed;
                        CalculateAttributes();
                        ResetWeapon(true);
                    }
                    weaponVisible = true;

                    // A kneeling finishing target takes priority. Otherwise a primary weapon fires
                    // unless in melee mode, and without one the avatar uses melee.
                    if (needFinishesEnemy)
                    {
                        FinishingKiller(CanFinishEnemy);
                    }
                    else if (!IsMeleeHit && Equipment.PeekItem(EquipmentSlotType.PrimaryWeapon) >= 0)
                    {
                        Weapon();
                    }
                    else
                    {
                        Melee();
                    }

                    UpdateVisibilityInStealthZone();
                    break;

                // In a vehicle the weapon is hidden, the body is pinned to the seat, and
                // stealth-zone invisibility is cleared.
                case State.InVehicle:
                    WeaponVisible = false;
                    animator.SetInVehicleState();
                    UpdateInVehicle();
                    SetInvisibleFlag(InvisibleFlags.StealthZone, false);
                    break;

                case State.UsingConsumable:
                    var consumable = (ConsumableItemData)Settings.Instance.itemSettings.Items[chosenConsumable].data;
                    Move();
                    // Items with a target turn the body. Direction items face the wish direction
                    // at once. Others slerp from the look direction over the shorter of the use
                    // time and 0.5 seconds, so a 2-second use turns in 0.5 seconds and a
                    // 0.3-second use in 0.3 seconds.
                    if (consumable.target != ConsumableTarget.None)
                    {
                        float angleLookToWish = 0.5f;
                        float lerpDeltaTime = Mathf.Min(consumableUseEndTime - consumableUseStartTime, angleLookToWish);
                        float progress = Mathf.Min(1, (avatarManager.gameManager.GameTime - consumableUseStartTime) / lerpDeltaTime);
                        if (progress > 1) progress = 1;
                        Vector3 vector;
                        if (consumable.target == ConsumableTarget.Direction)
                        {
                            vector = WishDirection;
                        }
                        else
                        {
                            vector = Vector3.Slerp(LookDirection, WishDirection, progress);
                        }
                        character.transform.localRotation = Quaternion.LookRotation(vector);
                    }

                    // On entering the state, the use animation starts. The weapon stays visible
                    // only for the Roll animation, the prop is spawned if a prefab with the
                    // consumable's name exists, and remote avatars get the direction line when the
                    // item asks for it.
                    if (stateChanges)
                    {
                        animator.SetUsingConsumableState(consumable.animationType);
                        WeaponVisible = consumable.animationType == ConsumableAnimationType.Roll;
                        var wObj = Resources.Load<GameObject>("Prefabs/Consumables/" + consumable.name);
                        if (wObj != null)
                        {
                            consumableObject = UnityEngine.Object.Instantiate(wObj, character.weapon);
                        }

                        if (consumable.showEnemyDirectionLine && !isLocalAvatar)
                        {
                            consumableEnemyDirectionLine = UnityEngine.Object.Instantiate(UnityEngine.Resources.Load<GameObject>("Prefabs/RocketEnemyZone"), character.transform, false);
                        }
                    }

                    // The first time the use ends, the item is used. The local player sends
                    // analytics, spends non-skill items and starts the HUD cooldown, which is the
                    // modifier's or 0. If the item has DelayAfterUsage, the end time moves out
                    // once and the state continues. The effect blocks below run on every pass that
                    // reaches this point.
                    if (consumableUseEndTime <= avatarManager.gameManager.GameTime)
                    {
                        LookDirection = WishDirection;

                        var consumableItem = (ConsumableItemData)Settings.Instance.itemSettings.Items[chosenConsumable].data;

                        if (!delayAfterUsage)
                        {
                            if (isLocalAvatar)
                            {
                                avatarManager.gameManager.SendAnalyticsUseConsumable(consumableItem);

                                if (!consumableItem.Skill)
                                {
                                    Inventory[chosenConsumable]--;
                                }

                                float consumeCooldown = 0;
                                ItemModifier itemModifier;
                                if (GetItemModifier(chosenConsumable, out itemModifier))
                                {
                                    consumeCooldown = itemModifier.cooldown;
                                }
                                avatarManager.gameManager.HUD.consumables.SetCooldown(chosenConsumable, consumeCooldown);
                            }

                            if (consumableItem.DelayAfterUsage > 0)
                            {
                                consumableUseEndTime = avatarManager.gameManager.GameTime + consumableItem.DelayAfterUsage;
                                delayAfterUsage = true;
                                if (consumableItem.name == "Rocket")
                                {
                                    PlayRocketEffects();
                                }
                            }
                            else
                            {
                                StopUsingConsumable();
                            }
                        }
                        else
                        {
                            StopUsingConsumable();
                        }

                        if (consumableItem.effect == ConsumableEffect.Gush)
                        {
                            // A gush item switches to the Gush state. Its fire window runs
                            // EffectDuration past the current use end time.
                            ApplyGush(chosenConsumable, consumableUseEndTime + consumableItem.EffectDuration);
                        }
                        if (consumableItem.target == ConsumableTarget.None)
                        {
                            // Only the local player and bots apply untargeted items here. A bot
                            // owned by this client (peerId equals LocalAvatarId) heals itself
                            // directly, with the result clamped to the range 0 to MaxHealth.
                            if (isLocalAvatar || IsBot)
                            {
                                if (IsBot && peerId == avatarManager.LocalAvatarId && consumableItem.effect == ConsumableEffect.Healing)
                                {
                                    Health = Mathf.Clamp(Health + (int)consumableItem.EffectHealth, 0, MaxHealth);
                                }

                                // Healing items with a buff are requested from the game manager
                                // for the local player, including any buff from the item's
                                // modifier. Bots set the buff locally instead.
                                if (consumableItem.buff != BuffType.BuffNone && consumableItem.effect == ConsumableEffect.Healing)
                                {
                                    if (isLocalAvatar)
                                    {
                                        avatarManager.gameManager.RequestApplyBuff(chosenConsumable);
                                        ItemModifier itemModifier;
                                        if (GetItemModifier(chosenConsumable, out itemModifier) && itemModifier.buff != BuffType.BuffNone)
                                        {
                                            avatarManager.gameManager.RequestApplyBuff(itemModifier.item);
                                        }
                                    }
                                    else if (IsBot)
                                    {
                                        SetBuffDuration(consumableItem.buff, consumableItem.buffTicks, consumableItem.buffPeriod, consumableItem.buffAmount);
                                    }
                                }
                                else if (consumableItem.effect == ConsumableEffect.Grenade)
                                {
                                    // An untargeted grenade explodes at the avatar's own position,
                                    // both through the game manager and against bots.
                                    avatarManager.gameManager.RequestExplosion(id, chosenConsumable, character.transform.localPosition,
                                        consumableItem.EffectRadius, (int)consumableItem.EffectHealth, id, consumableItem.buff != BuffType.BuffNone);
                                    avatarManager.gameManager.BotManager.ExplodeBots(id, character.transform.localPosition,
                                        consumableItem.EffectRadius, (int)consumableItem.EffectHealth, consumableItem.buff, consumableItem.buffAmount,
                                        consumableItem.buffPeriod, consumableItem.buffTicks, consumableItem.buffMaxAmount);
                                }
                            }
                        }

                        // A directional grenade that is not a projectile is resolved at once as a
                        // sphere-cast shot using the Bow hit type. The animator's weapon state is
                        // then sent again.
                        if (consumableItem.target == ConsumableTarget.Direction && consumableItem.effect == ConsumableEffect.Grenade && !consumableItem.Projectile)
                        {
                            Shoot(chosenConsumable, (int)consumableItem.EffectHealth, consumableItem.ReachDistance, character.center.transform.position, HitType.Bow);

                            animator.WeaponState = CurWeaponState;
                        }

                        if (consumableItem.target == ConsumableTarget.None && consumableItem.effect == ConsumableEffect.Drone && isLocalAvatar)
                        {
                            avatarManager.gameManager.RequestApplyBuff(chosenConsumable);
                        }

                        pendingConsumable = -1;
                    }
                    break;

                // The dash animation plays until the dash end time, then the avatar returns to
                // Foot.
                case State.Dash:
                    animator.SetUsingConsumableState(ConsumableAnimationType.Dash);
                    if (dashEndTime <= avatarManager.gameManager.GameTime)
                    {
                        CurrentState = State.Foot;
                    }
                    break;
                case State.Roll:
                    // The roll animation plays until 0.7 seconds before the end, then the foot
                    // animation blends in. For example, an end at 10.0 switches at 9.3 and returns
                    // to Foot at 10.0.
                    if (avatarManager.gameManager.GameTime < dashEndTime - 0.7f)
                    {
                        animator.SetUsingConsumableState(ConsumableAnimationType.Roll);
                    }
                    else
                    {
                        animator.SetFootState(FootState == FootState.Crouch);
                    }
                    if (dashEndTime <= avatarManager.gameManager.GameTime)
                    {
                        CurrentState = State.Foot;
                    }
                    break;
                case State.Stunned:
                    animator.SetStunState();
                    // Moving the freeze time forward every frame keeps any remaining freeze from
                    // running out while stunned.
                    avatarStoppedTime += Time.deltaTime;
                    break;

                // Moves and aims like Foot while firing the gush weapon. When the window ends, the
                // weapon held before the gush is restored and both consumable ids are cleared.
                case State.Gush:
                    Move();
                    Look();
                    weaponVisible = true;
                    UpdateVisibilityInStealthZone();
                    Gush();
                    if (consumableApplyEndTime <= avatarManager.gameManager.GameTime)
                    {
                        CurrentState = State.Foot;
                        chosenConsumable = -1;
                        pendingConsumable = -1;
                        LoadWeapon(weaponBeforeGush);
                    }
                    break;
                case State.Parachute:
                    animator.SetParachute();
                    // The descent runs only while simulating locally. Layer mask 1 tests only the
                    // Default layer.
                    if (isEnabledLocalTransformSimulation)
                    {
                        if (IsBot)
                        {
                            // Bots drop 1.65 units per second. With ground within 3 units they
                            // drop at 9.8 and the canopy ends. Within 0.35 units they snap 0.05
                            // above the hit point and return to Foot, re-enabling navigation only
                            // for bots owned by this client.
                            navMeshAgent.enabled = false;

                            if (Physics.Raycast(character.transform.position, UnityEngine.Vector3.down, 3f, 1))
                            {
                                character.transform.Translate(new Vector3(0f, -9.8f * UnityEngine.Time.deltaTime));
                                animator.SetFootState(false);
                                parachuteAnim.SetBool("End", true);
                            }
                            else
                            {
                                character.transform.Translate(new Vector3(0f, -1.65f * UnityEngine.Time.deltaTime));
                            }
                            RaycastHit hitInfo;
                            if (Physics.Raycast(character.transform.position, UnityEngine.Vector3.down, out hitInfo, 0.35f, 1))
                            {
                                character.transform.position = hitInfo.point + UnityEngine.Vector3.up * 0.05f;
                                CurrentState = State.Foot;

                                if (peerId == avatarManager.LocalAvatarId)
                                {
                                    navMeshAgent.enabled = true;
                                }
                            }
                        }
                        else
                        {
                            // Players descend through the character controller and return to Foot
                            // as soon as ground is within 3 units. The canopy is removed later in
                            // Update once grounded.
                            characterController.Move(new Vector3(0f, -1.65f * UnityEngine.Time.deltaTime));

                            if (Physics.Raycast(character.transform.position, UnityEngine.Vector3.down, 3f, 1))
                            {
                                parachuteAnim.SetBool("End", true);

                                animator.SetFootState(false);
                                CurrentState = State.Foot;
                            }
                        }
                    }
                    break;
                case State.Knee:
                    // Kneeling cancels stealth and target lock every frame. After the knee freeze
                    // ends, movement and stealth visibility continue as on foot.
                    animator.SetKneeState();
                    buffs[(int)BuffType.Stealth].isActive = false;
                    TargetLocked = false;

                    if (Time.time < avatarStoppedTime)
                    {
                        return;
                    }
                    Move();
                    Look();
                    UpdateVisibilityInStealthZone();
                    break;
                case State.Finishing:
                    // The finishing move is cancelled if the opponent no longer exists or has
                    // died.
                    if (finishingStateInfo.opponent == null || finishingStateInfo.opponent.character == null || finishingStateInfo.opponent.currentState == State.Dead)
                    {
                        CancelFinishing();
                        break;
                    }
                    // Fire and melee input are stripped, so no weapon logic sees them during the
                    // animation.
                    Buttons &= ~Buttons.Melee;
                    Buttons &= ~Buttons.Fire;
                    if (!finishingStateInfo.isKiller)
                    {
                        animator.SetMovement(0f, 0f);
                    }
                    finishingStateInfo.stateTime += Time.deltaTime;
                    // The killer's camera orbits the victim at the target rotation plus the
                    // animation's angle. The victim's camera is turned 180 degrees and centered on
                    // itself.
                    if (isLocalAvatar)
                    {
                        float cameraAngle = finishingStateInfo.targetRotation.eulerAngles.y + finishingStateInfo.cameraAngle;
                        Vector3 position = finishingStateInfo.opponent.character.transform.position;
                        if (!finishingStateInfo.isKiller)
                        {
                            cameraAngle += 180;
                            position = character.transform.position;
                        }
                        avatarManager.gameManager.CameraController.StartFinishing(cameraAngle, position);
                    }

                    animator.SetFinishingState();
                    // The killer's approach: it turns toward the victim, drives the movement
                    // animation from the agent's velocity, and after 3 seconds teleports to the
                    // path end. Arrival needs an exact position match with the path end. Victims
                    // start with isTargetPosition true and skip this.
                    if (!finishingStateInfo.isTargetPosition)
                    {
                        var diffPosition = finishingStateInfo.opponent.character.transform.position - character.transform.position;
                        diffPosition.y = 0;
                        var diffRotation = UnityEngine.Quaternion.LookRotation(diffPosition);
                        character.transform.rotation = Quaternion.Slerp(character.transform.rotation, diffRotation, UnityEngine.Time.deltaTime * 10f);
                        var absVelocity = Vector3.Dot(navMeshAgent.velocity, character.transform.forward);
                        var sideVelocity = Vector3.Dot(navMeshAgent.velocity, character.transform.right);
                        animator.SetMovement(absVelocity, sideVelocity);

                        if (finishingStateInfo.stateTime > 3 && !finishingStateInfo.isTargetPosition)
                        {
                            character.transform.position = navMeshAgent.pathEndPosition;
                        }

                        finishingStateInfo.isTargetPosition = character.transform.position == navMeshAgent.pathEndPosition;

                        navMeshAgent.enabled = true;
                        navMeshAgent.isStopped = false;
                        animator.SetWeaponType(finishingStateInfo.weaponType);
                    }
                    else
                    {
                        // Once in place, the killer turns until within 15 degrees of the target
                        // rotation, then snaps to the exact pose. Armed enemies within the danger
                        // radius slow both animations by finishingSpeedOnDanger, and the victim's
                        // animation starts with the same speed.
                        if (finishingStateInfo.isKiller && !finishingStateInfo.animStarted)
                        {
                            if (!IsBot)
                            {
                                navMeshAgent.enabled = false;
                            }
                            animator.SetMovement(0f, 0f);
                            if (Math.Abs(character.transform.eulerAngles.y - finishingStateInfo.targetRotation.eulerAngles.y) > 15f)
                            {
                                character.transform.rotation = UnityEngine.Quaternion.Lerp(character.transform.rotation, finishingStateInfo.targetRotation, UnityEngine.Time.deltaTime * 10f);
                            }
                            else
                            {
                                character.transform.SetPositionAndRotation(finishingStateInfo.targetPosition, finishingStateInfo.targetRotation);
                                float radius = Settings.Instance.kneeStateSettings.dangerCheckRadius;

                                float slowSpeedMultiplier = avatarManager.CheckAttackingAvatar(character.transform.position, radius, out _) ?
                                     Settings.Instance.kneeStateSettings.finishingSpeedOnDanger :
                                     1;
                                finishingStateInfo.CorrectInfoBySpeed(slowSpeedMultiplier);

                                character.transform.rotation = finishingStateInfo.targetRotation;
                                animator.PlayFinishAnim(true, CharacterType, finishingStateInfo.weaponType, slowSpeedMultiplier, finishingStateInfo.universalAnim);
                                animator.ApplyRootMotion = true;
                                finishingStateInfo.opponent.PlayFinishingDeath(CharacterType, finishingStateInfo.weaponType, slowSpeedMultiplier);
                                // The weapon is hidden only for Bandit and Scout knife finishes
                                // that do not use the universal animation. The universal animation
                                // always uses the melee weapon with the machete animation type.
                                WeaponVisible = finishingStateInfo.universalAnim ||
                                    !((CharacterType == CharacterType.Bandit || CharacterType == CharacterType.Scout) &&
                                    finishingStateInfo.weaponType == FinishingAnimWeapon.Knife);
                                if (finishingStateInfo.universalAnim)
                                {
                                    LoadWeapon(Equipment.PeekItem(EquipmentSlotType.MeleeWeapon));
                                    animator.SetWeaponType(Items.WeaponType.Machete);
                                }
                                else
                                {
                                    LoadCurrentWeapon();
                                    animator.SetWeaponType(finishingStateInfo.weaponType);
                                }

                                finishingStateInfo.animStarted = true;
                                finishingStateInfo.animFinishTime = Time.time + finishingStateInfo.animLength;
                            }
                        }

                        // When the animation ends, the killer returns to Knee or Foot, restores
                        // collision and its weapon, and the local player or an owned bot requests
                        // the finishing hit.
                        if (finishingStateInfo.animStarted && Time.time >= finishingStateInfo.animFinishTime)
                        {
                            animator.ApplyRootMotion = false;
                            if (finishingStateInfo.isKiller)
                            {
                                WishDirection = character.transform.forward;
                                CanFinishEnemy = null;
                                CurrentState = HasKneeStateBuff ? State.Knee : State.Foot;

                                Physics.IgnoreCollision(characterController, finishingStateInfo.opponent.characterController, false);
                                WeaponVisible = true;
                                LoadCurrentWeapon();
                                var opponent = finishingStateInfo.opponent;
                                if (isLocalAvatar || peerId == avatarManager.LocalAvatarId)
                                {
                                    avatarManager.gameManager.RequestFinishingHit(id, opponent.id);
                                }
                            }
                            else if ((Time.time - finishingStateInfo.animFinishTime) > 2)
                            {
                                avatarManager.gameManager.RequestFinishingHit(finishingStateInfo.opponent.id, id);
                            }
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Needs consumableObject to exist. The handle is removed and the particles are detached,
        /// so they stay in the world after StopUsingConsumable destroys the prop.
        /// </summary>
        private void PlayRocketEffects()
        {
            var handle = consumableObject.transform.Find("Handle");
            if (handle != null)
            {
                GameObject.Destroy(handle.gameObject);
            }

            var particles = consumableObject.transform.Find("Particles");
            if (particles != null)
            {
                particles.SetParent(null, true);
                particles.gameObject.SetActive(true);
            }

            CameraShake.Shake(0.2f, 0.1f);
        }

        /// <summary>
        /// An authoritative overwrite: the amount replaces the stored one instead of stacking, and
        /// the buff is active only while ticks remain.
        /// </summary>
        internal void SetBuffDuration(BuffType type, int remainingTicks, float period, float amount)
        {
            int index = (int)type;
            buffs[index].isActive = remainingTicks > 0;
            buffs[index].buffType = type;
            buffs[index].period = period;
            buffs[index].amount = amount;

            int lastRemainingTicks = buffs[index].remainingTicks;

            buffs[index].remainingTicks = remainingTicks;
            ShowBuffEffect(type, (int)amount, remainingTicks, lastRemainingTicks);
        }

        internal void AddBuff(BuffType type, int remainingTicks, float period, float amount, float maxAmount)
        {
            // A kneeling avatar accepts only knee regeneration, stun, bleed and burn.
            if (CurrentState == State.Knee && type != BuffType.KneeStateRegen && type != BuffType.Stun && type != BuffType.Bleed && type != BuffType.Burn)
            {
                return;
            }
            int index = (int)type;

            // An inactive buff restarts its amount from zero before stacking. The cap is the
            // larger of maxAmount and amount. For example, an active 10 plus 10 with a cap of 25
            // gives 20, and the next call gives 25.
            if (!buffs[index].isActive)
            {
                buffs[index].amount = 0;
            }

            buffs[index].isActive = remainingTicks > 0;
            buffs[index].buffType = type;
            buffs[index].period = period;

            if (maxAmount < amount)
            {
                maxAmount = amount;
            }

            buffs[index].amount = Mathf.Min(buffs[index].amount + amount, maxAmount);

            int lastRemainingTicks = buffs[index].remainingTicks;

            buffs[index].remainingTicks = remainingTicks;
            ShowBuffEffect(type, (int)amount, remainingTicks, lastRemainingTicks);
        }

        /// <summary>
        /// Fewer bleed ticks than before shows a damage-over-time label, on the local avatar or
        /// visible ones only. More ticks than before plays the buff's Start effect, named by the
        /// buff type plus Start.
        /// </summary>
        private void ShowBuffEffect(BuffType type, int amount, int remainingTicks, int lastRemainingTicks)
        {
            if (type == BuffType.Bleed)
            {
                if (remainingTicks < lastRemainingTicks)
                {
                    if (isLocalAvatar || Visible)
                    {
                        avatarManager.gameManager.EffectManager.CreateDotLabel(character.head.position, amount);
                    }
                }
            }
            if (remainingTicks > lastRemainingTicks)
            {
                avatarManager.gameManager.EffectManager.TryCreateEffect(type.ToString() + "Start", character.transform, -1f);
            }
        }

        internal BuffInfo GetBuffInfo(BuffType type)
        {
            return buffs[(int)type];
        }

        /// <summary>
        /// Loading the id already held does nothing. Otherwise the old weapon is detached, made
        /// opaque, deactivated and returned to the pool. The new one is popped, attached to the
        /// weapon bone, given the current visibility and transparency, and recoil is reset.
        /// </summary>
        private void LoadWeapon(int weaponId)
        {
            if (primaryWeapon != null && primaryWeapon.ItemId == weaponId)
            {
                return;
            }
            if (primaryWeapon != null)
            {
                primaryWeapon.transform.SetParent(null, false);
                TransparencyManager.MakeOpaque(primaryWeapon.materials);
                primaryWeapon.gameObject.SetActive(false);
                avatarManager.PushWeapon(primaryWeapon);
            }
            primaryWeapon = avatarManager.PopWeapon(weaponId);
            primaryWeapon.gameObject.SetActive(true);
            primaryWeapon.transform.SetParent(character.weapon, false);
            bool visible = (isLocalAvatar ? invisible & ~((int)InvisibleFlags.Skill) : invisible) == 0;
            primaryWeapon.IsVisible = weaponVisible && visible;
            character.weaponBagOnBackLeft.gameObject.SetActive(primaryWeapon.IsVisible);
            character.weaponBagOnBackRight.gameObject.SetActive(primaryWeapon.IsVisible);

            character.currentWeapon = primaryWeapon;
            if (isWeaponTransparent)
            {
                TransparencyManager.MakeTransparent(primaryWeapon.materials);
                TransparencyManager.SetOpacity(primaryWeapon.materials, lastWeaponOpacity);
            }

            recoilController.Reset();
        }

        /// <summary>
        /// Always swaps, even for the same id. The new secondary is stored on the back bag opposite
        /// the primary's side, with the weapon's own bag offset and rotation. The back bags follow
        /// the secondary's visibility.
        /// </summary>
        private void LoadSecondaryWeapon(int weaponId)
        {
            if (secondaryWeapon != null)
            {
                secondaryWeapon.transform.SetParent(null, false);
                TransparencyManager.MakeOpaque(secondaryWeapon.materials);
                secondaryWeapon.gameObject.SetActive(false);
                avatarManager.PushWeapon(secondaryWeapon);
            }
            secondaryWeapon = avatarManager.PopWeapon(weaponId);
            secondaryWeapon.gameObject.SetActive(true);
            secondaryWeapon.transform.SetParent(character.weapon, false);
            bool visible = (isLocalAvatar ? invisible & ~((int)InvisibleFlags.Skill) : invisible) == 0;
            secondaryWeapon.IsVisible = weaponVisible && visible;
            character.weaponBagOnBackLeft.gameObject.SetActive(secondaryWeapon.IsVisible);
            character.weaponBagOnBackRight.gameObject.SetActive(secondaryWeapon.IsVisible);
            character.secondaryWeapon = secondaryWeapon;
            if (isWeaponTransparent)
            {
                TransparencyManager.MakeTransparent(secondaryWeapon.materials);
                TransparencyManager.SetOpacity(secondaryWeapon.materials, lastWeaponOpacity);
            }
            secondaryWeapon.transform.SetParent(character.isPrimaryOnLeft ? character.weaponBagOnBackRight : character.weaponBagOnBackLeft, false);
            secondaryWeapon.transform.localPosition = character.secondaryWeapon.backBagPositionOffset;
            secondaryWeapon.transform.localRotation = Quaternion.Euler(character.secondaryWeapon.backBagRotation);
        }

        /// <summary>
        /// Spawns the drone when needed, syncs the secondary weapon when its slot changed, and then
        /// reloads the primary only if the chosen weapon differs from lastWeaponId. The chosen
        /// weapon is the primary, or the melee weapon when in melee mode or without a primary.
        /// </summary>
        internal void ResetWeapon(bool isSwitch = false)
        {
            if (Equipment.PeekItem(EquipmentSlotType.Drone) >= 0 && drone == null)
            {
                GameObject dronePrefab = Resources.Load<GameObject>("Prefabs/Drone");
                drone = UnityEngine.Object.Instantiate(dronePrefab).GetComponent<Drone>();
                drone.transform.position = character.transform.position;
                drone.owner = character;
            }

            int curWeaponId = -1, baseWeaponId = -1;
            if (!IsMeleeHit)
            {
                curWeaponId = Equipment.PeekItem(EquipmentSlotType.PrimaryWeapon);
            }
            if (curWeaponId >= 0)
            {
                baseWeaponId = Settings.Instance.itemSettings.Items[curWeaponId].baseItem;
            }
            else
            {
                curWeaponId = Equipment.PeekItem(EquipmentSlotType.MeleeWeapon);
            }

            int secondaryWeaponId = Equipment.PeekItem(EquipmentSlotType.SecondaryWeapon);
            if (lastSecondaryWeaponId != secondaryWeaponId)
            {
                if (secondaryWeaponId >= 0)
                {
                    LoadSecondaryWeapon(secondaryWeaponId);
                }
                else if (secondaryWeapon != null)
                {
                    secondaryWeapon.transform.SetParent(null, false);
                    TransparencyManager.MakeOpaque(secondaryWeapon.materials);
                    secondaryWeapon.gameObject.SetActive(false);
                    avatarManager.PushWeapon(secondaryWeapon);
                    secondaryWeapon = null;
                }
            }
            lastSecondaryWeaponId = secondaryWeaponId;

            if (lastWeaponId == curWeaponId)
            {
                return;
            }

            // Switching weapons mid-reload cancels the reload, so its timer does not complete on
            // the new weapon.
            if (weaponState == WeaponState.Reload)
            {
                CancelReloadWeapon();
            }

            // A base weapon with no clip entry gets a full clip when a spare clip is owned, for
            // bots, and for remote avatars. A local avatar holding the weapon with a count of 1
            // gets no entry, and Weapon then returns before firing.
            if (baseWeaponId >= 0 && !Clips.ContainsKey(baseWeaponId))
            {
                if ((Inventory.ContainsKey(baseWeaponId) && Inventory[baseWeaponId] > 1) || IsBot)
                {
                    Clips[baseWeaponId] = (int)attributes.GetCalculatedValue(AttributeType.WeaponAmmoInClip);
                }
                else if (!isLocalAvatar && !IsBot)
                {
                    Clips[baseWeaponId] = (int)attributes.GetCalculatedValue(AttributeType.WeaponAmmoInClip);
                }
            }

            // The burst and cadence restart, so the new weapon can fire as soon as it is Ready.
            nextShotTime = 0;
            currentShot = 0;

            if (lastWeaponId != curWeaponId)
            {
                character.changeWeaponAudioSource.Play();
            }

            if (curWeaponId < 0)
            {
                curWeaponId = Equipment.PeekItem(EquipmentSlotType.MeleeWeapon);
            }

            LoadWeapon(curWeaponId);

            lastWeaponId = curWeaponId;

            var weaponData = (WeaponItemData)Settings.Instance.itemSettings.Items[curWeaponId].data;

            // The animator is told NotReady explicitly, because the setter does nothing when the
            // state already is NotReady.
            animator.SetWeaponType(weaponData.weaponType);
            CurWeaponState = WeaponState.NotReady;
            animator.WeaponState = WeaponState.NotReady;
        }

        internal void SwitchWeapon()
        {
            StartSwitch();
        }

        /// <summary>
        /// The current weapon is remembered so the Gush branch can restore it when the window ends.
        /// </summary>
        internal void SetGushWeapon()
        {
            weaponBeforeGush = lastWeaponId;
            LoadWeapon(avatarManager.gameManager.ItemManager.BarrageFireItemId);
        }

        /// <summary>
        /// Allowed only in Ready or NotReady and outside melee mode. With a spare clip the avatar
        /// starts reloading. Without one the primary is dropped: it is unequipped, attributes are
        /// rebuilt, the melee weapon is loaded, and its inventory and clip entries are removed.
        /// </summary>
        internal void ReloadWeapon()
        {
            if (weaponState != WeaponState.Ready && weaponState != WeaponState.NotReady)
            {
                return;
            }

            if (IsMeleeHit)
            {
                return;
            }
            int curWeaponId = Equipment.PeekItem(EquipmentSlotType.PrimaryWeapon);
            int baseWeaponId = Settings.Instance.itemSettings.Items[curWeaponId].baseItem;

            if (Inventory.ContainsKey(baseWeaponId) && Inventory[baseWeaponId] > 1)
            {
                CurWeaponState = WeaponState.Reload;
                if (primaryWeapon == null)
                {
                    Debug.LogError("weapon is null");
                    return;
                }
                if (primaryWeapon.reloadAudioSource == null)
                {
                    Debug.LogError("weapon.reloadAudioSource is null");
                    return;
                }

                primaryWeapon.reloadAudioSource.Play();
            }
            else
            {
                Equipment.UnequipItem(EquipmentSlotType.PrimaryWeapon);
                CalculateAttributes();
                ResetWeapon();
                Inventory.Remove(baseWeaponId);
                Clips.Remove(baseWeaponId);
            }
        }

        /// <summary>
        /// Cancelling a reload goes to Disarmament, so the weapon runs through NotReady and
        /// Preparation again before it can fire.
        /// </summary>
        internal void CancelReloadWeapon()
        {
            if (weaponState == WeaponState.Reload)
            {
                CurWeaponState = WeaponState.Disarmament;
            }
        }

        /// <summary>
        /// The crouch ramp moves at the stealth apply speed and lerps the speed bonus from 0 to
        /// stealMovementSpeedAdd. For example, a speed of 2 reaches the full bonus in 0.5 seconds.
        /// </summary>
        private void UpdatePlayerVelocity()
        {
            if (FootState == FootState.Crouch)
            {
                seatModeProgress += UnityEngine.Time.deltaTime * Settings.Instance.playerSettings.stealthZoneVelocityApplySpeed;
                if (seatModeProgress > 1)
                {
                    seatModeProgress = 1;
                }
            }
            else
            {
                seatModeProgress -= UnityEngine.Time.deltaTime * Settings.Instance.playerSettings.stealthZoneVelocityApplySpeed;
                if (seatModeProgress < 0)
                {
                    seatModeProgress = 0;
                }
            }

            seatModeVelocityModifier.value = Mathf.Lerp(0, Settings.Instance.playerSettings.stealMovementSpeedAdd, seatModeProgress);
        }

        /// <summary>
        /// Transparency applies on foot while crouched or using the Skill bit, and only inside a
        /// hiding zone or for a local avatar with the Skill bit. The first frame from zero switches
        /// materials to transparent and stops buff effects. The opacity then lerps toward
        /// transparencyInStealthZone.
        /// </summary>
        private void UpdateStealthModeInvisible()
        {
            if (CurrentState == State.Foot && (FootState == FootState.Crouch || (invisible & (int)InvisibleFlags.Skill) != 0) && (stealthAvatarZoneInvisibleInfluence > 0 || (invisible & (int)InvisibleFlags.Skill) != 0 && isLocalAvatar))
            {
                if (StealthModeInvisibleProgress.Equals(0f))
                {
                    MakeCharacterTransparent();
                    DisableBuffEffects(false);
                    isWeaponTransparent = true;
                }

                StealthModeInvisibleProgress += UnityEngine.Time.deltaTime * Settings.Instance.playerSettings.stealthZoneVelocityApplySpeed;
                if (StealthModeInvisibleProgress > 1)
                {
                    StealthModeInvisibleProgress = 1;
                }

                lastWeaponOpacity = Mathf.Lerp(1, Settings.Instance.playerSettings.transparencyInStealthZone, StealthModeInvisibleProgress);
                SetCharacterOpacity(lastWeaponOpacity);
            }
            else
            {
                // Materials become opaque and buff effects return only on the frame the progress
                // falls below zero. Until then, the opacity lerps back toward 1.
                bool makeOpaque = StealthModeInvisibleProgress > 0;

                StealthModeInvisibleProgress -= UnityEngine.Time.deltaTime * Settings.Instance.playerSettings.stealthZoneVelocityApplySpeed;
                if (StealthModeInvisibleProgress < 0)
                {
                    StealthModeInvisibleProgress = 0;
                }
                else
                {
                    makeOpaque = false;
                }

                if (makeOpaque)
                {
                    MakeCharacterOpaque();
                    EnableBuffEffects();
                    isWeaponTransparent = false;
                }
                else
                {
                    lastWeaponOpacity = Mathf.Lerp(1, Settings.Instance.playerSettings.transparencyInStealthZone, StealthModeInvisibleProgress);
                    SetCharacterOpacity(lastWeaponOpacity);
                }
            }
        }

        /// <summary>
        /// Decides whether this remote avatar is hidden from the local player. It is shown when it
        /// is the local avatar, is outside hiding zones, is moving at a speed above 1, or shares a
        /// hiding zone with the local player. Otherwise it is hidden while crouched and more than 2
        /// units away.
        /// </summary>
        private void UpdateVisibilityInStealthZone()
        {
            var localAvatar = avatarManager.LocalAvatar;
            if (isLocalAvatar || stealthAvatarZoneInvisibleInfluence == 0)
            {
                SetInvisibleFlag(InvisibleFlags.StealthZone, false);
                return;
            }

            if (localAvatar == null)
            {
                return;
            }

            if (Velocity.sqrMagnitude > 1f)
            {
                SetInvisibleFlag(InvisibleFlags.StealthZone, false);
                return;
            }

            for (int i = 0; i < stealthAvatarZoneInvisibleIds.Count; i++)
            {
                if (localAvatar.InInvisibleZone(stealthAvatarZoneInvisibleIds[i]))
                {
                    SetInvisibleFlag(InvisibleFlags.StealthZone, false);
                    return;
                }
            }

            SetInvisibleFlag(InvisibleFlags.StealthZone, FootState == FootState.Crouch && (localAvatar.character.transform.position - character.transform.position).sqrMagnitude > 4f);
        }

        /// <summary>
        /// Ids of the hiding zones this avatar is in, maintained by the add and remove methods.
        /// stealthAvatarZoneInfluence counts all stealth zones, and
        /// stealthAvatarZoneInvisibleInfluence counts only hiding ones.
        /// </summary>
        internal readonly FastBag<int> stealthAvatarZoneInvisibleIds = new FastBag<int>(8, "Invisible avatar zone ids");
        private int stealthAvatarZoneInfluence;
        private int stealthAvatarZoneInvisibleInfluence;
        internal readonly AttributesContainer attributes = new AttributesContainer();

        private WeaponState weaponState;

        /// <summary>
        /// Moves only when simulating locally with the controller on. SimpleMove applies gravity
        /// and ignores the vertical part. The animator always gets the forward and sideways parts
        /// of the horizontal velocity.
        /// </summary>
        private void Move()
        {
            if (isEnabledLocalTransformSimulation && characterController.enabled)
            {
                characterController.SimpleMove(Velocity);
            }

            var moveVelocity = new UnityEngine.Vector3(Velocity.x, 0f, Velocity.z);
            var absVelocity = Vector3.Dot(character.transform.forward, moveVelocity);
            var sideVelocity = Vector3.Dot(character.transform.right, moveVelocity);
            animator.SetMovement(absVelocity, sideVelocity);
        }

        /// <summary>
        /// Rebuilds every attribute from scratch. The base zeros and speed smart modifiers come
        /// first, then class passives, skill passives by condition, and equipment. The animator is
        /// configured next, and the damage and protection smart modifiers are registered last.
        /// </summary>
        public void CalculateAttributes()
        {
            attributes.Clear();

            attributes.AddBaseAttributeValue(AttributeType.CameraHeightOffset, 0f);
            attributes.AddBaseAttributeValue(AttributeType.WeaponPreparationTime, 0f);
            attributes.AddBaseAttributeValue(AttributeType.WeaponDisarmamentTime, 0f);

            attributes.AddSmartModifier(AttributeType.PlayerVelocity, velocityModifier);
            attributes.AddSmartModifier(AttributeType.PlayerVelocity, seatModeVelocityModifier);

            var characterSettings = Settings.Instance.GetCharacterSettings(CharacterType);
            attributes.AddModifiers(characterSettings.passiveAbilities, 1);

            for (int i = 0; i < passiveSkills.Count; i++)
            {
                var itemData = Settings.Instance.itemSettings.Items[passiveSkills[i]].data;
                if (itemData is PassiveSkill)
                {
                    var passiveSkill = (PassiveSkill)itemData;
                    var condition = passiveSkill.condition;
                    switch (condition)
                    {
                        case PassiveSkill.Condition.Kill:
                            break;

                        // Condition Always applies the passive and tries a local buff stack. Kill
                        // applies nothing here. RifleEquip applies only with the assault rifle or
                        // uzi equipped.
                        case PassiveSkill.Condition.Always:
                            attributes.AddModifiers(itemData, 1);
                            AddLocalBuff(passiveSkill.localBuffType);

                            break;

                        case PassiveSkill.Condition.RifleEquip:
                            int curWeaponId = Equipment.PeekItem(EquipmentSlotType.PrimaryWeapon);
                            if (curWeaponId == avatarManager.gameManager.ItemManager.assaultRifleItemId || curWeaponId == avatarManager.gameManager.ItemManager.uziItemId)
                            {
                                attributes.AddModifiers(itemData, 1);
                                AddLocalBuff(passiveSkill.localBuffType);
                            }

                            break;
                        case PassiveSkill.Condition.HealthDecreasedBy10Percent:
                            // The passive is applied once per missing tenth of health. For
                            // example, 140 of 200 gives 10 - 7 = 3 applications. The 70 percent
                            // variant applies once at 30% health or less.
                            int subHealth = (int)(10f - (10f * health / MaxHealth));

                            if (subHealth > 0)
                            {
                                attributes.AddModifiers(itemData, subHealth);
                                AddLocalBuff(passiveSkill.localBuffType);
                            }
                            break;

                        case PassiveSkill.Condition.HealthDecreasedBy70Percent:

                            if (health <= MaxHealth * 0.3f)
                            {
                                attributes.AddModifiers(itemData, 1);
                                AddLocalBuff(passiveSkill.localBuffType);
                            }
                            break;
                    }
                }
                else
                {
                    // Items in passiveSkills that are not PassiveSkill data apply their modifiers
                    // unconditionally.
                    attributes.AddModifiers(itemData, 1);
                }
            }

            // Equipment adds the melee or primary weapon's modifiers according to IsMeleeHit.
            Equipment.AddModifiers(attributes, IsMeleeHit);
            ConfigureAnimator();
            attributes.AddSmartModifier(AttributeType.WeaponBulletDamage, damageModifier);
            attributes.AddSmartModifier(AttributeType.Protection, protectionModifier);
        }

        /// <summary>
        /// Sends the current speed, the weapon readying times and the knee rise time to the
        /// animator. CalculateAttributes and the knee methods call it after changing what those
        /// values depend on.
        /// </summary>
        private void ConfigureAnimator()
        {
            float velocity = GetModifiedVelocityAttribute();
            float weaponPreparationTime = attributes.GetCalculatedValue(AttributeType.WeaponPreparationTime);
            float weaponDisarmamentTime = attributes.GetCalculatedValue(AttributeType.WeaponDisarmamentTime);
            float riseFromKneeTime = Settings.Instance.kneeStateSettings.riseFromKneeTime;
            animator.Configure(velocity, weaponPreparationTime, weaponDisarmamentTime, riseFromKneeTime);
        }

        /// <summary>
        /// Applies only to skill consumables. The first passive with the AbilityHit condition
        /// decides: DeathMark marks the victim, and any other action stops the search.
        /// </summary>
        public void DeathMark(int victimAvatarId, int weaponId)
        {
            var itemData = Settings.Instance.itemSettings.GetItem(weaponId);
            if (itemData == null || itemData.slot != SlotType.Consumables || !((ConsumableItemData)itemData).Skill)
                return;

            for (int i = 0; i < passiveSkills.Count; i++)
            {
                var passiveSkillData = Settings.Instance.itemSettings.Items[passiveSkills[i]].data as PassiveSkill;

                var passiveSkill = passiveSkillData;
                if (passiveSkillData != null && passiveSkill.condition == PassiveSkill.Condition.AbilityHit)
                {
                    var action = passiveSkill.action;
                    if (action != PassiveSkill.Action.DeathMark) break;

                    markedAvatars.Add(victimAvatarId);

                    return;
                }
            }
        }

        public Vector3 DashEndPosition { get; protected set; }

        internal float lastReceivedTime;

        /// <summary>
        /// Filled only from the gush item's data by ApplyGush. Gush reads every firing stat from
        /// here instead of the character's attributes.
        /// </summary>
        internal readonly AttributesContainer consumableAttributes = new AttributesContainer();

        /// <summary>
        /// While the weapon is being readied, the facing is frozen. Otherwise the body turns to the
        /// horizontal wish direction, and LookDirection keeps the wish's vertical part. For
        /// example, a wish of (0,0.5,1) faces +Z and looks along (0,0.5,1) normalized.
        /// </summary>
        private void Look()
        {
            var lookDirection = WishDirection;

            if (weaponState == WeaponState.Preparation)
            {
                return;
            }

            var diffLook = lookDirection;

            LookDirection = diffLook;
            diffLook.y = 0;
            var diffRotation = Quaternion.LookRotation(diffLook, Vector3.up);
            character.transform.rotation = diffRotation;

            diffLook = character.transform.forward * diffLook.magnitude;

            LookDirection = new Vector3(diffLook.x, LookDirection.y, diffLook.z).normalized;
        }

        /// <summary>
        /// Fires at the gush rate from consumableAttributes, forcing Ready. Barrels alternate for
        /// effects and tracers, while the damage ray always leaves the first spawn point and tests
        /// only avatar spheres. The cadence is 60 divided by the fire rate, so 600 per minute gives
        /// 0.1 seconds.
        /// </summary>
        private void Gush()
        {
            recoilController.SetRecoilParams(consumableAttributes.GetCalculatedValue(AttributeType.WeaponRecoilReturn), consumableAttributes.GetCalculatedValue(AttributeType.WeaponRecoilMaxError));

            CurWeaponState = WeaponState.Ready;
            if (nextShotTime <= UnityEngine.Time.time)
            {
                if (isLocalAvatar)
                {
                    avatarManager.gameManager.CameraController.Fire(consumableAttributes);
                }

                gushLeftShot = !gushLeftShot;

                primaryWeapon.PlayShot();

                var effectManager = avatarManager.gameManager.EffectManager;

                if (Visible || isLocalAvatar)
                {
                    Vector3 particlePos = primaryWeapon.bulletSpawn.position;
                    Quaternion particleRotation = primaryWeapon.bulletSpawn.rotation;

                    if (primaryWeapon.bulletSpawn2 != null && gushLeftShot == false)
                    {
                        particlePos = primaryWeapon.bulletSpawn2.position;
                        particleRotation = primaryWeapon.bulletSpawn2.rotation;
                    }

                    effectManager.Emit(primaryWeapon.muzzleEffect, particlePos, particleRotation, 1);
                    effectManager.Emit(primaryWeapon.shellEffect, primaryWeapon.shellSpawn.position, primaryWeapon.shellSpawn.rotation, 1);
                }
                Vector3 bulletSpawnPosition = primaryWeapon.bulletSpawn.position;
                Vector3 bulletDirection = ShotDirection;

                if (primaryWeapon.bulletSpawn2 != null && gushLeftShot == false)
                {
                    bulletSpawnPosition = primaryWeapon.bulletSpawn2.position;
                }

                float spread = consumableAttributes.GetCalculatedValue(AttributeType.WeaponSpread);
                if (inAim)
                {
                    spread *= 0.7f;
                }
                bulletDirection = (CalculateBulletDirection(bulletDirection, spread));

                float range = consumableAttributes.GetCalculatedValue(AttributeType.WeaponRange);

                avatarManager.gameManager.CameraController.UpdateLastMoveTime();
                RaycastHit hitInfo;
                GameObject avatarGameObject;
                Vector3 tracerEndPosition;
                if (avatarManager.RaycastAvatarSphere(primaryWeapon.bulletSpawn.position + bulletDirection * 0.5f, bulletDirection, out hitInfo, out avatarGameObject, range))
                {
                    tracerEndPosition = hitInfo.point;
                    var position = hitInfo.point;
                    var rotation = Quaternion.LookRotation(hitInfo.normal);

                    float damage = consumableAttributes.GetCalculatedValue(AttributeType.WeaponBulletDamage);
                    // Critical chance adds the chosen consumable's modifier chance to the
                    // attribute. Both are percentages converted to a probability.
                    float critChance = consumableAttributes.GetCalculatedValue(AttributeType.CriticalDamageChance) * 0.01f;
                    ItemModifier itemModifier;
                    if (GetItemModifier(chosenConsumable, out itemModifier))
                    {
                        critChance += itemModifier.critChance * 0.01f;
                    }
                    bool isCritical = critChance >= UnityEngine.Random.value;
                    if (isCritical)
                    {
                        damage *= consumableAttributes.GetCalculatedValue(AttributeType.CriticalDamageModifier) * 0.01f;
                    }
                    float armorPiercing = consumableAttributes.GetCalculatedValue(AttributeType.ArmorPiercing) * 0.01f;

                    AvatarController victimAvatar;

                    HitResult hitResult = ProcessHit(hitInfo, position, rotation, chosenConsumable, damage, armorPiercing, isCritical, out victimAvatar);

                    if (hitResult != HitResult.Avatar)
                    {
                        var material = hitInfo.collider.sharedMaterial;
                        avatarManager.gameManager.GameAudioManager.PlayHitSound(material == null ? null : material.name, hitInfo.point, false);
                        if (material != null)
                        {
                            effectManager.EmitFromPool(material.name, hitInfo.point, primaryWeapon.bulletSpawn.rotation);
                        }
                    }
                }
                else
                {
                    tracerEndPosition = primaryWeapon.bulletSpawn.position + bulletDirection * 40;
                }

                if (Visible || isLocalAvatar)
                {
                    float distance = hitInfo.distance;
                    effectManager.Emit(primaryWeapon.tracerEffect, bulletSpawnPosition, tracerEndPosition, 1, distance);
                }
                else
                {
                    avatarManager.gameManager.AudibilityManager.AddNoise(AudibilityManager.NoiseType.Shot, character.transform.position);
                }

                recoilController.AddRecoil(consumableAttributes.GetCalculatedValue(AttributeType.WeaponRecoil));
                nextShotTime = UnityEngine.Time.time + 60 / consumableAttributes.GetCalculatedValue(AttributeType.WeaponFireRate);
            }
        }

        /// <summary>
        /// Adds a random point from the unit sphere to the direction scaled by 1/tan(spread/2),
        /// which tilts a unit direction by at most half the spread. For example, 10 degrees gives a
        /// scale of about 11.43, so the tilt is at most about 5 degrees. A spread of zero or less
        /// returns the direction unchanged.
        /// </summary>
        public static Vector3 CalculateBulletDirection(Vector3 originalDirection, float spread)
        {
            if (spread <= 0)
            {
                return originalDirection;
            }
            float horizontalSpread = spread;
            Vector3 randomDir = UnityEngine.Random.insideUnitSphere;
            float z = 1.0f / Mathf.Tan(horizontalSpread * 0.5f * Mathf.Deg2Rad);
            Vector3 bulletDirection = (originalDirection * z + randomDir).normalized;

            return bulletDirection;
        }

        private int lastWeaponId;
        private int lastSecondaryWeaponId;

        private float meleeHitTimer;

        private int weaponBeforeGush;

        public int passiveHash;

        private float timeSinceWeaponStateStart;
        /// <summary>
        /// Starts at 1 so readers see a finished state before the first measured transition.
        /// </summary>
        private float weaponStateProgress = 1f;

        /// <summary>
        /// Loads the primary, advances the readiness cycle, and fires when Ready. Only owners (the
        /// local player, balance test mode, or owned bots) auto-reload an empty clip and spend
        /// ammo. Each shot casts one ray per bullet, so a fractional count such as 2.5 casts 3
        /// rays.
        /// </summary>
        private void Weapon()
        {
            var weaponData = (WeaponItemData)Settings.Instance.itemSettings.Items[Equipment.PeekItem(EquipmentSlotType.PrimaryWeapon)].data;

            LoadWeapon(Equipment.PeekItem(EquipmentSlotType.PrimaryWeapon));
            animator.SetWeaponType(weaponData.weaponType);

            UpdateWeaponState();

            if (weaponState == WeaponState.Ready)
            {
                character.currentWeapon.transform.rotation = Quaternion.Slerp(character.currentWeapon.transform.rotation, character.transform.rotation, UnityEngine.Time.deltaTime * 2);
            }

            int curWeaponId = Equipment.PeekItem(EquipmentSlotType.PrimaryWeapon);
            int baseWeaponId = curWeaponId >= 0 ? Settings.Instance.itemSettings.Items[curWeaponId].baseItem : -1;

            // A base weapon with no clip entry cannot fire. ResetWeapon creates the entry.
            if (!Clips.ContainsKey(baseWeaponId))
            {
                return;
            }

            if ((avatarManager.LocalAvatar == this || avatarManager.gameManager.gameMode == GameManager.GameMode.BalanceTest ||
                (IsBot && peerId == avatarManager.LocalAvatarId)))
            {
                if (CurWeaponState == WeaponState.Ready && Clips[baseWeaponId] == 0)
                {
                    ReloadWeapon();
                    return;
                }
            }

            bool needShot = (Buttons & Buttons.Fire) != 0;
            recoilController.SetRecoilParams(attributes.GetCalculatedValue(AttributeType.WeaponRecoilReturn), attributes.GetCalculatedValue(AttributeType.WeaponRecoilMaxError));
            if (isLocalAvatar || (IsBot && peerId == avatarManager.LocalAvatarId))
            {
                if (Clips[baseWeaponId] == 0)
                {
                    currentShot = 0;
                    return;
                }
            }

            if (primaryWeapon.shotLoopAudioSource != null)
            {
                if (needShot && !primaryWeapon.shotLoopAudioSource.isPlaying)
                {
                    primaryWeapon.shotLoopAudioSource.Play();
                }
                else if (!needShot)
                {
                    primaryWeapon.shotLoopAudioSource.Stop();
                }
            }

            // Semi-automatic weapons fire only on the frame the button goes down. triggerState
            // stores this frame's button for the next call.
            if (weaponData.fireMode == FireMode.Semi)
            {
                needShot &= !triggerState;
            }
            triggerState = (Buttons & Buttons.Fire) != 0;

            // The avatar fires when Ready, the button is down or a burst is unfinished, and the
            // cadence allows it.
            if (CurWeaponState == WeaponState.Ready &&
                (needShot || currentShot > 0) &&
                nextShotTime <= UnityEngine.Time.time)
            {
                float range = attributes.GetCalculatedValue(AttributeType.WeaponRange);

                AvatarController targetAvatar = null;
                if (TargetLocked && TargetId >= 0)
                {
                    targetAvatar = avatarManager.GetAvatar(TargetId);
                }

                if (isLocalAvatar)
                {
                    avatarManager.gameManager.CameraController.Fire(attributes);
                }

                animator.PlayShot();

                primaryWeapon.PlayShot();

                var effectManager = avatarManager.gameManager.EffectManager;

                Vector3 bulletSpawnPosition = primaryWeapon.bulletSpawn.position;
                Quaternion bulletSpawnRotation = primaryWeapon.bulletSpawn.rotation;
                if (Visible || isLocalAvatar)
                {
                    effectManager.Emit(primaryWeapon.muzzleEffect, bulletSpawnPosition, bulletSpawnRotation, 1);
                    effectManager.Emit(primaryWeapon.shellEffect, primaryWeapon.shellSpawn.position, primaryWeapon.shellSpawn.rotation, 1);
                }

                float bulletsCountPerShot = attributes.GetCalculatedValue(AttributeType.WeaponBulletsCountPerShot);
                avatarManager.gameManager.CameraController.UpdateLastMoveTime();
                for (int i = 0; i < bulletsCountPerShot; i++)
                {
                    Vector3 bulletDirection = ShotDirection;

                    float spread = attributes.GetCalculatedValue(AttributeType.WeaponSpread);
                    if (inAim)
                    {
                        spread *= 0.7f;
                    }

                    bool dangerous = false;
                    // Bot spread grows as BotPowerMultiplier falls: 0.6 adds 3.4 degrees. Against
                    // a non-bot target, a bot's bullet is also forced down the miss path with
                    // probability 1 minus the multiplier.
                    if (IsBot)
                    {
                        if (targetAvatar != null && !targetAvatar.IsBot)
                        {
                            dangerous = UnityEngine.Random.value < 1 - avatarManager.gameManager.BotManager.BotPowerMultiplier;
                        }

                        spread += (1 - avatarManager.gameManager.BotManager.BotPowerMultiplier) * 8.5f;
                    }

                    bulletDirection = (CalculateBulletDirection(bulletDirection, spread + recoilController.Recoil));

                    Vector3 tracerEndPosition;
                    float distance = range;
                    RaycastHit hitInfo;
                    if (Physics.Raycast(primaryWeapon.bulletSpawn.position + bulletDirection * 0.5f,
                                bulletDirection, out hitInfo, range, hitMask)
                        && !dangerous)
                    {
                        distance = hitInfo.distance;

                        BulletReceiver bulletReceiver = hitInfo.transform.GetComponent<BulletReceiver>();
                        if (bulletReceiver != null && bulletReceiver.OnAvatarBulletReceived != null)
                        {
                            bulletReceiver.OnAvatarBulletReceived(this);
                        }

                        tracerEndPosition = hitInfo.point;
                        var position = hitInfo.point;
                        var rotation = Quaternion.LookRotation(hitInfo.normal);

                        // Critical damage is scaled by the modifier as a percentage, then aiming
                        // multiplies by 1.5.
                        float damage = attributes.GetCalculatedValue(AttributeType.WeaponBulletDamage);

                        bool isCritical = (attributes.GetCalculatedValue(AttributeType.CriticalDamageChance) * 0.01f) >= UnityEngine.Random.value;
                        if (isCritical)
                        {
                            damage *= attributes.GetCalculatedValue(AttributeType.CriticalDamageModifier) * 0.01f;
                        }

                        if (inAim)
                        {
                            damage *= 1.5f;
                        }

                        float armorPiercing = attributes.GetCalculatedValue(AttributeType.ArmorPiercing) * 0.01f;

                        AvatarController victimAvatar;

                        HitResult hitResult = ProcessHit(hitInfo, position, rotation, curWeaponId,
                            damage, armorPiercing, isCritical, out victimAvatar);
                        if (hitResult != HitResult.Avatar)
                        {
                            var material = hitInfo.collider.sharedMaterial;
                            // When the first ray hit nothing damageable and a target is locked, up
                            // to 10 random rays aim around the target. The first whose
                            // CheckHitAvatar call returns false places the tracer and hit effect.
                            // The spread radius is the clamped spread plus recoil over 30, times
                            // 3, with a minimum of 1.5: 20 degrees gives 2.
                            if (hitResult == HitResult.No && targetAvatar != null)
                            {
                                // Second shot for safe shooting (other avatar in bullet trajectory) if 1'st shot to unsafe object

                                // For second raycast need new hitInfo, because a real object can hide value in hitInfo, if 2nd raycast dont hit nothing
                                material = null;
                                int secondShotTryIndex = 0;
                                Vector3 circleCenter = targetAvatar.character.transform.position;
                                Vector3 shotBegin = primaryWeapon.bulletSpawn.position + ShotDirection * 0.5f;
                                while (secondShotTryIndex++ < 10)
                                {
                                    float maxSpreadOffset = Mathf.Max(Mathf.Clamp01((spread + recoilController.Recoil) / 30f) * 3f, 1.5f);

                                    Vector2 offset2 = UnityEngine.Random.insideUnitCircle * maxSpreadOffset;
                                    Vector3 direction2 = (circleCenter + new Vector3(offset2.x, 0, offset2.y) - ShotDirection * maxSpreadOffset - shotBegin).normalized;
                                    RaycastHit hitInfo2;
                                    GameObject avatarGameObject2;
                                    if (avatarManager.RaycastAvatarSphere(shotBegin, direction2, out hitInfo2, out avatarGameObject2, range))
                                    {
                                        float chanceToDodge = 0;
                                        AvatarController victimAvatar2 = null;
                                        if (!avatarManager.CheckHitAvatar(avatarGameObject2, id, curWeaponId, ref chanceToDodge, false, out victimAvatar2, false, false))
                                        {
                                            distance = hitInfo2.distance;
                                            tracerEndPosition = hitInfo2.point;
                                            material = hitInfo2.collider.sharedMaterial;

                                            break;
                                        }
                                    }
                                }
                            }

                            avatarManager.gameManager.GameAudioManager.PlayHitSound(material == null ? null : material.name, hitInfo.point, false);
                            if (material != null)
                            {
                                effectManager.EmitFromPool(material.name, tracerEndPosition, primaryWeapon.bulletSpawn.rotation);
                            }
                        }
                    }
                    else
                    {
                        tracerEndPosition = primaryWeapon.bulletSpawn.position + bulletDirection * 40;
                        if (targetAvatar != null)
                        {
                            // On a miss with a locked target, up to 10 rays aim at a point at the
                            // target's distance along the look direction, 0.35 below the target's
                            // height. The first that passes the same CheckHitAvatar test places
                            // the tracer, sound and effect.
                            int tempHackIndex = 0;
                            float targetDistance = Vector3.Distance(targetAvatar.character.transform.position, character.transform.position);
                            Vector3 approximateEndPosition = primaryWeapon.bulletSpawn.position + LookDirection * targetDistance;
                            approximateEndPosition.y = targetAvatar.character.transform.position.y - 0.35f;
                            Vector3 shotBegin = primaryWeapon.bulletSpawn.position + ShotDirection * 0.5f;
                            while (tempHackIndex++ < 10)
                            {
                                float maxSpreadOffset = Mathf.Max(Mathf.Clamp01((spread + recoilController.Recoil) / 30f) * 3f, 1.5f);
                                Vector2 randomOffset = UnityEngine.Random.insideUnitCircle * maxSpreadOffset;
                                Vector3 secondShootDirection = (approximateEndPosition + new Vector3(randomOffset.x, 0f, randomOffset.y) - shotBegin).normalized;

                                RaycastHit secondHitInfo;
                                GameObject avatarGameObject;
                                if (avatarManager.RaycastAvatarSphere(shotBegin, secondShootDirection, out secondHitInfo, out avatarGameObject, range))
                                {
                                    float chanceToDodge = 0f;
                                    AvatarController hitAvatar = null;
                                    if (!avatarManager.CheckHitAvatar(avatarGameObject, id, curWeaponId, ref chanceToDodge, false, out hitAvatar, false, false))
                                    {
                                        distance = secondHitInfo.distance;

                                        tracerEndPosition = secondHitInfo.point;

                                        var material = secondHitInfo.collider.sharedMaterial;
                                        avatarManager.gameManager.GameAudioManager.PlayHitSound(material == null ? null : material.name, secondHitInfo.point, false);
                                        if (!(material != null))
                                            break;

                                        effectManager.EmitFromPool(material.name, tracerEndPosition, primaryWeapon.bulletSpawn.rotation);
                                        break;
                                    }
                                }
                            }
                        }
                    }

                    // Recoil grows only when the shooter is visible or local. Hidden shooters add
                    // a shot noise instead.
                    if (Visible || isLocalAvatar)
                    {
                        effectManager.Emit(primaryWeapon.tracerEffect, bulletSpawnPosition, tracerEndPosition, 1, distance);

                        recoilController.AddRecoil(attributes.GetCalculatedValue(AttributeType.WeaponRecoil));
                    }
                    else
                    {
                        avatarManager.gameManager.AudibilityManager.AddNoise(AudibilityManager.NoiseType.Shot, character.transform.position);
                    }
                }

                // Only owners spend ammo, so remote copies keep their clip count as last set.
                if (isLocalAvatar || ((IsBot && peerId == avatarManager.LocalAvatarId) || avatarManager.gameManager.gameMode == GameManager.GameMode.BalanceTest))
                {
                    Clips[baseWeaponId]--;
                }

                // Within a burst, shots are spaced by the burst rate. After the last one, the full
                // fire rate applies. For example, a burst of 3 at 900 then 120 per minute fires
                // 0.067 seconds apart, then pauses 0.5 seconds.
                currentShot++;
                int burstLength = (int)attributes.GetCalculatedValue(AttributeType.WeaponBurstLength);
                if (currentShot >= burstLength)
                {
                    currentShot = 0;
                    nextShotTime = UnityEngine.Time.time + 60 / attributes.GetCalculatedValue(AttributeType.WeaponFireRate);
                }
                else
                {
                    nextShotTime = UnityEngine.Time.time + 60 / attributes.GetCalculatedValue(AttributeType.WeaponBurstFireRate);
                }
            }
        }

        /// <summary>
        /// A single sphere cast of radius 1 along ShotDirection from the given position. The hit
        /// goes through ProcessHit with full armor piercing and forced critical. A miss ends the
        /// tracer 40 units out.
        /// </summary>
        public void Shoot(int weaponId, int damage, float range, UnityEngine.Vector3 bulletSpawnPosition, HitType hitType)
        {
            var bulletDirection = ShotDirection;

            var effectManager = avatarManager.gameManager.EffectManager;
            Vector3 endPosition;

            avatarManager.gameManager.CameraController.UpdateLastMoveTime();

            RaycastHit hitInfo;
            if (Physics.SphereCast(bulletSpawnPosition, 1f, bulletDirection, out hitInfo, range, hitMask))
            {
                endPosition = hitInfo.point;
                var position = hitInfo.point;
                var rotation = Quaternion.LookRotation(hitInfo.normal);

                AvatarController victimAvatar;
                HitResult hitResult = ProcessHit(hitInfo, position, rotation, weaponId, damage, 1f, true, out victimAvatar);

                var material = hitInfo.collider.sharedMaterial;
                switch (hitType)
                {
                    case HitType.Weapon:
                        if (hitResult == HitResult.Avatar)
                            break;

                        avatarManager.gameManager.GameAudioManager.PlayHitSound(material == null ? null : material.name, hitInfo.point, false);

                        break;
                    case HitType.Bow:
                        avatarManager.gameManager.GameAudioManager.PlayHitSound("BowHit", hitInfo.point, true);

                        break;
                }
            }
            else
            {
                endPosition = bulletSpawnPosition + bulletDirection * 40;
            }

            if (hitType == HitType.Weapon)
                if (Visible || isLocalAvatar)
                {
                    float distance = hitInfo.distance;
                    effectManager.Emit(EffectManager.EffectType.Tracer, bulletSpawnPosition, endPosition, 1, distance);
                    effectManager.Emit(EffectManager.EffectType.TracerGlow, bulletSpawnPosition - new Vector3(0f, 1.5f, 0f), endPosition, 1, distance);
                }
        }

        /// <summary>
        /// Colliders in the current swing's arc. Melee fills it when the swing starts,
        /// ProcessMeleeHit adds to it and clears it after applying damage.
        /// </summary>
        private readonly List<Collider> savedMeleeHitColliders = new List<Collider>();

        /// <summary>
        /// Collects colliders within the knife distance whose transform lies within maxKnifeAngle
        /// of the camera's horizontal direction. Colliders already saved are skipped. The shared
        /// buffer's size caps how many are considered.
        /// </summary>
        private void SaveMeleeTargets()
        {
            var numCastColliders = Physics.OverlapSphereNonAlloc(character.center.position, Settings.Instance.playerSettings.maxKnifeDistance,
                PhysicsUtility.castColliderBuffer,
                hitMask);

            float maxDistanceSquared = Settings.Instance.playerSettings.maxKnifeDistance;
            maxDistanceSquared *= maxDistanceSquared;

            var directionVector = avatarManager.gameManager.CameraController.DirectionHorizontal;
            directionVector.y = 0;
            directionVector.Normalize();

            // NOTE: collider is not avatar: may be a map object or other bounding sphere
            for (int i = 0; i < numCastColliders; i++)
            {
                var collider = PhysicsUtility.castColliderBuffer[i];
                if (savedMeleeHitColliders.Contains(collider)) continue;//exclude possibly repetive raycasts

                // Very low accuracy check between raycasts start end
                Vector3 distanceVector = collider.transform.position - character.transform.position;
                if (distanceVector.sqrMagnitude > maxDistanceSquared)
                {
                    continue;
                }

                distanceVector.y = 0;
                distanceVector.Normalize();
                float angle = Vector3.Angle(directionVector, distanceVector);

                if (angle > Settings.Instance.playerSettings.maxKnifeAngle)
                {
                    continue;
                }
                savedMeleeHitColliders.Add(collider);
            }
        }

        /// <summary>
        /// Re-collects targets, rolls a single critical for the whole swing, and checks each saved
        /// collider again by distance and angle. Damage is passed by reference to CheckHitAvatar,
        /// so any change it makes carries to later colliders. Colliders that are not avatars, other
        /// than this character's own object, go to the mine manager.
        /// </summary>
        internal void ProcessMeleeHit()
        {
            SaveMeleeTargets();//saved if player or bot process melee hit
            var effectManager = avatarManager.gameManager.EffectManager;
            float maxDistanceSquared = Settings.Instance.playerSettings.maxKnifeDistance;
            maxDistanceSquared *= maxDistanceSquared;
            var directionVector = avatarManager.gameManager.CameraController.DirectionHorizontal;
            directionVector.y = 0;
            directionVector.Normalize();
            float damage = attributes.GetCalculatedValue(AttributeType.WeaponBulletDamage);
            bool isCritical = (attributes.GetCalculatedValue(AttributeType.CriticalDamageChance) * 0.01f) >= UnityEngine.Random.value;
            if (isCritical)
            {
                damage *= attributes.GetCalculatedValue(AttributeType.CriticalDamageModifier) * 0.01f;
            }
            foreach (var targetCollider in savedMeleeHitColliders)// NOTE: collider is not avatar: may be a map object or other bounding sphere
            {
                if (targetCollider == null)//it could happen
                    continue;
                // Very low accuracy check between raycasts start end
                Vector3 distanceVector = targetCollider.transform.position - character.transform.position;
                if (distanceVector.sqrMagnitude > maxDistanceSquared)
                {
                    continue;
                }

                distanceVector.y = 0;
                distanceVector.Normalize();
                float angle = Vector3.Angle(directionVector, distanceVector);
                if (angle > Settings.Instance.playerSettings.maxKnifeAngle)
                {
                    continue;
                }

                AvatarController victimAvatar;
                if (avatarManager.CheckHitAvatar(targetCollider.gameObject, id, Equipment.PeekItem(EquipmentSlotType.MeleeWeapon), ref damage, isCritical, out victimAvatar, true, true))
                {
                    Vector3 position = victimAvatar.character.center.position;

                    Vector3 toKnifeHit = (character.center.transform.position - position);
                    var rotation = Quaternion.LookRotation(toKnifeHit);

                    if (victimAvatar.Visible || victimAvatar.isLocalAvatar)
                    {
                        if (victimAvatar.buffs[(int)BuffType.Protect].isActive)
                        {
                            // The shield effect is moved by the full offset, so it appears at this
                            // avatar's center.
                            position = position + toKnifeHit;
                            effectManager.Emit(EffectManager.EffectType.ShieldHit, position, rotation, 1);
                            effectManager.Emit(EffectManager.EffectType.ShieldHitGlow, position, rotation, 1);
                        }
                        else
                        {
                            effectManager.EmitFromPool("Meat", position, rotation);

                            if (isLocalAvatar || avatarManager.gameManager.gameMode == GameManager.GameMode.BalanceTest)
                            {
                                effectManager.CreateDamageLabel(character.transform.position, targetCollider.transform.position, (int)damage, isCritical);
                            }
                        }
                    }
                }
                else if (targetCollider.gameObject != character.gameObject)
                {
                    avatarManager.gameManager.mineManager.ProcessHit(targetCollider.gameObject, id, damage);
                }
            }
            savedMeleeHitColliders.Clear();
        }

        /// <summary>
        /// Loads the melee weapon with the machete animation type. A press with the cadence clear
        /// plays the swing, captures targets and sets the next swing time. Damage is applied later
        /// by ProcessMeleeHit.
        /// </summary>
        private void Melee()
        {
            int curWeaponId = Equipment.PeekItem(EquipmentSlotType.MeleeWeapon);
            LoadWeapon(curWeaponId);
            animator.SetWeaponType(Items.WeaponType.Machete);
            UpdateWeaponState();

            bool needShot = (Buttons & Buttons.Melee) != 0;

            if (needShot && nextShotTime <= UnityEngine.Time.time)
            {
                animator.PlayShot();
                savedMeleeHitColliders.Clear();
                SaveMeleeTargets(); //saved if player or bot process melee hit
                nextShotTime = UnityEngine.Time.time + 60 / attributes.GetCalculatedValue(AttributeType.WeaponFireRate);
            }
        }

        /// <summary>
        /// Inside any stealth zone, damage grows by the stealth bonus percentage: 40 with 25
        /// becomes 50. Avatars are tried first, then vehicles (with damage truncated to an int),
        /// then mines.
        /// </summary>
        private HitResult ProcessHit(RaycastHit hitInfo, Vector3 position, Quaternion rotation, int curWeapon, float damage, float piercing, bool isCritical, out AvatarController victimAvatar)
        {
            // Apply damage if we are in the stealth zone
            if (stealthAvatarZoneInfluence != 0)
            {
                damage += damage * attributes.GetCalculatedValue(AttributeType.RelativeStealthDamageBonus) * 0.01f;
            }

            var effectManager = avatarManager.gameManager.EffectManager;

            if (avatarManager.CheckHitAvatar(hitInfo.collider.gameObject, id, curWeapon, ref damage, isCritical, out victimAvatar, false, true))
            {
                if (Visible || isLocalAvatar)
                {
                    if (hitInfo.collider.gameObject.name == "BoundingSphere")
                    {
                        effectManager.Emit(EffectManager.EffectType.ShieldHit, position, rotation, 1);
                        effectManager.Emit(EffectManager.EffectType.ShieldHitGlow, position, rotation, 1);
                    }
                    else
                    {
                        effectManager.EmitFromPool("Meat", position, rotation);

                        // Estimates the damage for the label only. The pierced share ignores
                        // armor, and the rest counts only beyond armor. For example, 50 damage,
                        // 0.2 piercing and 30 armor give 10 + (40 - 30) = 20, and an active injury
                        // buff adds its amount.
                        var normalDamage = damage * piercing;
                        var dodgeDamage = damage - normalDamage;

                        var avatarArmor = victimAvatar.Armor;
                        if (dodgeDamage > avatarArmor)
                        {
                            normalDamage += dodgeDamage - avatarArmor;
                        }

                        var injuryBuff = victimAvatar.GetBuffInfo(BuffType.Injury);

                        if (injuryBuff.isActive)
                        {
                            normalDamage += injuryBuff.amount;
                        }

                        if (isLocalAvatar || avatarManager.gameManager.gameMode == GameManager.GameMode.BalanceTest)
                        {
                            effectManager.CreateDamageLabel(character.transform.position, position, (int)normalDamage, isCritical);
                        }
                    }
                }
                return HitResult.Avatar;
            }

            if (avatarManager.gameManager.VehicleManager.ProcessVehicleHit(hitInfo.collider.gameObject, id, (int)damage))
            {
                effectManager.Emit(EffectManager.EffectType.Dust, position, rotation, 4);
                effectManager.Emit(EffectManager.EffectType.Concrete, position, rotation, 5);
                return HitResult.Vehicle;
            }

            if (avatarManager.gameManager.mineManager.ProcessHit(hitInfo.collider.gameObject, id, damage))
            {
                effectManager.Emit(EffectManager.EffectType.Dust, position, rotation, 4);
                effectManager.Emit(EffectManager.EffectType.Concrete, position, rotation, 5);
                return HitResult.Mine;
            }
            return HitResult.No;
        }

        /// <summary>
        /// Pins the body to the seat transform every frame.
        /// </summary>
        private void UpdateInVehicle()
        {
            var seatTransform = avatarManager.gameManager.VehicleManager.GetVehicle(VehicleId).GetSeat(VehicleSeatId).transform;
            character.transform.position = seatTransform.position;
            character.transform.rotation = seatTransform.rotation;
        }

        /// <summary>
        /// True only for an inventory entry with a positive count.
        /// </summary>
        internal bool HasItem(int item)
        {
            int count;

            return Inventory.TryGetValue(item, out count) && count > 0;
        }

        /// <summary>
        /// Enters the nearest vehicle within 3.5 units, if any.
        /// </summary>
        internal void TryEnterInNearestVehicle()
        {
            var vehicle = avatarManager.gameManager.VehicleManager.GetNearestVehicleInRange(character.transform.position, MaxVehicleEnterDistance);

            if (vehicle == null)
            {
                return;
            }

            EnterInVehicle(vehicle);
        }

        internal const float MaxVehicleEnterDistance = 3.5f;

        // NOTE: проводит все необходимые проверки, меняет состояние
        internal void EnterInVehicle(Vehicle.Vehicle vehicle, int seatId = 0)
        {
            // Throws unless on foot. A destroyed vehicle is ignored. The headlights turn on before
            // the seat check, even if no seat is taken.
            if (CurrentState != State.Foot)
            {
                throw new Exception("EnterInVehicle allowed only in Foot state! Current state: " + CurrentState);
            }

            if (vehicle.Destroyed)
            {
                return;
            }

            vehicle.headlights.SetActive(true);
            // Seat 0 takes any empty seat. A specific seat is taken if empty, given up if held by
            // a higher avatar id, and otherwise its occupant is made to leave. For example, as
            // avatar 5, a seat held by 7 is kept by 7 and a seat held by 3 is taken. A seat
            // avatarId of 0 means empty.
            if (seatId == 0)
            {
                var seat = vehicle.TryGetEmptySeat();
                if (seat == null)
                {
                    return;
                }

                seat.avatarId = id;
                VehicleSeatId = seat.id;
            }
            else
            {
                var seat = vehicle.GetSeat(seatId);
                if (seat.avatarId == 0)
                {
                    seat.avatarId = id;
                    VehicleSeatId = seatId;
                }
                else
                {
                    if (seat.avatarId > id)
                    {
                        return;
                    }

                    avatarManager.GetAvatar(seat.avatarId).LeaveFromVehicle();
                    seat.avatarId = id;
                    VehicleSeatId = seatId;
                }
            }

            // Zone influence is wiped, since the avatar may not receive exit events while seated.
            CurrentState = State.InVehicle;
            VehicleId = vehicle.Id;

            // remove stealth zone avatar influence for case, when avatar enters vehicle in stealth zone
            ResetZonesInfluence();
            stealthAvatarZoneInvisibleIds.Clear(false);
        }

        /// <summary>
        /// Throws unless InVehicle and seated where the vehicle records this avatar. It frees the
        /// seat, returns to Foot and places the avatar at the exit facing outwards. In Tutorial
        /// mode, leaving kills the avatar.
        /// </summary>
        internal void LeaveFromVehicle()
        {
            if (CurrentState != State.InVehicle)
            {
                throw new Exception("LeaveFromVehicle allowed only in InVehicle state!");
            }

            var vehicle = avatarManager.gameManager.VehicleManager.GetVehicle(VehicleId);
            vehicle.headlights.SetActive(false);
            var seat = vehicle.GetSeat(VehicleSeatId);

            if (seat.avatarId != id)
            {
                throw new Exception("Invalid player vehicle data!");
            }

            // The controller is switched back on so Move works again.
            characterController.enabled = true;

            seat.avatarId = 0;

            CurrentState = State.Foot;
            VehicleId = 0;
            VehicleSeatId = 0;
            character.transform.position = seat.exitTransform.position;
            WishDirection = seat.exitTransform.forward;

            if (avatarManager.gameManager.gameMode == GameManager.GameMode.Tutorial)
            {
                Health = 0;
                OnDeath(Vector3.zero);
            }
        }

        /// <summary>
        /// Needs chosenConsumable set first. It records the use window in GameTime, clears the
        /// after-use delay, counts the use, and plays the item's usage clip if it has one.
        /// </summary>
        internal void UseConsumable(float endTime)
        {
            CurrentState = State.UsingConsumable;

            consumableUseStartTime = avatarManager.gameManager.GameTime;
            consumableUseEndTime = endTime;

            delayAfterUsage = false;

            consumableUsageIndex++;

            var consumableItem = (ConsumableItemData)Settings.Instance.itemSettings.Items[chosenConsumable].data;
            if (consumableItem.effect == ConsumableEffect.Grenade || consumableItem.effect == ConsumableEffect.Mine || consumableItem.effect == ConsumableEffect.Turret || consumableItem.effect == ConsumableEffect.Gush)
            {
                attackConumablesUsed++;
            }

            if (consumableItem.usageAudioClip != null)
            {
                character.useConsumableAudioSource.clip = consumableItem.usageAudioClip;
                character.useConsumableAudioSource.Play();
            }
        }

        /// <summary>
        /// Switches to Gush until endTime, taking the firing stats solely from the item's data, and
        /// loads the gush weapon.
        /// </summary>
        internal void ApplyGush(int itemId, float endTime)
        {
            CurrentState = State.Gush;

            consumableInApply = itemId;
            consumableApplyEndTime = endTime;

            consumableAttributes.Clear();
            var itemData = Settings.Instance.itemSettings.Items[itemId].data;
            consumableAttributes.AddModifiers(itemData, 1);

            SetGushWeapon();
        }

        /// <summary>
        /// The dash effect plays only when entering the dash, alive, and not hidden (the local
        /// avatar ignores its Skill bit). A repeated call only moves the end time and position.
        /// </summary>
        internal void Dash(float endTime, Vector3 endPosition)
        {
            dashEndTime = endTime;
            DashEndPosition = endPosition;

            bool visible = (isLocalAvatar ? invisible & ~((int)InvisibleFlags.Skill) : invisible) == 0;
            if (CurrentState != State.Dash && CurrentState != State.Dead && visible)
            {
                avatarManager.gameManager.EffectManager.CreateEffect("Dash", character.effectTransform, endTime - avatarManager.gameManager.GameTime);
            }

            CurrentState = State.Dash;
        }

        /// <summary>
        /// A repeated roll whose end time is within 0.25 seconds of the current one keeps the
        /// current timing. The end position is updated every time.
        /// </summary>
        internal void Roll(float endTime, Vector3 endPosition)
        {
            DashEndPosition = endPosition;
            if (CurrentState == State.Roll && Mathf.Abs(dashEndTime - endTime) < 0.25f)
            {
                return;
            }
            dashEndTime = endTime;

            CurrentState = State.Roll;
        }

        /// <summary>
        /// The canopy is created only once per descent. Players whose parachute name is set and
        /// does not start with Default get that texture.
        /// </summary>
        internal void Parachute()
        {
            if (parachuteAnim == null)
            {
                var parachuteGO = UnityEngine.Object.Instantiate(UnityEngine.Resources.Load<GameObject>("Prefabs/parachute"), character.transform);
                string parachuteName = avatarManager.gameManager.GetClient(peerId).parachute;
                if (!IsBot && !string.IsNullOrEmpty(parachuteName) && !parachuteName.StartsWith("Default"))
                {
                    parachuteGO.GetComponentInChildren<SkinnedMeshRenderer>().material.mainTexture = Resources.Load<Texture>("Textures/Parachutes/" + parachuteName);
                }
                parachuteGO.transform.localPosition = Vector3.zero;
                parachuteGO.SetActive(true);
                parachuteAnim = parachuteGO.GetComponent<UnityEngine.Animator>();
            }

            CurrentState = State.Parachute;
        }

        /// <summary>
        /// Returns to Knee with the knee buff and to Foot otherwise, and destroys the prop and
        /// direction line. chosenConsumable is left as is.
        /// </summary>
        internal void StopUsingConsumable()
        {
            if (HasKneeStateBuff)
            {
                CurrentState = State.Knee;
            }
            else
            {
                CurrentState = State.Foot;
            }

            if (consumableObject != null)
            {
                UnityEngine.Object.Destroy(consumableObject);
                consumableObject = null;
            }

            if (consumableEnemyDirectionLine != null)
            {
                UnityEngine.Object.Destroy(consumableEnemyDirectionLine);
                consumableEnemyDirectionLine = null;
            }
        }

        /// <summary>
        /// Refills the clip to the full capacity regardless of rounds left, and spends one spare
        /// clip while more than one is counted. For example, an inventory count of 3 becomes 2.
        /// </summary>
        private void ApplyReload()
        {
            var primaryWeapon = Equipment.PeekItem(EquipmentSlotType.PrimaryWeapon);
            var baseWeaponId = Settings.Instance.itemSettings.Items[primaryWeapon].baseItem;
            currentShot = 0;
            Clips[baseWeaponId] = (int)attributes.GetCalculatedValue(AttributeType.WeaponAmmoInClip);
            if (Inventory.ContainsKey(baseWeaponId) && Inventory[baseWeaponId] > 1)
            {
                Inventory[baseWeaponId]--;
            }
            else
            {
                Debug.LogWarning("no clips in inventory");
            }

            CurWeaponState = WeaponState.Ready;
        }

        private void ApplySwitch()
        {
            SwitchLogic();

            CurWeaponState = WeaponState.SwitchPreparation;
        }

        /// <summary>
        /// Only the avatar whose peerId equals LocalAvatarId swaps weapons. It flips the back side,
        /// moves the secondary into play and the primary onto the back, then rebuilds attributes
        /// and the weapon. Other avatars only advance the weapon state.
        /// </summary>
        private void SwitchLogic()
        {
            if (avatarManager.LocalAvatarId != peerId)
            {
                return;
            }

            character.isPrimaryOnLeft = !character.isPrimaryOnLeft;

            int curWeaponId = Equipment.PeekItem(EquipmentSlotType.PrimaryWeapon);
            int secondaryWeaponId = Equipment.PeekItem(EquipmentSlotType.SecondaryWeapon);
            if (curWeaponId < 0 && secondaryWeaponId < 0)
            {
                return;
            }

            if (secondaryWeaponId < 0)
            {
                Equipment.UnequipItem(EquipmentSlotType.PrimaryWeapon);
            }
            else
            {
                Equipment.EquipItem(secondaryWeaponId, EquipmentSlotType.None);
            }

            if (curWeaponId >= 0)
            {
                Equipment.EquipItem(curWeaponId, EquipmentSlotType.SecondaryWeapon);
            }
            else
            {
                Equipment.UnequipItem(EquipmentSlotType.SecondaryWeapon);
            }

            CalculateAttributes();

            ResetWeapon(false);
        }

        /// <summary>
        /// A weapon that is not readied swaps at once. Otherwise it is put away first, and
        /// UpdateWeaponState swaps when that finishes.
        /// </summary>
        private void StartSwitch()
        {
            if (CurWeaponState == WeaponState.NotReady)
            {
                ApplySwitch();
                return;
            }
            CurWeaponState = WeaponState.SwitchDisarment;
        }

        /// <summary>
        /// The reload sound stops outside Reload, and recoil recovers every call. Timers advance
        /// only on foot. Progress is the elapsed time over the state's duration: 1.5 seconds into a
        /// 2-second reload gives 0.75. A zero duration completes on the first Foot frame.
        /// </summary>
        private void UpdateWeaponState()
        {
            if (primaryWeapon.reloadAudioSource != null)
            {
                if (primaryWeapon.reloadAudioSource.isPlaying && weaponState != WeaponState.Reload)
                {
                    primaryWeapon.reloadAudioSource.Stop();
                }
            }

            recoilController.Update();

            if (CurrentState != State.Foot)
            {
                return;
            }

            timeSinceWeaponStateStart += Time.deltaTime;

            float duration;

            switch (CurWeaponState)
            {
                case WeaponState.Reload:
                    var reloadDurationAttribute = attributes.GetCalculatedValue(AttributeType.WeaponReloadDuration);

                    duration = reloadDurationAttribute;

                    break;
                case WeaponState.Preparation:
                    var modifierPreparationTime = attributes.GetCalculatedValue(AttributeType.WeaponPreparationTime);
                    duration = modifierPreparationTime;

                    break;
                case WeaponState.Disarmament:
                    var modifierDisarmamentTime = attributes.GetCalculatedValue(AttributeType.WeaponDisarmamentTime);
                    duration = modifierDisarmamentTime;

                    break;
                case WeaponState.Ready:

                    duration = 0;

                    break;
                case WeaponState.SwitchDisarment:
                    var modifierDisarmamentTimeForSwitch = attributes.GetCalculatedValue(AttributeType.WeaponDisarmamentTime);
                    duration = modifierDisarmamentTimeForSwitch;

                    break;
                case WeaponState.SwitchPreparation:
                    var modifierPreparationTimeForSwitch = attributes.GetCalculatedValue(AttributeType.WeaponPreparationTime);
                    duration = modifierPreparationTimeForSwitch;

                    break;

                default:
                    return;
            }

            weaponStateProgress = Mathf.Clamp01(timeSinceWeaponStateStart / duration);

            // At full progress, Reload refills the clip, the two preparations become Ready,
            // Disarmament becomes NotReady, and the switch disarm swaps the weapons.
            if (weaponStateProgress == 1f)
            {
                switch (CurWeaponState)
                {
                    case WeaponState.Reload:
                        ApplyReload();
                        break;

                    case WeaponState.Preparation:
                        CurWeaponState = WeaponState.Ready;
                        break;

                    case WeaponState.Disarmament:
                        CurWeaponState = WeaponState.NotReady;
                        break;

                    case WeaponState.SwitchDisarment:
                        ApplySwitch();
                        break;

                    case WeaponState.SwitchPreparation:
                        CurWeaponState = WeaponState.Ready;
                        break;

                    default:
                        return;
                }
            }
        }

        /// <summary>
        /// Kneeling forces NotReady and finishing forces Ready. Sprinting puts a ready weapon away,
        /// and stopping starts readying it again.
        /// </summary>
        private void UpdateReadinessStatus()
        {
            switch (CurrentState)
            {
                case State.Knee:
                    CurWeaponState = WeaponState.NotReady;
                    return;
                case State.Finishing:
                    CurWeaponState = WeaponState.Ready;
                    return;
            }

            if (IsSprint)
            {
                if (CurWeaponState == WeaponState.Ready)
                {
                    CurWeaponState = WeaponState.Disarmament;
                }
            }
            else if (CurWeaponState == WeaponState.NotReady)
            {
                CurWeaponState = WeaponState.Preparation;
            }
        }

        /// <summary>
        /// Covers the body, both held weapons and the two back-mounted weapons. Back weapons are
        /// used only while they exist.
        /// </summary>
        private void MakeCharacterTransparent()
        {
            TransparencyManager.MakeTransparent(character.materials);
            TransparencyManager.MakeTransparent(primaryWeapon.materials);
            if (secondaryWeapon != null)
            {
                TransparencyManager.MakeTransparent(secondaryWeapon.materials);
            }
            var weapon = character.WeaponOnBackLeft;
            if (weapon)
                TransparencyManager.MakeTransparent(weapon.materials);
            weapon = character.WeaponOnBackRight;
            if (weapon)
                TransparencyManager.MakeTransparent(weapon.materials);
        }

        /// <summary>
        /// Applies the same opacity to everything MakeCharacterTransparent switched.
        /// </summary>
        private void SetCharacterOpacity(float opacity)
        {
            TransparencyManager.SetOpacity(character.materials, opacity);
            TransparencyManager.SetOpacity(primaryWeapon.materials, opacity);
            if (secondaryWeapon != null)
            {
                TransparencyManager.SetOpacity(secondaryWeapon.materials, opacity);
            }
            var weapon = character.WeaponOnBackLeft;
            if (weapon)
                TransparencyManager.SetOpacity(weapon.materials, opacity);
            weapon = character.WeaponOnBackRight;
            if (weapon)
                TransparencyManager.SetOpacity(weapon.materials, opacity);
        }

        /// <summary>
        /// Restores opaque materials on the same set of objects.
        /// </summary>
        private void MakeCharacterOpaque()
        {
            TransparencyManager.MakeOpaque(character.materials);
            TransparencyManager.MakeOpaque(primaryWeapon.materials);
            if (secondaryWeapon != null)
            {
                TransparencyManager.MakeOpaque(secondaryWeapon.materials);
            }
            var weapon = character.WeaponOnBackLeft;
            if (weapon)
                TransparencyManager.MakeOpaque(weapon.materials);
            weapon = character.WeaponOnBackRight;
            if (weapon)
                TransparencyManager.MakeOpaque(weapon.materials);
        }

        /// <summary>
        /// Starts a finishing move as the killer. The universal animation is used when there is no
        /// room around the victim. The start pose comes from the animation parameters, the agent
        /// walks there at the current speed with five times that acceleration, collision with the
        /// victim is ignored, and the victim is prepared before both enter Finishing.
        /// </summary>
        public void FinishingKiller(AvatarController opponent)
        {
            if (opponent == null || opponent.character == null)
            {
                Debug.LogError("Finishing opponent == null");
                return;
            }
            if (opponent.character == null)
            {
                Debug.LogError("Finishing opponent.character == null");
                return;
            }
            int curWeapon = Equipment.PeekItem(EquipmentSlotType.PrimaryWeapon);
            if (curWeapon < 0)
            {
                curWeapon = Equipment.PeekItem(EquipmentSlotType.MeleeWeapon);
            }
            WeaponItemData weaponData = Settings.Instance.itemSettings.GetItem(curWeapon) as WeaponItemData;
            if (weaponData == null)
            {
                Debug.LogError("Weapon = null, id: " + curWeapon);
            }
            var weaponType = weaponData.finishingWeaponType;
            finishingStateInfo.inited = true;
            finishingStateInfo.isKiller = true;
            finishingStateInfo.isTargetPosition = false;
            finishingStateInfo.opponent = opponent;
            finishingStateInfo.weaponType = weaponType;
            finishingStateInfo.animStarted = false;
            finishingStateInfo.universalAnim = !CheckHasPlaceForFinishing(opponent);
            var finishingAnimParams = finishingStateInfo.universalAnim ?
                Settings.Instance.finishingAnimParams.GetUniversalAnimParams(0) :
                Settings.Instance.finishingAnimParams.GetParams(CharacterType, weaponType, 0);
            finishingAnimParams.GetStartPosition(character.transform, opponent.character.transform, out finishingStateInfo.targetPosition, out finishingStateInfo.targetRotation);
            finishingStateInfo.cameraAngle = finishingAnimParams.cameraAngle;
            finishingStateInfo.animLength = finishingAnimParams.animLength;

            navMeshAgent.enabled = true;
            navMeshAgent.speed = GetModifiedVelocityAttribute();
            navMeshAgent.acceleration = navMeshAgent.speed * 5;

            navMeshAgent.SetDestination(finishingStateInfo.targetPosition);
            Physics.IgnoreCollision(characterController, finishingStateInfo.opponent.characterController, true);
            opponent.PrepareFinishingVictim(this, weaponType);
            CurrentState = State.Finishing;
        }

        /// <summary>
        /// inited stays false until PlayFinishingDeath runs, and isTargetPosition is true so the
        /// victim skips the approach. The agent is enabled only when the animation allows
        /// collision, and updatePosition is off so the agent never moves the victim's transform.
        /// </summary>
        public void PrepareFinishingVictim(AvatarController killer, FinishingAnimWeapon weaponType)
        {
            var universalAnim = !CheckHasPlaceForFinishing(this);
            var finishingAnimParams = universalAnim ?
                Settings.Instance.finishingAnimParams.GetUniversalAnimParams(0) :
                Settings.Instance.finishingAnimParams.GetParams(killer.CharacterType, weaponType, 0);
            finishingStateInfo.inited = false;
            finishingStateInfo.isKiller = false;
            finishingStateInfo.isTargetPosition = true;
            finishingStateInfo.weaponType = weaponType;
            finishingStateInfo.animStarted = false;
            finishingStateInfo.opponent = killer;
            finishingStateInfo.universalAnim = universalAnim;
            finishingStateInfo.animLength = finishingAnimParams.animLength;

            Physics.IgnoreCollision(characterController, finishingStateInfo.opponent.characterController, true);
            navMeshAgent.enabled = finishingAnimParams.collisionEnabled;
            navMeshAgent.updatePosition = false;
            CurrentState = State.Finishing;
        }

        /// <summary>
        /// A new hit value adds a local buff stack for every AbilityHit passive. Repeating the same
        /// value does nothing.
        /// </summary>
        internal void UpdateSkillHitData(int data)
        {
            if (data != skillHitData)
            {
                skillHitData = data;
                for (int i = 0; i < passiveSkills.Count; i++)
                {
                    var checkData = Settings.Instance.itemSettings.Items[passiveSkills[i]].data as PassiveSkill;

                    var passiveSkill = checkData;
                    if (checkData == null || passiveSkill.condition != PassiveSkill.Condition.AbilityHit)
                    {
                        continue;
                    }

                    AddLocalBuff(passiveSkill.localBuffType);
                }
            }
        }

        /// <summary>
        /// True while the knee regeneration buff is active.
        /// </summary>
        internal bool HasKneeStateBuff
        {
            get
            {
                return (buffs[(int)BuffType.KneeStateRegen] != null && buffs[(int)BuffType.KneeStateRegen].isActive == true);
            }
        }

        /// <summary>
        /// -1 outside Finishing. Inside it, this returns the stored opponent's id.
        /// </summary>
        internal int FinishingOpponentId
        {
            get
            {
                if (CurrentState != State.Finishing)
                {
                    return -1;
                }
                return finishingStateInfo.opponent.id;
            }
        }

        /// <summary>
        /// Does nothing outside Finishing. It restores the avatar to Knee or Foot, restores
        /// collision and, for the killer, the weapon, returns position control to the agent, and
        /// resets all finishing data.
        /// </summary>
        internal void CancelFinishing()
        {
            if (currentState != State.Finishing || character == null)
            {
                return;
            }
            animator.ApplyRootMotion = false;
            CurrentState = HasKneeStateBuff ? State.Knee : State.Foot;
            WishDirection = character.transform.forward;
            CanFinishEnemy = null;
            WeaponVisible = true;
            if (finishingStateInfo.opponent != null && finishingStateInfo.opponent.characterController != null)
            {
                Physics.IgnoreCollision(characterController, finishingStateInfo.opponent.characterController, false);
            }
            if (finishingStateInfo.isKiller)
            {
                LoadCurrentWeapon();
            }

            navMeshAgent.updatePosition = true;
            finishingStateInfo = new FinishingStateInfo();
        }

        /// <summary>
        /// Tests a box 4 by 4 units wide and flat in height, 0.3 above the victim's feet, against
        /// the Default layer. Any overlap means there is no room, and a missing victim counts as no
        /// room too.
        /// </summary>
        private bool CheckHasPlaceForFinishing(AvatarController victim)
        {
            if (victim == null || victim.character == null)
            {
                return false;
            }

            int layerMask = LayerMask.GetMask("Default");

            var halfExtends = new Vector3(2, 0, 2);
            var center = victim.character.transform.position + Vector3.up * 0.3f;
            var orientation = Quaternion.Euler(Vector3.zero);

            if (Physics.CheckBox(center, halfExtends, orientation, layerMask))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Loads the melee weapon in melee mode or without a primary, otherwise the primary, and
        /// returns the id loaded.
        /// </summary>
        private int LoadCurrentWeapon()
        {
            int curWeapon = Equipment.PeekItem(EquipmentSlotType.PrimaryWeapon);
            int melee = Equipment.PeekItem(EquipmentSlotType.MeleeWeapon);
            if (IsMeleeHit || curWeapon < 0)
            {
                LoadWeapon(melee);
                return melee;
            }
            else
            {
                LoadWeapon(curWeapon);
                return curWeapon;
            }
        }

        /// <summary>
        /// Throws for the local avatar, whose sprint comes from its own input.
        /// </summary>
        internal void SetSprintForRemoteAvatar(bool value)
        {
            if (isLocalAvatar) throw new InvalidOperationException("Could not set sprint state: avatar is local!");

            IsSprint = value;
        }
    }
}
