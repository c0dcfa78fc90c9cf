/*
 * Zone snapshot: previous, current and next circles plus state, remaining time, damage, index.
 */
namespace Client.Game.Zone
{
    internal struct ZoneInfo
    {
        public ZoneEntry prevZone;
        public ZoneEntry curZone;
        public ZoneEntry nextZone;
        public ZoneState state;
        public float remainingTime;
        public int damage;
        public int index;
    }
}
