/*
 * Fills a fixed row of passive skill slots from a skill set, tops up empty slots with randomly
 * chosen skills, and turns slot and shop clicks into equip or purchase requests. SetSkillSet is
 * the entry point: it stores the versions, sizes the inventory view, builds a random queue with
 * GetRandomSkills, then gives each slot its set skill, its previous suggestion or the next queued
 * skill. GetRandomSkills reads the slots' current skills through GetIsSkillInSlot, so each refill
 * depends on what the previous call assigned. Start wires the slot and shop button clicks once.
 */
using System;
using System.Collections.Generic;
using Client.Network.Lobby.Skills;
using Client.UI;
using UnityEngine;
using UnityEngine.UI;
using Random = UnityEngine.Random;

namespace Client.MainMenu.UI.PassiveSkills
{
    internal class PassiveSkillSetView : MonoBehaviour
    {
        [SerializeField]
        private Button shopButton;

        [SerializeField]
        private SkillSlot[] skillSlots;

        [SerializeField] private PassiveSkillsInventory inventoryView;

        public event SkillSlotAction OnSkillEquipRequest;
        public event SkillSlotAction OnSkillPurchaseRequest;

        /// <summary>
        /// Stays at -1 until a non-null skill set arrives.
        /// </summary>
        public int SkillSetVersion { get; private set; } = -1;
        public int VGoodsVersion { get; private set; } = -1;

        public void SetSkillSet(SkillSet skillSet, int vGoodsVersion)
        {
            // A null set keeps the previously stored version.
            SkillSetVersion = skillSet?.Version ?? SkillSetVersion;
            VGoodsVersion = vGoodsVersion;
            if (skillSet != null)
            {
                inventoryView.Init(skillSet.SlotsCount, skillSet.EmptySlotsCount);
            }
            var emptySlotSkills = GetRandomSkills(skillSet);

            if (skillSet == null)
            {
                for (var slotNum = 0; slotNum < skillSlots.Length && emptySlotSkills.Count > 0; slotNum++)
                {
                    var skill = emptySlotSkills.Dequeue();
                    skillSlots[slotNum].SetSkill(skill);
                }

                return;
            }

            for (var i = 0; i < skillSlots.Length; i++)
            {
                var skill = skillSet.GetSkill(i);
                if (skill == null)
                {
                    var oldSkillOnSlot = skillSlots[i].CurrentSkill;
                    // The slot's previous suggestion is kept if it is unequipped and not in the
                    // set, and either owned or not worse than the queue head. For example, if the
                    // slot showed unowned skill X and the queue head is owned skill Y with count
                    // 2, Y replaces X; if the head also has count 0, X stays so suggestions do not
                    // reshuffle.
                    if (oldSkillOnSlot != null && !oldSkillOnSlot.isEquipped &&
                        !skillSet.HasSkill(oldSkillOnSlot) &&
                        (oldSkillOnSlot.count > 0 || emptySlotSkills.Count == 0 || emptySlotSkills.Peek().count <= 0))
                    {
                        skill = oldSkillOnSlot;
                    }
                    else
                    {
                        // Once the queue is exhausted, the slot is left empty.
                        skill = emptySlotSkills.Count > 0 ? emptySlotSkills.Dequeue() : null;
                    }
                }

                skillSlots[i].SetSkill(skill);
            }
        }

        public void HideInventory()
        {
            inventoryView.Hide();
        }

        private Queue<Skill> GetRandomSkills(SkillSet skillSet)
        {
            // With a set, only its empty slots need suggestions.
            var skillsCount = skillSet == null ? skillSlots.Length : skillSet.EmptySlotsCount;
            var result = new Queue<Skill>(skillsCount);
            if (skillsCount == 0)
            {
                return result;
            }

            var skillsForPool1 = new List<Skill>();
            var skillsForPool2 = new List<Skill>();
            if (skillSet != null)
            {
                // Skills that are neither equipped nor already shown in a slot are split into
                // owned (count above zero) and unowned pools.
                foreach (var keyValue in SkillSystem.passiveSkills)
                {
                    var skill = keyValue.Value;
                    if (!skill.isEquipped && !GetIsSkillInSlot(skill))
                    {
                        if (skill.count > 0)
                        {
                            skillsForPool1.Add(skill);
                        }
                        else
                        {
                            skillsForPool2.Add(skill);
                        }
                    }
                }
            }

            Action<List<Skill>> pickRandomSkills = (pool) =>
            {
                // Draws without replacement, removing each pick so the same skill is not queued
                // twice from one pool.
                for (var i = 0; i < skillsCount && pool.Count > 0; i++)
                {
                    var num = Random.Range(0, pool.Count);
                    result.Enqueue(pool[num]);
                    pool.RemoveAt(num);
                }
            };

            // Owned skills fill the queue first, and unowned ones are only drawn if owned ones run
            // short.
            pickRandomSkills(skillsForPool1);
            if (result.Count == skillsCount)
            {
                return result;
            }

            pickRandomSkills(skillsForPool2);

            return result;
        }

        private void Start()
        {
            InitSkillSlots();

            this.shopButton.onClick.AddListener(() =>
            {
                // A target of -1 means the shop was opened without choosing a slot.
                inventoryView.TargetSlot = -1;
                OpenInventory();
            });
            inventoryView.OnSlotClick += OnShopSlotClick;
        }

        private void InitSkillSlots()
        {
            for (var i = 0; i < skillSlots.Length; i++)
            {
                var slot = skillSlots[i];
                if (!slot)
                {
                    Debug.LogError("Skill slot doesn't set!");
                    // Stops at the first unassigned slot, so later slots get no number or click
                    // handler.
                    return;
                }

                slot.SlotNum = i;
                // An empty slot opens the inventory, an owned skill is equipped directly, and an
                // unowned skill opens the inventory.
                slot.OnClick += (sk, sl) =>
                {
                    inventoryView.TargetSlot = sl;
                    if (sk == null)
                    {
                        OpenInventory();
                    }
                    else if (sk.count > 0)
                    {
                        OnSkillEquipRequest?.Invoke(sk, sl);
                    }
                    else
                    {
                        OpenInventory(sk.itemId);
                    }
                };
            }
        }

        /// <summary>
        /// The slot number is whatever the inventory reports, which is -1 when opened from the shop
        /// button.
        /// </summary>
        private void OnShopSlotClick(Skill skill, int slot)
        {
            if (skill.count == 0)
            {
                OnSkillPurchaseRequest?.Invoke(skill, slot);
            }
            else
            {
                OnSkillEquipRequest?.Invoke(skill, slot);
            }
        }

        private void OpenInventory(int skillId = -1)
        {
            inventoryView.Show();
        }

        /// <summary>
        /// Skills are matched by itemId, not by reference, so a different object for the same item
        /// still counts.
        /// </summary>
        private bool GetIsSkillInSlot(Skill skill)
        {
            for (var i = 0; i < skillSlots.Length; i++)
            {
                var currentSkill = skillSlots[i].CurrentSkill;
                if (currentSkill != null && currentSkill.itemId == skill.itemId)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
