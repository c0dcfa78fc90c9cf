/*
 * Smooths remote avatars between network updates. UpdateAvatarNetworkData stores the latest
 * received position, wish direction and velocity for each avatar id, and applies buttons at once.
 * Update runs every frame and drops entries whose avatar no longer exists. For the rest,
 * UpdateAvatar uses the age of the data to choose between interpolating toward the stored state,
 * simulating locally from it, or freezing the avatar. All timing uses unscaled time, so the time
 * scale does not shift the thresholds.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Client.Game
{
    internal class PlayerNetworkSyncManager
    {
        private readonly MultiplayerGameManager multiplayerGameManager;
        /// <summary>
        /// Sync state per avatar id. An entry is created on the first data stored for that id and
        /// removed by Update once the avatar lookup returns null.
        /// </summary>
        private readonly Dictionary<int, PlayerNetworkData> data = new Dictionary<int, PlayerNetworkData>();
        /// <summary>
        /// Ids are collected here and removed after the loop, because a Dictionary cannot be
        /// modified while it is being enumerated. The list is reused so no allocation happens each
        /// frame.
        /// </summary>
        private readonly List<int> cachedIdsForRemove = new List<int>();

        internal PlayerNetworkSyncManager(MultiplayerGameManager multiplayerGameManager)
        {
            this.multiplayerGameManager = multiplayerGameManager;
        }

        internal void UpdateAvatarNetworkData(int avatarId, Vector3 position, Vector3 wishDirection, Vector3 velocity, Buttons buttons)
        {
            AvatarController avatar = multiplayerGameManager.AvatarManager.GetAvatar(avatarId);
            if (avatar == null)
            {
                return;
            }

            // Data for avatars in State.None is discarded, and no entry is created for them.
            if (avatar.CurrentState == AvatarController.State.None)
            {
                return;
            }

            if (avatar.CurrentState == AvatarController.State.InVehicle)
            {
                avatar.LeaveFromVehicle();
            }

            if (!data.TryGetValue(avatarId, out PlayerNetworkData playerNetworkData))
            {
                playerNetworkData = data[avatarId] = new PlayerNetworkData();
            }

            playerNetworkData.lastNetworkPos = position;
            playerNetworkData.lastNetworkWishDirection = wishDirection;
            playerNetworkData.lastNetworkVelocity = velocity;
            avatar.Buttons = buttons;
            // UpdateAvatar compares this receipt time against the current time to pick
            // interpolation, prediction or freeze.
            playerNetworkData.lastDataReceiveTime = Time.unscaledTime;
        }

        internal void Update()
        {
            foreach (KeyValuePair<int, PlayerNetworkData> item in data)
            {
                AvatarController avatar = multiplayerGameManager.AvatarManager.GetAvatar(item.Key);
                if (avatar == null)
                {
                    cachedIdsForRemove.Add(item.Key);
                    continue;
                }

                // Avatars in a vehicle keep their entry but are not moved by network data.
                if (avatar.CurrentState == AvatarController.State.InVehicle)
                {
                    continue;
                }

                PlayerNetworkData playerNetworkData = item.Value;
                UpdateAvatar(avatar, playerNetworkData);
            }

            foreach (int id in cachedIdsForRemove)
            {
                data.Remove(id);
            }

            cachedIdsForRemove.Clear();
        }

        private void UpdateAvatar(AvatarController avatar, PlayerNetworkData playerNetworkData)
        {
            float receiveTimeDelta = Time.unscaledTime - playerNetworkData.lastDataReceiveTime;
            // Fresh data, at most 0.05 s old, turns local simulation off and pulls the avatar
            // toward the received state.
            if (receiveTimeDelta <= 0.05f)
            {
                avatar.IsEnabledLocalTransformSimulation = false;
                // if maxPredictionTime reached than we need just apply networkData immediately
                if (playerNetworkData.isMaxPredictionTimeReached)
                {
                    playerNetworkData.isMaxPredictionTimeReached = false;
                    avatar.character.transform.position = playerNetworkData.lastNetworkPos;
                    avatar.WishDirection = playerNetworkData.lastNetworkWishDirection;
                    avatar.Velocity = playerNetworkData.lastNetworkVelocity;
                }
                else
                {
                    // This is the fraction of the remaining gap closed this frame: at 60 fps,
                    // 0.0167 / 0.1 ≈ 0.17. Vector3.Lerp clamps t to 1, so a frame longer than 0.1
                    // s snaps fully.
                    float interpolationTimeDelta = Time.unscaledDeltaTime / InterpolationTime;
                    avatar.character.transform.position = Vector3.Lerp(avatar.character.transform.position, playerNetworkData.lastNetworkPos, interpolationTimeDelta);
                    avatar.WishDirection = Vector3.Lerp(avatar.WishDirection, playerNetworkData.lastNetworkWishDirection, interpolationTimeDelta);
                    avatar.Velocity = Vector3.Lerp(avatar.Velocity, playerNetworkData.lastNetworkVelocity, interpolationTimeDelta);
                }
            }
            else if (receiveTimeDelta < MaxPredictionTime)
            {
                // Data between 0.05 s and 1 s old keeps the avatar moving by local simulation with
                // the last received wish direction and velocity.
                avatar.IsEnabledLocalTransformSimulation = true;
                avatar.WishDirection = playerNetworkData.lastNetworkWishDirection;
                avatar.Velocity = playerNetworkData.lastNetworkVelocity;
                // The stored position follows the simulated one from here on, so it no longer
                // holds the packet's position.
                playerNetworkData.lastNetworkPos = avatar.character.transform.position;
            }
            else
            {
                // At 1 s or older, simulation stops so the avatar drifts no further. The flag
                // makes the next fresh data snap instead of lerping across a possibly large gap.
                avatar.IsEnabledLocalTransformSimulation = false;
                playerNetworkData.isMaxPredictionTimeReached = true;
            }
        }

        private const float MaxPredictionTime = 1f;
        private const float InterpolationTime = 0.1f;

        private class PlayerNetworkData
        {
            public Vector3 lastNetworkPos;
            public Vector3 lastNetworkWishDirection;
            public Vector3 lastNetworkVelocity;
            public float lastDataReceiveTime;
            public bool isMaxPredictionTimeReached;
        }
    }
}
