/*
 * Drives a character's Unity Animator from gameplay calls by mapping movement, stance, weapon,
 * consumable and finishing-move requests onto hashed animator parameters, and moves the current
 * weapon model between a hand mount and a back mount. Every parameter write goes through the
 * wrappers at the end. If the animator or its GameObject is off, a wrapper briefly switches both
 * on, writes the value, then restores the earlier flags, so values set while hidden still reach
 * the animator. SetMovement and the WeaponState setter record the speed and weapon placement that
 * OnAnimatorIK reads to fade a left-hand IK goal in or out. The Finishing handlers take a stage
 * number and spawn the matching effects, sounds and camera shake.
 */
using Client.Game.Items;
using Client.MonoBehaviours;
using System.Linq;
using UnityEngine;

namespace Client.Game
{
    /// <summary>
    /// Содержит методы для работы с Animator компонентом игрока
    /// </summary>
    internal class CharacterAnimatorFacade : MonoBehaviour
    {
        /// <summary>
        /// Written as an int to the State parameter, so changing a number changes which animator
        /// condition the state meets; the gaps at 2 and 11 are simply unassigned values.
        /// </summary>
        private enum AnimatorState
        {
            Movement = 0,
            Healing = 1,
            Vehicle = 3,
            UsingConsumable = 4,
            UsingMine = 5,
            Death = 6,
            Sleep = 7,
            Stun = 8,
            Bow = 9,
            Knee = 10,
            Parachute = 12,
            Finishing = 13,

        }

        /// <summary>
        /// Written to the Skill parameter for consumables that also set State to UsingConsumable.
        /// Dash is 1 and the rest follow on: Turrell 2, BarrageFire 3, Roll 4. Skill 0 is written
        /// instead for the trigger-driven skills.
        /// </summary>
        enum LoopSkills
        {
            Dash = 1,
            Turrell,
            BarrageFire,
            Roll
        }


        /// <summary>
        /// Added to the left-hand dummy's world position in OnAnimatorIK after its x and z parts
        /// are scaled by the facing direction.
        /// </summary>
        [SerializeField] Vector3 leftHandIKOffset;

        private Animator animator;
        private Character character;
        WeaponType weaponType = WeaponType.DoubleGun;
        /// <summary>
        /// Kept in step by ShowWeaponInHand and ShowWeaponOnBack; false makes OnAnimatorIK fade the
        /// hand IK out.
        /// </summary>
        private bool weaponInArms = true;
        const float defaultVelocity = 5f;
        float equipTime;
        float unequipTime;
        float maxVelocity;
        /// <summary>
        /// Zero is stored as 1, so a configured velocity never divides SetMovement's inputs by
        /// zero; negative or tiny values pass through unchanged. The backing field still starts at
        /// 0 until this setter runs.
        /// </summary>
        public float MaxVelocity
        {
            get { return maxVelocity; }
            set
            {
                if (value == 0)
                {
                    value = 1;
                }
                maxVelocity = value;
            }
        }
        /// <summary>
        /// Left-hand IK weight in the range 0..1, moved by 4 per second in OnAnimatorIK, so a full
        /// fade in or out takes 0.25 s.
        /// </summary>
        float ikWeight;
        /// <summary>
        /// Larger of the two scaled, undamped direction values from SetMovement; OnAnimatorIK
        /// compares it against pistolIKLimit.
        /// </summary>
        float moveSpeedRelative;
        bool finishingKiller;

        private void Awake()
        {
            animator = GetComponent<Animator>();
            character = GetComponent<Character>();
        }

        /// <summary>
        /// A speed equal to maxVelocity maps to 3.6 in the direction parameters, and SetMovement
        /// scales every speed by the same ratio.
        /// </summary>
        const float maxMovementInAnimator = 3.6f;
        const float pistolIKLimit = 2.0f;
        /// <summary>
        /// Per-axis cap on the scaled directions while any weapon state other than None is set,
        /// which holds armed movement to slower blends.
        /// </summary>
        const float runningSpeedLimit = 1.0f;
        const float dampTime = 0.03f;
        const float weaponEquipAnimApex = 0.51f;
        const float weaponUnequipAnimApex = 0.51f;
        bool crouch = false;
        bool finishingIKEnabled;
        /// <summary>
        /// The setter fires ApplyWeaponState and writes the state as an int. For None, Preparation
        /// and SwitchPreparation the weapon goes on the back, except for DoubleGun, which stays in
        /// the hand. All other states put it in the hand. Both placement paths dereference
        /// character.currentWeapon.
        /// </summary>
        public AvatarController.WeaponState WeaponState
        {
            get { return weaponState; }
            set
            {
                weaponState = value;
                SetTrigger(AnimatorHashes.ApplyWeaponState);
                SetInt(AnimatorHashes.WeaponState, (int)value);
                if (value == AvatarController.WeaponState.None || value == AvatarController.WeaponState.Preparation || value == AvatarController.WeaponState.SwitchPreparation)
                {
                    if (weaponType != WeaponType.DoubleGun)
                    {
                        ShowWeaponOnBack();
                    }
                    else ShowWeaponInHand();
                }
                else
                {
                    ShowWeaponInHand();
                }
            }
        }
        AvatarController.WeaponState weaponState;

