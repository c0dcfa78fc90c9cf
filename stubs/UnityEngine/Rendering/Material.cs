// Stand-in for the Unity engine (UnityEngine): Material and Shader; they hold their properties, render queue and global values and draw nothing.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Material : Object
    {
        private Dictionary<int, float> floats = new Dictionary<int, float>();
        private Dictionary<int, Color> colors = new Dictionary<int, Color>();
        private Dictionary<int, Vector4> vectors = new Dictionary<int, Vector4>();
        private Dictionary<int, Texture> textures = new Dictionary<int, Texture>();
        private Shader shaderValue;
        private int renderQueueValue = -1;

        internal Material()
        {
        }

        public Material(Material source)
        {
            name = source.name;
            shaderValue = source.shaderValue;
            renderQueueValue = source.renderQueueValue;
            floats = new Dictionary<int, float>(source.floats);
            colors = new Dictionary<int, Color>(source.colors);
            vectors = new Dictionary<int, Vector4>(source.vectors);
            textures = new Dictionary<int, Texture>(source.textures);
            mainTextureScale = source.mainTextureScale;
        }

        /// <summary>A material always has a shader: a blank one answers "Standard".</summary>
        public Shader shader
        {
            get { return shaderValue ?? (shaderValue = Shader.Find("Standard")); }
            set { shaderValue = value; }
        }

        /// <summary>The material's own queue once set, else its shader's.</summary>
        public int renderQueue
        {
            get { return renderQueueValue >= 0 ? renderQueueValue : shader.renderQueue; }
            set { renderQueueValue = value; }
        }

        public Color color { get { return GetColor("_Color"); } set { SetColor("_Color", value); } }
        public Texture mainTexture { get { return GetTexture("_MainTex"); } set { SetTexture("_MainTex", value); } }
        public Vector2 mainTextureScale { get; set; } = new Vector2(1f, 1f);

        /// <summary>The shader keywords are not here: nothing to turn off.</summary>
        public void DisableKeyword(string keyword)
        {
        }

        /// <summary>True when the material holds a value of that name (the shaders are not here).</summary>
        public bool HasProperty(string propertyName)
        {
            var id = Shader.PropertyToID(propertyName);
            return floats.ContainsKey(id) || colors.ContainsKey(id) || vectors.ContainsKey(id) || textures.ContainsKey(id);
        }

        public void SetFloat(string propertyName, float value)
        {
            SetFloat(Shader.PropertyToID(propertyName), value);
        }

        public void SetFloat(int nameID, float value)
        {
            floats[nameID] = value;
        }

        public void SetInt(int nameID, int value)
        {
            SetFloat(nameID, value);
        }

        public void SetColor(string propertyName, Color value)
        {
            colors[Shader.PropertyToID(propertyName)] = value;
        }

        public Color GetColor(string propertyName)
        {
            return colors.TryGetValue(Shader.PropertyToID(propertyName), out var value) ? value : default(Color);
        }

        public void SetVector(string propertyName, Vector4 value)
        {
            SetVector(Shader.PropertyToID(propertyName), value);
        }

        public void SetVector(int nameID, Vector4 value)
        {
            vectors[nameID] = value;
        }

        public void SetTexture(string propertyName, Texture value)
        {
            textures[Shader.PropertyToID(propertyName)] = value;
        }

        private Texture GetTexture(string propertyName)
        {
            return textures.TryGetValue(Shader.PropertyToID(propertyName), out var value) ? value : null;
        }
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, int> propertyIds = new Dictionary<string, int>();
        private static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();
        internal static readonly Dictionary<int, object> globals = new Dictionary<int, object>();

        private Shader()
        {
        }

        /// <summary>The queue of the blank shader: Unity's "Geometry" queue.</summary>
        public int renderQueue { get { return 2000; } }

        /// <summary>The shaders are not here: each name gives a blank shader of that name, made on the first look-up and kept.</summary>
        public static Shader Find(string name)
        {
            // Unity's Shader.Find gives null for a name it cannot find; here every name gives a
            // blank shader, and later look-ups of that name give the same object.
            if (!found.TryGetValue(name, out var shader))
            {
                shader = new Shader { name = name };
                found[name] = shader;
            }
            return shader;
        }

        public static int PropertyToID(string name)
        {
            lock (propertyIds)
            {
                if (!propertyIds.TryGetValue(name, out var id))
                {
                    id = propertyIds.Count + 1;
                    propertyIds[name] = id;
                }
                return id;
            }
        }

        public static void SetGlobalFloat(string name, float value)
        {
            globals[PropertyToID(name)] = value;
        }

        public static void SetGlobalVector(string name, Vector4 value)
        {
            globals[PropertyToID(name)] = value;
        }

        public static void SetGlobalColor(string name, Color value)
        {
            globals[PropertyToID(name)] = value;
        }

        public static void SetGlobalTexture(string name, Texture value)
        {
            globals[PropertyToID(name)] = value;
        }
    }
}
