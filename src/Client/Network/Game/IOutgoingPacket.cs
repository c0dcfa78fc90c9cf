/*
 * Builds a packet of one kind by writing ints, longs, floats, doubles, strings, Unity vectors and
 * quaternions, then sends it with or without disposal.
 */
using UnityEngine;

namespace Client.Network.Game
{
    public interface IOutgoingPacket
    {
        PacketKind Kind { get; }
        void Send();
        void SendWithoutDispose();
        void WriteInt(int value);
        void WriteLong(long value);
        void WriteFloat(float value);
        void WriteDouble(double value);
        void WriteString(string value);
        void WriteVector2(Vector2 value);
        void WriteVector3(Vector3 value);
        void WriteVector4(Vector4 value);
        void WriteQuaternion(Quaternion value);
    }
}
