// Stand-in for the Unity engine (UnityEngine): Debug, LogType and the log callback. Each message is printed and raised on Application.logMessageReceived.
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

        public static bool isDebugBuild { get { return true; } }

        public static void Log(object message)
        {
            Write(message, null, LogType.Log);
        }

        public static void Log(object message, Object context)
        {
            Write(message, null, LogType.Log);
        }

        public static void LogFormat(string format, params object[] args)
        {
            Write(string.Format(format, args), null, LogType.Log);
        }

        public static void LogWarning(object message)
        {
            Write(message, null, LogType.Warning);
        }

        public static void LogWarning(object message, Object context)
        {
            Write(message, null, LogType.Warning);
        }

        public static void LogWarningFormat(string format, params object[] args)
        {
            Write(string.Format(format, args), null, LogType.Warning);
        }

        public static void LogError(object message)
        {
            Write(message, Environment.StackTrace, LogType.Error);
        }

        public static void LogError(object message, Object context)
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

        public static void DrawLine(Vector3 start, Vector3 end)
        {
        }

        public static void DrawLine(Vector3 start, Vector3 end, Color color)
        {
        }

        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration)
        {
        }

        public static void DrawRay(Vector3 start, Vector3 direction)
        {
        }

        public static void DrawRay(Vector3 start, Vector3 direction, Color color)
        {
        }

        public static void DrawRay(Vector3 start, Vector3 direction, Color color, float duration)
        {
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
