/*
 * Builds a test room for weapon balance: a canvas lets the tester hand weapons to the local player
 * or to two sparring bots, and consumables to the local player, while a third bot with a huge
 * health pool measures damage output. The constructor wires the UI listeners and spawns all three
 * bots through SpawnAvatar, and it must run before Update, which the owner calls each frame.
 * Update shows each menu only near its control point, respawns dead sparring bots and counts their
 * deaths, drives their attack buttons from a toggle, and recomputes DPS from the health the dummy
 * has lost. Bot health and weapon fields are read at every spawn, so UI changes take effect on the
 * next respawn.
 */
using Client.MonoBehaviours;
using System;
using System.Linq;
using Client.Game.Buffs;
using UnityStandardAssets.CrossPlatformInput;
using Client.Game;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using Client.Game.Attributes;
using Client.Game.Weapons;
using Client.Game.Items;
using Client.MonoBehaviours.UI;

namespace Client.Game
{
    internal class BalanceTestManager
    {
        private readonly GameManager gameManager;

        private readonly Dropdown avatarDropdown;
        private readonly Dropdown weaponDropdown;
        private readonly Dropdown consumableDropdown;
        private readonly GameObject shotBotMenu;
        Transform shotBotControlPoint;
        GameObject inactiveBotMenu;
        Transform inactiveBotControlPoint;
        Text damageStatsText;
        Text botStatsText;

        Toggle botAttackToggle;

        private AvatarController shotBot1;
        private AvatarController shotBot2;

        /// <summary>
        /// Max health given to each sparring bot at spawn. These are set from the health input
        /// fields and read only by SpawnAvatar, so a change shows on the next respawn.
        /// </summary>
        int bot1Health = 100;
        int bot2Health = 100;
        /// <summary>
        /// Item indices into Settings.Instance.itemSettings.Items that SpawnAvatar equips, kept so
        /// a respawned bot comes back with the weapon last given by GiveWeapon.
        /// </summary>
        int bot1Weapon;
        int bot2Weapon;

        /// <summary>
        /// Deaths counted by UpdateShotBot each time it finds a bot gone; cleared by the shot-bot
        /// reset button.
        /// </summary>
        int bot1Deaths;
        int bot2Deaths;

        AvatarController inactiveBotAvatar;
        /// <summary>
        /// The dummy's health at the previous UpdateDamageStats call; the drop from it to the
        /// current health is the damage dealt since then.
        /// </summary>
        int lastAvatarHealth;
        /// <summary>
        /// Time the current measurement window opened; zero means no window yet, and the next
        /// UpdateDamageStats opens one at that frame.
        /// </summary>
        float startDamageTime;
        int allDamage;
        /// <summary>
        /// Time of the most recent hit, used as the window end so idle time after the last hit
        /// doesn't pull DPS down.
        /// </summary>
        float timeOnLastDamage;

        /// <summary>
        /// Last time the stats text was written; the text refreshes at most once per second.
        /// </summary>
        float lastDamageStatsUpdateTime;

