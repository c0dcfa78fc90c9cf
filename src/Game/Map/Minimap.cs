/*
 * Drives the HUD minimap, which shows the part of the world texture around the local player by
 * feeding a _ScaleOffset vector to the image's material, plus a heading marker, airdrop markers
 * inside the visible range, an arrow toward the next safe zone's centre and a count of living
 * avatars nearby. Update does nothing while the minimap is hidden or there is no local avatar;
 * otherwise it refreshes all of these every frame, with the avatar count limited to once a second.
 * The zone arrow reads whatever SetSafeZoneInfo last stored. Clicking the minimap hides it and
 * enables the full map.
 */
using System.Collections.Generic;
using Client.Game.HUD;
using Client.Game.Zone;
using Client.UI;
using UnityEngine;
using UnityEngine.UI;

namespace Client.Game.Map
{
    internal class Minimap
    {
        /// <summary>
        /// Shows the nearby-avatar count, hiding the icon and emptying the label when the count is
        /// zero.
        /// </summary>
        private class Radar
        {
            private Image humanImage;
            private ITextMeshProUGUIAdapter label;

            public Radar(Transform transform)
            {
                humanImage = transform.FindChildComponent<Image>("HumanImg");
                label = transform.FindChildComponent<ITextMeshProUGUIAdapter>("NearEnemiesCountText");
            }

            public void SetEnemiesAmount(int amount)
            {
                humanImage.enabled = amount != 0;
                label.Text = amount == 0 ? string.Empty : amount.ToString();
            }
        }

        /// <summary>
        /// UpdateZoneCenterMarker sets this state itself on every visible frame, so a value set
        /// here lasts only until the next Update.
        /// </summary>
        public bool ZoneCenterMarkerEnabled
        {
            get => zoneCenterMarker.gameObject.activeSelf;
            set => zoneCenterMarker.gameObject.SetActive(value);
        }

        internal Minimap(HUDView hud)
        {
            gameManager = hud.gameManager;

            // Only the x and z parts of worldSize and worldOrigin feed the scale and offset; the y
            // values of 8 and 0 are not read.
            worldSize = new Vector3(gameManager.World.right - gameManager.World.left, 8, gameManager.World.top - gameManager.World.bottom);
            worldOrigin = new Vector3(gameManager.World.left, 0f, gameManager.World.bottom);

            Transform transform = hud.canvas.transform.Find("Minimap");
            root = transform.gameObject;
            mapImage = transform.Find<RawImage>("RawImage");
            mapImage.texture = gameManager.World.map;
            marker = transform.Find("Marker") as RectTransform;
            // The template marker becomes pool entry 0 and is reused for the first airdrop in
            // range.
            airdropMarkers.Add(transform.Find("LootMarker") as RectTransform);
            zoneCenterMarker = transform.Find("ZoneCenterMarker");
            radar = new Radar(transform.Find("NearEnemiesBg"));

            // Starts hidden until UpdateZoneCenterMarker finds the player outside the next zone.
            zoneCenterMarker.gameObject.SetActive(false);

            transform.GetComponent<Button>().onClick.AddListener(() =>
            {
                Disable();
                gameManager.HUD.map.Enabled = true;
            });

            transform.SetAsLastSibling();
        }

        internal void SetFogTexture(RenderTexture texture)
        {
            mapImage.material.SetTexture("_Area", texture);
        }

        internal void Enable()
        {
            root.SetActive(true);
        }

        internal void Disable()
        {
            root.SetActive(false);
        }

        internal void Update()
        {
            // Every update step below reads the local avatar's transform, so this guard is what
            // lets them skip their own null checks.
            if (!root.activeSelf || gameManager.AvatarManager.LocalAvatar is null) return;

            UpdateMinimap();
            SetMarkerRotation(marker, gameManager.AvatarManager.LocalAvatar.character.transform);
            UpdateAirdropMarkers();
            UpdateZoneCenterMarker();
            UpdateNearEnemiesAmountLabel();
        }

