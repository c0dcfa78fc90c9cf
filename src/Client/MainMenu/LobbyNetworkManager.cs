/*
 * Watches the main menu's lobby connection once per frame and shows, updates or removes a
 * connection canvas to match. When `Main.StateServerStack` is empty, the server state counts as
 * valid from construction. Otherwise `Update` downloads a state document with a 5-second timeout
 * and retries after each failure. From that document it applies proxy addresses and a new list
 * URL, and it halts with a window on a version mismatch or a non-Normal stack status. A disconnect
 * timer, capped per frame, chooses between a progress message and a failure message after 30
 * seconds. The window's button either opens an update page, releases the stack-status hold, or
 * restarts the timer. `ServerStateIsValid` is static, so every instance shares it.
 */
using Client.Network;
using Client.Network.Lobby;
using System.Net;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;
using UnityEngine.Events;
using System;

namespace Client.MainMenu
{
    class LobbyNetworkManager
    {
        readonly ILobbyNetwork lobbyNetwork;

        /// <summary>
        /// Nothing in this class clears this flag, so once a version mismatch sets it, every later
        /// `Update` returns at once and the update window stays.
        /// </summary>
        bool requiredUpdate = false;
        /// <summary>
        /// Only `ButtonClick` clears this hold, so the state download restarts only after the user
        /// presses the button.
        /// </summary>
        bool waitStackRecheck = false;

        /// <summary>
        /// This holds the in-flight state request across frames; null means no request has started
        /// yet or the last one was disposed.
        /// </summary>
        UnityWebRequestAsyncOperation stateDownloadAsyncOperation;

        /// <summary>
        /// When true, the window appears at once instead of after 4 seconds of disconnection. It is
        /// set after a good connection, so a later drop shows immediately, and it is also set by
        /// the button.
        /// </summary>
        bool disableDelayOnFirstMessage;

        /// <summary>
        /// This stays true until an authorized connection is seen and then stays false. It decides
        /// whether progress text goes to the bare state label or to the window.
        /// </summary>
        bool wasNotAuthorized = true;     // for menu check
        internal static bool ServerStateIsValid { get; private set; }

        internal LobbyNetworkManager(ILobbyNetwork lobbyNetwork)
        {
            this.lobbyNetwork = lobbyNetwork;
            if (string.IsNullOrEmpty(Main.StateServerStack))
            {
                ServerStateIsValid = true;
            }
        }

        /// <summary>
        /// This forces a new state download on later `Update` calls. When no state stack is
        /// configured it does nothing, so the state stays valid.
        /// </summary>
        internal void ResetReceivedServerState()
        {
            if (string.IsNullOrEmpty(Main.StateServerStack))
            {
                return;
            }
            ServerStateIsValid = false;
            disableDelayOnFirstMessage = false;
        }

        [Serializable]
        class State
        {
            public enum StackStatus
            {
                Normal,
                PlannedWork,
                Crash
            }

            public string version;
            public StackStatus status;

            public string lobbyProxyIpAddress;    // can be null
            public string realtimeProxyIpAddress;    // can be null
            public string proxyListUrl;
        }

