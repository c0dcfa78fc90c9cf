/*
 * Callback signature for a hit: shooter, victim, weapon, damage, buff flag.
 */
namespace Client.Game
{
    public delegate void LocalAvatarHit(int shooterAvatarId, int victimAvatarId, int weaponId, int damage, bool buffApplied);
}
