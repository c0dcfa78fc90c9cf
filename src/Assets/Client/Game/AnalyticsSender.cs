/*
 * Turns gameplay callbacks for the local player into analytics events sent through the game
 * network. Some callbacks send an event at once. Others only bump counters, which Update reports
 * in three game-state events every fifteen seconds of game time and the match-finished events
 * report at the end. Kill reporting pairs AddKill with SetLastHitWeaponId through a per-victim
 * dictionary, so either call may come first. Match-finish reporting likewise waits for both
 * SetMatchFinished and SetKillerWeaponId, unless the match ended by exit or by winning.
 */
using System;
using System.Collections.Generic;
using Client.Analytics;
using Client.Game.Items;
using Client.MonoBehaviours;
using Client.Network.Game;
using Client.Network.Lobby;
using UnityEngine;

namespace Client.Game
{
    class AnalyticsSender
    {
        private MultiplayerGameManager multiplayerGameManager;
        private ILobbyNetwork lobbyNetwork;
        private IGameNetwork gameNetwork;

        /// <summary>
        /// Seconds of game time between game-state reports. It is also the divisor that turns game
        /// time into the interval index sent as gameTime in some events.
        /// </summary>
        private const float sendInterval = 15;
        /// <summary>
        /// Starts at one interval, so the first report fires once game time passes 15; Update shows
        /// how it advances.
        /// </summary>
        private float nextSendTime = sendInterval;

        /// <summary>
        /// Sentinels stored in killedByLocalPlayer when a kill is reported before its weapon. Both
        /// are below -1, so AddKill's known-weapon check never accepts them, while killerFellHeight
        /// is the one negative id it does accept.
        /// </summary>
        private const int killerBot = -100;
        private const int killerPlayer = -200;
        private const int killerFellHeight = -6;

        private float takenDamage;
        private float inflictedDamage;
        /// <summary>
        /// Damage since the last game-state report; Update zeroes it after each report, unlike
        /// inflictedDamage, which covers the whole match.
        /// </summary>
        private float lastInflictedDamage;
        private float pickedUpItems;
        private float restoredHealth;
        private float pickedUpWeapons;
        private float pickedUpConsumables;
        private float disconnectTime;
        private int localPlayerKnee;
        private int localPlayerStandup;
        private int botKneeByLocalPlayer;

        /// <summary>
        /// Only read in this class, so its value comes from callers outside it.
        /// </summary>
        public float distanceTraveled;

        /// <summary>
        /// Stays -1 until SetMatchFinished runs; SetKillerWeaponId checks it to tell whether the
        /// match result is already known.
        /// </summary>
        private int place = -1;
        private int kills;
        private int playerKills = 0;
        /// <summary>
        /// Stays -1 until SetKillerWeaponId runs; SetMatchFinished waits for it unless the match
        /// ended by exit or a win.
        /// </summary>
        private int killerWeaponId = -1;
        /// <summary>
        /// Maps a victim id to either the weapon id of the last hit or a killerBot/killerPlayer
        /// sentinel left by a kill; the entry is removed once its kill is sent.
        /// </summary>
        private Dictionary<int, int> killedByLocalPlayer = new Dictionary<int, int>();
        private float gameTime;
        private MatchFinishReason finishReason;
        /// <summary>
        /// Keeps MapOpen to at most one send per instance.
        /// </summary>
        private bool mapOpenSent;

        public enum MatchFinishReason
        {
            Top1,
            DeathByBot,
            DeathByPlayer,
            DeathByZone,
            DeathBySuicide,
            DeathByAirdrop,
            FellFromHeight,
            DeathByVehicle,
            DeathByVehicleExplosion,
            ExitMenu
        }

        public AnalyticsSender(MultiplayerGameManager multiplayerGameManager,
            ILobbyNetwork lobbyNetwork,
            IGameNetwork gameNetwork)
        {
            this.multiplayerGameManager = multiplayerGameManager;
            this.lobbyNetwork = lobbyNetwork;
            this.gameNetwork = gameNetwork;
        }

