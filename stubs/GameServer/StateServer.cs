// Stand-in for the game's state server: over HTTP on 127.0.0.1 it serves the state document that LobbyNetworkManager downloads
// from Main.proxyListCheckerUrl (version, stack status, proxy addresses), and lists the lobby's analytics events at /analytics/.
using System;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GameServer
{
    public sealed class StateServer
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly LobbyServer lobby;
        private readonly string version;
        private readonly IPAddress address;

        public StateServer(IPEndPoint endPoint, string version, LobbyServer lobby)
        {
            address = endPoint.Address;
            Url = "http://" + endPoint.Address + ":" + endPoint.Port + "/";
            listener.Prefixes.Add(Url);
            this.version = version;
            this.lobby = lobby;
        }

        /// <summary>The root of the server; the state document is at Url + "state/".</summary>
        public string Url { get; }

        public void Start()
        {
            listener.Start();
            new Thread(Serve) { IsBackground = true, Name = "State server" }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                var path = context.Request.Url.AbsolutePath;
                string body = null;
                if (path.EndsWith("/state/") || path.EndsWith("/state"))
                {
                    body = new JObject
                    {
                        ["version"] = version,
                        ["status"] = 0,
                        ["lobbyProxyIpAddress"] = address.ToString(),
                        ["realtimeProxyIpAddress"] = address.ToString(),
                        ["proxyListUrl"] = Url + "state/"
                    }.ToString(Formatting.None);
                }
                else if (path.TrimEnd('/') == "/analytics")
                {
                    body = JsonConvert.SerializeObject(lobby.AnalyticsEvents, Formatting.Indented);
                }
                var bytes = Encoding.UTF8.GetBytes(body ?? "Not found");
                context.Response.StatusCode = body == null ? 404 : 200;
                context.Response.ContentType = body == null ? "text/plain" : "application/json";
                try
                {
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
                catch (Exception)
                {
                    // the client went away
                }
            }
        }
    }
}
