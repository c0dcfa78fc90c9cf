/*
 * Stores one GameObject reference in a public field named parent.
 */
using UnityEngine;

namespace Client.MonoBehaviours
{
    public class ColliderParent : MonoBehaviour
    {
        public GameObject parent;
    }
}
