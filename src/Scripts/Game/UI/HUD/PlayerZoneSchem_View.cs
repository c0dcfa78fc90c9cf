/*
 * Shows the local player's position relative to the shrinking play zone and feeds global shader
 * values for the zone vignette. World x and z are taken relative to the world's left-bottom corner
 * to match zone coordinates. The owner stores the current ZoneInfo through SetStateInfo, and
 * UpdatePlayerImage, UpdateRedZoneProgress and UpdateStateTime read it. GetPlayerProgress maps the
 * player's position to 0 on the border of a reference zone and 1 on the border of the next zone.
 */
using Client.Game.Zone;
using Client.UI;
using Client.UI.Concealers;
using Client.UI.Concealers.Builders;
using UnityEngine;
using UnityEngine.UI;

namespace Client.Game.HUD
{
    using Vector2 = UnityEngine.Vector2;
    class PlayerZoneSchemеView
    {
        /// <summary>
        /// Current vignette color. It is eased every frame toward blue or red, starting from the
        /// blue value.
        /// </summary>
        private Color zoneVignetteColor = new Color32(0, 213, 255, 255);


        // Private fields

        private Scrollbar redZoneScrollbar;
        private RectTransform playerRectTransform;
        private ZoneInfo zoneInfo;
        private Vector3 leftBottomCorner;
        private readonly IObjectConcealer concealer;
        private AvatarManager avatarManager;
        private ITextMeshProUGUIAdapter timeLabel;
        private Vector2 directionToCurrentZone;


        // Public methods

        public PlayerZoneSchemеView(AvatarManager avatarManager, Transform canvasTransform, ConcealerBuilder concealerBuilder)
        {
            var root = Object.Instantiate(Resources.Load<Transform>(Client.UI.ResourcesInfo.playerZoneSchemePrefabPath));
            root.transform.SetParent(canvasTransform, false);

            this.redZoneScrollbar = root.FindChildComponent<Scrollbar>("Scrollbar");
            this.timeLabel = root.transform.FindChildComponent<ITextMeshProUGUIAdapter>("Time");
            this.playerRectTransform = (RectTransform)root.Find("PlayerImg");
            this.avatarManager = avatarManager;

            concealerBuilder.IsVisibleAtStart = false;
            concealerBuilder.TargetObject = root.gameObject;
            concealer = concealerBuilder.BuildConcealer();

            // World x and z of the left-bottom corner, subtracted from avatar positions before
            // comparing with zone centers.
            leftBottomCorner = new Vector3(avatarManager.gameManager.World.left, 0, avatarManager.gameManager.World.bottom);
        }

        public bool Enabled
        {
            get
            {
                return concealer.IsVisible;
            }
            set
            {
                if (value)
                {
                    concealer.Show();
                }
                else
                {
                    concealer.Hide();
                }
            }
        }

        public void SetStateInfo(ZoneInfo zoneInfo)
        {
            this.zoneInfo = zoneInfo;
        }

        public void UpdatePlayerImage()
        {
            if (avatarManager.LocalAvatar == null)
            {
                return;
            }
            var plaerCurrentZoneDistent = Vector2.Distance(new Vector2(avatarManager.LocalAvatar.character.transform.position.x - leftBottomCorner.x, avatarManager.LocalAvatar.character.transform.position.z - leftBottomCorner.z), zoneInfo.nextZone.center);
            var prevZoneProgress = GetPlayerProgress(false);
            // The marker is anchored horizontally at the progress measured from the previous zone:
            // 0 on its border, 1 at the next zone.
            playerRectTransform.anchorMin = playerRectTransform.anchorMax = new Vector2(prevZoneProgress, 0.5f);
            playerRectTransform.anchoredPosition = Vector2.zero;

            // This call also refreshes directionToCurrentZone, the unit vector from the current
            // zone's center to the player, which the following lines use.
            var progress = GetPlayerProgress(true);
            var rotation = Quaternion.Euler(0, -avatarManager.gameManager.CameraController.CameraRotationDeg, 0);
            var direction3d = new Vector3(directionToCurrentZone.x, 0, directionToCurrentZone.y);
            // Rotating by the negative camera yaw turns the world direction into a camera-relative
            // one for the shader.
            direction3d = rotation * direction3d;
            Shader.SetGlobalFloat("_ZoneDistance", 1 - progress);
            Shader.SetGlobalVector("_ZoneVector", new Vector2(direction3d.x, direction3d.z));
            // Pulses between 0.62 and 1.38, with Time.time scaled by 4.5 inside the sine.
            Shader.SetGlobalFloat("_AnimationTime", Mathf.Sin(Time.time * 4.5f) * 0.38f + 1);

            // Progress is above 0 only while the player is inside the current zone. Outside it,
            // the color moves toward red twice as fast as it returns to blue.
            if (progress > 0)
            {
                zoneVignetteColor = Color.Lerp(zoneVignetteColor, new Color32(0, 213, 255, 255), Time.deltaTime * 5);
            }
            else
            {
                zoneVignetteColor = Color.Lerp(zoneVignetteColor, Color.red, Time.deltaTime * 10f);
            }
            Shader.SetGlobalColor("_ZoneVignetteColor", zoneVignetteColor);
        }

