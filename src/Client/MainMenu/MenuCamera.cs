/*
 * Eases a world camera and a character camera toward targets chosen by `LookAtCharacter` and
 * `LookAtChest`. It also fades a global shader value. The look methods only set targets, and
 * `Update` moves the look point, both fields of view, the character camera's local z and the fade
 * a fraction of the way each frame. `Awake` seeds the targets from the unzoomed character view.
 */
using UnityEngine;

namespace Client.MainMenu
{
    class MenuCamera : MonoBehaviour
    {
        [SerializeField]
        Transform characterTransformZoom = null;
        [SerializeField]
        Transform characterTransform = null;
        [SerializeField]
        Transform chestTransform = null;
        [SerializeField]
        Camera characterCam = null;
        [SerializeField]
        Camera worldCam = null;

        [SerializeField]
        float zoomSpeed = 2.0f;
        [SerializeField]
        float defaultFOV = 60.0f;
        [SerializeField]
        float zoomFOV = 30.0f;
        [SerializeField]
        float playerCameraZoomFOV = 75.0f;

        [SerializeField]
        float playerCameraOffset = 1.5f;

        /// <summary>
        /// These targets are written by the look methods and approached in `Update`.
        /// </summary>
        float FOVTarget;
        float playerCameraOffsetTarget;
        float playerCameraFovTarget;
        Vector3 currentTarget;
        Vector3 nextTarget;

        void Awake()
        {
            FOVTarget = defaultFOV;
            playerCameraFovTarget = defaultFOV;
            currentTarget = characterTransform.position;
            nextTarget = currentTarget;
            backgroundFade = 1.0f;
        }

        private float backgroundFade = 1.0f;
        private float backgroundFadeTarget = 1.0f;

        /// <summary>
        /// When zoomed, `offset` is taken in `characterTransformZoom`'s local space. The unzoomed
        /// view ignores it.
        /// </summary>
        public void LookAtCharacter(bool zoomed = false, Vector3 offset = default(Vector3))
        {
            if (zoomed)
            {
                nextTarget = characterTransformZoom.TransformPoint(offset);
                FOVTarget = zoomFOV;
                playerCameraFovTarget = playerCameraZoomFOV;

                playerCameraOffsetTarget = playerCameraOffset;
                backgroundFadeTarget = 0.3f;
            }
            else
            {
                nextTarget = characterTransform.position;
                FOVTarget = defaultFOV;
                playerCameraFovTarget = defaultFOV;

                playerCameraOffsetTarget = 0.0f;
                backgroundFadeTarget = 1.0f;
            }
        }

        /// <summary>
        /// Only the look point changes; the field-of-view, offset and fade targets keep their
        /// previous values.
        /// </summary>
        public void LookAtChest()
        {
            nextTarget = chestTransform.position;
        }

        void Update()
        {
            // Each frame closes a share of the gap; at 60 fps that is 1.5/60, about 2.5%. The snap
            // within 0.05 lets the fade reach its target exactly, which the other eased values
            // never do.
            backgroundFade = Mathf.Lerp(backgroundFade, backgroundFadeTarget, Time.deltaTime * 1.5f);
            if (Mathf.Abs(backgroundFade - backgroundFadeTarget) < 0.05f)
                backgroundFade = backgroundFadeTarget;

            Shader.SetGlobalFloat("_BackgroundFade", backgroundFade);

            currentTarget = Vector3.Lerp(currentTarget, nextTarget, Time.deltaTime * zoomSpeed);
            worldCam.transform.LookAt(currentTarget);

            {
                Vector3 pos = characterCam.transform.localPosition;
                // Only the local z changes, which moves the character camera along its parent's
                // forward axis by the zoom offset.
                pos.z = Mathf.Lerp(pos.z, playerCameraOffsetTarget, Time.deltaTime * zoomSpeed);
                characterCam.transform.localPosition = pos;
            }

            characterCam.fieldOfView = Mathf.Lerp(characterCam.fieldOfView, playerCameraFovTarget, Time.deltaTime * zoomSpeed);
            worldCam.fieldOfView = Mathf.Lerp(worldCam.fieldOfView, FOVTarget, Time.deltaTime * zoomSpeed);
        }
    }
}
