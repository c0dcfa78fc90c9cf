/*
 * Reads the values of a received frame in the order the sender wrote them, starting after the kind
 * and sender fields. BinaryReader uses the same little-endian layout that OutgoingPacket writes.
 */
using System.IO;
using System.Text;
using UnityEngine;

namespace Client.Network.Game
{
    internal class IncomingPacket : IIncomingPacket
    {
        private readonly BinaryReader reader;

        public int Sender { get; private set; }

        internal IncomingPacket(int sender, byte[] data, int offset)
        {
            Sender = sender;
            // Offset 8 from Handle skips the kind and sender. A read past the end throws
            // EndOfStreamException.
            reader = new BinaryReader(new MemoryStream(data, offset, data.Length - offset));
        }

        public int ReadInt()
        {
            return reader.ReadInt32();
        }

        public long ReadLong()
        {
            return reader.ReadInt64();
        }

        public float ReadFloat()
        {
            return reader.ReadSingle();
        }

        public double ReadDouble()
        {
            return reader.ReadDouble();
        }

        public string ReadString()
        {
            int length = reader.ReadInt32();
            // A negative length, such as the -1 that OutgoingPacket writes for null, gives back
            // null; e.g. a length of 3 followed by three UTF-8 bytes is decoded as text.
            return length < 0 ? null : Encoding.UTF8.GetString(reader.ReadBytes(length));
        }

        public Vector2 ReadVector2()
        {
            return new Vector2(reader.ReadSingle(), reader.ReadSingle());
        }

        public Vector3 ReadVector3()
        {
            return new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
        }

        public Vector4 ReadVector4()
        {
            return new Vector4(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
        }

        public Quaternion ReadQuaternion()
        {
            // Components come in x, y, z, w order, matching WriteQuaternion.
            return new Quaternion(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
        }
    }
}
