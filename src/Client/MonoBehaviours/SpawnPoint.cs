/*
 * Component holding a single integer zone id.
 */
using UnityEngine;

namespace Client.MonoBehaviours
{
    public class SpawnPoint : MonoBehaviour
    {
        public int zoneId;
    }
    
}
