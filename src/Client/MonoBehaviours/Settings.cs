/*
 * A single settings asset, created from the Unity asset menu and loaded from Resources on the
 * first use of Instance, that groups the game's tuning values into serializable nested classes.
 * The JsonConverter attributes make Newtonsoft.Json build each ItemData field through
 * ScriptableObjectConverter, so item assets are written inline. The lookup helpers on Settings and
 * its nested types scan their arrays in order and return the first match, or null or opaque white
 * when nothing matches.
 */
using System;
using Client.Game;
using Client.Game.Buffs;
using Client.Game.Items;
using Newtonsoft.Json;
using UnityEngine;

namespace Client.MonoBehaviours
{
    /// <summary>
    /// Adds a "Settings" entry to the asset creation menu; Instance finds the asset only if it is
    /// named "Settings" and lies in a Resources folder.
    /// </summary>
    [CreateAssetMenu(fileName = "Settings", menuName = "Settings", order = 1)]
    public class Settings : ScriptableObject
    {
        private static Settings instance;

        public static Settings Instance
        {
            get
            {
                // Loaded once and cached; while no such asset exists, Load returns null and each
                // access tries again.
                if (instance == null)
                {
                    instance = Resources.Load<Settings>("Settings");
                }
                return instance;
            }
        }

        public int totalPlayerCount;
        public int matchMakingTime;
        public Vector2 playerHpProgressbarOffset;
        public Vector2 deathMarkerOffset;

        public ItemSettings itemSettings;
        public PlayerSettings playerSettings;
        public KneeStateSettings kneeStateSettings;
        public CameraSettings cameraSettings;
        public AudibilitySettings audibilitySettings;
        public AirdropSettings airdropSettings;
        public VehicleSettings vehicleSettings;
        public ChestLootSettings chestLootSettings;
        public GrenadeSettings grenadeSettings;
        public ZoneSettings zoneSettings;
        public MineSettings mineSettings;
        public BotSettings botSettings;
        public FogOfWarSettings fagOfWarSettings;
        public BuffColorSettings buffColorSettings;
        public FinishingAnimParams finishingAnimParams;
        public CharCustomizationItemSettings charCustomizationItems;
        /// <summary>
        /// Searched by GetCharacterSettings; when several entries share a type, only the first is
        /// ever returned.
        /// </summary>
        public CharacterSettings[] characterSettings;

        /// <summary>
        /// Returns the first entry with the character type, or null when there is none, so callers
        /// must handle null.
        /// </summary>
        public CharacterSettings GetCharacterSettings(CharacterType characterType)
        {
            foreach (var settings in characterSettings)
            {
                if (settings.characterType == characterType)
                {
                    return settings;
                }
            }
            return null;
        }

        /// <summary>
        /// Serializable lets Unity store this class, like each nested class below, inside the asset
        /// and show it in the inspector.
        /// </summary>
        [Serializable]
        public class ItemSettings
        {
            public float pointsAmount;
            /// <summary>
            /// An item's id is its position in this array.
            /// </summary>
            public SpawnChanceSettings[] Items;

            /// <summary>
            /// Ids below 0 or at or past the array's length give null, as does an entry with no
            /// data.
            /// </summary>
            public ItemData GetItem(int itemId)
            {
                if (itemId < 0 || itemId >= Items.Length)
                {
                    return null;
                }
                return Items[itemId].data;
            }
        }

        [Serializable]
        public class SpawnChanceSettings
        {
            /// <summary>
            /// Read through ScriptableObjectConverter, so the item asset, or a subclass named by
            /// "class", is written inline.
            /// </summary>
            [JsonConverter(typeof(ScriptableObjectConverter))]
            public ItemData data;
            public int baseItem;
            public float chance;
            public ChestDropSettings[] chestDropSettings;
        }

        [Serializable]
        public class ChestDropSettings
        {
            public Rarity rarity;
            public float chance;
        }

        [Serializable]
        public class CharacterSettings
        {
            public CharacterType characterType;
            /// <summary>
            /// Built the same way as SpawnChanceSettings.data, as an ItemData asset or a subclass
            /// of it from inline JSON.
            /// </summary>
            [JsonConverter(typeof(ScriptableObjectConverter))]
            public ItemData passiveAbilities;
        }

