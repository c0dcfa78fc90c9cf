// Stand-in for the Unity engine (UnityEngine): Sprite, an art asset (a blank placeholder here) holding its rect and texture.
using System;

namespace UnityEngine
{
    public sealed class Sprite : Object
    {
        private Texture2D textureValue;

        private Sprite()
        {
        }

        public Rect rect { get; private set; } = new Rect(0f, 0f, 100f, 100f);

        public Texture2D texture
        {
            get
            {
                if (textureValue == null)
                    textureValue = (Texture2D)Activator.CreateInstance(typeof(Texture2D), true);
                return textureValue;
            }
        }

        internal static Sprite CreateBlank(string name)
        {
            return new Sprite { name = name };
        }
    }
}
