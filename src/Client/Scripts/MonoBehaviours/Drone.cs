/*
 * Drives a drone that follows its owner's character and shoots at targets. While active it hovers
 * ahead of and above the owner. Each frame it calls Shoot, whose result decides whether it turns
 * toward the target or matches the owner's rotation, and which light is lit. While inactive it
 * eases back onto the owner's dronePlace over about one second. Weapon attributes are built lazily
 * from the item in the owner's Drone equipment slot. Damage is worked out only on the client whose
 * local avatar shares the owner's peerId.
 */
namespace Client.MonoBehaviours
{
	using UnityEngine;
	using Game;
	using Game.Attributes;
	using Game.Items;

	public class Drone : MonoBehaviour
	{
		/// <summary>
		/// Update does nothing until this is set.
		/// </summary>
		public Character owner;
		public Vector3 target;

		private AudioSource flyingAudioSource;
		private AudioSource shotAudioSource;

		/// <summary>
		/// Used as a per-second lerp weight. At 60 fps each frame closes about 1.7/60, or roughly
		/// 2.8%, of the remaining gap to the destination.
		/// </summary>
		private const float moveSpeed = 1.7f;
		private const float rotationSpeed = 4f;
		private const float moveRotationFactor = 22f;
		private const float moveRotationOffset = 75f;

		private bool isDroneActive = false;
		public bool IsDroneActive
		{
			get { return isDroneActive; }
			// Only a real change starts or stops the flying loop. Update assigns false on every
			// frame the owner is dead, and this check keeps that from touching the sound again.
			set
			{
				if (isDroneActive != value)
				{
					isDroneActive = value;
                    
                    if (isDroneActive)
                    {
						flyingAudioSource.Play();
                    }
                    else
                    {
                        flyingAudioSource.Stop();
                    }
				}
			}
		}

		/// <summary>
		/// Reset to 1 on every active frame. After deactivation it counts down to 0, and 1 - timer
		/// becomes the lerp weight toward dronePlace, so after one second the drone snaps exactly
		/// onto it.
		/// </summary>
		private float returnToBaseTimer = 0f;
		private const float ReturnToBaseTime = 1f;

		private AttributesContainer attributes;
		/// <summary>
		/// Time.time before which Shoot only aims and does not fire.
		/// </summary>
		private float nextShotTime = 0f;
		/// <summary>
		/// Last direction to a target in range. Update uses it for the firing rotation, and Shoot
		/// uses it for the muzzle flash and bullet.
		/// </summary>
		private Vector3 lookRotation = Vector3.zero;
		private Vector3 idleOffset = new Vector3(0, 3f, 0.0f);

		private GameObject greenLight, redLight;


		/// <summary>
		/// Needs children named Red_Light and Green_Light and at least two AudioSources. In
		/// component order, the first is the flight loop and the second is the shot sound.
		/// </summary>
		private void Awake()
		{
			redLight = transform.Find("Red_Light").gameObject;
			greenLight = transform.Find("Green_Light").gameObject;
			redLight.SetActive(false);
			greenLight.SetActive(false);

			var audioSources = GetComponents<AudioSource>();

			flyingAudioSource = audioSources[0];
			shotAudioSource = audioSources[1];

			renderers = GetComponentsInChildren<Renderer>();
		}

