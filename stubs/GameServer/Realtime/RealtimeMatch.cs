// Stand-in for the game's realtime server: one match. It relays each packet to its target peers, answers Init, Sync and Ping,
// and sends what only the server decides, as MultiplayerGameManager reads it: ClientState (health, kills, turrets), DeathLog and the match result.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Client.Game;
using Client.Game.Attributes;
using Client.Game.Items;
using Client.Lobby;
using Client.MonoBehaviours;
using Client.Network.Game;
using UnityEngine;

namespace GameServer
{
    internal sealed class RealtimeMatch
    {
        private const int StateIntervalMs = 100;

        private sealed class Player
        {
            public string ProfileId;
            public RealtimePeer Peer;
            public CharacterType CharacterType;
            public int MaxHealth;
            public int Health;
            public int Kills;
            public int Damage;
            public int KillerWeapon;
            public float LifeTime;
            public bool ResultSent;
            public readonly HashSet<int> HandledPackets = new HashSet<int>();
        }

        private readonly MatchRecord record;
        private readonly IMatchDirectory directory;
        private readonly Settings settings;
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private readonly SortedDictionary<int, Player> players = new SortedDictionary<int, Player>();
        private readonly List<int> deathLog = new List<int>();
        private readonly Timer stateTimer;
        private int clientStateNumber;
        private bool stopped;

        internal RealtimeMatch(MatchRecord record, IMatchDirectory directory, Settings settings)
        {
            this.record = record;
            this.directory = directory;
            this.settings = settings;
            stateTimer = new Timer(_ => { lock (this) { if (!stopped) SendState(); } }, null, StateIntervalMs, StateIntervalMs);
        }

        internal void Stop()
        {
            lock (this)
            {
                stopped = true;
                stateTimer.Dispose();
                foreach (Player player in players.Values)
                    player.Peer?.Close();
            }
        }

        internal void Drop(string profileId)
        {
            lock (this)
            {
                foreach (Player player in players.Values)
                    if (player.ProfileId == profileId)
                        player.Peer?.Close();
            }
        }

        internal void Join(RealtimePeer peer)
        {
            lock (this)
            {
                Player player;
                if (!players.TryGetValue(peer.Id, out player))
                {
                    // The health of a player at spawn: the MaxHealth of the character's abilities in the game's settings.
                    int maxHealth = (int)settings.GetCharacterSettings(peer.CharacterType).passiveAbilities.baseAttributeValues
                        .First(a => a.attributeType == AttributeType.MaxHealth).value;
                    players[peer.Id] = player = new Player { ProfileId = peer.ProfileId, CharacterType = peer.CharacterType, MaxHealth = maxHealth, Health = maxHealth };
                }
                player.Peer?.Close();
                player.Peer = peer;
                var welcome = new RealtimeFrame.Writer(RealtimeFrame.WelcomeKind, 0).Int(peer.Id).Int(record.ProfileIds.Count);
                for (int i = 0; i < record.ProfileIds.Count; i++)
                {
                    Player other;
                    welcome.Int(i + 1).String(directory.DisplayName(record.ProfileIds[i]))
                        .Int(players.TryGetValue(i + 1, out other) ? (int)other.CharacterType : 0);
                }
                peer.Send(welcome.ToArray());
                SendToOthers(peer, new RealtimeFrame.Writer(RealtimeFrame.PlayerConnectedKind, 0).Int(peer.Id).Int((int)peer.CharacterType).ToArray());
            }
        }

        internal void Leave(RealtimePeer peer)
        {
            lock (this)
            {
                Player player = players[peer.Id];
                if (player.Peer != peer)
                    return;
                player.Peer = null;
                SendToOthers(peer, new RealtimeFrame.Writer(RealtimeFrame.PlayerDisconnectedKind, 0).Int(peer.Id).ToArray());
                if (player.Health > 0 && !stopped)
                    Die(peer.Id, peer.Id, 0);
            }
        }

        internal void Receive(RealtimePeer peer, RealtimeFrame frame)
        {
            lock (this)
            {
                if (stopped)
                    return;
                switch ((PacketKind)frame.Kind)
                {
                    case PacketKind.Init:
                        // A zone center for each of the game's zone steps; the map is not known here, so all at the map's origin.
                        int zoneCount = settings.zoneSettings.zoneSteps.Length;
                        var init = new RealtimeFrame.Writer((int)PacketKind.Init, 0).Int(zoneCount);
                        for (int i = 0; i < zoneCount; i++)
                            init.Vector2(Vector2.zero);
                        peer.Send(init.Int(0).ToArray());
                        return;
                    case PacketKind.Sync:
                        peer.Send(new RealtimeFrame.Writer((int)PacketKind.Sync, 0).Float(frame.ReadFloat()).Long(clock.ElapsedMilliseconds).ToArray());
                        return;
                    case PacketKind.Ping:
                        peer.Send(new RealtimeFrame.Writer((int)PacketKind.Pong, 0).Bytes(frame.Payload).ToArray());
                        return;
                    case PacketKind.AvatarHit:
                    case PacketKind.BotHit:
                        int packed = frame.ReadInt();
                        int weaponId = frame.ReadInt();
                        int shooterId = frame.ReadInt();
                        Hit(shooterId, frame.ReadInt(), weaponId, packed >> 1 & 0x7FFF);
                        break;
                    case PacketKind.Medkit:
                        Player healed = players[peer.Id];
                        if (healed.Health > 0 && healed.HandledPackets.Add(frame.ReadInt()))
                            healed.Health = Math.Min(healed.MaxHealth, healed.Health + frame.ReadInt());
                        break;
                    case PacketKind.Mine:
                        SetMine(frame.ReadInt());
                        break;
                    case PacketKind.TurretHit:
                        HitTurret(frame.ReadInt(), frame.ReadInt(), frame.ReadInt());
                        break;
                }
                Relay(peer, frame);
            }
        }

