// Stand-in for the game's realtime server: one connected player of a match.
using System;
using System.IO;
using System.Net.Sockets;

namespace GameServer
{
    internal sealed class RealtimePeer
    {
        private readonly TcpClient client;
        private readonly object sendLock = new object();

        internal RealtimePeer(int id, string profileId, TcpClient client)
        {
            Id = id;
            ProfileId = profileId;
            this.client = client;
        }

        internal int Id { get; private set; }
        internal string ProfileId { get; private set; }

        internal void Send(byte[] frame)
        {
            lock (sendLock)
            {
                try
                {
                    client.GetStream().Write(frame, 0, frame.Length);
                }
                catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is InvalidOperationException)
                {
                    client.Close();
                }
            }
        }

        internal void Close()
        {
            client.Close();
        }
    }
}
