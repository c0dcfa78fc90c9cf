// Stand-in for the Unity engine (UnityEngine): PlayerPrefs, kept in a file under the persistent data path.
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace UnityEngine
{
    /// <summary>
    /// Unity's PlayerPrefs keeps values in memory until Save. This stub instead reads the whole
    /// JSON file on every get and rewrites it on every set.
    /// </summary>
    public static class PlayerPrefs
    {
        private static string FilePath { get { return Path.Combine(Application.persistentDataPath, "PlayerPrefs.json"); } }

        private static Dictionary<string, object> Read()
        {
            var path = FilePath;
            return File.Exists(path) ? JsonConvert.DeserializeObject<Dictionary<string, object>>(File.ReadAllText(path)) : new Dictionary<string, object>();
        }

        private static void Write(string key, object value)
        {
            var values = Read();
            values[key] = value;
            File.WriteAllText(FilePath, JsonConvert.SerializeObject(values));
        }

        public static int GetInt(string key, int defaultValue = 0)
        {
            return Read().TryGetValue(key, out var value) ? System.Convert.ToInt32(value) : defaultValue;
        }

        public static void SetInt(string key, int value)
        {
            Write(key, value);
        }

        public static string GetString(string key, string defaultValue = "")
        {
            return Read().TryGetValue(key, out var value) ? System.Convert.ToString(value) : defaultValue;
        }

        public static void SetString(string key, string value)
        {
            Write(key, value);
        }
    }
}
