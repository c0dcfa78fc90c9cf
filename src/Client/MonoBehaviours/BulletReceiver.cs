/*
 * Holds an auto-shoot flag, a bar offset, and a callback taking an AvatarController; in the editor
 * it draws a green sphere at that offset.
 */
using Client.Game;
using UnityEngine;

namespace Client.MonoBehaviours
{
    public sealed class BulletReceiver : MonoBehaviour
    {
        public bool autoShoot;
        public Vector3 autoShotProgressBarLocalPosition;
        internal System.Action<AvatarController> OnAvatarBulletReceived;
        private void OnDrawGizmos()
        {
            Gizmos.color = new Color32(0, 255, 30, 170);
            // The offset is added straight to the world position, so the sphere does not turn or
            // scale with the object.
            Gizmos.DrawSphere(transform.position +  autoShotProgressBarLocalPosition, 0.3f);
        }
    }
}
