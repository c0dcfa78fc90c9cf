/*
 * Enumeration of linked account kinds, holding the single value Vk.
 */
namespace Client.Network.Profile
{
    public enum LinkedAccount
    {
        Vk
    }
}
