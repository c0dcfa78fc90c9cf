/*
 * Drives a third-person camera rig that follows the local avatar each frame. Update reads a
 * snapshot of the avatar, picks a camera Mode, and then smooths the rig's yaw, the camera's look
 * rotation and a height multiplier. Each smoothing step uses a per-mode SmoothlySpeed whose ramp
 * resets whenever the mode changes. Fire and ViewKick share viewKickVector, viewKickVelocity and
 * the bullet counter to produce recoil that springs back to centre. The same pass toggles weather
 * particle effects and range marker lines around the avatar.
 */
using Client.Game.Attributes;
using Client.MonoBehaviours;
using System;
using UnityEngine;

namespace Client.Game
{
	class CameraController
	{
		public enum Mode
		{
			Default = 0,
			AvatarKnee,
			AvatarFinishing,
			FinishingDisable,
			DeathCamera
		}

		/// <summary>
		/// Gives a per-mode speed that ramps from a start value to a max value. With start 0, max
		/// 10 and acceleration 0.5, the coefficient is 0.5 after one second, giving speed 5, and
		/// after two seconds it is capped at 1, giving speed 10. With acceleration 0 and start
		/// equal to max, the speed is constant.
		/// </summary>
		private class SmoothlySpeed
		{
			/// <summary>
			/// Indexed by (int)Mode, so the Mode values must stay contiguous from 0 for these
			/// arrays to cover them.
			/// </summary>
			float[] stateMaxSpeed = new float[Enum.GetValues(typeof(Mode)).Length];
			float[] stateStartSpeed = new float[Enum.GetValues(typeof(Mode)).Length];
			float[] stateAcceleration = new float[Enum.GetValues(typeof(Mode)).Length];

			float speedCoef = 0;
			int curModeNum = 0;

			public void SetModeConfig(Mode mode, float startSpeed, float maxSpeed, float acceleration)
			{
				int num = (int)mode;
				stateMaxSpeed[num] = maxSpeed;
				stateStartSpeed[num] = startSpeed;
				stateAcceleration[num] = acceleration;
			}

			public void SetMode(Mode mode)
			{
				int num = (int)mode;
				if (num == curModeNum)
					return;

				curModeNum = num;
				// Restarting the ramp only on an actual change lets callers call SetMode every
				// frame without stalling the speed at its start value.
				speedCoef = 0;
			}

			public float GetSpeed()
			{
				float startSpeed = stateStartSpeed[curModeNum];
				float maxSpeed = stateMaxSpeed[curModeNum];
				return Mathf.Lerp(startSpeed, maxSpeed, speedCoef);
			}

			public void Update()
			{
				speedCoef += Time.deltaTime * stateAcceleration[curModeNum];
				speedCoef = Mathf.Min(speedCoef, 1f);
			}
		}

		private class CameraParticle
		{
			public bool isActive = false;
			public Transform transform;
			public ParticleSystem[] particleSystems;

			/// <summary>
			/// Acts only on a change of state, so being called every frame does not restart Play on
			/// particles that are already running.
			/// </summary>
			public void SetActive(bool active)
			{
				if (isActive == active)
					return;

				isActive = active;
				foreach(ParticleSystem particleSystem in particleSystems)
				{
					if (isActive)
						particleSystem.Play();
					else
						particleSystem.Stop();
				}
			}
		}

		/// <summary>
		/// Per-frame snapshot filled by GetLocalAvatarInfo. When the avatar is missing, every field
		/// except avatarFound (and state in death-cam mode) keeps the previous frame's value.
		/// </summary>
		private struct LocalAvatarInfo
		{
			public AvatarController.State state;
			public Vector3 position;
			public Quaternion rotation;
			public Vector3 velocity;
			public Vector3 wishDirection;
			public int vehicleId;
			public float weaponRange;
			public float viewKickCenterSpeed;
			public float viewKickMaxPitch;
			public float viewKickMaxYaw;
			public float cameraHeightOffset;
			public bool avatarFound;
		}

