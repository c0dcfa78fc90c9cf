/*
 * Two progress bar modes; DiffDecrease is zero and thus the default.
 */
namespace Client.UI.AnimatedProgressbar
{
    public enum Mode
    {
        DiffDecrease,
        DiffIncreaseAndStay
    }
}
