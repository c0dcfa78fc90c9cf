/*
 * Builds registries of active and passive skills from the configured item list, tracks which
 * skills are equipped in a small slot set, and stores per-skill possession counts.
 * SkillSystem.Init needs the item settings loaded and creates Skill objects whose Code and itemId
 * tie them to an item index. SkillSet keeps the equipped skills and bumps Version on each
 * successful change, so its query members can cache their answers until the next change.
 */
using System;
using System.Collections.Generic;
using Client.Game.Items;
using Client.MonoBehaviours;
using UnityEngine;

namespace Client.Network.Lobby.Skills
{
	#region System

	public static class SkillSystem
	{
		public class SkillUpgradeInfo
		{
			public int silverCost;
			public int cardsCost;
		}

		/// <summary>
		/// Active skills keyed by Code; Init and SetItemKeys write here. An item with the same name
		/// as an earlier one overwrites its entry.
		/// </summary>
		public static Dictionary<string, Skill> skills = new Dictionary<string, Skill>();
		public static Dictionary<string, Skill> passiveSkills = new Dictionary<string, Skill>();

		public static List<SkillUpgradeInfo> skillUpgradeInfo = new List<SkillUpgradeInfo>();

		public static void Init()
		{
			// Passive data is checked first, so a PassiveSkill item never becomes an active skill,
			// and consumables without the Skill flag are skipped. itemId is the index into Items.
			for (int i = 0; i < Settings.Instance.itemSettings.Items.Length; i++)
			{
				PassiveSkill passiveSkill = Settings.Instance.itemSettings.Items[i].data as PassiveSkill;
				if (passiveSkill != null)
				{
					InitSkill(passiveSkill, i, SkillType.Passive);
					continue;
				}

				ConsumableItemData consumableItem =
					Settings.Instance.itemSettings.Items[i].data as ConsumableItemData;
				if (consumableItem != null && consumableItem.Skill)
				{
					InitSkill(consumableItem, i, SkillType.Active);
				}
			}
		}

		private static void InitSkill(ItemData itemData, int itemId, SkillType type)
		{
			Skill skill = new Skill();
			// The Code setter also sets Name by stripping the prefix, so an item named fireball
			// gives Code skill_fireball and Name fireball.
			skill.Code = "skill_" + itemData.name;
			skill.itemId = itemId;
			skill.type = type;
			if (type == SkillType.Active)
			{
				skills[skill.Code] = skill;
			}
			else
			{
				passiveSkills[skill.Code] = skill;
			}
		}

		/// <summary>
		/// Re-links every active skill to the first item whose data name equals the skill's Name,
		/// leaving itemId at -1 when none matches. Reassigning Code from the dictionary key
		/// refreshes Name first, so matching uses the key's suffix. Passive skills are not touched.
		/// </summary>
		public static void SetItemKeys()
		{
			int itemsCount = Settings.Instance.itemSettings.Items.Length;
			foreach (var skillKvp in skills)
			{
				skillKvp.Value.itemId = -1;
				skillKvp.Value.Code = skillKvp.Key;
				for (int itemId = 0; itemId < itemsCount; ++itemId)
				{
					var item = Settings.Instance.itemSettings.Items[itemId].data;
					var skillName = skillKvp.Value.Name;
					if (item.name == skillName)
					{
						skillKvp.Value.itemId = itemId;
						break;
					}
				}
			}
		}
	}

	#endregion

	#region SkillSet

	public class SkillSet
	{
		/// <summary>
		/// Three slots unless SetSkills gives another length; a null entry is an empty slot.
		/// </summary>
		private Skill[] skills = new Skill[3];

		public int Version { get; private set; }

		/// <summary>
		/// Cache state: HasSkill and HasEmptySlot reuse their last answer until Version changes,
		/// and HasSkill also recomputes when asked about a different Skill object.
		/// </summary>
		private int hasSkillVersion;
		private Skill hasSkillTarget;
		private int hasSlotVersion = -1;
		private bool hasSkill = false;
		private bool hasSlot = false;

		public Skill GetSkill(int slotNum)
		{
			if (slotNum < 0 || slotNum >= skills.Length)
				return null;

			return skills[slotNum];
		}

		/// <summary>
		/// A negative slot means the first empty slot and is refused when none is free. An explicit
		/// slot replaces its occupant and marks it unequipped. A slot past the end only logs a
		/// warning and leaves Version unchanged.
		/// </summary>
		public void SetSkillInSlot(Skill skill, int slot)
		{
			if (slot >= skills.Length)
			{
				Debug.LogWarning("can't set skill in slot " + slot +
				                 ", max slot = " + (skills.Length - 1));
				return;
			}

			if (slot < 0 && !HasEmptySlot)
			{
				Debug.LogWarning("Can't set skill, skill set hasn't empty slots");
				return;
			}

			if (slot > -1)
			{
				if (skills[slot] != null)
				{
					skills[slot].isEquipped = false;
				}

				skills[slot] = skill;
			}
			else
			{
				for (int i = 0; i < skills.Length; i++)
				{
					if (skills[i] == null)
					{
						skills[i] = skill;
						break;
					}
				}
			}

			skill.isEquipped = true;

			Version++;
		}

