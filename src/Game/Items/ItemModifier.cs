/*
 * Item asset holding skill-tuning values (range, damage, relative damage, buff time, crit chance,
 * cooldown) for the named skill; item is hidden in the Inspector.
 */
using System;
using UnityEngine;

namespace Client.Game.Items
{
    [CreateAssetMenu(fileName = "ItemModifier", menuName = "ItemModifier", order = 3)]
    [Serializable]
    public class ItemModifier : ItemData
    {
        public string skill;
        public float range;
        public float damage;
        public float relativeDamage;
        public float buffTime;
        public float critChance;
        public float cooldown;
        [HideInInspector]
        public int item;
    }
}
