// Stand-in for the game's servers: starts the lobby, the realtime server and the state server on 127.0.0.1 with one command,
// prints the addresses it listens on, writes the lobby's certificate to lobby-certificate.pem in the current folder (the game is
// given it to trust: -lobbyCertificate) and runs until it is killed.
//   dotnet run --project stubs/GameServer -- [--lobby-port 20001] [--realtime-port 20000] [--state-port 20080]
//       [--version <the game's version>] [--match-size 10] [--match-wait <seconds>] [--weekly-event-hours 168] [--news a,b]
//       [--realtime-match-size <places; bots fill those the players leave empty; 0: no bots>]
using System;
using System.IO;
using System.Net;
using System.Threading;

namespace GameServer
{
    /// <summary>
    /// Reads the options into ports and two option sets, returning 2 with the usage line when a
    /// value is missing or malformed or an option is unknown. The lobby is built first because the
    /// state and realtime servers both take it, and the lobby is given the realtime server's
    /// endpoint; a failure to listen returns 1. Ctrl+C sets an event that ends the wait, then the
    /// servers stop.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            int lobbyPort = 20001, realtimePort = 20000, statePort = 20080;
            var version = UnityEngine.Application.version;
            var options = new LobbyServer.Options();
            var realtimeOptions = new RealtimeServer.Options();
            try
            {
                for (int i = 0; i < args.Length; i++)
                {
                    var value = i + 1 < args.Length ? args[i + 1] : null;
                    switch (args[i])
                    {
                        case "--lobby-port": lobbyPort = int.Parse(value); i++; break;
                        case "--realtime-port": realtimePort = int.Parse(value); i++; break;
                        case "--state-port": statePort = int.Parse(value); i++; break;
                        case "--version": version = value ?? version; i++; break;
                        case "--match-size": options.MatchSize = int.Parse(value); i++; break;
                        case "--match-wait": options.MatchWait = TimeSpan.FromSeconds(double.Parse(value, System.Globalization.CultureInfo.InvariantCulture)); i++; break;
                        case "--weekly-event-hours": options.WeeklyEventLength = TimeSpan.FromHours(double.Parse(value, System.Globalization.CultureInfo.InvariantCulture)); i++; break;
                        case "--news": options.Newsfeed = value.Split(','); i++; break;
                        case "--realtime-match-size": realtimeOptions.MatchSize = int.Parse(value); i++; break;
                        default: throw new ArgumentException("Unknown option " + args[i]);
                    }
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                Console.Error.WriteLine("Options: --lobby-port N --realtime-port N --state-port N --version V --match-size N --match-wait SECONDS --weekly-event-hours H --news a,b --realtime-match-size N");
                return 2;
            }

            var realtimeEndPoint = new IPEndPoint(IPAddress.Loopback, realtimePort);
            var lobby = new LobbyServer(new IPEndPoint(IPAddress.Loopback, lobbyPort), realtimeEndPoint, options);
            var state = new StateServer(new IPEndPoint(IPAddress.Loopback, statePort), version, lobby);
            var realtime = new RealtimeServer(realtimeEndPoint, lobby, realtimeOptions);
            try
            {
                lobby.Start();
                state.Start();
                realtime.Start();
            }
            catch (Exception e) when (e is System.Net.Sockets.SocketException || e is HttpListenerException)
            {
                Console.Error.WriteLine("Cannot listen (a port in use? see the options): " + e.Message);
                return 1;
            }

            File.WriteAllText("lobby-certificate.pem", lobby.Certificate.ExportCertificatePem());
            Console.WriteLine("Lobby server (JSON lines over TLS): " + lobby.EndPoint + ", its certificate: " + Path.GetFullPath("lobby-certificate.pem"));
            Console.WriteLine("Realtime server: " + realtime.EndPoint);
            Console.WriteLine("State server: " + state.Url + "state/  (analytics events: " + state.Url + "analytics/)");
            Console.WriteLine("Game version: " + version);

            var exit = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                exit.Set();
            };
            exit.WaitOne();
            state.Stop();
            realtime.Stop();
            lobby.Stop();
            return 0;
        }
    }
}
