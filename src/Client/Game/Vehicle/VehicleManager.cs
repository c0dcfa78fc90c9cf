/// <summary>
/// VehicleManager used to create, store, and destroy vehicles
/// </summary>

using System;
using System.Collections.Generic;
using Client.MonoBehaviours;
using UnityEngine;


namespace Client.Game.Vehicle {
    internal class VehicleManager {
        /// <summary>
        /// Inactive vehicles kept for reuse; the constructor fills it with 21 up front.
        /// </summary>
        private readonly Stack<Vehicle> vehiclePool = new Stack<Vehicle>();

        /// <summary>
        /// Active vehicles keyed by id; DestroyVehicle moves them back into the pool.
        /// </summary>
        internal readonly Dictionary<int, Vehicle> vehicles = new Dictionary<int, Vehicle>();
        internal readonly GameManager gameManager;

        internal event Action<int, int, int, Vector3> OnVehicleHit; // shooter id, vehicle id, damage, position
        /// <summary>
        /// Carries the vehicle id and the relative impact speed from Vehicle.OnCollision.
        /// </summary>
        internal event Action<int, float> OnVehicleCollision;

        /// <summary>
        /// When the pool is empty a new vehicle is built, so the number of vehicles has no cap.
        /// </summary>
        private Vehicle GetVehicleFromPool() {
            Vehicle vehicle;
            if (vehiclePool.Count == 0) {
                vehicle = new Vehicle(this);
            } else {
                vehicle = vehiclePool.Pop();
                vehicle.SetActive(true);
            }

            return vehicle;
        }

        private void PutVehicleIntoPool(Vehicle vehicle) {
            vehicle.SetActive(false);
            vehiclePool.Push(vehicle);
        }

        internal VehicleManager(GameManager gameManager) {
            this.gameManager = gameManager;

            // Builds 21 vehicles ahead of time and keeps them inactive.
            for (var i = 0; i < 20 + 1; i++) {
                var vehicle = new Vehicle(this);
                vehicle.SetActive(false);
                vehiclePool.Push(vehicle);
            }
        }

        internal Vehicle CreateVehicle(int id, Vector3 spawnPoint, Quaternion rotation, int health) {
            // The id is checked before a vehicle leaves the pool, so a duplicate id throws without
            // losing a pooled vehicle.
            if (vehicles.ContainsKey(id)) {
                throw new Exception($"Vehicle with id {id} already created!");
            }

            var vehicle = GetVehicleFromPool();
            vehicle.Reset(id, spawnPoint, rotation, health);
            return vehicles[id] = vehicle;
        }

        internal Vehicle GetVehicle(int id) {
            if (vehicles.TryGetValue(id, out var vehicle))
                return vehicle;

            return null;
        }

        /// <summary>
        /// The range includes maxDistance itself. On a tie the vehicle visited later wins, because
        /// equal distances are not skipped; null means none is in range.
        /// </summary>
        internal Vehicle GetNearestVehicleInRange(Vector3 pos, float maxDistance) {
            Vehicle nearestVehicle = null;
            var nearestVehicleDistance = float.MaxValue;

            foreach (var vehiclePair in vehicles) {
                var distance = Vector3.Distance(vehiclePair.Value.gameObject.transform.position, pos);
                if (distance > maxDistance)
                    continue;
                if (distance > nearestVehicleDistance)
                    continue;

                nearestVehicle = vehiclePair.Value;
                nearestVehicleDistance = distance;
            }

            return nearestVehicle;
        }

        internal Vehicle GetVehicleByGameObject(GameObject gameObject) {
            foreach (var vehicle in vehicles.Values) {
                if (vehicle.gameObject == gameObject)
                    return vehicle;
            }

            return null;
        }

        internal void InvokeCollisionEvent(Vehicle vehicle, float magnitude) {
            OnVehicleCollision?.Invoke(vehicle.Id, magnitude);
        }

        internal bool ProcessVehicleHit(GameObject gameObject, int shooterId, int damage) {
            // A hit on a child collider that carries a ColliderParent is redirected to that
            // parent, so it can match a vehicle's root object.
            var colliderParent = gameObject.GetComponent<ColliderParent>();
            if (colliderParent != null)
                gameObject = colliderParent.parent;

            // Returns true only for a registered vehicle, after raising OnVehicleHit with the
            // rigidbody's position.
            foreach (var vehicle in vehicles.Values) {
                if (gameObject.GetInstanceID() == vehicle.gameObject.GetInstanceID()) {
                    OnVehicleHit?.Invoke(shooterId, vehicle.Id, damage, vehicle.rigidBody.transform.position);
                    return true;
                }
            }

            return false;
        }

        internal void Update() {
            foreach (var vehiclePair in vehicles) {
                vehiclePair.Value.Update();
            }
        }

        /// <summary>
        /// Unknown ids are ignored. The effect is placed before Destroy ejects the occupants; the
        /// vehicle then leaves the dictionary and goes back into the pool inactive.
        /// </summary>
        internal void DestroyVehicle(int id) {
            if (!vehicles.TryGetValue(id, out var vehicle))
                return;
            gameManager.EffectManager.CreateVehicleExplosion(vehicle.gameObject.transform.position,
                vehicle.gameObject.transform.rotation);
            vehicle.Destroy();
            vehicles.Remove(id);
            PutVehicleIntoPool(vehicle);
        }
    }
}
