// Stand-in for the game's realtime server: one connected player of a match.
using System;
using System.IO;
using System.Net.Sockets;
using Client.Game;

namespace GameServer
{
    internal sealed class RealtimePeer
    {
        private readonly TcpClient client;
        private readonly object sendLock = new object();

        internal RealtimePeer(int id, string profileId, CharacterType characterType, TcpClient client)
        {
            Id = id;
            ProfileId = profileId;
            CharacterType = characterType;
            this.client = client;
        }

        internal int Id { get; private set; }
        internal string ProfileId { get; private set; }
        internal CharacterType CharacterType { get; private set; }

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
