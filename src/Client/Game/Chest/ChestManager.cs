/*
 * Keeps every chest keyed by id and builds cumulative item-drop tables per rarity from the item
 * settings. ResetChests fills random spawn points with chests of random rarity, and AddChest
 * registers chests that also carry up to two weapons. In single-player and sound-test modes,
 * Update fades each chest by fog-of-war visibility and picks the chest in open range. It fills
 * that chest's progress while the player stays nearly still. At full progress it requests the
 * open, drops the chest's items and removes the chest. The same request, drop and remove order
 * applies in UnpackChest.
 */
using System.Collections.Generic;
using System.Linq;
using Client.Game.Items;
using Client.MonoBehaviours;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Client.Game.Chest
{
    internal class ChestManager
    {
        internal readonly GameManager gameManager;
        internal readonly Dictionary<int, Chest> chests = new Dictionary<int, Chest>();

        /// <summary>
        /// Kept across frames so Update can reset the progress of a chest that stops being the
        /// target.
        /// </summary>
        private Chest nearestAvailableForOpenChest = null;
        /// <summary>
        /// Position from the last frame that had a target; the move since then is compared against
        /// maxMoveSpeedForOpen as a per-frame distance.
        /// </summary>
        private Vector3 lastPlayerPos;

        /// <summary>
        /// For each rarity, lists item ids in item order with running sums of their chances, so one
        /// roll over the last sum picks an item.
        /// </summary>
        private Dictionary<Rarity, List<ChestDropInfo>> chestDropInfo = new Dictionary<Rarity, List<ChestDropInfo>>();
        /// <summary>
        /// Weapons that AddChest attached to a chest, keyed by chest id; a negative weapon id means
        /// no weapon.
        /// </summary>
        private Dictionary<int, PlayerChestDropInfo> playerChestInfo = new Dictionary<int, PlayerChestDropInfo>();

        internal ChestManager(GameManager gameManager)
        {
            this.gameManager = gameManager;
 
            // The index into the Items array is the item id. For example, if item 0 has chance 2
            // and item 3 has chance 1 for one rarity, the list holds the sums 2 and 3.
            for (int i = 0; i < Settings.Instance.itemSettings.Items.Length; i++)
            {
                foreach (var chestDropSettings in Settings.Instance.itemSettings.Items[i].chestDropSettings)
                {
                    if (!chestDropInfo.ContainsKey(chestDropSettings.rarity))
                        chestDropInfo[chestDropSettings.rarity] = new List<ChestDropInfo>(32);

                    ChestDropInfo info = new ChestDropInfo();

                    info.itemId = i;
                    info.probability = chestDropSettings.chance;
                    if (chestDropInfo[chestDropSettings.rarity].Count > 0)
                        info.probability += chestDropInfo[chestDropSettings.rarity].Last().probability;

                    chestDropInfo[chestDropSettings.rarity].Add(info);
                }
            }
        }

        internal void OpenChest(int id)
        {
            RemoveChest(id);
        }

        private int chestDropInstanceIndex;

        /// <summary>
        /// With no id given, the id is LocalAvatarId * 100 plus a running counter, so avatar 3 with
        /// counter 7 gives 307. A given id that already exists returns -1 and creates nothing.
        /// </summary>
        internal int AddChest(Rarity rarity, Vector3 pos, int weapon1, int weapon2, int id = -1)
        {
            if (id < 0)
                id = gameManager.AvatarManager.LocalAvatarId * 100 + chestDropInstanceIndex++;
            else
            {
                if (chests.ContainsKey(id))
                    return -1;
            }
            
            CreateChest(id, rarity, pos, Quaternion.identity, false);
            playerChestInfo[id] = new PlayerChestDropInfo() {weapon1 = weapon1, weapon2 = weapon2};
            
            return id;
        }

        internal void Update()
        {
            // Chests are faded and opened locally only in these two modes.
            if (gameManager.gameMode != GameManager.GameMode.SinglePlayer
                && gameManager.gameMode != GameManager.GameMode.SoundTest)
                return;

            AvatarController localAvatar = gameManager.AvatarManager.LocalAvatar;

            Chest oldNearestAvailableForOpenChest = nearestAvailableForOpenChest;
            nearestAvailableForOpenChest = null;

            foreach (var chest in chests.Values)
            {
                if (chest.visibleBehaviour.IsVisible)
                {
                    // The fog-of-war query runs every sixth frame on a point 0.4 above the chest,
                    // and its result is cached in lastVisible in between.
                    if (Time.frameCount % 6 == 0)
                        chest.lastVisible = gameManager.FogOfWarManager.PointIsVisible(chest.chestBox.transform.position + new Vector3(0,0.4f,0));

                    // Opacity moves 3 units per second toward 1 or 0, so a full fade takes about a
                    // third of a second; only chests that VisibleBehaviour reports as visible are
                    // faded.
                    float newTransparency = Mathf.MoveTowards(chest.transparency, chest.lastVisible ? 1 : 0, Time.deltaTime * 3);

                    if (newTransparency != chest.transparency)
                    {
                        // Reaching 1 makes the materials opaque, and leaving 0 or 1 makes them
                        // transparent before the opacity is set. Reaching exactly 0 changes only
                        // the stored value.
                        if (newTransparency == 1)
                        {
                            foreach (var material in chest.materials)
                            {
                                TransparencyManager.MakeOpaque(material);
                            }
                        }
                        else if (newTransparency != 0)
                        {
                            if (chest.transparency == 0)
                            {
                                foreach (var material in chest.materials)
                                {
                                    TransparencyManager.MakeTransparent(material);
                                }
                            }
                            else if (chest.transparency == 1)
                            {
                                foreach (var material in chest.materials)
                                {
                                    TransparencyManager.MakeTransparent(material);
                                }
                            }

                            foreach (var material in chest.materials)
                            {
                                TransparencyManager.SetOpacity(material, newTransparency);
                            }
                        }

                        chest.transparency = newTransparency;
                    }
                }

                if (localAvatar != null)
                {
                    // Squared distances avoid a square root. When several chests are in range, the
                    // last one iterated becomes the target, and the earlier candidate's progress
                    // is reset.
                    if ((localAvatar.character.transform.position - chest.chestBox.transform.position).sqrMagnitude
                        < Settings.Instance.chestLootSettings.openDistance * Settings.Instance.chestLootSettings.openDistance)
                    {
                        if (nearestAvailableForOpenChest != null
                            && nearestAvailableForOpenChest != chest)
                        {
                            nearestAvailableForOpenChest.OpenProgress = 0;
                        }

                        nearestAvailableForOpenChest = chest;
                    }
                }
                else
                {
                    nearestAvailableForOpenChest = null;
                }
            }

            // Resets the previous target when it changed or left range, so progress does not
            // persist on a chest the player walked away from.
            if (oldNearestAvailableForOpenChest != null
                && oldNearestAvailableForOpenChest != nearestAvailableForOpenChest)
            {
                oldNearestAvailableForOpenChest.OpenProgress = 0;
            }
            
            if (localAvatar != null
                && nearestAvailableForOpenChest != null)
            {
                Vector3 playerPos = localAvatar.character.transform.position;

                // Moving farther than maxMoveSpeedForOpen since the last frame with a target
                // resets progress instead of adding to it.
                if ((playerPos - lastPlayerPos).sqrMagnitude
                    < Settings.Instance.chestLootSettings.maxMoveSpeedForOpen * Settings.Instance.chestLootSettings.maxMoveSpeedForOpen)
                {
                    // Progress grows by deltaTime / openTime; with an openTime of 2, standing
                    // still opens the chest after 2 seconds.
                    nearestAvailableForOpenChest.OpenProgress +=
                        Time.deltaTime / Settings.Instance.chestLootSettings.openTime;

                    if (nearestAvailableForOpenChest.OpenProgress >=
                        1)
                    {
                        // Items are dropped before RemoveChest, because DropChestItems reads isBad
                        // and the weapon entry, which removal deletes.
                        gameManager.RequestChestOpen(
                            nearestAvailableForOpenChest.id);

                        DropChestItems(nearestAvailableForOpenChest.id,
                            nearestAvailableForOpenChest.rarity,
                            nearestAvailableForOpenChest.chestBox.transform.position);

                        RemoveChest(nearestAvailableForOpenChest.id);
                        nearestAvailableForOpenChest = null;
                    }
                }
                else
                {
                    nearestAvailableForOpenChest.OpenProgress = 0;
                }

                // Updated only while a target exists, so the first frame of a new target compares
                // against an older position.
                lastPlayerPos = playerPos;
            }
        }

        internal void UnpackChest(int id)
        {
            // The indexer throws if the id is absent, so the chest must still be registered.
            Chest chest = chests[id];

            gameManager.RequestChestOpen(id);

            DropChestItems(id, chest.rarity, chest.chestBox.transform.position);

            RemoveChest(id);
        }

        internal void ResetChests()
        {
            // A scene object named ChestSpawnPoints is required. Existing chests are not cleared,
            // and ids restart at 1, which replaces entries with the same ids.
            Transform spawnPointsParent = GameObject.Find("ChestSpawnPoints").transform;
            int spawnPoints = spawnPointsParent.childCount;

            List<Transform> transforms = new List<Transform>(spawnPoints);

            for (int i = 0; i < spawnPoints; i++)
            {
                transforms.Add(spawnPointsParent.GetChild(i));
            }

            // Easy mode uses every spawn point. Otherwise pointAmount is a fraction of the points,
            // floored and clamped; for example, 0.6 × 12 gives 7.2, which becomes 7.
            int amountOfChestsToSpawn = Mathf.FloorToInt(
                (gameManager.IsEasyMode ? 1 : Settings.Instance.chestLootSettings.pointAmount) * spawnPoints);
            amountOfChestsToSpawn = Mathf.Clamp(amountOfChestsToSpawn, 0, spawnPoints);

            int badChestsToSpawn = Mathf.FloorToInt(
                amountOfChestsToSpawn * Settings.Instance.chestLootSettings.badChestAmount);
            
            List<float> probabilities = new List<float>(50);
            float summed = 0;

            // Easy mode uses a fixed cumulative table. Rarity indices 0, 1 and 2 come out with
            // chances of 45%, 35% and 20%.
            if (gameManager.IsEasyMode)
            {
                badChestsToSpawn = 0;
                
                summed = 1;
                probabilities.Add(0.45f);
                probabilities.Add(0.8f);
                probabilities.Add(1.0f);
            }
            else
            {
                // The chosen index is cast straight to Rarity, so position i in chestSettings
                // stands for the Rarity with value i.
                for (int i = 0; i < Settings.Instance.chestLootSettings.chestSettings.Length; i++)
                {
                    var chestSettings = Settings.Instance.chestLootSettings.chestSettings[i];

                    summed += chestSettings.probability;
                    probabilities.Add(summed);
                }
            }

            int chestInstanceId = 1;
            while (amountOfChestsToSpawn-- > 0)
            {
                int spawnPointId = gameManager.random.NextInt(0, transforms.Count);
                Transform transform = transforms[spawnPointId];

                // Removing the used point means no spawn point gets two chests.
                transforms.RemoveAt(spawnPointId);

                float value = gameManager.random.NextFloat() * summed;

                int index = -1;
                for (int j = 0; j < probabilities.Count; j++)
                {
                    if (value < probabilities[j])
                    {
                        index = j;
                        break;
                    }
                }

                // Each chest rolls against badChestAmount until the bad-chest budget is spent, so
                // fewer bad chests than budgeted can appear. This roll uses UnityEngine.Random,
                // while placement and rarity use gameManager.random.
                bool isBad = badChestsToSpawn > 0 && UnityEngine.Random.value <= Settings.Instance.chestLootSettings.badChestAmount;

                if (isBad)
                    badChestsToSpawn--;

                CreateChest(chestInstanceId++, (Rarity)index, transform.position, transform.rotation, isBad);
            }
        }
        
        private void CreateChest(int id, Rarity rarity, Vector3 pos, Quaternion rot, bool isBad)
        {
            chests[id] = new Chest(id, rarity, pos, rot, isBad);
        }

        /// <summary>
        /// Only the open animation is started here; the chest's GameObject is not destroyed by this
        /// method.
        /// </summary>
        private void RemoveChest(int id)
        {
            if (chests.ContainsKey(id))
            {
                chests[id].Open();
                chests.Remove(id);
            }
            
            if (playerChestInfo.ContainsKey(id))
                playerChestInfo.Remove(id);
        }

        internal void DropChestItems(int id, Rarity rarity, Vector3 pos)
        {
            // Raises drops slightly above the chest's base.
            pos.y += 0.1f;
            if (playerChestInfo.ContainsKey(id))
            {
                var info = playerChestInfo[id];

                if (info.weapon1 >= 0)
                {
                    gameManager.RequestItemDrop(info.weapon1, pos, true);
                }
                if (info.weapon2 >= 0)
                {
                    gameManager.RequestItemDrop(info.weapon2, pos, true);
                }
            }

            if (chests.ContainsKey(id) && chests[id].isBad)
            {
                // A bad chest also places a mine at the drop point.
                gameManager.mineManager.SetMine(pos, gameManager.ItemManager.ChestMineItemId, -4);
            }

            if (!chestDropInfo.ContainsKey(rarity))
            {
                Debug.LogError("No items can drop from " + rarity + " chest!");
                return;
            }

            List<ChestDropInfo> dropInfo = chestDropInfo[rarity];
            var chestSettings = Settings.Instance.chestLootSettings.chestSettings.FirstOrDefault(c => c.rarity == rarity);

            // The integer Random.Range excludes its maximum, so the +1 makes maxAmount reachable;
            // a minimum of 1 and a maximum of 3 gives 1 to 3 items.
            int itemAmount = Random.Range(chestSettings.minAmount, chestSettings.maxAmount + 1);
            
            while (itemAmount-- > 0)
            {
                float probability = Random.Range(0f, dropInfo.Last().probability);
                int itemId = -1;
                        
                // Picks the first entry whose running sum exceeds the roll; with sums 2 and 3, a
                // roll of 2.4 selects the second item.
                for (int i = 0; i < dropInfo.Count; i++)
                {
                    if (probability < dropInfo[i].probability)
                    {
                        itemId = dropInfo[i].itemId;
                        break;
                    }
                }
                
                gameManager.RequestItemDrop(itemId, pos, true);
            }
        }

        private class ChestDropInfo
        {
            public float probability;
            public int itemId;
        }
        
        private class PlayerChestDropInfo
        {
            public int weapon1;
            public int weapon2;
        }
    }
}