        private void Relay(RealtimePeer sender, RealtimeFrame frame)
        {
            byte[] relayed = new RealtimeFrame.Writer(frame.Kind, sender.Id).Bytes(frame.Payload).ToArray();
            foreach (Player player in players.Values)
            {
                if (player.Peer == null)
                    continue;
                bool target = frame.Target == RealtimeFrame.ToAll
                    || frame.Target == RealtimeFrame.ToOthers && player.Peer != sender
                    || frame.TargetPeers != null && frame.TargetPeers.Contains(player.Peer.Id);
                if (target)
                    player.Peer.Send(relayed);
            }
        }

        private void SendToOthers(RealtimePeer sender, byte[] frame)
        {
            foreach (Player player in players.Values)
                if (player.Peer != null && player.Peer != sender)
                    player.Peer.Send(frame);
        }

        private void Hit(int shooterId, int victimId, int weaponId, int damage)
        {
            Player victim, shooter;
            if (!players.TryGetValue(victimId, out victim) || victim.Health <= 0)
                return;
            if (players.TryGetValue(shooterId, out shooter) && shooter != victim)
                shooter.Damage += Math.Min(damage, victim.Health);
            victim.Health -= damage;
            if (victim.Health <= 0)
                Die(victimId, shooterId, weaponId);
        }

        // A death log entry: (victim + 10) << 20 | (killer + 10) << 8 | the players left alive (the victim's place is one more).
        private void Die(int victimId, int killerId, int weaponId)
        {
            Player victim = players[victimId], killer;
            victim.Health = 0;
            victim.KillerWeapon = weaponId;
            victim.LifeTime = clock.ElapsedMilliseconds * 0.001f;
            if (killerId != victimId && players.TryGetValue(killerId, out killer))
                killer.Kills++;
            Player[] alive = players.Values.Where(p => p.Health > 0).ToArray();
            deathLog.Add((victimId + 10 & 0x3ff) << 20 | (killerId + 10 & 0x3ff) << 8 | alive.Length & 0xff);
            SendState();
            SendResult(victim, alive.Length + 1);
            if (alive.Length == 1)
            {
                alive[0].LifeTime = victim.LifeTime;
                SendResult(alive[0], 1);
            }
        }

        #region Mines and turrets
        // The game destroys a turret that ClientState does not list with some health: the turrets set (Mine packets; a mine's id
        // holds its item from bit 22 on) are listed with the health that MineManager.SetMine gives one, less the hits on it (TurretHit).
        private const int TurretHealth = 50;
        private readonly Dictionary<int, int> turrets = new Dictionary<int, int>();

        private void SetMine(int mineId)
        {
            var item = settings.itemSettings.Items[mineId >> 22].data as ConsumableItemData;
            if (item != null && item.effect == ConsumableEffect.Turret && !turrets.ContainsKey(mineId))
                turrets[mineId] = TurretHealth;
        }

        private void HitTurret(int mineId, int shooterId, int damage)
        {
            int health;
            if (turrets.TryGetValue(mineId, out health))
                turrets[mineId] = Math.Max(0, health - damage);
        }

        private RealtimeFrame.Writer WriteTurrets(RealtimeFrame.Writer state)
        {
            state.Int(turrets.Count);
            foreach (KeyValuePair<int, int> turret in turrets)
                state.Int(turret.Key).Int(turret.Value);
            return state;
        }
        #endregion

        private void SendResult(Player player, int place)
        {
            if (player.ResultSent)
                return;
            player.ResultSent = true;
            var result = new MatchResultInfo { place = place, killsCount = player.Kills, lifeTime = player.LifeTime, damage = player.Damage };
            directory.ReportResult(record.MatchId, player.ProfileId, result);
            player.Peer?.Send(new RealtimeFrame.Writer(RealtimeFrame.MatchResultKind, 0).String(JsonUtility.ToJson(result)).ToArray());
        }

        // ClientState: number, players alive, then per player peer flags, avatar flags, and either the killer's weapon (dead)
        // or skill states and marked avatars (alive), then its buffs; then the mines. DeathLog: number, count, entries.
        private void SendState()
        {
            if (players.Values.All(p => p.Peer == null))
                return;
            var state = new RealtimeFrame.Writer((int)PacketKind.ClientState, 0)
                .Int(++clientStateNumber).Int(players.Values.Count(p => p.Health > 0)).Int(players.Count);
            foreach (KeyValuePair<int, Player> entry in players)
            {
                Player player = entry.Value;
                state.Int(entry.Key << 24 | (player.Kills & 0xff) << 8).Int((player.Health & 0xfff) << 20);
                if (player.Health <= 0)
                    state.Vector3(new Vector3(0, player.KillerWeapon, 0));
                else
                    state.Int(0).Int(0);
                state.Int(0);
            }
            byte[] stateFrame = WriteTurrets(state).ToArray();
            var log = new RealtimeFrame.Writer((int)PacketKind.DeathLog, 0).Int(deathLog.Count).Int(deathLog.Count);
            foreach (int entry in deathLog)
                log.Int(entry);
            byte[] logFrame = deathLog.Count > 0 ? log.ToArray() : null;
            foreach (Player player in players.Values)
            {
                if (player.Peer == null)
                    continue;
                player.Peer.Send(stateFrame);
                if (logFrame != null)
                    player.Peer.Send(logFrame);
            }
        }
    }
}