        [Serializable]
        public class PlayerSettings
        {
            public float turnSpeed;
            public float timeForItemPickUp;
            public float footprintsLifetime;
            public float maxKnifeDistance;
            public float maxKnifeAngle;
            public float autoAimSpeed;
            public float newAutoAimMaxAngle;
            public float newAutoAimMaxAngleForKnee;
            public float newAutoAimShootAngle;
            public float newAutoAimShootAngleForKnee;
            public float newAutoAimMinAngle;
            public float newAutoAimPower;
            public float newAutoAimInsideDensity;
            public bool useLinearMouseAcceleration;
            public float minLinearMouseAccelerationSpeed;
            public float linearMouseAccelerationMultiplier;
            public float newMouseAccelerationMultiplier;
            public float newMouseAccelerationMin;
            public float newMouseAccelerationMax;
            public float newMouseAccelerationDivider;
            public float stealthZoneVelocityApplySpeed;
            public float stealMovementSpeedAdd;
            public float transparencyInStealthZone;
            public float impulseMinPower;
            public float impulseMaxPower;
            public float camHeightOffsetInVehicle;
            public bool showDebugCircles;
        }

        [Serializable]
        public class KneeStateSettings
        {
            public int kneeStateMaxHealth;
            public int deathHealth;
            public int kneeStateRegenDoT;
            public float kneeStateTime;
            public float setKneeStateTime;
            public float riseFromKneeTime;
            public float kneeStateMovementSpeed;
            public float maxFinishingDistance;
            public float adrenalineBuffTime;
            public float adrenalineBuffAmount;
            public float dangerCheckRadius;
            public float finishingSpeedOnDanger;
        }

        [Serializable]
        public class CameraSettings
        {
            public Vector3 mainCamOffset;
            public float defaultCameraAngle;
            public float binocularModeDelayTime;
            public float binocularEnableSpeed;
            public float binocularDisableSpeed;
            public float binocularMaxMultiplier;
            public float finishingCamHeightMultiplier;
            public float deathCamHeightMultiplier;
            public float explosionMaxShakePow;
            public float explosionMaxShakeDst;
            public bool configurateFinishing;
            public float finishingStartAngleSpeedX;
            public float finishingEndAngleSpeedX;
            public float finishingAngleAccelerationX;
            public float finishingStartAngleSpeedY;
            public float finishingEndAngleSpeedY;
            public float finishingAngleAccelerationY;
            public float finishingStartZoomSpeed;
            public float finishingEndZoomSpeed;
            public float finishingZoomAcceleration;
            public float deathCamSpeed;
            public float deathCamAcceleration;
            public Vector3 charCustomization;
            public Vector3 matchSearching;
        }

        [Serializable]
        public class AudibilitySettings
        {
            public float audiblePlayerSpeed;
            public float soundTime;
            public float minDistanceBetweenSounds;
            public float minTimeBetweenSounds;
            public float noiseMarkerVisibleTime;
            public float noiseMarkerHideTime;
            public float minArcLength;
            public float maxArcLength;
            public float shotNoiseDistance;
            public float shotShockWaveSize;
            public float runNoiseDistance;
            public float runShockWaveSize;
            public float crouchNoiseDistance;
            public float crouchShockWaveSize;
            public float explosionNoiseDistance;
            public float explosionShockWaveSize;
            public float runNoiseChance;
            public float runNoiseRecheckTime;
            public float crouchNoiseChance;
            public float crouchNoiseRecheckTime;
        }

        [Serializable]
        public class AirdropSettings
        {
            public float height;
            public float landingSpeed;
            public float dropDelay;
            public float openDistance;
            public float openTime;
            public float maxMoveSpeedForOpen;
            public float openIndicatorTime;
            public float openIndicatorLoopDuration;
            public float vehicleCrashDistance;
            public float worldMarkerMaxTime;
            public AirdropWave[] airdropWaves;
        }

        [Serializable]
        public class AirdropWave
        {
            public float messageDelay;
            public float dropDelay;
            public int amount;
        }

        [Serializable]
        public class VehicleSettings
        {
            public int maxHealth;
            public float crushRadius;
            public float crushInterval;
            public float crushMinSpeedSq;
            public float crushDamageFactor;
            public float recievedCollisionDamage;
            public float explosionRadius;
            public int explosionDamage;
        }

        [Serializable]
        public class ChestLootSettings
        {
            public float pointAmount;
            public float badChestAmount;
            public float openDistance;
            public float openTime;
            public float maxMoveSpeedForOpen;
            public ChestSettings[] chestSettings;
        }

        [Serializable]
        public class ChestSettings
        {
            public Rarity rarity;
            public float probability;
            public int minAmount;
            public int maxAmount;
        }