        /// <summary>
        /// Writes still reach the animator while this is false, because the wrappers enable it
        /// around each write.
        /// </summary>
        public bool Enabled
        {
            get { return animator.enabled; }
            set { animator.enabled = value; }
        }

        public bool ApplyRootMotion
        {
            get { return animator.applyRootMotion; }
            set { animator.applyRootMotion = value; }
        }

        /// <summary>
        /// настройка анимаций игрока
        /// </summary>
        /// <param name="maxVelocity">максимальная скорость персонажа</param>
        /// <param name="equipTime"> время необходимое для применения оружия</param>
        /// <param name="unequipTime">время необходимое для смены оружия</param>
        /// <param name="riseFromKneeTime"> время необходимое для восстановления после оглушения</param>
        public void Configure(float maxVelocity, float equipTime, float unequipTime, float riseFromKneeTime)
        {
            // Each time becomes a playback multiplier of 1/time. For example, an equipTime of 0.5
            // gives EquipTimeMult 2 and a riseFromKneeTime of 4 gives 0.25. A time of zero gives
            // an infinite float.
            MaxVelocity = maxVelocity;
            this.equipTime = equipTime;
            this.unequipTime = unequipTime;
            SetFloat(AnimatorHashes.EquipTimeMult, 1.0f / equipTime);
            SetFloat(AnimatorHashes.UnequipTimeMult, 1.0f / unequipTime);
            SetFloat(AnimatorHashes.RiseFromKneeTimeMult, 1.0f / riseFromKneeTime);
        }

        /// <summary>
        /// Scales the world speeds by 3.6 / maxVelocity. With maxVelocity 5, an input of (5, 2.5)
        /// becomes (3.6, 1.8). While armed, each value is capped at 1, which gives (1, 1). If
        /// MaxVelocity was never set, both values become 0.
        /// </summary>
        public void SetMovement(float forward, float right)
        {
            float x = forward;
            float y = right;

            if (maxVelocity == 0)
            {
                x = y = 0;
            }
            else
            {
                x = x / maxVelocity * maxMovementInAnimator;
                y = y / maxVelocity * maxMovementInAnimator;
            }

            // Mathf.Min caps only the upper side, so a backward input scaled to -3.6 stays -3.6
            // even while armed.
            if (weaponState != AvatarController.WeaponState.None)
            {
                x = Mathf.Min(x, runningSpeedLimit);
                y = Mathf.Min(y, runningSpeedLimit);
            }

            // The damped overload moves the parameters toward the target over about 0.03 s using
            // this frame's delta, rather than jumping to it.
            SetFloat(AnimatorHashes.DotProductForward, x, dampTime, Time.deltaTime);
            SetFloat(AnimatorHashes.DotProductRight, y, dampTime, Time.deltaTime);

            // Uses the undamped values, so the pistol IK check reacts at once. In the unarmed
            // example above this is 3.6.
            moveSpeedRelative = Mathf.Max(Mathf.Abs(x), Mathf.Abs(y));

            // Uses the raw, unscaled inputs: (3, 4) gives a multiplier of 5. A standstill gives 1
            // instead of 0, so the clip speed never drops to zero.
            var magnitude = Mathf.Sqrt(forward * forward + right * right);
            if (magnitude == 0) magnitude = 1;
            SetFloat(AnimatorHashes.MoveAnimMultiplier, magnitude);
        }

        /// <summary>
        /// Переводит анимацию в состояния Поства или Присяда
        /// </summary>
        /// <param name="crouch">true-присяд| false-поставить</param>
        public void SetFootState(bool crouch)
        {
            // Also forces State back to Movement, so calling this leaves Vehicle, Stun or any
            // other state.
            SetInt(AnimatorHashes.State, (int)AnimatorState.Movement);
            SetBool(AnimatorHashes.Crouch, crouch);
            this.crouch = crouch;
        }

