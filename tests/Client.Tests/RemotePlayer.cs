using System;
using System.Linq;
using Client.Game;
using Client.Network;
using Client.Network.Game;
using Client.Network.Lobby;
using Client.Network.Responses.Lobby;
using UnityEngine;

namespace Client.Tests
{
    /// <summary>
    /// A second player in the running game's match: a guest on the game's own lobby and realtime clients, sending what a
    /// player's game sends (its avatar's state, hits). The game's lobby sets the match size to 2 while it seeks.
    /// </summary>
    internal sealed class RemotePlayer : IDisposable
    {
        private readonly GameFixture game;
        internal readonly LobbyNetwork Lobby;
        internal readonly GameNetwork Network;

        internal RemotePlayer(GameFixture game)
        {
            this.game = game;
            Lobby = new LobbyNetwork(game.LobbyServer.EndPoint.Port, null, game.LobbyServer.Certificate);
            game.RunFramesUntil(() => Lobby.NetworkStatus == LobbyNetworkStatus.Connected);
            LoginResponse login = null;
            Lobby.LoginGuest(response => login = response);
            game.RunFramesUntil(() => login != null);
            Lobby.UpdateProfile();
            game.RunFramesUntil(() => Lobby.ProfileReceived);
            Network = new GameNetwork(Lobby);
        }

        internal int PeerId => Network.LocalPlayer;

        /// <summary>Seeks the match type that the game's Play seeks (MatchMaking.Play), then the game plays: all are matched, and this player (and the others given) join.</summary>
        internal MultiplayerGameManager PlayWithTheGame(params RemotePlayer[] others)
        {
            game.LobbyOptions.MatchSize = 2 + others.Length;
            try
            {
                game.RunUntilMainMenu();
                var players = others.Prepend(this).ToArray();
                foreach (var player in players)
                    player.Lobby.StartMatchMaking(game.Lobby.PlayedMatchCount < 3 ? "TutorialMatch" : "DeathMatch");
                var manager = game.PlayMatch();
                foreach (var player in players)
                    player.Network.Connect(player.Lobby.MatchInfo);
                game.RunFramesUntil(() => players.All(p => p.Network.GameNetworkStatus == GameNetworkStatus.Connected && manager.AvatarManager.GetAvatar(p.PeerId) != null));
                return manager;
            }
            finally
            {
                game.LobbyOptions.MatchSize = 1;
            }
        }

        /// <summary>The avatar's state, as MultiplayerGameManager sends it for an avatar on foot (or on his knees): standing at the position.</summary>
        internal void StandAt(Vector3 position, MultiplayerGameManager match, AvatarController.State state = AvatarController.State.Foot)
        {
            var packet = Network.CreatePacket(PacketKind.AvatarState, PacketDeliveryIntent.Reliable);
            packet.WriteFloat(match.GameTime);
            packet.WriteInt((int)state | 1 << 15);
            packet.WriteInt(0);
            packet.WriteInt(match.AvatarManager.GetAvatar(PeerId).Equipment.itemHash);
            PacketTemplates.WriteWorldPosition(packet, position, match.MapOffset);
            packet.WriteVector3(Vector3.zero);
            packet.WriteInt(0);
            packet.Send();
        }

        /// <summary>A hit on another avatar, as this player's game sends it (PacketTemplates).</summary>
        internal void Hit(int victim, int weaponId, int damage)
        {
            PacketTemplates.SendHitPacket(Network, PeerId, victim, weaponId, damage, false);
        }

        /// <summary>An item dropped at a position, as MultiplayerGameManager.RequestItemDrop sends it.</summary>
        internal void Drop(int itemId, Vector3 position)
        {
            var packet = Network.CreatePacket(PacketKind.LootState, PacketDeliveryIntent.Reliable);
            packet.WriteInt(1 << 16);
            packet.WriteInt((PeerId * 500 + 500 + dropped++) << 16 | itemId);
            packet.WriteVector3(position);
            packet.Send();
        }

        private int dropped;

        /// <summary>His finishing of a kneeling avatar, as his game sends it: his avatar's state while finishing (the game plays it), then at
        /// its end the finishing hit.</summary>
        internal void Finish(int victimId, MultiplayerGameManager match)
        {
            var packet = Network.CreatePacket(PacketKind.AvatarState, PacketDeliveryIntent.Reliable);
            packet.WriteFloat(match.GameTime);
            packet.WriteInt((int)AvatarController.State.Finishing | 1 << 15);
            packet.WriteInt(0);
            packet.WriteInt(match.AvatarManager.GetAvatar(PeerId).Equipment.itemHash);
            packet.WriteInt(PeerId << 16 | victimId << 1 | 1);
            packet.Send();
        }

        internal void FinishingHit(int victimId)
        {
            var packet = Network.CreatePacket(PacketKind.FinishingHit, PacketDeliveryIntent.UnreliableSequenced);
            packet.WriteInt(PeerId << 16 | victimId);
            packet.Send();
        }

        public void Dispose()
        {
            Network.Disconnect();
            Lobby.Logout();
        }
    }
}
