/*
 * A card that shows one skill's localized name, description and image, and lets the image handle
 * presses and drags. Pointer events on the card are forwarded to the image, and the image's click
 * callback is passed on through onClick. The card can also change its background opacity and play
 * highlight animations.
 */
using System;
using Client.Network.Lobby.Skills;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;


namespace Client.UI
{
    public class SkillCard : MonoBehaviour, IDragHandler, IPointerDownHandler, IPointerUpHandler
    {
        public Action<Skill> onClick;

        private RectTransform rectTransform;
        private Image background;

        private Text nameText;
        private ITextMeshProUGUIAdapter descText;

        private SkillImage image;

        private bool highlightState;
        private Animation highlightAnimation;

        public ISkillImageDragProvider skillImageDragProvider
        {
            // This reaches into the image found in Awake, so assign it only after Awake has run.
            set
            {
                image.dragProvider = value;
            }
        }

        /// <summary>
        /// Starts at 0, so a first SetHighlightValue(0) returns early and leaves the background
        /// color as it was.
        /// </summary>
        private int highlightValue;

        void Awake()
        {
            rectTransform = GetComponent<RectTransform>();
            nameText = transform.FindChildComponent<Text>("AbilityName");
            descText = transform.FindChildComponent<ITextMeshProUGUIAdapter>("AbilityDesc");
            image = transform.FindChildComponent<SkillImage>("AbilityImage");
            image.onClick = OnSkillImageClick;

            highlightAnimation = GetComponent<Animation>();
            background = GetComponent<Image>();
        }
        public void SetEmpty()
        {
            nameText.text = "";
            descText.Text = "";
            image.SetEmpty();
        }

        public void SetSkill(Skill skill)
        {
            // Keys are a prefix plus the skill name, so a skill named Fire looks up skillNameFire
            // and skillDescFire.
            nameText.text      = LocalizationManager.GetLocalizedValue("skillName" + skill.Name);
            descText.Text      = LocalizationManager.GetLocalizedValue("skillDesc" + skill.Name);
            image.SetSkill(skill, false);
        }
        public void OnSkillImageClick(Skill skill)
        {
            onClick?.Invoke(skill);
        }

        public void SetHighlightValue(int t)
        {
            if(highlightValue == t)
                return;
            highlightValue = t;

            // Only the sign matters: positive gives full alpha, negative 0.4 and zero 0.75, so 3
            // and 5 both give 1.
            if(highlightValue > 0)
            {
                background.color = new Color(1f, 1f, 1f, 1f);
            }else if(highlightValue < 0)
            {
                background.color = new Color(1f, 1f, 1f, 0.4f);
            }else
            {
                background.color = new Color(1f, 1f, 1f, 0.75f);
            }
        }
        public void SetHighlightState(bool state)
        {
            // highlightState starts false, so the hide animation plays only after a show.
            if(highlightState == state)
                return;
            highlightState = state;

            if(highlightState)
            {
                highlightAnimation.Play("HighlightScaleShow");
            }else
            {
                highlightAnimation.Play("HighlightScaleHide");
            }
        }
        public bool ContainsPoint(Vector3 pos)
        {
            // With no camera passed, the test suits Screen Space Overlay canvases, and pos is a
            // screen position.
            return RectTransformUtility.RectangleContainsScreenPoint(rectTransform, pos);
        }

        #region IPointerDownHandler implementation
        public void OnPointerDown(PointerEventData eventData)
        {
            // In Unity's event system, mouse buttons have negative pointer ids and touches count
            // up from 0, so only the mouse and the first touch reach the image.
            if (eventData.pointerId > 0) return;

            image.OnPointerDown(eventData);
        }
        #endregion

        #region IDragHandler implementation
        public void OnDrag(PointerEventData eventData)
        {
            if (eventData.pointerId > 0) return;

            image.OnDrag(eventData);
        }
        #endregion

        #region IPointerUpHandler implementation
        public void OnPointerUp(PointerEventData eventData)
        {
            if (eventData.pointerId > 0) return;

            image.OnPointerUp(eventData);
        }
        #endregion
    }
}
