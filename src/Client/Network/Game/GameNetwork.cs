/*
 * Runs one match connection. Connect opens a Connection to the proxy endpoint and queues a hello
 * with the match id, profile id and character type. The server's Welcome frame fills MatchPlayers
 * and LocalPlayer and sets the status to Connected. The Connection's reader thread puts whole
 * frames into a concurrent queue, and its writer thread drains a blocking queue onto the socket.
 * Dispatch, called each frame by GameNetworkDispatcher on the main thread, handles the queued
 * frames, notices a closed connection and pings once a second. Connection-level kinds are handled
 * here, and every other kind goes to the handler set with SetHandler.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Client.Analytics;
using Client.Game;
using Client.Lobby;
using Client.Network.Lobby;
using UnityEngine;

namespace Client.Network.Game
{
    // The realtime client: length-prefixed binary frames over one TCP connection to ProxyAddress.addressServerEndPoint
    // (every PacketDeliveryIntent goes over that one stream).
    // The socket is read and written on background threads; what arrives is handed to the game in a frame (GameNetworkDispatcher).
    public class GameNetwork : IGameNetwork
    {
        // Frames of the connection itself, beside the PacketKind ones.
        internal const int HelloKind = 1000;
        internal const int WelcomeKind = 1001;
        internal const int PlayerConnectedKind = 1002;
        internal const int PlayerDisconnectedKind = 1003;
        internal const int MatchResultKind = 1004;

        /// <summary>
        /// Seconds of unscaled time between pings while Connected.
        /// </summary>
        private const float PingInterval = 1f;

        private readonly ILobbyNetwork lobbyNetwork;
        private readonly Dictionary<PacketKind, Action<IIncomingPacket>> handlers = new Dictionary<PacketKind, Action<IIncomingPacket>>();
        private Action<PlayerInfo> onPlayerConnect;
        private Action<int> onPlayerDisconnect;
        private Connection connection;
        private GameNetworkDispatcher dispatcher;
        private float nextPingTime;

        public GameNetworkStatus GameNetworkStatus { get; private set; }
        public int Ping { get; private set; }
        public float LastReceivePongTime { get; private set; }
        public PlayerInfo[] MatchPlayers { get; private set; }
        /// <summary>
        /// Stays -1 until a Welcome frame arrives; Connect puts it back to -1.
        /// </summary>
        public int LocalPlayer { get; private set; } = -1;

        public bool IsRatingAccessed { get { return lobbyNetwork.IsRatingAccessed; } }
        public MatchResultInfo MatchResultInfo { get; private set; }
        public RatingSystemInfo PlayerRatingInfo { get; private set; }

        public event Action OnMatchResultReceived;

        public GameNetwork(ILobbyNetwork lobbyNetwork)
        {
            this.lobbyNetwork = lobbyNetwork;
        }

        public void Connect(MatchInfo data)
        {
            // Any previous connection is closed first, and its queued frames are abandoned because
            // Dispatch reads only from the current connection.
            Disconnect();
            MatchPlayers = null;
            LocalPlayer = -1;
            MatchResultInfo = null;
            PlayerRatingInfo = null;
            nextPingTime = 0;
            // The dispatcher object is made once and survives scene loads, so the same network
            // keeps being pumped from scene to scene.
            if (dispatcher == null)
            {
                var dispatcherObject = new GameObject("GameNetwork") { hideFlags = HideFlags.HideInHierarchy };
                UnityEngine.Object.DontDestroyOnLoad(dispatcherObject);
                dispatcher = dispatcherObject.AddComponent<GameNetworkDispatcher>();
                dispatcher.network = this;
            }
            GameNetworkStatus = GameNetworkStatus.Connecting;
            connection = new Connection(ProxyAddress.addressServerEndPoint);
            // The hello is queued before the socket connects. Connection.Send only adds to the
            // outgoing queue, and the writer thread starts after the connect succeeds, so the
            // hello is the first frame written.
            IOutgoingPacket hello = CreatePacket((PacketKind)HelloKind, PacketDeliveryIntent.Reliable);
            hello.WriteString(data.matchId);
            hello.WriteString(lobbyNetwork.LocalProfile.id);
            hello.WriteInt((int)lobbyNetwork.LocalProfile.curCharacterType);
            hello.Send();
        }

        public void Disconnect()
        {
            if (connection != null)
            {
                connection.Close();
                connection = null;
            }
            GameNetworkStatus = GameNetworkStatus.Disconnected;
        }

        public IOutgoingPacket CreatePacket(PacketKind kind, PacketDeliveryIntent deliveryIntent, bool sendAll = false)
        {
            // With no peer list the target field becomes ToAll when sendAll is true and ToOthers
            // otherwise.
            return new OutgoingPacket(this, kind, sendAll, null);
        }

        public IOutgoingPacket CreatePacket(PacketKind kind, PacketDeliveryIntent deliveryIntent, int[] targetPeers)
        {
            // A non-null array writes its count and then each id, and an empty array writes a
            // count of 0; a null array falls back to ToOthers.
            return new OutgoingPacket(this, kind, false, targetPeers);
        }

        public void SetHandler(PacketKind kind, Action<IIncomingPacket> handler)
        {
            // Replaces any earlier handler for the kind; a null handler is stored but skipped in
            // Handle.
            handlers[kind] = handler;
        }

        public void SetPlayersHandlers(Action<PlayerInfo> onConnect, Action<int> onDisconnect)
        {
            onPlayerConnect = onConnect;
            onPlayerDisconnect = onDisconnect;
        }

        public void ClearHandlers()
        {
            handlers.Clear();
            onPlayerConnect = null;
            onPlayerDisconnect = null;
        }

        public void SendAnalyticsEvent(AnalyticsData gameEvent)
        {
            lobbyNetwork.SendAnalyticsEvent(gameEvent);
        }

        public void SetAnalyticsUserData(Dictionary<string, object> data)
        {
            lobbyNetwork.SetAnalyticsUserData(data);
        }

        public void IncAnalyticsUserData(Dictionary<string, object> data)
        {
            lobbyNetwork.IncAnalyticsUserData(data);
        }

        internal void Send(byte[] frame)
        {
            // Frames sent while there is no connection are dropped, not kept.
            if (connection != null)
            {
                connection.Send(frame);
            }
        }

        internal void Dispatch()
        {
            // Taken once so that a handler calling Connect or Disconnect stops the work on the old
            // connection; the loop and the close check run only while connection is still this
            // instance.
            Connection current = connection;
            if (current == null)
            {
                return;
            }
            byte[] frame;
            while (connection == current && current.Received.TryDequeue(out frame))
            {
                try
                {
                    // A throwing handler is logged, and the rest of the queue is still handled.
                    Handle(frame);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
            // Closure is reported only after every frame the reader queued before closing has been
            // handled.
            if (connection == current && current.Closed && current.Received.IsEmpty)
            {
                Debug.LogWarning("Realtime connection closed" + (current.Error != null ? ": " + current.Error.Message : ""));
                connection = null;
                GameNetworkStatus = GameNetworkStatus.Disconnected;
            }
            // The ping carries its send time; the Pong echoes that value, and Handle turns the
            // difference into milliseconds.
            if (GameNetworkStatus == GameNetworkStatus.Connected && Time.unscaledTime >= nextPingTime)
            {
                nextPingTime = Time.unscaledTime + PingInterval;
                IOutgoingPacket ping = CreatePacket(PacketKind.Ping, PacketDeliveryIntent.Unreliable);
                ping.WriteFloat(Time.realtimeSinceStartup);
                ping.Send();
            }
        }

        // A received frame: the kind, the sender peer (0: the server), then the values.
        private void Handle(byte[] frame)
        {
            // The reader already stripped the length prefix and rejects frames shorter than 8
            // bytes, so bytes 0-3 are the kind and bytes 4-7 the sender.
            int kind = BitConverter.ToInt32(frame, 0);
            var packet = new IncomingPacket(BitConverter.ToInt32(frame, 4), frame, 8);
            switch (kind)
            {
                case WelcomeKind:
                    LocalPlayer = packet.ReadInt();
                    // Welcome layout: the local peer id, the player count, then a peer id, name
                    // and character type for each player.
                    var players = new PlayerInfo[packet.ReadInt()];
                    for (int i = 0; i < players.Length; i++)
                    {
                        players[i] = new PlayerInfo { peerId = packet.ReadInt(), name = packet.ReadString(), characterType = (CharacterType)packet.ReadInt() };
                        // The local player plays with his profile's skills.
                        if (players[i].peerId == LocalPlayer)
                        {
                            players[i].activeSkillSet = lobbyNetwork.LocalProfile.activeSkillSet;
                            players[i].passiveSkillSet = lobbyNetwork.LocalProfile.passiveSkillSet;
                        }
                    }
                    MatchPlayers = players;
                    GameNetworkStatus = GameNetworkStatus.Connected;
                    return;
                case PlayerConnectedKind:
                    int peerId = packet.ReadInt();
                    // A connect for a peer missing from the Welcome list, or one arriving before
                    // Welcome, is ignored, and its character type is left unread.
                    PlayerInfo player = MatchPlayers == null ? null : MatchPlayers.FirstOrDefault(p => p.peerId == peerId);
                    if (player != null)
                    {
                        player.characterType = (CharacterType)packet.ReadInt();
                        onPlayerConnect?.Invoke(player);
                    }
                    return;
                case PlayerDisconnectedKind:
                    onPlayerDisconnect?.Invoke(packet.ReadInt());
                    return;
                case MatchResultKind:
                    // The result arrives as a JSON string. The rating info is taken from the lobby
                    // profile at this moment, not from the frame.
                    MatchResultInfo = JsonUtility.FromJson<MatchResultInfo>(packet.ReadString());
                    PlayerRatingInfo = lobbyNetwork.LocalProfile?.ratingSystemInfo;
                    OnMatchResultReceived?.Invoke();
                    return;
                case (int)PacketKind.Pong:
                    // E.g. a ping sent at 10.000 s and answered at 10.045 s gives Ping 45.
                    Ping = (int)((Time.realtimeSinceStartup - packet.ReadFloat()) * 1000);
                    LastReceivePongTime = Time.time;
                    return;
            }
            Action<IIncomingPacket> handler;
            // Kinds with no handler, or a null one, are dropped silently.
            if (handlers.TryGetValue((PacketKind)kind, out handler) && handler != null)
            {
                handler(packet);
            }
        }

        /// <summary>
        /// One TCP attempt that never reconnects. Closed becomes true on Close, on a read or write
        /// error, or on a bad length.
        /// </summary>
        private sealed class Connection
        {
            internal readonly ConcurrentQueue<byte[]> Received = new ConcurrentQueue<byte[]>();
            private readonly BlockingCollection<byte[]> outgoing = new BlockingCollection<byte[]>();
            /// <summary>
            /// NoDelay turns off Nagle's algorithm, so small frames leave at once.
            /// </summary>
            private readonly TcpClient client = new TcpClient { NoDelay = true };
            private volatile bool closed;

            internal bool Closed { get { return closed; } }
            internal Exception Error { get; private set; }

            internal Connection(IPEndPoint endPoint)
            {
                new Thread(() => Read(endPoint)) { IsBackground = true, Name = "GameNetwork read" }.Start();
            }

            /// <summary>
            /// After CompleteAdding, Add throws InvalidOperationException. The catch covers a Close
            /// that lands between the check and the add.
            /// </summary>
            internal void Send(byte[] frame)
            {
                if (!outgoing.IsAddingCompleted)
                {
                    try
                    {
                        outgoing.Add(frame);
                    }
                    catch (InvalidOperationException)
                    {
                    }
                }
            }

            /// <summary>
            /// Called from the main thread and from both worker threads. Closing the client makes a
            /// blocked read throw, and CompleteAdding ends the writer's loop.
            /// </summary>
            internal void Close()
            {
                closed = true;
                outgoing.CompleteAdding();
                client.Close();
            }

            private void Read(IPEndPoint endPoint)
            {
                try
                {
                    // Blocking connect on this thread; frames queued before it succeeds wait in
                    // outgoing until the writer thread starts.
                    client.Connect(endPoint);
                    NetworkStream stream = client.GetStream();
                    new Thread(() => Write(stream)) { IsBackground = true, Name = "GameNetwork write" }.Start();
                    var reader = new BinaryReader(stream);
                    while (!closed)
                    {
                        // Each frame is a little-endian Int32 length followed by that many bytes;
                        // e.g. a length of 12 means kind, sender and one 4-byte value.
                        int length = reader.ReadInt32();
                        if (length < 8)
                        {
                            throw new InvalidDataException("Bad frame length " + length);
                        }
                        Received.Enqueue(reader.ReadBytes(length));
                    }
                }
                catch (Exception e)
                {
                    // Errors after Close are the expected result of closing the socket, so they
                    // are not recorded.
                    if (!closed)
                    {
                        Error = e;
                    }
                }
                // Runs on every exit from the read loop, so Dispatch sees Closed and the writer's
                // loop ends.
                Close();
            }

            private void Write(NetworkStream stream)
            {
                try
                {
                    // Blocks until a frame is queued, and ends once CompleteAdding has been called
                    // and the queue is empty.
                    foreach (byte[] frame in outgoing.GetConsumingEnumerable())
                    {
                        stream.Write(frame, 0, frame.Length);
                    }
                }
                catch (Exception e)
                {
                    if (!closed)
                    {
                        Error = e;
                    }
                    Close();
                }
            }
        }
    }
}
