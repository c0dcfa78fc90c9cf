/*
 * Smooths remote vehicles on this client using network snapshots. The two Update...NetworkData
 * methods store the latest position, rotation, velocity and arrival time for each vehicle id and
 * record whether the vehicle has a driver. They skip vehicles that are missing, destroyed or
 * driven by the local avatar. Update runs each frame, drops entries whose vehicle is gone or now
 * driven locally, and calls UpdateVehicle for the rest. UpdateVehicle follows the snapshot,
 * simulates locally or freezes, depending on how long ago the last snapshot arrived.
 */
using Client.Game.Vehicle;
using UnityEngine;
using System.Collections.Generic;

namespace Client.Game
{
    internal class VehicleNetworkSyncManager
    {
        /// <summary>
        /// predictionOnLastFrame makes sure the network velocity is copied into the rigidbody only
        /// once each time local simulation starts. isMaxPredictionTimeReached records that
        /// prediction gave up, so the next fresh snapshot sets the body directly.
        /// </summary>
        class VehicleNetworkData
        {
            public Vector3 lastNetworkPos;
            public Quaternion lastNetworkRot;
            public Vector3 lastNetworkVelocity;

            public float lastDataReceiveTime;
            public bool isMaxPredictionTimeReached;
            public bool predictionOnLastFrame;
            public bool notControlled;
        }

        /// <summary>
        /// Seconds without snapshots after which prediction stops; InterpolationTime sets the
        /// per-frame follow rate in UpdateVehicle.
        /// </summary>
        const float MaxPredictionTime = 1f;
        const float InterpolationTime = 0.2f;

        readonly MultiplayerGameManager multiplayerGameManager;
        readonly Dictionary<int, VehicleNetworkData> data = new Dictionary<int, VehicleNetworkData>();
        /// <summary>
        /// Ids are gathered during iteration and removed afterwards, because a Dictionary cannot be
        /// modified while it is being enumerated.
        /// </summary>
        readonly List<int> cachedIdsForRemove = new List<int>();

        internal VehicleNetworkSyncManager(MultiplayerGameManager multiplayerGameManager)
        {
            this.multiplayerGameManager = multiplayerGameManager;
        }

        internal void UpdateControlledVehicleNetworkData(int vehicleId, Vector3 position, Quaternion rotation, 
            Vector3 velocity, int controlsRaw)
        {
            Vehicle.Vehicle vehicle = multiplayerGameManager.VehicleManager.GetVehicle(vehicleId);
            
            if(vehicle == null || vehicle.Destroyed) { return; }
            if(vehicle.DriverId == multiplayerGameManager.AvatarManager.LocalAvatarId) { return; }

            if (!data.TryGetValue(vehicleId, out VehicleNetworkData vehicleNetworkData))
            {
                vehicleNetworkData = data[vehicleId] = new VehicleNetworkData();
            }
            
            vehicleNetworkData.notControlled = false;
            
            vehicleNetworkData.lastNetworkPos = position;
            vehicleNetworkData.lastNetworkRot = rotation;
            vehicleNetworkData.lastNetworkVelocity = velocity;
            // Driven vehicles also carry packed control input, which is decoded into the vehicle's
            // controls.
            vehicle.controls.LoadFromInt(controlsRaw);
            vehicleNetworkData.lastDataReceiveTime = Time.unscaledTime;
        }
        
        internal void UpdateNotControlledVehicleNetworkData(int vehicleId, Vector3 position, Quaternion rotation, 
            Vector3 velocity)
        {
            Vehicle.Vehicle vehicle = multiplayerGameManager.VehicleManager.GetVehicle(vehicleId);
            
            if(vehicle == null || vehicle.Destroyed) { return; }
            if(vehicle.DriverId == multiplayerGameManager.AvatarManager.LocalAvatarId) { return; }

            if (!data.TryGetValue(vehicleId, out VehicleNetworkData vehicleNetworkData))
            {
                vehicleNetworkData = data[vehicleId] = new VehicleNetworkData();
            }

            vehicleNetworkData.notControlled = true;
            
            vehicleNetworkData.lastNetworkPos = position;
            vehicleNetworkData.lastNetworkRot = rotation;
            vehicleNetworkData.lastNetworkVelocity = velocity;
            vehicleNetworkData.lastDataReceiveTime = Time.unscaledTime;
        }

