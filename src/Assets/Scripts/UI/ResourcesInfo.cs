/*
 * Holds the Resources-relative paths of the UI prefabs and sprites the client loads, as static
 * strings shared by every loader.
 */
using UnityEngine;

namespace Client.UI
{
    internal static class ResourcesInfo
    {
        /// <summary>
        /// Paths carry no file extension, as Resources.Load expects. Only achievementSpritesPath
        /// ends with a slash; itemsSpritesPath doesn't, and ItemsSpritesLoader inserts the
        /// separator itself. The fields are static but not readonly, so any code can reassign a
        /// path at run time.
        /// </summary>
        public static string
        achievementPrefabPath = "Prefabs/UI/Popups/Achievement",

        textPopupPrefabPath = "Prefabs/UI/Popups/TextPopup",
        imagePopupPrefabPath = "Prefabs/UI/Popups/ImagePopup",
        buttonPopupPrefabPath = "Prefabs/UI/Popups/ButtonPopup",
        maskPopupPrefabPath = "Prefabs/UI/Popups/MaskPopup",
        gridLayoutGroupPrefabPath = "Prefabs/UI/Popups/GridLayoutGroupPopup",
        inputFieldPopupPrefabPath = "Prefabs/UI/Popups/InputFieldWindowPopup",
        leaderboardPopupPrefabPath = "Prefabs/UI/Popups/LeaderboardPopup",
        gridLayoutWindowPopup = "Prefabs/UI/Popups/GridLayoutWindowPopup",

        achievementSpritesPath = "Sprites/UI/Achievements/",

        mainCanvasPrefabPath = "Prefabs/UI/MainCanvas",
        deathlogPopupPrefabPath = "Prefabs/UI/Popups/HUD/DeathlogPopup",

        inventoryPrefabPath = "Prefabs/UI/Popups/HUD/Inventory",
        invItemDescrPrefabPath = "Prefabs/UI/Popups/HUD/InventoryItemDescription",
        objNamePopupPrefabPath = "Prefabs/UI/Popups/HUD/ObjectNamePopup",
        roundPrefabPath = "Prefabs/UI/Round",
        playerZoneSchemePrefabPath = "Prefabs/UI/Popups/HUD/PlayerZoneSchemeView",
        lootPickupViewPrefabPath = "Prefabs/UI/Popups/HUD/LootPickUpView",
        steerJoystickPrefabPath = "Prefabs/UI/Popups/HUD/SteerJoystick",
        playerDamagedImgPrefabPath = "Prefabs/UI/HUD/PlayerDamagedImg",
        respawnTimerPrefabPath = "Prefabs/UI/HUD/RespawnTimer",
        killsCounterLabelPrefab = "Prefabs/UI/HUD/KillsCounterLabel",
        playersLeftLabel = "Prefabs/UI/HUD/PlayersLeftLabel",
        matchFinishedScreenPrefab = "Prefabs/UI/HUD/MatchFinishedScreenCanvas",
        stealButtonPrefab = "Prefabs/UI/HUD/StealButton",
        weaponSlotsViewPrefab = "Prefabs/UI/HUD/WeaponSlotsView",
        weeklyEventInfoWindowPrefab = "Prefabs/UI/MainMenu/WeeklyEventInfoWindow",
        skillDescriptionViewPrefab = "Prefabs/UI/MainMenu/SkillDescription",

        itemsSpritesPath = "Sprites/Items";
    }
}
