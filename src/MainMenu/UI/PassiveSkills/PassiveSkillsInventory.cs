/*
 * Lists every skill in SkillSystem.passiveSkills as InventorySkillSlot rows in a vertical layout,
 * reusing rows from a pool instead of destroying them. Init sends surplus rows back to the pool,
 * refills the rest in dictionary order, rebuilds the layout and writes an "equipped / total"
 * counter. Each row's click is forwarded through OnSlotClick with TargetSlot in place of the row's
 * own slot number, so listeners receive whatever TargetSlot holds at click time.
 */
using System.Collections.Generic;
using Client.Network.Lobby.Skills;
using Client.UI;
using UnityEngine;
using UnityEngine.UI;

namespace Client.MainMenu.UI.PassiveSkills
{
    internal class PassiveSkillsInventory : MonoBehaviour
    {
        [SerializeField]
        private InventorySkillSlot skillSlotPrefab;
        [SerializeField]
        private VerticalLayout slotsGrid;
        [SerializeField]
        private Button closeButton;
        [SerializeField]
        private ScrollRect scrollRect;

        public event SkillSlotAction OnSlotClick;
        private Queue<InventorySkillSlot> unusedSkillsPool = new Queue<InventorySkillSlot>();
        private List<InventorySkillSlot> skills = new List<InventorySkillSlot>();
        private bool inited;

        private ITextMeshProUGUIAdapter equippedCountLabel;

        public int TargetSlot { get; set; }

        public void Init(int slotsCount, int emptySlotsCount)
        {
            if (!inited)
            {
                Init();
            }

            // Returns rows past the skill count to the pool; for example, 8 rows and 5 skills
            // keeps rows 0–4 and pools rows 5–7.
            Clear(SkillSystem.passiveSkills.Count);

            int i = 0;
            var needDrawUnavaliableSlot = emptySlotsCount > 0;
            foreach (var skillPair in SkillSystem.passiveSkills)
            {
                var skill = skillPair.Value;

                InventorySkillSlot slot;
                if (skills.Count > i)
                {
                    slot = skills[i];
                }
                else
                {
                    slot = GetSlotPrefab();
                }

                // While at least one slot is empty, every row is clickable; once all slots are
                // full, only equipped skills and skills with a count of zero stay clickable.
                slot.SetInteractable(needDrawUnavaliableSlot || skill.isEquipped || skill.count == 0);
                slot.SetSkill(skill);
                i++;
            }

            slotsGrid.Rebuild();
            // For example, 3 slots with 1 empty gives "2 / 3".
            var equippedCount = slotsCount - emptySlotsCount;
            equippedCountLabel.Text =
                string.Format("{0} / {1}", equippedCount.ToString(),
                    slotsCount.ToString());
        }

        public void Show()
        {
            gameObject.SetActive(true);
        }

        public void Hide()
        {
            gameObject.SetActive(false);
        }

        private InventorySkillSlot GetSlotPrefab()
        {
            InventorySkillSlot slot;
            // Clear parks pooled rows under the grid's parent, so they are moved back into the
            // grid here.
            if (unusedSkillsPool.Count > 0)
            {
                slot = unusedSkillsPool.Dequeue();
                slot.transform.SetParent(slotsGrid.transform, false);
            }
            else
            {
                slot = Instantiate(skillSlotPrefab, slotsGrid.transform, false);
                // The click handler is attached only when a row is first instantiated. Pooled rows
                // keep theirs, so reusing a row never adds a second handler.
                slot.OnClick += (skill, slot1) => OnSlotClick(skill, this.TargetSlot);
            }

            slot.SetInteractable(true);
            slot.gameObject.SetActive(true);
            skills.Add(slot);
            return slot;
        }

        private void Clear(int startIndex)
        {
            // Removing at the same index on each pass shrinks the list until its count equals
            // startIndex; the removed rows are hidden and parked outside the grid.
            while (startIndex < skills.Count)
            {
                var skill = skills[startIndex];
                skill.gameObject.SetActive(false);
                skill.transform.SetParent(slotsGrid.transform.parent, false);
                unusedSkillsPool.Enqueue(skill);
                skills.RemoveAt(startIndex);
            }
        }

        private void Init()
        {
            inited = true;
            equippedCountLabel = transform.FindChildComponent<ITextMeshProUGUIAdapter>("Background/EquippedCountText");
            closeButton.onClick.AddListener(Hide);
        }

        private void OnDestroy()
        {
            OnSlotClick = null;
        }
    }
}
