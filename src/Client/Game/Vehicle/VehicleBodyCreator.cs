using Client.MonoBehaviours;
using UnityEngine;

namespace Client.Game.Vehicle
{
    /// <summary>
    /// A body collider of a vehicle prefab (what shots and aiming hit). Init takes it out of the vehicle, so that it is no part of
    /// the vehicle's rigidbody, and points it at the vehicle through a ColliderParent; it then follows the pose it had on the vehicle,
    /// and is switched on and off with the vehicle.
    /// </summary>
    public class VehicleBodyCreator : MonoBehaviour
    {
        private Transform target;
        private Vector3 localPosition;
        private Quaternion localRotation;

        internal void Init()
        {
            target = transform.parent;
            localPosition = transform.localPosition;
            localRotation = transform.localRotation;

            ColliderParent colliderParent = GetComponent<ColliderParent>();
            if (colliderParent == null)
            {
                colliderParent = gameObject.AddComponent<ColliderParent>();
            }
            colliderParent.parent = GetComponentInParent<Rigidbody>().gameObject;
            transform.SetParent(null, true);
        }

        internal void SetActive(bool active)
        {
            gameObject.SetActive(active);
        }

        private void LateUpdate()
        {
            if (target != null)
            {
                transform.SetPositionAndRotation(target.TransformPoint(localPosition), target.rotation * localRotation);
            }
        }
    }
}
