namespace Client.Game
{
    using System.Collections.Generic;
    using Items;
    using Attributes;
    using MonoBehaviours;
    using UnityEngine;
    using Vehicle;
    using Random = UnityEngine.Random;

    internal class ConsumablesManager
    {
        private readonly GameManager gameManager;
        internal int consumeIndex;
        internal float consumeTimer;


        internal ConsumablesManager(GameManager gameManager)
        {
            this.gameManager = gameManager;
            gameManager.HUD.consumables.useConsumable = itemId =>
                                                        {
                                                            var avatar = gameManager.AvatarManager.LocalAvatar;
                                                            if (avatar != null)
                                                                UseConsumable(avatar, itemId);
                                                        };
            gameManager.HUD.consumables.dispose = Dispose;
        }

        internal void Update()
        {
            if (gameManager.AvatarManager.LocalAvatar == null || gameManager.AvatarManager.LocalAvatar.Health <= 0)
                return;

            gameManager.HUD.consumables.UpdateVersion();
            foreach (var itemPair in gameManager.AvatarManager.LocalAvatar.Inventory)
            {
                var itemData = Settings.Instance.itemSettings.Items[itemPair.Key].data;
                if (itemData.slot == SlotType.Consumables || itemData.slot == SlotType.Drone)
                    gameManager.HUD.consumables.SetConsumableAmount(itemPair.Key, itemPair.Value);
            }

            gameManager.HUD.consumables.Clear();

            if (gameManager.AvatarManager.LocalAvatar == null || gameManager.AvatarManager.LocalAvatar.pendingConsumable < 0)
                return;

            int consumableId = gameManager.AvatarManager.LocalAvatar.pendingConsumable >> 16;
            var consumable = (ConsumableItemData)Settings.Instance.itemSettings.Items[consumableId].data;
            switch (consumable.effect)
            {
                case ConsumableEffect.Healing:
                case ConsumableEffect.Invisible:
                case ConsumableEffect.LightObfuscator:
                case ConsumableEffect.Invisible2:
                    if (gameManager.AvatarManager.LocalAvatar == null ||
                        gameManager.AvatarManager.LocalAvatar.CurrentState != AvatarController.State.UsingConsumable)
                    {
                        if (consumable.ShowProgress)
                        {
                            float consumeTime = GetConsumableTime(gameManager.AvatarManager.LocalAvatar, consumable);
                            gameManager.HUD.consumeProgress.SetProgress(0, consumeTime);
                        }

                        gameManager.AvatarManager.LocalAvatar.pendingConsumable = -1;
                    }
                    else
                    {
                        if (consumable.ShowProgress)
                        {
                            float consumeTime = GetConsumableTime(gameManager.AvatarManager.LocalAvatar, consumable);
                            gameManager.HUD.consumeProgress.SetProgress(consumeTimer, consumeTime);
                        }

                        if (consumeTimer <= 0)
                        {
                            gameManager.AvatarManager.LocalAvatar.pendingConsumable = -1;
                        }
                    }

                    break;
            }

            consumeTimer -= Time.deltaTime;
        }

        internal void UseConsumable(AvatarController avatar, int itemId)
        {
            avatar.chosenConsumable = itemId;
            var consumable = (ConsumableItemData)Settings.Instance.itemSettings.Items[avatar.chosenConsumable].data;

            var localAvatar = gameManager.AvatarManager.LocalAvatar;
            if (localAvatar == null)
                return;
            if (!GetCanUseConsumable(localAvatar, consumable))
                return;

            localAvatar.CancelReloadWeapon();
            localAvatar.CurWeaponType = AvatarController.WeaponType.Consumable;
        }

        private void Dispose(int itemId)
        {
            var localAvatar = gameManager.AvatarManager.LocalAvatar;
            localAvatar?.Inventory.Remove(itemId);
        }

        internal void Consume(AvatarController avatar)
        {
            var consumable = (ConsumableItemData)Settings.Instance.itemSettings.Items[avatar.chosenConsumable].data;
            if (avatar == null || !GetCanUseConsumable(avatar, consumable))
                return;

            if (consumable.ShowProgress)
            {
                int baseItem = Settings.Instance.itemSettings.Items[avatar.chosenConsumable].baseItem;
                var name = Settings.Instance.itemSettings.Items[baseItem].data.name;
                gameManager.HUD.consumeProgress.SetText(name);
            }

            if ((avatar.pendingConsumable >> 16) == avatar.chosenConsumable)
                return;

            avatar.pendingConsumable = ++consumeIndex | (gameManager.LocalClientId << 8) | (avatar.chosenConsumable << 16);
            float consumeTime = GetConsumableTime(avatar, consumable);

            if (avatar.isLocalAvatar)
                consumeTimer = consumeTime;

            avatar.UseConsumable(gameManager.GameTime + consumeTime);
        }

        internal void SetConsumable(AvatarController avatar, Vector3 position)
        {
            var consumable = (ConsumableItemData)Settings.Instance.itemSettings.Items[avatar.chosenConsumable].data;
            switch (consumable.effect)
            {
                case ConsumableEffect.Scanning:
                    break;

                case ConsumableEffect.Mine:
                case ConsumableEffect.Turret:
                    if (consumable.ShowProgress && avatar.isLocalAvatar)
                    {
                        int baseItem = Settings.Instance.itemSettings.Items[avatar.chosenConsumable].baseItem;
                        var name = Settings.Instance.itemSettings.Items[baseItem].data.name;
                        gameManager.HUD.consumeProgress.SetText(name);
                    }

                    avatar.pendingConsumable = gameManager.LocalClientId << 8 | avatar.chosenConsumable << 16;
                    
                    if (avatar.isLocalAvatar)
                        consumeTimer = GetConsumableTime(avatar, consumable);

                    gameManager.mineManager.SetMine(position, avatar.chosenConsumable, avatar.id);
                    break;

                default:
                    Debug.LogError($"Consumable with effect {consumable.effect} can't be set");
                    break;
            }
        }

        internal void UseChosenConsumable(AvatarController avatar)
        {
            if (avatar.Inventory.ContainsKey(avatar.chosenConsumable))
            {
                var consumable = (ConsumableItemData)Settings.Instance.itemSettings.Items[avatar.chosenConsumable].data;
                float consumeTime = GetConsumableTime(avatar, consumable);
                avatar.UseConsumable(gameManager.GameTime + consumeTime);
            }
        }

        public float GetConsumableTime(AvatarController avatar, ConsumableItemData consumable)
        {
            float time = consumable.Time;
            return time;
        }

        public bool GetCanUseConsumable(AvatarController avatar, ConsumableItemData consumable)
        {
            return avatar.CurrentState == AvatarController.State.Foot ||
                   avatar.CurrentState == AvatarController.State.Stunned && consumable.IgnoreStun;
        }
    }
}