        internal void Update()
        {
            // While either hold is active the window keeps whatever content was last written to
            // it.
            if (requiredUpdate || waitStackRecheck)
                return;

            if (lobbyNetwork.NetworkStatus == LobbyNetworkStatus.Connected && ServerStateIsValid)
            {
                disableDelayOnFirstMessage = true;
                if (lobbyNetwork.IsAuthorized)
                    wasNotAuthorized = false;
                DestroyWindow();
            }
            else if (Application.internetReachability == NetworkReachability.NotReachable)
            {
                // Resetting here means that when reachability returns, the 4-second delay and the
                // displayed seconds count from zero.
                disconnectTimeElapsed = 0.0f;
                disableDelayOnFirstMessage = false;
                CreateWindow();
                errorWindowText.text = LocalizationManager.GetLocalizedValue("networkConnectionNotReachable");
                errorWindowText2.text = "";
                stateText.text = "";
                buttonObject.SetActive(false);
            }
            else
            {
                if (!ServerStateIsValid)
                {
                    if (stateDownloadAsyncOperation == null)
                    {
                        var www = UnityWebRequest.Get(Main.proxyListCheckerUrl);
                        www.timeout = 5;
                        stateDownloadAsyncOperation = www.SendWebRequest();
                    }
                    else if (stateDownloadAsyncOperation.isDone)
                    {
                        // On failure the request is dropped, so the next `Update` call starts a
                        // fresh one.
                        if (stateDownloadAsyncOperation.webRequest.isHttpError || stateDownloadAsyncOperation.webRequest.isNetworkError)
                        {
                            stateDownloadAsyncOperation.webRequest.Dispose();
                            stateDownloadAsyncOperation = null;
                        }
                        else
                        {
                            var state = JsonUtility.FromJson<State>(stateDownloadAsyncOperation.webRequest.downloadHandler.text);

                            // Each field applies only when it is non-empty and, for addresses,
                            // parses; otherwise the previous value is kept.
                            if (!string.IsNullOrEmpty(state.lobbyProxyIpAddress) && IPAddress.TryParse(state.lobbyProxyIpAddress, out var address))
                                Main.currentLobbyProxyIp = address;

                            if (!string.IsNullOrEmpty(state.realtimeProxyIpAddress) && IPAddress.TryParse(state.realtimeProxyIpAddress, out address))
                                ProxyAddress.addressServerEndPoint = new IPEndPoint(Main.currentRealtimeProxyIp = address, 20000);

                            if (!string.IsNullOrEmpty(state.proxyListUrl))
                                Main.proxyListCheckerUrl = state.proxyListUrl;

                            // The request is disposed before the checks below, because they can
                            // return early.
                            stateDownloadAsyncOperation.webRequest.Dispose();
                            stateDownloadAsyncOperation = null;

                            // This is an exact string comparison, so any difference triggers the
                            // update window, whether the server version is newer or older.
                            if (Application.version != state.version)
                            {
                                CreateWindow();
                                errorWindowObject.SetActive(true);
                                errorWindowText2.text = LocalizationManager.GetLocalizedValue("requiredUpdate");
                                errorWindowText.text = "";
                                stateText.text = "";
                                buttonObject.SetActive(true);
                                buttonObject.transform.GetComponentInChildren<Text>().text = LocalizationManager.GetLocalizedValue("updateButton");
                                requiredUpdate = true;
                                return;
                            }

                            if (state.status != State.StackStatus.Normal)
                            {
                                CreateWindow();
                                errorWindowObject.SetActive(true);
                                // The localization key is built from the status name, so
                                // PlannedWork gives "stackStatusPlannedWork". A numeric value
                                // outside the enum gives "stackStatusUnknown".
                                errorWindowText2.text = LocalizationManager.GetLocalizedValue("stackStatus" + (Enum.IsDefined(typeof(State.StackStatus), state.status) ? state.status.ToString() : "Unknown"));
                                errorWindowText.text = "";
                                stateText.text = "";
                                buttonObject.SetActive(true);
                                waitStackRecheck = true;
                                return;
                            }

                            // This point is reached only when the version matches and the status
                            // is Normal.
                            ServerStateIsValid = true;
                        }
                    }
                }

                // Frame time is capped at 0.1 s, so a 2-second hitch adds only 0.1 s and the
                // counter never jumps.
                disconnectTimeElapsed += Mathf.Min(Time.unscaledDeltaTime, 0.1f);
                if (disableDelayOnFirstMessage || disconnectTimeElapsed > 4.0f)
                {
                    CreateWindow();

                    // After 30 seconds the failure reason is chosen in order: external service,
                    // then state server, then game server.
                    if (disconnectTimeElapsed > 30.0f)
                    {
                        errorWindowObject.SetActive(true);
                        buttonObject.SetActive(true);
                        stateText.text = "";
                        errorWindowText.text = "";
                        string noConnectionReason;
                        if (!ExternalServiceAvailableChecker.IsAvailable)
                            noConnectionReason = "internetNotReachable";
                        else if (!ServerStateIsValid)
                            noConnectionReason = "stateServerNotReachable";
                        else
                            noConnectionReason = "serverNotReachable";
                        errorWindowText2.text = LocalizationManager.GetLocalizedValue(noConnectionReason);
                    }
                    else
                    {
                        buttonObject.SetActive(false);
                        errorWindowText2.text = "";
                        string connectionMessageKey;
                        if (!ExternalServiceAvailableChecker.IsAvailable)
                            connectionMessageKey = "connectingToInternet";
                        else if (!ServerStateIsValid)
                            connectionMessageKey = "receivingServerState";
                        else
                            connectionMessageKey = "connectingToServer";
                        // The seconds are truncated for display, so 7.8 s shows as 7.
                        string connectionMessage = LocalizationManager.GetFormat(connectionMessageKey, (int)disconnectTimeElapsed);

                        if (wasNotAuthorized)   // do not think show this for unathorized user is a good idea
                        {
                            errorWindowObject.SetActive(false);
                            stateText.text = connectionMessage;
                        }
                        else
                        {
                            errorWindowObject.SetActive(true);
                            errorWindowText.text = connectionMessage;
                            stateText.text = "";
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Seconds of the current disconnection. It is reset on lost reachability, on a button
        /// press, and when the window is destroyed.
        /// </summary>
        float disconnectTimeElapsed;

        GameObject errorCanvasObject;
        GameObject errorWindowObject;
        Text errorWindowText;
        Text errorWindowText2;
        GameObject buttonObject;
        Text stateText;

        /// <summary>
        /// The canvas is instantiated only once per window lifetime, and the child references and
        /// the click listener are set up with it. Later calls only reuse the cached objects.
        /// </summary>
        void CreateWindow()
        {
            if (errorCanvasObject == null)
            {
                errorCanvasObject = GameObject.Instantiate(Resources.Load<GameObject>("Prefabs/UI/LobbyConnectionCanvas"));

                stateText = errorCanvasObject.transform.Find<Text>("StateText");

                errorWindowObject = errorCanvasObject.transform.Find("Window").gameObject;
                errorWindowText = errorWindowObject.transform.Find<Text>("Border/Text");
                errorWindowText2 = errorWindowObject.transform.Find<Text>("Border/Text2");
                buttonObject = errorWindowObject.transform.Find("Border/ReconnectButton").gameObject;
                buttonObject.GetComponent<Button>().onClick.AddListener(ButtonClick);
            }
        }

        /// <summary>
        /// With an update pending, the button opens the store page for this app's identifier and
        /// nothing else. Otherwise it releases any stack hold and restarts the timer with the
        /// window shown at once.
        /// </summary>
        void ButtonClick()
        {
            if (requiredUpdate)
            {
                Application.OpenURL("market://details?id=" + Application.identifier);
                return;
            }

            if (waitStackRecheck)
            {
                waitStackRecheck = false;
            }

            disconnectTimeElapsed = 0.0f;
            disableDelayOnFirstMessage = true;
        }

        void DestroyWindow()
        {
            if (errorCanvasObject != null)
            {
                GameObject.Destroy(errorCanvasObject);
                errorCanvasObject = null;
                stateText = null;
                errorWindowText = null;
                errorWindowText2 = null;
                buttonObject = null;
                disconnectTimeElapsed = 0.0f;
            }
        }

        /// <summary>
        /// Unlike `DestroyWindow`, this resets the timer even when no window exists.
        /// </summary>
        internal void HideWindow()
        {
            disconnectTimeElapsed = 0.0f;
            DestroyWindow();
        }
    }
}
