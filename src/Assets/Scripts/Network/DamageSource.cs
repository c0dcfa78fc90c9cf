/*
 * Lists damage sources as negative codes from minus one to minus six.
 */
namespace Client.Network.Game
{
    public enum DamageSource
    {
        Zone = -1,
        Height = -2,
        Vehicle = -3,
        VehicleExplosion = -4,
        Airdrop = -5,
        Finishing = -6
    }
}
