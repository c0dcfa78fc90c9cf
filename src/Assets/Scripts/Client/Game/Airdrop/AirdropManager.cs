/*
 * Runs the local-multiplayer airdrop cycle. Each wave from the settings first creates airdrops at
 * spawn points drawn from a shrinking pool, then drops them once game time passes the wave's drop
 * delay. Update drives everything once per frame: it ticks every airdrop, lets a freshly landed
 * box destroy nearby vehicles, tracks the nearest box for the world marker, and fills an
 * open-progress bar while the local player stands still beside one. When the bar fills, the box is
 * opened, the open is requested through GameManager, and ChestManager drops items with Rarity.Epic
 * at the box.
 */
using System.Collections.Generic;
using System.Linq;
using Client.Game.HUD;
using Client.Game.Items;
using Client.Game.Vehicle;
using Client.Game.Zone;
using Client.MonoBehaviours;
using UnityEngine;

namespace Client.Game.Airdrop
{
    internal class AirdropManager
    {
        internal readonly GameManager gameManager;

        /// <summary>
        /// This is the nearest unopened airdrop to the local player, in any state, whose LifeTime
        /// is within worldMarkerMaxTime. It is null when there is no local avatar or no such box,
        /// and it is rebuilt from scratch on every Update.
        /// </summary>
        internal Airdrop NearestAirdrop { get; private set; }
        internal ICollection<Airdrop> Airdrops => airdrops.Values;
        internal bool DropInProgress => message1Showed;
        internal float DropTimeLeft => Settings.Instance.airdropSettings.airdropWaves[currentAirdropWaveIndex].dropDelay - gameManager.GameTime;

        private readonly Dictionary<int, Airdrop> airdrops = new Dictionary<int, Airdrop>();
        /// <summary>
        /// Positions are read once from the children of the AirdropSpawnPoints object and stay null
        /// outside LocalMultiplayer. The array is reordered in place: indices below
        /// minAirdropAvailableSpawnPoint are used or excluded, and the rest are still available.
        /// </summary>
        private readonly Vector3[] airdropSpawnPoints;

        private int minAirdropAvailableSpawnPoint;
        private int airdropSequenceId;

        private Airdrop nearestAvailableForOpenAirdrop;
        private Vector3 lastPlayerPos;
        private bool message1Showed;
        private int currentAirdropWaveIndex;

        internal AirdropManager(GameManager gameManager)
        {
            this.gameManager = gameManager;

            // Update returns at once in other modes, and it is the only path that reaches the
            // spawn-point methods, so the null array is not read there.
            if (gameManager.gameMode != GameManager.GameMode.LocalMultiplayer) return;

            var parent = GameObject.Find("AirdropSpawnPoints").transform;
            airdropSpawnPoints = new Vector3[parent.childCount];
            for (int i = 0; i < airdropSpawnPoints.Length; i++)
            {
                airdropSpawnPoints[i] = parent.GetChild(i).position;
            }
        }

        internal void OpenAirdrop(int id)
        {
            if (!airdrops.TryGetValue(id, out var airdrop))
            {
                return;
            }
            airdrop.Open();
        }

