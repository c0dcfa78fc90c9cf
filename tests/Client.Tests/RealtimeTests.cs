/*
 * Runs a realtime server on loopback with a fake match directory, connects two GameNetwork clients
 * to it and checks what passes between them. The constructor resets EngineLoop, starts the server
 * and points ProxyAddress at it. It then connects clients for profiles p1 and p2 and steps the
 * loop until both report Connected. Tests drive all client and server progress through StepUntil,
 * which advances EngineLoop in fixed steps until a condition holds or five seconds pass. xUnit
 * builds a new instance for each test, so every test gets its own server and clients, and Dispose
 * tears them down.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Reflection;
using System.Threading;
using Client.Lobby;
using Client.Network;
using Client.Network.Game;
using Client.Network.Lobby;
using GameServer;
using UnityEngine;
using Xunit;

namespace Client.Tests
{
    // Two realtime clients (GameNetwork) in one match on the realtime server stand-in, in-process on a free port.
    public class RealtimeTests : IDisposable
    {
        private readonly FakeMatches matches = new FakeMatches();
        private readonly RealtimeServer server;
        private readonly GameNetwork first;
        private readonly GameNetwork second;

        public RealtimeTests()
        {
            EngineLoop.Reset();
            // Port 0 lets the operating system choose a free port. server.EndPoint is read only
            // after Start.
            server = new RealtimeServer(new IPEndPoint(IPAddress.Loopback, 0), matches);
            server.Start();
            // This is assigned before either Connect call below.
            ProxyAddress.addressServerEndPoint = server.EndPoint;
            first = Connect("p1");
            second = Connect("p2");
            // Fails the construction if the five-second deadline passes before both clients are
            // connected.
            Assert.True(StepUntil(() => first.GameNetworkStatus == GameNetworkStatus.Connected && second.GameNetworkStatus == GameNetworkStatus.Connected));
        }

        public void Dispose()
        {
            first.Disconnect();
            second.Disconnect();
            server.Stop();
        }

        [Fact]
        public void BothPlayersKnowTheirPeerIdsAndTheMatchPlayers()
        {
            Assert.Equal(1, first.LocalPlayer);
            Assert.Equal(2, second.LocalPlayer);
            // The names come from FakeMatches.DisplayName, which prefixes "Player " to each
            // profile id.
            Assert.Equal(new[] { "Player p1", "Player p2" }, Array.ConvertAll(second.MatchPlayers, p => p.name));
        }

        [Fact]
        public void PacketFromOneReachesTheOthersHandlerWithItsValuesInOrder()
        {
            var received = new List<object>();
            second.SetHandler(PacketKind.Echo, packet =>
            {
                received.Add(packet.Sender);
                received.Add(packet.ReadInt());
                received.Add(packet.ReadLong());
                received.Add(packet.ReadFloat());
                received.Add(packet.ReadDouble());
                received.Add(packet.ReadString());
                received.Add(packet.ReadVector2());
                received.Add(packet.ReadVector3());
                received.Add(packet.ReadVector4());
                received.Add(packet.ReadQuaternion());
            });
            IOutgoingPacket sent = first.CreatePacket(PacketKind.Echo, PacketDeliveryIntent.Reliable);
            sent.WriteInt(-7);
            sent.WriteLong(1L << 40);
            sent.WriteFloat(1.5f);
            sent.WriteDouble(2.25);
            sent.WriteString("héllo");
            sent.WriteVector2(new Vector2(1, 2));
            sent.WriteVector3(new Vector3(3, 4, 5));
            sent.WriteVector4(new Vector4(6, 7, 8, 9));
            sent.WriteQuaternion(new Quaternion(0.5f, 0.5f, 0.5f, 0.5f));
            sent.Send();

            // The handler adds all ten values in one call, so any count above zero means the whole
            // packet arrived.
            Assert.True(StepUntil(() => received.Count > 0));
            // Boxed types must match exactly: 1L << 40 stays a long and 1.5f a float. The leading
            // 1 is the sender, first's peer id.
            Assert.Equal(new object[] { 1, -7, 1L << 40, 1.5f, 2.25, "héllo", new Vector2(1, 2), new Vector3(3, 4, 5), new Vector4(6, 7, 8, 9), new Quaternion(0.5f, 0.5f, 0.5f, 0.5f) }, received);
        }

        [Fact]
        public void PingIsAnsweredWithPong()
        {
            // Nothing is sent here, so the pong can only answer a ping the client issues while the
            // loop steps.
            Assert.True(StepUntil(() => first.LastReceivePongTime > 0));
            Assert.InRange(first.Ping, 0, 1000);
        }

        [Fact]
        public void HitThatKillsGivesDeathLogAndMatchResult()
        {
            var deathLog = new List<int>();
            second.SetHandler(PacketKind.DeathLog, packet =>
            {
                // The first int is skipped. The next one counts the entries that follow, and Clear
                // keeps only the latest log.
                packet.ReadInt();
                deathLog.Clear();
                for (int i = packet.ReadInt(); i > 0; i--)
                    deathLog.Add(packet.ReadInt());
            });
            int results = 0;
            first.OnMatchResultReceived += () => results++;
            second.OnMatchResultReceived += () => results++;

            // The first hit puts him on his knees, the second kills him.
            PacketTemplates.SendHitPacket(first, first.LocalPlayer, second.LocalPlayer, 3, 1000, false);
            PacketTemplates.SendHitPacket(first, first.LocalPlayer, second.LocalPlayer, 3, 1000, false);

            // results reaches 2 only when both clients have raised OnMatchResultReceived.
            Assert.True(StepUntil(() => deathLog.Count > 0 && results == 2));
            // Each entry packs two 10-bit fields offset by 10 and a low byte. For example, 2, 1
            // and 1 pack as 12 << 20 | 11 << 8 | 1 = 12585729.
            Assert.Equal(2, (deathLog[0] >> 20 & 0x3ff) - 10);
            Assert.Equal(1, (deathLog[0] >> 8 & 0x3ff) - 10);
            Assert.Equal(1, deathLog[0] & 0xff);
            Assert.Equal(1, first.MatchResultInfo.place);
            Assert.Equal(1, first.MatchResultInfo.killsCount);
            Assert.Equal(2, second.MatchResultInfo.place);
            // Entries appear in the order the server calls ReportResult.
            Assert.Equal(new[] { "p2:2", "p1:1" }, matches.Reports.ToArray());
        }

        private GameNetwork Connect(string profileId)
        {
            // Every interface call on the proxy reaches FakeLobby.Invoke. The cast works because
            // the proxy object derives from FakeLobby.
            ILobbyNetwork lobby = DispatchProxy.Create<ILobbyNetwork, FakeLobby>();
            ((FakeLobby)(object)lobby).Profile = new Profile { id = profileId };
            var network = new GameNetwork(lobby);
            // "match" is the only id FakeMatches.FindMatch resolves.
            network.Connect(new MatchInfo { matchId = "match" });
            return network;
        }

        private static bool StepUntil(Func<bool> done)
        {
            DateTime deadline = DateTime.UtcNow.AddSeconds(5);
            while (!done() && DateTime.UtcNow < deadline)
            {
                // Each step advances the loop by 0.02 regardless of wall time. The sleep leaves
                // the server thread time to run.
                EngineLoop.Step(0.02f);
                Thread.Sleep(2);
            }
            // A final check counts a condition met on the last step before the deadline.
            return done();
        }

        // The lobby client as the realtime client asks it: the local profile; everything else answers default.
        public class FakeLobby : DispatchProxy
        {
            internal Profile Profile;

            protected override object Invoke(MethodInfo targetMethod, object[] args)
            {
                if (targetMethod.Name == "get_LocalProfile")
                    return Profile;
                Type type = targetMethod.ReturnType;
                // Value-type returns get their default, such as false or 0. Reference types and
                // void get null.
                return type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null;
            }
        }

        private class FakeMatches : IMatchDirectory
        {
            internal readonly List<string> Reports = new List<string>();

            public MatchRecord FindMatch(string matchId)
            {
                return matchId == "match" ? new MatchRecord { MatchId = matchId, ProfileIds = { "p1", "p2" } } : null;
            }

            public string DisplayName(string profileId)
            {
                return "Player " + profileId;
            }

            public void ReportResult(string matchId, string profileId, MatchResultInfo result)
            {
                // Locked because the test thread reads Reports while the server adds to it.
                lock (Reports)
                    Reports.Add(profileId + ":" + result.place);
            }
        }
    }
}
