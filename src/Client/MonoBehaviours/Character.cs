/*
 * Drives the visual and audio side of a character model: at startup it caches its renderer,
 * creates an effect anchor and finds its bounding sphere, then each frame keeps that anchor
 * between the character and the main camera. Footstep, shot and named-effect calls become particle
 * emissions and sounds. Shot and named effects reach the EffectManager through
 * avatar.avatarManager.gameManager, so avatar must be set first. Footstep dust instead uses the
 * EffectManager property and does nothing until that property is assigned.
 */
using Client.Game;
using Client.Game.Weapons;
using UnityEngine;

namespace Client.MonoBehaviours
{
    public class Character : MonoBehaviour
    {
        public Transform rightFoot;
        public Transform leftFoot;
        public Transform head;
        public Transform weapon;

        [HideInInspector]
        public Weapon currentWeapon;
        [HideInInspector]
        public Weapon secondaryWeapon;

        public Transform center;
        public Transform weaponBagOnBackLeft;
        public Transform weaponBagOnBackRight;
        public Transform dronePlace;

        internal AvatarController avatar;
        internal SkinnedMeshRenderer skinnedMeshRenderer;
        internal Material[] materials;
        private float lastDustR;
        private float lastDustL;
        [HideInInspector] internal bool isPrimaryOnLeft = true;
        public int maxHealth = 100;

        public AudioSource changeWeaponAudioSource;
        public AudioSource leftStepSound;
        public AudioSource rightStepSound;
        public AudioSource useConsumableAudioSource;
        public AudioSource finishingHitCryAudioSource;
        public Transform effectTransform;
        private Transform cameraTransform;

        public GameObject boundingSphere;

        public bool IsVisibleForCameras
        {
            get { return skinnedMeshRenderer.isVisible; }
        }

        internal EffectManager EffectManager { get; set; }

        private void Awake()
        {
            // Needs at least two children, the second carrying the SkinnedMeshRenderer; the
            // materials array is read once here and kept.
            skinnedMeshRenderer = this.transform.GetChild(1).GetComponent<SkinnedMeshRenderer>();
            this.materials = this.skinnedMeshRenderer.materials;

            // The anchor is a new child of center, so it moves with the character; Update
            // repositions it every frame.
            GameObject effect = new GameObject("effect");
            effectTransform = effect.transform;
            effectTransform.SetParent(this.center);
            // Camera.main must exist when Awake runs, and a child named BoundingSphere must exist,
            // or Find returns null and reading gameObject throws.
            this.cameraTransform = Camera.main.transform;
            boundingSphere = transform.Find("BoundingSphere").gameObject;
        }

        public Weapon WeaponOnBackLeft
        {
            // Searches anywhere under the bag, so it gives null for an empty bag and the first
            // weapon found if there are several.
            get { return this.weaponBagOnBackLeft.GetComponentInChildren<Weapon>(); }
        }

        public Weapon WeaponOnBackRight
        {
            get { return this.weaponBagOnBackRight.GetComponentInChildren<Weapon>(); }
        }


        void Update()
        {
            // Puts the anchor 2 units from center toward the camera; with center at the origin and
            // the camera at (0,0,10) it lands at (0,0,2).
            effectTransform.position = center.position + (cameraTransform.position - center.position).normalized * 2;
        }

        void ShowWeapon()
        {
            if (avatar.Visible && avatar.consumableObject != null)
            {
                avatar.consumableObject.SetActive(true);
            }
        }

        public void EmitWeaponShotParticle(bool gushLeftShot = false)
        {

            if (currentWeapon == null || currentWeapon.bulletSpawn == null)
            {
                return;
            }

            EffectManager effectManagerMy = avatar.avatarManager.gameManager.EffectManager;
            Vector3 pos = currentWeapon.bulletSpawn.position;
            Quaternion spawnRotation = currentWeapon.bulletSpawn.rotation;
            // A weapon with a second muzzle fires from bulletSpawn2 unless gushLeftShot is true,
            // which keeps the first muzzle.
            if (currentWeapon.bulletSpawn2 != null && !gushLeftShot)
            {
                pos = currentWeapon.bulletSpawn2.position;
                spawnRotation = currentWeapon.bulletSpawn2.rotation;
            }

            effectManagerMy.Emit(currentWeapon.muzzleEffect, pos, spawnRotation, 1);
            // The shell effect always uses shellSpawn, so any weapon that has a bulletSpawn also
            // needs a shellSpawn.
            effectManagerMy.Emit(currentWeapon.shellEffect, currentWeapon.shellSpawn.position, currentWeapon.shellSpawn.rotation, 1);
        }

        private void dust_r()
        {
            if (EffectManager == null)
            {
                return;
            }

            // Skipped when the previous call came less than 0.01 s earlier; because the timestamp
            // updates on every call, calls at 1.000 s and 1.005 s emit only once.
            if (Time.time - lastDustR > 0.01f)
            {
                // Emits 3 dust particles at the foot with a fixed rotation of 90 degrees about the
                // X axis.
                EffectManager.Emit(EffectManager.EffectType.Dust, rightFoot.position, new Quaternion(0.70710677f, 0f, 0f, 0.70710677f), 3);
                leftStepSound.Play();
            }
            lastDustR = Time.time;
        }

        private void dust_l()
        {
            if (EffectManager == null)
            {
                return;
            }

            if (Time.time - lastDustL > 0.01f)
            {
                EffectManager.Emit(EffectManager.EffectType.Dust, leftFoot.position, new Quaternion(0.70710677f, 0f, 0f, 0.70710677f), 3);
                rightStepSound.Play();
            }
            lastDustL = Time.time;
        }

        void MeleeHit()
        {
            avatar.ProcessMeleeHit();
        }

        void ConsumableAnimationComplete()
        {
        }

        private void VisualEffect(string effectName)
        {
            if (avatar.Visible)
            {
                EffectManager effectManager = avatar.avatarManager.gameManager.EffectManager;
                // Berserk and DefenceMode attach to effectTransform and follow the character; the
                // other effects are placed once, at transform.localPosition plus a fixed offset.
                if (effectName == "Berserk" || effectName == "DefenceMode")
                {
                    effectManager.CreateEffect(effectName, effectTransform);
                }
                else if (effectName == "Boulder")
                {
                    // Offset 0.8 forward and 0.5 to the right of the character.
                    effectManager.CreateEffect(effectName, transform.localPosition + transform.forward * 0.8f + transform.right * 0.5f, transform.rotation);
                }
                else if (effectName == "Snipe_shot")
                {
                    // Offset 1 forward and 1.6 up.
                    effectManager.CreateEffect(effectName, transform.localPosition + transform.forward * 1 + Vector3.up * 1.6f, transform.rotation);
                }
                else
                {
                    effectManager.CreateEffect(effectName, transform.localPosition, transform.rotation);
                }
            }
        }
    }
}
