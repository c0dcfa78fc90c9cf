/*
 * Builds one outgoing frame in a memory stream. The constructor writes a placeholder length, the
 * kind and the target field, and the Write methods append values. SendWithoutDispose patches the
 * length and hands the bytes to GameNetwork.Send, so the same packet can be sent again, with more
 * values appended in between. Send also disposes the writer, so the packet cannot be written to
 * after that.
 */
using System.Buffers.Binary;
using System.IO;
using System.Text;
using UnityEngine;

namespace Client.Network.Game
{
    // A frame: its length, the kind, the targets (ToOthers, ToAll, or a count followed by the peer ids), then the values in order, little-endian.
    internal class OutgoingPacket : IOutgoingPacket
    {
        internal const int ToOthers = -1;
        internal const int ToAll = -2;

        private readonly GameNetwork network;
        private readonly BinaryWriter writer = new BinaryWriter(new MemoryStream());

        public PacketKind Kind { get; private set; }

        internal OutgoingPacket(GameNetwork network, PacketKind kind, bool sendAll, int[] targetPeers)
        {
            this.network = network;
            Kind = kind;
            // Placeholder for the length, overwritten in SendWithoutDispose.
            writer.Write(0);
            writer.Write((int)kind);
            // A peer list writes its count, which is 0 or more, so it never collides with the
            // negative ToOthers and ToAll markers.
            writer.Write(targetPeers != null ? targetPeers.Length : sendAll ? ToAll : ToOthers);
            if (targetPeers != null)
            {
                foreach (int peer in targetPeers)
                {
                    writer.Write(peer);
                }
            }
        }

        public void Send()
        {
            SendWithoutDispose();
            writer.Dispose();
        }

        public void SendWithoutDispose()
        {
            byte[] frame = ((MemoryStream)writer.BaseStream).ToArray();
            // The length counts every byte after itself; e.g. kind, target ToOthers and one int
            // make a 16-byte array, so 12 is written.
            BinaryPrimitives.WriteInt32LittleEndian(frame, frame.Length - 4);
            network.Send(frame);
        }

        public void WriteInt(int value)
        {
            writer.Write(value);
        }

        public void WriteLong(long value)
        {
            writer.Write(value);
        }

        public void WriteFloat(float value)
        {
            writer.Write(value);
        }

        public void WriteDouble(double value)
        {
            writer.Write(value);
        }

        public void WriteString(string value)
        {
            if (value == null)
            {
                // -1 marks null, which differs from a count of 0 for the empty string.
                writer.Write(-1);
                return;
            }
            byte[] bytes = Encoding.UTF8.GetBytes(value);
            // A byte count, not a character count, so non-ASCII text reads back intact with
            // IncomingPacket.ReadString.
            writer.Write(bytes.Length);
            writer.Write(bytes);
        }

        public void WriteVector2(Vector2 value)
        {
            writer.Write(value.x);
            writer.Write(value.y);
        }

        public void WriteVector3(Vector3 value)
        {
            writer.Write(value.x);
            writer.Write(value.y);
            writer.Write(value.z);
        }

        public void WriteVector4(Vector4 value)
        {
            writer.Write(value.x);
            writer.Write(value.y);
            writer.Write(value.z);
            writer.Write(value.w);
        }

        public void WriteQuaternion(Quaternion value)
        {
            writer.Write(value.x);
            writer.Write(value.y);
            writer.Write(value.z);
            writer.Write(value.w);
        }
    }
}