		public Mode CameraMode { get; private set; } = Mode.Default;
		public bool DeathCamMode { get; set; } = false;

		internal float CameraRotationRad
		{
			get
			{
				return cameraRotation * Mathf.Deg2Rad;
			}
		}

		internal float CameraRotationDeg
		{
			get
			{
				return cameraRotation;
			}
		}

		internal Vector3 DirectionHorizontal
		{
			get
			{
				// Unit vector on the XZ plane for the current yaw. For example, 90 degrees gives
				// (1, 0, 0).
				return new Vector3(Mathf.Sin(CameraRotationRad), 0, Mathf.Cos(CameraRotationRad));
			}
		}

		public const float CamSensitive = 0.4f;
		/// <summary>
		/// Ten marker objects placed 5, 10, ..., 50 units ahead of shotTarget. Update shows only
		/// those within weapon range.
		/// </summary>
		private readonly GameObject[] lines = new GameObject[10];
		private readonly GameManager gameManager;

		SmoothlySpeed heightSmoothlySpeed = new SmoothlySpeed();
		SmoothlySpeed angleSmoothlySpeedX = new SmoothlySpeed();
		SmoothlySpeed angleSmoothlySpeedY = new SmoothlySpeed();

		float cameraHeightMultiplier = 1;
		float targetCameraHeightMultiplier = 1;
		float targetCameraRotation;
		float cameraRotation;

		internal bool disableBinocularMode = false;

		/// <summary>
		/// The parent of the main camera, acting as the pivot that is moved to the avatar and
		/// rotated by yaw and pitch.
		/// </summary>
		public readonly Transform transform;
		public readonly Camera camera;
		readonly Transform shotTarget;

		LocalAvatarInfo localAvatarInfo;
		CameraParticle rainEffect;
		CameraParticle lightningEffect;
		CameraParticle lightningFloorEffect;

		float cameraAngle = 0;
		float lastMoveTime = 0;
		Quaternion cameraLookRotation;
		public Vector3 viewKickVector;
		Vector3 viewKickVelocity = Vector3.zero;
		int bullets = 0;

		/// <summary>
		/// Requires Camera.main to exist and to have a parent transform, because that parent
		/// becomes the rig.
		/// </summary>
		internal CameraController(GameManager gameManager)
		{
			this.gameManager = gameManager;
			camera = Camera.main;
			transform = camera.transform.parent;
			shotTarget = new GameObject("ShotTarget").transform;
			for (int i = 0; i < lines.Length; ++i)
			{
				var go = UnityEngine.Object.Instantiate(Resources.Load<GameObject>("Prefabs/Line"), shotTarget, false);
				go.transform.localPosition = new Vector3(0, 0.3f, (i + 1) * 5);
				go.SetActive(false);
				lines[i] = go;
			}

			lastMoveTime = Time.time;
			rainEffect = InstantiateCameraParticleEffect("Rain");
			lightningEffect = InstantiateCameraParticleEffect("Lightning");
			lightningFloorEffect = InstantiateCameraParticleEffect("GroundLightings");
			// Fills the speed tables before the first Update, which would otherwise read all-zero
			// configs.
			ConfigureSmoothlySpeed();
		}