        public void KnifeButtonPressed()
        {
            var data = new AnalyticsData("KnifeButtonToggle")
                .AddParam("playedMatchCount", lobbyNetwork.PlayedMatchCount);
            gameNetwork.SendAnalyticsEvent(data);
        }

        public void ZoneCrossed(int index)
        {
            var data = new AnalyticsData("ZoneCrossed")
                .AddParam("playedMatchCount", lobbyNetwork.PlayedMatchCount)
                .AddParam("gameTime", gameTime)
                .AddParam("zoneIndex", index);
            gameNetwork.SendAnalyticsEvent(data);
        }

        public void AddPickedUpLoot(int itemId)
        {
            pickedUpItems++;
            var lootItemName = GetItemName(itemId);
            var data = new AnalyticsData("PlayersLooted")
                .AddParam("playedMatchCount", lobbyNetwork.PlayedMatchCount)
                .AddParam("item", lootItemName);
            gameNetwork.SendAnalyticsEvent(data);
        }

        public void AddPickedUpWeapon()
        {
            pickedUpWeapons++;
        }

        public void AddPickedUpConsumable()
        {
            pickedUpConsumables++;
        }

        public void AddInflictedDamage(float damage)
        {
            inflictedDamage += damage;
            lastInflictedDamage += damage;
        }

        public void AddRestoredDamage(float amount)
        {
            restoredHealth += amount;
        }

        public void AddTakenDamage(float damage)
        {
            takenDamage += damage;
        }

        public void AddLocalPlayerKnee()
        {
            localPlayerKnee++;
        }
        
        public void LocalPlayerStandup()
        {
            localPlayerStandup++;
        }

        public void AddDisconnectTime(float time)
        {
            disconnectTime += time;
        }

        public void DisconnectWindowStateChange(bool isOpen, int windowIndex, float totalTime)
        {
            if (isOpen)
            {
                var data = new AnalyticsData("DisconnectWindowShow")
                    .AddParam("playedMatchCount", lobbyNetwork.PlayedMatchCount)
                    .AddParam("windowIndex", windowIndex);
                gameNetwork.SendAnalyticsEvent(data);
            }
            else
            {
                var data = new AnalyticsData("DisconnectWindowHide")
                    .AddParam("playedMatchCount", lobbyNetwork.PlayedMatchCount)
                    .AddParam("windowIndex", windowIndex)
                    .AddParam("disconnectDuration", totalTime);
                gameNetwork.SendAnalyticsEvent(data);
            }
        }

        public void AddBotKneeByLocalPlayer(int weaponId)
        {
            botKneeByLocalPlayer++;
            // Here gameTime is the interval index, not seconds: at 47 s of game time it is
            // (int)(47 / 15) = 3.
            var data = new AnalyticsData("BotKneeByLocalPlayer")
                .AddParam("playedMatchCount", lobbyNetwork.PlayedMatchCount)
                .AddParam("gameTime", (int)(gameTime / sendInterval))
                .AddParam("sessionNum", lobbyNetwork.SessionNum)
                .AddParam("isBot", true)
                .AddParam("weaponId", weaponId);
            gameNetwork.SendAnalyticsEvent(data);
        }

        /// <summary>
        /// Sends the kill at once if the last hit's weapon is already stored; for example,
        /// SetLastHitWeaponId(7, 12) followed by AddKill(7, false) sends a player kill with weapon
        /// 12. Otherwise it stores killerBot or killerPlayer so the next SetLastHitWeaponId for
        /// that victim can send it, replacing any stored negative id other than killerFellHeight.
        /// </summary>
        public void AddKill(int victimId, bool isBot)
        {
            if (killedByLocalPlayer.TryGetValue(victimId, out var weaponId) &&
                (weaponId > -1 || weaponId == killerFellHeight))
            {
                SendPlayerKill(weaponId, isBot);
                killedByLocalPlayer.Remove(victimId);
                return;
            }

            weaponId = isBot ? killerBot : killerPlayer;
            killedByLocalPlayer[victimId] = weaponId;
        }