        internal void Update()
        {
            if (gameManager.gameMode != GameManager.GameMode.LocalMultiplayer) return;

            var player = gameManager.AvatarManager.LocalAvatar;

            var prevNearestAirdrop = nearestAvailableForOpenAirdrop;
            nearestAvailableForOpenAirdrop = null;
            NearestAirdrop = null;

            var nearestAirdropDistance = float.MaxValue;
            foreach (var airdrop in airdrops.Values)
            {
                airdrop.Update();

                // A box that has just landed destroys at most one live vehicle within
                // vehicleCrashDistance per frame. When it destroys one, vehicleChecked stays
                // false, so the next frame checks again. The flag is set only on a frame that
                // finds no vehicle in range, and that ends the check for this box.
                if (airdrop.CurrentState == Airdrop.State.Dropped && !airdrop.vehicleChecked)
                {
                    bool checkCarCrashLater = false;
                    foreach (var vehicle in gameManager.VehicleManager.vehicles.Values)
                    {
                        if (vehicle.Destroyed)
                        {
                            continue;
                        }
                        if ((vehicle.gameObject.transform.position - airdrop.airdropBox.transform.position).sqrMagnitude <= Settings.Instance.airdropSettings.vehicleCrashDistance * Settings.Instance.airdropSettings.vehicleCrashDistance)
                        {
                            gameManager.VehicleManager.DestroyVehicle(vehicle.Id);
                            player = gameManager.AvatarManager.LocalAvatar;
                            checkCarCrashLater = true;
                            break;
                        }
                    }
                    if (!checkCarCrashLater)
                    {
                        airdrop.vehicleChecked = true;
                    }
                }

                if (airdrop.IsOpened)
                {
                    continue;
                }

                if (player != null)
                {
                    var distanceSqr = (player.character.transform.position - airdrop.airdropBox.transform.position).sqrMagnitude;

                    // Among landed boxes within openDistance, the last one in dictionary order
                    // becomes the candidate, and any earlier in-range candidate from the same pass
                    // has its progress zeroed.
                    if (airdrop.CurrentState == Airdrop.State.Dropped && distanceSqr <
                        Settings.Instance.airdropSettings.openDistance * Settings.Instance.airdropSettings.openDistance)
                    {
                        if (nearestAvailableForOpenAirdrop != null && nearestAvailableForOpenAirdrop != airdrop)
                            nearestAvailableForOpenAirdrop.OpenProgress = 0;

                        nearestAvailableForOpenAirdrop = airdrop;
                    }

                    // Boxes older than worldMarkerMaxTime can still be opened but are left out of
                    // the marker search.
                    if (airdrop.LifeTime > Settings.Instance.airdropSettings.worldMarkerMaxTime) continue;

                    if (distanceSqr < nearestAirdropDistance)
                    {
                        nearestAirdropDistance = distanceSqr;
                        NearestAirdrop = airdrop;
                    }
                }
                else
                {
                    nearestAvailableForOpenAirdrop = null;
                }
            }

            if (prevNearestAirdrop != null && prevNearestAirdrop != nearestAvailableForOpenAirdrop)
            {
                prevNearestAirdrop.OpenProgress = 0;
            }

            if (player != null && nearestAvailableForOpenAirdrop != null)
            {
                var pos = player.character.transform.position;
                // Standing still is judged by the distance moved since the last frame that had a
                // candidate, not scaled by frame time, so the first frame beside a box compares
                // against an older position. Progress adds deltaTime/openTime each frame; with
                // openTime 3 the bar fills after 3 seconds without moving, and any larger step
                // resets it to 0.
                if ((pos - lastPlayerPos).sqrMagnitude < Settings.Instance.airdropSettings.maxMoveSpeedForOpen * Settings.Instance.airdropSettings.maxMoveSpeedForOpen)
                {
                    nearestAvailableForOpenAirdrop.OpenProgress += Time.deltaTime / Settings.Instance.airdropSettings.openTime;
                    if (nearestAvailableForOpenAirdrop.OpenProgress >= 1)
                    {
                        nearestAvailableForOpenAirdrop.Open();
                        gameManager.RequestAirdropOpen(nearestAvailableForOpenAirdrop.id);
                        GetAirdropItems(nearestAvailableForOpenAirdrop.airdropBox.transform.position);

                        nearestAvailableForOpenAirdrop = null;
                    }
                }
                else
                {
                    nearestAvailableForOpenAirdrop.OpenProgress = 0;
                }

                lastPlayerPos = pos;
            }

            var airdropWaves = Settings.Instance.airdropSettings.airdropWaves;

            if (currentAirdropWaveIndex < airdropWaves.Length)
            {
                var airdropWave = airdropWaves[currentAirdropWaveIndex];
                // In phase one, once messageDelay has passed, spawn points are refreshed and the
                // wave's amount of airdrops is created, and message1Showed makes this happen once
                // per wave. It runs before the drop check, so a frame that passes both delays
                // creates the wave's airdrops before they are dropped, the wave index advances and
                // the flag clears.
                if (!message1Showed && gameManager.GameTime > airdropWave.messageDelay)
                {
                    message1Showed = true;

                    RefreshSpawnPoints();
                    for (int i = 0; i < airdropWave.amount; i++)
                    {
                        CreateAirdrop();
                    }

                    gameManager.HUD.ShowNotification(HUDView.NotificationType.Airdrop, LocalizationManager.GetLocalizedValue("notificationAirdrop1"), 5);
                }

                if (gameManager.GameTime > airdropWave.dropDelay)
                {
                    foreach (var airdrop in airdrops.Values)
                    {
                        if (airdrop.CurrentState == Airdrop.State.Prepare)
                        {
                            airdrop.Drop();
                        }
                    }

                    ++currentAirdropWaveIndex;
                    message1Showed = false;

                    gameManager.HUD.ShowNotification(HUDView.NotificationType.Airdrop,
                        LocalizationManager.GetLocalizedValue("notificationAirdrop2"), 5);
                }
            }
        }

