/*
 * Runs a networked match on the client. It turns incoming game packets into avatar, bot, loot,
 * vehicle, mine, grenade and death-log updates, and it streams the local player's own state back
 * out. Packet handlers are registered in a deferred loading step. After that, Update drives all
 * outgoing traffic on unscaled-time timers: an init request repeats until the Init reply arrives,
 * then clock sync, resends of queued secure packets, the avatar state at about 20 Hz, bot states
 * and the bot death log. Readers and writers share hand-packed integer layouts, so changing a
 * field on one side means changing its counterpart. Analytics events are forwarded to an
 * AnalyticsSender built in the constructor.
 */
using Client.MonoBehaviours;
using Client.Network;
using Client.Network.Game;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Client.Network.Lobby;
using Client.Game.Attributes;
using Client.Game.Buffs;
using Client.Game.Vehicle;
using Client.Game.Items;
using Client.Game;

namespace Client.Game
{
    /// <summary>
    /// Owns the game network connection for the match: Stop unsubscribes its events, disconnects it
    /// and clears every registered packet handler, so the instance must not be reused after Stop.
    /// </summary>
    class MultiplayerGameManager : GameManager
    {
        /// <summary>
        /// Created in the first loading step, not in the constructor, so Update and the packet
        /// handlers must not run before that step has executed.
        /// </summary>
        private PlayerNetworkPredictionManager playerNetworkPredictionManager;
        private VehicleNetworkSyncManager vehicleNetworkSyncManager;

        /// <summary>
        /// Source of local peer id, match roster, packet creation and handler registration; every
        /// send and receive in this class goes through it.
        /// </summary>
        internal readonly IGameNetwork gameNetwork;
        internal readonly MatchInfo matchInfo;

        /// <summary>
        /// Set by the first ClientState or Init packet; OnDeathLog ignores death logs until it
        /// becomes true.
        /// </summary>
        bool initMessageRecieved = false; // Message about game data
        /// <summary>
        /// Latched once a win, lose or suicide screen has been shown, so later death-log entries
        /// cannot show a second result screen.
        /// </summary>
        bool localGameOver = false;

        /// <summary>
        /// The local peer id as assigned by the network; avatar ids of players equal their peer
        /// ids, which is why it is compared directly with packet senders and avatar ids.
        /// </summary>
        internal override int LocalClientId { get { return gameNetwork.LocalPlayer;  } }
        internal override PlayerInfo[] Clients { get { return gameNetwork.MatchPlayers; } }

        internal override PlayerInfo LocalClient
        {
            get
            {
                // Returns null while the roster is missing or empty, for example before the match
                // data arrives.
                if (gameNetwork == null || gameNetwork.MatchPlayers == null || gameNetwork.MatchPlayers.Length == 0)
                {
                    return null;
                }
                // First throws if the local peer id is not in a non-empty roster, so callers that
                // use LocalClient.kills rely on the local player being listed.
                return gameNetwork.MatchPlayers.First(p => p.peerId == gameNetwork.LocalPlayer);
            }
        }

        internal bool InitMessageRecieved => initMessageRecieved;

        /// <summary>
        /// Lets callers check whether an incoming message belongs to this match by exact string
        /// comparison of match ids.
        /// </summary>
        internal bool CheckMatch(string matchId)
        {
            return matchInfo.matchId == matchId;
        }

        /// <summary>
        /// Server time in seconds at the moment of the last Sync reply; it stays 0 until one
        /// arrives, which GameTime uses as its "not synced yet" signal.
        /// </summary>
        float serverTime = 0;
        /// <summary>
        /// Difference between the estimated server clock and Time.timeSinceLevelLoad, recomputed by
        /// every Sync reply.
        /// </summary>
        float serverTimeOffset = 0;
        /// <summary>
        /// Time.time of the last Sync reply; Update treats a gap of more than 2 seconds as the
        /// network being busy.
        /// </summary>
        float lastSyncPacketReceiveTime;
        /// <summary>
        /// Sixteen one-way delay samples are kept; the size must stay a power of two because the
        /// index is wrapped with a bit mask instead of a modulo.
        /// </summary>
        const int LatencyBufferSize = 16;
        const int LatencyBufferMask = LatencyBufferSize - 1;
        float[] latencyBuffer = new float[LatencyBufferSize];
        /// <summary>
        /// Total number of samples ever written; it keeps counting past 16, and only its low four
        /// bits select the slot to overwrite.
        /// </summary>
        int latencyBufferCounter;

        /// <summary>
        /// Highest game time handed out so far, kept so GameTime never goes backwards when a new
        /// Sync reply moves the offset down.
        /// </summary>
        float displayedServerTime = 0;

        internal float Latency
        {
            get
            {
                // Averages only the samples written so far: after 3 syncs it divides the first
                // three slots by 3, and once 16 or more have arrived it averages the whole ring.
                // With samples 0.04, 0.06 and 0.05 it returns 0.05 seconds.
                int count = Mathf.Min(latencyBufferCounter, LatencyBufferSize);
                if (count == 0)
                {
                    return 0;
                }

                float sum = 0;
                for (int i = 0; i < count; i++)
                {
                    sum += latencyBuffer[i];
                }
                return sum / count;
            }
        }

        /// <summary>
        /// Receives match statistics such as damage, kills, pickups and the finish reason; built in
        /// the constructor from both networks.
        /// </summary>
        AnalyticsSender analyticsSender;

        internal override float GameTime
        {
            get
            {
                // Before the first Sync reply the game clock reads 0 and the displayed value is
                // not touched.
                if (serverTime == 0)
                {
                    return 0;
                }
                // Estimated server time, clamped so it never decreases. If the last value was
                // 12.40 and a fresh sync puts the estimate at 12.35, GameTime keeps returning
                // 12.40 until the estimate passes it.
                displayedServerTime = Mathf.Max(displayedServerTime, Time.timeSinceLevelLoad + serverTimeOffset);
                return displayedServerTime;
            }
        }

        /// <summary>
        /// Becomes true only when the first Init reply is processed; most senders and several
        /// handlers do nothing until then.
        /// </summary>
        internal bool IsReady { get; private set; } = false;
        /// <summary>
        /// Set externally; while true, Update stops sending and the hit and state handlers ignore
        /// their input.
        /// </summary>
        internal bool IsDisconnected { get; set; } = false;

        /// <summary>
        /// An outgoing packet plus how many more resend rounds it gets in Update before its final
        /// Send removes it from the queue.
        /// </summary>
        class SecurePacket {
            public IOutgoingPacket packet;
            public int sendCount;
        }

        /// <summary>
        /// Container for zone center positions, with an empty list as its default.
        /// </summary>
        internal class GameInfo 
        {
            public List<Vector3> zoneCenters = new List<Vector3>(); 
        }

        /// <summary>
        /// Queue of packets repeated on a 0.15 second timer to make up for unreliable delivery;
        /// filled by SendSecurePacket and drained in Update.
        /// </summary>
        List<SecurePacket> securePackets = new List<SecurePacket>(64);
        /// <summary>
        /// Unscaled time at which the secure packet queue is next processed.
        /// </summary>
        float nextSecurePacketTime = 0;
        /// <summary>
        /// Unscaled time of the next Init request while the match is not ready; Update resends it
        /// once a second.
        /// </summary>
        float nextInitTime;
        /// <summary>
        /// Unscaled time of the next Sync request; Update schedules it every 0.5 seconds.
        /// </summary>
        float nextClockTime;
        /// <summary>
        /// Unscaled time of the next avatar state packet; Update schedules it every 0.05 seconds.
        /// </summary>
        float nextPacketTime;
        /// <summary>
        /// Sequence number written into many outgoing secure packets; post-incremented at each use,
        /// so every such packet carries a distinct number starting from 1.
        /// </summary>
        int serverPacketNumber = 1;
        /// <summary>
        /// Highest ClientState packet number already applied; starting at -1 lets packet number 0
        /// through, and any packet numbered at or below it is dropped as stale.
        /// </summary>
        int lastReceivedPacketClient = -1;
        /// <summary>
        /// Number of death-log entries already processed; OnDeathLog skips entries with a lower
        /// index and then stores the incoming packet number here.
        /// </summary>
        int lastReceivedPacketDeathLog = 0;
        /// <summary>
        /// Bot death-log position acknowledged for the local peer in ClientState; -1 means no
        /// acknowledgement yet, which blocks SendBotDeathLog.
        /// </summary>
        int lastAcknowledgedBotDeathLog = -1;

        internal MultiplayerGameManager(
            ILobbyNetwork lobbyNetwork,
            IGameNetwork gameNetwork,
            MatchInfo matchInfo
        ) : base(GameMode.Normal)
        {
            this.gameNetwork = gameNetwork;
            this.matchInfo = matchInfo;
            IsReady = false;

            // Tutorial matches run in easy mode, which changes where SpawnAvatar places the local
            // player and grants a damage reduction buff.
            IsEasyMode = matchInfo.isTutorial;

            // Seeds the random generator from the match id; SpawnAvatar draws from it to pick the
            // local spawn point.
            random.SetSeed(matchInfo.matchId);

            // Handler registration is deferred to a loading step, which runs with the manager
            // passed in and casts it back, so no packet is handled before the prediction and
            // vehicle sync managers exist.
            LoadingSteps.Enqueue(gameManager => {
                var mgm = (MultiplayerGameManager)gameManager;

                mgm.playerNetworkPredictionManager = new PlayerNetworkPredictionManager(mgm);
                mgm.vehicleNetworkSyncManager = new VehicleNetworkSyncManager(mgm);

                // Only the disconnect callback is supplied; the other player callback is passed as
                // null.
                mgm.gameNetwork.SetPlayersHandlers(null, mgm.OnPlayerDisconnect);
                mgm.gameNetwork.SetHandler(PacketKind.AvatarState, mgm.OnAvatarState);
                mgm.gameNetwork.SetHandler(PacketKind.ClientState, mgm.OnClientState);
                mgm.gameNetwork.SetHandler(PacketKind.LootState, mgm.OnLootState);
                mgm.gameNetwork.SetHandler(PacketKind.DeathLog, mgm.OnDeathLog);
                mgm.gameNetwork.SetHandler(PacketKind.Grenade, mgm.OnProjectile);
                mgm.gameNetwork.SetHandler(PacketKind.GrenadeInterruption, mgm.OnProjectileInterruption);
                mgm.gameNetwork.SetHandler(PacketKind.Mine, mgm.OnMine);
                mgm.gameNetwork.SetHandler(PacketKind.MineExplosion, mgm.OnMineExplosion);
                mgm.gameNetwork.SetHandler(PacketKind.AirdropOpen, mgm.OnAirdropOpen);
                mgm.gameNetwork.SetHandler(PacketKind.ChestOpen, mgm.OnChestOpen);
                mgm.gameNetwork.SetHandler(PacketKind.ChestDrop, mgm.OnChestDrop);

                mgm.gameNetwork.SetHandler(PacketKind.Init, mgm.OnInit);
                mgm.gameNetwork.SetHandler(PacketKind.Sync, mgm.OnSync);

                mgm.gameNetwork.SetHandler(PacketKind.BotState, mgm.OnBotState);
                mgm.gameNetwork.SetHandler(PacketKind.RemoteBotHit, mgm.OnRemoteBotHit);

                mgm.gameNetwork.SetHandler(PacketKind.Echo, mgm.OnEchoPos);

                // Local vehicle hits and collisions are forwarded to the network; Stop removes
                // both subscriptions again.
                mgm.VehicleManager.OnVehicleHit += mgm.SendVehicleHit;
                mgm.VehicleManager.OnVehicleCollision += mgm.SendVehicleCollision;
                NotificationManager.ShowFirstChestMessage();
            });

            // Subscribed at construction, not in the loading step, so a match result can arrive
            // and update the HUD at any time until Stop.
            gameNetwork.OnMatchResultReceived += SetMatchResult;
            IsDisconnected = false;
            analyticsSender = new AnalyticsSender(this, lobbyNetwork, gameNetwork);
        }

        internal override void Stop()
        {
            // Event unsubscription comes before base.Stop, so no vehicle callback can try to send
            // on a connection that is being torn down.
            VehicleManager.OnVehicleHit -= SendVehicleHit;
            VehicleManager.OnVehicleCollision -= SendVehicleCollision;
            gameNetwork.OnMatchResultReceived -= SetMatchResult;

            base.Stop();

            // Disconnect runs before ClearHandlers, after the base class has stopped.
            gameNetwork.Disconnect();
            gameNetwork.ClearHandlers();
        }

        private void OnPlayerDisconnect(int playerId)
        {

        }

