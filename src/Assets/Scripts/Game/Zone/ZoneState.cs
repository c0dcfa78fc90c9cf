/*
 * Names the zone states; Blue is zero and therefore the default.
 */
namespace Client.Game.Zone
{
    public enum ZoneState
    {
        Blue,
        BlueRedStatic,
        BlueRedDynamic,
        ZoneLimited,
        Default,
        MergedZone,
        Preparing
    }
}
