/*
 * Triggers a short camera shake whenever BusCollision runs.
 */
using UnityEngine;

namespace Client.MonoBehaviours
{
    public sealed class CamShake : MonoBehaviour
    {
        private void BusCollision()
        {
                CameraShake.Shake(.4f, .6f);
        }
    }
}
