/*
 * Builds two HUD elements from prefabs under the HUD canvas: an airdrop countdown and a direction
 * marker. Update fades the countdown in while a drop is in progress and shows the time left as
 * minutes and seconds. Otherwise it fades the countdown out at half that speed. When the nearest
 * airdrop is off screen, Update also places the marker on a circle around the canvas anchor. The
 * marker points toward the airdrop relative to the camera's rotation, shows the whole-unit
 * distance and switches its icon once the airdrop has landed.
 */
using Client.Game.Airdrop;
using Client.UI;
using UnityEngine;
using UnityEngine.UI;

namespace Client.Game.HUD
{
    internal class AirdropView
    {
        private readonly HUDView hud;
        private readonly Transform transform;
        private readonly CanvasGroup airdropTimerCanvasGroup;
        private readonly ITextMeshProUGUIAdapter airdropTimerText;

        private readonly GameObject markerObject;

        private readonly GameObject markerImage1;
        private readonly GameObject markerImage2;
        private readonly RectTransform markerRectTransform;
        private readonly RectTransform markerImageRectTransform;
        private readonly Text distanceText;

        
        internal AirdropView(HUDView hud)
        {
            this.hud = hud;

            transform = Object.Instantiate(Resources.Load<Transform>("Prefabs/UI/HUD/AirdropTimer"), hud.canvas.transform, false);

            airdropTimerCanvasGroup = transform.GetComponent<CanvasGroup>();
            airdropTimerText = transform.transform.Find<ITextMeshProUGUIAdapter>("Time");

            // Starts hidden; Update fades it in.
            airdropTimerCanvasGroup.alpha = 0;

            markerObject = Object.Instantiate(Resources.Load<GameObject>("Prefabs/UI/HUD/AirdropWorldMarker"), hud.canvas.transform, false);
            markerRectTransform = markerObject.GetComponent<RectTransform>();
            
            markerImageRectTransform = markerObject.transform.Find<RectTransform>("Image");
            distanceText = markerObject.transform.Find<Text>("Distance");
            
            
            markerImage1 = markerObject.transform.Find("Image1").gameObject;
            markerImage2 = markerObject.transform.Find("Image2").gameObject;

            // Stays hidden until Update finds an airdrop that is not on screen.
            markerObject.SetActive(false);
        }

        internal void Update()
        {
            if (hud.gameManager.AirdropManager.DropInProgress)
            {
                // Alpha rises at 1 per second and, below, falls at 0.5 per second, so fading in
                // takes one second and fading out takes two.
                airdropTimerCanvasGroup.alpha =
                    Mathf.MoveTowards(airdropTimerCanvasGroup.alpha, 1, Time.deltaTime);

                // Time is truncated to whole seconds, so 125.7 becomes "2:05"; only the Minutes
                // component is shown, so 3700 seconds reads "1:40".
                var time = System.TimeSpan.FromSeconds((int) hud.gameManager.AirdropManager.DropTimeLeft);
                airdropTimerText.Text = string.Format("{0:D}:{1:D2}",
                    time.Minutes, time.Seconds);
            }
            else
            {
                float newAlpha = Mathf.MoveTowards(airdropTimerCanvasGroup.alpha, 0, Time.deltaTime * 0.5f);
                airdropTimerCanvasGroup.alpha = newAlpha;
                // While still fading out, the text shows zero time.
                if (newAlpha > 0)
                    airdropTimerText.Text = "0:00";
            }

            var avatar = hud.gameManager.AvatarManager.LocalAvatar;
            var airdrop = hud.gameManager.AirdropManager.NearestAirdrop;
            
            // The marker is hidden when there is no local avatar or airdrop, or when the airdrop
            // itself is visible.
            if (avatar == null || airdrop == null || airdrop.IsVisible)
            {
                markerObject.SetActive(false);
                return;
            }

            Vector3 difference = airdrop.airdropBox.transform.position - avatar.character.transform.position;
            // Flattening y keeps both the heading and the distance horizontal.
            difference.y = 0;
            
            var normalizedDifference = difference.normalized;
            // Atan2(x, z) measures the heading from +z toward +x, and the check below wraps it
            // into 0 to 2π. Subtracting the camera rotation makes the heading relative to the
            // view; an airdrop due +x with camera rotation 0 gives π/2, which places the marker at
            // (400, 0).
            var angle = Mathf.Atan2(normalizedDifference.x, normalizedDifference.z);
            if (angle < 0f)
                angle += Mathf.PI * 2;

            angle -= hud.gameManager.CameraController.CameraRotationRad;
            // The image rotates by the negative heading in degrees so that it points toward the
            // airdrop.
            markerImageRectTransform.localRotation = Quaternion.Euler(new Vector3(0, 0, -angle * Mathf.Rad2Deg));
                
            // The marker sits 400 units from its anchor in the direction of the heading.
            markerRectTransform.anchoredPosition = new Vector2(Mathf.Sin(angle) * 400, Mathf.Cos(angle) * 400);

            markerObject.SetActive(true);
            // Image1 shows while the airdrop is still falling and Image2 once it has dropped.
            markerImage1.SetActive(airdrop.CurrentState != Airdrop.Airdrop.State.Dropped);
            markerImage2.SetActive(airdrop.CurrentState == Airdrop.Airdrop.State.Dropped);

            distanceText.text = ((int) Mathf.Floor(difference.magnitude)).ToString();
            // Identity world rotation keeps the label level whatever its parents' rotation.
            distanceText.rectTransform.rotation = Quaternion.identity;

            // Reached only when the marker is shown, because the early return above skips it;
            // hides the countdown while the avatar is finishing.
            this.transform.gameObject.SetActive(avatar.CurrentState != AvatarController.State.Finishing);
        }
    }
}
