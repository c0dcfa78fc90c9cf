/*
 * Lists weapon kinds for finishing animations, with Unique first at zero.
 */
namespace Client.Game
{
    public enum FinishingAnimWeapon
    {
        Unique,
        Rifle,
        Minigun,
        Pistol,
        Uzi,
        Knife
    }
}
