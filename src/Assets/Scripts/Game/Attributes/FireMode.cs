/*
 * Names the two fire modes; Auto is zero, the default value.
 */
namespace Client.Game.Attributes
{
    public enum FireMode
    {
        Auto,
        Semi
    }
}
