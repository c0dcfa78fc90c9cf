/*
 * Passes the GameObject of each collider entering the trigger to onEnter, if one is set.
 */
using UnityEngine;

namespace Client.MonoBehaviours
{
    public class AirdropBehaviour : MonoBehaviour
    {
        internal System.Action<GameObject> onEnter;
        
        void OnTriggerEnter(Collider other)
        {
            if (onEnter != null)
                onEnter(other.gameObject);
        }
    }
}
