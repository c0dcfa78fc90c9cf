/*
 * Writes shared packet layouts. Positions are sent relative to a map offset and turned back into
 * world space when read. A hit packs damage, piercing and a buff flag into one int, followed by
 * the weapon, shooter and victim ids.
 */
using UnityEngine;

namespace Client.Network.Game
{
    internal static class PacketTemplates
    {
        internal static Vector3 ReadWorldPosition(IIncomingPacket packet, Vector3 mapOffset)
        {
            return packet.ReadVector3() + mapOffset;
        }

        internal static void WriteWorldPosition(IOutgoingPacket packet, Vector3 position, Vector3 mapOffset)
        {
            packet.WriteVector3(position - mapOffset);
        }

        internal static void SendHitPacket(IGameNetwork gameNetwork, int shooterId, int victimId, int weaponId, int damage, bool buffApplied)
        {
            // A player hit always sends piercing 0. SendHit takes the victim before the shooter,
            // the reverse of this method's parameter order.
            SendHit(gameNetwork.CreatePacket(PacketKind.AvatarHit, PacketDeliveryIntent.Reliable), victimId, shooterId, damage, 0, weaponId, buffApplied);
        }

        internal static void SendBotHitPacket(IGameNetwork gameNetwork, int victimId, int shooterId, int damage, int piercing, int weaponId, bool buffApplied)
        {
            SendHit(gameNetwork.CreatePacket(PacketKind.BotHit, PacketDeliveryIntent.Reliable), victimId, shooterId, damage, piercing, weaponId, buffApplied);
        }

        internal static void SendVehicleCollisionPacket(IGameNetwork gameNetwork, int vehicleId, float magnitude)
        {
            IOutgoingPacket packet = gameNetwork.CreatePacket(PacketKind.VehicleCollision, PacketDeliveryIntent.Reliable);
            packet.WriteInt(vehicleId);
            packet.WriteFloat(magnitude);
            packet.Send();
        }

        // The layout of RemoteBotHit, as MultiplayerGameManager.OnRemoteBotHit reads it.
        private static void SendHit(IOutgoingPacket packet, int victimId, int shooterId, int damage, int piercing, int weaponId, bool buffApplied)
        {
            // Bit 0 is the buff flag, bits 1-15 the damage masked to 15 bits, and bits 16 up the
            // piercing; e.g. damage 40, piercing 2 and buff true give 131072 + 80 + 1 = 131153.
            // Damage above 32767 keeps only its low 15 bits.
            packet.WriteInt(piercing << 16 | (damage & 0x7FFF) << 1 | (buffApplied ? 1 : 0));
            packet.WriteInt(weaponId);
            packet.WriteInt(shooterId);
            packet.WriteInt(victimId);
            packet.Send();
        }
    }
}
