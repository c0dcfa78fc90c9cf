// Stand-in for the game's realtime server: one match. It relays each packet to its target peers, answers Init, Sync and Ping,
// and sends what only the server decides, as MultiplayerGameManager reads it: ClientState (health, armour, the vehicle's health, kills,
// bots, buffs, turrets), DeathLog and the match result.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Client.Game;
using Client.Game.Attributes;
using Client.Game.Buffs;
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
        // The avatar states of AvatarController.State (internal to the game) that the server tells apart.
        private const int InVehicleState = 2;
        private const int FinishingState = 10;

        // A buff on a player: its ticks left (one a second) and its amount.
        private sealed class Buff
        {
            public int Ticks;
            public float Amount;
        }

        private sealed class Player
        {
            public string ProfileId;
            public RealtimePeer Peer;
            public CharacterType CharacterType;
            public int MaxHealth;
            public int Health;
            public int MaxArmor;
            public int Armor;
            public int State;
            public int VehicleId;
            public int Bots;
            public int BotDeathLog;
            public readonly SortedDictionary<BuffType, Buff> Buffs = new SortedDictionary<BuffType, Buff>();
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
        private readonly Dictionary<int, int> vehicleHealth = new Dictionary<int, int>();
        private readonly Timer stateTimer;
        private readonly int bots;
        private int botDeaths;
        private long nextBuffTick = 1000;
        private int clientStateNumber;
        private bool stopped;

        // The match's size: its players and the bots that fill its empty places (matchSize 0: the players alone).
        internal RealtimeMatch(MatchRecord record, IMatchDirectory directory, Settings settings, int matchSize = 0)
        {
            this.record = record;
            this.directory = directory;
            this.settings = settings;
            bots = Math.Max(0, matchSize - record.ProfileIds.Count);
            stateTimer = new Timer(_ => { lock (this) { if (!stopped) { TickBuffs(); SendState(); } } }, null, StateIntervalMs, StateIntervalMs);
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
                    // The health of a player at spawn: the MaxHealth of the character's abilities in the game's settings; his armour up to its MaxArmor.
                    int maxHealth = CharacterAttribute(peer.CharacterType, AttributeType.MaxHealth);
                    players[peer.Id] = player = new Player { ProfileId = peer.ProfileId, CharacterType = peer.CharacterType, MaxHealth = maxHealth, Health = maxHealth,
                        MaxArmor = CharacterAttribute(peer.CharacterType, AttributeType.MaxArmor), Bots = BotShare(peer.Id) };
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
                        Hit(shooterId, frame.ReadInt(), weaponId, packed >> 1 & 0x7FFF, packed >> 16);
                        break;
                    case PacketKind.AvatarState:
                        ReadAvatarState(players[peer.Id], frame);
                        break;
                    case PacketKind.FinishingHit:
                        int finishing = frame.ReadInt();
                        FinishingHit(finishing >> 16, finishing & 0xFFFF);
                        break;
                    case PacketKind.GiveArmor:
                        GiveArmor(players[peer.Id], frame.ReadInt(), frame.ReadInt());
                        break;
                    case PacketKind.ApplyBuff:
                        ApplyBuff(players[peer.Id], frame.ReadInt(), frame.ReadInt());
                        break;
                    case PacketKind.BotDeathLog:
                        ReadBotDeathLog(players[peer.Id], frame);
                        break;
                    case PacketKind.VehicleHit:
                        int hitter = frame.ReadInt();
                        int vehicleHit = frame.ReadInt();
                        DamageVehicle(vehicleHit >> 16, vehicleHit & 0xFFFF, hitter);
                        break;
                    case PacketKind.VehicleCollision:
                        int vehicleId = frame.ReadInt();
                        DamageVehicle(vehicleId, (int)(frame.ReadFloat() * settings.vehicleSettings.recievedCollisionDamage), peer.Id);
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

        // A hit: the shooter's berserk raises it and the victim's damage reduction lowers it by their shares; the victim's shield takes it first,
        // then the armour what the shot's armour piercing (in %) leaves to it, as far as it lasts (AvatarController.ProcessHit); the rest
        // lowers the health. At 0 a player goes down on his knees, unless he is on them already, finishing or in a vehicle: then he dies.
        private void Hit(int shooterId, int victimId, int weaponId, int damage, int piercing)
        {
            Player victim, shooter;
            if (!players.TryGetValue(victimId, out victim) || victim.Health <= 0)
                return;
            Buff berserk, reduction, shield;
            bool byPlayer = players.TryGetValue(shooterId, out shooter);
            if (byPlayer && shooter.Buffs.TryGetValue(BuffType.Berserk, out berserk))
                damage += (int)(damage * berserk.Amount);
            if (victim.Buffs.TryGetValue(BuffType.DamageReduction, out reduction))
                damage -= (int)(damage * reduction.Amount);
            if (victim.Buffs.TryGetValue(BuffType.Shield, out shield))
            {
                int shieldTaken = Math.Min((int)shield.Amount, damage);
                shield.Amount -= shieldTaken;
                damage -= shieldTaken;
            }
            int armorTaken = Math.Min(victim.Armor, damage - damage * piercing / 100);
            victim.Armor -= armorTaken;
            damage -= armorTaken;
            if (byPlayer && shooter != victim)
                shooter.Damage += Math.Min(damage, victim.Health);
            victim.Health -= damage;
            if (victim.Health > 0)
                return;
            if (victim.Buffs.ContainsKey(BuffType.KneeStateRegen) || victim.State == FinishingState || victim.State == InVehicleState)
                Die(victimId, shooterId, weaponId);
            else
            {
                victim.Health = Math.Abs(settings.kneeStateSettings.deathHealth);
                victim.Buffs[BuffType.KneeStateRegen] = new Buff { Ticks = (int)settings.kneeStateSettings.kneeStateTime, Amount = settings.kneeStateSettings.kneeStateRegenDoT };
            }
        }

        // A death log entry: (victim + 10) << 20 | (killer + 10) << 8 | the players and bots left alive (the victim's place is one more).
        private void Die(int victimId, int killerId, int weaponId)
        {
            Player victim = players[victimId];
            victim.Health = 0;
            victim.Buffs.Clear();
            victim.KillerWeapon = weaponId;
            victim.LifeTime = clock.ElapsedMilliseconds * 0.001f;
            AddDeath(victimId, killerId);
            SendResult(victim, Alive() + 1);
            SendWinner(victim.LifeTime);
        }

        private void AddDeath(int victimId, int killerId)
        {
            Player killer;
            if (killerId != victimId && players.TryGetValue(killerId, out killer))
                killer.Kills++;
            deathLog.Add((victimId + 10 & 0x3ff) << 20 | (killerId + 10 & 0x3ff) << 8 | Alive() & 0xff);
            SendState();
        }

        // The last one alive, when a player, wins.
        private void SendWinner(float lifeTime)
        {
            Player[] alive = players.Values.Where(p => p.Health > 0).ToArray();
            if (alive.Length == 1 && Alive() == 1)
            {
                alive[0].LifeTime = lifeTime;
                SendResult(alive[0], 1);
            }
        }

        private int Alive()
        {
            return players.Values.Count(p => p.Health > 0) + bots - botDeaths;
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
                .Int(++clientStateNumber).Int(Alive()).Int(players.Count);
            foreach (KeyValuePair<int, Player> entry in players)
            {
                Player player = entry.Value;
                int vehicle = 0;
                if (player.State == InVehicleState && !vehicleHealth.TryGetValue(player.VehicleId, out vehicle))
                    vehicle = settings.vehicleSettings.maxHealth;
                state.Int(entry.Key << 24 | (player.BotDeathLog & 0xff) << 16 | (player.Kills & 0xff) << 8 | player.Bots & 0xff)
                    .Int((player.Health & 0xfff) << 20 | (vehicle & 0xfff) << 8 | player.Armor & 0xff);
                if (player.Health <= 0)
                    state.Vector3(new Vector3(0, player.KillerWeapon, 0));
                else
                    state.Int(0).Int(0);
                state.Int(player.Buffs.Count);
                foreach (KeyValuePair<BuffType, Buff> buff in player.Buffs)
                {
                    state.Int((int)buff.Key << 16 | buff.Value.Ticks);
                    if (buff.Value.Ticks > 0)
                        state.Float(1f).Float(buff.Value.Amount);
                }
                // A buff that has ended is listed once with no ticks left (the game then ends it), and dropped.
                foreach (BuffType ended in player.Buffs.Where(b => b.Value.Ticks == 0).Select(b => b.Key).ToArray())
                    player.Buffs.Remove(ended);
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

        #region Bots, knees and finishing, armour, vehicles

        private int CharacterAttribute(CharacterType characterType, AttributeType attributeType)
        {
            return (int)settings.GetCharacterSettings(characterType).passiveAbilities.baseAttributeValues.First(a => a.attributeType == attributeType).value;
        }

        // The bots that fill the match's empty places, shared among its players (peer ids from 1).
        private int BotShare(int peerId)
        {
            int playerCount = record.ProfileIds.Count;
            return bots / playerCount + (peerId <= bots % playerCount ? 1 : 0);
        }

        // AvatarState: the game time, then the state (low 4 bits, bit 15: the avatar present), the passive skills, the items, and in a vehicle its id (low byte).
        private static void ReadAvatarState(Player player, RealtimeFrame frame)
        {
            frame.ReadFloat();
            int control = frame.ReadInt();
            player.State = control & 0xF;
            if (player.State == InVehicleState && (control >> 15 & 1) == 1)
            {
                frame.ReadInt();
                frame.ReadInt();
                player.VehicleId = frame.ReadInt() & 0xFF;
            }
        }

        // BotDeathLog: the client's count of bot deaths, then killer and victim of each from the last count that the client saw acknowledged.
        private void ReadBotDeathLog(Player owner, RealtimeFrame frame)
        {
            int count = frame.ReadInt();
            for (int i = count - (frame.Payload.Length - 4) / 8; i < count; i++)
            {
                int killerId = frame.ReadInt();
                int botId = frame.ReadInt();
                if (i < owner.BotDeathLog)
                    continue;
                botDeaths++;
                AddDeath(botId, killerId);
                SendWinner(clock.ElapsedMilliseconds * 0.001f);
            }
            owner.BotDeathLog = Math.Max(owner.BotDeathLog, count);
        }

        // A finishing hit kills the kneeling victim (the knee state's health and more), and the killer gets the adrenaline buff.
        private void FinishingHit(int killerId, int victimId)
        {
            Player killer;
            Settings.KneeStateSettings knee = settings.kneeStateSettings;
            Hit(killerId, victimId, (int)DamageSource.Finishing, Math.Abs(knee.deathHealth) + knee.kneeStateMaxHealth, 100);
            if (players.TryGetValue(killerId, out killer) && killer.Health > 0)
                killer.Buffs[BuffType.FinishingAdrenaline] = new Buff { Ticks = (int)knee.adrenalineBuffTime, Amount = knee.adrenalineBuffAmount };
        }

        // ApplyBuff: the client's packet number (sent more than once) and the item, whose buff the player gets for its ticks with its amount.
        private void ApplyBuff(Player player, int packetNumber, int itemId)
        {
            ItemData item = settings.itemSettings.Items[itemId].data;
            if (player.Health > 0 && player.HandledPackets.Add(packetNumber))
                player.Buffs[item.buff] = new Buff { Ticks = item.buffTicks, Amount = item.buffAmount };
        }

        // Once a second each buff ticks: the knee state regains its health and ends with the ticks or at its top (the player rises with
        // kneeStateMaxHealth); the adrenaline heals by its amount up to MaxHealth; the items' buffs (ApplyBuff) only last.
        private void TickBuffs()
        {
            if (clock.ElapsedMilliseconds < nextBuffTick)
                return;
            nextBuffTick += 1000;
            Settings.KneeStateSettings knee = settings.kneeStateSettings;
            foreach (Player player in players.Values)
            {
                foreach (KeyValuePair<BuffType, Buff> buff in player.Buffs.Where(b => b.Value.Ticks > 0))
                {
                    buff.Value.Ticks--;
                    if (buff.Key == BuffType.KneeStateRegen)
                    {
                        player.Health += knee.kneeStateRegenDoT;
                        if (buff.Value.Ticks == 0 || player.Health >= knee.kneeStateMaxHealth + Math.Abs(knee.deathHealth))
                        {
                            player.Health = knee.kneeStateMaxHealth;
                            buff.Value.Ticks = 0;
                        }
                    }
                    else if (buff.Key == BuffType.FinishingAdrenaline)
                        player.Health = Math.Min(player.MaxHealth, player.Health + (int)knee.adrenalineBuffAmount);
                }
            }
        }

        // GiveArmor: the amount and the client's packet number (sent more than once); the armour is kept up to the character's MaxArmor.
        private static void GiveArmor(Player player, int armor, int packetNumber)
        {
            if (player.Health > 0 && player.HandledPackets.Add(packetNumber))
                player.Armor = Math.Min(player.MaxArmor, player.Armor + armor);
        }

        // A vehicle starts at the settings' maxHealth; at 0 it is destroyed: a death log entry for victim 100 + its id.
        private void DamageVehicle(int vehicleId, int damage, int culpritId)
        {
            int health;
            if (!vehicleHealth.TryGetValue(vehicleId, out health))
                health = settings.vehicleSettings.maxHealth;
            if (health <= 0 || damage <= 0)
                return;
            vehicleHealth[vehicleId] = health = Math.Max(0, health - damage);
            if (health == 0)
                AddDeath(100 + vehicleId, culpritId);
        }

        #endregion
    }
}
