/*
 * Item asset for weapons, adding weapon type, fire mode, finishing animation kind, shot impulse
 * coefficient and upper-body-layer use.
 */
using System;
using Client.Game.Attributes;
using UnityEngine;

namespace Client.Game.Items
{
    [CreateAssetMenu(fileName = "Weapon", menuName = "Weapon", order = 3)]
    [Serializable]
    public class WeaponItemData : ItemData
    {
        public WeaponType weaponType;
        public FireMode fireMode;
        public FinishingAnimWeapon finishingWeaponType;
        public float shotImpulseCoef;
        public bool useUpperBodyLayer;
    }
}
