/*
 * Holds a single float value and has no behavior.
 */
using Client.Game.Attributes;

namespace Client.Game.Attributes
{
    class SmartModifier
    {
        internal float value;
    }
}
