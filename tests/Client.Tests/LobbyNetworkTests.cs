/*
 * These tests run the game's LobbyNetwork client against a LobbyServer built fresh for each test,
 * since xUnit makes a new instance of the class per test and its constructor and Dispose bracket
 * each one. The server listens on port 0, so the OS picks a free port, and clients read that port
 * back from server.EndPoint. The client does its work only as EngineLoop frames are stepped, so
 * every wait in these tests is a loop of frames. SignedInGuest and Matched chain the sign-in and
 * matchmaking steps that the individual tests build on.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Client;
using Client.Lobby;
using Client.Network;
using Client.Network.Lobby;
using Client.Network.Responses.Lobby;
using GameServer;
using UnityEngine;
using Xunit;

namespace Client.Tests
{
    /// <summary>The game's lobby client against the lobby stand-in, both in this process.</summary>
    public sealed class LobbyNetworkTests : IDisposable
    {
        private readonly LobbyServer server;

        public LobbyNetworkTests()
        {
            // Reset here and again in Dispose, so each test starts and leaves the engine loop in
            // its reset state.
            EngineLoop.Reset();
            // A unique temp folder per test (a Guid in "N" format is 32 hex digits with no
            // hyphens), so nothing the client stores there is shared between tests.
            Application.persistentDataPath = Path.Combine(Path.GetTempPath(), "lobby-tests-" + Guid.NewGuid().ToString("N"));
            // MatchSize 2 lets the two-player test put both guests in one match. The realtime
            // endpoint is handed over, but no realtime server is started here.
            server = new LobbyServer(new IPEndPoint(IPAddress.Loopback, 0), new IPEndPoint(IPAddress.Loopback, 20000),
                new LobbyServer.Options { MatchSize = 2, MatchWait = TimeSpan.FromMilliseconds(200) });
            server.Start();
            // This is a static field, so it is set again on every construction.
            Main.currentLobbyProxyIp = IPAddress.Loopback;
        }

        public void Dispose()
        {
            EngineLoop.Reset();
            server.Stop();
        }

        /// <summary>
        /// This polls the condition between frames of 0.02 s, sleeping 5 ms each time so the
        /// network threads can progress. The time limit is 10 s of wall-clock time, not a count of
        /// frames.
        /// </summary>
        private static void RunFramesUntil(Func<bool> done)
        {
            var clock = Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(clock.Elapsed < TimeSpan.FromSeconds(10), "no answer from the lobby in time");
                EngineLoop.Step(0.02f);
                Thread.Sleep(5);
            }
        }

        /// <summary>
        /// This turns a callback request into a blocking call: the callback stores the answer, and
        /// frames run until it is non-null. T must be a class so that null can mean no answer yet;
        /// a callback that delivers null would run into the time limit.
        /// </summary>
        private static T Wait<T>(Action<Action<T>> request) where T : class
        {
            T answer = null;
            request(a => answer = a);
            RunFramesUntil(() => answer != null);
            return answer;
        }

        /// <summary>
        /// The steps must run in this order: connect, guest login, then the profile request. Every
        /// call creates a new guest, so two calls give two different profiles.
        /// </summary>
        private LobbyNetwork SignedInGuest()
        {
            var lobby = new LobbyNetwork(server.EndPoint.Port, null, server.Certificate);
            RunFramesUntil(() => lobby.NetworkStatus == LobbyNetworkStatus.Connected);
            Assert.False(Wait<LoginResponse>(lobby.LoginGuest).HasError);
            lobby.UpdateProfile();
            RunFramesUntil(() => lobby.ProfileReceived);
            return lobby;
        }

        /// <summary>
        /// The returned MatchInfo carries the matchId and playerId that ReportResult needs.
        /// </summary>
        private MatchInfo Matched(LobbyNetwork lobby)
        {
            lobby.StartMatchMaking("DeathMatch");
            RunFramesUntil(() => lobby.MatchMakingStatus == MatchMakingStatus.MatchFound);
            return lobby.MatchInfo;
        }

        [Fact]
        public void GuestSignsInAndReceivesTheProfile()
        {
            var lobby = SignedInGuest();

            Assert.True(lobby.IsAuthorized);
            Assert.Equal(RequestingProfileStatus.Success, lobby.RequestingProfileStatus);
            Assert.False(string.IsNullOrEmpty(lobby.LocalProfile.id));
            Assert.Equal(Catalog.StartGold, (int)lobby.LocalProfile.gold);
            Assert.Equal(Catalog.StartSilver, (int)lobby.LocalProfile.silver);
            Assert.Equal(1, lobby.LocalProfile.levelInfo.level);
            Assert.Equal(Catalog.Levels.Length, lobby.LevelsInfo.MaxLevel);
            Assert.True(lobby.LocalProfile.ChestSlotsInfo.Slots[0].IsEmpty);
            Assert.True(lobby.LocalProfile.charactersInfo.GetCharacterInfo(Catalog.StartCharacter).isBought);
            // A second SignedInGuest is created only to check that a new guest gets a different
            // profile id.
            Assert.NotEqual(lobby.LocalProfile.id, SignedInGuest().LocalProfile.id);
        }

        [Fact]
        public void TheSignInCannotBeReadOnItsWayToTheLobby()
        {
            // The network between the game and the lobby: it passes on what each side sends, and keeps a copy.
            var relay = new TcpListener(IPAddress.Loopback, 0);
            relay.Start();
            var seen = new MemoryStream();
            // A one-shot pass-through: it accepts the client's single connection, dials the real
            // server, and pumps each direction on its own thread. The threads are background
            // threads, so a blocked Read does not keep the test process alive.
            new Thread(() =>
            {
                using (var game = relay.AcceptTcpClient())
                using (var lobbyServer = new TcpClient("127.0.0.1", server.EndPoint.Port))
                {
                    new Thread(() => Relay(lobbyServer.GetStream(), game.GetStream(), seen)) { IsBackground = true }.Start();
                    Relay(game.GetStream(), lobbyServer.GetStream(), seen);
                }
            }) { IsBackground = true }.Start();

            var lobby = new LobbyNetwork(((IPEndPoint)relay.LocalEndpoint).Port, null, server.Certificate);
            RunFramesUntil(() => lobby.NetworkStatus == LobbyNetworkStatus.Connected);
            Assert.False(Wait<LoginResponse>(lobby.LoginGuest).HasError);
            lobby.UpdateProfile();
            RunFramesUntil(() => lobby.ProfileReceived);
            // This only stops accepting new connections; the pumps end when either side closes.
            relay.Stop();

            string text;
            // Both pump threads write into seen, so it is read under the same lock they write
            // under.
            lock (seen)
                text = Encoding.UTF8.GetString(seen.ToArray());
            // With TLS in use, neither the request name nor the profile id may appear in the bytes
            // that passed through.
            Assert.DoesNotContain("LoginGuest", text);
            Assert.DoesNotContain(lobby.LocalProfile.id, text);
        }

        /// <summary>
        /// This copies data until Read returns 0 at the end of the stream, or until an IOException
        /// when one side closes. Each chunk is recorded under the lock before it is forwarded, so
        /// the two directions' chunks are never written into seen at the same time.
        /// </summary>
        private static void Relay(Stream from, Stream to, MemoryStream seen)
        {
            var buffer = new byte[4096];
            int count;
            try
            {
                while ((count = from.Read(buffer, 0, buffer.Length)) > 0)
                {
                    lock (seen)
                        seen.Write(buffer, 0, count);
                    to.Write(buffer, 0, count);
                }
            }
            catch (IOException)
            {
                // one side went away
            }
        }

        [Fact]
        public void OpeningAChestNowCostsGoldAndIsRefusedWhenGoldIsShort()
        {
            var lobby = SignedInGuest();
            var chestsUpdated = 0;
            // The counter shows when a reported result has reached the client, because each report
            // that awards a chest raises this event once.
            lobby.OnChestSlotsUpdated += () => chestsUpdated++;

            var match = Matched(lobby);
            // Place 1 puts a chest in slot 0 whose cost is above the starting gold.
            server.ReportResult(match.matchId, match.playerId, new MatchResultInfo { place = 1 });
            RunFramesUntil(() => chestsUpdated == 1);
            var rare = lobby.LocalProfile.ChestSlotsInfo.Slots[0];
            Assert.True(rare.GetCrackingCost() > (int)lobby.LocalProfile.gold);
            var refused = Wait<OpenChestResponse>(cb => lobby.OpenChestRequest(0, true, cb));
            // A refused open must leave the gold at its starting value.
            Assert.Equal(OpenChestResponse.Status.NotEnoughGold, refused.status);
            Assert.Equal(Catalog.StartGold, (int)lobby.LocalProfile.gold);

            match = Matched(lobby);
            // Place 7 puts a second chest in slot 1, whose cost lies between 1 and the gold on
            // hand.
            server.ReportResult(match.matchId, match.playerId, new MatchResultInfo { place = 7 });
            RunFramesUntil(() => chestsUpdated == 2);
            var common = lobby.LocalProfile.ChestSlotsInfo.Slots[1];
            var cost = common.GetCrackingCost();
            Assert.InRange(cost, 1, (int)lobby.LocalProfile.gold);
            var opened = Wait<OpenChestResponse>(cb => lobby.OpenChestRequest(1, true, cb));
            Assert.Equal(OpenChestResponse.Status.Success, opened.status);
            // The cost is deducted exactly once and only slot 1 is emptied; the chest in slot 0
            // stays.
            Assert.Equal(Catalog.StartGold - cost, (int)lobby.LocalProfile.gold);
            Assert.True(lobby.LocalProfile.ChestSlotsInfo.Slots[1].IsEmpty);
            Assert.False(lobby.LocalProfile.ChestSlotsInfo.Slots[0].IsEmpty);
        }

        [Fact]
        public void TwoWaitingPlayersAreMatchedIntoOneMatch()
        {
            var first = SignedInGuest();
            var second = SignedInGuest();

            first.StartMatchMaking("DeathMatch");
            second.StartMatchMaking("DeathMatch");
            // With MatchSize 2, these two searches fill one match.
            RunFramesUntil(() => first.MatchMakingStatus == MatchMakingStatus.MatchFound && second.MatchMakingStatus == MatchMakingStatus.MatchFound);

            Assert.Equal(first.MatchInfo.matchId, second.MatchInfo.matchId);
            Assert.False(first.MatchInfo.isTutorial);
            Assert.Equal(first.LocalProfile.id, first.MatchInfo.playerId);
            Assert.Equal(second.LocalProfile.id, second.MatchInfo.playerId);
            // The server's own record must list exactly the two profile ids.
            var record = server.FindMatch(first.MatchInfo.matchId);
            Assert.Equal(2, record.ProfileIds.Count);
            Assert.Contains(first.LocalProfile.id, record.ProfileIds);
            Assert.Contains(second.LocalProfile.id, record.ProfileIds);
        }
    }
}