		/// <summary>
		/// Stays -1 until the first Update that has an owner. After that it holds the drone item's
		/// id, which is also passed to CheckHitAvatar.
		/// </summary>
		int itemId = -1;
		void Update()
		{
            if (owner == null)
            {
    			return;
            }

			// Runs once, because attributes is non-null afterward. Equipment changes made later
			// are not picked up here.
			if (attributes == null)
			{
                itemId = owner.avatar.Equipment.PeekItem(EquipmentSlotType.Drone);
				attributes = new AttributesContainer();
				var data = Settings.Instance.itemSettings.Items[itemId].data;
				attributes.AddModifiers(data);
			}

			if (owner.avatar.CurrentState == AvatarController.State.Dead)
			{
				IsDroneActive = false;
			}

			// Update shooting settings.
			var shooted = false;

			if (isDroneActive)
			{
				shooted = Shoot();
                // A drone that is firing stays visible even when the owner's avatar is hidden.
                SetDroneVisible(shooted || owner.avatar.Visible);
			}

			// Update activity.
			if(IsDroneActive)
			{
				var pos = transform.localPosition;
				// For example, an owner at the origin facing +z gives a destination of (0, 3, 2).
				var destination = owner.transform.localPosition + idleOffset + owner.transform.forward * 2.0f;

				returnToBaseTimer = ReturnToBaseTime;

				// Update moving.
				transform.localPosition = Vector3.Lerp(pos, destination, moveSpeed * Time.deltaTime);

				// Update rotating.
				if(shooted)
				{
					// Turns toward the target at twice the idle rate.
					transform.localRotation = Quaternion.Lerp(transform.localRotation, Quaternion.LookRotation(lookRotation), rotationSpeed * 2.0f * Time.deltaTime);
				}
				else
				{
					transform.localRotation = Quaternion.Lerp(transform.localRotation, owner.transform.localRotation, rotationSpeed * Time.deltaTime);
				}

				// Fades the flight volume toward full at a rate of 4 per second. The inactive
				// branch fades it toward silence at the same rate.
				flyingAudioSource.volume = Mathf.Lerp(flyingAudioSource.volume, 1f, Time.deltaTime * 4f);
			}
			else
			{
				SetDroneVisible(owner.avatar.Visible);

				returnToBaseTimer = Mathf.Max(returnToBaseTimer - Time.deltaTime, 0f);

				// Works in world space, while the active branch moves in local space.
				transform.position = Vector3.Lerp(transform.position, owner.dronePlace.position, 1.0f - returnToBaseTimer);
				transform.rotation = Quaternion.Lerp(transform.rotation, owner.dronePlace.rotation, 1.0f - returnToBaseTimer); 

				flyingAudioSource.volume = Mathf.Lerp(flyingAudioSource.volume, 0f, Time.deltaTime * 4f);
			}

			// Red means a target is in range, green means active with no target, and both lights
			// are off while inactive or hidden.
			redLight.SetActive(isDroneActive && shooted && isDroneVisible);
			greenLight.SetActive(isDroneActive && !shooted && isDroneVisible);
		}

		private Renderer[] renderers;
		private bool isDroneVisible = true;

		/// <summary>
		/// Renderers are touched only when the state actually changes.
		/// </summary>
		private void SetDroneVisible(bool visible)
		{
			if (isDroneVisible != visible)
			{
				isDroneVisible = visible;

				foreach (var r in renderers)
				{
					r.enabled = isDroneVisible;
				}
			}
		}

