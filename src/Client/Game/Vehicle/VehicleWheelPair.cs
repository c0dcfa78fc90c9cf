using UnityEngine;

namespace Client.Game.Vehicle
{
    /// <summary>
    /// An axle of a vehicle prefab: its two wheel colliders, the meshes that show them, and whether it is driven and steered.
    /// </summary>
    public class VehicleWheelPair : MonoBehaviour
    {
        public WheelCollider leftWheel;
        public WheelCollider rightWheel;
        public GameObject leftWheelMesh;
        public GameObject rightWheelMesh;
        public bool motor;
        public bool steering;
    }
}
