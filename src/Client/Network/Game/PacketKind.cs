/*
 * Packet kinds grouped by value range; each explicit value starts a group and the members after it
 * add one.
 */
namespace Client.Network.Game
{
    public enum PacketKind
    {
        Init = 1,
        GameState,
        ClientState,
        LootState,
        AvatarState,
        AvatarHit,
        DeathLog,
        GiveArmor,

        VehicleState = 10,
        VehicleHit,
        VehicleCollision,

        Equip = 30,
        ItemPickUpRequest,
        ItemDropRequest,

        Medkit = 40,
        Grenade,
        GrenadeInterruption,
        Mine,
        MineExplosion,
        ApplyBuff,
        TurretHit,

        RemainingTime = 51,
        StartMatch,

        BotHit = 61,
        RemoteBotHit,
        BotState,
        BotDeathLog,

        /// <summary>
        /// Explicit 65 is the value that would follow BotDeathLog (64) anyway, so no gap opens
        /// here.
        /// </summary>
        AirdropOpen = 65,
        FinishingHit = 66,

        ChestOpen = 70,
        ChestDrop,

        Sync = 99,
        Ping,
        Pong,

        Echo = 200
    }
}
