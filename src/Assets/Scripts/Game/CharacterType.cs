/*
 * Lists character types; BigGuy is zero, so it is the default.
 */
namespace Client.Game
{
    public enum CharacterType
    {
        BigGuy,
        SpecialForce,
        Scout,
        Bandit,
        Heavy
    }
}