		/// <summary>
		/// Returns false when there is no target or it is beyond WeaponRange. Returns true whenever
		/// a target is in range, even during cooldown, so Update keeps aiming. When it fires, it
		/// plays the sound and effects, applies spread, raycasts, and schedules the next shot.
		/// </summary>
		bool Shoot()
		{
			var gameManager = owner.avatar.avatarManager.gameManager;

			Vector3 lookRotation, pickedTarget;
			if (!gameManager.inputManager.BestTargetWithoutCam(transform.position, owner.avatar.id, out lookRotation, out pickedTarget))
			{
				return false;
			}

			var range = attributes.GetCalculatedValue(AttributeType.WeaponRange);

			if (Vector3.Distance(transform.position, pickedTarget) > range)
			{
				return false;
			}

			this.lookRotation = lookRotation;

			if (nextShotTime > Time.time)
			{
				return true;
			}

			// This is the drone's own transform, not owner.dronePlace.
			var dronePlace = transform;

			shotAudioSource.Play();

			// setup shot fx
			EffectManager em = gameManager.EffectManager;



			// local render muzzleflash
			Vector3 muzzleflashPosition = dronePlace.position;
			Quaternion muzzleflashRotation = Quaternion.LookRotation(this.lookRotation);
			// Effects are emitted only while the drone's GameObject is active.
			if (transform.gameObject.activeSelf)
			{
				em.Emit("Weapons/Pistol/Muzzleflash", muzzleflashPosition, muzzleflashRotation);
				em.Emit("Weapons/Pistol/Empty_Bullet", muzzleflashPosition, Quaternion.LookRotation(transform.right));
			}

			// hit
			Vector3 __camPos = dronePlace.position;

			float weaponSpread = attributes.GetCalculatedValue(AttributeType.WeaponSpread);
			Vector3 bulletLookRotation = lookRotation.normalized;

			// Spread is applied to the normalized look direction.
			bulletLookRotation = AvatarController.CalculateBulletDirection(bulletLookRotation, weaponSpread);	

			Vector3 __impactPoint;

			// Raytrace directly against avatar spheres.  System is normal.
			RaycastHit hit;
			GameObject avatarObject;
			// we have to use avatar object as exception , because ray origin may fly through local's character collider.
			if (gameManager.AvatarManager.RaycastAvatarSphere(__camPos - bulletLookRotation * 1.5f, bulletLookRotation, out hit, out avatarObject, range))
			{
				__impactPoint = hit.point;
				Vector3 __hitPoint = hit.point;
				Quaternion __hitRot = Quaternion.LookRotation(hit.normal);

				// Without a local avatar, nothing is done with a hit, but the trace is still
				// drawn.
				if(gameManager.AvatarManager.LocalAvatar != null)
				{
					// process damage centralized for host
					if (owner.avatar.peerId == gameManager.AvatarManager.LocalAvatar.peerId)
					{
						float bulletDamage = attributes.GetCalculatedValue(AttributeType.WeaponBulletDamage);

						// Chance and modifier are percentages. A chance of 25 gives a critical on
						// about a quarter of shots, and a modifier of 150 multiplies damage by
						// 1.5.
						bool criticalHit = attributes.GetCalculatedValue(AttributeType.CriticalDamageChance) * 0.01f >= Random.value;
						if (criticalHit)
						{
							bulletDamage *= (float)attributes.GetCalculatedValue(AttributeType.CriticalDamageModifier) * 0.01f;
						}

						AvatarController avatarController;
						// May adjust bulletDamage through ref before the label is computed.
						if (gameManager.AvatarManager.CheckHitAvatar(avatarObject, owner.avatar.id, itemId, ref bulletDamage, false, out avatarController, false))
						{
							em.EmitFromPool("Meat", __hitPoint, __hitRot);

							// Example: damage 100 and ArmorPiercing 30 send 30 straight to HP and
							// 70 against armor. With armor 50, the excess 20 is added, so the
							// label shows 50.
							var armorPiercing = attributes.GetCalculatedValue(AttributeType.ArmorPiercing) * 0.01f;

							var hpDamagePiercing = bulletDamage * armorPiercing;
							var armorDamage = bulletDamage - hpDamagePiercing;

							int armor = avatarController.Armor;
							if (armorDamage > armor)
							{
								hpDamagePiercing += armorDamage - armor;
							}

							if (owner.avatar.peerId == gameManager.AvatarManager.LocalAvatar.peerId)
							{
								em.CreateDamageLabel(gameManager.AvatarManager.LocalAvatar.character.transform.position, __hitPoint, (int)hpDamagePiercing, criticalHit);
							}

							gameManager.GameAudioManager.PlayHitSound("Character" + avatarController.CharacterType, hit.point, false);
						}
						else
						{
							// For non-avatar hits, vehicles are tried first, then mines, and
							// otherwise the surface material picks the pooled effect. Damage is
							// truncated to int.
							var physicsMaterial = hit.collider.sharedMaterial;
							gameManager.GameAudioManager.PlayHitSound((physicsMaterial == null) ? null : physicsMaterial.name, hit.point, false);

							if (gameManager.VehicleManager.ProcessVehicleHit(hit.collider.gameObject, gameManager.AvatarManager.LocalAvatarId, (int)bulletDamage))
							{
								em.Emit(EffectManager.EffectType.Dust, __hitPoint, __hitRot, 4);
								em.Emit(EffectManager.EffectType.Concrete, __hitPoint, __hitRot, 5);
							}
							else if (gameManager.mineManager.ProcessHit(hit.collider.gameObject, gameManager.AvatarManager.LocalAvatarId, (int)bulletDamage))
							{
								em.Emit(EffectManager.EffectType.Dust, __hitPoint, __hitRot, 4);
								em.Emit(EffectManager.EffectType.Concrete, __hitPoint, __hitRot, 5);
							}
							else
							{
								if (physicsMaterial != null)
								{
									em.EmitFromPool(physicsMaterial.name, hit.point, __hitRot);
								}
								else
								{
									em.Emit(EffectManager.EffectType.Dust, __hitPoint, __hitRot, 4);
									em.Emit(EffectManager.EffectType.Concrete, __hitPoint, __hitRot, 5);
								}
							}
						}
					}					
				}				
			}
			else
			{
				// On a miss, the trace runs 40 units along the bullet direction.
				__impactPoint = __camPos + bulletLookRotation * 40f;
			}

			float distance = hit.distance;

			if (transform.gameObject.activeSelf)
			{
				em.Emit("Weapons/Pistol/Trace", __camPos, __impactPoint, 1, distance);
			}

			// Fire rate is per minute, so 120 gives 0.5 seconds between shots.
			nextShotTime = Time.time + 60f / attributes.GetCalculatedValue(AttributeType.WeaponFireRate);
			return true;
		}
	}
}