        /// <summary>
        /// Points where IsPointInGreenZone is false are swapped down to the boundary and the
        /// boundary is advanced, so they are never picked again, while green points stay above it.
        /// For example, [G, N, G] with boundary 0 becomes [N, G, G] with boundary 1. No swap is
        /// needed while no green point has been seen, because i then equals the boundary.
        /// </summary>
        private void RefreshSpawnPoints()
        {
            ZoneInfoProcessor zone = gameManager.ZoneInfoProcessor;
            int spawnPointsInGreen = 0;
            for (var i = minAirdropAvailableSpawnPoint; i < airdropSpawnPoints.Length; i++)
            {
                var spawnPoint = airdropSpawnPoints[i];
                if (zone.IsPointInGreenZone(spawnPoint))
                {
                    ++spawnPointsInGreen;
                    continue;
                }
                if (spawnPointsInGreen > 0)
                {
                    airdropSpawnPoints[i] = airdropSpawnPoints[minAirdropAvailableSpawnPoint];
                    airdropSpawnPoints[minAirdropAvailableSpawnPoint] = spawnPoint;
                }

                ++minAirdropAvailableSpawnPoint;
            }
        }

        /// <summary>
        /// A random available point is swapped down to the boundary, which then advances, so each
        /// point is handed out at most once. The generator is seeded with the game's random seed
        /// plus the remaining count, so the same seed and pool give the same pick. With no points
        /// left, it logs an error and returns the zero vector without consuming anything.
        /// </summary>
        private Vector3 GetRandomSpawnPoint()
        {
            var length = airdropSpawnPoints.Length - minAirdropAvailableSpawnPoint;

            if (length == 0)
            {
                Debug.LogError("Could not get airdrop spawn point!");
                return Vector3.zero;
            }

            var seed = gameManager.random.GetSeed() + (ulong)length;

            var rngState = default(RNGState);
            RandomXoroshiro.Seed(ref rngState, seed);
            var globalSpawnPointIndex = RandomXoroshiro.NextInt(ref rngState, length) + minAirdropAvailableSpawnPoint;

            var spawnPoint = airdropSpawnPoints[globalSpawnPointIndex];
            airdropSpawnPoints[globalSpawnPointIndex] = airdropSpawnPoints[minAirdropAvailableSpawnPoint];
            airdropSpawnPoints[minAirdropAvailableSpawnPoint] = spawnPoint;

            ++minAirdropAvailableSpawnPoint;

            return spawnPoint;
        }

        private void CreateAirdrop()
        {
            var spawnPoint = GetRandomSpawnPoint();
            var airdropId = airdropSequenceId++;

            airdrops[airdropId] = new Airdrop(airdropId, spawnPoint, OnAirdropCollision);
        }

        /// <summary>
        /// When the box hits an avatar's character, the method requests a hit on that avatar
        /// through the bot or player request, passing its id in both id arguments. Otherwise it
        /// destroys a live vehicle whose object was hit, and any other object is ignored.
        /// </summary>
        private void OnAirdropCollision(GameObject gameObject)
        {
            var avatarController = gameManager.AvatarManager.avatars.FirstOrDefault(a => a.character.gameObject == gameObject);
            if (avatarController != null)
            {
                if (avatarController.IsBot)
                {
                    gameManager.RequestHitBot(avatarController.id, avatarController.id, -5, 500, (int)WeaponType.Error, false);
                }
                else
                {
                    gameManager.RequestHitPlayer(avatarController.id, avatarController.id, -5, 500, false);
                }
                return;
            }

            var vehicle = gameManager.VehicleManager.vehicles.Values.FirstOrDefault(v => !v.Destroyed && v.gameObject == gameObject);

            if (vehicle != null)
            {
                gameManager.VehicleManager.DestroyVehicle(vehicle.Id);
            }
        }

        private void GetAirdropItems(Vector3 pos)
        {
            gameManager.ChestManager.DropChestItems(0, Rarity.Epic, pos);
        }
    }
}
