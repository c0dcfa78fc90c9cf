/*
 * Sets up a sound test scene with two BigGuy bots. A canvas hands a weapon or consumable to every
 * living avatar, the "Hit" input makes bot 1 fire, swing or throw whatever bot1Weapon points at,
 * and bot 2 keeps walking back and forth past its spawn point. The constructor builds the UI and
 * spawns both bots before Update runs each frame; Update caps the frame rate, respawns any bot
 * whose health reaches zero, then drives both bots. bot1Weapon links the give buttons to Hit: both
 * buttons write it, and UseConsumable and SpawnAvatar read it.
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
    internal class SoundTestManager
    {
        private readonly GameManager gameManager;

        private readonly Dropdown weaponDropdown;
        private readonly Dropdown consumableDropdown;

        private AvatarController shotBot1;
        private AvatarController shotBot2;

        /// <summary>
        /// Max health each bot gets at every spawn; nothing in the scene changes these.
        /// </summary>
        private int bot1Health = 300;
        private int bot2Health = 300;
        private int bot1Weapon;
        private int bot2Weapon;

        /// <summary>
        /// Bot 2's starting position, the centre it walks around.
        /// </summary>
        private Vector3 walkBotPosition;

        /// <summary>
        /// Bot 2's current walk direction. It starts as world forward and is only redirected once
        /// the bot is more than 5 units from walkBotPosition.
        /// </summary>
        private Vector3 direction = Vector3.forward;

        internal SoundTestManager(GameManager gameManager)
        {
            this.gameManager = gameManager;
            var canvas = Object.Instantiate(Resources.Load<GameObject>("Prefabs/UI/SoundTestCanvas"));

            weaponDropdown = canvas.transform.Find<Dropdown>("WeaponDropdown");
            foreach (var item in Settings.Instance.itemSettings.Items)
            {
                if (item.data is WeaponItemData)
                        weaponDropdown.options.Add(new Dropdown.OptionData(item.data.name));
            }
            weaponDropdown.value = 0;
            weaponDropdown.RefreshShownValue();
            consumableDropdown = canvas.transform.Find<Dropdown>("ConsumableDropdown");
            foreach (var item in Settings.Instance.itemSettings.Items)
            {
                if (item.data is ConsumableItemData)
                {
                    // Consumables whose names end in a digit from 1 to 9 are left out of the list;
                    // names ending in 0 or a non-digit are listed.
                    if (!item.data.name.EndsWith("1") &&
                        !item.data.name.EndsWith("2") &&
                        !item.data.name.EndsWith("3") &&
                        !item.data.name.EndsWith("4") &&
                        !item.data.name.EndsWith("5") &&
                        !item.data.name.EndsWith("6") &&
                        !item.data.name.EndsWith("7") &&
                        !item.data.name.EndsWith("8") &&
                        !item.data.name.EndsWith("9")
                        )
                        consumableDropdown.options.Add(new Dropdown.OptionData(item.data.name));
                }
            }
            consumableDropdown.value = 0;
            consumableDropdown.RefreshShownValue();

            canvas.transform.Find<Button>("GiveWeaponButton").onClick.AddListener(GiveWeapon);
            canvas.transform.Find<Button>("GiveConsumableButton").onClick.AddListener(GiveConsumableButton);

            // Both bots start with the knife; these are set before spawning because SpawnAvatar
            // reads them.
            bot1Weapon = gameManager.ItemManager.knifeItemId;
            bot2Weapon = gameManager.ItemManager.knifeItemId;

            shotBot1 = SpawnAvatar(GameObject.Find("ShotBot" + 1).transform, 1);
            shotBot2 = SpawnAvatar(GameObject.Find("ShotBot" + 2).transform, 2);

            // Captured right after the spawn, so it equals the ShotBot2 marker's position.
            walkBotPosition = shotBot2.character.transform.position;
        }

        /// <summary>
        /// Looks up the dropdown's weapon by name and gives it, with 100000 in its inventory slot,
        /// to every avatar that is not dead and has health left, including the local player.
        /// Indices recorded for the bots survive their respawns, and the search stops at the first
        /// name match.
        /// </summary>
        private void GiveWeapon()
        {
            for (int i = 0; i < Settings.Instance.itemSettings.Items.Length; i++)
            {
                if (Settings.Instance.itemSettings.Items[i].data.name == weaponDropdown.options[weaponDropdown.value].text)
                {
                    foreach (var a in gameManager.AvatarManager.avatars)
                    {
                        if (a.CurrentState != AvatarController.State.Dead && a.Health > 0)
                        {
                            a.Inventory[i] = 100000;
                            a.Equipment.EquipItem(i, EquipmentSlotType.None);
                            a.CalculateAttributes();
                            a.ResetWeapon();
                            if (a == shotBot1)
                                bot1Weapon = i;
                            else if (a == shotBot2)
                                bot2Weapon = i;
                        }
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Gives every living avatar 1000 of the chosen consumable after clearing its inventory, so
        /// it is the only item held; a Drone-slot item is also equipped.
        /// </summary>
        private void GiveConsumableButton()
        {
            for (int i = 0; i < Settings.Instance.itemSettings.Items.Length; i++)
            {
                var item = Settings.Instance.itemSettings.Items[i];
                if (item.data.name == consumableDropdown.options[consumableDropdown.value].text)
                {
                    foreach (var a in gameManager.AvatarManager.avatars)
                    {
                        if (a.CurrentState != AvatarController.State.Dead && a.Health > 0)
                        {
                            a.StopUsingConsumable();
                            // The consume timer and index live on the shared consumables manager,
                            // so they are zeroed once for each living avatar.
                            gameManager.consumablesManger.consumeTimer = 0;
                            gameManager.consumablesManger.consumeIndex = 0;
                            a.Inventory.Clear();
                            a.Inventory[i] = 1000;
                            gameManager.HUD.consumables.SetCooldown(i, -100);
                            if (item.data.slot == SlotType.Drone)
                                a.Equipment.EquipItem(i, EquipmentSlotType.None);
                            a.CalculateAttributes();
                            a.ResetWeapon();
                            // Storing the consumable in bot1Weapon points Hit and bot 1's next
                            // respawn at this item, whichever avatar the loop is on.
                            bot1Weapon = i;
                        }
                    }
                    break;
                }
            }
        }

        internal void Update()
        {
            // Set every frame, holding the scene at 30 frames per second.
            Application.targetFrameRate = 30;


            // Respawning first means the settings and button writes below reach fresh bots.
            UpdateShotBot(ref shotBot1, 1);
            UpdateShotBot(ref shotBot2, 2);


            // Set every frame because a respawn replaces bot 2 with a new controller.
            shotBot2.IsEnabledLocalTransformSimulation = true;

            gameManager.ZoneInfoProcessor.disableZones = false;
            // While Hit is held, bot 1's button follows the slot of bot1Weapon: Fire for a primary
            // weapon, Melee for a melee weapon. For a consumable or drone the buttons are cleared,
            // and UseConsumable runs only on the frame Hit goes down, so holding it throws once.
            // For any other slot the buttons are left as they were.
            if (CrossPlatformInputManager.GetButton("Hit"))
            {
                ItemData itemData = Settings.Instance.itemSettings.Items[bot1Weapon].data;
                if (itemData.slot == SlotType.PrimaryWeapon)
                {
                    shotBot1.Buttons = Buttons.Fire;
                }
                else if (itemData.slot == SlotType.MeleeWeapon)
                {
                    shotBot1.Buttons = Buttons.Melee;
                }
                else if (itemData.slot == SlotType.Consumables || itemData.slot == SlotType.Drone)
                {
                    //throw consumables
                    shotBot1.Buttons = Buttons.None;
                    if (CrossPlatformInputManager.GetButtonDown("Hit"))
                        UseConsumable();
                }

            }
            else
            {
                shotBot1.Buttons = Buttons.None;
            }

            // Bot 2 keeps its direction until it is more than 5 units from the start, then turns
            // back toward it. Example: heading forward, at 5.1 units out the direction flips, and
            // the bot walks back through the start to about 5.1 units on the far side before
            // flipping again.
            if ((walkBotPosition - shotBot2.character.transform.position).magnitude > 5)
            {
                direction = walkBotPosition - shotBot2.character.transform.position;
                direction.Normalize();
            }
            shotBot2.CalculateVelocityByInput(direction, true);
        }

        /// <summary>
        /// Uses bot1Weapon as a consumable from bot 1 unless bot 1 is already using one; the cast
        /// requires that item to be consumable data.
        /// </summary>
        internal void UseConsumable()
        {
            if (shotBot1.CurrentState != AvatarController.State.UsingConsumable)
            {

                shotBot1.chosenConsumable = bot1Weapon;

                AvatarController local = gameManager.AvatarManager.LocalAvatar;

                var ability = (ConsumableItemData)Settings.Instance.itemSettings.Items[bot1Weapon].data;
                // Projectiles aim at the local player and need one: with no local avatar, nothing
                // is launched.
                if (ability.Projectile)
                {
                    if (local != null)
                    {
                        Vector3 toLocalPlayer = local.character.transform.localPosition - shotBot1.character.transform.localPosition;
                        float distance = toLocalPlayer.magnitude;
                        // Dividing by the distance leaves a unit vector toward the player, with
                        // the distance kept separately for the trajectory.
                        toLocalPlayer = toLocalPlayer / distance;

                        GrenadeManager.Trajectory trajectory = new GrenadeManager.Trajectory()
                        {
                            direction = toLocalPlayer,
                            distance = distance,
                            startPosition = shotBot1.character.center.position,
                        };

                        // Point-targeted projectiles get an arcing trajectory from BotManager that
                        // replaces the straight one; others fly straight from one unit ahead of
                        // bot 1's centre along the aim.
                        if (ability.target == ConsumableTarget.Point)
                            trajectory = BotManager.CalculatePorabolicTrajectory(shotBot1.character.transform.localPosition, toLocalPlayer, distance);
                        else
                            trajectory.startPosition += trajectory.direction;

                        gameManager.grenadeManager.Launch(trajectory, shotBot1.chosenConsumable, shotBot1.id);
                        gameManager.consumablesManger.UseChosenConsumable(shotBot1);
                        return;
                    }
                }
                else
                {
                    // Non-projectiles act on bot 1 itself, at a point one wish-direction step in
                    // front of it, or along its facing. Self-target items go through Consume,
                    // except StealthExplosion, which goes through UseChosenConsumable. Other
                    // target values do nothing.
                    switch (ability.target)
                    {
                        case ConsumableTarget.Self:
                            if (ability.effect != ConsumableEffect.StealthExplosion)
                                gameManager.consumablesManger.Consume(shotBot1);
                            else
                                gameManager.consumablesManger.UseChosenConsumable(shotBot1);
                            break;
                        case ConsumableTarget.Point:
                            gameManager.consumablesManger.SetConsumable(shotBot1, shotBot1.character.transform.localPosition + shotBot1.WishDirection);
                            gameManager.consumablesManger.UseChosenConsumable(shotBot1);
                            break;
                        case ConsumableTarget.Direction:
                            gameManager.consumablesManger.UseChosenConsumable(shotBot1);
                            break;
                    }
                }

            }
        }

        /// <summary>
        /// Respawns a bot whose controller is missing or whose health is zero or below; deaths are
        /// not counted here.
        /// </summary>
        private void UpdateShotBot(ref AvatarController bot, int index)
        {
            if (bot == null || bot.Health <= 0)
            {
                bot = SpawnAvatar(GameObject.Find("ShotBot" + index).transform, index);
            }
        }

        /// <summary>
        /// Creates a BigGuy avatar with peer id and id equal to index, after removing any avatar
        /// holding that peer id. It equips the recorded weapon and the knife and sets the scene's
        /// max health, but stocks only the recorded item, with 100000.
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
            newBot.Equipment.EquipItem(gameManager.ItemManager.knifeItemId, EquipmentSlotType.None);
            newBot.Inventory[weapon] = 100000;

            newBot.OnSpawn();

            // Attributes are recalculated and the weapon reset before max health is overridden.
            // Subtracting the calculated value first moves the pool to the chosen health instead
            // of stacking on the old one.
            newBot.CalculateAttributes();
            newBot.ResetWeapon();
            newBot.attributes.RemoveBaseAttributeValue(AttributeType.MaxHealth, newBot.attributes.GetCalculatedValue(AttributeType.MaxHealth));
            newBot.attributes.AddBaseAttributeValue(AttributeType.MaxHealth, index == 1 ? bot1Health : bot2Health);
            newBot.Health = newBot.MaxHealth;

            // Placed on the spawn marker facing its forward, with the wish direction set to that
            // facing.
            newBot.character.transform.position = spawn.position;
            newBot.character.transform.rotation = spawn.rotation;
            newBot.WishDirection = newBot.character.transform.forward;

            return newBot;
        }
    }
}
