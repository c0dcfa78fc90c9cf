using System.Collections.Generic;
using UnityEngine;

namespace Client.MonoBehaviours.Tutorial
{
    /// <summary>
    /// A trigger of the tutorial's railway: it keeps the wagons that are inside it (a wagon switched off no longer counts).
    /// </summary>
    public class WagonsChecker : MonoBehaviour
    {
        private readonly HashSet<Collider> wagons = new HashSet<Collider>();

        internal bool WagonsNotFound
        {
            get
            {
                foreach (Collider wagon in wagons)
                {
                    if (wagon != null && wagon.gameObject.activeInHierarchy)
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        private void OnTriggerEnter(Collider other)
        {
            wagons.Add(other);
        }

        private void OnTriggerExit(Collider other)
        {
            wagons.Remove(other);
        }
    }
}
