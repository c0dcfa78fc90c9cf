// Stand-in for Unity Standard Assets (UnityStandardAssets.CrossPlatformInput): CrossPlatformInputManager, the virtual axes
// and buttons. No device feeds them: an axis is 0 and a button up until code (a test) sets them here. A button set down
// reads as down (GetButtonDown) during the next frame of the player loop.
using System.Collections.Generic;
using UnityEngine;

namespace UnityStandardAssets.CrossPlatformInput
{
    public static class CrossPlatformInputManager
    {
        private static readonly Dictionary<string, float> axes = new Dictionary<string, float>();
        private static readonly HashSet<string> heldButtons = new HashSet<string>();
        private static readonly Dictionary<string, int> pressedFrames = new Dictionary<string, int>();

        public static float GetAxis(string name)
        {
            return axes.TryGetValue(name, out var value) ? value : 0f;
        }

        public static void SetAxis(string name, float value)
        {
            axes[name] = value;
        }

        public static bool GetButton(string name)
        {
            return heldButtons.Contains(name);
        }

        public static bool GetButtonDown(string name)
        {
            return pressedFrames.TryGetValue(name, out var frame) && frame == Time.frameCount - 1;
        }

        public static void SetButtonDown(string name)
        {
            if (heldButtons.Add(name))
                pressedFrames[name] = Time.frameCount;
        }

        public static void SetButtonUp(string name)
        {
            heldButtons.Remove(name);
        }
    }
}