        public void SetSafeZoneInfo(ZoneInfo safeZoneInfo)
        {
            this.safeZoneInfo = safeZoneInfo;
        }

        private void UpdateZoneCenterMarker()
        {
            AvatarController localAvatar = gameManager.AvatarManager.LocalAvatar;

            if (localAvatar is not null)
            {
                Vector3 playerPosition = localAvatar.character.transform.position;
                playerPosition.y = 0f;
                // The zone centre is treated as relative to the world's bottom-left corner, so the
                // origin is added to get world x and z; heights are zeroed so only horizontal
                // distance counts.
                Vector3 offset = new Vector3(safeZoneInfo.nextZone.center.x, 0f, safeZoneInfo.nextZone.center.y) +
                                 worldOrigin - playerPosition;

                // Inside the next zone's radius the arrow is hidden, since there is nowhere to
                // point.
                if (offset.sqrMagnitude < safeZoneInfo.nextZone.radius * safeZoneInfo.nextZone.radius)
                {
                    if (zoneCenterMarker.gameObject.activeSelf)
                    {
                        zoneCenterMarker.gameObject.SetActive(false);
                    }
                    return;
                }

                if (!zoneCenterMarker.gameObject.activeSelf)
                {
                    zoneCenterMarker.gameObject.SetActive(true);
                }

                // Angle from the offset to +x around +y: an offset along +x gives 0 and one along
                // +z gives 90, which turns the arrow counter-clockwise to match the map's z-up
                // layout.
                var angle = Vector3.SignedAngle(offset, Vector3.right, Vector3.up);
                var rot = Quaternion.Euler(0, 0, angle);
                zoneCenterMarker.transform.rotation = rot;
            }
        }

        private void UpdateMinimap()
        {
            if (gameManager.AvatarManager.LocalAvatar is null) return;
            // The range is the full width of the visible window in world units.
            float minimapRange = gameManager.World.ModifiedMinimapRange;

            float mapWidth = mapImage.rectTransform.rect.width;
            float mapHeight = mapImage.rectTransform.rect.height;

            Vector2 scale;
            // Scale is the fraction of the texture shown and offset the texture coordinate of the
            // window's bottom-left corner. Example: a world 1000 wide, range 100 and player 500
            // from the origin give scale 0.1 and offset 0.45, a window from 0.45 to 0.55 centred
            // on the player.
            scale.x = minimapRange / worldSize.x;
            scale.y = minimapRange / worldSize.z;

            Vector3 playerPosition = gameManager.AvatarManager.LocalAvatar.character.transform.position;
            Vector2 offset;
            offset.x = (playerPosition.x - worldOrigin.x - minimapRange * 0.5f) / worldSize.x;
            offset.y = (playerPosition.z - worldOrigin.z - minimapRange * 0.5f) / worldSize.z;

            cameraRight = gameManager.CameraController.transform.right;

            mapImage.material.SetVector("_ScaleOffset", new Vector4(scale.x, scale.y, offset.x, offset.y));
        }

        private void UpdateAirdropMarkers()
        {
            var count = 0;
            foreach (var airdrop in gameManager.AirdropManager.Airdrops)
            {
                // Only airdrops inside the visible window take a pool entry, so count advances
                // just for those.
                if (SetMarker(airdropMarkers, airdrop.airdropBox.transform.position, count, out RectTransform marker))
                {
                    // Last sibling draws the marker above the minimap image and other children.
                    marker.SetAsLastSibling();
                    ++count;
                }
            }

            ClearMarkers(airdropMarkers, count);
        }