        public void SetParachute()
        {
            SetInt(AnimatorHashes.State, (int)AnimatorState.Parachute);
        }

        public void PlayShot()
        {
            //выстрел = выход оружия с-за спины
            ShowWeaponInHand();

            SetTrigger(AnimatorHashes.Shoot);
        }

        /// <summary>
        /// Переводит анимацию в состояние передвижения в машине
        /// </summary>
        public void SetInVehicleState()
        {
            SetInt(AnimatorHashes.State, (int)AnimatorState.Vehicle);
        }

        /// <summary>
        /// Переводит анимацию в состояние поставлен на колени
        /// </summary>
        public void SetKneeState()
        {
            SetInt(AnimatorHashes.State, (int)AnimatorState.Knee);
        }

        public void SetDeathState()
        {
            SetInt(AnimatorHashes.State, (int)AnimatorState.Death);
        }

        /// <summary>
        /// An unchanged type returns early, so the weapon is not re-placed and no ApplyWeaponState
        /// trigger fires.
        /// </summary>
        public void SetWeaponType(WeaponType weaponType)
        {
            if (this.weaponType == weaponType)
            {
                return;
            }
            this.weaponType = weaponType;
            // Reassigning the current state reruns the setter, because the back-or-hand choice
            // depends on the new weaponType; this also fires ApplyWeaponState again.
            WeaponState = weaponState;
            // Stored as a float parameter, holding the enum's integer value.
            SetFloat(AnimatorHashes.WeaponType, (int)weaponType);
        }

        /// <summary>
        /// Maps finishing-weapon kinds onto the weapon types the animator knows. Uzi and Rifle
        /// share Rifle, Unique uses Machete, and any other value throws.
        /// </summary>
        public void SetWeaponType(FinishingAnimWeapon weaponType)
        {
            switch (weaponType)
            {
                case FinishingAnimWeapon.Minigun:
                    SetWeaponType(WeaponType.Minigun);
                    break;
                case FinishingAnimWeapon.Pistol:
                    SetWeaponType(WeaponType.Pistol);
                    break;
                case FinishingAnimWeapon.Uzi:
                case FinishingAnimWeapon.Rifle:
                    SetWeaponType(WeaponType.Rifle);
                    break;
                case FinishingAnimWeapon.Unique:
                    SetWeaponType(WeaponType.Machete);
                    break;
                default:
                    throw new System.ArgumentOutOfRangeException("weaponType");
            }
        }

        /// <summary>
        /// Two patterns are used. One-shot skills set Skill to 0 and fire their trigger without
        /// touching State. Looping skills set State to UsingConsumable and Skill to a LoopSkills
        /// value. Medkit and Mine change only State, and values with no case change nothing.
        /// </summary>
        public void SetUsingConsumableState(ConsumableAnimationType animType)
        {
            switch (animType)
            {
                case ConsumableAnimationType.Grenade:
                    SetInt(AnimatorHashes.Skill, 0);
                    SetTrigger(AnimatorHashes.GrenadeTriggerAnim);
                    break;
                case ConsumableAnimationType.Medkit:
                    animator.GetInteger(AnimatorHashes.State);
                    SetInt(AnimatorHashes.State, (int)AnimatorState.Healing);
                    break;
                case ConsumableAnimationType.Mine:
                    SetInt(AnimatorHashes.State, (int)AnimatorState.UsingMine);
                    break;
                case ConsumableAnimationType.Rocket:
                    SetInt(AnimatorHashes.Skill, 0);
                    SetTrigger(AnimatorHashes.RPGAnim);
                    break;
                case ConsumableAnimationType.Dash:
                    SetInt(AnimatorHashes.State, (int)AnimatorState.UsingConsumable);
                    SetInt(AnimatorHashes.Skill, (int)LoopSkills.Dash);
                    break;
                case ConsumableAnimationType.Eathquake:
                    SetInt(AnimatorHashes.Skill, 0);
                    SetTrigger(AnimatorHashes.EathquakeSkillTrigger);
                    break;
                case ConsumableAnimationType.Berserk:
                    SetInt(AnimatorHashes.Skill, 0);
                    SetTrigger(AnimatorHashes.BerserkSkillTrigger);
                    break;
                case ConsumableAnimationType.Invisibility:
                    SetInt(AnimatorHashes.Skill, 0);
                    SetTrigger(AnimatorHashes.InvisibilitySkillTrigger);
                    break;
                case ConsumableAnimationType.Turret:
                    SetInt(AnimatorHashes.State, (int)AnimatorState.UsingConsumable);
                    SetInt(AnimatorHashes.Skill, (int)LoopSkills.Turrell);
                    break;
                case ConsumableAnimationType.Gush:
                    SetInt(AnimatorHashes.State, (int)AnimatorState.UsingConsumable);
                    SetInt(AnimatorHashes.Skill, (int)LoopSkills.BarrageFire);
                    break;
                case ConsumableAnimationType.Boulder:
                    SetInt(AnimatorHashes.Skill, 0);
                    SetTrigger(AnimatorHashes.BoulderSkillTrigger);
                    break;
                case ConsumableAnimationType.Roll:
                    SetInt(AnimatorHashes.State, (int)AnimatorState.UsingConsumable);
                    SetInt(AnimatorHashes.Skill, (int)LoopSkills.Roll);
                    break;
                case ConsumableAnimationType.Bow:
                    SetInt(AnimatorHashes.Skill, 0);
                    SetTrigger(AnimatorHashes.BowSkillTrigger);
                    break;
                case ConsumableAnimationType.Shot:
                    SetInt(AnimatorHashes.Skill, 0);
                    SetTrigger(AnimatorHashes.ShotSkillTrigger);
                    break;
                case ConsumableAnimationType.DefenceMode:
                    SetInt(AnimatorHashes.Skill, 0);
                    SetTrigger(AnimatorHashes.DefenceModeSkillTrigger);
                    break;
            }
        }

