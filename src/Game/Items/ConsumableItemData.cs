/*
 * Item asset describing a usable consumable or skill: how it animates and whom it targets, its use
 * timing and cooldown, and grouped settings for its effect area, its projectile or movement
 * behaviour and its weapon-skill layering. Every field is plain data edited in the Unity
 * Inspector, and the Header attributes only group them there.
 */
using System;
using UnityEngine;

namespace Client.Game.Items
{
    [CreateAssetMenu(fileName = "Consumable", menuName = "Consumable", order = 3)]
    [Serializable]
    public class ConsumableItemData : ItemData
    {
        public ConsumableAnimationType animationType;
        public bool resetWeaponState;
        public ConsumableTarget target;
        public ConsumableEffect effect;
        public ConsumableEffectCondition effectCondition;
        public bool Skill;
        public bool Interruptible;
        public float Time;
        public float DelayAfterUsage;
        public float Cooldown;
        public float ReachDistance;
        public bool ShowProgress;
        public bool IgnoreStun;

        [Header("Effect settings")]
        public float MinEffectHealth;
        public float EffectHealth;
        public float MaxHealthEffectRadius;
        public float EffectRadius;
        public float EffectDelay;
        public float EffectDuration;
        public bool showEnemyDirectionLine;
        public AudioClip usageAudioClip;

        [Header("Projectile settings")]
        public bool Projectile;
        public bool CheckHit;
        public bool StopOnHit;
        public bool Dash;
        public bool Roll;
        public float ProjectileSpeed;
        public float ProjectileFadeTime;

        [Header("Weapon skill settings")]
        public bool useUpperBodyLayer;
    }
}
