/*
 * Shows HUD pointers for other avatars that are visible on the map or audible but lie outside the
 * camera's side planes. This only happens while the local avatar's weapon is ready. For each such
 * avatar, Update casts a horizontal ray toward the point where the camera's view line crosses the
 * avatar's height. GetScreenPoint finds where that ray hits a side of the view frustum, and a
 * pointer showing the rounded distance is placed there if the distance is 50 units or less.
 * Pointers come from two pools, one per marker kind, which grow by cloning their first element;
 * entries not used this frame are hidden.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Client.Game
{
    internal class ScreenMarkerManager
    {
        /// <summary>
        /// A pooled marker: its RectTransform and the child Text that shows the distance.
        /// </summary>
        private struct Pointer
        {
            public RectTransform transform;
            public Text text;

            public object Clone()
            {
                RectTransform newPointerTransform = (RectTransform)Object.Instantiate(transform, transform.parent, false);
                Text newPointerText = newPointerTransform.transform.Find("Text").GetComponent<Text>();
                return new Pointer()
                {
                    transform = newPointerTransform,
                    text = newPointerText
                };
            }
        }

        private readonly GameManager gameManager;
        private readonly Transform screenMarkers;

        /// <summary>
        /// Index 0 of each pool is the prefab child found by InitializePointers and serves as the
        /// template for clones. The pools never shrink.
        /// </summary>
        private readonly System.Collections.Generic.List<Pointer> pointers;
        private readonly System.Collections.Generic.List<Pointer> soundPointers;

        private readonly Camera camera;

        internal ScreenMarkerManager(GameManager gameManager)
        {
            camera = Camera.main;
            this.gameManager = gameManager;
            // The prefab must contain children named Pointer and SoundPointer, each with a child
            // named Text.
            Transform pointerObj = Resources.Load<Transform>("Prefabs/UI/HUD/ScreenMarkers");
            screenMarkers = Object.Instantiate(pointerObj, gameManager.HUD.canvas.transform);
            InitializePointers("Pointer", out pointers);
            InitializePointers("SoundPointer", out soundPointers);
        }

        internal void Update()
        {
            // These count the pointers used this frame in each pool. Every entry at or after these
            // indices is hidden at the end of Update.
            int pointerIndex = 0;
            int soundPointerIndex = 0;
            // CalculateFrustumPlanes returns the planes in the order left, right, bottom, top,
            // near, far. GetScreenPoint uses only the first four.
            Plane[] frustumPlanes = GeometryUtility.CalculateFrustumPlanes(camera);
            if (gameManager.AvatarManager.LocalAvatar != null && gameManager.AvatarManager.LocalAvatar.CurWeaponState == AvatarController.WeaponState.Ready)
            {
                foreach (AvatarController avatar in gameManager.AvatarManager.avatars)
                {
                    if (!avatar.isLocalAvatar && avatar.CurrentState != AvatarController.State.None)
                    {
                        if (avatar.VisibleOnMap || avatar.Audible)
                        {
                            Vector3 avatarPos = avatar.character.transform.position;

                            // Move camera position to avatar height
                            Vector3 cameraPos = camera.transform.position;
                            Vector3 cameraDirection = camera.transform.forward;
                            // Slides the camera position along its forward vector until its y
                            // equals the avatar's. For example, a camera at y 20 looking along (0,
                            // -0.5, 0.866) moves to y 0 and 34.64 further along z. The ray built
                            // below is therefore horizontal.
                            cameraPos -= cameraDirection / cameraDirection.y * (cameraPos.y - avatarPos.y);

                            cameraDirection = cameraPos - avatarPos;
                            cameraDirection.Normalize();
                            Ray ray = new Ray(avatarPos, cameraDirection);
                            if (GetScreenPoint(frustumPlanes, ray, out Vector3 screenPoint))
                            {
                                // World-space distance from the avatar to where its ray meets the
                                // frustum side, rounded to an integer.
                                int distance = Mathf.RoundToInt(Vector3.Distance(screenPoint, avatarPos));

                                if (distance <= 50)
                                {
                                    Vector2 pointerPos = (Vector2)camera.WorldToScreenPoint(screenPoint);
                                    Pointer pointer;
                                    // An avatar that is both visible on the map and audible gets a
                                    // regular pointer. Sound pointers are used only for avatars
                                    // that are audible but not visible.
                                    if (avatar.VisibleOnMap)
                                    {
                                        pointer = GetPointer(pointers, pointerIndex++);
                                    }
                                    else
                                    {
                                        pointer = GetPointer(soundPointers, soundPointerIndex++);
                                    }

                                    pointer.transform.gameObject.SetActive(true);
                                    pointer.transform.position = pointerPos;
                                    pointer.text.text = distance.ToString();

                                    // The ray direction and the camera's right vector are remapped
                                    // into the screen's x-y plane, and the pointer's rotation is
                                    // taken between them. The text is then given no world
                                    // rotation, so the number stays upright.
                                    cameraDirection.y = cameraDirection.z;
                                    cameraDirection.z = 0f;
                                    Vector3 cameraRight = camera.transform.right;
                                    cameraRight.y = -cameraRight.x;
                                    cameraRight.x = cameraRight.z;
                                    cameraRight.z = 0f;
                                    pointer.transform.rotation = Quaternion.FromToRotation(cameraRight, cameraDirection);
                                    pointer.text.transform.rotation = Quaternion.Euler(0f, 0f, 0f);
                                }
                            }
                        }
                    }
                }
            }

            for (int i = pointerIndex; i < pointers.Count; i++)
            {
                pointers[i].transform.gameObject.SetActive(false);
            }

            for (int i = soundPointerIndex; i < soundPointers.Count; i++)
            {
                soundPointers[i].transform.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// For each side plane, the ray origin must lie on the plane's outer side (GetSide is
        /// false, since frustum normals face inward), and the ray must hit the plane. The hit point
        /// must also lie inside the other three side planes. An origin inside all four planes
        /// yields false, so such avatars get no pointer.
        /// </summary>
        private static bool GetScreenPoint(Plane[] planes, Ray ray, out Vector3 point)
        {
            float enter;
            if (!planes[0].GetSide(ray.origin) && planes[0].Raycast(ray, out enter))
            {
                point = ray.origin + enter * ray.direction;
                if (planes[1].GetSide(point) && planes[2].GetSide(point) && planes[3].GetSide(point))
                {
                    return true;
                }
            }

            if (!planes[1].GetSide(ray.origin) && planes[1].Raycast(ray, out enter))
            {
                point = ray.origin + enter * ray.direction;
                if (planes[0].GetSide(point) && planes[2].GetSide(point) && planes[3].GetSide(point))
                {
                    return true;
                }
            }

            if (!planes[2].GetSide(ray.origin) && planes[2].Raycast(ray, out enter))
            {
                point = ray.origin + enter * ray.direction;
                if (planes[1].GetSide(point) && planes[0].GetSide(point) && planes[3].GetSide(point))
                {
                    return true;
                }
            }

            if (!planes[3].GetSide(ray.origin) && planes[3].Raycast(ray, out enter))
            {
                point = ray.origin + enter * ray.direction;
                if (planes[1].GetSide(point) && planes[2].GetSide(point) && planes[0].GetSide(point))
                {
                    return true;
                }
            }

            point = Vector3.zero;
            return false;
        }

        private void InitializePointers(string pointerObjName, out System.Collections.Generic.List<Pointer> pointersPool)
        {
            // The template object starts hidden and becomes entry 0 of the pool.
            RectTransform targetTransform = screenMarkers.Find(pointerObjName) as RectTransform;
            pointersPool = new System.Collections.Generic.List<Pointer>()
            {
                new Pointer() { transform = targetTransform, text = targetTransform.Find("Text").GetComponent<Text>() }
            };
            targetTransform.gameObject.SetActive(false);
        }

        private Pointer GetPointer(System.Collections.Generic.List<Pointer> pool, int index)
        {
            // Clones the template until the index exists. Update requests indices in increasing
            // order, one at a time, so each call adds at most one clone.
            while (pool.Count - 1 < index)
            {
                Pointer clone = (Pointer)pool[0].Clone();
                pool.Add(clone);
            }

            return pool[index];
        }
    }
}