		/// <summary>
		/// Applies a random recoil impulse to viewKickVelocity. The first
		/// ViewKickReducedKickBullets shots are scaled down; for example, a reduced-kick percent of
		/// 30 multiplies pitch and yaw by 0.7.
		/// </summary>
		internal void Fire(AttributesContainer attributes)
		{
			float pitch = UnityEngine.Random.Range(attributes.GetCalculatedValue(AttributeType.ViewKickPitchMin), attributes.GetCalculatedValue(AttributeType.ViewKickPitchMax));
			float yaw = UnityEngine.Random.Range(attributes.GetCalculatedValue(AttributeType.ViewKickYawMin), attributes.GetCalculatedValue(AttributeType.ViewKickYawMax));
			if (bullets < attributes.GetCalculatedValue(AttributeType.ViewKickReducedKickBullets)) {
				float percent = 1f - Mathf.Clamp01(attributes.GetCalculatedValue(AttributeType.ViewKickReducedKickPercent) / 100f);
				pitch *= percent;
				yaw *= percent;
			}
			// With no current offset the new kick replaces the velocity. If the kick has the same
			// sign as the current velocity, only a sixteenth is used, so pitch 2 with velocity 1
			// gives 0.125. Otherwise the full kick replaces the velocity.
			if (viewKickVector.x == 0)
				viewKickVelocity.x = pitch;
			else
				if ((pitch) * viewKickVelocity.x > 0)
				viewKickVelocity.x = pitch / 16f;
			else
				viewKickVelocity.x = pitch;

			if (viewKickVector.y == 0)
				viewKickVelocity.y = yaw;
			else
				if ((yaw) * viewKickVelocity.y > 0)
				viewKickVelocity.y = yaw / 16f;
			else
				viewKickVelocity.y = yaw;

			// Counts shots since the kick last recentred. ViewKick resets it to zero.
			bullets++;
		}

		internal void UpdateLastMoveTime()
		{
			lastMoveTime = Time.time;
		}

		/// <summary>
		/// Per-frame entry point. The order matters: the snapshot is read first, then the mode is
		/// chosen, so every smoothing step below uses this frame's mode.
		/// </summary>
		internal void Update()
		{
			GetLocalAvatarInfo();

			// Lets a settings flag re-read the speed tables at runtime. The flag is cleared so the
			// reload runs once.
			if(Settings.Instance.cameraSettings.configurateFinishing)
			{
				ConfigureSmoothlySpeed();
				Settings.Instance.cameraSettings.configurateFinishing = false;
			}

			// Without an avatar, the camera only keeps updating when death-cam mode is on, and
			// then it works from the last stored position.
			if (!localAvatarInfo.avatarFound && DeathCamMode == false)
				return;


			UpdateState();
			ViewKick();

			CameraAngleY();
			CameraAngleX();
			CameraHeightMultiplier(localAvatarInfo.state);

			// Any state other than standing still on foot counts as movement and delays the
			// binocular zoom.
			if (localAvatarInfo.state != AvatarController.State.Foot || localAvatarInfo.velocity != Vector3.zero)
				lastMoveTime = Time.time;

			// cameraAngle eases toward the vehicle or avatar height offset. It is added to the rig
			// pitch below and used by GetFinishingCamAngle.
			if (localAvatarInfo.state == AvatarController.State.InVehicle)
				cameraAngle = Mathf.LerpAngle(cameraAngle, Settings.Instance.playerSettings.camHeightOffsetInVehicle, Time.deltaTime * 10);
			else
				cameraAngle = Mathf.LerpAngle(cameraAngle, localAvatarInfo.cameraHeightOffset, Time.deltaTime * 10);
			
			// Yaw in degrees of the avatar's intended move direction. It is used to point
			// shotTarget and its range lines.
			float angle = Mathf.Atan2(localAvatarInfo.wishDirection.x, localAvatarInfo.wishDirection.z) * Mathf.Rad2Deg;
			camera.transform.localRotation = Quaternion.Euler(viewKickVector);
			camera.transform.localPosition = Settings.Instance.cameraSettings.mainCamOffset * cameraHeightMultiplier + CameraShake.positionOffset;
			// The world rotation set here replaces the local rotation set two lines above. The
			// result is the smoothed look rotation with the recoil offset applied on top.
			camera.transform.rotation = cameraLookRotation * Quaternion.Euler(viewKickVector);

			// After binocularModeDelayTime seconds without movement, the target multiplier climbs
			// to binocularMaxMultiplier. Otherwise it falls back toward 1.
			if (!disableBinocularMode && Time.time - lastMoveTime > Settings.Instance.cameraSettings.binocularModeDelayTime)
			{
				targetCameraHeightMultiplier += Time.deltaTime * Settings.Instance.cameraSettings.binocularEnableSpeed;
				if (targetCameraHeightMultiplier > Settings.Instance.cameraSettings.binocularMaxMultiplier)
					targetCameraHeightMultiplier = Settings.Instance.cameraSettings.binocularMaxMultiplier;
			}
			else
			{
				targetCameraHeightMultiplier -= Time.deltaTime * Settings.Instance.cameraSettings.binocularDisableSpeed;
				if (targetCameraHeightMultiplier < 1)
					targetCameraHeightMultiplier = 1;
			}

			cameraHeightMultiplier = Mathf.Lerp(cameraHeightMultiplier, targetCameraHeightMultiplier, Time.deltaTime * 10);

			camera.fieldOfView = 45f;
			Vector3 position = localAvatarInfo.position;
			// The rain effect follows the unsafe-zone test and both lightning effects follow the
			// red-zone test. The floor effect sits at the avatar's feet, and the others sit 3.2
			// units above.
			rainEffect.SetActive(gameManager.ZoneInfoProcessor.IsPointInUnsafeZone(position));
			lightningEffect.SetActive(gameManager.ZoneInfoProcessor.IsPointInRedZone(position));
			lightningFloorEffect.SetActive(gameManager.ZoneInfoProcessor.IsPointInRedZone(position));
			lightningFloorEffect.transform.localPosition = position;
			position.y += 3.2f;
			rainEffect.transform.localPosition = position;
			lightningEffect.transform.localPosition = position;

			// The rig is yawed first and then pitched by the configured default angle plus the
			// eased offset, so the pitch tilts about the already-yawed axis.
			transform.rotation = Quaternion.Euler(0, cameraRotation, 0) * Quaternion.Euler(Settings.Instance.cameraSettings.defaultCameraAngle + cameraAngle, 0, 0);
			transform.position = localAvatarInfo.position;
			shotTarget.transform.position = localAvatarInfo.position;
			shotTarget.transform.rotation = Quaternion.Euler(0, angle, 0);

			for (int i = 0; i < lines.Length; ++i)
			{
				var go = lines[i];
				int l = (i + 1) * 5;
				// With a weapon range of 23, only the lines at 5, 10, 15 and 20 are shown.
				go.SetActive(l <= localAvatarInfo.weaponRange);
			}
		}