        internal void Update()
        {
            foreach (KeyValuePair<int, VehicleNetworkData> pair in data)
            {
                Vehicle.Vehicle vehicle = multiplayerGameManager.VehicleManager.GetVehicle(pair.Key);

                if (vehicle == null || vehicle.DriverId == multiplayerGameManager.AvatarManager.LocalAvatarId)
                {
                    cachedIdsForRemove.Add(pair.Key);
                    continue;
                }

                VehicleNetworkData vehicleNetworkData = pair.Value;
                UpdateVehicle(vehicle, vehicleNetworkData);
            }

            foreach (int id in cachedIdsForRemove)
            {
                data.Remove(id);
            }
            cachedIdsForRemove.Clear();
        }

        private void UpdateVehicle(Vehicle.Vehicle vehicle, VehicleNetworkData vehicleNetworkData)
        {
            // A vehicle with no driver simulates locally with zero throttle and the brake held,
            // seeded once with the last network velocity.
            if (vehicleNetworkData.notControlled)
            {
                vehicle.IsEnabledLocalSimulation = true;
                vehicle.controls.throttle = 0;
                vehicle.controls.brake = true;
                
                if (!vehicleNetworkData.predictionOnLastFrame)
                {
                    vehicleNetworkData.predictionOnLastFrame = true;
                    vehicle.rigidBody.velocity = vehicleNetworkData.lastNetworkVelocity;
                }
                
                return;
            }
            
            float timeFromLastDataReceive = Time.unscaledTime - vehicleNetworkData.lastDataReceiveTime;
            
            // For a fresh snapshot at most 0.08 s old, physics is turned off and the transform is
            // pulled toward the snapshot. If prediction had timed out, the rigidbody is set to the
            // snapshot at once instead.
            if (timeFromLastDataReceive <= 0.08)
            {
                vehicle.IsEnabledLocalSimulation = false;
                vehicleNetworkData.predictionOnLastFrame = false;
                    
                if (vehicleNetworkData.isMaxPredictionTimeReached)
                {
                    vehicleNetworkData.isMaxPredictionTimeReached = false;
                    vehicle.rigidBody.position = vehicleNetworkData.lastNetworkPos;
                    vehicle.rigidBody.rotation = vehicleNetworkData.lastNetworkRot;
                    vehicle.rigidBody.velocity = vehicleNetworkData.lastNetworkVelocity;
                    return;
                }

                // The factor is frame time over 0.2 s: at 60 fps it is about 0.083, closing
                // roughly 8% of the remaining gap each frame.
                float interpolateFactor = Time.unscaledDeltaTime / InterpolationTime;
                
                vehicle.gameObject.transform.position = Vector3.Lerp(
                    vehicle.gameObject.transform.position, 
                    vehicleNetworkData.lastNetworkPos, 
                    interpolateFactor);
                
                vehicle.gameObject.transform.rotation = Quaternion.Lerp(
                    vehicle.gameObject.transform.rotation, 
                    vehicleNetworkData.lastNetworkRot, 
                    interpolateFactor);
            }
            else if (timeFromLastDataReceive < MaxPredictionTime)
            {
                // Between 0.08 s and 1 s without data, the vehicle runs its own physics from the
                // last velocity, and the stored pose follows the simulated one.
                vehicle.IsEnabledLocalSimulation = true;
                
                vehicleNetworkData.lastNetworkPos = vehicle.gameObject.transform.position;
                vehicleNetworkData.lastNetworkRot = vehicle.gameObject.transform.rotation;
                
                if (!vehicleNetworkData.predictionOnLastFrame)
                {
                    vehicleNetworkData.predictionOnLastFrame = true;
                    vehicle.rigidBody.velocity = vehicleNetworkData.lastNetworkVelocity;
                }
            }
            else
            {
                // After a full second without data, local simulation is turned off and the vehicle
                // stays put until a snapshot arrives.
                vehicle.IsEnabledLocalSimulation = false;
                
                vehicleNetworkData.isMaxPredictionTimeReached = true;
            }
        }
    }
}