        /// <summary>
        /// Counterpart of AddKill: if a kill sentinel is waiting, it sends the kill with this
        /// weapon and takes bot or player from the sentinel. For example, AddKill(7, true) then
        /// SetLastHitWeaponId(7, 12) sends a bot kill with weapon 12. Otherwise the latest hit
        /// replaces any earlier weapon for that victim.
        /// </summary>
        public void SetLastHitWeaponId(int victimId, int weaponId)
        {
            if (killedByLocalPlayer.TryGetValue(victimId, out var currentWeaponId))
            {
                if (currentWeaponId == killerBot ||
                    currentWeaponId == killerPlayer)
                {
                    SendPlayerKill(weaponId, currentWeaponId == killerBot);
                    killedByLocalPlayer.Remove(victimId);
                    return;
                }
            }

            killedByLocalPlayer[victimId] = weaponId;
        }

        public void SendUseConsumable(ConsumableItemData consumable)
        {
            var data = new AnalyticsData(consumable.Skill ? "PlayersUseSkill" : "PlayersUseLoot")
                .AddParam("playedMatchCount", lobbyNetwork.PlayedMatchCount)
                .AddParam("name", consumable.name);
            gameNetwork.SendAnalyticsEvent(data);
        }

        public void Update(float gameTime, PlayerInfo localClient)
        {
            this.gameTime = gameTime;

            // Polls the HUD map every call; the first call that finds it enabled sends MapOpen.
            if (!mapOpenSent && multiplayerGameManager.HUD.map.Enabled)
            {
                mapOpenSent = true;
                var data = new AnalyticsData("MapOpen")
                    .AddParam("playedMatchCount", lobbyNetwork.PlayedMatchCount)
                    .AddParam("gameTime", gameTime);
                gameNetwork.SendAnalyticsEvent(data);
            }

            // Both early returns below leave nextSendTime unchanged, so the report is tried again
            // on the next call.
            if (gameTime > nextSendTime)
            {
                if (gameNetwork == null)
                {
                    Debug.LogWarning("gameNetwork == null!");
                    return;
                }

                if (localClient == null)
                {
                    Debug.LogWarning("localClient == null");
                    return;
                }

                // Advances by one interval rather than from the current time, so reports stay on
                // multiples of 15. If game time jumps past several intervals, each later call
                // sends another report until nextSendTime catches up. Example: at 16 s it sends
                // and moves to 30.
                nextSendTime += sendInterval;
                var data = new AnalyticsData("PlayersGameState")
                    .AddParam("playedMatchCount", lobbyNetwork.PlayedMatchCount)
                    .AddParam("kills", localClient.kills)
                    .AddParam("characterType", localClient.characterType)
                    .AddParam("gameTime", (int) (gameTime / sendInterval))
                    .AddParam("inflictedDamage", inflictedDamage)
                    .AddParam("distanceTraveled", distanceTraveled)
                    .AddParam("pickedUpWeapons", pickedUpWeapons)
                    .AddParam("pickedUpConsumables", pickedUpConsumables);
                gameNetwork.SendAnalyticsEvent(data);

                data = new AnalyticsData("PlayersGameState2")
                    .AddParam("playedMatchCount", lobbyNetwork.PlayedMatchCount)
                    .AddParam("pickedUpItems", pickedUpItems)
                    .AddParam("localPlayerKnee", localPlayerKnee)
                    .AddParam("botKneeByLocalPlayer", botKneeByLocalPlayer)
                    .AddParam("disconnectTime", disconnectTime)
                    .AddParam("fps", multiplayerGameManager.AverageFpsInLast15Sec)
                    .AddParam("ping", (int)(multiplayerGameManager.Latency * 1000))
                    .AddParam("lastInflictedDamage", lastInflictedDamage);
                gameNetwork.SendAnalyticsEvent(data);
                
                var avatarController = multiplayerGameManager.AvatarManager.LocalAvatar;
                data = new AnalyticsData("PlayersGameState3")
                    .AddParam("localPlayerStandup", localPlayerStandup);
                // With no local avatar, health and armor are sent as -1.
                if (avatarController == null)
                {
                    data.AddParam("health", -1);
                    data.AddParam("armor", -1);
                }
                else
                {
                    data.AddParam("health", avatarController.Health);
                    data.AddParam("armor", avatarController.Armor);
                }
                gameNetwork.SendAnalyticsEvent(data);
                
                // Reset only after all three events are sent, so each report's lastInflictedDamage
                // covers one interval.
                lastInflictedDamage = 0;
            }
        }