        /// <summary>
        /// Переводит анимацию в состояние заснул
        /// </summary>
        public void SetSleepState()
        {
            SetInt(AnimatorHashes.State, (int)AnimatorState.Sleep);
        }

        /// <summary>
        ///  Включает состояние стана, ставит нулевое движение
        /// </summary>
        public void SetStunState()
        {
            // A kneeling character stays in Knee instead of switching to Stun. Either way,
            // SetMovement(0, 0) damps both directions toward 0 and sets the clip multiplier to 1.
            if (animator.GetInteger(AnimatorHashes.State) != (int)AnimatorState.Knee)
            {
                SetInt(AnimatorHashes.State, (int)AnimatorState.Stun);
            }
            SetMovement(0, 0);
        }

        /// <summary>
        /// Переводит персонажа в состояние добивания
        /// </summary>
        public void SetFinishingState()
        {
            SetInt(AnimatorHashes.State, (int)AnimatorState.Finishing);
        }

        /// <summary>
        /// Добиваем или добиваемся, в зависимости от переменной killer
        /// </summary>
        /// <param name="killer">добиваемый или добивающий</param>
        /// <param name="killerType">тип персонажа добивающего</param>
        /// <param name="killerWeapon">тип оружия добивающего</param>
        /// <param name="speed">скорость воспроизведения анимации</param>
        /// <param name="universalAnim">универсальная анимация или нет</param>
        public void PlayFinishAnim(bool killer, CharacterType killerType, FinishingAnimWeapon killerWeapon, float speed, bool universalAnim)
        {
            // Only number 80, a non-universal Uzi finish, turns on finishing IK. That flag lets
            // OnAnimatorIK keep the hand IK even while root motion is applied. FinishingSpeed and
            // the number are set before the trigger fires.
            finishingKiller = killer;
            int animNum = GetFinishingAnimNum(killerType, killerWeapon, universalAnim);
            this.finishingIKEnabled = animNum == 80;
            SetFloat(AnimatorHashes.FinishingSpeed, speed);
            SetInt(AnimatorHashes.FinishingAnimNum, animNum);
            if (killer)
            {
                SetTrigger(AnimatorHashes.FinishingKillerTrigger);
            }
            else
            {
                SetTrigger(AnimatorHashes.FinishingVictimTrigger);
            }
        }

