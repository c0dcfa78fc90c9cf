/*
 * Resolves once, at construction, the index of each known item in the item settings table by
 * matching asset names, so other code can refer to items such as grenades, skills or a particular
 * weapon variant by index. Consumables and some skills are matched by name prefix, the rest and
 * all weapons by exact name, all inside one if/else chain. The table is scanned from the last
 * entry to the first and a later match overwrites an earlier one, so when several items match the
 * same test the lowest index is kept.
 */
using Client.MonoBehaviours;
using UnityEngine;

namespace Client.Game.Items
{
    /// <summary>
    /// Must be built after Settings.Instance.itemSettings is available, because the constructor
    /// reads it directly; it keeps only indices, so a later reordering of that table would leave
    /// them pointing at other items.
    /// </summary>
    internal class ItemManager
    {
        /// <summary>
        /// Consumable and skill ids; the private setters leave assignment to this class, and only
        /// the constructor sets them.
        /// </summary>
        internal int GrenadeItemId { get; private set; }
        internal int MedkitItemId { get; private set; }
        internal int MolotovItemId { get; private set; }
        internal int MineItemId { get; private set; }
        internal int RocketItemId { get; private set; }
        internal int ChestMineItemId { get; private set; }
        internal int MediumArmorItemId { get; private set; }
        internal int RollItemId { get; private set; }
        internal int DashItemId { get; private set; }
        internal int BarrageFireItemId { get; private set; }
        internal int BowItemId { get; private set; }
        internal int TurretItemId { get; private set; }
        internal int StompItemId { get; private set; }
        internal int ShieldItemId { get; private set; }
        internal int InvisibilityItemId { get; private set; }
        internal int BerserkItemId { get; private set; }
        internal int ShotItemId { get; private set; }
        internal int DamageReductionItemId { get; private set; }

        /// <summary>
        /// Weapon ids, readonly so only the constructor can assign them; names with a _Rare,
        /// _Uncommon or _Epic suffix are separate entries from the bare weapon name.
        /// </summary>
        internal readonly int knifeItemId;
        internal readonly int assaultRifleItemId;
        internal readonly int pistolItemId;
        internal readonly int uziItemId;
        internal readonly int shotgunItemId;
        internal readonly int crossbowItemId;
        internal readonly int assaultRifleRareItemId;
        internal readonly int assaultRifleUncommonItemId;
        internal readonly int crossbowRareItemId;
        internal readonly int crossbowUncommonItemId;
        internal readonly int minigunRareItemId;
        internal readonly int minigunEpicItemId;
        internal readonly int pistolUncommonItemId;
        internal readonly int shotgunRareItemId;
        internal readonly int shotgunUncommonItemId;
        internal readonly int sniperEpicItemId;
        internal readonly int sniperRareItemId;
        internal readonly int sniperUncommonItemId;
        internal readonly int uziRareItemId;
        internal readonly int uziUncommonItemId;

        /// <summary>
        /// Every id starts at 0 and changes only when a matching name is found, so an item absent
        /// from the table cannot be told apart from the item at index 0.
        /// </summary>
        internal ItemManager()
        {
            // Descending order makes the final assignment for each id come from the lowest
            // matching index. Example: if entries 3 and 7 both start with Grenade, 7 is seen first
            // and then overwritten by 3.
            for (int i = Settings.Instance.itemSettings.Items.Length - 1; i >= 0; --i)
            {
                var itemName = Settings.Instance.itemSettings.Items[i].data.name;
                // Prefix checks come first in the chain, so any name starting with Grenade,
                // Medkit, Molotov, Mine or Rocket sets only that id and never reaches the
                // exact-name tests below; each item sets at most one id.
                if (itemName.StartsWith("Grenade"))
                {
                    GrenadeItemId = i;
                }
                else if (itemName.StartsWith("Medkit"))
                {
                    MedkitItemId = i;
                }
                else if (itemName.StartsWith("Molotov"))
                {
                    MolotovItemId = i;
                }
                else if (itemName.StartsWith("Mine"))
                {
                    MineItemId = i;
                }
                else if (itemName.StartsWith("Rocket"))
                {
                    RocketItemId = i;
                }
                else if (itemName == "ChestMine")
                {
                    ChestMineItemId = i;
                }
                else if (itemName == "MediumArmor")
                {
                    MediumArmorItemId = i;
                }
                else if (itemName == "Dash")
                {
                    DashItemId = i;
                }
                else if (itemName == "Roll")
                {
                    RollItemId = i;
                }
                else if (itemName == "BarrageFire")
                {
                    BarrageFireItemId = i;
                }
                else if (itemName == "Bow")
                {
                    BowItemId = i;
                }
                else if (itemName == "Turret")
                {
                    TurretItemId = i;
                }
                else if (itemName == "Stomp")
                {
                    StompItemId = i;
                }
                else if (itemName == "Shield")
                {
                    ShieldItemId = i;
                }
                else if (itemName == "Invisibility")
                {
                    InvisibilityItemId = i;
                }
                else if (itemName == "Berserk")
                {
                    BerserkItemId = i;
                }
                else if (itemName == "Shot")
                {
                    ShotItemId = i;
                }
                else if (itemName == "DamageReduction")
                {
                    DamageReductionItemId = i;
                }
                else if (itemName == "Knife")
                {
                    knifeItemId = i;
                }
                else if (itemName == "AssaultRifle")
                {
                    assaultRifleItemId = i;
                }
                else if (itemName == "Pistol")
                {
                    pistolItemId = i;
                }
                else if (itemName == "Uzi")
                {
                    uziItemId = i;
                }
                else if (itemName == "Crossbow")
                {
                    crossbowItemId = i;
                }
                else if (itemName == "Shotgun")
                {
                    shotgunItemId = i;
                }
                else if (itemName == "AssaultRifle_Rare")
                {
                    assaultRifleRareItemId = i;
                }
                else if (itemName == "AssaultRifle_Uncommon")
                {
                    assaultRifleUncommonItemId = i;
                }
                else if (itemName == "Crossbow_Rare")
                {
                    crossbowRareItemId = i;
                }
                else if (itemName == "Crossbow_Uncommon")
                {
                    crossbowUncommonItemId = i;
                }
                else if (itemName == "Minigun_Rare")
                {
                    minigunRareItemId = i;
                }
                else if (itemName == "Minigun_Epic")
                {
                    minigunEpicItemId = i;
                }
                else if (itemName == "Pistol_Uncommon")
                {
                    pistolUncommonItemId = i;
                }
                else if (itemName == "Shotgun_Rare")
                {
                    shotgunRareItemId = i;
                }
                else if (itemName == "Shotgun_Uncommon")
                {
                    shotgunUncommonItemId = i;
                }
                else if (itemName == "Sniper_Epic")
                {
                    sniperEpicItemId = i;
                }
                else if (itemName == "Sniper_Rare")
                {
                    sniperRareItemId = i;
                }
                else if (itemName == "Sniper_Uncommon")
                {
                    sniperUncommonItemId = i;
                }
                else if (itemName == "Uzi_Rare")
                {
                    uziRareItemId = i;
                }
                else if (itemName == "Uzi_Uncommon")
                {
                    uziUncommonItemId = i;
                }
            }
        }
    }
}
