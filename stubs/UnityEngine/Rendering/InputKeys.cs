// Stand-in for Unity's Input, keys: a test or run presses and releases keys (a TV remote's Back is Escape); the
// press or release is seen by GetKeyDown/GetKeyUp during the next frame, and GetKey holds from press to release.
using System.Collections.Generic;

namespace UnityEngine
{
    public static partial class Input
    {
        static readonly Dictionary<KeyCode, int> s_DownAt = new Dictionary<KeyCode, int>();
        static readonly Dictionary<KeyCode, int> s_UpAt = new Dictionary<KeyCode, int>();
        static readonly HashSet<KeyCode> s_Held = new HashSet<KeyCode>();

        public static void PressKey(KeyCode key) { s_DownAt[key] = Time.frameCount + 1; s_Held.Add(key); }
        public static void ReleaseKey(KeyCode key) { s_UpAt[key] = Time.frameCount + 1; s_Held.Remove(key); }

        internal static void ResetKeys() { s_DownAt.Clear(); s_UpAt.Clear(); s_Held.Clear(); }
    }
}