        internal BalanceTestManager(GameManager gameManager)
        {
            this.gameManager = gameManager;

            var canvas = Object.Instantiate(Resources.Load<GameObject>("Prefabs/UI/BalanceTestCanvas"));

            avatarDropdown = canvas.transform.Find<Dropdown>("AvatarDropdown");
            // The option order matters: GiveWeapon maps value 0 to the local avatar, 1 to bot 1
            // and anything else to bot 2.
            avatarDropdown.options.Add(new Dropdown.OptionData("Local player"));
            avatarDropdown.options.Add(new Dropdown.OptionData("Bot 1"));
            avatarDropdown.options.Add(new Dropdown.OptionData("Bot 2"));
            avatarDropdown.value = 0;
            avatarDropdown.RefreshShownValue();

            weaponDropdown = canvas.transform.Find<Dropdown>("WeaponDropdown");
            foreach (var item in Settings.Instance.itemSettings.Items)
            {
                // Only item names go into the list; GiveWeapon finds the item again by comparing
                // names and takes the first match.
                if (item.data is WeaponItemData)
                    weaponDropdown.options.Add(new Dropdown.OptionData(item.data.name));
            }
            weaponDropdown.value = 0;
            weaponDropdown.RefreshShownValue();

            consumableDropdown = canvas.transform.Find<Dropdown>("ConsumableDropdown");
            foreach (var item in Settings.Instance.itemSettings.Items)
            {
                if (item.data is ConsumableItemData)
                    consumableDropdown.options.Add(new Dropdown.OptionData(item.data.name));
            }
            consumableDropdown.value = 0;
            consumableDropdown.RefreshShownValue();

            canvas.transform.Find<Button>("GiveWeaponButton").onClick.AddListener(GiveWeapon);
            canvas.transform.Find<Button>("GiveConsumableButton").onClick.AddListener(GiveConsumableButton);

            shotBotMenu = canvas.transform.Find("ShotBotMenu").gameObject;
            botAttackToggle = shotBotMenu.transform.Find<Toggle>("BotAttackToggle");
            botStatsText = shotBotMenu.transform.Find<Text>("BotStatsText");

            // Text that doesn't parse as an integer is ignored and the last valid value is kept;
            // the new value only applies when the bot next spawns.
            shotBotMenu.transform.Find<InputField>("Bot1Health").onValueChanged.AddListener((string val) =>
            {
                
                if (int.TryParse(val, out var health))
                {
                    bot1Health = health;
                }
            });

            shotBotMenu.transform.Find<InputField>("Bot2Health").onValueChanged.AddListener((string val) =>
            {

                if (int.TryParse(val, out var health))
                {
                    bot2Health = health;
                }
            });
            shotBotMenu.transform.Find<Button>("ResetStatsButton").onClick.AddListener(() =>
            {
                bot1Deaths = 0;
                bot2Deaths = 0;
                botStatsText.text = "Bot 1: 0 Bot 2: 0";
            });

            inactiveBotMenu = canvas.transform.Find("InactiveBotMenu").gameObject;
            inactiveBotControlPoint = GameObject.Find("InactiveBot").transform;
            // Zeroing startDamageTime makes the next UpdateDamageStats open a new window at that
            // frame, and zeroing lastDamageStatsUpdateTime lets the text refresh straight away.
            inactiveBotMenu.transform.Find<Button>("ResetStatsButton").onClick.AddListener(() =>
            {
                allDamage = 0;
                startDamageTime = 0;
                lastDamageStatsUpdateTime = 0;
                timeOnLastDamage = 0;
            });
            damageStatsText = inactiveBotMenu.transform.Find<Text>("DamageStatsText");

            // Both bots start with the knife; these must be set before the SpawnAvatar calls
            // below, which read them.
            bot1Weapon = gameManager.ItemManager.knifeItemId;
            bot2Weapon = gameManager.ItemManager.knifeItemId;

            shotBot1 = SpawnAvatar(GameObject.Find("ShotBot" + 1).transform, 1);

            shotBot2 = SpawnAvatar(GameObject.Find("ShotBot" + 2).transform, 2);
            // Only this first spawn of bot 1 gets the buff; respawns through UpdateShotBot go
            // through SpawnAvatar, which adds none.
            shotBot1.AddBuff(BuffType.FinishingAdrenaline, 10000, 1, Settings.Instance.kneeStateSettings.adrenalineBuffAmount, Settings.Instance.kneeStateSettings.adrenalineBuffAmount);

            shotBotControlPoint = GameObject.Find("ShotBotControlPoint").transform;

            // Index 3 makes SpawnAvatar use bot2Weapon and bot2Health, so the dummy starts with
            // bot 2's weapon before its max health is replaced below.
            inactiveBotAvatar = SpawnAvatar(inactiveBotControlPoint, 3);
            // Subtracting the current calculated max health before adding 1e9 moves the pool to
            // 1e9 rather than stacking on the old value, which lets the dummy soak hits over a
            // long measurement. lastAvatarHealth starts at full health, so the first diff is zero.
            inactiveBotAvatar.attributes.RemoveBaseAttributeValue(AttributeType.MaxHealth, inactiveBotAvatar.attributes.GetCalculatedValue(AttributeType.MaxHealth));
            inactiveBotAvatar.attributes.AddBaseAttributeValue(AttributeType.MaxHealth, 1e9f);
            inactiveBotAvatar.Health = inactiveBotAvatar.MaxHealth;
            lastAvatarHealth = inactiveBotAvatar.Health;
        }

