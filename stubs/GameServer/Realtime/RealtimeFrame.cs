// Stand-in for the game's realtime server: the frames. Each is an int32 length, then the body, little-endian.
// From a client: kind, target (-1 the other peers, -2 all peers, n >= 0: n peer ids follow), then the values.
// To a client: kind, sender peer id (0: the server), then the values. Strings are an int32 byte count (-1: null) and UTF-8.
using System;
using System.Buffers.Binary;
using System.IO;
using System.Text;
using UnityEngine;

namespace GameServer
{
    internal sealed class RealtimeFrame
    {
        // The connection's own kinds, beside Client.Network.Game.PacketKind (as GameNetwork numbers them).
        internal const int HelloKind = 1000;
        internal const int WelcomeKind = 1001;
        internal const int PlayerConnectedKind = 1002;
        internal const int PlayerDisconnectedKind = 1003;
        internal const int MatchResultKind = 1004;

        internal const int ToOthers = -1;
        internal const int ToAll = -2;

        private readonly BinaryReader reader;

        private RealtimeFrame(int kind, int target, int[] targetPeers, byte[] payload)
        {
            Kind = kind;
            Target = target;
            TargetPeers = targetPeers;
            Payload = payload;
            reader = new BinaryReader(new MemoryStream(payload));
        }

        internal int Kind { get; private set; }
        internal int Target { get; private set; }
        internal int[] TargetPeers { get; private set; }
        internal byte[] Payload { get; private set; }

        internal static RealtimeFrame Read(BinaryReader stream)
        {
            byte[] header = stream.ReadBytes(4);
            if (header.Length < 4)
                return null;
            int length = BinaryPrimitives.ReadInt32LittleEndian(header);
            byte[] body = stream.ReadBytes(length);
            if (length < 8 || body.Length < length)
                return null;
            int kind = BinaryPrimitives.ReadInt32LittleEndian(body);
            int target = BinaryPrimitives.ReadInt32LittleEndian(body.AsSpan(4));
            int offset = 8;
            int[] targetPeers = null;
            if (target >= 0)
            {
                if (length < offset + target * 4)
                    return null;
                targetPeers = new int[target];
                for (int i = 0; i < target; i++, offset += 4)
                    targetPeers[i] = BinaryPrimitives.ReadInt32LittleEndian(body.AsSpan(offset));
            }
            return new RealtimeFrame(kind, target, targetPeers, body.AsSpan(offset).ToArray());
        }

        internal int ReadInt()
        {
            return reader.ReadInt32();
        }

        internal float ReadFloat()
        {
            return reader.ReadSingle();
        }

        internal string ReadString()
        {
            int length = reader.ReadInt32();
            return length < 0 ? null : Encoding.UTF8.GetString(reader.ReadBytes(length));
        }

        internal sealed class Writer
        {
            private readonly BinaryWriter writer = new BinaryWriter(new MemoryStream());

            internal Writer(int kind, int sender)
            {
                writer.Write(0);
                writer.Write(kind);
                writer.Write(sender);
            }

            internal Writer Int(int value)
            {
                writer.Write(value);
                return this;
            }

            internal Writer Long(long value)
            {
                writer.Write(value);
                return this;
            }

            internal Writer Float(float value)
            {
                writer.Write(value);
                return this;
            }

            internal Writer String(string value)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(value ?? "");
                writer.Write(value == null ? -1 : bytes.Length);
                writer.Write(bytes);
                return this;
            }

            internal Writer Vector2(Vector2 value)
            {
                return Float(value.x).Float(value.y);
            }

            internal Writer Vector3(Vector3 value)
            {
                return Float(value.x).Float(value.y).Float(value.z);
            }

            internal Writer Bytes(byte[] value)
            {
                writer.Write(value);
                return this;
            }

            internal byte[] ToArray()
            {
                byte[] frame = ((MemoryStream)writer.BaseStream).ToArray();
                BinaryPrimitives.WriteInt32LittleEndian(frame, frame.Length - 4);
                return frame;
            }
        }
    }
}