		/// <summary>
		/// Adds input scaled by 0.4 to the target yaw, which CameraAngleY then eases toward. For
		/// example, a target of 350 plus input 50 gives 370, which wraps to 10. Input is ignored
		/// during a finishing move.
		/// </summary>
		internal void RotateCamera(float angle)
		{
			if (CameraMode == Mode.AvatarFinishing)
				return;

			targetCameraRotation += angle * CamSensitive;

			while (targetCameraRotation > 360)
				targetCameraRotation -= 360;

			while (targetCameraRotation < 0)
				targetCameraRotation += 360;
		}

		internal void RotateToAngle(float angle)
		{
			if (CameraMode == Mode.AvatarFinishing)
				return;

			// Eases the target yaw toward the given angle instead of setting it directly, so
			// repeated per-frame calls turn it gradually.
			targetCameraRotation = Mathf.LerpAngle(targetCameraRotation, angle, Time.deltaTime * 20);

			while (targetCameraRotation > 360)
				targetCameraRotation -= 360;

			while (targetCameraRotation < 0)
				targetCameraRotation += 360;
		}

		/// <summary>
		/// Enters finishing mode once and picks a yaw whose camera line of sight to the focus point
		/// is unobstructed. Repeated calls while already finishing are ignored.
		/// </summary>
		internal void StartFinishing(float angle, Vector3 targetFocusPosition)
		{
			if (CameraMode == Mode.AvatarFinishing)
				return;

			CameraMode = Mode.AvatarFinishing;
			targetCameraRotation = GetFinishingCamAngle(angle, targetFocusPosition);
		}