        //нумерация анимаций добивания в Animation Controller:
        //Unique: ID = 0 + тип персонажа
        //Rifle: ID = 20
        //Pistol: ID = 40
        //Minigun: ID = 60
        //Uzi: ID = 80
        //Universal: ID = 100
        private int GetFinishingAnimNum(CharacterType killerCharacter, FinishingAnimWeapon killerWeapon, bool isUniversalAnim)
        {
            // A universal animation returns 100 before the weapon is looked at. Unique, and any
            // weapon without a case, use the character type's integer, so a type with value 3
            // gives 3. A type value of 20 or more would give the same number as a weapon entry.
            int animNum = 0;
            if (isUniversalAnim)
            {
                return 100;
            }

            switch (killerWeapon)
            {
                case FinishingAnimWeapon.Unique:
                    animNum = 0;
                    animNum += (int)killerCharacter;
                    break;
                case FinishingAnimWeapon.Pistol:
                    animNum = 40;
                    break;
                case FinishingAnimWeapon.Rifle:
                    animNum = 20;
                    break;
                case FinishingAnimWeapon.Minigun:
                    animNum = 60;
                    break;
                case FinishingAnimWeapon.Uzi:
                    animNum = 80;
                    break;
                default:
                    animNum = 0;
                    animNum += (int)killerCharacter;
                    break;
            }

            return animNum;
        }

        /// <summary>
        /// Отрисовка ИК для аватара
        /// </summary>
        private void OnAnimatorIK()
        {
            // The hand IK fades out in any of these cases: root motion is on without finishing IK,
            // a pistol moves faster than 2 in animator units, the weapon is on the back, there is
            // no weapon or dummy, or the weapon is hidden. Only the weight changes; the goal
            // position keeps its last value.
            if ((animator.applyRootMotion && finishingIKEnabled == false) ||
                 (weaponType == WeaponType.Pistol && moveSpeedRelative > pistolIKLimit)
                 || !weaponInArms || character.currentWeapon == null || character.currentWeapon.leftHandDummy == null || !character.currentWeapon.IsVisible)
            {
                ikWeight -= Time.deltaTime * 4;
                if (ikWeight < 0) ikWeight = 0f;
                animator.SetIKPositionWeight(AvatarIKGoal.LeftHand, ikWeight);
                return;
            }
            // Fades in at the same rate as the fade out. From 0 at 60 fps, the weight gains about
            // 0.067 per frame and reaches 1 after 0.25 s.
            ikWeight += Time.deltaTime * 4;
            if (ikWeight > 1) ikWeight = 1;

            // x is the world X part of the character's facing and y its world Z part. Facing +Z (x
            // 0, y 1) keeps the offset's x and zeroes its z. Facing +X keeps z and zeroes x.
            // Facing -Z flips the sign of x.
            float x = Vector3.Dot(transform.forward, Vector3.right);
            float y = Vector3.Dot(transform.forward, Vector3.forward);

            Vector3 modifiedOffset = leftHandIKOffset;
            modifiedOffset.z *= x;
            modifiedOffset.x *= y;

            var targetBonePosition = character.currentWeapon.leftHandDummy.position + modifiedOffset;
            animator.SetIKPosition(AvatarIKGoal.LeftHand, targetBonePosition);
            animator.SetIKPositionWeight(AvatarIKGoal.LeftHand, ikWeight);
        }

        private void Update()
        {
            var isWeaponActive = character.currentWeapon != null && character.currentWeapon.gameObject.activeSelf;
        }

        /// <summary>
        /// Chooses the left or right back mount from isPrimaryOnLeft. SetParent with false keeps
        /// the local values, which are then replaced by the weapon's own back offset and Euler
        /// rotation.
        /// </summary>
        private void ShowWeaponOnBack()
        {
            character.currentWeapon.transform.SetParent(character.isPrimaryOnLeft ?
                character.weaponBagOnBackLeft : character.weaponBagOnBackRight, false);
            character.currentWeapon.transform.localPosition = character.currentWeapon.backBagPositionOffset;
            character.currentWeapon.transform.localRotation = Quaternion.Euler(character.currentWeapon.backBagRotation);
            weaponInArms = false;
        }

        /// <summary>
        /// Reattaches to the hand mount with a zero local pose, so the weapon's hand grip pose
        /// comes entirely from the mount transform.
        /// </summary>
        private void ShowWeaponInHand()
        {
            character.currentWeapon.transform.SetParent(character.weapon, false);
            character.currentWeapon.transform.localPosition = Vector3.zero;
            character.currentWeapon.transform.localRotation = Quaternion.identity;
            weaponInArms = true;
        }

