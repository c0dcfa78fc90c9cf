// Stand-in for the Unity engine (UnityEngine): Rect, real math.
using System;
using System.Globalization;
using Newtonsoft.Json;

namespace UnityEngine
{
    [Serializable]
    [JsonObject(MemberSerialization.OptIn)]
    public struct Rect : IEquatable<Rect>
    {
        private float m_XMin;
        private float m_YMin;
        private float m_Width;
        private float m_Height;

        public Rect(float x, float y, float width, float height)
        {
            m_XMin = x;
            m_YMin = y;
            m_Width = width;
            m_Height = height;
        }

        [JsonProperty]
        public float x
        {
            get => m_XMin;
            set => m_XMin = value;
        }

        [JsonProperty]
        public float y
        {
            get => m_YMin;
            set => m_YMin = value;
        }

        [JsonProperty]
        public float width
        {
            get => m_Width;
            set => m_Width = value;
        }

        [JsonProperty]
        public float height
        {
            get => m_Height;
            set => m_Height = value;
        }

        /// <summary>
        /// Read-only in this stub, unlike Unity, where setting xMin or yMin moves that edge and
        /// changes width or height to keep the opposite edge fixed.
        /// </summary>
        public float xMin => m_XMin;
        public float yMin => m_YMin;

        public Vector2 size
        {
            get => new Vector2(m_Width, m_Height);
            set
            {
                m_Width = value.x;
                m_Height = value.y;
            }
        }

        public bool Equals(Rect other) => m_XMin == other.m_XMin && m_YMin == other.m_YMin && m_Width == other.m_Width && m_Height == other.m_Height;
        public override bool Equals(object other) => other is Rect r && Equals(r);
        public override int GetHashCode() => HashCode.Combine(m_XMin, m_YMin, m_Width, m_Height);

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "(x:{0:F2}, y:{1:F2}, width:{2:F2}, height:{3:F2})", x, y, width, height);
        }
    }
}