		/// <summary>
		/// Chooses the target height multiplier for the current mode and eases toward it at the
		/// mode's ramping speed.
		/// </summary>
		void CameraHeightMultiplier(AvatarController.State localAvatarState)
		{
			heightSmoothlySpeed.SetMode(CameraMode);
			heightSmoothlySpeed.Update();
			float speed = heightSmoothlySpeed.GetSpeed();

			switch (CameraMode)
			{
				case Mode.AvatarFinishing:
					targetCameraHeightMultiplier = Settings.Instance.cameraSettings.finishingCamHeightMultiplier;
					break;

				case Mode.FinishingDisable:
					targetCameraHeightMultiplier = 1;
					break;

				case Mode.DeathCamera:
					targetCameraHeightMultiplier = Settings.Instance.cameraSettings.deathCamHeightMultiplier;
					break;

				default:
					if (!disableBinocularMode && Time.time - lastMoveTime > Settings.Instance.cameraSettings.binocularModeDelayTime)
					{
						targetCameraHeightMultiplier += Time.deltaTime * Settings.Instance.cameraSettings.binocularEnableSpeed;
						if (targetCameraHeightMultiplier > Settings.Instance.cameraSettings.binocularMaxMultiplier)
							targetCameraHeightMultiplier = Settings.Instance.cameraSettings.binocularMaxMultiplier;
					}
					else
					{
						targetCameraHeightMultiplier -= Time.deltaTime * Settings.Instance.cameraSettings.binocularDisableSpeed;
						if (targetCameraHeightMultiplier < 1)
							targetCameraHeightMultiplier = 1;
					}
					break;
			}
			cameraHeightMultiplier = Mathf.Lerp(cameraHeightMultiplier, targetCameraHeightMultiplier, Time.deltaTime * speed);
		}

		void CameraAngleX()
		{
			angleSmoothlySpeedX.SetMode(CameraMode);
			angleSmoothlySpeedX.Update();
			float speed = angleSmoothlySpeedX.GetSpeed();

			switch(CameraMode)
			{
				case Mode.AvatarFinishing:
				case Mode.AvatarKnee:
				case Mode.DeathCamera:
					// In knee, finishing and death modes, the camera turns to look at the avatar.
					// In other modes, it aligns with the rig. Both lerps start from the camera's
					// current rotation, which still includes last frame's recoil.
					Quaternion targetRotation = Quaternion.LookRotation(localAvatarInfo.position - camera.transform.position);
					cameraLookRotation = Quaternion.Lerp(camera.transform.rotation, targetRotation, Time.deltaTime * speed);
					break;

				default:
					cameraLookRotation = Quaternion.Lerp(camera.transform.rotation, transform.rotation, Time.deltaTime * speed);
					break;
			}
		}

		void CameraAngleY()
		{
			angleSmoothlySpeedY.SetMode(CameraMode);
			angleSmoothlySpeedY.Update();
			float speed = angleSmoothlySpeedY.GetSpeed();

			// In a vehicle, the camera yaw follows the vehicle, and the speed grows with the gap.
			// A gap of 90 degrees gives speed 27, so the camera closes large gaps quickly and
			// slows as it catches up.
			if (localAvatarInfo.state == AvatarController.State.InVehicle)
			{
				float vehicleRotation = gameManager.VehicleManager.GetVehicle(localAvatarInfo.vehicleId).gameObject.transform.localRotation.eulerAngles.y;
				speed = Mathf.Abs(Mathf.DeltaAngle(vehicleRotation, cameraRotation)) * 0.3f;
				targetCameraRotation = vehicleRotation;
			}

			cameraRotation = Mathf.LerpAngle(cameraRotation, targetCameraRotation, Time.deltaTime * speed);
		}

