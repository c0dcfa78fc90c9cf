/*
 * Fills one inventory row from a Skill: the inner SkillSlot, the localized name and description,
 * the cost, and which of the three action buttons is visible. Child labels are looked up lazily on
 * the first SetSkill. The buy, select and unselect buttons all raise OnClick with the slot's
 * current skill and slot number, so a listener tells the actions apart only by that skill's state.
 */
using Client.Network.Lobby.Skills;
using Client.UI;
using UnityEngine;
using UnityEngine.UI;

namespace Client.MainMenu.UI.PassiveSkills
{
    internal class InventorySkillSlot : MonoBehaviour
    {
        [SerializeField] private SkillSlot skillSlot;
        [SerializeField] private Button unselectBtn;
        [SerializeField] private Button selectBtn;
        [SerializeField] private Button buyBtn;

        public event SkillSlotAction OnClick;
        private ITextMeshProUGUIAdapter descrLabel;
        private ITextMeshProUGUIAdapter costLabel;
        private ITextMeshProUGUIAdapter nameLabel;

        private bool inited;

        public void SetSkill(Skill skill)
        {
            // The lookups run once, on the first SetSkill, so a row can be filled before anything
            // else has set it up.
            if (!inited)
            {
                Init();
            }

            skillSlot.SetSkill(skill);
            costLabel.Text = skill.cost.ToString();
            descrLabel.Text = LocalizationManager.GetLocalizedValue("skillDesc" + skill.Name);
            nameLabel.Text = LocalizationManager.GetLocalizedValue("skillName" + skill.Name);

            // One button for each state: equipped shows unselect, owned but not equipped (count
            // above zero) shows select, and a count of zero shows buy.
            unselectBtn.gameObject.SetActive(skill.isEquipped);
            selectBtn.gameObject.SetActive(!skill.isEquipped && skill.count > 0);
            buyBtn.gameObject.SetActive(skill.count == 0);
        }

        public void SetInteractable(bool interactable)
        {
            skillSlot.Interactable = interactable;
            selectBtn.interactable = interactable;
            buyBtn.interactable = interactable;
            unselectBtn.interactable = interactable;
        }

        private void Init()
        {
            inited = true;
            descrLabel = transform.FindChildComponent<ITextMeshProUGUIAdapter>("DescriptionText");
            costLabel = transform.FindChildComponent<ITextMeshProUGUIAdapter>("BuyBtnObj/CostText");
            nameLabel = transform.FindChildComponent<ITextMeshProUGUIAdapter>("NameText");
            skillSlot.OnClick += OnClick;

            System.Action onSlotClick = () => { OnClick(skillSlot.CurrentSkill, skillSlot.SlotNum); };
            buyBtn.onClick.AddListener(onSlotClick.Invoke);
            selectBtn.onClick.AddListener(onSlotClick.Invoke);
            unselectBtn.onClick.AddListener(onSlotClick.Invoke);
        }

        private void OnDestroy()
        {
            skillSlot.OnClick -= OnClick;
        }
    }
}
