/*
 * Shows a clickable finishing button and a ground circle for each other avatar that is kneeling
 * and visible to cameras, so the local avatar can finish it. Each Update call stores the local
 * avatar, adds buttons for newly qualifying avatars, then updates each tracked button or queues
 * its removal, and finally returns queued buttons to a stack pool for reuse. A button turns
 * interactable and its circle red only while the local avatar is standing within the finishing
 * distance. Clicking a button hands the victim to the local avatar.
 */
using System;
using System.Collections.Generic;
using Client.MonoBehaviours;
using UnityEngine;
using UnityEngine.UI;

namespace Client.Game.HUD
{
    /// <summary>
    /// Displays finishing buttons for visible knee-state enemies.
    /// </summary>
    internal class KneeStateEnemiesUI
    {
        /// <summary>
        /// Parent canvas for every button created here; it also supplies the camera used to place
        /// them.
        /// </summary>
        private Canvas canvas;

        private AvatarController localAvatar;
        /// <summary>
        /// Holds exactly one button per tracked avatar. AvatarsFree looks entries up by these keys,
        /// so each queued avatar must still be a key.
        /// </summary>
        private Dictionary<AvatarController, FinishingButton> activeButtons = new Dictionary<AvatarController, FinishingButton>();
        /// <summary>
        /// Hidden buttons kept for reuse, so a new kneeling enemy does not cause another prefab to
        /// be instantiated.
        /// </summary>
        private Stack<FinishingButton> buttonsPool = new Stack<FinishingButton>();
        /// <summary>
        /// Avatars whose buttons must be released. It is filled during the dictionary loop in
        /// UpdateButtons and drained afterwards, because removing entries while enumerating a
        /// Dictionary throws.
        /// </summary>
        private Stack<AvatarController> avatarsToFree = new Stack<AvatarController>();

        public KneeStateEnemiesUI(Canvas canvas)
        {
            this.canvas = canvas;
        }

        /// <summary>
        /// The three steps run in this order so that buttons added for new avatars are checked in
        /// the same call, and removals happen only after enumeration ends.
        /// </summary>
        public void Update(AvatarController localAvatar, IEnumerable<AvatarController> avatars)
        {
            this.localAvatar = localAvatar;
            UpdateAvatars(avatars);
            UpdateButtons();
            AvatarsFree();
        }
        
        private void UpdateAvatars(IEnumerable<AvatarController> avatars)
        {
            foreach (var avatar in avatars)
            {
                if (avatar == null || avatar.character == null) continue;

                // The ContainsKey check stops a second button being made for an avatar already
                // shown. A button is added even if the local avatar is not standing, and
                // UpdateButtons then frees it in the same call.
                if (avatar.CurrentState == AvatarController.State.Knee && avatar.character.IsVisibleForCameras
                    && !avatar.isLocalAvatar && !activeButtons.ContainsKey(avatar))
                {
                    var button = GetButton();
                    // SetTarget runs before SetActive(true) so that a reused button, whose tracker
                    // target was cleared on release, follows the new avatar.
                    button.SetTarget(avatar);
                    activeButtons.Add(avatar, button);
                    button.SetActive(true);
                }
            }
        }
        
        private void UpdateButtons()
        {
            foreach (var avatarButton in activeButtons)
            {
                var avatar = avatarButton.Key;
                var button = avatarButton.Value;

                // An entry is released when its avatar is gone, hidden or no longer kneeling, or
                // when the local avatar is missing or not in the Foot state.
                if (avatar == null || avatar.character == null || !avatar.character.IsVisibleForCameras
                    || avatar.CurrentState != AvatarController.State.Knee || localAvatar == null
                    || localAvatar.CurrentState != AvatarController.State.Foot)
                {
                    avatarsToFree.Push(avatar);
                    continue;
                }
                
                button.Update();
                
                var maxFinishingDistance = Settings.Instance.kneeStateSettings.maxFinishingDistance;
                // Squared distances are compared to skip a square root. With a finishing distance
                // of 3 the threshold is 9, so an enemy 2.5 away (6.25) gets an interactable button
                // and one 3.5 away (12.25) does not.
                var distanceSqr = localAvatar == null
                    ? float.MaxValue
                    : (avatar.character.transform.position - localAvatar.character.transform.position).sqrMagnitude;
                button.Interactable = distanceSqr < maxFinishingDistance * maxFinishingDistance;
            }
        }
        