        /// <summary>
        /// Creates the avatar for a peer at a holding position 50 units up with local transform
        /// simulation off. For the local peer only, it also picks a spawn point in the selected map
        /// zone, registers the avatar as local and starts the parachute drop.
        /// </summary>
        AvatarController SpawnAvatar(int peerId)
        {
            // First throws if the peer is not in the roster, so callers must only pass ids that
            // appear in MatchPlayers.
            PlayerInfo playerInfo = gameNetwork.MatchPlayers.First(p => p.peerId == peerId);

            Transform points = GameObject.Find("PlayerSpawnPoints").transform;
            int pointsCount = points.childCount;
            AvatarController avatarController = AvatarRespawn(peerId, peerId, playerInfo.characterType);

            avatarController.character.transform.position = new Vector3(0, 50, 0);
            avatarController.IsEnabledLocalTransformSimulation = false;

            if (peerId == gameNetwork.LocalPlayer)
            {
                // Collects only spawn points whose zone matches the zone chosen in the map UI;
                // children without a SpawnPoint component are skipped.
                List<Transform> localPoints = new List<Transform>(LatencyBufferSize);
                for (int r = 0; r < pointsCount; r++)
                {
                    SpawnPoint sp = points.GetChild(r).GetComponent<SpawnPoint>();
                    if (sp != null && sp.zoneId == MapButton.ZoneId)
                    {
                        localPoints.Add(sp.transform);
                    }
                }

                // The random draw is over all spawn children, not only the matching ones, and the
                // peer id is added so peers drawing the same number tend to land on different
                // points. The result is wrapped by the matching-point count below: with a draw of
                // 7, peer 3 and 4 matching points, the index is (7 + 3) % 4 = 2.
                int spawnIndex = random.NextInt(0, pointsCount) + peerId;

                // From here pointsCount means the number of points in the chosen zone; the spawn
                // code relies on at least one such point existing.
                pointsCount = localPoints.Count;

                AvatarManager.SetLocalAvatar(avatarController);
                HUD.respawnTimer.Hide();

                // In easy mode the player always starts at the first matching point, gets the
                // zone's easy-mode loot, and receives the damage reduction item as an ApplyBuff
                // packet.
                if (IsEasyMode)
                {
                    avatarController.character.transform.position
                        = localPoints[0].position + Vector3.up * 8;

                    LootManager.SetEasyModeItems(MapButton.ZoneId);

                    IOutgoingPacket packet = gameNetwork.CreatePacket(PacketKind.ApplyBuff, PacketDeliveryIntent.UnreliableSequenced, false);
                    packet.WriteInt(serverPacketNumber++);
                    packet.WriteInt(ItemManager.DamageReductionItemId);
                    // Queued with 60 resend rounds instead of the usual 2, so the buff request is
                    // repeated for roughly 9 seconds at the 0.15 second resend interval.
                    SendSecurePacket(packet, 60);
                }
                else 
                {
                    avatarController.character.transform.position
                        = localPoints[spawnIndex % pointsCount].position + Vector3.up * 8;
                }
                // Both the easy and normal paths place the avatar 8 units above the point before
                // the parachute drop begins.
                avatarController.Parachute();
            }

            return avatarController;
        }

        /// <summary>
        /// Creates one vehicle per child of the vehicle spawn root, with ids starting at 1 in child
        /// order. Each vehicle is seeded into the sync manager as uncontrolled with zero velocity,
        /// so remote updates have a starting state.
        /// </summary>
        private void SpawnVehicles()
        {
            Transform points = GameObject.Find("VehicleSpawnPoints").transform;
            int pointsCount = points.childCount;

            int vehicleMaxHealth = Settings.Instance.vehicleSettings.maxHealth;

            for (int i = 0; i < pointsCount; i++)
            {
                Vector3 vehiclePosition = points.GetChild(i).transform.position;
                Quaternion vehicleRotation = points.GetChild(i).transform.rotation;
                // Vehicle ids are child index + 1, which matches the 8-bit vehicle id field in the
                // avatar state and the 101–199 vehicle range used in the death log.
                VehicleManager.CreateVehicle(i + 1, vehiclePosition, vehicleRotation, vehicleMaxHealth);
                vehicleNetworkSyncManager.UpdateNotControlledVehicleNetworkData(i + 1, vehiclePosition, vehicleRotation, Vector3.zero);
            }
        }

        /// <summary>
        /// Sends the packet once at once and queues it for repeated sends. Update decrements
        /// sendCount every 0.15 s and resends while it stays above zero, then makes a final Send
        /// and drops it. With the default of 2 the packet goes out three times: now, one resend,
        /// then the final Send.
        /// </summary>
        private void SendSecurePacket(IOutgoingPacket packet, int sendCount = 2)
        {
            var secure = new SecurePacket()
            {
                packet = packet,
                sendCount = sendCount
            };
            // SendWithoutDispose keeps the packet usable for later resends; only the final Send in
            // Update is the plain Send call.
            secure.packet.SendWithoutDispose();

            securePackets.Add(secure);
        }

        void OnEchoPos(IIncomingPacket packet)
        {

        }

        /// <summary>
        /// Applies a remote player's state packet. The fields must be read in the exact order
        /// Update writes them: time, packed flags, passives, item hash, then a payload that depends
        /// on the state. Packets from the local peer, for unknown, dead or zero-health avatars, or
        /// without the presence bit are ignored after the flags are read.
        /// </summary>
        private void OnAvatarState(IIncomingPacket packet)
        {
            int sender = packet.Sender;
            if (sender == LocalClientId) return;

            float packetTime = packet.ReadFloat();
            int packed1 = packet.ReadInt();
            // The low four bits hold the avatar state (the mask constant equals 15). Bits 4–6 are
            // the hidden button bits, bit 15 is the presence flag and bit 16 the sprint flag,
            // matching how Update packs controlState.
            AvatarController.State avatarState = (AvatarController.State)(packed1 & LatencyBufferMask);
            Buttons armyState = (Buttons)((packed1 >> 4) & 0x7);
            bool isSprint = ((packed1 >> 16) & 1) == 1;
            AvatarController avatarController = AvatarManager.GetAvatar(sender);

            if (avatarController != null && avatarController.Health > 0 && ((packed1 >> 15) & 1) == 1 && avatarState != AvatarController.State.Dead)
            {
                avatarController.SetSprintForRemoteAvatar(isSprint);
                // Passive skill ids are packed one per byte by the sender; skills are rebuilt only
                // when that hash changes.
                int passiveHash = packet.ReadInt();
                if (avatarController.passiveHash != passiveHash)
                {
                    avatarController.InitPassives(passiveHash);
                }

                int itemHash = packet.ReadInt();
                // Equipment changes are applied only when the hash differs, and are held back
                // while the avatar is in the Gush state.
                if (avatarController.Equipment.itemHash != itemHash && avatarState != AvatarController.State.Gush)
                {
                    // Byte 0 of the item hash holds the primary weapon slot value + 1 and byte 3
                    // the secondary slot value + 1, so subtracting 1 turns the value 0 into -1.
                    int primaryIndex = (itemHash & 0xFF) - 1;
                    int secondaryIndex = ((itemHash >> 24) & 0xFF) - 1;
                    // If the new primary is the old secondary and the reverse, the change is
                    // treated as a weapon swap instead of a re-equip, and how it is applied
                    // depends on the current weapon switch phase.
                    if (primaryIndex == avatarController.Equipment.PeekItem(EquipmentSlotType.SecondaryWeapon)
                        && secondaryIndex == avatarController.Equipment.PeekItem(EquipmentSlotType.PrimaryWeapon))
                    {
                        // When idle, the swap is applied at once and the visual left/right weapon
                        // placement is flipped to match.
                        if (avatarController.CurWeaponState == AvatarController.WeaponState.Ready)
                        {
                            avatarController.Equipment.EquipFromHash(itemHash);
                            avatarController.CalculateAttributes();
                            avatarController.ResetWeapon(false);

                            avatarController.character.isPrimaryOnLeft =
                                !avatarController.character.isPrimaryOnLeft;
                        }
                        else if (avatarController.CurWeaponState
                            == AvatarController.WeaponState.SwitchPreparation)
                        {
                            // Mid-switch preparation the swap is applied, but the preparation
                            // state is restored after ResetWeapon so the switch animation carries
                            // on.
                            avatarController.Equipment.EquipFromHash(itemHash);
                            avatarController.CalculateAttributes();
                            avatarController.ResetWeapon(false);
                            avatarController.CurWeaponState = AvatarController.WeaponState.SwitchPreparation;

                            avatarController.character.isPrimaryOnLeft =
                                !avatarController.character.isPrimaryOnLeft;
                        }
                        else if (avatarController.CurWeaponState
                            != AvatarController.WeaponState.SwitchDisarment)
                        {
                            // In any other phase apart from disarming, the local switch routine is
                            // started to perform the swap.
                            avatarController.SwitchWeapon();
                        }
                    }
                    else
                    {
                        // Any other equipment change is applied directly without flipping weapon
                        // sides.
                        avatarController.Equipment.EquipFromHash(itemHash);
                        avatarController.CalculateAttributes();
                        avatarController.ResetWeapon(false);
                    }
                }

                if (avatarState == AvatarController.State.Foot || avatarState == AvatarController.State.Knee)
                {
                    // While the avatar is in a finishing move, Foot and Knee updates are ignored
                    // and the packet falls through without a movement update.
                    if (avatarController.CurrentState != AvatarController.State.Finishing)
                    {
                        if (avatarController.CurrentState == AvatarController.State.InVehicle)
                        {
                            avatarController.LeaveFromVehicle();
                        }

                        if (avatarController.CurrentState == AvatarController.State.UsingConsumable)
                        {
                            avatarController.StopUsingConsumable();
                        }

                        if (avatarState == AvatarController.State.Knee)
                        {
                            avatarController.SetKneeState();
                        }
                        else
                        {
                            avatarController.RiseFromKnees();
                        }

                        // Foot and Knee carry world position, velocity and a 16-bit heading, which
                        // go to the prediction manager; reading stops after the heading.
                        Vector3 position = PacketTemplates.ReadWorldPosition(packet, MapOffset);
                        Vector3 velocity = packet.ReadVector3();
                        Vector3 wishDir = GetDirectionFrom16BitAngle(packet.ReadInt());
                        playerNetworkPredictionManager.UpdateAvatarNetworkData(
                            avatarId: sender, packetTime: packetTime, position: position, wishDir: wishDir, velocity: velocity, avatarHiddenButtons: armyState, avatarState: avatarState
                        );
                        return;
                    }
                }
                else if (avatarState == AvatarController.State.InVehicle)
                {
                    // The vehicle id is in the low 8 bits and the seat in bits 8–23, matching how
                    // Update packs VehicleId | VehicleSeatId << 8. Only seat 1 carries transform
                    // and control data.
                    int packedVehicleStateData = packet.ReadInt();
                    int vehicleSeat = (packedVehicleStateData >> 8) & 0xFFFF;
                    int vehicleId = packedVehicleStateData & 0xFF;

                    if (vehicleSeat == 1) // Driver
                    {
                        Vector3 position = PacketTemplates.ReadWorldPosition(packet, MapOffset);
                        Vector3 rotation = packet.ReadVector3();
                        Vector3 velocity = packet.ReadVector3();
                        int controls = packet.ReadInt();

                        Vehicle.Vehicle vehicle = VehicleManager.GetVehicle(vehicleId);

                        // A driver reported in a different vehicle first leaves the current one,
                        // so the enter check below can seat them in the new one.
                        if (avatarController.CurrentState == AvatarController.State.InVehicle
                                && avatarController.VehicleId != vehicleId)
                        {
                            avatarController.LeaveFromVehicle();
                        }

                        if (avatarController.CurrentState != AvatarController.State.InVehicle)
                        {
                            // Entering is only allowed from the Foot state; the first packet after
                            // entering only seats the driver and does not apply the vehicle
                            // transform.
                            if (vehicle != null && avatarController.CurrentState == AvatarController.State.Foot)
                            {
                                avatarController.EnterInVehicle(vehicle, vehicleSeat);
                                return;
                            }
                        }
                        else
                        {
                            if (vehicle != null)
                            {
                                // Once the driver is seated, the vehicle's position, rotation,
                                // velocity and packed controls go to the vehicle sync manager.
                                vehicleNetworkSyncManager.UpdateControlledVehicleNetworkData(vehicleId, position, Quaternion.Euler(rotation), velocity, controls);
                                return;
                            }
                        }
                    }
                }
                else if (avatarState == AvatarController.State.UsingConsumable)
                {
                    if (avatarController.CurrentState == AvatarController.State.InVehicle)
                    {
                        avatarController.LeaveFromVehicle();
                    }

                    Vector3 position = PacketTemplates.ReadWorldPosition(packet, MapOffset);
                    Vector3 velocity = packet.ReadVector3();
                    Vector3 wishDir = GetDirectionFrom16BitAngle(packet.ReadInt());
                    // Movement is updated before the consumable fields are read, as the packet has
                    // them in that order.
                    playerNetworkPredictionManager.UpdateAvatarNetworkData(
                        avatarId: sender, packetTime: packetTime, position: position, wishDir: wishDir, velocity: velocity, avatarHiddenButtons: armyState, avatarState: avatarState
                    );

                    int itemId = packet.ReadInt();
                    float effectEndTime = packet.ReadFloat();

                    // The usage index is sent as an int but compared as a byte, so a new use is
                    // recognised when the index changes, even after it wraps past 255.
                    var consumableUsageIndex = (byte)packet.ReadInt();
                    // A new consumable use starts only if the avatar is not already using one and
                    // the usage index differs from the last one applied.
                    if (avatarController.CurrentState != AvatarController.State.UsingConsumable && avatarController.consumableUsageIndex != consumableUsageIndex)
                    {
                        avatarController.chosenConsumable = itemId;
                        avatarController.UseConsumable(effectEndTime);
                        avatarController.consumableUsageIndex = consumableUsageIndex;

                        return;
                    }
                }
                else if (avatarState == AvatarController.State.Gush)
                {
                    if (avatarController.CurrentState == AvatarController.State.InVehicle)
                    {
                        avatarController.LeaveFromVehicle();
                    }

                    Vector3 position = PacketTemplates.ReadWorldPosition(packet, MapOffset);
                    Vector3 velocity = packet.ReadVector3();
                    Vector3 wishDir = GetDirectionFrom16BitAngle(packet.ReadInt());
                    playerNetworkPredictionManager.UpdateAvatarNetworkData(
                        avatarId: sender, packetTime: packetTime, position: position, wishDir: wishDir, velocity: velocity, avatarHiddenButtons: armyState, avatarState: avatarState
                    );

                    int itemId = packet.ReadInt();
                    float effectEndTime = packet.ReadFloat();
                    // Gush is started only if the avatar is not already in that state and the item
                    // differs from the one being applied.
                    if (avatarController.CurrentState != AvatarController.State.Gush && avatarController.consumableInApply != itemId)
                    {
                        avatarController.ApplyGush(itemId, effectEndTime);

                        return;
                    }
                }
                else if (avatarState == AvatarController.State.Stunned || avatarState == AvatarController.State.Parachute)
                {
                    if (avatarController.CurrentState == AvatarController.State.InVehicle)
                    {
                        avatarController.LeaveFromVehicle();
                    }
                    // Stunned and Parachute carry no velocity, so zero velocity is passed to
                    // prediction.
                    Vector3 position = PacketTemplates.ReadWorldPosition(packet, MapOffset);
                    Vector3 wishDir = GetDirectionFrom16BitAngle(packet.ReadInt());
                    playerNetworkPredictionManager.UpdateAvatarNetworkData(
                        avatarId: sender, packetTime: packetTime, position: position, wishDir: wishDir, velocity: Vector3.zero, avatarHiddenButtons: armyState, avatarState: avatarState
                    );
                }
                else if (avatarState == AvatarController.State.Dash || avatarState == AvatarController.State.Roll)
                {
                        if (avatarController.CurrentState == AvatarController.State.InVehicle)
                        {
                            avatarController.LeaveFromVehicle();
                        }
                        // For Dash and Roll the position is the end point of the dash, not the
                        // current position.
                        Vector3 position = PacketTemplates.ReadWorldPosition(packet, MapOffset);
                        Vector3 wishDir = GetDirectionFrom16BitAngle(packet.ReadInt());
                        playerNetworkPredictionManager.UpdateAvatarNetworkData(
                            avatarId: sender, packetTime: packetTime, position: position, wishDir: wishDir, velocity: Vector3.zero, avatarHiddenButtons: armyState, avatarState: avatarState
                        );
                }
                else if (avatarState == AvatarController.State.Finishing)
                {
                    ProcessFinishingStatePacket(packet);
                }
            }

        }

