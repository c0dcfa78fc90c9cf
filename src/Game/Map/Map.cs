/*
 * Drives the full-screen world map on the HUD. The constructor finds the map objects under the
 * canvas, puts the world texture on the image and computes a linear scale and offset from the
 * world bounds to the image's size. Update does nothing while the map is hidden; otherwise it
 * moves the player marker and one marker per airdrop through that mapping. Airdrop markers come
 * from a pool that starts with the template found in the hierarchy, grows by cloning it and hides
 * leftover entries. Clicking the map hides it and enables the minimap, whose own click handler
 * turns the map back on.
 */
using Client.Game.HUD;
using UnityEngine;
using UnityEngine.UI;

namespace Client.Game.Map
{
    internal class Map
    {
        /// <summary>
        /// The setter calls SetActive only when the state actually changes.
        /// </summary>
        internal bool Enabled
        {
            get => map.activeSelf;
            set
            {
                if (map.activeSelf != value)
                {
                    map.SetActive(value);
                }
            }
        }

        internal Map(HUDView hud)
        {
            gameManager = hud.gameManager;

            map = hud.canvas.transform.Find("Map").gameObject;
            // The child named Map inside the Map object is the image; its size is read once here,
            // so later resizing does not update the scale.
            RectTransform r = map.transform.Find("Map") as RectTransform;
            r.GetComponent<RawImage>().texture = hud.gameManager.World.map;
            marker = r.Find("Marker") as RectTransform;
            // The template marker becomes pool entry 0 and is reused for the first airdrop.
            airdropMarkers.Add(r.Find("LootMarker") as RectTransform);

            // A point maps as p * scale + offset. Example: world left 0 and right 1000 with an
            // image 500 wide give scale 0.5 and offset -250, so world x 0 to 1000 becomes -250 to
            // 250, half the image width either side of zero.
            Vector2 s = new Vector2(gameManager.World.right - gameManager.World.left, gameManager.World.top - gameManager.World.bottom);
            Vector2 o = new Vector2(gameManager.World.left, gameManager.World.bottom);

            Vector2 wh = r.rect.size;
            scale.x = wh.x / s.x;
            scale.y = wh.y / s.y;
            offset.x = -o.x * scale.x - wh.x * 0.5f;
            offset.y = -o.y * scale.y - wh.y * 0.5f;

            map.GetComponent<Button>().onClick.AddListener(() =>
            {
                Enabled = false;
                hud.minimap.Enable();
            });

            // Last sibling is drawn above the other canvas children.
            map.transform.SetAsLastSibling();
        }

        internal void Update()
        {
            if (!map.activeSelf)
            {
                return;
            }

            UpdatePlayerMarker();
            UpdateAirdropMarkers();
        }

        private void UpdatePlayerMarker()
        {
            // With no local avatar the marker keeps its previous position and rotation.
            if (gameManager.AvatarManager.LocalAvatar is not null)
            {
                Transform player = gameManager.AvatarManager.LocalAvatar.character.transform;
                Vector3 position = player.position;
                marker.anchoredPosition = WorldToMapPoint(position);
                Quaternion position1 = player.rotation;
                // Swaps y and z and negates w to turn the avatar's world rotation into a UI one: a
                // pure yaw of θ about y becomes the same rotation as Euler(0, 0, -θ).
                marker.rotation = new Quaternion(position1.x, position1.z, position1.y, -position1.w);
            }
        }

        private void UpdateAirdropMarkers()
        {
            var count = 0;
            foreach (var airdrop in gameManager.AirdropManager.Airdrops)
            {
                var tr = SetMarker(airdropMarkers, airdrop.airdropBox.transform.position, count);
                // Moving each airdrop marker to the front of its siblings draws it beneath the
                // others, such as the player marker.
                tr.SetAsFirstSibling();

                ++count;
            }

            // Pool entries beyond the airdrops placed this frame are hidden, not destroyed, and
            // are reused later.
            ClearMarkers(airdropMarkers, count);
        }

        private RectTransform SetMarker(System.Collections.Generic.List<RectTransform> markers, Vector3 worldPosition,
            int count)
        {
            Vector2 mapPosition = WorldToMapPoint(worldPosition);

            RectTransform marker;
            // The count equals the pool size only when every entry is in use, so a clone of entry
            // 0 is appended; the pool never shrinks, and entry 0 must exist.
            if (markers.Count == count)
            {
                marker = GameObject.Instantiate(markers[0], markers[0].parent);
                markers.Add(marker);
            }
            else
            {
                marker = markers[count];
                marker.gameObject.SetActive(true);
            }

            marker.anchoredPosition = mapPosition;
            return marker;
        }

        private void ClearMarkers(System.Collections.Generic.List<RectTransform> markers, int count)
        {
            for (var i = count; i < markers.Count; ++i)
            {
                markers[i].gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Uses world x and z only; height is ignored.
        /// </summary>
        private Vector2 WorldToMapPoint(Vector3 p)
        {
            Vector2 r;
            r.x = p.x * scale.x + offset.x;
            r.y = p.z * scale.y + offset.y;
            return r;
        }

        private readonly GameManager gameManager;
        private readonly GameObject map;
        private readonly RectTransform marker;
        private readonly System.Collections.Generic.List<RectTransform> airdropMarkers = new System.Collections.Generic.List<RectTransform>();
        private Vector2 scale;
        private Vector2 offset;
    }
}
