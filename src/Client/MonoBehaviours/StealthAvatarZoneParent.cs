/*
 * On Awake each instance takes the next value of a static counter, starting at 1, and every NewId
 * read uses one up.
 */
using UnityEngine;

namespace Client.MonoBehaviours
{
    public class StealthAvatarZoneParent : MonoBehaviour
    {
        internal static int NewId => ++idSequence;
        internal int Id { get; private set; }

        private static int idSequence;

        private void Awake()
        {
            Id = NewId;
        }
    }
}
