/*
 * Drives a menu character's Animator from pose requests. Inspection and Preparation are mutually
 * exclusive bools. Unlocked starts a purchase sequence that replays effect objects, and Update
 * then fades a global grayscale shader value from 1 to 0 over purchaseEffectLength seconds. The
 * Unlocked property sets that same global value directly, 0 when unlocked and 1 when locked.
 * OnAnimatorIK keeps the left hand on the weapon's leftHandDummy on every IK pass.
 */
using System;
using Client.MonoBehaviours;
using UnityEngine;
using Client.Game;
using Client.Game.Weapons;
using Debug = UnityEngine.Debug;

namespace Client.MainMenu
{
    internal class CharacterAnimatorFacadeUI : MonoBehaviour
    {
        [SerializeField]
        private Animator animator;
        [SerializeField]
        private Weapon weapon;
        [SerializeField]
        private float purchaseEffectLength = 1.5f;
        [SerializeField]
        private GameObject[] purchaseEffectObjects;

        private Animator weaponAnimator;

        /// <summary>
        /// Starts at MaxValue so Update skips the fade until PlayUnlockState resets it to zero.
        /// </summary>
        private float purchaseEffectTime = Single.MaxValue;

        private bool unlocked;
        public bool Unlocked
        {
            get { return unlocked; }
            set
            {
                unlocked = value;
                // Shader.SetGlobalFloat changes the value for every material that reads
                // _characterGrayscalePercentage, not only this character.
                Shader.SetGlobalFloat("_characterGrayscalePercentage", value ? 0 : 1);
            }
        }

        public void PlayPoseAnim(AnimationPose pose)
        {
            switch (pose)
            {
                case AnimationPose.Inspection:
                    animator.SetBool(AnimatorHashes.InspectionPoseUI, true);
                    animator.SetBool(AnimatorHashes.PreparationPoseUI, false);
                    break;
                case AnimationPose.Preparation:
                    animator.SetBool(AnimatorHashes.PreparationPoseUI, true);
                    animator.SetBool(AnimatorHashes.InspectionPoseUI, false);
                    break;
                case AnimationPose.Unlocked:
                    PlayUnlockState();
                    break;
            }
        }

        private void Awake()
        {
            weaponAnimator = weapon.GetComponent<Animator>();
        }

        private void OnAnimatorIK()
        {
            animator.SetIKPosition(AvatarIKGoal.LeftHand, weapon.leftHandDummy.position);
            animator.SetIKPositionWeight(AvatarIKGoal.LeftHand, 1);
            animator.SetIKRotation(AvatarIKGoal.LeftHand, weapon.leftHandDummy.rotation);
            animator.SetIKRotationWeight(AvatarIKGoal.LeftHand, 1);
        }

        private void WeaponActionState(int state)
        {
            // Any nonzero state sets the weapon animator's ActionState to true; zero sets it to
            // false.
            weaponAnimator?.SetBool("ActionState", state != 0);
        }

        private void PlayUnlockState()
        {
            animator.SetBool(AnimatorHashes.UnlockedPoseUI, true);
            animator.SetBool(AnimatorHashes.InspectionPoseUI, false);
            animator.SetBool(AnimatorHashes.PreparationPoseUI, false);
            foreach (var effect in purchaseEffectObjects)
            {
                // Deactivating first makes SetActive(true) a real re-activation even when the
                // effect is still on from an earlier unlock.
                if (effect.activeSelf)
                    effect.SetActive(false);
                effect.SetActive(true);
            }

            purchaseEffectTime = 0;
        }

        private void Update()
        {
            if (purchaseEffectTime > purchaseEffectLength)
                return;

            purchaseEffectTime += Time.deltaTime;
            // With a length of 1.5, the value is 1 - 0.75/1.5 = 0.5 after 0.75 s and reaches 0
            // (full color) at 1.5 s.
            Shader.SetGlobalFloat("_characterGrayscalePercentage", 1 - purchaseEffectTime/purchaseEffectLength);
            if (purchaseEffectTime >= purchaseEffectLength)
            {
                // When the fade finishes, the effects are turned off and UnlockedPoseUI is
                // cleared; once the time passes the length, the early return at the top stops
                // further fading.
                foreach (var effect in purchaseEffectObjects)
                {
                    effect.SetActive(false);
                    animator.SetBool(AnimatorHashes.UnlockedPoseUI, false);
                }
            }
        }
    }
}