        /// <summary>
        /// Sends the match result if SetMatchFinished already ran; otherwise SetMatchFinished sends
        /// it later using this id.
        /// </summary>
        public void SetKillerWeaponId(int id)
        {
            killerWeaponId = id;
            if (place != -1)
                SendMatchFinished();
        }

        public void SetMatchFinished(int place, int killsCount, float gameTime, MatchFinishReason reason)
        {
            this.place = place;
            kills = killsCount;
            this.gameTime = gameTime;
            finishReason = reason;

            // A death waits for SetKillerWeaponId so killedBy can name the weapon. Exit and win
            // are sent at once with killerWeaponId as it stands.
            if (killerWeaponId != -1 || reason == MatchFinishReason.ExitMenu ||
                reason == MatchFinishReason.Top1)
            {
                SendMatchFinished();
            }
        }

        private void SendMatchFinished()
        {
            var killedBy = GetItemName(killerWeaponId);
            var data = new AnalyticsData("MatchFinished")
                .AddParam("playedMatchCount", lobbyNetwork.PlayedMatchCount)
                .AddParam("kills", kills)
                .AddParam("playerKills", playerKills)
                .AddParam("gameTime", gameTime)
                .AddParam("gameEnd", finishReason.ToString())
                .AddParam("killedBy", killedBy)
                .AddParam("place", place);
            gameNetwork.SendAnalyticsEvent(data);

            data = new AnalyticsData("MatchFinished2")
                .AddParam("playedMatchCount", lobbyNetwork.PlayedMatchCount)
                .AddParam("inflictedDamage", inflictedDamage)
                .AddParam("takenDamage", takenDamage)
                .AddParam("restoredDamage", restoredHealth)
                .AddParam("distanceTraveled", distanceTraveled)
                .AddParam("disconnectTime", disconnectTime);
            gameNetwork.SendAnalyticsEvent(data);

            // Per-user counters: killNum always; winNum for place 1, or deathNum otherwise, with
            // both skipped on ExitMenu. topEnd is added when place equals the total player count,
            // that is, last place.
            var userData = new Dictionary<string, object>();
            userData.Add("killNum", kills);

            if (finishReason != MatchFinishReason.ExitMenu)
            {
                if (place == 1)
                {
                    userData.Add("winNum", 1);
                }
                else
                {
                    userData.Add("deathNum", 1);
                }
            }

            if (place == Settings.Instance.totalPlayerCount)
            {
                userData.Add("topEnd", 1);
            }
            
            gameNetwork.IncAnalyticsUserData(userData);
        }

        /// <summary>
        /// Only non-bot kills add to playerKills, which MatchFinished reports.
        /// </summary>
        private void SendPlayerKill(int weaponId, bool isBot)
        {
            var killType = isBot ? "botKill" : "playerKill";
            var weapon = GetItemName(weaponId);

            var data = new AnalyticsData("PlayersKill")
                .AddParam("playedMatchCount", lobbyNetwork.PlayedMatchCount)
                .AddParam("killType", killType)
                .AddParam("weapon", weapon);
            gameNetwork.SendAnalyticsEvent(data);

            if (!isBot)
                playerKills++;
        }

        /// <summary>
        /// Resolves an id to a readable name. It tries an item from the item settings first, then a
        /// DamageSource member with the same integer value, and otherwise returns the number as
        /// text, so negative killer ids still get a label.
        /// </summary>
        private string GetItemName(int itemId)
        {
            var items = Settings.Instance.itemSettings.Items;
            var item = Settings.Instance.itemSettings.GetItem(itemId);
            // Implicit bool test, false when no item comes back for the id.
            if (item)
                return item.name;

            foreach (var enumValue in Enum.GetValues(typeof(DamageSource)))
            {
                if ((int)enumValue == itemId)
                {
                    return enumValue.ToString();
                }
            }

            return itemId.ToString();
        }
    }
}