        /// <summary>
        /// Equips the dropdown's weapon, with 100000 in its inventory slot, on the avatar chosen in
        /// the avatar dropdown.
        /// </summary>
        private void GiveWeapon()
        {
            AvatarController avatar;
            if (avatarDropdown.value == 0)
                avatar = gameManager.AvatarManager.LocalAvatar;
            else if (avatarDropdown.value == 1)
                avatar = shotBot1;
            else
                avatar = shotBot2;

            for (int i = 0; i < Settings.Instance.itemSettings.Items.Length; i++)
            {
                if (Settings.Instance.itemSettings.Items[i].data.name == weaponDropdown.options[weaponDropdown.value].text)
                {
                    avatar.Equipment.EquipItem(i, EquipmentSlotType.None);
                    avatar.Inventory[i] = 100000;
                    // Recording the index is what makes SpawnAvatar re-equip this weapon after the
                    // bot dies; the local avatar has no such record.
                    if (avatar == shotBot1)
                        bot1Weapon = i;
                    else if (avatar == shotBot2)
                        bot2Weapon = i;
                    break;
                }
            }
            // Attributes and weapon state are rebuilt even when no item name matched, so in that
            // case the call only refreshes the current setup.
            avatar.CalculateAttributes();
            avatar.ResetWeapon();
        }

        /// <summary>
        /// Replaces the local avatar's whole inventory with 1000 of the chosen consumable; bots are
        /// not touched.
        /// </summary>
        private void GiveConsumableButton()
        {
            for (int i = 0; i < Settings.Instance.itemSettings.Items.Length; i++)
            {
                var item = Settings.Instance.itemSettings.Items[i];
                if (item.data.name == consumableDropdown.options[consumableDropdown.value].text)
                {
                    var avatar = gameManager.AvatarManager.LocalAvatar;
                    // Any consumable in use is stopped, and the shared consume timer and index are
                    // zeroed, before the inventory is cleared and restocked.
                    avatar.StopUsingConsumable();
                    gameManager.consumablesManger.consumeTimer = 0;
                    gameManager.consumablesManger.consumeIndex = 0;
                    avatar.Inventory.Clear();
                    avatar.Inventory[i] = 1000;
                    gameManager.HUD.consumables.SetCooldown(i, -100);
                    break;
                }
            }
            
        }

        /// <summary>
        /// Adds up the dummy's health drop since the last call and divides it by the time from the
        /// window start to the latest hit. Example: the window opens at t=10, and the dummy loses
        /// 50 at t=12 and 30 at t=14; allDamage is 80 and time is 4, giving DPS 20 and DPM 1200,
        /// and these hold while no further hits land. A rise in health gives a negative diff and
        /// lowers the total.
        /// </summary>
        private void UpdateDamageStats()
        {
            int diff = lastAvatarHealth - inactiveBotAvatar.Health;
            lastAvatarHealth = inactiveBotAvatar.Health;

            allDamage += diff;

            float toTime = diff > 0 ? Time.time : timeOnLastDamage;
            if (diff > 0)
                timeOnLastDamage = Time.time;

            float time = toTime - startDamageTime;

            // On the first call after construction or a reset, the window opens now and time is
            // forced to zero, so the rates show 0.
            if (startDamageTime == 0)
            {
                time = 0;
                startDamageTime = Time.time;
            }

            if (Time.time - lastDamageStatsUpdateTime > 1f)
            {
                lastDamageStatsUpdateTime = Time.time;

                // A zero span shows 0 instead of dividing by zero; DPM is the same total divided
                // by the span in minutes.
                float dps = time == 0 ? 0 : ((float)allDamage / time);
                float dpm = time == 0 ? 0 : ((float)allDamage / (time / 60f));

                damageStatsText.text = string.Format("DPS: {0} DPM: {1}",
                    Math.Round(dps, 2), Math.Round(dpm, 2));
            }
        }