		/// <summary>
		/// Springs recoil back to zero. Velocity is pushed toward centre by viewKickCenterSpeed per
		/// second, at a sixteenth of that rate once it is already heading back. Each axis is
		/// clamped to its max with its velocity zeroed, and the offset is snapped to zero if it
		/// crosses centre during this frame.
		/// </summary>
		void ViewKick()
		{
			if (CameraMode == Mode.AvatarFinishing || CameraMode == Mode.FinishingDisable)
			{
				viewKickVector = Vector3.zero;
				return;
			}

			var avatar = gameManager.AvatarManager.LocalAvatar;
			
			// Holds the offset from before this frame's step, so the sign-change checks below can
			// detect crossing zero.
			Vector3 viewKickDiff = viewKickVector;
			float viewKickSpeedDiff = localAvatarInfo.viewKickCenterSpeed;
			if (viewKickVector.x > 0)
			{
				if (viewKickVelocity.x >= 0)
					viewKickVelocity.x -= viewKickSpeedDiff * Time.deltaTime;
				else
					viewKickVelocity.x -= viewKickSpeedDiff * Time.deltaTime / 16f;
			}
			else
			{
				if (viewKickVector.x < 0)
				{
					if (viewKickVelocity.x <= 0)
						viewKickVelocity.x += viewKickSpeedDiff * Time.deltaTime;
					else
						viewKickVelocity.x += viewKickSpeedDiff * Time.deltaTime / 16f;
				}
			}
			if (viewKickVector.y > 0)
			{
				if (viewKickVelocity.y >= 0)
					viewKickVelocity.y -= viewKickSpeedDiff * Time.deltaTime;
				else
					viewKickVelocity.y -= viewKickSpeedDiff * Time.deltaTime / 16f;
			} else {
				if (viewKickVector.y < 0)
				{
					if (viewKickVelocity.y <= 0)
						viewKickVelocity.y += viewKickSpeedDiff * Time.deltaTime;
					else
						viewKickVelocity.y += viewKickSpeedDiff * Time.deltaTime / 16f;
				}
			}
			viewKickVector.x += viewKickVelocity.x * Time.deltaTime;
			viewKickVector.y += viewKickVelocity.y * Time.deltaTime;

			float maxPitch = localAvatarInfo.viewKickMaxPitch;
			float maxYaw = localAvatarInfo.viewKickMaxYaw;
			if (Mathf.Abs(viewKickVector.x) > maxPitch)
			{
				viewKickVector.x = Mathf.Clamp(viewKickVector.x, -maxPitch, maxPitch);
				viewKickVelocity.x = 0;
			}
			if (Mathf.Abs(viewKickVector.y) > maxYaw)
			{
				viewKickVector.y = Mathf.Clamp(viewKickVector.y, -maxYaw, maxYaw);
				viewKickVelocity.y = 0;
			}
			if (viewKickVector.x * viewKickDiff.x < 0)
			{
				viewKickVector.x = 0;
				viewKickVelocity.x = 0;
			}
			if (viewKickVector.y * viewKickDiff.y < 0)
			{
				viewKickVector.y = 0;
				viewKickVelocity.y = 0;
			}
			// The counter resets only when the summed offset is exactly zero, which the snap to
			// zero above produces.
			if ((viewKickVector.x + viewKickVector.y) == 0)
				bullets = 0;
		}

		/// <summary>
		/// Returns null when the prefab is missing. Otherwise the object is left active with its
		/// particles stopped, so CameraParticle.SetActive controls playback.
		/// </summary>
		CameraParticle InstantiateCameraParticleEffect(string name)
		{
			var prefab = Resources.Load<GameObject>("Prefabs/Effects/" + name);

			if (!prefab)
				return null;

			var particleSystemGameObject = UnityEngine.Object.Instantiate(prefab);
			var particleSystem = new CameraParticle
			{
				isActive = false,
				transform = particleSystemGameObject.transform,
				particleSystems = particleSystemGameObject.GetComponentsInChildren<ParticleSystem>(),
			};

			particleSystem.transform.gameObject.SetActive(true);
			foreach (var p in particleSystem.particleSystems)
				p.Stop();
			
			return particleSystem;
		}

