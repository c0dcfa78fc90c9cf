// Stand-in for the Unity engine (UnityEngine): Resources. Data (a TextAsset, or a ScriptableObject filled from JSON) is read from
// the Resources folder beside the program (src/Resources, copied to the output); art and prefabs are blank placeholders named after their path.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;

namespace UnityEngine
{
    /// <summary>
    /// Loads assets by path and caches each by type and path until the cached object is destroyed.
    /// Unlike Unity, which gives null for a missing path, a GameObject, Component or other non-data
    /// type always gets a blank placeholder named after the path's last part.
    /// </summary>
    public static class Resources
    {
        private static readonly Dictionary<string, Object> loaded = new Dictionary<string, Object>();

        public static string Folder { get; set; } = Path.Combine(AppContext.BaseDirectory, "Resources");

        public static T Load<T>(string path) where T : Object
        {
            return (T)Load(path, typeof(T));
        }

        public static Object Load(string path)
        {
            return Load(path, typeof(Object));
        }

        public static Object Load(string path, Type type)
        {
            var key = type.FullName + ":" + path;
            if (loaded.TryGetValue(key, out var cached) && cached)
                return cached;
            var asset = LoadNew(path, type);
            if (asset != null)
                loaded[key] = asset;
            return asset;
        }

        public static ResourceRequest LoadAsync<T>(string path) where T : Object
        {
            return new ResourceRequest(Load(path, typeof(T)));
        }

        internal static void UnloadAll()
        {
            loaded.Clear();
        }

        private static string DataFile(string path)
        {
            if (!Directory.Exists(Folder))
                return null;
            var directory = Path.GetDirectoryName(Path.Combine(Folder, path));
            var fileName = Path.GetFileName(path);
            if (!Directory.Exists(directory))
                return null;
            return Directory.GetFiles(directory, fileName + ".*").FirstOrDefault(f => Path.GetFileNameWithoutExtension(f) == fileName);
        }

        private static Object LoadNew(string path, Type type)
        {
            var file = DataFile(path);
            if (typeof(TextAsset).IsAssignableFrom(type) || (file != null && type == typeof(Object)))
                return file == null ? null : new TextAsset(File.ReadAllBytes(file)) { name = Path.GetFileName(path) };
            if (typeof(ScriptableObject).IsAssignableFrom(type))
            {
                if (file == null)
                    return null;
                var asset = ScriptableObject.CreateInstance(type);
                JsonConvert.PopulateObject(File.ReadAllText(file), asset, JsonUtility.Settings);
                asset.name = Path.GetFileName(path);
                return asset;
            }
            if (type == typeof(Object) || type == typeof(GameObject))
                return GameObject.CreateBlankAsset(Path.GetFileName(path));
            if (typeof(Component).IsAssignableFrom(type) || type.IsInterface)
                return ((GameObject)Load(path, typeof(GameObject))).GetComponent(type);
            return Placeholder(type, Path.GetFileName(path));
        }

        internal static Object Placeholder(Type type, string name)
        {
            Object placeholder;
            try
            {
                placeholder = (Object)Activator.CreateInstance(type, true);
            }
            catch (MissingMethodException)
            {
                placeholder = (Object)RuntimeHelpers.GetUninitializedObject(type);
            }
            placeholder.name = name;
            return placeholder;
        }
    }

    public class AsyncOperation
    {
        /// <summary>
        /// An operation here is finished as soon as it is made, so LoadAsync has its asset at once.
        /// Unity's completes in a later frame.
        /// </summary>
        public virtual bool isDone { get { return true; } }
        public virtual float progress { get { return isDone ? 1f : 0f; } }
    }

    public class ResourceRequest : AsyncOperation
    {
        internal ResourceRequest(Object asset)
        {
            this.asset = asset;
        }

        public Object asset { get; private set; }
    }

    public class TextAsset : Object
    {
        private readonly byte[] data;

        public TextAsset(string text) : this(System.Text.Encoding.UTF8.GetBytes(text))
        {
        }

        internal TextAsset(byte[] data)
        {
            this.data = data;
        }

        public string text { get { return System.Text.Encoding.UTF8.GetString(data).TrimStart('\uFEFF'); } }
        public byte[] bytes { get { return data; } }
    }
}