        [Serializable]
        public class GrenadeSettings
        {
            public float maxHeight;
        }

        [Serializable]
        public class ZoneSettings
        {
            public float zoneFreezeTime;
            public ZoneStep[] zoneSteps;
        }

        [Serializable]
        public class ZoneStep
        {
            public float radius;
            public float staticTime;
            public float dynamicTime;
            public int damage;
        }

        [Serializable]
        public class MineSettings
        {
            public float detonationRange;
            public float warningRange;
        }

        [Serializable]
        public class BotSettings
        {
            public float botDamageMultiplierMin;
            public float botDamageMultiplierMax;
        }

        [Serializable]
        public class FogOfWarSettings
        {
            public float minInvisibleDelayTime;
            public float maxInvisibleDelayTime;
        }

        [Serializable]
        public class BuffColorSettings
        {
            /// <summary>
            /// Looked up by type, not by index; order matters only when a type appears twice.
            /// </summary>
            public BuffColor[] buffColors;
            public LocalBuffColor[] localBuffColors;

            /// <summary>
            /// The first entry with the type wins; a type with no entry gets opaque white (255,
            /// 255, 255, 255), so a missing entry is never an error.
            /// </summary>
            public Color32 GetBuffColor(BuffType type)
            {
                foreach (var buffColor in buffColors)
                {
                    if (buffColor.type == type)
                    {
                        return buffColor.color;
                    }
                }
                return new Color32(255, 255, 255, 255);
            }

            /// <summary>
            /// The same lookup as GetBuffColor, over localBuffColors and LocalBuffType.
            /// </summary>
            public Color32 GetColor(LocalBuffType type)
            {
                foreach (var buffColor in localBuffColors)
                {
                    if (buffColor.type == type)
                    {
                        return buffColor.color;
                    }
                }
                return new Color32(255, 255, 255, 255);
            }
        }

        [Serializable]
        public class BuffColor
        {
            public BuffType type;
            public Color32 color;
        }

        [Serializable]
        public class LocalBuffColor
        {
            public LocalBuffType type;
            public Color32 color;
        }

        [Serializable]
        public class FinishingAnimParams
        {
            public FinishingAnimParam[] universalAnimParams;
            /// <summary>
            /// Holds entries for all character and weapon pairs in one list; GetParams picks by
            /// pair and by position.
            /// </summary>
            public FinishingAnimParam[] animParams;

            /// <summary>
            /// A direct index with no range check: the caller must pass 0 to
            /// universalAnimParams.Length - 1.
            /// </summary>
            public FinishingAnimParam GetUniversalAnimParams(int index)
            {
                return universalAnimParams[index];
            }

            /// <summary>
            /// Returns the index-th entry, counted from 0, among those matching both character and
            /// weapon type in array order, or null if fewer match. With matches at array positions
            /// 1, 4 and 6, index 0 gives position 1, index 2 gives position 6, and index 3 gives
            /// null.
            /// </summary>
            public FinishingAnimParam GetParams(CharacterType characterType, FinishingAnimWeapon weaponType, int index)
            {
                foreach (var animParam in animParams)
                {
                    if (animParam.characterType == characterType && animParam.weaponType == weaponType)
                    {
                        if (index == 0)
                        {
                            return animParam;
                        }
                        // Counts down only on matches, so entries that do not match use up no
                        // index.
                        index--;
                    }
                }
                return null;
            }
        }

        [Serializable]
        public class FinishingAnimParam
        {
            public CharacterType characterType;
            public FinishingAnimWeapon weaponType;
            public float animLength;
            public float cameraAngle;
            public float distance;
            public bool collisionEnabled;

            public void GetStartPosition(Transform killer, Transform victim, out Vector3 position, out Quaternion rotation)
            {
                // Uses the flat (x, z) offset from victim to killer and ignores height.
                Vector3 direction = killer.position - victim.position;
                direction.y = 0;
                // When killer and victim stand on the same ground spot, the victim's forward is
                // used, so the direction is never zero.
                direction = direction.sqrMagnitude > 0 ? direction.normalized : victim.forward;
                // Example: victim at (0, 0, 0), killer at (3, 5, 4), distance 2: the direction is
                // (0.6, 0, 0.8), and the position is (1.2, 0, 1.6), at the victim's height.
                position = victim.position + direction * distance;
                // Looks along -direction, back at the victim: (-0.6, 0, -0.8) in the example
                // above.
                rotation = Quaternion.LookRotation(-direction);
            }
        }
    }
}
