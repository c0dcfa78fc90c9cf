// Stand-in for the Unity engine (UnityEngine): Application, Screen and the reachability of the network.
using System;
using System.IO;

namespace UnityEngine
{
    public enum NetworkReachability
    {
        NotReachable,
        ReachableViaCarrierDataNetwork,
        ReachableViaLocalAreaNetwork
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        private static string persistentPath = Path.Combine(Path.GetTempPath(), "unity-player");

        public static event LogCallback logMessageReceived;

        /// <summary>Set by the player or a test: the folder that PlayerPrefs and the game's own files live in.</summary>
        public static string persistentDataPath
        {
            get
            {
                Directory.CreateDirectory(persistentPath);
                return persistentPath;
            }
            set { persistentPath = value; }
        }

        /// <summary>Whether Debug prints to the console (the log callback is raised either way).</summary>
        public static bool printLog { get; set; } = true;

        public static string version { get; set; } = "1.0";
        public static string identifier { get; set; } = "com.game.client";
        /// <summary>Set by a run or a test that acts as the editor (false in a player).</summary>
        public static bool isEditor { get; set; }
        public static int targetFrameRate { get; set; } = -1;
        public static NetworkReachability internetReachability { get; set; } = NetworkReachability.ReachableViaLocalAreaNetwork;

        public static void OpenURL(string url)
        {
            Debug.Log("OpenURL " + url);
        }

        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            var handler = logMessageReceived;
            if (handler == null)
                return;
            try
            {
                handler(condition, stackTrace, type);
            }
            catch (Exception e)
            {
                Console.WriteLine("Exception in a log handler: " + e);
            }
        }
    }

    public struct Resolution
    {
        public int width;
        public int height;
        public int refreshRate;
    }

    public static class Screen
    {
        public const int SleepNever = -1;

        public static int width { get; set; } = 1280;
        public static int height { get; set; } = 720;
        public static int sleepTimeout { get; set; } = -2;
        public static Resolution currentResolution { get { return new Resolution { width = width, height = height, refreshRate = 60 }; } }
    }
}
