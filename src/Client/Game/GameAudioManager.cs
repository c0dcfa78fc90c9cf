/*
 * Loads AudioSource prefabs from Resources into pooled instances at construction, then plays them
 * on request for hits, character deaths, heals, vehicle explosions, item pickups and UI cues.
 * Sounds that can overlap rotate through small fixed pools, so a new one can start while earlier
 * copies are still playing. Update must run every frame: it reads zoneInfo to start or stop a
 * looping zone sound and to set its volume from the local avatar's position. The win and lose cues
 * create a new object on every call instead of using a pool.
 */
using System.Collections.Generic;
using Client.Game.Zone;
using Client.MonoBehaviours;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Client.Game {
	internal class GameAudioManager {
		/// <summary>
		/// Pool sizes set how many copies of one sound can play at once.
		/// </summary>
		const int HitSoundsPoolSize = 3;
		const int EnemyDeathPoolSize = 4;
		const int VehicleExplosionPoolSize = 2;

		readonly GameManager gameManager;

		/// <summary>
		/// Keys are "Brick", "KnifeBrick", "BowHit", and "Character" or "KnifeCharacter" followed
		/// by each CharacterType name; each array holds HitSoundsPoolSize sources.
		/// </summary>
		readonly Dictionary<string, AudioSource[]> hitSources = new Dictionary<string, AudioSource[]>();

		/// <summary>
		/// The same array as the "Brick" entry; PlayHitSound falls back to it when the name is null
		/// or unknown.
		/// </summary>
		readonly AudioSource[] defaultHitAudioSources;
		readonly Dictionary<CharacterType, AudioSource> localPlayerDeathAudioSources;
		readonly Dictionary<CharacterType, AudioSource[]> enemyDeathAudioSources;
		readonly Dictionary<CharacterType, AudioSource> healAudioSources;
		readonly AudioSource[] vehicleExplosionAudioSources;
		readonly AudioSource itemPickupAudioSource;

		internal readonly AudioSource notificationAudioSource;
		internal readonly AudioSource newZoneAudioSource;
		internal readonly AudioSource zoneMoveStartAudioSource;

		readonly AudioSource zoneLoopAudioSource;

		/// <summary>
		/// Shared by all hit names, so throttling in PlayHitSound is global rather than per sound.
		/// </summary>
		float lastPlayTime;
		/// <summary>
		/// One index cycles across every hit pool; each pool has the same size, so the index always
		/// stays in range.
		/// </summary>
		int lastHitSoundIndex;
		int lastEnemyDeathSoundIndex;
		int lastVehicleExplosionIndex;

		internal ZoneInfo zoneInfo;

		internal GameAudioManager(GameManager gameManager) {
			this.gameManager = gameManager;

			AudioSource[] audioSources = new AudioSource[HitSoundsPoolSize];
			for (int i = 0; i < HitSoundsPoolSize; i++) {
				// The prefab suffix runs from 1 to the pool size, for example Brick1, Brick2,
				// Brick3.
				audioSources[i] = Object.Instantiate(Resources.Load<GameObject>("Prefabs/Audio/Game/Environment/Hits/Brick" + (i + 1))).GetComponent<AudioSource>();
			}

			hitSources.Add("Brick", audioSources);
			defaultHitAudioSources = audioSources;

			var allCharacterTypes = System.Enum.GetValues(typeof(CharacterType));

			foreach (CharacterType characterType in allCharacterTypes) {
				audioSources = new AudioSource[HitSoundsPoolSize];
				for (int i = 0; i < HitSoundsPoolSize; i++) {
					// For a type named X this loads Characters/X/Character1..3 and stores them
					// under the key "CharacterX".
					audioSources[i] = Object.Instantiate(Resources.Load<GameObject>(string.Format("Prefabs/Audio/Game/Environment/Hits/Characters/{0}/Character", characterType) + (i + 1))).GetComponent<AudioSource>();
				}
				hitSources.Add("Character" + characterType, audioSources);
			}

			foreach (CharacterType characterType in allCharacterTypes) {
				audioSources = new AudioSource[HitSoundsPoolSize];
				for (int i = 0; i < HitSoundsPoolSize; i++) {
					audioSources[i] = Object.Instantiate(Resources.Load<GameObject>(string.Format("Prefabs/Audio/Game/Environment/Hits/Characters/{0}/KnifeCharacter", characterType) + (i + 1))).GetComponent<AudioSource>();
				}
				hitSources.Add("KnifeCharacter" + characterType, audioSources);
			}

			audioSources = new AudioSource[HitSoundsPoolSize];
			for (int i = 0; i < HitSoundsPoolSize; i++) {
				audioSources[i] = Object.Instantiate(Resources.Load<GameObject>("Prefabs/Audio/Game/Environment/Hits/KnifeBrick" + (i + 1))).GetComponent<AudioSource>();
			}
			hitSources.Add("KnifeBrick", audioSources);

			audioSources = new AudioSource[HitSoundsPoolSize];
			for (int i = 0; i < HitSoundsPoolSize; i++) {
				audioSources[i] = Object.Instantiate(Resources.Load<GameObject>("Prefabs/Audio/Game/Environment/Hits/BowHit" + (i + 1))).GetComponent<AudioSource>();
			}
			hitSources.Add("BowHit", audioSources);

			enemyDeathAudioSources = new Dictionary<CharacterType, AudioSource[]>(allCharacterTypes.Length);
			localPlayerDeathAudioSources = new Dictionary<CharacterType, AudioSource>(allCharacterTypes.Length);
			foreach (CharacterType characterType in allCharacterTypes) {
				AudioSource[] sources = new AudioSource[EnemyDeathPoolSize];
				// One prefab per type is loaded once and instantiated four times.
				GameObject prefab = Resources.Load<GameObject>("Prefabs/Audio/Game/Character/EnemyDeath/" + characterType);
				for (int i = 0; i < EnemyDeathPoolSize; i++) {
					sources[i] = Object.Instantiate(prefab).GetComponent<AudioSource>();
				}

				enemyDeathAudioSources.Add(characterType, sources);

				// Only one source per type, and its position is never set, so it plays wherever
				// the prefab places it.
				localPlayerDeathAudioSources.Add(characterType,
												 Object.Instantiate(Resources.Load<GameObject>(
													 "Prefabs/Audio/Game/Character/LocalDeath/" + characterType))
													 .GetComponent<AudioSource>());
			}

			vehicleExplosionAudioSources = new AudioSource[VehicleExplosionPoolSize];
			GameObject explosionPrefab = Resources.Load<GameObject>("Prefabs/Audio/Game/Vehicle/Explosion");
			for (int i = 0; i < VehicleExplosionPoolSize; i++) {
				vehicleExplosionAudioSources[i] = Object.Instantiate(explosionPrefab).GetComponent<AudioSource>();
			}

			healAudioSources = new Dictionary<CharacterType, AudioSource>();
			foreach (CharacterType characterType in allCharacterTypes) {
				healAudioSources.Add(characterType,
									 Object.Instantiate(Resources.Load<GameObject>("Prefabs/Audio/Game/Character/Heal" + characterType))
										 .GetComponent<AudioSource>());
			}

			itemPickupAudioSource = Object.Instantiate(Resources.Load<GameObject>("Prefabs/Audio/Game/Character/ItemPickup"))
										  .GetComponent<AudioSource>();

			notificationAudioSource = Object.Instantiate(Resources.Load<GameObject>("Prefabs/Audio/Game/UI/Notification"))
											.GetComponent<AudioSource>();

			newZoneAudioSource = Object.Instantiate(Resources.Load<GameObject>("Prefabs/Audio/Game/UI/NewZone"))
										.GetComponent<AudioSource>();

			zoneMoveStartAudioSource = Object.Instantiate(Resources.Load<GameObject>("Prefabs/Audio/Game/UI/ZoneMoveStart"))
											  .GetComponent<AudioSource>();

			zoneLoopAudioSource = Object.Instantiate(Resources.Load<GameObject>("Prefabs/Audio/Game/Environment/ZoneLoop"))
										.GetComponent<AudioSource>();
		}

		internal void Update() {
			// Any zone state other than BlueRedDynamic silences the loop; without a local avatar
			// the loop keeps its current state.
			if (zoneInfo.state != ZoneState.BlueRedDynamic) {
				zoneLoopAudioSource.Stop();
			} else {
				var localAvatar = gameManager.AvatarManager.LocalAvatar;
				if (localAvatar != null) {
					if (!zoneLoopAudioSource.isPlaying) {
						zoneLoopAudioSource.Play();
					}

					// World.left and World.bottom act as the origin of zone coordinates, and the
					// avatar's x and z become the 2D position compared with the zone.
					Vector3 mapCenter = new Vector3(gameManager.World.left, 0, gameManager.World.bottom);
					Vector2 relPos = new Vector2(localAvatar.character.transform.position.x - mapCenter.x, localAvatar.character.transform.position.z - mapCenter.z);
					// Distance to the zone center minus the radius is positive outside the zone
					// and negative inside it.
					float outterDstAbs = Mathf.Sqrt(zoneInfo.curZone.center.SqrDistance(relPos)) - zoneInfo.curZone.radius;
					// Standing outside or on the edge counts as 0, which gives full volume.
					if (outterDstAbs >= 0) {
						outterDstAbs = 0;
					}
					// Volume fades with depth inside the zone: 30 units inside gives -30, so the
					// volume is 1 - 30/100 = 0.7.
					zoneLoopAudioSource.volume = Mathf.Min(1, 1 - outterDstAbs * -1 / 100);
				}
			}
		}

		internal void PlayHitSound(string hitName, Vector3 position, bool ignoreInterruption = false) {
			// A call within 0.3 s of the last accepted one is dropped. Dropped calls do not reset
			// the timer, so the window is counted from the last sound that actually played.
			if (!ignoreInterruption && Time.time - lastPlayTime < 0.3f) { return; }
			lastPlayTime = Time.time;

			AudioSource[] audioSources;
			if (hitName == null || !hitSources.TryGetValue(hitName, out audioSources)) {
				audioSources = defaultHitAudioSources;
			}

			// Post-increment and wrap step the index through 0, 1, 2, 0, and so on.
			AudioSource source = audioSources[lastHitSoundIndex++];
			if (lastHitSoundIndex == HitSoundsPoolSize) {
				lastHitSoundIndex = 0;
			}

			source.transform.position = position;
			source.Play();
		}

		internal void PlayItemPickup(int itemId) {
			var items = Settings.Instance.itemSettings.Items;
			// Item ids outside the settings array are ignored without any error.
			if (itemId < 0 || itemId >= items.Length) {
				return;
			}

			AudioClip clip = items[itemId].data.pickupAudioClip;
			if (clip == null) {
				return;
			}

			// A single shared source is used, so a new pickup swaps the clip and cuts off any
			// pickup sound still playing.
			itemPickupAudioSource.clip = clip;
			itemPickupAudioSource.Play();
		}

		internal void PlayLocalPlayerDeathSound(CharacterType characterType) {
			localPlayerDeathAudioSources[characterType].Play();
		}

		internal void PlayEnemyDeathSound(Vector3 position, CharacterType characterType) {
			// The index is shared by all character types, so two deaths of different types still
			// take the next pool slots.
			AudioSource source = enemyDeathAudioSources[characterType][lastEnemyDeathSoundIndex++];
			source.transform.position = position;
			source.Play();

			if (lastEnemyDeathSoundIndex == EnemyDeathPoolSize) {
				lastEnemyDeathSoundIndex = 0;
			}
		}

		internal void PlayHealSound(Vector3 position, CharacterType characterType) {
			// One source per type, so a second heal moves it and restarts the sound.
			AudioSource source = healAudioSources[characterType];
			source.transform.position = position;
			source.Play();
		}

		internal void PlayVehicleExplosion(Vector3 position) {
			// The two sources alternate, so a third explosion restarts the first one.
			AudioSource source = vehicleExplosionAudioSources[lastVehicleExplosionIndex++];
			source.transform.position = position;
			source.Play();

			if (lastVehicleExplosionIndex == VehicleExplosionPoolSize) {
				lastVehicleExplosionIndex = 0;
			}
		}

		internal void PlayWin() {
			// A new instance is made on every call, and this class keeps no reference to it.
			Object.Instantiate(Resources.Load<GameObject>("Prefabs/Audio/Game/UI/Win"));
		}

		internal void PlayLose() {
			Object.Instantiate(Resources.Load<GameObject>("Prefabs/Audio/Game/UI/Lose"));
		}
	}
}
