/*
 * Item asset that adds an armor amount, held to 0–300 in the Inspector.
 */
using System;
using UnityEngine;

namespace Client.Game.Items
{
    [CreateAssetMenu(fileName = "Armor", menuName = "Armor", order = 3)]
    [Serializable]
    public class ArmorItemData : ItemData
    {
        [Range(0, 300)]
        public int armorAmount;
    }
}
