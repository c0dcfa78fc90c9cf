// Stand-in for the Unity engine (UnityEngine): AnimationCurve and Keyframe; Evaluate interpolates between the keys by cubic Hermite
// with their tangents (a key's outTangent, the next key's inTangent), and holds the end values outside the keys.
using System;
using System.Linq;

namespace UnityEngine
{
    [Serializable]
    public struct Keyframe
    {
        public float time;
        public float value;
        public float inTangent;
        public float outTangent;

        public Keyframe(float time, float value) : this(time, value, 0f, 0f)
        {
        }

        public Keyframe(float time, float value, float inTangent, float outTangent)
        {
            this.time = time;
            this.value = value;
            this.inTangent = inTangent;
            this.outTangent = outTangent;
        }
    }

    [Serializable]
    public class AnimationCurve
    {
        /// <summary>
        /// A plain field here, so writing to its elements changes the curve at once; in Unity, keys
        /// is a property that hands out and takes copies.
        /// </summary>
        public Keyframe[] keys = new Keyframe[0];

        public AnimationCurve()
        {
        }

        public AnimationCurve(params Keyframe[] keys)
        {
            this.keys = keys.OrderBy(k => k.time).ToArray();
        }

        /// <summary>
        /// Unity's Evaluate also follows preWrapMode, postWrapMode and weighted tangents, which
        /// this stub lacks; it holds the first and last key values outside the keys.
        /// </summary>
        public float Evaluate(float time)
        {
            var k = keys;
            if (k == null || k.Length == 0)
                return 0f;
            if (time <= k[0].time)
                return k[0].value;
            var last = k.Length - 1;
            if (time >= k[last].time)
                return k[last].value;
            var i = 0;
            while (time > k[i + 1].time)
                i++;
            var a = k[i];
            var b = k[i + 1];
            var span = b.time - a.time;
            if (span <= 0f)
                return b.value;
            if (float.IsInfinity(a.outTangent) || float.IsInfinity(b.inTangent))
                return a.value;
            var t = (time - a.time) / span;
            var t2 = t * t;
            var t3 = t2 * t;
            var h00 = 2f * t3 - 3f * t2 + 1f;
            var h10 = t3 - 2f * t2 + t;
            var h01 = -2f * t3 + 3f * t2;
            var h11 = t3 - t2;
            return h00 * a.value + h10 * span * a.outTangent + h01 * b.value + h11 * span * b.inTangent;
        }
    }
}