        internal void Update()
        {
            if (gameManager.AvatarManager.LocalAvatar != null)
            {
                // Each menu shows only while the local player stands near its control point:
                // within 5 units for the sparring bots and within 10 for the dummy.
                shotBotMenu.SetActive(Vector3.Distance(gameManager.AvatarManager.LocalAvatar.character.transform.position, shotBotControlPoint.position) < 5);
                inactiveBotMenu.SetActive(Vector3.Distance(gameManager.AvatarManager.LocalAvatar.character.transform.position, inactiveBotControlPoint.position) < 10);
            }

            // Respawning comes first, so the button writes below always reach live bots.
            UpdateShotBot(ref shotBot1, 1);
            UpdateShotBot(ref shotBot2, 2);

            if (botAttackToggle.isOn)
            {
                // While the toggle is on, Fire and Melee are OR-ed in every frame, keeping both
                // bots attacking; switching it off clears all their buttons.
                shotBot1.Buttons |= Buttons.Fire | Buttons.Melee;
                shotBot2.Buttons |= Buttons.Fire | Buttons.Melee;
            }
            else
            {
                shotBot1.Buttons = Buttons.None;
                shotBot2.Buttons = Buttons.None;
            }

            UpdateDamageStats();
        }

        /// <summary>
        /// A bot whose controller or character is gone counts as one death for its index, refreshes
        /// the death text and is respawned at the ShotBot1 or ShotBot2 marker. The constructor's
        /// initial spawn is not counted.
        /// </summary>
        private void UpdateShotBot(ref AvatarController bot, int index)
        {
            if (bot == null || bot.character == null)
            {
                if (index == 1)
                    bot1Deaths++;
                else
                    bot2Deaths++;
                botStatsText.text = string.Format("Bot 1: {0} Bot 2: {1}", bot1Deaths, bot2Deaths);

                bot = SpawnAvatar(GameObject.Find("ShotBot" + index).transform, index);
            }
        }

        /// <summary>
        /// Creates a BigGuy avatar whose peer id and id both equal index, after removing any avatar
        /// that already has that peer id so a respawn leaves no duplicate. Index 1 takes bot 1's
        /// weapon and health; every other index, including the dummy's 3, takes bot 2's.
        /// </summary>
        private AvatarController SpawnAvatar(Transform spawn, int index)
        {
            var oldBot = gameManager.AvatarManager.avatars.FirstOrDefault(a => a.peerId == index);
            if (oldBot != null)
            {
                gameManager.AvatarManager.RemoveAvatar(oldBot.id);
            }

            AvatarController newBot = gameManager.AvatarManager.AddAvatar(index, index, CharacterType.BigGuy, null);

            var weapon = index == 1 ? bot1Weapon : bot2Weapon;
            newBot.Equipment.EquipItem(weapon, EquipmentSlotType.None);
            newBot.Inventory[weapon] = 100000;
            newBot.OnSpawn();

            // Attributes are recalculated and the weapon reset after equipping and OnSpawn, and
            // only then is max health overridden, so the override works from the final calculated
            // value.
            newBot.CalculateAttributes();
            newBot.ResetWeapon();
            newBot.attributes.RemoveBaseAttributeValue(AttributeType.MaxHealth, newBot.attributes.GetCalculatedValue(AttributeType.MaxHealth));
            newBot.attributes.AddBaseAttributeValue(AttributeType.MaxHealth, index == 1 ? bot1Health : bot2Health);
            newBot.Health = newBot.MaxHealth;

            // The character is moved onto the spawn marker, and its wish direction is set to the
            // marker's forward.
            newBot.character.transform.position = spawn.position;
            newBot.character.transform.rotation = spawn.rotation;
            newBot.WishDirection = newBot.character.transform.forward;

            return newBot;
        }
    }
}
