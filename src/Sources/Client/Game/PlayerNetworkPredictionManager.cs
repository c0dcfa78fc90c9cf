/*
 * Keeps recent movement snapshots of remote avatars and moves each avatar toward where the
 * snapshots place it at a target time. UpdateAvatarNetworkData writes each packet into a 16-slot
 * ring buffer kept per avatar id. Update sets the target time to game time plus latency and drops
 * buffers for avatars that can no longer be found. It skips avatars in vehicles and stale remote
 * bots, and passes the rest to UpdateAvatar. UpdateAvatar interpolates between the two snapshots
 * around the target time, uses the oldest one, or extrapolates from the newest.
 * SetAvatarControllerSettings then either stops local simulation, teleports the avatar, or steers
 * it with a corrective velocity.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Client.Game
{
	internal class PlayerNetworkPredictionManager
	{
		/// <summary>
		/// An avatar is extrapolated at most this many seconds past its newest snapshot; beyond
		/// that, local transform simulation is switched off.
		/// </summary>
		private const float MaxPredictionTime = 1f;
		/// <summary>
		/// Must be a power of two so that masking wraps the index; with 16 the mask is 15, and step
		/// 17 lands in slot 1.
		/// </summary>
		private const int HistorySize = 16;
		private const int HistoryMask = HistorySize - 1;
		/// <summary>
		/// Position error, in world units, above which the avatar is teleported. It is also the
		/// gain that turns a smaller error into a corrective velocity.
		/// </summary>
		private const float MaxDelta = 4f;
		private const float MaxDeltaSqr = MaxDelta * MaxDelta;
		private const float BotTimeout = 3f;
		private readonly MultiplayerGameManager multiplayerGameManager;
		private readonly Dictionary<int, PlayerNetworkData> data = new Dictionary<int, PlayerNetworkData>();
		/// <summary>
		/// Ids are collected here and removed after the loop, because a Dictionary cannot be
		/// changed while foreach enumerates it.
		/// </summary>
		private readonly List<int> cachedIdsForRemove = new List<int>();

		private class PlayerNetworkData
		{
			public PlayerNetworkEntry[] history = new PlayerNetworkEntry[HistorySize];
			/// <summary>
			/// Starts at -1 so that the first pre-increment writes slot 0; it always holds the step
			/// of the newest write.
			/// </summary>
			public int historyStep = -1;
		}

		private class PlayerNetworkEntry
		{
			public Vector3 networkPos;
			public Vector3 networkWishDirection;
			public Vector3 networkVelocity;
			public Buttons buttons;
			public AvatarController.State state;
			public float time;
		}

		internal PlayerNetworkPredictionManager(MultiplayerGameManager multiplayerGameManager)
		{
			this.multiplayerGameManager = multiplayerGameManager;
		}

		internal void UpdateAvatarNetworkData(int avatarId, float packetTime, Vector3 position, Vector3 wishDir, Vector3 velocity,
			Buttons avatarHiddenButtons, AvatarController.State avatarState)
		{
			AvatarController avatar = multiplayerGameManager.AvatarManager.GetAvatar(avatarId);
			
			if (avatar == null)
			{
				// Packets for an avatar in the Networking state are ignored and not recorded.
				return;
			}
			else if (avatar.CurrentState == AvatarController.State.Networking)
			{
				return;
			}
			else if (avatar.CurrentState == AvatarController.State.InVehicle)
			{
				// An avatar still in a vehicle is taken out of it before its snapshot is stored.
				avatar.LeaveFromVehicle();
			}

			if (!data.TryGetValue(avatarId, out var newData))
			{
				newData = data[avatarId] = new PlayerNetworkData();
			}
			var playerNetworkData = newData;
			
			// The newest write overwrites the oldest of the 16 slots once the buffer has wrapped.
			int ps = ++playerNetworkData.historyStep & HistoryMask;
			
			// Entries are created on first use of a slot and reused afterwards, with their fields
			// overwritten in place.
			if (data[avatarId].history[ps] == null)
			{
				data[avatarId].history[ps] = new PlayerNetworkEntry();
			}
			
			data[avatarId].history[ps].networkPos = position;
			data[avatarId].history[ps].networkWishDirection = wishDir;
			data[avatarId].history[ps].networkVelocity = velocity;
			data[avatarId].history[ps].time = packetTime;
			data[avatarId].history[ps].buttons = avatarHiddenButtons;
			data[avatarId].history[ps].state = avatarState;
		}

		internal void Update()
		{
			float localTime = multiplayerGameManager.GameTime;
			// The target time is game time plus latency, and snapshot times are compared against
			// it.
			float remoteTime = localTime + multiplayerGameManager.Latency;

			foreach (var kvp in data)
			{
				AvatarController avatar = multiplayerGameManager.AvatarManager.GetAvatar(kvp.Key);

				if (avatar == null)
				{
					cachedIdsForRemove.Add(kvp.Key);
				}
				else if (avatar.CurrentState != AvatarController.State.InVehicle)
				{
					var playerNetworkData = kvp.Value;

					// Remote bots with no packet for more than BotTimeout seconds are skipped. For
					// example, with localTime 20 and lastReceivedTime 16.5, the bot is left
					// untouched.
					if (avatar.IsBot && avatar.peerId != multiplayerGameManager.LocalClientId)
					{
						if (avatar.lastReceivedTime < localTime - BotTimeout)
						{
							continue;
						}
					}
					
					UpdateAvatar(remoteTime, avatar, playerNetworkData);
				}
			}

			foreach (int id in cachedIdsForRemove)
			{
				data.Remove(id);
			}
			cachedIdsForRemove.Clear();
		}

		private void UpdateAvatar(float time, AvatarController avatar, PlayerNetworkData playerNetworkData)
		{
			PlayerNetworkEntry ph0 = null, ph1 = null;
			// Walks from the newest slot to the oldest. ph1 ends as the oldest snapshot at or
			// after the target time, and ph0 as the first one before it. An empty slot ends the
			// walk, which happens until 16 packets have arrived.
			for (int i = 0; i < HistorySize; i++)
			{
				int step = (playerNetworkData.historyStep - i) & HistoryMask;
				if (playerNetworkData.history[step] == null)
				{
					break;
				}
				else if (playerNetworkData.history[step].time >= time)
				{
					ph1 = playerNetworkData.history[step];
				}
				else
				{
					ph0 = playerNetworkData.history[step];
					break;
				}
			}

			if (ph0 != null && ph1 != null)
			{
				// Since ph0.time < time ≤ ph1.time, f lies in (0, 1]; for example, times 10 and
				// 10.2 with a target of 10.05 give f = 0.25.
				float f = (time - ph0.time) / (ph1.time - ph0.time);
				
				Vector3 position =  Vector3.Lerp(ph0.networkPos, ph1.networkPos, f);
				Vector3 wishDirection = Vector3.Lerp(ph0.networkWishDirection, ph1.networkWishDirection, f);
			
				// Velocity comes from the later snapshot, while buttons and state come from the
				// earlier one.
				SetAvatarControllerSettings(avatar, position, wishDirection, ph1.networkVelocity, ph0.buttons, ph0.state);
			}
			else if (ph0 == null && ph1 != null)
			{
				// The target time is not newer than any stored snapshot, so the oldest one found
				// is used as is.
				SetAvatarControllerSettings(avatar, ph1.networkPos, ph1.networkWishDirection, ph1.networkVelocity, ph1.buttons, ph1.state);
			}
			else if (ph0 != null && ph1 == null)
			{
				float dt = time - ph0.time;

				if (dt > MaxPredictionTime)
				{
					avatar.IsEnabledLocalTransformSimulation = false;
					return;
				}

				// Linear extrapolation: with dt 0.5 and velocity (2,0,0), the position moves by
				// (1,0,0).
				Vector3 position = ph0.networkPos + ph0.networkVelocity * dt;
				
				SetAvatarControllerSettings(avatar, position, ph0.networkWishDirection, ph0.networkVelocity, ph0.buttons, ph0.state);
			}
			else
			{
				Debug.LogWarning("Can't find history for avatar " + avatar.id);
			}
		}

		private void SetAvatarControllerSettings(AvatarController avatar, Vector3 newPosition, Vector3 newDirection,
			Vector3 newVelocity, Buttons buttons, AvatarController.State state)
		{
			// Buttons are applied in every case, before any position handling.
			avatar.Buttons = buttons;

			// Костыли
			if (state == AvatarController.State.Dash
				|| avatar.CurrentState == AvatarController.State.Dash
				|| state == AvatarController.State.Roll
				|| avatar.CurrentState == AvatarController.State.Roll
				|| state == AvatarController.State.Parachute
				|| state == AvatarController.State.Finishing
				|| avatar.CurrentState == AvatarController.State.Finishing)
			{
				// During these states local simulation is switched off and position, direction and
				// velocity are left as they are.
				avatar.IsEnabledLocalTransformSimulation = false;
			}
			else if (avatar.character.transform.position.SqrDistance(newPosition) > MaxDeltaSqr)
			{
				// An error beyond 4 units (squared distance above 16) snaps the avatar to the
				// target and copies its velocity.
				avatar.IsEnabledLocalTransformSimulation = false;
				avatar.character.transform.position = newPosition;
				avatar.WishDirection = newDirection;
				avatar.Velocity = newVelocity;
				avatar.NetworkVelocity = newVelocity;
			}
			else
			{
				Vector3 curPos = avatar.character.transform.position;
				// The velocity is proportional to the error, so 0.5 units behind gives 2 units per
				// second, and the error shrinks with a time constant of about 0.25 seconds.
				Vector3 remVelocity = (newPosition - curPos) * MaxDelta;
				
				avatar.IsEnabledLocalTransformSimulation = true;
				// At 60 fps the blend factor is about 0.42 per frame; Vector3.Lerp clamps it to 1,
				// so at 25 fps or lower the direction is set straight to the target.
				avatar.WishDirection = Vector3.Lerp(avatar.WishDirection, newDirection, Time.deltaTime * 25f);
				avatar.Velocity = remVelocity;
				avatar.NetworkVelocity = remVelocity;
			}
		}
	}
}
