/*
 * Lets Newtonsoft.Json build ScriptableObject assets, which Unity makes through
 * ScriptableObject.CreateInstance, by creating the instance first and then populating its fields
 * from the same JSON object.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Client.MonoBehaviours
{
    /// <summary>
    /// Reads an asset (ItemData and the like) written inline in a settings file: "class" names its subclass,
    /// "name" its asset name, the other keys fill its fields.
    /// </summary>
    public class ScriptableObjectConverter : JsonConverter
    {
        public override bool CanWrite
        {
            // With CanWrite false the serializer does not ask this converter to write.
            get { return false; }
        }

        public override bool CanConvert(Type objectType)
        {
            return typeof(ScriptableObject).IsAssignableFrom(objectType);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
            {
                return null;
            }

            JObject json = JObject.Load(reader);
            Type type = objectType;
            string className = (string)json["class"];
            if (className != null)
            {
                // Searches only the declared type's assembly, by simple name, and takes the first
                // type that is the declared type or derives from it.
                type = Array.Find(objectType.Assembly.GetTypes(), t => t.Name == className && objectType.IsAssignableFrom(t));
                if (type == null)
                {
                    // An unknown class name fails the whole read instead of falling back to the
                    // declared type.
                    throw new JsonSerializationException("Unknown " + objectType.Name + " class: " + className);
                }
            }

            ScriptableObject asset = ScriptableObject.CreateInstance(type);
            using (JsonReader fields = json.CreateReader())
            {
                // The "class" and "name" keys are part of the same JSON and reach Populate too;
                // the asset's name is then set from "name", or empty when it is absent.
                serializer.Populate(fields, asset);
            }
            asset.name = (string)json["name"] ?? string.Empty;
            return asset;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }
    }
}