		/// <summary>
		/// Searches yaw candidates alternating outward from relatedAngle in 5-degree steps: +0, -5,
		/// +5, -10, +10 and so on, up to +175 over 71 tries. For each candidate it casts a ray from
		/// the focus point toward the computed camera position, over the length of the finishing
		/// offset. The first angle whose hits are all tagged "roof" is returned; otherwise
		/// relatedAngle is returned unchanged.
		/// </summary>
		float GetFinishingCamAngle(float relatedAngle, Vector3 targetFocusPos)
		{
			var offset = Settings.Instance.cameraSettings.mainCamOffset * Settings.Instance.cameraSettings.finishingCamHeightMultiplier;
			var layerMask = LayerMask.GetMask(new string[] { "Default" });
			int step = 5;

			Vector3 startRay = targetFocusPos;
			float camDistance = offset.magnitude;

			int angleCount = 360 / Mathf.Abs(step);
			for (int i = 1; i < angleCount; ++i)
			{
				int angleStepDirection = -1 + (i % 2) * 2;
				int angleStepStep = i / 2;
				float angle = relatedAngle + angleStepStep * step * angleStepDirection;
				// A single correction is enough because the offset never exceeds 175 degrees. For
				// example, 10 minus 15 gives -5, which becomes 355.
				if (angle > 360)
					angle -= 360;
				else if (angle < 0)
					angle += 360;

				var cameraLookPoint = Quaternion.Euler(0, angle, 0) * Quaternion.Euler(Settings.Instance.cameraSettings.defaultCameraAngle + cameraAngle, 0, 0);
				Vector3 forward = (cameraLookPoint * Vector3.forward).normalized;
				Vector3 right = (cameraLookPoint * Vector3.right).normalized;
				Vector3 up = (cameraLookPoint * Vector3.up).normalized;
				var cameraPosition = startRay + (right * offset.x) + (up * offset.y) + (forward * offset.z);

				// Only the "Default" layer is tested, and the shared hit buffer from
				// PhysicsUtility caps how many hits can be seen.
				int hitCount = Physics.RaycastNonAlloc(new Ray(startRay, cameraPosition - startRay), PhysicsUtility.raycastHitBuffer, camDistance, layerMask);
				bool validAngle = true;
				for (int j = 0; j < hitCount; ++j)
				{
					if (!PhysicsUtility.raycastHitBuffer[j].transform.CompareTag("roof"))
					{
						validAngle = false;
						break;
					}
				}

				if (validAngle)
					return angle;
			}

			return relatedAngle;
		}

		void GetLocalAvatarInfo()
		{
			var avatar = gameManager.AvatarManager.LocalAvatar;

			localAvatarInfo.avatarFound = avatar != null;
			// Death-cam mode forces the Dead state even when no avatar exists, so UpdateState can
			// still pick DeathCamera.
			if (DeathCamMode)
				localAvatarInfo.state = AvatarController.State.Dead;
			if (!localAvatarInfo.avatarFound)
				return;

			if(!DeathCamMode)
				localAvatarInfo.state = avatar.CurrentState;
			localAvatarInfo.position = avatar.character.transform.position;
			localAvatarInfo.rotation = avatar.character.transform.rotation;
			localAvatarInfo.vehicleId = avatar.VehicleId;
			localAvatarInfo.velocity = avatar.Velocity;
			localAvatarInfo.wishDirection = avatar.WishDirection;
			localAvatarInfo.viewKickMaxPitch = avatar.attributes.GetCalculatedValue(AttributeType.ViewKickMaxPitch);
			localAvatarInfo.viewKickMaxYaw = avatar.attributes.GetCalculatedValue(AttributeType.ViewKickMaxYaw);
			localAvatarInfo.viewKickCenterSpeed = avatar.attributes.GetCalculatedValue(AttributeType.ViewKickCenterSpeed);
			localAvatarInfo.weaponRange = avatar.attributes.GetCalculatedValue(AttributeType.WeaponRange);
			localAvatarInfo.cameraHeightOffset = avatar.attributes.GetCalculatedValue(AttributeType.CameraHeightOffset);
		}

