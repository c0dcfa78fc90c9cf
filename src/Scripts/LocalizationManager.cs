/*
 * Looks up display text by key in a JSON object of string pairs, loaded from the Localization
 * resource on the first look-up. A missing key logs a warning and returns the key itself, and
 * GetFormat fills whichever text it gets with string.Format.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

namespace Client
{
    internal static class LocalizationManager
    {
        private const string tablePath = "Localization";

        private static Dictionary<string, string> localizedText;

        internal static void Init()
        {
            var table = Resources.Load<TextAsset>(tablePath);
            localizedText = JsonConvert.DeserializeObject<Dictionary<string, string>>(table.text);
        }

        internal static string GetLocalizedValue(string key)
        {
            if (localizedText == null)
                Init();

            string value;
            if (localizedText.TryGetValue(key, out value))
                return value;

            Debug.LogWarning("Localized text not found: " + key);
            return key;
        }

        internal static string GetFormat(string key, params object[] args)
        {
            // string.Format throws a FormatException when the text has a placeholder index that
            // args does not reach.
            return string.Format(GetLocalizedValue(key), args);
        }
    }
}