        private void AvatarsFree()
        {
            while (avatarsToFree.Count > 0)
            {
                var avatar = avatarsToFree.Pop();
                // Each popped avatar was pushed from activeButtons during this call's loop, so the
                // indexer finds it.
                var button = activeButtons[avatar];
                activeButtons.Remove(avatar);

                button.SetActive(false);
                buttonsPool.Push(button);
            }
        }

        /// <summary>
        /// Reuses a pooled button when one exists. Otherwise it builds a new one whose click
        /// handler reads the localAvatar field at click time, so it uses the avatar from the latest
        /// Update.
        /// </summary>
        private FinishingButton GetButton()
        {
            if (buttonsPool.Count == 0)
            {
                return new FinishingButton(canvas)
                {
                    onClicked = victimAvatar =>
                    {
                        if (localAvatar == null) return;
                        // The click only records the chosen victim on the local avatar through
                        // CanFinishEnemy.
                        localAvatar.CanFinishEnemy = victimAvatar;
                    }
                };
            }

            return buttonsPool.Pop();
        }

        /// <summary>
        /// One screen-space button and one world-space circle for a single target avatar. Instances
        /// are pooled and retargeted by the outer class.
        /// </summary>
        private class FinishingButton
        {
            private ObjectTrackerForUI tracker;
            private Button button;

            private AvatarController target;
            private GameObject active;
            private GameObject notActive;

            private Circle circle;
            public Action<AvatarController> onClicked;

            private Canvas buttonsCanvas;

            public FinishingButton(Canvas canvas)
            {
                var buttonPrefab = Resources.Load<Button>("Prefabs/UI/HUD/FinishingButton");

                // All buttons share one container canvas under the given canvas. The first button
                // built creates it, stretched over the parent and placed first among its siblings.
                var buttonsCanvasContainerTransform = canvas.transform.Find("FinishingButtons");
                if (!buttonsCanvasContainerTransform)
                {
                    buttonsCanvasContainerTransform = new GameObject("FinishingButtons", new System.Type[] { typeof(Canvas), typeof(GraphicRaycaster) }).transform;
                    buttonsCanvasContainerTransform.transform.SetParent(canvas.transform, false);

                    var rectTransform = (RectTransform)buttonsCanvasContainerTransform.transform;
                    buttonsCanvasContainerTransform.SetAsFirstSibling();
                    rectTransform.anchorMin = Vector2.zero;
                    rectTransform.anchorMax = Vector2.one;
                    rectTransform.sizeDelta = Vector2.zero;
                }

                buttonsCanvas = buttonsCanvasContainerTransform.GetComponent<Canvas>();
                // Overriding sorting with order -1 makes the buttons draw beneath canvases at the
                // default order 0.
                buttonsCanvas.overrideSorting = true;
                buttonsCanvas.sortingOrder = -1;

                button = GameObject.Instantiate(buttonPrefab, buttonsCanvasContainerTransform, false);
                button.onClick.AddListener(OnButtonClick);

                // The tracker gets the container canvas, the parent canvas's camera and this
                // button's RectTransform. Its Update is driven from FinishingButton.Update, and
                // its Target is set by SetTarget and SetActive.
                tracker = new ObjectTrackerForUI(buttonsCanvas, canvas.worldCamera);
                tracker.SetUITarget((RectTransform)button.transform);
                tracker.Offset = new Vector2(0, 20);

                active = button.transform.Find("Active").gameObject;
                notActive = button.transform.Find("NotActive").gameObject;

                circle = new Circle();
            }

