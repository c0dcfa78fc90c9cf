// Stand-in for the Unity engine (UnityEngine): Input, KeyCode and Touch. There is no device: keys, buttons, axes and touches are up
// or zero unless a test sets them here (SetKey, SetMouseButton, SetAxis, mousePosition, SetTouches; ResetInputAxes lets all go).
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        Escape = 27,
        Space = 32,
        Alpha1 = 49, Alpha2 = 50, Alpha3 = 51, Alpha4 = 52, Alpha5 = 53, Alpha6 = 54, Alpha7 = 55, Alpha8 = 56, Alpha9 = 57,
        A = 97, B = 98, D = 100, E = 101, F = 102, L = 108, P = 112, Q = 113, S = 115, T = 116, V = 118, W = 119, Y = 121,
        Keypad5 = 261,
        F6 = 287,
        LeftShift = 304
    }

    public struct Touch
    {
        public Vector2 position { get; set; }
    }

    public static class Input
    {
        // The frame count when each held key went down.
        private static readonly Dictionary<KeyCode, int> heldKeys = new Dictionary<KeyCode, int>();
        private static readonly HashSet<int> heldMouseButtons = new HashSet<int>();
        private static readonly Dictionary<string, float> axes = new Dictionary<string, float>();
        private static Touch[] touches = new Touch[0];

        public static Vector3 mousePosition { get; set; }
        public static int touchCount { get { return touches.Length; } }

        public static bool GetKey(KeyCode key)
        {
            return heldKeys.ContainsKey(key);
        }

        // Down in the frame the key was pressed; pressed between two frames, it is down in the next frame too (the one that polls it).
        public static bool GetKeyDown(KeyCode key)
        {
            return heldKeys.TryGetValue(key, out var frame) && Time.frameCount - frame <= 1;
        }

        public static void SetKey(KeyCode key, bool pressed)
        {
            if (!pressed)
                heldKeys.Remove(key);
            else if (!heldKeys.ContainsKey(key))
                heldKeys[key] = Time.frameCount;
        }

        public static bool GetMouseButton(int button)
        {
            return heldMouseButtons.Contains(button);
        }

        public static void SetMouseButton(int button, bool pressed)
        {
            if (pressed)
                heldMouseButtons.Add(button);
            else
                heldMouseButtons.Remove(button);
        }

        public static float GetAxis(string axisName)
        {
            return axes.TryGetValue(axisName, out var value) ? value : 0f;
        }

        public static void SetAxis(string axisName, float value)
        {
            axes[axisName] = Mathf.Clamp(value, -1f, 1f);
        }

        public static Touch GetTouch(int index)
        {
            return touches[index];
        }

        public static void SetTouches(params Touch[] current)
        {
            touches = current ?? new Touch[0];
        }

        public static void ResetInputAxes()
        {
            heldKeys.Clear();
            heldMouseButtons.Clear();
            axes.Clear();
            touches = new Touch[0];
            mousePosition = Vector3.zero;
        }
    }
}
