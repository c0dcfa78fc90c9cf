// Stand-in for the Unity engine (UnityEngine): Debug (a development build's), LogType and the log callback. Each message is printed and raised on Application.logMessageReceived.
using System;

namespace UnityEngine
{
    public enum LogType
    {
        Error,
        Assert,
        Warning,
        Log,
        Exception
    }

    public static class Debug
    {
        private static readonly object printLock = new object();

        // The player stand-in runs as a development build, as the editor does.
        public static bool isDebugBuild => true;

        public static void Log(object message)
        {
            Write(message, null, LogType.Log);
        }

        public static void LogWarning(object message)
        {
            Write(message, null, LogType.Warning);
        }

        public static void LogError(object message)
        {
            Write(message, Environment.StackTrace, LogType.Error);
        }

        public static void LogErrorFormat(string format, params object[] args)
        {
            Write(string.Format(format, args), Environment.StackTrace, LogType.Error);
        }

        public static void LogException(Exception exception)
        {
            Write(exception.GetType().Name + ": " + exception.Message, exception.StackTrace ?? "", LogType.Exception);
        }

        private static void Write(object message, string stackTrace, LogType type)
        {
            var text = message == null ? "Null" : message.ToString();
            lock (printLock)
            {
                if (Application.printLog)
                    Console.WriteLine(type == LogType.Log ? text : type == LogType.Exception ? type + ": " + text + "\n" + stackTrace : type + ": " + text);
            }
            Application.RaiseLog(text, stackTrace ?? "", type);
        }
    }
}