        /// <summary>
        /// Stages 0 to 2 play a knife hit with effect and shake, a scream, then dust and a blood
        /// decal. Any other number returns without effect. The effect manager is reached through
        /// the avatar's game manager on every call, even for numbers with no case.
        /// </summary>
        private void FinishingUniversal(int eventNum)
        {
            var em = character.avatar.avatarManager.gameManager.EffectManager;

            switch (eventNum)
            {
                case 0: //knife attack 
                    PlayHitSound(true);
                    // The hit effect is placed 0.5 units ahead of the hand mount and uses that
                    // mount's rotation.
                    em.CreateEffect("FatalityHitKnife", character.weapon.position + character.weapon.forward * 0.5f, character.weapon.rotation);
                    CameraShake.Shake(0.3f, 0.3f);
                    break;
                case 1://play scream
                    PlayDeathSound();
                    break;
                case 2://create bloody floor
                    // Dust is placed 0.2 units up and 0.3 forward of the character's root.
                    var pos = transform.position + Vector3.up * 0.2f + transform.forward * 0.3f;
                    em.CreateEffect("FatalityDustLarge", pos);
                    CreateBloodyFloor();
                    break;
                default:
                    return;
            }
        }

        /// <summary>
        /// Has only two stages: the scream and blood decal share stage 1.
        /// </summary>
        private void FinishingMinigun(int eventNum)
        {
            var em = character.avatar.avatarManager.gameManager.EffectManager;

            switch (eventNum)
            {
                case 0: //hit knife attack 
                    PlayHitSound(false);
                    var pos = character.weapon.position + character.weapon.forward * 0.5f;
                    em.CreateEffect("FatalityDustLarge", pos);
                    // Euler(Vector3.up) is a one-degree yaw, so the hit effect is almost
                    // unrotated. Unlike the dust, it takes no orientation from the weapon.
                    em.CreateEffect("FatalityHitKnife", pos, Quaternion.Euler(Vector3.up));
                    CameraShake.Shake(0.3f, 0.3f);
                    break;
                case 1://play scream
                    PlayDeathSound();
                    CreateBloodyFloor();
                    break;
                default:
                    return;
            }
        }

        /// <summary>
        /// Stage 0 puts dust 0.5 up and 0.4 forward of the root with a shake; stages 1 and 2 split
        /// the scream and the blood decal.
        /// </summary>
        private void FinishingSpine(int eventNum)
        {
            var em = character.avatar.avatarManager.gameManager.EffectManager;

            switch (eventNum)
            {
                case 0://knife attack
                    PlayHitSound(false);
                    var pos = transform.position + Vector3.up * 0.5f + transform.forward * 0.4f;
                    em.CreateEffect("FatalityDustLarge", pos);
                    CameraShake.Shake(0.3f, 0.3f);
                    break;
                case 1://play scream
                    PlayDeathSound();
                    break;
                case 2://create bloody floor
                    CreateBloodyFloor();
                    break;
                default:
                    return;
            }
        }

        /// <summary>
        /// The stage 0 hit is higher, at 1.4 up and 0.7 forward, and uses the character's rotation.
        /// Stage 2 places dust at the left back mount and adds a second shake.
        /// </summary>
        private void FinishingRunningKnot(int eventNum)
        {
            var em = character.avatar.avatarManager.gameManager.EffectManager;

            switch (eventNum)
            {
                case 0: //run knife attack 
                    PlayHitSound(false);
                    var pos = transform.position + Vector3.up * 1.4f + transform.forward * 0.7f;
                    em.CreateEffect("FatalityHitKnife", pos, character.transform.rotation);
                    CameraShake.Shake(0.3f, 0.3f);
                    break;
                case 1://play scream
                    PlayDeathSound();
                    break;
                case 2://create bloody floor and knee attack effect
                    em.CreateEffect("FatalityDustLarge", character.weaponBagOnBackLeft.position + Vector3.up * 0.2f);
                    CreateBloodyFloor();
                    CameraShake.Shake(0.3f, 0.3f);
                    break;
                default:
                    return;
            }
        }

        private void FinishingRifle(int eventNum)
        {
            var em = character.avatar.avatarManager.gameManager.EffectManager;

            switch (eventNum)
            {
                case 0: //knife attack
                    PlayHitSound(false);
                    // transform.forward is unscaled here, so the point is 1 unit ahead, 1.3 up and
                    // 0.5 to the right; both effects share it.
                    Vector3 pos = transform.position + Vector3.up * 1.3f + transform.forward + transform.right * 0.5f;
                    em.CreateEffect("FatalityDustSmall", pos, character.transform.rotation);
                    em.CreateEffect("FatalityHitKnife", pos, character.transform.rotation);
                    CameraShake.Shake(0.3f, 0.3f);
                    break;
                case 1://play scream
                    PlayDeathSound();
                    break;
                case 2://create bloody floor
                    CreateBloodyFloor();
                    break;
                default:
                    return;
            }
        }