        /// <summary>
        /// Applies a bot state relayed by the peer that simulates the bot. It is skipped when the
        /// sending peer's own avatar is missing, dead or at zero health. Unknown bot ids create a
        /// remote bot owned by the sender. The read order must match SendBotsState field for field.
        /// </summary>
        private void OnBotState(IIncomingPacket packet)
        {
            int sender = packet.Sender;
            if (sender == LocalClientId) return;
            AvatarController avatarController = AvatarManager.GetAvatar(sender);
            if (avatarController == null || avatarController.Health <= 0 || avatarController.CurrentState == AvatarController.State.Dead)
                return;

            float packetTime = packet.ReadFloat();
            int packed1 = packet.ReadInt();
            // Health is in bits 16–31, state in bits 12–15, hidden buttons in bits 10–11 and
            // character type in bits 8–9, matching how SendBotsState packs controlState.
            int health = (packed1 >> 16) & 0xFFFF;
            AvatarController.State avatarState = (AvatarController.State)((packed1 >> 12) & 0xf);
            Buttons hiddenArmyData = (Buttons)((packed1 >> 10) & 0x3);
            CharacterType characterType = (CharacterType)((packed1 >> 8) & 0x3);
            int botId = packet.ReadInt();
            AvatarController botController = AvatarManager.GetAvatar(botId);
            if (botController == null)
            {
                botController = BotManager.InitRemoteBot(botId, sender, characterType);
                botController.IsBot = true;
            }

            // A zero-health packet carries no further fields, so only the health assignment at the
            // end applies to it.
            if (
                botController != null 
                && health > 0
            ) {
                // Records when the bot was last heard from, in synced game time.
                botController.lastReceivedTime = GameTime;

                int itemHash = packet.ReadInt();
                if (botController.Equipment.itemHash != itemHash)
                {
                    int primaryIndex = (itemHash & 0xFF) - 1;
                    int secondaryIndex = ((itemHash >> 24) & 0xFF) - 1;

                    if (primaryIndex == botController.Equipment.PeekItem(EquipmentSlotType.SecondaryWeapon)
                        && secondaryIndex == botController.Equipment.PeekItem(EquipmentSlotType.PrimaryWeapon))
                    {
                        if (botController.CurWeaponState == AvatarController.WeaponState.Ready)
                        {
                            botController.Equipment.EquipFromHash(itemHash);
                            botController.CalculateAttributes();
                            botController.ResetWeapon(false);

                            botController.character.isPrimaryOnLeft =
                                !botController.character.isPrimaryOnLeft;
                        }
                        else if (botController.CurWeaponState
                            == AvatarController.WeaponState.SwitchPreparation)
                        {
                            botController.Equipment.EquipFromHash(itemHash);
                            botController.CalculateAttributes();
                            botController.ResetWeapon(false);
                            botController.CurWeaponState = AvatarController.WeaponState.SwitchPreparation;

                            botController.character.isPrimaryOnLeft =
                                !botController.character.isPrimaryOnLeft;
                        }
                        else if (botController.CurWeaponState
                            != AvatarController.WeaponState.SwitchDisarment)
                        {
                            botController.SwitchWeapon();
                        }
                    }
                    else
                    {
                        botController.Equipment.EquipFromHash(itemHash);
                        botController.CalculateAttributes();
                        botController.ResetWeapon(false);
                    }
                }

                // The first buff block holds one remaining-tick value per entry in the local buff
                // list, with 0 meaning inactive. It relies on both sides having the same number of
                // buff entries in the same order. Active entries are set with the index as buff
                // type and a fixed period of 1 and amount of 2.
                for (int i = 0; i < botController.buffs.Count; i++)
                {
                    int packedRemainingTicks = packet.ReadInt();
                    if (packedRemainingTicks == 0)
                    {
                        botController.buffs[i].isActive = false;
                    }
                    else
                    {
                        botController.SetBuffDuration((BuffType)i, packedRemainingTicks, 1f, 2f);
                    }
                }

                // Unlike remote players, a bot in Knee is knelt only when not finishing; otherwise
                // it is raised, and movement is still applied.
                if (avatarState == AvatarController.State.Foot || avatarState == AvatarController.State.Knee)
                {
                    if (botController.CurrentState == AvatarController.State.InVehicle)
                    {
                        Debug.LogError("Why the hell is he in the truck?");
                        botController.LeaveFromVehicle();
                    }

                    if (avatarState == AvatarController.State.Knee && botController.CurrentState != AvatarController.State.Finishing)
                    {
                        botController.SetKneeState();
                    }
                    else
                    {
                        botController.RiseFromKnees();
                    }

                    Vector3 position = PacketTemplates.ReadWorldPosition(packet, MapOffset);
                    Vector3 velocity = packet.ReadVector3();
                    Vector3 wishDir = GetDirectionFrom16BitAngle(packet.ReadInt());

                    playerNetworkPredictionManager.UpdateAvatarNetworkData(
                        botId, packetTime: packetTime, position: position, wishDir: wishDir, velocity: velocity, avatarHiddenButtons: hiddenArmyData, avatarState: avatarState
                    );
                }
                else if (avatarState == AvatarController.State.InVehicle)
                {
                    // A bot in a vehicle carries no further payload; only an error is logged.
                    Debug.LogError("Why the hell is he in the truck?");
                }
                else if (avatarState == AvatarController.State.UsingConsumable)
                {
                    if (botController.CurrentState == AvatarController.State.InVehicle)
                    {
                        botController.LeaveFromVehicle();
                    }

                    Vector3 position = PacketTemplates.ReadWorldPosition(packet, MapOffset);
                    Vector3 velocity = packet.ReadVector3();
                    Vector3 wishDir = GetDirectionFrom16BitAngle(packet.ReadInt());
                    playerNetworkPredictionManager.UpdateAvatarNetworkData(
                        botId, packetTime: packetTime, position: position, wishDir: wishDir, velocity: velocity, avatarHiddenButtons: hiddenArmyData, avatarState: avatarState
                    );

                    int itemId = packet.ReadInt();
                    float effectEndTime = packet.ReadFloat();

                    var consumableUsageIndex = (byte)packet.ReadInt();
                    if (botController.CurrentState != AvatarController.State.UsingConsumable && botController.consumableUsageIndex != consumableUsageIndex)
                    {
                        botController.chosenConsumable = itemId;
                        botController.UseConsumable(effectEndTime);
                        botController.consumableUsageIndex = consumableUsageIndex;
                    }
                }
                else if (avatarState == AvatarController.State.Gush)
                {
                    if (botController.CurrentState == AvatarController.State.InVehicle)
                    {
                        Debug.LogError("Why the hell is he in the truck?");
                        botController.LeaveFromVehicle();
                    }

                    Vector3 position = PacketTemplates.ReadWorldPosition(packet, MapOffset);
                    Vector3 velocity = packet.ReadVector3();
                    Vector3 wishDir = GetDirectionFrom16BitAngle(packet.ReadInt());
                    playerNetworkPredictionManager.UpdateAvatarNetworkData(
                        botId, packetTime: packetTime, position: position, wishDir: wishDir, velocity: velocity, avatarHiddenButtons: hiddenArmyData, avatarState: avatarState
                    );

                    int itemId = packet.ReadInt();
                    float effectEndTime = packet.ReadFloat();
                    if (botController.CurrentState != AvatarController.State.Gush && botController.consumableInApply != itemId)
                    {
                        botController.ApplyGush(itemId, effectEndTime);
                    }
                }
                else if (avatarState == AvatarController.State.Stunned || avatarState == AvatarController.State.Parachute)
                {
                    if (botController.CurrentState == AvatarController.State.InVehicle)
                    {
                        Debug.LogError("Why the hell is he in the truck?");
                        botController.LeaveFromVehicle();
                    }
                    Vector3 position = PacketTemplates.ReadWorldPosition(packet, MapOffset);
                    Vector3 wishDir = GetDirectionFrom16BitAngle(packet.ReadInt());
                    playerNetworkPredictionManager.UpdateAvatarNetworkData(
                        botId, packetTime: packetTime, position: position, wishDir: wishDir, velocity: Vector3.zero, avatarHiddenButtons: hiddenArmyData, avatarState: avatarState
                    );
                }
                else if (avatarState == AvatarController.State.Dash || avatarState == AvatarController.State.Roll)
                {
                    if (botController.CurrentState == AvatarController.State.InVehicle)
                    {
                        Debug.LogError("Why the hell is he in the truck?");
                        botController.LeaveFromVehicle();
                    }
                    Vector3 position = PacketTemplates.ReadWorldPosition(packet, MapOffset);
                    Vector3 wishDir = GetDirectionFrom16BitAngle(packet.ReadInt());
                    playerNetworkPredictionManager.UpdateAvatarNetworkData(
                        botId, packetTime: packetTime, position: position, wishDir: wishDir, velocity: Vector3.zero, avatarHiddenButtons: hiddenArmyData, avatarState: avatarState
                    );
                }
                else if (avatarState == AvatarController.State.Finishing)
                {
                    ProcessFinishingStatePacket(packet);
                }

                // The second buff block packs the buff type in the high 16 bits and remaining
                // ticks in the low 16 bits. The high half is used as an index into the local buff
                // list, and that entry's stored period and amount are reused.
                for (int i = 0; i < botController.buffs.Count; i++)
                {
                    int packedIdAndRemainingTicks = packet.ReadInt();
                    int buffIndex = packedIdAndRemainingTicks >> 16;
                    int buffRemainingTicks = packedIdAndRemainingTicks & 0xFFFF;

                    BuffInfo buffInfo = botController.buffs[buffIndex];
                    botController.SetBuffDuration(buffInfo.buffType, buffRemainingTicks, buffInfo.period, buffInfo.amount);
                }
            }

            // Health is written whether or not the bot is alive, so a zero-health packet marks the
            // bot as dead locally.
            botController.Health = health;
        }

