/*
 * Detects whether the local avatar's equipment, inventory or armor changed since the last call by
 * comparing small summaries with stored copies. When anything differs it returns true and stores
 * the new values.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Client.Game {
	internal class LocalAvatarItemsComparer {
		int lastInventoryCount;
		int lastConsumablesIdsCount;
		int lastInvItemsAmount;
		int lastItemHash;

		int lastArmorAmount;

		GameManager gameManager;

		public LocalAvatarItemsComparer(GameManager gameManager) {
			this.gameManager = gameManager;
		}

		public bool CheckItemsChanged() {
			var avatar = gameManager.AvatarManager.LocalAvatar;
			// With no avatar, the stored values stay as they are, so the next comparison is
			// against the last avatar's state.
			if (avatar == null) return false;

			bool changed = false;
			if (avatar.Equipment.itemHash != lastItemHash ||
				avatar.Inventory.Count != lastInventoryCount ||
				avatar.Inventory.Count != lastConsumablesIdsCount ||
				avatar.Armor != lastArmorAmount) {
				changed = true;
			}

			// The sum of stack amounts catches changes that keep the entry count the same, for
			// example one stack going from 3 to 5.
			int itemsCount = GetInventoryItemsAmount(avatar);
			if (itemsCount != lastInvItemsAmount) {
				changed = true;
			}

			if (changed) {
				lastItemHash = avatar.Equipment.itemHash;
				lastInventoryCount = avatar.Inventory.Count;
				lastConsumablesIdsCount = avatar.Inventory.Count;
				lastInvItemsAmount = itemsCount;
				lastArmorAmount = avatar.Armor;
			}

			return changed;
		}

		int GetInventoryItemsAmount(AvatarController avatar) {
			int sum = 0;
			foreach (KeyValuePair<int, int> item in avatar.Inventory) {
				sum += item.Value;
			}

			return sum;
		}
	}
}