        /// <summary>
        /// Stage 0 fires the weapon itself, playing the muzzle particle and the weapon's shot, in
        /// addition to the spawned effects.
        /// </summary>
        private void FinishingPistol(int eventNum)
        {
            var em = character.avatar.avatarManager.gameManager.EffectManager;

            switch (eventNum)
            {
                case 0: //shoot
                    PlayHitSound(false);
                    character.EmitWeaponShotParticle(false);
                    character.currentWeapon.PlayShot();

                    Vector3 pos = character.weapon.position + character.weapon.forward * 1.2f + Vector3.up * 0.3f;
                    // The yaw is the hand mount's plus 180 degrees, so the shot effect faces back
                    // toward the shooter with no pitch or roll.
                    Quaternion rot = Quaternion.Euler(new Vector3(0, character.weapon.eulerAngles.y + 180, 0));
                    em.CreateEffect("FatalityShot", pos, rot);
                    // Moving back 0.8 leaves the dust 0.4 ahead of the mount and still 0.3 up.
                    pos -= character.weapon.forward * 0.8f;
                    em.CreateEffect("FatalityDustSmall", pos, rot);
                    CameraShake.Shake(0.3f, 0.3f);
                    break;
                case 1://play scream
                    PlayDeathSound();
                    break;
                case 2://create bloody floor
                    CreateBloodyFloor();
                    break;
                default:
                    return;
            }
        }

        /// <summary>
        /// Plays the death sound in stage 0 together with the hit, so the blood decal is the only
        /// remaining stage.
        /// </summary>
        private void FinishingKnife(int eventNum)
        {
            var em = character.avatar.avatarManager.gameManager.EffectManager;

            switch (eventNum)
            {
                case 0: //hit knife attack
                    PlayHitSound(true);
                    var rotation = character.transform.rotation;
                    var position = character.transform.position + Vector3.up * 1.5f;
                    em.CreateEffect("FatalityKnife", position, rotation);
                    PlayDeathSound();
                    CameraShake.Shake(0.3f, 0.3f);
                    break;
                case 1://create bloody floor
                    CreateBloodyFloor();
                    break;
                default:
                    return;
            }
        }

        private void FinishingUzi(int eventNum)
        {
            var em = character.avatar.avatarManager.gameManager.EffectManager;

            switch (eventNum)
            {
                case 0: //first knife attack
                    PlayHitSound(false);
                    // Uses the character's center transform rather than the root. The hit effect
                    // uses the inverse of the character's rotation, while the dust keeps the
                    // rotation itself.
                    var selfDotPos = character.center.position + transform.forward * 0.5f;
                    var selfDotRot = character.transform.rotation;
                    em.CreateEffect("FatalityDustSmall", selfDotPos, selfDotRot);
                    selfDotRot = Quaternion.Inverse(selfDotRot);
                    em.CreateEffect("FatalityHitKnife", selfDotPos, selfDotRot);
                    CameraShake.Shake(0.3f, 0.3f);
                    break;
                case 1://second knife attack
                    PlayHitSound(false);
                    character.EmitWeaponShotParticle(false);
                    character.currentWeapon.PlayShot();
                    var targetDotPos = character.transform.position +
                        character.transform.forward * 1.6f + Vector3.up * 0.3f + character.transform.right * 0.4f;
                    // The second hit effect points straight up, whatever way the character faces.
                    var targetDotRot = Quaternion.LookRotation(Vector3.up);
                    em.CreateEffect("FatalityHitGun", targetDotPos, targetDotRot);
                    // A lighter 0.1 shake than the 0.3 used by every other hit stage.
                    CameraShake.Shake(0.1f, 0.3f);
                    break;
                case 2://creating bloody floor and playing scream
                    PlayDeathSound();
                    CreateBloodyFloor();
                    break;
                default:
                    return;
            }
        }

        /// <summary>
        /// Plays the dedicated audio source on the character, with no position or type selection.
        /// </summary>
        private void PlayFinishingHitCrySound()
        {
            character.finishingHitCryAudioSource.Play();
        }