        /// <summary>
        /// Handles a hit that another peer landed on a bot. It is applied only if the bot is
        /// simulated by the local peer, in which case it runs through the same HitBot path as a
        /// local hit.
        /// </summary>
        private void OnRemoteBotHit(IIncomingPacket packet)
        {
            if (!IsReady || IsDisconnected)
            {
                return;
            }

            int packed1 = packet.ReadInt();
            int weaponId = packet.ReadInt();
            int shooterId = packet.ReadInt();
            int botAvatarId = packet.ReadInt();

            // Bit 0 is the buff flag and bits 1–15 the damage, matching RequestHitBot's packing;
            // the armor piercing value in the high half is not read here.
            int damage = packed1 >> 1 & 0x7FFF;
            bool buffApplied = (packed1 & 1) != 0;

            AvatarController botAvatar = AvatarManager.GetAvatar(botAvatarId);
            if (botAvatar == null)
            {
                return;
            }

            if (botAvatar.IsBot && botAvatar.peerId == AvatarManager.LocalAvatarId)
            {
                // Remote player hit a bot we are managing
                // handle it as if we hit the bot
                BotManager.HitBot(shooterId, botAvatar, weaponId, damage, buffApplied, false);
            }
        }

        /// <summary>
        /// Applies the server's per-peer snapshot: health, armor, vehicle health, kills, bot
        /// bookkeeping, buffs and skill data, then the list of surviving mines. Each peer record is
        /// variable length, so every branch must read exactly the fields the server wrote for that
        /// case.
        /// </summary>
        private void OnClientState(IIncomingPacket packet)
        {
            // Counts as match data arriving even when the packet is dropped as stale just below.
            initMessageRecieved = true;
            int packetNumber = packet.ReadInt();
            // Out-of-order or repeated snapshots are discarded before any state is touched.
            if (packetNumber <= lastReceivedPacketClient) return;
            alivePlayersCount = packet.ReadInt();


            // The alive count is taken even before the match is ready, but nothing else is
            // applied, and lastReceivedPacketClient does not advance, so the same snapshot number
            // can be applied once ready.
            if (IsReady == false || IsDisconnected) return;


            int stateCount = packet.ReadInt();
            for (int i = 0; i < stateCount; i++)
            {
                int peerFlags = packet.ReadInt();
                // One byte each: peer id, acknowledged bot death-log position, kill count and bot
                // count, from the top byte down.
                int peerId = (peerFlags >> 24) & 0xff;
                int peerBotDeathLog = (peerFlags >> 16) & 0xff;
                int peerKills = (peerFlags >> 8) & 0xff;
                int botCount = peerFlags & 0xff;

                int avatarFlags = packet.ReadInt();
                // Avatar health is a 12-bit field at bit 20 (0–4095), vehicle health a 12-bit
                // field at bit 8 and armor the low 8 bits.
                int avatarHealth = (avatarFlags >> 20) & 0xFFF;
                int vehicleHealth = (avatarFlags >> 8) & 0xFFF;
                int avatarArmor = avatarFlags & 0xff;

                AvatarController avatarController = AvatarManager.GetAvatar(peerId);
                // Remote peers that appear alive but have no avatar yet are spawned on the spot;
                // the local avatar is only created through OnInit.
                if (avatarController == null && avatarHealth > 0 && peerId != LocalClientId)
                {
                    avatarController = SpawnAvatar(peerId);
                }

                if (avatarHealth <= 0)
                {
                    // For dead peers the server sends a vector whose y carries a weapon id; y is
                    // cleared before the rest is used as the death velocity.
                    var velocity = packet.ReadVector3();
                    int killerId = (int)velocity.y;
                    velocity.y = 0;
                    if (avatarController != null)
                        avatarController.Velocity = velocity;

                    // For the local player's own death the weapon id goes to analytics as the
                    // killing weapon; for others it is recorded as the last weapon to hit them,
                    // but only while the local avatar exists.
                    if (peerId == AvatarManager.LocalAvatarId) // Local death!
                    {
                        analyticsSender.SetKillerWeaponId(killerId);
                    }
                    else if (AvatarManager.LocalAvatarId != -1)
                    {
                        analyticsSender.SetLastHitWeaponId(peerId, killerId);
                    }
                }
                else
                {
                    int skillStates = packet.ReadInt();
                    avatarController?.UpdateSkillHitData(skillStates);

                    int markedAvatarsCount = packet.ReadInt();

                    if (markedAvatarsCount > 0)
                    {
                        // Marked avatar ids are packed four per int, one byte each, lowest byte
                        // first. Five marked avatars take (5 + 3) / 4 = 2 ints: four ids from the
                        // first and one from the low byte of the second.
                        int pachetsTotal = (markedAvatarsCount + 3) / 4;
                        for (int avatarIndex = 0; avatarIndex < pachetsTotal; avatarIndex++)
                        {
                            int markedAvatars = packet.ReadInt();
                            for (int offset = avatarIndex * 4, j = 0; j < 4 && offset + j < markedAvatarsCount; j++)
                            {
                                avatarController?.markedAvatars.Add(
                                    markedAvatars >> (j * 8) & 0xFF
                                );
                            }
                        }
                    }
                }

                int buffCount = packet.ReadInt();
                bool hasFinishingRegen = false;
                for (int j = 0; j < buffCount; j++)
                {
                    int packedBuffIndexAndRemainingTicks = packet.ReadInt();
                    // Buff type in the high 16 bits, remaining ticks in the low 16; period and
                    // amount follow only when ticks are above zero.
                    BuffType buff = (BuffType)((packedBuffIndexAndRemainingTicks >> 16) & 0xFFFF);
                    int remainingTicks = packedBuffIndexAndRemainingTicks & 0xFFFF;
                    bool isActive = remainingTicks > 0;


                    if (remainingTicks > 0)
                    {
                        float period = packet.ReadFloat();
                        float amount = packet.ReadFloat();

                        avatarController?.SetBuffDuration(buff, remainingTicks, period, amount);
                    }
                    else if (avatarController != null)
                    {
                        // A zero-tick entry switches that buff off by indexing the buff list with
                        // the buff type.
                        avatarController.buffs[(int)buff].isActive = false;
                    }

                    // An active knee-state regeneration buff marks the local player as downed,
                    // which the health handling below relies on.
                    if (isActive && buff == BuffType.KneeStateRegen)
                    {
                        hasFinishingRegen = true;
                    }
                }

                PlayerInfo mp = gameNetwork.MatchPlayers.FirstOrDefault(p => p.peerId == peerId);
                if (mp != null)
                {
                    mp.kills = peerKills;
                    // Deaths and lives reflect only the current state: a dead peer shows one death
                    // and no lives.
                    mp.deaths = avatarHealth <= 0 ? 1 : 0;
                    mp.lives = avatarHealth <= 0 ? 0 : 1;
                }

                // Vehicle health is applied to whatever vehicle the avatar currently sits in; a
                // value of 0 is not written.
                if (vehicleHealth > 0)
                {
                    if (avatarController != null)
                    {
                        Vehicle.Vehicle vehicle = VehicleManager.GetVehicle(avatarController.VehicleId);
                        if (vehicle != null)
                        {
                            vehicle.health = vehicleHealth;
                        }
                    }
                }

                // Only the local peer's record carries the bot count and bot death-log
                // acknowledgement this client must act on.
                if (peerId == gameNetwork.LocalPlayer)
                {
                    BotManager.BotCount = botCount;
                    lastAcknowledgedBotDeathLog = peerBotDeathLog;
                }

                if (avatarController != null)
                {
                    // Death is triggered on the transition from positive to non-positive health,
                    // so it must run before the new health is stored below.
                    if (avatarController.Health > 0 && avatarHealth <= 0)
                    {
                        AvatarDeath(avatarController);
                    }

                    if (avatarController.isLocalAvatar)
                    {
                        // While the knee-regeneration buff is active, the local avatar is put on
                        // its knees unless it is finishing, and the health written below still
                        // overwrites the local value.
                        if (hasFinishingRegen)
                        {
                            if (
                                avatarController.CurrentState != AvatarController.State.Finishing
                            ) {
                                avatarController.SetKneeState();
                            }
                        }
                        else
                        {
                            // Health changes outside the knee state are logged as damage taken or
                            // healed. Going from 80 to 65 adds 15 taken damage; from 65 to 80 adds
                            // 15 restored.
                            if (avatarController.Health > avatarHealth)
                            {
                                analyticsSender.AddTakenDamage(avatarController.Health - avatarHealth);
                            }
                            else if (avatarController.Health < avatarHealth)
                            {
                                analyticsSender.AddRestoredDamage(avatarHealth - avatarController.Health);
                            }

                            avatarController.Health = avatarHealth;

                            avatarController.RiseFromKnees();
                        }
                        
                    }
                    avatarController.Health = avatarHealth;
                    avatarController.Armor = avatarArmor;
                }
            }

            // Stored after all peer records are applied and before the mine list is read.
            lastReceivedPacketClient = packetNumber;

            int mineCount = packet.ReadInt();
            // Every known mine is first marked at zero health, then only mines listed by the
            // server get their health back, so mines missing from the list end up at zero.
            for (int i = 0; i < mineManager.mines.Count; i++)
            {
                mineManager.mines[i].health = 0;
            }
            for (int i = 0; i < mineCount; i++)
            {
                int mineId = packet.ReadInt();
                int mineHealth = packet.ReadInt();
                for (int j = 0; j < mineManager.mines.Count; j++)
                {
                    MineManager.Mine mine = mineManager.mines[j];
                    if (mine.id == mineId)
                    {
                        mine.health = mineHealth;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Mirrors loot placed or picked up by another peer; this client's own loot packets are
        /// skipped because it already applied them.
        /// </summary>
        private void OnLootState(IIncomingPacket packet)
        {
            int sender = packet.Sender;
            if (sender == LocalClientId) return;

            int flags = packet.ReadInt();
            // A flags value of 0 means pickup; any nonzero value means placement, and its bit 0
            // requests the arc animation. RequestItemDrop always sets bit 16, so its flags are
            // never 0.
            if (flags == 0)
            {
                // Loot was picked up!
                int packed = packet.ReadInt();
                // The instance id is in the high 16 bits; the item id in the low bits is not
                // needed for removal.
                LootManager.RemoveLootInstance((packed >> 16) & 0xffff);
            }
            else
            {
                // Loot was placed!
                int packed = packet.ReadInt();
                // Instance id in the high 16 bits and item id in the low 16, the same packing
                // RequestItemDrop writes.
                int instanceOffset = (packed >> 16) & 0xffff;
                int itemId = packed & 0xffff;

                Vector3 position = packet.ReadVector3();

                LootManager.SetItem(instanceOffset, itemId, position);

                if ((flags & 1) != 0)
                {
                    LootManager.ApplyParabolicTrajectory(instanceOffset);
                }
            }
        }

        /// <summary>
        /// Processes the server's death log. Each packet carries the whole log so far; entries
        /// below lastReceivedPacketDeathLog are skipped and the packet number is stored as the new
        /// processed count. Drives vehicle destruction, bot deaths, kill messages, on-kill passive
        /// buffs and the local win or lose screen.
        /// </summary>
        private void OnDeathLog(IIncomingPacket packet)
        {
            if (!initMessageRecieved) return;

            int packetNumber = packet.ReadInt();
            int deathLogCount = packet.ReadInt();
            
            // Number of entries that are new in this packet; when more than one arrives at once,
            // some of the local-death handling below is skipped.
            int missCount = deathLogCount - lastReceivedPacketDeathLog;

            for (int i = 0; i < deathLogCount; i++)
            {
                int deathLogEntry = packet.ReadInt();
                // Victim and killer ids are 10-bit fields offset by 10, so the range -10..1013 can
                // be expressed; negative killer ids are damage sources. Raw field 15 decodes to
                // peer 5 and raw 0 to -10. The low byte is the death index, which the result
                // screens use as placement minus one.
                int victimPeerId = ((deathLogEntry >> 20) & 0x3ff) - 10;
                int killerPeerId = ((deathLogEntry >> 8) & 0x3ff) - 10;
                int deathIndex = deathLogEntry & 0xff;

                // Entries are decoded before this check so each loop step moves the read position
                // forward, even for entries that are skipped.
                if (i < lastReceivedPacketDeathLog) continue;
                // Victim ids 101–199 stand for vehicles: id 103 destroys vehicle 3, and nothing
                // else is done for that entry.
                if (victimPeerId > 100 && victimPeerId < 200)
                {
                    VehicleManager.DestroyVehicle(victimPeerId - 100);
                    continue;
                }

                bool isLocalKillerPlayer = killerPeerId == LocalClientId;
                // Every kill credited to the local player, including one where the local player is
                // the victim, applies the local buff of each passive skill that triggers on kills.
                if (isLocalKillerPlayer && AvatarManager.LocalAvatar != null)
                {
                    //access to PassiveSkill
                    for (int j  = 0; j < AvatarManager.LocalAvatar.passiveSkills.Count; j++)
                    {
                        if (Settings.Instance.itemSettings.Items[AvatarManager.LocalAvatar.passiveSkills[j]].data is PassiveSkill passiveSkill 
                            && passiveSkill.condition == PassiveSkill.Condition.Kill && passiveSkill.localBuffType != LocalBuffType.None)
                        {
                            AvatarManager.LocalAvatar.AddLocalBuff(passiveSkill.localBuffType);
                        }
                    }
                }
                PlayerInfo victimPlayerInfo = gameNetwork.MatchPlayers.FirstOrDefault(p => p.peerId == victimPeerId);
                string victimName = victimPlayerInfo != null ? victimPlayerInfo.name : "Unknown";
                PlayerInfo killerPlayerInfo = gameNetwork.MatchPlayers.FirstOrDefault(p => p.peerId == killerPeerId);
                string killerName = killerPlayerInfo != null ? killerPlayerInfo.name : "Unknown";

                // Ids of 200 and above are bots; their display names come from the bot manager
                // instead of the roster.
                bool isVictBot = victimPeerId >= 200;
                bool isKillerBot = killerPeerId >= 200;

                if (isVictBot)
                {
                    victimName = BotManager.GetBotName(victimPeerId);
                    // The bot death is recorded from the log, with the last two arguments passed
                    // as constants.
                    BotManager.BotDeath(killerPeerId, victimPeerId, true, 20);
                }
                if (isLocalKillerPlayer && victimPeerId != LocalClientId)
                {
                    analyticsSender.AddKill(victimPeerId, isVictBot);
                }

                if (isKillerBot)
                {
                    killerName = BotManager.GetBotName(killerPeerId);
                }

                if (killerPeerId == LocalClientId && victimPeerId != killerPeerId)
                {
                    HUD.ShowKillMessage(victimName);
                }

                if (victimPeerId == gameNetwork.LocalPlayer && !localGameOver)
                {
                    // The lose screen is not shown when several new entries arrived, this is the
                    // last one and its death index is 0 or 1; in that case the win check below can
                    // still fire for the same entry.
                    if (!(missCount > 1 && deathIndex <= 1 && i == deathLogCount - 1))
                    {
                        var matchFinishReason = AnalyticsSender.MatchFinishReason.DeathByPlayer;

                        // A negative killer id is a damage source such as zone, height or vehicle,
                        // and the finish reason is mapped from it; sources not listed keep
                        // DeathByPlayer.
                        if (killerPeerId < 0)
                        {
                            DamageSource damageSource = (DamageSource)killerPeerId;
                            CameraController.DeathCamMode = true;
                            HUD.matchFinishedScreen.ShowLoseMessage(damageSource, deathIndex + 1);
                            localGameOver = true;
                            switch (damageSource)
                            {
                                case DamageSource.Airdrop:
                                    matchFinishReason = AnalyticsSender.MatchFinishReason.DeathByAirdrop;
                                    break;
                                case DamageSource.Height:
                                    matchFinishReason = AnalyticsSender.MatchFinishReason.FellFromHeight;
                                    break;
                                case DamageSource.Vehicle:
                                    matchFinishReason = AnalyticsSender.MatchFinishReason.DeathByVehicle;
                                    break;
                                case DamageSource.VehicleExplosion:
                                    matchFinishReason = AnalyticsSender.MatchFinishReason.DeathByVehicle;
                                    break;
                                case DamageSource.Zone:
                                    matchFinishReason = AnalyticsSender.MatchFinishReason.DeathByZone;
                                    break;
                            }
                        }
                        else if (killerPeerId == victimPeerId)
                        {
                            CameraController.DeathCamMode = true;
                            HUD.matchFinishedScreen.ShowSuicideMessage(deathIndex + 1);
                            localGameOver = true;
                            matchFinishReason = AnalyticsSender.MatchFinishReason.DeathBySuicide;
                        }
                        else
                        {
                            CameraController.DeathCamMode = true;
                            HUD.matchFinishedScreen.ShowLoseMessage(killerName, deathIndex + 1);
                            localGameOver = true;
                            if (isKillerBot)
                                matchFinishReason = AnalyticsSender.MatchFinishReason.DeathByBot;
                        }

                        GameAudioManager.PlayLose();

                        // Placement is death index + 1, so index 1 reports second place.
                        analyticsSender.SetMatchFinished(
                            deathIndex + 1,
                            LocalClient.kills,
                            GameTime,
                            matchFinishReason
                        );
                    }
                }
                // If the last entry's death index is 0 or 1 and no result has been shown yet, the
                // local player is treated as the winner and reported in first place.
                if (i == deathLogCount - 1 && deathIndex <= 1 && !localGameOver)
                {
                    HUD.matchFinishedScreen.ShowWinMessage();
                    localGameOver = true;
                    GameAudioManager.PlayWin();

                    analyticsSender.SetMatchFinished(1, LocalClient.kills, GameTime, 
                        AnalyticsSender.MatchFinishReason.Top1
                    );
                }
            }

            // The packet number becomes the processed count, so the next packet's entries below it
            // are skipped.
            lastReceivedPacketDeathLog = packetNumber;
        }

        /// <summary>
        /// Adds a remote grenade unless one with that id is already tracked; a duplicate returns
        /// before the rest of the packet is read, which is harmless as nothing else follows.
        /// </summary>
        private void OnProjectile(IIncomingPacket packet)
        {
            int projectileId = packet.ReadInt();
            for (int i = 0; i < grenadeManager.projectiles.Count; i++)
            {
                GrenadeManager.Projectile projectile = grenadeManager.projectiles[i];
                if (projectile.id == projectileId)
                {
                    return;
                }
            }

            float startTime = packet.ReadFloat();
            Vector4 origin = packet.ReadVector4();
            Vector4 direction = packet.ReadVector4();

            // Unpacks the two vectors written in SendConsumables: origin xyz with distance in w,
            // and direction x and z in x and y with the curve coefficients a and b in z and w. The
            // direction gets a zero y component.
            var trajectory = new GrenadeManager.Trajectory
            {
                startPosition = new Vector3(origin.x, origin.y, origin.z),
                direction = new Vector3(direction.x, 0, direction.y),
                distance = origin.w,
                a = direction.z,
                b = direction.w
            };

            grenadeManager.AddProjectile(projectileId, startTime, trajectory);
        }

        private void OnProjectileInterruption(IIncomingPacket packet)
        {
            int projectileId = packet.ReadInt();
            Vector3 position = packet.ReadVector3();
            grenadeManager.DestroyProjectile(projectileId, position);
        }

        private void OnMine(IIncomingPacket packet)
        {
            int mineId = packet.ReadInt();
            float startTime = packet.ReadFloat();
            Vector3 position = packet.ReadVector3();

            mineManager.AddMine(mineId, startTime, position);
        }

        /// <summary>
        /// Marks a known mine as about to explode and keeps the earliest explosion time reported;
        /// unknown mine ids are ignored.
        /// </summary>
        private void OnMineExplosion(IIncomingPacket packet)
        {
            int mineId = packet.ReadInt();
            float explosionTime = packet.ReadFloat();
            for (int i = 0; i < mineManager.mines.Count; i++) 
            {
                MineManager.Mine mine = mineManager.mines[i];
                if (mine.id == mineId)
                {
                    mine.state = MineManager.MineState.Warning;
                    if (mine.explosionTime > explosionTime)
                    {
                        mine.explosionTime = explosionTime;
                    }
                    return;
                }
            }
        }

        /// <summary>
        /// Handles only the first Init reply: it marks the match ready, reads the zone centers and
        /// shrink start times, spawns the local avatar and all vehicles, then sets up the zone.
        /// IsReady is set first so later Init replies do nothing.
        /// </summary>
        private void OnInit(IIncomingPacket packet)
        {
            if (!IsReady)
            {
                initMessageRecieved = true;
                IsReady = true;

                var zoneCenters = new List<Vector2>();
                {
                    int valuesCount = packet.ReadInt();
                    for (int i = 0; i < valuesCount; i++)
                    {
                        Vector2 value = packet.ReadVector2();
                        zoneCenters.Add(value);
                    }
                }

                var shrinkStartTime = new List<int>();
                {

                    int valuesCount = packet.ReadInt();
                    for (int i = 0; i < valuesCount; i++)
                    {
                        int value = packet.ReadInt();
                        shrinkStartTime.Add(value);
                    }
                }

                // The local avatar is spawned here instead of through ClientState, which skips the
                // local peer when spawning missing avatars.
                SpawnAvatar(gameNetwork.LocalPlayer);
                SpawnVehicles();
                
                ZoneInfoProcessor.SetupZone(zoneCenters);
            }
        }

        /// <summary>
        /// Handles the reply to SendSyncRequest. The echoed send time gives a round trip, half of
        /// which is taken as one-way delay. Sent at 10.0 and received at 10.2, the delay is 0.1;
        /// with server ticks 5000 the server time is 5.0 + 0.1 = 5.1 and the offset 5.1 − 10.2 =
        /// −5.1.
        /// </summary>
        private void OnSync(IIncomingPacket packet)
        {
            float sendTimestamp = packet.ReadFloat();
            long gameTicks = packet.ReadLong();
            float delay = (Time.timeSinceLevelLoad - sendTimestamp) * 0.5f;

            // Server ticks are milliseconds, hence the 0.001 factor.
            float actualTime = gameTicks * 0.001f + delay;
            serverTimeOffset = actualTime - Time.timeSinceLevelLoad;
            serverTime = actualTime;

            // The delay sample overwrites the oldest slot of the 16-entry ring that Latency
            // averages.
            latencyBuffer[latencyBufferCounter & LatencyBufferMask] = delay;
            ++latencyBufferCounter;

            // Read by Update to decide IsBusy; it uses Time.time while the delay math uses
            // timeSinceLevelLoad.
            lastSyncPacketReceiveTime = Time.time;

            
        }
        
        #region Player actions
        /// <summary>
        /// Registers an avatar with the peer's skill sets, gives it a knife, runs its spawn setup,
        /// computes attributes and fills health to the resulting maximum. FirstOrDefault returns
        /// null for an unlisted peer, so the skill set access needs the peer in the roster.
        /// </summary>
        AvatarController AvatarRespawn(int avatarId, int peerId, CharacterType characterType)
        {
            PlayerInfo mp = gameNetwork.MatchPlayers.FirstOrDefault(p => p.peerId == peerId);
            var avatarController = AvatarManager.AddAvatar(
                avatarId, peerId, characterType,
                mp.activeSkillSet, mp.passiveSkillSet
            );
            avatarController.Equipment.EquipItem(ItemManager.knifeItemId);
            avatarController.OnSpawn();
            // Attributes must be computed before health is set, because MaxHealth is read from
            // them.
            avatarController.CalculateAttributes();
            avatarController.Health = avatarController.MaxHealth;
            avatarController.ResetWeapon(false);
            return avatarController;
        }

        /// <summary>
        /// Ends an avatar's life locally: ejects it from a vehicle, runs the death handling with
        /// its last velocity and, for the local avatar, drops a player chest with both weapons and
        /// clears the local avatar.
        /// </summary>
        void AvatarDeath(AvatarController victimPlayer)
        {
            if (victimPlayer != null)
            {
                if (victimPlayer.CurrentState == AvatarController.State.InVehicle)
                {
                    victimPlayer.LeaveFromVehicle();
                }
                victimPlayer.OnDeath(victimPlayer.Velocity);
                if (victimPlayer == AvatarManager.LocalAvatar)
                {
                    int weapon1 = victimPlayer.Equipment.PeekItem(EquipmentSlotType.PrimaryWeapon);
                    // The chest is placed one unit in front of the character and carries the
                    // primary and secondary weapon item ids.
                    RequestChestDrop(Rarity.Player, victimPlayer.character.transform.position + victimPlayer.character.transform.forward, weapon1, victimPlayer.Equipment.PeekItem(EquipmentSlotType.SecondaryWeapon));
                    AvatarManager.SetLocalAvatar(null);
                }
            }
        }
        #endregion
        #region Events
        private void OnAirdropOpen(IIncomingPacket packet)
        {
            int airdropId = packet.ReadInt();
            AirdropManager.OpenAirdrop(airdropId);
        }


        private void OnChestOpen(IIncomingPacket packet)
        {
            int chestId = packet.ReadInt();
            ChestManager.OpenChest(chestId);
        }

        /// <summary>
        /// Adds a chest announced by another peer, unpacking the layout written by
        /// RequestChestDrop.
        /// </summary>
        private void OnChestDrop(IIncomingPacket packet)
        {
            int packedRarityAndMapLootId = packet.ReadInt();
            // The map loot id is in bits 8–23 and the rarity in the low byte.
            int mapLootId = (packedRarityAndMapLootId >> 8) & 0xffff;
            Rarity rarity = (Rarity)(packedRarityAndMapLootId & 0xff);
            Vector3 position = packet.ReadVector3();

            int packedWeapons = packet.ReadInt();
            // Weapons travel as id + 1 in two 16-bit halves, so a stored 0 decodes back to -1.
            int weapon1 = ((packedWeapons >> 16) & 0xffff) - 1;
            int weapon2 = (packedWeapons & 0xffff) - 1;

            ChestManager.AddChest(rarity, position, weapon1, weapon2, mapLootId);
        }
        #endregion
        #region Send
        /// <summary>
        /// Routes a hit to the network depending on who fired. The local avatar sends it as a
        /// player hit; the -4 shooter id is forwarded as is; bots at 200 and above are sent as bot
        /// hits only when this peer simulates them. Other shooters are dropped.
        /// </summary>
        void SendPlayerHit(int shooterId, int victimInstance, int weaponId, int damage, bool buffApplied)
        {
            if (shooterId == AvatarManager.LocalAvatarId)
            {
                analyticsSender.AddInflictedDamage(damage);
                PacketTemplates.SendHitPacket(gameNetwork, shooterId, victimInstance, weaponId, damage, buffApplied);

                ItemModifier modifier;
                // A weapon with a buff modifier sends a second, zero-damage hit with the
                // modifier's item and the buff flag set, so the buff is applied separately from
                // the damage.
                if (AvatarManager.LocalAvatar.GetItemModifier(weaponId, out modifier))
                {
                    if (modifier.buff != BuffType.None)
                    {
                        PacketTemplates.SendHitPacket(gameNetwork, shooterId, victimInstance, modifier.item, 0, true);
                    }
                }
            }
            else if (shooterId == -4)
            {
                PacketTemplates.SendHitPacket(gameNetwork, shooterId, victimInstance, weaponId, damage, buffApplied);
            }
            else if (shooterId >= 200)
            {
                // Bots fall back to 50 armor piercing when their controller is not found;
                // otherwise their ArmorPiercing attribute is clamped to 0–100.
                int shooterPiercing = 50;
                BotManager.BotController owner = BotManager.bots.Find(b => b.avatarController.id == shooterId);
                if (owner != null)
                {
                    shooterPiercing = (int)owner.avatarController.attributes.GetCalculatedValue(AttributeType.ArmorPiercing);
                    shooterPiercing = Mathf.Clamp(shooterPiercing, 0, 100);
                    if (owner.avatarController.peerId == AvatarManager.LocalAvatarId)
                    {
                        if (weaponId == -6) // finishing (this the same in BotSimParams)
                        {
                            PacketTemplates.SendBotHitPacket(gameNetwork, victimInstance, shooterId, damage, 1, weaponId, false);
                        }
                        else
                        {
                            // Primary weapon hits keep full damage and piercing and report the
                            // bot's own primary weapon id.
                            if (Settings.Instance.itemSettings.Items[weaponId].data.slot == SlotType.PrimaryWeapon)
                            {
                                PacketTemplates.SendBotHitPacket(gameNetwork, victimInstance, shooterId, damage, shooterPiercing, owner.avatarController.Equipment.PeekItem(EquipmentSlotType.PrimaryWeapon), buffApplied);
                            }
                            else
                            {
                                // Scale damage to bot damage
                                float allyRatio = alivePlayersCount / (float)Settings.Instance.totalPlayerCount;
                                // Other bot damage shrinks as more players remain alive:
                                // alivePlayersCount / totalPlayerCount is the ratio, and the scale
                                // runs from 1 at zero to 0.2 at all. With 10 of 50 alive the ratio
                                // is 0.2, the scale 0.84, and 100 damage is sent as 84 with 0
                                // piercing.
                                float scale = Mathf.Lerp(1f, 0.2f, allyRatio);
                                float damageFinal = scale * damage;
                                PacketTemplates.SendBotHitPacket(gameNetwork, victimInstance, shooterId, (int)damageFinal, 0, weaponId, buffApplied);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reports a vehicle hit only while the local avatar exists.
        /// </summary>
        void SendVehicleHit(int shooterId, int vehicleId, int damage, Vector3 vehiclePosition)
        {
            if (AvatarManager.LocalAvatar != null)
            {
                IOutgoingPacket packet = gameNetwork.CreatePacket(PacketKind.VehicleHit, PacketDeliveryIntent.UnreliableSequenced);
                packet.WriteInt(shooterId);
                // The vehicle id goes in the upper bits (shifted by 16, the value of the constant)
                // and the damage in the low 16 bits, so damage must stay below 65536 to keep the
                // fields apart.
                packet.WriteInt(vehicleId << LatencyBufferSize | damage);
                PacketTemplates.WriteWorldPosition(packet, vehiclePosition, MapOffset);

                packet.Send();
            }
        }

        /// <summary>
        /// Collisions are reported only by the client whose local avatar is driving the vehicle, so
        /// one impact is sent once.
        /// </summary>
        void SendVehicleCollision(int vehicleId, float magnitude)
        {
            Vehicle.Vehicle vehicle = VehicleManager.GetVehicle(vehicleId);
            if (AvatarManager.LocalAvatar != null && vehicle != null && vehicle.DriverId == AvatarManager.LocalAvatar.id)
            {
                PacketTemplates.SendVehicleCollisionPacket(gameNetwork, vehicleId, magnitude);
            }
        }

        /// <returns> Angle from 0 to 65535.</returns>
        int Get16BitAngle(Vector3 direction)
        {
            // Maps the yaw of a direction onto 0–65535. Facing +x gives yaw 90, which becomes 90 /
            // 360 × 65535 = 16383.75, truncated to 16383.
            return (int)(Mathf.Repeat(Quaternion.LookRotation(direction, Vector3.up).eulerAngles.y, 360) / 360f * 65535);
        }

        /// <param name="angle"> In the range of 0 to 65535.</param>
        Vector3 GetDirectionFrom16BitAngle(int angle)
        {
            // Inverse of Get16BitAngle: 16383 becomes about 89.99 degrees, and the heading is
            // rebuilt as a flat vector on the horizontal plane.
            return Quaternion.Euler(0, (angle / 65535f) * 360f, 0) * Vector3.forward;
        }

        #endregion

        internal override void Update()
        {
            // The connection counts as busy when no Sync reply has arrived for over two seconds;
            // with three Sync requests each second this means several replies in a row were
            // missed.
            IsBusy = Mathf.Abs(Time.time - lastSyncPacketReceiveTime) > 2f;
            // Until the Init reply arrives, an Init request is repeated once a second; nothing
            // else in Update runs before the match is ready, connected and not flagged
            // disconnected.
            if (!IsReady && Time.unscaledTime >= nextInitTime)
            {
                SendInitRequest();
                nextInitTime = Time.unscaledTime + 1;
            }

            if (!IsReady || gameNetwork.GameNetworkStatus != GameNetworkStatus.Connected || IsDisconnected)
            {
                return;
            }

            if (Time.unscaledTime >= nextClockTime)
            {
                SendSyncRequest();
                nextClockTime = Time.unscaledTime + 0.5f;
            }

            if (Time.unscaledTime >= nextSecurePacketTime)
            {
                // Walks the secure queue in place: an entry that still has rounds left is resent
                // and the index moves on, while the last round does a final Send and removes the
                // entry without moving the index.
                for (int i = 0; i < securePackets.Count;)
                {
                    var packet = securePackets[i];
                    if (--packet.sendCount > 0)
                    {
                        packet.packet.SendWithoutDispose();
                        ++i;
                    }
                    else
                    {
                        packet.packet.Send();
                        securePackets.RemoveAt(i);
                    }
                }
                nextSecurePacketTime = Time.unscaledTime + 0.15f;
            }

            // Prediction and vehicle sync run before the base update, so networked positions are
            // in place before the rest of the frame's game logic.
            playerNetworkPredictionManager.Update();
            vehicleNetworkSyncManager.Update();

            base.Update();

            // Every 0.05 seconds, about 20 times a second, sends the local avatar state. A dead or
            // missing avatar sends only the time and a zero control state, which receivers reject
            // through the presence bit.
            if (Time.unscaledTime >= nextPacketTime)
            {
                AvatarController lac = AvatarManager.LocalAvatar;
                var isAvatarPresent = lac != null && lac.CurrentState != AvatarController.State.Dead;
                int controlState = 0;
                if (isAvatarPresent)
                {
                    Buttons hiddenButtons = lac.Buttons;
                    // The primary-fire bit is cleared unless the weapon is ready, so remote copies
                    // do not show firing during a switch.
                    if (lac.CurWeaponState != AvatarController.WeaponState.Ready) hiddenButtons &= ~Buttons.PrimaryPressed;
                    // Packs state into bits 0–3, hidden buttons from bit 4, protection scaled to
                    // 0–255 from bit 7, the presence flag at bit 15 and the sprint flag at bit 16;
                    // OnAvatarState reads state, buttons, presence and sprint from these
                    // positions.
                    controlState |= (byte)lac.CurrentState;
                    controlState |= ((int)hiddenButtons << 4);
                    controlState |= Mathf.RoundToInt(lac.Protection * 255) << 7;
                    controlState |= (isAvatarPresent ? 1 : 0) << 15;
                    controlState |= (lac.IsSprint ? 1 : 0) << 16;
                }

                IOutgoingPacket packet = gameNetwork.CreatePacket(PacketKind.AvatarState, PacketDeliveryIntent.Reliable);
                packet.WriteFloat(GameTime);
                packet.WriteInt(controlState);

                if (isAvatarPresent)
                {
                    int passivs = 0;
                    // Each passive skill id + 1 takes one byte, so an empty slot stays 0 and up to
                    // four skills fit in the int.
                    for (int i = 0, j = lac.passiveSkills.Count; i < j; i++)
                    {
                        var id = (lac.passiveSkills[i] + 1) << (i * 8);
                        passivs |= id;
                    }
                    packet.WriteInt(passivs);
                    packet.WriteInt(lac.Equipment.itemHash);
                    if (lac.CurrentState == AvatarController.State.Foot || lac.CurrentState == AvatarController.State.Knee)
                    {
                        PacketTemplates.WriteWorldPosition(packet, lac.character.transform.position, MapOffset);
                        packet.WriteVector3(lac.NetworkVelocity);
                        packet.WriteInt(Get16BitAngle(lac.WishDirection));

                        // Foot and Knee packets end with an extra int: the count of attack
                        // consumables used, with bit 16 set while the avatar is not hidden.
                        var effectSend = lac.attackConumablesUsed;
                        if (!lac.Hidden)
                        {
                            effectSend = effectSend | (1 << 16);
                        }
                        packet.WriteInt(effectSend);
                    }
                    else if (lac.CurrentState == AvatarController.State.InVehicle)
                    {
                        // Vehicle id in the low 8 bits and seat from bit 8; only seat 1, the
                        // driver, adds the vehicle's transform, velocity and controls.
                        int vehicleFlags = (lac.VehicleId);
                        vehicleFlags |= (lac.VehicleSeatId) << 8;
                        packet.WriteInt(vehicleFlags);

                        if (lac.VehicleSeatId == 1)
                        {
                            Vehicle.Vehicle vehicle = VehicleManager.GetVehicle(lac.VehicleId);
                            PacketTemplates.WriteWorldPosition(packet, vehicle.gameObject.transform.position, MapOffset);
                            packet.WriteVector3(vehicle.rigidBody.rotation.eulerAngles);
                            packet.WriteVector3(vehicle.rigidBody.velocity);
                            packet.WriteInt(vehicle.controls.SaveToInt());
                        }
                    }
                    else if (lac.CurrentState == AvatarController.State.UsingConsumable)
                    {
                        PacketTemplates.WriteWorldPosition(packet, lac.character.transform.position, MapOffset);
                        packet.WriteVector3(lac.Velocity);
                        packet.WriteInt(Get16BitAngle(lac.WishDirection));

                        packet.WriteInt(lac.chosenConsumable);
                        packet.WriteFloat(lac.consumableUseEndTime);

                        packet.WriteInt(lac.consumableUsageIndex);
                    }
                    else if (lac.CurrentState == AvatarController.State.Gush)
                    {
                        PacketTemplates.WriteWorldPosition(packet, lac.character.transform.position, MapOffset);
                        packet.WriteVector3(lac.Velocity);
                        packet.WriteInt(Get16BitAngle(lac.WishDirection));

                        packet.WriteInt(lac.consumableInApply);
                        packet.WriteFloat(lac.consumableApplyEndTime);
                    }
                    else if (lac.CurrentState == AvatarController.State.Stunned || lac.CurrentState == AvatarController.State.Parachute)
                    {
                        PacketTemplates.WriteWorldPosition(packet, lac.character.transform.position, MapOffset);
                        packet.WriteInt(Get16BitAngle(lac.WishDirection));
                    }
                    else if (lac.CurrentState == AvatarController.State.Dash || lac.CurrentState == AvatarController.State.Roll)
                    {
                        PacketTemplates.WriteWorldPosition(packet, lac.DashEndPosition, MapOffset);
                        packet.WriteInt(Get16BitAngle(lac.WishDirection));
                    }
                    else if (lac.CurrentState == AvatarController.State.Finishing)
                    {
                        WriteFinishingState(packet, lac);
                    }
                    // Pending mines, grenades, damage and medkit use, plus the simulated bots'
                    // states, are only sent while the local avatar is alive.
                    SendConsumables();
                    SendBotsState();
                }
                // The bot death log is sent even when the local avatar is gone, so bot kills keep
                // reaching the server.
                SendBotDeathLog();
                packet.Send();
                nextPacketTime = Time.unscaledTime + 0.05f;
            }
            AvatarController localAvatar = AvatarManager.LocalAvatar;

            if (localAvatar != null)
            {
                // Copies the distance traveled so analytics has it before its update below.
                analyticsSender.distanceTraveled = localAvatar.DistanceTraveled;
            }

            analyticsSender.Update(GameTime, LocalClient);
        }

        /// <summary>
        /// Sends the state of each bot this peer simulates, but only to the peers listed as near
        /// that bot; bots nobody is near are not sent. The layout matches OnBotState's reads.
        /// </summary>
        void SendBotsState()
        {

            if (IsReady == false) return;
            if (IsDisconnected) return;

            AvatarController lac = AvatarManager.LocalAvatar;
            var isAvatarPresent = lac != null && lac.CurrentState != AvatarController.State.Dead;
            if (!isAvatarPresent) return;

            for (int i = 0; i < BotManager.bots.Count; ++i)
            {
                BotManager.BotController bot = BotManager.bots[i];
                if (bot.nearAvatars.Count != 0)
                {
                    AvatarController avatarController = bot.avatarController;

                    var isAvatarAlive = avatarController != null && avatarController.CurrentState != AvatarController.State.Dead;

                    int controlState = 0;
                    if (isAvatarAlive)
                    {
                        bool playAnimation = avatarController.Buttons != 0;
                        playAnimation &= avatarController.CurWeaponState == AvatarController.WeaponState.Ready;


                        // Health from bit 16, state from bit 12, buttons from bit 10 only when the
                        // bot is pressing something with a ready weapon, and character type from
                        // bit 8.
                        controlState |= avatarController.Health << 16;
                        controlState |= ((int)avatarController.CurrentState << 12);
                        controlState |= ((playAnimation ? (int)avatarController.Buttons << 10 : 0));
                        controlState |= ((int)avatarController.CharacterType << 8);

                       

                    }

                    IOutgoingPacket packet = gameNetwork.CreatePacket(PacketKind.BotState, PacketDeliveryIntent.UnreliableSequenced, bot.nearAvatars.ToArray());
                    packet.WriteFloat(GameTime);
                    packet.WriteInt(controlState);
                    packet.WriteInt(avatarController.id);
                    if (isAvatarAlive)
                    {
                        packet.WriteInt(avatarController.Equipment.itemHash);

                        // First buff block: one int per buff entry with the remaining ticks, or 0
                        // when inactive; receivers read one entry per local buff slot.
                        for (int j = 0; j < avatarController.buffs.Count; j++)
                        {
                            BuffInfo buff = avatarController.buffs[j];
                            if (buff.isActive)
                            {
                                packet.WriteInt(buff.remainingTicks);
                            }
                            else
                            {
                                packet.WriteInt(0);
                            }
                        }

                        if (avatarController.CurrentState == AvatarController.State.Foot || avatarController.CurrentState == AvatarController.State.Knee)
                        {
                            PacketTemplates.WriteWorldPosition(packet, avatarController.character.transform.position, MapOffset);
                            packet.WriteVector3(avatarController.Velocity);
                            packet.WriteInt(Get16BitAngle(avatarController.WishDirection));
                        }
                        else if (avatarController.CurrentState == AvatarController.State.InVehicle)
                        {
                            Debug.LogError("Why the hell is he in the truck?");
                        }
                        else if (avatarController.CurrentState == AvatarController.State.UsingConsumable)
                        {
                            PacketTemplates.WriteWorldPosition(packet, avatarController.character.transform.position, MapOffset);
                            packet.WriteVector3(avatarController.Velocity);
                            packet.WriteInt(Get16BitAngle(avatarController.WishDirection));

                            packet.WriteInt(avatarController.chosenConsumable);
                            packet.WriteFloat(avatarController.consumableUseEndTime);

                            packet.WriteInt(avatarController.consumableUsageIndex);
                        }
                        else if (avatarController.CurrentState == AvatarController.State.Gush)
                        {
                            PacketTemplates.WriteWorldPosition(packet, avatarController.character.transform.position, MapOffset);
                            packet.WriteVector3(avatarController.Velocity);
                            packet.WriteInt(Get16BitAngle(avatarController.WishDirection));

                            packet.WriteInt(avatarController.consumableInApply);
                            packet.WriteFloat(avatarController.consumableApplyEndTime);
                        }
                        else if (avatarController.CurrentState == AvatarController.State.Stunned || avatarController.CurrentState == AvatarController.State.Parachute)
                        {
                            PacketTemplates.WriteWorldPosition(packet, avatarController.character.transform.position, MapOffset);
                            packet.WriteInt(Get16BitAngle(avatarController.WishDirection));
                        }
                        else if (avatarController.CurrentState == AvatarController.State.Dash || avatarController.CurrentState == AvatarController.State.Roll)
                        {
                            PacketTemplates.WriteWorldPosition(packet, avatarController.DashEndPosition, MapOffset);
                            packet.WriteInt(Get16BitAngle(avatarController.WishDirection));
                        }
                        else if (avatarController.CurrentState == AvatarController.State.Finishing)
                        {
                            WriteFinishingState(packet, avatarController);
                        }
                        // Second buff block: buff type in the high 16 bits and ticks in the low
                        // 16; inactive buffs send only the type, which gives zero ticks.
                        for (int j = 0; j < avatarController.buffs.Count; j++)
                        {
                            BuffInfo buff = avatarController.buffs[j];
                            if (buff.isActive)
                            {
                                packet.WriteInt(((int)(byte)buff.buffType << 16) | buff.remainingTicks);
                            }
                            else
                            {
                                packet.WriteInt((int)(byte)buff.buffType << 16);
                            }
                        }
                    }
                    packet.Send();
                }
            }
        }

        /// <summary>
        /// Late updates of the base game run only while the connection reports Connected.
        /// </summary>
        internal override void LateUpdate()
        {
            if (gameNetwork.GameNetworkStatus != GameNetworkStatus.Connected)
            {
                return;
            }
            base.LateUpdate();
        }
        
        #region Send events
        /// <summary>
        /// The local send time is echoed back by the server, and OnSync turns it into a round-trip
        /// estimate.
        /// </summary>
        void SendSyncRequest()
        {
            IOutgoingPacket packet = gameNetwork.CreatePacket(PacketKind.Sync, PacketDeliveryIntent.Unreliable);
            packet.WriteFloat(Time.timeSinceLevelLoad);
            packet.Send();
        }

        void SendInitRequest()
        {
            IOutgoingPacket packet = gameNetwork.CreatePacket(PacketKind.Init, PacketDeliveryIntent.Unreliable);
            packet.Send();
        }
        
        /// <summary>
        /// Last consumable use index already reported; a medkit packet goes out only when the
        /// consumables manager's index is higher.
        /// </summary>
        int consumeIndex;

        /// <summary>
        /// Drains each pending queue filled by local gameplay: mines, mine explosions, grenades,
        /// grenade interruptions and grenade or mine damage. Every queue is cleared right after
        /// sending, so each item goes out once, as a secure packet or a hit.
        /// </summary>
        void SendConsumables()
        {
            for (int i = 0; i < mineManager.pendingMines.Count; i++)
            {
                MineManager.Mine mine = mineManager.pendingMines[i];
                IOutgoingPacket packet = gameNetwork.CreatePacket(PacketKind.Mine, PacketDeliveryIntent.Reliable);
                packet.WriteInt(mine.id);
                packet.WriteFloat(mine.startTime);
                packet.WriteVector3(mine.transform.localPosition);
                // Mines are the one case where the packet number is written after the payload.
                packet.WriteInt(serverPacketNumber++);
                SendSecurePacket(packet, 2);
            }
            mineManager.pendingMines.Clear();

            for (int i = 0; i < mineManager.pendingMineExplosion.Count; i++)
            {
                IOutgoingPacket packet = gameNetwork.CreatePacket(PacketKind.MineExplosion, PacketDeliveryIntent.Reliable);
                packet.WriteInt(mineManager.pendingMineExplosion[i].mineId);
                packet.WriteFloat(mineManager.pendingMineExplosion[i].explosionTime);
                SendSecurePacket(packet, 2);
            }
            mineManager.pendingMineExplosion.Clear();
            
            for (int i = 0; i < grenadeManager.pendingProjectiles.Count; i++)
            {
                GrenadeManager.Projectile throwable = grenadeManager.pendingProjectiles[i];
                IOutgoingPacket packet = gameNetwork.CreatePacket(PacketKind.Grenade, PacketDeliveryIntent.Reliable);
                packet.WriteInt(throwable.id);
                packet.WriteFloat(throwable.startTime);
                // The trajectory is packed into two Vector4s, which OnProjectile unpacks in the
                // same order.
                packet.WriteVector4(new Vector4(
                    throwable.trajectory.startPosition.x,
                    throwable.trajectory.startPosition.y,
                    throwable.trajectory.startPosition.z,
                    throwable.trajectory.distance
                ));
                packet.WriteVector4(new Vector4(
                    throwable.trajectory.direction.x,
                    throwable.trajectory.direction.z,
                    throwable.trajectory.a,
                    throwable.trajectory.b
                ));
                SendSecurePacket(packet, 2);
            }
            grenadeManager.pendingProjectiles.Clear();

            for (int i = 0; i < grenadeManager.pendingInterruption.Count; i++)
            {
                IOutgoingPacket packet = gameNetwork.CreatePacket(PacketKind.GrenadeInterruption, PacketDeliveryIntent.Reliable);
                packet.WriteInt(grenadeManager.pendingInterruption[i].projectileId);
                packet.WriteVector3(grenadeManager.pendingInterruption[i].position);
                SendSecurePacket(packet, 2);
            }
            grenadeManager.pendingInterruption.Clear();

            for (int i = 0; i < grenadeManager.pendingDamage.Count; i++)
            {
                GrenadeManager.PendingDamage hit = grenadeManager.pendingDamage[i];
                SendPlayerHit(hit.culprit, hit.victimAvatar, hit.itemId, hit.damage, hit.buff);
            }
            grenadeManager.pendingDamage.Clear();

            for (int i = 0; i < mineManager.pendingDamage.Count; i++)
            {
                MineManager.PendingDamage hit = mineManager.pendingDamage[i];
                SendPlayerHit(hit.culpritPeer, hit.victimPeer, hit.weaponId, hit.damage, hit.buffApplied);
            }
            mineManager.pendingDamage.Clear();

            // A medkit heal is reported only when a consumable is pending, a new use index has
            // appeared and the consume timer is under 0.2 seconds.
            if (
                AvatarManager.LocalAvatar != null
                && AvatarManager.LocalAvatar.pendingConsumable >= 0
                && consumeIndex < consumablesManger.consumeIndex
                && consumablesManger.consumeTimer < 0.2f
            ) {
                consumeIndex = consumablesManger.consumeIndex;
                // The pending consumable keeps the item id in its upper 16 bits.
                var consumable = ((ConsumableItemData)Settings.Instance.itemSettings.Items[AvatarManager.LocalAvatar.pendingConsumable >> 16].data);
                ConsumableEffect effectType = consumable.effect;
                if (effectType == ConsumableEffect.Healing)
                {
                    int sendHeal = (int)consumable.EffectHealth;
                    
                    if(AvatarManager.LocalAvatar != null)
                    {

                        // RelativeTakenHealBonus is a percentage of the base heal: 50 base heal
                        // with a 20 bonus adds 50 × 0.2 = 10, sending 60. The clamp only keeps the
                        // result from going below zero.
                        float calculatedBonus = AvatarManager.LocalAvatar.attributes.GetCalculatedValue(AttributeType.RelativeTakenHealBonus)*0.01f*sendHeal;
                        sendHeal += (int)(calculatedBonus);
                        sendHeal = Mathf.Clamp(sendHeal, 0, sendHeal);
                    }

                    IOutgoingPacket packet = gameNetwork.CreatePacket(PacketKind.Medkit, PacketDeliveryIntent.UnreliableSequenced);
                    packet.WriteInt(serverPacketNumber++);
                    packet.WriteInt(sendHeal);
                    SendSecurePacket(packet, 2);
                }
            }
        }

        /// <summary>
        /// Sends the bot kills recorded after the last position the server acknowledged. Nothing is
        /// sent before the first acknowledgement arrives in ClientState. With acknowledgement 3 and
        /// packet id 5 it sends entries 3 and 4, each as killer id then victim id.
        /// </summary>
        void SendBotDeathLog()
        {
            if (IsReady == false) return;
            if (IsDisconnected) return;

            if (lastAcknowledgedBotDeathLog >= 0 && BotManager.BotPacketId > lastAcknowledgedBotDeathLog)
            {
                IOutgoingPacket packet = gameNetwork.CreatePacket(PacketKind.BotDeathLog, PacketDeliveryIntent.UnreliableSequenced);
                packet.WriteInt(BotManager.BotPacketId);
                for (int i = lastAcknowledgedBotDeathLog; i < BotManager.BotPacketId; i++)
                {
                    packet.WriteInt(BotManager.botDeathLog[i].killerId);
                    packet.WriteInt(BotManager.botDeathLog[i].victimId);
                }
                packet.Send();
            }
        }

        /// <summary>
        /// Applies the hit through the base game first, then reports it; nothing happens before the
        /// match is ready or after a disconnect.
        /// </summary>
        internal override void RequestHitPlayer(int shooterId, int victimInstance, int weaponId, int damage, bool buffApplied)
        {
            if (IsReady == false || IsDisconnected) return;

            base.RequestHitPlayer(shooterId, victimInstance, weaponId, damage, buffApplied);

            SendPlayerHit(shooterId, victimInstance, weaponId, damage, buffApplied);
        }
        
        internal override int RequestItemPickup(int instanceId)
        {
            // A negative item id from the base pickup means nothing was picked up, and nothing is
            // sent.
            int itemId = base.RequestItemPickup(instanceId);
            if (itemId >= 0)
            {
                IOutgoingPacket packet = gameNetwork.CreatePacket(PacketKind.LootState, PacketDeliveryIntent.Reliable);
                packet.WriteInt(0);
                // Instance id in the high 16 bits and item id in the low 16, with a 0 flags word
                // in front, which OnLootState reads as a pickup.
                packet.WriteInt(instanceId << 16 | itemId);
                packet.WriteInt(serverPacketNumber++);
                SendSecurePacket(packet, 2);

                analyticsSender.AddPickedUpLoot(itemId);
                var itemData =  Settings.Instance.itemSettings.Items[itemId].data;
                if (itemData.slot == SlotType.Consumables)
                {
                    analyticsSender.AddPickedUpConsumable();
                }
                else if (itemData.slot == SlotType.PrimaryWeapon)
                {
                    analyticsSender.AddPickedUpWeapon();
                }
            }
            return itemId;
        }

        internal override void RequestGiveArmor(int armor)
        {
            IOutgoingPacket packet = gameNetwork.CreatePacket(PacketKind.GiveArmor, PacketDeliveryIntent.UnreliableSequenced);
            packet.WriteInt(armor);
            packet.WriteInt(serverPacketNumber++);
            SendSecurePacket(packet, 2);
        }

        internal override void RequestItemDrop(int itemId, Vector3 position, bool applyParabolicTrajectory = false)
        {
            if (itemId < 0)
            {
                return;
            }

            // Each client gets its own block of 500 instance ids: client 3 with offset 7 makes
            // 1507. This keeps ids from different clients apart while each client drops fewer than
            // 500 items.
            int instanceId = LocalClientId * 500 + LootManager.instanceOffset++;
            LootManager.SetItem(instanceId, itemId, position);

            if (applyParabolicTrajectory)
            {
                LootManager.ApplyParabolicTrajectory(instanceId);
            }

            IOutgoingPacket packet = gameNetwork.CreatePacket(PacketKind.LootState, PacketDeliveryIntent.Reliable);
            // Bit 16 marks a placement so the flags word is never 0; bit 0 asks receivers to play
            // the arc.
            packet.WriteInt((1 << 16) | (applyParabolicTrajectory ? 0x1 : 0x0));
            packet.WriteInt(instanceId << 16 | itemId);
            packet.WriteVector3(position);

            SendSecurePacket(packet, 2);
        }

        internal override int RequestChestDrop(Rarity rarity, Vector3 position, int weapon1, int weapon2)
        {
            int mapLootId = base.RequestChestDrop(rarity, position, weapon1, weapon2);

            // A negative map loot id means the base refused the drop, and it is returned without
            // sending.
            if (mapLootId < 0)
            {
                return mapLootId;
            }
            
            // Weapons are shifted by one so -1 (no weapon) travels as 0; OnChestDrop subtracts one
            // again.
            weapon1++;
            weapon2++;

            IOutgoingPacket packet = gameNetwork.CreatePacket(PacketKind.ChestDrop, PacketDeliveryIntent.UnreliableSequenced, true);
            // Map loot id from bit 8 and rarity in the low byte, as OnChestDrop reads them.
            packet.WriteInt(mapLootId << 8  | (int)rarity);
            packet.WriteVector3(position);
            packet.WriteInt((weapon1 << 16 | weapon2));
            SendSecurePacket(packet, 2);
   
            return mapLootId;
        }

        internal override void RequestAirdropOpen(int id)
        {
            IOutgoingPacket packet = gameNetwork.CreatePacket(PacketKind.AirdropOpen, PacketDeliveryIntent.UnreliableSequenced, true);
            packet.WriteInt(id);
            SendSecurePacket(packet, 2);
        }

        internal override void RequestChestOpen(int id)
        {
            IOutgoingPacket packet = gameNetwork.CreatePacket(PacketKind.ChestOpen, PacketDeliveryIntent.UnreliableSequenced, true);
            packet.WriteInt(id);
            SendSecurePacket(packet, 2);
        }
        #endregion
        
        internal override void RequestApplyBuff(int itemId)
        {
            IOutgoingPacket packet = gameNetwork.CreatePacket(PacketKind.ApplyBuff, PacketDeliveryIntent.UnreliableSequenced);
            packet.WriteInt(serverPacketNumber++);
            packet.WriteInt(itemId);
            SendSecurePacket(packet, 2);
        }

        /// <summary>
        /// Reports damage to a mine with the TurretHit packet kind, and counts it as inflicted
        /// damage when the local avatar fired.
        /// </summary>
        internal override void RequestMineHit(int mineId, int shooterId, int damage)
        {
            IOutgoingPacket packet = gameNetwork.CreatePacket(PacketKind.TurretHit, PacketDeliveryIntent.UnreliableSequenced, false);
            packet.WriteInt(mineId);
            packet.WriteInt(shooterId);
            packet.WriteInt(damage);

            SendSecurePacket(packet, 2);

            if (shooterId == AvatarManager.LocalAvatarId)
            {
                analyticsSender.AddInflictedDamage(damage);
            }
        }

        /// <summary>
        /// Routes a hit on a bot. The target must be a known bot, and a bot in a finishing move
        /// only takes the finishing hit (-6). Bots simulated by this peer are hit directly;
        /// otherwise the hit goes only to the owning peer, which applies it in OnRemoteBotHit.
        /// </summary>
        internal override void RequestHitBot(int victimId, int shooterId, int weaponId, int damage, int piercing, bool buffApplied)
        {
            if (IsReady == false || IsDisconnected) return;

            if (
                !(AvatarManager.GetAvatar(victimId) is AvatarController avatar)
                || !avatar.IsBot 
                || (avatar.CurrentState == AvatarController.State.Finishing && weaponId != -6)
            ) {
                return;
            }

            if (shooterId == AvatarManager.LocalAvatarId)
            {
                analyticsSender.AddInflictedDamage(damage);
                analyticsSender.SetLastHitWeaponId(victimId, weaponId);
            }

            if (avatar.peerId == AvatarManager.LocalAvatarId)
            {
                BotManager.HitBot(shooterId, avatar, weaponId, damage, buffApplied, false);
                return;
            }

            int packed1 = 0;
            // Piercing from bit 16, damage in bits 1–15 and the buff flag in bit 0; damage above
            // 32767 would spill into the piercing field.
            packed1 |= piercing << 16;
            packed1 |= damage << 1;
            packed1 |= buffApplied ? 1 : 0;

            IOutgoingPacket packet = gameNetwork.CreatePacket(PacketKind.RemoteBotHit, PacketDeliveryIntent.UnreliableSequenced, new[] { avatar.peerId });
            packet.WriteInt(packed1);
            packet.WriteInt(weaponId);
            packet.WriteInt(shooterId);
            packet.WriteInt(victimId);

            SendSecurePacket(packet, 2);
            // The local shooter marks the bot for its own death tracking after sending.
            if(shooterId == AvatarManager.LocalAvatarId) 
                AvatarManager.LocalAvatar?.DeathMark(avatar.id, weaponId);
        }

        internal void RequestTestBot(BotTest botTest)
        {
        }

        internal override void SendAnalyticsUseConsumable(ConsumableItemData consumable)
        {
            analyticsSender.SendUseConsumable(consumable);
        }

        internal override void SendAnalyticsExitMatch()
        {
            analyticsSender.SetMatchFinished(alivePlayersCount + 1, LocalClient.kills, GameTime, AnalyticsSender.MatchFinishReason.ExitMenu);
        }


        /// <summary>
        /// Sends a finishing blow. A bot victim is first dealt enough damage to drop it from full
        /// knee-state health past the death threshold, and a bot killer gets the adrenaline buff.
        /// The packet carries the killer id in the high half and the victim id in the low half.
        /// </summary>
        internal override void RequestFinishingHit(int killerId, int victimId)
        {
            AvatarController victim = AvatarManager.GetAvatar(victimId);

            if (victim == null)
            {
                return;
            }
            
            if (victim.IsBot)
            {
                // With a death health of -50 and a knee maximum of 100, the finishing damage is 50
                // + 100 = 150.
                int finishingDamage = Mathf.Abs(Settings.Instance.kneeStateSettings.deathHealth) + Settings.Instance.kneeStateSettings.kneeStateMaxHealth;
                RequestHitBot(victimId, killerId, -6, finishingDamage, 1 , false);
            }
            AvatarController killer = AvatarManager.GetAvatar(killerId);
            if (killer != null && killer.IsBot)
            {
                float adrenalineBuffTime = Settings.Instance.kneeStateSettings.adrenalineBuffTime;
                float adrenalineBuffValue = Settings.Instance.kneeStateSettings.adrenalineBuffAmount;
                killer.AddBuff(
                    BuffType.FinishingAdrenaline,
                    (int)adrenalineBuffTime,
                    1,
                    adrenalineBuffValue,
                    adrenalineBuffValue
                );
            }

            IOutgoingPacket packet = gameNetwork.CreatePacket(PacketKind.FinishingHit, PacketDeliveryIntent.UnreliableSequenced);

            int packed = 0;
            packed |= (killerId << 16);
            packed |= victimId;

            packet.WriteInt(packed);
            SendSecurePacket(packet, 2);
        }

        /// <summary>
        /// Reads the finishing data written by WriteFinishingState; nothing happens unless bit 0 is
        /// set. The high 16 bits hold the writing avatar's own id and bits 1–15 the id of the enemy
        /// it can finish; here they are read into victimPeer and killerPeer respectively.
        /// </summary>
        void ProcessFinishingStatePacket(IIncomingPacket packet)
        {
            int packedData = packet.ReadInt();

            if (Convert.ToBoolean(packedData & 0x1))
            {
                int victimPeer = packedData >> 16 & 0xFFFF;
                int killerPeer = packedData >> 1 & 0x7FFF;

                AvatarController victim = AvatarManager.GetAvatar(victimPeer);
                AvatarController killer = AvatarManager.GetAvatar(killerPeer);

                if (victim == null || killer == null)
                    return;

                // Competing finishing moves are settled by id: if the avatar is already finishing
                // someone with a lower id than the new one, both current participants are
                // cancelled; otherwise the new one is ignored.
                if (killer.CurrentState == AvatarController.State.Finishing)
                {
                    if (killer.FinishingOpponentId < victimPeer)
                    {
                        AvatarController otherOpponent = AvatarManager.GetAvatar(killer.FinishingOpponentId);
                        otherOpponent?.CancelFinishing();
                        killer.CancelFinishing();
                    }
                    else
                    {
                        return;
                    }
                }

                // No finishing starts for an avatar already finishing, or when either side is
                // dead.
                if (
                    victim.CurrentState == AvatarController.State.Finishing
                    || victim.CurrentState == AvatarController.State.Dead
                    || killer.CurrentState == AvatarController.State.Dead
                )
                {
                    return;
                }

                victim.FinishingKiller(killer);
            }
        }

        void WriteFinishingState(IOutgoingPacket packet, AvatarController avatar)
        {
            // Finishing data is written only when there is an enemy to finish and the avatar is
            // not in the knee-state buff; otherwise the packet carries 0.
            bool finishOpponent = avatar.CanFinishEnemy != null && !avatar.HasKneeStateBuff;

            int packed = 0;
            packed |= finishOpponent == true ? 1 : 0;

            if (finishOpponent)
            {
                packed |= avatar.id << 16;
                packed |= avatar.CanFinishEnemy.id << 1;
            }

            packet.WriteInt(packed);
        }
        
        /// <summary>
        /// Passes the match result and rating data from the network to the match finished screen
        /// when the server sends them.
        /// </summary>
        void SetMatchResult()
        {
            HUD.matchFinishedScreen.SetMatchResultInfo(gameNetwork.MatchResultInfo, gameNetwork.PlayerRatingInfo, gameNetwork.IsRatingAccessed);
        }

        /// <summary>
        /// The remaining overrides forward knee, standup, knife and zone events, plus disconnect
        /// timing, to the analytics sender unchanged.
        /// </summary>
        internal override void LocalPlayerKnee()
        {
            analyticsSender.AddLocalPlayerKnee();
        }

        internal override void LocalPlayerStandup()
        {
            analyticsSender.LocalPlayerStandup();
        }

        internal override void BotKneeByLocalPlayer(int weaponId)
        {
            analyticsSender.AddBotKneeByLocalPlayer(weaponId);
        }
        internal void AddDisconnectTime(float time)
        {
            analyticsSender.AddDisconnectTime(time);
        }

        internal void DisconnectWindowStateChange(bool isOpen, int windowIndex, float totalTime)
        {
            analyticsSender.DisconnectWindowStateChange(isOpen, windowIndex, totalTime);
        }

        internal override void KnifeButtonPressed()
        {
            analyticsSender.KnifeButtonPressed();
        }

        internal override void ZoneCrossed(int index)
        {
            analyticsSender.ZoneCrossed(index);
        }
    }
}
