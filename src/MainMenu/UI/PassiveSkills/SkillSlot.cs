/*
 * Shows one passive skill in a button slot and reports clicks on it. Init runs once, from Awake or
 * from whichever setter comes first, and finds the child SkillImage and the Button before either
 * is used.
 */
using Client.Network.Lobby.Skills;
using Client.UI;
using UnityEngine;
using UnityEngine.UI;

namespace Client.MainMenu.UI.PassiveSkills
{
    internal class SkillSlot : MonoBehaviour
    {
        public event SkillSlotAction OnClick;

        private SkillImage skillImage;
        private Button button;

        private bool inited;

        public Skill CurrentSkill { get; private set; }

        public int SlotNum { get; set; }

        public bool Interactable
        {
            set
            {
                if (!inited)
                {
                    Init();
                }

                button.interactable = value;
            }
        }

        public void SetSkill(Skill skill)
        {
            if (!inited)
            {
                Init();
            }

            CurrentSkill = skill;
            skillImage.SetSkill(skill, false);
        }

        private void Awake()
        {
            if (!inited)
            {
                Init();
            }
        }

        private void Init()
        {
            inited = true;
            skillImage = transform.FindChildComponent<SkillImage>("SkillImage");
            button = GetComponent<Button>();
            // The listener reads CurrentSkill and SlotNum when the click happens, so later
            // SetSkill calls or SlotNum changes need no new listener.
            button.onClick.AddListener(() => OnClick?.Invoke(CurrentSkill, SlotNum));
        }
    }
}
