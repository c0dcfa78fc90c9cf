/*
 * Passes each collision that has at least one contact to onCollision, which must already be
 * assigned.
 */
using System;
using UnityEngine;

namespace Client.MonoBehaviours
{
    public class CollisionDetector : MonoBehaviour
    {
        internal Action<Collision> onCollision;

        void OnCollisionEnter(Collision collision)
        {
            if (collision.contacts.Length < 1)
                return;

            onCollision(collision);
        }
    }
}