            public bool Interactable
            {
                get => button.interactable;
                set
                {
                    // Returns early when the Active and NotActive children already show the
                    // requested state, so the circle's color fade is not restarted every frame.
                    if (active.activeSelf == value && notActive.activeSelf != value)
                        return;
                    
                    button.interactable = value;
                    active.SetActive(value);
                    notActive.SetActive(!value);

                    circle.AnimEnabled = value;
                    // Red while in range and white otherwise. SetColor only sets a target that
                    // Circle.UpdateColor fades toward over later frames.
                    Color color = value ? Color.red : Color.white;
                    circle.SetColor(color);
                }
            }

            public void SetTarget(AvatarController avatar)
            {
                target = avatar;
                tracker.Target = avatar.character.transform;
            }

            public void Update()
            {
                tracker.Update();
                // The circle is moved to 0.25 above the target, and its color advanced, only while
                // a target is set.
                if (target != null)
                {
                    circle.SetPosition(target.character.transform.position + Vector3.up * 0.25f);
                    circle.Update();
                }
            }

            public void SetActive(bool value)
            {
                // Clearing the tracker target on release means a pooled button tracks nothing
                // until SetTarget is called again.
                if (!value)
                {
                    tracker.Target = null;
                }

                button.gameObject.SetActive(value);
                circle.SetActive(value);
            }

            private void OnButtonClick()
            {
                onClicked?.Invoke(target);
            }

            /// <summary>
            /// A ring drawn in the world around the target, made of a main sprite and a child
            /// sprite that is shown only while the button is interactable.
            /// </summary>
            private class Circle
            {
                private SpriteRenderer circleMain;
                private SpriteRenderer circleAnim;

                private Color targetColor;
                private bool updateColor;

                public Circle()
                {
                    circleMain = Resources.Load<SpriteRenderer>("Prefabs/FinishingCircle");
                    // Instantiated with no parent, so the circle sits at the scene root and
                    // SetPosition moves it directly in world space.
                    circleMain = UnityEngine.Object.Instantiate(circleMain, null, false);
                    circleAnim = circleMain.transform.GetChild(0).GetComponent<SpriteRenderer>();

                    // Twice the finishing distance makes the circle's size the diameter of the
                    // finishing range, for example 6 for a distance of 3.
                    var size = Settings.Instance.kneeStateSettings.maxFinishingDistance * 2;
                    SetSize(size);
                }

                public bool AnimEnabled
                {
                    get => circleAnim.gameObject.activeSelf;
                    set => circleAnim.gameObject.SetActive(value);
                }

                public void SetActive(bool active)
                {
                    // The child sprite's scale is reset to one each time the circle is shown or
                    // hidden.
                    circleAnim.transform.localScale = Vector3.one;
                    circleMain.gameObject.SetActive(active);
                }

                public void SetColor(Color color)
                {
                    targetColor = color;
                    updateColor = true;
                }

                public void SetPosition(Vector3 position)
                {
                    circleMain.transform.position = position;
                }

                public void SetSize(float size)
                {
                    circleMain.size = circleAnim.size = new Vector2(size, size);
                }

                public void Destroy()
                {
                    UnityEngine.Object.Destroy(circleMain.gameObject);
                }

                public void Update()
                {
                    UpdateColor();
                }

                private void UpdateColor()
                {
                    if (!updateColor) return;

                    // The lerp factor is deltaTime times 10. At 60 frames per second that is about
                    // 0.17, so each frame closes about a sixth of the remaining gap.
                    circleMain.color =
                        Color.Lerp(circleMain.color, targetColor, Time.deltaTime * 10);
                    // The child sprite takes the main sprite's RGB but keeps its own alpha.
                    circleAnim.color = new Color(circleMain.color.r, circleMain.color.g,
                        circleMain.color.b, circleAnim.color.a);
                    // Fading stops once the main color compares equal to the target, until
                    // SetColor starts it again.
                    updateColor = circleMain.color != targetColor;
                }
            }
        }
    }
}