		/// <summary>
		/// Matches by Code rather than reference and clears only the first matching slot.
		/// </summary>
		public void UnequipSkill(Skill skill)
		{
			if (skill != null)
			{
				for (int i = 0; i < skills.Length; i++)
				{
					if (skills[i] != null && skills[i].Code == skill.Code)
					{
						skill.isEquipped = false;
						skills[i] = null;
						Version++;
						return;
					}
				}
			}
		}

		public bool HasEmptySlot
		{
			get
			{
				if (Version != hasSlotVersion)
				{
					hasSlot = false;
					hasSlotVersion = Version;

					for (int i = 0; i < skills.Length; i++)
					{
						if (skills[i] == null)
						{
							hasSlot = true;
							break;
						}
					}
				}

				return hasSlot;
			}
		}

		public int SlotsCount
		{
			get { return skills.Length; }
		}

		private int emptySlotCountVersion = -1;
		private int emptySlotsCount = 0;

		public int EmptySlotsCount
		{
			get
			{
				if (emptySlotCountVersion != Version)
				{
					emptySlotCountVersion = Version;
					emptySlotsCount = 0;
					for (int i = 0; i < skills.Length; ++i)
					{
						if (skills[i] == null)
							emptySlotsCount++;
					}
				}

				return emptySlotsCount;
			}
		}

		/// <summary>
		/// Old skills are unequipped first so one left out of the new set does not stay flagged as
		/// equipped. The array takes the new length, and null entries stay empty.
		/// </summary>
		public void SetSkills(Skill[] newSkills)
		{
			for (int i = 0; i < skills.Length; i++)
			{
				if (skills[i] != null)
				{
					skills[i].isEquipped = false;
				}
			}

			if (newSkills.Length != skills.Length)
			{
				skills = new Skill[newSkills.Length];
			}

			for (int i = 0; i < newSkills.Length; i++)
			{
				skills[i] = newSkills[i];
				if (skills[i] != null)
				{
					skills[i].isEquipped = true;
				}
			}

			emptySlotsCount = -1;
			Version++;
		}

		/// <summary>
		/// Returns a new array so callers cannot rearrange slots without the setters; the Skill
		/// objects themselves are shared.
		/// </summary>
		public Skill[] GetSkills()
		{
			Skill[] copySkills = new Skill[skills.Length];
			skills.CopyTo(copySkills, 0);
			return copySkills;
		}

		/// <summary>
		/// Compares by itemId, so a different Skill instance for the same item counts as present.
		/// </summary>
		public bool HasSkill(Skill skill)
		{
			if (Version != hasSkillVersion || skill != hasSkillTarget)
			{
				hasSkill = false;
				hasSkillVersion = Version;
				hasSkillTarget = skill;
				foreach (var s in skills)
				{
					if (s != null && s.itemId == skill.itemId)
					{
						hasSkill = true;
						break;
					}
				}
			}

			return hasSkill;
		}
	}

	#endregion

	#region Skill

	public class Skill
	{
		public string Name { get; private set; } = string.Empty;

		public string Code
		{
			get { return code; }
			set
			{
				code = value;
				// Expects value to start with the skill_ prefix; Name is everything after its six
				// characters.
				Name = value.Substring("skill_".Length);
			}
		}

		private Client.Lobby.MarkerItemsInfo saver =
			new Client.Lobby.MarkerItemsInfo(Client.Lobby.MarkerItemsInfo.Category.Skills);

		public SkillType type;

		public bool isEquipped;
		public int count;
		public int itemId;
		public int cost;

		/// <summary>
		/// Loaded on first use from the saver, keyed by the hash of Code, and kept until
		/// SavePossessionInfo reloads it.
		/// </summary>
		public Client.Lobby.IMarkerItemInfo GetPossessionInfo()
		{
			if (possessionInfo == null)
			{
				possessionInfo = (Client.Lobby.IMarkerItemInfo) saver.Load(Code.GetHashCode());
			}

			return possessionInfo;
		}

		public void SavePossessionInfo(int curCount, bool overriteLastCount)
		{
			var info = GetPossessionInfo();
			var savedCount = info.CurrentCount;
			var savedLastCount = info.LastCount;
			// Skips the write when the stored count already matches and the last count need not be
			// overwritten, or when the last count already equals curCount. After saving it reloads
			// so the cached info matches what was stored.
			if ((savedCount == curCount && !overriteLastCount) || savedLastCount == curCount)
				return;

			saver.Save(Code.GetHashCode(), curCount, overriteLastCount);
			possessionInfo = (Client.Lobby.IMarkerItemInfo) saver.Load(Code.GetHashCode());
		}

		private Client.Lobby.IMarkerItemInfo possessionInfo;
		public void SetOwnerProfileId(string profileId)
		{
			saver.SetProfileId(profileId);
		}

		private string code;
	}

	#endregion
}
