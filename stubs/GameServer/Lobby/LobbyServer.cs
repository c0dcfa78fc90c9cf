// Stand-in for the game's lobby server: JSON lines over TLS on 127.0.0.1, as LobbyNetwork (the game's lobby client) speaks them,
// with a self-signed certificate for the address it listens on, made at its start (Certificate: the game is given it to trust).
// A request is {"id":n,"type":"...","data":{...}}; the answer has the same id and type, "error" (null when done) and "data";
// messages of the server's own (Profile, MatchFound, MatchResult) have id 0. Profiles, sessions, matches, the weekly event and
// the analytics events are kept in memory. Google receipts are always refused; VK tokens only come from the VK sign-in stand-in.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Client.Game;
using Client.Lobby;
using Client.Lobby.CharCustomization;
using Client.Network;
using Client.Network.Lobby;
using Client.Network.Responses.Lobby;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace GameServer
{
    public sealed class LobbyServer : IMatchDirectory
    {
        public const string TutorialMatchType = "TutorialMatch";

        public sealed class Options
        {
            /// <summary>A match starts when this many players wait for it...</summary>
            public int MatchSize = 10;
            /// <summary>...or when the first of them has waited this long.</summary>
            public TimeSpan MatchWait = TimeSpan.FromSeconds(3);
            /// <summary>The length of a weekly event, the running one's too.</summary>
            public TimeSpan WeeklyEventLength = TimeSpan.FromDays(7);
            public string[] Newsfeed = new string[0];
        }

        public sealed class AnalyticsRecord
        {
            public DateTime time;
            public string profileId;
            public string name;
            public Dictionary<string, object> parameters;
        }

        private sealed class Connection
        {
            public TcpClient Client;
            public StreamWriter Writer;
            public PlayerProfile Profile;
            public string Session;
        }

        private sealed class Seeker
        {
            public Connection Connection;
            public string MatchType;
            public DateTime Since;
        }

        private sealed class WeeklyEvent
        {
            public int Id;
            public DateTime Start;
            public readonly Dictionary<string, float> Scores = new Dictionary<string, float>();
        }

        private sealed class Answer
        {
            public object Data;
            public string Error;
            public bool ProfileChanged;
        }

        private sealed class LoginData : LoginResponse
        {
            public string authToken;
            public string profileId;
        }

        private readonly object gate = new object();
        private TcpListener listener;
        private readonly IPEndPoint realtimeEndPoint;
        private readonly Options options;
        private readonly Dictionary<string, PlayerProfile> profiles = new Dictionary<string, PlayerProfile>();
        private readonly Dictionary<string, string> sessions = new Dictionary<string, string>();
        private readonly List<Connection> connections = new List<Connection>();
        private readonly List<Seeker> seekers = new List<Seeker>();
        private readonly Dictionary<string, MatchRecord> matches = new Dictionary<string, MatchRecord>();
        private readonly HashSet<string> reportedResults = new HashSet<string>();
        private readonly List<AnalyticsRecord> analytics = new List<AnalyticsRecord>();
        private WeeklyEvent weeklyEvent;
        private int guestCount;
        private volatile bool stopped;
        private Thread acceptThread;
        private Timer matchTimer;

        public LobbyServer(IPEndPoint endPoint, IPEndPoint realtimeEndPoint, Options options = null)
        {
            listener = new TcpListener(endPoint);
            using (var key = ECDsa.Create(ECCurve.NamedCurves.nistP256))
            {
                var request = new CertificateRequest("CN=" + endPoint.Address, key, HashAlgorithmName.SHA256);
                var names = new SubjectAlternativeNameBuilder();
                names.AddIpAddress(endPoint.Address);
                request.CertificateExtensions.Add(names.Build());
                Certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
            }
            this.realtimeEndPoint = realtimeEndPoint;
            this.options = options ?? new Options();
            weeklyEvent = new WeeklyEvent { Id = 1, Start = DateTime.UtcNow };
        }

        /// <summary>The certificate the server shows, with its private key.</summary>
        public X509Certificate2 Certificate { get; }

        public IPEndPoint EndPoint
        {
            get { return (IPEndPoint)listener.LocalEndpoint; }
        }

        /// <summary>The analytics events received so far, oldest first.</summary>
        public List<AnalyticsRecord> AnalyticsEvents
        {
            get
            {
                lock (gate)
                {
                    return analytics.ToList();
                }
            }
        }

        public void Start()
        {
            listener.Start();
            acceptThread = new Thread(Accept) { IsBackground = true, Name = "Lobby accept" };
            acceptThread.Start();
            matchTimer = new Timer(_ =>
            {
                lock (gate)
                {
                    FormMatches();
                }
            }, null, 100, 100);
        }

        public void Stop()
        {
            stopped = true;
            matchTimer?.Dispose();
            listener.Stop();
            lock (gate)
            {
                foreach (var connection in connections.ToArray())
                    connection.Client.Close();
            }
        }

        /// <summary>The server going down: every client's connection drops and new ones are refused until GoOnline; profiles and sessions are kept.</summary>
        public void GoOffline()
        {
            var endPoint = EndPoint;
            listener.Stop();
            listener = new TcpListener(endPoint);
            lock (gate)
            {
                foreach (var connection in connections.ToArray())
                    connection.Client.Close();
            }
        }

        /// <summary>The server back on the same port.</summary>
        public void GoOnline()
        {
            listener.Start();
            acceptThread = new Thread(Accept) { IsBackground = true, Name = "Lobby accept" };
            acceptThread.Start();
        }

        #region Connections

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
                client.NoDelay = true;
                var connection = new Connection { Client = client };
                lock (gate)
                {
                    connections.Add(connection);
                }
                new Thread(() => Serve(connection)) { IsBackground = true, Name = "Lobby connection" }.Start();
            }
        }

        private void Serve(Connection connection)
        {
            try
            {
                var stream = new SslStream(connection.Client.GetStream());
                stream.AuthenticateAsServer(Certificate);
                connection.Writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
                var reader = new StreamReader(stream, new UTF8Encoding(false));
                string line;
                while ((line = reader.ReadLine()) != null)
                    Handle(connection, line);
            }
            catch (Exception)
            {
                // the client went away
            }
            lock (gate)
            {
                connections.Remove(connection);
                seekers.RemoveAll(s => s.Connection == connection);
            }
            connection.Client.Close();
        }

        private static void Send(Connection connection, int id, string type, string error, object data)
        {
            var message = new JObject
            {
                ["id"] = id,
                ["type"] = type,
                ["error"] = error,
                ["data"] = data == null ? JValue.CreateNull() : JToken.Parse(JsonUtility.ToJson(data))
            };
            lock (connection)
            {
                try
                {
                    connection.Writer.WriteLine(message.ToString(Newtonsoft.Json.Formatting.None));
                }
                catch (Exception)
                {
                    connection.Client.Close();
                }
            }
        }

        private void Push(PlayerProfile profile, string type, object data)
        {
            foreach (var connection in connections.Where(c => c.Profile == profile))
                Send(connection, 0, type, null, data);
        }

        private void PushProfile(PlayerProfile profile)
        {
            foreach (var connection in connections.Where(c => c.Profile == profile))
                Send(connection, 0, "Profile", null, Snapshot(profile));
        }

        private void Handle(Connection connection, string line)
        {
            int id = 0;
            string type = null;
            Answer answer;
            lock (gate)
            {
                try
                {
                    var request = JObject.Parse(line);
                    id = (int?)request["id"] ?? 0;
                    type = (string)request["type"];
                    var data = request["data"] as JObject ?? new JObject();
                    RollWeeklyEvent();
                    answer = Dispatch(connection, type, data);
                }
                catch (Exception e)
                {
                    answer = Fail("Bad request: " + e.Message);
                }
                if (answer.ProfileChanged && connection.Profile != null)
                    PushProfile(connection.Profile);
                Send(connection, id, type, answer.Error, answer.Data);
            }
        }

        private static Answer Done(object data = null, bool profileChanged = false)
        {
            return new Answer { Data = data, ProfileChanged = profileChanged };
        }

        private static Answer Fail(string error, object data = null)
        {
            return new Answer { Error = error, Data = data };
        }

        /// <summary>A game response: its error is the answer's error.</summary>
        private static Answer Respond(LobbyResponse response, bool profileChanged = true)
        {
            return new Answer { Data = response, Error = response.error, ProfileChanged = !response.HasError && profileChanged };
        }

        /// <summary>A change of the profile that no game response stands for: done, or refused with the error.</summary>
        private static Answer Change(string error)
        {
            return new Answer { Error = error, ProfileChanged = error == null };
        }

        private static Answer Respond<T>(string error) where T : LobbyResponse, new()
        {
            return Respond(new T { error = error });
        }

        #endregion

        #region Requests

        private static string Text(JObject data, string key)
        {
            return (string)data[key];
        }

        private static int Number(JObject data, string key)
        {
            return (int?)data[key] ?? 0;
        }

        private static bool Flag(JObject data, string key)
        {
            return (bool?)data[key] ?? false;
        }

        private static T Enum<T>(JObject data, string key) where T : struct
        {
            return (T)System.Enum.Parse(typeof(T), Text(data, key));
        }

        private Answer Dispatch(Connection connection, string type, JObject data)
        {
            switch (type)
            {
                case "LoginGuest":
                    return Bind(connection, NewProfile("Guest" + ++guestCount), true);
                case "Login":
                {
                    var profile = profiles.Values.FirstOrDefault(p => p.Login == Text(data, "name") && p.Password == Text(data, "password"));
                    return profile == null ? Respond<LoginResponse>("Wrong name or password") : Bind(connection, profile, true);
                }
                case "LoginVk":
                {
                    var vkId = VkId(Text(data, "token"));
                    if (vkId == null)
                        return Respond<LoginResponse>("The VK token was refused");
                    var profile = profiles.Values.FirstOrDefault(p => p.VkId == vkId);
                    if (profile == null)
                    {
                        profile = NewProfile("vk" + vkId);
                        profile.LinkVk(vkId);
                    }
                    return Bind(connection, profile, true);
                }
                case "Resume":
                {
                    string profileId;
                    var token = Text(data, "authToken");
                    if (token == null || !sessions.TryGetValue(token, out profileId))
                        return Respond<LoginResponse>("The session has expired");
                    connection.Session = token;
                    return Bind(connection, profiles[profileId], false);
                }
                case "Logout":
                    if (connection.Session != null)
                        sessions.Remove(connection.Session);
                    seekers.RemoveAll(s => s.Connection == connection);
                    connection.Session = null;
                    connection.Profile = null;
                    return Done();
                case "AnalyticsEvent":
                    analytics.Add(new AnalyticsRecord
                    {
                        time = DateTime.UtcNow,
                        profileId = connection.Profile?.Id,
                        name = Text(data, "name"),
                        parameters = (data["params"] as JObject)?.ToObject<Dictionary<string, object>>() ?? new Dictionary<string, object>()
                    });
                    return Done();
            }

            var player = connection.Profile;
            if (player == null)
                return Fail("Not signed in");
            switch (type)
            {
                case "GetProfile":
                    return Done(Snapshot(player));
                case "GetWeeklyEvent":
                    return Done(null, true);
                case "SetAnalyticsUserData":
                case "IncAnalyticsUserData":
                    foreach (var pair in data["data"] as JObject ?? new JObject())
                    {
                        object value = ((JValue)pair.Value).Value;
                        object old;
                        if (type == "IncAnalyticsUserData" && player.AnalyticsUserData.TryGetValue(pair.Key, out old))
                            value = Convert.ToDouble(old) + Convert.ToDouble(value);
                        player.AnalyticsUserData[pair.Key] = value;
                    }
                    return Done();
                case "StartMatchMaking":
                    seekers.RemoveAll(s => s.Connection == connection || s.Connection.Profile == player);
                    seekers.Add(new Seeker { Connection = connection, MatchType = Text(data, "matchType"), Since = DateTime.UtcNow });
                    FormMatches();
                    return Done();
                case "CancelMatchMaking":
                    return seekers.RemoveAll(s => s.Connection == connection) > 0 ? Done() : Fail("Not searching for a match");
                case "LinkVkAccount":
                    return LinkVk(player, Text(data, "token"), Enum<LinkAccountMode>(data, "mode"));
                case "PlayerStats":
                    return Respond(new PlayerStatsResponse(), false);
                case "WeeklyEventSignUp":
                    return Respond<WeeklyEventSignUpResponse>(SignUp(player));
                case "GetWeeklyEventReward":
                    return Respond<GetWeeklyEventRewardResponse>(TakeWeeklyReward(player));
                case "SelectCharacterType":
                    return Respond<SelectCharacterTypeResponse>(player.SelectCharacter(Enum<CharacterType>(data, "characterType")));
                case "OpenCharacter":
                    return Change(player.OpenCharacter(Enum<CharacterType>(data, "characterType"), Flag(data, "buyCards")));
                case "OpenChest":
                    return Respond(player.OpenChest(Number(data, "slot"), Flag(data, "forcibly")));
                case "UpgradeSkill":
                    return Respond<SkillResponse>(player.UpgradeSkill(Text(data, "skill")));
                case "SetSkillSlot":
                    return Respond<SkillResponse>(player.SetSkillSlot(Text(data, "skill"), Number(data, "slot")));
                case "SkillPurchase":
                    return Respond<SkillResponse>(player.PurchaseSkill(Text(data, "skill"), Number(data, "slot")));
                case "GetVirtualGoods":
                    return Done(Text(data, "category") == "Chest" ? Catalog.ShopChests : new VirtualGood[0]);
                case "BuyVirtualGood":
                    return Respond(player.BuyShopGood(Text(data, "code")));
                case "BuyCharCustomizationItem":
                {
                    var code = Text(data, "code");
                    var error = player.BuyGood(code);
                    return Respond(error != null
                        ? new BuyVirtualGoodResponse { error = error }
                        : new BuyVirtualGoodResponse
                        {
                            rewardInfo = new RewardInfo
                            {
                                reason = code, currencies = new RewardInfo.VirtualGood[0],
                                VGoods = new[] { new RewardInfo.VirtualGood { name = code, quantity = 1 } }
                            }
                        });
                }
                case "BuyGameSparksVirtualGood":
                    return Change(player.BuyGood(Text(data, "code")));
                case "SetCharCustomizationItem":
                    return Change(player.SetCustomizationItem(
                        Enum<CharacterType>(data, "characterType"), Enum<ItemType>(data, "itemType"), Text(data, "item")));
                case "GetLevelUpReward":
                    return Change(player.TakeLevelReward(Number(data, "level")));
                case "ReceiveGoogleProduct":
                    return Respond<ReceiveGoogleProductResponse>("The Google receipt was refused: no purchase is paid here");
                default:
                    return Fail("Unknown request " + type);
            }
        }

        private PlayerProfile NewProfile(string displayName)
        {
            var id = Guid.NewGuid().ToString("N").Substring(0, 16);
            var profile = new PlayerProfile(id)
            {
                DisplayName = displayName,
                Login = "player-" + id,
                Password = Guid.NewGuid().ToString("N")
            };
            profiles.Add(id, profile);
            return profile;
        }

        private Answer Bind(Connection connection, PlayerProfile profile, bool newSession)
        {
            seekers.RemoveAll(s => s.Connection == connection);
            if (newSession)
            {
                if (connection.Session != null)
                    sessions.Remove(connection.Session);
                connection.Session = Guid.NewGuid().ToString("N");
                sessions[connection.Session] = profile.Id;
                profile.SessionNum++;
            }
            connection.Profile = profile;
            if (profile.PendingMatchResult != null)
            {
                Send(connection, 0, "MatchResult", null, profile.PendingMatchResult);
                profile.PendingMatchResult = null;
            }
            return Respond(new LoginData { authToken = connection.Session, profileId = profile.Id }, false);
        }

        private static string VkId(string token)
        {
            return token != null && token.StartsWith(VkApi.TokenPrefix) && token.Length > VkApi.TokenPrefix.Length
                ? token.Substring(VkApi.TokenPrefix.Length)
                : null;
        }

        private Answer LinkVk(PlayerProfile player, string token, LinkAccountMode mode)
        {
            var vkId = VkId(token);
            if (vkId == null)
                return Respond<LinkAccountResponse>("The VK token was refused");
            var other = profiles.Values.FirstOrDefault(p => p.VkId == vkId);
            if (other == player)
                return Respond(new LinkAccountResponse { result = LinkAccountResponse.Result.AlreadyLinkedToCurrentAccount, existsAccountName = player.DisplayName }, false);
            if (other != null && mode == LinkAccountMode.UseOther)
            {
                return Respond(new LinkAccountResponse
                {
                    result = LinkAccountResponse.Result.ReturnedOtherAccount, existsAccountName = other.DisplayName,
                    login = other.Login, password = other.Password
                }, false);
            }
            if (other != null && mode == LinkAccountMode.DontReplaceOther)
                return Respond(new LinkAccountResponse { result = LinkAccountResponse.Result.LinkedToOtherAccount, existsAccountName = other.DisplayName }, false);
            if (other != null)
                other.UnlinkVk();
            player.LinkVk(vkId);
            player.DisplayName = "vk" + vkId;
            return Respond(new LinkAccountResponse { result = LinkAccountResponse.Result.LinkedToCurrentAccount, existsAccountName = player.DisplayName });
        }

        #endregion

        #region Profile on the wire

        private ProfileData Snapshot(PlayerProfile profile)
        {
            var skills = profile.Skills.Values.ToArray();
            return new ProfileData
            {
                id = profile.Id,
                displayName = profile.DisplayName,
                gold = profile.Gold,
                silver = profile.Silver,
                curCharacterType = profile.CurCharacterType,
                linkedAccounts = profile.LinkedAccounts.ToArray(),
                levelInfo = profile.LevelInfo,
                levels = Catalog.Levels,
                ratingSystemInfo = RatingOf(profile),
                chestSlots = profile.Chests.Slots,
                charactersInfo = profile.Characters,
                customizationInfo = new CustomizationInfo
                {
                    data = new _CharCustomizationInfo
                    {
                        characters = profile.Customization.Select(items => new _CharCustomizationElements { items = items }).ToArray()
                    }
                },
                virtualGoods = Catalog.Goods.Select(g => profile.Goods.GetVirtualGoodInfo(g.name)).ToArray(),
                skillCodes = skills.Select(s => s.Code).ToArray(),
                skillCounts = skills.Select(s => s.count).ToArray(),
                skillCosts = skills.Select(s => s.cost).ToArray(),
                activeSkills = profile.ActiveSkills.GetSkills().Select(s => s?.Code).ToArray(),
                passiveSkills = profile.PassiveSkills.GetSkills().Select(s => s?.Code).ToArray(),
                skillUpgradeInfo = Catalog.SkillUpgrades,
                curWeeklyEventInfo = weeklyEvent.Scores.ContainsKey(profile.Id) ? WeeklyEventOf(weeklyEvent, profile) : new WeeklyEventInfo(),
                lastWeeklyEventInfo = profile.LastWeeklyEvent,
                playedMatchCount = profile.PlayedMatchCount,
                sessionNum = profile.SessionNum,
                newsfeed = options.Newsfeed
            };
        }

        private RatingSystemInfo RatingOf(PlayerProfile profile)
        {
            var rating = profile.Rating.Clone();
            rating.rankParticipants = new RankParticipants[Catalog.Ranks.Length];
            for (int rank = 0; rank < Catalog.Ranks.Length; rank++)
            {
                var inRank = profiles.Values.Where(p => p.Rating.GetUserRatingDetails().currentRankNum == rank)
                    .OrderByDescending(p => p.Rating.score).Take(10).ToArray();
                rating.rankParticipants[rank] = new RankParticipants
                {
                    participants = inRank.Select((p, i) => new LeaderboardParticipant
                    {
                        rank = i + 1, score = (int)p.Rating.score, displayName = p.DisplayName, id = p.Id, isLocalPlayer = p == profile
                    }).ToArray()
                };
            }
            return rating;
        }

        #endregion

        #region Weekly event

        private WeeklyEventInfo WeeklyEventOf(WeeklyEvent weekly, PlayerProfile profile)
        {
            var standings = weekly.Scores.OrderByDescending(s => s.Value).ToArray();
            return new WeeklyEventInfo
            {
                id = weekly.Id,
                endTime = (weekly.Start + options.WeeklyEventLength - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds,
                leaderboardNames = Catalog.WeeklyLeaderboards,
                leaderboardWeights = Catalog.WeeklyWeights,
                participants = standings.Select((s, i) => new LeaderboardParticipant
                {
                    rank = i + 1, score = (int)s.Value, displayName = profiles[s.Key].DisplayName, id = s.Key, isLocalPlayer = s.Key == profile.Id
                }).ToArray(),
                participantsGlobalScore = standings.Select(s => (int)profiles[s.Key].Rating.score).ToArray(),
                totalPlayers = standings.Length,
                rewardsInfo = Catalog.WeeklyRewards
            };
        }

        private static int PlaceOf(WeeklyEventInfo info, string profileId)
        {
            return info.participants.First(p => p.id == profileId).rank;
        }

        private void RollWeeklyEvent()
        {
            if (DateTime.UtcNow < weeklyEvent.Start + options.WeeklyEventLength)
                return;
            foreach (var profileId in weeklyEvent.Scores.Keys)
            {
                var profile = profiles[profileId];
                var info = WeeklyEventOf(weeklyEvent, profile);
                info.reward = Catalog.WeeklyRewards.Any(r => r.placeRequirement >= PlaceOf(info, profileId));
                profile.LastWeeklyEvent = info;
            }
            var ended = weeklyEvent;
            weeklyEvent = new WeeklyEvent { Id = ended.Id + 1, Start = DateTime.UtcNow };
            foreach (var profileId in ended.Scores.Keys)
                PushProfile(profiles[profileId]);
        }

        private string SignUp(PlayerProfile player)
        {
            if (player.Possession(WeeklyEventInfo.accessItemName) <= 0)
                return "The weekly event is not open to this player";
            if (weeklyEvent.Scores.ContainsKey(player.Id))
                return "Signed up already";
            weeklyEvent.Scores[player.Id] = 0;
            return null;
        }

        private string TakeWeeklyReward(PlayerProfile player)
        {
            var last = player.LastWeeklyEvent;
            if (last.id == 0 || !last.reward)
                return "No weekly event reward";
            var place = PlaceOf(last, player.Id);
            var reward = Catalog.WeeklyRewards.Where(r => r.placeRequirement >= place).OrderBy(r => r.placeRequirement).First();
            player.Apply(reward.reward);
            foreach (var chest in reward.chests)
                player.Apply(chest.reward);
            last.reward = false;
            player.LastWeeklyEvent = last;
            return null;
        }

        #endregion

        #region Matchmaking and results

        private void FormMatches()
        {
            foreach (var group in seekers.GroupBy(s => s.MatchType).ToArray())
            {
                var waiting = group.OrderBy(s => s.Since).ToList();
                while (waiting.Count >= options.MatchSize || waiting.Count > 0 && DateTime.UtcNow - waiting[0].Since >= options.MatchWait)
                {
                    var players = waiting.Take(options.MatchSize).ToList();
                    waiting.RemoveRange(0, players.Count);
                    StartMatch(group.Key, players);
                }
            }
        }

        private void StartMatch(string matchType, List<Seeker> players)
        {
            var match = new MatchRecord { MatchId = Guid.NewGuid().ToString("N"), MatchType = matchType };
            match.ProfileIds.AddRange(players.Select(p => p.Connection.Profile.Id));
            matches.Add(match.MatchId, match);
            foreach (var seeker in players)
            {
                seekers.Remove(seeker);
                Send(seeker.Connection, 0, "MatchFound", null, new MatchInfo
                {
                    matchId = match.MatchId,
                    isTutorial = matchType == TutorialMatchType,
                    host = realtimeEndPoint.Address.ToString(),
                    port = realtimeEndPoint.Port,
                    playerId = seeker.Connection.Profile.Id
                });
            }
            Console.WriteLine("Lobby: match " + match.MatchId + " (" + matchType + ") for " + string.Join(", ", players.Select(p => p.Connection.Profile.DisplayName)));
        }

        public MatchRecord FindMatch(string matchId)
        {
            lock (gate)
            {
                MatchRecord match;
                return matchId != null && matches.TryGetValue(matchId, out match) ? match : null;
            }
        }

        public PlayerProfile FindProfile(string profileId)
        {
            lock (gate)
            {
                PlayerProfile profile;
                return profileId != null && profiles.TryGetValue(profileId, out profile) ? profile : null;
            }
        }

        public string DisplayName(string profileId)
        {
            lock (gate)
            {
                PlayerProfile profile;
                return profileId != null && profiles.TryGetValue(profileId, out profile) ? profile.DisplayName : null;
            }
        }

        /// <summary>
        /// Applies a player's result of a match (place, killsCount, damage, lifeTime as the realtime part saw them) to the profile:
        /// experience, rating, the played-match count, the weekly event score and a chest into a free slot. The result is completed
        /// in place (experienceInfo, receivedExp, receivedRating, chest, haveNoEmptySlots) and sent to the player's lobby client
        /// after the updated profile, which the menu's result view reads.
        /// </summary>
        public void ReportResult(string matchId, string profileId, MatchResultInfo result)
        {
            lock (gate)
            {
                MatchRecord match;
                PlayerProfile profile;
                if (!matches.TryGetValue(matchId, out match) || !match.ProfileIds.Contains(profileId) ||
                    !profiles.TryGetValue(profileId, out profile) || !reportedResults.Add(matchId + "/" + profileId))
                    return;

                RollWeeklyEvent();
                profile.PlayedMatchCount++;
                var experience = new List<ExpRewardInfo> { new ExpRewardInfo { reason = "match", expCount = 20 } };
                if (result.killsCount > 0)
                    experience.Add(new ExpRewardInfo { reason = "kills", expCount = 10 * result.killsCount });
                if (result.place > 0 && result.place <= 5)
                    experience.Add(new ExpRewardInfo { reason = "place", expCount = 60 - 10 * (result.place - 1) });
                result.experienceInfo = new ExperienceRewardsInfo { rewards = experience.ToArray() };
                result.receivedExp = experience.Sum(e => e.expCount);
                profile.AddExperience(result.receivedExp);
                result.receivedRating = match.MatchType == TutorialMatchType ? 0 : profile.AddRating(result.place);

                var chest = Catalog.ChestFor(result.place);
                result.haveNoEmptySlots = !profile.AddChest(chest);
                result.chest = result.haveNoEmptySlots ? new ChestInfo() : chest;

                if (weeklyEvent.Scores.ContainsKey(profileId))
                    weeklyEvent.Scores[profileId] += Catalog.WeeklyWeights[0] * result.killsCount + (result.place == 1 ? Catalog.WeeklyWeights[1] : 0);

                if (connections.Any(c => c.Profile == profile))
                {
                    PushProfile(profile);
                    Push(profile, "MatchResult", result);
                }
                else
                {
                    profile.PendingMatchResult = result;
                }
            }
        }

        #endregion
    }
}
