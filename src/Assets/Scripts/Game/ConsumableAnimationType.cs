/*
 * Animation kinds for consumables, numbered from zero in listed order, so inserting a member
 * shifts later values.
 */
namespace Client.Game
{
    public enum ConsumableAnimationType
    {
        None,
        Grenade,
        Mine,
        Medkit,
        Rocket,
        Dash,
        Gush,
        Eathquake,
        Berserk,
        Invisibility,
        Turret,
        Boulder,
        Roll,
        Bow,
        DefenceMode,
        Shot
    }
}