        /// <summary>
        /// Returns false with a null marker when the point falls outside the window, leaving the
        /// pool untouched.
        /// </summary>
        private bool SetMarker(List<RectTransform> markers, Vector3 worldPosition, int count, out RectTransform marker)
        {
            if (GetMarkerPosition(worldPosition, out Vector2 mapPosition))
            {
                if (markers.Count == count)
                {
                    // The pool grows by cloning entry 0 only when all entries are in use; it never
                    // shrinks.
                    marker = GameObject.Instantiate(markers[0], markers[0].parent);
                    markers.Add(marker);
                }
                else
                {
                    marker = markers[count];
                    marker.gameObject.SetActive(true);
                }

                marker.anchoredPosition = mapPosition;
                return true;
            }

            marker = null;
            return false;
        }

        private void ClearMarkers(List<RectTransform> markers, int count)
        {
            for (var i = count; i < markers.Count; ++i)
            {
                markers[i].gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Scales the offset from the player so the range spans the image width. Example: range 100
        /// and width 200 put an airdrop 30 units east at x 60, inside the ±100 limit, while one 60
        /// units east lands at 120 and is rejected. The test is per axis, so the window is square.
        /// </summary>
        private bool GetMarkerPosition(Vector3 worldPosition, out Vector2 position)
        {
            float minimapRange = gameManager.World.ModifiedMinimapRange;

            // Reads the local avatar without a null check; Update's guard provides one.
            Vector3 offset = worldPosition - gameManager.AvatarManager.LocalAvatar.character.transform.position;

            float mapWidth = mapImage.rectTransform.rect.width;
            float mapHeight = mapImage.rectTransform.rect.height;

            position.x = offset.x / minimapRange * mapWidth;
            position.y = offset.z / minimapRange * mapHeight;

            if (Mathf.Abs(position.x) > mapWidth * 0.5f || Mathf.Abs(position.y) > mapHeight * 0.5f)
            {
                return false;
            }

            return true;
        }

        private void SetMarkerRotation(Transform marker, Transform player)
        {
            // Only yaw is used; it is negated because positive world yaw turns clockwise seen from
            // above while positive UI z rotation turns counter-clockwise.
            float angle = player.rotation.eulerAngles.y;
            marker.rotation = Quaternion.Euler(0, 0, -angle);
        }

        private void UpdateNearEnemiesAmountLabel()
        {
            AvatarController avatarController = gameManager.AvatarManager.LocalAvatar;
            // Accumulates frame time and recounts once it reaches one second, then restarts from
            // zero, dropping any time left over.
            lastEnemiesUpdateTime += Time.deltaTime;
            if (lastEnemiesUpdateTime < enemiesUpdateInterval) return;

            lastEnemiesUpdateTime = 0;

            if (avatarController != null)
            {
                var n = 0;

                for (var i = 0; i < gameManager.AvatarManager.avatars.Count; ++i)
                {
                    AvatarController avatar = gameManager.AvatarManager.avatars[i];
                    // Counts each non-local avatar that is not dead and lies within the 2500
                    // squared-distance limit of the local player.
                    if (!avatar.isLocalAvatar && avatar.CurrentState != AvatarController.State.Dead &&
                        avatarController.character.transform.position.SqrDistance(avatar.character.transform.position) < enemiesScanSqrDst)
                    {
                        ++n;
                    }
                }

                radar.SetEnemiesAmount(n);
            }
            else
            {
                radar.SetEnemiesAmount(0);
            }
        }

        /// <summary>
        /// Seconds between recounts of nearby avatars.
        /// </summary>
        private const float enemiesUpdateInterval = 1.0f;
        private const float enemiesScanSqrDst = 2500f;  // 50*50

        private readonly GameManager gameManager;
        private readonly GameObject root;
        private readonly RawImage mapImage;
        private readonly RectTransform marker;
        private readonly List<RectTransform> airdropMarkers = new List<RectTransform>();
        private readonly Transform zoneCenterMarker;

        private Vector3 cameraRight;
        private Vector3 worldSize;
        private Vector3 worldOrigin;
        /// <summary>
        /// Seconds since the last recount, reset to zero after each one.
        /// </summary>
        private float lastEnemiesUpdateTime;
        private Radar radar;
        private ZoneInfo safeZoneInfo;
    }
}