		/// <summary>
		/// Rules are checked in priority order. Death wins, then leaving the finishing state. Knee
		/// mode ends when the avatar leaves the knee state. FinishingDisable ends once height is
		/// within 0.05, the DeltaAngle from current to target yaw is below 1 degree, and the look
		/// rotation is within 0.2 degrees of the rig. Otherwise, a kneeling avatar enters knee
		/// mode.
		/// </summary>
		void UpdateState()
		{
			if (localAvatarInfo.state == AvatarController.State.Dead || DeathCamMode == true)
			{
				CameraMode = Mode.DeathCamera;
			}
			else if (CameraMode == Mode.AvatarFinishing && localAvatarInfo.state != AvatarController.State.Finishing)
			{
				CameraMode = Mode.FinishingDisable;
			}
			else if ((CameraMode == Mode.AvatarKnee && localAvatarInfo.state != AvatarController.State.Knee)
				|| (CameraMode == Mode.FinishingDisable
				&& Mathf.Abs(cameraHeightMultiplier - targetCameraHeightMultiplier) < 0.05f
				&& Mathf.DeltaAngle(cameraRotation, targetCameraRotation) < 1.0f
				&& Quaternion.Angle(transform.rotation, cameraLookRotation) < 0.2f))
			{
				CameraMode = Mode.Default;
			}
			else if(localAvatarInfo.state == AvatarController.State.Knee)
				CameraMode = Mode.AvatarKnee;
		}

		/// <summary>
		/// Fills the speed tables for every mode of all three smoothers. An acceleration of 0 with
		/// start equal to max gives a constant speed. A start of 0 with some acceleration ramps up
		/// after each mode change; for example, Default on the X axis reaches 100 after 10 seconds
		/// in that mode.
		/// </summary>
		private void ConfigureSmoothlySpeed()
		{
			Settings.CameraSettings camSettings = Settings.Instance.cameraSettings;

			angleSmoothlySpeedY.SetModeConfig(Mode.Default, 10, 10, 0);
			angleSmoothlySpeedY.SetModeConfig(Mode.AvatarKnee, 10, 10, 0);
			angleSmoothlySpeedY.SetModeConfig(Mode.AvatarFinishing, 0, camSettings.finishingStartAngleSpeedY, camSettings.finishingAngleAccelerationY);
			angleSmoothlySpeedY.SetModeConfig(Mode.FinishingDisable, 0, camSettings.finishingEndAngleSpeedY, camSettings.finishingAngleAccelerationY);
			// All zeros keep the yaw fixed while the death camera is active.
			angleSmoothlySpeedY.SetModeConfig(Mode.DeathCamera, 0, 0, 0);

			angleSmoothlySpeedX.SetModeConfig(Mode.Default, 0, 100, 0.1f);
			angleSmoothlySpeedX.SetModeConfig(Mode.AvatarKnee, 0, camSettings.finishingStartAngleSpeedX, camSettings.finishingAngleAccelerationX);
			angleSmoothlySpeedX.SetModeConfig(Mode.AvatarFinishing, 0, camSettings.finishingStartAngleSpeedX, camSettings.finishingAngleAccelerationX);
			angleSmoothlySpeedX.SetModeConfig(Mode.FinishingDisable, 0, camSettings.finishingEndAngleSpeedX, camSettings.finishingAngleAccelerationX);
			angleSmoothlySpeedX.SetModeConfig(Mode.DeathCamera, 0, camSettings.deathCamSpeed, camSettings.deathCamAcceleration);

			heightSmoothlySpeed.SetModeConfig(Mode.Default, 10, 10, 0);
			heightSmoothlySpeed.SetModeConfig(Mode.AvatarKnee, 10, 10, 0);
			heightSmoothlySpeed.SetModeConfig(Mode.AvatarFinishing, 0, camSettings.finishingStartZoomSpeed, camSettings.finishingZoomAcceleration);
			heightSmoothlySpeed.SetModeConfig(Mode.FinishingDisable, 0, camSettings.finishingEndZoomSpeed, camSettings.finishingZoomAcceleration);
			heightSmoothlySpeed.SetModeConfig(Mode.DeathCamera, 0, camSettings.deathCamSpeed, camSettings.deathCamAcceleration);
		}
	}
}
