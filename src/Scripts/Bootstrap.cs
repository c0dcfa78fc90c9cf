using System;
using System.Globalization;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using Client.Analytics;
using Client.Network.Game;
using Client.Network.Lobby;
using UnityEngine;

namespace Client
{
    // The first scene's start object: points Main at the servers a setting gives (command-line arguments, as a Unity player
    // takes them: -lobbyProxy, -lobbyPort, -lobbyCertificate (a certificate file that the lobby's is trusted by instead of the system's),
    // -realtimeProxy, -stateUrl, -stateServerStack), adds Main and hands it the network
    // clients, which send the game's analytics to the lobby and to the client analytics (DevToDev).
    public class Bootstrap : MonoBehaviour
    {
        internal static string[] Arguments = Environment.GetCommandLineArgs();

        private void Awake()
        {
            Main.ApplicationId = Application.identifier;
            Main.currentLobbyProxyIp = IPAddress.Parse(GetArgument("-lobbyProxy", "127.0.0.1"));
            Main.currentRealtimeProxyIp = IPAddress.Parse(GetArgument("-realtimeProxy", "127.0.0.1"));
            Main.proxyListCheckerUrl = GetArgument("-stateUrl", "http://127.0.0.1:20080/state/");
            gameObject.AddComponent<Main>();
            var analytics = new ClientAnalytics();
            analytics.AddClientAnalytics(new DevToDevAnalytics("", ""));
            analytics.Start();
            var certificate = GetArgument("-lobbyCertificate", null);
            var lobby = new LobbyNetwork(int.Parse(GetArgument("-lobbyPort", "20001"), CultureInfo.InvariantCulture), analytics,
                certificate == null ? null : X509CertificateLoader.LoadCertificateFromFile(certificate));
            Main.InitNetworkInterfaces(lobby, new GameNetwork(lobby), GetArgument("-stateServerStack", "local"));
        }

        private static string GetArgument(string name, string defaultValue)
        {
            var index = Array.IndexOf(Arguments, name);
            return index >= 0 && index + 1 < Arguments.Length ? Arguments[index + 1] : defaultValue;
        }
    }
}
