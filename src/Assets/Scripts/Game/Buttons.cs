/*
 * Flag bits to combine with OR; None is zero, meaning no button.
 */
namespace Client.Game
{
    [System.Flags]
    internal enum Buttons
    {
        None = 0,
        Fire = 1,
        Melee = 2,
        Seat = 4,
        PrimaryPressed = 8
    }
}
