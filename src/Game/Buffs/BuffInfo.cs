/*
 * Holds one buff's state: type, caster and weapon ids (-1 when unset), ticks left, period, amount
 * and activity.
 */
namespace Client.Game.Buffs
{
    public class BuffInfo
    {
        public BuffType buffType;
        public int caster = -1;
        public int weaponId = -1;
        public int remainingTicks;
        public float period;
        public float amount;
        public bool isActive;
        public float inactiveTime;
    }
}
