/*
 * Keeps a client connection to the lobby server and mirrors the player's profile and matchmaking
 * state from it. A background thread connects, completes TLS, reads one JSON message per line and
 * queues each as an action; a hidden Dispatcher component drains that queue in Update, so answers,
 * server events and status changes run on Unity's main thread. Sends write straight to the shared
 * writer under sendLock and register an answer callback by request id. On disconnect every waiting
 * callback gets null; after reconnecting, a stored auth token is resumed and kept analytics
 * messages are sent again. Profile messages are merged into LocalProfile part by part, and an
 * update event fires only for a part whose JSON differs from the last one seen.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Client.Analytics;
using Client.Game;
using Client.Lobby;
using Client.Lobby.CharCustomization;
using Client.Lobby.CharLevel;
using Client.Network.Lobby.Skills;
using Client.Network.Profile;
using Client.Network.Responses.Lobby;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Client.Network.Lobby
{
    /// <summary>
    /// The lobby client: JSON lines over TLS to the lobby server at Main.currentLobbyProxyIp, whose certificate must be for that
    /// address and trusted by the system's roots or, where one is given, by the trusted certificate.
    /// A request is {"id":n,"type":"...","data":{...}}; its answer carries the same id, with "error" and "data";
    /// the server's own messages (Profile, MatchFound, MatchResult) carry id 0.
    /// The socket is read on a background thread; answers and events are handled in Update of a hidden object.
    /// </summary>
    public class LobbyNetwork : ILobbyNetwork
    {
        /// <summary>
        /// Milliseconds between connection attempts, used as the WaitOne timeout in Run; Close cuts
        /// the wait short by setting closedEvent.
        /// </summary>
        private const int reconnectDelay = 1000;
        /// <summary>
        /// Upper bound on messages SendOrKeep holds while disconnected; once 256 are waiting,
        /// further ones are discarded rather than queued.
        /// </summary>
        private const int maxUnsentMessages = 256;
        /// <summary>
        /// Error text reported whenever an answer line is null, which is how callbacks learn that
        /// the request was never sent or the connection dropped before the answer came.
        /// </summary>
        private const string notConnectedError = "Not connected to the lobby server";

        /// <summary>
        /// Also reused by SendOrKeep to hold a type and data without an id; Send assigns a fresh id
        /// when the message finally goes out.
        /// </summary>
        [Serializable]
        private class RequestMessage
        {
            public int id;
            public string type;
            public Dictionary<string, object> data;
        }

        /// <summary>
        /// Top-level fields of every incoming line; error stays null on success, and ErrorOf and
        /// Receive read only this part.
        /// </summary>
        [Serializable]
        private class Header
        {
            public int id;
            public string type;
            public string error;
        }

        /// <summary>
        /// Wrapper that makes JsonUtility read just the "data" object of a line as T, so one line
        /// is parsed once for its header and again for its payload.
        /// </summary>
        [Serializable]
        private class Message<T>
        {
            public T data;
        }

        /// <summary>
        /// Shape of the data object in a successful login answer.
        /// </summary>
        [Serializable]
        private class Session
        {
            public string authToken;
            public string profileId;
        }

        /// <summary>
        /// Bridges the network thread to Unity's main thread: the constructor attaches it to a
        /// hidden, never-unloaded object, and each frame's Update drains the queued actions.
        /// </summary>
        private class Dispatcher : MonoBehaviour
        {
            internal LobbyNetwork lobbyNetwork;

            private void Update()
            {
                // Dispatch runs before analytics.Update, so analytics calls made by this frame's
                // answers are processed in the same frame.
                if (lobbyNetwork != null)
                    lobbyNetwork.Dispatch();
                if (lobbyNetwork != null && lobbyNetwork.analytics != null)
                    lobbyNetwork.analytics.Update();
            }

            /// <summary>
            /// Destroying the hidden object, for example on application quit, stops the network
            /// thread and its reconnect loop.
            /// </summary>
            private void OnDestroy()
            {
                if (lobbyNetwork != null)
                    lobbyNetwork.Close();
            }
        }

        /// <summary>
        /// Lobby port; the address is not stored here but read from Main.currentLobbyProxyIp on
        /// each connection attempt.
        /// </summary>
        private readonly int port;
        /// <summary>
        /// Null when no trusted certificate was given, in which case TLS falls back to the
        /// platform's default chain validation.
        /// </summary>
        private readonly X509ChainPolicy chainPolicy;
        private readonly ClientAnalytics analytics;
        private readonly Thread thread;
        /// <summary>
        /// Lets Close wake the network thread out of its reconnect delay at once.
        /// </summary>
        private readonly ManualResetEvent closedEvent = new ManualResetEvent(false);
        /// <summary>
        /// Guards writer, connection and unsentMessages, which the network thread sets and clears
        /// while the main thread sends.
        /// </summary>
        private readonly object sendLock = new object();
        /// <summary>
        /// Actions posted by the network thread (and by Send for unsent answers), run in order by
        /// Dispatch; locked on itself.
        /// </summary>
        private readonly Queue<Action> received = new Queue<Action>();
        /// <summary>
        /// Answer callbacks by request id; it has no lock, and every use in this class comes from
        /// Dispatch or from the public request methods.
        /// </summary>
        private readonly Dictionary<int, Action<string>> pendingRequests = new Dictionary<int, Action<string>>();
        private readonly List<RequestMessage> unsentMessages = new List<RequestMessage>();
        /// <summary>
        /// Last JSON text seen for each named profile part, used by PartChanged to suppress update
        /// events for unchanged parts.
        /// </summary>
        private readonly Dictionary<string, string> receivedParts = new Dictionary<string, string>();
        /// <summary>
        /// Volatile because the network thread polls it while the main thread's Close sets it.
        /// </summary>
        private volatile bool closed;
        private TcpClient connection;
        private StreamWriter writer;
        /// <summary>
        /// Only changed through Interlocked.Increment, so the first request gets id 1 and ids never
        /// collide with the 0 that marks server-initiated messages.
        /// </summary>
        private int lastRequestId;
        /// <summary>
        /// Null means no login session; a non-null token is replayed with a Resume request after
        /// every reconnect.
        /// </summary>
        private string authToken;

        public LobbyNetworkStatus NetworkStatus { get; private set; }
        public bool IsAuthorized { get; private set; }
        public RequestingProfileStatus RequestingProfileStatus { get; private set; }
        public MatchMakingStatus MatchMakingStatus { get; private set; }
        public MatchInfo MatchInfo { get; private set; }
        public Profile LocalProfile { get; } = new Profile();
        public string[] GeneralNewsfeed { get; private set; }

        public MatchResultInfo MatchResultInfo { get; private set; }
        public VirtualGoodsInfo VirtualGoodsInfo { get; } = new VirtualGoodsInfo();
        public LevelsInfo LevelsInfo { get; } = new LevelsInfo();

        public int SessionNum { get; private set; }
        public int PlayedMatchCount { get; private set; }
        public int MatchInCurrentSessionCount { get; private set; }

        /// <summary>
        /// True once the profile lists at least one of the rating access item; the value comes from
        /// virtual goods merged in ApplyProfile.
        /// </summary>
        public bool IsRatingAccessed
        {
            get { return VirtualGoodsInfo.GetVirtualGoodInfo(RatingSystemInfo.accessItemName).possessionAmount > 0; }
        }

        public bool IsWeeklyEventAccessed
        {
            get { return VirtualGoodsInfo.GetVirtualGoodInfo(WeeklyEventInfo.accessItemName).possessionAmount > 0; }
        }

        public bool ProfileReceived { get; private set; }
        public bool GameSparksVirtualGoodBuyInprogress { get; private set; }

        public event Action OnWeeklyEventInfoUpdate;
        public event Action OnChestSlotsUpdated;
        public event Action OnMatchResultReceived;
        public event Action OnCharactersInfoUpdated;
        public event Action OnRatingSystemInfoUpdated;

        /// <summary>
        /// Starts connecting immediately: the network thread begins in this constructor, so
        /// Main.currentLobbyProxyIp must already be set.
        /// </summary>
        public LobbyNetwork(int port, ClientAnalytics analytics = null, X509Certificate2 trustedCertificate = null)
        {
            this.port = port;
            this.analytics = analytics;
            // A given certificate replaces the system roots: with CustomRootTrust the server's
            // chain has to end at this certificate.
            if (trustedCertificate != null)
            {
                chainPolicy = new X509ChainPolicy { TrustMode = X509ChainTrustMode.CustomRootTrust };
                chainPolicy.CustomTrustStore.Add(trustedCertificate);
            }
            var dispatcherObject = new GameObject("LobbyNetwork");
            // Hidden and kept across scene loads so the Dispatcher keeps pumping messages for the
            // lifetime of this client.
            dispatcherObject.hideFlags = HideFlags.HideInHierarchy;
            Object.DontDestroyOnLoad(dispatcherObject);
            dispatcherObject.AddComponent<Dispatcher>().lobbyNetwork = this;
            // Background thread, so it does not keep the process alive if Close is never called.
            thread = new Thread(Run) { IsBackground = true, Name = "LobbyNetwork" };
            thread.Start();
        }

        #region Connection (network thread)

        /// <summary>
        /// Connect, authenticate, read until the stream ends, then clean up and wait before the
        /// next attempt; loops until Close sets closed.
        /// </summary>
        private void Run()
        {
            while (!closed)
            {
                var client = new TcpClient();
                try
                {
                    client.Connect(Main.currentLobbyProxyIp, port);
                    client.NoDelay = true;
                    var stream = new SslStream(client.GetStream());
                    // TargetHost is the IP address text, so the server certificate must name that
                    // address for authentication to succeed.
                    stream.AuthenticateAsClient(new SslClientAuthenticationOptions
                    {
                        TargetHost = Main.currentLobbyProxyIp.ToString(),
                        CertificateChainPolicy = chainPolicy
                    });
                    var reader = new StreamReader(stream, new UTF8Encoding(false));
                    // The writer is published only after TLS succeeds, so a Send on the main
                    // thread sees either a usable writer or null.
                    lock (sendLock)
                    {
                        connection = client;
                        writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
                    }
                    // Posted after the writer is set, so requests made in OnConnected (Resume,
                    // kept messages) can already go out.
                    Post(OnConnected);
                    string line;
                    while (!closed && (line = reader.ReadLine()) != null)
                    {
                        // Copied into a per-iteration local so each queued lambda keeps its own
                        // line instead of the shared loop variable.
                        var message = line;
                        Post(() => Receive(message));
                    }
                }
                catch (Exception)
                {
                    // refused, reset, closed or not trusted: try again below
                }
                bool wasConnected;
                lock (sendLock)
                {
                    // A non-null writer means TLS had completed, so OnDisconnected is posted only
                    // for a connection that had been reported as connected, not for each failed
                    // attempt.
                    wasConnected = writer != null;
                    writer = null;
                    connection = null;
                }
                client.Close();
                if (wasConnected)
                    Post(OnDisconnected);
                // Returns after one second, or at once when Close has set the event; the loop
                // condition then stops the thread.
                closedEvent.WaitOne(reconnectDelay);
            }
        }

        private void Post(Action action)
        {
            lock (received)
            {
                received.Enqueue(action);
            }
        }

        /// <summary>
        /// Closing the socket makes the blocking ReadLine on the network thread throw, so Run
        /// leaves its read loop without waiting for server data.
        /// </summary>
        private void Close()
        {
            closed = true;
            closedEvent.Set();
            lock (sendLock)
            {
                if (connection != null)
                    connection.Close();
            }
        }

        #endregion

        #region Main thread

        /// <summary>
        /// The queue lock is held only while dequeuing, so actions run unlocked and the network
        /// thread can keep posting; actions posted while draining, such as null answers from failed
        /// sends, run in this same call.
        /// </summary>
        private void Dispatch()
        {
            while (true)
            {
                Action action;
                lock (received)
                {
                    if (received.Count == 0)
                        return;
                    action = received.Dequeue();
                }
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    // One faulty message or callback is logged and skipped so the rest of the
                    // queue still runs.
                    Debug.LogException(e);
                }
            }
        }

        private void OnConnected()
        {
            Debug.Log("Connected to the lobby server " + Main.currentLobbyProxyIp + ":" + port);
            RequestMessage[] unsent;
            lock (sendLock)
            {
                // Taken before Resume is sent so these are written after it, on the new
                // connection, in their original order.
                unsent = unsentMessages.ToArray();
                unsentMessages.Clear();
            }
            if (authToken == null)
            {
                NetworkStatus = LobbyNetworkStatus.Connected;
            }
            else
            {
                // With a stored token, NetworkStatus stays Disconnected until the server answers
                // Resume; a null line (connection lost again) leaves it unchanged.
                Send("Resume", line =>
                {
                    if (line == null)
                        return;
                    if (ErrorOf(line) == null)
                    {
                        IsAuthorized = true;
                    }
                    else
                    {
                        // A rejected token ends the session: the profile is reset so the next
                        // login starts with fresh part tracking.
                        authToken = null;
                        ResetProfile();
                    }
                    NetworkStatus = LobbyNetworkStatus.Connected;
                }, "authToken", authToken);
            }
            // Each kept message gets a new id and no callback; if this send fails too, it is not
            // kept again.
            foreach (var message in unsent)
                Send(message.type, null, message.data);
        }

        private void OnDisconnected()
        {
            Debug.LogWarning("Disconnected from the lobby server");
            NetworkStatus = LobbyNetworkStatus.Disconnected;
            IsAuthorized = false;
            if (MatchMakingStatus == MatchMakingStatus.InProgress)
                MatchMakingStatus = MatchMakingStatus.Failed;
            if (RequestingProfileStatus == RequestingProfileStatus.InProgress)
                RequestingProfileStatus = RequestingProfileStatus.Failed;
            // Callbacks are copied and the dictionary cleared before calling them, so a callback
            // that touches pendingRequests cannot break the iteration.
            var callbacks = new List<Action<string>>(pendingRequests.Values);
            pendingRequests.Clear();
            foreach (var callback in callbacks)
                callback(null);
        }

        /// <summary>
        /// Arguments are key/value pairs; for ("name", "bob", "x") only name = bob is used, since a
        /// trailing key without a value is ignored.
        /// </summary>
        private bool Send(string type, Action<string> onAnswer, params object[] args)
        {
            var data = new Dictionary<string, object>();
            for (int i = 0; i + 1 < args.Length; i += 2)
                data[(string)args[i]] = args[i + 1];
            return Send(type, onAnswer, data);
        }

        /// <summary>
        /// Returns whether the line was written; the id is taken even when the send fails.
        /// </summary>
        private bool Send(string type, Action<string> onAnswer, Dictionary<string, object> data)
        {
            var request = new RequestMessage { id = Interlocked.Increment(ref lastRequestId), type = type, data = data };
            var sent = false;
            lock (sendLock)
            {
                if (writer != null)
                {
                    try
                    {
                        writer.WriteLine("{\"id\":" + request.id + ",\"type\":" + ToJsonValue(request.type) + ",\"data\":" + ToJsonValue(request.data) + "}");
                        sent = true;
                    }
                    catch (Exception)
                    {
                        // A failed write closes the socket, which ends the network thread's read
                        // loop and triggers the usual disconnect and reconnect.
                        connection.Close();
                    }
                }
            }
            if (onAnswer != null)
            {
                // The callback is registered only after a successful write; otherwise it is posted
                // with null so it runs on the next drain instead of inside this call.
                if (sent)
                    pendingRequests[request.id] = onAnswer;
                else
                    Post(() => onAnswer(null));
            }
            return sent;
        }

        /// <summary>
        /// Used for fire-and-forget messages that should survive a short disconnect; the data
        /// dictionary is rebuilt here because the failed Send keeps its own copy.
        /// </summary>
        private void SendOrKeep(string type, params object[] args)
        {
            if (Send(type, null, args))
                return;
            var data = new Dictionary<string, object>();
            for (int i = 0; i + 1 < args.Length; i += 2)
                data[(string)args[i]] = args[i + 1];
            lock (sendLock)
            {
                if (unsentMessages.Count < maxUnsentMessages)
                    unsentMessages.Add(new RequestMessage { type = type, data = data });
            }
        }

        /// <summary>
        /// Turns the raw answer line into a typed response so callers always get an object,
        /// carrying notConnectedError when the request never reached the server.
        /// </summary>
        private void Request<T>(string type, Action<T> callback, params object[] args) where T : LobbyResponse, new()
        {
            Send(type, line =>
            {
                var response = Answer<T>(line);
                if (callback != null)
                    callback(response);
            }, args);
        }

        private static T Answer<T>(string line) where T : LobbyResponse, new()
        {
            if (line == null)
                return new T { error = notConnectedError };
            // The payload is read from "data"; the top-level error is copied in unless the parsed
            // response already reports one through HasError.
            var response = Parse<T>(line) ?? new T();
            if (!response.HasError)
                response.error = ErrorOf(line);
            return response;
        }

        private void LogError(string type, string line)
        {
            // Logs nothing for a successful answer; a null line is logged as not connected.
            var error = line == null ? notConnectedError : ErrorOf(line);
            if (error != null)
                Debug.LogWarning(type + " failed: " + error);
        }

        private static string ErrorOf(string line)
        {
            return line == null ? notConnectedError : JsonUtility.FromJson<Header>(line).error;
        }

        private static T Parse<T>(string line)
        {
            var message = JsonUtility.FromJson<Message<T>>(line);
            return message == null ? default(T) : message.data;
        }

        private void Receive(string line)
        {
            // A line that is not valid JSON throws here, and Dispatch logs it and moves on.
            var header = JsonUtility.FromJson<Header>(line);
            if (header.id != 0)
            {
                Action<string> callback;
                // An answer whose id is no longer pending, for example one arriving after
                // OnDisconnected cleared the table, is dropped.
                if (pendingRequests.TryGetValue(header.id, out callback))
                {
                    pendingRequests.Remove(header.id);
                    callback(line);
                }
                return;
            }
            switch (header.type)
            {
                case "Profile":
                    ApplyProfile(Parse<ProfileData>(line));
                    break;
                case "MatchFound":
                    // Only honoured while matchmaking is still in progress, so a match found after
                    // CancelMatchMaking or a failure is ignored.
                    if (MatchMakingStatus == MatchMakingStatus.InProgress)
                    {
                        MatchInfo = Parse<MatchInfo>(line);
                        MatchMakingStatus = MatchMakingStatus.MatchFound;
                        MatchInCurrentSessionCount++;
                    }
                    break;
                case "MatchResult":
                    MatchResultInfo = Parse<MatchResultInfo>(line);
                    if (OnMatchResultReceived != null)
                        OnMatchResultReceived();
                    break;
                default:
                    Debug.LogWarning("Unknown lobby message " + header.type);
                    break;
            }
        }

        /// <summary>
        /// On success the session data is stored before the caller's callback runs, so the callback
        /// already sees IsAuthorized true.
        /// </summary>
        private void Login(string type, Action<LoginResponse> callback, params object[] args)
        {
            Send(type, line =>
            {
                var response = Answer<LoginResponse>(line);
                if (!response.HasError)
                {
                    var session = Parse<Session>(line) ?? new Session();
                    // Signing in as a different profile, for example a guest followed by an
                    // account login, clears the part cache so every update event fires again for
                    // the new profile.
                    if (LocalProfile.id != session.profileId)
                        ResetProfile();
                    authToken = session.authToken;
                    IsAuthorized = true;
                    Debug.Log(type + ": signed in as profile " + session.profileId);
                }
                if (callback != null)
                    callback(response);
            }, args);
        }

        /// <summary>
        /// Clearing receivedParts makes the next ApplyProfile treat every part as changed.
        /// </summary>
        private void ResetProfile()
        {
            ProfileReceived = false;
            RequestingProfileStatus = RequestingProfileStatus.Inactive;
            MatchResultInfo = null;
            receivedParts.Clear();
        }

        /// <summary>
        /// Compares the JSON text of a part with the last one stored; the first call for a part
        /// returns true because nothing is stored yet.
        /// </summary>
        private bool PartChanged(string part, object value)
        {
            var json = ToJsonValue(value);
            string last;
            if (receivedParts.TryGetValue(part, out last) && last == json)
                return false;
            receivedParts[part] = json;
            return true;
        }

        /// <summary>
        /// Order matters: strings and dictionaries are also IEnumerable, so they must be handled
        /// before the list branch; other objects fall back to JsonUtility.
        /// </summary>
        private static string ToJsonValue(object value)
        {
            if (value == null)
                return "null";
            if (value is string || value is Enum || value is char)
                return Quote(value.ToString());
            if (value is bool)
                return (bool)value ? "true" : "false";
            // Invariant culture keeps a decimal point, so 1.5 is written as 1.5 and not 1,5 under
            // some locales.
            if (value.GetType().IsPrimitive || value is decimal)
                return Convert.ToString(value, CultureInfo.InvariantCulture);
            var sb = new StringBuilder();
            var dictionary = value as IDictionary;
            if (dictionary != null)
            {
                sb.Append('{');
                foreach (DictionaryEntry entry in dictionary)
                {
                    // The opening brace already makes the length 1, so a comma is written before
                    // every entry but the first, giving {"a":1,"b":true}.
                    if (sb.Length > 1)
                        sb.Append(',');
                    sb.Append(Quote(Convert.ToString(entry.Key, CultureInfo.InvariantCulture))).Append(':').Append(ToJsonValue(entry.Value));
                }
                return sb.Append('}').ToString();
            }
            var enumerable = value as IEnumerable;
            if (enumerable != null)
            {
                sb.Append('[');
                foreach (var item in enumerable)
                {
                    if (sb.Length > 1)
                        sb.Append(',');
                    sb.Append(ToJsonValue(item));
                }
                return sb.Append(']').ToString();
            }
            return JsonUtility.ToJson(value);
        }

        private static string Quote(string s)
        {
            var sb = new StringBuilder("\"");
            foreach (var c in s)
            {
                if (c == '"' || c == '\\')
                    sb.Append('\\').Append(c);
                else if (c < ' ')
                    sb.Append("\\u").Append(((int)c).ToString("x4"));
                else
                    sb.Append(c);
            }
            return sb.Append('"').ToString();
        }

        /// <summary>
        /// Applies a full profile snapshot: plain fields are always overwritten, while larger parts
        /// go through PartChanged, and update events are raised only after every field is set so
        /// handlers see the whole new profile.
        /// </summary>
        private void ApplyProfile(ProfileData data)
        {
            var profile = LocalProfile;
            profile.id = data.id;
            profile.displayName = data.displayName;
            // The counts are cast to uint.
            profile.gold = (uint)data.gold;
            profile.silver = (uint)data.silver;
            profile.linkedAccounts = data.linkedAccounts ?? new LinkedAccount[0];
            profile.levelInfo = data.levelInfo;
            PlayedMatchCount = data.playedMatchCount;
            SessionNum = data.sessionNum;

            if (data.levels != null)
            {
                foreach (var levelInfo in data.levels)
                    LevelsInfo.SetLevelInfo(levelInfo);
            }
            if (data.virtualGoods != null)
            {
                foreach (var virtualGood in data.virtualGoods)
                {
                    // Only goods whose stored info differs from the incoming one are replaced.
                    if (!VirtualGoodsInfo.GetVirtualGoodInfo(virtualGood.name).Equals(virtualGood))
                        VirtualGoodsInfo.SetVGood(virtualGood);
                }
            }
            if (PartChanged("newsfeed", data.newsfeed))
                GeneralNewsfeed = data.newsfeed;
            // Six skill fields are serialized together as one JSON array, so a change in any of
            // them reapplies all skills.
            if (PartChanged("skills", new object[] { data.skillCodes, data.skillCounts, data.skillCosts, data.activeSkills, data.passiveSkills, data.skillUpgradeInfo }))
                ApplySkills(data);

            var ratingChanged = PartChanged("rating", data.ratingSystemInfo);
            // Assigned whether or not it changed; the change flag only decides whether the event
            // fires.
            profile.ratingSystemInfo = data.ratingSystemInfo;

            var chestsChanged = PartChanged("chests", data.chestSlots);
            if (chestsChanged && data.chestSlots != null)
            {
                var slots = new ChestSlotInfo[data.chestSlots.Length];
                for (int i = 0; i < slots.Length; i++)
                {
                    slots[i] = data.chestSlots[i];
                    // SlotNum records each slot's index in the server's list.
                    slots[i].SlotNum = i;
                }
                profile.ChestSlotsInfo.Slots = slots;
            }

            // A non-short-circuit | so both parts are always checked and stored; with || the
            // character part's cached JSON would go stale whenever the list had changed.
            var charactersChanged = PartChanged("characters", data.charactersInfo) | PartChanged("character", data.curCharacterType);
            profile.curCharacterType = data.curCharacterType;
            profile.charactersInfo = new CharactersInfo(data.charactersInfo);
            if (PartChanged("customization", data.customizationInfo))
            {
                charactersChanged = true;
                ApplyCustomization(data.customizationInfo);
            }

            // Current and last weekly event are tracked as one part, so a change in either raises
            // a single update.
            var weeklyEventChanged = PartChanged("weeklyEvent", new[] { data.curWeeklyEventInfo, data.lastWeeklyEventInfo });
            profile.curWeeklyEventInfo = data.curWeeklyEventInfo;
            profile.lastWeeklyEventInfo = data.lastWeeklyEventInfo;

            if (!ProfileReceived)
                Debug.Log("Profile received: " + profile.displayName + ", gold " + profile.gold + ", silver " + profile.silver);
            // Set before the events below so their handlers already read ProfileReceived as true.
            ProfileReceived = true;

            if (ratingChanged && OnRatingSystemInfoUpdated != null)
                OnRatingSystemInfoUpdated();
            if (chestsChanged && OnChestSlotsUpdated != null)
                OnChestSlotsUpdated();
            if (charactersChanged && OnCharactersInfoUpdated != null)
                OnCharactersInfoUpdated();
            if (weeklyEventChanged && OnWeeklyEventInfoUpdate != null)
                OnWeeklyEventInfoUpdate();
        }

        private void ApplySkills(ProfileData data)
        {
            if (data.skillCodes != null)
            {
                // Codes are matched by index with the count and cost arrays; codes without a known
                // skill are skipped.
                for (int i = 0; i < data.skillCodes.Length; i++)
                {
                    var skill = FindSkill(data.skillCodes[i]);
                    if (skill == null)
                        continue;
                    skill.count = data.skillCounts[i];
                    skill.cost = data.skillCosts[i];
                    skill.SetOwnerProfileId(data.id);
                }
            }
            if (data.skillUpgradeInfo != null)
            {
                // The upgrade table is replaced wholesale, not merged, whenever the profile
                // carries one.
                SkillSystem.skillUpgradeInfo.Clear();
                SkillSystem.skillUpgradeInfo.AddRange(data.skillUpgradeInfo);
            }
            LocalProfile.activeSkillSet.SetSkills(FindSkills(data.activeSkills));
            LocalProfile.passiveSkillSet.SetSkills(FindSkills(data.passiveSkills));
        }

        /// <summary>
        /// Looks in the active skill table first, then the passive one; a null or unknown code
        /// yields null.
        /// </summary>
        private static Skill FindSkill(string code)
        {
            Skill skill;
            if (code == null)
                return null;
            if (SkillSystem.skills.TryGetValue(code, out skill) || SkillSystem.passiveSkills.TryGetValue(code, out skill))
                return skill;
            return null;
        }

        /// <summary>
        /// Unknown codes stay as null entries, so each skill keeps its slot position; a null array
        /// gives an empty set.
        /// </summary>
        private static Skill[] FindSkills(string[] codes)
        {
            var skills = new Skill[codes == null ? 0 : codes.Length];
            for (int i = 0; i < skills.Length; i++)
                skills[i] = FindSkill(codes[i]);
            return skills;
        }

        /// <summary>
        /// The index into characters is read as the CharacterType and the index into items as the
        /// ItemType, so positions must follow those enums' order.
        /// </summary>
        private void ApplyCustomization(CustomizationInfo customizationInfo)
        {
            var customization = LocalProfile.customizationInfo;
            // Cleared first so items no longer listed by the server disappear; a null character
            // list leaves customization empty.
            customization.Clear();
            var characters = customizationInfo.data.characters;
            if (characters == null)
                return;
            for (int character = 0; character < characters.Length; character++)
            {
                var items = characters[character].items;
                for (int itemType = 0; items != null && itemType < items.Length; itemType++)
                {
                    // Empty entries mean nothing is worn in that slot.
                    if (string.IsNullOrEmpty(items[itemType]))
                        continue;
                    var item = VirtualGoodsInfo.GetVirtualGoodInfo(items[itemType]);
                    item.name = items[itemType];
                    item.initialized = true;
                    customization.SetItem((CharacterType)character, (ItemType)itemType, item);
                }
            }
        }

        #endregion

        #region ILobbyNetwork

        /// <summary>
        /// The cancel is sent only while a search is running; the local state is cleared either
        /// way.
        /// </summary>
        public void ResetMatchMakingStatus()
        {
            if (MatchMakingStatus == MatchMakingStatus.InProgress)
                Send("CancelMatchMaking", null);
            MatchMakingStatus = MatchMakingStatus.Inactive;
            MatchInfo = null;
        }

        public void LoginGuest(Action<LoginResponse> callback)
        {
            Login("LoginGuest", callback);
        }

        public void Login(string name, string password, Action<LoginResponse> callback)
        {
            Login("Login", callback, "name", name, "password", password);
        }

        public void LoginVk(string vkAccessToken, Action<LoginResponse> callback)
        {
            Login("LoginVk", callback, "token", vkAccessToken);
        }

        /// <summary>
        /// Local session state is cleared even when the Logout message could not be sent.
        /// </summary>
        public void Logout()
        {
            Send("Logout", null);
            authToken = null;
            IsAuthorized = false;
            MatchMakingStatus = MatchMakingStatus.Inactive;
            MatchInfo = null;
            ResetProfile();
        }

        /// <summary>
        /// Marked InProgress before sending; a null or error answer, including a disconnect, sets
        /// Failed, and only a parsed profile sets Success.
        /// </summary>
        public void UpdateProfile()
        {
            RequestingProfileStatus = RequestingProfileStatus.InProgress;
            Send("GetProfile", line =>
            {
                var data = line == null || ErrorOf(line) != null ? null : Parse<ProfileData>(line);
                if (data == null)
                {
                    LogError("GetProfile", line);
                    RequestingProfileStatus = RequestingProfileStatus.Failed;
                    return;
                }
                ApplyProfile(data);
                RequestingProfileStatus = RequestingProfileStatus.Success;
            });
        }

        public void UpdateWeeklyEventInfo()
        {
            Send("GetWeeklyEvent", line => LogError("GetWeeklyEvent", line));
        }

        /// <summary>
        /// The answer only matters on failure; success is signalled later by the server's
        /// MatchFound message handled in Receive.
        /// </summary>
        public void StartMatchMaking(string matchType)
        {
            MatchMakingStatus = MatchMakingStatus.InProgress;
            MatchInfo = null;
            MatchResultInfo = null;
            Send("StartMatchMaking", line =>
            {
                // ErrorOf turns a null line into notConnectedError, so a disconnect also fails the
                // search.
                if (ErrorOf(line) == null)
                    return;
                LogError("StartMatchMaking", line);
                // Failed is set only if still in progress, so an earlier cancel or MatchFound is
                // not overwritten.
                if (MatchMakingStatus == MatchMakingStatus.InProgress)
                    MatchMakingStatus = MatchMakingStatus.Failed;
            }, "matchType", matchType);
        }

        public void CancelMatchMaking()
        {
            if (MatchMakingStatus != MatchMakingStatus.InProgress)
                return;
            // Set Inactive before sending so a MatchFound arriving before the cancel is processed
            // is ignored.
            MatchMakingStatus = MatchMakingStatus.Inactive;
            Send("CancelMatchMaking", null);
        }

        public void SendAnalyticsEvent(AnalyticsData gameEvent)
        {
            if (analytics != null)
                analytics.SendEvent(gameEvent);
            // Reported to the local analytics and to the lobby; the lobby copy is kept while
            // disconnected, within the 256-message cap.
            SendOrKeep("AnalyticsEvent", "name", gameEvent.Name, "params", gameEvent.Params);
        }

        public void SetAnalyticsUserData(Dictionary<string, object> data)
        {
            if (analytics != null)
                analytics.SetUserData(data);
            SendOrKeep("SetAnalyticsUserData", "data", data);
        }

        public void IncAnalyticsUserData(Dictionary<string, object> data)
        {
            if (analytics != null)
                analytics.IncUserDataVal(data);
            SendOrKeep("IncAnalyticsUserData", "data", data);
        }

        public void LinkVkAccountRequest(string vkAccessToken, LinkAccountMode linkAccountMode, Action<LinkAccountResponse> callback)
        {
            Request("LinkVkAccount", callback, "token", vkAccessToken, "mode", linkAccountMode.ToString());
        }

        public void PlayerStatsRequest(Action<PlayerStatsResponse> callback)
        {
            Request("PlayerStats", callback);
        }

        public void WeeklyEventSignUpRequest(Action<WeeklyEventSignUpResponse> callback)
        {
            Request("WeeklyEventSignUp", callback);
        }

        public void GetWeeklyEventRewardRequest(Action<GetWeeklyEventRewardResponse> callback)
        {
            Request("GetWeeklyEventReward", callback);
        }

        public void SelectCharacterTypeRequest(CharacterType characterType, Action<SelectCharacterTypeResponse> callback)
        {
            Request("SelectCharacterType", callback, "characterType", characterType.ToString());
        }

        public void OpenChestRequest(int slot, bool forcibly, Action<OpenChestResponse> callback)
        {
            Request("OpenChest", callback, "slot", slot, "forcibly", forcibly);
        }

        public void UpgradeSkill(string skill, Action<SkillResponse> callback)
        {
            Request("UpgradeSkill", callback, "skill", skill);
        }

        /// <summary>
        /// A null skill is sent as a null code.
        /// </summary>
        public void SetSkillSlot(Skill skill, int slotIndex, Action<SkillResponse> callback = null)
        {
            Request("SetSkillSlot", callback, "skill", skill == null ? null : skill.Code, "slot", slotIndex);
        }

        public void GetVirtualGoods(string category, Action<VirtualGood[]> callback)
        {
            Send("GetVirtualGoods", line =>
            {
                // A null line also counts as an error here, so the callback runs only for a
                // successful answer; unparsable data yields an empty array.
                if (ErrorOf(line) != null)
                {
                    LogError("GetVirtualGoods", line);
                    return;
                }
                if (callback != null)
                    callback(Parse<VirtualGood[]>(line) ?? new VirtualGood[0]);
            }, "category", category);
        }

        public void BuyVirtualGood(string code, Action<BuyVirtualGoodResponse> callback)
        {
            Request("BuyVirtualGood", callback, "code", code);
        }

        /// <summary>
        /// The callback runs whatever the outcome; failures are only logged.
        /// </summary>
        public void OpenCharacterRequest(CharacterType characterType, bool buyCards, Action callback)
        {
            Send("OpenCharacter", line =>
            {
                LogError("OpenCharacter", line);
                if (callback != null)
                    callback();
            }, "characterType", characterType.ToString(), "buyCards", buyCards);
        }

        public void SkillPurchaseRequest(Skill skill, int targetSlot)
        {
            Send("SkillPurchase", line => LogError("SkillPurchase", line), "skill", skill.Code, "slot", targetSlot);
        }

        public void SetCharCustomizationItem(CharacterType characterType, ItemData item)
        {
            Send("SetCharCustomizationItem", line => LogError("SetCharCustomizationItem", line),
                "characterType", characterType.ToString(), "itemType", item.type.ToString(), "item", item.name);
        }

        public void GetLevelUpReward(int level)
        {
            Send("GetLevelUpReward", line => LogError("GetLevelUpReward", line), "level", level);
        }

        public void BuyCharCustomizationItem(string code, Action<BuyVirtualGoodResponse> callback)
        {
            Request("BuyCharCustomizationItem", callback, "code", code);
        }

        public void ReceiveGoogleProductRequest(string signature, string signedData, Action<ReceiveGoogleProductResponse> callback)
        {
            Request("ReceiveGoogleProduct", callback, "signature", signature, "signedData", signedData);
        }

        /// <summary>
        /// Only one purchase runs at a time; further calls are ignored until the answer or a
        /// disconnect clears the flag in the callback.
        /// </summary>
        public void BuyGameSparksVirtualGood(string shortCode, string currency)
        {
            if (GameSparksVirtualGoodBuyInprogress)
                return;
            GameSparksVirtualGoodBuyInprogress = true;
            Send("BuyGameSparksVirtualGood", line =>
            {
                GameSparksVirtualGoodBuyInprogress = false;
                // A null line means the connection dropped; it clears the flag without logging.
                if (line != null)
                    LogError("BuyGameSparksVirtualGood", line);
            }, "code", shortCode, "currency", currency);
        }

        #endregion
    }
}