        /// <summary>
        /// The local player's avatar gets a non-positional death sound; other avatars get one
        /// placed at this transform. Both are chosen by character type.
        /// </summary>
        private void PlayDeathSound()
        {
            if (character.avatar.isLocalAvatar)
            {
                character.avatar.avatarManager.gameManager.GameAudioManager.PlayLocalPlayerDeathSound(character.avatar.CharacterType);
            }
            else character.avatar.avatarManager.gameManager.GameAudioManager.PlayEnemyDeathSound(transform.position, character.avatar.CharacterType);
        }

        /// <summary>
        /// Stays silent when the avatar has no CanFinishEnemy opponent. The sound name is the
        /// suffix followed by that opponent's character type name, for example "KnifeCharacter"
        /// plus the type name. It plays at the opponent's position.
        /// </summary>
        private void PlayHitSound(bool knife)
        {
            var conroller = character.avatar.CanFinishEnemy;
            if (conroller == null)
            {
                return;
            }

            string suffix = knife ? "KnifeCharacter" : "Character";

            character.avatar.avatarManager.gameManager.GameAudioManager.PlayHitSound(suffix + conroller.CharacterType.ToString(), conroller.character.transform.position, true);
        }

        private void CreateBloodyFloor()
        {
            // Takes x and z from the left back mount but fixes the world height at 0.2, whatever
            // height the character stands at.
            var pos = character.weaponBagOnBackLeft.position;
            pos.y = 0.2f;
            character.avatar.avatarManager.gameManager.EffectManager.CreateEffect("FatalityBloodyFloor", pos);
        }

        #region Wrappers

        /// <summary>
        /// Each wrapper follows one pattern: write directly when the animator and the GameObject
        /// are both on; otherwise switch both on, write, and restore the saved flags. This keeps
        /// parameter values from being lost while the character is hidden or disabled.
        /// </summary>
        private void SetBool(int id, bool value)
        {
            bool enabled, gameObjectActive;

            if (CheckAnimatorReady(out enabled, out gameObjectActive))
            {
                animator.SetBool(id, value);
                return;
            }

            // The GameObject is activated before the animator is enabled, and both are restored
            // afterwards. Toggling activity runs OnEnable and OnDisable on the object's components
            // each time.
            gameObject.SetActive(true);
            animator.enabled = true;

            animator.SetBool(id, value);

            gameObject.SetActive(gameObjectActive);
            animator.enabled = enabled;
        }

        private void SetInt(int id, int value)
        {
            bool enabled, gameObjectActive;

            if (CheckAnimatorReady(out enabled, out gameObjectActive))
            {
                animator.SetInteger(id, value);
                return;
            }

            gameObject.SetActive(true);
            animator.enabled = true;

            animator.SetInteger(id, value);

            gameObject.SetActive(gameObjectActive);
            animator.enabled = enabled;
        }

        /// <summary>
        /// Same pattern for the damped float write. The damping still uses the delta passed in by
        /// the caller.
        /// </summary>
        private void SetFloat(int id, float value, float dampTime, float deltaTime)
        {
            bool enabled, gameObjectActive;

            if (CheckAnimatorReady(out enabled, out gameObjectActive))
            {
                animator.SetFloat(id, value, dampTime, deltaTime);
                return;
            }

            gameObject.SetActive(true);
            animator.enabled = true;

            animator.SetFloat(id, value, dampTime, deltaTime);

            gameObject.SetActive(gameObjectActive);
            animator.enabled = enabled;
        }

        private void SetFloat(int id, float value)
        {
            bool enabled, gameObjectActive;

            if (CheckAnimatorReady(out enabled, out gameObjectActive))
            {
                animator.SetFloat(id, value);
                return;
            }

            gameObject.SetActive(true);
            animator.enabled = true;

            animator.SetFloat(id, value);

            gameObject.SetActive(gameObjectActive);
            animator.enabled = enabled;
        }

        private void SetTrigger(int id)
        {
            bool enabled, gameObjectActive;

            if (CheckAnimatorReady(out enabled, out gameObjectActive))
            {
                animator.SetTrigger(id);
                return;
            }

            gameObject.SetActive(true);
            animator.enabled = true;

            animator.SetTrigger(id);

            gameObject.SetActive(gameObjectActive);
            animator.enabled = enabled;
        }

        /// <summary>
        /// Returns the current flags through the out parameters so the caller can restore them.
        /// activeSelf ignores parent objects, so an object under an inactive parent still counts as
        /// ready.
        /// </summary>
        private bool CheckAnimatorReady(out bool enabled, out bool gameObjActive)
        {
            enabled = animator.enabled;
            gameObjActive = gameObject.activeSelf;

            return enabled && gameObjActive;
        }

        #endregion
    }
}
