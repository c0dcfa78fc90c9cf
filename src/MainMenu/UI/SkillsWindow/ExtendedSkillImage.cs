/*
 * Extends SkillImage with a lock overlay for skills with a count of zero, which also dims the
 * icon. It adds a "new" badge that moves between its own anchor and a given object depending on
 * their vertical positions.
 */
using Client.Network.Lobby.Skills;
using Client.UI;
using UnityEngine;
using UnityEngine.UI;

namespace Client.MainMenu.UI.SkillsWindow
{
    internal class ExtendedSkillImage : SkillImage
    {
        private Image lockedImg;
        private Image newLabelImg;
        private RectTransform newLabelTransform;
        private Transform newLabelParent;

        protected override void Init()
        {
            base.Init();
            this.newLabelParent = transform.Find("NewLabelPosObj");
            this.newLabelTransform = (RectTransform) newLabelParent.Find("NewLabel");
            newLabelImg = newLabelTransform.FindChildComponent<Image>("Image");
            lockedImg = transform.FindChildComponent<Image>("Locked");
        }

        public override void SetSkill(Skill skill, bool highlighted)
        {
            base.SetSkill(skill, highlighted);
            newLabelTransform.gameObject.SetActive(skill.GetPossessionInfo().IsNew);
            // The overlay is on when the count is zero, and the icon then drops to half alpha; any
            // count above zero keeps alpha 1.
            lockedImg.enabled = skill.count == 0;
            var iconAlpha = lockedImg.enabled ? .5f : 1f;
            // Rewrites the color only when the alpha actually differs.
            if (icon.color.a != iconAlpha)
            {
                icon.color = new Color(icon.color.r, icon.color.g, icon.color.b, iconAlpha);
            }
        }

        public void DisableMarkerNew()
        {
            newLabelTransform.gameObject.SetActive(false);
        }

        public void UpdateNewMarker(Transform minPosObj)
        {
            // A hidden badge is left where it is.
            if (!newLabelTransform.gameObject.activeSelf)
            {
                return;
            }

            // Compares world y positions cut to whole units. When the badge's home anchor is at or
            // below minPosObj, the badge moves under minPosObj with its image shown. Otherwise it
            // returns to its anchor with the image hidden.
            var top = (int) newLabelParent.position.y <= (int) minPosObj.transform.position.y;
            if (top && minPosObj != newLabelTransform.parent)
            {
                newLabelTransform.SetParent(minPosObj, false);
                newLabelImg.gameObject.SetActive(true);
            }
            else if (!top && minPosObj != newLabelParent)
            {
                newLabelTransform.SetParent(newLabelParent, false);
                newLabelImg.gameObject.SetActive(false);
            }
        }
    }
}
