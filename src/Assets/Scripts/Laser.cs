/*
 * Draws an aiming line from the local avatar's primary weapon along its shot direction. The line
 * ends at the first raycast hit within weapon range, or at full range when nothing is hit. The
 * constructor creates the line object once, and Update must be called every frame to hide or
 * reposition it.
 */
using Client.Game;
using Client.Game.Items;
using UnityEngine;

namespace Client.Game
{
    internal class Laser
    {
        readonly GameManager gameManager;
        readonly LineRenderer lineRenderer;
        /// <summary>
        /// Reused two-point buffer: index 0 is the start and index 1 is the end.
        /// </summary>
        readonly Vector3[] linePositions = new Vector3[2];

        internal Laser(GameManager gameManager)
        {
            this.gameManager = gameManager;
            var laserObject = new GameObject("Laser");
            lineRenderer = laserObject.AddComponent<LineRenderer>();
            lineRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lineRenderer.receiveShadows = false;
            lineRenderer.material = Resources.Load<Material>("Materials/Line");
        }

        internal void Update()
        {
            var avatar = gameManager.AvatarManager.LocalAvatar;
            // Hides the line when there is no local avatar, the weapon isn't ready, the avatar
            // isn't on foot, there is no primary weapon item (negative peek) or spawn point, or
            // consumable aiming is active.
            if (avatar == null ||
                avatar.CurWeaponState != AvatarController.WeaponState.Ready ||
                avatar.CurrentState != AvatarController.State.Foot ||
                avatar.Equipment.PeekItem(EquipmentSlotType.PrimaryWeapon) < 0 ||
                avatar.primaryWeapon.bulletSpawn == null ||
                gameManager.inputManager.IsConsumableAimMode)
            { lineRenderer.enabled = false; return; }

            lineRenderer.enabled = true;

            var origin = avatar.primaryWeapon.bulletSpawn.position;
            var direction = avatar.ShotDirection;


            // Both the ray and the drawn line start 0.1 along the direction, so with direction
            // (0,0,1) the start moves 0.1 in z.
            origin += (direction * 0.1f);

            var range = avatar.attributes.GetCalculatedValue(Attributes.AttributeType.WeaponRange);

            if (Physics.Raycast(origin, direction, out var hit, range, AvatarController.hitMask))
            {
                linePositions[1] = hit.point;
            }
            else
            {
                // On a miss, range 20 with direction (0,0,1) puts the end 20 units ahead in z.
                linePositions[1] = origin + (direction * range);
            }

            linePositions[0] = origin;

            lineRenderer.SetPositions(linePositions);
        }
    }
}