        public void UpdateRedZoneProgress()
        {
            if (zoneInfo.state != ZoneState.BlueRedDynamic)
            {
                redZoneScrollbar.size = 0;
                return;
            }
            // Fraction of the shrink already done. For example, previous radius 100, next 40 and
            // current 70 give 1 - 30/60 = 0.5. Equal previous and next radii would divide by zero,
            // so the bar is left unchanged.
            var curZoneDistent = zoneInfo.prevZone.radius - zoneInfo.nextZone.radius;
            if (curZoneDistent == 0)
            {
                return;
            }
            var redProgress = zoneInfo.curZone.radius - zoneInfo.nextZone.radius;
            redZoneScrollbar.size = 1 - redProgress / curZoneDistent;
        }

        public void UpdateStateTime(ZoneState state, int minutsLeft, int secondsLeft)
        {
            // In the ZoneLimited state the label keeps its last text.
            if (state.Equals(ZoneState.ZoneLimited))
            {
                return;
            }
            // Two-digit minutes and seconds; 3 and 7 give 03:07.
            timeLabel.Text = string.Format("{0:00}:{1:00}", minutsLeft, secondsLeft);
        }


        // Private methods

        private float GetDistanceBetweenZonesBorders()
        {
            if (avatarManager.LocalAvatar == null)
            {
                return 0;
            }
            Vector2 playerPos = new Vector2(avatarManager.LocalAvatar.character.transform.position.x - leftBottomCorner.x, avatarManager.LocalAvatar.character.transform.position.z - leftBottomCorner.z);
            Vector2 dirZones = zoneInfo.nextZone.center - zoneInfo.prevZone.center;
            // Takes the direction from the player toward the previous center, scaled by the radius
            // difference, and adds the offset between zone centers. The length of the sum is
            // returned.
            Vector2 dirRedZoneAndZoneCenter = (zoneInfo.prevZone.center - playerPos).normalized * (zoneInfo.prevZone.radius - zoneInfo.nextZone.radius);
            Vector2 vRezult = dirRedZoneAndZoneCenter + dirZones;
            return vRezult.magnitude;
        }

        /// <param name="isCurrent">If <c>true</c>, return value is relative to current zone. While <c>false</c> - to previous.</param>
        private float GetPlayerProgress(bool isCurrent)
        {
            if (avatarManager.LocalAvatar == null)
            {
                return 0;
            }
            Vector2 playerPos = new Vector2(avatarManager.LocalAvatar.character.transform.position.x - leftBottomCorner.x, avatarManager.LocalAvatar.character.transform.position.z - leftBottomCorner.z);
            var zoneCenter = isCurrent ? zoneInfo.curZone.center : zoneInfo.prevZone.center;
            var zoneRadius = isCurrent ? zoneInfo.curZone.radius : zoneInfo.prevZone.radius;
            this.directionToCurrentZone = (playerPos - zoneInfo.curZone.center).normalized;
            var distToNextZone = (playerPos - zoneInfo.nextZone.center).magnitude;
            var distToCurZone = (playerPos - zoneCenter).magnitude;
            // Outside the reference circle, or with no avatar, progress is 0. Inside the next zone
            // it is 1.
            if (distToCurZone >= zoneRadius)
            {
                return 0;
            }
            if (distToNextZone <= zoneInfo.nextZone.radius)
            {
                return 1;
            }
            Vector2 zonesDirection = zoneInfo.nextZone.center - zoneCenter;
            Vector2 playerDirection = playerPos - zoneCenter;

            // See more https://ru.wikipedia.org/wiki/Пересечение_луча_и_окружности
            var a = zonesDirection.x;
            var b = zonesDirection.y;
            var c = playerDirection.x;
            var d = playerDirection.y;
            var r1 = zoneRadius;
            var r2 = zoneInfo.nextZone.radius - zoneRadius;

            // Relative to the reference center, the circle at parameter t has center
            // t·zonesDirection and radius r1 + t·r2, giving the reference circle at t = 0 and the
            // next zone at t = 1. The player is on its boundary when |t·zonesDirection -
            // playerDirection|² = (r1 + t·r2)², which expands to A·t² + B·t + C = 0.
            var A = a * a + b * b - r2 * r2;
            var B = -2 * (a * c + b * d + r1 * r2);
            var C = c * c + d * d - r1 * r1;

            // Concentric example with radii 100 and 40 and the player at distance 70: A = -3600, B
            // = 12000, C = -5100, so t = (-12000 + 8400) / -7200 = 0.5, where the interpolated
            // radius is 70. The result is clamped to 0..1.
            var progress = (-B + Mathf.Sqrt(B * B - 4 * A * C)) / (2 * A);
            return Mathf.Clamp01(progress);
        }
    }
}
