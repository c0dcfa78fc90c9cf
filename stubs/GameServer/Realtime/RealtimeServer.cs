// Stand-in for the game's realtime server: accepts the players of the matches that the lobby part made (IMatchDirectory),
// each on its own TCP connection of length-prefixed binary frames, as the game's realtime client (Client.Network.Game.GameNetwork) speaks.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Client.Game;
using Client.MonoBehaviours;

namespace GameServer
{
    public sealed class RealtimeServer
    {
        public sealed class Options
        {
            /// <summary>A match's places: bots fill those that its players leave empty (0: no bots).</summary>
            public int MatchSize;
        }

        private readonly IMatchDirectory matches;
        private readonly Options options;
        private readonly Settings settings = Settings.Instance;
        private readonly TcpListener listener;
        private readonly Dictionary<string, RealtimeMatch> running = new Dictionary<string, RealtimeMatch>();
        private volatile bool stopped;

        public RealtimeServer(IPEndPoint endPoint, IMatchDirectory matches, Options options = null)
        {
            this.matches = matches;
            this.options = options ?? new Options();
            listener = new TcpListener(endPoint);
        }

        public IPEndPoint EndPoint
        {
            get { return (IPEndPoint)listener.LocalEndpoint; }
        }

        public void Start()
        {
            listener.Start();
            new Thread(Accept) { IsBackground = true, Name = "Realtime accept" }.Start();
        }

        public void Stop()
        {
            stopped = true;
            listener.Stop();
            lock (running)
            {
                foreach (RealtimeMatch match in running.Values)
                    match.Stop();
                running.Clear();
            }
        }

        /// <summary>Closes the player's connection, as a dropped network does; the match goes on without him.</summary>
        public void Drop(string profileId)
        {
            lock (running)
            {
                foreach (RealtimeMatch match in running.Values)
                    match.Drop(profileId);
            }
        }

        private void Accept()
        {
            while (!stopped)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                new Thread(() => Serve(client)) { IsBackground = true, Name = "Realtime peer" }.Start();
            }
        }

        // The first frame presents the match id, the profile id and the character type; the peer id is the player's place in the match, from 1.
        private void Serve(TcpClient client)
        {
            RealtimeMatch match = null;
            RealtimePeer peer = null;
            try
            {
                client.NoDelay = true;
                var reader = new BinaryReader(client.GetStream());
                RealtimeFrame hello = RealtimeFrame.Read(reader);
                if (hello == null || hello.Kind != RealtimeFrame.HelloKind)
                    return;
                string matchId = hello.ReadString();
                string profileId = hello.ReadString();
                var characterType = (CharacterType)hello.ReadInt();
                MatchRecord record = matchId == null ? null : matches.FindMatch(matchId);
                int index = record == null ? -1 : record.ProfileIds.IndexOf(profileId);
                if (index < 0)
                {
                    Console.WriteLine("Realtime: refused profile {0} for match {1}", profileId, matchId);
                    return;
                }
                lock (running)
                {
                    if (stopped)
                        return;
                    if (!running.TryGetValue(matchId, out match))
                        running[matchId] = match = new RealtimeMatch(record, matches, settings, options.MatchSize);
                }
                peer = new RealtimePeer(index + 1, profileId, characterType, client);
                match.Join(peer);
                RealtimeFrame frame;
                while ((frame = RealtimeFrame.Read(reader)) != null)
                    match.Receive(peer, frame);
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            finally
            {
                if (peer != null)
                    match.Leave(peer);
                client.Close();
            }
        }
    }
}
