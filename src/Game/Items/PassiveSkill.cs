/*
 * Item asset describing a passive effect: a Condition that triggers it, an Action it performs, a
 * local buff type, an integer amount and a cooldown. The two enums only list the choices; nothing
 * here evaluates them.
 */
using System;
using UnityEngine;
using Client.Game.Buffs;

namespace Client.Game.Items
{
    [CreateAssetMenu(fileName = "PassiveSkill", menuName = "PassiveSkill", order = 3)]
    [Serializable]
    public class PassiveSkill : ItemData
    {
        public enum Condition
        {
            Always,
            Kill,
            HealthDecreasedBy10Percent,
            HealthDecreasedBy70Percent,
            Pickup,
            InBush,
            Heal,
            AbilityHit,
            Hit,
            RifleEquip
        }

        public enum Action
        {
            None,
            AddArmor,
            RestoreHealth,
            Regeneration,
            Evolve,
            IncreaseHealingEffect,
            DeathMark,
            ReturnDamage
        }

        public Condition condition;
        public LocalBuffType localBuffType;
        public Action action;
        /// <summary>
        /// An integer, unlike the float buff amounts inherited from ItemData.
        /// </summary>
        public int amount;
        public float Cooldown;
    }
}
