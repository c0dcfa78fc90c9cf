/*
 * Drives the three active-skill slots. Each slot pairs a SkillImage with a name label and a "Glow"
 * image whose alpha serves as a highlight. A click on a slot's image is reported through
 * OnSlotClick with the skill and the slot index. During a drag, screen positions are hit-tested
 * against the slot rectangles to brighten the slot under the pointer and to find which slot a
 * skill is dropped on.
 */
using Client.Network.Lobby.Skills;
using Client.UI;
using UnityEngine;
using UnityEngine.UI;

namespace Client.MainMenu.UI.SkillsWindow
{
    internal class ActiveSkills
    {
        public event System.Action<Skill, int> OnSlotClick;

        /// <summary>
        /// The view for one slot; it holds no skill state and only redraws from what Init receives.
        /// </summary>
        class NamedSkill
        {
            private SkillImage skillImage;
            private ITextMeshProUGUIAdapter nameLabel;
            private Image highlight;

            public float HighlightPower
            {
                set
                {
                    // Skips the assignment when the alpha already matches, because the drag code
                    // sets it on every slot on each call.
                    if (highlight.color.a == value)
                    {
                        return;
                    }

                    highlight.color = new Color(highlight.color.r, highlight.color.g, highlight.color.b, value);
                }
            }

            public NamedSkill(SkillImage skillImage, ITextMeshProUGUIAdapter nameLabel, System.Action<Skill> onSkillClick)
            {
                this.nameLabel = nameLabel;
                this.skillImage = skillImage;
                skillImage.onClick = onSkillClick;
                highlight = skillImage.transform.FindChildComponent<Image>("Glow");
            }

            public void Init(Skill skill)
            {
                // A null skill means the slot is unfilled, so the image is cleared and the name is
                // blanked.
                if (skill == null)
                {
                    skillImage.SetEmpty();
                    nameLabel.Text = string.Empty;
                }
                else
                {
                    skillImage.SetSkill(skill, false);
                    nameLabel.Text = LocalizationManager.GetLocalizedValue("skillName" + skill.Name);
                }
            }

            public bool ContainsPoint(Vector3 pos)
            {
                return RectTransformUtility.RectangleContainsScreenPoint(skillImage.transform as RectTransform, pos);
            }
        }

        const int skillsCount = 3;
        GameObject gameObject;

        public bool ActiveSelf { get { return gameObject.activeSelf; } }

        NamedSkill[] skills = new NamedSkill[skillsCount];

        public ActiveSkills(Transform transform)
        {
            gameObject = transform.gameObject;

            for (var i = 0; i < skillsCount; i++)
            {
                // Copies the loop counter so each click delegate keeps its own index. Capturing i
                // directly would give every slot the final value 3.
                var idx = i;
                var skillImage = transform.FindChildComponent<SkillImage>("AbilityImage" + (i + 1));
                var nameLabel = transform.FindChildComponent<ITextMeshProUGUIAdapter>("AbilityName" + (i + 1));
                skills[i] = new NamedSkill(skillImage, nameLabel,
                    delegate (Skill s)
                    {
                        if (OnSlotClick != null)
                        {
                            OnSlotClick(s, idx);
                        }
                    });
            }
        }

        /// <summary>
        /// Turns the highlights off first, then fills slots 0 to SlotsCount − 1. A SlotsCount above
        /// three would index past the array.
        /// </summary>
        public void Init(SkillSet skillSet)
        {
            HighlightEnabled = false;
            for (var slot = 0; slot < skillSet.SlotsCount; slot++)
            {
                skills[slot].Init(skillSet.GetSkill(slot));
            }
        }

        public void ProcessSkillDrag(Vector2 pos, Skill skill)
        {
            for (var i = 0; i < skills.Length; i++)
            {
                if (skills[i].ContainsPoint(pos))
                {
                    // The slot under the pointer is fully lit (alpha 1) and the rest are dimmed to
                    // 0.7, the same level HighlightEnabled uses.
                    skills[i].HighlightPower = 1f;
                }
                else
                {
                    skills[i].HighlightPower = .7f;
                }
            }
        }

        /// <summary>
        /// Returns the first slot whose rectangle contains the point, or -1 when the point is over
        /// none of them.
        /// </summary>
        public int GetSkillNumByPos(Vector2 pos)
        {
            for (var i = 0; i < skills.Length; i++)
            {
                if (skills[i].ContainsPoint(pos))
                {
                    return i;
                }
            }
            return -1;
        }

        public void SetActive(bool active)
        {
            gameObject.SetActive(active);
        }

        /// <summary>
        /// True lights every glow at 0.7 alpha; false hides them all at 0.
        /// </summary>
        public bool HighlightEnabled
        {
            set
            {
                var h = 0f;
                if (value)
                {
                    h = .7f;
                }

                for (var i = 0; i < skills.Length; i++)
                {
                    skills[i].HighlightPower = h;
                }
            }
        }
    }
}
